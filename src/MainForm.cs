/*
 * Runs the main window of a keyboard, mouse and game controller tester. It builds a five-row
 * layout and feeds three input sources into the state objects of the three views: a low-level
 * keyboard hook, Raw Input window messages and a controller set that is polled. Input handlers
 * only change state, log notes and set dirty flags. A 15 ms timer polls controllers, keeps the
 * controller list in step, repaints the visible tab and refreshes the summary tiles every 150 ms.
 * Raw Input is registered once the window handle exists, while the hook and timer start only when
 * the form is first shown, after which a demo can run or a report can be written automatically.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace HidTester;

public sealed class MainForm : Form
{
  static readonly Color Plane = Color.FromArgb(240, 242, 245);  // background behind the panels
  static readonly Color Ink = Color.FromArgb(30, 34, 40);
  static readonly Color Muted = Color.FromArgb(120, 126, 136);
  static readonly Color Dark = Color.FromArgb(24, 26, 30);      // log background
  static readonly Color Alarm = Color.FromArgb(192, 57, 43);
  static readonly Color OnDark = Color.FromArgb(225, 230, 240);
  static readonly Color OnDarkMuted = Color.FromArgb(138, 145, 158);
  static readonly Color Good = Color.FromArgb(39, 150, 90);
  static readonly Font ToolFont = new("Segoe UI", 8.25f);

  public static string Copyright => (typeof(MainForm).Assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false)
      is [System.Reflection.AssemblyCopyrightAttribute a] ? a : null)?.Copyright is { } c && !string.IsNullOrWhiteSpace(c) ? c : "(C) SOLTAVEX.NET";

  /// <summary>Version number of the assembly.</summary>
  internal static string VersionText => (typeof(MainForm).Assembly.GetName().Version is { } v
    ? $"v.{v.Major}.{v.Minor}.{v.Build}" : "v.1.0.0");

  // toolbar
  readonly Button _btnReset = new() { Text = "Reset", Font = ToolFont };
  readonly Button _btnReport = new() { Text = "Save report", Font = ToolFont };
  readonly CheckBox _chkCapture = new() { Text = "Capture all keys", Font = ToolFont, Checked = true };
  readonly SupportButton _support = new() { ShowCaption = false };
  readonly Label _lblStatus = new() { Text = "" };

  // tabs
  readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
  readonly TabPage _tabKeys = new("Keyboard");
  readonly TabPage _tabMouse = new("Mouse");
  readonly TabPage _tabPads = new("Game controllers");

  /// <summary>
  /// These strings are both the tile captions and the keys of _tiles; Tile() looks them up by exact
  /// text, so renaming one without changing the matching call in UpdateTiles throws
  /// KeyNotFoundException.
  /// </summary>
  static readonly string[] TileKeys = ["Keys tested", "Last key", "Held now / most", "Chatter", "Mouse tested", "Controllers"];
  static readonly Font TabFont = new("Segoe UI", 10f, FontStyle.Bold);
  static readonly Color TabAccent = Color.FromArgb(36, 110, 170);  // highlight color of the active tab
  readonly KeyboardView _kbView = new() { Dock = DockStyle.Fill };
  readonly MouseView _mouseView = new() { Dock = DockStyle.Fill };
  readonly ControllerView _padView = new() { Dock = DockStyle.Fill };
  readonly ComboBox _cboPad = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 300 };
  readonly Button _btnRumbleL = new() { Text = "Rumble left", AutoSize = true };
  readonly Button _btnRumbleR = new() { Text = "Rumble right", AutoSize = true };
  readonly Button _btnResetPad = new() { Text = "Reset measurement", AutoSize = true };
  readonly Button _btnJoyCpl = new() { Text = "Windows calibration...", AutoSize = true };

  /// <summary>
  /// Filled by BuildTiles with the value label of each tile, keyed by caption.
  /// </summary>
  readonly Dictionary<string, Label> _tiles = [];
  readonly ListBox _log = new()
  {
    Dock = DockStyle.Fill, BackColor = Dark, ForeColor = Color.FromArgb(210, 216, 226),
    BorderStyle = BorderStyle.None, Font = new Font("Consolas", 9f), IntegralHeight = false
  };

  readonly KeyboardHook _hook;
  /// <summary>
  /// Shared time base: the hook timestamps keys with it, mouse events and the demo use its
  /// milliseconds, and OnTick schedules rate and tile updates from it.
  /// </summary>
  readonly Stopwatch _clock = Stopwatch.StartNew();
  readonly DateTime _startWall = DateTime.Now;
  readonly RawInput _raw = new();
  readonly Controllers _pads = new();
  /// <summary>
  /// Drives OnTick; started in the Shown handler, stopped when the form closes.
  /// </summary>
  readonly System.Windows.Forms.Timer _timer = new() { Interval = 15 };
  /// <summary>
  /// Used as a one-shot: its Tick stops it before stopping the motors, and Rumble restarts it, so
  /// each press gets a full second from the last click.
  /// </summary>
  readonly System.Windows.Forms.Timer _rumbleStop = new() { Interval = 1000 };
  /// <summary>
  /// Wall-clock copy of every log message for the report, kept separately from the on-screen list,
  /// which is trimmed harder.
  /// </summary>
  readonly List<(DateTime Wall, string Text)> _events = [];
  /// <summary>
  /// Dirty flags are set by input handlers and cleared only when the matching tab is visible and
  /// repainted, so a hidden view is redrawn once when it is next shown.
  /// </summary>
  bool _kbDirty;
  bool _mouseDirty;
  /// <summary>
  /// Milliseconds on _clock of the last tile refresh and the last controller rate update.
  /// </summary>
  double _lastTiles;
  double _lastRates;
  /// <summary>
  /// Starts empty, and with no controllers the joined signature is also empty, so the first syncs
  /// return early and the combo stays empty until a pad appears.
  /// </summary>
  string _padSignature = "";
  float _dpiScale = 1f;
  /// <summary>
  /// Last status text shown, so UpdateStatus can skip relabelling when nothing changed.
  /// </summary>
  string _status = "";
  /// <summary>
  /// Non-null puts the form in automatic report mode: the file is written after startup and save
  /// errors are logged without a message box.
  /// </summary>
  readonly string _autoReport;

  public MainForm(bool demo = false, string autoReport = null)
  {
    Text = "HidTester - keyboard, mouse and game controller tester";
    AppIcon.Apply(this);
    Font = new Font("Segoe UI", 9f);
    MinimumSize = new Size(1000, 680);
    Size = new Size(1240, 860);
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Plane;
    KeyPreview = true;

    // The hook gets the same stopwatch, so key timestamps share one time base with mouse events.
    _hook = new KeyboardHook(_clock);
    _autoReport = autoReport;
    _pads.Demo = demo;

    // rows: toolbar, tabs, tiles, log, footer
    var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5 };
    // Row heights are in 96-DPI pixels; the single percent row gives the tabs whatever height the
    // fixed rows leave.
    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46f));
    root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 110f));
    root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30f));
    root.Controls.Add(BuildToolbar(), 0, 0);
    root.Controls.Add(BuildContent(), 0, 1);
    root.Controls.Add(BuildTiles(), 0, 2);
    root.Controls.Add(BuildLog(), 0, 3);
    root.Controls.Add(BuildFooter(), 0, 4);
    Controls.Add(root);

    // scale to this monitor's DPI: the layout is written in pixels at 96 DPI
    using (var g = CreateGraphics()) _dpiScale = g.DpiY / 96f;
    // Runs after all rows are added so every child is scaled together; at 144 DPI the factor is
    // 1.5, and near 1 the call is skipped to avoid rounding drift.
    if (Math.Abs(_dpiScale - 1f) > 0.01f) Scale(new SizeF(_dpiScale, _dpiScale));

    // IsHandleCreated is checked first because reading Handle on a form without a handle would
    // create one from inside the hook callback.
    _hook.IsOurs = () => IsHandleCreated && Native.GetForegroundWindow() == Handle;
    // A delegate rather than a value, so the checkbox and the active tab are read afresh for every
    // key.
    _hook.Capture = () => Capturing;
    _hook.Key += OnKey;
    _raw.Mouse += OnRawMouse;
    _raw.Usage += OnUsage;
    _pads.Log += AddLog;

    _btnReset.Click += (_, _) => ResetTests();
    _btnReport.Click += (_, _) => SaveReport();
    _chkCapture.CheckedChanged += (_, _) => UpdateStatus();
    _tabs.SelectedIndexChanged += (_, _) => { UpdateStatus(); };
    _cboPad.SelectedIndexChanged += (_, _) =>
    {
      // Points the view at the newly chosen pad and re-evaluates which pad buttons apply.
      _padView.Pad = SelectedPad; _padView.Invalidate(); UpdatePadButtons();
    };
    // Full strength on one motor only; Rumble's log text relies on exactly one side being
    // non-zero.
    _btnRumbleL.Click += (_, _) => Rumble(0xFFFF, 0);
    _btnRumbleR.Click += (_, _) => Rumble(0, 0xFFFF);
    _btnResetPad.Click += (_, _) => { SelectedPad?.ResetTest(); _padView.Invalidate(); };
    _btnJoyCpl.Click += (_, _) => OpenJoyCpl();
    // Stops every pad, not only the selected one, since the selection may have changed during the
    // second.
    _rumbleStop.Tick += (_, _) => { _rumbleStop.Stop(); _pads.StopAllRumble(); };
    _timer.Tick += (_, _) => OnTick();
    Activated += (_, _) => UpdateStatus();
    Deactivate += (_, _) =>
    {
      // releases that happen while another window is in front never arrive here
      _kbView.State.ReleaseAll(); _mouseView.State.ReleaseAll();
      // Marks both views dirty so they redraw with the keys and buttons released when next
      // visible.
      _kbDirty = _mouseDirty = true; UpdateStatus();
    };
    // The timer is stopped first so no poll or rumble happens after the motors are stopped and the
    // hook is removed.
    FormClosed += (_, _) => { _timer.Stop(); _pads.StopAllRumble(); _hook.Dispose(); };
    // Shown handlers run in subscription order, so the window is fitted to the screen before the
    // hook, timer and demo start.
    Shown += (_, _) => FitToScreen();
    Shown += (_, _) =>
    {
      // Without the hook, keys still arrive through the form, but system keys keep their normal
      // effect.
      if (!_hook.Install())
        AddLog("The keyboard hook could not be installed - keys are read from the window only, and Win, Alt+Tab and the media keys will act as usual.");
      _timer.Start(); UpdateStatus(); UpdateTiles();
      if (demo) RunDemo();
      if (_autoReport is not null)
      {
        // Gives the 15 ms timer about 1.5 s to poll controllers and sync the list before the
        // report is taken.
        var t = new System.Windows.Forms.Timer { Interval = 1500 };
        // Stopping first makes the timer fire once; a failed write sets exit code 1, and the form
        // closes either way.
        t.Tick += (_, _) => { t.Stop(); if (!WriteReport(_autoReport)) Environment.ExitCode = 1; Close(); };
        t.Start();
      }
    };

    // Logged in the constructor, so it is the first entry of both the visible log and the report's
    // event list.
    AddLog("HidTester " + VersionText + " started. Press keys, click and move the mouse, or plug in a game controller.");
  }

  /// <summary>
  /// Registration needs a real window handle, so it runs after base creates one, and again if the
  /// handle is ever recreated.
  /// </summary>
  protected override void OnHandleCreated(EventArgs e)
  {
    base.OnHandleCreated(e);
    // raw input is registered for this window's handle
    var err = _raw.Register(Handle);
    if (err is not null) AddLog(err);
  }

  /// <summary>
  /// WM_INPUT is parsed and then still handed to base; a parse exception is logged so one bad
  /// packet cannot break the message loop.
  /// </summary>
  protected override void WndProc(ref Message m)
  {
    if (m.Msg == Native.WM_INPUT)   // Raw Input
    {
      try { _raw.Process(m.LParam); }
      catch (Exception ex) { AddLog("Raw input: " + ex.Message); }
    }
    base.WndProc(ref m);
  }

  protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
  {
    // F1 is taken here, before key handling, and marked handled so it does not also reach the
    // controls.
    if (keyData == Keys.F1) { using var help = new HelpForm(); help.ShowDialog(this); return true; }
    return base.ProcessCmdKey(ref msg, keyData);
  }

  /// <summary>
  /// Shrinks the window only when it is larger than the monitor's working area, then centres it;
  /// for example 1860 x 1290 on a 1920 x 1040 area becomes 1860 x 1040.
  /// </summary>
  void FitToScreen()
  {
    var area = Screen.FromControl(this).WorkingArea;
    if (Width <= area.Width && Height <= area.Height) return;
    Size = new Size(Math.Min(Width, area.Width), Math.Min(Height, area.Height));
    Location = new Point(area.X + (area.Width - Width) / 2, area.Y + (area.Height - Height) / 2);
  }

  /// <summary>
  /// Keys are swallowed only while the box is ticked and the keyboard tab is in front.
  /// </summary>
  bool Capturing => _chkCapture.Checked && _tabs.SelectedTab == _tabKeys;

  // ------------------------------------------------------------------ layout

  Control BuildToolbar()
  {
    // Bounds here are in 96-DPI pixels and are scaled by the constructor's Scale call; Place runs
    // later on resize and must scale its own numbers through P.
    var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8) };
    int y0 = 8;
    _btnReset.SetBounds(8, y0, 80, 24);
    _btnReport.SetBounds(94, y0, 96, 24);
    _chkCapture.SetBounds(204, y0 + 2, 130, 20);
    p.Controls.Add(_btnReset); p.Controls.Add(_btnReport); p.Controls.Add(_chkCapture);
    _lblStatus.SetBounds(342, y0 + 4, 200, 20);
    _lblStatus.ForeColor = Color.FromArgb(90, 96, 106);
    _lblStatus.AutoEllipsis = true;
    p.Controls.Add(_lblStatus);
    p.Controls.Add(_support);

    // Right-aligns the support button and gives the status label the space up to it, at least 120
    // scaled pixels.
    void Place(object _ = null, EventArgs __ = null)
    {
      int x = _support.PreferredWidth;
      _support.SetBounds(p.ClientSize.Width - x - P(8), P(y0), x, P(24));
      _lblStatus.Width = Math.Max(P(120), _support.Left - _lblStatus.Left - P(12));
    }
    // Converts 96-DPI pixels to the current scale, for example 8 becomes 12 at 1.5.
    int P(int v) => (int)Math.Round(v * _dpiScale);
    p.SizeChanged += Place;
    // HandleCreated places the controls once before any resize event has happened.
    p.HandleCreated += Place;
    return p;
  }

  Control BuildContent()
  {
    var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 4) };

    _kbView.Hint = "Fn is handled inside the keyboard and never reaches Windows. " +
                   "Ctrl+Alt+Del and Win+L belong to Windows and cannot be captured.";
    _tabKeys.Controls.Add(_kbView);
    _tabMouse.Controls.Add(_mouseView);

    // the combo/buttons belong to the pad tab, not to the content panel
    var padBar = new FlowLayoutPanel
    {
      Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
      BackColor = Plane, Padding = new Padding(0, 6, 0, 6), WrapContents = false
    };
    _cboPad.Margin = new Padding(0, 4, 12, 0);
    padBar.Controls.Add(_cboPad);
    foreach (var b in new[] { _btnRumbleL, _btnRumbleR, _btnResetPad, _btnJoyCpl })
    {
      b.Margin = new Padding(0, 2, 6, 0); b.Padding = new Padding(6, 0, 6, 0);
      padBar.Controls.Add(b);
    }
    _padView.Empty = "No game controller found.\n\n" +
                     "Plug in a gamepad, joystick or wheel - it shows up here within two seconds.\n" +
                     "Xbox and compatible pads are read through XInput, everything else through the Windows game controller driver.";
    _tabPads.Controls.Add(_padView);
    // The view is added before the bar, so WinForms docks the bar first at the top and the fill
    // view takes the rest; reversing these adds lets the view cover the bar.
    _tabPads.Controls.Add(padBar);
    _tabPads.BackColor = Plane;
    // Runs before any pad is known, so the combo and pad buttons start disabled.
    UpdatePadButtons();

    _tabs.TabPages.Add(_tabKeys);
    _tabs.TabPages.Add(_tabMouse);
    _tabs.TabPages.Add(_tabPads);
    foreach (TabPage tp in _tabs.TabPages) { tp.Padding = new Padding(0); tp.UseVisualStyleBackColor = false; tp.BackColor = Plane; }
    _tabs.DrawMode = TabDrawMode.OwnerDrawFixed;
    // Owner-drawn fixed-size tabs, so DrawTab paints every header at 170 x 30.
    _tabs.SizeMode = TabSizeMode.Fixed;   // equal width for all tabs
    _tabs.ItemSize = new Size(170, 30);
    _tabs.DrawItem += DrawTab;
    p.Controls.Add(_tabs);
    return p;
  }

  /// <summary>
  /// The selected tab gets a white background, a 3 px accent underline and dark text; the others
  /// are grey with muted text.
  /// </summary>
  void DrawTab(object sender, DrawItemEventArgs e)
  {
    var tp = _tabs.TabPages[e.Index];
    bool selected = e.Index == _tabs.SelectedIndex;
    var r = e.Bounds;
    using (var bg = new SolidBrush(selected ? Color.White : Color.FromArgb(226, 229, 234)))
      e.Graphics.FillRectangle(bg, r);
    if (selected)   // underline in the accent color
      using (var bar = new SolidBrush(TabAccent))
        e.Graphics.FillRectangle(bar, r.X, r.Bottom - 3, r.Width, 3);
    TextRenderer.DrawText(e.Graphics, tp.Text, TabFont, r,
      selected ? Ink : Muted, TextFormatFlags.EndEllipsis | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
  }

  /// <summary>
  /// One column per tile; a caption row 18 px high above a value row that takes the rest.
  /// </summary>
  Control BuildTiles()
  {
    // equal width: each tile gets 100% / the number of tiles
    var t = new TableLayoutPanel
    {
      Dock = DockStyle.Fill, ColumnCount = TileKeys.Length, RowCount = 2,
      Padding = new Padding(8, 2, 8, 4), BackColor = Plane
    };
    t.RowStyles.Add(new RowStyle(SizeType.Absolute, 18f));
    t.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
    var head = new Font("Segoe UI", 8f);
    var value = new Font("Segoe UI", 12f, FontStyle.Bold);
    for (int i = 0; i < TileKeys.Length; i++)
    {
      t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f / TileKeys.Length));
      t.Controls.Add(new Label { Text = TileKeys[i], Font = head, ForeColor = Muted, Dock = DockStyle.Fill, Margin = new Padding(0) }, i, 0);
      var v = new Label { Text = "-", Font = value, ForeColor = Ink, Dock = DockStyle.Fill, Margin = new Padding(0), AutoEllipsis = true };
      // Stores the value label under its caption so Tile can update it.
      _tiles[TileKeys[i]] = v;
      t.Controls.Add(v, i, 1);
    }
    return t;
  }

  Control BuildLog()
  {
    var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 2) };
    p.Controls.Add(_log);
    return p;
  }

  Control BuildFooter()
  {
    var font = new Font("Segoe UI", 8f);
    var muted = Color.FromArgb(130, 136, 146);

    var p = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 0, 8, 8) };
    var sig = new LinkLabel
    {
      Text = Copyright, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleRight,
      Font = font, ForeColor = muted, LinkColor = muted, ActiveLinkColor = muted,
      VisitedLinkColor = muted,
      LinkBehavior = LinkBehavior.HoverUnderline, LinkArea = SignatureLinkArea
    };
    sig.LinkClicked += (_, _) => OpenWebsite();
    p.Controls.Add(sig);

    var ver = new Label { Text = VersionText, Dock = DockStyle.Left, Width = 120,
      TextAlign = ContentAlignment.MiddleLeft, ForeColor = muted, Font = font };
    p.Controls.Add(ver);
    UpdateCheck.Attach(this, ver);
    return p;
  }

  // ------------------------------------------------------------------ input

  void OnKey(KeyEvent e)
  {
    // The keyboard state returns a note to log, or null when the key needs none.
    var note = _kbView.State.Handle(e);
    _kbDirty = true;
    if (note is not null) AddLog(note);
  }

  void OnRawMouse(ushort flags, ushort buttonFlags, short buttonData, int dx, int dy, nint device)
  {
    // mouse input only counts while this window is in front
    if (Native.GetForegroundWindow() != Handle) return;
    var ms = _mouseView.State;
    foreach (var note in ms.Handle(flags, buttonFlags, buttonData, dx, dy, _clock.Elapsed.TotalMilliseconds))
      AddLog(note);
    // A button event renames the device every time; a plain move sets the name only while none is
    // known.
    if (buttonFlags != 0 || ms.Device.Length == 0)
      ms.Device = _raw.DeviceName(device);   // buttons name the device; movement only while none is known
    _mouseDirty = true;
  }

  /// <summary>
  /// Handles HID usage reports such as consumer-page keys, which the keyboard state records apart
  /// from the key list.
  /// </summary>
  void OnUsage(ushort page, ushort usage, bool down, nint device)
  {
    if (Native.GetForegroundWindow() != Handle) return;
    var note = _kbView.State.HandleUsage(page, usage, down, _raw.DeviceName(device));
    _kbDirty = true;
    if (note is not null) AddLog(note);
  }

  void OnTick()
  {
    double now = _clock.Elapsed.TotalMilliseconds;
    // A failing poll is logged and the rest of the tick still runs.
    try { _pads.Poll(); }
    catch (Exception ex) { AddLog("Controller read failed: " + ex.Message); }
    // Rates use the true elapsed span, so a gap of 1012 ms passes 1.012 seconds.
    if (now - _lastRates >= 1000)
    {
      _pads.UpdateRates((now - _lastRates) / 1000.0);
      _lastRates = now;
    }
    SyncPadList();

    // The pad view repaints every tick while visible because polled values change without any
    // event setting a flag.
    if (_tabs.SelectedTab == _tabPads) _padView.Invalidate();
    if (_kbDirty && _tabs.SelectedTab == _tabKeys) { _kbDirty = false; _kbView.Invalidate(); }
    if (_mouseDirty && _tabs.SelectedTab == _tabMouse) { _mouseDirty = false; _mouseView.Invalidate(); }
    if (now - _lastTiles >= 150) { _lastTiles = now; UpdateTiles(); }
  }

  void SyncPadList()
  {
    // A signature such as "a+|b-" changes whenever a pad is added, removed or changes connection,
    // and only then is the combo rebuilt.
    var sig = string.Join("|", from p in _pads.Pads select p.Key + (p.Connected ? "+" : "-"));
    if (sig == _padSignature) return;
    _padSignature = sig;
    var keep = SelectedPad;
    _cboPad.BeginUpdate();
    _cboPad.Items.Clear();
    foreach (var p in _pads.Pads) _cboPad.Items.Add(new PadItem(p));
    _cboPad.EndUpdate();
    if (_pads.Pads.Count > 0)
    {
      // The previous pad stays selected if still listed; otherwise the first connected pad is
      // chosen, or index 0 when none is connected.
      int ix = keep is null ? -1 : _pads.Pads.IndexOf(keep);
      if (ix < 0) ix = Math.Max(0, _pads.Pads.FindIndex(p => p.Connected));
      _cboPad.SelectedIndex = ix;
    }
    _padView.Pad = SelectedPad;
    UpdatePadButtons();
  }

  Pad SelectedPad => (_cboPad.SelectedItem as PadItem)?.Pad;

  void UpdatePadButtons()
  {
    var p = SelectedPad;
    _cboPad.Enabled = _pads.Pads.Count > 0;
    // Rumble needs a selected pad that supports it and is connected; reset only needs a selected
    // pad.
    _btnRumbleL.Enabled = _btnRumbleR.Enabled = p is not null && p.CanRumble && p.Connected;
    _btnResetPad.Enabled = p is not null;
  }

  /// <summary>
  /// Combo entry whose text is built from the pad; the list is rebuilt on connection changes, so
  /// the "(disconnected)" suffix follows.
  /// </summary>
  sealed class PadItem(Pad p)
  {
    public readonly Pad Pad = p;
    public override string ToString() => Pad.Name + (Pad.Connected ? "" : " (disconnected)") + "  -  " + Pad.Kind;
  }

  /// <summary>
  /// Starts the motors and restarts the one-second stop timer; the text names the left motor
  /// whenever left is non-zero.
  /// </summary>
  void Rumble(ushort left, ushort right)
  {
    var p = SelectedPad;
    if (p is null) return;
    _pads.Rumble(p, left, right);
    _rumbleStop.Stop();
    _rumbleStop.Start();
    AddLog($"Pad  {p.Name}: " + (left > 0 ? "left (low-frequency)" : "right (high-frequency)") + " motor for 1 s");
  }

  /// <summary>
  /// Opens the Windows game controller panel through the shell; a failure is only logged.
  /// </summary>
  void OpenJoyCpl()
  {
    try
    {
      Process.Start(new ProcessStartInfo("control.exe", "joy.cpl") { UseShellExecute = true });
    }
    catch (Exception ex)
    {
      AddLog("Could not open Game Controllers (joy.cpl): " + ex.Message);
    }
  }

  // ------------------------------------------------------------------ actions

  void ResetTests()
  {
    // Clears keyboard, mouse and every pad's results, then repaints all views and the tiles at
    // once.
    _kbView.State.Reset();
    _mouseView.State.Reset();
    foreach (var p in _pads.Pads) p.ResetTest();
    _kbView.Invalidate(); _mouseView.Invalidate(); _padView.Invalidate();
    UpdateTiles();
    AddLog("All test results cleared.");
  }

  /// <summary>
  /// Picks one status text by priority: not in front, capturing, recording on the keyboard tab, or
  /// recording elsewhere.
  /// </summary>
  void UpdateStatus()
  {
    bool active = Form.ActiveForm == this;
    string text;
    if (!active) text = "The window is not in front - nothing is recorded.";
    else if (Capturing) text = "Keys are captured: Win, Alt+Tab, volume and every other key go only to the test. Switch tab or untick the box to type normally.";
    else if (_tabs.SelectedTab == _tabKeys) text = "Keys are recorded and still act as usual (Win opens Start, volume keys change the volume).";
    else text = "Recording. F1 opens the help.";
    if (text == _status) return;
    _status = text;
    _lblStatus.Text = text;
    // The accent color appears only while keys are really being captured.
    _lblStatus.ForeColor = active && Capturing ? TabAccent : Color.FromArgb(90, 96, 106);
  }

  /// <summary>
  /// Rebuilt every 150 ms by OnTick; green marks a complete keyboard or all 7 mouse items tested,
  /// red marks any chatter.
  /// </summary>
  void UpdateTiles()
  {
    var k = _kbView.State; var m = _mouseView.State;
    Tile("Keys tested", $"{k.TestedMain} / {k.TotalMain}" + (k.TestedMedia > 0 ? $"  +{k.TestedMedia} media" : ""),
      k.TestedMain == k.TotalMain ? Good : Ink);
    Tile("Last key", k.LastKey.Length > 0 ? k.LastKey : "-", Ink);
    Tile("Held now / most", $"{k.Held} / {k.MaxHeld}", Ink);
    // Chatter is summed over all keys and all mouse buttons, so the tile shows one combined count.
    int chat = k.Keys.Sum(x => x.Chatter) + m.Buttons.Sum(b => b.Chatter);
    Tile("Chatter", chat == 0 ? "none" : $"{chat} event" + (chat == 1 ? "" : "s"), chat > 0 ? Alarm : Ink);
    Tile("Mouse tested", $"{m.Tested} / 7" + (m.PeakRateHz > 0 ? $"  -  {m.PeakRateHz:0} Hz" : ""),
      m.Tested == 7 ? Good : Ink);
    int pads = _pads.Pads.Count(p => p.Connected);
    Tile("Controllers", pads == 0 ? "none" : pads.ToString(), Ink);
  }

  /// <summary>
  /// Assigns only on change, so the 150 ms refresh does not repaint unchanged labels.
  /// </summary>
  void Tile(string key, string text, Color color)
  {
    var lbl = _tiles[key];
    if (lbl.Text != text) lbl.Text = text;
    if (lbl.ForeColor != color) lbl.ForeColor = color;
  }

  void AddLog(string message)
  {
    _events.Add((DateTime.Now, message));
    // At 5001 entries the oldest 1000 are dropped, leaving 4001.
    if (_events.Count > 5000) _events.RemoveRange(0, 1000);
    string line = DateTime.Now.ToString("HH:mm:ss") + "  " + message;
    _log.BeginUpdate();
    // Newest line goes on top; the list is trimmed from the bottom to 2000 lines.
    _log.Items.Insert(0, line);
    while (_log.Items.Count > 2000) _log.Items.RemoveAt(_log.Items.Count - 1);
    _log.EndUpdate();
  }

  /// <summary>
  /// Offers a time-stamped file name, writes the report and asks before opening it in the browser.
  /// </summary>
  void SaveReport()
  {
    using var dlg = new SaveFileDialog
    {
      Filter = "HTML report (*.html)|*.html",
      FileName = "hidtester_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".html"
    };
    if (dlg.ShowDialog(this) != DialogResult.OK) return;
    if (!WriteReport(dlg.FileName)) return;
    if (MessageBox.Show(this, "Report saved.\r\n\r\nOpen it in the browser now?", "HidTester",
          MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
    {
      try { Process.Start(new ProcessStartInfo(dlg.FileName) { UseShellExecute = true }); }
      catch (Exception ex) { AddLog("Could not open the report: " + ex.Message); }
    }
  }

  bool WriteReport(string path)
  {
    // The pad and event lists are copied, while the keyboard and mouse state objects are passed as
    // they are.
    var data = new ReportData
    {
      Started = _startWall, Generated = DateTime.Now, Keyboard = _kbView.State,
      Mouse = _mouseView.State, Pads = new(_pads.Pads), Events = new(_events)
    };
    try
    {
      ReportBuilder.AppVersion = VersionText;
      ReportBuilder.AppCopyright = Copyright;
      File.WriteAllText(path, ReportBuilder.Build(data), new UTF8Encoding(false));
      AddLog("Report saved: " + path);
      return true;
    }
    catch (Exception ex)
    {
      AddLog("Report not saved: " + ex.Message);
      // In automatic report mode no dialog is shown, so the run can end without user input.
      if (_autoReport is null)
        MessageBox.Show(this, ex.Message, "Save failed", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return false;
    }
  }

  // ------------------------------------------------------------------ demo

  void RunDemo()
  {
    // Feeds made-up events straight into the view states, with synthetic timestamps that start at
    // 1000 ms.
    var kb = _kbView.State;
    double ms = 1000;
    // a few ordinary keys
    foreach (var (vk, scan) in new[] { (0x48, 35), (0x49, 23), (0x44, 32), (0x20, 57), (0x31, 2), (0x70, 59) })
      Push(kb, vk, scan, false, ref ms);       // H I D Space 1 F1
    Push(kb, 0x5B, 91, true, ref ms, hold: 80);    // Left Win
    Push(kb, 0xAF, 48, true, ref ms, hold: 80);    // Volume Up
    Push(kb, 0xAD, 32, true, ref ms, hold: 80);    // Volume Mute
    // The release is followed only 9 ms later by the next press of the same key.
    Push(kb, 0x45, 18, false, ref ms, hold: 80, gap: 9);   // E bounce (chatter)
    Push(kb, 0x45, 18, false, ref ms);
    Push(kb, 0x7C, 100, false, ref ms);            // F13

    // a consumer-page key arrives through the HID usage path, not through the VK list
    kb.HandleUsage(Native.HID_USAGE_PAGE_CONSUMER, 0x006F, true, ""); kb.HandleUsage(Native.HID_USAGE_PAGE_CONSUMER, 0x006F, false, "");

    // Left Shift and A left held down
    kb.Handle(new KeyEvent(0xA0, 42, false, false, false, ms));
    // These two are pressed and never released, so the held count shows them as held.
    kb.Handle(new KeyEvent(0x41, 30, false, false, false, ms));

    // mouse
    var m = _mouseView.State;
    // Mouse timeline starts at 5000 ms, independent of the keyboard timeline.
    ms = 5000;
    m.Handle(0, Native.RI_MOUSE_LEFT_BUTTON_DOWN, 0, 0, 0, ms);
    m.Handle(0, Native.RI_MOUSE_LEFT_BUTTON_UP, 0, 0, 0, ms + 90);
    m.Handle(0, Native.RI_MOUSE_LEFT_BUTTON_DOWN, 0, 0, 0, ms + 102);     // chatter bounce
    m.Handle(0, Native.RI_MOUSE_LEFT_BUTTON_UP, 0, 0, 0, ms + 160);
    m.Handle(0, Native.RI_MOUSE_RIGHT_BUTTON_DOWN, 0, 0, 0, ms + 400);
    m.Handle(0, Native.RI_MOUSE_WHEEL, 120, 0, 0, ms + 500);
    // 400 movement samples with timestamps 1 ms apart.
    for (int i = 0; i < 400; i++)
      m.Handle(0, 0, 0, (int)(9 * Math.Cos(i / 20.0)), (int)(9 * Math.Sin(i / 13.0)), ms + 600 + i);
    m.Device = "Simulated mouse";

    _kbDirty = _mouseDirty = true;
    AddLog("Demo mode: made-up key and mouse events.");
  }

  /// <summary>
  /// One press and release: press at ms, release at ms + hold, then ms advances by hold + gap, 280
  /// ms with the defaults.
  /// </summary>
  static void Push(KeyboardState kb, int vk, int scan, bool ext, ref double ms, double hold = 80, double gap = 200)
  {
    kb.Handle(new KeyEvent(vk, scan, ext, false, false, ms));
    ms += hold;
    kb.Handle(new KeyEvent(vk, scan, ext, true, false, ms));
    ms += gap;
  }

  static LinkArea SignatureLinkArea
  {
    get { int i = Copyright.IndexOf("SOLTAVEX", StringComparison.OrdinalIgnoreCase); return i >= 0 ? new LinkArea(i, Copyright.Length - i) : new LinkArea(0, Copyright.Length); }
  }

  /// <summary>
  /// Opens Website through the shell; a failure shows a warning box instead of throwing.
  /// </summary>
  internal static void OpenWebsite()
  {
    try { Process.Start(new ProcessStartInfo(Website) { UseShellExecute = true }); }
    catch (Exception ex) { MessageBox.Show("Could not open " + Website + ".\r\n\r\n" + ex.Message, "HidTester", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
  }

  const string Website = "https://www.soltavex.net";

}
