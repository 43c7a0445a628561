/*
 * Tracks one night-time chest opening at a time and decides whether it ends in an alarm. The
 * Harmony postfix calls Opened when the local player is granted a chest. Opened sets a deadline
 * from the grace period and how close the settlement's members are, and records the chest and
 * settlement in static fields. Checked later reports whether anything of the settlement's was
 * taken. Each frame, Update cancels the countdown if the player dies or leaves the settlement's
 * reach, shows the seconds left, and at zero raises the alarm through Net when something was
 * stolen or the chest is still open. Alarm wakes the settlement and declares a grudge.
 */
using UnityEngine;
using HarmonyLib;
using LivingFactions.Core;

namespace LivingFactions
{
    // Pilfering after dark. Opening a chest a settlement owns at night starts a
    // countdown; anyone of theirs close by shortens it. If something of theirs
    // was taken, or the chest is still open when it runs out, and the thief is
    // still within reach, the settlement raises the alarm.
    internal static class NightThief
    {
        public const float Quiet = 30f;
        public const float SleepersNear = 10f;
        public const float AwakeNear = 4f;

        /// <summary>
        /// The id of the settlement being watched; 0 means no countdown, which is what Counting
        /// reports.
        /// </summary>
        static int _settlement;
        static float _due;
        static Vector3 _where;
        static Container _chest;
        static bool _stole;
        /// <summary>
        /// Set only when chest checks are enabled; it lets Update wait up to 8 s past the deadline
        /// for Checked's answer.
        /// </summary>
        static bool _unchecked;     // still waiting for Checked to report on the chest

        /// <summary>
        /// True while a countdown is in progress.
        /// </summary>
        public static bool Counting => _settlement != 0;

        public static void Reset()
        {
            _settlement = 0;
            _shown = -1;
            _chest = null;
            _stole = _unchecked = false;
        }

        // Reports whether anything of the settlement's was taken from the chest.
        public static void Checked(int settlementId, bool stole)
        {
            // A report for another settlement, or one arriving after Reset, is ignored.
            if (settlementId != _settlement) return;
            _unchecked = false;
            // A theft is sticky for this countdown: once true, no later clean report clears it.
            if (stole) { _stole = true; return; }
            // nothing of theirs was taken: not a theft
            if (!_stole && (_chest == null || !_chest.IsInUse()))
            { Plugin.Log.LogInfo("[night thief] the chest was closed with nothing of theirs taken"); Reset(); }
        }

        // Called when a chest has been opened for the local player.
        public static void Opened(Container chest, Humanoid who)
        {
            var player = who as Player;
            if (!SimHost.Active || player == null || player != Player.m_localPlayer) return;
            if (!EnvMan.IsNight()) return;
            var s = Property.OwnerOf(chest);
            if (s == null || s.Destroyed) return;
            if (SimHost.Sim.State.GetFaction(s.FactionId) == null) return;

            // anyone of theirs close to the chest shortens the grace
            float grace = Quiet;
            var at = chest.transform.position;
            foreach (var m in FactionMember.All)
            {
                if (m.SettlementId != s.Id || m.Humanoid == null || m.Humanoid.IsDead()) continue;
                float d = Vector3.Distance(m.transform.position, at);
                // For example, a sleeper 5 m away cuts the grace from 30 to 10 s, and an awake
                // member 8 m away cuts it to 4 s.
                if (m.IsAsleep && d < 6f) grace = Mathf.Min(grace, SleepersNear);
                else if (!m.IsAsleep && d < 12f) grace = Mathf.Min(grace, AwakeNear);
            }
            // Opening another chest of the same settlement can only pull the deadline earlier. A
            // different settlement restarts the clock and forgets any earlier theft.
            if (_settlement == s.Id) _due = Mathf.Min(_due, Time.time + grace);
            else { _due = Time.time + grace; _stole = false; }
            _settlement = s.Id;
            _where = at;
            _shown = -1;
            _chest = chest;
            _unchecked = ModConfig.ChestsOn.Value;
            // With chest checks off, being within reach when time runs out is enough to raise the
            // alarm.
            if (!ModConfig.ChestsOn.Value) _stole = true;           // nothing to check: guard by distance
            Plugin.Log.LogInfo("[night thief] chest opened in " + s.Name + ", "
                               + (_due - Time.time).ToString("0") + " s before someone notices");
        }

        public static void Update()
        {
            if (_settlement == 0 || !SimHost.Active) return;
            var me = Player.m_localPlayer;
            var s = SimHost.Sim.State.GetSettlement(_settlement);
            if (me == null || me.IsDead() || s == null || s.Destroyed) { Reset(); return; }
            if (!WithinReach(s, me.transform.position))
            {
                if (MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_thief_away"));
                Reset(); return;
            }

            // The ceiling shows 4.2 s left as 4. Zero or less means the deadline has passed.
            int left = Mathf.CeilToInt(_due - Time.time);
            if (left > 0)
            {
                // The message is only reissued when the whole second changes; Reset and Opened set
                // _shown to -1 so the first count is always shown.
                if (left != _shown && MessageHud.instance != null)
                    MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_thief_count", left));
                _shown = left;
                return;
            }

            bool loitering = _chest != null && _chest.IsInUse();
            if (!_stole && !loitering)
            {
                // the answer from the chest may still be in flight
                if (_unchecked && Time.time - _due < 8f) return;
                Reset(); return;
            }
            // The state is cleared before the alarm, so this countdown can't raise a second alarm.
            Reset();
            Net.RaiseAlarm(s, me, _where);
        }

        public static bool WithinReach(Settlement s, Vector3 position)
        {
            if (s == null || s.Destroyed) return false;
            // The outermost ring radius for the settlement's tier, plus 12 m, compared
            // horizontally against the settlement centre.
            float outer = Defs.RingRadius[Defs.RingsByTier[(int)s.Tier] - 1] + 12f;
            return Utils.DistanceXZ(position, new Vector3(s.Pos.X, 0f, s.Pos.Z)) <= outer;
        }

        public static void Alarm(Settlement s, Character thief, Vector3 where)
        {
            if (s == null || thief == null) return;

            // The night watch, the faction grudge and the waking below all key on the settlement
            // or faction the chest belonged to.
            NightWatch.Raise(s.Id, thief as Player, where);

            Grudges.Declare(s.FactionId, thief, where, 180f);

            FactionMember shouter = null;
            float best = float.MaxValue;
            // Every member of the settlement is roused, and the one closest to the chest is picked
            // to shout.
            foreach (var m in FactionMember.All)
            {
                if (m.SettlementId != s.Id) continue;
                m.Rouse();                              // the noise or the open door wakes them
                float d = Vector3.Distance(m.transform.position, where);
                if (d < best) { best = d; shouter = m; }
            }
            if (shouter != null && Chat.instance != null)
                Chat.instance.SetNpcText(shouter.gameObject, Vector3.up * 2.2f, 30f, 5f, "", Texts.Get("night_thief_shout"), false);

            // only the thief is told which settlement raised it
            if (thief == Player.m_localPlayer && MessageHud.instance != null)
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_thief_alarm", Texts.Name(s.Name)));
        }

        /// <summary>
        /// The last whole second shown in the countdown, or -1 when nothing has been shown yet.
        /// </summary>
        static int _shown = -1;
    }

    internal class Ware
    {
        public string Culture;
        public string Kind;
        public string Item;
        public int Amount;
        public int Price;
        public int MinReputation;
        public string Affix;
    }

    // Marks a chest as opened and tells the night thief, once the open is granted to the local player.
    [HarmonyPatch(typeof(Container), "RPC_OpenResponse")]
    internal static class NightChestPatch
    {
        /// <summary>
        /// Harmony binds granted by name to the original method's parameter, so only granted opens
        /// reach here. Marking the chest comes before Opened.
        /// </summary>
        static void Postfix(Container __instance, bool granted)
        {
            if (!granted || Player.m_localPlayer == null) return;
            Chests.MarkOpened(__instance);
            NightThief.Opened(__instance, Player.m_localPlayer);
        }
    }
}
