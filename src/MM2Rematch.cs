using System;
using System.Collections.Generic;

namespace Moonmail2
{
    // Which cell an offline rematch moves to: never the cell just played, and not a recent one
    // while any other is left.
    public static class MM2RematchRotation
    {
        public static string Key(string arena, MM2TerrainKind terrain)
        {
            return MM2TerrainSelection.CellId(arena, terrain);
        }

        /// <summary>
        /// Tier 0: a fresh cell in another arena; 1: a fresh cell in the same arena; -1: any cell
        /// but the current one, at random, when every other is recent. False when none is left.
        /// </summary>
        public static bool Pick(List<KeyValuePair<string, MM2TerrainKind>> cells, string fromKey, IList<string> recent,
            Random random, out KeyValuePair<string, MM2TerrainKind> cell, out int tier)
        {
            string fromArena = fromKey == null ? "" : fromKey.Substring(0, Math.Max(0, fromKey.IndexOf("--", StringComparison.Ordinal)));
            var fresh = cells.FindAll((c) => Key(c.Key, c.Value) != fromKey && !recent.Contains(Key(c.Key, c.Value)));
            var away = fresh.FindAll((c) => c.Key != fromArena);
            var any = cells.FindAll((c) => Key(c.Key, c.Value) != fromKey);
            var pool = away.Count > 0 ? away : fresh.Count > 0 ? fresh : any;
            tier = away.Count > 0 ? 0 : fresh.Count > 0 ? 1 : -1;
            cell = pool.Count > 0 ? pool[random.Next(pool.Count)] : default(KeyValuePair<string, MM2TerrainKind>);
            return pool.Count > 0;
        }
    }

    public static class MM2MatchResult
    {
        /// <summary>The line under the result's Rematch button in a shared match.</summary>
        public static string OnlineRematchNote { get; set; } = "Any player can start a rematch.";
    }
}
