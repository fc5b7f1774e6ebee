/*
 * Cancels the tool manager's active tool; no input data from the parameter is used.
 */
namespace DraneRia.Layout.ToolManagment.Commands
{
    public class CancelActiveToolActionCommand : RelayCommand
    {
        public override void Execute(RelayCommandParam parameter)
        {
            AppManager.Instance.ToolManager.CancelActiveTool();
        }
    }
}
