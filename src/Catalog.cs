using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CalteRen
{
    // What is on the server, as latest.json describes it. A pack is a bundle of units; a unit is
    // something installed as a whole. A unit's file list names its files by their path.
    internal sealed class Catalog
    {
        public int Major;
        // true when the catalog was built from an older server's manifest
        public bool Legacy;
        public string Version = "";
        public string Notes = "";
        public string Date = "";
        public readonly List<PackInfo> Packs = new List<PackInfo>();
        public readonly List<Unit> Units = new List<Unit>();
        public readonly Dictionary<string, Unit> ByKey = new Dictionary<string, Unit>(StringComparer.Ordinal);
        public readonly List<NodeInfo> Nodes = new List<NodeInfo>();
        // unit key -> its file list
        public readonly Dictionary<string, UnitList> Lists = new Dictionary<string, UnitList>(StringComparer.Ordinal);

        // unit path -> the key of the unit that owns it
        readonly Dictionary<string, string> paths = new Dictionary<string, string>(StringComparer.Ordinal);
        // the unit a file belongs to when no unit path claims it
        string fallback;

        static readonly Regex Code = new Regex("^[a-z0-9-]{1,40}$");
        static readonly Regex ListName = new Regex(@"^units/[0-9a-f]{64}\.json$");

        void Add(Unit u)
        {
            Units.Add(u);
            ByKey[u.Key] = u;
            // A path already owned by an earlier unit is reassigned to this one, so the last unit
            // listed wins. A duplicate key also replaces the earlier entry in ByKey, but both
            // units stay in Units.
            foreach (string p in u.Paths) paths[p] = u.Key;
        }

        public static Catalog FromLatest(Dictionary<string, object> latest)
        {
            var c = new Catalog { Version = J.S(latest, "version"), Notes = J.S(latest, "notes"), Date = J.S(latest, "date") };
            // Without "major", the first part of the version string is used instead.
            c.Major = latest.ContainsKey("major") ? (int)J.L(latest, "major") : Updater.VersionParts(c.Version)[0];
            foreach (var pk in J.A(latest, "packs"))
            {
                var d = (Dictionary<string, object>)pk;
                // The code is lowercased before it is matched, so mixed-case codes from the server
                // are accepted as their lowercase form.
                var p = new PackInfo { Name = J.S(d, "name"), Code = J.S(d, "code").ToLowerInvariant(), Url = J.S(d, "url") };
                if (!Code.IsMatch(p.Code)) throw new InvalidDataException("latest.json: pack " + p.Name + " has no usable code");
                c.Packs.Add(p);
            }
            var us = J.D(latest, "units");
            if (us == null) throw new InvalidDataException("latest.json has no units");
            foreach (var kv in us)
            {
                var d = (Dictionary<string, object>)kv.Value;
                var u = new Unit
                {
                    Key = kv.Key, Name = J.S(d, "name"), Kind = J.S(d, "kind"), Rev = J.S(d, "rev"), List = J.S(d, "list"),
                    Hidden = J.B(d, "hidden"),
                    Runtime = J.A(d, "runtime").Select(x => (string)x).ToArray(),
                    Changed = J.S(d, "changed"),
                    Packs = J.A(d, "packs").Select(x => (int)J.L(x)).ToArray(),
                    Paths = J.A(d, "paths").Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToArray(),
                    Needs = J.A(d, "needs").Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToArray(),
                    Required = J.B(d, "required"),
                    Files = J.L(d, "files"), Bytes = J.L(d, "bytes"), Packed = J.L(d, "packed"), Delta = J.L(d, "delta")
                };
                // An empty name falls back to the unit key.
                if (u.Name.Length == 0) u.Name = u.Key;
                // The list must be a name under units/ made of 64 lowercase hex digits plus .json.
                // Anything else rejects the whole catalog.
                if (!ListName.IsMatch(u.List)) throw new InvalidDataException("latest.json: unit " + kv.Key + " has no file list");
                // Pack indices refer to positions in the packs array read above, so packs must be
                // read before units.
                if (u.Packs.Any(i => i < 0 || i >= c.Packs.Count)) throw new InvalidDataException("latest.json: unit " + kv.Key + " names an unknown pack");
                foreach (string p in u.Paths) if (!Updater.SafeRel(p)) throw new InvalidDataException("latest.json: unit " + kv.Key + " has a bad path: " + p);
                c.Add(u);
            }
            foreach (var nv in J.A(latest, "nodes"))
            {
                var d = (Dictionary<string, object>)nv;
                c.Nodes.Add(new NodeInfo { Id = J.S(d, "id"), Label = J.S(d, "label"), Unit = J.S(d, "unit"), Menu = J.S(d, "menu"), Since = J.S(d, "since"), About = J.S(d, "about") });
            }
            return c;
        }

        // What an older server offered: one manifest for the whole application, split here into
        // one unit per component, with everything else in the Documents unit.
        public static Catalog FromLegacy(Dictionary<string, object> latest, Dictionary<string, object> manifest,
            List<string> recordPacks)
        {
            var c = new Catalog { Legacy = true, Version = J.S(latest, "version"), Notes = J.S(latest, "notes"),
                fallback = "documents" };
            c.Major = Updater.VersionParts(c.Version)[0];
            var packNames = J.A(manifest, "packs").Select(x => Convert.ToString(x, CultureInfo.InvariantCulture)).ToList();
            // A record holding "LANDALIO Tools" counts as holding every pack. Otherwise only packs
            // named in the record are kept, by their index in the manifest.
            bool full = recordPacks.Contains("LANDALIO Tools");
            var has = new HashSet<int>(Enumerable.Range(0, packNames.Count).Where(i => full || recordPacks.Contains(packNames[i])));
            foreach (string name in packNames) c.Packs.Add(new PackInfo { Name = name });
            var components = J.D(manifest, "components") ?? new Dictionary<string, object>();
            // Each component id is both the unit path and the unit key. A file therefore belongs
            // to the component whose id is its longest leading folder path, or to "documents" when
            // no id matches.
            foreach (string cid in components.Keys) c.paths[cid] = cid;

            var blobs = J.D(manifest, "blobs");
            foreach (object[] f in J.A(manifest, "files"))
            {
                // f[3] lists the pack indices that publish the file. A file is kept when at least
                // one of those packs is held, and skipped otherwise.
                if (!((object[])f[3]).Select(x => (int)J.L(x)).Any(has.Contains)) continue;
                string path = (string)f[0];
                string sha = (string)f[2];
                if (!Updater.SafeRel(path)) throw new InvalidDataException("the manifest has a bad path: " + path);
                string key = c.UnitOf(path);
                UnitList list;
                if (!c.Lists.TryGetValue(key, out list)) c.Lists[key] = list = new UnitList { Unit = key };
                list.Files.Add(new RemoteFile { Path = path, Size = J.L(f[1]), Sha = sha });
                // Files with the same sha share one blob entry in a list, so Packed counts each
                // blob once.
                if (!list.Blobs.ContainsKey(sha)) list.Blobs[sha] = J.Parts(blobs[sha]);
            }

            // nuke last, the rest by name
            foreach (string key in c.Lists.Keys.OrderBy(k => k == "nuke" ? 1 : 0)
                .ThenBy(k => components.ContainsKey(k) ? (string)components[k] : k, StringComparer.Ordinal))
            {
                UnitList list = c.Lists[key];
                list.Rev = Rev(list.Files.Select(f => new KeyValuePair<string, string>(f.Path, f.Sha)));
                var u = new Unit
                {
                    Key = key,
                    Name = components.ContainsKey(key) ? (string)components[key] : "Documents",
                    Rev = list.Rev,
                    Packs = has.OrderBy(i => i).ToArray(),
                    Paths = components.ContainsKey(key) ? new[] { key } : new string[0],
                    Files = list.Files.Count,
                    Bytes = list.Files.Sum(f => f.Size),
                    Packed = list.Blobs.Values.Sum(p => p.Sum(x => x[2]))
                };
                c.Units.Add(u);
                c.ByKey[key] = u;
            }
            return c;
        }

        /// <summary>
        /// This is a longest-prefix match on whole path segments. For "a/b/c.txt" it tries
        /// "a/b/c.txt", then "a/b", then "a", and returns the first owner found. A path that shares
        /// only part of a segment name is never matched. When nothing matches it returns the
        /// fallback, which is "documents" for legacy catalogs and null for catalogs read from
        /// latest.json.
        /// </summary>
        public string UnitOf(string rel)
        {
            string[] parts = rel.Split('/');
            for (int n = parts.Length; n >= 1; n--)
            {
                string u;
                if (paths.TryGetValue(string.Join("/", parts, 0, n), out u)) return u;
            }
            return fallback;
        }

        // The fingerprint of a file list: the first 16 hex digits of the SHA-256 of its path/sha
        // lines in ordinal order.
        public static string Rev(IEnumerable<KeyValuePair<string, string>> pathSha)
        {
            var sb = new StringBuilder();
            foreach (var p in pathSha.OrderBy(e => e.Key, StringComparer.Ordinal)) sb.Append(p.Key).Append('\t').Append(p.Value).Append('\n');
            using (SHA256 sha = SHA256.Create())
                return Updater.Hex(sha.ComputeHash(new UTF8Encoding(false).GetBytes(sb.ToString()))).Substring(0, 16);
        }

        // The packs a unit is published under, by name; empty when every pack publishes it.
        public string PackNames(Unit u)
        {
            // The result is empty both for a unit with no packs and for one published by every
            // pack. Callers cannot tell these two cases apart.
            if (u.Packs.Length == 0 || u.Packs.Length == Packs.Count) return "";
            return string.Join(" / ", u.Packs.Select(i => Packs[i].Name));
        }
    }

    // The keys a release may be signed with.
    internal static class UpdateKeys
    {
        static readonly byte[] Context = Encoding.ASCII.GetBytes("LANDALIO-UPDATE\n");
        static readonly string[] Release = {
            "P0h8gmWN3xU/7/SLXemfjQSqtf0I+qjw6PEUSsty0YXUKpKo0XOPjyGtadEM1TkNZt3TgtcS9n+hedOMPTTSKA==" };

        static IEnumerable<string> Trusted()
        {
            foreach (string k in Release) yield return k;
        }

        /// <summary>
        /// This property always returns false.
        /// </summary>
        public static bool Testing { get { return false; } }

        // ECDSA P-256 over SHA-256 of the context and the data, 64 bytes raw (r|s) encoded base64.
        public static bool Verify(byte[] data, byte[] sigText)
        {
            byte[] raw;
            try { raw = Convert.FromBase64String(Encoding.ASCII.GetString(sigText).Trim()); }
            catch (FormatException) { return false; }
            if (raw.Length != 64) return false;
            byte[] hash;
            using (SHA256 h = SHA256.Create())
            {
                h.TransformBlock(Context, 0, Context.Length, null, 0);
                h.TransformFinalBlock(data, 0, data.Length);
                hash = h.Hash;
            }
            foreach (string pk in Trusted())
            {
                // CNG imports public keys from its own blob format: magic, key length, then the
                // 64-byte point.
                byte[] point = Convert.FromBase64String(pk);
                if (point.Length != 64) continue;
                // The blob is 72 bytes: an 8-byte header followed by the 64-byte point. The 32 in
                // the header is the byte length of one coordinate, not of the whole point.
                var blob = new byte[72];
                BitConverter.GetBytes(0x31534345u).CopyTo(blob, 0); // BCRYPT_ECDSA_PUBLIC_P256_MAGIC
                BitConverter.GetBytes(32).CopyTo(blob, 4);
                point.CopyTo(blob, 8);
                try
                {
                    using (CngKey k = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                    using (ECDsaCng ec = new ECDsaCng(k))
                        if (ec.VerifyHash(hash, raw)) return true;
                }
                catch (CryptographicException) { } // a key this copy cannot use proves nothing
            }
            return false;
        }
    }

    // A refusal worded for the person at the screen, under a heading.
    internal sealed class UpdateRefused : Exception
    {
        public readonly string Heading;
        public UpdateRefused(string heading, string message) : base(message) { Heading = heading; }
    }
    internal sealed class UpdateFailed : Exception
    {
        public UpdateFailed(string message, Exception inner) : base(message, inner) { }
    }

    // What the packs mean for this released version, decided by what this application reported
    // about itself.
    internal sealed class Coverage
    {
        public const string VersionProblem = "does not cover this version";

        public string Source = "unknown";
        // pack code -> covers this application
        public readonly Dictionary<string, bool> Covered = new Dictionary<string, bool>(StringComparer.Ordinal);
        // pack code -> the licence state the application reported
        public readonly Dictionary<string, string> State = new Dictionary<string, string>(StringComparer.Ordinal);
        // pack code -> why no unit that needs it can be installed
        public readonly Dictionary<string, string> Problem = new Dictionary<string, string>(StringComparer.Ordinal);
        // codes of the packs the account holds
        public readonly HashSet<string> Held = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// A missing code and a false value are treated alike.
        /// </summary>
        public bool Pack(PackInfo p) { bool v; return Covered.TryGetValue(p.Code, out v) && v; }

        public bool Covers(Catalog catalog, Unit u)
        {
            // A pack with no entry in Covered counts as not covering. A unit with no packs is
            // never covered.
            return u.Packs.Any(i => Pack(catalog.Packs[i]));
        }

        // The names of the held packs that publish this optional unit, when none of its packs is
        // licensed; empty otherwise.
        public string HeldBy(Catalog catalog, Unit u)
        {
            if (u.Required || Held.Count == 0) return "";
            var held = u.Packs.Where(i => Held.Contains(catalog.Packs[i].Code)).ToList();
            string st;
            // A held pack is named only when none of the unit's packs was reported as "licensed".
            // Required units never get a name.
            if (held.Count == 0 || u.Packs.Any(i => State.TryGetValue(catalog.Packs[i].Code, out st) && st == "licensed")) return "";
            return string.Join(" / ", held.Select(i => catalog.Packs[i].Name));
        }
    }

    // One row of the update list.
    internal sealed class Row
    {
        public RowKind Kind;
        public string Unit = "";
        public string Title = "";
        public string Subtitle = "";
        public long Bytes;
        public string Pack = "";
        public string Url = "";
        public string Held = "";
        public bool Tickable;
        public bool Ticked;
        // a unit with its own files to sort out
        public bool Repair;
        // the notes entries the unit's files are behind
        public readonly List<string> Nodes = new List<string>();
    }

    // What is known between the check and the buttons.
    internal sealed class UpdatePlan
    {
        public string Installed = "";
        public Catalog Catalog;
        // unit key -> (installed path, recorded sha) of every file it has installed
        public readonly Dictionary<string, List<KeyValuePair<string, string>>> Local =
            new Dictionary<string, List<KeyValuePair<string, string>>>(StringComparer.Ordinal);
        // unit key -> fingerprint of the files it was stamped with
        public readonly Dictionary<string, string> LocalRev = new Dictionary<string, string>(StringComparer.Ordinal);
        // unit key -> files on disk no record claims
        public readonly Dictionary<string, List<string>> Orphans =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
        // the shas of the files held locally
        public readonly HashSet<string> LocalShas = new HashSet<string>(StringComparer.Ordinal);
        public bool Signed;
        public Dictionary<string, KeyValuePair<string, long>> Index;
        public Coverage Coverage;
        public readonly List<Row> Rows = new List<Row>();
        // units whose row has bytes to fetch
        public readonly HashSet<string> Outdated = new HashSet<string>(StringComparer.Ordinal);
        // unit key -> its file list
        public readonly Dictionary<string, UnitList> Lists = new Dictionary<string, UnitList>(StringComparer.Ordinal);

        /// <summary>
        /// A unit whose recorded file list is empty counts as not installed.
        /// </summary>
        public bool IsInstalled(string unit)
        {
            List<KeyValuePair<string, string>> l;
            return Local.TryGetValue(unit, out l) && l.Count > 0;
        }

        /// <summary>
        /// Returns the first row for the unit, or null when the unit has no row.
        /// </summary>
        public Row RowOf(string unit) { return Rows.FirstOrDefault(r => r.Unit == unit); }
    }
}
