using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CalteRen
{
    // Removes LANDALIO Tools from the folder the uninstaller is in, and takes its
    // folders out of the user's NUKE_PATH and OFX_PLUGIN_PATH.
    //
    // Options: --dry-run [--target "C:\Program Files\LANDALIO Tools"], --quiet, --snapshot.
    static class Remover
    {
        // Takes one entry out of the user's variable; a user variable left
        // empty, or the same as the machine's, is removed altogether.
        public static void RemoveFromPath(string name, string value)
        {
            // Entries are compared with Env.Same, so every spelling of the install folder's entry
            // is taken out, not only an exact match.
            var user = Env.Entries(Env.User(name));
            var kept = user.Where(p => !Env.Same(p, value)).ToList();
            // Nothing matched, so the variable is not written at all.
            if (kept.Count == user.Count) return;
            var machine = Env.Entries(Env.Machine(name));
            // A user variable equal to the machine's, entry for entry, is dropped. The machine
            // value then stands, and it holds the same entries.
            var sameAsMachine = kept.Count == machine.Count && kept.Zip(machine, (a, b) => Env.Same(a, b)).All(same => same);
            Env.SetUser(name, kept.Count == 0 || sameAsMachine ? null : string.Join(";", kept));
        }

        /// <summary>
        /// The path relative to the target, for reports. For example, target C:\LANDALIO and
        /// C:\LANDALIO\nuke\a.py give nuke\a.py. The target itself, or anything no longer than it, gives
        /// "".
        /// </summary>
        static string Rel(Removal r, string full)
        {
            if (full.Length <= r.Target.Length) return "";
            return full.Substring(r.Target.Length).TrimStart('\\');
        }

        // A shortcut or a mounted drive, left inside the folder, must not be followed into.
        static bool IsLink(string path)
        {
            // A path whose attributes cannot be read counts as not a link.
            try { return (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0; }
            catch { return false; }
        }

        // Everything underneath something, without following a single shortcut.
        static void FilesIn(string dir, List<string> into)
        {
            // An unreadable folder adds whatever was listed before the failure, and the walk
            // carries on elsewhere.
            try
            {
                foreach (var f in Directory.EnumerateFiles(dir)) into.Add(f);
                foreach (var sub in Directory.EnumerateDirectories(dir))
                    if (!IsLink(sub)) FilesIn(sub, into);
            }
            catch { }
        }

        // A path string nests in another only with a separator between them;
        // starts with alone would call a sibling folder part of it.
        static bool Under(string path, string folder)
        {
            // For example, C:\LANDALIO\ofx2\x is not under C:\LANDALIO\ofx. A folder is not under itself
            // either.
            return path.StartsWith(folder.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
        }

        public static Removal Plan(string target)
        {
            string root = Path.GetFullPath(target).TrimEnd('\\');
            // A bare "C:" would mean the current folder on that drive, so a drive root keeps its
            // backslash.
            if (root.EndsWith(":")) root += "\\";
            var r = new Removal { Target = root };
            string self = Path.GetFullPath(Program.ExePath);
            // The index records paths with forward slashes.
            Func<string, string> abs = rel => Path.Combine(root, rel.Replace('/', '\\'));

            // What the previous setup recorded.
            var recorded = new HashSet<string>(Updater.ReadIndex(root).Keys.Where(Updater.SafeRel), StringComparer.OrdinalIgnoreCase);

            // Folders removed whole: the update work, the matcher runtime, the
            // recorded OFX bundles, and the model and runtime folders the local
            // catalogue names.
            var folders = new List<string> { ".landalio-update", "matcher/nvidia" };
            foreach (var rel in recorded)
            {
                // Only a path reaching into a bundle, such as ofx/ANRx.ofx.bundle/f, marks the
                // bundle for removal. A file lying directly in ofx does not.
                var p = rel.Split('/');
                if (p.Length > 2 && p[0].Equals("ofx", StringComparison.OrdinalIgnoreCase)
                    && p[1].StartsWith("LANDALIO", StringComparison.OrdinalIgnoreCase)
                    && p[1].EndsWith(".ofx.bundle", StringComparison.OrdinalIgnoreCase))
                    folders.Add("ofx/" + p[1]);
            }
            try
            {
                foreach (var u in Updater.LocalCatalog(root).Units.Where(u => u.Kind == "models" || u.Kind == "runtime"))
                    foreach (var p in u.Paths)
                    {
                        var q = p.TrimEnd('/');
                        // At least two segments are required, so a catalogue entry never has a
                        // top-level folder removed whole.
                        if (Updater.SafeRel(q) && q.Split('/').Length >= 2) folders.Add(q);
                    }
            }
            catch { /* nothing available: the folders above stand */ }
            // A parent's relative path is shorter than its children's, so it is taken first. A
            // child inside it is then skipped, since deleting the parent takes it.
            foreach (var rel in folders.Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(t => t.Length))
            {
                string dir = abs(rel);
                // The work folder is planned even when absent now, because this run's lock file
                // lives in it.
                if (rel == ".landalio-update" || (Directory.Exists(dir) && !IsLink(dir)))
                    if (!r.Trees.Any(t => Under(dir, t))) r.Trees.Add(dir);
            }

            // The recorded files outside those folders, with what is made from
            // them: the file a .in template produces and Python's compiled copies.
            bool New(string path) { return !r.Trees.Any(t => Under(path, t)); }
            var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var parent = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var rel in recorded)
            {
                string dir = abs(rel);
                // Recorded files inside a whole-folder removal are not listed on their own.
                if (!New(dir)) continue;
                owned.Add(dir);
                // A template a.cfg.in also claims the a.cfg made from it.
                if (rel.EndsWith(".in", StringComparison.OrdinalIgnoreCase)) owned.Add(dir.Substring(0, dir.Length - 3));
                if (rel.EndsWith(".py", StringComparison.OrdinalIgnoreCase))
                {
                    string folder = Path.GetDirectoryName(dir), name = Path.GetFileNameWithoutExtension(dir);
                    owned.Add(Path.Combine(folder, name + ".pyc"));
                    owned.Add(Path.Combine(folder, name + ".pyo"));
                    List<string> made;
                    // Each folder's __pycache__ is listed once. A listing that fails is kept as
                    // empty.
                    if (!parent.TryGetValue(folder, out made))
                    {
                        made = new List<string>();
                        try
                        {
                            string cache = Path.Combine(folder, "__pycache__");
                            if (Directory.Exists(cache)) made.AddRange(Directory.EnumerateFiles(cache));
                        }
                        catch { }
                        parent[folder] = made;
                    }
                    // Python names its caches for the interpreter:
                    // name.cpython-38.pyc, not name.pyc.
                    foreach (var cached in made)
                    {
                        string file = Path.GetFileName(cached);
                        if (file.StartsWith(name + ".", StringComparison.OrdinalIgnoreCase) && file.EndsWith(".pyc", StringComparison.OrdinalIgnoreCase))
                            owned.Add(cached);
                    }
                }
            }
            // These are claimed whether recorded or not. Only the ones that exist are kept below.
            foreach (var f in new[] { "LANDALIO Update.exe", "Uninstall LANDALIO Tools.exe", "models-folder.txt", "LANDALIO Tools.files.txt.tmp", ".landalio-write-test" })
                owned.Add(abs(f));
            owned.Remove(self);              // an uninstaller removes itself last
            foreach (var f in new[] { "LANDALIO Tools.files.txt", "LANDALIO Tools.json" })
            {
                owned.Remove(abs(f));        // the record goes last, and only if nothing else failed
                // Last holds these even when they are absent, so readers filter it with
                // File.Exists.
                r.Last.Add(abs(f));
            }
            // Sorted so reports come out in a stable order.
            r.Files.AddRange(owned.Where(File.Exists).OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            // Every file about to go, for the check that nothing holds one; the
            // lock file is the one this run holds itself.
            var doomed = new List<string>(r.Files);
            doomed.AddRange(r.Last.Where(File.Exists));
            // Links inside the trees are not followed, so files behind them are not checked.
            foreach (string t in r.Trees) FilesIn(t, doomed);
            string lockFile = Path.Combine(root, ".landalio-update", "lock");
            // Check's count is the total in the progress text and in the dry-run figure.
            r.Check.AddRange(doomed.Where(f => !string.Equals(f, lockFile, StringComparison.OrdinalIgnoreCase)).Select(f => Rel(r, f)));

            // Folders that hold something being removed: anything else found in
            // them is kept.
            var gone = new HashSet<string>(r.Files.Concat(r.Last).Concat(r.Trees), StringComparer.OrdinalIgnoreCase);
            // The uninstaller itself is gone later, so it is never reported as kept.
            gone.Add(self);
            // Every ancestor of a removed item, up to the root, becomes a touched folder. The walk
            // stops at a folder already added, because its ancestors are in already. For example,
            // C:\LANDALIO\nuke\py\a.py adds C:\LANDALIO\nuke\py, C:\LANDALIO\nuke and C:\LANDALIO.
            foreach (string f in r.Files.Concat(r.Last).Concat(r.Trees))
                for (string d = Path.GetDirectoryName(f); d != null && d.Length >= root.Length; d = Path.GetDirectoryName(d))
                { if (!r.Touched.Add(d) || string.Equals(d, root, StringComparison.OrdinalIgnoreCase)) break; }
            // The root is touched even when nothing is removed, so FindKept always looks into it.
            // Delete never removes the root; DeleteSelfLater's rmdir does, once it is empty.
            r.Touched.Add(root);
            FindKept(r, root, gone);
            return r;
        }

        /// <summary>
        /// Only touched folders are looked into. An untouched folder, or a link, is reported as one
        /// kept item with a trailing backslash. A folder that cannot be listed reports nothing.
        /// </summary>
        static void FindKept(Removal r, string dir, HashSet<string> gone)
        {
            List<string> entries;
            try { entries = Directory.EnumerateFileSystemEntries(dir).ToList(); }
            catch { return; }
            foreach (string e in entries.OrderBy(e => e, StringComparer.OrdinalIgnoreCase))
            {
                if (gone.Contains(e)) continue;
                bool folder = Directory.Exists(e);
                if (folder && r.Touched.Contains(e) && !IsLink(e)) FindKept(r, e, gone);
                else r.Kept.Add(Rel(r, e) + (folder ? "\\" : ""));
            }
        }

        static void DeleteFile(Removal r, string path, Action tick)
        {
            try
            {
                // A file already gone counts neither as deleted nor as failed.
                if (!File.Exists(path)) return;
                // A read-only file cannot be deleted until the flag is cleared.
                var attr = File.GetAttributes(path);
                if ((attr & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                File.Delete(path);
                // Deleted grows only on success, and progress is shown when it reaches a multiple
                // of 500.
                r.Deleted++; tick();
            }
            catch { r.Failed.Add(Rel(r, path)); }
        }

        // Deletes a folder and everything in it; a link is removed, not followed.
        static void DeleteTree(Removal r, string dir, Action tick)
        {
            // The count before this tree lets the folder itself be reported only when none of its
            // contents were.
            int failed = r.Failed.Count;
            try
            {
                if (!Directory.Exists(dir)) return;
                // A non-recursive delete removes the link and leaves what it points to untouched.
                if (IsLink(dir)) { Directory.Delete(dir, false); return; }
                foreach (var e in Directory.EnumerateFileSystemEntries(dir).ToList())
                {
                    // A link to a folder also carries the Directory flag, so it lands in the link
                    // branch above.
                    if ((File.GetAttributes(e) & FileAttributes.Directory) != 0) DeleteTree(r, e, tick);
                    else DeleteFile(r, e, tick);
                }
                // This fails if anything is left inside, and the catch below reports the folder
                // then.
                Directory.Delete(dir, false);
            }
            catch (PathTooLongException)
            {
                // The whole tree goes to rmdir. Its files are not counted in Deleted.
                DeleteLongTree(r, dir);
            }
            catch
            {
                // A folder that fails partway has already reported its files; this
                // is the one still standing: give it the trailing slash kept
                // folders have, so the report says what it is.
                if (Directory.Exists(dir) && r.Failed.Count == failed) r.Failed.Add(Rel(r, dir) + "\\");
            }
        }

        // For a tree past MAX_PATH: rmdir, given the path with the \\?\ prefix.
        static void DeleteLongTree(Removal r, string dir)
        {
            try
            {
                // For example, \\server\share\x becomes \\?\UNC\server\share\x, and C:\x becomes
                // \\?\C:\x.
                string ext = dir.StartsWith("\\\\") ? "\\\\?\\UNC\\" + dir.Substring(2) : "\\\\?\\" + dir;
                var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe", "/c rmdir /s /q \"" + ext + "\"")
                {
                    CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden,
                    WorkingDirectory = Path.GetTempPath()
                };
                // The wait is at most ten minutes. Whether the tree went is judged only by whether
                // it still exists afterwards.
                using (var p = System.Diagnostics.Process.Start(psi)) p.WaitForExit(600000);
            }
            catch { }
            if (Directory.Exists(dir)) r.Failed.Add(Rel(r, dir) + "\\");
        }

        /// <summary>
        /// This runs in two passes. The first runs while the folder is locked and leaves the work
        /// folder and the record. The second runs after unlocking, so the lock file can go with the
        /// work folder.
        /// </summary>
        static void Delete(Removal r, Action<string> progress, bool workFolder)
        {
            Action tick = () => { if (progress != null && r.Deleted % 500 == 0) progress("Deleting LANDALIO Tools' files: " + r.Deleted + " of " + r.Check.Count); };
            string work = Path.Combine(r.Target, ".landalio-update");
            if (!workFolder)
            {
                foreach (string t in r.Trees)
                    if (!string.Equals(t, work, StringComparison.OrdinalIgnoreCase)) DeleteTree(r, t, tick);
                foreach (string f in r.Files) DeleteFile(r, f, tick);
                return;
            }
            // Then the update work folder, the record only if nothing failed, and
            // the folders left empty.
            foreach (string t in r.Trees)
                if (string.Equals(t, work, StringComparison.OrdinalIgnoreCase)) DeleteTree(r, t, tick);
            // Run accepts a folder only while LANDALIO Tools.json is there. Keeping the record after a
            // failure lets the uninstaller be run again to finish.
            if (r.Failed.Count == 0) foreach (string f in r.Last) DeleteFile(r, f, tick);
            // Deepest first, so a parent left empty by its child's removal goes too. Only empty
            // folders that are not links are deleted.
            foreach (string d in r.Touched.OrderByDescending(d => d.Length))
            {
                if (string.Equals(d, r.Target, StringComparison.OrdinalIgnoreCase)) continue;
                try { if (Directory.Exists(d) && !IsLink(d) && !Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                catch { }
            }
        }

        /// <summary>
        /// The steps run in order: plan, lock, check for held files, edit the variables, delete,
        /// unlock, then delete the work folder. A Busy result means nothing was changed.
        /// </summary>
        public static Removal Work(string target, Action<string> progress)
        {
            if (progress != null) progress("Looking at what LANDALIO Tools installed...");
            var r = Plan(target);
            if (!Updater.LockFolder(r.Target))
            {
                r.Busy = "LANDALIO Update is working on " + r.Target + ". Let it finish, then uninstall again. Nothing was removed.";
                return r;
            }
            try
            {
                if (progress != null) progress("Checking that Nuke is closed (" + r.Check.Count + " files)...");
                // A non-null answer stops the run before the variables or any file are touched.
                string held = Updater.Holding(r.Target, r.Check);
                if (held != null)
                {
                    r.Busy = "Close Nuke first: " + held + ". Nothing was removed.";
                    return r;
                }
                RemoveFromPath("NUKE_PATH", Path.Combine(r.Target, "nuke"));
                RemoveFromPath("OFX_PLUGIN_PATH", Path.Combine(r.Target, "ofx"));
                Delete(r, progress, false);
            }
            finally
            {
                Updater.Unlock();
            }
            // This runs after Unlock, and also when the first pass had failures.
            Delete(r, progress, true);
            return r;
        }

        // Gone once this run has ended.
        static void DeleteSelfLater(Removal r)
        {
            string self = Path.GetFullPath(Program.ExePath);
            // Both forms are compared because at a drive root GetDirectoryName gives "C:\" while
            // the trimmed target is "C:".
            if (!string.Equals(Path.GetDirectoryName(self), r.Target.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
                && !string.Equals(Path.GetDirectoryName(self), r.Target, StringComparison.OrdinalIgnoreCase))
                return;           // run from elsewhere: nothing to do about it
            // The ping lets about two seconds pass so this process can exit before del runs. rmdir
            // without /s removes the folder only if it is empty.
            var psi = new System.Diagnostics.ProcessStartInfo("cmd.exe",
                "/c ping -n 3 127.0.0.1 >nul & del /f /q \"" + self + "\" >nul 2>nul & rmdir \"" + r.Target.TrimEnd('\\') + "\" >nul 2>nul")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden, WorkingDirectory = Path.GetTempPath() };
            System.Diagnostics.Process.Start(psi);
        }

        static string Listing(List<string> items, int most)
        {
            // For example, six items with most 4 show four lines, then "and 2 more".
            return "  " + string.Join("\n  ", items.Take(most)) + (items.Count > most ? "\n  and " + (items.Count - most) + " more" : "");
        }

        public static int Run(Args args)
        {
            bool dry = args.Has("dry-run");
            // An uninstaller removes the folder it is in; --target is honoured
            // only for a dry run.
            string target = dry && !string.IsNullOrEmpty(args.Get("target")) ? args.Get("target") : Program.ExeDir;
            // The record must be present, so a folder that is not an install is refused before
            // anything is planned.
            if (!File.Exists(Path.Combine(target, "LANDALIO Tools.json")))
                throw new InvalidOperationException("This is not an LANDALIO Tools folder (no LANDALIO Tools.json here): " + target);

            if (dry)
            {
                var r = Plan(target);
                foreach (string t in r.Trees) Program.Report(args, "TREE: " + Rel(r, t));
                // Last is not filtered for existence in Plan, so it is filtered here.
                foreach (string f in r.Files.Concat(r.Last.Where(File.Exists))) Program.Report(args, "FILE: " + Rel(r, f));
                foreach (string k in r.Kept) Program.Report(args, "KEPT: " + k);
                Program.Report(args, "DRY RUN: " + r.Check.Count + " files would be deleted from " + r.Target + ", " + r.Kept.Count + " item(s) kept");
                return 0;
            }

            if (args.Has("quiet"))
            {
                var r = Work(target, null);
                if (r.Busy != null) { Program.Report(args, "FAIL: " + r.Busy); return 1; }
                foreach (var k in r.Kept.Take(500)) Program.Report(args, "KEPT: " + k);
                if (r.Kept.Count > 500) Program.Report(args, "KEPT: and " + (r.Kept.Count - 500) + " more");
                if (r.Failed.Count > 0)
                {
                    foreach (var f in r.Failed.Take(50)) Program.Report(args, "NOT DELETED: " + f);
                    Program.Report(args, "FAIL: " + r.Failed.Count + " file(s) could not be deleted. Close Nuke and anything else using LANDALIO Tools, then run Uninstall LANDALIO Tools again to finish.");
                    return 1;
                }
                Program.Report(args, "OK: removed " + r.Target + (r.Kept.Count > 0 ? "; kept " + r.Kept.Count + " item(s) LANDALIO Tools did not install" : ""));
                // The uninstaller removes itself only after a complete removal.
                DeleteSelfLater(r);
                return 0;
            }

            var app = new System.Windows.Application { ShutdownMode = System.Windows.ShutdownMode.OnMainWindowClose };
            var window = (System.Windows.Window)Program.LoadXaml("uninstall.xaml");
            window.Icon = Program.Picture("icon.png");
            var packs = Installer.PacksIn(Path.Combine(target, "LANDALIO Tools.json"));
            var heading = (System.Windows.Controls.TextBlock)window.FindName("Heading");
            var body = (System.Windows.Controls.TextBlock)window.FindName("Body");
            var keep = (System.Windows.Controls.Button)window.FindName("KeepButton");
            var remove = (System.Windows.Controls.Button)window.FindName("RemoveButton");
            // The designed height becomes the minimum, and the window grows with longer text.
            window.MinHeight = window.Height;
            window.SizeToContent = System.Windows.SizeToContent.Height;
            body.Text = "This deletes what LANDALIO Tools installed in " + target + (packs.Count > 1 ? " (" + string.Join(", ", packs) + ")" : "")
                + " and takes it out of Nuke. Anything else in that folder is kept. Close Nuke first.\n\n"
                + "Your licence and trial are kept, so installing again later carries on where you were.";

            bool working = false, finished = false, offscreen = false;
            Removal done = null;
            Action<string, string> say = (t, s) => { heading.Text = t; body.Text = s; Program.Report(args, "WINDOW: " + t + ": " + s.Replace("\n", " ")); };
            Action end = () =>
            {
                if (!offscreen) return;
                window.Dispatcher.BeginInvoke(new Action(() => window.Close()), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            };
            Action start = () =>
            {
                if (working) return;
                // After finishing, this button reads Close.
                if (finished) { window.Close(); return; }
                working = true;
                keep.IsEnabled = remove.IsEnabled = false;
                say("Uninstalling LANDALIO Tools", "Looking at what LANDALIO Tools installed...");
                var work = new System.Threading.Thread(() =>
                {
                    Removal r = null;
                    string error = null;
                    // Work runs on a background thread, so its progress lines are posted to the
                    // dispatcher.
                    try { r = Work(target, line => window.Dispatcher.BeginInvoke(new Action(() => body.Text = line))); }
                    catch (Exception x) { error = x.Message; }
                    window.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        working = false;
                        keep.IsEnabled = remove.IsEnabled = true;
                        // r is null only when error is set.
                        if (error != null || r.Busy != null)
                        {
                            string detail = error ?? r.Busy;
                            // The prefix matches the Busy text Work sets for held files. It is
                            // dropped from the body because the heading says it.
                            bool still = error == null && detail.StartsWith("Close Nuke first: ");
                            say(error != null ? "Uninstall stopped" : still ? "Close Nuke first" : "LANDALIO Update is working",
                                (still ? detail.Substring("Close Nuke first: ".Length) : detail) + "\n\nPress Uninstall to try again.");
                            end();
                            return;
                        }
                        finished = true;
                        keep.Visibility = System.Windows.Visibility.Collapsed;
                        remove.Content = "Close";
                        string kept = r.Kept.Count == 0 ? "" : "\n\nKept, as LANDALIO Tools did not install them:\n" + Listing(r.Kept, 4);
                        if (r.Failed.Count > 0)
                            say("Not finished", r.Failed.Count + " file(s) could not be deleted, such as " + r.Failed[0] + ". Close Nuke and anything else using LANDALIO Tools, then run Uninstall LANDALIO Tools again to finish." + kept);
                        else
                        {
                            // done is set only on a complete removal, so only then does closing
                            // delete the uninstaller and Run return 0.
                            done = r;
                            say("LANDALIO Tools is uninstalled", "It was removed from " + target + " and from Nuke." + kept);
                        }
                        end();
                    }));
                }) { IsBackground = true };
                work.Start();
            };
            keep.Click += delegate { if (!working) window.Close(); };
            remove.Click += delegate { start(); };
            window.MouseLeftButtonDown += delegate { try { window.DragMove(); } catch { } };
            // The window cannot be closed while deletion is under way.
            window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) { if (working) e.Cancel = true; };
            window.Closed += delegate { if (done != null) DeleteSelfLater(done); };
            // The window is rendered to an image without being run.
            if (args.Has("snapshot")) { Program.Snapshot(window, args.Get("snapshot")); return 0; }
            app.Run(window);
            return done == null ? 1 : 0;
        }
    }
}
