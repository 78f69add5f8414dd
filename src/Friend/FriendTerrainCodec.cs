using System;

namespace Moonmail2.Friend
{
    /// <summary>
    /// The "mm2t1" payload: standard base64 of big-endian unsigned values, width bytes each.
    /// </summary>
    public static class FriendTerrainCodec
    {
        /// <summary>Throws FormatException for text that is not base64 or a byte count that is
        /// not a multiple of width.</summary>
        public static int[] FromBase64(string text, int width)
        {
            if (width < 1 || width > 4) throw new ArgumentOutOfRangeException(nameof(width));
            byte[] bytes = Convert.FromBase64String(text ?? throw new FormatException("no terrain runs"));
            if (bytes.Length % width != 0) throw new FormatException("terrain runs are not whole values");
            int[] values = new int[bytes.Length / width];
            for (int i = 0, at = 0; i < values.Length; i++)
            {
                int v = 0;
                for (int k = 0; k < width; k++) v = (v << 8) | bytes[at++];
                values[i] = v;
            }
            return values;
        }

        /// <summary>The service's side: each value must fit width bytes unsigned.</summary>
        public static string ToBase64(int[] values, int width)
        {
            if (width < 1 || width > 4) throw new ArgumentOutOfRangeException(nameof(width));
            byte[] bytes = new byte[values.Length * width];
            for (int i = 0; i < values.Length; i++)
            {
                int v = values[i];
                if (width < 4 && (v < 0 || v >> (8 * width) != 0)) throw new ArgumentOutOfRangeException(nameof(values));
                for (int k = width - 1; k >= 0; k--)
                {
                    bytes[i * width + k] = (byte)v;
                    v >>= 8;
                }
            }
            return Convert.ToBase64String(bytes);
        }
    }
}
