/*
 * Plain data classes for the world: settlements with their stock, buildings and danger timestamps,
 * factions with their relations to other factions and to players, recorded events, and the world
 * state that owns the faction and settlement lists and their id counters. The world state looks up
 * factions and settlements by id with a linear scan, so cost grows with list size.
 */
using System;
using System.Collections.Generic;

namespace LivingFactions.Core
{
    // Plain data the simulation works on; nothing here knows the engine exists.

    public class Settlement
    {
        public int Id;
        public int FactionId;
        public string Name;
        public Vec2 Pos;
        public Biome Biome;
        public Tier Tier;
        public float Population;
        public float Soldiers;
        public int Seed;
        public double FoundedDay;
        public float HungerDays;
        public bool Destroyed;

        /// <summary>
        /// Five slots indexed by casting a Res value to int; Forecast reads the Food, Wood, Stone
        /// and Coins slots this way.
        /// </summary>
        public float[] Stock = new float[5];
        public List<Building> Buildings = new List<Building>();
        public List<string> NpcRefs = new List<string>();
        public int NextBuildingId = 1;
        public double LastRaidDay = -100.0;
        /// <summary>
        /// Starting at -100 keeps a settlement that was never attacked from counting as recently
        /// raided. On day 0, Forecast's check 0 - (-100) = 100 is not under 3.
        /// </summary>
        public double LastAttackedDay = -100.0;

        public float Fertility = 1f;
        public float Industry = 1f;
        public double LastExpansionDay = -100.0;
    }

    public class Relation
    {
        public float Value;
        public float Baseline;
        public Treaty Treaty;
        public double SinceDay;
        public float Weariness;
    }

    public class PlayerRelation
    {
        public float Reputation;
        public bool AtWar;
        public bool Allied;
        public float GiftFatigue;
        public double LastHostileDay = -100.0;
        public string Name = "";
    }

    public class Faction
    {
        public int Id;
        public string Name;
        public string CultureId;
        public float Aggression;
        public float Expansionism;
        public float Mercantile;
        public float Honor;
        public int CapitalId;
        public int ColorIndex;

        public bool Eliminated;
        public Dictionary<int, Relation> Relations = new Dictionary<int, Relation>();
        /// <summary>
        /// Keyed by a long player id, the same type as SimEvent.PlayerId.
        /// </summary>
        public Dictionary<long, PlayerRelation> Players = new Dictionary<long, PlayerRelation>();
    }

    public class SimEvent
    {
        public EventKind Kind;
        public double Day;
        public int FactionId;
        public int OtherFactionId;
        public int SettlementId;
        public int OtherSettlementId;
        public int BuildingId;
        public long PlayerId;
        public string[] Args;
    }

    public class WorldState
    {
        public int Version = 1;
        public bool Seeded;
        public long Steps;
        public double Day;

        // Fast-forward not yet taken, in world days.
        public double ClockOffset;
        public double SavedAtTime;

        public ulong RngState = 0x9E3779B97F4A7C15UL;
        public float SeedAngle;

        public int NextFactionId = 1;
        public int NextSettlementId = 1;

        public List<Faction> Factions = new List<Faction>();
        public List<Settlement> Settlements = new List<Settlement>();

        public Dictionary<long, List<int>> Discovered = new Dictionary<long, List<int>>();

        public List<SimEvent> Chronicle = new List<SimEvent>();

        public Faction GetFaction(int id)
        {
            // Returns the first faction with a matching Id, or null if none matches. Forecast
            // checks for a null owner before using the result.
            for (int i = 0; i < Factions.Count; i++) if (Factions[i].Id == id) return Factions[i];
            return null;
        }

        public Settlement GetSettlement(int id)
        {
            // Returns the first match or null for an unknown id; destroyed settlements stay in the
            // list and can still be found.
            for (int i = 0; i < Settlements.Count; i++) if (Settlements[i].Id == id) return Settlements[i];
            return null;
        }
    }
}
