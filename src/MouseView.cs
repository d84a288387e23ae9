using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace HidTester;

/// <summary>The mouse's buttons, wheel and tilt as keys that light up, with gaps, chatter and report rate.</summary>
sealed class MouseView : Control
{
    public MouseState State = new();

    public MouseView()
    {
        // The layout depends on Width, so ResizeRedraw repaints it on every resize; double
        // buffering keeps that repaint from flickering.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Look.Card;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Scale factor from the 96-dpi baseline, so every size below grows with the display. At
        // 144 dpi it is 1.5 and the margin m becomes 24 px.
        float dpi = g.DpiY / 96f;
        float m = 16 * dpi;
        var s = State;

        using var headF = new Font("Segoe UI", 12f, FontStyle.Bold);
        using var keyF = new Font("Segoe UI", 10f, FontStyle.Bold);
        using var smallF = new Font("Segoe UI", 8.5f);
        using var rateF = new Font("Segoe UI", 20f, FontStyle.Bold);

        Look.DrawText(g, "Mouse" + (s.Device.Length > 0 ? "  -  " + s.Device : ""), headF, Look.OnDark,
            new RectangleF(m, m, Width - 2 * m, 26 * dpi), StringAlignment.Near, StringAlignment.Center);

        // five buttons, then wheel and tilt
        var keys = new (string Label, bool Down, int Presses, int Chatter, string Gap)[9];
        // The first five keys come from Buttons[0..4], so Buttons must hold at least five entries.
        for (int i = 0; i < 5; i++)
        {
            var b = s.Buttons[i];
            keys[i] = (b.Name, b.Down, b.Presses, b.Chatter,
                double.IsNaN(b.MinGapMs) ? "shortest gap -" : $"shortest gap {b.MinGapMs:0} ms");
        }
        keys[5] = ("Wheel up", false, s.WheelUp, 0, "");
        keys[6] = ("Wheel down", false, s.WheelDown, 0, "");
        keys[7] = ("Tilt left", false, s.TiltLeft, 0, "");
        keys[8] = ("Tilt right", false, s.TiltRight, 0, "");

        float gap = 10 * dpi;
        // Nine keys share the row with eight gaps between them, and each key is capped at 120 px
        // scaled. At 96 dpi with Width 1000: (1000 - 32 - 80) / 9 = 98.7, which is under 120, so
        // the keys shrink to fit.
        float w = Math.Min(120 * dpi, (Width - 2 * m - 8 * gap) / 9), h = 70 * dpi;
        float x = m, y = m + 44 * dpi;
        foreach (var k in keys)
        {
            var r = new RectangleF(x, y, w, h);
            // The key's colours come from three flags: held down, pressed at least once, and
            // chattered. A chatter also thickens the outline below.
            var (fill, border, fg) = Look.State(k.Down, k.Presses > 0, k.Chatter > 0);
            using (var p = Look.Rounded(r, 8 * dpi))
            using (var fb = new SolidBrush(fill))
            using (var pen = new Pen(border, k.Chatter > 0 ? 2.5f * dpi : 1 * dpi))
            {
                g.FillPath(fb, p); g.DrawPath(pen, p);
            }
            // The label sits in the top 60% of the key, aligned to its bottom; the press count
            // goes in the remaining 40%.
            Look.DrawText(g, k.Label, keyF, fg, new RectangleF(r.X, r.Y, r.Width, h * 0.6f), StringAlignment.Center, StringAlignment.Far);
            Look.DrawText(g, k.Presses + "×", smallF, fg, new RectangleF(r.X, r.Y + h * 0.6f, r.Width, h * 0.4f), StringAlignment.Center, StringAlignment.Near);
            Look.DrawText(g, k.Gap, smallF, Look.OnDarkMuted, new RectangleF(x, r.Bottom + 4 * dpi, w, 18 * dpi), StringAlignment.Center, StringAlignment.Center);
            if (k.Chatter > 0)
                Look.DrawText(g, $"chatter {k.Chatter}×", smallF, Look.Alarm, new RectangleF(x, r.Bottom + 22 * dpi, w, 18 * dpi),
                    StringAlignment.Center, StringAlignment.Center);
            x += w + gap;
        }

        // This clears the two 18 px caption lines drawn 4 and 22 px under the keys: the lower one
        // ends at 40 px, inside the 56 px added.
        y += h + 56 * dpi;
        Look.DrawText(g, "Peak report rate", smallF, Look.OnDarkMuted, new RectangleF(m, y, 300 * dpi, 18 * dpi), StringAlignment.Near, StringAlignment.Center);
        // Zero means no report rate has been measured, so the value is replaced by a prompt.
        Look.DrawText(g, s.PeakRateHz > 0 ? $"{s.PeakRateHz:0} Hz" : "move the mouse", rateF, s.PeakRateHz > 0 ? Look.OnDark : Look.OnDarkMuted,
            new RectangleF(m, y + 18 * dpi, 400 * dpi, 40 * dpi), StringAlignment.Near, StringAlignment.Center);

        y += 80 * dpi;
        Look.Legend(g, smallF, m, y, 12 * dpi);
        // The mouse uses the same threshold as the keyboard, as the report's verdict does.
        Look.DrawText(g, $"A second press within {KeyboardState.ChatterMs:0} ms of the release is chatter: the switch bounces and one click becomes a double-click.",
            smallF, Look.OnDarkMuted, new RectangleF(m, y + 20 * dpi, Width - 2 * m, 22 * dpi), StringAlignment.Near, StringAlignment.Center);
    }
}
