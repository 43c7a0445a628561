/*
 * The lf command bus. Run splits a line on spaces, lower-cases the first word and hands the whole
 * array, with a[0] the command word, to the handler that word picks; the handlers live in the
 * files they report on, and only tp, gear, hidehud, shot, quit and cam, which nothing else holds,
 * are written here. The console, the command file, the scenario runner and a guest's line run on
 * the host all come through Run, which never returns null and turns a handler's exception into an
 * ERROR line. On a guest the words that change the faction simulation go to the host instead.
 * CamPos and CamTarget are the pose of the free camera: Cinema's moves and the cam command set
 * them, and FreeCameraPatch puts the camera there each frame until cam off clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Every lf command, typed in the console after "lf", written one a line into cmd.txt, or given in
    /// scenario.txt. What a command says back is its whole answer; nothing else is shown.
    /// </summary>
    internal static class Commands
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Where the free camera stands and what it looks at. Null leaves the camera with the game;
        /// a move or a still sets both and they stay after it ends.
        /// </summary>
        public static Vector3? CamPos, CamTarget;

        /// <summary>
        /// What a guest sends to the host rather than doing at home: these change the factions,
        /// which only the host's simulation keeps.
        /// </summary>
        private static readonly HashSet<string> OnHost =
            new HashSet<string> { "skip", "found", "destroy", "capture", "campaign", "expedition" };

        /// <summary>GearView's views, in its order; its own list is private.</summary>
        private static readonly string[] Views =
            { "hand", "bow", "shield", "helmet", "chest", "legs", "cape", "belt", "back", "full" };

        /// <summary>
        /// The help, one command a line. A line starting with a command word and a space is also that
        /// command's usage, which Usage finds by the word.
        /// </summary>
        private static readonly string[] HelpLines =
        {
            "lf <command>: the commands, one a line; cmd.txt and scenario.txt in the mod's data folder take the same lines without lf",
            "-- world and factions",
            "factions   each faction and settlement with the ids the other commands take",
            "npcs   every faction member nearby",
            "squads   every band and campaign, with distances from you",
            "rewind [day|-days]   without a day, the kept copies; otherwise back to the latest copy not after that day (host only)",
            "skip <days>   the factions jump ahead",
            "found <faction> [x z]   a new settlement where you stand, or at x z",
            "destroy <settlement>   lays it waste",
            "capture <settlement> <faction>   hands it over as a raid would",
            "campaign <faction> <target settlement> [camp]   a campaign now; camp goes straight to the camp",
            "expedition <settlement> [Wood|Stone|Food|Metal|Coins]   one expedition now",
            "rep <faction> <delta>   your reputation with them, as a console command in their ledger",
            "sweep [settlement] [now]   clears loot lying about now; now also takes what was just dropped",
            "wares   reads trade.cfg again",
            "tradechest <settlement>   a stocked chest beside it, and reputation 45 there",
            "diag   one line each on the network, the builders, the widgets, chests, grudges, woods, roads and the maps",
            "hud   the chronicle's text",
            "envoy [settlement]   what its envoy is doing (the nearest settlement without one)",
            "roads [settlement]   the road check and the steepest stretch out",
            "paths [settlement]   the steepest step along each building's path",
            "grudges [settlement]   the grudge of its faction (or the nearest member's) against you",
            "-- screens",
            "diplo state|open [role]|click N|press words|close",
            "menu open|close|page N|click N|state",
            "-- camera and film",
            "orbit S [radius] [height] [seconds] [from degrees] [through degrees]",
            "fly S [heading] [far] [near] [high] [low] [seconds]",
            "dolly x y z tx ty tz x y z tx ty tz seconds   from a point looking at another, to a point looking at another",
            "follow <text from npcs> [seconds] [side]   behind and over the shoulder; side 1 right, -1 left, 0 straight behind",
            "timelapse days [seconds] [sun]   runs the simulation, and with sun the sky too, while the camera holds",
            "daycard on|off [title]   shows the day, with an optional title, or hides it",
            "still   stops any move; the camera keeps its pose",
            "cam x y z tx ty tz | off   stands the camera at x y z looking at tx ty tz, or gives it back to the game",
            "look [auto|off|view] [angle] [elevation] [zoom 0.3-6]   the gear camera",
            "face lit [offset] | <degrees>   turns you, with lit so the sun falls on you",
            "shot <name>   a screenshot to <name>.png in the mod's data folder",
            "hidehud on|off   the game's hud",
            "-- test bench",
            "tp <settlement>   takes you there",
            "gear <item>   puts the item in your bag and on you",
            "gearinfo   what you are wearing, with model sizes",
            "sheathe   puts the hand items away",
            "draw   draws them again",
            "unequip [all|item]   takes it off",
            "points [all|item...]   attach points of your body, or of the items",
            "marks on|off   spheres on the joints",
            "duel <creature> <item> [mark|none] [hp%]   alone, the tally",
            "swing [secondary]",
            "mats <prefab>...   materials and lights, also to materials.txt",
            "lang [game language, e.g. Polish | mod <code>]",
            "dmg [mark|none]   what the mark adds to the weapon in hand",
            "track [seconds]",
            "hoe <half size> <height> [border]",
            "hoecheck   how level the last hoe square came out",
            "shieldfit [seconds]",
            "shieldbox",
            "perf   frame times",
            "seams [radius]   torn terrain edges around you, 64 m by default",
            "crowd",
            "stamina",
            "shots [reset]   projectiles fired by faction members",
            "chestinfo   what the trade chest holds",
            "quit",
            "-- moves and the time-lapse, the duel, shots and perf tallies only go on with [Dev] DevTools = true,",
            "   and a guest's skip, found, destroy, capture, campaign and expedition run on the host only if the host has it on",
        };

        /// <summary>
        /// One command line, without the lf. The answer may have several lines, split by \n.
        /// </summary>
        public static string Run(string line)
        {
            string[] a = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return Help();
            // Only the command word is lower-cased: prefab names in the arguments keep their case.
            a[0] = a[0].ToLowerInvariant();
            try
            {
                if (OnHost.Contains(a[0]) && ZNet.instance != null && !Net.IsHost)
                {
                    // The host founds where the guest stands, not where the host does.
                    Player me = Player.m_localPlayer;
                    if (a[0] == "found" && a.Length == 2 && me != null)
                        line += " " + me.transform.position.x.ToString("0", Inv) + " " + me.transform.position.z.ToString("0", Inv);
                    return Net.DevOnHost(line);
                }
                return Dispatch(a);
            }
            catch (Exception e)
            {
                // Mostly a number that would not parse.
                return "ERROR " + e.Message;
            }
        }

        private static string Dispatch(string[] a)
        {
            switch (a[0])
            {
                case "help": return Help();

                case "factions": return Factions();
                case "npcs": return Npcs();
                case "squads": return NeedPlayer() ?? SimHost.Sim.DescribeSquads(Here());
                case "rewind": return SimHost.Rewind(a);
                case "skip":
                    if (a.Length < 2) return Usage(a[0]);
                    if (!SimHost.Active) return NoSim;
                    SimHost.FastForward(double.Parse(a[1], Inv));
                    return "the factions are on day " + SimHost.Sim.State.Day.ToString("0.0", Inv);
                case "found": return Found(a);
                case "destroy":
                {
                    if (a.Length < 2) return Usage(a[0]);
                    Settlement s = FindSettlement(a[1]);
                    if (s == null) return NoSettlement(a[1]);
                    return SimHost.Sim.DebugDestroy(s.Id) ? s.Name + " laid waste" : s.Name + " is waste already";
                }
                case "capture":
                {
                    if (a.Length < 3) return Usage(a[0]);
                    Settlement s = FindSettlement(a[1]);
                    Faction f = FindFaction(a[2]);
                    if (s == null || f == null) return s == null ? NoSettlement(a[1]) : NoFaction(a[2]);
                    return SimHost.Sim.DebugCapture(s.Id, f.Id);
                }
                case "campaign":
                {
                    if (a.Length < 3) return Usage(a[0]);
                    Faction f = FindFaction(a[1]);
                    Settlement s = FindSettlement(a[2]);
                    if (s == null || f == null) return f == null ? NoFaction(a[1]) : NoSettlement(a[2]);
                    return SimHost.Sim.DebugCampaign(f.Id, s.Id, a.Length > 3 && a[3] == "camp");
                }
                case "expedition":
                {
                    if (a.Length < 2) return Usage(a[0]);
                    Settlement s = FindSettlement(a[1]);
                    if (s == null) return NoSettlement(a[1]);
                    Res res = Res.Wood;
                    if (a.Length > 2 && !Enum.TryParse(a[2], true, out res)) return Usage(a[0]);
                    return SimHost.Sim.DebugExpedition(s.Id, a.Length > 2 ? res : (Res?)null);
                }
                case "rep":
                {
                    if (a.Length < 3) return Usage(a[0]);
                    Faction f = FindFaction(a[1]);
                    if (f == null) return NoFaction(a[1]);
                    if (Player.m_localPlayer == null) return "no player";
                    long pid = Player.m_localPlayer.GetPlayerID();
                    Net.AddReputation(f, pid, float.Parse(a[2], Inv), "dev");
                    return f.Name + ": reputation " + SimHost.Sim.PlayerRel(f, pid).Reputation.ToString("0.0", Inv)
                           + ", " + SimHost.Sim.GetStanding(f, pid);
                }
                case "sweep":
                {
                    // "sweep now" sweeps every settlement, "sweep 3 now" just the one.
                    bool now = a[a.Length - 1] == "now";
                    Settlement s = null;
                    if (a.Length > (now ? 2 : 1) && (s = FindSettlement(a[1])) == null) return NoSettlement(a[1]);
                    return LootSweep.Command(s, now);
                }
                case "wares": Wares.Reload(); return "trade.cfg is read again when wares are next asked for";
                case "tradechest":
                {
                    if (a.Length < 2) return Usage(a[0]);
                    Settlement s = FindSettlement(a[1]);
                    return s == null ? NoSettlement(a[1]) : DevProbes.PlaceTradeChest(s);
                }
                case "diag":
                    return "net: " + Net.Describe() + "\nmaterializer: " + Materializer.Describe()
                           + "\nchronicle: " + HudWidget.Describe() + "\nchests: " + Chests.Describe()
                           + "\ngrudges: " + Grudges.Describe() + "\nwoods: " + Forestry.Describe()
                           + "\nroads: " + Roads.Describe() + "\nmap zones: " + MapZones.Info()
                           + "\nmap npcs: " + MinimapNpcs.Info();
                case "hud": return SimHost.Active ? HudWidget.Compose() : NoSim;
                case "envoy":
                case "roads":
                case "paths":
                {
                    Settlement s = a.Length > 1 ? FindSettlement(a[1]) : Nearest();
                    if (s == null) return a.Length > 1 ? NoSettlement(a[1]) : "no settlement near";
                    if (a[0] == "envoy") return EnvoyPost.Describe(s);
                    if (a[0] == "paths") return Materializer.PathCheck(s);
                    return Roads.Check(s) + "\n" + Roads.Slope(s, Roads.SteepestOut(s));
                }
                case "grudges": return Grudge(a);

                case "diplo": return DiplomacyUI.DevCommand(a);
                case "menu": return ModMenu.DevCommand(a);

                case "orbit":
                case "fly":
                case "dolly":
                case "follow":
                case "timelapse":
                case "daycard":
                case "still":
                    return Cinema.Command(a);
                case "cam": return Cam(a);
                case "look": return GearView.Look(a);
                case "face": return GearView.Face(a);
                case "shot":
                {
                    if (a.Length < 2) return Usage(a[0]);
                    // Written at the end of the frame, so the file appears a moment after the answer.
                    string path = Path.Combine(SimHost.DataDir, a[1] + ".png");
                    ScreenCapture.CaptureScreenshot(path);
                    return "shot " + path;
                }
                case "hidehud":
                    if (Hud.instance == null) return "no hud";
                    // The flag the player's own hide-the-hud key sets; the chronicle follows it too.
                    Traverse.Create(Hud.instance).Field("m_userHidden").SetValue(a.Length > 1 && a[1] == "on");
                    return "hud " + (Hud.IsUserHidden() ? "hidden" : "shown");

                case "tp": return Tp(a);
                case "gear": return Gear(a);
                case "gearinfo": return GearView.Describe();
                case "sheathe": return GearView.Sheathe(true);
                case "draw": return GearView.Sheathe(false);
                case "unequip": return GearView.Unequip(a);
                case "points": return AttachPoints.Command(a);
                case "marks": return AttachPoints.Marks(a.Length > 1 && a[1] == "on");
                case "duel": return Duel.Command(a);
                case "swing": return Duel.Swing(a);
                case "mats": return DevProbes.Materials(a);
                case "lang": return DevProbes.Language(a);
                case "dmg": return DevProbes.Damage(a);
                case "track": return DevProbes.Track(a);
                case "hoe": return DevProbes.Hoe(a);
                case "hoecheck": return DevProbes.HoeCheck();
                case "shieldfit": return DevProbes.ShieldFit(a);
                case "shieldbox": return DevProbes.ShieldBox();
                case "perf": return DevProbes.Perf();
                case "seams": return DevProbes.Seams(a.Length > 1 ? float.Parse(a[1], Inv) : 64f);
                case "crowd": return DevProbes.Crowd();
                case "stamina": return DevProbes.Stamina();
                case "shots": return DevProbes.Shots(a);
                case "chestinfo": return DevProbes.ChestInfo();
                case "quit":
                    // Plugin.OnDestroy saves the factions on the way out.
                    Application.Quit();
                    return "quitting";

                default: return "unknown command " + a[0] + "; lf help lists them";
            }
        }

        private const string NoSim = "no faction simulation running";

        private static string NoSettlement(string arg) { return "no settlement " + arg + "; lf factions lists them"; }
        private static string NoFaction(string arg) { return "no faction " + arg + "; lf factions lists them"; }

        private static string NeedPlayer()
        {
            if (!SimHost.Active) return NoSim;
            return Player.m_localPlayer == null ? "no player" : null;
        }

        private static Vec2 Here()
        {
            Vector3 p = Player.m_localPlayer.transform.position;
            return new Vec2(p.x, p.z);
        }

        /// <summary>The help text, with each gear view and the angle words it takes.</summary>
        private static string Help()
        {
            var sb = new StringBuilder();
            foreach (string l in HelpLines) sb.Append(l).Append('\n');
            sb.Append("   views: " + string.Join(", ", Views.Select(v => v + " " + string.Join("|", GearView.Angles(v)))));
            return sb.ToString();
        }

        private static string Usage(string word)
        {
            string l = HelpLines.FirstOrDefault(h => h.StartsWith(word + " "));
            return "usage: lf " + (l ?? word);
        }

        /// <summary>
        /// The first settlement whose id is the text or whose name starts with it, ignoring case; null
        /// when none does, or when no simulation runs.
        /// </summary>
        public static Settlement FindSettlement(string arg)
        {
            if (!SimHost.Active) return null;
            return SimHost.Sim.State.Settlements.FirstOrDefault(
                s => s.Id.ToString() == arg || s.Name.StartsWith(arg, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The same for a faction.</summary>
        private static Faction FindFaction(string arg)
        {
            if (!SimHost.Active) return null;
            return SimHost.Sim.State.Factions.FirstOrDefault(
                f => f.Id.ToString() == arg || f.Name.StartsWith(arg, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The standing settlement nearest the local player; null without either.</summary>
        private static Settlement Nearest()
        {
            if (NeedPlayer() != null) return null;
            Vec2 here = Here();
            return SimHost.Sim.State.Settlements.Where(s => !s.Destroyed)
                .OrderBy(s => Vec2.Distance(s.Pos, here)).FirstOrDefault();
        }

        private static string Factions()
        {
            if (!SimHost.Active) return NoSim;
            var state = SimHost.Sim.State;
            var sb = new StringBuilder("day " + state.Day.ToString("0.0", Inv));
            foreach (Faction f in state.Factions)
            {
                sb.Append("\nfaction " + f.Id + " " + f.Name + (f.Eliminated ? " (eliminated)" : ""));
                foreach (Settlement s in state.Settlements)
                {
                    if (s.FactionId != f.Id) continue;
                    sb.Append("\n  " + s.Id + " " + s.Name + ", " + s.Tier + " in " + s.Biome + " at "
                              + s.Pos.X.ToString("0", Inv) + " " + s.Pos.Z.ToString("0", Inv)
                              + (s.Id == f.CapitalId ? ", capital" : "") + (s.Destroyed ? ", destroyed" : ""));
                }
            }
            return sb.Append("\nmap: " + MapZones.Describe()).ToString();
        }

        private static string Npcs()
        {
            var sb = new StringBuilder();
            foreach (FactionMember m in FactionMember.All) sb.Append(m.Describe()).Append('\n');
            return sb.Length > 0 ? sb.ToString().TrimEnd() : "no faction members nearby";
        }

        private static string Found(string[] a)
        {
            if (a.Length < 2) return Usage(a[0]);
            if (!SimHost.Active) return NoSim;
            Faction f = FindFaction(a[1]);
            if (f == null) return NoFaction(a[1]);
            // Where the player stands, unless a place is given: a guest's line carries the guest's.
            Vector3 at;
            if (a.Length > 3) at = new Vector3(float.Parse(a[2], Inv), 0f, float.Parse(a[3], Inv));
            else if (Player.m_localPlayer != null) at = Player.m_localPlayer.transform.position;
            else return Usage(a[0]);
            Settlement s = SimHost.Sim.DebugFound(f.Id, new Vec2(at.x, at.z), GameWorld.Map(WorldGenerator.instance.GetBiome(at)));
            return s == null ? "could not found for " + f.Name : s.Name + " (" + s.Id + ") founded for " + f.Name;
        }

        private static string Grudge(string[] a)
        {
            string none = NeedPlayer();
            if (none != null) return none;
            Player me = Player.m_localPlayer;
            int factionId;
            if (a.Length > 1)
            {
                Settlement s = FindSettlement(a[1]);
                if (s == null) return NoSettlement(a[1]);
                factionId = s.FactionId;
            }
            else
            {
                FactionMember near = FactionMember.All
                    .OrderBy(m => Vector3.Distance(m.transform.position, me.transform.position)).FirstOrDefault();
                if (near == null) return "no faction member nearby";
                factionId = near.FactionId;
            }
            Faction f = SimHost.Sim.State.GetFaction(factionId);
            return (f != null ? f.Name : "faction " + factionId) + ": " + Grudges.DescribeFor(factionId, me);
        }

        /// <summary>Into the settlement, at ground height. The game may turn the teleport down.</summary>
        private static string Tp(string[] a)
        {
            string none = NeedPlayer();
            if (none != null) return none;
            if (a.Length < 2) return Usage(a[0]);
            Settlement s = FindSettlement(a[1]);
            if (s == null) return NoSettlement(a[1]);
            Player me = Player.m_localPlayer;
            var at = new Vector3(s.Pos.X, GameWorld.GroundHeight(s.Pos.X, s.Pos.Z), s.Pos.Z);
            if (!me.TeleportTo(at, me.transform.rotation, true)) return "the game would not teleport you to " + s.Name;
            return "teleporting to " + s.Name + " at " + at;
        }

        /// <summary>
        /// A fresh copy of the item into the bag and onto the player, as the duel makes its weapon. The
        /// gear camera's auto view and the scenario runner follow it through GearView.LastItem.
        /// </summary>
        private static string Gear(string[] a)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return "no player";
            if (a.Length < 2) return Usage(a[0]);
            GameObject prefab = ObjectDB.instance.GetItemPrefab(a[1]);
            if (prefab == null) return "no such item " + a[1];
            ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = 1;
            if (!me.GetInventory().AddItem(item) || !me.EquipItem(item, true))
                return "could not put on " + a[1] + " (bag full?)";
            GearView.LastItem = item;
            return "equipped " + a[1] + " (" + item.m_shared.m_itemType + ")";
        }

        /// <summary>Stands the free camera for a still, or hands it back to the game.</summary>
        private static string Cam(string[] a)
        {
            if (a.Length > 1 && a[1] == "off")
            {
                // A running move would set the pose again on its next frame.
                Cinema.Command(new[] { "still" });
                CamPos = CamTarget = null;
                return "camera back with the game";
            }
            if (a.Length < 7) return Usage(a[0]);
            CamPos = new Vector3(float.Parse(a[1], Inv), float.Parse(a[2], Inv), float.Parse(a[3], Inv));
            CamTarget = new Vector3(float.Parse(a[4], Inv), float.Parse(a[5], Inv), float.Parse(a[6], Inv));
            // The gear camera goes first, so it is turned off to let this one show.
            GearView.Off();
            return "camera at " + CamPos.Value + " looking at " + CamTarget.Value;
        }
    }

    /// <summary>
    /// After the game has placed its camera: the gear camera first, and otherwise, while a pose is set,
    /// the free camera of the moves and stills.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class FreeCameraPatch
    {
        private static void Postfix(GameCamera __instance)
        {
            if (GearView.Place(__instance) || Commands.CamPos == null || Commands.CamTarget == null) return;
            __instance.transform.position = Commands.CamPos.Value;
            __instance.transform.rotation = Quaternion.LookRotation(Commands.CamTarget.Value - Commands.CamPos.Value);
        }
    }
}
