// Stand-in for the host's configuration manager: the server's configuration XML is read from a
// file, so its referenceStandard is set by editing that file.
using System.IO;

namespace GrassValley.Mseries.ConfigMgr
{
    public interface IConfigMgr
    {
        void GetConfigXml(out string configXml);
    }

    public class LocalConfigMgr : IConfigMgr
    {
        private string m_configFile;

        public LocalConfigMgr(string configFile)
        {
            m_configFile = configFile;
        }

        public void GetConfigXml(out string configXml)
        {
            configXml = File.ReadAllText(m_configFile);
        }
    }
}
