using System;
using System.Collections.Generic;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery
{
    /// <summary>
    /// One reading of the PC: everything Probe found (or Demo made up), in one object that
    /// Diagnose, the plan and the report read. Every part starts non-null, so a snapshot that
    /// could read nothing still diagnoses without null checks.
    /// </summary>
    internal sealed class Snapshot
    {
        public DateTime Taken;
        public DemoScenario Scenario;

        /// <summary>True for a demo snapshot; the report marks it "(demo data)".</summary>
        public bool Demo { get { return Scenario != DemoScenario.None; } }

        /// <summary>Null until read; its readers check for that.</summary>
        public MachineInfo Machine;

        /// <summary>Win32_ComputerSystem.PCSystemType: 1 desktop, 2 mobile, 0 not read.</summary>
        public int PcSystemType;
        public long[] Chassis = new long[0];
        public PowerStatusFacts Power = new PowerStatusFacts();
        public KernelBattery Kernel = new KernelBattery();
        public List<PnpItem> Devices = new List<PnpItem>();

        /// <summary>
        /// True unless Probe failed to read the device list, so a hand-built snapshot counts its
        /// Devices as read.
        /// </summary>
        public bool DevicesRead = true;
        public List<SlotReading> Slots = new List<SlotReading>();
        public DriverState CmBatt = new DriverState { Name = "CmBatt" };
        public DriverState HidBatt = new DriverState { Name = "HidBatt" };
        public DriverState CompBatt = new DriverState { Name = "Compbatt" };

        /// <summary>battc.sys, the battery class driver. Assumed there until Probe looks.</summary>
        public bool BattcFile = true;
        public string BattcVersion;
        public FirmwareFacts Firmware = new FirmwareFacts();
        public bool IconHiddenByPolicy;
        public int Win32Batteries;
        public int WmiLaptopBatteries;
        public int WmiUpsBatteries;

        /// <summary>What the event logs hold about the battery, in the order read.</summary>
        public List<TraceEvent> Traces = new List<TraceEvent>();
        public bool LogsRead;
        public DateTime? OldestLog;
        public ReportFacts Report = new ReportFacts();

        /// <summary>The last sign of the battery, from Parse.Merge.</summary>
        public LastSeen Last = new LastSeen();

        /// <summary>Laptop battery devices that are connected now.</summary>
        public List<PnpItem> PresentBatteries
        {
            get { return Devices.Where(x => x.Kind == DeviceKind.LaptopBattery && x.Present).ToList(); }
        }

        /// <summary>Laptop battery devices Windows remembers but that are not connected.</summary>
        public List<PnpItem> HiddenBatteries
        {
            get { return Devices.Where(x => x.Kind == DeviceKind.LaptopBattery && !x.Present).ToList(); }
        }

        public List<PnpItem> PresentUps
        {
            get { return Devices.Where(x => x.Kind == DeviceKind.UpsBattery && x.Present).ToList(); }
        }

        /// <summary>A USB UPS is connected: listed as a device, answering as a bay, or counted by WMI.</summary>
        public bool HasUps
        {
            get { return PresentUps.Count > 0 || Slots.Any(x => x.Ups) || WmiUpsBatteries > 0; }
        }

        public bool HasLid
        {
            get { return Devices.Any(x => x.Kind == DeviceKind.Lid && x.Present); }
        }

        public bool HasAdapter
        {
            get { return Devices.Any(x => x.Kind == DeviceKind.AcAdapter && x.Present); }
        }

        /// <summary>Every bay that is not a UPS.</summary>
        public List<SlotReading> LaptopSlots
        {
            get { return Slots.Where(x => !x.Ups).ToList(); }
        }

        /// <summary>
        /// A laptop battery is read right now. A bay that answers decides: with a pack it is read,
        /// opened and empty it is not, whatever WMI says. Without an answering bay, Windows' own
        /// status counts, but with a UPS connected only when WMI also lists a laptop battery,
        /// because the status would otherwise be the UPS.
        /// </summary>
        public bool BatteryRead
        {
            get
            {
                var bays = LaptopSlots;
                if (bays.Any(x => x.HasBattery)) return true;
                if (bays.Any(x => x.Opened)) return false;
                bool windows = Power.SaysBattery || (Kernel.Known && Kernel.Present);
                return windows && (!HasUps || WmiLaptopBatteries > 0);
            }
        }
    }

    /// <summary>
    /// GetSystemPowerStatus, as raw bytes: Ac 0 off, 1 on, 255 unknown; Flag 128 no battery, 255
    /// unknown; Percent 255 unknown.
    /// </summary>
    internal sealed class PowerStatusFacts
    {
        public bool Known;
        public byte Ac;
        public byte Flag;
        public byte Percent;

        public bool OnAc { get { return Known && Ac == 1; } }
        public bool OnBattery { get { return Known && Ac == 0; } }
        public bool FlagKnown { get { return Known && Flag != 255; } }
        public bool SaysBattery { get { return FlagKnown && (Flag & 128) == 0; } }
        public bool SaysNoBattery { get { return FlagKnown && (Flag & 128) != 0; } }

        public int? PercentValue
        {
            get { return Known && Percent <= 100 ? (int?)Percent : null; }
        }
    }

    /// <summary>
    /// SYSTEM_BATTERY_STATE: the power manager's sum of all batteries, capacities in mWh.
    /// </summary>
    internal sealed class KernelBattery
    {
        public bool Known;
        public bool Present;
        public bool AcOnline;
        public long MaxMWh;
        public long RemainingMWh;
    }

    /// <summary>One device of interest from the device list, present or remembered.</summary>
    internal sealed class PnpItem
    {
        public DeviceKind Kind;
        public string Name;
        public string Service;
        public bool Present;

        /// <summary>Device Manager's problem code, 0 for none.</summary>
        public int Problem;
        public string DriverProvider;
        public string DriverVersion;
        public string DriverInf;
        public DateTime? Installed;
        public DateTime? LastArrival;
        public DateTime? LastRemoval;

        public bool MicrosoftDriver
        {
            get { return DriverProvider != null && DriverProvider.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase); }
        }
    }

    /// <summary>
    /// One battery bay, asked directly through the battery class driver. Capacities in Wh,
    /// null where the bay gives no value.
    /// </summary>
    internal sealed class SlotReading
    {
        /// <summary>A UPS on USB (HID), or a short-term battery.</summary>
        public bool Ups;
        public bool Opened;

        /// <summary>The Windows error of the last failed call; 2 is "no battery in the bay".</summary>
        public int Error;
        public bool HasBattery;
        public string Name;
        public string Maker;
        public string Chemistry;
        public double? DesignWh;
        public double? FullWh;
        public double? RemainingWh;
        public double? Volts;

        /// <summary>Positive while charging, negative while discharging.</summary>
        public double? RateW;
        public int? Cycles;
        public bool Charging;
        public bool Discharging;
        public bool OnLine;
        public bool Critical;

        /// <summary>The bay reports capacity as a share, not in mWh (typical for a UPS).</summary>
        public bool Relative;
        public int? RelativePercent;

        /// <summary>
        /// The charge level: the relative figure for a relative bay, otherwise remaining over full
        /// capacity, capped at 100.
        /// </summary>
        public int? Percent
        {
            get
            {
                if (Relative) return RelativePercent;
                if (!RemainingWh.HasValue || !FullWh.HasValue || FullWh.Value <= 0) return null;
                return (int)Math.Round(Math.Min(100, RemainingWh.Value / FullWh.Value * 100));
            }
        }
    }

    /// <summary>One battery driver: its service entry, its file and whether it runs.</summary>
    internal sealed class DriverState
    {
        public string Name;
        public bool ServiceExists;

        /// <summary>The service Start value: 3 on demand, 4 disabled; null when not read.</summary>
        public int? StartType;

        /// <summary>Null when WMI did not say.</summary>
        public bool? Running;
        public bool FileExists;
        public string FileVersion;

        public bool Disabled { get { return StartType == 4; } }
    }

    /// <summary>What the firmware describes: the ACPI tables and the SMBIOS hardware list.</summary>
    internal sealed class FirmwareFacts
    {
        public bool TablesRead;
        public bool DescribesBattery;
        public bool SmbiosRead;
        public List<SmbiosBattery> Smbios = new List<SmbiosBattery>();
    }

    /// <summary>One SMBIOS type 22 (portable battery) entry. The serial number is never kept.</summary>
    internal sealed class SmbiosBattery
    {
        public string Maker;
        public string Name;
        public string Chemistry;
        public double? DesignWh;
        public double? DesignVolts;
    }

    /// <summary>
    /// powercfg's battery report: the laptop batteries it lists now (capacities added up) and
    /// the traces its history leaves.
    /// </summary>
    internal sealed class ReportFacts
    {
        public ReportState State;
        public string ErrorCode;
        public int Batteries;
        public string Name;
        public string Maker;
        public string Chemistry;
        public double? DesignWh;
        public double? FullWh;
        public int? Cycles;
        public List<TraceEvent> Traces = new List<TraceEvent>();
    }

    /// <summary>One dated sign of the battery, from a log, the report, the device history or this app.</summary>
    internal sealed class TraceEvent
    {
        public TraceEvent(DateTime time, TraceKind kind, string source, string text)
        {
            Time = time; Kind = kind; Source = source; Text = text;
        }

        public DateTime Time;
        public TraceKind Kind;

        /// <summary>"System log", "Device log", "Battery report", "Device history" or "This app".</summary>
        public string Source;
        public string Text;
        public int? Percent;
        public double? FullWh;
        public double? DesignWh;
        public double? RemainingWh;
        public int? Cycles;

        /// <summary>Only the day is known, not the moment (a weekly row, a device date).</summary>
        public bool Approximate;

        /// <summary>The battery device was deleted from Windows.</summary>
        public bool Removed;
    }

    /// <summary>The last sign of the battery and the last values it reported.</summary>
    internal sealed class LastSeen
    {
        public DateTime? When;
        public bool Approximate;
        public string Source;
        public int? Percent;
        public double? FullWh;
        public double? DesignWh;
        public int? Cycles;
        public string Name;
        public string Maker;
        public string Chemistry;

        /// <summary>Newest first.</summary>
        public List<TraceEvent> Traces = new List<TraceEvent>();

        /// <summary>The share of the design capacity lost: 1 - full / design.</summary>
        public double? Wear
        {
            get { return FullWh.HasValue && DesignWh.HasValue && DesignWh.Value > 0 ? 1 - FullWh.Value / DesignWh.Value : (double?)null; }
        }

        public bool HasAnything
        {
            get
            {
                return When.HasValue || Percent.HasValue || FullWh.HasValue || DesignWh.HasValue || Cycles.HasValue
                    || Name != null || Maker != null || Chemistry != null || Traces.Count > 0;
            }
        }
    }

    /// <summary>One possible cause, scored 0 to 100, with the reasons for and against it.</summary>
    internal sealed class CauseScore
    {
        public Cause Cause;
        public int Score;
        public List<string> Reasons = new List<string>();

        /// <summary>The score in words: 80 and up "Very likely", 55 "Likely", 30 "Possible", 12 "Unlikely".</summary>
        public string Word
        {
            get
            {
                if (Score >= 80) return "Very likely";
                if (Score >= 55) return "Likely";
                if (Score >= 30) return "Possible";
                if (Score >= 12) return "Unlikely";
                return "Very unlikely";
            }
        }

        public string Title
        {
            get
            {
                switch (Cause)
                {
                    case Cause.Pack: return "The battery pack is disconnected or dead";
                    case Cause.Disabled: return "The battery device is disabled or removed";
                    case Cause.Driver: return "A problem with the battery driver";
                    case Cause.Firmware: return "The laptop's firmware lost the battery";
                    default: return "No battery, by design";
                }
            }
        }
    }

    /// <summary>One line of "what was checked": its tone, what, the result and the detail.</summary>
    internal sealed class CheckLine
    {
        public CheckLine(Tone tone, string title, string value, string detail)
        {
            Tone = tone; Title = title; Value = value; Detail = detail;
        }

        public Tone Tone;
        public string Title;
        public string Value;
        public string Detail;
    }
}
