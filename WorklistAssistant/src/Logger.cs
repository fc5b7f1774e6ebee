using System;

namespace WorklistAssistant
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
                // The exception goes first: NLog 6 would take it as a format argument of the message.
                _logger.Error(error, string.IsNullOrEmpty(title) ? (string)null : title + Environment.NewLine);
                error = error.InnerException;
                title = null;
            }
        }
    }
}
