// Stand-in skeleton for Jotunn.Extensions.
using UnityEngine;
namespace Jotunn.Extensions
{
    public static class GameObjectExtensions { }
}
