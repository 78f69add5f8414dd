using System;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// Parcel flight in the z = 0 plane: aim to launch velocity, the closed form of the flight,
    /// the miss test and damage. Plain single-precision arithmetic, so a launch sent as exact bits
    /// flies identically everywhere.
    /// </summary>
    public static class MM2Ballistics
    {
        const float Gravity = 9.8f;
        // Power 100 launches at the duel's top speed.
        const float MaxSpeed = MM2Duel.MaxLaunchSpeed;
        /// <summary>Splash reaches this far from the impact; the crater and the impact burst share it.</summary>
        const float BlastRadius = 2.5f;
        const float DirectDamage = 40f;
        const float SplashMax = 30f;
        // A parcel that hit nothing is given up below this line, this far beside the 0..48
        // arenas, or after this long in the air.
        const float MissFloor = -40f, MissMargin = 40f, MissSeconds = 20f;

        public static bool Finite(float v) { return !float.IsNaN(v) && !float.IsInfinity(v); }

        public static Vector2 Direction(float degrees, int facing)
        {
            float radians = degrees * (MathF.PI / 180f);
            float x = MathF.Cos(radians);
            return new Vector2(facing < 0 ? -x : x, MathF.Sin(radians));
        }

        public static Vector2 Launch(float degrees, float power, int facing)
        {
            return Direction(degrees, facing) * (MaxSpeed * power / 100f);
        }

        public static float EquivalentPower(float speed) { return speed * 100f / MaxSpeed; }

        public static Vector2 Position(Vector2 origin, Vector2 velocity, float t, float wind)
        {
            return new Vector2(origin.x + velocity.x * t + 0.5f * wind * t * t,
                               origin.y + velocity.y * t - 0.5f * Gravity * t * t);
        }

        public static Vector2 Velocity(Vector2 velocity, float t, float wind)
        {
            return new Vector2(velocity.x + wind * t, velocity.y - Gravity * t);
        }

        public static bool Missed(Vector2 position, float flightTime)
        {
            return position.y < MissFloor || position.x < -MissMargin || position.x > 48f + MissMargin || flightTime > MissSeconds;
        }

        /// <summary>HP taken by a body whose centre is distance from the impact.</summary>
        public static float SplashDamage(float distance, bool direct)
        {
            if (direct) return DirectDamage;
            return distance < BlastRadius ? SplashMax * (1f - distance / BlastRadius) : 0f;
        }

        /// <summary>First point of from→to at or below the heightmap, by samples 0.05 apart and bisection.</summary>
        public static bool SweepTerrain(Vector2 from, Vector2 to, Func<float, float> heightAt, out float fraction)
        {
            fraction = 1f;
            if (from.y <= heightAt(from.x)) { fraction = 0f; return true; }
            float length = (to - from).magnitude, samples = MathF.Ceiling(length / 0.05f);
            int count = samples >= 1f ? (samples < 65536f ? (int)samples : 65536) : 1;
            float clear = 0f;
            for (int i = 1; i <= count; i++)
            {
                float t = (float)i / count;
                Vector2 p = from + (to - from) * t;
                if (p.y > heightAt(p.x)) { clear = t; continue; }
                float below = t;
                for (int k = 0; k < 20; k++)
                {
                    float mid = (clear + below) * 0.5f;
                    Vector2 q = from + (to - from) * mid;
                    if (q.y <= heightAt(q.x)) below = mid; else clear = mid;
                }
                fraction = below;
                return true;
            }
            return false;
        }
    }

    /// <summary>A carrier's body for shots: a circle around its centre above the feet.</summary>
    public static class MM2BodyGeometry
    {
        public const float Radius = 1f;
        public const float CenterY = 1.1f;
        public const float Scale = 1f;
        // The parcel leaves this far beyond the body's edge.
        const float MuzzleMargin = 0.25f;

        public static Vector2 Center(Vector3 feet) { return new Vector2(feet.x, feet.y + CenterY); }

        public static Vector2 MuzzleOffset(int facing, Vector2 aim)
        {
            return new Vector2(0f, CenterY) + aim * (Radius + MuzzleMargin);
        }

        /// <summary>
        /// The parcel segment against one body. A segment that starts inside the shooter's own
        /// body is the launch and does not count; one that comes back down on it does.
        /// </summary>
        public static bool SweepShot(Vector2 from, Vector2 to, Vector3 feet, bool isShooter, out float fraction)
        {
            fraction = 1f;
            Vector2 d = to - from, f = from - Center(feet);
            float c = f.x * f.x + f.y * f.y - Radius * Radius;
            if (c <= 0f)
            {
                if (isShooter) return false;
                fraction = 0f;
                return true;
            }
            float a = d.x * d.x + d.y * d.y, b = 2f * (f.x * d.x + f.y * d.y);
            float discriminant = b * b - 4f * a * c;
            if (a <= 0f || discriminant < 0f) return false;
            float t = (-b - MathF.Sqrt(discriminant)) / (2f * a);
            if (t < 0f || t > 1f) return false;
            fraction = t;
            return true;
        }
    }
}
