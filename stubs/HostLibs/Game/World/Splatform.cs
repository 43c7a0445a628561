// Stand-in skeleton for Splatform.
using UnityEngine;
namespace Splatform
{
    public class PlatformManager { }
}
