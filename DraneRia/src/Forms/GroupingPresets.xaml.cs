/*
 * Edits the image grouping rules kept in AppManager.Instance.ToolManager.ImageGroupingTool.Rules.
 * The handlers change that collection directly, and Save only closes the window with a true
 * result. The handlers use ItemsListBox indexes as indexes into Rules, so the list box and the
 * collection must show rules in the same order.
 */
using System.Linq;
using System.Windows;
using DraneRia.Layout;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
    /// <summary>
    /// Interaction logic for GroupingPresets.xaml
    /// </summary>
    public partial class GroupingPresets : Zalvovel.Theme.Controls.ZalvovelWindow
    {
        public GroupingPresets()
        {
            InitializeComponent();
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void DeleteClick(object sender, RoutedEventArgs e)
        {
            // Nothing happens when no rule is selected or the user answers anything other than
            // Yes.
            if (ItemsListBox.SelectedIndex < 0 || MessageDialogs.Show(this, "Do you want to delete selected Image Grouping Rule?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }
            // The index is saved first because removing the rule changes the list box's selection.
            var index = ItemsListBox.SelectedIndex;
            AppManager.Instance.ToolManager.ImageGroupingTool.Rules.RemoveAt(ItemsListBox.SelectedIndex);
            // Keeps a neighbouring rule selected. For example, with 3 rules, deleting index 2
            // leaves 2 items, so index 1 is selected. Deleting index 0 keeps index 0, which is now
            // the next rule. Deleting the only rule gives -1, meaning no selection.
            ItemsListBox.SelectedIndex = index - (ItemsListBox.Items.Count <= index ? 1 : 0);
        }

        private void AddClick(object sender, RoutedEventArgs e)
        {
            // The default name uses the current count, so 2 existing rules give "Grouping Rule 2".
            // After deletions, names can repeat.
            var record = new ImageGroupingRule() { Name = "Grouping Rule " + ItemsListBox.Items.Count.ToString() };
            // Prefills the new rule from the first procedure of the current encounter, when there
            // is one.
            if (AppManager.Instance.MainViewerModel.Current != null && AppManager.Instance.MainViewerModel.Current.Encounter.Procedures.Any())
            {
                EncounterProcedureModel procedure = AppManager.Instance.MainViewerModel.Current.Encounter.Procedures.FirstOrDefault();
                record.Modality = procedure.Modality.ToUpper();
                if (procedure.Service != null)
                {
                    // Description is the text before the first space, so "CT HEAD" gives "CT".
                    // When there is no space, or the space is at index 0, the whole Service text
                    // is used.
                    var index = procedure.Service.IndexOf(' ');
                    record.Description = index > 0 ? procedure.Service.Substring(0, index) : procedure.Service;
                }
            }
            AppManager.Instance.ToolManager.ImageGroupingTool.Rules.Add(record);
            // Selects the new rule right after adding it.
            ItemsListBox.SelectedItem = record;
        }

        private void UpClick(object sender, RoutedEventArgs e)
        {
            var index = ItemsListBox.SelectedIndex;
            // The top rule (index 0) and no selection (-1) are left unchanged.
            if (index > 0)
            {
                AppManager.Instance.ToolManager.ImageGroupingTool.Rules.Move(index, index - 1);
            }
        }

        private void DownClick(object sender, RoutedEventArgs e)
        {
            var index = ItemsListBox.SelectedIndex;
            // The last rule and no selection are left unchanged.
            if (index >= 0 && index < ItemsListBox.Items.Count - 1)
            {
                AppManager.Instance.ToolManager.ImageGroupingTool.Rules.Move(index, index + 1);
            }
        }
    }
}
