/*
 * The relic items and the night watch in a hosted world: the relics are in the object database, a
 * grant and a purchase give one with its relic mark, the language renames them; at night a guard
 * halts a neutral player and then attacks, and the watch's countdown runs and ends.
 */
using System;
using System.IO;
using System.Linq;
using LivingFactions.Core;
using UnityEngine;
using Xunit;

namespace LivingFactions.Tests
{
    [Collection("game")]
    public class ItemsWatchTests : IDisposable
    {
        readonly Game _game;
        /// <summary>
        /// Captured when the test class is built, so Dispose can put back the night attack chance
        /// that the halt test raises to 1.
        /// </summary>
        readonly float _chance = ModConfig.NightAttackChance.Value;
        public ItemsWatchTests(Game game) { _game = game; }

        public void Dispose()
        {
            // The debug clock is switched off again so the next test in the collection runs on the
            // game's own time. The null check covers a test that never started a world.
            if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = false;
            ModConfig.NightAttackChance.Value = _chance;
        }

        // What the game printed (speech, messages) over that many frames.
        static string Frames(int n)
        {
            var was = System.Console.Out;
            var seen = new StringWriter();
            // All console output goes into the writer while the frames run. The finally puts the
            // old writer back even if a frame throws, so later output is not lost.
            System.Console.SetOut(seen);
            try { Game.Frames(n); }
            finally { System.Console.SetOut(was); }
            return seen.ToString();
        }

        // The player at a settlement's centre, its people placed by day, then night falls.
        static Settlement NightAt(Player me)
        {
            Settlement s = SimHost.Sim.State.Settlements.First(x => !x.Destroyed);
            EnvMan.instance.m_debugTimeOfDay = true;
            // The settlement's people are placed under this daytime value over the 300 frames
            // after the teleport. Only then does 0.9 bring the night, so the watch starts with
            // everyone in place.
            EnvMan.instance.m_debugTime = 0.5f;
            Commands.Run("tp " + s.Name.ToLowerInvariant());
            Game.Frames(300);
            EnvMan.instance.m_debugTime = 0.9f;
            return s;
        }

        /// <summary>
        /// Reads the shared data of the prefab in the object database. The language test compares
        /// it with the shared data of a held item, to show the rename reaches both.
        /// </summary>
        static ItemDrop.ItemData.SharedData Shared(string prefab) =>
            ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared;

        [Fact]
        public void TheRelicsAreInTheObjectDatabase()
        {
            _game.StartWorld("ItemsDb");
            Assert.Equal("equipped LF_WolfFangAxe (OneHandedWeapon)", Commands.Run("gear LF_WolfFangAxe"));
            Assert.Equal(ItemDrop.ItemData.ItemType.Shield, Shared("LF_BonePlateShield").m_itemType);
        }

        [Fact]
        public void AGrantAndAPurchaseGiveARelicWithItsMark()
        {
            Player me = _game.StartWorld("ItemsGive");
            Faction f = SimHost.Sim.State.Factions[0];
            // The affix string given here is what later shows in the item's custom data under
            // Wares.RelicKey.
            Assert.True(Rewards.Give(me, Rewards.RavenAxe, "keen", f, me.transform.position));
            var ware = new Ware { Kind = "relic", Item = "LF_GreyBlade", Amount = 1, Affix = "stout" };
            Assert.True(Wares.Deliver(ware, f, me.GetInventory()));
            var bag = me.GetInventory().GetAllItems();
            Assert.Equal("keen", bag.Single(i => i.m_dropPrefab.name == Rewards.RavenAxe).m_customData[Wares.RelicKey]);
            Assert.Equal("stout", bag.Single(i => i.m_dropPrefab.name == "LF_GreyBlade").m_customData[Wares.RelicKey]);
            // A lasting relic, bought or granted, comes whole at its doubled maximum.
            Assert.True(Wares.Deliver(new Ware { Kind = "relic", Item = "ShieldBronzeBuckler", Amount = 1, Affix = "lasting" }, f, me.GetInventory()));
            Assert.True(Rewards.Give(me, Rewards.DvergrAxe, "lasting", f, me.transform.position));
            // Assert.All alone would pass on an empty set. The count of 2 below proves that both
            // the purchase and the grant produced a lasting item at full durability.
            Assert.All(bag.Where(i => Wares.AffixOf(i) == "lasting"), i => Assert.Equal(i.GetMaxDurability(), i.m_durability));
            Assert.Equal(2, bag.Count(i => Wares.AffixOf(i) == "lasting"));
        }

        [Fact]
        public void TheLanguageRenamesTheRelics()
        {
            Player me = _game.StartWorld("ItemsLang");
            Commands.Run("gear LF_WolfFangAxe");
            try
            {
                Commands.Run("lang mod pl");
                Assert.Equal("Kieł Wilka", Shared("LF_WolfFangAxe").m_name);
                Assert.Equal("Kieł Wilka", me.GetInventory().GetAllItems().Single(i => i.m_dropPrefab.name == "LF_WolfFangAxe").m_shared.m_name);
                // A vanilla item keeps its untranslated token, so only the relics are renamed by
                // the mod's language.
                Assert.Equal("$item_axeiron", Shared("AxeIron").m_name);
            }
            finally { Commands.Run("lang mod auto"); }
            // The finally has already restored the automatic language, so the relic loses its
            // Polish name even though the asserts above could have failed.
            Assert.NotEqual("Kieł Wilka", Shared("LF_WolfFangAxe").m_name);
        }

        [Fact]
        public void AtNightAGuardHaltsANeutralPlayerThenAttacks()
        {
            Player me = _game.StartWorld("WatchHalt");
            Settlement s = NightAt(me);
            Faction f = SimHost.Sim.State.GetFaction(s.FactionId);
            // A chance of 1 makes the attack after the halt certain instead of random.
            ModConfig.NightAttackChance.Value = 1f;
            // only Neutral and Wary are challenged
            SimHost.Sim.PlayerRel(f, me.GetPlayerID()).Reputation = 50f;
            Assert.DoesNotContain(Texts.Get("night_halt"), Frames(600));
            SimHost.Sim.PlayerRel(f, me.GetPlayerID()).Reputation = -20f;
            string said = Frames(900);
            Assert.Contains(Texts.Get("night_halt"), said);
            Assert.Contains(Texts.Get("night_attack"), said);
            FactionMember guard = FactionMember.All.First(m => m.SettlementId == s.Id && m.Role == NpcRole.Guard);
            Assert.True(guard.IsHostileTo(me));
            // resolved once a night: no second halt
            Assert.DoesNotContain(Texts.Get("night_halt"), Frames(90 * 60));
            // By the end of the long quiet run, the guard that attacked is no longer hostile.
            Assert.False(guard.IsHostileTo(me));
        }

        [Fact]
        public void TheWatchCountsDownUntilThePlayerLeaves()
        {
            Player me = _game.StartWorld("WatchCount");
            Settlement s = NightAt(me);
            NightWatch.Raise(s.Id, me, me.transform.position);
            // The countdown message with 90 must appear within the first 30 frames after the watch
            // is raised.
            Assert.Contains(Texts.Get("msg_night_count", 90), Frames(30));
            // Moving 500 m along x takes the player out of the watch's reach.
            me.transform.position += new Vector3(500f, 0f, 0f);
            Assert.Contains(Texts.Get("msg_night_away"), Frames(2));
            // The away message comes within 2 frames and is then not repeated over the next 60.
            Assert.DoesNotContain(Texts.Get("msg_night_away"), Frames(60));
        }
    }
}
