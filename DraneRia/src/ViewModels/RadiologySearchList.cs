/*
 * Keeps the Search tab's query: the site, modality and status pickers, the emergency flag, the
 * teaching-collection and shared-list choices, four person strings, an accession number and a
 * service-date range. Every change to any of these rebuilds SearchParameters, the tag list shown
 * above the grid, from the current state. Search then reads the same state, asks
 * StudyProviderAsync for one page, and loads the rows into ListSource. ListSource is then
 * re-sorted and re-filtered into List by the base class. The constructor hooks each picker item's
 * PropertyChanged, so ticking a site or status also refreshes the tags.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using DraneRia.Utils;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// The Search tab: the same filter tags as the peer list (sites, modalities, statuses,
    /// emergency, teaching collection, shared list, person strings, accession, service dates),
    /// searched in pages of 50 through the provider.
    /// </summary>
    public class RadiologySearchList : RadiologyBaseList
    {
        /// <summary>
        /// Page size. Search asks for one more row than this so it can tell whether a further page
        /// exists.
        /// </summary>
        public const int RequestedRecordCount = 50;

        /// <summary>
        /// Watermarks of the person box, in the order of SearchStringType.
        /// </summary>
        public static readonly string[] SearchWatermarks =
        {
            "Patient name or MRN", "Referring physician", "Reading physician", "Technician"
        };

        /// <summary>
        /// Set only after a successful page: true when the provider returned more than
        /// RequestedRecordCount rows.
        /// </summary>
        public bool HaveMoreRecords { get; private set; }

        public bool NeedDefault = true;

        /// <summary>
        /// Tag prefixes for the person strings, indexed the same way as _searchStrings and
        /// SearchWatermarks.
        /// </summary>
        private readonly string[] StringTitles = InternalUtils.GetEnumList(typeof(SearchStringType));

        /// <summary>
        /// Zero-based index of the last page loaded successfully; a next-page search asks for this
        /// plus one.
        /// </summary>
        private int _pageNumber;

        /// <summary>
        /// The four person strings in SearchStringType order. CurrentName edits only the one at
        /// _currentNameIndex.
        /// </summary>
        private string[] _searchStrings = { "", "", "", "" };

        /// <summary>
        /// Throws the tag list away and rebuilds it, so tags always mirror the current state; the
        /// same SearchParameters instance is kept.
        /// </summary>
        private void UpdateParameters()
        {
            _searchParameters.Clear();
            // Only ticked picker items become tags; each keeps its SelectedItem in Item.
            foreach (var model in _selectedClinics.Where(t => t.IsSelected).Concat(_selectedModalities.Where(t => t.IsSelected)).Concat(_selectedStatuses.Where(t => t.IsSelected)))
                _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.DateEnum, Name = model.Name, Item = model });
            if (_isEmergency)
                _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.Emergency, Name = "Emergency" });
            // -1 ("All cases") means no condition and gives no tag. 0 ("In all collections") is
            // still a choice, so it gets a tag.
            if (_selectedTeachCollectId >= 0)
                _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.TeachingCollect, Name = "Teaching \"" + _teachingCollectionList.FirstOrDefault(t => t.Id == _selectedTeachCollectId).Name + "\"" });
            // Same rule as the teaching collection: -1 ("Any") gives no tag; 0 ("Individual
            // worklist") and team ids do.
            if (_selectedTeamId >= 0)
                _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.SharedList, Name = "Shared list \"" + _sharedList.FirstOrDefault(t => t.Id == _selectedTeamId).Name + "\"" });
            for (var i = 0; i < 4; i++)
            {
                // The tag kind is Patient plus the slot index, so the code relies on the four
                // person kinds following Patient in the order of _searchStrings. For example, slot
                // 2 gives Patient + 2.
                if (_searchStrings[i] != String.Empty)
                    _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.Patient + i, Name = StringTitles[i] + " " + _searchStrings[i] });
            }
            if (!String.IsNullOrEmpty(_accessionNumber))
                _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.AccessionNumber, Name = "Accession Number " + _accessionNumber });
            // One date tag covers the range and is added when either end is set, for example a
            // from date with no until date.
            if ((_serviceDateTimeFrom != null) || (_serviceDateTimeUntil != null))
                _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.DateTime, Name = "S/D " + InternalUtils.GetDatePeriod(_serviceDateTimeFrom, _serviceDateTimeUntil) });
            // Raised so bindings to the property re-read it, even though the collection instance
            // itself is unchanged.
            OnPropertyChanged("SearchParameters");
        }

        /// <summary>
        /// Any property change of a picker item, such as ticking it, rebuilds the tags.
        /// </summary>
        private void CollectionItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            UpdateParameters();
        }

        private void ContentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Keeps the item hooks in step with the collections: added items start rebuilding the
            // tags, and removed items stop doing so.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Remove:
                    foreach (SelectedItem model in e.OldItems)
                        model.PropertyChanged -= CollectionItemPropertyChanged;
                    break;
                case NotifyCollectionChangedAction.Add:
                    foreach (SelectedItem model in e.NewItems)
                        model.PropertyChanged += CollectionItemPropertyChanged;
                    break;
            }
        }

        /// <summary>
        /// Stores a person string from any slot. When the slot is the one in the box, it also syncs
        /// CurrentName so the box shows it.
        /// </summary>
        public void UpdatePersonString(int index, string str)
        {
            _searchStrings[index] = str;
            UpdateParameters();
            if (index == _currentNameIndex)
            {
                _currentName = str;
                OnPropertyChanged("CurrentName");
            }
        }

        private long _selectedTeachCollectId = -1;
        /// <summary>
        /// A value of -1 means no condition. Setting it rebuilds the tags before notifying.
        /// </summary>
        public long SelectedTeachCollectId
        {
            get { return _selectedTeachCollectId; }
            set
            {
                if (_selectedTeachCollectId != value)
                {
                    _selectedTeachCollectId = value;
                    UpdateParameters();
                    OnPropertyChanged("SelectedTeachCollectId");
                }
            }
        }

        private List<SelectedItem> _teachingCollectionList;
        public List<SelectedItem> TeachingCollectionList
        {
            get { return _teachingCollectionList; }
        }

        private long _selectedTeamId = -1;
        /// <summary>
        /// A value of -1 means no condition. Setting it rebuilds the tags before notifying.
        /// </summary>
        public long SelectedTeamId
        {
            get { return _selectedTeamId; }
            set
            {
                if (_selectedTeamId != value)
                {
                    _selectedTeamId = value;
                    UpdateParameters();
                    OnPropertyChanged("SelectedTeamId");
                }
            }
        }

        private List<SelectedItem> _sharedList;
        public List<SelectedItem> SharedList
        {
            get { return _sharedList; }
        }

        private ObservableCollection<SelectedItem> _selectedClinics;
        public ObservableCollection<SelectedItem> SelectedClinics
        {
            get { return _selectedClinics; }
        }

        private ObservableCollection<SelectedItem> _selectedModalities;
        public ObservableCollection<SelectedItem> SelectedModalities
        {
            get { return _selectedModalities; }
        }

        private ObservableCollection<SelectedItem> _selectedStatuses;
        public ObservableCollection<SelectedItem> SelectedStatuses
        {
            get { return _selectedStatuses; }
        }

        private bool _isEmergency;
        public bool IsEmergency
        {
            get { return _isEmergency; }
            set
            {
                // Unlike the other setters, this has no equality check, so setting the same value
                // still notifies and rebuilds the tags.
                _isEmergency = value;
                OnPropertyChanged("IsEmergency");
                UpdateParameters();
            }
        }

        private int _currentNameIndex;
        public int CurrentNameIndex
        {
            get { return _currentNameIndex; }
            // Switches which person slot the box edits. It loads that slot's stored string and
            // changes the watermark. The index must be 0 to 3, because it indexes _searchStrings
            // and SearchWatermarks directly.
            set
            {
                if (_currentNameIndex != value)
                {
                    _currentNameIndex = value;
                    _currentName = _searchStrings[_currentNameIndex];
                    OnPropertyChanged("CurrentNameIndex");
                    OnPropertyChanged("CurrentName");
                    OnPropertyChanged("CurrentWatermark");
                }
            }
        }

        private string _currentName;
        public string CurrentName
        {
            get { return _currentName; }
            // The write goes through UpdatePersonString, which stores the text in the current
            // slot, rebuilds the tags and raises CurrentName.
            set
            {
                if (_currentName != value)
                {
                    _currentName = value;
                    UpdatePersonString(_currentNameIndex, _currentName);
                }
            }
        }

        public string CurrentWatermark
        {
            // Indexed by the current slot. For example, slot 1 shows "Referring physician".
            get { return SearchWatermarks[_currentNameIndex]; }
        }

        private string _accessionNumber;
        public string AccessionNumber
        {
            get { return _accessionNumber; }
            set
            {
                // An empty or null accession number gives no tag.
                if (_accessionNumber != value)
                {
                    _accessionNumber = value;
                    OnPropertyChanged("AccessionNumber");
                    UpdateParameters();
                }
            }
        }

        private DateTime? _serviceDateTimeFrom;
        public DateTime? ServiceDateTimeFrom
        {
            get { return _serviceDateTimeFrom; }
            set
            {
                // Either date end alone is enough to add the date tag.
                if (_serviceDateTimeFrom != value)
                {
                    _serviceDateTimeFrom = value;
                    OnPropertyChanged("ServiceDateTimeFrom");
                    UpdateParameters();
                }
            }
        }

        private DateTime? _serviceDateTimeUntil;
        public DateTime? ServiceDateTimeUntil
        {
            get { return _serviceDateTimeUntil; }
            set
            {
                if (_serviceDateTimeUntil != value)
                {
                    _serviceDateTimeUntil = value;
                    OnPropertyChanged("ServiceDateTimeUntil");
                    UpdateParameters();
                }
            }
        }

        private ObservableCollection<FilterElement> _searchParameters;
        public ObservableCollection<FilterElement> SearchParameters
        {
            get { return _searchParameters; }
            set
            {
                _searchParameters = value;
                OnPropertyChanged("SearchParameters");
            }
        }

        /// <summary>
        /// The defaults leave every picker unticked, both ids at -1 and all strings empty, so the
        /// tag list starts empty.
        /// </summary>
        public RadiologySearchList(Clinic[] clinics, Modality[] modalities, TeachingCollection[] teachingCollection, ReadingTeam[] teams)
        {
            // Makes the base class show the load order reversed when no sort column is chosen.
            _defaultDirection = ListSortDirection.Descending;

            _selectedClinics = new ObservableCollection<SelectedItem>();
            // Hooked before the items are added, so each added item gets its PropertyChanged
            // handler.
            _selectedClinics.CollectionChanged += ContentCollectionChanged;
            foreach (var t in clinics)
                _selectedClinics.Add(new SelectedItem(t.Id, t.Name));

            _selectedModalities = new ObservableCollection<SelectedItem>();
            _selectedModalities.CollectionChanged += ContentCollectionChanged;
            // Hidden modalities are not offered.
            foreach (var t in modalities.Where(t => !t.IsHidden))
                _selectedModalities.Add(new SelectedItem(t.Id, t.Name));

            _selectedStatuses = new ObservableCollection<SelectedItem>();
            _selectedStatuses.CollectionChanged += ContentCollectionChanged;
            // Each status except Unknown becomes an item whose Id is the status's integer value.
            // Search casts that value back to the enum.
            foreach (var status in ((ProcedureStatusEnum[])Enum.GetValues(typeof(ProcedureStatusEnum))))
            {
                if (status != ProcedureStatusEnum.Unknown)
                    _selectedStatuses.Add(new SelectedItem(Convert.ToInt32(status, CultureInfo.InvariantCulture), status.GetDescription()));
            }

            _teachingCollectionList = teachingCollection.Select(t => new SelectedItem(t.Id, t.Name)).ToList();
            // After both inserts the list starts "In all collections" (0), then "All cases" (-1),
            // then the collections.
            _teachingCollectionList.Insert(0, new SelectedItem(-1L, "All cases"));
            _teachingCollectionList.Insert(0, new SelectedItem(0L, "In all collections"));

            _sharedList = teams.Select(t => new SelectedItem(t.Id, t.Name)).ToList();
            _sharedList.Insert(0, new SelectedItem(0L, "Individual worklist"));
            // After both inserts the list starts "Any" (-1), then "Individual worklist" (0), then
            // the teams.
            _sharedList.Insert(0, new SelectedItem(-1L, "Any"));

            _searchParameters = new ObservableCollection<FilterElement>();
            _isEmergency = false;
            _currentName = string.Empty;
            _currentNameIndex = 0;
            _accessionNumber = string.Empty;
        }

        /// <summary>
        /// Asks for one row beyond the page to know whether another page exists. A new search
        /// replaces the rows, a next page appends them. postAction runs on the UI thread with the
        /// error text (empty on success).
        /// </summary>
        public void Search(bool isNewSearch, Action<string> postAction)
        {
            // Ignores the call while a search is running, so a second click cannot start an
            // overlapping request.
            if (_isRefreshing)
                return;
            IsRefreshing = true;
            // A new search starts at page 0; otherwise the next page after the last one that
            // succeeded.
            var pageNumber = isNewSearch ? 0 : _pageNumber + 1;

            var ids1 = _selectedClinics.Where(t => t.IsSelected).Select(t => (int)t.Id).ToArray();
            var ids2 = _selectedModalities.Where(t => t.IsSelected).Select(t => (int)t.Id).ToArray();
            var ids3 = _selectedStatuses.Where(t => t.IsSelected).Select(t => (ProcedureStatusEnum)(int)t.Id).ToArray();
            // An unticked emergency box is sent as null, not false.
            bool? emergency = _isEmergency ? (bool?)true : null;
            // Ids below zero are sent as null. The long id is narrowed to int.
            int? teachCollection = _selectedTeachCollectId >= 0 ? (int?)_selectedTeachCollectId : null;
            int? sharedList = _selectedTeamId >= 0 ? (int?)_selectedTeamId : null;

            // The skip is page times 50 and the count is 51. For example, page 2 skips 100 and
            // asks for 51; if 51 come back, HaveMoreRecords is true and only 50 are added.
            StudyProviderAsync.SearchWorkList(ids1, ids2, ids3, emergency, _searchStrings[0], _searchStrings[1], _searchStrings[2], _searchStrings[3],
                teachCollection, sharedList, _serviceDateTimeFrom, _serviceDateTimeUntil, _accessionNumber, pageNumber * RequestedRecordCount, RequestedRecordCount + 1,
                (data, error) =>
                {
                    if (string.IsNullOrEmpty(error))
                    {
                        // The page number advances only on success, so a failed next-page request
                        // retries the same page.
                        _pageNumber = pageNumber;
                        HaveMoreRecords = data.Length > RequestedRecordCount;
                        OnPropertyChanged("HaveMoreRecords");
                        // A new search replaces the rows; a next page is appended to them.
                        if (isNewSearch)
                            ListSource.Clear();
                        foreach (var item in data.Take(RequestedRecordCount))
                            ListSource.Add(new RadiologyItemModel(item, false, RadiologyItemKind.Search, DownloadState.None));
                        // Reapplies the current sort column and direction; the null keeps the
                        // current column filters.
                        SortFilter(SortBy, SortDirection, null);
                    }
                    // Cleared on both success and error, before the caller's action runs.
                    IsRefreshing = false;
                    postAction(error);
                });
        }
    }
}
