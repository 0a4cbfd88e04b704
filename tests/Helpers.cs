/*
 * Gives the tests what they share. It provides a private folder that undoes process changes,
 * compression that matches the package and server formats, a package file writer, the one fixture
 * package kept beside the program, a fake release on disk for the updater, and a loopback HTTP
 * host. A test builds a Release or a PackageWriter inside a Temp folder, saves it, and points the
 * code under test at the result. A Server can serve a Release folder and count each download.
 * Tests run one at a time because Temp changes process-wide environment variables and the fixture
 * package sits in the program's own folder.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SharpCompress.Compressors.LZMA;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalteRen.Tests
{
    // A folder of one test's own, and the process state a test may change, put back afterwards.
    sealed class Temp : IDisposable
    {
        /// <summary>
        /// A new GUID gives every instance its own folder under the system temp path.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "calteren-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Maps each variable to its value before this instance first changed it.
        /// </summary>
        readonly Dictionary<string, string> vars = new Dictionary<string, string>();

        public Temp()
        {
            Directory.CreateDirectory(Dir);
            // Sends every read and write of the fake registry to env.txt in this folder. It goes
            // through Set, so the variable is restored on Dispose.
            Set("CALTEREN_FAKE_ENV", this["env.txt"]);
        }

        public string this[string rel] { get { return Path.Combine(Dir, rel); } }

        // Args with --log: a name relative to the working folder, as Args takes "/..." for a flag.
        public readonly string Log = "calteren-" + Guid.NewGuid().ToString("N") + ".log";
        public Args Args() { return CalteRen.Args.Parse(new[] { "--log", Log }); }
        /// <summary>
        /// Returns an empty array when nothing has been logged yet.
        /// </summary>
        public string[] Logged() { return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0]; }

        public void Set(string name, string value)
        {
            // Only the first Set of a name records the old value, so after several Sets Dispose
            // still restores the original.
            if (!vars.ContainsKey(name)) vars[name] = Environment.GetEnvironmentVariable(name);
            Environment.SetEnvironmentVariable(name, value);
        }

        // The fake registry of environment variables: "scope<TAB>name<TAB>value" lines.
        public void Env(params string[] lines) { File.WriteAllLines(this["env.txt"], lines); }
        /// <summary>
        /// Returns an empty string before any line has been written.
        /// </summary>
        public string Env() { return File.Exists(this["env.txt"]) ? File.ReadAllText(this["env.txt"]) : ""; }

        public void Dispose()
        {
            // Runs the same Updater.Unlock that Fixture.Install calls in its finally, so a test
            // that stops partway does not pass that state on to the next test.
            Updater.Unlock();
            // A recorded null removes the variable again.
            foreach (var v in vars) Environment.SetEnvironmentVariable(v.Key, v.Value);
            // Notes is static, so it is cleared here; otherwise the next test's Notes.Single()
            // would also see this test's messages.
            Installer.Notes.Clear();
            // A delete that fails, for example on a file still held open, is ignored so that the
            // cleanup cannot fail a test that passed.
            try { Directory.Delete(Dir, true); File.Delete(Log); } catch { }
        }
    }

    static class Bytes
    {
        public static byte[] Of(string text) { return Encoding.UTF8.GetBytes(text); }

        public static string Text(string file) { return File.ReadAllText(file, Encoding.UTF8); }

        // Packs data the way packages and the update server carry it.
        public static byte[] Pack(int method, byte[] data)
        {
            // Method 0 stores the data unchanged, method 1 is raw Deflate, and any other method is
            // LZMA.
            if (method == 0) return data;
            var output = new MemoryStream();
            if (method == 1)
            {
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true)) deflate.Write(data, 0, data.Length);
                return output.ToArray();
            }
            byte[] properties;
            var body = new MemoryStream();
            // The second argument false selects plain LZMA rather than LZMA2.
            using (var lzma = new LzmaStream(new LzmaEncoderProperties(true), false, body))
            {
                lzma.Write(data, 0, data.Length);
                properties = lzma.Properties;
            }
            // The output is the encoder's property bytes followed by the compressed stream, with
            // no size field. The unpacked size therefore has to come from elsewhere: the block's
            // raw length in a package index, or the part's raw size in a unit list.
            output.Write(properties, 0, properties.Length);
            var rest = body.ToArray();
            output.Write(rest, 0, rest.Length);
            return output.ToArray();
        }
    }

    // Writes a package as src/package-format.cs reads it: the head, the blocks, then the index.
    sealed class PackageWriter
    {
        /// <summary>
        /// Sha is set from Data when the item is added but stays public, so a test can make it
        /// disagree with the bytes.
        /// </summary>
        public sealed class Item { public byte[] Data; public string Sha; public string[] Paths; }
        /// <summary>
        /// Whole marks a block holding a single blob, which the index gives "*" as its offset
        /// instead of a number.
        /// </summary>
        sealed class Chunk { public int Method; public bool Whole; public readonly List<Item> Items = new List<Item>(); }

        public string Version = "2.0", Title = "Matte Pack", Code = "matte";
        readonly List<Chunk> chunks = new List<Chunk>();
        /// <summary>
        /// Holds every item in the order added, across all chunks. An item's position here is the
        /// blob number Save writes.
        /// </summary>
        public readonly List<Item> Items = new List<Item>();

        Item Add(Chunk c, byte[] data, string[] paths)
        {
            var item = new Item { Data = data, Sha = Updater.Sha(data), Paths = paths };
            c.Items.Add(item);
            Items.Add(item);
            return item;
        }

        // One block holding several small files, unpacked whole and sliced.
        public PackageWriter Solid(int method, params string[] pathThenText)
        {
            var c = new Chunk { Method = method };
            for (int i = 0; i < pathThenText.Length; i += 2) Add(c, Bytes.Of(pathThenText[i + 1]), new[] { pathThenText[i] });
            chunks.Add(c);
            return this;
        }

        // One blob that is a whole block, written to every one of its paths.
        public PackageWriter Whole(int method, byte[] data, params string[] paths)
        {
            var c = new Chunk { Method = method, Whole = true };
            Add(c, data, paths);
            chunks.Add(c);
            return this;
        }

        /// <summary>
        /// The file is laid out as a 64-byte head, then the blocks back to back, then the index
        /// compressed with Deflate.
        /// </summary>
        public void Save(string file)
        {
            var blocks = new MemoryStream();
            var index = new StringBuilder("version\t" + Version + "\ntitle\t" + Title + "\ncode\t" + Code + "\n");
            var blobLines = new StringBuilder();
            var fileLines = new StringBuilder();
            int blob = 0, longest = 0;
            long installed = 0;
            for (int b = 0; b < chunks.Count; b++)
            {
                // A solid block is its items' bytes joined in order, so each item's offset is the
                // sum of the sizes before it.
                var raw = chunks[b].Items.SelectMany(i => i.Data).ToArray();
                var packed = Bytes.Pack(chunks[b].Method, raw);
                // A block line holds the method, the offset from the start of the file, the packed
                // length and the raw length. For example, the first block starts at 64, and if it
                // packs to 30 bytes the second block starts at 94.
                index.Append("block\t" + chunks[b].Method + "\t" + (64 + blocks.Length) + "\t" + packed.Length + "\t" + raw.Length + "\n");
                blocks.Write(packed, 0, packed.Length);
                long at = 0;
                foreach (var item in chunks[b].Items)
                {
                    // A blob line holds the hash, the size, the block number and the offset inside
                    // the unpacked block.
                    blobLines.Append("blob\t" + item.Sha + "\t" + item.Data.Length + "\t" + b + "\t" + (chunks[b].Whole ? "*" : at.ToString()) + "\n");
                    foreach (var p in item.Paths)
                    {
                        // Blob numbers run across all blocks, so they match positions in Items.
                        fileLines.Append("file\t" + blob + "\t" + p + "\n");
                        longest = Math.Max(longest, p.Length);
                        // The size is added once per path. The weights blob, which has two paths,
                        // adds 300000 twice.
                        installed += item.Data.Length;
                    }
                    at += item.Data.Length;
                    blob++;
                }
            }
            // The index gives its head fields, then "installed" and "longest", then every blob
            // line and last every file line.
            index.Append("installed\t" + installed + "\nlongest\t" + longest + "\n").Append(blobLines).Append(fileLines);
            // The index is always packed with method 1, whatever the blocks use.
            byte[] rawIndex = Bytes.Of(index.ToString()), packedIndex = Bytes.Pack(1, rawIndex);
            using (var f = File.Create(file))
            {
                // The head holds the "ANRPACK1" magic at byte 0 and three 8-byte
                // little-endian-by-platform numbers: the index offset at 8, the packed index
                // length at 16 and the raw index length at 24. The rest is zero.
                var head = new byte[64];
                Encoding.ASCII.GetBytes("ANRPACK1").CopyTo(head, 0);
                BitConverter.GetBytes(64 + blocks.Length).CopyTo(head, 8);
                BitConverter.GetBytes((long)packedIndex.Length).CopyTo(head, 16);
                BitConverter.GetBytes((long)rawIndex.Length).CopyTo(head, 24);
                f.Write(head, 0, head.Length);
                blocks.WriteTo(f);
                f.Write(packedIndex, 0, packedIndex.Length);
            }
        }
    }

    // The one package beside the program that Installer.Package finds and keeps for the whole run.
    static class Fixture
    {
        /// <summary>
        /// A fixed 300000-byte pattern, so every run builds the same weights blob and the same
        /// hash.
        /// </summary>
        public static readonly byte[] Weights = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 % 251)).ToArray();
        /// <summary>
        /// The package holds a Deflate solid block, an LZMA solid block, a stored whole blob, and
        /// an LZMA whole blob written to two paths. pyvenv.cfg.in carries a {BASE} placeholder that
        /// the install tests expect to be filled in.
        /// </summary>
        public static readonly PackageWriter Writer = new PackageWriter()
            .Solid(1, "nuke/init.py", "import landalio\n", "nuke/menu.py", "menu()\n", "matcher/runtime/pyvenv.cfg.in", "home = {BASE}\n")
            .Solid(2, "nuke/lib/util.py", "def util(): pass\n", "nuke/lib/readme.txt", "the library\n")
            .Whole(0, Bytes.Of("creator plug-in"), "ofx/LANDALIOMatteCreator.ofx.bundle/Contents/Win64/creator.ofx")
            .Whole(2, Weights, "models/a/weights.bin", "models/b/weights.bin");

        /// <summary>
        /// Runs once, the first time Fixture is touched. It deletes any earlier .anrpack beside the
        /// program before saving this one, because Pack.Find refuses a folder that holds two
        /// packages.
        /// </summary>
        static Fixture()
        {
            foreach (var old in Directory.GetFiles(Program.ExeDir, "*.anrpack")) File.Delete(old);
            Writer.Save(Path.Combine(Program.ExeDir, "fixture.anrpack"));
        }

        public static Pack Package { get { return Installer.Package; } }

        // The quiet install, in the order Installer.Run takes its steps.
        public static string Install(string folder, bool nuke, out string note)
        {
            // Resolve may choose a subfolder when the given folder is occupied, and explains why
            // in note.
            string target = Installer.Resolve(folder, out note);
            Assert.Null(Installer.TooLong(target));
            Directory.CreateDirectory(target);
            Installer.MarkAsLandalio(target);
            // Updater.BeforeInstall comes before the copy, and Updater.Unlock in the finally runs
            // even when an assertion inside throws.
            Updater.BeforeInstall(target);
            var copy = new Unpack(Package, target);
            try
            {
                copy.Run();
                Assert.Equal("", copy.Error);
                Assert.Equal("done", copy.State);
                Installer.Complete(target, nuke);
            }
            finally { Updater.Unlock(); }
            return target;
        }
    }

    // A release on the update server: latest.json, the units' file lists and their blobs.
    sealed class Release
    {
        public readonly string Dir;
        /// <summary>
        /// Maps each unit name to its files, relative path to bytes. InstallInto copies from this
        /// map.
        /// </summary>
        public readonly Dictionary<string, Dictionary<string, byte[]>> Files = new Dictionary<string, Dictionary<string, byte[]>>();
        readonly Dictionary<string, object> latest;
        readonly Dictionary<string, object> units = new Dictionary<string, object>();
        readonly List<object> packs = new List<object>(), nodes = new List<object>();

        public Release(string dir, string version)
        {
            Dir = dir;
            // "packs", "units" and "nodes" hold the live collections, so anything added before
            // Save appears in latest.json.
            latest = new Dictionary<string, object> { { "version", version }, { "date", "2026-12-01" }, { "packs", packs }, { "units", units }, { "nodes", nodes } };
        }

        public Release Pack(string name, string code)
        {
            packs.Add(new Dictionary<string, object> { { "name", name }, { "code", code }, { "url", "https://landalio.example/" + code } });
            return this;
        }

        public Release Node(string unit, string label, string since)
        {
            // The node id is the label in lowercase.
            nodes.Add(new Dictionary<string, object> { { "id", label.ToLowerInvariant() }, { "label", label }, { "unit", unit }, { "since", since }, { "about", label + " does things." } });
            return this;
        }

        // A unit under path, its files given as name then text; each blob in parts of the method.
        public Dictionary<string, object> Unit(string key, string kind, string path, string[] files, int method = 1, int parts = 1, int[] packs = null, string[] needs = null)
        {
            var list = new List<object>();
            var blobs = new Dictionary<string, object>();
            Files[key] = new Dictionary<string, byte[]>();
            for (int i = 0; i < files.Length; i += 2)
            {
                string rel = path + "/" + files[i];
                byte[] data = Bytes.Of(files[i + 1]);
                string sha = Updater.Sha(data);
                Files[key][rel] = data;
                list.Add(new object[] { rel, data.Length, sha });
                var partList = new List<object>();
                // Rounds up so that the parts cover the data. For example, 10 bytes in 3 parts
                // gives a size of 4 and parts of 4, 4 and 2 bytes. Two bytes in 3 parts gives 1, 1
                // and an empty part.
                int size = (data.Length + parts - 1) / parts;
                for (int p = 0; p < parts; p++)
                {
                    byte[] raw = data.Skip(p * size).Take(size).ToArray(), packed = Bytes.Pack(method, raw);
                    // Each part is stored as blobs/<first two hash characters>/<hash>.<part
                    // number>.
                    Put("blobs/" + sha.Substring(0, 2) + "/" + sha + "." + p, packed);
                    // Each part entry lists its method, unpacked size and packed size, in that
                    // order.
                    partList.Add(new long[] { method, raw.Length, packed.Length });
                }
                blobs[sha] = partList;
            }
            byte[] json = Bytes.Of(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "files", list }, { "blobs", blobs } }));
            // The file list is named after its own hash, which gives the 64-character name the
            // catalog demands.
            string name = "units/" + Updater.Sha(json) + ".json";
            Put(name, json);
            var unit = new Dictionary<string, object>
            {
                { "name", key }, { "kind", kind }, { "list", name }, { "paths", new[] { path } }, { "packs", packs ?? new[] { 0 } },
                { "needs", needs ?? new string[0] }, { "files", Files[key].Count }, { "bytes", Files[key].Values.Sum(d => d.Length) },
                { "rev", Catalog.Rev(Files[key].Select(f => new KeyValuePair<string, string>(f.Key, Updater.Sha(f.Value)))) }
            };
            // The stored dictionary itself is returned, so a caller can add keys such as
            // "required" before Save.
            units[key] = unit;
            return unit;
        }

        public void Put(string rel, byte[] data)
        {
            string file = Path.Combine(Dir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, data);
        }

        // Writes latest.json and reads it back as the catalog a verified signature would give.
        public Catalog Save()
        {
            // Only units, packs and nodes added before this call are written.
            byte[] json = Bytes.Of(new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(latest));
            Put("latest.json", json);
            return Catalog.FromLatest(Embedded.Decode(json));
        }

        // A folder installed from this release: the units' files, the index and the record.
        public void InstallInto(string target, params string[] keys)
        {
            // Starts from the folder's existing index, so units installed by earlier calls keep
            // their entries.
            var index = Updater.ReadIndex(target);
            foreach (var key in keys)
                foreach (var f in Files[key])
                {
                    string full = Path.Combine(target, f.Key);
                    Directory.CreateDirectory(Path.GetDirectoryName(full));
                    File.WriteAllBytes(full, f.Value);
                    // Each index entry is the file's hash and length, keyed by its relative path.
                    index[f.Key] = new KeyValuePair<string, long>(Updater.Sha(f.Value), f.Value.Length);
                }
            Updater.WriteIndex(target, index);
            // The record takes its version from latest.json and always says "nuke": false.
            File.WriteAllText(Path.Combine(target, Program.Record), "{\n  \"product\": \"LANDALIO Tools\",\n  \"packs\": [\"Matte Pack\"],\n  \"version\": \""
                + latest["version"] + "\",\n  \"nuke\": false\n}\n");
            Installer.MarkAsLandalio(target);
        }
    }

    // A plain file host on 127.0.0.1 serving a folder, counting what is asked of it.
    sealed class Server : IDisposable
    {
        public readonly string Url;
        public readonly ConcurrentDictionary<string, int> Hits = new ConcurrentDictionary<string, int>();
        readonly HttpListener listener = new HttpListener();

        public Server(string dir)
        {
            // Binding port 0 lets the system pick a free port. The port is read off and the probe
            // closed before HttpListener claims it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port;
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // A background thread does not keep the test process alive after the run.
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose has stopped the listener, and that ends the
                    // loop.
                    try { context = listener.GetContext(); } catch { return; }
                    // The path is unescaped and its leading slash removed, so keys match the
                    // relative names Release writes, such as "latest.json".
                    string rel = Uri.UnescapeDataString(context.Request.Url.AbsolutePath).TrimStart('/');
                    // Every request is counted before the file is looked up, including the ones
                    // answered with 404.
                    Hits.AddOrUpdate(rel, 1, (k, n) => n + 1);
                    string file = Path.Combine(dir, rel);
                    try
                    {
                        if (File.Exists(file))
                        {
                            byte[] data = File.ReadAllBytes(file);
                            context.Response.ContentLength64 = data.Length;
                            context.Response.OutputStream.Write(data, 0, data.Length);
                        }
                        else context.Response.StatusCode = 404;
                        context.Response.Close();
                    }
                    catch { }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A path that was never requested counts as 0.
        /// </summary>
        public int Count(string rel) { int n; return Hits.TryGetValue(rel, out n) ? n : 0; }

        public void Dispose() { try { listener.Stop(); listener.Close(); } catch { } }
    }
}
