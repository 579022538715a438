/*
 * Builds Color values from int channels, clamping each to 0–255 first so colour arithmetic can
 * never produce out-of-range channel values.
 */
using System.Drawing;

namespace R2LauncherDemo
{
    static class Clr
    {
        /// <summary>
        /// Example: Argb(300, -5, 10) clamps to opaque (255, 0, 10).
        /// </summary>
        static int Clamp(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }
        public static Color Argb(int a, int r, int g, int b) { return Color.FromArgb(Clamp(a), Clamp(r), Clamp(g), Clamp(b)); }
        public static Color Argb(int r, int g, int b) { return Color.FromArgb(255, Clamp(r), Clamp(g), Clamp(b)); }
        public static Color Argb(int a, Color c) { return Color.FromArgb(Clamp(a), c.R, c.G, c.B); }
    }
}
