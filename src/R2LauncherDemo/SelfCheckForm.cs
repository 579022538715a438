/*
 * Shows a borderless dialog with up to four of the owner's current issues. Each is painted as a
 * row with a code badge, title and description, plus an install button when the issue carries a
 * runtime fix. Recheck, installs and the diagnostics bundle are delegated to the owner; their
 * callbacks set the note line and call Rebuild, which recreates the install buttons and repaints.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using R2Launcher.Core;

namespace R2LauncherDemo
{
    /// <summary>
    /// 自检窗口：与启动器同款（无边框、深红金边、主按钮压底部）。
    /// 这是玩家能看到的「为什么进不去游戏」那一页，必须和主界面一样精致。
    /// </summary>
    sealed class SelfCheckForm : Form
    {
        [DllImport("user32.dll")] static extern bool ReleaseCapture();
        [DllImport("user32.dll")] static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

        const int FW = 600, FH = 520;
        /// <summary>
        /// Row i starts at Top0 + i × RowH, so the fourth row (i = 3) starts at y 340; Rebuild and
        /// OnPaint both use this, which keeps buttons level with their rows.
        /// </summary>
        const int RowH = 92, Top0 = 64;
        const int HT_CAPTION = 2;

        readonly MainForm owner;
        readonly GButton recheck = new GButton { Kind = ButtonKind.Ghost, FontSize = 9.5f };
        readonly GButton diag = new GButton { Kind = ButtonKind.Ghost, FontSize = 9.5f };
        readonly GButton close = new GButton { FontSize = 10.0f };
        readonly List<GButton> fixButtons = new List<GButton>();
        string note;
        /// <summary>
        /// Shared by recheck and every install button so only one runs at a time; only their
        /// completion callbacks clear it, and diagnostics ignores it.
        /// </summary>
        bool busy;

        public SelfCheckForm(MainForm owner)
        {
            this.owner = owner;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(FW, FH);
            BackColor = C.Panel;
            DoubleBuffered = true;
            KeyPreview = true;
            // Esc closes because the borderless window has no close box; KeyPreview lets the form
            // see the key before a focused button does.
            KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            recheck.Bounds = new Rectangle(24, FH - 58, 130, 38);
            diag.Bounds = new Rectangle(164, FH - 58, 150, 38);
            close.Bounds = new Rectangle(FW - 24 - 120, FH - 58, 120, 38);
            foreach (var b in new[] { recheck, diag, close }) b.BackColorUnder = C.Panel;
            recheck.Text = L.S("chkRerun");
            diag.Text = L.S("chkDiag");
            close.Text = L.S("chkClose");

            // After Recheck calls back, the note shows the all-clear text when no issues remain
            // and is cleared otherwise, and Rebuild matches the buttons to the new list.
            recheck.Click += (o, e) => { if (!busy) { busy = true; note = L.S("chkRunning"); Invalidate(); owner.Recheck(() => { busy = false; note = owner.Issues.Count == 0 ? L.S("chkAllOk") : null; Rebuild(); }); } };
            diag.Click += (o, e) =>
            {
                // Only the file name of the returned path is shown; a failure is logged and its
                // message becomes the note.
                try
                {
                    string p = owner.MakeDiagnostics();
                    note = L.S("chkDiagDone", System.IO.Path.GetFileName(p));
                }
                catch (Exception ex) { Log.Error("diagnostics", ex); note = ex.Message; }
                Invalidate();
            };
            close.Click += (o, e) => Close();

            Controls.AddRange(new Control[] { recheck, diag, close });
            Rebuild();
        }

        void Rebuild()
        {
            // Old buttons are removed and disposed first, so repeated rebuilds do not pile up
            // controls.
            foreach (var b in fixButtons) { Controls.Remove(b); b.Dispose(); }
            fixButtons.Clear();
            var issues = owner.Issues;
            for (int i = 0; i < issues.Count && i < 4; i++)
            {
                var it = issues[i];
                // Skipping keeps i for later rows, so each button lands on its own issue's row at
                // y = 64 + i × 92 + 10.
                if (it.Fix == RuntimeKind.None) continue;
                var b = new GButton { FontSize = 9.5f, Text = L.S("chkInstall"), Bounds = new Rectangle(FW - 24 - 96, Top0 + i * RowH + 10, 96, 32), BackColorUnder = C.Panel };
                var kind = it.Fix;
                // Install progress messages go to the note; completion frees busy and rebuilds
                // from the owner's current issues.
                b.Click += (o, e) => { if (busy) return; busy = true; owner.InstallRuntime(kind, m => { note = m; Invalidate(); }, () => { busy = false; Rebuild(); });
                };
                fixButtons.Add(b);
                Controls.Add(b);
            }
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            C.Smooth(g);
            // Paint errors are logged and swallowed instead of escaping from OnPaint.
            try
            {
                // 顶部暖色光晕，把暗红色带过渡成氛围
                using (var glow = new LinearGradientBrush(new Rectangle(0, 0, FW, 50), Clr.Argb(34, 18, 16), C.Panel, 90f))
                    g.FillRectangle(glow, 0, 0, FW, 50);
                // 顶部金色细边
                using (var br = new LinearGradientBrush(new Rectangle(0, 0, FW, 2), C.GoldDark, C.GoldLight, 0f)) g.FillRectangle(br, 0, 0, FW, 2);
                // 标题左侧小金块做视觉锚点
                using (var chip = new SolidBrush(C.Gold)) g.FillRectangle(chip, 24, 16, 3, 16);
                C.Text(g, L.S("chkDialogTitle"), L.F(12f, true), C.Ink, new RectangleF(34, 6, 400, 36), StringAlignment.Near, StringAlignment.Center);

                var issues = owner.Issues;
                if (issues.Count == 0)
                {
                    C.Text(g, L.S("chkAllOk"), L.F(11f, true), C.Good, new RectangleF(24, Top0, FW - 48, 40), StringAlignment.Near, StringAlignment.Center);
                    C.Wrap(g, L.S("chkAllOkd"), L.F(9f, false), C.Dim, new RectangleF(24, Top0 + 40, FW - 48, 60));
                }
                for (int i = 0; i < issues.Count && i < 4; i++)
                {
                    var it = issues[i];
                    float y = Top0 + i * RowH;
                    var row = new RectangleF(16, y, FW - 32, RowH - 8);
                    var col = it.Level == CheckLevel.Fail ? C.Bad : C.Warn;
                    using (var bg = C.Round(row, 5))
                    {
                        using (var f = new SolidBrush(Clr.Argb(26, 17, 16))) g.FillPath(f, bg);
                        using (var p = new Pen(Clr.Argb(90, col))) g.DrawPath(p, bg);
                    }
                    using (var bar = new SolidBrush(col)) g.FillRectangle(bar, row.X, row.Y + 8, 3, row.Height - 16);
                    var badge = new RectangleF(row.X + 14, row.Y + 12, 48, 20);
                    using (var bg = C.Round(badge, 3))
                    {
                        using (var f = new SolidBrush(Clr.Argb(40, col))) g.FillPath(f, bg);
                        using (var p = new Pen(col)) g.DrawPath(p, bg);
                    }
                    C.Text(g, it.Code, L.FixedF(2, 8.5f, true), col, badge, StringAlignment.Center, StringAlignment.Center);
                    // This leaves room for the install button: 568 − 90 − 110 = 368, so titles
                    // starting at x 88 end at 456, short of the button at 480. Without a fix the
                    // width is 468.
                    float tw = row.Width - 90 - (it.Fix != RuntimeKind.None ? 110 : 10);
                    C.Text(g, L.S(it.Key, it.Args), L.F(10f, true), C.Ink, new RectangleF(row.X + 72, row.Y + 10, tw, 24), StringAlignment.Near, StringAlignment.Center);
                    // Descriptions use the title key with "d" appended and the same Args.
                    C.Wrap(g, L.S(it.Key + "d", it.Args), L.F(8.5f, false), C.Dim, new RectangleF(row.X + 72, row.Y + 34, tw, row.Height - 38));
                }
                // Only four rows fit; the rest are summarised as a count, which gives way to the note
                // while one is shown, since both use the strip under the rows.
                if (issues.Count > 4 && note == null)
                    C.Text(g, L.S("chkMore", issues.Count - 4), L.F(8.5f, false), C.Dim, new RectangleF(24, FH - 94, FW - 48, 18), StringAlignment.Near, StringAlignment.Center);
                if (note != null) C.Wrap(g, note, L.F(9f, false), C.GoldLight, new RectangleF(24, FH - 104, FW - 48, 40));

                using (var p = new Pen(C.PanelEdge))
                {
                    g.DrawLine(p, 24, FH - 70, FW - 24, FH - 70);
                    g.DrawRectangle(p, 0, 0, FW - 1, FH - 1);
                }
            }
            catch (Exception ex) { Log.Error("selfcheck-paint", ex); }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // The top 50 px act as a title bar: releasing capture and sending this message with
            // HT_CAPTION hands the drag to Windows as a caption drag.
            if (e.Button == MouseButtons.Left && e.Y < 50) { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)HT_CAPTION, IntPtr.Zero); return; }
            base.OnMouseDown(e);
        }

        public Bitmap Snapshot()
        {
            // The caller owns and must dispose the bitmap, which holds the whole client area
            // including child buttons.
            var bmp = new Bitmap(FW, FH);
            DrawToBitmap(bmp, new Rectangle(0, 0, FW, FH));
            return bmp;
        }
    }
}
