/*
 * View model for the peer review worklist. The constructor turns the passed clinics, modalities,
 * teaching collections, staff and teams into selectable lists, and the user's permissions decide
 * which peer filters appear. Any change to a search field or a selection rebuilds
 * SearchParameters, the visible summary of active filters. Search reads the same fields and asks
 * StudyProviderAsync for one page at a time, then merges the result into ListSource on the UI
 * thread. SetPeerStatuses and SetPeerReviewer share PeerStatusPostAction, which patches existing
 * rows. IsSettingStatus and the refresh flag stop a search from starting while either kind of
 * request is pending.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using DraneRia.Forms;
using DraneRia.Utils;
using DraneRia.DataAccess;

namespace DraneRia.ViewModels
{
  public class RadiologyPeerList : RadiologyBaseList
  {
    /// <summary>
    /// Page size. Search asks for one record more than this, so the extra record shows whether a
    /// further page exists.
    /// </summary>
    public const int RequestedRecordCount = 50;

    /// <summary>
    /// Set only after a successful search, when the server returned more than RequestedRecordCount
    /// peer items.
    /// </summary>
    public bool HaveMoreRecords { get; private set; }

    public bool NeedDefault = true;

    /// <summary>
    /// Labels for the four free-text fields, indexed the same way as _searchStrings in
    /// UpdateParameters, so at least four entries are needed.
    /// </summary>
    private readonly string[] StringTitles = InternalUtils.GetEnumList(typeof(SearchStringType));

    /// <summary>
    /// Last page that loaded successfully. Search asks for the next page from here when isNewSearch
    /// is false.
    /// </summary>
    private int _pageNumber;

#region Search properties
    /// <summary>
    /// Four free-text slots, where an empty string means unused. Search reads slot 0 as accession
    /// number, 1 as MRN, 2 as last name and 3 as first name.
    /// </summary>
    private string[] _searchStrings = {"", "", "", ""};
    /// <summary>
    /// Clears and refills the whole summary on every call, in a fixed order: selected clinics,
    /// modalities and statuses, then emergency, teaching collection, shared list, text fields,
    /// accession number and service date.
    /// </summary>
    private void UpdateParameters()
    {
      _searchParameters.Clear();
      foreach (var model in _selectedClinics.Where(t => t.IsSelected).Concat(_selectedModalities.Where(t => t.IsSelected)).Concat(_selectedStatuses.Where(t => t.IsSelected)))
        _searchParameters.Add(new FilterElement {Kind = (int)FilterElementKind.DateEnum, Name = model.Name, Item = model});
      if (_isEmergency)
        _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.Emergency, Name = "Emergency"});
      // Only a negative id means no filter. Id 0 is the "In all collections" or "Individual
      // worklist" entry that the constructor adds, so the name lookup finds it.
      if (_selectedTeachCollectId >= 0)
        _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.TeachingCollect, Name = "Teaching \"" + _teachingCollectionList.FirstOrDefault(t => t.Id == _selectedTeachCollectId).Name + "\""} );
      if (_selectedTeamId >= 0)
        _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.SharedList, Name = "Shared list \"" + _sharedList.FirstOrDefault(t => t.Id == _selectedTeamId).Name + "\"" });
      // Kinds for the text fields are consecutive, starting at Patient. For example, slot 2 gets
      // Kind Patient + 2 and the label StringTitles[2].
      for (var i = 0; i < 4; i++)
      {
        if (_searchStrings[i] != String.Empty)
        {
          _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.Patient + i, Name = StringTitles[i] + " " + _searchStrings[i] });
        }
      }

      if (!String.IsNullOrEmpty(_accessionNumber))
      {
        _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.AccessionNumber, Name = "Accession Number " + _accessionNumber });
      }

      // One date entry covers both bounds. It is added when either bound is set, so GetDatePeriod
      // may receive a null for the other one.
      if ((_serviceDateTimeFrom != null) || (_serviceDateTimeUntil != null))
        _searchParameters.Add(new FilterElement { Kind = (int)FilterElementKind.DateTime, Name = "S/D " + InternalUtils.GetDatePeriod(_serviceDateTimeFrom, _serviceDateTimeUntil) });
      OnPropertyChanged("SearchParameters");
    }

    /// <summary>
    /// Any property change on a subscribed item, not only its selection, triggers a full rebuild.
    /// </summary>
    private void CollectionItemPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      UpdateParameters();
    }

    /// <summary>
    /// Only Add and Remove change subscriptions; other collection actions leave item handlers as
    /// they are.
    /// </summary>
    private void ContentCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
      switch (e.Action)
      {
        case NotifyCollectionChangedAction.Remove:
          // The constructor attaches this handler before it fills the collections, so every
          // initial item is subscribed as it is added.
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
    /// index must be 0 to 3. CurrentName is updated and announced only when the changed slot is the
    /// one currently shown.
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

#endregion

    
    /// <summary>
    /// -1 means no teaching collection filter, and Search then sends null. Any value of 0 or more,
    /// including the "In all collections" entry, is sent as an id.
    /// </summary>
    private long _selectedTeachCollectId = -1;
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

    /// <summary>
    /// -1 means any shared list and is sent as null. 0 selects the "Individual worklist" entry.
    /// </summary>
    private long _selectedTeamId = -1;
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

    public List<SelectedItem> FilterList
    {
      get { return _peerFilterList; }
    }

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
    /// <summary>
    /// The setter has no equality check, so every assignment rebuilds the summary, even with the
    /// same value.
    /// </summary>
    public bool IsEmergency
    {
      get { return _isEmergency; }
      set
      {
        _isEmergency = value;
        OnPropertyChanged("IsEmergency");
        UpdateParameters();
      }
    }

    private int _currentNameIndex;
    /// <summary>
    /// Chooses which of the four text slots the single edit box works on. Switching loads that
    /// slot's text into CurrentName and changes the watermark.
    /// </summary>
    public int CurrentNameIndex
    {
      get { return _currentNameIndex; }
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
    /// <summary>
    /// The slot is written here and again inside UpdatePersonString. Because the index matches,
    /// that call also raises the CurrentName notification.
    /// </summary>
    public string CurrentName
    {
      get { return _currentName; }
      set
      {
        if (_currentName != value)
        {
          _searchStrings[_currentNameIndex] = value;
          _currentName = value;
          UpdatePersonString(_currentNameIndex, _currentName);
        }
      }
    }

    /// <summary>
    /// Uses the same index as the text slots, so RadiologySearchList.SearchWatermarks needs an
    /// entry for each of the four.
    /// </summary>
    public string CurrentWatermark
    {
      get { return RadiologySearchList.SearchWatermarks[_currentNameIndex]; }
    }

    /// <summary>
    /// Kept apart from text slot 0. Search sends both values to SearchPeers as separate arguments.
    /// </summary>
    private string _accessionNumber;
    public string AccessionNumber
    {
      get { return _accessionNumber; }
      set
      {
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

    public RadiologyPeerList(Clinic[] clinics, Modality[] modalities, TeachingCollection[] teachingCollection, Staff[] radiologists, ReadingTeam[] teams)
    {
      // Each filter collection gets its CollectionChanged handler before it is filled, so items
      // added below are wired to refresh the summary.
      _defaultDirection = ListSortDirection.Descending;
      // The role is picked by precedence: QUALITYASSURANCE wins over PRWORKFLOWMANAGER, and anyone
      // with neither gets None.
      AccessKind = (App.Current as App).User.AllowPermission("QUALITYASSURANCE") ? PeerAccess.QualityAssurance : (App.Current as App).User.AllowPermission("PRWORKFLOWMANAGER") ? PeerAccess.WorkflowManager : PeerAccess.None;

      _selectedClinics = new ObservableCollection<SelectedItem>();
      _selectedClinics.CollectionChanged += ContentCollectionChanged;
      foreach (var t in clinics)
        _selectedClinics.Add(new SelectedItem(t.Id, t.Name));

      _selectedModalities = new ObservableCollection<SelectedItem>();
      _selectedModalities.CollectionChanged += ContentCollectionChanged;
      // Hidden modalities are left out. The ids are cast back to int when a search runs.
      foreach (var t in modalities.Where(t => !t.IsHidden))
        _selectedModalities.Add(new SelectedItem(t.Id, t.Name));

      _selectedStatuses = new ObservableCollection<SelectedItem>();
      _selectedStatuses.CollectionChanged += ContentCollectionChanged;
      // Every procedure status except Unknown becomes an option whose Id is the enum's integer
      // value.
      foreach (var status in ((ProcedureStatusEnum[])Enum.GetValues(typeof(ProcedureStatusEnum))))
      {
        if (status != ProcedureStatusEnum.Unknown)
          _selectedStatuses.Add(new SelectedItem(Convert.ToInt32(status, CultureInfo.InvariantCulture), status.GetDescription()));
      }

      _teachingCollectionList = teachingCollection.Select(t => new SelectedItem(t.Id, t.Name)).ToList();
      // Both inserts go to position 0, so the final order is "In all collections" (0), "All cases"
      // (-1), then the collections. The shared list below becomes "Any" (-1), "Individual
      // worklist" (0), then the teams.
      _teachingCollectionList.Insert(0, new SelectedItem(-1L, "All cases"));
      _teachingCollectionList.Insert(0, new SelectedItem(0L, "In all collections"));

      _sharedList = teams.Select(t => new SelectedItem(t.Id, t.Name)).ToList();
      _sharedList.Insert(0, new SelectedItem(0L, "Individual worklist"));
      _sharedList.Insert(0, new SelectedItem(-1L, "Any"));

      // Filling the collections above raises no item property changes, so the summary starts empty
      // until the user changes something.
      _searchParameters = new ObservableCollection<FilterElement>();

      _peerFilterList = new List<SelectedItem>();
      foreach (var filter in (PeerFilterType[])Enum.GetValues(typeof(PeerFilterType)))
      {
        // Only QualityAssurance access sees every filter; other users get just QAList. The first entry is then
        // preselected, which is QAList for them.
        if ((filter == PeerFilterType.QAList) || AccessKind == PeerAccess.QualityAssurance)
          _peerFilterList.Add(new SelectedItem(Convert.ToInt32(filter, CultureInfo.InvariantCulture), filter.GetDescription()) {IsSelected = false});
      }
      // Preselects the first filter, which relies on QAList being added for every user.
      _peerFilterList[0].IsSelected = true;

      _selectedPeerScores = new ObservableCollection<SelectedItem>();
      // Unassigned is left out. Each label is the score's description followed by its enum name,
      // for example "description - Name".
      foreach (var score in (PeerScore[])Enum.GetValues(typeof(PeerScore)))
      {
        if (score != PeerScore.Unassigned)
          _selectedPeerScores.Add(new SelectedItem(Convert.ToInt32(score, CultureInfo.InvariantCulture), score.GetDescription() + " - " + score.ToString("G")) { IsSelected = false });
      }

      RadiologistList = radiologists.ToList();

      StatusList = new ObservableCollection<SelectedItem>();
      // All PeerStatus values are listed, and Search sets their checked state from the active
      // filter.
      foreach (var status in from object e in Enum.GetValues(typeof (PeerStatus))
                             select (PeerStatus) e)
      {
        StatusList.Add(new SelectedItem((int) status, status.GetDescription()));
      }

      _isEmergency = false;
      _serviceDateTimeFrom = null;
      _serviceDateTimeUntil = null;
      _currentName = string.Empty;
      _currentNameIndex = 0;
      _accessionNumber = string.Empty;
    }
#region Quality Assurance Search Data

    private List<SelectedItem> _peerFilterList;
    /// <summary>
    /// Uses the first selected entry, so at most one selection is expected.
    /// </summary>
    public PeerFilterType PeerFilter
    {
      get
      {
        var filter = _peerFilterList.FirstOrDefault(t => t.IsSelected);
        // If nothing is selected, this falls back to QAList.
        return filter != null ? (PeerFilterType)(int)filter.Id : PeerFilterType.QAList;
      }
    }

    private ObservableCollection<SelectedItem> _selectedPeerScores;
    public ObservableCollection<SelectedItem> SelectedPeerScores
    {
      get { return _selectedPeerScores; }
      set
      {
        _selectedPeerScores = value;
        OnPropertyChanged("SelectedPeerScores");
      }
    }

    /// <summary>
    /// True from the moment a status or reviewer request is sent until PeerStatusPostAction runs.
    /// Search returns at once while it is set.
    /// </summary>
    private bool _isSettingStatus;
    public bool IsSettingStatus
    {
      get
      {
        return _isSettingStatus;
      }
      set
      {
        if (_isSettingStatus != value)
        {
          _isSettingStatus = value;
          OnPropertyChanged("IsSettingStatus");
        }
      }
    }

    public List<Staff> RadiologistList { get; private set; }

    public ObservableCollection<SelectedItem> StatusList { get; private set; }

    public PeerAccess AccessKind { get; private set; }

    public bool IsFullAccess
    {
      get { return AccessKind == PeerAccess.QualityAssurance; }
    }

#endregion Quality Assurance Search Data

    /// <summary>
    /// With no ids, nothing is sent and the busy flag stays unset. peersIds is enumerated twice, by
    /// Any and by ToArray.
    /// </summary>
    public void SetPeerStatuses(PeerStatus status, IEnumerable<int> peersIds)
    {
      if (peersIds.Any())
      {
        IsSettingStatus = true;
        StudyProviderAsync.SetPeerStatuses(peersIds.ToArray(), status, PeerStatusPostAction);
      }
    }

    /// <summary>
    /// staffId is passed through as given, including null.
    /// </summary>
    public void SetPeerReviewer(int? staffId, IEnumerable<int> peersIds)
    {
      if (peersIds.Any())
      {
        IsSettingStatus = true;
        StudyProviderAsync.SetPeerReviewer(peersIds.ToArray(), staffId, PeerStatusPostAction);
      }
    }

    /// <summary>
    /// Maps the active peer filter to the status that appears checked in StatusList. QAList and
    /// MyWorklist both map to NotScheduled, and any other filter checks nothing.
    /// </summary>
    public bool GetStatusChange(PeerStatus status)
    {
      switch (PeerFilter)
      {
        case PeerFilterType.QAList:
          return (status == PeerStatus.NotScheduled);
        case PeerFilterType.Archive:
          return (status == PeerStatus.Archived);
        case PeerFilterType.AssignForReview:
          return (status == PeerStatus.Assigned);
        case PeerFilterType.MyWorklist:
          return (status == PeerStatus.NotScheduled);
        case PeerFilterType.PendingReview:
          return (status == PeerStatus.Pending);
        default:
          return false;
      }
    }


    /// <summary>
    /// Clears the busy flag first, so the flag resets on failure too. A null result counts as
    /// failure; otherwise rows are matched by procedure id, and rows not in the result keep their
    /// values.
    /// </summary>
    private void PeerStatusPostAction(PeerListItem[] result)
    {
      IsSettingStatus = false;
      if (result != null)
      {
        // Cast expects every row in ListSource to be a RadiologyPeerItemModel.
        foreach (var item in ListSource.Cast<RadiologyPeerItemModel>())
        {
          var peerListItem = result.FirstOrDefault(t => t.ProcedureId == item.Procedure.Id);
          if (peerListItem != null)
          {
            // Users with no peer access (None) see the reviewer and reviewee ids as text instead of
            // their names. A missing id shows as an empty string.
            item.Update(peerListItem.Status, peerListItem.ReviewerId, AccessKind <= PeerAccess.None ? (peerListItem.ReviewerId?.ToString() ?? "") : peerListItem.ReviewerStr, peerListItem.RevieweeId,
              AccessKind <= PeerAccess.None ? (peerListItem.RevieweeId?.ToString() ?? "") : peerListItem.RevieweeStr, peerListItem.Payload, peerListItem.Score, peerListItem.ScoreDate);
          }
        }
      }
      else
      {
        MessageDialogs.Show(((App)Application.Current).ActiveWindow, "Can`t set Peer Reviews status!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, null);
      }
    }

    /// <summary>
    /// Returns without calling postAction when a refresh or a status change is already running, so
    /// the caller gets no callback in that case.
    /// </summary>
    public void Search(bool isNewSearch, Action<string> postAction)
    {
      if (_isRefreshing || _isSettingStatus)
        return;
      IsRefreshing = true;

      // Include next Page search setting
      var pageNumber = isNewSearch ? 0 : _pageNumber + 1;

      // Runs on every search, including next-page requests, so the status checks always follow the
      // current PeerFilter.
      foreach (var model in StatusList)
        model.IsSelected = GetStatusChange((PeerStatus)(int)model.Id);

      var ids1 = _selectedClinics.Where(t => t.IsSelected).Select(t => (int)t.Id).ToArray();
      var ids2 = _selectedModalities.Where(t => t.IsSelected).Select(t => (int)t.Id).ToArray();
      var ids3 = _selectedStatuses.Where(t => t.IsSelected).Select(t => (ProcedureStatusEnum)(int)t.Id).ToArray();
      // An unchecked emergency box sends null, meaning no filter, rather than false.
      bool? emergency = _isEmergency ? (bool?)true : null;
      string accessionNumber = _searchStrings[0];
      string mrn = _searchStrings[1];
      string lastName = _searchStrings[2];
      string firstName = _searchStrings[3];
      int? teachCollection = _selectedTeachCollectId >= 0 ? (int?)_selectedTeachCollectId : null;
      int? sharedList = _selectedTeamId >= 0 ? (int?)_selectedTeamId : null;

      var ids4 = _selectedPeerScores.Where(t => t.IsSelected).Select(t => (PeerScore)(int)t.Id).ToArray();
      // Skip is pageNumber times 50 and take is 51. For example, the third page (pageNumber 2)
      // skips 100 records and asks for 51.
      StudyProviderAsync.SearchPeers(ids1, ids2, ids3, emergency, accessionNumber, mrn, lastName, firstName, teachCollection, sharedList, _serviceDateTimeFrom, _serviceDateTimeUntil, _accessionNumber, PeerFilter, ids4, pageNumber*RequestedRecordCount, RequestedRecordCount + 1,
          (data, error) =>
          {
            // The reply is handled on the UI thread because it changes bound collections and
            // properties.
            Application.Current.Dispatcher.Invoke(() =>
            {
              if (string.IsNullOrEmpty(error))
              {
                // The page number is committed only on success, so after a failed next-page
                // request the same page is requested again.
                _pageNumber = pageNumber;
                // Note: api returns 51 values at request.
                var items = data.Encounters.Select(t => new RadiologyItemModel(t, false, RadiologyItemKind.Peer, DownloadState.None)).ToArray();

                // The last element of array is used only for check if it has more records.
                HaveMoreRecords = data.PeerItems.Count() > RequestedRecordCount;
                OnPropertyChanged("HaveMoreRecords");

                // A new search replaces the rows; a next-page search appends to them.
                if (isNewSearch)
                  ListSource.Clear();

                foreach (var item in data.PeerItems.Take(RequestedRecordCount))
                {
                  // Pairs each peer item with the encounter model that contains its procedure id.
                  // The model gets null when no encounter matches.
                  var model = new RadiologyPeerItemModel(items.FirstOrDefault(t => t.Data.Encounter.Procedures.FirstOrDefault(p => p.Id == item.ProcedureId) != null), item);
                  ListSource.Add(model);
                }
                // Appended rows are re-sorted with the current sort settings together with the
                // existing ones.
                SortFilter(SortBy, SortDirection, null);
                CheckCheckedAll();
              }
              // Runs for both success and error, so the refresh flag always resets and the caller
              // always receives the error string, which is empty or null on success.
              IsRefreshing = false;
              postAction(error);
            });
          });
    }

#region Peer Review List filter

    /// <summary>
    /// Works from the selected rows of List. A non-peer row would come through the as cast as null.
    /// </summary>
    public void ToDownload(AutoFetchType fetchType)
    {
      var selecteItems = List.Where(t => t.IsSelected).Select(t => t as RadiologyPeerItemModel).ToArray();
      if (selecteItems.Length == 0)
      {
        return;
      }

      var infos = selecteItems.Select(t => t.Parent.DownloadInfo).ToArray();
      DownloadEncounter[] historyItems = null;

      // WorklistOnly downloads no history. WorklistRelevantHistory adds relevant history only, and
      // every other fetch type also adds the other history. Ids from several rows are not
      // deduplicated, and reports are not requested for history.
      if (fetchType != AutoFetchType.WorklistOnly)
      {
        List<int> encounters =
          selecteItems.SelectMany(t => t.Parent.Data.RelevantHistory.Select(h => h.Id)).ToList();
        if (fetchType != AutoFetchType.WorklistRelevantHistory)
        {
          encounters.AddRange(selecteItems.SelectMany(t => t.Parent.Data.OtherHistory.Select(h => h.Id)));
        }
        historyItems = encounters.Select(t => new DownloadEncounter { Id = t, HistoryReports = false }).ToArray();
      }
      StudyProviderAsync.DownloadEncounters(infos, historyItems);
    }
#endregion Peer Review List filter
  }
}
