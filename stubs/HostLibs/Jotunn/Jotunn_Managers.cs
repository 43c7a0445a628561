// Stand-in skeleton for Jotunn.Managers.
using UnityEngine;
namespace Jotunn.Managers
{
    public class CommandManager { }
    public class GUIManager { }
    public class ItemManager { }
    public class NetworkManager { }
    public class PrefabManager { }
}
