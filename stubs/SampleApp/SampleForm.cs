// Stands in for the desktop applications that UIRobotCore drives on Windows: one WinForms window,
// "UIRobot Sample", whose named controls (Control.Name is the automation id) serve the jobs.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace SampleApp
{
    public class SampleForm : Form
    {
        private readonly Label labelStatus;
        private readonly Label labelDrag;
        private readonly NumericUpDown numericWheel;
        private readonly DataGridView gridFruits;
        private readonly Timer busyTimer;
        private int okClicks;
        private Point dragStart;

        private static readonly string[,] GridRows =
        {
            { "1", "Apple", "1.20" },
            { "2", "Banana", "0.50" },
            { "3", "Cherry", "3.00" },
            { "4", "Date", "2.40" },
            { "5", "Elderberry", "4.10" },
            { "6", "Fig", "2.80" },
        };

        private const int PageSize = 3;

        public SampleForm()
        {
            Text = "UIRobot Sample";
            Name = "SampleForm";
            ClientSize = new Size(640, 480);
            StartPosition = FormStartPosition.Manual;
            Location = new Point(0, 0);

            Label labelName = new Label { Name = "labelName", Text = "Name:", Location = new Point(10, 12), Size = new Size(60, 20) };
            TextBox textName = new TextBox { Name = "textName", Location = new Point(75, 10), Size = new Size(200, 20) };

            TextBox textNotes = new TextBox
            {
                Name = "textNotes",
                Multiline = true,
                Location = new Point(10, 40),
                Size = new Size(265, 70),
                Text = "First line\r\nSecond line\r\nThird line"
            };

            Button buttonOK = new Button { Name = "buttonOK", Text = "OK", Location = new Point(10, 120), Size = new Size(75, 25) };
            labelStatus = new Label { Name = "labelStatus", Text = "Clicks: 0", Location = new Point(95, 124), Size = new Size(180, 20) };
            buttonOK.Click += (s, e) =>
            {
                okClicks++;
                labelStatus.Text = "Clicks: " + okClicks;
            };

            Button buttonBusy = new Button { Name = "buttonBusy", Text = "Busy", Location = new Point(10, 155), Size = new Size(75, 25) };
            busyTimer = new Timer { Interval = 2000 };
            busyTimer.Tick += (s, e) =>
            {
                busyTimer.Stop();
                UseWaitCursor = false;
                Cursor = Cursors.Default;
            };
            buttonBusy.Click += (s, e) =>
            {
                UseWaitCursor = true;
                Cursor = Cursors.WaitCursor;
                busyTimer.Start();
            };

            CheckBox checkAgree = new CheckBox { Name = "checkAgree", Text = "Agree", Location = new Point(95, 157), Size = new Size(100, 20) };

            ListBox listFruits = new ListBox
            {
                Name = "listFruits",
                SelectionMode = SelectionMode.MultiExtended,
                Location = new Point(10, 190),
                Size = new Size(130, 90)
            };
            listFruits.Items.AddRange(new object[] { "Apple", "Banana", "Cherry", "Date", "Elderberry" });

            ComboBox comboColor = new ComboBox
            {
                Name = "comboColor",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(150, 190),
                Size = new Size(125, 21)
            };
            comboColor.Items.AddRange(new object[] { "Red", "Green", "Blue" });
            comboColor.SelectedIndex = 0;

            gridFruits = new DataGridView
            {
                Name = "gridFruits",
                Location = new Point(290, 10),
                Size = new Size(340, 130),
                AllowUserToAddRows = false,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ReadOnly = true
            };
            gridFruits.Columns.Add("Id", "Id");
            gridFruits.Columns.Add("Fruit", "Fruit");
            gridFruits.Columns.Add("Price", "Price");
            ShowPage(0);

            Button buttonNext = new Button { Name = "buttonNext", Text = "Next", Location = new Point(290, 145), Size = new Size(75, 25) };
            buttonNext.Click += (s, e) => ShowPage(1);

            Panel panelDrag = new Panel
            {
                Name = "panelDrag",
                BorderStyle = BorderStyle.FixedSingle,
                Location = new Point(290, 180),
                Size = new Size(200, 150)
            };
            labelDrag = new Label { Name = "labelDrag", Text = "", Location = new Point(290, 335), Size = new Size(340, 20) };
            panelDrag.MouseDown += (s, e) => dragStart = e.Location;
            panelDrag.MouseUp += (s, e) => labelDrag.Text = e.Button + " drag " + dragStart.X + "," + dragStart.Y + " -> " + e.X + "," + e.Y;

            numericWheel = new NumericUpDown
            {
                Name = "numericWheel",
                Minimum = 0,
                Maximum = 100,
                Value = 50,
                Location = new Point(10, 290),
                Size = new Size(80, 20)
            };

            Browser.BrowserView browserPage = new Browser.BrowserView { Name = "browserPage", Location = new Point(290, 360), Size = new Size(340, 112) };

            Controls.AddRange(new Control[]
            {
                labelName, textName, textNotes, buttonOK, labelStatus, buttonBusy, checkAgree, listFruits,
                comboColor, gridFruits, buttonNext, panelDrag, labelDrag, numericWheel, browserPage
            });
        }

        /// <summary>
        /// Text of the status label that counts the OK button's clicks ("Clicks: n").
        /// </summary>
        public string StatusText
        {
            get { return (string)Invoke(new Func<string>(() => labelStatus.Text)); }
        }

        /// <summary>
        /// Text of the label that records the last drag on the panel and its button
        /// ("Left drag x1,y1 -> x2,y2", client coordinates of the panel).
        /// </summary>
        public string DragText
        {
            get { return (string)Invoke(new Func<string>(() => labelDrag.Text)); }
        }

        /// <summary>
        /// Value of the numeric box that the mouse wheel changes.
        /// </summary>
        public decimal NumericValue
        {
            get { return (decimal)Invoke(new Func<decimal>(() => numericWheel.Value)); }
        }

        /// <summary>
        /// Starts a UI thread (STA) that runs the form, and returns the form once it is shown.
        /// </summary>
        public static SampleForm Open()
        {
            SampleForm form = null;
            ManualResetEvent shown = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
            {
                form = new SampleForm();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            shown.WaitOne();
            return form;
        }

        private void ShowPage(int page)
        {
            gridFruits.Rows.Clear();
            for (int i = page * PageSize; i < (page + 1) * PageSize; i++)
            {
                gridFruits.Rows.Add(GridRows[i, 0], GridRows[i, 1], GridRows[i, 2]);
            }
        }
    }
}
