/*
 * A point or offset on the world's ground plane: X east, Z north, in world units. Its two public
 * fields are what the save file holds, so it carries no other state.
 */
namespace LivingFactions.Core
{
    /// <summary>
    /// A position or direction on the ground, with the arithmetic the simulation needs.
    /// </summary>
    public struct Vec2
    {
        public float X, Z;

        public Vec2(float x, float z) { X = x; Z = z; }

        public static float Distance(Vec2 a, Vec2 b) { return (a - b).Length(); }

        /// <summary>The offset at <paramref name="angle"/> radians from +X toward +Z, so that
        /// Atan2(v.Z, v.X) gives the angle back.</summary>
        public static Vec2 FromAngle(float angle, float dist)
        {
            return new Vec2((float)System.Math.Cos(angle) * dist, (float)System.Math.Sin(angle) * dist);
        }

        public float Length() { return (float)System.Math.Sqrt(X * X + Z * Z); }

        public static Vec2 operator +(Vec2 a, Vec2 b) { return new Vec2(a.X + b.X, a.Z + b.Z); }
        public static Vec2 operator -(Vec2 a, Vec2 b) { return new Vec2(a.X - b.X, a.Z - b.Z); }
        public static Vec2 operator *(Vec2 a, float k) { return new Vec2(a.X * k, a.Z * k); }

        public override string ToString()
        {
            return "(" + X.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + ", "
                + Z.ToString("F0", System.Globalization.CultureInfo.InvariantCulture) + ")";
        }
    }
}
