/*
 * Turns XML files that appear in a watched folder into typed events. WatchDirectory starts a
 * FileSystemWatcher, and for each created file WatchHandler queues pool work that reads the file,
 * hands its text to ParseEvent and deletes it. That work runs under one lock, so files are handled
 * one at a time. ParseEvent picks the event class from the root's Name element, copies child
 * element values into it, and raises the matching typed event followed by the catch-all
 * EventHandler. Messages that cannot be classified go only to UnknownHandler, and all logging goes
 * through the parent's LogMessage.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using System.IO;

namespace WelreVan
{
    public class WelreVanEventDispatcher : IDisposable
    {
        public event MEventHandler EventHandler;
        /// <summary>
        /// Catch-all event: every typed On* method below calls this after raising its own event, so
        /// a subscriber here sees each recognized message, after the typed subscribers have run.
        /// </summary>
        void OnEventHandler(MEventBase data)
        {
            if (EventHandler != null)
                this.EventHandler(this, data);
        }

        public event MEventFluencyLaunchedHandler FluencyLaunchedHandler;
        /// <summary>
        /// Typed subscribers run first, then the general EventHandler; every On* method that
        /// follows keeps the same order.
        /// </summary>
        void OnFluencyLaunchedHandler(MEventFluencyLaunched data)
        {
            if (FluencyLaunchedHandler != null)
                this.FluencyLaunchedHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventLoginHandler LoginHandler;
        void OnLoginHandler(MEventLogin data)
        {
            if (LoginHandler != null)
                this.LoginHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventReportOpenedHandler ReportOpenedHandler;
        void OnReportOpenedHandler(MEventReportOpened data)
        {
            if (ReportOpenedHandler != null)
                this.ReportOpenedHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventReportClosedHandler ReportClosedHandler;
        void OnReportClosedHandler(MEventReportClosed data)
        {
            if (ReportClosedHandler != null)
                this.ReportClosedHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventReportSavedHandler ReportSavedHandler;
        void OnReportSavedHandler(MEventReportSaved data)
        {
            if (ReportSavedHandler != null)
                this.ReportSavedHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventAccessionAddedHandler AccessionAddedHandler;
        void OnAccessionAddedHandler(MEventAccessionAdded data)
        {
            if (AccessionAddedHandler != null)
                this.AccessionAddedHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventAccessionRemovedHandler AccessionRemovedHandler;
        void OnAccessionRemovedHandler(MEventAccessionRemoved data)
        {
            if (AccessionRemovedHandler != null)
                this.AccessionRemovedHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventReportStateChangedHandler ReportStateChangedHandler;
        void OnReportStateChangedHandler(MEventReportStateChanged data)
        {
            if (ReportStateChangedHandler != null)
                this.ReportStateChangedHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventTokenValueRequestedHandler TokenValueRequestedHandler;
        void OnTokenValueRequestedHandler(MEventTokenValueRequested data)
        {
            if (TokenValueRequestedHandler != null)
                this.TokenValueRequestedHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventLogoutHandler LogoutHandler;
        void OnLogoutHandler(MEventLogout data)
        {
            if (LogoutHandler != null)
                this.LogoutHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventOnErrorHandler ErrorHandler;
        void OnErrorHandler(MEventOnError data)
        {
            if (ErrorHandler != null)
                this.ErrorHandler(this, data);

            OnEventHandler(data);
        }

        public event MEventUnknownHandler UnknownHandler;
        /// <summary>
        /// Receives the raw XML text rather than a parsed object, and unlike the typed raisers it
        /// does not also raise EventHandler.
        /// </summary>
        void OnUnknownHandler(string data)
        {
            if (UnknownHandler != null)
                this.UnknownHandler(this, data);
        }

        /// <summary>
        /// _parent supplies LogMessage. _watcher is replaced on every WatchDirectory call.
        /// _eventLock makes the parse-and-delete of one file exclusive across pool threads.
        /// </summary>
        WelreVanPlugin _parent;
        FileSystemWatcher _watcher;
        readonly object _eventLock = new object();

        public WelreVanEventDispatcher(WelreVanPlugin parent)
        {
            _parent = parent;
        }

        #region parse events
        /// <summary>
        /// Returns the text of the first direct child with the given name, or null when the parent
        /// has no child elements or no such child. A child that is present but empty gives an empty
        /// string, not null.
        /// </summary>
        string TryGetElementValue(XElement parent, string name)
        {
            if (!parent.HasElements) return null;
            var element = parent.Element(name);
            if (element == null) return null;
            return element.Value;
        }

        /// <summary>
        /// Yields the itemName children of the named container; a missing container gives an empty
        /// sequence, so callers can loop without a null check. Only direct children of the
        /// container are matched.
        /// </summary>
        IEnumerable<XElement> TryGetElementList(XElement parent, string name, string itemName)
        {
            var element = parent.Element(name);
            if (element == null) return new XElement[] { };
            return element.Elements(itemName);
        }

        /// <summary>
        /// Null or empty input returns without logging or raising anything. Otherwise the raw text
        /// is logged first, so it shows in the log even when parsing then fails. Malformed XML
        /// makes XDocument.Parse throw to the caller.
        /// </summary>
        public void ParseEvent(string xmlString)
        {
            if (String.IsNullOrEmpty(xmlString)) return;
            _parent.LogMessage(xmlString);

            var doc = XDocument.Parse(xmlString);
            // A root with no child elements, such as an empty Message element, can hold no Name,
            // so the message is reported as unknown.
            if (doc.Root == null || !doc.Root.HasElements)
            {
                OnUnknownHandler(xmlString);
                _parent.LogMessage($"WelreVan Message without root or any element");
                return;
            }

            var nameElement = doc.Root.Element("Name");
            if (nameElement == null)
            {
                _parent.LogMessage($"WelreVan Message without Name element");
                OnUnknownHandler(xmlString);
                return;
            }

            // The name is compared after ToUpper, so "ReportOpened", "reportopened" and
            // "REPORTOPENED" all select the same case.
            switch (nameElement.Value.ToUpper())
            {
                case "FLUENCYLAUNCHED":
                    {
                        var data = new MEventFluencyLaunched();
                        data.ServerName = TryGetElementValue(doc.Root, "ServerName");
                        data.Port = TryGetElementValue(doc.Root, "Port");
                        OnFluencyLaunchedHandler(data);
                    }
                    break;

                case "LOGIN":
                    {
                        var data = new MEventLogin();
                        data.UserFullName = TryGetElementValue(doc.Root, "UserFullName");
                        data.DateFormatString = TryGetElementValue(doc.Root, "DateFormatString");
                        data.TimeFormatString = TryGetElementValue(doc.Root, "TimeFormatString");

                        // Each Issuers/Issuer element becomes one MEventIssuer, in document order;
                        // with no Issuers element the list stays empty.
                        foreach (var item in TryGetElementList(doc.Root, "Issuers", "Issuer"))
                        {
                            data.Issuers.Add(new MEventIssuer
                            {
                                Name = TryGetElementValue(item, "Name"),
                                Guid = TryGetElementValue(item, "Guid")
                            });
                        }
                        OnLoginHandler(data);
                    }
                    break;

                case "REPORTOPENED":
                    {
                        var data = new MEventReportOpened();
                        foreach (var item in TryGetElementList(doc.Root, "AccessionNumbers", "AccessionNumber"))
                        {
                            data.AccessionNumbers.Add(item.Value);
                        }
                        data.MedicalRecordNumber = TryGetElementValue(doc.Root, "MedicalRecordNumber");
                        data.IssuerGuid = TryGetElementValue(doc.Root, "IssuerGuid");
                        data.LaunchedFrom = TryGetElementValue(doc.Root, "LaunchedFrom");
                        // Enum.TryParse is case-sensitive and receives null when the element is
                        // missing; both that and unmatched text fall back to Unknown. A numeric
                        // string parses even when no member has that value.
                        data.JobType = Enum.TryParse(TryGetElementValue(doc.Root, "JobType"), out MEventJobType jobType) ? jobType : MEventJobType.Unknown;
                        OnReportOpenedHandler(data);
                    }
                    break;

                case "REPORTCLOSED":
                    {
                        var data = new MEventReportClosed();
                        foreach (var item in TryGetElementList(doc.Root, "AccessionNumbers", "AccessionNumber"))
                        {
                            data.AccessionNumbers.Add(item.Value);
                        }
                        data.MedicalRecordNumber = TryGetElementValue(doc.Root, "MedicalRecordNumber");
                        data.IssuerGuid = TryGetElementValue(doc.Root, "IssuerGuid");
                        data.JobType = Enum.TryParse(TryGetElementValue(doc.Root, "JobType"), out MEventJobType jobType) ? jobType : MEventJobType.Unknown;
                        data.JobState = Enum.TryParse(TryGetElementValue(doc.Root, "JobState"), out MEventJobState jobState) ? jobState : MEventJobState.Unknown;
                        OnReportClosedHandler(data);
                    }
                    break;

                case "REPORTSAVED":
                    {
                        var data = new MEventReportSaved();
                        foreach (var item in TryGetElementList(doc.Root, "AccessionNumbers", "AccessionNumber"))
                        {
                            data.AccessionNumbers.Add(item.Value);
                        }
                        data.MedicalRecordNumber = TryGetElementValue(doc.Root, "MedicalRecordNumber");
                        data.IssuerGuid = TryGetElementValue(doc.Root, "IssuerGuid");
                        OnReportSavedHandler(data);
                    }
                    break;

                case "ACCESSIONADDED":
                    {
                        var data = new MEventAccessionAdded();
                        foreach (var item in TryGetElementList(doc.Root, "AccessionNumbers", "AccessionNumber"))
                        {
                            data.AccessionNumbers.Add(item.Value);
                        }
                        data.MedicalRecordNumber = TryGetElementValue(doc.Root, "MedicalRecordNumber");
                        data.IssuerGuid = TryGetElementValue(doc.Root, "IssuerGuid");
                        // AccessionNumber comes from a top-level element, separate from the
                        // AccessionNumbers list read above.
                        data.AccessionNumber = TryGetElementValue(doc.Root, "AccessionNumber");
                        OnAccessionAddedHandler(data);
                    }
                    break;

                case "ACCESSIONREMOVED":
                    {
                        var data = new MEventAccessionRemoved();
                        foreach (var item in TryGetElementList(doc.Root, "AccessionNumbers", "AccessionNumber"))
                        {
                            data.AccessionNumbers.Add(item.Value);
                        }
                        data.MedicalRecordNumber = TryGetElementValue(doc.Root, "MedicalRecordNumber");
                        data.IssuerGuid = TryGetElementValue(doc.Root, "IssuerGuid");
                        data.AccessionNumber = TryGetElementValue(doc.Root, "AccessionNumber");
                        OnAccessionRemovedHandler(data);
                    }
                    break;

                case "REPORTSTATECHANGED":
                    {
                        var data = new MEventReportStateChanged();
                        foreach (var item in TryGetElementList(doc.Root, "AccessionNumbers", "AccessionNumber"))
                        {
                            data.AccessionNumbers.Add(item.Value);
                        }
                        data.MedicalRecordNumber = TryGetElementValue(doc.Root, "MedicalRecordNumber");
                        data.IssuerGuid = TryGetElementValue(doc.Root, "IssuerGuid");
                        // Each enum field is parsed on its own, so a bad PreviousState becomes
                        // Unknown while NewState and JobType can still parse.
                        data.PreviousState = Enum.TryParse(TryGetElementValue(doc.Root, "PreviousState"), out MEventJobState preState) ? preState : MEventJobState.Unknown;
                        data.NewState = Enum.TryParse(TryGetElementValue(doc.Root, "NewState"), out MEventJobState newState) ? newState : MEventJobState.Unknown;
                        data.JobType = Enum.TryParse(TryGetElementValue(doc.Root, "JobType"), out MEventJobType jobType) ? jobType : MEventJobType.Unknown;
                        OnReportStateChangedHandler(data);
                    }
                    break;

                case "TOKENVALUEREQUESTED":
                    {
                        var data = new MEventTokenValueRequested();
                        data.TokenName = TryGetElementValue(doc.Root, "TokenName");
                        OnTokenValueRequestedHandler(data);
                    }
                    break;

                case "LOGOUT":
                    {
                        var data = new MEventLogout();
                        OnLogoutHandler(data);
                    }
                    break;

                case "ONERROR":
                    {
                        var data = new MEventOnError();
                        data.Action = TryGetElementValue(doc.Root, "Action");
                        data.ErrorCode = TryGetElementValue(doc.Root, "ErrorCode");
                        data.ErrorString = TryGetElementValue(doc.Root, "ErrorString");
                        OnErrorHandler(data);
                    }
                    break;

                // A Name element that is present but matches no case lands here, is logged, and is
                // passed on as raw text.
                default:
                    _parent.LogMessage($"WelreVan unknown Message");
                    OnUnknownHandler(xmlString);
                    break;
            }
        }
        #endregion

        /// <summary>
        /// On a watcher error, raising is switched off and WatchDirectory is called with the same
        /// path and filter, which disposes this watcher and starts a fresh one. Files created while
        /// no watcher is raising events produce no Created call and are not seen by WatchHandler.
        /// </summary>
        private void ErrorWatchHandler(Object sender, ErrorEventArgs args)
        {
            _parent.LogMessage("Watch ERROR:" + Environment.NewLine + args.GetException()?.ToString());
            _watcher.EnableRaisingEvents = false;

            string path = _watcher.Path;
            string filter = _watcher.Filter;
            WatchDirectory(path, filter);
            _parent.LogMessage("Watcher is restarted");
        }

        private void WatchHandler(Object sender, FileSystemEventArgs args)
        {
            _parent.LogMessage("Enter " + args.ChangeType.ToString() + " (" + args.FullPath + ")" + Environment.NewLine);
            // Only Created is acted on; other change types are just logged on entry and exit. A
            // file moved in from another folder, as WelreVanSender does, also counts as created.
            if (args.ChangeType == WatcherChangeTypes.Created)
            {
                // The pause runs on the watcher's event thread, so each new file delays the
                // handling of the next notification by half a second.
                System.Threading.Thread.Sleep(500); // it seems file needs some time to write all

                // Read and parse are retried on the pool thread: an error there is logged, and after
                // three tries the file is left as it is. One file at a time is parsed and deleted:
                // the bus refuses an event while another is being handled.
                System.Threading.ThreadPool.QueueUserWorkItem(new System.Threading.WaitCallback((e) =>
                {
                    // On failure the waits are 2 s after the first try, 3 s after the second and 4
                    // s after the third, after which the loop ends with the file still in place. A
                    // success breaks out after one pass. An exception thrown by a subscriber also
                    // counts as a failure, so the same file is parsed and its events are raised
                    // again on the next try.
                    var retry = 0;
                    while (retry < 3)
                    {
                        retry++;
                        try
                        {
                            lock (_eventLock)
                            {
                                // The delete follows the parse inside the lock, so a file is
                                // removed only after all of its handlers have returned.
                                ParseEvent(File.ReadAllText(args.FullPath));
                                File.Delete(args.FullPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            _parent.LogMessage("WatchHandler Error:" + Environment.NewLine + ex.ToString());
                            System.Threading.Thread.Sleep((retry + 1) * 1000);
                            continue;
                        }
                        break;
                    }
                }));
            }
            _parent.LogMessage("Exit " + args.ChangeType.ToString() + Environment.NewLine);
        }

        /// <summary>
        /// Any earlier watcher is disposed first, so only one watches at a time. Raising is
        /// switched on only after both handlers are attached, so no notification arrives without a
        /// handler.
        /// </summary>
        public void WatchDirectory(string path, string filter)
        {
            if (_watcher != null) _watcher.Dispose();
            _watcher = new FileSystemWatcher()
            {
                Path = path,
                NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.LastAccess,
                Filter = filter,
            };
            _watcher.Created += new FileSystemEventHandler(WatchHandler);
            _watcher.Error += new ErrorEventHandler(ErrorWatchHandler);
            _watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Stops and drops the watcher; pool work already queued still runs to its end.
        /// </summary>
        public void Dispose()
        {
            _watcher?.Dispose();
            _watcher = null;
        }
    }
}
