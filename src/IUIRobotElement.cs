/*
 * Defines the dual COM interface for one element the robot found. Through it a client reads the
 * element's handles, selector, text, state, value, rectangle and children, acts on it with the
 * mouse and keyboard, and captures it to an image file. It extends IDisposable, so each element is
 * released with Dispose, as the example host does for every element it named before it exits.
 */
using System;
using System.Runtime.InteropServices;

namespace UIRobotCore
{
    /// <summary>
    /// The COM interface of an element that the robot found.
    /// </summary>
    [ComVisible(true)]
    [Guid("9E3A7C41-6B2D-4F58-A0C3-71D5E8B2F4A6")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IUIRobotElement : IDisposable
    {
        int GetValidHandle();
        int GetMainHandle();
        string GetSelector();
        void MouseAction(String sButton = "left", String sType = "click", int iTimeOut = 10000, String option = null);
        void MouseHover(int iTimeOut, String option = null);
        void KeyboardInputText(String sText, bool bEmptyField, int iDelayBetweenKeys = 10, int iTimeOut = 10000, String option = null);
        void KeyboardPressKey(int iKeyCode, int iDelayBetweenKeys = 10, int iTimeOut = 10000, String option = null);
        /// <summary>
        /// TextClick, TextHover, TextFind and TextExists share one text search. sRule holds a
        /// Common.TextMatchRule name (instr or regex), and iOccurrence, 1 by default, picks which
        /// match to use.
        /// </summary>
        void TextClick(String sText, String sRule = "instr", int iOccurrence = 1, String sButton = "left", String sType = "click", int iTimeOut = 10000, String option = null);
        void TextHover(String sText, String sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, String option = null);
        String TextFind(String sText, String sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, String option = null);
        bool TextExists(String sText, String sRule = "instr", int iOccurrence = 1, int iTimeOut = 10000, String option = null);
        String TextGet(int iTimeOut = 10000, String option = null);
        String UiElementGetChildren(String option = null);
        bool UiElementGetCheck(String option = null);
        void UiElementSetCheck(bool bCheck = true, String option = null);
        /// <summary>
        /// sMode holds a Common.SelectionModel name: text, index or value.
        /// </summary>
        String UiElementGetSelect(String sMode = "text", String option = null);
        void UiElementSetSelect(String arrItem, String sMode = "text", String option = null);
        String UiElementGetAttribute(String sAttribute, String option = null);
        void UiElementSetAttribute(String sAttribute, String sValue, String option = null);
        String UiElementGetValue(String option = null);
        void UiElementSetValue(String sValue, String option = null);
        String UiElementGetRect(String sRelative = "parent", String option = null);
        void UiElementScreenShot(String sFile, String sMode = "content", String option = null);
        String UiElementDataScrap(String objExtractMetaData, String option = null);
        String UiElementGetAncestor(int upLevels, String option = null);
        void SetForeground();
        /// <summary>
        /// Shot takes its rectangle as top, left, width and height, in that order.
        /// </summary>
        void Shot(int iTop, int iLeft, int iWidth, int iHeight, String imagePath);
    }
}
