/*
 * Installs the code package and chosen model packs into a target folder, and separately fetches
 * research models from pinned sources into a chosen folder. UniversalSetup.Run either installs
 * quietly from command-line arguments and returns an exit code, or opens the setup window. Install
 * checks the target, unpacks the package on a worker thread while copying its progress into the
 * shared Updater.Job, then runs the model work. ResearchInstall downloads each code file and the
 * weights in resumable 8 MiB ranges with SHA-256 checks, applies pinned text patches, writes an
 * acceptance record beside the model and adds it to a registry file guarded by a lock file.
 * Cancellation travels through Job.Cancel and surfaces as OperationCanceledException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace CalteRen
{
    internal static class ResearchInstall
    {
        private static byte[] Json(object value)
        {
            // Lifts the serializer's default length limit so a large registry or record still
            // serializes, and returns the JSON as UTF-8 bytes.
            return System.Text.Encoding.UTF8.GetBytes(new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value));
        }

        private static string Hash(string file)
        {
            // Lower-case hex with no dashes, the form the pinned hashes are compared against as
            // plain strings.
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
                using (FileStream input = File.OpenRead(file))
                    return BitConverter.ToString(sha.ComputeHash(input)).Replace("-", "").ToLowerInvariant();
        }

        private static void Download(string url, string file, long size, string sha, Updater.Job job)
        {
            Uri address = new Uri(url);
            // Only https URLs on the two listed hosts pass; anything else throws before any file
            // is touched.
            if (address.Scheme != "https" || (address.Host != "raw.githubusercontent.com" && address.Host != "huggingface.co")) throw new IOException("Research download must start at an official pinned source.");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            // A finished file with the right size and hash is kept, so a rerun downloads nothing
            // and adds nothing to the job totals.
            if (File.Exists(file) && new FileInfo(file).Length == size && Hash(file) == sha) return;
            string part = file + ".part";
            // Resumes from a leftover .part file; one longer than the expected size is deleted and
            // the download starts over.
            long done = File.Exists(part) ? new FileInfo(part).Length : 0;
            if (done > size) { File.Delete(part); done = 0; }
            // Adds to the totals instead of setting them, so several files in one install add up
            // to one progress figure, with resumed bytes already counted as done.
            job.Total += size; job.Done += done;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
            using (FileStream output = new FileStream(part, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                output.Position = done;
                while (done < size)
                {
                    if (job.Cancel) throw new OperationCanceledException();
                    // Ranges are inclusive and at most 8 MiB. Example: size 20 MiB with done 16
                    // MiB gives end 20 MiB minus 1, a final 4 MiB range; a zero size never enters
                    // the loop.
                    long end = Math.Min(size - 1, done + (8L * 1048576) - 1);
                    byte[] bytes = null;
                    // Up to four tries per chunk, sleeping 1, 2 then 3 seconds between them; the
                    // fourth failure propagates.
                    for (int attempt = 0; attempt < 4; attempt++)
                    {
                        try
                        {
                            System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
                            request.UserAgent = "LANDALIO-Research-Installer/1.0";
                            request.Timeout = 60000; request.ReadWriteTimeout = 60000;
                            request.AddRange(done, end);
                            using (System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse())
                                using (Stream input = response.GetResponseStream())
                                {
                                    // A full 200 response is accepted only when the request covers
                                    // the whole file from zero; at any other offset it would write
                                    // the wrong bytes, so it throws.
                                    if (response.StatusCode != System.Net.HttpStatusCode.PartialContent && (done != 0 || end != size - 1)) throw new IOException("The source did not honor a resumable range.");
                                    bytes = new byte[end - done + 1]; Unpack.ReadFully(input, bytes, 0, bytes.Length);
                                }
                            break;
                        }
                        catch { if (attempt == 3) throw; Thread.Sleep(1000 * (attempt + 1)); }
                    }
                    // Flush(true) pushes the chunk to disk before it is counted, so the .part
                    // length a later resume trusts matches what was written.
                    output.Write(bytes, 0, bytes.Length); output.Flush(true);
                    done += bytes.Length; job.Done += bytes.Length;
                }
            }
            // The whole file is hashed once all chunks are in; a mismatch deletes the partial so
            // the next run starts from zero.
            if (Hash(part) != sha) { File.Delete(part); throw new IOException("The research file does not match its pinned SHA-256."); }
            // Any existing file at the target name, such as one that failed the early check, is
            // replaced by the verified download.
            if (File.Exists(file)) File.Delete(file);
            File.Move(part, file);
        }

        /// <summary>
        /// Reads the model entry by position: weights as name, size, SHA-256, URL; each code entry
        /// as URL, relative path, size, SHA-256; each patch, keyed by relative path, as before
        /// text, after text, patched SHA-256.
        /// </summary>
        public static void Install(Dictionary<string, object> model, string folder, Updater.Job job)
        {
            if (!Path.IsPathRooted(folder)) throw new IOException("Choose a full research models folder path.");
            string key = J.S(model, "key");
            string modelFolder = Path.Combine(folder, "LANDALIO Research Models", key);
            object[] weights = J.A(model, "weights");
            // Asks for twice the weights plus code size: 4 GB of weights and 10 MB of code need 8
            // GB plus 20 MB free.
            long required = J.L(weights[1]) + J.A(model, "code").Sum(o => J.L(((object[])o)[2]));
            Updater.CheckSpace(folder, required * 2);
            Directory.CreateDirectory(modelFolder);
            foreach (object item in J.A(model, "code"))
            {
                if (job.Cancel) throw new OperationCanceledException();
                object[] source = (object[])item; string relative = (string)source[1];
                // The relative path is checked with SafeRel before it is joined onto the model
                // folder.
                if (!Updater.SafeRel(relative)) throw new IOException("Invalid research code path");
                string file = Path.Combine(modelFolder, "code", relative.Replace('/', Path.DirectorySeparatorChar));
                Dictionary<string, object> patches = J.D(model, "patches");
                object patchValue;
                object[] patch = patches != null && patches.TryGetValue(relative, out patchValue) ? (object[])patchValue : null;
                // A patched file already on disk with its patched hash is skipped; otherwise
                // Download runs, and for a patched file the raw download is repatched.
                if (patch == null || !File.Exists(file) || Hash(file) != (string)patch[2])
                {
                    job.Current = "Downloading research support files";
                    Download((string)source[0], file, J.L(source[2]), (string)source[3], job);
                    if (patch != null)
                    {
                        string text = File.ReadAllText(file, System.Text.Encoding.UTF8);
                        string before = (string)patch[0], after = (string)patch[1];
                        // Split yields exactly two pieces only when the before text occurs once,
                        // so zero or repeated matches throw.
                        if (text.Split(new[] { before }, StringSplitOptions.None).Length != 2) throw new IOException("Research patch input differs");
                        // Written back as UTF-8 without a byte-order mark so the file hashes to
                        // the pinned patched value.
                        File.WriteAllText(file, text.Replace(before, after), new System.Text.UTF8Encoding(false));
                        if (Hash(file) != (string)patch[2]) throw new IOException("Research patch checksum differs");
                    }
                }
            }
            job.Current = "Downloading research model from its authors";
            string weightFile = Path.Combine(modelFolder, (string)weights[0]);
            Download((string)weights[3], weightFile, J.L(weights[1]), (string)weights[2], job);
            // One timestamp, in sortable local time, is shared by the acceptance record and the
            // registry entry.
            string accepted = DateTime.Now.ToString("s");
            var agreement = new Dictionary<string, object>
            {
                { "model", J.S(model, "short") }, { "authors", J.S(model, "authors") },
                { "licences", J.A(model, "licences").Select(o => { object[] item = (object[])o; return new Dictionary<string, object> { { "part", item[0] }, { "licence", item[1] }, { "source", item[2] } }; }).ToArray() },
                { "code", J.S(model, "code_page") }, { "weights_source", J.S(model, "card") }, { "pinned", J.S(model, "revision") },
                { "sha256", weights[2] }, { "accepted", accepted }, { "terms", "Accepted in LANDALIO Tools: for non-commercial research only, and the same for its results. Not part of LANDALIO Tools; downloaded from its authors." },
            };
            Embedded.Atomic(Path.Combine(modelFolder, "LANDALIO_LICENCE_ACCEPTED.json"), Json(agreement));
            // An environment variable can redirect the registry; otherwise it lives under the user
            // profile.
            string registry = Environment.GetEnvironmentVariable("LANDALIO_RESEARCH_REGISTRY") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LANDALIO", "research-models.json");
            Directory.CreateDirectory(Path.GetDirectoryName(registry));
            // The lock file is opened with FileShare.None, so a second installer fails to open it
            // instead of interleaving its read-modify-write of the registry.
            using (new FileStream(registry + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            {
                // Entries for other models are kept; an entry with the same key is replaced, and
                // last_folder records the latest folder.
                var models = File.Exists(registry) ? Embedded.Decode(File.ReadAllBytes(registry)) : new Dictionary<string, object>();
                models[key] = new Dictionary<string, object> { { "folder", folder }, { "weights", weightFile }, { "accepted", accepted }, { "revision", J.S(model, "revision") } };
                models["last_folder"] = folder; Embedded.Atomic(registry, Json(models));
            }
        }
    }

    internal static class UniversalSetup
    {
        public static Catalog Catalog
        {
            get
            {
                // Decodes the base64 catalog from the embedded metadata on every access, so
                // Install reads it once to work on one consistent copy.
                byte[] bytes = Convert.FromBase64String(J.S(Embedded.Meta, "catalog"));
                return Catalog.FromLatest(Embedded.Decode(bytes));
            }
        }

        public static int Install(string target, string[] models, bool nuke, Args args, Updater.Job job, string modelsFolder = null)
        {
            if (string.IsNullOrEmpty(target) || !Path.IsPathRooted(target)) throw new ArgumentException("A full --target folder is required.");
            string note;
            // Resolve may change the target and return a note, which is reported but does not stop
            // the install.
            target = Installer.Resolve(target, out note);
            if (note != null) Program.Report(args, "NOTE: " + note);
            Catalog catalog = Catalog;
            Updater.ModelClosure(catalog, models);
            // Refuses a downgrade: only when the install marker file exists and its installed
            // version is newer than this catalog.
            if (File.Exists(Path.Combine(target, "LANDALIO Tools.json")) && Updater.Newer(Updater.Installed(target), catalog.Version))
                throw new IOException("A newer release is already installed. Use that release's installer.");
            Pack package = Installer.Package;
            string tooLong = Installer.TooLong(target);
            if (tooLong != null) throw new IOException(tooLong);
            // Requires twice the space Unpack.Needs reports for this package and target.
            Updater.CheckSpace(target, Unpack.Needs(package, target) * 2);
            Directory.CreateDirectory(target);
            Installer.MarkAsLandalio(target);
            // Once BeforeInstall has returned, the finally below calls Updater.Unlock whether
            // unpacking succeeds, fails or is cancelled.
            Updater.BeforeInstall(target);
            try
            {
                Unpack unpack = new Unpack(package, target);
                job.Current = "Installing code";
                // Unpack runs on its own background thread while this thread polls every 100 ms,
                // passing the cancel flag in and copying progress out, which overwrites the job's
                // Done and Total.
                Thread codeThread = new Thread(unpack.Run) { IsBackground = true };
                codeThread.Start();
                while (!codeThread.Join(100))
                {
                    unpack.Cancel = job.Cancel;
                    job.Current = "Installing code: " + unpack.Current;
                    job.Done = unpack.Done; job.Total = unpack.Total;
                }
                // Maps the unpacker's final state to exceptions: cancelled to
                // OperationCanceledException, any state but done to an IOException with its error.
                if (unpack.State == "cancelled") throw new OperationCanceledException();
                if (unpack.State != "done") throw new IOException(unpack.Error);
                Installer.Complete(target, nuke);
                // The models folder is set only after the code is completely installed.
                if (modelsFolder != null) Updater.SetModelsFolder(target, modelsFolder);
                Program.Report(args, "CODE INSTALLED: " + package.FileCount + " files");
                foreach (string item in Installer.Notes) Program.Report(args, "NOTE: " + item);
            }
            finally { Updater.Unlock(); }
            // Checked again after unpacking, so a cancel during finishing skips the model work.
            if (job.Cancel) throw new OperationCanceledException();
            if (models.Length == 0) return 0;
            // A model failure after successful code becomes an IOException saying the code is
            // installed; cancellation passes through unchanged.
            try { Updater.ModelWork(target, catalog, models, new string[0], job, args); return 0; }
            catch (OperationCanceledException) { throw; }
            catch (Exception error)
            {
                Program.Report(args, "PARTIAL: Code installed; optional models failed: " + error.Message);
                throw new IOException("LANDALIO Tools code is installed. Optional models could not finish: " + error.Message);
            }
        }

        public static int Run(Args args)
        {
            Pack probe = Installer.Package;
            if (args.Has("quiet"))
            {
                // Quiet exit codes: 0 when Install succeeds, 2 on cancel, and 3 rather than 1 on
                // failure when the install marker exists at the resolved target.
                try { return Install(args.Get("target"), Updater.Names(args.Get("models")), !args.Has("no-nuke-setup"), args, new Updater.Job(), args.Get("models-folder")); }
                catch (OperationCanceledException) { return 2; }
                catch (Exception error) { Program.Report(args, "FAIL: " + error.Message); return CodeIn(args.Get("target")) ? 3 : 1; }
            }
            // Closing the setup window ends the application loop.
            Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
            UniversalWindow window = new UniversalWindow(args);
            if (args.Has("snapshot"))
            {
                // A page that fails to parse stays 0; snapshot mode renders that page to the given
                // path and returns without starting the application loop.
                int page; int.TryParse(args.Get("page"), out page);
                window.Show(page); Program.Snapshot(window.Window, args.Get("snapshot")); return 0;
            }
            app.Run(window.Window);
            // The exit code is whatever the window recorded before it closed.
            return window.Result;
        }

        private static bool CodeIn(string target)
        {
            // Any exception from resolving or checking the target counts as no code installed.
            try
            {
                string note;
                return !string.IsNullOrEmpty(target) && File.Exists(Path.Combine(Installer.Resolve(target, out note), "LANDALIO Tools.json"));
            }
            catch { return false; }
        }
    }
}
