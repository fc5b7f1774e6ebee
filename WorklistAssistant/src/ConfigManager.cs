using System;
using System.Configuration;
using System.Linq;

namespace WorklistAssistant
{
    /// <summary>
    /// The program's settings, kept in the appSettings of its config file (WorklistAssistant.exe.config).
    /// </summary>
    public static class ConfigManager
    {
        private static Configuration _config;
        private static string _assistUrl;

        private static Configuration Config
        {
            get { return _config ?? (_config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None)); }
        }

        private static string Get(string key)
        {
            var entry = Config.AppSettings.Settings[key];
            return entry != null ? entry.Value : null;
        }

        private static void Set(string key, string value)
        {
            var settings = Config.AppSettings.Settings;
            if (settings[key] == null)
                settings.Add(key, value ?? string.Empty);
            else
                settings[key].Value = value ?? string.Empty;
            try
            {
                Config.Save(ConfigurationSaveMode.Modified);
            }
            catch (Exception e)
            {
                Logger.LogError("Save settings", e);
            }
        }

        /// <summary>
        /// Address of the worklist web service, ending in "/".
        /// </summary>
        public static string AssistUrl
        {
            get { return _assistUrl ?? (_assistUrl = Get("AssistUrl")); }
            set { _assistUrl = value; }
        }

        /// <summary>
        /// Seconds between the automatic refreshes of the worklist counts (60 when not set).
        /// </summary>
        public static int RefreshInterval
        {
            get { int seconds; return int.TryParse(Get("RefreshInterval"), out seconds) && seconds > 0 ? seconds : 60; }
        }

        /// <summary>
        /// Auth string of the master user who asked to be logged in automatically; empty when none.
        /// </summary>
        public static string AutoLoginString
        {
            get { return Get("AutoLoginString"); }
            set { Set("AutoLoginString", value); }
        }

        public static string[] GetMasterUsers()
        {
            return (Get("MasterUsers") ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Remembers a master user name for the login list and as the last user; a renamed master's
        /// new name takes the place of its old one.
        /// </summary>
        public static void AddMasterUser(string userName, string oldName = null)
        {
            var users = GetMasterUsers().Select(u => string.Equals(u, oldName, StringComparison.OrdinalIgnoreCase) ? userName : u)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (!users.Contains(userName, StringComparer.OrdinalIgnoreCase))
                users.Add(userName);
            Set("MasterUsers", string.Join(";", users));
            Set("LastUser", userName);
        }

        public static string GetLastUser()
        {
            return Get("LastUser");
        }

        public static bool AlwaysOnTop
        {
            get { return Get("AlwaysOnTop") == bool.TrueString; }
            set { Set("AlwaysOnTop", value.ToString()); }
        }

        public static bool ShowBalloons
        {
            get { return Get("ShowBalloons") != bool.FalseString; }
            set { Set("ShowBalloons", value.ToString()); }
        }

        /// <summary>
        /// Start with Windows: the program's entry in the user's Run key.
        /// </summary>
        public static bool StartWithWindows
        {
            get
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey))
                    return key != null && key.GetValue("WorklistAssistant") != null;
            }
            set
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(RunKey))
                {
                    if (value)
                        key.SetValue("WorklistAssistant", "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\"");
                    else
                        key.DeleteValue("WorklistAssistant", false);
                }
            }
        }

        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    }
}
