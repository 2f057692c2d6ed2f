// Stand-in for the sign-in and host context of the online tree service: the signed-in user is
// Settings.Default.OnlineUser (none = logged out); the machine is this computer; the open project
// is a plain object the host may replace.
using System;
using FTM.Shared;

namespace WebServiceProxies
{
    public static class FTMSecurity
    {
        public static bool IsLoggedIn
        {
            get { return !string.IsNullOrEmpty(Settings.Default.OnlineUser); }
        }

        public static Credentials GetCredentials()
        {
            return new Credentials { AuthToken = new AuthToken { UserId = IsLoggedIn ? Settings.Default.OnlineUser : null } };
        }
    }

    public class Credentials
    {
        public AuthToken AuthToken { get; set; }
    }

    public class AuthToken
    {
        public string UserId { get; set; }
    }
}

// The host context lives where its caller (SyncManager.ServiceAndTimers.cs) looks for it.
namespace FTM.Shared
{
    public class MyContext
    {
        public static MyContext Current { get; } = new MyContext();

        public string MachineName
        {
            get { return Environment.MachineName; }
        }
    }

    public class MyProject
    {
        public static MyProject Current { get; set; } = new MyProject();

        public string ExternalId { get; set; }
    }
}
