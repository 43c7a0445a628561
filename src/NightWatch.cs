using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using LivingFactions.Core;
using System;
using System.Collections.Generic;
using UnityEngine;
namespace LivingFactions
{
	internal static class NightWatch
	{
		private class Watch
		{
			public int Night = -1;
			public float WarnedAt = -1f;
			public bool Resolved;
			public float AngryUntil;
		}

		private static readonly Dictionary<int, Watch> Watches = new Dictionary<int, Watch>();

		public static void Reset()
		{
			Watches.Clear();
		}

		public static bool Angry(int settlementId)
		{
			return Watches.TryGetValue(settlementId, out Watch w) && Time.time < w.AngryUntil;
		}

		public static string Challenge(Settlement s, Faction f, Player player, float distanceToCentre)
		{
			if (!Watches.TryGetValue(s.Id, out Watch w))
			{
				w = new Watch();
				Watches[s.Id] = w;
			}
			int night = (int)(SimHost.WorldDay + 0.5);
			if (w.Night != night) { w.Night = night; w.WarnedAt = -1f; w.Resolved = false; }
			if (w.Resolved) return null;

			var standing = SimHost.Sim.GetStanding(f, player.GetPlayerID());
			if (standing != Standing.Neutral && standing != Standing.Wary) return null;

			float edge = Defs.RingRadius[Defs.RingsByTier[(int)s.Tier] - 1] + 16f;
			if (distanceToCentre > edge)
			{
				if (w.WarnedAt > 0f && Time.time - w.WarnedAt > 4f) w.WarnedAt = -1f;
				return null;
			}
			if (w.WarnedAt < 0f) { w.WarnedAt = Time.time; return "night_halt"; }
			if (Time.time - w.WarnedAt < 8f) return null;

			w.Resolved = true;
			if (UnityEngine.Random.value < ModConfig.NightAttackChance.Value)
			{
				w.AngryUntil = Time.time + 90f;
				foreach (FactionMember m in FactionMember.All)
					if (m.SettlementId == s.Id && m.Role != SlotRole.Beast) m.Enrage();
				return "night_attack";
			}
			return "night_pass";
		}
	}
}
