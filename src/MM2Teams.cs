/*
 * Runs a two-side turn order in which turns alternate between sides and each side cycles
 * round-robin through its living units, tracked by one cursor per side. Advance passes the turn to
 * the other side's next living unit after its cursor, counts the turn and clears the shot flag.
 * CommitShot then lets the active unit's owner fire once per turn. Winner is derived from living
 * counts, and the Friend methods export and restore cursors, turn and living units as plain
 * integers.
 */
using System;

namespace Moonmail2
{
    // Pure two-team initiative queue: side A is units [0..N), side B is [N..2N).
    public sealed class MM2Teams
    {
        /// <summary>
        /// Each cursor holds the side's index of the last unit given a turn; -1 means none yet, so
        /// the next Advance starts at index 0.
        /// </summary>
        readonly bool[] alive; readonly int[] cursor = { -1, -1 };
        public int Size { get; private set; }
        public int Humans { get; private set; }
        public int ActiveUnit { get; private set; }
        public int Turn { get; private set; }
        public bool ShotCommitted { get; private set; }
        public int Count => Size * 2;
        public int ActiveSide => Side(ActiveUnit);
        /// <summary>
        /// Size is capped at 4, so Count is at most 8 and the living bitmask fits easily in an int.
        /// </summary>
        public MM2Teams(int size, int humans) { if (size < 1 || size > 4 || humans < 1 || humans > 4 || humans > size * 2) throw new ArgumentOutOfRangeException(); Size = size; Humans = humans; alive = new bool[Count]; Reset(); }
        public int Side(int unit) { Validate(unit); return unit / Size; }
        /// <summary>
        /// Example with Humans 3 and Size 2: units 0 and 1 belong to player 0, unit 2 to player 1
        /// and unit 3 to player 2; with one human, side B returns -1.
        /// </summary>
        public int Owner(int unit) { int side = Side(unit), index = unit % Size; if (Humans == 1) return side == 0 ? 0 : -1; if (Humans == 2) return side; if (Humans == 3) return side == 0 ? 0 : 1 + (index % 2); return side * 2 + (index % 2); }
        public bool Alive(int unit) { Validate(unit); return alive[unit]; }
        public void KnockOut(int unit) { Validate(unit); alive[unit] = false; }
        public int Living(int side) { if (side < 0 || side > 1) throw new ArgumentOutOfRangeException(nameof(side)); int count = 0; for (int i = side * Size; i < (side + 1) * Size; i++) if (alive[i]) count++; return count; }
        public const int DrawWinner = -2;
        /// <summary>
        /// -1 means play continues; DrawWinner when both sides are wiped out.
        /// </summary>
        public int Winner => Living(0) == 0 ? (Living(1) == 0 ? DrawWinner : 1) : (Living(1) == 0 ? 0 : -1);
        public bool CommitShot(int owner) { if (Winner != -1 || !alive[ActiveUnit] || ShotCommitted || Owner(ActiveUnit) != owner) return false; ShotCommitted = true; return true; }
        /// <summary>
        /// Example with Size 2 from Reset: unit 0 is active with cursors {0, -1}, so side B takes
        /// index 0 (unit 2), then side A takes index 1 (unit 1).
        /// </summary>
        public bool Advance() { if (Winner != -1) return false; int side = 1 - ActiveSide; for (int step = 1; step <= Size; step++) { int candidate = (cursor[side] + step) % Size, unit = side * Size + candidate; if (alive[unit]) { cursor[side] = candidate; ActiveUnit = unit; Turn++; ShotCommitted = false; return true; } } return false; }
        // Copy of each side's round-robin cursor.
        public int[] FriendCursor() { return new[] { cursor[0], cursor[1] }; }
        // Living-unit bitmask (bit u set = unit u alive) over both sides.
        public int FriendAliveMask() { int mask = 0; for (int u = 0; u < Count; u++) if (alive[u]) mask |= 1 << u; return mask; }
        // Rebuild a restored session: the scalars that define the order plus
        // the living mask, validated so a snapshot cannot name a nonsensical queue.
        public void FriendRestore(int activeUnit, int turn, int cursor0, int cursor1, int aliveMask) { Validate(activeUnit); if (turn < 1) throw new ArgumentOutOfRangeException("turn"); if (cursor0 < -1 || cursor0 >= Size || cursor1 < -1 || cursor1 >= Size) throw new ArgumentOutOfRangeException("cursor"); if (aliveMask < 0 || aliveMask >= 1 << Count) throw new ArgumentOutOfRangeException("aliveMask"); for (int u = 0; u < Count; u++) alive[u] = ((aliveMask >> u) & 1) != 0; cursor[0] = cursor0; cursor[1] = cursor1; ActiveUnit = activeUnit; Turn = turn; ShotCommitted = false; }
        /// <summary>
        /// Unit 0 opens turn 1, and cursor[0] = 0 records that, so side A's next turn goes to index
        /// 1.
        /// </summary>
        public void Reset() { for (int i = 0; i < Count; i++) alive[i] = true; cursor[0] = 0; cursor[1] = -1; ActiveUnit = 0; Turn = 1; ShotCommitted = false; }
        // Direct restart support: make the selected unit the opening turn of turn 1.
        public void StartAt(int unit) { Validate(unit); Reset(); int side = Side(unit); cursor[0] = cursor[1] = -1; cursor[side] = unit % Size; ActiveUnit = unit; }
        void Validate(int unit) { if (unit < 0 || unit >= Count) throw new ArgumentOutOfRangeException(nameof(unit)); }
    }
}
