using LivingFactions.Core;
using UnityEngine;

namespace LivingFactions
{
	// Answers the simulation's questions about the Valheim world: biomes, site terrain,
	// named locations and nearby players.
	internal class GameWorld : IWorldQuery
	{
		public float WorldRadius { get { return 10000f; } }

		public static Biome Map(Heightmap.Biome biome)
		{
			switch (biome)
			{
				case Heightmap.Biome.Meadows: return Biome.Meadows;
				case Heightmap.Biome.BlackForest: return Biome.BlackForest;
				case Heightmap.Biome.Swamp: return Biome.Swamp;
				case Heightmap.Biome.Mountain: return Biome.Mountain;
				case Heightmap.Biome.Plains: return Biome.Plains;
				case Heightmap.Biome.Mistlands: return Biome.Mistlands;
				case Heightmap.Biome.AshLands: return Biome.Ashlands;
				case Heightmap.Biome.DeepNorth: return Biome.DeepNorth;
				case Heightmap.Biome.Ocean: return Biome.Ocean;
				default: return Biome.Other;
			}
		}

		public bool ProbeSite(Vec2 pos, float radius, out Biome biome)
		{
			return ProbeReason(pos, radius, out biome) == "ok";
		}

		// Why a site is refused, or "ok". Ordered cheapest first.
		public string ProbeReason(Vec2 pos, float radius, out Biome biome)
		{
			biome = Biome.Other;
			WorldGenerator wg = WorldGenerator.instance;
			if (wg == null) return "noworld";
			biome = Map(wg.GetBiome(pos.X, pos.Z, 0.02f, false));
			if (biome == Biome.Ocean || biome == Biome.Other) return "ocean";
			float legalFloor = 31.5f;
			float h = wg.GetHeight(pos.X, pos.Z);
			if (h < legalFloor) return "low";
			float slope = 2f + radius * 0.25f;
			for (int ring = 1; ring <= 2; ring++)
			{
				float r = radius * ring * 0.5f;
				for (int k = 0; k < 8; k++)
				{
					float a = k * Mathf.PI / 4f + ring * 0.4f;
					float x = pos.X + Mathf.Cos(a) * r, z = pos.Z + Mathf.Sin(a) * r;
					float h2 = wg.GetHeight(x, z);
					if (h2 < legalFloor) return "shore";
					if (Mathf.Abs(h2 - h) > slope) return "steep";
					if (radius >= 20f && wg.GetBiome(x, z, 0.02f, false) != biome) return "mixed";
				}
			}
			// Small sites also keep clear of named locations.
			if (radius < 10f && NearLocation(new Vector3(pos.X, 0f, pos.Z), 5f, 1)) return "location";
			return "ok";
		}

		// Whether a named location in the zones within `reach` of p comes within `margin` of it,
		// measured against the location's own exterior radius.
		private static bool NearLocation(Vector3 p, float margin, int reach)
		{
			ZoneSystem zs = ZoneSystem.instance;
			if (zs == null) return false;
			Vector2s c = ZoneSystem.GetZone(p);
			for (int dy = -reach; dy <= reach; dy++)
				for (int dx = -reach; dx <= reach; dx++)
				if (zs.m_locationInstances.TryGetValue(new Vector2s(c.x + dx, c.y + dy), out ZoneSystem.LocationInstance li))
				{
					float ex = li.m_location != null ? li.m_location.m_exteriorRadius : 10f;
					if (Utils.DistanceXZ(li.m_position, p) < margin + ex) return true;
				}
			return false;
		}

		public bool IsReserved(Vec2 pos, float radius)
		{
			if (ZoneSystem.instance == null) return true;
			Vector3 p = new Vector3(pos.X, 0f, pos.Z);
			// Named locations spanning the site, then players close to it.
			if (NearLocation(p, Mathf.Min(radius, 28f), 2)) return true;
			foreach (ZNet.PlayerInfo pl in ZNet.instance.GetPlayerList())
				if (Utils.DistanceXZ(pl.m_position, p) < radius + 60f) return true;
			return false;
		}

		// Whether the leg from one point to another can be walked, sampled every 2 m against the
		// natural land: dry and no step steeper than about 30 degrees. Lenient admits what a guest
		// may cross: mountain climbs twice as steep and swamp channels a little under the floor.
		public bool GentleWay(Vec2 from, Vec2 to, bool lenient)
		{
			WorldGenerator wg = WorldGenerator.instance;
			if (wg == null) return false;
			float floor = lenient ? 30f : 31.5f, rise = lenient ? 2.4f : 1.2f;
			int steps = Mathf.Max(1, Mathf.CeilToInt(Vec2.Distance(from, to) / 2f));
			float prev = wg.GetHeight(from.X, from.Z);
			for (int i = 1; i <= steps; i++)
			{
				float t = (float)i / steps;
				float h = wg.GetHeight(from.X + (to.X - from.X) * t, from.Z + (to.Z - from.Z) * t);
				if (h < floor || Mathf.Abs(h - prev) > rise) return false;
				prev = h;
			}
			return true;
		}

		public static float GroundHeight(float x, float z)
		{
			Vector3 p = new Vector3(x, 0f, z);
			float h;
			if (ZoneSystem.instance != null && ZoneSystem.instance.IsZoneLoaded(p) && ZoneSystem.instance.GetGroundHeight(p, out h))
				return h;
			return WorldGenerator.instance.GetHeight(x, z);
		}
	}
}
