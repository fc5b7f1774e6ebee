/*
 * Runs the client's session: it logs a master user in through DataAccess, keeps its accounts and
 * their worklist counts in MainModel, and drives the main, settings and profile windows and the
 * viewer. MainModel stays null until an authentication callback gets a user, and ShowMainWindow
 * and Refresh do nothing useful before then. CreateInstance must run before Instance is read, or
 * Instance is null. The first ShowMainWindow after login creates the main window and a timer that
 * calls Refresh. Each RefreshItem reads one account's counts, and when the total grows Notify
 * flashes the window in the task bar until NotifyStop is called.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace WorklistAssistant
{
    /// <summary>
    /// Runs the program: login, the master user and its accounts (through DataAccess), the windows and
    /// the viewer. Every DataAccess callback runs on the UI thread, because the calls are awaited there.
    /// </summary>
    public class AppManager
    {
        /// <summary>
        /// Set only by CreateInstance, and replaced by a new object if that is called again.
        /// </summary>
        private static AppManager _instance;

        private readonly DataAccess _dataAccess = new DataAccess();
        /// <summary>
        /// Sent with every authentication call as the client's name and assembly version.
        /// </summary>
        private readonly string _version = "WorklistAssistant " + Assembly.GetExecutingAssembly().GetName().Version;
        /// <summary>
        /// Set by Notify and cleared by NotifyStop, so a stop request is sent only after a flash
        /// was started.
        /// </summary>
        private bool _flashing;

        public static AppManager Instance
        {
            get { return _instance; }
        }

        public static void CreateInstance()
        {
            _instance = new AppManager();
        }

        public static void LogInfo(string content)
        {
            Logger.LogInfo(content);
        }

        public static void LogError(string title, Exception error)
        {
            Logger.LogError(title, error);
        }

        public MainModel MainModel { get; private set; }

        public Window MainWindow { get; private set; }

        /// <summary>
        /// Shows the main window (after login) and brings it forward; before login it brings the login
        /// window forward. The first showing reads the worklist counts and starts their timed refresh.
        /// </summary>
        public void ShowMainWindow(bool refresh)
        {
            // A null MainModel means no login has succeeded yet.
            if (MainModel == null)
            {
                var login = ((App)Application.Current).LoginWindow;
                if (login != null && login.IsVisible)
                    login.Activate();
                return;
            }
            // The window and its timer are created only once, so the refresh interval is read
            // once: with RefreshInterval unset, Refresh runs every 60 seconds for the life of the
            // program.
            if (MainWindow == null)
            {
                MainWindow = new MainWindow { Topmost = ConfigManager.AlwaysOnTop };
                Application.Current.MainWindow = MainWindow;
                // From now on the counts are read again on a timer (a running timer is held by the dispatcher).
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(ConfigManager.RefreshInterval) };
                timer.Tick += (s, e) => Refresh();
                timer.Start();
            }
            MainWindow.Show();
            // A minimized window is first restored to normal size, then activated.
            if (MainWindow.WindowState == WindowState.Minimized)
                MainWindow.WindowState = WindowState.Normal;
            MainWindow.Activate();
            if (refresh)
                Refresh();
        }

        public void Login(string userName, string password, bool remember, Action<bool, string> postAction)
        {
            // GetAuthString turns the typed name and password into the credentials string that
            // Authenticate sends.
            Authenticate(false, _dataAccess.GetAuthString(userName, password), remember, postAction);
        }

        public void AutoLogin(string autoString, Action<bool, string> postAction)
        {
            // remember is true so the stored auto-login string is written back after a successful
            // login.
            Authenticate(true, autoString, true, postAction);
        }

        /// <summary>
        /// async void, so nothing can await it or catch its exceptions; every failure is reported
        /// through postAction(false, message) instead. MainModel is set before postAction(true,
        /// ...), so the caller can open the main window at once.
        /// </summary>
        private async void Authenticate(bool isAuto, string authString, bool remember, Action<bool, string> postAction)
        {
            try
            {
                await _dataAccess.Authenticate(isAuto, authString, _version, (user, msg) =>
                {
                    if (user == null)
                    {
                        postAction(false, msg);
                        return;
                    }
                    MainModel = new MainModel(user);
                    _dataAccess.SetMasterUser(user);
                    ConfigManager.AddMasterUser(user.UserName);
                    // With remember false the stored string is cleared; ConfigManager.Set writes
                    // null as an empty string.
                    ConfigManager.AutoLoginString = remember ? user.AuthString : null;
                    postAction(true, msg);
                });
            }
            catch (Exception e)
            {
                LogError("Login", e);
                postAction(false, e.Message);
            }
        }

        public async void AddMaster(string userName, string password, Action<bool, string> postAction)
        {
            try
            {
                await _dataAccess.AddMaster(userName, password, postAction);
            }
            catch (Exception e)
            {
                LogError("AddMaster", e);
                postAction(false, e.Message);
            }
        }

        /// <summary>
        /// postAction gets null on success, else the error text.
        /// </summary>
        public async void EditMaster(string oldPwd, string newName, string newPwd, Action<string> postAction)
        {
            try
            {
                // Read before the call because UpdateUser replaces the name, and AddMasterUser
                // needs the old name to replace it in the saved list.
                var oldName = MainModel.MasterUser.UserName;
                await _dataAccess.EditMaster(oldName, oldPwd, newName, newPwd, (authString, msg) =>
                {
                    if (authString == null)
                    {
                        postAction(msg ?? "The profile could not be changed.");
                        return;
                    }
                    // Checked before any change, so auto-login stays on only if it was on, now
                    // with the new auth string.
                    var wasAuto = !string.IsNullOrEmpty(ConfigManager.AutoLoginString);
                    MainModel.UpdateUser(newName, authString);
                    _dataAccess.SetMasterUser(MainModel.MasterUser);
                    ConfigManager.AddMasterUser(newName, oldName);
                    if (wasAuto)
                        ConfigManager.AutoLoginString = authString;
                    postAction(null);
                });
            }
            catch (Exception e)
            {
                LogError("EditMaster", e);
                postAction(e.Message);
            }
        }

        public async void SetWorklistUser(int id, string userName, string password, Action<RadUser, string> postAction)
        {
            try
            {
                await _dataAccess.SetWorklistUser(id, userName, password, (user, msg) =>
                {
                    // The caller gets the account before its counts are read; RefreshItem returns
                    // at once when no item of MainModel.Users matches.
                    var radUser = DataTranslator.ServiceToBusiness(user);
                    postAction(radUser, msg);
                    if (radUser != null)
                        RefreshItem(MainModel.Users.FirstOrDefault(i => i.Data == radUser));
                });
            }
            catch (Exception e)
            {
                LogError("SetWorklistUser", e);
                postAction(null, e.Message);
            }
        }

        public async void DeleteWorklistUser(int id, Action<bool, string> postAction)
        {
            try
            {
                // A failure without server text gets a default message; on success msg is passed
                // on unchanged.
                await _dataAccess.DeleteWorklistUser(id, (success, msg) =>
                    postAction(success, success ? msg : msg ?? "The account could not be deleted."));
            }
            catch (Exception e)
            {
                LogError("DeleteWorklistUser", e);
                postAction(false, e.Message);
            }
        }

        /// <summary>
        /// Reads the worklist counts of every account again.
        /// </summary>
        public void Refresh()
        {
            if (MainModel == null)
                return;
            // Accounts without data are skipped; ToList copies the list before the loop, so the
            // loop does not run over the live collection.
            foreach (var item in MainModel.Users.Where(i => i.Data != null).ToList())
                RefreshItem(item);
        }

        private async void RefreshItem(WorklistItemModel item)
        {
            if (item == null)
                return;
            try
            {
                // Uses the account's own Access, so each account is read with its own credentials
                // and address.
                await _dataAccess.GetWorklistInfo(item.Data.Access, (info, msg) =>
                {
                    // When no info comes back, the old counts stay on screen.
                    if (info == null)
                        return;
                    // The total before and after the reload decides the notification: for example
                    // 2 + 1 + 3 = 6 before and 7 after calls Notify, while 6 or fewer after does
                    // not.
                    var old = item.Items.Sum(s => s.CountStat + s.CountUrgent + s.CountRegular);
                    item.Items.Clear();
                    foreach (var reading in DataTranslator.ServiceToBusiness(info))
                        item.Items.Add(new SubItemModel(reading, item));
                    if (item.Items.Sum(s => s.CountStat + s.CountUrgent + s.CountRegular) > old)
                        Notify();
                });
            }
            catch (Exception e)
            {
                LogError("GetWorklistInfo", e);
            }
        }

        /// <summary>
        /// New studies arrived: flash the main window in the task bar while it is in the background.
        /// </summary>
        private void Notify()
        {
            // No flash when balloons are turned off in settings, the window was never created, or
            // it is already in front.
            if (!ConfigManager.ShowBalloons || MainWindow == null || MainWindow.IsActive)
                return;
            var info = new Win32.FLASHWINFO
            {
                hwnd = new WindowInteropHelper(MainWindow).Handle,
                dwFlags = Win32.FLASHW_ALL | Win32.FLASHW_TIMERNOFG,
            };
            // FlashWindowEx requires cbSize to hold the size of the struct, so it is set after the
            // struct is filled.
            info.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(info);
            Win32.FlashWindowEx(ref info);
            _flashing = true;
        }

        public void NotifyStop()
        {
            // Does nothing unless Notify started a flash.
            if (!_flashing || MainWindow == null)
                return;
            var info = new Win32.FLASHWINFO
            {
                hwnd = new WindowInteropHelper(MainWindow).Handle,
                dwFlags = Win32.FLASHW_STOP,
            };
            info.cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf(info);
            Win32.FlashWindowEx(ref info);
            _flashing = false;
        }

        /// <summary>
        /// Opens the account's worklist (0 = its own, else the reading team) in the running viewer.
        /// </summary>
        public void RunViewer(RadUser user, int teamId)
        {
            if (user == null)
                return;
            // The team id is also passed as the -shared argument; a false result means the message
            // could not be delivered to a viewer.
            if (!((App)Application.Current).SendViewerMessage(user, teamId, "-shared=" + teamId))
                MessageDialogs.Show(MainWindow, "The viewer is not running.", "Viewer", MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public void ShowSettingsWindow()
        {
            // The check boxes start from the current settings, and the settings are written only
            // when the dialog returns true.
            var window = new SettingsWindow { Owner = MainWindow };
            window.StartCheck.IsChecked = ConfigManager.StartWithWindows;
            window.LoginCheck.IsChecked = !string.IsNullOrEmpty(ConfigManager.AutoLoginString);
            window.TopCheck.IsChecked = ConfigManager.AlwaysOnTop;
            window.BalloonCheck.IsChecked = ConfigManager.ShowBalloons;
            if (window.ShowDialog() != true)
                return;
            ConfigManager.StartWithWindows = window.StartCheck.IsChecked == true;
            // Checking the box stores the current master's auth string; unchecking it clears the
            // stored one.
            ConfigManager.AutoLoginString = window.LoginCheck.IsChecked == true ? MainModel.MasterUser.AuthString : null;
            ConfigManager.AlwaysOnTop = window.TopCheck.IsChecked == true;
            ConfigManager.ShowBalloons = window.BalloonCheck.IsChecked == true;
            // The new AlwaysOnTop value is applied to the open window at once, not only to windows
            // created later.
            MainWindow.Topmost = ConfigManager.AlwaysOnTop;
        }

        public void ShowProfileWindow()
        {
            var window = new ProfileWindow { Owner = MainWindow };
            ((EditProfileModel)window.DataContext).UserName = MainModel.MasterUser.UserName;
            window.ShowDialog();
        }

        public void Shutdown()
        {
            Application.Current.Shutdown();
        }
    }
}
