/*
 * Entry point for a setup program that picks uninstall, update or install mode from command-line
 * flags or from its own file name. Failures are logged to a temp file and shown in a message box,
 * or, in quiet or snapshot runs, written to the --log file. Args turns the command line into a
 * case-insensitive flag table that Main and Report both read. Program also loads embedded XAML and
 * images by resource name, and can render a window off-screen to a PNG. Env reads environment
 * variables and writes per-user ones, redirecting both to a tab-separated file when
 * CALTEREN_FAKE_ENV is set, and adds PATH-splitting and comparison helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using Forms = System.Windows.Forms;
using Escape = System.Security.SecurityElement;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using CheckBox = System.Windows.Controls.CheckBox;
using Page = System.Windows.Controls.Page;
using Point = System.Windows.Point;
using Clipboard = System.Windows.Clipboard;
using VisualTree = System.Windows.Media.VisualTreeHelper;
using RawWeb = System.Web.Script.Serialization.JavaScriptSerializer;

namespace CalteRen
{
    /// <summary>
    /// Holds the product constants and the helpers shared by the setup modes.
    /// </summary>
    static class Program
    {
        public const string Product = "LANDALIO Tools";
        public const string DefaultTarget = @"C:\LANDALIO Tools";
        public const string Record = "LANDALIO Tools.json";
        public const string Uninstaller = "Uninstall LANDALIO Tools.exe";
        public const string UpdaterName = "LANDALIO Update.exe";
        public const int MinimumNuke = 15, NewestNuke = 16;
        public const double MinimumDriver = 580.0, MinimumCompute = 7.5;
        public const int PythonNuke = 16;
        public const string PythonNukeVersion = "3.11";
        /// <summary>
        /// Builds the text from the two constants, giving "15 and 16".
        /// </summary>
        public static string NukeRange { get { return MinimumNuke + " and " + NewestNuke; } }
        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }
        public static string ExeDir { get { return Path.GetDirectoryName(ExePath); } }

        [STAThread]
        static int Main(string[] argv)
        {
            var a = Args.Parse(argv);
            try
            {
                // Uninstall is checked before update, so it wins when both match. The name test is
                // a case-insensitive substring match, so a copy named "Uninstall LANDALIO
                // Tools.exe" needs no flag, and the file named by UpdaterName picks the updater.
                if (a.Has("uninstall") || Path.GetFileName(ExePath).IndexOf("Uninstall", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Remover.Run(a);
                if (a.Has("update") || Path.GetFileName(ExePath).IndexOf("Update", StringComparison.OrdinalIgnoreCase) >= 0)
                    return Updater.Run(a);
                return Installer.Run(a);
            }
            catch (Exception ex)
            {
                var log = Path.Combine(Path.GetTempPath(), "LANDALIO Tools Setup.log");
                // The empty catch keeps a failed log write from replacing the original error.
                try { File.AppendAllText(log, DateTime.Now.ToString("s") + "  " + ex + Environment.NewLine); } catch { }
                // Quiet and snapshot runs get no modal dialog; Report writes only when --log names
                // a file.
                if (a.Has("quiet") || a.Has("snapshot")) Report(a, "FAIL: " + ex.Message);
                else MessageBox.Show("LANDALIO Tools Setup stopped:\n" + ex.Message + "\n\nDetails are in " + log,
                    "LANDALIO Tools Setup", MessageBoxButton.OK, MessageBoxImage.Hand);
                // Exit code 1 marks failure; each mode's Run supplies the success code.
                return 1;
            }
        }

        /// <summary>Appends a line to the file named by --log, if any.</summary>
        public static void Report(Args args, string line)
        {
            var f = args.Get("log");
            // A bare --log gives an empty value and is skipped; write errors are swallowed.
            if (!string.IsNullOrEmpty(f)) try { File.AppendAllText(f, line + Environment.NewLine); } catch { }
        }

        public static object LoadXaml(string name)
        {
            // Resource names carry the namespace prefix, so "Main.xaml" is looked up as
            // "CalteRen.Main.xaml".
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalteRen." + name))
                return XamlReader.Load(s);
        }

        public static BitmapImage Picture(string name)
        {
            var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("CalteRen." + name);
            if (s == null) return null;
            var b = new BitmapImage();
            b.BeginInit();
            // OnLoad decodes the whole stream during EndInit, so the image does not need the
            // stream afterwards. Freeze then makes it read-only and usable from other threads.
            b.CacheOption = BitmapCacheOption.OnLoad;
            b.StreamSource = s;
            b.EndInit();
            b.Freeze();
            return b;
        }

        /// <summary>Off-screen render of a window to a PNG file.</summary>
        public static void Snapshot(Window window, string path)
        {
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            // Placing the window far off any screen lets it lay out and render without the user
            // seeing it.
            window.Left = -20000; window.Top = -20000;
            window.ShowActivated = false;
            window.Show();
            // Invoking an empty delegate at ApplicationIdle priority waits until layout and
            // rendering have run, so ActualWidth and ActualHeight hold real sizes.
            window.Dispatcher.Invoke(new Action(delegate { }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            var bmp = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
            // Only the content is rendered, so the window frame is left out, and the content must
            // be a Visual for the cast to work.
            bmp.Render((Visual)window.Content);
            var png = new PngBitmapEncoder();
            png.Frames.Add(BitmapFrame.Create(bmp));
            using (var f = File.Create(path)) png.Save(f);
            window.Close();
        }
    }

    /// <summary>Tiny flag parser: --key value, -key value or /key value.</summary>
    sealed class Args
    {
        /// <summary>
        /// Case-insensitive keys make --LOG and --log the same flag.
        /// </summary>
        readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public static Args Parse(string[] argv)
        {
            var a = new Args();
            for (int i = 0; i < argv.Length; i++)
            {
                string k = argv[i];
                // Tokens that are not flags are ignored unless they were taken as the value of the
                // flag before them.
                if (k.StartsWith("--") || k.StartsWith("-") || k.StartsWith("/"))
                {
                    // Any mix of leading dashes and slashes is removed: "--log" and "/log" both
                    // become "log".
                    string key = k.TrimStart('-', '/');
                    string val = "";
                    // The next token becomes the value unless it starts with "-" or "/". For
                    // example, "--quiet --log out.txt" gives quiet="" and log="out.txt", so a
                    // value that starts with either character cannot be passed.
                    if (i + 1 < argv.Length && !argv[i + 1].StartsWith("-") && !argv[i + 1].StartsWith("/"))
                        val = argv[++i];
                    // A repeated flag keeps its last value.
                    a.values[key] = val;
                }
            }
            return a;
        }

        public bool Has(string key) { return values.ContainsKey(key); }
        /// <summary>
        /// Returns null when the flag is absent and "" when it is present without a value.
        /// </summary>
        public string Get(string key) { string v; return values.TryGetValue(key, out v) ? v : null; }
    }

    /// <summary>Environment variable reads and per-user writes, and PATH entry helpers.</summary>
    static class Env
    {
        // ----------------------------------------------------------------- fake harness
        // CALTEREN_FAKE_ENV names a file of one "scope<TAB>name<TAB>value" line per
        // variable. When set, reads come from that file and user writes rewrite it.
        static string FakeFile
        {
            get
            {
                var p = System.Environment.GetEnvironmentVariable("CALTEREN_FAKE_ENV");
                // An empty variable counts as unset, so the real environment is used.
                return string.IsNullOrEmpty(p) ? null : p;
            }
        }

        public static string Get(string name, EnvironmentVariableTarget scope)
        {
            var fake = FakeFile;
            if (fake == null)
                return System.Environment.GetEnvironmentVariable(name, scope);
            var variables = ReadFake(fake);
            string value;
            // Keys pair the enum name with the variable name, as in "User\tPATH", and lookup
            // ignores case.
            return variables.TryGetValue(scope + "\t" + name, out value) ? value : null;
        }

        public static string User(string name) { return Get(name, EnvironmentVariableTarget.User); }
        public static string Machine(string name) { return Get(name, EnvironmentVariableTarget.Machine); }

        public static void SetUser(string name, string value)
        {
            var fake = FakeFile;
            if (fake == null)
            {
                System.Environment.SetEnvironmentVariable(name, value, EnvironmentVariableTarget.User);
                return;
            }
            var variables = ReadFake(fake);
            string key = EnvironmentVariableTarget.User + "\t" + name;
            // A null value deletes the entry, in line with SetEnvironmentVariable, which removes a
            // variable when given null.
            if (value == null) variables.Remove(key); else variables[key] = value;
            // The whole file is rewritten as UTF-8 without a BOM. Lines for other scopes survive
            // because the full table was read first.
            File.WriteAllLines(fake, variables.Select(e => e.Key + "\t" + e.Value), new UTF8Encoding(false));
        }

        static Dictionary<string, string> ReadFake(string file)
        {
            var variables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(file)) return variables;
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                // Splitting into at most three parts lets the value itself contain tabs.
                var p = line.Split(new[] { '\t' }, 3);
                // Lines with fewer than three fields or an empty name are skipped, and a repeated
                // key keeps its last value.
                if (p.Length != 3 || p[1].Length == 0) continue;
                variables[p[0] + "\t" + p[1]] = p[2];
            }
            return variables;
        }

        // ------------------------------------------------------------------- PATH
        public static List<string> Entries(string value)
        {
            // Null counts as empty, and empty segments are dropped, so "A;;B;" gives [A, B].
            return (value ?? "").Split(';').Where(p => p.Length > 0).ToList();
        }

        public static bool Same(string a, string b)
        {
            // Whitespace and trailing backslashes are trimmed before a case-insensitive compare,
            // so "C:\Tools\ " equals "c:\tools".
            return string.Equals(a.Trim().TrimEnd('\\'), b.Trim().TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }
    }
}
