using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    /// <summary>
    /// Inserts a text, plain or RTF, into the editor.
    /// </summary>
    public class ActionText : ActionBase
    {
        public enum FormatType
        {
            Text,
            Rtf
        }

        public string TextPlain { get; set; }

        public string TextRtf { get; set; }

        public FormatType Format { get; set; }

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
                                    case "TextPlain":
                                        TextPlain = kv.Value as string;
                                        break;

                                    case "TextRtf":
                                        TextRtf = kv.Value as string;
                                        break;

                                    case "Format":
                                        // Stored as the name ("Rtf") or the number.
                                        Format = (FormatType)Enum.Parse(typeof(FormatType), kv.Value.ToString(), true);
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
        /// See <see cref="ActionBase.DoPlay" />. The text of the format is handed to the editor
        /// adapter, which inserts it.
        /// </summary>
        internal override bool DoPlay(ApplicationBase target, Macro macro, Dictionary<string, string> variables)
        {
            target.InsertSimpleText(Format == FormatType.Rtf ? TextRtf : TextPlain);
            return true;
        }
    }
}
