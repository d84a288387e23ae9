/*
 * Paints the layout from State.Keys scaled to fit the control, colouring each key from its Down,
 * Presses and Chatter values. Below the board it draws State.Extra as chips, a colour legend and
 * an optional hint. OnPaint sets the pixel unit and board rectangle that KeyRect, KeyPath and
 * OnMouseMove reuse, so hover hit-testing follows the most recent paint.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace HidTester;

/// <summary>Built-in rendering of a real 105-key European layout with per-key test highlighting.</summary>
sealed class KeyboardView : Control
{
    private RectangleF _board;
    private float _unit;

    public KeyboardState State = new();
    public string Hint = "";

    private readonly ToolTip _tip = new() { InitialDelay = 300, ReshowDelay = 100 };
    private string _tipText = "";

    public KeyboardView()
    {
        // Double buffering with all painting in WM_PAINT avoids flicker, and ResizeRedraw makes a
        // resize recompute the scale.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Look.Card;
        TabStop = false;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
        // Pixel sizes scale by vertical DPI over 96. The unit is the tighter fit, e.g. 1000 by 500
        // at 96 DPI gives 972 / 22.5 = 43.2 against 380 / 7.4 ≈ 51.4, so 43.2; it never drops
        // below 10.
        float dpi = g.DpiY / 96f;
        float pad = 14 * dpi;
        float legendH = 92 * dpi;
        float availW = Width - 2 * pad;
        float availH = Height - 2 * pad - legendH;
        _unit = Math.Max(10, Math.Min(availW / KeyLayout.Width, availH / KeyLayout.Height));
        float bw = _unit * KeyLayout.Width, bh = _unit * KeyLayout.Height;
        // Board and legend are centred vertically together but the board starts at least pad from
        // the top; the example gives (500 − 319.7 − 92) / 2 ≈ 44.
        float bt = Math.Max(pad, (Height - bh - legendH) / 2);
        _board = new RectangleF((Width - bw) / 2, bt, bw, bh);

        // Font sizes are points, which already scale with DPI, so the pixel unit is divided by
        // dpi; sizes are floored at 6.
        using var labelF = new Font("Segoe UI", Math.Max(6, _unit * 0.26f / dpi), FontStyle.Regular);
        using var smallF = new Font("Segoe UI", Math.Max(6, _unit * 0.21f / dpi));
        using var legendF = new Font("Segoe UI", 8.5f);

        foreach (var k in State.Keys)
        {
            var (fill, border, fg) = Look.State(k.Down, k.Presses > 0, k.Chatter > 0);
            using var path = KeyPath(k);
            using (var fb = new SolidBrush(fill)) g.FillPath(fb, path);
            using (var pen = new Pen(border, k.Chatter > 0 ? 2.5f * dpi : 1 * dpi)) g.DrawPath(pen, path);

            var r = KeyRect(k);
            if (k.IsoEnter) r = new RectangleF(r.X, r.Y, r.Width, _unit * 0.95f); // label the upper stem
            // Media labels always use the small font; others use the larger one only if it fits
            // the key width minus a small margin.
            var f = !k.Media && g.MeasureString(k.Label, labelF).Width <= r.Width - 2 * dpi ? labelF : smallF;
            Look.DrawText(g, k.Label, f, fg, r, StringAlignment.Center, StringAlignment.Center);

            if (k.Chatter > 0)
            {
                var badge = new RectangleF(r.Right - _unit * 0.36f, r.Y + 2, _unit * 0.32f, _unit * 0.26f);
                using var bb = new SolidBrush(Look.Alarm);
                g.FillEllipse(bb, badge);
                Look.DrawText(g, k.Chatter.ToString(), smallF, Color.White, badge, StringAlignment.Center, StringAlignment.Center);
            }
        }

        float ly = _board.Bottom + 12 * dpi;
        float lx = _board.X;
        Look.DrawText(g, "Other keys:", legendF, Look.OnDarkMuted, new RectangleF(lx, ly, 90 * dpi, 22 * dpi),
            StringAlignment.Near, StringAlignment.Center);
        lx += 90 * dpi;
        if (State.Extra.Count == 0)
        {
            Look.DrawText(g, "none yet - F13-F24, vendor keys and HID media controls appear here",
                legendF, Look.OnDarkMuted, new RectangleF(lx, ly, _board.Right - lx, 22 * dpi),
                StringAlignment.Near, StringAlignment.Center);
        }
        else
        {
            foreach (var x in State.Extra.Values)
            {
                string label = x.Label + (x.Presses > 1 ? "  ×" + x.Presses : "");
                float w = g.MeasureString(label, legendF).Width + 16 * dpi;
                // Chips run left to right and the first that would cross the board's right edge
                // ends the row, so later extra keys are not drawn.
                if (lx + w > _board.Right) break;
                var chip = new RectangleF(lx, ly, w, 22 * dpi);
                var (fill, border, fg) = Look.State(x.Down, x.Presses > 0, false);
                using (var p = Look.Rounded(chip, 4 * dpi))
                using (var fb = new SolidBrush(fill))
                using (var pen = new Pen(border))
                {
                    g.FillPath(fb, p); g.DrawPath(pen, p);
                }
                Look.DrawText(g, label, legendF, fg, chip, StringAlignment.Center, StringAlignment.Center);
                lx += w + 6 * dpi;
            }
        }

        ly += 32 * dpi;
        Look.Legend(g, legendF, _board.X, ly + 2 * dpi, 12 * dpi);
        if (Hint.Length > 0)
            Look.DrawText(g, Hint, legendF, Look.OnDarkMuted, new RectangleF(_board.X, ly + 22 * dpi, _board.Width, 22 * dpi),
                StringAlignment.Near, StringAlignment.Center);
    }

    private RectangleF KeyRect(KeyDef d)
    {
        // Each side is inset by half of a 7% gap, e.g. at unit 43.2 a one-unit key is 43.2 − 3.02
        // ≈ 40.2 pixels wide.
        float gap = _unit * 0.07f;
        return new RectangleF(_board.X + d.X * _unit + gap / 2,
                              _board.Y + d.Y * _unit + gap / 2,
                              d.W * _unit - gap, d.H * _unit - gap);
    }

    /// <summary>
    /// Rectangular key, or (ISO) the tall-and-indented Enter outline.
    /// </summary>
    private GraphicsPath KeyPath(KeyDef d)
    {
        if (!d.IsoEnter)
            return Look.Rounded(KeyRect(d), _unit * 0.1f);

        // An unrounded six-point polygon: full width on the top row, with the lower row's left
        // edge moved 0.25 unit right, leaving a notch at lower left.
        float gap = _unit * 0.07f;
        float x0 = _board.X + d.X * _unit + gap / 2;
        float x1 = _board.X + (d.X + 0.25f) * _unit + gap / 2;
        float x2 = _board.X + (d.X + d.W) * _unit - gap / 2;
        float y0 = _board.Y + d.Y * _unit + gap / 2;
        float y1 = _board.Y + (d.Y + 1) * _unit - gap / 2;
        float y2 = _board.Y + (d.Y + 2) * _unit - gap / 2;
        var gp = new GraphicsPath();
        gp.AddPolygon(new[]
        {
            new PointF(x0, y0), new PointF(x2, y0), new PointF(x2, y2),
            new PointF(x1, y2), new PointF(x1, y1), new PointF(x0, y1),
        });
        return gp;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The first key whose outline holds the pointer supplies the text; over no key it stays
        // empty, which clears the tooltip.
        string tip = "";
        foreach (var k in State.Keys)
        {
            using var p = KeyPath(k);
            if (!p.IsVisible(e.Location)) continue;
            tip = k.Label
                + (k.Vk != 0 ? $"  (vk 0x{k.Vk:X2})" : $"  (scan {(k.Ext ? "E0 " : "")}{k.Scan:X2})")
                + $"\npressed {k.Presses}×"
                + (double.IsNaN(k.MinGapMs) ? "" : $", shortest release-to-press {k.MinGapMs:0} ms")
                + (k.Chatter > 0 ? $"\nCHATTER {k.Chatter}×" : "");
            break;
        }
        // SetToolTip runs only when the text changes, not on every move within one key.
        if (tip != _tipText)
        {
            _tipText = tip;
            _tip.SetToolTip(this, tip);
        }
    }
}
