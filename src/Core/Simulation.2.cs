/*
 * Runs a faction-and-settlement world in hourly steps. Step advances the day counter and runs each
 * live settlement's economy. When a step crosses into a new whole day, Daily handles elimination,
 * capitals, expansion, random fortune, late founding, inter-faction politics and player-relation
 * drift. Randomness comes from an Rng rebuilt from State.RngState at the start of Step, Seed and
 * DebugFound and written back at their end, so the saved WorldState carries the random stream.
 * Player actions change per-player PlayerRelation rows through AddReputation, and every notable
 * change goes through Raise into the chronicle and the EventRaised subscribers.
 */
using System;
using System.Collections.Generic;

namespace LivingFactions.Core
{
    /// <summary>
    /// Deterministic faction-world simulation.
    /// </summary>
    /// Persona thresholds for the player-relation ladder. Reputation ∈ [-100,100]. AtWar always wins.
    public class Simulation
    {
        /// <summary>
        /// GetStanding's bands: reputation at or below -50 is Hostile, at or below -15 is Wary,
        /// below 30 is Neutral, and 30 or more is Friendly. AllianceFrom is the least reputation
        /// PlayerProposeAlliance accepts.
        /// </summary>
        public const float HostileBelow = -50f;
        public const float WaryBelow = -15f;
        public const float FriendlyFrom = 30f;
        public const float AllianceFrom = 70f;

        /// <summary>
        /// Optional per-player multiplier applied only in BuyPrice; when null the multiplier is 1.
        /// RaidInterceptor is called by TryRaidFrom with source, target and committed soldiers, and
        /// a true result skips ResolveRaid.
        /// </summary>
        public Func<long, float> PlayerBuyMult;
        public Func<Settlement, Settlement, float, bool> RaidInterceptor;

        /// <summary>
        /// State holds all mutable world data. World answers terrain questions such as ProbeSite,
        /// IsReserved and WorldRadius.
        /// </summary>
        public WorldState State;
        public IWorldQuery World;
        public Balance Balance;
        /// <summary>
        /// Replaced from State.RngState at the start of Step, Seed and DebugFound, and copied back
        /// at their end.
        /// </summary>
        private Rng _rng;
        #region Player relations

        /// <summary>Ensure the per-player row exists, seeded from culture disposition.</summary>
        public PlayerRelation PlayerRel(Faction f, long playerId)
        {
            PlayerRelation pr;
            // Creates the row on first lookup, even from read-only queries like GetStanding or
            // GiftGain, and stores it on the faction. A new player starts at the culture's
            // Disposition.
            if (!f.Players.TryGetValue(playerId, out pr))
            {
                pr = new PlayerRelation { Reputation = Defs.Culture(f.CultureId).Disposition };
                f.Players[playerId] = pr;
            }
            return pr;
        }

        /// <summary>AtWar and Allied override the reputation bands.</summary>
        public Standing GetStanding(Faction f, long playerId)
        {
            // Order matters: War is checked before Allied, so an AtWar row is always War. Allied
            // never comes from reputation alone. Examples: -50 gives Hostile, -15 gives Wary, 29.9
            // gives Neutral and 30 gives Friendly.
            PlayerRelation pr = PlayerRel(f, playerId);
            if (pr.AtWar)                 return Standing.War;
            if (pr.Allied)                return Standing.Allied;
            if (pr.Reputation <= HostileBelow) return Standing.Hostile;
            if (pr.Reputation <= WaryBelow)    return Standing.Wary;
            if (pr.Reputation <  FriendlyFrom) return Standing.Neutral;
            return Standing.Friendly;
        }

        public bool IsHostileToPlayer(int factionId, long playerId)
        {
            Faction f = State.GetFaction(factionId);
            // An unknown faction id counts as not hostile, and a Wary standing still returns
            // false.
            if (f == null) return false;
            Standing st = GetStanding(f, playerId);
            return st == Standing.War || st == Standing.Hostile;
        }

        /// <summary>Clamps to [-100,100]. An alliance breaks below 40; the faction declares war at -75.</summary>
        public void AddReputation(Faction f, long playerId, float delta)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            // Every reputation change except daily drift, declaring war, peace and breaking an
            // alliance goes through here, so these clamps and threshold checks apply to it.
            pr.Reputation = Util.Clamp(pr.Reputation + delta, -100f, 100f);

            // The alliance breaks below 40 even though forming one needs 70, which leaves a gap
            // between the two limits. Example: allied at 45 with a delta of -10 gives 35, and the
            // alliance is broken.
            if (pr.Allied && pr.Reputation < 40f)
            {
                pr.Allied = false;
                SimEvent ev = new SimEvent();
                ev.Kind = EventKind.PlayerAllianceBroken;
                ev.FactionId = f.Id; ev.PlayerId = playerId;
                ev.Args = new[] { f.Name, pr.Name };
                Raise(ev);
            }
            // Both checks run in turn, so one large drop on an allied row can raise AllianceBroken
            // and then PlayerWar. The "faction" argument marks the faction as the one who
            // declared, unlike "player" in PlayerDeclareWar.
            if (!pr.AtWar && pr.Reputation <= -75f)
            {
                pr.AtWar    = true;
                pr.Allied   = false;
                pr.LastHostileDay = State.Day;
                SimEvent ev = new SimEvent();
                ev.Kind = EventKind.PlayerWar;
                ev.FactionId = f.Id; ev.PlayerId = playerId;
                ev.Args = new[] { f.Name, pr.Name, "faction" };
                Raise(ev);
            }
        }

        #endregion
        #region Player-vs-faction opinion

        /// <summary>Daily relaxation toward culture disposition. Fatigue decays 15%/day.</summary>
        private void DailyPlayerRelations()
        {
            // First pass: gift fatigue decays and reputation relaxes toward the culture's
            // disposition. Eliminated factions are skipped entirely.
            foreach (Faction f in State.Factions)
            {
                if (f.Eliminated) continue;
                float disposition = Defs.Culture(f.CultureId).Disposition;
                foreach (var kv in f.Players)   // snapshot-free: this loop mutates values, never keys
                {
                    PlayerRelation pr = kv.Value;
                    // Fatigue decays even for rows at war, so gifting power recovers during a war.
                    pr.GiftFatigue *= 0.85f;
                    if (pr.AtWar) continue;
                    // Reputation above disposition falls 0.15 a day, and below it recovers 0.3 a
                    // day. Rows at war don't drift. Example: disposition 10 and reputation 50
                    // gives 49.85 after one day. This uses MoveToward directly, so it raises none
                    // of AddReputation's events.
                    float step = pr.Reputation > disposition ? 0.15f : 0.3f;
                    pr.Reputation = Util.MoveToward(pr.Reputation, disposition, step);
                }
            }

            // Factions react to how players stand with their enemies and allies.
            foreach (Faction f in State.Factions)
            {
                // Second pass, over each ordered pair of live factions (f, other): f reacts to
                // players by how they stand with other.
                if (f.Eliminated) continue;
                foreach (Faction other in State.Factions)
                {
                    if (other.Eliminated || other.Id == f.Id) continue;
                    // Looked up without creating a row, so pairs with no row count as Peace and
                    // change nothing below.
                    Treaty t = TreatyBetween(f.Id, other.Id);
                    foreach (var kv in other.Players)
                    {
                        PlayerRelation pr = kv.Value;
                        // f at war with other: players allied to other lose 0.4 a day with f, and
                        // players at war with other gain 0.2. f allied with other: players at war
                        // with other lose 0.3. These go through AddReputation, so they can break
                        // alliances or start wars.
                        if (t == Treaty.War      && pr.Allied) AddReputation(f, kv.Key, -0.4f);
                        if (t == Treaty.War      && pr.AtWar)  AddReputation(f, kv.Key,  0.2f);
                        if (t == Treaty.Alliance && pr.AtWar)  AddReputation(f, kv.Key, -0.3f);
                    }
                }
            }
        }

        public DiploResult PlayerDeclareWar(Faction f, long playerId)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            // Declaring again while already at war is refused with no change.
            if (pr.AtWar) return DiploResult.No("already_war");
            pr.AtWar = true;
            pr.Allied = false;
            // Reputation is pushed to -75 or lower, the automatic-war level. LastHostileDay makes
            // PlayerProposePeace wait at least a day.
            pr.Reputation = Math.Min(pr.Reputation, -75f);
            pr.LastHostileDay = State.Day;
            SimEvent ev = new SimEvent();
            ev.Kind = EventKind.PlayerWar;
            ev.FactionId = f.Id; ev.PlayerId = playerId;
            ev.Args = new[] { f.Name, pr.Name, "player" };
            Raise(ev);
            return DiploResult.Yes("war_declared");
        }

        /// <summary>Coins asked for peace, rounded to a multiple of 5.</summary>
        public int PeaceCost(Faction f, long playerId)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            // Base 40, plus 1.5 per point of negative reputation, plus 60 times aggression,
            // rounded to a multiple of 5. Example: reputation -80 and aggression 0.5 give 40 + 120
            // + 30 = 190, and 190 / 5 = 38, so the cost is 190. Positive reputation adds nothing.
            // Math.Round rounds halves to even, so 172.5 / 5 = 34.5 rounds to 34, giving 170.
            return (int)Math.Round((40f + Math.Max(0f, -pr.Reputation) * 1.5f + f.Aggression * 60f) / 5f) * 5;
        }

        public DiploResult PlayerProposePeace(Faction f, long playerId, int coinsPaid)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            if (!pr.AtWar) return DiploResult.No("not_at_war");
            // State.Day advances in 1/24 steps, so a full day must pass since the last hostile
            // act.
            if (State.Day - pr.LastHostileDay < 1) return DiploResult.No("blood_too_fresh");
            if (coinsPaid < PeaceCost(f, playerId)) return DiploResult.No("not_enough_coins");
            pr.AtWar = false;
            // Reputation is lifted to at least -30. If it stayed at -75 or below, the next
            // AddReputation call would declare war again at once.
            pr.Reputation = Math.Max(pr.Reputation, -30f);
            Settlement cap = State.GetSettlement(f.CapitalId);
            // The payment goes uncapped into the capital's coin stock when the capital lookup
            // succeeds.
            if (cap != null) cap.Stock[(int)Res.Coins] += coinsPaid;   // paid into the capital's treasury
            SimEvent ev = new SimEvent();
            ev.Kind = EventKind.PlayerPeace;
            ev.FactionId = f.Id; ev.PlayerId = playerId;
            ev.Args = new[] { f.Name, pr.Name };
            Raise(ev);
            return DiploResult.Yes("peace_made");
        }

        public DiploResult PlayerProposeAlliance(Faction f, long playerId)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            // Needs no war, no existing alliance and reputation of at least 70. AddReputation ends
            // the alliance once reputation falls below 40.
            if (pr.AtWar)                 return DiploResult.No("at_war");
            if (pr.Allied)                return DiploResult.No("already_allied");
            if (pr.Reputation < AllianceFrom) return DiploResult.No("not_trusted");
            pr.Allied = true;
            SimEvent ev = new SimEvent();
            ev.Kind = EventKind.PlayerAlliance;
            ev.FactionId = f.Id; ev.PlayerId = playerId;
            ev.Args = new[] { f.Name, pr.Name };
            Raise(ev);
            return DiploResult.Yes("alliance_made");
        }

        public DiploResult PlayerBreakAlliance(Faction f, long playerId)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            if (!pr.Allied) return DiploResult.No("not_allied");
            pr.Allied = false;
            // Reputation is capped at 20, then lowered by 15 times Honor, with no clamp or war
            // check. Example: reputation 85 and honor 0.6 give 20 - 9 = 11, which is Neutral.
            pr.Reputation = Math.Min(pr.Reputation, 20f) - 15f * f.Honor;
            SimEvent ev = new SimEvent();
            ev.Kind = EventKind.PlayerAllianceBroken;
            ev.FactionId = f.Id; ev.PlayerId = playerId;
            ev.Args = new[] { f.Name, pr.Name };
            Raise(ev);
            return DiploResult.Yes("alliance_broken");
        }

        public float GiftGain(Settlement s, long playerId, Res res, float amount)
        {
            Faction f = State.GetFaction(s.FactionId);
            // Preview only: apart from creating the relation row it changes nothing, and
            // PlayerGift calls it to get the real gain.
            if (f == null || amount <= 0f) return 0f;
            PlayerRelation pr = PlayerRel(f, playerId);
            // The gift's worth in coins is the amount times the resource's CoinValue.
            float value = amount * LivingFactions.Core.Balance.CoinValue[(int)res];
            // Doubled when the gift is the settlement's most-needed resource, as picked by
            // NeededResource. Coins never get the bonus.
            float neededMult = (res != Res.Coins && NeededResource(s) == res) ? 2f : 1f;
            // About 12% of the coin value, divided by 1 + fatigue / 40 and capped at 15. For
            // example, at a CoinValue of 1, 100 units are worth 12, or 24 if needed, capped to 15.
            // At fatigue 40 an unneeded gift of that size yields 6.
            float gain = Math.Min(15f, value * 0.12f * neededMult / (1f + pr.GiftFatigue / 40f));
            // While at war a gift counts for a quarter, and it can still raise reputation through
            // PlayerGift.
            if (pr.AtWar) return gain * 0.25f;
            return gain;
        }

        public float PlayerGift(Settlement s, long playerId, Res res, float amount)
        {
            Faction f = State.GetFaction(s.FactionId);
            if (f == null || amount <= 0f) return 0f;
            PlayerRelation pr = PlayerRel(f, playerId);
            float value = amount * LivingFactions.Core.Balance.CoinValue[(int)res];
            // The gain is computed before fatigue rises, so this gift is judged on the fatigue
            // left by earlier gifts.
            float gain  = GiftGain(s, playerId, res, amount);
            // Fatigue grows by 12% of the raw coin value, whatever the needed bonus or the 15 cap.
            pr.GiftFatigue += value * 0.12f;
            // Coins get four times the storage cap, as in StepSettlement's coin production. Any
            // overflow above the cap is lost, but reputation still counts the whole amount.
            float cap = (res == Res.Coins) ? StorageCap(s) * 4f : StorageCap(s);
            s.Stock[(int)res] = Math.Min(cap, s.Stock[(int)res] + amount);
            AddReputation(f, playerId, gain);
            if (gain >= 1f)   // small gifts stay silent
            {
                SimEvent ev = new SimEvent();
                ev.Kind = EventKind.PlayerGift; ev.FactionId = f.Id; ev.SettlementId = s.Id; ev.PlayerId = playerId;
                ev.Args = new[] { pr.Name, s.Name, res.ToString(), ((int)amount).ToString() };
                Raise(ev);
            }
            return gain;
        }

        public void PlayerKilledMember(Settlement s, long playerId, bool wasSoldier)
        {
            Faction f = State.GetFaction(s.FactionId);
            if (f == null) return;
            // Population drops by one, soldiers too if a soldier died, and soldiers are then held
            // at or below population.
            s.Population = Math.Max(0f, s.Population - 1f);
            if (wasSoldier) s.Soldiers = Math.Max(0f, s.Soldiers - 1f);
            s.Soldiers = Math.Min(s.Soldiers, s.Population);
            PlayerRelation pr = PlayerRel(f, playerId);
            pr.LastHostileDay = State.Day;
            SimEvent ev = new SimEvent();
            ev.Kind = EventKind.PlayerKilledMember;
            ev.FactionId = f.Id; ev.SettlementId = s.Id; ev.PlayerId = playerId;
            ev.Args = new[] { pr.Name, f.Name, s.Name };
            Raise(ev);
            // At war the loss is a flat -2. Otherwise it is -12 scaled by honor: -9 at Honor 0 and
            // -15 at Honor 1. The kill event is raised first, so it comes before any war or
            // alliance event in the chronicle.
            AddReputation(f, playerId, pr.AtWar ? -2f : -12f * (0.75f + 0.5f * f.Honor));
            // An emptied settlement is destroyed, with 0 as the destroying faction.
            if (s.Population < 1f && !s.Destroyed) DestroySettlement(s, 0);
        }

        /// <summary>Deaths not caused by a player; no reputation change.</summary>
        public void MemberDied(Settlement s, bool wasSoldier)
        {
            // Same population and soldier bookkeeping as PlayerKilledMember, keeping soldiers at
            // or below population.
            s.Population = Math.Max(0f, s.Population - 1f);
            if (wasSoldier) s.Soldiers = Math.Max(0f, s.Soldiers - 1f);
            s.Soldiers = Math.Min(s.Soldiers, s.Population);
        }

        public void PlayerAttackedMember(Faction f, long playerId)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            // LastHostileDay is set even at war, which restarts PlayerProposePeace's one-day wait.
            pr.LastHostileDay = State.Day;
            if (!pr.AtWar) AddReputation(f, playerId, -2f);
        }

        public void PlayerDamagedProperty(Faction f, long playerId)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            // Like PlayerAttackedMember but costs 4 reputation when not at war.
            pr.LastHostileDay = State.Day;
            if (!pr.AtWar) AddReputation(f, playerId, -4f);
        }

        /// <summary>Returns false when the faction is already at war with the player.</summary>
        public bool PlayerStole(Faction f, long playerId, float value)
        {
            PlayerRelation pr = PlayerRel(f, playerId);
            // At war a theft records nothing at all, not even LastHostileDay.
            if (pr.AtWar) return false;
            pr.LastHostileDay = State.Day;
            // Penalty is 2 plus 8% of the stolen value, capped at 12, times 0.75 to 1.25 by honor.
            // Example: value 50 gives 6, times 1.0 at Honor 0.5, so -6.
            AddReputation(f, playerId, -Math.Min(12f, 2f + value * 0.08f) * (0.75f + 0.5f * f.Honor));
            return true;
        }

        public void PlayerHelped(Faction f, long playerId, float weight)
        {
            // The weight is added as given, so a negative weight lowers reputation. Rows at war
            // are ignored.
            if (!PlayerRel(f, playerId).AtWar) AddReputation(f, playerId, weight);
        }

        #endregion
        private float StandingBuyMult(Standing st)
        {
            // Multiplier on what the player pays. Wary, Hostile and War all fall to the default
            // 1.60, though WillTrade refuses the last two.
            switch (st) { case Standing.Allied: return 0.95f; case Standing.Friendly: return 1.10f; case Standing.Neutral: return 1.30f; default: return 1.60f; }
        }
        private float StandingSellMult(Standing st)
        {
            // Share of value the vendor pays the player. Allies get 90%, and every standing not
            // named gets 45%.
            switch (st) { case Standing.Allied: return 0.90f; case Standing.Friendly: return 0.75f; case Standing.Neutral: return 0.60f; default: return 0.45f; }
        }

        public bool WillTrade(Faction f, long playerId)
        {
            // Wary players can still trade; only War and Hostile are refused.
            Standing st = GetStanding(f, playerId);
            return st != Standing.War && st != Standing.Hostile;
        }

        /// <summary>The vendor sells to you: a scarce good costs more; standing is applied via StandingBuyMult.</summary>
        public float BuyPrice(Settlement s, Res res, long playerId)
        {
            Faction f = State.GetFaction(s.FactionId);
            // Scarcity is desired stock over (stock + 1), clamped to [0.6, 2.5]. The +1 keeps an
            // empty store from dividing by zero. Example: desired 90 and stock 29 give 3, clamped
            // to 2.5. Stock 179 gives 0.5, raised to 0.6.
            float scarcity = Util.Clamp(DesiredStock(s, res) / (s.Stock[(int)res] + 1f), 0.6f, 2.5f);
            // Invoked on every quote, so the hook must not rely on being called only once per
            // purchase.
            float mult = PlayerBuyMult != null ? PlayerBuyMult.Invoke(playerId) : 1f;
            return LivingFactions.Core.Balance.CoinValue[(int)res] * scarcity * StandingBuyMult(GetStanding(f, playerId)) * mult;
        }

        public float SellPrice(Settlement s, Res res, long playerId)
        {
            Faction f = State.GetFaction(s.FactionId);
            // The same desired-over-stock ratio, clamped to [0.4, 2]. The vendor pays more for
            // what it lacks and less for what it already holds.
            float surplus = Util.Clamp(DesiredStock(s, res) / (s.Stock[(int)res] + 1f), 0.4f, 2f);
            return LivingFactions.Core.Balance.CoinValue[(int)res] * surplus * StandingSellMult(GetStanding(f, playerId));
        }

        public int PlayerBuy(Settlement s, Res res, int amount, long playerId, int playerCoins)
        {
            Faction f = State.GetFaction(s.FactionId);
            // -1 is the single refusal value for every failure below, so callers can't tell the
            // reasons apart.
            if (f == null || !WillTrade(f, playerId)) return -1;
            // The vendor keeps a reserve: three units of food per resident, or 10 of anything
            // else. Example: 12 residents keep 36 food back.
            float reserve = res == Res.Food ? s.Population * 3f : 10f;
            if (s.Stock[(int)res] - amount < reserve) return -1;
            // Rounded up, with a minimum of 1 coin.
            int price = Math.Max(1, (int)Math.Ceiling(BuyPrice(s, res, playerId) * amount));
            // playerCoins is only compared here. The player's coins aren't touched, and the
            // returned price is what the caller charges.
            if (price > playerCoins) return -1;
            s.Stock[(int)res] -= amount;
            s.Stock[(int)Res.Coins] += price;
            // Each purchase earns 1% of its price in reputation, at most 1.
            AddReputation(f, playerId, Math.Min(1f, price * 0.01f));
            return price;
        }

        public int PlayerSell(Settlement s, Res res, int amount, long playerId)
        {
            Faction f = State.GetFaction(s.FactionId);
            if (f == null || !WillTrade(f, playerId)) return -1;
            // Rounded down. A sale worth less than one coin is refused on the next line.
            int price = (int)Math.Floor(SellPrice(s, res, playerId) * amount);
            // The vendor must be able to pay from its own coin stock.
            if (price <= 0 || price > s.Stock[(int)Res.Coins]) return -1;
            // Goods above the storage cap are lost while the full price is paid.
            s.Stock[(int)res] = Math.Min(StorageCap(s), s.Stock[(int)res] + amount);
            s.Stock[(int)Res.Coins] -= price;
            AddReputation(f, playerId, Math.Min(1f, price * 0.01f));
            return price;
        }

        #region Faction politics

        /// <summary>Relation row between two factions, stored on the one with the lower id; created on first use.</summary>
        public Relation Rel(Faction a, Faction b)
        {
            // Sorting by id makes (a, b) and (b, a) share one row, stored on the lower-id faction.
            Faction lo = a.Id < b.Id ? a : b;
            Faction hi = a.Id < b.Id ? b : a;
            Relation r;
            if (!lo.Relations.TryGetValue(hi.Id, out r))
            {
                // A new row starts at the cultures' affinity plus ±12 of jitter. Baseline keeps
                // that value, so UpdateRelation drifts back toward it. Creating a row draws from
                // _rng, so the order in which rows are created shapes the random stream.
                float v = Defs.Affinity(Defs.Culture(lo.CultureId), Defs.Culture(hi.CultureId)) + _rng.Range(-12f, 12f);
                r = new Relation { Value = v, Baseline = v, SinceDay = State.Day };
                lo.Relations[hi.Id] = r;
            }
            return r;
        }

        public Treaty TreatyBetween(int factionA, int factionB)
        {
            // A faction paired with itself counts as allied.
            if (factionA == factionB) return Treaty.Alliance;
            Faction a = State.GetFaction(factionA);
            Faction b = State.GetFaction(factionB);
            // An unknown faction id counts as Peace.
            if (a == null || b == null) return Treaty.Peace;
            Faction lo = a.Id < b.Id ? a : b;
            Relation r;
            // Reads without creating a row, so there is no random draw. A missing row counts as
            // Peace.
            if (!lo.Relations.TryGetValue(a.Id < b.Id ? b.Id : a.Id, out r)) return Treaty.Peace;
            return r.Treaty;
        }

        public bool AreAtWar(int factionA, int factionB)
        {
            return factionA != factionB && TreatyBetween(factionA, factionB) == Treaty.War;
        }

        public bool IsAtWarWithAnyone(Faction f)
        {
            // Eliminated factions are ignored even if their treaty still says War.
            foreach (var o in State.Factions)
                if (o.Id != f.Id && !o.Eliminated && TreatyBetween(f.Id, o.Id) == Treaty.War) return true;
            return false;
        }

        public float Strength(Faction f)
        {
            float total = 0f;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != f.Id) continue;
                // Soldiers are weighted by Gear, and each resident adds 0.15.
                total += s.Soldiers * Gear(s) + s.Population * 0.15f;
            }
            return total;
        }

        private static float Gear(Settlement s)
        {
            // 1, plus metal / 80 capped at 0.6, plus 0.1 per tier. Example: 40 metal at tier 2
            // gives 1 + 0.5 + 0.2 = 1.7.
            return 1f + Math.Min(0.6f, s.Stock[(int)Res.Metal] / 80f) + 0.1f * (int)s.Tier;
        }

        private void DailyPolitics()
        {
            // The list is taken once, so a faction eliminated by a capture during this loop still
            // takes part in its remaining pairs today.
            List<Faction> live = new List<Faction>();
            foreach (Faction f in State.Factions) if (!f.Eliminated) live.Add(f);

            for (int i = 0; i < live.Count; i++)
            {
                // Each unordered pair is handled once a day.
                for (int j = i + 1; j < live.Count; j++)
                {
                    Faction a = live[i];
                    Faction b = live[j];
                    // Creates the row if needed, which draws from the random stream.
                    Relation r = Rel(a, b);
                    UpdateRelation(a, b, r);
                    // UpdateRelation runs first, so a war declared today raids at once and a peace
                    // made today stops today's raid. Pairs at peace or allied with a positive
                    // value may trade.
                    if (r.Treaty == Treaty.War) TryRaid(a, b, r);
                    else if (r.Value > 0f) TryCaravan(a, b, r);
                }
            }
        }

        private void UpdateRelation(Faction a, Faction b, Relation r)
        {
            // One scan counts border pairs (a settlement of a within BorderFrictionRange of one of
            // b), finds the nearest distance between the two factions, and notes whether each side
            // has a completed market.
            int borderPairs = 0;
            float nearest = float.MaxValue;
            bool marketA = false, marketB = false;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed) continue;
                if (s.FactionId == a.Id && Has(s, BuildingKind.Market)) marketA = true;
                if (s.FactionId == b.Id && Has(s, BuildingKind.Market)) marketB = true;
                if (s.FactionId != a.Id) continue;
                foreach (var o in State.Settlements)
                {
                    if (o.Destroyed || o.FactionId != b.Id) continue;
                    float d = Vec2.Distance(s.Pos, o.Pos);
                    if (d < Balance.BorderFrictionRange) borderPairs++;
                    if (d < nearest) nearest = d;
                }
            }

            // At war the value sinks 0.5 a day, and weariness rises 0.6 a day on top of raid
            // losses.
            if (r.Treaty == Treaty.War)
            {
                r.Value = Math.Max(-100f, r.Value - 0.5f);
                r.Weariness += 0.6f;
                float hawkish = Math.Max(a.Aggression, b.Aggression);
                // Tired once weariness reaches 12 + 20 times the higher aggression. Example:
                // aggression 0.5 gives 22.
                bool tired = r.Weariness >= 12f + 20f * hawkish;
                // A negotiated peace is possible only after 6 days of war, with a daily chance of
                // 5% plus weariness / 250. Example: weariness 10 gives 9%.
                bool settle = State.Day - r.SinceDay >= 6 && _rng.Chance(0.05f + r.Weariness / 250f);
                if (tired || settle)
                {
                    r.Treaty = Treaty.Peace;
                    // Peace resets the value to -25 and restarts SinceDay, which blocks a new war
                    // for 3 days.
                    r.Value = -25f;
                    r.Weariness = 0f;
                    r.SinceDay = State.Day;
                    SimEvent pe = new SimEvent(); pe.Kind = EventKind.PeaceMade; pe.FactionId = a.Id; pe.OtherFactionId = b.Id; pe.Args = new[] { a.Name, b.Name };
                    Raise(pe);
                }
                // Relations at war skip drift, incidents, alliances and war checks.
                return;
            }

            // Each border pair adds 0.6 of friction, up to 2, halved between allies.
            float friction = Math.Min(2f, borderPairs * 0.6f) * (r.Treaty == Treaty.Alliance ? 0.5f : 1f);
            // Trade only counts when both sides have a market: half the sum of their mercantile
            // traits.
            float trade = (marketA && marketB) ? 0.5f * (a.Mercantile + b.Mercantile) : 0f;
            float commonEnemy = 0f;
            foreach (var o in State.Factions)
            {
                if (o.Eliminated || o.Id == a.Id || o.Id == b.Id) continue;
                // A flat 1.5 whether they share one enemy or several.
                if (TreatyBetween(a.Id, o.Id) == Treaty.War && TreatyBetween(b.Id, o.Id) == Treaty.War) commonEnemy = 1.5f;
            }
            // The value first drifts 0.35 toward baseline, then takes the daily modifiers.
            // Example: value 10, baseline 0, two border pairs, no markets: 9.65 - 1.2 = 8.45.
            r.Value = Util.MoveToward(r.Value, r.Baseline, 0.35f);
            r.Value = Util.Clamp(r.Value - friction + trade + commonEnemy, -100f, 100f);

            // Random border incidents between neighbours.
            if (nearest < 3000f && _rng.Chance(0.04f))
            {
                // The incident delta is a random -16 to 12, minus 6 times the average aggression,
                // plus twice the honor sum. Example: average aggression 0.5 and honor sum 1 give a
                // range of -17 to 11.
                float avgAggression = (a.Aggression + b.Aggression) * 0.5f;
                float delta = _rng.Range(-16f, 12f) - avgAggression * 6f + (a.Honor + b.Honor) * 2f;
                r.Value = Util.Clamp(r.Value + delta, -100f, 100f);
                SimEvent ie = new SimEvent(); ie.Kind = EventKind.Incident; ie.FactionId = a.Id; ie.OtherFactionId = b.Id;
                // The third argument is "good" or "bad" plus a variant 0–3; the fourth is the
                // rounded delta.
                ie.Args = new[] { a.Name, b.Name, (delta >= 0f ? "good" : "bad") + _rng.Int(4).ToString(), ((int)Math.Round(delta)).ToString() };
                Raise(ie);
            }

            if (r.Treaty == Treaty.Alliance)
            {
                // Allies split below 30. The return means an allied pair can't go to war in the
                // same call.
                if (r.Value < 30f)
                {
                    r.Treaty = Treaty.Peace;
                    r.SinceDay = State.Day;
                    SimEvent be = new SimEvent(); be.Kind = EventKind.AllianceBroken; be.FactionId = a.Id; be.OtherFactionId = b.Id; be.Args = new[] { a.Name, b.Name };
                    Raise(be);
                }
                return;
            }

            // At 55 or more a pair at peace has a 10% daily chance to ally.
            if (r.Value >= 55f && _rng.Chance(0.1f))
            {
                r.Treaty = Treaty.Alliance;
                r.SinceDay = State.Day;
                SimEvent ae = new SimEvent(); ae.Kind = EventKind.AllianceFormed; ae.FactionId = a.Id; ae.OtherFactionId = b.Id; ae.Args = new[] { a.Name, b.Name };
                Raise(ae);
                return;
            }

            // With wars disabled, relations still drift but no war is ever declared here.
            if (!Balance.EnableWars) return;

            // The more aggressive side is the would-be aggressor. On a tie it is a.
            Faction hawk = a.Aggression >= b.Aggression ? a : b;
            Faction dove = hawk == a ? b : a;
            float hawkStrength = Strength(hawk);
            // The defender's strength is held at 1 or more for the ratio tests below.
            float doveStrength = Math.Max(1f, Strength(dove));
            // Grudge war: value at or below -55, the aggressor at 60% of the defender's strength
            // or aggression above 0.7, and a daily chance of 8% plus 25% of aggression. Example:
            // aggression 0.8 gives 28%.
            bool grudge = r.Value <= -55f && (hawkStrength >= doveStrength * 0.6f || hawk.Aggression > 0.7f) && _rng.Chance(0.08f + 0.25f * hawk.Aggression);
            // Bully war: a very aggressive side with at least double the strength and only
            // moderate dislike, at 3% a day.
            bool bully  = r.Value < -25f && hawk.Aggression > 0.7f && hawkStrength >= doveStrength * 2f && _rng.Chance(0.03f);
            // Either kind also needs the two factions within 1.5 times RaidRange, and 3 days since
            // the last treaty change.
            if ((grudge || bully) && nearest < Balance.RaidRange * 1.5f && State.Day - r.SinceDay >= 3)
                DeclareWar(hawk, dove, r);
        }

        private void DeclareWar(Faction aggressor, Faction victim, Relation r)
        {
            r.Treaty = Treaty.War;
            // The value is pushed to -70 or lower, and weariness starts fresh.
            r.Value = Math.Min(r.Value, -70f);
            r.Weariness = 0f;
            r.SinceDay = State.Day;
            SimEvent we = new SimEvent(); we.Kind = EventKind.WarDeclared; we.FactionId = aggressor.Id; we.OtherFactionId = victim.Id; we.Args = new[] { aggressor.Name, victim.Name };
            Raise(we);

            // The victim's allies sour on the aggressor.
            foreach (var o in State.Factions)
            {
                if (o.Eliminated || o.Id == aggressor.Id || o.Id == victim.Id) continue;
                if (TreatyBetween(o.Id, victim.Id) != Treaty.Alliance) continue;
                // Each ally of the victim loses 30 with the aggressor. Their treaties don't
                // change, and Rel may create the row.
                Relation ally = Rel(o, aggressor);
                ally.Value = Util.Clamp(ally.Value - 30f, -100f, 100f);
            }
        }

        private void TryRaid(Faction a, Faction b, Relation r)
        {
            // Both sides try a raid each day, the first argument first, sharing one relation for
            // weariness.
            TryRaidFrom(a, b, r);
            TryRaidFrom(b, a, r);
        }

        private void TryRaidFrom(Faction attacker, Faction defender, Relation r)
        {
            Settlement from = null;
            foreach (var s in State.Settlements)
            {
                // The raid source is the settlement with the most soldiers among those with at
                // least 3 soldiers and off cooldown.
                if (s.Destroyed || s.FactionId != attacker.Id) continue;
                if (s.Soldiers < 3f) continue;
                if (State.Day - s.LastRaidDay < Balance.RaidCooldownDays) continue;
                if (from == null || s.Soldiers > from.Soldiers) from = s;
            }
            // Even with a source, a raid happens on only 45% of days.
            if (from == null || !_rng.Chance(0.45f)) return;

            Settlement target = null;
            // The target is the nearest defender settlement within RaidRange that wasn't attacked
            // in the last 2 days.
            float best = Balance.RaidRange;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != defender.Id) continue;
                if (State.Day - s.LastAttackedDay < 2) continue;
                float d = Vec2.Distance(s.Pos, from.Pos);
                if (d < best) { best = d; target = s; }
            }
            if (target == null) return;

            // Both cooldowns are stamped before the interceptor runs, so an intercepted raid still
            // uses them.
            from.LastRaidDay = State.Day;
            target.LastAttackedDay = State.Day;
            // 60% to 90% of the source's soldiers go out.
            float committed = from.Soldiers * _rng.Range(0.6f, 0.9f);
            if (RaidInterceptor != null && RaidInterceptor.Invoke(from, target, committed)) return;
            ResolveRaid(attacker, defender, from, target, committed, r);
        }

        private void ResolveRaid(Faction attacker, Faction defender, Settlement from, Settlement target, float committed, Relation r)
        {
            // Attack is committed soldiers times Gear. Defense is soldiers times Gear, plus 0.12
            // per resident, raised by building defense. Each gets ±25% luck.
            float attack  = committed * Gear(from) * _rng.Range(0.75f, 1.25f);
            float defense = (target.Soldiers * Gear(target) + target.Population * 0.12f) * (1f + DefenseBonus(target)) * _rng.Range(0.75f, 1.25f);
            float attackerLoss, defenderLoss;

            if (attack > defense)
            {
                // Defense is floored at 0.5 so an empty garrison gives a finite ratio.
                float ratio = attack / Math.Max(0.5f, defense);
                attackerLoss = committed * _rng.Range(0.1f, 0.25f);
                // The winner loses 10–25% of those committed. The loser's garrison loses 40–70%,
                // and 5–20% of its civilians die.
                defenderLoss = target.Soldiers * _rng.Range(0.4f, 0.7f);
                float civilians = Math.Max(0f, target.Population - target.Soldiers) * _rng.Range(0.05f, 0.2f);
                target.Soldiers = Math.Max(0f, target.Soldiers - defenderLoss);
                target.Population = Math.Max(0f, target.Population - defenderLoss - civilians);

                // Loot a third of every stock.
                float cap = StorageCap(from);
                // Stock slots 0–4 each lose 35% to the raider. The raider's gain is capped at its
                // storage, or four times that for coins, and the excess is lost.
                for (int i = 0; i < 5; i++)
                {
                    float loot = target.Stock[i] * 0.35f;
                    target.Stock[i] -= loot;
                    from.Stock[i] = Math.Min(i == (int)Res.Coins ? cap * 4f : cap, from.Stock[i] + loot);
                }
                SimEvent we = new SimEvent(); we.Kind = EventKind.RaidWon; we.FactionId = attacker.Id; we.OtherFactionId = defender.Id;
                we.SettlementId = target.Id; we.OtherSettlementId = from.Id; we.Args = new[] { attacker.Name, target.Name, from.Name };
                Raise(we);

                // One building burns, or two when attack beats defense more than twofold.
                int burns = 1 + (ratio > 2f ? 1 : 0);
                for (int i = 0; i < burns; i++) BurnRandomBuilding(target, attacker.Id);

                // The target is captured if fewer than 2.5 residents remain, or, on a tier 0–1
                // settlement beaten 2.5-fold, on a coin flip.
                bool wiped = target.Population < 2.5f;
                bool overrun = ratio >= 2.5f && (int)target.Tier <= 1 && _rng.Chance(0.5f);
                if (wiped || overrun)
                {
                    // 30% of those committed stay behind as garrison and leave the source's
                    // soldiers and population, which keeps at least 1 resident.
                    float garrison = committed * 0.3f;
                    CaptureSettlement(target, attacker, defender, garrison);
                    from.Soldiers = Math.Max(0f, from.Soldiers - garrison);
                    from.Population = Math.Max(1f, from.Population - garrison);
                }
            }
            else
            {
                // A repelled raid costs the raider 30–55% of those committed and the defenders
                // 10–25% of their garrison.
                attackerLoss = committed * _rng.Range(0.3f, 0.55f);
                defenderLoss = target.Soldiers * _rng.Range(0.1f, 0.25f);
                target.Soldiers = Math.Max(0f, target.Soldiers - defenderLoss);
                target.Population = Math.Max(0f, target.Population - defenderLoss);
                SimEvent re = new SimEvent(); re.Kind = EventKind.RaidRepelled; re.FactionId = attacker.Id; re.OtherFactionId = defender.Id;
                re.SettlementId = target.Id; re.OtherSettlementId = from.Id; re.Args = new[] { attacker.Name, target.Name, from.Name };
                Raise(re);
            }

            // Losses come off the source after any garrison has left. Population is held at 1 or
            // more, so a raid never empties its source.
            from.Soldiers = Math.Max(0f, from.Soldiers - attackerLoss);
            from.Population = Math.Max(1f, from.Population - attackerLoss);
            // Losses on both sides add 0.8 each to weariness, which brings peace sooner.
            r.Weariness += (attackerLoss + defenderLoss) * 0.8f;
        }

        private void BurnRandomBuilding(Settlement s, int byFactionId)
        {
            List<Building> candidates = new List<Building>();
            // Only completed buildings can burn, and never the campfire.
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.Complete && b.Kind != BuildingKind.Campfire) candidates.Add(b);
            if (candidates.Count == 0) return;

            Building victim = candidates[_rng.Int(candidates.Count)];
            victim.State = BuildingState.Destroyed;
            // Losing a storage building lowers the cap, so stocks are clamped at once.
            ClampStock(s);
            SimEvent de = new SimEvent(); de.Kind = EventKind.BuildingDestroyed; de.FactionId = s.FactionId; de.OtherFactionId = byFactionId;
            de.SettlementId = s.Id; de.BuildingId = victim.Id; de.Args = new[] { s.Name, victim.Kind.ToString() };
            Raise(de);
        }

        private void CaptureSettlement(Settlement target, Faction attacker, Faction defender, float garrison)
        {
            // The captured settlement keeps 60% of its residents plus the garrison, at least 3.
            // Example: 10 residents and a garrison of 3 give 9.
            target.FactionId = attacker.Id;
            target.Population = Math.Max(3f, target.Population * 0.6f + garrison);
            target.Soldiers = Math.Min(target.Population, garrison);
            target.HungerDays = 0f;
            // Set 4 days ahead, so TryRaidFrom's 2-day check spares it for about 6 days.
            target.LastAttackedDay = State.Day + 4;
            SimEvent ce = new SimEvent(); ce.Kind = EventKind.SettlementCaptured; ce.FactionId = attacker.Id; ce.OtherFactionId = defender.Id;
            ce.SettlementId = target.Id; ce.Args = new[] { attacker.Name, target.Name, defender.Name };
            Raise(ce);

            // A defender with no settlements left is eliminated. Otherwise it gets a new capital
            // if it lost its old one.
            if (CountSettlements(defender.Id) == 0) { defender.Eliminated = true; return; }
            EnsureCapital(defender);
        }

        private void TryCaravan(Faction a, Faction b, Relation r)
        {
            // Daily chance is 12% times the sum of mercantile traits. Example: 0.5 and 0.7 give
            // 14.4%.
            if (!_rng.Chance(0.12f * (a.Mercantile + b.Mercantile))) return;

            Settlement from = null, to = null;
            // The closest pair of tier 1+ settlements within 2500 trades, with the first
            // argument's settlement as sender.
            float best = 2500f;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != a.Id || (int)s.Tier < 1) continue;
                foreach (var o in State.Settlements)
                {
                    if (o.Destroyed || o.FactionId != b.Id || (int)o.Tier < 1) continue;
                    float d = Vec2.Distance(s.Pos, o.Pos);
                    if (d < best) { best = d; from = s; to = o; }
                }
            }
            if (from == null) return;

            // Each side sends its most oversupplied resource. If both would send the same one,
            // nothing happens.
            Res give = Surplus(from);
            Res take = Surplus(to);
            if (give == take) return;
            // 15% of each stock goes, and both loads must be at least 5 units.
            float giveAmount = from.Stock[(int)give] * 0.15f;
            float takeAmount = to.Stock[(int)take] * 0.15f;
            if (giveAmount < 5f || takeAmount < 5f) return;

            from.Stock[(int)give] -= giveAmount;
            to.Stock[(int)take]   -= takeAmount;
            to.Stock[(int)give]   = Math.Min(StorageCap(to), to.Stock[(int)give] + giveAmount);
            from.Stock[(int)take] = Math.Min(StorageCap(from), from.Stock[(int)take] + takeAmount);
            // Each side also earns 8 coins, with no cap, and the relation improves by 1.5.
            from.Stock[(int)Res.Coins] += 8f;
            to.Stock[(int)Res.Coins]   += 8f;
            r.Value = Util.Clamp(r.Value + 1.5f, -100f, 100f);

            SimEvent te = new SimEvent(); te.Kind = EventKind.TradeCaravan; te.FactionId = a.Id; te.OtherFactionId = b.Id;
            te.SettlementId = from.Id; te.OtherSettlementId = to.Id; te.Args = new[] { from.Name, to.Name, give.ToString(), take.ToString() };
            Raise(te);
        }

        private Res Surplus(Settlement s)
        {
            Res best = Res.Wood;
            float most = -1f;
            // Picks the highest stock-to-desired ratio among slots 0–3, skipping any with zero
            // desired stock. If all are skipped the result is Wood.
            for (int i = 0; i < 4; i++)
            {
                float want = DesiredStock(s, (Res)i);
                if (want <= 0f) continue;
                float ratio = s.Stock[i] / want;
                if (ratio > most) { most = ratio; best = (Res)i; }
            }
            return best;
        }

        #endregion

        public Simulation(WorldState state, IWorldQuery world, Balance balance)
        {
            State     = state;
            World     = world;
            // A null balance is replaced with default settings.
            Balance   = balance ?? new Balance();
            // Built from the saved state. Step, Seed and DebugFound rebuild it again before use.
            _rng      = new Rng(state.RngState);
        }

        #region Time

        /// <summary>Advance until State.Day >= day or maxSteps reached. Returns steps taken.</summary>
        public int AdvanceTo(double day, int maxSteps)
        {
            int n = 0;
            // Steps one hour at a time while another step wouldn't pass the target. Example: from
            // day 2.0 to 2.5 it takes 12 steps, unless maxSteps stops it first.
            while (State.Day + 1.0 / 24.0 <= day && n < maxSteps) { Step(); n++; }
            return n;
        }

        public void Step()
        {
            // Rebuilt from the saved state every step, so the stream depends only on State.
            _rng = new Rng(State.RngState);

            double oldDay   = State.Day;
            State.Steps++;
            // Day comes from the step count rather than adding 1/24 each time, so rounding doesn't
            // build up.
            State.Day       = State.Steps / 24.0;

            // dt is one hour in days, scaled by Pace. Pace speeds up economic rates but not how
            // often daily tasks run.
            float dt = 1f / 24f * Balance.Pace;

            for (int i = 0; i < State.Settlements.Count; i++)
            {
                Settlement s = State.Settlements[i];
                if (s.Destroyed) continue;
                StepSettlement(s, dt);
            }

            // Daily tasks.
            if (Math.Floor(State.Day) > Math.Floor(oldDay))
            {
                // Runs when the whole-day part of Day rises, that is once every 24 steps.
                Daily();
            }

            // Saved last, so draws made in settlement steps and daily tasks all carry over to the
            // next step.
            State.RngState = _rng.State;
        }

        private void Daily()
        {
            // Eliminates empty factions, updates capitals, occasionally expands.
            foreach (Faction f in State.Factions)
            {
                if (f.Eliminated) continue;
                // A faction with no live settlements is eliminated here as well as on capture.
                if (CountSettlements(f.Id) == 0) { f.Eliminated = true; continue; }
                EnsureCapital(f);
                TryExpand(f);
            }

            // Disasters and windfalls.
            foreach (Settlement s in State.Settlements)
            {
                if (s.Destroyed) continue;
                // Each live settlement may get one random event a day.
                DailyFortune(s);
            }

            // Recompute wars/treaties/raids.
            if (State.Seeded) LateArrivals();
            // Politics runs before player relations, so player reactions use today's treaties.
            DailyPolitics();
            DailyPlayerRelations();

            // Trim the chronicle.
            if (State.Chronicle.Count > Balance.ChronicleLimit)
                State.Chronicle.RemoveRange(0, State.Chronicle.Count - Balance.ChronicleLimit);
        }

        private void DailyFortune(Settlement s)
        {
            // 3.5% times Pace per settlement per day. Then one of four equally likely outcomes is
            // rolled, and if its guard fails nothing happens.
            if (!_rng.Chance(0.035f * Balance.Pace)) return;
            int roll = _rng.Int(4);
            if (roll == 0)
            {
                // A good harvest adds 15 food plus 1.5 per resident, capped at storage.
                float amt = 15f + s.Population * 1.5f;
                s.Stock[(int)Res.Food] = Math.Min(StorageCap(s), s.Stock[(int)Res.Food] + amt);
                SimEvent e = new SimEvent(); e.Kind = EventKind.GoodHarvest; e.FactionId = s.FactionId; e.SettlementId = s.Id; e.Args = new[] { s.Name };
                Raise(e);
            }
            else if (roll == 1 && s.Population >= 10)
            {
                // Sickness kills 8–18% of residents, at least one, and only hits settlements of 10
                // or more.
                s.Population -= Math.Max(1f, s.Population * _rng.Range(0.08f, 0.18f));
                s.Soldiers = Math.Min(s.Soldiers, s.Population);
                SimEvent e = new SimEvent(); e.Kind = EventKind.Sickness; e.FactionId = s.FactionId; e.SettlementId = s.Id; e.Args = new[] { s.Name };
                Raise(e);
            }
            else if (roll == 2 && s.Population >= 6)
            {
                // Beasts kill 1–3 residents, reduced by 0.3 per soldier and twice the defense
                // bonus. Less than 0.5 is ignored. Example: 2 soldiers, no defenses and a roll of
                // 2 give 1.4 deaths.
                float def = Math.Max(0f, _rng.Range(1f, 3f) - s.Soldiers * 0.3f - DefenseBonus(s) * 2f);
                if (def < 0.5f) return;
                s.Population -= def;
                s.Soldiers = Math.Max(0f, Math.Min(s.Soldiers - def * 0.5f, s.Population));
                SimEvent e = new SimEvent(); e.Kind = EventKind.BeastAttack; e.FactionId = s.FactionId; e.SettlementId = s.Id; e.Args = new[] { s.Name };
                Raise(e);
            }
            else if (roll == 3 && s.Population + 2 <= Housing(s))
            {
                // Two newcomers arrive only when housing has room for both.
                s.Population += 2;
                SimEvent e = new SimEvent(); e.Kind = EventKind.Newcomers; e.FactionId = s.FactionId; e.SettlementId = s.Id; e.Args = new[] { s.Name };
                Raise(e);
            }
        }

        internal void Raise(SimEvent e)
        {
            // The day is stamped and the event appended before any handler runs, so handlers see
            // it in the chronicle.
            e.Day = State.Day;
            State.Chronicle.Add(e);
            // Copied to a local before the null check and call.
            var h = EventRaised;
            if (h != null) h(e);
        }

        #endregion

        #region Queries

        public event Action<SimEvent> EventRaised;

        public int CountSettlements(int factionId)
        {
            int n = 0;
            foreach (var s in State.Settlements) if (!s.Destroyed && s.FactionId == factionId) n++;
            return n;
        }

        public int CountLiveSettlements()
        {
            int n = 0;
            foreach (var s in State.Settlements) if (!s.Destroyed) n++;
            return n;
        }

        private void EnsureCapital(Faction f)
        {
            var cap = State.GetSettlement(f.CapitalId);
            // The current capital stays while it exists, isn't destroyed and is still owned.
            // Otherwise the most populous owned settlement wins, and ties go to the earlier one in
            // the list.
            if (cap != null && !cap.Destroyed && cap.FactionId == f.Id) return;
            Settlement best = null;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != f.Id) continue;
                if (best == null || s.Population > best.Population) best = s;
            }
            // With no owned settlements CapitalId is left as it was.
            if (best != null) f.CapitalId = best.Id;
        }

        public static int CountBuildings(Settlement s, BuildingKind kind, bool completeOnly)
        {
            int n = 0;
            foreach (var b in s.Buildings)
            {
                // Destroyed buildings never count. Unfinished ones count unless completeOnly is
                // set.
                if (b.Kind != kind) continue;
                if (b.State == BuildingState.Destroyed) continue;
                if (completeOnly && b.State != BuildingState.Complete) continue;
                n++;
            }
            return n;
        }

        public static bool Has(Settlement s, BuildingKind kind) { return CountBuildings(s, kind, true) > 0; }

        public static float Housing(Settlement s)
        {
            float h = 0f;
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.Complete) h += Defs.Buildings[b.Kind].Housing;
            return h;
        }

        public float StorageCap(Settlement s)
        {
            // BaseStorage plus the storage of each completed building.
            float c = Balance.BaseStorage;
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.Complete) c += Defs.Buildings[b.Kind].Storage;
            return c;
        }

        public static float Boost(Settlement s, Res res)
        {
            float m = 0f;
            foreach (var b in s.Buildings)
            {
                if (b.State != BuildingState.Complete) continue;
                BuildingDef d = Defs.Buildings[b.Kind];
                // The summed Boost values are used as a (1 + Boost) factor on output.
                if (d.Boosts == res) m += d.Boost;
            }
            return m;
        }

        public static float DefenseBonus(Settlement s)
        {
            float d = 0f;
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.Complete) d += Defs.Buildings[b.Kind].Defense;
            return d;
        }

        public static Building CurrentProject(Settlement s)
        {
            // Returns the first unfinished building. StepSettlement only starts a new project when
            // none exists, so normally there is at most one.
            foreach (var b in s.Buildings)
                if (b.State == BuildingState.UnderConstruction) return b;
            return null;
        }

        #endregion
        #region Settlement economy

        public float DesiredStock(Settlement s, Res res)
        {
            float cap = StorageCap(s);
            // Targets grow with tier and are capped at storage. Food aims at 8 days of consumption
            // plus 20, and metal is wanted only with a smithy. Example: wood at tier 1 is 150.
            int tier = (int)s.Tier;
            float d;
            switch (res)
            {
                case Res.Wood:  d = 90 + 60 * tier; break;
                case Res.Stone: d = 30 + 35 * tier; break;
                case Res.Food:  d = s.Population * Balance.FoodPerPopPerDay * 8f + 20f; break;
                case Res.Metal: d = Has(s, BuildingKind.Smithy) ? 20 + 12 * tier : 0; break;
                default:        d = 50 + 50 * tier; break;
            }
            return Math.Min(cap, d);
        }

        public Res NeededResource(Settlement s)
        {
            Res best = Res.Wood;
            float worst = float.MaxValue;
            // The lowest stock-to-desired ratio among slots 0–3 wins, skipping zero targets. Ties
            // go to the lower index.
            for (int i = 0; i < 4; i++)
            {
                float need = DesiredStock(s, (Res)i);
                if (need <= 0f) continue;
                float ratio = s.Stock[i] / need;
                if (ratio < worst) { worst = ratio; best = (Res)i; }
            }
            return best;
        }

        private void StepSettlement(Settlement s, float dt)
        {
            Faction f = State.GetFaction(s.FactionId);
            if (f == null) return;

            float pop = s.Population;
            float cap = StorageCap(s);
            // Clamped first so storage lost since the last step applies before production.
            ClampStock(s);

            // Soldiers drift toward the desired number.
            bool atWar = IsAtWarWithAnyone(f);
            // Settlements of 4 or more want population times (0.1 + 0.15 × aggression, + 0.08 at
            // war) soldiers, clamped between 1 and 40% of population. Example: 20 residents,
            // aggression 0.6, at war gives 5.4.
            float desiredSoldiers = pop >= 4
                ? Util.Clamp(pop * (0.1f + 0.15f * f.Aggression + (atWar ? 0.08f : 0f)), 1f, pop * 0.4f)
                : 0f;
            // Soldiers move by at most dt per step, about one a day at Pace 1.
            s.Soldiers = Util.MoveToward(s.Soldiers, desiredSoldiers, dt);
            if (s.Soldiers > pop) s.Soldiers = pop;

            float free = Math.Max(0f, pop - s.Soldiers);

            // Maintain a project.
            Building project = CurrentProject(s);
            // A new project is tried only when none is under way. It may fail and leave no
            // builders.
            if (project == null) project = StartProject(s, f);
            // Builders are 30% of free workers, at least min(1, free), at most 4 + 2 × tier.
            // Example: 20 free at tier 1 gives 6.
            float toBuild = project != null
                ? Util.Clamp(free * 0.3f, Math.Min(1f, free), 4 + 2 * (int)s.Tier)
                : 0f;

            // Assign the rest where they're most needed: enough on food, the others shared by how short each store is.
            float rest     = free - toBuild;
            // Daily food per worker: base rate times biome yield times (1 + food boost) times
            // fertility.
            float foodYield = Balance.FoodPerWorkerDay * Defs.Yield(s.Biome, Res.Food) * (1f + Boost(s, Res.Food)) * s.Fertility;
            float need      = pop * Balance.FoodPerPopPerDay;
            float food      = s.Stock[(int)Res.Food];
            float cover     = food / Math.Max(0.1f, need);
            // The food crew is sized by days of stored food: below 4 days it aims for 1.6 times
            // consumption, above 14 days for 0.7 times, otherwise 1.15 times.
            float foodMult  = cover < 4f ? 1.6f : cover > 14f ? 0.7f : 1.15f;
            // Workers needed to produce that target, limited to the workers left after builders.
            float onFood    = Util.Clamp(need * foodMult / Math.Max(0.1f, foodYield), 0f, rest);
            float onOther   = rest - onFood;

            // Each weight is how short a store is, floored so wood and stone always get some
            // workers. Metal takes part only with a smithy, at 0.6 weight.
            float lackWood       = Math.Max(0.15f, 1f - s.Stock[(int)Res.Wood]  / Math.Max(1f, DesiredStock(s, Res.Wood)));
            float lackStone      = Math.Max(0.1f,  1f - s.Stock[(int)Res.Stone] / Math.Max(1f, DesiredStock(s, Res.Stone)));
            float lackMetal      = Has(s, BuildingKind.Smithy) ? Math.Max(0.08f, 0.6f * (1f - s.Stock[(int)Res.Metal] / Math.Max(1f, DesiredStock(s, Res.Metal)))) : 0f;
            // The wood and stone floors keep this sum above zero.
            float weightSum      = lackWood + lackStone + lackMetal;

            Produce(s, Res.Food,  onFood * foodYield * dt, cap);
            // Wood and stone output also scale with Industry. Metal below uses neither Industry
            // nor Boost.
            Produce(s, Res.Wood,  onOther * lackWood / weightSum * Balance.WoodPerWorkerDay * Defs.Yield(s.Biome, Res.Wood) * (1f + Boost(s, Res.Wood)) * s.Industry * dt, cap);
            Produce(s, Res.Stone, onOther * lackStone / weightSum * Balance.StonePerWorkerDay * Defs.Yield(s.Biome, Res.Stone) * (1f + Boost(s, Res.Stone)) * s.Industry * dt, cap);
            if (lackMetal > 0f)
                Produce(s, Res.Metal, onOther * lackMetal / weightSum * Balance.MetalPerWorkerDay * Defs.Yield(s.Biome, Res.Metal) * dt, cap);
            // 0.2 coins per resident a day, plus 2 × (1 + tier) × (0.5 + mercantile) with a
            // market. Example: 20 residents, tier 1, market, mercantile 0.5 gives 4 + 4 = 8.
            float coinIncome = pop * 0.2f + (Has(s, BuildingKind.Market) ? 2f * (1 + (int)s.Tier) * (0.5f + f.Mercantile) : 0f);
            // Coins use four times the storage cap.
            Produce(s, Res.Coins, coinIncome * dt, cap * 4f);

            // Consume food.
            s.Stock[(int)Res.Food] -= s.Population * Balance.FoodPerPopPerDay * dt;
            // Short of food, the store is zeroed, hunger grows and the population shrinks by the
            // larger of 0.3 or 6% a day.
            if (s.Stock[(int)Res.Food] < 0)
            {
                s.Stock[(int)Res.Food] = 0;
                float was = s.HungerDays;
                s.HungerDays += dt;
                s.Population = Math.Max(0, pop - Math.Max(0.3f, pop * 0.06f) * dt);
                // The starvation event fires when hunger first reaches one day, and again each
                // time it crosses a multiple of 4 days.
                if (Math.Floor(was / 4) < Math.Floor(s.HungerDays / 4) || (was < 1 && s.HungerDays >= 1))
                {
                    SimEvent e = new SimEvent(); e.Kind = EventKind.Starvation; e.FactionId = f.Id; e.SettlementId = s.Id; e.Args = new[] { s.Name };
                    Raise(e);
                }
                // A starving settlement under 1.5 residents after 3 hungry days is destroyed. The
                // return skips building and tier-up.
                if (s.Population < 1.5f && s.HungerDays > 3) { DestroySettlement(s, 0); return; }
            }
            else
            {
                // Hunger recovers at twice the rate it builds up.
                s.HungerDays = Math.Max(0f, s.HungerDays - dt * 2f);
                // Growth is capped by both housing and the tier's population cap.
                float popCap = Math.Min(Housing(s), Defs.PopCapByTier[(int)s.Tier]);
                if (cover > 2f && pop < popCap)
                {
                    // Growth needs more than 2 days of food and runs at half speed below 6 days.
                    // Example: with 12 days stored, growth is the larger of MinGrowthPerDay and
                    // pop × GrowthPerDay, times dt and fertility.
                    float grow = Math.Max(Balance.MinGrowthPerDay, pop * Balance.GrowthPerDay) * dt * (cover > 6f ? 1f : 0.5f) * s.Fertility;
                    s.Population = Math.Min(popCap, pop + grow);
                }
            }

            // Project progress.
            if (project != null && toBuild > 0f)
            {
                // Work accrues as builders × dt × 24, builder-hours at Pace 1.
                project.Work += toBuild * dt * 24f;
                BuildingDef d = Defs.Buildings[project.Kind];
                if (project.Work >= d.Work)
                {
                    // Work is capped at the requirement so the record doesn't overshoot.
                    project.Work = d.Work;
                    project.State = BuildingState.Complete;
                    SimEvent e = new SimEvent(); e.Kind = EventKind.BuildingCompleted; e.FactionId = f.Id; e.SettlementId = s.Id; e.BuildingId = project.Id; e.Args = new[] { s.Name, project.Kind.ToString() };
                    Raise(e);
                }
            }

            // Growth triggers tier-up.
            if ((int)s.Tier < 4 && Defs.TierRequirementsMet(s, s.Tier + 1))
            {
                // At most one tier is gained per step, up to tier 4.
                s.Tier = s.Tier + 1;
                SimEvent e = new SimEvent(); e.Kind = EventKind.TierUp; e.FactionId = f.Id; e.SettlementId = s.Id; e.Args = new[] { s.Name, s.Tier.ToString() };
                Raise(e);
            }
        }

        internal void ClampStock(Settlement s)
        {
            float cap = StorageCap(s);
            // Only slots 0–3 are clamped. Slots from index 4 up keep their separate limits
            // elsewhere.
            for (int i = 0; i < 4; i++) if (s.Stock[i] > cap) s.Stock[i] = cap;
        }

        private static void Produce(Settlement s, Res res, float amount, float cap)
        {
            // Non-positive amounts are ignored. A store already at or above cap keeps its overflow
            // rather than being reduced.
            if (amount <= 0f) return;
            int i = (int)res;
            if (s.Stock[i] >= cap) return;
            s.Stock[i] = Math.Min(cap, s.Stock[i] + amount);
        }

        private Building StartProject(Settlement s, Faction f)
        {
            // Purge leftover destroyed shells before computing the next pick.
            for (int i = s.Buildings.Count - 1; i >= 0; i--)
                if (s.Buildings[i].State == BuildingState.Destroyed && s.Buildings[i].SpawnedPieces == 0)
                    s.Buildings.RemoveAt(i);

            // When the chosen building can't be afforded or placed, null is returned with no
            // fallback; the next step tries again.
            BuildingKind? kind = ChooseProject(s, f);
            if (kind == null) return null;

            BuildingDef d = Defs.Buildings[kind.Value];
            if (s.Stock[(int)Res.Wood]  < d.Wood)  return null;
            if (s.Stock[(int)Res.Stone] < d.Stone) return null;
            if (s.Stock[(int)Res.Metal] < d.Metal) return null;

            int plot = -1;
            // Only buildings that use a plot need a free site.
            if (d.UsesPlot)
            {
                plot = FindFreePlot(s);
                if (plot < 0) return null;
            }

            // Costs are paid only after every check has passed.
            s.Stock[(int)Res.Wood]  -= d.Wood;
            s.Stock[(int)Res.Stone] -= d.Stone;
            s.Stock[(int)Res.Metal] -= d.Metal;

            // Building ids are counted per settlement.
            Building b = new Building { Id = s.NextBuildingId++, Kind = kind.Value, Plot = plot, State = BuildingState.UnderConstruction };
            s.Buildings.Add(b);
            SimEvent e = new SimEvent(); e.Kind = EventKind.BuildingStarted; e.FactionId = f.Id; e.SettlementId = s.Id; e.BuildingId = b.Id; e.Args = new[] { s.Name, b.Kind.ToString() };
            Raise(e);
            return b;
        }

        private int FindFreePlot(Settlement s)
        {
            // The first plot index no building in the list holds, destroyed shells included, whose
            // world position passes ProbeSite with radius 6.
            int nPlots = Defs.PlotCount(s.Tier);
            for (int p = 0; p < nPlots; p++)
            {
                bool taken = false;
                foreach (var b in s.Buildings) if (b.Plot == p) { taken = true; break; }
                if (taken) continue;

                Vec2 off; float rot; Defs.PlotTransform(p, s.Seed, out off, out rot);
                Biome biome;
                if (World.ProbeSite(s.Pos + off, 6f, out biome)) return p;
            }
            return -1;
        }

        private bool CanAdd(Settlement s, BuildingKind kind)
        {
            BuildingDef d = Defs.Buildings[kind];
            // A negative MaxByTier entry means no limit. Buildings under construction count toward
            // the limit.
            if ((int)s.Tier < (int)d.MinTier) return false;
            int limit = d.MaxByTier[(int)s.Tier];
            if (limit >= 0 && CountBuildings(s, kind, false) >= limit) return false;
            if (kind == BuildingKind.GreatHall)
            {
                Faction f = State.GetFaction(s.FactionId);
                // The great hall is allowed only at the faction's capital.
                return f != null && f.CapitalId == s.Id;
            }
            if (kind == BuildingKind.Market)
            {
                // Markets are capped at 1 + a third of the faction's settlements.
                int has = 0, total = 0;
                foreach (var o in State.Settlements)
                {
                    if (o.Destroyed || o.FactionId != s.FactionId) continue;
                    total++;
                    if (CountBuildings(o, BuildingKind.Market, false) > 0) has++;
                }
                // A faction may hold markets in 1 + total / 3 settlements. Example: 5 settlements
                // allow 2, counting this one.
                return has < 1 + total / 3;
            }
            return true;
        }

        private BuildingKind? ChooseProject(Settlement s, Faction f)
        {
            float housing = Housing(s);
            float pop = s.Population;

            // Housing first.
            if (housing - pop < 1.5f)
            {
                // Housing comes first once free places drop below 1.5.
                BuildingKind? h = BestHousing(s);
                if (h != null) return h;
            }

            // Storage.
            int stores = CountBuildings(s, BuildingKind.Storehouse, false);
            if (CanAdd(s, BuildingKind.Storehouse))
            {
                bool wantsStore = false;
                float cap = StorageCap(s);
                for (int i = 0; i < 4; i++) if (s.Stock[i] >= cap * 0.85f) wantsStore = true;
                // The first storehouse is built once there are at least 2 buildings, or another is
                // wanted when any of slots 0–3 reaches 85% of storage.
                if ((stores == 0 && s.Buildings.Count >= 2) || wantsStore)
                    return BuildingKind.Storehouse;
            }

            // Tier-up infrastructure.
            if ((int)s.Tier < 4)
            {
                Tier next = s.Tier + 1;
                // Each next tier has its own key buildings, wanted once the population is large
                // enough: watchtower for Village; smithy, then market for Town; palisade, then
                // great hall for City.
                if (next == Tier.Village && pop >= 10 && CanAdd(s, BuildingKind.Watchtower) && CountBuildings(s, BuildingKind.Watchtower, false) == 0)
                    return BuildingKind.Watchtower;
                if (next == Tier.Town && pop >= 18)
                {
                    if (CanAdd(s, BuildingKind.Smithy) && CountBuildings(s, BuildingKind.Smithy, false) == 0) return BuildingKind.Smithy;
                    if (CanAdd(s, BuildingKind.Market) && CountBuildings(s, BuildingKind.Market, false) == 0) return BuildingKind.Market;
                }
                if (next == Tier.City && pop >= 30)
                {
                    if (CanAdd(s, BuildingKind.Palisade) && CountBuildings(s, BuildingKind.Palisade, false) == 0) return BuildingKind.Palisade;
                    if (CanAdd(s, BuildingKind.GreatHall) && CountBuildings(s, BuildingKind.GreatHall, false) == 0) return BuildingKind.GreatHall;
                }
            }

            // Resource diversity.
            Res need = NeededResource(s);
            // The neediest resource counts as lacking below 60% of its target.
            bool lacking = s.Stock[(int)need] < DesiredStock(s, need) * 0.6f;
            BuildingKind? resProj = null;
            if (lacking)
            {
                if (need == Res.Food)
                {
                    // In these biomes hunting is preferred over farming for food.
                    bool forestFood = s.Biome == Biome.BlackForest || s.Biome == Biome.Mountain || s.Biome == Biome.Swamp;
                    BuildingKind pri = forestFood ? BuildingKind.HunterLodge : BuildingKind.Farm;
                    BuildingKind alt = forestFood ? BuildingKind.Farm : BuildingKind.HunterLodge;
                    resProj = CanAdd(s, pri) ? pri : (CanAdd(s, alt) ? alt : (BuildingKind?)null);
                }
                else if (need == Res.Wood && CanAdd(s, BuildingKind.Woodcutter)) resProj = BuildingKind.Woodcutter;
                else if (need == Res.Stone && CanAdd(s, BuildingKind.Stonecutter)) resProj = BuildingKind.Stonecutter;
            }
            if (resProj != null) return resProj;

            // One of each utility building.
            BuildingKind[] mix = { BuildingKind.Woodcutter, BuildingKind.Farm, BuildingKind.Stonecutter, BuildingKind.HunterLodge };
            // Then one of each basic producer, in this order.
            foreach (var k in mix)
                if (CanAdd(s, k) && CountBuildings(s, k, false) == 0) return k;

            // Defense if state leans militant or at war.
            if (CanAdd(s, BuildingKind.Watchtower) && (f.Aggression > 0.5f || IsAtWarWithAnyone(f)))
                return BuildingKind.Watchtower;

            // More housing.
            return housing - pop < 4 ? BestHousing(s) : (BuildingKind?)null;
        }

        private BuildingKind? BestHousing(Settlement s)
        {
            // No more housing once it reaches the tier cap plus 2.
            if (Housing(s) >= Defs.PopCapByTier[(int)s.Tier] + 2) return null;
            // Housing climbs: longhouses from tier 2 after two houses, houses from tier 1 after
            // two huts, otherwise huts.
            if ((int)s.Tier >= 2 && CountBuildings(s, BuildingKind.House, false) >= 2 && CanAdd(s, BuildingKind.Longhouse))
                return BuildingKind.Longhouse;
            if ((int)s.Tier >= 1 && CountBuildings(s, BuildingKind.Hut, false) >= 2 && CanAdd(s, BuildingKind.House))
                return BuildingKind.House;
            if (CanAdd(s, BuildingKind.Hut)) return BuildingKind.Hut;
            if (CanAdd(s, BuildingKind.House)) return BuildingKind.House;
            return null;
        }
        #endregion
        #region Seeding

        public void Seed()
        {
            // Runs only once per world.
            if (State.Seeded) return;
            _rng = new Rng(State.RngState);

            // Base angle for human cultures, which TryFoundFaction spaces 120° apart.
            State.SeedAngle = _rng.Range(0f, (float)Math.PI * 2f);

            // Each culture gets 400 site attempts at the start.
            foreach (CultureDef c in Defs.Cultures)
                TryFoundFaction(c, 400);

            State.Seeded = true;
            State.RngState = _rng.State;
        }

        /// <summary>Cultures without a faction get a smaller chance each day to found one.</summary>
        private void LateArrivals()
        {
            // A culture counts as present if any faction, even an eliminated one, carries its id,
            // so only cultures that never founded get another try, with 40 attempts.
            foreach (CultureDef c in Defs.Cultures)
            {
                bool has = false;
                foreach (var f in State.Factions) if (f.CultureId == c.Id) { has = true; break; }
                if (!has) TryFoundFaction(c, 40);
            }
        }

        private bool TryFoundFaction(CultureDef culture, int attempts)
        {
            // Non-human cultures only when race factions are enabled.
            if (culture.Group != "human" && !Balance.EnableRaceFactions) return false;
            // The global settlement limit stops new factions as well as expansion.
            if (CountLiveSettlements() >= Balance.MaxSettlementsTotal) return false;

            int idx = Defs.Cultures.IndexOf(culture);
            // Human cultures aim at SeedAngle plus 120° times their index in the full culture
            // list. NaN lets other cultures start in any direction.
            float preferred = culture.Group == "human" ? State.SeedAngle + idx * ((float)Math.PI * 2f / 3f) : float.NaN;

            Vec2 site; Biome biome;
            if (!FindStartSite(culture, preferred, attempts, out site, out biome)) return false;

            // Traits are the culture's values ±0.1, clamped to [0, 1].
            Faction f = new Faction { Id = State.NextFactionId++, CultureId = culture.Id, Name = culture.NameEn,
                Aggression = Util.Clamp01(culture.Aggression + _rng.Range(-0.1f, 0.1f)),
                Expansionism = Util.Clamp01(culture.Expansionism + _rng.Range(-0.1f, 0.1f)),
                Mercantile = Util.Clamp01(culture.Mercantile + _rng.Range(-0.1f, 0.1f)),
                Honor = Util.Clamp01(culture.Honor + _rng.Range(-0.1f, 0.1f)),
                ColorIndex = idx };
            State.Factions.Add(f);
            { SimEvent fe = new SimEvent(); fe.Kind = EventKind.FactionFounded; fe.FactionId = f.Id; fe.Args = new[] { f.Name }; Raise(fe); }
            // The first settlement becomes the capital.
            var capital = FoundSettlement(f, site, biome);
            f.CapitalId = capital.Id;
            return true;
        }

        /// <summary>Later attempts search wider so a small map with few free sites still fills up.</summary>
        private bool FindStartSite(CultureDef culture, float preferredAngle, int attempts, out Vec2 site, out Biome biome)
        {
            for (int i = 0; i < attempts; i++)
            {
                // With 400 or more attempts, the search widens step by step with the attempt
                // index. With fewer, each attempt picks a random width from the same 0–399 range.
                int stage = attempts >= 400 ? i : _rng.Int(400);
                // Maximum distance grows from 1× to 4.99× the culture's StartMaxDist, capped at
                // 90% of the world radius.
                float relax = 1f + stage / 100f;
                float maxDist = Math.Min(World.WorldRadius * 0.9f, culture.StartMaxDist * relax);
                float d = _rng.Range(culture.StartMinDist, maxDist);
                // Angular spread starts at 0.6 radians and grows 0.02 per stage; with no preferred
                // angle it is a full circle.
                float spread = (float.IsNaN(preferredAngle) ? (float)Math.PI : 0.6f + stage * 0.02f);
                float ang = (float.IsNaN(preferredAngle) ? 0f : preferredAngle) + _rng.Range(-spread, spread);

                site = Vec2.FromAngle(ang, d);
                // Passing factionId 0 applies MinSettlementSpacing only to settlements whose
                // FactionId is 0; the rest use ForeignSpacing.
                if (IsGoodSite(site, culture.HomeBiomes, 0, out biome)) return true;
            }
            site = default(Vec2); biome = Biome.Other;
            return false;
        }

        private bool IsGoodSite(Vec2 site, Biome[] allowed, int factionId, out Biome biome)
        {
            // The site must pass a radius-22 probe, lie in an allowed biome, not be reserved
            // within 40, and be far enough from every live settlement.
            if (!World.ProbeSite(site, 22f, out biome)) return false;
            if (Array.IndexOf(allowed, biome) < 0) return false;
            if (World.IsReserved(site, 40f)) return false;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed) continue;
                float min = s.FactionId == factionId ? Balance.MinSettlementSpacing : Balance.ForeignSpacing;
                if (Vec2.Distance(s.Pos, site) < min) return false;
            }
            return true;
        }

        private Settlement FoundSettlement(Faction f, Vec2 site, Biome biome)
        {
            CultureDef c = Defs.Culture(f.CultureId);
            // New settlements are camps with 4 to 7 residents and one soldier. Fertility and
            // Industry are random in [0.8, 1.25], and Seed is masked to a non-negative int.
            Settlement s = new Settlement
            {
                Id          = State.NextSettlementId++,
                FactionId   = f.Id,
                Name        = MakeSettlementName(c),
                Pos         = site,
                Biome       = biome,
                Tier        = Tier.Camp,
                Population  = 4f + _rng.Int(4),
                Soldiers    = 1f,
                Fertility   = _rng.Range(0.8f, 1.25f),
                Industry    = _rng.Range(0.8f, 1.25f),
                Seed         = (int)(_rng.NextU64() & 0x7FFFFFFF),
                FoundedDay  = State.Day,
                LastExpansionDay = State.Day,
            };
            // Random starting stores, with a fixed 20 coins.
            s.Stock[(int)Res.Wood]  = _rng.Range(45f, 80f);
            s.Stock[(int)Res.Stone] = _rng.Range(8f, 25f);
            s.Stock[(int)Res.Food]  = _rng.Range(35f, 55f);
            s.Stock[(int)Res.Coins] = 20f;
            // The completed campfire is never chosen by BurnRandomBuilding.
            s.Buildings.Add(new Building { Id = s.NextBuildingId++, Kind = BuildingKind.Campfire, State = BuildingState.Complete });
            State.Settlements.Add(s);
            { SimEvent fe = new SimEvent(); fe.Kind = EventKind.SettlementFounded; fe.FactionId = f.Id; fe.SettlementId = s.Id; fe.Args = new[] { f.Name, s.Name }; Raise(fe); }
            return s;
        }

        /// <summary>Debug: found a settlement for a faction at a coordinate. Bypasses site checks.</summary>
        public Settlement DebugFound(int factionId, Vec2 site, Biome biome)
        {
            Faction f = State.GetFaction(factionId);
            if (f == null) return null;
            // The generator is loaded from State and saved back, so debug founding keeps the
            // stream continuous.
            _rng = new Rng(State.RngState);
            var s = FoundSettlement(f, site, biome);
            // Revives an eliminated faction. CapitalId isn't set here; EnsureCapital fixes it on
            // the next day.
            f.Eliminated = false;
            State.RngState = _rng.State;
            return s;
        }

        /// <summary>Debug: destroy a settlement. Returns false if already gone or unknown.</summary>
        public bool DebugDestroy(int settlementId)
        {
            Settlement s = State.GetSettlement(settlementId);
            if (s == null || s.Destroyed) return false;
            // Destroyed by no faction.
            DestroySettlement(s, 0);
            return true;
        }

        private string MakeSettlementName(CultureDef culture)
        {
            // Up to 30 random prefix-suffix pairs are tried against every settlement name,
            // destroyed ones included.
            for (int attempt = 0; attempt < 30; attempt++)
            {
                string n = culture.SettlementPrefixes[_rng.Int(culture.SettlementPrefixes.Length)]
                         + culture.SettlementSuffixes[_rng.Int(culture.SettlementSuffixes.Length)];
                bool taken = false;
                foreach (var s in State.Settlements) if (s.Name == n) { taken = true; break; }
                if (!taken) return n;
            }
            // FoundSettlement sets Id before Name, so this number is one more than the new
            // settlement's id.
            return culture.SettlementPrefixes[0] + culture.SettlementSuffixes[0] + " " + State.NextSettlementId;
        }
        #endregion
        #region Expansion and conquest

        private void TryExpand(Faction f)
        {
            // Both the per-faction and the global settlement limits stop expansion.
            if (CountSettlements(f.Id) >= Balance.MaxSettlementsPerFaction) return;
            if (CountLiveSettlements() >= Balance.MaxSettlementsTotal) return;

            CultureDef c = Defs.Culture(f.CultureId);
            Biome[] allowed = c.ExpandBiomes ?? c.HomeBiomes;
            // The cooldown shrinks with expansionism and Pace. Example: with ExpansionCooldownDays
            // 10, expansionism 0.5 and Pace 1, it is 10 days.
            float cd = Balance.ExpansionCooldownDays / (0.5f + f.Expansionism) / Math.Max(0.1f, Balance.Pace);
            int count = State.Settlements.Count;

            for (int i = 0; i < count; i++)
            {
                Settlement parent = State.Settlements[i];
                if (parent.Destroyed || parent.FactionId != f.Id) continue;
                // A parent must be tier 1+, have at least 12 residents, 55 food and 70 wood, be
                // past its cooldown, and pass a daily chance of 15% + 35% × expansionism.
                if ((int)parent.Tier < 1) continue;
                if (parent.Population < 12) continue;
                if (parent.Stock[(int)Res.Food] < 55f || parent.Stock[(int)Res.Wood] < 70f) continue;
                if (State.Day - parent.LastExpansionDay < cd) continue;
                if (!_rng.Chance(0.15f + 0.35f * f.Expansionism)) continue;

                // Up to 12 random sites at ExpansionMinDist to ExpansionMaxDist from the parent.
                for (int t = 0; t < 12; t++)
                {
                    Vec2 site = parent.Pos + Vec2.FromAngle(_rng.Range(0f, (float)Math.PI * 2f), _rng.Range(Balance.ExpansionMinDist, Balance.ExpansionMaxDist));
                    Biome b;
                    if (!IsGoodSite(site, allowed, f.Id, out b)) continue;

                    // The parent pays 5 residents, 45 food and 60 wood, but the new settlement
                    // starts with FoundSettlement's own random stores.
                    parent.Population -= 5f;
                    parent.Soldiers    = Math.Min(parent.Soldiers, parent.Population);
                    parent.Stock[(int)Res.Food] -= 45f;
                    parent.Stock[(int)Res.Wood] -= 60f;
                    parent.LastExpansionDay = State.Day;
                    FoundSettlement(f, site, b);
                    // A faction founds at most one new settlement a day.
                    return;
                }

                // Couldn't place; back off so we don't retry every day for free.
                parent.LastExpansionDay = State.Day - cd * 0.5f;
            }
        }

        internal void DestroySettlement(Settlement s, int byFactionId)
        {
            // The settlement stays in the list, marked destroyed, so its id and name remain.
            s.Destroyed = true;
            s.Population = 0f;
            s.Soldiers = 0f;
            foreach (var b in s.Buildings)
                if (b.State != BuildingState.Destroyed) b.State = BuildingState.Destroyed;
            // With every building destroyed, the cap falls to BaseStorage.
            ClampStock(s);
            // The event uses "?" when the owning faction can't be found. Elimination of an empty
            // faction happens in Daily or CaptureSettlement, not here.
            var f = State.GetFaction(s.FactionId);
            { SimEvent de = new SimEvent(); de.Kind = EventKind.SettlementDestroyed; de.FactionId = s.FactionId;
                de.OtherFactionId = byFactionId; de.SettlementId = s.Id; de.Args = new[] { s.Name, f != null ? f.Name : "?" }; Raise(de); }
        }

        #endregion
    }
}
