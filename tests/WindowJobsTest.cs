/*
 * Opens the main window on a named demo scenario, presses its buttons the way a click would, and
 * reads what the user would see from the copied report text and from the ChainCard in the control
 * tree. Button and Card walk the controls depth first. Click raises the protected OnClick through
 * reflection, then pumps messages so the window's handlers, repaints and timers run before the
 * next read. Report clears the clipboard before each copy, so every reading is fresh. The marking
 * test checks that the notes file on disk is left untouched.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LanmeLio.Kit;
using Xunit;

namespace LanmeLio.NoBattery.Tests
{
    /// <summary>
    /// Each job a user has in the window, driven as `--demo --scenario ...` starts it: the window's
    /// own buttons are clicked, and what the user would see is checked in the cards and in the
    /// report the window copies.
    /// </summary>
    public class WindowJobsTest
    {
        private static MainWindow Open(string scenario)
        {
            // Showing the window and pumping once creates and lays out its controls; until then
            // Control.Visible is false for every child, and Button would find nothing.
            var w = new MainWindow(true, scenario);
            w.Show();
            Application.DoEvents();
            return w;
        }

        /// <summary>The button whose text or accessible name is this, as the user sees it now.</summary>
        private static FlatButton Button(Control root, string name)
        {
            // Each control is checked before its children, and the first visible match wins. Null
            // means no such button is visible now, which Click turns into a failed assertion and
            // other tests use to prove a button is gone.
            foreach (Control c in root.Controls)
            {
                var b = c as FlatButton;
                if (b != null && b.Visible && (b.Text == name || b.AccessibleName == name)) return b;
                var inner = Button(c, name);
                if (inner != null) return inner;
            }
            return null;
        }

        private static void Click(Control root, string name)
        {
            var b = Button(root, name);
            Assert.True(b != null, "no button \u201c" + name + "\u201d");
            // OnClick is protected on Control, so it is invoked through reflection; virtual
            // dispatch still reaches any override, and the Click event fires as it would for a
            // real press, without mouse or focus.
            typeof(Control).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(b, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        /// <summary>What "Copy the report" puts on the clipboard.</summary>
        private static string Report(MainWindow w)
        {
            // With the clipboard cleared first, a copy that puts nothing there leaves empty text,
            // and Line then throws instead of reading an older report.
            Clipboard.Clear();
            Click(w, "Copy the report");
            return Clipboard.GetText();
        }

        private static string Line(string report, string start)
        {
            // Splitting on '\n' and trimming '\r' handles both line endings. First throws when no
            // line starts with the text, which fails the test. The comparison is ordinal.
            return report.Split('\n').Select(l => l.TrimEnd('\r')).First(l => l.StartsWith(start, StringComparison.Ordinal));
        }

        private static T Card<T>(Control root) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                // Unlike Button, this ignores visibility and returns the first control of type T
                // in the same depth-first order.
                if (c is T) return (T)c;
                var inner = Card<T>(c);
                if (inner != null) return inner;
            }
            return null;
        }

        [Fact]
        public void Opening_a_sample_laptop_shows_its_verdict_and_where_the_chain_breaks()
        {
            using (var w = Open("disabled"))
            {
                string r = Report(w);
                Assert.StartsWith("VERDICT: The battery device is disabled", Line(r, "VERDICT: "));
                // In the disabled scenario the break is expected at the third link, the battery
                // device, and the plan lists enabling it among the steps not tried.
                Assert.EndsWith("<-- the chain breaks here", Line(r, "3. Battery device: "));
                Assert.StartsWith("Not tried yet: enable the battery device,", Line(r, "Not tried yet: "));
                Assert.Equal("Where the chain breaks", Card<ChainCard>(w).Title);
            }
            using (var w = Open("zero"))
            {
                Assert.StartsWith("VERDICT: The battery is detected, but stuck at 0%", Line(Report(w), "VERDICT: "));
                // A weak pack, not a broken chain.
                Assert.Equal("Where the problem is", Card<ChainCard>(w).Title);
            }
        }

        [Fact]
        public void Picking_another_scenario_loads_that_laptop()
        {
            using (var w = Open("pack"))
            {
                Click(w, "Driver error");
                Assert.Contains("Laptop: ASUS VivoBook X512DA", Report(w));
                Assert.EndsWith("<-- the chain breaks here", Line(Report(w), "4. Battery driver: "));
            }
        }

        [Fact]
        public void Answering_a_question_changes_the_verdict_and_a_second_click_clears_it()
        {
            using (var w = Open("hiccup"))
            {
                string before = Line(Report(w), "VERDICT: ");
                // The same button toggles: one click records "no" and changes the verdict, a
                // second click returns the answer to not answered, and the verdict line must match
                // the first one exactly.
                Click(w, "Does the BIOS show the battery? No");
                string r = Report(w);
                Assert.Contains("- BIOS setup shows the battery: no", r);
                Assert.NotEqual(before, Line(r, "VERDICT: "));
                Click(w, "Does the BIOS show the battery? No");
                r = Report(w);
                Assert.Contains("- BIOS setup shows the battery: not answered", r);
                Assert.Equal(before, Line(r, "VERDICT: "));
            }
        }

        [Fact]
        public void Marking_a_step_trying_then_done_then_undo_follows_in_the_notes_and_the_plan()
        {
            // The write time is recorded before the window opens, or null when the file is absent.
            // The assertion after the window closes compares against it.
            DateTime? saved = File.Exists(Notes.DefaultPath) ? File.GetLastWriteTimeUtc(Notes.DefaultPath) : (DateTime?)null;
            using (var w = Open("pack"))
            {
                Click(w, "I'm trying this now: Reseat the battery");
                string r = Report(w);
                Assert.Contains(": Reseat the battery: being tried", r);
                Assert.DoesNotContain("reseat the battery", Line(r, "Not tried yet: "));
                Click(w, "Done, no change: Reseat the battery");
                Assert.Contains(": Reseat the battery: no change", Report(w));
                Assert.NotNull(Button(w, "Undo: Reseat the battery"));
                Click(w, "Undo: Reseat the battery");
                r = Report(w);
                Assert.DoesNotContain("Reseat the battery:", r);
                Assert.Contains("reseat the battery", Line(r, "Not tried yet: "));
                Assert.NotNull(Button(w, "I'm trying this now: Reseat the battery"));
            }
            // The demo writes nothing to disk.
            Assert.Equal(saved, File.Exists(Notes.DefaultPath) ? File.GetLastWriteTimeUtc(Notes.DefaultPath) : (DateTime?)null);
        }

        [Fact]
        public void The_watch_finds_the_battery_after_the_right_step_and_credits_it()
        {
            using (var w = Open("pack"))
            {
                Click(w, "I'm trying this now: Reseat the battery");
                // The demo's battery answers once the cure has been tried for 6 seconds; the watch
                // samples every 2.
                var t = Stopwatch.StartNew();
                string r = Report(w);
                // Each pass pumps messages so the window's watch timer can fire, waits 100 ms and
                // copies the report again. The loop stops when the verdict changes or after 15
                // seconds. With the 6-second cure time and 2-second sampling, the change should
                // land between 6 and 15 seconds.
                while (!Line(r, "VERDICT: ").StartsWith("VERDICT: The battery is detected") && t.ElapsedMilliseconds < 15000)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(100);
                    r = Report(w);
                }
                Assert.InRange(t.ElapsedMilliseconds, 6000, 15000);
                Assert.Contains(": Reseat the battery: the battery came back", r);
            }
        }

        [Fact]
        public void Copy_the_report_puts_the_verdict_and_the_steps_tried_on_the_clipboard()
        {
            using (var w = Open("pack"))
            {
                string r = Report(w);
                Assert.Contains("(demo data)", r);
                Assert.Contains("VERDICT: The battery is disconnected or dead", r);
                Assert.Contains(": Power reset without the charger: no change", r);
            }
        }

        [Fact]
        public void Start_over_clears_the_answers_and_the_steps()
        {
            using (var w = Open("pack"))
            {
                Click(w, "Start over");
                string r = Report(w);
                Assert.Contains("- Battery comes out without tools: not answered", r);
                Assert.Contains("None marked yet.", r);
                // Button skips hidden controls, so null here means Start over is no longer shown
                // once there is nothing left to clear.
                Assert.Null(Button(w, "Start over"));
            }
        }
    }
}
