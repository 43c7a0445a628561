/*
 * Runs one static conversation panel that lets the local player deal with a single faction member
 * at a time. The panel is built once, on first use, and then only shown or hidden. Open stores the
 * member and the player in static fields and picks a greeting. Each button click runs its action
 * and then Refresh, which rebuilds the title, the body text and the whole button list from the
 * current page name and the simulation state. Pages change only by setting the page name, so the
 * next Refresh draws them. Update closes the window when the talk cannot go on, and DevCommand
 * presses the same buttons by index or label text and prints what is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Jotunn.Managers;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.UI;

namespace LivingFactions;

internal static class DiplomacyUI
{
    /// <summary>
    /// Panel size in pixels. The title, body and buttons below are placed by fixed offsets from the
    /// panel top, so changing this means re-checking those offsets.
    /// </summary>
    private const float Width = 680f;
    private const float Height = 680f;
    /// <summary>
    /// Height of the body text box. Text beyond it is cut off rather than scrolled, because Build
    /// sets vertical overflow to truncate.
    /// </summary>
    private const float BodyHeight = 240f;
    private static GameObject _panel;
    private static Text _title;
    private static Text _body;
    /// <summary>
    /// Buttons, Actions and Labels are parallel lists: index i in each refers to the same button,
    /// and every add or remove touches all three. DevCommand relies on this to click or match a
    /// button by index.
    /// </summary>
    private static readonly List<GameObject> Buttons = new();
    private static readonly List<System.Action> Actions = new();
    private static readonly List<string> Labels = new();
    /// <summary>
    /// The member being talked to, and null whenever the window is closed. Its talking state is set
    /// on open and cleared on close, or when Open switches to another member.
    /// </summary>
    private static FactionMember _npc;
    private static Player _player;
    /// <summary>
    /// Page that Refresh draws. Any name without its own case, "main" included, falls through to
    /// the main or envoy page.
    /// </summary>
    private static string _page = "main";
    /// <summary>
    /// The member's reply, drawn above the body. It is set by the greeting and by button actions
    /// and is kept across page changes until something overwrites it.
    /// </summary>
    private static string _note = "";
    /// <summary>
    /// Zero-based page of the wares list. It is reset only when entering wares from another page
    /// and is clamped on every draw.
    /// </summary>
    private static int _waresPage;
    /// <summary>
    /// Set only by DevCommand's open action. It lifts the distance check in Update, and Close
    /// clears it.
    /// </summary>
    private static bool _devOpened;
    /// <summary>
    /// Buttons start at -342 and step 32 pixels down, so the eleventh sits at -342 - 10 * 32 =
    /// -662, still inside the 680-pixel panel.
    /// </summary>
    private const int MaxButtons = 11;

    /// <summary>
    /// Also false before the panel has been built.
    /// </summary>
    public static bool IsOpen => _panel != null && _panel.activeSelf;

    public static void Open(FactionMember npc, Player player)
    {
        // Does nothing while the simulation is inactive or either party is missing. If Build fails
        // because the GUI is not ready, _panel stays null and a later call tries again.
        if (!SimHost.Active || npc == null || player == null) return;
        if (_panel == null && !Build()) return;
        // Opening a different member directly releases the previous one first, so two members are
        // never left marked as talking to this player.
        if (_npc != null && _npc != npc) _npc.SetTalking(null);
        _npc = npc;
        _player = player;
        npc.SetTalking(player);
        // Every open starts on the main page, even if the panel was already showing another page.
        _page = "main";
        Faction faction = SimHost.Sim.State.GetFaction(npc.FactionId);
        // Envoys always use their own greeting, and others greet by the standing key. With no
        // faction found the note is empty, so no reply line is drawn.
        _note = npc.Role == NpcRole.Envoy
                    ? Texts.Get("envoy_greet")
                    : faction != null
                        ? Texts.Get("greet_" + SimHost.Sim.GetStanding(faction, player.GetPlayerID()))
                        : "";
        // Input blocking is paired with the unblock in Close, so it is asked for only when the
        // panel opens, not again while it shows.
        if (!IsOpen) GUIManager.BlockInput(true);
        _panel.SetActive(true);
        Refresh();
    }

    public static void Close()
    {
        // The IsOpen guard keeps input from being unblocked twice and keeps a panel that was never
        // built from being touched.
        if (!IsOpen) return;
        _panel.SetActive(false);
        GUIManager.BlockInput(false);
        _devOpened = false;
        if (_npc != null) _npc.SetTalking(null);
        // _player is left as is, because Open always replaces it.
        _npc = null;
    }

    /// <summary>
    /// Runs every frame. ModMenu is updated first, even while this window is closed.
    /// </summary>
    public static void Update()
    {
        ModMenu.Update();
        if (!IsOpen) return;
        // Closes when the member or player is gone, the player dies, the simulation stops, Escape
        // is pressed, or the player is more than 8 units from the member. The distance check is
        // skipped for windows opened by DevCommand.
        if (_npc == null || _player == null || _player.IsDead() || !SimHost.Active ||
            (!_devOpened && Vector3.Distance(_npc.transform.position, _player.transform.position) > 8f) ||
            Input.GetKeyDown(KeyCode.Escape))
            Close();
    }

    private static bool Build()
    {
        // Returns false while the GUI manager or its front canvas does not exist yet. _panel then
        // stays null, so Open retries on the next call.
        if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return false;
        Vector2 center = new(0.5f, 0.5f);
        Vector2 top = new(0.5f, 1f);
        _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform,
                                                     center, center, Vector2.zero, Width, Height, false);
        Font bold = GUIManager.Instance.AveriaSerifBold;
        // Uses the bold font for the body when the regular one is missing.
        Font body = GUIManager.Instance.AveriaSerif ?? bold;
        // The title and the body are children of the panel and anchored to
        // its top, so their offsets are measured from the top of the panel,
        // not the top of the screen.
        _title = GUIManager.Instance.CreateText("", _panel.transform, top, top, new Vector2(0f, -48f),
                                                bold, 24, GUIManager.Instance.ValheimOrange, true, Color.black, 620f, 40f)
                           .GetComponent<Text>();
        _title.alignment = TextAnchor.MiddleCenter;
        _body = GUIManager.Instance.CreateText("", _panel.transform, top, top, new Vector2(0f, -194f),
                                               body, 17, Color.white, true, Color.black, 600f, BodyHeight)
                          .GetComponent<Text>();
        _body.alignment = TextAnchor.UpperLeft;
        _body.horizontalOverflow = HorizontalWrapMode.Wrap;
        _body.verticalOverflow = VerticalWrapMode.Truncate;
        // Built hidden; Open shows it.
        _panel.SetActive(false);
        return true;
    }

    private static void ClearButtons()
    {
        // Unity destroys objects at the end of the frame, but the lists are emptied at once, so
        // the buttons added next start again from slot 0.
        foreach (GameObject b in Buttons) UnityEngine.Object.Destroy(b);
        Buttons.Clear(); Actions.Clear(); Labels.Clear();
    }

    // Past MaxButtons a button is dropped, unless it is kept: a kept button
    // replaces the last one shown, so a way out is always offered.
    private static void AddButton(string label, System.Action action, bool keep = false)
    {
        // Example: with eleven buttons already shown, a kept Leave or Back button destroys the
        // eleventh and takes its slot, while an ordinary twelfth button is silently skipped.
        if (Buttons.Count >= MaxButtons)
        {
            if (!keep) return;
            int last = Buttons.Count - 1;
            UnityEngine.Object.Destroy(Buttons[last]);
            Buttons.RemoveAt(last); Actions.RemoveAt(last); Labels.RemoveAt(last);
        }
        Vector2 top = new(0.5f, 1f);
        // The slot comes from the count after any removal. For example, the fourth button (Count
        // 3) lands at -342 - 96 = -438.
        float y = -342f - Buttons.Count * 32f;
        GameObject b = GUIManager.Instance.CreateButton(label, _panel.transform, top, top, new Vector2(0f, y), 570f, 29f);
        // Clicks go through Click rather than calling the action directly, so its guards and the
        // redraw always apply.
        b.GetComponent<Button>().onClick.AddListener(() => Click(action));
        Buttons.Add(b); Actions.Add(action); Labels.Add(label);
    }

    private static void Click(System.Action action)
    {
        // Ignores clicks that arrive after the window closed, the simulation stopped, or the
        // member was cleared.
        if (!IsOpen || !SimHost.Active || _npc == null) return;
        action();
        // The action may itself close the window, as Leave does, so Refresh runs only while the
        // window is still open and _npc is still set.
        if (IsOpen) Refresh();
    }

    private static void Go(string page)
    {
        // Entering wares from another page starts at its first page. Redrawing while already on
        // wares keeps the page, so Next and Previous survive the Refresh.
        if (page == "wares" && _page != "wares") _waresPage = 0;
        _page = page;
    }

    private static void Refresh()
    {
        Simulation sim = SimHost.Sim;
        Settlement s = sim.State.GetSettlement(_npc.SettlementId);
        Faction f = sim.State.GetFaction(_npc.FactionId);
        // If the member's settlement or faction can no longer be found, the window closes instead
        // of drawing.
        if (s == null || f == null) { Close(); return; }
        long pid = _player.GetPlayerID();
        PlayerRelation rel = sim.PlayerRel(f, pid);
        Net.NamePlayer(f, pid, _player.GetPlayerName());
        Standing standing = sim.GetStanding(f, pid);
        _title.text = Texts.FactionName(f) + " — " + Texts.Name(s.Name) + " (" +
                      Texts.Get("tier_" + s.Tier) + (f.CapitalId == s.Id ? ", " + Texts.Get("ui_capital") : "") + ")";
        // The whole button list is rebuilt on every Refresh, and the page methods below only add
        // buttons.
        ClearButtons();
        StringBuilder body = new();
        // The note persists until an action replaces it, so a reply stays visible after moving to
        // another page.
        if (_note.Length > 0) body.AppendLine("<color=#FFD27F>" + _npc.DisplayName + ":</color> «" + _note + "»").AppendLine();

        switch (_page)
        {
            case "gift": GiftPage(sim, s, f, pid, body); break;
            case "trade": TradePage(sim, s, f, pid, body); break;
            case "wares": WaresPage(sim, s, f, pid, rel, body); break;
            case "news": NewsPage(sim, f, body); break;
            case "hunt": HuntPage(s, f, body); break;
            case "politics": PoliticsPage(sim, f, body); break;
            case "war":
                body.AppendLine(Texts.Get("ui_war_confirm", Texts.FactionName(f)));
                // Declaring war returns to the main page and shows the result reason as the note.
                AddButton(Texts.Get("ui_war"), () => { _note = Texts.Get("r_" + Net.PlayerDeclareWar(f, pid).Reason); Go("main"); });
                AddButton(Texts.Get("ui_back"), () => Go("main"), true);
                break;
            default:
                if (_npc.Role == NpcRole.Envoy) EnvoyPage(sim, s, f, pid, rel, standing, body);
                else MainPage(sim, s, f, pid, rel, standing, body);
                break;
        }
        // TrimEnd drops the blank lines left by trailing AppendLine calls.
        _body.text = body.ToString().TrimEnd();
    }

    /// <summary>
    /// Stock amounts are rounded to whole numbers, so 12.6 wood shows as 13.
    /// </summary>
    private static string StockLine(Settlement s) =>
        Texts.Get("res_Wood") + " " + s.Stock[(int)Res.Wood].ToString("0") + ", " +
        Texts.Get("res_Stone") + " " + s.Stock[(int)Res.Stone].ToString("0") + ", " +
        Texts.Get("res_Food") + " " + s.Stock[(int)Res.Food].ToString("0") + ", " +
        Texts.Get("res_Metal") + " " + s.Stock[(int)Res.Metal].ToString("0") + ", " +
        Texts.Get("res_Coins") + " " + s.Stock[(int)Res.Coins].ToString("0");

    private static void MainPage(Simulation sim, Settlement s, Faction f, long pid, PlayerRelation rel, Standing standing, StringBuilder body)
    {
        // The "+0;-0;0" format gives an explicit sign: 12.4 shows "+12", -3.6 shows "-4", and 0
        // shows "0".
        body.AppendLine(Texts.Get("ui_relation") + ": <color=" + StandingColor(standing) + ">" + Texts.Get("st_" + standing) + "</color> (" + rel.Reputation.ToString("+0;-0;0") + ")");
        body.AppendLine(Texts.Get("ui_population") + ": " + s.Population.ToString("0") + ", " + Texts.Get("ui_soldiers") + ": " + s.Soldiers.ToString("0"));
        body.AppendLine(Texts.Get("ui_stock") + ": " + StockLine(s));
        body.AppendLine(Texts.Get("ui_needs") + ": <color=#FFD27F>" + Texts.Get("res_" + sim.NeededResource(s)) + "</color>");

        if (!rel.AtWar && !rel.Allied)
        {
            // The 70-reputation threshold is also written into the alliance button label below, so
            // the two must change together.
            bool willing = rel.Reputation >= Simulation.AllianceFrom;
            body.AppendLine(willing
                ? "<color=#5AD7FF>" + Texts.Get("ui_alliance_ready") + "</color>"
                : Texts.Get("ui_alliance_need", rel.Reputation.ToString("0"), "70"));
        }

        // Gift and trade need the faction to be willing to trade. When it is not, gifts are still
        // offered only while at war.
        if (sim.WillTrade(f, pid))
        {
            AddButton(Texts.Get("ui_gift"), () => Go("gift"));
            if (ModConfig.TradeOn.Value) AddButton(Texts.Get("ui_trade"), () => Go("trade"));
        }
        else if (rel.AtWar)
        {
            AddButton(Texts.Get("ui_gift"), () => Go("gift"));
        }
        // Wares need both the relics and the trade settings switched on.
        if (ModConfig.Relics.Value && ModConfig.TradeOn.Value && sim.WillTrade(f, pid))
            AddButton(Texts.Get("ui_wares"), () => Go("wares"));

        if (ModConfig.Mercenaries.Value && sim.WillTrade(f, pid))
            AddButton(Texts.Get("ui_hire", Company.HirePrice(s)), () => _note = Company.HireReply(s, _player, false));

        // The note reports a full pack when ThaneGift returns false.
        if (Rewards.ThaneWillGive(f, rel, _player))
            AddButton(Texts.Get("ui_thane_gift"), () => _note = Texts.Get(Rewards.ThaneGift(f, _player) ? "r_thane_gift" : "r_pack_full"));

        if (!rel.AtWar && BossHunt.OffersHunts(f))
            AddButton(Texts.Get("ui_hunt"), () => Go("hunt"));

        AddButton(Texts.Get("ui_news"), () => Go("news"));
        AddButton(Texts.Get("ui_politics"), () => Go("politics"));
        // While at war, the peace button replaces the alliance, break and war buttons.
        if (rel.AtWar)
        {
            int cost = sim.PeaceCost(f, pid);
            AddButton(Texts.Get("ui_peace", cost), () =>
            {
                Inventory inv = _player.GetInventory();
                int coins = inv.CountItems("$item_coins");
                // The offer passes at most the coins the player holds. Only when the result is Ok
                // are the listed cost in coins removed from the inventory.
                DiploResult r = Net.PlayerProposePeace(f, pid, Math.Min(coins, cost));
                if (r.Ok) inv.RemoveItem("$item_coins", cost);
                _note = Texts.Get("r_" + r.Reason);
            });
        }
        else
        {
            if (rel.Allied) AddButton(Texts.Get("ui_break"), () => _note = Texts.Get("r_" + Net.PlayerBreakAlliance(f, pid).Reason));
            else AddButton(Texts.Get("ui_alliance") + (rel.Reputation < Simulation.AllianceFrom ? " (" + rel.Reputation.ToString("0") + "/70)" : ""),
                           () => _note = Texts.Get("r_" + Net.PlayerProposeAlliance(f, pid).Reason));
            AddButton(Texts.Get("ui_war"), () => Go("war"));
        }
        // Leave is kept, so it survives the eleven-button cap.
        AddButton(Texts.Get("ui_leave"), Close, true);
    }

    /// <summary>
    /// An envoy shows no stock, trade or politics. It shows standing, reasons and the ledger, and
    /// offers gifts whether or not the faction will trade.
    /// </summary>
    private static void EnvoyPage(Simulation sim, Settlement s, Faction f, long pid, PlayerRelation rel, Standing standing, StringBuilder body)
    {
        body.AppendLine(Texts.Get("ui_relation") + ": <color=" + StandingColor(standing) + ">" +
                        Texts.Get("st_" + standing) + "</color> (" + rel.Reputation.ToString("+0;-0;0") + ")");
        body.AppendLine(Texts.Get("envoy_between"));
        foreach (string r in Grievances(sim, f, pid, rel))
            body.AppendLine("- " + r);
        // The deltas themselves, with their sources, so the standing is not
        // only described but shown to add up.
        AppendLedger(sim, rel, body);

        AddButton(Texts.Get("ui_gift"), () => Go("gift"));
        if (rel.AtWar)
        {
            int cost = sim.PeaceCost(f, pid);
            AddButton(Texts.Get("ui_peace", cost), () =>
            {
                Inventory inv = _player.GetInventory();
                int c = inv.CountItems("$item_coins");
                DiploResult r = Net.PlayerProposePeace(f, pid, Math.Min(c, cost));
                if (r.Ok) inv.RemoveItem("$item_coins", cost);
                _note = Texts.Get("r_" + r.Reason);
            });
        }
        AddButton(Texts.Get("ui_news"), () => Go("news"));
        AddButton(Texts.Get("ui_leave"), Close, true);
    }

    // The latest changes to a player's standing, newest first, with the day
    // and the reason. An empty ledger appends nothing.
    internal static void AppendLedger(Simulation sim, PlayerRelation rel, StringBuilder body)
    {
        if (rel.Ledger == null || rel.Ledger.Count == 0) return;
        const int Shown = 6;
        body.AppendLine(Texts.Get("rep_ledger"));
        // Walks from the newest entry back and shows at most six. With ten entries, indexes 9 down
        // to 4 are shown.
        for (int k = rel.Ledger.Count - 1, shown = 0; k >= 0 && shown < Shown; k--, shown++)
        {
            RepChange c = rel.Ledger[k];
            // Changes under one point keep one decimal, so 0.3 shows "+0.3". Larger changes are
            // rounded to whole points, so -3.6 shows "-4".
            string num = c.Delta.ToString(Math.Abs(c.Delta) < 1f ? "+0.0;-0.0" : "+0;-0");
            body.AppendLine("  " + Texts.Get("rep_day", (int)c.Day) + "  <color=" +
                            (c.Delta < 0f ? "#FF8A6A" : "#9BE36A") + ">" + num + "</color>  " +
                            Texts.Get("rep_why_" + c.Why));
        }
    }

    // Why an envoy is not friendlier, in the order it would want to say it,
    // so the reasons cannot be invisible: each names the reputation that
    // feeds it or the standing that is blocked.
    internal static List<string> Grievances(Simulation sim, Faction f, long pid, PlayerRelation rel)
    {
        var r = new List<string>();
        double day = sim.State.Day;
        // Checks run in speaking order, so war comes first and the gift-fatigue reason comes last.
        if (rel.AtWar) r.Add(Texts.Get("envoy_r_war", sim.PeaceCost(f, pid)));
        if (sim.RecentlyStole(f, pid)) r.Add(Texts.Get("envoy_r_theft"));
        if (rel.Grievance >= 1f) r.Add(Texts.Get("envoy_r_blood"));
        if (rel.Suspicion >= 1f) r.Add(Texts.Get("envoy_r_suspect"));
        // Damage within the last two days outranks plain hostility. Hostility is only mentioned
        // when not at war.
        if (day - rel.LastDamagedDay < 2) r.Add(Texts.Get("envoy_r_damage"));
        else if (!rel.AtWar && day - rel.LastHostileDay < 2) r.Add(Texts.Get("envoy_r_hostile"));
        // Adds one reason for each living faction at war with this one that the player is allied
        // with.
        foreach (Faction o in sim.State.Factions)
            if (!o.Eliminated && o.Id != f.Id && sim.AreAtWar(f.Id, o.Id) && sim.PlayerRel(o, pid).Allied)
                r.Add(Texts.Get("envoy_r_side", Texts.FactionName(o)));
        if (rel.GiftFatigue > 40f) r.Add(Texts.Get("envoy_r_gifts"));

        float baseline = Defs.Culture(f.CultureId).Disposition;
        // With no other reason, the old-grudge line is used when reputation is more than 10 below
        // the culture's disposition, for example baseline 20 and reputation 8. Otherwise the
        // no-reason line is used.
        if (r.Count == 0) r.Add(Texts.Get(rel.Reputation < baseline - 10f ? "envoy_r_old" : "envoy_r_none"));
        // Adds a drift line when not at war and reputation is at least one point off baseline. For
        // example, baseline +5 and reputation 3.5 picks the drift-up key.
        if (!rel.AtWar && Math.Abs(rel.Reputation - baseline) >= 1f)
            r.Add(Texts.Get(rel.Reputation < baseline ? "envoy_r_drift_up" : "envoy_r_drift_down",
                            baseline.ToString("+0;-0;0")));
        return r;
    }

    /// <summary>
    /// War and Hostile share red, and standings not listed here are white.
    /// </summary>
    private static string StandingColor(Standing standing) => standing switch
    {
        Standing.War or Standing.Hostile => "#FF5A4A",
        Standing.Wary => "#FFA64A",
        Standing.Friendly => "#9BE36A",
        Standing.Allied => "#5AD7FF",
        _ => "#FFFFFF"
    };

    private static void WaresPage(Simulation sim, Settlement s, Faction f, long pid, PlayerRelation rel, StringBuilder body)
    {
        Inventory inv = _player.GetInventory();
        body.AppendLine(Texts.Get("ui_your_coins", inv.CountItems("$item_coins")));

        // Because of the break, only the first mystery item found in the inventory gets an
        // identify button.
        foreach (ItemDrop.ItemData item in inv.GetAllItems())
            if (Wares.IsMystery(item, f))
            {
                // Identifying a find demands some trust first.
                AddButton(Texts.Get("ui_identify", Localization.instance.Localize(item.m_shared.m_name)), () =>
                {
                    // Trust is checked on click rather than when drawing, so the button is shown
                    // even below 30 reputation.
                    if (rel.Reputation < Wares.IdentifyReputation) { _note = Texts.Get("r_not_trusted"); return; }
                    _note = Texts.Get("r_identified", Texts.Get("affix_" + Wares.Identify(item, f)));
                });
                break;
            }

        // Wares whose prefab is missing or has no ItemDrop are dropped before paging, so the page
        // count matches what is drawn.
        var shown = Wares.For(f).Where(w => { var p = ObjectDB.instance.GetItemPrefab(w.Item); return p != null && p.GetComponent<ItemDrop>() != null; }).ToList();
        if (shown.Count == 0) body.AppendLine(Texts.Get("r_no_wares"));
        // A faction may offer more wares than fit on the panel, so they are
        // paged.
        const int PerPage = 6;
        // Rounds up: 13 wares give 3 pages, and an empty list still counts as 1 page.
        int pages = Math.Max(1, (shown.Count + PerPage - 1) / PerPage);
        // Clamps a page left over from a longer list. For example, page 2 of a list that now has
        // one page becomes page 0.
        _waresPage = Math.Max(0, Math.Min(_waresPage, pages - 1));
        if (pages > 1) body.AppendLine(Texts.Get("ui_wares_page", _waresPage + 1, pages));
        foreach (Ware w in shown.Skip(_waresPage * PerPage).Take(PerPage))
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(w.Item);
            if (prefab == null) continue;
            string name = Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            string label = w.Kind == "relic" ? Texts.Get("ui_ware_relic", name, Texts.Get("affix_" + w.Affix), w.Price)
                         : w.Kind == "mystery" ? Texts.Get("ui_ware_mystery", name, w.Price)
                         : Texts.Get("ui_ware_sell", name, w.Amount, w.Price);
            // Locked wares still get a button with a locked suffix, and clicking one only sets the
            // not-trusted note.
            bool locked = rel.Reputation < w.MinReputation;
            if (locked) label += Texts.Get("ui_ware_locked", w.MinReputation);
            AddButton(label, () =>
            {
                if (locked) { _note = Texts.Get("r_not_trusted"); return; }
                int coins = inv.CountItems("$item_coins");
                // Coins are checked first, then delivery. Coins are removed and the settlement
                // credited only after delivery succeeds.
                if (coins < w.Price) { _note = Texts.Get("r_not_enough_coins"); return; }
                if (!Wares.Deliver(w, f, inv)) { _note = Texts.Get("r_pack_full"); return; }
                inv.RemoveItem("$item_coins", w.Price);
                Net.AddStock(s, Res.Coins, w.Price);
                // Reputation rises by 0.4% of the price, capped at 1.5. A price of 100 gives 0.4,
                // and any price from 375 up gives 1.5.
                Net.AddReputation(f, pid, Math.Min(1.5f, w.Price * 0.004f), "trade");
                _note = Texts.Get("r_deal_done");
            });
        }
        // These buttons only move _waresPage; _page stays "wares", so the Refresh after the click
        // redraws the new page.
        if (_waresPage > 0) AddButton(Texts.Get("ui_wares_previous"), () => _waresPage--);
        if (_waresPage + 1 < pages) AddButton(Texts.Get("ui_wares_next"), () => _waresPage++);
        AddButton(Texts.Get("ui_back"), () => Go("main"), true);
    }

    /// <summary>
    /// One good the player carries. Item is the first stack seen, Units is its resource units per
    /// item, and Count is the total across stacks.
    /// </summary>
    private sealed class Offer
    {
        public ItemDrop.ItemData Item;
        public Res Res;
        public float Units;
        public int Count;
    }

    // Tradable goods the player is carrying, grouped by item name.
    private static List<Offer> PlayerGoods(bool includeCoins)
    {
        var byName = new Dictionary<string, Offer>();
        foreach (ItemDrop.ItemData item in _player.GetInventory().GetAllItems())
        {
            // Items with no resource value are skipped.
            if (!Items.TryValue(item, out Res res, out float units)) continue;
            if (res == Res.Coins && !includeCoins) continue;
            // Stacks are merged by shared item name, and the first stack found stands for the
            // group.
            if (!byName.TryGetValue(item.m_shared.m_name, out Offer offer))
                byName[item.m_shared.m_name] = offer = new Offer { Item = item, Res = res, Units = units };
            offer.Count += item.m_stack;
        }
        // Sorted by estimated coin worth, count × units × the resource's coin value, so the most
        // valuable goods come first.
        return byName.Values.OrderByDescending(o => o.Count * o.Units * Balance.CoinValue[(int)o.Res]).ToList();
    }

    private static void GiftPage(Simulation sim, Settlement s, Faction f, long pid, StringBuilder body)
    {
        body.AppendLine(Texts.Get("ui_needs") + ": <color=#FFD27F>" + Texts.Get("res_" + sim.NeededResource(s)) + "</color>");
        body.AppendLine(Texts.Get("ui_gift_hint"));
        // A player flagged for recent theft gets no gift offers, only the thief line.
        List<Offer> offers = sim.RecentlyStole(f, pid) ? new List<Offer>() : PlayerGoods(true);
        if (sim.RecentlyStole(f, pid)) body.AppendLine("<color=#FF8A6A>" + Texts.Get("r_thief") + "</color>");
        else if (offers.Count == 0) body.AppendLine(Texts.Get("ui_nothing_to_give"));
        // One button per distinct good and amount, so cap at what actually fits
        // on the page; the most valuable are listed first.
        foreach (Offer offer in offers.Take(6))
        {
            // One gift is capped at 50 coins or 20 of any other good. Holding 7 wood gives an
            // amount of 7.
            int amount = Math.Min(offer.Count, offer.Res == Res.Coins ? 50 : 20);
            float units = amount * offer.Units;
            // The label previews the gain GiftGain reports for this amount.
            float value = sim.GiftGain(s, pid, offer.Res, units);
            AddButton(Texts.Get("ui_give", Localization.instance.Localize(offer.Item.m_shared.m_name), amount) +
                      " (+" + value.ToString("0") + ")", () =>
            {
                // Removal is by item name, so any stacks with that name can supply the amount.
                _player.GetInventory().RemoveItem(offer.Item.m_shared.m_name, amount);
                float gain = Net.PlayerGift(s, pid, offer.Res, amount * offer.Units);
                // Gains of at least 1 get thanks with the number, and smaller ones get the
                // lukewarm reply.
                _note = gain >= 1f ? Texts.Get("r_gift_thanks", gain.ToString("0")) : Texts.Get("r_gift_meh");
            });
        }
        AddButton(Texts.Get("ui_back"), () => Go("main"), true);
    }

    private static void HuntPage(Settlement s, Faction f, StringBuilder body)
    {
        KeyValuePair<string, int>? current = BossHunt.Current(_player);
        string active = current?.Key;
        // A claim is offered only when the player's current hunt was given by this faction and is
        // done. A hunt from another faction, or an unfinished one, is shown as active instead.
        if (current.HasValue && current.Value.Value == f.Id && BossHunt.Done(_player))
        {
            int bounty = BossHunt.Bounty(active);
            AddButton(Texts.Get("ui_hunt_claim", bounty), () =>
            {
                _note = Texts.Get(BossHunt.Claim(_player, s, f) ? "r_hunt_paid" : "r_hunt_poor");
                Go("main");
            });
        }
        else if (current.HasValue) body.AppendLine(Texts.Get("ui_hunt_active", BossHunt.BossName(active)));
        else
        {
            string boss = BossHunt.Offer(f, _player);
            if (boss == null) body.AppendLine(Texts.Get("r_hunt_none"));
            else
            {
                body.AppendLine(Texts.Get("ui_hunt_offer", BossHunt.BossName(boss), BossHunt.Bounty(boss)));
                // After taking a hunt the page redraws itself, now showing it as active.
                AddButton(Texts.Get("ui_hunt_take"), () => { BossHunt.Take(_player, f, boss); Go("hunt"); });
            }
        }
        AddButton(Texts.Get("ui_back"), () => Go("main"), true);
    }

    private static void TradePage(Simulation sim, Settlement s, Faction f, long pid, StringBuilder body)
    {
        Inventory inv = _player.GetInventory();
        body.AppendLine(Texts.Get("ui_stock") + ": " + StockLine(s));
        body.AppendLine(Texts.Get("ui_your_coins", inv.CountItems("$item_coins")));
        // Coins are deliberately not in the buy list.
        Res[] resources = { Res.Wood, Res.Stone, Res.Food, Res.Metal };
        foreach (Res r in resources)
        {
            // SalePrefab returns the item id and, through u, the resource units per item.
            string id = Items.SalePrefab(r, s, out float u);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(id);
            if (prefab == null) continue;
            // A purchase is 5 items for metal and 10 for everything else.
            int count = r == Res.Metal ? 5 : 10;
            int units = Mathf.RoundToInt(count * u);
            // Offered only if the settlement keeps 15 units beyond the sale. Wood with u = 1 sells
            // 10 units, so it needs a stock of at least 25.
            if (s.Stock[(int)r] < units + 15f) continue;
            // Price is rounded up with a minimum of 1 coin. A unit price of 0.42 × 10 units gives
            // 4.2, which becomes 5.
            int cost = Math.Max(1, (int)Math.Ceiling(sim.BuyPrice(s, r, pid) * units));
            string name = Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            AddButton(Texts.Get("ui_buy", count, name, cost), () =>
            {
                // Pack space is checked before any coins change hands.
                if (!inv.CanAddItem(prefab, count)) { _note = Texts.Get("r_pack_full"); return; }
                int coins = inv.CountItems("$item_coins");
                int paid = Net.PlayerBuy(s, r, units, pid, coins);
                // A negative result means the sale was refused. The note blames coins if the
                // player holds fewer than the displayed cost, and otherwise gives a general
                // refusal.
                if (paid < 0) { _note = Texts.Get(coins < cost ? "r_not_enough_coins" : "r_deal_refused"); return; }
                inv.RemoveItem("$item_coins", paid);
                inv.AddItem(prefab, count);
                _note = Texts.Get("r_deal_done");
            });
        }
        GameObject coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
        if (sim.RecentlyStole(f, pid)) body.AppendLine("<color=#FF8A6A>" + Texts.Get("r_thief") + "</color>");
        else
        {
            // Offered once per distinct good, for up to ten of it, and only
            // when the sale would yield at least one coin.
            foreach (Offer offer in PlayerGoods(false).Take(3))
            {
                int amount = Math.Min(offer.Count, 10);
                // At least one unit is sold, even when rounding would give zero.
                int units = Math.Max(1, Mathf.RoundToInt(amount * offer.Units));
                // The payout is rounded down. A unit price of 0.08 × 10 units gives 0.8, which
                // becomes 0, so that good gets no button.
                int coins = (int)Math.Floor(sim.SellPrice(s, offer.Res, pid) * units);
                if (coins <= 0) continue;
                AddButton(Texts.Get("ui_sell", amount, Localization.instance.Localize(offer.Item.m_shared.m_name), coins), () =>
                {
                    int paid = Net.PlayerSell(s, offer.Res, units, pid);
                    if (paid < 0) { _note = Texts.Get("r_deal_refused"); return; }
                    inv.RemoveItem(offer.Item.m_shared.m_name, amount);
                    // Paid coins are added only when the Coins prefab exists.
                    if (coinPrefab != null) inv.AddItem(coinPrefab, paid);
                    _note = Texts.Get("r_deal_done");
                });
            }
        }
        AddButton(Texts.Get("ui_back"), () => Go("main"), true);
    }

    private static void NewsPage(Simulation sim, Faction f, StringBuilder body)
    {
        List<SimEvent> events = sim.State.Chronicle;
        int shown = 0;
        // Goes from the newest event back and shows at most nine that involve this faction, either
        // as actor or as the other party.
        for (int i = events.Count - 1; i >= 0 && shown < 9; i--)
        {
            SimEvent ev = events[i];
            if (ev.FactionId != f.Id && ev.OtherFactionId != f.Id) continue;
            // Building-start events are never listed.
            if (ev.Kind == EventKind.BuildingStarted) continue;
            body.AppendLine("<color=#BBBBBB>" + Texts.Get("ui_day", ((int)ev.Day).ToString()) + ":</color> " + Texts.Describe(ev, sim.State));
            shown++;
        }
        if (shown == 0) body.AppendLine(Texts.Get("ui_no_news"));
        AddButton(Texts.Get("ui_back"), () => Go("main"), true);
    }

    private static void PoliticsPage(Simulation sim, Faction f, StringBuilder body)
    {
        body.AppendLine(Texts.FactionName(f) + ": " + Texts.Get("ui_strength").ToLowerInvariant() + " " + sim.Strength(f).ToString("0") +
                        ", " + sim.CountSettlements(f.Id) + " " + Texts.Get("ui_settlements"));
        foreach (Faction other in sim.State.Factions)
        {
            if (other.Eliminated || other.Id == f.Id) continue;
            Relation rel = sim.Rel(f, other);
            // War is red and alliance blue. Otherwise a relation value of 25 or more is green, -25
            // or less is orange, and anything between is white.
            string color = rel.Treaty == Treaty.War ? "#FF5A4A" : rel.Treaty == Treaty.Alliance ? "#5AD7FF" :
                           rel.Value >= 25f ? "#9BE36A" : rel.Value <= -25f ? "#FFA64A" : "#FFFFFF";
            body.AppendLine("<color=" + color + ">" + Texts.FactionName(other) + "</color>: " + Texts.Get("tr_" + rel.Treaty) +
                            " (" + rel.Value.ToString("+0;-0;0") + "), " + Texts.Get("ui_strength").ToLowerInvariant() + " " + sim.Strength(other).ToString("0"));
        }
        AddButton(Texts.Get("ui_back"), () => Go("main"), true);
    }

    /// <summary>
    /// a[1] picks the action and defaults to "state", which only prints. After any action, the
    /// window's state is returned as text.
    /// </summary>
    public static string DevCommand(string[] a)
    {
        string action = a.Length > 1 ? a[1] : "state";
        if (action == "open")
        {
            if (Player.m_localPlayer == null) return "no player";
            FactionMember nearest = null;
            // Only members within 60 units are considered. An optional a[2] filters by role name
            // prefix, case-insensitive, so "env" matches Envoy.
            float distance = 60f;
            foreach (FactionMember member in FactionMember.All)
            {
                float d = Vector3.Distance(member.transform.position, Player.m_localPlayer.transform.position);
                if (d < distance && (a.Length < 3 || member.Role.ToString().StartsWith(a[2], StringComparison.OrdinalIgnoreCase)))
                {
                    distance = d;
                    nearest = member;
                }
            }
            if (nearest == null) return "no faction member nearby";
            Open(nearest, Player.m_localPlayer);
            // Set after Open, so the distance check in Update will not close the window.
            if (IsOpen) _devOpened = true;
        }
        else if (action == "click" && a.Length > 2)
        {
            int i = int.Parse(a[2]);
            if (!IsOpen || i < 0 || i >= Actions.Count) return "no such button";
            Click(Actions[i]);
        }
        else if (action == "press" && a.Length > 2)
        {
            // Find a button by the shape of its label rather than its index, so
            // the menu can be driven without pixel coordinates or memorised
            // layouts. The match reads what the player reads.
            string words = string.Join(" ", a, 2, a.Length - 2);
            // Picks the first label containing the words, ignoring case, so "press back" finds the
            // Back button.
            int i = Labels.FindIndex(l => l.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0);
            if (!IsOpen || i < 0) return "no button with '" + words + "'";
            Click(Actions[i]);
        }
        else if (action == "close") Close();

        // Reports the page name and title, the body, then each button label with its index for the
        // click action.
        if (!IsOpen) return "closed";
        StringBuilder b = new();
        b.AppendLine("[" + _page + "] " + _title.text);
        b.AppendLine(_body.text);
        for (int i = 0; i < Labels.Count; i++) b.AppendLine("  (" + i + ") " + Labels[i]);
        return b.ToString().TrimEnd();
    }
}
