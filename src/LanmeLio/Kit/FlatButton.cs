using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A flat, self-painted button. It sizes itself from its text and glyph, so its Width is
    /// right as soon as it is made: 36 high, or 30 when Compact. The glyph is left out, room
    /// included, where no icon font is installed.
    /// </summary>
    internal sealed class FlatButton : Control
    {
        private Theme t;
        private readonly ButtonKind kind;
        private string glyph;
        private bool compact, hover;

        public FlatButton(Theme theme, string text, ButtonKind kind, string glyph)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            t = theme;
            this.kind = kind;
            this.glyph = glyph;
            Text = text;
            Cursor = Cursors.Hand;
            AccessibleRole = AccessibleRole.PushButton;
            Fit();
        }

        public bool Compact
        {
            get { return compact; }
            set { compact = value; Fit(); }
        }

        public string Glyph
        {
            get { return glyph; }
            set { glyph = value; Fit(); }
        }

        public void SetText(string text)
        {
            Text = text;
            Fit();
        }

        public void SetTheme(Theme theme)
        {
            t = theme;
            Fit();
        }

        private Font Icons { get { return glyph == null ? null : t.Icons; } }

        private int PadX { get { return kind == ButtonKind.Link ? t.S(6) : t.S(compact ? 12 : 16); } }

        private int GlyphWidth { get { return Icons == null ? 0 : Ui.Measure(glyph, Icons).Width + t.S(8); } }

        private void Fit()
        {
            Size = new Size(PadX * 2 + GlyphWidth + Ui.Measure(Text, t.Body).Width, t.S(compact ? 30 : 36));
            Invalidate();
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            hover = true;
            Invalidate();
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(EventArgs e)
        {
            hover = false;
            Invalidate();
            base.OnMouseLeave(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Space || e.KeyCode == Keys.Enter) OnClick(EventArgs.Empty);
            base.OnKeyUp(e);
        }

        protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }

        protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Primary is filled indigo, Secondary is white with a border, Subtle is a light wash
            // of the surface under it, and Link is indigo text alone.
            Color fill = Color.Empty, edge = Color.Empty, ink = Palette.Text;
            switch (kind)
            {
                case ButtonKind.Primary:
                    fill = hover ? Palette.Ink(Tone.Info) : Palette.Indigo;
                    ink = Color.White;
                    break;
                case ButtonKind.Secondary:
                    fill = hover ? Palette.Track : Color.White;
                    edge = Palette.Border;
                    break;
                case ButtonKind.Subtle:
                    fill = Color.FromArgb(hover ? 30 : 14, Palette.Text);
                    break;
                default:
                    ink = hover ? Palette.Ink(Tone.Info) : Palette.Indigo;
                    break;
            }
            using (GraphicsPath p = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), t.F(6)))
            {
                if (!fill.IsEmpty) using (SolidBrush b = new SolidBrush(fill)) g.FillPath(b, p);
                if (!edge.IsEmpty) using (Pen pen = new Pen(edge)) g.DrawPath(pen, p);
                if (Focused && ShowFocusCues)
                    using (Pen pen = new Pen(Palette.Text) { DashStyle = DashStyle.Dot }) g.DrawPath(pen, p);
            }
            int x = PadX;
            if (Icons != null)
            {
                Size s = Ui.Measure(glyph, Icons);
                Ui.TextAt(g, glyph, Icons, ink, x, (Height - s.Height) / 2);
                x += s.Width + t.S(8);
            }
            Size m = Ui.Measure(Text, t.Body);
            int y = (Height - m.Height) / 2;
            Ui.TextAt(g, Text, t.Body, ink, x, y);
            if (kind == ButtonKind.Link && hover)
                using (Pen pen = new Pen(ink)) g.DrawLine(pen, x, y + m.Height, x + m.Width, y + m.Height);
        }
    }
}
