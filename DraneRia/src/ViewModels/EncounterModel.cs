/*
 * Builds the view model for one radiology encounter and its prior encounters from a
 * RadiologyItemModel. The constructor first unlocks procedures that are both locked and shared. It
 * then wraps the current encounter and each history encounter in EncounterItemModel objects,
 * sorting the history into RelevantHistory and OtherHistory according to toolbar settings.
 * TeachingCollectionId and EmergencyCase save both values together through StudyProviderAsync and
 * block further edits until the callback returns. Property-change events from the parent are
 * forwarded, with some names renamed to this model's own properties.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DraneRia.Layout;
using DraneRia.Utils;
using DraneRia.DataAccess;
using DraneRia.PluginInterface;

namespace DraneRia.ViewModels
{
    public class EncounterModel : INotifyPropertyChanged, IDisposable
    {
        #region  .ctors
        /// <summary>
        /// The order matters: the unlocking step runs before CheckFromShared reads the locks, and
        /// _isEnabledChangeAttributes is only set once the lists are built, so setters called
        /// earlier do nothing.
        /// </summary>
        public EncounterModel(RadiologyItemModel parent)
        {
            Parent = parent;

            foreach (Procedure p in parent.Data.Encounter.Procedures.Where(t => t.IsLocked && t.IsShared).ToArray())
            {
                p.IsLocked = false;
            }

            // Parent property names are passed through OnPropertyChanged, which renames some of
            // them to this model's derived properties.
            Parent.PropertyChanged += (sender, args) => OnPropertyChanged(args.PropertyName);

            // The current encounter is always the first entry in EncounterList; history items
            // follow, relevant-source items before other-source items.
            Encounter = new EncounterItemModel(Parent, null);

            RelevantHistory = new List<EncounterItemModel>();
            OtherHistory = new List<EncounterItemModel>();

            EncounterList = new List<EncounterItemModel>();
            EncounterList.Add(Encounter);

            var relevantHistory = Parent.Data.RelevantHistory.Select(CreateHistoryItemModel).ToList();
            // A relevant-source item goes to OtherHistory only when SeparateNonRelevant and
            // UseRelevantModality are both on and none of its procedures shares a modality code
            // with the current encounter, compared ignoring case. Example: current CT with a prior
            // MR goes to OtherHistory; a prior "ct" stays in RelevantHistory.
            foreach (var source in relevantHistory)
            {
                (AppManager.Instance.ToolbarViewModel.SeparateNonRelevant && AppManager.Instance.ToolbarViewModel.UseRelevantModality && source.Data.Procedures.FirstOrDefault(r => Encounter.Data.Procedures.Any(p => string.Equals(p.Modality.Code, r.Modality.Code, StringComparison.CurrentCultureIgnoreCase))) == null
                    ? OtherHistory
                    : RelevantHistory).Add(source);
                EncounterList.Add(source);
            }

            // Items from the parent's OtherHistory go to OtherHistory only when
            // SeparateNonRelevant is on; otherwise they are merged into RelevantHistory.
            foreach (var source in Parent.Data.OtherHistory.Select(CreateHistoryItemModel))
            {
                (AppManager.Instance.ToolbarViewModel.SeparateNonRelevant ? OtherHistory : RelevantHistory).Add(source);
                EncounterList.Add(source);
            }
            AppManager.Instance.ToolbarViewModel.OtherHistoryVisible = false;

            // Set on the field, not the property, so no change event is raised during
            // construction.
            _isEnabledChangeAttributes = true;

            CheckProceduresToSelect();

            CheckFromShared();
        }

        private EncounterItemModel CreateHistoryItemModel(Encounter encounter)
        {
            // History items get no parent model, only the encounter data; the current encounter is
            // built the other way round.
            return new EncounterItemModel(null, encounter);
        }

        #endregion

        #region Properties

        public bool CameFromShared { get; set; }

        public RadiologyItemModel Parent { get; private set; }

        public EncounterItemModel Encounter { get; private set; }
        public List<EncounterItemModel> EncounterList { get; private set; }

        public List<EncounterItemModel> RelevantHistory { get; private set; }
        public List<EncounterItemModel> OtherHistory { get; private set; }

        public Int32 EncounterId
        {
            get
            {
                return Parent.Data.Encounter.Id;
            }
        }

        public RadiologyItemKind Kind
        {
            get
            {
                return Parent.Kind;
            }
        }

        public String PatientName
        {
            get
            {
                return Parent.PatientName;
            }
        }

        public String PatientSexAge
        {
            get
            {
                return Parent.PatientGender + ", " + Parent.PatientAge;
            }
        }

        private Boolean _isEnabledChangeAttributes;
        public Boolean IsEnabledChangeAttributes
        {
            get
            {
                return _isEnabledChangeAttributes;
            }
            set
            {
                if (_isEnabledChangeAttributes != value)
                {
                    _isEnabledChangeAttributes = value;
                    OnPropertyChanged("IsEnabledChangeAttributes");
                }
            }
        }

        public Int64 TeachingCollectionId
        {
            get
            {
                // Returns -1 when the encounter has no teaching collection.
                return Parent.Data.Encounter.TeachingCollection != null ? Parent.Data.Encounter.TeachingCollection.Id : -1;
            }
            set
            {
                // Edits are ignored while a save is in flight, because IsEnabledChangeAttributes
                // is false until the callback runs.
                if (_isEnabledChangeAttributes && TeachingCollectionId != value)
                {
                    IsEnabledChangeAttributes = false;
                    // A value of 0 or less is sent as null, which clears the collection. The
                    // current emergency status is sent unchanged, because SaveStatus stores both
                    // values in one call.
                    StudyProviderAsync.SaveStatus(EncounterId, Parent.EmergencyCase, value > 0 ? (Int32?)value : null, success =>
                        {
                            if (success)
                            {
                                // The stored collection is replaced only on success, by looking up
                                // the new id in the loaded teaching collections; on failure the
                                // old value stays.
                                Parent.Data.Encounter.TeachingCollection = StudyProviderAsync.DataAccess.TeachingCollection.FirstOrDefault(t => t.Id == value);
                                OnPropertyChanged("TeachingCollectionId");
                            }
                            // Re-enabled whether or not the save succeeded, so a failed save does
                            // not leave editing blocked.
                            IsEnabledChangeAttributes = true;
                        });
                }
            }
        }

        public EncounterEmergencyStatus EmergencyCase
        {
            get
            {
                return Parent.EmergencyCase;
            }
            set
            {
                if (_isEnabledChangeAttributes && Parent.EmergencyCase != value)
                {
                    IsEnabledChangeAttributes = false;
                    // The current teaching collection id, or null, is sent along so that saving
                    // the status leaves the collection unchanged.
                    StudyProviderAsync.SaveStatus(EncounterId, value, Parent.Data.Encounter.TeachingCollection != null ? Parent.Data.Encounter.TeachingCollection.Id : (Int32?)null, success =>
                        {
                            if (success)
                            {
                                Parent.Data.Encounter.EmergencyCase = value;
                                OnPropertyChanged("EmergencyCase");
                            }
                            IsEnabledChangeAttributes = true;
                        });
                }
            }
        }

        /// <summary>
        /// Decides which procedures of the current encounter start selected. If
        /// MultipleStudyDisabled is off, every unlocked procedure is selected. If it is on, an
        /// unlocked procedure is selected only when it is the single unlocked one. For example, two
        /// unlocked procedures leave both unselected. Locked procedures are always deselected.
        /// </summary>
        public void CheckProceduresToSelect()
        {
            // Lock and Unlock surround the loop, because each IsSelected change raises a plugin
            // event.
            PluginInstance.Lock();
            Boolean isSelectedFirst = !AppManager.Instance.ToolbarViewModel.MultipleStudyDisabled || Encounter.Procedures.Count(t => !t.IsLocked) == 1;
            foreach (EncounterProcedureModel item in Encounter.Procedures)
            {
                item.IsSelected = isSelectedFirst && !item.IsLocked;
            }
            PluginInstance.Unlock();
        }

        public void CheckFromShared()
        {
            // True when any unlocked procedure is shared, or when any addendum request has a
            // reading team; a null AddendumRequests list counts as none.
            CameFromShared = Parent.Data.Encounter.Procedures.Any(t => !t.IsLocked && t.IsShared) || Encounter.Data.AddendumRequests != null && Encounter.Data.AddendumRequests.Any(t => t.ReadingTeam != null);
        }
        #endregion

        #region INotifyPropertyChanged implementation

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(String propertyName)
        {
            // Renames parent property names to the derived properties that depend on them, so that
            // bindings to PatientSexAge and TeachingCollectionId refresh. Any other name passes
            // through unchanged.
            switch (propertyName)
            {
                case "PatientGender":
                case "PatientAge":
                    propertyName = "PatientSexAge";
                    break;
                case "TeachingCollection":
                    propertyName = "TeachingCollectionId";
                    break;
            }
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        public void Dispose()
        {
            // RelevantHistory and OtherHistory hold the same objects as EncounterList, so
            // disposing through EncounterList alone disposes each item once, the current encounter
            // included.
            foreach (EncounterItemModel el in EncounterList)
                el.Dispose();
            EncounterList.Clear();
            RelevantHistory.Clear();
            OtherHistory.Clear();
        }
    }
}
