using System;

namespace Moonmail2
{
    /// <summary>Wind per turn: a pure function of the match seed and the turn, identical on every
    /// device and on the saved-match service.</summary>
    public static class MM2SolarWind
    {
        // Horizontal acceleration per wind level, toward +x.
        const float PerLevel = 0.6f;

        public static int LevelForTurn(int seed, int turn)
        {
            uint h = (uint)seed * 0x9E3779B1u ^ (uint)turn * 0x85EBCA77u;
            h ^= h >> 15; h *= 0x2C1B3C6Du;
            h ^= h >> 12; h *= 0x297A2D39u;
            h ^= h >> 15;
            return (int)(h % 9u) - 4;
        }

        public static float Acceleration(int level) { return level * PerLevel; }
    }

    /// <summary>Sides are unit / teamSize. Opponents block walks; a shot affects opponents and
    /// its own shooter, never a teammate.</summary>
    public static class MM2TeamInteraction
    {
        public static bool BlocksMovement(int mover, int other, int teamSize)
        {
            return other != mover && mover / teamSize != other / teamSize;
        }

        public static bool ShotAffects(int firing, int target, int teamSize)
        {
            return firing == target || firing / teamSize != target / teamSize;
        }
    }

    /// <summary>Spawn x positions on classic arenas, side A from the left and side B mirrored
    /// from the right, inside the walk range 1..47.</summary>
    public static class MM2TeamSpawns
    {
        /// <summary>Each slot takes the flattest spot within 1.5 of its place, the nearest one on a tie.</summary>
        public static float[] Build(int teamSize, Func<float, float> supportAt)
        {
            float[] xs = new float[teamSize * 2];
            for (int i = 0; i < xs.Length; i++)
            {
                float wanted = Place(i, teamSize, 4f, 5f), best = wanted, bestSlope = float.MaxValue;
                for (int k = 0; k <= 12; k++)
                {
                    float x = wanted + ((k & 1) == 0 ? k / 2 : -(k / 2 + 1)) * 0.25f;
                    float slope = Math.Abs(supportAt(x + 0.5f) - supportAt(x - 0.5f));
                    if (slope < bestSlope) { best = x; bestSlope = slope; }
                }
                xs[i] = best;
            }
            return xs;
        }

        // Slot k of side A at start + k * step; side B is its mirror about the arena's middle.
        internal static float Place(int unit, int teamSize, float start, float step)
        {
            float x = start + unit % teamSize * step;
            return unit / teamSize == 0 ? x : 48f - x;
        }
    }

    /// <summary>Fixed spawn x positions for terrains that carry the approved central ridge, on
    /// the flats either side of it.</summary>
    public static class MM2ApprovedRidge
    {
        public static float[] Spawns(int teamSize)
        {
            float[] xs = new float[teamSize * 2];
            for (int i = 0; i < xs.Length; i++) xs[i] = MM2TeamSpawns.Place(i, teamSize, 5f, 4.5f);
            return xs;
        }
    }
}
