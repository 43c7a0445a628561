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
			public long Target;
			public Vector3 At;
			public int Shown = -1;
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

		// The watch is angry only at its target; a raise without a thief leaves it angry at no one.
		public static bool AngryAt(int settlementId, Player player)
		{
			return player != null && Angry(settlementId) && Watches[settlementId].Target == player.GetPlayerID();
		}

		// While the watch is angry the settlement is alarmed, and its people gather at the spot.
		public static bool Alarmed(int settlementId, out Vector3 at)
		{
			bool alarmed = Angry(settlementId);
			at = alarmed ? Watches[settlementId].At : Vector3.zero;
			return alarmed;
		}

		public static void Raise(int settlementId, Player thief, Vector3 where)
		{
			if (!Watches.TryGetValue(settlementId, out Watch w))
			{
				w = new Watch();
				Watches[settlementId] = w;
			}
			w.AngryUntil = Time.time + 90f;
			w.Target = thief != null ? thief.GetPlayerID() : 0L;
			w.At = where;
		}

		// Counts down to the local player while a watch is angry at them and they are within its
		// reach; once they have left it or the anger has ended, tells them they were let go.
		public static void Update()
		{
			Player me = Player.m_localPlayer;
			if (me == null || !SimHost.Active || MessageHud.instance == null) return;
			foreach (KeyValuePair<int, Watch> pair in Watches)
			{
				Watch w = pair.Value;
				Settlement s = SimHost.Sim.State.GetSettlement(pair.Key);
				if (AngryAt(pair.Key, me) && NightThief.WithinReach(s, me.transform.position))
				{
					int left = Mathf.CeilToInt(w.AngryUntil - Time.time);
					if (left != w.Shown) MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_night_count", left));
					w.Shown = left;
				}
				else if (w.Shown >= 0)
				{
					MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, Texts.Get("msg_night_away"));
					w.Shown = -1;
				}
			}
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
				w.Target = player.GetPlayerID();
				w.At = player.transform.position;
				return "night_attack";
			}
			return "night_pass";
		}
	}
}
