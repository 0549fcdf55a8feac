using System;
using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Sizes and fonts for one screen. S and F turn design pixels (drawn for 96 DPI) into screen
    /// pixels; the fonts are set in points, so they follow the DPI on their own.
    /// </summary>
    internal sealed class Theme
    {
        /// <summary>
        /// Where Segoe UI is missing, GDI+ puts the default sans font in its place.
        /// </summary>
        private const string Family = "Segoe UI";
        private readonly float scale;

        public readonly Font Label, Small, Body, BodyBold, CardTitle, Big;

        /// <summary>
        /// The icon fonts for Glyphs, large for the chain circles and small for buttons. Both are
        /// null where neither Segoe icon font is installed, and the glyphs are then left out.
        /// </summary>
        public readonly Font IconsLarge, Icons;

        public Theme(float dpi)
        {
            scale = dpi / 96f;
            Label = new Font(Family, 8.25f, FontStyle.Bold);
            Small = new Font(Family, 8.25f);
            Body = new Font(Family, 9.75f);
            BodyBold = new Font(Family, 9.75f, FontStyle.Bold);
            CardTitle = new Font(Family, 11.25f, FontStyle.Bold);
            Big = new Font(Family, 15.75f, FontStyle.Bold);
            IconsLarge = IconFont(15f);
            Icons = IconsLarge == null ? null : new Font(IconsLarge.FontFamily, 10.5f);
        }

        public int S(int px) { return (int)Math.Round(px * scale); }

        public float F(double px) { return (float)(px * scale); }

        private static Font IconFont(float size)
        {
            foreach (string name in new[] { "Segoe Fluent Icons", "Segoe MDL2 Assets" })
            {
                // A missing family is quietly replaced by another, which shows in the name.
                Font f = new Font(name, size);
                if (f.Name == name) return f;
                f.Dispose();
            }
            return null;
        }
    }
}
