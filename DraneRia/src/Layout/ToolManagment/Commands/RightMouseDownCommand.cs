/*
 * Starts the tool manager's active tool with the input data from a right-button press.
 */
namespace DraneRia.Layout.ToolManagment.Commands
{
    public class RightMouseDownCommand : RelayCommand
    {
        public override void Execute(RelayCommandParam parameter)
        {
            AppManager.Instance.ToolManager.StartActiveTool(parameter.InputInformation);
        }
    }
}
