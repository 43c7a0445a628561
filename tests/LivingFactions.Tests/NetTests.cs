/*
 * The simulation between a host and its guests, one machine playing both ends in turn: each package
 * one end's code sent (the stand-in RPC keeps it) goes through the other end's real handler. The
 * guest has its own uid, player and mirror of the factions; a guest's calls, reports, alarm and dev
 * line reach the host, and the host's state, duties and raids reach the guest.
 */
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using LivingFactions.Core;
using Newtonsoft.Json;
using UnityEngine;
using Xunit;

namespace LivingFactions.Tests
{
    [Collection("game")]
    public class NetTests
    {
        const long HostUid = 1, GuestUid = 2, OtherUid = 3, GuestPid = 2222;
        readonly Game _game;
        readonly ZNetPeer _server = new ZNetPeer { m_uid = HostUid };
        ZNetPeer _guest;
        Player _hostPlayer, _guestPlayer;
        Simulation _hostSim, _mirror;

        public NetTests(Game game) { _game = game; }

        static CustomRPC Rpc(string name) => NetworkManager.Instance.Rpcs[name];

        // A package as the receiving machine reads it: from its start.
        static ZPackage Arrived(ZPackage p) => new ZPackage(p.GetArray());

        // The last package sent to a machine on that RPC.
        static ZPackage Last(string name, long to) => Arrived(Rpc(name).Sent.Last(s => s.target == to).package);

        /// <summary>A world hosted here and a guest joined to it; its player stands at the far
        /// settlement's centre (far from the host's player) until moved.</summary>
        Settlement Host(string world)
        {
            _hostPlayer = _game.StartWorld(world);
            _hostSim = SimHost.Sim;
            _mirror = null;
            var far = _hostSim.State.Settlements.Where(s => s.Buildings.Count > 0).OrderByDescending(s => Centre(s).magnitude).First();
            _guest = new ZNetPeer { m_uid = GuestUid, m_playerID = GuestPid };
            ZNet.instance.GetPeers().Add(_guest);
            _guestPlayer = Object.Instantiate(ZNetScene.instance.GetPrefab("Player"), Vector3.zero, Quaternion.identity, ZNet.instance.transform).GetComponent<Player>();
            _guestPlayer.SetPlayerID(GuestPid, "Guest");
            Place(Centre(far));
            foreach (var rpc in NetworkManager.Instance.Rpcs.Values) rpc.Sent.Clear();
            return far;
        }

        static Vector3 Centre(Settlement s) => new Vector3(s.Pos.X, 0f, s.Pos.Z);

        // A point this far from the settlement, on the side away from the world's centre.
        static Vector3 Out(Settlement s, float d) => Centre(s) + Centre(s).normalized * d;

        void Place(Vector3 at)
        {
            _guest.m_refPos = at;
            _guestPlayer.transform.position = at;
        }

        /// <summary>This machine as the guest's: its uid, the host as its server, its player and its mirror.</summary>
        void AsGuest()
        {
            if (!Net.IsHost) return;
            ZNet.instance.Join(_server, GuestUid);
            Player.m_localPlayer = _guestPlayer;
            SimHost.Sim = _mirror;
        }

        void AsHost()
        {
            if (Net.IsHost) return;
            _mirror = SimHost.Sim;
            ZNet.instance.Join(null, HostUid);
            Player.m_localPlayer = _hostPlayer;
            SimHost.Sim = _hostSim;
        }

        // The guest takes in the host's latest duties and state.
        void Sync()
        {
            AsGuest();
            Rpc("LF_Duty").Receive(HostUid, Last("LF_Duty", GuestUid), false);
            Rpc("LF_State").Receive(HostUid, Last("LF_State", GuestUid), false);
        }

        [Fact]
        public void AGuestsWarGiftAndPurchaseReachTheHostButNotInAnothersName()
        {
            var s = Host("NetCalls");
            Game.Frames(61);
            try
            {
                Sync();
                var ms = SimHost.Sim.State.GetSettlement(s.Id);
                var mf = SimHost.Sim.State.GetFaction(s.FactionId);
                Net.PlayerGift(ms, GuestPid, Res.Wood, 20f);
                Assert.True(Net.PlayerBuy(ms, Res.Wood, 1, GuestPid, 1000) > 0);
                Net.PlayerDeclareWar(mf, GuestPid);
                Net.PlayerDeclareWar(mf, _hostPlayer.GetPlayerID());
                Net.AddReputation(mf, _hostPlayer.GetPlayerID(), -50f);
                AsHost();
                var f = _hostSim.State.GetFaction(s.FactionId);
                float coins = s.Stock[(int)Res.Coins], hostRep = _hostSim.PlayerRel(f, _hostPlayer.GetPlayerID()).Reputation;
                Assert.False(f.Players.ContainsKey(GuestPid));
                foreach (var sent in Rpc("LF_Call").Sent.Where(c => c.target == HostUid)) Rpc("LF_Call").Receive(GuestUid, sent.package, true);
                Assert.True(_hostSim.PlayerRel(f, GuestPid).GiftFatigue > 0f);
                Assert.True(s.Stock[(int)Res.Coins] > coins);
                Assert.Equal(Standing.War, _hostSim.GetStanding(f, GuestPid));
                Assert.NotEqual(Standing.War, _hostSim.GetStanding(f, _hostPlayer.GetPlayerID()));
                Assert.Equal(hostRep, _hostSim.PlayerRel(f, _hostPlayer.GetPlayerID()).Reputation);
            }
            finally { AsHost(); }
        }

        [Fact]
        public void TheHostsStateReachesTheMirrorOverWhichTheGuestsBuildingStaysUntilEchoed()
        {
            var s = Host("NetMirror");
            Game.Frames(61);
            var hb = s.Buildings[0];
            try
            {
                Sync();
                Assert.NotSame(_hostSim, SimHost.Sim);
                Assert.Equal(_hostSim.State.Settlements.Select(x => x.Name), SimHost.Sim.State.Settlements.Select(x => x.Name));
                var mb = SimHost.Sim.State.GetSettlement(s.Id).Buildings[0];
                // The guest builds, as its materializer does: pieces placed on a levelled pad.
                mb.GroundY = 30f;
                int built = mb.SpawnedPieces += 5;
                Net.ClientUpdate();
                // The same state again, before the host had the report: the guest's building stays.
                Rpc("LF_State").Receive(HostUid, Last("LF_State", GuestUid), false);
                Assert.Equal(built, SimHost.Sim.State.GetSettlement(s.Id).Buildings[0].SpawnedPieces);
                Assert.EndsWith("unconfirmed building reports 1", Net.Describe());

                AsHost();
                Rpc("LF_Report").Receive(GuestUid, Last("LF_Report", HostUid), true);
                Assert.Equal(built, hb.SpawnedPieces);
                Game.Frames(70);
                Sync();
                Assert.EndsWith("unconfirmed building reports 0", Net.Describe());

                // The host rewound: its next state is another timeline, and the guest's unconfirmed work goes.
                SimHost.Sim.State.GetSettlement(s.Id).Buildings[0].SpawnedPieces += 5;
                Net.ClientUpdate();
                AsHost();
                _hostSim.State.Epoch++;
                Game.Frames(500);   // the next regular state, 8 s on
                Sync();
                Assert.Equal(_hostSim.State.Epoch, SimHost.Sim.State.Epoch);
                Assert.Equal(built, SimHost.Sim.State.GetSettlement(s.Id).Buildings[0].SpawnedPieces);
                Assert.EndsWith("unconfirmed building reports 0", Net.Describe());
            }
            finally { AsHost(); }
        }

        // Whether the duties the host last sent that machine make it the settlement's builder.
        bool Builds(long uid, Settlement s)
        {
            ZNet.instance.Join(_server, uid);
            Rpc("LF_Duty").Receive(HostUid, Last("LF_Duty", uid), false);
            bool builds = Net.IsBuilder(s);
            ZNet.instance.Join(null, HostUid);
            return builds;
        }

        [Fact]
        public void TheNearestPlayerWithin230MetresBuildsASettlementAndKeepsItWithin270()
        {
            var s = Host("NetDuty");
            var other = new ZNetPeer { m_uid = OtherUid, m_playerID = 3333 };
            ZNet.instance.GetPeers().Add(other);
            void Stand(float guest, float by) { _guest.m_refPos = Out(s, guest); other.m_refPos = Out(s, by); Game.Frames(61); }

            Stand(240f, 900f);
            Assert.False(Builds(GuestUid, s));
            Stand(200f, 900f);
            Assert.True(Builds(GuestUid, s));
            Stand(260f, -100f);
            Assert.True(Builds(GuestUid, s) && !Builds(OtherUid, s));
            Stand(280f, -100f);
            Assert.True(!Builds(GuestUid, s) && Builds(OtherUid, s));
            Stand(900f, -280f);
            Assert.False(Builds(OtherUid, s));
        }

        [Fact]
        public void AReportIsAppliedOnlyWhereItsSenderBuilds()
        {
            var s = Host("NetReport");
            var t = _hostSim.State.Settlements.First(x => x != s && x.Buildings.Count > 0);
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = OtherUid, m_playerID = 3333, m_refPos = Centre(t) });
            Game.Frames(61);
            // The guest builds in both places; only s is its own, t the other guest's.
            void Build()
            {
                AsGuest();
                foreach (var b in new[] { s, t }.Select(x => SimHost.Sim.State.GetSettlement(x.Id).Buildings[0]))
                {
                    b.GroundY = 30f;
                    b.SpawnedPieces += 5;
                }
                Net.ClientUpdate();
                AsHost();
                Rpc("LF_Report").Receive(GuestUid, Last("LF_Report", HostUid), true);
            }
            try
            {
                Sync();
                Build();
                Assert.Equal(5, s.Buildings[0].SpawnedPieces);
                Assert.Equal(0, t.Buildings[0].SpawnedPieces);
                // Gone out of reach, the guest builds s no more.
                Place(Out(s, 900f));
                Game.Frames(61);
                Build();
                Assert.Equal(5, s.Buildings[0].SpawnedPieces);
            }
            finally { AsHost(); }
        }

        [Fact]
        public void ARaidOnTheGuestsSettlementIsStagedOnTheGuest()
        {
            var s = Host("NetRaid");
            var from = _hostSim.State.Settlements.First(x => x.FactionId != s.FactionId);
            Game.Frames(61);
            Assert.False(_hostSim.RaidInterceptor(from, s, 4f));
            try
            {
                Sync();
                int raiders = FactionMember.All.Count(m => m.Role == NpcRole.Raider);
                ZoneSystem.instance.LoadAround(Centre(s));   // the guest's world around its player
                Rpc("LF_Raid").Receive(HostUid, Last("LF_Raid", GuestUid), false);
                Assert.True(FactionMember.All.Count(m => m.Role == NpcRole.Raider) > raiders);
            }
            finally { AsHost(); }
        }

        [Fact]
        public void ANightAlarmOnTheGuestReachesTheHostAndIsRelayed()
        {
            var s = Host("NetAlarm");
            ZNet.instance.GetPeers().Add(new ZNetPeer { m_uid = OtherUid, m_playerID = 3333 });
            Game.Frames(61);
            EnvMan.instance.m_debugTimeOfDay = true;
            EnvMan.instance.m_debugTime = 0.9f;
            try
            {
                Sync();
                Net.RaiseAlarm(SimHost.Sim.State.GetSettlement(s.Id), _guestPlayer, Centre(s));
                byte[] raised = Last("LF_Alarm", HostUid).GetArray();
                AsHost();
                // Whether the host took it: its own watch raised, and the other guest told.
                bool Taken()
                {
                    NightWatch.Reset();
                    Rpc("LF_Alarm").Sent.Clear();
                    Rpc("LF_Alarm").Receive(GuestUid, new ZPackage(raised), true);
                    return NightWatch.Alarmed(s.Id, out _) && Rpc("LF_Alarm").Sent.Single().target == OtherUid;
                }
                Assert.True(Taken());
                EnvMan.instance.m_debugTime = 0.5f;
                Assert.False(Taken());
                EnvMan.instance.m_debugTime = 0.9f;
                _guestPlayer.transform.position = Out(s, 300f);
                Assert.False(Taken());
            }
            finally { AsHost(); }
        }

        [Fact]
        public void AGuestsDevLineRunsOnTheHostWhenItsDevToolsAreOn()
        {
            Host("NetDev");
            try
            {
                AsGuest();
                Assert.Contains("asked the host to run: skip 1", Game.Type("lf skip 1"));
            }
            finally { AsHost(); }
            double day = _hostSim.State.Day;
            Rpc("LF_Dev").Receive(GuestUid, Last("LF_Dev", HostUid), true);
            Assert.Equal(day, _hostSim.State.Day);
            ModConfig.DevTools.Value = true;
            try { Rpc("LF_Dev").Receive(GuestUid, Last("LF_Dev", HostUid), true); }
            finally { ModConfig.DevTools.Value = false; }
            Assert.True(_hostSim.State.Day >= day + 1);
        }

        [Fact]
        public void MalformedCallsAndReportsAreRefused()
        {
            var s = Host("NetMalformed");
            Game.Frames(61);
            var f = _hostSim.State.GetFaction(s.FactionId);
            // A war in the guest's own name, then what more is written.
            ZPackage War(int count, System.Action<ZPackage> more)
            {
                var p = new ZPackage();
                p.Write("war");
                p.Write(count);
                p.Write((byte)0); p.Write(f.Id);
                p.Write((byte)1); p.Write(GuestPid);
                more(p);
                return Arrived(p);
            }
            // A burst of count reports, holding one of the guest's building in s.
            ZPackage Report(int count, int pieces, float groundY, string wall)
            {
                var r = new ZPackage();
                r.Write(s.Id); r.Write(s.Buildings[0].Id); r.Write(pieces); r.Write(groundY); r.Write(0); r.Write(0); r.Write(wall);
                var p = new ZPackage();
                p.Write(count);
                p.Write(r.GetArray());
                return Arrived(p);
            }
            var sizeBeyond = new ZPackage();
            sizeBeyond.Write(1);
            sizeBeyond.Write(1000);

            string before = JsonConvert.SerializeObject(_hostSim.State);
            // Too many arguments, an unknown tag, a float not finite, too long a string, too big a package, one cut short.
            foreach (var call in new[]
            {
                War(17, p => { }),
                War(3, p => { p.Write((byte)9); p.Write(0); }),
                War(3, p => { p.Write((byte)2); p.Write(float.NaN); }),
                War(3, p => { p.Write((byte)4); p.Write(new string('x', 1025)); }),
                War(3, p => { p.Write((byte)4); p.Write(new string('x', 70000)); }),
                War(3, p => { }),
            })
                Rpc("LF_Call").Receive(GuestUid, call, true);
            // No report, more bytes named than sent, pieces on no ground, pieces below none, too long a wall, one cut short.
            foreach (var report in new[]
            {
                Report(0, 5, 30f, ""), Arrived(sizeBeyond), Report(1, 5, float.NaN, ""), Report(1, -1, 30f, ""),
                Report(1, 5, 30f, new string('x', 513)), Report(2, 5, 30f, ""),
            })
                Rpc("LF_Report").Receive(GuestUid, report, true);
            Assert.Equal(before, JsonConvert.SerializeObject(_hostSim.State));

            Rpc("LF_Call").Receive(GuestUid, War(2, p => { }), true);
            Rpc("LF_Report").Receive(GuestUid, Report(1, 5, 30f, ""), true);
            Assert.Equal(Standing.War, _hostSim.GetStanding(f, GuestPid));
            Assert.Equal(5, s.Buildings[0].SpawnedPieces);
        }
    }
}
