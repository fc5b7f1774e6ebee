using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    /// <summary>
    /// A key-press action. The editor adapter has no public command that sends keys (DoSendKeys is
    /// protected and a no-op by default), so this action loads but plays nothing.
    /// </summary>
    public class ActionPressKeys : ActionBase
    {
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
            return false;
        }
    }
}
