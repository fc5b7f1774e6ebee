using System.IO;
using System.Linq;
using DCMTK.NET;
using DraneRia.Audio;
using DraneRia.Images;
using DraneRia.Utils;
using Xunit;

namespace DraneRia.Tests
{
    /// <summary>
    /// The parts of the viewer (011) that touch no WPF type: its command line, the dictation
    /// file and the pixel calibration. (The formula parser logs through AppManager, whose WPF fields Mono cannot load.)
    /// </summary>
    public class ViewerTests
    {
        [Fact]
        public void CommandLineArgumentsAsSentByASecondCopyOrTheAssistant()
        {
            // 013 sends "-shared=<id>"; a second viewer copy sends its own arguments tab-joined.
            var args = CustomMessageWindow.ParseArguments("-shared=12\t-accession\tACC-7\t-patient".Split('\t'));

            Assert.Equal("12", args["-shared"]);
            Assert.Equal("ACC-7", args["-accession"]);
            Assert.Equal(string.Empty, args["-patient"]);
        }

        [Fact]
        public void UnfinishedDictationIsTakenUpAtItsEndAndErasedWithItsFile()
        {
            // A dictation kept from an earlier run: one second of 16 kHz 16-bit mono samples.
            var dir = Path.Combine(Path.GetTempPath(), "h10dict" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, "3_E_7_20260101120000_audio.tvd");
            File.WriteAllBytes(file, new byte[32000]);
            var recorder = new AudioRecorder(dir);

            Assert.True(recorder.Load(file));
            Assert.Equal(1000, recorder.TotalMilliseconds);
            Assert.Equal(1000, recorder.CurrentMilliseconds);

            recorder.Init();
            Assert.False(File.Exists(file));
            Assert.Equal(0, recorder.TotalMilliseconds);
            recorder.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PixelSpacingGivesRowSpacingAsTheVerticalDelta()
        {
            // Pixel Spacing lists the spacing between rows first, then between columns.
            var dataset = new DcmDataset();
            dataset.putAndInsertString(new DcmTagKey(0x280030), "0.5\\0.25");
            dataset.putAndInsertUint16(new DcmTagKey(0x280011), 40);
            dataset.putAndInsertUint16(new DcmTagKey(0x280010), 20);

            var region = DicomRegionList.CreateDicomRegionList(dataset).Single();

            Assert.Equal(0.25, region.DeltaX);
            Assert.Equal(0.5, region.DeltaY);
        }
    }
}
