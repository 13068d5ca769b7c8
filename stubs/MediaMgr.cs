// Stand-in for the host's media manager: a bin is the folder <location>/<bin> in the store
// folder, and an asset is a file in its bin.
using System.IO;

namespace GrassValley.Mseries.MediaMgr
{
    public interface IMediaMgr
    {
        bool BinExists(string binUri);
        void CreateBin(string location, string bin);
        bool AssetExists(string assetUri);
        void DeleteAsset(string assetUri);
    }

    public class LocalMediaMgr : IMediaMgr
    {
        private string m_storeFolder;

        public LocalMediaMgr(string storeFolder)
        {
            m_storeFolder = storeFolder;
        }

        public bool BinExists(string binUri)
        {
            return Directory.Exists(PathOf(binUri));
        }

        public void CreateBin(string location, string bin)
        {
            Directory.CreateDirectory(Path.Combine(m_storeFolder, location, bin));
        }

        public bool AssetExists(string assetUri)
        {
            return File.Exists(PathOf(assetUri));
        }

        public void DeleteAsset(string assetUri)
        {
            File.Delete(PathOf(assetUri));
        }

        // "edl/cmf//<host>/V:/IMPORTS/clip" names "V:/IMPORTS/clip" in the store; every host is
        // this machine.
        private string PathOf(string uri)
        {
            string hostAndPath = uri.Substring("edl/cmf//".Length);
            return Path.Combine(m_storeFolder, hostAndPath.Substring(hostAndPath.IndexOf('/') + 1));
        }
    }
}
