/*
 * Holds every study of the Worklist tab in List and splits them into the navigator's sublists in
 * ListGroups. UpdateList merges each new provider result into List, reusing the existing row
 * objects, and FillGroups then refills every sublist from List. The move, park, assign and
 * download commands act on rows selected in CurrentList. Each one calls StudyProviderAsync, then
 * shows any error and asks for a worklist refresh. NewStatCases is raised when a STAT study
 * arrives.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DraneRia.DataAccess;
using DraneRia.Forms;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// The Worklist tab: the user's studies as the provider's polling hands them on
    /// (StudyProviderAsync), split into the navigator's lists (ListGroups).
    /// </summary>
    public class RadiologyWorkList : INotifyPropertyChanged
    {
        /// <summary>
        /// Four fixed sublists come first, then one Shared sublist per team keyed by the team id.
        /// My worklist starts as the current list.
        /// </summary>
        public RadiologyWorkList(ReadingTeam[] teams)
        {
            List = new ObservableCollection<ListItemModel>();
            ListGroups = new ObservableCollection<WorkSubList>
            {
                new WorkSubList(SubListKind.MyWorklist, 0, "My worklist"),
                new WorkSubList(SubListKind.AllStat, 0, "All STAT"),
                new WorkSubList(SubListKind.AllUrgent, 0, "All urgent"),
                new WorkSubList(SubListKind.Parked, 0, "Parked"),
            };
            foreach (var team in teams)
                ListGroups.Add(new WorkSubList(SubListKind.Shared, team.Id, team.Title));
            _currentList = ListGroups[0];
        }

        /// <summary>
        /// Every study of the worklist, whatever list shows it.
        /// </summary>
        public ObservableCollection<ListItemModel> List { get; private set; }

        public ObservableCollection<WorkSubList> ListGroups { get; private set; }

        public event CurrentListChangingEventHandler CurrentListChanging;

        private WorkSubList _currentList;
        /// <summary>
        /// Null and the same list are ignored. CurrentListChanging gets the new list while
        /// CurrentList still returns the old one.
        /// </summary>
        public WorkSubList CurrentList
        {
            get { return _currentList; }
            set
            {
                if (value != null && _currentList != value)
                {
                    CurrentListChanging?.Invoke(value);
                    _currentList = value;
                    OnPropertyChanged("CurrentList");
                }
            }
        }

        private bool _newStatCases;
        /// <summary>
        /// A STAT study came in since the Worklist tab was last shown.
        /// </summary>
        public bool NewStatCases
        {
            get { return _newStatCases; }
            set
            {
                if (_newStatCases != value)
                {
                    _newStatCases = value;
                    OnPropertyChanged("NewStatCases");
                }
            }
        }

        /// <summary>
        /// Takes a new worklist from the provider: known rows are updated in place (keeping their
        /// download state and selection), new ones added, missing ones dropped.
        /// </summary>
        public void UpdateList(RadiologyItem[] items)
        {
            // Existing rows are keyed by encounter id, so a study that comes back reuses its row
            // object, with its selection and download state.
            var old = List.OfType<RadiologyItemModel>().ToDictionary(t => t.Data.Encounter.Id);
            var result = new List<RadiologyItemModel>();
            foreach (var item in items)
            {
                RadiologyItemModel model;
                if (old.TryGetValue(item.Encounter.Id, out model))
                {
                    model.Update(item);
                }
                else
                {
                    model = new RadiologyItemModel(item, false, RadiologyItemKind.Worklist, DownloadState.None);
                    // Only STAT studies not seen before set the flag; known STAT rows and this
                    // method never clear it.
                    if (item.Encounter.EmergencyCase == EncounterEmergencyStatus.STAT)
                        NewStatCases = true;
                }
                result.Add(model);
            }
            // List is rebuilt in the provider's order, and rows missing from items are dropped.
            List.Clear();
            foreach (var model in result)
                List.Add(model);
            FillGroups();
        }

        /// <summary>
        /// The rows of all lists, with their download states, for the status polling.
        /// </summary>
        public IEnumerable<DownloadInfoModel> GetDownloadInfos()
        {
            return List.Select(t => t.DownloadInfo);
        }

        /// <summary>
        /// Matches the addendum flag too, so an encounter's addendum-request row and its normal row
        /// are removed separately.
        /// </summary>
        public void RemoveItem(int encounterId, bool isAddendumRequest)
        {
            // Copied to an array first, because removing from List while enumerating it would
            // fail.
            foreach (var item in List.OfType<RadiologyItemModel>().Where(t => t.Data.Encounter.Id == encounterId && t.IsAddendumRequest == isAddendumRequest).ToArray())
                List.Remove(item);
            FillGroups();
        }

        /// <summary>
        /// Marks the finished procedures of a study as locked.
        /// </summary>
        public void LockProcedures(int encounterId, int[] procedureIds)
        {
            // Only the first row for the encounter is changed. The flags are set on its procedure
            // data, and no notification or regrouping follows.
            var item = List.OfType<RadiologyItemModel>().FirstOrDefault(t => t.Data.Encounter.Id == encounterId);
            if (item != null)
            {
                foreach (var procedure in item.Data.Encounter.Procedures.Where(t => procedureIds.Contains(t.Id)))
                    procedure.IsLocked = true;
            }
        }

        /// <summary>
        /// Sends the selected rows of the current sublist with false; ToShared sends the same call
        /// with true. AfterMove marks the rows taken (true) or not.
        /// </summary>
        public void ToMyWorklist()
        {
            var ids = SelectedIds();
            if (ids.Length > 0)
                StudyProviderAsync.Run(() => StudyProviderAsync.DataAccess.SetEncounterUserWorklist(ids, false), (items, error) => AfterMove(items, error, true));
        }

        public void ToShared()
        {
            var ids = SelectedIds();
            if (ids.Length > 0)
                StudyProviderAsync.Run(() => StudyProviderAsync.DataAccess.SetEncounterUserWorklist(ids, true), (items, error) => AfterMove(items, error, false));
        }

        /// <summary>
        /// Parks the selected studies; in the Parked list it takes them back.
        /// </summary>
        public void ToParked()
        {
            var ids = SelectedIds();
            // The direction comes from the current sublist: in Parked, the selected rows are
            // unparked; anywhere else they are parked.
            bool park = CurrentList.Kind != SubListKind.Parked;
            if (ids.Length > 0)
                StudyProviderAsync.Run(() => { StudyProviderAsync.DataAccess.SetEncounterParked(ids, park); return true; }, (ok, error) => AfterChange(error));
        }

        /// <summary>
        /// Assigns the selected studies (or the one encounter given) to a radiologist or a
        /// reading team.
        /// </summary>
        public void AssignReading(string name, int id, bool isSharedTeam, int? encounterId = null)
        {
            // A given encounter id overrides the selection. With neither, nothing is asked or
            // sent.
            var ids = encounterId.HasValue ? new[] { encounterId.Value } : SelectedIds();
            if (ids.Length == 0)
                return;
            if (MessageDialogs.Show(((App)Application.Current).ActiveWindow, "Assign " + ids.Length + " selected studies to " + name + "?", "Confirm",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            StudyProviderAsync.Run(() => { StudyProviderAsync.DataAccess.SetEncounterAssigned(ids, id, isSharedTeam); return true; }, (ok, error) => AfterChange(error));
        }

        /// <summary>
        /// Downloads the selected studies (Selected), the STAT ones (Stat) or all of the current
        /// list (All) to the local cache.
        /// </summary>
        public void ToDownload(AutoFetchType fetchType)
        {
            // For All, every row of the current sublist is taken; for Stat, the STAT rows; for any
            // other type, the selected rows.
            var items = CurrentList.List.OfType<RadiologyItemModel>().Where(t =>
                fetchType == AutoFetchType.All ||
                (fetchType == AutoFetchType.Stat ? t.EmergencyCase == EncounterEmergencyStatus.STAT : t.IsSelected)).ToArray();
            if (items.Length > 0)
                StudyProviderAsync.DownloadEncounters(items.Select(t => t.DownloadInfo).ToArray(), null);
        }

        private int[] SelectedIds()
        {
            // Filters on IsSelected before OfType, so only selected rows of the current sublist
            // count.
            return CurrentList.List.Where(t => t.IsSelected).OfType<RadiologyItemModel>().Select(t => t.Data.Encounter.Id).ToArray();
        }

        /// <summary>
        /// On success, updates the returned studies in place and sets IsSharedTaken. It regroups at
        /// once, before the refresh it requests arrives.
        /// </summary>
        private void AfterMove(RadiologyItem[] items, string error, bool taken)
        {
            if (!string.IsNullOrEmpty(error))
            {
                AfterChange(error);
                return;
            }
            foreach (var item in items)
            {
                var model = List.OfType<RadiologyItemModel>().FirstOrDefault(t => t.Data.Encounter.Id == item.Encounter.Id);
                if (model != null)
                {
                    model.Update(item);
                    model.IsSharedTaken = taken;
                }
            }
            FillGroups();
            StudyProviderAsync.RefreshWorkList();
        }

        /// <summary>
        /// Shows the error, if any, and always asks for a fresh worklist, so the lists catch up
        /// with the server either way.
        /// </summary>
        private void AfterChange(string error)
        {
            if (!string.IsNullOrEmpty(error))
                MessageDialogs.Show(((App)Application.Current).ActiveWindow, "Operation Error:\n" + error, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
            StudyProviderAsync.RefreshWorkList();
        }

        /// <summary>
        /// Every sublist fills from the same snapshot of List's rows.
        /// </summary>
        private void FillGroups()
        {
            var items = List.OfType<RadiologyItemModel>().ToArray();
            foreach (var group in ListGroups)
                group.Fill(items);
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
