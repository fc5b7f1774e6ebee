using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    /// <summary>
    /// Represents the built-in-command-body connector of Macro to commands
    /// </summary>
    public class ActionBuiltInCommand : ActionBase
    {
        /// <summary>
        /// Array of strings representing commands that contain token strings
        /// </summary>
        private static readonly string[] CommandsWithTokens =
        {
            "SELECT",
            "DELETE",
            "BOLDFACE",
            "ITALICIZE",
            "UNDERLINE",
            "LOWERCASE",
            "UPPERCASE",
            "PROPERCASE"
        };

        /// <summary>
        /// The ID of the command e.g. TEXT_MACRO_COMPLETE_RECORD
        /// </summary>
        public string CommandId { get; private set; }

        /// <summary>
        /// Readable version of the command e.g. COMPLETE RECORD
        /// </summary>
        public string CommandText { get; private set; }

        /// <summary>
        /// Number of words associated with a multi-word command e.g. NEXT 3 WORDS
        /// </summary>
        public int NumTokens { get; private set; }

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
                                    case "CommandId":
                                        // A value that is not a string leaves CommandId null, and
                                        // the Split below then throws.
                                        CommandId = kv.Value as string;

                                        // Parse token count
                                        var parts = CommandId.Split('_');
                                        if (parts.Length == 4 &&
                                            CommandsWithTokens.Contains(parts[0]) &&
                                            (parts[1] == "NEXT" || parts[1] == "PREVIOUS") &&
                                            parts[3] == "TOKENS")
                                        {
                                            // A third part that is not a number, for example
                                            // "SELECT_NEXT_X_TOKENS", leaves CommandId as it was.
                                            int tokenCount;
                                            // Counts outside 1 to 10 leave CommandId as it was and
                                            // NumTokens at 0.
                                            if (int.TryParse(parts[2], out tokenCount) && tokenCount >= 1 && tokenCount <= 10)
                                            {
                                                CommandId = parts[0] + "_" + parts[1] + "_N_" + parts[3];
                                                NumTokens = tokenCount;
                                            }
                                        }
                                        break;

                                    case "CommandText":
                                        CommandText = kv.Value as string;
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
        /// See <see cref="ActionBase.DoPlay" />.
        /// </summary>
        internal override bool DoPlay(ApplicationBase target, Macro macro, Dictionary<string, string> variables)
        {
            // Only CommandId, CommandText and NumTokens are passed on; the target, macro and
            // variables are not used.
            return CyveRiaPlugin.Instance.ProcessTextFieldCommand(CommandId, null, CommandText, null, NumTokens);
        }
    }
}
