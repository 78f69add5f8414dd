/*
 * Keeps the two crews being built, with side 0 and side 1 each capped at two distinct carriers.
 * Pick is the checked entry and returns a sentence saying why a pick failed, while Assign, Clear
 * and Remove edit a side directly. The static helpers serve random matches: OfferedCells lists
 * every offered public arena and kind pair, PickCell draws one uniformly, RandomPair draws two
 * different pickable carriers, and ValidCrew checks a finished crew against the roster.
 */
using System;
using System.Collections.Generic;

namespace Moonmail2
{
    /// <summary>
    /// The two crews being picked, two distinct carriers each. Side 0 is Team A, side 1 Team B.
    /// </summary>
    public sealed class MM2CrewSelection
    {
        /// <summary>
        /// Asked only by Pick and RandomPair; ValidCrew checks MM2Roster.Approved instead.
        /// </summary>
        readonly Func<CarrierKind, bool> canPick;
        /// <summary>
        /// A side index other than 0 or 1 throws in every member that takes one.
        /// </summary>
        readonly List<CarrierKind>[] sides = { new List<CarrierKind>(2), new List<CarrierKind>(2) };

        public MM2CrewSelection(Func<CarrierKind, bool> canPick)
        {
            this.canPick = canPick;
        }

        public void Clear()
        {
            sides[0].Clear();
            sides[1].Clear();
        }

        public void Clear(int side) { sides[side].Clear(); }
        public bool Contains(int side, CarrierKind kind) { return sides[side].Contains(kind); }
        public int Count(int side) { return sides[side].Count; }
        public bool Full(int side) { return sides[side].Count == 2; }
        public int SlotOf(int side, CarrierKind kind) { return sides[side].IndexOf(kind); }
        public CarrierKind[] Crew(int side) { return sides[side].ToArray(); }

        /// <summary>Adds a carrier; "" on success, otherwise the sentence saying why not.</summary>
        public string Pick(int side, CarrierKind kind)
        {
            // Checked in this order, so a full side reports that it is full even when the carrier
            // is a duplicate.
            if (Full(side)) return "This crew already has two carriers.";
            if (Contains(side, kind)) return kind + " is already in this crew.";
            if (!canPick(kind)) return kind + " is unavailable. Choose another carrier.";
            sides[side].Add(kind);
            return "";
        }

        public void Assign(int side, CarrierKind[] crew)
        {
            sides[side].Clear();
            // Takes the crew as given, without Pick's checks; a null crew throws after the side
            // has already been cleared.
            sides[side].AddRange(crew);
        }

        public void Remove(int side, int slot)
        {
            // A slot outside the side's range is ignored.
            if (slot >= 0 && slot < sides[side].Count) sides[side].RemoveAt(slot);
        }

        /// <summary>Every cell a crew match may be dealt: each offered public terrain of the arena, or of every public arena for null.</summary>
        public static List<KeyValuePair<string, MM2TerrainKind>> OfferedCells(string arena)
        {
            var cells = new List<KeyValuePair<string, MM2TerrainKind>>();
            // Ordered by arena, then kind; an arena id that is not public yields an empty list.
            foreach (string id in MM2ArenaCatalog.PublicIds)
                if (arena == null || arena == id)
                    foreach (MM2TerrainKind kind in MM2TerrainSelection.PublicKinds)
                        if (MM2TerrainSelection.Offered(id, kind)) cells.Add(new KeyValuePair<string, MM2TerrainKind>(id, kind));
            return cells;
        }

        public static bool PickCell(Random random, List<KeyValuePair<string, MM2TerrainKind>> cells, out string arena, out MM2TerrainKind terrain)
        {
            arena = null;
            terrain = MM2TerrainKind.Standard;
            if (cells == null || cells.Count == 0) return false;
            // Uniform over the list, so an arena with more offered kinds is picked more often.
            var cell = cells[random.Next(cells.Count)];
            arena = cell.Key;
            terrain = cell.Value;
            return true;
        }

        public static CarrierKind[] RandomPair(Random random, Func<CarrierKind, bool> canPick)
        {
            var pool = new List<CarrierKind>();
            foreach (CarrierKind kind in MM2Roster.Selectable) if (canPick(kind)) pool.Add(kind);
            // Null when fewer than two carriers can be picked.
            if (pool.Count < 2) return null;
            int first = random.Next(pool.Count);
            // The second draw skips the first, so the pair is always distinct.
            int second = (first + 1 + random.Next(pool.Count - 1)) % pool.Count;
            return new[] { pool[first], pool[second] };
        }

        public static bool ValidCrew(CarrierKind[] crew)
        {
            // Needs exactly two distinct, defined and approved kinds.
            return crew != null && crew.Length == 2 && crew[0] != crew[1]
                && Enum.IsDefined(typeof(CarrierKind), crew[0]) && Enum.IsDefined(typeof(CarrierKind), crew[1])
                && MM2Roster.Approved(crew[0]) && MM2Roster.Approved(crew[1]);
        }
    }
}
