/*
 * Runs a self-check of the battery diagnosis code, writes one PASS or FAIL line per check to a
 * text file and returns the failure count. Run calls the test groups in a fixed order. Each group
 * feeds hand-built byte buffers, report XML, event data or Snapshot objects into Parse, Diagnose,
 * Plan, Notes, WatchLog, Demo and ReportText, then compares the results through Check and Same.
 * All groups share the static line list and the two counters, so results pile up across groups.
 * Snapshots go through Parse.Merge before Diagnose.Run, the same order the final live pass uses on
 * the real machine.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery
{
    /// <summary>
    /// All state is in static fields and the line list is never cleared, so a second call to Run
    /// appends to the earlier output. Overlapping calls would mix their counts.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Battery-report XML for one worn laptop pack. Capacities are in mWh, so 41700 and 17400
        /// are expected back as 41.7 and 17.4 Wh, with 912 cycles. LongTerm 1 with RelativeCapacity
        /// 0 is the combination the report checks treat as a laptop battery.
        /// </summary>
        private const string Pack1 = "<Battery><Id>HT03XL</Id><Manufacturer>HP</Manufacturer>"
            + "<SerialNumber>99</SerialNumber>"
            + "<Chemistry>LION</Chemistry><LongTerm>1</LongTerm><RelativeCapacity>0</RelativeCapacity>"
            + "<DesignCapacity>41700</DesignCapacity><FullChargeCapacity>17400</FullChargeCapacity>"
            + "<CycleCount>912</CycleCount></Battery>";

        /// <summary>
        /// A pack with LongTerm 0 and RelativeCapacity 1. The report checks expect it to be left
        /// out of the laptop totals.
        /// </summary>
        private const string UpsPack = "<Battery><Id>UPS</Id><Manufacturer>APC</Manufacturer>"
            + "<LongTerm>0</LongTerm><RelativeCapacity>1</RelativeCapacity><DesignCapacity>100</DesignCapacity>"
            + "<FullChargeCapacity>100</FullChargeCapacity></Battery>";

        /// <summary>
        /// Week1 and Week2 are consecutive weekly history rows for the same pack; the second has
        /// lower full capacity and more cycles. WeekEmpty follows with every value zero, a week
        /// with no battery present.
        /// </summary>
        private const string Week1 = "<HistoryEntry LocalStartDate=\"2026-11-09T00:00:00\" "
            + "LocalEndDate=\"2026-11-16T00:00:00\" DesignCapacity=\"41700\" FullChargeCapacity=\"17900\" CycleCount=\"905\" />";

        private const string Week2 = "<HistoryEntry LocalStartDate=\"2026-11-16T00:00:00\" "
            + "LocalEndDate=\"2026-11-23T00:00:00\" DesignCapacity=\"41700\" FullChargeCapacity=\"17400\" CycleCount=\"912\" />";

        private const string WeekEmpty = "<HistoryEntry LocalStartDate=\"2026-11-23T00:00:00\" "
            + "LocalEndDate=\"2026-11-30T00:00:00\" DesignCapacity=\"0\" FullChargeCapacity=\"0\" CycleCount=\"0\" />";

        /// <summary>
        /// Output lines in the order the checks ran, written to the result file at the end of Run.
        /// </summary>
        private static readonly List<string> lines = new List<string>();
        /// <summary>
        /// Fixed clock for every snapshot and event, so verdicts and texts like '9 days ago' do not
        /// depend on when the checks run.
        /// </summary>
        private static readonly DateTime Now = new DateTime(2026, 12, 3, 12, 0, 0);
        /// <summary>
        /// Failed checks plus any unexpected exception caught in Run. This is also the value Run
        /// returns.
        /// </summary>
        private static int failures;
        /// <summary>
        /// Number of checks run. INFO lines from the live pass are not counted.
        /// </summary>
        private static int count;

        /// <summary>
        /// Short form for checks whose failure needs no extra detail.
        /// </summary>
        private static void Check(string name, bool ok) { Check(name, ok, null); }

        /// <summary>
        /// Records one result. The 'got' value is printed only when the check fails, so passing
        /// lines stay short.
        /// </summary>
        private static void Check(string name, bool ok, object got)
        {
            count++;
            if (!ok) failures++;
            lines.Add((ok ? "PASS " : "FAIL ") + name + (!ok && got != null ? "  (got: " + got + ")" : ""));
        }

        /// <summary>
        /// Compares through object.Equals on boxed values, so the expected literal must have the
        /// same type as the result. An int literal does not equal a long or double of the same
        /// value, and doubles such as 41.7 must match exactly.
        /// </summary>
        private static void Same(string name, object expected, object got)
        {
            Check(name, Equals(expected, got), got ?? "null");
        }

        /// <summary>
        /// Returns the number of failures, so zero means every check passed. If the result file
        /// cannot be written, the return value is at least 1 even when all checks passed.
        /// </summary>
        public static int Run(string path)
        {
            // Invariant culture keeps decimal points as '.' in the result lines and in any
            // culture-dependent formatting or parsing done on this thread. The setting is not
            // restored afterwards.
            Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                // Groups run in this order and share the counters. An exception in one group skips
                // every later group, including the live pass, and counts as a single failure.
                Devices(); Structures(); Firmware(); Reports(); Events(); LastSeenTests();
                Verdicts(); FormFactors(); Answers(); Plans(); NotesTests(); WatchTests(); DemoTests();
                Live();
            }
            catch (Exception ex) { failures++; lines.Add("FAIL unexpected exception: " + ex); }
            lines.Add("");
            // Summary line, for example 'ALL PASSED: 250 checks' or 'FAILED: 3 of 250 checks'.
            lines.Add((failures == 0 ? "ALL PASSED: " : "FAILED: " + failures + " of ") + count + " checks");
            // UTF8Encoding(false) writes no byte-order mark. Only IO and access errors are caught
            // here; any other exception from writing leaves Run.
            try { File.WriteAllLines(path, lines.ToArray(), new System.Text.UTF8Encoding(false)); }
            catch (IOException) { return Math.Max(1, failures); }
            catch (UnauthorizedAccessException) { return Math.Max(1, failures); }
            return failures;
        }

        /// <summary>
        /// KindOf classifies a device from its instance ID, driver service name and setup class,
        /// and must match IDs in any letter case. A HID device counts as a UPS either by its driver
        /// name or, without one, by being in the battery class. An unknown ID in another class
        /// gives null.
        /// </summary>
        private static void Devices()
        {
            Same("PNP0C0A is a laptop battery", DeviceKind.LaptopBattery, Parse.KindOf(
                @"ACPI\PNP0C0A\1", "CmBatt", @"{72631e54-78a4-11d0-bcf7-00aa00b7b32a}"));
            Same("lower-case ID is recognised", DeviceKind.LaptopBattery, Parse.KindOf(
                @"acpi\pnp0c0a\0", null, null));
            Same("ACPI0003 is the AC adapter", DeviceKind.AcAdapter, Parse.KindOf(
                @"ACPI\ACPI0003\0", "CmBatt", @"{72631e54-78a4-11d0-bcf7-00aa00b7b32a}"));
            Same("PNP0C0D is the lid", DeviceKind.Lid, Parse.KindOf(@"ACPI\PNP0C0D\2&0", null, null));
            Same("HidBatt device is a UPS", DeviceKind.UpsBattery, Parse.KindOf(
                @"HID\VID_051D&PID_0002\7&0&0", "HidBatt", @"{72631e54-78a4-11d0-bcf7-00aa00b7b32a}"));
            Same("HID device in the Battery class without a driver is a UPS", DeviceKind.UpsBattery, Parse.KindOf(
                @"HID\VID_0764&PID_0501\7&0&0", null, @"{72631e54-78a4-11d0-bcf7-00aa00b7b32a}"));
            Same("composite battery", DeviceKind.Composite, Parse.KindOf(
                @"ROOT\COMPOSITE_BATTERY\0000", "Compbatt", @"{72631e54-78a4-11d0-bcf7-00aa00b7b32a}"));
            Same("power button is ignored", default(DeviceKind?), Parse.KindOf(
                @"ACPI\PNP0C0C\2&0", null, @"{4d36e97d-e325-11ce-bfc1-08002be10318}"));
            // UpsMaker maps the vendor part of a HID instance ID to a maker name. It returns null
            // for a vendor it does not know.
            Same("UPS maker from the vendor ID", "APC", Parse.UpsMaker(@"HID\VID_051D&PID_0002\7&0&0"));
            Same("unknown vendor gives no maker", null, Parse.UpsMaker(@"HID\VID_1234&PID_0002\7&0&0"));
            // Only interface paths in the HID namespace count; the ACPI path must be rejected.
            Check("HID interface path", Parse.IsHidPath(@"\\?\hid#vid_051d&pid_0002#7&0&0#{72631e54-78a4-11d0-bcf7-00aa00b7b32a}")
                && !Parse.IsHidPath(@"\\?\acpi#pnp0c0a#1#{72631e54}"));
            // PartNumber keeps the code after a vendor word and returns a bare code unchanged. It
            // gives null for generic names such as a vendor plus 'Battery', or 'Primary'.
            Same("Dell part number prefix", "GJKNX", Parse.PartNumber("DELL GJKNX"));
            Same("generic name is no part number", null, Parse.PartNumber("ASUS Battery"));
            Same("'Primary' is no part number", null, Parse.PartNumber("Primary"));
            Same("HP part number", "HT03XL", Parse.PartNumber("HT03XL"));
        }

        // --- kernel structures ------------------------------------------------------------------------------

        private static byte[] Info(uint caps, uint design, uint full, uint cycles, string chem)
        {
            // Builds the 36-byte battery information buffer that Parse.BatteryInformation reads.
            // Capability bits go at offset 0, a byte set to 1 at offset 4 and four NUL-padded
            // ASCII chemistry bytes at 8. Design and full-charge capacity go at 12 and 16, the
            // cycle count at 32, and all other bytes stay zero.
            var b = new byte[36];
            BitConverter.GetBytes(caps).CopyTo(b, 0);
            b[4] = 1;
            Encoding.ASCII.GetBytes(chem.PadRight(4, '\0')).CopyTo(b, 8);
            BitConverter.GetBytes(design).CopyTo(b, 12);
            BitConverter.GetBytes(full).CopyTo(b, 16);
            BitConverter.GetBytes(cycles).CopyTo(b, 32);
            return b;
        }

        private static byte[] Status(uint state, uint cap, uint mv, uint rate)
        {
            // Builds the 16-byte status buffer: state flags, remaining capacity, voltage in mV and
            // rate, each a 4-byte value in that order.
            var b = new byte[16];
            BitConverter.GetBytes(state).CopyTo(b, 0);
            BitConverter.GetBytes(cap).CopyTo(b, 4);
            BitConverter.GetBytes(mv).CopyTo(b, 8);
            BitConverter.GetBytes(rate).CopyTo(b, 12);
            return b;
        }

        private static void Structures()
        {
            // Opened and HasBattery are set first, as for a bay that answered. The parse calls
            // then fill the other fields of this same object.
            var slot = new SlotReading { Opened = true, HasBattery = true };
            // Capacities arrive in mWh: 41700 becomes 41.7 Wh and 17400 becomes 17.4 Wh. 'LION'
            // must come back as 'Lithium-ion'.
            Check("battery information parsed", Parse.BatteryInformation(Info(0x80000000, 41700, 17400, 912, "LION"), slot));
            Same("design capacity", 41.7, slot.DesignWh);
            Same("full capacity", 17.4, slot.FullWh);
            Same("cycles", 912, slot.Cycles);
            Same("chemistry", "Lithium-ion", slot.Chemistry);
            Check("not a UPS", !slot.Ups);

            // Remaining 8700 of full 17400 gives 50%, and 11400 mV gives 11.4 V. The rate
            // 0xFFFFCF2C read as a signed 32-bit value is -12500 mW, so -12.5 W. State 2 must set
            // Discharging and neither Charging nor OnLine. The last argument is 0 here; the UPS
            // case below passes a value.
            Parse.BatteryStatus(Status(2, 8700, 11400, 0xFFFFCF2C), slot, 0);
            Same("percentage", 50, slot.Percent);
            Same("discharge rate is negative", -12.5, slot.RateW);
            Same("voltage", 11.4, slot.Volts);
            Check("discharging flag", slot.Discharging && !slot.Charging && !slot.OnLine);

            var unknown = new SlotReading { Opened = true, HasBattery = true };
            // All-ones capacities and the 0x80000000 rate must leave every derived value null
            // rather than a huge number. A cycle count of 0 also comes back as null.
            Parse.BatteryInformation(Info(0x80000000, 0xFFFFFFFF, 0xFFFFFFFF, 0, "LiP"), unknown);
            Parse.BatteryStatus(Status(1, 0xFFFFFFFF, 0xFFFFFFFF, 0x80000000), unknown, 0);
            Check("unknown values stay unknown (0xFFFFFFFF, 0x80000000)",
                !unknown.DesignWh.HasValue && !unknown.FullWh.HasValue && !unknown.RemainingWh.HasValue
                && !unknown.Volts.HasValue && !unknown.RateW.HasValue && !unknown.Percent.HasValue && !unknown.Cycles.HasValue);
            // 0xFFFFFFFF as a signed rate is -1, which must also count as unknown rather than as a
            // 1 mW discharge.
            Parse.BatteryStatus(Status(1, 100, 11400, 0xFFFFFFFF), unknown, 0);
            Check("rate -1 is unknown", !unknown.RateW.HasValue);

            var zero = new SlotReading { Opened = true, HasBattery = true };
            // Zero design and full capacity become null and the percentage stays null, since there
            // is nothing to divide by. A remaining capacity of 0 is kept as a real 0 Wh, and an
            // empty chemistry string is accepted.
            Parse.BatteryInformation(Info(0x80000000, 0, 0, 0, ""), zero);
            Parse.BatteryStatus(Status(0, 0, 0, 0), zero, 0);
            Check("zero design/full capacity gives no percentage and no division by zero",
                !zero.DesignWh.HasValue && !zero.FullWh.HasValue && !zero.Percent.HasValue && zero.RemainingWh == 0);

            var ups = new SlotReading { Opened = true, HasBattery = true };
            // 0xE0000000 sets two more capability bits than the 0x80000000 used above.
            // FullChargedRaw takes the raw full capacity from the information buffer for
            // BatteryStatus. The result must be a UPS reading whose 96 is a relative percentage,
            // with no Wh capacity.
            var power = Info(0xE0000000, 100, 100, 0, "PbAc");
            Parse.BatteryInformation(power, ups);
            Parse.BatteryStatus(Status(1, 96, 13600, 0), ups, Parse.FullChargedRaw(power));
            Check("short-term battery is a UPS with a relative percentage",
                ups.Ups && ups.Relative && ups.Percent == 96 && !ups.FullWh.HasValue);

            // Buffers shorter than the structure, and null, make the parsers return false instead
            // of throwing.
            Check("short buffers are refused", !Parse.BatteryInformation(new byte[10], zero)
                && !Parse.BatteryStatus(new byte[3], zero, 0) && !Parse.BatteryInformation(null, zero));

            // A 32-byte kernel battery state with only the first byte set reads as known, AC
            // online and no battery present. An 8-byte buffer is too short and gives an unknown
            // state.
            var kernel = new byte[32];
            kernel[0] = 1;
            var state = Parse.SystemBatteryState(kernel);
            Check("kernel battery: the bytes this desktop returns mean 'no battery, AC on'",
                state.Known && !state.Present && state.AcOnline);
            Check("kernel battery: short buffer is unknown", !Parse.SystemBatteryState(new byte[8]).Known);
        }

        // --- firmware ---------------------------------------------------------------------------------------

        private static void Firmware()
        {
            // TableHasBattery must find the battery ID both in byte form and as ASCII text, reject
            // the lid ID, and treat a missing table as no battery.
            Check("PNP0C0A found as EISA ID", Parse.TableHasBattery(new byte[] { 0x01, 0x02, 0x0C, 0x41, 0xD0, 0x0C, 0x0A, 0x09 }));
            Check("PNP0C0D is not a battery", !Parse.TableHasBattery(new byte[] { 0x0C, 0x41, 0xD0, 0x0C, 0x0D }));
            Check("PNP0C0A found as text", Parse.TableHasBattery(Encoding.ASCII.GetBytes("xxPNP0C0Axx")));
            Check("missing table", !Parse.TableHasBattery(null));

            // Builds a minimal SMBIOS table: an 8-byte zero prefix, a short record of another type
            // with an empty string set, the type 22 record of length 26 with its strings, and a
            // closing record of type 0x7F. Each record's strings follow it and end with a double
            // NUL.
            var table = new List<byte>(new byte[8]);
            table.AddRange(new byte[] { 0x00, 0x04, 0, 0, 0, 0 });
            var b22 = new byte[26];
            // String fields in the record are 1-based indexes into the strings that follow: 1
            // 'Primary', 2 the maker, 3 the serial, 4 the name. Index 0 means no string.
            b22[0] = 22; b22[1] = 26; b22[4] = 1; b22[5] = 2; b22[6] = 0; b22[7] = 3; b22[8] = 4; b22[9] = 2;
            // The design capacity 4170 is multiplied by the byte at offset 21, which is 10, giving
            // 41700 mWh, expected back as 41.7 Wh. 11550 mV becomes 11.55 V.
            BitConverter.GetBytes((ushort)4170).CopyTo(b22, 10);
            BitConverter.GetBytes((ushort)11550).CopyTo(b22, 12);
            // Offset 20 points at string 5, 'LION', from which 'Lithium-ion' is expected. Offset
            // 21 is the capacity multiplier.
            b22[20] = 5; b22[21] = 10;
            table.AddRange(b22);
            table.AddRange(Encoding.ASCII.GetBytes("Primary\0SMP\0SERIAL123\0HT03XL\0LION\0\0"));
            table.AddRange(new byte[] { 0x7F, 0x04, 0, 0, 0, 0 });

            var read = Parse.Smbios(table.ToArray());
            Check("SMBIOS type 22 found", read.Count == 1);
            Check("SMBIOS fields with the capacity multiplier", read.Count == 1 && read[0].Maker == "SMP"
                && read[0].Name == "HT03XL" && read[0].Chemistry == "Lithium-ion"
                && Math.Abs(read[0].DesignWh.Value - 41.7) < 0.001 && read[0].DesignVolts == 11.55);
            // String 3 holds the serial, and no field read from the record may contain it.
            Check("SMBIOS serial number is not read", read.Count == 1
                && !(read[0].Maker + read[0].Name + read[0].Chemistry).Contains("SERIAL"));
            // A battery record claiming more bytes than the buffer holds, and a null table, must
            // both give an empty list rather than an exception.
            Check("SMBIOS garbage does not crash", Parse.Smbios(new byte[] { 0, 3, 3, 0, 9, 9, 9, 9, 22, 200, 1, 1, 5 }).Count == 0
                && Parse.Smbios(null).Count == 0);
        }

        // --- battery reports ----------------------------------------------------------------------------------

        private static XDocument Doc(string batteries, string usage, string history)
        {
            // Wraps the given XML fragments in a battery-report document in the report namespace,
            // surrounded by scan-time and system sections. Parse.Report therefore has to pick the
            // battery, usage and history sections out of a full namespaced document.
            return XDocument.Parse("<BatteryReport xmlns='http://schemas.microsoft.com/battery/2012'>"
                + "<ReportInformation><LocalScanTime>2026-12-03T11:00:00</LocalScanTime></ReportInformation>"
                + "<SystemInformation><ComputerName>SECRET-PC</ComputerName></SystemInformation>"
                + "<Batteries>" + batteries + "</Batteries>"
                + "<RecentUsage>" + usage + "</RecentUsage>"
                + "<History>" + history + "</History></BatteryReport>");
        }

        private static void Reports()
        {
            // The history row with zero capacities is skipped, so the trace comes from Week2. It
            // carries that week's end date and is marked approximate, because a weekly row gives
            // no exact time.
            var pack = Parse.Report(Doc(Pack1, "", Week1 + Week2 + WeekEmpty));
            Check("report read", pack.State == ReportState.Read && pack.Batteries == 1 && pack.Name == "HT03XL"
                && pack.Cycles == 912);
            Check("last week with a battery wins, empty weeks are ignored", pack.Traces.Count == 1
                && pack.Traces[0].Time == new DateTime(2026, 11, 23) && pack.Traces[0].Approximate);

            // Two identical packs add up: 41.7 + 41.7 = 83.4 Wh design and 17.4 + 17.4 = 34.8 Wh
            // full. They are compared with a tolerance because the sums are doubles.
            pack = Parse.Report(Doc(Pack1 + Pack1, "", ""));
            Check("two packs are added up", pack.Batteries == 2 && Math.Abs(pack.DesignWh.Value - 83.4) < 0.001
                && Math.Abs(pack.FullWh.Value - 34.8) < 0.001);

            // A report holding only the UPS pack is Empty: no batteries, no capacity, and its
            // usage row must not become a trace either.
            pack = Parse.Report(Doc(UpsPack, "<UsageEntry LocalTimestamp=\"2026-12-02T08:00:00\" ChargeCapacity=\"96\" FullChargeCapacity=\"100\" />", ""));
            Check("a UPS in the report is not a laptop battery", pack.State == ReportState.Empty
                && pack.Batteries == 0 && pack.Traces.Count == 0 && !pack.DesignWh.HasValue);

            pack = Parse.Report(Doc(UpsPack + Pack1, "", Week2));
            Check("laptop battery next to a UPS is read", pack.State == ReportState.Read
                && pack.Batteries == 1 && pack.Traces.Count == 1);

            pack = Parse.Report(Doc("", "", ""));
            Same("empty report", ReportState.Empty, pack.State);
            // XML that is not a battery report gives Failed, while a battery report without
            // batteries gives Empty.
            Same("other XML", ReportState.Failed, Parse.Report(XDocument.Parse("<x/>")).State);

            // A usage row with zero charge is a real 0% reading and must still produce a trace.
            pack = Parse.Report(Doc("", "<UsageEntry LocalTimestamp=\"2026-12-01T08:00:00\" "
                + "ChargeCapacity=\"0\" FullChargeCapacity=\"17400\" />", ""));
            Check("usage row at 0%", pack.Traces.Count == 1 && pack.Traces[0].Percent == 0);

            // ErrorCode pulls the parenthesised hex code out of a localized message, so it cannot
            // depend on English wording. Text without such a code gives null.
            Same("powercfg error code out of a localized message", "0x10d2",
                Parse.ErrorCode("Не удалось выполнить операцию. (0x10d2): Библиотека, дисковод или носитель пусты."));
            Same("no error code", null, Parse.ErrorCode("ok"));
        }

        // --- event logs ---------------------------------------------------------------------------------------

        private static Dictionary<string, string> D(params string[] kv) { return Kit.SiteLinks.P(kv); }

        private static void Events()
        {
            // EventData turns each named Data element into a dictionary entry with its text value.
            // Malformed XML gives an empty dictionary.
            var raw = Parse.EventData("<Event xmlns='http://schemas.microsoft.com/win/2004/08/events/event'>"
                + "<System><EventID>521</EventID></System>"
                + "<EventData><Data Name='ValidBatteryCount'>0</Data><Data Name='ErrorBatteryCount'>1</Data>"
                + "<Data Name='AbandonedBatteryCount'>0</Data></EventData></Event>");
            Check("event data parsed", raw.Count == 3 && raw["ErrorBatteryCount"] == "1");
            Check("broken event XML does not crash", Parse.EventData("<a").Count == 0);

            // Event 521 becomes a Problem when any battery is in error, Gone when all counts are
            // zero, and Seen when a valid battery exists.
            Same("521 with an error battery", TraceKind.Problem, Parse.PowerEvent(521, Now, raw).Kind);
            Same("521 with no battery", TraceKind.Gone, Parse.PowerEvent(521, Now,
                D("ValidBatteryCount", "0", "ErrorBatteryCount", "0", "AbandonedBatteryCount", "0")).Kind);
            Same("521 with a battery", TraceKind.Seen, Parse.PowerEvent(521, Now,
                D("ValidBatteryCount", "1", "ErrorBatteryCount", "0", "AbandonedBatteryCount", "0")).Kind);

            // For event 105 with capacities, 16356 of 17400 mWh is 94%, the full capacity becomes
            // 17.4 Wh, and AcOnline false gives the unplugged text. The text is printed if the
            // check fails.
            var charger = Parse.PowerEvent(105, Now, D("AcOnline", "false", "RemainingCapacity", "16356", "FullChargeCapacity", "17400"));
            Check("105 v1 carries capacities", charger.Percent == 94 && charger.FullWh == 17.4 && charger.Text == "Charger unplugged at 94%",
                charger.Text);
            // Event 105 without capacities, with the all-ones marker 4294967295, or with zero
            // capacities yields null rather than a trace.
            Check("105 v0 (no capacities) is ignored", Parse.PowerEvent(105, Now, D("AcOnline", "true")) == null);
            Check("105 without a battery (0xFFFFFFFF) is ignored", Parse.PowerEvent(105, Now,
                D("AcOnline", "true", "RemainingCapacity", "4294967295", "FullChargeCapacity", "4294967295")) == null);
            Check("105 with zero capacity is ignored", Parse.PowerEvent(105, Now,
                D("AcOnline", "true", "RemainingCapacity", "0", "FullChargeCapacity", "0")) == null);

            // Event 524 takes its percentage directly from RemainingPercentage, and is dropped
            // when no battery is active.
            Same("524 low battery", 3, Parse.PowerEvent(524, Now, D("ActiveBatteryCount", "1", "RemainingPercentage", "3")).Percent);
            Check("524 without a battery is ignored", Parse.PowerEvent(524, Now,
                D("ActiveBatteryCount", "0", "RemainingPercentage", "0")) == null);

            // Event 507 derives the percentage from the capacities on wake: 20000 of 40000 is 50%.
            Check("507 wake", Parse.PowerEvent(507, Now, D("BatteryRemainingCapacityOnExit", "20000", "BatteryFullChargeCapacityOnExit", "40000")).Percent == 50);

            // Device events count only for battery instance IDs, so an AC adapter event gives
            // null. Event 420 for the battery sets Removed. The Problem value is read as hex, so
            // '0x27' must appear as code 39.
            Check("device event of another device is ignored", Parse.DeviceEvent(410, Now,
                D("DeviceInstanceId", @"ACPI\ACPI0003\0", "Problem", "0x0")) == null);
            Check("battery device deleted", Parse.DeviceEvent(420, Now,
                D("DeviceInstanceId", @"ACPI\PNP0C0A\1", "Problem", "0x2d")).Removed);
            Check("problem code is read as hex", Parse.DeviceEvent(411, Now,
                D("DeviceInstanceId", @"ACPI\PNP0C0A\1", "Problem", "0x27")).Text.Contains("code 39"));
        }

        // --- snapshots for the verdict tests --------------------------------------------------------------

        private static Snapshot Laptop()
        {
            // Base laptop: notebook chassis 10 and system type 2, and power status flag 128 with
            // percentage 255. The kernel state shows AC and no battery, CmBatt is present and
            // running, and the firmware describes a battery. The collection initializer on Devices
            // adds the AC adapter to the list the Snapshot already holds.
            return new Snapshot
            {
                Taken = Now,
                Machine = new MachineInfo { Manufacturer = "HP", Model = "HP ProBook 450 G5" },
                Chassis = new long[] { 10 }, PcSystemType = 2,
                Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 128, Percent = 255 },
                Kernel = new KernelBattery { Known = true, AcOnline = true },
                CmBatt = new DriverState { Name = "CmBatt", ServiceExists = true, StartType = 3, Running = true, FileExists = true, FileVersion = "10.0" },
                Firmware = new FirmwareFacts { TablesRead = true, DescribesBattery = true, SmbiosRead = true },
                Devices = { new PnpItem { Kind = DeviceKind.AcAdapter, Present = true } },
            };
        }

        /// <summary>
        /// Adds a present laptop battery device with the given problem code to the base laptop; 0
        /// means no problem.
        /// </summary>
        private static Snapshot WithDevice(int problem)
        {
            var s = Laptop();
            s.Devices.Add(new PnpItem { Kind = DeviceKind.LaptopBattery, Present = true, Problem = problem, Name = "Battery", DriverProvider = "Microsoft" });
            return s;
        }

        /// <summary>
        /// A listed battery device plus a bay that opened but answered error 2, which the verdict
        /// checks read as an empty bay.
        /// </summary>
        private static Snapshot EmptyBay()
        {
            var s = WithDevice(0);
            s.Slots.Add(new SlotReading { Opened = true, Error = 2 });
            return s;
        }

        /// <summary>
        /// A working battery at the given percentage: a demo pack reading in the bay, power flag 8
        /// with the same percentage, and a kernel state with a battery present and 40000 mWh
        /// maximum. Later checks change the flag and slot fields to build the charging, zero and
        /// wear cases.
        /// </summary>
        private static Snapshot Working(int percent)
        {
            var s = WithDevice(0);
            s.Slots.Add(Demo.Reading(50, 40, percent, 11.4, 20, 100, "AB12", "X"));
            s.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 8, Percent = (byte)percent };
            s.Kernel = new KernelBattery { Known = true, Present = true, AcOnline = true, MaxMWh = 40000 };
            return s;
        }

        /// <summary>
        /// Desktop: chassis 3 and system type 1, with CmBatt installed but not running and firmware
        /// still describing a battery. The battery report is Empty and carries the error code
        /// 0x10d2, the same one the ErrorCode check extracts.
        /// </summary>
        private static Snapshot Desktop()
        {
            return new Snapshot
            {
                Taken = Now,
                Machine = new MachineInfo { Manufacturer = "ASUS", Model = "System Product Name" },
                Chassis = new long[] { 3 }, PcSystemType = 1,
                Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 128, Percent = 255 },
                Kernel = new KernelBattery { Known = true, AcOnline = true },
                CmBatt = new DriverState { Name = "CmBatt", ServiceExists = true, StartType = 3, Running = false, FileExists = true, FileVersion = "10.0.19041.1" },
                Firmware = new FirmwareFacts { TablesRead = true, DescribesBattery = true, SmbiosRead = true },
                Report = new ReportFacts { State = ReportState.Empty, ErrorCode = "0x10d2" },
            };
        }

        /// <summary>
        /// Merges the snapshot's own traces and readings into Last before Diagnose.Run, the same
        /// order Live uses. The two nulls mean no note-based trace or facts are merged in, even
        /// when notes are passed on to Diagnose.
        /// </summary>
        private static Diagnosis Run(Snapshot s, Notes n)
        {
            s.Last = Parse.Merge(s, null, null);
            return Diagnose.Run(s, n);
        }

        /// <summary>
        /// Passes only if verdict, likelihood (null accepts any) and break index all match. The
        /// diagnosis must also be complete: a non-empty headline and summary, and exactly five
        /// chain links, each with a status. In these checks BreakIndex -1 goes with verdicts that
        /// have no broken link.
        /// </summary>
        private static void Expect(string name, Verdict v, string likelihood, int breakAt, Snapshot s, Notes n)
        {
            var d = Run(s, n);
            Check(name + " -> " + v + (likelihood != null ? ", " + likelihood : ""),
                d.Verdict == v && (likelihood == null || d.Likelihood == likelihood) && d.BreakIndex == breakAt
                    && !string.IsNullOrEmpty(d.Headline) && !string.IsNullOrEmpty(d.Summary) && d.Chain.Count == 5
                    && d.Chain.All(c => !string.IsNullOrEmpty(c.Status)),
                d.Verdict + ", " + d.Likelihood + ", break " + d.BreakIndex);
        }

        // --- last seen ---------------------------------------------------------------------------------

        private static void LastSeenTests()
        {
            // An empty bay whose report has two weekly rows, then a low-battery event and, fifteen
            // minutes later, a 521 event with no battery.
            var missing = EmptyBay();
            missing.Report = Parse.Report(Doc("", "", Week1 + Week2));
            missing.Traces.Add(Parse.PowerEvent(524, new DateTime(2026, 11, 24, 20, 30, 0),
                D("ActiveBatteryCount", "1", "RemainingPercentage", "3")));
            missing.Traces.Add(Parse.PowerEvent(521, new DateTime(2026, 11, 24, 20, 45, 0),
                D("ValidBatteryCount", "0", "ErrorBatteryCount", "0")));

            var seen = Parse.Merge(missing, null, null);
            // The last sighting must be the exact 524 event, not the later 521 'gone' event and
            // not the weekly row. The date is therefore not approximate, and the source is the
            // system log.
            Check("exact event beats the weekly row", seen.When == new DateTime(2026, 11, 24, 20, 30, 0)
                && !seen.Approximate && seen.Source == "System log", seen.When);
            // The percentage 3 comes from that event, while full and design capacity and cycles
            // come from the report's newest week.
            Check("last known values come from the report", seen.Percent == 3
                && seen.FullWh == 17.4 && seen.DesignWh == 41.7 && seen.Cycles == 912);
            // Wear is 1 minus full over design: 1 - 17.4 / 41.7 is about 0.583.
            Check("wear", seen.Wear.HasValue && Math.Abs(seen.Wear.Value - (1 - 17.4 / 41.7)) < 1e-9);
            // Traces are ordered newest first, so the 521 event with no battery leads.
            Same("newest trace first", TraceKind.Gone, seen.Traces[0].Kind);

            // only the weekly summary row: a date, but only a date
            missing = EmptyBay();
            // With only a weekly row, the date is that week's end and is flagged approximate.
            missing.Report = Parse.Report(Doc("", "", Week2));
            var approx = Parse.Merge(missing, null, null);
            Check("only a weekly row: approximate date", approx.When == new DateTime(2026, 11, 23) && approx.Approximate);

            // with a UPS connected, system-wide power events say nothing about the laptop battery
            missing = EmptyBay();
            // With a UPS device present, the event 105 capacities may belong to the UPS, so Merge
            // must not use them: no date and no capacity.
            missing.Devices.Add(new PnpItem { Kind = DeviceKind.UpsBattery, Present = true });
            missing.Traces.Add(Parse.PowerEvent(105, Now.AddHours(-1),
                D("AcOnline", "true", "RemainingCapacity", "96", "FullChargeCapacity", "100")));
            var withUps = Parse.Merge(missing, null, null);
            Check("with a UPS connected, system-wide power events are not taken for the laptop battery",
                !withUps.When.HasValue && !withUps.FullWh.HasValue);

            // no log at all: the device's own history date
            missing = Laptop();
            // With no log data, the later of the hidden device's arrival and removal dates, here
            // LastRemoval, becomes the approximate last-seen date.
            missing.Devices.Add(new PnpItem { Kind = DeviceKind.LaptopBattery, Present = false,
                LastArrival = new DateTime(2026, 10, 1), LastRemoval = new DateTime(2026, 11, 20) });
            var dev = Parse.Merge(missing, null, null);
            Check("hidden device gives an approximate date", dev.When == new DateTime(2026, 11, 20)
                && dev.Approximate && dev.Source == "Device history");

            // The base laptop has no battery readings, report or traces, so Merge has nothing and
            // no wear.
            var nothing = Parse.Merge(Laptop(), null, null);
            Check("nothing known at all", !nothing.HasAnything && !nothing.When.HasValue && nothing.Wear == null);

            // the app's own note: when we stopped seeing it
            var notes = new Notes();
            // NoteSeen stores a reading in the notes. SeenTrace and SeenFacts then feed it to
            // Merge, which must report 'This app' as the source.
            notes.NoteSeen(new DateTime(2026, 11, 30, 9, 0, 0),
                new LastSeen { Percent = 44, FullWh = 30, DesignWh = 40, Name = "AB12" });
            var kept = Parse.Merge(Laptop(), notes.SeenTrace(), notes.SeenFacts());
            Check("the app's own note fills the gap", kept.When == new DateTime(2026, 11, 30, 9, 0, 0)
                && kept.Source == "This app" && kept.Name == "AB12" && kept.Percent == 44);

            // a working battery: last seen is now
            var working = Parse.Merge(Working(50), null, null);
            // A battery present now makes the snapshot's own time the last-seen date.
            Check("working battery: last seen is now", working.When == Now);

            // Ago gives whole days for older times and 'today' for a time a few hours earlier.
            Same("ago text", "9 days ago", Diagnose.Ago(Now.AddDays(-9), Now));
            Same("ago text today", "today", Diagnose.Ago(Now.AddHours(-3), Now));
        }

        // --- verdicts ---------------------------------------------------------------------------------------

        private static void Verdicts()
        {
            // The desktop with an empty report and an idle CmBatt must be ByDesign, 'Very likely',
            // with no broken link.
            Expect("desktop (this PC's real values)", Verdict.ByDesign, "Very likely", -1, Desktop(), null);

            // a desktop with a USB UPS
            var pc = Desktop();
            // A USB UPS makes the power status show a battery at 96% on a desktop, yet the verdict
            // must stay ByDesign.
            pc.Devices.Add(new PnpItem { Kind = DeviceKind.UpsBattery, Present = true, Name = "APC USB UPS" });
            pc.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 0x01, Percent = 96 };
            pc.Kernel = new KernelBattery { Known = true, Present = true };
            pc.WmiUpsBatteries = 1;
            pc.Win32Batteries = 1;
            Expect("desktop with a USB UPS", Verdict.ByDesign, "Very likely", -1, pc, null);
            // Runs the same snapshot again to read the details. Two UPS entries are expected, and
            // the fifth chain link, the Windows power status, must name the UPS with a warning
            // tone.
            var withUps = Run(pc, null);
            Check("the UPS is shown separately and named as the source of the percentage",
                withUps.Ups.Count == 2 && withUps.Chain[4].Status.Contains("UPS") && withUps.Chain[4].Tone == Tone.Warn);

            // a system drive moved from a laptop into a desktop: the old battery device is still listed, hidden
            pc = Desktop();
            // A hidden laptop battery device removed long ago lowers the desktop likelihood to
            // 'Likely' without changing the verdict.
            pc.Devices.Add(new PnpItem { Kind = DeviceKind.LaptopBattery, Present = false,
                LastRemoval = Now.AddDays(-400) });
            Expect("desktop with a drive from a laptop (old hidden battery device)", Verdict.ByDesign, "Likely", -1, pc, null);

            // The maker and model strings mark a virtual machine. Even a notebook chassis does not
            // change the verdict; only the likelihood is left unchecked there.
            var vm = Desktop();
            vm.Machine = new MachineInfo { Manufacturer = "VMware, Inc.", Model = "VMware Virtual Platform" };
            Expect("virtual machine", Verdict.VirtualMachine, "Very likely", -1, vm, null);
            vm.Chassis = new long[] { 10 };
            Expect("virtual machine with a laptop chassis", Verdict.VirtualMachine, null, -1, vm, null);

            // Break index 0 points at the pack. When the report also shows a worn pack, the
            // likelihood rises to 'Very likely'.
            Expect("bay answers 'empty'", Verdict.PackMissing, "Likely", 0, EmptyBay(), null);
            var ever = EmptyBay();
            ever.Last = new LastSeen(); // something was read before
            ever.Report = Parse.Report(Doc("", "", Week2));
            Expect("bay empty and the pack was worn out", Verdict.PackMissing, "Very likely", 0, ever, null);

            // bay empty, while a USB UPS answers as a battery
            var upsInBay = EmptyBay();
            // The bay is empty, but a USB UPS answers as a battery slot and sets the power status
            // to 96%. The laptop verdict stays PackMissing, and the summary must say the
            // percentage belongs to the UPS.
            upsInBay.Devices.Add(new PnpItem { Kind = DeviceKind.UpsBattery, Present = true, Name = "APC USB UPS" });
            upsInBay.Slots.Add(new SlotReading { Ups = true, Opened = true, HasBattery = true, Relative = true, RelativePercent = 96 });
            upsInBay.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 0x01, Percent = 96 };
            upsInBay.Kernel = new KernelBattery { Known = true, Present = true };
            Expect("laptop where only a UPS shows", Verdict.PackMissing, "Likely", 0, upsInBay, null);
            Check("the summary says that the percentage is the UPS",
                Run(upsInBay, null).Summary.Contains("is the USB UPS, not the laptop battery"));

            // Problem codes decide verdict and break: the disabled code gives DeviceDisabled at
            // link 2, and codes 39 and 28 give DriverProblem at link 3.
            Expect("device disabled, code 22", Verdict.DeviceDisabled, "Very likely", 2, WithDevice(CM.DISABLED), null);
            Expect("driver error, code 39", Verdict.DriverProblem, "Very likely", 3, WithDevice(39), null);
            Expect("no driver, code 28", Verdict.DriverProblem, "Very likely", 3, WithDevice(28), null);

            // CmBatt start type 4 counts as a driver problem at link 3, even though no battery
            // device is listed.
            var disabled = Laptop();
            disabled.CmBatt.StartType = 4;
            Expect("CmBatt service disabled", Verdict.DriverProblem, "Very likely", 3, disabled, null);

            // A missing CmBatt.sys or battc.sys is 'Very likely' a driver problem. A driver that
            // is merely not running gets 'Likely'.
            var noCmBatt = WithDevice(0);
            noCmBatt.CmBatt.FileExists = false;
            Expect("CmBatt.sys missing", Verdict.DriverProblem, "Very likely", 3, noCmBatt, null);
            noCmBatt = WithDevice(0);
            noCmBatt.BattcFile = false;
            Expect("battc.sys missing", Verdict.DriverProblem, "Very likely", 3, noCmBatt, null);
            noCmBatt = WithDevice(0);
            noCmBatt.CmBatt.Running = false;
            Expect("device listed but the driver is not running", Verdict.DriverProblem, "Likely", 3, noCmBatt, null);

            // Codes 10 and 14 count as a firmware hiccup at link 2.
            Expect("device cannot start, code 10", Verdict.FirmwareHiccup, "Likely", 2, WithDevice(10), null);
            Expect("restart needed, code 14", Verdict.FirmwareHiccup, "Likely", 2, WithDevice(14), null);

            var noDevice = Laptop();
            // A laptop with no battery device at all breaks at link 1.
            Expect("laptop without any battery device", Verdict.FirmwareHiccup, "Likely", 1, noDevice, null);

            var removed = Laptop();
            // A device-log trace from a day ago with Removed set must raise the Disabled cause to
            // 'Possible'.
            removed.Traces.Add(new TraceEvent(Now.AddDays(-1), TraceKind.Device, "Device log", "deleted") { Removed = true });
            Check("recently deleted device raises 'disabled or removed'",
                Run(removed, null).Causes.First(c => c.Cause == Cause.Disabled).Word == "Possible");

            var pwr = EmptyBay();
            // Ac 0 means the laptop runs without mains power while no battery is read, which gives
            // a firmware hiccup at link 2.
            pwr.Power = new PowerStatusFacts { Known = true, Ac = 0, Flag = 128, Percent = 255 };
            Expect("laptop runs without mains power although no battery is read", Verdict.FirmwareHiccup, "Likely", 2, pwr, null);

            // conflicts
            var stale = EmptyBay();
            // A WMI row claiming a battery loses against the bay's own empty answer.
            stale.WmiLaptopBatteries = 1;
            Expect("bay says empty, a stale WMI row says otherwise: the bay wins", Verdict.PackMissing, "Likely", 0, stale, null);

            // When the bay cannot be opened, WMI, the power status and the kernel state together
            // are enough for Detected.
            var bayDenied = WithDevice(0);
            bayDenied.Slots.Add(new SlotReading { Opened = false, Error = Win32.ERROR_ACCESS_DENIED });
            bayDenied.WmiLaptopBatteries = 1;
            bayDenied.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 8, Percent = 55 };
            bayDenied.Kernel = new KernelBattery { Known = true, Present = true };
            Expect("bay can't be opened, WMI and Windows show a battery", Verdict.Detected, null, -1, bayDenied, null);

            // A general failure from the bay is read the same way as an empty bay.
            var bayError = EmptyBay();
            bayError.Slots[0].Error = Win32.ERROR_GEN_FAILURE;
            Expect("bay answers with an error", Verdict.PackMissing, "Likely", 0, bayError, null);

            var denied = WithDevice(0);
            denied.Slots.Add(new SlotReading { Opened = false, Error = Win32.ERROR_ACCESS_DENIED });
            // Access denied on the bay, with no other source showing a battery, still ends as
            // PackMissing.
            Expect("bay could not be opened (access denied)", Verdict.PackMissing, "Likely", 0, denied, null);

            Expect("battery works", Verdict.Detected, null, -1, Working(80), null);
            // NotCharging is set at 60% when both the slot and power flag 0 say the pack is not
            // charging. At 97% the same state is not flagged.
            var charging = Working(60);
            charging.Slots[0].Charging = false;
            charging.Power.Flag = 0;
            var d = Run(charging, null);
            Check("detected but not charging points to Charging Doctor", d.Verdict == Verdict.Detected && d.NotCharging);
            var nearlyFull = Working(97);
            nearlyFull.Slots[0].Charging = false;
            Check("not charging at 97% is normal", !Run(nearlyFull, null).NotCharging);
            // At 0%, flag 4 with no charging gives 'Likely'; a pack still charging at 0% gives
            // only 'Possible'.
            var stuck = Working(0);
            stuck.Slots[0].Charging = false;
            stuck.Power.Flag = 4;
            Expect("stuck at 0%", Verdict.DetectedAtZero, "Likely", 0, stuck, null);
            Expect("0% and charging", Verdict.DetectedAtZero, "Possible", 0, Working(0), null);
            // The pack shows 90%, but of only 3 Wh full capacity, which the check name puts at 6%;
            // that must count as 'Very likely' near empty.
            var nearEmpty = Working(90);
            nearEmpty.Slots[0].FullWh = 3; nearEmpty.Slots[0].RemainingWh = 2.7;
            Expect("6% of the capacity left", Verdict.DetectedAtZero, "Very likely", 0, nearEmpty, null);
            // The bay reads a battery while the kernel and power status say none, which gives
            // WindowsLag at the last link, 4.
            var kernelSays = Working(50);
            kernelSays.Kernel = new KernelBattery { Known = true, Present = false };
            kernelSays.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 128, Percent = 255 };
            Expect("bay answers, Windows says no battery", Verdict.WindowsLag, "Likely", 4, kernelSays, null);
            // A second, empty bay next to a working one keeps Detected but sets EmptyBay and
            // mentions it in the summary.
            var two = Working(70);
            two.Slots.Add(new SlotReading { Opened = true, Error = 2 });
            d = Run(two, null);
            Check("two bays, one empty: detected, with a note", d.Verdict == Verdict.Detected && d.EmptyBay
                && d.Summary.Contains("bay is empty"));
            // Two packs combine by energy, not by averaging percentages. Per the check name, 28 Wh
            // plus 2 Wh out of 60 Wh gives 50%.
            var packs = Working(70);
            packs.Slots.Add(Demo.Reading(20, 20, 10, 11, 0, 1, "B", "X"));
            Same("two packs: combined percentage (28 + 2 of 60 Wh)", "The battery is detected: 50%", Run(packs, null).Headline);
            // With no bay readings and no WMI rows, the power status alone is enough for Detected.
            var packsOnly = Working(40);
            packsOnly.Slots.Clear();
            packsOnly.WmiLaptopBatteries = 0;
            Expect("bays unreadable, the Windows status shows a battery", Verdict.Detected, null, -1, packsOnly, null);
            // A full capacity of 25 Wh against a 50 Wh design is reported as worn, with both
            // values in the summary.
            var ageing = Working(80);
            ageing.Slots[0].FullWh = 25;
            Check("detected but worn is said", Run(ageing, null).Worn && Run(ageing, null).Summary.Contains("25 Wh of the 50 Wh"));
            Check("detected and healthy is not called worn", !Run(Working(80), null).Worn);
            // A taskbar icon hidden by policy must be explained in the summary.
            var hidden = Working(40);
            hidden.IconHiddenByPolicy = true;
            Check("hidden taskbar icon is explained", Run(hidden, null).Summary.Contains("policy"));

            // nothing readable at all: still one verdict, nothing crashes
            var nothing = Laptop();
            // With every source cleared or unknown and Running null, the diagnosis must still be
            // Missing, with five chain links and more than three checks.
            nothing.Power = new PowerStatusFacts(); nothing.Kernel = new KernelBattery(); nothing.Devices.Clear(); nothing.DevicesRead = false;
            nothing.Firmware = new FirmwareFacts(); nothing.CmBatt.Running = null;
            d = Run(nothing, null);
            Check("nothing readable on a laptop: still a verdict, nothing crashes", d.Missing && d.Chain.Count == 5 && d.Checks.Count > 3, d.Verdict);

            // The nested initializer CmBatt = { ... } sets properties on the DriverState the
            // Snapshot already holds, so that property must be non-null after construction. With
            // no chassis, machine or power data, the form is Unclear and the verdict is ByDesign,
            // 'Likely'.
            var blank = new Snapshot { Taken = Now, CmBatt = { ServiceExists = true, FileExists = true } };
            d = Run(blank, null);
            Check("completely empty snapshot: no crash", d.Verdict == Verdict.ByDesign && d.Form == FormFactor.Unclear && d.Likelihood == "Likely", d.Verdict);
        }

        // --- form factor ------------------------------------------------------------------------------------

        private static void FormFactors()
        {
            // Form gives Laptop for chassis 10 and Desktop for chassis 3. The out reason is not
            // checked.
            string why;
            Same("notebook chassis", FormFactor.Laptop, Diagnose.Form(Laptop(), null, out why));
            Same("desktop chassis", FormFactor.Desktop, Diagnose.Form(Desktop(), null, out why));

            // A lid switch alone makes a desktop chassis Unclear. Lid plus AC adapter outweighs
            // the chassis and gives Laptop, and the user's IsLaptop note overrides everything.
            var lidOnly = Desktop();
            lidOnly.Devices.Add(new PnpItem { Kind = DeviceKind.Lid, Present = true });
            Same("desktop chassis with a lid switch is unclear", FormFactor.Unclear, Diagnose.Form(lidOnly, null, out why));

            lidOnly.Devices.Add(new PnpItem { Kind = DeviceKind.AcAdapter, Present = true });
            Same("wrong chassis type, but lid and AC adapter: laptop", FormFactor.Laptop, Diagnose.Form(lidOnly, null, out why));
            Same("user correction wins", FormFactor.Laptop, Diagnose.Form(Desktop(), new Notes { IsLaptop = true }, out why));

            var laptopNoBattery = Desktop();
            // Once the user says laptop, a desktop with no battery device is diagnosed as a laptop
            // that breaks at link 1.
            Expect("'This is a laptop' on a PC without a battery device", Verdict.FirmwareHiccup, "Likely", 1, laptopNoBattery, new Notes { IsLaptop = true });

            // Chassis 1 gives neither form, so the result is Unclear.
            var unknown = new Snapshot { Taken = Now, Chassis = new long[] { 1 } }; // "other"
            Same("unknown chassis", FormFactor.Unclear, Diagnose.Form(unknown, null, out why));
        }

        // --- answers and scoring --------------------------------------------------------------------------

        private static CauseScore Cs(Diagnosis d, Cause c) { return d.Causes.First(x => x.Cause == c); }

        private static void Answers()
        {
            // base1 is the unanswered reference for score comparisons. Cs uses First, which throws
            // when a cause is absent, so these checks rely on each diagnosis listing the causes
            // they ask for.
            var base1 = Run(EmptyBay(), null);
            // A BIOS that does not see the battery, plus a laptop that will not run unplugged,
            // make the pack 'Very likely' and the driver 'Very unlikely'.
            var answered = Run(EmptyBay(), new Notes { BiosSees = Answer.No, RunsUnplugged = Answer.No });
            Check("BIOS doesn't see it + turns off unplugged: pack very likely", answered.Verdict == Verdict.PackMissing
                && answered.Likelihood == "Very likely" && Cs(answered, Cause.Driver).Word == "Very unlikely",
                answered.Likelihood);

            // A BIOS that sees the battery lowers the pack score below the unanswered case and
            // moves the verdict off PackMissing.
            var biosSees = Run(EmptyBay(), new Notes { BiosSees = Answer.Yes });
            Check("BIOS sees the battery: the pack gets less likely", Cs(biosSees, Cause.Pack).Score < Cs(base1, Cause.Pack).Score
                && biosSees.Verdict != Verdict.PackMissing, biosSees.Verdict);

            // If the laptop runs unplugged, the firmware hiccup becomes the verdict.
            var unplugged = Run(EmptyBay(), new Notes { RunsUnplugged = Answer.Yes });
            Check("runs unplugged: firmware first", unplugged.Verdict == Verdict.FirmwareHiccup, unplugged.Verdict);

            // a power reset that changed nothing speaks against a firmware hiccup
            var futile = new Notes();
            // Marking the reset step Tried while no battery shows pushes the firmware cause below
            // 60 and puts the pack first.
            futile.Mark("reset", StepState.Tried, Now);
            var withReset = Run(Laptop(), futile);
            Check("power reset without a change: firmware less likely, pack first", withReset.Verdict == Verdict.PackMissing
                && Cs(withReset, Cause.Firmware).Score < 60, withReset.Verdict);

            // A disabled device keeps its verdict whatever the answers say.
            Same("answers don't overrule a disabled device", Verdict.DeviceDisabled,
                Run(WithDevice(CM.DISABLED), new Notes { BiosSees = Answer.No, RunsUnplugged = Answer.No }).Verdict);

            // Zip with Skip(1) pairs each cause with the next one. Scores must not rise down the
            // list and must stay at or below 96.
            Check("causes are sorted and never certain", Run(EmptyBay(), futile).Causes.Zip(Run(EmptyBay(), futile).Causes.Skip(1),
                (a, b) => a.Score >= b.Score && a.Score <= 96).All(x => x));
            Check("every cause has a reason", Run(EmptyBay(), futile).Causes.All(c => c.Reasons.Count > 0)
                && Run(Laptop(), futile).Causes.All(c => c.Reasons.Count > 0));

            // GroupOf maps problem codes to groups, with 0 meaning no problem.
            Check("driver codes", Diagnose.GroupOf(39) == ProblemGroup.Driver && Diagnose.GroupOf(CM.DISABLED) == ProblemGroup.Disabled
                && Diagnose.GroupOf(14) == ProblemGroup.Restart && Diagnose.GroupOf(43) == ProblemGroup.Firmware && Diagnose.GroupOf(0) == ProblemGroup.None);
        }

        // --- repair plan -----------------------------------------------------------------------------------

        private static string First(Snapshot s, Notes n)
        {
            // Returns the Id of the first plan step, or null when the plan is empty.
            var plan = Plan.Build(s, n, Run(s, n));
            return plan.Count == 0 ? null : plan[0].Id;
        }

        private static void Plans()
        {
            var fresh = new Notes();
            // The leading step depends on the verdict: reset for an empty bay, enable for a
            // disabled device, restart for a driver problem. There is no plan when the battery
            // works or on a desktop.
            Same("plan for an empty bay starts with a power reset", "reset", First(EmptyBay(), fresh));
            Same("plan for a disabled device starts with enabling it", "enable", First(WithDevice(CM.DISABLED), fresh));
            Same("plan for a driver problem starts with a restart", "restart", First(WithDevice(39), fresh));
            Same("no plan when the battery works", null, First(Working(50), fresh));
            Same("no plan on a desktop", null, First(Desktop(), fresh));

            // Each of six snapshots is diagnosed with each of eight maker strings, 48 plans in
            // all. s.Machine is overwritten in place, so each snapshot ends up with the last
            // maker.
            var allManufacturers = new[] { "HP", "Dell Inc.", "LENOVO", "ASUS", "Acer", "Micro-Star International", "Microsoft Corporation", "Unknown" };
            var everything = true;
            var replaceAfterReset = true;
            var snapshots = new[] { EmptyBay(), WithDevice(CM.DISABLED), WithDevice(39), WithDevice(10), Laptop(), Working(0) };
            foreach (var s in snapshots)
                foreach (var maker in allManufacturers)
                {
                    s.Machine = new MachineInfo { Manufacturer = maker, Model = "X" };
                    var d = Run(s, fresh);
                    foreach (var p in Plan.Build(s, fresh, d))
                    {
                        // A step fails the content check if any text is empty, if How has no lines
                        // or an empty line, or if it has an action without action text.
                        if (string.IsNullOrEmpty(p.Title) || string.IsNullOrEmpty(p.Why) || p.How.Length == 0
                            || string.IsNullOrEmpty(p.Risk) || p.How.Any(string.IsNullOrEmpty)) everything = false;
                        if (p.Action != StepAction.None && string.IsNullOrEmpty(p.ActionText)) everything = false;
                    }
                    // The plan is built again for the order check. A 'replace' step before 'reset'
                    // fails it, while a plan holding only one of them passes.
                    var plan = Plan.Build(s, fresh, d);
                    var rep = plan.FindIndex(x => x.Id == "replace");
                    var rst = plan.FindIndex(x => x.Id == "reset");
                    if (rep >= 0 && rst >= 0 && rep < rst) replaceAfterReset = false;
                }
            Check("every step has a title, why, how and risk", everything);
            Check("buying a battery never comes before the power reset", replaceAfterReset);
        }

        // --- notes file -------------------------------------------------------------------------------------

        private static void NotesTests()
        {
            // Restart is marked Tried and then reset Trying, which makes reset the only step being
            // tried.
            var notes = new Notes { BiosSees = Answer.No, Removable = Answer.Yes, IsLaptop = true };
            notes.NoteMissing(Now.AddDays(-2));
            notes.Mark("restart", StepState.Tried, Now.AddMinutes(-20));
            notes.Mark("reset", StepState.Trying, Now.AddMinutes(-10));
            // Marking a second step Trying makes it the one being tried. The earlier step stays
            // Tried and is not the one being tried.
            Check("only one step is being tried", notes.Trying == "reset" && notes.State("restart") == StepState.Tried);

            // ToJson and FromJson must keep the answers, step states, the trying step with its
            // start time and the missing-since time. Answers never given come back as Unknown.
            var back = Notes.FromJson(notes.ToJson());
            Check("notes survive saving", back.Trying == "reset" && back.TryingSince == Now.AddMinutes(-10)
                && back.BiosSees == Answer.No && back.Removable == Answer.Yes && back.IsLaptop == true
                && back.RunsUnplugged == Answer.Unknown && back.State("restart") == StepState.Tried
                && back.MissingSince == Now.AddDays(-2));

            // The first NoteSeen after the battery went missing returns true and credits the step
            // being tried as the one that brought it back. It also marks that step Worked and
            // clears Trying.
            Check("battery back: the tried step is credited", back.NoteSeen(Now, new LastSeen { Percent = 71, FullWh = 41.2 })
                && back.ReturnedStep == "reset" && back.State("reset") == StepState.Worked && back.Trying == null);
            // Later calls return false. A null reading keeps the stored percentage and return
            // time, while SeenAt moves to the newer time, as the next check shows.
            Check("seen again: no second announcement", !back.NoteSeen(Now.AddMinutes(1), null)
                && back.SeenPercent == 71 && back.ReturnedAt == Now);
            // After another round-trip, the last-seen time, full capacity and returned step are
            // all still there.
            var kept = Notes.FromJson(back.ToJson());
            Check("last battery data survives saving", kept.SeenAt == Now.AddMinutes(1) && kept.SeenFullWh == 41.2 && kept.ReturnedStep == "reset");

            // Invalid JSON, an empty string and a JSON array all give notes with nothing in them
            // rather than throwing.
            Check("broken notes file gives empty notes", !Notes.FromJson("{oops").HasAnything && !Notes.FromJson("").HasAnything
                && !Notes.FromJson("[1]").HasAnything);

            // Setting the trying step back to Open also clears Trying.
            notes.Mark("reset", StepState.Open, Now);
            Check("undo", notes.State("reset") == StepState.Open && notes.Trying == null);

            // A unique folder under the temp path that does not exist beforehand, so Save has to
            // create it. The finally block removes it even when a check throws.
            var folder = Path.Combine(Path.GetTempPath(), "lanmelio-nobattery-test-" + Guid.NewGuid().ToString("N"));
            var file = Path.Combine(folder, "notes.json");
            try
            {
                notes.Save(file);
                Check("notes file is written and read", Notes.Load(file).BiosSees == Answer.No);
                // Loading a file that does not exist gives empty notes rather than an exception.
                Check("missing notes file is fine", !Notes.Load(file + "x").HasAnything);
            }
            finally { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
        }

        // --- watch log -------------------------------------------------------------------------------------

        private static WatchSample W(int sec, bool present, bool listed, int problem, bool ac)
        {
            // Builds a sample at Now plus the given seconds. The percentage is 12 only when the
            // battery is present, and AC is always known.
            return new WatchSample { Time = Now.AddSeconds(sec), Present = present, DeviceListed = listed,
                Problem = problem, AcKnown = true, OnAc = ac, Percent = present ? (int?)12 : null };
        }

        private static void WatchTests()
        {
            // Feed returns true only when it announces something; the first sample sets the
            // baseline and adds no line. Lines[0] is always the newest message.
            var log = new WatchLog();
            Check("first sample announces nothing", !log.Feed(W(0, false, false, 0, true)) && log.Lines.Count == 0);
            Check("nothing new", !log.Feed(W(2, false, false, 0, true)) && log.Lines.Count == 0);
            log.Feed(W(4, false, true, 0, true));
            Same("device appears", "Windows found the battery device", log.Lines[0].Value);
            // The battery's first appearance returns true, logs its percentage and keeps that
            // sample as FirstReading.
            Check("battery appears", log.Feed(W(6, true, true, 0, true)) && log.Lines[0].Value == "Battery detected: 12%"
                && log.FirstReading != null && log.FirstReading.Percent == 12);
            Check("staying there is not news", !log.Feed(W(8, true, true, 0, true)));
            log.Feed(W(10, true, true, 0, false));
            Same("charger unplugged", "Charger unplugged", log.Lines[0].Value);
            // Losing the battery once counts one vanish. One more return and loss sets
            // LooseContact, with two appearances counted.
            log.Feed(W(12, false, true, 0, false));
            Check("battery gone again", log.Vanished == 1 && !log.LooseContact);
            log.Feed(W(14, true, true, 0, false));
            log.Feed(W(16, false, true, 0, false));
            Check("second drop-out means a loose contact", log.LooseContact && log.Appeared == 2);
            // A change of problem code is its own message and carries the code.
            log.Feed(W(18, false, true, CM.DISABLED, false));
            Check("problem code change", log.Lines[0].Value.Contains("code 22"));
            // 200 samples that flip the problem code each produce a message. The log must keep at
            // most 40 lines and one tone per line.
            for (var i = 0; i < 200; i++) log.Feed(W(20 + i, false, true, i % 2 == 0 ? 0 : CM.DISABLED, false));
            Check("the log stays short", log.Lines.Count <= 40 && log.Lines.Count == log.Tones.Count);
        }

        // --- whole thing, on this machine ----------------------------------------------------------------

        private static void Live()
        {
            // Live pass on this machine: the average of five watch readings is timed, then a full
            // Probe.Read is merged and diagnosed like the built snapshots. The INFO lines go into
            // the output but are not counted as checks.
            var t = Stopwatch.StartNew();
            for (var i = 0; i < 5; i++) Probe.ReadWatch();
            lines.Add("INFO one live watch reading takes " + (t.ElapsedMilliseconds / 5) + " ms here");
            t = Stopwatch.StartNew();
            var s = Probe.Read(null);
            s.Last = Parse.Merge(s, null, null);
            var d = Diagnose.Run(s, new Notes());
            lines.Add("INFO full reading takes " + t.ElapsedMilliseconds + " ms here; this PC -> " + d.Verdict + ", " + d.Likelihood
                + ", form " + d.Form + " (" + d.FormReason + "), report " + s.Report.State + " " + s.Report.ErrorCode
                + ", " + s.Last.Traces.Count + " traces, logs read: " + s.LogsRead + ", ACPI tables read: " + s.Firmware.TablesRead
                + ", SMBIOS read: " + s.Firmware.SmbiosRead);
            // These checks depend on the machine. They fail where the device list, power status or
            // kernel state cannot be read, or where the driver files are absent.
            Check("live reading: device list, power status and kernel battery state are readable",
                s.DevicesRead && s.Power.Known && s.Kernel.Known);
            // When the power status flag is unknown this passes without comparing. Otherwise the
            // flag and the kernel state must agree on whether a battery is present.
            Check("live reading: power status and kernel agree about a battery",
                !s.Power.FlagKnown || s.Power.SaysBattery == s.Kernel.Present);
            Check("live reading: driver files found", s.CmBatt.FileExists && s.BattcFile);
        }

        // --- demo --------------------------------------------------------------------------------------------

        private static void DemoTests()
        {
            // Expected verdict per demo scenario. A scenario in Demo.All that is missing here
            // makes the indexer throw; Run records one failure and the remaining checks, including
            // Live, are skipped.
            var expected = new Dictionary<DemoScenario, Verdict>
            {
                { DemoScenario.Pack, Verdict.PackMissing }, { DemoScenario.Disabled, Verdict.DeviceDisabled },
                { DemoScenario.Driver, Verdict.DriverProblem }, { DemoScenario.Ups, Verdict.PackMissing },
                { DemoScenario.Hiccup, Verdict.FirmwareHiccup }, { DemoScenario.Zero, Verdict.DetectedAtZero },
                { DemoScenario.Back, Verdict.Detected },
            };
            foreach (var scenario in Demo.All)
            {
                var snapshot = Demo.Create(scenario, Now);
                var notes = Demo.CreateNotes(scenario, Now);
                var d = Diagnose.Run(snapshot, notes);
                Check("demo '" + Demo.Title(scenario) + "' -> " + expected[scenario], d.Verdict == expected[scenario], d.Verdict + " / " + d.Likelihood);

                // Cure names the plan step that brings the battery back. A null cure, or the Back
                // scenario where the battery is already back, skips the step checks.
                var cure = Demo.Cure(scenario);
                var plan = Plan.Build(snapshot, notes, d);
                Check("demo '" + Demo.Title(scenario) + "': the curing step is in the plan", cure == null || scenario == DemoScenario.Back
                    || plan.Any(p => p.Id == cure));
                if (cure != null && scenario != DemoScenario.Back)
                {
                    // The battery must stay absent after the diagnostic step at 60 and after the
                    // cure at 2. It must be present after the cure at 7, so it returns only after
                    // the right step, at the later value.
                    Check("demo '" + Demo.Title(scenario) + "': battery appears after the right step only",
                        Demo.Sample(scenario, Now, "diag", 60, false).Present == false && Demo.Sample(scenario, Now, cure, 2, false).Present == false
                        && Demo.Sample(scenario, Now, cure, 7, false).Present);
                    // Once the battery has returned, the same notes must give Detected.
                    Same("demo '" + Demo.Title(scenario) + "': verdict after it came back", Verdict.Detected,
                        Diagnose.Run(Demo.Returned(scenario, Now), notes).Verdict);
                }

                // Builds a text report per scenario with an empty watch log. It must carry the
                // verdict line, the fifth chain link heading and the demo marker.
                var report = ReportText.Build(snapshot, notes, d, plan, new WatchLog());
                Check("demo '" + Demo.Title(scenario) + "': report has the verdict and the chain",
                    report.Contains("VERDICT: ") && report.Contains("5. Windows power status") && report.Contains("(demo data)"));
            }
            // A report for a non-demo snapshot with no plan and no watch log must not contain this
            // machine's name. The user name is checked only when it has at least four characters,
            // since a shorter string could occur in the text by chance.
            var quiet = EmptyBay();
            var report2 = ReportText.Build(quiet, new Notes(), Run(quiet, null), new List<FixStep>(), null);
            Check("report has no user or computer name", report2.IndexOf(Environment.MachineName, StringComparison.OrdinalIgnoreCase) < 0
                && (Environment.UserName.Length < 4 || report2.IndexOf(Environment.UserName, StringComparison.OrdinalIgnoreCase) < 0));
        }
    }
}
