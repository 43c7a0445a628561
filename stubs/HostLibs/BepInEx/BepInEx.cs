// Stand-in skeleton for BepInEx.
using UnityEngine;
namespace BepInEx
{
    public class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    public class BepInDependency : System.Attribute { }
    public class BepInPlugin : System.Attribute { }
}
