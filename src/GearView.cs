/*
 * Steers a test camera that orbits one piece of the local player's gear, and provides command
 * helpers that turn the player, stow or draw hand items, take pieces off and list what is worn.
 * Look turns the words of a command into a slot, a bearing, an elevation and a zoom, and keeps
 * them in static fields. Place runs on every camera update, reads those fields back, measures the
 * piece's rendered models (found by reflection on VisEquipment fields) and positions the camera. A
 * null _slot means off, and Place then returns false so the game's own placement stands. SlotFor
 * maps an item's type to a view name, which "auto" follows through LastItem.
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
    /// <summary>
    /// A test camera for looking at the player's own gear: the orbit is centred on the weapon or piece
    /// being viewed, along a bearing held relative to the player's facing, at a set elevation and zoom.
    /// Helpers here also turn the player, put hand items away or draw them, and take pieces off.
    /// Off, it leaves the camera where the game put it.
    /// </summary>
    internal static class GearView
    {
        /// <summary>
        /// Invariant culture, so "1.5" parses and prints the same on any machine locale.
        /// </summary>
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Shared empty field list for views whose models are not looked up in VisEquipment; Models
        /// then finds nothing, and Frame falls back to the joint or the fixed height.
        /// </summary>
        private static readonly string[] None = new string[0];

        /// <summary>
        /// One view's fixed settings. Labels and Bearings run in parallel: Labels[i] names
        /// Bearings[i], and index 0 is the default when no angle is given.
        /// </summary>
        private class Slot
        {
            public string Name;            // cape, legs, chest, back
            public string[] Fields;        // the VisEquipment instance fields that hold its models
            public Func<VisEquipment, Transform> Joint;  // a transform near it, for what is not on the body
            public float Height;           // centre above the feet when there is no model and no joint
            public float Radius;           // canvas size when there is no model either
            public float Elevation;        // degrees above horizontal, the default
            public string[] Labels;        // what the bearings are called, in order
            public float[] Bearings;       // degrees around the target, default first
        }

        /// <summary>
        /// The views Find searches, with unique names. Negative bearings are on the player's left,
        /// so the bow mirrors the hand. For "hand", "side" gives 90, "front" 35 and "rear" 150.
        /// </summary>
        private static readonly Slot[] Slots = {
            // The right hand is the weapon you swing, so it is the default when something is drawn.
            S("hand",   new[] { "m_rightItemInstance" }, v => v.m_rightHand, 1.00f, 0.55f, 5f,
              "side front rear", 90f, 35f, 150f),
            S("bow",    new[] { "m_leftItemInstance" }, v => v.m_leftHand, 1.00f, 0.70f, 5f,
              "side front rear", -90f, -35f, -150f),
            S("shield", new[] { "m_leftItemInstance" }, v => v.m_leftHand, 1.00f, 0.55f, 5f,
              "face front side", -60f, 0f, -110f),
            S("helmet", new[] { "m_helmetItemInstance" }, v => v.m_helmet, 1.65f, 0.30f, 5f,
              "front side rear", 30f, 90f, 180f),
            S("chest",  None, null, 1.25f, 0.50f, 5f, "front side rear", 20f, 90f, 180f),
            S("legs",   None, null, 0.50f, 0.60f, 5f, "front side rear", 20f, 90f, 180f),
            S("cape",   None, null, 1.00f, 0.85f, 10f, "rear side front", 180f, 115f, 20f),
            S("belt",   None, null, 0.95f, 0.40f, 5f, "front side rear", 0f, 90f, 180f),
            S("back",   new[] { "m_rightBackItemInstance", "m_leftBackItemInstance" }, null,
              1.2f, 0.7f, 10f, "rear side left", 180f, 120f, -120f),
            // The whole body, for what has no slot of its own.
            S("full",   None, null, 0.95f, 1.15f, 8f, "front side rear", 30f, 90f, 180f)
        };

        // What a player will call a slot rather than what it is called in the mod's code.
        private static readonly Dictionary<string, string> Aliases =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "weapon", "hand" }, { "axe", "hand" }, { "sword", "hand" }, { "mace", "hand" },
                { "club", "hand" }, { "knife", "hand" }, { "spear", "hand" }, { "atgeir", "hand" },
                { "tool", "hand" }, { "pickaxe", "hand" }, { "torch", "hand" }, { "right", "hand" },
                { "offhand", "bow" }, { "left", "bow" }, { "head", "helmet" }, { "helm", "helmet" },
                { "armor", "chest" }, { "armour", "chest" }, { "pants", "legs" },
                { "shoulder", "cape" }, { "cloak", "cape" }, { "utility", "belt" },
                { "sheathed", "back" }, { "body", "full" }
            };

        /// <summary>
        /// The current view. Null means off. The bearing is in degrees relative to the player's
        /// facing, the elevation is in degrees above horizontal, and the zoom multiplies the camera
        /// distance.
        /// </summary>
        private static Slot _slot;
        private static float _bearing, _elevation;
        private static float _zoom = 1f;
        public static bool Active { get { return _slot != null; } }
        /// <summary>
        /// Read by Look for "auto". Null gives the full-body view, because SlotFor maps null to
        /// "full".
        /// </summary>
        public static ItemDrop.ItemData LastItem;   // the weapon or piece the editor windows last built from

        /// <summary>
        /// The label string is split on single spaces and must hold one word per bearing, in the
        /// same order, because Look takes the bearing at the position of the matched label.
        /// </summary>
        private static Slot S(string name, string[] fields, Func<VisEquipment, Transform> joint,
                              float height, float radius, float elevation, string labels, params float[] bearings)
        {
            return new Slot
            {
                Name = name, Fields = fields, Joint = joint, Height = height, Radius = radius,
                Elevation = elevation, Labels = labels.Split(' '), Bearings = bearings,
            };
        }

        /// <summary>
        /// Clearing the slot makes Active false, and Place returns false from the next camera
        /// update on.
        /// </summary>
        public static void Off() { _slot = null; }

        /// <summary>
        /// Resolves an alias first, then matches a view name without regard to case, so "Sword"
        /// finds "hand". An unknown word gives null.
        /// </summary>
        private static Slot Find(string name)
        {
            if (Aliases.TryGetValue(name, out var real)) name = real;
            return Slots.FirstOrDefault(s => s.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Which view a piece belongs with: a shield, a bow or a left-handed two-hander on the left, worn
        /// pieces on their own slot, a trinket on the whole body, and the rest in the right hand. This
        /// is what "auto" follows, so a player can pin the editor on one view and just pick up whatever
        /// they are trying out - the camera stays and only what is in it changes.
        /// </summary>
        public static string SlotFor(ItemDrop.ItemData item)
        {
            if (item == null) return "full";
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Shield: return "shield";
                case ItemDrop.ItemData.ItemType.Bow:
                // A left-handed two-hander shares the bow view, because its model is read from the
                // left-hand field.
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft: return "bow";
                case ItemDrop.ItemData.ItemType.Helmet: return "helmet";
                case ItemDrop.ItemData.ItemType.Chest: return "chest";
                case ItemDrop.ItemData.ItemType.Legs:return "legs";
                case ItemDrop.ItemData.ItemType.Shoulder:return "cape";
                case ItemDrop.ItemData.ItemType.Utility: return "belt";
                case ItemDrop.ItemData.ItemType.Trinket: return "full";
                // Weapons swung in the right hand, and the rest.
                default: return "hand";
            }
        }

        /// <summary>Whether this is something a player holds or throws rather than something they wear.</summary>
        public static bool IsHandItem(ItemDrop.ItemData item)
        {
            // A null item maps to "full", so it never counts as a hand item.
            var slot = SlotFor(item);
            return slot == "hand" || slot == "bow" || slot == "shield";
        }

        /// <summary>The bearings a slot is called by, for the help text.</summary>
        public static string[] Angles(string slot)
        {
            // An unknown view gives an empty list rather than null.
            var s = Find(slot);
            return s != null ? s.Labels : new string[0];
        }

        /// <summary>Point the editor at a slot. With an angle, look at it from there.</summary>
        public static string Look(string[] a)
        {
            // a[0] is the command word, a[1] the view, a[2] the angle, a[3] the elevation and a[4]
            // the zoom. A missing view or "off" turns the camera off.
            if (a.Length < 2 || a[1] == "off") { Off(); return "gear camera off"; }
            // "auto" follows the last item's type, so the view changes with whatever was last
            // built from.
            var s = Find(a[1] == "auto" ? SlotFor(LastItem) : a[1]);
            if (s == null) return "no such view; use one of: auto " +
                              string.Join(" ", Slots.Select(x => x.Name)) + " (or " + string.Join(" ", Aliases.Keys) + ")";

            float bearing = s.Bearings[0];
            if (a.Length > 2)
            {
                // A view's own labels take priority over the general words. For the cape, "front"
                // gives 20, not 0. For the back, "left" gives -120, not -90. A plain number such
                // as "45" is used as given.
                int i = Array.FindIndex(s.Labels, l => l.Equals(a[2], StringComparison.OrdinalIgnoreCase));
                if (i >= 0) bearing = s.Bearings[i];
                else if (a[2] == "front") bearing = 0;
                else if (a[2] == "rear" || a[2] == "behind") bearing = 180;
                else if (a[2] == "right") bearing = 90;
                else if (a[2] == "left") bearing = -90;
                else if (a[2] == "top") bearing = s.Bearings[0];   // with an elevation of its own, below
                else if (!float.TryParse(a[2], NumberStyles.Float, Inv, out bearing))
                    return "angle is a number of degrees or one of: " + string.Join(" ", s.Labels) + " front rear left right top";
            }

            // Overhead for "top". Further along the line it takes the elevation after the bearing.
            float elevation = a.Length > 2 && a[2] == "top" ? 70 : s.Elevation;
            // An explicit elevation overrides both the view's default and the 70 used for "top".
            // It is read as an invariant-culture number.
            if (a.Length > 3 && !float.TryParse(a[3], NumberStyles.Float | NumberStyles.AllowThousands, Inv, out elevation))
                return "elevation is a number of degrees";
            // The zoom is clamped so the camera is never too close or too far. "10" becomes 6,
            // "0.1" becomes 0.3, and an absent zoom resets to 1.
            float zoom = 1f;
            if (a.Length > 4 && !float.TryParse(a[4], NumberStyles.Float | NumberStyles.AllowThousands, Inv, out zoom))
                return "zoom is a number";
            _elevation = elevation;
            _zoom = a.Length > 4 ? Mathf.Clamp(zoom, 0.3f, 6f) : 1f;   // 2.0 is twice as far
            _bearing = bearing;
            // Setting the slot is what switches the camera on. Place picks up all these fields on
            // the next camera update.
            _slot = s;
            // The "nothing there yet" note is only possible for views with model fields. Chest,
            // legs, cape, belt and full never show it.
            return "looking at " + s.Name + " bearing " + bearing.ToString("0", Inv) + " elevation " + _elevation.ToString("0", Inv) +
                   (Player.m_localPlayer != null && Models(Player.m_localPlayer, s).Count == 0 && s.Fields.Length > 0
                        ? " (nothing there yet)" : "");
        }

        /// <summary>
        /// Turn the player to a bearing in degrees, or with "lit" so the sun falls on them at an angle
        /// to the camera's bearing.
        /// </summary>
        public static string Face(string[] a)
        {
            var player = Player.m_localPlayer;
            // Without a local player there is nothing to turn, so no field is changed.
            if (player == null) return "no player";

            float yaw;
            if (a.Length > 1 && a[1] == "lit")
            {
                if (EnvMan.instance == null) return "no world";
                // Where the light comes from, as a bearing, less the camera's bearing, plus an offset.
                var towards = -EnvMan.instance.GetSunDirection();
                // Atan2(x, z) gives the light's compass bearing, with 0 along +z. Example: light
                // from 120, camera bearing 90, default offset 65 gives a yaw of 95. The camera
                // then sits at a world bearing of 185, 65 degrees off the line to the light.
                yaw = Mathf.Atan2(towards.x, towards.z) * Mathf.Rad2Deg
                      - (Active ? _bearing : 0f)
                      + (a.Length > 2 ? float.Parse(a[2], Inv) : 65f);
            }
            else if (a.Length > 1) yaw = float.Parse(a[1], Inv);
            else return "usage: lf face lit | <degrees>";

            // Only yaw is set, so the player stands upright whatever their pitch was.
            var rot = Quaternion.Euler(0f, yaw, 0f);
            player.transform.rotation = rot;
            var body = player.GetComponent<Rigidbody>();
            if (body != null) body.rotation = rot;   // Character pulls the transform back to the body
            // Points the character's look direction along the new facing too.
            player.SetLookDir(rot * Vector3.forward, 0);
            // Wraps the reported angle into 0 to 360, so -30 is shown as 330.
            return "facing " + Mathf.Repeat(yaw, 360f).ToString("0", Inv);
        }

        /// <summary>
        /// The model instances held in the slot's VisEquipment fields. Empty when nothing is actually
        /// on it, whatever the game thinks is equipped.
        /// </summary>
        private static List<GameObject> Models(Player player, Slot slot)
        {
            // Each field may hold one GameObject or a list of them. The Unity null checks also
            // drop destroyed objects, so only live models are counted.
            var found = new List<GameObject>();
            var vis = player.GetComponent<VisEquipment>();
            if (vis == null) return found;
            foreach (var f in slot.Fields)
            {
                // Looked up by name through reflection on every call.
                var field = AccessTools.Field(typeof(VisEquipment), f);
                var value = field.GetValue(vis);
                if (value is GameObject one && one != null) found.Add(one);
                if (value is List<GameObject> many)
                    found.AddRange(many.Where(g => g != null));
            }
            return found;
        }

        /// <summary>What those models cover, in the same space the camera points at them.</summary>
        private static bool ModelBounds(List<GameObject> models, out Bounds bounds)
        {
            // The first counted renderer seeds the box. Encapsulating into the default Bounds
            // would stretch the box to the world origin.
            bounds = new Bounds();
            bool any = false;
            foreach (var m in models)
            {
                foreach (var r in m.GetComponentsInChildren<Renderer>())
                {
                    // Disabled renderers and particle, trail and line effects are left out, so
                    // effects do not inflate the box.
                    if (!r.enabled || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer) continue;
                    if (any) bounds.Encapsulate(r.bounds);
                    else bounds = r.bounds;
                    any = true;
                }
            }
            // False when no renderer qualified, for example when every one was disabled.
            return any;
        }

        /// <summary>What the player is wearing there, around where it sits. A slot with nothing worn is
        /// centred on its joint or a set height, with the slot's own radius.</summary>
        private static void Frame(Player player, Slot slot, out Vector3 centre, out float radius)
        {
            // Renderer bounds are world-space boxes, so the centre is directly usable as the
            // camera target.
            if (ModelBounds(Models(player, slot), out var bounds))
            {
                centre = bounds.center;
                // Half the diagonal of the bounds, kept within range.
                radius = Mathf.Clamp(bounds.extents.magnitude, 0.2f, 2.2f);
                return;
            }
            var vis = player.GetComponent<VisEquipment>();
            var joint = slot.Joint != null && vis != null ? slot.Joint(vis) : null;
            // With no joint, the centre is a fixed height above the feet, such as 1.25 m for the
            // chest.
            centre = joint != null ? joint.position : player.transform.position + Vector3.up * slot.Height;
            radius = slot.Radius;
        }

        /// <summary>
        /// Places the camera, called from GameCamera.LateUpdate where the game otherwise places it.
        /// Around the thing being viewed rather than the player, along a bearing held relative to the
        /// player's own facing and lifted above the ground if it would end up beneath it, far enough
        /// off that the piece fits in view.
        /// </summary>
        public static bool Place(GameCamera cam)
        {
            var player = Player.m_localPlayer;
            // Returning false leaves the camera where the game put it.
            if (_slot == null || player == null) return false;
            Frame(player, _slot, out var target, out var radius);
            // Far enough for the radius to fit the field of view with a margin, then scaled by the zoom.
            float distance = Mathf.Max(0.6f, radius / Mathf.Sin(Fov * Mathf.Deg2Rad / 2f) * 1.1f) * _zoom;

            // The bearing is added to the player's yaw, so the view turns with them. Elevation is
            // negated because a positive x rotation tips forward downwards. With bearing 90 and
            // elevation 0, the camera sits on the player's right.
            var dir = Quaternion.Euler(0f, player.transform.eulerAngles.y, 0f)
                      * (Quaternion.Euler(-_elevation, _bearing, 0f) * Vector3.forward);

            var at = target + dir * distance;
            // Only ever raises the camera, to 0.15 m above the ground, and never lowers it. The
            // look rotation is computed afterwards, so it still aims at the target.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float ground))
                at.y = Mathf.Max(at.y, ground + 0.15f);

            cam.transform.position = at;
            cam.transform.rotation = Quaternion.LookRotation(target - at);

            // A narrower field of view of its own.
            var lens = cam.GetComponent<Camera>();
            // The sky camera gets the same field of view, so the sky lines up with the scene.
            if (lens != null) lens.fieldOfView = Fov;
            if (cam.m_skyCamera != null) cam.m_skyCamera.fieldOfView = Fov;
            return true;
        }

        /// <summary>
        /// The field of view Place's distance formula frames the pieces for.
        /// </summary>
        private const float Fov = 40f;

        /// <summary>Put the hand items away, or draw them again, without taking anything off.</summary>
        public static string Sheathe(bool away)
        {
            var player = Player.m_localPlayer;
            if (player == null) return "no player";
            if (away)
            {
                // False from HideHandItems is reported as empty hands.
                if (!player.HideHandItems(false, false)) return "nothing in the hands";
                return "put away";
            }
            // Looked up by name through reflection, and given the same two false arguments as the
            // hide call.
            AccessTools.Method(typeof(Humanoid), "ShowHandItems")
                .Invoke(player, new object[] { false, false });
            return "drawn";
        }

        /// <summary>Take off the named piece, or all of it.</summary>
        public static string Unequip(string[] a)
        {
            var player = Player.m_localPlayer;
            if (player == null) return "no player";
            // A missing name or "all" takes everything off.
            if (a.Length < 2 || a[1] == "all")
            {
                player.UnequipAllItems();
                return "everything taken off";
            }
            // By the item's prefab name, e.g. `unequip HelmetIron`.
            var item = player.GetInventory().GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == a[1] && player.IsItemEquiped(i));
            if (item == null) return a[1] + " is not worn";
            player.UnequipItem(item, false);
            return "took off " + a[1];
        }

        /// <summary>
        /// Lists each equipment field that holds an item, with the size of its model where a view
        /// shows it, then the current view.
        /// </summary>
        public static string Describe()
        {
            var player = Player.m_localPlayer;
            if (player == null) return "no player";
            var t = Traverse.Create(player);
            var sb = new StringBuilder();
            // Which item is in which field and the view that shows it, if any.
            var racks = new string[,] { { "right", "m_rightItem", "hand" }, { "left", "m_leftItem", "bow" },
                                { "helmet", "m_helmetItem", "helmet" }, { "chest", "m_chestItem", "" },
                                { "legs", "m_legItem", "" }, { "shoulder", "m_shoulderItem", "" },
                                { "utility", "m_utilityItem", "" }, { "trinket", "m_trinketItem", "" },
                                { "hidden right", "m_hiddenRightItem", "back" }, { "hidden left", "m_hiddenLeftItem", "back" } };
            for (int i = 0; i < racks.GetLength(0); i++)
            {
                var item = t.Field(racks[i, 1]).GetValue<ItemDrop.ItemData>();
                if (item == null) continue;
                sb.Append(racks[i, 0] + ": " + (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name)
                          + " (" + item.m_shared.m_itemType + ")");
                // Both hidden rows use "back", whose two fields are measured together, so each
                // line shows the combined size of both back models.
                Slot s = racks[i, 2].Length > 0 ? Find(racks[i, 2]) : null;
                if (s != null && ModelBounds(Models(player, s), out var b))
                    sb.Append(" model " + Mathf.Max(b.size.x, Mathf.Max(b.size.y, b.size.z)).ToString("0.00", Inv) + " m");
                sb.AppendLine();
            }
            // An empty builder means no field held an item.
            if (sb.Length == 0) sb.AppendLine("nothing worn");
            sb.Append("view " + (_slot != null ? _slot.Name + " bearing " + _bearing.ToString("0", Inv) : "off"));
            return sb.ToString();
        }
    }
}
