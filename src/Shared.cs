/*
 * Owner-drawn cards that lay out and paint a diagnosis: a verdict with chips and action buttons, a
 * chain of status nodes with connectors, a row of demo scenario buttons, and yes/no questions.
 * Each card's MeasureHeight repeats the spacing that its LayoutChildren and PaintContent use.
 * Those methods must change together, or text and buttons will overlap or leave gaps. Set methods
 * replace the card's data, dispose any buttons they own and rebuild them, then invalidate.
 * VerdictCard.Set is the exception: it drops its buttons, and AddAction adds them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery
{
    /// <summary>
    /// The height is measured with Ui.WrappedHeight at the same width the text is later drawn in,
    /// so the measured box matches what word-wrapping produces.
    /// </summary>
    internal static class Txt
    {
        public static int CenteredHeight(string text, Font font, int width)
        {
            return Ui.WrappedHeight(text, font, width);
        }
        /// <summary>
        /// Callers pass a height from Ui.WrappedHeight at the same width, so the centered,
        /// word-wrapped text fills its box.
        /// </summary>
        public static void Centered(Graphics g, string text, Font font, Color color, int x, int y, int width, int height)
        {
            Ui.Text(g, text, font, color, new Rectangle(x, y, width, height),
                TextFormatFlags.HorizontalCenter | TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
        }
    }

    // The result: what Windows still sees, and what now looks wrong.
    internal sealed class VerdictCard : CardBase
    {
        private string label, heading, summary;
        private Tone tone;
        private readonly List<FlatButton> buttons = new List<FlatButton>();
        /// <summary>
        /// Label/tone pairs, drawn left to right after the label in the order they were given.
        /// </summary>
        private readonly List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();

        public VerdictCard(Theme t) : base(t) { }

        /// <summary>
        /// Set disposes every action button, so AddAction must be called again after each Set. A
        /// Missing tone borrows the Info accent colour. Set does not relayout; it only invalidates.
        /// </summary>
        public void Set(Tone newTone, string newLabel, string newHeading, string newSummary,
                        IEnumerable<KeyValuePair<string, Tone>> newChips)
        {
            tone = newTone;
            label = newLabel;
            heading = newHeading;
            summary = newSummary;
            Accent = Palette.Of(tone == Tone.Missing ? Tone.Info : tone);
            chips.Clear();
            if (newChips != null) chips.AddRange(newChips);
            foreach (FlatButton b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            Invalidate();
        }

        /// <summary>
        /// A null action gives a button that does nothing when clicked. Layout runs straight away
        /// so the new button is placed.
        /// </summary>
        public void AddAction(string text, ButtonKind kind, string glyph, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, glyph);
            b.Click += delegate { if (action != null) action(); };
            AddButton(b);
            buttons.Add(b);
            LayoutChildren();
        }

        private int IconSize { get { return T.S(46); } }
        /// <summary>
        /// Label, heading, summary and buttons all start at this column, to the right of the status
        /// icon.
        /// </summary>
        private int TextLeft { get { return Pad + T.S(6) + IconSize + T.S(18); } }
        /// <summary>
        /// Floored at T.S(120), so on a very narrow card the text column stays that wide whatever
        /// the card width.
        /// </summary>
        private int TextWidth(int width) { return Math.Max(T.S(120), width - TextLeft - Pad); }

        private int ChipsWidth
        {
            // Each chip counts with its trailing gap, matching how PaintContent advances x.
            get { return chips.Sum(c => Ui.ChipWidth(T, c.Key) + T.S(6)); }
        }

        /// <summary>
        /// Greedy wrap: a button starts a new row only when the row already has one and it would
        /// pass the space. Example with space 300, gap 8 and three 120-wide buttons: used goes 128,
        /// then 256; 256+120 &gt; 300 starts row 2. Zero buttons gives 0 rows.
        /// </summary>
        private int ButtonRows(int width)
        {
            int rows = buttons.Count > 0 ? 1 : 0, used = 0, space = TextWidth(width);
            foreach (FlatButton b in buttons)
            {
                if (used > 0 && used + b.Width > space) { rows++; used = 0; }
                used += b.Width + T.S(8);
            }
            return rows;
        }

        public override int MeasureHeight(int width)
        {
            int w = TextWidth(width);
            // The top strip is as tall as a label line, or a chip if any chips exist. PaintContent
            // computes the same strip.
            int h = Pad + Math.Max(Ui.Measure("A", T.Label).Height, chips.Count > 0 ? Ui.ChipHeight(T) : 0) + T.S(6);
            h += Ui.WrappedHeight(heading, T.Big, w) + T.S(6)
               + Ui.WrappedHeight(summary, T.Body, w);
            int rows = ButtonRows(width);
            // Each button row is T.S(36) tall with T.S(8) between rows, after a T.S(16) gap.
            // LayoutChildren's T.S(44) step is one row plus one gap.
            if (rows > 0) h += T.S(16) + rows * T.S(36) + (rows - 1) * T.S(8);
            return h + Pad;
        }

        protected override void LayoutChildren()
        {
            // The theme is applied before ButtonRows reads each button's Width.
            foreach (FlatButton b in buttons) b.SetTheme(T);
            int rows = ButtonRows(Width), space = TextWidth(Width);
            int used = 0;
            // Buttons are anchored to the bottom edge. They only clear the summary when Height
            // came from MeasureHeight.
            int y = Height - Pad - rows * T.S(36) - Math.Max(0, rows - 1) * T.S(8);
            foreach (FlatButton b in buttons)
            {
                // This uses the same wrap test as ButtonRows, so the rows counted and the rows
                // placed agree.
                if (used > 0 && used + b.Width > space) { used = 0; y += T.S(44); }
                b.Location = new Point(TextLeft + used, y);
                used += b.Width + T.S(8);
            }
        }

        protected override void PaintContent(Graphics g)
        {
            Ui.StatusIcon(g, tone, new RectangleF(Pad + T.S(6), Pad + T.F(4), IconSize, IconSize));
            int left = TextLeft, width = TextWidth(Width);
            int y = Pad, strip = Math.Max(Ui.Measure("A", T.Label).Height, chips.Count > 0 ? Ui.ChipHeight(T) : 0);
            Size lw = Ui.Measure(label, T.Label);
            // The label is centred vertically in the strip so it lines up with the taller chips.
            Ui.TextFit(g, label, T.Label, Palette.Muted, left, y + (strip - lw.Height) / 2, width);
            int x = left + lw.Width + T.S(12);
            foreach (KeyValuePair<string, Tone> chip in chips)
            {
                // The first chip that would cross the text column's right edge stops the loop, so
                // it and every chip after it are not drawn.
                if (x + Ui.ChipWidth(T, chip.Key) > left + width) break;
                x += Ui.Chip(g, T, chip.Key, chip.Value, x, y + (strip - Ui.ChipHeight(T)) / 2) + T.S(6);
            }
            y += strip + T.S(6);
            int h = Ui.WrappedHeight(heading, T.Big, width);
            Ui.Wrapped(g, heading, T.Big, Palette.Text, new Rectangle(left, y, width, h));
            y += h + T.S(6);
            Ui.Wrapped(g, summary, T.Body, Palette.Muted, new Rectangle(left, y, width, Ui.WrappedHeight(summary, T.Body, width)));
        }
    }

    // The value chain: where it breaks, or where it is weak.
    internal sealed class ChainCard : CardBase
    {
        private bool weak;
        private readonly List<ChainNode> nodes = new List<ChainNode>();
        /// <summary>
        /// -1 means no break. With weak set, the break is drawn as a weak link: no red cross, and
        /// connectors keep their normal colours.
        /// </summary>
        private int breakIndex = -1;

        public ChainCard(Theme t) : base(t) { Title = "Where the chain breaks"; }

        /// <summary>
        /// The title depends on the break and weak flags. The list must not be null, because
        /// AddRange throws on null.
        /// </summary>
        public void Set(IEnumerable<ChainNode> list, int breakAt, bool isWeak)
        {
            weak = isWeak;
            nodes.Clear();
            nodes.AddRange(list);
            breakIndex = breakAt;
            Title = breakAt < 0 ? "From the battery to Windows"
                  : weak ? "Where the problem is" : "Where the chain breaks";
            Invalidate();
        }

        /// <summary>
        /// Columns are used when the content width is at least T.S(760); otherwise nodes go in a
        /// vertical list. MeasureHeight and PaintContent both decide with this test.
        /// </summary>
        private bool Wide(int width) { return width - Pad * 2 >= T.S(760); }
        private int Circle { get { return T.S(52); } }

        /// <summary>
        /// Space above the circles for the break chip, reserved only when a break exists. The
        /// narrow layout puts the chip beside the title and never uses this.
        /// </summary>
        private int MarkRow { get { return breakIndex >= 0 ? Ui.ChipHeight(T) + T.S(8) : 0; } }

        /// <summary>
        /// Equal columns, with Max(1, …) so an empty list cannot divide by zero. Example: width
        /// 1000, Pad 20, four nodes gives 960/4 = 240.
        /// </summary>
        private int ColumnWidth(int width) { return (width - Pad * 2) / Math.Max(1, nodes.Count); }

        private int ColumnText(ChainNode n, int w)
        {
            // This follows the wide paint order: title, T.S(4), status, then each evidence line
            // preceded by T.S(4).
            int h = Ui.WrappedHeight(n.Title, T.BodyBold, w) + T.S(4)
                  + Ui.WrappedHeight(n.Status, T.BodyBold, w);
            foreach (string e in n.Evidence) h += T.S(4) + Ui.WrappedHeight(e, T.Small, w);
            return h;
        }

        private int RowText(ChainNode n, int w)
        {
            // Title and status are drawn single-line with TextFit, so two line heights are
            // counted. Only the joined evidence wraps. The row is at least one circle tall, plus
            // T.S(20) spacing.
            int h = Ui.Measure("A", T.BodyBold).Height * 2;
            string meta = string.Join(" · ", n.Evidence.ToArray());
            if (meta.Length > 0) h += T.S(3) + Ui.WrappedHeight(meta, T.Small, w);
            return Math.Max(h, Circle) + T.S(20);
        }

        public override int MeasureHeight(int width)
        {
            if (nodes.Count == 0) return Pad * 2 + TitleHeight;
            if (Wide(width))
            {
                int w = ColumnWidth(width) - T.S(16);
                return Pad + TitleHeight + MarkRow + Circle + T.S(12)
                     + nodes.Max(n => ColumnText(n, w)) + Pad;
            }
            int tw = width - Pad * 2 - Circle - T.S(16);
            // The total is the sum of rows, minus T.S(12) of the last row's trailing spacing.
            return Pad + TitleHeight + nodes.Sum(n => RowText(n, tw)) + Pad - T.S(12);
        }

        private void Node(Graphics g, ChainNode n, float cx, float cy, bool broken)
        {
            float r = Circle / 2f;
            Tone t = n.Tone;
            Ui.Dot(g, Palette.Soft(t), cx, cy, r);
            // The break node gets a thicker outline. Missing nodes use the border colour instead
            // of a tone colour.
            using (Pen p = new Pen(t == Tone.Missing ? Palette.Border : Palette.Of(t), T.F(broken ? 2.6 : 1.8)))
                g.DrawEllipse(p, cx - r, cy - r, r * 2, r * 2);
            // The glyph is drawn only when an IconsLarge font exists; the small status badge at
            // the lower right is skipped for Missing.
            if (T.IconsLarge != null)
            {
                Size s = Ui.Measure(n.Glyph, T.IconsLarge);
                Ui.TextAt(g, n.Glyph, T.IconsLarge, Palette.Ink(t),
                    (int)(cx - s.Width / 2f), (int)(cy - s.Height / 2f + T.F(1)));
            }
            if (t != Tone.Missing) Ui.StatusIcon(g, t, new RectangleF(cx + r * 0.42f, cy + r * 0.36f, T.F(19), T.F(19)));
        }

        private void Connector(Graphics g, int i, float x1, float y1, float x2, float y2)
        {
            // A connector is solid green only when both ends are Good and there is no break, or
            // the chain is weak, or the segment ends before the break node.
            bool ok = (breakIndex < 0 || weak || i + 1 < breakIndex)
                   && nodes[i].Tone == Tone.Good && nodes[i + 1].Tone == Tone.Good;
            // A hard break reds the segment leaving the break node. If the break is the last node,
            // no segment leaves it, so the one entering it is used. Example: 4 nodes, break at 3,
            // segment 2 (node 2 to 3) is red. Anything neither ok nor broken is faint and dashed.
            bool broken = breakIndex >= 0 && !weak && (i == breakIndex || (i == breakIndex - 1 && breakIndex == nodes.Count - 1));
            Color c = broken ? Palette.Red : ok ? Palette.Green : Palette.Faint;
            using (Pen pen = new Pen(c, T.F(2.4)))
            {
                if (!ok) pen.DashStyle = DashStyle.Dash;
                g.DrawLine(pen, x1, y1, x2, y2);
            }
            if (!broken) return;
            float cx = (x1 + x2) / 2, cy = (y1 + y2) / 2, s = T.F(6);
            // A disc in the card's surface colour hides the line under the cross.
            Ui.Dot(g, Surface, cx, cy, T.F(13));
            using (Pen pen = new Pen(Palette.Red, T.F(2.8)) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            { g.DrawLine(pen, cx - s, cy - s, cx + s, cy + s); g.DrawLine(pen, cx + s, cy - s, cx - s, cy + s); }
        }

        protected override void PaintContent(Graphics g)
        {
            if (nodes.Count == 0) return;
            int y0 = Pad + TitleHeight;
            if (Wide(Width))
            {
                int col = ColumnWidth(Width), textW = col - T.S(16);
                float cy = y0 + MarkRow + Circle / 2f;
                // Connectors run between circle edges with T.F(8) clearance and are drawn before
                // the nodes.
                for (int i = 0; i < nodes.Count - 1; i++)
                    Connector(g, i, Pad + col * i + col / 2f + Circle / 2f + T.F(8),
                                    cy, Pad + col * (i + 1) + col / 2f - Circle / 2f - T.F(8), cy);
                for (int i = 0; i < nodes.Count; i++)
                {
                    ChainNode n = nodes[i];
                    int left = Pad + col * i + T.S(8);
                    float cx = Pad + col * i + col / 2f;
                    if (i == breakIndex)
                    {
                        string label = weak ? "Weak link" : "Breaks here";
                        // The chip is centred over the break node's column, inside the MarkRow
                        // band at y0.
                        Ui.Chip(g, T, label, Tone.Bad, (int)(cx - Ui.ChipWidth(T, label) / 2f), y0);
                    }
                    Node(g, n, cx, cy, i == breakIndex);
                    int y = y0 + MarkRow + Circle + T.S(12);
                    int h = Ui.WrappedHeight(n.Title, T.BodyBold, textW);
                    Txt.Centered(g, n.Title, T.BodyBold, Palette.Text, left, y, textW, h); y += h + T.S(4);
                    h = Ui.WrappedHeight(n.Status, T.BodyBold, textW);
                    Txt.Centered(g, n.Status, T.BodyBold, Palette.Ink(n.Tone), left, y, textW, h); y += h;
                    foreach (string e in n.Evidence)
                    {
                        y += T.S(4);
                        h = Ui.WrappedHeight(e, T.Small, textW);
                        Txt.Centered(g, e, T.Small, Palette.Muted, left, y, textW, h);
                        y += h;
                    }
                }
                return;
            }

            // Narrow window: a vertical list, still joined.
            int yy = y0;
            int tw = Width - Pad * 2 - Circle - T.S(16);
            // In the narrow layout, circles sit in a left column centred at Pad plus the radius.
            float r = Pad + Circle / 2f;
            List<float> centers = new List<float>();
            // A first pass computes every circle centre from RowText, so all connectors can be
            // drawn before any node.
            foreach (ChainNode n in nodes) { centers.Add(yy + Circle / 2f); yy += RowText(n, tw); }
            for (int i = 0; i < nodes.Count - 1; i++)
                Connector(g, i, r, centers[i] + Circle / 2f + T.F(3), r, centers[i + 1] - Circle / 2f - T.F(3));
            yy = y0;
            for (int i = 0; i < nodes.Count; i++)
            {
                ChainNode n = nodes[i];
                Node(g, n, r, centers[i], i == breakIndex);
                int left = Pad + Circle + T.S(16);
                int y = yy;
                Ui.TextFit(g, n.Title, T.BodyBold, Palette.Text, left, y, tw);
                if (i == breakIndex) Ui.Chip(g, T, weak ? "Weak link" : "Breaks here", Tone.Bad,
                                             left + Ui.Measure(n.Title, T.BodyBold).Width + T.S(10), y - T.S(2));
                y += Ui.Measure("A", T.BodyBold).Height;
                Ui.TextFit(g, n.Status, T.BodyBold, Palette.Ink(n.Tone), left, y, tw);
                y += Ui.Measure("A", T.BodyBold).Height + T.S(3);
                string meta = string.Join(" · ", n.Evidence.ToArray());
                if (meta.Length > 0)
                    Ui.Wrapped(g, meta, T.Small, Palette.Muted, new Rectangle(left, y, tw, Ui.WrappedHeight(meta, T.Small, tw)));
                // The row advances by RowText, the same value MeasureHeight sums.
                yy += RowText(n, tw);
            }
        }
    }

    // Try an example: pre-baked laptops, plus a button back to this PC.
    internal sealed class ScenarioCard : CardBase
    {
        private const string Intro = "Demo data: these are sample laptops, not this PC. Pick a problem:";

        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public ScenarioCard(Theme t) : base(t)
        {
            // This card uses indigo surface and edge colours in place of the base card's.
            Surface = Palette.IndigoSoft;
            Edge = Palette.IndigoLine;
        }

        public void Set(DemoScenario active, Action<DemoScenario> pick, Action exit)
        {
            foreach (FlatButton b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            // There is one button per Demo.All entry, and only the active one is Primary. Each
            // lambda captures its own foreach variable, so each button passes its own scenario.
            foreach (DemoScenario s in Demo.All)
            {
                Add(Demo.Title(s), s == active ? ButtonKind.Primary : ButtonKind.Subtle, () => pick(s));
            }
            // The final link button calls exit.
            Add("Check this PC", ButtonKind.Link, exit);
            LayoutChildren();
            Invalidate();
        }

        private void Add(string text, ButtonKind kind, Action action)
        {
            FlatButton b = new FlatButton(T, text, kind, null) { Compact = true };
            b.Click += delegate { action(); };
            AddButton(b);
            buttons.Add(b);
        }

        /// <summary>
        /// Measuring (place false) and placing share this code, so height and positions cannot
        /// drift. Rows start below the intro text, are a fixed T.S(30) tall, and wrap like
        /// VerdictCard. The first button on a row is always placed.
        /// </summary>
        private int Flow(int width, bool place)
        {
            int x = Pad, y = T.S(14) + Ui.WrappedHeight(Intro, T.Body, width - Pad * 2) + T.S(10);
            int h = T.S(30);
            foreach (FlatButton b in buttons)
            {
                if (x > Pad && x + b.Width > width - Pad) { x = Pad; y += h + T.S(6); }
                if (place) b.Location = new Point(x, y);
                x += b.Width + T.S(6);
            }
            return y + h + T.S(14);
        }

        public override int MeasureHeight(int width) { return Flow(width, false); }

        protected override void LayoutChildren()
        {
            // SetTheme and Compact are applied before Flow reads each button's Width.
            foreach (FlatButton b in buttons) { b.SetTheme(T); b.Compact = true; }
            Flow(Width, true);
        }

        protected override void PaintContent(Graphics g)
        {
            Ui.Wrapped(g, Intro, T.Body, Palette.Ink(Tone.Info),
                new Rectangle(Pad, T.S(14), Width - Pad * 2, Ui.WrappedHeight(Intro, T.Body, Width - Pad * 2)));
        }
    }

    // The three questions Windows cannot answer.
    internal sealed class Question
    {
        /// <summary>
        /// Value is the current answer, and Changed receives the answer a click asks for.
        /// </summary>
        public string Text, Hint;
        public Answer Value;
        public Action<Answer> Changed;
        public string YesText = "Yes", NoText = "No";
    }

    internal sealed class QuestionsCard : CardBase
    {
        private readonly List<Question> questions = new List<Question>();
        private readonly List<FlatButton> buttons = new List<FlatButton>();

        public QuestionsCard(Theme t) : base(t)
        {
            Title = "Three answers Windows can't give";
            TitleNote = "they sharpen the verdict";
        }

        /// <summary>
        /// Each question gets two buttons, Yes then No, so question i owns buttons 2i and 2i+1.
        /// ButtonsWidth and LayoutChildren rely on this pairing.
        /// </summary>
        public void Set(IEnumerable<Question> list)
        {
            questions.Clear();
            questions.AddRange(list);
            foreach (FlatButton b in buttons) { Controls.Remove(b); b.Dispose(); }
            buttons.Clear();
            foreach (Question q in questions)
            {
                Add(q, Answer.Yes, q.YesText);
                Add(q, Answer.No, q.NoText);
            }
            LayoutChildren();
            Invalidate();
        }

        private void Add(Question q, Answer value, string text)
        {
            bool on = q.Value == value;
            FlatButton b = new FlatButton(T, text, on ? ButtonKind.Primary : ButtonKind.Subtle,
                                          on ? Glyphs.CheckMark : null) { Compact = true };
            b.AccessibleName = q.Text + " " + text;
            // Clicking the answer already chosen sends Unknown, which clears it. The button's look
            // is fixed when it is created and changes only when Set runs again.
            b.Click += delegate { if (q.Changed != null) q.Changed(q.Value == value ? Answer.Unknown : value); };
            AddButton(b);
            buttons.Add(b);
        }

        private int ButtonsWidth(int i) { return buttons[i * 2].Width + T.S(6) + buttons[i * 2 + 1].Width; }

        // Answers under the text on a narrow window.
        private bool Stacked(int width) { return width - Pad * 2 < T.S(560); }

        private int TextWidth(int i, int width)
        {
            return Stacked(width)
                 ? width - Pad * 2
                 : Math.Max(T.S(160), width - Pad * 2 - Enumerable.Range(0, questions.Count).Max(k => ButtonsWidth(k)) - T.S(20));
        }

        private int RowHeight(int i, int width)
        {
            int w = TextWidth(i, width);
            int h = Ui.WrappedHeight(questions[i].Text, T.BodyBold, w)
                  + T.S(3) + Ui.WrappedHeight(questions[i].Hint, T.Small, w);
            // When stacked, a T.S(30) button row is added under the text after a T.S(8) gap.
            if (Stacked(width)) h += T.S(8) + T.S(30);
            // At least T.S(30) so side-placed buttons fit. The added T.S(20) holds the separator
            // line.
            return Math.Max(h, T.S(30)) + T.S(20);
        }

        public override int MeasureHeight(int width)
        {
            // Until buttons exist for every question, only the title height is reported and layout
            // is skipped. This keeps ButtonsWidth from indexing missing buttons.
            if (buttons.Count < questions.Count * 2) return Pad * 2 + TitleHeight;
            return Pad + TitleHeight
                 + Enumerable.Range(0, questions.Count).Sum(i => RowHeight(i, width)) + Pad - T.S(18);
        }

        protected override void LayoutChildren()
        {
            if (buttons.Count < questions.Count * 2) return;
            foreach (FlatButton b in buttons) { b.SetTheme(T); b.Compact = true; }
            int y = Pad + TitleHeight;
            for (int i = 0; i < questions.Count; i++)
            {
                int h = RowHeight(i, Width);
                FlatButton yes = buttons[i * 2], no = buttons[i * 2 + 1];
                int x = Stacked(Width) ? Pad : Width - Pad - ButtonsWidth(i);
                // Stacked buttons sit at the bottom of the row, just above the T.S(20) spacing.
                // Otherwise they align with the question text's top.
                int by = Stacked(Width) ? y + h - T.S(20) - T.S(30) : y + T.S(2);
                yes.Location = new Point(x, by);
                no.Location = new Point(x + yes.Width + T.S(6), by);
                y += h;
            }
        }

        protected override void PaintContent(Graphics g)
        {
            int y = Pad + TitleHeight;
            for (int i = 0; i < questions.Count; i++)
            {
                int w = TextWidth(i, Width), h = Ui.WrappedHeight(questions[i].Text, T.BodyBold, w);
                Ui.Wrapped(g, questions[i].Text, T.BodyBold, Palette.Text, new Rectangle(Pad, y, w, h));
                Ui.Wrapped(g, questions[i].Hint, T.Small, Palette.Muted,
                           new Rectangle(Pad, y + h + T.S(3), w, Ui.WrappedHeight(questions[i].Hint, T.Small, w)));
                y += RowHeight(i, Width);
                // The separator sits T.S(10) above the next row, midway through the spacing, and
                // is left out after the last question.
                if (i < questions.Count - 1)
                    using (Pen p = new Pen(Palette.Track))
                        g.DrawLine(p, Pad, y - T.S(10), Width - Pad, y - T.S(10));
            }
        }
    }
}
