// Stand-in for the game's platform layer (Splatform), written from the mod's calls: the local user's id.
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_id;

        public PlatformUserID(string id)
        {
            m_id = id;
        }

        public override string ToString() => m_id ?? "";
    }

    public class LocalUser
    {
        public PlatformUserID PlatformUserID = new PlatformUserID("Local_1");
    }

    public class DistributionPlatform
    {
        public LocalUser LocalUser = new LocalUser();
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform = new DistributionPlatform();
    }
}
