using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace CyveRia
{
    /// <summary>
    /// Carries out the built-in (text field) commands of macros on the editor adapter the caller
    /// hands in as Application. A command id names the adapter's command in capitals with
    /// underscores (SELECT_ALL is SelectAll, MOVE_TO_NEXT_FIELD is MoveToNextField); the word
    /// commands VERB_NEXT_N_TOKENS / VERB_PREVIOUS_N_TOKENS go to VerbNextWord / VerbPreviousWord
    /// with the count (BOLDFACE is Bold).
    /// </summary>
    public class CyveRiaPlugin
    {
        public static CyveRiaPlugin Instance { get; } = new CyveRiaPlugin();

        /// <summary>
        /// The editor adapter that commands act on.
        /// </summary>
        public ApplicationBase Application { get; set; }

        /// <summary>
        /// False when there is no adapter or the id names none of its commands. The second and
        /// fourth arguments are always null here.
        /// </summary>
        public bool ProcessTextFieldCommand(string commandId, object argument, string commandText, object argument2, int numTokens)
        {
            ApplicationBase target = Application;
            if (target == null || string.IsNullOrEmpty(commandId))
                return false;

            string[] parts = commandId.Split('_');
            string name;
            object[] args;
            if (numTokens > 0 && parts.Length == 4 && parts[2] == "N" && parts[3] == "TOKENS")
            {
                name = (parts[0] == "BOLDFACE" ? "Bold" : Word(parts[0])) + Word(parts[1]) + "Word";
                args = new object[] { numTokens };
            }
            else
            {
                name = string.Concat(parts.Select(Word));
                args = new object[0];
            }

            MethodInfo method = typeof(ApplicationBase).GetMethod(name, args.Select(a => a.GetType()).ToArray());
            if (method == null)
                return false;
            try
            {
                method.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            return true;
        }

        private static string Word(string part)
        {
            return part.Length == 0 ? part : part.Substring(0, 1) + part.Substring(1).ToLowerInvariant();
        }
    }
}
