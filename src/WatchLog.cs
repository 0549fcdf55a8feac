using System;
using System.Collections.Generic;

namespace LanmeLio.NoBattery
{
    /// <summary>What changed since the last sample: the history that makes a loose contact visible.</summary>
    internal sealed class WatchLog
    {
        public readonly List<KeyValuePair<DateTime, string>> Lines = new List<KeyValuePair<DateTime, string>>();
        public readonly List<Kit.Tone> Tones = new List<Kit.Tone>();

        public int Samples;
        public int Appeared;
        public int Vanished;
        public WatchSample Last;
        public WatchSample FirstReading;

        private void Add(DateTime t, Kit.Tone tone, string text)
        {
            // The newest entry goes at index 0, so the list reads latest first.
            Lines.Insert(0, new KeyValuePair<DateTime, string>(t, text));
            Tones.Insert(0, tone);
            // Lines and Tones are matched by index. Both are trimmed at the same place, keeping
            // the 40 newest entries in each.
            if (Lines.Count > 40) { Lines.RemoveAt(40); Tones.RemoveAt(40); }
        }

        /// <summary>
        /// Outside messages share the same list and the same 40-entry limit as the sample events.
        /// </summary>
        public void Note(DateTime t, Kit.Tone tone, string text) { Add(t, tone, text); }

        /// <summary>Compares the new sample with the one before it and remembers what happened.</summary>
        public bool Feed(WatchSample w)
        {
            // The result is true only when the battery moves from absent to present between two
            // samples. A battery already there on the first sample never returns true.
            bool firstDetection = false;
            var prev = Last;
            // Samples counts every call, including the first one, which has nothing to compare
            // with.
            Samples++;
            Last = w;

            if (prev == null)
            {
                // The first sample has nothing to compare with. If the battery is already there
                // on the very first one, its reading is kept.
                if (w.Present) FirstReading = w;
                return false;
            }

            // Charger cable events.
            if (prev.AcKnown && w.AcKnown && prev.OnAc != w.OnAc)
                Add(w.Time, Kit.Tone.Neutral, w.OnAc ? "Charger plugged in" : "Charger unplugged");

            if (!prev.DeviceListed && w.DeviceListed) Add(w.Time, Kit.Tone.Info, "Windows found the battery device");
            if (prev.DeviceListed && !w.DeviceListed) Add(w.Time, Kit.Tone.Warn, "The battery device disappeared from Windows");
            // Problem code changes are only compared while the device is listed in both samples.
            // Appearing and disappearing are logged by the two lines above.
            if (prev.DeviceListed && w.DeviceListed && prev.Problem != w.Problem)
                Add(w.Time, w.Problem == 0 ? Kit.Tone.Good : Kit.Tone.Warn,
                    w.Problem == 0 ? "The battery device works again (no problem code)" : "The battery device now reports code " + w.Problem);

            if (!prev.Present && w.Present)
            {
                Appeared++;
                // This is overwritten at every reappearance, so it holds the reading from the
                // latest detection, not the earliest.
                FirstReading = w;
                firstDetection = true;
                Add(w.Time, Kit.Tone.Good, "Battery detected" + (w.Percent.HasValue ? ": " + w.Percent.Value + "%" : ""));
            }
            if (prev.Present && !w.Present)
            {
                // Only a present-to-absent change between two samples counts. A battery missing
                // from the very first sample adds nothing here.
                Vanished++;
                Add(w.Time, Kit.Tone.Bad, "The battery is gone again");
            }
            return firstDetection;
        }

        /// <summary>Disappeared at least twice: the signature of a loose contact, as opposed to
        /// a firmware that simply never reports the battery.</summary>
        public bool LooseContact { get { return Vanished >= 2; } }
    }

    internal sealed class WatchSample
    {
        public DateTime Time;
        public bool Present;
        /// <summary>
        /// Percent is null when no charge was read. The detection entry then leaves out the
        /// percentage.
        /// </summary>
        public int? Percent;
        public double? Volts;
        public bool Charging;
        public bool OnAc;
        public bool AcKnown;
        public bool DeviceListed;
        /// <summary>
        /// 0 means no problem code. Any other value is logged as the code Windows reports.
        /// </summary>
        public int Problem;
        public SlotReading Slot;
    }
}
