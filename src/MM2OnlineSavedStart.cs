/*
 * Plain mutable holder for a match id, code and seat.
 */
namespace Moonmail2
{
    public sealed class MM2OnlineSavedStart
    {
        public string MatchId = "";
        public string Code = "";
        /// <summary>
        /// Defaults to -1, while both strings default to empty, not null.
        /// </summary>
        public int Seat = -1;
    }
}
