/*
 * Paints a live picture of one controller held in a Pad. It draws a header with a status line, a
 * box for each stick tracing how far it has reached and where it is now, the hat or d-pad, a table
 * of axis ranges and noise, wrapping button keys and a closing note. OnPaint scales every length
 * by the screen DPI and lays the regions out top to bottom, handing rectangles and the scale to
 * static Draw helpers that only read the Pad. When more than 260 scaled pixels remain beside the
 * sticks and hat, the axis table goes there; otherwise it goes underneath and pushes the buttons
 * down.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

// Everything the tool knows about one controller, drawn as pictures instead of numbers.
// A stuck stick, a dead button or a drifting character stops being guesswork: you see it.
namespace HidTester
{
    internal sealed class ControllerView : Control
    {
        /// <summary>
        /// Read once per paint; while it is null only the Empty text is drawn.
        /// </summary>
        public Pad Pad;
        /// <summary>
        /// Centred in the control whenever no pad is assigned.
        /// </summary>
        public string Empty = "";

        public ControllerView()
        {
            // Double-buffered painting done entirely in OnPaint; ResizeRedraw repaints the whole
            // control on resize because every region is sized from Width and Height.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Look.Card;
            TabStop = false;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
            // Scale relative to 96 DPI: at 144 DPI s is 1.5, so the 16-pixel margin becomes 24.
            float s = g.DpiY / 96f;
            // The fonts are created and disposed on every paint.
            using (Font fs = new Font("Segoe UI", 9f))
            using (Font fb = new Font("Segoe UI", 9f, FontStyle.Bold))
            using (Font fh = new Font("Segoe UI", 12f, FontStyle.Bold))
            using (Font fxs = new Font("Segoe UI", 8f))
            {
                // Copied to a local so every section below draws the same pad object.
                Pad pad = Pad;
                if (pad == null)
                {
                    Look.DrawText(g, Empty, fs, Look.OnDarkMuted,
                        new RectangleF(40 * s, 0, Width - 80 * s, Height),
                        StringAlignment.Center, StringAlignment.Center);
                    return;
                }
                float m = 16 * s;
                string head = pad.Name + (pad.Connected ? "" : "  (disconnected)");
                Look.DrawText(g, head, fh, pad.Connected ? Look.OnDark : Look.Alarm,
                    new RectangleF(m, m, Width - 2 * m, 26 * s), StringAlignment.Near, StringAlignment.Center);
                string sub = pad.Kind + (pad.Battery.Length > 0 ? "  -  battery: " + pad.Battery : "") +
                    string.Format("  -  buttons tested {0} of {1}", pad.ButtonsTested, pad.ButtonNames.Count(n => n.Length > 0));
                Look.DrawText(g, sub, fxs, Look.OnDarkMuted,
                    new RectangleF(m, m + 26 * s, Width - 2 * m, 18 * s), StringAlignment.Near, StringAlignment.Center);

                // Body starts below the 26-unit header, the 18-unit sub-line and a small gap.
                float top = m + 54 * s;
                float bottomReserve = 22 * s;            // the note sentence under everything
                float bodyH = Height - top - m - bottomReserve;
                float left = m;

                // each stick gets its own box, side by side; the d-pad likewise
                float stickBox = Math.Min(bodyH * 0.62f, 210 * s);
                // The stick box is 62% of the body height, capped at 210·s: a 300-pixel body at s
                // = 1 gives 186. Each stick then moves left on by its box plus a 28·s gap.
                foreach (StickTrace stick in pad.Sticks)
                {
                    DrawStick(g, pad, stick, new RectangleF(left, top + 18 * s, stickBox, stickBox), fs, fxs, s);
                    left += stickBox + 28 * s;
                }
                if (pad.HasPov)
                {
                    // The hat disc is 60% of a stick box, capped at 120·s, and is centred
                    // vertically against the stick boxes.
                    float pw = Math.Min(stickBox * 0.6f, 120 * s);
                    DrawPov(g, pad, new RectangleF(left, top + 18 * s + (stickBox - pw) / 2, pw, pw), fxs, s);
                    left += pw + 28 * s;
                }

                // values and ranges of every axis and trigger, to its right or underneath
                float axesLeft = left + 10 * s;
                float axesW = Width - axesLeft - m;
                // Beside the sticks only if at least 260·s is free; otherwise full width below
                // them, with one 30·s row per axis plus one for the header.
                if (axesW > 260 * s)
                    DrawAxes(g, pad, new RectangleF(axesLeft, top, axesW, stickBox + 60 * s), fs, fxs, s);
                else
                    DrawAxes(g, pad, new RectangleF(m, top + stickBox + 70 * s, Width - 2 * m, 30 * s * (pad.Axes.Count + 1)), fs, fxs, s);

                // buttons along the bottom, wrapping over as many rows as they need;
                // kept above the sentence so the two never sit on top of each other
                float btnTop = top + stickBox + 70 * s;
                // Must mirror the DrawAxes choice above, or the buttons would overlap the table
                // placed underneath.
                if (axesW <= 260 * s) btnTop += 30 * s * (pad.Axes.Count + 1);
                DrawButtons(g, pad, new RectangleF(m, btnTop, Width - 2 * m, Height - btnTop - m - bottomReserve), fb, s);

                // one plain sentence about the state of the pad
                Look.DrawText(g, pad.Note, fxs, Look.OnDarkMuted,
                    new RectangleF(m, Height - m - bottomReserve, Width - 2 * m, bottomReserve),
                    StringAlignment.Near, StringAlignment.Center);
            }
        }

        private static void DrawStick(Graphics g, Pad pad, StickTrace st, RectangleF r, Font f, Font small, float k)
        {
            // The trace names the axes it pairs by index into pad.Axes.
            AxisStat ax = pad.Axes[st.AxisX], ay = pad.Axes[st.AxisY];
            // XInput sticks are named by whether their X axis is index 0; other kinds show both
            // axis names.
            string name = pad.Kind == "XInput" ? (st.AxisX == 0 ? "Left stick" : "Right stick")
                                               : ax.Name + " / " + ay.Name;
            Look.DrawText(g, name, small, Look.OnDarkMuted,
                new RectangleF(r.X, r.Y - 18 * k, r.Width, 16 * k), StringAlignment.Near, StringAlignment.Center);

            // the stick's own disc, a cross of the axes, and the dead zone as a dash line
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2;
            // The disc is 86% of half the box, leaving a margin for the dot at full deflection.
            float rad = r.Width / 2 * 0.86f;
            using (SolidBrush brush = new SolidBrush(Color.FromArgb(32, 35, 41))) g.FillRectangle(brush, r);
            using (Pen p = new Pen(Look.KeyEdge, 1))
            {
                g.DrawRectangle(p, r.X, r.Y, r.Width, r.Height);
                g.DrawEllipse(p, cx - rad, cy - rad, rad * 2, rad * 2);
                g.DrawLine(p, cx - rad, cy, cx + rad, cy);
                g.DrawLine(p, cx, cy - rad, cx, cy + rad);
            }
            if (st.DeadZone > 0)
            {
                // DeadZone is a fraction of full deflection, so 0.1 draws a ring a tenth of the
                // disc radius.
                float dz = (float)(rad * st.DeadZone);
                using (Pen p = new Pen(Color.FromArgb(90, 241, 196, 15), 1) { DashStyle = DashStyle.Dash })
                    g.DrawEllipse(p, cx - dz, cy - dz, dz * 2, dz * 2);
            }

            // where the stick has been - a rotation along the rim draws the geometry
            if (st.Filled >= 3)
            {
                var pts = new List<PointF>();
                for (int i = 0; i < StickTrace.Buckets; i++)
                {
                    if (st.Radius[i] <= 0) continue;
                    // Bucket i sits at the middle of its slice, starting from -π: bucket 0 lies at
                    // -π + π/Buckets. Y is subtracted because screen Y grows downward.
                    double a = (i + 0.5) / StickTrace.Buckets * 2 * Math.PI - Math.PI;
                    pts.Add(new PointF(cx + (float)(Math.Cos(a) * st.Radius[i] * rad),
                                       cy - (float)(Math.Sin(a) * st.Radius[i] * rad)));
                }
                // A closed outline is drawn only once every bucket is filled; until then each
                // reached bucket shows as a dot.
                using (Pen p = new Pen(Look.WorksEdge, 1.5f * k))
                    if (st.Filled == StickTrace.Buckets) g.DrawPolygon(p, pts.ToArray());
                    else foreach (PointF q in pts) g.FillEllipse(Brushes.MediumSeaGreen, q.X - 1.5f * k, q.Y - 1.5f * k, 3 * k, 3 * k);
            }

            // where the stick is now, truly
            float nx = cx + (float)(ax.Value * rad), ny = cy - (float)(ay.Value * rad);
            // The current position uses the same mapping, so full deflection lands on the disc
            // rim.
            using (SolidBrush b = new SolidBrush(Look.Down)) g.FillEllipse(b, nx - 6 * k, ny - 6 * k, 12 * k, 12 * k);

            // NaN means the error cannot be computed yet, so the text shows the share traced
            // instead, using integer division that truncates.
            double err = st.CircularityError;
            double mag = Math.Sqrt(ax.Value * ax.Value + ay.Value * ay.Value);
            string nums = string.Format("X {0:+0.000;-0.000; 0.000}   Y {1:+0.000;-0.000; 0.000}", ax.Value, ay.Value);
            string round = double.IsNaN(err) ? string.Format("Rotate along the edge: {0} % traced", st.Filled * 100 / StickTrace.Buckets)
                                             : string.Format("Circularity error {0:0.0} %", err * 100);
            Look.DrawText(g, nums, small, Look.OnDark, new RectangleF(r.X, r.Bottom + 4 * k, r.Width + 20 * k, 16 * k), StringAlignment.Near, StringAlignment.Center);
            // Text turns to the alarm colour above 12% circularity error.
            Look.DrawText(g, round, small, double.IsNaN(err) ? Look.OnDarkMuted : (err > 0.12 ? Look.Alarm : Look.WorksEdge),
                new RectangleF(r.X, r.Bottom + 20 * k, r.Width + 20 * k, 16 * k), StringAlignment.Near, StringAlignment.Center);
            // Flags a stick that rests outside its dead zone but below half deflection, the range
            // an untouched drifting stick would show.
            Look.DrawText(g, string.Format("Off centre {0:0.0} %", mag * 100) +
                (st.DeadZone > 0 && mag > st.DeadZone && mag < 0.5 ? "  - drift if untouched!" : ""),
                small, st.DeadZone > 0 && mag > st.DeadZone && mag < 0.5 ? Look.Alarm : Look.OnDarkMuted,
                new RectangleF(r.X, r.Bottom + 36 * k, r.Width + 40 * k, 16 * k), StringAlignment.Near, StringAlignment.Center);
        }

        private static void DrawPov(Graphics g, Pad pad, RectangleF r, Font small, float k)
        {
            Look.DrawText(g, pad.Kind == "XInput" ? "D-pad" : "Hat (POV)", small, Look.OnDarkMuted,
                new RectangleF(r.X, r.Y - 18 * k, r.Width + 30 * k, 16 * k), StringAlignment.Near, StringAlignment.Center);
            float cx = r.X + r.Width / 2, cy = r.Y + r.Height / 2, rad = r.Width / 2;
            using (Pen p = new Pen(Look.KeyEdge, 1)) g.DrawEllipse(p, cx - rad, cy - rad, rad * 2, rad * 2);
            // Pov is in hundredths of a degree, so 4500 is one step: 13500 rounds to 3 (lower
            // right) and 35999 rounds to 8, which % 8 wraps to 0 (top). A negative value lights
            // nothing.
            int lit = pad.Pov < 0 ? -1 : (int)Math.Round(pad.Pov / 4500.0) % 8;
            for (int i = 0; i < 8; i++)
            {
                double a = i * Math.PI / 4;
                // Index 0 is at the top and indices run clockwise, since x uses sin and y uses
                // -cos.
                float dx = (float)Math.Sin(a) * rad * 0.7f, dy = -(float)Math.Cos(a) * rad * 0.7f;
                bool diag = i % 2 == 1;
                // Diagonal dots are drawn smaller than the four main directions.
                float q = (diag ? 6 : 9) * k;
                // The current direction is lit; any direction seen at some point stays green.
                using (SolidBrush b = new SolidBrush(i == lit ? Look.Down : (pad.PovSeen[i] ? Look.WorksEdge : Look.KeyEdge)))
                    g.FillEllipse(b, cx + dx - q, cy + dy - q, 2 * q, 2 * q);
            }
            Look.DrawText(g, pad.Pov < 0 ? "centred" : string.Format("{0:0}°", pad.Pov / 100.0), small, Look.OnDark,
                new RectangleF(r.X - 10 * k, r.Bottom + 4 * k, r.Width + 20 * k, 16 * k), StringAlignment.Center, StringAlignment.Center);
        }

        private static void DrawAxes(Graphics g, Pad pad, RectangleF r, Font f, Font small, float k)
        {
            // Rows shrink below 30·k when needed so that every axis plus the header row fits in r.
            float rowH = Math.Min(30 * k, r.Height / (pad.Axes.Count + 1));
            // The bar takes what the name and number columns leave, but never less than 60·k.
            float nameW = 60 * k, numW = 230 * k, barW = Math.Max(60 * k, r.Width - nameW - numW);
            Look.DrawText(g, "Axis", small, Look.OnDarkMuted, new RectangleF(r.X, r.Y, nameW, 16 * k), StringAlignment.Near, StringAlignment.Center);
            Look.DrawText(g, "Range reached (green) and position", small, Look.OnDarkMuted, new RectangleF(r.X + nameW, r.Y, barW, 16 * k), StringAlignment.Near, StringAlignment.Center);
            Look.DrawText(g, "Value      Min      Max     Noise (still)", small, Look.OnDarkMuted, new RectangleF(r.X + nameW + barW + 10 * k, r.Y, numW, 16 * k), StringAlignment.Near, StringAlignment.Center);
            float y = r.Y + 20 * k;
            foreach (AxisStat a in pad.Axes)
            {
                RectangleF bar = new RectangleF(r.X + nameW, y + rowH * 0.25f, barW, rowH * 0.5f);
                Look.DrawText(g, a.Name, f, Look.OnDark, new RectangleF(r.X, y, nameW, rowH), StringAlignment.Near, StringAlignment.Center);
                using (SolidBrush b = new SolidBrush(Look.KeyIdle)) g.FillRectangle(b, bar);
                // Triggers span 0..1 and other axes span -1..1.
                double lo = a.Trigger ? 0 : -1;
                // Clamps a value into the axis range and maps it across the bar: with lo = -1, v =
                // 0 lands mid-bar; for a trigger, 0.5 does.
                Func<double, float> X = v => bar.X + (float)((Math.Max(lo, Math.Min(1, v)) - lo) / (1 - lo)) * bar.Width;
                // A NaN Min means no range has been recorded yet, so no band is drawn.
                if (!double.IsNaN(a.Min))
                {
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(70, Look.WorksEdge))) g.FillRectangle(b, X(a.Min), bar.Y, Math.Max(1, X(a.Max) - X(a.Min)), bar.Height);
                    // Green only when both ends came within 0.02 of the extremes, otherwise
                    // yellow.
                    using (Pen p = new Pen(a.Min <= lo + 0.02 && a.Max >= 0.98 ? Look.WorksEdge : Color.FromArgb(241, 196, 15), 2 * k))
                    { g.DrawLine(p, X(a.Min), bar.Y - 2 * k, X(a.Min), bar.Bottom + 2 * k); g.DrawLine(p, X(a.Max), bar.Y - 2 * k, X(a.Max), bar.Bottom + 2 * k); }
                }
                // Only two-sided axes get a centre mark.
                if (!a.Trigger) using (Pen p = new Pen(Look.KeyEdge)) g.DrawLine(p, X(0), bar.Y, X(0), bar.Bottom);
                using (SolidBrush b = new SolidBrush(Look.Down)) g.FillRectangle(b, X(a.Value) - 2 * k, bar.Y - 3 * k, 4 * k, bar.Height + 6 * k);
                double n = a.Noise;
                // Fixed-width fields set in a monospace font line up under the header labels.
                string nums = string.Format("{0,7:+0.000;-0.000; 0.000} {1,7} {2,7}   {3,5:0.0} %", a.Value, Fmt(a.Min), Fmt(a.Max), n * 100);
                Look.DrawText(g, nums, MonoFor(f), Look.OnDark, new RectangleF(r.X + nameW + barW + 10 * k, y, numW, rowH), StringAlignment.Near, StringAlignment.Center);
                y += rowH;
            }
        }
        private static Font _mono;
        /// <summary>
        /// One Consolas font is created on first use and reused for every later paint, whatever
        /// font is passed in.
        /// </summary>
        private static Font MonoFor(Font f) { return _mono ?? (_mono = new Font("Consolas", 8.5f)); }
        /// <summary>
        /// Unrecorded range ends print as a dash.
        /// </summary>
        private static string Fmt(double v) { return double.IsNaN(v) ? "-" : v.ToString("+0.000;-0.000; 0.000"); }

        private static void DrawButtons(Graphics g, Pad pad, RectangleF r, Font fb, float k)
        {
            // Keys are 40·k tall and pill-shaped, with a corner radius of half their height.
            float h = 40 * k, gap = 8 * k;
            float x = r.X, y = r.Y;
            for (int i = 0; i < pad.ButtonNames.Length; i++)
            {
                string name = pad.ButtonNames[i];
                if (name.Length == 0) continue;
                // Never narrower than tall, so short names draw as circles.
                float w = Math.Max(h, g.MeasureString(name, fb).Width + 14 * k);
                // Wraps to a new row once the key would pass the right edge.
                if (x + w > r.Right) { x = r.X; y += h + gap; }
                // Stops once a row would overrun the bottom by more than 4·k; the remaining
                // buttons are not drawn.
                if (y + h > r.Bottom + 4 * k) break;
                RectangleF key = new RectangleF(x, y, w, h);
                // Colours come from whether the button is held now and whether it has ever been
                // pressed.
                var c = Look.State(pad.Buttons[i], pad.Presses[i] > 0, false);
                using (GraphicsPath path = Look.Rounded(key, h / 2f))
                using (SolidBrush b = new SolidBrush(c.Fill))
                using (Pen p = new Pen(c.Edge, 1 * k))
                { g.FillPath(b, path); g.DrawPath(p, path); }
                Look.DrawText(g, name, fb, c.Text, key, StringAlignment.Center, StringAlignment.Center);
                x += w + gap;
            }
        }
    }
}
