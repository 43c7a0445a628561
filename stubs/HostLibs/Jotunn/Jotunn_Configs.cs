// Stand-in skeleton for Jotunn.Configs.
using UnityEngine;
namespace Jotunn.Configs
{
    public class ItemConfig { }
}
