/*
 * Keeps each user's viewer settings in files under the configured root folder, one subfolder per
 * user plus a "Default" folder that seeds new users. Key/value settings live in a small INI file
 * that is read in full and rewritten in full on every access, under one shared lock. Window
 * placement and grid column state are encoded as semicolon-joined strings on top of that INI
 * layer. The workspace layout is an XML-serialized object cached in a static field: LoadConfig or
 * SaveConfig must run before GetWorkspaceDimension or GetPanelsVisibility can return a saved
 * layout. Whole folders are copied to export, import, reset to defaults, or seed a new user.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using DraneRia.Forms;
using DraneRia.Layout.Elements;
using DraneRia.Utils;
using NLog;

namespace DraneRia.Layout
{
    /// <summary>
    /// The viewer's configuration files. Under ConfigPath (app.config) each user has a folder
    /// with the settings file (Settings.ini: sections of key=value, as private profile strings),
    /// the workspace layout (Workarea.xml, the DTOs of WorkareaConfigFile.cs) and the files of the
    /// tools (shortcuts, protocols...). The folder "Default" holds what new users start with.
    /// </summary>
    public static class WorkareaConfigManager
    {
        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private const string SettingsFileName = "Settings.ini";
        private const string WorkareaFileName = "Workarea.xml";
        private const string DefaultFolder = "Default";
        private const string ParamsSection = "Params";

        /// <summary>
        /// Guards the read-modify-write cycle of the INI files, so two writers cannot interleave
        /// and lose each other's keys. The lock is re-entrant, so nested locking on the same thread
        /// is harmless.
        /// </summary>
        private static readonly object _fileLock = new object();
        /// <summary>
        /// The cached workspace layout, set by LoadConfig and by each successful SaveConfig; while
        /// it is null, GetWorkspace finds nothing.
        /// </summary>
        private static WorkAreaConfig _workArea;

        /// <summary>
        /// The follow-up request and addendum buttons (shown unless hidden).
        /// </summary>
        public static Visibility FollowUpVisibility = Visibility.Visible;
        public static Visibility AddendumVisibility = Visibility.Visible;

        #region Paths

        private static string UserName
        {
            get
            {
                var app = Application.Current as App;
                // With no running App, no user, or an empty user name, every path resolves to the
                // "Default" folder, so reads and writes made before login act on the default
                // settings.
                return app != null && app.User != null && !string.IsNullOrEmpty(app.User.UserName) ? app.User.UserName : DefaultFolder;
            }
        }

        /// <summary>
        /// The folder of the logged-in user (create: made when missing).
        /// </summary>
        public static string UserConfigPath(bool create)
        {
            return GetPath(Path.Combine(ConfigData.Instance.ConfigPath, SafeName(UserName)), create);
        }

        public static string DefaultConfigPath(bool create)
        {
            return GetPath(Path.Combine(ConfigData.Instance.ConfigPath, DefaultFolder), create);
        }

        /// <summary>
        /// Directory.CreateDirectory is only reached when asked, so read-only callers never create
        /// empty folders; CheckDefaultSettings depends on this to detect a brand-new user.
        /// </summary>
        private static string GetPath(string path, bool create)
        {
            if (create && !Directory.Exists(path))
                Directory.CreateDirectory(path);
            return path;
        }

        private static string SafeName(string name)
        {
            // Replaces every character that is invalid in a file name with '_', so a user name
            // such as "a\b" maps to the folder "a_b". Two different names can therefore share one
            // folder.
            return new string(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }

        #endregion

        #region Private profile strings (Settings.ini)

        /// <summary>
        /// As GetPrivateProfileInt, the leading whole number: a width saved as "312.5" reads 312.
        /// </summary>
        public static int ReadPrivateInt(string section, string key, int defaultValue)
        {
            int value;
            // Takes only an optional sign and leading digits: "312.5" matches "312", "-7px"
            // matches "-7", and "abc" gives an empty match, so TryParse fails and the default is
            // returned.
            var match = System.Text.RegularExpressions.Regex.Match(ReadPrivateString(section, key, null) ?? string.Empty, @"^\s*-?\d+");
            // A number too large for int also fails TryParse, so "99999999999" returns the default
            // instead of throwing.
            return int.TryParse(match.Value, out value) ? value : defaultValue;
        }

        public static string ReadPrivateString(string section, string key, string defaultValue)
        {
            string value;
            lock (_fileLock)
            {
                // Passing false keeps a read from creating the user's folder; a missing file
                // simply yields an empty dictionary and therefore the default value.
                var ini = ReadIni(Path.Combine(UserConfigPath(false), SettingsFileName));
                Dictionary<string, string> values;
                return ini.TryGetValue(section, out values) && values.TryGetValue(key, out value) ? value : defaultValue;
            }
        }

        /// <summary>
        /// Writes a value of the user's settings; a null value removes the key.
        /// </summary>
        public static void SavePrivateString(string section, string key, string value)
        {
            // Unlike reads, a write creates the user's folder first, because WriteIni writes the
            // file in place.
            WriteIni(Path.Combine(UserConfigPath(true), SettingsFileName), section, key, value);
        }

        /// <summary>
        /// Removes a whole section of the user's settings.
        /// </summary>
        public static void SavePrivateString(string section, string key)
        {
            // Passing a null key is what makes WriteIni drop the whole section; the key argument
            // of this overload is not used beyond that.
            WriteIni(Path.Combine(UserConfigPath(true), SettingsFileName), section, key, null);
        }

        /// <summary>
        /// Writes a value of the default settings (the ones new users start with) and of the
        /// user's; a null value removes the key.
        /// </summary>
        public static void SaveDefaultString(string section, string key, string value)
        {
            // The same value goes to both files, so the current user sees it at once and new users
            // start with it.
            WriteIni(Path.Combine(DefaultConfigPath(true), SettingsFileName), section, key, value);
            SavePrivateString(section, key, value);
        }

        public static int ReadIntParam(string name, int defaultValue)
        {
            return ReadPrivateInt(ParamsSection, name, defaultValue);
        }

        public static bool ReadBoolParam(string name, bool defaultValue)
        {
            // Any nonzero stored number counts as true, so "1", "2" and "-1" all read as true; a
            // missing or non-numeric value falls back to the default, mapped to 1 or 0.
            return ReadPrivateInt(ParamsSection, name, defaultValue ? 1 : 0) != 0;
        }

        public static void SaveStringParam(string name, string value)
        {
            SavePrivateString(ParamsSection, name, value);
        }

        public static void SaveBoolParam(string name, bool value)
        {
            SavePrivateString(ParamsSection, name, value ? "1" : "0");
        }

        /// <summary>
        /// Parses sections and key=value pairs into case-insensitive dictionaries. Lines before the
        /// first header, lines with no '=' or a leading '=', and comments are all ignored. A
        /// repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> ReadIni(string fileName)
        {
            var result = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(fileName))
                return result;
            Dictionary<string, string> section = null;
            foreach (var rawLine in File.ReadAllLines(fileName, Encoding.UTF8))
            {
                var line = rawLine.Trim();
                // Each line has already been trimmed, so indented headers are accepted and
                // trailing spaces of a value are lost.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2);
                    // A header that appears twice merges into the first section instead of
                    // replacing it.
                    if (!result.TryGetValue(name, out section))
                        result[name] = section = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else if (section != null && line.IndexOf('=') > 0)
                {
                    int i = line.IndexOf('=');
                    // Splits at the first '=' only, so a value may itself contain '='; the key is
                    // trimmed and the value is unescaped.
                    section[line.Substring(0, i).Trim()] = Unescape(line.Substring(i + 1));
                }
            }
            return result;
        }

        private static void WriteIni(string fileName, string section, string key, string value)
        {
            // The whole file is reread inside the lock, so the rewrite starts from the latest
            // content on disk, not from a cached copy.
            lock (_fileLock)
            {
                var ini = ReadIni(fileName);
                Dictionary<string, string> values;
                // A null key removes the section, and a null value removes just that key; a
                // section left empty is still written as a bare header.
                if (key == null)
                {
                    ini.Remove(section);
                }
                else
                {
                    if (!ini.TryGetValue(section, out values))
                        ini[section] = values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    if (value == null)
                        values.Remove(key);
                    else
                        values[key] = value;
                }
                // The file is regenerated from the dictionaries, so any line ReadIni ignored, such
                // as a comment, is gone after the first write.
                var sb = new StringBuilder();
                foreach (var s in ini)
                {
                    sb.AppendLine("[" + s.Key + "]");
                    foreach (var v in s.Value)
                        sb.AppendLine(v.Key + "=" + Escape(v.Value));
                }
                // Overwrites the whole file in one call; if this throws, the exception reaches the
                // caller.
                File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
            }
        }

        /// <summary>
        /// Values may hold line breaks and tabs (plug-in lists, grid filters).
        /// </summary>
        private static string Escape(string value)
        {
            // Backslashes are doubled first so the escapes added next are not doubled too: a value
            // "a\nb" with a real line break is stored as the six characters a\nb.
            return value.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");
        }

        private static string Unescape(string value)
        {
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                // A backslash followed by n, r or t restores that control character, and any other
                // escaped character is kept as is, so "\\" becomes "\". A lone backslash at the
                // very end is copied unchanged.
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    i++;
                    sb.Append(value[i] == 'n' ? '\n' : value[i] == 'r' ? '\r' : value[i] == 't' ? '\t' : value[i]);
                }
                else
                {
                    sb.Append(value[i]);
                }
            }
            return sb.ToString();
        }

        #endregion

        #region Windows and grids

        /// <summary>
        /// Stores position, size and state of a window under its name.
        /// </summary>
        public static void SaveWindowPlacement(Window window, string name)
        {
            // While maximized or minimized, the window's own Left/Top/size are not its normal
            // bounds, so RestoreBounds is stored; that lets a maximized window still restore to a
            // sensible size.
            var bounds = window.WindowState == WindowState.Normal ? new Rect(window.Left, window.Top, window.ActualWidth, window.ActualHeight) : window.RestoreBounds;
            // Empty bounds, as on a window that was never shown, would store nothing useful, so
            // nothing is saved.
            if (bounds.IsEmpty)
                return;
            // Stored as "left;top;width;height;state", for example "100;50;800;600;2" for a
            // maximized window. The numbers are formatted and later parsed with the current
            // culture.
            SavePrivateString(name, "Placement", string.Join(";", bounds.Left, bounds.Top, bounds.Width, bounds.Height, (int)window.WindowState));
        }

        /// <summary>
        /// Restores a window stored by SaveWindowPlacement; false when none was stored.
        /// </summary>
        public static bool LoadWindowPlacement(Window window, string name)
        {
            var values = (ReadPrivateString(name, "Placement", null) ?? string.Empty).Split(';');
            double left, top, width, height;
            int state;
            // Anything other than exactly five parsable parts, including a missing key (an empty
            // string splits into one part), returns false and leaves the window untouched.
            if (values.Length != 5 || !double.TryParse(values[0], out left) || !double.TryParse(values[1], out top) || !double.TryParse(values[2], out width)
                || !double.TryParse(values[3], out height) || !int.TryParse(values[4], out state))
                return false;
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = left;
            window.Top = top;
            // A window that cannot be resized keeps its designed size, and only its position is
            // restored.
            if (window.ResizeMode != ResizeMode.NoResize)
            {
                window.Width = width;
                window.Height = height;
            }
            // Only Maximized is restored as is; a window saved while minimized reopens in the
            // normal state.
            window.WindowState = state == (int)WindowState.Maximized ? WindowState.Maximized : WindowState.Normal;
            return true;
        }

        /// <summary>
        /// Stores order, width, visibility, sort and filter of a grid's columns.
        /// </summary>
        public static void SaveGrid(DataGrid grid, int index)
        {
            // The index lets one grid keep several column setups: a grid named Studies with index
            // 1 uses the section "Studies1".
            string section = grid.Name + index;
            // Clears the section first, so entries of columns that no longer exist do not linger.
            SavePrivateString(section, null);
            foreach (var column in grid.Columns)
            {
                // The key is the column's sort path, or its display index when it has none. The
                // value holds display index, width, 1 or 0 for visible, sort direction, and the
                // filter text kept in HeaderStringFormat, which may contain line breaks that
                // WriteIni escapes.
                SavePrivateString(section, column.SortMemberPath ?? column.DisplayIndex.ToString(), string.Join(";",
                    column.DisplayIndex, column.ActualWidth, column.Visibility == Visibility.Visible ? 1 : 0,
                    column.SortDirection == null ? "" : column.SortDirection.ToString(), column.HeaderStringFormat ?? ""));
            }
        }

        /// <summary>
        /// Restores what SaveGrid stored (applyFilter: sort and filter too) and sorts/filters
        /// the grid's list.
        /// </summary>
        public static void LoadGrid(DataGrid grid, int index, bool applyFilter = true)
        {
            string section = grid.Name + index;
            foreach (var column in grid.Columns)
            {
                var value = ReadPrivateString(section, column.SortMemberPath ?? column.DisplayIndex.ToString(), null);
                if (value == null)
                    continue;
                // The split stops at five parts, so a filter holding ';' stays whole in the last
                // part.
                var parts = value.Split(new[] { ';' }, 5);
                int displayIndex, visible;
                double width;
                // Entries with fewer than five parts are skipped as a whole; after that, each
                // field is applied only if it parses, so one bad field does not block the others.
                if (parts.Length < 5)
                    continue;
                // An out-of-range display index would throw when assigned, so only indexes within
                // the current column count are applied.
                if (int.TryParse(parts[0], out displayIndex) && displayIndex >= 0 && displayIndex < grid.Columns.Count)
                    column.DisplayIndex = displayIndex;
                if (double.TryParse(parts[1], out width) && width > 0)
                    column.Width = new DataGridLength(width);
                if (int.TryParse(parts[2], out visible))
                    column.Visibility = visible != 0 ? Visibility.Visible : Visibility.Collapsed;
                if (applyFilter)
                {
                    ListSortDirection direction;
                    // An empty sort field fails Enum.TryParse and clears the sort direction, so a
                    // column saved unsorted becomes unsorted again.
                    column.SortDirection = Enum.TryParse(parts[3], out direction) ? direction : (ListSortDirection?)null;
                    column.HeaderStringFormat = string.IsNullOrEmpty(parts[4]) ? null : parts[4];
                }
            }
            // Sorting and filtering of the list happen only after every column has been restored,
            // so all the filters are applied together.
            if (applyFilter)
                SortFilterGrid(grid);
        }

        /// <summary>
        /// Sorts and filters the list shown in a grid as its columns say (sort direction, filter
        /// values kept in HeaderStringFormat one per line).
        /// </summary>
        public static void SortFilterGrid(DataGrid grid)
        {
            var list = grid.DataContext as ViewModels.RadiologyBaseList;
            if (list == null)
                return;
            // Only the first column with a direction drives the sort; when none has one, the sort
            // path is null and the direction is Ascending.
            var sortColumn = grid.Columns.FirstOrDefault(t => t.SortDirection != null);
            // Each filter looks up the RadiologyItemModel property named by the column's sort
            // path, and the filter text is split into one value per line.
            list.SortFilter(sortColumn?.SortMemberPath, sortColumn?.SortDirection ?? ListSortDirection.Ascending,
                grid.Columns.Where(t => !string.IsNullOrEmpty(t.HeaderStringFormat)).Select(t => new ViewModels.RadiologyBaseList.GridFilter
                {
                    Property = typeof(ViewModels.RadiologyItemModel).GetProperty(t.SortMemberPath),
                    Values = t.HeaderStringFormat.Split('\n')
                }).ToArray());
        }

        #endregion

        #region Workspaces

        /// <summary>
        /// Reads the workspace layout of the user (or the default one).
        /// </summary>
        public static void LoadConfig()
        {
            // Falls back from the user's file to the default one, then to an empty layout;
            // ReadWorkArea returns null for a missing or unreadable file, so a corrupt user file
            // also falls back to the default.
            _workArea = ReadWorkArea(Path.Combine(UserConfigPath(false), WorkareaFileName))
                ?? ReadWorkArea(Path.Combine(DefaultConfigPath(false), WorkareaFileName))
                ?? new WorkAreaConfig();
        }

        /// <summary>
        /// Saves the layout of the workspaces for the user, or as the default (toDefault).
        /// </summary>
        public static void SaveConfig(List<WorkareaWindow> workspaces, bool toDefault)
        {
            var config = new WorkAreaConfig();
            config.AddRange(workspaces.Select(t => new WorkspaceConfig(t)));
            try
            {
                var serializer = new XmlSerializer(typeof(WorkAreaConfig));
                // FileMode.Create truncates an existing file, so a failure during serialization
                // can leave a partial file behind.
                using (var stream = new FileStream(Path.Combine(toDefault ? DefaultConfigPath(true) : UserConfigPath(true), WorkareaFileName), FileMode.Create))
                    serializer.Serialize(stream, config);
                // The cache is replaced only after the file was written, so a failed save keeps
                // the earlier layout in memory.
                _workArea = config;
            }
            catch (Exception ex)
            {
                SaveSettingsError(ex);
            }
        }

        private static WorkAreaConfig ReadWorkArea(string fileName)
        {
            if (!File.Exists(fileName))
                return null;
            // Deserialization errors are logged rather than shown, because LoadConfig handles the
            // null by trying the next source.
            try
            {
                using (var stream = File.OpenRead(fileName))
                    return (WorkAreaConfig)new XmlSerializer(typeof(WorkAreaConfig)).Deserialize(stream);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Read " + fileName);
                return null;
            }
        }

        /// <summary>
        /// Returns the first saved workspace with that index, or null when nothing has been loaded
        /// or saved.
        /// </summary>
        private static WorkspaceConfig GetWorkspace(int index)
        {
            return _workArea != null ? _workArea.FirstOrDefault(t => t.Index == index) : null;
        }

        /// <summary>
        /// The saved layout of a workspace (its tiles, panels and toolbars); null when none was
        /// saved.
        /// </summary>
        public static WorkspaceConfig GetWorkspaceDimension(int index)
        {
            return GetWorkspace(index);
        }

        /// <summary>
        /// Restores the panels and toolbars of a workspace as SaveConfig stored them.
        /// </summary>
        public static void GetPanelsVisibility(WorkareaWindow workspace)
        {
            // With nothing saved, a new WorkspaceConfig supplies the values used below.
            var config = GetWorkspace(workspace.WorkSpaceIndex) ?? new WorkspaceConfig();
            // Bars is a set of flags: 2 for the toolbar, 4 for the main panel, 8 for the hanging
            // protocol navigator. For example, Bars = 6 checks the toolbar and main panel and
            // unchecks the navigator.
            workspace.ToolbarItem.IsChecked = (config.Bars & 2) != 0;
            workspace.MainPanelItem.IsChecked = (config.Bars & 4) != 0;
            workspace.HangingProtocolNavigator.IsChecked = (config.Bars & 8) != 0;
            workspace.ToolsBar.IsLocked = config.ToolBarLocked;
            if (config.ToolPanels != null)
            {
                // Saved tool panels whose index falls outside the workspace's current toolbars are
                // skipped, not failed.
                foreach (var panel in config.ToolPanels.Where(t => t.Index >= 0 && t.Index < workspace.ToolsBar.ToolBars.Count))
                {
                    var toolBar = workspace.ToolsBar.ToolBars[panel.Index];
                    toolBar.Band = panel.Band;
                    toolBar.BandIndex = panel.BandIndex;
                    toolBar.Visibility = panel.Visible ? Visibility.Visible : Visibility.Collapsed;
                    // A stored width of zero or less leaves the toolbar at its own width.
                    if (panel.Width > 0)
                        toolBar.Width = panel.Width;
                }
            }
            // The list width is kept in the panel's Tag and also passed to SetThumbPanelPosition
            // together with the thumbnail position.
            workspace.EncounterPanel.Tag = config.ListWidth;
            workspace.SetThumbPanelPosition(config.ThumbPos, config.ListWidth);
        }

        #endregion

        #region Settings (save as default, export, import)

        /// <summary>
        /// A new user starts with the default settings.
        /// </summary>
        public static void CheckDefaultSettings()
        {
            try
            {
                string userPath = UserConfigPath(false);
                string defaultPath = DefaultConfigPath(false);
                // Copies only when the user has no folder yet, so an existing user's settings are
                // never overwritten here. Errors are only logged, without a dialog.
                if (!Directory.Exists(userPath) && Directory.Exists(defaultPath))
                    CopyFiles(defaultPath, UserConfigPath(true));
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Default settings");
            }
        }

        /// <summary>
        /// Saves the user's settings as the default (no path) or exports them to a folder.
        /// </summary>
        public static bool SaveSettings(string path = null)
        {
            try
            {
                // The open layout to the user's files, which are then copied.
                AppManager.Instance.SaveConfig(false);
                // These three calls write the current layout, tool settings and shortcuts into the
                // user's folder, so the copy that follows includes unsaved changes.
                AppManager.Instance.ToolManager.SaveToolSettings();
                AppManager.Instance.ShortCutConfig.Save();
                // Top-level files are copied and overwritten; subfolders are not copied.
                CopyFiles(UserConfigPath(true), path ?? DefaultConfigPath(true));
                return true;
            }
            catch (Exception ex)
            {
                SaveSettingsError(ex);
                return false;
            }
        }

        /// <summary>
        /// Replaces the user's settings by the default ones (no path) or imports them from a
        /// folder, and takes them into use.
        /// </summary>
        public static bool LoadSettings(string path = null)
        {
            try
            {
                string source = path ?? DefaultConfigPath(false);
                // A missing or empty source folder is turned into an exception, so the shared
                // handler reports it and the user's files stay as they were.
                if (!Directory.Exists(source) || !Directory.EnumerateFiles(source).Any())
                    throw new DirectoryNotFoundException("No settings in " + source);
                CopyFiles(source, UserConfigPath(true));
                // The files are copied first and then reloaded: settings, shortcuts, and then each
                // open workspace's layout.
                AppManager.Instance.LoadSettings();
                AppManager.Instance.ShortCutConfig.Load();
                foreach (var workspace in AppManager.Instance.Workspaces)
                    workspace.LoadLayout();
                // The reference line and sync view toggles, as Init takes them once the workspaces exist.
                AppManager.Instance.ToolManager.ReferenceLineTool.IsChecked = ReadBoolParam("RefLines", false);
                AppManager.Instance.ToolManager.SyncViewTool.IsChecked = ReadBoolParam("SynchroView", false);
                return true;
            }
            catch (Exception ex)
            {
                SaveSettingsError(ex);
                return false;
            }
        }

        /// <summary>
        /// Creates the target folder if needed and overwrites files of the same name. Files already
        /// in the target that the source lacks are kept.
        /// </summary>
        private static void CopyFiles(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }

        /// <summary>
        /// Logs the error and shows its message over the active window; when called during startup,
        /// before any window is active, that reference is null.
        /// </summary>
        public static void SaveSettingsError(Exception ex)
        {
            _logger.Error(ex, "Settings");
            MessageDialogs.Show(((App)Application.Current).ActiveWindow, "Settings error:\n" + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
        }

        #endregion
    }
}
