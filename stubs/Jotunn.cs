// Stand-in for the Jotunn mod library, which no registry serves: it holds what the plug-in
// declares. Jotunn's version check and admin-only setting sync run on a game server and are not
// rebuilt here.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        EveryoneMustHaveMod
    }

    public enum VersionStrictness
    {
        Minor
    }

    [System.AttributeUsage(System.AttributeTargets.Class)]
    public class NetworkCompatibility : System.Attribute
    {
        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
        }
    }
}

public class ConfigurationManagerAttributes
{
    public bool IsAdminOnly;
}
