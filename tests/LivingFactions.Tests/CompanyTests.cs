/*
 * Hired fighters and caravans in a hosted world: two fighters hired at a friendly settlement follow
 * the player through a teleport, the refusals without coins and past the limit, a caravan on the
 * road of a settlement the player stands near, and a staged raid's raiders gone once their time is up.
 */
using System.Linq;
using LivingFactions.Core;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace LivingFactions.Tests
{
    [Collection("game")]
    public class CompanyTests
    {
        readonly Game _game;
        public CompanyTests(Game game) { _game = game; }

        static string Run(string line) => Commands.Run(line);

        /// <summary>At the first settlement, given three soldiers, the reputation changed by rep and the talk opened.</summary>
        static Settlement TalkAt(string rep)
        {
            Settlement s = SimHost.Sim.State.Settlements.First(x => !x.Destroyed);
            s.Soldiers = 3f;
            Run("tp " + s.Id);
            Game.Frames(300);
            Run("rep " + s.FactionId + " " + rep);
            Run("diplo open");
            return s;
        }

        static FactionMember[] Hired(Player me) =>
            FactionMember.All.Where(m => m.Role == NpcRole.Mercenary && m.EmployerId == me.GetPlayerID()).ToArray();

        [Fact]
        public void HiredFightersFollowThroughATeleport()
        {
            Player me = _game.StartWorld("CoHire");
            Settlement s = TalkAt("60");
            me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
            Assert.Contains("«" + Texts.Get("r_hired", 15) + "»", Run("diplo press hire"));
            Assert.Equal(500 - Company.HirePrice(s), me.GetInventory().CountItems("$item_coins"));
            Assert.Equal(2, Hired(me).Length);
            Run("diplo close");
            Run("tp " + SimHost.Sim.State.Settlements.Last(x => !x.Destroyed).Id);
            Assert.Equal(2, Hired(me).Length);
            Assert.All(Hired(me), m => Assert.True(Vector3.Distance(m.transform.position, me.transform.position) < 4f));
        }

        [Fact]
        public void HiringRefusedWithoutCoinsAndPastTheLimit()
        {
            Player me = _game.StartWorld("CoRefuse");
            TalkAt("0");
            Assert.Contains(Texts.Get("r_hire_poor"), Run("diplo press hire"));
            Assert.Empty(Hired(me));
            me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 500);
            Assert.Contains(Texts.Get("r_hired", 10), Run("diplo press hire"));
            int coins = me.GetInventory().CountItems("$item_coins");
            Assert.Contains(Texts.Get("r_hire_full"), Run("diplo press hire"));
            Assert.Equal(coins, me.GetInventory().CountItems("$item_coins"));
            Assert.Equal(2, Hired(me).Length);
        }

        [Fact]
        public void ACaravanComesOrGoesByTheRoadOfANearSettlement()
        {
            _game.StartWorld("CoCaravan");
            Settlement s = SimHost.Sim.State.Settlements.First(x => !x.Destroyed && Roads.HasRoad(x));
            // No night attack: the watch would fell the player, who then stands again far off at the spawn.
            float chance = ModConfig.NightAttackChance.Value;
            ModConfig.NightAttackChance.Value = 0f;
            Run("tp " + s.Id);
            for (int i = 0; i < 120 && !FactionMember.All.Any(m => m.Role == NpcRole.Trader); i++) Loop.Frame(1f);
            ModConfig.NightAttackChance.Value = chance;
            Assert.Contains(FactionMember.All, m => m.Role == NpcRole.Trader && m.SettlementId == s.Id);
            Assert.Equal(2, FactionMember.All.Count(m => m.Role == NpcRole.Escort && m.SettlementId == s.Id));
        }

        [Fact]
        public void StagedRaidersExpire()
        {
            _game.StartWorld("CoRaid");
            Settlement target = SimHost.Sim.State.Settlements.First(x => !x.Destroyed);
            Settlement from = SimHost.Sim.State.Settlements.First(x => x.FactionId != target.FactionId);
            Run("tp " + target.Id);
            Game.Frames(300);
            Raids.Stage(from, target, 3f);
            Assert.Contains(FactionMember.All, m => m.Role == NpcRole.Raider);
            // 240 s to live, and 150 s more while the player stands by.
            for (int i = 0; i < 400; i++) Loop.Frame(1f);
            Assert.DoesNotContain(FactionMember.All, m => m.Role == NpcRole.Raider);
        }
    }
}
