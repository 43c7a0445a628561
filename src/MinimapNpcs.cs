/*
 * Keeps a set of minimap pins in step with the faction members around the local player. Update
 * rebuilds the set at most once per Period. It gathers living members that have a faction and
 * stand within Radius, sorts them by ground distance and keeps the nearest MaxPins. For each one
 * it adds or moves a pin and picks a colour and size, then drops pins whose member fell out. The
 * Style postfix applies the stored sizes and colours to the pin UI after the map lays out its
 * pins. Dots, _owner and the cached sprite are static state shared by all of these.
 */
using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // The people of the factions near the player, on the minimap, coloured by their faction:
    // red when one of them is hostile to the player, the faction's colour otherwise.
    //
    // A dot is kept for every faction member within a short range, nearest ones up to a cap, and
    // refreshed every half second while the small map is shown. While the large map is open the
    // dots are hidden by the Minimap.UpdatePins postfix.
    [HarmonyPatch]
    internal static class MinimapNpcs
    {
        /// <summary>
        /// Ground (XZ) distance from the player; members farther away than this get no dot.
        /// </summary>
        private const float Radius = 120f;
        /// <summary>
        /// Cap on dots; when more members are in range, only the nearest ones after the sort keep a
        /// dot.
        /// </summary>
        private const int MaxPins = 40;
        /// <summary>
        /// Seconds between rebuilds; _next holds the Time.time from which the next rebuild may run.
        /// </summary>
        private const float Period = 0.5f;
        /// <summary>
        /// Edge lengths that Style gives the pin's UI element; chiefs get the larger one.
        /// </summary>
        private const float DotPixels = 8f;
        private const float ChiefPixels = 11f;

        private static readonly Color Hostile = new Color32(0xFF, 0x4A, 0x3A, 0xFF);

        /// <summary>
        /// Per-member pin state. The colour and size chosen in Update are stored here so Style can
        /// apply them to the pin's UI element each time the map updates its pins.
        /// </summary>
        private class Dot
        {
            public Minimap.PinData Pin;
            public Color Colour;
            public float Size;
        }

        /// <summary>
        /// Member to dot, holding every pin this class has added to _owner. A destroyed member
        /// compares equal to null as a Unity object, and the removal pass in Update treats such
        /// keys as gone.
        /// </summary>
        private static readonly Dictionary<FactionMember, Dot> Dots = new Dictionary<FactionMember, Dot>();
        /// <summary>
        /// Scratch list of (distance, member) pairs, refilled and sorted on every rebuild.
        /// </summary>
        private static readonly List<KeyValuePair<float, FactionMember>> Near = new List<KeyValuePair<float, FactionMember>>();
        /// <summary>
        /// Members that received a dot in the current rebuild; anything in Dots but not here is
        /// removed.
        /// </summary>
        private static readonly HashSet<FactionMember> Keep = new HashSet<FactionMember>();
        /// <summary>
        /// Keys to drop, gathered first because Dots cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<FactionMember> Gone = new List<FactionMember>();
        /// <summary>
        /// The Minimap instance the pins in Dots were added to; RemovePin is only ever called on
        /// this one.
        /// </summary>
        private static Minimap _owner;
        private static float _next;
        private static Sprite _sprite;

        /// <summary>
        /// Field reference to the map's private m_pinUpdateRequired flag, so Update can set it
        /// directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Minimap, bool> PinUpdateRequired =
            AccessTools.FieldRefAccess<Minimap, bool>("m_pinUpdateRequired");

        /// <summary>
        /// Removes every dot pin, but calls RemovePin only when the current map is the one that
        /// made the pins; otherwise the entries are just forgotten. Clearing _owner makes the next
        /// Update adopt whatever map exists then.
        /// </summary>
        public static void Reset()
        {
            if (Minimap.instance != null && Minimap.instance == _owner)
            {
                foreach (var pair in Dots)
                {
                    Minimap.instance.RemovePin(pair.Value.Pin);
                }
            }
            Dots.Clear();
            _owner = null;
        }

        public static void Update()
        {
            var map = Minimap.instance;
            // A new or vanished map instance means the stored pins belong to a map that is no
            // longer current, so they are dropped without calling RemovePin on the new one.
            if (map != _owner)
            {
                Dots.Clear();
                _owner = map;
            }
            if (map == null)
            {
                return;
            }
            var player = Player.m_localPlayer;
            // Feature switched off, simulation inactive or no local player: remove any dots and
            // stop.
            if (!ModConfig.MapNpcs.Value || !SimHost.Active || player == null)
            {
                if (Dots.Count > 0)
                {
                    Reset();
                }
                return;
            }
            // Throttle, and skip while the large map is open; existing dots stay in place and
            // Style hides them.
            if (Time.time < _next || map.m_mode != Minimap.MapMode.Small)
            {
                return;
            }
            _next = Time.time + Period;

            var here = player.transform.position;
            Near.Clear();
            foreach (var m in FactionMember.All)
            {
                // Destroyed members, faction id 0, no humanoid or a dead one get no dot.
                if (m == null || m.FactionId == 0 || m.Humanoid == null || m.Humanoid.IsDead())
                {
                    continue;
                }
                float d = Utils.DistanceXZ(here, m.transform.position);
                if (d <= Radius)
                {
                    Near.Add(new KeyValuePair<float, FactionMember>(d, m));
                }
            }
            // Nearest first, so the cap keeps the closest. With 50 members in range, the 40
            // nearest get dots and the other 10 lose theirs in the removal pass below.
            Near.Sort((a, b) => a.Key.CompareTo(b.Key));

            Keep.Clear();
            var world = SimHost.Sim.State;
            long me = player.GetPlayerID();
            for (int i = 0; i < Near.Count && i < MaxPins; i++)
            {
                var m = Near[i].Value;
                Keep.Add(m);

                Dot dot;
                // First sight of this member: an unnamed pin of type None is added and given the
                // shared disc sprite.
                if (!Dots.TryGetValue(m, out dot))
                {
                    dot = new Dot { Pin = map.AddPin(m.transform.position, Minimap.PinType.None, "", false, false) };
                    dot.Pin.m_icon = Sprite();
                    Dots[m] = dot;
                }
                dot.Pin.m_pos = m.transform.position; // they move

                // The faction's standing toward this player decides, unless this one member holds
                // a grudge against the player; either way the dot turns red.
                var faction = world.GetFaction(m.FactionId);
                var s = MapZones.StandingOf(faction, me);
                dot.Colour = (s == Standing.War || s == Standing.Hostile || Grudges.AngryAt(m, player))
                    ? Hostile
                    : MapZones.ColourOf(faction);
                dot.Size = m.Role == NpcRole.Chief ? ChiefPixels : DotPixels;
            }

            Gone.Clear();
            foreach (var pair in Dots)
            {
                if (pair.Key == null || !Keep.Contains(pair.Key))
                {
                    Gone.Add(pair.Key);
                }
            }
            foreach (var m in Gone)
            {
                map.RemovePin(Dots[m].Pin);
                Dots.Remove(m);
            }

            // Make the map rebuild its marker list now, not at its next own update.
            PinUpdateRequired(map) = true;
        }

        // Called after Minimap.UpdatePins: sizes and colours the dots on the small map and hides
        // them on the large map.
        [HarmonyPatch(typeof(Minimap), "UpdatePins")]
        [HarmonyPostfix]
        private static void Style(Minimap __instance)
        {
            // Nothing to style, or the call comes from a map that did not create these pins.
            if (Dots.Count == 0 || __instance != _owner)
            {
                return;
            }
            bool small = __instance.m_mode == Minimap.MapMode.Small;
            foreach (var pair in Dots)
            {
                var ui = pair.Value.Pin.m_uiElement;
                if (ui == null)
                {
                    continue;
                }
                // Toggles only on a change, so a dot is not switched on or off again on every
                // call.
                if (ui.gameObject.activeSelf != small)
                {
                    ui.gameObject.SetActive(small);
                }
                if (small)
                {
                    ui.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, pair.Value.Size);
                    ui.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, pair.Value.Size);
                    if (pair.Value.Pin.m_iconElement != null)
                    {
                        pair.Value.Pin.m_iconElement.color = pair.Value.Colour;
                    }
                }
            }
        }

        /// <summary>
        /// Builds once and caches a 32 by 32 white disc with a soft edge and a dark outer ring.
        /// Because it is white, the icon colour set in Style tints it.
        /// </summary>
        private static Sprite Sprite()
        {
            if (_sprite != null)
            {
                return _sprite;
            }
            const int n = 32;
            var t = new Texture2D(n, n, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color[n * n];
            float c = (n - 1) / 2f;
            for (int y = 0; y < n; y++)
            {
                for (int x = 0; x < n; x++)
                {
                    // d is the distance from the centre in units of the radius c = 15.5: 0 at the
                    // centre and 1 at the disc edge; the corners exceed 1.
                    float d = Mathf.Sqrt((x - c) * (x - c) + (y - c) * (y - c)) / c;
                    // Alpha ramps over one sixteenth of the radius. At d = 1 it is 0, at d =
                    // 0.9375 it reaches 1, so the edge fades over about one pixel; beyond the disc
                    // it clamps to 0.
                    float a = Mathf.Clamp01((1 - d) * n / 2f);
                    float g = d > 0.7f ? 0.15f : 1f; // a dark ring to keep the colour readable on grass and stone
                    pixels[y * n + x] = new Color(g, g, g, a);
                }
            }
            t.SetPixels(pixels);
            t.Apply();
            _sprite = UnityEngine.Sprite.Create(t, new Rect(0, 0, n, n), new Vector2(0.5f, 0.5f));
            return _sprite;
        }

        /// <summary>
        /// Debug text listing the dot count, the setting and the limits, and how many pin UI
        /// elements are active. It then lists up to six dots with role, faction, distance and how
        /// far the pin lags its member; that lag grows between rebuilds as members walk.
        /// </summary>
        public static string Info()
        {
            var sb = new StringBuilder();
            sb.Append(Dots.Count + " villager dots (on " + ModConfig.MapNpcs.Value + ", radius " + Radius
                + ", max " + MaxPins + ")");
            int drawn = 0, shown = 0;
            foreach (var pair in Dots)
            {
                if (pair.Value.Pin.m_uiElement != null && pair.Value.Pin.m_uiElement.gameObject.activeInHierarchy)
                {
                    drawn++;
                }
            }
            sb.Append(", " + drawn + " drawn");
            // Without a local player, distances are measured from the world origin.
            var here = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
            foreach (var pair in Dots)
            {
                if (pair.Key == null)
                {
                    continue;
                }
                if (shown++ >= 6)
                {
                    break;
                }
                sb.Append("\n  " + pair.Key.Role + " of faction " + pair.Key.FactionId + " at "
                    + Utils.DistanceXZ(here, pair.Key.transform.position).ToString("0")
                    + " m, pin off by " + Utils.DistanceXZ(pair.Value.Pin.m_pos, pair.Key.transform.position).ToString("0.0")
                    + " m, colour #" + ColorUtility.ToHtmlStringRGB(pair.Value.Colour));
            }
            return sb.ToString();
        }
    }
}
