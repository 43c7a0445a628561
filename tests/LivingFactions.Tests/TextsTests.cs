/*
 * Tests of the Texts accessors: choosing the language, lookups with their English fallback,
 * chronicle lines built from events in a small world, and names in Russian and Polish. Texts.Lang
 * is global, so each test sets it and Dispose puts English back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using LivingFactions.Core;
using Xunit;

namespace LivingFactions.Tests
{
    /// <summary>
    /// Checks the static Texts accessors against fixed expected strings. Resolve turns a configured
    /// code or the game's language name into a table index. Get and Vary look up keys, with
    /// formatting and an English fallback. Describe, Name and FactionName render events and names
    /// built in the small world that World() returns. A private table is reached by reflection so
    /// its item keys can be checked against the lookup that Has performs.
    /// </summary>
    public class TextsTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test and disposes it afterwards, so Lang goes back
        /// to 0 after every test, whether it passed or failed.
        /// </summary>
        public void Dispose() => Texts.Lang = 0;

        [Fact]
        public void ResolveFollowsTheGameOrTheConfiguredCode()
        {
            // With "auto" the game's language name decides: Polish gives 2 and Portuguese_European
            // gives 6, while Swedish and a null name both give 0.
            Assert.Equal(2, Texts.Resolve("auto", "Polish"));
            Assert.Equal(6, Texts.Resolve("auto", "Portuguese_European"));
            Assert.Equal(0, Texts.Resolve("auto", "Swedish"));
            Assert.Equal(0, Texts.Resolve("auto", null));
            // An explicit code wins over the game's language: "ru" gives 1 even though the game
            // reports Polish.
            Assert.Equal(1, Texts.Resolve("ru", "Polish"));
        }

        [Fact]
        public void GetFallsBackToEnglishAndFormats()
        {
            Texts.Lang = 2;
            Assert.Equal("pl", Texts.Code);
            Assert.Equal("Dzień 5", Texts.Get("ui_day", 5));
            Assert.Equal("English", Texts.Get("lang_en"));
            Texts.Lang = 3;
            // Lang 3 with no ui_day of its own still yields the English "Day 5". An unknown key
            // comes back as the key itself.
            Assert.Equal("Day 5", Texts.Get("ui_day", 5));
            Assert.Equal("no_such_key", Texts.Get("no_such_key"));
            Texts.Lang = 1;
            // Arguments fill the line in order: the count 5, the item name, then the price of 40.
            Assert.Equal("Купить: дерево ×5 за 40 монет", Texts.Get("ui_buy", 5, "дерево", 40));
        }

        [Fact]
        public void EveryPolishItemNameHasAnEnglishOne()
        {
            // Table_pl is private, so it is fetched by reflection, and the cast assumes it returns
            // Dictionary<string, string>.
            var pl = (Dictionary<string, string>)typeof(Texts).GetMethod("Table_pl", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
            foreach (var key in pl.Keys)
                if (key.StartsWith("item")) Assert.True(Texts.Has(key), key);
            Assert.Equal("Black Beak", Texts.Get("item_LF_BlackBeak"));
        }

        [Fact]
        public void VaryCountsTheWordings()
        {
            // Both 5 and -1 are expected to land on bark_hit2, so a number past the end or below
            // zero must still pick an existing variant.
            Assert.Equal(Texts.Get("bark_hit2"), Texts.Vary("bark_hit", 5));
            Assert.Equal(Texts.Get("bark_hit2"), Texts.Vary("bark_hit", -1));
            Assert.Equal(Texts.Get("greet_Friendly3"), Texts.Vary("greet_Friendly", 7));
        }

        static WorldState World()
        {
            var w = new WorldState();
            w.Factions.Add(new Faction { Id = 1, CultureId = "clan_raven", Name = "Raven Clan" });
            w.Factions.Add(new Faction { Id = 2, CultureId = "greydwarf_brood", Name = "Greydwarf Brood" });
            w.Settlements.Add(new Settlement { Id = 1, FactionId = 1, Name = "Hrafnheim" });
            w.Settlements.Add(new Settlement { Id = 2, FactionId = 2, Name = "Mosshollow" });
            return w;
        }

        [Fact]
        public void DescribeFillsTheTokensInTheLanguage()
        {
            var w = World();
            // Args carry English names, yet the Russian line expects Храфнхейм and Клан Ворона, so
            // Describe renders these names in the current language.
            var founded = new SimEvent { Kind = EventKind.SettlementFounded, FactionId = 1, SettlementId = 1, Args = new[] { "Raven Clan", "Hrafnheim" } };
            Assert.Equal("A new settlement is founded: Hrafnheim (Raven Clan).", Texts.Describe(founded, w));
            Texts.Lang = 1;
            Assert.Equal("Основано поселение Храфнхейм (Клан Ворона).", Texts.Describe(founded, w));
            Texts.Lang = 2;
            var war = new SimEvent { Kind = EventKind.WarDeclared, FactionId = 1, OtherFactionId = 2, Args = new[] { "Raven Clan", "Greydwarf Brood" } };
            Assert.Equal("Wojna! Klan Kruka chwytają za broń przeciw: Pomiot Szarych Krasnoludów.", Texts.Describe(war, w));
        }

        [Fact]
        public void DescribePicksTheSuffixedLine()
        {
            var w = World();
            // The second argument picks the line variant: "strong" and "home" give different
            // endings for the same CampaignOver event.
            var strong = new SimEvent { Kind = EventKind.CampaignOver, FactionId = 1, SettlementId = 2, Args = new[] { "Raven Clan", "strong" } };
            Assert.Equal("Raven Clan call off their campaign against Mosshollow: it is too strongly held.", Texts.Describe(strong, w));
            var home = new SimEvent { Kind = EventKind.CampaignOver, FactionId = 1, SettlementId = 2, Args = new[] { "Raven Clan", "home" } };
            Assert.Equal("Raven Clan give up their campaign against Mosshollow.", Texts.Describe(home, w));
            var trade = new SimEvent { Kind = EventKind.TradeCaravan, FactionId = 1, OtherFactionId = 2, SettlementId = 1, OtherSettlementId = 2,
                Args = new[] { "Hrafnheim", "Mosshollow", "Wood", "Metal" } };
            Assert.Equal("Caravan between Hrafnheim and Mosshollow: wood for metal.", Texts.Describe(trade, w));
        }

        [Fact]
        public void NamesInRussianAndPolish()
        {
            Texts.Lang = 1;
            Assert.Equal("Храфнхейм", Texts.Name("Hrafnheim"));
            Assert.Equal("Старый Стюр", Texts.Name("Old Styr"));
            Texts.Lang = 2;
            Assert.Equal("Kotlina Mchu", Texts.Name("Mosshollow"));
            Assert.Equal("Stary Styr", Texts.Name("Old Styr"));
            // Hrafnheim has no Polish form and comes back unchanged, while Old Styr has a form in
            // both languages.
            Assert.Equal("Hrafnheim", Texts.Name("Hrafnheim"));
            Assert.Equal("Klan Kruka", Texts.FactionName(new Faction { CultureId = "clan_raven", Name = "Raven Clan" }));
            // A null faction yields "?" instead of throwing.
            Assert.Equal("?", Texts.FactionName(null));
        }
    }
}
