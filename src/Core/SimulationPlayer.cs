/*
 * Keeps each faction's view of each player and turns it into diplomacy, gifts and prices. A
 * PlayerRelation is created on first use at the culture's disposition. AddReputation clamps every
 * change, logs it in the ledger through Note, and breaks alliances or declares war at the
 * thresholds. DailyPlayerRelations drifts reputation back, fades grievance, gift fatigue and
 * suspicion, and shifts standing when the player sides with or against a faction's allies and
 * enemies. GetStanding maps reputation to the bands that WillTrade and the price multipliers use.
 */
using System.Collections.Generic;

namespace LivingFactions.Core
{
    /// <summary>
    /// A player's standing with each faction: a reputation that drifts back toward the culture's disposition,
    /// a ledger of why it changed, diplomacy (war, peace, alliance), gifts, and trade prices by standing.
    /// </summary>
    public partial class Simulation
    {
        /// <summary>
        /// The standing bands: -50 and below is hostile, -15 and below wary, under 30 neutral, 30
        /// and up friendly. 70 is needed to propose an alliance.
        /// </summary>
        public const float HostileBelow = -50f;
        public const float WaryBelow = -15f;
        public const float FriendlyFrom = 30f;
        public const float AllianceFrom = 70f;
        public const int LedgerSize = 12;

        /// <summary>
        /// An optional extra multiplier on what a given player pays; the price uses 1 when this is
        /// unset.
        /// </summary>
        public System.Func<long, float> PlayerBuyMult;

        // ------------------------------------------------------------------ the player's standing

        public PlayerRelation PlayerRel(Faction f, long playerId)
        {
            // Asking creates the record, so even read-only callers such as GetStanding add the
            // player to the faction.
            if (!f.Players.TryGetValue(playerId, out var rel))
            {
                rel = new PlayerRelation { Reputation = Defs.Culture(f.CultureId).Disposition };
                f.Players[playerId] = rel;
            }
            return rel;
        }

        public Standing GetStanding(Faction f, long playerId)
        {
            var rel = PlayerRel(f, playerId);
            // War and alliance override reputation. An ally stays Allied at low reputation until
            // AddReputation breaks the alliance below 40.
            if (rel.AtWar) return Standing.War;
            if (rel.Allied) return Standing.Allied;
            if (rel.Reputation <= HostileBelow) return Standing.Hostile;
            if (rel.Reputation <= WaryBelow) return Standing.Wary;
            if (rel.Reputation < FriendlyFrom) return Standing.Neutral;
            return Standing.Friendly;
        }

        public bool IsHostileToPlayer(int factionId, long playerId)
        {
            var f = State.GetFaction(factionId);
            if (f == null) return false;
            var st = GetStanding(f, playerId);
            return st == Standing.War || st == Standing.Hostile;
        }

        /// <summary>Change a player's reputation. Low enough, an alliance breaks; lower still, the faction
        /// goes to war with them.</summary>
        public void AddReputation(Faction f, long playerId, float delta, string why = "other")
        {
            var rel = PlayerRel(f, playerId);
            float before = rel.Reputation;
            // Kept within -100..100. The ledger records the change actually applied after
            // clamping.
            rel.Reputation = Util.Clamp(rel.Reputation + delta, -100f, 100f);
            Note(rel, why, rel.Reputation - before);
            // Allies turn away below 40, and at -75 the faction declares war on the player by
            // itself.
            if (rel.Allied && rel.Reputation < 40f)
            {
                rel.Allied = false;
                Raise(new SimEvent { Kind = EventKind.PlayerAllianceBroken, FactionId = f.Id, PlayerId = playerId, Args = new[] { f.Name, rel.Name } });
            }
            if (!rel.AtWar && rel.Reputation <= -75f)
            {
                rel.AtWar = true;
                rel.Allied = false;
                rel.LastHostileDay = State.Day;
                Raise(new SimEvent { Kind = EventKind.PlayerWar, FactionId = f.Id, PlayerId = playerId, Args = new[] { f.Name, rel.Name, "faction" } });
            }
        }

        /// <summary>Write a change into the player's ledger. Repeats of the same cause in the same direction
        /// fold into the last line (the same day, or any day for drift and taking sides); the ledger keeps
        /// the last few lines.</summary>
        public void Note(PlayerRelation rel, string why, float delta)
        {
            // Ignores changes under 0.005, and NaN.
            if (rel == null || System.Math.Abs(delta) < 0.005f || float.IsNaN(delta)) return;
            if (rel.Ledger == null) rel.Ledger = new List<RepChange>();
            if (string.IsNullOrEmpty(why)) why = "other";
            var last = rel.Ledger.Count > 0 ? rel.Ledger[rel.Ledger.Count - 1] : null;
            bool rolling = why == "drift" || why == "side";
            // Merges into the last line when the cause and sign match and it is the same day;
            // drift and side-taking merge across days. Two +0.5 trades on one day become a single
            // +1.0 line.
            if (last != null && last.Why == why
                && (rolling || System.Math.Floor(last.Day) == System.Math.Floor(State.Day))
                && System.Math.Sign(last.Delta) == System.Math.Sign(delta))
            {
                last.Delta += delta;
                last.Day = State.Day;
                return;
            }
            // Only the last LedgerSize lines are kept, with the oldest dropped first.
            rel.Ledger.Add(new RepChange { Day = State.Day, Why = why, Delta = delta });
            while (rel.Ledger.Count > LedgerSize) rel.Ledger.RemoveAt(0);
        }

        void DailyPlayerRelations()
        {
            // Reputation drifts back toward the culture's disposition; grievances slow the climb back up.
            foreach (var f in State.Factions)
            {
                if (f.Eliminated) continue;
                float disposition = Defs.Culture(f.CultureId).Disposition;
                foreach (var kv in f.Players)
                {
                    var rel = kv.Value;
                    // Gift fatigue fades 15 percent a day, even at war, and suspicion is rolled
                    // before the war check.
                    rel.GiftFatigue *= 0.85f;
                    DailySuspicion(f, rel, kv.Key);
                    if (rel.AtWar) continue;
                    // Above disposition, reputation falls 0.15 a day. Below it, reputation climbs
                    // 0.3 a day, slowed by grievance: 15 grievance halves the climb to 0.15. Both
                    // scale with ReputationDecay, floored at zero.
                    float rate = (rel.Reputation > disposition ? 0.15f : 0.3f / (1f + rel.Grievance / 15f)) * System.Math.Max(0f, Balance.ReputationDecay);
                    float before = rel.Reputation;
                    rel.Reputation = Util.MoveToward(rel.Reputation, disposition, rate);
                    Note(rel, "drift", rel.Reputation - before);
                    // Grievance fades 8 percent a day and is dropped below 0.5.
                    rel.Grievance *= 0.92f;
                    if (rel.Grievance < 0.5f) rel.Grievance = 0f;
                }
            }
            // Taking sides: a friend of my enemy, an enemy of my enemy, an enemy of my ally.
            foreach (var f in State.Factions)
            {
                if (f.Eliminated) continue;
                // For each pair, a player's ties with other shift f's view each day. Allied with
                // f's enemy costs 0.4, at war with f's enemy gains 0.2, and at war with f's ally
                // costs 0.3.
                foreach (var other in State.Factions)
                {
                    if (other.Eliminated || other.Id == f.Id) continue;
                    var treaty = TreatyBetween(f.Id, other.Id);
                    foreach (var kv in other.Players)
                    {
                        var rel = kv.Value;
                        // AddReputation creates a record in f for players f had never met.
                        if (treaty == Treaty.War && rel.Allied) AddReputation(f, kv.Key, -0.4f, "side");
                        if (treaty == Treaty.War && rel.AtWar) AddReputation(f, kv.Key, 0.2f, "side");
                        if (treaty == Treaty.Alliance && rel.AtWar) AddReputation(f, kv.Key, -0.3f, "side");
                    }
                }
            }
        }

        // ------------------------------------------------------------------ diplomacy

        public DiploResult PlayerDeclareWar(Faction f, long playerId)
        {
            // Reputation drops to -75 at most, so peace always has a price.
            var rel = PlayerRel(f, playerId);
            if (rel.AtWar) return DiploResult.No("already_war");
            rel.AtWar = true;
            rel.Allied = false;
            float before = rel.Reputation;
            rel.Reputation = System.Math.Min(rel.Reputation, -75f);
            Note(rel, "war", rel.Reputation - before);
            rel.LastHostileDay = State.Day;
            Raise(new SimEvent { Kind = EventKind.PlayerWar, FactionId = f.Id, PlayerId = playerId, Args = new[] { f.Name, rel.Name, "player" } });
            return DiploResult.Yes("war_declared");
        }

        /// <summary>What peace costs in coins, rounded to fives: more the worse the reputation and the more
        /// aggressive the faction.</summary>
        public int PeaceCost(Faction f, long playerId)
        {
            // The cost is 40, plus 1.5 per point below zero, plus 60 × aggression, rounded to a
            // multiple of 5. Reputation -80 with aggression 0.5 costs 40 + 120 + 30 = 190.
            var rel = PlayerRel(f, playerId);
            return (int)System.Math.Round((double)((40f + System.Math.Max(0f, -rel.Reputation) * 1.5f + f.Aggression * 60f) / 5f)) * 5;
        }

        public DiploResult PlayerProposePeace(Faction f, long playerId, int coinsPaid)
        {
            var rel = PlayerRel(f, playerId);
            if (!rel.AtWar) return DiploResult.No("not_at_war");
            // Peace needs a full day since the last hostile act and at least PeaceCost. The coins
            // go to the capital's store uncapped, and reputation rises to at least -30.
            if (State.Day - rel.LastHostileDay < 1) return DiploResult.No("blood_too_fresh");
            if (coinsPaid < PeaceCost(f, playerId)) return DiploResult.No("not_enough_coins");
            rel.AtWar = false;
            float before = rel.Reputation;
            rel.Reputation = System.Math.Max(rel.Reputation, -30f);
            Note(rel, "peace", rel.Reputation - before);
            var capital = State.GetSettlement(f.CapitalId);
            if (capital != null) capital.Stock[(int)Res.Coins] += coinsPaid;
            Raise(new SimEvent { Kind = EventKind.PlayerPeace, FactionId = f.Id, PlayerId = playerId, Args = new[] { f.Name, rel.Name } });
            return DiploResult.Yes("peace_made");
        }

        public DiploResult PlayerProposeAlliance(Faction f, long playerId)
        {
            var rel = PlayerRel(f, playerId);
            if (rel.AtWar) return DiploResult.No("at_war");
            if (rel.Allied) return DiploResult.No("already_allied");
            // Needs AllianceFrom. A player at war or already allied is refused earlier.
            if (rel.Reputation < AllianceFrom) return DiploResult.No("not_trusted");
            rel.Allied = true;
            Raise(new SimEvent { Kind = EventKind.PlayerAlliance, FactionId = f.Id, PlayerId = playerId, Args = new[] { f.Name, rel.Name } });
            return DiploResult.Yes("alliance_made");
        }

        public DiploResult PlayerBreakAlliance(Faction f, long playerId)
        {
            var rel = PlayerRel(f, playerId);
            if (!rel.Allied) return DiploResult.No("not_allied");
            rel.Allied = false;
            float before = rel.Reputation;
            // Breaking an alliance caps reputation at 20 and then lowers it by 15 × Honor, so
            // honourable factions resent it more.
            rel.Reputation = System.Math.Min(rel.Reputation, 20f) - 15f * f.Honor;
            Note(rel, "broke", rel.Reputation - before);
            Raise(new SimEvent { Kind = EventKind.PlayerAllianceBroken, FactionId = f.Id, PlayerId = playerId, Args = new[] { f.Name, rel.Name } });
            return DiploResult.Yes("alliance_broken");
        }

        // ------------------------------------------------------------------ gifts

        /// <summary>The reputation a gift would earn: by its coin value, doubled for what the settlement needs
        /// most, less with gift fatigue, at most 15, and a quarter of that at war.</summary>
        public float GiftGain(Settlement s, long playerId, Res res, float amount)
        {
            // A gift earns 12 percent of its coin value, doubled for the settlement's scarcest
            // resource and divided by 1 + fatigue/40. It is capped at 15, and a quarter of that at
            // war. Example: 50 coins' worth of a needed good gains 12 with no fatigue, and 6 with
            // 40 fatigue.
            if (s == null || (int)res < 0 || (int)res >= Balance.CoinValue.Length || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return 0f;
            var f = State.GetFaction(s.FactionId);
            if (f == null) return 0f;
            var rel = PlayerRel(f, playerId);
            float value = amount * Balance.CoinValue[(int)res];
            float needed = res != Res.Coins && NeededResource(s) == res ? 2f : 1f;
            float gain = System.Math.Min(15f, value * 0.12f * needed / (1f + rel.GiftFatigue / 40f));
            return rel.AtWar ? gain * 0.25f : gain;
        }

        /// <summary>A player gives goods to a settlement. A recent thief's gift is taken without thanks.</summary>
        public float PlayerGift(Settlement s, long playerId, Res res, float amount)
        {
            if (s == null || (int)res < 0 || (int)res >= Balance.CoinValue.Length || amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return 0f;
            float value = amount * Balance.CoinValue[(int)res];
            if (float.IsInfinity(value)) return 0f;
            var f = State.GetFaction(s.FactionId);
            // A recent thief's goods are kept but earn nothing.
            if (f != null && RecentlyStole(f, playerId))
            {
                s.Stock[(int)res] += amount;
                ClampStock(s);
                return 0f;
            }
            if (f == null) return 0f;
            var rel = PlayerRel(f, playerId);
            // The gain is priced before this gift adds its own fatigue, so only earlier gifts make
            // this one count less.
            float gain = GiftGain(s, playerId, res, amount);
            float fatigue = rel.GiftFatigue + value * 0.12f;
            if (float.IsInfinity(fatigue) || float.IsNaN(fatigue)) return 0f;
            rel.GiftFatigue = fatigue;
            float cap = res == Res.Coins ? StorageCap(s) * 4f : StorageCap(s);
            // Goods over storage (four times storage for coins) are lost, but they still earn
            // their reputation; a stock already over it is not lowered.
            Produce(s, res, amount, cap);
            AddReputation(f, playerId, gain, "gift");
            // Gifts worth under one point pass without an event.
            if (gain >= 1f)
                Raise(new SimEvent { Kind = EventKind.PlayerGift, FactionId = f.Id, SettlementId = s.Id, PlayerId = playerId,
                    Args = new[] { rel.Name, s.Name, res.ToString(), ((int)amount).ToString() } });
            return gain;
        }

        // ------------------------------------------------------------------ trade

        float StandingBuyMult(Standing st)
        {
            // Wary, hostile and at-war players all pay 1.6.
            switch (st)
            {
                case Standing.Allied: return 0.95f;
                case Standing.Friendly: return 1.1f;
                case Standing.Neutral: return 1.3f;
                default: return 1.6f;
            }
        }

        float StandingSellMult(Standing st)
        {
            // Wary, hostile and at-war players are all paid 0.45.
            switch (st)
            {
                case Standing.Allied: return 0.9f;
                case Standing.Friendly: return 0.75f;
                case Standing.Neutral: return 0.6f;
                default: return 0.45f;
            }
        }

        public bool WillTrade(Faction f, long playerId)
        {
            // Trade stops at hostile or war.
            var st = GetStanding(f, playerId);
            return st != Standing.War && st != Standing.Hostile;
        }

        /// <summary>What a player pays per unit: coin value, by scarcity and standing.</summary>
        public float BuyPrice(Settlement s, Res res, long playerId)
        {
            var f = State.GetFaction(s.FactionId);
            // Scarcity is want / (stock + 1), kept within 0.6..2.5. Want 150 with 49 in store
            // reads 3 and is capped at 2.5.
            float scarcity = Util.Clamp(DesiredStock(s, res) / (s.Stock[(int)res] + 1f), 0.6f, 2.5f);
            float playerMult = PlayerBuyMult != null ? PlayerBuyMult(playerId) : 1f;
            return Balance.CoinValue[(int)res] * scarcity * StandingBuyMult(GetStanding(f, playerId)) * playerMult;
        }

        public float SellPrice(Settlement s, Res res, long playerId)
        {
            var f = State.GetFaction(s.FactionId);
            // The scarcity range for selling is narrower than for buying: 0.4..2.
            float scarcity = Util.Clamp(DesiredStock(s, res) / (s.Stock[(int)res] + 1f), 0.4f, 2f);
            return Balance.CoinValue[(int)res] * scarcity * StandingSellMult(GetStanding(f, playerId));
        }

        /// <summary>A player buys from a settlement, which keeps a reserve for itself. Returns the coins
        /// paid, or -1.</summary>
        public int PlayerBuy(Settlement s, Res res, int amount, long playerId, int playerCoins)
        {
            if (s == null || (int)res < 0 || (int)res >= Balance.CoinValue.Length || amount <= 0 || playerCoins < 0) return -1;
            var f = State.GetFaction(s.FactionId);
            if (f == null || !WillTrade(f, playerId)) return -1;
            // The settlement keeps 3 food per person, or 10 of anything else. With 20 people and
            // 100 food, at most 40 food can be bought.
            float reserve = res == Res.Food ? s.Population * 3f : 10f;
            if (s.Stock[(int)res] - amount < reserve) return -1;
            // The price rounds up to whole coins, at least 1. The caller takes the coins from the
            // player.
            double raw = System.Math.Ceiling((double)BuyPrice(s, res, playerId) * amount);
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0 || raw > int.MaxValue) return -1;
            int coins = System.Math.Max(1, (int)raw);
            if (coins > playerCoins) return -1;
            s.Stock[(int)res] -= amount;
            s.Stock[(int)Res.Coins] += coins;
            // Each purchase adds 1 percent of the coins paid as reputation, at most 1.
            AddReputation(f, playerId, System.Math.Min(1f, coins * 0.01f), "trade");
            return coins;
        }

        /// <summary>A player sells to a settlement, with guards against Infinity/NaN/overflow. Returns the
        /// coins received, or -1.</summary>
        public int PlayerSell(Settlement s, Res res, int amount, long playerId)
        {
            if (s == null || (int)res < 0 || (int)res >= Balance.CoinValue.Length || amount <= 0) return -1;
            var f = State.GetFaction(s.FactionId);
            // Recent thieves cannot sell.
            if (f != null && RecentlyStole(f, playerId)) return -1;
            var fac = State.GetFaction(s.FactionId);
            if (fac == null || !WillTrade(fac, playerId)) return -1;
            double raw = System.Math.Floor((double)SellPrice(s, res, playerId) * amount);
            if (double.IsNaN(raw) || double.IsInfinity(raw) || raw <= 0 || raw > int.MaxValue) return -1;
            int coins = (int)raw;
            // The settlement must have the coins. Goods beyond storage are lost but still paid
            // for.
            if (coins <= 0 || coins > s.Stock[(int)Res.Coins]) return -1;
            s.Stock[(int)res] = System.Math.Min(StorageCap(s), s.Stock[(int)res] + amount);
            s.Stock[(int)Res.Coins] -= coins;
            AddReputation(fac, playerId, System.Math.Min(1f, coins * 0.01f), "trade");
            return coins;
        }

        /// <summary>An outpost is run from its parent settlement.</summary>
        public static bool IsOutpost(Settlement s) => s.ParentId != 0;
    }
}
