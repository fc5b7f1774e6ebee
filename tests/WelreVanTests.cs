/*
 * Exercises the WelreVan plug-in through the static PluginInstance bus, with a fresh temp root for
 * each test. The constructor writes the plug-in's config XML naming a messages and an events
 * folder, then registers the plug-in type with the bus. Actions sent to the bus come out as XML
 * files in the messages folder. XML event files dropped into the events folder come back through
 * PluginInstance.EventHandler as actions: ReportSaved as SaveReport, ReportClosed as
 * CloseEncounter and ReportOpened as OpenReport. Dispose unhooks the handler, clears the bus and
 * deletes the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using DraneRia.PluginInterface;
using WelreVan;
using Xunit;

namespace DraneRia.Tests
{
    // The plug-in bus is static: these tests run one at a time, each with its own folders.
    [Collection("PluginInstance")]
    public class WelreVanTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own root.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "welrevan-" + Guid.NewGuid().ToString("N"));
        private readonly string _messages;
        private readonly string _events;
        /// <summary>
        /// Kept so Dispose can unhook it. It stays null when a test never calls CollectEvents, and
        /// removing null from an event does nothing.
        /// </summary>
        private PluginEventHandler _handler;

        public WelreVanTests()
        {
            _messages = Path.Combine(_root, "messages");
            _events = Path.Combine(_root, "events");
            Directory.CreateDirectory(_root);
            new XDocument(new XElement("WelreVan",
                new XElement("MessagePath", _messages),
                new XElement("EventPath", _events))).Save(Path.Combine(_root, WelreVanPlugin.ConfigFileName));

            // The viewer joins plug-ins through the bus, handing over its config folder.
            var error = PluginInstance.Init(new Dictionary<string, Type> { { "WelreVan", typeof(WelreVanPlugin) } }, _root);
            // Init reports failure as a message, so an empty string means the plug-in loaded.
            Assert.Equal(string.Empty, error);
        }

        public void Dispose()
        {
            // Unhooked before Clear, so the next test's handler is the only one the bus calls.
            PluginInstance.EventHandler -= _handler;
            PluginInstance.Clear();
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// Polls up to 200 times, 100 ms apart, for at most 20 seconds. It returns quietly on
        /// timeout and leaves the failure to the assertion that follows.
        /// </summary>
        private static void WaitFor(Func<bool> done)
        {
            for (var i = 0; i < 200 && !done(); i++)
                Thread.Sleep(100);
        }

        /// <summary>
        /// Hooks a handler that records each action and its "accessions" parameter. handlingMs
        /// delays the recording to mimic a slow viewer.
        /// </summary>
        private List<PluginAction> CollectEvents(List<string> accessions, int handlingMs = 0)
        {
            var kinds = new List<PluginAction>();
            _handler = (PluginAction action, KeyValuePair<string, object>[] parameters, ref bool handled) =>
            {
                // The sleep is outside the lock, so a slow handler does not block the test's
                // reads.
                Thread.Sleep(handlingMs);
                // Events may arrive on the plug-in's thread while the test reads kinds, so both
                // sides lock it.
                lock (kinds)
                {
                    kinds.Add(action);
                    // First throws if an event carries no "accessions" parameter.
                    accessions.Add((string)parameters.First(t => t.Key == "accessions").Value);
                }
            };
            PluginInstance.EventHandler += _handler;
            return kinds;
        }

        private void DropEvent(string name, string xml)
        {
            File.WriteAllText(Path.Combine(_events, name), xml);
        }

        [Fact]
        public void OpenReportActionWritesMessageFileWithAccessions()
        {
            // The comma-separated accessions become separate AccessionNumber elements, checked
            // below.
            Assert.True(PluginInstance.Action(PluginAction.OpenReport,
                new Dictionary<string, object> { { "accessions", "ACC1,ACC2" }, { "mrn", "MRN7" } }));

            WaitFor(() => Directory.GetFiles(_messages, "*.xml").Any());
            var message = XDocument.Load(Directory.GetFiles(_messages, "*.xml").Single()).Root;
            Assert.Equal("Message", message.Name.LocalName);
            Assert.Equal("OpenReport", (string)message.Element("Type"));
            Assert.Equal(new[] { "ACC1", "ACC2" }, message.Element("AccessionNumbers").Elements("AccessionNumber").Select(t => t.Value));
            Assert.Equal("MRN7", (string)message.Element("MedicalRecordNumber"));
        }

        [Fact]
        public void ReportSavedEventFileReachesViewerAsSaveReport()
        {
            var accessions = new List<string>();
            var kinds = CollectEvents(accessions);

            DropEvent("saved.xml", "<Event><Name>ReportSaved</Name><AccessionNumbers><AccessionNumber>ACC9</AccessionNumber></AccessionNumbers></Event>");

            WaitFor(() => { lock (kinds) return kinds.Any(); });
            Assert.Equal(PluginAction.SaveReport, Assert.Single(kinds));
            Assert.Equal(new[] { "ACC9" }, accessions);
            // The plug-in deletes an event file once it has handled it.
            WaitFor(() => !File.Exists(Path.Combine(_events, "saved.xml")));
            Assert.False(File.Exists(Path.Combine(_events, "saved.xml")));
        }

        [Fact]
        public void EventFilesWrittenTogetherAllReachTheViewer()
        {
            // The viewer handles an event on its UI thread, which takes a while; the bus refuses
            // an event that comes meanwhile.
            var accessions = new List<string>();
            // With 1000 ms of handling, the second file arrives while the first is still being
            // handled.
            var kinds = CollectEvents(accessions, 1000);

            DropEvent("saved.xml", "<Event><Name>ReportSaved</Name><AccessionNumbers><AccessionNumber>ACC4</AccessionNumber></AccessionNumbers></Event>");
            DropEvent("closed.xml", "<Event><Name>ReportClosed</Name><AccessionNumbers><AccessionNumber>ACC4</AccessionNumber></AccessionNumbers></Event>");

            // The events folder empties once both files are consumed.
            WaitFor(() => !Directory.GetFiles(_events).Any());
            // Sorted because the two may arrive in either order.
            Assert.Equal(new[] { PluginAction.CloseEncounter, PluginAction.SaveReport }, kinds.OrderBy(t => t).ToArray());
        }

        [Fact]
        public void MalformedEventFileIsSkippedAndNextStillArrives()
        {
            var accessions = new List<string>();
            var kinds = CollectEvents(accessions);

            // Truncated XML that cannot be parsed.
            DropEvent("broken.xml", "<Event><Name>ReportSaved</Name><AccessionNumbers>");
            // Gives the plug-in time to meet the broken file before the good one appears.
            Thread.Sleep(700);
            DropEvent("opened.xml", "<Event><Name>ReportOpened</Name><AccessionNumbers><AccessionNumber>ACC3</AccessionNumber></AccessionNumbers></Event>");

            WaitFor(() => { lock (kinds) return kinds.Any(); });
            // Exactly one action: the broken file yields none.
            Assert.Equal(PluginAction.OpenReport, Assert.Single(kinds));
            Assert.Equal(new[] { "ACC3" }, accessions);
        }
    }
}
