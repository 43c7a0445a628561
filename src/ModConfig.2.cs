/*
 * Declares the mod's user settings as BepInEx config entries in the Simulation, World, Features,
 * Map, General and Dev sections, and binds them all in one pass. Bind must run before anything
 * reads a field, because every field stays null until then. ToBalance copies the five Simulation
 * values into a fresh Balance object. Every other entry is read through its field, as the settings
 * menu does when it flips or cycles values in place.
 */
using BepInEx.Configuration;
using LivingFactions.Core;

namespace LivingFactions;

internal static class ModConfig
{
    /// <summary>
    /// Each field is the live entry. A value assigned through its Value property is seen at once by
    /// every reader that holds the same entry.
    /// </summary>
    public static ConfigEntry<float> Pace;
    public static ConfigEntry<bool> RaceFactions;
    public static ConfigEntry<bool> Wars;
    public static ConfigEntry<int> MaxSettlementsPerFaction;
    public static ConfigEntry<int> MaxSettlementsTotal;
    public static ConfigEntry<int> MaxVisibleNpcs;
    public static ConfigEntry<int> PiecesPerFrame;
    public static ConfigEntry<int> WorkersPerTree;
    /// <summary>
    /// A probability between 0 and 1, so the default 0.57 means 57 of 100 checks succeed.
    /// </summary>
    public static ConfigEntry<float> NightAttackChance;
    public static ConfigEntry<bool> Roads;
    public static ConfigEntry<bool> VisibleWork;
    public static ConfigEntry<bool> NightSleep;
    public static ConfigEntry<bool> NightWatchOn;
    public static ConfigEntry<bool> ChestsOn;
    public static ConfigEntry<bool> StagedRaids;
    public static ConfigEntry<bool> TradeOn;
    public static ConfigEntry<bool> HudWidget;
    public static ConfigEntry<bool> Relics;
    public static ConfigEntry<bool> Archers;
    public static ConfigEntry<bool> Caravans;
    public static ConfigEntry<bool> Mercenaries;
    public static ConfigEntry<bool> TowerGuards;
    public static ConfigEntry<bool> Errands;
    public static ConfigEntry<bool> RoadLamps;
    /// <summary>
    /// Measured in the same units the menu labels as metres. The range 0 to 5000 bounds what the
    /// menu and the file may hold.
    /// </summary>
    public static ConfigEntry<float> RoadReach;
    public static ConfigEntry<bool> MapZones;
    public static ConfigEntry<bool> MapShowAll;
    public static ConfigEntry<bool> TreeFelling;
    /// <summary>
    /// A free string. The menu only cycles through the eight codes it lists, but a hand-edited file
    /// may hold anything.
    /// </summary>
    public static ConfigEntry<string> Language;
    public static ConfigEntry<bool> ShowChronicleMessages;
    public static ConfigEntry<bool> DevTools;

    /// <summary>
    /// cfg.Bind returns the value already saved under a section and key, and writes the default
    /// only when the key is absent. The defaults here therefore shape only a fresh file. Entries
    /// given an AcceptableValueRange are clamped into that range by BepInEx.
    /// </summary>
    public static void Bind(ConfigFile cfg)
    {
        // Range 0.1 to 10. A saved 0.05 is raised to 0.1, and 12 is lowered to 10.
        Pace = cfg.Bind("Simulation", "Pace", 1f, new ConfigDescription(
            "How fast factions develop. 1 = a camp becomes a village in roughly 15-20 in-game days.",
            new AcceptableValueRange<float>(0.1f, 10f)));
        RaceFactions = cfg.Bind("Simulation", "RaceFactions", true,
            "Fulings, Dvergr, Greydwarfs and Draugr also form factions with their own settlements.");
        Wars = cfg.Bind("Simulation", "Wars", true,
            "Factions can go to war, raid and capture each other's settlements.");
        MaxSettlementsPerFaction = cfg.Bind("Simulation", "MaxSettlementsPerFaction", 6,
            new ConfigDescription("Upper limit of settlements one faction may hold by expansion.", new AcceptableValueRange<int>(1, 20)));
        MaxSettlementsTotal = cfg.Bind("Simulation", "MaxSettlementsTotal", 40,
            new ConfigDescription("Upper limit of settlements in the whole world.", new AcceptableValueRange<int>(1, 200)));
        MaxVisibleNpcs = cfg.Bind("World", "MaxVisibleNpcs", 10,
            new ConfigDescription("How many inhabitants of one settlement are present as actual characters.", new AcceptableValueRange<int>(1, 30)));
        PiecesPerFrame = cfg.Bind("World", "PiecesPerFrame", 12,
            new ConfigDescription("Building pieces placed per frame while a settlement is brought up to date.", new AcceptableValueRange<int>(1, 100)));
        // The range is only 1 to 2, so a saved 5 is held at 2.
        WorkersPerTree = cfg.Bind("World", "WorkersPerTree", 2,
            new ConfigDescription("How many woodcutters may work on the same tree.", new AcceptableValueRange<int>(1, 2)));
        NightAttackChance = cfg.Bind("World", "NightAttackChance", 0.57f,
            new ConfigDescription(
                "Chance that the night watch attacks a neutral or wary stranger who ignores its warning and stays close to the settlement after dark. By day it is 0.",
                new AcceptableValueRange<float>(0f, 1f)));
        Roads = cfg.Bind("Features", "Roads", true,
            "Settlements lay footpaths to their buildings (paved in towns) and trails to nearby friendly settlements.");
        VisibleWork = cfg.Bind("Features", "VisibleWork", true,
            "Villagers walk to work spots, swing tools and haul goods to the storehouse.");
        NightSleep = cfg.Bind("Features", "NightSleep", true,
            "Villagers go indoors at night.");
        NightWatchOn = cfg.Bind("Features", "NightWatch", true,
            "Guards challenge strangers after dark and may attack (see World/NightAttackChance).");
        ChestsOn = cfg.Bind("Features", "Chests", true,
            "Storehouse chests hold part of the settlement's stock as real items; homes hold personal loot.");
        StagedRaids = cfg.Bind("Features", "StagedRaids", true,
            "Raiders physically arrive when a settlement you are visiting is raided.");
        TradeOn = cfg.Bind("Features", "Trade", true, "Settlements trade with players.");
        HudWidget = cfg.Bind("Features", "HudWidget", true, "A small on-screen chronicle of what the factions are doing.");
        Relics = cfg.Bind("Features", "Relics", true,
            "Factions sell culture-specific relics and unidentified goods.");
        Archers = cfg.Bind("Features", "Archers", true,
            "Some guards and raiders are archers who keep their distance.");
        Caravans = cfg.Bind("Features", "Caravans", true,
            "Traders with an escort leave settlements along their roads and arrive by them while you are near.");
        Mercenaries = cfg.Bind("Features", "Mercenaries", true,
            "Friendly settlements hire out two fighters who follow you for a while.");
        TowerGuards = cfg.Bind("Features", "TowerGuards", true,
            "One guard keeps watch from the deck of the watchtower.");
        Errands = cfg.Bind("Features", "Errands", true,
            "Between shifts villagers visit other buildings or walk out along the road and back.");
        RoadLamps = cfg.Bind("Features", "RoadLamps", true,
            "Lamp posts stand along the roads between settlements, one every 30 m.");
        TreeFelling = cfg.Bind("Features", "TreeFelling", true,
            "Woodcutters fell trees at least 10 m from the buildings and plant a sapling in each stump's place.");
        MapZones = cfg.Bind("Map", "FactionZones", true,
            "The land of each settlement is drawn on the map in its faction's colour, with a legend of the factions on the large map.");
        MapShowAll = cfg.Bind("Map", "ShowAllSettlements", false,
            "Every settlement is on the map from the start, not only those you have found.");
        // Bound into the World section although it is written after the Map entries. The section
        // and key decide where it lives in the file, not the order of these calls.
        RoadReach = cfg.Bind("World", "RoadReach", 1500f,
            new ConfigDescription("Settlements closer than this to a neighbour they are not at war with lay a road to it.",
                new AcceptableValueRange<float>(0f, 5000f)));
        // The default "auto" is passed to Texts.Resolve together with the game's own language when
        // the menu applies a change.
        Language = cfg.Bind("General", "Language", "auto",
            "Mod text language: auto (follow the game when the mod speaks its language, otherwise English) or one of en, ru, pl, de, fr, es, pt.");
        ShowChronicleMessages = cfg.Bind("General", "ShowChronicleMessages", true,
            "Show notable faction events (wars, new settlements, raids) as on-screen messages.");
        // Off by default, so the developer bridge stays inactive unless enabled in the file.
        DevTools = cfg.Bind("Dev", "DevTools", false,
            "Enable the developer command file bridge and autostart (for testing the mod).");
    }

    /// <summary>
    /// Builds a new Balance on each call from the values at that moment. A later change to these
    /// entries reaches a Balance only through another call. Pace, RaceFactions, Wars and the two
    /// settlement limits are the only values copied.
    /// </summary>
    public static Balance ToBalance()
    {
        return new Balance
        {
            Pace = Pace.Value,
            EnableRaceFactions = RaceFactions.Value,
            EnableWars = Wars.Value,
            MaxSettlementsPerFaction = MaxSettlementsPerFaction.Value,
            MaxSettlementsTotal = MaxSettlementsTotal.Value,
        };
    }
}
