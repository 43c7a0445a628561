/*
 * Every two seconds checks the local player's position, marks settlements within 90 units as
 * discovered in the shared simulation state, reports each one over the network and announces it.
 * Map pins and zones are then cleared and drawn again together when something changed, when the
 * map settings change, or at least every 15 seconds. Reset removes the pins this class added and
 * clears the zone and NPC map state.
 */
using System.Collections.Generic;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Discovery is per player. Walking near a settlement announces it and reports it;
    /// discovered settlements (or all of them, by config) are pinned on the map, and the
    /// pins are refreshed now and then or when the map settings change.
    /// </summary>
    internal static class Discovery
    {
        /// <summary>
        /// Game time of the next proximity check.
        /// </summary>
        private static float _nextCheck;
        /// <summary>
        /// Game time after which pins are redrawn even without a change; zero forces a redraw on
        /// the next check.
        /// </summary>
        private static float _nextPins;

        public static void Reset()
        {
            if (Minimap.instance != null)
                foreach (var pin in Pins)
                    Minimap.instance.RemovePin(pin);
            Pins.Clear();
            MapZones.Clear();
            MinimapNpcs.Reset();
            _nextPins = 0;
            // An empty value makes the next Update treat the map settings as changed.
            _look = "";
        }

        /// <summary>
        /// Holds the pins added here, so a refresh or Reset removes only these.
        /// </summary>
        private static readonly List<Minimap.PinData> Pins = new List<Minimap.PinData>();
        private static string _look = "";

        public static void Update()
        {
            if (!SimHost.Active || Player.m_localPlayer == null || Time.time < _nextCheck)
                return;
            _nextCheck = Time.time + 2f;

            var state = SimHost.Sim.State;
            var id = Player.m_localPlayer.GetPlayerID();
            // The player's list is created on first check and kept in the state, so later checks
            // find it.
            if (!state.Discovered.TryGetValue(id, out var disc))
                state.Discovered[id] = disc = new List<int>();
            var p = Player.m_localPlayer.transform.position;
            bool changed = false;
            foreach (var s in state.Settlements)
            {
                // Distance is measured on the ground plane, so height does not matter; destroyed
                // or already known settlements are skipped.
                if (s.Destroyed || disc.Contains(s.Id) ||
                    Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0, s.Pos.Z)) > 90)
                    continue;
                disc.Add(s.Id);
                Net.Discover(id, s.Id);
                changed = true;
                var f = state.GetFaction(s.FactionId);
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                        Texts.Get("msg_enter", Texts.Name(s.Name), Texts.Get("tier_" + s.Tier),
                            Texts.FactionName(f)));
            }
            // Pins follow the player's own discoveries unless MapShowAll lists every standing
            // settlement; discovery itself runs either way.
            var known = disc;
            if (ModConfig.MapShowAll.Value)
            {
                known = new List<int>();
                foreach (var s in state.Settlements)
                    if (!s.Destroyed)
                        known.Add(s.Id);
            }
            // Joins zone display, show-all and language into one key, so a change to any of them
            // forces a redraw with new names.
            var look = ModConfig.MapZones.Value + "|" + ModConfig.MapShowAll.Value + "|" + Texts.Lang;
            if (look != _look)
                changed = true;
            _look = look;
            if (changed || Time.time >= _nextPins)
                RefreshPins(known);
        }

        private static void RefreshPins(List<int> known)
        {
            // The next timed redraw is scheduled even when the map is not there.
            _nextPins = Time.time + 15f;
            if (Minimap.instance == null)
                return;
            foreach (var pin in Pins)
                Minimap.instance.RemovePin(pin);
            Pins.Clear();
            MapZones.Clear();
            var state = SimHost.Sim.State;
            // Zero when there is no local player; passed to MapZones.Names.
            long playerId = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            foreach (var id in known)
            {
                var s = state.GetSettlement(id);
                if (s == null || s.Destroyed)
                    continue;
                var f = state.GetFaction(s.FactionId);
                MapZones.Names(s, f, playerId, out var name, out var tip);
                MapZones.AddZone(s, f, Pins);
                var pin = Minimap.instance.AddPin(new Vector3(s.Pos.X, 0, s.Pos.Z),
                    Minimap.PinType.Icon1, name, false, false);
                Pins.Add(pin);
                MapZones.Mark(pin, f, tip);
            }
            MapZones.UpdateLegend(known);
        }
    }
}
