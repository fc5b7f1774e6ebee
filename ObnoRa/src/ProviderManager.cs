/*
 * Holds the process-wide processors and the current user, and hosts the ProviderHost service. The
 * static constructor creates DataAccess and the worklist, download and upload processors, and
 * hooks upload completion to re-download the finished encounter. Open and Close start and stop the
 * host, and SetCurrentUser switches user by stopping and restarting the processors in a fixed
 * order.
 */
using System.IO;
using System.ServiceModel;
using ObnoRa.Common;

namespace ObnoRa.Source
{
    public static class ProviderManager
    {
        public static LoggedUser CurrentUser { get; private set; }
        public static DataAccess DataAccess;
        public static ProcessorWorklist ProcessorWorklist;
        public static ProcessorDownload ProcessorDownload;
        public static ProcessorUpload ProcessorUpload;

        private static ServiceHost _serviceHost;

        static ProviderManager()
        {
            DataAccess = new DataAccess();
            ProcessorWorklist = new ProcessorWorklist();
            ProcessorDownload = new ProcessorDownload();
            ProcessorUpload = new ProcessorUpload();
            // Only TaskFinish tasks for the current user's client trigger a re-download, which is
            // queued without starting immediately. The handler reads CurrentUser, so it relies on
            // a user already being set.
            ProcessorUpload.FinishHandler += task =>
            {
                if ((CurrentUser.ClientId == task.ClientId) && (task is TaskFinish)) 
                    RedownloadEncounter(task.EncounterId, false);
            };
        }

        /// <summary>
        /// When output is given, writes the host's configuration name, name, namespace and endpoint
        /// addresses before opening the host.
        /// </summary>
        public static void Open(TextWriter output = null)
        {
            _serviceHost = new ServiceHost(typeof(ProviderHost));
            if (output != null)
            {
                output.WriteLine(_serviceHost.Description.ConfigurationName);
                output.WriteLine("\tName: "+ _serviceHost.Description.Name);
                output.WriteLine("\tNamespace: "+ _serviceHost.Description.Namespace);
                output.WriteLine("\tEndpoints:");
                foreach (var endpoint in _serviceHost.Description.Endpoints)
                {
                    output.WriteLine($"\t\t{endpoint.Address}");
                }
                output.WriteLine();
            }
            _serviceHost.Open();
            Logger.LogInfo("Start Service");
        }
        /// <summary>
        /// The host is closed before the processors stop. A worklist thread still inside a fetch
        /// can take up to 5 seconds before it is aborted.
        /// </summary>
        public static void Close()
        {
            _serviceHost.Close();
            Logger.LogInfo("Stop Service");
            ProcessorWorklist.Stop();
            ProcessorDownload.Stop();
            ProcessorUpload.Stop();
        }

        public static void Continue(string reason)
        {
            Logger.LogInfo("Continue Service");
            ProcessorWorklist.SignalUpdate();
        }
        /// <summary>
        /// On a first login or a changed auth string, it waits for any running fetch, clears the
        /// worklist, swaps the user, stops uploads, resets downloads and sets the key. It then
        /// restarts all processors and blocks on a fresh worklist fetch. The same auth string only
        /// updates the key, and ConnectError is cleared in both cases.
        /// </summary>
        public static void SetCurrentUser(LoggedUser loggedUser, string cryptKey)
        {
            if ((CurrentUser == null) || CurrentUser.AccessParam.AuthString != loggedUser.AccessParam.AuthString)
            {
                ProcessorWorklist.WaitWorklist();
                ProcessorWorklist.Reset();
                CurrentUser = loggedUser;
                Logger.LogInfo("Set User "+ CurrentUser.UserName + "(id: " + CurrentUser.UserId + ", client: " + CurrentUser.ClientId + ")");
                ConfigManager.CurrentUserChanged();
                ProcessorUpload.Stop();
                ProcessorDownload.Reset();
                Crypto.Instance.SetKey(cryptKey);
                ProcessorWorklist.Start();
                ProcessorDownload.RestartDownload();
                ProcessorDownload.Start();
                ProcessorUpload.Start();
                ProcessorWorklist.UpdateWorkList();
                
            }
            else
            {
                Crypto.Instance.SetKey(cryptKey);
            }

            ConnectError = null;
        }

        public static void RedownloadEncounter(int encounterId, bool startImmediate)
        {
            ProcessorDownload.RedownloadEncounter(encounterId, startImmediate);
        }
        public static string ConnectError { get; private set; }

        public static void SetConnectError(string text)
        {
            ConnectError = text;
        }

        /// <summary>
        /// Clears the download cache for the client, empties the worklist and then blocks until the
        /// worklist has been fetched again.
        /// </summary>
        public static void ClearCache(int clientId)
        {
            ProcessorDownload.ClearCache(clientId);
            ProcessorWorklist.Reset();
            ProcessorWorklist.UpdateWorkList();
        }
    }
}
