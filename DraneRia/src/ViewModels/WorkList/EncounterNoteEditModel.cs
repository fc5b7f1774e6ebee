/*
 * Holds the notes of one encounter for the notes window, newest first, and mirrors each addition
 * or deletion into the encounter's own note list so both stay in step. Init must run first,
 * because AddNote and DeleteNote work on the encounter it stores.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels.WorkList
{
    /// <summary>
    /// The notes window of an encounter: its notes, the edit mode and the pending save.
    /// </summary>
    public class EncounterNoteEditModel : INotifyPropertyChanged
    {
        private EncounterItemModel _encounter;

        public EncounterNoteEditModel()
        {
            Notes = new ObservableCollection<EncounterNoteModel>();
        }

        public ObservableCollection<EncounterNoteModel> Notes { get; private set; }

        public int EncounterId
        {
            // Stays 0 until Init has given an encounter.
            get { return _encounter != null ? _encounter.Data.Id : 0; }
        }

        private bool _editMode;
        public bool EditMode
        {
            get { return _editMode; }
            set
            {
                // Raises EditMode only on a real change, so setting the same value twice does
                // nothing.
                if (_editMode != value)
                {
                    _editMode = value;
                    OnPropertyChanged("EditMode");
                }
            }
        }

        private bool _isSaving;
        public bool IsSaving
        {
            get { return _isSaving; }
            set
            {
                if (_isSaving != value)
                {
                    _isSaving = value;
                    OnPropertyChanged("IsSaving");
                }
            }
        }

        /// <summary>
        /// Shows the notes of an encounter; forceEdit (or no note yet) opens the editor at once.
        /// </summary>
        public void Init(EncounterItemModel encounter, bool forceEdit)
        {
            _encounter = encounter;
            Notes.Clear();
            // A null note list counts as empty; notes are ordered by Date, newest first.
            foreach (var note in (encounter.Data.Notes ?? new List<EncounterNote>()).OrderByDescending(t => t.Date))
                Notes.Add(new EncounterNoteModel(note));
            // With no notes yet, the editor opens at once so the first note can be written.
            EditMode = forceEdit || Notes.Count == 0;
            IsSaving = false;
            // Raised here because EncounterId is computed from the encounter, not stored.
            OnPropertyChanged("EncounterId");
        }

        public void AddNote(EncounterNote note)
        {
            if (_encounter.Data.Notes == null)
                _encounter.Data.Notes = new List<EncounterNote>();
            _encounter.Data.Notes.Add(note);
            // Put at the top to match Init's newest-first order, while the encounter's list simply
            // appends it.
            Notes.Insert(0, new EncounterNoteModel(note));
            // Runs after both lists are changed, so the encounter sees the new note.
            _encounter.UpdateNotes();
        }

        public void DeleteNote(EncounterNoteModel note)
        {
            if (_encounter.Data.Notes != null)
                _encounter.Data.Notes.Remove(note.Data);
            Notes.Remove(note);
            _encounter.UpdateNotes();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
