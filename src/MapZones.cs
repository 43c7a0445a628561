/*
 * Draws the simulation's settlements onto Valheim's minimap and adjusts how their pins look each
 * frame. Callers make settlement pins themselves and hand them to Mark with the faction and a
 * detailed name built by Names, while AddZone adds a separate ring pin sized by the settlement's
 * tier. Three static tables carry the state between those calls and the two Harmony postfixes:
 * Tints for every pin to colour, Zones for the rings, Labels for the brief and full names. After
 * Minimap.UpdatePins, Tint colours pins and keeps rings visible and large enough; after
 * Minimap.Update, Detail swaps pin names by zoom and pointer. Clear empties the tables, and
 * UpdateLegend rebuilds the faction key.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using LivingFactions.Core;

namespace LivingFactions
{
    /// <summary>
    /// Settlements on the world map: a ring for each one's reach in its faction's colour, a brief and a full name on its pin chosen by the zoom and the pointer, and a corner key of the factions shown.
    /// </summary>
    [HarmonyPatch]
    internal static class MapZones
    {
        /// <summary>
        /// Ring radius in world units by tier, clamped at both ends in AddZone; the pin is drawn
        /// twice this wide, so tier 2 covers 340 units across and any tier past 4 uses 280.
        /// </summary>
        private static readonly float[] Reach = { 90f, 130f, 170f, 220f, 280f };
        /// <summary>
        /// Faction colour by culture id; an id not listed here draws in white through ColourOf.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Color> Colours = new System.Collections.Generic.Dictionary<string, Color>
        {
            { "clan_raven", new Color32(91, 123, 213, 255) }, { "clan_wolf", new Color32(74, 80, 92, 255) }, { "clan_stag", new Color32(232, 174, 76, 255) },
            { "fuling_horde", new Color32(226, 92, 52, 255) }, { "dvergr_hold", new Color32(69, 200, 206, 255) }, { "greydwarf_brood", new Color32(124, 196, 70, 255) },
            { "draugr_court", new Color32(160, 98, 216, 255) },
        };

        public static Color ColourOf(Faction f)
        {
            return f == null || !Colours.TryGetValue(f.CultureId, out Color c) ? Color.white : c;
        }

        /// <summary>The colour each of our pins is tinted with, kept until Clear.</summary>
        private static readonly System.Collections.Generic.Dictionary<Minimap.PinData, Color> Tints = new System.Collections.Generic.Dictionary<Minimap.PinData, Color>();
        /// <summary>
        /// The ring pins among those in Tints, so Tint can treat rings apart from settlement pins.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<Minimap.PinData> Zones = new System.Collections.Generic.HashSet<Minimap.PinData>();
        /// <summary>The two names a settlement pin carries: element 0 the brief one, element 1 the detailed one shown when zoomed in close and for the pin nearest the pointer.</summary>
        private static readonly System.Collections.Generic.Dictionary<Minimap.PinData, string[]> Labels = new System.Collections.Generic.Dictionary<Minimap.PinData, string[]>();
        /// <summary>The sprite the zone pins draw, made once.</summary>
        private static Sprite _ring;
        /// <summary>
        /// Created on the first UpdateLegend that finds Jotunn's GUI manager, then reused; Clear
        /// leaves it in place.
        /// </summary>
        private static Text _legend;
        /// <summary>
        /// The pin Detail picked on the previous frame, kept so its forced-on label can be turned
        /// off once the pointer leaves it.
        /// </summary>
        private static Minimap.PinData _hovered;

        /// <summary>Minimap.ScreenToWorldPoint is private, so it is found once by reflection. Without it no settlement is picked out by the pointer, and full names show only when zoomed in close.</summary>
        private static readonly System.Func<Minimap, Vector3, Vector3> ScreenToWorld = PointerToWorld();

        /// <summary>
        /// Binds the private instance method to an open delegate whose first argument is the
        /// Minimap; returns null on failure, and Detail checks for null before calling it.
        /// </summary>
        private static System.Func<Minimap, Vector3, Vector3> PointerToWorld()
        {
            System.Reflection.MethodInfo m = AccessTools.Method(typeof(Minimap), "ScreenToWorldPoint", new[] { typeof(Vector3) });
            if (m != null) return AccessTools.MethodDelegate<System.Func<Minimap, Vector3, Vector3>>(m);
            Plugin.Log.LogWarning("Minimap.ScreenToWorldPoint not found: settlements on the map open up only when zoomed in.");
            return null;
        }

        /// <summary>Forget every tint, zone and label.</summary>
        public static void Clear()
        {
            // Only the tables are emptied; the pins stay on the map until whoever added them
            // removes them.
            Tints.Clear();
            Zones.Clear();
            Labels.Clear();
            // Dropping the hovered pin keeps Detail from switching a label on a pin it no longer
            // knows.
            _hovered = null;
        }

        /// <summary>Tint a settlement pin by its faction and remember its brief name (the pin's own) and its full one; the Update postfix shows whichever fits.</summary>
        public static void Mark(Minimap.PinData pin, Faction f, string full)
        {
            if (pin == null) return;
            Tints[pin] = ColourOf(f);
            // The brief name is whatever pin.m_name holds at this moment; marking the same pin
            // again replaces both names and its tint.
            Labels[pin] = new[] { pin.m_name, full };
        }

        /// <summary>How a player stands with a faction: the simulation's standing once the player is known to the faction, otherwise read from its culture's disposition.</summary>
        public static Standing StandingOf(Faction f, long playerId)
        {
            if (f == null) return Standing.Neutral;
            // A player known to the faction gets the simulation's own standing, which can include
            // War and Allied; the disposition fallback never yields those two.
            if (f.Players.ContainsKey(playerId)) return SimHost.Sim.GetStanding(f, playerId);
            float dis = Defs.Culture(f.CultureId).Disposition;
            // Worked examples: disposition -60 gives Hostile, -20 Wary, 0 Neutral, exactly 30
            // Friendly, and exactly -15 still Wary.
            if (dis <= Simulation.HostileBelow) return Standing.Hostile;
            if (dis <= Simulation.WaryBelow) return Standing.Wary;
            return dis < Simulation.FriendlyFrom ? Standing.Neutral : Standing.Friendly;
        }

        /// <summary>What a relation reads as: war and hostile red, wary orange, friendly green, allied blue, the rest pale grey.</summary>
        public static string StandingColour(Standing standing)
        {
            // Returns a rich-text colour with its leading '#', used directly inside color tags.
            switch (standing)
            {
                case Standing.War:
                case Standing.Hostile:
                    return "#FF5A4A";
                case Standing.Wary:
                    return "#FFA64A";
                case Standing.Friendly:
                    return "#9BE36A";
                case Standing.Allied:
                    return "#5AD7FF";
                default:
                    return "#E8E8E8";
            }
        }

        /// <summary>The two names a settlement's pin carries. The brief one is the settlement and what it is (warcamp, outpost or road post, or its tier); the full one adds the faction and the player's standing with it, population and soldiers, what it needs, a siege camped on it, hunger, and up to two of its faction's wars.</summary>
        public static void Names(Settlement s, Faction f, long playerId, out string brief, out string full)
        {
            WorldState state = SimHost.Sim.State;
            // The first match wins: a campaign id makes a warcamp even if there is a parent, a
            // parent makes an outpost or road post, and only otherwise does the tier's text show.
            string title = s.CampaignId != 0 ? "<color=#FF7A5A>" + Texts.Get("map_warcamp") + "</color>"
                : s.ParentId != 0 ? "<color=#FFD27F>" + Texts.Get(s.RoadPost ? "map_roadpost" : "map_outpost") + "</color>"
                : Texts.Get("tier_" + s.Tier);
            brief = Texts.Name(s.Name) + " (" + title + ")";
            // The full name begins with the brief one, then opens a smaller-size block that the
            // end of the method closes.
            var sb = new System.Text.StringBuilder(brief);
            Standing standing = StandingOf(f, playerId);
            // ToHtmlStringRGB gives hex digits without the '#', so one is added here;
            // StandingColour already carries its own.
            sb.Append("\n<size=80%><color=#" + ColorUtility.ToHtmlStringRGB(ColourOf(f)) + ">" + Texts.FactionName(f) + "</color>, <color=" + StandingColour(standing) + ">" + Texts.Get("st_" + standing) + "</color>");
            sb.Append("\n" + Texts.Get("ui_population") + " " + s.Population.ToString("0") + ", " + Texts.Get("ui_soldiers") + " " + s.Soldiers.ToString("0"));
            // Warcamps get no needs line.
            if (s.CampaignId == 0) sb.Append("\n" + Texts.Get("ui_needs") + ": <color=#FFD27F>" + Texts.Get("res_" + SimHost.Sim.NeededResource(s)) + "</color>");
            var lines = new System.Collections.Generic.List<string>();
            foreach (Campaign c in state.Campaigns)
            {
                // Only a campaign against this settlement that has reached the Camp or Assault
                // stage counts, and the break keeps it to the first such one.
                if (c.TargetId != s.Id || (c.Stage != CampaignStage.Camp && c.Stage != CampaignStage.Assault)) continue;
                Faction attacker = state.GetFaction(c.FactionId);
                lines.Add(Texts.Get("map_threat", Texts.FactionName(attacker)));
                break;
            }
            // Any hunger above zero days adds the warning line, with no count of days.
            if (s.HungerDays > 0f) lines.Add(Texts.Get("hud_hunger"));
            if (f != null)
            {
                var wars = new System.Collections.Generic.List<string>();
                foreach (System.Collections.Generic.KeyValuePair<int, Relation> kv in f.Relations)
                {
                    if (kv.Value.Treaty != Treaty.War) continue;
                    Faction enemy = state.GetFaction(kv.Key);
                    // Wars are taken in the order f.Relations yields them; an enemy id not found
                    // in the state is skipped and doesn't use up one of the two places.
                    if (enemy != null && wars.Count < 2) wars.Add(Texts.FactionName(enemy));
                }
                if (wars.Count > 0) lines.Add(Texts.Get("map_wars", string.Join(", ", wars.ToArray())));
            }
            // Siege, hunger and war lines all share one warning colour, each on its own line.
            foreach (string line in lines) sb.Append("\n<color=#FF8A6A>" + line + "</color>");
            sb.Append("</size>");
            full = sb.ToString();
        }

        public static void AddZone(Settlement s, Faction f, System.Collections.Generic.List<Minimap.PinData> pins)
        {
            Color c = ColourOf(f);
            // Nothing is added while the zones option is off or before the minimap exists.
            if (!ModConfig.MapZones.Value || Minimap.instance == null) return;
            float reach = Reach[Mathf.Clamp((int)s.Tier, 0, Reach.Length - 1)];
            Minimap.PinData pin = Minimap.instance.AddPin(new Vector3(s.Pos.X, 0f, s.Pos.Z), Minimap.PinType.EventArea, "", false, false);
            pin.m_icon = Ring();
            // World size is the ring's diameter, twice the reach.
            pin.m_worldSize = reach * 2f;
            pin.m_animate = false;
            // The faction colour at alpha 0.85, so the ring's faint fill stays see-through; Tint
            // applies it to the icon.
            Tints[pin] = new Color(c.r, c.g, c.b, 0.85f);
            Zones.Add(pin);
            // Also handed back through pins so the caller can keep track of the ring and remove
            // it.
            pins.Add(pin);
        }

        /// <summary>The zone sprite: a faint disc with a stronger rim, white so that the pin's tint colours it.</summary>
        private static Sprite Ring()
        {
            // One sprite is built and shared by every ring.
            if (_ring != null) return _ring;
            var tex = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[128 * 128];
            float mid = 63.5f;
            for (int j = 0; j < 128; j++)
            {
                for (int k = 0; k < 128; k++)
                {
                    // d is the distance from the texture's centre in units of half its width: 0 at
                    // the centre, 1 at the middle of each edge, above 1 toward the corners.
                    float d = Mathf.Sqrt((k - mid) * (k - mid) + (j - mid) * (j - mid)) / mid;
                    float fill = d <= 1f ? 0.42f : 0f;
                    // The rim peaks at d = 0.96 and fades to nothing at 0.92 and 1.0; at d = 0.98
                    // it is 0.5, which beats the fill's 0.42, while past d = 1 both are zero and
                    // the corners stay clear.
                    float rim = Mathf.Clamp01(1f - Mathf.Abs(d - 0.96f) / 0.04f);
                    px[j * 128 + k] = new Color(1f, 1f, 1f, Mathf.Max(fill, rim));
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            _ring = Sprite.Create(tex, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f));
            return _ring;
        }

        /// <summary>The map's corner key: each faction with a known settlement, in its colour. Shown only when zones are on and there is something to list.</summary>
        public static void UpdateLegend(System.Collections.Generic.List<int> known)
        {
            // Does nothing until the map and its large view exist; if Jotunn's GUI manager is
            // missing, the legend is not made this time and the next call tries again.
            if (Minimap.instance == null || Minimap.instance.m_largeRoot == null) return;
            if (_legend == null)
            {
                // made once with Jotunn's GUI helper, anchored at the large map's top-left corner
                if (Jotunn.Managers.GUIManager.Instance == null) return;
                RectTransform map = Minimap.instance.m_largeRoot.GetComponent<RectTransform>();
                Vector2 corner = new Vector2(0f, 1f);
                _legend = Jotunn.Managers.GUIManager.Instance.CreateText("", map, corner, corner, new Vector2(150f, -150f), Jotunn.Managers.GUIManager.Instance.AveriaSerifBold, 16, Color.white, true, Color.black, 260f, 240f, false).GetComponent<Text>();
                _legend.alignment = TextAnchor.UpperLeft;
                _legend.raycastTarget = false;
            }
            WorldState state = SimHost.Sim.State;
            var seen = new System.Collections.Generic.List<int>();
            var sb = new System.Text.StringBuilder();
            foreach (int id in known)
            {
                Settlement s = state.GetSettlement(id);
                // Each faction is listed once, in the order its first live settlement appears in
                // known; missing and destroyed settlements are skipped.
                if (s == null || s.Destroyed || seen.Contains(s.FactionId)) continue;
                seen.Add(s.FactionId);
                Faction f = state.GetFaction(s.FactionId);
                sb.AppendLine("<color=#" + ColorUtility.ToHtmlStringRGB(ColourOf(f)) + ">■</color> " + Texts.FactionName(f));
            }
            // The text is rebuilt even when the legend is to be hidden, so it is current once the
            // option is switched back on.
            _legend.text = sb.ToString();
            _legend.gameObject.SetActive(ModConfig.MapZones.Value && sb.Length > 0);
        }

        public static string Describe()
        {
            // Reports only the first zone the set yields, for checking how rings are laid out; the
            // loop returns on its first pass.
            foreach (Minimap.PinData pin in Zones)
            {
                RectTransform rt = pin.m_uiElement;
                return Zones.Count + " zones; first: world size " + pin.m_worldSize + (rt == null ? ", no ui element" : ", ui " + rt.sizeDelta + " scale " + rt.localScale + " active " + rt.gameObject.activeInHierarchy + " parent " + rt.parent.name);
            }
            return "no zones";
        }

        /// <summary>
        /// Diagnostic text for the console: counts, the map's mode and zoom, and for up to four
        /// marked pins their names and which of the two each label shows right now.
        /// </summary>
        public static string Info()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(Labels.Count + " settlement marks, " + Zones.Count + " zones");
            if (Minimap.instance != null) sb.Append(", map " + Minimap.instance.m_mode + " zoom " + Minimap.instance.LargeZoom.ToString("0.000"));
            int shown = 0;
            foreach (System.Collections.Generic.KeyValuePair<Minimap.PinData, string[]> kv in Labels)
            {
                // shown counts up before the test, so the fifth entry stops the loop.
                if (shown++ >= 4) break;
                TMP_Text text = kv.Key.m_NamePinData != null ? kv.Key.m_NamePinData.PinNameText : null;
                sb.Append("\n  [" + kv.Value[0] + "] full [" + kv.Value[1].Replace("\n", " / ") + "]");
                if (text != null) sb.Append(" shown " + (text.text == kv.Value[1] ? "full" : text.text == kv.Value[0] ? "brief" : "other") + " active " + text.gameObject.activeInHierarchy + " align " + text.alignment);
            }
            return sb.ToString();
        }

        /// <summary>On the large map, settlement pins carry their full names when zoomed in closer than DetailZoom; otherwise the brief one, except for the settlement nearest the pointer, which shows its full name and whose label is switched on even where the map hides names.</summary>
        [HarmonyPatch(typeof(Minimap), "Update"), HarmonyPostfix]
        private static void Detail(Minimap __instance)
        {
            // Nothing happens on the small map or when no pins are marked.
            if (Labels.Count == 0 || __instance.m_mode != Minimap.MapMode.Large) return;
            float zoom = __instance.LargeZoom;
            // A smaller LargeZoom is a closer view: at 0.05 every settlement shows its full name,
            // at 0.2 only the one nearest the pointer does.
            bool overview = zoom < DetailZoom;
            Minimap.PinData detail = null;
            // The pointer search runs only when not every full name is already showing, and is
            // skipped entirely if the reflected method was not found.
            if (!overview && ScreenToWorld != null)
            {
                // the pin nearest the pointer, within twice the map's own pin pick radius at this zoom
                Vector3 world = ScreenToWorld(__instance, ZInput.pointerPosition);
                // reach starts at twice the map's pick radius scaled by zoom and shrinks to each
                // nearer pin's distance, so the pin left in detail is the nearest one within that
                // limit.
                float reach = __instance.m_removeRadius * zoom * 2f;
                foreach (Minimap.PinData p in Labels.Keys)
                {
                    float dist = Utils.DistanceXZ(world, p.m_pos);
                    if (dist < reach) { reach = dist; detail = p; }
                }
            }
            // When zoom is not below m_showNamesZoom the label switches below apply: the picked
            // pin's label is turned on and last frame's pick is turned off.
            bool overMap = zoom < __instance.m_showNamesZoom;
            foreach (System.Collections.Generic.KeyValuePair<Minimap.PinData, string[]> kv in Labels)
            {
                Minimap.PinNameData data = kv.Key.m_NamePinData;
                if (data == null || data.PinNameText == null || data.PinNameGameObject == null) continue;
                string want = overview || kv.Key == detail ? kv.Value[1] : kv.Value[0];
                // Text and layout settings are written only when the wanted name changes, not on
                // every frame.
                if (data.PinNameText.text != want)
                {
                    data.PinNameText.text = want;
                    // unwrapped and never cut short, centred
                    data.PinNameText.textWrappingMode = TextWrappingModes.NoWrap;
                    data.PinNameText.overflowMode = TextOverflowModes.Overflow;
                    data.PinNameText.horizontalAlignment = HorizontalAlignmentOptions.Center;
                }
                // _hovered still holds last frame's pick because it is replaced only after the
                // loop; a pin picked on both frames is turned on by the first branch before the
                // second can turn it off.
                if (!overMap && kv.Key == detail) data.PinNameGameObject.SetActive(true);
                else if (!overMap && kv.Key == _hovered) data.PinNameGameObject.SetActive(false);
            }
            _hovered = detail;
        }

        /// <summary>LargeZoom below which every settlement shows its full name.</summary>
        private const float DetailZoom = 0.07f;

        /// <summary>
        /// Smallest width and height, in UI units, a ring is given on the large map.
        /// </summary>
        private const float MinZonePixels = 50f;

        /// <summary>After the game lays out its pins: zones show only on the large map, our pins take their tints, and a zone is never drawn smaller than MinZonePixels across.</summary>
        [HarmonyPatch(typeof(Minimap), "UpdatePins"), HarmonyPostfix]
        private static void Tint()
        {
            if (Tints.Count == 0) return;
            foreach (System.Collections.Generic.KeyValuePair<Minimap.PinData, Color> kv in Tints)
            {
                bool zone = Zones.Contains(kv.Key);
                // Rings show only on the large map and are hidden on the small one.
                if (zone && kv.Key.m_uiElement != null) kv.Key.m_uiElement.gameObject.SetActive(Minimap.instance.m_mode == Minimap.MapMode.Large);
                // Settlement pins and rings both take their stored colour again on every
                // UpdatePins.
                if (kv.Key.m_iconElement != null) kv.Key.m_iconElement.color = kv.Value;
                // a zone that would be drawn too small at this zoom is lifted to the minimum rather than shrinking out of sight
                RectTransform rt = kv.Key.m_uiElement;
                // Example: a ring the current zoom lays out 30 units wide is set to 50 by 50,
                // while one already 120 wide is left alone; only x is tested and both sides are
                // set, so rings stay round.
                if (rt != null && zone && Minimap.instance.m_mode == Minimap.MapMode.Large && rt.sizeDelta.x < MinZonePixels) rt.sizeDelta = new Vector2(MinZonePixels, MinZonePixels);
            }
        }
    }
}
