/*
 * Moves people between a faction's own settlements and runs its outposts. Both use Reinforcement
 * bands: migrants walk as civilians and join the refuge in Reinforce, while outpost carriers
 * unload at the parent and walk back. Outposts are settlements with a ParentId. OutpostWork,
 * OutpostProject and KeepOutpostSmall make StepSettlement and ChooseProject treat them as small
 * posts with one purpose, and DailyOutposts ships their surplus home and founds new ones.
 */
namespace LivingFactions.Core
{
    /// <summary>
    /// People move where it is safer or better: from a settlement that is hungry or threatened by an enemy
    /// camp to one of their own with food to spare, walking out in a little party. And outposts: small posts
    /// off a town, on a road or at a resource, that carry their surplus home.
    /// </summary>
    public partial class Simulation
    {
        /// <summary>
        /// A faction founds no new outpost while it holds this many.
        /// </summary>
        public const int MaxOutpostsPerFaction = 2;
        public const float OutpostPeople = 6f;

        void DailyMigration()
        {
            if (!Balance.Migration) return;
            // Hungry means more than 1.5 days of hunger. Threatened means tier 1 or lower with an
            // enemy campaign camp within 450.
            for (int i = 0; i < State.Settlements.Count; i++)
            {
                var s = State.Settlements[i];
                if (s.Destroyed || s.CampaignId != 0 || s.Population < 4f) continue;
                bool hungry = s.HungerDays > 1.5f;
                bool threatened = s.Tier <= Tier.Hamlet && EnemyCampNear(s, 450f);
                if (!hungry && !threatened) continue;
                // One party of movers at a time.
                bool leaving = false;
                // Only one party of movers leaves a settlement at a time.
                foreach (var q in State.Squads)
                    if (q.HomeId == s.Id && q.Civilians && q.State != SquadState.Done) { leaving = true; break; }
                if (leaving) continue;
                Settlement refuge = null;
                // The refuge is the nearest own town within 1600 that is neither hungry nor
                // threatened and holds 2 food per person plus 10.
                float best = 1600f;
                foreach (var t in State.Settlements)
                {
                    if (t == s || t.Destroyed || t.FactionId != s.FactionId || t.CampaignId != 0 || IsOutpost(t)) continue;
                    if (t.HungerDays > 0f || EnemyCampNear(t, 450f) || t.Stock[(int)Res.Food] < t.Population * 2f + 10f) continue;
                    float d = Vec2.Distance(t.Pos, s.Pos);
                    if (d < best) { best = d; refuge = t; }
                }
                if (refuge == null || !_rng.Chance(0.5f)) continue;
                // Only non-soldiers move: 30 percent of them when threatened, 20 when hungry, at
                // most 5. 12 civilians fleeing a camp send 3.6.
                float movers = System.Math.Min(System.Math.Max(0f, s.Population - s.Soldiers) * (threatened ? 0.3f : 0.2f), 5f);
                if (movers < 1f) continue;
                // Road food is for one way only, since the party joins the refuge on arrival; it
                // takes no soldiers.
                var party = Muster(s, SquadKind.Reinforcement, movers, 0f, refuge.Pos, best / Balance.SquadSpeed);
                party.TargetSettlementId = refuge.Id;
                party.Civilians = true;
                Raise(new SimEvent { Kind = EventKind.Migration, FactionId = s.FactionId, SettlementId = refuge.Id,
                    OtherSettlementId = s.Id, Args = new[] { refuge.Name, s.Name, ((int)System.Math.Round((double)movers)).ToString() } });
            }
        }

        bool EnemyCampNear(Settlement s, float range)
        {
            // Campaign camps are the settlements that carry a campaign id.
            foreach (var c in State.Settlements)
                if (!c.Destroyed && c.CampaignId != 0 && AreAtWar(c.FactionId, s.FactionId) && Vec2.Distance(c.Pos, s.Pos) < range)
                    return true;
            return false;
        }

        Settlement NearestOwnNot(int factionId, Vec2 pos, int notId)
        {
            // Like NearestOwn, but skips one settlement; End uses it to find where a camp's people
            // go.
            Settlement best = null;
            float bestDist = float.MaxValue;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != factionId || s.Id == notId) continue;
                float d = Vec2.Distance(s.Pos, pos);
                if (d < bestDist) { bestDist = d; best = s; }
            }
            return best;
        }

        // ------------------------------------------------------------------ outposts

        public int CountTowns(int factionId)
        {
            // Towns exclude outposts and campaign camps. This is the count
            // Balance.MaxSettlementsPerFaction limits.
            int n = 0;
            foreach (var s in State.Settlements)
                if (!s.Destroyed && s.FactionId == factionId && !IsOutpost(s) && s.CampaignId == 0) n++;
            return n;
        }

        int CountOutposts(int factionId)
        {
            int n = 0;
            foreach (var s in State.Settlements)
                if (!s.Destroyed && s.FactionId == factionId && IsOutpost(s)) n++;
            return n;
        }

        /// <summary>How hard an outpost works at a resource: its goal at a premium, the rest at less, and a
        /// road post at half everything. Food is worked normally unless food is the goal.</summary>
        static float OutpostWork(Settlement s, Res res)
        {
            // Non-outposts work everything at 1. A resource post works its goal at 1.6 and
            // everything else at 0.4, and a road post works at 0.5. Food keeps the normal rate at
            // every outpost that is not a food post, road posts included.
            if (!IsOutpost(s) || (res == Res.Food && s.OutpostGoal != Res.Food)) return 1f;
            if (s.RoadPost) return 0.5f;
            if (res != s.OutpostGoal) return 0.4f;
            return 1.6f;
        }

        /// <summary>An outpost builds a hut or two, a tower on a road, or the one building of its trade.</summary>
        BuildingKind? OutpostProject(Settlement s)
        {
            // Huts come first, while there is under 1.5 room and fewer than two huts. Then a road
            // post builds its single watchtower, and a resource post its single work building.
            // Metal posts build nothing else.
            if (Housing(s) - s.Population < 1.5f && CountBuildings(s, BuildingKind.Hut, false) < 2) return BuildingKind.Hut;
            if (s.RoadPost)
            {
                if (CountBuildings(s, BuildingKind.Watchtower, false) != 0) return null;
                return BuildingKind.Watchtower;
            }
            var work = s.OutpostGoal == Res.Stone ? BuildingKind.Stonecutter
                : s.OutpostGoal == Res.Food ? BuildingKind.Farm
                : BuildingKind.Woodcutter;
            if (s.OutpostGoal == Res.Metal) return null;
            if (CountBuildings(s, work, false) != 0) return null;
            return work;
        }

        /// <summary>Resource outposts send a carrier home with what they have piled up beyond a small keep.
        /// Then factions with room for more outposts may found one: a road post between two of their towns,
        /// or else a post at a resource their leading town is short of.</summary>
        void DailyOutposts()
        {
            // Two passes: carriers from resource outposts first, then new outposts for each
            // faction.
            if (!Balance.Outposts) return;
            for (int i = 0; i < State.Settlements.Count; i++)
            {
                var o = State.Settlements[i];
                if (o.Destroyed || !IsOutpost(o) || o.RoadPost) continue;
                var parent = State.GetSettlement(o.ParentId);
                // An outpost whose parent is lost takes its faction's nearest town as parent. With
                // no town left, it keeps its goods.
                if (parent == null || parent.Destroyed || parent.FactionId != o.FactionId)
                {
                    parent = NearestTown(o.FactionId, o.Pos);
                    if (parent == null) continue;
                    o.ParentId = parent.Id;
                }
                // What their task has piled up above a small keep.
                int g = (int)o.OutpostGoal;
                // Keeps 10 of its goal and ships the rest once the rest is at least 12: 30 in
                // store sends 20.
                float surplus = o.Stock[g] - 10f;
                if (surplus < 12f || o.Population < 2f) continue;
                bool already = false;
                foreach (var q in State.Squads)
                    if (q.HomeId == o.Id && q.Carrier && q.State != SquadState.Done) already = true;
                if (already) continue;
                var days = 2f * Vec2.Distance(o.Pos, parent.Pos) / Balance.SquadSpeed;
                // One carrier with no soldier takes the surplus. He leaves the outpost's
                // population and rejoins it when he comes home; the road days cover both ways.
                var col = Muster(o, SquadKind.Reinforcement, 1f, 0f, parent.Pos, days);
                col.TargetSettlementId = parent.Id;
                col.Carrier = true;
                col.Civilians = true;
                col.Cargo[g] = surplus;
                o.Stock[g] -= surplus;
            }
            foreach (var f in State.Factions)
            {
                // Outposts are tried at most once every 8 days per faction.
                if (f.Eliminated || State.Day - f.LastOutpostDay < 8) continue;
                if (CountOutposts(f.Id) >= MaxOutpostsPerFaction) continue;
                // Reaching the world limit stops the pass for every remaining faction.
                if (CountLiveSettlements() >= Balance.MaxSettlementsTotal) return;
                if (!_rng.Chance(0.25f)) continue;
                // The day is recorded before trying, so a failed search also waits 8 days.
                f.LastOutpostDay = State.Day;
                // A road post comes first; a resource post is only tried when no road post was
                // placed.
                if (TryRoadPost(f)) continue;
                TryResourceOutpost(f);
            }
        }

        /// <summary>An outpost never holds more than six: the rest go back to its parent.</summary>
        void KeepOutpostSmall(Settlement o)
        {
            // People beyond six go to the parent if it still belongs to the faction; otherwise
            // they are lost. Soldiers are capped at the new population.
            if (!IsOutpost(o) || o.Population <= OutpostPeople) return;
            float give = o.Population - OutpostPeople;
            o.Population = OutpostPeople;
            o.Soldiers = System.Math.Min(o.Soldiers, o.Population);
            var parent = State.GetSettlement(o.ParentId);
            if (parent != null && !parent.Destroyed && parent.FactionId == o.FactionId) parent.Population += give;
        }

        Settlement NearestTown(int factionId, Vec2 pos)
        {
            // The nearest live town of the faction, excluding outposts and camps.
            Settlement best = null;
            float bestDist = float.MaxValue;
            foreach (var t in State.Settlements)
            {
                if (t.Destroyed || t.FactionId != factionId || IsOutpost(t) || t.CampaignId != 0) continue;
                float d = Vec2.Distance(t.Pos, pos);
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }

        Settlement OutpostParent(Faction f)
        {
            // The parent is the most populous town of Village tier or above that has a leader, 14
            // people, and 40 each of wood and food.
            Settlement parent = null;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != f.Id || IsOutpost(s) || s.CampaignId != 0 || s.Tier < Tier.Village || IsLeaderless(s)) continue;
                if (s.Population < 14f || s.Stock[(int)Res.Wood] < 40f || s.Stock[(int)Res.Food] < 40f) continue;
                if (parent == null || s.Population > parent.Population) parent = s;
            }
            return parent;
        }

        /// <summary>Found an outpost at the best site near the leading town for the resource it needs most,
        /// if that beats what the town's own land yields.</summary>
        bool TryResourceOutpost(Faction f)
        {
            var parent = OutpostParent(f);
            if (parent == null) return false;
            // Aims at the parent's scarcest resource.
            var goal = NeededResource(parent);
            if (goal == Res.Coins) return false;
            var best = parent.Pos;
            var bestBiome = parent.Biome;
            // A site must beat 1.4 times the yield of the parent's own land.
            float bestScore = Defs.Yield(parent.Biome, goal) * 1.4f;
            for (int a = 0; a < 12; a++)
            {
                // Twelve random sites 300 to 1000 away. A site is rejected on water or unknown
                // ground, on reserved land, or with any live settlement within 250. The score is
                // yield less half the danger: yield 1 at danger 0.4 scores 0.8.
                var site = parent.Pos + Vec2.FromAngle(_rng.Range(0f, 6.28f), _rng.Range(300f, 1000f));
                if (!World.ProbeSite(site, 14f, out var biome) || biome == Biome.Ocean || biome == Biome.Other) continue;
                if (World.IsReserved(site, 30f) || Crowded(site, 250f)) continue;
                float score = Defs.Yield(biome, goal) * (1f - Danger(site, biome, f.Id) * 0.5f);
                if (score > bestScore) { bestScore = score; best = site; bestBiome = biome; }
            }
            if (best.X == parent.Pos.X && best.Z == parent.Pos.Z) return false;
            var post = FoundOutpost(f, parent, best, bestBiome, goal, false);
            Raise(new SimEvent { Kind = EventKind.OutpostFounded, FactionId = f.Id, SettlementId = post.Id,
                OtherSettlementId = parent.Id, Args = new[] { f.Name, post.Name, goal.ToString(), parent.Name } });
            return true;
        }

        /// <summary>A road post halfway between the leading town and another of their towns, where none of
        /// theirs stands yet.</summary>
        bool TryRoadPost(Faction f)
        {
            var parent = OutpostParent(f);
            if (parent == null) return false;
            // Toward another of their own settlements, at a sensible walk, on the way.
            foreach (var t in State.Settlements)
            {
                if (t == parent || t.Destroyed || t.FactionId != f.Id || IsOutpost(t) || t.CampaignId != 0) continue;
                float d = Vec2.Distance(parent.Pos, t.Pos);
                // Partner towns must be 900 to 2600 away, and the midpoint must have no own
                // settlement within 350.
                if (d < 900f || d > 2600f) continue;
                var mid = (parent.Pos + t.Pos) * 0.5f;
                if (OwnNear(f.Id, mid, 350f)) continue;
                for (int a = 0; a < 8; a++)
                {
                    // Up to 8 spots within 120 of the midpoint, each needing open ground, no
                    // reserved land and no settlement within 250. The first such spot is taken.
                    var site = mid + Vec2.FromAngle(_rng.Range(0f, 6.28f), _rng.Range(0f, 120f));
                    if (!World.ProbeSite(site, 12f, out var biome)) continue;
                    if (World.IsReserved(site, 30f)) continue;
                    if (Crowded(site, 250f)) continue;
                    // A road post has Wood as its nominal goal, but OutpostWork gives it a flat
                    // half rate, and DailyOutposts sends no carriers from it.
                    var post = FoundOutpost(f, parent, site, biome, Res.Wood, true);
                    Raise(new SimEvent { Kind = EventKind.OutpostFounded, FactionId = f.Id, SettlementId = post.Id,
                        OtherSettlementId = parent.Id, Args = new[] { f.Name, post.Name, "road", parent.Name } });
                    return true;
                }
            }
            return false;
        }

        /// <summary>Found the outpost: three people from the parent, light stores, and food and wood from the
        /// parent to set it up.</summary>
        Settlement FoundOutpost(Faction f, Settlement home, Vec2 site, Biome biome, Res goal, bool road)
        {
            // Founded silently; the callers raise OutpostFounded.
            var outpost = FoundSettlement(f, site, biome, false);
            outpost.ParentId = home.Id;
            outpost.OutpostGoal = goal;
            outpost.RoadPost = road;
            outpost.Population = 3f;
            outpost.Soldiers = road ? 2 : 1;
            // Starts with three people, one soldier (two on a road) and half the usual starting
            // stock.
            for (int r = 0; r < 5; r++) outpost.Stock[r] *= 0.5f; // they set out light
            // The parent pays 3 people, 20 food and 30 wood. The stock checks in OutpostParent
            // ensure it holds that much food and wood.
            home.Population -= 3f;
            home.Soldiers = System.Math.Min(home.Soldiers, home.Population);
            home.Stock[(int)Res.Food] -= 20f;
            home.Stock[(int)Res.Wood] -= 30f;
            return outpost;
        }

        bool OwnNear(int factionId, Vec2 p, float range)
        {
            // Counts only the faction's own settlements; Crowded counts anyone's.
            foreach (var s in State.Settlements)
                if (!s.Destroyed && s.FactionId == factionId && Vec2.Distance(s.Pos, p) < range) return true;
            return false;
        }

        bool Crowded(Vec2 p, float range)
        {
            // Any live settlement within range counts, whatever its faction.
            foreach (var s in State.Settlements)
                if (!s.Destroyed && Vec2.Distance(s.Pos, p) < range) return true;
            return false;
        }
    }
}
