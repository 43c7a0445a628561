/*
 * Keeps settlement property out of players' hands. OwnerOf maps any component to its settlement
 * through the settlement id in its network object's ZDO. Each patch skips the vanilla action when
 * an owner is found. Picking and hive harvesting are refused while the settlement stands,
 * deconstruction is refused always, and destroyed pieces drop neither build materials nor loot.
 */
using HarmonyLib;
using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
    // A settlement's fields, hives and buildings are its people's, not the
    // world's to pick at. Taking gets a polite word.
    static class Property
    {
        public static Settlement OwnerOf(Component c)
        {
            if (!SimHost.Active || c == null) return null;
            // Searches upward, so a child component still finds its piece's network view; a
            // settlement id of 0 means unowned.
            var znv = c.GetComponentInParent<ZNetView>();
            if (znv == null || !znv.IsValid()) return null;
            int sid = znv.GetZDO().GetInt(Materializer.HashSettlement, 0);
            return sid == 0 ? null : SimHost.Sim.State.GetSettlement(sid);
        }

        public static void Refuse(Humanoid who, Settlement s)
        {
            var player = who as Player;
            // Only the local player is messaged; for anyone else the refusal is silent.
            if (player == null || player != Player.m_localPlayer) return;
            var f = SimHost.Sim.State.GetFaction(s.FactionId);
            player.Message(MessageHud.MessageType.Center,
                Texts.Get("msg_not_yours", Texts.FactionName(f)));
        }
    }

    // harvestable fields of a standing settlement: refuse with a word
    [HarmonyPatch(typeof(Pickable), nameof(Pickable.Interact))]
    static class FieldPatch
    {
        static bool Prefix(Pickable __instance, Humanoid character, ref bool __result)
        {
            var s = Property.OwnerOf(__instance);
            // Once the settlement is destroyed, its fields can be picked freely.
            if (s == null || s.Destroyed) return true;
            Property.Refuse(character, s);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Beehive), nameof(Beehive.Interact))]
    static class HivePatch
    {
        static bool Prefix(Beehive __instance, Humanoid character, ref bool __result)
        {
            var s = Property.OwnerOf(__instance);
            if (s == null || s.Destroyed) return true;
            Property.Refuse(character, s);
            __result = false;
            return false;
        }
    }

    // a player deconstructing settlement property gets the polite refusal
    [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
    static class DeconstructPatch
    {
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            var s = Property.OwnerOf(piece);
            // Unlike fields and hives, there is no Destroyed check, so pieces cannot be
            // deconstructed even after the settlement falls.
            if (s == null) return true;
            Property.Refuse(__instance, s);
            __result = false;
            return false;
        }
    }

    // settlement pieces give nothing back
    [HarmonyPatch(typeof(Piece), "DropResources")]
    static class NoMaterialsPatch
    {
        /// <summary>
        /// Returning false skips the vanilla drop for owned pieces.
        /// </summary>
        static bool Prefix(Piece __instance) => Property.OwnerOf(__instance) == null;
    }

    [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
    static class NoDropsPatch
    {
        static bool Prefix(DropOnDestroyed __instance) => Property.OwnerOf(__instance) == null;
    }
}
