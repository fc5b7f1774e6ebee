/*
 * Stops the tool manager's active tool with the input data from a middle-button release.
 */
namespace DraneRia.Layout.ToolManagment.Commands
{
    public class MiddleMouseUpCommand : RelayCommand
    {
        public override void Execute(RelayCommandParam parameter)
        {
            AppManager.Instance.ToolManager.StopActiveTool(parameter.InputInformation);
        }
    }
}
