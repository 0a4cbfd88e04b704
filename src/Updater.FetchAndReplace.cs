using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Linq;

namespace CalteRen
{
    internal static partial class Updater
    {
        /// <summary>
        /// Downloads every payload in w.Write that is not already in w.Same into staging, named by
        /// its SHA-256, using up to four worker threads. The first worker exception stops the
        /// others and is rethrown here; a cancel surfaces as OperationCanceledException.
        /// </summary>
        static void Fetch(string target, string server, UpdatePlan plan, Changes w, Job job)
        {
            string staging = Path.Combine(target, Work, "staging");
            Directory.CreateDirectory(staging);

            // Maps a hash to every relative path that may already hold those bytes. Paths are only
            // candidates, because Blob rehashes each one before copying it.
            var local = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, KeyValuePair<string, long>> f in ReadIndex(target))
            {
                List<string> paths;
                if (!local.TryGetValue(f.Value.Key, out paths)) local[f.Value.Key] = paths = new List<string>();
                paths.Add(f.Key);
            }
            // A file that is being rewritten may already match its new hash on disk, for example
            // after a partial earlier run, so it is offered as a source too.
            foreach (RemoteFile f in w.Write)
            {
                if (!File.Exists(Full(target, f.Path))) continue;
                List<string> paths;
                if (!local.TryGetValue(f.Sha, out paths)) local[f.Sha] = paths = new List<string>();
                if (!paths.Contains(f.Path)) paths.Add(f.Path);
            }
            // A file that is about to be replaced still holds its old bytes. Register it too, so a payload
            // that is already on disk under another name is not downloaded again. Every candidate is
            // rehashed before it is used.
            foreach (KeyValuePair<string, List<string>> f in w.Older)
            {
                List<string> paths;
                if (!local.TryGetValue(f.Key, out paths)) local[f.Key] = paths = new List<string>();
                foreach (string path in f.Value) if (!paths.Contains(path)) paths.Add(path);
            }

            // Each distinct payload is fetched once, largest first, so the longest downloads start
            // early and do not trail at the end.
            List<string> shas = w.Write.Where(f => !w.Same.ContainsKey(f.Sha)).GroupBy(f => f.Sha)
                .OrderByDescending(g => g.First().Size).Select(g => g.Key).ToList();
            // Total counts only payloads with no local candidate. Blob adds the rest later if none
            // of its candidates turns out usable.
            Interlocked.Exchange(ref job.Total, shas.Where(s => !local.ContainsKey(s)).Sum(s => w.Parts[s].Sum(p => p[2])));
            int next = -1; Exception failure = null;
            var threads = new List<Thread>();
            // With no payloads this still starts one worker, which returns at once.
            for (int t = 0; t < Math.Min(4, Math.Max(1, shas.Count)); t++)
            {
                var th = new Thread(() =>
                {
                    // Dictionary cannot be read by several threads reliably while another thread writes it.
                    // It is complete before the first worker starts; only the per-thread LZMA context differs.
                    var lzma = new LzmaDecoder();
                    try
                    {
                        // Workers only read shas, w and local, and take the next index with
                        // Interlocked.Increment. That makes each payload go to exactly one thread.
                        while (failure == null && !job.Cancel)
                        {
                            int n = Interlocked.Increment(ref next);
                            if (n >= shas.Count) return;
                            string sha = shas[n];
                            RemoteFile f = w.Write.First(g => g.Sha == sha);
                            // copies stays null when no candidate is known, and Blob then
                            // downloads straight away.
                            List<string> copies; local.TryGetValue(sha, out copies);
                            Blob(target, server, staging, sha, w.Parts[sha], f.Path, copies, lzma, job);
                        }
                    }
                    catch (Exception ex) { Interlocked.CompareExchange(ref failure, ex, null); }
                }) { IsBackground = true };
                th.Start(); threads.Add(th);
            }
            // All workers are joined before cancel or failure is reported, so no thread is still
            // writing into staging afterwards.
            foreach (var th in threads) th.Join();
            if (job.Cancel) throw new OperationCanceledException();
            if (failure != null) throw failure;
        }

        // A blob arrives in parts that unpack one after another. Each downloaded part is kept next to
        // the staged file, so a failed request resumes after the parts that already arrived.
        static void Blob(string target, string server, string staging, string sha, List<long[]> parts,
            string name, List<string> candidates, LzmaDecoder lzma, Job job, string checkedCopy = null)
        {
            // A staged blob that already hashes correctly, for example from an interrupted earlier
            // run, is reused without any network traffic.
            string blob = Path.Combine(staging, sha);
            if (File.Exists(blob))
            {
                // Without candidates its parts are already in Total, so they count as done too.
                if (Hash(blob) == sha) { if (candidates == null) Interlocked.Add(ref job.Done, parts.Sum(p => p[2])); return; }
                File.Delete(blob); // an interrupted copy is not trusted, like a part that was never finished
            }
            string temp = blob + ".part";
            if (candidates != null) foreach (string rel in candidates)
            {
                string f = Full(target, rel);
                try
                {
                    // checkedCopy is a path the caller has already hashed, so it skips the first
                    // hash. The copy in temp is still hashed, because the source could change
                    // while it is being copied.
                    if (!File.Exists(f) || (rel != checkedCopy && Hash(f) != sha)) continue;
                    job.Current = name;
                    File.Copy(f, temp, true);
                    if (Hash(temp) != sha) continue;
                    File.Move(temp, blob);
                    return;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            // No local copy could be used after all, so its download now counts toward the total.
            if (candidates != null) Interlocked.Add(ref job.Total, parts.Sum(p => p[2]));
            job.Current = name;
            using (var sha256 = SHA256.Create())
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
            {
                // Parts are decoded in order into one stream while the hash is computed alongside.
                // The final hash therefore covers exactly the bytes written to temp.
                for (int p = 0; p < parts.Count; p++)
                {
                    if (job.Cancel) throw new OperationCanceledException();
                    string chunk = blob + ".chunk." + p;
                    // A saved chunk is reused only when its length equals the expected packed size
                    // (index 2). A shorter, interrupted chunk is fetched again.
                    byte[] packed = File.Exists(chunk) && new FileInfo(chunk).Length == parts[p][2] ? File.ReadAllBytes(chunk) : null;
                    // Up to four attempts, waiting 2, 4 and 8 seconds between them. The fourth
                    // failure, a permanent error or a cancel lets the exception escape.
                    for (int attempt = 0; packed == null; attempt++)
                    {
                        try { packed = Get(server + "/blobs/" + sha.Substring(0, 2) + "/" + sha + "." + p, 120000); break; }
                        catch (Exception e) when (attempt < 3 && !Permanent(e) && !job.Cancel) { Thread.Sleep(2000 << attempt); }
                    }
                    if (packed.Length != parts[p][2]) throw new InvalidDataException(name + ": a part arrived damaged.");
                    // Writing to .tmp and then renaming means a crash never leaves a chunk of the
                    // right name with partial content.
                    if (!File.Exists(chunk)) { File.WriteAllBytes(chunk + ".tmp", packed); File.Move(chunk + ".tmp", chunk); }
                    Action<byte[], int, int> write = (b, o, n) =>
                    {
                        output.Write(b, o, n); sha256.TransformBlock(b, o, n, null, 0); };
                    using (var stream = new MemoryStream(packed))
                    {
                        // A part comes packed with LZMA, with Deflate, or stored as it is.
                        if (parts[p][0] == 2) lzma.Decode(stream, parts[p][1], write);
                        else if (parts[p][0] == 1)
                        {
                            using (var zip = new DeflateStream(stream, CompressionMode.Decompress))
                            {
                                var buffer = new byte[1 << 20];
                                long remaining = parts[p][1];
                                // Reads exactly the declared unpacked length, so a stream that
                                // ends short is rejected instead of producing a truncated file.
                                while (remaining > 0)
                                {
                                    int n = zip.Read(buffer, 0, (int)Math.Min(buffer.Length, remaining));
                                    if (n <= 0) throw new InvalidDataException(name + ": a part ends early.");
                                    write(buffer, 0, n); remaining -= n;
                                }
                            }
                        }
                        else write(packed, 0, packed.Length);
                    }
                    // Progress advances by packed bytes, the same unit Total was built from.
                    Interlocked.Add(ref job.Done, parts[p][2]);
                }
                sha256.TransformFinalBlock(new byte[0], 0, 0);
                if (Hex(sha256.Hash) != sha)
                { for (int p = 0; p < parts.Count; p++) TryDelete(blob + ".chunk." + p); throw new InvalidDataException(name + " does not match the update (SHA-256). Try again."); }
            }
            // temp is closed before the rename, because the using block ends first.
            File.Move(temp, blob);
        }

        // Undoes an update that did not commit, following its journal backwards. A crash can happen
        // at every one of these steps, so each of them is safe to run again.
        static List<string> Rollback(string target)
        {
            string work = Path.Combine(target, Work);
            string journal = Path.Combine(work, "journal.txt");
            var left = new List<string>();
            if (!File.Exists(journal)) return left;
            string[] lines = File.ReadAllLines(journal, Encoding.UTF8);
            // Once commit is present, nothing is undone even if cleanup was interrupted.
            if (lines.Any(l => l == "commit")) return left; // everything was finished
            string staging = Path.Combine(work, "staging");
            var done = new bool[lines.Length];
            // Later steps are undone first, so a new file is out of the way before the old one
            // is put back in its place.
            for (int i = lines.Length - 1; i >= 1; i--)
            {
                string[] f = lines[i].Split('\t');
                try
                {
                    switch (f[0])
                    {
                        // A placed download goes back to the staging folder when it is not there any
                        // more, so a later run can use it again; a copy or link is just deleted.
                        case "placed":
                            string wrote = Full(target, f[2]);
                            if (File.Exists(wrote))
                            {
                                string staged = Path.Combine(staging, f[1]);
                                // "-" marks a copy or link that has no staged source. When the
                                // staged file already exists, the placed copy is redundant and is
                                // deleted.
                                if (f[1] != "-" && !File.Exists(staged))
                                {
                                    Directory.CreateDirectory(staging);
                                    File.Move(wrote, staged);
                                }
                                else File.Delete(wrote);
                            }
                            break;
                        // A file that was moved aside is put back where it was.
                        case "moved": { string wasThere = Full(target, f[2]);
                            string kept = Path.Combine(work, f[1].Replace('/', '\\'));
                            if (File.Exists(kept))
                            {
                                // The new file in that spot is deleted so the kept original can
                                // take its place. File.Move does not overwrite.
                                if (File.Exists(wasThere)) File.Delete(wasThere);
                                File.Move(kept, wasThere);
                            }
                            break; }
                        case "dir": string folder = Full(target, f[1]);
                            // Only an empty folder is removed, so files put there by anyone else
                            // keep the folder alive.
                            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder); break;
                        // The index that was there before the update is copied back.
                        case "index": string saved = Path.Combine(work, "index.before");
                            if (File.Exists(saved)) File.Copy(saved, Path.Combine(target, Index), true); break;
                    }
                    done[i] = true;
                }
                catch (Exception) { left.Add(f.Length > 2 ? f[2] : f.Length > 1 ? f[1] : f[0]); }
            }
            if (left.Count == 0)
            { TryDelete(journal); TryDelete(Path.Combine(work, "index.before")); TryDeleteDir(Path.Combine(work, "old")); }
            else
            {
                // Only the steps already undone above are taken out of the journal, so a second look
                // does not repeat them. The index, folder and indexing lines always stay.
                var rest = new StringBuilder(lines[0]).Append('\n');
                for (int i = 1; i < lines.Length; i++)
                {
                    string kind = lines[i].Split('\t')[0];
                    if (!done[i] || kind == "index" || kind == "dir" || kind == "indexing")
                        rest.Append(lines[i]).Append('\n');
                }
                try
                {
                    string tmp = journal + ".tmp";
                    File.WriteAllText(tmp, rest.ToString(), new UTF8Encoding(false));
                    // The rewritten journal replaces the old one in one step, so a crash leaves
                    // either the old journal or the new one.
                    File.Replace(tmp, journal, null);
                }
                catch { }
            }
            return left;
        }

        /// <summary>
        /// True when the live index matches neither the saved pre-update index nor any index this
        /// update wrote. That means something else, such as an installer, rewrote the folder.
        /// </summary>
        static bool Stale(string target, string[] lines)
        {
            string saved = Path.Combine(target, Work, "index.before");
            string index = Path.Combine(target, Index);
            if (!lines.Contains("index") || !File.Exists(saved)) return false;
            // A missing index hashes as "", which differs from any real hash, so a deleted index
            // also counts as rewritten.
            string live = File.Exists(index) ? Sha(File.ReadAllBytes(index)) : "";
            return live != Sha(File.ReadAllBytes(saved))
                && !lines.Where(l => l.StartsWith("indexing\t")).Select(l => l.Substring(9)).Contains(live);
        }

        // The folder was installed again after the update stopped: keep what the installer wrote and
        // put back only the moved-aside files that the current index still lists with their hash.
        static string Retire(string target, string[] lines)
        {
            string work = Path.Combine(target, Work);
            Dictionary<string, KeyValuePair<string, long>> index = ReadIndex(target);
            int restored = 0;
            foreach (string line in lines)
            {
                string[] f = line.Split('\t');
                if (f[0] != "moved" || f.Length < 3 || !SafeRel(f[2])) continue;
                try
                {
                    string wasThere = Full(target, f[2]);
                    string kept = Path.Combine(work, f[1].Replace('/', '\\'));
                    KeyValuePair<string, long> was;
                    // A file is put back only if its spot is empty and the kept copy matches the
                    // hash that the current index expects. Anything else that is on disk is left
                    // alone.
                    if (File.Exists(wasThere) || !File.Exists(kept) || !index.TryGetValue(f[2], out was)
                        || Hash(kept) != was.Key) continue;
                    Directory.CreateDirectory(Path.GetDirectoryName(wasThere));
                    File.Move(kept, wasThere);
                    restored++;
                }
                catch { }
            }
            TryDelete(Path.Combine(work, "journal.txt"));
            TryDelete(Path.Combine(work, "index.before"));
            TryDeleteDir(Path.Combine(work, "old"));
            return "an update that did not finish was found, but the folder was installed again since: what "
                + "the installer wrote was kept" + (restored > 0 ? " (" + restored + " file(s) the update had "
                + "moved aside were put back)" : "") + "; LANDALIO Update checks the rest";
        }

        static string Recover(string target)
        {
            string work = Path.Combine(target, Work);
            string journal = Path.Combine(work, "journal.txt");
            string note = null;
            if (File.Exists(journal))
            {
                string[] lines = File.ReadAllLines(journal, Encoding.UTF8);
                bool committed = lines.Any(l => l == "commit");
                // A committed journal is just deleted, a rewritten folder is retired, and any
                // other unfinished journal is rolled back.
                if (!committed && Stale(target, lines)) note = Retire(target, lines);
                else if (!committed)
                {
                    var left = Rollback(target);
                    note = left.Count == 0 ? "an update that did not finish was put back" :
                        "an update that did not finish could not be put back completely: "
                        + string.Join(", ", left.Take(5));
                }
                else TryDelete(journal);
            }
            // Leftovers are removed only when no journal remains. While a journal stays, the old
            // files and the saved index are still needed for a later rollback.
            if (!File.Exists(journal))
            { TryDeleteDir(Path.Combine(work, "old")); TryDelete(Path.Combine(work, "index.before")); }
            return note;
        }

        // Each folder made here goes into the journal, so an interrupted update takes back only the folders it actually created.
        static void MakeFolders(string target, string rel, Journal journal)
        {
            string[] parts = rel.Split('/');
            string at = "";
            // The last segment is the file name, so only the parent folders are created.
            for (int i = 0; i < parts.Length - 1; i++)
            {
                at = at.Length == 0 ? parts[i] : at + "/" + parts[i];
                string folder = Full(target, at);
                if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); journal.Write("dir", at); }
            }
        }

        static void Replace(string target, Changes w, Job job)
        {
            string work = Path.Combine(target, Work), staging = Path.Combine(work, "staging");
            // The timestamped folder keeps moved-aside files from separate runs apart.
            string oldDir = "old/", run = oldDir + DateTime.Now.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture);
            Directory.CreateDirectory(Path.Combine(work, run.Replace('/', '\\')));
            var hardlinks = Unpack.SupportsLinks(target);
            int moves = 0; bool committed = false;
            try { using (var journal = new Journal(Path.Combine(work, "journal.txt")))
            {
                // Moves a file aside into this run's folder and records where it went.
                Action<string> moveOut = rel =>
                {
                    string path = Full(target, rel);
                    // A read-only file is made writable before it is moved.
                    FileAttributes attr = File.GetAttributes(path);
                    if ((attr & FileAttributes.ReadOnly) != 0)
                        File.SetAttributes(path, attr & ~FileAttributes.ReadOnly);
                    // Kept files are named by a running number, so two paths with the same file
                    // name cannot collide.
                    string kept = run + "/" + (moves++);
                    File.Move(path, Path.Combine(work, kept.Replace('/', '\\')));
                    journal.Write("moved", kept, rel);
                };
                string indexPath = Path.Combine(target, Index);
                // The index is saved before any file moves, so a rollback can always restore the
                // listing that matches the original files.
                if (File.Exists(indexPath))
                {
                    File.Copy(indexPath, Path.Combine(work, "index.before"), true);
                    journal.Write("index");
                }
                foreach (var group in w.Write.GroupBy(f => f.Sha))
                {
                    string first = null;
                    bool linked = false;
                    string alreadyThere; w.Same.TryGetValue(group.Key, out alreadyThere);
                    foreach (RemoteFile f in group.OrderBy(g => g.Path, StringComparer.Ordinal))
                    {
                        job.Current = f.Path;
                        string dest = Full(target, f.Path);
                        MakeFolders(target, f.Path, journal);
                        // An existing file is moved aside and journaled before anything is written
                        // in its place, so a rollback can return it.
                        if (File.Exists(dest)) moveOut(f.Path);
                        // Bytes that another file in the folder already holds are hard-linked from it
                        // when the volume supports links and the file is big enough for it to matter.
                        if (first == null && alreadyThere != null && hardlinks && f.Size >= Pack.Link)
                        {
                            if (Unpack.CreateHardLink(dest, Full(target, alreadyThere), IntPtr.Zero))
                            {
                                // The journal line comes after the link is created, so "placed" is
                                // never recorded for a file that does not exist. Rollback also
                                // checks that the file exists.
                                journal.Write("placed", "-", f.Path);
                                first = dest; linked = true;
                                job.Linked += f.Size; job.LinkedFiles++;
                                continue;
                            }
                        }
                        // Otherwise they are copied from that file, unless a download for them is staged.
                        if (first == null && alreadyThere != null && !File.Exists(Path.Combine(staging, f.Sha)))
                        {
                            // This entry is journaled before the copy, so a partly written copy is
                            // deleted on rollback.
                            journal.Write("placed", "-", f.Path);
                            File.Copy(Full(target, alreadyThere), dest);
                            if (Hash(dest) != f.Sha)
                                throw new IOException(f.Path + " did not copy whole (SHA-256)");
                            first = dest;
                            continue;
                        }
                        if (first == null)
                        {
                            // The staged blob is moved rather than copied. Rollback moves it back
                            // into staging so that a later run finds it again.
                            File.Move(Path.Combine(staging, f.Sha), dest);
                            journal.Write("placed", f.Sha, f.Path);
                            first = dest;
                        }
                        else
                        {
                            // Further files with the same bytes are hard-linked to the first one where
                            // the volume supports it; small files are copied.
                            if (hardlinks && f.Size >= Pack.Link && Unpack.CreateHardLink(dest, first, IntPtr.Zero)) { if (linked) job.LinkedFiles++; }
                            else File.Copy(first, dest);
                            journal.Write("placed", "-", f.Path);
                        }
                    }
                }
                foreach (string rel in w.Remove)
                    if (SharedPath(target, rel) == null && File.Exists(Full(target, rel))) moveOut(rel);

                // Adopted files already existed and were only unlisted; listing them saves a later run
                // from hashing them again.
                var index = ReadIndex(target);
                foreach (RemoteFile f in w.Write) index[f.Path] = new KeyValuePair<string, long>(f.Sha, f.Size);
                foreach (RemoteFile f in w.Adopt) index[f.Path] = new KeyValuePair<string, long>(f.Sha, f.Size);
                foreach (string r in w.Remove) index.Remove(r);
                byte[] indexBytes = IndexBytes(index);
                // The hash of the new index is journaled before it is written, so Stale can tell
                // this update's own index from one written by an installer.
                journal.Write("indexing", Sha(indexBytes));
                WriteIndexBytes(target, indexBytes);
                // commit is the point of no return. Everything after it is cleanup, and errors
                // there do not roll back.
                journal.Write("commit");
                committed = true;
            } }
            catch (Exception e)
            {
                // A failure after commit is ignored, since the update itself is complete.
                if (!committed)
                {
                    var left = Rollback(target);
                    if (left.Count == 0) throw new UpdateFailed("The update stopped while files were being replaced (" + e.Message + "). Every file was put back: nothing was changed.", e);
                    throw new UpdateFailed("The update stopped while files were being replaced (" + e.Message + ") and " + left.Count + " file(s) could not be put back yet (" + string.Join(", ", left.Take(3)) + "). Close Nuke and start LANDALIO Update again: it puts them back first.", e);
                }
            }
            foreach (string rel in w.Remove)
            {
                string parent = Path.GetDirectoryName(Full(target, rel));
                // Walks up from each removed file and deletes parent folders while they are empty.
                // It stops at the first folder that is not empty and never leaves target.
                while (parent != null && parent.Length > target.TrimEnd('\\').Length && parent.StartsWith(target, StringComparison.OrdinalIgnoreCase))
                {
                    try { if (!Directory.Exists(parent) || Directory.EnumerateFileSystemEntries(parent).Any()) break; Directory.Delete(parent); } catch { break; }
                    parent = Path.GetDirectoryName(parent);
                }
            }
            TryDelete(Path.Combine(work, "journal.txt"));
            TryDelete(Path.Combine(work, "index.before"));
            TryDeleteDir(Path.Combine(work, "old"));
            TryDeleteDir(staging);
        }

        // Brings the launcher copies at the top of the folder up to date with the one in the tools
        // folder; the uninstaller is refreshed only where it exists.
        static void RefreshCopies(string target)
        {
            string p = Full(target, SelfPath);
            if (!File.Exists(p)) return;
            string hash = Hash(p);
            foreach (string name in new[] { "LANDALIO Update.exe", "Uninstall LANDALIO Tools.exe" })
            {
                string file = Path.Combine(target, name);
                if (name == "Uninstall LANDALIO Tools.exe" && !File.Exists(file)) continue;
                try
                {
                    // An up-to-date copy is left untouched, so a running launcher does not need to
                    // be moved.
                    if (File.Exists(file) && Hash(file) == hash) continue;
                    // A copy that is in use cannot be overwritten, but it can still be moved aside.
                    try { File.Copy(p, file, true); continue; }
                    catch (IOException) { } catch (UnauthorizedAccessException) { }
                    string old = Path.Combine(target, Work, "old"); Directory.CreateDirectory(old);
                    // Ticks make the moved-aside name unique even when this runs repeatedly.
                    File.Move(file, Path.Combine(old, name + "." + DateTime.Now.Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    File.Copy(p, file, true);
                }
                catch { }
            }
        }

        static string FileId(string full)
        {
            try
            {
                // The file is opened with a one-byte buffer and full sharing only to get a handle.
                // Files that are open elsewhere can still be identified.
                using (var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1))
                {
                    FileInformation info;
                    if (!GetFileInformationByHandle(stream.SafeFileHandle, out info)) return null;
                    // Volume serial plus file index identify the same physical file, so two paths
                    // hard-linked together give the same id.
                    return info.Volume.ToString("x8") + "-" + info.IndexHigh.ToString("x8") + info.IndexLow.ToString("x8");
                }
            }
            catch { return null; }
        }

        static bool LinkOver(string full, string keeper, string journal)
        {
            string temp = full + ShareSuffix;
            try
            {
                TryDelete(temp);
                // The temp name is journaled before the link is created, so a leftover temp file
                // can be found and removed after a crash.
                File.AppendAllText(journal, temp + "\r\n", new UTF8Encoding(false));
                if (!Unpack.CreateHardLink(temp, keeper, IntPtr.Zero)) return false;
                FileAttributes attr = File.GetAttributes(full); // the destination may be ReadOnly
                if ((attr & FileAttributes.ReadOnly) != 0) File.SetAttributes(full, attr & ~FileAttributes.ReadOnly);
                // Flag 1 lets the move replace the existing file, swapping the link in under the
                // original name in one step.
                if (MoveFileEx(temp, full, MoveReplaceExisting)) return true;
                TryDelete(temp); return false;
            }
            catch { TryDelete(temp); return false; }
        }
    }
}
