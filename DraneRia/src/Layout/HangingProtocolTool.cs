/*
 * Holds the user's hanging protocols and tool presets, which are loaded from and saved to XML
 * files in the user config folder, and hangs a chosen protocol's images into the workspace tiles.
 * ApplyProtocol resizes each workspace grid, pairs each tile with its layout and with an encounter
 * picked by StudyStep plus a prior shift, then fills the tile at once if that encounter's
 * documents are ready. Otherwise it queues a download whose ReadyAction fills the tile later.
 * setImageByProtocol and SetContent choose the series and start image and apply MPR, fusion,
 * presets, sync and cine. The fields _currentProtocol, _protocolEncounters and _priorShift carry
 * state between applies, history and protocol navigation, and quadrant zoom, which starts only
 * once no download is pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Collections.Concurrent;
using DraneRia.DataAccess;
using DraneRia.Forms;
using DraneRia.ViewModels;
using DraneRia.Images;
using System.ComponentModel;
using Newtonsoft.Json.Linq;

namespace DraneRia.Layout {
    /// <summary>
    /// Raises PropertyChanged with "Current" after each apply and with the collection names when
    /// lists are rebuilt or reloaded, so bound views refresh.
    /// </summary>
    public class HangingProtocolTool : System.ComponentModel.INotifyPropertyChanged {
        /// <summary>
        /// The applied protocol, or null. Its SelectKind is 1 while it is current and is set back
        /// to 0 when another protocol replaces it.
        /// </summary>
        HangingProtocol _currentProtocol;
        public ObservableCollection<HangingProtocolPreset> HangingProtocolPresets { get; private set; }
        public ObservableCollection<HangingProtocol> HangingProtocols { get; private set; }
        /// <summary>
        /// Rebuilt by SetEncounterProtocol for the current encounter. It is null before the first
        /// call and set to null when no protocol matches, so readers check for null as well as for
        /// an empty list.
        /// </summary>
        public ObservableCollection<HangingProtocol> HangingProtocolsSuited { get; private set; }
        public ObservableCollection<HangingProtocol> HangingProtocolsNotSuited { get; private set; }

        /// <summary>
        /// Only the presets and protocols start as empty collections. The suited and not-suited
        /// lists stay null until SetEncounterProtocol runs.
        /// </summary>
        public HangingProtocolTool() {
            HangingProtocolPresets = new ObservableCollection<HangingProtocolPreset>();
            HangingProtocols = new ObservableCollection<HangingProtocol>();
        }

        /// <summary>
        /// Both names are combined with WorkareaConfigManager.UserConfigPath(true) by the save and
        /// load methods.
        /// </summary>
        const string PresetsFileName = "ToolPresets.cfg";
        const string ProtocolsFileName = "HangingProtocol.cfg";

        /// <summary>
        /// Union of the UsedTags of every layout in every space of every protocol. Layouts whose
        /// UsedTags is null are skipped, and the HashSet collapses duplicates.
        /// </summary>
        public HashSet<uint> GetUsedTags() {
            HashSet<uint> tags = new HashSet<uint>();
            foreach(var h in HangingProtocols) {
                foreach(var w in h.Spaces) {
                    foreach(var l in w.Layouts.Where(t => t.UsedTags != null)) {
                        foreach(var val in l.UsedTags) {
                            tags.Add(val);
                        }
                    }
                }
            }
            return tags;
        }

        /// <summary>
        /// Calls Compile on every layout of every space. LoadHangingProtocols runs it after each
        /// load, including one whose deserialization failed.
        /// </summary>
        public void CompileProtocols() {
            foreach (var h in HangingProtocols) {
                foreach(var w in h.Spaces) {
                    foreach(var l in w.Layouts) {
                        l.Compile();
                    }
                }
            }
        }

        /// <summary>
        /// Loads a series into a tile and then applies the layout's extras. Reconstruction must
        /// swap the series before LoadSeries, while fusion, presets and sync act on the items that
        /// the load creates.
        /// </summary>
        void SetContent(TileControl control, ImageSeriesModel series, int startIndex, HangingProtocolLayout layout)
        {
            if (layout.IsDicom && layout.Reconstruction != 0)
            {
                // The MPR source is the first image backed by a ViewerDatasetSource. If there is
                // none, or GetMPRSeries returns null, the original series and startIndex are kept.
                var source = series.Images.FirstOrDefault(t => t.ImageSource is ViewerDatasetSource);
                if (source != null)
                {
                    var result = MPRTool.GetMPRSeries(source.ImageSource as ViewerDicomImage, layout.Reconstruction, false);
                    if (result != null)
                    {
                        series = result;
                        // A reconstructed series opens at its own LastShownImage, not at the index
                        // the caller chose.
                        startIndex = series.LastShownImage;
                    }
                }
            }
            control.LoadSeries(series, startIndex, true, true, true);
            // Fusion acts only on the tile's first item. FusionMax is scaled by 100 and cast to
            // short, so 0.75 becomes 75.
            if(layout.IsDicom && layout.FusionLut != 0) {
                (AppManager.Instance.ToolManager.FusionTool.Tool as FusionTool).Apply(control.Items[0], layout.FusionLut, layout.FusionWeight, (short)(layout.FusionMax * 100));
            }
            if (layout.EnablePresets) {
                foreach (var ti in control.Items) {
                    layout.Preset.ApplyPreset(ti);
                }
            }
            control.IsChained = layout.IsSyncView;
            if (layout.UseCine) {
                AppManager.Instance.ToolManager.CineLoopTool.Play(control);
            }
        }

        /// <summary>
        /// Chooses the series and image for one tile. A negative Type means the tile stays empty.
        /// Types 1 to 4 map to report and document kinds, and any other value selects study images
        /// filtered by DICOM attributes.
        /// </summary>
        void setImageByProtocol(HangingProtocolLayout layout, TileControl control, IEnumerable<ImageSeriesModel> series) {
            if (layout.Type < 0 || series == null) {
                return;
            }
            var seriesType = layout.Type switch {
                1 => ImageSeriesType.StructReport,
                2 => ImageSeriesType.FinalReport,
                3 => ImageSeriesType.Pdf,
                4 => ImageSeriesType.Document,
                _ => ImageSeriesType.Study,
            };
            int imageNumber;
            // ImageNumber is text. Null or non-numeric text gives 0, and both 0 and 1 pick the
            // first candidate, because the test i >= imageNumber already holds at i = 1.
            if(!int.TryParse(layout.ImageNumber, out imageNumber)) {
                imageNumber = 0;
            }
            int i = 0;
            if (seriesType == ImageSeriesType.FinalReport || seriesType == ImageSeriesType.Document || seriesType == ImageSeriesType.StructReport || seriesType == ImageSeriesType.Pdf) {
                // -1 means the last image of the last series of this kind.
                if (imageNumber == -1) {
                    var lastImageSeries = series.LastOrDefault(s => s.SeriesType == seriesType);
                    if (lastImageSeries != null) {
                        SetContent(control, lastImageSeries, lastImageSeries.Images.Count - 1, layout);
                    }
                    return;
                }
                // For FinalReport and Document the counter i runs on across series, so numbering
                // is global. For StructReport and Pdf it restarts in each series.
                foreach (var s in series.Where(s => s.SeriesType == seriesType)) {
                    if (seriesType != ImageSeriesType.FinalReport && seriesType != ImageSeriesType.Document) {
                        i = 0;
                    }
                    // iTmp holds the images counted before this series, so i - 1 - iTmp is the
                    // index within it. With FinalReport series of 3 and 2 images and imageNumber
                    // 5, the second series gives iTmp = 3, stops at i = 5, and opens index 1.
                    int iTmp = i;
                    foreach (var image in s.Images) {
                        i++;
                        if(i >= imageNumber) {
                            // For Pdf and StructReport the offset is 0, so imageNumber 2 opens
                            // index 1 of the first series that has at least two images.
                            SetContent(control, s, i - 1 - (seriesType != ImageSeriesType.FinalReport && seriesType != ImageSeriesType.Document ? 0 : iTmp), layout);
                            return;
                        }
                    }
                }
            }
            else if (seriesType == ImageSeriesType.Study) {
                // Filters are upper-cased before matching, and a null or empty filter is skipped.
                // The study and series descriptions use CheckFilterItemInclude, and the other
                // fields use CheckFilterItem.
                var studyDescription = layout.StudyDescription == null ? null : layout.StudyDescription.ToUpper();
                var seriesDescription = layout.SeriesDescription == null ? null : layout.SeriesDescription.ToUpper();
                var Laterality = layout.Laterality == null ? null : layout.Laterality.ToUpper();
                var modality = layout.DicomModality == null ? null : layout.DicomModality.ToUpper();
                var viewPosition = layout.ViewPosition == null ? null : layout.ViewPosition.ToUpper();
                var viewname = layout.ViewName == null ? null : layout.ViewName.ToUpper();
                var stageName = layout.StageName == null ? null : layout.StageName.ToUpper();
                ImageSeriesModel lastStructuredSeries = null;
                // j is the 1-based position of the image among the series' dataset-backed images
                // and gives the start index j - 1. i counts matches across all study series and is
                // not reset per series, so imageNumber 3 opens the third matching image overall.
                int j = 0;
                i = 0;
                foreach(var s in series.Where(s => s.SeriesType == seriesType)) {
                    j = 0;
                    foreach (var source in s.Images.Where(t => t.ImageSource is ViewerDatasetSource).Select(t => t.ImageSource).Cast<ViewerDatasetSource>()) {
                        ++j;
                        try {
                            if ((String.IsNullOrEmpty(Laterality) || ToolbarViewModel.CheckFilterItem(Laterality, source.Info.Laterality)) &&
                                (String.IsNullOrEmpty(viewPosition) || ToolbarViewModel.CheckFilterItem(viewPosition, source.Info.ViewPosition)) &&
                                (String.IsNullOrEmpty(modality) || ToolbarViewModel.CheckFilterItem(modality, source.Info.Modality)) &&
                                (String.IsNullOrEmpty(studyDescription) || ToolbarViewModel.CheckFilterItemInclude(studyDescription, source.Info.StudyDescription)) &&
                                (String.IsNullOrEmpty(seriesDescription) || ToolbarViewModel.CheckFilterItemInclude(seriesDescription, source.Info.SeriesDescription)) &&
                                (String.IsNullOrEmpty(viewname) || ToolbarViewModel.CheckFilterItem(viewname, source.Info.ViewName)) &&
                                (String.IsNullOrEmpty(stageName) || ToolbarViewModel.CheckFilterItem(stageName, source.Info.StageName))
                                ) {
                                // A null FormulaExpression adds no condition. Otherwise the
                                // expression parser must accept the image's dataset source.
                                if (layout.FormulaExpression == null || AppManager.Instance.ExpressionParser.CheckResult(layout.FormulaExpression, source)) {
                                    i++;
                                    // With a negative imageNumber no image opens here. Only the
                                    // last series that had a match is remembered.
                                    if (imageNumber < 0) {
                                        lastStructuredSeries = s;
                                    }
                                    else if (i >= imageNumber) {
                                        SetContent(control, s, j - 1, layout);
                                        return;
                                    }
                                }
                            }
                        }
                        catch (Exception ex) {
                            AppManager.LogError(null, ex);
                        }
                    }
                }
                // Only a negative imageNumber sets lastStructuredSeries, so when a positive number
                // finds too few matches the tile stays empty.
                if(lastStructuredSeries != null) {
                    SetContent(control, lastStructuredSeries, lastStructuredSeries.Images.Count - 1, layout);
                }
            }
        }
        /// <summary>
        /// Used as ReadyAction for queued encounters. It fills every tile registered for the
        /// encounter, drops it from the pending list, and retries quadrant zoom, which starts only
        /// once that list is empty.
        /// </summary>
        void downloadChangeStatusProtocol(EncounterItemModel encounter) { // when encounter in download queue loaded - let protocol it
            foreach (var hpp in encounter.HangingProtocolParams) {
                setImageByProtocol(hpp.Layout, hpp.Control, encounter.Documents);
            }
            _protocolEncounters.Remove(encounter);
            TryStartQuadrantForProtocol();
        }

        /// <summary>
        /// Encounters whose downloads are still pending for the last apply. It is null before the
        /// first apply with a protocol and a current study.
        /// </summary>
        List<EncounterItemModel> _protocolEncounters;
        /// <summary>
        /// True only when quadrant zoom is checked, no download is pending, and the current
        /// protocol has a UseQuadrantZoom layout whose tile exists. The tile index is Cols * Row +
        /// Col, so row 1, column 2 in a 3-column grid is tile 5.
        /// </summary>
        bool CheckQuadrantForProtocol()
        {
            if (_protocolEncounters == null ||
                !AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked ||
                _protocolEncounters.Any())
            {
                return false;
            }

            var protocol = _currentProtocol;
            if (protocol != null)
            {
                int workareaIndex = 0;
                int workareaCount = AppManager.Instance.Workspaces.Count;
                foreach (var ws in protocol.WorkSpaces)
                {
                    // Protocol workspaces beyond the number of open workspaces are ignored.
                    if (workareaIndex >= workareaCount) break;

                    foreach (var l in ws.Layouts)
                    {
                        int tileIndex = AppManager.Instance.Workspaces[workareaIndex].TileScreen.Cols * l.Row + l.Col;
                        if (l.UseQuadrantZoom && AppManager.Instance.Workspaces[workareaIndex].TileScreen.Items.Count > tileIndex)
                        {
                            return true;
                        }
                    }
                    ++workareaIndex;
                }
            }

            return false;
        }

        /// <summary>
        /// The &amp;&amp; binds tighter than ||, so this returns false when downloads are pending
        /// or quadrant zoom is already checked. Otherwise it gathers the items of every
        /// quadrant-zoom tile that has images and hands them to Start.
        /// </summary>
        public bool TryStartQuadrantForProtocol()
        {
            if (_protocolEncounters != null && 
                _protocolEncounters.Any() ||
                AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked)
            {
                return false;
            }

            var protocol = _currentProtocol;
            if(protocol != null)
            {
                // Hackaround: Deselect image before we hand it over to QuadZoom
                AppManager.Instance.InitSelectedItem(AppManager.Instance.SelectedItem, false);

                var items = new List<TileItem>();
                int workareaIndex = 0;
                int workareaCount = AppManager.Instance.Workspaces.Count;
                foreach (var ws in protocol.WorkSpaces) {
                    if (workareaIndex >= workareaCount) break;

                    foreach (var l in ws.Layouts) {
                        int tileIndex = AppManager.Instance.Workspaces[workareaIndex].TileScreen.Cols * l.Row + l.Col;
                        if(l.UseQuadrantZoom && AppManager.Instance.Workspaces[workareaIndex].TileScreen.Items.Count > tileIndex && AppManager.Instance.Workspaces[workareaIndex].TileScreen.Items[tileIndex].Images.Any()) {
                            items.AddRange(AppManager.Instance.Workspaces[workareaIndex].TileScreen.Items[tileIndex].Items);
                        }
                    }
                    ++workareaIndex;
                }
                if(items.Any()) {
                    if (AppManager.Instance.ToolManager.QuadrantZoomTool.Start(items)) {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Relevant prior encounters with a procedure matching the protocol's modality and
        /// description, with the current encounter put first. StudyStep 0 is therefore the current
        /// study and StudyStep 1 the first matching prior.
        /// </summary>
        public List<EncounterItemModel> GetProtocolEncounters(HangingProtocol protocol) {
            List<EncounterItemModel> protocolEncounters = AppManager.Instance.MainViewerModel.Current.RelevantHistory.Where(t => t.Procedures != null && t.Procedures.Any(m => ToolbarViewModel.CheckFilterItem(protocol.Modality, m.Modality) && ToolbarViewModel.CheckFilterItemInclude(protocol.Description, m.Service))).ToList();
            protocolEncounters.Insert(0, AppManager.Instance.MainViewerModel.Current.Encounter);
            return protocolEncounters;
        }

        /// <summary>
        /// Returns true when the current study is among those queued for download.
        /// priorDelta shifts the prior studies shown and is clamped at 0; null resets the shift.
        /// </summary>
        public bool ApplyProtocol(HangingProtocol protocol, int? priorDelta) {
            // Set when the current study itself has to be downloaded.
            bool changed = false;
            if (_currentProtocol != null) {
                _currentProtocol.SelectKind = 0;
            }
            _currentProtocol = protocol;
            if(_currentProtocol != null) {
                _currentProtocol.SelectKind = 1;
            }
            // Example: a shift of 1 with delta -1 gives 0, and a shift of 0 with delta -1 gives
            // -1, which is clamped back to 0.
            if (priorDelta != null) {
                _priorShift += priorDelta.Value;
                if(_priorShift < 0) {
                    _priorShift = 0;
                }
            }
            else {
                _priorShift = 0;
            }
            // With a null protocol or no current study the tiles are left as they are. The
            // selection and shift are still updated and "Current" is still raised.
            if (protocol != null && AppManager.Instance.MainViewerModel.Current != null) {
                // The previous cursor is saved so the wait cursor can be replaced by it after the
                // tiles are set up.
                var cursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                List<EncounterItemModel> protocolEncounters = GetProtocolEncounters(_currentProtocol);
                int i = 0;
                // Studies still pending from the previous apply must not fill its tiles later.
                if (_protocolEncounters != null) {
                    foreach (var old in _protocolEncounters)
                        old.HangingProtocolParams = new List<HangingProtocolParam>();
                }
                _protocolEncounters = new List<EncounterItemModel>();

                // Workspace i takes protocol workspace i. Workspaces beyond the protocol's count
                // keep their grid and content.
                foreach (var ws in AppManager.Instance.Workspaces) {
                    if (protocol.WorkSpaces.Length > i) {
                        // The write lock covers resizing and clearing, so tile readers don't see
                        // the grid half rebuilt.
                        ws.TileScreen.TileLocker.EnterWriteLock();
                        ws.SetDimension(protocol.WorkSpaces[i].Cols, protocol.WorkSpaces[i].Rows);

                        foreach (var ti in ws.TileScreen.Items) {
                            // Each tile finds its layout by grid column and row. A tile without a
                            // layout is only cleared.
                            var layout = protocol.WorkSpaces[i].Layouts.FirstOrDefault(l => l.Col == Grid.GetColumn(ti) && l.Row == Grid.GetRow(ti));
                            ti.Clear(false, true, true);
                            if (layout != null) {
                                int studyStep = layout.StudyStep;
                                // The shift moves only prior layouts. StudyStep 0 stays on the
                                // current study, and StudyStep 1 with a shift of 2 uses encounter
                                // index 3.
                                if (_priorShift > 0 && layout.StudyStep > 0) {
                                    studyStep += _priorShift;
                                }
                                ti.InitGrid(layout.SeriesCols, layout.SeriesRows);
                                // A step past the end of the encounter list leaves the tile empty.
                                if (layout.Type >= 0 && studyStep < protocolEncounters.Count()) {
                                    var encounter = protocolEncounters[studyStep];
                                    // Each encounter is added once, and its parameter list is
                                    // reset only the first time it is seen, so several tiles
                                    // showing the same study collect in one list.
                                    if (!_protocolEncounters.Contains(encounter)) {
                                        encounter.HangingProtocolParams = new List<HangingProtocolParam>();
                                        _protocolEncounters.Add(encounter);
                                    }
                                    encounter.HangingProtocolParams.Add(new HangingProtocolParam { Layout = layout, Control = ti });
                                }
                            }
                        }
                        ws.TileScreen.TileLocker.ExitWriteLock();

                        ++i;
                    }
                }
                var queue = new List<DownloadInfoModel>();
                foreach (var e in _protocolEncounters) {
                    // An encounter that is not yet Ready, or has no documents, is queued and
                    // filled by downloadChangeStatusProtocol. The others are filled immediately.
                    if( e.DownloadInfo.State < DownloadState.Ready || e.Documents == null) { 
                        e.ReadyAction = downloadChangeStatusProtocol;
                        queue.Add(e.DownloadInfo);
                        changed = changed || e.Data.Id == AppManager.Instance.MainViewerModel.Current.EncounterId;
                    }
                    else {
                        foreach (var hpp in e.HangingProtocolParams) {
                            setImageByProtocol(hpp.Layout, hpp.Control, e.Documents);
                        }
                    }
                }
                // Afterwards the list holds only encounters still downloading, which
                // TryStartQuadrantForProtocol and the ReadyAction rely on.
                _protocolEncounters.RemoveAll(t => t.DownloadInfo.State >= DownloadState.Ready);
                if (queue.Any()) {
                    StudyProviderAsync.DownloadEncounters(queue.ToArray(), null);
                }
                // Unchecking quadrant zoom lets the following TryStartQuadrantForProtocol start it
                // again for the new tiles.
                AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;
                Mouse.OverrideCursor = cursor;
            }

            TryStartQuadrantForProtocol();

            OnPropertyChanged("Current");
            return changed;
        }
        /// <summary>
        /// Added to StudyStep of prior layouts only. It is never negative, and a null delta in
        /// ApplyProtocol resets it.
        /// </summary>
        int _priorShift = 0;
        /// <summary>
        /// Scrolls the quadrant-zoom preview first if that is active and the scroll succeeds.
        /// Otherwise it shifts to newer priors while the smallest shifted prior step is above 1. A
        /// step of 1 with a shift of 1 gives 2 and moves back, while a shift of 0 gives 1 and does
        /// nothing.
        /// </summary>
        public void PrevProtocolHistory() {
            if (CheckQuadrantForProtocol()) {
                if (AppManager.Instance.ToolManager.QuadrantZoomTool.ScrollPreview(false)) {
                    return;
                }
            }

            if (_currentProtocol != null) {
                if (_currentProtocol.Spaces.Any(t => t.Layouts.Any(l => l.StudyStep > 0))) {
                    if (_currentProtocol.WorkSpaces.SelectMany(t => t.Layouts).Where(l => l.StudyStep > 0).Min(l => l.StudyStep + _priorShift) > 1) {
                        ApplyProtocol(_currentProtocol, -1);
                    }
                }
            }
        }

        /// <summary>
        /// Shifts to older priors while one more encounter exists past the largest shifted step.
        /// Max step 2 with 4 encounters gives 3 &lt; 4 and applies, and the next call sees 3 + 1
        /// &lt; 4 as false.
        /// </summary>
        public void NextProtocolHistory() {
            if (CheckQuadrantForProtocol()) {
                if (AppManager.Instance.ToolManager.QuadrantZoomTool.ScrollPreview(true)) {
                    return;
                }
            }

            if (_currentProtocol != null) {
                if (_currentProtocol.Spaces.Any(t => t.Layouts.Any(l => l.StudyStep > 0))) {
                    int maxStep = _currentProtocol.WorkSpaces.SelectMany(t => t.Layouts).Where(l => l.StudyStep > 0).Max(l => l.StudyStep + _priorShift);
                    if(maxStep > 0) {
                        List<EncounterItemModel> encounters = GetProtocolEncounters(_currentProtocol);

                        if (maxStep + 1 < encounters.Count) {
                            ApplyProtocol(_currentProtocol, 1);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Steps back through the suited list and wraps around. If the current protocol is first,
        /// prev stays null and the last one is used, and if it is not in the list the loop ends
        /// with prev as the last item.
        /// </summary>
        public void PrevProtocol() {
            if (CheckQuadrantForProtocol()) {
                if (AppManager.Instance.ToolManager.QuadrantZoomTool.ScrollPreview(false)) {
                    return;
                }
            }

            if (HangingProtocolsSuited != null && HangingProtocolsSuited.Any()) {
                HangingProtocol prev = null;
                foreach (var p in HangingProtocolsSuited) {
                    if (p == _currentProtocol) {
                        break;
                    }
                    prev = p;
                }
                if (prev == null) {
                    prev = HangingProtocolsSuited.Last();
                }
                ApplyProtocol(prev, null);
                return;
            }
        }

        /// <summary>
        /// Steps forward and wraps around. If the current protocol is last or not in the list, next
        /// stays null and the first one is used.
        /// </summary>
        public void NextProtocol() {
            if (CheckQuadrantForProtocol()) {
                if (AppManager.Instance.ToolManager.QuadrantZoomTool.ScrollPreview(true)) {
                    return;
                }
            }

            if (HangingProtocolsSuited != null && HangingProtocolsSuited.Any()) {
                HangingProtocol next = null;
                bool isnext = false;
                foreach (var p in HangingProtocolsSuited) {
                    if (isnext) {
                        next = p;
                        break;
                    }
                    if (p == _currentProtocol) {
                        isnext = true;
                    }
                }
                if (next == null) {
                    next = HangingProtocolsSuited.First();
                }
                ApplyProtocol(next, null);
                return;
            }
        }

        /// <summary>
        /// Splits the protocols by fit to the current encounter and, unless updateListOnly is set,
        /// applies the first suited one. It returns ApplyProtocol's result, and false when there is
        /// no encounter or no procedures, in which case the lists are not rebuilt.
        /// </summary>
        public bool SetEncounterProtocol(bool updateListOnly = false) {
            var encounter = AppManager.Instance.MainViewerModel.Current;
            bool change = false;

            if(encounter != null && encounter.Encounter.Procedures.Any()) {
                HangingProtocolsSuited = new ObservableCollection<HangingProtocol>();
                HangingProtocolsNotSuited = new ObservableCollection<HangingProtocol>();
                bool allLocked = encounter.Encounter.Procedures.All(t=>t.IsLocked);

                foreach (var p in HangingProtocols) {
                    // HistoryParam 2 accepts any encounter, 1 needs relevant history, and 0 needs
                    // none.
                    if (p.HistoryParam == 2 || p.HistoryParam == (encounter.RelevantHistory.Any() ? 1 : 0)) { // 2 is any
                        if (!String.IsNullOrEmpty(p.Modality)) {
                            // A protocol needs a non-empty Modality and a matching procedure.
                            // Locked procedures count only when every procedure is locked.
                            if (encounter.Encounter.Procedures.FirstOrDefault(pr => (allLocked || !pr.IsLocked) && ToolbarViewModel.CheckFilterItem(p.Modality, pr.Modality) && ToolbarViewModel.CheckFilterItemInclude(p.Description, pr.Service)) != null) {
                                HangingProtocolsSuited.Add(p);
                                continue;
                            }
                        }
                    }
                    HangingProtocolsNotSuited.Add(p);
                }

                // The suited list keeps the order of HangingProtocols, so the first match is the
                // default choice.
                var protocol = HangingProtocolsSuited.FirstOrDefault();
                if (protocol == null) {
                    HangingProtocolsSuited = null;
                }
                OnPropertyChanged("HangingProtocolsSuited");
                OnPropertyChanged("HangingProtocolsNotSuited");
                if (!updateListOnly) {
                    if(protocol != null) {
                        change = ApplyProtocol(protocol, null);
                    }
                    else {
                        // With no suited protocol the encounter's split preferences are used
                        // instead.
                        SplitPreferencesConfigurator.SetEncounterPreferences();
                    }
                }
            }
            return change;
        }

        /// <summary>
        /// Returns false without applying when the suited list is null or empty or the index is
        /// past its end.
        /// </summary>
        public bool SetProtocol(int index) {
            if (HangingProtocolsSuited == null || !HangingProtocolsSuited.Any() || index >= HangingProtocolsSuited.Count()) {
                return false;
            }
            AppManager.Instance.ToolManager.HangingProtocolTool.ApplyProtocol(HangingProtocolsSuited[index], null);
            return true;
        }

        /// <summary>
        /// FileMode.Create replaces any existing file. Errors go to SaveSettingsError and return
        /// false.
        /// </summary>
        public bool SaveToolPresets() {
            XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<HangingProtocolPreset>));
            try {
                using (FileStream writer = new FileStream(Path.Combine(WorkareaConfigManager.UserConfigPath(true), PresetsFileName), FileMode.Create)) {
                    serializer.Serialize(writer, HangingProtocolPresets);
                }
                return true;
            }
            catch (Exception ex) {
                WorkareaConfigManager.SaveSettingsError(ex);
            }
            return false;
        }

        /// <summary>
        /// A successful load replaces the collection object and then notifies. A deserialization
        /// error is logged and rethrown, so callers see it.
        /// </summary>
        public void LoadToolPresets() {
            string fname = Path.Combine(WorkareaConfigManager.UserConfigPath(true), PresetsFileName);
            if (File.Exists(fname)) {
                XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<HangingProtocolPreset>));
                using (FileStream reader = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    try {
                        HangingProtocolPresets = (ObservableCollection<HangingProtocolPreset>)serializer.Deserialize(reader);
                        OnPropertyChanged("HangingProtocolPresets");
                    }
                    catch (Exception ex) {
                        AppManager.LogError("ToolPresets Xml deserialization exception", ex);
                        throw;
                    }
                }
            }
            else {
                // Without a saved file, ten empty presets are created, named Preset 0 to Preset 9
                // (in place of those of an earlier load).
                HangingProtocolPresets.Clear();
                for (int i = 0; i < 10; i++) {
                    HangingProtocolPresets.Add(new HangingProtocolPreset { Name = "Preset " + i });
                }
            }
        }

        /// <summary>
        /// Overwrites the protocols file. Errors are reported through SaveSettingsError and return
        /// false.
        /// </summary>
        public bool SaveHangingProtocols() {
            XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<HangingProtocol>));
            String file = Path.Combine(WorkareaConfigManager.UserConfigPath(true), ProtocolsFileName);
            try {
                using (FileStream writer = new FileStream(file, FileMode.Create)) {
                    serializer.Serialize(writer, HangingProtocols);
                };
                return true;
            }
            catch (Exception ex) {
                WorkareaConfigManager.SaveSettingsError(ex);
                return false;
            }
        }

        /// <summary>
        /// A missing file leaves the protocols unchanged. A deserialization error is logged without
        /// rethrowing and keeps the previous collection, and CheckSpaces runs on each loaded
        /// protocol before compilation.
        /// </summary>
        public void LoadHangingProtocols() {
            string fname = Path.Combine(WorkareaConfigManager.UserConfigPath(true), ProtocolsFileName);
            if (File.Exists(fname)) {
                XmlSerializer serializer = new XmlSerializer(typeof(ObservableCollection<HangingProtocol>));
                using (FileStream reader = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) {
                    try {
                        HangingProtocols = (ObservableCollection<HangingProtocol>)serializer.Deserialize(reader);
                        OnPropertyChanged("HangingProtocols");
                        foreach (var p in HangingProtocols) {
                            p.CheckSpaces();
                        }
                    }
                    catch(Exception ex) {
                        AppManager.LogError("Hanging Protocols Xml deserialization exception", ex);
                    }
                }
                CompileProtocols();
            }
        }

        /// <summary>
        /// The handler is copied to a local first, so a subscriber removed between the null check
        /// and the call can't cause a null invocation.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName= null) {
            var handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
    }
}
