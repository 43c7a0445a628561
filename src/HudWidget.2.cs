using System.Collections.Generic;
using System.Linq;
using System.Text;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LivingFactions
{
    // The chronicle, on the screen while the player is in the world.
    //
    // It opens with the day and up to two wars under way, then a forecast for the nearest
    // settlement the player has discovered that is still standing, then one other faction at a
    // time, turning every few seconds so a busy world stays readable, and the latest news.
    internal static class HudWidget
    {
        private static Text _text;
        private static float _next;
        private static bool _reported;
        private static bool _mapUsed;
        private const float RotateSeconds = 7f;

        private static readonly Vector3[] MapCorners = new Vector3[4];
        public static void Update()
        {
            bool show = ModConfig.HudWidget.Value && SimHost.Active && Player.m_localPlayer != null && Hud.instance != null
                && !Hud.IsUserHidden() && !DiplomacyUI.IsOpen;
            if (!show)
            {
                if (_text != null && _text.gameObject.activeSelf)
                {
                    _text.gameObject.SetActive(false);
                }
                _next = 0f;
                return;
            }
            if (Time.time < _next)
            {
                return;
            }
            _next = Time.time + 3f;
            if (_text == null)
            {
                if (Jotunn.Managers.GUIManager.Instance == null || Jotunn.Managers.GUIManager.CustomGUIFront == null)
                {
                    return;
                }
                Vector2 pivot = new Vector2(1f, 1f);
                _text = Jotunn.Managers.GUIManager.Instance.CreateText(
                    "", Jotunn.Managers.GUIManager.CustomGUIFront.transform,
                    pivot, pivot, new Vector2(-180f, -300f), Jotunn.Managers.GUIManager.Instance.AveriaSerifBold, 13, Color.white,
                    true, Color.black, 330f, 260f, false).GetComponent<Text>();
                _text.alignment = TextAnchor.UpperRight;
                _text.raycastTarget = false;
            }
            _text.gameObject.SetActive(true);
            _text.text = Compose();

            // Rather below the minimap than over it, and in the top-right corner when there is
            // no minimap to hang it from.
            RectTransform rt = _text.rectTransform;
            rt.pivot = new Vector2(1f, 1f);
            RectTransform map = Minimap.instance != null && Minimap.instance.m_smallRoot != null
                && Minimap.instance.m_smallRoot.activeInHierarchy
                ? Minimap.instance.m_smallRoot.GetComponent<RectTransform>() : null;
            _mapUsed = false;
            if (map != null)
            {
                map.GetWorldCorners(MapCorners);
                Vector3 c = MapCorners[3];    // bottom-right corner of the minimap
                if (c.x > Screen.width * 0.5f && c.x <= Screen.width + 1f
                    && c.y > Screen.height * 0.3f && c.y <= Screen.height + 1f)
                {
                    rt.position = new Vector3(c.x, c.y - 10f * rt.lossyScale.y, rt.position.z);
                    _mapUsed = true;
                }
            }
            if (!_mapUsed)
            {
                rt.position = new Vector3(Screen.width - 20f, Screen.height * 0.72f, rt.position.z);
            }
            if (!_reported)
            {
                _reported = true;
                Plugin.Log.LogInfo("Chronicle shown at " + rt.position + " on a " + Screen.width + "x" + Screen.height + " screen"
                    + (_mapUsed ? ", under the minimap" : ", in the corner (no minimap to hang it from)"));
            }
        }

        public static string Describe()
        {
            if (_text == null)
            {
                return "chronicle widget not made yet (shown " + (ModConfig.HudWidget.Value && SimHost.Active) + ")";
            }
            Vector3 at = _text.rectTransform.position;
            return "chronicle widget " + (_text.gameObject.activeInHierarchy ? "visible" : "hidden") + " at " + at + " on " + Screen.width + "x" + Screen.height
                + (_mapUsed ? " under the minimap" : " in the corner") + ", " + _text.text.Split('\n').Length + " lines";
        }

        // Public so it can be read out and checked as text; rendering is a separate matter that
        // this says nothing about.
        public static string Compose()
        {
            Simulation sim = SimHost.Sim;
            WorldState world = sim.State;
            var sb = new StringBuilder();
            sb.AppendLine("<color=#FFA13C>" + Texts.Get("ui_chronicle") + " · " + Texts.Get("ui_day", ((int)world.Day).ToString()) + "</color>");
            int wars = 0;
            for (int i = 0; i < world.Factions.Count && wars < 2; i++)
            {
                for (int j = i + 1; j < world.Factions.Count && wars < 2; j++)
                {
                    Faction x = world.Factions[i], y = world.Factions[j];
                    if (!x.Eliminated && !y.Eliminated && sim.AreAtWar(x.Id, y.Id))
                    {
                        sb.AppendLine("<color=#FF6A5A>" + Texts.Get("tr_War") + ": " + Texts.FactionName(x) + " / " + Texts.FactionName(y) + "</color>");
                        wars++;
                    }
                }
            }
            Vector3 here = Player.m_localPlayer.transform.position;
            // The nearest settlement the player has discovered that is still standing, within
            // 2500 m; it gets the opening forecast.
            Settlement mine = null;
            float bestMine = 2500f;
            if (world.Discovered.TryGetValue(Player.m_localPlayer.GetPlayerID(), out List<int> known))
            {
                foreach (int sid in known)
                {
                    Settlement c = world.GetSettlement(sid);
                    if (c == null || c.Destroyed)
                    {
                        continue;
                    }
                    float d = Utils.DistanceXZ(here, new Vector3(c.Pos.X, 0f, c.Pos.Z));
                    if (d < bestMine)
                    {
                        bestMine = d;
                        mine = c;
                    }
                }
            }
            if (mine != null)
            {
                List<Forecast.Line> fc = Forecast.ForSettlement(sim, mine);
                for (int i = 0; i < fc.Count; i++)
                {
                    sb.AppendLine(i == 0
                        ? "<color=#FFE9A8>" + fc[i].Text + "</color>"
                        : Colour(fc[i]));
                }
            }
            // The other factions, one at a time, rotating every few seconds so a busy world is
            // still readable.
            var others = new List<Faction>();
            foreach (Faction f in world.Factions)
            {
                if (!f.Eliminated && (mine == null || f.Id != mine.FactionId))
                {
                    others.Add(f);
                }
            }
            if (others.Count > 0)
            {
                Faction shown = others[((int)(Time.unscaledTime / RotateSeconds)) % others.Count];
                sb.AppendLine("<color=#FFA13C>" + Texts.Get("hud_elsewhere") + "</color>");
                sb.AppendLine(Colour(Forecast.ForFaction(sim, shown)));
            }
            // Two lines of news, leaving out building and caravan events.
            {
                int shown = 0;
                for (int i = world.Chronicle.Count - 1; i >= 0 && shown < 2; i--)
                {
                    SimEvent e = world.Chronicle[i];
                    if (e.Kind == EventKind.BuildingStarted || e.Kind == EventKind.BuildingCompleted || e.Kind == EventKind.TradeCaravan)
                    {
                        continue;
                    }
                    if (shown == 0)
                    {
                        sb.AppendLine("<color=#FFA13C>" + Texts.Get("hud_news") + "</color>");
                    }
                    sb.AppendLine("<color=#CCCCCC>" + Texts.Describe(e, world) + "</color>");
                    shown++;
                }
            }
            // TrimEnd only loses whitespace, never a colour pair's </color>.
            return sb.ToString().TrimEnd();
        }

        // Warning orange, grain gold and healthy green for the lines whose sense is the colour;
        // white stays the reading for everything neutral, which is most of it.
        private static string Colour(Forecast.Line line)
        {
            string c = line.Mood == Forecast.Mood.Trouble ? "#FFA64A"
                : line.Mood == Forecast.Mood.Good ? "#A8E890" : "#E6E6E6";
            return "<color=" + c + ">" + line.Text + "</color>";
        }
    }
}
