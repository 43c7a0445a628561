/*
 * Rng is a seeded xorshift generator whose draws depend only on its stored state. Util adds
 * clamping and stepping helpers, and DiploResult pairs a yes/no outcome with a reason.
 */
using System;

namespace LivingFactions.Core
{
    /// <summary>Deterministic PRNG. All simulation randomness derives from seeds, so
    /// the same inputs always produce the same world.</summary>
    public struct Rng
    {
        /// <summary>
        /// As a struct, a copied Rng carries its own state and replays the same sequence.
        /// </summary>
        private ulong _s;

        /// <summary>
        /// A zero state would make xorshift return zero forever, so zero is swapped for a fixed
        /// nonzero constant.
        /// </summary>
        public Rng(ulong state) { _s = state == 0 ? 0x9E3779B97F4A7C15ul : state; }
        public ulong State { get { return _s; } }

        public ulong NextU64()
        {
            ulong x = _s;
            x ^= x >> 12; x ^= x << 25; x ^= x >> 27;
            _s = x;
            return x * 2685821657736338717ul;
        }

        /// <summary>
        /// Keeps the top 24 bits and divides by 2^24, giving [0, 1).
        /// </summary>
        public float Next() { return (NextU64() >> 40) / (float)(1 << 24); }
        public float Range(float min, float max) { return min + (max - min) * Next(); }
        /// <summary>
        /// Returns 0 for a non-positive bound without advancing the state.
        /// </summary>
        public int Int(int maxExclusive) { return maxExclusive <= 0 ? 0 : (int)(NextU64() % (ulong)maxExclusive); }
        public bool Chance(float p) { return Next() < p; }
    }

    public static class Util
    {
        public static float Clamp(float v, float min, float max) { return v < min ? min : (v > max ? max : v); }
        public static float Clamp01(float v) { return Clamp(v, 0f, 1f); }

        /// <summary>
        /// Steps by at most maxDelta, e.g. v 2, target 5, maxDelta 1 gives 3.
        /// </summary>
        public static float MoveToward(float v, float target, float maxDelta)
        {
            return Math.Abs(target - v) <= maxDelta ? target : v + Math.Sign(target - v) * maxDelta;
        }
    }

    public struct DiploResult
    {
        public bool Ok;
        public string Reason;
        public static DiploResult Yes(string reason) { return new DiploResult { Ok = true, Reason = reason }; }
        public static DiploResult No(string reason) { return new DiploResult { Ok = false, Reason = reason }; }
    }
}
