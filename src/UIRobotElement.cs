/*
 * Wraps one UI Automation element, optionally paired with an MSAA accessible object and a
 * caller-supplied screen rectangle, and runs mouse, keyboard, text-search, check, selection,
 * value, geometry and screenshot operations against it. Most operations branch on whether
 * _accObject is set. Without it they use UIA patterns and BoundingRectangle; with it they use
 * accessible states, actions and _accLocation. The constructor resolves _currentHandle and
 * _mainWindowHandle once. Input simulation, window text scraping through GetRectStringLocation,
 * foreground handling and screenshots all address those handles. Selectors are JSON objects with
 * "wnd" and "ctrl" arrays built by makeUIASelector, and text matching shares TextMatchPosition,
 * whose occurrence counter runs across lines through a ref parameter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Point = System.Windows.Point;

namespace UIRobotCore
{
    /// <summary>
    /// The protected fields and virtual operations are shared with derived classes. Dispose
    /// releases only the accessible object; the UIA element and window handles need no release
    /// here.
    /// </summary>
    internal class UIRobotElement : IUIRobotElement, IDisposable
    {
        /// <summary>
        /// Tag passed to every Logger call in this class.
        /// </summary>
        private const string CLASS_NAME = "UIRobotElement";
        /// <summary>
        /// OR'ed with SRCCOPY in both BitBlt calls so that the capture also includes layered
        /// windows drawn over the area.
        /// </summary>
        private const int CAPTUREBLT = 0x40000000;
        /// <summary>
        /// Set once by the constructor. Its Current properties are read live on each call, so
        /// geometry and state reflect the element at call time rather than at construction.
        /// </summary>
        protected AutomationElement _uiaElement;
        /// <summary>
        /// Root window of _currentHandle. SetForeground, the screenshots and "root"-relative
        /// rectangles use it.
        /// </summary>
        protected IntPtr _mainWindowHandle;
        /// <summary>
        /// Native handle of the element itself, or of its nearest ancestor that has one when the
        /// element is windowless. Simulated input, posted messages and text scraping target this
        /// handle.
        /// </summary>
        protected IntPtr _currentHandle;
        /// <summary>
        /// Null for a plain UIA element. When set, it switches nearly every operation to its
        /// accessible branch, and Dispose releases it.
        /// </summary>
        private SystemAccessibleObject _accObject;
        /// <summary>
        /// Screen rectangle given by the caller. It replaces the UIA bounding rectangle whenever
        /// _accObject is set, and nothing here refreshes it after construction.
        /// </summary>
        private Rect _accLocation;

		#region Dispose
			/// <summary>
			/// Makes repeated Dispose calls and the later finalizer run do nothing after the first
			/// release.
			/// </summary>
			private bool _isDisposed;

            /// <summary>
            /// Resolves both handles from the UIA element. The second constructor chains here
            /// first, so the handles are always set before any accessible object is wrapped.
            /// </summary>
            public UIRobotElement(AutomationElement ele)
            {
                _uiaElement = ele;
                // NativeWindowHandle is 0 for windowless controls, such as items drawn inside a
                // list or a browser-style surface.
                _currentHandle = (IntPtr)_uiaElement.Current.NativeWindowHandle;

                if (_currentHandle == IntPtr.Zero)
                {
                    // The walker's view hides every element whose handle is 0. Normalize returns
                    // the element itself if it fits that view, otherwise its nearest ancestor that
                    // does, which here is the closest windowed ancestor.
                    TreeWalker walker = new TreeWalker(new NotCondition(
                        new PropertyCondition(AutomationElement.NativeWindowHandleProperty, 0)));
                    AutomationElement w = walker.Normalize(_uiaElement);
                    _currentHandle = (IntPtr)w.Current.NativeWindowHandle;
                }

                // GetAncestor with GA_ROOT follows the parent chain only, not owners, so this is
                // the top-level window that contains the control.
                _mainWindowHandle = User32.GetAncestor(_currentHandle, GA.GA_ROOT);
                _accObject = null;
            }

            /// <summary>
            /// A null childId is treated as 0 for the wrapped accessible object. After wrapping,
            /// the loop re-reads State every 500 ms for as long as the Busy bit is set. It stops at
            /// the first non-busy read or at the first read that throws, and it has no time limit
            /// of its own.
            /// </summary>
            public UIRobotElement(AutomationElement ele, Accessibility.IAccessible iAcc, Object childId, Rect loc):this(ele)
            {
                _accObject = new SystemAccessibleObject(iAcc, (int)(childId ?? 0));
                _accLocation = loc;
                if (_accObject != null) {
                    while (true) {
                        try {
                            if ((_accObject.State & AccessibleStates.Busy) != AccessibleStates.Busy) break;
                        } catch (Exception ignored) {
                            Console.WriteLine(ignored.Message);
                            break;
                        }
                        Logger.Instance.D(CLASS_NAME, "iAcc busy");
                        Thread.Sleep(500);
                    }
                }
            }
        /// <summary>
        /// Standard dispose pattern. SuppressFinalize is called because, once released here, the
        /// finalizer has nothing left to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// disposing is true only when called from Dispose(). From the finalizer the accessible
        /// object is left alone, since it may already have been finalized itself; only the flag is
        /// set.
        /// </summary>
        protected void Dispose(bool disposing)
        {
            if ( !_isDisposed )
            {
                if ( disposing ) 
                {
                    if (_accObject != null) { // Release accesible object
                        _accObject.Dispose();
                    }
                    _accObject = null;
                }
                _isDisposed = true;
            }
        }

        ~UIRobotElement()
        {
            Dispose(false);
        }
        #endregion

        //////////////////////////////////////////////////////////////
        // common operation
        //
        public int GetValidHandle()
        {
            // Returns the handle resolved in the constructor, which can belong to an ancestor
            // window rather than to the element itself.
            return (int)_currentHandle;
        }

        public int GetMainHandle()
        {
            // Root window handle narrowed to int, the same value SetForeground and the screenshots
            // work against.
            return (int)_mainWindowHandle;
        }

        /// <summary>
        /// Builds a selector JSON string for uiaEle, or for accObj inside uiaEle's window when
        /// accObj is given. "wnd" describes the window chain and "ctrl" the control chain below the
        /// window; empty attributes are left out.
        /// </summary>
        private static String makeUIASelector(AutomationElement uiaEle, SystemAccessibleObject accObj = null) {
            IntPtr eleHandle = IntPtr.Zero;
            // Besides the UIA control chain, this fills eleHandle, the window handle that every
            // later step starts from.
            List<OldControlDescription> hierarchy = DesktopUtils.GetOldControlAttrList(uiaEle, out eleHandle);
            // GetAncestor with GA_ROOTOWNER follows owners as well as parents. The root owner is
            // kept only when it is not visible; a visible one is replaced by the parent-chain root
            // from GA_ROOT.
            IntPtr topWindow = User32.GetAncestor(eleHandle, GA.GA_ROOTOWNER);
            if (User32.IsWindowVisible(topWindow)) {
                topWindow = User32.GetAncestor(eleHandle, GA.GA_ROOT);
            }
            
            int pid;
            // The process of the chosen top window supplies the "app" value.
            User32.GetWindowThreadProcessId(topWindow, out pid);
            String processName = DesktopUtils.GetProcessName(pid);

            List<JObject> wnd = new List<JObject>();
            List<JObject> ctrl = new List<JObject>();

            List<WindowDescription> winHierarchy = DesktopUtils.GetWindowAttrList(topWindow, eleHandle);
            // Walks winHierarchy backwards, so its last item becomes the first "wnd" entry. That
            // entry is the only one tagged with the process name under "app".
            for (int i = winHierarchy.Count - 1; i >= 0; --i) {
                WindowDescription w = winHierarchy[i];
                JObject jObj = new JObject();
                
                if (i == winHierarchy.Count - 1) {
                    jObj["app"] = processName;
                }
                // Empty class, title and name values are omitted. ctrlid and idx are written only
                // when above 0, so an index of 0 is the implicit default.
                if (!String.IsNullOrEmpty(w.cls)) {
                    jObj["cls"] = w.cls;
                }
                if (!String.IsNullOrEmpty(w.title)) {
                    jObj["title"] = w.title;
                }
                if (!String.IsNullOrEmpty(w.ctrlname)) {
                    // ctrlname and aaname pass through Common.Encode, while cls and title are
                    // written as read.
                    jObj["ctrlname"] = Common.Encode(w.ctrlname);
                }
                if (w.ctrlid > 0) {
                    jObj["ctrlid"] = w.ctrlid;
                }
                if (!String.IsNullOrEmpty(w.aaname)) {
                    jObj["aaname"] = Common.Encode(w.aaname);
                }
                if (w.index > 0) {
                    jObj["idx"] = w.index;
                }

                wnd.Add(jObj);
            }
            
            // With an accessible object, the control chain comes from an accessible walk from
            // eleHandle down to accObj and carries role strings. Otherwise it comes from the UIA
            // hierarchy and carries "cid" values.
            if (accObj != null) {
                List<ControlDescription> ctrlHierarchy = DesktopUtils.GetControlAttrList(eleHandle, accObj);
                for (int i = ctrlHierarchy.Count - 1; i >= 0; --i) {
                    JObject jObj = new JObject();
                    ControlDescription c = ctrlHierarchy[i];
                    // role is always written, even when the name and automation id are empty, so
                    // every ctrl entry has at least one key.
                    jObj["role"] = DesktopUtils.Role2String(c.role);

                    if (!String.IsNullOrEmpty(c.autoId)) {
                        jObj["aid"] = Common.Encode(c.autoId);
                    }
                    if (!String.IsNullOrEmpty(c.name)) {
                        jObj["name"] = Common.Encode(c.name);
                    }
                    if (c.index > 0) {
                        jObj["idx"] = c.index;
                    }
                    
                    ctrl.Add(jObj);
                }
            } else {
                for (int i = hierarchy.Count - 1; i >= 0; --i) {
                    JObject jObj = new JObject();
                    OldControlDescription c = hierarchy[i];
                    // cid is always written for UIA control entries; aid, name and idx are added
                    // only when present or above 0.
                    jObj["cid"] = c.cid;
                    
                    if (!String.IsNullOrEmpty(c.autoId)) {
                        jObj["aid"] = Common.Encode(c.autoId);
                    }
                    if (!String.IsNullOrEmpty(c.name)) {
                        jObj["name"] = Common.Encode(c.name);
                    }
                    if (c.index > 0) {
                        jObj["idx"] = c.index;
                    }
                    
                    ctrl.Add(jObj);
                }
            }
            
            // Output shape: {"wnd":[...]} with "ctrl" added next to it when there is at least one
            // control entry.
            JObject selector = new JObject();
            JArray j_wnd = new JArray();
            for(int wndCnt=0; wndCnt<wnd.Count;wndCnt++){
            	j_wnd.Add(wnd[wndCnt]);
            }
            selector["wnd"] = j_wnd;
            
            // "ctrl" is left out entirely for a purely windowed target, while "wnd" is always
            // present, even as an empty array.
            if (ctrl.Count > 0) {
 	           JArray j_ctrl = new JArray();
               for(int ctrlCnt=0; ctrlCnt<ctrl.Count;ctrlCnt++){
               	j_ctrl.Add(ctrl[ctrlCnt]);
               }
               selector["ctrl"] = j_ctrl;
            }
            return JsonConvert.SerializeObject(selector);
        }

        /// <summary>
        /// Virtual so that derived element kinds can build their selectors differently. This
        /// version passes the wrapped accessible object, which may be null.
        /// </summary>
        public virtual string GetSelector() {
            return makeUIASelector(_uiaElement, _accObject);
        }

        /// <summary>
        /// Returns a screen point at a chosen corner or at the centre of baseRect, shifted by the
        /// offsets. Example: rect (100,50,80,30) with Center and no offset gives (140,65); TopRight
        /// with offsets (-5,5) gives (175,55).
        /// </summary>
        public Point CalcPointOffset(Rect baseRect, OptionalArgs optArgs) {
            int x, y;
            switch (optArgs.sCursorPosition)
            {
                case Common.MouseCursorPosition.TopLeft: 
                    x = (int)baseRect.TopLeft.X + optArgs.iCursorOffsetX;
                    y = (int)baseRect.TopLeft.Y + optArgs.iCursorOffsetY;
                    break;
                case Common.MouseCursorPosition.TopRight: 
                    x = (int)baseRect.TopRight.X + optArgs.iCursorOffsetX;
                    y = (int)baseRect.TopRight.Y + optArgs.iCursorOffsetY;
                    break;
                case Common.MouseCursorPosition.BottomLeft: 
                    x = (int)baseRect.BottomLeft.X + optArgs.iCursorOffsetX;
                    y = (int)baseRect.BottomLeft.Y + optArgs.iCursorOffsetY;
                    break;
                case Common.MouseCursorPosition.BottomRight: 
                    x = (int)baseRect.BottomRight.X + optArgs.iCursorOffsetX;
                    y = (int)baseRect.BottomRight.Y + optArgs.iCursorOffsetY;
                    break;
                case Common.MouseCursorPosition.Center: 
                // Any position not listed, including an enum value left at default by a failed
                // parse, falls back to the centre.
                default: 
                    // Each term is truncated to int before adding. Example: X 10.6 and Width 21
                    // give 10 + 10 = 20, not 21.
                    x = (int)baseRect.X + (int)baseRect.Width / 2 + optArgs.iCursorOffsetX;
                    y = (int)baseRect.Y + (int)baseRect.Height / 2 + optArgs.iCursorOffsetY;
                    break;
            }
            return new Point(x, y);
        }
        //////////////////////////////////////////////////////////////
        // mouse action
        //
        private Point CalcClickPoint(OptionalArgs optArgs)
        {
            // Copies the UIA bounding rectangle into a Rect. With an accessible object, the
            // rectangle is replaced by _accLocation and the Unavailable state is checked.
            Rect elementRect = new Rect(_uiaElement.Current.BoundingRectangle.Left,
                _uiaElement.Current.BoundingRectangle.Top,
                _uiaElement.Current.BoundingRectangle.Width,
                _uiaElement.Current.BoundingRectangle.Height);
            bool isEnable = true;
            if (_accObject != null) {
                elementRect = _accLocation;
                try {
                    if((_accObject.State & AccessibleStates.Unavailable) == AccessibleStates.Unavailable){
                        isEnable = false;
                    }
                } catch(Exception e2) {
                    Console.WriteLine(e2.Message);
                }
            }
            
            // Only a rectangle with both sides 0, or an Unavailable accessible object, is
            // rejected. A rectangle with a single zero side still yields a point.
            if ((elementRect.Width == 0 && elementRect.Height == 0) || !isEnable) {
                throw new UIRobotException("Element invalid.", "Mouse/StringElementInvalid");
            }
            return CalcPointOffset(elementRect, optArgs);
        }

        private Rect GetWindowRectWrapper(IntPtr hWnd)
        {
            // Screen coordinates of the window's outer frame. If GetWindowRect fails, rc stays
            // zeroed and the result is an empty rectangle at 0,0.
            User32.RECT rc = new User32.RECT();
            User32.GetWindowRect(hWnd, ref rc);
            return new Rect(rc.left, rc.top, rc.Width, rc.Height);
        }

        /// <summary>
        /// Runs on a pool thread queued by MouseAction. The event is set only when the action
        /// throws or no pattern applies, so a caller that sees no signal within its wait takes the
        /// action as done.
        /// </summary>
        private void MouseInvoke(object state) {
            if (_accObject == null) {
                try {
                    // Patterns are tried in a fixed order: Invoke, SelectionItem, ExpandCollapse
                    // and Toggle. Only the first supported one is used.
                    if (_uiaElement.GetSupportedPatterns().Contains(InvokePattern.Pattern)) {
                        if (_uiaElement.GetCurrentPattern(InvokePattern.Pattern) is InvokePattern invokePat)
                            invokePat.Invoke();
                    } else if (_uiaElement.GetSupportedPatterns().Contains(SelectionItemPattern.Pattern)) {
                        (_uiaElement.GetCurrentPattern(SelectionItemPattern.Pattern) as SelectionItemPattern).Select();
                    } else if (_uiaElement.GetSupportedPatterns().Contains(ExpandCollapsePattern.Pattern)) {
                        ExpandCollapsePattern expCollapsePat = _uiaElement.GetCurrentPattern(ExpandCollapsePattern.Pattern) as ExpandCollapsePattern;
                        // An already expanded element is left as it is, so this branch never
                        // collapses.
                        if(expCollapsePat.Current.ExpandCollapseState != ExpandCollapseState.Expanded)
                            expCollapsePat.Expand();
                    } else if (_uiaElement.GetSupportedPatterns().Contains(TogglePattern.Pattern)) {
                        (_uiaElement.GetCurrentPattern(TogglePattern.Pattern) as TogglePattern).Toggle();
                    } else {
                        // Reaching no pattern is routed through the same catch as a failed call,
                        // so MouseAction falls back to a coordinate click.
                        throw new Exception("no support pattern.");
                    }
                } catch (Exception e) {
                    Console.WriteLine(e.Message);
                    ((ManualResetEvent)state).Set();
                }
            } else {
                try {
                    // Accessible elements use their default action instead of UIA patterns; a
                    // failure signals the event the same way.
                    _accObject.DoDefaultAction();
                } catch (Exception e) {
                    Console.WriteLine(e.Message);
                    ((ManualResetEvent)state).Set();
                }
            }            
        }

        /// <summary>
        /// Enum.TryParse results are not checked, so unparsable button or type strings leave the
        /// enum at its zero value. TryParse is case-sensitive here.
        /// </summary>
        public virtual void MouseAction(String sButton = "left", String sType = "click", int iTimeOut = 10000, String option = null)
        {
            Logger.Instance.D(CLASS_NAME, "Enter MouseAction.");
            Common.MouseButtonType btn;
            Enum.TryParse(sButton, out btn);
            Common.MouseActionType type;
            Enum.TryParse(sType, out type);
            OptionalArgs optArgs = new OptionalArgs(option);
            try {
                if (optArgs.bSetForeground) SetForeground();
                // Only a left button in UIA simulate mode tries the pattern action first. If
                // MouseInvoke does not signal failure within 500 ms, the method returns without a
                // coordinate click, even if the pattern call is still running.
                if (btn == Common.MouseButtonType.left && optArgs.sSimulate == Common.SimulateModel.UIA) {
                    ManualResetEvent input = new ManualResetEvent(false);
                    ThreadPool.QueueUserWorkItem(MouseInvoke, input);
                    if (!input.WaitOne(500, false)) {
                        return;
                    }
                }
            } catch (Exception e) {
                Console.WriteLine(e);
                Logger.Instance.D(CLASS_NAME, e.Message);
            }

            // Not inside the try, so an invalid element reaches the caller as a UIRobotException.
            Point p = CalcClickPoint(optArgs);
            int confirmX = (int) p.X;
            int confirmY = (int) p.Y;
            
			// Focus is attempted only when modifier keys are requested, with "none" and "[]"
			// counting as none. A focus failure is logged and the click still happens.
			if(optArgs.sKeyModifiers != null && 
                optArgs.sKeyModifiers != "none" && optArgs.sKeyModifiers != "[]") {
                try {
                	_uiaElement.SetFocus();
                } catch (Exception e) {
                    Logger.Instance.D(CLASS_NAME, e.Message);
                }
            }
            // Screen coordinates are sent along with _currentHandle, and optArgs decides between
            // real input and window messages.
            UIRobot.MouseSimulateOrMessage(_currentHandle, confirmX, confirmY, btn, type, optArgs);
        }

        public virtual void MouseHover(int iTimeOut, String option = null)
        {
            // Unlike MouseAction, the point is computed outside the try, so an invalid element
            // throws. Foreground and hover failures are only logged.
            Logger.Instance.D(CLASS_NAME, "Enter MouseHover.");
            OptionalArgs optArgs = new OptionalArgs(option);
            Point pt = CalcClickPoint(optArgs);
            try {
                if (optArgs.bSetForeground) SetForeground();
                UIRobot.HoverSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y, optArgs);
            } catch (Exception e) {
                Console.WriteLine(e);
                Logger.Instance.D(CLASS_NAME, e.Message);
            }
        }

        /// <summary>
        /// Always a left single click in message mode, whatever the caller's own options say. It is
        /// used when focusing the element before typing fails or is requested.
        /// </summary>
        protected void ClickBeforeInput(Point pt)
        {
            OptionalArgs tmpOpt = new OptionalArgs("{\"sSimulate\":\"message\"}");
            UIRobot.MouseSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y,
                Common.MouseButtonType.left, Common.MouseActionType.click, tmpOpt);
        }
        
        //////////////////////////////////////////////////////////////
        // keyboard action
        //
        public virtual void KeyboardInputText(String sText, bool bEmptyField,
            int iDelayBetweenKeys=10, int iTimeOut=10000, String option = null)
        {
            // Uses UIA ValuePattern when possible, and otherwise focuses the element, optionally
            // clicks it, and types keystrokes. With bValidate, the final value must equal the
            // expected text or a UIRobotException is thrown.
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardInputText.");
            OptionalArgs optArgs = new OptionalArgs(option);
            if(optArgs.bSetForeground) SetForeground();

            // Expected final value. Replacing expects sText. Appending with validation expects the
            // current value plus sText: field "ab" with sText "cd" expects "abcd".
            String originValue = sText;
            if(optArgs.bValidate && !bEmptyField) {
            	// The current value is read through UiElementGetValue with both delays set to 0.
            	originValue = UiElementGetValue("{\"iDelayBefore\":0,\"iDelayAfter\":0}") + sText;
            }
            
            // try uia valuepattern.
            if (_accObject == null && optArgs.sSimulate == Common.SimulateModel.UIA) {
                // Used only for plain UIA elements in UIA simulate mode. A successful SetValue
                // returns early, and the keystroke path below is skipped entirely.
                try {
                    object objValuePattern = null;
                    if (_uiaElement.TryGetCurrentPattern(ValuePattern.Pattern, out objValuePattern)) {
                        _uiaElement.SetFocus();
                        // SetValue replaces the whole text, so appending is done by reading Value,
                        // concatenating sText and writing the result back.
                        if (bEmptyField) {
                            ((ValuePattern)objValuePattern).SetValue(sText);
                        } else {
                            String val = ((ValuePattern)objValuePattern).Current.Value + sText;
                            ((ValuePattern)objValuePattern).SetValue(val);
                        }
                        if (optArgs.bValidate) {
                            // The check runs right after SetValue with no delay and throws on any
                            // difference.
                            if (((ValuePattern)objValuePattern).Current.Value != originValue) {
                                throw new UIRobotException("Validate error.", "Keyboard/StringValidateError");
                            }
                        }
                        return;
                    }
                } catch (InvalidOperationException e) {
                    Logger.Instance.E(CLASS_NAME, e.Message);
                } catch (ElementNotAvailableException en) {
                    Logger.Instance.E(CLASS_NAME, en.Message);
                }
            }

            // try other.
            bool isNeedClick = optArgs.bClickBeforeInput;
            // Focus comes from UIA SetFocus or from accSelect followed by a Focused-state check.
            // Any failure, including the state check, forces a click before typing.
            try {
                if (_accObject == null) {
                    _uiaElement.SetFocus();
                } else {
                    _accObject.IAccessible.accSelect(1, _accObject.ChildID);
                    if ((_accObject.State & AccessibleStates.Focused) != AccessibleStates.Focused) {
                        throw new InvalidOperationException();
                    }
                }
                // Waits 150 ms after focusing before input is prepared.
                UIRobot.InterruptibleDelay(150);
            }
            catch (Exception e) {
                Logger.Instance.E(CLASS_NAME, e.Message);
                isNeedClick = true;
            }
            if (isNeedClick) {
                // CalcClickPoint can throw here for a zero-sized or unavailable element, which
                // aborts the input.
                ClickBeforeInput(CalcClickPoint(optArgs));
            }

            // bEmptyField is handed to PrepareInput, which runs before any text is typed.
            UIRobot.PrepareInput(_currentHandle, bEmptyField, optArgs);
            UIRobot.KeyboardSimulateOrMessageString(_currentHandle, sText, iDelayBetweenKeys, optArgs);

            if (optArgs.bValidate) {
            	// Re-reads the value with iDelayBefore set to 300 and compares it with the
            	// expected text from above.
            	string currentV = UiElementGetValue("{\"iDelayBefore\":300,\"iDelayAfter\":0}");
            	if(originValue != currentV) {
                    throw new UIRobotException("Validate error.", "Keyboard/StringValidateError");
                }
            }
        }

        public virtual void KeyboardPressKey(int iKeyCode,
            int iDelayBetweenKeys=10, int iTimeOut=10000, String option = null)
        {
            // Uses the same focus-or-click sequence as the keystroke path of KeyboardInputText,
            // then sends one key code as a "press". No validation is done.
            Logger.Instance.D(CLASS_NAME, "Enter KeyboardPressKey.");
            OptionalArgs optArgs = new OptionalArgs(option);
            if(optArgs.bSetForeground) SetForeground();
            
            bool isNeedClick = optArgs.bClickBeforeInput;
            try {
                if (_accObject == null) {
                    _uiaElement.SetFocus();
                } else {
                    _accObject.IAccessible.accSelect(1, _accObject.ChildID);
                    if ((_accObject.State & AccessibleStates.Focused) != AccessibleStates.Focused) {
                        throw new InvalidOperationException();
                    }
                }
                UIRobot.InterruptibleDelay(150);
            }
            catch (Exception e) {
                // A focus failure is printed rather than logged, then the click is forced.
                Console.WriteLine(e);
                isNeedClick = true;
            }
            if (isNeedClick) {
                ClickBeforeInput(CalcClickPoint(optArgs));
            }
            
            UIRobot.KeyboardSimulateOrMessageKeyCode(_currentHandle, iKeyCode, "press", optArgs);
        }
        
        //////////////////////////////////////////////////////////////
        // text search & operation
        //
        public virtual void TextClick(String sText, String sRule="instr", int iOccurrence=1,
            String sButton="left", String sType="click",
            int iTimeOut=10000, String option=null)
        {
            // Locates the iOccurrence-th match, counted from 1, and positions the cursor relative
            // to the matched text's rectangle rather than the element's rectangle.
            Logger.Instance.D(CLASS_NAME, "Enter TextClick.");
            Common.TextMatchRule rule;
            Enum.TryParse(sRule, out rule);
            Common.MouseButtonType btn;
            Enum.TryParse(sButton, out btn);
            Common.MouseActionType type;
            Enum.TryParse(sType, out type);
            OptionalArgs optArgs = new OptionalArgs(option);
            if(optArgs.bSetForeground) SetForeground();
            Rect subRect = Rect.Empty;
            // TextRectResult fills subRect only on success. The cursor offsets apply to the match
            // rectangle.
            if (TextRectResult(sText, rule, iOccurrence, ref subRect)) {
            	Point pt = CalcPointOffset(subRect, optArgs);
                
                UIRobot.MouseSimulateOrMessage(_currentHandle,
                    (int)pt.X, (int)pt.Y, btn, type, optArgs);
            } else {
                // Thrown when there is no match or when the match rectangle cannot be computed.
                throw new UIRobotException("Text not found", "Text/StringTextNotFound");
            }
        }
        /// <summary>
        /// Estimates the horizontal slice of rect taken by sAll[pos, pos+len). It measures prefix,
        /// match and suffix in the default font and splits rect.Width in proportion to those
        /// widths.
        /// </summary>
        protected Rect CalcStringLocation(Rect rect, String sAll, int pos, int len) {
            int x = 0;
            int y = 0;
            int w = 0;
            int h = 0;
            try {
                // 1px = 0.75pt, 96 dpi = 72 pt, 1px is 0.75 pt.
                double height = rect.Height * 0.75 / 96.0 * 72.0;
                // Any exception gives Rect.Empty, no match. This includes a zero-sized rect, which
                // Bitmap rejects, a zero font size and an out-of-range Substring.
                using (System.Drawing.Font font = new Font(System.Drawing.SystemFonts.DefaultFont.Name, (int)((float)(height) + 0.5)))
                using (System.Drawing.Bitmap bmp = new System.Drawing.Bitmap((int)rect.Width, (int)rect.Height))
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(bmp)) {
                    // The three substrings together cover all of sAll. Each is measured without
                    // padding and without a size limit, so only their relative widths matter.
                    System.Drawing.Size s1 = System.Windows.Forms.TextRenderer.MeasureText(g, sAll.Substring(0, pos), font, new System.Drawing.Size(0, 0), System.Windows.Forms.TextFormatFlags.NoPadding);
                    System.Drawing.Size s2 = System.Windows.Forms.TextRenderer.MeasureText(g, sAll.Substring(pos, len), font, new System.Drawing.Size(0, 0), System.Windows.Forms.TextFormatFlags.NoPadding);
                    System.Drawing.Size s3 = System.Windows.Forms.TextRenderer.MeasureText(g, sAll.Substring(pos + len), font, new System.Drawing.Size(0, 0), System.Windows.Forms.TextFormatFlags.NoPadding);
                    double total = s1.Width + s2.Width + s3.Width;
                    // Example: left 100, width 300, and prefix/match/suffix widths 40/20/60 give a
                    // total of 120, x = 100 + 300·40/120 = 200 and w = 300·20/120 = 50.
                    x = (int)(rect.Left + rect.Width * (s1.Width / total));
                    // The vertical extent is kept from rect, so the result is always as tall as
                    // the input line.
                    y = (int)rect.Top;
                    w = (int)(rect.Width * (s2.Width / total));
                    h = (int)rect.Height;
                }
            } catch (Exception e) {
                Console.WriteLine(e);
                return Rect.Empty;
            }
            return new Rect(x, y, w, h);
        }
        /// <summary>
        /// Each item of contents is one line of text fragments with their rectangles. The fragments
        /// are joined, matched, and the matching character range is mapped back to the fragments
        /// that hold it. checkedOcc carries over between lines, so the N-th occurrence may be found
        /// on a later line.
        /// </summary>
        protected Rect TextRectExactly(List<StringWithLocation[]> contents, String sText, Common.TextMatchRule iRule, int iOccurrence=1) {
            int checkedOcc = 0;
            foreach (StringWithLocation[] lineItem in contents) {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < lineItem.Length; ++i) {
                    sb.Append(lineItem[i].str);
                }
                Range range = TextMatchPosition(sb.ToString(), sText, iRule, ref checkedOcc, iOccurrence);
                if (range.pos >= 0 && checkedOcc >= iOccurrence) {
                    int start = 0;
                    int i = 0;
                    // Finds the first fragment whose end passes the match start; start then holds
                    // the character count before it. Example: fragments "ab","cde","f" with a
                    // match at pos 3, len 2 stop at index 1, with start 2.
                    for (; i < lineItem.Length; ++i) {
                        if (start + lineItem[i].str.Length > range.pos) break;
                        start += lineItem[i].str.Length;
                    }
                    int absPos = start;
                    int startIndex = i;
                    // Continues from the start fragment to the first one whose end reaches the
                    // match end. In the example, 2+3 >= 5 stops at index 1 as well, so only "cde"
                    // is measured.
                    for (; i < lineItem.Length; ++i) {
                        if (start + lineItem[i].str.Length >= range.pos + range.len) break;
                        start += lineItem[i].str.Length;
                    }
                    int endIndex = i;
                    
                    StringBuilder sb2 = new StringBuilder();
                    for (i = startIndex; i <= endIndex; ++i) {
                        sb2.Append(lineItem[i].str);
                    }
                    
                    // The rectangle runs from the first fragment's top-left to the last fragment's
                    // bottom-right, covering every fragment that holds part of the match.
                    Rect rectLoc = new Rect(
                        new Point(lineItem[startIndex].loc.X, lineItem[startIndex].loc.Y),
                        new Point(lineItem[endIndex].loc.Right,  lineItem[endIndex].loc.Bottom));
                    // The position is rebased onto the joined fragment text. In the example it is
                    // 3 - 2 = 1 within "cde", so "c", "de" and "" are measured.
                    return CalcStringLocation(rectLoc, sb2.ToString(), range.pos - absPos, range.len);
                }
            }
            // Reached when no line brings the running count up to iOccurrence.
            return Rect.Empty;
        }
        
        /// <summary>
        /// Fills subRect with the screen rectangle of the match. A UIA element with TextPattern
        /// uses the provider's own text rectangles. Any other element uses scraped window text
        /// converted to window-relative coordinates.
        /// </summary>
        private bool TextRectResult(String sText, Common.TextMatchRule iRule, int iOccurrence, ref Rect subRect) {

            int checkedOcc = 0;
            int x, y, w, h;
            // The UIA rectangle is read first for every element; the accessible branch replaces it
            // with _accLocation.
            Rect rect = _uiaElement.Current.BoundingRectangle;
            x = (int)rect.X;
            y = (int)rect.Y;
            w = (int)rect.Width;
            h = (int)rect.Height;
            
            if (_accObject == null) {
                object objTextPattern;                
                if (_uiaElement.TryGetCurrentPattern(TextPattern.Pattern, out objTextPattern)) {
                    TextPattern textPattern = (TextPattern)objTextPattern;
                    // GetText(-1) returns the whole document text with no length limit.
                    String eleTxt = textPattern.DocumentRange.GetText(-1);
                    Range r = TextMatchPosition(eleTxt, sText, iRule, ref checkedOcc, iOccurrence);
                    if (r.pos >= 0 && checkedOcc >= iOccurrence) {
                        TextPatternRange matchRange = textPattern.DocumentRange.Clone();
                        // The start is moved forward by pos characters, and the end is pulled back
                        // from the document end by a non-positive count. Example: length 20, pos
                        // 5, len 3 gives a start step of +5 and an end step of 8-20 = -12.
                        matchRange.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, r.pos);
                        matchRange.MoveEndpointByUnit(TextPatternRangeEndpoint.End, TextUnit.Character, r.pos + r.len - eleTxt.Length);

                        Rect[] spLocs = matchRange.GetBoundingRectangles();
                        if (spLocs.Length != 0) {
                            // A match spanning lines yields one box from the first line's top-left
                            // to the last line's bottom-right.
                            subRect = new Rect(spLocs[0].TopLeft, spLocs[spLocs.Length-1].BottomRight);
                            return true;
                        }
                    }
                    // Once TextPattern is supported, a miss returns false without trying window
                    // scraping. UIA elements without the pattern fall through to scraping.
                    return false;
                }
            }
            else {
                Rect rect2 = _accLocation;
                x = (int)rect2.X;
                y = (int)rect2.Y;
                w = (int)rect2.Width;
                h = (int)rect2.Height;
            }
            // Scraping takes the area relative to the window's top-left, so the screen origin of
            // _currentHandle is subtracted.
            Rect wndRect = GetWindowRectWrapper(_currentHandle);
            x -= (int)wndRect.X;
            y -= (int)wndRect.Y;

            List<StringWithLocation[]> contents = GetRectStringLocation(_currentHandle, x, y, w, h);
            Rect res = TextRectExactly(contents, sText, iRule, iOccurrence);
            // Rect.Empty from TextRectExactly means no match or a failed measurement.
            if (!res.Equals(Rect.Empty)) {
                subRect = res;
                return true;
            }
            return false;
        }

        public virtual void TextHover(String sText, String sRule="instr", int iOccurrence=1,
            int iTimeOut=10000, String option=null)
        {
            // The foreground window is set before the search and again before the hover when
            // bSetForeground is on.
            Logger.Instance.D(CLASS_NAME, "Enter TextHover.");
            Common.TextMatchRule rule;
            Enum.TryParse(sRule, out rule);
            OptionalArgs optArgs = new OptionalArgs(option);
            if(optArgs.bSetForeground) SetForeground();

            Rect subRect = Rect.Empty;
            if (TextRectResult(sText, rule, iOccurrence, ref subRect)) {
                if(optArgs.bSetForeground) SetForeground();
                Point pt = CalcPointOffset(subRect, optArgs);
                UIRobot.HoverSimulateOrMessage(_currentHandle, (int)pt.X, (int)pt.Y, optArgs);
            } else {
                throw new UIRobotException("Text not found", "Text/StringTextNotFound");
            }
        }

        public virtual String TextFind(String sText, String sRule="instr", int iOccurrence=1,
            int iTimeOut=10000, String option=null)
        {
            // Returns the selector of whatever lies 1 pixel inside the match's top-left corner, or
            // "{}" when nothing matches.
            Common.TextMatchRule rule;
            Enum.TryParse(sRule, out rule);
            OptionalArgs optArgs = new OptionalArgs(option);
            Rect subRect = Rect.Empty;
            if (TextRectResult(sText, rule, iOccurrence, ref subRect) && !subRect.Equals(Rect.Empty)) {
                if (_accObject == null) {
                    // For UIA, FromPoint can return a child or another element drawn at that
                    // point, so the selector may describe an element other than this one.
                    return makeUIASelector(AutomationElement.FromPoint(new Point(subRect.X + 1, subRect.Y + 1)));
                } else {
                    // The accessible object at the point is combined with this element's UIA
                    // element for the window part, then released by the using block.
                    using (SystemAccessibleObject ele = SystemAccessibleObject.FromPoint((int)subRect.X + 1, (int)subRect.Y + 1)) {
                        return makeUIASelector(_uiaElement, ele);
                    }
                }
            }
            return "{}";
        }

        public virtual bool TextExists(String sText, String sRule="instr", int iOccurrence=1,
            int iTimeOut=10000, String option=null)
        {
            // Matches line by line on GetElementTextArray's output, so a match cannot span a line
            // break. The occurrence count runs over all lines.
            Common.TextMatchRule rule;
            Enum.TryParse(sRule, out rule);
            OptionalArgs optArgs = new OptionalArgs(option);
            int checkedOcc = 0;
            String[] texts = GetElementTextArray();
            foreach (String line in texts)  {
                Range r = TextMatchPosition(line, sText, rule, ref checkedOcc, iOccurrence);
                if (r.pos >= 0 && checkedOcc >= iOccurrence) {
                    return true;
                }
            }
            return false;
        }

        public virtual String TextGet(int iTimeOut=10000, String option=null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);

            // Scraped lines have their fragments joined with tabs. A single line is returned as it
            // is, several are joined with CRLF, and an empty array gives "".
            String[] texts = GetElementTextArray();
            if (texts.Length == 1) {
            	return texts[0];
            }
            
            return String.Join("\r\n", texts);
        }

        /// <summary>
        /// Match result from TextMatchPosition: pos is the character index, with -1 for none, and
        /// len is the matched length.
        /// </summary>
        protected struct Range {
            public int pos;
            public int len;

            public Range(int p, int l) {
                this.pos = p;
                this.len = l;
            }
        }

        /// <summary>
        /// Counts matches in txt and adds each to iOccCur, which the caller carries across lines,
        /// stopping when the count hits iOccDest. Example: "aaaa" with "aa" in instr mode matches
        /// at 0 and 2, so a target of 2 returns (2,2).
        /// </summary>
        protected Range TextMatchPosition(string txt, String sText, Common.TextMatchRule iRule, ref int iOccCur, int iOccDest) {
            int pos = -1;
            int len = 0;
            if (iRule == Common.TextMatchRule.instr) {
                // instr search is case-sensitive and non-overlapping, since the next search starts
                // after the previous match. Without a break, the last failed IndexOf leaves pos at
                // -1.
                for (int start = 0; (pos = txt.IndexOf(sText, start)) >= 0; start = pos + sText.Length) {
                    len = sText.Length; 
                    iOccCur += 1;
                    if (iOccCur == iOccDest)
                        break;
                }
            } else {
                // Any other rule treats sText as a case-insensitive regular expression; an invalid
                // pattern throws ArgumentException. Without a break, pos keeps the last match
                // found, which is why callers also check the counter.
                Regex r = new Regex(sText, RegexOptions.IgnoreCase);
                for (Match m = r.Match(txt); m.Success; m = m.NextMatch()) {
                    pos = m.Index;
                    len = m.Length;
                    iOccCur += 1;
                    if (iOccCur == iOccDest)
                        break;
                }
            }
            return new Range(pos, len);
        }
        
        /// <summary>
        /// Returns the element's text as lines. Plain UIA elements use TextPattern or a non-empty
        /// Value first. Otherwise the window text in the element's area is scraped, and an
        /// accessible element falls back to its Value only when scraping finds nothing.
        /// </summary>
        private String[] GetElementTextArray() {
            int x, y, w, h;            
            Rect rect = _uiaElement.Current.BoundingRectangle;
            Console.WriteLine(rect);
            x = (int)rect.X;
            y = (int)rect.Y;
            w = (int)rect.Width;
            h = (int)rect.Height;
            
            if (_accObject == null) {
                object objTextPattern = null;
                object objValuePattern = null;
            	if (_uiaElement.TryGetCurrentPattern(TextPattern.Pattern, out objTextPattern)) {
                	// StringSplitOptions.None keeps empty lines. "\r\n" is listed first so that a
                	// CRLF counts as one break, not two.
                	return ((TextPattern)objTextPattern).DocumentRange.GetText(-1).Split(new String[] {"\r\n", "\r", "\n"}, StringSplitOptions.None);
                } else if (_uiaElement.TryGetCurrentPattern(ValuePattern.Pattern, out objValuePattern)) {
                    ValuePattern valuePattern = (ValuePattern)objValuePattern; 
                    if (!String.IsNullOrEmpty(valuePattern.Current.Value)) {
                        // An empty Value is skipped here, so the element falls through to
                        // scraping.
                        return new String[1] { valuePattern.Current.Value };
                    }
                }
            } else {
                Rect rect2 = _accLocation;
                x = (int)rect2.X;
                y = (int)rect2.Y;
                w = (int)rect2.Width;
                h = (int)rect2.Height;
            }
            // Converts the element's screen area into coordinates relative to _currentHandle's
            // window before scraping.
            Rect wndRect = GetWindowRectWrapper(_currentHandle);
            x -= (int)wndRect.X;
            y -= (int)wndRect.Y;

            List<StringWithLocation[]> contents = GetRectStringLocation(_currentHandle, x, y, w, h);

            List<String> list = new List<String>();
            foreach (StringWithLocation[] lineItem in contents) {
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < lineItem.Length; ++i) {
                    Logger.Instance.D(CLASS_NAME, "###" +lineItem[i].str);
                    sb.Append(lineItem[i].str);
                    // Tabs separate fragments of one line, with none after the last.
                    if (i != lineItem.Length - 1) {
                        sb.Append("\t");
                    }
                }
                list.Add(sb.ToString());
            }

            // Errors while reading Value are ignored, and the result is then an empty array.
            if (_accObject != null && !list.Any()) {
                try {
                    if (!String.IsNullOrEmpty(_accObject.Value)) {
                        return _accObject.Value.Split(new String[] {"\r\n", "\r", "\n"}, StringSplitOptions.None);
                    }
                } catch (Exception) {
                }
            }
            
            return list.ToArray();
        }

        private List<StringWithLocation[]> GetRectStringLocation(IntPtr hWnd, int x, int y, int w, int h)
        {
            // All scraping goes through the shared GetWordObject instance, with the area given
            // relative to hWnd.
            return GetWordObject.Instance.GetRectStringLocationRemote(hWnd, x, y, w, h);
        }

        /// <summary>
        /// Reads Value first, then the whole TextPattern text, then Name. An empty Value is
        /// returned as it is, and any exception gives "".
        /// </summary>
        private String GetElementText(AutomationElement e)
        {
            try {
                object valuePattern = null;
                if (e.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern)) {
                    return ((ValuePattern)valuePattern).Current.Value;
                }
                object objTextPattern = null;
                if (e.TryGetCurrentPattern(TextPattern.Pattern, out objTextPattern)) {
                    TextPattern textPattern = (TextPattern)e.GetCurrentPattern(TextPattern.Pattern);
                    return textPattern.DocumentRange.GetText(-1);
                }
                return e.Current.Name;
            } catch (Exception exception) {
                Console.WriteLine(exception.Message);
            }
            return "";
        }

        /// <summary>
        /// Returns a JSON array holding one selector per direct child. Every element is serialized
        /// separately and joined inside brackets, and an exception anywhere in a branch yields
        /// "[]".
        /// </summary>
        public virtual String UiElementGetChildren(String option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            
            StringBuilder result = new StringBuilder("[");
            if (_accObject == null) {
                try {
                    List<String> childrenInfo = new List<String>();
                    // Each UIA child selector starts as a deep copy of this element's selector. A
                    // windowed child adds one "wnd" entry, and a windowless child adds one "ctrl"
                    // entry, creating the array when absent.
                    JObject parentInfo = JObject.Parse(makeUIASelector(_uiaElement));
                    foreach (AutomationElement child in _uiaElement.FindAll(TreeScope.Children, Condition.TrueCondition)){
                        // wnd
                        JObject childInfo = (JObject) parentInfo.DeepClone();
                        IntPtr childHwnd = (IntPtr)child.Current.NativeWindowHandle;
                        if (childHwnd != IntPtr.Zero) {// win
                            WindowDescription winInfo = new WindowDescription(childHwnd, false);
                            // Siblings under this element's handle with the same class and title.
                            // The child's position among them becomes idx, with 0 or -1 omitted,
                            // and aaname is kept only if unique among them.
                            List<IntPtr> childrenlst = DesktopUtils.FindChildren(new IntPtr(_uiaElement.Current.NativeWindowHandle),
                                winInfo.cls, winInfo.title);
                                
                            JObject jObj = new JObject();
                            // Values here are written without Common.Encode, unlike in
                            // makeUIASelector.
                            if(!String.IsNullOrEmpty(winInfo.cls)) {
                                jObj["cls"] = winInfo.cls;
                            }
                            if(!String.IsNullOrEmpty(winInfo.title)) {
                                jObj["title"] = winInfo.title;
                            }
                            if(!String.IsNullOrEmpty(winInfo.aaname) && DesktopUtils.IsUniqueAAName(childrenlst, winInfo.aaname)) {
                                jObj["aaname"] = winInfo.aaname;
                            }
                            if(!String.IsNullOrEmpty(winInfo.ctrlname)) {
                                jObj["ctrlname"] = winInfo.ctrlname;
                            }
                            if(winInfo.ctrlid > 0) {
                                jObj["ctrlid"] = winInfo.ctrlid;
                            }
                            winInfo.index = childrenlst.IndexOf(childHwnd);
                            if(winInfo.index > 0) {
                                jObj["idx"] = winInfo.index;
                            }
                            ((JArray)childInfo["wnd"]).Add(jObj);
                        } else {                // control
                            OldControlDescription ctrlInfo = new OldControlDescription(child);
                            JObject jObj = new JObject();
                            jObj["cid"] = ctrlInfo.cid;
                            if(!String.IsNullOrEmpty(ctrlInfo.name)) {
                                jObj["name"] = ctrlInfo.name;
                            }
                            if (!String.IsNullOrEmpty(ctrlInfo.autoId)) {
                                jObj["aid"] = ctrlInfo.autoId;
                            } else {
                                // idx is computed only when there is no automation id, as the
                                // position among this element's children with the same cid, name
                                // and id.
                                ctrlInfo.index = DesktopUtils.UIAControlFindChildren(_uiaElement, ctrlInfo.cid, ctrlInfo.name, ctrlInfo.autoId).IndexOf(child);
                                if (ctrlInfo.index > 0) {
                                    jObj["idx"] = ctrlInfo.index;
                                }
                            }
                            if(childInfo["ctrl"] == null) {
                                childInfo["ctrl"] = new JArray() { jObj };
                            } else {
                                ((JArray)childInfo["ctrl"]).Add(jObj);
                            }
                        }
                        childrenInfo.Add(JsonConvert.SerializeObject(childInfo));
                    }
                    result.Append(String.Join(",", childrenInfo));
                } catch (Exception e) {
                    Console.WriteLine(e);
                }
            } else {
                try {
                    List<String> childrenInfo = new List<String>();
                    foreach (SystemAccessibleObject child in _accObject.Children){
                        // Accessible children reuse makeUIASelector with this element's UIA
                        // element for the window part.
                        childrenInfo.Add(makeUIASelector(_uiaElement, child));
                    }
                    result.Append(String.Join(",", childrenInfo));
                } catch (Exception e) {
                    Console.WriteLine(e);
                }
                
            }
            result.Append("]");
            return result.ToString();
        }

        public virtual bool UiElementGetCheck(String option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            // UIA elements report Toggle On as checked, so Off and Indeterminate both read false.
            // Failing that, SelectionItem IsSelected is used, and with neither pattern an
            // InvalidOperationException is thrown.
            if (_accObject == null)
            {
                object objPattern = null;
                if (_uiaElement.TryGetCurrentPattern(TogglePattern.Pattern, out objPattern)) {
                    return ((TogglePattern)objPattern).Current.ToggleState == ToggleState.On;
                }
                if (_uiaElement.TryGetCurrentPattern(SelectionItemPattern.Pattern, out objPattern)) {
                    return ((SelectionItemPattern)objPattern).Current.IsSelected;
                }
                throw new InvalidOperationException();
           } else {
                // Accessible elements report the Checked state bit.
                return (_accObject.State & AccessibleStates.Checked) == AccessibleStates.Checked;
            }
        }

        public virtual void UiElementSetCheck(bool bCheck=true, String option = null)
        {
            // Acts only when the current state differs from bCheck. A single Toggle call is made,
            // and the state is not read back afterwards.
            OptionalArgs optArgs = new OptionalArgs(option);
            if (_accObject == null) {
                object objPattern = null;
                if (_uiaElement.TryGetCurrentPattern(TogglePattern.Pattern, out objPattern)) {
                    TogglePattern togglePattern = (TogglePattern)objPattern;
                    if (bCheck) {
                        if (togglePattern.Current.ToggleState != ToggleState.On) {
                            togglePattern.Toggle();
                            return;
                        }
                    } else {
                        if (togglePattern.Current.ToggleState == ToggleState.On) {
                            togglePattern.Toggle();
                            return;
                        }
                    }
                } else if (_uiaElement.TryGetCurrentPattern(SelectionItemPattern.Pattern, out objPattern)) {
                    SelectionItemPattern selectionItemPattern =  (SelectionItemPattern)objPattern;
                    if (bCheck) {
                        if (!selectionItemPattern.Current.IsSelected) {
                            selectionItemPattern.Select();
                            return;
                        }
                    } else {
                        if (selectionItemPattern.Current.IsSelected) {
                            // Unchecking a selection item removes it from the selection rather
                            // than selecting another item.
                            selectionItemPattern.RemoveFromSelection();
                            return;
                        }
                    }
                } else {
                    // Neither pattern is supported, so the caller gets an
                    // InvalidOperationException.
                    throw new InvalidOperationException();
                }
            }
            else {
                // Accessible elements are flipped with a default left click through MouseAction.
                int state = _accObject.State;
                if (bCheck != ((state & AccessibleStates.Checked) == AccessibleStates.Checked)){
                    MouseAction();
                }
            }
        }

        public virtual String UiElementGetSelect(String sMode="text", String option = null)
        {
            // Returns a JSON array of selected items as indexes or names. Outside index mode the
            // UIA branch always reports Name, while the accessible branch also reports Value in
            // value mode. "[]" means no list was found or the accessible read failed.
            Common.SelectionModel mode;
            Enum.TryParse(sMode, out mode);
            OptionalArgs optArgs = new OptionalArgs(option);
            if (_accObject == null) {
                AutomationElementCollection items = null;
                // The items come from the element itself if it is a List, from the List child of a
                // ComboBox (or the ComboBox itself when its items are its children), or from the
                // parent List or ComboBox when the element is an item.
                if (_uiaElement.Current.ControlType == ControlType.List) { // List
                    items = _uiaElement.FindAll(TreeScope.Children, Condition.TrueCondition);
                } else if (_uiaElement.Current.ControlType == ControlType.ComboBox) { // ComboBox
                    items = (_uiaElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List)) ?? _uiaElement).FindAll(TreeScope.Children, Condition.TrueCondition);
                } else {
                    AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(_uiaElement);
                    if (parent.Current.ControlType == ControlType.List || parent.Current.ControlType == ControlType.ComboBox) { 
                        AutomationElement target = parent;
                        if (parent.Current.ControlType == ControlType.ComboBox) { // ComboBox
                            target = parent.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List)) ?? parent;
                        }
                        items = target.FindAll(TreeScope.Children, Condition.TrueCondition);
                    }
                }
                if (items != null) {
                    JArray result = new JArray();
                    object objSelItemPattern = null;
                    // i counts every child, selectable or not. Example: children A (selected), B,
                    // C (selected) give [0,2] in index mode and ["A","C"] otherwise.
                    for (int i = 0; i < items.Count; ++i) {
                        if (items[i].TryGetCurrentPattern(SelectionItemPatternIdentifiers.Pattern, out objSelItemPattern)
                            && ((SelectionItemPattern)objSelItemPattern).Current.IsSelected) {
                                if (mode == Common.SelectionModel.index) {
                                    result.Add(i);
                                } else {
                                    result.Add(items[i].Current.Name);
                                }
                        }
                    }
                    return JsonConvert.SerializeObject(result);
                }
            } else {
                try {
                    JArray retObj = new JArray();
                    SystemAccessibleObject parent = _accObject;
                    // Unless the object itself is a combo box or a list, its parent is taken as the
                    // list to read.
                    if (parent.RoleIndex != (int)AccRoles.ROLE_SYSTEM_COMBOBOX && parent.RoleIndex != (int)AccRoles.ROLE_SYSTEM_LIST) {
                        parent = _accObject.Parent;
                    }
                    if (parent != null) {
                        SystemAccessibleObject[] items = parent.SelectedObjects;
                        // Indexes are found by matching selected names against all children, so
                        // children sharing a selected item's name are all reported.
                        if (mode == Common.SelectionModel.index) {
                            List<String> selName = new List<String>();
                            foreach (SystemAccessibleObject item in items){
                                selName.Add(item.Name);
                            }
                            SystemAccessibleObject[] allChildren = parent.Children;
                            int j = 0;
                            foreach (SystemAccessibleObject child in allChildren){
                                if (selName.Contains(child.Name)) {
                                    retObj.Add(j);
                                }
                                j++;
                            }
                        } else if (mode == Common.SelectionModel.value) {
                            foreach (SystemAccessibleObject item in items){
                                retObj.Add(item.Value);
                            }
                        } else {
                            foreach (SystemAccessibleObject item in items){
                                retObj.Add(item.Name);
                            }
                        }
                        return JsonConvert.SerializeObject(retObj);
                    }
                } catch (Exception e) {
                    Console.WriteLine(e.Message);
                }
            }
            return "[]";
        }

        public virtual void UiElementSetSelect(String arrItem, String sMode="text", String option = null)
        {
            // arrItem is one value or a JSON array of indexes or names. The first match calls
            // Select, which replaces the selection, and later matches call AddToSelection.
            // Example: "[1,3]" selects item 1 and then adds item 3.
            Common.SelectionModel mode;
            Enum.TryParse(sMode, out mode);
            OptionalArgs optArgs = new OptionalArgs(option);

            bool isSelected = false;
            try
            {
                if (_accObject == null) {
                    AutomationElement parent = null;
                    if (_uiaElement.Current.ControlType == ControlType.List) { // List
                        parent = _uiaElement;
                    } else if (_uiaElement.Current.ControlType == ControlType.ComboBox) { // ComboBox
                    	// A ComboBox without a List child leaves parent null, and ListItem
                    	// descendants of the element are searched instead.
                    	parent  = _uiaElement.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                    } else {
                        AutomationElement uiaParent = TreeWalker.ControlViewWalker.GetParent(_uiaElement);
                        if (uiaParent.Current.ControlType == ControlType.List || uiaParent.Current.ControlType == ControlType.ComboBox) {
                            parent = uiaParent;
                            if (uiaParent.Current.ControlType == ControlType.ComboBox) {
                                parent = uiaParent.FindFirst(TreeScope.Children, new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.List));
                            }
                        }
                    }
                    
					AutomationElementCollection targetItems = null;
                    if (parent != null) {
                        targetItems = parent.FindAll(TreeScope.Children, Condition.TrueCondition);
                    } else {
                        Condition conditionItem = new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.ListItem);
						targetItems = _uiaElement.FindAll(TreeScope.Subtree, conditionItem);
                    }

                    if (mode == Common.SelectionModel.index) {    // index
                        List<int> posIndex = new List<int>();
                        if (!arrItem.StartsWith("[")) {
                            // Non-numeric text makes Int32.Parse throw. The catch below swallows
                            // it, so the caller sees "Item not exist." unless something was
                            // already selected.
                            posIndex.Add(Int32.Parse(arrItem));
                        } else {
                            posIndex = JArray.Parse(arrItem).ToObject<List<int>>();
                        }
                        for (int i = 0; i != targetItems.Count; ++i) {
                            object objSelItemPattern = null;
                            if (posIndex.Contains(i) && targetItems[i].TryGetCurrentPattern(SelectionItemPattern.Pattern, out objSelItemPattern)) {
                                if (isSelected) (objSelItemPattern as SelectionItemPattern).AddToSelection(); else (objSelItemPattern as SelectionItemPattern).Select();
                                isSelected = true;
                            }
                        }
                    } else {
                        List<String> names = new List<String>();
                        if (!arrItem.StartsWith("[")) {
                            names.Add(arrItem);
                        } else {
                            names = JArray.Parse(arrItem).ToObject<List<String>>();
                        }
                        for (int i = 0; i != targetItems.Count; ++i) {
                            if (names.Contains(targetItems[i].Current.Name)) {
                                object objSelItemPattern = null;
                                if (targetItems[i].TryGetCurrentPattern(SelectionItemPattern.Pattern, out objSelItemPattern)) {
                                    if (isSelected) (objSelItemPattern as SelectionItemPattern).AddToSelection(); else (objSelItemPattern as SelectionItemPattern).Select();
                                }
                                // In text mode a name match counts as selected even when the item
                                // has no SelectionItemPattern. In index mode only items with the
                                // pattern count.
                                isSelected = true;
                            }
                        }
                    }
                
                } else {
                    // The accessible branch delegates everything, passing the mode as its numeric
                    // enum value, and counts as success unless the call throws.
                    DesktopUtils.AAElementSelectItemsWrapper(_currentHandle,
                    	_accObject.IAccessible, _accObject.ChildID, arrItem, (int) mode);
                    isSelected = true;
                }
            }
            catch (Exception e) {
                Console.WriteLine(e.Message);
            }
            
            // Errors are swallowed above, so only whether any item matched decides this exception.
            if (!isSelected) {
                throw new UIRobotException("Item not exist.", "UiElement/StringItemNotExist");
            }
        }
        
        public virtual String UiElementGetAttribute(String sAttribute, String option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            return "";
        }

        public virtual void UiElementSetAttribute(String sAttribute, String sValue, String option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
        }

        public virtual String UiElementGetValue(String option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            String text = "";
            if (_accObject == null) {
                // Plain UIA elements read Value, then TextPattern, then Name through
                // GetElementText.
                text = GetElementText(_uiaElement);
            } else {
                try {
                    // For a text role, or when Value is non-empty, Value is returned as is, even
                    // when it is empty or null for that role.
                    if (_accObject.RoleIndex == (int)AccRoles.ROLE_SYSTEM_TEXT || !String.IsNullOrEmpty(_accObject.Value)) {
                        text = _accObject.Value;
                        return text;
                    }
                } catch (Exception) {
                }
                // Otherwise the text comes from AAElementGetText2Wrapper, falling back to the
                // accessible Name. Read failures leave "".
                try {
                    String content;
                    DesktopUtils.AAElementGetText2Wrapper(_currentHandle, _accObject.IAccessible, _accObject.ChildID, out content);
                    if (!String.IsNullOrEmpty(content)) {
                        text = content;
                    } else {
                        text = _accObject.Name;
                    }
                } catch (Exception) {
                }
            }

            return text;
        }
        
        public virtual void UiElementSetValue(String sValue, String option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);
            // Replaces the text in message mode with a 20 ms key delay. The option string given by
            // the caller is parsed but not forwarded.
            KeyboardInputText(sValue, true, 20, 1000, "{\"sSimulate\":\"message\"}");
        }

        public virtual String UiElementGetRect(String sRelative="parent", String option = null)
        {
            // "parent" subtracts the parent's top-left, "root" subtracts the main window's
            // top-left, and any other value leaves screen coordinates. Example: element at
            // (300,200) with its parent at (250,150) gives x=50 and y=50.
            OptionalArgs optArgs = new OptionalArgs(option);

            int x, y, w, h;
            if (_accObject == null) {
                Rect rect = new Rect(_uiaElement.Current.BoundingRectangle.Left,
                    _uiaElement.Current.BoundingRectangle.Top,
                    _uiaElement.Current.BoundingRectangle.Width,
                    _uiaElement.Current.BoundingRectangle.Height);
                x = (int)rect.X;
                y = (int)rect.Y;
                w = (int)rect.Width;
                h = (int)rect.Height;
                if (sRelative == "parent") {
                    // A null parent, as for a top-level element, leaves the coordinates unchanged.
                    AutomationElement parent = TreeWalker.ControlViewWalker.GetParent(_uiaElement);
                    if (parent != null) {
                        Rect parentRect = new Rect(parent.Current.BoundingRectangle.Left,
                            parent.Current.BoundingRectangle.Top,
                            parent.Current.BoundingRectangle.Width,
                            parent.Current.BoundingRectangle.Height);
                        x -= (int)parentRect.X;
                        y -= (int)parentRect.Y;
                    }
                }
            } else {
                Rect rect = _accLocation;
                x = (int)rect.X;
                y = (int)rect.Y;
                w = (int)rect.Width;
                h = (int)rect.Height;
                if(sRelative == "parent"){
                    try {
                        // If the accessible parent or its location cannot be read, screen
                        // coordinates are returned unchanged.
                        Rect parent = _accObject.Parent.Location;
                        x -= (int)parent.X;
                        y -= (int)parent.Y;
                    }
                    catch (Exception) {
                    }
                }
            }
            
            // Relative to the outer frame of _mainWindowHandle from GetWindowRect, for both
            // branches.
            if (sRelative == "root") {
                Rect wndRect = GetWindowRectWrapper(_mainWindowHandle);
                x -= (int)wndRect.X;
                y -= (int)wndRect.Y;
            }
            return JsonConvert.SerializeObject(new JObject() { {"x", x}, {"y", y}, {"width", w}, {"height", h} });
        }

        public virtual void UiElementScreenShot(String sFile, String sMode="content", String option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);

            // Captures the element's screen rectangle, with _accLocation for accessible elements,
            // into sFile through ShotAll.
            if (_accObject == null) {
                ShotAll(sFile, _mainWindowHandle, new Rect(_uiaElement.Current.BoundingRectangle.Left,
                    _uiaElement.Current.BoundingRectangle.Top,
                    _uiaElement.Current.BoundingRectangle.Width,
                    _uiaElement.Current.BoundingRectangle.Height));
            } else {
                Rect rect = _accLocation;
                ShotAll(sFile, _mainWindowHandle, rect);
            }
        }

        public virtual String UiElementDataScrap(String objExtractMetaData, String option = null)
        {
            // Reads the first Table in the element's subtree, the element itself included. Every
            // table child is a row and every row child a cell, read as Value when available,
            // otherwise as Name. Without a table the result is "[]".
            AutomationElement target = _uiaElement.FindFirst(TreeScope.Subtree,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Table));
            if (target != null) {
                JArray result = new JArray();
                foreach (AutomationElement row in target.FindAll(TreeScope.Children, Condition.TrueCondition)){
                    JArray rowData = new JArray();
                    foreach (AutomationElement child in row.FindAll(TreeScope.Children, Condition.TrueCondition)) {
                        object valuePattern = null;
                        if (child.TryGetCurrentPattern(ValuePattern.Pattern, out valuePattern)) {
                            rowData.Add(((ValuePattern)valuePattern).Current.Value);
                        } else {
                            rowData.Add(child.Current.Name);
                        }
                    }
                    result.Add(rowData);
                }
                return JsonConvert.SerializeObject(result);
            }
            return "[]";
        }

        public virtual String UiElementGetAncestor(int upLevels, String option = null)
        {
            OptionalArgs optArgs = new OptionalArgs(option);

            // Climbs upLevels parents. Accessible objects climb first and stop at a failed read, a
            // window change or a window-role parent. Whatever count is left drops the accessible
            // part and climbs UIA parents from the original element.
            AutomationElement targetUia = _uiaElement; 
            SystemAccessibleObject targetObj = _accObject;
            if (_accObject != null) {
                try {
                    // Each check spends one level, including the one that breaks. Example:
                    // upLevels 3 stopping on the second step leaves 1, so targetObj is dropped and
                    // the UIA walk climbs once.
                    while (targetObj != null && upLevels-- > 0) {
                        SystemAccessibleObject parent = null;
                        try {
                            parent = targetObj.Parent;
                        } catch (Exception) {
                            break;
                        }
                        if (parent == null || targetObj.Window != parent.Window || parent.RoleIndex == (int)AccRoles.ROLE_SYSTEM_WINDOW) {
                            break;
                        }
                        targetObj = parent;
                    }
                } catch (Exception) {
                }
            }
            // After a full accessible climb the counter ends at -1, so the UIA loop below does
            // nothing and targetUia stays the original element.
            if (upLevels > 0) {
                targetObj = null;
            }
            try {
                TreeWalker tw = TreeWalker.ContentViewWalker; 
                while(upLevels-- > 0){
                    // The UIA walk stops at the desktop root or at a null parent, so asking for
                    // too many levels returns the highest ancestor reached.
                    if (targetUia.Equals(AutomationElement.RootElement)) {
                        break;
                    }
                    AutomationElement parent = tw.GetParent(targetUia);
                    if (parent == null) {
                        break;
                    }
                    targetUia = parent;
                }
            } catch (Exception) {
            }
            
            return makeUIASelector(targetUia, targetObj);
        }
        
        public void SetForeground()
        {
            // Does nothing when the foreground window is already the element's window or its root.
            IntPtr hWnd = User32.GetForegroundWindow();
            if (hWnd != _currentHandle && hWnd != _mainWindowHandle)
            {
                IntPtr HWND_TOPMOST = new IntPtr(-1);
                IntPtr HWND_NOTOPMOST = new IntPtr(-2);
                long WS_EX_TOPMOST = 0x00000008;
                long style = (long)User32.GetWindowLongPtr(_mainWindowHandle, WindowLong.GWL_EXSTYLE);
                // Raises the main window by making it topmost, then removes topmost again unless
                // the window already had WS_EX_TOPMOST, so the window ends in front without
                // changing its topmost setting.
                User32.SetWindowPos(_mainWindowHandle, HWND_TOPMOST, 0, 0, 0, 0, SWP.SWP_NOMOVE | SWP.SWP_NOSIZE);
                if ((style & WS_EX_TOPMOST) != WS_EX_TOPMOST) {
                    User32.SetWindowPos(_mainWindowHandle, HWND_NOTOPMOST, 0, 0, 0, 0, SWP.SWP_NOMOVE | SWP.SWP_NOSIZE);
                }
            }
        }
        
        public void ShotAll(String sFile, IntPtr baseHandle, Rect boundingRect)
        {
            // The window is raised first because the copy below reads the screen, not the window's
            // own drawing. Anything still covering the area appears in the image.
            SetForeground();
            String dir = Path.GetDirectoryName(sFile);
            if (dir != null && dir.Length > 0 && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            String fn = Path.GetFileName(sFile);
            // A path without a file name saves as "0.png"; the image format is chosen from the
            // file name.
            if (fn == null || fn.Length == 0)
            {
                fn = "0.png";
            }
            Bitmap bmp = new Bitmap((int)boundingRect.Width, (int)boundingRect.Height);
            using (Graphics dstGraph = Graphics.FromImage(bmp))
            {
                dstGraph.CompositingQuality = CompositingQuality.HighQuality;
                // Graphics.FromHwnd(IntPtr.Zero) gives a device context for the whole screen, so
                // Left and Top are used as screen coordinates.
                Graphics g2 = Graphics.FromHwnd(IntPtr.Zero);
                IntPtr srcGraphHdc = g2.GetHdc();
                GDI32.BitBlt(dstGraph.GetHdc(), 0, 0, (int)boundingRect.Width, (int)boundingRect.Height,
                    srcGraphHdc, (int)boundingRect.Left, (int)boundingRect.Top, (int)TernaryRasterOperations.SRCCOPY | CAPTUREBLT);

                // Both device contexts are released before the bitmap is saved, and the screen
                // Graphics is disposed here.
                dstGraph.ReleaseHdc();
                g2.ReleaseHdc();
                g2.Dispose();
            }
            bmp.Save(Path.Combine(dir, fn), Common.GuessImageFormat(fn));
            bmp.Dispose();
        }

        public void Shot(int iTop, int iLeft, int iWidth, int iHeight, String imagePath)
        {
            // Captures an iWidth × iHeight region whose top-left is offset by (iLeft, iTop) from
            // the element's top-left. The region is read from the main window's device context,
            // with no foreground change.
            String dir = Path.GetDirectoryName(imagePath);
            if (dir != null && dir.Length > 0 && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            String fn = Path.GetFileName(imagePath);
            if (fn == null || fn.Length == 0)
            {
                fn = "0.png";
            }
            Rect rect = new Rect(_uiaElement.Current.BoundingRectangle.Left,
                _uiaElement.Current.BoundingRectangle.Top,
                _uiaElement.Current.BoundingRectangle.Width,
                _uiaElement.Current.BoundingRectangle.Height);
            if (_accObject != null) rect = _accLocation;

            // Source coordinates are made relative to the window rectangle. Example: element at
            // (400,300), iLeft 10, iTop 5 and window at (100,50) give a source of (310,255).
            System.Drawing.Point ptRect = new System.Drawing.Point((int)(rect.Left + iLeft),(int)(rect.Top + iTop));
            User32.RECT windRect = new User32.RECT();
			User32.GetWindowRect(_mainWindowHandle, ref windRect);
            IntPtr hWinDC = User32.GetWindowDC(_mainWindowHandle);
            IntPtr hMemDC = GDI32.CreateCompatibleDC(hWinDC);
            IntPtr hBmpDC = GDI32.CreateCompatibleBitmap(hWinDC, iWidth, iHeight);
            IntPtr hOldDC = GDI32.SelectObject(hMemDC, hBmpDC);
            
            // The window device context includes the non-client frame, which matches the
            // GetWindowRect origin used for the offset.
            GDI32.BitBlt(hMemDC, 0, 0, iWidth, iHeight, hWinDC,
            	ptRect.X - windRect.left, ptRect.Y - windRect.top, (int)TernaryRasterOperations.SRCCOPY | CAPTUREBLT);
            
            // FromHbitmap copies the pixels, so the GDI bitmap can be deselected and deleted right
            // after.
            Bitmap bmp = Image.FromHbitmap(hBmpDC);
            // The original bitmap is selected back before the memory DC and the captured bitmap
            // are deleted, and the window DC is released last.
            GDI32.SelectObject(hMemDC, hOldDC);
            GDI32.DeleteDC(hMemDC);
            GDI32.DeleteObject(hBmpDC);
            User32.ReleaseDC(_mainWindowHandle, hWinDC);
        	
            bmp.Save(Path.Combine(dir, fn), Common.GuessImageFormat(fn));
            bmp.Dispose();
        }
        
        public Object GetProperty(AutomationProperty property)
        {
			// Returns the live value of any UIA property. For a property the element does not
			// support, UIA returns its NotSupported marker object rather than throwing.
			return _uiaElement.GetCurrentPropertyValue(property);        	
        }
    }
}
