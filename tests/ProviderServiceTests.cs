/*
 * Starts a cloud server and the provider once for every test in the Provider collection. The tests
 * then exercise login, two-factor, password change, worklist pings, search, sharing, notes and
 * peer review through the viewer's client. ProviderProcesses finds the solution root and runs the
 * newest CloudServer.dll build with a generated data file on a free port. It then copies the
 * newest ObnoRa.exe build into a temporary folder, rewrites that copy's config, and runs it under
 * mono-service on the port from the test assembly's own client config. All tests share one
 * provider's state, so the tests that change the password, the two-factor secret, parking, sharing
 * or notes restore them before they end.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel.Configuration;
using System.Text;
using System.Threading;
using System.Xml.Linq;

using DraneRia.DataAccess;
using Xunit;

namespace DraneRia.Tests
{
    /// <summary>
    /// The provider as users start it: the cloud stand-in with this fixture's data file on a free
    /// loopback port, then ObnoRa.exe (a copy of its build output, its config pointed at the
    /// stand-in and at a temporary data folder) under mono-service on the port of the viewer's
    /// app.config. Both are stopped by their process ids.
    /// </summary>
    public sealed class ProviderProcesses : IDisposable
    {
        /// <summary>
        /// The login test expects the returned key to be the ASCII bytes of Key and the user's
        /// client id to be ClientId. The files test looks for the store folder named after
        /// ClientId.
        /// </summary>
        public const string User = "rad1", Password = "rad1pass", Key = "2b3f4c92420bce57e3989dce43c2c7c5";
        public const int ClientId = 7;

        private readonly List<Process> _processes = new List<Process>();
        /// <summary>
        /// A new GUID-named folder per fixture keeps separate runs from sharing data, and Dispose
        /// deletes it with everything under it.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "provider-test-" + Guid.NewGuid().ToString("N"));
        public string ProviderDir => Path.Combine(Root, "provider");
        public string DataDir => Path.Combine(Root, "data");
        public string StorePath => Path.Combine(DataDir, "Store");
        public string UploadPath => Path.Combine(DataDir, "Upload");
        public string CloudUrl { get; private set; }

        /// <summary>What the cloud stand-in printed (what it stored).</summary>
        public readonly List<string> CloudOutput = new List<string>();

        public ProviderProcesses()
        {
            // Walks up from the test binary's folder until it reaches the folder that holds
            // DraneRia.sln, so the build outputs of both servers are found relative to the
            // solution root.
            var root = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(root, "DraneRia.sln")))
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            Directory.CreateDirectory(Root);
            // A failure anywhere during start-up disposes what has been started so far, then
            // rethrows. A constructor that throws leaves no object for anyone else to dispose.
            try
            {
                // The cloud stand-in with this test's data.
                var cloudDll = Newest(Path.Combine(root, "stubs", "CloudServer", "bin"), "CloudServer.dll");
                // The data file is written fresh for every fixture from ProviderTestData, so the
                // cloud server starts with the same data each run.
                var dataFile = Path.Combine(Root, "cloud-data.json");
                File.WriteAllText(dataFile, ProviderTestData.Json());
                var cloudPort = FreePort();
                CloudUrl = "http://127.0.0.1:" + cloudPort + "/";
                Start("dotnet", "\"" + cloudDll + "\" --urls http://127.0.0.1:" + cloudPort + " --data \"" + dataFile + "\"", Root);
                // WaitPort returns only once a TCP connect succeeds, so the provider is configured
                // against a cloud server that already answers.
                WaitPort(cloudPort);

                // The provider, at the address of the viewer's client endpoint.
                var address = new Uri(((ClientSection)ConfigurationManager.GetSection("system.serviceModel/client")).Endpoints[0].Address.ToString());
                var exe = Newest(Path.Combine(root, "ObnoRa", "bin"), "ObnoRa.exe");
                Directory.CreateDirectory(ProviderDir);
                // The whole build folder is copied, so the provider runs against a config of its
                // own that can be edited without touching the build output.
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(exe)))
                    File.Copy(file, Path.Combine(ProviderDir, Path.GetFileName(file)));
                var configPath = Path.Combine(ProviderDir, "ObnoRa.exe.config");
                var config = XDocument.Load(configPath);
                var settings = new Dictionary<string, string>
                {
                    { "LoginUrl", CloudUrl }, { "ProgramDataPath", DataDir }, { "AutoFetch", "Manual" }, { "MinFreeSpaceMb", "1" },
                    // No polling: the worklist is fetched only when a call asks for it, so its tick moves only then.
                    { "WorklistUpdateMinutes", "0" }
                };
                // Only keys already present in appSettings get new values. A key in the dictionary
                // but missing from the config is not added.
                foreach (var add in config.Descendants("appSettings").Elements("add"))
                    if (settings.TryGetValue((string)add.Attribute("key"), out var value))
                        add.SetAttributeValue("value", value);
                // Single() requires exactly one service endpoint in the config, and that endpoint
                // takes the client's address so server and client meet on one port.
                config.Descendants("service").Elements("endpoint").Single().SetAttributeValue("address", address.ToString());
                config.Save(configPath);
                // Another run's provider may still hold the viewer's port: wait for it to go.
                for (var i = 0; ; i++)
                {
                    // Tries every 200 ms, up to 601 attempts (about two minutes). A refused
                    // connection means the port is free and ends the loop; if the port still
                    // answers on attempt 600, start-up fails.
                    try
                    {
                        using (var probe = new TcpClient())
                            probe.Connect(IPAddress.Loopback, address.Port);
                    }
                    catch (SocketException)
                    {
                        break;
                    }
                    if (i == 600)
                        throw new InvalidOperationException("Port " + address.Port + " of the viewer's app.config is taken");
                    Thread.Sleep(200);
                }
                // The lock file goes into this run's own folder, which Dispose removes.
                Start("mono-service", "--debug -l:\"" + Path.Combine(Root, "obnora.lock") + "\" ObnoRa.exe", ProviderDir);
                WaitPort(address.Port);

                // Mono finds the client endpoint's contract name by reading the types of every loaded
                // assembly; one that needs WPF throws once and is skipped from then on.
                for (var i = 0; i < 20; i++)
                {
                    // Creating and aborting a client up to 20 times absorbs the
                    // ReflectionTypeLoadException. If all 20 attempts throw, the loop simply ends
                    // and start-up does not fail.
                    try
                    {
                        new ObnoRa.Client.ProviderReference.ProviderHostClient().Abort();
                        break;
                    }
                    catch (System.Reflection.ReflectionTypeLoadException)
                    {
                    }
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private static string Newest(string dir, string name)
        {
            // Takes the most recently written match anywhere below dir, so the configuration built
            // last wins. First throws if nothing matches.
            return Directory.GetFiles(dir, name, SearchOption.AllDirectories).OrderByDescending(File.GetLastWriteTimeUtc).First();
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // The listener is stopped right away so that the port is free for the process that is
            // told to bind it.
            listener.Stop();
            return port;
        }

        private void Start(string program, string arguments, string dir)
        {
            var process = Process.Start(new ProcessStartInfo(program, arguments)
            {
                UseShellExecute = false,
                WorkingDirectory = dir,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            // Only the cloud server's (dotnet) lines are kept. The list is locked because this
            // handler runs on another thread while WaitCloud reads it. The null Data that ends the
            // stream is skipped.
            process.OutputDataReceived += (s, e) =>
            {
                if (e.Data != null && program == "dotnet")
                    lock (CloudOutput)
                        CloudOutput.Add(e.Data);
            };
            // Error output is read and dropped so that a full pipe never stalls the child process.
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            // WaitPort watches the last process added, so each WaitPort call must come right after
            // the Start of the process it waits for.
            _processes.Add(process);
        }

        private void WaitPort(int port)
        {
            // Tries up to 300 times, 100 ms apart (about 30 s). It gives up early once the process
            // just started has exited, so a crashed start fails fast.
            for (var i = 0; i < 300; i++)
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
                    if (_processes.Last().HasExited)
                        break;
                    Thread.Sleep(100);
                }
            }
            throw new InvalidOperationException("Nothing answers on port " + port);
        }

        /// <summary>The provider first (SIGTERM, so the service stops as the SCM would stop it), then the cloud.</summary>
        public void Dispose()
        {
            // Processes are stopped newest first, so the provider goes before the cloud server it
            // talks to.
            foreach (var process in Enumerable.Reverse(_processes))
            {
                try
                {
                    // A process that ends between these checks throws InvalidOperationException.
                    // That exception is ignored, so the remaining processes are still stopped.
                    if (process.HasExited)
                        continue;
                    if (process.StartInfo.FileName == "mono-service")
                    {
                        Process.Start("kill", "-TERM " + process.Id).WaitForExit();
                        // The provider gets 10 s after SIGTERM. If it is still running after that,
                        // it falls through to Kill like the cloud server.
                        if (process.WaitForExit(10000))
                            continue;
                    }
                    // The cloud stand-in runs until it is stopped.
                    process.Kill();
                    process.WaitForExit(10000);
                }
                catch (InvalidOperationException)
                {
                }
            }
            try
            {
                // An IOException leaves the temporary folder behind instead of failing disposal.
                Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>Waits up to 20 s for the cloud stand-in to print a line holding text.</summary>
        public string WaitCloud(string text)
        {
            // 200 checks 100 ms apart make up the 20 s. The lock is the same one the output
            // handler takes.
            for (var i = 0; i < 200; i++)
            {
                lock (CloudOutput)
                {
                    var line = CloudOutput.FirstOrDefault(t => t.Contains(text));
                    if (line != null)
                        return line;
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("The cloud stand-in never got: " + text);
        }

        public static string AuthString(string user, string password)
        {
            // The user name and password are joined by one 0x10 character, encoded as ASCII, then
            // encoded as Base64. The password-change test builds its new-password string the same
            // way, with the new password in both slots.
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(user + "\x10" + password));
        }

        /// <summary>Logs in through the viewer's client (the provider keeps the user after the first login).</summary>
        public static DraneRia.DataAccess.AuthenticateResult Login(StudyProviderServiceAccess access, string password = Password)
        {
            // Besides the auth string, version and client name, the login passes null and false.
            // The tests for the new password and the two-factor code call AuthenticateUser
            // directly to fill the third or fourth argument.
            return access.AuthenticateUser(false, AuthString(User, password), null, null, false, false, "1.0", "test");
        }
    }

    /// <summary>
    /// Every class marked [Collection("Provider")] gets this one ProviderProcesses instance, and
    /// xUnit runs those classes one after another, so only one provider holds the port at a time.
    /// </summary>
    [CollectionDefinition("Provider")]
    public class ProviderCollection : ICollectionFixture<ProviderProcesses>
    {
    }

    /// <summary>The provider's login, worklist and encounter calls, through the viewer's client (004).</summary>
    [Collection("Provider")]
    public class ProviderServiceTests
    {
        private readonly ProviderProcesses _provider;

        public ProviderServiceTests(ProviderProcesses provider)
        {
            _provider = provider;
        }

        [Fact]
        public void Login_WrongPasswordIsRefused_RightOneGivesUserDictionariesAndKey()
        {
            var access = new StudyProviderServiceAccess();
            // A wrong password comes back as a result with no user and a message, not as an
            // exception.
            var wrong = ProviderProcesses.Login(access, "nope");
            Assert.Null(wrong.User);
            Assert.Contains("Wrong user name or password", wrong.ServiceMessage);

            var right = ProviderProcesses.Login(access);
            Assert.Equal("rad1", right.User.UserName);
            Assert.Equal(ProviderProcesses.ClientId, right.User.ClientId);
            // The key and prefix come back as bytes, and the files test hands exactly these to
            // Crypto to read the store.
            Assert.Equal(Encoding.ASCII.GetBytes(ProviderProcesses.Key), right.Key);
            Assert.Equal(Encoding.ASCII.GetBytes("ZALVOVEL"), right.Prefix);
            // The viewer's report and follow-up pages are opened as new Uri(User.WebUrl + "/Reception/...").
            Assert.True(Uri.IsWellFormedUriString(right.User.WebUrl + "/Reception/AddRadFollowUpRequest?pId=1&id=1", UriKind.Absolute));
            // Logging in also fills the client's radiologist and reading team lists.
            Assert.Contains(access.Radiologists, s => s.Id == 11);
            Assert.Contains(access.ReadingTeams, t => t.Name == "Neuro Team");
        }

        [Fact]
        public void TwoFactor_OnceSetTheLoginAsksForTheCode_AndTakesItAsTyped()
        {
            var access = new StudyProviderServiceAccess();
            ProviderProcesses.Login(access);
            // The provider and this test derive codes from the same fixed Base32 secret, so a code
            // computed here matches within its time step.
            var totp = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes("JBSWY3DPEHPK3PXP"));
            // Set2FA takes the new secret together with a current code for it, and returns true
            // when the provider accepts the pair.
            Assert.True(access.Set2FA("JBSWY3DPEHPK3PXP", totp.ComputeTotp()));
            try
            {
                // Once 2FA is on, a plain login returns NeedAuthCode instead of a user; the code
                // then goes in AuthenticateUser's fourth argument.
                Assert.Equal(LoginError.NeedAuthCode, ProviderProcesses.Login(access).LoginError);
                var login = access.AuthenticateUser(false, ProviderProcesses.AuthString(ProviderProcesses.User, ProviderProcesses.Password),
                    null, totp.ComputeTotp(), false, false, "1.0", "test");
                Assert.Equal("rad1", login.User.UserName);
            }
            finally
            {
                // Turned off with a code of the secret in use, for the other tests' logins.
                Assert.True(access.Set2FA(null, totp.ComputeTotp()));
            }
            // With the secret cleared, a plain login gives a user again.
            Assert.NotNull(ProviderProcesses.Login(access).User);
        }

        [Fact]
        public void PasswordChange_TheNewPasswordLogsIn_TheOldOneNoLonger()
        {
            var access = new StudyProviderServiceAccess();
            // As Change Password sends it: the current login, and the new password with its repeat.
            var changed = access.AuthenticateUser(false, ProviderProcesses.AuthString(ProviderProcesses.User, ProviderProcesses.Password),
                ProviderProcesses.AuthString("rad1new", "rad1new"), null, false, false, "1.0", "test");
            try
            {
                // The reply's user carries the new auth string, made from the same user name and
                // the new password.
                Assert.Equal(ProviderProcesses.AuthString(ProviderProcesses.User, "rad1new"), changed.User.AuthString);
                // The old password is refused from now on.
                Assert.Null(ProviderProcesses.Login(access).User);
                Assert.NotNull(ProviderProcesses.Login(access, "rad1new").User);
            }
            finally
            {
                // Changes the password back, logging in with the new one, so later logins with
                // Password succeed even if an assert above failed.
                access.AuthenticateUser(false, ProviderProcesses.AuthString(ProviderProcesses.User, "rad1new"),
                    ProviderProcesses.AuthString(ProviderProcesses.Password, ProviderProcesses.Password), null, false, false, "1.0", "test");
            }
            Assert.NotNull(ProviderProcesses.Login(access).User);
        }

        [Fact]
        public void Ping_BringsTheWorklist_AndAParkedEncounterShowsInTheNextOne()
        {
            var access = new StudyProviderServiceAccess();
            ProviderProcesses.Login(access);
            // Tick 0 asks for everything, so the full worklist comes back. Its LastUpdateTick is
            // what later pings pass to get only changes.
            var ping = access.PingProvider(0, AutoFetchType.Unknown, UpdateIntervalEnum.Unknown);
            Assert.Null(ping.ConnectError);
            var ids = ping.Worklist.Select(t => t.Encounter.Id).ToArray();
            Assert.Contains(201, ids);
            Assert.Contains(203, ids);
            // Encounter 205 is missing from this user's worklist, although the search and
            // peer-review tests find it.
            Assert.DoesNotContain(205, ids);
            var item = ping.Worklist.Single(t => t.Encounter.Id == 203);
            Assert.Equal("Brown", item.Patient.LastName);
            // Each worklist item carries its related history encounters; for 203 that history is
            // exactly 204.
            Assert.Equal(new[] { 204 }, item.RelevantHistory.Select(t => t.Id).ToArray());
            Assert.False(ping.Worklist.Single(t => t.Encounter.Id == 201).Encounter.IsParked);

            // Nothing new since the last tick: no worklist is sent.
            Assert.Null(access.PingProvider(ping.LastUpdateTick, AutoFetchType.Unknown, UpdateIntervalEnum.Unknown).Worklist);

            // Parking changes the worklist, so the tick moves past the last one and the next ping
            // sends the list again with 201 parked. The final line unparks 201 for the other
            // tests.
            access.SetEncounterParked(new[] { 201 }, true);
            var next = access.PingProvider(ping.LastUpdateTick, AutoFetchType.Unknown, UpdateIntervalEnum.Unknown);
            Assert.True(next.LastUpdateTick > ping.LastUpdateTick);
            Assert.True(next.Worklist.Single(t => t.Encounter.Id == 201).Encounter.IsParked);
            access.SetEncounterParked(new[] { 201 }, false);
        }

        [Fact]
        public void Search_FindsThePatientsEncounters()
        {
            var access = new StudyProviderServiceAccess();
            ProviderProcesses.Login(access);
            // No status picked: the viewer's Search tab sends an empty status list.
            var found = access.GetSearchWorkList(new int[0], new int[0], new ProcedureStatusEnum[0], null, "smith", null, null, null, null, null,
                null, null, null, 0, 10);
            // The order 205 then 201 is compared exactly, so the provider's result order is part
            // of what this checks.
            Assert.Equal(new[] { 205, 201 }, found.Select(t => t.Encounter.Id).ToArray());

            // -accession=A203 at start: the Search tab's request with the accession alone; the
            // viewer opens its single row.
            found = access.GetSearchWorkList(new int[0], new int[0], new ProcedureStatusEnum[0], null, "", "", "", "", null, null,
                null, null, "A203", 0, 51);
            // Assert.Single fails unless the accession matches exactly one encounter.
            Assert.Equal(203, Assert.Single(found).Encounter.Id);
        }

        [Fact]
        public void SharedEncounter_TakenToTheUsersWorklist_AndBackToShared()
        {
            var access = new StudyProviderServiceAccess();
            ProviderProcesses.Login(access);
            // false takes the shared encounter onto the user's own list: its single procedure
            // stops being shared and gets a reading physician. Passing true gives it back.
            var taken = access.SetEncounterUserWorklist(new[] { 203 }, false).Single();
            Assert.False(taken.Encounter.Procedures.Single().IsShared);
            Assert.Equal("Berg", taken.Encounter.Procedures.Single().ReadingPhysician.LastName);

            var back = access.SetEncounterUserWorklist(new[] { 203 }, true).Single();
            Assert.True(back.Encounter.Procedures.Single().IsShared);
            // A fresh ping from tick 0 confirms the change back reached the worklist itself, not
            // only this call's reply.
            Assert.True(access.PingProvider(0, AutoFetchType.Unknown, UpdateIntervalEnum.Unknown).Worklist
                .Single(t => t.Encounter.Id == 203).Encounter.Procedures.Single().IsShared);
        }

        [Fact]
        public void Note_AddedShowsInTheCheckedEncounter_AndDeletedLeavesIt()
        {
            var access = new StudyProviderServiceAccess();
            ProviderProcesses.Login(access);
            var note = access.AddEncounterNote(202, "Call the referrer");
            Assert.Equal("Berg", note.Staff.LastName);
            // CheckCurrentEncounter fetches the encounter again, so the note is checked as stored,
            // not only as AddEncounterNote returned it.
            Assert.Equal(new[] { note.Id }, access.CheckCurrentEncounter(202, false, null).Encounter.Notes.Select(t => t.Id).ToArray());

            access.DeleteEncounterNote(note.Id);
            // After deletion, the re-fetched encounter still exists but has no notes.
            Assert.Empty(access.CheckCurrentEncounter(202, false, null).Encounter.Notes);
        }

        [Fact]
        public void PeerReview_PendingListHoldsTheCase_AndTheScoreComesBack()
        {
            var access = new StudyProviderServiceAccess();
            ProviderProcesses.Login(access);
            // No status or score picked: the viewer's peer tab sends empty lists.
            var list = access.GetPeerWorkList(new int[0], new int[0], new ProcedureStatusEnum[0], null, null, null, null, null, null, null, null, null, null,
                PeerFilterType.PendingReview, new PeerScore[0], 0, 10);
            // The reply holds the encounters and their peer items in separate lists; PendingReview
            // yields only 205, with a single peer item.
            Assert.Equal(new[] { 205 }, list.Encounters.Select(t => t.Encounter.Id).ToArray());
            var peer = list.PeerItems.Single();
            Assert.Equal("C. Dahl", peer.RevieweeStr);

            // The score and payload are set on the item the list returned, and that item is sent
            // back.
            peer.Score = PeerScore.DiscrepancyUnderstandableA;
            peer.Payload = "missed a small nodule";
            var scored = access.SetPeerScore(new[] { peer }).Single();
            Assert.Equal(PeerScore.DiscrepancyUnderstandableA, scored.Score);
            // The reply shows the stored score, status NewReview and the reviewer's name.
            Assert.Equal(PeerStatus.NewReview, scored.Status);
            Assert.Equal("A. Berg", scored.ReviewerStr);
        }
    }
}
