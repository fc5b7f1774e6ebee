namespace CyveRia
{
    /// <summary>
    /// The base implementation of a Map's action.
    /// </summary>
    public class MapActionBase
    {
        /// <summary>
        /// The macro command ID for a built-in mapping
        /// </summary>
        public string CommandId;
        /// <summary>
        /// The macro name if a custom macro
        /// </summary>
        public string MacroName;
    }
}
