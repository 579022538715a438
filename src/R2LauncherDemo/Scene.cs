/*
 * Paints a layered fantasy landscape into a fixed-size band of a Graphics surface, built once on
 * the first Draw or bitmap request and then reused every frame. Build first tries to compose a
 * picture file named by BackgroundFile; if that fails it paints a procedural scene from value
 * noise, ridges made by midpoint displacement, a fortress, an army and a seal. Either way it
 * yields a back bitmap drawn under the animated layers and a front bitmap drawn over them. Draw
 * stacks back, scrolling smoke and the pulsing seal ring (procedural mode only), front, then the
 * ember particles. Fixed random seeds make every build look the same.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace R2LauncherDemo {
    /// <summary>The concept art as a living dark-fantasy diorama: a layered
    /// painting of mountains under a red sky, a fortress, drifting smoke,
    /// a golden seal and ore-ember particles.</summary>
    internal sealed class Scene {
        /// <summary>
        /// Seal centre in scene coordinates; Draw adds the band's top offset to Y before drawing
        /// the animated ring.
        /// </summary>
        private static readonly PointF Seal = new PointF(470, 196);
        private readonly int w, h;
        /// <summary>
        /// Built lazily by Build and kept for the Scene's lifetime; back == null is the only "not
        /// built yet" test.
        /// </summary>
        private Bitmap back, front, smokeA, smokeB;
        /// <summary>
        /// Read only when Build runs, so changing it after the first Draw or bitmap access has no
        /// effect on this instance.
        /// </summary>
        public static string BackgroundFile;
        /// <summary>
        /// Set only when BuildFromImage succeeds; it suppresses the smoke and seal animation, which
        /// belong to the procedural scene.
        /// </summary>
        private bool usingImage;
        private readonly Embers embers = new Embers(70, 5);

        public Scene(int w, int h) { this.w = w; this.h = h; }

        /// <summary>
        /// t is elapsed time in the same units the drift speeds use; the smoke moves 7 and 4 pixels
        /// per unit of t.
        /// </summary>
        public void Draw(Graphics g, int top, double t) {
            if (back == null) Build();
            // The caller's clip is saved here and restored at the end, so painting stays inside
            // this scene's band. The saved copy is disposed once restored.
            Region clip = g.Clip;
            g.SetClip(new Rectangle(0, top, w, h));
            g.DrawImageUnscaled(back, 0, top);
            if (!usingImage) {
                // The two smoke sheets scroll in opposite directions at different speeds for a
                // parallax feel; smokeB is 80 pixels shorter and starts 40 lower.
                Scroll(g, smokeA, top, t * 7);
                ScrollReverse(g, smokeB, top + 40, t * 4);
                SealRing(g, Seal.X, Seal.Y + top, t);
            }
            g.DrawImageUnscaled(front, 0, top);
            // Embers are confined to the left 660 pixels and at most 470 pixels of height,
            // regardless of the scene size.
            embers.Draw(g, new Rectangle(0, top, 660, Math.Min(h, 470)), t);
            g.Clip = clip; clip.Dispose();
        }

        /// <summary>
        /// Tiles a bitmap leftward: x stays in (-Width, 0] and a second copy fills the gap.
        /// Example: width 1600, off 2000 gives x = -400, with the second copy at 1200.
        /// </summary>
        private static void Scroll(Graphics g, Bitmap b, int y, double off) {
            int x = -(int)(off % b.Width);
            g.DrawImageUnscaled(b, x, y);
            g.DrawImageUnscaled(b, x + b.Width, y);
        }

        /// <summary>
        /// Mirror of Scroll moving rightward: x stays in [-Width, 0). Example: width 1440, off 400
        /// gives x = -1040 and the second copy starts at 400.
        /// </summary>
        private static void ScrollReverse(Graphics g, Bitmap b, int y, double off) {
            int x = (int)(off % b.Width) - b.Width;
            g.DrawImageUnscaled(b, x, y);
            g.DrawImageUnscaled(b, x + b.Width, y);
        }

        /// <summary>
        /// These accessors trigger the same lazy build as Draw, so callers may read them before the
        /// first frame.
        /// </summary>
        public bool UsingImage { get { if (back == null) Build(); return usingImage; } }

        public Bitmap BackBitmap { get { if (back == null) Build(); return back; } }

        public Bitmap FrontBitmap { get { if (back == null) Build(); return front; } }

        // A real background picture, composed cover-fit, optionally framed
        // by a .json file beside it.
        private bool BuildFromImage() {
            // A missing or unset file returns false without logging, so Build falls back to the
            // procedural scene.
            if (string.IsNullOrEmpty(BackgroundFile) || !System.IO.File.Exists(BackgroundFile)) return false;
            try {
                using (Image src = Image.FromFile(BackgroundFile)) {
                    back = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                    // Defaults centre the picture (focus at its middle, placed at the band's
                    // middle) with zoom 1 and a shade of alpha 40.
                    double zoom = 1, fx = 0.5, fy = 0.5;
                    double tx = w / 2.0, ty = h / 2.0;
                    int dim = 40;
                    // Keys absent from the sidecar keep their defaults; a root that is not a JSON
                    // object makes the cast throw, which the catch turns into a fallback.
                    string sidecar = System.IO.Path.ChangeExtension(BackgroundFile, ".json");
                    if (System.IO.File.Exists(sidecar)) {
                        var rows = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer()
                            .DeserializeObject(System.IO.File.ReadAllText(sidecar));
                        object v;
                        if (rows.TryGetValue("zoom", out v)) zoom = Convert.ToDouble(v);
                        if (rows.TryGetValue("focus_x", out v)) fx = Convert.ToDouble(v);
                        if (rows.TryGetValue("focus_y", out v)) fy = Convert.ToDouble(v);
                        if (rows.TryGetValue("target_x", out v)) tx = Convert.ToDouble(v);
                        if (rows.TryGetValue("target_y", out v)) ty = Convert.ToDouble(v);
                        if (rows.TryGetValue("dim", out v)) dim = Convert.ToInt32(v);
                    }
                    using (Graphics g = Graphics.FromImage(back)) {
                        g.Clear(Clr.Argb(8, 5, 5));
                        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        // Cover-fit: the larger of the two axis ratios fills both dimensions, then
                        // zoom scales further. Example: 900x560 band, 1920x1080 picture:
                        // max(0.469, 0.519) = 0.519, so it draws about 996x560.
                        float scale = (float)(Math.Max(w / (double)src.Width, h / (double)src.Height) * zoom);
                        float dw = src.Width * scale, dh = src.Height * scale;
                        // Places the image so the focus fraction of the picture lands on the
                        // target point; in the example x = 450 - 0.5*996 = -48 and y = 0.
                        float x = (float)(tx - fx * dw), y = (float)(ty - fy * dh);
                        // Keeps the picture covering from the left edge to x = 700 and the full
                        // height; an x inside (700 - dw, 0) is left unchanged, so -48 stays -48.
                        x = Math.Min(0, Math.Max(700.0f - dw, x));
                        y = Math.Min(0, Math.Max(h - dh, y));
                        g.DrawImage(src, x, y, dw, dh);
                        // A uniform dark overlay whose alpha comes from the sidecar's dim value.
                        using (SolidBrush shade = new SolidBrush(Clr.Argb(dim, 20, 6, 4))) g.FillRectangle(shade, 0, 0, w, h);
                    }
                }
                front = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
                using (Graphics g = Graphics.FromImage(front)) {
                    // The bottom fade is light on tall windows and nearly opaque on compact ones.
                    int fadeAlpha = h >= 560 ? 120 : 235;
                    Grad(g, new RectangleF(0, h - 200, w, 200), 90, Clr.Argb(0, 5, 4, 4), Clr.Argb(fadeAlpha, 5, 4, 4));
                    if (h < 560) {
                        // compact window: fade into a solid panel on the right
                        Grad(g, new RectangleF(620, 0, 82, h), 0, Clr.Argb(0, 8, 5, 5), Clr.Argb(255, 8, 5, 5));
                        using (SolidBrush b = new SolidBrush(Clr.Argb(8, 5, 5)))
                            g.FillRectangle(b, 700, 0, w - 700, h);
                    }
                    // Left-side darkening (330 px) and a top strip (70 px) are drawn in both
                    // window heights.
                    Grad(g, new RectangleF(0, 0, 330, h), 0, Clr.Argb(150, 5, 4, 4), Clr.Argb(0, 5, 4, 4));
                    Grad(g, new RectangleF(0, 0, w, 70), 90, Clr.Argb(140, 5, 4, 4), Clr.Argb(0, 5, 4, 4));
                }
                usingImage = true;
                return true;
            } catch (Exception ex) { Log.Error("background", ex); return false; }
        }

        private void Build() {
            // Image mode returns early, so smokeA and smokeB stay null; Draw only touches them
            // when usingImage is false.
            if (BuildFromImage()) return;
            back = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            front = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

            // Per-pixel sky: coarse noise n sets red cloud bands, boosted near a radial glow
            // centred at (470, 230) with radii 520 by 300. Example at the centre, glow = 1 and n =
            // 0.85: band = 1, spark about 0.60, so red is about 8 + 120 + 72 = 200 plus a small
            // warm term.
            Paint(back, delegate(int x, int y) {
                double n = Noise.Fbm(x / 210.0, y / 150.0, 5, 0, 7);
                double warm = Noise.Fbm(x / 70.0 + 30, y / 60.0, 3, 0, 11);
                double dx = (x - 470) / 520.0, dy = (y - 230) / 300.0;
                double glow = Math.Max(0, 1 - Math.Sqrt(dx * dx + dy * dy));
                // Squaring the falloff concentrates the light near the centre; a pixel halfway out
                // gets 0.25 rather than 0.5.
                glow *= glow;
                double band = Smooth(0.38, 0.85, n) * (0.35 + 0.65 * glow) + warm * 0.05 * glow;
                double spark = Smooth(0.72, 0.95, n) * glow * glow;
                double r = 8 + 120 * band + 120 * spark, g = 5 + 14 * band + 70 * spark, b = 6 + 14 * band + 10 * spark;
                return Clr.Argb(255, Clamp(r), Clamp(g), Clamp(b));
            });

            using (Graphics g = Graphics.FromImage(back)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                // light shafts falling from the sky
                Random rr = new Random(7);
                for (int k = 0; k < 6; k++) {
                    float x = 330 + k * 34 + rr.Next(-8, 8);
                    PointF[] shaft = { new PointF(x, 0), new PointF(x + 10, 0),
                        new PointF(x + 170, h), new PointF(x + 110, h) };
                    using (LinearGradientBrush hb = new LinearGradientBrush(new RectangleF(0, 0, 10, h),
                        Clr.Argb(22 + rr.Next(14), 255, 200, 120), Clr.Argb(0, 255, 200, 120), 90)) g.FillPolygon(hb, shaft);
                }
                SealStatic(g, Seal.X, Seal.Y);
                // Drawing order sets depth: mid ridge, fortress sitting on that ridge at x = 580,
                // near ridge in front of it, then the army along the near ridge from x = 430 to
                // 660.
                PointF[] midRidge = Mountains(g, h * 0.64f, 60, new Random(4),
                    Clr.Argb(255, 22, 10, 11), Clr.Argb(110, 220, 80, 40));
                Fortress(g, 520, RidgeY(midRidge, 580) + 6);
                PointF[] nearRidge = Mountains(g, h * 0.72f, 50, new Random(5),
                    Clr.Argb(255, 14, 8, 9), Clr.Argb(120, 200, 60, 40));
                Army(g, nearRidge, 430f, 660, new Random(12), Clr.Argb(255, 14, 8, 9));
                // Grain is added after all back layers so it covers the shafts and ridges too.
                Dither(back, 3);
            }

            using (Graphics g = Graphics.FromImage(front)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                PointF[] foreRidge = Mountains(g, h * 0.88f, 46, new Random(9),
                    Clr.Argb(255, 7, 5, 6), Clr.Argb(90, 230, 120, 60));
                // Reuses seed 12, so the foreground army repeats the near army's spacing and gear
                // choices but follows the lower foreground ridge over a longer span.
                Army(g, foreRidge, 150f, 660, new Random(12), Clr.Argb(255, 7, 5, 6));
                // A one-pixel gold line near the bottom edge that fades in, peaks at 55% across
                // and fades out over 640 px.
                using (LinearGradientBrush lb = new LinearGradientBrush(new RectangleF(0, 0, 640, 1),
                    Color.Black, Color.Black, 0f) {
                    InterpolationColors = new ColorBlend {
                        Colors = new[] { Clr.Argb(0, C.Gold), Clr.Argb(90, C.Gold), Clr.Argb(0, C.Gold) },
                        Positions = new[] { 0.0f, 0.55f, 1.0f }
                    }
                }) g.FillRectangle(lb, 0, h - 2, 640, 1);
                Grad(g, new RectangleF(0, h - 170, w, 170), 90, Clr.Argb(0, 5, 4, 4), Clr.Argb(235, 5, 4, 4));
                Grad(g, new RectangleF(600, 0, w - 600, h), 0, Clr.Argb(0, 5, 4, 4), Clr.Argb(230, 5, 4, 4));
                Grad(g, new RectangleF(0, 0, 280, h), 0, Clr.Argb(190, 5, 4, 4), Clr.Argb(0, 5, 4, 4));
                Grad(g, new RectangleF(0, 0, w, 70), 90, Clr.Argb(150, 5, 4, 4), Clr.Argb(0, 5, 4, 4));
            }

            // Widths are multiples of 160 so SmokeLayer's noise wraps exactly at the bitmap edge
            // for seamless scrolling.
            smokeA = SmokeLayer(1600, h, 21, 150, Clr.Argb(150, 40, 30));
            smokeB = SmokeLayer(1440, h - 80, 33, 90, Clr.Argb(120, 30, 26));
        }

        private static Bitmap SmokeLayer(int sw, int sh, int seed, int maxAlpha, Color c) {
            Bitmap b = new Bitmap(sw, sh, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            // Noise x runs from 0 to sw/160, so wrapping the lattice at period = sw/160 makes the
            // left and right edges match; 1600 gives period 10. The wrap only matches the bitmap
            // width when sw is a multiple of 160.
            int period = sw / 160;
            Paint(b, delegate(int x, int y) {
                double n = Noise.Fbm(x / 160.0, y / 120.0, 4, period, seed);
                // Sine fade is 0 at the top and bottom rows and 1 in the middle, so the sheet has
                // no hard horizontal edges.
                double fade = Math.Sin(Math.PI * y / sh);
                return Clr.Argb(Clamp(Smooth(0.5, 0.85, n) * fade * maxAlpha), c);
            });
            return b;
        }

        /// <summary>
        /// Static part of the seal: four rings (radii 170, 162, 112, 60), twelve spokes every 30°
        /// from 60 to 162, two triangles on radius 112 and four outward-pointing diamonds.
        /// </summary>
        private static void SealStatic(Graphics g, float cx, float cy) {
            using (Pen gold = new Pen(Clr.Argb(70, 230, 186, 110), 1.2f)) {
                g.DrawEllipse(gold, cx - 170, cy - 170, 340, 340);
                g.DrawEllipse(gold, cx - 162, cy - 162, 324, 324);
            }
            using (Pen thin = new Pen(Clr.Argb(55, 230, 186, 110), 1)) {
                g.DrawEllipse(thin, cx - 112, cy - 112, 224, 224);
                g.DrawEllipse(thin, cx - 60, cy - 60, 120, 120);
            }
            using (Pen rune = new Pen(Clr.Argb(40, 230, 186, 110), 1))
                for (int i = 0; i < 12; i++) {
                    double a = i * Math.PI / 6;
                    g.DrawLine(rune, cx + (float)Math.Cos(a) * 60, cy + (float)Math.Sin(a) * 60,
                        cx + (float)Math.Cos(a) * 162, cy + (float)Math.Sin(a) * 162);
                }
            using (Pen tri = new Pen(Clr.Argb(60, 230, 186, 110), 1.2f))
                for (int r = 0; r < 2; r++) {
                    PointF[] pts = new PointF[3];
                    for (int p = 0; p < 3; p++) {
                        // The second triangle is rotated 60°, so the pair forms a six-pointed star
                        // inscribed in the 112 ring.
                        double a = -Math.PI / 2 + r * Math.PI / 3 + p * 2 * Math.PI / 3;
                        pts[p] = new PointF(cx + (float)Math.Cos(a) * 112, cy + (float)Math.Sin(a) * 112);
                    }
                    g.DrawPolygon(tri, pts);
                }
            using (SolidBrush gold = new SolidBrush(Clr.Argb(90, 240, 200, 130)))
                for (int i = 0; i < 4; i++) {
                    double a = i * Math.PI / 2;
                    // Each diamond sits at radius 176 on an axis, reaching 12 px outward, 6 px
                    // inward and 4 px to each side.
                    float ex = cx + (float)Math.Cos(a) * 176, ey = cy + (float)Math.Sin(a) * 176;
                    g.FillPolygon(gold, new[] {
                        new PointF(ex + (float)Math.Cos(a) * 12, ey + (float)Math.Sin(a) * 12),
                        new PointF(ex + (float)Math.Cos(a + Math.PI / 2) * 4, ey + (float)Math.Sin(a + Math.PI / 2) * 4),
                        new PointF(ex - (float)Math.Cos(a) * 6, ey - (float)Math.Sin(a) * 6),
                        new PointF(ex - (float)Math.Cos(a + Math.PI / 2) * 4, ey - (float)Math.Sin(a + Math.PI / 2) * 4) });
                }
        }

        private static void SealRing(Graphics g, float cx, float cy, double t) {
            // pulse swings between 0 and 1, completing a cycle every 2π/1.6 ≈ 3.9 units of t; it
            // drives both glow and tick alpha.
            float pulse = (float)(0.5 + 0.5 * Math.Sin(t * 1.6));
            Art.Glow(g, cx - 120, cy - 120, 240, 240, Clr.Argb((int)(28 + 36 * pulse), 220, 70, 40));
            Art.Glow(g, cx - 50, cy - 50, 100, 100, Clr.Argb((int)(30 + 40 * pulse), 255, 190, 110));
            using (Pen p = new Pen(Clr.Argb((int)(60 + 60 * pulse), 236, 192, 116), 1.2f))
                for (int k = 0; k < 72; k++) {
                    double a = k * Math.PI / 36 + t * 0.05;
                    // 72 ticks every 5°; every sixth (each 30°) starts at 146 instead of 154, so
                    // it is longer. The ring turns slowly forward with t.
                    float from = k % 6 == 0 ? 146 : 154;
                    g.DrawLine(p, cx + (float)Math.Cos(a) * from, cy + (float)Math.Sin(a) * from,
                        cx + (float)Math.Cos(a) * 160, cy + (float)Math.Sin(a) * 160);
                }
            using (Pen p = new Pen(Clr.Argb((int)(40 + 50 * pulse), 236, 192, 116), 1))
                for (int k = 0; k < 24; k++) {
                    // The inner 24 ticks rotate the opposite way, slightly faster, giving
                    // counter-rotating rings.
                    double a = k * Math.PI / 12 - t * 0.08;
                    g.DrawLine(p, cx + (float)Math.Cos(a) * 100, cy + (float)Math.Sin(a) * 100,
                        cx + (float)Math.Cos(a) * 108, cy + (float)Math.Sin(a) * 108);
                }
        }

        private static void Fortress(Graphics g, float x, float baseY) {
            Art.Glow(g, x - 130, baseY - 150, 330, 200, Clr.Argb(150, 230, 80, 30));
            Art.Glow(g, x - 40, baseY - 90, 160, 110, Clr.Argb(150, 255, 150, 60));
            using (SolidBrush silh = new SolidBrush(Clr.Argb(255, 20, 10, 10))) {
                g.FillRectangle(silh, x, baseY - 30, 120, 34);
                for (int i = 0; i < 14; i++) g.FillRectangle(silh, x + i * 8.6f, baseY - 35, 5, 6);
                // Each entry is {x offset from the wall, height, width}; the tower is drawn from
                // baseY upward and gets three merlons on top.
                float[][] towers = { new[] { -8f, 54f, 16f }, new[] { 26f, 92f, 20f }, new[] { 58f, 70f, 16f },
                    new[] { 92f, 60f, 16f }, new[] { 116f, 44f, 14f } };
                foreach (float[] t in towers) {
                    g.FillRectangle(silh, x + t[0], baseY - t[1], t[2], t[1]);
                    for (int i = 0; i < 3; i++) g.FillRectangle(silh, x + t[0] + i * t[2] / 3, baseY - t[1] - 5, t[2] / 5, 5);
                }
                g.FillPolygon(silh, new[] {
                    new PointF(x + 92, baseY - 60), new PointF(x + 100, baseY - 72),
                    new PointF(x + 108, baseY - 64), new PointF(x + 108, baseY - 60) });
            }
            // Fixed seed keeps the twelve lit windows in the same places on every build.
            Random r = new Random(3);
            for (int i = 0; i < 12; i++) {
                float wx = x + r.Next(0, 120), wy = baseY - r.Next(8, 80);
                Art.Glow(g, wx - 5, wy - 5, 12, 12, Clr.Argb(160, 255, 140, 50));
                using (SolidBrush win = new SolidBrush(Clr.Argb(255, 255, 190, 90)))
                    g.FillRectangle(win, wx, wy, 2, 3);
            }
            // Nine dark puffs rise 26 px apart, grow, and drift left faster as k grows (offset 6k
            // - 2k²); alpha drops by 10 per puff from 120.
            for (int k = 0; k < 9; k++)      // smoke
                Art.Glow(g, x + 20 + k * 6 - k * k * 2, baseY - 110 - k * 26, 70 + k * 12, 40 + k * 6,
                    Clr.Argb(Math.Max(20, 120 - k * 10), 8, 5, 5));
        }

        /// <summary>
        /// Each figure draws a varying number of random values, so with a fixed seed any change to
        /// the draw order or count shifts every later figure.
        /// </summary>
        private static void Army(Graphics g, PointF[] ridge, float x0, float x1, Random r, Color c) {
            using (SolidBrush b = new SolidBrush(c))
            using (Pen pk = new Pen(c, 1.4f))
            using (SolidBrush fl = new SolidBrush(Clr.Argb(200, 255, 200, 120)))
            for (float x = x0; x < x1; x += 5 + (float)r.NextDouble() * 6) {
                float y = RidgeY(ridge, x) + 2;
                float h = 13 + (float)r.NextDouble() * 6;
                g.FillPolygon(b, new[] { new PointF(x - 3.5f, y), new PointF(x - 2.5f, y - h + 4),
                    new PointF(x + 2.5f, y - h + 4), new PointF(x + 3.5f, y) });
                g.FillEllipse(b, x - 2.3f, y - h - 0.5f, 4.6f, 4.6f);
                // About one figure in three gets a shield, seven in ten a spear with a light tip,
                // and one in fourteen a red banner 30 px above the head.
                if (r.Next(3) == 0) g.FillEllipse(b, x + 1.5f, y - h + 5, 5, 7);
                if (r.Next(10) < 7) {
                    float lean = (float)(r.NextDouble() * 6 - 1.5);
                    float len = h + 14 + (float)r.NextDouble() * 8;
                    g.DrawLine(pk, x + 2, y - 3, x + 2 + lean, y - len);
                    g.FillPolygon(fl, new[] { new PointF(x + 2 + lean, y - len - 4),
                        new PointF(x + 3.2f + lean, y - len + 1), new PointF(x + 0.8f + lean, y - len + 1) });
                }
                if (r.Next(14) == 0) {
                    float fy = y - h - 30;
                    g.DrawLine(pk, x, y - 4, x, fy);
                    using (SolidBrush banner = new SolidBrush(Clr.Argb(255, 120, 18, 20)))
                        g.FillPolygon(banner, new[] { new PointF(x, fy), new PointF(x + 16, fy + 2),
                            new PointF(x + 12, fy + 7), new PointF(x + 17, fy + 12), new PointF(x, fy + 11) });
                }
            }
        }

        /// <summary>
        /// Linear interpolation on the first segment whose right end reaches x; positions past the
        /// last point return its Y, and positions before the first extrapolate along the first
        /// segment. Example: x = 580 lies between points 77 (579.5) and 78 (587.2).
        /// </summary>
        private static float RidgeY(PointF[] ridge, float x) {
            for (int i = 1; i < ridge.Length; i++)
                if (ridge[i].X >= x) {
                    PointF a = ridge[i - 1], c = ridge[i];
                    // The Math.Max keeps the division finite when two points share an X.
                    return a.Y + (c.Y - a.Y) * (x - a.X) / Math.Max(1, c.X - a.X);
                }
            return ridge[ridge.Length - 1].Y;
        }

        private static PointF[] Mountains(Graphics g, float baseY, float amp, Random r, Color fill, Color rim) {
            // seg must be a power of two so repeated halving of span visits every index exactly
            // once.
            int seg = 128;
            double[] heights = new double[seg + 1];
            heights[0] = r.NextDouble(); heights[seg] = r.NextDouble();
            double step = 1.0;
            for (int span = seg; span > 1; span /= 2) {           // midpoint displacement
                for (int i = 0; i < seg; i += span)
                    heights[i + span / 2] = (heights[i] + heights[i + span]) / 2 + (r.NextDouble() - 0.5) * step;
                // Each level's random displacement is 0.58 of the previous one, so detail shrinks
                // at finer scales.
                step *= 0.58;
            }
            double lo = double.MaxValue, hi = double.MinValue;
            foreach (double v in heights) { lo = Math.Min(lo, v); hi = Math.Max(hi, v); }
            List<PointF> pts = new List<PointF>();
            for (int i = 0; i <= seg; i++) {
                float x = -10 + 980 * i / (float)seg;
                // Heights are normalised to 0..1, so the highest point sits at baseY - amp and the
                // lowest at baseY.
                float y = baseY - (float)((heights[i] - lo) / (hi - lo)) * amp;
                pts.Add(new PointF(x, y));
            }
            PointF[] ridge = pts.ToArray();
            // Two points far below close the polygon so the fill covers everything under the
            // ridge.
            pts.Add(new PointF(970, 2000)); pts.Add(new PointF(-10, 2000));
            using (SolidBrush b = new SolidBrush(fill)) g.FillPolygon(b, pts.ToArray());
            for (int i = 1; i < ridge.Length; i++) {              // rim light from the seal
                float dx = Math.Abs(ridge[i].X - 470);
                // Rim alpha falls off with horizontal distance from the seal's x (470), bottoming
                // out at 10% beyond 342 px. Example: rim alpha 110 at 190 px away gives 55.
                float a = Math.Max(0.1f, 1 - dx / 380);
                using (Pen p = new Pen(Clr.Argb((int)(rim.A * a), rim), 1.2f))
                    g.DrawLine(p, ridge[i - 1], ridge[i]);
            }
            return ridge;
        }

        /// <summary>
        /// Smoothstep: 0 below a, 1 above b, an S-curve between; at the midpoint it returns 0.5.
        /// </summary>
        private static double Smooth(double a, double b, double x) {
            double t = Math.Max(0, Math.Min(1, (x - a) / (b - a)));
            return t * t * (3 - 2 * t);
        }

        /// <summary>
        /// Truncates toward zero after limiting to 0..255, so 254.9 becomes 254.
        /// </summary>
        private static int Clamp(double v) { return (int)Math.Max(0, Math.Min(255, v)); }

        /// <summary>
        /// Fills a whole 32bpp premultiplied bitmap from f in one copy; the bytes are laid out
        /// blue, green, red, alpha.
        /// </summary>
        private static void Paint(Bitmap bmp, Func<int, int, Color> f) {
            Rectangle rc = new Rectangle(0, 0, bmp.Width, bmp.Height);
            System.Drawing.Imaging.BitmapData d = bmp.LockBits(rc, System.Drawing.Imaging.ImageLockMode.WriteOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            byte[] px = new byte[d.Stride * bmp.Height];
            for (int y = 0; y < bmp.Height; y++)
                for (int x = 0; x < bmp.Width; x++) {
                    Color c = f(x, y);
                    int o = y * d.Stride + x * 4;
                    // Premultiplies each channel by alpha. Example: red 200 at alpha 128 stores
                    // 200*128/255 = 100.
                    px[o] = (byte)(c.B * c.A / 255); px[o + 1] = (byte)(c.G * c.A / 255);
                    px[o + 2] = (byte)(c.R * c.A / 255); px[o + 3] = c.A;
                }
            System.Runtime.InteropServices.Marshal.Copy(px, 0, d.Scan0, px.Length);
            bmp.UnlockBits(d);
        }

        /// <summary>
        /// The brush rectangle extends half a pixel above and below the fill so its first and last
        /// rows stay inside the gradient rather than on its border, where GDI+ tiling could pick up
        /// the opposite colour.
        /// </summary>
        private static void Grad(Graphics g, RectangleF r, float angle, Color a, Color b) {
            using (LinearGradientBrush br = new LinearGradientBrush(
                new RectangleF(r.X, r.Y - 0.5f, r.Width, r.Height + 1), a, b, angle))
                g.FillRectangle(br, r);
        }

        /// <summary>
        /// Adds the same random offset in -amount..amount to blue, green and red of each pixel;
        /// fixed seed 1 keeps the grain identical between builds.
        /// </summary>
        private static void Dither(Bitmap bmp, int amount) {
            Rectangle rc = new Rectangle(0, 0, bmp.Width, bmp.Height);
            System.Drawing.Imaging.BitmapData d = bmp.LockBits(rc, System.Drawing.Imaging.ImageLockMode.ReadWrite,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            byte[] px = new byte[d.Stride * bmp.Height];
            System.Runtime.InteropServices.Marshal.Copy(d.Scan0, px, 0, px.Length);
            Random r = new Random(1);
            for (int i = 0; i < px.Length; i += 4) {
                int n = r.Next(-amount, amount + 1);
                // Channels are limited to the pixel's alpha because premultiplied colour values
                // may not exceed it.
                for (int k = 0; k < 3; k++) px[i + k] = (byte)Math.Max(0, Math.Min(px[i + 3], px[i + k] + n));
            }
            System.Runtime.InteropServices.Marshal.Copy(px, 0, d.Scan0, px.Length);
            bmp.UnlockBits(d);
        }
    }

    internal static class Noise {
        private static double Hash(int x, int y, int seed) {
            // Integer multiplication wraps around in C#'s default unchecked context; the mask and
            // division map the result to 0..1.
            int n = x * 374761393 + y * 668265263 + seed * 144269504;
            n = (n ^ (n >> 13)) * 1274126177;
            return ((n ^ (n >> 16)) & 0x7fffffff) / (double)int.MaxValue;
        }

        /// <summary>
        /// Value noise: random values at integer lattice points blended with smoothstep weights u
        /// and v. Only x is wrapped by period; y is never wrapped.
        /// </summary>
        private static double Value(double x, double y, int period, int seed) {
            int xi = (int)Math.Floor(x), yi = (int)Math.Floor(y);
            double fx = x - xi, fy = y - yi;
            int xi1 = xi + 1;
            if (period > 0) {
                // Keeps the wrapped index non-negative: xi = -1 with period 10 becomes 9.
                xi = ((xi % period) + period) % period;
                xi1 = ((xi1 % period) + period) % period;
            }
            double u = fx * fx * (3 - 2 * fx), v = fy * fy * (3 - 2 * fy);
            double a = Hash(xi, yi, seed), b = Hash(xi1, yi, seed),
                   c = Hash(xi, yi + 1, seed), d = Hash(xi1, yi + 1, seed);
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }

        /// <summary>
        /// Sums octaves with halving amplitude and doubling frequency, then divides by the
        /// amplitude total so the result stays in Value's 0..1 range.
        /// </summary>
        public static double Fbm(double x, double y, int octaves, int period, int seed) {
            double v = 0, amp = 0.5, total = 0;
            for (int k = 0; k < octaves; k++) {
                // Shifting the seed by 31 per octave gives each octave its own lattice values.
                v += amp * Value(x, y, period, seed + k * 31);
                total += amp; amp *= 0.5; x *= 2; y *= 2;
                // Doubling period with the coordinates keeps every octave wrapping at the same
                // world width.
                if (period > 0) period *= 2;
            }
            return v / total;
        }
    }

    internal static class Art {
        public static void Glow(Graphics g, float x, float y, float w, float h, Color c) {
            // Ellipses under one pixel or fully transparent colours draw nothing.
            if (w < 1 || h < 1 || c.A == 0) return;
            using (GraphicsPath p = new GraphicsPath()) {
                p.AddEllipse(x, y, w, h);
                // The path gradient fades from the colour at the centre to fully transparent at
                // the ellipse edge.
                using (PathGradientBrush b = new PathGradientBrush(p) {
                    CenterColor = c, SurroundColors = new[] { Clr.Argb(0, c) } })
                    g.FillPath(b, p);
            }
        }
    }

    /// <summary>Ore embers: the diorama's own particles, drifting up the frame.</summary>
    internal sealed class Embers {
        /// <summary>
        /// Per-particle parameters fixed at construction; Draw derives each position purely from t,
        /// so no state changes between frames.
        /// </summary>
        private readonly float[] x0, speed, sway, size, offs;
        private readonly int[] hue;

        public Embers(int n, int seed) {
            Random r = new Random(seed);
            x0 = new float[n]; speed = new float[n]; sway = new float[n]; size = new float[n];
            offs = new float[n]; hue = new int[n];
            for (int i = 0; i < n; i++) {
                // Even-indexed embers start between x = 280 and 640, clustering near the seal; odd
                // ones spread over 0..660.
                x0[i] = i % 2 == 0 ? 280 + (float)r.NextDouble() * 360 : (float)r.NextDouble() * 660;
                speed[i] = 14 + (float)r.NextDouble() * 36;
                sway[i] = 6 + (float)r.NextDouble() * 18;
                size[i] = 0.9f + (float)r.NextDouble() * 1.8f;
                offs[i] = (float)r.NextDouble() * 1000;
                // Added to the green channel in Draw, moving the tint from red toward orange.
                hue[i] = r.Next(100);   // red → orange
            }
        }

        public void Draw(Graphics g, Rectangle area, double t) {
            for (int i = 0; i < x0.Length; i++) {
                // Distance risen, wrapping every Height + 40 pixels so embers restart below the
                // bottom. Example: a 470-tall area cycles every 510 px.
                float lifeS = (float)((t * speed[i] + offs[i]) % (area.Height + 40));
                float y = area.Bottom - lifeS;
                float x = area.X + x0[i] + (float)Math.Sin((t + offs[i]) * 1.3) * sway[i];
                float life = lifeS / (area.Height + 40);
                // Alpha follows a sine over the lifetime, 0 at birth and death and 220 at the
                // midpoint; near-invisible embers are skipped.
                int a = (int)(220 * Math.Sin(Math.PI * life));
                if (a <= 4) continue;
                float s = size[i];
                // A soft halo 1.4 times the size at a quarter of the alpha sits under a brighter,
                // yellower core.
                using (SolidBrush glow = new SolidBrush(Clr.Argb(a / 4, 255, 70 + hue[i], 30)))
                    g.FillEllipse(glow, x - s * 1.4f, y - s * 1.4f, s * 2.8f, s * 2.8f);
                using (SolidBrush core = new SolidBrush(Clr.Argb(a, 255, 150 + hue[i], 90)))
                    g.FillEllipse(core, x - s / 2, y - s / 2, s, s);
            }
        }
    }
}
