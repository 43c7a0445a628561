// Stand-in skeleton for Jotunn.Utils.
using UnityEngine;
namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public class NetworkCompatibility : System.Attribute { }
    public enum VersionStrictness { Minor }
}
