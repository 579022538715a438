/*
 * Starts the launcher: routes unhandled exceptions to the log, picks the UI language and optional
 * background, then branches on the command line into screenshot, soak, self-test or normal runs.
 * Settings load before the single-instance check because the mutex name comes from the configured
 * client directory; screenshot and soak runs return before either step.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace R2LauncherDemo
{
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr h);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr h, int cmd);

        /// <summary>
        /// Held in a static field so the owned mutex stays referenced for the whole life of the
        /// process.
        /// </summary>
        static Mutex single;

        [STAThread]
        static int Main(string[] args)
        {
            // UI 线程未处理异常不能让启动器直接消失 —— 记进日志再接着跑
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            // The AppDomain handler also sees exceptions from other threads; an ExceptionObject
            // that is not an Exception becomes null here and is logged as "(null)".
            Application.ThreadException += (s, e) => Log.Error("ui-thread", e.Exception);
            AppDomain.CurrentDomain.UnhandledException += (s, e) => Log.Error("appdomain", e.ExceptionObject as Exception);

            Application.EnableVisualStyles();
            // Both calls must come before any window is created; SetCompatibleTextRenderingDefault
            // throws once one exists.
            Application.SetCompatibleTextRenderingDefault(false);

            // --lang only counts as the first argument and with a value after it; an unknown code
            // gives IndexOf −1, which Math.Max turns into 0.
            if (args.Length >= 2 && args[0] == "--lang")
                L.Lang = Math.Max(0, Array.IndexOf(L.Codes, args[1]));
            else
                L.Lang = DefaultLang();

            // 可选背景图：优先用命令行/同目录的 assets/bg.png
            int bgIdx = Array.IndexOf(args, "--bg");
            // --bg may appear anywhere but needs a following value; unlike the assets\bg.png
            // fallback, its file is not checked for existence.
            if (bgIdx >= 0 && bgIdx + 1 < args.Length) Scene.BackgroundFile = args[bgIdx + 1];
            else
            {
                string autoBg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets", "bg.png");
                if (File.Exists(autoBg)) Scene.BackgroundFile = autoBg;
            }

            if (args.Length >= 2 && args[0] == "--shot") return Shots(args[1]);

            // Soak needs exactly two arguments and an integer count, and starts from Shown so the
            // form is already visible.
            if (args.Length == 2 && args[0] == "--soak" && int.TryParse(args[1], out int soak))
            {
                var f = new MainForm();
                f.Shown += (s, e) => f.Soak(soak);
                Application.Run(f);
                return 0;
            }

            if (Array.IndexOf(args, "--demo") < 0)
            {
                // A failed load is logged and leaves LiveCfg unchanged; if it is null, the mutex
                // key falls back to the executable folder and --selftest falls through to a normal
                // run.
                try { MainForm.LiveCfg = LiveSettings.Load(); }
                catch (Exception ex) { Log.Error("settings", ex); }
            }

            // 同一客户端目录只允许一个启动器实例。
            // 双开会让两个进程同时读写配置文件、更新器状态和客户端目录，
            // 下载/校验状态会互相覆盖
            if (args.Length == 0 || (args.Length == 2 && args[0] == "--lang"))
            {
                // Example: "D:\Games\R2\" and "d:\games\r2" both hash as "d:\games\r2", so they
                // share one mutex name. Only the first 16 characters of the hash text are used,
                // and Local\ scopes the name to the current session.
                string key = MainForm.LiveCfg != null
                    ? MainForm.LiveCfg.ClientDir : AppDomain.CurrentDomain.BaseDirectory;
                single = new Mutex(true, @"Local\R2Launcher-" + R2Launcher.Core.Hash.Sha256(Encoding.UTF8.GetBytes(
                    key.ToLowerInvariant().TrimEnd('\\'))).Substring(0, 16), out bool first);
                // createdNew false means another process already owns this name; this one brings
                // that window forward and exits with 0.
                if (!first)
                {
                    BringOtherToFront();
                    return 0;
                }
            }

            // 自检模式：单独拉起来跑，方便脚本验收
            int ti = Array.IndexOf(args, "--selftest");
            // The form sits off-screen and off the taskbar; SelfTest starts from Shown, once the
            // window exists.
            if (ti >= 0 && ti + 1 < args.Length && MainForm.LiveCfg != null)
            {
                string outDir = args[ti + 1];
                var f = new MainForm
                {
                    StartPosition = FormStartPosition.Manual,
                    Location = new System.Drawing.Point(-3000, -3000),
                    ShowInTaskbar = false,
                };
                f.Shown += (s, e) => f.SelfTest(outDir);
                Application.Run(f);
                return 0;
            }

            Application.Run(new MainForm());
            return 0;
        }

        /// <summary>
        /// Matches by process name only and stops at the first other process that has a main
        /// window.
        /// </summary>
        static void BringOtherToFront()
        {
            // 已有一个启动器在跑：把它抬到前面，而不是再开一个
            var me = Process.GetCurrentProcess();
            foreach (var p in Process.GetProcessesByName(me.ProcessName))
            {
                using (p)
                {
                    if (p.Id == me.Id || p.MainWindowHandle == IntPtr.Zero) continue;
                    ShowWindow(p.MainWindowHandle, 9);        // SW_RESTORE：还原最小化
                    SetForegroundWindow(p.MainWindowHandle);
                    return;
                }
            }
        }

        /// <summary>
        /// Korean maps to 1, Russian to 2, anything else to 0, the same L.Lang indices the --lang
        /// path looks up in L.Codes.
        /// </summary>
        static int DefaultLang()
        {
            string c = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return c == "ko" ? 1 : c == "ru" ? 2 : 0;
        }

        /// <summary>各状态、自检对话框与下拉的无交互效果图</summary>
        static int Shots(string dir)
        {
            // Files are named by language code, number and state, so a sorted listing follows the
            // numbers even though shots 13–18 are taken after 01–12 and in another order.
            Directory.CreateDirectory(dir);
            var form = new MainForm { ShotMode = true, StartPosition = FormStartPosition.Manual,
                Location = new System.Drawing.Point(-3000, -3000), ShowInTaskbar = false };

            var list = new[]
            {
                new { S = St.Checking,           M = PingMode.Normal,     N = "01-检查版本" },
                new { S = St.Downloading,        M = PingMode.Normal,     N = "02-下载补丁" },
                new { S = St.Verifying,          M = PingMode.Normal,     N = "03-校验文件" },
                new { S = St.Ready,              M = PingMode.Normal,     N = "04-可以开始游戏" },
                new { S = St.Launching,          M = PingMode.Normal,     N = "05-启动游戏" },
                new { S = St.Maintenance,        M = PingMode.Normal,     N = "06-维护中" },
                new { S = St.Ready,              M = PingMode.RegionDown, N = "07-地区线路挂了回退主入口" },
                new { S = St.NodesDown,          M = PingMode.AllDown,    N = "08-全部线路不可用" },
                new { S = St.UpdateFailed,       M = PingMode.Normal,     N = "09-更新失败" },
                new { S = St.InstallChoose,      M = PingMode.Normal,     N = "10-首次安装-未找到客户端" },
                new { S = St.InstallDownloading, M = PingMode.Normal,     N = "11-首次安装-下载客户端" },
                new { S = St.InstallExtracting,  M = PingMode.Normal,     N = "12-首次安装-解压" },
            };

            int rc = 0;
            // Capturing inside Shown gives the form a handle and layout first; closing it at the
            // end makes Application.Run return, and rc then holds what this handler set.
            form.Shown += (o, e) =>
            {
                try
                {
                    for (int li = 0; li < 3; li++)
                    {
                        form.SetLanguage(li);
                        foreach (var it in list)
                        {
                            form.Pose(it.S, it.M);
                            // DoEvents lets the pending repaint run first; without it the snapshot
                            // can still show the previous pose.
                            Application.DoEvents();
                            using (var bmp = form.Snapshot())
                                bmp.Save(Path.Combine(dir, L.Codes[li] + "-" + it.N + ".png"),
                                    System.Drawing.Imaging.ImageFormat.Png);
                        }
                        form.Pose(St.Ready, PingMode.Normal);
                        // 自检：有问题时的页眉提示与自检窗口
                        form.DemoIssues(1);
                        Application.DoEvents();
                        using (var bmp = form.Snapshot())
                            bmp.Save(Path.Combine(dir, L.Codes[li] + "-16-自检-无法运行.png"), System.Drawing.Imaging.ImageFormat.Png);

                        // The self-check window reads the main form's current issues through its
                        // owner; it is shown off-screen and closed after its shot.
                        using (var sf = new SelfCheckForm(form) { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-3000, -3000) })
                        {
                            sf.Show();
                            Application.DoEvents();
                            using (var bmp = sf.Snapshot())
                                bmp.Save(Path.Combine(dir, L.Codes[li] + "-17-自检-窗口.png"), System.Drawing.Imaging.ImageFormat.Png);
                            sf.Close();
                        }

                        form.Pose(St.Ready, PingMode.Normal);
                        form.DemoIssues(2);
                        Application.DoEvents();
                        using (var bmp = form.Snapshot())
                            bmp.Save(Path.Combine(dir, L.Codes[li] + "-18-自检-有提示.png"), System.Drawing.Imaging.ImageFormat.Png);
                        // Issues are cleared before the dropdown shots, which use the plain Ready
                        // pose.
                        form.DemoIssues(0);
                        form.Pose(St.Ready, PingMode.Normal);
                        Application.DoEvents();
                        using (var bmp = form.SnapshotRoutes())
                            bmp.Save(Path.Combine(dir, L.Codes[li] + "-15-线路下拉.png"), System.Drawing.Imaging.ImageFormat.Png);
                        form.Pose(St.Ready, PingMode.Normal);
                        Application.DoEvents();
                        using (var bmp = form.SnapshotAccounts())
                            bmp.Save(Path.Combine(dir, L.Codes[li] + "-14-账号下拉.png"), System.Drawing.Imaging.ImageFormat.Png);
                        // A fresh LauncherSettings makes the settings shot show the default
                        // values.
                        using (var sf = new SettingsForm(new LauncherSettings()) { StartPosition = FormStartPosition.Manual, Location = new System.Drawing.Point(-3000, -3000) })
                        {
                            sf.Show();
                            Application.DoEvents();
                            using (var bmp = sf.Snapshot())
                                bmp.Save(Path.Combine(dir, L.Codes[li] + "-13-设置.png"), System.Drawing.Imaging.ImageFormat.Png);
                            sf.Close();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure stops all remaining shots; its text goes to error.txt beside the
                    // images and the exit code becomes 1.
                    File.WriteAllText(Path.Combine(dir, "error.txt"), ex.ToString());
                    rc = 1;
                }
                form.Close();
            };
            Application.Run(form);
            return rc;
        }
    }
}
