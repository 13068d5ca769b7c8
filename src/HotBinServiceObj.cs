/*
 * Watches a source folder for media files, waits until each one stops changing, queues an import
 * into a destination bin through a transfer queue, and then moves the file into a success or
 * failure subfolder. The constructor reads registry settings, builds the transfer credentials,
 * creates the subfolders and the destination bin, archives files left in the folder, and then
 * starts a background thread running ImportMonitor. That thread sleeps for the poll interval,
 * calls FindNewFiles, and on every tenth pass calls PurgeObsoleteFiles to retry or archive failed
 * files and to age out old ones. The failed, age and size hashtables hold per-file state between
 * passes, keyed by full path. The stop flag ends the monitor loop, the file scan and the transfer
 * wait.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

using Microsoft.Win32;

using GrassValley.Mseries.AppServer;
using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.ConfigMgr;
using GrassValley.Mseries.MediaMgr;
using GrassValley.Mseries.TransferQueue;
using GrassValley.Mseries.Security;

using GrassValley.Utility.ServerUtil;

namespace HotBinServiceObj
{
    public class HotBinServiceObj
    {
        /// <summary>
        /// Folder polled for new files and parent of the ArchivedFiles, FailFiles and SuccessFiles
        /// subfolders; only its top level is scanned.
        /// </summary>
        private string m_sourceBin;
        /// <summary>
        /// Destination bin path with forward slashes; the constructor splits it at the first '/'
        /// into a location and a bin name.
        /// </summary>
        private string m_destBin;
        private string m_archDir;
        private string m_failedDir;
        private string m_SuccessDir;
        /// <summary>
        /// Age in seconds, counted from a file's creation time, after which PurgeFiles deletes it
        /// from FailFiles or SuccessFiles.
        /// </summary>
        private long m_fileDelIntvl;
        /// <summary>
        /// Read from the registry in seconds and multiplied by 1000 in the constructor, so it holds
        /// milliseconds for Thread.Sleep.
        /// </summary>
        private long m_newFileIntvl;
        /// <summary>
        /// Seconds a .mov file must keep the same size before import; every other extension uses a
        /// fixed 10 seconds in IsFileReady.
        /// </summary>
        private int m_qtImportDelay;
        /// <summary>
        /// Full path to the file's creation time when it failed, or DateTime.MinValue if that time
        /// could not be read. IsFailedFile skips these paths and PurgeObsoleteFiles empties the
        /// map.
        /// </summary>
        private Hashtable m_failedFileMap = null;
        /// <summary>
        /// Full path to the time the file was first seen or last changed size; IsFileReady counts
        /// its settle delay from this time.
        /// </summary>
        private Hashtable m_fileAgeMap = null;
        /// <summary>
        /// Full path to the length seen on the last pass; a different length restarts the settle
        /// delay.
        /// </summary>
        private Hashtable m_fileSizeMap = null;
        /// <summary>
        /// Set by StopImportMonitor and checked by the monitor loop, by FindNewFiles before each
        /// file and by the transfer wait in QueueImportRequest.
        /// </summary>
        private bool m_stopImportMonitorFlag;

        /// <summary>
        /// Null until SetTransferQueue runs; while it is null the monitor loop does no work and
        /// gives up after ten passes.
        /// </summary>
        private IXfrQueue2 m_iXfrQueue = null;
        private IAppServerLog m_logger = null;
        private IMediaMgr m_iMediaMgr = null;
        private IConfigMgr m_iConfigMgr = null;
        /// <summary>
        /// When both options are set, overwrite wins, because QueueImportRequest tests it first and
        /// uses else-if for the increment option.
        /// </summary>
        private bool m_overWriteMovie;
        private bool m_incrementMovieName;
        /// <summary>
        /// Query-string suffix added to wav sources. It is filled on the first wav import from the
        /// config XML and then kept for the life of the object.
        /// </summary>
        private string m_strVideoStd;

        /// <summary>
        /// Used as a set: keys are lowercase extensions with the leading dot and values are null.
        /// </summary>
        private Hashtable m_supportedExtension = null;
        /// <summary>
        /// Credentials sent with every transfer request in QueueImportRequest.
        /// </summary>
        private UserCredentials2 m_uc;
        /// <summary>
        /// Substrings that make FindNewFiles reject a file name without queuing it.
        /// </summary>
        private ArrayList m_summitIllegalCharacters;

        public HotBinServiceObj(IAppServer iappServer, IXfrQueue iXfrQueue)
        {
            string hotbinKey = @"HKEY_LOCAL_MACHINE\Software\Grass Valley Group\HotBin";

            // A missing Enable value counts as enabled; only a value that converts to false stops
            // construction.
            object bEnable = Registry.GetValue(hotbinKey, "Enable", null);
            if (bEnable != null && System.Convert.ToBoolean(bEnable) == false)
            {
                throw new System.Exception("HotBin Is not enabled");
            }

            string FileSystemConfigString, CifsPathConfigString;
            // The default source folder depends on the CIFS path: when it is non-empty the default
            // is that path plus \IMPORTS, otherwise V:\IMPORTS.
            ServerUtil.GetFileSystemPath( out FileSystemConfigString, out CifsPathConfigString );
            if ( CifsPathConfigString.Length > 0 )
            {
                m_sourceBin  = (string)Registry.GetValue(hotbinKey, "SrcBin", CifsPathConfigString + @"\IMPORTS" );
            }
            else
            {
                m_sourceBin  = (string)Registry.GetValue(hotbinKey, "SrcBin", @"V:\IMPORTS" );
            }
            // Registry.GetValue returns the default when the value is missing but null when the
            // HotBin key itself is missing, so a null here means the key is absent.
            if (m_sourceBin == null)
            {
                throw new System.Exception("HotBin is not configured.");
            }

            m_destBin    = (string)Registry.GetValue(hotbinKey, "DstBin", @"V:\IMPORTS");
            // For example "V:\IMPORTS" becomes "V:/IMPORTS", which matches the '/' separators used
            // in the bin URI and in the split further down.
            m_destBin    = m_destBin.Replace('\\', '/');

            // Defaults are 86400 seconds for deletion, 5 seconds for polling and 15 seconds for
            // the .mov settle delay.
            m_fileDelIntvl = System.Convert.ToInt64(Registry.GetValue(hotbinKey, "DelInterval", 86400));
            m_newFileIntvl = System.Convert.ToInt64(Registry.GetValue(hotbinKey, "PollInterval", 5));
            m_qtImportDelay = System.Convert.ToInt32(Registry.GetValue(hotbinKey, "QTImportDelay", 15 ));

            m_stopImportMonitorFlag = false;
            // For example the default of 5 seconds becomes 5000 milliseconds.
            m_newFileIntvl *= 1000;

            // Both flags default to 0, which converts to false.
            m_overWriteMovie = System.Convert.ToBoolean(Registry.GetValue(hotbinKey, "OverWriteMovie", 0));
            m_incrementMovieName = System.Convert.ToBoolean(Registry.GetValue(hotbinKey, "IncrementNameIfExists", 0));

            // The logger must exist before anything calls LogMessageAndThrowException; until then,
            // and if CreateLog returns null, messages go to the Windows event log instead.
            m_logger = null;
            m_iXfrQueue = null;

            SetAppServerLog(iappServer);
            SetTransferQueue(iXfrQueue);

            m_supportedExtension = new Hashtable();
            m_summitIllegalCharacters = new ArrayList();
            if (m_supportedExtension == null)
            {
                string errMsg = "Creating supported extension map failed";
                LogMessageAndThrowException(errMsg);
            }

            // The keys are lowercase because FindNewFiles lowercases the extension before the
            // lookup. QueueImportRequest also maps M2V, but that extension is not in this set, so
            // .m2v files never reach it.
            m_supportedExtension.Add(".avi", null);
            m_supportedExtension.Add(".mov", null);
            m_supportedExtension.Add(".mp4", null);
            m_supportedExtension.Add(".wav", null);
            m_supportedExtension.Add(".mpg", null);
            m_supportedExtension.Add(".mxf", null);
            m_supportedExtension.Add(".gxf", null);
            m_supportedExtension.Add(".mpeg", null);
            m_supportedExtension.Add(".m2ts", null);
            m_supportedExtension.Add(".m2t", null);
            m_supportedExtension.Add(".mts", null);
            m_supportedExtension.Add(".trp", null);
            m_supportedExtension.Add(".ts", null);
            m_supportedExtension.Add(".vob", null);
            m_supportedExtension.Add(".mps", null);
            m_supportedExtension.Add(".m2p", null);
            m_supportedExtension.Add(".ps", null);
            m_supportedExtension.Add(".aiff", null);
            m_supportedExtension.Add(".aif", null);
            m_supportedExtension.Add(".au", null);
            m_supportedExtension.Add(".lxf", null);

            // ContainsIllegalCharcters checks these against the file name only, so the folder part
            // of the path may contain them.
            m_summitIllegalCharacters.Add("*");
            m_summitIllegalCharacters.Add("|");
            m_summitIllegalCharacters.Add("<");
            m_summitIllegalCharacters.Add(">");
            m_summitIllegalCharacters.Add("/");
            m_summitIllegalCharacters.Add("\\");
            m_summitIllegalCharacters.Add(":");
            m_summitIllegalCharacters.Add("\"");
            m_summitIllegalCharacters.Add("?");
            m_summitIllegalCharacters.Add("%");

            //
            // Needed for AppServer7.4.2 and better running as local system
            //
            try
            {
                string sUsername = string.Empty;
                string sPwd      = string.Empty;
                string sDomain   = string.Empty;
                // Open the HotBin sub key for reading upload settings
                RegistryKey key = Registry.LocalMachine.OpenSubKey(@"Software\Grass Valley Group\HotBin",true);
                if (key != null)
                {
                    // Values that are absent leave the matching string empty, and that decides
                    // which credential branch runs below.
                    Object o = key.GetValue(@"Username");
                    if (o != null)
                        sUsername = o.ToString();
                    o = key.GetValue(@"Pwd");
                    if (o != null)
                        sPwd    = o.ToString();
                    o = key.GetValue(@"Domain");
                    if (o != null)
                        sDomain = o.ToString();
                    key.Close();
                }
                // Registry credentials are used only when all three values are non-empty, and only
                // in that case is the last constructor argument true.
                if ( (sUsername.Length > 0) && (sPwd.Length > 0) && (sDomain.Length > 0) )
                {
                    m_uc = new UserCredentials2( sUsername, sPwd, sDomain, true );
                }
                else
                {
                    // When both storage paths are configured, the delegate user from the server
                    // settings is used and must have a user name and a password; otherwise a fixed
                    // local account is used.
                    if ( ( CifsPathConfigString.Length > 0 ) && ( FileSystemConfigString.Length > 0 ))
                    {
                        ServerUtil.GetDelegateUserInfo( out sDomain, out sUsername, out sPwd );
                        if ( (sUsername.Length == 0) || (sPwd.Length == 0) )
                        {
                            throw new System.Exception( "CIFS attached storage, not delegate user information found in the registry." );
                        }
                        m_uc = new UserCredentials2( sUsername, sPwd, sDomain, false );
                    }
                    else
                    {
                        m_uc = new UserCredentials2( "movie", "<movie-user-password>", ".", false );
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while reading or building credentials is logged and rethrown, so the
                // object is never built without credentials.
                string errMsg = string.Format("Setting UserCredentials failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(errMsg);
            }

            try
            {
                // Directory.CreateDirectory does nothing for a folder that already exists, so a
                // restart over existing folders does not fail.
                if (Directory.Exists(m_sourceBin) == false)
                {
                    Directory.CreateDirectory(m_sourceBin);
                }
                m_archDir    = Path.Combine(m_sourceBin, "ArchivedFiles");
                Directory.CreateDirectory(m_archDir);

                m_failedDir  = Path.Combine(m_sourceBin, "FailFiles");
                Directory.CreateDirectory(m_failedDir);

                m_SuccessDir = Path.Combine(m_sourceBin, "SuccessFiles");
                Directory.CreateDirectory(m_SuccessDir);
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Prepare HotBin Source Directories Failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(errMsg);
            }

            try
            {
                m_iMediaMgr = iappServer.CreateMediaMgr("HotBinService");
                m_iConfigMgr = iappServer.CreateConfigMgr("HotBinService");
                m_strVideoStd = "";

                // For example a destBin of "V:/IMPORTS" gives "edl/cmf//localhost/V:/IMPORTS".
                string destBinPath = string.Format("edl/cmf//localhost/{0}", m_destBin);
                if (m_iMediaMgr.BinExists(destBinPath) == false)
                {
                    // For example "V:/IMPORTS" gives location "V:" and bin name "IMPORTS". With no
                    // '/' in the path, IndexOf returns -1, Substring throws, and the catch below
                    // turns that into a construction failure.
                    string location = m_destBin.Substring(0, m_destBin.IndexOf("/"));
                    string binName = m_destBin.Substring(m_destBin.IndexOf("/")+1);
                    m_iMediaMgr.CreateBin(location, binName);
                    LogMessage(EntryPtMsgType.eLogInfo,
                               string.Format("Destination bin {0} has been created", m_destBin));
                }
                else
                {
                    LogMessage(EntryPtMsgType.eLogInfo, 
                               string.Format("Destination bin {0} already exists. Won't create new bin", 
                               m_destBin));
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Prepare HotBin Destination Directory Failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(errMsg);
            }
            

            // The maps must exist before RenameOldFilesOnInit, which can call AddToFailedMap.
            m_failedFileMap = new Hashtable();
            if (m_failedFileMap == null)
            {
                string errMsg = "Creating Failed File Map failed";
                LogMessageAndThrowException(errMsg);
            }

            m_fileAgeMap = new Hashtable();
            if (m_fileAgeMap == null)
            {
                string errMsg = "Creating File Age Map failed";
                LogMessageAndThrowException(errMsg);
            }

            m_fileSizeMap = new Hashtable();
            if (m_fileSizeMap == null)
            {
                string errMsg = "Creating File Size Map failed";
                LogMessageAndThrowException(errMsg);
            }

            try
            {
                // Failing to archive old files is only logged, so construction goes on.
                RenameOldFilesOnInit();
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("RenameOldFilesOnInit exception. Ex: {0}", ex.Message);
                LogMessage(EntryPtMsgType.eLogError, errMsg);
            }

            try
            {
                // As a background thread it does not keep the process alive, and no reference is
                // kept; StopImportMonitor is the only way to end it.
                Thread tFileImportWatcher = new Thread(new ThreadStart(ImportMonitor));
                tFileImportWatcher.IsBackground = true;
                tFileImportWatcher.Start();
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Creating and starting new thread for ImportMonitor failed. Ex: {0}", ex.Message);
                LogMessageAndThrowException(errMsg);
            }
        }

        public void StopImportMonitor()
        {
            // The thread is not joined. The loops see the flag only after their current sleep,
            // which lasts up to the poll interval or the 5-second transfer poll.
            m_stopImportMonitorFlag = true;
        }

        public void SetAppServerLog(IAppServer appServer)
        {
            // A null logger is not fatal, because LogMessage and LogMessageAndThrowException both
            // fall back to the event log.
            m_logger = appServer.CreateLog("HotBinService");
            if (m_logger == null)
            {
                LogMessage(EntryPtMsgType.eLogError, "CreateLog for hotbin failed. returned null");
            }
        }

        public void SetTransferQueue(IXfrQueue iXferQueue)
        {
            // An object that does not implement IXfrQueue2 makes this cast throw; during
            // construction that exception is not caught and escapes the constructor.
            m_iXfrQueue = (IXfrQueue2)iXferQueue;
        }

        //
        // RegisterEventSource and WriteEntry to the EventLog if the logger is null,
        // otherwise, use the logger to log the error message.
        // Call LogMessageAndThrowException rather than LogMessage to let the caller know the
        // error condition and allow him/her to take corrective actions.
        //
        private void LogMessageAndThrowException(string errMsg)
        {
            // Emergency severity is used for every message that ends in an exception.
            if (m_logger != null)
            {
                m_logger.LogMsg(EntryPtMsgType.eLogEmergency, 0, errMsg);
            }
            else
            {
                System.Diagnostics.EventLog.WriteEntry("HotBinService", errMsg, EventLogEntryType.Error);
            }

            throw new Exception(errMsg);
        }

        //
        // LogMessage when we don't need to stop the process.
        //
        private void LogMessage(EntryPtMsgType msgType, string errMsg)
        {
            if (m_logger != null)
            {
                m_logger.LogMsg(msgType, 0, errMsg);
            }
            else
            {
                // Without a logger only error and warning keep their severity; every other type is
                // written with the default entry type.
                if (msgType == EntryPtMsgType.eLogError)
                {
                    System.Diagnostics.EventLog.WriteEntry("HotBinService", 
                                                           errMsg, EventLogEntryType.Error);
                }
                else if (msgType == EntryPtMsgType.eLogWarning)
                {
                    System.Diagnostics.EventLog.WriteEntry("HotBinService", 
                                                           errMsg, EventLogEntryType.Warning);
                }
                else
                {
                    System.Diagnostics.EventLog.WriteEntry("HotBinService", errMsg);
                }
            }
        }

        /// <summary>
        /// At startup, moves every file at the top of the source folder into ArchivedFiles, so
        /// files left from earlier runs are not imported. A move that throws, for example because a
        /// file with the same name is already archived, puts the path in the failed map, so
        /// FindNewFiles skips it until PurgeObsoleteFiles tries to archive it again.
        /// </summary>
        private void RenameOldFilesOnInit()
        {
            foreach (string filePath in Directory.GetFiles(m_sourceBin))
            {
                try
                {
                    string archivePath = Path.Combine(m_archDir, Path.GetFileName(filePath));
                    FileInfo fInfo = new FileInfo(filePath);
                    fInfo.MoveTo(archivePath);
                }
                catch (Exception ex)
                {
                    string errMsg = string.Format("RenameOldFilesOnInit() failed on file {0}, ex: {1}", 
                                                  filePath, ex.Message);
                    LogMessage(EntryPtMsgType.eLogDebug, errMsg);
                    AddToFailedMap(filePath);
                }
            }
        }

        private void ImportMonitor()
        {
            try
            {
                // Counts passes. While the queue is null it counts the empty passes, and once the
                // queue is set it counts the passes between purges; the value carries over from
                // one use to the other.
                int nIterationCount = 0;
                while (m_stopImportMonitorFlag == false)
                {
                    // The sleep comes first, so the first scan happens one poll interval after the
                    // thread starts.
                    Thread.Sleep((int)m_newFileIntvl);

                    if (m_iXfrQueue == null)
                    {
                        // The counter goes from 0 to 10 over the empty passes, so the error is
                        // logged on the eleventh sleep and the loop ends at its next check.
                        if (nIterationCount == 10)
                        {
                            LogMessage(EntryPtMsgType.eLogError, "XfrQueue is not initialized. HotBin Service failed.");
                            StopImportMonitor();
                        }

                        nIterationCount++;
                        continue;
                    }

                    try
                    {
                        // Errors in one pass are logged at debug level and the loop goes on; the
                        // outer catch handles only errors outside these guarded calls.
                        FindNewFiles();
                    }
                    catch (Exception ex)
                    {
                        LogMessage(EntryPtMsgType.eLogDebug,
                                   string.Format("FindNewFiles throws exception. Ex: {0}", ex.Message));
                    }

                    nIterationCount++;
                    // With the default 5-second poll, the purge runs about every 50 seconds plus
                    // the time spent importing.
                    if ((nIterationCount % 10) == 0)
                    {
                        nIterationCount = 0;
                        try
                        {
                            PurgeObsoleteFiles();
                        }
                        catch (Exception ex)
                        {
                            LogMessage(EntryPtMsgType.eLogDebug,
                                   string.Format("PurgeObsoleteFiles throws exception. Ex: {0}", ex.Message));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogMessage(EntryPtMsgType.eLogError, 
                           string.Format("FileImportWatcher has stopped unexpectedly. No more files will be imported. Ex: {0}", 
                           ex.Message));
            }
        }

        /// <summary>
        /// Each file passes the gates in this order: extension, no leading dot, not recorded as
        /// failed, exclusive open, settled size and age. Because QueueImportRequest blocks until
        /// its transfer ends, files are imported one at a time and the remaining files wait for the
        /// next ones in the loop.
        /// </summary>
        private void FindNewFiles()
        {
            foreach (string filePath in Directory.GetFiles(m_sourceBin))
            {
                if (m_stopImportMonitorFlag)
                    break;

                FileInfo fInfo = new FileInfo(filePath);
                // Lowercasing lets names such as "CLIP.MOV" match the ".mov" key.
                if (m_supportedExtension.Contains(fInfo.Extension.ToLower()) == false)
                {
                    continue;
                }

                // This also skips the "._name" companion files that RemoveJunkFiles deletes after
                // an import.
                if (Path.GetFileName(filePath).StartsWith("."))
                    continue;

                if (IsFailedFile(filePath, fInfo))
                {
                    continue;
                }

                FileStream fs = null;
                try
                {
                    // Do not change file share parameter from
                    // FileShare.Read to FileShare.ReadWrite.
                    fs = fInfo.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
                }
                catch (Exception)
                {
                    if (fs != null)
                    {
                        fs.Close();
                    }
                    continue;
                }

                fs.Close();

                // A file that passes the open test still waits at least three passes in
                // IsFileReady before it is imported.
                if (IsFileReady(filePath, fInfo) == false)
                    continue;

                // The age and size entries are dropped before the import, so a later file with the
                // same path starts the settle checks from the beginning.
                RemoveFromFileList(filePath);

                // The illegal-character test comes first and short-circuits, so no transfer is
                // queued for a rejected name.
                if ( ContainsIllegalCharcters( m_summitIllegalCharacters, filePath ) || 
                     ( QueueImportRequest(filePath) == false ) )
                {
                    try
                    {
                        string failedPath = Path.Combine(m_failedDir, Path.GetFileName(filePath));

                        // PurgeFiles ages files by creation time, so setting it to now gives each
                        // moved file the full deletion interval in FailFiles.
                        fInfo.CreationTime   = DateTime.Now;
                        fInfo.LastWriteTime  = DateTime.Now;

                        fInfo.MoveTo(failedPath);

                        LogMessage(EntryPtMsgType.eLogError,
                                   string.Format("Import '{0}' has been aborted and moved to '{1}'", filePath, failedPath));
                    }
                    catch (Exception)
                    {
                        // FileInfo.MoveTo throws when a file with the same name already exists at
                        // the target. This retry deletes that file and moves again, and if that
                        // also fails the source file is deleted and its path recorded as failed.
                        try
                        {
                            string failedPath = Path.Combine(m_failedDir, Path.GetFileName(filePath));
                            FileInfo fInfoFailedFile = new FileInfo(failedPath);
                            fInfoFailedFile.Delete();

                            fInfo.MoveTo(failedPath);
                        }
                        catch (Exception e)
                        {
                            fInfo.Delete();
                            string errMsg = string.Format("FindNewFiles(): Move {0} to failed directory exception, deleting. Ex: {1}",
                                                        filePath, e.Message);
                            LogMessage(EntryPtMsgType.eLogTransient, errMsg);
                            AddToFailedMap(filePath); 
                        }
                    }

                    // Removes the "._" companion of the imported file, whether the import failed
                    // or succeeded.
                    RemoveJunkFiles(filePath);
                }
                else
                {
                    try
                    {
                        string successPath = Path.Combine(m_SuccessDir, Path.GetFileName(filePath));

                        // Same timestamp reset as on the failure path, so the deletion interval in
                        // SuccessFiles starts at the move.
                        fInfo.CreationTime   = DateTime.Now;
                        fInfo.LastWriteTime  = DateTime.Now;

                        fInfo.MoveTo(successPath);
                    }
                    catch (Exception)
                    {
                        // Same delete-and-retry as on the failure path, this time against
                        // SuccessFiles.
                        try
                        {
                            string successPath = Path.Combine(m_SuccessDir, Path.GetFileName(filePath));
                            FileInfo fInfoSuccessFile = new FileInfo(successPath);
                            fInfoSuccessFile.Delete();

                            fInfo.MoveTo(successPath);
                        }
                        catch (Exception e)
                        {
                            fInfo.Delete();
                            string errMsg = string.Format("FindNewFiles(): Move {0} to succeeded directory exception, deleting. Ex: {1}",
                                                        filePath, e.Message);
                            LogMessage(EntryPtMsgType.eLogTransient, errMsg);
                            AddToFailedMap(filePath); 
                        }
                    }

                    RemoveJunkFiles(filePath);
                }
            }
        }

         /// <summary>
         /// Only the file name is checked, not the folder part. The first
         /// forbidden character found is logged and ends the search.
         /// </summary>
         private Boolean ContainsIllegalCharcters ( ArrayList badChar, string fileNamePath)
        {
            Boolean containsIllegalCharacter = false;
            // For example the path "V:\IMPORTS\a?b.mov" gives the name "a?b.mov", which contains
            // '?', so it is rejected.
            string name = Path.GetFileName(fileNamePath);
            foreach ( string str in badChar )
            {
                if (name.Contains(str))
                {

                    LogMessage(EntryPtMsgType.eLogError, string.Format("Illegal character '{0}' found in Hotbin Import of '{1}' Import will be Aborted.", str, fileNamePath));
                    containsIllegalCharacter = true;
                    break;
                }
            }
            return containsIllegalCharacter ;
        }

        private void RemoveJunkFiles(string fileName)
        {
            // Remove the junk files that were put in by mac finder.

            FileInfo fInfo;
            FileStream fs = null;
            string tempFilename = fileName;

            // index is where the file name starts, so "V:\IMPORTS\clip.mov" becomes
            // "V:\IMPORTS\._clip.mov".
            int index = tempFilename.Length - Path.GetFileName(tempFilename).Length;
            tempFilename = tempFilename.Insert(index, "._");
            fInfo = new FileInfo(tempFilename);

            try
            {
                // successfully opening a file that starts with ._ means the file is a junk file
                // created by windows desktop and needs to be deleted.
                fs = fInfo.Open(FileMode.Open, FileAccess.Write, FileShare.Read);
            }
            catch (System.IO.FileNotFoundException)
            {
                // this means the reason we couldn't open the file was because it didn't exist.
                return;
            }
            catch (Exception e)
            {
                // fs is still null when Open throws, so a companion file that exists but cannot be
                // opened is logged as a warning and kept.
                if (fs != null)
                {
                    fs.Close();
                }

                string errMsg = string.Format("File can't be opened ({0}): {1}",
                                              tempFilename, e.Message);
                LogMessage(EntryPtMsgType.eLogWarning, errMsg);
                return;
            }

            fs.Close();

            // The handle is closed first because the delete would fail while it is open.
            fInfo.Delete();
        }

        /// <summary>
        /// First empties the failed map by archiving each file that still exists and dropping its
        /// entry, then deletes files that have aged out of FailFiles and SuccessFiles. A failure in
        /// one phase is logged and does not stop the others.
        /// </summary>
        private void PurgeObsoleteFiles()
        {
            if (m_failedFileMap.Count != 0)
            {
                string errMsg = string.Format("There are {0} files in the Failed File Map.",
                                              m_failedFileMap.Count.ToString());
                LogMessage(EntryPtMsgType.eLogInformation, errMsg);

                // The loop walks a clone because removing entries from a Hashtable while
                // enumerating it would make the enumerator throw.
                IDictionaryEnumerator iter = ((Hashtable)m_failedFileMap.Clone()).GetEnumerator();
                while (iter.MoveNext())
                {
                    if (File.Exists((string)iter.Key) == false)
                    {
                        // A failed file that has since disappeared only needs its entry dropped.
                        m_failedFileMap.Remove(iter.Key);
                    }
                    else
                    {
                        try
                        {
                            string archivePath = Path.Combine(m_archDir, Path.GetFileName((string)iter.Key));
                            FileInfo fInfo = new FileInfo((string)iter.Key);
                            fInfo.MoveTo(archivePath);
                        }
                        catch (Exception e)
                        {
                            errMsg = string.Format("PurgeObsoleteFiles(): Move {0} to archive directory exception. Ex: {1}",
                                                   (string)iter.Key, e.Message);
                            LogMessage(EntryPtMsgType.eLogWarning, errMsg);
                        }

                        // The entry is dropped even when the archive move failed, so a file still
                        // in the source folder becomes a candidate for FindNewFiles again on the
                        // next pass.
                        try
                        {
                            m_failedFileMap.Remove(iter.Key);
                        }
                        catch (Exception e)
                        {
                            errMsg = string.Format("PurgeObsoleteFiles(): Remove {0} from failed file map exception. Ex: {1}",
                                                   (string)iter.Key, e.Message);
                            LogMessage(EntryPtMsgType.eLogWarning, errMsg);
                        }
                    }
                }
            }

            try
            {
                PurgeFiles(m_failedDir);
            }
            catch (Exception e)
            {
                string errMsg = string.Format("PurgeObsoleteFiles(): Purging failed directory exception. Ex: {0}", e.Message);
                LogMessage(EntryPtMsgType.eLogWarning, errMsg);
            }

            try
            {
                PurgeFiles(m_SuccessDir);
            }
            catch (Exception e)
            {	
                string errMsg = string.Format("PurgeObsoleteFiles(): Purging success directory exception. Ex: {0}", e.Message);
                LogMessage(EntryPtMsgType.eLogWarning, errMsg);
            }
        }

        /// <summary>
        /// Deletes every file in the folder whose creation time plus m_fileDelIntvl is now or
        /// earlier. For example, with 86400 seconds a file moved at 10:00 is deleted on the first
        /// purge after 10:00 the next day.
        /// </summary>
        private void PurgeFiles(string directory)
        {
            foreach (string filePath in Directory.GetFiles(directory))
            {
                FileInfo fInfo = new FileInfo(filePath);
                // Clearing the read-only flag first lets File.Delete remove read-only files; this
                // runs for every file, not only the expired ones.
                fInfo.IsReadOnly = false;

                DateTime creationTime = fInfo.CreationTime;
                if (creationTime.AddSeconds(m_fileDelIntvl) <= DateTime.Now)
                {
                    try
                    {
                        File.Delete(filePath);
                    }
                    catch (Exception e)
                    {
                        string errMsg = string.Format("PurgeFiles(): Delete file {0} exception. Ex: {1}",
                                                      filePath, e.Message);
                        LogMessage(EntryPtMsgType.eLogWarning, errMsg);
                    }
                }
            }
        }


        /// <summary>
        /// Returns true when the path is in the failed map and its creation time is unknown on
        /// either side or has not changed. A file at that path with a different creation time is
        /// processed again, although the old entry stays.
        /// </summary>
        private bool IsFailedFile(string fileName, FileInfo fInfo)
        {
            if (m_failedFileMap.Contains(fileName))
            {

                DateTime dtSaved = ((DateTime)m_failedFileMap[fileName]);

                if ((fInfo.CreationTime == DateTime.MinValue) ||
                    dtSaved == DateTime.MinValue ||
                     dtSaved == fInfo.CreationTime)
                {
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Runs a per-file settle check across passes. The first pass records the first-seen time,
        /// the second records the size, and later passes restart the timer whenever the size
        /// changed or is zero, returning true only when the size holds and the delay has passed.
        /// With a 5-second poll and a 10-second delay, a file first seen at t=0 has its size
        /// recorded at t=5, is still too young at t=10 and is ready at about t=15.
        /// </summary>
        private bool IsFileReady(string fileName, FileInfo fInfo)
        {
            try
            {
                if (m_fileAgeMap.Contains(fileName))
                {
                    if (m_fileSizeMap.Contains(fileName))
                    {
                        // A zero length always restarts the timer, so empty files are never
                        // imported.
                        if ((fInfo.Length != (long)m_fileSizeMap[fileName]) ||
                             (fInfo.Length == 0))
                        {
                            m_fileSizeMap[fileName] = fInfo.Length;
                            m_fileAgeMap[fileName] = DateTime.Now;
                            return false;
                        }

                        DateTime importTime = ((DateTime)m_fileAgeMap[fileName]);
                        int QtDelay = 10;
                        // The comparison is case-sensitive, so only a lowercase ".mov" extension
                        // gets the QTImportDelay instead of 10 seconds.
                        if (fInfo.Extension == ".mov")
                        {
                            QtDelay = m_qtImportDelay;
                        }
                        // Using >= means the file must be strictly older than the delay; for
                        // example a time recorded at t=0 with a delay of 10 still fails at exactly
                        // t=10.
                        if (importTime.AddSeconds(QtDelay) >= DateTime.Now)
                        {
                            m_fileSizeMap[fileName] = fInfo.Length;
                            return false;
                        }


                        LogMessage(EntryPtMsgType.eLogDebug, string.Format("File {0} is ready to be imported. Time is {1}", fileName, DateTime.Now.ToString()));
                    }
                    else
                    {
                        m_fileSizeMap.Add(fileName, fInfo.Length);

                        return false;
                    }
                }
                else
                {
                    LogMessage(EntryPtMsgType.eLogDebug, string.Format("Adding {0} into age map. Time is {1}", 
                                                                       fileName, DateTime.Now.ToString()));
                    m_fileAgeMap.Add(fileName, DateTime.Now);
                    return false;
                }
            }
            catch (Exception e)
            {
                string errMsg = string.Format("IsFileReady(): failed to check if file {0} is ready. ex:{1}",
                                              fileName, e.Message);
                LogMessage(EntryPtMsgType.eLogWarning, errMsg);
                // An error during the check counts as not ready, so the file is tried again on the
                // next pass.
                return false;
            }

            return true;
        }

        private void RemoveFromFileList(string fileName)
        {
            try
            {
                // Hashtable.Remove does nothing for a key that is absent, so this is also called
                // for paths that were never added.
                m_fileAgeMap.Remove(fileName);
                m_fileSizeMap.Remove(fileName);
            }
            catch (Exception)
            {
            }
        }

        private void AddToFailedMap(string fileName)
        {
            DateTime fileCreationTime = DateTime.MinValue;

            try
            {
                FileInfo fInfo = new FileInfo(fileName);
                // The recorded creation time lets IsFailedFile tell a new file from the one that
                // failed at the same path.
                fileCreationTime = fInfo.CreationTime;
            }
            catch (Exception)
            {
                fileCreationTime = DateTime.MinValue;
            }

            try
            {
                // Adding a path that is already present throws, and that is logged as a warning;
                // the first recorded time is kept.
                m_failedFileMap.Add(fileName, fileCreationTime);
            }
            catch (Exception e)
            {
                string errMsg = string.Format("AddToFailedMap(): Add {0} to failed file map exception. ex:{1}",
                                              fileName, e.Message);
                LogMessage(EntryPtMsgType.eLogWarning, errMsg);
            }

            // Going over 5000 entries only logs an error, on every later add; nothing limits the
            // map's size.
            if (m_failedFileMap.Count > 5000)
            {
                string errMsg = "AddToFailedMap(): There are more than 5000 files in the failed file map";
                LogMessage(EntryPtMsgType.eLogError, errMsg);
            }
        }

        /// <summary>
        /// Maps the extension to a source type, builds the source and destination strings, resolves
        /// a name clash with an existing asset, queues the transfer, and then polls it every 5
        /// seconds. Returns false on an unknown type, a queuing failure, ten consecutive status
        /// failures, an error or abort state, or any exception. Returns true on the done state, and
        /// also when the stop flag ends the wait before the transfer finishes.
        /// </summary>
        private bool QueueImportRequest(string fileName)
        {
            try
            {
                // For example "V:\IMPORTS\clip.final.MXF" gives "MXF", which maps to "mxfFile".
                int pos = fileName.LastIndexOf('.');
                string fileExt = fileName.Substring(pos + 1);
                
                string umlFileType = string.Empty;
                if (fileExt.ToUpper().Equals("GXF"))
                {
                    umlFileType = "gxfFile";
                }
                else if (fileExt.ToUpper().Equals("MXF"))
                {
                    umlFileType = "mxfFile";
                }
                else if (fileExt.ToUpper().Equals("MOV"))
                {
                    umlFileType = "movFile";
                }
                else if (fileExt.ToUpper().Equals("LXF"))
                {
                    umlFileType = "lxfFile";
                }
                else if ((fileExt.ToUpper().Equals("M2P")) ||
                         (fileExt.ToUpper().Equals("M2T")) ||
                         (fileExt.ToUpper().Equals("M2TS")) ||
                         (fileExt.ToUpper().Equals("MPEG")) ||
                         (fileExt.ToUpper().Equals("MPG")) ||
                         (fileExt.ToUpper().Equals("VOB")) ||
                         (fileExt.ToUpper().Equals("TRP")) ||
                         (fileExt.ToUpper().Equals("MTS")) ||
                         (fileExt.ToUpper().Equals("MPS")) ||
                         (fileExt.ToUpper().Equals("TS")) ||
                         (fileExt.ToUpper().Equals("PS")) ||
                         (fileExt.ToUpper().Equals("M2V")) )
                {
                    umlFileType = "mpgFile";
                }
                else if ( (fileExt.ToUpper().Equals("WAV")) ||
                          (fileExt.ToUpper().Equals("AIF")) ||
                          (fileExt.ToUpper().Equals("AIFF")) ||
                          (fileExt.ToUpper().Equals("AU")) )
                {
                    umlFileType = "wavFile";
                }               
                
                // Extensions missing from this mapping, such as .avi and .mp4, which are in the
                // supported set, stop here and the file goes to FailFiles.
                if (umlFileType == string.Empty)
                {
                    string errMsg = string.Format("QueueImportRequest(): GetUmlFileType of {0} returns null",
                                                  fileName );
                    
                    LogMessage(EntryPtMsgType.eLogError, errMsg);
                    return false;
                }

                // For example "localhost/mxfFile/V:\IMPORTS\clip.mxf"; the file path keeps its
                // backslashes.
                string fileSource = string.Format("localhost/{0}/{1}", umlFileType, fileName);
                
                // Append the video standard if the Exploded file is wav
                if (umlFileType == "wavFile")
                {
                    // The check needs the text at an index above 0, and any other result,
                    // including a config without that attribute, picks the 525 suffix.
                    if (m_strVideoStd.Length == 0)
                    {
                        string sConfigXml;
                        m_iConfigMgr.GetConfigXml(out sConfigXml);
                        if (sConfigXml.IndexOf("referenceStandard=\"Format625_25Hz_2To1\"") > 0)
                            m_strVideoStd = "?Format625_25Hz_2To1";
                        else
                            m_strVideoStd = "?Format525_29_97Hz_2To1";
                    }
                    fileSource += m_strVideoStd;
                }

                string sExplodedFile = Path.GetFileName(fileName);
                // Only the last extension is removed, so "clip.final.mxf" gives "clip.final" and
                // the destination "localhost/explodedFile/V:/IMPORTS/clip.final".
                sExplodedFile = sExplodedFile.Substring(0, sExplodedFile.LastIndexOf('.'));                
                string destinationFile = string.Format("localhost/explodedFile/{0}/{1}", m_destBin, sExplodedFile);
                
                string sExplodedFileFull = ( m_destBin + "/" + sExplodedFile );
                string sExplodedFileUri = "edl/cmf//local/" + sExplodedFileFull;

                IMediaMgr mediaMgr = m_iMediaMgr;
                // With overwrite set, an existing asset is deleted before queuing. With increment
                // set, the transfer goes to the next free name. With neither set, the request
                // keeps the existing name.
                if (m_overWriteMovie == true)
                {
                    if (mediaMgr.AssetExists(sExplodedFileUri) == true)
                    {
                        mediaMgr.DeleteAsset(sExplodedFileUri);
                    }
                }
                else if (m_incrementMovieName == true)
                {
                    if (mediaMgr.AssetExists(sExplodedFileUri) == true)
                    {
                        string incUri = string.Empty;
                        string incName = string.Empty;

                        // The destination takes incName, which is empty if no free name was found
                        // within the search limit.
                        GenerateUniqueName(mediaMgr, sExplodedFileUri, "_", out incUri, out incName);
                        destinationFile = string.Format("localhost/explodedFile/{0}/{1}", m_destBin, incName);
                        LogMessage(EntryPtMsgType.eLogWarning, string.Format("HOTBIN Import: {0}/{1} already exists - changing name to: {2}.", m_destBin, sExplodedFile, incName));
                    }
                }

                int xferId = 0;
                try
                {
                    // A failure to queue is logged and returns false, so FindNewFiles moves the
                    // file to FailFiles.
                    m_iXfrQueue.AddXfrItemEx2(fileSource, destinationFile, "Import File",
                                              m_uc.Name, m_uc.ClearPassword, m_uc.ClearDomain,
                                              out xferId);
                }
                catch (Exception ex)
                {
	                string errMsg = string.Format("Failed to queue import file request: {0} to {1}. Ex: {2}",
                                                  fileSource, destinationFile, ex.Message);
                    LogMessage(EntryPtMsgType.eLogError, errMsg);
                    return false;
                }

                string infoMsg = string.Format("Import file request from {0} to {1} is queued",
                                               fileSource, destinationFile);
                LogMessage(EntryPtMsgType.eLogInfo, infoMsg);

                bool bTransferDone = false;
                int nIterationCount = 0;
                bool fTransferringStateLogged = false;
                while ((bTransferDone == false) && (m_stopImportMonitorFlag == false))
                {
                    // The sleep comes before the first status read, so every status check,
                    // including the first, happens at least 5 seconds after the previous step.
                    Thread.Sleep(5000);
                    object oVar;
                    try
                    {
                        m_iXfrQueue.GetXfrItemProperty(xferId, "state", out oVar);
                    }
                    catch (Exception)
                    {
                        // Counts only consecutive read failures, because a successful read resets
                        // it; ten failures in a row, about 50 seconds, give up.
                        nIterationCount++;
                        if (nIterationCount == 10)
                        {
                            LogMessage(EntryPtMsgType.eLogError,
                                       "QueueImportRequest() failure. Can't get xfr status. Tried 10 times and giving up");
                            return false;
                        }

                        LogMessage(EntryPtMsgType.eLogWarning,
                                   "QueueImportRequest(): can't get xfr status. will retry in 5 seconds");
                        continue;
                    }
                    nIterationCount = 0;

                    // States not listed here keep the loop polling.
                    switch ((TransferState)oVar)
                    {
                        case TransferState.PENDING_STATE:
                            LogMessage(EntryPtMsgType.eLogDebug, "QueueImportRequest(): xfr is pending.");
                            break;
                        
                        case TransferState.TRANSFERRING_STATE:
                            if (fTransferringStateLogged == false)
                            {
                                LogMessage(EntryPtMsgType.eLogDebug, "QueueImportRequest(): xfr is transferring.");
                                fTransferringStateLogged = true;
                            }
                            break;

                        case TransferState.DONE_STATE:
                            LogMessage(EntryPtMsgType.eLogDebug, "QueueImportRequest(): xfr is done.");
                            bTransferDone = true;
                            break;

                        case TransferState.ERROR_STATE:
                            {
                                // The error code is read only for the log message; failing to read
                                // it does not change the result.
                                object errCode = 0;
                                try
                                {
                                    m_iXfrQueue.GetXfrItemProperty(xferId, "errorcode", out errCode);
                                    LogMessage(EntryPtMsgType.eLogError,
                                               string.Format("QueueImportRequest(): xfr failed with error code {0}.",
                                               ((int)errCode).ToString()));
                                }
                                catch (Exception ex)
                                {
                                    LogMessage(EntryPtMsgType.eLogError,
                                               string.Format("QueueImportRequest(): xfr failed. And getting error code failed with exception. Ex: {0}.",
                                               ex.Message));
                                }
                                
                                bTransferDone = true;
                            }
                            break;

                        case TransferState.ABORTED_STATE:
                            LogMessage(EntryPtMsgType.eLogDebug, "QueueImportRequest(): xfr is aborted.");
                            bTransferDone = true;
                            break;
                    }

                    // Error and abort return false so that the caller moves the file to FailFiles;
                    // the done state leaves the loop and returns true.
                    if (((TransferState)oVar == TransferState.ERROR_STATE) ||
                        ((TransferState)oVar == TransferState.ABORTED_STATE))
                    {
                        return false;
                    }
                }
            }
            catch (Exception e)
            {
                string errMsg = string.Format("QueueImportRequest() for file {0} exception. Ex: {1}",
                                              fileName, e.Message);
                LogMessage(EntryPtMsgType.eLogError, errMsg);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Splits the URI at its last '/' and, while the asset exists, builds the next candidate
        /// from the current name until AssetExists returns false. With separator "_", "clip" goes
        /// to "clip_1", "clip_1" to "clip_2" and "clip_7" to "clip_8", while "my_clip", whose tail
        /// after '_' is not numeric, becomes "my_clip_1". Returns the last number used in the "_"
        /// style.
        /// </summary>
        private int GenerateUniqueName(IMediaMgr mediaMgr, string uri, string separator, out string newUri, out string newName)
        {
            int lastNumber = 0;

            newUri = string.Empty;
            newName = string.Empty;
            int uriX = uri.LastIndexOf('/');
            string uriPath = uri.Substring(0, uriX+1);
            string uriName = uri.Substring(uriX + 1, uri.Length - uriX - 1);
            // A name that is free is returned unchanged with number 0.
            if (mediaMgr.AssetExists(uri) == false)
            {
                newUri = uri;
                newName = uriName;
                return lastNumber;
            }

            int i;
            // After 100000 taken candidates the loop ends with newUri set to the last candidate
            // and newName still empty.
            int maximum = 100000;

            string sep = separator;
            string triCharString = string.Empty;

            for (i = 0; i < maximum; i++)
            {
                bool newStyle = false;
                string suffix = uriName;
                string extractedNumberString = "1";      //next number will be this + 1

                int pos = (uriName.LastIndexOfAny(sep.ToCharArray()));
                if (pos != -1)
                {
                    //new style:  number is delimited / seperated from the rest of the name string.
                    separator = char.ToString( uriName[pos] );
                    extractedNumberString = uriName.Substring(pos + 1);
                    newStyle = true;

                    // Any non-digit after the separator drops the numbered style and appends "_1"
                    // to the whole name.
                    for (int wi = 0; wi < extractedNumberString.Length; ++wi)
                    {
                        if (char.IsDigit(extractedNumberString, wi) == false)
                        {
                            extractedNumberString = "1";
                            lastNumber = 1;
                            newStyle = false;
                            break;
                        }

                    }
                    if (newStyle == true)
                    {
                        suffix = uriName.Substring(0, pos);
                        // The tail after a trailing separator, as in "clip_", is empty, so
                        // Convert.ToUInt32 throws; a tail too large for UInt32 also throws.
                        // QueueImportRequest catches either and returns false.
                        UInt32 lastNumberT = Convert.ToUInt32(extractedNumberString);
                        lastNumberT++;                  //we're going to write the 'next' available number.

                        extractedNumberString = String.Format("{0}", lastNumberT);
                        lastNumber = (int)lastNumberT;
                    }

                }
                else if (separator == "")
                {
                    // With an empty separator, trailing digits are found by scanning back from the
                    // end, and the next number is padded to three digits. For example "clip9"
                    // becomes "clip010" and then "clip011", and a name without digits such as
                    // "clip" becomes "clip1".
                    pos = uriName.Length;

                    for ( int wi = uriName.Length - 1; wi >= 0; wi-- )
                    {
                        if ( char.IsDigit(uriName, wi ) == false )
                        {
                            break;
                        }
                        pos--;
                    }

                    if ( pos < uriName.Length )
                    {
                        suffix = uriName.Substring( 0, pos );
                        extractedNumberString = uriName.Substring( pos );
                        UInt32 lastNumberT = Convert.ToUInt32(extractedNumberString) + 1;                  //we're going to write the 'next' available number.

                        extractedNumberString = String.Format("{0}", lastNumberT.ToString("000") );
                    }
                }

                // uriName is replaced by the candidate, so the next pass increments from it rather
                // than from the original name.
                uriName = String.Format("{0}{1}{2}", suffix, separator, extractedNumberString);
                newUri = String.Format("{0}{1}{2}{3}{4}", uriPath, suffix, separator, extractedNumberString, triCharString);

                bool fDone = (!mediaMgr.AssetExists(newUri));

                if (fDone)
                {
                    newName = uriName + triCharString;
                    break;
                }
            }

            return lastNumber;
        }
    }
}
