/*
 * Reads a text-insertion action from nested JSON and plays it by turning itself into an
 * ActionText. InitFromJson walks arrays of objects, copies Text and the parameter fields, and
 * marks the text as RTF when it begins with the RTF header. DoPlay builds a fresh ActionText
 * through Upgrade on every call and hands playback to it, so the Text and IsRtf values read from
 * JSON decide which ActionText fields are filled.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    /// <summary>
    /// Represents the insert-text-body subtclass of Macro
    /// </summary>
    public class ActionInsertText : ActionBase
    {
        /// <summary>
        /// Text to insert
        /// </summary>
        public string Text { get; private set; }

        /// <summary>
        /// RTF format flag
        /// </summary>
        public bool IsRtf { get; private set; }
        /// <summary>
        /// See <see cref="ActionBase.DoPlay" />.
        /// </summary>
        internal override bool DoPlay(ApplicationBase target, Macro macro, Dictionary<string, string> variables)
        {
            // A new ActionText is built on every call, so anything playback changes on it is not
            // kept on this instance.
            return Upgrade().DoPlay(target, macro, variables);
        }

        /// <summary>
        /// Initializes the instance from the JSON object.
        /// </summary>
        /// <param name="props">JSON array object containing key-value properties</param>
        protected override void InitFromJson(JArray props)
        {
            foreach (var jToken in props)
            {
                if (jToken is JArray)
                {
                    foreach (var value in (jToken as JArray))
                    {
                        if (value is JObject)
                        {
                            var macro = (value as JObject).ToObject<Dictionary<string, object>>();

                            foreach (var kv in macro)
                            {
                                switch (kv.Key)
                                {
                                    case "Text":
                                        Text = kv.Value as string;
                                        // Only the exact, case-sensitive prefix "{\rtf1" with no
                                        // leading whitespace counts as RTF. A missing or
                                        // non-string value leaves Text null, and IsRtf then stays
                                        // false instead of throwing.
                                        IsRtf = Text != null && Text.StartsWith(@"{\rtf1");
                                        break;

                                    case "ParameterName":
                                        ParameterName = kv.Value as string;
                                        break;

                                    case "ParameterValue":
                                        ParameterValue = kv.Value as string;
                                        break;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Upgrade to newer ActionText instance
        /// </summary>
        /// <returns>ActionText</returns>
        public ActionText Upgrade()
        {
            // Exactly one of TextPlain and TextRtf is set, chosen by IsRtf, and Format matches
            // that choice; e.g. Text "{\rtf1 hi}" gives TextRtf set, TextPlain null and Format
            // Rtf.
            return new ActionText
            {
                TextPlain = IsRtf ? null : Text,
                TextRtf = IsRtf ? Text : null,
                Format = IsRtf ? ActionText.FormatType.Rtf : ActionText.FormatType.Text,
                ParameterName = ParameterName,
                ParameterValue = ParameterValue
            };
        }
    }
}
