using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace CyveRia
{
    /// <summary>
    /// A sequencing of actions.
    /// </summary>
    public class ActionSequence : ActionBase
    {
        /// <summary>
        /// List of actions in the sequence
        /// </summary>
        public List<IMacroAction> Actions { get; set; }

        /// <summary>
        /// Constructs a new ActionSequence instance.
        /// </summary>
        public ActionSequence()
        {
            Actions = new List<IMacroAction>();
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
                    // Only the first element of each nested array is read as the list of actions;
                    // any others are ignored.
                    foreach (var actions in (jToken as JArray)[0] as JArray)
                    {
                        // Entries that CreateInstance returns as null are skipped instead of being
                        // added.
                        var action = MacroSerialization.CreateInstance((JArray)actions);
                        if (action != null)
                        {
                            Actions.Add(action);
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
            var play = false;
            foreach (var action in Actions)
            {
                // Every child action receives the sequence's dictated text before it plays.
                action.DictatedText = DictatedText;
                // Using |= means every action plays even after one returns true, and the result is
                // true if any of them did.
                play |= action.Play(target, macro, variables);
            }

            return play;
        }
    }
}
