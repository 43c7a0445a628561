/*
 * A plain value type with no behaviour; because it is a struct, assigning or passing a spec copies
 * all five fields, so changing a copy leaves the original unchanged.
 */
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// One declarative building piece:
    ///   - yard:false -> free-standing; Pos is an absolute offset from the hearth
    ///   - yard:true  -> attached; Yaw is relative to the hearth's base orientation,
    ///     Pos = local offset along that yaw, Reach = required proximity to an
    ///     existing piece (so an enclosure can never pop detached)
    /// </summary>
    internal struct PieceSpec
    {
        public string Prefab;
        public Vector3 Pos;
        public float Yaw;
        public bool Yard;
        public float Reach;
    }
}
