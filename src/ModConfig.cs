/*
 * Declares the player settings as BepInEx config entries and binds each one to a section, key,
 * default and description. Entries with an accepted range have out-of-range values clamped by
 * BepInEx. Bind must run before any entry is read, because every field stays null until then.
 * Other code reads an entry's Value when it needs it, while ToBalance copies six simulation values
 * into a new Balance for the core.
 */
using BepInEx.Configuration;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Player-facing configuration. <see cref="ToBalance"/> hands the simulation values to the core.
    /// </summary>
    internal static class ModConfig
    {
        /// <summary>
        /// Entry handles set by Bind. Reading Value gives the current setting, so a change to the
        /// file or menu shows at the next read.
        /// </summary>
        public static ConfigEntry<float> Pace;
        public static ConfigEntry<bool> RaceFactions;
        public static ConfigEntry<bool> Wars;
        public static ConfigEntry<int> MaxSettlementsPerFaction;
        public static ConfigEntry<int> MaxSettlementsTotal;
        public static ConfigEntry<int> MaxVisibleNpcs;
        public static ConfigEntry<bool> GearByBiome;
        public static ConfigEntry<int> GearAgeDays;
        public static ConfigEntry<int> PiecesPerFrame;
        public static ConfigEntry<int> WorkersPerTree;
        public static ConfigEntry<float> NightAttackChance;
        public static ConfigEntry<float> ReputationDecay;
        public static ConfigEntry<int> HiredLimit;
        public static ConfigEntry<float> HireMinutes;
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
        public static ConfigEntry<float> RoadReach;
        /// <summary>
        /// Shares its name with the MapZones type used elsewhere; inside this class the name refers
        /// to this field.
        /// </summary>
        public static ConfigEntry<bool> MapZones;
        public static ConfigEntry<bool> MapShowAll;
        public static ConfigEntry<bool> MapNpcs;
        public static ConfigEntry<bool> TreeFelling;
        public static ConfigEntry<bool> LootSweep;
        public static ConfigEntry<int> LootSweepMinutes;
        public static ConfigEntry<string> Language;
        public static ConfigEntry<bool> ShowChronicleMessages;
        /// <summary>
        /// A key together with its modifier keys, stored as one entry.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> ChronicleKey;
        public static ConfigEntry<float> ChronicleX;
        public static ConfigEntry<float> ChronicleY;
        public static ConfigEntry<bool> ChronicleCollapsed;
        public static ConfigEntry<bool> DevTools;
        public static ConfigEntry<int> AngerHitsAllied;
        public static ConfigEntry<int> AngerHitsFriendly;
        public static ConfigEntry<int> AngerHitsNeutral;
        public static ConfigEntry<int> AngerHitsWary;
        public static ConfigEntry<float> ReputationPerHit;
        public static ConfigEntry<float> GrudgeMinutes;
        public static ConfigEntry<float> PursuitRange;
        public static ConfigEntry<float> HelpRange;
        public static ConfigEntry<float> WitnessRange;
        public static ConfigEntry<bool> FriendsDefend;

        /// <summary>
        /// Registers every entry with the given file. An existing value is read from it, otherwise
        /// the default is written. Section and key together identify an entry, so renaming either
        /// one creates a new entry with its default value. The section string, not the order of the
        /// calls here, decides where an entry appears in the file.
        /// </summary>
        public static void Bind(ConfigFile cfg)
        {
            // Accepted range 0.1 to 10, so a file value of 25 is clamped to 10. This value reaches
            // the core through ToBalance.
            Pace = cfg.Bind("Simulation", "Pace", 1f, new ConfigDescription(
                "How fast factions develop. 1 = a camp becomes a village in roughly 15-20 in-game days.",
                new AcceptableValueRange<float>(0.1f, 10f)));
            // Copied into Balance as EnableRaceFactions.
            RaceFactions = cfg.Bind("Simulation", "RaceFactions", true,
                "Fulings, Dvergr, Greydwarfs and Draugr also form factions with their own settlements.");
            // Copied into Balance as EnableWars.
            Wars = cfg.Bind("Simulation", "Wars", true,
                "Factions can go to war, raid and capture each other's settlements.");
            // Both settlement caps are copied into Balance; the per-faction cap accepts 1 to 20
            // and the world cap 1 to 200, each clamped on its own.
            MaxSettlementsPerFaction = cfg.Bind("Simulation", "MaxSettlementsPerFaction", 6,
                new ConfigDescription("Upper limit of settlements one faction may hold by expansion.",
                    new AcceptableValueRange<int>(1, 20)));
            MaxSettlementsTotal = cfg.Bind("Simulation", "MaxSettlementsTotal", 40,
                new ConfigDescription("Upper limit of settlements in the whole world.",
                    new AcceptableValueRange<int>(1, 200)));
            // From here the World entries are read through Value where they are used, not copied
            // into Balance.
            MaxVisibleNpcs = cfg.Bind("World", "MaxVisibleNpcs", 10,
                new ConfigDescription("How many inhabitants of one settlement are present as actual characters.",
                    new AcceptableValueRange<int>(1, 30)));
            // Accepts 1 to 100 per frame; the default is 12.
            PiecesPerFrame = cfg.Bind("World", "PiecesPerFrame", 12,
                new ConfigDescription("Building pieces placed per frame while a settlement is brought up to date.",
                    new AcceptableValueRange<int>(1, 100)));
            // Range 1 to 2, so at most two woodcutters per tree whatever the file says.
            WorkersPerTree = cfg.Bind("World", "WorkersPerTree", 2,
                new ConfigDescription("How many woodcutters may work on the same tree.",
                    new AcceptableValueRange<int>(1, 2)));
            // A probability from 0 to 1; the default is 0.57.
            NightAttackChance = cfg.Bind("World", "NightAttackChance", 0.57f,
                new ConfigDescription("Chance that the night watch attacks a neutral or wary stranger who ignores its warning and stays close to the settlement after dark. By day it is 0.",
                    new AcceptableValueRange<float>(0f, 1f)));
            // A multiplier from 0 to 2. It is the only World entry copied into Balance, so the
            // simulation core sees it through that object rather than through this entry.
            ReputationDecay = cfg.Bind("World", "ReputationDecay", 1f,
                new ConfigDescription("How fast standing with a faction drifts back toward its usual temper, the good and the bad alike: 1 as made, 0.5 half as fast, 0 never. Alliances and friendships last longer the lower it is. In a game for several the host's setting counts.",
                    new AcceptableValueRange<float>(0f, 2f)));
            // Feature switches use the Bind overload that takes a plain description, so they carry
            // no range.
            Roads = cfg.Bind("Features", "Roads", true,
                "Settlements lay footpaths to their buildings (paved in towns) and trails to nearby friendly settlements.");
            VisibleWork = cfg.Bind("Features", "VisibleWork", true,
                "Villagers walk to work spots, swing tools and haul goods to the storehouse.");
            NightSleep = cfg.Bind("Features", "NightSleep", true, "Villagers go indoors at night.");
            NightWatchOn = cfg.Bind("Features", "NightWatch", true,
                "Guards challenge strangers after dark and may attack (see World/NightAttackChance).");
            ChestsOn = cfg.Bind("Features", "Chests", true,
                "Storehouse chests hold part of the settlement's stock as real items; homes hold personal loot.");
            StagedRaids = cfg.Bind("Features", "StagedRaids", true,
                "Raiders physically arrive when a settlement you are visiting is raided.");
            TradeOn = cfg.Bind("Features", "Trade", true, "Settlements trade with players.");
            HudWidget = cfg.Bind("Features", "HudWidget", true,
                "A small on-screen chronicle of what the factions are doing.");
            Relics = cfg.Bind("Features", "Relics", true,
                "Factions sell culture-specific relics and unidentified goods.");
            Archers = cfg.Bind("Features", "Archers", true,
                "Some guards and raiders are archers who keep their distance.");
            // Bound to the World section, although it sits among the feature switches here.
            GearByBiome = cfg.Bind("World", "GearByBiome", true,
                "Fighters of a settlement are armed at least for the dangers of its biome (bronze in the Black Forest, iron in the Swamp, silver in the Mountains, black metal on the Plains, carapace in the Mistlands), not only by the settlement's size.");
            // Range 0 to 2000 days; by its description, 0 stops the world's age from counting.
            GearAgeDays = cfg.Bind("World", "GearAgeDays", 200,
                new ConfigDescription("Every this many days of the world the fighters' gear is a level better, two levels at most. 0: the world's age does not count.",
                    new AcceptableValueRange<int>(0, 2000)));
            Caravans = cfg.Bind("Features", "Caravans", true,
                "Traders with an escort leave settlements along their roads and arrive by them while you are near.");
            Mercenaries = cfg.Bind("Features", "Mercenaries", true,
                "Friendly settlements hire out two fighters who follow you for a while.");
            // Range 2 to 12. By its description, the default of 6 means 6 for an ally, two thirds
            // of it (4) for a friend and 2 for anyone else.
            HiredLimit = cfg.Bind("World", "HiredLimit", 6,
                new ConfigDescription("Most hired fighters at your back at once when the faction you hire from is allied with you; friends let you have two thirds of it, anyone else two.",
                    new AcceptableValueRange<int>(2, 12)));
            // Range 5 to 60 minutes; the default is 15.
            HireMinutes = cfg.Bind("World", "HireMinutes", 15f,
                new ConfigDescription("Minutes hired fighters stay with a friend of their faction; an ally keeps them half as long again and more, anyone else two thirds of it.",
                    new AcceptableValueRange<float>(5f, 60f)));
            TowerGuards = cfg.Bind("Features", "TowerGuards", true,
                "One guard keeps watch from the deck of the watchtower.");
            Errands = cfg.Bind("Features", "Errands", true,
                "Between shifts villagers visit other buildings or walk out along the road and back.");
            RoadLamps = cfg.Bind("Features", "RoadLamps", true,
                "Lamp posts stand along the roads between settlements, one every 30 m.");
            TreeFelling = cfg.Bind("Features", "TreeFelling", true,
                "Woodcutters fell trees at least 10 m from the buildings and plant a sapling in each stump's place.");
            LootSweep = cfg.Bind("Features", "LootSweep", true,
                "Items left lying on the ground inside settlements, camps and outposts are cleared away now and then (not those dropped in the last minute, near a player or in a player's own base).");
            // How often the sweep runs, 1 to 120 minutes; it matters only while LootSweep is on.
            LootSweepMinutes = cfg.Bind("Features", "LootSweepMinutes", 10,
                new ConfigDescription("How often loose items are cleared from settlement ground, in minutes.",
                    new AcceptableValueRange<int>(1, 120)));
            // The Map section holds the three map switches.
            MapZones = cfg.Bind("Map", "FactionZones", true,
                "The land of each settlement is drawn on the map in its faction's colour, with a legend of the factions on the large map.");
            MapShowAll = cfg.Bind("Map", "ShowAllSettlements", false,
                "Every settlement is on the map from the start, not only those you have found.");
            // Read by MinimapNpcs.Update on each call. Switching it off removes the existing dots
            // at the next call.
            MapNpcs = cfg.Bind("Map", "VillagersOnMinimap", true,
                "The people of the factions near you are small dots on the minimap, in their faction's colour (red when hostile to you).");
            // Range 0 to 5000, default 1500; by its description, 0 leaves no neighbour close
            // enough for a road.
            RoadReach = cfg.Bind("World", "RoadReach", 1500f,
                new ConfigDescription("Settlements closer than this to a neighbour they are not at war with lay a road to it.",
                    new AcceptableValueRange<float>(0f, 5000f)));
            // A free string with no accepted-value list; the codes are named only in the
            // description, and the default is "auto".
            Language = cfg.Bind("General", "Language", "auto",
                "Mod text language: auto (follow the game when the mod speaks its language, otherwise English) or one of en, ru, pl, de, fr, es, pt.");
            ShowChronicleMessages = cfg.Bind("General", "ShowChronicleMessages", true,
                "Show notable faction events (wars, new settlements, raids) as on-screen messages.");
            // The default is H as the main key with LeftAlt as the modifier.
            ChronicleKey = cfg.Bind("General", "ChronicleKey",
                new KeyboardShortcut(KeyCode.H, KeyCode.LeftAlt),
                "Key that hides the chronicle under the minimap, or shows it again (the same as Features/HudWidget and the switch in the mod menu).");
            // The range runs from -1 to 1, and the default -1 selects the minimap position. A
            // value such as 0.5 places the chronicle at mid-width.
            ChronicleX = cfg.Bind("General", "ChronicleX", -1f,
                new ConfigDescription("Chronicle position as a fraction of screen width; -1 uses the minimap position.",
                    new AcceptableValueRange<float>(-1f, 1f)));
            // Same rule as ChronicleX, for the height.
            ChronicleY = cfg.Bind("General", "ChronicleY", -1f,
                new ConfigDescription("Chronicle position as a fraction of screen height; -1 uses the minimap position.",
                    new AcceptableValueRange<float>(-1f, 1f)));
            ChronicleCollapsed = cfg.Bind("General", "ChronicleCollapsed", false,
                "Show just the chronicle heading and day. Change it in the chronicle editor in the mod menu.");
            // Four hit thresholds, one per standing, each 1 to 50. The defaults fall from 5 to 1
            // as standing worsens from allied to wary.
            AngerHitsAllied = cfg.Bind("Conflict", "HitsToAngerAllied", 5,
                new ConfigDescription("Blows an allied faction's people take from you before they fight back. A stray blow is forgiven.",
                    new AcceptableValueRange<int>(1, 50)));
            AngerHitsFriendly = cfg.Bind("Conflict", "HitsToAngerFriendly", 3,
                new ConfigDescription("The same for a friendly faction.",
                    new AcceptableValueRange<int>(1, 50)));
            AngerHitsNeutral = cfg.Bind("Conflict", "HitsToAngerNeutral", 2,
                new ConfigDescription("The same for a neutral faction.",
                    new AcceptableValueRange<int>(1, 50)));
            AngerHitsWary = cfg.Bind("Conflict", "HitsToAngerWary", 1,
                new ConfigDescription("The same for a faction that is wary of you. Hostile factions and those at war fight you anyway.",
                    new AcceptableValueRange<int>(1, 50)));
            // Range 0 to 20; at 0 a blow costs no standing.
            ReputationPerHit = cfg.Bind("Conflict", "ReputationPerHit", 1.5f,
                new ConfigDescription("Standing lost with a faction for each blow on one of its people.",
                    new AcceptableValueRange<float>(0f, 20f)));
            // Range 0.5 to 60 minutes. By its description, the default 5 becomes 10 after a
            // killing and 20 after a chief's.
            GrudgeMinutes = cfg.Bind("Conflict", "GrudgeMinutes", 5f,
                new ConfigDescription("How long people stay angry after the last blow (twice as long after a killing, four times after their chief's).",
                    new AcceptableValueRange<float>(0.5f, 60f)));
            // Distances in metres by their descriptions: pursuit 10 to 300, default 60.
            PursuitRange = cfg.Bind("Conflict", "PursuitRange", 60f,
                new ConfigDescription("How far from the place of the fight angry people follow you before going back to their work.",
                    new AcceptableValueRange<float>(10f, 300f)));
            // Range 5 to 200; the default is 35.
            HelpRange = cfg.Bind("Conflict", "HelpRange", 35f,
                new ConfigDescription("How close people of an allied faction must be to join a fight.",
                    new AcceptableValueRange<float>(5f, 200f)));
            // Range 5 to 200; the default is 35, the same as HelpRange.
            WitnessRange = cfg.Bind("Conflict", "WitnessRange", 35f,
                new ConfigDescription("A killing seen by someone of the faction within this distance is known at once; unseen, it may come out days later.",
                    new AcceptableValueRange<float>(5f, 200f)));
            FriendsDefend = cfg.Bind("Conflict", "FriendsDefend", true,
                "Fighters of friendly factions, not only allied ones, stand with you when something attacks you near them.");
            // Off by default.
            DevTools = cfg.Bind("Dev", "DevTools", false,
                "Enable the developer command file bridge and autostart (for testing the mod).");
        }

        /// <summary>
        /// Builds a new Balance from the current values on every call, so a later change to these
        /// six settings reaches the core only through another call.
        /// </summary>
        public static Balance ToBalance() => new Balance
        {
            Pace = Pace.Value,
            EnableRaceFactions = RaceFactions.Value,
            EnableWars = Wars.Value,
            MaxSettlementsPerFaction = MaxSettlementsPerFaction.Value,
            MaxSettlementsTotal = MaxSettlementsTotal.Value,
            ReputationDecay = ReputationDecay.Value,
        };
    }
}
