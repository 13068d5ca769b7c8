/*
 * Checks the work the service does while it is being constructed, and the exceptions it throws
 * when its settings or storage do not allow it to start.
 */
using System;
using System.IO;

using Microsoft.Win32;
using Xunit;

namespace HotBinServiceObj.Tests
{
    public class StartUpTests : HotBinTest
    {
        /// <summary>
        /// A file left in the drop folder before start-up is archived, not imported, and the
        /// destination bin is created in the store.
        /// </summary>
        [Fact]
        public void StartUp_MakesFoldersInSourceBinCreatesDestinationBinAndArchivesLeftovers()
        {
            Directory.CreateDirectory(m_dropDir);
            DropFile("left.mov", "left before start-up");

            Start();

            Assert.True(Directory.Exists(Path.Combine(m_dropDir, "FailFiles")));
            Assert.True(Directory.Exists(Path.Combine(m_dropDir, "SuccessFiles")));
            Assert.True(File.Exists(InDrop("ArchivedFiles", "left.mov")));
            Assert.False(File.Exists(Path.Combine(m_dropDir, "left.mov")));
            Assert.True(Directory.Exists(Path.Combine(m_storeDir, "V:", "IMPORTS")));
        }

        [Fact]
        public void StartUp_StopsWhenNotEnabled()
        {
            Registry.SetValue(HotBinKey, "Enable", 0);
            AssertStartFails("HotBin Is not enabled");
        }

        /// <summary>
        /// "IMPORTS" has no location before a bin name, unlike the default "V:/IMPORTS".
        /// </summary>
        [Fact]
        public void StartUp_StopsWhenDestinationBinHasNoLocation()
        {
            Registry.SetValue(HotBinKey, "DstBin", "IMPORTS");
            AssertStartFails("Prepare HotBin Destination Directory Failed");
        }

        [Fact]
        public void StartUp_StopsOnCifsStorageWithoutDelegateUser()
        {
            Registry.SetValue(ServerUtilKey, "FileSystemPath", m_storeDir);
            Registry.SetValue(ServerUtilKey, "CifsPath", "//storage/share");
            AssertStartFails("Setting UserCredentials");
        }

        /// <summary>
        /// Any exception type passes; only the start of its message is compared.
        /// </summary>
        private void AssertStartFails(string message)
        {
            Exception ex = Assert.ThrowsAny<Exception>(() => Start());
            Assert.StartsWith(message, ex.Message);
        }
    }
}
