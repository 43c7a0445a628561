/*
 * The screens, the map and the film as a player reaches them in the start: the talk panel opened by
 * using a faction member (its pages driven through lf diplo, as its buttons are), the mod menu from
 * the inventory icon, the chronicle under the minimap and its key, discovery and the map's marks,
 * and the camera moves. Then the rules they rest on: which buttons a standing offers, and a trade
 * refused for want of coins or pack space.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace LivingFactions.Tests
{
    /// <summary>
    /// Drives the mod's panels, menu, chronicle, map marks and camera through the Game fixture of
    /// the "game" collection, so these tests share one game and xUnit does not run them in
    /// parallel. Each talk test starts with AtCamp. AtCamp stores the chosen faction and its
    /// capital in _f and _s, and Member, Rel and the stock checks read those fields, so it must be
    /// called first. Panel actions go through the lf diplo console command, and the text it returns
    /// is searched for localized strings from Texts. Tests that change ModConfig values set them
    /// back in finally blocks because the config outlives the test.
    /// </summary>
    [Collection("game")]
    public class UiTests
    {
        readonly Game _game;
        public UiTests(Game game) { _game = game; }

        Settlement _s;
        Faction _f;

        /// <summary>A new world, the player standing in the first camp of the culture, its people about.</summary>
        Player AtCamp(string world, string culture)
        {
            Player me = _game.StartWorld(world);
            // First throws if the new world has no faction of that culture.
            _f = SimHost.Sim.State.Factions.First(f => f.CultureId == culture);
            _s = SimHost.Sim.State.GetSettlement(_f.CapitalId);
            // By day, so the night watch leaves the stranger be.
            EnvMan.instance.m_debugTimeOfDay = true;
            Game.Type("lf tp " + _s.Name);
            // The 600 frames let the camp's people appear before Member looks them up in
            // FactionMember.All.
            Game.Frames(600);
            return me;
        }

        /// <summary>
        /// Only members of the stored settlement count, and First throws if that role is missing
        /// there.
        /// </summary>
        FactionMember Member(NpcRole role) => FactionMember.All.First(m => m.Role == role && m.SettlementId == _s.Id);
        static string Diplo(string words) => Game.Type("lf diplo " + words);
        /// <summary>
        /// Give takes a prefab name such as "Coins", whereas Count takes the shared name token such
        /// as "$item_coins".
        /// </summary>
        static void Give(Player me, string item, int n) => me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), n);
        static int Count(Player me, string name) => me.GetInventory().CountItems(name);
        PlayerRelation Rel(Player me) => SimHost.Sim.PlayerRel(_f, me.GetPlayerID());

        [Fact]
        public void UsingAMemberOpensTheTalkWhoseDealsReachTheSimulation()
        {
            Player me = AtCamp("UiTalk", "clan_raven");
            Give(me, "Coins", 300); Give(me, "Wood", 30);
            // Interact returns true when using the chief opens the talk, and the diplo commands
            // that follow act on that open panel.
            Assert.True(Member(NpcRole.Chief).Interact(me, false, false));
            string main = Diplo("state");
            foreach (string key in new[] { "ui_relation", "ui_population", "ui_stock", "ui_needs", "ui_gift", "ui_trade", "ui_wares", "ui_news", "ui_politics", "ui_war", "ui_leave" })
                Assert.Contains(Texts.Get(key), main);

            // Reputation and the settlement's wood are read before the gift so the reply and the
            // stock can be checked against them.
            float rep = Rel(me).Reputation, wood = _s.Stock[(int)Res.Wood];
            Diplo("press gift");
            string said = Diplo("press $item_wood");
            // The thanks line carries the reputation gained, rounded to a whole number by the "0"
            // format, so the gain is worked out again after the gift.
            Assert.Contains(Texts.Get("r_gift_thanks", (Rel(me).Reputation - rep).ToString("0")), said);
            // The player was given 30 wood and 10 remain, so the gift took 20.
            Assert.Equal(10, Count(me, "$item_wood"));
            Assert.True(_s.Stock[(int)Res.Wood] > wood);

            Diplo("press back"); Diplo("press trade");
            int coins = Count(me, "$item_coins");
            // Buying 10 raises the player's wood from 10 to 20, and the sell that follows takes it
            // back to 10 and pays coins.
            Assert.Contains(Texts.Get("r_deal_done"), Diplo("press buy 10 $item_wood"));
            Assert.Equal(20, Count(me, "$item_wood"));
            Assert.True(Count(me, "$item_coins") < coins);
            coins = Count(me, "$item_coins");
            Diplo("press sell");
            Assert.Equal(10, Count(me, "$item_wood"));
            Assert.True(Count(me, "$item_coins") > coins);

            Diplo("press back"); Diplo("press wares");
            // At the starting reputation the bow is refused, and setting reputation to 30 lets the
            // same press succeed.
            Assert.Contains(Texts.Get("r_not_trusted"), Diplo("press $item_bow"));
            Rel(me).Reputation = 30f;
            // Going back and opening wares again redraws the page after the reputation change.
            Diplo("press back"); Diplo("press wares");
            coins = Count(me, "$item_coins");
            float kept = _s.Stock[(int)Res.Coins];
            Assert.Contains(Texts.Get("r_deal_done"), Diplo("press $item_bow"));
            // The bought bow carries the "light" affix, and its 180 coins leave the player and are
            // added to the settlement's coin stock in full.
            Assert.Equal("light", Wares.AffixOf(me.GetInventory().GetAllItems().Single(i => i.m_shared.m_name == "$item_bow")));
            Assert.Equal(coins - 180, Count(me, "$item_coins"));
            Assert.Equal(kept + 180, _s.Stock[(int)Res.Coins]);

            Diplo("press back");
            // The news page must show the faction's latest chronicle event, passing over
            // BuildingStarted entries.
            Assert.Contains(Texts.Describe(SimHost.Sim.State.Chronicle.Last(e => e.FactionId == _f.Id && e.Kind != EventKind.BuildingStarted), SimHost.Sim.State), Diplo("press news"));
            Diplo("press back");
            Assert.Contains(Texts.FactionName(SimHost.Sim.State.Factions.First(f => f != _f)), Diplo("press " + Texts.Get("ui_politics")));
            Diplo("press back");
            // The command's result is on the second line of its output, "closed" here.
            Assert.Equal("closed", Diplo("press " + Texts.Get("ui_leave")).Split('\n')[1].Trim());
            Assert.False(DiplomacyUI.IsOpen);
        }

        [Fact]
        public void WarPeaceAndAllianceAreMadeFromThePanel()
        {
            Player me = AtCamp("UiWar", "clan_wolf");
            FactionMember chief = Member(NpcRole.Chief);
            chief.Interact(me, false, false);
            // Declaring war first asks for confirmation naming the faction; click 0 presses the
            // prompt's first button, which confirms it.
            Assert.Contains(Texts.Get("ui_war_confirm", Texts.FactionName(_f)), Diplo("press declare war"));
            Assert.Contains(Texts.Get("r_war_declared"), Diplo("click 0"));
            Assert.Equal(Standing.War, SimHost.Sim.GetStanding(_f, me.GetPlayerID()));
            Diplo("close");
            // At war, using the chief still returns true but opens no panel, so "open chief" opens
            // it through the command instead.
            Assert.True(chief.Interact(me, false, false));
            Assert.False(DiplomacyUI.IsOpen);

            Diplo("open chief");
            int cost = SimHost.Sim.PeaceCost(_f, me.GetPlayerID());
            Give(me, "Coins", cost);
            // With the price in hand, peace is still refused until lf skip 1 has moved the world
            // on a day.
            Assert.Contains(Texts.Get("r_blood_too_fresh"), Diplo("press " + Texts.Get("ui_peace", cost)));
            Game.Type("lf skip 1");
            Assert.Contains(Texts.Get("r_peace_made"), Diplo("press " + Texts.Get("ui_peace", cost)));
            // Give added exactly PeaceCost coins, so none are left once peace is bought.
            Assert.Equal(0, Count(me, "$item_coins"));
            Assert.False(Rel(me).AtWar);

            // Reputation is raised to 70 before the alliance is offered.
            Rel(me).Reputation = 70f;
            Assert.Contains(Texts.Get("r_alliance_made"), Diplo("press " + Texts.Get("ui_alliance")));
            Assert.True(Rel(me).Allied);
            Assert.Contains(Texts.Get("r_alliance_broken"), Diplo("press " + Texts.Get("ui_break")));
            Assert.False(Rel(me).Allied);
        }

        [Fact]
        public void HuntsAndFindsAreDealtWithInThePanel()
        {
            Player me = AtCamp("UiHunt", "clan_raven");
            Member(NpcRole.Chief).Interact(me, false, false);
            Diplo("press hunt");
            Diplo("press " + Texts.Get("ui_hunt_take"));
            Assert.Equal("Eikthyr", BossHunt.Current(me).Value.Key);
            // A spawned Eikthyr killed by one 1000-point slash counts for the hunt just taken.
            Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), me.transform.position + Vector3.forward * 20f, Quaternion.identity)
                .GetComponent<Character>().Damage(new HitData { m_damage = new HitData.DamageTypes { m_slash = 1000f } });
            // The coin stock is set to 200 so the settlement can pay the 150 reward, and since the
            // player held no coins, the count afterwards is exactly 150.
            _s.Stock[(int)Res.Coins] = 200f;
            Diplo("press back"); Diplo("press hunt");
            Assert.Contains(Texts.Get("r_hunt_paid"), Diplo("press " + Texts.Get("ui_hunt_claim", 150)));
            Assert.Equal(150, Count(me, "$item_coins"));

            // The flint spear comes from the second wares page and arrives as a find marked with
            // MysteryKey.
            Diplo("press wares"); Diplo("press " + Texts.Get("ui_wares_next"));
            Diplo("press $item_spearflint");
            ItemDrop.ItemData find = me.GetInventory().GetAllItems().First(i => i.m_customData.ContainsKey(Wares.MysteryKey));
            string identify = "press " + Texts.Get("ui_identify", "$item_spearflint");
            // Identifying is refused until reputation reaches 30, and the reply then names the
            // find's own affix.
            Assert.Contains(Texts.Get("r_not_trusted"), Diplo(identify));
            Rel(me).Reputation = 30f;
            string said = Diplo(identify);
            Assert.Contains(Texts.Get("r_identified", Texts.Get("affix_" + Wares.AffixOf(find))), said);
        }

        [Fact]
        public void TheEnvoyTellsWhy()
        {
            Player me = AtCamp("UiEnvoy", "dvergr_hold");
            Give(me, "Coins", 100);
            Assert.True(Member(NpcRole.Envoy).Interact(me, false, false));
            // The envoy's page shows envoy_between, and going back after a coin gift shows the
            // reason line rep_why_gift.
            Assert.Contains(Texts.Get("envoy_between"), Diplo("state"));
            Diplo("press gift"); Diplo("press $item_coins");
            Assert.Contains(Texts.Get("rep_why_gift"), Diplo("press back"));
        }

        [Fact]
        public void TheTalkEndsOnEscapeAndOnWalkingAway()
        {
            Player me = AtCamp("UiClose", "clan_stag");
            FactionMember chief = Member(NpcRole.Chief);
            chief.Interact(me, false, false);
            // An open talk blocks game input, so after Escape both the panel and the block must be
            // gone.
            Assert.True(Jotunn.Managers.GUIManager.InputBlocked);
            Loop.Press(KeyCode.Escape);
            Game.Frames(1);
            Loop.Release(KeyCode.Escape);
            Assert.False(DiplomacyUI.IsOpen || Jotunn.Managers.GUIManager.InputBlocked);
            chief.Interact(me, false, false);
            // Moving 20 units away and running one frame ends the talk too.
            me.transform.position += Vector3.right * 20f;
            Game.Frames(1);
            Assert.False(DiplomacyUI.IsOpen || Jotunn.Managers.GUIManager.InputBlocked);
        }

        /// <summary>The labels of the buttons the talk's main page shows now.</summary>
        static string Buttons()
        {
            string shown = Diplo("open chief");
            // Button labels are the output lines that begin with two spaces and an opening
            // parenthesis.
            return string.Join("\n", shown.Split('\n').Where(l => l.StartsWith("  (")));
        }

        [Fact]
        public void TheButtonsFollowTheStanding()
        {
            Player me = AtCamp("UiStanding", "clan_stag");
            string[] trade = { "ui_gift", "ui_trade", "ui_wares" }, talk = { "ui_news", "ui_politics", "ui_leave" };
            string neutral = Buttons();
            Assert.All(trade.Concat(talk).Concat(new[] { "ui_alliance", "ui_war" }), k => Assert.Contains(Texts.Get(k), neutral));
            // A neutral standing offers hiring at the settlement's HirePrice, and no break button.
            Assert.Contains(Texts.Get("ui_hire", Company.HirePrice(_s)), neutral);
            Assert.DoesNotContain(Texts.Get("ui_break"), neutral);

            // At -60 the trade buttons vanish, though the alliance button is still listed.
            Rel(me).Reputation = -60f;
            string hostile = Buttons();
            Assert.All(trade, k => Assert.DoesNotContain(Texts.Get(k), hostile));
            Assert.Contains(Texts.Get("ui_alliance"), hostile);

            // War leaves gift and peace at PeaceCost, and hides trade, alliance, war and hunt.
            Rel(me).AtWar = true;
            string war = Buttons();
            Assert.Contains(Texts.Get("ui_gift"), war);
            Assert.Contains(Texts.Get("ui_peace", SimHost.Sim.PeaceCost(_f, me.GetPlayerID())), war);
            Assert.All(new[] { "ui_trade", "ui_alliance", "ui_war", "ui_hunt" }, k => Assert.DoesNotContain(Texts.Get(k), war));

            // AtWar is cleared before Allied is set, so the page shows the allied set: trade,
            // break, war and hunt, and no alliance button.
            Rel(me).AtWar = false; Rel(me).Allied = true; Rel(me).Reputation = 50f;
            string ally = Buttons();
            Assert.All(trade.Concat(new[] { "ui_break", "ui_war", "ui_hunt" }), k => Assert.Contains(Texts.Get(k), ally));
            Assert.DoesNotContain(Texts.Get("ui_alliance"), ally);
            Diplo("close");
        }

        [Fact]
        public void ATradeIsRefusedForWantOfCoinsOrPackSpace()
        {
            Player me = AtCamp("UiRefused", "clan_raven");
            Diplo("open chief"); Diplo("press trade");
            float wood = _s.Stock[(int)Res.Wood];
            // With no coins the purchase is refused, and the wood stock read just before is
            // checked as unchanged at the end.
            Assert.Contains(Texts.Get("r_not_enough_coins"), Diplo("press buy 10 $item_wood"));
            Give(me, "Coins", 100);
            // Iron swords are added for every empty slot, so both the next purchase and the torch
            // from wares are refused for space.
            Give(me, "SwordIron", me.GetInventory().GetEmptySlots());
            Assert.Contains(Texts.Get("r_pack_full"), Diplo("press buy 10 $item_wood"));
            Diplo("press back"); Diplo("press wares");
            Assert.Contains(Texts.Get("r_pack_full"), Diplo("press $item_torch"));
            // Refused deals move nothing: the player keeps the 100 coins and the settlement keeps
            // its wood.
            Assert.Equal(100, Count(me, "$item_coins"));
            Assert.Equal(wood, _s.Stock[(int)Res.Wood]);
            Diplo("close");
        }

        /// <summary>
        /// Loop.Click returns false when no button with that label is on screen, and the message
        /// names the missing label.
        /// </summary>
        static void Click(string label) => Assert.True(Loop.Click(label), "no button " + label);
        /// <summary>
        /// The mod's settings file sits in the BepInEx config folder, named after the plugin's
        /// Guid.
        /// </summary>
        static string Cfg() => File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"));

        [Fact]
        public void TheModMenuOpensFromItsIconAndItsRowsLandInTheCfg()
        {
            _game.StartWorld("UiMenu");
            InventoryGui.instance.Show();
            // The LF icon on the inventory screen opens the menu and hides the inventory.
            Click("LF");
            Assert.True(ModMenu.IsOpen && !InventoryGui.IsVisible());
            try
            {
                Click(Texts.Get("menu_page_world")); Click(Texts.Get("opt_map_npcs"));
                // One click on a row changes its value and the cfg file already holds the new
                // value when read right after.
                Assert.Contains("VillagersOnMinimap = false", Cfg());
                Click(Texts.Get("menu_page_life")); Click(Texts.Get("opt_night_attack"));
                Assert.Contains("NightAttackChance = 0.8", Cfg());

                Click(Texts.Get("menu_page_general"));
                // Two clicks on the language row reach Russian, and the menu title is then redrawn
                // in Russian; six more clicks on row 0 bring the code back to en.
                Click(Texts.Get("opt_language")); Click(Texts.Get("opt_language"));
                Assert.Equal("ru", Texts.Code);
                Assert.Contains(Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Text>(), t => t.text.EndsWith("— Настройки"));
                for (int i = 0; i < 6; i++) Game.Type("lf menu click 0");
                Assert.Equal("en", Texts.Code);

                // Editing the chronicle's place closes the menu; the drag starts at the widget's
                // own position and ends at 960, 540, which is saved as ChronicleX 0.5.
                Click(Texts.Get("menu_chronicle_edit"));
                Assert.False(ModMenu.IsOpen);
                ChronicleDrag drag = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentInChildren<ChronicleDrag>();
                drag.OnBeginDrag(new PointerEventData { pressPosition = drag.transform.position });
                drag.OnDrag(new PointerEventData { position = new Vector2(960f, 540f) });
                Click(Texts.Get("menu_chronicle_fold"));
                Assert.True(HudWidget.Collapsed);
                Click(Texts.Get("menu_save"));
                Assert.Contains("ChronicleX = 0.5", Cfg());
                Assert.Contains("ChronicleCollapsed = true", Cfg());
                // Expanding and then cancelling drops the change: the menu comes back and the
                // saved value still says collapsed.
                Click(Texts.Get("menu_chronicle_edit")); Click(Texts.Get("menu_chronicle_expand")); Click(Texts.Get("menu_cancel"));
                Assert.True(ModMenu.IsOpen && ModConfig.ChronicleCollapsed.Value);

                Loop.Press(KeyCode.Escape);
                Game.Frames(1);
                Loop.Release(KeyCode.Escape);
                Assert.False(ModMenu.IsOpen || Jotunn.Managers.GUIManager.InputBlocked);
            }
            finally
            {
                // The values the clicks changed are put back, since ModConfig is still read by the
                // later tests in the collection.
                ModConfig.MapNpcs.Value = true;
                ModConfig.NightAttackChance.Value = 0.57f;
                ModConfig.ChronicleX.Value = ModConfig.ChronicleY.Value = -1f;
                ModConfig.ChronicleCollapsed.Value = false;
            }
        }

        [Fact]
        public void TheChronicleTellsTheWorldAndGoesWithItsKeyTheHudAndTheTalk()
        {
            Player me = AtCamp("UiHud", "clan_raven");
            Faction a = SimHost.Sim.State.Factions[1], b = SimHost.Sim.State.Factions[2];
            // War between the second and third factions gives the chronicle a war line to show
            // after 200 frames.
            SimHost.Sim.Rel(a, b).Treaty = Treaty.War;
            Game.Frames(200);
            Text text = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentInChildren<ChronicleDrag>().GetComponent<Text>();
            Assert.Contains(Texts.Get("ui_day", ((int)SimHost.Sim.State.Day).ToString()), text.text);
            // The war line is the localized treaty name, a colon, and both faction names separated
            // by " / ".
            Assert.Contains(Texts.Get("tr_War") + ": " + Texts.FactionName(a) + " / " + Texts.FactionName(b), text.text);
            Assert.Contains(Forecast.ForSettlement(SimHost.Sim, _s)[0].Text, text.text);
            Assert.Contains(Texts.Get("hud_elsewhere"), text.text);
            Assert.Contains(Texts.Get("hud_news"), text.text);

            // Shown runs one frame first so the widget has updated before its active state is
            // read.
            void Shown(bool shown) { Game.Frames(1); Assert.Equal(shown, text.gameObject.activeSelf); }
            // The toggle is Left Alt with H, both held over one frame.
            void Key() { Loop.Press(KeyCode.LeftAlt); Loop.Press(KeyCode.H); Game.Frames(1); Loop.Release(KeyCode.H); Loop.Release(KeyCode.LeftAlt); }
            Key(); Shown(false);
            Key(); Shown(true);
            // The game's own hidden HUD hides the chronicle as well, and so does an open talk.
            Hud.instance.m_userHidden = true; Shown(false);
            Hud.instance.m_userHidden = false; Shown(true);
            Diplo("open chief"); Shown(false);
            Diplo("close"); Shown(true);
        }

        [Fact]
        public void WalkingNearASettlementPutsItOnTheMap()
        {
            Player me = AtCamp("UiMap", "clan_stag");
            Settlement far = SimHost.Sim.State.Settlements.First(s => s.FactionId != _f.Id);
            // m_pins is private; the list obtained is the live one, so later reads see pins as
            // they are added or removed.
            var pins = Traverse.Create(Minimap.instance).Field("m_pins").GetValue<List<Minimap.PinData>>();
            // Settlement pins are Icon1 and named after the settlement followed by a parenthesis;
            // the zone pins are EventArea of size 180, and the people's pins are None.
            Minimap.PinData pin = pins.First(p => p.m_type == Minimap.PinType.Icon1);
            Assert.StartsWith(Texts.Name(_s.Name) + " (", pin.m_name);
            Assert.Contains(pins, p => p.m_type == Minimap.PinType.EventArea && p.m_worldSize == 180f);
            Assert.Contains(pins, p => p.m_type == Minimap.PinType.None);

            // At 100 units from the far settlement it stays undiscovered and at 80 it is found, so
            // the discovery range lies between the two.
            me.transform.position = new Vector3(far.Pos.X + 100f, 0f, far.Pos.Z);
            Game.Frames(130);
            Assert.DoesNotContain(far.Id, SimHost.Sim.State.Discovered[me.GetPlayerID()]);
            // The console is captured while the player approaches, to catch the entering message.
            var was = System.Console.Out;
            var seen = new StringWriter();
            System.Console.SetOut(seen);
            me.transform.position = new Vector3(far.Pos.X + 80f, 0f, far.Pos.Z);
            Game.Frames(130);
            System.Console.SetOut(was);
            Assert.Contains(far.Id, SimHost.Sim.State.Discovered[me.GetPlayerID()]);
            Assert.Contains(Texts.Get("msg_enter", Texts.Name(far.Name), Texts.Get("tier_" + far.Tier), Texts.FactionName(SimHost.Sim.State.GetFaction(far.FactionId))), seen.ToString());
            // Discovery adds the far settlement's pin, making two Icon1 pins.
            Assert.Equal(2, pins.Count(p => p.m_type == Minimap.PinType.Icon1));

            // On the large map at a close zoom, the pin label shows the faction and the legend
            // gives a coloured square before each faction's name.
            Minimap.instance.m_mode = Minimap.MapMode.Large;
            Minimap.instance.LargeZoom = 0.05f;
            Game.Frames(1);
            pin = pins.First(p => p.m_type == Minimap.PinType.Icon1);
            Assert.Contains(Texts.FactionName(_f), pin.m_NamePinData.PinNameText.text);
            Text legend = Minimap.instance.m_largeRoot.GetComponentInChildren<Text>();
            Assert.Contains("■</color> " + Texts.FactionName(_f), legend.text);
            // With zones off for 130 frames the zone pins go and the legend hides; the value is
            // set back before the check with no frame in between, so they are still gone when
            // read.
            ModConfig.MapZones.Value = false;
            Game.Frames(130);
            ModConfig.MapZones.Value = true;
            Assert.DoesNotContain(pins, p => p.m_type == Minimap.PinType.EventArea);
            Assert.False(legend.gameObject.activeSelf);

            Minimap.instance.m_mode = Minimap.MapMode.Small;
            // One frame with villager marks off clears every None pin.
            ModConfig.MapNpcs.Value = false;
            Game.Frames(1);
            ModConfig.MapNpcs.Value = true;
            Assert.DoesNotContain(pins, p => p.m_type == Minimap.PinType.None);
        }

        [Fact]
        public void FilmMovesPoseTheCameraAndTheLapseRunsTheDays()
        {
            // The film commands run with DevTools on, and finally turns it off again and releases
            // the camera.
            ModConfig.DevTools.Value = true;
            try
            {
                AtCamp("UiFilm", "clan_raven");
                Transform cam = ZNet.instance.GetComponentInChildren<GameCamera>().transform;
                Vector3 heart = new Vector3(_s.Pos.X, 0f, _s.Pos.Z);
                // After 70 frames the orbit holds the camera 40 units from the camp's centre in
                // the ground plane, on its +x side.
                Game.Type("lf orbit " + _s.Id + " 40 20 1 0 90");
                Game.Frames(70);
                Assert.Equal(40f, Utils.DistanceXZ(cam.position, heart), 1);
                Assert.Equal(heart.x + 40f, cam.position.x, 1);
                // The fly move ends 30 units past the centre on z.
                Game.Type("lf fly " + _s.Id + " 0 250 30 80 15 1");
                Game.Frames(70);
                Assert.Equal(heart.z + 30f, cam.position.z, 1);
                // A dolly between two given points ends exactly at the second one, (10, 300, 10).
                Game.Type("lf dolly 0 300 0 0 0 0 10 300 10 0 0 0 1");
                Game.Frames(70);
                Assert.Equal(new Vector3(10f, 300f, 10f), cam.position);
                // The second output line of follow begins with "following", and 70 frames later
                // the camera is within 5 units of the chief.
                Assert.StartsWith("following", Game.Type("lf follow chieftain 1").Split('\n')[1]);
                Game.Frames(70);
                Assert.True(Vector3.Distance(cam.position, Member(NpcRole.Chief).transform.position) < 5f);

                double day = SimHost.Sim.State.Day;
                // This lapse must move the simulation on by at least 2 days within 70 frames.
                Game.Type("lf timelapse 2 1");
                Game.Frames(70);
                Assert.True(SimHost.Sim.State.Day >= day + 2);
                // The sky the lapse drove goes back to the world's clock when it ends.
                Game.Type("lf timelapse 0.5 1 sun");
                Game.Frames(70);
                Assert.False(EnvMan.instance.m_debugTimeOfDay);
                // The day card shows the given words with the current day, and turning it off
                // hides it at once.
                Game.Type("lf daycard on Winter comes");
                Game.Frames(1);
                Text card = Jotunn.Managers.GUIManager.CustomGUIFront.GetComponentsInChildren<Text>().First(t => t.text.Contains("Winter comes"));
                Assert.Contains(Texts.Get("ui_day", ((int)SimHost.Sim.State.Day).ToString()), card.text);
                Game.Type("lf daycard off");
                Assert.False(card.gameObject.activeSelf);

                Game.Type("lf orbit " + _s.Id + " 40 20 10");
                Game.Frames(10);
                // still freezes the camera: over 30 more frames its position does not change.
                Game.Type("lf still");
                Vector3 at = cam.position;
                Game.Frames(30);
                Assert.Equal(at, cam.position);
            }
            finally
            {
                ModConfig.DevTools.Value = false;
                Game.Type("lf cam off");
            }
        }
    }
}
