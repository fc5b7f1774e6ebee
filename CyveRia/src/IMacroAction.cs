using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    /// <summary>
    /// What a macro does when it is recognized; built from its JSON by MacroSerialization.CreateInstance.
    /// </summary>
    public interface IMacroAction
    {
        /// <summary>
        /// The text dictated with the macro; a sequence hands its own on to each child.
        /// </summary>
        string DictatedText { get; set; }

        /// <summary>
        /// Plays the action on the editor; true when it did something.
        /// </summary>
        bool Play(ApplicationBase target, Macro macro, Dictionary<string, string> variables);

        void GetObjectFromJson(JArray props);
    }
}
