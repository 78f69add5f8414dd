namespace Moonmail2
{
    // The macOS share sheet. This build has no share sheet, so nothing offers sharing.
    public static class MM2MacShare
    {
        public static bool Available { get { return false; } }

        public static bool ShareCode(string text)
        {
            return false;
        }
    }
}
