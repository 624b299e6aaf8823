/*
 * The launcher's dark colour scheme and its fonts. Callers never dispose the fonts they get, so
 * one font is made for each size and style and kept for the life of the program.
 */
using System.Collections.Generic;
using System.Drawing;

namespace SytaLin.Launcher
{
    internal static class Theme
    {
        public static readonly Color Background = Color.FromArgb(8, 12, 15);
        public static readonly Color Text = Color.FromArgb(236, 232, 222);
        public static readonly Color Muted = Color.FromArgb(144, 137, 112);
        public static readonly Color Amber = Color.FromArgb(240, 183, 48);
        public static readonly Color Green = Color.FromArgb(96, 196, 110);
        public static readonly Color RedBright = Color.FromArgb(226, 64, 52);

        private static readonly Dictionary<string, Font> Fonts = new Dictionary<string, Font>();

        public static Font Font(float size, FontStyle style)
        {
            return Get("Segoe UI", size, style);
        }

        public static Font DisplayFont(float size, FontStyle style)
        {
            return Get("Bahnschrift", size, style);
        }

        private static Font Get(string family, float size, FontStyle style)
        {
            string key = family + "|" + size + "|" + style;
            lock (Fonts)
            {
                Font font;
                if (!Fonts.TryGetValue(key, out font))
                {
                    font = new Font(family, size, style);
                    Fonts[key] = font;
                }
                return font;
            }
        }
    }
}
