// Stand-in for Jotunn.Extensions: the mod imports the namespace and uses nothing from it.
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions { }
}
