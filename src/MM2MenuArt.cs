/*
 * Supplies the menu's fixed colours, a cache of text styles, and helpers that paint flat
 * rectangles and textures through IMGUI. Every helper that changes a shared colour, whether a
 * style's text colour or GUI.color, puts it back after drawing, so an earlier call never tints a
 * later widget.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    // The menu's palette, text styles and plain shapes. No art: shapes are flat colour fills.
    public static class MM2MenuArt
    {
        public static readonly Color Cream = new Color(0.98f, 0.93f, 0.82f);
        public static readonly Color Ink = new Color(0.025f, 0.13f, 0.15f);
        public static readonly Color Orange = new Color(1f, 0.43f, 0.18f);
        public static readonly Color TealDeep = new Color(0.05f, 0.25f, 0.27f);
        public static readonly Color Yellow = new Color(1f, 0.84f, 0.3f);
        public static readonly Color OrangeDeep = new Color(0.75f, 0.25f, 0.06f);

        // No bundled font: styles use the skin's default.
        public static Font UiFont { get { return null; } }

        static readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();

        /// <summary>A shared style per size, anchor and wrap; callers must not change it.</summary>
        public static GUIStyle Text(int size, TextAnchor anchor, bool wrap = false)
        {
            // Packs the three parameters into one int: TextAnchor has nine values, so the anchor
            // fits below 16, and wrap takes the lowest bit. Size 14, MiddleCenter (4) and wrapped
            // gives (224 + 4) * 2 + 1 = 457.
            int key = (size * 16 + (int)anchor) * 2 + (wrap ? 1 : 0);
            GUIStyle style;
            if (!styles.TryGetValue(key, out style))
                styles[key] = style = new GUIStyle
                {
                    font = UiFont, fontSize = size, alignment = anchor, wordWrap = wrap, clipping = TextClipping.Clip
                };
            return style;
        }

        public static void Label(Rect r, string text, GUIStyle style, Color color)
        {
            // The style is a shared cached one, so its colour changes only for this draw.
            Color kept = style.normal.textColor;
            style.normal.textColor = Paint(color);
            GUI.Label(r, text, style);
            style.normal.textColor = kept;
        }

        public static Color Paint(Color c)
        {
            return c;
        }

        public static Rect Inset(Rect r, float d)
        {
            // A negative d grows the rect, as the focus rings do with -6; a d above half the width
            // or height gives a negative size.
            return new Rect(r.x + d, r.y + d, r.width - 2f * d, r.height - 2f * d);
        }

        public static void Fill(Rect r, Color c)
        {
            Color kept = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = kept;
        }

        /// <summary>A flat panel; border above 0 draws only an outline of that width. Corners stay square.</summary>
        public static void Round(Rect r, Color c, float radius, float border = 0f)
        {
            if (border <= 0f) { Fill(r, c); return; }
            // The side strips fill only the space between the top and bottom strips, so each
            // corner is painted once: a 100x40 rect with border 3 gives two 100x3 strips and two
            // 3x34 strips.
            Fill(new Rect(r.x, r.y, r.width, border), c);
            Fill(new Rect(r.x, r.yMax - border, r.width, border), c);
            Fill(new Rect(r.x, r.y + border, border, r.height - 2f * border), c);
            Fill(new Rect(r.xMax - border, r.y + border, border, r.height - 2f * border), c);
        }

        public static void Image(Rect r, Texture tex, ScaleMode mode, float alpha)
        {
            Color kept = GUI.color;
            GUI.color = new Color(kept.r, kept.g, kept.b, kept.a * alpha);
            GUI.DrawTexture(r, tex, mode);
            GUI.color = kept;
        }

        // This class makes no textures.
        public static void ReleaseTextures()
        {
        }
    }
}
