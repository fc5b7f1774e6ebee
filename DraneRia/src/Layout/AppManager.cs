/*
 * Acts as the application-wide coordinator of a multi-monitor image-reading client, held as one
 * shared instance set up by CreateInstance. Init builds the view models and tools, loads the
 * user's settings, makes one workarea window per counted screen and creates the report, notes,
 * addendum, peer, follow-up and worklist windows once. After that, opening an encounter
 * (SetCurrentEncounter), finishing it (FinishCurrentEncounter then TryFreeCurrentEncounter) and
 * moving to the next one all pass through here. These paths share the current encounter held by
 * MainViewerModel, the selected tile, a dialog counter that decides whether tool windows stay on
 * top, and a few flags that stop prompts from repeating. Shutdown and PrepareRelogin undo Init:
 * they save the configuration, stop background work and close the windows.
 */
using Newtonsoft.Json;
using NLog;
using Zalvovel.Theme.Controls;
using DraneRia.DataAccess;
using DraneRia.PluginInterface;
using PluginInterface;
using DraneRia.Forms;
using DraneRia.Images;
using DraneRia.Utils;
using DraneRia.ViewModels;
using DraneRia.Layout.Elements;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace DraneRia.Layout {
    /// <summary>
    /// Every caller reaches the one instance through Instance, so nothing here works until
    /// CreateInstance and then Init have run.
    /// </summary>
    public class AppManager {
        /// <summary>
        /// Stays null until CreateInstance runs, and is set back to null by PrepareRelogin so that
        /// the next CreateInstance builds a fresh object.
        /// </summary>
        private static AppManager _instance;
        /// <summary>
        /// The helper windows whose z-order SetToolWindows changes together. The worklist window is
        /// not among them.
        /// </summary>
        private readonly List<ZalvovelWindow> _topWindows = new List<ZalvovelWindow>();

        public static string AssemblyResourceName;

        /// <summary>
        /// Reuses an instance that already exists, but on every call it resets the shutdown and
        /// initialized flags, so a second call leaves the manager waiting for Init again.
        /// </summary>
        public static void CreateInstance() {
            if (_instance == null) {
                _instance = new AppManager();
            }

            AssemblyResourceName = "pack://application:,,,/" + Assembly.GetExecutingAssembly().GetName().Name + ";";

            _instance.IsShutdowning = false;
            _instance.IsInitialized = false;
        }

        public static AppManager Instance {
            get { return _instance; }
        }

        /// <summary>
        /// Static, so the selection belongs to the type and outlives one instance; PrepareRelogin
        /// does not clear it.
        /// </summary>
        private static TileItem _selectedTile;

        /// <summary>
        /// Only the workspace list and the preload processor are made here. Everything else waits
        /// for Init, which is why properties such as ToolbarViewModel are null until then.
        /// </summary>
        public AppManager() {
            Workspaces = new List<WorkareaWindow>();
            _backgroundProcessor = new BackgroundProcessor();
        }

        /// <summary>
        /// Worspaces count (multimonitors)
        /// </summary>
        public int ScreenCount {
            // Uses the ScreenLimit option when it is between 1 and the number of attached screens;
            // otherwise every screen counts. With 3 screens: a limit of 0 gives 3, a limit of 2
            // gives 2, and a limit of 5 gives 3.
            get { return ToolbarViewModel.ScreenLimit <= 0 || ToolbarViewModel.ScreenLimit > System.Windows.Forms.Screen.AllScreens.Length ? System.Windows.Forms.Screen.AllScreens.Length : ToolbarViewModel.ScreenLimit; }
        }

        public TileItem SelectedItem {
            get { return _selectedTile; }
        }

        /// <summary>
        /// Make tile selected
        /// </summary>
        /// <remarks>
        /// Before load or clear series new SelectedItem should be null
        /// </remarks>
        public void InitSelectedItem(TileItem newItem, bool checkSame) {
            // When checkSame is true and the same tile is passed again, the whole change is
            // skipped. The sync check at the end still runs either way.
            if (!checkSame || _selectedTile != newItem) {
                TileControl control = null;
                if (_selectedTile != null) {
                    _selectedTile.Selected = false;
                    // Keeps the old tile's container so the code can tell whether the new tile
                    // sits in another container.
                    control = _selectedTile.TileControl;
                }

                _selectedTile = newItem;

                if (_selectedTile != null) {
                    _selectedTile.Selected = true;
                    ToolManager.CheckTextActiveTool();
                    ToolbarViewModel.CurrentTileChanged(_selectedTile);

                    // The default tools are reset only when the selection moves to another
                    // container, or when checkSame is false. Moving between tiles of one container
                    // keeps the active tools.
                    if (!checkSame || control != _selectedTile.TileControl) {
                        ToolbarViewModel.CheckDefaultTools(ResetToolKind.NewView);
                    }
                }
            }

            // This runs even when the selection did not change, so re-selecting the current tile
            // still refreshes its sync state.
            if (_selectedTile != null && _selectedTile.Image != null) {
                ToolbarViewModel.CheckSync(_selectedTile);
            }
        }

        /// <summary>
        /// Add all series to preload queue
        /// </summary>
        public void SourcesPrepare(TileControl control) {
            // Queues the container's series for preloading from its start index, sized to the
            // number of visible tiles. A container with no series adds nothing.
            if (control.Series != null) {
                _backgroundProcessor.AddSeries(control.Series, control.StartImageIndex, control.Items.Count);
            }
        }

        public List<WorkareaWindow> Workspaces { get; private set; }

        public WorkareaWindow LastActiveWorkspace {
            // Falls back to the first workspace until a workspace has been marked active, and
            // gives null only when there are no workspaces.
            get { return _lastActiveWorkspace ?? Workspaces.FirstOrDefault(); }
            set { _lastActiveWorkspace = value; }
        }

        /// <summary>
        /// Update measures visibility in frames of one dicom file
        /// </summary>
        /// <param name="dicom">Optimization: if != null - update only tiles with this file</param>
        public void AnnotationsVisibleUpdate(ViewerImageSource dicom) {
            foreach (var workspace in Workspaces) {
                foreach (var control in workspace.TileScreen.Items) {
                    if (control.Series != null) {
                        bool wasDicom = false;
                        foreach (var tile in control.Items) {
                            // With a source given, only tiles showing that exact source redraw
                            // their tools layer. With null, every tile showing any
                            // ViewerDicomSource redraws.
                            if (tile.Image != null && (dicom != null && tile.Image.ImageSource == dicom || dicom == null && tile.Image.ImageSource is ViewerDicomSource)) {
                                tile.Draw(TileHostLayer.Tools);
                            }

                            // Checked apart from the redraw match above: a container holding any
                            // DICOM image gets its scroll bar repainted, even if none of its tiles
                            // were redrawn.
                            if (tile.Image != null && tile.Image.ImageSource is ViewerDicomSource) {
                                wasDicom = true;
                            }
                        }

                        if (wasDicom) {
                            control.ImageScroll.InvalidateVisual();
                        }
                    }
                }
            }
        }

        public TypingReport TypingWindow { get; private set; }

        public EncounterNotesWindow EncounterNotesWindow { get; private set; }

        public AddendumWindow AddendumWindow { get; private set; }

        public PeerReviewWindow PeerWindow { get; private set; }

        public WorkListWindow WorklistWindow { get; private set; }

        public FollowUpRequest FollowUpWindow { get; private set; }

        public MainViewerModel MainViewerModel { get; private set; }

        public AudioViewModel AudioViewModel { get; private set; }

        public ToolbarViewModel ToolbarViewModel { get; private set; }

        public ToolManager ToolManager { get; private set; }

        public ShortCutConfig ShortCutConfig { get; private set; }

        public OverlayConfig OverlayConfig { get; private set; }

        public CultureInfo Culture { get; private set; }

        public bool IsInitialized { get; private set; }

        public bool IsShutdowning { get; set; }

        /// <summary>
        /// Counts dialogs now open, as reported by SetToolWindows(top, true). While it is above
        /// zero the tool windows are not made topmost again.
        /// </summary>
        private int _hasDialog;
        private BackgroundProcessor _backgroundProcessor;
        /// <summary>
        /// Set once exit or relogin has been confirmed, so a later CanExit call skips the
        /// unsaved-dictation prompt.
        /// </summary>
        private bool _wasCheckExit;
        /// <summary>
        /// True while SetCurrentEncounter is asking whether to restore a saved dictation or report,
        /// which stops CheckTypingAutoOpen from opening a report window in that time.
        /// </summary>
        private bool _restoreReport;
        private WorkareaWindow _lastActiveWorkspace;
        private ExpressionParser _parser;

        /// <summary>
        /// Asks NLog for the class logger on every access rather than keeping one in a field.
        /// </summary>
        private static Logger _logger {
            get { return LogManager.GetCurrentClassLogger(); }
        }

        public static void LogInfo(string message) {
            _logger.Info(message);
        }

        public static void LogError(string title, Exception error) {
            // An empty or null title logs only the exception. Otherwise the title is followed by a
            // line break before the exception text.
            _logger.Error(string.IsNullOrEmpty(title) ? null : title + Environment.NewLine, error);
        }

        public static void LogError(string message) {
            _logger.Error(message);
        }

        /// <summary>
        /// AppManager init
        /// </summary>
        public void Init() {
            // The default settings files must exist before any config object below reads them.
            WorkareaConfigManager.CheckDefaultSettings();
            AudioViewModel = new AudioViewModel();
            ShortCutConfig = new ShortCutConfig();
            OverlayConfig = new OverlayConfig();
            ToolManager = new ToolManager();
            ToolbarViewModel = new ToolbarViewModel();
            MainViewerModel = new MainViewerModel();

            // Must come after the view models and tools are built, because LoadSettings fills
            // their settings, and before the loop below, because ScreenCount reads ScreenLimit.
            LoadSettings();
            // Plug-in notifications about reports opening and closing are handled from here on;
            // Shutdown removes this handler.
            PluginInstance.EventHandler += PluginEvent;

            for (int index = 0; index < ScreenCount; index++) {
                WorkareaWindow workarea = new WorkareaWindow();
                // Each workarea is given its screen index so it can place itself on that monitor.
                workarea.Initialize(index);
                Workspaces.Add(workarea);
            }

            // Selects the first tile of the first container of the first workspace, so at least
            // one workspace with one tile must exist by now. checkSame is false, so the default
            // tools are reset.
            InitSelectedItem(Workspaces[0].TileScreen.Items[0].Items[0], false);
            // The reference line and sync view toggles come back as they were saved.
            ToolManager.ReferenceLineTool.IsChecked = WorkareaConfigManager.ReadBoolParam("RefLines", false);
            ToolManager.SyncViewTool.IsChecked = WorkareaConfigManager.ReadBoolParam("SynchroView", false);
            // Worklist loading starts before the worklist window is built.
            StudyProviderAsync.StartWorkList();
            WorklistWindow = new WorkListWindow();
            FollowUpWindow = new FollowUpRequest();
            TypingWindow = new TypingReport();
            PeerWindow = new PeerReviewWindow();
            EncounterNotesWindow = new EncounterNotesWindow();
            AddendumWindow = new AddendumWindow();
            // The five helper windows are registered so SetToolWindows can raise or lower them as
            // a group.
            _topWindows.Add(TypingWindow);
            _topWindows.Add(PeerWindow);
            _topWindows.Add(EncounterNotesWindow);
            _topWindows.Add(AddendumWindow);
            _topWindows.Add(FollowUpWindow);

            // Starts the active workspace at the first one, which the LastActiveWorkspace getter
            // would also fall back to.
            LastActiveWorkspace = Workspaces.FirstOrDefault();
            // A fixed US English culture is kept for formatting, whatever the system culture is.
            Culture = CultureInfo.GetCultureInfo("en-US");
            IsInitialized = true;
        }

        /// <summary>
        /// Reads the user's settings files: at start, and again once Load Default or Import has
        /// copied them.
        /// </summary>
        public void LoadSettings() {
            // The workspace layout config is read first, since later loaders and the workspace
            // windows depend on it.
            WorkareaConfigManager.LoadConfig();
            SplitPreferencesConfigurator.Load();
            // The user's overlay, tool, protocol, preset and grouping files, before any tile draws.
            OverlayConfig.Load();
            ToolManager.LoadToolSettings();
            ToolManager.HangingProtocolTool.LoadHangingProtocols();
            ToolManager.HangingProtocolTool.LoadToolPresets();
            ToolManager.ImageGroupingTool.LoadRules();
            // The options (ScreenLimit among them) before the workspaces are counted and made.
            ToolbarViewModel.LoadSettings();
        }

        /// <summary>
        /// Set Topmost for some windows
        /// </summary>
        /// <param name="isDialog">Calling from active dialog window</param>
        public void SetToolWindows(bool top, bool isDialog = true) {
            // When a window that is not a dialog asks to go back on top while a dialog is still
            // counted as open, the request is ignored so the dialog stays in front.
            if (_hasDialog > 0 && top && !isDialog) {
                return;
            }

            if (isDialog) {
                // The counter goes up when a dialog lowers the tool windows (top false) and down
                // when it raises them again (top true). Calls must therefore come in pairs, as
                // ShowQAReview does around ShowDialog.
                _hasDialog += top ? -1 : 1;
            }

            foreach (var toolWindow in _topWindows) {
                // The report window joins the z-order change only when the ReportStayTop option is
                // on. The other helper windows always join.
                if (ToolbarViewModel.ReportStayTop || toolWindow != TypingWindow) {
                    // The insert-after value is -1 only when no dialog is counted and top is true;
                    // otherwise it is -2. The flags leave each window's size, position and
                    // activation as they are.
                    Win32.SetWindowPos(toolWindow.Handle, (IntPtr)(_hasDialog == 0 && top ? -1 : -2), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
                }
            }
        }

        /// <summary>
        /// Open worklist with some search and open if structure
        /// </summary>
        /// <example>Application.exe "-accession"="8829To51"</example>
        public void ProcessCommands(NameValueCollection commandParams, bool notifyPlugins = true) {
            // A null collection does nothing. Keys run in their AllKeys order, keys with empty
            // values are skipped, and unknown keys are ignored.
            if (commandParams == null) {
                return;
            }

            foreach (string key in commandParams.AllKeys) {
                if (string.IsNullOrEmpty(commandParams[key])) {
                    continue;
                }

                switch (key) {
                    case "-accession":
                    case "-patient":
                        ShowWorkList(null);
                        // Earlier search criteria are cleared, so the search matches only the
                        // value given on the command line.
                        MainViewerModel.SearchList.SearchParameters.Clear();
                        switch (key) {
                            case "-accession":
                                MainViewerModel.SearchList.AccessionNumber = commandParams[key];
                                break;

                            case "-patient":
                                // The patient value is passed as the first part of the person
                                // search string.
                                MainViewerModel.SearchList.UpdatePersonString(0, commandParams[key]);
                                break;
                        }

                        // An empty result string means the search succeeded. Any other string is
                        // shown to the user as an error.
                        MainViewerModel.SearchList.Search(true, delegate(string result) {
                            if (string.IsNullOrEmpty(result)) {
                                // An encounter opens only when the search finds exactly one item.
                                // Zero or several matches just leave the list on screen.
                                RadiologyItemModel encounter = MainViewerModel.SearchList.List.Count == 1 ? MainViewerModel.SearchList.List.FirstOrDefault() as RadiologyItemModel : null;
                                // Opening goes through the usual unsaved-work checks. If the user
                                // declines, the found encounter is not opened.
                                if (encounter != null && IsSelectNextEncounterAvalable()) {
                                    WorklistWindow.SetEncounter(encounter, notifyPlugins);
                                }
                            } else {
                                MessageDialogs.Show(((App)Application.Current).ActiveWindow, result, "Search worklist", MessageBoxButton.OK, MessageBoxImage.Hand, null);
                            }
                        });

                        // After the search has started: the tab's first-visit search then finds
                        // the list refreshing and leaves this one (and its callback) to run.
                        WorklistWindow.MainTabControl.SelectedItem = WorklistWindow.SearchTab;
                        break;

                    case "-shared":
                        ShowWorkList(null);
                        // The work tab is shown even when the value is not a number; a value that
                        // does not parse changes nothing else.
                        WorklistWindow.MainTabControl.SelectedItem = WorklistWindow.WorkTab;
                        int sharedId;
                        if (int.TryParse(commandParams[key], out sharedId)) {
                            // An id of 0 selects the user's own worklist group with Id 0; any
                            // other id selects the shared group with that Id. When no group
                            // matches, the current list is kept.
                            WorkSubList list = MainViewerModel.WorkList.ListGroups.FirstOrDefault(t => t.Kind == (sharedId == 0 ? SubListKind.MyWorklist : SubListKind.Shared) && t.Id == sharedId);
                            if (list != null) {
                                MainViewerModel.WorkList.CurrentList = list;
                            }
                        }

                        break;
                }
            }
        }

        /// <summary>
        /// The plug-ins' events (the reporting program opened or closed a report), on the UI thread.
        /// OpenReport opens the encounter of its accessions, searched as -accession searches; CloseEncounter
        /// clears the open encounter when the closed report is its own. Neither is told back to the
        /// plug-ins, and the encounter already open is not opened again. Other kinds are not handled.
        /// </summary>
        private void PluginEvent(PluginAction action, KeyValuePair<string, object>[] parameters, ref bool handled) {
            // A ref parameter cannot be used inside the lambda below, so the outcome is gathered
            // in this local and copied back at the end.
            bool result = handled;
            // An error is logged here: one thrown into the bus would leave it locked for good.
            try {
                // Invoke runs the lambda synchronously on the UI thread, so result holds its final
                // value before it is written back to handled.
                Application.Current.Dispatcher.Invoke(() => {
                    // The "accessions" value is split on commas with empty parts dropped: "A1,,A2"
                    // gives two numbers. A missing value or a value that is not a string gives an
                    // empty array, and then isCurrent is false.
                    string[] accessions = (parameters?.FirstOrDefault(t => t.Key == "accessions").Value as string ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // Counts as current when any procedure of the open encounter carries one of
                    // the given accession numbers.
                    bool isCurrent = MainViewerModel.Current != null && MainViewerModel.Current.Encounter.Procedures.Any(t => accessions.Contains(t.Data.AccessionNumber));
                    switch (action) {
                        case PluginAction.OpenReport:
                            if (!isCurrent && accessions.Length > 0) {
                                // Only the first accession is searched. false stops the opened
                                // encounter from being announced back to the plug-ins.
                                ProcessCommands(new NameValueCollection { { "-accession", accessions[0] } }, false);
                            }

                            break;

                        case PluginAction.CloseEncounter:
                            if (isCurrent) {
                                SetCurrentEncounter(null, false);
                            }

                            break;

                        default:
                            // Any action other than these two reports the event as not handled.
                            result = false;
                            break;
                    }
                });
            } catch (Exception ex) {
                LogError("Plug-in event " + action, ex);
                result = false;
            }

            handled = result;
        }

        public bool CanExit() {
            // On the first call the user may be asked to discard unsaved audio or reports;
            // refusing stops the exit. Later calls skip the question because of _wasCheckExit.
            if (!_wasCheckExit && !IsSelectNextEncounterAvalable()) {
                return false;
            }

            AudioViewModel.Reset();
            // Set before any window is closed, so a second call (for example after Cancel below)
            // goes straight to the release question.
            _wasCheckExit = true;
            WorklistWindow.Close();
            if (TypingWindow != null) {
                TypingWindow.Discard(true);
            }

            if (PeerWindow != null) {
                PeerWindow.Hide();
            }

            if (EncounterNotesWindow != null) {
                EncounterNotesWindow.Hide();
            }

            if (AddendumWindow != null) {
                AddendumWindow.Hide();
            }

            // The release question appears only for studies taken from the shared list and not
            // parked. Cancel stops the exit, No exits without releasing them, and Yes releases
            // them first.
            if (MainViewerModel.WorkList.List.Any(t => (t as RadiologyItemModel).IsSharedTaken && !(t as RadiologyItemModel).Data.Encounter.IsParked)) {
                MessageBoxResult result = MessageDialogs.Show(((App)Application.Current).ActiveWindow, "Do you want to release all studies back to shared worklist?", "Confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, null);
                if (result == MessageBoxResult.Cancel) {
                    return false;
                }

                if (result == MessageBoxResult.Yes) {
                    try {
                        // The Ids of every matching encounter are sent in one call with true, the
                        // same condition that was used to decide whether to ask.
                        StudyProviderAsync.DataAccess.SetEncounterUserWorklist(MainViewerModel.WorkList.List.Where(t => (t as RadiologyItemModel).IsSharedTaken && !(t as RadiologyItemModel).Data.Encounter.IsParked).Select(t => (t as RadiologyItemModel).Data.Encounter.Id).ToArray(), true);
                    } catch (Exception ex) {
                        _logger.Error("Return to shared after close", ex);
                        MessageDialogs.Show(((App)Application.Current).ActiveWindow, "Operation Error:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand, null);
                        // A failed release keeps the application open after the error is logged
                        // and shown.
                        return false;
                    }
                }
            }

            return true;
        }

        public bool CloseAllDialogs() {
            bool wasDialog = false;
            // The modal state of a WPF window is read from a non-public field by reflection. If
            // the field is not found, no window counts as a dialog and the method returns false.
            FieldInfo fi = typeof(Window).GetField("_showingAsDialog", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (Window window in Application.Current.Windows.OfType<Window>().Where(window => fi != null && (bool)fi.GetValue(window))) {
                wasDialog = true;
                window.Close();
            }

            return wasDialog;
        }

        public void PrepareRelogin() {
            // The current encounter is cleared first, while the tool and view models still exist,
            // and it is announced to plug-ins.
            SetCurrentEncounter(null);
            // Marking the manager as shutting down before windows close lets close handlers
            // elsewhere see that a relogin is under way.
            IsShutdowning = true;
            IsInitialized = false;
            if (TypingWindow != null) {
                TypingWindow.Discard(true);
                TypingWindow.AbortThreads();
            }

            if (PeerWindow != null) {
                PeerWindow.Close();
            }

            if (EncounterNotesWindow != null) {
                EncounterNotesWindow.Close();
            }

            if (AddendumWindow != null) {
                AddendumWindow.Close();
            }

            if (FollowUpWindow != null) {
                FollowUpWindow.Close();
            }

            // Set so that no exit prompt from CanExit is asked again during relogin.
            _wasCheckExit = true;
            // Shutdown saves the workspace configuration, so it has to run before the workarea
            // windows are closed and the list is cleared.
            Shutdown();
            // Every window that is not a workarea is closed first; the workareas follow from the
            // Workspaces list.
            foreach (Window window in Application.Current.Windows) {
                if (!(window is WorkareaWindow)) {
                    window.Close();
                }
            }

            foreach (WorkareaWindow workarea in Workspaces) {
                workarea.Close();
            }

            Workspaces.Clear();
            // After this the static Instance is null until CreateInstance runs again.
            _instance = null;
        }

        /// <summary>
        /// Save current workspaces to file
        /// </summary>
        /// <param name="toDefault">Make it default</param>
        public void SaveConfig(bool toDefault) {
            // The layout of all workspaces is written first, then the current encounter's split
            // preferences, then the general split preferences. With toDefault true they also
            // become the defaults.
            WorkareaConfigManager.SaveConfig(Workspaces, toDefault);
            SplitPreferencesConfigurator.SaveEncounterPreferences();
            SplitPreferencesConfigurator.Save(toDefault);
        }

        public void CheckTypingAutoOpen() {
            // Auto-open happens only when the option is on, no restore prompt is running, the
            // encounter came from a worklist and the report window is not already shown.
            if (ToolbarViewModel.AutoOpenReport && !_restoreReport && MainViewerModel.Current.Kind.HasFlag(RadiologyItemKind.Worklist) && !TypingWindow.IsVisible) {
                ImageSeriesModel document = null;
                // An open addendum request on a current item that is an addendum request takes
                // priority over drafts. Its first request is opened and nothing else.
                if (MainViewerModel.Current.Parent.IsAddendumRequest && MainViewerModel.Current.Encounter.Data.AddendumRequests != null && MainViewerModel.Current.Encounter.Data.AddendumRequests.Any()) {
                    ProcessAddendum(MainViewerModel.Current.Encounter.Data.AddendumRequests[0]);
                    return;
                }

                if (MainViewerModel.DraftList != null) {
                    // The first draft entry whose data is an image series supplies the document to
                    // edit. With none, a new report is started with id 0.
                    var item = MainViewerModel.DraftList.FirstOrDefault(t => t != null && t.Data is ImageSeriesModel);
                    document = item != null ? item.Data as ImageSeriesModel : null;
                }

                if (document != null) {
                    ShowDocumentWindow(document.DocumentId, DocumentOpenKind.Edit, false);
                } else {
                    ShowDocumentWindow(0, DocumentOpenKind.New, false);
                }
            }
        }

        /// <summary>
        /// Stop play in any workspace
        /// </summary>
        public void StopPlaying() {
            foreach (WorkareaWindow workarea in Workspaces) {
                foreach (TileControl control in workarea.TileScreen.Items) {
                    foreach (TileItem item in control.Items) {
                        item.StopPlay(false);
                    }
                }
            }
        }

        public void ClearPreload() {
            _backgroundProcessor.Clear();
        }

        /// <summary>
        /// Set and open current encounter
        /// </summary>
        /// <param name="encounter">null to clear current</param>
        public void SetCurrentEncounter(RadiologyItemModel encounter, bool notifyPlugins = true) {
            // The outgoing encounter is torn down in this order: preloading stops, the active tool
            // is cancelled, its split preferences are saved while its tiles still exist, playback
            // stops, and then every tile is cleared.
            ClearPreload();
            ToolManager.CancelActiveTool();
            SplitPreferencesConfigurator.SaveEncounterPreferences();
            StopPlaying();
            foreach (WorkareaWindow workarea in Workspaces) {
                workarea.TileScreen.Items.ForEach(i => i.Clear(true, true, true));
            }

            bool isPeer = encounter != null && encounter.Kind.HasFlag(RadiologyItemKind.Peer);
            // The encounter Id and patient name are logged, or "empty" when clearing.
            _logger.Info("SetCurrentEncounter: " + (encounter != null ? encounter.Data.Encounter.Id + " (" + encounter.PatientName + ")" : "empty"));

            // The view model switches the current encounter here. The lines below read
            // MainViewerModel.Current, which is set by this call.
            MainViewerModel.OpenEncounter(encounter, notifyPlugins);

            // The toolbar is refreshed with the still-selected tile, whose contents were cleared
            // above, and the tools are reset for a new encounter.
            ToolbarViewModel.CurrentTileChanged(_selectedTile);
            ToolbarViewModel.CheckDefaultTools(ResetToolKind.NewEncounter);
            ToolManager.QuadrantZoomTool.IsChecked = false;
            AudioViewModel.Reset();
            AudioViewModel.UpdateAudioState();
            if (encounter != null) {
                bool wasAudio = false;
                bool wasReport = false;
                if (encounter.Kind.HasFlag(RadiologyItemKind.Worklist)) {
                    string audioFile = null;
                    string reportFile = null;
                    // Unfinished work is looked for only for worklist encounters, as files named
                    // after the client id and encounter Id. An audio file has a middle part
                    // matched by the wildcard; the report file name is fixed. When several files
                    // match, the last one returned is used.
                    if (Directory.Exists(AudioViewModel.Recorder.StorePath)) {
                        audioFile = Directory.GetFiles(AudioViewModel.Recorder.StorePath, ((App)Application.Current).User.ClientId + "_E_" + encounter.Data.Encounter.Id + "_*_audio.tvd").LastOrDefault();
                        reportFile = Directory.GetFiles(AudioViewModel.Recorder.StorePath, ((App)Application.Current).User.ClientId + "_E_" + encounter.Data.Encounter.Id + "_report.tvd").LastOrDefault();
                        wasAudio = !string.IsNullOrEmpty(audioFile);
                        wasReport = !string.IsNullOrEmpty(reportFile);
                    }

                    if (wasAudio || wasReport) {
                        // While this flag is set, CheckTypingAutoOpen does nothing, so the report
                        // window cannot open on its own during the restore question.
                        _restoreReport = true;
                        Cursor saveWait = Mouse.OverrideCursor;
                        // Any wait cursor is removed for the prompt and put back afterwards.
                        Mouse.OverrideCursor = null;
                        // The wording follows what was found: audio only gives "There is an
                        // unfinished dictation from...", and both give "There are an unfinished
                        // dictation and report from...".
                        if (MessageDialogs.Show(LastActiveWorkspace, "There " + (wasAudio && wasReport ? "are" : "is") + " an unfinished " + (wasAudio ? "dictation " : "") + (wasReport ? (wasAudio ? "and " : "") + "report " : "") + "from an unsaved encounter.\nDo you want to restore?", "Alert", MessageBoxButton.YesNo, MessageBoxImage.Question, null) == MessageBoxResult.Yes) {
                            if (wasAudio) {
                                // The flags now mean "restored", so a report that fails to load
                                // still lets CheckTypingAutoOpen run below.
                                wasAudio = AudioViewModel.Load(audioFile);
                            }

                            if (wasReport) {
                                wasReport = TypingWindow.Load(reportFile);
                                if (wasReport) {
                                    ShowWindow(TypingWindow, "TypingWindow");
                                }
                            }
                        } else {
                            // On No, the found files are deleted; a failed delete is only logged.
                            // Both flags are then cleared, so a new report may open on its own.
                            if (wasAudio) {
                                try {
                                    File.Delete(audioFile);
                                } catch (Exception ex) {
                                    _logger.Error("Restore delete:" + ex.Message);
                                }
                            }

                            if (wasReport) {
                                try {
                                    File.Delete(reportFile);
                                } catch (Exception ex) {
                                    _logger.Error("Restore delete:" + ex.Message);
                                }
                            }

                            wasAudio = false;
                            wasReport = false;
                        }

                        _restoreReport = false;
                        Mouse.OverrideCursor = saveWait;
                    }
                }

                // Notes open on their own only when the option is on and the encounter has at
                // least one note.
                if (ToolbarViewModel.AutoOpenNotes && encounter.Notes.Any()) {
                    ShowEncounterNotesWindow(MainViewerModel.Current.Encounter, false);
                }

                if (MainViewerModel.Current.Parent.IsAddendumRequest && MainViewerModel.Current.Encounter.Data.AddendumRequests != null && MainViewerModel.Current.Encounter.Data.AddendumRequests.Any()) {
                    ShowAddendumWindow(MainViewerModel.Current.Encounter.Data.AddendumRequests[0]);
                }

                // Skipped when a report was just restored, so the restored report is not replaced
                // by another auto-opened one.
                if (!wasReport && MainViewerModel.Current.Encounter.Documents != null) {
                    CheckTypingAutoOpen();
                }
            }

            // The peer window is shown only for peer items. Every workspace then shows or hides
            // its peer button to match.
            if (isPeer) {
                ShowPeerWindow();
            }

            foreach (WorkareaWindow window in Workspaces) {
                window.PeerButton.Visibility = isPeer ? Visibility.Visible : Visibility.Collapsed;
                window.UpdateButtonPanel();
            }
        }

        /// <summary>
        /// Removes the request with this id from the encounter. The array becomes null rather than
        /// empty when the last request goes, and other code tests for null.
        /// </summary>
        private void RemoveRequest(EncounterModel current, int documentId) {
            var request = current.Encounter.Data.AddendumRequests.FirstOrDefault(t => t.Id == documentId);
            if (request != null) {
                var requests = current.Encounter.Data.AddendumRequests.Where(t => t.Id != request.Id).ToArray();
                current.Encounter.Data.AddendumRequests = requests.Length == 0 ? null : requests;
            }

            // Clears the request mark on the document with this id and, when a request was found,
            // on the document whose id equals the request's.
            foreach (var doc in current.Encounter.Documents.Where(t => t.IsDocument && t.DocumentId == documentId || request != null && t.DocumentId == request.Id)) {
                doc.ClearRequest();
            }
        }

        /// <summary>
        /// Callback for SetAddendumCancel. It acts only if the encounter it was started for is
        /// still the current one; otherwise the answer is dropped.
        /// </summary>
        private void FinishCancelAddendumRequest(bool success, int encounterId, int documentId, RadiologyItemModel nextItem) {
            var current = MainViewerModel.Current;
            if (current != null && current.EncounterId == encounterId) {
                AddendumWindow.Close();
                (AddendumWindow.DataContext as AddendumRequestModel).IsCancel = false;
                if (success) {
                    MessageDialogs.Show(LastActiveWorkspace, "The Addendum Request is canceled.", "Addendum", MessageBoxButton.OK, MessageBoxImage.Asterisk, null);
                    RemoveRequest(current, documentId);
                    // After a successful cancel the encounter may now be free. If so, it leaves
                    // the worklist and the next item opens.
                    TryFreeCurrentEncounter(nextItem);
                } else {
                    MessageDialogs.Show(LastActiveWorkspace, "Can't cancel The Addendum Request.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, null);
                }
            }
        }

        public void CancelAddendumRequest(int documentId) {
            // An addendum that is open in the report window with the same document id is discarded
            // before the cancel is sent.
            if (TypingWindow != null && TypingWindow.IsVisible && TypingWindow.IsAddendum && TypingWindow.DocumentId == documentId) {
                TypingWindow.Discard(true);
            }

            // The next worklist item is worked out now and passed along, so the callback can move
            // to it once the cancel succeeds.
            StudyProviderAsync.SetAddendumCancel(documentId, MainViewerModel.Current.Encounter.Data.Id, MainViewerModel.GetNextItem(MainViewerModel.Current), FinishCancelAddendumRequest);
        }

        /// <summary>
        /// Mouse wheel / keyboard arrow down processing
        /// </summary>
        /// <param name="control">Target tile container</param>
        /// <param name="delta">+1 next, -1 back</param>
        /// <remarks>Ensure control.Items.Count > 1</remarks>
        public void Scroll(TileControl control, int delta) {
            // While quadrant zoom is active on this container, the wheel moves its preview instead
            // of the images. A delta of 0 counts as backwards.
            if (ToolManager.QuadrantZoomTool.Check(control)) {
                ToolManager.QuadrantZoomTool.ScrollPreview(delta > 0);
            } else {
                Scroller.Scroll(control, delta > 0 ? ScrollDirection.Next : ScrollDirection.Prev);
            }
        }

        public bool IsAnyModalOpened() {
            FieldInfo fi = typeof(Window).GetField("_showingAsDialog", BindingFlags.NonPublic | BindingFlags.Instance);
            // Uses the same reflection check as CloseAllDialogs and brings the first modal window
            // found to the front.
            Window window = Application.Current.Windows.OfType<Window>().FirstOrDefault(item => fi != null && (bool)fi.GetValue(item));
            if (window != null) {
                window.Activate();
            }

            return window != null;
        }

        public void Shutdown() {
            // Plug-in events are detached first so no plug-in call arrives while the rest is
            // stopping.
            PluginInstance.EventHandler -= PluginEvent;
            PluginInstance.Clear();
            _backgroundProcessor.Stop();
            ToolManager.CineLoopTool.StopAll();
            // Saves the workspace layout as the user's own, not as the default.
            SaveConfig(false);
            AudioViewModel.Dispose();
            StudyProviderAsync.StopWorkList();
        }

        private void ShowWindow(ZalvovelWindow window, string name) {
            if (!window.IsVisible) {
                // A window that has never been shown may have no native handle yet. Forcing one
                // lets the placement code and SetWindowPos below work before Show.
                if (window.Handle == IntPtr.Zero) {
                    new WindowInteropHelper(window).EnsureHandle();
                }

                // A saved position under the given name wins. Without one, the window opens 20
                // pixels right of and below the top-left corner of the last active workspace.
                if (!WorkareaConfigManager.LoadWindowPlacement(window, name)) {
                    window.Left = LastActiveWorkspace.Left + 20;
                    window.Top = LastActiveWorkspace.Top + 20;
                }

                if (window.WindowState == WindowState.Minimized) {
                    window.WindowState = WindowState.Normal;
                }

                window.Show();
            }

            // Already visible windows are only brought forward and focused.
            window.Activate();
            window.UpdateLayout();
            window.Focus();

            // The window is made topmost with the same insert-after value and flags SetToolWindows
            // uses. The report window is skipped unless ReportStayTop is on.
            if (ToolbarViewModel.ReportStayTop || window != TypingWindow) {
                Win32.SetWindowPos(window.Handle, (IntPtr)(-1), 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0010);
            }
        }

        /// <summary>
        /// Add some request - draft or worklist (from EncounterNotesList parent worklist button click)
        /// </summary>
        public void ProcessAddendum(AddendumRequest request) {
            // A draft request opens its document for editing; any other request starts a new
            // addendum on the request's id.
            if (request.IsDraft) {
                ShowDocumentWindow(request.Id, DocumentOpenKind.Edit, false);
            } else {
                NewAddendum(request.Id);
            }
        }

        /// <summary>
        /// Add some request - shortcut or "+" button click
        /// </summary>
        public void NewAddendum(long documentId) {
            // Opens the report window for a new addendum attached to the given document. The id is
            // stored as the window's document id.
            ShowDocumentWindow(documentId, DocumentOpenKind.AddendumNew, false);
        }

        /// <summary>
        /// Show worklists dialog
        /// </summary>
        /// <param name="parent">null - get index from settings or lastActive</param>
        public void ShowWorkList(WorkareaWindow parent) {
            if (parent == null) {
                // The saved "WorklistArea" index defaults to 1. An index outside the workspace
                // list, such as 1 on a single monitor, falls back to the last active workspace.
                int index = WorkareaConfigManager.ReadIntParam("WorklistArea", 1);
                parent = index < 0 || index >= Workspaces.Count ? LastActiveWorkspace : Workspaces[index];
            } else {
                // An explicit parent is remembered, so later calls with null open on the same
                // monitor.
                WorkareaConfigManager.SaveStringParam("WorklistArea", parent.WorkSpaceIndex.ToString());
            }

            WorklistWindow.Open(parent);
        }

        public void ShowQAReview(WorkareaWindow parent) {
            EncounterModel current = MainViewerModel.Current;
            if (current == null) {
                return;
            }

            // Does nothing more than warn when no procedure of the current encounter is selected.
            if (current.Encounter.Procedures.Where(t => t.IsSelected).ToArray().Length == 0) {
                MessageDialogs.Show(LastActiveWorkspace, "Please select at least one study to review.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, null);
                return;
            }

            // Recording stops before the modal review opens.
            AudioViewModel.Recorder.Stop();
            var review = new QualityReview();
            review.Owner = parent ?? LastActiveWorkspace;
            // Text being edited in the notes window is copied into the review feedback; otherwise
            // the feedback starts empty.
            review.Feedback.Text = EncounterNotesWindow.EditPanel.Visibility == Visibility.Visible ? EncounterNotesWindow.EditPanel.Text : "";
            // Lowers the tool windows and counts the dialog, then undoes both once ShowDialog
            // returns.
            SetToolWindows(false, true);
            review.ShowDialog();
            SetToolWindows(true, true);
        }

        public void ShowPeerWindow() {
            // Nothing happens without a current encounter or without peer access.
            if (MainViewerModel.Current == null || MainViewerModel.PeerList.AccessKind == PeerAccess.None) {
                return;
            }

            // Only peer items for the current encounter whose status is not 0 are offered. If
            // there are none, the window is not shown.
            RadiologyPeerItemModel[] peers = MainViewerModel.PeerList.List.Where(t => (t as RadiologyPeerItemModel).Parent.Data.Encounter.Id == MainViewerModel.Current.Encounter.Data.Id && (int)(t as RadiologyPeerItemModel).Status != 0).Select(t => t as RadiologyPeerItemModel).ToArray();
            if (peers.Length == 0) {
                return;
            }

            // The peer window is filled only the first time, while its tab source is still null,
            // using the current item's ExtData as an int.
            if (PeerWindow.PeerTabControl.ItemsSource == null) {
                PeerWindow.Init(peers, (int)MainViewerModel.Current.Parent.ExtData);
            }

            if (PeerWindow.Visibility == Visibility.Visible) {
                PeerWindow.Activate();
                PeerWindow.Focus();
            } else {
                ShowWindow(PeerWindow, "PeerWindow");
            }
        }

        /// <summary>
        /// Open new/existing report window
        /// </summary>
        public void ShowDocumentWindow(long documentId, DocumentOpenKind kind, bool isWorksheet) {
            EncounterModel current = MainViewerModel.Current;
            if (current == null) {
                return;
            }

            // The shortcut picks what to open: a pending addendum request first, then the first
            // unlocked document. When there is no such document, documentId stays as passed.
            // Either way it goes on as a plain edit.
            if (kind == DocumentOpenKind.ShortcutEdit) {
                if (current.Encounter.Documents == null) {
                    return;
                }

                if (current.Encounter.Data.AddendumRequests != null && current.Encounter.Data.AddendumRequests.Any()) {
                    ProcessAddendum(current.Encounter.Data.AddendumRequests[0]);
                    return;
                }

                var document = current.Encounter.Documents.FirstOrDefault(t => t.IsDocument && !t.IsLocked);
                if (document != null) {
                    documentId = document.DocumentId;
                }

                kind = DocumentOpenKind.Edit;
            }

            // When every procedure is locked and no document is named, there is nothing left to
            // report on and the window stays closed.
            if (current.Encounter.Procedures.All(t => t.IsLocked) && documentId == 0) {
                return;
            }

            // Open modal dialogs are closed so the report window can take focus.
            CloseAllDialogs();
            // When the window already shows this encounter, it is only brought forward. Otherwise
            // it is set up again, which replaces any other encounter's report in it.
            if (current.Encounter.Data.Id == TypingWindow.EncounterId && TypingWindow.IsVisible) {
                TypingWindow.Activate();
            } else {
                TypingWindow.Init(documentId, kind, null, isWorksheet);
                ShowWindow(TypingWindow, "TypingWindow");
            }
        }

        /// <summary>
        /// Open new/existing follow-up request window
        /// </summary>
        public void ShowFollowUpWindow() {
            // Follow-up requests are only for worklist encounters with at least one selected
            // procedure.
            if (MainViewerModel.Current == null || !MainViewerModel.Current.Kind.HasFlag(RadiologyItemKind.Worklist)) {
                return;
            }

            if (!MainViewerModel.Current.Encounter.Procedures.Any(pr => pr.IsSelected)) {
                MessageDialogs.Show(LastActiveWorkspace, "Please select at least one service.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, null);
                return;
            }

            if (MainViewerModel.Current.Encounter.Data.Id == FollowUpWindow.EncounterId && FollowUpWindow.IsVisible) {
                FollowUpWindow.Activate();
            } else {
                FollowUpWindow.Init();
                ShowWindow(FollowUpWindow, "FollowUpRequest");
            }
        }

        public void ShowEncounterNotesWindow(EncounterItemModel encounter, bool forceEdit) {
            if (encounter == null) {
                return;
            }

            // When the notes window already shows this encounter, it is only brought forward;
            // forceEdit then has no effect.
            if (encounter.Data.Id == EncounterNotesWindow.EncounterId && EncounterNotesWindow.IsVisible) {
                EncounterNotesWindow.Activate();
                EncounterNotesWindow.Focus();
            } else {
                EncounterNotesWindow.Init(encounter, forceEdit);
                ShowWindow(EncounterNotesWindow, "EncounterNotesWindow");
                // When editing is enabled, the edit box gets focus so the user can type at once.
                if (EncounterNotesWindow.EditPanel.Visibility == Visibility.Visible) {
                    EncounterNotesWindow.EditPanel.Focus();
                }
            }
        }

        public void ShowAddendumWindow(AddendumRequest request) {
            if (request == null) {
                return;
            }

            // Init runs even when the same request is already shown, so the window always reflects
            // the request passed in.
            AddendumWindow.Init(request);
            if (request.Id == AddendumWindow.DocumentId && AddendumWindow.IsVisible) {
                AddendumWindow.Activate();
                AddendumWindow.Focus();
            } else {
                ShowWindow(AddendumWindow, "AddendumWindow");
            }
        }

        /// <summary>
        /// With checkSave true, each window may ask the user to save first. A refusal returns false
        /// at that window, but the windows handled before it have already been discarded or hidden.
        /// </summary>
        public bool HideWindows(bool checkSave) {
            if (TypingWindow != null) {
                if (checkSave && (!TypingWindow.CheckSaving(LastActiveWorkspace) || !TypingWindow.CheckSaved(LastActiveWorkspace))) {
                    return false;
                }

                TypingWindow.Discard(true);
                // Hides the report window through its native handle after discarding its content.
                Win32.ShowWindow(TypingWindow.Handle, 0);
            }

            if (PeerWindow != null) {
                if (checkSave && !PeerWindow.CheckSave()) {
                    return false;
                }

                PeerWindow.Discard(true, false);
            }

            if (EncounterNotesWindow != null) {
                if (checkSave && !EncounterNotesWindow.CheckSave()) {
                    return false;
                }

                EncounterNotesWindow.Discard();
            }

            if (AddendumWindow != null) {
                // The addendum window is closed without any save check.
                AddendumWindow.Close();
            }

            if (FollowUpWindow != null) {
                FollowUpWindow.Discard();
                Win32.ShowWindow(FollowUpWindow.Handle, 0);
            }

            return true;
        }

        /// <summary>
        /// Remove current encounter from worklist
        /// </summary>
        public bool TryFreeCurrentEncounter(RadiologyItemModel next) {
            var current = MainViewerModel.Current;
            // The shared-list state is checked before deciding whether the encounter is finished.
            current.CheckFromShared();
            bool free;
            // A to-sign item is free once it has no unlocked draft report; the SeriesType 0
            // entries are the ones counted. Any other item is free once every procedure is locked
            // and no addendum request is left.
            if (current.Kind.HasFlag(RadiologyItemKind.ToSign)) {
                free = !current.Encounter.Documents.Any(t => t.SeriesType == 0 && !t.IsLocked && t.DocumentStatus == DocumentStatus.Draft);
            } else {
                free = current.Encounter.Procedures.All(t => t.IsLocked) && current.Encounter.Data.AddendumRequests == null;
            }

            if (free) {
                if (current.Kind.HasFlag(RadiologyItemKind.ToSign)) {
                    // A free item is removed from the list it came from.
                    MainViewerModel.ToSignList.RemoveItem(current.EncounterId);
                } else {
                    MainViewerModel.WorkList.RemoveItem(current.EncounterId, current.Parent.IsAddendumRequest);
                }

                current.CameFromShared = false;
                // Without the "select next after submission" option the caller's next item is
                // ignored and the worklist opens instead.
                if (!ToolbarViewModel.SelectNextAfterSubmission) {
                    next = null;
                }

                // The next item is dropped when it is this same encounter of the same kind, so it
                // is not reopened.
                if (next != null && next.Data.Encounter.Id == current.EncounterId && next.IsAddendumRequest == current.Parent.IsAddendumRequest) {
                    next = null;
                }

                // Windows are hidden without save prompts, since the work was already submitted.
                HideWindows(false);
                SetCurrentEncounter(next);
                if (next == null) {
                    ShowWorkList(null);
                    StudyProviderAsync.RefreshWorkList();
                    return free;
                }
            } else {
                // An encounter that is not free and has no pending request only clears the
                // addendum window. One that still has requests shows the first one.
                if (current.Encounter.Data.AddendumRequests == null) {
                    AddendumWindow.Discard();
                    return free;
                }

                AddendumWindow.Init(current.Encounter.Data.AddendumRequests[0]);
            }

            return free;
        }

        /// <summary>
        /// Save current report and finish encounter
        /// </summary>
        /// <remarks>Callback in TypingWindow.SaveReport and SelectNextEncounter</remarks>
        /// <param name="state">Unsaved, Dictated or Signed</param>
        /// <param name="checkReport">Check if have audio and no doc</param>
        /// <param name="review">Quality review</param>
        public bool FinishCurrentEncounter(FinishState state, bool checkReport, QualityReviewData review = null, string note = null) {
            var current = MainViewerModel.Current;
            // Stops when no encounter is open, or when the report window still has a save running
            // or refuses to go on.
            if (current == null || !TypingWindow.CheckSaving(LastActiveWorkspace)) {
                return false;
            }

            DocumentData document = null;
            if (TypingWindow != null && TypingWindow.IsVisible) {
                if (TypingWindow.IsTypingInit) {
                    // In Dictated state, a report that could still be saved makes this call return
                    // false.
                    if (state == FinishState.Dictated && TypingWindow.CanSaveReport()) {
                        return false;
                    }

                    if (!TypingWindow.IsWorksheet) {
                        // Worksheets give no document. For a normal report, the text is taken with
                        // typing and signed flags, and with authenticated added only for Complete.
                        document = TypingWindow.GetDocumentData(DocumentDataState.Typing | DocumentDataState.Signed | (state == FinishState.Complete ? DocumentDataState.Authenticated : DocumentDataState.None));
                        // A document marked Canceled ends the finish with false.
                        if (document != null && document.Canceled) {
                            return false;
                        }

                        if (document == null && TypingWindow.IsAddendum) {
                            MessageDialogs.Show(((App)Application.Current).ActiveWindow, "You can't save empty Addendum Report", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, null);
                            return false;
                        }
                    }
                } else {
                    // When the report window is visible but its typing was never set up, its
                    // content is discarded and the encounter finishes without a document.
                    TypingWindow.Discard(true);
                }
            }

            if (document == null) {
                // Without a document there must still be an unlocked procedure to finish.
                if (current.Encounter.Procedures.All(t => t.IsLocked)) {
                    return false;
                }
            } else {
                if (document.IsAddendum) {
                    // An addendum may only finish as Complete. For a selected archived procedure
                    // the user must also confirm the status change; Cancel stops the finish.
                    if (state != FinishState.Complete
                        || current.Encounter.Procedures.Any(t => t.IsSelected && t.Data.IsArchived)
                        && MessageDialogs.Show(((App)Application.Current).ActiveWindow, "You have created this Addendum Report for an Archived study.\nThe status of the study will be changed.\nDo you wish to change study status to " + (state == FinishState.Dictated ? "Dictate" : "Finalized") + "?", "Confirm", MessageBoxButton.OKCancel, MessageBoxImage.Question, null) == MessageBoxResult.Cancel) {
                        return false;
                    }
                }
            }

            ToolManager.CancelActiveTool();
            AudioViewModel.Stop();
            // The tool is cancelled, audio stops and the presentation state is saved before
            // anything is sent. A failed save stops the finish.
            if (!MainViewerModel.SavePresentation(true)) {
                return false;
            }

            var procedures = current.Encounter.Procedures.Where(t => t.IsSelected).ToArray();
            if (procedures.Length == 0) {
                MessageDialogs.Show(LastActiveWorkspace, "Please select at least one study to submit.", "Error", MessageBoxButton.OK, MessageBoxImage.Hand, null);
                return false;
            }

            // A note not passed in is taken from the notes editor when it is visible, otherwise it
            // is empty.
            if (string.IsNullOrEmpty(note)) {
                note = EncounterNotesWindow.EditPanel.Visibility == Visibility.Visible ? EncounterNotesWindow.EditPanel.Text : "";
            }

            // TotalTime is in milliseconds and is sent as whole seconds. For example 65400 ms
            // becomes 65, and anything under 1000 ms becomes 0, which counts as no audio.
            int audioTime = (int)AudioViewModel.TotalTime / 1000;
            int[] documentIds = null;
            if (state == FinishState.Complete) {
                var documents = current.Encounter.Documents;
                if (documents != null) {
                    // Other unlocked drafts that cover a selected procedure are gathered, leaving
                    // out the document being finished. The user may sign them along with it.
                    documentIds = documents.Where(t => !t.IsLocked && t.DocumentStatus == DocumentStatus.Draft &&
                        (document == null || !document.DocumentId.HasValue || document.DocumentId.Value != t.DocumentId) &&
                        t.ProcedureIds.Any(id => procedures.Any(f => f.Data.Id == id))).Select(t => (int)t.DocumentId).ToArray();

                    if (!documentIds.Any()) {
                        documentIds = null;
                    } else {
                        var answer = MessageDialogs.Show(((App)Application.Current).ActiveWindow, "There is another unsigned report in this encounter.\nDo you want to sign it automatically and finalize the study?", "Question", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, null);
                        if (answer == MessageBoxResult.Cancel) {
                            return false;
                        }

                        if (answer == MessageBoxResult.No) {
                            // No finishes without the other drafts, and Cancel stops the finish
                            // altogether.
                            documentIds = null;
                        }
                    }
                }
            }

            // A report counts as present when the report check is off, when a document was taken,
            // or when other drafts are being signed.
            if (!IsFinishingAvailable(state, !checkReport || document != null || documentIds != null, audioTime > 0)) {
                return false;
            }

            _logger.Info("Encounter " + current.EncounterId + " (" + current.PatientName + ") trying switch to state " + state + ".");
            DocumentStatus status = state == FinishState.Complete ? DocumentStatus.Signed : DocumentStatus.Draft;
            int[] procIds = procedures.Select(t => t.Data.Id).ToArray();
            string mp3File = audioTime > 0 ? AudioViewModel.GetMp3File() : null;
            // The next item is worked out before the call, while the current encounter is still in
            // the lists.
            RadiologyItemModel next = MainViewerModel.GetNextItem(current);
            // When the server call fails, nothing local changes and false is returned.
            if (StudyProviderAsync.FinishProcedures(mp3File, audioTime, current.EncounterId, procIds, documentIds, state, document, status, note, review)) {
                // Plug-ins are told only when the report check is on. They get the state, the
                // document status and the comma-joined accession numbers.
                if (checkReport) {
                    PluginInstance.Action(PluginAction.FinishProcedures, new Dictionary<string, object>() { { "status", state }, { "document", status }, { "accessions", string.Join(",", procedures.Select(t => t.Data.AccessionNumber)) } });
                }

                // Once NeedDefault is set on the to-sign list it stays set. Otherwise it is set
                // when this encounter is in that list.
                if (!MainViewerModel.ToSignList.NeedDefault) {
                    MainViewerModel.ToSignList.NeedDefault = MainViewerModel.ToSignList.List.FirstOrDefault(t => (t as RadiologyItemModel).Data.Encounter.Id == current.EncounterId) != null;
                }

                AudioViewModel.Reset();
                _logger.Info("Remove procedures Encounter id=" + current.EncounterId + " finished " + procIds.Length + "/" + current.Encounter.Procedures.Count + " (" + string.Join(",", procIds) + ")");
                // The finished procedures are locked in the worklist model and on the encounter,
                // and unselected so a later finish cannot send them again.
                MainViewerModel.WorkList.LockProcedures(current.EncounterId, procIds);
                foreach (var procedure in procedures) {
                    procedure.IsLocked = true;
                    procedure.IsSelected = false;
                }

                // The addendum request answered by this document is removed locally.
                if (document != null && document.DocumentId.HasValue && current.Encounter.Data.AddendumRequests != null) {
                    RemoveRequest(current, document.DocumentId.Value);
                }

                _logger.Info("Encounter " + current.EncounterId + " swithed to state " + state);
                if (current.Kind.HasFlag(RadiologyItemKind.Worklist)) {
                    MainViewerModel.ArchiveList.NeedDefault = true;
                }

                // When the encounter stays open (some procedures or requests remain), the local
                // state is brought up to date by hand below instead of being reloaded.
                if (!TryFreeCurrentEncounter(next)) {
                    List<int> docIds = documentIds != null ? documentIds.ToList() : new List<int>();
                    if (document != null && document.DocumentId.HasValue) {
                        docIds.Add(document.DocumentId.Value);
                    }

                    // Every document just signed, the others gathered and the one finished, is
                    // marked signed now. The radiologist is cleared when it is someone other than
                    // the user.
                    foreach (int documentId in docIds) {
                        var doc = current.Encounter.Documents.FirstOrDefault(t => t.SeriesType == 0 && t.DocumentId == documentId);
                        if (doc != null) {
                            doc.DocumentStatus = DocumentStatus.Signed;
                            doc.StatusTime = DateTime.Now;
                            if (doc.Radiologist != null && doc.Radiologist.Id != ((App)Application.Current).User.StaffId) {
                                doc.Radiologist = null;
                            }
                        }
                    }

                    if (TypingWindow != null && TypingWindow.IsVisible) {
                        if (TypingWindow.DocumentId > 0) {
                            // A new addendum that was saved is taken out of the encounter's
                            // documents, and any tile container showing it is cleared. Its series
                            // UID is the series type followed by the document id.
                            if (TypingWindow.Kind == DocumentOpenKind.AddendumNew) {
                                var doc = current.Encounter.Documents.FirstOrDefault(t => t.SeriesType == 0 && t.DocumentId == TypingWindow.DocumentId);
                                if (doc != null) {
                                    current.Encounter.Documents.Remove(doc);
                                    foreach (WorkareaWindow window in Workspaces) {
                                        foreach (TileControl control in window.TileScreen.Items) {
                                            if (control.Series != null && control.Series.SeriesUid == control.Series.SeriesType + doc.DocumentId.ToString()) {
                                                control.Clear(true, true, true);
                                            }
                                        }
                                    }
                                }
                            }

                            TypingWindow.Discard(false);
                        } else {
                            // A report window with no saved document goes back to its list view
                            // instead of being discarded.
                            TypingWindow.SwitchToList();
                            TypingWindow.UpdateCurrent();
                        }
                    }

                    MainViewerModel.SetDraftList();
                }

                // True means the server accepted the finish, even if the encounter stays open
                // afterwards.
                return true;
            }

            return false;
        }

        public bool IsSelectNextEncounterAvalable() {
            // With no recorded audio, no question is asked. Otherwise the user must agree to
            // discard it. Then every helper window must agree to close, and the presentation must
            // save.
            if (AudioViewModel.TotalTime <= 0 || MessageDialogs.Show(LastActiveWorkspace, "You did not save the previous reading.\nDo you want to discard it?", "Alert", MessageBoxButton.YesNo, MessageBoxImage.Question, null) == MessageBoxResult.Yes) {
                if (HideWindows(true)) {
                    return MainViewerModel.SavePresentation(false);
                }
            }

            return false;
        }

        private bool IsFinishingAvailable(FinishState state, bool haveReport, bool haveAudio) {
            switch (state) {
                case FinishState.Complete:
                    if (!haveReport) {
                        const string caption = "FinishWithNoDictation";

                        // The QueryAgainData lets this question be remembered under its key, with
                        // Yes as the default.
                        var result = MessageDialogs.Show(LastActiveWorkspace, "There is no unsigned report to finalize the case!\nAre you sure you want to finish this case without a report?", "Alert", MessageBoxButton.YesNo, MessageBoxImage.Question, new QueryAgainData() {
                            Key = caption,
                            Default = new[] { MessageBoxResult.Yes }
                        });

                        // A None result is treated the same as Yes.
                        return result == MessageBoxResult.Yes || result == MessageBoxResult.None;
                    }

                    return true;

                case FinishState.Dictated:
                    if (!haveReport && !haveAudio) {
                        var result = MessageDialogs.Show(LastActiveWorkspace, "You are about to complete reading without a dictation or a report.\nAre you sure you want to finish this case without a report?", "Alert", MessageBoxButton.YesNo, MessageBoxImage.Question, null);
                        return result == MessageBoxResult.Yes || result == MessageBoxResult.None;
                    }

                    return true;

                // An unsaved finish needs no report or audio. An unknown state always refuses.
                case FinishState.Unsaved:
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Close dialogs/dismiss audio and select next tile by current worklist
        /// </summary>
        public bool SelectNextEncounter() {
            if (!IsSelectNextEncounterAvalable()) {
                return false;
            }

            // The next item follows the current list order. When there is none, the worklist opens
            // and is refreshed, and false is returned.
            RadiologyItemModel next = MainViewerModel.GetNextItem(MainViewerModel.Current);
            if (next != null) {
                HideWindows(false);
                SetCurrentEncounter(next);
                return true;
            } else {
                ShowWorkList(null);
                StudyProviderAsync.RefreshWorkList();
                return false;
            }
        }

        public bool TryCloseWorklist() {
            WorkareaWindow window = LastActiveWorkspace;
            // Only closes the worklist when it is shown in the last active workspace. The return
            // value tells the caller whether anything was closed.
            if (window != null && window.WorklistContainer.Visibility == Visibility.Visible) {
                WorklistWindow.Close();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Get visible neighbour tile in current TileScreen
        /// </summary>
        public TileItem GetNeighbour(TileItem tile, TileImageAlign align) {
            TileScreen screen = tile.TileControl.TileScreen;
            // Only left or right moves are handled, and only on a screen that is not maximized and
            // whose grid is full. A full grid is what keeps index + 1 in range below.
            if (align != TileImageAlign.None && screen.MaximizedControl == null && screen.Cols * screen.Rows == screen.Items.Count) {
                int moveIndex = align == TileImageAlign.Left ? -1 : 1;
                for (int i = 0; i < screen.Items.Count; i++) {
                    TileControl set = screen.Items[i];
                    // Containers whose own grid is not full are skipped.
                    if (set.Cols * set.Rows == set.Items.Count) {
                        int index = set.Items.IndexOf(tile);
                        if (index >= 0) {
                            int cols = set.Cols;
                            // Inside a container with several columns, the move stays in the
                            // tile's row. In a 2x2 container, index 1 moving right gives 2, whose
                            // row 1 differs from row 0, so the result is null.
                            if (cols > 1) {
                                int row = index / cols;
                                index += moveIndex;
                                if (index < 0 || row != index / cols) {
                                    break;
                                }

                                return set.Items[index];
                            } else {
                                // A single-column container moves between containers on the screen
                                // grid instead. In a 2x1 screen of 1x1 containers, the tile in
                                // container 0 moving right returns the tile of container 1.
                                cols = screen.Cols;
                                if (cols <= 1) {
                                    break;
                                }

                                index = i;
                                int row = index / cols;
                                index += moveIndex;
                                // The neighbouring container must be in the same screen row and
                                // must hold a single 1x1 tile; otherwise no neighbour is returned.
                                if (index < 0 || row != index / cols || screen.Items[index].Cols != 1 || screen.Items[index].Rows != 1) {
                                    break;
                                }

                                return screen.Items[index].Items[0];
                            }
                        }
                    }
                }
            }

            return null;
        }

        public void Change2FA() {
            // Open dialogs are closed before the two-factor settings change.
            CloseAllDialogs();
            User2FA.Set2FA();
        }

        /// <summary>
        /// Created on first use and then reused for the life of this instance.
        /// </summary>
        public ExpressionParser ExpressionParser {
            get {
                if (_parser == null) {
                    _parser = new ExpressionParser();
                }

                return _parser;
            }
        }

        public BrowserWrapper CreateBrowser(ZalvovelWindow window, Decorator parent, global::PluginInterface.IBrowserForm form) {
            BrowserWrapper browser;
            // The Explorer-based browser is used when the option asks for it or when the Chromium
            // runtime is not initialized. Both get the user's auth header.
            if (ToolbarViewModel.UseIEBrowser || !PelroVan.CefRuntime.IsInitialized) {
                browser = new BrowserWrapperExplorer(parent, form, ((App)Application.Current).User.GetAuthHeader());
            } else {
                browser = new BrowserWrapperChromium(parent, window, form, ((App)Application.Current).User.GetAuthHeader());
            }

            // The browser is created against the window before it is returned.
            browser.EnsureCreate(window);
            return browser;
        }

        private CustomPopupPlacement[] TopRightPlacement(Size popupSize, Size targetSize, Point offset) {
            // Puts the popup above its target with their right edges lined up. A 100-wide target
            // and a 60x40 popup give the offset (40, -40).
            return new CustomPopupPlacement[] {
                    new CustomPopupPlacement(new Point(targetSize.Width - popupSize.Width, -popupSize.Height), PopupPrimaryAxis.Horizontal)
                };
        }

        public void InitContextMenu(ToggleButton button) {
            // A left click toggles the button's context menu. The custom top-right placement
            // applies only when the menu asks for custom placement.
            button.PreviewMouseLeftButtonDown += MenuButtonMouseDown;
            button.ContextMenu.PlacementTarget = button;
            if (button.ContextMenu.Placement == PlacementMode.Custom) {
                button.ContextMenu.CustomPopupPlacementCallback = TopRightPlacement;
            }
        }

        private void MenuButtonMouseDown(object sender, MouseButtonEventArgs e) {
            (sender as ToggleButton).ContextMenu.IsOpen = !(sender as ToggleButton).ContextMenu.IsOpen;
        }
    }
}
