using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DraneRia.Images;
using DraneRia.Layout;
using DraneRia.PluginInterface;
using NLog;
using PIA.SpMikeCtrl;

namespace DraneRia.ViewModels
{
    /// <summary>
    /// The viewer's options (the Settings and workspace menus) kept in the user's settings file,
    /// and the toolbar commands: tools, shortcuts, SpeechMike buttons, splits, presets.
    /// </summary>
    public class ToolbarViewModel : INotifyPropertyChanged
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string Section = "Toolbar";

        /// <summary>
        /// A plug-in found beside the program and whether the user turned it on.
        /// </summary>
        public class PluginItem
        {
            public string Name { get; set; }
            public bool IsActive { get; set; }
            public Type Type { get; set; }
        }

        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        private T Get<T>(T defaultValue, [CallerMemberName] string name = null)
        {
            object value;
            return _values.TryGetValue(name, out value) ? (T)value : defaultValue;
        }

        private void Set<T>(T value, [CallerMemberName] string name = null)
        {
            object old;
            if (_values.TryGetValue(name, out old) && Equals(old, value))
                return;
            _values[name] = value;
            WorkareaConfigManager.SavePrivateString(Section, name, Convert.ToString(value, CultureInfo.InvariantCulture));
            OnPropertyChanged(name);
        }

        #region Options

        public bool AutoOpenNotes { get { return Get(false); } set { Set(value); } }
        public bool AutoOpenReport { get { return Get(true); } set { Set(value); } }
        public double BrightnessContrastDelta { get { return Get(1.0); } set { Set(value); } }
        public bool CloseWorklist { get { return Get(true); } set { Set(value); } }
        public bool ContinueRecordOnRecordButtonReleased { get { return Get(false); } set { Set(value); } }
        public FusionLut DefaultFusionLut { get { return Get(FusionLut.HotIron); } set { Set(value); } }
        public GroupImagesType ImagesGroupType { get { return Get(GroupImagesType.Series); } set { Set(value); } }
        public bool InvertDocumentImages { get { return Get(false); } set { Set(value); } }
        public bool IsMultiDicomSeparate { get { return Get(false); } set { Set(value); } }
        public bool IsShowAnnotationsChecked { get { return Get(true); } set { Set(value); } }
        public bool IsShowOverlayChecked { get { return Get(true); } set { Set(value); } }
        public bool IsWorksheetsFirst { get { return Get(false); } set { Set(value); } }
        public bool MultiAutoRepeat { get { return Get(true); } set { Set(value); } }
        public bool MultiAutoStart { get { return Get(false); } set { Set(value); } }
        public bool MultipleStudyDisabled { get { return Get(false); } set { Set(value); } }
        public bool PersistentSeries { get { return Get(false); } set { Set(value); } }
        public bool ReportStayTop { get { return Get(true); } set { Set(value); } }
        /// <summary>
        /// Screens used for workspaces; 0 means all.
        /// </summary>
        public int ScreenLimit { get { return Get(0); } set { Set(value); } }
        public bool SelectNextAfterSubmission { get { return Get(true); } set { Set(value); } }
        public bool SeparateNonRelevant { get { return Get(false); } set { Set(value); } }
        public bool ShowEllipseCenter { get { return Get(false); } set { Set(value); } }
        public bool ShowFusionPanel { get { return Get(true); } set { Set(value); } }
        public bool ShowImageScroll { get { return Get(true); } set { Set(value); } }
        public bool ShowSRFiles { get { return Get(true); } set { Set(value); } }
        public bool SortByAcquisitionFirst { get { return Get(false); } set { Set(value); } }
        /// <summary>
        /// Stack scrolling sensitivity, 1 (slow) to 11.
        /// </summary>
        public int StackSliderValue { get { return Get(6); } set { Set(Math.Max(1, Math.Min(11, value))); } }
        public bool TransformSeries { get { return Get(false); } set { Set(value); } }
        public string TrimmingModality { get { return Get(string.Empty); } set { Set(value ?? string.Empty); } }
        public bool UseCardiologyGrouping { get { return Get(false); } set { Set(value); } }
        public bool UseFieldNavigation { get { return Get(true); } set { Set(value); } }
        public bool UseIEBrowser { get { return Get(false); } set { Set(value); } }
        public bool UseRelevantModality { get { return Get(false); } set { Set(value); } }
        public bool UseSpeechMike { get { return Get(true); } set { Set(value); } }
        public bool WorksheetEditing { get { return Get(true); } set { Set(value); } }
        /// <summary>
        /// When the default tools come back: on a new view, a new encounter, or never.
        /// </summary>
        public ResetToolKind ResetTools { get { return Get(ResetToolKind.NewEncounter); } set { Set(value); } }

        private bool _otherHistoryVisible;
        /// <summary>
        /// The panel of the non-relevant history (not kept).
        /// </summary>
        public bool OtherHistoryVisible
        {
            get { return _otherHistoryVisible; }
            set
            {
                _otherHistoryVisible = value;
                OnPropertyChanged("OtherHistoryVisible");
            }
        }

        /// <summary>
        /// Reads the options from the settings file and starts the plug-ins turned on.
        /// </summary>
        public void LoadSettings()
        {
            foreach (var property in GetType().GetProperties().Where(t => t.CanWrite && t.DeclaringType == typeof(ToolbarViewModel) && t.Name != "OtherHistoryVisible"))
            {
                string text = WorkareaConfigManager.ReadPrivateString(Section, property.Name, null);
                if (text == null)
                    continue;
                try
                {
                    var type = property.PropertyType;
                    _values[property.Name] = type.IsEnum ? Enum.Parse(type, text, true) : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                    OnPropertyChanged(property.Name);
                }
                catch (Exception e)
                {
                    _logger.Warn(e, "Setting " + property.Name);
                }
            }
            LoadPlugins();
        }

        #endregion

        #region Plug-ins

        public List<PluginItem> PluginList { get; private set; }

        /// <summary>
        /// Finds the plug-ins (IPlugin classes of the assemblies beside the program) and starts
        /// those named in Settings/ActivePlugins.
        /// </summary>
        private void LoadPlugins()
        {
            var active = (WorkareaConfigManager.ReadPrivateString("Settings", PluginInstance.KeyName, null) ?? string.Empty).Split('\t');
            var list = new List<PluginItem>();
            string folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (var file in Directory.GetFiles(folder, "*.dll"))
            {
                try
                {
                    foreach (var type in Assembly.LoadFrom(file).GetExportedTypes().Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
                        list.Add(new PluginItem { Name = type.Name, Type = type, IsActive = active.Contains(type.Name) });
                }
                catch (Exception)
                {
                    // Not a .NET assembly, or one that does not load here: no plug-in in it.
                }
            }
            PluginList = list;
            var error = PluginInstance.Init(list.Where(t => t.IsActive).ToDictionary(t => t.Name, t => t.Type), WorkareaConfigManager.UserConfigPath(true));
            if (!string.IsNullOrEmpty(error))
                _logger.Error("Plug-ins: " + error);
        }

        #endregion

        #region Hanging protocols

        public ObservableCollection<HangingProtocol> HangingProtocols
        {
            get { return AppManager.Instance.ToolManager.HangingProtocolTool.HangingProtocols; }
        }

        #endregion

        #region Filters

        private static readonly char[] FilterSeparators = { ',', ';', '\\', ' ' };

        /// <summary>
        /// True when value is one of the items of filter ("CT, MR"), ignoring case.
        /// </summary>
        public static bool CheckFilterItem(string filter, string value)
        {
            return !string.IsNullOrEmpty(filter) && !string.IsNullOrEmpty(value)
                && filter.Split(FilterSeparators, StringSplitOptions.RemoveEmptyEntries).Any(t => string.Equals(t.Trim(), value.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// True when value contains one of the items of filter, ignoring case.
        /// </summary>
        public static bool CheckFilterItemInclude(string filter, string value)
        {
            return !string.IsNullOrEmpty(filter) && !string.IsNullOrEmpty(value)
                && filter.Split(FilterSeparators, StringSplitOptions.RemoveEmptyEntries).Any(t => value.IndexOf(t.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
        }

        #endregion

        #region Tools

        /// <summary>
        /// Selects the default tool of each mouse button when the ResetTools option says so for
        /// this kind of change, and whenever a button has no tool selected (so that a tool is
        /// selected at start).
        /// </summary>
        public void CheckDefaultTools(ResetToolKind kind)
        {
            var reset = ResetTools != ResetToolKind.Never && (kind == ResetToolKind.NewEncounter || ResetTools == ResetToolKind.NewView);
            foreach (var element in AppManager.Instance.ToolManager.Elements.Where(t => t.Default))
            {
                var selected = AppManager.Instance.ToolManager.GetSelectedTool(element.MouseButton);
                // Selecting a tool takes the button from the tool that had it.
                if (selected == null || reset && selected != element)
                    element.Selected = true;
            }
        }

        /// <summary>
        /// Runs a click tool (flip, rotate, reset, invert...) on the selected tile.
        /// </summary>
        public void ToolBarToolClick(ClickTool tool)
        {
            var item = AppManager.Instance.SelectedItem;
            if (tool != null && item != null)
                tool.Apply(item);
        }

        /// <summary>
        /// A keyboard shortcut: the tool or click tool of the operation bound to the key. False
        /// when the key is bound to none of them.
        /// </summary>
        public bool ToolBarShortCut(Key key, ModifierKeys modifiers)
        {
            if (key == Key.None)
                return false;
            var shortcut = AppManager.Instance.ShortCutConfig.FindShortcut(key, modifiers);
            return shortcut != null && RunOperation(shortcut.Operation);
        }

        /// <summary>
        /// A SpeechMike button bound to a tool operation; false when it is bound to none.
        /// </summary>
        public bool ToolBarSMCommand(spmControlDeviceEvent smEvent)
        {
            if (smEvent == spmControlDeviceEvent.spmcdevNone)
                return false;
            var shortcut = AppManager.Instance.ShortCutConfig.FindSMEvent(smEvent);
            return shortcut != null && RunOperation(shortcut.Operation);
        }

        private bool RunOperation(ShortCutOperation operation)
        {
            var manager = AppManager.Instance.ToolManager;
            var element = manager.Elements.FirstOrDefault(t => t.Operation == operation);
            if (element != null)
            {
                element.Selected = true;
                return true;
            }
            var clickTool = manager.ClickTools.FirstOrDefault(t => t.Operation == operation);
            if (clickTool != null)
            {
                ToolBarToolClick(clickTool);
                return true;
            }

            var app = AppManager.Instance;
            var item = app.SelectedItem;
            string name = operation.ToString();
            int index;
            // SplitScreen2X3 / SplitSeries2X3: columns x rows of the workspace or of the series.
            if (name.StartsWith("SplitScreen") || name.StartsWith("SplitSeries"))
            {
                var size = name.Substring(11).Split('X');
                Split(name.Substring(5, 6), int.Parse(size[0]), int.Parse(size[1]));
                return true;
            }
            // Protocol0..9 and ImagePresets0..9 pick the hanging protocol or the tool preset at that place.
            if (name.StartsWith("Protocol") && int.TryParse(name.Substring(8), out index))
                return manager.HangingProtocolTool.SetProtocol(index);
            if (name.StartsWith("ImagePresets") && int.TryParse(name.Substring(12), out index))
            {
                if (index >= manager.HangingProtocolTool.HangingProtocolPresets.Count || item == null)
                    return false;
                manager.HangingProtocolTool.HangingProtocolPresets[index].ApplyPreset(item);
                return true;
            }
            switch (operation)
            {
                case ShortCutOperation.NextInSeries:
                case ShortCutOperation.PreviousInSeries:
                    if (item == null || item.TileControl.Items.Count < 2)
                        return false;
                    app.Scroll(item.TileControl, operation == ShortCutOperation.NextInSeries ? 1 : -1);
                    return true;
                case ShortCutOperation.Overlays:
                    IsShowOverlayChecked = !IsShowOverlayChecked;
                    return true;
                case ShortCutOperation.Annotations:
                    IsShowAnnotationsChecked = !IsShowAnnotationsChecked;
                    return true;
                case ShortCutOperation.ProtocolPrev:
                    manager.HangingProtocolTool.PrevProtocol();
                    return true;
                case ShortCutOperation.ProtocolNext:
                    manager.HangingProtocolTool.NextProtocol();
                    return true;
                case ShortCutOperation.ProtocolPrevHistory:
                    manager.HangingProtocolTool.PrevProtocolHistory();
                    return true;
                case ShortCutOperation.ProtocolNextHistory:
                    manager.HangingProtocolTool.NextProtocolHistory();
                    return true;
                case ShortCutOperation.SubmitForTranscription:
                    app.FinishCurrentEncounter(FinishState.Dictated, true);
                    return true;
                case ShortCutOperation.SubmitSignReport:
                    app.FinishCurrentEncounter(FinishState.Finalized, true);
                    return true;
                case ShortCutOperation.TechnologistQAReview:
                    app.ShowQAReview(app.LastActiveWorkspace);
                    return true;
                case ShortCutOperation.SkipToNext:
                    app.SelectNextEncounter();
                    return true;
                case ShortCutOperation.NewReport:
                    app.ShowDocumentWindow(0, Forms.DocumentOpenKind.New, false);
                    return true;
                case ShortCutOperation.EditReport:
                    var draft = app.MainViewerModel.DraftList != null ? app.MainViewerModel.DraftList.Select(t => t.Data as ImageSeriesModel).FirstOrDefault(t => t != null) : null;
                    app.ShowDocumentWindow(draft != null ? draft.DocumentId : 0, draft != null ? Forms.DocumentOpenKind.Edit : Forms.DocumentOpenKind.New, false);
                    return true;
                case ShortCutOperation.OpenWorklist:
                    app.ShowWorkList(app.LastActiveWorkspace);
                    return true;
                case ShortCutOperation.NextEncounterAfterSubmission:
                    SelectNextAfterSubmission = !SelectNextAfterSubmission;
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Splits the workspace ("Screen") or the selected tile's control into col x row.
        /// </summary>
        public void Split(string target, int col, int row)
        {
            var item = AppManager.Instance.SelectedItem;
            if (string.Equals(target, "Screen", StringComparison.OrdinalIgnoreCase))
            {
                var workspace = AppManager.Instance.LastActiveWorkspace;
                if (workspace != null)
                    workspace.TileScreen.InitGrid(col, row);
            }
            else if (item != null)
            {
                item.TileControl.InitGrid(col, row);
            }
        }

        /// <summary>
        /// Applies a window level preset to the selected tile.
        /// </summary>
        public void SetWindowLevelPreset(WindowLevelItem preset)
        {
            var item = AppManager.Instance.SelectedItem;
            if (preset == null || item == null || item.Image == null)
                return;
            if (item.Image.SetWindowLevel(preset.WindowCenter, preset.WindowWidth))
                item.Draw(TileHostLayer.Image);
        }

        /// <summary>
        /// The tile shown on the toolbar changed.
        /// </summary>
        public void CurrentTileChanged(TileItem item)
        {
            CurrentTile = item;
            OnPropertyChanged("CurrentTile");
        }

        public TileItem CurrentTile { get; private set; }

        /// <summary>
        /// Keeps the linked views and the reference lines in step with the selected tile.
        /// </summary>
        public void CheckSync(TileItem item)
        {
            var manager = AppManager.Instance.ToolManager;
            manager.SyncViewTool.Check(item);
            manager.ReferenceLineTool.Check(item);
        }

        /// <summary>
        /// The graphics drawn from a tile onto the others (reference lines) follow its image;
        /// while playing only the reference lines are redrawn.
        /// </summary>
        public void CheckTileGraph(TileItem item, bool isPlaying = false)
        {
            AppManager.Instance.ToolManager.ReferenceLineTool.Check(item);
            if (!isPlaying)
                item.Draw(TileHostLayer.ImageGraph);
        }

        #endregion

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
