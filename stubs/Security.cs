// Stand-in for the host's user credentials: holds what it is given.
namespace GrassValley.Mseries.Security
{
    public class UserCredentials2
    {
        public UserCredentials2(string name, string password, string domain, bool flag)
        {
            Name = name;
            ClearPassword = password;
            ClearDomain = domain;
        }

        public string Name { get; private set; }
        public string ClearPassword { get; private set; }
        public string ClearDomain { get; private set; }
    }
}
