// Stand-in for the host's server utility. Its values are read from the registry key
// HKEY_LOCAL_MACHINE\Software\Grass Valley Group\ServerUtil (under Mono, in the folder that
// MONO_REGISTRY_PATH names): FileSystemPath, CifsPath, DelegateDomain, DelegateUser and
// DelegatePassword, each empty when unset. A CifsPath and a FileSystemPath make the storage
// CIFS attached.
using Microsoft.Win32;

namespace GrassValley.Utility.ServerUtil
{
    public static class ServerUtil
    {
        private const string ServerUtilKey = @"HKEY_LOCAL_MACHINE\Software\Grass Valley Group\ServerUtil";

        public static void GetFileSystemPath(out string fileSystemPath, out string cifsPath)
        {
            fileSystemPath = GetSetting("FileSystemPath");
            cifsPath = GetSetting("CifsPath");
        }

        public static void GetDelegateUserInfo(out string domain, out string user, out string password)
        {
            domain = GetSetting("DelegateDomain");
            user = GetSetting("DelegateUser");
            password = GetSetting("DelegatePassword");
        }

        private static string GetSetting(string name)
        {
            return (string)Registry.GetValue(ServerUtilKey, name, "") ?? "";
        }
    }
}
