using System;
using System.Collections.Generic;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;

namespace LanmeLio.Kit
{
    /// <summary>
    /// WMI queries as plain rows: each row maps a property name to its value. WMI that cannot
    /// answer gives no rows, and the readers give null for a missing row or value.
    /// </summary>
    internal static class Wmi
    {
        /// <summary>
        /// Every row the query returns. An error, a denied access or the timeout gives an empty
        /// list, never part of the rows.
        /// </summary>
        public static List<Dictionary<string, object>> Query(string scope, string wql, int timeoutMs)
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            EnumerationOptions options = new EnumerationOptions();
            // The timeout applies to walking through the results, which is where WMI can hang.
            options.Timeout = TimeSpan.FromMilliseconds(timeoutMs);
            try
            {
                using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(scope, wql, options))
                using (ManagementObjectCollection results = searcher.Get())
                {
                    foreach (ManagementBaseObject o in results)
                    {
                        using (o)
                        {
                            // Property names are matched without case, as WMI itself does.
                            Dictionary<string, object> row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                            foreach (PropertyData p in o.Properties) row[p.Name] = p.Value;
                            rows.Add(row);
                        }
                    }
                }
                return rows;
            }
            catch (ManagementException)
            {
                // Also the timeout and WMI's own access denied.
                return new List<Dictionary<string, object>>();
            }
            catch (COMException)
            {
                return new List<Dictionary<string, object>>();
            }
            catch (UnauthorizedAccessException)
            {
                return new List<Dictionary<string, object>>();
            }
        }

        /// <summary>The first row of a query in root\cimv2, or null when there is none.</summary>
        public static Dictionary<string, object> First(string wql)
        {
            List<Dictionary<string, object>> rows = Query("root\\cimv2", wql, 6000);
            return rows.Count > 0 ? rows[0] : null;
        }

        /// <summary>Text with the padding WMI often leaves trimmed off; blank text is null.</summary>
        public static string Str(Dictionary<string, object> row, string name)
        {
            object v = Value(row, name);
            string s = v == null ? null : Convert.ToString(v, CultureInfo.InvariantCulture).Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }

        /// <summary>A number of any CIM width (UInt16, UInt32, ...); text or a list is null.</summary>
        public static long? Long(Dictionary<string, object> row, string name)
        {
            object v = Value(row, name);
            if (v == null || v is string || !(v is IConvertible)) return null;
            return Convert.ToInt64(v, CultureInfo.InvariantCulture);
        }

        /// <summary>A list of numbers, such as ChassisTypes (UInt16[]).</summary>
        public static long[] Longs(Dictionary<string, object> row, string name)
        {
            Array a = Value(row, name) as Array;
            if (a == null) return null;
            long[] list = new long[a.Length];
            for (int i = 0; i < a.Length; i++) list[i] = Convert.ToInt64(a.GetValue(i), CultureInfo.InvariantCulture);
            return list;
        }

        public static bool? Bool(Dictionary<string, object> row, string name)
        {
            object v = Value(row, name);
            return v is bool ? (bool)v : (bool?)null;
        }

        private static object Value(Dictionary<string, object> row, string name)
        {
            object v;
            return row != null && row.TryGetValue(name, out v) ? v : null;
        }
    }
}
