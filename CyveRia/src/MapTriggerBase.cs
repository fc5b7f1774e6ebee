namespace CyveRia
{
    /// <summary>
    /// The base implementation of a Map's trigger.
    /// </summary>
    public class MapTriggerBase
    {
        /// <summary>
        /// Type of data contained in instance e.g. MapKeyTriggerBase, MapMouseTriggerBase, etc.
        /// </summary>
        public string __type;
        /// <summary>
        /// Display name.
        /// </summary>
        public string DisplayName;
        /// <summary>
        /// Key code.
        /// </summary>
        public int VirtualKeyCode;
        /// <summary>
        /// Mouse button.
        /// </summary>
        public int Button;
    }
}
