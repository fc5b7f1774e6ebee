/*
 * Resolves the application's folders from appSettings and falls back to fixed locations under the
 * common application data folder. The lazily created Instance computes ConfigPath once. TempPath
 * and FilesToUploadFolder are re-read and created on demand on every access. PathExpand turns
 * %SpecialFolder.Name% tokens and environment variables into real paths and anchors relative paths
 * to the executing assembly's folder.
 */
using System;
using System.IO;
using System.Configuration;

namespace DraneRia.Utils
{
    public class ConfigData
    {
        private static ConfigData _instance;

        public ConfigData()
        {
            string cfgPath = ConfigurationManager.AppSettings["ConfigPath"];
            if (string.IsNullOrEmpty(cfgPath))
                cfgPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalvovel", "Configs", "BlinkViewer");
            this.ConfigPath = PathExpand(cfgPath);
        }
        public static ConfigData Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new ConfigData();
                return _instance;
            }
        }
        public string ConfigPath { get; private set; }
        public string TempPath
        {
            get
            {
                string tempPath = PathExpand(ConfigurationManager.AppSettings["FilesTempPath"] ?? "%SpecialFolder.CommonApplicationData%\\Zalvovel\\AppData");
                // If the folder cannot be created, the getter returns Path.GetTempPath() instead
                // of passing the failure to callers; FilesToUploadFolder does the same.
                if (!Directory.Exists(tempPath))
                {
                    try
                    {
                        Directory.CreateDirectory(tempPath);
                    }
                    catch
                    {
                        tempPath = Path.GetTempPath();
                    }
                }
                return tempPath;
            }
        }
        public string FilesToUploadFolder
        {
            get
            {
                string folder = PathExpand(ConfigurationManager.AppSettings["FilesToUploadFolder"] ?? "%SpecialFolder.CommonApplicationData%\\Zalvovel\\Files\\BlinkViewer_Audio");
                if (!Directory.Exists(folder))
                {
                    try
                    {
                        Directory.CreateDirectory(folder);
                    }
                    catch
                    {
                        folder = Path.GetTempPath();
                    }
                }
                return folder;
            }
        }
        private static string SpecialFolderExpand(string pathString)
        {
            const string start = "%SpecialFolder.";
            int i = 0;
            // Case-insensitive scan for each %SpecialFolder.Name% token; a token without a closing
            // % is skipped past its prefix.
            while ((i = pathString.IndexOf(start, i, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                int j = pathString.IndexOf("%", i + start.Length);
                if (j < 0)
                    i += start.Length;
                else
                {
                    string sf = pathString.Substring(i + start.Length, j - (i + start.Length));

                    // The name is parsed as an Environment.SpecialFolder ignoring case, so an
                    // unknown name makes Enum.Parse throw.
                    string replacement =
                        global::System.Environment.GetFolderPath(
                            (Environment.SpecialFolder)Enum.Parse(typeof(Environment.SpecialFolder), sf, true));
                    pathString = pathString.Substring(0, i) + replacement + pathString.Substring(j + 1);
                    // Scanning resumes after the inserted path, so the replacement text is not
                    // scanned again; for example, %SpecialFolder.CommonApplicationData%\X becomes
                    // the common application data path followed by \X.
                    i += replacement.Length;
                }
            }
            return pathString;
        }
        public static string PathExpand(string pathString)
        {
            if (!string.IsNullOrEmpty(pathString))
            {
                pathString = Environment.ExpandEnvironmentVariables(ConfigData.SpecialFolderExpand(pathString));
                // Special folders are expanded before environment variables. A result that is
                // still relative gets the executing assembly's directory as a prefix, and null or
                // empty input is returned unchanged.
                if (!Path.IsPathRooted(Environment.ExpandEnvironmentVariables(pathString)))
                    pathString = Path.GetDirectoryName(global::System.Reflection.Assembly.GetExecutingAssembly().Location) + "\\" + pathString;
            }
            return pathString;
        }
    }
}
