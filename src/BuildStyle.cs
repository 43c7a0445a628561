/*
 * Holds one building style's piece names and layout options, with defaults of wood pieces, steep
 * roofs, a banner and a pole height of one.
 */
using Jotunn.Managers;
using UnityEngine;

namespace LivingFactions
{
    internal class BuildStyle
    {
        /// <summary>
        /// Fields without an initializer get the language defaults: WallKind and FloorDrop start at
        /// zero, HipRoofs and Porch at false, and Ornament at null.
        /// </summary>
        public int WallKind;
        public string Id = "wood";
        public string Door = "wood_door";
        public string Floor = "wood_floor";
        public string Pole = "wood_pole_log";
        public string Roof26 = "wood_roof";
        public string Roof45 = "wood_roof_45";
        public string RoofTop26 = "wood_roof_top";
        public string RoofTop45 = "wood_roof_top_45";
        public float FloorDrop;
        public string Ornament;
        public string Banner = "piece_banner01";
        public float PoleY = 1f;
        public bool Steep = true;
        public bool HipRoofs;
        public bool Porch;
    }
}
