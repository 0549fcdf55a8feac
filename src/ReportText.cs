/*
 * Builds the plain-text report meant for a repair shop from a machine snapshot, the owner's notes,
 * a diagnosis, an optional fix plan and an optional watch log. Sections are written top to bottom
 * into one StringBuilder in a fixed order: header and laptop details, then verdict and causes, the
 * numbered chain, checks, last battery data, owner answers and steps tried, and a closing note.
 */
using System;
using System.Linq;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery {
    internal static class ReportText {
        /// <summary>
        /// Invariant culture keeps dates and numbers in the same form whatever the system locale
        /// is.
        /// </summary>
        static readonly System.Globalization.CultureInfo C =
            System.Globalization.CultureInfo.InvariantCulture;

        /// <summary>
        /// s, n, d and s.Last are dereferenced without checks, so they must be non-null; a null
        /// plan or watch only skips its lines.
        /// </summary>
        public static string Build(Snapshot s, Notes n, Diagnosis d,
                                   System.Collections.Generic.IList<FixStep> plan,
                                   WatchLog watch) {
            var b = new StringBuilder();
            b.AppendLine(AppInfo.ProductName + " " + AppInfo.Version + (s.Demo ? " (demo data)" : ""));
            b.AppendLine("Report for a repair shop, " + s.Taken.ToString("d MMM yyyy, HH:mm", C));
            b.AppendLine();

            var m = s.Machine;
            if (m != null) {
                // The product code is added in parentheses only when it exists and differs from
                // Model, e.g. model "X" with code "Y" gives "Laptop: <DisplayName> (Y)".
                b.AppendLine("Laptop: " + m.DisplayName + (m.ProductCode != null && m.ProductCode != m.Model ? " (" + m.ProductCode + ")" : ""));
                if (m.BiosVersion != null)
                    b.AppendLine("BIOS: " + m.BiosVersion + (m.BiosDate.HasValue ? ", " + m.BiosDate.Value.ToString("d MMM yyyy", C) : ""));
                // A build number of zero or less is left out, as are the display version and the
                // BIOS date when absent.
                if (m.OsName != null)
                    b.AppendLine("Windows: " + m.OsName + (m.OsDisplayVersion != null ? " " + m.OsDisplayVersion : "") +
                                 (m.OsBuild > 0 ? " (build " + m.OsBuild + ")" : ""));
            }
            b.AppendLine();

            b.AppendLine("VERDICT: " + d.Headline + (d.Likelihood != null ? " (" + d.Likelihood.ToLowerInvariant() + ")" : ""));
            b.AppendLine(d.Summary);
            if (d.Causes.Count > 0) {
                b.AppendLine();
                b.AppendLine("POSSIBLE CAUSES");
                foreach (var c in d.Causes)
                    b.AppendLine("- " + c.Word + ": " + c.Title + ". " + string.Join(". ", c.Reasons.ToArray()) + ".");
            }

            b.AppendLine();
            b.AppendLine("CHAIN FROM THE PACK TO WINDOWS");
            // Entries are numbered from 1, but the break marker compares the zero-based index with
            // BreakIndex, so BreakIndex 2 marks the line numbered "3."; a value matching no index
            // marks none.
            for (int i = 0; i < d.Chain.Count; i++)
                b.AppendLine((i + 1) + ". " + d.Chain[i].Title + ": " + d.Chain[i].Status +
                             (d.Chain[i].Evidence.Count > 0 ? " (" + string.Join("; ", d.Chain[i].Evidence.ToArray()) + ")" : "") +
                             (i == d.BreakIndex ? "  <-- the chain breaks here" : ""));

            b.AppendLine();
            b.AppendLine("WHAT WAS CHECKED");
            // Checks come first, then Ups, under the one heading.
            foreach (var cl in d.Checks.Concat(d.Ups))
                b.AppendLine("- " + cl.Title + ": " + (cl.Value != null ? cl.Value + ". " : "") + cl.Detail);

            b.AppendLine();
            b.AppendLine("LAST KNOWN BATTERY DATA");
            var last = s.Last;
            if (!last.HasAnything) {
                b.AppendLine("None found on this PC.");
            } else {
                // Approximate times drop the clock time and get an "about" prefix; the source is
                // always shown in parentheses.
                if (last.When.HasValue)
                    b.AppendLine("Last seen: " + (last.Approximate ? "about " : "") +
                                 last.When.Value.ToString(last.Approximate ? "d MMM yyyy" : "d MMM yyyy, HH:mm", C) +
                                 " (" + last.Source + ")");
                if (last.Name != null || last.Maker != null)
                    b.AppendLine("Pack: " + Diagnose.Join(" ", last.Maker, last.Name) + (last.Chemistry != null ? ", " + last.Chemistry.ToLowerInvariant() : ""));
                if (last.DesignWh.HasValue) b.AppendLine("Design capacity: " + Diagnose.Wh(last.DesignWh));
                // Wear is held as a fraction and rounded to a whole percent, so 0.237 prints "24%
                // wear".
                if (last.FullWh.HasValue)
                    b.AppendLine("Full charge capacity: " + Diagnose.Wh(last.FullWh) +
                                 (last.Wear.HasValue ? " (" + (last.Wear.Value * 100).ToString("0", C) + "% wear)" : ""));
                if (last.Cycles.HasValue) b.AppendLine("Charge cycles: " + last.Cycles.Value.ToString(C));
                if (last.Percent.HasValue) b.AppendLine("Last charge level: " + last.Percent.Value + "%");
                // At most the first 12 traces are printed, in the order the list holds them.
                foreach (var t in last.Traces.Take(12))
                    b.AppendLine("- " + t.Time.ToString(t.Approximate ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm", C) +
                                 "  " + t.Text + " (" + t.Source.ToLowerInvariant() + ")");
            }

            b.AppendLine();
            b.AppendLine("ANSWERS FROM THE OWNER");
            b.AppendLine("- BIOS setup shows the battery: " + Word(n.BiosSees));
            b.AppendLine("- Laptop runs without the charger: " + Word(n.RunsUnplugged));
            b.AppendLine("- Battery comes out without tools: " + Word(n.Removable));

            b.AppendLine();
            b.AppendLine("STEPS TRIED");
            bool any = false;
            // Steps still Open are skipped; a time prefix appears only when StepTimes has an entry
            // for that step, and any state other than Worked or Trying reads "no change".
            foreach (var kv in n.Steps) {
                if (kv.Value == StepState.Open) continue;
                any = true;
                DateTime at;
                string when = n.StepTimes.TryGetValue(kv.Key, out at) ? at.ToString("d MMM yyyy, HH:mm", C) + ": " : "";
                b.AppendLine("- " + when + Plan.Title(kv.Key) + ": " +
                             (kv.Value == StepState.Worked ? "the battery came back" :
                              kv.Value == StepState.Trying ? "being tried" : "no change"));
            }
            if (!any) b.AppendLine("None marked yet.");
            // The contact warning is written only when a watch log exists and flags a loose
            // contact.
            if (watch != null && watch.LooseContact)
                b.AppendLine("- While watching, the battery came and went " + watch.Vanished + " times: check the connector and the cable.");
            if (plan != null) {
                // Lists the plan steps the notes still show as Open, keeping plan order.
                var left = plan.Where(x => n.State(x.Id) == StepState.Open).ToList();
                if (left.Count > 0)
                    b.AppendLine("Not tried yet: " + string.Join(", ", left.Select(
                        x => x.Title.StartsWith("BIOS", StringComparison.Ordinal) ? x.Title : char.ToLowerInvariant(x.Title[0]) + x.Title.Substring(1)).ToArray()) + ".");
            }

            b.AppendLine();
            b.AppendLine("Likelihoods are estimates from what Windows reports, not a measurement of the pack itself.");
            b.AppendLine("No serial numbers, user names or computer names are in this report.");
            b.AppendLine("https://vendor.example/apps/no-battery-detected-fixer");
            return b.ToString();
        }

        /// <summary>
        /// Any value other than Yes or No reads "not answered".
        /// </summary>
        static string Word(Answer a) {
            switch (a) { case Answer.Yes: return "yes"; case Answer.No: return "no"; default: return "not answered"; }
        }
    }
}
