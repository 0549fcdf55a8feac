using System.Drawing;

namespace LanmeLio.Kit
{
    /// <summary>
    /// The colours of the light card theme. Each Tone has a strong colour (Of), a light fill
    /// (Soft) and a text colour that reads on both the fill and a white card (Ink).
    /// </summary>
    internal static class Palette
    {
        public static readonly Color Text = H(0x1F2328);
        public static readonly Color Muted = H(0x5F6B7A);
        public static readonly Color Faint = H(0xA3ABB7);
        public static readonly Color Border = H(0xD9DEE5);
        public static readonly Color Track = H(0xE9ECF0);
        public static readonly Color Red = H(0xD13438);
        public static readonly Color Green = H(0x1E8E3E);
        public static readonly Color Indigo = H(0x4F46E5);
        public static readonly Color IndigoSoft = H(0xEEF0FE);
        public static readonly Color IndigoLine = H(0xC7CBF7);

        // Indexed by Tone: Neutral, Good, Warn, Bad, Info, Missing. Missing is not known yet, so
        // it takes the border grey.
        private static readonly Color[] Strong = { H(0x6B7685), Green, H(0xD97706), Red, Indigo, Border };
        private static readonly Color[] Fill = { H(0xF0F2F5), H(0xE6F4EA), H(0xFFF4DB), H(0xFDE7E9), IndigoSoft, H(0xF6F7F9) };
        private static readonly Color[] Dark = { H(0x3D4651), H(0x0D652D), H(0x8A5300), H(0xA4262C), H(0x3730A3), Muted };

        public static Color Of(Tone t) { return Strong[(int)t]; }

        public static Color Soft(Tone t) { return Fill[(int)t]; }

        public static Color Ink(Tone t) { return Dark[(int)t]; }

        private static Color H(int rgb) { return Color.FromArgb(255, Color.FromArgb(rgb)); }
    }
}
