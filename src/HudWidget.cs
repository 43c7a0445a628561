/*
 * Builds and refreshes a small text panel that reports wars, the forecast for the nearest
 * discovered settlement, a rotating other faction and recent events. Update runs the whole cycle:
 * it handles the toggle key, hides the panel when it should not show, and otherwise redraws it at
 * most every three seconds, sizing it to its text and then placing it. BeginEdit, ToggleCollapsed,
 * MovePreview and EndEdit form an editing session that works on draft position and collapse
 * values, which are written to config only when EndEdit saves. ChronicleDrag feeds pointer drags
 * into MovePreview, and it can only receive them while editing makes the text a raycast target.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Extensions;
using Jotunn.Managers;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Texts = LivingFactions.Core.Texts;

namespace LivingFactions
{
    /// <summary>
    /// Keeps the world visibly turning. A small panel under the minimap narrates what the colony
    /// is doing right now: the wars under way, the forecast for the nearest steading the player knows,
    /// another faction in turn, and the latest news.
    /// It reads only what is already simulated: the Forecast and the chronicle.
    /// </summary>
    internal static class HudWidget
    {
        public static bool Editing { get; private set; }
        public static bool CanEdit => SimHost.Active && Player.m_localPlayer != null && Hud.instance != null;
        /// <summary>
        /// While editing, the draft value is shown so the player sees the change before it is
        /// saved.
        /// </summary>
        public static bool Collapsed => Editing ? _draftCollapsed : ModConfig.ChronicleCollapsed.Value;
        /// <summary>
        /// The pivot is the top right corner, so subtracting half the scaled height gives the
        /// panel's vertical centre. The result is true when that centre sits below the middle of
        /// the screen.
        /// </summary>
        public static bool OnLowerHalf
            => _text != null && _text.rectTransform.position.y - _text.rectTransform.rect.height * Mathf.Abs(_text.rectTransform.lossyScale.y) * 0.5f < Screen.height * 0.5f;

        private static Text _text;
        /// <summary>
        /// Unscaled time of the next redraw; setting it to zero forces a redraw on the next Update.
        /// </summary>
        private static float _next;
        private static Vector2 _draftPosition;
        private static bool _draftCollapsed;
        /// <summary>
        /// Screen size at the last redraw; a change skips the three-second wait so the layout
        /// follows a resize at once.
        /// </summary>
        private static Vector2Int _screen;
        /// <summary>
        /// _reported makes the placement log appear once; _mapUsed records whether the last
        /// placement followed the minimap.
        /// </summary>
        private static bool _reported, _mapUsed;
        private const float RotateSeconds = 7f;

        public static void Update()
        {
            // The toggle key is ignored while the player is typing or a menu is open.
            if (!Editing && !ModMenu.IsOpen && Player.m_localPlayer != null && !Typing() && ModConfig.ChronicleKey.Value.IsDown())
            {
                ModConfig.HudWidget.Value = !ModConfig.HudWidget.Value;
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                        Texts.Get(ModConfig.HudWidget.Value ? "msg_chronicle_shown" : "msg_chronicle_hidden", ModConfig.ChronicleKey.Value.ToString()));
            }

            // A hidden Hud hides this canvas with it; when both are on, the chronicle is the loser.
            if (!((CanEdit && (Editing || (ModConfig.HudWidget.Value && !Hud.IsUserHidden() && !DiplomacyUI.IsOpen)))))
            {
                // Zeroing _next means the panel is redrawn straight away when it may show again,
                // instead of showing stale text for up to three seconds.
                if (_text != null && _text.gameObject.activeSelf) _text.gameObject.SetActive(false);
                _next = 0f;
                return;
            }

            var screen = new Vector2Int(Screen.width, Screen.height);
            // Redraws are throttled. For example, a redraw at 10 s blocks the next one until 13 s
            // unless the screen size changes first. Unscaled time keeps the timer running when the
            // time scale is zero.
            if (Time.unscaledTime < _next && screen == _screen) return;
            _screen = screen;
            _next = Time.unscaledTime + 3f;

            if (_text == null)
            {
                // _next is already pushed three seconds ahead, so creation is retried after that
                // delay.
                if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return;
                var parent = GUIManager.CustomGUIFront.transform;
                var anchored = GUIManager.Instance.CreateText("", parent, new Vector2(1f, 1f), new Vector2(1f, 1f),
                    new Vector2(-180f, -300f), GUIManager.Instance.AveriaSerifBold, 13, Color.white,
                    true, Color.black, 330f, 260f, false);
                _text = anchored.GetComponent<Text>();
                _text.alignment = TextAnchor.UpperRight;
                // With the pivot at the top right, rectTransform.position is that corner, and
                // PlaceAt and MovePreview rely on this.
                _text.rectTransform.pivot = Vector2.one;
                // Drags only arrive while raycastTarget is true, which the next lines tie to
                // Editing.
                anchored.AddComponent<ChronicleDrag>();
            }

            _text.gameObject.SetActive(true);
            _text.raycastTarget = Editing;
            _text.text = Collapsed ? Heading(SimHost.Sim.State) : Compose();

            // The lines vary: size the panel to what it says, no taller than the screen.
            // The pivot is the top right corner, so the panel grows downwards.
            var rect = _text.rectTransform;
            // The height is the preferred text height plus 4, at least 22, and capped at the
            // screen height converted into local units. For example, at scale 0.5 on a 1080 screen
            // the cap is 2160; a preferred height of 100 gives 104. The 0.01 floor avoids dividing
            // by zero.
            rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical,
                Mathf.Min(Screen.height / Mathf.Max(0.01f, Mathf.Abs(rect.lossyScale.y)), Mathf.Max(22f, _text.preferredHeight + 4f)));
            // Placement must follow sizing because PlaceAt clamps using the new height.
            Place();

            if (!_reported)
            {
                _reported = true;
                Plugin.Log.LogInfo($"Chronicle shown at {rect.position} on a {Screen.width}x{Screen.height} screen{(_mapUsed ? ", under the minimap" : "")}");
            }
        }

        private static bool Typing()
            => (Chat.instance != null && Chat.instance.HasFocus()) || Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible();

        /// <summary>One line for the chat when asked where it went: shown, where, and how long.</summary>
        public static string Describe()
        {
            // Reports whether the panel would be shown, since no text object exists yet.
            if (_text == null) return "chronicle widget not made yet (shown " + (ModConfig.HudWidget.Value && SimHost.Active) + ")";
            var at = _text.rectTransform.position;
            // The line count comes from splitting the current text on newlines, collapsed or not.
            return $"chronicle widget {(_text.gameObject.activeInHierarchy ? "visible" : "hidden")} at {at} on {Screen.width}x{Screen.height}{(_mapUsed ? " under the minimap" : "")}, {_text.text.Split('\n').Length} lines{(Editing ? ", editing" : "")}";
        }

        // --- editing: drag it where it belongs ----------------------------------------------------

        public static void BeginEdit()
        {
            // The draft starts from the saved values so that EndEdit(false) can drop every change.
            _draftPosition = new Vector2(ModConfig.ChronicleX.Value, ModConfig.ChronicleY.Value);
            _draftCollapsed = ModConfig.ChronicleCollapsed.Value;
            Editing = true;
            _next = 0f;
        }

        // --- collapse/expand toggle --------------------------------------------------------------

        public static void ToggleCollapsed()
        {
            if (!Editing) return;
            _draftCollapsed = !_draftCollapsed;
            _next = 0f;
        }

        /// <summary>
        /// With save false, the drafts are simply dropped and the next redraw uses the config
        /// values again.
        /// </summary>
        public static void EndEdit(bool save)
        {
            if (!Editing) return;
            if (save)
            {
                var config = Plugin.Instance.Config;
                var wasAutosave = config.SaveOnConfigSet;
                // Autosave is turned off so the three value changes are written by one Save call;
                // the finally block restores the previous setting even if a write throws.
                config.SaveOnConfigSet = false;
                try
                {
                    ModConfig.ChronicleX.Value = _draftPosition.x;
                    ModConfig.ChronicleY.Value = _draftPosition.y;
                    ModConfig.ChronicleCollapsed.Value = _draftCollapsed;
                    config.Save();
                }
                finally
                {
                    config.SaveOnConfigSet = wasAutosave;
                }
            }
            Editing = false;
            _next = 0f;
            // Stops the panel from catching pointer events once editing ends.
            if (_text != null) _text.raycastTarget = false;
        }

        /// <summary>Where the chronicle is dropped; kept on-screen, like the dock tab.</summary>
        public static void MovePreview(Vector2 position)
        {
            if (!Editing || _text == null) return;

            PlaceAt(position);
            var corner = _text.rectTransform.position;
            // Stores the clamped top right corner as fractions of the screen, so the spot survives
            // a resolution change. For example, (1600, 900) on 1920x1080 becomes (0.833, 0.833).
            _draftPosition = new Vector2(corner.x / Screen.width, corner.y / Screen.height);
        }

        /// <summary>
        /// Keeps the whole panel on screen by clamping its top right corner between its own size
        /// and the screen edge. For example, a 330 wide panel asked for x = 100 lands at x = 330.
        /// Sizes are capped at the screen so the clamp range is never inverted.
        /// </summary>
        private static void PlaceAt(Vector2 position)
        {
            var rect = _text.rectTransform;
            var width = Mathf.Min(Screen.width, rect.rect.width * Mathf.Abs(rect.lossyScale.x));
            var height = Mathf.Min(Screen.height, rect.rect.height * Mathf.Abs(rect.lossyScale.y));
            rect.position = new Vector3(
                Mathf.Clamp(position.x, width, Screen.width),
                Mathf.Clamp(position.y, height, Screen.height),
                rect.position.z);
        }

        private static void Place()
        {
            _mapUsed = false;
            var saved = Editing ? _draftPosition : new Vector2(ModConfig.ChronicleX.Value, ModConfig.ChronicleY.Value);
            // A negative coordinate marks "not placed by the player", so automatic placement
            // applies.
            if (saved.x >= 0f && saved.y >= 0f)
            {
                PlaceAt(new Vector2(saved.x * Screen.width, saved.y * Screen.height));
                return;
            }

            var rect = _text.rectTransform;
            // The small minimap lives at the top right; put the panel beneath it when it is there,
            // otherwise just below the top right corner.
            var mini = Minimap.instance != null && Minimap.instance.m_smallRoot != null && Minimap.instance.m_smallRoot.activeInHierarchy
                ? Minimap.instance.m_smallRoot.GetComponent<RectTransform>() : null;
            if (mini != null)
            {
                // Unity returns the corners as bottom left, top left, top right and bottom right,
                // so index 3 is the bottom right.
                mini.GetWorldCorners(MapCorners);
                // Only follow the map when its corner lies on-screen, in the upper right.
                var corner = MapCorners[3]; // bottom right
                // The 1 pixel allowance tolerates rounding at the screen edge. A map outside this
                // area falls through to the fixed default spot.
                if (corner.x > Screen.width * 0.5f && corner.x <= Screen.width + 1f && corner.y > Screen.height * 0.3f && corner.y <= Screen.height + 1f)
                {
                    PlaceAt(new Vector2(corner.x, corner.y - 10f * rect.lossyScale.y));
                    _mapUsed = true;
                    return;
                }
            }

            // Fallback: top right corner 20 pixels in from the right edge and at 72% of the screen
            // height.
            PlaceAt(new Vector2(Screen.width - 20f, Screen.height * 0.72f));
        }

        /// <summary>
        /// The day is truncated to a whole number before display.
        /// </summary>
        private static string Heading(WorldState state)
            => $"<color=#FFA13C>{Texts.Get("ui_chronicle")} · {Texts.Get("ui_day", ((int) state.Day).ToString())}</color>";

        public static string Compose()
        {
            var sim = SimHost.Sim;
            var state = sim.State;
            var lines = new StringBuilder();

            lines.AppendLine(Heading(state));

            // 1. up to two wars under way between factions still standing
            int warLines = 0;
            // Only pairs with j greater than i are visited, so each pair of factions is listed
            // once, and both loops stop after two wars.
            for (var i = 0; i < state.Factions.Count && warLines < 2; i++)
            {
                for (var j = i + 1; j < state.Factions.Count && warLines < 2; j++)
                {
                    var a = state.Factions[i];
                    var b = state.Factions[j];
                    if (a.Eliminated || b.Eliminated || !sim.AreAtWar(a.Id, b.Id)) continue;
                    lines.AppendLine($"<color=#FF6A5A>{Texts.Get("tr_War")}: {Texts.FactionName(a)} / {Texts.FactionName(b)}</color>");
                    warLines++;
                }
            }

            // 2. the forecast for the nearest steading the player has discovered, within 2500 m
            var pos = Player.m_localPlayer.transform.position;
            Settlement nearest = null;
            // Starting the best distance at 2500 means only settlements closer than that can win.
            // Distance is measured on the ground plane, ignoring height.
            var within = 2500f;
            // A player with no discovery entry gets no forecast section.
            if (state.Discovered.TryGetValue(Player.m_localPlayer.GetPlayerID(), out var known))
            {
                foreach (var id in known)
                {
                    var s = state.GetSettlement(id);
                    if (s == null || s.Destroyed) continue;
                    var d = Utils.DistanceXZ(pos, new Vector3(s.Pos.X, 0f, s.Pos.Z));
                    if (d < within) { within = d; nearest = s; }
                }
            }
            if (nearest != null)
            {
                var foreLines = Forecast.ForSettlement(sim, nearest);
                for (var i = 0; i < foreLines.Count; i++)
                    lines.AppendLine(i == 0 ? $"<color=#FFE9A8>{foreLines[i].Text}</color>" : Colour(foreLines[i]));
            }

            // 3. a different faction every few seconds, other than the nearest steading's own
            var others = new List<Faction>();
            foreach (var f in state.Factions)
            {
                // Leaves out the nearest settlement's own faction, since its forecast is already
                // shown.
                if (!f.Eliminated && (nearest == null || f.Id != nearest.FactionId)) others.Add(f);
            }
            if (others.Count > 0)
            {
                // The index advances once every seven seconds and wraps. For example, at 30 s with
                // three factions it is 4 mod 3 = 1. Because redraws happen every three seconds, a
                // switch can appear up to three seconds late.
                var faction = others[(int) (Time.unscaledTime / RotateSeconds) % others.Count];
                lines.AppendLine($"<color=#FFA13C>{Texts.Get("hud_elsewhere")}</color>");
                lines.AppendLine(Colour(Forecast.ForFaction(sim, faction)));
            }

            // 4. the newest of what the world is doing, leaving out construction and trade
            var news = 0;
            // Walks backwards from the newest entry and stops after two kept events. The news
            // heading is added only before the first one.
            for (var i = state.Chronicle.Count - 1; i >= 0 && news < 2; i--)
            {
                var evt = state.Chronicle[i];
                if (evt.Kind == EventKind.BuildingStarted || evt.Kind == EventKind.BuildingCompleted || evt.Kind == EventKind.TradeCaravan) continue;
                if (news == 0) lines.AppendLine($"<color=#FFA13C>{Texts.Get("hud_news")}</color>");
                lines.AppendLine($"<color=#CCCCCC>{Texts.Describe(evt, state)}</color>");
                news++;
            }

            // Removes the trailing newline left by the last AppendLine.
            return lines.ToString().TrimEnd();
        }

        private static string Colour(Forecast.Line line)
        {
            var colour = line.Mood == Forecast.Mood.Trouble ? "#FFA64A" : line.Mood == Forecast.Mood.Good ? "#A8E890" : "#E6E6E6";
            return $"<color={colour}>{line.Text}</color>";
        }

        /// <summary>
        /// A reused buffer, so placing the panel does not allocate a corner array each time.
        /// </summary>
        private static readonly Vector3[] MapCorners = new Vector3[4];
    }

    /// <summary>Drops the chronicle where the player wants it, like the dock tab.</summary>
    internal sealed class ChronicleDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        /// <summary>
        /// The gap between the panel's corner and the press point, so the panel moves with the
        /// pointer instead of jumping its corner onto it.
        /// </summary>
        private Vector2 _offset;

        public void OnBeginDrag(PointerEventData eventData)
            => _offset = (Vector2) transform.position - eventData.pressPosition;

        public void OnDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            HudWidget.MovePreview(eventData.position + _offset);
        }
    }
}
