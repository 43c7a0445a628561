/*
 * Keeps a settlement's members from damaging pieces tagged with their own settlement, and runs a
 * woodlot cycle for settlements. Fell checks a tree against the settlement's buildings, strikes it
 * with one overwhelming chop and queues a Pending job listing the logs that hit produced. Update
 * works through that shared queue: after 9 s it destroys the job's logs, and after 12 s it plants
 * a sapling tagged with the settlement id. Reset empties the queue but leaves the felled and
 * planted counts.
 */
using HarmonyLib;
using Jotunn.Managers;
using LivingFactions.Core;
using System.Collections.Generic;
using UnityEngine;

namespace LivingFactions
{
	// Settlement members do not damage the buildings of their own settlement.
	[HarmonyPatch(typeof(WearNTear), "Damage")]
	internal static class OwnPropertyPatch
	{
		/// <summary>
		/// Returning false skips the original Damage. That happens only when the attacker is a
		/// faction member and the piece's stored settlement id equals theirs.
		/// </summary>
		private static bool Prefix(ZNetView ___m_nview, HitData hit)
		{
			if (hit == null || ___m_nview == null || !___m_nview.IsValid()) return true;
			var fm = FactionMember.Of(hit.GetAttacker());
			return fm == null || ___m_nview.GetZDO().GetInt(Materializer.HashSettlement, 0) != fm.SettlementId;
		}
	}

	// A settlement keeps its own woodlot: trees standing clear of its buildings are felled,
	// the logs are cleared away, and a sapling of the same tree is planted in their place.
	internal static class Forestry
	{
		public const float KeepClear = 10f;
		public const int SwingsToFell = 8;

		private struct Pending
		{
			public Vector3 Pos;
			public string Sapling;
			public int SettlementId;
			public float LogsGoneAt;
			public float PlantAt;
			public List<TreeLog> Logs;
		}

		private static readonly List<Pending> Queue = new List<Pending>();
		private static int _felled;
		private static int _planted;

		public static void Reset() { Queue.Clear(); }
		public static string Describe() { return "trees felled " + _felled + ", saplings planted " + _planted + ", waiting " + Queue.Count; }

		public static string SaplingFor(TreeBase tree)
		{
			string name = Utils.GetPrefabName(tree.gameObject);
			// Matches on the prefab name's start. Unknown kinds, or a sapling prefab the scene
			// lacks, give null, and MayFell takes that as a refusal.
			string sapling = name.StartsWith("Beech") ? "Beech_Sapling" : name.StartsWith("Birch") ? "Birch_Sapling"
				: name.StartsWith("Oak") ? "Oak_Sapling" : name.StartsWith("Pine") ? "PineTree_Sapling"
				: name.StartsWith("FirTree") ? "FirTree_Sapling" : null;
			return sapling != null && ZNetScene.instance != null && ZNetScene.instance.GetPrefab(sapling) != null
				? sapling : null;
		}

		// Standing, a real sapling exists for it, and it is far from everything we built.
		public static bool MayFell(TreeBase tree, Settlement s)
		{
			if (tree == null || !ModConfig.TreeFelling.Value) return false;
			if (SaplingFor(tree) == null) return false;
			Vector3 p = tree.transform.position;
			foreach (Building b in s.Buildings)
			{
				// Buildings without a plot, or destroyed ones, never block felling.
				if (b.Plot < 0 || b.State == BuildingState.Destroyed) continue;
				Defs.PlotTransform(b.Plot, s.Seed, out Vec2 off, out float _);
				// For example, with a building radius of 6 the tree is kept if it stands within 16
				// m of that plot's centre.
				if (Utils.DistanceXZ(p, new Vector3(s.Pos.X + off.X, 0f, s.Pos.Z + off.Z)) < Blueprints.Radius(b.Kind) + KeepClear)
					return false;
			}
			// Trees within 22 m of the settlement centre are also kept.
			return Utils.DistanceXZ(p, new Vector3(s.Pos.X, 0f, s.Pos.Z)) > 22f;
		}

		public static bool Fell(TreeBase tree, Settlement s)
		{
			if (!MayFell(tree, s)) return false;
			var nv = tree.GetComponent<ZNetView>();
			if (nv == null || !nv.IsValid() || !Net.IsBuilder(s)) return false;
			Vector3 pos = tree.transform.position;
			Player near = Player.m_localPlayer;
			// No felling happens while the local player stands within 8 m.
			if (near != null && Utils.DistanceXZ(near.transform.position, pos) < 8f) return false;

			string sapling = SaplingFor(tree);
			Vector3 dir = new Vector3(pos.x - s.Pos.X, 0f, pos.z - s.Pos.Z).normalized;
			var swing = new HitData();
			// The chop damage and tool tier are set so high that this single hit fells the tree.
			swing.m_damage.m_chop = 100000f;
			swing.m_toolTier = 100;
			swing.m_point = pos + Vector3.up;
			swing.m_dir = dir;
			// The logs are the ones that were not lying there before the swing, so a player's own
			// logs nearby are left to them.
			List<TreeLog> lying = LogsAround(pos);
			tree.Damage(swing);
			List<TreeLog> logs = LogsAround(pos);
			logs.RemoveAll(lying.Contains);
			_felled++;
			Queue.Add(new Pending { Pos = pos, Sapling = sapling, SettlementId = s.Id,
				LogsGoneAt = Time.time + 9f, PlantAt = Time.time + 12f, Logs = logs });
			return true;
		}

		private static List<TreeLog> LogsAround(Vector3 pos)
		{
			var logs = new List<TreeLog>();
			// A log can have several colliders, so each log is added only once.
			foreach (Collider c in Physics.OverlapSphere(pos, 22f))
			{
				var log = c.GetComponentInParent<TreeLog>();
				if (log != null && !logs.Contains(log)) logs.Add(log);
			}
			return logs;
		}

		public static void Update()
		{
			// Runs backwards so RemoveAt does not skip entries.
			for (int i = Queue.Count - 1; i >= 0; i--)
			{
				Pending job = Queue[i];
				if (Time.time < job.LogsGoneAt) continue;
				// A job whose zone has unloaded is dropped without planting.
				if (!ZoneSystem.instance.IsZoneLoaded(job.Pos)) { Queue.RemoveAt(i); continue; }

				// This repeats on each Update until PlantAt. Logs already destroyed fail the
				// validity check and are skipped.
				foreach (TreeLog log in job.Logs)
				{
					var nv = log != null ? log.GetComponent<ZNetView>() : null;
					if (nv == null || !nv.IsValid()) continue;
					nv.ClaimOwnership();
					ZNetScene.instance.Destroy(nv.gameObject);
				}
				if (Time.time < job.PlantAt) continue;
				Queue.RemoveAt(i);
				Plant(job);
			}
		}

		private static void Plant(Pending job)
		{
			// Clears stumps and other destructibles within 1.6 m, but leaves anything with a Plant
			// component.
			foreach (Collider c in Physics.OverlapSphere(job.Pos, 1.6f))
			{
				var dest = c.GetComponentInParent<Destructible>();
				var nv = dest != null ? dest.GetComponent<ZNetView>() : null;
				if (nv == null || !nv.IsValid() || dest.GetComponent<Plant>() != null) continue;
				nv.ClaimOwnership();
				ZNetScene.instance.Destroy(nv.gameObject);
			}
			GameObject prefab = ZNetScene.instance.GetPrefab(job.Sapling);
			// With no ground height the job ends quietly and is not counted.
			if (prefab == null || !ZoneSystem.instance.GetGroundHeight(job.Pos, out float g)) return;
			ZNetView nview = UnityEngine.Object.Instantiate(prefab,
				new Vector3(job.Pos.x, g, job.Pos.z), Quaternion.Euler(0f, Random.Range(0f, 360f), 0f)).GetComponent<ZNetView>();
			if (nview != null && nview.GetZDO() != null) nview.GetZDO().Set(Materializer.HashSettlement, job.SettlementId);
			_planted++;
		}
	}

}
