using System;
using System.Configuration;
using System.IO;
using ObnoRa.Client.Classes;

namespace ObnoRa.Source
{
    /// <summary>
    /// The provider's settings, read from the appSettings of ObnoRa.exe.config. Paths may hold
    /// %VARIABLES%; relative ones are taken from ProgramDataPath, which itself is taken from the
    /// program's folder when relative.
    /// </summary>
    public static class ConfigManager
    {
        public static readonly string LoginUrl = Read("LoginUrl", "http://127.0.0.1/");
        public static readonly string ProgramDataPath = FullPath(Read("ProgramDataPath", "Data"),
            AppDomain.CurrentDomain.BaseDirectory);
        public static readonly string StoreFilesPath = FullPath(Read("StoreFilesPath", "Store"), ProgramDataPath);
        public static readonly string UploadTaskPath = FullPath(Read("UploadTaskPath", "Upload"), ProgramDataPath);
        public static readonly int DownloadThreadCount = Math.Max(1, ReadInt("DownloadThreadCount", 3));
        public static readonly int DownloadAttemptCount = Math.Max(1, ReadInt("DownloadAttemptCount", 3));
        public static readonly int StoreFilesDays = ReadInt("StoreFilesDays", 14);
        public static readonly int MinFreeSpaceMb = ReadInt("MinFreeSpaceMb", 1024);

        private static readonly UpdateIntervalEnum ConfigUpdateMinutes =
            (UpdateIntervalEnum)ReadInt("WorklistUpdateMinutes", (int)UpdateIntervalEnum.Minute_5);
        private static readonly AutoFetchType ConfigAutoFetch =
            Enum.TryParse(Read("AutoFetch", null), out AutoFetchType fetch) ? fetch : AutoFetchType.WorklistRelevantHistory;

        /// <summary>The viewer's ping may change these two for the signed-in user.</summary>
        public static UpdateIntervalEnum WorklistUpdateMinutes = ConfigUpdateMinutes;
        public static AutoFetchType AutoFetch = ConfigAutoFetch;

        private static string Read(string key, string defaultValue)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? defaultValue : value;
        }

        private static int ReadInt(string key, int defaultValue)
        {
            return int.TryParse(Read(key, null), out var value) ? value : defaultValue;
        }

        private static string FullPath(string path, string basePath)
        {
            path = Environment.ExpandEnvironmentVariables(path);
            return Path.GetFullPath(Path.IsPathRooted(path) ? path : Path.Combine(basePath, path));
        }

        /// <summary>A new user starts from the configured interval and auto download, not the last user's.</summary>
        public static void CurrentUserChanged()
        {
            WorklistUpdateMinutes = ConfigUpdateMinutes;
            AutoFetch = ConfigAutoFetch;
            Logger.LogInfo("Settings: store " + StoreFilesPath + ", uploads " + UploadTaskPath + ", worklist every " +
                           (int)WorklistUpdateMinutes + " min, auto download " + AutoFetch);
        }

        /// <summary>
        /// Whether the worklist's own downloading takes this encounter: the worklist encounters,
        /// their relevant history or all history, as the viewer's auto-fetch setting says.
        /// </summary>
        public static bool CanAutoDownload(Encounter encounter)
        {
            switch (AutoFetch)
            {
                case AutoFetchType.WorklistHistory:
                    return encounter.Type != EncounterType.Unknown;
                case AutoFetchType.WorklistRelevantHistory:
                    return encounter.Type == EncounterType.Current || encounter.Type == EncounterType.RelevantHistory;
                case AutoFetchType.WorklistOnly:
                    return encounter.Type == EncounterType.Current;
                default:
                    return false;
            }
        }
    }

    public enum EncounterType
    {
        Unknown = 0,
        Current = 1,
        RelevantHistory = 2,
        OtherHistory = 3
    }

    public delegate void TaskFinishedHandler(TaskData task);
}

// ProviderManager and ProcessorWorklist import this namespace; what they use from it lives in ObnoRa.Source.
namespace ObnoRa.Common
{
}
