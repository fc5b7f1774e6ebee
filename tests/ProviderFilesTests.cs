/*
 * Runs the provider's download path end to end through the viewer's client, using the shared
 * provider processes. The test logs in and sets up decryption with the login's key and prefix. It
 * then downloads one encounter, polls until the download settles and checks which files arrived.
 * It also checks that the stored files are encrypted under the client and encounter folders, that
 * decrypting them gives back the test data, and that the trim file holds the image's borderless
 * rectangle. Finally, removing the download and clearing the cache must leave the store empty,
 * including for a user with no folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

using DraneRia.DataAccess;
using Xunit;

namespace DraneRia.Tests
{
    /// <summary>The provider's file jobs (download, decrypt, unpack, trim, remove, clear cache) through the viewer's client.</summary>
    [Collection("Provider")]
    public class ProviderFilesTests
    {
        private readonly ProviderProcesses _provider;

        public ProviderFilesTests(ProviderProcesses provider)
        {
            _provider = provider;
        }

        private static EncounterStateInfo WaitDownloaded(StudyProviderServiceAccess access, DownloadEncounter encounter)
        {
            // Polls up to 600 times, 100 ms apart, which is about a minute. Failed counts as a
            // final state, so a failed download returns at once and the asserts report it instead
            // of timing out.
            for (var i = 0; i < 600; i++)
            {
                var state = access.GetEncounterStatuses(new[] { encounter }, false, out _).Single();
                if (state.State == DownloadState.Ready || state.State == DownloadState.ReadyHistory || state.State == DownloadState.Failed)
                    return state;
                Thread.Sleep(100);
            }
            throw new TimeoutException("Encounter " + encounter.Id + " was not downloaded");
        }

        private static byte[] Decrypt(string path)
        {
            var size = 0;
            // Decrypt returns unmanaged memory and sets size to its byte count. The bytes are
            // copied into a managed array and the memory is then freed with FreeHGlobal.
            var data = Crypto.Instance.Decrypt(path, ref size);
            Assert.NotEqual(IntPtr.Zero, data);
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            Marshal.FreeHGlobal(data);
            return bytes;
        }

        [Fact]
        public void Download_StoresFilesEncrypted_UnpacksAndTrims_ThenRemoveAndClearCacheEmptyTheStore()
        {
            var access = new StudyProviderServiceAccess();
            var login = ProviderProcesses.Login(access);
            // The viewer reads the store with the key and prefix of its login.
            Crypto.Instance.Init(login.Key, login.Prefix);
            // HistoryReports also asks for the reports of the encounter's history, which is why
            // one file belongs to encounter 207.
            var encounter = new DownloadEncounter { Id = 206, HistoryReports = true };

            access.DownloadEncounters(new[] { encounter });
            var state = WaitDownloaded(access, encounter);
            // The DICOM, the zipped file, the report and the history's report; the cloud fails to send one file.
            Assert.Equal(5, state.FilesTotal);
            Assert.Equal(4, state.FilesReady);
            Assert.Equal(1, state.FilesFail);
            Assert.Equal(DownloadState.Ready, state.State);

            var files = access.GetEncounterFiles(206, true).Files;
            // Four of the five files come back. Their ids are sorted so the comparison does not
            // depend on the order the provider lists them in.
            Assert.Equal(new long[] { 1, 2, 3, 5 }, files.Select(f => f.FileId).OrderBy(t => t).ToArray());
            var dicom = files.Single(f => f.FileId == 1 && !f.IsDocument).FilePath;
            // The store path is Store/<client id>/<encounter id>, which is 7/206 here.
            Assert.StartsWith(Path.Combine(_provider.StorePath, "7", "206"), dicom);
            // Beyond the first 8 bytes, the file on disk differs from the plain DICOM, while
            // decrypting it gives the DICOM back exactly.
            Assert.NotEqual(ProviderTestData.Dicom, File.ReadAllBytes(dicom).Skip(8).ToArray());
            Assert.Equal(ProviderTestData.Dicom, Decrypt(dicom));
            Assert.Equal(ProviderTestData.Pdf, Decrypt(files.Single(f => f.FileId == 2).FilePath));
            var unpacked = files.Single(f => f.FileId == 3).FilePath;
            Assert.EndsWith("3.txt", unpacked);
            Assert.Equal(ProviderTestData.Text, Decrypt(unpacked));
            // File 5 comes with the history encounter's id 207, not 206.
            Assert.Equal(207, files.Single(f => f.FileId == 5).FileEncounterId);

            // The trim rectangle of the image inside its black border (left, top, width, height).
            using (var trim = new BinaryReader(File.OpenRead(dicom + ".trd")))
            {
                var border = ProviderTestData.Border;
                // The four Int32 values come in the order left, top, width, height. For example, a
                // border of b on every side of a W×H image gives b, b, W−2b, H−2b.
                Assert.Equal(border, trim.ReadInt32());
                Assert.Equal(border, trim.ReadInt32());
                Assert.Equal(ProviderTestData.DicomWidth - 2 * border, trim.ReadInt32());
                Assert.Equal(ProviderTestData.DicomHeight - 2 * border, trim.ReadInt32());
            }

            access.RemoveDownload(new[] { encounter });
            // After removal, the status call reports the encounter as None.
            Assert.Equal(DownloadState.None, access.GetEncounterStatuses(new[] { encounter }, false, out _).Single().State);

            access.ClearCache(false);
            // ClearCache empties the user's folder but keeps the folder itself, so the folder can
            // be deleted next. That lets the second ClearCache call run against a store with no
            // user folder.
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(_provider.StorePath, "7")));
            Assert.Null(access.GetEncounterFiles(206, true));
            // A user with nothing cached has no store folder yet: clearing it is no fault.
            Directory.Delete(Path.Combine(_provider.StorePath, "7"));
            access.ClearCache(false);
        }
    }
}
