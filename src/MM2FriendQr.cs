using QRCoder;
using UnityEngine;

namespace Moonmail2
{
    // A scannable QR code of an invite link, for screens a phone camera can read.
    public static class MM2FriendQr
    {
        /// <summary>scale pixels per module, quiet zone included; the caller owns the texture.</summary>
        public static Texture2D Texture(string text, int scale)
        {
            using (var generator = new QRCodeGenerator())
            using (QRCodeData data = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            {
                var rows = data.ModuleMatrix;
                int n = rows.Count;
                var pixels = new Color32[n * scale * n * scale];
                var dark = new Color32(0, 0, 0, 255);
                var light = new Color32(255, 255, 255, 255);
                for (int i = 0; i < pixels.Length; i++)
                {
                    int px = i % (n * scale), py = i / (n * scale);
                    // Texture rows run bottom-up; matrix rows top-down.
                    pixels[i] = rows[n - 1 - py / scale][px / scale] ? dark : light;
                }
                var texture = new Texture2D(n * scale, n * scale, TextureFormat.RGBA32, false);
                texture.SetPixels32(pixels);
                texture.Apply(false, false);
                return texture;
            }
        }
    }
}
