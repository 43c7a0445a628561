using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LivingFactions
{
    /// <summary>
    /// Settlements drawn on the map in their faction's colours. Each settlement's
    /// pins are recoloured to the owner's colour, each settlement can also get a
    /// translucent circle showing the area it governs, and a legend in the large map's
    /// corner names the factions seen. The tints are reapplied after every pin update.
    /// </summary>
    [HarmonyPatch]
    internal static class MapZones
    {
        /// <summary>The governed radius of a settlement per infrastructure tier.</summary>
        private static readonly float[] Reach = { 90f, 130f, 170f, 220f, 280f };

        private static readonly Dictionary<string, Color> Colours = new Dictionary<string, Color>
        {
            { "clan_raven",        new Color32(91, 123, 213, 255) },
            { "clan_wolf",         new Color32(74, 80, 92, 255) },
            { "clan_stag",         new Color32(232, 174, 76, 255) },
            { "fuling_horde",      new Color32(226, 92, 52, 255) },
            { "dvergr_hold",       new Color32(69, 200, 206, 255) },
            { "greydwarf_brood",   new Color32(124, 196, 70, 255) },
            { "draugr_court",      new Color32(160, 98, 216, 255) },
        };

        private static readonly Dictionary<Minimap.PinData, Color> Tints = new Dictionary<Minimap.PinData, Color>();
        private static readonly HashSet<Minimap.PinData> Zones = new HashSet<Minimap.PinData>();
        private static Sprite _ring;
        private static Text _legend;

        private const float MinZonePixels = 50f;

        public static Color ColourOf(Faction f) =>
            f == null || !Colours.TryGetValue(f.CultureId, out Color c) ? Color.white : c;

        public static void Clear()
        {
            Tints.Clear();
            Zones.Clear();
        }

        public static void Mark(Minimap.PinData pin, Faction f)
        {
            if (pin != null) Tints[pin] = ColourOf(f);
        }

        public static void AddZone(Settlement s, Faction f, List<Minimap.PinData> pins)
        {
            Color c = ColourOf(f);
            if (!ModConfig.MapZones.Value || Minimap.instance == null) return;
            float reach = Reach[Mathf.Clamp((int)s.Tier, 0, Reach.Length - 1)];
            Minimap.PinData pin = Minimap.instance.AddPin(new Vector3(s.Pos.X, 0f, s.Pos.Z), Minimap.PinType.EventArea,
                "", false, false, 0L, default(Splatform.PlatformUserID));
            pin.m_icon = Ring();
            pin.m_worldSize = reach * 2f;
            pin.m_animate = false;
            Tints[pin] = new Color(c.r, c.g, c.b, 0.85f);
            Zones.Add(pin);
            pins.Add(pin);
        }

        /// <summary>Ring 128px of flat fill at 42% opacity, a bright edge near the ring radius, transparent beyond it.</summary>
        private static Sprite Ring()
        {
            if (_ring != null) return _ring;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[128 * 128];
            float mid = 63.5f;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float r = Mathf.Sqrt((x - mid) * (x - mid) + (y - mid) * (y - mid)) / mid;
                    float fill = r <= 1f ? 0.42f : 0f;
                    float edge = Mathf.Clamp01(1f - Mathf.Abs(r - 0.96f) / 0.04f);
                    px[y * 128 + x] = new Color(1f, 1f, 1f, Mathf.Max(fill, edge));
                }
            tex.SetPixels(px);
            tex.Apply();
            _ring = Sprite.Create(tex, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f));
            return _ring;
        }

        /// <summary>The legend in the large map's corner: one swatch and faction name per faction with a known settlement, in knowledge order.</summary>
        public static void UpdateLegend(List<int> known)
        {
            if (Minimap.instance == null || Minimap.instance.m_largeRoot == null) return;
            if (_legend == null)
            {
                if (GUIManager.Instance == null) return;
                var anchor = Minimap.instance.m_largeRoot.GetComponent<RectTransform>();
                var corner = new Vector2(0f, 1f);
                _legend = GUIManager.Instance.CreateText("", anchor, corner, corner,
                    new Vector2(150f, -150f),
                    GUIManager.Instance.AveriaSerifBold, 16, Color.white, true, Color.black, 260f, 240f, false)
                    .GetComponent<Text>();
                _legend.alignment = TextAnchor.UpperLeft;
                _legend.raycastTarget = false;
            }
            WorldState w = SimHost.Sim.State;
            var seen = new List<int>();
            var sb = new StringBuilder();
            foreach (int id in known)
            {
                Settlement s = w.GetSettlement(id);
                if (s == null || s.Destroyed || seen.Contains(s.FactionId)) continue;
                seen.Add(s.FactionId);
                Faction f = w.GetFaction(s.FactionId);
                sb.AppendLine("<color=#" + ColorUtility.ToHtmlStringRGB(ColourOf(f)) + ">■</color> " + Texts.FactionName(f));
            }
            _legend.text = sb.ToString();
            _legend.gameObject.SetActive(ModConfig.MapZones.Value && sb.Length > 0);
        }

        /// <summary>For the factions command: what is actually on the map.</summary>
        public static string Describe()
        {
            foreach (Minimap.PinData pin in Zones)
            {
                RectTransform ui = pin.m_uiElement;
                return Zones.Count + " zones; first: world size " + pin.m_worldSize
                    + (ui == null ? ", no ui element" : ", ui " + ui.sizeDelta + " scale " + ui.localScale
                        + " active " + ui.gameObject.activeInHierarchy + " parent " + ui.parent.name);
            }
            return "no zones";
        }

        /// <summary>After every pin update: faction colours back, zones shown only on the large map.</summary>
        [HarmonyPatch(typeof(Minimap), nameof(Minimap.UpdatePins))]
        [HarmonyPostfix]
        private static void Tint()
        {
            if (Tints.Count == 0) return;
            foreach (var kv in Tints)
            {
                bool zone = Zones.Contains(kv.Key);
                // zones are shown only while the large map is open
                if (zone && kv.Key.m_uiElement != null)
                    kv.Key.m_uiElement.gameObject.SetActive(Minimap.instance.m_mode == Minimap.MapMode.Large);
                if (kv.Key.m_iconElement != null)
                    kv.Key.m_iconElement.color = kv.Value;
                // on the large map a zone is kept at least MinZonePixels wide
                RectTransform ui = kv.Key.m_uiElement;
                if (ui != null && zone && Minimap.instance.m_mode == Minimap.MapMode.Large && ui.sizeDelta.x < MinZonePixels)
                    ui.sizeDelta = new Vector2(MinZonePixels, MinZonePixels);
            }
        }
    }
}
