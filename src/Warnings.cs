/*
 * Compares the standing before and after an offence with three thresholds and shows at most one
 * message, checked in order: alliance about to lapse, war near, trust lost.
 */
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    /// <summary>
    /// Warns when a standing crosses a line after an offence: an alliance about to
    /// lapse, war drawing near, or trust lost.
    /// </summary>
    internal static class Warnings
    {
        public const float AllianceWarnBelow = 50f;
        public const float WarWarnBelow = -60f;

        public static void AfterOffence(Faction f, PlayerRelation rel, float before, bool wasAllied)
        {
            if (MessageHud.instance == null)
                return;
            float now = rel.Reputation;
            var fn = Texts.FactionName(f);
            // Fires only on the crossing itself, for example 52 falling to 48 while still allied;
            // a later fall from 48 to 40 shows nothing.
            if (wasAllied && rel.Allied && before >= AllianceWarnBelow && now < AllianceWarnBelow)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Texts.Get("warn_alliance", fn));
            }
            else if (!rel.AtWar && before > WarWarnBelow && now <= WarWarnBelow)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                    Texts.Get("warn_war", fn));
            }
            else if (before > Simulation.WaryBelow && now <= Simulation.WaryBelow)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.TopLeft,
                    Texts.Get("warn_trust", fn));
            }
        }
    }
}
