using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DraneRia.DataAccess;
using DraneRia.Forms;
using DraneRia.Images;
using DraneRia.Layout;
using DraneRia.PluginInterface;
using NLog;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// The viewer's state: the open encounter (Current) and the lists of the worklist window.
    /// Made once after the login (AppManager.Init), when the provider's dictionaries are known.
    /// </summary>
    public class MainViewerModel : INotifyPropertyChanged
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        public MainViewerModel()
        {
            var data = StudyProviderAsync.DataAccess;
            var user = ((App)Application.Current).User;
            WorkList = new RadiologyWorkList(data.ReadingTeams ?? new ReadingTeam[0]);
            ToSignList = new RadiologyToSignList();
            SearchList = new RadiologySearchList(data.Clinics ?? new Clinic[0], data.Modalities ?? new Modality[0], data.TeachingCollection ?? new TeachingCollection[0],
                data.ReadingTeams ?? new ReadingTeam[0]);
            PeerList = new RadiologyPeerList(data.Clinics ?? new Clinic[0], data.Modalities ?? new Modality[0], data.TeachingCollection ?? new TeachingCollection[0],
                data.Radiologists ?? new Staff[0], data.ReadingTeams ?? new ReadingTeam[0]);
            ArchiveList = new RadiologyArchiveList();
            AssignList = (data.Radiologists ?? new Staff[0]).Select(t => new ActionListItem(t.FullName, t))
                .Concat((data.ReadingTeams ?? new ReadingTeam[0]).Select(t => new ActionListItem(t.Title, t))).ToList();
            _enable2FA = user != null && user.Enable2FA;

            // The image decoders and pdfium are set up once, on the UI thread, before any study
            // file is opened.
            ViewerDatasetSource.Init();
            ViewerPdfSource.Init();
        }

        /// <summary>
        /// Taken while Current changes and while file lists are built for it.
        /// </summary>
        public readonly object CurrentLock = new object();

        private EncounterModel _current;
        public EncounterModel Current
        {
            get { return _current; }
        }

        public RadiologyWorkList WorkList { get; private set; }
        public RadiologyToSignList ToSignList { get; private set; }
        public RadiologySearchList SearchList { get; private set; }
        public RadiologyPeerList PeerList { get; private set; }
        public RadiologyArchiveList ArchiveList { get; private set; }

        /// <summary>
        /// Whom the Assign menus hand encounters to: the radiologists, then the reading teams.
        /// </summary>
        public List<ActionListItem> AssignList { get; private set; }

        /// <summary>
        /// The teaching collections an encounter can be put in (none first).
        /// </summary>
        public List<TeachingCollection> TeachingCollectionList
        {
            get
            {
                var list = new List<TeachingCollection> { new TeachingCollection { Id = 0, Name = "None" } };
                list.AddRange(StudyProviderAsync.DataAccess.TeachingCollection ?? new TeachingCollection[0]);
                return list;
            }
        }

        /// <summary>
        /// The title of the workspaces: the patient of the open encounter.
        /// </summary>
        public string Title
        {
            get
            {
                var user = ((App)Application.Current).User;
                return "Zalvovel PACS" + (user != null ? " - " + user.GetFullName(false) : "")
                    + (_current != null ? " - " + _current.PatientName : "");
            }
        }

        private bool _enable2FA;
        public bool Enable2FA
        {
            get { return _enable2FA; }
            set
            {
                _enable2FA = value;
                OnPropertyChanged("Enable2FA");
            }
        }

        private bool _isDictationAvail;
        /// <summary>
        /// Dictation is possible on a worklist encounter that still has open procedures.
        /// </summary>
        public bool IsDictationAvail
        {
            get { return _isDictationAvail; }
        }

        public void IsDictationAvailChange()
        {
            _isDictationAvail = _current != null && _current.Kind.HasFlag(RadiologyItemKind.Worklist)
                && _current.Encounter.Procedures.Any(t => !t.IsLocked);
            OnPropertyChanged("IsDictationAvail");
        }

        /// <summary>
        /// The draft documents of the open encounter, for the report window.
        /// </summary>
        public List<ActionListItem> DraftList { get; private set; }

        public void SetDraftList()
        {
            var documents = _current != null ? _current.Encounter.Documents : null;
            DraftList = documents == null ? null : documents.Where(t => t.IsDocument && t.DocumentStatus == DocumentStatus.Draft)
                .Select(t => new ActionListItem(t.SeriesName, t)).ToList();
            OnPropertyChanged("DraftList");
        }

        /// <summary>
        /// Opens an encounter (null closes the current one), asks the provider for its files and
        /// tells the plug-ins.
        /// </summary>
        public void OpenEncounter(RadiologyItemModel item, bool notifyPlugins)
        {
            EncounterModel old;
            lock (CurrentLock)
            {
                old = _current;
                _current = item != null ? new EncounterModel(item) : null;
            }
            if (old != null)
            {
                if (notifyPlugins)
                    PluginInstance.Action(PluginAction.CloseEncounter);
                old.Dispose();
            }

            OnPropertyChanged("Current");
            OnPropertyChanged("Title");
            IsDictationAvailChange();
            SetDraftList();

            if (_current != null)
            {
                // A suited hanging protocol lays out the tiles and fills them once its studies are
                // loaded (true: it asked for the download of this one).
                bool queued = AppManager.Instance.ToolManager.HangingProtocolTool.SetEncounterProtocol();
                if (_current.Encounter.DownloadInfo.State < DownloadState.Ready)
                {
                    if (!queued)
                        StudyProviderAsync.DownloadEncounters(new[] { _current.Encounter.DownloadInfo }, null);
                }
                else
                    StudyProviderAsync.RefreshWorkList();
                if (notifyPlugins)
                {
                    PluginInstance.Action(PluginAction.OpenReport, new Dictionary<string, object>
                    {
                        { "accessions", string.Join(",", _current.Encounter.Procedures.Select(t => t.Data.AccessionNumber)) },
                        { "mrn", item.PatientMRN }
                    });
                }
            }
        }

        /// <summary>
        /// The study after the current one in the list it was opened from, or null.
        /// </summary>
        public RadiologyItemModel GetNextItem(EncounterModel current)
        {
            if (current == null)
                return null;
            RadiologyBaseList list = current.Kind.HasFlag(RadiologyItemKind.ToSign) ? ToSignList
                : current.Kind.HasFlag(RadiologyItemKind.Peer) ? PeerList
                : current.Kind.HasFlag(RadiologyItemKind.Search) ? SearchList
                : current.Kind.HasFlag(RadiologyItemKind.RadHistory) ? (RadiologyBaseList)ArchiveList
                : WorkList.CurrentList;
            var items = list.List.Select(t => t is RadiologyPeerItemModel ? (t as RadiologyPeerItemModel).Parent : t as RadiologyItemModel).Where(t => t != null).ToList();
            int index = items.FindIndex(t => t.Data.Encounter.Id == current.EncounterId);
            return index >= 0 ? items.Skip(index + 1).FirstOrDefault(t => t.Data.Encounter.Id != current.EncounterId) : items.FirstOrDefault();
        }

        /// <summary>
        /// Saves the changed annotations of the open encounter as presentation states (one file
        /// per series, encrypted in the temp folder) and hands them to the provider for upload.
        /// A series with an image changed (drawings moved or deleted, or drawn and not yet saved)
        /// is written whole: every image of it that has drawings. False when saving failed and
        /// the user chose to stay.
        /// </summary>
        public bool SavePresentation(bool isFinishing)
        {
            var current = _current;
            if (current == null || current.Encounter.Documents == null)
                return true;
            var changed = current.Encounter.Documents.Where(t => !t.IsHistorical)
                .SelectMany(s => s.Images.Select(i => new { Series = s, Image = i.ImageSource as ViewerDicomImage }))
                .Where(t => t.Image != null)
                .GroupBy(t => t.Image.Info.SeriesInstanceUid)
                .Where(g => g.Any(t => t.Image.GraphToolNeedSave || t.Image.GraphTools.Any(d => !d.IsLoaded)));
            foreach (var series in changed)
            {
                try
                {
                    foreach (var image in series)
                        image.Image.CheckAnnotations(current.Encounter.Storages);
                    var images = series.Where(t => t.Image.GraphToolNeedSave || t.Image.GraphTools.Any()).ToArray();
                    var storage = new DicomStorage(images[0].Image);
                    foreach (var image in images.Skip(1))
                        storage.WriteAnnotations(image.Image, false);
                    storage.SaveAnnotationFile();
                    var existing = current.Encounter.Storages != null
                        ? current.Encounter.Storages.FirstOrDefault(t => t.AnnotationData.SeriesUid == series.Key) : null;
                    StudyProviderAsync.DataAccess.SendAnnotationFile(current.EncounterId, images[0].Series.ProcedureIds ?? new int[0],
                        storage.FileName, existing != null ? existing.FileName : storage.FileName);
                }
                catch (Exception e)
                {
                    _logger.Error(e, "Save annotations");
                    if (MessageDialogs.Show(((App)Application.Current).ActiveWindow, "Annotations could not be saved:\n" + e.Message + "\nContinue without them?", "Error",
                            MessageBoxButton.YesNo, MessageBoxImage.Hand) != MessageBoxResult.Yes)
                        return false;
                }
            }
            return true;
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
