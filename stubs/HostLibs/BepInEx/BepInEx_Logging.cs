// Stand-in skeleton for BepInEx.Logging.
using UnityEngine;
namespace BepInEx.Logging
{
    public class ManualLogSource { }
}
