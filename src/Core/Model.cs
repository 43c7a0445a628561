/*
 * Plain serializable state for the whole simulation, with WorldState as the root that holds the
 * factions, settlements, squads, campaigns and event chronicle in lists, plus the clock, id
 * counters and random generator state. Objects refer to each other by integer id rather than by
 * reference, and GetFaction and GetSettlement turn an id back into the object. Id counters start
 * at 1, so 0 is free to mean "none", as the CampaignId, ParentId and TargetSettlementId fields use
 * it.
 */
using System;
using System.Collections.Generic;

namespace LivingFactions.Core
{
    public class Building
    {
        public int Id;
        public BuildingKind Kind;
        public BuildingState State;
        public float Work;
        public int SpawnedPieces;

        // Where the building sits in the settlement's yard, and the terrain revision
        // that choice was made against.
        public int Plot = -1;
        public int TerrainRev;

        // Ground height under the site, sampled once when the building started and then
        // kept. A foundation grids up in the air and underbuilds down to that height, so
        // it has to be the same every time the map asks; and not re-sampled a day later,
        // after something has been built next to it, in case it is measured on top of
        // what was put there.
        public float GroundY = float.NaN;

        // Bumped whenever the position on the ground changes, so anything that had already
        // been placed there knows to be put elsewhere.
        public int LayoutRev;

        // The palisade's gate layout, as Blueprints.Wall writes it.
        public string Wall = "";

        // Ramp work around the pad: 0 not yet looked at, 2 done or not needed.
        public int Graded;

        // The day of the last forced relevel of the pad.
        public double RelevelDay;
    }

    public class Settlement
    {
        public int Id;
        public int FactionId;
        public string Name;
        public Vec2 Pos;
        public Biome Biome;
        public Tier Tier;

        // Economy.
        public float[] Stock = new float[5];
        public float Population;
        public float Soldiers;
        public float Fertility = 1f;
        public float Industry = 1f;

        // Buildings.
        public List<Building> Buildings = new List<Building>();
        public int NextBuildingId = 1;

        public int Seed;
        public double FoundedDay;

        // The campaign this outpost exists to advance. 0 = not part of one.
        public int CampaignId;

        public int Layout;

        // The settlement that founded this one. 0 = founded whole.
        public int ParentId;
        public Res OutpostGoal;

        public bool RoadPost = false;

        public float HungerDays;

        public bool Destroyed;

        public List<string> NpcRefs = new List<string>();

        // Pacing ledgers (game days).
        public double LastRaidDay = -100;
        public double LastExpansionDay = -100;
        public double LastExpeditionDay = -100;
        /// <summary>
        /// Starts at -1, a day that has already passed at day zero.
        /// </summary>
        public double LeaderlessUntil = -1;
        public double LastAttackedDay = -100;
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
        public string Name = "";
        public float Reputation;
        public bool AtWar;
        public bool Allied;
        public double LastHostileDay = -100;
        public double LastDamagedDay = -100;
        public double LastStoleDay = -100;
        public float GiftFatigue;

        // Grievance: builds when the player does something a faction objects to.
        public float Grievance;

        // Suspicion: tied to a particular settlement of the faction.
        public float Suspicion;
        public int SuspicionSettlementId;

        // Recent reasons behind reputation changes.
        public List<RepChange> Ledger = new List<RepChange>();
    }

    public class RepChange
    {
        public string Why = "";
        public double Day;
        public float Delta;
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
        public double LastOutpostDay = -100;
        public bool Eliminated;
        public Dictionary<int, Relation> Relations = new Dictionary<int, Relation>();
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
        public const int CurrentVersion = 1;

        /// <summary>
        /// New worlds are stamped with CurrentVersion, but deserializing a save overwrites this
        /// with the version it was written with, so the two can differ.
        /// </summary>
        public int Version = CurrentVersion;
        public int Epoch;
        public bool Seeded;
        /// <summary>
        /// A fixed nonzero starting value, which is persisted with the rest of the world because it
        /// is a saved field.
        /// </summary>
        public ulong RngState = 11400714819323198485ul;
        public long Steps;

        public Dictionary<long, List<int>> Discovered = new Dictionary<long, List<int>>();

        /// <summary>
        /// Starts at 1 so that no freshly issued id is 0, leaving 0 free to stand for no link.
        /// </summary>
        public int NextFactionId = 1;
        public int NextSettlementId = 1;
        public List<Faction> Factions = new List<Faction>();
        public List<Settlement> Settlements = new List<Settlement>();
        public List<SimEvent> Chronicle = new List<SimEvent>();

        // The clock.
        public double Day;

        public double ClockOffset;
        public double SavedAtTime;

        public float SeedAngle;

        // Military.
        public List<Squad> Squads = new List<Squad>();
        public int NextSquadId = 1;

        // Campaigns.
        public List<Campaign> Campaigns = new List<Campaign>();
        public int NextCampaignId = 1;

        public Faction GetFaction(int id)
        {
            // Linear scan that returns the first faction with a matching Id, or null if none
            // matches; eliminated factions are still found.
            for (int i = 0; i < Factions.Count; i++) if (Factions[i].Id == id) return Factions[i];
            return null;
        }

        public Settlement GetSettlement(int id)
        {
            // Same linear scan, but destroyed settlements stay in the list and are returned too,
            // so a result may have Destroyed set.
            for (int i = 0; i < Settlements.Count; i++) if (Settlements[i].Id == id) return Settlements[i];
            return null;
        }
    }
}
