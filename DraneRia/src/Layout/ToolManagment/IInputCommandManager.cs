namespace DraneRia.Layout.ToolManagment
{
    /// <summary>
    /// Copies input data into command properties so tools can read it during their events.
    /// </summary>
    public interface IInputCommandManager
    {
        /// <summary>
        /// Stores all information around mouse and keyboard events to be existing within command properties during tool events
        /// </summary>
        /// <param name="inputInformation"></param>
        void MapInputData(IInputInformation inputInformation);


    }
}
