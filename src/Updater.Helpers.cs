using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CalteRen
{
    internal static partial class Updater
    {
        static readonly Regex VersionField = new Regex("(\"version\"\\s*:\\s*\")([^\"]*)(\")");

        // Bytes for people, 1 GB being 1e9 bytes as the setup window counts them.
        public static string Size(long bytes)
        {
            if (bytes < 1000) return bytes + " bytes";
            if (bytes < 1000000) return (bytes / 1e3).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
            if (bytes < 1000000000) return (bytes / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
            return (bytes / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
        }

        // A relative path in forward slashes that stays inside the folder it is joined to.
        public static bool SafeRel(string rel)
        {
            if (string.IsNullOrEmpty(rel) || rel.IndexOf('\\') >= 0 || rel.IndexOf(':') >= 0 || rel.StartsWith("/")) return false;
            return rel.Split('/').All(s => s.Length > 0 && s != "." && s != "..");
        }

        // The numbers of a version, "5.2.1" giving 5, 2, 1; what is not a number reads as 0.
        public static int[] VersionParts(string version)
        {
            return (version ?? "").Split('.').Select(p => { int n; return int.TryParse(p, NumberStyles.None, CultureInfo.InvariantCulture, out n) ? n : 0; }).ToArray();
        }

        // a is a later version than b; missing parts count as 0.
        public static bool Newer(string a, string b)
        {
            int[] x = VersionParts(a), y = VersionParts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int p = i < x.Length ? x[i] : 0, q = i < y.Length ? y[i] : 0;
                if (p != q) return p > q;
            }
            return false;
        }

        public static string Hex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }

        public static string Hash(string file)
        {
            using (SHA256 sha = SHA256.Create())
            using (var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
                return Hex(sha.ComputeHash(input));
        }

        public static string Sha(byte[] data)
        {
            using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data));
        }

        public static void TryDelete(string file)
        {
            try
            {
                if (!File.Exists(file)) return;
                File.SetAttributes(file, FileAttributes.Normal);
                File.Delete(file);
            }
            catch { }
        }

        public static void TryDeleteDir(string folder)
        {
            try { if (Directory.Exists(folder)) Directory.Delete(folder, true); }
            catch { }
        }

        static Dictionary<string, object> Json(byte[] data)
        {
            return Embedded.Decode(data);
        }

        // The version the record of this folder names; "" when there is none.
        public static string Installed(string target)
        {
            string record = Path.Combine(target, Program.Record);
            if (!File.Exists(record)) return "";
            Match m = VersionField.Match(File.ReadAllText(record, Encoding.UTF8));
            return m.Success ? m.Groups[2].Value : "";
        }

        // Names version in the record, leaving its other fields as they are.
        public static void SetVersion(string target, string version)
        {
            string record = Path.Combine(target, Program.Record);
            if (File.Exists(record))
            {
                string text = File.ReadAllText(record, Encoding.UTF8);
                Embedded.Atomic(record, new UTF8Encoding(false).GetBytes(VersionField.Replace(text, "${1}" + version + "${3}", 1)));
            }
            RaiseFloor(target, version);
        }

        // The oldest release this folder may go back to; it only moves forward.
        public static void RaiseFloor(string target, string version)
        {
            if (Newer(Floor(target), version)) return;
            string file = Path.Combine(target, Work, "floor.txt");
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, version, new UTF8Encoding(false));
        }

        static string Floor(string target)
        {
            string file = Path.Combine(target, Work, "floor.txt");
            return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8).Trim() : "";
        }

        // The update server: --server, else the first line of update-server.txt in the folder.
        public static string Server(string target, Args args)
        {
            string server = args.Get("server");
            string file = Path.Combine(target, ServerFile);
            if (string.IsNullOrEmpty(server) && File.Exists(file))
                server = File.ReadAllLines(file, Encoding.UTF8).Select(l => l.Trim()).FirstOrDefault();
            if (string.IsNullOrEmpty(server))
                throw new IOException("No update server is named: " + file + " is missing or empty.");
            return server.TrimEnd('/');
        }

        // The units named with --units; null when the flag is not given.
        static HashSet<string> Units(Args args)
        {
            return args.Has("units") ? new HashSet<string>(Names(args.Get("units")), StringComparer.Ordinal) : null;
        }

        public static byte[] Get(string url, int timeoutMs)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "LANDALIO-Update/1.0";
            request.Timeout = timeoutMs; request.ReadWriteTimeout = timeoutMs;
            // An answer other than success throws a WebException that carries it.
            using (var response = (HttpWebResponse)request.GetResponse())
            using (var input = response.GetResponseStream())
            using (var bytes = new MemoryStream())
            {
                input.CopyTo(bytes);
                return bytes.ToArray();
            }
        }

        // Asking again cannot help: the server answered that it refuses (4xx), or the data is damaged.
        public static bool Permanent(Exception e)
        {
            var web = e as WebException;
            var answer = web != null ? web.Response as HttpWebResponse : null;
            if (answer != null) return (int)answer.StatusCode >= 400 && (int)answer.StatusCode < 500;
            return e is InvalidDataException;
        }

        // A program's standard output; null when it fails, exits with an error or runs past the time.
        public static string RunTool(string exe, string arguments, int timeoutMs)
        {
            return Installer.Run(exe, arguments, timeoutMs);
        }

        static string Labels(IEnumerable<NodeInfo> nodes)
        {
            return string.Join(", ", nodes.Select(n => n.Label));
        }

        static string Join(string a, string b)
        {
            return string.Join("\n", new[] { a, b }.Where(s => !string.IsNullOrEmpty(s)));
        }

        // Why a row is held back: the pack licence named does not cover this release.
        static string HeldLine(string held, string version, bool installed, int nodeCount)
        {
            string line = "Your " + held + " licence does not cover LANDALIO Tools " + version;
            if (!installed) return line + ".";
            return line + (nodeCount == 1 ? ": the node stays as it is" : ": the nodes stay as they are") + " unless you tick it.";
        }
    }
}
