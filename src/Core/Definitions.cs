/*
 * Static game data and tuning live here. BuildingDef rows describe each building kind, CultureDef
 * rows describe each faction template, and Balance holds adjustable numbers for economy,
 * distances, bands and politics. Defs fills its building dictionary and culture list once, in its
 * static constructor. It then answers lookups from them: a culture by id, starting affinity
 * between two cultures by group, biome yield per resource, plot counts and plot placement on
 * concentric rings, and whether a settlement's completed buildings and population unlock a given
 * tier.
 */
using System.Collections.Generic;

namespace LivingFactions.Core
{
    /// <summary>
    /// Static content: building costs and yields, cultures (nation templates).
    /// </summary>
    public class BuildingDef
    {
        public BuildingKind Kind;
        public float Wood, Stone, Metal, Work;
        public int Housing, Storage;
        public Res? Boosts;
        public float Boost;        // production multiplier when staffed
        public float Defense;      // to defender odds
        public Tier MinTier;
        /// <summary>
        /// A -1 entry means no cap, as with the shared unlimited array in the static constructor; a
        /// 0 entry, e.g. Smithy at indexes 0 and 1, allows none.
        /// </summary>
        public int[] MaxByTier;    // per-settlement caps indexed by Tier
        /// <summary>
        /// Defaults to true; among the kinds defined here only Campfire and Palisade set it to
        /// false.
        /// </summary>
        public bool UsesPlot = true;
    }

    /// <summary>
    /// Group is what Defs.Affinity compares, and Id is what Defs.Culture searches for.
    /// </summary>
    public class CultureDef
    {
        public string Id;
        /// <summary>
        /// Affinity compares only this field, so cultures with equal values start as kin.
        /// </summary>
        public string Group;       // worldgen group_id, for race factions
        public string NameEn, NameRu;
        public Biome[] HomeBiomes;
        /// <summary>
        /// Set only for the three human clans, which share one array; the race cultures leave it
        /// null.
        /// </summary>
        public Biome[] ExpandBiomes;
        public float Disposition;  // initial opinion of the player, -100..100
        public float Aggression, Expansionism, Mercantile, Honor;
        public float StartMinDist, StartMaxDist;
        public string[] SettlementPrefixes, SettlementSuffixes;
        public string[] PersonNames;
        /// <summary>
        /// Likewise set only for the human clans; it stays null for the four race cultures.
        /// </summary>
        public string[] FemaleNames;
    }

    public class Balance
    {
        public float Pace = 1.0f;
        public int MaxSettlementsPerFaction = 6;
        public int MaxSettlementsTotal = 40;
        public bool EnableRaceFactions = true;
        public bool EnableWars = true;

        // Economy, per game day.
        public float FoodPerPopPerDay = 1.0f;
        public float WoodPerWorkerDay = 9f;
        public float StonePerWorkerDay = 5.5f;
        public float FoodPerWorkerDay = 4.2f;
        public float MetalPerWorkerDay = 1.2f;
        public float GrowthPerDay = 0.07f;
        public float MinGrowthPerDay = 0.45f;
        public float BaseStorage = 180f;

        // Space and pressure.
        public float MinSettlementSpacing = 240f;
        public float ForeignSpacing = 380f;
        public float ExpansionMinDist = 280f;
        public float ExpansionMaxDist = 750f;
        public float ExpansionCooldownDays = 7f;
        public float RaidRange = 1800f;
        public float RaidCooldownDays = 3f;
        public float BorderFrictionRange = 700f;
        public int ChronicleLimit = 200;

        // Switches for the bands a faction sends out.
        public bool Campaigns = true;
        public bool AllyAid = true;
        public bool Migration = true;
        public bool Outposts = true;
        public bool Expeditions = true;

        // Bands in the field. A band covers SquadSpeed world units a day, so a raid at the edge
        // of RaidRange takes three days one way.
        public float SquadSpeed = 600f;
        public float CampaignRange = 1400f;      // reach for targets, allies and counterattacks
        public float CampaignMinSoldiers = 8f;   // soldiers a home needs to start a campaign
        public float CampDays = 2f;              // days in camp before the assault
        public int CampaignAttempts = 2;         // assaults tried before the campaign gives up
        public float AllyShare = 0.4f;           // share of an ally's soldiers sent to help
        public float AllyStayDays = 4f;
        public float MusterDays = 1f;            // gathering time before a band marches
        public float GatherDays = 3f;            // days an expedition works at its target
        public float ExpeditionRange = 900f;     // farthest expedition target; must exceed 250
        public float ExpeditionCooldownDays = 6f;
        public float MetalPerSoldier = 2f;       // 5 soldiers need 10 metal (SimulationSquads.Arm)

        // Politics.
        public float LeaderlessDays = 5f;        // days a settlement stays leaderless after its chief fell
        public float LeaderlessWork = 0.6f;      // work done while leaderless
        public float CrimeFoundPerDay = 0.1f;    // daily chance that a hidden crime comes out
        public float ReputationDecay = 1f;       // pace at which reputation drifts back, 0..2

        // One raw unit in coin, for expressing prices of goods.
        public static readonly float[] CoinValue = { 1f, 1.5f, 2f, 8f, 1f };
    }

    public static class Defs
    {
        public const int StepsPerDay = 24;

        // Population cap per tier.
        public static readonly float[] PopCapByTier = { 9f, 18f, 30f, 46f, 70f };

        /// <summary>
        /// Keyed by kind and filled only through Add. TierRequirementsMet indexes it directly, so a
        /// settlement building whose kind has no entry makes that lookup throw
        /// KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<BuildingKind, BuildingDef> Buildings = new Dictionary<BuildingKind, BuildingDef>();
        /// <summary>
        /// Order matters: Culture falls back to index 0, which is clan_raven as added in the static
        /// constructor.
        /// </summary>
        public static readonly List<CultureDef> Cultures = new List<CultureDef>();

        // Plots lie on concentric rings; tier N uses rings 0..RingsByTier[N].
        public static readonly float[] RingRadius = { 14f, 27f, 40f, 53f, 69f };
        /// <summary>
        /// Plots per ring, innermost first; PlotCount sums these and PlotTransform walks them to
        /// turn a flat plot index into a ring and slot.
        /// </summary>
        public static readonly int[] RingPlots = { 6, 11, 16, 21, 26 };
        /// <summary>
        /// Ring totals per tier index: index 0 covers ring 0 only, which is 6 plots; index 4 covers
        /// all five rings, 6+11+16+21+26 = 80 plots.
        /// </summary>
        public static readonly int[] RingsByTier = { 1, 2, 3, 4, 5 };
        /// <summary>
        /// Lies between the fourth ring (radius 53) and the fifth (radius 69).
        /// </summary>
        public const float PalisadeRadius = 60.5f;

        // Per-biome yield: {food, wood, stone, metal}.
        private static readonly float[,] BiomeYield =
        {
            { 1.0f, 0.8f, 1.2f, 0.3f }, // Meadows
            { 1.4f, 1.1f, 0.9f, 1.0f }, // BlackForest
            { 1.0f, 0.6f, 0.8f, 1.2f }, // Swamp
            { 0.7f, 1.5f, 0.7f, 1.3f }, // Mountain
            { 0.6f, 0.9f, 1.5f, 0.4f }, // Plains
            { 1.1f, 1.2f, 0.8f, 1.1f }, // Mistlands
            { 0.5f, 1.2f, 0.6f, 1.4f }, // Ashlands
            { 0.6f, 1.3f, 0.6f, 1.2f }, // DeepNorth
            { 0.2f, 0.2f, 1.0f, 0.1f }, // Ocean
            { 0.8f, 0.8f, 0.8f, 0.5f }, // None
        };

        /// <summary>
        /// Runs once, before the first access to Defs, so both tables are full before any lookup.
        /// </summary>
        static Defs()
        {
            // One array instance is shared by House and Longhouse, so a write to either def's
            // MaxByTier would change both.
            var unlimited = new[] { -1, -1, -1, -1, -1 };
            // Campfire costs nothing, takes no plot and is capped at one at every tier.
            Add(new BuildingDef { Kind = BuildingKind.Campfire, Work = 0f, Housing = 4,
                MinTier = Tier.Camp, MaxByTier = new[] { 1, 1, 1, 1, 1 }, UsesPlot = false });
            Add(new BuildingDef { Kind = BuildingKind.Hut, Wood = 20f, Work = 14f, Housing = 3,
                MinTier = Tier.Camp, MaxByTier = new[] { 3, 4, 4, 4, 4 } });
            Add(new BuildingDef { Kind = BuildingKind.House, Wood = 45f, Stone = 10f, Work = 34f, Housing = 5,
                MinTier = Tier.Hamlet, MaxByTier = unlimited });
            Add(new BuildingDef { Kind = BuildingKind.Longhouse, Wood = 110f, Stone = 40f, Work = 90f, Housing = 10,
                MinTier = Tier.Village, MaxByTier = unlimited });
            Add(new BuildingDef { Kind = BuildingKind.Storehouse, Wood = 45f, Stone = 8f, Work = 30f, Storage = 320,
                MinTier = Tier.Camp, MaxByTier = new[] { 1, 1, 2, 3, 4 } });
            Add(new BuildingDef { Kind = BuildingKind.Woodcutter, Wood = 25f, Work = 20f, Boosts = Res.Wood, Boost = 0.35f,
                MinTier = Tier.Camp, MaxByTier = new[] { 1, 1, 2, 3, 3 } });
            Add(new BuildingDef { Kind = BuildingKind.Stonecutter, Wood = 30f, Stone = 10f, Work = 26f, Boosts = Res.Stone, Boost = 0.35f,
                MinTier = Tier.Camp, MaxByTier = new[] { 1, 1, 2, 3, 3 } });
            Add(new BuildingDef { Kind = BuildingKind.Farm, Wood = 30f, Work = 26f, Boosts = Res.Food, Boost = 0.35f,
                MinTier = Tier.Camp, MaxByTier = new[] { 1, 2, 3, 4, 5 } });
            Add(new BuildingDef { Kind = BuildingKind.HunterLodge, Wood = 30f, Work = 20f, Boosts = Res.Food, Boost = 0.25f,
                MinTier = Tier.Camp, MaxByTier = new[] { 1, 1, 1, 2, 2 } });
            // Smithy carries a production boost like the resource buildings, but
            // TierRequirementsMet leaves it out of the booster count.
            Add(new BuildingDef { Kind = BuildingKind.Smithy, Wood = 60f, Stone = 60f, Work = 70f, Boosts = Res.Metal, Boost = 1.0f,
                MinTier = Tier.Village, MaxByTier = new[] { 0, 0, 1, 1, 2 } });
            Add(new BuildingDef { Kind = BuildingKind.Watchtower, Wood = 50f, Stone = 20f, Work = 44f, Defense = 0.3f,
                MinTier = Tier.Hamlet, MaxByTier = new[] { 0, 1, 2, 3, 4 } });
            Add(new BuildingDef { Kind = BuildingKind.Market, Wood = 80f, Stone = 30f, Work = 60f,
                MinTier = Tier.Village, MaxByTier = new[] { 0, 0, 1, 1, 1 } });
            Add(new BuildingDef { Kind = BuildingKind.Palisade, Wood = 260f, Stone = 40f, Work = 180f, Defense = 0.8f,
                MinTier = Tier.Town, MaxByTier = new[] { 0, 0, 0, 1, 1 }, UsesPlot = false });
            Add(new BuildingDef { Kind = BuildingKind.GreatHall, Wood = 220f, Stone = 120f, Metal = 20f, Work = 230f, Housing = 6,
                MinTier = Tier.Town, MaxByTier = new[] { 0, 0, 0, 1, 1 } });

            // ---- cultures ------------------------------------------------
            var given = new[] { "Hrafn", "Ulf", "Bjorn", "Stein", "Eik", "Skog", "Vind", "Frost", "Gull", "Jarn", "Hval", "Thor", "Sig", "Ask", "Dal", "Fjall", "Brim", "Ketil", "Geir", "Orm" };
            var suffix = new[] { "heim", "stad", "vik", "gard", "by", "holt", "nes", "dal", "borg", "fell", "lund", "thorp" };
            // Shared by the three human clans as ExpandBiomes; the race cultures below never set
            // ExpandBiomes or FemaleNames.
            var common = new[] { Biome.Meadows, Biome.BlackForest, Biome.Plains, Biome.Mountain };
            // Both name arrays are single instances shared across the three human clans.
            var him = new[] { "Bjorn", "Ragnar", "Ivar", "Gunnar", "Harald", "Leif", "Torsten", "Hakon", "Ulf", "Eirik", "Knut", "Olaf", "Sigurd", "Arne", "Rolf", "Sten" };
            var her = new[] { "Sigrid", "Astrid", "Freydis", "Ingrid", "Ylva", "Solveig", "Thyra", "Gudrun", "Helga", "Ragnhild", "Liv", "Runa" };

            // Added first, so Culture returns this entry for any unknown id.
            Cultures.Add(new CultureDef { Id = "clan_raven", Group = "human", NameEn = "Raven Clan", NameRu = "Клан Ворона",
                HomeBiomes = new[] { Biome.Meadows, Biome.BlackForest }, ExpandBiomes = common,
                Disposition = 5, Aggression = 0.4f, Expansionism = 0.6f, Mercantile = 0.5f, Honor = 0.7f,
                StartMinDist = 220f, StartMaxDist = 900f, SettlementPrefixes = given, SettlementSuffixes = suffix,
                PersonNames = him, FemaleNames = her });
            Cultures.Add(new CultureDef { Id = "clan_wolf", Group = "human", NameEn = "Wolf Clan", NameRu = "Клан Волка",
                HomeBiomes = new[] { Biome.BlackForest, Biome.Meadows, Biome.Mountain }, ExpandBiomes = common,
                Disposition = -10, Aggression = 0.8f, Expansionism = 0.5f, Mercantile = 0.2f, Honor = 0.6f,
                StartMinDist = 500f, StartMaxDist = 1800f, SettlementPrefixes = given, SettlementSuffixes = suffix,
                PersonNames = him, FemaleNames = her });
            Cultures.Add(new CultureDef { Id = "clan_stag", Group = "human", NameEn = "Stag Clan", NameRu = "Клан Оленя",
                HomeBiomes = new[] { Biome.Meadows, Biome.Plains }, ExpandBiomes = common,
                Disposition = 15, Aggression = 0.15f, Expansionism = 0.5f, Mercantile = 0.9f, Honor = 0.8f,
                StartMinDist = 400f, StartMaxDist = 1500f, SettlementPrefixes = given, SettlementSuffixes = suffix,
                PersonNames = him, FemaleNames = her });

            // Each race culture gets its own Group, which Affinity uses to pick its starting
            // relations.
            Cultures.Add(new CultureDef { Id = "fuling_horde", Group = "fuling", NameEn = "Fuling Horde", NameRu = "Орда фулингов",
                HomeBiomes = new[] { Biome.Plains }, Disposition = -60,
                Aggression = 0.85f, Expansionism = 0.6f, Mercantile = 0.2f, Honor = 0.3f,
                StartMinDist = 1500f, StartMaxDist = 7000f,
                SettlementPrefixes = new[] { "Grak", "Zug", "Mok", "Urg", "Naz", "Bol", "Dru", "Skar", "Ghaz", "Tor" },
                SettlementSuffixes = new[] { "gash", "dum", "rok", "nak", "ghul", "tar", "mog" },
                PersonNames = new[] { "Grok", "Zarg", "Muk", "Urzh", "Nagh", "Bolg", "Druz", "Skrag" } });
            Cultures.Add(new CultureDef { Id = "dvergr_hold", Group = "dvergr", NameEn = "Dvergr Hold", NameRu = "Чертог двергов",
                HomeBiomes = new[] { Biome.Mistlands, Biome.BlackForest, Biome.Mountain }, Disposition = 5,
                Aggression = 0.2f, Expansionism = 0.3f, Mercantile = 0.8f, Honor = 0.9f,
                StartMinDist = 900f, StartMaxDist = 8000f,
                SettlementPrefixes = new[] { "Dur", "Nid", "Brok", "Sind", "Dval", "Mot", "Reg", "Alv", "Thra", "Fund" },
                SettlementSuffixes = new[] { "heim", "hold", "smid", "berg", "grof", "hall" },
                PersonNames = new[] { "Durin", "Brokk", "Sindri", "Dvalin", "Nori", "Regin", "Alviss", "Thrain" } });
            Cultures.Add(new CultureDef { Id = "greydwarf_brood", Group = "greydwarf", NameEn = "Greydwarf Brood", NameRu = "Выводок грейдворфов",
                HomeBiomes = new[] { Biome.BlackForest }, Disposition = -45,
                Aggression = 0.6f, Expansionism = 0.85f, Mercantile = 0.05f, Honor = 0.1f,
                StartMinDist = 500f, StartMaxDist = 3000f,
                SettlementPrefixes = new[] { "Moss", "Root", "Thorn", "Bark", "Gloom", "Fern", "Mire", "Knot" },
                SettlementSuffixes = new[] { "hollow", "nest", "thicket", "den", "grove", "burrow" },
                PersonNames = new[] { "Hrrk", "Gnarl", "Mossk", "Thrum", "Krrn", "Brak" } });
            Cultures.Add(new CultureDef { Id = "draugr_court", Group = "draugr", NameEn = "Draugr Court", NameRu = "Двор драугров",
                HomeBiomes = new[] { Biome.Swamp }, Disposition = -70,
                Aggression = 0.75f, Expansionism = 0.3f, Mercantile = 0.05f, Honor = 0.4f,
                StartMinDist = 1200f, StartMaxDist = 6000f,
                SettlementPrefixes = new[] { "Hel", "Nar", "Dauth", "Grav", "Myrk", "Sot", "Rot", "Bein" },
                SettlementSuffixes = new[] { "haug", "grav", "myr", "tun", "hjem", "vard" },
                PersonNames = new[] { "Hrolf the Drowned", "Old Styr", "Agnar Bog-King", "Thorkel Rot", "Yrsa Pale" } });
        }

        /// <summary>
        /// Uses indexer assignment, so a second def for the same Kind replaces the first instead of
        /// throwing.
        /// </summary>
        private static void Add(BuildingDef def) { Buildings[def.Kind] = def; }

        /// <summary>
        /// Linear scan by exact, case-sensitive Id; an unmatched or null id returns the first
        /// culture rather than null.
        /// </summary>
        public static CultureDef Culture(string id)
        {
            for (int i = 0; i < Cultures.Count; i++)
                if (Cultures[i].Id == id) return Cultures[i];
            return Cultures[0];
        }

        /// <summary>Starting relations between two factions (races are hostile to everyone else).</summary>
        public static float Affinity(CultureDef a, CultureDef b)
        {
            // Within one group, two human cultures start at 10 and two cultures of the same race
            // group start at 30.
            if (a.Group == b.Group) return a.Group == "human" ? 10f : 30f;
            // Sorts the pair by ordinal order so each pair needs only one key; e.g. human and
            // dvergr give x = "dvergr" and y = "human", so the key is "dvergr/human" and the
            // result is 15.
            string x = string.CompareOrdinal(a.Group, b.Group) < 0 ? a.Group : b.Group;
            string y = x == a.Group ? b.Group : a.Group;

            // The cases cover all ten pairs of the five groups in Cultures, so the default of -20
            // only applies to a group outside them.
            switch (x + "/" + y)
            {
                case "dvergr/human": return 15f; case "fuling/human": return -35f;
                case "greydwarf/human": return -40f; case "draugr/human": return -60f;
                case "dvergr/fuling": return -30f; case "dvergr/greydwarf": return -40f;
                case "fuling/greydwarf": return -10f; case "draugr/dvergr": return -50f;
                case "draugr/fuling": return -45f; case "draugr/greydwarf": return -30f;
                default: return -20f;
            }
        }

        public static float Yield(Biome biome, Res res)
        {
            // Columns are food, wood, stone and metal, and any resource whose value is above 3
            // gets a flat 1 without touching the table. The biome's enum value picks the row, so
            // rows must follow Biome's order; e.g. the Mountain row gives wood 1.5.
            int r = (int)res;
            if (r > 3) return 1f;
            return BiomeYield[(int)biome, r];
        }

        public static int PlotCount(Tier tier)
        {
            // Sums the plots of the rings open at this tier; e.g. tier index 2 opens three rings,
            // giving 6+11+16 = 33 plots.
            int rings = RingsByTier[(int)tier];
            int n = 0;
            for (int r = 0; r < rings; r++) n += RingPlots[r];
            return n;
        }

        /// <summary>Where a settlement's plot lies from its centre, and which way it faces.</summary>
        public static void PlotTransform(Settlement s, int plot, out Vec2 offset, out float yawDeg)
        {
            // Passes the settlement's Seed, so the same settlement always gets the same layout
            // phase.
            PlotTransform(plot, s.Seed, out offset, out yawDeg);
        }

        /// <summary>
        /// Position and facing of a plot, relative to the settlement centre.
        /// Per-settlement phase (seed) so buildings do not line up like a parking lot.
        /// </summary>
        public static void PlotTransform(int plot, int seed, out Vec2 offset, out float yawDeg)
        {
            // Walks the rings from the inside, subtracting each ring's plot count. For example,
            // plot 20 leaves 14 after ring 0 and 3 after ring 1, so it is slot 3 of ring 2 at
            // radius 40. The loop stops at the last ring, so indices past 79 stay on ring 4 and
            // their angles wrap onto its earlier slots.
            int ring = 0;
            int i = plot;
            while (ring < RingPlots.Length - 1 && i >= RingPlots[ring]) { i -= RingPlots[ring]; ring++; }

            // Masking with 1023 keeps the value in 0..1023 even for a negative or overflowed seed
            // product, then scales it to a fraction of a full turn; ring*977 shifts each ring's
            // start differently. With seed 0, ring 0 has phase 0 and ring 1 has 977/1024 of a
            // turn.
            float phase = ((seed * 31 + ring * 977) & 1023) / 1024f * 6.2831855f;
            // Slots on a ring are spaced evenly, e.g. 60 degrees apart on the six-plot inner ring.
            float angle = phase + i * 6.2831855f / RingPlots[ring];
            offset = Vec2.FromAngle(angle, RingRadius[ring]);
            // The direction -offset points from the plot back to the centre, and Atan2(x, z) gives
            // its heading in degrees from +Z toward +X, so each building faces the settlement
            // middle.
            yawDeg = (float)(System.Math.Atan2(-offset.X, -offset.Z) * 180f / System.Math.PI);
        }

        /// <summary>Gating requirements for the next tier.</summary>
        public static bool TierRequirementsMet(Settlement s, Tier next)
        {
            // Only Complete buildings count, and the Campfire never counts toward built. Boosters
            // counts every kind with a Boosts resource except Smithy, which here means Woodcutter,
            // Stonecutter, Farm and HunterLodge.
            int built = 0, boosters = 0;
            bool storage = false, tower = false, market = false, smithy = false, palisade = false, hall = false;
            foreach (Building b in s.Buildings)
            {
                if (b.State != BuildingState.Complete) continue;
                if (b.Kind == BuildingKind.Campfire) continue;
                built++;
                if (b.Kind == BuildingKind.Storehouse) storage = true;
                if (b.Kind == BuildingKind.Watchtower) tower = true;
                if (b.Kind == BuildingKind.Market) market = true;
                if (b.Kind == BuildingKind.Smithy) smithy = true;
                if (b.Kind == BuildingKind.Palisade) palisade = true;
                if (b.Kind == BuildingKind.GreatHall) hall = true;
                if (Buildings[b.Kind].Boosts != null && b.Kind != BuildingKind.Smithy) boosters++;
            }
            // Each case checks only its own list, not earlier tiers' demands. For example, Village
            // needs population 15 and six completed buildings, two of them boosters, plus a
            // storehouse and a watchtower. Any other value of next, including Camp, returns false.
            switch (next)
            {
                case Tier.Hamlet: return s.Population >= 8 && built >= 3 && storage;
                case Tier.Village: return s.Population >= 15 && built >= 6 && boosters >= 2 && storage && tower;
                case Tier.Town: return s.Population >= 26 && built >= 11 && market && smithy;
                case Tier.City: return s.Population >= 42 && built >= 17 && palisade && hall;
                default: return false;
            }
        }
    }
}
