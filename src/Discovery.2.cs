using System.Collections.Generic;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Client-side pacing of world knowledge: each player's own map shows only the
    /// settlements they have stumbled into (or all of them with Map Show All), and each one
    /// is marked with the faction that holds it.
    /// </summary>
    internal static class Discovery
    {
        private static float _nextCheck;
        private static float _nextPins;
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        private static string _look = "";

        public static void Reset()
        {
            // Pins belong to the previous world/character; drop the data. The next refresh
            // rebuilds them.
            Pins.Clear();
            MapZones.Clear();
            _nextPins = 0f;
            _look = "";
        }

        public static void Update()
        {
            if (!SimHost.Active || Player.m_localPlayer == null || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 2f;

            WorldState w = SimHost.Sim.State;
            long me = Player.m_localPlayer.GetPlayerID();
            List<int> seen;
            if (!w.Discovered.TryGetValue(me, out seen)) w.Discovered[me] = seen = new List<int>();

            Vector3 pos = Player.m_localPlayer.transform.position;
            bool changed = false;

            // Walking close to a settlement discovers it.
            foreach (Settlement s in w.Settlements)
            {
                if (s.Destroyed || seen.Contains(s.Id)) continue;
                if (Utils.DistanceXZ(pos, new Vector3(s.Pos.X, 0f, s.Pos.Z)) > 90f) continue;
                seen.Add(s.Id);
                Net.Discover(me, s.Id);
                changed = true;
                Faction owner = w.GetFaction(s.FactionId);
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_enter", Texts.Name(s.Name),
                        Texts.Get("tier_" + s.Tier), Texts.FactionName(owner)));
            }

            var known = seen;
            if (ModConfig.MapShowAll.Value)
            {
                known = new List<int>();
                foreach (Settlement s in w.Settlements)
                    if (!s.Destroyed) known.Add(s.Id);
            }

            // A change of zone display, show-all or language has to redraw the map even
            // when the pin set is unchanged.
            string look = ModConfig.MapZones.Value + "|" + ModConfig.MapShowAll.Value + "|" + Texts.Lang;
            if (look != _look) changed = true;
            _look = look;

            if (changed || Time.time >= _nextPins)
                RefreshPins(known);
        }

        private static void RefreshPins(List<int> known)
        {
            _nextPins = Time.time + 15f;
            if (Minimap.instance == null) return;
            WorldState w = SimHost.Sim.State;
            foreach (Minimap.PinData p in Pins) Minimap.instance.RemovePin(p);
            Pins.Clear();
            MapZones.Clear();
            foreach (int id in known)
            {
                Settlement s = w.GetSettlement(id);
                if (s == null || s.Destroyed) continue;
                Faction owner = w.GetFaction(s.FactionId);
                string label = Texts.Name(s.Name) + " (" + Texts.Get("tier_" + s.Tier) + ") — " + Texts.FactionName(owner);
                // Territory first, the settlement pin on top.
                MapZones.AddZone(s, owner, Pins);
                var pin = Minimap.instance.AddPin(new Vector3(s.Pos.X, 0f, s.Pos.Z), Minimap.PinType.Icon1, label);
                Pins.Add(pin);
                MapZones.Mark(pin, owner);
            }
            MapZones.UpdateLegend(known);
        }
    }
}
