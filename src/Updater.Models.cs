/*
 * Runs an update or a model-pack task for one install folder and returns the process exit code. Go
 * sends any model option to ModelRun, which loads the verified local catalog and then scans,
 * moves, adds or removes model packs, quietly or through a ModelWindow. Any other run takes the
 * folder lock, recovers an interrupted update, builds a plan, and then reports and applies it
 * quietly, renders a snapshot, or opens an UpdateWindow. AddModels and RemoveModels both compare a
 * ModelPlan with the catalog, fill a Changes set and pass it to Replace. A Job carries progress,
 * cancel and wait state between the running work and its caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Input;
using System.Windows.Interop;
using System.Web.Script.Serialization;

namespace CalteRen {
    static partial class Updater {
        /// <summary>
        /// Matches only a whole path of the form units/ followed by exactly 64 lowercase hex digits
        /// and .json, capturing the digits in group 1; uppercase hex or any extra prefix or suffix
        /// fails the match.
        /// </summary>
        static readonly Regex ListRef = new Regex(@"^units/([0-9a-f]{64})\.json$");

        /// <summary>
        /// Returns 0 when the run finishes, is up to date, or only checked; returns 1 when the plan
        /// is refused or another run holds the folder and a busy window was shown.
        /// </summary>
        static int Go(Args args) {
            string target = args.Get("target") ?? Target();
            int parent;
            // A missing or unparsable --after-pid skips the wait; a process that is already gone
            // makes GetProcessById throw, and that is ignored so the run goes on.
            if (int.TryParse(args.Get("after-pid") ?? "", out parent)) {
                try {
                    System.Diagnostics.Process.GetProcessById(parent).WaitForExit();
                } catch { }
            }
            // The model pages act on the signed catalog this install was made from.
            if (args.Has("add") || args.Has("remove") || args.Has("models")
                || args.Has("models-folder") || args.Has("scan-models")) {
                // Model runs skip the lock and recovery below; ModelRun handles its own locking.
                return ModelRun(target, args);
            }
            bool quiet = args.Has("check") || args.Has("quiet");
            string recovered = null;
            // A --check run that cannot get the lock still goes on to plan and report, but without
            // calling Recover, because it never writes to the folder.
            if (!Lock(target)) {
                if (!args.Has("check")) {
                    // A quiet or snapshot run must not show a window while another
                    // update is working on this folder.
                    if (quiet || args.Has("snapshot")) {
                        throw new InvalidOperationException("Another LANDALIO Update is working on this folder. Let it finish first.");
                    }
                    var busyApp = new Application();
                    busyApp.ShutdownMode = ShutdownMode.OnMainWindowClose;
                    var busy = new UpdateWindow(target, null, args);
                    busy.Say("LANDALIO Update is already running", "Another LANDALIO Update is working on this folder. Let it finish first.");
                    busyApp.Run(busy.Window);
                    return 1;
                }
            } else {
                // Recover runs only while this process holds the lock; a non-null result describes
                // what it put back and is passed on to the window's finish line.
                recovered = Recover(target);
                if (recovered != null)
                    Program.Report(args, "RECOVERED: " + recovered);
            }
            string server = Server(target, args);
            if (args.Has("check") || args.Has("quiet")) {
                UpdatePlan plan;
                try {
                    // In quiet and check modes a refusal is not shown in a window: it becomes a
                    // REFUSED line and exit code 1, plus a JSON file when --json names a path.
                    plan = Plan(target, server, args);
                } catch (UpdateRefused r) {
                    if (args.Has("json") && !string.IsNullOrEmpty(args.Get("json")))
                        WriteJson(args.Get("json"), new Dictionary<string, object>{{"refused", r.Message}, {"heading", r.Heading}, {"installed", Installed(target)}});
                    Program.Report(args, "REFUSED: " + r.Message);
                    return 1;
                }
                if (args.Has("check")) {
                    if (!string.IsNullOrEmpty(args.Get("json")))
                        WriteJson(args.Get("json"), JsonPlan(plan));
                    // && binds tighter than ||, so the IsInstalled test applies only to New rows;
                    // a new unit that is not installed is listed under NEW below instead of
                    // counting as a change.
                    var changed = plan.Rows.Where(r => r.Kind == RowKind.Update || r.Kind == RowKind.Required || r.Kind == RowKind.New && plan.IsInstalled(r.Unit)).ToList();
                    Program.Report(args, changed.Count == 0
                        ? "UP TO DATE: " + plan.Installed
                        : "UPDATE: " + plan.Installed + " -> " + plan.Catalog.Version + ": " + string.Join("; ", changed.Select(r => Describe(plan, r))));
                    foreach (var r in plan.Rows.Where(r => r.Kind == RowKind.New && !plan.IsInstalled(r.Unit)))
                        Program.Report(args, "NEW: " + Describe(plan, r) + (r.Pack.Length > 0 ? " [" + r.Pack + "]" : ""));
                    foreach (var r in plan.Rows.Where(r => r.Kind == RowKind.Offer))
                        Program.Report(args, "AVAILABLE IN " + r.Pack + ": " + r.Title);
                    // Held units are only reported here and the check still returns 0.
                    foreach (var r in plan.Rows.Where(r => r.Held.Length > 0))
                        Program.Report(args, "HELD: " + r.Unit + ": your " + r.Held + " licence does not cover " + plan.Catalog.Version);
                    return 0;
                }
                // Units(args) may return null when --units is absent, and that is treated as
                // naming nothing.
                var named = Units(args) ?? new HashSet<string>();
                // A held unit is left behind unless it is named with --units.
                var chosen = plan.Rows.Where(r => (r.Kind == RowKind.Update || r.Kind == RowKind.Required || r.Kind == RowKind.New && plan.IsInstalled(r.Unit)) && (r.Held.Length == 0 || named.Contains(r.Unit))).Select(r => r.Unit).ToList();
                foreach (var r in plan.Rows.Where(r => r.Held.Length > 0 && plan.IsInstalled(r.Unit) && !named.Contains(r.Unit)))
                    Program.Report(args, "HELD: " + r.Unit + ": your " + r.Held + " licence does not cover " + plan.Catalog.Version + " (name it with --units to update it anyway)");
                // Units and packs are NAMED here.
                foreach (var k in named) {
                    // Each named key gets one outcome: a tickable row is added once, an Offer row
                    // is skipped for lack of licence, a catalog key with no actionable row is
                    // "nothing to do", and anything else is "no such unit".
                    Row r = plan.RowOf(k);
                    if (r != null && r.Tickable) {
                        if (!chosen.Contains(k)) chosen.Add(k);
                    } else if (r != null && r.Kind == RowKind.Offer) {
                        Program.Report(args, "SKIPPED: " + k + ": your licence does not cover " + r.Pack + " (available in " + r.Pack + ")");
                    } else if (plan.Catalog.ByKey.ContainsKey(k)) {
                        Program.Report(args, "SKIPPED: " + k + ": nothing to do");
                    } else {
                        Program.Report(args, "SKIPPED: " + k + ": no such unit");
                    }
                }
                // An empty closure ends the run as up to date before any file is touched; Apply
                // still receives chosen, while work is used only for the report lines.
                List<string> work = Closure(plan, chosen, null, null);
                if (work.Count == 0) {
                    Program.Report(args, "UP TO DATE: " + Installed(target));
                    return 0;
                }
                Program.Report(args, "UPDATE: " + plan.Installed + " -> " + plan.Catalog.Version + ": " + string.Join(", ", work));
                // Apply fills this job's Shared and LinkedFiles counters, and those counters
                // decide whether the SHARED and LINKED lines are printed.
                var quietJob = new Job();
                Apply(target, server, plan, chosen, quietJob);
                Program.Report(args, "OK: " + string.Join(", ", work) + "; the install is at " + Installed(target) + (NukeRunning() ? " (restart Nuke to use it)" : ""));
                if (quietJob.Shared > 0) Program.Report(args, "SHARED: " + Size(quietJob.Shared) + " of identical copies made one file");
                if (quietJob.LinkedFiles > 0) Program.Report(args, "LINKED: " + quietJob.LinkedFiles + " file(s), " + Size(quietJob.Linked) + ", were here already under another name: put in place, nothing downloaded or copied");
                return 0;
            }
            var app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            // A snapshot run renders the window to the --snapshot file and returns without
            // starting the message loop; a refused plan is rendered as the window's message
            // instead.
            if (args.Has("snapshot")) {
                var window = new UpdateWindow(target, server, args);
                window.Recovered = recovered;
                try {
                    window.Show(Plan(target, server, args));
                    if (args.Has("select-all")) window.SelectAll();
                } catch (UpdateRefused r) {
                    window.Say(r.Heading, r.Message);
                }
                Program.Snapshot(window.Window, args.Get("snapshot"));
                return 0;
            }
            // Interactive path: app.Run blocks until the main window closes, and the exit code is
            // 0 whatever the window did.
            var uw = new UpdateWindow(target, server, args);
            uw.Recovered = recovered;
            uw.Look();
            app.Run(uw.Window);
            return 0;
        }

        // The signed release catalog the installed units were made from, kept in
        // the work folder at releases/<version>.json.
        public static Catalog LocalCatalog(string target) {
            string installed = Installed(target);
            string keep = Path.Combine(target, Work, "releases", installed + ".json");
            if (!File.Exists(keep))
                throw new IOException("This install needs a compatible LANDALIO Tools update before model packs can be managed.");
            byte[] raw = File.ReadAllBytes(keep);
            // The signature is checked over the raw bytes before Embedded.Decode, so no document
            // is parsed unless it verifies.
            if (!UpdateKeys.Verify(raw, File.ReadAllBytes(Path.ChangeExtension(keep, "sig"))))
                throw new InvalidDataException("Installed release catalog signature is invalid");
            var doc = Embedded.Decode(raw);
            var c = Catalog.FromLatest(doc);
            return c;
        }

        /// <summary>
        /// Builds a plan from the on-disk index only; each index entry maps a path to a pair whose
        /// Key is the file's sha. Paths the catalog maps to no unit are ignored, so files from
        /// other catalogs never count.
        /// </summary>
        public static UpdatePlan ModelPlan(string target, Catalog c) {
            UseModelsFolder(target, c);
            var p = new UpdatePlan();
            p.Catalog = c;
            p.Installed = Installed(target);
            p.Signed = true; // the catalog came from a signed release
            p.Index = ReadIndex(target);
            // Only this catalog's own files count as its installed copy.
            foreach (var kv in p.Index) {
                string k = c.UnitOf(kv.Key);
                if (k == null) continue;
                if (!p.Local.ContainsKey(k)) p.Local[k] = new List<KeyValuePair<string, string>>();
                p.Local[k].Add(new KeyValuePair<string, string>(kv.Key, kv.Value.Key));
                p.LocalShas.Add(kv.Value.Key);
            }
            // A unit whose copy is not this catalog's recipe, or misses a file, is outdated.
            foreach (var kv in p.Local) {
                // The unit's revision is derived from its (path, sha) pairs; it is outdated when
                // that revision differs from the catalog's or when any of its indexed files is
                // gone from disk.
                p.LocalRev[kv.Key] = Catalog.Rev(kv.Value);
                if (p.LocalRev[kv.Key] == c.ByKey[kv.Key].Rev
                    && !kv.Value.Any(pair => !File.Exists(Full(target, pair.Key)))) continue;
                p.Outdated.Add(kv.Key);
            }
            return p;
        }

        // The chosen models and engines with everything they need.
        public static List<string> ModelClosure(Catalog c, IEnumerable<string> chosen) {
            // Depth-first walk over Needs. all.Add returning false stops repeats, so shared needs
            // and cycles end. For example, with A and B both needing runtime R, choosing {A, B}
            // gives A, B and R once each, in HashSet order.
            var all = new HashSet<string>();
            Action<string> add = null;
            add = delegate(string k) {
                Unit u;
                // The kind check runs before the duplicate check, so any need that is neither
                // models nor runtime throws, even when it is reached through another unit.
                if (!c.ByKey.TryGetValue(k, out u) || (u.Kind != "models" && u.Kind != "runtime"))
                    throw new ArgumentException("Unknown model or engine: " + k);
                if (!all.Add(k)) return;
                foreach (var n in u.Needs) add(n);
            };
            foreach (string k in chosen) add(k);
            return all.ToList();
        }

        // A model is ready when its installed copy is the recipe this catalog has.
        public static bool Ready(string target, UpdatePlan plan, string key) {
            // Ready needs all three: a recorded local revision, equality with the catalog's
            // revision, and no Outdated mark, which AddModels may add after hashing.
            string rev;
            return plan.LocalRev.TryGetValue(key, out rev)
                && rev == plan.Catalog.ByKey[key].Rev && !plan.Outdated.Contains(key);
        }

        public static void AddModels(string target, string server, Catalog c, IEnumerable<string> chosen,
                Job job, Args args) {
            // Order matters: verify the runtime's users, re-check installed files, collect
            // changes, look for older and identical copies, check room, refuse on a journal,
            // fetch, wait for Nuke, then place shared files and replace.
            UpdatePlan plan = ModelPlan(target, c);
            List<string> closure = ModelClosure(c, chosen);
            // Installed code that runs these models must already be at this catalog's recipe.
            foreach (Unit u in c.Units.Where(u => u.Kind != "models" && u.Kind != "runtime" && u.Runtime.Any(closure.Contains))) {
                if (plan.IsInstalled(u.Key) && plan.LocalRev[u.Key] != u.Rev)
                    throw new IOException("Update the AI code to a compatible release before adding models.");
            }
            // A listed file that is missing, resized or altered counts as not installed.
            foreach (string k in closure) {
                // Only files the index records with the expected sha are checked; a mismatch drops
                // the index entry, so the pass below sees the file as absent and writes or adopts
                // it again. Files under a shared path are checked by size only, without hashing.
                foreach (RemoteFile f in GetList(target, server, plan, k).Files) {
                    string path = Full(target, f.Path);
                    KeyValuePair<string, long> e;
                    if (plan.Index.TryGetValue(f.Path, out e) && e.Key == f.Sha) {
                        if (!File.Exists(path) || new FileInfo(path).Length != f.Size
                                || SharedPath(target, f.Path) == null && Hash(path) != f.Sha) {
                            plan.Index.Remove(f.Path);
                            plan.Outdated.Add(k);
                        }
                    }
                }
                // ALREADY PRESENT is only a report; the unit still goes through the next pass,
                // where files that already match produce no change.
                if (Ready(target, plan, k))
                    Program.Report(args, "ALREADY PRESENT: " + k);
            }
            var changes = new Changes();
            // Read fresh from disk because plan.Index has had entries dropped above; this copy
            // finds old files of each unit that its new list no longer names.
            var index = ReadIndex(target);
            foreach (string key in closure) {
                changes.Units.Add(key);
                UnitList list = GetList(target, server, plan, key);
                foreach (RemoteFile f in list.Files) {
                    KeyValuePair<string, long> e;
                    // A file is needed when the index lacks it, records another sha, or it is
                    // missing on disk; if the shared store has it, it is adopted instead of
                    // downloaded.
                    if (!plan.Index.TryGetValue(f.Path, out e) || e.Key != f.Sha || !File.Exists(Full(target, f.Path))) {
                        if (SharedHas(target, f)) {
                            changes.Adopt.Add(f);
                        } else {
                            changes.Write.Add(f);
                            changes.Parts[f.Sha] = list.Blobs[f.Sha];
                        }
                    }
                }
                var wanted = new HashSet<string>(list.Files.Select(f => f.Path));
                foreach (string p in index.Keys.Where(p => c.UnitOf(p) == key && !wanted.Contains(p)))
                    changes.Remove.Add(p);
            }
            // Older copies are searched only for units not installed yet; CheckRoom then sizes the
            // whole change set before any download.
            FindOlder(target, server, changes, job, closure.Where(k => !plan.IsInstalled(k)).ToList());
            FindSame(target, changes, job);
            CheckRoom(target, changes);
            if (File.Exists(Path.Combine(target, Work, "journal.txt")))
                throw new IOException("An unfinished update must recover before downloading.");
            // Without --wait a busy file fails the run before anything is downloaded; with --wait
            // the check moves after Fetch, into the loop below.
            Busy busy = job.Wait ? null : InUse(target, changes);
            if (busy != null)
                throw new IOException("Close Nuke first: " + busy);
            Fetch(target, server, plan, changes, job);
            if (job.Cancel)
                throw new OperationCanceledException();
            // With --wait the downloaded models are put in place once Nuke lets go of the files.
            while ((busy = InUse(target, changes)) != null) {
                if (!job.Wait)
                    throw new IOException("Close Nuke first: " + busy);
                string unit = c.UnitOf(busy.Path);
                Unit held;
                string name = unit != null && c.ByKey.TryGetValue(unit, out held) ? held.Name : busy.Path;
                if (job.Waiting == null)
                    Program.Report(args, "WAITING: " + busy);
                job.Waiting = "Waiting for you to close Nuke. " + busy.Holders + " has " + name + " open; the models install on their own when it closes.";
                for (int i = 0; i < 20 && !job.Cancel; i++)
                    Thread.Sleep(100);
                if (job.Cancel)
                    throw new OperationCanceledException();
            }
            // Clearing Waiting first tells the caller the wait is over before the files are placed
            // and Finish runs.
            job.Waiting = null;
            PlaceShared(target, changes, job);
            Replace(target, changes, job);
            Installer.Finish(target);
            Program.Report(args, "MODELS INSTALLED: " + string.Join(", ", closure));
            if (job.LinkedFiles > 0)
                Program.Report(args, "LINKED: " + job.LinkedFiles + " file(s), " + Size(job.Linked) + ", were here already under another name: put in place, nothing downloaded or copied");
            long shared = 0;
            try {
                // A failure while merging identical copies comes after the install has finished
                // and is swallowed, leaving shared at 0 and printing no SHARED line.
                shared = ShareCopies(target, job);
                job.Shared += shared;
            } catch { }
            if (shared > 0)
                Program.Report(args, "SHARED: " + Size(shared) + " of identical copies made one file");
        }

        public static void CheckSpace(string target, long need) {
            // A negative free-space value is treated as unknown and never fails; for example, need
            // 10 GB with 4 GB free throws, while free = -1 passes.
            long free = FreeBytes(target);
            if (free >= 0 && free < need)
                throw new IOException("Needs " + Size(need) + " of free space including staging and rollback; "
                    + Size(free) + " is available.");
        }

        // Hidden entries are not ordinary optional slots and never accept removal
        // through this tool. What a model still installed needs stays.
        public static void RemoveModels(string target, Catalog c, IEnumerable<string> chosen, Job job, Args args) {
            // Nothing is read or changed while a journal is present; every requested key is then
            // validated before any change is built.
            if (File.Exists(Path.Combine(target, Work, "journal.txt")))
                throw new IOException("An unfinished update must recover before removing models.");
            var requested = new HashSet<string>(chosen);
            UpdatePlan plan = ModelPlan(target, c);
            foreach (string k in requested) {
                if (!c.ByKey.ContainsKey(k) || c.ByKey[k].Kind != "models" || c.ByKey[k].Hidden)
                    throw new ArgumentException("Choose a visible model pack to remove: " + k);
            }
            // keep is everything the other installed visible models still need. For example, with
            // A and B both installed and needing R, removing A gives keep {B, R} and gone {A};
            // removing both gives gone {A, B, R}.
            List<string> keep = ModelClosure(c, c.Units
                .Where(u => u.Kind == "models" && !u.Hidden && plan.IsInstalled(u.Key) && !requested.Contains(u.Key))
                .Select(u => u.Key));
            List<string> gone = ModelClosure(c, requested).Where(k => !keep.Contains(k)).ToList();
            // Research models registered outside this catalog still need the runtime.
            string registry = Environment.GetEnvironmentVariable("LANDALIO_RESEARCH_REGISTRY")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LANDALIO", "research-models.json");
            if (File.Exists(registry)) {
                try {
                    if (Embedded.Decode(File.ReadAllBytes(registry)).Values.OfType<Dictionary<string, object>>()
                            .Any(e => File.Exists(J.S(e, "weights"))))
                        gone.Remove("ai-runtime");
                } catch {
                    gone.Remove("ai-runtime");
                }
            }
            var changes = new Changes();
            changes.Units.AddRange(gone);
            // Every indexed path whose unit is in gone is deleted; unlike AddModels, a busy file
            // fails at once, with no waiting.
            foreach (string p in plan.Index.Keys) {
                if (gone.Contains(c.UnitOf(p)))
                    changes.Remove.Add(p);
            }
            Busy busy = InUse(target, changes);
            if (busy != null)
                throw new IOException("Close Nuke first: " + busy);
            if (job.Cancel)
                throw new OperationCanceledException();
            Replace(target, changes, job);
            Program.Report(args, "REMOVED: " + string.Join(", ", gone));
        }

        // A list of unit keys separated by commas or semicolons; "none" names nothing.
        public static string[] Names(string value) {
            // For example, "a; b,,none ,c" splits to a, " b", "none ", c; trimming and dropping
            // none gives a, b, c. A null value gives an empty array.
            return (value ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .Where(x => x != "none")
                .ToArray();
        }

        /// <summary>
        /// --scan-models takes priority, then --quiet; under --quiet, --models-folder is handled
        /// before the locked add or remove, and remove wins when both are given. Any other model
        /// run opens the ModelWindow and returns its Result.
        /// </summary>
        static int ModelRun(string target, Args args) {
            Catalog c = LocalCatalog(target);
            if (args.Has("scan-models")) {
                string folder = args.Get("scan-models");
                // An empty or absent folder argument scans the install's configured models folder;
                // the keys found are reported in sorted order.
                Dictionary<string, int> found = ScanModelsFolder(string.IsNullOrEmpty(folder) ? ModelsFolder(target) : folder, c);
                Program.Report(args, "MODELS FOLDER HOLDS: " + (found.Count == 0 ? "none" : string.Join(", ", found.Keys.OrderBy(k => k))));
                return 0;
            }
            if (args.Has("quiet")) {
                if (args.Has("models-folder")) {
                    MoveModels(target, Server(target, args), c, args.Get("models-folder") ?? "", new Job(), args);
                    return 0;
                }
                if (!Lock(target))
                    throw new IOException("Another installer or updater is working here.");
                try {
                    Recover(target);
                    if (args.Has("remove"))
                        RemoveModels(target, c, Names(args.Get("remove")), new Job(), args);
                    else
                        AddModels(target, Server(target, args), c, Names(args.Get("add")), new Job { Wait = args.Has("wait") }, args);
                    return 0;
                } finally { Unlock(); }
            }
            var app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            var mw = new ModelWindow(target, c, args, false);
            if (args.Has("snapshot")) {
                if (args.Get("page") == "folder") mw.FolderPage();
                Program.Snapshot(mw.Window, args.Get("snapshot"));
                return 0;
            }
            app.Run(mw.Window);
            return mw.Result;
        }

        // The GUI: add and remove are the same operation in opposite directions.
        // An empty list leaves that direction alone.
        public static void ModelWork(string target, Catalog c, string[] add, string[] remove,
                Job job, Args args) {
            // Removal runs before addition, both under one lock taken here and released in
            // finally, after Recover has put back any interrupted update.
            if (!Lock(target))
                throw new IOException("Another installer or updater is working here.");
            try {
                Recover(target);
                if (remove.Length != 0) RemoveModels(target, c, remove, job, args);
                if (add.Length != 0) AddModels(target, Server(target, args), c, add, job, args);
            } finally { Unlock(); }
        }

        public static string ModelServer(string target, Args args) {
            return Server(target, args);
        }

        // A manager must not wait for a pack's license process without limit.
        public static string LicenseOutput(string exe, string arguments) {
            return RunTool(exe, arguments, 30000);
        }

        sealed class SharedEntry {
            public long Size; public string Sha = ""; public string Release = "";
        }

        /// <summary>
        /// ToString gives the "&lt;holders&gt; is using &lt;path&gt;" text used in the Close Nuke
        /// messages.
        /// </summary>
        sealed class Busy {
            public string Path;
            public string Holders;
            public override string ToString() { return Holders + " is using " + Path; }
        }

        /// <summary>
        /// Shared between the running work and whoever watches it; Cancel is polled in AddModels'
        /// wait loop, so it is volatile to make a set from another thread visible there.
        /// </summary>
        public sealed class Job {
            public long Done;
            public long Total;
            public volatile string Waiting;
            public volatile bool Cancel;
            public bool Wait;
            public volatile Stage Parts;
            public long Shared;
            public long Linked;
            public int LinkedFiles;
            public volatile string State = "working";
            public volatile string Error = "";
            public volatile string Current = "";
        }

        public sealed class Stage {
            public string[] First, Now, Rest;
        }

        /// <summary>
        /// Write lists files to download, and Parts holds their byte ranges keyed by sha; Adopt
        /// lists files taken from the shared store; Remove lists paths to delete. Ordinal comparers
        /// make sha and path keys match exactly.
        /// </summary>
        sealed class Changes {
            public readonly List<RemoteFile> Write = new List<RemoteFile>();
            public readonly List<string> Remove = new List<string>();
            public readonly Dictionary<string, List<long[]>> Parts = new Dictionary<string, List<long[]>>(StringComparer.Ordinal);
            public readonly List<string> Units = new List<string>();
            public readonly List<RemoteFile> Adopt = new List<RemoteFile>();
            public readonly Dictionary<string, string> Same = new Dictionary<string, string>(StringComparer.Ordinal);
            public readonly Dictionary<string, List<string>> Older = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        }

        /// <summary>
        /// Appends tab-separated step lines after a header whose format number is 2, flushing each
        /// line through a write-through stream so the lines reach disk in order.
        /// </summary>
        sealed class Journal : IDisposable {
            readonly StreamWriter writer;
            int steps;
            readonly bool crash;
            readonly bool failAtCommit;
            readonly int failAt = -1;
            public Journal(string path) {
                // FileMode.Create truncates any earlier journal, and a UTF-8 encoding without a
                // BOM keeps the header as the file's first bytes.
                writer = new StreamWriter(new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough), new UTF8Encoding(false));
                writer.Write("landalio-update-journal\t2\n");
                writer.Flush();
            }
            /// <summary>
            /// The commit hook fails before the commit line is written; the step hook fails only
            /// after the failAt-th line has been flushed.
            /// </summary>
            public void Write(params string[] fields) {
                if (failAtCommit && fields[0] == "commit") Fail();
                writer.Write(String.Join("\t", fields) + "\n");
                writer.Flush();
                steps++;
                if (failAt > 0 && steps == failAt) Fail();
            }
            void Fail() {
                // A power cut skips every cleanup path; kill the process outright so a
                // test can leave the same half-finished folder a real failure does.
                if (crash) System.Diagnostics.Process.GetCurrentProcess().Kill();
                throw new IOException("a failure made on purpose by the update test (LANDALIO_UPDATE_TEST_FAIL_AT, after change " + steps + ")");
            }
            public void Dispose() { writer.Dispose(); }
        }

        sealed partial class UpdateWindow {
            public readonly Window Window;
            readonly string target, server;
            readonly Args args;
            readonly TextBlock heading, body, status, version;
            readonly StackPanel list;
            readonly ScrollViewer scroller;
            readonly ProgressBar bar;
            readonly Button later, update;
            Button selectAll, models;
            System.Windows.Controls.Primitives.ToggleButton moreFold;
            UpdatePlan before;
            string noted;
            UpdatePlan plan;
            Job job;
            DispatcherTimer timer;
            bool settling, applying, offscreen;
            string said;
            public string Recovered;            // what the launcher found mid-update and put back, for the finish line
            List<string> chosen;
            Stage shown;
            bool shotWaiting;
            /// <summary>
            /// Returns null when nothing was recovered; otherwise it uppercases the first letter
            /// and adds a period, so "put back 3 files" becomes "Put back 3 files.".
            /// </summary>
            string RecoveredLine() {
                if (String.IsNullOrEmpty(Recovered)) return null;
                return Char.ToUpperInvariant(Recovered[0]) + Recovered.Substring(1) + ".";
            }
        }
    }
}
