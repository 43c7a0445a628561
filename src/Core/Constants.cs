/*
 * Shared enumerations for the faction simulation: resources, settlement tiers, building kinds and
 * their lifecycle, biomes, diplomacy bands and treaties, squad and campaign phases, and the kinds
 * of world event. None of them holds logic, and each value's underlying integer follows
 * declaration order from zero.
 */
namespace LivingFactions.Core
{
    /// <summary>The five resources. Stored:
    /// food/wood/stone/metal. Coins are a derived claim -- counted from the
    /// coin crates physically stored in the faction's buildings, never a
    /// stored number (raids can only take coin that actually exists there).</summary>
    public enum Res { Wood, Stone, Food, Metal, Coins }

    /// <summary>Settlement tiers.</summary>
    public enum Tier { Camp, Hamlet, Village, Town, City }

    /// <summary>Building kinds.</summary>
    public enum BuildingKind
    {
        /// <summary>
        /// Campfire is 0 and GreatHall is 13; inserting a kind in the middle shifts the value of
        /// every later kind.
        /// </summary>
        Campfire, Hut, House, Longhouse, Storehouse, Woodcutter, Stonecutter,
        Farm, HunterLodge, Smithy, Watchtower, Palisade, Market, GreatHall
    }

    public enum BuildingState { Planned, UnderConstruction, Complete, Destroyed }

    public enum Biome { Meadows, BlackForest, Swamp, Mountain, Plains,
                        Mistlands, Ashlands, DeepNorth, Ocean, Other }

    /// <summary>Coarse disposition bands.</summary>
    public enum Standing { War, Hostile, Wary, Neutral, Friendly, Allied }

    /// <summary>The treaty currently in force between two factions.</summary>
    public enum Treaty { Peace, War, Alliance }

    public enum SquadKind { Expedition, Raid, Scouts, Reinforcement }
    /// <summary>
    /// States are listed in travel order, from Gathering at the start to Done.
    /// </summary>
    public enum SquadState { Gathering, Outbound, AtTarget, Returning, Done }
    public enum CampaignStage { Scouting, Camp, Assault, Holding, Over }

    /// <summary>
    /// New event kinds added at the end leave the integer values of existing kinds unchanged.
    /// </summary>
    public enum EventKind
    {
        FactionFounded, SettlementFounded, BuildingStarted, BuildingCompleted,
        TierUp, Starvation, GoodHarvest, Sickness, BeastAttack, Newcomers,
        WarDeclared, PeaceMade, AllianceFormed, AllianceBroken,
        RaidWon, RaidRepelled, BuildingDestroyed, SettlementCaptured,
        SettlementDestroyed, TradeCaravan, Incident,
        PlayerWar, PlayerPeace, PlayerAlliance, PlayerAllianceBroken,
        PlayerGift, PlayerKilledMember,
        ChiefFell, NewChief, PlayerCrimeFound, ExpeditionOut, ExpeditionBack,
        SquadLost, RaidMarch, CampaignBegun, CampaignScouted, CampaignCamp,
        CampaignAssault, CampaignWon, CampaignOver, BuildingWrecked,
        CampaignCounter, AllyAid, Migration, OutpostFounded
    }
}
