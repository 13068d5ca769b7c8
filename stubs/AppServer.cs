// Stand-in for the host's app server: hands out the log, media manager and configuration
// manager of a media store that is a folder on this machine.
using System.IO;

using GrassValley.Mseries.AppServerLog;
using GrassValley.Mseries.ConfigMgr;
using GrassValley.Mseries.MediaMgr;

namespace GrassValley.Mseries.AppServer
{
    public interface IAppServer
    {
        IAppServerLog CreateLog(string clientName);
        IMediaMgr CreateMediaMgr(string clientName);
        IConfigMgr CreateConfigMgr(string clientName);
    }

    public class LocalAppServer : IAppServer
    {
        private string m_storeFolder;

        public LocalAppServer(string storeFolder)
        {
            m_storeFolder = storeFolder;
        }

        public IAppServerLog CreateLog(string clientName)
        {
            return new ConsoleAppServerLog(clientName);
        }

        public IMediaMgr CreateMediaMgr(string clientName)
        {
            return new LocalMediaMgr(m_storeFolder);
        }

        // The server's configuration XML is the file ConfigMgr.xml in the store folder.
        public IConfigMgr CreateConfigMgr(string clientName)
        {
            return new LocalConfigMgr(Path.Combine(m_storeFolder, "ConfigMgr.xml"));
        }
    }
}
