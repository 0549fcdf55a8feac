/*
 * Keeps the diagnostic's record for one laptop and saves and reloads it as JSON. Callers report
 * progress on each step through Mark, and report each run's result through NoteSeen or
 * NoteMissing. When a battery that was missing comes back, the step being tried at that moment is
 * marked Worked and kept as ReturnedStep. Load reads the file through FromJson, and Save writes
 * what ToJson gives. Read and write errors do not stop the tool: loading falls back to empty notes
 * and saving logs the error. Blank values are left out of the file and load back as blank.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using LanmeLio.Kit;

namespace LanmeLio.NoBattery
{
    // The memory of the diagnostic for one laptop: which step worked, which did not, what the battery read last, when,
    // and which step is being tried.
    //
    // Saved to %LOCALAPPDATA%\LanmeLio\BatteryNotDetected\notes.json.
    internal sealed class Notes
    {
        /// <summary>
        /// Times are written and read with this pattern only, to the whole second and with no time
        /// zone, so a reloaded value loses any fraction of a second and comes back with an
        /// unspecified kind.
        /// </summary>
        private const string TimeFormat = "yyyy-MM-dd'T'HH:mm:ss";

        public bool? IsLaptop;                              // null = nobody has been asked yet
        public Answer BiosSees;
        public Answer RunsUnplugged;
        public Answer Removable;
        public string Trying;                               // the step being tried, if any
        public DateTime? TryingSince;
        public DateTime? MissingSince;                      // set when a later run finds no battery at all
        public DateTime? ReturnedAt;                        // its most recent reappearance, and the step then on
        public string ReturnedStep;
        public DateTime? SeenAt;
        public int? SeenPercent;
        public double? SeenFullWh;
        public double? SeenDesignWh;
        public int? SeenCycles;
        public string SeenName;
        public string SeenMaker;
        public string SeenChemistry;

        /// <summary>
        /// A step that is Open has no entry here or in StepTimes; ids compare ordinally, so case
        /// matters.
        /// </summary>
        public readonly Dictionary<string, StepState> Steps = new Dictionary<string, StepState>(StringComparer.Ordinal);
        /// <summary>
        /// Keyed like Steps and holding when each step last changed state; a loaded step may have
        /// no time if its "at" was missing or unreadable.
        /// </summary>
        public readonly Dictionary<string, DateTime> StepTimes = new Dictionary<string, DateTime>(StringComparer.Ordinal);

        /// <summary>
        /// Any id never marked, or last marked Open, reads as Open.
        /// </summary>
        public StepState State(string id)
        {
            StepState s;
            return Steps.TryGetValue(id, out s) ? s : StepState.Open;
        }

        public bool WasTried(string id)
        {
            return State(id) == StepState.Tried;
        }

        /// <summary>
        /// At most one step is Trying at a time. Marking a step Trying first closes any other step
        /// as Tried at the same moment, and that recursive call also clears Trying before it is set
        /// to the new id. Marking the current step with any other state clears Trying. Example:
        /// Trying is "a"; Mark("b", Trying, t) leaves "a" Tried at t and "b" Trying since t.
        /// </summary>
        public void Mark(string id, StepState state, DateTime now)
        {
            if (state == StepState.Trying)
            {
                if (Trying != null && !string.Equals(Trying, id, StringComparison.Ordinal))
                    Mark(Trying, StepState.Tried, now);   // only one step is being tried at a time
                Trying = id;
                TryingSince = now;
            }
            else if (string.Equals(Trying, id, StringComparison.Ordinal))
            {
                Trying = null;
                TryingSince = null;
            }
            // Open forgets the step entirely rather than storing Open, which is what State returns
            // for an absent id anyway.
            if (state == StepState.Open)
            {
                Steps.Remove(id);
                StepTimes.Remove(id);
            }
            else
            {
                Steps[id] = state;
                StepTimes[id] = now;   // when it stopped, so a step that cleared is still seen to have cleared
            }
        }

        // A battery was found. Returns true if an earlier run said it was missing: the step on then is the one that
        // brought it back. Only a reading that was taken is kept: never what is blank.
        public bool NoteSeen(DateTime now, LastSeen facts)
        {
            // True only when an earlier run noted the battery missing; a later sighting with no
            // new NoteMissing in between returns false.
            bool first = MissingSince.HasValue;
            if (first)
            {
                ReturnedAt = now;
                // Copied before Mark runs, because marking the step Worked clears Trying.
                ReturnedStep = Trying;
                if (Trying != null)
                    Mark(Trying, StepState.Worked, now);   // it had the laptop back, so it is not still being worked on
                MissingSince = null;
            }
            SeenAt = now;
            if (facts != null)
            {
                // Each ?? keeps the earlier reading where the new one is blank, so a run that
                // reads only the percent leaves the saved capacity and cycle count in place.
                SeenPercent = facts.Percent ?? SeenPercent;
                SeenFullWh = facts.FullWh ?? SeenFullWh;
                SeenDesignWh = facts.DesignWh ?? SeenDesignWh;
                SeenCycles = facts.Cycles ?? SeenCycles;
                SeenName = facts.Name ?? SeenName;
                SeenMaker = facts.Maker ?? SeenMaker;
                SeenChemistry = facts.Chemistry ?? SeenChemistry;
            }
            return first;
        }

        public void NoteMissing(DateTime now)
        {
            // Keeps the first time the battery went missing; further calls while it stays missing
            // do not move that time forward.
            if (!MissingSince.HasValue) MissingSince = now;
        }

        /// <summary>
        /// Returns null until a reading has been noted. With SeenPercent 57 the text ends "at 57%";
        /// with no percent it stops after "battery".
        /// </summary>
        public TraceEvent SeenTrace()
        {
            if (!SeenAt.HasValue) return null;
            return new TraceEvent(SeenAt.Value, TraceKind.Seen, "This app", "This app read the battery" +
                                  (SeenPercent.HasValue ? " at " + SeenPercent.Value + "%" : ""))
            {
                Percent = SeenPercent, FullWh = SeenFullWh, DesignWh = SeenDesignWh, Cycles = SeenCycles
            };
        }

        /// <summary>
        /// Null when nothing was ever seen; otherwise the saved readings as they stand, any of
        /// which may be blank.
        /// </summary>
        public LastSeen SeenFacts()
        {
            if (!SeenAt.HasValue) return null;
            return new LastSeen
            {
                When = SeenAt, Percent = SeenPercent, FullWh = SeenFullWh, DesignWh = SeenDesignWh,
                Cycles = SeenCycles, Name = SeenName, Maker = SeenMaker, Chemistry = SeenChemistry
            };
        }

        /// <summary>
        /// Clears the answers and steps but keeps MissingSince and the last battery reading, so a
        /// later sighting can still report the return.
        /// </summary>
        public void Reset()
        {
            IsLaptop = null;
            BiosSees = RunsUnplugged = Removable = Answer.Unknown;
            Steps.Clear();
            StepTimes.Clear();
            Trying = null;
            TryingSince = null;
            ReturnedAt = null;
            ReturnedStep = null;
        }

        /// <summary>
        /// True once any answer or step is recorded; battery readings and MissingSince do not
        /// count.
        /// </summary>
        public bool HasAnything
        {
            get { return IsLaptop.HasValue || BiosSees != Answer.Unknown || RunsUnplugged != Answer.Unknown ||
                    Removable != Answer.Unknown || Steps.Count > 0 || Trying != null; }
        }

        public static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "LanmeLio", "BatteryNotDetected", "notes.json");
            }
        }

        /// <summary>
        /// A missing file gives empty notes, and so do read and access errors; unparsable JSON is
        /// turned into empty notes inside FromJson.
        /// </summary>
        public static Notes Load(string path)
        {
            try
            {
                if (!File.Exists(path)) return new Notes();
                return FromJson(File.ReadAllText(path, Encoding.UTF8));
            }
            catch (IOException) { return new Notes(); }               // a file that cannot be read must not keep the tool shut
            catch (UnauthorizedAccessException) { return new Notes(); }
        }

        /// <summary>
        /// Creates the folder first; on failure the error is logged and the caller carries on.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, ToJson(), Encoding.UTF8);
            }
            catch (IOException ex) { KitProgram.LogError(ex); }        // worth keeping; not worth stopping for
            catch (UnauthorizedAccessException ex) { KitProgram.LogError(ex); }
        }

        /// <summary>
        /// Invariant culture keeps dates and numbers in the same form whatever the user's regional
        /// settings.
        /// </summary>
        private static readonly CultureInfo C = CultureInfo.InvariantCulture;

        private static string T(DateTime? t)
        {
            return t.HasValue ? t.Value.ToString(TimeFormat, C) : null;
        }

        /// <summary>
        /// A missing or malformed value gives null rather than an exception.
        /// </summary>
        private static DateTime? Time(object o, string key)
        {
            DateTime t;
            string s = Json.Str(o, key) ?? "";
            return DateTime.TryParseExact(s, TimeFormat, C, DateTimeStyles.None, out t) ? (DateTime?)t : null;
        }

        private static int? Int(object o, string key)
        {
            double? n = Json.Num(o, key);
            // The cast drops any fraction toward zero, so 57.9 becomes 57.
            return n.HasValue ? (int?)n.Value : null;
        }

        /// <summary>
        /// Only exact lowercase "yes" and "no" count; anything else, including an absent key, is
        /// Unknown.
        /// </summary>
        private static Answer Ans(object o, string key)
        {
            switch (Json.Str(o, key))
            {
                case "yes": return Answer.Yes;
                case "no": return Answer.No;
                default: return Answer.Unknown;
            }
        }

        private static string Ans(Answer a)
        {
            // Unknown maps to null, so Put leaves the key out and it reads back as Unknown.
            switch (a) { case Answer.Yes: return "yes"; case Answer.No: return "no"; default: return null; }
        }

        private static void Put(JsonObject o, string key, object value)
        {
            // Null values are left out, so the file holds only what is known and absent keys load
            // as blank.
            if (value != null) o.Add(key, value);
        }

        public string ToJson()
        {
            JsonObject o = new JsonObject();
            // The version is written, but FromJson does not read it.
            o.Add("version", 1);
            if (IsLaptop.HasValue) o.Add("isLaptop", IsLaptop.Value ? "yes" : "no");
            Put(o, "biosSees", Ans(BiosSees));
            Put(o, "runsUnplugged", Ans(RunsUnplugged));
            Put(o, "removable", Ans(Removable));
            Put(o, "trying", Trying);
            Put(o, "tryingSince", T(TryingSince));
            Put(o, "missingSince", T(MissingSince));
            Put(o, "returnedAt", T(ReturnedAt));
            Put(o, "returnedStep", ReturnedStep);
            List<object> steps = new List<object>();
            foreach (KeyValuePair<string, StepState> s in Steps)
            {
                JsonObject so = new JsonObject();
                so.Add("id", s.Key);
                // States are saved by enum name and read back with Enum.TryParse, so renaming a
                // StepState member makes older saved entries be skipped on load.
                so.Add("state", s.Value.ToString());
                DateTime when;
                if (StepTimes.TryGetValue(s.Key, out when)) so.Add("at", T(when));
                steps.Add(so);
            }
            o.Add("steps", steps);
            // The battery block is written only once something has been seen, and each blank
            // number inside it is left out.
            if (SeenAt.HasValue)
            {
                JsonObject b = new JsonObject();
                b.Add("at", T(SeenAt));
                if (SeenPercent.HasValue) b.Add("percent", SeenPercent.Value);
                if (SeenFullWh.HasValue) b.Add("fullWh", SeenFullWh.Value);
                if (SeenDesignWh.HasValue) b.Add("designWh", SeenDesignWh.Value);
                if (SeenCycles.HasValue) b.Add("cycles", SeenCycles.Value);
                Put(b, "name", SeenName);
                Put(b, "maker", SeenMaker);
                Put(b, "chemistry", SeenChemistry);
                o.Add("lastBattery", b);
            }
            return Json.Serialize(o, true);
        }

        public static Notes FromJson(string json)
        {
            Notes n = new Notes();
            object root;
            // A parse failure of these kinds yields empty notes rather than stopping the tool.
            try { root = Json.Parse(json); }
            catch (ArgumentException) { return n; }
            catch (InvalidOperationException) { return n; }
            catch (FormatException) { return n; }
            if (root == null) return n;
            Answer a = Ans(root, "isLaptop");
            // IsLaptop stays null unless the file says yes or no.
            if (a != Answer.Unknown) n.IsLaptop = (a == Answer.Yes);
            n.BiosSees = Ans(root, "biosSees");
            n.RunsUnplugged = Ans(root, "runsUnplugged");
            n.Removable = Ans(root, "removable");
            n.Trying = Json.Str(root, "trying");
            n.TryingSince = Time(root, "tryingSince");
            n.MissingSince = Time(root, "missingSince");
            n.ReturnedAt = Time(root, "returnedAt");
            n.ReturnedStep = Json.Str(root, "returnedStep");
            foreach (object step in Json.Arr(root, "steps"))
            {
                string id = Json.Str(step, "id");
                // Entries with no id or with an unrecognised state are dropped; when an id
                // repeats, the later entry wins.
                if (string.IsNullOrEmpty(id)) continue;
                StepState ss;
                if (!Enum.TryParse(Json.Str(step, "state") ?? "", out ss)) continue;
                n.Steps[id] = ss;
                DateTime? w = Time(step, "at");
                if (w.HasValue) n.StepTimes[id] = w.Value;
            }
            object b = Json.Obj(root, "lastBattery");
            if (b != null)
            {
                // If "at" is missing the readings still load but SeenAt stays null, so SeenTrace,
                // SeenFacts and the next ToJson treat the battery as never seen.
                n.SeenAt = Time(b, "at");
                n.SeenPercent = Int(b, "percent");
                n.SeenFullWh = Json.Num(b, "fullWh");
                n.SeenDesignWh = Json.Num(b, "designWh");
                n.SeenCycles = Int(b, "cycles");
                n.SeenName = Json.Str(b, "name");
                n.SeenMaker = Json.Str(b, "maker");
                n.SeenChemistry = Json.Str(b, "chemistry");
            }
            return n;
        }
    }
}
