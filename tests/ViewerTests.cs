using DraneRia.Utils;
using Xunit;

namespace DraneRia.Tests
{
    /// <summary>
    /// The part of the viewer (011) that touches no WPF type: its command line. (The formula
    /// parser logs through AppManager, whose WPF fields Mono cannot load.)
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
    }
}
