using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows;
using Microsoft.Win32;

namespace CalteRen
{
    static class Installer
    {
        static Pack package;

        //  The package to install:  the one inside this program, or else the one beside it
        public static Pack Package
        {
            get
            {
                // The package is opened once and cached; later calls return the same instance.
                if (package == null)
                {
                    // The embedded package is preferred; only when none is embedded is a pack
                    // found beside the program, and the result is validated either way before
                    // caching.
                    Pack p = Embedded.Open() ?? Pack.Open(Pack.Find(Program.ExeDir), 0);
                    Embedded.Validate(p);
                    package = p;
                }
                return package;
            }
        }

        public static string Version()
        {
            return Package.Version;
        }

        public static string Title()
        {
            // A package with an empty title is treated as the whole product.
            return Package.Title.Length > 0 ? Package.Title : "LANDALIO Tools";
        }

        //  The parent folders to offer:  taken from the package, or the packs' folders when
        //  the package names none
        public static string[] Folders()
        {
            // A comma-separated folder list from the package is split with no trimming, so spaces
            // after commas stay in the names.
            return Package.Folders.Length > 0
                ? Package.Folders.Split(',')
                : new[] { "Trackers", "Masking", "Utility", "Simulations", "Comp", "Transform", "Creative", "Essential" };
        }

        //  An installation elsewhere on this computer that should become this one, if any:  the
        //  folder an existing Nuke tree names as its own root
        public static string Existing()
        {
            //  Take the first LANDALIO tree whichever registry holds it:  User ones win over Machine ones
            foreach (EnvironmentVariableTarget scope in new[] { EnvironmentVariableTarget.User,
                                                                EnvironmentVariableTarget.Machine })
            {
                string path = Env.Get("NUKE_PATH", scope);
                if (String.IsNullOrEmpty(path))
                    continue;
                foreach (string e in path.Split(';'))
                {
                    try
                    {
                        // A trailing backslash would make GetFileName return empty, so it is
                        // trimmed before comparing the last part with "nuke".
                        string item = e.TrimEnd('\\');
                        if (!String.Equals(Path.GetFileName(item), "nuke", StringComparison.OrdinalIgnoreCase))
                            continue;
                        string root = Path.GetDirectoryName(item);
                        if (root != null && File.Exists(Path.Combine(root, "LANDALIO Tools.json")))
                            return root;
                    }
                    catch { }
                }
            }
            return null;
        }

        //  The packs an installation record says it holds: what a reinstall is doing
        public static List<string> PacksIn(string record)
        {
            var names = new List<string>();
            if (!File.Exists(record))
                return names;
            string text = File.ReadAllText(record);
            // Only the first packs array is read; names are taken between quotes, so an escaped
            // quote inside a name would split it.
            Match m = Regex.Match(text, "\"packs\"\\s*:\\s*\\[([^\\]]*)\\]");
            if (m.Success)
            {
                foreach (Match p in Regex.Matches(m.Groups[1].Value, "\"([^\"]*)\""))
                    if (!names.Contains(p.Groups[1].Value))
                        names.Add(p.Groups[1].Value);
            }
            else
                names.Add("LANDALIO Tools");   //  records written before packs had names
            return names;
        }

        //  The longest path inside the package, measured from its root:  the installer checks
        //  it against the target path at once, so nobody waits to learn the folder name is too deep
        public static int Longest()
        {
            return Package.Longest;
        }

        public static string TooLong(string target)
        {
            string t = target.TrimEnd('\\');
            int longest = Longest();
            // The record's root is joined with one separator to each inner path, and Windows
            // allows 259 characters before the terminator; e.g. a 40-character longest path fits
            // any target up to 218 characters.
            if (longest <= 259 - (t.Length + 1))
                return null;
            return "That folder's path is too long: the deepest files would pass Windows' 260-character "
                 + "limit. Choose one at most "
                 + Math.Max(3, 258 - longest).ToString()
                 + " characters long, such as C:\\LANDALIO Tools.";
        }

        //  A folder that already is an LANDALIO Tools installation:  the record, the file list or the
        //  update folder mark it as one of this product's.
        public static bool IsLandalioFolder(string folder)
        {
            try
            {
                return File.Exists(Path.Combine(folder, "LANDALIO Tools.json"))
                    || File.Exists(Path.Combine(folder, "LANDALIO Tools.files.txt"))
                    || Directory.Exists(Path.Combine(folder, ".landalio-update"));
            }
            catch { return false; }
        }

        //  Whether a folder exists and holds nothing:  an empty folder is one the person's own
        //  choice, so the install uses it as it stands
        static bool EmptyOrMissing(string folder)
        {
            try
            {
                return !Directory.Exists(folder) || !Directory.EnumerateFileSystemEntries(folder).Any();
            }
            catch (UnauthorizedAccessException) { return false; }   //  does not answer for someone else's files
            catch (IOException) { return false; }
        }

        //  The folder an install goes into for a folder the person chose:  their own if it is
        //  empty, their own again if it already is an LANDALIO Tools folder, and one named LANDALIO Tools
        //  inside it otherwise, so the files already there are kept.  Throws when that LANDALIO Tools
        //  folder is occupied as well.
        public static string Resolve(string folder, out string note)
        {
            note = null;
            string f = (folder ?? "").Trim();
            if (f.Length == 0)
                throw new ArgumentException("Choose a folder to install in.");
            //  A root ("C:" after trimming, "D:\" or "D:/") names the drive itself; a
            //  drive-relative remainder ("D:folder") would silently install somewhere else
            if (f.Length == 2 && f[1] == ':')
                f += "\\";
            else if (f.Length > 2 && f[1] == ':' && f[2] != '\\' && f[2] != '/')
                throw new ArgumentException("Type a full folder path, such as C:\\LANDALIO Tools.");
            string target = Path.GetFullPath(f);
            // Only a root such as C:\ is three characters long; any longer path loses its trailing
            // separators.
            if (target.Length > 3)                      //  a drive root keeps its trailing slash
                target = target.TrimEnd('\\');
            // A folder already marked as this product's is reused even when it holds files, so
            // reinstalls land in the same place.
            if (IsLandalioFolder(target) || EmptyOrMissing(target))
                return target;
            string inside = Path.Combine(target, "LANDALIO Tools");
            // The subfolder is accepted when it is empty, missing or already this product's;
            // otherwise both places are occupied and the install stops.
            if (!IsLandalioFolder(inside) && !EmptyOrMissing(inside))
                throw new IOException(target + " already holds other files, and so does " + inside
                                      + ". Choose an empty folder for LANDALIO Tools.");
            note = target.TrimEnd('\\') + " already holds other files, so LANDALIO Tools goes into a"
                 + " folder of its own there: " + inside + ".";
            return inside;
        }

        //  Marks a folder as an LANDALIO Tools installation
        public static void MarkAsLandalio(string target)
        {
            Directory.CreateDirectory(Path.Combine(target, ".landalio-update"));
        }

        //  Every Nuke installed on this computer, read from the registry Nuke's installers write,
        //  with the Program Files folders as a backup.  Nuke 15 and 16 can sit side by side.
        public static List<KeyValuePair<string, int>> NukeVersions()
        {
            var found = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            // Names such as "Nuke15.1v3" or "Nuke 15.1v3" match, and the major version is stored
            // as the value.
            Regex pattern = new Regex(@"^Nuke\s?(\d+)\.(\d+)v(\d+)$", RegexOptions.IgnoreCase);
            Action<string> add = name =>
            {
                Match m = pattern.Match(name);
                if (m.Success)
                    found["Nuke " + m.Groups[1].Value + "." + m.Groups[2].Value + "v" + m.Groups[3].Value]
                        = Int32.Parse(m.Groups[1].Value);
            };
            // When this variable is set, even empty, it replaces both the registry and folder
            // probes entirely.
            string fake = Environment.GetEnvironmentVariable("CALTEREN_FAKE_NUKES");   //  for the test scripts
            if (fake != null)
            {
                foreach (string name in fake.Split(';'))
                    add(name.Trim());
                return found.ToList();
            }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Foundry"))
                    if (key != null)
                        foreach (string name in key.GetSubKeyNames())
                            add(name);
            }
            catch { }
            try
            {
                foreach (string dir in Directory.GetDirectories(
                         Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Nuke*"))
                    add(Path.GetFileName(dir));
            }
            catch { }
            return found.ToList();
        }

        public static string NukeWarning()
        {
            List<KeyValuePair<string, int>> found = NukeVersions();
            // Any release of major version 15 or later silences the warning, whatever older ones
            // are also installed.
            if (found.Any(n => n.Value >= Program.MinimumNuke))
                return null;
            if (found.Count == 0)
                return "No Nuke was found on this computer. LANDALIO Tools is made for Nuke " + Program.NukeRange + ".";
            return "This computer has " + String.Join(", ", found.Select(n => n.Key))
                 + ". LANDALIO Tools is made for Nuke " + Program.NukeRange
                 + " and is not supported in older versions. Install Nuke "
                 + Program.NukeRange.Replace(" and ", " or ") + " to use it.";
        }

        //  The registry key under which a Python 3.11 distribution registers its folders
        const string PythonPathKey
            = @"Software\Python\PythonCore\3.11\PythonPath";

        //  Every place a Python 3.11 distribution has registered its folders, so a Nuke 16 can
        //  load them instead of its own:  the key named, and the values found under it
        public static List<KeyValuePair<string, string>> PythonPaths()
        {
            var found = new List<KeyValuePair<string, string>>();
            string fake = Environment.GetEnvironmentVariable("CALTEREN_FAKE_PYTHONPATH");   //  for the test scripts
            if (fake != null)
            {
                // An empty value or "none" simulates a machine with no registered Python.
                if (fake.Trim().Length > 0 && !fake.Trim().Equals("none", StringComparison.OrdinalIgnoreCase))
                    found.Add(new KeyValuePair<string, string>(
                        "HKEY_CURRENT_USER\\" + PythonPathKey, fake.Trim()));
                return found;
            }
            foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
            {
                try
                {
                    using (RegistryKey key = hive.OpenSubKey(PythonPathKey))
                    {
                        if (key == null)
                            continue;
                        var values = new List<string>();
                        // The key's default value is one folder; each subkey's default value adds
                        // another, all joined with semicolons per hive.
                        string root = key.GetValue("") as string;
                        if (!String.IsNullOrEmpty(root))
                            values.Add(root);
                        foreach (string name in key.GetSubKeyNames())
                        {
                            try
                            {
                                using (RegistryKey sub = key.OpenSubKey(name))
                                {
                                    string path = sub == null ? null : sub.GetValue("") as string;
                                    if (!String.IsNullOrEmpty(path))
                                        values.Add(path);
                                }
                            }
                            catch { }
                        }
                        if (values.Count > 0)
                            found.Add(new KeyValuePair<string, string>(
                                hive.Name + "\\" + PythonPathKey, String.Join(";", values)));
                    }
                }
                catch { }
            }
            return found;
        }

        //  The warning to give before installing Nuke 16 on top of another Python 3.11
        //  (Anaconda, Miniconda, Spyder), when one has registered its folders:  Nuke loads
        //  those instead of its own, LANDALIO Tools' files included, and tells the person nothing.
        //  null when there is nothing to warn about.
        public static string PythonWarning()
        {
            List<KeyValuePair<string, int>> sixteens = NukeVersions().Where(n => n.Value == Program.PythonNuke).ToList();
            if (sixteens.Count == 0)
                return null;
            List<KeyValuePair<string, string>> loads = PythonPaths();
            if (loads.Count == 0)
                return null;
            string python = null;
            foreach (KeyValuePair<string, int> n in sixteens)
            {
                string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                                             n.Key.Replace(" ", ""));
                if (Directory.Exists(folder))
                {
                    python = folder;
                    break;
                }
            }
            return "Nuke " + Program.PythonNuke + " may not start on this computer: another Python 3.11 (Anaconda, Miniconda or"
                 + " Spyder) registered its folders in " + String.Join(" and ", loads.Select(p => p.Key))
                 + ", and Nuke " + Program.PythonNuke + "'s Python loads them instead of its own (Foundry article Q100716)."
                 + " LANDALIO Tools changes nothing there. To fix it, back up that registry key (regedit, File >"
                 + " Export) and delete it, or start Nuke " + Program.PythonNuke + " with the environment variable PYTHONHOME"
                 + " set to its folder" + (python != null ? " (" + python + ")." : ".");
        }

        //  A process's output, read whole;  null on any failure.  The whole command has timeoutMs (15 s),
        //  stderr is drained as it comes so the pipe cannot fill up, and the Start is inside the try
        //  so a program that refuses to start cannot throw past the caller.
        internal static string Run(string exe, string arguments, int timeoutMs = 15000)
        {
            try
            {
                ProcessStartInfo info = new ProcessStartInfo(exe, arguments);
                info.UseShellExecute = false;
                info.CreateNoWindow = true;
                info.RedirectStandardOutput = true;
                info.RedirectStandardError = true;
                using (Process proc = Process.Start(info))
                {
                    // Both streams are read asynchronously before waiting; a process that fills an
                    // unread stderr pipe would block and the wait would always time out.
                    Task<string> output = proc.StandardOutput.ReadToEndAsync();
                    proc.StandardError.ReadToEndAsync();
                    if (!proc.WaitForExit(timeoutMs))
                    {
                        try { proc.Kill(); } catch { }
                        return null;
                    }
                    // The output task is read only after a clean exit, so Result returns at once;
                    // a failed exit code gives null like a timeout.
                    return proc.ExitCode == 0 ? output.Result : null;
                }
            }
            catch { return null; }
        }

        //  The NVIDIA cards installed, as nvidia-smi reports them, one array of fields each,
        //  trimmed:  { name, driver_version, compute_cap }, the last empty when the driver does
        //  not answer that query.  CALTEREN_FAKE_GPUS replaces the whole probe:  semicolon-
        //  separated cards, each "name,driver,compute" (missing fields empty).
        public static List<string[]> NvidiaCards()
        {
            var cards = new List<string[]>();
            string fake = Environment.GetEnvironmentVariable("CALTEREN_FAKE_GPUS");
            if (fake != null)
            {
                foreach (string c in fake.Split(';'))
                {
                    var one = c.Split(',').Select(s => s.Trim()).ToList();
                    // A fake card needs at least a name and a driver; shorter entries are ignored.
                    if (one.Count < 2)
                        continue;
                    while (one.Count < 3)
                        one.Add("");
                    cards.Add(one.ToArray());
                }
                return cards;
            }
            foreach (string exe in new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "nvidia-smi.exe"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                             @"NVIDIA Corporation\NVSMI\nvidia-smi.exe")
            })
            {
                if (!File.Exists(exe))
                    continue;
                // The compute_cap field is tried first; a driver that rejects it fails the run, so
                // the shorter query is asked next and its cards get an empty third field.
                foreach (string fields in new[] { "name,driver_version,compute_cap", "name,driver_version" })
                {
                    string output = Run(exe, "--query-gpu=" + fields + " --format=csv,noheader");
                    if (output == null)
                        continue;
                    foreach (string line in output.Split('\n'))
                    {
                        var card = line.Split(',').Select(s => s.Trim()).ToList();
                        // Blank lines, such as the one after the final newline, and lines without
                        // a driver field are dropped.
                        if (card.Count < 2 || card[0].Length == 0)
                            continue;
                        while (card.Count < 3)
                            card.Add("");
                        cards.Add(card.ToArray());
                    }
                    // Cards from a failed fuller query never reach here, because Run returned
                    // null; the loop stops at the first query that yields any card.
                    if (cards.Count > 0)
                        return cards;     //  the fuller query answered
                }
            }
            return cards;
        }

        //  The video controllers Windows knows, from the display adapter class in the registry:
        //  HKLM\SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\NNNN\DriverDesc.
        public static List<string> DisplayAdapters()
        {
            var names = new List<string>();
            try
            {
                using (RegistryKey cls = Registry.LocalMachine.OpenSubKey(
                    @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (cls == null)
                        return names;
                    foreach (string id in cls.GetSubKeyNames())
                        if (Regex.IsMatch(id, @"^\d{4}$"))
                            try
                            {
                                using (RegistryKey adapter = cls.OpenSubKey(id))
                                {
                                    string desc = adapter == null ? null : adapter.GetValue("DriverDesc") as string;
                                    if (!String.IsNullOrEmpty(desc) && !names.Contains(desc))
                                        names.Add(desc);
                                }
                            }
                            catch { }
                }
            }
            catch { }
            return names;
        }

        //  The warning to give for the AI and simulation tools' GPU requirement:  no card, a
        //  driver below 580, a pre-RTX card or a GTX card.  null when one card has none of these.
        public static string GpuWarning()
        {
            List<string[]> cards = NvidiaCards();
            if (cards.Count == 0)
            {
                //  An NVIDIA card Windows still names means the driver is present but not answering
                List<string> adapters = DisplayAdapters().Where(
                    n => n.IndexOf("Microsoft", StringComparison.OrdinalIgnoreCase) < 0).ToList();
                if (adapters.Any(n => n.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0))
                    return "The NVIDIA driver on this computer did not answer. The AI and simulation tools need"
                         + " a working NVIDIA driver, " + Program.MinimumDriver + " or newer: install the latest from"
                         + " nvidia.com/drivers.";
                return "No NVIDIA graphics card was found" + (adapters.Count > 0 ? " (this computer has "
                     + String.Join(", ", adapters.Take(3)) + ")" : "")
                     + ". LANDALIO Tools' AI and simulation tools need an NVIDIA RTX card (RTX 20 series or"
                     + " newer) and do not run without one. The other tools work.";
            }
            var faults = new List<string>();
            foreach (string[] card in cards)
            {
                double driver, compute;
                var card_faults = new List<string>();
                // A driver that does not parse, such as an empty field, raises no fault of its
                // own; e.g. "572.16" parses as 572.16 and is flagged as below 580.
                if (Double.TryParse(card[1], System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out driver) && driver < Program.MinimumDriver)
                    card_faults.Add("its driver is " + card[1] + ": the AI and simulation tools need " + Program.MinimumDriver
                                    + " or newer. Install the latest driver from nvidia.com/drivers");
                // Compute capability 7.5 is the floor; e.g. "6.1" is flagged as too old, while an
                // empty field falls through to the GTX name check instead.
                if (Double.TryParse(card[2], System.Globalization.NumberStyles.Float,
                                    System.Globalization.CultureInfo.InvariantCulture, out compute)
                    && compute < Program.MinimumCompute)
                    card_faults.Add("it is too old for the AI and simulation tools, which need an RTX card"
                                    + " (RTX 20 series or newer)");
                else if (card[0].IndexOf("GTX", StringComparison.OrdinalIgnoreCase) >= 0)
                    card_faults.Add("it is a GTX card: the AI and simulation tools are made for RTX cards"
                                    + " (RTX 20 series or newer) and are not supported on it");
                // Faults are gathered per card, and the first card with none ends the search with
                // no warning at all, even if earlier cards had faults.
                if (card_faults.Count == 0)
                    return null;   //  one card without faults is enough
                faults.Add(card[0] + ": " + String.Join("; ", card_faults) + ".");
            }
            // Identical cards yield identical lines, so Distinct reports each kind once.
            return String.Join("\n", faults.Distinct());
        }

        //  Add a folder to one of this Windows user's environment variables, at the end of it.
        public static void AddToPath(string name, string value)
        {
            string searched = Env.User(name);
            string machine = Env.Machine(name);
            List<string> entries = Env.Entries(searched);
            // Only a user with no entries of their own inherits the computer-wide list; a user
            // value that already exists is extended as it stands.
            if (entries.Count == 0 && !String.IsNullOrEmpty(machine))
            {
                //  A user with no value of their own starts from the computer-wide folders, so giving
                //  them one keeps those; nothing is done when the folder is already set for the computer.
                List<string> computer = Env.Entries(machine);
                if (computer.Any(p => Env.Same(p, value)))
                    return;
                entries = computer;
                Notes.Add(name + " is also set for the whole computer, so this Windows user's " + name + " keeps "
                          + "the computer's folders and adds LANDALIO Tools'.");
            }
            // Any earlier copy of the folder is dropped before appending, so a reinstall moves it
            // to the end instead of adding a duplicate.
            entries = entries.Where(p => !Env.Same(p, value)).ToList();
            entries.Add(value);
            string updated = String.Join(";", entries);
            // The user value is written only when the joined list differs, so an unchanged
            // variable is never rewritten.
            if (updated != searched)
                Env.SetUser(name, updated);
        }

        //  The LANDALIO Tools folders the rest of this computer already has entries for, other than the one being installed into.
        public static List<string> OtherLandalio(string target)
        {
            var others = new List<string>();
            foreach (string name in new[] { "NUKE_PATH", "OFX_PLUGIN_PATH" })
                foreach (EnvironmentVariableTarget scope in new[] { EnvironmentVariableTarget.User,
                                                                    EnvironmentVariableTarget.Machine })
                {
                    string value = Env.Get(name, scope);
                    if (String.IsNullOrEmpty(value))
                        continue;
                    foreach (string e in value.Split(';'))
                    {
                        // The target itself and entries under it, compared with a separator, are
                        // skipped, so the folder being installed never counts as another
                        // installation while a sibling such as "LANDALIO Tools 2" still does.
                        if (e.Length == 0 || (e.TrimEnd('\\') + "\\").StartsWith(target.TrimEnd('\\') + "\\",
                                                                        StringComparison.OrdinalIgnoreCase))
                            continue;
                        try
                        {
                            if (Directory.Exists(Path.Combine(e, "LANDALIOAiMatte.ofx.bundle"))
                                || File.Exists(Path.Combine(e, "landalio_menu.py")))
                            {
                                if (!others.Contains(e))
                                    others.Add(e);
                            }
                        }
                        catch { }
                    }
                }
            return others;
        }

        //  The copy-time finisher:  the OFX containers get the python-backend.txt path to Ai Image Matte's Python,
        //  and the Matcher runtime/pyvenv.cfg is generated from its template.
        public static void Finish(string target)
        {
            string local = Path.Combine(target, @"ofx\LANDALIOMatteCreator.ofx.bundle\Contents\Win64");
            string aiMattePython = Path.Combine(target, @"ofx\LANDALIOAiMatte.ofx.bundle\Contents\Win64\python\python.exe");
            if (Directory.Exists(local))
                File.WriteAllText(Path.Combine(local, "python-backend.txt"), aiMattePython, new UTF8Encoding(false));
            //  Every other container that carries Python sources but no Python of its own is
            //  pointed at Ai Image Matte's as well
            string ofx = Path.Combine(target, "ofx");
            if (Directory.Exists(ofx))
                foreach (string s in Directory.GetDirectories(ofx, "*.ofx.bundle"))
                {
                    string binary = Path.Combine(s, @"Contents\Win64");
                    // A container carrying python-src but no python.exe of its own gets the
                    // pointer; one that has its own Python is left alone.
                    if (Directory.Exists(Path.Combine(binary, "python-src"))
                        && !File.Exists(Path.Combine(binary, @"python\python.exe")))
                        File.WriteAllText(Path.Combine(binary, "python-backend.txt"), aiMattePython,
                                          new UTF8Encoding(false));
                }
            string template = Path.Combine(target, @"matcher\runtime\pyvenv.cfg.in");
            if (File.Exists(template))
            {
                // The {BASE} placeholder becomes the absolute python-base folder, so the file is
                // regenerated on each install into a new target.
                string cfg = File.ReadAllText(template).Replace("{BASE}", Path.Combine(target, @"matcher\python-base"));
                File.WriteAllText(Path.Combine(target, @"matcher\runtime\pyvenv.cfg"), cfg, new UTF8Encoding(false));
            }
        }

        //  What remains once files and folders are in place:  the finisher, the updater's floor, the record,
        //  the uninstaller and updater programs, the catalog and the Nuke settings.  The quiet mode and the wizard share it.
        public static void Complete(string target, bool setupNuke)
        {
            Finish(target);
            string record = Path.Combine(target, "LANDALIO Tools.json");
            List<string> installed = PacksIn(record);
            string version = Version();
            //  The version an earlier installation into this folder recorded, if any
            string existingProduct = null;
            if (File.Exists(record))
            {
                Match p = Regex.Match(File.ReadAllText(record), "\"version\"\\s*:\\s*\"([^\"]*)\"");
                if (p.Success)
                    existingProduct = p.Groups[1].Value;
            }
            //  The floor only moves forward:  the newer of the recorded version and this one
            Updater.RaiseFloor(target, existingProduct != null && Updater.Newer(existingProduct, version)
                                       ? existingProduct : version);
            //  A pack joining an installation that holds other packs keeps that installation's
            //  version when it is the later one
            if (existingProduct != null && Title() != "LANDALIO Tools")
            {
                // True when any recorded pack differs from this one, meaning another pack shares
                // the folder.
                bool ownProduct = installed.Any(p => p != Title());
                if (ownProduct && Updater.Newer(existingProduct, version))
                    version = existingProduct;
            }
            if (!installed.Contains(Title()))
                installed.Add(Title());
            // The record is written by hand as JSON; backslashes in the folder are doubled so the
            // value stays a valid JSON string, while pack names and the version are written
            // unescaped.
            string json = "{\n  \"product\": \"LANDALIO Tools\",\n  \"packs\": ["
                + String.Join(", ", installed.Select(n => "\"" + n + "\""))
                + "],\n  \"version\": \"" + version + "\",\n  \"folder\": \"" + target.Replace("\\", "\\\\") + "\",\n  \"installed\": \""
                + DateTime.Now.ToString("s") + "\",\n  \"nuke\": " + (setupNuke ? "true" : "false") + "\n}\n";
            File.WriteAllText(record, json, new System.Text.UTF8Encoding(false));
            // The uninstaller and updater are copied after the record is written.
            Embedded.CopyProgram(Path.Combine(target, "Uninstall LANDALIO Tools.exe"));
            Updater.RecordPackage(target, Package);
            Embedded.SaveCatalog(target);
            Embedded.CopyProgram(Path.Combine(target, "LANDALIO Update.exe"));
            // Notes are cleared just before the path updates, so afterwards they hold only what
            // AddToPath reported for this run.
            Notes.Clear();
            if (setupNuke)
            {
                // Plug-in paths are set last, after every file and the record exist.
                AddToPath("NUKE_PATH", Path.Combine(target, "nuke"));
                AddToPath("OFX_PLUGIN_PATH", Path.Combine(target, "ofx"));
            }
        }

        //  The exit code the program returns for an installation:  0 when it worked
        public static int Run(Args args)
        {
            if (args.Has("check"))
            {
                // The trailing space and Trim keep the line well-formed when no Nuke is found.
                Program.Report(args, "Nuke: " + (String.Join(", ", NukeVersions().Select(n => n.Key)) + " ").Trim());
                Program.Report(args, "NVIDIA: " + String.Join("; ", NvidiaCards().Select(c => String.Join(", ", c))));
                Program.Report(args, "Display adapters: " + String.Join("; ", DisplayAdapters()));
                List<KeyValuePair<string, string>> loads = PythonPaths();
                Program.Report(args, "Python 3.11 registry: " + (loads.Count > 0
                    ? String.Join("; ", loads.Select(p => p.Key + " = " + p.Value)) : "none"));
                Program.Report(args, "Nuke warning: " + (NukeWarning() ?? "none"));
                Program.Report(args, "GPU warning: " + (GpuWarning() ?? "none"));
                Program.Report(args, "Nuke " + Program.PythonNuke + " Python warning: " + (PythonWarning() ?? "none"));
                return 0;
            }

            if (Embedded.IsUniversal)
                return UniversalSetup.Run(args);

            Pack pack = Package;
            if (args.Has("quiet"))
            {
                //  Nothing on screen, the same installation
                string target = args.Get("target");
                if (String.IsNullOrEmpty(target))
                    throw new ArgumentException("--quiet needs --target <folder>");
                string note;
                target = Resolve(target, out note);
                if (note != null)
                    Program.Report(args, "NOTE: " + note);
                string tooLong = TooLong(target);
                if (tooLong != null)
                    throw new PathTooLongException(tooLong);
                // The folder is created and marked before copying, so an interrupted install is
                // still recognised as this product's on the next attempt.
                Directory.CreateDirectory(target);
                MarkAsLandalio(target);
                DateTime began = DateTime.Now;
                //  A staging folder an earlier crashed or killed run left behind is put back first
                string recovered = Updater.BeforeInstall(target);
                if (recovered != null)
                    Program.Report(args, "RECOVERED: " + recovered);
                Unpack copy = new Unpack(pack, target);
                try
                {
                    copy.Run();
                    if (copy.State != "done")
                        throw new IOException(copy.Error.Length > 0 ? copy.Error : copy.State);
                    Complete(target, !args.Has("no-nuke-setup"));
                }
                finally
                {
                    // The updater's lock is released whether the copy and completion succeed or
                    // throw.
                    Updater.Unlock();
                }
                Program.Report(args, String.Format("OK: {0} files, {1:N2} GB written in {2} ({3:N0} s)",
                               copy.Count, copy.Done / 1e9, target,
                               (DateTime.Now - began).TotalSeconds));
                foreach (string line in Notes)
                    Program.Report(args, "NOTE: " + line);
                string warning = NukeWarning();
                if (warning != null)
                    Program.Report(args, "WARNING: " + warning);
                string gpu = GpuWarning();
                if (gpu != null)
                    Program.Report(args, "WARNING: " + gpu.Replace("\n", " "));
                string python = PythonWarning();
                if (python != null)
                    Program.Report(args, "WARNING: " + python);
                return 0;
            }

            Application app = new Application();
            app.ShutdownMode = ShutdownMode.OnMainWindowClose;
            //  A snapshot poses one wizard page and captures it to a file, then returns
            var window = new SetupWindow();
            if (args.Has("snapshot"))
            {
                int page = 0;
                // A missing or unparsable page leaves page 0.
                Int32.TryParse(args.Get("page") ?? "0", out page);
                window.Pose(page);
                Program.Snapshot(window.Window, args.Get("snapshot"));
                // A snapshot returns without running the application, so the window is never shown
                // interactively.
                return 0;
            }
            app.Run(window.Window);
            return 0;
        }

        public static readonly List<string> Notes = new List<string>();
    }
}
