// Stand-in for Jotunn's Main, written from the mod's calls: the GUID a plug-in names as its dependency.
namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "jotunn";
    }
}
