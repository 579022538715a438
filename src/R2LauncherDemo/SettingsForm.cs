/*
 * A borderless settings dialog edits a private copy of the launcher settings and hands it back
 * through Result. Clicks on the checkboxes and speed buttons write straight into that copy, and
 * Save, Self-check, Cancel, Escape or the close glyph end the dialog by setting DialogResult.
 * RepairRequested and CheckRequested are flags the caller reads afterwards to learn which tool was
 * asked for. The form paints its own header, close button and section labels, shows one note line
 * for demo actions, and can be dragged by its top 50 pixels.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace R2LauncherDemo
{
  internal sealed class SettingsForm : Form
  {
    /// <summary>
    /// Holds a clone of the settings passed in, so the caller's object is left alone and the caller
    /// decides from DialogResult whether to keep Result.
    /// </summary>
    public LauncherSettings Result;
    /// <summary>
    /// Set by the repair button, which leaves the dialog open and shows a note instead.
    /// </summary>
    public bool RepairRequested;
    /// <summary>
    /// Set by the self-check button together with DialogResult.OK, so the caller sees OK plus this
    /// flag.
    /// </summary>
    public bool CheckRequested;
    string note;
    bool closeHover;
    /// <summary>
    /// A 44-pixel square in the top-right corner that serves as the hit area for the drawn close
    /// button in painting, hover tracking and clicks.
    /// </summary>
    Rectangle closeRect = new Rectangle(FW - 44, 0, 44, 44);
    const int FW = 460, FH = 470;

    [DllImport("user32.dll")]
    private static extern bool ReleaseCapture();
    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, IntPtr l);

    readonly DarkInput dir = new DarkInput(false);
    readonly GButton change = new GButton { Kind = ButtonKind.Ghost, FontSize = 9f };
    readonly FlatCheck minimize = new FlatCheck(), close = new FlatCheck();
    readonly GButton[] speed = new[] { new GButton(), new GButton(), new GButton() };
    readonly GButton selfcheck = new GButton { Kind = ButtonKind.Ghost, FontSize = 9f };
    readonly GButton option = new GButton { Kind = ButtonKind.Ghost, FontSize = 9f };
    readonly GButton repair = new GButton { Kind = ButtonKind.Ghost, FontSize = 9f };
    readonly GButton save = new GButton { FontSize = 10.5f }, cancel = new GButton { Kind = ButtonKind.Ghost, FontSize = 10f };

    public SettingsForm(LauncherSettings s)
    {
      Result = s.Clone();
      FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent; ShowInTaskbar = false;
      ClientSize = new Size(FW, FH); BackColor = C.Panel; DoubleBuffered = true; KeyPreview = true;
      // KeyPreview lets the form see Escape before a focused child control does, so Escape cancels
      // from anywhere.
      KeyDown += (o, e) => { if (e.KeyCode == Keys.Escape) DialogResult = DialogResult.Cancel; };

      // The path box is read-only, and the change button only shows a demo note.
      dir.Bounds = new Rectangle(24, 84, 316, 34); dir.Box.ReadOnly = true; dir.Box.Text = Result.InstallDir;
      change.Bounds = new Rectangle(348, 84, 88, 34); change.BackColorUnder = C.Panel;
      change.Click += (o, e) => Note(L.S("dirDemo"));
      // After launch: two exclusive options.
      minimize.Bounds = new Rectangle(24, 158, 200, 22); close.Bounds = new Rectangle(232, 158, 204, 22);
      // If AfterLaunch is neither 0 nor 1, both boxes start unchecked until the user clicks one.
      minimize.Checked = Result.AfterLaunch == 0; close.Checked = Result.AfterLaunch == 1;
      minimize.Click += (o, e) => { Result.AfterLaunch = 0; minimize.Checked = true; close.Checked = false; };
      close.Click += (o, e) => { Result.AfterLaunch = 1; close.Checked = true; minimize.Checked = false; };
      // Speed limit choices (0 none, 1 10, 2 3 MB/s).
      for (int i = 0; i < 3; i++) { int k = i;
        speed[i].Bounds = new Rectangle(24 + i * 140, 222, 132, 32); speed[i].FontSize = 9.5f; speed[i].BackColorUnder = C.Panel;
        // The copy k is needed because a for-loop variable is shared across iterations, so
        // handlers that captured i would all see 3.
        speed[i].Click += (o, e) => { Result.SpeedLimit = k; SyncSpeed(); };
      }
      option.Bounds = new Rectangle(24, 296, 202, 34); repair.Bounds = new Rectangle(234, 296, 202, 34);
      selfcheck.Bounds = new Rectangle(24, 336, 412, 34); selfcheck.BackColorUnder = C.Panel;
      selfcheck.Click += (o, e) => { CheckRequested = true; DialogResult = DialogResult.OK; };
      option.BackColorUnder = repair.BackColorUnder = C.Panel;
      option.Click += (o, e) => Note(L.S("setOptionDemo"));
      repair.Click += (o, e) => { RepairRequested = true; Note(L.S("setRepairNote")); };
      cancel.Bounds = new Rectangle(206, 412, 110, 38); save.Bounds = new Rectangle(326, 412, 110, 38);
      cancel.BackColorUnder = save.BackColorUnder = C.Panel;
      cancel.Click += (o, e) => DialogResult = DialogResult.Cancel;
      save.Click += (o, e) => DialogResult = DialogResult.OK;
      Controls.AddRange(new Control[] { dir, change, minimize, close, speed[0], speed[1], speed[2],
        option, repair, selfcheck, cancel, save });
      // Runs after the controls exist because it sets their text and restyles them, and its
      // SyncSpeed call highlights the saved speed.
      ApplyText();
    }

    void ApplyText()
    {
      change.Text = L.S("change"); minimize.Text = L.S("setMinimize"); close.Text = L.S("setClose");
      speed[0].Text = L.S("setNoLimit"); speed[1].Text = "10 MB/s"; speed[2].Text = "3 MB/s";
      option.Text = L.S("setOption"); repair.Text = L.S("setRepair"); selfcheck.Text = L.S("setSelfCheck");
      save.Text = L.S("setSave"); cancel.Text = L.S("setCancel"); dir.Restyle(); SyncSpeed();
    }

    void SyncSpeed()
    {
      // The button whose index equals SpeedLimit becomes Primary and the others Ghost. For
      // example, SpeedLimit 1 highlights "10 MB/s", and a value outside 0 to 2 highlights none.
      for (int i = 0; i < 3; i++) { speed[i].Kind = i == Result.SpeedLimit ? ButtonKind.Primary : ButtonKind.Ghost; speed[i].Invalidate(); }
    }

    /// <summary>
    /// Repaints only the band from y 370 to 400, which covers the note text drawn at y 376 to 398.
    /// </summary>
    void Note(string s) { note = s; Invalidate(new Rectangle(0, 370, FW, 30)); }

    protected override void OnPaint(PaintEventArgs e)
    {
      Graphics g = e.Graphics; C.Smooth(g);
      try
      {
        // The header fades downward into the panel color over the top 50 pixels, with a gold
        // gradient strip across the top 2 pixels.
        using (LinearGradientBrush hd = new LinearGradientBrush(new Rectangle(0, 0, FW, 50), Clr.Argb(34, 18, 16), C.Panel, 90f))
          g.FillRectangle(hd, 0, 0, FW, 50);
        using (LinearGradientBrush line = new LinearGradientBrush(new Rectangle(0, 0, FW, 2), C.GoldDark, C.GoldLight, 0f))
          g.FillRectangle(line, 0, 0, FW, 2);
        using (SolidBrush gold = new SolidBrush(C.Gold)) g.FillRectangle(gold, 24, 16, 3, 16);
        C.Text(g, L.S("setTitle"), L.F(12, true), C.Ink, new RectangleF(34, 6, 300, 36),
          StringAlignment.Near, StringAlignment.Center);
        // The red fill and white cross appear only while closeHover is set by the mouse handlers.
        if (closeHover) using (SolidBrush cb = new SolidBrush(Clr.Argb(196, 60, 52))) g.FillRectangle(cb, closeRect);
        using (Pen sp = new Pen(closeHover ? Color.White : C.Dim, 1.4f))
        { g.DrawLine(sp, closeRect.X + 17, 17, closeRect.X + 27, 27); g.DrawLine(sp, closeRect.X + 27, 17, closeRect.X + 17, 27); }
        Label(g, "setDir", 60); Label(g, "setAfter", 134); Label(g, "setSpeed", 198); Label(g, "setTools", 272);
        if (note != null) C.Text(g, note, L.F(9f, false), C.GoldLight, new RectangleF(24, 376, 412, 22),
          StringAlignment.Near, StringAlignment.Center);
        using (Pen line = new Pen(C.PanelEdge)) { g.DrawLine(line, 24, 398, 436, 398); g.DrawRectangle(line, 0, 0, FW - 1, FH - 1); }
      }
      catch (Exception ex) { Log.Error("settings-paint", ex); }
    }

    static void Label(Graphics g, string key, int y)
    { C.Text(g, L.S(key), L.F(9.5f, true), C.Dim, new RectangleF(24, y, 400, 22), StringAlignment.Near, StringAlignment.Center); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
      bool hv = closeRect.Contains(e.Location);
      // Invalidates only when the hover state flips, so ordinary mouse movement causes no repaint.
      if (hv != closeHover) { closeHover = hv; Invalidate(closeRect); }
      base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
      if (closeHover) { closeHover = false; Invalidate(closeRect); }
      base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
      // A close-glyph click is checked first, because the glyph lies inside the 50-pixel drag
      // strip and would otherwise start a drag.
      if (e.Button == MouseButtons.Left && closeRect.Contains(e.Location))
      { DialogResult = DialogResult.Cancel; return; }
      // Releasing capture and sending WM_NCLBUTTONDOWN with HTCAPTION makes Windows treat the
      // press as a caption click, so it moves the borderless window.
      if (e.Button == MouseButtons.Left && e.Y < 50)
      { ReleaseCapture(); SendMessage(Handle, 0xA1, (IntPtr)0x2, IntPtr.Zero); return; }
      base.OnMouseDown(e);
    }

    /// <summary>
    /// Renders the form and its child controls into a new FW by FH bitmap, which the caller then
    /// owns.
    /// </summary>
    public Bitmap Snapshot()
    { Bitmap b = new Bitmap(FW, FH); DrawToBitmap(b, new Rectangle(0, 0, FW, FH)); return b; }
  }
}
