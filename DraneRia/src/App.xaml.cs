using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Navigation;
using System.Windows.Threading;
using DraneRia.DataAccess;
using DraneRia.Forms;
using DraneRia.Layout;
using DraneRia.Utils;

namespace DraneRia
{
    /// <summary>
    /// The viewer application. Program creates it and calls Login, which shows the login window and,
    /// once a user is signed in, creates the AppManager (workspaces, worklist, tool windows) and
    /// runs the command line (-accession, -patient, -shared). The application ends only through
    /// Shutdown (last workspace closed, session switch, login cancelled).
    /// </summary>
    public partial class App : Application
    {
        public UserData User { get; private set; }

        public SpeechMikeListener SpeechMikeControl { get; private set; }

        public string ManualUrl { get; private set; }

        public string SupportPhone { get; private set; }

        public string UpdateUrl { get; private set; }

        /// <summary>
        /// The window dialogs are opened over: the active one, else the last active workspace.
        /// </summary>
        public Window ActiveWindow
        {
            get
            {
                var active = Windows.OfType<Window>().FirstOrDefault(t => t.IsActive);
                if (active != null)
                    return active;
                return AppManager.Instance != null && AppManager.Instance.Workspaces.Any() ? AppManager.Instance.LastActiveWorkspace : MainWindow;
            }
        }

        /// <summary>
        /// Shows the login window; on success starts the viewer and runs the commands. False when
        /// the login was cancelled.
        /// </summary>
        public bool Login(NameValueCollection arguments)
        {
            var result = LoginWindow.ShowLogin(null);
            if (result == null)
                return false;
            Start(result, arguments);
            return true;
        }

        private void Start(LoginResult result, NameValueCollection arguments)
        {
            User = result.UserData;
            ManualUrl = GetConfigValue(result, "ManualUrl");
            SupportPhone = GetConfigValue(result, "SupportPhone");
            UpdateUrl = GetConfigValue(result, "UpdateUrl");
            if (SpeechMikeControl == null)
                SpeechMikeControl = new SpeechMikeListener();

            // The first start runs before Run starts the dispatcher, so no context is set: the
            // dictation recorder takes this one to hand its device events to the UI thread.
            SynchronizationContext.SetSynchronizationContext(new DispatcherSynchronizationContext(Dispatcher));
            AppManager.CreateInstance();
            AppManager.Instance.Init();
            // Init makes one workspace per screen; nothing else shows them.
            foreach (var workspace in AppManager.Instance.Workspaces)
                workspace.Show();
            MainWindow = AppManager.Instance.LastActiveWorkspace;
            AppManager.Instance.ProcessCommands(arguments);
        }

        /// <summary>
        /// A value of the client configuration the login returned, else of the app.config.
        /// </summary>
        private static string GetConfigValue(LoginResult result, string key)
        {
            string value;
            if (result.ClientConfiguration != null && result.ClientConfiguration.TryGetValue(key, out value))
                return value;
            return ConfigurationManager.AppSettings[key];
        }

        public void ManualNavigate(object sender, RequestNavigateEventArgs e)
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Closes the reading (as on exit) and logs in again, as another user or the same one. The
        /// application ends when the new login is cancelled.
        /// </summary>
        public void ChangeCurrentUser()
        {
            if (AppManager.Instance == null || !AppManager.Instance.CanExit())
                return;
            AppManager.Instance.PrepareRelogin();
            Crypto.Instance.Init(null, null);
            User = null;
            MainWindow = null;
            var result = LoginWindow.ShowLogin(null);
            if (result == null)
            {
                Shutdown();
                return;
            }
            Start(result, null);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            if (AppManager.Instance != null && AppManager.Instance.IsInitialized)
                AppManager.Instance.Shutdown();
            if (SpeechMikeControl != null)
                SpeechMikeControl.Dispose();
            base.OnExit(e);
        }
    }
}
