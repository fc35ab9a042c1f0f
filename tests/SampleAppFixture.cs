using System;
using System.Windows.Forms;
using SampleApp;
using Xunit;

namespace UIRobotCore.Tests
{
    /// <summary>
    /// The host's part for the tests: the sample application open in this process, the Windows
    /// stand-ins installed where the OS is not Windows, and one robot.
    /// </summary>
    public class SampleAppFixture : IDisposable
    {
        public const string Window = "{\"app\":\"*\",\"cls\":\"SWFClass*.SampleApp.SampleForm\",\"title\":\"UIRobot Sample\"}";
        public const string Browser = Window + ",{\"cls\":\"Internet Explorer_Server\"}";

        public SampleForm Form { get; private set; }
        public IUIRobot Robot { get; private set; }

        public SampleAppFixture()
        {
            Form = SampleForm.Open();
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                Win32Stub.Desktop.Install();
            }
            Robot = new UIRobot();
        }

        /// <summary>
        /// The selector of a control of the sample window, from its "ctrl" entries.
        /// </summary>
        public static string Selector(string ctrl)
        {
            return "{\"wnd\":[" + Window + "],\"ctrl\":[" + ctrl + "]}";
        }

        public IUIRobotElement Find(string ctrl)
        {
            IUIRobotElement element = Robot.FindElement(Selector(ctrl), 5000);
            Assert.NotNull(element);
            return element;
        }

        /// <summary>
        /// The window handle of the sample control of that name.
        /// </summary>
        public int Handle(string name)
        {
            return (int)Form.Invoke(new Func<int>(() => (int)Form.Controls.Find(name, true)[0].Handle));
        }

        /// <summary>
        /// The OK button's clicks, as its status label counts them.
        /// </summary>
        public int Clicks()
        {
            return int.Parse(Form.StatusText.Split(' ')[1]);
        }

        public void Dispose()
        {
            Form.Invoke(new Action(Form.Close));
        }
    }

    [CollectionDefinition("Desktop")]
    public class DesktopCollection : ICollectionFixture<SampleAppFixture>
    {
    }
}
