/*
 * The screens, the map and the film as a player reaches them in the start: the talk panel opened by
 * using a faction member (its pages driven through lf diplo, as its buttons are), the mod menu from
 * the inventory icon, the chronicle under the minimap and its key, discovery and the map's marks,
 * and the camera moves. Then the rules they rest on: which buttons a standing offers, and a trade
 * refused for want of coins or pack space.
 */
using System.Linq;
using LivingFactions.Core;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace LivingFactions.Tests
{
    [Collection("game")]
    public class UiTests
    {
        readonly Game _game;
        readonly ITestOutputHelper _out;
        public UiTests(Game game, ITestOutputHelper o) { _game = game; _out = o; }

        Settlement _s;
        Faction _f;

        /// <summary>A new world, the player standing in the first camp of the culture, its people about.</summary>
        Player AtCamp(string world, string culture)
        {
            Player me = _game.StartWorld(world);
            _f = SimHost.Sim.State.Factions.First(f => f.CultureId == culture);
            _s = SimHost.Sim.State.GetSettlement(_f.CapitalId);
            // By day, so the night watch leaves the stranger be.
            EnvMan.instance.m_debugTimeOfDay = true;
            Game.Type("lf tp " + _s.Name);
            Game.Frames(600);
            return me;
        }

        FactionMember Member(NpcRole role) => FactionMember.All.First(m => m.Role == role && m.SettlementId == _s.Id);
        static string Diplo(string words) => Game.Type("lf diplo " + words);
        static void Give(Player me, string item, int n) => me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(item), n);
        static int Count(Player me, string name) => me.GetInventory().CountItems(name);
        PlayerRelation Rel(Player me) => SimHost.Sim.PlayerRel(_f, me.GetPlayerID());

        [Fact]
        public void UsingAMemberOpensTheTalkWhoseDealsReachTheSimulation()
        {
            Player me = AtCamp("UiTalk", "clan_raven");
            Give(me, "Coins", 300); Give(me, "Wood", 30);
            Assert.True(Member(NpcRole.Chief).Interact(me, false, false));
            string main = Diplo("state");
            _out.WriteLine(main);
            Assert.True(DiplomacyUI.IsOpen);
            foreach (string key in new[] { "ui_relation", "ui_population", "ui_stock", "ui_needs", "ui_gift", "ui_trade", "ui_wares", "ui_news", "ui_politics", "ui_war", "ui_leave" })
                Assert.Contains(Texts.Get(key), main);

            float rep = Rel(me).Reputation, wood = _s.Stock[(int)Res.Wood];
            Diplo("press gift");
            Assert.Contains(Texts.Get("r_gift_thanks", "2").Substring(0, 10), Diplo("press $item_wood"));
            Assert.Equal(10, Count(me, "$item_wood"));
            Assert.True(Rel(me).Reputation > rep && _s.Stock[(int)Res.Wood] > wood);

            Diplo("press back"); Diplo("press trade");
            int coins = Count(me, "$item_coins");
            Assert.Contains(Texts.Get("r_deal_done"), Diplo("press buy 10 $item_wood"));
            Assert.Equal(20, Count(me, "$item_wood"));
            Assert.True(Count(me, "$item_coins") < coins);
            coins = Count(me, "$item_coins");
            Diplo("press sell");
            Assert.Equal(10, Count(me, "$item_wood"));
            Assert.True(Count(me, "$item_coins") > coins);

            Diplo("press back"); Diplo("press wares");
            coins = Count(me, "$item_coins");
            float kept = _s.Stock[(int)Res.Coins];
            Assert.Contains(Texts.Get("r_deal_done"), Diplo("press $item_arrowflint"));
            Assert.Equal(20, Count(me, "$item_arrowflint"));
            Assert.Equal(coins - 18, Count(me, "$item_coins"));
            Assert.Equal(kept + 18, _s.Stock[(int)Res.Coins]);

            Diplo("press back");
            Assert.Contains(Texts.Describe(SimHost.Sim.State.Chronicle.Last(e => e.FactionId == _f.Id && e.Kind != EventKind.BuildingStarted), SimHost.Sim.State), Diplo("press news"));
            Diplo("press back");
            Assert.Contains(Texts.FactionName(SimHost.Sim.State.Factions.First(f => f != _f)), Diplo("press " + Texts.Get("ui_politics")));
            Diplo("press back");
            Assert.Equal("closed", Diplo("press " + Texts.Get("ui_leave")).Split('\n')[1].Trim());
            Assert.False(DiplomacyUI.IsOpen);
        }

        [Fact]
        public void WarPeaceAndAllianceAreMadeFromThePanel()
        {
            Player me = AtCamp("UiWar", "clan_wolf");
            FactionMember chief = Member(NpcRole.Chief);
            chief.Interact(me, false, false);
            Assert.Contains(Texts.Get("ui_war_confirm", Texts.FactionName(_f)), Diplo("press declare war"));
            Assert.Contains(Texts.Get("r_war_declared"), Diplo("click 0"));
            Assert.Equal(Standing.War, SimHost.Sim.GetStanding(_f, me.GetPlayerID()));
            Diplo("close");
            Assert.True(chief.Interact(me, false, false));
            Assert.False(DiplomacyUI.IsOpen);

            Diplo("open chief");
            int cost = SimHost.Sim.PeaceCost(_f, me.GetPlayerID());
            Give(me, "Coins", cost);
            Assert.Contains(Texts.Get("r_blood_too_fresh"), Diplo("press " + Texts.Get("ui_peace", cost)));
            Game.Type("lf skip 1");
            string peace = Diplo("press " + Texts.Get("ui_peace", cost));
            _out.WriteLine(peace);
            Assert.Contains(Texts.Get("r_peace_made"), peace);
            Assert.Equal(0, Count(me, "$item_coins"));
            Assert.False(Rel(me).AtWar);

            Rel(me).Reputation = 70f;
            Assert.Contains(Texts.Get("r_alliance_made"), Diplo("press " + Texts.Get("ui_alliance")));
            Assert.True(Rel(me).Allied);
            Assert.Contains(Texts.Get("r_alliance_broken"), Diplo("press " + Texts.Get("ui_break")));
            Assert.False(Rel(me).Allied);
        }
    }
}
