/*
 * Turns a diagnosis verdict into the ordered list of repair steps shown to the user. Build picks a
 * fixed sequence of step ids for the verdict, sometimes varied by what the snapshot or diagnosis
 * reports, then Make fills in each step's text from that id. The text also depends on the user's
 * answer about whether the battery comes out and on the machine maker. Title maps ids to headings,
 * and DiagKeys supplies maker-specific boot keys for the BIOS check. Build returns a new list on
 * each call, and a verdict it does not handle gives an empty plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace LanmeLio.NoBattery
{
    /// <summary>One numbered fix: why it helps, how to do it, the risk, the time.</summary>
    internal sealed class FixStep
    {
        /// <summary>
        /// One of the ids handled in Make and Title; it also selects which text, risk and action
        /// the step gets.
        /// </summary>
        public string Id;
        public string Title;
        public string Why;
        /// <summary>
        /// Starts as an empty array, so a step whose id Make does not handle still has a list to
        /// enumerate rather than null.
        /// </summary>
        public string[] How = new string[0];
        public string Risk;
        /// <summary>
        /// Stays Good unless Make overrides it: reseat sets Info or Warn, while bios-update and
        /// replace set Warn.
        /// </summary>
        public Kit.Tone RiskTone = Kit.Tone.Good;
        /// <summary>
        /// Null for the repair step, which has no fixed duration.
        /// </summary>
        public string Time;
        /// <summary>
        /// Only set for steps that offer a button; ActionText is set alongside it as the button's
        /// label.
        /// </summary>
        public StepAction Action;
        public string ActionText;
    }

    internal static class Plan
    {
        /// <summary>
        /// Heading for a step id; Make uses it so every step's title matches this table.
        /// </summary>
        public static string Title(string id)
        {
            switch (id)
            {
                case "restart": return "Restart Windows";
                case "reset": return "Power reset without the charger";
                case "reseat": return "Reseat the battery";
                case "enable": return "Enable the battery device";
                case "reinstall": return "Find or reinstall the battery device";
                case "repair-windows": return "Repair the Windows driver files";
                case "diag": return "Look in the BIOS and run the maker's battery test";
                case "bios-update": return "BIOS update from the maker";
                case "charge": return "Leave it on the charger for an hour";
                case "charger": return "Try another charger";
                case "replace": return "Replace the battery";
                case "repair": return "Repair shop";
            }
            // An unknown id falls through the switch and is returned as its own title.
            return id;
        }

        /// <summary>The ordered plan for this verdict.</summary>
        public static List<FixStep> Build(Snapshot s, Notes n, Diagnosis d)
        {
            // Step ids in the order they are shown; each is turned into a full step by Make
            // further down.
            string[] ids;
            switch (d.Verdict)
            {
                case Verdict.DeviceDisabled:
                    // With at least one battery device present, switching it on comes first. With
                    // none, reinstalling leads and reseating is added last, because there is no
                    // device to enable.
                    ids = s.PresentBatteries.Count > 0
                        ? new[] { "enable", "restart", "reinstall", "reset", "diag" }
                        : new[] { "reinstall", "restart", "reset", "diag", "reseat" };
                    break;

                case Verdict.DriverProblem:
                    // When CmBatt's file and service and the battc file all exist, reinstalling
                    // comes before repairing Windows, and a BIOS update is added at the end. If
                    // any of the three is missing, repairing the files comes first and no BIOS
                    // update is offered.
                    ids = s.CmBatt.FileExists && s.BattcFile && s.CmBatt.ServiceExists
                        ? new[] { "restart", "reinstall", "repair-windows", "reset", "diag", "bios-update" }
                        : new[] { "restart", "repair-windows", "reinstall", "reset", "diag" };
                    break;

                case Verdict.FirmwareHiccup:
                    ids = new[] { "reset", "restart", "diag", "reseat", "reinstall", "bios-update", "replace", "repair" };
                    break;

                case Verdict.WindowsLag:
                    ids = new[] { "restart", "reinstall", "reset", "bios-update" };
                    break;

                case Verdict.DetectedAtZero:
                    // Exact string comparison: only "Very likely" gives the short plan. Any other
                    // likelihood, including null, starts with charging and trying another charger
                    // before the costlier steps.
                    ids = d.Likelihood == "Very likely"
                        ? new[] { "diag", "replace", "repair" }
                        : new[] { "charge", "charger", "reset", "diag", "bios-update", "replace", "repair" };
                    break;

                case Verdict.PackMissing:
                    ids = new[] { "reset", "reseat", "diag", "reinstall", "bios-update", "replace", "repair" };
                    break;

                // Verdicts not listed above get no steps at all, so Make never runs for them.
                default:
                    return new List<FixStep>();
            }

            // With no machine info the maker is null. The maker checks in Make then all fail, and
            // DiagKeys takes its default branch, since a null string in a switch matches only
            // default.
            string maker = s.Machine != null ? s.Machine.Maker : null;
            // The plan keeps the order of ids exactly; ToList builds the steps at once rather than
            // on each enumeration.
            return ids.Select(id => Make(id, s, n, maker)).ToList();
        }

        private static FixStep Make(string id, Snapshot s, Notes n, string maker)
        {
            // Every step gets its heading from Title; the switch below fills in the rest.
            var step = new FixStep { Id = id, Title = Title(id) };
            // The removable answer works as three states: Yes, No, or anything else as unknown.
            // When both flags are false, the texts hedge and cover both kinds of battery.
            bool removable = n.Removable == Answer.Yes;
            bool notRemovable = n.Removable == Answer.No;

            switch (id)
            {
                case "restart":
                    step.Why = "A restart loads the drivers from scratch. “Shut down” often doesn't: with Fast Startup, Windows saves its state and brings the same problem back.";
                    step.How = new[]
                    {
                        "Save your work.",
                        "Start menu > Power > Restart (not Shut down).",
                        "Open this app again after the start: it remembers this step."
                    };
                    step.Risk = "No risk";
                    step.Time = "3 min";
                    break;

                case "reset":
                    step.Why = "A small power controller in the laptop talks to the battery all the time, even when the laptop is off. Cutting all power makes it start fresh and look for the battery again.";
                    // Built line by line because it depends on removability and maker. For
                    // example, ASUS with an unknown answer gives six lines: save, take it out if
                    // it comes out without tools, hold for 40 seconds, connect the charger with
                    // the battery back in, the ASUS note, and reopen the app.
                    var how = new List<string>
                    {
                        "Save your work, shut the laptop down and unplug the charger and everything else."
                    };
                    if (removable) how.Add("Take the battery out.");
                    else if (!notRemovable) how.Add("If the battery comes out without tools, take it out.");
                    // ASUS gets a 40-second hold; every other maker, including an unknown one,
                    // gets 30 seconds.
                    how.Add("Hold the power button for " + (maker == "ASUS" ? "40" : "30") + " seconds, then let go.");
                    // The bracketed reminder to put the battery back appears only when
                    // removability is unknown; a known non-removable pack drops it.
                    if (removable) how.Add("Put the battery back in, connect the charger and start the laptop.");
                    else how.Add("Connect the charger " + (notRemovable ? "" : "(and put the battery back in) ") + "and start the laptop.");

                    // The ASUS note is a separate check, so it is added independently of the
                    // Lenovo and Acer branch below, which are mutually exclusive.
                    if (maker == "ASUS")
                        how.Add("A few ASUS models need the charger to stay connected for this reset. Check the hard reset page for your model on the ASUS support site first.");
                    if (maker == "Lenovo")
                        how.Add("Many Lenovo laptops also have a tiny reset hole on the bottom: with the charger unplugged, press the button inside with a paper clip, wait a minute, then plug in and start.");
                    else if (maker == "Acer")
                        how.Add("Many Acer laptops have a tiny battery reset hole on the bottom: with the charger unplugged, hold the button inside with a paper clip for about 15 seconds.");

                    // Always the last line of the reset steps, whatever the maker or answer.
                    how.Add("Open this app again: it remembers that you tried this and checks the battery at once.");
                    step.How = how.ToArray();
                    step.Risk = "Low risk: unsaved work is lost if you forget to save";
                    step.Time = "5 min";
                    break;

                case "reseat":
                    // Only a confirmed removable battery gets the latch text; No and unknown both
                    // get the motherboard connector explanation.
                    step.Why = removable
                        ? "Dust, a worn latch or a small knock is enough to break the contact."
                        : "The battery plug on the motherboard can work loose after a fall, a repair or a battery swap.";
                    // Three instruction sets: removable, not removable, and unknown, which
                    // describes both cases side by side.
                    if (removable)
                    {
                        step.How = new[]
                        {
                            "Shut down and unplug the charger.",
                            "Slide the latches and take the battery out. Check the metal contacts on both sides: no dirt, no bent pins.",
                            "Wipe the battery's contacts with a dry cloth, push the battery back in until it clicks.",
                            "Connect the charger and start the laptop."
                        };
                    }
                    else if (notRemovable)
                    {
                        step.How = new[]
                        {
                            "Shut down, unplug the charger and wait a minute. Open the bottom only if you are used to it and the warranty allows it. Otherwise leave it to a repair shop.",
                            "Unplug the battery's connector from the motherboard, look for bent pins or a pinched cable, and plug it in again firmly.",
                            "Close the bottom, connect the charger and start the laptop.",
                            "Swollen, dented or smelling battery: don't press it, don't charge it, have it removed by a professional."
                        };
                    }
                    else
                    {
                        step.How = new[]
                        {
                            "Battery comes out without tools: shut down, unplug, take it out, check the contacts for dirt, push it back in until it clicks.",
                            "Battery inside the case: shut down, unplug and open the bottom only if you are used to it and the warranty allows it. Unplug the battery's connector, look for bent pins, plug it in again firmly. Otherwise leave it to a repair shop.",
                            "Swollen, dented or smelling battery: don't press it, don't charge it, have it removed by a professional."
                        };
                    }
                    // Only a removable battery counts as low risk and 3 minutes. No and unknown
                    // both get the warning tone, medium risk and 20 minutes, because the pack may
                    // sit inside the case.
                    step.RiskTone = removable ? Kit.Tone.Info : Kit.Tone.Warn;
                    step.Risk = removable ? "Low risk" : "Medium risk inside the case: no metal tools near the battery";
                    step.Time = removable ? "3 min" : "20 min";
                    break;

                case "enable":
                    step.Why = "Device Manager reports code 22 for the battery. Someone, or a tool, has switched the device off; Windows keeps it off until you switch it on.";
                    step.How = new[]
                    {
                        "Open Device Manager with the button below (an administrator account is needed for changes).",
                        "Open the “Batteries” group: the battery device has a small down arrow.",
                        "Right-click it > Enable device.",
                        "Keep this window open: the live watch tells you when the battery answers."
                    };
                    step.Risk = "No risk";
                    step.Time = "1 min";
                    step.Action = StepAction.DeviceManager;
                    step.ActionText = "Open Device Manager";
                    break;

                case "reinstall":
                    step.Why = "Windows builds the battery device again and loads its own driver fresh. No download is needed: the driver is part of Windows.";
                    // The wording depends on whether a battery device exists. With one, it names
                    // the first present battery and falls back to the generic ACPI battery label
                    // when that device has no name. With none, it points to hidden devices
                    // instead.
                    step.How = s.PresentBatteries.Count > 0
                        ? new[]
                        {
                            "Connect the charger and open Device Manager with the button below.",
                            "Batteries > right-click “" + (s.PresentBatteries[0].Name ?? "Microsoft ACPI-Compliant Control Method Battery") + "” > Uninstall device. Leave the AC adapter entry alone.",
                            "Menu Action > Scan for hardware changes. The battery device comes back.",
                            "If it doesn't come back at once, restart the laptop."
                        }
                        : new[]
                        {
                            "Open Device Manager with the button below.",
                            "Menu Action > Scan for hardware changes.",
                            "Menu View > Show hidden devices > Batteries: a grey battery entry is an old one. A normal entry should appear as soon as the firmware reports the battery.",
                            "Nothing appears: the break is below Windows, so go on with the next step."
                        };
                    step.Risk = "Low risk: keep the charger connected while you do it";
                    step.Time = "3 min";
                    step.Action = StepAction.DeviceManager;
                    step.ActionText = "Open Device Manager";
                    break;

                case "repair-windows":
                    // The same action as any Windows Update step: the button opens Windows Update,
                    // which the first instruction line relies on.
                    step.Why = "CmBatt.sys and battc.sys belong to Windows. If they are missing, damaged or replaced, Windows can restore them from its own copy.";
                    step.How = new[]
                    {
                        "Install the waiting updates in Windows Update and restart.",
                        "Right-click Start > Terminal (Admin) or Command Prompt (Admin).",
                        "Run: DISM /Online /Cleanup-Image /RestoreHealth",
                        "Then run: sfc /scannow",
                        "Restart. Don't use driver download sites or “driver updater” tools for this."
                    };
                    step.Risk = "Low risk: both commands only restore Windows' own files";
                    step.Time = "30 min";
                    step.Action = StepAction.WindowsUpdate;
                    step.ActionText = "Open Windows Update";
                    break;

                case "diag":
                    step.Why = "This is the test that splits the problem in two: the BIOS works without Windows. If the BIOS doesn't see the battery either, no driver can help.";
                    // The instruction lines come from DiagKeys, so the boot keys match the maker
                    // found in the snapshot.
                    step.How = DiagKeys(maker);
                    step.Risk = "No risk if you only look: leave without saving changes";
                    step.Time = "10 min";
                    break;

                case "bios-update":
                    step.Why = "Makers fix battery detection bugs in BIOS and controller updates. Worth it when the pack is known to be good, or when the trouble began after an update.";
                    step.How = new[]
                    {
                        "Go to the maker's support page and look up the exact model. Read the notes: is battery or charging mentioned?",
                        "Follow the maker's steps. Keep the charger connected and never switch off during the update.",
                        "Many laptops refuse a BIOS update without a charged battery. Don't force it with special switches: a power cut at that moment can make the laptop unusable.",
                        "Have the BitLocker recovery key ready if the drive is encrypted."
                    };
                    // One of the three steps that set a warning tone.
                    step.RiskTone = Kit.Tone.Warn;
                    step.Risk = "Medium risk: a power cut during the update can brick the laptop";
                    step.Time = "20 min";
                    break;

                case "charge":
                    step.Why = "A battery that was left empty for a long time may need a slow wake-up charge before it shows more than 0%.";
                    step.How = new[]
                    {
                        "Connect the laptop's own charger straight to the wall.",
                        "Leave the laptop off for at least an hour, up to a night.",
                        "Start it and look here: the percentage should have moved."
                    };
                    step.Risk = "Low risk: stop if the battery gets hot, swells or smells";
                    step.Time = "1 h or more";
                    break;

                case "charger":
                    step.Why = "A weak, wrong or broken charger can keep a good battery at 0%.";
                    step.How = new[]
                    {
                        "Use the laptop's original charger or one with the same voltage and at least the same watts.",
                        "On USB-C, use a charger and a cable that are rated for the laptop's watts.",
                        "Wiggle test: the charging light must stay on when you touch the plug gently."
                    };
                    step.Risk = "No risk with a matching charger";
                    step.Time = "10 min";
                    step.Action = StepAction.FindCharger;
                    step.ActionText = "Find a charger that fits";
                    break;

                case "replace":
                    step.Why = "If a power reset, reseating and the BIOS check all point to the pack, a new one is the fix. The protection circuit in a lithium pack can switch it off for good when the cells get too low.";
                    // The second line is assembled from the last reading. With a name and no
                    // design capacity, it reads only "The last battery reported itself as …".
                    // Without a name, it uses the label hint, and the capacity sentence is added
                    // only when DesignWh has a value.
                    step.How = new[]
                    {
                        "Compare the part number on the old pack's label, the voltage, the connector and the screw holes before you order.",
                        (s.Last.Name != null
                            ? "The last battery reported itself as " + s.Last.Name + "."
                            : "The part number is printed on the pack itself.")
                            + (s.Last.DesignWh.HasValue ? " Design capacity: " + Diagnose.Wh(s.Last.DesignWh) + "." : ""),
                        "Take the old pack to a battery recycling point. Never put it in the household waste.",
                        "After the swap, this app and Battery Analyzer show at once if the new pack is read."
                    };
                    step.RiskTone = Kit.Tone.Warn;
                    step.Risk = "Costs money: do the free steps first";
                    step.Time = "30 min";
                    step.Action = StepAction.FindBattery;
                    step.ActionText = "Find a battery that fits";
                    break;

                case "repair":
                    step.Why = "If a known good battery isn't detected either, the battery connector, its cable or the charging circuit on the motherboard has failed. That is bench work.";
                    step.How = new[]
                    {
                        "Copy the report from this app and give it to the shop: it lists what was measured and what you tried, without serial numbers.",
                        "Ask for a quote before the repair."
                    };
                    step.Risk = "No risk";
                    // Null on purpose: shop time is open, unlike the fixed estimates of the other
                    // steps.
                    step.Time = null;
                    step.Action = StepAction.Report;
                    step.ActionText = "Copy the report";
                    break;
            }
            // An id matched by no case comes back with only Id and Title filled, an empty How, and
            // null Why, Risk and Time.
            return step;
        }

        /// <summary>The boot prompt steps, with the test keys for the given maker.</summary>
        private static string[] DiagKeys(string maker)
        {
            // Always returns four lines: connect and restart, one maker-specific key line, what to
            // look for, and how to leave.
            var lines = new List<string> { "Connect the charger and restart the laptop." };
            // Maker names are matched as exact, case-sensitive strings; any other spelling gets
            // the generic keys.
            switch (maker)
            {
                case "HP": lines.Add("On many HP laptops: press Esc again and again right after power-on, then F2 for hardware diagnostics > Component tests > Power > Battery. F10 opens the BIOS."); break;
                case "Dell": lines.Add("On many Dell laptops: tap F2 for the BIOS setup > Battery Information, or F12 > Diagnostics for the hardware test."); break;
                case "Lenovo": lines.Add("On many ThinkPads: press F10 right after power-on for the Lenovo diagnostics, F1 for the BIOS. On many IdeaPads: F2 for the BIOS."); break;
                case "ASUS": lines.Add("On many ASUS laptops: hold F2 while switching on for the BIOS. Newer models also have “MyASUS in UEFI” with a hardware test."); break;
                case "Acer": lines.Add("On many Acer laptops: tap F2 right after power-on for the BIOS."); break;
                case "MSI": lines.Add("On many MSI laptops: tap Del right after power-on for the BIOS."); break;
                case "Microsoft": lines.Add("On Surface devices: switch off, hold Volume up and press Power for the UEFI screen."); break;
                // Also reached when the maker is null, so machines without maker info still get a
                // usable list of common keys.
                default: lines.Add("Usual keys right after power-on: F2, Del, F10, F1 or Esc for the BIOS; F12 or F10 for the maker's hardware test. The right key is often shown for a second."); break;
            }
            lines.Add("Look for a battery line: present or not installed, charge, health. Run the battery test if there is one.");
            // Sends the user back to the app's BIOS question, whose answer feeds the next
            // diagnosis.
            lines.Add("Leave without saving, come back here and answer “Does the BIOS show the battery?” above. The verdict gets sharper.");
            return lines.ToArray();
        }
    }
}
