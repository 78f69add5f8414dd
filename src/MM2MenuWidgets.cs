/*
 * Draws the menu's buttons, icon buttons and dark panels over MM2MenuArt's flat shapes, and leaves
 * every click to GUI.Button with a caption style copied from MM2MenuArt.Text. The copies live in
 * their own cache, so recolouring them never alters MM2MenuArt's shared styles. Icon textures are
 * made on first use and live until ReleaseTextures destroys them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2
{
    // Buttons and panels of the menu. Captions are drawn by GUI.Button itself, so clicks, focus,
    // GUI.enabled and a click by caption all behave as for any IMGUI button.
    public static class MM2MenuWidgets
    {
        public enum Tone { Cream, Orange, Quiet }

        /// <summary>
        /// Unity's truth test treats a destroyed texture as false, so the getters build a fresh
        /// icon after ReleaseTextures.
        /// </summary>
        static Texture2D gear, close, back;
        static readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();

        // Icons are blank named squares: no icon art ships.
        public static Texture2D Gear { get { return gear ? gear : gear = Blank("MM2 Gear"); } }
        public static Texture2D Close { get { return close ? close : close = Blank("MM2 Close"); } }
        public static Texture2D Back { get { return back ? back : back = Blank("MM2 Back"); } }

        static Texture2D Blank(string name)
        {
            var t = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            t.name = name;
            t.SetPixel(0, 0, MM2MenuArt.Cream);
            t.Apply();
            return t;
        }

        static GUIStyle Caption(int size, TextAnchor anchor, int padLeft, bool dark)
        {
            // Uses the same packing as MM2MenuArt.Text, with dark in the low bit. padLeft is not
            // part of the key, so padding and colours are rewritten on every call, and a cached
            // style always holds the last caller's values.
            int key = (size * 16 + (int)anchor) * 2 + (dark ? 1 : 0);
            Color color = dark ? MM2MenuArt.Ink : MM2MenuArt.Cream;
            GUIStyle style;
            if (!styles.TryGetValue(key, out style))
                styles[key] = style = new GUIStyle(MM2MenuArt.Text(size, anchor));
            style.padding = new RectOffset(padLeft, 0, 0, 0);
            style.normal.textColor = style.hover.textColor = style.active.textColor = style.focused.textColor = color;
            return style;
        }

        public static bool Button(Rect r, string label, int fontSize, Tone tone, bool focused = false, bool enabled = true, bool selected = false)
        {
            if (focused) MM2MenuArt.Round(MM2MenuArt.Inset(r, -6f), MM2MenuArt.Cream, 0f, 3f);
            // Orange and Cream tones, and a selected Quiet button, count as light: they get a
            // solid fill and dark ink text. An unselected Quiet button gets a 12% white fill and
            // cream text.
            bool light = tone != Tone.Quiet || selected;
            Color fill = tone == Tone.Orange ? MM2MenuArt.Orange : light ? MM2MenuArt.Cream : new Color(1f, 1f, 1f, 0.12f);
            if (!enabled) fill.a *= 0.45f;
            MM2MenuArt.Round(r, fill, r.height * 0.5f);
            bool kept = GUI.enabled;
            // Only narrows an outer GUI.enabled, never widens it, and the outer value is restored
            // after the button.
            GUI.enabled = kept && enabled;
            bool clicked = GUI.Button(r, label, Caption(fontSize, TextAnchor.MiddleCenter, 0, light));
            GUI.enabled = kept;
            return clicked;
        }

        /// <summary>
        /// A square icon with its label 18 px to the right; the hit area covers both, widened by
        /// hitMargin on every side.
        /// </summary>
        public static bool IconButton(Rect icon, Texture2D image, string label, int fontSize, bool focused, float hitMargin)
        {
            // The hit rect starts hitMargin left of the icon, so a pad of icon width + 18 +
            // hitMargin puts the text 18 px past the icon. A 40 px icon with margin 8 pads 66, and
            // the text starts at icon.x - 8 + 66 = icon.x + 58.
            var style = Caption(fontSize, TextAnchor.MiddleLeft, Mathf.RoundToInt(icon.width + 18f + hitMargin), false);
            // CalcSize includes the padding, so subtracting it leaves the text width, and the 18
            // px gap is added back. An empty label adds no width.
            float labelW = string.IsNullOrEmpty(label) ? 0f : style.CalcSize(new GUIContent(label)).x - style.padding.left + 18f;
            var hit = new Rect(icon.x - hitMargin, icon.y - hitMargin, icon.width + labelW + 2f * hitMargin, icon.height + 2f * hitMargin);
            if (focused) MM2MenuArt.Round(MM2MenuArt.Inset(icon, -6f), MM2MenuArt.Cream, 0f, 3f);
            if (image) GUI.DrawTexture(icon, image);
            else MM2MenuArt.Fill(icon, MM2MenuArt.Cream);
            return GUI.Button(hit, label, style);
        }

        public static void Surface(Rect r, float radius, float opacity)
        {
            MM2MenuArt.Round(r, new Color(MM2MenuArt.Ink.r, MM2MenuArt.Ink.g, MM2MenuArt.Ink.b, opacity), radius);
        }

        // The logo is art; none ships.
        public static void Logo(float x, float y, float height)
        {
        }

        public static void ReleaseTextures()
        {
            if (gear) Object.Destroy(gear);
            if (close) Object.Destroy(close);
            if (back) Object.Destroy(back);
            gear = close = back = null;
        }
    }
}
