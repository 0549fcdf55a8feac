/*
 * Two cards for the battery-watch screen. WatchCard shows a spinner or status icon, a status and
 * detail text, a grid of reading tiles and the five newest log lines. StepsCard shows a numbered
 * list of fix steps, each with chips, a reason, optional how-to lines and a row of buttons. Each
 * card takes its data through Set, which stores it, updates or rebuilds child buttons, lays them
 * out and invalidates. MeasureHeight, LayoutChildren and PaintContent repeat the same spacing
 * arithmetic, so a gap changed in one must be changed in the others, or buttons and text drift
 * apart.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery
{
    // Shows the watch status, the latest readings and the last few log lines. The spinner runs while
    // watching and stops once the battery is found.
    internal sealed class WatchCard : CardBase
    {
        /// <summary>
        /// Set switches its text and glyph between Pause with Stop and Continue with Play.
        /// </summary>
        private readonly FlatButton pause;
        /// <summary>
        /// Ticks every 60 ms and adds 12 degrees per tick: about 16.7 ticks a second, or roughly
        /// 200 degrees a second and 1.8 s per turn.
        /// </summary>
        private readonly System.Windows.Forms.Timer spin;
        /// <summary>
        /// Kept in the range 0 to 359 by the modulo in the tick handler.
        /// </summary>
        private float angle;

        /// <summary>
        /// Starts true to match the initial "Pause" label, because Set only relabels the button
        /// when this value changes.
        /// </summary>
        private bool running = true;
        private bool found;
        private Tone tone = Tone.Info;
        private string status;
        private string detail;
        private readonly List<KeyValuePair<string, string>> readings = new List<KeyValuePair<string, string>>();
        /// <summary>
        /// Parallel to tones: entry i of each list describes the same log line, and Set fills both
        /// together.
        /// </summary>
        private readonly List<KeyValuePair<DateTime, string>> lines = new List<KeyValuePair<DateTime, string>>();
        private readonly List<Tone> tones = new List<Tone>();

        /// <summary>
        /// The invariant culture makes the ':' in "HH:mm:ss" a literal colon, whatever time
        /// separator the user's culture uses.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        public WatchCard(Theme t) : base(t)
        {
            Title = "Try a step, I'm watching";

            pause = new FlatButton(t, "Pause", ButtonKind.Secondary, Glyphs.Stop);
            pause.Compact = true;
            // Raised only if a handler is attached. The card does not pause anything itself.
            pause.Click += delegate { if (PauseToggled != null) PauseToggled(); };
            AddButton(pause);

            spin = new System.Windows.Forms.Timer();
            spin.Interval = 60;
            spin.Tick += delegate
            {
                // For example, 354 + 12 = 366, which wraps to 6.
                angle = (angle + 12) % 360;
                // Repaints only a 48-unit square that starts 2 px before the 40-unit icon box, not
                // the whole card.
                Invalidate(new Rectangle(Pad - 2, Pad + TitleHeight - 2, T.S(48), T.S(48)));
            };
        }

        public Action PauseToggled { get; set; }

        public void Set(bool isRunning, bool isFound, Tone newTone, string newStatus, string newDetail,
                        IEnumerable<KeyValuePair<string, string>> newReadings, WatchLog log)
        {
            // The label and glyph are touched only on a real change between running and paused.
            if (running != isRunning)
            {
                pause.SetText(isRunning ? "Pause" : "Continue");
                pause.Glyph = isRunning ? Glyphs.Stop : Glyphs.Play;
                pause.Compact = true;
            }
            running = isRunning;
            found = isFound;
            tone = newTone;
            status = newStatus;
            detail = newDetail;

            readings.Clear();
            // A null list leaves readings empty, which hides the whole tile block in both
            // measuring and painting.
            if (newReadings != null) readings.AddRange(newReadings);

            lines.Clear();
            tones.Clear();
            if (log != null)
            {
                // WatchLog inserts new lines at index 0, so Take(5) yields the five most recent,
                // newest first.
                lines.AddRange(log.Lines.Take(5));
                tones.AddRange(log.Tones.Take(5));
            }

            // The card gets a tone accent only once the battery is found. Otherwise Color.Empty.
            Accent = found ? Palette.Of(tone) : Color.Empty;
            // The spinner animates only while watching, before detection, and while visible.
            // OnVisibleChanged re-checks the same condition.
            spin.Enabled = running && !found && Visible;
            LayoutChildren();
            Invalidate();
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            spin.Enabled = running && !found && Visible;
        }

        /// <summary>
        /// The text column starts 56 units in, clear of the 40-unit icon box.
        /// </summary>
        private int TextLeft { get { return Pad + T.S(56); } }
        private int LineHeight { get { return Ui.Measure("A", T.Small).Height + T.S(5); } }
        /// <summary>
        /// 10 units of padding above and below, a label line, a 3-unit gap and a value line in the
        /// card-title font.
        /// </summary>
        private int TileHeight { get { return T.S(10) * 2 + Ui.Measure("A", T.Label).Height + T.S(3) + Ui.Measure("A", T.CardTitle).Height; } }

        private int TilesPerRow(int width)
        {
            // Each tile takes 130 units including its gap, and the extra 8 gives back the gap the
            // last tile doesn't need. With 400 units free, (400+8)/130 = 3, and 2 readings cap it
            // at 2. The Max keeps the result at least 1, so the divisions that use it never divide
            // by zero.
            return Math.Max(1, Math.Min(readings.Count, (width - TextLeft - Pad + T.S(8)) / T.S(130)));
        }

        public override int MeasureHeight(int width)
        {
            int innerW = width - TextLeft - Pad;
            int h = Pad + TitleHeight + Ui.WrappedHeight(status, T.CardTitle, innerW) + T.S(4)
                                       + Ui.WrappedHeight(detail, T.Body, innerW);
            if (readings.Count > 0)
            {
                int per = TilesPerRow(width);
                // Ceiling division: 5 readings at 3 per row gives (5+2)/3 = 2 rows.
                int rows = (readings.Count + per - 1) / per;
                h += T.S(12) + rows * TileHeight + (rows - 1) * T.S(8);
            }
            if (lines.Count > 0) h += T.S(12) + lines.Count * LineHeight;
            // The minimum keeps room for the icon box even when status and detail are short.
            return Math.Max(h, Pad + TitleHeight + T.S(46)) + Pad;
        }

        protected override void LayoutChildren()
        {
            pause.SetTheme(T);
            pause.Compact = true;
            pause.BackColor = Surface;
            // Pinned to the top-right corner, 8 units above the padding line.
            pause.Location = new Point(Width - Pad - pause.Width, Pad - T.S(8));
        }

        protected override void PaintContent(Graphics g)
        {
            int y = Pad + TitleHeight;
            int w = Width - TextLeft - Pad;

            // The spinner is drawn 3 units inside this box on every side, while the status icon
            // fills it.
            RectangleF on = new RectangleF(Pad, y, T.F(40), T.F(40));
            if (running && !found)
                Ui.Spinner(g, new RectangleF(on.X + T.F(3), on.Y + T.F(3), on.Width - T.F(6), on.Height - T.F(6)),
                           angle, Palette.Indigo, T.F(4));
            else
                Ui.StatusIcon(g, tone, on);

            int h = Ui.WrappedHeight(status, T.CardTitle, w);
            // The status text takes the tone's ink colour only after detection.
            Ui.Wrapped(g, status, T.CardTitle, found ? Palette.Ink(tone) : Palette.Text,
                       new Rectangle(TextLeft, y, w, h));
            y += h + T.S(4);

            h = Ui.WrappedHeight(detail, T.Body, w);
            Ui.Wrapped(g, detail, T.Body, Palette.Muted, new Rectangle(TextLeft, y, w, h));
            y += h;

            if (readings.Count > 0)
            {
                y += T.S(12);
                int per = TilesPerRow(Width);
                int gap = T.S(8);
                // For example, 400 units with 3 per row and gaps of 8 gives (400-16)/3 = 128 per
                // cell.
                int cellW = (w - gap * (per - 1)) / per;
                for (int i = 0; i < readings.Count; i++)
                {
                    // Tiles fill row by row: index 4 at 3 per row lands in column 1, row 1.
                    int col = i % per, row = i / per;
                    Rectangle cell = new Rectangle(TextLeft + col * (cellW + gap), y + row * (TileHeight + gap), cellW, TileHeight);
                    Ui.Fill(g, Palette.Soft(found ? tone : Tone.Neutral), cell, T.F(8));
                    Ui.TextFit(g, readings[i].Key.ToUpperInvariant(), T.Label, Palette.Muted,
                               cell.X + T.S(10), cell.Y + T.S(10), cell.Width - T.S(20));
                    // The value sits 3 units below the label line, matching the gap counted in
                    // TileHeight.
                    Ui.TextFit(g, readings[i].Value, T.CardTitle, Palette.Text,
                               cell.X + T.S(10), cell.Y + T.S(13) + Ui.Measure("A", T.Label).Height, cell.Width - T.S(20));
                }
                int rows = (readings.Count + per - 1) / per;
                // This advance must equal what MeasureHeight adds for the tiles.
                y += rows * TileHeight + (rows - 1) * gap;
            }

            if (lines.Count > 0)
            {
                y += T.S(12);
                for (int i = 0; i < lines.Count; i++)
                {
                    KeyValuePair<DateTime, string> line = lines[i];
                    string stamp = line.Key.ToString("HH:mm:ss", C);
                    Ui.Dot(g, Palette.Of(tones[i]), TextLeft + T.F(4), y + LineHeight / 2f - T.F(2), T.F(3.5));
                    Ui.TextAt(g, stamp, T.Small, Palette.Muted, TextLeft + T.S(14), y);
                    // Messages start after the width of a sample stamp, so they line up in one
                    // column.
                    int msgX = TextLeft + T.S(14) + Ui.Measure("00:00:00", T.Small).Width + T.S(12);
                    Ui.TextFit(g, line.Value, T.Small, Palette.Text, msgX, y, Width - Pad - msgX);
                    y += LineHeight;
                }
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The timer belongs to the card and is released with it.
            if (disposing) spin.Dispose();
            base.Dispose(disposing);
        }
    }

    // The fixes in the order to try, each shown with why it helps, how long it takes and the risk
    // it carries. The user marks what they have done and the app never marks a step for them.
    internal sealed class StepsCard : CardBase
    {
        /// <summary>
        /// One step with its recorded state, whether its how-to lines are expanded, and the buttons
        /// created for it.
        /// </summary>
        private sealed class Row
        {
            public FixStep Step;
            public StepState State;
            public bool Open;
            public readonly List<FlatButton> Buttons = new List<FlatButton>();
        }

        private readonly List<Row> rows = new List<Row>();
        /// <summary>
        /// Ids of steps whose default expansion the user has flipped.
        /// </summary>
        private readonly HashSet<string> toggled = new HashSet<string>();

        public StepsCard(Theme t) : base(t)
        {
            Title = "Fix plan";
            TitleNote = "in this order · you do the steps, the app changes nothing";
        }

        public Action<string, StepState> Marked { get; set; }
        public Action<FixStep> ActionClicked { get; set; }
        public Action LayoutChanged { get; set; }

        // The step being tried, or else the first open step, is shown expanded; `toggled` only
        // remembers an explicit toggle that reverses that.
        public void Set(IList<FixStep> steps, Notes notes)
        {
            // Every Set discards all old buttons, removing and disposing them, then builds fresh
            // ones.
            foreach (Row r in rows)
                foreach (FlatButton b in r.Buttons) { Controls.Remove(b); b.Dispose(); }
            rows.Clear();

            // Stays true until the first Open step is seen, even when that step is not made
            // current.
            bool firstCurrent = true;
            foreach (FixStep step in steps)
            {
                Row row = new Row();
                row.Step = step;
                row.State = notes.State(step.Id);

                // Example: states Tried, Open, Open with nothing being tried, so the second step
                // is current and the third is not.
                bool current = row.State == StepState.Trying ||
                               (row.State == StepState.Open && firstCurrent && notes.Trying == null);
                if (row.State == StepState.Open) firstCurrent = false;

                // A toggled id inverts the default, so a current step collapses and any other step
                // expands.
                row.Open = toggled.Contains(step.Id) ? !current : current;
                Build(row, current);
                rows.Add(row);
            }
            LayoutChildren();
            Invalidate();
        }

        private void Button(Row r, string text, ButtonKind kind, string glyph, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Compact = true;
            b.AccessibleName = text + ": " + r.Step.Title;
            b.Click += delegate { action(); };
            AddButton(b);
            r.Buttons.Add(b);
        }

        private void Build(Row r, bool current)
        {
            FixStep s = r.Step;

            // Report steps get no state buttons, only their action button and the show/hide link.
            if (s.Action != StepAction.Report) StateButtons(r, current);

            if (s.Action != StepAction.None)
            {
                // Any action not listed here, other than None, gets the globe glyph.
                string glyph = s.Action == StepAction.DeviceManager ? Glyphs.Settings
                             : s.Action == StepAction.Report        ? Glyphs.Copy
                             : s.Action == StepAction.WindowsUpdate  ? Glyphs.Refresh
                             : Glyphs.Globe;
                Button(r, s.ActionText, ButtonKind.Secondary, glyph, delegate { if (ActionClicked != null) ActionClicked(s); });
            }

            // The label is fixed at build time. It changes only when Set runs again and rebuilds
            // the buttons.
            Button(r, r.Open ? "Hide steps" : "Show how", ButtonKind.Link, null,
                delegate
                {
                    // Remove returns false when the id is absent, so this one line flips
                    // membership either way.
                    if (!toggled.Remove(s.Id)) toggled.Add(s.Id);
                    if (LayoutChanged != null) LayoutChanged();
                });
        }

        private void StateButtons(Row r, bool current)
        {
            FixStep s = r.Step;
            // Open offers starting or skipping the step. Trying offers finishing or backing out.
            // Tried, Worked and any other state offer only Undo back to Open.
            switch (r.State)
            {
                case StepState.Open:
                    // The current step's start button is drawn as the primary button.
                    Button(r, "I'm trying this now", current ? ButtonKind.Primary : ButtonKind.Secondary, Glyphs.Play,
                           delegate { Mark(s.Id, StepState.Trying); });
                    Button(r, "Already tried", ButtonKind.Secondary, null, delegate { Mark(s.Id, StepState.Tried); });
                    break;
                case StepState.Trying:
                    Button(r, "Done, no change", ButtonKind.Primary, null, delegate { Mark(s.Id, StepState.Tried); });
                    Button(r, "Not now", ButtonKind.Secondary, null, delegate { Mark(s.Id, StepState.Open); });
                    break;
                default:
                    Button(r, "Undo", ButtonKind.Secondary, null, delegate { Mark(s.Id, StepState.Open); });
                    break;
            }
        }

        // A choice clears the explicit toggles, so the next step to surface opens on its own.
        private void Mark(string id, StepState st)
        {
            // Clearing before raising Marked means the rebuild that follows uses default expansion
            // for every step.
            toggled.Clear();
            if (Marked != null) Marked(id, st);
        }

        private int Num { get { return T.S(30); } }
        private int TextLeft { get { return Pad + Num + T.S(14); } }

        /// <summary>
        /// Buttons run left to right from TextLeft and wrap down 36 units when one would pass the
        /// right padding, except the first on a line. With place false it only measures. It returns
        /// the bottom of the last line, 30 units below its top.
        /// </summary>
        private int FlowButtons(Row r, int width, int y, bool place)
        {
            int x = TextLeft;
            foreach (FlatButton b in r.Buttons)
            {
                if (x > TextLeft && x + b.Width > width - Pad) { x = TextLeft; y += T.S(36); }
                if (place) b.Location = new Point(x, y);
                x += b.Width + T.S(6);
            }
            return y + T.S(30);
        }

        private List<KeyValuePair<string, Tone>> Chips(Row r)
        {
            List<KeyValuePair<string, Tone>> list = new List<KeyValuePair<string, Tone>>();
            if (r.State == StepState.Trying) list.Add(new KeyValuePair<string, Tone>("Trying now", Tone.Info));
            if (r.State == StepState.Tried)  list.Add(new KeyValuePair<string, Tone>("Tried, no change", Tone.Neutral));
            if (r.State == StepState.Worked) list.Add(new KeyValuePair<string, Tone>("The battery came back", Tone.Good));
            if (r.Step.Time != null)         list.Add(new KeyValuePair<string, Tone>(r.Step.Time, Tone.Neutral));
            if (r.Step.Risk != null)         list.Add(new KeyValuePair<string, Tone>(r.Step.Risk, r.Step.RiskTone));
            return list;
        }

        private int ChipRows(Row r, int w)
        {
            // Starts at one row even with no chips, matching the chip line that PaintContent
            // always advances past.
            int rows = 1;
            int x = 0;
            foreach (KeyValuePair<string, Tone> c in Chips(r))
            {
                int cw = Ui.ChipWidth(T, c.Key);
                if (x > 0 && x + cw > w) { rows++; x = 0; }
                x += cw + T.S(6);
            }
            return rows;
        }

        private int TextHeight(Row r, int width)
        {
            int w = width - TextLeft - Pad;
            int chipRows = ChipRows(r, w);
            // Title line, a 6-unit gap, then chip rows with 5-unit gaps between them, mirroring
            // the painted chip wrap.
            int h = Ui.Measure("Ag", T.CardTitle).Height + T.S(6) + chipRows * Ui.ChipHeight(T) + (chipRows - 1) * T.S(5);
            h += T.S(7) + Ui.WrappedHeight(r.Step.Why, T.Body, w);
            if (r.Open)
            {
                h += T.S(6);
                int W = w - T.S(22);
                // Each how-to line takes a 5-unit gap and wraps 22 units narrower, leaving room
                // for its number.
                foreach (string line in r.Step.How) h += T.S(5) + Ui.WrappedHeight(line, T.Body, W);
            }
            return h + T.S(10);
        }

        /// <summary>
        /// The button block starts right below the row's text, and 26 units separate it from the
        /// next row.
        /// </summary>
        private int RowHeight(Row r, int width) { return FlowButtons(r, width, TextHeight(r, width), false) + T.S(26); }

        public override int MeasureHeight(int width)
        {
            // Trims 22 of the last row's trailing 26-unit gap, since no row follows it.
            return Pad + TitleHeight + T.S(4) + rows.Sum(r => RowHeight(r, width)) + Pad - T.S(22);
        }

        protected override void LayoutChildren()
        {
            int y = Pad + TitleHeight + T.S(4);
            foreach (Row r in rows)
            {
                foreach (FlatButton b in r.Buttons) { b.SetTheme(T); b.Compact = true; }
                // Places each row's buttons with the same y arithmetic that RowHeight measures.
                FlowButtons(r, Width, y + TextHeight(r, Width), true);
                y += RowHeight(r, Width);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int y = Pad + TitleHeight + T.S(4);
            int w = Width - TextLeft - Pad;
            int n = 0;

            foreach (Row r in rows)
            {
                n++;
                float cx = Pad + Num / 2f;
                float cy = y + Num / 2f - T.F(2);
                if (r.State == StepState.Worked)
                    Ui.StatusIcon(g, Tone.Good, new RectangleF(Pad, y - T.F(2), Num, Num));
                else
                {
                    // A step being tried, or an expanded Open step, gets the info tone. All others
                    // stay neutral.
                    Tone tn = r.State == StepState.Trying || (r.Open && r.State == StepState.Open) ? Tone.Info : Tone.Neutral;
                    Ui.Dot(g, Palette.Soft(tn), cx, cy, Num / 2f);
                    // Numbering counts every row, Worked rows included, so a number always matches
                    // the step's position.
                    string num = n.ToString(CultureInfo.InvariantCulture);
                    SizeF m = Ui.Measure(num, T.BodyBold);
                    Ui.TextAt(g, num, T.BodyBold, Palette.Ink(tn), (int)(cx - m.Width / 2), (int)(cy - m.Height / 2));
                }

                int yy = y;
                // Tried steps show a muted title.
                bool done = r.State == StepState.Tried;
                Ui.TextFit(g, r.Step.Title, T.CardTitle, done ? Palette.Muted : Palette.Text, TextLeft, yy, w);
                yy += Ui.Measure("Ag", T.CardTitle).Height + T.S(6);

                int cxx = TextLeft;
                foreach (KeyValuePair<string, Tone> c in Chips(r))
                {
                    int cw = Ui.ChipWidth(T, c.Key);
                    if (cxx > TextLeft && cxx + cw > TextLeft + w) { cxx = TextLeft; yy += Ui.ChipHeight(T) + T.S(5); }
                    cxx += Ui.Chip(g, T, c.Key, c.Value, cxx, yy) + T.S(6);
                }
                // Always advances one chip line, even when a step has no chips, to match ChipRows.
                yy += Ui.ChipHeight(T) + T.S(7);

                int h = Ui.WrappedHeight(r.Step.Why, T.Body, w);
                Ui.Wrapped(g, r.Step.Why, T.Body, Palette.Muted, new Rectangle(TextLeft, yy, w, h));
                yy += h;

                if (r.Open)
                {
                    yy += T.S(6);
                    int W = w - T.S(22);
                    int k = 0;
                    foreach (string line in r.Step.How)
                    {
                        k++;
                        yy += T.S(5);
                        h = Ui.WrappedHeight(line, T.Body, W);
                        Ui.TextAt(g, k.ToString(CultureInfo.InvariantCulture) + ".", T.BodyBold, Palette.Indigo, TextLeft, yy);
                        Ui.Wrapped(g, line, T.Body, Palette.Text, new Rectangle(TextLeft + T.S(22), yy, W, h));
                        yy += h;
                    }
                }

                // Advancing by RowHeight keeps painted text aligned with the buttons placed in
                // LayoutChildren.
                y += RowHeight(r, Width);

                // The divider sits 14 units above the next row, inside the 26-unit gap, and is
                // skipped after the last row.
                if (n < rows.Count)
                    using (Pen div = new Pen(Palette.Track, 1))
                        g.DrawLine(div, TextLeft, y - T.S(14), Width - Pad, y - T.S(14));
            }
        }
    }
}
