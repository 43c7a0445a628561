/*
 * Builds a settings window from a fixed set of pages whose rows are closures over config entries,
 * and hangs an icon button on the inventory screen that opens it. Pages are defined once on the
 * first Open, and the panel is created once through Jotunn's GUIManager and hidden between uses.
 * Each Refresh destroys every button and recreates the tabs, the rows of the current page and the
 * close button, so labels show current values. A button click runs its action and then Refresh,
 * and DevCommand reaches the same actions from text commands.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LivingFactions;

// The settings button in the inventory screen and the settings window behind it.
// A window with tab pages: each page is a list of rows, one row a setting. Config-backed
// rows save themselves as they are changed.
internal static class ModMenu
{
    /// <summary>
    /// Label is called anew on every Refresh, so it reads the entry's value at draw time. Click may
    /// hold several chained actions.
    /// </summary>
    public class Row
    {
        public Func<string> Label;
        public Action Click;
    }

    public class Page
    {
        /// <summary>
        /// TitleKey and NoteKey are keys for Texts.Get. A null NoteKey leaves the note line empty.
        /// </summary>
        public string TitleKey;
        public string NoteKey;
        public readonly List<Row> Rows = new List<Row>();
    }

    /// <summary>
    /// Static and filled once. The order pages are added in is the left-to-right order of their
    /// tabs.
    /// </summary>
    private static readonly List<Page> Pages = new List<Page>();

    public static Page AddPage(string titleKey, string noteKey = null)
    {
        var page = new Page { TitleKey = titleKey, NoteKey = noteKey };
        Pages.Add(page);
        return page;
    }

    /// <summary>
    /// The label joins the translated key with a coloured on or off word. Click negates the value,
    /// and the menu redraws afterwards so the label follows.
    /// </summary>
    public static void Toggle(Page page, string key, ConfigEntry<bool> entry)
    {
        page.Rows.Add(new Row
        {
            Label = () => Texts.Get(key) + ":  " + (entry.Value
                ? "<color=#9BE36A>" + Texts.Get("menu_on") + "</color>"
                : "<color=#FF8A7A>" + Texts.Get("menu_off") + "</color>"),
            Click = () => entry.Value = !entry.Value,
        });
    }

    /// <summary>
    /// show formats the current value for the label. Without it, Convert.ToString with the
    /// invariant culture keeps 0.5 as "0.5" in any locale.
    /// </summary>
    public static void Choice<T>(Page page, string key, ConfigEntry<T> entry, T[] values, Func<T, string> show = null)
    {
        page.Rows.Add(new Row
        {
            Label = () => Texts.Get(key) + ":  <color=#FFD27F>" +
                (show != null ? show(entry.Value) : Convert.ToString(entry.Value, System.Globalization.CultureInfo.InvariantCulture))
                + "</color>",
            Click = () =>
            {
                // Finds the current value in the list and steps to the next one, wrapping at the
                // end. NightAttackChance at 0.57 is index 2 and becomes 0.8, and 1 wraps back to
                // 0. A value not in the list gives index -1, so the next click selects values[0].
                int i = Array.FindIndex(values, v => EqualityComparer<T>.Default.Equals(v, entry.Value));
                entry.Value = values[(i + 1) % values.Length];
            },
        });
    }

    private static void BuildPages()
    {
        // Pages persists across opens, so this stops a second Open from adding every page again.
        if (Pages.Count > 0)
        {
            return;
        }

        var general = AddPage("menu_page_general");
        Choice(general, "opt_language", ModConfig.Language,
            new[] { "auto", "en", "ru", "pl", "de", "fr", "es", "pt" },
            v => Texts.Get("lang_" + v));
        // Appends ApplyLanguage to the language row's Click. Because it runs after the row has
        // already stored the next code, it resolves the new choice.
        general.Rows[general.Rows.Count - 1].Click += ApplyLanguage;
        Toggle(general, "opt_hud", ModConfig.HudWidget);
        Toggle(general, "opt_messages", ModConfig.ShowChronicleMessages);

        var life = AddPage("menu_page_life");
        Toggle(life, "opt_work", ModConfig.VisibleWork);
        Toggle(life, "opt_felling", ModConfig.TreeFelling);
        Toggle(life, "opt_errands", ModConfig.Errands);
        Toggle(life, "opt_sleep", ModConfig.NightSleep);
        Toggle(life, "opt_watch", ModConfig.NightWatchOn);
        // Shown as a rounded percentage, so 0.57 reads as 57%.
        Choice(life, "opt_night_attack", ModConfig.NightAttackChance,
            new[] { 0f, 0.25f, 0.57f, 0.8f, 1f },
            v => Mathf.RoundToInt(v * 100) + "%");
        Toggle(life, "opt_tower", ModConfig.TowerGuards);
        Toggle(life, "opt_archers", ModConfig.Archers);
        Choice(life, "opt_npcs", ModConfig.MaxVisibleNpcs, new[] { 6, 10, 14, 20, 30 });

        var world = AddPage("menu_page_world");
        Toggle(world, "opt_map_zones", ModConfig.MapZones);
        Toggle(world, "opt_map_all", ModConfig.MapShowAll);
        Toggle(world, "opt_roads", ModConfig.Roads);
        Toggle(world, "opt_lamps", ModConfig.RoadLamps);
        // Format "0" drops decimals, so 1500 reads as "1500 m".
        Choice(world, "opt_road_reach", ModConfig.RoadReach, new[] { 0f, 800f, 1500f, 2500f, 5000f },
            v => v.ToString("0") + " m");
        Toggle(world, "opt_caravans", ModConfig.Caravans);
        Toggle(world, "opt_raids", ModConfig.StagedRaids);
        Toggle(world, "opt_chests", ModConfig.ChestsOn);
        Toggle(world, "opt_trade", ModConfig.TradeOn);
        Toggle(world, "opt_relics", ModConfig.Relics);
        Toggle(world, "opt_hire", ModConfig.Mercenaries);

        // The only page created with a note key.
        var sim = AddPage("menu_page_sim", "menu_note_reload");
        // Format "0.#" shows 0.5 as x0.5 and 2 as x2.
        Choice(sim, "opt_pace", ModConfig.Pace, new[] { 0.5f, 1f, 2f, 4f },
            v => "x" + v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
        Toggle(sim, "opt_wars", ModConfig.Wars);
        Toggle(sim, "opt_races", ModConfig.RaceFactions);
    }

    // Applied right away: the text language is resolved again and names are refreshed.
    private static void ApplyLanguage()
    {
        // Passes null as the game language when Localization has no instance yet. Renaming items
        // and every faction member afterwards makes visible names follow the new language.
        Texts.Lang = Texts.Resolve(ModConfig.Language.Value, Localization.instance != null ? Localization.instance.GetSelectedLanguage() : (string)null);
        CustomItems.Rename();
        foreach (FactionMember member in FactionMember.All)
        {
            member.Rename();
        }
    }

    /// <summary>
    /// Null until Build succeeds. Kept afterwards and only shown or hidden.
    /// </summary>
    private static GameObject _panel;
    private static GameObject _icon;
    private static Text _title, _note;
    /// <summary>
    /// Every button currently drawn, so Refresh can destroy them all before drawing again.
    /// </summary>
    private static readonly List<GameObject> Buttons = new List<GameObject>();
    /// <summary>
    /// Index of the shown page. Kept when the window closes, so reopening shows the same page.
    /// </summary>
    private static int _page;

    private const float Width = 700f, Height = 690f;
    /// <summary>
    /// Rows past the twelfth on a page are not drawn. The longest page here has eleven rows.
    /// </summary>
    private const int MaxRows = 12;

    public static bool IsOpen => _panel != null && _panel.activeSelf;

    /// <summary>
    /// If Build fails because Jotunn's GUI is not ready, _panel stays null and the next Open tries
    /// again. The inventory is hidden and input blocked before Refresh fills the panel.
    /// </summary>
    public static void Open()
    {
        BuildPages();
        if (_panel == null)
        {
            if (!Build())
            {
                return;
            }
        }
        if (InventoryGui.instance != null && InventoryGui.IsVisible())
        {
            InventoryGui.instance.Hide();
        }
        _panel.SetActive(true);
        GUIManager.BlockInput(true);
        Refresh();
    }

    public static void Close()
    {
        // Returning when already closed keeps BlockInput(false) from running without a matching
        // BlockInput(true).
        if (!IsOpen)
        {
            return;
        }
        _panel.SetActive(false);
        GUIManager.BlockInput(false);
    }

    // The icon is added lazily, during a frame where the inventory screen is open,
    // so its player-info window already exists to attach to.
    public static void Update()
    {
        EnsureIcon();
        // Escape is acted on only while the window is open.
        if (IsOpen && Input.GetKeyDown(KeyCode.Escape))
        {
            Close();
        }
    }

    /// <summary>
    /// Returns false without creating anything when GUIManager or its front canvas is missing. The
    /// title and note start empty, because Refresh fills them.
    /// </summary>
    private static bool Build()
    {
        if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null)
        {
            return false;
        }

        Vector2 center = new Vector2(0.5f, 0.5f);
        _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
            center, center, Vector2.zero, Width, Height, false);

        Font serif = GUIManager.Instance.AveriaSerifBold;
        Vector2 top = new Vector2(0.5f, 1f);
        _title = GUIManager.Instance.CreateText("", _panel.transform, top, top,
            new Vector2(0f, -46f), serif, 24, GUIManager.Instance.ValheimOrange, true, Color.black, 640f, 40f, false)
            .GetComponent<Text>();
        _title.alignment = TextAnchor.MiddleCenter;

        Vector2 bottom = new Vector2(0.5f, 0f);
        _note = GUIManager.Instance.CreateText("", _panel.transform, bottom, bottom,
            new Vector2(0f, 84f), GUIManager.Instance.AveriaSerif ?? serif, 15,
            new Color(1f, 0.82f, 0.5f), true, Color.black, 610f, 40f, false).GetComponent<Text>();
        _note.alignment = TextAnchor.MiddleCenter;

        _panel.SetActive(false);
        return true;
    }

    /// <summary>
    /// Creates a 32-high button on the panel and records it in Buttons so the next Refresh removes
    /// it.
    /// </summary>
    private static GameObject Button(string label, Vector2 anchor, Vector2 pos, float width, Action click)
    {
        GameObject go = GUIManager.Instance.CreateButton(label, _panel.transform, anchor, anchor, pos, width, 32f);
        go.GetComponent<Button>().onClick.AddListener(() =>
        {
            // Ignores clicks while the window is hidden.
            if (!IsOpen)
            {
                return;
            }
            click();
            // Checked again because the action itself may be Close. Refresh then rebuilds every
            // button, including this one. Unity defers Destroy to the end of the frame, so the
            // running listener is not cut off.
            if (IsOpen)
            {
                Refresh();
            }
        });
        Text text = go.GetComponentInChildren<Text>();
        if (text != null)
        {
            text.supportRichText = true;
        }
        Buttons.Add(go);
        return go;
    }

    private static void Refresh()
    {
        foreach (GameObject go in Buttons)
        {
            UnityEngine.Object.Destroy(go);
        }
        Buttons.Clear();
        // Keeps the index valid when DevCommand sets an out-of-range page: with four pages, 9
        // becomes 3 and -2 becomes 0.
        _page = Mathf.Clamp(_page, 0, Pages.Count - 1);
        Page page = Pages[_page];

        _title.text = "Living Factions 0.6.5 — " + Texts.Get("menu_title");
        _note.text = page.NoteKey != null ? Texts.Get(page.NoteKey) : "";

        Vector2 top = new Vector2(0.5f, 1f), bottom = new Vector2(0.5f, 0f);
        // Tabs share 630 units of width, capped at 170 each. With four pages, each tab is 157.5
        // wide and 151.5 drawn, centred at x = -236.25, -78.75, 78.75 and 236.25.
        float tabWidth = Mathf.Min(170f, 630f / Pages.Count);
        for (int p = 0; p < Pages.Count; p++)
        {
            // Copied so each tab's closure captures its own page number, not the loop variable.
            int index = p;
            string tab = Texts.Get(Pages[p].TitleKey);
            Button(p == _page ? "<color=#FFA13C>" + tab + "</color>" : tab, top,
                new Vector2((p - (Pages.Count - 1) * 0.5f) * tabWidth, -92f), tabWidth - 6f, () => _page = index);
        }
        for (int r = 0; r < page.Rows.Count && r < MaxRows; r++)
        {
            Row row = page.Rows[r];
            // Rows are stacked 36 apart from y = -140, so row 10 sits at -500.
            Button(row.Label(), top, new Vector2(0f, -140f - r * 36f), 590f, row.Click);
        }

        Button(Texts.Get("menu_close"), bottom, new Vector2(0f, 44f), 220f, Close);
    }

    private static void EnsureIcon()
    {
        // Does nothing once the icon exists, or while the inventory's player panel or ZNetScene is
        // missing. It is retried on each Update until all are present.
        if (_icon != null || InventoryGui.instance == null || InventoryGui.instance.m_player == null
            || ZNetScene.instance == null)
        {
            return;
        }
        var host = InventoryGui.instance.m_player;
        _icon = new GameObject("lf_menu_icon", typeof(RectTransform), typeof(Image), typeof(Button));
        _icon.transform.SetParent(host, false);
        var rect = (RectTransform)_icon.transform;
        // Anchored to the host's top-right corner with a top-left pivot, so the 48-square icon
        // sits 64 to the right of that panel and 8 below its top edge.
        rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
        rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(64f, -8f);
        rect.sizeDelta = new Vector2(48f, 48f);
        _icon.GetComponent<Image>().color = new Color(0.10f, 0.07f, 0.04f, 0.85f);

        // An inner square in a lighter wood tone, inset from the icon's edge.
        var pic = new GameObject("picture", typeof(RectTransform), typeof(Image));
        pic.transform.SetParent(_icon.transform, false);
        var picRect = (RectTransform)pic.transform;
        picRect.anchorMin = Vector2.zero;
        picRect.anchorMax = Vector2.one;
        picRect.offsetMin = new Vector2(4f, 4f);
        picRect.offsetMax = new Vector2(-4f, -4f);
        var picImage = pic.GetComponent<Image>();
        // The inner image and the letters below do not take raycasts, so clicks fall through to
        // the Button on the outer image.
        picImage.raycastTarget = false;
        picImage.color = new Color(0.22f, 0.15f, 0.08f, 1f);

        // The LF letters in the game's orange as the icon's face.
        if (GUIManager.Instance != null)
        {
            Text seal = GUIManager.Instance.CreateText("LF", _icon.transform, new Vector2(0.5f, 0.5f),
                new Vector2(0.5f, 0.5f), Vector2.zero, GUIManager.Instance.AveriaSerifBold, 24,
                GUIManager.Instance.ValheimOrange, true, Color.black, 48f, 40f, false).GetComponent<Text>();
            seal.alignment = TextAnchor.MiddleCenter;
            seal.raycastTarget = false;
        }
        _icon.GetComponent<Button>().onClick.AddListener(Open);

        // Copy the inventory screen's own tooltip so hovering explains the icon.
        UITooltip found = null;
        // Searches inactive children too. The first tooltip that has a prefab supplies it, and
        // without one the icon simply gets no tooltip.
        foreach (UITooltip tooltip in InventoryGui.instance.GetComponentsInChildren<UITooltip>(true))
        {
            if (tooltip.m_tooltipPrefab != null)
            {
                found = tooltip;
                break;
            }
        }
        if (found != null)
        {
            var own = _icon.AddComponent<UITooltip>();
            own.m_tooltipPrefab = found.m_tooltipPrefab;
            own.m_text = "Living Factions";
        }
    }

    // Dev bridge: dev menu open|close|page N|click N|state. Click runs a row by its
    // index in the rows of the current page.
    public static string DevCommand(string[] a)
    {
        // With no subcommand, or any unknown word, nothing changes and only the state report is
        // returned.
        string what = a.Length > 1 ? a[1] : "state";
        if (what == "open")
        {
            Open();
        }
        else if (what == "close")
        {
            Close();
        }
        else if (what == "page" && a.Length > 2 && IsOpen)
        {
            // Refresh clamps whatever number is given into the range of existing pages.
            _page = int.Parse(a[2]);
            Refresh();
        }
        else if (what == "click" && a.Length > 2 && IsOpen)
        {
            Page page = Pages[_page];
            int i = int.Parse(a[2]);
            // Unlike a button press, this returns early without redrawing.
            if (i < 0 || i >= page.Rows.Count) return "no such row";
            page.Rows[i].Click();
            Refresh();
        }
        // When closed, only the icon's presence is reported.
        if (!IsOpen)
        {
            return "menu closed, icon " + (_icon != null ? "present" : "absent");
        }
        var sb = new System.Text.StringBuilder(
            "[" + Texts.Get(Pages[_page].TitleKey) + "] of " + Pages.Count + " pages, icon " + (_icon != null ? "present" : "absent") + "\n");
        for (int i = 0; i < Pages[_page].Rows.Count; i++)
        {
            // The non-greedy pattern strips each rich-text tag on its own, leaving the row's plain
            // label text.
            sb.AppendLine("  " + i + ": " + System.Text.RegularExpressions.Regex.Replace(Pages[_page].Rows[i].Label(), "<.*?>", ""));
        }
        return sb.ToString().TrimEnd();
    }
}
