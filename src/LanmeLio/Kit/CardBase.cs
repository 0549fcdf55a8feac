using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace LanmeLio.Kit
{
    /// <summary>
    /// A rounded, self-painted card. It paints its surface, edge, accent strip and title, then
    /// calls PaintContent. A card reports the height it needs for a width through MeasureHeight,
    /// and places its buttons in LayoutChildren, which runs on every resize.
    /// </summary>
    internal class CardBase : Control
    {
        protected CardBase(Theme t)
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            T = t;
            BackColor = Color.White;
            Edge = Palette.Border;
        }

        public Theme T { get; private set; }
        public string Title { get; set; }
        /// <summary>
        /// A short muted note on the title line, after the title.
        /// </summary>
        public string TitleNote { get; set; }
        /// <summary>
        /// The colour of the strip along the left edge; Color.Empty draws none.
        /// </summary>
        public Color Accent { get; set; }
        public Color Edge { get; set; }

        /// <summary>
        /// The card's fill. It is the BackColor, so the buttons on the card take it too.
        /// </summary>
        public Color Surface
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public int Pad { get { return T.S(20); } }

        /// <summary>
        /// The title line and the gap under it, or 0 for a card without a title.
        /// </summary>
        public int TitleHeight
        {
            get { return string.IsNullOrEmpty(Title) ? 0 : Ui.Measure("Ag", T.CardTitle).Height + T.S(12); }
        }

        protected void AddButton(FlatButton b)
        {
            Controls.Add(b);
        }

        public virtual int MeasureHeight(int width)
        {
            return Pad * 2 + TitleHeight;
        }

        protected virtual void LayoutChildren() { }

        protected virtual void PaintContent(Graphics g) { }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutChildren();
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The parent shows through beyond the rounded corners.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : SystemColors.Control);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (GraphicsPath path = Ui.Round(new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), T.F(10)))
            {
                using (SolidBrush b = new SolidBrush(Surface)) g.FillPath(b, path);
                if (!Accent.IsEmpty)
                {
                    GraphicsState s = g.Save();
                    g.SetClip(path, CombineMode.Intersect);
                    using (SolidBrush b = new SolidBrush(Accent)) g.FillRectangle(b, 0, 0, T.S(4), Height);
                    g.Restore(s);
                }
                using (Pen p = new Pen(Edge)) g.DrawPath(p, path);
            }
            if (TitleHeight > 0)
            {
                Size ts = Ui.Measure(Title, T.CardTitle);
                Ui.TextFit(g, Title, T.CardTitle, Palette.Text, Pad, Pad, Width - Pad * 2);
                if (!string.IsNullOrEmpty(TitleNote))
                {
                    // The note sits on the title's baseline, more or less: bottoms aligned, one
                    // pixel up for the smaller descent.
                    int x = Pad + ts.Width + T.S(10);
                    int y = Pad + ts.Height - Ui.Measure("A", T.Small).Height - T.S(1);
                    Ui.TextFit(g, TitleNote, T.Small, Palette.Muted, x, y, Width - Pad - x);
                }
            }
            PaintContent(g);
            base.OnPaint(e);
        }
    }
}
