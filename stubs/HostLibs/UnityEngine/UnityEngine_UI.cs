// Stand-in skeleton for UnityEngine.UI.
using UnityEngine;
namespace UnityEngine.UI
{
    public class Text : MonoBehaviour { }
}
