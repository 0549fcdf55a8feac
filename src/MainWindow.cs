using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows.Forms;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery
{
    // The one window: it reads the laptop (or a demo), judges it and stacks the cards in one
    // scrolling column. The user's answers and steps go to the notes, and the watch looks for the
    // battery every two seconds while it is missing.
    internal sealed class MainWindow : Form
    {
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        private readonly Theme theme;
        private readonly Panel column = new Panel();
        private readonly ScenarioCard scenarioCard;
        private readonly VerdictCard verdictCard;
        private readonly ChainCard chainCard;
        private readonly WatchCard watchCard;
        private readonly QuestionsCard questionsCard;
        private readonly StepsCard stepsCard;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        private bool demo;
        private DemoScenario sc;
        private Snapshot s;
        private Notes notes;
        private Diagnosis d;
        private List<FixStep> plan;
        private WatchLog log;
        private bool reading, found, paused, sampling;

        public MainWindow(bool demo, string scenario)
        {
            using (Graphics g = CreateGraphics()) theme = new Theme(g.DpiX);
            Text = AppInfo.ProductName;
            StartPosition = FormStartPosition.CenterScreen;
            // The default size is kept inside the screen, so a small laptop screen shows the whole
            // window.
            Rectangle screen = Screen.PrimaryScreen.WorkingArea;
            Size = new Size(Math.Min(theme.S(1000), screen.Width), Math.Min(theme.S(860), screen.Height));
            MinimumSize = new Size(theme.S(600), theme.S(480));
            column.Dock = DockStyle.Fill;
            column.AutoScroll = true;
            column.BackColor = Color.FromArgb(244, 245, 248);
            Controls.Add(column);

            scenarioCard = new ScenarioCard(theme);
            verdictCard = new VerdictCard(theme);
            chainCard = new ChainCard(theme);
            watchCard = new WatchCard(theme);
            questionsCard = new QuestionsCard(theme);
            stepsCard = new StepsCard(theme);
            column.Controls.AddRange(new Control[] { scenarioCard, verdictCard, chainCard, watchCard, questionsCard, stepsCard });
            column.Resize += delegate { LayoutCards(); };

            watchCard.PauseToggled = delegate
            {
                paused = !paused;
                ShowWatch();
                LayoutCards();
            };
            stepsCard.Marked = Mark;
            stepsCard.ActionClicked = RunAction;
            stepsCard.LayoutChanged = delegate
            {
                stepsCard.Set(plan, notes);
                LayoutCards();
            };
            timer.Interval = 2000;
            timer.Tick += delegate { Sample(); };

            this.demo = demo;
            if (demo) OpenDemo(Demo.ParseName(scenario));
            else ShowReading("Starting\u2026");
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            if (!demo) ReadPc(false);
        }

        protected override void Dispose(bool disposing)
        {
            // Closing the window disposes it, so this also stops the watch on close.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        // --- Reading ------------------------------------------------------------

        private void OpenDemo(DemoScenario scenario)
        {
            demo = true;
            sc = scenario;
            DateTime now = DateTime.Now;
            Start(Demo.Create(sc, now), Demo.CreateNotes(sc, now));
        }

        /// <summary>
        /// Reads this PC off the UI thread. Again is the read after the watch found the battery:
        /// it keeps the notes, the watch log and the verdict shown until it ends.
        /// </summary>
        private async void ReadPc(bool again)
        {
            reading = true;
            UpdateTimer();
            Notes n = again ? notes : Notes.Load(Notes.DefaultPath);
            if (!again)
            {
                demo = false;
                s = null;
                d = null;
                ShowReading("Starting\u2026");
            }
            Action<string> report = delegate(string text) { BeginInvoke((Action)delegate { if (reading) ShowReading(text); }); };
            Snapshot snap;
            try
            {
                snap = await Task.Run(delegate { return Probe.Read(again ? null : report); });
            }
            catch (Exception ex)
            {
                // The await brings a read that threw back to the UI thread. It goes on to
                // Application.ThreadException, where KitProgram logs and shows it like any other;
                // rethrown from an async method instead, it would be lost under Mono.
                Application.OnThreadException(ex);
                return;
            }
            snap.Last = Parse.Merge(snap, n.SeenTrace(), n.SeenFacts());
            reading = false;
            if (IsDisposed) return;
            if (again) Take(snap);
            else Start(snap, n);
        }

        /// <summary>A new laptop or scenario: a fresh watch.</summary>
        private void Start(Snapshot snap, Notes n)
        {
            notes = n;
            log = new WatchLog();
            found = paused = false;
            Take(snap);
        }

        /// <summary>
        /// A fresh reading of the same laptop. A battery that is read is noted as seen, which
        /// credits the step being tried when it was missing before; a missing one is noted as
        /// missing.
        /// </summary>
        private void Take(Snapshot snap)
        {
            s = snap;
            // A battery the watch found but this read misses is watched for again.
            found = found && s.BatteryRead;
            DateTime now = DateTime.Now;
            if (s.BatteryRead) notes.NoteSeen(now, s.Last);
            Judge();
            if (d.Missing) notes.NoteMissing(now);
            Save();
        }

        private void Judge()
        {
            d = Diagnose.Run(s, notes);
            plan = Plan.Build(s, notes, d);
            ShowAll();
        }

        /// <summary>Nothing is written to disk in the demo.</summary>
        private void Save()
        {
            if (!demo) notes.Save(Notes.DefaultPath);
        }

        // --- Watching -----------------------------------------------------------

        private void UpdateTimer()
        {
            timer.Enabled = !reading && d != null && d.Missing && !found && !paused;
        }

        /// <summary>
        /// One sample. For this PC it is read off the UI thread, one at a time. A read that throws
        /// leaves sampling set, so a failing watch stops instead of showing the error every two
        /// seconds.
        /// </summary>
        private async void Sample()
        {
            WatchSample w;
            if (demo)
            {
                DateTime now = DateTime.Now;
                w = Demo.Sample(sc, now, notes.Trying,
                    notes.TryingSince.HasValue ? (now - notes.TryingSince.Value).TotalSeconds : 0, false);
            }
            else
            {
                if (sampling) return;
                sampling = true;
                try
                {
                    w = await Task.Run(new Func<WatchSample>(Probe.ReadWatch));
                }
                catch (Exception ex)
                {
                    Application.OnThreadException(ex);
                    return;
                }
                sampling = false;
                if (IsDisposed || reading) return;
            }
            if (log.Feed(w))
            {
                // The battery appeared: the step being tried gets the credit, then the laptop is
                // read and judged again.
                SlotReading r = w.Slot;
                notes.NoteSeen(w.Time, r == null ? null : new LastSeen
                {
                    When = w.Time, Percent = w.Percent, FullWh = r.FullWh, DesignWh = r.DesignWh, Cycles = r.Cycles,
                    Name = r.Name, Maker = r.Maker, Chemistry = r.Chemistry
                });
                Save();
                found = true;
                if (demo)
                {
                    Take(Demo.Returned(sc, w.Time));
                    return;
                }
                ReadPc(true);
            }
            ShowWatch();
            LayoutCards();
        }

        private void ShowWatch()
        {
            UpdateTimer();
            string status, detail;
            if (found)
            {
                status = "The battery is back";
                detail = notes.ReturnedStep != null
                    ? "Windows reads it again after you tried \u201c" + Plan.Title(notes.ReturnedStep) + "\u201d."
                    : "Windows reads it again.";
            }
            else
            {
                status = paused ? "The watch is paused" : "Watching for the battery";
                detail = notes.Trying != null
                    ? "Trying now: \u201c" + Plan.Title(notes.Trying) + "\u201d. This window shows the moment the battery answers."
                    : "Pick a step below and press \u201cI'm trying this now\u201d: this window shows the moment the battery answers.";
                if (log.LooseContact)
                    detail += " The battery came and went " + log.Vanished.ToString(C)
                            + " times: that points to a loose contact, so check the connector and the cable.";
            }
            watchCard.Set(!paused, found, found ? Tone.Good : Tone.Info, status, detail, Readings(log.Last), log);
        }

        /// <summary>The tiles: battery, charge, voltage, charger and device. None before the first sample.</summary>
        private static List<KeyValuePair<string, string>> Readings(WatchSample w)
        {
            List<KeyValuePair<string, string>> list = new List<KeyValuePair<string, string>>();
            if (w == null) return list;
            list.Add(Pair("Battery", w.Present ? "Found" : "Not found"));
            list.Add(Pair("Charge", w.Percent.HasValue ? w.Percent.Value.ToString(C) + "%" : "\u2014"));
            list.Add(Pair("Voltage", w.Volts.HasValue ? w.Volts.Value.ToString("0.0", C) + " V" : "\u2014"));
            list.Add(Pair("Charger", !w.AcKnown ? "Unknown" : w.OnAc ? "Plugged in" : "Unplugged"));
            list.Add(Pair("Device", !w.DeviceListed ? "Not listed" : w.Problem != 0 ? "Code " + w.Problem.ToString(C) : "Listed"));
            return list;
        }

        private static KeyValuePair<string, string> Pair(string key, string value)
        {
            return new KeyValuePair<string, string>(key, value);
        }

        // --- Showing ------------------------------------------------------------

        /// <summary>While this PC is read, only the verdict card shows, with the stage text.</summary>
        private void ShowReading(string text)
        {
            verdictCard.Set(Tone.Missing, "Checking this PC", "Looking for the battery\u2026", text, null);
            LayoutCards();
        }

        private void ShowAll()
        {
            if (demo) scenarioCard.Set(sc, OpenDemo, delegate { ReadPc(false); });
            ShowVerdict();
            chainCard.Set(d.Chain, d.BreakIndex, d.Verdict == Verdict.DetectedAtZero);
            ShowWatch();
            questionsCard.Set(Questions());
            stepsCard.Set(plan, notes);
            LayoutCards();
        }

        private void ShowVerdict()
        {
            // NoteSeen sets ReturnedAt when a missing battery comes back; the demo "Battery is
            // back" starts with it set.
            bool back = s.BatteryRead && notes.ReturnedAt.HasValue;
            string summary = d.Summary;
            if (back)
                summary = "The battery came back" + (notes.ReturnedStep != null
                    ? " while you tried \u201c" + Plan.Title(notes.ReturnedStep) + "\u201d" : "") + ". " + summary;

            // What the verdict rests on: the kind of computer, the two likeliest causes when
            // there is more than one, and the pack's state.
            List<KeyValuePair<string, Tone>> chips = new List<KeyValuePair<string, Tone>>();
            chips.Add(new KeyValuePair<string, Tone>(d.Form == FormFactor.Laptop ? "Laptop"
                : d.Form == FormFactor.Desktop ? "Desktop" : "Form unclear", Tone.Neutral));
            for (int i = 0; i < d.Causes.Count && i < 2 && d.Causes.Count > 1; i++)
                chips.Add(new KeyValuePair<string, Tone>(d.Causes[i].Cause + ": " + d.Causes[i].Word.ToLowerInvariant(),
                                                         i == 0 ? d.Tone : Tone.Neutral));
            if (d.Worn) chips.Add(new KeyValuePair<string, Tone>("Worn", Tone.Warn));
            if (d.NotCharging) chips.Add(new KeyValuePair<string, Tone>("Not charging", Tone.Warn));

            verdictCard.Set(back ? Tone.Good : d.Tone, back ? "The battery is back" : d.Likelihood ?? "Result",
                            d.Headline, summary, chips);
            verdictCard.AddAction("Copy the report", ButtonKind.Secondary, Glyphs.Copy, CopyReport);
            if (d.Verdict == Verdict.ByDesign)
                verdictCard.AddAction("This is a laptop", ButtonKind.Primary, null, delegate
                {
                    notes.IsLaptop = true;
                    Changed();
                });
            if (d.Verdict == Verdict.VirtualMachine)
                verdictCard.AddAction("Open the demo", ButtonKind.Primary, Glyphs.Play, delegate { OpenDemo(Demo.ParseName(null)); });
            if (notes.HasAnything)
                verdictCard.AddAction("Start over", ButtonKind.Link, Glyphs.Refresh, delegate
                {
                    notes.Reset();
                    Changed();
                });
        }

        private List<Question> Questions()
        {
            return new List<Question>
            {
                new Question
                {
                    Text = "Does the BIOS show the battery?",
                    Hint = "Look in the BIOS setup right after power-on; the fix plan below says which key.",
                    Value = notes.BiosSees,
                    Changed = delegate(Answer a) { notes.BiosSees = a; Changed(); }
                },
                new Question
                {
                    Text = "Does the laptop run without the charger?",
                    Hint = "Save your work, then unplug the charger for a moment: does it stay on?",
                    Value = notes.RunsUnplugged,
                    Changed = delegate(Answer a) { notes.RunsUnplugged = a; Changed(); }
                },
                new Question
                {
                    Text = "Does the battery come out without tools?",
                    Hint = "A latch or slide on the bottom releases it, with no screws to undo.",
                    Value = notes.Removable,
                    Changed = delegate(Answer a) { notes.Removable = a; Changed(); }
                }
            };
        }

        /// <summary>An answer or a reset: saved, judged again and shown.</summary>
        private void Changed()
        {
            Save();
            Judge();
        }

        /// <summary>
        /// Shows the cards that have something to show. Each gets the column's width, less the
        /// padding and a scroll bar, and the height it measures for it. While this PC is read
        /// there is no judgement yet, and only the verdict card shows.
        /// </summary>
        private void LayoutCards()
        {
            CardBase[] cards = { scenarioCard, verdictCard, chainCard, watchCard, questionsCard, stepsCard };
            bool[] show = { demo, true, d != null && d.Chain.Count > 0, d != null && (d.Missing || found),
                            d != null && plan.Count > 0, d != null && plan.Count > 0 };
            int pad = theme.S(20), gap = theme.S(14);
            int w = column.Width - pad * 2 - SystemInformation.VerticalScrollBarWidth;
            int y = pad + column.AutoScrollPosition.Y;
            column.AutoScrollMargin = new Size(0, pad);
            for (int i = 0; i < cards.Length; i++)
            {
                CardBase card = cards[i];
                card.Visible = show[i];
                if (!show[i]) continue;
                card.Width = w;
                card.Height = card.MeasureHeight(w);
                card.Location = new Point(pad, y);
                y += card.Height + gap;
            }
        }

        // --- Steps and actions --------------------------------------------------

        private void Mark(string id, StepState state)
        {
            DateTime now = DateTime.Now;
            notes.Mark(id, state, now);
            log.Note(now, Tone.Info, Plan.Title(id) + (state == StepState.Trying ? ": trying now"
                : state == StepState.Tried ? ": tried, no change" : ": open again"));
            Changed();
        }

        private void RunAction(FixStep step)
        {
            string model = s.Machine != null ? s.Machine.Model : null;
            switch (step.Action)
            {
                case StepAction.DeviceManager: Open("devmgmt.msc"); break;
                case StepAction.WindowsUpdate: Open("ms-settings:windowsupdate"); break;
                case StepAction.FindBattery:
                    Open(SiteLinks.Battery(SiteLinks.P("model", model, "part", Parse.PartNumber(s.Last.Name))));
                    break;
                case StepAction.FindCharger: Open(SiteLinks.Charger(SiteLinks.P("model", model))); break;
                case StepAction.Report: CopyReport(); break;
            }
        }

        /// <summary>A program or page that is not on this PC is told to the user.</summary>
        private void Open(string target)
        {
            try
            {
                Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
            }
            catch (Win32Exception ex)
            {
                MessageBox.Show(this, "Windows could not open " + target + ": " + ex.Message, AppInfo.ProductName,
                                MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void CopyReport()
        {
            Clipboard.SetText(ReportText.Build(s, notes, d, plan, log));
        }
    }
}
