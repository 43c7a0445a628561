// Stand-in skeleton for Jotunn.Entities.
using UnityEngine;
namespace Jotunn.Entities
{
    public class ConsoleCommand { }
    public class CustomItem { }
    public class CustomPrefab { }
    public class CustomRPC { }
}
