/*
 * Drives the conversation panel a player gets when talking to a faction NPC: it shows the NPC's
 * settlement, the player's standing and a page of buttons, and it sends the player's choices to
 * the simulation through the Net layer. Open builds the Unity panel on first use, binds one NPC
 * and player, and calls Refresh. Refresh clears every button and redraws the title, body and
 * buttons for the current _page. Each button runs its action through Click, which calls Refresh
 * again unless the action closed the panel, so page switches and results show at once. Update
 * closes the panel when the player walks away, dies or presses Escape, and DevCommand drives the
 * same buttons from a console command.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LivingFactions.Core;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace LivingFactions
{
    /// <summary>
    /// Talk-to-NPC interface: a woodpanel with the standing, relation and a small
    /// menu (gift, trade, alliance, peace, war, leave).
    /// </summary>
    internal static class DiplomacyUI
    {
        /// <summary>
        /// Panel size in pixels; the button column starts at -342 and steps 32 down, so Height
        /// bounds how many buttons fit.
        /// </summary>
        private const float Width = 680f;
        private const float Height = 680f;
        private const float BodyHeight = 240f;
        /// <summary>
        /// Created once by Build and reused; the panel is only hidden, never destroyed, between
        /// conversations.
        /// </summary>
        private static GameObject _panel;
        private static Text _title;
        private static Text _body;
        /// <summary>
        /// Buttons, Actions and Labels are parallel lists: index i of each refers to the same
        /// button, which lets DevCommand click a button by number or label text.
        /// </summary>
        private static readonly List<GameObject> Buttons = new List<GameObject>();
        private static readonly List<Action> Actions = new List<Action>();
        private static readonly List<string> Labels = new List<string>();
        /// <summary>
        /// The NPC currently in conversation; null once the panel closes.
        /// </summary>
        private static FactionMember _npc;
        private static Player _player;
        /// <summary>
        /// Set by the dev "open" command so that Update skips the distance check.
        /// </summary>
        private static bool _devOpened;
        /// <summary>Sub-page: main / gift / trade / wares / news / hunt / politics / war.</summary>
        private static string _page = "main";
        /// <summary>One-shot line at the top: greeting first, then the last action's result.</summary>
        private static string _note = "";

        /// <summary>
        /// True only while the panel exists and is shown; the guards in Click, Close and DevCommand
        /// depend on it.
        /// </summary>
        public static bool IsOpen
        {
            get { return _panel != null && _panel.activeSelf; }
        }

        public static void Open(FactionMember npc, Player player)
        {
            // Build can fail while Jotunn's GUI is not ready; _panel then stays null, so a later
            // Open tries to build again.
            if (!SimHost.Active || npc == null || player == null) return;
            if (_panel == null && !Build()) return;
            // Switching straight to another NPC releases the previous one from its talking state
            // before the new one is bound.
            if (_npc != null && _npc != npc) _npc.SetTalking(null);
            _npc = npc;
            _player = player;
            npc.SetTalking(player);
            _page = "main";
            Faction greetFaction = SimHost.Sim.State.GetFaction(npc.FactionId);
            // The greeting key comes from the standing enum's name, e.g. a Friendly standing reads
            // the "greet_Friendly" text; with no faction there is no greeting line.
            _note = greetFaction != null
                ? Texts.Get("greet_" + SimHost.Sim.GetStanding(greetFaction, player.GetPlayerID()).ToString())
                : "";
            _panel.SetActive(true);
            // Input is blocked while the panel is up and released in Close; the two calls must
            // stay paired.
            GUIManager.BlockInput(true);
            Refresh();
        }

        public static void Close()
        {
            // Guarded so a second Close does not unblock input or touch the NPC again.
            if (!IsOpen) return;
            _panel.SetActive(false);
            GUIManager.BlockInput(false);
            // Only _npc is cleared; _player keeps the last value until the next Open.
            _devOpened = false;
            if (_npc != null) _npc.SetTalking(null);
            _npc = null;
        }

        /// <summary>Per-frame: walking away (or dying) closes the panel.</summary>
        public static void Update()
        {
            // ModMenu is updated every frame, whether or not this panel is open.
            ModMenu.Update();
            if (!IsOpen) return;
            // The panel closes when the NPC or player is gone, the player is dead, the simulation
            // stopped, the player is more than 8 units from the NPC (not checked for dev-opened
            // panels), or Escape is pressed.
            if (_npc == null || _player == null || _player.IsDead() || !SimHost.Active ||
                (!_devOpened && Vector3.Distance(_npc.transform.position, _player.transform.position) > 8f) ||
                Input.GetKeyDown(KeyCode.Escape))
                Close();
        }
        private static bool Build()
        {
            // Returns false without creating anything, so Open returns early and the panel stays
            // unbuilt.
            if (GUIManager.Instance == null || GUIManager.CustomGUIFront == null) return false;
            Vector2 center = new Vector2(0.5f, 0.5f);
            _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center,
                center, Vector2.zero, Width, Height, false);

            Font titleFont = GUIManager.Instance.AveriaSerifBold;
            // Falls back to the bold title font when the regular font is missing.
            Font bodyFont = GUIManager.Instance.AveriaSerif ?? titleFont;
            Vector2 top = new Vector2(0.5f, 1f);
            _title = GUIManager.Instance.CreateText("", _panel.transform, top, top, new Vector2(0f, -48f),
                titleFont, 24, GUIManager.Instance.ValheimOrange, true, Color.black, Width - 60f, 40f, false)
                .GetComponent<Text>();
            _title.alignment = TextAnchor.MiddleCenter;
            // The body sits between the title at -48 and the first button at -342; text past
            // BodyHeight is cut off, not scrolled, because of the Truncate overflow below.
            _body = GUIManager.Instance.CreateText("", _panel.transform, top, top, new Vector2(0f, -194f),
                bodyFont, 17, Color.white, true, Color.black, Width - 80f, BodyHeight, false).GetComponent<Text>();
            _body.alignment = TextAnchor.UpperLeft;
            _body.horizontalOverflow = HorizontalWrapMode.Wrap;
            _body.verticalOverflow = VerticalWrapMode.Truncate;
            // Built hidden; Open shows it.
            _panel.SetActive(false);
            return true;
        }

        private static void ClearButtons()
        {
            // Destroy only removes the objects after the current frame, but the lists are emptied
            // at once so new buttons start again at index 0 and y = -342.
            foreach (GameObject button in Buttons) UnityEngine.Object.Destroy(button);
            Buttons.Clear();
            Actions.Clear();
            Labels.Clear();
        }

        private static void AddButton(string label, Action action)
        {
            if (Buttons.Count >= 11) return;   // the main page has eleven; the eleventh sits at -662, inside the 680-pixel panel
            Vector2 top = new Vector2(0.5f, 1f);
            // Worked values: the first button at -342, the fifth at -342 - 4 * 32 = -470.
            float y = -342f - Buttons.Count * 32f;
            GameObject button = GUIManager.Instance.CreateButton(label, _panel.transform, top, top,
                new Vector2(0f, y), Width - 110f, 29f);
            // The listener goes through Click instead of calling the action directly, so every
            // button gets the same guards and redraw.
            button.GetComponent<Button>().onClick.AddListener(() => Click(action));
            Buttons.Add(button);
            Actions.Add(action);
            Labels.Add(label);
        }

        /// <summary>Actions go through the net command layer, so the button does the same
        /// on the host and against the dedicated server.</summary>
        private static void Click(Action action)
        {
            // A click can arrive after the panel closed or the simulation stopped; it is then
            // dropped.
            if (!IsOpen || !SimHost.Active || _npc == null) return;
            action();
            // An action such as Leave closes the panel itself; Refresh then is skipped, since it
            // would touch the cleared _npc.
            if (IsOpen) Refresh();
        }

        /// <summary>
        /// Only records the page; the page is drawn by the Refresh that Click runs after the
        /// action.
        /// </summary>
        private static void Go(string page)
        {
            _page = page;
        }

        private static void Refresh()
        {
            Simulation sim = SimHost.Sim;
            Settlement s = sim.State.GetSettlement(_npc.SettlementId);
            Faction f = sim.State.GetFaction(_npc.FactionId);
            // If the NPC's settlement or faction no longer exists in the simulation state, the
            // conversation ends rather than drawing a page.
            if (s == null || f == null)
            {
                Close();
                return;
            }
            long pid = _player.GetPlayerID();
            PlayerRelation rel = sim.PlayerRel(f, pid);
            // The player's name is registered with the faction on every redraw.
            Net.NamePlayer(f, pid, _player.GetPlayerName());
            Standing standing = sim.GetStanding(f, pid);

            // Title format: faction name, settlement name and tier, with a capital marker when the
            // faction's capital is this settlement.
            _title.text = Texts.FactionName(f) + " — " + Texts.Name(s.Name) + " (" +
                          Texts.Get("tier_" + s.Tier) + (f.CapitalId == s.Id ? ", " + Texts.Get("ui_capital") : "") + ")";
            // Every redraw starts from no buttons; each page method adds its own, and the order
            // they are added is their on-screen and index order.
            ClearButtons();
            StringBuilder body = new StringBuilder();
            // _note is not cleared here, so the greeting or the last result stays above every page
            // until an action or Open replaces it.
            if (_note.Length > 0) body.AppendLine("<color=#FFD27F>" + _npc.DisplayName + ":</color> «" + _note + "»").AppendLine();
            switch (_page)
            {
                case "gift":
                    GiftPage(sim, s, f, pid, body);
                    break;
                case "trade":
                    TradePage(sim, s, f, pid, body);
                    break;
                case "wares":
                    WaresPage(sim, s, f, pid, rel, body);
                    break;
                case "news":
                    NewsPage(sim, f, body);
                    break;
                case "hunt":
                    HuntPage(s, f, body);
                    break;
                case "politics":
                    PoliticsPage(sim, f, body);
                    break;
                case "war":
                    // The war page is a confirmation step: the declaration only goes out from this
                    // button, and the result shows on the main page.
                    body.AppendLine(Texts.Get("ui_war_confirm", Texts.FactionName(f)));
                    AddButton(Texts.Get("ui_war"), () =>
                    {
                        DiploResult r = Net.PlayerDeclareWar(f, pid);
                        _note = Texts.Get("r_" + r.Reason);
                        Go("main");
                    });
                    AddButton(Texts.Get("ui_back"), () => Go("main"));
                    break;
                default:
                    MainPage(sim, s, f, pid, rel, standing, body);
                    break;
            }
            // TrimEnd drops the trailing newline of the last AppendLine so the body ends at its
            // last text line.
            _body.text = body.ToString().TrimEnd();
        }

        private static string StockLine(Settlement s)
        {
            // Amounts use the "0" format, so a stock of 12.6 wood reads "13".
            return Texts.Get("res_Wood") + " " + s.Stock[(int)Res.Wood].ToString("0") + ", " +
                   Texts.Get("res_Stone") + " " + s.Stock[(int)Res.Stone].ToString("0") + ", " +
                   Texts.Get("res_Food") + " " + s.Stock[(int)Res.Food].ToString("0") + ", " +
                   Texts.Get("res_Metal") + " " + s.Stock[(int)Res.Metal].ToString("0") + ", " +
                   Texts.Get("res_Coins") + " " + s.Stock[(int)Res.Coins].ToString("0");
        }

        private static void MainPage(Simulation sim, Settlement s, Faction f, long pid, PlayerRelation rel,
                                     Standing standing, StringBuilder body)
        {
            // The "+0;-0;0" format shows 12.4 as "+12", -3 as "-3" and zero as "0".
            body.AppendLine(Texts.Get("ui_relation") + ": <color=" + StandingColor(standing) + ">" +
                            Texts.Get("st_" + standing) + "</color> (" + rel.Reputation.ToString("+0;-0;0") + ")");
            body.AppendLine(Texts.Get("ui_population") + ": " + s.Population.ToString("0") + ", " +
                            Texts.Get("ui_soldiers") + ": " + s.Soldiers.ToString("0"));
            body.AppendLine(Texts.Get("ui_stock") + ": " + StockLine(s));
            body.AppendLine(Texts.Get("ui_needs") + ": <color=#FFD27F>" + Texts.Get("res_" + sim.NeededResource(s)) + "</color>");
            // The alliance progress line appears only when neither at war nor already allied; 70
            // reputation is the same threshold shown on the alliance button below.
            if (!rel.AtWar && !rel.Allied)
            {
                bool ready = rel.Reputation >= 70f;
                body.AppendLine(ready
                    ? "<color=#5AD7FF>" + Texts.Get("ui_alliance_ready") + "</color>"
                    : Texts.Get("ui_alliance_need", rel.Reputation.ToString("0"),
                        70f.ToString("0")));
            }
            // With everything enabled and peace, the main page adds gift, trade, wares, hire,
            // thane gift, hunt, news, politics, alliance or break, war and leave: eleven buttons,
            // the most AddButton accepts.
            if (sim.WillTrade(f, pid))
            {
                AddButton(Texts.Get("ui_gift"), () => Go("gift"));
                if (ModConfig.TradeOn.Value) AddButton(Texts.Get("ui_trade"), () => Go("trade"));
            }
            else if (rel.AtWar)
            {
                // At war, when the faction will not trade, only the gift button is offered.
                AddButton(Texts.Get("ui_gift"), () => Go("gift"));
            }
            if (ModConfig.Relics.Value && ModConfig.TradeOn.Value && sim.WillTrade(f, pid))
                AddButton(Texts.Get("ui_wares"), () => Go("wares"));
            if (ModConfig.Mercenaries.Value && sim.WillTrade(f, pid))
            {
                int price = Company.HirePrice(s);
                // The hire price in the label is taken at draw time; the Hire call decides the
                // outcome and returns the text key for the note.
                AddButton(Texts.Get("ui_hire", price), () => _note = Texts.Get(Company.Hire(s, _player, false)));
            }
            if (Rewards.ThaneWillGive(f, rel, _player))
                AddButton(Texts.Get("ui_thane_gift"),
                    () => _note = Texts.Get(Rewards.ThaneGift(f, _player) ? "r_thane_gift" : "r_pack_full"));
            if (!rel.AtWar && BossHunt.OffersHunts(f))
                AddButton(Texts.Get("ui_hunt"), () => Go("hunt"));
            AddButton(Texts.Get("ui_news"), () => Go("news"));
            AddButton(Texts.Get("ui_politics"), () => Go("politics"));
            if (rel.AtWar)
            {
                // At war the peace button replaces both the alliance and war buttons.
                int cost = sim.PeaceCost(f, pid);
                AddButton(Texts.Get("ui_peace", cost), () =>
                {
                    Inventory inv = _player.GetInventory();
                    int coins = inv.CountItems("$item_coins", -1, true);
                    // The offer is capped at the coins the player carries; e.g. with 40 coins and
                    // a cost of 100 the simulation gets 40 and decides. Coins are taken only on
                    // success, and then the full cost is removed.
                    DiploResult r = Net.PlayerProposePeace(f, pid, Math.Min(coins, cost));
                    if (r.Ok) inv.RemoveItem("$item_coins", cost, -1, true);
                    _note = Texts.Get("r_" + r.Reason);
                });
            }
            else
            {
                if (rel.Allied)
                {
                    AddButton(Texts.Get("ui_break"), () => { _note = Texts.Get("r_" + Net.PlayerBreakAlliance(f, pid).Reason); });
                }
                else
                {
                    // Below 70 reputation the label also shows progress, e.g. "(45/70)"; the
                    // proposal is still sent and the result reason shown.
                    AddButton(Texts.Get("ui_alliance") + (rel.Reputation < 70f ? " (" + rel.Reputation.ToString("0") + "/" + 70f.ToString("0") + ")" : ""), () => { _note = Texts.Get("r_" + Net.PlayerProposeAlliance(f, pid).Reason); });
                }
                AddButton(Texts.Get("ui_war"), () => Go("war"));
            }
            // Close is passed directly; Click then sees the panel closed and skips Refresh.
            AddButton(Texts.Get("ui_leave"), Close);
        }

        private static string StandingColor(Standing standing)
        {
            switch (standing)
            {
                // War and Hostile share the red that PoliticsPage also uses for war; standings not
                // listed fall back to white.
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
                    return "#FFFFFF";
            }
        }

        private static void WaresPage(Simulation sim, Settlement s, Faction f, long pid, PlayerRelation rel,
                                      StringBuilder body)
        {
            Inventory inv = _player.GetInventory();
            body.AppendLine(Texts.Get("ui_your_coins", inv.CountItems("$item_coins", -1, true)));

            // Only the first mystery item found in the inventory gets an identify button, because
            // of the break.
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
                if (Wares.IsMystery(item, f))
                {
                    ItemDrop.ItemData mystery = item;
                    AddButton(Texts.Get("ui_identify", Localization.instance.Localize(mystery.m_shared.m_name)), () =>
                    {
                        // The reputation test uses the relation read when the page was drawn;
                        // under 30 the item is not identified.
                        if (rel.Reputation < 30f)
                        {
                            _note = Texts.Get("r_not_trusted");
                            return;
                        }
                        _note = Texts.Get("r_identified", Texts.Get("affix_" + Wares.Identify(mystery, f)));
                    });
                    break;
                }

            List<Ware> wares = Wares.For(f);
            if (wares.Count == 0) body.AppendLine(Texts.Get("r_no_wares"));
            foreach (Ware ware in wares)
            {
                Ware w = ware;
                GameObject prefab = ObjectDB.instance.GetItemPrefab(w.Item);
                if (prefab == null) continue;
                string itemName = Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                string label = w.Kind == "relic" ? Texts.Get("ui_ware_relic", itemName, Texts.Get("affix_" + w.Affix), w.Price)
                             : w.Kind == "mystery" ? Texts.Get("ui_ware_mystery", itemName, w.Price)
                             : Texts.Get("ui_ware_sell", itemName, w.Amount, w.Price);
                // Locked wares are still listed and clickable, with the required reputation
                // appended, but a click only shows the not-trusted note.
                bool locked = rel.Reputation < w.MinReputation;
                if (locked) label += Texts.Get("ui_ware_locked", w.MinReputation);
                AddButton(label, () =>
                {
                    if (locked) { _note = Texts.Get("r_not_trusted"); return; }
                    // Coins are checked before delivery and removed only after Wares.Deliver
                    // succeeds, so a full pack costs nothing.
                    if (inv.CountItems("$item_coins", -1, true) < w.Price) { _note = Texts.Get("r_not_enough_coins"); return; }
                    if (!Wares.Deliver(w, f, inv)) { _note = Texts.Get("r_pack_full"); return; }
                    inv.RemoveItem("$item_coins", w.Price, -1, true);
                    Net.AddStock(s, Res.Coins, w.Price);
                    // Reputation gain is 0.4% of the price, capped at 1.5: a 200-coin ware gives
                    // 0.8, a 500-coin ware gives the cap.
                    Net.AddReputation(f, pid, Math.Min(1.5f, w.Price * 0.004f));
                    _note = Texts.Get("r_deal_done");
                });
                // Ware buttons stop once eight buttons exist, identify included, which keeps room
                // for the back button.
                if (Buttons.Count >= 8) break;
            }
            AddButton(Texts.Get("ui_back"), () => Go("main"));
        }

        /// <summary>Goods the player is carrying that settlements buy, one row per item type.</summary>
        private class Offer
        {
            /// <summary>
            /// The first stack seen of this item type; its name is used to remove and label items.
            /// </summary>
            public ItemDrop.ItemData Item;
            public Res Res;
            /// <summary>
            /// Resource units per single item, as returned by Items.TryValue.
            /// </summary>
            public float Units;
            /// <summary>
            /// Total count across all stacks of this item type.
            /// </summary>
            public int Count;
        }

        private static List<Offer> PlayerGoods(bool includeCoins)
        {
            // Stacks are merged by their shared item name, so two stacks of 30 become one offer
            // with Count 60.
            Dictionary<string, Offer> byName = new Dictionary<string, Offer>();
            foreach (ItemDrop.ItemData item in _player.GetInventory().GetAllItems())
            {
                Res r;
                float units;
                // Items with no simulation value are skipped.
                if (!Items.TryValue(item, out r, out units)) continue;
                if (r == Res.Coins && !includeCoins) continue;
                Offer o;
                if (!byName.TryGetValue(item.m_shared.m_name, out o))
                    byName[item.m_shared.m_name] = o = new Offer { Item = item, Res = r, Units = units };
                o.Count += item.m_stack;
            }
            // Sorted by total coin value, count times units times the resource's coin value,
            // largest first; callers take the top entries.
            return byName.Values.OrderByDescending(o => o.Count * o.Units * Balance.CoinValue[(int)o.Res]).ToList();
        }

        private static void GiftPage(Simulation sim, Settlement s, Faction f, long pid, StringBuilder body)
        {
            body.AppendLine(Texts.Get("ui_needs") + ": <color=#FFD27F>" + Texts.Get("res_" + sim.NeededResource(s)) + "</color>");
            body.AppendLine(Texts.Get("ui_gift_hint"));
            List<Offer> goods = PlayerGoods(true);
            if (goods.Count == 0) body.AppendLine(Texts.Get("ui_nothing_to_give"));
            foreach (Offer goodOffer in goods.Take(6))
            {
                Offer o = goodOffer;
                // One gift is at most 50 coins or 20 items of anything else, less if the player
                // carries fewer.
                int amount = Math.Min(o.Count, o.Res == Res.Coins ? 50 : 20);
                // The label previews the reputation gain for the units given; the amount actually
                // gained comes from Net.PlayerGift and drives the note.
                float gain = sim.GiftGain(s, pid, o.Res, amount * o.Units);
                AddButton(Texts.Get("ui_give", Localization.instance.Localize(o.Item.m_shared.m_name), amount) +
                          " (+" + gain.ToString("0") + ")", () =>
                {
                    // Items are removed from the inventory before the gift is sent to the
                    // simulation.
                    _player.GetInventory().RemoveItem(o.Item.m_shared.m_name, amount, -1, true);
                    float reputation = Net.PlayerGift(s, pid, o.Res, amount * o.Units);
                    // A gain under 1 reputation gets the lukewarm reply; e.g. a gain of 0.6 shows
                    // r_gift_meh.
                    _note = reputation >= 1f
                        ? Texts.Get("r_gift_thanks", reputation.ToString("0"))
                        : Texts.Get("r_gift_meh");
                });
            }
            AddButton(Texts.Get("ui_back"), () => Go("main"));
        }

        private static void HuntPage(Settlement s, Faction f, StringBuilder body)
        {
            KeyValuePair<string, int>? current = BossHunt.Current(_player);
            // The current hunt pairs a boss key with the faction id that gave it; the claim button
            // appears only when this faction gave it and BossHunt reports it done.
            if (current != null && current.Value.Value == f.Id && BossHunt.Done(_player))
            {
                int bounty = BossHunt.Bounty(current.Value.Key);
                AddButton(Texts.Get("ui_hunt_claim", bounty), () =>
                {
                    _note = Texts.Get(BossHunt.Claim(_player, s, f) ? "r_hunt_paid" : "r_hunt_poor");
                    Go("main");
                });
            }
            else if (current != null)
            {
                body.AppendLine(Texts.Get("ui_hunt_active", BossHunt.BossName(current.Value.Key)));
            }
            else
            {
                string offer = BossHunt.Offer(f, _player);
                if (offer == null)
                {
                    body.AppendLine(Texts.Get("r_hunt_none"));
                }
                else
                {
                    body.AppendLine(Texts.Get("ui_hunt_offer", BossHunt.BossName(offer), BossHunt.Bounty(offer)));
                    AddButton(Texts.Get("ui_hunt_take"), () =>
                    {
                        BossHunt.Take(_player, f, offer);
                        // Redrawing the hunt page after taking the hunt shows it as the active
                        // hunt.
                        Go("hunt");
                    });
                }
            }
            AddButton(Texts.Get("ui_back"), () => Go("main"));
        }

        /// <summary>Goods and coins both ways: what the town sells from its free stock, and
        /// what it pays for what you carry.</summary>
        private static void TradePage(Simulation sim, Settlement s, Faction f, long pid, StringBuilder body)
        {
            Inventory inv = _player.GetInventory();
            body.AppendLine(Texts.Get("ui_stock") + ": " + StockLine(s));
            body.AppendLine(Texts.Get("ui_your_coins", inv.CountItems("$item_coins", -1, true)));

            // Buying: basic goods from the town's stock, when it has enough to spare.
            foreach (Res r in new[] { Res.Wood, Res.Stone, Res.Food, Res.Metal })
            {
                float unitSize;
                string prefabName = Items.SalePrefab(r, s, out unitSize);
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab == null) continue;
                // One purchase is 5 metal items or 10 of the other goods; unitSize converts items
                // to stock units.
                int count = r == Res.Metal ? 5 : 10;
                int units = Mathf.RoundToInt(count * unitSize);
                // The town sells only when it keeps 15 units spare: 10 wood at one unit each needs
                // at least 25 in stock.
                if (s.Stock[(int)r] < units + 15f) continue;
                // Cost rounds up and is at least 1; a unit price of 0.42 for 10 units gives 4.2,
                // charged as 5.
                int cost = Math.Max(1, (int)Math.Ceiling(sim.BuyPrice(s, r, pid) * units));
                string itemName = Localization.instance.Localize(prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
                AddButton(Texts.Get("ui_buy", count, itemName, cost), () =>
                {
                    // Pack space is checked before the request, so a full inventory never sends a
                    // purchase.
                    if (!inv.CanAddItem(prefab, count)) { _note = Texts.Get("r_pack_full"); return; }
                    // The simulation gets the player's current coin count and returns what was
                    // charged, or a negative value on refusal; the charged amount, not the label's
                    // cost, is removed.
                    int paid = Net.PlayerBuy(s, r, units, pid, inv.CountItems("$item_coins", -1, true));
                    if (paid < 0)
                    {
                        // A refusal reads as lack of coins only when the player holds fewer coins
                        // than the shown cost; otherwise as a refused deal.
                        _note = Texts.Get(inv.CountItems("$item_coins", -1, true) < cost ? "r_not_enough_coins" : "r_deal_refused");
                        return;
                    }
                    inv.RemoveItem("$item_coins", paid, -1, true);
                    inv.AddItem(prefab, count);
                    _note = Texts.Get("r_deal_done");
                });
            }

            // Looked up once for all sell buttons; if the prefab is missing, sales remove goods
            // and pay no coins into the inventory.
            GameObject coinPrefab = ObjectDB.instance.GetItemPrefab("Coins");
            // Selling: the player's three most valuable goods.
            foreach (Offer sale in PlayerGoods(false).Take(3))
            {
                Offer o = sale;
                // At most 10 items per sale, and at least 1 stock unit so items with tiny unit
                // sizes still sell.
                int amount = Math.Min(o.Count, 10);
                int units = Math.Max(1, Mathf.RoundToInt(amount * o.Units));
                // The payout rounds down and offers worth nothing are left out; e.g. a sell price
                // of 0.3 for 3 units gives 0.9, so no button.
                int payout = (int)Math.Floor(sim.SellPrice(s, o.Res, pid) * units);
                if (payout <= 0) continue;
                AddButton(Texts.Get("ui_sell", amount, Localization.instance.Localize(o.Item.m_shared.m_name), payout),
                    () =>
                    {
                        // Goods are removed only after the simulation accepts the sale, and the
                        // coins added are the amount it reports paid.
                        int paid = Net.PlayerSell(s, o.Res, units, pid);
                        if (paid < 0) { _note = Texts.Get("r_deal_refused"); return; }
                        inv.RemoveItem(o.Item.m_shared.m_name, amount, -1, true);
                        if (coinPrefab != null) inv.AddItem(coinPrefab, paid);
                        _note = Texts.Get("r_deal_done");
                    });
            }
            AddButton(Texts.Get("ui_back"), () => Go("main"));
        }

        private static void NewsPage(Simulation sim, Faction f, StringBuilder body)
        {
            List<SimEvent> chronicle = sim.State.Chronicle;
            int shown = 0;
            // Walks the chronicle from the newest event back and stops after nine lines.
            for (int i = chronicle.Count - 1; i >= 0 && shown < 9; i--)
            {
                SimEvent ev = chronicle[i];
                // Only events where this faction is either party are shown, and building starts
                // are left out.
                if (ev.FactionId != f.Id && ev.OtherFactionId != f.Id) continue;
                if (ev.Kind == EventKind.BuildingStarted) continue;
                // The day is truncated to a whole number for display.
                body.AppendLine("<color=#BBBBBB>" + Texts.Get("ui_day", ((int)ev.Day).ToString()) + ":</color> " +
                                Texts.Describe(ev, sim.State));
                shown++;
            }
            if (shown == 0) body.AppendLine(Texts.Get("ui_no_news"));
            AddButton(Texts.Get("ui_back"), () => Go("main"));
        }

        private static void PoliticsPage(Simulation sim, Faction f, StringBuilder body)
        {
            body.AppendLine(Texts.FactionName(f) + ": " + Texts.Get("ui_strength").ToLowerInvariant() + " " +
                            sim.Strength(f).ToString("0") + ", " + sim.CountSettlements(f.Id) + " " + Texts.Get("ui_settlements"));
            foreach (Faction other in sim.State.Factions)
            {
                // Eliminated factions and the faction itself are skipped.
                if (other.Eliminated || other.Id == f.Id) continue;
                Relation rel = sim.Rel(f, other);
                // Treaty colours take precedence; otherwise relation values of 25 or more show
                // green, -25 or less orange, and anything between white.
                string color = rel.Treaty == Treaty.War ? "#FF5A4A"
                             : rel.Treaty == Treaty.Alliance ? "#5AD7FF"
                             : rel.Value >= 25f ? "#9BE36A"
                             : rel.Value <= -25f ? "#FFA64A" : "#FFFFFF";
                body.AppendLine("<color=" + color + ">" + Texts.FactionName(other) + "</color>: " +
                                Texts.Get("tr_" + rel.Treaty) + " (" + rel.Value.ToString("+0;-0;0") + "), " +
                                Texts.Get("ui_strength").ToLowerInvariant() + " " + sim.Strength(other).ToString("0"));
            }
            AddButton(Texts.Get("ui_back"), () => Go("main"));
        }

        /// <summary>
        /// /living diplo: state | open [role] | click N | press words | close
        /// Drives the NPC panel (the same buttons a player's click reaches) and dumps it.
        /// </summary>
        public static string DevCommand(string[] a)
        {
            // With no subcommand the call only reports the panel's state.
            string sub = a.Length > 1 ? a[1] : "state";
            if (sub == "open")
            {
                if (Player.m_localPlayer == null) return "no player";
                FactionMember npc = null;
                // Only members closer than 60 units count, and the closest match wins.
                float bestDistance = 60f;
                foreach (FactionMember member in FactionMember.All)
                {
                    float d = Vector3.Distance(member.transform.position, Player.m_localPlayer.transform.position);
                    if (d >= bestDistance) continue;
                    // An optional third word keeps only members whose role name starts with it,
                    // ignoring case.
                    if (a.Length >= 3 && !member.Role.ToString().StartsWith(a[2], StringComparison.OrdinalIgnoreCase)) continue;
                    bestDistance = d;
                    npc = member;
                }
                if (npc == null) return "no faction member nearby";
                Open(npc, Player.m_localPlayer);
                // Set after Open, so the dev panel stays open at any distance until Close.
                _devOpened = true;
            }
            else if (sub == "click" && a.Length > 2)
            {
                // Button numbers are zero-based indexes into Actions, matching the numbers the
                // dump prints.
                int i = int.Parse(a[2]);
                if (!IsOpen || i < 0 || i >= Actions.Count) return "no such button";
                Click(Actions[i]);
            }
            else if (sub == "press" && a.Length > 2)
            {
                // All words after "press" are joined, and the first button whose label contains
                // them, ignoring case, is clicked.
                string words = string.Join(" ", a, 2, a.Length - 2);
                int i = Labels.FindIndex(l => l.IndexOf(words, StringComparison.OrdinalIgnoreCase) >= 0);
                if (!IsOpen || i < 0) return "no button with '" + words + "'";
                Click(Actions[i]);
            }
            else if (sub == "close")
            {
                Close();
            }
            // Every subcommand ends with the dump below, or "closed" if the panel is not open
            // after it.
            if (!IsOpen) return "closed";
            StringBuilder text = new StringBuilder();
            // The dump starts with the page name in brackets and the title, then the body text,
            // then one line per button with its index.
            text.AppendLine("[" + _page + "] " + _title.text);
            text.AppendLine(_body.text);
            for (int i = 0; i < Labels.Count; i++) text.AppendLine("  (" + i + ") " + Labels[i]);
            return text.ToString().TrimEnd();
        }
    }
}
