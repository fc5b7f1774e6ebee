using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

using Radiology.Entities;
using WorklistAssistant;
using UserData = WorklistAssistant.UserData;
using Xunit;

namespace DraneRia.Tests
{
    /// <summary>
    /// Starts the cloud stand-in (stubs/CloudServer, built with the solution) on a free loopback port with its
    /// shipped data file, and stops that process by its id.
    /// </summary>
    public sealed class CloudServerProcess : IDisposable
    {
        private readonly Process _process;

        public string BaseUrl { get; private set; }

        public CloudServerProcess()
        {
            // Walks up from the test binaries to the folder holding DraneRia.sln, the solution
            // root.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "DraneRia.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            var stub = Path.Combine(root, "stubs", "CloudServer");
            // Several builds may exist, for example per configuration or framework. The most
            // recently written one is used, and First throws if there is none.
            var dll = Directory.GetFiles(Path.Combine(stub, "bin"), "CloudServer.dll", SearchOption.AllDirectories)
                .OrderByDescending(File.GetLastWriteTimeUtc).First();

            // Port 0 lets the system pick a free loopback port. The listener is stopped before the
            // server binds that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            BaseUrl = "http://127.0.0.1:" + port + "/";

            _process = Process.Start(new ProcessStartInfo("dotnet",
                "\"" + dll + "\" --urls http://127.0.0.1:" + port + " --data \"" + Path.Combine(stub, "cloud-data.json") + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Output is redirected and drained asynchronously, so the child cannot stall on a full
            // pipe. The lines are discarded.
            _process.OutputDataReceived += (s, e) => { };
            _process.ErrorDataReceived += (s, e) => { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();

            // Polls up to 300 × 100 ms, 30 seconds. The first successful connect means the server
            // is listening and ends the constructor.
            for (int i = 0; i < 300; i++)
            {
                try
                {
                    using (var client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return;
                    }
                }
                catch (SocketException)
                {
                    // A server that has exited will never listen, so waiting stops early.
                    if (_process.HasExited)
                        break;
                    Thread.Sleep(100);
                }
            }
            // Cleans up the process before reporting the failure.
            Dispose();
            throw new InvalidOperationException("The cloud stand-in did not start: " + dll);
        }

        public void Dispose()
        {
            // The process may exit between the check and the kill. GetProcessById throws
            // ArgumentException for an id that is no longer running, and InvalidOperationException
            // can come from an exited process. Both are ignored, since the process is gone either
            // way.
            try
            {
                if (!_process.HasExited)
                {
                    Process.GetProcessById(_process.Id).Kill();
                    _process.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException)
            {
            }
            catch (ArgumentException)
            {
            }
        }
    }

    /// <summary>
    /// 013's DataAccess (AccessData.cs) as AppManager calls it, against the cloud stand-in.
    /// </summary>
    public class WorklistAssistantTests : IClassFixture<CloudServerProcess>
    {
        /// <summary>
        /// A new instance per test, so no client state carries over between tests.
        /// </summary>
        private readonly WorklistAssistant.DataAccess _access = new WorklistAssistant.DataAccess();

        public WorklistAssistantTests(CloudServerProcess server)
        {
            ConfigManager.AssistUrl = server.BaseUrl;
        }

        /// <summary>
        /// The result is set by Authenticate's callback. If the callback has not run when the await
        /// completes, Login returns null.
        /// </summary>
        private async Task<Tuple<UserData, string>> Login(string name, string password)
        {
            Tuple<UserData, string> result = null;
            await _access.Authenticate(false, _access.GetAuthString(name, password), "test",
                (user, msg) => result = Tuple.Create(user, msg));
            return result;
        }

        [Fact]
        public async Task MasterLoginChecksThePassword()
        {
            var wrong = await Login("master", "nope");
            Assert.Null(wrong.Item1);
            // A wrong password gives a null user and the server's message.
            Assert.Equal("Wrong user name or password.", wrong.Item2);

            var right = await Login("master", "masterpass");
            Assert.Equal("master", right.Item1.UserName);
            // A master's login lists its worklist accounts.
            Assert.Contains(right.Item1.Users, u => u.UserName == "rad1");
        }

        [Fact]
        public async Task AccountIsAddedListedAndDeleted()
        {
            // The master's login result is handed to the access object before any account call.
            _access.SetMasterUser((await Login("master", "masterpass")).Item1);

            AssistantRadUser added = null;
            // Id 0 adds a new account. The callback receives the stored account with its new id.
            await _access.SetWorklistUser(0, "rad2", "rad2pass", (user, msg) => added = user);
            Assert.Equal("rad2", added.Username);
            Assert.Contains((await Login("master", "masterpass")).Item1.Users, u => u.Id == added.Id);

            // Editing keeps the account's id; credentials that are no user's are refused with the server's text.
            AssistantRadUser edited = null;
            string error = null;
            // Editing with credentials the server rejects gives a null account and the server's
            // text.
            await _access.SetWorklistUser(added.Id, "rad2", "wrong", (user, msg) => { edited = user; error = msg; });
            Assert.Null(edited);
            Assert.Equal("Wrong user name or password of the account.", error);
            await _access.SetWorklistUser(added.Id, "secure", "securepass", (user, msg) => edited = user);
            Assert.Equal(added.Id, edited.Id);
            Assert.Equal("secure", edited.Username);

            bool deleted = false;
            await _access.DeleteWorklistUser(added.Id, (ok, msg) => deleted = ok);
            Assert.True(deleted);
            Assert.DoesNotContain((await Login("master", "masterpass")).Item1.Users, u => u.Id == added.Id);

            // Deleting it again reports the server's false, so the row would stay.
            await _access.DeleteWorklistUser(added.Id, (ok, msg) => deleted = ok);
            // The row would stay because the server answers false for an id that no longer exists.
            Assert.False(deleted);
        }

        [Fact]
        public async Task NewMasterIsAddedOnceAndLogsIn()
        {
            bool added = false;
            string error = null;
            await _access.AddMaster("newmaster", "newpass", (ok, msg) => added = ok);
            Assert.True(added);
            Assert.Equal("newmaster", (await Login("newmaster", "newpass")).Item1.UserName);

            // The name differs from "newmaster" only in case, and is still refused as a duplicate.
            await _access.AddMaster("NewMaster", "other", (ok, msg) => { added = ok; error = msg; });
            Assert.False(added);
            Assert.Equal("A master user with this name already exists.", error);
        }

        [Fact]
        public async Task ProfileEditRenamesTheMasterAndChangesItsPassword()
        {
            await _access.AddMaster("profile", "old", (ok, msg) => { });
            // Puts the name in the login list, as a login would.
            ConfigManager.AddMasterUser("profile"); // the login list, as a login fills it
            string authString = null, error = null;
            await _access.EditMaster("profile", "wrong", "renamed", "new", (a, msg) => { authString = a; error = msg; });
            Assert.Null(authString);
            Assert.Equal("Wrong user name or password.", error);

            await _access.EditMaster("profile", "old", "renamed", "new", (a, msg) => authString = a);
            // On success the callback receives the auth string built from the new name and
            // password.
            Assert.Equal(_access.GetAuthString("renamed", "new"), authString);
            Assert.Null((await Login("profile", "old")).Item1);
            Assert.Equal("renamed", (await Login("renamed", "new")).Item1.UserName);

            // AppManager.EditMaster then puts the new name in the login list in place of the old one.
            ConfigManager.AddMasterUser("renamed", "profile");
            Assert.Contains("renamed", ConfigManager.GetMasterUsers());
            Assert.DoesNotContain("profile", ConfigManager.GetMasterUsers());
        }

        [Fact]
        public async Task WorkInfoCountsByTeamAndUrgency()
        {
            // rad1's access parameters come from the master's user list.
            var rad1 = (await Login("master", "masterpass")).Item1.Users.Single(u => u.UserName == "rad1");
            WorkListInfo info = null;
            await _access.GetWorklistInfo(rad1.Access, (i, msg) => info = i);

            // Converts the service reply into one reading per team, plus a row with a null team
            // for the user's own work.
            var readings = DataTranslator.ServiceToBusiness(info);
            var own = readings.Single(r => r.Team == null);
            // Counts in the order STAT, urgent, regular.
            Assert.Equal(new[] { 0, 1, 1 }, new[] { own.CountStat, own.CountUrgent, own.CountRegular });
            var neuro = readings.Single(r => r.Team != null && r.Team.Name == "Neuro Team");
            Assert.Equal(new[] { 1, 0, 0 }, new[] { neuro.CountStat, neuro.CountUrgent, neuro.CountRegular });
            var night = readings.Single(r => r.Team != null && r.Team.Name == "Night Reading");
            Assert.Equal(new[] { 0, 0, 1 }, new[] { night.CountStat, night.CountUrgent, night.CountRegular });
        }

        [Fact]
        public async Task WorkInfoFollowsARedirect()
        {
            // Only the auth string is set. The call fills in ServerUrl after following the
            // redirect.
            var access = new AccessParam { AuthString = _access.GetAuthString("rad2", "rad2pass") };
            WorkListInfo info = null;
            await _access.GetWorklistInfo(access, (i, msg) => info = i);

            // The redirected address is kept on the access object.
            Assert.EndsWith("/east/", access.ServerUrl);
            Assert.Equal(1, info.Items.Single(i => i.TeamId == 1 && i.Status == EmergencyStatus.STAT).Count);
        }
    }
}
