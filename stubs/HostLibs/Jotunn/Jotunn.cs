// Stand-in skeleton for Jotunn.
using UnityEngine;
namespace Jotunn
{
    public class Main { }
}
