/*
 * Starts the tool manager's active tool with the input data from a left-button press.
 */
namespace DraneRia.Layout.ToolManagment.Commands
{
    public class LeftMouseDownCommand : RelayCommand
    {
        public override void Execute(RelayCommandParam parameter)
        {
            AppManager.Instance.ToolManager.StartActiveTool(parameter.InputInformation);
        }
    }
}
