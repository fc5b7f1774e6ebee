/*
 * Connects the viewer to the reporting program through two folders read from an XML config.
 * Actions from the viewer become calls on a sender that writes message files. A dispatcher watches
 * the event folder and turns the program's report opened, saved and closed events back into viewer
 * events. Start must return true before Action is called, since only Start creates the sender and
 * the dispatcher; Dispose tolerates either being absent. Accession lists cross in both directions
 * as one comma-joined string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using DraneRia.DataAccess.Model;
using DraneRia.PluginInterface;
using NLog;

namespace WelreVan
{
    /// <summary>
    /// The viewer's plug-in for the reporting program: its actions go out as message files through
    /// WelreVanSender, and the program's event files come back through WelreVanEventDispatcher as
    /// PluginInstance events. The folders are read from WelreVan.cfg in the viewer's config folder.
    /// </summary>
    public class WelreVanPlugin : IPlugin
    {
        public const string ConfigFileName = "WelreVan.cfg";

        private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

        private readonly string _configPath;
        private WelreVanSender _sender;
        private WelreVanEventDispatcher _dispatcher;

        public WelreVanPlugin(string configPath)
        {
            _configPath = configPath;
        }

        public string Name => "WelreVan";

        public bool NeedKeyboardHook => false;

        public bool Start()
        {
            var configFile = Path.Combine(_configPath, ConfigFileName);
            // Without the config the plug-in reports failure, and the sender and dispatcher stay
            // null.
            if (!File.Exists(configFile))
            {
                LogMessage("WelreVan config not found: " + configFile);
                return false;
            }

            var config = XDocument.Load(configFile).Root;
            // Both the MessagePath and EventPath elements must be present: a missing element casts
            // to null, which ExpandEnvironmentVariables rejects. Variables such as %TEMP% are
            // expanded before the folders are used.
            var messagePath = Environment.ExpandEnvironmentVariables((string)config.Element("MessagePath"));
            var eventPath = Environment.ExpandEnvironmentVariables((string)config.Element("EventPath"));
            // CreateDirectory does nothing when the folder already exists, so starting over
            // existing folders works.
            Directory.CreateDirectory(messagePath);
            Directory.CreateDirectory(eventPath);

            _sender = new WelreVanSender();
            _sender.Init(messagePath);

            _dispatcher = new WelreVanEventDispatcher(this);
            // The handlers are attached before WatchDirectory starts, so events read from the
            // folder already have a handler to reach.
            _dispatcher.ReportOpenedHandler += (s, e) => Event(PluginAction.OpenReport, e.AccessionNumbers, e.MedicalRecordNumber, e.IssuerGuid);
            _dispatcher.ReportSavedHandler += (s, e) => Event(PluginAction.SaveReport, e.AccessionNumbers, e.MedicalRecordNumber, e.IssuerGuid);
            _dispatcher.ReportClosedHandler += (s, e) => Event(PluginAction.CloseEncounter, e.AccessionNumbers, e.MedicalRecordNumber, e.IssuerGuid);
            _dispatcher.WatchDirectory(eventPath, "*.xml");
            return true;
        }

        /// <summary>
        /// Parameters come as the viewer passes them: a dictionary with "accessions" joined by
        /// commas, "mrn" and "issuer"; Login takes "host", "user", "password" and "key".
        /// </summary>
        public bool Action(PluginAction kind, object parameters)
        {
            // Anything other than a string-to-object dictionary, null included, becomes an empty
            // one, so every GetValue below then yields null.
            var values = parameters as IDictionary<string, object> ?? new Dictionary<string, object>();
            switch (kind)
            {
                case PluginAction.Login:
                    _sender.Login(GetValue(values, "host"), GetValue(values, "user"), GetValue(values, "password"), GetValue(values, "key"));
                    return true;
                case PluginAction.OpenReport:
                    var accessions = GetValue(values, "accessions");
                    // "A1,A2" gives the list A1, A2; null or empty gives an empty list rather than
                    // a list holding one empty accession.
                    _sender.OpenReport(string.IsNullOrEmpty(accessions) ? new List<string>() : accessions.Split(',').ToList(), GetValue(values, "mrn"), GetValue(values, "issuer"));
                    return true;
                case PluginAction.SaveReport:
                    _sender.SaveCurrentReport();
                    return true;
                case PluginAction.CloseEncounter:
                    // The viewer's close-encounter action closes the current report with Save in
                    // every case.
                    _sender.CloseCurrentReport(CloseReportOption.Save);
                    return true;
                case PluginAction.EXIT_MESSAGE:
                    // The viewer is shutting down: written at once, not queued.
                    _sender.Exit(true);
                    return true;
                default:
                    // Actions without a case here are reported as unhandled by returning false.
                    return false;
            }
        }

        public void LogMessage(string text)
        {
            _logger.Debug(text);
        }

        public void Dispose()
        {
            // Null-conditional because Start may have returned early or never run; the dispatcher
            // is stopped before the sender.
            _dispatcher?.Dispose();
            _sender?.Dispose();
        }

        private static string GetValue(IDictionary<string, object> values, string key)
        {
            // A missing key and a null value both give null; any other value is turned into text
            // with ToString.
            return values.TryGetValue(key, out var value) && value != null ? value.ToString() : null;
        }

        private static void Event(PluginAction kind, List<string> accessionNumbers, string mrn, string issuerGuid)
        {
            // Joins the accessions with commas, the same form Action splits them from; an empty
            // list gives an empty string.
            PluginInstance.Event(kind, new[]
            {
                new KeyValuePair<string, object>("accessions", string.Join(",", accessionNumbers)),
                new KeyValuePair<string, object>("mrn", mrn),
                new KeyValuePair<string, object>("issuer", issuerGuid)
            });
        }
    }
}
