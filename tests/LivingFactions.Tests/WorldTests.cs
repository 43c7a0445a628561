/*
 * The settlements in the world, their people, and the world's rules, run from the start: the player
 * goes to a settlement with lf tp, and the game's own methods (those the mod patches) are called as
 * the game would call them. Then the rules these rest on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LivingFactions.Core;
using UnityEngine;
using Xunit;

namespace LivingFactions.Tests
{
    /// <summary>
    /// Runs the mod inside a live world from the shared "game" fixture and checks settlements,
    /// their people and the player's dealings with them. Most tests begin with Visit, which grows a
    /// world with lf skip and teleports the player to a culture's first standing settlement. The
    /// helpers find the settlement's objects by the settlement and building tags on their ZDOs and
    /// act as the game would, through Hit and Use. Results are read back through SimHost.Sim, and
    /// printed output is captured by Watch while frames run. Config values a test changes are
    /// restored in finally blocks.
    /// </summary>
    [Collection("game")]
    public class WorldTests
    {
        readonly Game _game;
        public WorldTests(Game game) { _game = game; }

        /// <summary>A world grown for some days, with the player standing at noon in the first settlement of a culture.</summary>
        Settlement Visit(string world, int days, int frames = 600, string culture = "clan_raven")
        {
            _game.StartWorld(world);
            EnvMan.instance.m_debugTimeOfDay = true;
            // Days are skipped before the settlement is chosen so the world has grown. Destroyed
            // settlements are passed over, and First throws if the culture has none left.
            if (days > 0) Game.Type("lf skip " + days);
            Settlement s = SimHost.Sim.State.Settlements.First(x => !x.Destroyed && FactionOf(x).CultureId == culture);
            Game.Type("lf tp " + s.Name);
            // The frame count decides how far the area has loaded, and some tests pass small
            // values to look at a settlement mid-build.
            Game.Frames(frames);
            return s;
        }

        /// <summary>What the game printed (messages, talk, log) while the frames ran.</summary>
        static string Watch(int frames, Action act = null)
        {
            var was = System.Console.Out;
            var seen = new StringWriter();
            // Output written during act and the frames is captured, and finally restores the
            // console even if either throws.
            System.Console.SetOut(seen);
            try { act?.Invoke(); Game.Frames(frames); }
            finally { System.Console.SetOut(was); }
            return seen.ToString();
        }

        /// <summary>The settlement's own tagged objects by building id, its people left out.</summary>
        static Dictionary<int, List<GameObject>> Pieces(Settlement s)
        {
            var pieces = new List<Piece>();
            // Only Piece objects within 150 units of the centre are gathered. Each is kept only if
            // its settlement tag names this settlement, and they are grouped by their building
            // tag.
            Piece.GetAllPiecesInRadius(new Vector3(s.Pos.X, 0f, s.Pos.Z), 150f, pieces);
            return pieces.Select(p => p.GetComponent<ZNetView>().GetZDO())
                .Where(z => z.GetInt(Materializer.HashSettlement) == s.Id)
                .GroupBy(z => z.GetInt(Materializer.HashBuilding))
                .ToDictionary(g => g.Key, g => g.Select(z => ZNetScene.instance.FindInstance(z).gameObject).ToList());
        }

        static List<FactionMember> People(Settlement s) => FactionMember.All.Where(m => m.SettlementId == s.Id).ToList();

        /// <summary>
        /// s_instances is private, so the list of live item drops is read by reflection.
        /// </summary>
        static List<ItemDrop> Drops() => HarmonyLib.Traverse.Create(typeof(ItemDrop)).Field<List<ItemDrop>>("s_instances").Value;

        /// <summary>The settlement's chests in its buildings of a kind.</summary>
        static List<Container> Chests(Settlement s, BuildingKind kind) => Pieces(s)
            .Where(p => s.Buildings.Any(b => b.Id == p.Key && b.Kind == kind))
            .SelectMany(p => p.Value).Select(go => go.GetComponent<Container>()).Where(c => c != null).ToList();

        /// <summary>The player opens a chest, puts n of an item in (or takes -n out) and closes it again.</summary>
        static void Use(Container chest, Player me, string item, int n)
        {
            // Interact opens the chest as a use would. The items then move directly between the
            // two inventories, removed by shared name and added by prefab, and SetInUse(false)
            // marks the chest closed again.
            chest.Interact(me, false, false);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            string name = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_name;
            (n > 0 ? me.GetInventory() : chest.GetInventory()).RemoveItem(name, Math.Abs(n));
            (n > 0 ? chest.GetInventory() : me.GetInventory()).AddItem(prefab, Math.Abs(n));
            chest.SetInUse(false);
        }

        /// <summary>The relics the player carries, with their properties.</summary>
        static List<string> Relics(Player me) => me.GetInventory().GetAllItems()
            .Where(i => Wares.AffixOf(i) != null).Select(i => i.m_dropPrefab.name + " " + Wares.AffixOf(i)).ToList();

        static Faction FactionOf(Settlement s) => SimHost.Sim.State.GetFaction(s.FactionId);

        static float Reputation(Settlement s) => SimHost.Sim.PlayerRel(FactionOf(s), Player.m_localPlayer.GetPlayerID()).Reputation;

        /// <summary>A blow, as the game deals it: Character.Damage with a hit that names the attacker.</summary>
        static void Hit(Character who, Character by, float damage)
        {
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = damage } };
            // SetAttacker makes the hit name who struck it, as a blow dealt in play would.
            hit.SetAttacker(by);
            who.Damage(hit);
        }

        [Fact]
        public void ASettlementIsBuiltNearThePlayerABudgetAtATimeOnPadsFittedToTheLand()
        {
            Settlement s = Visit("WBuild", 40, 2);
            // Two frames after arrival, the tagged pieces number exactly one PiecesPerFrame
            // budget.
            Assert.Equal(ModConfig.PiecesPerFrame.Value, Pieces(s).Values.Sum(l => l.Count));
            Game.Frames(600);
            var pieces = Pieces(s);
            foreach (Building b in s.Buildings.Where(b => b.State == BuildingState.Complete))
            {
                Assert.True(pieces.ContainsKey(b.Id), b.Kind + " not built");
                // A building with a negative Plot has no pad to check.
                if (b.Plot < 0) continue;
                Defs.PlotTransform(s, b.Plot, out Vec2 at, out _);
                ZoneSystem.instance.GetGroundHeight(new Vector3(s.Pos.X + at.X, 0f, s.Pos.Z + at.Z), out float ground);
                // Each pad's stored GroundY must lie within 0.3 of the terrain height at the
                // plot's centre.
                Assert.Equal(b.GroundY, ground, 0.3f);
            }
            Assert.Matches("pieces placed this session [1-9]", Game.Type("lf diag"));
        }

        [Fact]
        public void TheAuditPutsBackWhatIsMissingAndABrokenBuildingIsARuin()
        {
            Settlement s = Visit("WAudit", 40, 120);
            Building hut = s.Buildings.First(b => b.Kind == BuildingKind.Hut && b.State == BuildingState.Complete);
            int count = Pieces(s)[hut.Id].Count;
            // Destroying every piece of a complete hut leaves the record saying built while the
            // world lacks it; the audit reports this within 1500 frames and puts all the pieces
            // back within 420 more.
            foreach (GameObject go in Pieces(s)[hut.Id]) ZNetScene.instance.Destroy(go);
            Assert.Contains("the world and the record disagree (1 on record but gone from the world)", Watch(1500));
            Game.Frames(420);
            Assert.Equal(count, Pieces(s)[hut.Id].Count);

            // Only the first third of the pieces is kept, for example 10 of 30, and the hut is
            // then expected to be reported as a ruin.
            foreach (GameObject go in Pieces(s)[hut.Id].Skip(count / 3)) ZNetScene.instance.Destroy(go);
            Assert.Contains("a ruin now", Watch(600));
            Assert.Equal(BuildingState.Destroyed, hut.State);
        }

        [Fact]
        public void AnEnvoyKeepsATentOutsideTheSettlement()
        {
            Settlement s = Visit("WEnvoy", 0, 900);
            // PostOf gives the tent's place, the tent's pieces are grouped under
            // EnvoyPost.BuildingId, and the envoy stands within 1 unit of the post.
            Assert.True(EnvoyPost.PostOf(s, out Vector3 post, out _));
            Assert.Contains(Pieces(s), p => p.Key == EnvoyPost.BuildingId);
            FactionMember envoy = People(s).Single(m => m.Role == NpcRole.Envoy);
            Assert.True(Utils.DistanceXZ(envoy.transform.position, post) < 1f);
        }

        [Fact]
        public void PeopleLiveThereUpToMaxVisibleNpcsWithNamesRolesGearAndWork()
        {
            // A limit of five makes the resident count exact, and finally sets it back to 10.
            ModConfig.MaxVisibleNpcs.Value = 5;
            try
            {
                Settlement s = Visit("WPeople", 40, 2700);
                // Every faction's NPC prefab carries FactionMember and a Humanoid, but not a
                // Player.
                Assert.All(SimHost.Sim.State.Factions.Select(Npcs.PrefabFor), p => Assert.NotNull(p.GetComponent<FactionMember>()));
                Assert.Equal((true, false), (Npcs.PrefabFor(FactionOf(s)).GetComponent<Humanoid>() != null, Npcs.PrefabFor(FactionOf(s)).GetComponent<Player>() != null));
                // The residents: not the envoy, nor a caravan that happens to pass.
                var people = People(s).Where(m => m.Role != NpcRole.Envoy && !Npcs.IsTemporary(m.Role)).ToList();
                Assert.Equal(5, people.Count);
                Assert.Single(people, m => m.Role == NpcRole.Chief);
                Assert.Contains(people, m => m.Role == NpcRole.Guard);
                Assert.Contains(people, m => m.Role == NpcRole.Villager);
                // Each member's DisplayName matches the hover name stored on its ZDO, and the
                // chief's name has the form "word, word".
                Assert.All(people, m => Assert.Equal(m.DisplayName, m.GetComponent<ZNetView>().GetZDO().GetString(ZDOVars.s_overrideHoverName)));
                Assert.Matches(@"^\w+, \w+", people.Single(m => m.Role == NpcRole.Chief).DisplayName);
                Assert.All(people, m => Assert.NotEmpty(m.Humanoid.GetInventory().GetAllItems()));
                Assert.NotNull(people.First(m => m.Role == NpcRole.Guard).Humanoid.GetCurrentWeapon());
                Assert.Contains(people, m => m.Describe().Contains("working"));
                // A worker stands in front of the building it works at, not inside it.
                FactionMember worker = people.First(m => m.Role == NpcRole.Villager);
                Building store = s.Buildings.First(b => b.Kind == BuildingKind.Storehouse && b.State == BuildingState.Complete);
                var work = HarmonyLib.Traverse.Create(worker);
                // WorkAtBuilding is private and is called through Traverse with the centre as a
                // start and a stone axe. The work spot it sets must be more than 3 units from the
                // storehouse plot's centre.
                Assert.True(work.Method("WorkAtBuilding", s, BuildingKind.Storehouse, new Vector3(s.Pos.X, worker.transform.position.y, s.Pos.Z), "AxeStone").GetValue<bool>());
                Defs.PlotTransform(s, store.Plot, out Vec2 plot, out _);
                Assert.True(Utils.DistanceXZ(work.Field<Vector3>("_workSpot").Value, new Vector3(s.Pos.X + plot.X, 0f, s.Pos.Z + plot.Z)) > 3f);
            }
            finally { ModConfig.MaxVisibleNpcs.Value = 10; }
        }

        [Fact]
        public void ABandOnTheMarchIsMetOnTheWay()
        {
            Settlement s = Visit("WSquad", 40, 300);
            // lf expedition sends a band out of the settlement, and a skipped day and 300 frames
            // put it on the road.
            Assert.Contains("expedition out of", Game.Type("lf expedition " + s.Name + " Metal"));
            Game.Type("lf skip 1");
            Game.Frames(300);
            Squad q = SimHost.Sim.State.Squads.Single(b => b.HomeId == s.Id && b.State == SquadState.Outbound);
            var men = FactionMember.All.Where(m => m.SquadId == q.Id).ToList();
            // One body is spawned for each man, the squad's fractional Men being rounded.
            Assert.Equal(Mathf.RoundToInt(q.Men), men.Count);
            Assert.All(men, m => Assert.Equal(NpcRole.Squad, m.Role));
            var target = new Vector3(q.Target.X, 0f, q.Target.Z);
            float far = Utils.DistanceXZ(men[0].transform.position, target);
            Game.Frames(300);
            // After 300 more frames the first man must be more than 5 units closer to the target.
            Assert.True(Utils.DistanceXZ(men[0].transform.position, target) < far - 5f);
        }

        [Fact]
        public void ARaidIsStagedAroundTheSettlementThePlayerIsIn()
        {
            Settlement s = Visit("WRaid", 0, 300);
            Settlement from = SimHost.Sim.State.Settlements.First(o => o.FactionId != s.FactionId);
            // A raid of strength 4 must print a message naming the attacker and the target, and
            // bring exactly four raiders, each 27 to 37 units from the centre.
            string seen = Watch(1, () => SimHost.Sim.RaidInterceptor(from, s, 4f));
            Assert.Contains(Texts.Get("msg_raid", Texts.FactionName(FactionOf(from)), Texts.Name(s.Name)), seen);
            var raiders = FactionMember.All.Where(m => m.Role == NpcRole.Raider).ToList();
            Assert.Equal(4, raiders.Count);
            Assert.All(raiders, r => Assert.InRange(Utils.DistanceXZ(r.transform.position, new Vector3(s.Pos.X, 0f, s.Pos.Z)), 27f, 37f));
        }

        [Fact]
        public void TheyGreetThePlayerAndOfferTalk()
        {
            _game.StartWorld("WGreet");
            EnvMan.instance.m_debugTimeOfDay = true;
            // This test takes Settlements[0] without Visit and runs the teleport inside Watch, so
            // the greeting spoken on arrival is caught.
            Settlement s = SimHost.Sim.State.Settlements[0];
            string seen = Watch(600, () => Game.Type("lf tp " + s.Name));
            // Any of the four neutral greetings passes: the bare key or the key with 1, 2 or 3.
            Assert.Contains(new[] { "", "1", "2", "3" }, n => seen.Contains("[say LF_Viking(Clone)] " + Texts.Get("greet_Neutral" + n)));
            Assert.EndsWith(Texts.Get("ui_talk"), People(s).First().Humanoid.GetHoverText());
        }

        [Fact]
        public void HittingAMemberCostsReputationAndAngersThemAndTheirAllies()
        {
            Settlement s = Visit("WHit", 0, 600);
            Player me = Player.m_localPlayer;
            FactionMember guard = People(s).First(m => m.Role == NpcRole.Guard);
            Settlement other = SimHost.Sim.State.Settlements.First(o => o.FactionId != s.FactionId);
            // Allying the two factions lets the test check that the anger reaches a member of the
            // ally.
            SimHost.Sim.Rel(FactionOf(s), FactionOf(other)).Treaty = Treaty.Alliance;
            var ally = UnityEngine.Object.Instantiate(Npcs.PrefabFor(FactionOf(other)), guard.transform.position + Vector3.right * 3f, Quaternion.identity).GetComponent<FactionMember>();
            ally.Setup(other.FactionId, other.Id, NpcRole.Guard, 7);
            float rep = Reputation(s);
            Hit(guard.Humanoid, me, 1f);
            // The first hit costs ReputationPerHit but leaves both members friendly; after 30
            // frames a second hit turns both the guard and the ally hostile.
            Assert.Equal(rep - ModConfig.ReputationPerHit.Value, Reputation(s), 3);
            Assert.False(guard.IsHostileTo(me) || BaseAI.IsEnemy(ally.Humanoid, me));
            Game.Frames(30);
            Hit(guard.Humanoid, me, 1f);
            Assert.True(guard.IsHostileTo(me) && BaseAI.IsEnemy(ally.Humanoid, me));
        }

        [Fact]
        public void KillingAMemberOrTheChiefReachesTheSimulation()
        {
            Settlement s = Visit("WKill", 40, 600);
            Player me = Player.m_localPlayer;
            float people = s.Population, rep = Reputation(s);
            Hit(People(s).First(m => m.Role == NpcRole.Villager).Humanoid, me, 1000f);
            Hit(People(s).Single(m => m.Role == NpcRole.Chief).Humanoid, me, 1000f);
            // Killing a villager and the chief takes 2 from Population, leaves the settlement
            // leaderless and cuts reputation by more than 30.
            Assert.Equal(people - 2f, s.Population);
            Assert.True(SimHost.Sim.IsLeaderless(s));
            Assert.True(Reputation(s) < rep - 30f);
        }

        [Fact]
        public void ABossSlainNearThePlayerChangesTheirStanding()
        {
            Settlement s = Visit("WBoss", 0, 60);
            Player me = Player.m_localPlayer;
            // The hunt is taken before the kill; the expected reputation gain is two amounts, 10
            // and 8, added together.
            BossHunt.Take(me, FactionOf(s), "Eikthyr");
            float rep = Reputation(s);
            var boss = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Eikthyr"), me.transform.position + Vector3.forward * 5f, Quaternion.identity).GetComponent<Character>();
            Assert.Contains(Texts.Get("msg_boss_slain", "Eikthyr"), Watch(1, () => Hit(boss, me, 1000f)));
            Assert.True(BossHunt.Done(me));
            Assert.Equal(rep + 10f + 8f, Reputation(s), 3);
        }

        [Fact]
        public void AnEnvoyTakesNoHarm()
        {
            Settlement s = Visit("WEnvoyHit", 0, 900);
            FactionMember envoy = People(s).Single(m => m.Role == NpcRole.Envoy);
            float health = envoy.Humanoid.GetHealth();
            Hit(envoy.Humanoid, Player.m_localPlayer, 50f);
            // A 50-point hit leaves the envoy's health as it was and does not make it an enemy.
            Assert.Equal(health, envoy.Humanoid.GetHealth());
            Assert.False(BaseAI.IsEnemy(envoy.Humanoid, Player.m_localPlayer));
        }

        [Fact]
        public void SettlementPiecesDoNotWearCannotBeTakenDownAndDropNothing()
        {
            Settlement s = Visit("WPieces", 0, 120);
            Player me = Player.m_localPlayer;
            GameObject piece = Pieces(s).Values.First().First();
            var wear = piece.GetComponent<WearNTear>();
            var health = HarmonyLib.Traverse.Create(wear).Field<float>("m_healthNow");
            // UpdateWear is private; on a settlement piece it leaves health at full, and
            // CheckCanRemovePiece refuses the player.
            HarmonyLib.Traverse.Create(wear).Method("UpdateWear").GetValue();
            Assert.Equal(wear.m_health, health.Value);
            Assert.False(HarmonyLib.Traverse.Create(me).Method("CheckCanRemovePiece", piece.GetComponent<Piece>()).GetValue<bool>());
            // With a cost of 3 wood set, destroying the piece with a 1000-point hit must still
            // leave the drop count unchanged.
            piece.GetComponent<Piece>().m_resources = new[] { new Piece.Requirement { m_resItem = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>(), m_amount = 3 } };
            int drops = Drops().Count;
            var hit = new HitData { m_damage = new HitData.DamageTypes { m_slash = 1000f } };
            hit.SetAttacker(me);
            wear.Damage(hit);
            Assert.True(piece == null);
            Assert.Equal(drops, Drops().Count);
            // A woodwall of the player's own does lose health on UpdateWear, so wear still acts
            // outside the settlement's pieces.
            var own = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("woodwall"), me.transform.position, Quaternion.identity).GetComponent<WearNTear>();
            HarmonyLib.Traverse.Create(own).Method("UpdateWear").GetValue();
            Assert.True(HarmonyLib.Traverse.Create(own).Field<float>("m_healthNow").Value < own.m_health);
        }

        [Fact]
        public void AHiveOfTheSettlementRefusesThePlayer()
        {
            Settlement s = Visit("WHive", 0, 1);
            Player me = Player.m_localPlayer;
            var hive = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_beehive"), me.transform.position, Quaternion.identity).GetComponent<Beehive>();
            hive.m_honeyItem = ObjectDB.instance.GetItemPrefab("Honey").GetComponent<ItemDrop>();
            hive.m_honey = 3;
            // Tagging the hive with the settlement's id makes it one of the settlement's; the
            // player's use is refused and the 3 honey stay.
            hive.GetComponent<ZNetView>().GetZDO().Set(Materializer.HashSettlement, s.Id);
            Assert.False(hive.Interact(me, false, false));
            Assert.Equal(3, hive.m_honey);
        }

        [Fact]
        public void ThePlayersOwnGroundWorkIsRemembered()
        {
            Player me = _game.StartWorld("WGround");
            Vector3 at = me.transform.position + new Vector3(20f, 0f, 0f);
            Assert.False(Materializer.PlayerWorkedNear(at, 1f));
            // The Hoe's first build piece is placed 20 units away, after which PlayerWorkedNear
            // reports work within 1 unit of that spot.
            GameObject level = ObjectDB.instance.GetItemPrefab("Hoe").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces[0];
            UnityEngine.Object.Instantiate(level, at, Quaternion.identity);
            Assert.True(Materializer.PlayerWorkedNear(at, 1f));
        }

        [Fact]
        public void AShelfStocksTheSettlementsGoodsAndGivingIsCreditTakingBackIsLentTakingIsTheft()
        {
            Settlement s = Visit("WShelf", 40, 300);
            Player me = Player.m_localPlayer;
            // Single throws unless exactly one storehouse chest holds wood, and that chest must
            // hold stone too.
            Container shelf = Chests(s, BuildingKind.Storehouse).Single(c => c.GetInventory().CountItems("$item_wood") > 0);
            Assert.True(shelf.GetInventory().CountItems("$item_stone") > 0);
            me.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 20);
            float wood = s.Stock[(int)Res.Wood], rep = Reputation(s);
            // Putting in 20 wood must, within 300 frames, raise reputation and add at least 19 to
            // the stock, and a PlayerGift entry must name the player.
            Use(shelf, me, "Wood", 20);
            Game.Frames(300);
            Assert.True(Reputation(s) > rep && s.Stock[(int)Res.Wood] >= wood + 19f);
            Assert.Equal(me.GetPlayerName(), SimHost.Sim.State.Chronicle.Last(e => e.Kind == EventKind.PlayerGift).Args[0]);
            // Taking the same 20 back is not theft and returns reputation to its starting value;
            // taking 10 more is theft and leaves both reputation and stock below the start.
            Assert.DoesNotContain(Texts.Get("msg_theft", Texts.Name(s.Name)), Watch(300, () => Use(shelf, me, "Wood", -20)));
            Assert.Equal(rep, Reputation(s), 3);
            Assert.Contains(Texts.Get("msg_theft", Texts.Name(s.Name)), Watch(300, () => Use(shelf, me, "Wood", -10)));
            Assert.True(Reputation(s) < rep && s.Stock[(int)Res.Wood] < wood);
        }

        [Fact]
        public void AWorkersChestHoldsACacheAndTakingFromItIsTheft()
        {
            Settlement s = Visit("WCache", 40, 300);
            Container cache = Chests(s, BuildingKind.Hut).First();
            int coins = cache.GetInventory().CountItems("$item_coins");
            // A hut chest holds coins, and taking them all prints the theft message and costs
            // reputation.
            Assert.True(coins > 0);
            float rep = Reputation(s);
            Assert.Contains(Texts.Get("msg_theft", Texts.Name(s.Name)), Watch(300, () => Use(cache, Player.m_localPlayer, "Coins", -coins)));
            Assert.True(Reputation(s) < rep);
        }

        [Fact]
        public void APlayersChestNearATradingSettlementSellsToIt()
        {
            Settlement s = Visit("WSell", 40, 60);
            Player me = Player.m_localPlayer;
            // The chest stands 15 units from the centre and SetCreator marks the player as its
            // builder.
            var chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), new Vector3(s.Pos.X + 15f, me.transform.position.y, s.Pos.Z), Quaternion.identity);
            chest.GetComponent<Piece>().SetCreator(me.GetPlayerID(), default);
            var inv = chest.GetComponent<Container>().GetInventory();
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
            string seen = Watch(1500);
            // Of 30 wood, 10 remain after 1500 frames, coins appear in the chest and the message
            // states their count.
            Assert.Equal(10, inv.CountItems("$item_wood"));
            Assert.True(inv.CountItems("$item_coins") > 0);
            Assert.Contains(Texts.Get("msg_chest_trade", Texts.Name(s.Name), inv.CountItems("$item_coins")), seen);
            // A chest with no room left for the coins: the player is paid instead.
            int had = me.GetInventory().CountItems("$item_coins");
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Wood"), 30);
            // Coins are topped up to 999 * 9 in all, so the chest has no room for payment.
            inv.AddItem(ObjectDB.instance.GetItemPrefab("Coins"), 999 * 9 - inv.CountItems("$item_coins"));
            Watch(1500);
            Assert.True(me.GetInventory().CountItems("$item_coins") > had);
        }

        [Fact]
        public void LooseItemsOnSettlementGroundAreSweptButNotThoseNearThePlayer()
        {
            // The sweep runs every minute during this test and is set back to 10 in finally.
            ModConfig.LootSweepMinutes.Value = 1;
            try
            {
                Settlement s = Visit("WSweep", 0, 1);
                Player me = Player.m_localPlayer;
                var wood = ObjectDB.instance.GetItemPrefab("Wood").GetComponent<ItemDrop>().m_itemData.Clone();
                wood.m_dropPrefab = ObjectDB.instance.GetItemPrefab("Wood");
                ItemDrop away = ItemDrop.DropItem(wood, 5, me.transform.position + new Vector3(20f, 0f, 0f), Quaternion.identity);
                ItemDrop near = ItemDrop.DropItem(wood, 5, me.transform.position, Quaternion.identity);
                // Over 7300 frames exactly one drop is swept: the one 20 units away goes and the
                // one at the player's feet stays, Unity's == null showing which was destroyed.
                Assert.Contains("[loot sweep] 1 loose items taken off settlement ground", Watch(7300));
                Assert.True(away == null);
                Assert.False(near == null);
            }
            finally { ModConfig.LootSweepMinutes.Value = 10; }
        }

        [Fact]
        public void AChestOpenedAtNightStartsACountdownThatEndsInTheAlarm()
        {
            Settlement s = Visit("WThief", 40, 300);
            Player me = Player.m_localPlayer;
            Container shelf = Chests(s, BuildingKind.Storehouse).First(c => c.GetInventory().CountItems("$item_wood") > 0);
            // friendly, so no guard's challenge angers the watch instead
            SimHost.Sim.PlayerRel(FactionOf(s), me.GetPlayerID()).Reputation = 50f;
            // Time 0 puts the world at night, with reputation already set to 50.
            EnvMan.instance.m_debugTime = 0f;
            string seen = Watch(1, () => Use(shelf, me, "Wood", -5));
            Assert.Contains("[night thief] chest opened in " + s.Name, seen);
            // The countdown's number is matched by a pattern, since its value is not fixed here.
            Assert.Matches(Texts.Get("msg_thief_count", "[0-9]+"), seen);
            // The alarm comes within 1900 frames, the watch is angry at the player, and the
            // alarm's place is the shelf's position.
            Assert.Contains(Texts.Get("msg_thief_alarm", Texts.Name(s.Name)), Watch(1900));
            Assert.True(NightWatch.AngryAt(s.Id, me));
            Assert.True(NightWatch.Alarmed(s.Id, out Vector3 at));
            Assert.Equal(shelf.transform.position, at);
        }

        [Fact]
        public void TradeCfgIsWrittenWithItsDefaultsAndReadSkippingABadLine()
        {
            _game.StartWorld("WWares");
            string file = Path.Combine(SimHost.DataDir, "trade.cfg");
            // With trade.cfg deleted, lf wares writes it again with its defaults.
            File.Delete(file);
            Game.Type("lf wares");
            Faction draugr = SimHost.Sim.State.Factions.First(f => f.CultureId == "draugr_court");
            Ware shield = Wares.For(draugr).Single(w => w.Item == "LF_BonePlateShield");
            Assert.Equal(("relic", 1, 300, 10, "stout"), (shield.Kind, shield.Amount, shield.Price, shield.MinReputation, shield.Affix));
            Assert.True(File.Exists(file));
            // Two lines are appended: the first is skipped and logged, and the second is read
            // despite its trailing extra field, with kind and affix lower-cased.
            File.AppendAllText(file, "draugr_court relic Torch 2 5 0\r\ndraugr_court Mystery AxeBronze 1 90 -20 X extra\r\n");
            Game.Type("lf wares");
            Assert.Contains("trade.cfg: skipped line 'draugr_court relic Torch 2 5 0'", Watch(0, () => shield = Wares.For(draugr).Last()));
            Assert.Equal(("mystery", "AxeBronze", -20, "x"), (shield.Kind, shield.Item, shield.MinReputation, shield.Affix));
        }

        [Fact]
        public void RaidersKilledNearARavenCampEarnTheRavenAxeOnce()
        {
            Settlement s = Visit("WRavens", 0, 300);
            Player me = Player.m_localPlayer;
            Settlement from = SimHost.Sim.State.Settlements.First(o => o.FactionId != s.FactionId);
            // Each raid of two is killed at once; the jarl's gift message comes only after the
            // first raid.
            for (int raid = 0; raid < 2; raid++)
            {
                SimHost.Sim.RaidInterceptor(from, s, 2f);
                string seen = Watch(1, () => { foreach (var r in FactionMember.All.Where(m => m.Role == NpcRole.Raider).ToList()) Hit(r.Humanoid, me, 1e6f); });
                Assert.Equal(raid == 0, seen.Contains(Texts.Get("msg_jarl_gift", Texts.Name(s.Name))));
            }
            // Only one relic, the keen raven axe, is carried at the end.
            Assert.Equal(new[] { "LF_RavenWingAxe keen" }, Relics(me));
        }

        [Fact]
        public void TheBroodsChiefLeavesItsAxeAndItsGuardsAClubThenAShield()
        {
            Settlement s = Visit("WBrood", 0, 600, "greydwarf_brood");
            Player me = Player.m_localPlayer;
            Assert.Contains(Texts.Get("msg_trophy", Texts.FactionName(FactionOf(s))), Watch(1, () => Hit(People(s).Single(m => m.Role == NpcRole.Chief).Humanoid, me, 1e6f)));
            // 80 guards are spawned and killed one by one; with the chief's axe, the relics
            // carried are exactly the axe, a club and a shield, in that order.
            for (int i = 0; i < 80; i++)
            {
                var guard = UnityEngine.Object.Instantiate(Npcs.PrefabFor(FactionOf(s)), me.transform.position + Vector3.right * 3f, Quaternion.identity).GetComponent<FactionMember>();
                guard.Setup(s.FactionId, s.Id, NpcRole.Guard, i + 1);
                Hit(guard.Humanoid, me, 1e6f);
            }
            Assert.Equal(new[] { "LF_RootAxe living", "LF_RootClub lasting", "LF_BarkShield stout" }, Relics(me));
        }

        [Fact]
        public void AnAlliedThaneGivesHisAxeOnce()
        {
            Settlement s = Visit("WThane", 0, 600, "dvergr_hold");
            Player me = Player.m_localPlayer;
            PlayerRelation rel = SimHost.Sim.PlayerRel(FactionOf(s), me.GetPlayerID());
            rel.Allied = true;
            // Allied at exactly ThaneStanding, the player gets the thane's gift once, and its
            // button is gone afterwards.
            rel.Reputation = Rewards.ThaneStanding;
            Game.Type("lf diplo open chief");
            Assert.Contains(Texts.Get("r_thane_gift"), Game.Type("lf diplo press " + Texts.Get("ui_thane_gift")));
            Assert.DoesNotContain(Texts.Get("ui_thane_gift"), Game.Type("lf diplo state"));
            Assert.Equal(new[] { "LF_RuneAxe lasting" }, Relics(me));
        }

        [Fact]
        public void ARelicChangesDamageArmourBlockWeightDurabilityStaminaAndTooltip()
        {
            Player me = _game.StartWorld("WRelics");
            ItemDrop.ItemData Relic(string affix)
            {
                var item = new ItemDrop.ItemData { m_shared = new ItemDrop.ItemData.SharedData { m_damages = new HitData.DamageTypes { m_slash = 40f },
                    m_armor = 10f, m_blockPower = 10f, m_weight = 2f, m_maxDurability = 100f } };
                item.m_customData[Wares.RelicKey] = affix;
                return item;
            }
            // From a base of 40 slash: keen gives 50, stout raises armour and block from 10 to 12,
            // light cuts weight from 2 to 1, and lasting raises durability from 100 to 200.
            Assert.Equal(50f, Relic("keen").GetDamage().m_slash);
            Assert.Equal((12f, 12f), (Relic("stout").GetArmor(1, 0f), Relic("stout").GetBlockPower(1, 0f)));
            Assert.Equal((1f, 200f), (Relic("light").GetWeight(), Relic("lasting").GetMaxDurability()));
            // An empty affix changes nothing, and each affix leaves the other stats alone.
            Assert.Equal((40f, 2f, 100f), (Relic("").GetDamage().m_slash, Relic("keen").GetWeight(), Relic("light").GetMaxDurability()));
            // The tooltip ends with the relic title and the affix name, closed by a colour tag.
            Assert.EndsWith(Texts.Get("relic_title") + ": " + Texts.Get("affix_keen") + "</color>", ItemDrop.ItemData.GetTooltip(Relic("keen"), 1, false, 0f));
            ItemDrop.ItemData merchant = Relic(Wares.MerchantAffix);
            merchant.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
            me.GetInventory().AddItem(merchant);
            me.EquipItem(merchant);
            me.UseStamina(10f);
            // With the merchant relic held as a one-handed weapon, stamina must read 92 after
            // UseStamina(10).
            Assert.Equal(92f, me.GetStamina());
        }

        [Fact]
        public void ALivingWeaponMendsAndAThirstyOneHeals()
        {
            Player me = _game.StartWorld("WLiving");
            ItemDrop.ItemData Held(string affix)
            {
                var item = ObjectDB.instance.GetItemPrefab("AxeBronze").GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_customData[Wares.RelicKey] = affix;
                me.GetInventory().AddItem(item);
                me.EquipItem(item);
                return item;
            }
            ItemDrop.ItemData living = Held("living");
            living.m_durability = 50f;
            // Up to 360 frames are run, stopping as soon as durability changes, and a living
            // weapon mends from 50 to 52.
            for (int i = 0; i < 360 && living.m_durability == 50f; i++) Game.Frames(1);
            Assert.Equal(52f, living.m_durability);
            Held("thirst");
            me.SetHealth(5f);
            var boar = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf"), me.transform.position + Vector3.forward * 2f, Quaternion.identity).GetComponent<Character>();
            Hit(boar, me, 40f);
            // With the thirst relic held, one 40-point blow struck at health 5 leaves the player
            // at 7.
            Assert.Equal(7f, me.GetHealth());
        }

        [Fact]
        public void AWoodcuttersEighthSwingFellsATreeWhoseLogsVanishAndASaplingIsPlanted()
        {
            Settlement s = Visit("WTrees", 0, 60);
            Vector3 centre = new Vector3(s.Pos.X, 0f, s.Pos.Z);
            // Trees within 80 units are recorded with their positions, so a felled one can be
            // matched after its object is gone.
            var stood = Physics.OverlapSphere(centre, 80f).Select(c => c.GetComponentInParent<TreeBase>()).Where(t => t != null)
                .ToDictionary(t => t, t => t.transform.position);
            // A player's logs, lying beside the trees, are theirs and stay.
            var mine = stood.Keys.ToDictionary(t => t, t => UnityEngine.Object.Instantiate(t.m_trunkPrefab, t.transform.position + Vector3.right * 3f, Quaternion.identity));
            Watch(9000);
            var near = new List<ZDO>();
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(centre), new SimulationDistance(2, 0, true), near);
            // The sapling is found among the ZDOs in the sectors around the centre's zone as one
            // tagged with the settlement whose prefab has a Plant.
            Vector3 at = near.First(z => z.GetInt(Materializer.HashSettlement) == s.Id && ZNetScene.instance.GetPrefab(z.GetPrefab())?.GetComponent<Plant>() != null).GetPosition();
            // A tree that stood within 0.1 of the sapling is now destroyed, no logs but the
            // player's lie within 2 units, and the player's log beside that tree still exists.
            Assert.Contains(stood, t => t.Key == null && Utils.DistanceXZ(t.Value, at) < 0.1f);
            Assert.DoesNotContain(Physics.OverlapSphere(at, 2f), c => c.GetComponentInParent<TreeLog>() != null && !mine.ContainsValue(c.gameObject));
            Assert.True(mine[stood.First(t => t.Key == null && Utils.DistanceXZ(t.Value, at) < 0.1f).Key] != null);
            Assert.Matches("trees felled [1-9][0-9]*, saplings planted [1-9]", Game.Type("lf diag"));
        }

        [Fact]
        public void AHitThatCrossesAStandingLineWarns()
        {
            Settlement s = Visit("WWarn", 0, 600);
            Player me = Player.m_localPlayer;
            FactionMember chief = People(s).Single(m => m.Role == NpcRole.Chief);
            PlayerRelation rel = SimHost.Sim.PlayerRel(FactionOf(s), me.GetPlayerID());
            string name = Texts.FactionName(FactionOf(s));
            // Hits sets the standing, waits 30 frames, then captures what one 1-point hit on the
            // chief prints.
            string Hits(float rep, bool allied)
            {
                rel.Reputation = rep;
                rel.Allied = allied;
                Game.Frames(30);
                return Watch(0, () => Hit(chief.Humanoid, me, 1f));
            }
            // Allied at 51 warns about the alliance, -59 about war and -14 about trust; at -16 no
            // trust warning comes, so that line lies between -14 and -16.
            Assert.Contains(Texts.Get("warn_alliance", name), Hits(51f, true));
            Assert.Contains(Texts.Get("warn_war", name), Hits(-59f, false));
            Assert.Contains(Texts.Get("warn_trust", name), Hits(-14f, false));
            Assert.DoesNotContain(Texts.Get("warn_trust", name), Hits(-16f, false));
        }
    }
}
