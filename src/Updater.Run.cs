using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace CalteRen
{
    internal static partial class Updater
    {
        // Share identical files between the copies of the update: on an NTFS volume a
        // later copy of unchanged content can share one file with the others instead of
        // taking a second copy's space.
        // Only files whose contents now match an already-published update file are
        // joined, each name made a hard link to the keeper, and only what was joined is
        // counted.
        public static long ShareCopies(string target, Job job)
        {
            // Without link support on the volume there is nothing to share, and the result is zero
            // bytes.
            if (!Unpack.SupportsLinks(target)) return 0;
            // Links left by an earlier run are journaled, so this run can take them
            // back even when that run died halfway through: like the update journal,
            // the work folder is where a run boundary can be recovered from.
            string journal = Path.Combine(target, Work, "share.txt");
            if (File.Exists(journal))
            {
                // Only entries with the share suffix that lie under this target are deleted, so a
                // damaged or foreign journal line cannot remove files elsewhere.
                foreach (string link in File.ReadAllLines(journal, System.Text.Encoding.UTF8))
                    if (link.EndsWith(ShareSuffix, StringComparison.OrdinalIgnoreCase)
                        && link.StartsWith(target.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase))
                        TryDelete(link);
                TryDelete(journal);
            }
            Directory.CreateDirectory(Path.Combine(target, Work));
            long saved = 0;
            // Unit by unit, and fingerprint(s) must exist for a match: unknown files
            // are never candidates.
            foreach (var group in ReadIndex(target)
                         .Where(e => File.Exists(Path.Combine(target, e.Key.Replace('/', '\\'))))
                         .GroupBy(e => e.Value.Key, StringComparer.Ordinal)
                         .Where(g => g.Count() > 1)
                         .ToList())
            {
                if (job.Cancel) break;
                long size = group.First().Value.Value;
                var byFile = new Dictionary<string, List<string>>(StringComparer.Ordinal);
                foreach (var e in group)
                {
                    string path = Path.Combine(target, e.Key.Replace('/', '\\'));
                    // A file that disappeared after the filter, or whose identity cannot be read,
                    // is left out of the grouping rather than failing the group.
                    string id = File.Exists(path) ? FileId(path) : null;
                    if (id != null)
                    { List<string> at; if (!byFile.TryGetValue(id, out at)) byFile[id] = at = new List<string>(); at.Add(path); }
                }
                // Grouping is by file identity, not path: hard-linked names already share one
                // file, so fewer than two distinct identities leaves nothing to count.
                if (byFile.Count < 2) continue;   // already one file, or nothing to join with
                // The file with the most names comes first and becomes the keeper, so the fewest
                // files would need to change; ties go to the path that sorts first, keeping the
                // choice stable across runs.
                var byPlace = byFile.Values.OrderByDescending(v => v.Count).ThenBy(v => v[0], StringComparer.OrdinalIgnoreCase).ToList();
                string keeper = byPlace[0][0];
                job.Current = "Sharing identical files: " + group.First().Key;
                try
                {
                    // The keeper is re-hashed before anything is counted: the index can be stale,
                    // so a size or hash mismatch skips the whole group rather than trusting
                    // recorded fingerprints.
                    if (new FileInfo(keeper).Length != size || Hash(keeper) != group.Key) continue;
                    foreach (var members in byPlace.Skip(1))
                    {
                        if (job.Cancel) break;
                        string member = members[0];   // all names of one file share one content
                        if (new FileInfo(member).Length != size || Hash(member) != group.Key) continue;
                        // Every name of the member file must still exist; if one vanished since
                        // the index was read, the group is left uncounted instead of overstating
                        // the saving.
                        if (members.Count(p => File.Exists(p)) != members.Count) continue;
                        // Every name of the member is linked over to the keeper; the member's
                        // space is saved only once none of its names is left apart.
                        if (members.Count(p => LinkOver(p, keeper, journal)) == members.Count) saved += size;
                    }
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // The journal is removed at the end whether the loop finished or was cancelled, so the
            // next run starts without leftovers to take back.
            TryDelete(journal);
            return saved;
        }

        public static void Apply(string target, string server, UpdatePlan plan, IEnumerable<string> chosen, Job job)
        {
            var closure = Closure(plan, chosen);
            if (closure.Count == 0) return;
            Changes work;
            try
            {
                // A journal left by an update that did not finish means the folder is
                // NOT the new release and must not be treated as done: put the old
                // release back first, from the files the journal says it had.
                if (File.Exists(Path.Combine(target, Work, "journal.txt")))
                    throw new IOException("An earlier update that did not finish is still to be put back. Close Nuke, then start LANDALIO Update again: it puts it back first");
                job.Current = "Reading the file lists";
                work = WorkOut(target, server, plan, closure);
                // Older lists live on the same server: when the unit is not yet installed,
                // look for what can be reused from an older revision.
                FindOlder(target, server, work, job, closure.Where(k => !plan.IsInstalled(k)).ToList());
                FindSame(target, work, job);   // identical copies become one file first, so space and transfer go with it
                CheckRoom(target, work);
                // Without waiting, a held file fails the run before any download, so no bandwidth
                // is spent on an update that cannot be placed.
                Busy holder = job.Wait ? null : InUse(target, work);
                if (holder != null) throw new IOException("Close Nuke first: " + holder + ".");
                Fetch(target, server, plan, work, job);
                // The in-use check is repeated after the download, because Nuke may have been
                // opened while files were fetched; files are replaced only once nothing holds
                // them.
                while ((holder = InUse(target, work)) != null)
                {
                    if (!job.Wait) throw new IOException("Close Nuke first: " + holder + ".");
                    string unit = plan.Catalog.UnitOf(holder.Path);
                    job.Waiting = "Waiting for you to close Nuke. " + holder.Holders + " has "
                                  + (unit != null ? Names(plan, unit) : holder.Path) + " open; "
                                  + "the update finishes on its own when it closes.";
                    // Twenty sleeps of 100 ms poll about every two seconds while still answering a
                    // cancel within a tenth of a second.
                    for (int i = 0; i < 20 && !job.Cancel; i++) Thread.Sleep(100);  // light poll, stays responsive
                    if (job.Cancel) throw new OperationCanceledException();
                }
                job.Waiting = null;
                PlaceShared(target, work, job);   // only after the check, so only on a quiet folder
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception e)
            {
                // Every failure before Replace leaves the installed files untouched, so the
                // message can say nothing changed; a staging folder that exists means downloads
                // are kept for a retry.
                throw new UpdateFailed(e.Message.TrimEnd('.') + ". Nothing was changed"
                    + (Directory.Exists(Path.Combine(target, Work, "staging"))
                        ? "; what downloaded is kept for next time." : "."), e);
            }

            job.Current = "Putting the new files in place";
            Replace(target, work, job);
            // Finishing steps after Replace are best effort: the new files are already in place,
            // so a failure here must not report the update as failed.
            try { Installer.Finish(target); }
            catch { }
            // The state record is a cache of the folder: once this pass has written
            // its files and the version is complete, name that version, or the
            // next open would plan the same files all over again to prove it.
            try { if (OutdatedAfter(plan.Catalog, ReadIndex(target)) == 0) SetVersion(target, plan.Catalog.Version); }
            catch { }
            // An update that replaced its own launcher leaves the reinstall tasks'
            // /TR at the copy that just went away; re-point them at a fresh one.
            if (work.Write.Any(f => string.Equals(f.Path, SelfPath, StringComparison.OrdinalIgnoreCase)))
                RefreshCopies(target);
            // Sharing runs last and cannot fail the update; its saving is only added to the job's
            // total.
            try { job.Shared += ShareCopies(target, job); } catch { }
        }

        // An update the dependencies made too big for one go: applying its parts
        // one after another means Nuke is confirmably away before every big
        // download -- the user is reminded between parts, just like for small
        // updates. Small updates stay one single confirmation. Units whose files
        // are open are deferred when anything else is to do.
        public static void Install(string target, string server, Args args,
                                   UpdatePlan plan, List<string> picked, Job job)
        {
            var held = new HashSet<string>(StringComparer.Ordinal);
            var work = new Dictionary<string, Changes>(StringComparer.Ordinal);
            foreach (string key in Closure(plan, picked))
            {
                work[key] = WorkOut(target, server, plan, new List<string> { key });
                if (InUse(target, work[key]) != null) held.Add(key);
            }
            var local = ReadIndex(target);
            bool cascade = held.Count > 0;
            // Holding one unit can make others hold too, so the pass repeats until no unit is
            // added; the held set only grows, which guarantees it ends.
            while (cascade)
            {
                cascade = false;
                var wait = picked.Where(p => Closure(plan, new[] { p }).Any(held.Contains)).ToList();
                var go = new HashSet<string>(Closure(plan, picked.Where(p => !wait.Contains(p))), StringComparer.Ordinal);
                var served = new HashSet<string>(
                    Closure(plan, wait).Where(k => !go.Contains(k) && work.ContainsKey(k))
                                       .SelectMany(k => work[k].Write.Select(f => f.Sha)),
                    StringComparer.Ordinal);
                foreach (string k in go)             // fixed point: a part that comes WITH
                {                                    // a deferred one waits too, provided
                    Changes w;                       // it is big enough that the later
                    if (held.Contains(k) || !work.TryGetValue(k, out w)) continue;   // small dialog asks about it anyway;
                    foreach (string p in w.Remove.Concat(w.Write.Select(f => f.Path)))   // small parts stay together
                        if (local.TryGetValue(p, out KeyValuePair<string, long> e)
                            && e.Value >= 1048576 && served.Contains(e.Key))
                        { held.Add(k); cascade = true; break; }
                }
            }
            var later = picked.Where(p => Closure(plan, new[] { p }).Any(held.Contains)).ToList();
            var immediate = picked.Where(p => !later.Contains(p)).ToList();

            if (later.Count == 0)
            {
                Apply(target, server, plan, picked, job);
                job.Parts = new Stage { First = Closure(plan, picked).ToArray(), Now = Closure(plan, picked).ToArray() };
                return;
            }
            // When everything must wait, one apply covers it all, with every unit listed as the
            // rest, so the user sees a single dialog.
            if (immediate.Count == 0)
            {
                job.Parts = new Stage { Rest = Closure(plan, picked).ToArray() };
                Apply(target, server, plan, picked, job);   // one dialog listing everything
                return;
            }
            // A unit deferred above stays with the later parts even when the
            // immediate ones turn out to share units with it: dialogs only ever
            // list units, never files, so the immediate part carries those files
            // out, and the later apply prunes what the plan no longer claims.
            var first = Closure(plan, immediate).ToArray();
            // Units already in the first part are removed from the rest, so no unit is listed in
            // both parts.
            var rest = Closure(plan, later).Where(u => !first.Contains(u)).ToArray();
            job.Parts = new Stage { First = first, Rest = rest };
            Apply(target, server, plan, immediate, job);
            job.Parts = new Stage { First = first, Now = first, Rest = rest };
            if (job.Cancel) throw new OperationCanceledException();
            // The plan is read again after the first part, since that part changed the folder;
            // later units the new catalog no longer knows are dropped, except orphans, which are
            // kept by their prefix.
            var again = Plan(target, server, args);          // the parts waited while the rest finished
            later = later.Where(u => again.Catalog.ByKey.ContainsKey(u) || u.StartsWith(OrphanPrefix)).ToList();
            job.Parts = new Stage { First = first, Now = first, Rest = Closure(again, later).ToArray() };
            // Progress counters restart so the second part reports its own totals instead of
            // adding to the first.
            Interlocked.Exchange(ref job.Done, 0);
            Interlocked.Exchange(ref job.Total, 0);
            job.Current = "";
            Apply(target, server, again, later, job);
        }

        // Friendly name(s) for a unit key, for progress text, without committing
        // to the 'required' default -- callers that already know default to it;
        // callers about a specific unit want exactly what was asked after.
        public static string Names(UpdatePlan plan, string unit)
        {
            Unit u; bool known = plan.Catalog.ByKey.TryGetValue(unit, out u);
            // A required unit is named by its own name rather than by its nodes' labels; others
            // list the labels of every node that belongs to the unit.
            var names = known && u.Required ? new List<string>()
                        : plan.Catalog.Nodes.Where(n => n.Unit == unit).Select(n => n.Label).ToList();
            if (names.Count > 0) return string.Join(", ", names);
            if (known) return u.Name.StartsWith("Shared support: ", StringComparison.Ordinal)
                ? u.Name.Substring("Shared support: ".Length) : u.Name;   // requirement sections, like what was ticked
            // An unknown key falls back to the key itself, without the orphan prefix when it has
            // one.
            return unit.StartsWith(OrphanPrefix) ? unit.Substring(OrphanPrefix.Length) : unit;
        }

        static Dictionary<string, object> JsonPlan(UpdatePlan plan)
        {
            var c = plan.Catalog;
            var units = new Dictionary<string, object>();
            foreach (var u in c.Units)
            {
                string has; plan.LocalRev.TryGetValue(u.Key, out has);
                units[u.Key] = new Dictionary<string, object> { { "rev", u.Rev }, { "local", has },
                    { "installed", plan.IsInstalled(u.Key) }, { "outdated", plan.Outdated.Contains(u.Key) } };
            }
            var coverage = new Dictionary<string, object> { { "source", plan.Coverage.Source } };
            var packs = new Dictionary<string, object>();
            foreach (var pack in c.Packs)
            {
                bool yes; plan.Coverage.Covered.TryGetValue(pack.Code, out yes);
                string state; plan.Coverage.State.TryGetValue(pack.Code, out state);
                string why; plan.Coverage.Problem.TryGetValue(pack.Code, out why);
                // A pack with an empty code is keyed by its name, so packs without a code still
                // get their own entry.
                packs[pack.Code.Length > 0 ? pack.Code : pack.Name] = new Dictionary<string, object>
                    { { "name", pack.Name }, { "covered", yes }, { "state", state }, { "problem", why },
                      { "held", plan.Coverage.Held.Contains(pack.Code) } };
            }
            coverage["packs"] = packs;
            // what the greyed boxes owe to (the item that asked for them) and what a
            // download updates under a still-open target, both phrased the way the ticked
            // box that brought them worded the same need
            var forced = new Dictionary<string, string>(StringComparer.Ordinal);
            var closing = new Dictionary<string, string>(StringComparer.Ordinal);
            List<string> applied = Closure(plan, plan.Rows.Where(r => r.Tickable && r.Ticked).Select(r => r.Unit), forced, closing);
            return new Dictionary<string, object>
            {
                { "version", c.Version },
                { "installed", plan.Installed }, { "signed", plan.Signed }, { "legacy", c.Legacy }, { "testing", UpdateKeys.Testing },
                { "coverage", coverage },
                { "units", units },
                { "apply", applied.ToArray() },
                { "required_by", forced.ToDictionary(e => e.Key, e => (object)e.Value) },
                { "updated_with", closing.ToDictionary(e => e.Key, e => (object)e.Value) },
                { "rows", plan.Rows.Select(r => (object)new Dictionary<string, object>
                    { { "kind", r.Kind.ToString() }, { "unit", r.Unit }, { "title", r.Title },
                      { "subtitle", r.Subtitle }, { "pack", r.Pack }, { "url", r.Url },
                      { "bytes", r.Bytes }, { "tickable", r.Tickable }, { "ticked", r.Ticked },
                      { "repair", r.Repair }, { "nodes", r.Nodes.ToArray() }, { "held", r.Held } }).ToArray() },
                { "orphans", plan.Orphans.ToDictionary(e => e.Key, e => (object)e.Value.ToArray()) }
            };
        }

        static void WriteJson(string file, Dictionary<string, object> data)
        {
            // The serializer's default length limit is lifted, so a large plan is written instead
            // of throwing.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            // UTF-8 is written without a byte order mark.
            File.WriteAllText(file, ser.Serialize(data), new System.Text.UTF8Encoding(false));
        }

        // one sentence for the confirmation box: what and how big
        static string Describe(UpdatePlan plan, Row r)
        {
            string size = r.Bytes > 0 ? " (" + Size(r.Bytes) + ")" : "";
            return r.Title + size;
        }

        // Exclusive lock on the update work folder: a second LANDALIO Update started
        // meanwhile (or a collision between the task and CalteRen) finds it busy
        // instead of planning against half-moved folders. Released when the
        // process ends (files closed on exit: the lock can never stick around).
        static bool Lock(string target)
        {
            try
            {
                string work = Path.Combine(target, Work);
                Directory.CreateDirectory(work);
                // FileShare.None makes the lock exclusive: a second process that opens the file
                // gets an IOException, which is reported as busy.
                lockFile = new FileStream(Path.Combine(work, "lock"), FileMode.OpenOrCreate,
                                          FileAccess.ReadWrite, FileShare.None);
                return true;
            }
            catch (UnauthorizedAccessException) { return true; }   // unwritable folder: let the attempt fail on its own terms
            catch (IOException) { return false; }
        }

        public static void Unlock()
        {
            if (lockFile == null) return;
            try { lockFile.Dispose(); } catch { }
            lockFile = null;
        }

        // Setup's half of the same lock, taken just before it touches the folder:
        // another LANDALIO Update finishes first, then the leftover journal of an update
        // that died half-way is put back -- so the installer always starts on a
        // known release -- and a journal that recovery could not clear stops the
        // installation instead of allowing a blend.
        public static string BeforeInstall(string target)
        {
            string work = Path.Combine(target, Work);
            // With neither the tools file nor a work folder there is nothing installed to protect,
            // so no lock is taken and null is returned.
            if (!File.Exists(Path.Combine(target, "LANDALIO Tools.json")) && !Directory.Exists(work)) return null;
            if (!Lock(target))
                throw new IOException("LANDALIO Update is working on " + target + ". Let it finish, then run the installer again.");
            string note = Recover(target);
            // A journal that remains after recovery means the old release could not be fully put
            // back; the lock is released and the install stops rather than mixing releases.
            if (File.Exists(Path.Combine(work, "journal.txt")))
            {
                Unlock();
                throw new IOException("Close Nuke first: in " + target + ", " + note
                                      + ". Then run the installer again; nothing was installed.");
            }
            return note;
        }

        static string Target()
        {
            string dir = Program.ExeDir;                       // .../LANDALIO Tools/tools
            if (File.Exists(Path.Combine(dir, "LANDALIO Tools.json"))) return dir;
            string parent = Path.GetDirectoryName(dir);
            // The executable may sit in the tools folder itself or one level below it; any other
            // layout is rejected.
            if (parent != null && File.Exists(Path.Combine(parent, "LANDALIO Tools.json"))) return parent;
            throw new InvalidOperationException("This is not an LANDALIO Tools folder (no LANDALIO Tools.json here): " + dir);
        }

        public static int Run(Args args)
        {
            bool interactive = !args.Has("check") && !args.Has("quiet") && !args.Has("snapshot");
            try { return Go(args); }
            catch (Exception e) when (interactive && System.Windows.Application.Current == null)
            {
                try { Program.Report(args, "FAIL: " + e.Message); } catch { }
                var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
                var win = new UpdateWindow(null, null, args);
                win.Say("LANDALIO Update stopped", e.Message);
                app.Run(win.Window);
                return 1;
            }
        }
    }
}
