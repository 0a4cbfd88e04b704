/*
 * Works out what an update will change. MakeRows fills plan.Rows and plan.Outdated with one row
 * per unit that needs attention, and one per orphan group. Closure expands the user's choice into
 * an ordered key list, using plan.Outdated. WorkOut turns that list into a Changes set of writes,
 * adoptions and removals. FindOlder and then FindSame look for files already on disk whose content
 * matches a pending write; FindSame falls back to what FindOlder stored in Older. InUse, Held and
 * Holders check whether any path to be written or removed is locked by another process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CalteRen
{
    internal static partial class Updater
    {
        /// <summary>
        /// Decides, for each catalog unit, which row it gets. An installed unit gets a row only if
        /// its revision differs or one of its local files is gone. In a legacy catalog, an
        /// uninstalled unit is offered as a plain update. Otherwise, an uninstalled unit with nodes
        /// becomes an Add or New row when the coverage covers it, or an Offer row when it does not.
        /// A null units set means default ticking; a non-null set means exactly those keys are
        /// ticked.
        /// </summary>
        static void MakeRows(string target, string server, UpdatePlan plan, HashSet<string> units)
        {
            var c = plan.Catalog;
            foreach (var u in c.Units)
            {
                var nodes = c.Nodes.Where(n => n.Unit == u.Key).ToList();
                // fresh holds the nodes for which Newer(n.Since, plan.Installed) holds; only these
                // decide whether a row is marked New.
                var fresh = nodes.Where(n => Newer(n.Since, plan.Installed)).ToList();
                var pack = c.PackNames(u);
                if (plan.IsInstalled(u.Key))
                {
                    // missing is only worked out when the revision matches. A changed unit is
                    // therefore never flagged Repair, even if files are absent.
                    var changed = plan.LocalRev[u.Key] != u.Rev;
                    var missing = !changed && plan.Local[u.Key].Any(e => !File.Exists(Full(target, e.Key)));
                    // Units that are current and complete get no row and are never added to
                    // Outdated.
                    if (!changed && !missing) continue;
                    // Outdated is read later by Closure, both to follow dependencies and to add
                    // required units.
                    plan.Outdated.Add(u.Key);
                    var o = new Row
                    {
                        Unit = u.Key,
                        Kind = u.Required ? RowKind.Required : RowKind.Update,
                        Title = u.Name,
                        Pack = pack,
                        Bytes = DownloadBytes(target, plan, GetList(target, server, plan, u.Key)),
                        Tickable = !u.Required,
                        Repair = missing
                    };
                    o.Nodes.AddRange(nodes.Select(n => n.Label));
                    var note = u.Changed.Length > 0 ? "changed in " + u.Changed : "";
                    // missing implies !changed, so this replaces an empty or changed-in note and
                    // never a real change note.
                    if (missing) note = "files missing here are put back";
                    if (u.Required) o.Subtitle = "Always updated with the others" + (note.Length > 0 ? " · " + note : "");
                    else o.Subtitle = string.Join(" · ", new[] { Labels(nodes), note }.Where(s => s.Length > 0));
                    // Required units keep the Required kind even with fresh nodes. Other units
                    // switch to New, and their title, nodes and subtitle then describe only the
                    // fresh nodes.
                    if (fresh.Count > 0 && !u.Required)
                    {
                        o.Kind = RowKind.New;
                        o.Title = Labels(fresh);
                        o.Nodes.Clear();
                        o.Nodes.AddRange(fresh.Select(n => n.Label));
                        var about = string.Join(" ", fresh.Select(n => n.About).Where(a => a.Length > 0));
                        o.Subtitle = string.Join("\n", new[] { about, "With the " + u.Name + " update." }.Where(x => x.Length > 0));
                    }
                    // Held is only asked of coverage for a changed unit, so a pure repair row
                    // never picks up held entries here.
                    if (changed) o.Held = plan.Coverage.HeldBy(c, u);
                    if (o.Held.Length > 0) o.Subtitle = Join(o.Subtitle, HeldLine(o.Held, c.Version, true, o.Nodes.Count));
                    // Example: with units null, a row with an empty Held is ticked, and one with
                    // any held entry is not unless the unit is required. With a set, only listed
                    // keys are ticked, plus required units.
                    o.Ticked = (units == null ? o.Held.Length == 0 : units.Contains(u.Key)) || u.Required;
                    plan.Rows.Add(o);
                }
                else if (c.Legacy)
                {
                    // A legacy catalog has no installed record to compare against, so every
                    // uninstalled unit is treated as outdated and listed as an update.
                    plan.Outdated.Add(u.Key);
                    plan.Rows.Add(new Row
                    {
                        Unit = u.Key,
                        Kind = RowKind.Update,
                        Title = u.Name,
                        Tickable = true,
                        Bytes = DownloadBytes(target, plan, GetList(target, server, plan, u.Key)),
                        Ticked = units == null || units.Contains(u.Key)
                    });
                }
                else if (nodes.Count > 0)
                {
                    // A covered unit that is not installed shows u.Packed as its size instead of
                    // the computed download bytes. It starts unticked unless it is explicitly in
                    // the units set.
                    if (plan.Coverage.Covers(c, u))
                    {
                        var r = new Row
                        {
                            Unit = u.Key,
                            Kind = fresh.Count > 0 ? RowKind.New : RowKind.Add,
                            Pack = pack,
                            Bytes = u.Packed,
                            Tickable = true,
                            Ticked = units != null && units.Contains(u.Key)
                        };
                        var lines = new List<string>();
                        if (fresh.Count > 0)
                        {
                            r.Title = Labels(fresh);
                            r.Nodes.AddRange(fresh.Select(n => n.Label));
                            lines.Add(string.Join(" ", fresh.Select(n => n.About).Where(a => a.Length > 0)));
                            // When some nodes are fresh, the others are still listed in an "Also
                            // adds" line, so the row names everything the unit brings.
                            var rest = nodes.Where(n => !fresh.Contains(n)).ToList();
                            if (rest.Count > 0) lines.Add("Also adds " + Labels(rest) + ".");
                        }
                        else
                        {
                            r.Title = u.Name;
                            r.Nodes.AddRange(nodes.Select(n => n.Label));
                            lines.Add(Labels(nodes));
                        }
                        // Lists dependencies that the catalog knows and that are not installed
                        // yet, each with its packed size. Closure pulls these in when the row is
                        // ticked.
                        var needed = u.Needs.Where(k => c.ByKey.ContainsKey(k) && !plan.IsInstalled(k)).Select(k => c.ByKey[k]).ToList();
                        if (needed.Count > 0)
                            lines.Add("+ " + string.Join(", ", needed.Select(m => Size(m.Packed) + " " + m.Name)) + ", which it needs");
                        r.Held = plan.Coverage.HeldBy(c, u);
                        if (r.Held.Length > 0) lines.Add(HeldLine(r.Held, c.Version, false, r.Nodes.Count));
                        r.Subtitle = string.Join("\n", lines.Where(s => s.Length > 0));
                        plan.Rows.Add(r);
                    }
                    else if (fresh.Count > 0 && u.Packs.Length != 0)
                    {
                        var first = c.Packs[u.Packs[0]];
                        // Compares counts only: a unit listing as many packs as the catalog holds
                        // gets the generic name, and otherwise the pack names are joined with
                        // "or".
                        var by = u.Packs.Length == c.Packs.Count ? "any LANDALIO Tools pack" : string.Join(" or ", u.Packs.Select(i => c.Packs[i].Name));
                        var offer = new Row
                        {
                            Unit = u.Key,
                            Kind = RowKind.Offer,
                            Title = Labels(fresh),
                            Pack = by,
                            Subtitle = string.Join(" ", fresh.Select(n => n.About).Where(a => a.Length > 0)),
                            Url = first.Url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? first.Url : ""
                        };
                        offer.Nodes.AddRange(fresh.Select(n => n.Label));
                        plan.Rows.Add(offer);
                    }
                }
            }
            // Orphan groups are added in case-insensitive key order. Their Unit carries
            // OrphanPrefix so that Closure and WorkOut can tell them apart from catalog keys.
            foreach (var orphan in plan.Orphans.OrderBy(e => e.Key, StringComparer.OrdinalIgnoreCase))
            {
                var id = OrphanPrefix + orphan.Key;
                var count = orphan.Value.Count;
                plan.Rows.Add(new Row
                {
                    Unit = id,
                    Kind = RowKind.Orphan,
                    Title = orphan.Key,
                    Tickable = true,
                    Ticked = units != null && units.Contains(id),
                    Subtitle = count.ToString() + " file" + (count == 1 ? "" : "s") + " no release has any more; ticked, they are removed"
                });
            }
        }

        /// <summary>
        /// Returns keys with each dependency placed before the key that needs it, and installed
        /// outdated dependants placed after it. The optional why map records, for each key pulled
        /// in as a dependency, the key that needed it. The with map records dependants that update
        /// together.
        /// </summary>
        public static List<string> Closure(UpdatePlan plan, IEnumerable<string> chosen, Dictionary<string, string> why = null, Dictionary<string, string> with = null)
        {
            var c = plan.Catalog;
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            Action<string, string, bool> add = null;
            add = (key, by, together) =>
            {
                // Marking a key seen before recursing stops dependency cycles. A key reached twice
                // keeps the reason from its first visit.
                if (!seen.Add(key)) return;
                var reasons = together ? with : why;
                // Roots are added with by null, so only keys pulled in by another key get an
                // entry.
                if (by != null && reasons != null) reasons[key] = by;
                Unit unit;
                if (c.ByKey.TryGetValue(key, out unit))
                {
                    // Runtime entries count only when installed. A dependency is followed if the
                    // catalog knows it and it is either not installed or outdated; installed,
                    // current dependencies and unknown keys are skipped.
                    foreach (var k in unit.Needs.Concat(unit.Runtime.Where(x => plan.IsInstalled(x))))
                        if (c.ByKey.ContainsKey(k) && (!plan.IsInstalled(k) || plan.Outdated.Contains(k)))
                            add(k, key, false);
                }
                // Example: A needs B, and B is not installed. add(A) calls add(B, A, false), which
                // appends B first; then A is appended, giving [B, A], and why[B] = A.
                result.Add(key);
                // Installed, outdated units that depend on this key are pulled in as well, after
                // it, and recorded in "with" instead of "why", since they update together rather
                // than being needed.
                foreach (var n in c.Units)
                    if ((n.Needs.Contains(key) || n.Runtime.Contains(key)) && plan.IsInstalled(n.Key) && plan.Outdated.Contains(n.Key))
                        add(n.Key, key, true);
            };
            // Chosen keys that are neither catalog units nor known orphan ids are dropped
            // silently.
            foreach (var k in chosen)
                if (c.ByKey.ContainsKey(k) || (k.StartsWith(OrphanPrefix) && plan.Orphans.ContainsKey(k.Substring(OrphanPrefix.Length))))
                    add(k, null, false);
            // Required units that are outdated are always included, even if the user did not
            // choose them.
            foreach (var u in c.Units)
                if (u.Required && plan.Outdated.Contains(u.Key))
                    add(u.Key, null, false);
            return result;
        }

        /// <summary>
        /// Counts how many units would still be outdated given a file index whose values hold a sha
        /// in Key. Index entries are grouped per unit as (path, sha) pairs, and Catalog.Rev of each
        /// group is compared with the unit's revision. In a legacy catalog, a unit with no indexed
        /// files counts as outdated; otherwise it is not counted.
        /// </summary>
        static int OutdatedAfter(Catalog catalog, Dictionary<string, KeyValuePair<string, long>> index)
        {
            var byUnit = new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);
            foreach (var e in index)
            {
                var unit = catalog.UnitOf(e.Key);
                if (unit == null) continue;
                List<KeyValuePair<string, string>> files;
                if (!byUnit.TryGetValue(unit, out files)) byUnit[unit] = files = new List<KeyValuePair<string, string>>();
                files.Add(new KeyValuePair<string, string>(e.Key, e.Value.Key));
            }
            var count = 0;
            foreach (var u in catalog.Units)
            {
                List<KeyValuePair<string, string>> files;
                if (byUnit.TryGetValue(u.Key, out files) && files.Count > 0)
                {
                    if (Catalog.Rev(files) != u.Rev) count++;
                }
                else if (catalog.Legacy) count++;
            }
            return count;
        }

        /// <summary>
        /// Names the processes holding a file, using a Windows Restart Manager session registered
        /// for that one file. The first RmGetList call passes no buffer to learn how many entries
        /// are needed; only code 234 with needed &gt; 0 leads to a second call that fills the
        /// array. Any failure falls back to "another program".
        /// </summary>
        static string Holders(string full)
        {
            try
            {
                uint session;
                if (RmStartSession(out session, 0, new StringBuilder(64)) != 0) return "another program";
                try
                {
                    if (RmRegisterResources(session, 1u, new[] { full }, 0u, null, 0u, null) != 0) return "another program";
                    uint needed;
                    uint count = 0;
                    uint reasons = 0;
                    if (RmGetList(session, out needed, ref count, null, ref reasons) == 234 && needed > 0)
                    {
                        var info = new RM_PROCESS_INFO[needed];
                        count = needed;
                        if (RmGetList(session, out needed, ref count, info, ref reasons) == 0 && count > 0)
                        {
                            return string.Join(", ", info.Take((int)count).Select(p =>
                            {
                                string name = null;
                                // The live process name is preferred; if the process cannot be
                                // opened or has exited, the name Restart Manager reported is used.
                                // Distinct drops duplicate entries.
                                try { name = Process.GetProcessById(p.Process.dwProcessId).ProcessName; } catch { }
                                if (string.IsNullOrEmpty(name)) name = p.strAppName;
                                return name + " (pid " + p.Process.dwProcessId + ")";
                            }).Distinct());
                        }
                    }
                }
                finally { RmEndSession(session); }
            }
            catch { }
            return "another program";
        }

        /// <summary>
        /// Probes for a lock by opening the file with FileShare.None. Read-only files are opened
        /// for reading only, so the read-only flag alone does not count as held. A missing file or
        /// folder means not held; any other I/O or access error means held.
        /// </summary>
        static bool Held(string full)
        {
            try
            {
                var access = (File.GetAttributes(full) & FileAttributes.ReadOnly) != 0 ? FileAccess.Read : FileAccess.ReadWrite;
                using (new FileStream(full, FileMode.Open, access, FileShare.None)) { }
                return false;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
            catch (IOException) { return true; }
            catch (UnauthorizedAccessException) { return true; }
        }

        /// <summary>
        /// Returns the first locked path among the files to write and remove, or null if none is
        /// locked. Shared-store paths, files that do not exist and the running executable itself
        /// are skipped.
        /// </summary>
        static Busy InUse(string target, Changes w)
        {
            var self = Path.GetFullPath(Program.ExePath);
            // A path that is both written and removed is checked only once, comparing
            // case-insensitively.
            foreach (var rel in w.Write.Select(f => f.Path).Concat(w.Remove).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (SharedPath(target, rel) != null) continue;
                var full = Full(target, rel);
                if (File.Exists(full) && !string.Equals(Path.GetFullPath(full), self, StringComparison.OrdinalIgnoreCase) && Held(full))
                    return new Busy { Path = rel, Holders = Holders(full) };
            }
            return null;
        }

        /// <summary>
        /// Puts the paths into the Remove list so that InUse's check can be reused. Returns the
        /// Busy text or null.
        /// </summary>
        public static string Holding(string target, IEnumerable<string> rels)
        {
            var w = new Changes();
            w.Remove.AddRange(rels);
            var busy = InUse(target, w);
            return busy != null ? busy.ToString() : null;
        }

        public static bool LockFolder(string target)
        {
            return Lock(target);
        }

        /// <summary>
        /// True when any running process name starts with the prefix checked here. Processes whose
        /// name cannot be read are skipped instead of failing the whole check.
        /// </summary>
        public static bool NukeRunning()
        {
            return Process.GetProcesses().Any(p =>
            {
                try { return p.ProcessName.StartsWith("Nuke", StringComparison.OrdinalIgnoreCase); }
                catch { return false; }
            });
        }

        /// <summary>
        /// For each closure key, an orphan id removes that group's files. A unit's file list is
        /// fetched, and each file is skipped, adopted from the shared store, or queued for writing.
        /// Local files of the unit that the new list no longer names are queued for removal.
        /// </summary>
        static Changes WorkOut(string target, string server, UpdatePlan plan, List<string> closure)
        {
            var w = new Changes();
            var index = ReadIndex(target);
            foreach (var key in closure)
            {
                w.Units.Add(key);
                if (key.StartsWith(OrphanPrefix))
                {
                    w.Remove.AddRange(plan.Orphans[key.Substring(OrphanPrefix.Length)]);
                    continue;
                }
                var list = GetList(target, server, plan, key);
                var listed = new HashSet<string>(list.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
                foreach (var f in list.Files)
                {
                    KeyValuePair<string, long> have;
                    // Skipping needs both a matching indexed sha and the file on disk; a file
                    // deleted since indexing is written again.
                    if (index.TryGetValue(f.Path, out have) && have.Key == f.Sha && File.Exists(Full(target, f.Path))) continue;
                    if (SharedHas(target, f)) w.Adopt.Add(f);
                    else
                    {
                        w.Write.Add(f);
                        // Parts is keyed by sha, so content repeated across paths or units is
                        // fetched once, using the first list's blob.
                        if (!w.Parts.ContainsKey(f.Sha)) w.Parts[f.Sha] = list.Blobs[f.Sha];
                    }
                }
                List<KeyValuePair<string, string>> local;
                // Local entries are compared case-insensitively with the new list, so a change
                // only in letter case does not remove the file.
                if (plan.Local.TryGetValue(key, out local))
                    foreach (var e in local)
                        if (!listed.Contains(e.Key)) w.Remove.Add(e.Key);
            }
            return w;
        }

        /// <summary>
        /// For each distinct sha to be written that is at least Pack.Link bytes, looks for an
        /// indexed file already holding that content. The match is confirmed by size and a fresh
        /// hash and recorded as Same[sha] = path. If none is found, the first path FindOlder stored
        /// in Older is used. Nothing happens if the target does not support links.
        /// </summary>
        static void FindSame(string target, Changes w, Job job)
        {
            if (w.Write.Count == 0 || !Unpack.SupportsLinks(target)) return;
            var writing = new HashSet<string>(w.Write.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            var bySha = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var e in ReadIndex(target))
            {
                // Paths about to be overwritten and shared-store paths cannot serve as a source,
                // so they are left out of the candidates.
                if (writing.Contains(e.Key) || SharedPath(target, e.Key) != null) continue;
                List<string> paths;
                if (!bySha.TryGetValue(e.Value.Key, out paths)) bySha[e.Value.Key] = paths = new List<string>();
                paths.Add(e.Key);
            }
            var hashed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var group in w.Write.GroupBy(f => f.Sha, StringComparer.Ordinal))
            {
                if (job.Cancel) throw new OperationCanceledException();
                var size = group.First().Size;
                // Only files of at least Pack.Link bytes are checked, so the cost of hashing is
                // spent where a link saves the most.
                if (size < Pack.Link || w.Same.ContainsKey(group.Key)) continue;
                // A group is skipped if any of its paths lies in the shared store.
                if (group.Any(f => SharedPath(target, f.Path) != null)) continue;
                List<string> have, older;
                if (bySha.TryGetValue(group.Key, out have))
                {
                    foreach (var rel in have)
                    {
                        var full = Full(target, rel);
                        try
                        {
                            if (!File.Exists(full) || new FileInfo(full).Length != size) continue;
                            // FileId lets several paths to the same file share one hash. When it
                            // is null, the file is hashed every time.
                            var id = FileId(full);
                            string sha;
                            if (id == null || !hashed.TryGetValue(id, out sha))
                            {
                                job.Current = "Checking " + group.First().Path;
                                sha = Hash(full);
                                if (id != null) hashed[id] = sha;
                            }
                            // The index sha is only a hint; the freshly computed hash must equal
                            // the wanted sha before the path is used.
                            if (sha != group.Key) continue;
                            w.Same[group.Key] = rel;
                            break;
                        }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
                if (!w.Same.ContainsKey(group.Key) && w.Older.TryGetValue(group.Key, out older) && older.Count > 0)
                    w.Same[group.Key] = older[0];
            }
        }

        /// <summary>
        /// Collects files from older release lists. First, signed manifests in the releases folder
        /// are read, and for each requested unit whose recorded paths still exist under target, its
        /// list sha is kept. Each list is then loaded from the lists cache, or from the server when
        /// the cache is absent or fails its hash check. Entries are deduplicated by path plus sha.
        /// </summary>
        static List<RemoteFile> OlderLists(string target, string server, ICollection<string> units, Job job)
        {
            var result = new List<RemoteFile>();
            var added = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lists = new HashSet<string>(StringComparer.Ordinal);
            try
            {
                var releases = Path.Combine(target, Work, "releases");
                // Any error in the manifest pass, including a bad or unsigned file, just leaves
                // that manifest out.
                if (units.Count == 0 || !Directory.Exists(releases)) return result;
                foreach (var file in Directory.GetFiles(releases, "*.json"))
                {
                    try
                    {
                        var sig = Path.ChangeExtension(file, ".sig");
                        if (!File.Exists(sig)) continue;
                        var data = File.ReadAllBytes(file);
                        // A manifest is only used if its .sig file exists and UpdateKeys.Verify
                        // accepts it.
                        if (!UpdateKeys.Verify(data, File.ReadAllBytes(sig))) continue;
                        var all = J.D(Json(data) as Dictionary<string, object>, "units");
                        foreach (var key in units)
                        {
                            var entry = J.D(all, key);
                            var m = ListRef.Match(J.S(entry, "list"));
                            if (!m.Success) continue;
                            var present = J.A(entry, "paths")
                                .Select(p => Convert.ToString(p, CultureInfo.InvariantCulture))
                                .Any(p => SafeRel(p) && (File.Exists(Path.Combine(target, p.Replace('/', '\\'))) || Directory.Exists(Path.Combine(target, p.Replace('/', '\\')))));
                            if (present) lists.Add(m.Groups[1].Value);
                        }
                    }
                    catch { }
                }
            }
            catch { }
            foreach (var sha in lists)
            {
                if (job.Cancel) throw new OperationCanceledException();
                try
                {
                    var cached = Path.Combine(target, Work, "lists", sha + ".json");
                    var data = File.Exists(cached) ? File.ReadAllBytes(cached) : null;
                    // A cached list whose content hash does not equal its name is discarded, so it
                    // is fetched again when a server is given.
                    if (data != null && Sha(data) != sha) data = null;
                    if (data == null && !string.IsNullOrEmpty(server))
                    {
                        data = Get(server + "/units/" + sha + ".json", 60000);
                        // Downloaded data that fails the hash check is skipped and not cached.
                        // Caching errors are ignored because the data is already in memory.
                        if (Sha(data) != sha) continue;
                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(cached));
                            File.WriteAllBytes(cached, data);
                        }
                        catch { }
                    }
                    if (data == null) continue;
                    // Each row holds path, size and sha in that order. Only safe relative paths
                    // with a 64-character sha are kept.
                    foreach (object[] row in J.A(Json(data) as Dictionary<string, object>, "files"))
                    {
                        var rel = Convert.ToString(row[0], CultureInfo.InvariantCulture);
                        var fileSha = Convert.ToString(row[2], CultureInfo.InvariantCulture);
                        if (SafeRel(rel) && fileSha.Length == 64 && added.Add(rel + "\t" + fileSha))
                            result.Add(new RemoteFile { Path = rel, Sha = fileSha, Size = J.L(row[1]) });
                    }
                }
                catch (OperationCanceledException) { throw; }
                catch { }
            }
            return result;
        }

        /// <summary>
        /// Finds files left from older releases that match content about to be written. A candidate
        /// must be absent from the index, not being written, outside the shared store, and match in
        /// size and hash. Matches go into Older[sha] and are queued for removal. Sorting by ordinal
        /// path makes Older[sha][0] the same on every run.
        /// </summary>
        static void FindOlder(string target, string server, Changes w, Job job, ICollection<string> units)
        {
            if (w.Write.Count == 0 || units == null || units.Count == 0) return;
            var wanted = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var f in w.Write)
                if (SharedPath(target, f.Path) == null && !wanted.ContainsKey(f.Sha)) wanted[f.Sha] = f.Path;
            if (wanted.Count == 0) return;
            var index = ReadIndex(target);
            var writing = new HashSet<string>(w.Write.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
            var removing = new HashSet<string>(w.Remove, StringComparer.OrdinalIgnoreCase);
            var hashed = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var old in OlderLists(target, server, units, job).OrderBy(e => e.Path, StringComparer.Ordinal))
            {
                if (job.Cancel) throw new OperationCanceledException();
                var rel = old.Path;
                var sha = old.Sha;
                string newPath;
                // Files the index tracks are left to FindSame, so only untracked leftovers are
                // considered here.
                if (!wanted.TryGetValue(sha, out newPath) || index.ContainsKey(rel) || writing.Contains(rel) || SharedPath(target, rel) != null) continue;
                var full = Full(target, rel);
                try
                {
                    if (!File.Exists(full) || new FileInfo(full).Length != old.Size) continue;
                    var id = FileId(full);
                    string actual;
                    if (id == null || !hashed.TryGetValue(id, out actual))
                    {
                        job.Current = "Checking " + newPath;
                        actual = Hash(full);
                        if (id != null) hashed[id] = actual;
                    }
                    if (actual != sha) continue;
                    List<string> paths;
                    if (!w.Older.TryGetValue(sha, out paths)) w.Older[sha] = paths = new List<string>();
                    paths.Add(rel);
                    // The removing set keeps a path from being queued twice when it is already in
                    // Remove or matched again.
                    if (removing.Add(rel)) w.Remove.Add(rel);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
    }
}
