/*
 * Builds one HTML report string from a ReportData snapshot. Build writes the head with the inline
 * style and a header with the machine name, save time and test duration. It then calls the section
 * writers in a fixed order: verdict, summary tiles, keyboard map, mouse table, one card per
 * controller, and the collapsible event log. It closes with a footer. Every writer appends to the
 * same StringBuilder, so the order of the calls is the order on the page. Text taken from the data
 * goes through Esc before it enters markup, and numbers use the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace HidTester
{
    // Renders the saved state as one self-contained HTML document. No files are
    // fetched, no scripts run, and the same style follows the reader's light or
    // dark setting through prefers-color-scheme.
    static class ReportBuilder
    {
        /// <summary>
        /// The invariant culture keeps "." as the decimal separator. SVG coordinates and viewBox
        /// values need it, and a comma-decimal locale would produce numbers the browser cannot
        /// parse.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static string Build(ReportData d)
        {
            // This is only a starting capacity of 128K characters. The builder still grows if a
            // long event log or many controllers push the page past it.
            StringBuilder sb = new StringBuilder(128 * 1024);

            sb.Append("<!doctype html>\n<html lang=\"en\">\n<head>\n");
            sb.Append("<meta charset=\"utf-8\">\n");
            sb.Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n");
            // The title and footer share the short date format. The header line below uses a
            // longer form with seconds.
            sb.Append("<title>HidTester report - " + Esc(Environment.MachineName) + " - " +
                      d.Generated.ToString("yyyy-MM-dd HH:mm", Inv) + "</title>\n");
            sb.Append("<style>\n" + Css + "\n</style>\n</head>\n<body>\n<main class=\"wrap\">\n");

            sb.Append("<header class=\"head\">\n");
            sb.Append("  <h1>Input device test</h1>\n");
            // The tested-for figure is Generated minus Started, rendered by Duration.
            sb.Append("  <p class=\"sub\">" + Esc(Environment.MachineName) + " &middot; " +
                      d.Generated.ToString("d MMM yyyy, HH:mm:ss", Inv) + " &middot; tested for " +
                      Duration(d.Generated - d.Started) + "</p>\n");
            sb.Append("</header>\n");

            AppendVerdict(sb, d);
            AppendTiles(sb, d);
            AppendKeyboard(sb, d.Keyboard);
            AppendMouse(sb, d.Mouse);
            // Each controller gets its own card. With no controllers, nothing is written here.
            foreach (Pad p in d.Pads) AppendPad(sb, p);
            AppendEvents(sb, d);

            sb.Append("<footer class=\"foot\"><span>HidTester " + Esc(AppVersion) + "</span>" +
                      "<span>Generated " + d.Generated.ToString("yyyy-MM-dd HH:mm", Inv) + "</span>" +
                      "<span><a href=\"https://" + AppSite + "\">" + Esc(AppCopyright) + "</a></span></footer>\n");
            sb.Append("</main>\n</body>\n</html>\n");
            return sb.ToString();
        }

        // One plain sentence first, so the saved page answers the same question
        // the tool ends on - a person reading the file should not have to spot
        // an alarming tile in a grid of them to learn what failed.
        static void AppendVerdict(StringBuilder sb, ReportData d)
        {
            KeyboardState kb = d.Keyboard;
            // Keyboard and mouse chatter are added together, so one bouncing key and one bouncing
            // button give a verdict of 2.
            int chat = kb.Chatter.Count + d.Mouse.Chatter.Count;
            // This counts main-layout keys never pressed. For example, a TotalMain of 104 and a
            // TestedMain of 87 gives 17.
            int notPressed = kb.TotalMain - kb.TestedMain;
            string cls, icon, head, detail;

            // Chatter is checked first, so it decides the verdict even when very little else was
            // tested.
            if (chat > 0) {
                cls = "bad"; icon = "!";
                head = chat == 1 ? "One chatter event" : chat + " chatter events";
                detail = "A key or button registered a second press within " + KeyboardState.ChatterMs.ToString("0", Inv) +
                         " ms of being released. That is switch bounce - the part is worn or dirty and types or " +
                         "clicks twice.";
            } else if (kb.TotalPresses == 0 && d.Mouse.Tested == 0 && d.Pads.Count == 0) {
                cls = "warn"; icon = "?";
                head = "Nothing was tested";
                detail = "No key, mouse button or game controller input was recorded before the report was saved.";
            } else {
                cls = "good"; icon = "\u2713";
                head = "No faults found";
                // This picks the detail text for the good verdict. No key presses (only mouse or
                // controller input) gives the short line, zero missing keys gives the full-layout
                // line, and otherwise the missing count is quoted.
                detail = kb.TotalPresses == 0 ? "No chatter in what was tested."
                       : notPressed == 0      ? "Every key of the full-size layout responded, none chattered."
                       : string.Format("Every key that was pressed responded and none chattered. " +
                                       "{0} keys of the full-size layout were not pressed - a smaller keyboard simply " +
                                       "does not have them.", notPressed);
            }

            // cls selects .verdict.good, .warn or .bad, which colour the left border and the round
            // icon.
            sb.Append("<section class=\"verdict " + cls + "\">\n");
            // The icon is not escaped. It only ever takes one of the three literal values set
            // above.
            sb.Append("  <span class=\"vicon\">" + icon + "</span>\n");
            sb.Append("  <div><strong>" + Esc(head) + "</strong><span class=\"vdetail\">" + Esc(detail) +
                      "</span></div>\n");
            sb.Append("</section>\n");
        }

        static void AppendTiles(StringBuilder sb, ReportData d)
        {
            KeyboardState kb = d.Keyboard;
            MouseState m = d.Mouse;

            sb.Append("<section class=\"stats\">\n");
            // The tile shows the tested count as its value and "of N" as its unit, for example
            // "87" followed by "of 104".
            Tile(sb, "Keys tested", kb.TestedMain.ToString(Inv), string.Format("of {0}", kb.TotalMain));
            Tile(sb, "Media keys", kb.TestedMedia.ToString(Inv), "");
            Tile(sb, "Other keys", kb.Extra.Count.ToString(Inv), "");
            Tile(sb, "Most held at once", kb.MaxHeld.ToString(Inv), "keys");
            // The alarm flag turns the value red through .tvalue.alarm whenever the combined
            // chatter count is above zero.
            Tile(sb, "Chatter", (kb.Chatter.Count + m.Chatter.Count).ToString(Inv), "",
                 kb.Chatter.Count + m.Chatter.Count > 0);
            // The denominator is the literal 7, not a count of m.Buttons.
            Tile(sb, "Mouse tested", m.Tested.ToString(Inv), "of 7");
            // A rate of zero or less shows as "-" with an empty unit, so Tile leaves out the unit
            // span.
            Tile(sb, "Mouse rate", m.PeakRateHz > 0 ? m.PeakRateHz.ToString("0", Inv) : "-",
                 m.PeakRateHz > 0 ? "Hz" : "");
            Tile(sb, "Controllers", d.Pads.Count.ToString(Inv), "");
            sb.Append("</section>\n");
        }

        /// <summary>
        /// Label, value and unit are all escaped. The unit span is written only when the unit is
        /// non-empty.
        /// </summary>
        static void Tile(StringBuilder sb, string label, string value, string unit, bool alarm = false)
        {
            sb.Append("  <div class=\"tile\"><div class=\"tlabel\">" + Esc(label) + "</div>" +
                      "<div class=\"tvalue" + (alarm ? " alarm" : "") + "\">" + Esc(value));
            if (unit.Length > 0) sb.Append("<span class=\"tunit\">" + Esc(unit) + "</span>");
            sb.Append("</div></div>\n");
        }

        // The keyboard as an SVG of its own keys - keycap size, row stagger and
        // the single-key Enter drawn as the key really is, not as the grid pads
        // it. Coloured with the tool's states: not pressed / works / chatter.
        static void AppendKeyboard(StringBuilder sb, KeyboardState kb)
        {
            // u is pixels per key unit. gap insets each side of a key, so neighbouring caps sit 5
            // px apart. A key at X = 1.5 with W = 1.5 gets x = 62.5 and width = 55.
            const double u = 40;
            const double gap = 2.5;

            sb.Append("<section class=\"card\">\n  <h2 class=\"chead\">Keyboard</h2>\n");

            // The viewBox is the layout size in key units times u. The CSS then scales the SVG to
            // the card width.
            sb.Append("  <div class=\"kbd\"><svg viewBox=\"0 0 " + N(KeyLayout.Width * u) + " " +
                      N(KeyLayout.Height * u) + "\" role=\"img\" aria-label=\"Keyboard test map\">\n");
            foreach (KeyDef k in kb.Keys) {
                // Chatter outranks pressed, so a key that bounced is drawn red even though it also
                // worked.
                string cls = k.Chatter > 0 ? "key bad" : (k.Presses > 0 ? "key ok" : "key");
                double x = k.X * u + gap;
                double y = k.Y * u + gap;
                double w = k.W * u - 2 * gap;
                double h = k.H * u - 2 * gap;
                // The title becomes the hover tooltip, for example "Esc - pressed 3x, chatter 1x".
                // The name is escaped before the counts are added.
                string title = Esc(k.Name) +
                    (k.Presses > 0 ? string.Format(" - pressed {0}x", k.Presses) : " - not pressed") +
                    (k.Chatter > 0 ? string.Format(", chatter {0}x", k.Chatter) : "");

                sb.Append("    <g class=\"" + cls + "\"><title>" + title + "</title>");
                if (k.IsoEnter) {
                    // ISO Enter spans two rows, wide on top and narrower below.
                    double notchX = (k.X + 0.25) * u + gap;
                    double notchY = (k.Y + 1) * u - gap;
                    // The path runs along the top edge, down the full two-row height, left to the
                    // notch at X + 0.25 units, up to the bottom of the first row, then left and
                    // closed. With Y = 1, the notch sits at y = 77.5.
                    sb.Append("<path d=\"M" + N(x) + "," + N(y) + " H" + N(x + w) + " V" + N(y + h) +
                              " H" + N(notchX) + " V" + N(notchY) + " H" + N(x) + " Z\"/>");
                    // h is cut back to one row so the label below centres in the wide top half,
                    // not across both rows.
                    h = u - 2 * gap;
                } else {
                    sb.Append("<rect x=\"" + N(x) + "\" y=\"" + N(y) + "\" width=\"" + N(w) +
                              "\" height=\"" + N(h) + "\" rx=\"4\"/>");
                }
                // The +4 moves the baseline down so the 11 px text looks vertically centred. Media
                // keys and labels longer than six characters use the 9 px .sm size.
                sb.Append("<text x=\"" + N(x + w / 2) + "\" y=\"" + N(y + h / 2 + 4) + "\"" +
                          (k.Media || k.Label.Length > 6 ? " class=\"sm\"" : "") + ">" + Esc(k.Label) + "</text>");
                sb.Append("</g>\n");
            }
            sb.Append("  </svg></div>\n");
            // The legend swatches reuse the key classes, styled as small squares by the .cfoot
            // .key rules.
            sb.Append("  <p class=\"cfoot\"><span class=\"key ok\"></span>Works<span class=\"key\"></span>Not pressed" +
                      "<span class=\"key bad\"></span>Chatter</p>\n");

            // Media keys are left out, so this list matches the main layout that TotalMain counts.
            List<string> notPressed = kb.Keys.Where(k => !k.Media && k.Presses == 0).Select(k => k.Name).ToList();
            // The list is skipped when every main key would be named. In that case nothing was
            // pressed, and the verdict already says so.
            if (notPressed.Count > 0 && notPressed.Count < kb.TotalMain) {
                sb.Append("  <h3>Not pressed (" + notPressed.Count + ")</h3>\n");
                sb.Append("  <p class=\"list\">" + Esc(string.Join(", ", notPressed)) + "</p>\n");
            }
            if (kb.Extra.Count > 0) {
                sb.Append("  <h3>Keys and controls outside the drawing</h3>\n");
                sb.Append("  <table class=\"grid\"><thead><tr><th>Key</th><th>Code</th><th class=\"num\">Presses</th></tr></thead><tbody>\n");
                // Rows follow the enumeration order of the Extra dictionary's values.
                foreach (ExtraKey e in kb.Extra.Values)
                    sb.Append("    <tr><td>" + Esc(e.Label) + "</td><td>" + Esc(e.Detail) +
                              "</td><td class=\"num\">" + e.Presses + "</td></tr>\n");
                sb.Append("  </tbody></table>\n");
            }
            // Key chatter sits inside the keyboard card. Mouse chatter sits in the mouse card
            // through the same helper.
            AppendChatter(sb, kb.Chatter, "Key chatter");

            sb.Append("</section>\n");
        }

        /// <summary>
        /// Nothing is written for an empty list, not even the heading. Each row gets rbad, which
        /// colours the whole row red.
        /// </summary>
        static void AppendChatter(StringBuilder sb, List<ChatterEvent> list, string title)
        {
            if (list.Count == 0) return;
            sb.Append("  <h3>" + Esc(title) + "</h3>\n");
            sb.Append("  <table class=\"grid\"><thead><tr><th>Time</th><th>What</th><th class=\"num\">Release to press</th></tr></thead><tbody>\n");
            foreach (ChatterEvent e in list)
                sb.Append("    <tr class=\"rbad\"><td>" + e.When.ToString("HH:mm:ss", Inv) + "</td><td>" + Esc(e.What) +
                          "</td><td class=\"num\">" + e.GapMs.ToString("0", Inv) + " ms</td></tr>\n");
            sb.Append("  </tbody></table>\n");
        }

        static void AppendMouse(StringBuilder sb, MouseState m)
        {
            sb.Append("<section class=\"card\">\n  <h2 class=\"chead\">Mouse</h2>\n");
            // The device line is left out when the name is empty.
            if (m.Device.Length > 0) sb.Append("  <p class=\"sub\">" + Esc(m.Device) + "</p>\n");

            sb.Append("  <table class=\"grid\"><thead><tr><th>Control</th><th class=\"num\">Presses</th>" +
                      "<th class=\"num\">Shortest gap</th><th class=\"num\">Chatter</th></tr></thead><tbody>\n");
            foreach (MouseButton b in m.Buttons) {
                sb.Append("    <tr" + (b.Chatter > 0 ? " class=\"rbad\"" : "") + "><td>" + Esc(b.Name) + "</td>" +
                          "<td class=\"num\">" + b.Presses + "</td>" +
                          "<td class=\"num\">" + (double.IsNaN(b.MinGapMs) ? "-" : b.MinGapMs.ToString("0", Inv) + " ms") + "</td>" +
                          "<td class=\"num\">" + b.Chatter + "</td></tr>\n");
            }
            // Row spans the three numeric columns, so the wheel, tilt and rate lines fit the
            // four-column button table.
            Row(sb, "Wheel up / down", string.Format("{0} / {1} notches", m.WheelUp, m.WheelDown));
            Row(sb, "Wheel tilt left / right", string.Format("{0} / {1}", m.TiltLeft, m.TiltRight));
            Row(sb, "Peak report rate", m.PeakRateHz > 0 ? m.PeakRateHz.ToString("0", Inv) + " Hz" : "not measured");
            sb.Append("  </tbody></table>\n");
            AppendChatter(sb, m.Chatter, "Mouse chatter (double-click fault)");
            sb.Append("</section>\n");
        }

        /// <summary>
        /// Both cells are escaped. colspan 3 fills everything to the right of the first column.
        /// </summary>
        static void Row(StringBuilder sb, string a, string b)
        {
            sb.Append("    <tr><td>" + Esc(a) + "</td><td class=\"num\" colspan=\"3\">" + Esc(b) + "</td></tr>\n");
        }

        static void AppendPad(StringBuilder sb, Pad p)
        {
            sb.Append("<section class=\"card\">\n  <h2 class=\"chead\">" + Esc(p.Name) + "</h2>\n");
            // The button total counts only non-empty names, so blank slots in ButtonNames do not
            // count. The battery part is left out when its text is empty.
            sb.Append("  <p class=\"sub\">" + Esc(p.Kind) + (p.Battery.Length > 0 ? " &middot; battery " + Esc(p.Battery) : "") +
                      " &middot; buttons tested " + p.ButtonsTested + " of " + p.ButtonNames.Count(n => n.Length > 0) + "</p>\n");

            sb.Append("  <table class=\"grid\"><thead><tr><th>Axis</th><th class=\"num\">Min</th><th class=\"num\">Max</th>" +
                      "<th>Full range</th></tr></thead><tbody>\n");
            foreach (AxisStat a in p.Axes) {
                // Triggers are treated as 0 to 1 and other axes as -1 to 1.
                double low = a.Trigger ? 0 : -1;
                // Full range allows 0.02 of slack at each end. A stick at -0.985 to 0.99 passes,
                // but a trigger whose minimum is 0.03 does not.
                bool full = !double.IsNaN(a.Min) && a.Min <= low + 0.02 && a.Max >= 0.98;
                // A NaN minimum means the axis never moved. F prints it as "-", and the last
                // column reads "not moved".
                sb.Append("    <tr><td>" + Esc(a.Name) + "</td><td class=\"num\">" + F(a.Min) + "</td><td class=\"num\">" + F(a.Max) +
                          "</td><td>" + (double.IsNaN(a.Min) ? "not moved" : (full ? "yes" : "no")) + "</td></tr>\n");
            }
            sb.Append("  </tbody></table>\n");

            foreach (StickTrace s in p.Sticks) {
                double err = s.CircularityError;
                // XInput sticks are named by whether AxisX is 0. Other controllers join the two
                // axis names, so AxisX and AxisY must be valid indexes into Axes.
                string name = p.Kind == "XInput" ? (s.AxisX == 0 ? "Left stick" : "Right stick") : p.Axes[s.AxisX].Name + "/" + p.Axes[s.AxisY].Name;
                sb.Append("  <p class=\"cfoot\">" + Esc(name) + ": " +
                          (double.IsNaN(err) ? "circularity not measured" : "circularity error " + (err * 100).ToString("0.0", Inv) + " %") + "</p>\n");
            }

            // The indexed Where pairs each name with Presses at the same position, so Presses must
            // be at least as long as ButtonNames.
            List<string> missed = p.ButtonNames.Where((name, i) => name.Length > 0 && p.Presses[i] == 0).ToList();
            if (missed.Count > 0)
                sb.Append("  <p class=\"cfoot\">Buttons not pressed: " + Esc(string.Join(", ", missed)) + "</p>\n");
            sb.Append("</section>\n");
        }

        static void AppendEvents(StringBuilder sb, ReportData d)
        {
            // With no events, the whole card is left out.
            if (d.Events.Count == 0) return;
            // The log sits in a details element, which is collapsed until the reader opens it.
            sb.Append("<section class=\"card\">\n  <details>\n    <summary>Event log (" + d.Events.Count + ")</summary>\n");
            sb.Append("    <table class=\"grid mono\"><tbody>\n");
            foreach ((DateTime t, string text) in d.Events)
                sb.Append("      <tr><td>" + t.ToString("HH:mm:ss", Inv) + "</td><td>" + Esc(text) + "</td></tr>\n");
            sb.Append("    </tbody></table>\n  </details>\n</section>\n");
        }

        /// <summary>
        /// N gives up to two decimals and drops trailing zeros: 62.5 becomes "62.5", 40 becomes
        /// "40" and 77.504 becomes "77.5".
        /// </summary>
        static string N(double v) { return v.ToString("0.##", Inv); }
        /// <summary>
        /// F always shows a sign except at zero. 0.5 becomes "+0.500", -1 becomes "-1.000" and 0
        /// becomes "0.000".
        /// </summary>
        static string F(double v) { return double.IsNaN(v) ? "-" : v.ToString("+0.000;-0.000;0.000", Inv); }
        static string Duration(TimeSpan t)
        {
            // Whole hours come from TotalHours, and leftover minutes from Minutes. 65 minutes is
            // shown as "1 h 5 min".
            if (t.TotalHours >= 1) return string.Format("{0} h {1} min", (int)t.TotalHours, t.Minutes);
            // 90 seconds is shown as "1 min 30 s".
            if (t.TotalMinutes >= 1) return string.Format("{0} min {1} s", (int)t.TotalMinutes, t.Seconds);
            // Seconds truncates, so 45.9 s is shown as "45 s".
            return string.Format("{0} s", t.Seconds);
        }

        // The tool's name and version, so a saved report names the build that
        // produced it and links to the site.
        public static string AppVersion = "v.1.0.0";
        /// <summary>
        /// This is shown as the escaped link text in the footer.
        /// </summary>
        public static string AppCopyright = "(C) SOLTAVEX.NET";
        public const string AppSite = "soltavex.net";

        static string Esc(string s)
        {
            // The ampersand must be replaced first. Otherwise the "&lt;" made for "<" would become
            // "&amp;lt;". The quote replacement keeps values safe inside double-quoted attributes
            // such as the SVG title.
            return s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");
        }

        // --- style ---------------------------------------------------------------
        const string Css = @":root {
  color-scheme: light;
  --plane: #f9f9f7;
  --surface: #fcfcfb;
  --ink: #0b0b0b;
  --ink-2: #52514e;
  --muted: #898781;
  --grid: #e1e0d9;
  --border: rgba(11,11,11,0.10);
  --good: #0ca30c;
  --warning: #fab219;
  --critical: #d03b3b;
  --key: #ecebe6;
  --key-edge: #c3c2b7;
  --key-ok: #d7f0d7;
}
@media (prefers-color-scheme: dark) {
  :root {
    color-scheme: dark;
    --plane: #0d0d0d;
    --surface: #1a1a19;
    --ink: #ffffff;
    --ink-2: #c3c2b7;
    --muted: #898781;
    --grid: #2c2c2a;
    --border: rgba(255,255,255,0.10);
    --key: #262624;
    --key-edge: #3d3d3a;
    --key-ok: #173a1c;
  }
}
* { box-sizing: border-box; }
body {
  margin: 0;
  background: var(--plane);
  color: var(--ink);
  font: 14px/1.5 system-ui, -apple-system, ""Segoe UI"", sans-serif;
}
.wrap { max-width: 1120px; margin: 0 auto; padding: 32px 20px 48px; }
h1 { font-size: 24px; font-weight: 600; margin: 0 0 4px; letter-spacing: -0.01em; }
h2 { font-size: 15px; font-weight: 600; margin: 0; }
h3 { font-size: 13px; font-weight: 600; margin: 22px 0 8px; color: var(--ink-2); }
.sub { margin: 0 0 10px; color: var(--ink-2); font-size: 13px; }
.head { margin-bottom: 20px; }

.verdict {
  display: flex; align-items: flex-start; gap: 12px;
  padding: 14px 16px; margin-bottom: 20px;
  background: var(--surface); border: 1px solid var(--border); border-radius: 10px;
  border-left: 4px solid var(--muted);
}
.verdict.good { border-left-color: var(--good); }
.verdict.warn { border-left-color: var(--warning); }
.verdict.bad  { border-left-color: var(--critical); }
.vicon {
  flex: none; width: 22px; height: 22px; border-radius: 50%;
  display: grid; place-items: center; font-size: 13px; font-weight: 700; color: #fff;
  background: var(--muted);
}
.verdict.good .vicon { background: var(--good); }
.verdict.warn .vicon { background: var(--warning); color: #3a2a00; }
.verdict.bad  .vicon { background: var(--critical); }
.vdetail { display: block; color: var(--ink-2); font-size: 13px; margin-top: 2px; }

.stats {
  display: grid; gap: 10px; margin-bottom: 20px;
  grid-template-columns: repeat(auto-fit, minmax(120px, 1fr));
}
.tile {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 12px 14px;
}
.tlabel { color: var(--muted); font-size: 11px; text-transform: uppercase; letter-spacing: 0.04em; }
.tvalue { font-size: 22px; font-weight: 600; margin-top: 2px; white-space: nowrap; }
.tvalue.alarm { color: var(--critical); }
.tunit { font-size: 12px; font-weight: 400; color: var(--muted); margin-left: 4px; }

.card {
  background: var(--surface); border: 1px solid var(--border);
  border-radius: 10px; padding: 16px 18px; margin-bottom: 16px;
}
.chead { margin-bottom: 10px; }
.kbd svg { display: block; width: 100%; height: auto; }
.kbd .key rect, .kbd .key path { fill: var(--key); stroke: var(--key-edge); stroke-width: 1; }
.kbd .key.ok rect, .kbd .key.ok path { fill: var(--key-ok); stroke: var(--good); }
.kbd .key.bad rect, .kbd .key.bad path { stroke: var(--critical); stroke-width: 2.5; }
.kbd text { fill: var(--ink-2); font-size: 11px; text-anchor: middle;
            font-family: system-ui, -apple-system, ""Segoe UI"", sans-serif; }
.kbd text.sm { font-size: 9px; }
.kbd .key.ok text { fill: var(--ink); }

.cfoot { margin: 10px 0 0; color: var(--ink-2); font-size: 12px; }
.cfoot .key { display: inline-block; width: 12px; height: 12px; border-radius: 3px;
       margin: 0 6px 0 16px; vertical-align: -2px; background: var(--key); border: 1px solid var(--key-edge); }
.cfoot .key:first-child { margin-left: 0; }
.cfoot .key.ok { background: var(--key-ok); border-color: var(--good); }
.cfoot .key.bad { border: 2px solid var(--critical); }
.list { margin: 0; color: var(--ink-2); font-size: 13px; }

table { border-collapse: collapse; width: 100%; font-size: 13px; }
.grid th, .grid td { text-align: left; padding: 6px 10px; border-bottom: 1px solid var(--grid); }
.grid thead th { color: var(--muted); font-weight: 600; font-size: 11px;
                 text-transform: uppercase; letter-spacing: 0.04em; }
.grid tbody tr:last-child td { border-bottom: none; }
.grid .num { text-align: right; font-variant-numeric: tabular-nums; }
.grid.mono td { font-family: Consolas, ui-monospace, monospace; font-size: 12px; padding: 2px 10px; }
.rbad td { color: var(--critical); }
details summary { cursor: pointer; color: var(--ink-2); font-weight: 600; }
details[open] summary { margin-bottom: 14px; }

.foot {
  display: flex; flex-wrap: wrap; gap: 6px 24px; justify-content: space-between;
  color: var(--muted); font-size: 12px; padding-top: 8px;
}
.foot a { color: var(--ink-2); text-decoration: none; border-bottom: 1px solid var(--border); }
.foot a:hover { color: var(--ink); border-bottom-color: currentColor; }
@media print {
  body { background: #fff; }
  .card, .tile, .verdict { break-inside: avoid; }
}";
    }
}
