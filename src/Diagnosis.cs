using System;
using System.Collections.Generic;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery
{
    /// <summary>
    /// Findings: the verdict, the likeliest causes, the fallback chain and
    /// every individual check, in one object the screen and the report read.
    /// </summary>
    internal sealed class Diagnosis
    {
        /// <summary>
        /// What kind of computer this is, read from the case type, the PC type,
        /// and what is actually fitted. Decides whether "no battery" matches the
        /// thing it is expected to have.
        /// </summary>
        public FormFactor Form = FormFactor.Unclear;
        public string FormReason;

        /// <summary>
        /// A desktop (or a machine that could not be classed as a laptop) with
        /// nothing wrong: the battery is simply not there, on purpose.
        /// </summary>
        public bool NoBatteryNormal
        {
            // A Detected verdict on a machine classed as Desktop also counts, so the chain and the
            // checks show the missing parts there as Neutral.
            get { return Verdict == Verdict.ByDesign || Verdict == Verdict.VirtualMachine || (Verdict == Verdict.Detected && Form == FormFactor.Desktop); }
        }

        /// <summary>
        /// PackMissing is the default and counts as Missing until a step sets another verdict.
        /// </summary>
        public Verdict Verdict = Verdict.PackMissing;
        public string Likelihood;
        public string Headline;
        public string Summary;
        public Tone Tone = Tone.Info;

        /// <summary>True when the battery answers but is taking no charge.</summary>
        public bool NotCharging;

        /// <summary>True when a battery answers and another battery bay is empty.</summary>
        public bool EmptyBay;

        /// <summary>True when the battery is present but has lost much of its capacity.</summary>
        public bool Worn;

        public List<CauseScore> Causes = new List<CauseScore>();
        public List<ChainNode> Chain = new List<ChainNode>();
        public List<CheckLine> Checks = new List<CheckLine>();

        /// <summary>The USB UPS, shown apart from the laptop battery.</summary>
        public List<CheckLine> Ups = new List<CheckLine>();

        /// <summary>
        /// Index of the chain node where it breaks, -1 when nothing points at
        /// one.
        /// </summary>
        public int BreakIndex = -1;

        public bool Missing
        {
            // BuildChain computes a break from the cause only for these four verdicts.
            get { return Verdict == Verdict.PackMissing || Verdict == Verdict.DriverProblem || Verdict == Verdict.FirmwareHiccup || Verdict == Verdict.DeviceDisabled; }
        }
    }

    /// <summary>
    /// One link of the fallback chain, as the screen draws it.
    /// </summary>
    internal sealed class ChainNode
    {
        public ChainNode(string title, string glyph) { Title = title; Glyph = glyph; }
        public string Title;
        public string Glyph;
        public Tone Tone = Tone.Neutral;
        public string Status;
        public List<string> Evidence = new List<string>();

        /// <summary>
        /// Tone and Status are replaced but facts are appended, so a second call adds to the earlier
        /// facts. Null and empty facts are dropped.
        /// </summary>
        public void Set(Tone t, string value, params string[] facts)
        {
            Tone = t; Status = value;
            foreach (var f in facts) if (!string.IsNullOrEmpty(f)) Evidence.Add(f);
        }
    }
}
