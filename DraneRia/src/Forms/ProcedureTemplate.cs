/*
 * Pairs an encounter procedure with a bindable list of report templates, and can put the
 * procedure's lock and selection flags back to what they were when the pair was built. The
 * constructor either wraps the caller's model or builds a new model from a copy of selected
 * Procedure fields; in both cases it records the caller's flags for Reset. Templates raises
 * PropertyChanged when the list is replaced, and ProcedureTemplate is the JSON-mapped shape of one
 * template.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using System.ComponentModel;
using DraneRia.DataAccess;
using DraneRia.ViewModels;

namespace DraneRia.Forms
{
    public class EncounterProceduresTemplates : INotifyPropertyChanged
    {
        private bool _wasLocked;
        private bool _wasSelected;
        private List<ProcedureTemplate> _templates;

        public EncounterProcedureModel Procedure { get; private set; }

        /// <summary>
        /// Restores the recorded flags. A procedure that was locked is locked again with its old
        /// selection. One that was unlocked is unlocked, and its current selection is kept.
        /// </summary>
        public void Reset()
        {
            if (_wasLocked)
            {
                Procedure.IsLocked = true;
                Procedure.IsSelected = _wasSelected;
            }
            else
            {
                Procedure.IsLocked = false;
            }
        }

        public EncounterProceduresTemplates(EncounterProcedureModel parent, bool copyObject)
        {
            if (copyObject)
            {
                // Only the listed fields go into the new Procedure; any other field keeps whatever
                // the Procedure constructor sets. IsLocked is taken from the parent model, not
                // from parent.Data.
                this.Procedure = new EncounterProcedureModel(new Procedure
                {
                    Id = parent.Data.Id,
                    Title = parent.Data.Title,
                    Modality = parent.Data.Modality,
                    AccessionNumber = parent.Data.AccessionNumber,
                    ReadingPhysician = parent.Data.ReadingPhysician,
                    Technician1 = parent.Data.Technician1,
                    Technician2 = parent.Data.Technician2,
                    IsLocked = parent.IsLocked,
                    IsArchived = parent.Data.IsArchived
                });
            }
            else
            {
                this.Procedure = parent;
            }
            // Recorded from parent in both branches, so Reset targets the state of the model
            // passed in, even when Procedure is a copy.
            _wasLocked = parent.IsLocked;
            _wasSelected = parent.IsSelected;
            if (copyObject)
            {
                // The copy's selection is set after construction because it was not part of the
                // copied Procedure data.
                this.Procedure.IsSelected = parent.IsSelected;
            }
        }

        public List<ProcedureTemplate> Templates
        {
            get
            {
                return _templates;
            }
            set
            {
                _templates = value;
                OnPropertyChanged("Templates");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local so an unsubscribe between the null check and the
            // call cannot leave it null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }

    public class ProcedureTemplate
    {
        public string Name { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// The JSON key is ProceduresIds, which is spelled differently from the property name.
        /// </summary>
        [JsonProperty("ProceduresIds")]
        public int[] ProcedureIds { get; set; }
    }
}
