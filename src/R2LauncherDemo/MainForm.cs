/*
 * Runs a game launcher window that paints nearly everything itself on one double-buffered surface:
 * a background scene, the title bar, a notice box, a login and route panel, and a bottom status
 * strip with a progress bar. Only eight real child controls sit on top of that surface. A 40 ms
 * timer calls Tick, which advances the shared phase clock used by every animation, runs a
 * simulated update and install state machine in demo mode, and repaints. In live mode a background
 * Engine thread loads the config, pings relays, fetches and hash-checks a manifest and runs the
 * updater, and every state change it makes goes back to the UI thread through Ui. Each paint
 * rebuilds the list of clickable hot regions that the mouse handlers hit-test, and self-check
 * issues can block the start button and show a banner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace R2LauncherDemo {
    /// <summary>启动器主窗口：演示模式 / 实际模式（更新、测速、登录、自检）。</summary>
    internal sealed class MainForm : Form {
        /// <summary>
        /// A clickable area recorded while painting: R is the rectangle tested by HitTest, Do runs
        /// on a left click, and Id is compared with hoverId so the painter can draw the hover look.
        /// </summary>
        private sealed class Hot { public Rectangle R; public Action Do; public string Id; }

        // ------- Geometry -------
        public const int W = 960, H = 600, TitleH = 44, HeroBottom = 508;
        /// <summary>
        /// Login panel area in form pixels. It is also the region invalidated when node or pick
        /// text changes, and the crop that BuildPanelImage prepares a background for.
        /// </summary>
        private static readonly Rectangle PanelRect = new Rectangle(652, 60, 290, 436);
        /// <summary>
        /// Notice box area; DrawNotices lays four rows of 30 px at a 31 px pitch starting 48 px
        /// below its top, so the last row ends at 48 + 3*31 + 30 = 171, inside the 176 px height.
        /// </summary>
        private static readonly Rectangle NoticeRect = new Rectangle(24, 318, 372, 176);

        // 演示用补丁文件
        private static readonly string[] PatchFiles = { "gui/gui.rfs", "etc/etc.rfs", "etc/etc1.rfs", "CrashReporter_r.dll", "R2.ver" };
        /// <summary>
        /// Parallel to PatchFiles: entry i is the size in MB of PatchFiles[i]. The constructor sums
        /// them into totalMB (48.2 + 10.1 + 10.1 + 0.9 + 0.1 = 69.4), and DrawBottom walks the
        /// running totals to find which demo file is downloading.
        /// </summary>
        private static readonly double[] PatchMB = { 48.2, 10.1, 10.1, 0.9, 0.1 };

        // 公告预览条目（演示用）
        private static readonly string[,] Notices = {
            // tag key,        title key,   date
            { "tagMaint", "n1", "11-30" },
            { "tagUpdate", "n2", "11-28" },
            { "tagEvent", "n3", "11-25" },
            { "tagInfo", "n4", "11-20" }
        };

        /// <summary>
        /// Live relays kept in the same order as nodes.Items. PingAll, LiveOnStart and SelfTest use
        /// one index for both lists, so ApplyConfig always rebuilds the two together.
        /// </summary>
        private readonly List<R2Launcher.Core.Relay> relays = new List<R2Launcher.Core.Relay>();
        /// <summary>
        /// Each entry is a four-slot array: tag key, title, date, url. NoticeTag, NoticeTitle and
        /// NoticeDate read slots 0 to 2, and OpenNews reads slot 3.
        /// </summary>
        private readonly List<string[]> liveNews = new List<string[]>();
        /// <summary>
        /// Version shown before an update. Live mode replaces it with the stored installed version
        /// in ApplyConfig and with the config version after Finish.
        /// </summary>
        private string FromVer = "2026.11.17";
        private string ToVer = "2026.12.01";

        private readonly DarkInput acc = new DarkInput(false);
        private readonly DarkInput pwd = new DarkInput(true);
        /// <summary>
        /// remember and rememberPwd are linked in the constructor: ticking rememberPwd forces
        /// remember on, and clearing remember clears rememberPwd, so a password is never kept for
        /// an account that is not remembered.
        /// </summary>
        private readonly FlatCheck remember = new FlatCheck();
        private readonly FlatCheck rememberPwd = new FlatCheck();
        /// <summary>
        /// When ticked, AutoPick selects the lowest-ping node. A manual pick through nodes.Picked
        /// unticks it, and ticking it again drops the manual pick.
        /// </summary>
        private readonly FlatCheck auto = new FlatCheck();
        /// <summary>
        /// Node list shown inside the routeBox dropdown. ShowRoutes moves it into a fresh dropdown
        /// host each time it opens.
        /// </summary>
        private readonly NodeList nodes = new NodeList();
        private readonly RouteBox routeBox = new RouteBox();
        private readonly GButton start = new GButton();
        private readonly GButton retest = new GButton { Kind = ButtonKind.Ghost, FontSize = 8.5f };
        /// <summary>
        /// Demo menu under the title-bar button. BuildMenu fills it and runs again on every
        /// language change, and Soak clicks through its items.
        /// </summary>
        private readonly ContextMenuStrip demoMenu = new ContextMenuStrip();
        /// <summary>
        /// Tick receives Interval / 1000 = 0.04 s per tick, the nominal interval and not measured
        /// time, so every demo timing and animation counts ticks.
        /// </summary>
        private readonly Timer timer = new Timer { Interval = 40 };
        /// <summary>
        /// Fixed seed 7, so the demo ping jitter and speed wobble come out the same on every run.
        /// </summary>
        private readonly Random rnd = new Random(7);
        /// <summary>
        /// With a usable background file the scene covers the whole 960x600 window. Otherwise it
        /// only covers the band between the title bar and the bottom bar: 508 - 44 = 464 px tall.
        /// SceneTop gives the matching y offset.
        /// </summary>
        private readonly Scene scene = FullBg ? new Scene(W, H) : new Scene(W, HeroBottom - TitleH);

        /// <summary>
        /// Demo figures for the install prompt. When the client is missing, the live engine
        /// overwrites them from the manifest size and the drive's free space.
        /// </summary>
        private double InstallGB = 6.2, NeedGB = 12.5, FreeGB = 186;
        private string InstallDir = "D:\\Games\\R2";
        /// <summary>
        /// Cleared at the start of every OnPaint and refilled by HotButton during that paint, so
        /// hit-testing always reflects the last frame drawn.
        /// </summary>
        private readonly List<Hot> hots = new List<Hot>();
        private LauncherSettings settings = new LauncherSettings();
        /// <summary>
        /// Account name to remembered password; a null value means the account is remembered
        /// without a password. Keys ignore case, so names that differ only in case share one entry.
        /// </summary>
        private readonly Dictionary<string, string> saved = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ContextMenuStrip langMenu = new ContextMenuStrip { ShowImageMargin = false };

        // ------- State -------
        public static LiveSettings LiveCfg;
        /// <summary>
        /// When set, OnShown starts neither the timer nor the engine, and Live reports false even
        /// with LiveCfg present. Pose and Snapshot can then render fixed demo frames.
        /// </summary>
        public bool ShotMode;
        private R2Launcher.Core.LauncherConfig cfg;
        private R2Launcher.Core.AccountStore store;
        /// <summary>
        /// Live mode needs a LiveSettings instance and must not be in screenshot mode; every
        /// demo/live branch in the form goes through this.
        /// </summary>
        private bool Live { get { return LiveCfg != null && !ShotMode; } }
        /// <summary>
        /// Uses the configured region when one is given. Otherwise it derives the region from the
        /// UI language index: 0 gives "cn", 1 gives "kr", anything else "ru".
        /// </summary>
        private string DlRegion { get { return LiveCfg.Region ?? (L.Lang == 0 ? "cn" : L.Lang == 1 ? "kr" : "ru"); } }

        /// <summary>
        /// st is the current screen state. stT counts seconds spent in it and is reset by SetState.
        /// pingT counts seconds since StartPing. phase counts total ticked seconds and drives every
        /// animation.
        /// </summary>
        private St st;
        private double stT, pingT, phase;
        private PingMode pingMode;
        /// <summary>
        /// pinging stays true until every node has a result. failMidway makes the demo download
        /// fail at 62%. manualPick records that the user chose a node, which stops later pings from
        /// auto-selecting over it.
        /// </summary>
        private bool pinging, failMidway, manualPick;
        /// <summary>
        /// Demo and live download figures in MB and MB per second. verifyIdx is a fractional file
        /// index while verifying. totalMB starts as the sum of PatchMB.
        /// </summary>
        private double doneMB, speed, verifyIdx, totalMB;
        private string toast;
        private double toastT;
        /// <summary>
        /// Install progress: instDone and InstallGB are in GB, instSpeed is in MB per second, and
        /// extractDone is a fraction from 0 to 1.
        /// </summary>
        private double instDone, instSpeed, extractDone;
        /// <summary>
        /// Index into Sources() for the demo download source label. It moves from 0 to 1 once
        /// during a demo install.
        /// </summary>
        private int srcIdx;
        private bool paused;
        private string hoverId;

        /// <summary>
        /// Live progress and error fields. They are written only on the UI thread, through Ui
        /// callbacks or OnProgress, and DrawBottom reads them.
        /// </summary>
        private string liveFile, liveSource, liveError;
        private int liveCount, liveCountAll, scanIndex;
        private long scanDone, scanTotal, liveDone, liveTotal, lastDone;
        private double lastSpeedAt;
        private float chipRight = 12;   // right edge of the title bar's demo/live chip
        /// <summary>
        /// Cancels the current engine thread. RunEngine cancels the previous source before making a
        /// new one, so at most one token is uncancelled at a time.
        /// </summary>
        private System.Threading.CancellationTokenSource cts;
        /// <summary>
        /// Posts an action to the UI thread without waiting. It is skipped when the form is
        /// disposed or has no handle yet, and exceptions from BeginInvoke are swallowed. Background
        /// threads use it for every UI change.
        /// </summary>
        private void Ui(Action a) { try { if (!IsDisposed && IsHandleCreated) BeginInvoke(a); } catch { } }

        /// <summary>
        /// Number of precomputed shimmer frames for the small logo.
        /// </summary>
        private const int SweepFrames = 36;
        private static Image logoSmall, logoHero;
        private static bool logosLoaded, isCrest;
        private static bool IsCrest { get { LoadLogos(); return isCrest; } }
        /// <summary>
        /// Assets live next to the configured background file, or in an "assets" folder under the
        /// application base directory when no background is configured.
        /// </summary>
        private static string AssetsDir { get { return string.IsNullOrEmpty(Scene.BackgroundFile) ? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets") : Path.GetDirectoryName(Scene.BackgroundFile); } }
        private static void LoadLogos() {
            // The flag is set before anything is loaded, so a missing or unreadable file is tried
            // only once per process. crest.png takes priority over logo.png for the small logo,
            // and the hero logo is loaded on its own.
            if (logosLoaded) return; logosLoaded = true;
            try {
                string legacy = Path.Combine(AssetsDir, "logo.png"), hero = Path.Combine(AssetsDir, "logo-hero.png"), crest = Path.Combine(AssetsDir, "crest.png");
                if (File.Exists(crest)) { logoSmall = Image.FromFile(crest); isCrest = true; }
                else if (File.Exists(legacy)) logoSmall = Image.FromFile(legacy);
                if (File.Exists(hero)) logoHero = Image.FromFile(hero);
            } catch (Exception e) { Log.Error("logo", e); }
        }
        private static Image LogoSmall { get { LoadLogos(); return logoSmall; } }
        private static int LogoX { get { return 14; } }
        private static int LogoY { get { return 2; } }
        private static int LogoH { get { return 40; } }
        private static Bitmap logoBase;
        private static Bitmap[] logoSweep;
        private static void PrepareLogo() {
            // Runs its work once per process: it returns early when the base bitmap already exists
            // or there is no small logo at all.
            if (logoBase != null || LogoSmall == null) return;
            // Scales to a height of LogoH = 40 px and keeps the aspect ratio; a 200x100 source
            // gives 200 * 40 / 100 = 80 px wide.
            int w = (int)Math.Round(LogoSmall.Width * (double)LogoH / LogoSmall.Height);
            logoBase = new Bitmap(w, LogoH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(logoBase)) {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.DrawImage(LogoSmall, new Rectangle(0, 0, w, LogoH));
            }
            Rectangle rc = new Rectangle(0, 0, w, LogoH);
            // The scaled pixels are copied into a managed array once. Each frame below clones that
            // array and edits the copy.
            var bd = logoBase.LockBits(rc, System.Drawing.Imaging.ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            byte[] baseData = new byte[bd.Stride * LogoH];
            System.Runtime.InteropServices.Marshal.Copy(bd.Scan0, baseData, 0, baseData.Length);
            logoBase.UnlockBits(bd);
            // Each frame is the base logo with a slanted bright band at a different horizontal
            // position; DrawLogo plays them in order.
            logoSweep = new Bitmap[SweepFrames];
            for (int frame = 0; frame < SweepFrames; frame++) {
                Bitmap sb = new Bitmap(w, LogoH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                var sbd = sb.LockBits(rc, System.Drawing.Imaging.ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                byte[] data = (byte[])baseData.Clone();
                // The band centre moves from -30 to w + 30 across the frames, so it enters and
                // leaves fully off the logo. With w = 120, frame 0 is at -30 and frame 35 is at
                // -30 + 180 = 150.
                double center = -30 + (w + 60) * frame / (SweepFrames - 1.0);
                const double skew = 0.45;
                for (int y = 0; y < LogoH; y++)
                for (int x = 0; x < w; x++) {
                    // The offset (LogoH - y) * 0.45 leans the band: on the bottom row (y = 39) it
                    // shifts by 0.45 px, on the top row (y = 0) by 18 px, so the band slants right
                    // toward the top.
                    double d = Math.Abs(x - center - (LogoH - y) * skew);
                    // The half-width of the band is 40 * 0.25 = 10 px.
                    double bandh = LogoH * 0.25;
                    if (d > bandh) continue;
                    // Strength falls linearly from 1 at the band centre to 0 at its edge, is then
                    // squared, and is capped at 0.75. A pixel 5 px from the centre gets (0.5)^2 *
                    // 0.75 = 0.1875.
                    double a = 1 - d / bandh; a = a * a * 0.75;
                    // 32bppArgb pixels are stored as blue, green, red, alpha bytes, so i is blue
                    // and i + 3 is alpha.
                    int i = y * sbd.Stride + x * 4;
                    // Pixels with alpha below 20 are left alone, so the glint only lights the
                    // visible logo shape and not its transparent surround.
                    if (data[i + 3] < 20) continue;
                    // Each channel moves toward a near-white colour (blue 230, green 245, red 255)
                    // by the strength a.
                    data[i] = (byte)Math.Min(255, data[i] + (230 - data[i]) * a);
                    data[i + 1] = (byte)Math.Min(255, data[i + 1] + (245 - data[i + 1]) * a);
                    data[i + 2] = (byte)Math.Min(255, data[i + 2] + (255 - data[i + 2]) * a);
                }
                System.Runtime.InteropServices.Marshal.Copy(data, 0, sbd.Scan0, data.Length);
                sb.UnlockBits(sbd);
                logoSweep[frame] = sb;
            }
        }
        private void DrawLogo(Graphics g) {
            PrepareLogo();
            if (logoBase == null) return;
            int w = logoBase.Width;
            // A dark glow behind the logo lifts it off the background; its box extends 26 px left
            // and right and 10 px above.
            Art.Glow(g, LogoX - 26, LogoY - 10, w + 52, LogoH + 22, Clr.Argb(170, 6, 3, 3));
            // breathe swings between 0 and 1 with a period of 2π / 1.5 ≈ 4.2 s, which moves the
            // warm glow's alpha between 18 and 40.
            float breathe = 0.5f + 0.5f * (float)Math.Sin(phase * 1.5);
            Art.Glow(g, LogoX + w * 0.15f, LogoY + 4, w * 0.7f, LogoH - 4, Clr.Argb((int)(18 + 22 * breathe), 255, 180, 90));
            // The shimmer runs on a 5-second cycle. During the first 1.2 s it picks frame t / 1.2
            // * 36, clamped to 35 (t = 0.6 gives frame 18); for the rest of the cycle the plain
            // logo is drawn.
            double t = phase % 5.0;
            Bitmap bmp = logoBase;
            if (t < 1.2 && logoSweep != null) bmp = logoSweep[Math.Min(SweepFrames - 1, (int)(t / 1.2 * SweepFrames))];
            g.DrawImageUnscaled(bmp, LogoX, LogoY);
        }
        private static Image LogoHero { get { LoadLogos(); return logoHero; } }

        private ToolStripDropDown routeDrop;
        private ToolStripDropDown accountDrop;

        public MainForm() {
            Text = "R2 Launcher (UI demo)";
            // If the icon cannot be read from the executable, the form keeps its default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(W, H);
            BackColor = C.Bg;
            DoubleBuffered = true;
            // All painting goes through OnPaint into an off-screen buffer, which keeps the
            // per-tick full repaints from flickering.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            // totalMB is the demo download total; live progress later replaces it with byte counts
            // converted to MB.
            foreach (double m in PatchMB) totalMB += m;

            // ------ 右下面板：账号 / 密码 / 记住 / 节点 ------
            acc.Bounds = new Rectangle(670, 100, 254, 36);
            pwd.Bounds = new Rectangle(670, 166, 254, 36);
            remember.Bounds = new Rectangle(670, 210, 254, 22);
            remember.Checked = true;
            rememberPwd.Bounds = new Rectangle(670, 234, 254, 22);
            // Ticking "remember password" forces "remember account" on.
            rememberPwd.CheckedChanged += (s, e) => { if (rememberPwd.Checked) remember.Checked = true; };
            // Clearing "remember account" also clears "remember password".
            remember.CheckedChanged += (s, e) => { if (!remember.Checked) rememberPwd.Checked = false; };
            acc.Box.Text = "player01";
            // 演示数据：记住口令 ON / OFF 两种账号；ranger_ru 是"只记了帐号没记口令"的状态
            saved["player01"] = "demo-pass"; saved["knight_kr"] = "demo-pass"; saved["ranger_ru"] = null;
            acc.HasArrow = true;
            // The arrow on the account box opens the saved-accounts dropdown built from saved.
            acc.ArrowClick += (s, e) => ShowAccounts();
            retest.Bounds = new Rectangle(838, 274, 86, 24);
            retest.BackColorUnder = C.Panel;
            routeBox.Bounds = new Rectangle(670, 306, 254, 36);
            routeBox.List = nodes;
            routeBox.DropRequested += (s, e) => ShowRoutes();
            auto.Bounds = new Rectangle(670, 352, 254, 22);
            auto.Checked = true;

            start.Bounds = new Rectangle(710, 508, 236, 74);
            start.FontSize = 15f;
            start.BackColorUnder = C.Bg;
            // These are the only real child controls; the title bar, notices, labels, status strip
            // and progress bar are all painted.
            Controls.AddRange(new Control[] { acc, pwd, remember, rememberPwd, retest, routeBox, auto, start });

            // Demo nodes and their base ping in ms. The "tagMain" tag matters: in RegionDown mode
            // only the tagMain node answers, and DrawPanel shows the fallback message for it.
            nodes.Items.Add(new Node { Key = "nodeHK", Base = 38 });
            nodes.Items.Add(new Node { Key = "nodeTYO", Base = 74 });
            nodes.Items.Add(new Node { Key = "nodeSGP", Base = 96, Tag = "tagSpare" });
            nodes.Items.Add(new Node { Key = "nodeMSK", Base = 172, Tag = "tagMain" });
            // Choosing a node by hand marks the pick as manual, unticks auto, closes the dropdown
            // and repaints the pick message.
            nodes.Picked += (s, e) => { manualPick = true; auto.Checked = false; if (routeDrop != null) routeDrop.Close(); routeBox.Invalidate(); Invalidate(PanelRect); };
            // Re-ticking auto drops the manual pick and immediately selects the lowest-ping node.
            auto.CheckedChanged += (s, e) => { if (auto.Checked) { manualPick = false; AutoPick(); } Invalidate(PanelRect); };
            // Re-test runs real pings in live mode. In demo mode it replays the current simulated
            // ping mode.
            retest.Click += (s, e) => { if (Live) LivePing(); else StartPing(pingMode); };
            start.Click += (s, e) => OnStart();
            // Enter in the password box acts like the start button. SuppressKeyPress stops the key
            // from also reaching the text box.
            pwd.Box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; OnStart(); } };

            demoMenu.Renderer = new ToolStripProfessionalRenderer(new DarkColors());
            demoMenu.ShowImageMargin = false;

            timer.Tick += (s, e) => Tick(timer.Interval / 1000.0);
            // Field initializers have already created scene, which BuildPanelImage may crop from.
            BuildPanelImage();
            try {
                // An optional button.png skins the start button; when it loads, DrawBottom skips
                // the drawn glow and corner marks.
                string btn = Path.Combine(AssetsDir, "button.png");
                if (File.Exists(btn)) start.Skin = Image.FromFile(btn);
            } catch (Exception e) { Log.Error("button", e); }
            // Lets child controls paint the form's background behind their own bounds: the scene's
            // back and front layers shifted by the control position, plus the bottom bar for
            // controls that reach below HeroBottom.
            C.UnderPainter = (g, c) => {
                Rectangle b = c.Bounds;
                g.Clear(C.Bg);
                g.DrawImageUnscaled(scene.BackBitmap, -b.X, SceneTop - b.Y);
                g.DrawImageUnscaled(scene.FrontBitmap, -b.X, SceneTop - b.Y);
                // The transform is saved, moved so FillBottomBar can use form coordinates, then
                // restored, so the control's own drawing is not shifted.
                if (b.Bottom > HeroBottom) { var st = g.Save(); g.TranslateTransform(-b.X, -b.Y); FillBottomBar(g); g.Restore(st); }
            };
            // Sets every localized text, the start-button label and the demo menu before the first
            // paint.
            ApplyLanguage();
        }

        // ================= Live mode =================

        private void StartLive() {
            // Live start-up: loads the account store, copies every saved account (with a possibly
            // null password) into saved, prefills the last account, and clears the demo nodes. It
            // then runs the engine with install = false, so a missing client leads to the install
            // prompt and not straight to a download.
            Text = "R2 Launcher";
            store = new R2Launcher.Core.AccountStore(LiveCfg.DataDir);
            saved.Clear();
            foreach (string name in store.Items.Keys.ToList()) saved[name] = store.Password(name);
            acc.Box.Text = store.Last ?? "";
            // No last account gives an empty password box; otherwise the stored password, or empty
            // if none was kept.
            pwd.Box.Text = store.Last == null ? "" : store.Password(store.Last) ?? "";
            rememberPwd.Checked = store.Last != null && store.HasPassword(store.Last);
            InstallDir = settings.InstallDir = LiveCfg.ClientDir;
            nodes.Items.Clear();
            RunEngine(false);
        }

        private void RunEngine(bool install, bool deep = false) {
            // The previous engine is only asked to cancel; it stops when it next checks its token,
            // so it may still be finishing while the new thread starts.
            if (cts != null) cts.Cancel();
            cts = new System.Threading.CancellationTokenSource();
            System.Threading.CancellationToken token = cts.Token;
            // A background thread, so an engine still running does not keep the process alive once
            // the window closes.
            new System.Threading.Thread(() => Engine(install, deep, token)) { IsBackground = true, Name = "engine" }.Start();
        }

        /// <summary>
        /// Can be called from any thread: it logs at once and then sets liveError and UpdateFailed
        /// on the UI thread.
        /// </summary>
        private void Fail(string why) {
            Log.Error("engine", new Exception(why));
            Ui(() => { liveError = why; SetState(St.UpdateFailed); });
        }

        private R2Launcher.Core.Downloader MakeDownloader(R2Launcher.Core.LauncherConfig c) {
            // Speed-limit setting 1 maps to 10 * 1024 * 1024 = 10,485,760, setting 2 to 3 * 1024 *
            // 1024 = 3,145,728, and any other value to 0.
            var d = new R2Launcher.Core.Downloader { SpeedLimit = settings.SpeedLimit == 1 ? 10L * 1024 * 1024 : settings.SpeedLimit == 2 ? 3L * 1024 * 1024 : 0L };
            // Copies each source for the current region into a new Source object holding only Id
            // and Base.
            foreach (R2Launcher.Core.Source s in c.SourcesFor(DlRegion)) d.Sources.Add(new R2Launcher.Core.Source { Id = s.Id, Base = s.Base });
            // When the downloader switches source, the new source id is shown in the status line
            // and a toast names both ids.
            d.OnSourceSwitch = (a, b, why) => Ui(() => { liveSource = b.Id; ShowToast(L.S("srcSwitched", a.Id, b.Id)); });
            return d;
        }

        /// <summary>
        /// Runs the live update pipeline on a worker thread: config, news, pings, manifest, install
        /// decision, plan, self-check, download, then Finish. Every UI change goes through Ui or
        /// Fail. Cancellation ends it quietly and leaves the current state on screen, which the
        /// pause button relies on.
        /// </summary>
        private void Engine(bool install, bool deep, System.Threading.CancellationToken ct) {
            try {
                Ui(() => { liveFile = null; SetState(St.Checking); });
                // The loader receives the public key, config URLs and data directory; a null
                // result is the only thing that stops the engine here.
                var loader = new R2Launcher.Core.ConfigLoader(LiveCfg.PublicKey, LiveCfg.ConfigUrls, LiveCfg.DataDir);
                R2Launcher.Core.LauncherConfig c = loader.Load();
                foreach (string err in loader.Errors) Log.Error("config", new Exception(err));
                if (c == null) { Fail(L.S("errConfig")); return; }
                // ApplyConfig rebuilds the nodes and news on the UI thread, and that happens
                // before PingAll's UI updates are posted, so results land on the new node list.
                Ui(() => ApplyConfig(c));

                // News is fetched only when a config URL exists and passes UrlAllowed with
                // "{lang}" set to "zh"; the real language code is substituted afterwards. Fetch or
                // parse errors are logged, and the config's own news stays.
                if (!string.IsNullOrEmpty(c.NewsUrl) && R2Launcher.Core.Net.UrlAllowed(c.NewsUrl.Replace("{lang}", "zh"))) {
                    string lang = L.Codes[L.Lang];
                    string url = c.NewsUrl.Replace("{lang}", lang);
                    try {
                        var items = R2Launcher.Core.News.Parse(R2Launcher.Core.Downloader.GetBytes(url, 8000, "R2Launcher/0.2"), lang, url, 5);
                        if (items.Count > 0) Ui(() => SetNews(items, lang));
                    } catch (Exception e) { Log.Error("news", new Exception(url + ": " + e.Message)); }
                }

                // Pings run on this worker thread and block it until every relay has answered or
                // failed; the cancellation check follows straight after.
                PingAll(c);
                ct.ThrowIfCancellationRequested();

                R2Launcher.Core.Downloader d = MakeDownloader(c);
                byte[] manifest = null;
                // Sources are tried in order. The first whose manifest's SHA-256 equals the
                // config's value is used and becomes the shown source. Mismatches and errors are
                // logged and the next source is tried.
                foreach (R2Launcher.Core.Source s in d.Sources) {
                    try {
                        byte[] data = R2Launcher.Core.Downloader.GetBytes(s.Base + c.ManifestName, 20000, d.UserAgent);
                        if (R2Launcher.Core.Hash.Sha256(data) == c.ManifestSha256) {
                            manifest = data;
                            Ui(() => liveSource = s.Id);
                            break;
                        }
                        Log.Error("manifest", new Exception(s.Id + ": sha256 mismatch"));
                    } catch (Exception e) { Log.Error("manifest", new Exception(s.Id + ": " + e.Message)); }
                }
                if (manifest == null) { Fail(L.S("errManifest")); return; }

                R2Launcher.Core.Manifest m = R2Launcher.Core.Manifest.Parse(System.Text.Encoding.UTF8.GetString(manifest));
                string dir = LiveCfg.ClientDir;
                // Whether the client is installed is decided only by the presence of R2Client.exe
                // in the client directory.
                bool installed = File.Exists(Path.Combine(dir, "R2Client.exe"));
                // Client missing and no install requested: show the install prompt with sizes, run
                // a self-check for display, and stop. Clicking Install later calls
                // RunEngine(true), which starts the whole pipeline again.
                if (!installed && !install) {
                    long total = m.Files.Sum(f => f.Size);
                    Ui(() => {
                        // Bytes to GB by dividing by 2^30.
                        InstallGB = total / 1073741824.0;
                        // Disk space needed is 2.2 times the install size, rounded up to one
                        // decimal: 6.2 GB gives 13.64 → 136.4 → 137 → 13.7 GB.
                        NeedGB = Math.Ceiling(InstallGB * 2.2 * 10) / 10;
                        FreeGB = FreeSpaceGB(dir);
                        SetState(St.InstallChoose);
                    });
                    RunSelfCheck(dir, null, total);
                    return;
                }

                Directory.CreateDirectory(dir);
                // Deep is set only by the settings dialog's repair request. Progress callbacks hop
                // to the UI thread and go to OnProgress with the install flag.
                var up = new R2Launcher.Core.Updater(dir, m, d) { Deep = deep };
                up.OnProgress = p => Ui(() => OnProgress(p, install));
                // Plan works out which files are pending and how many bytes to download;
                // PendingFiles and DownloadBytes below come from it.
                up.Plan(ct);
                // The missing-file list is only passed for an existing install; for a fresh
                // install every file would be missing.
                RunSelfCheck(dir, installed ? up.Missing.ToList() : null, up.DownloadBytes);
                // A second self-check, with a test write when files are pending, keeps only
                // fail-level issues coded E303 or E501. Only these can stop the download.
                List<R2Launcher.Core.CheckIssue> blocking = R2Launcher.Core.SelfCheck.Run(new R2Launcher.Core.SelfCheckInput { ClientDir = dir, Lang = L.Codes[L.Lang], NeedBytes = up.DownloadBytes, TestWrite = up.PendingFiles > 0 })
                    .Where(i => i.Level == R2Launcher.Core.CheckLevel.Fail && (i.Code == "E303" || i.Code == "E501")).ToList();
                // The first blocking issue's code and localized message become the failure text.
                if (up.PendingFiles > 0 && blocking.Count > 0) { Fail(blocking[0].Code + " " + L.S(blocking[0].Key, blocking[0].Args)); return; }

                if (up.PendingFiles > 0) {
                    // Files are never replaced while the client is running; that case fails with
                    // its own message.
                    if (R2Launcher.Core.Game.ClientRunning(dir)) { Fail(L.S("errRunning")); return; }
                    long need = up.DownloadBytes;
                    Ui(() => {
                        SetState(install ? St.InstallDownloading : St.Downloading);
                        // Live counters restart at zero and the speed sampler starts from the
                        // current phase, so the first speed sample covers only this download.
                        liveTotal = need; liveDone = 0; lastDone = 0; lastSpeedAt = phase; speed = 0;
                        totalMB = need / 1048576.0; InstallGB = need / 1073741824.0;
                    });
                    // Run blocks until all files are applied, or throws on cancellation or
                    // download failure.
                    up.Run(ct);
                    if (install) Ui(() => ShowToast(L.S("installDone")));
                }
                // The config version is stored even when nothing was pending, so the next start
                // shows it as the installed version.
                SaveInstalledVersion(c.Version);
                // Finish picks Maintenance, NodesDown or Ready.
                Ui(() => { liveCountAll = m.Files.Count; FromVer = c.Version ?? FromVer; Finish(); });
            } catch (OperationCanceledException) {
            } catch (R2Launcher.Core.DownloadFailedException e) {
                // The failure text names the file that could not be downloaded.
                Log.Error("engine", e); Fail(L.S("errDownload", e.FilePath));
            } catch (Exception e) {
                Log.Error("engine", e); Fail(e.Message);
            }
        }

        /// <summary>
        /// Free space on the drive holding dir, rounded to whole GB. Any error, such as a path with
        /// no drive root, gives 0.
        /// </summary>
        private static double FreeSpaceGB(string dir) {
            try { return Math.Round(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(dir))).AvailableFreeSpace / 1073741824.0); } catch { return 0; }
        }

        /// <summary>
        /// Runs on the UI thread. Scanning fills the scan fields shown under Checking. Downloading
        /// converts bytes to MB and GB, with small floors (0.01 MB, 0.0001 GB) so the progress
        /// divisions never divide by zero. Applying switches to Verifying only once, so verifyIdx
        /// is not reset on every callback.
        /// </summary>
        private void OnProgress(R2Launcher.Core.UpdateProgress p, bool install) {
            switch (p.Phase) {
                case R2Launcher.Core.Phase.Scanning:
                    liveFile = p.File; liveCount = p.Count; scanIndex = p.Index; scanDone = p.Done; scanTotal = p.Total;
                    break;
                case R2Launcher.Core.Phase.Downloading:
                    liveDone = p.Done; liveTotal = p.Total;
                    doneMB = p.Done / 1048576.0; totalMB = Math.Max(0.01, p.Total / 1048576.0);
                    instDone = p.Done / 1073741824.0; InstallGB = Math.Max(0.0001, p.Total / 1073741824.0);
                    break;
                case R2Launcher.Core.Phase.Applying:
                    if (st != St.Verifying) SetState(St.Verifying);
                    verifyIdx = p.Index; liveCount = p.Count; liveFile = p.File;
                    break;
            }
        }

        private void LiveTick() {
            // Speed is sampled at most every 0.5 s of phase time, and lastSpeedAt moves only when
            // a sample is taken.
            if (phase - lastSpeedAt < 0.5) return;
            double dt = phase - lastSpeedAt;
            lastSpeedAt = phase;
            // MB moved since the last sample divided by the elapsed phase seconds: 6 MB over 0.52
            // s gives about 11.5 MB/s.
            double now = (liveDone - lastDone) / 1048576.0 / dt;
            lastDone = liveDone;
            // The first sample is used as is; after that the value is smoothed as 60% old plus 40%
            // new, so 8 then 12 gives 9.6.
            speed = speed <= 0 ? now : speed * 0.6 + now * 0.4;
            instSpeed = speed;
        }

        private void Finish() {
            // Maintenance in the config wins over everything else. Every node failing gives
            // NodesDown; an empty node list still ends in Ready.
            if (cfg != null && cfg.Maintenance) { SetState(St.Maintenance); return; }
            if (nodes.Items.Count > 0 && nodes.Items.All(n => n.Ping < 0)) { SetState(St.NodesDown); return; }
            SetState(St.Ready);
        }

        private string VersionFile {
            // One version file per client directory: the name uses the first 12 characters of the
            // SHA-256 of the lower-cased path, so paths that differ only in case share a file.
            get { return Path.Combine(LiveCfg.DataDir, "installed-" + R2Launcher.Core.Hash.Sha256(System.Text.Encoding.UTF8.GetBytes(LiveCfg.ClientDir.ToLowerInvariant())).Substring(0, 12) + ".txt"); }
        }
        private string InstalledVersion() {
            // A missing or unreadable file gives null, which ApplyConfig shows as "-".
            try { return File.Exists(VersionFile) ? File.ReadAllText(VersionFile).Trim() : null; } catch { return null; }
        }
        private void SaveInstalledVersion(string v) {
            // An empty or null version is not written, so an earlier stored value stays.
            if (string.IsNullOrEmpty(v)) return;
            try { Directory.CreateDirectory(LiveCfg.DataDir); File.WriteAllText(VersionFile, v); } catch (Exception e) { Log.Error("version", e); }
        }

        /// <summary>
        /// Replaces the config's news with the fetched items. A title missing in the requested
        /// language becomes empty, and missing dates or URLs become empty strings.
        /// </summary>
        private void SetNews(List<R2Launcher.Core.NewsItem> items, string lang) {
            liveNews.Clear();
            foreach (R2Launcher.Core.NewsItem n in items) {
                string title; n.Title.TryGetValue(lang, out title);
                liveNews.Add(new[] { n.Tag, title ?? "", n.Date ?? "", n.Url ?? "" });
            }
            Invalidate();
        }

        private void ApplyConfig(R2Launcher.Core.LauncherConfig c) {
            cfg = c;
            // ToVer is the target version from the config, and FromVer is what this client
            // directory last recorded.
            ToVer = c.Version ?? "";
            FromVer = InstalledVersion() ?? "-";
            relays.Clear(); relays.AddRange(c.Relays);
            nodes.Items.Clear();
            // Each relay becomes a node with ping -1 (pending). The relay named as fallback is
            // tagged "tagMain" whatever its own tag, which is what the RegionDown message checks.
            foreach (R2Launcher.Core.Relay r in relays) nodes.Items.Add(new Node { Key = r.Key ?? r.Id, Tag = r.Id == c.Fallback ? "tagMain" : r.Tag, Ping = -1 });
            // The selection is cleared so that PingAll's auto-pick decides it.
            nodes.Selected = -1; nodes.Invalidate();
            liveNews.Clear();
            foreach (R2Launcher.Core.NewsItem n in c.News) {
                string title;
                // Title lookup order: current UI language, then "zh", then the first title
                // present, then an empty string.
                if (!n.Title.TryGetValue(L.Codes[L.Lang], out title) && !n.Title.TryGetValue("zh", out title)) title = n.Title.Values.FirstOrDefault() ?? "";
                liveNews.Add(new[] { n.Tag ?? "tagInfo", title, n.Date ?? "", n.Url ?? "" });
            }
            Invalidate();
        }

        /// <summary>
        /// Called on a worker thread. Ping values follow one convention everywhere: -1 is pending,
        /// -2 is failed, and 0 or more is milliseconds. The first Ui call marks every node pending,
        /// then the blocking ping runs, then the results are applied on the UI thread.
        /// </summary>
        private void PingAll(R2Launcher.Core.LauncherConfig c) {
            Ui(() => { pinging = true; foreach (Node n in nodes.Items) n.Ping = -1; nodes.Invalidate(); Invalidate(PanelRect); });
            Dictionary<string, int> ms = R2Launcher.Core.Ping.All(c.Relays);
            Ui(() => {
                pinging = false;
                // A relay with no entry or a negative time is shown as failed (-2). Only the first
                // min(relays, nodes) entries are matched by index.
                for (int i = 0; i < relays.Count && i < nodes.Items.Count; i++) { int v; nodes.Items[i].Ping = ms.TryGetValue(relays[i].Id, out v) && v >= 0 ? v : -2; }
                // Fallback mode applies when there is more than one relay, every non-fallback
                // relay failed or is missing, and the fallback relay answered.
                bool fallback = relays.Count > 1 && relays.Where(r => r.Id != c.Fallback).All(r => !ms.ContainsKey(r.Id) || ms[r.Id] < 0) && c.Fallback != null && ms.ContainsKey(c.Fallback) && ms[c.Fallback] >= 0;
                pingMode = fallback ? PingMode.RegionDown : nodes.Items.All(n => n.Ping < 0) ? PingMode.AllDown : PingMode.Normal;
                if (fallback) ShowToast(L.S("stFallback"));
                // Auto-pick runs unless a manual pick is still valid, meaning one is selected and
                // it answered.
                if (!manualPick || nodes.Selected < 0 || nodes.Items[nodes.Selected].Ping < 0) { manualPick = false; auto.Checked = true; AutoPick(); }
                // A NodesDown screen recovers through Finish as soon as any node answers.
                if (st == St.NodesDown && nodes.Items.Any(n => n.Ping >= 0)) Finish();
                nodes.Invalidate(); Invalidate(PanelRect);
            });
        }

        private void LivePing() {
            if (cfg == null) return;
            // The config is copied to a local, so this ping thread keeps using the config it
            // started with even if ApplyConfig runs again.
            R2Launcher.Core.LauncherConfig c = cfg;
            new System.Threading.Thread(() => PingAll(c)) { IsBackground = true }.Start();
        }

        private void LivePause(bool pause) {
            // Pausing cancels the engine, which then exits silently. Resuming starts the whole
            // engine sequence again with install = true.
            if (pause) { if (cts != null) cts.Cancel(); }
            else RunEngine(true);
        }

        private void LiveForget(string name) {
            if (store == null) return;
            store.Forget(name);
            // A failure to save is only logged; the name has already left the store's in-memory
            // list.
            try { store.Save(); } catch (Exception e) { Log.Error("accounts", e); }
        }

        /// <summary>
        /// What the start button does in live mode, by state. Ready launches the client.
        /// InstallChoose starts an install. NodesDown and UpdateFailed rerun the engine, installing
        /// when R2Client.exe is missing. Other states do nothing.
        /// </summary>
        private void LiveOnStart() {
            switch (st) {
                case St.Ready: {
                        // Fail-level self-check issues open the self-check dialog in place of
                        // launching.
                        if (CheckBlocked) { ShowSelfCheck(); return; }
                        string user = acc.Box.Text.Trim(), pass = pwd.Box.Text, why;
                        // Validation reason "chars" shows the bad-characters message; any other
                        // reason asks for login details.
                        if (!R2Launcher.Core.Game.ValidAccount(user, pass, out why)) { ShowToast(L.S(why == "chars" ? "badChars" : "needLogin")); return; }
                        // The selected node must map to a relay by index; no pick, or an index
                        // past relays, stops the launch with a toast.
                        if (nodes.Selected < 0 || nodes.Selected >= relays.Count) { ShowToast(L.S("pickNone")); return; }
                        R2Launcher.Core.Relay relay = relays[nodes.Selected];
                        try {
                            // With remember ticked, the account is stored with the password only
                            // if rememberPwd is ticked, and saved is updated the same way.
                            // Otherwise the account is forgotten in both places.
                            if (remember.Checked) { store.Remember(user, rememberPwd.Checked ? pass : null); saved[user] = rememberPwd.Checked ? pass : null; }
                            else { store.Forget(user); saved.Remove(user); }
                            // Only a remembered account becomes the "last" account prefilled on
                            // the next start.
                            store.Last = remember.Checked ? user : null;
                            store.Save();
                        } catch (Exception x) { Log.Error("accounts", x); }
                        try {
                            // The chosen relay's host and port and the UI language code are
                            // written into the client directory before the client starts.
                            R2Launcher.Core.Game.WriteServer(LiveCfg.ClientDir, relay.Host, relay.Port);
                            R2Launcher.Core.Game.WriteLanguage(LiveCfg.ClientDir, L.Codes[L.Lang]);
                            // The object returned by Launch is disposed straight away; the
                            // launcher does not wait for the client.
                            using (R2Launcher.Core.Game.Launch(LiveCfg.ClientDir, user, pass, "R2Client.exe")) { }
                        } catch (Exception x) { Log.Error("launch", x); liveError = x.Message; SetState(St.UpdateFailed); return; }
                        SetState(St.Launching);
                        // An unremembered password is cleared from the box once the client is
                        // launched.
                        if (!rememberPwd.Checked) pwd.Box.Text = "";
                        // After 2.5 s the button returns to Ready. Then the window closes if
                        // AfterLaunch is 1, and otherwise minimizes.
                        Timer t = new Timer { Interval = 2500 };
                        t.Tick += (s, e) => {
                            t.Stop(); t.Dispose();
                            SetState(St.Ready);
                            if (settings.AfterLaunch == 1) { Close(); return; }
                            WindowState = FormWindowState.Minimized;
                        };
                        t.Start();
                        break;
                    }
                case St.InstallChoose: RunEngine(true); break;
                case St.NodesDown: case St.UpdateFailed:
                    // Retry installs when R2Client.exe is missing and updates otherwise.
                    RunEngine(!File.Exists(Path.Combine(LiveCfg.ClientDir, "R2Client.exe")));
                    break;
            }
        }

        private void OpenLink(string key) {
            string url;
            // In demo mode, before the config has loaded, or when the config has no such link,
            // only a demo toast is shown.
            if (!Live || cfg == null || !cfg.Links.TryGetValue(key, out url)) { ShowToast(L.S("linkDemo")); return; }
            url = url.Replace("{lang}", L.Codes[L.Lang]);
            // URLs that fail UrlAllowed are ignored silently; errors opening the browser are
            // logged.
            if (R2Launcher.Core.Net.UrlAllowed(url)) {
                try { System.Diagnostics.Process.Start(url); } catch (Exception e) { Log.Error("link", e); }
            }
        }

        private void OpenNews(int i) {
            if (!Live) { ShowToast(L.S("linkDemo")); return; }
            // Indexes past the current news list are ignored, and only http or https URLs are
            // opened.
            if (i < liveNews.Count) {
                string url = liveNews[i][3];
                if (url.StartsWith("https://") || url.StartsWith("http://")) {
                    try { System.Diagnostics.Process.Start(url); } catch { }
                }
            }
        }

        /// <summary>无人值守自测：每个状态截一张图，走到启动或失败后写 result.txt 并关闭。</summary>
        public void SelfTest(string outDir) {
            // Unattended live run: it polls every 250 ms, saves one screenshot the first time each
            // state appears, clicks Install when offered, and logs in with test details once Ready
            // and pinging has finished. It writes result.txt and closes 3.5 s after launching,
            // after 300 s, or when a failure state persists past 5 s without a launch.
            Directory.CreateDirectory(outDir);
            var seen = new HashSet<string>();
            DateTime started = DateTime.Now, launchedAt = DateTime.MinValue;
            bool clicked = false, installClicked = false;
            var log = new System.Text.StringBuilder();
            Timer t = new Timer { Interval = 250 };
            t.Tick += (s, e) => {
                try {
                    // HashSet.Add returns true only the first time a state appears, so each state
                    // is logged and captured once. Files are numbered by discovery order, such as
                    // 01-Checking.png.
                    if (seen.Add(st.ToString())) {
                        log.AppendLine(DateTime.Now.ToString("HH:mm:ss.fff") + " state " + st + (liveError != null ? " error=" + liveError : ""));
                        using (Bitmap bmp = Snapshot()) bmp.Save(Path.Combine(outDir, seen.Count.ToString("00") + "-" + st + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                    }
                    // The install click fires only once, even if InstallChoose shows up again.
                    if (st == St.InstallChoose && !installClicked) { installClicked = true; LiveOnStart(); }
                    if (st == St.Ready && !clicked && !pinging) {
                        clicked = true;
                        acc.Box.Text = "tester01"; pwd.Box.Text = "pw-123";
                        remember.Checked = true; rememberPwd.Checked = true;
                        // AfterLaunch 0 makes the launch timer minimize and not close, so this
                        // timer keeps running until its own exit test.
                        settings.AfterLaunch = 0;
                        LiveOnStart();
                        launchedAt = DateTime.Now;
                    }
                    bool launched = clicked && (DateTime.Now - launchedAt).TotalSeconds > 3.5;
                    bool timeout = (DateTime.Now - started).TotalSeconds > 300;
                    // Failure counts only before the login click and after 5 s, which gives the
                    // engine time to leave its start-up states.
                    bool failed = (st == St.UpdateFailed || st == St.NodesDown) && (DateTime.Now - started).TotalSeconds > 5 && !clicked;
                    if (launched || timeout || failed) {
                        t.Stop();
                        log.AppendLine("final state " + st + (timeout ? " TIMEOUT" : "") + (liveError != null ? " error=" + liveError : ""));
                        // Records which relay id was selected, or "-" when the selection does not
                        // map to a relay.
                        log.AppendLine("selected relay " + (nodes.Selected >= 0 && nodes.Selected < relays.Count ? relays[nodes.Selected].Id : "-"));
                        File.WriteAllText(Path.Combine(outDir, "result.txt"), log.ToString(), System.Text.Encoding.UTF8);
                        Close();
                    }
                } catch (Exception x) { Log.Error("selftest", x); }
            };
            t.Start();
        }

        // 公告 / 校验条目：演示数据或实际数据
        private int NoticeCount { get { return !Live ? 4 : Math.Min(4, liveNews.Count); } }
        /// <summary>
        /// Demo rows come from the Notices table (title through L.S); live rows from liveNews,
        /// capped at four by NoticeCount.
        /// </summary>
        private string NoticeTag(int i) { return !Live ? Notices[i, 0] : liveNews[i][0]; }
        private string NoticeTitle(int i) { return !Live ? L.S(Notices[i, 1]) : liveNews[i][1]; }
        private string NoticeDate(int i) { return !Live ? Notices[i, 2] : liveNews[i][2]; }
        /// <summary>
        /// The count is at least 1, because Verifying divides by it and uses VerifyCount - 1 as an
        /// index.
        /// </summary>
        private int VerifyCount { get { return !Live ? PatchFiles.Length : Math.Max(1, liveCount); } }
        /// <summary>
        /// Total file count for the Ready line: the demo file count, or the manifest's file count
        /// in live mode.
        /// </summary>
        private int VerifyCountAll { get { return !Live ? PatchFiles.Length : liveCountAll; } }
        private string VerifyName(int i) { return !Live ? PatchFiles[i] : liveFile ?? ""; }
        /// <summary>
        /// Demo shows the localized name of the current source key; live shows the id of the source
        /// in use, or empty.
        /// </summary>
        private string SourceName() { return !Live ? L.S(Sources()[srcIdx]) : liveSource ?? ""; }

        /// <summary>
        /// A background is used only when a file is configured and it exists on disk; the scene
        /// size, SceneTop and AssetsDir all depend on this.
        /// </summary>
        private static bool FullBg { get { return !string.IsNullOrEmpty(Scene.BackgroundFile) && File.Exists(Scene.BackgroundFile); } }
        private int SceneTop { get { return FullBg ? 0 : TitleH; } }

        /// <summary>
        /// Source keys in display order per language; the demo starts on index 0 and switches to 1
        /// partway through an install.
        /// </summary>
        private static string[] Sources() {
            if (L.Lang == 0) return new[] { "srcCN", "srcR2", "srcMirror" };
            if (L.Lang == 1) return new[] { "srcR2", "srcGD", "srcMirror" };
            return new[] { "srcR2", "srcMirror", "srcGD" };
        }

        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // Nothing starts until the window is shown, so the handle Ui needs already exists when
            // the engine posts its first update.
            if (!ShotMode) { if (Live) StartLive(); else Begin(PingMode.Normal, false); timer.Start(); }
        }

        private void Begin(PingMode mode, bool failAtMiddle) {
            // failAtMiddle makes the next demo download stop at 62%.
            failMidway = failAtMiddle;
            SetState(St.Checking);
            StartPing(mode);
        }

        private void SetState(St s) {
            // Every state change resets stT and the counters for the state being entered: demo
            // download speed starts at 9.0, install speed at 31 with source 0 and no pause. It
            // then refreshes the button and repaints.
            st = s; stT = 0;
            if (s == St.Downloading) { doneMB = 0; speed = 9.0; }
            if (s == St.Verifying) verifyIdx = 0;
            if (s == St.InstallDownloading) { instDone = 0; instSpeed = 31; srcIdx = 0; paused = false; }
            if (s == St.InstallExtracting) extractDone = 0;
            UpdateButton();
            Invalidate();
        }

        private void StartPing(PingMode mode) {
            // Demo ping reset: every node goes back to pending. The selection is kept only when
            // the user picked it by hand.
            pingMode = mode; pinging = true; pingT = 0;
            foreach (Node n in nodes.Items) n.Ping = -1;
            if (!manualPick) nodes.Selected = -1;
            nodes.Invalidate(); Invalidate(PanelRect);
        }

        // ------- Simulation tick -------
        private void Tick(double dt) {
            // dt is fixed at 0.04 s per tick. nodes and start get their own phase values (the
            // button at 0.6 times the speed) for their animations.
            phase += dt; stT += dt;
            nodes.Phase = (float)phase; start.Phase = (float)(phase * 0.6);
            if (Live) LiveTick();

            // Ping animation (demo only — live nodes are pinged via R2Launcher.Core.Ping)
            if (pinging && !Live) {
                // In Normal mode node i reports at 0.35 + 0.28*i s, so the fourth node reports at
                // 1.19 s. Degraded modes wait 2.2 + 0.15*i s.
                pingT += dt;
                bool all = true;
                for (int i = 0; i < nodes.Items.Count; i++) {
                    Node n = nodes.Items[i];
                    double at = pingMode == PingMode.Normal ? (0.35 + 0.28 * i) : (2.2 + 0.15 * i);
                    if (n.Ping == -1 && pingT >= at) {
                        // AllDown fails every node. RegionDown fails every node not tagged
                        // "tagMain".
                        bool down = pingMode == PingMode.AllDown || (pingMode == PingMode.RegionDown && n.Tag != "tagMain");
                        // A result is the node's base ping plus a random offset from -8 to 8,
                        // never below 5: a base of 38 gives 30 to 46.
                        n.Ping = down ? -2 : Math.Max(5, n.Base + rnd.Next(-8, 9));
                    }
                    if (n.Ping == -1) all = false;
                }
                if (all) {
                    pinging = false;
                    // Once all results are in, auto-pick runs unless a manual pick is still valid.
                    if (!manualPick || nodes.Selected < 0 || nodes.Items[nodes.Selected].Ping < 0) { manualPick = false; auto.Checked = true; AutoPick(); }
                    // A full outage turns Checking into NodesDown; otherwise Checking continues on
                    // its own timer.
                    if (pingMode == PingMode.AllDown && st == St.Checking) SetState(St.NodesDown);
                    if (pingMode == PingMode.RegionDown) ShowToast(L.S("stFallback"));
                    Invalidate(PanelRect);
                }
                nodes.Invalidate();
            }

            // Demo state machine; live states are changed only by the engine and user actions.
            if (!Live) switch (st) {
                case St.Checking:
                    // Checking lasts 1.6 s and then starts downloading, except in AllDown mode,
                    // where the ping result sets NodesDown.
                    if (stT > 1.6 && pingMode != PingMode.AllDown) SetState(St.Downloading);
                    break;
                case St.Downloading:
                    // The speed takes a random step of ±0.8 MB/s per tick, clamped to 6.5 to 13.5.
                    // At 9 MB/s a tick adds 0.36 MB, so 69.4 MB takes about 7.7 s.
                    speed += (rnd.NextDouble() - 0.5) * 1.6;
                    speed = Math.Max(6.5, Math.Min(13.5, speed));
                    doneMB = Math.Min(totalMB, doneMB + speed * dt);
                    // The simulated failure fires once, at 62% of the total (43.0 of 69.4 MB), and
                    // clears its flag.
                    if (failMidway && doneMB >= totalMB * 0.62) { failMidway = false; SetState(St.UpdateFailed); break; }
                    if (doneMB >= totalMB) SetState(St.Verifying);
                    break;
                case St.Verifying:
                    // Verification advances one file every 0.45 s, so five files take 2.25 s.
                    verifyIdx += dt / 0.45;
                    if (verifyIdx >= PatchFiles.Length) SetState(St.Ready);
                    break;
                case St.Launching:
                    // The demo launch lasts 2.2 s, then returns to Ready.
                    if (stT > 2.2) {
                        ShowToast(L.S("demoLaunched"));
                        if (!rememberPwd.Checked) pwd.Box.Text = ""; // 记住口令=OFF：不保存
                        SetState(St.Ready);
                    }
                    break;
                case St.InstallDownloading:
                    if (paused) break;
                    instSpeed += (rnd.NextDouble() - 0.5) * 3.0;
                    instSpeed = Math.Max(22, Math.Min(42, instSpeed));
                    // Install progress runs 40 times faster than the shown speed: at 31 MB/s a
                    // tick adds 31/1024*0.04*40 ≈ 0.048 GB, so 6.2 GB takes about 5 s.
                    instDone = Math.Min(InstallGB, instDone + instSpeed / 1024.0 * dt * 40);
                    // After 2.35 GB the demo switches to the second source once and shows a toast
                    // naming both.
                    if (srcIdx == 0 && instDone >= 2.35) { srcIdx = 1; ShowToast(L.S("srcSwitched", L.S(Sources()[0]), L.S(Sources()[1]))); }
                    if (instDone >= InstallGB) SetState(St.InstallExtracting);
                    break;
                case St.InstallExtracting:
                    // Extraction takes 4 s; the demo then starts a normal check, which runs
                    // through to Ready.
                    extractDone = Math.Min(1.0, extractDone + dt / 4.0);
                    if (extractDone >= 1.0) { ShowToast(L.S("installDone")); Begin(PingMode.Normal, false); }
                    break;
            }

            // The toast disappears once its countdown reaches zero.
            if (toast != null) { toastT -= dt; if (toastT <= 0) toast = null; }

            // Nothing is repainted while minimized; the state keeps advancing.
            if (WindowState == FormWindowState.Minimized) return;
            // Each tick repaints everything below the title bar plus the start button and the
            // route box, whose waiting look follows pinging.
            Invalidate(new Rectangle(0, TitleH, W, H - TitleH)); start.Invalidate();
            routeBox.Waiting = pinging; routeBox.Invalidate();
        }

        private void AutoPick() {
            int best = -1;
            // Picks the lowest non-negative ping, with the first node winning ties; if no node has
            // answered, the selection becomes -1.
            for (int i = 0; i < nodes.Items.Count; i++) { Node n = nodes.Items[i]; if (n.Ping >= 0 && (best < 0 || n.Ping < nodes.Items[best].Ping)) best = i; }
            nodes.Selected = best; nodes.Invalidate();
        }

        private void OnStart() {
            // Live mode has its own handling; the rest is the demo flow.
            if (Live) { LiveOnStart(); return; }
            switch (st) {
                case St.Ready:
                    // An empty account (after trimming) or empty password shows a toast and
                    // focuses whichever box is empty, checking the account first.
                    if (acc.Box.Text.Trim().Length == 0 || pwd.Box.Text.Length == 0) {
                        ShowToast(L.S("needLogin"));
                        (acc.Box.Text.Trim().Length == 0 ? acc.Box : pwd.Box).Focus();
                        break;
                    }
                    // The demo stores the account like live mode: a password only when rememberPwd
                    // is ticked, and removal when remember is off.
                    if (remember.Checked) saved[acc.Box.Text.Trim()] = rememberPwd.Checked ? pwd.Box.Text : null; else saved.Remove(acc.Box.Text.Trim());
                    SetState(St.Launching); break;
                // Choosing install starts the simulated download directly, without a ping.
                case St.InstallChoose: SetState(St.InstallDownloading); break;
                case St.NodesDown: case St.UpdateFailed: Begin(PingMode.Normal, false); break;
                default: break;
            }
        }

        /// <summary>
        /// Maps the state to the start button's label, enabled flag and busy look. Only Ready (when
        /// no self-check failure blocks it), InstallChoose and the retry states enable it. The
        /// default branch covers NodesDown and UpdateFailed.
        /// </summary>
        private void UpdateButton() {
            string key;
            bool en = false, busy = false;
            switch (st) {
                case St.Checking: key = "btnChecking"; break;
                case St.Downloading: key = "btnUpdating"; busy = true; break;
                case St.Verifying: key = "btnUpdating"; busy = true; break;
                case St.Ready:
                    if (CheckBlocked) { key = "btnBlocked"; en = false; }
                    else { key = "btnStart"; en = true; }
                    break;
                case St.Maintenance: key = "btnMaint"; break;
                case St.Launching: key = "btnLaunching"; busy = true; break;
                case St.InstallChoose: key = "btnInstall"; en = true; break;
                // A paused install drops the busy animation.
                case St.InstallDownloading: key = "btnDownloading"; busy = !paused; break;
                case St.InstallExtracting: key = "btnExtracting"; busy = true; break;
                default: key = "btnRetry"; en = true; break;
            }
            start.Text = L.S(key); start.Enabled = en; start.Busy = busy;
            // Language index 2 uses a smaller button font.
            start.FontSize = L.Lang == 2 ? 13.5f : 15f;
        }

        /// <summary>
        /// A new toast replaces the current one and shows for 2.6 s.
        /// </summary>
        private void ShowToast(string s) { toast = s; toastT = 2.6; Invalidate(); }

        // ------- Demo control (upper-right) -------
        private void BuildMenu() {
            // Clearing first keeps a language rebuild from duplicating items. Soak relies on About
            // staying the last menu item.
            demoMenu.Items.Clear();
            demoMenu.Font = L.F(9.5f);
            // Helper that adds a localized item with a click action.
            Action<string, Action> add = (k, a) => { ToolStripMenuItem mi = new ToolStripMenuItem(L.S(k)) { ForeColor = C.Ink, Padding = new Padding(4, 3, 4, 3) }; mi.Click += (s, e) => a(); demoMenu.Items.Add(mi); };
            add("mReplay", () => { manualPick = false; Begin(PingMode.Normal, false); });
            // Install demo: starts pinging so the panel has nodes, then shows the install prompt.
            add("mInstall", () => { manualPick = false; StartPing(PingMode.Normal); SetState(St.InstallChoose); });
            demoMenu.Items.Add(new ToolStripSeparator());
            add("mChecking", () => SetState(St.Checking));
            add("mDownloading", () => SetState(St.Downloading));
            add("mVerifying", () => SetState(St.Verifying));
            add("mReady", () => SetState(St.Ready));
            demoMenu.Items.Add(new ToolStripSeparator());
            add("mMaint", () => SetState(St.Maintenance));
            // Fallback demo only changes the ping mode; it does not restart the update flow.
            add("mFallback", () => { manualPick = false; StartPing(PingMode.RegionDown); });
            add("mNodesDown", () => { manualPick = false; Begin(PingMode.AllDown, false); });
            add("mFailed", () => { manualPick = false; Begin(PingMode.Normal, true); });
            demoMenu.Items.Add(new ToolStripSeparator());
            add("mCheckFail", () => DemoIssues(1));
            add("mCheckWarn", () => DemoIssues(2));
            add("mCheckOk", () => DemoIssues(0));
            demoMenu.Items.Add(new ToolStripSeparator());
            add("mAbout", () => MessageBox.Show(this, L.S("about"), L.S("demoTag"), MessageBoxButtons.OK, MessageBoxIcon.Information));
        }

        /// <summary>
        /// Changing the language refreshes every text, the button and the demo menu at once.
        /// </summary>
        public void SetLanguage(int lang) { L.Lang = lang; ApplyLanguage(); }
        /// <summary>
        /// Restyle runs after the hint change; the menu is rebuilt in the new language.
        /// </summary>
        private void ApplyLanguage() {
            acc.Hint = L.S("accountHint"); pwd.Hint = L.S("passwordHint");
            acc.Restyle(); pwd.Restyle();
            remember.Text = L.S("remember"); rememberPwd.Text = L.S("rememberPwd"); auto.Text = L.S("auto"); retest.Text = L.S("retest");
            UpdateButton(); BuildMenu();
            foreach (Control c in Controls) c.Invalidate();
            Invalidate();
        }

        /// <summary>离屏截图用：按给定状态出图。节点未按照结果会一直"测试中"。</summary>
        public void Pose(St s, PingMode mode) {
            // Freezes the form in a fixed frame for screenshots: the timer stops, issues and toast
            // clear, and phase is pinned at 0.35 so animations render the same every time.
            timer.Stop(); issues = new List<R2Launcher.Core.CheckIssue>(); pinging = false; manualPick = false; toast = null; phase = 0.35;
            nodes.Phase = 0.35f; start.Phase = 0.45f;
            pingMode = mode;
            for (int i = 0; i < nodes.Items.Count; i++) {
                Node n = nodes.Items[i];
                bool down = mode == PingMode.AllDown || (mode == PingMode.RegionDown && n.Tag != "tagMain");
                // Node i gets its base ping plus the i-th fixed offset, unless the mode marks it
                // down: the first node gives 38 + 3 = 41.
                n.Ping = down ? -2 : new[] { 3, -2, 5, 4 }[i] + n.Base;
            }
            // Checking shows the last two nodes still pending, with the wait spinner.
            if (s == St.Checking) { nodes.Items[2].Ping = -1; nodes.Items[3].Ping = -1; pinging = true; }
            auto.Checked = true; AutoPick();
            // Progress figures differ by state: 33.6 MB while downloading, 43.5 MB for the failure
            // frame, and the full total otherwise. Launching is posed 1.1 s in.
            st = s; stT = 0; doneMB = s == St.Downloading ? 33.6 : s == St.UpdateFailed ? 43.5 : totalMB; speed = 10.4; verifyIdx = 2.4; if (s == St.Launching) stT = 1.1;
            instDone = 2.84; instSpeed = 31.6; srcIdx = 1; paused = false; extractDone = 0.57;
            UpdateButton();
            // The fallback toast gets 9 s so it stays visible for the capture.
            if (s == St.Ready && mode == PingMode.RegionDown) { toast = L.S("stFallback"); toastT = 9; }
            // The password box is filled only for the Ready and Launching frames.
            pwd.Box.Text = s == St.Ready || s == St.Launching ? "demo-pass" : "";
            foreach (Control c in Controls) c.Invalidate();
            Invalidate();
        }

        /// <summary>
        /// DrawToBitmap renders the form and its child controls into a new W x H bitmap, which the
        /// caller must dispose.
        /// </summary>
        public Bitmap Snapshot() { Bitmap bmp = new Bitmap(W, H); DrawToBitmap(bmp, new Rectangle(0, 0, W, H)); return bmp; }

        protected override void OnPaint(PaintEventArgs e) {
            // The hot regions are cleared before anything is drawn, so HotButton calls during
            // PaintUi rebuild them.
            Graphics g = e.Graphics; C.Smooth(g);
            hots.Clear();
            // A scene failure is logged and replaced by a plain background, so the UI is still
            // drawn.
            try { scene.Draw(g, SceneTop, phase); } catch (Exception x) { Log.Error("scene", x); g.Clear(C.Bg); }
            try { PaintUi(g); } catch (Exception x) { Log.Error("paint", x); }
        }

        public void Soak(int seconds) {
            // Stress loop: every 3 s it clicks the next demo menu item except About, changing
            // language at the start of each pass (0, 1, 2, 0, ...). On every odd step it presses
            // start, and during an install it toggles pause. It closes after the given seconds.
            DateTime started = DateTime.Now; int step = 0;
            Timer t = new Timer { Interval = 3000 };
            t.Tick += (s, e) => {
                try {
                    if ((DateTime.Now - started).TotalSeconds >= seconds) { t.Stop(); Close(); return; }
                    var items = new List<ToolStripMenuItem>();
                    foreach (ToolStripItem i in demoMenu.Items) { var m = i as ToolStripMenuItem; if (m != null) items.Add(m); }
                    // The last menu item is About; it is removed so its modal box never opens.
                    items.RemoveAt(items.Count - 1); // About
                    int idx = step % items.Count;
                    if (idx == 0) SetLanguage((step / items.Count) % 3);
                    items[idx].PerformClick();
                    if (step % 2 == 1) OnStart();
                    if (st == St.InstallDownloading) { paused = !paused; UpdateButton(); }
                    step++;
                } catch (Exception x) { Log.Error("soak", x); }
            };
            t.Start();
        }

        /// <summary>
        /// 16 steps with alternating radii of 9 and 6.6 give 8 teeth. Each step adds two points at
        /// ±π/32 around the angle i·π/8.
        /// </summary>
        private static void DrawGear(Graphics g, float cx, float cy, Color c) {
            using (GraphicsPath gp = new GraphicsPath()) {
                var pts = new List<PointF>();
                for (int i = 0; i < 16; i++) {
                    double a = i * Math.PI / 8 - 0.25 * Math.PI / 8, b = i * Math.PI / 8 + 0.25 * Math.PI / 8;
                    float r = (i % 2 == 0) ? 9f : 6.6f;
                    pts.Add(new PointF(cx + (float)Math.Cos(a) * r, cy + (float)Math.Sin(a) * r));
                    pts.Add(new PointF(cx + (float)Math.Cos(b) * r, cy + (float)Math.Sin(b) * r));
                }
                gp.AddPolygon(pts.ToArray());
                gp.AddEllipse(cx - 3, cy - 3, 6, 6);
                // Alternate fill leaves the inner circle empty, which makes the centre hole.
                gp.FillMode = FillMode.Alternate;
                using (SolidBrush br = new SolidBrush(c)) g.FillPath(br, gp);
            }
        }

        private void OpenSettings() {
            using (SettingsForm f = new SettingsForm(settings)) {
                // Settings change only on OK. The self-check opens through BeginInvoke, after this
                // dialog has closed.
                if (f.ShowDialog(this) == DialogResult.OK) {
                    settings = f.Result;
                    ShowToast(L.S("setSaved"));
                    if (f.CheckRequested) BeginInvoke((Action)ShowSelfCheck);
                    if (f.RepairRequested) {
                        // Repair runs a deep live update; the demo replays verification.
                        if (Live) RunEngine(false, deep: true);
                        else { StartPing(pingMode); SetState(St.Verifying); }
                    }
                }
            }
        }

        /// <summary>离屏截图：账号下拉打开时。</summary>
        public Bitmap SnapshotAccounts() {
            // Draws the account dropdown into a screenshot below the account box: 32 px per row,
            // at least one row, with a 1 px PanelEdge border.
            Bitmap bmp = Snapshot();
            using (AccountList al = new AccountList { Current = acc.Box.Text.Trim() }) {
                foreach (KeyValuePair<string, string> kv in saved) al.Items.Add(new KeyValuePair<string, bool>(kv.Key, kv.Value != null));
                // The list matches the account box width; an empty saved list still gets one row
                // of height.
                al.Size = new Size(acc.Width, Math.Max(1, al.Items.Count) * 32);
                using (Bitmap p = new Bitmap(al.Width, al.Height))
                using (Graphics g = Graphics.FromImage(bmp)) {
                    al.DrawToBitmap(p, new Rectangle(0, 0, p.Width, p.Height));
                    int x = acc.Left, y = acc.Bottom + 2;
                    using (SolidBrush b = new SolidBrush(C.PanelEdge)) g.FillRectangle(b, x - 1, y - 1, p.Width + 2, p.Height + 2);
                    g.DrawImageUnscaled(p, x, y);
                }
            }
            return bmp;
        }

        /// <summary>离屏截图：线路下拉打开时。</summary>
        public Bitmap SnapshotRoutes() {
            Bitmap bmp = Snapshot();
            // Resizes the real node list to 30 px per row before rendering it, the same size
            // ShowRoutes gives it.
            nodes.Size = new Size(routeBox.Width, Math.Max(1, nodes.Items.Count) * 30);
            using (Bitmap p = new Bitmap(nodes.Width, nodes.Height))
            using (Graphics g = Graphics.FromImage(bmp)) {
                nodes.DrawToBitmap(p, new Rectangle(0, 0, p.Width, p.Height));
                int x = routeBox.Left, y = routeBox.Bottom + 2;
                using (SolidBrush b = new SolidBrush(C.PanelEdge)) g.FillRectangle(b, x - 1, y - 1, p.Width + 2, p.Height + 2);
                g.DrawImageUnscaled(p, x, y);
            }
            return bmp;
        }

        private void ShowRoutes() {
            // A second click while the dropdown is open closes it.
            if (routeDrop != null && routeDrop.Visible) { routeDrop.Close(); return; }
            if (nodes.Items.Count == 0) return;
            // A control can have only one parent, so the node list is taken from its previous host
            // before it is wrapped again.
            if (nodes.Parent != null) nodes.Parent.Controls.Remove(nodes);
            nodes.Size = new Size(routeBox.Width, nodes.Items.Count * 30);
            var host = new ToolStripControlHost(nodes) { Margin = Padding.Empty, Padding = Padding.Empty, AutoSize = false, Size = nodes.Size };
            routeDrop = new ToolStripDropDown { Padding = new Padding(1), Margin = Padding.Empty, BackColor = C.PanelEdge, Renderer = new ToolStripProfessionalRenderer(new DarkColors()) };
            routeDrop.Items.Add(host);
            // On close the dropdown's items are cleared, which detaches the host that wraps the
            // node list.
            routeDrop.Closed += (s, e) => ((ToolStripDropDown)s).Items.Clear();
            routeDrop.Show(routeBox, new Point(0, routeBox.Height + 2));
        }

        private void ShowAccounts() {
            if (accountDrop != null && accountDrop.Visible) { accountDrop.Close(); return; }
            // A new list is built on each open, so it always reflects saved and the current
            // account text.
            AccountList list = new AccountList { Current = acc.Box.Text.Trim() };
            foreach (KeyValuePair<string, string> kv in saved) list.Items.Add(new KeyValuePair<string, bool>(kv.Key, kv.Value != null));
            list.Picked += name => {
                accountDrop.Close();
                acc.Box.Text = name;
                // A saved entry with no password leaves the password box empty, unticks
                // rememberPwd and moves focus to the password box.
                string p; saved.TryGetValue(name, out p);
                pwd.Box.Text = p ?? "";
                remember.Checked = true; rememberPwd.Checked = p != null;
                (p == null ? pwd.Box : acc.Box).Focus();
            };
            // Removal updates saved, and in live mode the store as well. If the removed name is
            // the current account (ignoring case), the fields are cleared.
            list.Removed += name => {
                saved.Remove(name);
                if (Live) LiveForget(name);
                accountDrop.Close();
                if (string.Equals(acc.Box.Text.Trim(), name, StringComparison.OrdinalIgnoreCase)) { acc.Box.Text = ""; pwd.Box.Text = ""; rememberPwd.Checked = false; }
                ShowToast(L.S("accRemoved", name));
            };
            accountDrop = AccountDropDown.Show(acc, list);
        }

        /// <summary>预先裁好右侧面板背景（缩放 + 压暗），绘制时直接贴图。</summary>
        private void BuildPanelImage() {
            // Prepares a panel-sized background once: either a crop of the scene or panel.png,
            // scaled to cover, darkened and shaded at top and bottom. Without a background file
            // nothing is built and DrawPanel uses the plain panel colour.
            try {
                if (string.IsNullOrEmpty(Scene.BackgroundFile)) return;
                string png = Path.Combine(Path.GetDirectoryName(Scene.BackgroundFile), "panel.png");
                string json = Path.ChangeExtension(png, ".json");
                // Defaults: focus at the image centre (0.5, 0.5), dim alpha 150, and no crop from
                // the background.
                bool fromBg = false; double fx = 0.5, fy = 0.5; int dim = 150;
                if (File.Exists(json)) {
                    // The optional JSON sidecar can override focus_x, focus_y, dim and from_bg;
                    // from_bg counts only when it is a real boolean.
                    var m = (Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(File.ReadAllText(json));
                    object v;
                    if (m.TryGetValue("focus_x", out v)) fx = Convert.ToDouble(v);
                    if (m.TryGetValue("focus_y", out v)) fy = Convert.ToDouble(v);
                    if (m.TryGetValue("dim", out v)) dim = Convert.ToInt32(v);
                    if (m.TryGetValue("from_bg", out v) && v is bool) fromBg = (bool)v;
                }
                // Nothing to build when there is no crop request and no panel.png.
                if (!fromBg && !File.Exists(png)) return;
                Rectangle r = PanelRect;
                Bitmap bmp = new Bitmap(r.Width, r.Height);
                // A crop is taken from the back layer at the panel's position; SceneTop turns the
                // panel's form y into scene y.
                using (Image src = fromBg ? scene.BackBitmap.Clone(new Rectangle(r.X, r.Y - SceneTop, r.Width, r.Height), scene.BackBitmap.PixelFormat) : Image.FromFile(png))
                using (Graphics g = Graphics.FromImage(bmp)) {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    // The larger of the two ratios, so the image covers the whole panel: a
                    // 1000x1000 source into 290x436 gives s = 0.436 and a 436x436 image.
                    float s = Math.Max((float)r.Width / src.Width, (float)r.Height / src.Height);
                    float w = src.Width * s, h = src.Height * s;
                    // Centres the focus point and then clamps so no gap shows: ox = min(0, max(290
                    // - 436, 145 - 0.5*436)) = min(0, max(-146, -73)) = -73.
                    float ox = (float)Math.Min(0, Math.Max(r.Width - w, r.Width / 2.0 - fx * w));
                    float oy = (float)Math.Min(0, Math.Max(r.Height - h, r.Height / 2.0 - fy * h));
                    g.DrawImage(src, ox, oy, w, h);
                    // A flat dark overlay with alpha dim, then a vertical shade: 110 alpha at the
                    // top, clear from 30% to 70%, and 130 at the bottom.
                    using (SolidBrush d = new SolidBrush(Clr.Argb(dim, 12, 7, 7))) g.FillRectangle(d, 0, 0, r.Width, r.Height);
                    using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, 0, r.Width, r.Height), Clr.Argb(120, 10, 6, 6), Clr.Argb(0, 10, 6, 6), 90f)) {
                        lg.InterpolationColors = new ColorBlend { Colors = new[] { Clr.Argb(110, 10, 6, 6), Clr.Argb(0, 10, 6, 6), Clr.Argb(0, 10, 6, 6), Clr.Argb(130, 10, 6, 6) }, Positions = new[] { 0f, 0.3f, 0.7f, 1f } };
                        g.FillRectangle(lg, 0, 0, r.Width, r.Height);
                    }
                }
                // Kept in C for DrawPanel, which draws it clipped to the rounded panel.
                C.PanelImage = bmp; C.PanelArea = r;
            } catch (Exception e) { Log.Error("panel-image", e); }
        }

        // =================================================================
        #region drawing
        // =================================================================
        private void PaintUi(Graphics g) {
            // Order matters: later layers draw over earlier ones, so the logo sits over the title
            // bar and the toast covers everything but the border.
            DrawTitleBar(g);
            DrawHeroOverlay(g);
            DrawNotices(g);
            DrawPanel(g);
            DrawBottom(g);
            DrawLogo(g);
            DrawStatusAndVersion(g);
            if (toast != null) DrawToast(g);

            // 窗口描边
            using (Pen p = new Pen(Clr.Argb(90, 64, 46)))
                g.DrawRectangle(p, 0, 0, W - 1, H - 1);
        }

        private void FillBottomBar(Graphics g) {
            // Without a background image the bar is flat. With one, it gets a left-to-right shade:
            // 150 to 130 alpha across the first 62%, fading to 25 by 76% and staying there to the
            // right edge.
            Rectangle bar = new Rectangle(0, HeroBottom, W, H - HeroBottom);
            if (!scene.UsingImage) {
                using (SolidBrush b = new SolidBrush(C.Bg)) g.FillRectangle(b, bar);
                return;
            }
            using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, HeroBottom, W, 10), Color.Black, Color.Black, 0f)) {
                lg.InterpolationColors = new ColorBlend { Colors = new[] { Clr.Argb(150, 10, 6, 6), Clr.Argb(130, 10, 6, 6), Clr.Argb(25, 10, 6, 6), Clr.Argb(25, 10, 6, 6) }, Positions = new[] { 0f, 0.62f, 0.76f, 1f } };
                g.FillRectangle(lg, bar);
            }
        }

        // 服务器状态徽章 + 按钮下方版本号
        private void DrawStatusAndVersion(Graphics g) {
            // The badge shows maintenance, unknown (all nodes down) or OK; every other state
            // counts as OK.
            Color c; string key;
            if (st == St.Maintenance) { c = C.Warn; key = "serverMaint"; }
            else if (st == St.NodesDown) { c = C.Bad; key = "serverUnknown"; }
            else { c = C.Good; key = "serverOk"; }
            Font f = L.F(9f, true);
            string s = L.S(key);
            float w = g.MeasureString(s, f).Width + 32;
            PrepareLogo();
            // The badge sits 30 px right of the drawn logo, or right of the mode chip when there
            // is no logo. chipRight is set by DrawTitleBar, which runs earlier in the same paint.
            float x = (logoBase != null ? LogoX + logoBase.Width : chipRight) + 30;
            RectangleF pill = new RectangleF(x, 9, w, 26);
            using (GraphicsPath gp = C.Round(pill, 13f)) {
                using (SolidBrush b = new SolidBrush(Clr.Argb(150, 8, 5, 5))) g.FillPath(b, gp);
                using (Pen p = new Pen(Clr.Argb(130, c))) g.DrawPath(p, gp);
            }
            // The outer dot pulses with a period of 2π/3 ≈ 2.1 s.
            float pulse = (float)(0.5 + 0.5 * Math.Sin(phase * 3)), cy = pill.Y + 13;
            using (SolidBrush b = new SolidBrush(Clr.Argb((int)(60 + 60 * pulse), c))) g.FillEllipse(b, pill.X + 8, cy - 7, 14, 14);
            using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, pill.X + 11, cy - 4, 8, 8);
            C.Text(g, s, f, C.Ink, new RectangleF(pill.X + 25, pill.Y, w - 27, 26), StringAlignment.Near, StringAlignment.Center);

            // Version text: "not installed" during install states, the old version while checking,
            // "old → new" during updates and failures, and the new version otherwise.
            string ver = st == St.InstallChoose || st == St.InstallDownloading || st == St.InstallExtracting ? L.S("notInstalled")
                : st == St.Checking ? L.S("version", FromVer)
                : st == St.Downloading || st == St.Verifying || st == St.UpdateFailed ? L.S("versionUp", FromVer, ToVer)
                : L.S("version", ToVer);
            C.TextS(g, ver, L.F(7.5f), Clr.Argb(150, C.Soft), new RectangleF(start.Left, start.Bottom + 1, start.Width, 14), StringAlignment.Center, StringAlignment.Center);
        }

        private void DrawTitleBar(Graphics g) {
            // The bar is partly transparent (alpha 150) over an image background and opaque
            // otherwise.
            int barA = scene.UsingImage ? 150 : 255;
            using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, 0, W, TitleH), Clr.Argb(barA, 22, 14, 13), Clr.Argb(barA, 10, 7, 7), 90f))
                g.FillRectangle(lg, 0, 0, W, TitleH);
            using (Pen ln = new Pen(Clr.Argb(60, C.Gold))) g.DrawLine(ln, 0, TitleH - 1, W, TitleH - 1);

            // Without a small logo, a drawn gem, the brand name and a demo/live chip fill the left
            // side; only this branch updates chipRight.
            if (LogoSmall == null) {
                RectangleF logo = new RectangleF(16, 8, 28, 28);
                using (GraphicsPath gem = new GraphicsPath()) {
                    gem.AddPolygon(new[] { new PointF(30, 7), new PointF(44, 22), new PointF(30, 37), new PointF(16, 22) });
                    using (LinearGradientBrush gg = new LinearGradientBrush(logo, C.GoldLight, C.GoldDark, 45f)) g.FillPath(gg, gem);
                    using (Pen ow = new Pen(Clr.Argb(255, 240, 200))) g.DrawPath(ow, gem);
                }
                C.Text(g, "LOGO", L.FixedF(2, 6f, true), Clr.Argb(50, 30, 8), new RectangleF(16, 8, 28, 28), StringAlignment.Center, StringAlignment.Center);
                C.Text(g, L.S("brand"), L.F(11f, true), C.Ink, new RectangleF(54, 0, 160, TitleH), StringAlignment.Near, StringAlignment.Center);

                string modeTag = Live ? L.S("liveTag") : L.S("demoTag");
                Font tf = L.F(8f);
                float tw = g.MeasureString(L.S("brand"), L.F(11f, true)).Width;
                float pw = g.MeasureString(modeTag, tf).Width + 10;
                RectangleF chip = new RectangleF(54 + tw + 6, 13, pw, 18);
                chipRight = chip.Right;
                using (GraphicsPath cp = C.Round(chip, 3f))
                    using (Pen bl = new Pen(Clr.Argb(120, C.Blue))) g.DrawPath(bl, cp);
                C.Text(g, modeTag, tf, C.Blue, chip, StringAlignment.Center, StringAlignment.Center);
            }

            // 右侧工具按钮（右→左）
            int x = W - 92;
            // Window buttons are placed right to left in 46 px slots: close, minimize, settings.
            HotButton(g, new Rectangle(W - 46, 0, 46, TitleH), "close", () => Close(), (gg, r, hov) => {
                if (hov) using (SolidBrush b = new SolidBrush(Clr.Argb(196, 60, 52))) gg.FillRectangle(b, r);
                using (Pen p = new Pen(hov ? Color.White : C.Dim, 1.4f)) { gg.DrawLine(p, r.X + 18, 17, r.X + 28, 27); gg.DrawLine(p, r.X + 28, 17, r.X + 18, 27); }
            });
            HotButton(g, new Rectangle(W - 92, 0, 46, TitleH), "min", () => WindowState = FormWindowState.Minimized, (gg, r, hov) => {
                if (hov) using (SolidBrush b = new SolidBrush(Clr.Argb(56, 30, 26))) gg.FillRectangle(b, r);
                using (Pen p = new Pen(hov ? Color.White : C.Dim, 1.4f)) gg.DrawLine(p, r.X + 18, 23, r.X + 28, 23);
            });
            HotButton(g, new Rectangle(W - 138, 0, 46, TitleH), "settings", OpenSettings, (gg, r, hov) => {
                if (hov) using (SolidBrush b = new SolidBrush(Clr.Argb(56, 30, 26))) gg.FillRectangle(b, r);
                DrawGear(gg, r.X + 23, 22, hov ? C.GoldLight : C.Dim);
            });
            // x began at W - 92 and drops to W - 148, which leaves room for the settings slot and
            // a gap before the demo button.
            x -= 56;

            // Demo 控制面板
            string demo = L.S("demo") + " ▾";
            Font df = L.F(9.5f, true);
            int dw = (int)g.MeasureString(demo, df).Width + 18;
            // The demo button's width is reserved even in live mode, where it is not drawn, so the
            // language button keeps the same position.
            x -= dw;
            Rectangle dr = new Rectangle(x, 9, dw, 26);
            if (!Live) HotButton(g, dr, "demo", () => demoMenu.Show(this, new Point(dr.X, dr.Bottom + 4)), (gg, r, hov) => {
                using (GraphicsPath rp = C.Round(r, 4f)) {
                    using (SolidBrush b = new SolidBrush(hov ? Clr.Argb(40, C.Blue) : Clr.Argb(22, C.Blue))) gg.FillPath(b, rp);
                    using (Pen p = new Pen(Clr.Argb(hov ? 200 : 120, C.Blue))) gg.DrawPath(p, rp);
                }
                C.Text(gg, demo, df, hov ? Color.White : C.Blue, r, StringAlignment.Center, StringAlignment.Center);
            });
            x -= 14;
            using (Pen sep = new Pen(C.PanelEdge)) g.DrawLine(sep, x + 6, 14, x + 6, TitleH - 14);

            {
                // The current language name is drawn in that language's fixed font, and the button
                // width follows its measured text.
                Font f = L.FixedF(L.Lang, 9.5f, true);
                string cur = L.Names[L.Lang] + "  ▾";
                int lw = (int)g.MeasureString(cur, f).Width + 36;
                x -= lw;
                Rectangle lr = new Rectangle(x, 9, lw, 26);
                HotButton(g, lr, "lang", () => ShowLangMenu(lr), (gg, r, hov) => {
                    using (GraphicsPath rp = C.Round(r, 4f)) {
                        using (SolidBrush b = new SolidBrush(hov ? Clr.Argb(60, C.Gold) : Clr.Argb(28, C.Gold))) gg.FillPath(b, rp);
                        using (Pen p = new Pen(Clr.Argb(hov ? 200 : 110, C.Gold))) gg.DrawPath(p, rp);
                    }
                    float gx = r.X + 14, gy = r.Y + r.Height / 2f;
                    // Globe icon: a circle, a narrow ellipse for the meridian, and a horizontal
                    // line.
                    using (Pen p = new Pen(hov ? C.GoldLight : C.Gold, 1.2f)) { gg.DrawEllipse(p, gx - 6, gy - 6, 12, 12); gg.DrawEllipse(p, gx - 2.6f, gy - 6, 5.2f, 12); gg.DrawLine(p, gx - 6, gy, gx + 6, gy); }
                    C.Text(gg, cur, f, hov ? C.GoldLight : C.Ink, new RectangleF(r.X + 24, r.Y, r.Width - 26, r.Height), StringAlignment.Center, StringAlignment.Center);
                });
            }
        }

        private void ShowLangMenu(Rectangle r) {
            langMenu.Items.Clear();
            langMenu.Renderer = new ToolStripProfessionalRenderer(new DarkColors());
            // One item per language, with a check mark and bold font on the current one; each name
            // uses its own language's font.
            for (int i = 0; i < 3; i++) {
                int li = i;
                ToolStripMenuItem mi = new ToolStripMenuItem((L.Lang == i ? "✓  " : "    ") + L.Names[i])
                { ForeColor = L.Lang == i ? C.GoldLight : C.Ink, Font = L.FixedF(i, 10f, L.Lang == i), Padding = new Padding(6, 4, 18, 4) };
                mi.Click += (s, e) => SetLanguage(li);
                langMenu.Items.Add(mi);
            }
            langMenu.Show(this, new Point(r.X, r.Bottom + 4));
        }

        private void HotButton(Graphics g, Rectangle r, string id, Action act, Action<Graphics, Rectangle, bool> paint) {
            // The region is registered before it is drawn, so a click lands on what was painted
            // last. Hover is matched by id, not by position.
            hots.Add(new Hot { R = r, Do = act, Id = id });
            paint(g, r, hoverId == id);
        }

        private void DrawHeroOverlay(Graphics g) {
            // logoY is the top reference for the hero content; the maintenance bar and the
            // self-check banner each push it down.
            int logoY = 60;
            // 维护浮条
            if (st == St.Maintenance) {
                Rectangle bar = new Rectangle(0, TitleH, 640, 58);
                using (LinearGradientBrush lg = new LinearGradientBrush(bar, Clr.Argb(225, 120, 76, 18), Clr.Argb(40, 120, 76, 18), 0f)) g.FillRectangle(lg, bar);
                using (Pen p = new Pen(C.Warn)) g.DrawLine(p, 0, bar.Bottom, 640, bar.Bottom);
                DrawIcon(g, "warn", new RectangleF(22, bar.Y + 17, 24, 24), C.GoldLight);
                C.Text(g, L.S("stMaint", "12:00"), L.F(11.5f, true), Color.White, new RectangleF(56, bar.Y + 6, 570, 24), StringAlignment.Near, StringAlignment.Center);
                C.Text(g, L.S("stMaintSub"), L.F(9f), Clr.Argb(250, 230, 200), new RectangleF(56, bar.Y + 30, 570, 20), StringAlignment.Near, StringAlignment.Center);
                // Below a 58 px maintenance bar the hero content starts 14 px lower.
                logoY = bar.Bottom + 14;
            }

            // 自检结果横幅
            logoY += DrawCheckBanner(g, st == St.Maintenance ? TitleH + 58 : TitleH);

            // 英雄区 LOGO：有 PNG 就贴图
            if (LogoHero != null) {
                // A hero PNG is drawn at its own size. Without one, a text title is drawn, but
                // only when there is no background image.
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(LogoHero, 30, st == St.Maintenance ? logoY + 40 : logoY + TitleH, LogoHero.Width, LogoHero.Height);
            } else if (!scene.UsingImage) {
                float ty = st == St.Maintenance ? logoY + 52 : logoY + 60;
                DrawTitle(g, L.S("heroTitle"), new PointF(40, ty));
                float dy = ty + 58;
                using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(40, dy, 220, 2), C.Gold, Clr.Argb(0, C.Gold), 0f)) g.FillRectangle(lg, 40, dy, 220, 1.5f);
                using (SolidBrush b = new SolidBrush(C.GoldLight)) g.FillPolygon(b, new[] { new PointF(40, dy - 3), new PointF(44, dy + 0.75f), new PointF(40, dy + 4.5f), new PointF(36, dy + 0.75f) });
                C.Text(g, L.S("heroSlogan"), L.F(10f), Clr.Argb(230, C.Ink), new RectangleF(40, dy + 8, 520, 24), StringAlignment.Near, StringAlignment.Center);
            }

            // The sub-caption pill only appears without a background image, right-aligned to x =
            // 632.
            if (!scene.UsingImage) {
                Font f = L.F(7.5f);
                string s = L.S("heroSub");
                float w = g.MeasureString(s, f).Width + 14;
                RectangleF r = new RectangleF(632 - w, logoY - 2, w, 20);
                using (GraphicsPath gp = C.Round(r, 10)) {
                    using (SolidBrush b = new SolidBrush(Clr.Argb(150, 8, 9, 12))) g.FillPath(b, gp);
                    using (Pen p = new Pen(Clr.Argb(80, 246, 214, 140)) { DashStyle = DashStyle.Dash }) g.DrawPath(p, gp);
                }
                C.Text(g, s, f, Clr.Argb(170, 230, 214, 180), r, StringAlignment.Center, StringAlignment.Center);
            }
        }

        private void DrawTitle(Graphics g, string text, PointF at) {
            // Language index 2 uses a smaller title size.
            float size = L.Lang == 2 ? 26f : 34f;
            using (FontFamily ff = new FontFamily(L.F(10f, true).FontFamily.Name)) using (GraphicsPath gp = new GraphicsPath()) {
                // Converts points to pixels at 96 dpi for AddString: 34 pt → 45.3 px.
                gp.AddString(text, ff, 1, size * 96f / 72f, at, StringFormat.GenericTypographic);
                RectangleF bb = gp.GetBounds();
                // Four soft outer strokes of 12, 9, 6 and 3 px build a glow before the dark
                // outline and gradient fill.
                for (int i = 4; i >= 1; i--) using (Pen p = new Pen(Clr.Argb(18, 255, 170, 80), i * 3f) { LineJoin = LineJoin.Round }) g.DrawPath(p, gp);
                using (Pen p = new Pen(Clr.Argb(220, 30, 16, 6), 4f) { LineJoin = LineJoin.Round }) g.DrawPath(p, gp);
                using (LinearGradientBrush lg = new LinearGradientBrush(new RectangleF(bb.X, bb.Y - 1, bb.Width, bb.Height + 2), Color.Black, Color.Black, 90f)) {
                    lg.InterpolationColors = new ColorBlend {
                        Colors = new[] { Clr.Argb(255, 252, 236), C.GoldLight, C.GoldDark, Clr.Argb(244, 196, 110) },
                        Positions = new[] { 0f, 0.45f, 0.75f, 1f }
                    };
                    g.FillPath(lg, gp);
                }
                using (Pen p = new Pen(Clr.Argb(160, 255, 236, 190), 0.8f)) g.DrawPath(p, gp);
                // 周期性 sheen
                float sx = (float)((phase * 0.18) % 1) * (bb.Width + 300) - 150;
                // The sheen band moves with phase * 0.18, a cycle of about 5.6 s, starting 150 px
                // left of the text. It is clipped to the glyph path, and the previous clip is
                // restored afterwards.
                RectangleF band = new RectangleF(bb.X + sx, bb.Y, 60, bb.Height);
                Region saved = g.Clip; g.SetClip(gp, CombineMode.Intersect);
                using (LinearGradientBrush bl = new LinearGradientBrush(band, Color.Transparent, Color.Transparent, 20f)) {
                    bl.InterpolationColors = new ColorBlend { Colors = new[] { Clr.Argb(0, 255, 255, 255), Clr.Argb(150, 255, 255, 255), Clr.Argb(0, 255, 255, 255) }, Positions = new[] { 0f, .5f, 1f } };
                    g.FillRectangle(bl, band);
                }
                g.Clip = saved; saved.Dispose();
            }
        }

        // 面板 / 公告框的角饰
        private static void Corners(Graphics g, RectangleF r, Color c, float len) {
            // Draws an L-shaped mark of length len at each corner, then a small diamond at each
            // corner point.
            using (Pen p = new Pen(c, 1.6f)) {
                g.DrawLines(p, new[] { new PointF(r.X, r.Y + len), new PointF(r.X, r.Y), new PointF(r.X + len, r.Y) });
                g.DrawLines(p, new[] { new PointF(r.Right - len, r.Y), new PointF(r.Right, r.Y), new PointF(r.Right, r.Y + len) });
                g.DrawLines(p, new[] { new PointF(r.X, r.Bottom - len), new PointF(r.X, r.Bottom), new PointF(r.X + len, r.Bottom) });
                g.DrawLines(p, new[] { new PointF(r.Right - len, r.Bottom), new PointF(r.Right, r.Bottom), new PointF(r.Right, r.Bottom - len) });
            }
            using (SolidBrush b = new SolidBrush(c))
                foreach (PointF p in new[] { new PointF(r.X, r.Y), new PointF(r.Right, r.Y), new PointF(r.X, r.Bottom), new PointF(r.Right, r.Bottom) })
                    g.FillPolygon(b, new[] { new PointF(p.X, p.Y - 3), new PointF(p.X + 3, p.Y), new PointF(p.X, p.Y + 3), new PointF(p.X - 3, p.Y) });
        }

        private void DrawNotices(Graphics g) {
            Rectangle a = NoticeRect;
            using (GraphicsPath p = C.Round(a, 6f)) {
                using (LinearGradientBrush lg = new LinearGradientBrush(a, Clr.Argb(170, 22, 12, 11), Clr.Argb(205, 8, 5, 5), 90f)) g.FillPath(lg, p);
                using (Pen e = new Pen(Clr.Argb(70, C.Gold))) g.DrawPath(e, p);
            }
            // The corner marks sit 3 px outside the box.
            Corners(g, new RectangleF(a.X - 3, a.Y - 3, a.Width + 6, a.Height + 6), Clr.Argb(200, C.Gold), 12);

            using (SolidBrush b = new SolidBrush(C.Gold)) g.FillRectangle(b, a.X + 14, a.Y + 15, 3, 16);
            C.Text(g, L.S("notice"), L.F(11f, true), C.Ink, new RectangleF(a.X + 24, a.Y + 8, 200, 30), StringAlignment.Near, StringAlignment.Center);
            Rectangle more = new Rectangle(a.Right - 82, a.Y + 10, 70, 26);
            // "More" opens the configured news link; in demo mode it shows a toast.
            HotButton(g, more, "more", () => OpenLink("news"), (gg, r, hov) => C.Text(gg, L.S("more"), L.F(9f), hov ? C.GoldLight : C.Dim, r, StringAlignment.Far, StringAlignment.Center));
            using (Pen p = new Pen(Clr.Argb(50, 255, 255, 255))) g.DrawLine(p, a.X + 14, a.Y + 42, a.Right - 14, a.Y + 42);

            // Each row is its own hot region and opens the news entry with the same index.
            for (int i = 0; i < NoticeCount; i++) {
                Rectangle r = new Rectangle(a.X + 8, a.Y + 48 + i * 31, a.Width - 16, 30);
                int ni = i; string tagKey = NoticeTag(i);
                // Tag colour by key: maintenance is warn, update is blue, event is good, and
                // anything else is gold.
                Color tc = tagKey == "tagMaint" ? C.Warn : tagKey == "tagUpdate" ? C.Blue : tagKey == "tagEvent" ? C.Good : C.Gold;
                HotButton(g, r, "n" + i, () => OpenNews(ni), (gg, rr, hov) => {
                    if (hov) using (GraphicsPath p = C.Round(rr, 4f)) using (SolidBrush b = new SolidBrush(Clr.Argb(18, 255, 255, 255))) gg.FillPath(b, p);
                    Font tagF = L.F(8f, true);
                    RectangleF tag = new RectangleF(rr.X + 6, rr.Y + 6, TagW(gg), 18);
                    using (GraphicsPath p = C.Round(tag, 3f)) {
                        using (SolidBrush b = new SolidBrush(Clr.Argb(40, tc))) gg.FillPath(b, p);
                        using (Pen e = new Pen(Clr.Argb(150, tc))) gg.DrawPath(e, p);
                    }
                    C.Text(gg, L.S(tagKey), tagF, tc, tag, StringAlignment.Center, StringAlignment.Center);
                    // The title fills the space between the tag and the 52 px date column.
                    C.Text(gg, NoticeTitle(ni), L.F(9.5f), hov ? C.GoldLight : C.Ink, new RectangleF(tag.Right + 10, rr.Y, rr.Right - tag.Right - 64, rr.Height), StringAlignment.Near, StringAlignment.Center);
                    C.Text(gg, NoticeDate(ni), L.FixedF(2, 8.5f), C.Faint, new RectangleF(rr.Right - 52, rr.Y, 46, rr.Height), StringAlignment.Far, StringAlignment.Center);
                });
            }
        }
        /// <summary>按实际绘制宽度取最宽的标签</summary>
        private float TagW(Graphics g) {
            // All tags share the width of the widest localized tag plus 10 px, so titles line up
            // whatever the language.
            float w = 0;
            foreach (string k in new[] { "tagMaint", "tagUpdate", "tagEvent", "tagInfo" }) w = Math.Max(w, g.MeasureString(L.S(k), L.F(8f, true)).Width);
            return w + 10;
        }

        private void DrawPanel(Graphics g) {
            Rectangle r = PanelRect;
            using (GraphicsPath p = C.Round(r, 8f)) {
                using (SolidBrush b = new SolidBrush(C.Panel)) g.FillPath(b, p);
                // The prepared image is clipped to the rounded path, and the previous clip is
                // restored.
                if (C.PanelImage != null) { // 预先缩放、压暗过
                    Region saved = g.Clip; g.SetClip(p, CombineMode.Intersect);
                    g.DrawImageUnscaled(C.PanelImage, r.X, r.Y);
                    g.Clip = saved; saved.Dispose();
                }
                using (Pen e = new Pen(C.PanelEdge)) g.DrawPath(e, p);
            }
            using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(r.X, r.Y, r.Width, 3), C.GoldDark, C.GoldLight, 0f))
                g.FillRectangle(lg, r.X + 8, r.Y, r.Width - 16, 2);
            Art.Glow(g, r.X + 40, r.Y - 30, r.Width - 80, 60, Clr.Argb(60, 255, 190, 110));
            Corners(g, new RectangleF(r.X - 4, r.Y - 4, r.Width + 8, r.Height + 8), Clr.Argb(210, C.Gold), 16);

            C.TextS(g, L.S("account"), L.F(9f, true), C.Soft, new RectangleF(670, 74, 200, 22), StringAlignment.Near, StringAlignment.Center);
            C.TextS(g, L.S("password"), L.F(9f, true), C.Soft, new RectangleF(670, 140, 200, 22), StringAlignment.Near, StringAlignment.Center);

            // 分隔线 + 注册/忘记口令
            Font lf = L.F(9f);
            string reg = L.S("register"), fg = L.S("forgot");
            int regW = (int)g.MeasureString(reg, lf).Width + 4, fgW = (int)g.MeasureString(fg, lf).Width + 4;
            // Centres the "forgot | register" pair: total = forgot width + 22 px gap + register
            // width, and x0 starts half the leftover panel width in. The pair sits 34 px above the
            // panel bottom.
            int y = PanelRect.Bottom - 34, gap = 22, total = fgW + gap + regW, x0 = PanelRect.X + (PanelRect.Width - total) / 2;
            using (Pen p = new Pen(C.PanelEdge)) g.DrawLine(p, 670, y - 8, 924, y - 8);
            Rectangle rfg = new Rectangle(x0, y, fgW, 22), rreg = new Rectangle(x0 + fgW + gap, y, regW, 22);
            HotButton(g, rfg, "forgot", () => OpenLink("forgot"), (gg, r1, h) => C.TextS(gg, fg, lf, h ? C.GoldLight : C.Soft, r1, StringAlignment.Center, StringAlignment.Center));
            C.TextS(g, "|", lf, C.Faint, new RectangleF(rfg.Right, y, gap, 22), StringAlignment.Center, StringAlignment.Center);
            HotButton(g, rreg, "reg", () => OpenLink("register"), (gg, r1, h) => C.TextS(gg, reg, lf, h ? C.GoldLight : C.Gold, r1, StringAlignment.Center, StringAlignment.Center));

            using (Pen p = new Pen(C.PanelEdge)) g.DrawLine(p, 670, 264, 924, 264);
            C.Text(g, L.S("nodes"), L.F(10f, true), C.Ink, new RectangleF(670, 274, 160, 24), StringAlignment.Near, StringAlignment.Center);

            Color msgC = C.Dim;
            string msg;
            Node sel = nodes.Selected >= 0 ? nodes.Items[nodes.Selected] : null;
            // Pick message: waiting while pinging with no usable pick; none when nothing is
            // selected; a fallback warning for the main node in RegionDown; otherwise auto or
            // manual with the node name and ping.
            if (pinging && (sel == null || sel.Ping < 0)) msg = L.S("pickWait");
            else if (sel == null) { msg = L.S("pickNone"); msgC = C.Bad; }
            else if (pingMode == PingMode.RegionDown && sel.Tag == "tagMain") { msg = L.S("pickFallback"); msgC = C.Warn; }
            else msg = L.S(manualPick ? "pickManual" : "pickAuto", L.S(sel.Key), sel.Ping);
            C.TextS(g, msg, L.F(8.5f), msgC == C.Dim ? C.Soft : msgC, new RectangleF(670, 378, 254, 22), StringAlignment.Near, StringAlignment.Center);
        }

        private void DrawBottom(Graphics g) {
            FillBottomBar(g);
            using (LinearGradientBrush lg = new LinearGradientBrush(new Rectangle(0, HeroBottom, W, 2), Clr.Argb(0, C.Gold), C.Gold, 0f)) {
                lg.InterpolationColors = new ColorBlend { Colors = new[] { Clr.Argb(0, C.Gold), Clr.Argb(200, C.Gold), Clr.Argb(0, C.Gold) }, Positions = new[] { 0f, .6f, 1f } };
                g.FillRectangle(lg, 0, HeroBottom, W, 1);
            }

            // frac controls the bar: a negative value means indeterminate, 0 an empty track, and
            // anything above 0 a fill.
            string title, file = null, pct = null; float frac = 0f; Color col = C.Gold, titC = C.Ink;
            switch (st) {
                case St.Checking:
                    title = L.S("stChecking"); frac = -1; // indeterminate
                    // While live scanning reports a file, Checking becomes a determinate scan with
                    // a file counter capped at the file count.
                    if (Live && scanTotal > 0 && liveFile != null) {
                        frac = (float)Math.Min(1.0, scanDone / (double)scanTotal); pct = (frac * 100).ToString("0") + "%";
                        title = L.S("stScanning");
                        file = L.S("file") + "  " + liveFile + "     " + L.S("files", Math.Min(liveCount, scanIndex + 1), liveCount);
                    }
                    break;
                case St.Downloading: {
                        double acc = 0; int cur = 0;
                        // Demo current file from running totals: at 60 MB the totals are 48.2 and
                        // 58.3, and 60 < 68.4, so index 2 (etc/etc1.rfs).
                        if (!Live) for (int i = 0; i < PatchMB.Length; i++) { if (doneMB < acc + PatchMB[i]) { cur = i; break; } acc += PatchMB[i]; cur = i; }
                        frac = (float)(doneMB / totalMB); title = L.S("stDownloading"); pct = (frac * 100).ToString("0") + "%";
                        // Remaining seconds are rounded up, with the speed floored at 0.1: 30 MB
                        // left at 10 MB/s gives 3 s.
                        int rem = (int)Math.Ceiling((totalMB - doneMB) / Math.Max(0.1, speed));
                        file = (Live ? "" : L.S("file") + "  " + PatchFiles[cur] + "     ") + L.S("speed") + "  " + L.S("mbs", speed)
                             + "     " + L.S("remain") + "  " + Secs(rem) + "     " + L.S("size", doneMB, totalMB)
                             + (Live ? "     " + L.S("source") + "  " + SourceName() : "  ·  " + L.S("files", (cur + 1), PatchFiles.Length));
                        break;
                    }
                case St.Verifying: {
                        // The file index is clamped to the last file, because verifyIdx can reach
                        // VerifyCount just before the state changes.
                        int i = Math.Min(VerifyCount - 1, (int)verifyIdx);
                        frac = (float)(verifyIdx / VerifyCount); title = L.S("stVerifying"); pct = (frac * 100).ToString("0") + "%";
                        file = L.S("file") + "  " + VerifyName(i) + "     SHA-256     " + L.S("files", (i + 1), VerifyCount);
                        col = C.Blue;
                        break;
                    }
                case St.Ready:
                    title = L.S("stReady"); frac = 1f; pct = "100%"; col = C.Gold; titC = C.GoldLight;
                    file = L.S("allOk", VerifyCountAll) + "  ·  " + ToVer;
                    break;
                case St.Maintenance:
                    title = L.S("stMaint", "12:00"); frac = 1f; pct = "100%"; col = titC = C.Warn;
                    file = L.S("stMaintSub");
                    break;
                case St.NodesDown:
                    title = L.S("stNodesDown"); frac = 0f; titC = C.Bad;
                    file = L.S("stNodesDownSub");
                    break;
                case St.UpdateFailed:
                    title = Live ? L.S("stFailedLive", liveError ?? "") : L.S("stFailed", "gui/gui.rfs");
                    frac = (float)(doneMB / totalMB); pct = (frac * 100).ToString("0") + "%";
                    col = C.Bad; titC = C.Bad;
                    file = L.S("stFailedSub");
                    break;
                case St.InstallChoose:
                    title = L.S("stNoClient"); frac = 0f; titC = C.GoldLight;
                    file = L.S("stNoClientSub", InstallDir, NeedGB, FreeGB);
                    break;
                case St.InstallDownloading: {
                        frac = (float)(instDone / InstallGB);
                        // The demo splits the install into 7 parts: part = whole GB done + 1,
                        // capped at 7.
                        int cur = Math.Min(7, (int)instDone + 1);
                        title = paused ? L.S("stPaused") : L.S("stInstallDl");
                        if (paused) { titC = col = C.Warn; }
                        pct = (frac * 100).ToString("0.0") + "%";
                        // GB left is converted to MB and divided by the speed (at least 1): 3 GB
                        // at 31 MB/s gives ceil(99.1) = 100 s.
                        int rem = (int)Math.Ceiling((InstallGB - instDone) * 1024 / Math.Max(1, instSpeed));
                        file = (Live ? "" : L.S("part", cur, 7) + "     ")
                             + L.S("source") + "  " + SourceName() + "     "
                             + (paused ? "" : L.S("speed") + "  " + L.S("mbs", instSpeed) + "     " + L.S("remain") + "  " + Secs(rem) + "     ")
                             + L.S("gb", instDone, InstallGB);
                        break;
                    }
                case St.InstallExtracting: {
                        frac = (float)extractDone; pct = (frac * 100).ToString("0") + "%"; col = C.Blue;
                        title = L.S("stExtracting");
                        int cur = Math.Min(7, (int)(extractDone * 7) + 1);
                        file = InstallDir + "     " + L.S("part", cur, 7) + "     SHA-256 ✓";
                        break;
                    }
                // The default branch covers Launching and shows the chosen route with its ping.
                default: title = L.S("stLaunching"); frac = -1; col = C.Good;
                    file = nodes.Selected >= 0 ? L.S(manualPick ? "pickManual" : "pickAuto", L.S(nodes.Items[nodes.Selected].Key), nodes.Items[nodes.Selected].Ping) : null;
                    break;
            }

            // The status icon follows the state: a cross for failures, a tick for Ready, a warning
            // for maintenance and the install prompt, and a spinner for everything else.
            if (st == St.NodesDown || st == St.UpdateFailed) DrawIcon(g, "x", new RectangleF(24, 522, 20, 20), titC);
            else if (st == St.Ready) DrawIcon(g, "ok", new RectangleF(24, 522, 20, 20), titC);
            else if (st == St.Maintenance || st == St.InstallChoose) DrawIcon(g, "warn", new RectangleF(24, 522, 20, 20), titC);
            else DrawIcon(g, "spin", new RectangleF(24, 522, 20, 20), C.Gold);
            C.Text(g, title, L.F(11f, true), titC, new RectangleF(52, 518, 560, 28), StringAlignment.Near, StringAlignment.Center);

            if (st == St.InstallDownloading) {
                Font f = L.F(9f, true); string lab = (paused ? "▶ " + L.S("resume") : "❚❚ " + L.S("pause"));
                int w = (int)g.MeasureString(lab, f).Width + 16;
                // Pause and resume flip paused and refresh the button; in live mode this also
                // cancels or restarts the engine.
                HotButton(g, new Rectangle(596 - w, 521, w, 24), "pause", () => { paused = !paused; UpdateButton(); Invalidate();
                    if (Live) LivePause(paused);
                }, (gg, r, hov) => {
                    using (GraphicsPath gp = C.Round(r, 4f)) using (Pen p = new Pen(hov ? C.Gold : C.InputEdge)) gg.DrawPath(p, gp);
                    C.Text(gg, lab, f, hov ? C.GoldLight : C.Dim, r, StringAlignment.Center, StringAlignment.Center);
                });
            }
            if (st == St.InstallChoose) {
                Font f = L.F(9f); string chg = L.S("change"); int w = (int)g.MeasureString(chg, f).Width + 16;
                // Changing the install folder only shows a demo toast, in both modes.
                HotButton(g, new Rectangle(700 - w, 521, w, 24), "chdir", () => ShowToast(L.S("dirDemo")), (gg, r, hov) => {
                    using (GraphicsPath gp = C.Round(r, 4f)) using (Pen p = new Pen(hov ? C.Gold : C.InputEdge)) gg.DrawPath(p, gp);
                    C.Text(gg, chg, f, hov ? C.GoldLight : C.Ink, r, StringAlignment.Center, StringAlignment.Center);
                });
            }
            // The percentage is red after a failure and light gold otherwise.
            if (pct != null) C.Text(g, pct, L.FixedF(2, 12f, true), st == St.UpdateFailed ? C.Bad : C.GoldLight, new RectangleF(600, 518, 100, 28), StringAlignment.Far, StringAlignment.Center);

            // Progress bar
            RectangleF track = new RectangleF(24, 552, 676, 10);
            using (GraphicsPath tp = C.Round(track, 5f)) {
                using (SolidBrush b = new SolidBrush(Clr.Argb(34, 22, 20))) g.FillPath(b, tp);
                using (Pen p = new Pen(Clr.Argb(70, 48, 38))) g.DrawPath(p, tp);
            }
            if (frac < 0) {
                // The indeterminate band is 160 px wide and crosses the track every 1/0.7 ≈ 1.4 s.
                // It is cut to the track, and a sliver under 1 px is not drawn.
                float seg = (float)((phase * 0.7) % 1) * (track.Width + 160) - 160;
                RectangleF band = RectangleF.Intersect(new RectangleF(track.X + seg, track.Y, 160, track.Height), track);
                if (band.Width > 1) using (GraphicsPath bp = C.Round(band, 5f))
                        using (LinearGradientBrush bl = new LinearGradientBrush(new RectangleF(track.X + seg - 1, track.Y, 162, track.Height), Clr.Argb(0, col), col, 0f))
                            g.FillPath(bl, bp);
            } else if (frac > 0) {
                // Any positive fraction shows at least 10 px, so very early progress stays
                // visible.
                RectangleF fill = new RectangleF(track.X, track.Y, Math.Max(10, track.Width * frac), track.Height);
                using (GraphicsPath fp = C.Round(fill, 5f)) {
                    using (LinearGradientBrush fl = new LinearGradientBrush(fill, C.Mix(col, Color.Black, 0.35f), C.Mix(col, Color.White, 0.25f), 0f)) g.FillPath(fl, fp);
                    if (st == St.Downloading || st == St.Verifying) {
                        // A moving sheen runs only while downloading or verifying, clipped to the
                        // filled part.
                        float ssx = (float)((phase * 0.9) % 1) * (fill.Width + 80) - 80;
                        RectangleF sb = new RectangleF(fill.X + ssx, fill.Y, 80, fill.Height);
                        using (LinearGradientBrush slg = new LinearGradientBrush(sb, Color.Transparent, Color.Transparent, 0f)) {
                            slg.InterpolationColors = new ColorBlend { Colors = new[] { Clr.Argb(0, 255, 255, 255), Clr.Argb(110, 255, 255, 255), Clr.Argb(0, 255, 255, 255) }, Positions = new[] { 0f, .5f, 1f } };
                            Region saved = g.Clip; g.SetClip(fp); g.FillRectangle(slg, sb); g.Clip = saved; saved.Dispose();
                        }
                    }
                }
                // A glowing tip marks the leading edge until the bar is full.
                if (frac < 1) { // 尖端亮点
                    float tipX = fill.Right - 3, tipY = fill.Y + fill.Height / 2;
                    Art.Glow(g, tipX - 18, tipY - 12, 36, 24, Clr.Argb(200, C.Mix(col, Color.White, 0.5f)));
                    using (SolidBrush b = new SolidBrush(Clr.Argb(255, 255, 248, 230))) g.FillEllipse(b, tipX - 2.5f, tipY - 2.5f, 5f, 5f);
                }
            }

            if (file != null) C.Text(g, file, L.F(8.5f), C.Dim, new RectangleF(24, 566, 676, 24), StringAlignment.Near, StringAlignment.Center);

            // DIRECT START button emphasis when ready
            if (start.Enabled && st == St.Ready && start.Skin == null) { // 带皮肤时 PNG 已自带发光
                // The breathing glow behind the start button appears only in Ready with no skin.
                // It is clipped to the bottom bar so it never spills above HeroBottom.
                float breathe = 0.5f + 0.5f * (float)Math.Sin(phase * 2.6);
                Rectangle b = start.Bounds;
                Region saved = g.Clip; g.SetClip(new Rectangle(0, HeroBottom + 1, W, H - HeroBottom - 2));
                Art.Glow(g, b.X - 30, b.Y - 22, b.Width + 60, b.Height + 44, Clr.Argb((int)(70 + 90 * breathe), 255, 190, 90));
                g.Clip = saved; saved.Dispose();
            }
            if (start.Skin == null)
                Corners(g, new RectangleF(start.Left - 5, start.Top - 5, start.Width + 10, start.Height + 10), Clr.Argb(start.Enabled ? 220 : 90, C.Gold), 10f);
        }

        /// <summary>
        /// Under a minute shows seconds; otherwise minutes and the remainder: 100 gives 1 and 40.
        /// </summary>
        private static string Secs(int s) { return s < 60 ? L.S("sec", s) : L.S("minsec", s / 60, s % 60); }

        private void DrawToast(Graphics g) {
            Font f = L.F(9.5f, true);
            float w = g.MeasureString(toast, f).Width + 40;
            // The toast is centred on x = 332, over the left part of the window at a fixed height
            // of y = 270, and its width follows the text.
            RectangleF r = new RectangleF(332 - w / 2, 270, w, 34);
            using (GraphicsPath gp = C.Round(r, 17)) {
                using (SolidBrush b = new SolidBrush(Clr.Argb(235, 22, 26, 34))) g.FillPath(b, gp);
                using (Pen p = new Pen(C.Gold)) g.DrawPath(p, gp);
            }
            C.Text(g, toast, f, C.GoldLight, r, StringAlignment.Center, StringAlignment.Center);
        }

        private void DrawIcon(Graphics g, string kind, RectangleF r, Color c) {
            using (Pen p = new Pen(c, 2f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round }) {
                float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
                switch (kind) {
                    case "ok":
                        g.DrawEllipse(p, r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
                        g.DrawLines(p, new[] { new PointF(r.X + 5.5f, cy + 0.5f), new PointF(r.X + 8.5f, cy + 3.5f), new PointF(r.Right - 5, cy - 3.5f) });
                        break;
                    case "x":
                        g.DrawEllipse(p, r.X + 1, r.Y + 1, r.Width - 2, r.Height - 2);
                        g.DrawLine(p, cx - 3.5f, cy - 3.5f, cx + 3.5f, cy + 3.5f);
                        g.DrawLine(p, cx + 3.5f, cy - 3.5f, cx - 3.5f, cy + 3.5f);
                        break;
                    case "warn":
                        g.DrawPolygon(p, new[] { new PointF(cx, r.Y + 1), new PointF(r.Right - 1, r.Bottom - 2), new PointF(r.X + 1, r.Bottom - 2) });
                        g.DrawLine(p, cx, r.Y + r.Height * 0.38f, cx, r.Y + r.Height * 0.62f);
                        using (SolidBrush b = new SolidBrush(c)) g.FillEllipse(b, cx - 1.3f, r.Bottom - 6.5f, 2.6f, 2.6f);
                        break;
                    default: // spin
                        using (Pen q = new Pen(Clr.Argb(60, c), 2f)) g.DrawEllipse(q, r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4);
                        // The spinner arc turns once per second of phase and sweeps 100 degrees.
                        g.DrawArc(p, r.X + 2, r.Y + 2, r.Width - 4, r.Height - 4, (float)((phase * 360) % 360), 100f);
                        break;
                }
            }
        }

        #endregion

        // ------------- input -------------
        private Hot HitTest(Point p) { foreach (Hot h in hots) if (h.R.Contains(p)) return h; return null; }
        protected override void OnMouseMove(MouseEventArgs e) {
            // Cursor and repaint change only when the hovered id changes, not on every move.
            Hot h = HitTest(e.Location); string id = h == null ? null : h.Id;
            if (id != hoverId) { hoverId = id; Cursor = h != null ? Cursors.Hand : Cursors.Default; Invalidate(); }
            base.OnMouseMove(e);
        }
        protected override void OnMouseLeave(EventArgs e) { if (hoverId != null) { hoverId = null; Invalidate(); } base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) {
            // A left press in the title bar that misses every hot region releases mouse capture
            // and sends a message to this window so the system starts moving it; normal mouse-down
            // handling is skipped.
            if (e.Button == MouseButtons.Left && HitTest(e.Location) == null && e.Y < TitleH) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)2, IntPtr.Zero); return; }
            base.OnMouseDown(e);
        }
        /// <summary>
        /// Only a left click on a hot region runs its action.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e) { Hot h = HitTest(e.Location); if (h != null && e.Button == MouseButtons.Left) h.Do(); base.OnMouseClick(e); }
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [System.Runtime.InteropServices.DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);
        /// <summary>
        /// Adds the minimize-box style, which the borderless form lacks otherwise.
        /// </summary>
        protected override CreateParams CreateParams { get { CreateParams cp = base.CreateParams; cp.Style |= 0x20000; /* WS_MINIMIZEBOX */ return cp; } }

        // ================= Self-check / repair =======

        private List<R2Launcher.Core.CheckIssue> issues = new List<R2Launcher.Core.CheckIssue>();
        /// <summary>
        /// Any fail-level issue blocks the start button and turns the banner red.
        /// </summary>
        private bool CheckBlocked { get { return issues.Exists(i => i.Level == R2Launcher.Core.CheckLevel.Fail); } }

        /// <summary>跑一次自检，结果回到 UI 线程。</summary>
        private void RunSelfCheck(string clientDir, List<string> missing, long needBytes) {
            // Runs on the calling thread (the engine thread) and posts the result list back,
            // replacing issues as a whole. A null missing list becomes an empty one.
            var inp = new R2Launcher.Core.SelfCheckInput {
                ClientDir = clientDir, Lang = L.Codes[L.Lang],
                MissingFiles = missing ?? new List<string>(), NeedBytes = needBytes
            };
            // 自检内部的异常经 Log.Error 写入日志
            R2Launcher.Core.SelfCheck.Log = s => Log.Error("selfcheck", new Exception(s));
            var res = R2Launcher.Core.SelfCheck.Run(inp);
            // Refreshes the button because a new issue list can block or unblock starting.
            Ui(() => { issues = res; UpdateButton(); Invalidate(); });
        }

        private int DrawCheckBanner(Graphics g, int y) {
            // Without issues no banner is drawn, and 0 is returned so the hero content does not
            // move.
            if (issues.Count == 0) return 0;
            bool fail = CheckBlocked;
            Color c = fail ? C.Bad : C.Warn;
            Rectangle bar = new Rectangle(0, y, 640, TitleH);
            using (LinearGradientBrush lg = new LinearGradientBrush(bar, Clr.Argb(225, fail ? 120 : 110, fail ? 22 : 74, fail ? 18 : 16), Clr.Argb(30, 40, 10, 8), 0f))
                g.FillRectangle(lg, bar);
            using (Pen p = new Pen(c)) g.DrawLine(p, 0, bar.Bottom, 640, bar.Bottom);
            DrawIcon(g, fail ? "x" : "warn", new RectangleF(20, y + 11, 22, 22), fail ? Clr.Argb(255, 200, 190) : C.GoldLight);
            var first = issues[0];
            // The count covers only issues at the banner's level: fails when any exist, otherwise
            // warnings. The detail line always shows the first issue in the list.
            int count = issues.Count(i => i.Level == (fail ? R2Launcher.Core.CheckLevel.Fail : R2Launcher.Core.CheckLevel.Warn));
            C.TextS(g, L.S(fail ? "chkBannerFail" : "chkBannerWarn", count),
                    L.F(10.5f, true), Color.White, new RectangleF(52, y + 2, 440, 22), StringAlignment.Near, StringAlignment.Center);
            C.TextS(g, first.Code + "  " + L.S(first.Key),
                    L.F(8.5f), Clr.Argb(250, 232, 210), new RectangleF(52, y + 22, 440, 18), StringAlignment.Near, StringAlignment.Center);
            Rectangle btn = new Rectangle(500, y + 9, 124, 26);
            HotButton(g, btn, "chk", ShowSelfCheck, (gg, r, hov) => {
                using (GraphicsPath gp = C.Round(r, 4f)) {
                    using (SolidBrush b = new SolidBrush(hov ? Clr.Argb(90, 0, 0, 0) : Clr.Argb(60, 0, 0, 0))) gg.FillPath(b, gp);
                    using (Pen p = new Pen(hov ? Color.White : Clr.Argb(200, 255, 230, 200))) gg.DrawPath(p, gp);
                }
                C.Text(gg, L.S("chkView"), L.F(9f, true), Color.White, r, StringAlignment.Center, StringAlignment.Center);
            });
            // The reported height is the 44 px bar plus a 2 px gap.
            return 46;
        }

        private void ShowSelfCheck() {
            using (SelfCheckForm f = new SelfCheckForm(this)) f.ShowDialog(this);
        }

        public List<R2Launcher.Core.CheckIssue> Issues { get { return issues; } }

        /// <summary>重新跑一次自检并刷新横幅，完成后回调</summary>
        public void Recheck(Action done) {
            // Demo mode has nothing to check and calls back at once. Live runs a fresh check on a
            // worker thread, without missing files or needed bytes, and calls done on the UI
            // thread after updating.
            if (!Live) { done(); return; }
            string dir = LiveCfg.ClientDir;
            new System.Threading.Thread(() => {
                var res = R2Launcher.Core.SelfCheck.Run(new R2Launcher.Core.SelfCheckInput { ClientDir = dir, Lang = L.Codes[L.Lang] });
                Ui(() => { issues = res; UpdateButton(); Invalidate(); done(); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>诊断包：系统/代码页/磁盘/配置/线路 → zip 到桌面</summary>
        public string MakeDiagnostics() {
            // Collects system, language, version, state and route details as key/value text,
            // bundles them with the issues and the log file into a zip on the desktop, selects it
            // in Explorer, and returns its path.
            var info = new Dictionary<string, string>();
            info["time"] = DateTime.Now.ToString("s");
            info["launcher"] = typeof(MainForm).Assembly.GetName().Version.ToString();
            info["mode"] = Live ? "live" : "demo";
            info["os"] = R2Launcher.Core.SelfCheck.OsName(R2Launcher.Core.SelfCheck.RealOsVersion()) + " (" + R2Launcher.Core.SelfCheck.RealOsVersion() + ")" + (Environment.Is64BitOperatingSystem ? " 64-bit" : " 32-bit");
            info["ansi-codepage"] = System.Text.Encoding.Default.CodePage.ToString();
            info["ui-language"] = L.Codes[L.Lang] + " / " + System.Globalization.CultureInfo.CurrentUICulture.Name;
            info["cpu-count"] = Environment.ProcessorCount.ToString();
            info["client-version"] = FromVer + " -> " + ToVer;
            info["state"] = st.ToString();
            if (Live) {
                info["client-dir"] = LiveCfg.ClientDir;
                // Free space is rounded to one decimal GB; any error just leaves the key out.
                try { info["free-disk-gb"] = Math.Round(new DriveInfo(Path.GetPathRoot(Path.GetFullPath(LiveCfg.ClientDir))).AvailableFreeSpace / 1024.0 / 1024 / 1024, 1).ToString(); } catch { }
                try {
                    string cfgFile = Path.Combine(LiveCfg.ClientDir, "R2.cfg");
                    // Picks lines starting with videocard or windowmode (any case) or width or
                    // height (exact case). The key is the text before the first "=" and the value
                    // the text after the last "=".
                    if (File.Exists(cfgFile)) foreach (string l in File.ReadAllLines(cfgFile))
                        if (l.StartsWith("videocard", StringComparison.OrdinalIgnoreCase)
                         || l.StartsWith("windowmode", StringComparison.OrdinalIgnoreCase) || l.StartsWith("width") || l.StartsWith("height"))
                            info["r2.cfg " + l.Split('=')[0].Trim()] = l.Split('=').Last().Trim();
                } catch { }
                if (cfg != null) { info["config-serial"] = cfg.Serial.ToString(); info["config-version"] = cfg.Version; }
            }
            // Each route records its ping (-1 pending, -2 failed) and marks the selected one.
            for (int i = 0; i < nodes.Items.Count; i++) info["route " + nodes.Items[i].Key] = nodes.Items[i].Ping + (i == nodes.Selected ? " (selected)" : "");
            string zip = R2Launcher.Core.Diagnostics.Build(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), issues, info, Log.File);
            try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + zip + "\""); } catch { }
            return zip;
        }

        /// <summary>已签名运行库静默装（UAC）→ 完成后重查</summary>
        public void InstallRuntime(R2Launcher.Core.RuntimeKind kind, Action<string> status, Action done) {
            // A null package means nothing is offered for this kind, and done is called straight
            // away.
            var pkg = R2Launcher.Core.RuntimePackage.For(kind, cfg == null ? null : cfg.Runtimes);
            if (pkg == null) { done(); return; }
            string name = L.S("rt" + kind);
            if (MessageBox.Show(this, L.S("chkInstallConfirm", name, pkg.SizeMB), L.S("chkDialogTitle"), MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) { done(); return; }
            status(L.S("chkDownloading", name));
            new System.Threading.Thread(() => {
                string msg = null;
                try {
                    // Each download goes into a new uniquely named temp folder.
                    string dir = Path.Combine(Path.GetTempPath(), "R2Launcher-runtime-" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(dir);
                    string file = Path.Combine(dir, pkg.FileName);
                    // The URL is checked before any download.
                    if (!R2Launcher.Core.RuntimePackage.UrlAllowed(pkg.Url)) throw new InvalidOperationException("url not allowed");
                    using (System.Net.WebClient wc = new System.Net.WebClient()) wc.DownloadFile(pkg.Url, file);
                    // A read handle that allows only other readers is held from the signature
                    // check until the installer finishes, so nothing can open the file for writing
                    // meanwhile.
                    FileStream kept = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                    // An installer that fails the signature check is deleted and never run.
                    if (!R2Launcher.Core.MsSignature.IsMicrosoftSigned(file)) {
                        kept.Dispose(); try { File.Delete(file); } catch { } msg = L.S("chkVerifyFail");
                    } else using (kept) {
                        Ui(() => status(L.S("chkInstalling", name)));
                        // The installer runs elevated with the package arguments and is waited on;
                        // exit code 0 and the two other listed codes count as installed.
                        var psi = new System.Diagnostics.ProcessStartInfo(file, pkg.Args) { UseShellExecute = true, Verb = "runas", WorkingDirectory = dir };
                        using (System.Diagnostics.Process p = System.Diagnostics.Process.Start(psi)) {
                            p.WaitForExit();
                            msg = (p.ExitCode == 0 || p.ExitCode == 3010 || p.ExitCode == 1638) ? L.S("chkInstalled") : L.S("chkInstallFailed", "exit " + p.ExitCode);
                        }
                        kept.Dispose(); try { Directory.Delete(dir, true); } catch { }
                    }
                } catch (System.ComponentModel.Win32Exception we) when (we.NativeErrorCode == 1223) { msg = L.S("chkInstallCancelled"); // 1223 = 取消 UAC
                } catch (Exception e) { Log.Error("runtime-install", e); msg = L.S("chkInstallFailed", e.Message); }
                // The status and a new self-check are posted back together, and done runs after
                // the recheck.
                Ui(() => { status(msg); Recheck(done); });
            }) { IsBackground = true }.Start();
        }

        /// <summary>mode 1=环境故障，2=仅提示</summary>
        public void DemoIssues(int mode) {
            // Fills issues with sample results: mode 1 gives two fails (the start button becomes
            // blocked) and two warnings, mode 2 gives two warnings, and any other value clears the
            // banner.
            issues = new List<R2Launcher.Core.CheckIssue>();
            if (mode == 1) {
                issues.Add(new R2Launcher.Core.CheckIssue { Code = "E101", Level = R2Launcher.Core.CheckLevel.Fail, Key = "chkE101", Fix = R2Launcher.Core.RuntimeKind.DirectX9, Args = new object[] { "d3dx9_43.dll" } });
                issues.Add(new R2Launcher.Core.CheckIssue { Code = "E104", Level = R2Launcher.Core.CheckLevel.Fail, Key = "chkE104", Fix = R2Launcher.Core.RuntimeKind.Vc2015, Args = new object[] { "vcruntime140.dll, msvcp140.dll" } });
                issues.Add(new R2Launcher.Core.CheckIssue { Code = "E401", Level = R2Launcher.Core.CheckLevel.Warn, Key = "chkE401", Args = new object[] { 1252, R2Launcher.Core.SelfCheck.ExpectedCodePage(L.Codes[L.Lang]) } });
                issues.Add(new R2Launcher.Core.CheckIssue { Code = "E601", Level = R2Launcher.Core.CheckLevel.Warn, Key = "chkE601", Args = new object[] { 2, "R2Client.exe, CrashReporter_r.dll" } });
            } else if (mode == 2) {
                issues.Add(new R2Launcher.Core.CheckIssue { Code = "E301", Level = R2Launcher.Core.CheckLevel.Warn, Key = "chkE301", Args = new object[] { "D:\\游戏\\R2" } });
                issues.Add(new R2Launcher.Core.CheckIssue { Code = "E502", Level = R2Launcher.Core.CheckLevel.Warn, Key = "chkE502", Args = new object[] { "D:\\", 3.4 } });
            }
            // The button is refreshed because the blocked state depends on the new list.
            UpdateButton(); Invalidate();
        }
    }
}
