using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    /// <summary>
    /// Base of the actions. An action that names a parameter (a data set of the grammar) plays only
    /// when the value recognized for that parameter is its ParameterValue, so a sequence can hold
    /// one action per value.
    /// </summary>
    public abstract class ActionBase : IMacroAction
    {
        public string DictatedText { get; set; }

        public string ParameterName { get; set; }

        public string ParameterValue { get; set; }

        public void GetObjectFromJson(JArray props)
        {
            InitFromJson(props);
        }

        public bool Play(ApplicationBase target, Macro macro, Dictionary<string, string> variables)
        {
            if (!string.IsNullOrEmpty(ParameterName))
            {
                string value = null;
                if (variables == null || !variables.TryGetValue(ParameterName, out value) ||
                    !string.Equals(value, ParameterValue, System.StringComparison.CurrentCultureIgnoreCase))
                    return false;
            }
            return DoPlay(target, macro, variables);
        }

        /// <summary>
        /// Initializes the instance from the JSON object.
        /// </summary>
        /// <param name="props">JSON array object containing key-value properties</param>
        protected abstract void InitFromJson(JArray props);

        internal abstract bool DoPlay(ApplicationBase target, Macro macro, Dictionary<string, string> variables);
    }
}
