using System.IO;

using Microsoft.Win32;
using Xunit;

namespace HotBinServiceObj.Tests
{
    public class MonitorTests : HotBinTest
    {
        /// <summary>
        /// The "._" side file must vanish, and the movie is stored as the asset "clip" with its
        /// content unchanged.
        /// </summary>
        [Fact]
        public void Import_DroppedFileBecomesAssetAndIsFiledAsSuccess()
        {
            Start();
            DropFile("._clip.mov", "finder side file");
            DropFile("clip.mov", "movie");

            WaitFor(() => File.Exists(InDrop("SuccessFiles", "clip.mov")));
            WaitFor(() => File.Exists(Path.Combine(m_dropDir, "._clip.mov")) == false);
            Assert.Equal("movie", File.ReadAllText(Asset("clip")));
            Assert.False(File.Exists(Path.Combine(m_dropDir, "clip.mov")));
        }

        [Fact]
        public void Import_FilesIllegalNameUnknownTypeAndFailedTransferAsFailures()
        {
            Start();
            File.WriteAllText(Asset("taken"), "already in the bin");
            DropFile("50%.mov", "movie");
            DropFile("clip.avi", "movie");
            DropFile("taken.mov", "movie");

            foreach (string name in new[] { "50%.mov", "clip.avi", "taken.mov" })
            {
                WaitFor(() => File.Exists(InDrop("FailFiles", name)));
            }
            // The name never appears as a queued source, so the illegal name is rejected before
            // any transfer.
            Assert.DoesNotContain("50%.mov to", Log);
            Assert.False(File.Exists(Asset("50%")));
            Assert.False(File.Exists(Asset("clip")));
            Assert.Equal("already in the bin", File.ReadAllText(Asset("taken")));
        }

        /// <summary>
        /// With IncrementNameIfExists the new movie becomes "clip_1" and "clip" keeps "old"; with
        /// OverWriteMovie, "clip" itself now holds "new".
        /// </summary>
        [Theory]
        [InlineData("IncrementNameIfExists", "clip_1", "old")]
        [InlineData("OverWriteMovie", "clip", "new")]
        public void Import_NameAlreadyInBin(string setting, string importedAs, string clipAfterwards)
        {
            Registry.SetValue(HotBinKey, setting, 1);
            Start();
            File.WriteAllText(Asset("clip"), "old");
            DropFile("clip.mov", "new");

            WaitFor(() => File.Exists(InDrop("SuccessFiles", "clip.mov")));
            Assert.Equal("new", File.ReadAllText(Asset(importedAs)));
            Assert.Equal(clipAfterwards, File.ReadAllText(Asset("clip")));
        }

        [Theory]
        [InlineData("Format625_25Hz_2To1", "tone.wav?Format625_25Hz_2To1 to")]
        [InlineData("Format525_29_97Hz_2To1", "tone.wav?Format525_29_97Hz_2To1 to")]
        public void Import_AudioCarriesVideoStandardOfConfiguration(string referenceStandard, string queuedSource)
        {
            WriteReferenceStandard(referenceStandard);
            Start();
            DropFile("tone.wav", "audio");

            WaitFor(() => File.Exists(InDrop("SuccessFiles", "tone.wav")));
            Assert.Contains(queuedSource, Log);
            Assert.Equal("audio", File.ReadAllText(Asset("tone")));
        }

        [Fact]
        public void Purge_DeletesFiledFilesOlderThanDelInterval()
        {
            Registry.SetValue(HotBinKey, "DelInterval", 3600);
            Start();
            // These are written after Start because the drop folder and its FailFiles and
            // SuccessFiles folders exist only after start-up.
            string[] oldFiles = { InDrop("FailFiles", "old.mov"), InDrop("SuccessFiles", "old.mov") };
            string[] newFiles = { InDrop("FailFiles", "new.mov"), InDrop("SuccessFiles", "new.mov") };
            foreach (string path in oldFiles)
            {
                File.WriteAllText(path, "filed two hours ago");
                // Two hours back is past the one-hour DelInterval; the files written now are not,
                // so they must survive.
                File.SetLastWriteTime(path, System.DateTime.Now.AddHours(-2));
            }
            foreach (string path in newFiles)
            {
                File.WriteAllText(path, "filed now");
            }

            WaitFor(() => File.Exists(oldFiles[0]) == false && File.Exists(oldFiles[1]) == false);
            Assert.True(File.Exists(newFiles[0]) && File.Exists(newFiles[1]));
        }

        [Fact]
        public void Stop_DroppedFileIsNotImported()
        {
            Start();
            StopImportMonitor();
            DropFile("clip.mov", "movie");

            // Four seconds gives a running monitor time to pick up the file, so its absence from
            // the log shows the monitor stopped.
            System.Threading.Thread.Sleep(4000);
            Assert.DoesNotContain("clip.mov", Log);
            Assert.True(File.Exists(Path.Combine(m_dropDir, "clip.mov")));
        }
    }
}
