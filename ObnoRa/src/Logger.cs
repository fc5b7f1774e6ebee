using System;

namespace ObnoRa.Source
{
    public static class Logger
    {
        private static readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();

        public static void LogInfo(string content)
        {
            _logger.Info(content);
        }

        /// <summary>
        /// Logs the error and each inner exception in turn; the title goes with the first entry
        /// only.
        /// </summary>
        public static void LogError(string title, Exception error)
        {
            while (error != null)
            {
                // NLog 6 has no Error(string, Exception); the exception goes first so it is logged, not
                // taken as a format argument.
                _logger.Error(error, string.IsNullOrEmpty(title) ? (string)null : title + Environment.NewLine);
                error = error.InnerException;
                title = null;
            }
        }
    }
}
