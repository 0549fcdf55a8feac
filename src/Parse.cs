using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace LanmeLio.NoBattery
{
    /// <summary>
    /// The pure decoding behind Probe: device IDs, the battery class structures, firmware tables,
    /// the battery report and the event logs. Nothing here touches the PC.
    /// </summary>
    internal static class Parse
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;
        private const string BatteryClass = "{72631e54-78a4-11d0-bcf7-00aa00b7b32a}";
        private const uint Unknown = 0xFFFFFFFF;

        // --- devices -------------------------------------------------------------------------------

        /// <summary>
        /// What a device is, from its instance ID, its driver service and its class. Null for
        /// anything that is not a battery, an AC adapter or a lid.
        /// </summary>
        public static DeviceKind? KindOf(string instance, string service, string classGuid)
        {
            string id = (instance ?? "").ToUpperInvariant();
            bool batteryClass = string.Equals(classGuid, BatteryClass, StringComparison.OrdinalIgnoreCase);
            if (id.Contains("PNP0C0A")) return DeviceKind.LaptopBattery;
            if (id.Contains("ACPI0003")) return DeviceKind.AcAdapter;
            if (id.Contains("PNP0C0D")) return DeviceKind.Lid;
            if (id.Contains("COMPOSITE_BATTERY") || string.Equals(service, "Compbatt", StringComparison.OrdinalIgnoreCase)) return DeviceKind.Composite;
            if (string.Equals(service, "HidBatt", StringComparison.OrdinalIgnoreCase) || (batteryClass && id.StartsWith("HID\\"))) return DeviceKind.UpsBattery;
            if (batteryClass) return DeviceKind.OtherBattery;
            return null;
        }

        /// <summary>The UPS maker from the USB vendor ID in the instance ID, null when unknown.</summary>
        public static string UpsMaker(string instance)
        {
            var m = Regex.Match(instance ?? "", "VID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            if (!m.Success) return null;
            switch (m.Groups[1].Value.ToUpperInvariant())
            {
                case "051D": return "APC";
                case "0764": return "CyberPower";
                case "0463": return "Eaton";
                case "09AE": return "Tripp Lite";
                default: return null;
            }
        }

        /// <summary>A battery interface path that belongs to a HID device, that is a UPS.</summary>
        public static bool IsHidPath(string path)
        {
            return path != null && path.IndexOf("\\hid#", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The part number in a pack name: its last word, when that is 5 to 12 capitals, digits
        /// or dashes ("DELL GJKNX" gives "GJKNX"). Names like "Primary" or "ASUS Battery" give null.
        /// </summary>
        public static string PartNumber(string name)
        {
            if (name == null) return null;
            string[] words = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return null;
            string last = words[words.Length - 1];
            return Regex.IsMatch(last, "^[A-Z0-9-]{5,12}$") ? last : null;
        }

        /// <summary>Text from a driver or a table: control characters dropped, trimmed, null when empty.</summary>
        public static string Clean(string s)
        {
            if (s == null) return null;
            s = new string(s.Where(ch => !char.IsControl(ch)).ToArray()).Trim();
            return s.Length == 0 ? null : s;
        }

        /// <summary>The chemistry codes batteries, SMBIOS and the report use, in words.</summary>
        private static string Chemistry(string code)
        {
            code = Clean(code);
            if (code == null) return null;
            switch (code.ToUpperInvariant())
            {
                case "LION": case "LI-I": case "LI": return "Lithium-ion";
                case "LIP": case "LIPO": return "Lithium polymer";
                case "PBAC": return "Lead acid";
                case "NICD": return "Nickel-cadmium";
                case "NIMH": return "Nickel metal hydride";
                case "NIZN": return "Nickel-zinc";
                default: return code;
            }
        }

        // --- battery class structures ----------------------------------------------------------------

        /// <summary>mWh to Wh; 0 and the unknown value give null.</summary>
        private static double? Wh(uint mwh)
        {
            return mwh == 0 || mwh == Unknown ? (double?)null : mwh / 1000.0;
        }

        /// <summary>A cycle count; 0 means the battery doesn't count them.</summary>
        private static int? Cycles(uint n)
        {
            return n == 0 || n == Unknown ? (int?)null : (int)n;
        }

        /// <summary>
        /// BATTERY_INFORMATION (36 bytes) into the slot. A short-term battery is a UPS, and a bay
        /// with relative capacity gives no Wh figures. False for a short buffer.
        /// </summary>
        public static bool BatteryInformation(byte[] b, SlotReading slot)
        {
            if (b == null || b.Length < 36) return false;
            uint caps = BitConverter.ToUInt32(b, 0);
            slot.Relative = (caps & 0x40000000) != 0;
            if ((caps & 0x20000000) != 0) slot.Ups = true;
            slot.Chemistry = Chemistry(Encoding.ASCII.GetString(b, 8, 4));
            if (!slot.Relative)
            {
                slot.DesignWh = Wh(BitConverter.ToUInt32(b, 12));
                slot.FullWh = Wh(BitConverter.ToUInt32(b, 16));
            }
            slot.Cycles = Cycles(BitConverter.ToUInt32(b, 32));
            return true;
        }

        /// <summary>The raw full-charge capacity of BATTERY_INFORMATION, which a relative bay needs for its percentage.</summary>
        public static uint FullChargedRaw(byte[] info)
        {
            return info == null || info.Length < 36 ? 0 : BitConverter.ToUInt32(info, 16);
        }

        /// <summary>
        /// BATTERY_STATUS (16 bytes) into the slot: state flags, remaining capacity, voltage and
        /// rate. fullRaw is the raw full capacity, used only by a relative bay. False for a short
        /// buffer.
        /// </summary>
        public static bool BatteryStatus(byte[] b, SlotReading slot, uint fullRaw)
        {
            if (b == null || b.Length < 16) return false;
            uint state = BitConverter.ToUInt32(b, 0);
            slot.OnLine = (state & 1) != 0;
            slot.Discharging = (state & 2) != 0;
            slot.Charging = (state & 4) != 0;
            slot.Critical = (state & 8) != 0;
            uint cap = BitConverter.ToUInt32(b, 4);
            uint mv = BitConverter.ToUInt32(b, 8);
            uint rate = BitConverter.ToUInt32(b, 12);
            slot.Volts = mv == Unknown ? (double?)null : mv / 1000.0;
            if (slot.Relative)
            {
                slot.RelativePercent = cap != Unknown && fullRaw != 0 && fullRaw != Unknown
                    ? (int?)Math.Round(Math.Min(100, cap * 100.0 / fullRaw)) : null;
                return true;
            }
            slot.RemainingWh = cap == Unknown ? (double?)null : cap / 1000.0;
            // 0x80000000 is the documented unknown rate; -1 (0xFFFFFFFF) is unknown too.
            slot.RateW = rate == 0x80000000 || rate == Unknown ? (double?)null : (int)rate / 1000.0;
            return true;
        }

        /// <summary>SYSTEM_BATTERY_STATE (32 bytes): Known only for a full buffer.</summary>
        public static KernelBattery SystemBatteryState(byte[] b)
        {
            var k = new KernelBattery();
            if (b == null || b.Length < 32) return k;
            k.Known = true;
            k.AcOnline = b[0] != 0;
            k.Present = b[1] != 0;
            k.MaxMWh = BitConverter.ToUInt32(b, 8);
            k.RemainingMWh = BitConverter.ToUInt32(b, 12);
            return k;
        }

        // --- firmware ----------------------------------------------------------------------------------

        /// <summary>
        /// An ACPI table names the battery device: PNP0C0A as a compressed EISA ID (41 D0 0C 0A) or
        /// as text.
        /// </summary>
        public static bool TableHasBattery(byte[] t)
        {
            if (t == null) return false;
            byte[] eisa = { 0x41, 0xD0, 0x0C, 0x0A };
            byte[] text = Encoding.ASCII.GetBytes("PNP0C0A");
            return IndexOf(t, eisa) >= 0 || IndexOf(t, text) >= 0;
        }

        private static int IndexOf(byte[] hay, byte[] needle)
        {
            for (int i = 0; i + needle.Length <= hay.Length; i++)
            {
                int j = 0;
                while (j < needle.Length && hay[i + j] == needle[j]) j++;
                if (j == needle.Length) return i;
            }
            return -1;
        }

        /// <summary>
        /// The type 22 (portable battery) entries of the raw SMBIOS table, as
        /// GetSystemFirmwareTable returns it: an 8-byte header, then the structures. Stops at the
        /// end-of-table structure or at the first header that doesn't fit.
        /// </summary>
        public static List<SmbiosBattery> Smbios(byte[] t)
        {
            var list = new List<SmbiosBattery>();
            if (t == null) return list;
            int pos = 8;
            while (pos + 4 <= t.Length)
            {
                int type = t[pos], len = t[pos + 1];
                if (len < 4 || pos + len > t.Length || type == 127) break;
                // The strings follow the formatted part and end with a double NUL.
                var strings = new List<string>();
                int s = pos + len, start = s;
                while (s + 1 < t.Length && !(t[s] == 0 && t[s + 1] == 0))
                {
                    if (t[s] == 0) { strings.Add(Encoding.ASCII.GetString(t, start, s - start)); start = s + 1; }
                    s++;
                }
                if (s > start) strings.Add(Encoding.ASCII.GetString(t, start, s - start));
                if (type == 22 && len >= 0x10)
                {
                    // 0x05 maker, 0x08 name, 0x09 chemistry code, 0x0A design capacity (mWh, times
                    // the multiplier at 0x15), 0x0C design voltage (mV), 0x14 chemistry text. The
                    // serial number at 0x07 is skipped on purpose.
                    int mult = len > 0x15 && t[pos + 0x15] > 0 ? t[pos + 0x15] : 1;
                    uint cap = BitConverter.ToUInt16(t, pos + 0x0A) * (uint)mult;
                    int mv = BitConverter.ToUInt16(t, pos + 0x0C);
                    string[] codes = { null, null, null, "Lead acid", "Nickel-cadmium", "Nickel metal hydride", "Lithium-ion", "Zinc air", "Lithium polymer" };
                    int chem = t[pos + 0x09];
                    list.Add(new SmbiosBattery
                    {
                        Maker = Str(strings, t[pos + 0x05]),
                        Name = Str(strings, t[pos + 0x08]),
                        Chemistry = chem < codes.Length && codes[chem] != null ? codes[chem]
                            : Chemistry(len > 0x14 ? Str(strings, t[pos + 0x14]) : null),
                        DesignWh = Wh(cap),
                        DesignVolts = mv == 0 ? (double?)null : mv / 1000.0
                    });
                }
                pos = s + 2;
            }
            return list;
        }

        /// <summary>SMBIOS string number n (from 1); 0 or a missing one gives null.</summary>
        private static string Str(List<string> strings, int n)
        {
            return n >= 1 && n <= strings.Count ? Clean(strings[n - 1]) : null;
        }

        // --- battery report ------------------------------------------------------------------------------

        /// <summary>
        /// powercfg /batteryreport /xml. A pack that is short-term or reports relative capacity is
        /// a UPS and not counted; with one listed, the usage rows (which add up every battery) are
        /// left out. The history gives one trace, its last week with capacities, dated by the
        /// week's end and marked approximate; the usage rows give their newest reading.
        /// </summary>
        public static ReportFacts Report(XDocument doc)
        {
            var r = new ReportFacts();
            if (doc.Root == null || doc.Root.Name.LocalName != "BatteryReport")
            {
                r.State = ReportState.Failed;
                return r;
            }
            bool ups = false;
            foreach (var b in Elements(doc.Root, "Battery"))
            {
                if (Child(b, "LongTerm") == "0" || Child(b, "RelativeCapacity") == "1") { ups = true; continue; }
                r.Batteries++;
                r.DesignWh = Add(r.DesignWh, Wh(UInt(Child(b, "DesignCapacity"))));
                r.FullWh = Add(r.FullWh, Wh(UInt(Child(b, "FullChargeCapacity"))));
                if (r.Batteries > 1) continue;
                r.Name = Clean(Child(b, "Id"));
                r.Maker = Clean(Child(b, "Manufacturer"));
                r.Chemistry = Chemistry(Child(b, "Chemistry"));
                r.Cycles = Cycles(UInt(Child(b, "CycleCount")));
            }

            TraceEvent week = null;
            foreach (var h in Elements(doc.Root, "HistoryEntry"))
            {
                double? full = Wh(UInt(Attr(h, "FullChargeCapacity")));
                DateTime? end = Date(Attr(h, "LocalEndDate"));
                if (!full.HasValue || !end.HasValue || (week != null && week.Time >= end.Value)) continue;
                week = new TraceEvent(end.Value, TraceKind.Seen, "Battery report", "Last week with battery data in the battery report")
                {
                    FullWh = full, DesignWh = Wh(UInt(Attr(h, "DesignCapacity"))),
                    Cycles = Cycles(UInt(Attr(h, "CycleCount"))), Approximate = true
                };
            }
            if (week != null) r.Traces.Add(week);

            TraceEvent usage = null;
            foreach (var u in Elements(doc.Root, "UsageEntry").Where(x => !ups))
            {
                uint full = UInt(Attr(u, "FullChargeCapacity"));
                uint charge = UInt(Attr(u, "ChargeCapacity"));
                DateTime? at = Date(Attr(u, "LocalTimestamp"));
                if (full == 0 || full == Unknown || charge == Unknown || !at.HasValue || (usage != null && usage.Time >= at.Value)) continue;
                int percent = (int)Math.Round(Math.Min(100, charge * 100.0 / full));
                usage = new TraceEvent(at.Value, TraceKind.Seen, "Battery report", "Charge level in the battery report at " + percent + "%")
                {
                    Percent = percent, FullWh = full / 1000.0, RemainingWh = charge / 1000.0
                };
            }
            if (usage != null) r.Traces.Add(usage);

            r.State = r.Batteries > 0 || r.Traces.Count > 0 ? ReportState.Read : ReportState.Empty;
            return r;
        }

        private static IEnumerable<XElement> Elements(XElement root, string name)
        {
            return root.Descendants().Where(e => e.Name.LocalName == name);
        }

        private static string Child(XElement e, string name)
        {
            var c = e.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            return c == null ? null : c.Value.Trim();
        }

        private static string Attr(XElement e, string name)
        {
            var a = e.Attribute(name);
            return a == null ? null : a.Value;
        }

        private static uint UInt(string s)
        {
            uint v;
            return uint.TryParse(s, NumberStyles.Integer, C, out v) ? v : 0;
        }

        private static DateTime? Date(string s)
        {
            DateTime d;
            return DateTime.TryParse(s, C, DateTimeStyles.None, out d) ? (DateTime?)d : null;
        }

        private static double? Add(double? sum, double? v)
        {
            return v.HasValue ? (sum ?? 0) + v.Value : sum;
        }

        /// <summary>The "(0x10d2)" code in powercfg's message, in any language; null without one.</summary>
        public static string ErrorCode(string text)
        {
            var m = Regex.Match(text ?? "", @"\((0x[0-9a-fA-F]+)\)");
            return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
        }

        // --- event logs ---------------------------------------------------------------------------------

        /// <summary>The named Data values of an event's XML; empty for XML that can't be read.</summary>
        public static Dictionary<string, string> EventData(string xml)
        {
            var d = new Dictionary<string, string>();
            try
            {
                foreach (var e in XDocument.Parse(xml).Descendants().Where(x => x.Name.LocalName == "Data"))
                {
                    var name = e.Attribute("Name");
                    if (name != null) d[name.Value] = e.Value;
                }
            }
            catch (XmlException) { }
            return d;
        }

        private static string Get(Dictionary<string, string> data, string key)
        {
            string v;
            return data.TryGetValue(key, out v) ? v : null;
        }

        /// <summary>The first value whose name starts with prefix (the sleep events name them OnEntry/OnExit).</summary>
        private static string Starting(Dictionary<string, string> data, string prefix)
        {
            return data.Where(kv => kv.Key.StartsWith(prefix, StringComparison.Ordinal)).Select(kv => kv.Value).FirstOrDefault();
        }

        private static long Num(string s)
        {
            long v;
            return long.TryParse(s, NumberStyles.Integer, C, out v) ? v : 0;
        }

        /// <summary>
        /// A Kernel-Power event as a trace: 105 power source change, 506/507 sleep and wake (with
        /// capacities in mWh), 521 battery count, 524 low battery. Null for one that says nothing
        /// about a battery.
        /// </summary>
        public static TraceEvent PowerEvent(int id, DateTime time, Dictionary<string, string> data)
        {
            switch (id)
            {
                case 105:
                    return Capacity(time, Get(data, "RemainingCapacity"), Get(data, "FullChargeCapacity"),
                        string.Equals(Get(data, "AcOnline"), "true", StringComparison.OrdinalIgnoreCase) ? "Charger plugged in" : "Charger unplugged");
                case 506:
                    return Capacity(time, Starting(data, "BatteryRemainingCapacity"), Starting(data, "BatteryFullChargeCapacity"), "Laptop went to sleep");
                case 507:
                    return Capacity(time, Starting(data, "BatteryRemainingCapacity"), Starting(data, "BatteryFullChargeCapacity"), "Laptop woke from sleep");
                case 521:
                    if (Num(Get(data, "ErrorBatteryCount")) + Num(Get(data, "AbandonedBatteryCount")) > 0)
                        return new TraceEvent(time, TraceKind.Problem, "System log", "Windows counted a battery with errors");
                    if (Num(Get(data, "ValidBatteryCount")) > 0)
                        return new TraceEvent(time, TraceKind.Seen, "System log", "Windows counted a working battery");
                    return new TraceEvent(time, TraceKind.Gone, "System log", "Windows counted no working battery any more");
                case 524:
                    if (Num(Get(data, "ActiveBatteryCount")) == 0) return null;
                    int percent = (int)Num(Get(data, "RemainingPercentage"));
                    return new TraceEvent(time, TraceKind.Seen, "System log", "Low-battery warning at " + percent + "%") { Percent = percent };
                default:
                    return null;
            }
        }

        /// <summary>
        /// A sighting with remaining and full capacity in mWh. Missing, zero or 0xFFFFFFFF (no
        /// battery) capacities give null.
        /// </summary>
        private static TraceEvent Capacity(DateTime time, string remaining, string full, string text)
        {
            long rem = Num(remaining), max = Num(full);
            if (remaining == null || max <= 0 || max >= Unknown || rem >= Unknown) return null;
            int percent = (int)Math.Round(Math.Min(100, rem * 100.0 / max));
            return new TraceEvent(time, TraceKind.Seen, "System log", text + " at " + percent + "%")
            {
                Percent = percent, FullWh = max / 1000.0, RemainingWh = rem / 1000.0
            };
        }

        /// <summary>
        /// A Kernel-PnP event of the laptop battery device: 400 set up, 410 started, 411 could not
        /// start (Problem in hex), 420 deleted. Null for any other device.
        /// </summary>
        public static TraceEvent DeviceEvent(int id, DateTime time, Dictionary<string, string> data)
        {
            if (KindOf(Get(data, "DeviceInstanceId"), null, null) != DeviceKind.LaptopBattery) return null;
            switch (id)
            {
                case 400: return new TraceEvent(time, TraceKind.Device, "Device log", "Battery device was set up");
                case 410: return new TraceEvent(time, TraceKind.Device, "Device log", "Battery device started");
                case 411:
                    string p = (Get(data, "Problem") ?? "").Trim();
                    int code;
                    if (p.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) int.TryParse(p.Substring(2), NumberStyles.HexNumber, C, out code);
                    else int.TryParse(p, NumberStyles.Integer, C, out code);
                    return new TraceEvent(time, TraceKind.Problem, "Device log", "Battery device could not start (code " + code + ")");
                case 420: return new TraceEvent(time, TraceKind.Device, "Device log", "Battery device was deleted from Windows") { Removed = true };
                default: return null;
            }
        }

        // --- last seen ------------------------------------------------------------------------------------

        /// <summary>
        /// Order of sightings: an approximate date counts a week earlier, since a weekly row
        /// carries its week's end; so an exact event inside that week wins.
        /// </summary>
        private static DateTime Key(TraceEvent t)
        {
            return t.Approximate ? t.Time.AddDays(-7) : t.Time;
        }

        /// <summary>
        /// The last sign of the battery from everything in the snapshot plus this app's own note.
        /// A battery read now is seen now. Otherwise the latest sighting wins: the logs, the
        /// report, this app's note and, for a device Windows still remembers, its last arrival or
        /// removal. With a UPS connected the system log's power events are left out: they add
        /// every battery up. Values come from the battery read now, then the report's battery
        /// list, then the newest sighting that has them, then the note.
        /// </summary>
        public static LastSeen Merge(Snapshot s, TraceEvent noteTrace, LastSeen noteFacts)
        {
            var last = new LastSeen();
            bool ups = s.HasUps;
            var all = s.Traces.Where(t => !(ups && t.Source == "System log")).Concat(s.Report.Traces).ToList();
            foreach (var h in s.HiddenBatteries)
            {
                bool removed = h.LastRemoval.HasValue && (!h.LastArrival.HasValue || h.LastRemoval.Value >= h.LastArrival.Value);
                DateTime? at = removed ? h.LastRemoval : h.LastArrival;
                if (at.HasValue)
                    all.Add(new TraceEvent(at.Value, TraceKind.Seen, "Device history",
                        removed ? "The battery device disappeared from Windows" : "The battery device was last connected") { Approximate = true });
            }
            if (noteTrace != null) all.Add(noteTrace);
            last.Traces = all.OrderByDescending(t => t.Time).ToList();

            var seen = all.Where(t => t.Kind == TraceKind.Seen).OrderByDescending(Key).ToList();
            var slot = s.BatteryRead ? s.LaptopSlots.FirstOrDefault(x => x.HasBattery) : null;
            if (s.BatteryRead)
            {
                last.When = s.Taken;
                last.Source = "This app";
            }
            else if (seen.Count > 0)
            {
                last.When = seen[0].Time;
                last.Approximate = seen[0].Approximate;
                last.Source = seen[0].Source;
            }

            if (noteFacts == null) noteFacts = new LastSeen();
            last.Percent = (slot != null ? slot.Percent : null)
                ?? (s.BatteryRead && !ups ? s.Power.PercentValue : null)
                ?? seen.Select(t => t.Percent).FirstOrDefault(x => x.HasValue) ?? noteFacts.Percent;
            last.FullWh = (slot != null ? slot.FullWh : null) ?? s.Report.FullWh
                ?? seen.Select(t => t.FullWh).FirstOrDefault(x => x.HasValue) ?? noteFacts.FullWh;
            last.DesignWh = (slot != null ? slot.DesignWh : null) ?? s.Report.DesignWh
                ?? seen.Select(t => t.DesignWh).FirstOrDefault(x => x.HasValue) ?? noteFacts.DesignWh;
            last.Cycles = (slot != null ? slot.Cycles : null) ?? s.Report.Cycles
                ?? seen.Select(t => t.Cycles).FirstOrDefault(x => x.HasValue) ?? noteFacts.Cycles;
            last.Name = (slot != null ? slot.Name : null) ?? s.Report.Name ?? noteFacts.Name;
            last.Maker = (slot != null ? slot.Maker : null) ?? s.Report.Maker ?? noteFacts.Maker;
            last.Chemistry = (slot != null ? slot.Chemistry : null) ?? s.Report.Chemistry ?? noteFacts.Chemistry;
            return last;
        }
    }
}
