using System;

namespace Moonmail2
{
    /// <summary>The process arguments, read once.</summary>
    public static class MM2LaunchArgs
    {
        static string[] all;

        public static string[] All
        {
            get
            {
                if (all == null) all = Environment.GetCommandLineArgs();
                return all;
            }
        }

        /// <summary>An exact argument; key=value forms are the caller's.</summary>
        public static bool Has(string flag) => Array.IndexOf(All, flag) >= 0;
    }
}
