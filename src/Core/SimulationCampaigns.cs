/*
 * Runs each faction's land-taking campaign, at most one at a time, from scouting to its end.
 * TryBeginCampaign opens one and sends scouts. Their arrival sets EnemyEstimate, and their return
 * calls ScoutsReport, which either ends the campaign or founds a camp. StepCampaign then runs
 * daily: it supplies the camp, launches the assault after CampDays, switches to Holding when the
 * target is taken and sends the enemy's counterattack. Bands belong to a campaign through
 * CampaignId, the campaign follows its current band through SquadId, and every ending goes through
 * End.
 */
namespace LivingFactions.Core
{
    /// <summary>
    /// Wars that have a purpose: a campaign is a land-take against a settlement of an enemy at war. It moves
    /// through stages: scouts go and report, a camp is set up near the target, the camp's strength (and any
    /// ally standing in it) assaults, and a place that is taken is held against a counterattack.
    /// </summary>
    public partial class Simulation
    {
        public Campaign CampaignOf(int factionId)
        {
            // Returns a faction's active campaign, or null. Ended campaigns are ignored, so only
            // one can be active per faction.
            foreach (var c in State.Campaigns)
                if (c.FactionId == factionId && c.Stage != CampaignStage.Over) return c;
            return null;
        }

        public Campaign GetCampaign(int id)
        {
            foreach (var c in State.Campaigns)
                if (c.Id == id) return c;
            return null;
        }

        void DailyCampaigns()
        {
            // Needs both campaigns and wars enabled. New campaigns are tried before existing ones
            // step, so a fresh campaign also gets its first step today.
            if (!Balance.Campaigns || !Balance.EnableWars) return;
            // A faction without a campaign may begin one (see also DebugCampaign).
            foreach (var f in State.Factions)
            {
                if (f.Eliminated || CampaignOf(f.Id) != null) continue;
                TryBeginCampaign(f);
            }
            for (int i = 0; i < State.Campaigns.Count; i++) StepCampaign(State.Campaigns[i]);
            // Ended campaigns stay for ten days so the console listing can show them, then they
            // are removed.
            State.Campaigns.RemoveAll(c => c.Stage == CampaignStage.Over && State.Day - c.StageSinceDay > 10);
        }

        void TryBeginCampaign(Faction f)
        {
            // Only factions with aggression of 0.35 or more may begin one, with a daily chance of
            // 0.15 + 0.3 × aggression: 0.36 at aggression 0.7.
            if (f.Aggression < 0.35f || !_rng.Chance(0.15f + 0.3f * f.Aggression)) return;
            // Where from: the settlement with the most soldiers that has the men and food to spare.
            Settlement home = null;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != f.Id || s.CampaignId != 0) continue;
                // Home is the settlement with the most soldiers that has at least
                // CampaignMinSoldiers and 40 food and is not itself in a campaign.
                if (s.Soldiers < Balance.CampaignMinSoldiers || s.Stock[(int)Res.Food] < 40) continue;
                if (home == null || s.Soldiers > home.Soldiers) home = s;
            }
            if (home == null) return;
            Settlement target = null;
            float best = Balance.CampaignRange;
            foreach (var s in State.Settlements)
            {
                // The target is the nearest settlement within CampaignRange of any faction at war
                // with this one, so EnemyId is whichever enemy owns it.
                if (s.Destroyed || s.FactionId == f.Id || !AreAtWar(f.Id, s.FactionId)) continue;
                float d = Vec2.Distance(s.Pos, home.Pos);
                if (d < best) { best = d; target = s; }
            }
            if (target == null) return;
            var c = new Campaign { Id = State.NextCampaignId++, FactionId = f.Id, EnemyId = target.FactionId,
                HomeId = home.Id, TargetId = target.Id, Stage = CampaignStage.Scouting, StageSinceDay = State.Day, BegunDay = State.Day };
            State.Campaigns.Add(c);
            // One scout, who also counts as a soldier, goes out and back. SquadId tracks the
            // scouts until the army replaces them.
            var scouts = Muster(home, SquadKind.Scouts, 1f, 1f, target.Pos, 2f * best / Balance.SquadSpeed);
            scouts.TargetSettlementId = target.Id;
            scouts.CampaignId = c.Id;
            c.SquadId = scouts.Id;
            Raise(new SimEvent { Kind = EventKind.CampaignBegun, FactionId = f.Id, OtherFactionId = target.FactionId,
                SettlementId = target.Id, OtherSettlementId = home.Id, Args = new[] { f.Name, target.Name, home.Name } });
        }

        void StepCampaign(Campaign c)
        {
            // First ends the campaign if its basis is gone, checked in this order: home lost,
            // target destroyed, target changed hands, peace, camp lost. Holding is exempt from the
            // ownership, peace and camp checks.
            if (c.Stage == CampaignStage.Over) return;
            var target = State.GetSettlement(c.TargetId);
            var home = State.GetSettlement(c.HomeId);
            var camp = c.CampId != 0 ? State.GetSettlement(c.CampId) : null;
            bool war = AreAtWar(c.FactionId, c.EnemyId);
            if (home == null || home.Destroyed || home.FactionId != c.FactionId) { End(c, "home"); return; }
            if (target == null || target.Destroyed) { End(c, "target"); return; }
            // During Assault the target may already be ours, taken by the army before it came
            // home, so the campaign must not end as "ours" then.
            if (c.Stage != CampaignStage.Holding && !(c.Stage == CampaignStage.Assault && target.FactionId == c.FactionId))
                if (target.FactionId != c.EnemyId) { End(c, target.FactionId == c.FactionId ? "ours" : "other"); return; }
            if (!war && c.Stage != CampaignStage.Holding) { End(c, "peace"); return; }
            if (c.CampId != 0 && (camp == null || camp.Destroyed || camp.FactionId != c.FactionId)
                && c.Stage != CampaignStage.Holding) { End(c, "camp"); return; }

            var f = State.GetFaction(c.FactionId);
            var other = State.GetFaction(c.EnemyId);
            // Past scouting, every day in the field adds 0.4 to the war's weariness, pushing it
            // toward exhaustion.
            if (f != null && other != null && c.Stage != CampaignStage.Scouting)
                Rel(f, other).Weariness += 0.4f; // a campaign in the field wears on both sides

            switch (c.Stage)
            {
                case CampaignStage.Scouting:
                    // The scouts' return is handled by ScoutsReport; here only their loss is
                    // watched.
                    if (!SquadAlive(c.SquadId)) End(c, "scouts"); // the eyes are gone: no counsel, no war
                    break;
                case CampaignStage.Camp:
                    SupplyLine(c, home, camp);
                    // The assault goes after CampDays in camp, counted from when the camp stage
                    // began. The count restarts after a failed attempt.
                    if (State.Day - c.StageSinceDay >= Balance.CampDays) LaunchAssault(c, camp, target);
                    break;
                case CampaignStage.Assault:
                    // SquadId is now the army, which ends either home through ComeHome or lost. If
                    // the target is not ours by then, the army tries again from the camp while
                    // Attempts stays under CampaignAttempts and the camp has 2 soldiers; otherwise
                    // the campaign ends as repelled.
                    if (!SquadAlive(c.SquadId)) // the army is back, one way or another
                    {
                        // Allies' shares were handed back in ComeHome. If the army was lost, the
                        // record is simply dropped.
                        c.Allies.Clear();
                        if (target.FactionId == c.FactionId)
                        {
                            SetStage(c, CampaignStage.Holding);
                            // The counterattack comes half a day to a day and a half after the
                            // win.
                            c.CounterDay = State.Day + _rng.Range(0.5f, 1.5f);
                            Raise(new SimEvent { Kind = EventKind.CampaignWon, FactionId = c.FactionId, OtherFactionId = c.EnemyId,
                                SettlementId = target.Id, Args = new[] { FactionName(c.FactionId), target.Name } });
                            // The camp's people and food move into the captured place.
                            if (camp != null) StrikeCamp(camp, target);
                        }
                        else if (++c.Attempts < Balance.CampaignAttempts && camp != null && camp.Soldiers >= 2)
                            SetStage(c, CampaignStage.Camp); // back to the camp and round them up again
                        else End(c, "repelled");
                    }
                    break;
                case CampaignStage.Holding:
                    // Losing the place ends the campaign. While the place is held, it is supplied
                    // like a camp.
                    if (target.FactionId != c.FactionId) { End(c, "lost"); break; }
                    SupplyLine(c, home, target);
                    // Only one counterattack per campaign, and only while still at war.
                    if (!c.Countered && war && State.Day >= c.CounterDay)
                    {
                        c.Countered = true;
                        Counterattack(c, target);
                    }
                    // Ends as held three days into holding once no counterattack band is out,
                    // including when none was ever sent.
                    if (State.Day - c.StageSinceDay >= 3 && !SquadAlive(c.CounterSquadId)) End(c, "held");
                    break;
            }
        }

        bool SquadAlive(int id)
        {
            // A band that finished this step but is not yet removed already counts as gone.
            foreach (var q in State.Squads) if (q.Id == id && q.State != SquadState.Done) return true;
            return false;
        }

        void SetStage(Campaign c, CampaignStage stage)
        {
            c.Stage = stage;
            c.StageSinceDay = State.Day;
        }

        string FactionName(int id)
        {
            var f = State.GetFaction(id);
            return f == null ? "?" : f.Name;
        }

        /// <summary>The scouts are at the target: they estimate its strength.</summary>
        void ScoutsArrive(Squad q)
        {
            // Estimated like raid defence, but without gear or guests and with an error of 0.8 to
            // 1.25. 10 soldiers and 50 people behind a 0.5 defence bonus read as about 24.
            var c = GetCampaign(q.CampaignId);
            var target = State.GetSettlement(q.TargetSettlementId);
            if (c == null || target == null) return;
            c.EnemyEstimate = (target.Soldiers + target.Population * 0.12f)
                * (1f + DefenseBonus(target)) * _rng.Range(0.8f, 1.25f);
        }

        /// <summary>The scouts are back and the faction weighs their report: the campaign goes on to a camp,
        /// or ends. (Called when the scouts come home.)</summary>
        void ScoutsReport(Squad q)
        {
            var c = GetCampaign(q.CampaignId);
            // Ignored unless the campaign is still scouting. Home and target are checked again,
            // since days have passed.
            if (c == null || c.Stage != CampaignStage.Scouting) return;
            var home = State.GetSettlement(c.HomeId);
            var target = State.GetSettlement(c.TargetId);
            if (home == null || home.Destroyed || home.FactionId != c.FactionId) { End(c, "home"); return; }
            if (target == null || target.Destroyed) { End(c, "target"); return; }
            if (target.FactionId != c.EnemyId) { End(c, target.FactionId == c.FactionId ? "ours" : "other"); return; }
            // Strength counted: the home's soldiers, and a share of those of their own settlements nearby.
            float strength = home.Soldiers * 0.6f * Gear(home);
            foreach (var s in State.Settlements)
            {
                if (s == home || s.Destroyed || s.FactionId != c.FactionId || s.CampaignId != 0) continue;
                if (Vec2.Distance(s.Pos, home.Pos) >= Balance.CampaignRange) continue;
                strength += s.Soldiers * 0.35f * Gear(s);
            }
            // The scouted event is raised whether or not the campaign goes on.
            Raise(new SimEvent { Kind = EventKind.CampaignScouted, FactionId = c.FactionId, SettlementId = target.Id, Args = new[] { FactionName(c.FactionId), target.Name } });
            if (c.EnemyEstimate > strength * 1.1f) { End(c, "strong"); return; }
            SetUpCamp(c, home, target);
        }

        /// <summary>Found a camp near the target and send soldiers and food to it.</summary>
        void SetUpCamp(Campaign c, Settlement home, Settlement target)
        {
            var f = State.GetFaction(c.FactionId);
            // Look on the home side of the target first, then around it, then near home.
            var toTarget = target.Pos - home.Pos;
            var site = home.Pos;
            var biome = home.Biome;
            bool found = false;
            // dir is the unit direction from the target back toward home, and homeAngle is that
            // direction as an angle.
            float reach = System.Math.Max(1f, toTarget.Length());
            var dir = toTarget * (-1f / reach);
            float homeAngle = (float)System.Math.Atan2(dir.Z, dir.X); // the direction back toward home, as an angle
            for (int i = 0; i < 36 && !found; i++)
            {
                Vec2 p;
                // The first 12 tries go toward home at 30 to 45 percent of the distance (at least
                // 200), with up to 60 of jitter. The next 16 go around the target within 1.8
                // radians of that direction, 200 out to the distance or 600. The last 8 fall
                // within 140 of home.
                if (i < 12) p = target.Pos + dir * System.Math.Max(200f, reach * _rng.Range(0.3f, 0.45f)) + Vec2.FromAngle(_rng.Range(0f, 6.28f), _rng.Range(0f, 60f));
                else if (i < 28) p = target.Pos + Vec2.FromAngle(homeAngle + _rng.Range(-1.8f, 1.8f), _rng.Range(200f, System.Math.Max(220f, System.Math.Min(600f, reach))));
                else p = home.Pos + Vec2.FromAngle(_rng.Range(0f, 6.28f), _rng.Range(50f, 140f));
                // No site may be closer than 180 to the target. The probe radius alternates
                // between 14 and 9, so smaller gaps are tried as well.
                if (Vec2.Distance(p, target.Pos) < 180f) continue; // too close to the target
                if (!World.ProbeSite(p, i % 2 == 0 ? 14f : 9f, out biome)) continue;
                site = p;
                found = true;
            }
            // Without a site, the campaign ends before anything is moved.
            if (!found || f == null) { End(c, "nocamp"); return; }
            // The camp is an ordinary settlement tagged with the campaign id, founded without an
            // announcement; CampaignCamp is raised instead.
            var camp = FoundSettlement(f, site, biome, false);
            camp.CampaignId = c.Id;
            // Half the home's soldiers go to the camp.
            float campSoldiers = System.Math.Max(2f, home.Soldiers * 0.5f);
            home.Soldiers -= campSoldiers;
            home.Population = System.Math.Max(1f, home.Population - campSoldiers);
            // And a share of the soldiers of their own settlements nearby.
            foreach (var s in State.Settlements)
            {
                if (s == home || s.Destroyed || s.FactionId != c.FactionId || s.CampaignId != 0) continue;
                if (Vec2.Distance(s.Pos, home.Pos) >= Balance.CampaignRange) continue;
                var give = s.Soldiers * 0.3f;
                s.Soldiers -= give;
                s.Population = System.Math.Max(1f, s.Population - give);
                campSoldiers += give;
            }
            // The camp holds the soldiers and one more person.
            camp.Population = campSoldiers + 1;
            camp.Soldiers = campSoldiers;
            // Food for about eight days for the soldiers, but no more than 40 percent of the
            // home's store or the camp's storage.
            var campFood = System.Math.Min(System.Math.Min(home.Stock[(int)Res.Food] * 0.4f, campSoldiers * Balance.FoodPerPopPerDay * 8f), StorageCap(camp));
            home.Stock[(int)Res.Food] -= campFood;
            camp.Stock[(int)Res.Food] = campFood;
            c.CampId = camp.Id;
            SetStage(c, CampaignStage.Camp);
            Raise(new SimEvent { Kind = EventKind.CampaignCamp, FactionId = c.FactionId, OtherFactionId = c.EnemyId,
                SettlementId = camp.Id, OtherSettlementId = target.Id, Args = new[] { f.Name, camp.Name, target.Name } });
            // Both sides call on their allies: to the camp, and to the target.
            CallAllies(c, c.FactionId, c.EnemyId, camp);
            CallAllies(c, c.EnemyId, c.FactionId, target);
        }

        /// <summary>The camp's soldiers march on the target, joined by most of the allies standing in the camp
        /// (their share is remembered, to hand back afterwards).</summary>
        void LaunchAssault(Campaign c, Settlement camp, Settlement target)
        {
            // Ends instead of marching if the target is gone, has changed hands, or the camp has
            // under 2 soldiers.
            if (target == null || target.Destroyed) { End(c, "target"); return; }
            if (target.FactionId != c.EnemyId) { End(c, target.FactionId == c.FactionId ? "ours" : "other"); return; }
            if (camp == null || camp.Soldiers < 2) { End(c, "weak"); return; }
            // 85 percent of the camp's soldiers march; the rest keep the camp for another attempt.
            float men = camp.Soldiers * 0.85f;
            var army = Muster(camp, SquadKind.Raid, men, men, target.Pos,
                2f * Vec2.Distance(camp.Pos, target.Pos) / Balance.SquadSpeed);
            army.TargetSettlementId = target.Id;
            army.CampaignId = c.Id;
            c.Allies.Clear();
            foreach (var ally in State.Squads)
            {
                // Each ally standing in the camp with at least half a soldier gives 85 percent of
                // its soldiers, and the share is recorded for ReturnAllies.
                if (!IsGuestAt(ally, camp) || ally.Soldiers < 0.5f) continue;
                var share = ally.Soldiers * 0.85f;
                ally.Men -= share;
                ally.Soldiers -= share;
                army.Men += share;
                army.Soldiers += share;
                c.Allies.Add(new AllyShare { SquadId = ally.Id, Men = share });
            }
            // StartMen is reset after the allies join, so the survival ratio in ReturnAllies
            // covers the whole army.
            army.StartMen = army.Men;
            c.SquadId = army.Id;
            SetStage(c, CampaignStage.Assault);
            Raise(new SimEvent { Kind = EventKind.CampaignAssault, FactionId = c.FactionId, OtherFactionId = c.EnemyId,
                SettlementId = target.Id, OtherSettlementId = camp.Id, Args = new[] { FactionName(c.FactionId), target.Name, camp.Name } });
        }

        /// <summary>Endings: the camp goes home, guests at the target go home, bands not yet there turn back,
        /// and the record says why.</summary>
        void End(Campaign c, string why)
        {
            // Calling this on an ended campaign does nothing.
            if (c.Stage == CampaignStage.Over) return;
            // A standing camp is struck into home, or into the nearest other own settlement if
            // home is lost.
            var camp = c.CampId != 0 ? State.GetSettlement(c.CampId) : null;
            if (camp != null && !camp.Destroyed && camp.FactionId == c.FactionId)
            {
                var home = State.GetSettlement(c.HomeId);
                if (home == null || home.Destroyed || home.FactionId != c.FactionId)
                    home = NearestOwnNot(c.FactionId, camp.Pos, camp.Id);
                StrikeCamp(camp, home);
            }
            var target = State.GetSettlement(c.TargetId);
            // The defender's allies standing at the target are released too.
            if (target != null) SendGuestsHome(target);
            // Bands still gathering or on the way are sent back.
            foreach (var q in State.Squads)
                if (q.CampaignId == c.Id && (q.State == SquadState.Gathering || q.State == SquadState.Outbound))
                    SetState(q, SquadState.Returning);
            // Why records the reason. Only a successful hold ends without a CampaignOver event.
            c.Why = why;
            SetStage(c, CampaignStage.Over);
            if (why != "held") Raise(new SimEvent { Kind = EventKind.CampaignOver, FactionId = c.FactionId,
                OtherFactionId = c.EnemyId, SettlementId = c.TargetId, Args = new[] { FactionName(c.FactionId), why } });
        }

        /// <summary>The camp's people, soldiers and food go into the given place (if any), and the camp is gone.</summary>
        void StrikeCamp(Settlement camp, Settlement into)
        {
            // Guests at the camp go home first. With no place to go into, the camp's people and
            // food vanish with it. The camp is flagged destroyed directly, not through
            // DestroySettlement, so no destruction event is raised.
            SendGuestsHome(camp);
            if (into != null && into != camp)
            {
                into.Population += camp.Population;
                into.Soldiers = System.Math.Min(into.Population, into.Soldiers + camp.Soldiers);
                into.Stock[(int)Res.Food] = System.Math.Min(StorageCap(into), into.Stock[(int)Res.Food] + camp.Stock[(int)Res.Food]);
            }
            camp.Population = 0;
            camp.Soldiers = 0;
            camp.Destroyed = true;
        }

        /// <summary>A camp or a held place is fed from home: now and then a column of soldiers with food, one
        /// at a time.</summary>
        void SupplyLine(Campaign c, Settlement home, Settlement camp)
        {
            // Needs 4 soldiers and 20 food at home, no column already on its way, and even odds
            // that day.
            if (camp == null || camp.Destroyed || home.Soldiers < 4 || home.Stock[(int)Res.Food] < 20) return;
            foreach (var q in State.Squads)
                if (q.Kind == SquadKind.Reinforcement && q.FactionId == c.FactionId && q.TargetSettlementId == camp.Id
                    && q.State != SquadState.Done) return; // one column out at a time
            if (!_rng.Chance(0.5f)) return;
            // A quarter of the home's soldiers march, carrying 15 percent of its food as cargo.
            // The road days are one way, since the column joins the camp on arrival.
            var men = home.Soldiers * 0.25f;
            var days = Vec2.Distance(home.Pos, camp.Pos) / Balance.SquadSpeed;
            var col = Muster(home, SquadKind.Reinforcement, men, men, camp.Pos, days);
            col.TargetSettlementId = camp.Id;
            col.CampaignId = c.Id;
            var load = home.Stock[(int)Res.Food] * 0.15f;
            home.Stock[(int)Res.Food] -= load;
            col.Cargo[(int)Res.Food] = load;
        }

        /// <summary>A side calls on its allies: each ally that is not also allied with the other side may send
        /// a share of the soldiers of its nearest settlement within range, to stand at the given place.</summary>
        void CallAllies(Campaign c, int sideId, int otherId, Settlement at)
        {
            // Skipped unless AllyAid is on. A faction allied with both sides stays out.
            if (!Balance.AllyAid || at == null || at.Destroyed) return;
            var side = State.GetFaction(sideId);
            foreach (var f in State.Factions)
            {
                if (f.Eliminated || f.Id == sideId || f.Id == otherId || !AreAllied(f.Id, sideId) || AreAllied(f.Id, otherId)) continue;
                // Each eligible ally answers with probability 0.35 + 0.4 × Honor.
                if (!_rng.Chance(0.35f + 0.4f * f.Honor)) continue;
                Settlement sender = null;
                float best = Balance.CampaignRange;
                foreach (var s in State.Settlements)
                {
                    if (s.Destroyed || s.FactionId != f.Id || s.CampaignId != 0 || s.Soldiers < 4f) continue;
                    float d = Vec2.Distance(s.Pos, at.Pos);
                    if (d < best) { best = d; sender = s; }
                }
                if (sender == null) continue;
                // The sender is the ally's nearest settlement within CampaignRange with at least 4
                // soldiers. It sends AllyShare of them, with road food for both ways and the stay.
                var men = sender.Soldiers * Balance.AllyShare;
                var party = Muster(sender, SquadKind.Reinforcement, men, men, at.Pos,
                    best / Balance.SquadSpeed * 2f + Balance.AllyStayDays);
                party.TargetSettlementId = at.Id;
                party.CampaignId = c.Id;
                Raise(new SimEvent { Kind = EventKind.AllyAid, FactionId = f.Id, OtherFactionId = sideId,
                    SettlementId = at.Id, OtherSettlementId = sender.Id, Args = new[] { f.Name, at.Name, side?.Name ?? "?" } });
            }
        }

        /// <summary>The loser strikes back at the taken place from its strongest settlement within range.</summary>
        void Counterattack(Campaign c, Settlement taken)
        {
            var other = State.GetFaction(c.EnemyId);
            // Skipped if the loser is gone or eliminated, or has no settlement within range with 4
            // soldiers.
            if (other == null || other.Eliminated) return;
            Settlement strongest = null;
            foreach (var s in State.Settlements)
            {
                if (s.Destroyed || s.FactionId != other.Id || s.CampaignId != 0 || s.Soldiers < 4) continue;
                if (Vec2.Distance(s.Pos, taken.Pos) > Balance.CampaignRange) continue;
                if (strongest == null || s.Soldiers > strongest.Soldiers) strongest = s;
            }
            if (strongest == null) return;
            // 60 percent of the strongest garrison marches as an ordinary raid, not tagged with
            // the campaign, so RaidArrives checks only the war.
            var men = 0.6f * strongest.Soldiers;
            var army = Muster(strongest, SquadKind.Raid, men, men, taken.Pos,
                2f * Vec2.Distance(strongest.Pos, taken.Pos) / Balance.SquadSpeed);
            army.TargetSettlementId = taken.Id;
            // Counts as that settlement's raid for its raid cooldown.
            strongest.LastRaidDay = State.Day;
            c.CounterSquadId = army.Id;
            Raise(new SimEvent { Kind = EventKind.CampaignCounter, FactionId = other.Id, OtherFactionId = c.FactionId,
                SettlementId = taken.Id, OtherSettlementId = strongest.Id, Args = new[] { other.Name, taken.Name, strongest.Name } });
        }

        /// <summary>The army home from a campaign hands the allies their share back, thinned as the army was.</summary>
        void ReturnAllies(Squad band)
        {
            var c = GetCampaign(band.CampaignId);
            if (c == null || c.Allies.Count == 0) return;
            // Allies get their share back thinned as the army was: an army that left with 20 and
            // returned with 10 gives 2 of an ally's 4 back. Each return is capped at the men left,
            // so allies earlier in the list are served first.
            float survived = band.StartMen > 0 ? System.Math.Min(1f, band.Men / band.StartMen) : 0f;
            foreach (var share in c.Allies)
            {
                float back = System.Math.Min(band.Men, share.Men * survived);
                if (!SquadAlive(share.SquadId)) continue;
                band.Men -= back;
                band.Soldiers = System.Math.Max(0f, System.Math.Min(band.Soldiers - back, band.Men));
                foreach (var q in State.Squads)
                {
                    // Men go back to an ally's band only if that band still exists. Otherwise they
                    // stay in the army and join its home.
                    if (q.Id != share.SquadId) continue;
                    q.Men += back;
                    q.Soldiers += back;
                }
            }
            c.Allies.Clear();
        }

        /// <summary>Start a campaign on demand, for testing; optionally skip the scouting and go straight to
        /// a camp against the named target.</summary>
        public string DebugCampaign(int factionId, int targetId, bool straightToCamp = false)
        {
            var f = State.GetFaction(factionId);
            var target = State.GetSettlement(targetId);
            if (f == null || target == null) return "no such faction or settlement";
            if (!AreAtWar(f.Id, target.FactionId)) return "not at war with " + target.Name;
            if (CampaignOf(f.Id) != null) return "a campaign is already on";
            _rng = new Rng(State.RngState);
            // Aggression is forced to 1 for up to 20 tries, each a 45 percent chance, and then
            // restored. TryBeginCampaign still picks its own nearest target, which need not be the
            // one asked for.
            float aggression = f.Aggression;
            f.Aggression = 1f;
            int before = State.Campaigns.Count;
            for (int i = 0; i < 20 && State.Campaigns.Count == before; i++) TryBeginCampaign(f);
            f.Aggression = aggression;
            var c = CampaignOf(f.Id);
            if (c != null && straightToCamp)
            {
                // Straight to camp: the scouts are dismissed, and the campaign is pointed at the
                // requested target before the camp is set up.
                foreach (var q in State.Squads)
                    if (q.Id == c.SquadId) q.State = SquadState.Done;
                c.TargetId = targetId;
                c.EnemyId = target.FactionId;
                SetUpCamp(c, State.GetSettlement(c.HomeId), target);
            }
            // Writes the stream back after the forced attempts.
            State.RngState = _rng.State;
            if (c == null && straightToCamp && State.Campaigns.Count > before)
                c = State.Campaigns[State.Campaigns.Count - 1];
            if (c != null)
                return "campaign " + c.Id + " on " + State.GetSettlement(c.TargetId).Name + ": " + c.Stage
                    + (c.Why != null ? " (" + c.Why + ")" : "") + (c.CampId != 0 ? ", camp " + c.CampId : "");
            return "no settlement of theirs can spare the men";
        }
    }
}
