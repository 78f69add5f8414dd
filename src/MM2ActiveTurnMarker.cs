using UnityEngine;

namespace Moonmail2
{
    // Down arrow drawn above the active carrier: a warm gradient fill inside a
    // dark keyline.
    public static class MM2ActiveTurnMarker
    {
        /// <summary>
        /// Marker size in GUI pixels; the arrow texture is drawn at six times this.
        /// </summary>
        public const float Width = 32f, Height = 36f, Gap = 5f;
        static Texture2D arrow;

        // Find a spot above the hull that keeps clear of the tags, the power
        // readout and the console.
        public static Rect Place(Rect body, Rect[] tags, bool[] used, int count, Rect power, bool powerShown, in MM2CarrierOverlay.Layout layout)
        {
            float x = Mathf.Clamp(body.center.x - Width / 2f, layout.World.xMin + 8f, layout.World.xMax - Width - 8f);
            Rect r = new Rect(x, body.yMin - Height - Gap, Width, Height);
            // Lifting clear of one tag can land on another, so repeat until the position stops
            // changing, at most 10 times.
            for (int pass = 0; pass < 10; pass++)
            {
                float before = r.y;
                for (int i = 0; i < count; i++) if (used[i] && Near(r, tags[i])) r.y = tags[i].yMin - Height - Gap;
                if (powerShown && Near(r, power)) r.y = power.yMin - Height - Gap;
                if (r.y == before) break;
            }
            if (Clear(r, tags, used, count, power, powerShown, layout)) return r;
            // When the row above the hull is taken, scan upward in three columns
            // (centred, left and right) for a spot with a real gap.
            for (int column = 0; column < 3; column++)
            {
                float offset = column == 0 ? 0f : (column == 1 ? -(Width + 5f) : Width + 5f);
                r.x = Mathf.Clamp(x + offset, layout.World.xMin + 8f, layout.World.xMax - Width - 8f);
                for (int clearance = 0; clearance < 64; clearance++)
                {
                    // Each step climbs one marker height plus 5, capped at 64 steps.
                    r.y = body.yMin - Height - Gap - clearance * (Height + 5f);
                    if (r.y < layout.World.yMin + 8f) break;
                    if (Clear(r, tags, used, count, power, powerShown, layout)) return r;
                }
            }
            // If no column is clear, fall back to just above the hull, kept below the top margin.
            r.x = x; r.y = Mathf.Max(layout.World.yMin + 8f, body.yMin - Height - Gap);
            return r;
        }

        public static bool Clear(Rect r, Rect[] tags, bool[] used, int count, Rect power, bool powerShown, in MM2CarrierOverlay.Layout layout)
        {
            // Keeps an 8 px margin inside the world rectangle.
            if (r.xMin < layout.World.xMin + 8f || r.xMax > layout.World.xMax - 8f ||
                r.yMin < layout.World.yMin + 8f || r.yMax > layout.World.yMax - 8f ||
                layout.OverlapsConsole(r)) return false;
            for (int i = 0; i < count; i++) if (used[i] && Near(r, tags[i])) return false;
            return !powerShown || !Near(r, power);
        }
        /// <summary>
        /// Rects closer than Gap on any side also count as touching.
        /// </summary>
        static bool Near(Rect a, Rect b) { b.xMin -= Gap; b.xMax += Gap; b.yMin -= Gap; b.yMax += Gap; return a.Overlaps(b); }

        public static void Draw(Rect r)
        {
            // IMGUI also calls this for layout and input events; drawing is only needed on
            // Repaint.
            if (Event.current.type != EventType.Repaint) return;
            if (arrow == null) arrow = MakeArrow();
            // Restores the caller's tint even if drawing throws.
            Color old = GUI.color;
            try { GUI.color = Color.white; GUI.DrawTexture(r, arrow); }
            finally { GUI.color = old; }
        }

        // Arrow silhouette at an atlas row (y measured down from the top edge):
        // a shaft, then a head narrowing to the tip. Returns the half-width, or 0
        // outside the silhouette. The fill variant insets the edges so it stays
        // inside the keyline.
        static float HalfWidth(float y, bool outline)
        {
            float inset = outline ? 0f : 2f;
            // The outline spans rows 2 to 34 of the 36-unit frame, and the fill is inset 2 at each
            // end.
            if (y < 2f + inset || y > 34f - inset) return 0f;
            // The head narrows 0.9 per row. For example, the outline at row 25 has a half-width of
            // (34-25)*0.9 = 8.1.
            return y < 17f ? (outline ? 7f : 5f) : Mathf.Max(0f, (34f - y) * 0.9f - inset);
        }

        static Texture2D MakeArrow()
        {
            const int w = 192, h = 216;
            Texture2D t = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                name = "Active carrier down arrow",
                hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            Color32[] col = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Six texels per marker unit; c is measured from the centre column 16.
                    float row = (y + 0.5f) / 6f, c = (x + 0.5f) / 6f - 16f, a = Mathf.Abs(c);
                    float halfO = HalfWidth(row, true), halfF = HalfWidth(row, false);
                    Color p = halfO > 0f && a < halfO ? new Color(0.025f, 0.100f, 0.120f) : Color.clear;
                    if (halfF > 0f && a < halfF) p = Color.Lerp(new Color(1f, .97f, .87f), new Color(1f, .66f, .35f), row / 36f);
                    // Texture rows run bottom-up, so flip them so row 0 is the top edge.
                    col[(h - y - 1) * w + x] = p;
                }
            // No mipmaps, and the CPU-side copy is released after upload.
            t.SetPixels32(col); t.Apply(false, true); return t;
        }

        public static void ChevronRow(Rect r, int row, bool keyline, out Rect left, out Rect right)
        {
            left = right = default(Rect);
            // Rows outside 0 to 35, or outside the silhouette, leave both rects empty.
            if (row < 0 || row >= 36) return;
            float half = HalfWidth(row + .5f, keyline);
            if (half <= 0f) return;
            left = new Rect(r.center.x - half, r.yMin + row, half, 1f);
            right = new Rect(r.center.x, r.yMin + row, half, 1f);
        }
    }
}
