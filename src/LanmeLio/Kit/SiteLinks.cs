using System;
using System.Collections.Generic;
using System.Text;

namespace LanmeLio.Kit
{
    /// <summary>
    /// Links to the pages on the vendor's site that the fix steps open.
    /// </summary>
    internal static class SiteLinks
    {
        private const string Site = "https://vendor.example/";

        /// <summary>
        /// Pairs of key and value, in that order: P("model", "X1", "part", "AB12"). A value may be
        /// null; a key without a value is ignored.
        /// </summary>
        public static Dictionary<string, string> P(params string[] keyValues)
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            for (int i = 0; i + 1 < keyValues.Length; i += 2) d[keyValues[i]] = keyValues[i + 1];
            return d;
        }

        /// <summary>
        /// The page that finds a battery that fits.
        /// </summary>
        public static string Battery(Dictionary<string, string> query)
        {
            return Page("batteries", query);
        }

        /// <summary>
        /// The page that finds a charger that fits.
        /// </summary>
        public static string Charger(Dictionary<string, string> query)
        {
            return Page("chargers", query);
        }

        /// <summary>
        /// Pairs with a null or empty value are left out, so the query only holds what is known.
        /// </summary>
        private static string Page(string path, Dictionary<string, string> query)
        {
            StringBuilder b = new StringBuilder(Site + path);
            char sep = '?';
            foreach (KeyValuePair<string, string> kv in query)
            {
                if (string.IsNullOrEmpty(kv.Value)) continue;
                b.Append(sep).Append(Uri.EscapeDataString(kv.Key)).Append('=').Append(Uri.EscapeDataString(kv.Value));
                sep = '&';
            }
            return b.ToString();
        }
    }
}
