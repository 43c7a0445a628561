/*
 * Builds and runs a tabbed settings panel whose buttons flip or cycle config entries and then
 * redraw themselves. BuildPages registers the pages and rows once, and Build makes the panel on
 * the first Open. Every Refresh destroys and recreates all buttons from the current page's rows,
 * so each label shows its entry's present value. Every panel click goes through one shared wrapper
 * that runs the row's action and then refreshes if the panel is still open. While the chronicle
 * widget is being placed, a separate bar hides the panel until Save, Cancel or Escape brings it
 * back. Update must be called repeatedly: it creates the inventory icon once it can and handles
 * Escape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;
using LivingFactions.Core;

namespace LivingFactions
{
    // The in-game face of the mod: an icon beside the inventory tabs opens a
    // panel that lists the mod's settings and edits the same config entries.
    // Built with plain Unity UI through Jotunn's GUIManager.
    internal static class ModMenu
    {
        // A Row reads its own label again on every pass through Refresh, and
        // runs Click on its GameObject's onClick listener.
        public class Row
        {
            /// <summary>
            /// Called anew on every Refresh and every console report, so it should read the entry's
            /// current value rather than a value captured once.
            /// </summary>
            public Func<string> Label;
            /// <summary>
            /// Runs through the wrapper in Button, which refreshes the panel afterwards; extra
            /// actions can be appended with += and run in order.
            /// </summary>
            public Action Click;
        }

        /// <summary>
        /// A tab. The title key names the tab, an optional note key fills the line above Close, and
        /// Rows holds its buttons in display order.
        /// </summary>
        public class Page
        {
            public string TitleKey;
            public string NoteKey;
            public readonly List<Row> Rows = new List<Row>();
        }

        /// <summary>
        /// Filled once by BuildPages and never cleared; a page's position here is its tab position
        /// and the number the console's page command takes.
        /// </summary>
        private static readonly List<Page> Pages = new List<Page>();

        private const float Width = 700f;
        private const float Height = 690f;

        /// <summary>
        /// Refresh does not draw rows beyond this many, though the console report still lists them
        /// and can click them. At 36 units apart starting 140 below the top, the thirteenth row
        /// sits 572 down in the 690-high panel.
        /// </summary>
        private const int MaxRows = 13;

        /// <summary>
        /// Created by Build on the first successful Open and then reused; closing hides it rather
        /// than destroying it.
        /// </summary>
        private static GameObject _panel;
        private static GameObject _icon;
        private static Text _title;
        private static Text _note;
        /// <summary>
        /// Built on the first chronicle edit; the Text fields below are its labels, rewritten each
        /// time editing begins.
        /// </summary>
        private static RectTransform _chronicleEditor;
        private static Text _chronicleAction;
        private static Text _chronicleHint;
        private static Text _chronicleSave;
        private static Text _chronicleCancel;
        /// <summary>
        /// Every button Refresh made on the panel, tabs and Close included, so the next Refresh can
        /// destroy them all.
        /// </summary>
        private static readonly List<GameObject> Buttons = new List<GameObject>();
        /// <summary>
        /// Survives closing, so the panel reopens on the last tab; Refresh clamps it into range
        /// before use.
        /// </summary>
        private static int _page;

        public static bool IsOpen
        {
            get { return _panel != null && _panel.activeSelf; }
        }

        /// <summary>
        /// Pages appear as tabs in the order added. BuildPages adds nothing once any page exists,
        /// so a page added before the first Open replaces the built-in set.
        /// </summary>
        public static Page AddPage(string titleKey, string noteKey = null)
        {
            Page page = new Page { TitleKey = titleKey, NoteKey = noteKey };
            Pages.Add(page);
            return page;
        }

        public static void Toggle(Page page, string key, ConfigEntry<bool> entry)
        {
            // The label is the key's text followed by the localised on or off word in one of two
            // colours; a click inverts the entry.
            page.Rows.Add(new Row
            {
                Label = () => Texts.Get(key) + ":  " + (entry.Value ? "<color=#9BE36A>" + Texts.Get("menu_on") + "</color>"
                    : "<color=#FF8A7A>" + Texts.Get("menu_off") + "</color>"),
                Click = () => entry.Value = !entry.Value,
            });
        }

        // Cycles through the values that make sense on their own, rather than
        // trying to offer every point the slider in cfg would.
        public static void Choice<T>(Page page, string key, ConfigEntry<T> entry, T[] values,
            Func<T, string> show = null)
        {
            page.Rows.Add(new Row
            {
                Label = () => Texts.Get(key) + ":  <color=#FFD27F>"
                    + (show != null ? show(entry.Value) : Convert.ToString(entry.Value, CultureInfo.InvariantCulture)) + "</color>",
                Click = () =>
                {
                    // FindIndex gives -1 when the current value is not in the list, so the next
                    // step picks the first value. With 6, 10, 14, 20, 30: at 30 the index is 4 and
                    // (4 + 1) % 5 wraps to 6; a hand-set 12 also becomes 6.
                    int index = Array.FindIndex(values, v => EqualityComparer<T>.Default.Equals(v, entry.Value));
                    entry.Value = values[(index + 1) % values.Length];
                },
            });
        }

        // Language first. Its Click runs after Choice's own, so ApplyLanguage
        // sees the new value.
        private static void BuildPages()
        {
            // Open calls this every time, so this check keeps rows from being registered twice.
            if (Pages.Count > 0) return;

            Page general = AddPage("menu_page_general");
            Choice(general, "opt_language", ModConfig.Language,
                new string[] { "auto", "en", "ru", "pl", "de", "fr", "es", "pt" },
                v => Texts.Get("lang_" + v));
            // Targets the row Choice has just added, so this line must stay directly after the
            // language Choice.
            general.Rows[general.Rows.Count - 1].Click += ApplyLanguage;
            Toggle(general, "opt_hud", ModConfig.HudWidget);
            Toggle(general, "opt_messages", ModConfig.ShowChronicleMessages);
            general.Rows.Add(new Row { Label = () => Texts.Get("menu_chronicle_edit"), Click = EditChronicle });

            Page life = AddPage("menu_page_life");
            Toggle(life, "opt_work", ModConfig.VisibleWork);
            Toggle(life, "opt_felling", ModConfig.TreeFelling);
            Toggle(life, "opt_errands", ModConfig.Errands);
            Toggle(life, "opt_sleep", ModConfig.NightSleep);
            Toggle(life, "opt_watch", ModConfig.NightWatchOn);
            Choice(life, "opt_night_attack", ModConfig.NightAttackChance,
                new float[] { 0f, 0.25f, 0.57f, 0.8f, 1f }, v => Mathf.RoundToInt(v * 100f) + "%");
            Choice(life, "opt_rep_decay", ModConfig.ReputationDecay,
                new float[] { 0f, 0.25f, 0.5f, 1f, 2f }, v => Mathf.RoundToInt(v * 100f) + "%");
            Toggle(life, "opt_tower", ModConfig.TowerGuards);
            Toggle(life, "opt_archers", ModConfig.Archers);
            Choice(life, "opt_npcs", ModConfig.MaxVisibleNpcs,
                new int[] { 6, 10, 14, 20, 30 });

            Page world = AddPage("menu_page_world");
            Toggle(world, "opt_map_zones", ModConfig.MapZones);
            Toggle(world, "opt_map_all", ModConfig.MapShowAll);
            Toggle(world, "opt_map_npcs", ModConfig.MapNpcs);
            Toggle(world, "opt_roads", ModConfig.Roads);
            Toggle(world, "opt_lamps", ModConfig.RoadLamps);
            Choice(world, "opt_road_reach", ModConfig.RoadReach,
                new float[] { 0f, 800f, 1500f, 2500f, 5000f },
                v => v.ToString("0") + " m");
            Toggle(world, "opt_caravans", ModConfig.Caravans);
            Toggle(world, "opt_raids", ModConfig.StagedRaids);
            Toggle(world, "opt_chests", ModConfig.ChestsOn);
            Toggle(world, "opt_loot_sweep", ModConfig.LootSweep);
            Toggle(world, "opt_trade", ModConfig.TradeOn);
            Toggle(world, "opt_relics", ModConfig.Relics);
            Toggle(world, "opt_hire", ModConfig.Mercenaries);

            // This page carries a note key, which Refresh prints above the Close button.
            Page sim = AddPage("menu_page_sim", "menu_note_reload");
            Choice(sim, "opt_pace", ModConfig.Pace, new float[] { 0.5f, 1f, 2f, 4f },
                v => "x" + v.ToString("0.#", CultureInfo.InvariantCulture));
            Toggle(sim, "opt_wars", ModConfig.Wars);
            Toggle(sim, "opt_races", ModConfig.RaceFactions);
        }

        // Resolves the configured language, with the game's own as fallback.
        private static void ApplyLanguage()
        {
            // When Localization.instance is absent, null is passed as the game's language.
            Texts.Lang = Texts.Resolve(ModConfig.Language.Value,
                Localization.instance != null ? Localization.instance.GetSelectedLanguage() : null);
            // Items and faction members that already exist are renamed, so their names follow the
            // new language; the panel's own labels are redrawn by the Refresh that follows the
            // click.
            CustomItems.Rename();
            foreach (FactionMember member in FactionMember.All)
                member.Rename();
        }

        public static void Open()
        {
            // While the chronicle is being placed the panel stays hidden; only FinishChronicleEdit
            // or Close ends that state.
            if (HudWidget.Editing)
                return;
            BuildPages();
            // Build fails while GUIManager or its front canvas is not ready; Open then does
            // nothing and can simply be called again.
            if (_panel == null && !Build()) return;
            // The inventory is (mostly) a full-screen panel: it would sit on top.
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
            // Paired with the BlockInput(false) in Close, so asked for only when the panel opens.
            if (!IsOpen) GUIManager.BlockInput(true);
            _panel.SetActive(true);
            Refresh();
        }

        public static void Close()
        {
            // Goes on when either the panel or the chronicle editor is showing, so Close also ends
            // an edit.
            if (!IsOpen && !HudWidget.Editing)
                return;
            // An edit in progress is discarded, never saved, when the whole menu closes.
            HudWidget.EndEdit(false);
            if (_chronicleEditor != null)
                _chronicleEditor.gameObject.SetActive(false);
            if (_panel != null) _panel.SetActive(false);
            GUIManager.BlockInput(false);
        }

        public static void Update()
        {
            // Called every time, since the icon can only be made once the inventory and scene
            // exist.
            EnsureIcon();
            if (HudWidget.Editing)
            {
                // If editing is no longer allowed or its UI objects are gone, the whole menu
                // closes, which ends the edit unsaved.
                if (!HudWidget.CanEdit || _chronicleEditor == null || _panel == null)
                {
                    Close();
                    return;
                }
                // Escape here cancels the placement and returns to the panel instead of closing
                // the menu.
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    FinishChronicleEdit(false);
                    return;
                }
                // Evaluated on every call, so the bar switches screen edges as soon as the widget
                // is dragged across the middle.
                PlaceChronicleEditor();
                return;
            }
            if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
                Close();
        }

        private static void EditChronicle()
        {
            // When editing is not allowed, nothing happens; the panel is still open, so the Button
            // wrapper simply refreshes it.
            if (!HudWidget.CanEdit)
                return;
            if (_chronicleEditor == null)
                BuildChronicleEditor();
            HudWidget.BeginEdit();
            // Hiding the panel makes IsOpen false, so the Button wrapper skips its Refresh after
            // this click.
            _panel.SetActive(false);
            _chronicleEditor.gameObject.SetActive(true);
            _chronicleEditor.SetAsLastSibling();
            _chronicleHint.text = Texts.Get("menu_chronicle_drag");
            _chronicleSave.text = Texts.Get("menu_save");
            _chronicleCancel.text = Texts.Get("menu_cancel");
            RefreshChronicleAction();
            PlaceChronicleEditor();
        }

        private static void BuildChronicleEditor()
        {
            Vector2 center = new Vector2(0.5f, 1f);
            _chronicleEditor = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                center, center, Vector2.zero, 630f, 116f, false).transform as RectTransform;
            _chronicleHint = GUIManager.Instance.CreateText("", _chronicleEditor.transform, center, center,
                new Vector2(0f, -35f), GUIManager.Instance.AveriaSerifBold, 18, Color.white, true, Color.black,
                580f, 28f, false).GetComponent<Text>();
            _chronicleHint.alignment = TextAnchor.MiddleCenter;
            // The left button folds or unfolds the widget at once and relabels itself to match the
            // new state.
            _chronicleAction = ChronicleButton(-190f, delegate
            {
                HudWidget.ToggleCollapsed();
                RefreshChronicleAction();
            });
            _chronicleSave = ChronicleButton(0f, delegate { FinishChronicleEdit(true); });
            _chronicleCancel = ChronicleButton(190f, delegate { FinishChronicleEdit(false); });
        }

        private static Text ChronicleButton(float x, Action click)
        {
            Vector2 bottom = new Vector2(0.5f, 0f);
            GameObject button = GUIManager.Instance.CreateButton("", _chronicleEditor.transform, bottom, bottom,
                new Vector2(x, 35f), 176f, 32f);
            // These buttons skip the IsOpen check in Button, because the panel is hidden while
            // they are used.
            button.GetComponent<Button>().onClick.AddListener(delegate { click(); });
            return button.GetComponentInChildren<Text>();
        }

        private static void RefreshChronicleAction()
        {
            _chronicleAction.text = Texts.Get(HudWidget.Collapsed ? "menu_chronicle_expand" : "menu_chronicle_fold");
        }

        private static void PlaceChronicleEditor()
        {
            // The bar goes to the edge away from the widget: the top when the widget is on the
            // lower half, the bottom otherwise, 12 units in from that edge.
            Vector2 anchor = new Vector2(0.5f, HudWidget.OnLowerHalf ? 1f : 0f);
            Vector2 position = new Vector2(0f, anchor.y == 1f ? -12f : 12f);
            // Leaves the transform untouched when nothing changed, since this runs on every Update
            // during editing.
            if (_chronicleEditor.anchorMin == anchor && _chronicleEditor.anchoredPosition == position)
                return;
            _chronicleEditor.anchorMin = _chronicleEditor.anchorMax = _chronicleEditor.pivot = anchor;
            _chronicleEditor.anchoredPosition = position;
        }

        private static void FinishChronicleEdit(bool save)
        {
            // Saves or discards the placement, then shows the panel again with fresh labels.
            HudWidget.EndEdit(save);
            _chronicleEditor.gameObject.SetActive(false);
            _panel.SetActive(true);
            Refresh();
        }

        private static bool Build()
        {
            // Returns false without building anything while Jotunn's GUI is not ready.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return false;
            Vector2 center = new Vector2(0.5f, 0.5f);
            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 bottom = new Vector2(0.5f, 0f);

            _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                center, center, Vector2.zero, Width, Height, false);
            Font font = GUIManager.Instance.AveriaSerifBold;

            _title = GUIManager.Instance.CreateText("", _panel.transform, top, top, new Vector2(0f, -46f),
                font, 24, GUIManager.Instance.ValheimOrange, true, Color.black, 640f, 40f, false).GetComponent<Text>();
            _title.alignment = TextAnchor.MiddleCenter;

            // The note sits 84 above the bottom, just over the Close button at 44; the bold font
            // is used when AveriaSerif is missing.
            _note = GUIManager.Instance.CreateText("", _panel.transform, bottom, bottom, new Vector2(0f, 84f),
                GUIManager.Instance.AveriaSerif ?? font, 15, new Color(1f, 0.82f, 0.5f), true, Color.black,
                610f, 40f, false).GetComponent<Text>();
            _note.alignment = TextAnchor.MiddleCenter;

            // Starts hidden; Open shows it and fills it through Refresh.
            _panel.SetActive(false);
            return true;
        }

        private static GameObject Button(string label, Vector2 anchor, Vector2 pos, float width, Action click)
        {
            GameObject go = GUIManager.Instance.CreateButton(label, _panel.transform, anchor, anchor, pos, width, 32f);
            go.GetComponent<Button>().onClick.AddListener(delegate
            {
                // Ignores clicks that arrive after the panel was hidden.
                if (!IsOpen) return;
                click();
                // Skipped when the click closed or hid the panel, as Close and EditChronicle do.
                if (IsOpen) Refresh();
            });
            // Needed for the colour tags in the labels.
            Text text = go.GetComponentInChildren<Text>();
            if (text != null) text.supportRichText = true;
            Buttons.Add(go);
            return go;
        }

        private static void Refresh()
        {
            foreach (GameObject go in Buttons)
                UnityEngine.Object.Destroy(go);
            Buttons.Clear();

            // Keeps a page set from the console in range: with four pages, 9 becomes 3 and -1
            // becomes 0.
            _page = Mathf.Clamp(_page, 0, Pages.Count - 1);
            Page page = Pages[_page];
            _title.text = "Living Factions 0.8.1 — " + Texts.Get("menu_title");
            _note.text = page.NoteKey != null ? Texts.Get(page.NoteKey) : "";

            Vector2 top = new Vector2(0.5f, 1f);
            Vector2 bottom = new Vector2(0.5f, 0f);

            // One tab per page, so a choice is made where it is explained.
            float step = Mathf.Min(170f, 630f / Pages.Count);
            for (int p = 0; p < Pages.Count; p++)
            {
                // A copy made on each pass, so each tab's lambda captures its own page number
                // rather than the loop variable's final value.
                int index = p;
                string label = Texts.Get(Pages[p].TitleKey);
                Button(p == _page ? "<color=#FFA13C>" + label + "</color>" : label,
                    top, new Vector2((p - (Pages.Count - 1) * 0.5f) * step, -92f), step - 6f, () => _page = index);
            }

            for (int r = 0; r < page.Rows.Count && r < MaxRows; r++)
            {
                Row row = page.Rows[r];
                // Label is called here, so each redraw shows the entry's current value.
                Button(row.Label(), top, new Vector2(0f, -140f - r * 36f), 590f, row.Click);
            }

            Button(Texts.Get("menu_close"), bottom, new Vector2(0f, 44f), 220f, Close);
        }

        // ----- the button by the inventory tabs -------------------------

        private static void EnsureIcon()
        {
            // Unity's null test is also true once the icon was destroyed along with its parent, so
            // a new one is made then.
            if (_icon != null) return;
            // Until the inventory, its player area and the scene exist, nothing is made and the
            // next Update tries again.
            if (InventoryGui.instance == null || InventoryGui.instance.m_player == null || ZNetScene.instance == null)
                return;

            Transform parent = InventoryGui.instance.m_player;
            _icon = new GameObject("lf_menu_icon", typeof(RectTransform), typeof(Image), typeof(Button));
            _icon.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)_icon.transform;
            // Anchored at the parent's top-right corner with a top-left pivot, so the icon's left
            // edge starts 64 units beyond the parent's right edge.
            rect.anchorMax = rect.anchorMin = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = new Vector2(64f, -8f);   // off the player icon, right of the tabs
            rect.sizeDelta = new Vector2(48f, 48f);
            _icon.GetComponent<Image>().color = new Color(0.10f, 0.07f, 0.04f, 0.85f);

            GameObject picture = new GameObject("picture", typeof(RectTransform), typeof(Image));
            picture.transform.SetParent(_icon.transform, false);
            RectTransform pr = (RectTransform)picture.transform;
            pr.anchorMin = Vector2.zero; pr.anchorMax = Vector2.one;
            // Inset 4 units on every side, leaving a border of the icon's own darker image around
            // it.
            pr.offsetMin = new Vector2(4f, 4f); pr.offsetMax = new Vector2(-4f, -4f);
            Image img = picture.GetComponent<Image>();
            // Lets clicks fall through to the icon's Button.
            img.raycastTarget = false;
            img.color = new Color(0.22f, 0.15f, 0.08f, 1f);

            if (GUIManager.Instance != null)
            {
                GameObject letters = GUIManager.Instance.CreateText("LF", _icon.transform,
                    new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero,
                    GUIManager.Instance.AveriaSerifBold, 24, GUIManager.Instance.ValheimOrange, true, Color.black,
                    48f, 40f, false);
                Text text = letters.GetComponent<Text>();
                text.alignment = TextAnchor.MiddleCenter;
                // A raycast here would land on this label, which has no
                // listener of its own, instead of passing through to the
                // button underneath it.
                text.raycastTarget = false;
            }

            _icon.GetComponent<Button>().onClick.AddListener(Open);

            // Hangs a tooltip from an element Valheim already has, so it
            // comes out looking exactly like every vanilla one.
            UITooltip alive = null;
            // Takes the first tooltip, inactive ones included, that has a prefab; when none has
            // one, the icon gets no tooltip.
            foreach (UITooltip tip in InventoryGui.instance.GetComponentsInChildren<UITooltip>(true))
            {
                if (tip.m_tooltipPrefab != null) { alive = tip; break; }
            }
            if (alive != null)
            {
                UITooltip tip = _icon.AddComponent<UITooltip>();
                tip.m_tooltipPrefab = alive.m_tooltipPrefab;
                tip.m_text = "Living Factions";       // plain text needs no localisation
            }
        }

        // A short console view of the panel.
        public static string DevCommand(string[] argv)
        {
            // Without a subcommand it only reports; an unknown subcommand also just reports.
            string sub = argv.Length > 1 ? argv[1] : "state";
            // The page and click subcommands act only while the panel is open; otherwise they are
            // ignored and the report below still comes back.
            if (sub == "open") Open();
            else if (sub == "close") Close();
            else if (sub == "page" && argv.Length > 2 && IsOpen) { _page = int.Parse(argv[2]); Refresh(); }
            else if (sub == "click" && argv.Length > 2 && IsOpen)
            {
                Page current = Pages[_page];
                int rowIndex = int.Parse(argv[2]);
                // An index at or past MaxRows can still be clicked here, though the panel does not
                // draw that row.
                if (rowIndex < 0 || rowIndex >= current.Rows.Count)
                    return "no such row";
                current.Rows[rowIndex].Click();
                if (IsOpen) Refresh();
            }
            // While the chronicle is being placed, the reply is only the drag hint.
            if (HudWidget.Editing)
                return Texts.Get("menu_chronicle_drag");
            if (!IsOpen)
                return "menu closed, icon " + (_icon != null ? "present" : "absent");
            StringBuilder sb = new StringBuilder("[" + Texts.Get(Pages[_page].TitleKey) + "] of " + Pages.Count
                + " pages, icon " + (_icon != null ? "present" : "absent")
                + ", rows " + Mathf.Min(Pages[_page].Rows.Count, MaxRows) + " of " + Pages[_page].Rows.Count + " shown\n");
            // Lists every row, not only the drawn ones, with the non-greedy pattern stripping the
            // colour tags, so a Toggle row reads as its key's text, a colon and the plain on or
            // off word.
            for (int i = 0; i < Pages[_page].Rows.Count; i++)
                sb.AppendLine("  " + i + ": " + Regex.Replace(Pages[_page].Rows[i].Label(), "<.*?>", ""));
            return sb.ToString().TrimEnd();
        }
    }
}
