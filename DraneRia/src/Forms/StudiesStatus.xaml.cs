/*
 * Dialog that lists the current encounter's procedures and sets the selected ones to images
 * attached through StudyProviderAsync. The list holds new models built from each procedure's data,
 * so ticking rows here does not touch selection in the main viewer. After a successful call, and
 * only if the viewer still shows the same encounter, the matching viewer procedures are unlocked.
 * The worklist, dictation state, workspace buttons and archive default are then refreshed, and the
 * dialog closes. On failure or a changed encounter an error is shown and the dialog stays open.
 */
using System.Linq;
using DraneRia.DataAccess;
using DraneRia.Layout;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
    /// <summary>
    /// Interaction logic for StudiesStatus.xaml
    /// </summary>
    public partial class StudiesStatus
    {
        private EncounterModel _encounter;
        private System.Collections.ObjectModel.ObservableCollection<EncounterProcedureModel> _procedures;

        public StudiesStatus()
        {
            InitializeComponent();

            // Captured once; the callback compares against it to detect that the viewer has moved
            // to another encounter.
            this._encounter = AppManager.Instance.MainViewerModel.Current;

            this._procedures = new System.Collections.ObjectModel.ObservableCollection<EncounterProcedureModel>(_encounter.Encounter.Procedures.Select(t => new EncounterProcedureModel(t.Data)));

            ProcedureList.ItemsSource = _procedures;
        }

        private void ChangeClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var procedureIds = _procedures.Where(p => p.IsSelected).Select(p => p.Data.Id).ToArray();
            // With nothing selected the handler returns without a call or message.
            if (!procedureIds.Any())
            {
                return;
            }

            SaveButton.Visibility = System.Windows.Visibility.Hidden;
            SaveProgress.IsActive = true;
            // Disabling the window blocks input until the callback re-enables it, so the selection
            // cannot change and no second request can start meanwhile.
            IsEnabled = false;

            StudyProviderAsync.SetProcedureStatus(procedureIds, ProcedureStatusEnum.ImagesAttached, (success) =>
            {
                SaveButton.Visibility = System.Windows.Visibility.Visible;
                SaveProgress.IsActive = false;
                IsEnabled = true;

                // Success alone is not enough: the viewer's current encounter id must still equal
                // the one captured when the dialog opened.
                if (success && AppManager.Instance.MainViewerModel.Current != null && AppManager.Instance.MainViewerModel.Current.Encounter.Data.Id == this._encounter.EncounterId)
                {
                    foreach (var procedureId in procedureIds)
                    {
                        var procedure = AppManager.Instance.MainViewerModel.Current.Encounter.Procedures.FirstOrDefault(p => p.Data.Id == procedureId);
                        // Ids missing from the current encounter are skipped.
                        if (procedure != null)
                        {
                            procedure.IsLocked = false;
                        }
                    }
                    // Runs after unlocking, so procedure selection is rechecked against the new
                    // lock states.
                    AppManager.Instance.MainViewerModel.Current.CheckProceduresToSelect();

                    // Adds the Worklist flag while keeping the kind's other flags.
                    AppManager.Instance.MainViewerModel.Current.Parent.Kind |= RadiologyItemKind.Worklist;
                    AppManager.Instance.MainViewerModel.IsDictationAvailChange();

                    StudyProviderAsync.RefreshWorkList();

                    foreach (var w in AppManager.Instance.Workspaces)
                    {
                        w.UpdateButtonPanel();
                    }

                    AppManager.Instance.MainViewerModel.ArchiveList.NeedDefault = true;

                    // The dialog is hidden before the message appears on the app's active window
                    // and is closed after Show returns.
                    Hide();

                    MessageDialogs.Show((System.Windows.Application.Current as App).ActiveWindow, "The status was changed to images attached.", this.Title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    this.Close();
                }
                else
                {
                    MessageDialogs.Show((System.Windows.Application.Current as App).ActiveWindow, "Can`t set Studies Status.", "Error", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);

                }
            });
        }

        private void CloseClick(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }

    }
}
