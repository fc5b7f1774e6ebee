/*
 * Arranges viewer workspaces according to hanging protocols and stores those protocols and tool
 * presets. ApplyProtocol resizes each workspace grid and matches protocol layouts to tiles by grid
 * row and column. It groups those tiles by the encounter they draw from, which is the current
 * encounter or a matching history entry. Tiles are filled at once for encounters whose documents
 * are ready; the rest wait for a download whose ReadyAction callback fills them later.
 * _protocolEncounters tracks the pending encounters, and quadrant zoom starts only once it is
 * empty. SetEncounterProtocol builds the suited list that PrevProtocol, NextProtocol and
 * SetProtocol cycle through.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using DraneRia.DataAccess;
using DraneRia.Images;
using DraneRia.Layout.Controls;
using DraneRia.Layout.Elements;
using DraneRia.ViewModels;
using DraneRia.Forms;
using System.IO;
using System.Xml;
using System.Collections.ObjectModel;

namespace DraneRia.Layout.ToolManagment.Tools
{
    public class HangingProtocolTool : INotifyPropertyChanged
    {
        /// <summary>
        /// Last protocol passed to ApplyProtocol, even a null one; prev/next navigation and the
        /// quadrant checks compare against it.
        /// </summary>
        private HangingProtocol _currentProtocol;
        /// <summary>
        /// Encounters whose tiles still wait for a download. It stays null until the first
        /// ApplyProtocol, and downloadChangeStatusProtocol removes each entry as its download
        /// completes.
        /// </summary>
        private List<EncounterItemModel> _protocolEncounters;

        private const string PresetsFileName = "ToolPresets.cfg";
        private const string ProtocolsFileName = "HangingProtocol.cfg";

        public ObservableCollection<HangingProtocolPreset> HangingProtocolPresets { get; private set; }
        public ObservableCollection<HangingProtocol> HangingProtocols { get; private set; }
        /// <summary>
        /// Null until SetEncounterProtocol runs, and set back to null when no protocol suits the
        /// encounter, so readers must check for null as well as empty.
        /// </summary>
        public ObservableCollection<HangingProtocol> HangingProtocolsSuited { get; private set; }
        public ObservableCollection<HangingProtocol> HangingProtocolsNotSuited { get; private set; }

        /// <summary>
        /// Only the presets and protocols collections are created here; the suited and not-suited
        /// lists wait for SetEncounterProtocol.
        /// </summary>
        public HangingProtocolTool()
        {
            HangingProtocolPresets = new ObservableCollection<HangingProtocolPreset>();
            HangingProtocols = new ObservableCollection<HangingProtocol>();
        }

        /// <summary>
        /// Loads one series into a tile, then applies the layout's extras in a fixed order: an
        /// optional MPR reconstruction replaces the series, then fusion, presets, sync chaining and
        /// cine.
        /// </summary>
        private void SetContent(TileControl control, ImageSeriesModel series, int startIndex, HangingProtocolLayout layout)
        {
            if (layout.IsDicom && layout.Reconstruction != 0)
            {
                // The first image with a DICOM source is the basis for the reconstruction; if
                // there is none, or the MPR series comes back null, the original series and start
                // index are kept.
                ImageElement img = series.Images.FirstOrDefault(t => t.ImageSource is ViewerDicomSource);

                if (img != null)
                {
                    ImageSeriesModel s2 = MPRTool.GetMPRSeries(img.ImageSource as ViewerDicomFile, layout.Reconstruction, false);

                    if (s2 != null)
                    {
                        series = s2;
                        // A reconstructed series opens at its own last shown image rather than at
                        // the index chosen by setImageByProtocol.
                        startIndex = series.LastShownImage;
                    }
                }
            }

            // Fusion and presets below act on the tile's items as they are after this load, and
            // fusion touches only the first item.
            control.LoadSeries(series, startIndex, true, true, true);

            if (layout.IsDicom && layout.FusionLut != FixedLuts.None)
            {
                FusionTool it = AppManager.Instance.ToolManager.FusionTool.Tool as FusionTool;
                it.Apply(control.Items[0], layout.FusionLut, layout.FusionWeight, (short)(layout.FusionMax * 100f));
            }

            if (layout.EnablePresets)
            {
                foreach (TileItem titem in control.Items)
                {
                    layout.Preset.ApplyPreset(titem);
                }
            }

            control.IsChained = layout.IsSyncView;

            if (layout.UseCine)
                AppManager.Instance.ToolManager.CineLoopTool.Play(control);
        }

        /// <summary>
        /// Chooses which series and image go into one tile. Type 1 to 4 select Echo, Angio,
        /// Attachment and Preview; any other non-negative value selects Normal, and a negative type
        /// leaves the tile alone. ImageNumber is a 1-based position compared with a running match
        /// count, and the first position that reaches it wins.
        /// </summary>
        private void setImageByProtocol(HangingProtocolLayout layout, TileControl control, IEnumerable<ImageSeriesModel> series)
        {
            if (layout.Type < 0 || series == null)
                return;

            ImageSeriesType st;

            switch (layout.Type)
            {
                case 1: st = ImageSeriesType.Echo; break;
                case 2: st = ImageSeriesType.Angio; break;
                case 3: st = ImageSeriesType.Attachment; break;
                case 4: st = ImageSeriesType.Preview; break;
                default: st = ImageSeriesType.Normal; break;
            }

            int number;
            // A missing or non-numeric ImageNumber becomes 0; because the test is count >= number
            // after incrementing, 0 and 1 both pick the first image.
            if (!int.TryParse(layout.ImageNumber, out number))
                number = 0;

            int count = 0;

            if (st == ImageSeriesType.Angio || st == ImageSeriesType.Preview || st == ImageSeriesType.Echo || st == ImageSeriesType.Attachment)
            {
                // -1 takes the last series of this type and shows its last image.
                if (number == -1)
                {
                    ImageSeriesModel serie = series.LastOrDefault(s => s.SeriesType == st);

                    if (serie != null)
                        SetContent(control, serie, serie.Images.Count - 1, layout);

                    return;
                }

                foreach (ImageSeriesModel s in series.Where(s => s.SeriesType == st))
                {
                    // For Echo and Attachment the count restarts in each series, so the number is
                    // a position inside a series and the first series long enough wins. For Angio
                    // and Preview it runs across all series of the type.
                    if (st != ImageSeriesType.Angio && st != ImageSeriesType.Preview)
                        count = 0;

                    int oldc = count;

                    foreach (var im in s.Images)
                    {
                        count++;

                        if (count >= number)
                        {
                            // oldc turns the running Angio/Preview count back into an index within
                            // the current series. Example: series of 3 and 4 images and number 5
                            // give count 3 before the second series, so oldc is 3, count reaches 5
                            // on its second image, and the index is 5-1-3=1.
                            SetContent(control, s, count - 1 - (st != ImageSeriesType.Angio && st != ImageSeriesType.Preview ? 0 : oldc), layout);
                            return;
                        }
                    }
                }
            }
            else if (st == ImageSeriesType.Normal)
            {
                // Filters are upper-cased, and a null or empty filter matches every image.
                // Laterality, position and modality use CheckFilterItem, while the description
                // uses the Include variant.
                string descr = layout.SeriesDescription != null ? layout.SeriesDescription.ToUpper() : null;
                string view = layout.Laterality != null ? layout.Laterality.ToUpper() : null;
                string modality = layout.DicomModality != null ? layout.DicomModality.ToUpper() : null;
                string position = layout.ViewPosition != null ? layout.ViewPosition.ToUpper() : null;
                ImageSeriesModel save = null;

                // snumber is the 1-based position of a DICOM-source image within the current
                // series. count numbers the matching images across all Normal series.
                int snumber = 0;
                count = 0;

                foreach (ImageSeriesModel s in series.Where(s => s.SeriesType == st))
                {
                    snumber = 0;

                    foreach (ViewerDicomSource vs in s.Images.Where(t => t.ImageSource is ViewerDicomSource).Select(t => t.ImageSource))
                    {
                        snumber++;

                        // A failure while reading one image's info is logged, and the scan goes on
                        // with the next image.
                        try
                        {
                            if (string.IsNullOrEmpty(view) || ToolbarViewModel.CheckFilterItem(view, vs.Info.Laterality))
                            {
                                if (string.IsNullOrEmpty(position) || ToolbarViewModel.CheckFilterItem(position, vs.Info.ViewPosition))
                                {
                                    if (string.IsNullOrEmpty(modality) || ToolbarViewModel.CheckFilterItem(modality, vs.Info.Modality))
                                    {
                                        if (string.IsNullOrEmpty(descr) || ToolbarViewModel.CheckFilterItemInclude(descr, vs.Info.SeriesDescription))
                                        {
                                            count++;

                                            // Any negative number keeps scanning and remembers the
                                            // last series holding a match; that series is shown
                                            // from its last image, not from the matching one.
                                            if (number < 0)
                                            {
                                                save = s;
                                                continue;
                                            }

                                            if (count >= number)
                                            {
                                                SetContent(control, s, snumber - 1, layout);
                                                return;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            AppManager.LogError(null, ex);
                        }
                    }
                }

                // save is set only for a negative number; when fewer images match than requested,
                // the tile stays empty.
                if (save != null)
                {
                    SetContent(control, save, save.Images.Count - 1, layout);
                    return;
                }
            }
        }

        /// <summary>
        /// ReadyAction callback installed by ApplyProtocol. It fills every tile that waited on this
        /// encounter and drops the encounter from the pending list. It then retries quadrant zoom,
        /// which starts only once no encounter is pending.
        /// </summary>
        private void downloadChangeStatusProtocol(EncounterItemModel encounter)
        {
            foreach (HangingProtocolParam ll in encounter.HangingProtocolParams)
            {
                setImageByProtocol(ll.Layout, ll.Control, encounter.Documents);
            }

            _protocolEncounters.Remove(encounter);

            TryStartQuadrantForProtocol();
        }

        /// <summary>
        /// True only while quadrant zoom is already checked, nothing is pending, a protocol is
        /// current, and some layout flagged UseQuadrantZoom maps to an existing tile.
        /// </summary>
        private bool CheckQuadrantForProtocol()
        {
            if (_protocolEncounters == null || !AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked || _protocolEncounters.Any())
                return false;

            HangingProtocol hp = _currentProtocol;

            if (hp == null)
                return false;

            int idx = 0;

            foreach (var w in hp.WorkSpaces)
            {
                if (idx >= AppManager.Instance.Workspaces.Count)
                    break;

                foreach (var l in w.Layouts)
                {
                    // Tiles are numbered row-major: with 3 columns, row 1 column 2 is tile 3*1+2 =
                    // 5. Protocol workspaces beyond the open windows are skipped by the break
                    // above.
                    int num = AppManager.Instance.Workspaces[idx].TileScreen.Cols * l.Row + l.Col;

                    if (l.UseQuadrantZoom && AppManager.Instance.Workspaces[idx].TileScreen.Items.Count > num)
                    {
                        return true;
                    }
                }

                idx++;
            }

            return false;
        }

        /// <summary>
        /// Starts quadrant zoom for the current protocol only when nothing is pending, the tool is
        /// not already checked and a protocol is current. It collects the items of flagged tiles
        /// that hold images, and returns false when there are none or Start declines.
        /// </summary>
        public bool TryStartQuadrantForProtocol()
        {
            if ((_protocolEncounters != null && _protocolEncounters.Any()) ||
                AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked ||
                _currentProtocol == null)
                return false;

            AppManager.Instance.InitSelectedItem(AppManager.Instance.SelectedItem, false);

            List<TileItem> quadrant = new List<TileItem>();

            int idx = 0;
            int wcount = AppManager.Instance.Workspaces.Count;

            foreach (var w in _currentProtocol.WorkSpaces)
            {
                if (idx >= wcount)
                    break;

                foreach (var l in w.Layouts)
                {
                    int num = AppManager.Instance.Workspaces[idx].TileScreen.Cols * l.Row + l.Col;

                    if (l.UseQuadrantZoom &&
                        AppManager.Instance.Workspaces[idx].TileScreen.Items.Count > num &&
                        AppManager.Instance.Workspaces[idx].TileScreen.Items[num].Images.Any())
                    {
                        quadrant.AddRange(AppManager.Instance.Workspaces[idx].TileScreen.Items[num].Items);
                    }
                }

                idx++;
            }

            return quadrant.Any() && AppManager.Instance.ToolManager.QuadrantZoomTool.Start(quadrant);
        }

        /// <summary>
        /// Lays out every window for the protocol and returns true when the current encounter
        /// itself had to be queued for download. With a null protocol or no current encounter, it
        /// only records the protocol and raises "Current".
        /// </summary>
        public bool ApplyProtocol(HangingProtocol protocol)
        {
            bool downloadCurrent = false;

            if (protocol != null && AppManager.Instance.MainViewerModel.Current != null)
            {
                var oldCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;

                List<EncounterItemModel> encs = AppManager.Instance.MainViewerModel.Current.RelevantHistory.Where(t => t.Procedures != null &&
                    t.Procedures.Any(m => ToolbarViewModel.CheckFilterItem(protocol.Modality, m.Modality) &&
                    ToolbarViewModel.CheckFilterItemInclude(protocol.Description, m.Service))).ToList();

                // The current encounter goes first, so StudyStep 0 means the current study and 1
                // means the first matching history entry.
                encs.Insert(0, AppManager.Instance.MainViewerModel.Current.Encounter);

                int index = 0;

                // Encounters still pending from the previous protocol must not fill its tiles later.
                if (_protocolEncounters != null)
                {
                    foreach (EncounterItemModel old in _protocolEncounters)
                        old.HangingProtocolParams = new List<HangingProtocolParam>();
                }

                _protocolEncounters = new List<EncounterItemModel>();

                // Windows beyond the protocol's workspace count keep their layout. The write lock
                // is held while the grid is resized and tiles are cleared and assigned.
                foreach (WorkareaWindow wnd in AppManager.Instance.Workspaces)
                {
                    if (protocol.WorkSpaces.Length > index)
                    {
                        wnd.TileScreen.TileLocker.EnterWriteLock();
                        wnd.SetDimension(protocol.WorkSpaces[index].Cols, protocol.WorkSpaces[index].Rows);

                        foreach (TileControl ctrl in wnd.TileScreen.Items)
                        {
                            HangingProtocolLayout layout = protocol.WorkSpaces[index].Layouts.FirstOrDefault
                                (l => l.Col == System.Windows.Controls.Grid.GetColumn(ctrl) && l.Row == System.Windows.Controls.Grid.GetRow(ctrl));

                            // Every tile in a resized window is cleared, including tiles without a
                            // layout, which stay empty.
                            ctrl.Clear(false, true, true);

                            if (layout != null)
                            {
                                ctrl.InitGrid(layout.SeriesCols, layout.SeriesRows);

                                if (layout.Type >= 0)
                                {
                                    // A StudyStep beyond the available encounters leaves the tile
                                    // empty.
                                    if (layout.StudyStep < encs.Count)
                                    {
                                        EncounterItemModel melist = encs[layout.StudyStep];

                                        // The params list is reset only the first time an
                                        // encounter is seen, so one encounter gathers tiles from
                                        // all windows.
                                        if (!_protocolEncounters.Contains(melist))
                                        {
                                            melist.HangingProtocolParams = new List<HangingProtocolParam>();
                                            _protocolEncounters.Add(melist);
                                        }

                                        melist.HangingProtocolParams.Add(new HangingProtocolParam { Layout = layout, Control = ctrl });
                                    }
                                }
                            }
                        }

                        wnd.TileScreen.TileLocker.ExitWriteLock();
                        index++;
                    }
                }

                List<DownloadInfoModel> downloadList = new List<DownloadInfoModel>();

                foreach (EncounterItemModel eim in _protocolEncounters)
                {
                    // Encounters that are not ready, or have no documents yet, are queued with the
                    // callback; the others are filled now.
                    if (eim.DownloadInfo.State < EncounterDownloadState.Ready || eim.Documents == null)
                    {
                        eim.ReadyAction = downloadChangeStatusProtocol;
                        downloadList.Add(eim.DownloadInfo);
                        downloadCurrent = downloadCurrent || eim.Data.Id == AppManager.Instance.MainViewerModel.Current.EncounterId;
                    }
                    else
                    {
                        foreach (HangingProtocolParam ll in eim.HangingProtocolParams)
                        {
                            setImageByProtocol(ll.Layout, ll.Control, eim.Documents);
                        }
                    }
                }

                // Encounters already ready are dropped here, so the pending list holds only those
                // waiting on the download.
                _protocolEncounters.RemoveAll(t => t.DownloadInfo.State >= EncounterDownloadState.Ready);

                if (downloadList.Any())
                {
                    StudyProviderAsync.DownloadEncounters(downloadList.ToArray(), null);
                }

                // Unchecking quadrant zoom lets TryStartQuadrantForProtocol start it again for the
                // new layout.
                AppManager.Instance.ToolManager.QuadrantZoomTool.IsChecked = false;

                TryStartQuadrantForProtocol();

                Mouse.OverrideCursor = oldCursor;
            }

            _currentProtocol = protocol;
            OnPropertyChanged("Current");
            return downloadCurrent;
        }

        /// <summary>
        /// While quadrant zoom runs for this protocol, a successful preview scroll replaces
        /// protocol switching. Otherwise it takes the suited protocol before the current one. If
        /// the current one is first or missing, prev stays null or ends as the last item, so the
        /// choice wraps: [A,B,C] with A current yields C.
        /// </summary>
        public void PrevProtocol()
        {
            if (CheckQuadrantForProtocol() && AppManager.Instance.ToolManager.QuadrantZoomTool.ScrollPreview(false))
                return;

            if (HangingProtocolsSuited != null && HangingProtocolsSuited.Any())
            {
                HangingProtocol prev = null;

                foreach (HangingProtocol hp in HangingProtocolsSuited)
                {
                    if (hp == _currentProtocol)
                        break;

                    prev = hp;
                }

                ApplyProtocol(prev ?? HangingProtocolsSuited.Last());
            }
        }

        /// <summary>
        /// Mirrors PrevProtocol: it takes the protocol after the current one, and falls back to the
        /// first when the current one is last or not in the list.
        /// </summary>
        public void NextProtocol()
        {
            if (CheckQuadrantForProtocol() && AppManager.Instance.ToolManager.QuadrantZoomTool.ScrollPreview(true))
                return;

            if (HangingProtocolsSuited != null && HangingProtocolsSuited.Any())
            {
                HangingProtocol next = null;
                bool found = false;

                foreach (HangingProtocol hp in HangingProtocolsSuited)
                {
                    if (found)
                    {
                        next = hp;
                        break;
                    }

                    if (hp == _currentProtocol)
                        found = true;
                }

                ApplyProtocol(next ?? HangingProtocolsSuited.First());
            }
        }

        /// <summary>
        /// Rebuilds the suited and not-suited lists for the current encounter. Unless
        /// updateListOnly is set, it applies the first suited protocol and returns ApplyProtocol's
        /// result, or falls back to split preferences when none suits.
        /// </summary>
        public bool SetEncounterProtocol(bool updateListOnly = false)
        {
            EncounterModel enc = AppManager.Instance.MainViewerModel.Current;
            bool changed = false;

            if (enc != null && enc.Encounter.Procedures.Any())
            {
                HangingProtocolsSuited = new ObservableCollection<HangingProtocol>();
                HangingProtocolsNotSuited = new ObservableCollection<HangingProtocol>();
                bool allLocked = enc.Encounter.Procedures.All(t => t.IsLocked);

                foreach (var item in HangingProtocols)
                {
                    bool suit = false;

                    // HistoryParam 2 accepts any encounter, 1 needs relevant history and 0 needs
                    // none.
                    if (item.HistoryParam == 2 || item.HistoryParam == (enc.RelevantHistory.Any() ? 1 : 0))
                    {
                        if (!string.IsNullOrEmpty(item.Modality))
                        {
                            // A protocol with an empty Modality never suits. Locked procedures
                            // count only when every procedure is locked.
                            var pr = enc.Encounter.Procedures.FirstOrDefault(p => (allLocked || !p.IsLocked) &&
                                ToolbarViewModel.CheckFilterItem(item.Modality, p.Modality) &&
                                ToolbarViewModel.CheckFilterItemInclude(item.Description, p.Service));

                            suit = pr != null;
                        }
                    }

                    if (suit)
                        HangingProtocolsSuited.Add(item);
                    else
                        HangingProtocolsNotSuited.Add(item);
                }

                HangingProtocol hp = HangingProtocolsSuited.FirstOrDefault();

                if (hp == null)
                    HangingProtocolsSuited = null;

                OnPropertyChanged("HangingProtocolsSuited");
                OnPropertyChanged("HangingProtocolsNotSuited");

                if (!updateListOnly)
                {
                    if (hp != null)
                        changed = ApplyProtocol(hp);
                    else
                        SplitPreferencesConfigurator.SetEncounterPreferences();
                }
            }

            return changed;
        }

        /// <summary>
        /// Applies the suited protocol at index and returns true; it returns false when the list is
        /// null, empty, or index is at or past its end.
        /// </summary>
        public bool SetProtocol(int index)
        {
            if (HangingProtocolsSuited == null || !HangingProtocolsSuited.Any() || index >= HangingProtocolsSuited.Count())
                return false;

            AppManager.Instance.ToolManager.HangingProtocolTool.ApplyProtocol(HangingProtocolsSuited[index]);
            return true;
        }

        /// <summary>
        /// Overwrites the presets file in the user config folder; a failure is passed to
        /// SaveSettingsError and returns false.
        /// </summary>
        public bool SaveToolPresets()
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(ObservableCollection<HangingProtocolPreset>));

            try
            {
                using (var fs = new FileStream(Path.Combine(WorkareaConfigManager.UserConfigPath(true), PresetsFileName), FileMode.Create))
                {
                    mySerializer.Serialize(fs, HangingProtocolPresets);
                }
                return true;
            }
            catch (Exception ex)
            {
                WorkareaConfigManager.SaveSettingsError(ex);
                return false;
            }
        }

        /// <summary>
        /// An existing file replaces the collection without raising PropertyChanged, and a read
        /// error is logged and rethrown. With no file, ten presets named "Preset 0" to "Preset 9"
        /// are appended to the current collection.
        /// </summary>
        public void LoadToolPresets()
        {
            string fname = Path.Combine(WorkareaConfigManager.UserConfigPath(true), PresetsFileName);

            if (File.Exists(fname))
            {
                XmlSerializer x = new XmlSerializer(typeof(ObservableCollection<HangingProtocolPreset>));

                using (FileStream reader = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    try
                    {
                        HangingProtocolPresets = (ObservableCollection<HangingProtocolPreset>)x.Deserialize(reader);
                        return;
                    }
                    catch (Exception ex)
                    {
                        AppManager.LogError("ToolPresets Xml deserialization exception", ex);
                        throw;
                    }
                }
            }

            for (int i = 0; i < 10; i++)
            {
                HangingProtocolPresets.Add(new HangingProtocolPreset { Name = "Preset " + i.ToString() });
            }
        }

        /// <summary>
        /// Overwrites the protocols file; a failure is logged, passed to SaveSettingsError and
        /// returns false.
        /// </summary>
        public bool SaveHangingProtocols()
        {
            XmlSerializer mySerializer = new XmlSerializer(typeof(ObservableCollection<HangingProtocol>));
            string fname = Path.Combine(WorkareaConfigManager.UserConfigPath(true), ProtocolsFileName);

            try
            {
                using (var fs = new FileStream(fname, FileMode.Create))
                {
                    mySerializer.Serialize(fs, HangingProtocols);
                }
                return true;
            }
            catch (Exception ex)
            {
                AppManager.LogError("Hanging Protocols Xml serialization", ex);
                WorkareaConfigManager.SaveSettingsError(ex);
                return false;
            }
        }

        /// <summary>
        /// A missing file or a read error leaves the current collection as it is; errors are
        /// logged, not rethrown. After a successful read, CheckSpaces runs on every protocol.
        /// </summary>
        public void LoadHangingProtocols()
        {
            string fname = Path.Combine(WorkareaConfigManager.UserConfigPath(true), ProtocolsFileName);

            if (File.Exists(fname))
            {
                XmlSerializer x = new XmlSerializer(typeof(ObservableCollection<HangingProtocol>));

                using (FileStream reader = new FileStream(fname, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    try
                    {
                        HangingProtocols = (ObservableCollection<HangingProtocol>)x.Deserialize(reader);

                        foreach (HangingProtocol hp in HangingProtocols)
                        {
                            hp.CheckSpaces();
                        }

                        return;
                    }
                    catch (Exception ex)
                    {
                        AppManager.LogError("Hanging Protocols Xml deserialization exception", ex);
                        return;
                    }
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            // The handler is copied first so an unsubscribe between the null check and the call
            // cannot make it null.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler.Invoke(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
