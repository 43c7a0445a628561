// Stand-in skeleton for TMPro.
using UnityEngine;
namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour { }
}
