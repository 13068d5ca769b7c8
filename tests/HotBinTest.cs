/*
 * Gives each test its own drop folder, media store and settings, then starts the service on them
 * and captures what it logs. xUnit makes a new instance for every test, so the constructor runs
 * before each test and Dispose after it. The constructor writes a default configuration file and
 * the HotBin registry values. A test changes files or registry values before calling Start. It
 * then watches the folders and Log, using WaitFor because the service works on threads of its own.
 */
using System;
using System.IO;
using System.Threading;

using Microsoft.Win32;
using Xunit;

using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.TransferQueue;

// The tests share one registry key, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HotBinServiceObj.Tests
{
    /// <summary>
    /// Starts the real HotBinServiceObj as the example host does, on a drop folder, a media store
    /// and a Mono registry folder of the test's own, and captures the log on standard output.
    /// </summary>
    public abstract class HotBinTest : IDisposable
    {
        /// <summary>
        /// Registry key for the service's own settings; tests add or override values here before
        /// Start.
        /// </summary>
        protected const string HotBinKey = @"HKEY_LOCAL_MACHINE\Software\Grass Valley Group\HotBin";
        protected const string ServerUtilKey = @"HKEY_LOCAL_MACHINE\Software\Grass Valley Group\ServerUtil";

        /// <summary>
        /// The GUID makes the root unique for each instance, so folders left by one test never
        /// reach another.
        /// </summary>
        protected readonly string m_root = Path.Combine(Path.GetTempPath(), "hotbin-test-" + Guid.NewGuid());
        protected readonly string m_dropDir;
        protected readonly string m_storeDir;
        private readonly StringWriter m_log = new StringWriter();
        private readonly TextWriter m_console;
        private readonly TextWriter m_stdout = Console.Out;
        private HotBinServiceObj m_service;

        /// <summary>
        /// Runs once for the class, before any instance, so all tests share one registry folder.
        /// </summary>
        static HotBinTest()
        {
            // Before the first registry access, so the machine's own registry store is never written.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH",
                                               Path.Combine(Path.GetTempPath(), "hotbin-test-registry"));
        }

        protected HotBinTest()
        {
            m_dropDir = Path.Combine(m_root, "drop");
            m_storeDir = Path.Combine(m_root, "store");
            Directory.CreateDirectory(m_storeDir);
            WriteReferenceStandard("Format525_29_97Hz_2To1");

            // Removes every value an earlier test left behind, HotBin and ServerUtil alike. The
            // false argument stops it throwing when the tree does not yet exist.
            Registry.LocalMachine.DeleteSubKeyTree(@"Software\Grass Valley Group", false);
            Registry.SetValue(HotBinKey, "SrcBin", m_dropDir);
            Registry.SetValue(HotBinKey, "DstBin", "V:/IMPORTS");
            Registry.SetValue(HotBinKey, "PollInterval", 1);
            Registry.SetValue(HotBinKey, "QTImportDelay", 1);

            m_console = TextWriter.Synchronized(m_log);
            Console.SetOut(m_console);
        }

        /// <summary>
        /// Stops the service before deleting the root, so no import runs over deleted folders. If
        /// Start threw, m_service is still null and nothing is stopped.
        /// </summary>
        public void Dispose()
        {
            if (m_service != null)
            {
                m_service.StopImportMonitor();
            }
            Console.SetOut(m_stdout);
            Directory.Delete(m_root, true);
        }

        protected void Start()
        {
            m_service = new HotBinServiceObj(new LocalAppServer(m_storeDir), new LocalXfrQueue(m_storeDir));
        }

        protected void StopImportMonitor()
        {
            m_service.StopImportMonitor();
        }

        protected string Log
        {
            // Writes from the service's threads go through the synchronized wrapper; the snapshot
            // is taken under a lock on that same wrapper.
            get { lock (m_console) { return m_log.ToString(); } }
        }

        protected void WriteReferenceStandard(string standard)
        {
            File.WriteAllText(Path.Combine(m_storeDir, "ConfigMgr.xml"),
                              string.Format("<config referenceStandard=\"{0}\" />", standard));
        }

        protected void DropFile(string name, string content)
        {
            File.WriteAllText(Path.Combine(m_dropDir, name), content);
        }

        protected string InDrop(string folder, string name)
        {
            return Path.Combine(m_dropDir, folder, name);
        }

        /// <summary>
        /// Where an asset lands in the store for the DstBin "V:/IMPORTS", as LocalMediaMgr maps it;
        /// asset names have no extension.
        /// </summary>
        protected string Asset(string name)
        {
            return Path.Combine(m_storeDir, "V:", "IMPORTS", name);
        }

        /// <summary>
        /// Checks the condition first and then every 100 ms. After 40 seconds the assertion throws,
        /// failing the test.
        /// </summary>
        protected static void WaitFor(Func<bool> condition)
        {
            DateTime giveUp = DateTime.Now.AddSeconds(40);
            while (condition() == false)
            {
                Assert.True(DateTime.Now < giveUp, "timed out");
                Thread.Sleep(100);
            }
        }
    }
}
