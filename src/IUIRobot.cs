/*
 * Defines the dual COM interface for the robot's top-level calls: finding elements by selector or
 * window handle, waiting for and scraping them, and driving the mouse and keyboard directly.
 * Because the interface is dual with a fixed Guid, clients can bind by dispatch name or by vtable,
 * so member order and signatures are part of the contract.
 */
using System;
using System.Runtime.InteropServices;

namespace UIRobotCore
{
    /// <summary>
    /// The COM interface through which the script engine drives the robot.
    /// </summary>
    [ComVisible(true)]
    [Guid("5B0C6D2E-3F41-4C8A-9E17-2A6B8D4F0C11")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUIRobot
    {
        /// <summary>
        /// The example host reads these default values through ParameterInfo.DefaultValue when a
        /// call line leaves trailing arguments out.
        /// </summary>
        IUIRobotElement FindElement(string sSelector, int iTimeout = 10000);
        void SetOption(int iOption);
        IUIRobotElement UiElementFind(String objUiElement, String dictOption = null);
        /// <summary>
        /// The example host names each element of the returned array e1, e2 and so on, in the order
        /// it receives them.
        /// </summary>
        IUIRobotElement[] UiElementFindAll(String arrElement, String dictOption = null);
        bool UiElementExists(String objUiElement, String dictOption = null);
        void UiElementWait(String objUiElement, String sMode = "show", int timeOut = 1000, String dictOption = null);
        /// <summary>
        /// The handle is an int rather than an IntPtr, so it crosses COM as 32 bits.
        /// </summary>
        IUIRobotElement UiElementFromHandle(int handle);
        String UiElementDataScrap(String objUiElement, String objExtractMetaData, String dictOption = null);
        String MouseGetPos();
        bool MouseIsBusy();
        void MouseWaitCursorIdle(int timeOut, String dictOption = null);
        void MouseMove(int x, int y, bool bRelative = false, String sOption = null);
        void MouseClick(String sButton = "left", String sAction = "click", String sKeyModifiers = null, String sOption = null);
        void MouseDrag(int sx, int sy, int dx, int dy, String sButton = "left", String sKeyModifiers = null, String sOption = null);
        void MouseWheel(int iCount, String sKeyModifiers, String sOption = null);
        void KeyboardPress(int iKeyCode, String sAction = "press", String sKeyModifiers = null, String strOption = null);
        void KeyboardInput(String sText, String sOption = null);
        String GetStringFromSecText(String szSelector, String sSecText);
    }
}
