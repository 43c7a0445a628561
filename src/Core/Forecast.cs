using System;
using System.Collections.Generic;

namespace LivingFactions.Core
{
    // A short, honest read of what is going on: the things a player would want to know
    // before walking somewhere. The settlement view lists its work and its worst troubles;
    // the faction line sums up a whole people. Phrases are picked by a hash of the day and
    // the settlement or faction rather than at random, so the forecast does not contradict
    // itself between two looks at the same map.
    public static class Forecast
    {
        public struct Line
        {
            public string Text;
            public Mood Mood;

            public Line(string text, Mood mood)
            {
                Text = text;
                Mood = mood;
            }
        }

        public enum Mood
        {
            Plain,
            Good,
            Trouble
        }

        static string Vary(string key, int count, double day, int salt, params object[] args)
        {
            // Several ways of saying the same thing, chosen by the day and the settlement so
            // the text is stable while you are reading it and different next week.
            int pick = (int)(((long)Math.Floor(day) * 7 + salt * 13) % count);
            if (pick < 0) pick += count;
            return Texts.Get(key + pick, args);
        }

        static Faction Enemy(Simulation sim, Faction f)
        {
            foreach (Faction other in sim.State.Factions)
                if (other != f && !other.Eliminated && sim.AreAtWar(f.Id, other.Id)) return other;
            return null;
        }

        public static List<Line> ForSettlement(Simulation sim, Settlement s)
        {
            var lines = new List<Line>();
            double day = sim.State.Day;
            var owner = sim.State.GetFaction(s.FactionId);

            if (s.Destroyed)
            {
                lines.Add(new Line(Texts.Get("fc_ruin", Texts.Name(s.Name)), Mood.Trouble));
                return lines;
            }

            lines.Add(new Line(Texts.Get("fc_head", Texts.Name(s.Name),
                Texts.Get("tier_" + s.Tier), Math.Round(s.Population), Math.Round(s.Soldiers)), Mood.Plain));

            // What it is doing about its own life. Two or three sentences is the limit
            // of what people read; everything beyond that is noise.
            Building proj = Simulation.CurrentProject(s);
            if (proj != null)
            {
                float costWork = Defs.Buildings[proj.Kind].Work;
                int pct = costWork > 0 ? (int)Math.Round(100f * proj.Work / costWork) : 100;
                lines.Add(new Line(Vary("fc_build", 3, day, s.Id,
                    Texts.Get("b_" + proj.Kind), Math.Max(0, Math.Min(99, pct))), Mood.Plain));
            }
            else if (s.Stock[(int)Res.Wood] < 30f || s.Stock[(int)Res.Stone] < 15f)
                lines.Add(new Line(Vary("fc_gather", 2, day, s.Id), Mood.Plain));
            else
                lines.Add(new Line(Vary("fc_quiet", 4, day, s.Id), Mood.Plain));

            // Troubles, most urgent first, only the two worst — a list of five is a wall.
            var issues = new List<Line>();
            float foodPer = s.Stock[(int)Res.Food] / Math.Max(0.1f, s.Population);
            if (s.HungerDays > 0.5f) issues.Add(new Line(Texts.Get("fc_starving"), Mood.Trouble));
            else if (foodPer < 3f) issues.Add(new Line(Texts.Get("fc_food_low"), Mood.Trouble));
            if (day - s.LastAttackedDay < 3.0) issues.Add(new Line(Vary("fc_raided", 2, day, s.Id), Mood.Trouble));
            Faction enemy = owner != null ? Enemy(sim, owner) : null;
            if (enemy != null) issues.Add(new Line(Texts.Get("fc_war", Texts.FactionName(enemy)), Mood.Trouble));
            float cap = Math.Min(Simulation.Housing(s), Defs.PopCapByTier[(int)s.Tier]);
            if (s.Population >= cap - 0.5f) issues.Add(new Line(Texts.Get("fc_crowded"), Mood.Trouble));
            if (s.Soldiers < 1f && s.Population >= 4f) issues.Add(new Line(Texts.Get("fc_unguarded"), Mood.Trouble));
            if (proj != null && s.Stock[(int)Res.Wood] < 8f) issues.Add(new Line(Texts.Get("fc_no_wood"), Mood.Trouble));
            for (int i = 0; i < issues.Count && i < 2; i++) lines.Add(issues[i]);

            // And what it is working towards, or, if nothing is wrong, how well it is doing.
            if (s.Tier < Tier.City && Defs.TierRequirementsMet(s, s.Tier + 1))
                lines.Add(new Line(Texts.Get("fc_grows", Texts.Get("tier_" + (s.Tier + 1))), Mood.Good));
            else if (issues.Count == 0 && s.Stock[(int)Res.Coins] > 300f)
                lines.Add(new Line(Texts.Get("fc_rich"), Mood.Good));

            return lines;
        }

        // Faction level, for the friends and enemies screens: one reading of how the people
        // are doing overall, and what faces them.
        public static Line ForFaction(Simulation sim, Faction f)
        {
            double day = sim.State.Day;
            int settlements = 0;
            float people = 0;
            Settlement hungry = null, raided = null, building = null, growing = null;
            foreach (Settlement s in sim.State.Settlements)
            {
                if (s.FactionId != f.Id || s.Destroyed) continue;
                settlements++;
                people += s.Population;
                if (s.HungerDays > 0.5f) hungry = s;
                if (day - s.LastAttackedDay < 3.0) raided = s;
                if (Simulation.CurrentProject(s) != null) building = s;
                if (s.Tier < Tier.City && Defs.TierRequirementsMet(s, s.Tier + 1)) growing = s;
            }
            string head = Texts.Get("fc_faction", Texts.FactionName(f), settlements, Math.Round(people));
            var enemy = Enemy(sim, f);
            if (settlements == 0) return new Line(Texts.Get("fc_homeless", Texts.FactionName(f)), Mood.Trouble);
            if (enemy != null) return new Line(head + Texts.Get("fc_f_war", Texts.FactionName(enemy)), Mood.Trouble);
            if (hungry != null) return new Line(head + Texts.Get("fc_f_hunger", Texts.Name(hungry.Name)), Mood.Trouble);
            if (raided != null) return new Line(head + Texts.Get("fc_f_raided", Texts.Name(raided.Name)), Mood.Trouble);
            if (growing != null) return new Line(head + Texts.Get("fc_f_grows", Texts.Name(growing.Name), Texts.Get("tier_" + (growing.Tier + 1))), Mood.Good);
            if (building != null) return new Line(head + Texts.Get("fc_f_builds", Texts.Name(building.Name), Texts.Get("b_" + Simulation.CurrentProject(building).Kind)), Mood.Plain);
            return new Line(head + Vary("fc_f_quiet", 3, day, f.Id), Mood.Plain);
        }
    }
}
