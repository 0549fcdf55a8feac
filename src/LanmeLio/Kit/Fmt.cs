using System.Globalization;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Numbers for people to read, always in the invariant culture.
    /// </summary>
    internal static class Fmt
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// One decimal at most, and none when it is zero: 41.66 gives "41.7 Wh", 25 gives "25 Wh".
        /// </summary>
        public static string WattHours(double wh)
        {
            return wh.ToString("0.#", C) + " Wh";
        }

        public static string Watts(double w)
        {
            return w.ToString("0.#", C) + " W";
        }

        /// <summary>
        /// A longer text is cut so that it is max characters long with the ellipsis.
        /// </summary>
        public static string Short(string text, int max)
        {
            if (text.Length <= max) return text;
            return text.Substring(0, max - 1).TrimEnd() + "\u2026";
        }

        /// <summary>
        /// Plural(1, "battery", "batteries") gives "1 battery"; any other count takes the plural.
        /// </summary>
        public static string Plural(int n, string one, string many)
        {
            return n.ToString(C) + " " + (n == 1 ? one : many);
        }
    }
}
