using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace CalteRen
{
    internal static partial class Updater
    {
        /// <summary>
        /// A legacy manifest must be named manifests/, then 64 lowercase hex digits (its SHA-256),
        /// then .json.
        /// </summary>
        static readonly Regex ManifestRef = new Regex(@"^manifests/([0-9a-f]{64})\.json$");
        const string LicenceTool = "tools/LANDALIO Licence.exe";

        // What the server offers this folder, once its release list proves signed and no older
        // than what the folder already had.
        public static UpdatePlan Plan(string target, string server, Args args)
        {
            // Both files are fetched before anything is parsed. The signature covers the exact
            // bytes of latest.json, so Json runs only after Verify.
            byte[] latest = Get(server + "/latest.json", 60000);
            byte[] sig = Get(server + "/latest.sig", 60000);
            if (!UpdateKeys.Verify(latest, sig))
                throw new UpdateRefused("The update could not be checked",
                    "The update server's release list is not signed by LANDALIO Tools, so nothing was installed from it.");
            Dictionary<string, object> doc = Json(latest);
            Catalog catalog;
            // A legacy release list has no "units" object and a non-empty "manifest".
            if (J.D(doc, "units") == null && J.S(doc, "manifest").Length > 0)
            {
                // An older server: one manifest, named by its own SHA-256.
                Match m = ManifestRef.Match(J.S(doc, "manifest"));
                // A manifest name that does not match is never fetched, and then fails the check
                // below.
                byte[] manifest = m.Success ? Get(server + "/" + m.Value, 120000) : null;
                // The manifest is tied to the signed list only by its hash.
                if (manifest == null || Sha(manifest) != m.Groups[1].Value)
                    throw new UpdateRefused("The update could not be checked", "The update server's manifest does not match its signed release list.");
                // A legacy catalog also takes the packs that the folder's record lists.
                catalog = Catalog.FromLegacy(doc, Json(manifest), Installer.PacksIn(Path.Combine(target, Program.Record)));
            }
            else catalog = Catalog.FromLatest(doc);
            // A release older than the folder's floor is refused before anything is written.
            string floor = Floor(target);
            if (Newer(floor, catalog.Version))
                throw new UpdateRefused("This update is older than your LANDALIO Tools",
                    "The update server offers " + catalog.Version + ", but this folder already had " + floor + ". Nothing was changed.");
            // Only new-style lists are kept. The signed bytes are stored unchanged beside their
            // signature, not the parsed catalog.
            if (!catalog.Legacy)
            {
                // Kept as the release the model packs are managed from once it is installed.
                string keep = Path.Combine(target, Work, "releases", catalog.Version);
                Embedded.Atomic(keep + ".json", latest);
                Embedded.Atomic(keep + ".sig", sig);
            }
            return Plan(target, server, catalog, args);
        }

        // The plan for a catalog whose signature was checked.
        public static UpdatePlan Plan(string target, string server, Catalog catalog, Args args)
        {
            // Orphans are indexed files that still exist but that no unit of the new catalog
            // claims. They are grouped by their first two path segments, e.g. "nuke/old/x.py"
            // under "nuke/old". A one-segment path is its own group.
            UpdatePlan plan = ModelPlan(target, catalog);
            if (!catalog.Legacy)
                foreach (var e in plan.Index)
                {
                    if (catalog.UnitOf(e.Key) != null || !File.Exists(Full(target, e.Key))) continue;
                    string group = string.Join("/", e.Key.Split('/').Take(2));
                    List<string> files;
                    if (!plan.Orphans.TryGetValue(group, out files)) plan.Orphans[group] = files = new List<string>();
                    files.Add(e.Key);
                }
            plan.Coverage = Licences(target, plan);
            MakeRows(target, server, plan, Units(args));
            return plan;
        }

        // What the installed licence tool says each pack allows for this release. Without an
        // answer, the packs of what is installed here count as covered.
        static Coverage Licences(string target, UpdatePlan plan)
        {
            Catalog c = plan.Catalog;
            var coverage = new Coverage();
            // Without the licence tool, answer is null and no line is read.
            string exe = Full(target, LicenceTool);
            string answer = File.Exists(exe) ? LicenseOutput(exe, "--status \"" + c.Version + "\" \"" + c.Date + "\" "
                + string.Join(" ", c.Packs.Select(p => p.Code).Where(s => s.Length > 0))) : null;
            // Each line is code, TAB, state, then an optional TAB and note. The CR of CRLF output
            // is stripped.
            foreach (string line in (answer ?? "").Split('\n'))
            {
                string[] f = line.TrimEnd('\r').Split('\t');
                if (f.Length < 2 || f[0].Length == 0) continue;
                string code = f[0], state = f[1], note = f.Length > 2 ? f[2] : "";
                // Source is set only when a line with a code was read. The fallback below runs
                // while it is still "unknown".
                coverage.Source = Path.GetFileNameWithoutExtension(exe);
                coverage.State[code] = state;
                // Only "licensed" and "trial" cover a pack; any other state does not.
                coverage.Covered[code] = state == "licensed" || state == "trial";
                if (state == "held")
                {
                    // "held" always gets the version problem; "none" gets a problem only when it
                    // came with a note.
                    coverage.Held.Add(code);
                    coverage.Problem[code] = Coverage.VersionProblem;
                }
                else if (state == "none" && note.Length > 0) coverage.Problem[code] = note;
            }
            // With no answer, every pack of an installed unit counts as covered.
            if (coverage.Source == "unknown")
                foreach (Unit u in c.Units.Where(u => plan.IsInstalled(u.Key)))
                    foreach (int i in u.Packs) coverage.Covered[c.Packs[i].Code] = true;
            return coverage;
        }

        // A unit's file list: from the plan, the legacy manifest, the work folder or the server.
        public static UnitList GetList(string target, string server, UpdatePlan plan, string key)
        {
            UnitList list;
            // plan.Lists holds each list once read, so it is fetched and checked only once per
            // plan.
            if (plan.Lists.TryGetValue(key, out list)) return list;
            Catalog c = plan.Catalog;
            // Legacy lists come from the manifest already checked, not from the server.
            if (c.Legacy) return plan.Lists[key] = c.Lists[key];
            Unit u = c.ByKey[key];
            // The list's name carries its SHA-256, used as both the cache name and the check.
            string sha = ListRef.Match(u.List).Groups[1].Value;
            string cached = Path.Combine(target, Work, "lists", sha + ".json");
            byte[] data = File.Exists(cached) ? File.ReadAllBytes(cached) : null;
            // A cached copy whose hash does not match is fetched again, not used.
            if (data == null || Sha(data) != sha)
            {
                data = Get(server + "/" + u.List, 60000);
                // Checked before it is cached, so a damaged download never lands in the cache.
                if (Sha(data) != sha) throw new InvalidDataException(u.Name + ": the file list from the update server is damaged (SHA-256).");
                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                File.WriteAllBytes(cached, data);
            }
            Dictionary<string, object> doc = Json(data);
            Dictionary<string, object> blobs = J.D(doc, "blobs") ?? new Dictionary<string, object>();
            list = new UnitList { Unit = key };
            foreach (object[] row in J.A(doc, "files"))
            {
                var f = new RemoteFile { Path = Convert.ToString(row[0], CultureInfo.InvariantCulture), Size = J.L(row[1]), Sha = Convert.ToString(row[2], CultureInfo.InvariantCulture) };
                if (!SafeRel(f.Path)) throw new InvalidDataException(u.Name + ": the file list has a bad path: " + f.Path);
                // Every file's blob must list how its parts arrive. Files that share a blob write
                // the same entry.
                if (!blobs.ContainsKey(f.Sha)) throw new InvalidDataException(u.Name + ": the file list does not say how " + f.Path + " arrives.");
                list.Files.Add(f);
                list.Blobs[f.Sha] = J.Parts(blobs[f.Sha]);
            }
            // The revision recomputed from the list's paths and SHA-256s must match the one in the
            // signed catalog.
            list.Rev = Catalog.Rev(list.Files.Select(f => new KeyValuePair<string, string>(f.Path, f.Sha)));
            if (list.Rev != u.Rev) throw new InvalidDataException(u.Name + ": the file list is not the release's (revision " + list.Rev + ", not " + u.Rev + ").");
            return plan.Lists[key] = list;
        }

        // What a list still takes to download: the blobs of the files not in place, which no
        // installed file holds either.
        public static long DownloadBytes(string target, UpdatePlan plan, UnitList list)
        {
            // A blob that several missing files share is counted once.
            var shas = new HashSet<string>(StringComparer.Ordinal);
            foreach (RemoteFile f in list.Files)
            {
                KeyValuePair<string, long> have;
                // A file is in place only if the index has its SHA-256 and the file still exists.
                if (plan.Index.TryGetValue(f.Path, out have) && have.Key == f.Sha && File.Exists(Full(target, f.Path))) continue;
                // A blob that some installed file already holds is copied locally, not downloaded.
                if (!plan.LocalShas.Contains(f.Sha)) shas.Add(f.Sha);
            }
            // p[2] is each part's packed size, the bytes that travel. Two parts of 6 and 4 packed
            // bytes count 10.
            return shas.Sum(s => list.Blobs[s].Sum(p => p[2]));
        }

        // Moves the installed model packs to folder, "" being the install itself. Every file is in
        // place at the new folder before the pointer names it; only then do the install's own
        // copies go. A models folder other computers share is never deleted from.
        public static void MoveModels(string target, string server, Catalog c, string folder, Job job, Args args)
        {
            // A bad folder throws here, before the lock is taken.
            folder = CheckModelsFolder(folder, target);
            string was = ModelsFolder(target) ?? "";
            // Windows paths: a change of case only is no move.
            if (string.Equals(folder, was, StringComparison.OrdinalIgnoreCase))
            {
                Program.Report(args, "MODELS FOLDER: unchanged, " + (was.Length == 0 ? "in the install" : was));
                return;
            }
            // The lock is taken before the try, so Unlock runs only after Lock succeeded.
            if (!Lock(target))
                throw new IOException("Another installer or updater is working here.");
            try
            {
                Recover(target);
                UpdatePlan plan = ModelPlan(target, c);
                var w = new Changes();
                // Only installed, visible model units move.
                foreach (Unit u in c.Units.Where(u => u.Kind == "models" && !u.Hidden && plan.IsInstalled(u.Key)))
                {
                    UnitList list = GetList(target, server, plan, u.Key);
                    w.Units.Add(u.Key);
                    w.Write.AddRange(list.Files);
                    foreach (RemoteFile f in list.Files) w.Parts[f.Sha] = list.Blobs[f.Sha];
                }
                // Each blob is staged from where its files are now, checked by SHA-256, or fetched.
                var now = w.Write.ToDictionary(f => f.Path, f => Full(target, f.Path), StringComparer.OrdinalIgnoreCase);
                // The current paths above are taken while sharedFolder still names the old folder.
                // Once it changes, Full gives the new folder's paths.
                string staging = Path.Combine(target, Work, "staging");
                Directory.CreateDirectory(staging);
                var lzma = new LzmaDecoder();
                // Files that share a SHA-256 are staged once, from the first file's current place.
                foreach (var g in w.Write.GroupBy(f => f.Sha, StringComparer.Ordinal))
                {
                    // A cancel up to here leaves the old folder and the pointer as they were.
                    if (job.Cancel) throw new OperationCanceledException();
                    Blob(target, server, staging, g.Key, w.Parts[g.Key], g.First().Path, g.Select(f => f.Path).ToList(), lzma, job);
                }
                // From here on the packs' paths lead to the new folder.
                sharedFolder = folder.Length > 0 ? folder : null;
                PlaceShared(target, w, job);
                // The last cancel point; from Replace on, the move runs to the end.
                if (job.Cancel) throw new OperationCanceledException();
                Replace(target, w, job);
                SetModelsFolder(target, folder);
                foreach (var e in now)
                    if (was.Length == 0 && !string.Equals(e.Value, Full(target, e.Key), StringComparison.OrdinalIgnoreCase)) TryDelete(e.Value);
                Program.Report(args, "MODELS FOLDER: " + (folder.Length == 0 ? "in the install" : folder) + " (" + string.Join(", ", w.Units) + ")");
            }
            finally
            {
                // Runs whether the move finished or threw, so the folder in use is set again from
                // target after sharedFolder was changed above.
                UseModelsFolder(target, c);
                Unlock();
            }
        }
    }
}
