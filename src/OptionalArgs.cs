/*
 * Parses one call's options text into typed fields with fixed defaults, then sleeps for the
 * pre-call delay before the constructor returns. Each known key is read on its own, so a missing
 * key, a JSON null or an unconvertible value keeps only that field's default. Enum fields are
 * matched by name, and two keys keep JSON values rather than converting them.
 */
using System;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UIRobotCore
{
    /// <summary>
    /// The options object that every call takes as JSON text. Absent, empty or unparsable text
    /// leaves the defaults. Creating it waits iDelayBefore milliseconds.
    /// </summary>
    public class OptionalArgs
    {
        public bool bClickBeforeInput = false;
        public bool bMoveSmoothly = false;
        public bool bSetForeground = false;
        public bool bValidate = false;
        public int iCursorOffsetX = 0;
        public int iCursorOffsetY = 0;
        public int iDelayBefore = 0;
        public int iDelayAfter = 0;
        public int iDelayBetweenMS = 0;
        public int iMaxNumberOfPage = 0;
        /// <summary>
        /// -1 means no limit.
        /// </summary>
        public int iMaxNumberOfResult = -1;
        public JToken objNextLinkElement = null;
        public Common.MouseCursorPosition sCursorPosition = Common.MouseCursorPosition.Center;
        /// <summary>
        /// The option's text; a JSON array such as ["Ctrl","Shift"] is kept as its JSON text.
        /// </summary>
        public string sKeyModifiers = null;
        public Common.SimulateModel sSimulate = Common.SimulateModel.SIMULATE;

        public OptionalArgs(string json)
        {
            JObject jobj = null;
            try
            {
                if (!String.IsNullOrEmpty(json))
                {
                    // JObject.Parse throws a JsonReaderException, which is a JsonException, for
                    // malformed text or for JSON that is not an object, such as [1,2]. In both
                    // cases jobj stays null and every default stays in place.
                    jobj = JObject.Parse(json);
                }
            }
            catch (JsonException)
            {
            }

            if (jobj != null)
            {
                bClickBeforeInput = ReadValue(jobj, "bClickBeforeInput", bClickBeforeInput);
                bMoveSmoothly = ReadValue(jobj, "bMoveSmoothly", bMoveSmoothly);
                bSetForeground = ReadValue(jobj, "bSetForeground", bSetForeground);
                bValidate = ReadValue(jobj, "bValidate", bValidate);
                // A string such as "5" converts to 5 through ToObject, while "five" fails inside
                // ReadValue and keeps the default.
                iCursorOffsetX = ReadValue(jobj, "iCursorOffsetX", iCursorOffsetX);
                iCursorOffsetY = ReadValue(jobj, "iCursorOffsetY", iCursorOffsetY);
                iDelayBefore = ReadValue(jobj, "iDelayBefore", iDelayBefore);
                iDelayAfter = ReadValue(jobj, "iDelayAfter", iDelayAfter);
                iDelayBetweenMS = ReadValue(jobj, "iDelayBetweenMS", iDelayBetweenMS);
                iMaxNumberOfPage = ReadValue(jobj, "iMaxNumberOfPage", iMaxNumberOfPage);
                iMaxNumberOfResult = ReadValue(jobj, "iMaxNumberOfResult", iMaxNumberOfResult);
                sCursorPosition = ReadEnum(jobj, "sCursorPosition", sCursorPosition);
                // Names are parsed ignoring case, so "uia" gives UIA. A JSON number 1 is read as
                // the text "1", which Enum.TryParse turns into MESSAGE.
                sSimulate = ReadEnum(jobj, "sSimulate", sSimulate);

                JToken next = jobj["objNextLinkElement"];
                if (next != null && next.Type != JTokenType.Null)
                {
                    objNextLinkElement = next;
                }

                JToken modifiers = jobj["sKeyModifiers"];
                if (modifiers != null && modifiers.Type != JTokenType.Null)
                {
                    // Any other non-null token, such as a number or an object, is also stored as
                    // its compact JSON text.
                    sKeyModifiers = modifiers.Type == JTokenType.String ? (string)modifiers : modifiers.ToString(Formatting.None);
                }
            }

            // The sleep blocks the thread that constructs the options, so building the options is
            // what delays the call. A zero or negative value skips it.
            if (iDelayBefore > 0)
            {
                Thread.Sleep(iDelayBefore);
            }
        }

        /// <summary>
        /// Catching every exception means one bad value cannot abort the reading of the other keys.
        /// For example, ToObject throws when asked to turn an object into an int.
        /// </summary>
        private static T ReadValue<T>(JObject jobj, string name, T defaultValue)
        {
            try
            {
                JToken token = jobj[name];
                if (token != null && token.Type != JTokenType.Null)
                {
                    return token.ToObject<T>();
                }
            }
            catch (Exception)
            {
            }
            return defaultValue;
        }

        private static T ReadEnum<T>(JObject jobj, string name, T defaultValue) where T : struct
        {
            T value;
            string text = ReadValue<string>(jobj, name, null);
            if (text != null && Enum.TryParse(text, true, out value))
            {
                return value;
            }
            return defaultValue;
        }
    }
}
