/*
 * Shows and edits the notes of one encounter in a window that is hidden and reused rather than
 * closed. Init loads an encounter and marks the window live, and Discard hides it, clears the
 * draft and marks it discarded. The shared EncounterNoteEditModel is the DataContext, so its
 * EditMode and IsSaving flags drive the UI. Add and delete requests go through StudyProviderAsync,
 * and their callbacks update the model. CheckSave lets callers ask whether an unsaved draft may be
 * dropped before moving on.
 */
namespace DraneRia.Forms
{
    using System.Windows;
    using System.Windows.Input;
    using DraneRia.Layout;
    using DraneRia.Utils;
    using DraneRia.ViewModels;
    using DraneRia.ViewModels.WorkList;

    public partial class EncounterNotesWindow
    {
        private EncounterNoteEditModel _encounterNotes;

        public int EncounterId => _encounterNotes.EncounterId;

        /// <summary>
        /// Stays true until Init and is set back to true by Discard; while true, CheckSave never
        /// prompts.
        /// </summary>
        private bool isDiscarded = true;
        public EncounterNotesWindow()
        {
            // The model is created once and assigned before InitializeComponent, so bindings
            // resolve against it from the start and it persists across later Init calls.
            _encounterNotes = new EncounterNoteEditModel();
            DataContext = _encounterNotes;

            InitializeComponent();
        }
        public void Init(EncounterItemModel encounter, bool forceEdit)
        {
            isDiscarded = false;
            _encounterNotes.Init(encounter, forceEdit);
        }

        public void Discard()
        {
            // Focus goes back to the last active workspace before the window hides.
            Win32.SetForegroundWindow(AppManager.Instance.LastActiveWorkspace.Handle);
            Hide();
            _encounterNotes.EditMode = false;
            EditPanel.Text = "";
            isDiscarded = true;
        }

        /// <summary>
        /// Returns false only when the window is live, in edit mode, the draft has non-whitespace
        /// text and the user presses Cancel; the window is then reactivated with focus in the
        /// editor.
        /// </summary>
        public bool CheckSave()
        {
            if (!isDiscarded)
            {
                if (_encounterNotes.EditMode)
                {
                    if (!string.IsNullOrWhiteSpace(EditPanel.Text))
                    {
                        if (MessageDialogs.Show(AppManager.Instance.LastActiveWorkspace, "The Note was not saved yet and will be discarded.", "Question", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.Cancel)
                        {
                            Activate();
                            EditPanel.Focus();
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        private void ZalvovelWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Outside shutdown, a close becomes a Discard and is cancelled, so this instance stays
            // available for later Init calls.
            if (!AppManager.Instance.IsShutdowning)
            {
                Discard();
                e.Cancel = true;
            }
        }

        private void ZalvovelWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                // Placement is saved on every hide, including hides done by Discard.
                WorkareaConfigManager.SaveWindowPlacement(this, nameof(EncounterNotesWindow));
            }
        }

        private void AddClick(object sender, RoutedEventArgs e)
        {
            _encounterNotes.EditMode = true;
            EditPanel.Focus();
        }

        private void DeleteClick(object sender, RoutedEventArgs e) 
        {
            if (MessageDialogs.Show(this, "Do you want to delete selected Note?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The note is taken from the clicked element's DataContext, which is the note row's
            // item.
            EncounterNoteModel note = (sender as FrameworkElement).DataContext as EncounterNoteModel;
            note.IsDeleting = true;

            StudyProviderAsync.DeleteEncounterNote(_encounterNotes.EncounterId, note.Data.Id, (success) => 
            {
                // IsDeleting is cleared whatever the outcome; the note is removed from the model
                // only on success.
                note.IsDeleting = false;
                if (success)
                {                   
                    _encounterNotes.DeleteNote(note);
                    return;
                }

                    MessageDialogs.Show(this, "Can`t delete note.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            });
        }

        private void SaveClick(object sender, RoutedEventArgs e)
        {
            // Whitespace-only drafts are ignored without sending a request.
            if (string.IsNullOrWhiteSpace(EditPanel.Text))
                return;
            _encounterNotes.IsSaving = true;
            StudyProviderAsync.AddEncounterNote(_encounterNotes.EncounterId, EditPanel.Text, (note) => 
            {
                if (note != null)
                {
                    _encounterNotes.AddNote(note);
                }
                else
                {
                    MessageDialogs.Show(this, "Can`t add note.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                // Edit mode ends and the draft is cleared on failure as well, so text that failed
                // to save is not kept.
                _encounterNotes.EditMode = false;
                _encounterNotes.IsSaving = false;
                EditPanel.Text = "";
            });
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // The first Cancel leaves edit mode, and a Cancel outside edit mode hides the window.
            if (_encounterNotes.EditMode)
            {
                _encounterNotes.EditMode = false;
                EditPanel.Text = "";
            }
            else
            {
                Discard();
            }
        }

        private void CustomWindow_KeyDown(object sender, KeyEventArgs e)
        {
            // Only keys with a modifier other than Shift alone, or F1–F12, go to the toolbar
            // shortcuts, so plain typing stays in the editor.
            if ((Keyboard.Modifiers != ModifierKeys.None && Keyboard.Modifiers != ModifierKeys.Shift) || (e.Key >= Key.F1 && e.Key <= Key.F12))
            {
                e.Handled = AppManager.Instance.ToolbarViewModel.ToolBarShortCut(e.Key, Keyboard.Modifiers);
            }
        }
    }
}
