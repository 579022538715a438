using System.Drawing;

namespace R2LauncherDemo
{
    /// <summary>
    /// Channels are clamped to 0..255 because Color.FromArgb throws otherwise. Argb(300, -5, 10)
    /// gives (255, 255, 0, 10).
    /// </summary>
    static class Clr
    {
        static int B(int v) { return v < 0 ? 0 : v > 255 ? 255 : v; }
        public static Color Argb(int a, int r, int g, int b) { return Color.FromArgb(B(a), B(r), B(g), B(b)); }
        public static Color Argb(int r, int g, int b) { return Color.FromArgb(255, B(r), B(g), B(b)); }
        public static Color Argb(int a, Color c) { return Color.FromArgb(B(a), c.R, c.G, c.B); }
    }
}
