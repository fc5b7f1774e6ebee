/*
 * Feeds each mouse movement to the tool manager so the active tool can track it.
 */
namespace DraneRia.Layout.ToolManagment.Commands
{
    public class MouseMoveCommand : RelayCommand
    {
        public override void Execute(RelayCommandParam parameter)
        {
            AppManager.Instance.ToolManager.TrackActiveTool(parameter.InputInformation);
        }
    }
}
