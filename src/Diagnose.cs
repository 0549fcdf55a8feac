/*
 * Turns an already-taken Snapshot and the user's Notes into one Diagnosis: a machine class, a
 * verdict with headline and summary, ranked causes, a five-node chain, check lines and UPS lines.
 * Run is the entry point. It sets Form first, then exactly one of Detected, Virtual, ByDesign or
 * MissingBattery sets Verdict, Tone, Headline and Summary. Only after that do BuildChain,
 * BuildChecks and BuildUps run, because they read Verdict, EmptyBay and NoBatteryNormal.
 * MissingBattery scores four causes, lets Modifiers shift them unless device evidence fixed them,
 * clamps and sorts them, and hands the top one to Words for the text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery
{
    /// <summary>
    /// Turns everything read from the laptop into a finding: what Windows
    /// sees, what the firmware reports, what the driver does, and a ranking
    /// of the likely causes. Pure value work, nothing touched here.
    ///
    /// When "no battery" is the normal state, the fallback chain is never
    /// shown as broken: a desktop has no lid switch, no AC adapter sensor
    /// and no battery bay on purpose.
    /// </summary>
    internal static class Diagnose
    {
        /// <summary>
        /// Invariant culture for every number and date formatted here, so text uses a dot decimal
        /// and English month names whatever the user's locale.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        /// <summary>
        /// Plain words for the device manager problem codes that matter here.
        /// Anything else gets the generic sentence.
        /// </summary>
        public static ProblemGroup GroupOf(int code)
        {
            // Sorts a problem code into the group that MissingBattery turns into base scores. 0
            // means no problem, and any code not listed, for example 10, 24 or 43, falls into the
            // Firmware group.
            switch (code)
            {
                case 0:  return ProblemGroup.None;
                // The disabled code has a group of its own, which gives MissingBattery fixed
                // scores with Cause.Disabled first.
                case CM.DISABLED: return ProblemGroup.Disabled;
                case 1: case 3: case 18: case 19: case 28: case 31: case 32:
                case 37: case 39: case 40: case 41: case 48: case 49: case 52:
                    return ProblemGroup.Driver;
                case 14: case 21: case 38: case 42: case 47: case 51: case 54:
                    return ProblemGroup.Restart;
                default: return ProblemGroup.Firmware;
            }
        }

        public static string CodeText(int code)
        {
            // The sentences start lowercase because callers put them after "code N: " or "Device
            // status: ", and Cap raises the first letter where one stands alone. Codes without a
            // text here, such as 47 or 54, get the generic sentence even though GroupOf still
            // sorts them.
            switch (code)
            {
                case 0:  return "no problem reported";
                case 1:  return "the device is not configured correctly";
                case 3:  return "the driver may be damaged, or Windows ran short of memory";
                case 10: return "the device cannot start";
                case 12: return "not enough free resources for the device";
                case 14: return "it needs a restart before it can work";
                case 18: return "its driver has to be reinstalled";
                case 19: return "its settings in the registry are damaged";
                case 21: return "Windows is still removing the device";
                case 22: return "the device is switched off in Device Manager";
                case 24: return "the device is not present or not working properly";
                case 28: return "no driver is installed for it";
                case 29: return "the firmware did not give the device what it needs";
                case 31: return "Windows cannot load the drivers it needs";
                case 32: return "the driver service is switched off";
                case 37: return "the driver failed to initialize";
                case 38: return "an old copy of the driver is still in memory";
                case 39: return "the driver is damaged or missing";
                case 40: return "the driver entry in the registry is wrong";
                case 41: return "the driver loaded but did not find the hardware";
                case 43: return "the device reported a problem and Windows stopped it";
                case 45: return "the device is not connected right now";
                case 48: return "Windows blocked the driver";
                case 52: return "the driver's signature could not be verified";
                default: return "Device Manager reports a problem";
            }
        }

        /// <summary>
        /// Formats the number invariantly, so 43 becomes "code 43".
        /// </summary>
        private static string Code(int code)
        {
            return "code " + code.ToString(C);
        }

        /// <summary>
        /// Null in gives null out, so callers can pass optional capacities straight into Join or
        /// Set, which drop nulls.
        /// </summary>
        public static string Wh(double? v)
        {
            if (!v.HasValue) return null;
            return Fmt.WattHours(v.Value);
        }

        /// <summary>
        /// Counts whole calendar days and ignores the time of day, so late yesterday to early today
        /// is one day. Zero or less, including a date after now, gives "today" and 1 gives
        /// "yesterday". 45 gives "45 days ago". 100 gives 100 / 30.44 = 3.3, rounded to "about 3
        /// months ago". 800 gives 800 / 365.25 = 2.19, shown as "about 2.2 years ago".
        /// </summary>
        public static string Ago(DateTime when, DateTime now)
        {
            var days = (now.Date - when.Date).TotalDays;
            if (days <= 0) return "today";
            if (days < 1.5) return "yesterday";
            if (days < 60) return days.ToString("0", C) + " days ago";
            if (days < 700) return "about " + Math.Round(days / 30.44).ToString("0", C) + " months ago";
            return "about " + (days / 365.25).ToString("0.#", C) + " years ago";
        }

        /// <summary>
        /// True when any reported case type value is in the portable list, and false for a null
        /// array. The two lists share no value, but an array holding several values can match both
        /// this and DesktopChassis.
        /// </summary>
        private static bool Portable(long[] chassis)
        {
            var c = new long[] { 8, 9, 10, 11, 12, 14, 30, 31, 32 };
            return chassis != null && chassis.Any(x => c.Contains(x));
        }

        /// <summary>
        /// Same test against the desktop list. Form only consults it after the portable signs have
        /// failed to decide.
        /// </summary>
        private static bool DesktopChassis(long[] chassis)
        {
            var d = new long[] { 3, 4, 5, 6, 7, 13, 15, 16, 17, 23, 24, 34, 35, 36 };
            return chassis != null && chassis.Any(x => d.Contains(x));
        }

        /// <summary>
        /// What kind of machine this is, from what Windows says about it.
        /// A tablet keyboard dock counts as portable: a battery is right there.
        /// </summary>
        public static FormFactor Form(Snapshot s, Notes n, out string reason)
        {
            // An explicit answer from the user overrides every hardware sign.
            if (n != null && n.IsLaptop.HasValue)
            {
                reason = "you said so";
                return n.IsLaptop == true ? FormFactor.Laptop : FormFactor.Desktop;
            }

            // Every hint is collected as a phrase before any decision, so the reason lists all
            // signs found, joined by commas.
            bool portable = Portable(s.Chassis);
            bool desktop = DesktopChassis(s.Chassis);
            var yes = new List<string>();
            if (portable) yes.Add("the case type is a laptop or tablet");
            if (s.PcSystemType == 2) yes.Add("the firmware calls it a mobile PC");
            if (s.HasLid) yes.Add("it has a lid switch");
            if (s.HasAdapter) yes.Add("it has an AC adapter sensor");
            if (s.PresentBatteries.Count > 0) yes.Add("it has a battery bay");
            if (s.Firmware.Smbios.Count > 0) yes.Add("the firmware lists a battery");

            // Either of the two strongest signs alone makes the machine a laptop.
            if (portable || s.PcSystemType == 2)
            {
                reason = string.Join(", ", yes.ToArray());
                return FormFactor.Laptop;
            }
            // Otherwise the four fitted-hardware signs are counted. A lid switch plus an AC
            // adapter sensor gives 2, which makes a laptop, while a lid switch alone gives 1.
            int score = (s.HasLid ? 1 : 0) + (s.HasAdapter ? 1 : 0) +
                (s.PresentBatteries.Count > 0 ? 1 : 0) + (s.Firmware.Smbios.Count > 0 ? 1 : 0);
            if (score >= 2)
            {
                reason = string.Join(", ", yes.ToArray());
                return FormFactor.Laptop;
            }
            // With a score of 1 the list holds exactly one phrase, because the case-type and
            // mobile-PC phrases only appear on paths that already returned. yes[0] is therefore
            // that single sign.
            if (score == 1)
            {
                reason = desktop ? "the case type is a desktop, but " + yes[0] : yes[0];
                return FormFactor.Unclear;
            }
            // With a score of 0, a machine without a desktop case type and with a PC type outside
            // 1, 3 and 4 stays Unclear rather than being called a desktop.
            if (!desktop && s.PcSystemType != 1 && s.PcSystemType != 3 && s.PcSystemType != 4)
            {
                reason = "the firmware does not say what kind of PC this is";
                return FormFactor.Unclear;
            }
            reason = "desktop case type, no lid switch, no AC adapter sensor, no battery bay";
            return FormFactor.Desktop;
        }

        /// <summary>
        /// The whole examination.
        /// </summary>
        public static Diagnosis Run(Snapshot s, Notes n)
        {
            // Null notes become an empty Notes, so every later read of n works. The out reason is
            // stored beside Form because ByDesign quotes it.
            if (n == null) n = new Notes();
            var d = new Diagnosis();
            string reason;
            d.Form = Form(s, n, out reason);
            d.FormReason = reason;

            // Exactly one branch sets the verdict, in this priority. A battery that was read
            // always wins. Next comes a virtual machine with no battery device, unless the user
            // said it is a laptop. Then a desktop, or an unclear machine with no battery device.
            // Everything else gets the missing-battery analysis, so an Unclear machine that lists
            // a battery device is treated as a laptop.
            if (s.BatteryRead) Detected(s, d);
            else if (s.Machine != null && s.Machine.IsVirtualMachine && s.PresentBatteries.Count == 0 && (n.IsLaptop != true)) Virtual(s, d);
            else if (d.Form == FormFactor.Desktop || (d.Form == FormFactor.Unclear && s.PresentBatteries.Count == 0)) ByDesign(s, d);
            else MissingBattery(s, n, d);

            // These three run after the verdict because they read Verdict, EmptyBay and
            // NoBatteryNormal to choose tones and wording.
            BuildChain(s, n, d);
            BuildChecks(s, d);
            BuildUps(s, d);
            return d;
        }

        private static void Detected(Snapshot s, Diagnosis d)
        {
            // Keeps only slots where a battery answered. b is the first of them and may be null,
            // since Run calls this on BatteryRead alone.
            var all = s.LaptopSlots.Where(x => x.HasBattery).ToList();
            var b = all.FirstOrDefault();

            // One empty bay next to a managed one is normal.
            d.EmptyBay = all.Count > 0 && s.LaptopSlots.Any(x => x.Opened && !x.HasBattery);

            // The firmware sees it, but Windows says nobody is home.
            bool lag = s.Kernel.Known ? (!s.Kernel.Present && !s.Power.SaysBattery) : s.Power.SaysNoBattery;

            // The battery answers at driver level while Windows' status still denies one. With
            // kernel data the test is "no combined battery and no battery in the power status".
            // Without kernel data, only the explicit no-battery flag counts. This verdict returns
            // before any level or wear is worked out.
            if (lag)
            {
                d.Verdict = Verdict.WindowsLag;
                d.Tone = Tone.Warn;
                d.Likelihood = "Likely";
                d.Headline = "The battery answers, but Windows' power status doesn't show it";
                d.Summary = "The battery bay answers the driver" + (b != null && b.Percent.HasValue ? " (" + b.Percent.Value + "%)" : "") +
                    ", yet Windows still says there is no battery. The pack and the firmware work, so a full restart (Restart, not Shut down) is the first thing to try.";
                return;
            }

            // Capacities are summed over all answering packs. Total returns null when no pack
            // reports a value, so a missing reading is never counted as zero.
            var full = Total(all, x => x.FullWh);
            var design = Total(all, x => x.DesignWh);
            var remaining = Total(all, x => x.RemainingWh);
            // With two or more packs the level is remaining over full: 20 of 40 Wh plus 10 of 20
            // Wh gives 30 / 60 = 50%, and Min caps it at 100%. Otherwise the first pack's own
            // percentage is used. Only without that does the Windows percentage count, and it is
            // skipped when a UPS is present because that figure may belong to the UPS.
            int? level = all.Count > 1 && full.HasValue && remaining.HasValue && full.Value > 0.05
                ? (int?)Math.Round(Math.Min(1.0, remaining.Value / full.Value) * 100)
                : b != null && b.Percent.HasValue ? b.Percent.Value
                : (!s.HasUps ? s.Power.PercentValue : null);

            // Any charging pack counts. Only when no pack answers does the 8 bit of the Windows
            // battery flag decide, and only if that flag was read.
            bool charging = all.Any(x => x.Charging) || (all.Count == 0 && s.Power.FlagKnown && (s.Power.Flag & 8) != 0);
            // Less than a tenth of the design capacity left counts as worn out.
            bool worn = all.Count > 0 && design.HasValue && full.HasValue && design.Value > 5 && full.Value < design.Value * 0.1;

            // A level of 0 or below, or a worn-out pack, leads here. Design 50 Wh with full 4 Wh
            // is below the 5 Wh tenth and counts as worn out. A design of 5 Wh or less never
            // counts as worn.
            if ((level.HasValue && level.Value <= 0) || worn)
            {
                d.Verdict = Verdict.DetectedAtZero;
                // A worn pack, or one not charging, is Bad. A 0% pack that is charging is only a
                // warning.
                d.Tone = worn || !charging ? Tone.Bad : Tone.Warn;
                d.Likelihood = worn ? "Very likely" : charging ? "Possible" : "Likely";
                d.Headline = worn ? "The battery is detected, but it is worn out"
                    : charging ? "The battery is detected at 0% and charging"
                    : "The battery is detected, but stuck at 0%";
                // The capacity sentence needs both summed figures; otherwise it is empty.
                string health = design.HasValue && full.HasValue
                    ? " It holds " + Wh(full) + " of the " + Wh(design) + " it had when new." : "";
                if (worn)
                    d.Summary = "Windows sees the battery, so nothing is disconnected." + health
                        + " With less than a tenth of its capacity left, it cannot run the laptop; a replacement is the only lasting fix.";
                else if (charging)
                    d.Summary = "Windows sees the battery and it is charging. A deeply empty battery can stay at 0% for a while: leave it on the charger for at least an hour, then look again." + health;
                else
                    d.Summary = "Windows sees the battery, but it stays at 0% and does not take a charge" + (s.Power.OnAc ? " although the charger is connected" : "") +
                        ". Either the charger side fails or the cells are deeply discharged or dead." + health + " Try another charger and a power reset first.";
                // Returning here leaves Worn and NotCharging at their defaults for this verdict.
                return;
            }

            // Likelihood stays unset for a healthy battery.
            d.Verdict = Verdict.Detected;
            d.Tone = Tone.Good;
            d.Headline = "The battery is detected" + (level.HasValue ? ": " + level.Value + "%" : "");
            // Needs the charger on, no pack charging and a level below 95%. 80% on the charger
            // with nothing charging is flagged; 96% is not.
            d.NotCharging = s.Power.OnAc && !charging && level.HasValue && level.Value < 95;
            if (d.NotCharging)
                d.Summary = "Every link from the pack to Windows works. The charger is connected but the battery is not charging; that is a different problem, and Charging Doctor is the app for it.";
            else
                d.Summary = "Every link from the pack to Windows works, so there is nothing to fix here." +
                    (s.IconHiddenByPolicy ? " The battery icon is missing from the taskbar because a policy hides it on this PC."
                    : " If only the battery icon is missing from the taskbar, look in the hidden icons area and in the taskbar settings.");
            // A milder test than worn-out: under 60% of design. 29 of 50 Wh is worn, 31 of 50 Wh
            // is not. Packs under a tenth already returned above.
            d.Worn = design.HasValue && full.HasValue && design.Value > 5 && full.Value < design.Value * 0.6;
            if (d.Worn) d.Summary += " It is worn, though: it holds " + Wh(full) + " of the " + Wh(design) + " it had when new.";
            // EmptyBay was set at the top, before the lag check.
            if (d.EmptyBay) d.Summary += " One more battery bay is empty; that is normal if this laptop takes two packs and you use one.";
        }

        /// <summary>
        /// Sums only the values that exist. An empty list, or a list of only nulls, gives null
        /// rather than 0, and callers test that with HasValue.
        /// </summary>
        private static double? Total(IEnumerable<SlotReading> list, Func<SlotReading, double?> get)
        {
            var vals = list.Select(get).Where(x => x.HasValue).Select(x => x.Value).ToList();
            if (vals.Count == 0) return null;
            return vals.Sum();
        }

        /// <summary>
        /// Adds a single ByDesign cause, so the cause list is not empty for this verdict.
        /// </summary>
        private static void Virtual(Snapshot s, Diagnosis d)
        {
            d.Verdict = Verdict.VirtualMachine;
            d.Tone = Tone.Info;
            d.Likelihood = "Very likely";
            d.Headline = "A virtual machine: no battery is normal";
            d.Summary = "This Windows runs inside a virtual machine that has no battery of its own, so "
                + "\u201cNo battery is detected\u201d is expected here. Run the app on the laptop itself, or open the demo.";
            d.Causes.Add(new CauseScore { Cause = Cause.ByDesign, Score = 95, Reasons = { "The computer model is a virtual machine" } });
        }

        private static void ByDesign(Snapshot s, Diagnosis d)
        {
            // True when Windows keeps a hidden battery device or the history ever saw a battery.
            // It lowers certainty and adds the moved-drive sentence.
            bool was = s.HiddenBatteries.Count > 0 || s.Last.Traces.Any(t => t.Kind == TraceKind.Seen);
            d.Verdict = Verdict.ByDesign;
            d.Tone = Tone.Info;
            bool unclear = d.Form == FormFactor.Unclear;
            d.Likelihood = unclear || was ? "Likely" : "Very likely";
            d.Headline = unclear ? "This is probably not a laptop: no battery is normal" : "This looks like a desktop: no battery is normal";
            d.Summary = "Found: " + d.FormReason + ". A PC like this runs from the wall only, so "
                + "\u201cNo battery is detected\u201d is not a fault."
                + (s.HasUps ? " A USB UPS is connected; it is shown separately below and is not a laptop battery." : "")
                + (was ? " Windows does remember a laptop battery from earlier: that happens when a drive was moved here from a laptop." : "")
                + " If this is a laptop after all, tell the app and it will look for the missing battery.";
            // 95 for a clear desktop without battery history, 65 when the form is unclear or a
            // battery was seen before.
            var cs = new CauseScore { Cause = Cause.ByDesign, Score = (unclear || was) ? 65 : 95 };
            cs.Reasons.Add("Found: " + d.FormReason);
            d.Causes.Add(cs);
        }

        private static void MissingBattery(Snapshot s, Notes n, Diagnosis d)
        {
            // Puts devices with a nonzero problem code first, so a faulty device is described if
            // there is one. dev is null when Windows lists no battery device.
            var dev = s.PresentBatteries.OrderByDescending(x => x.Problem == 0 ? 0 : 1).FirstOrDefault();
            var slots = s.LaptopSlots;
            bool emptyBay = slots.Any(x => x.Opened && !x.HasBattery);
            // Needs an empty bay, and every opened slot must have failed with an error other than
            // 2 or 0. One opened slot with error 3 and no battery gives true. Error 2 is the plain
            // empty answer and gives false.
            bool slotErrors = emptyBay && slots.All(x => !x.Opened || (x.Error != 2 && x.Error != 0));
            // No device, or a device with code 0, gives None. The problem-code branches below
            // therefore only run with dev set, and may read dev.Problem.
            var group = dev != null ? GroupOf(dev.Problem) : ProblemGroup.None;
            // Counts as broken if the service, CmBatt.sys or battc.sys is missing.
            bool driverBroken = !s.CmBatt.ServiceExists || !s.CmBatt.FileExists || !s.BattcFile;
            bool disabled = s.CmBatt.Disabled;
            var removal = s.Last.Traces.FirstOrDefault(t => t.Removed);
            // A removal trace within 45 days of the snapshot only counts when no device is listed
            // now. It raises the Disabled cause in the last branch.
            bool recentlyRemoved = dev == null && removal != null && (s.Taken - removal.Time).TotalDays <= 45;

            var pack = new CauseScore { Cause = Cause.Pack };
            var off = new CauseScore { Cause = Cause.Disabled };
            var driver = new CauseScore { Cause = Cause.Driver };
            var fw = new CauseScore { Cause = Cause.Firmware };
            // The disabled and driver branches set this. Their scores then stay as written,
            // because Modifiers is skipped.
            bool fixedScores = false;

            // The first matching branch sets all four base scores. They are tried in this order:
            // device disabled; driver broken, service disabled or driver-group code; restart-group
            // code; any other code; empty bay; bay errors; driver known not running; plain listed
            // device; and last, no device at all.
            if (group == ProblemGroup.Disabled)
            {
                fixedScores = true;
                off.Score = 95; pack.Score = 15; fw.Score = 10; driver.Score = 8;
                off.Reasons.Add("Device Manager reports code 22: the battery device is switched off");
                pack.Reasons.Add("Nothing points to it so far; it can only be checked once the device is on again");
                fw.Reasons.Add("The firmware does report a battery bay");
                driver.Reasons.Add("The driver is not in use while the device is off");
            }
            else if (disabled || driverBroken || group == ProblemGroup.Driver)
            {
                fixedScores = true;
                driver.Score = 90; pack.Score = 18; fw.Score = 15; off.Score = 4;
                // Each reason is added only when its own test is true, so the list names exactly
                // the failures found.
                if (disabled) driver.Reasons.Add("The CmBatt driver service is switched off (start type 4)");
                if (!s.CmBatt.ServiceExists) driver.Reasons.Add("The CmBatt driver service is missing from Windows");
                if (!s.CmBatt.FileExists) driver.Reasons.Add("CmBatt.sys is missing from the Windows drivers folder");
                if (!s.BattcFile) driver.Reasons.Add("battc.sys is missing from the Windows drivers folder");
                if (group == ProblemGroup.Driver) driver.Reasons.Add("The battery device has " + Code(dev.Problem) + ": " + CodeText(dev.Problem));
                pack.Reasons.Add("Nothing points to it so far; it can only be checked once the driver works");
                fw.Reasons.Add(dev != null ? "The firmware does report a battery bay" : "Nothing points to it so far; it can only be checked once the driver works");
                off.Reasons.Add("The battery device is not disabled");
            }
            else if (group == ProblemGroup.Restart)
            {
                fw.Score = 72; driver.Score = 28; pack.Score = 22; off.Score = 3;
                fw.Reasons.Add("The battery device has " + Code(dev.Problem) + ": " + CodeText(dev.Problem) + ". A restart or power reset usually clears that");
                driver.Reasons.Add("Possible if the code stays after a restart");
                pack.Reasons.Add("Can only be checked once the device starts");
                off.Reasons.Add("The battery device is not disabled");
            }
            else if (group == ProblemGroup.Firmware)
            {
                // Codes outside the driver and restart lists land here. Firmware 62 and pack 46
                // are close enough for Modifiers to reorder them: a No to running unplugged adds
                // 14 to the pack and a No to the BIOS question adds 16, so the pack ends at 76
                // against 62.
                fw.Score = 62; pack.Score = 46; driver.Score = 36; off.Score = 3;
                fw.Reasons.Add("The battery device has " + Code(dev.Problem) + ": " + CodeText(dev.Problem));
                pack.Reasons.Add("A pack that answers with nonsense can also stop the device from starting");
                driver.Reasons.Add("The driver is there, but the device does not start with it");
                off.Reasons.Add("The battery device is not disabled");
            }
            else if (dev != null && emptyBay && !slotErrors)
            {
                // A bay that answers "empty" without errors, with device, driver and firmware
                // working, puts the pack first.
                pack.Score = 78; fw.Score = 42; driver.Score = 8; off.Score = 2;
                pack.Reasons.Add("The firmware, the device and the driver work, but the battery bay says it is empty");
                fw.Reasons.Add("The laptop's power controller can lose a good pack until a power reset");
                driver.Reasons.Add("The driver answers, so it is loaded and working");
                off.Reasons.Add("The battery device is switched on");
            }
            else if (dev != null && slotErrors)
            {
                pack.Score = 60; fw.Score = 50; driver.Score = 20; off.Score = 2;
                // Quotes the error of the first opened slot. slotErrors needs an empty opened bay,
                // so at least one exists.
                pack.Reasons.Add("The bay is there, but asking it ends in an error (" + slots.First(x => x.Opened).Error.ToString(C) + ")");
                fw.Reasons.Add("The firmware may be answering with errors until a power reset");
                driver.Reasons.Add("The driver is loaded");
                off.Reasons.Add("The battery device is switched on");
            }
            else if (dev != null && s.CmBatt.Running == false)
            {
                // Running is nullable. Only a known "not running" picks this branch; an unknown
                // state falls through to the plain listed-device branch.
                driver.Score = 66; fw.Score = 34; pack.Score = 34; off.Score = 3;
                driver.Reasons.Add("The battery device is listed, but the CmBatt driver is not running");
                fw.Reasons.Add("Possible if a power reset was never done");
                pack.Reasons.Add("Can only be checked once the driver runs");
                off.Reasons.Add("The battery device is not disabled");
            }
            else if (dev != null)
            {
                pack.Score = 60; fw.Score = 45; driver.Score = 20; off.Score = 2;
                pack.Reasons.Add("The battery device is there, but no pack is read through it");
                fw.Reasons.Add("The laptop's power controller can lose a good pack until a power reset");
                driver.Reasons.Add("The device reports no driver problem");
                off.Reasons.Add("The battery device is not disabled");
            }
            else
            {
                // Nothing at all right now: a pack just removed, or none connected.
                fw.Score = 60; pack.Score = 57; driver.Score = 12;
                // A recent removal lifts Disabled to 50, still below firmware at 60 and pack at 57
                // before Modifiers adjust them.
                off.Score = recentlyRemoved ? 50 : 6;
                fw.Reasons.Add("The firmware reports no battery bay right now, although this is a laptop");
                pack.Reasons.Add("Some laptops hide the battery device when no pack answers");
                driver.Reasons.Add("Windows has no battery device to load a driver for");
                // removal is non-null here because recentlyRemoved requires it.
                off.Reasons.Add(recentlyRemoved ? "The battery device was deleted from Windows on " + Day(removal.Time) : "A disabled device would still be listed");
                if (s.HiddenBatteries.Count > 0) pack.Reasons.Add("Windows remembers a battery device that is not there any more");
            }

            // Modifiers may push scores below 0 or above 100; the clamp below handles that.
            if (!fixedScores)
                Modifiers(s, n, pack, off, driver, fw, dev != null, emptyBay);

            // Clamps every score into 2..96. On battery power with a BIOS Yes, the no-device
            // branch gives firmware 60 + 28 + 10 = 98, which becomes 96, and pack 57 - 45 - 35 =
            // -23, which becomes 2.
            foreach (var c in new[] { pack, off, driver, fw }) c.Score = Math.Max(2, Math.Min(96, c.Score));
            // Added in the order pack, firmware, driver, disabled and then sorted descending. LINQ
            // ordering is stable, so on equal scores the pack stays ahead of firmware, firmware
            // ahead of driver, and so on.
            d.Causes.AddRange(new[] { pack, fw, driver, off }.OrderByDescending(c => c.Score));
            var top = d.Causes[0];
            // Causes holds exactly the four scores here, so index 0 is the top cause, and its Word
            // becomes the likelihood.
            d.Likelihood = top.Word;
            d.Tone = Tone.Bad;
            // Words chooses verdict, headline and summary from the top cause alone.
            Words(s, d, top.Cause, dev, emptyBay, n);
        }

        /// <summary>
        /// What the power state, the user's own answers and the battery history
        /// add or take away.
        /// </summary>
        private static void Modifiers(Snapshot s, Notes n, CauseScore pack, CauseScore off, CauseScore driver, CauseScore fw, bool deviceListed, bool emptyBay)
        {
            // Measured battery power takes precedence. The user's Yes answer only applies when the
            // laptop is not on battery right now. Trace for the no-device branch on battery:
            // firmware 60 + 28 = 88, pack 57 - 45 = 12.
            if (s.Power.OnBattery)
            {
                pack.Score -= 45;
                fw.Score += 28;
                fw.Reasons.Add("The laptop runs without mains power right now, so the pack delivers energy but doesn't report itself");
                pack.Reasons.Add("Speaks against it: the laptop is running without mains power");
            }
            else if (n.RunsUnplugged == Answer.Yes)
            {
                pack.Score -= 40;
                fw.Score += 25;
                fw.Reasons.Add("You said the laptop runs without the charger: the pack works but doesn't report itself");
                pack.Reasons.Add("Speaks against it: you said the laptop runs without the charger");
            }

            // Checked apart from the branch above. A No answer never coincides with the Yes path,
            // but it can coincide with measured battery power.
            if (n.RunsUnplugged == Answer.No)
            {
                pack.Score += 14;
                pack.Reasons.Add("You said the laptop turns off without the charger");
            }

            // Moves weight between pack and driver. Yes takes 35 from the pack and adds 38 to the
            // driver, so a plain listed device with pack 60 and driver 20 ends at 25 and 58.
            if (n.BiosSees == Answer.Yes)
            {
                pack.Score -= 35;
                driver.Score += 38;
                fw.Score += 10;
                driver.Reasons.Add("You said the BIOS setup shows the battery, so the fault is between the firmware and Windows");
                pack.Reasons.Add("Speaks against it: you said the BIOS setup shows the battery");
            }
            else if (n.BiosSees == Answer.No)
            {
                pack.Score += 16;
                driver.Score -= 15;
                pack.Reasons.Add("You said the BIOS setup doesn't show a battery either, so Windows is not the cause");
                driver.Reasons.Add("Speaks against it: the BIOS setup doesn't show the battery either");
            }

            // A pack already well worn is more likely the thing that died now.
            if (s.Last.Wear.HasValue && s.Last.Wear.Value >= 0.5)
            {
                pack.Score += 8;
                pack.Reasons.Add("It was already worn: " + Wh(s.Last.FullWh) + " of " + Wh(s.Last.DesignWh) + " at the last reading");
            }

            // 800 or more charge cycles at the last reading adds 5.
            if (s.Last.Cycles.HasValue && s.Last.Cycles.Value >= 800)
            {
                pack.Score += 5;
                pack.Reasons.Add(s.Last.Cycles.Value.ToString(C) + " charge cycles at the last reading");
            }

            // A pack left near zero too long is a classic last thing to die.
            if (s.Last.When.HasValue && s.Last.Percent.HasValue && s.Last.Percent.Value <= 5 && (s.Taken - s.Last.When.Value).TotalDays >= 2)
            {
                // Needs a last reading at 5% or less taken at least two days before the snapshot.
                // A low reading from today adds nothing.
                pack.Score += 6;
                pack.Reasons.Add("Its last reading was " + s.Last.Percent.Value + "%: a pack left empty can discharge too deeply to wake up");
            }

            // Only problem traces whose source is exactly "System log" count, compared
            // case-sensitively.
            if (s.Last.Traces.Any(t => t.Kind == TraceKind.Problem && t.Source == "System log"))
            {
                pack.Score += 5;
                pack.Reasons.Add("Windows logged a battery that answered with errors");
            }

            // What the owner already tried.
            if (n.WasTried("reset")) { fw.Score -= 25; pack.Score += 8; fw.Reasons.Add("Speaks against it: you tried a power reset without a change"); }
            if (n.WasTried("reinstall")) { driver.Score -= 18; driver.Reasons.Add("Speaks against it: reinstalling the device changed nothing"); }
            // A plain restart lowers firmware slightly. A reseat adds only a reason, with no score
            // change.
            if (n.WasTried("restart")) { fw.Score -= 5; }
            if (n.WasTried("reseat")) pack.Reasons.Add("You reseated the pack without a change, so a dead pack is more likely than a loose one");
        }

        /// <summary>
        /// Day number, abbreviated month name and four-digit year, in invariant culture.
        /// </summary>
        private static string Day(DateTime t) { return t.ToString("d MMM yyyy", C); }

        private static void Words(Snapshot s, Diagnosis d, Cause top, PnpItem dev, bool emptyBay, Notes n)
        {
            // This last-seen sentence is appended to every summary below. It is empty when the
            // history has no time.
            string last = s.Last.When.HasValue
                ? " The battery was last seen " + Ago(s.Last.When.Value, s.Taken) + (s.Last.Percent.HasValue ? ", at " + s.Last.Percent.Value + "%" : "") + "."
                : "";
            switch (top)
            {
                // Disabled without a listed device can only come from the no-device branch, where
                // a recent removal raised it. dev therefore picks between the disabled and the
                // removed wording.
                case Cause.Disabled:
                    d.Verdict = Verdict.DeviceDisabled;
                    if (dev != null)
                    {
                        d.Headline = "The battery device is disabled in Windows";
                        d.Summary = "The laptop's firmware reports the battery, but its device is switched off in Device Manager (code 22), so Windows doesn't read it. Enabling it again is quick and free." + last;
                    }
                    else
                    {
                        d.Headline = "The battery device was removed from Windows";
                        d.Summary = "The battery device was deleted from Windows recently. Device Manager can find it again with "
                            + "\u201cScan for hardware changes\u201d; a restart does the same." + last;
                    }
                    break;
                case Cause.Driver:
                    d.Verdict = Verdict.DriverProblem;
                    d.Headline = "A driver problem keeps Windows from reading the battery";
                    d.Summary = (dev != null && dev.Problem != 0 ? "The battery device has " + Code(dev.Problem) + ": " + CodeText(dev.Problem) + ". " : "")
                        + "The battery driver (CmBatt) is part of Windows, so it is repaired with Windows itself. Never download battery drivers from driver sites." + last;
                    break;
                case Cause.Firmware:
                    d.Verdict = Verdict.FirmwareHiccup;
                    // The headline credits the pack when the laptop runs on battery now or the
                    // user said it runs unplugged. Otherwise it names where the report stops.
                    d.Headline = (s.Power.OnBattery || n.RunsUnplugged == Answer.Yes)
                        ? "The battery works, but the laptop doesn't report it"
                        : (dev == null ? "The laptop's firmware doesn't report a battery" : "The battery device doesn't start properly");
                    d.Summary = (s.Power.OnBattery ? "The laptop is running without mains power, so the pack is delivering energy. "
                        : dev == null ? "Windows isn't told about any battery, so the break is below Windows. "
                        : dev.Problem != 0 ? "The battery device has " + Code(dev.Problem) + ": " + CodeText(dev.Problem) + ". "
                        : "The battery device is there, but the battery doesn't report through it. ")
                        + "The laptop's power controller may have lost the battery: start with a power reset, it costs nothing." + last;
                    break;
                default:
                    d.Verdict = Verdict.PackMissing;
                    d.Headline = "The battery is disconnected or dead";
                    d.Summary = (dev != null && emptyBay ? "Windows, the driver and the firmware work, but no battery answers in the bay. " : "No battery answers. ")
                        + "The pack has come loose, its cable or connector has failed, or it is dead. Do a power reset and reseat it before you buy a new one." + last;
                    break;
            }
            // Applies whatever the verdict: with a UPS connected, the percentage Windows shows is
            // treated as the UPS's.
            if (s.HasUps && s.Power.SaysBattery)
                d.Summary += " Careful: the " + (s.Power.PercentValue.HasValue ? s.Power.PercentValue.Value + "% " : "charge level ")
                    + "Windows shows is the USB UPS, not the laptop battery.";
        }

        /// <summary>
        /// The five things that have to work before Windows shows a battery,
        /// each marked where the chain says it matters.
        /// </summary>
        private static void BuildChain(Snapshot s, Notes n, Diagnosis d)
        {
            // The node order is fixed. The BreakIndex values 0 to 4 below mean pack, firmware,
            // device, driver and status.
            var pack = new ChainNode("Battery pack", Glyphs.Battery);
            var firmware = new ChainNode("Laptop firmware", Glyphs.Processor);
            var device = new ChainNode("Battery device", Glyphs.Computer);
            var driver = new ChainNode("Battery driver", Glyphs.Settings);
            var status = new ChainNode("Windows power status", Glyphs.Display);
            d.Chain.AddRange(new[] { pack, firmware, device, driver, status });

            // Same device choice as MissingBattery, problem codes first, so the chain and the
            // causes describe the same device.
            var dev = s.PresentBatteries.OrderByDescending(x => x.Problem == 0 ? 0 : 1).FirstOrDefault();
            var hidden = s.HiddenBatteries.FirstOrDefault();
            var bay = s.LaptopSlots.FirstOrDefault(x => x.HasBattery);
            bool emptyBay = s.LaptopSlots.Any(x => x.Opened && !x.HasBattery);
            // Valid only because Run set the verdict first. It turns Bad into Neutral where no
            // battery is expected.
            bool noBatteryIsNormal = d.NoBatteryNormal;

            // A removal date wins over an arrival date. Without a hidden device or any date the
            // text is null, and Set drops it.
            string when = hidden != null && hidden.LastRemoval.HasValue ? "Gone since " + Day(hidden.LastRemoval.Value)
                : hidden != null && hidden.LastArrival.HasValue ? "Last connected " + Day(hidden.LastArrival.Value) : null;

            // The first matching case sets the node: a real bay reading, a battery read another
            // way, an expected absence, battery power without readings, an empty bay, or nothing
            // to ask.
            if (bay != null)
                pack.Set(d.Verdict == Verdict.DetectedAtZero ? Tone.Bad : Tone.Good, bay.Percent.HasValue ? "Answers: " + bay.Percent.Value + "%" : "Answers",
                    bay.Volts.HasValue ? bay.Volts.Value.ToString("0.0", C) + " V" : null, bay.FullWh.HasValue ? "Holds " + Wh(bay.FullWh) + (bay.DesignWh.HasValue ? " of " + Wh(bay.DesignWh) : "") : null);
            else if (s.BatteryRead) pack.Set(Tone.Good, "Answers", "Read through Windows");
            else if (noBatteryIsNormal) pack.Set(Tone.Neutral, "None expected", d.Verdict == Verdict.VirtualMachine ? "Virtual machine" : "Wall power only");
            else if (s.Power.OnBattery) pack.Set(Tone.Warn, "Powers the laptop", "But gives no readings");
            else if (emptyBay) pack.Set(Tone.Bad, "No answer", "The bay says it is empty", "Loose, or dead");
            else pack.Set(Tone.Neutral, "Can't be asked", "Windows has no working way to reach it");

            // A listed battery device means the firmware reports a bay, whatever the device's
            // problem code.
            if (dev != null)
                firmware.Set(Tone.Good, "Reports a battery bay", s.HasAdapter ? "AC adapter sensor found" : null, s.Firmware.Smbios.Count > 0 ? "Lists a battery pack" : null);
            else if (noBatteryIsNormal)
                firmware.Set(Tone.Neutral, "Reports no battery", s.Firmware.Smbios.Count == 0 && s.Firmware.SmbiosRead ? "No battery in its hardware list" : null,
                    s.Firmware.TablesRead && s.Firmware.DescribesBattery ? "Generic battery entry, switched off" : (s.Firmware.TablesRead ? "No battery in its ACPI tables" : null));
            else if (s.BatteryRead) firmware.Set(Tone.Good, "Reports the battery");
            else firmware.Set(Tone.Bad, "Reports no battery", s.Firmware.TablesRead && s.Firmware.DescribesBattery ? "Knows a bay, says it is off" : null,
                s.Firmware.Smbios.Count > 0 ? "Its hardware list names a pack" : null);

            // A working device shows the bay count only when there is more than one.
            if (dev != null && dev.Problem == 0)
                device.Set(Tone.Good, "Listed and working", "PNP0C0A, no problem code", s.PresentBatteries.Count > 1 ? s.PresentBatteries.Count + " battery bays" : null);
            else if (dev != null)
                device.Set(Tone.Bad, dev.Problem == CM.DISABLED ? "Disabled (code 22)" : "Problem (code " + dev.Problem + ")", Cap(CodeText(dev.Problem)));
            else if (s.BatteryRead) device.Set(Tone.Good, "Working");
            else device.Set(Tone.Neutral, hidden != null ? "Hidden, not connected" : "Not listed",
                noBatteryIsNormal ? "Nothing to list" : "Windows isn't told about one", hidden != null ? when : null);

            // Cases in order: missing files, a disabled service, a driver-group code, a running
            // driver, a known stop while a working device gives no battery, and last the on-demand
            // default.
            bool driverBroken = !s.CmBatt.ServiceExists || !s.CmBatt.FileExists || !s.BattcFile;
            if (driverBroken)
                driver.Set(noBatteryIsNormal ? Tone.Neutral : Tone.Bad, "Files missing",
                    !s.CmBatt.FileExists ? "CmBatt.sys not found" : (!s.BattcFile ? "battc.sys not found" : "CmBatt service not found"));
            else if (s.CmBatt.Disabled)
                driver.Set(noBatteryIsNormal ? Tone.Neutral : Tone.Bad, "Switched off", "CmBatt start type: disabled");
            else if (dev != null && GroupOf(dev.Problem) == ProblemGroup.Driver)
                driver.Set(Tone.Bad, "Not loaded", "Code " + dev.Problem, Provider(dev));
            else if (s.CmBatt.Running == true)
                driver.Set(Tone.Good, "Running", "CmBatt " + s.CmBatt.FileVersion, dev != null ? Provider(dev) : null);
            else if (dev != null && dev.Problem == 0 && s.CmBatt.Running == false && !s.BatteryRead)
                driver.Set(Tone.Bad, "Not running", "CmBatt is installed");
            else driver.Set(Tone.Neutral, "Ready, not needed", "CmBatt is installed and starts on demand");

            // Prefers the UPS warning when Windows shows a battery that was not read from the
            // laptop. Kernel presence alone also counts as showing a battery.
            var pct = s.Power.PercentValue;
            if (s.HasUps && s.Power.SaysBattery && !s.BatteryRead)
                status.Set(Tone.Warn, "Shows the UPS" + (pct.HasValue ? ": " + pct.Value + "%" : ""), "Not the laptop battery");
            else if (s.Power.SaysBattery || (s.Kernel.Known && s.Kernel.Present))
                status.Set(Tone.Good, pct.HasValue ? "Shows " + pct.Value + "%" : "Shows a battery", s.Power.OnAc ? "Charger connected" : s.Power.OnBattery ? "On battery" : null);
            else if (s.Power.SaysNoBattery)
                status.Set(noBatteryIsNormal ? Tone.Neutral : Tone.Bad, "No battery", "Battery flag 128", s.Win32Batteries == 0 ? "Win32_Battery: none" : null);
            else status.Set(Tone.Neutral, "Unknown", "Windows returned no status");

            // Windows lag breaks at 4, the status node. For missing verdicts: disabled is 2,
            // driver is 3, pack is 0, and firmware is 1 without a device or 2 with one.
            // DetectedAtZero points at the pack; every other verdict keeps -1.
            if (d.Verdict == Verdict.WindowsLag) d.BreakIndex = 4;
            else if (d.Missing)
            {
                d.BreakIndex = d.Verdict == Verdict.DeviceDisabled ? 2 : (d.Verdict == Verdict.DriverProblem ? 3 : (d.Verdict == Verdict.PackMissing ? 0 : (dev == null ? 1 : 2)));
                // Nodes after the break go from Bad to Neutral, matching the causes that can only
                // be checked once the earlier link works. Earlier nodes keep their tone.
                for (int i = d.BreakIndex + 1; i < d.Chain.Count; i++) if (d.Chain[i].Tone == Tone.Bad) d.Chain[i].Tone = Tone.Neutral;
                // A Warn at the break is kept, so the pack's "Powers the laptop" warning stays a
                // warning. A Good or Neutral node at the break becomes Bad.
                if (d.Chain[d.BreakIndex].Tone != Tone.Bad && d.Chain[d.BreakIndex].Tone != Tone.Warn) d.Chain[d.BreakIndex].Tone = Tone.Bad;
            }
            else if (d.Verdict == Verdict.DetectedAtZero) d.BreakIndex = 0;
        }

        /// <summary>
        /// A null provider gives null, so Set drops the fact. A Microsoft driver gets a fixed
        /// phrase instead of the provider name.
        /// </summary>
        private static string Provider(PnpItem d)
        {
            if (d.DriverProvider == null) return null;
            return d.MicrosoftDriver ? "Microsoft's own driver" : "Driver by " + Fmt.Short(d.DriverProvider, 28);
        }

        private static string Cap(string s)
        {
            // Null and empty strings come back unchanged. Otherwise only the first character is
            // upper-cased, invariantly.
            if (string.IsNullOrEmpty(s)) return s;
            return char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        /// <summary>
        /// Every individual check, for the screen and the report alike.
        /// </summary>
        private static void BuildChecks(Snapshot s, Diagnosis d)
        {
            // expectGood is the tone for a missing piece: Neutral where no battery is normal, Bad
            // otherwise.
            bool noBatteryIsNormal = d.NoBatteryNormal;
            Tone expectGood = noBatteryIsNormal ? Tone.Neutral : Tone.Bad;
            var c = d.Checks;

            // 1. What Windows itself says.
            var p = s.Power;
            string acText = p.Ac == 1 ? "mains power connected" : (p.Ac == 0 ? "no mains power" : "mains power unknown");
            // Four outcomes: not read, the no-battery flag, a battery, or undetermined.
            if (!p.Known)
                c.Add(new CheckLine(Tone.Neutral, "Windows power status", "Not read", "GetSystemPowerStatus returned nothing."));
            else if (p.SaysNoBattery)
                c.Add(new CheckLine(expectGood, "Windows power status", "No battery",
                    "Battery flag 128 (no system battery), percentage " + (p.PercentValue.HasValue ? p.PercentValue.Value + "%" : "unknown (255)") + ", " + acText + "."));
            else if (p.SaysBattery)
                c.Add(new CheckLine(s.BatteryRead ? Tone.Good : Tone.Warn, "Windows power status", p.PercentValue.HasValue ? p.PercentValue.Value + "%" : "Battery",
                    "Battery flag " + p.Flag + ", " + acText + (s.HasUps && !s.BatteryRead ? ". A USB UPS is connected: this value is the UPS, not the laptop battery." : ".")));
            else
                c.Add(new CheckLine(Tone.Neutral, "Windows power status", "Unknown", "Battery flag 255: Windows can't tell, " + acText + "."));

            // Kernel capacities are in mWh and divided by 1000, so 45200 mWh shows as 45.2 Wh.
            if (s.Kernel.Known)
                c.Add(new CheckLine(s.Kernel.Present ? (s.BatteryRead ? Tone.Good : Tone.Warn) : expectGood,
                    "Combined battery in the Windows kernel", s.Kernel.Present ? "Present" : "None",
                    s.Kernel.Present ? "Windows adds all packs up to one battery: " + (s.Kernel.RemainingMWh / 1000.0).ToString("0.#", C) + " of " + (s.Kernel.MaxMWh / 1000.0).ToString("0.#", C) + " Wh."
                    : "Windows adds all packs up to one battery. Right now it has none to add."));

            // 2. The battery bay as Device Manager lists it (PNP0C0A).
            var dev = s.PresentBatteries.FirstOrDefault();
            // Unlike in the chain, dev here is simply the first present device. It is used later
            // for the driver line.
            if (!s.DevicesRead)
                c.Add(new CheckLine(Tone.Neutral, "ACPI battery device (PNP0C0A)", "Not read", "The device list could not be read."));
            else if (s.PresentBatteries.Count > 0)
            {
                // One line per present device, each with its own code, name and driver.
                foreach (var item in s.PresentBatteries)
                    c.Add(new CheckLine(item.Problem == 0 ? Tone.Good : Tone.Bad, "ACPI battery device (PNP0C0A)", item.Problem == 0 ? "Working" : "Code " + item.Problem,
                        "The battery bay of the laptop" + (item.Name != null ? ", listed in Device Manager as \u201c" + item.Name + "\u201d" : "") + ". Device status: " + CodeText(item.Problem) + "." + (item.DriverProvider != null ? " Driver: " + item.DriverProvider + " " + item.DriverVersion + "." : "")));
            }
            else
                c.Add(new CheckLine(expectGood, "ACPI battery device (PNP0C0A)", s.HiddenBatteries.Count > 0 ? "Not connected" : "Not found",
                    s.HiddenBatteries.Count > 0
                    ? "Windows remembers a battery device, but the firmware doesn't report it now." + HiddenDates(s.HiddenBatteries[0])
                    : "The firmware doesn't report a battery bay to Windows, and Windows remembers none."));

            // 3. Asking the bay itself (battc).
            var slots = s.LaptopSlots;
            // Labels are numbered from 1 only when there are several bays.
            if (slots.Count > 0)
            {
                int idx = 0;
                foreach (var b in slots)
                {
                    idx++;
                    string name = slots.Count > 1 ? "Battery bay " + idx + ", asked directly" : "Battery bay, asked directly";
                    // A battery is Good. A bay that could not be opened is Neutral. Error 2 is the
                    // empty answer: Neutral when another bay answers, per EmptyBay, and Bad
                    // otherwise. Any other error is a warning.
                    if (b.HasBattery)
                        c.Add(new CheckLine(Tone.Good, name, b.Percent.HasValue ? b.Percent.Value + "%" : "Answers", Reading(b)));
                    else if (!b.Opened)
                        c.Add(new CheckLine(Tone.Neutral, name, "Not asked", "The bay could not be opened (Windows error " + b.Error + ")."));
                    else if (b.Error == 2)
                        c.Add(new CheckLine(d.EmptyBay ? Tone.Neutral : Tone.Bad, name, "Empty", "The driver answers: no battery in this bay (error 2, no battery tag). The device and the driver work; the pack is what's missing."));
                    else
                        c.Add(new CheckLine(Tone.Warn, name, "Error " + b.Error, "The bay answered with Windows error " + b.Error + " instead of a battery."));
                }
            }

            // 4. The driver itself.
            bool driverBroken = !s.CmBatt.ServiceExists || !s.CmBatt.FileExists || !s.BattcFile;
            // StartText spells out the start type; a null start type shows as "unknown".
            string info = "CmBatt.sys " + (s.CmBatt.FileExists ? s.CmBatt.FileVersion : "missing") + ", battc.sys " + (s.BattcFile ? s.BattcVersion : "missing") + ", start type " + StartText(s.CmBatt.StartType) + ".";
            // Tone priority: broken or disabled is Bad, running is Good, a stopped driver beside a
            // working device with no battery read is Warn, and anything else is Neutral. The note
            // about starting on demand is added only when the driver is stopped, nothing is broken
            // and no device is listed.
            c.Add(new CheckLine(driverBroken || s.CmBatt.Disabled ? Tone.Bad : (s.CmBatt.Running == true ? Tone.Good : (dev != null && dev.Problem == 0 && !s.BatteryRead ? Tone.Warn : Tone.Neutral)),
                "Battery driver (CmBatt)", driverBroken ? "Files missing" : (s.CmBatt.Disabled ? "Switched off" : (s.CmBatt.Running == true ? "Running" : (s.CmBatt.Running == false ? "Not running" : "Unknown"))),
                info + ((s.CmBatt.Running == false && dev == null && !driverBroken && !s.CmBatt.Disabled) ? " It only starts when the firmware reports a battery or an AC adapter, so “not running” is normal without one." : "")));

            // 5. The driver's helper and the adapter.
            var composite = s.Devices.FirstOrDefault(x => x.Kind == DeviceKind.Composite);
            // A composite line is always added; only its wording depends on whether a composite
            // device or service exists.
            if (composite != null || s.CompBatt.ServiceExists)
                c.Add(new CheckLine(composite != null && composite.Problem != 0 ? Tone.Warn : Tone.Neutral, "Microsoft Composite Battery",
                    composite != null && composite.Present ? (composite.Problem == 0 ? "Working" : "Code " + composite.Problem) : "Not in use",
                    "An extra device that adds several packs up to one. It is not the battery itself."));
            else
                c.Add(new CheckLine(Tone.Neutral, "Microsoft Composite Battery", "Not used", "This Windows version has no separate composite battery driver: the Windows kernel adds the packs up itself. Nothing is missing."));

            // Takes present adapter devices with a problem code first. Only a problem code gives a
            // warning; otherwise the line follows HasAdapter.
            var adapter = s.Devices.Where(x => x.Kind == DeviceKind.AcAdapter && x.Present).OrderByDescending(x => x.Problem == 0 ? 0 : 1).FirstOrDefault();
            if (adapter != null && adapter.Problem != 0)
                c.Add(new CheckLine(Tone.Warn, "AC adapter device (ACPI0003)", "Code " + adapter.Problem, "It uses the same driver as the battery. Device status: " + CodeText(adapter.Problem) + "."));
            else
                c.Add(new CheckLine(s.HasAdapter ? Tone.Good : Tone.Neutral, "AC adapter device (ACPI0003)", s.HasAdapter ? "Found" : "Not found", s.HasAdapter ? "The firmware can tell Windows when the charger is plugged in." : (noBatteryIsNormal ? "Desktops don't have one." : "Some laptops don't list one.")));

            // 6. What the machine itself reports underneath.
            if (s.Firmware.SmbiosRead)
            {
                // Only the first SMBIOS battery is described, and Join drops whichever fields it
                // lacks.
                var sb = s.Firmware.Smbios.FirstOrDefault();
                c.Add(new CheckLine(sb != null ? Tone.Info : Tone.Neutral, "Firmware hardware list (SMBIOS)", sb != null ? "Battery listed" : "No battery",
                    sb != null ? Join(", ", sb.Maker, sb.Name, sb.Chemistry, sb.DesignWh.HasValue ? "design " + Wh(sb.DesignWh) : null) + ". Some laptops fill this in at the factory, so it doesn't prove that the pack is connected."
                    : "The firmware's hardware list has no portable battery entry" + (noBatteryIsNormal ? ", as expected on a desktop." : ". Many laptops leave it out.")));
            }
            // With a battery entry in the tables, a listed device reads as active and no device
            // reads as switched off.
            if (s.Firmware.TablesRead)
                c.Add(new CheckLine(Tone.Neutral, "Firmware tables (ACPI)", s.Firmware.DescribesBattery ? "Entry exists" : "No entry",
                    s.Firmware.DescribesBattery
                    ? (s.PresentBatteries.Count > 0 ? "The tables describe a battery bay, and it is active." : "The tables contain a battery entry, but the firmware keeps it switched off. Some desktop boards carry such a generic entry too, so this alone proves nothing.")
                    : "The tables read here describe no battery. On a real laptop that would be unusual."));

            // 7. Windows' own battery history (powercfg /batteryreport).
            if (s.Report.State == ReportState.Read)
                c.Add(new CheckLine(Tone.Info, "Windows battery report", s.Report.Batteries > 0 ? Fmt.Plural(s.Report.Batteries, "battery", "batteries") : "History only", "powercfg has battery history for this PC. It is used for \u201cLast seen\u201d."));
            else if (s.Report.State == ReportState.Empty)
                c.Add(new CheckLine(Tone.Neutral, "Windows battery report", "Empty", "powercfg ran, but has no battery data" + (s.Report.ErrorCode != null ? " (" + s.Report.ErrorCode + ")" : "") + "."));
            else
                c.Add(new CheckLine(Tone.Neutral, "Windows battery report", "Not available", "powercfg could not create the report" + (s.Report.ErrorCode != null ? " (" + s.Report.ErrorCode + ")" : "") + "."));

            // Added only when the policy hides the icon.
            if (s.IconHiddenByPolicy)
                c.Add(new CheckLine(Tone.Warn, "Battery icon in the taskbar", "Hidden", "A policy on this PC (HideSCAPower) hides the battery icon, even when the battery is fine."));
        }

        /// <summary>
        /// Each date adds its own sentence; with neither, the text is empty.
        /// </summary>
        private static string HiddenDates(PnpItem h)
        {
            return (h.LastArrival.HasValue ? " Last connected: " + Day(h.LastArrival.Value) + "." : "") +
                   (h.LastRemoval.HasValue ? " Gone since: " + Day(h.LastRemoval.Value) + "." : "");
        }

        private static string StartText(int? t)
        {
            // Null maps to -1, which falls into "unknown".
            switch (t ?? -1)
            {
                case 0: return "boot";
                case 1: return "system";
                case 2: return "automatic";
                case 3: return "on demand (normal)";
                case 4: return "disabled";
                default: return "unknown";
            }
        }

        public static string Join(string sep, params string[] parts)
        {
            // Skips null and empty parts, so no separators are doubled: Join(", ", "a", null, "b")
            // gives "a, b".
            return string.Join(sep, parts.Where(x => !string.IsNullOrEmpty(x)).ToArray());
        }

        /// <summary>
        /// One battery bay in ordinary words.
        /// </summary>
        public static string Reading(SlotReading b)
        {
            // Capacity needs both remaining and full, for example "12.3 of 45 Wh".
            string cap = b.RemainingWh.HasValue && b.FullWh.HasValue ? b.RemainingWh.Value.ToString("0.#", C) + " of " + b.FullWh.Value.ToString("0.#", C) + " Wh" : null;
            // Rates are signed. Above 0.2 W is shown while charging; below -0.2 W is negated while
            // discharging, so -7.5 shows as 7.5 W. Smaller rates are left out.
            string state = b.Charging ? "charging" + (b.RateW.HasValue && b.RateW.Value > 0.2 ? " at " + Fmt.Watts(b.RateW.Value) : "")
                : b.Discharging ? "discharging" + (b.RateW.HasValue && b.RateW.Value < -0.2 ? " at " + Fmt.Watts(-b.RateW.Value) : "")
                : b.OnLine ? "charger connected, not charging" : null;
            string text = Join(", ", cap, b.Volts.HasValue ? b.Volts.Value.ToString("0.0", C) + " V" : null, state, b.DesignWh.HasValue ? "design " + Wh(b.DesignWh) : null, b.Cycles.HasValue ? b.Cycles.Value.ToString(C) + " cycles" : null);
            // If every part is missing, the empty string gets the no-values sentence.
            return text.Length > 0 ? Cap(text) + "." : "The battery answers, but reports no values.";
        }

        /// <summary>
        /// A USB UPS in the same list, said openly where it matters: its level is
        /// the one Windows shows when no laptop battery exists.
        /// </summary>
        private static void BuildUps(Snapshot s, Diagnosis d)
        {
            // Without a UPS no lines are added.
            if (!s.HasUps) return;
            var up = s.PresentUps.FirstOrDefault();
            // The UPS percentage comes from its own answering slot, separate from the laptop
            // slots.
            var b = s.Slots.FirstOrDefault(x => x.Ups && x.HasBattery);
            d.Ups.Add(new CheckLine(up != null && up.Problem != 0 ? Tone.Warn : Tone.Info,
                up != null && up.Name != null ? up.Name : "USB UPS",
                b != null && b.Percent.HasValue ? b.Percent.Value + "%" : (up != null && up.Problem != 0 ? "Code " + up.Problem : "Connected"),
                "An uninterruptible power supply on USB (HID battery, driver HidBatt). Windows shows it with the same battery icon and counts it in its battery total."));
            // This second line only appears when Windows shows a battery that was not read from
            // the laptop.
            if (s.Power.SaysBattery && !s.BatteryRead)
                d.Ups.Add(new CheckLine(Tone.Warn, "The percentage in the taskbar is the UPS", s.Power.PercentValue.HasValue ? s.Power.PercentValue.Value + "%" : null,
                    "No laptop battery is read. Unplug the USB cable of the UPS for a moment to check: the battery icon disappears."));
        }
    }
}
