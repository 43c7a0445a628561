// Stand-in for Jotunn.Configs: the mod imports the namespace and uses nothing from it.
namespace Jotunn.Configs
{
    public class ItemConfig { }
}
