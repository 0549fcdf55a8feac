/*
 * Builds made-up battery diagnostics for a fixed set of demo scenarios: a whole Snapshot of a
 * laptop, the matching user Notes, and pretend watch polls. ParseName maps a --scenario string to
 * a DemoScenario. Create starts from the shared Base, adds each scenario's devices, slot readings
 * and traces, then sorts the devices and computes Last with Parse.Merge. Sample rebuilds that
 * snapshot on every poll and decides whether the battery counts as working, which can depend on
 * the step Cure names having run for at least six seconds. Returned builds the after-recovery
 * snapshot from one such Sample.
 */
using System;

namespace LanmeLio.NoBattery
{
    internal static class Demo
    {
        /// <summary>
        /// Seven entries, one per scenario, starting with Pack.
        /// </summary>
        public static readonly DemoScenario[] All = new DemoScenario[]
        {
            DemoScenario.Pack, DemoScenario.Disabled, DemoScenario.Driver, DemoScenario.Ups,
            DemoScenario.Hiccup, DemoScenario.Zero, DemoScenario.Back
        };

        /// <summary>The scenario that --scenario names.</summary>
        public static DemoScenario ParseName(string name)
        {
            // Null becomes the empty string, and lowercasing lets "UPS" or "Back" match. An empty,
            // misspelled or unknown name falls to the default and yields Pack, so parsing never
            // fails.
            switch ((name ?? string.Empty).ToLowerInvariant())
            {
                case "disabled": return DemoScenario.Disabled;
                case "driver": return DemoScenario.Driver;
                case "ups": return DemoScenario.Ups;
                case "hiccup": return DemoScenario.Hiccup;
                case "zero": return DemoScenario.Zero;
                case "back": return DemoScenario.Back;
                // The literal "pack" has no case of its own and also arrives here.
                default: return DemoScenario.Pack;
            }
        }

        public static string Title(DemoScenario s)
        {
            // The "Demo" fallback is reached only by values outside the seven named scenarios.
            switch (s)
            {
                case DemoScenario.Pack: return "Dead or disconnected pack";
                case DemoScenario.Disabled: return "Disabled device";
                case DemoScenario.Driver: return "Driver error";
                case DemoScenario.Ups: return "Only a UPS shows";
                case DemoScenario.Hiccup: return "Firmware lost it";
                case DemoScenario.Zero: return "Stuck at 0%";
                case DemoScenario.Back: return "Battery is back";
                default: return "Demo";
            }
        }

        public static string Cure(DemoScenario s)
        {
            // Sample compares this step id with the step being tried, so only the named step
            // brings the battery back. Hiccup and Back share "reset". Ups and Zero get null, and
            // no step fixes them in Sample.
            switch (s)
            {
                case DemoScenario.Pack: return "reseat";
                case DemoScenario.Disabled: return "enable";
                case DemoScenario.Driver: return "repair-windows";
                case DemoScenario.Hiccup:
                case DemoScenario.Back: return "reset";
                default: return null;
            }
        }

        // --- Snapshot -----------------------------------------------------------

        private static Kit.MachineInfo Laptop(string maker, string model, string code)
        {
            // ProductVersion repeats the model. Every scenario passes a null ProductCode, and the
            // OS fields are the same for every demo laptop.
            return new Kit.MachineInfo
            {
                Manufacturer = maker, Model = model, ProductVersion = model, ProductCode = code, IsLaptop = true,
                OsName = "Microsoft Windows 11 Home", OsBuild = 26100, OsDisplayVersion = "24H2"
            };
        }

        private static PnpItem Device(DeviceKind kind, string name, bool present, int problem, DateTime now, int arrivedDaysAgo)
        {
            // Service is HidBatt only for a UPS battery; any other kind, including the AC adapter
            // and lid, gets CmBatt. LastArrival is arrivedDaysAgo days before now, so 0 gives now
            // itself.
            return new PnpItem
            {
                Kind = kind, Name = name, Present = present, Problem = problem,
                Service = kind == DeviceKind.UpsBattery ? "HidBatt" : "CmBatt",
                DriverProvider = "Microsoft", DriverVersion = "10.0.26100.1", DriverInf = "cmbatt.inf",
                LastArrival = now.AddDays(-arrivedDaysAgo)
            };
        }

        private static Snapshot Base(DemoScenario sc, DateTime now, Kit.MachineInfo m)
        {
            // Starting point for every scenario: AC on, the two drivers installed with only CmBatt
            // running, firmware tables read, an AC adapter and lid listed, and a battery report
            // that read zero batteries. Scenarios overwrite Power, Kernel, Devices and Report
            // fields as needed.
            return new Snapshot
            {
                Scenario = sc, Taken = now, Machine = m,
                Chassis = new long[] { 10 },
                PcSystemType = 2,
                Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 0x80, Percent = 0xFF },
                Kernel = new KernelBattery { Known = true, AcOnline = true },
                CmBatt = new DriverState { Name = "CmBatt", ServiceExists = true, StartType = 3, Running = true, FileExists = true, FileVersion = "10.0.26100.1" },
                HidBatt = new DriverState { Name = "HidBatt", ServiceExists = true, StartType = 3, Running = false, FileExists = true, FileVersion = "10.0.26100.1" },
                BattcFile = true, BattcVersion = "10.0.26100.1",
                Firmware = new FirmwareFacts { TablesRead = true, DescribesBattery = true, SmbiosRead = true },
                Devices = { Device(DeviceKind.AcAdapter, "Microsoft AC Adapter", true, 0, now, 1), Device(DeviceKind.Lid, "ACPI Lid", true, 0, now, 1) },
                Report = new ReportFacts { State = ReportState.Read, Batteries = 0 },
                OldestLog = now.AddDays(-140)
            };
        }

        private static TraceEvent Seen(DateTime t, string source, string text, double fullWh, int percent)
        {
            // The percent is appended to the text and RemainingWh is derived from it, for example
            // 52.3 Wh at 88% gives "… at 88%" and 46.024 Wh.
            return new TraceEvent(t, TraceKind.Seen, source, text + " at " + percent + "%") { FullWh = fullWh, Percent = percent, RemainingWh = fullWh * percent / 100 };
        }

        private static TraceEvent Week(DateTime t, double full, double design, int cycles)
        {
            // A weekly capacity entry from the battery report. It carries full, design and cycles
            // but no percent, and is flagged Approximate.
            return new TraceEvent(t, TraceKind.Seen, "Battery report", "Last week with battery data in the battery report")
            { FullWh = full, DesignWh = design, Cycles = cycles, Approximate = true };
        }

        public static SlotReading Reading(double design, double full, int percent, double volts, double rateW, int cycles, string name, string maker)
        {
            // Direction follows the sign of rateW: positive sets Charging and OnLine, negative
            // sets Discharging, and zero sets neither but still OnLine. Percent only feeds
            // RemainingWh, for example 41.2 Wh at 71% gives 29.252 Wh.
            return new SlotReading
            {
                Opened = true, HasBattery = true, DesignWh = design, FullWh = full, RemainingWh = full * percent / 100,
                Volts = volts, RateW = rateW, Charging = rateW > 0, Discharging = rateW < 0, OnLine = rateW >= 0,
                Cycles = cycles, Chemistry = "Lithium-ion", Name = name, Maker = maker
            };
        }

        public static Notes CreateNotes(DemoScenario sc, DateTime now)
        {
            // Pack records a reset tried 35 minutes ago and a battery missing for nine days. Back
            // records a tried restart, a reset in progress for six minutes and a sighting one
            // minute ago. Zero leaves the notes empty, and every other scenario only sets
            // MissingSince two days back.
            var n = new Notes();
            switch (sc)
            {
                case DemoScenario.Pack:
                    n.Removable = Answer.No; n.RunsUnplugged = Answer.No;
                    n.Mark("reset", StepState.Tried, now.AddMinutes(-35));
                    n.MissingSince = now.AddDays(-9);
                    break;
                case DemoScenario.Back:
                    n.Removable = Answer.No; n.RunsUnplugged = Answer.Yes;
                    n.Mark("restart", StepState.Tried, now.AddMinutes(-25));
                    n.Mark("reset", StepState.Trying, now.AddMinutes(-6));
                    n.MissingSince = now.AddDays(-2);
                    n.NoteSeen(now.AddMinutes(-1), null);
                    break;
                case DemoScenario.Zero:
                    break;
                default:
                    n.MissingSince = now.AddDays(-2);
                    break;
            }
            return n;
        }

        public static Snapshot Create(DemoScenario sc, DateTime now)
        {
            Snapshot s;
            // Each case must assign s. The default covers Pack and any other value, and passes
            // Pack to Base explicitly so the stored Scenario is always a named one.
            switch (sc)
            {
                case DemoScenario.Disabled:
                    s = Base(sc, now, Laptop("Dell Inc.", "Latitude 5490", null));
                    s.Devices.Add(Device(DeviceKind.LaptopBattery, "Microsoft ACPI-Compliant Control Method Battery", true, CM.DISABLED, now, 1));
                    s.Traces.Add(Seen(now.Date.AddDays(-2).AddHours(18.4), "System log", "Charger unplugged", 52.3, 88));
                    s.Report.Traces.Add(Week(now.Date.AddDays(-4), 52.3, 68, 341));
                    s.Report.Name = "DELL GJKNX"; s.Report.Maker = "SMP"; s.Report.Chemistry = "Lithium polymer";
                    break;

                case DemoScenario.Driver:
                {
                    s = Base(sc, now, Laptop("ASUSTeK COMPUTER INC.", "VivoBook X512DA", null));
                    var dev = Device(DeviceKind.LaptopBattery, "Microsoft ACPI-Compliant Control Method Battery", true, 39, now, 1);
                    s.Devices.Add(dev);
                    // The CmBatt driver is shown as stopped with its file missing and no version.
                    s.CmBatt.Running = false; s.CmBatt.FileExists = false; s.CmBatt.FileVersion = null;
                    s.Devices[0].Problem = 39;
                    s.Traces.Add(Seen(now.Date.AddDays(-1).AddHours(9.2), "System log", "Laptop woke from sleep", 27.9, 64));
                    // A Problem trace from this morning at about 08:06, after the wake trace from
                    // yesterday.
                    s.Traces.Add(new TraceEvent(now.Date.AddHours(8.1), TraceKind.Problem, "Device log", "Battery device could not start (code 39)"));
                    s.Report.Traces.Add(Week(now.Date.AddDays(-3), 27.9, 37, 268));
                    s.Report.Name = "ASUS Battery"; s.Report.Maker = "ASUSTeK"; s.Report.Chemistry = "Lithium-ion";
                    break;
                }

                case DemoScenario.Ups:
                    s = Base(sc, now, Laptop("Acer", "Aspire A515-51G", null));
                    // Power and kernel figures reflect the UPS: a 100 mWh maximum with 96
                    // remaining agrees with the relative 96% in the UPS slot. The laptop's own
                    // slot opens but reports an error instead of a battery.
                    s.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 1, Percent = 96 };
                    s.Kernel = new KernelBattery { Known = true, AcOnline = true, Present = true, MaxMWh = 100, RemainingMWh = 96 };
                    s.Win32Batteries = 1; s.WmiUpsBatteries = 1;
                    s.Devices.Add(Device(DeviceKind.UpsBattery, "APC USB UPS", true, 0, now, 5));
                    s.Devices.Add(Device(DeviceKind.LaptopBattery, "Microsoft ACPI-Compliant Control Method Battery", true, 0, now, 1));
                    s.HidBatt.Running = true;
                    s.Slots.Add(new SlotReading { Ups = true, Opened = true, HasBattery = true, Relative = true, RelativePercent = 96, OnLine = true });
                    s.Slots.Add(new SlotReading { Opened = true, Error = 2 });
                    s.Report.Traces.Add(Week(now.Date.AddDays(-23), 16.1, 48.9, 744));
                    s.Report.Name = "AC14B8K"; s.Report.Maker = "LGC"; s.Report.Chemistry = "Lithium-ion";
                    break;

                case DemoScenario.Hiccup:
                    s = Base(sc, now, Laptop("HP", "HP EliteBook 840 G6", null));
                    var dev2 = Device(DeviceKind.LaptopBattery, "Microsoft ACPI-Compliant Control Method Battery", false, 0, now, 2);
                    // The device is absent, and its removal at 21:18 comes twelve minutes after
                    // the last sighting at 21:06 on the same evening.
                    dev2.LastRemoval = now.Date.AddDays(-2).AddHours(21.3);
                    s.Devices.Add(dev2);
                    s.Traces.Add(Seen(now.Date.AddDays(-2).AddHours(21.1), "System log", "Laptop went to sleep", 41.2, 71));
                    s.Report.Traces.Add(Week(now.Date.AddDays(-4), 41.2, 50, 214));
                    s.Report.Name = "SS03XL"; s.Report.Maker = "Hewlett-Packard"; s.Report.Chemistry = "Lithium polymer";
                    break;

                case DemoScenario.Zero:
                    s = Base(sc, now, Laptop("Dell Inc.", "Inspiron 15 3567", null));
                    s.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 0x04, Percent = 0 };
                    // MaxMWh 14600 is the 14.6 Wh full capacity times 1000, with nothing
                    // remaining. The matching slot below is marked Critical at 0%.
                    s.Kernel = new KernelBattery { Known = true, AcOnline = true, Present = true, MaxMWh = 14600, RemainingMWh = 0 };
                    s.Win32Batteries = 1; s.WmiLaptopBatteries = 1;
                    s.Devices.Add(Device(DeviceKind.LaptopBattery, "Microsoft ACPI-Compliant Control Method Battery", true, 0, now, 1));
                    var z = Reading(40, 14.6, 0, 10.9, 0, 812, "DELL M5Y1K", "Samsung SDI");
                    z.Critical = true;
                    s.Slots.Add(z);
                    s.Report.Batteries = 1;
                    s.Report.Traces.Add(Week(now.Date.AddDays(-3), 14.6, 40, 812));
                    break;

                case DemoScenario.Back:
                    s = Base(sc, now, Laptop("HP", "HP EliteBook 840 G6", null));
                    s.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 9, Percent = 71 };
                    // 29250 of 41200 mWh is about 71%, matching the 71% reading of the 41.2 Wh
                    // pack added below.
                    s.Kernel = new KernelBattery { Known = true, AcOnline = true, Present = true, MaxMWh = 41200, RemainingMWh = 29250 };
                    s.Win32Batteries = 1; s.WmiLaptopBatteries = 1;
                    s.Devices.Add(Device(DeviceKind.LaptopBattery, "Microsoft ACPI-Compliant Control Method Battery", true, 0, now, 0));
                    s.Slots.Add(Reading(50, 41.2, 71, 12.1, 31.4, 214, "SS03XL", "Hewlett-Packard"));
                    s.Report.Batteries = 1;
                    // Traces go in newest first: the Gone event at 21:18 precedes the 21:06 sleep
                    // sighting.
                    s.Traces.Add(new TraceEvent(now.Date.AddDays(-2).AddHours(21.3), TraceKind.Gone, "System log", "Windows counted no working battery any more"));
                    s.Traces.Add(Seen(now.Date.AddDays(-2).AddHours(21.1), "System log", "Laptop went to sleep", 41.2, 71));
                    s.Report.Traces.Add(Week(now.Date.AddDays(-4), 41.2, 50, 214));
                    break;

                default:
                    s = Base(DemoScenario.Pack, now, Laptop("HP", "HP Pavilion 15-cs0xxx", null));
                    s.Devices.Add(Device(DeviceKind.LaptopBattery, "Microsoft ACPI-Compliant Control Method Battery", true, 0, now, 1));
                    s.Slots.Add(new SlotReading { Opened = true, Error = 2 });
                    // Also newest first, all nine days back to match MissingSince in CreateNotes:
                    // gone at 20:45, low warning at 20:30, unplugged at 18:06.
                    s.Traces.Add(new TraceEvent(now.Date.AddDays(-9).AddHours(20.75), TraceKind.Gone, "System log", "Windows counted no working battery any more"));
                    s.Traces.Add(new TraceEvent(now.Date.AddDays(-9).AddHours(20.50), TraceKind.Seen, "System log", "Low-battery warning at 3%") { Percent = 3 });
                    s.Traces.Add(Seen(now.Date.AddDays(-9).AddHours(18.10), "System log", "Charger unplugged", 17.4, 94));
                    s.Report.Traces.Add(Week(now.Date.AddDays(-11), 17.4, 41.7, 912));
                    s.Report.Name = "HT03XL"; s.Report.Maker = "Hewlett-Packard"; s.Report.Chemistry = "Lithium-ion";
                    break;
            }

            // Orders the devices by the numeric value of their Kind enum.
            s.Devices.Sort(delegate(PnpItem a, PnpItem b) { return ((int)a.Kind).CompareTo((int)b.Kind); });
            // Runs last so Last reflects every edit above. Sample reads Last when it has to invent
            // a reading.
            s.Last = Parse.Merge(s, null, null);
            return s;
        }

        // --- Watching -----------------------------------------------------------

        /// <summary>One pretend poll.</summary>
        public static WatchSample Sample(DemoScenario sc, DateTime now, string trying, double secondsTrying, bool returned)
        {
            // Each poll builds a fresh snapshot, so nothing carries over between calls. Progress
            // comes only from trying, secondsTrying and returned.
            var sample = new WatchSample();
            sample.Time = now;
            sample.AcKnown = true; sample.OnAc = true;
            var s = Create(sc, now);

            PnpItem dev = s.PresentBatteries.Count > 0 ? s.PresentBatteries[0] : null;
            sample.DeviceListed = dev != null;
            // With no present battery, DeviceListed is false and Problem is 0.
            sample.Problem = dev != null ? dev.Problem : 0;

            // For Pack, trying "reseat" for 6.0 seconds counts as working, while 5.9 seconds or
            // trying "reset" does not. Ups and Zero, whose Cure is null, work only when the
            // snapshot already read a battery or returned is true.
            bool working = s.BatteryRead || returned || (trying != null && trying == Cure(sc) && secondsTrying >= 6);
            if (working)
            {
                sample.DeviceListed = true;
                sample.Problem = 0;
                sample.Present = true;
                // Takes the first laptop slot that holds a battery. Without one it invents a pack
                // from Last, falling back to 41 Wh design, 30 Wh full, 60% and 200 cycles, always
                // charging at 28.5 W. Pack always comes back at 12%.
                var reading = s.LaptopSlots.Find(delegate(SlotReading x) { return x.HasBattery; })
                    ?? Reading(s.Last.DesignWh ?? 41, s.Last.FullWh ?? 30, sc == DemoScenario.Pack ? 12 : (s.Last.Percent ?? 60), 11.6, 28.5, s.Last.Cycles ?? 200, s.Last.Name, s.Last.Maker);
                sample.Slot = reading;
                sample.Percent = reading.Percent;
                sample.Volts = reading.Volts;
                sample.Charging = reading.Charging;
            }
            return sample;
        }

        /// <summary>The laptop as found once the battery is back.</summary>
        public static Snapshot Returned(DemoScenario sc, DateTime now)
        {
            // Passing returned true guarantees that the sample is working and that sample.Slot is
            // set, which the steps below rely on.
            var s = Create(sc, now);
            var sample = Sample(sc, now, null, 0, true);
            // Every laptop battery device is replaced by one fresh, present, problem-free device
            // at the head of the list. Slots drop everything except UPS readings and gain the
            // sample's slot.
            s.Devices.RemoveAll(delegate(PnpItem d) { return d.Kind == DeviceKind.LaptopBattery; });
            s.Devices.Insert(0, Device(DeviceKind.LaptopBattery, "Microsoft ACPI-Compliant Control Method Battery", true, 0, now, 0));
            s.Slots.RemoveAll(delegate(SlotReading x) { return !x.Ups; });
            s.Slots.Add(sample.Slot);
            s.CmBatt = new DriverState { Name = "CmBatt", ServiceExists = true, StartType = 3, Running = true, FileExists = true, FileVersion = "10.0.26100.1" };
            // Without a percent from the sample, 50 is used. The value is cast to a byte for the
            // power status.
            s.Power = new PowerStatusFacts { Known = true, Ac = 1, Flag = 8, Percent = (byte)(sample.Percent ?? 50) };
            // Watt-hours become milliwatt-hours by multiplying by 1000, so 41.2 Wh gives 41200. A
            // missing value becomes 0.
            s.Kernel = new KernelBattery { Known = true, AcOnline = true, Present = true, MaxMWh = (long)((sample.Slot.FullWh ?? 0) * 1000), RemainingMWh = (long)((sample.Slot.RemainingWh ?? 0) * 1000) };
            s.Win32Batteries = 1; s.WmiLaptopBatteries = 1;
            // Recomputed because devices, slots, power and kernel all changed after Create had
            // merged.
            s.Last = Parse.Merge(s, null, null);
            return s;
        }
    }
}
