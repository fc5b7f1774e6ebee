namespace CyveRia
{
    /// <summary>
    /// A concatenation of a Map's trigger and action.
    /// </summary>
    public class Mapping
    {
        /// <summary>
        /// Instance of MapActionBase
        /// </summary>
        public MapActionBase Action;
        /// <summary>
        /// Instance of MapTriggerBase
        /// </summary>
        public MapTriggerBase Trigger;
    }
}
