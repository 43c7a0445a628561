/*
 * Look parses console arguments into one of ten fixed slot entries, which it stores with a
 * bearing, elevation and zoom in static fields. Place reads that state on each call and sets the
 * game camera on a sphere around the slot's models, turned with the player's yaw. Place does
 * nothing until Look has set a slot, and Off or "look off" clears it again. Models reads
 * VisEquipment members by field name through reflection; ModelBounds and Frame turn them into a
 * centre and radius, and Describe reuses them for model sizes. Face, Sheathe and Unequip act on
 * the local player at once and report the result as text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace LivingFactions
{
    // A console-driven camera that frames one equipment slot of the local player from a chosen
    // bearing and elevation. It follows the player as the player moves. Alongside it are small
    // helpers to face the player, sheathe or draw hand items, take gear off and describe what is worn.
    internal static class GearView
    {
        /// <summary>
        /// One view entry. Fields names the VisEquipment members holding the models, Joint picks a
        /// fallback transform, and Height and Radius frame the view when no model is found. Labels
        /// pairs by index with Bearings, so both arrays must stay the same length.
        /// </summary>
        private sealed class Slot
        {
            public string Name;
            public string[] Fields;
            public Func<VisEquipment, Transform> Joint;
            public float Height;
            public float Radius;
            public float Elevation;
            public string[] Labels;
            public float[] Bearings;
        }

        /// <summary>
        /// Splits the label string on single spaces, so "side front rear" becomes three labels, one
        /// for each of the three bearings that follow it.
        /// </summary>
        private static Slot S(string name, string[] fields, Func<VisEquipment, Transform> joint,
            float height, float radius, float elevation, string labels, params float[] bearings) =>
            new Slot { Name = name, Fields = fields, Joint = joint, Height = height, Radius = radius, Elevation = elevation, Labels = labels.Split(' '), Bearings = bearings };

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Shared empty field list: a slot with no model fields always gets the fallback frame and
        /// is never reported as empty in Look.
        /// </summary>
        private static readonly string[] None = new string[0];

        /// <summary>
        /// Bearings are degrees around the player, 0 in front and 90 on the player's right, because
        /// Place applies them as an Euler yaw in the player's frame. The first bearing is each
        /// slot's default view. "bow" and "shield" read the same left-hand instance.
        /// </summary>
        private static readonly Slot[] Slots = {
            S("hand",   new[] { "m_rightItemInstance" }, v => v.m_rightHand,  1.00f, 0.55f, 5f,  "side front rear", 90f, 35f, 150f),
            S("bow",    new[] { "m_leftItemInstance" },  v => v.m_leftHand,   1.00f, 0.70f, 5f,  "side front rear", -90f, -35f, -150f),
            S("shield", new[] { "m_leftItemInstance" },  v => v.m_leftHand,   1.00f, 0.55f, 5f,  "face front side", -60f, 0f, -110f),
            S("helmet", new[] { "m_helmetItemInstance" },v => v.m_helmet,     1.65f, 0.30f, 5f,  "front side rear", 30f, 90f, 180f),
            S("chest",  None, null,                       1.25f, 0.50f, 5f,  "front side rear", 20f, 90f, 180f),
            S("legs",   None, null,                       0.50f, 0.60f, 5f,  "front side rear", 20f, 90f, 180f),
            S("cape",   None, null,                       1.00f, 0.85f, 10f, "rear side front", 180f, 115f, 20f),
            S("belt",   None, null,                       0.95f, 0.40f, 5f,  "front side rear", 0f, 90f, 180f),
            S("back",   new[] { "m_rightBackItemInstance", "m_leftBackItemInstance" }, null,
                                                          1.20f, 0.70f, 10f, "rear side left", 180f, 120f, -120f),
            S("full",   None, null,                       0.95f, 1.15f, 8f,  "front side rear", 30f, 90f, 180f)
        };

        /// <summary>
        /// Matched case-insensitively, and every value is a slot name, so one lookup resolves it.
        /// As a slot, "left" means the bow view; as an angle in Look it can mean -90 instead.
        /// </summary>
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) {
            {"weapon","hand"},{"axe","hand"},{"sword","hand"},{"mace","hand"},{"club","hand"},{"knife","hand"},{"spear","hand"},{"atgeir","hand"},{"tool","hand"},{"pickaxe","hand"},{"torch","hand"},{"right","hand"},
            {"offhand","bow"},{"left","bow"},
            {"head","helmet"},{"helm","helmet"},
            {"armor","chest"},{"armour","chest"},{"pants","legs"},
            {"shoulder","cape"},{"cloak","cape"},
            {"utility","belt"},
            {"sheathed","back"},{"body","full"}
        };

        /// <summary>
        /// Degrees stored by Look and read by Place and Describe.
        /// </summary>
        private static float _bearing, _elevation;
        /// <summary>
        /// Multiplier on the camera distance in Place; Look resets it to 1 unless a zoom argument
        /// is given.
        /// </summary>
        private static float _zoom = 1f;
        /// <summary>
        /// The active view; null means the gear camera is off.
        /// </summary>
        private static Slot _slot;
        /// <summary>
        /// Read by Look for "auto"; while it is null, SlotFor turns "auto" into the full-body view.
        /// </summary>
        public static ItemDrop.ItemData LastItem;

        public static bool Active => _slot != null;
        public static void Off() => _slot = null;

        /// <summary>
        /// Resolves an alias first, then matches slot names ignoring case; an unknown name gives
        /// null.
        /// </summary>
        private static Slot Find(string name)
        {
            if (Aliases.TryGetValue(name, out var resolved))
            {
                name = resolved;
            }
            return Slots.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        // The slot an item calls for.
        public static string SlotFor(ItemDrop.ItemData item)
        {
            // With no item the whole body is framed.
            if (item == null)
            {
                return "full";
            }
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return "shield";
                case ItemDrop.ItemData.ItemType.Bow:
                // Left-hand two-handers use the bow entry, which reads the left hand's item
                // instance.
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "bow";
                case ItemDrop.ItemData.ItemType.Helmet: return "helmet";
                case ItemDrop.ItemData.ItemType.Chest: return "chest";
                case ItemDrop.ItemData.ItemType.Legs: return "legs";
                case ItemDrop.ItemData.ItemType.Shoulder: return "cape";
                case ItemDrop.ItemData.ItemType.Utility: return "belt";
                // Trinkets have no slot entry of their own. Any type not listed here, such as a
                // one-handed weapon, falls to "hand".
                case ItemDrop.ItemData.ItemType.Trinket: return "full";
                default: return "hand";
            }
        }

        // Whether an item is carried in the hands rather than worn. Like SlotFor, this decides
        // only how it is looked at.
        public static bool IsHandItem(ItemDrop.ItemData item)
        {
            // SlotFor maps null to "full", so a null item counts as not carried.
            switch (SlotFor(item))
            {
                case "hand":
                case "bow":
                case "shield":
                    return true;
            }
            return false;
        }

        // The names a slot answers to, in the order it suits to be shown in, or none for an
        // unknown slot.
        public static string[] Angles(string slot)
        {
            // Aliases work here too, so "head" gives the helmet's labels.
            Slot s = Find(slot);
            return s == null ? new string[0] : s.Labels;
        }

        /// <summary>
        /// Expects a[1] as the slot, "auto" or "off", then optional angle, elevation and zoom. No
        /// static field changes until every argument has parsed, so a bad argument leaves the
        /// previous view running.
        /// </summary>
        public static string Look(string[] a)
        {
            if (a.Length < 2 || a[1] == "off")
            {
                Off();
                return "gear camera off";
            }
            // "auto" follows the item in LastItem.
            Slot s = Find(a[1] == "auto" ? SlotFor(LastItem) : a[1]);
            if (s == null)
            {
                // The reply lists every slot name and every alias key.
                return "no such view; use one of: auto " + string.Join(" ", Slots.Select(x => x.Name)) + " (or " + string.Join(" ", Aliases.Keys) + ")";
            }
            float bearing = s.Bearings[0];
            if (a.Length > 2)
            {
                // Slot labels are tried first, so a slot's own word wins over the generic ones.
                // For "cape", "front" gives 20 rather than 0, and for "back", "left" gives -120
                // rather than -90. Only this label match ignores case; the words below must be
                // lower case.
                int i = Array.FindIndex(s.Labels, l => l.Equals(a[2], StringComparison.OrdinalIgnoreCase));
                if (i >= 0) bearing = s.Bearings[i];
                else if (a[2] == "front") bearing = 0f;
                else if (a[2] == "rear" || a[2] == "behind") bearing = 180f;
                else if (a[2] == "right") bearing = 90f;
                else if (a[2] == "left") bearing = -90f;
                else if (a[2] == "top") bearing = s.Bearings[0];
                else if (!float.TryParse(a[2], NumberStyles.Float, Inv, out bearing)) return "angle is a number of degrees or one of: " + string.Join(" ", s.Labels) + " front rear left right top";
            }
            // "top" keeps the default bearing and lifts the camera to 70 degrees.
            float elevation = (a.Length > 2 && a[2] == "top") ? 70f : s.Elevation;
            float zoom = 1f;
            // An explicit elevation replaces the one "top" would give.
            if (a.Length > 3 && !float.TryParse(a[3], NumberStyles.Float | NumberStyles.AllowThousands, Inv, out elevation)) return "elevation is a number of degrees";
            if (a.Length > 4 && !float.TryParse(a[4], NumberStyles.Float | NumberStyles.AllowThousands, Inv, out zoom)) return "zoom is a number";
            _elevation = elevation;
            // A fifth argument of 2 doubles the distance, and 10 is clamped to 6.
            _zoom = a.Length > 4 ? Mathf.Clamp(zoom, 0.3f, 6f) : 1f;
            _bearing = bearing;
            // Assigning the slot last is what switches the camera on.
            _slot = s;
            // The note appears only for slots that have model fields and show no model.
            return "looking at " + s.Name + " bearing " + bearing.ToString("0", Inv) + " elevation " + _elevation.ToString("0", Inv)
                + (Player.m_localPlayer != null && Models(Player.m_localPlayer, s).Count == 0 && s.Fields.Length > 0 ? " (nothing there yet)" : "");
        }

        /// <summary>
        /// "lit" turns the player so that the camera, after Place adds the view bearing, lies the
        /// offset angle (65 by default) around from the sun. Angles go through float.Parse, so a
        /// non-numeric value throws rather than returning the usage text.
        /// </summary>
        public static string Face(string[] a)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            float y;
            if (a.Length > 1 && a[1] == "lit")
            {
                if (EnvMan.instance == null)
                {
                    return "no world";
                }
                Vector3 toSun = -EnvMan.instance.GetSunDirection();
                // Atan2(x, z) gives yaw with 0 along +z and 90 along +x, matching Unity's Euler
                // yaw. For example, sun yaw 90 with view bearing 90 and the default 65 gives y 65,
                // and the camera yaw y + bearing comes to 155.
                y = Mathf.Atan2(toSun.x, toSun.z) * Mathf.Rad2Deg - (Active ? _bearing : 0f) + (a.Length > 2 ? float.Parse(a[2], Inv) : 65f);
            }
            else if (a.Length > 1)
            {
                y = float.Parse(a[1], Inv);
            }
            else
            {
                return "usage: lf face lit | <degrees>";
            }
            Quaternion facing = Quaternion.Euler(0f, y, 0f);
            // The yaw is written to the transform, the Rigidbody and the look direction alike, so
            // all three agree.
            player.transform.rotation = facing;
            Rigidbody body = player.GetComponent<Rigidbody>();
            if (body != null) body.rotation = facing;
            player.SetLookDir(facing * Vector3.forward, 0f);
            // The report wraps into 0..360, so -30 shows as 330.
            return "facing " + Mathf.Repeat(y, 360f).ToString("0", Inv);
        }

        /// <summary>
        /// Each named field may hold one GameObject or a list of them. Nulls are dropped, and no
        /// VisEquipment gives an empty list.
        /// </summary>
        private static List<GameObject> Models(Player player, Slot slot)
        {
            var models = new List<GameObject>();
            VisEquipment eq = player.GetComponent<VisEquipment>();
            if (eq == null)
            {
                return models;
            }
            foreach (string name in slot.Fields)
            {
                object value = AccessTools.Field(typeof(VisEquipment), name).GetValue(eq);
                // Unity's overloaded != also drops destroyed objects whose reference is not null.
                if (value is GameObject go && go != null)
                {
                    models.Add(go);
                }
                if (value is List<GameObject> list)
                {
                    models.AddRange(list.Where(g => g != null));
                }
            }
            return models;
        }

        // Bounds of every renderer under the models, including any child away from the root; the
        // particle systems and trails are left out so a burning torch is measured by its wood.
        private static bool ModelBounds(List<GameObject> models, out Bounds bounds)
        {
            bounds = default;
            bool any = false;
            foreach (GameObject model in models)
            {
                foreach (Renderer r in model.GetComponentsInChildren<Renderer>())
                {
                    // Disabled renderers are skipped as well.
                    if (!r.enabled || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                    {
                        continue;
                    }
                    // The first renderer seeds the bounds, because encapsulating into the default
                    // zero box would pull the world origin in.
                    if (any) bounds.Encapsulate(r.bounds);
                    else bounds = r.bounds;
                    any = true;
                }
            }
            return any;
        }

        // The centre of a slot's models and a radius that takes in all of them, falling back to
        // a fixed offset in front of the player where nothing visual is worn there.
        private static void Frame(Player player, Slot slot, out Vector3 centre, out float radius)
        {
            if (ModelBounds(Models(player, slot), out Bounds bounds))
            {
                centre = bounds.center;
                // Extents magnitude is half the box diagonal. A 0.2×1.0×0.2 box gives about 0.52,
                // kept within 0.2..2.2.
                radius = Mathf.Clamp(bounds.extents.magnitude, 0.2f, 2.2f);
                return;
            }
            VisEquipment eq = player.GetComponent<VisEquipment>();
            Transform joint = slot.Joint != null && eq != null ? slot.Joint(eq) : null;
            // An empty hand slot centres on the hand bone; slots with no joint use a point Height
            // above the player's feet.
            centre = joint != null ? joint.position : player.transform.position + Vector3.up * slot.Height;
            radius = slot.Radius;
        }

        /// <summary>
        /// Returns false and leaves the camera alone when no view is set or there is no player.
        /// </summary>
        public static bool Place(GameCamera cam)
        {
            Player player = Player.m_localPlayer;
            if (_slot == null || player == null)
            {
                return false;
            }
            Frame(player, _slot, out Vector3 centre, out float radius);
            const float fov = 40f * Mathf.Deg2Rad;
            // Fits the framing sphere inside the 40° field of view with 10% margin. Radius 0.55
            // gives 0.55 / sin 20° × 1.1 ≈ 1.77 m. The 0.6 m floor applies before zoom, so zoom
            // 0.3 can bring the camera as close as 0.18 m.
            float dist = Mathf.Max(0.6f, radius / Mathf.Sin(fov * 0.5f) * 1.1f) * _zoom;
            // Elevation is negated because a positive Euler X tilts downward. The offset is built
            // in the player's frame and then turned by the player's yaw, so the camera keeps its
            // bearing as the player turns.
            Vector3 offset = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f) * (Quaternion.Euler(-_elevation, _bearing, 0f) * Vector3.forward);
            Vector3 pos = centre + offset * dist;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground))
            {
                // Keeps the camera at least 0.15 m above the ground beneath it.
                pos.y = Mathf.Max(pos.y, ground + 0.15f);
            }
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(centre - pos);
            Camera c = cam.GetComponent<Camera>();
            if (c != null)
            {
                // Matches the 40° used for the distance, and the sky camera is set to the same
                // value.
                c.fieldOfView = 40f;
            }
            if (cam.m_skyCamera != null)
            {
                cam.m_skyCamera.fieldOfView = 40f;
            }
            return true;
        }

        /// <summary>
        /// Putting away reports from HideHandItems' result. Drawing calls Humanoid's ShowHandItems
        /// by name through reflection and reports "drawn" whatever happened.
        /// </summary>
        public static string Sheathe(bool away)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            if (away)
            {
                return player.HideHandItems(false, false) ? "put away" : "nothing in the hands";
            }
            AccessTools.Method(typeof(Humanoid), "ShowHandItems").Invoke(player, new object[] { false, false });
            return "drawn";
        }

        public static string Unequip(string[] a)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            if (a.Length < 2 || a[1] == "all")
            {
                player.UnequipAllItems();
                return "everything taken off";
            }
            // Matches the drop prefab's name exactly, case included, among equipped items only,
            // and takes the first match.
            ItemDrop.ItemData item = player.GetInventory().GetAllItems().FirstOrDefault(i =>
                i.m_dropPrefab != null && i.m_dropPrefab.name == a[1] && player.IsItemEquiped(i));
            if (item == null)
            {
                return a[1] + " is not worn";
            }
            player.UnequipItem(item, false);
            return "took off " + a[1];
        }

        // What is worn where: the inventory names them, and for the slots with a view the size
        // of the model standing there is said as well.
        public static string Describe()
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "no player";
            }
            Traverse v = Traverse.Create(player);
            var sb = new StringBuilder();
            // Columns are label, Player field and the view slot used to measure the model; an
            // empty third column means no measurement. Both hidden entries measure with "back",
            // which gathers both back items, so each shows their combined size.
            string[,] slots = {
                { "right", "m_rightItem", "hand" }, { "left", "m_leftItem", "bow" }, { "helmet", "m_helmetItem", "helmet" },
                { "chest", "m_chestItem", "" }, { "legs", "m_legItem", "" }, { "shoulder", "m_shoulderItem", "" },
                { "utility", "m_utilityItem", "" }, { "trinket", "m_trinketItem", "" }, { "hidden right", "m_hiddenRightItem", "back" },
                { "hidden left", "m_hiddenLeftItem", "back" }
            };
            for (int i = 0; i < slots.GetLength(0); i++)
            {
                ItemDrop.ItemData item = v.Field(slots[i, 1]).GetValue<ItemDrop.ItemData>();
                if (item == null)
                {
                    continue;
                }
                // Falls back to the shared name when the item has no drop prefab.
                sb.Append(slots[i, 0] + ": " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name) + " (" + item.m_shared.m_itemType + ")");
                Slot s = slots[i, 2].Length > 0 ? Find(slots[i, 2]) : null;
                if (s != null && ModelBounds(Models(player, s), out Bounds b))
                {
                    Vector3 ext = b.size;
                    // Reports the largest box side, so 0.3×1.4×0.2 shows "1.40 m".
                    sb.Append(" model " + Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)).ToString("0.00", Inv) + " m");
                }
                sb.AppendLine();
            }
            if (sb.Length == 0)
            {
                sb.AppendLine("nothing worn");
            }
            // The view line is always added, even after "nothing worn".
            sb.Append("view " + (_slot != null ? _slot.Name + " bearing " + _bearing.ToString("0", Inv) : "off"));
            return sb.ToString();
        }
    }
}
