/*
 * Stops the tool manager's active tool with the input data from a left-button release.
 */
namespace DraneRia.Layout.ToolManagment.Commands
{
    public class LeftMouseUpCommand : RelayCommand
    {
        public override void Execute(RelayCommandParam parameter)
        {
            AppManager.Instance.ToolManager.StopActiveTool(parameter.InputInformation);
        }
    }
}
