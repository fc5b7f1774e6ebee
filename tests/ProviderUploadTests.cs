/*
 * Drives the provider's upload queue through StudyProviderServiceAccess, against the shared
 * provider fixture of the "Provider" collection. The constructor logs in and initialises the
 * Crypto singleton with the login's key and prefix before any test runs, so WriteEncrypted's
 * CryptStream writes with that login's key. Each test then makes a call that queues work and
 * checks the text WaitCloud returns for the matching cloud operation. Some tests also check files
 * the provider leaves in its folders.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

using DraneRia.DataAccess;
using Xunit;

namespace DraneRia.Tests
{
    /// <summary>The provider's upload queue (finish with audio, quality rating, annotation files) through the viewer's client.</summary>
    [Collection("Provider")]
    public class ProviderUploadTests
    {
        /// <summary>
        /// The fixture supplies the Root, UploadPath and StorePath folders and WaitCloud.
        /// </summary>
        private readonly ProviderProcesses _provider;
        private readonly StudyProviderServiceAccess _access = new StudyProviderServiceAccess();

        public ProviderUploadTests(ProviderProcesses provider)
        {
            _provider = provider;
            var login = ProviderProcesses.Login(_access);
            // Must run before WriteEncrypted, whose CryptStream encrypts through this singleton.
            Crypto.Instance.Init(login.Key, login.Prefix);
        }

        /// <summary>A file as the viewer leaves it for the provider: encrypted with the login's key.</summary>
        private string WriteEncrypted(string name, byte[] content)
        {
            // The file is placed in the provider's root folder, where the queued task later reads
            // it.
            var path = Path.Combine(_provider.Root, name);
            using (var stream = new CryptStream(new FileStream(path, FileMode.Create), CryptoStreamMode.Write))
                stream.Write(content, 0, content.Length);
            return path;
        }

        private void Finish(int encounterId, int procedureId, string audio)
        {
            // Finishes one procedure as dictated, with a draft report whose text names the
            // encounter. A null or missing audio path is passed through unchanged.
            _access.FinishProcedures(12, audio, null, encounterId, new[] { procedureId }, new int[0], FinishState.Dictated,
                new DocumentData { FormId = 1, TextData = "Report of " + encounterId }, DocumentStatus.Draft, "dictated", null);
        }

        [Fact]
        public void FinishWithAudio_UploadsAudioAndFinish_AndTheEncounterLeavesTheWorklist()
        {
            // Precondition: 208 is on the worklist before the finish, so its later absence is
            // caused by the finish.
            Assert.Contains(_access.PingProvider(0, AutoFetchType.Unknown, UpdateIntervalEnum.Unknown).Worklist, t => t.Encounter.Id == 208);
            // The plain text is 31 ASCII bytes, the byte count the cloud line below expects. The
            // file on disk holds it encrypted.
            var audio = WriteEncrypted("dictation208.wav", Encoding.ASCII.GetBytes("RIFF dictation of encounter 208"));

            Finish(208, 2008, audio);
            // The local worklist drops 208 at once, before the upload reaches the cloud.
            Assert.DoesNotContain(_access.PingProvider(0, AutoFetchType.Unknown, UpdateIntervalEnum.Unknown).Worklist, t => t.Encounter.Id == 208);
            Assert.Contains("status 500, audio dictation208.wav 31 bytes, 12 s", _provider.WaitCloud("FinishProcedures encounter 208"));

            // The cloud's next worklist leaves it out too, and its archive has the finish with audio and report.
            _access.SetEncounterParked(new[] { 201 }, false);
            Assert.DoesNotContain(_access.PingProvider(0, AutoFetchType.Unknown, UpdateIntervalEnum.Unknown).Worklist, t => t.Encounter.Id == 208);
            // Page 0 with 20 rows. Single fails if 208 is missing from the archive or listed
            // twice.
            var archived = _access.GetRadiologyEncounterArchive(0, 20).Single(t => t.Operation.EncounterId == 208);
            Assert.True(archived.Operation.HaveAudio);
            Assert.True(archived.Operation.HaveReport);
        }

        [Fact]
        public void FinishWithAMissingAudioFile_SetsTheTaskAsideInErrors_AndStillFinishes()
        {
            // The audio path names a file that is never written.
            Finish(209, 2009, Path.Combine(_provider.Root, "gone.wav"));
            // The finish still reaches the cloud, only without an audio part.
            Assert.DoesNotContain("audio", _provider.WaitCloud("FinishProcedures encounter 209"));
            // The task is expected under UploadPath/Errors with exactly this name, and its text
            // names the missing file.
            var error = Path.Combine(_provider.UploadPath, "Errors", "0007_209.error");
            Assert.True(File.Exists(error));
            Assert.Contains("gone.wav", File.ReadAllText(error));
        }

        [Fact]
        public void ReportToSign_IsListed_AndSigningItWithASavedDraftTakesItOff()
        {
            // Saving with both flags false returns the new draft's id, which is signed below
            // together with document 6.
            var draft = _access.SaveDocument(202, new[] { 2002 }, new DocumentData { FormId = 1, TextData = "Addendum: stable." }, false, false);
            var toSign = _access.GetEncountersToSign(0, 10).Single(t => t.Encounter.Id == 202).Reports.Single();
            Assert.Equal(6, toSign.Id);
            Assert.True(toSign.IsTyped);
            // Document 7, whose text is only whitespace, is still listed for encounter 203 but not
            // as typed.
            Assert.False(_access.GetEncountersToSign(0, 10).Single(t => t.Encounter.Id == 203).Reports.Single().IsTyped);

            var signed = _access.SetDocumentStatus(new[] { 6, draft }, DocumentStatus.Signed);
            // Sorted because the order of the returned items is not part of the check.
            Assert.Equal(new long[] { 6, draft }, signed.Select(t => t.FileId).OrderBy(t => t).ToArray());
            Assert.All(signed, t => Assert.Equal(DocumentStatus.Signed, t.DocumentStatus));
            // The signing radiologist is the logged-in user, staff 11, for the saved draft too.
            Assert.All(signed, t => Assert.Equal("Berg", t.Radiologist.LastName));
            Assert.DoesNotContain(_access.GetEncountersToSign(0, 10), t => t.Encounter.Id == 202);
        }

        [Fact]
        public void QualityRating_ReachesTheCloud()
        {
            _access.SetQualityRating(new[] { 2002 }, new QualityReviewData { Score = ReviewScore.LearningRequired, TechnicianId = 12, Feedback = "motion" });
            // Score LearningRequired arrives at the cloud as 1.
            Assert.Contains("score 1, technician 12, feedback motion", _provider.WaitCloud("SetQualityRating procedures 2002"));
        }

        [Fact]
        public void AnnotationFile_ReplacesTheCachedOne_AndIsUploadedPacked()
        {
            // Store layout: client 7 from the test data, then encounter 205, then the file. The
            // name 99.dcm only gives the cached copy a place.
            var cached = Path.Combine(_provider.StorePath, "7", "205", "99.dcm");
            Directory.CreateDirectory(Path.GetDirectoryName(cached));
            // Three dummy bytes, so any replacement is visible.
            File.WriteAllBytes(cached, new byte[] { 1, 2, 3 });
            var annotation = WriteEncrypted("annotation205.dcm", ProviderTestData.Dicom);
            // Read first: the queue may send and delete the viewer's copy before the call returns.
            var sent = File.ReadAllBytes(annotation);

            _access.SendAnnotationFile(205, new[] { 2005 }, annotation, cached);
            // The cache now holds the exact bytes of the encrypted file the viewer left, not the
            // plain DICOM.
            Assert.Equal(sent, File.ReadAllBytes(cached));
            // The upload goes out under the file's name plus .bz2.
            Assert.Contains("encounter 205", _provider.WaitCloud("UploadFile annotation205.dcm.bz2"));
            // The queue deletes the viewer's copy once it is sent.
            for (var i = 0; i < 200 && File.Exists(annotation); i++)
                Thread.Sleep(100);
            // The loop above waits up to 200 × 100 ms, 20 seconds, before this check.
            Assert.False(File.Exists(annotation));
        }
    }
}
