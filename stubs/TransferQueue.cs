// Stand-in for the host's transfer queue: each transfer copies its source file into the media
// store folder as an asset, on a thread of its own. States and error codes are handed out as
// boxed ints; the states carry the numbers of HotBinServiceObj's TransferState.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace GrassValley.Mseries.TransferQueue
{
    public interface IXfrQueue
    {
    }

    public interface IXfrQueue2 : IXfrQueue
    {
        void AddXfrItemEx2(string source, string destination, string name,
                           string user, string password, string domain, out int xferId);
        void GetXfrItemProperty(int xferId, string property, out object value);
    }

    public class LocalXfrQueue : IXfrQueue2
    {
        private const int PendingState = 0;
        private const int TransferringState = 1;
        private const int DoneState = 2;
        private const int ErrorState = 3;

        // The Windows codes for "file not found" and "file exists".
        private const int ErrorSourceUnreadable = 2;
        private const int ErrorAssetExists = 80;

        private class XfrItem
        {
            public volatile int State = PendingState;
            public volatile int ErrorCode = 0;
        }

        private string m_storeFolder;
        private Dictionary<int, XfrItem> m_items = new Dictionary<int, XfrItem>();
        private int m_lastId = 0;

        public LocalXfrQueue(string storeFolder)
        {
            m_storeFolder = storeFolder;
        }

        // The source is "localhost/<type>/<path>", where a "?<standard>" tail is the video
        // standard; the destination is "localhost/explodedFile/<location>/<bin>/<asset>".
        public void AddXfrItemEx2(string source, string destination, string name,
                                  string user, string password, string domain, out int xferId)
        {
            string sourcePath = PathPart(source);
            int standardPos = sourcePath.LastIndexOf('?');
            if (standardPos >= 0)
            {
                sourcePath = sourcePath.Substring(0, standardPos);
            }
            string assetPath = Path.Combine(m_storeFolder, PathPart(destination));

            XfrItem item = new XfrItem();
            lock (m_items)
            {
                xferId = ++m_lastId;
                m_items.Add(xferId, item);
            }

            Thread transfer = new Thread(() => Transfer(item, sourcePath, assetPath));
            transfer.IsBackground = true;
            transfer.Start();
        }

        public void GetXfrItemProperty(int xferId, string property, out object value)
        {
            XfrItem item;
            lock (m_items)
            {
                item = m_items[xferId];
            }

            if (property == "state")
            {
                value = item.State;
            }
            else if (property == "errorcode")
            {
                value = item.ErrorCode;
            }
            else
            {
                throw new ArgumentException("Unknown transfer property " + property);
            }
        }

        private static void Transfer(XfrItem item, string sourcePath, string assetPath)
        {
            item.State = TransferringState;
            if (File.Exists(assetPath))
            {
                item.ErrorCode = ErrorAssetExists;
                item.State = ErrorState;
                return;
            }

            try
            {
                File.Copy(sourcePath, assetPath);
                item.State = DoneState;
            }
            catch (Exception)
            {
                item.ErrorCode = ErrorSourceUnreadable;
                item.State = ErrorState;
            }
        }

        // The text after the second '/'.
        private static string PathPart(string xfrItemPath)
        {
            return xfrItemPath.Substring(xfrItemPath.IndexOf('/', xfrItemPath.IndexOf('/') + 1) + 1);
        }
    }
}
