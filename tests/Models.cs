/*
 * Tests model-pack work on a freshly installed folder. Each test builds a Setup, which serves a
 * 2.0 release holding a core unit, a runtime unit and three model units, and installs core into a
 * folder under the temporary path. The tests then drive Updater.ModelWork, MoveModels and
 * ScanModelsFolder against that folder. Blob counts the server's requests for one file's content,
 * so a test can show that repeated, adopted or moved work reused bytes instead of downloading them
 * again. Setup must be disposed, which stops the server and then removes the temporary files.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalteRen.Tests
{
    // The model packs: adding, removing, a shared models folder and moving the packs there.
    public class Models
    {
        /// <summary>
        /// Per-test fixture, built in constructor order: the server, then the release written into
        /// the same "server" folder, then its units, then Save to obtain the catalog, and Args
        /// last.
        /// </summary>
        sealed class Setup : IDisposable
        {
            public readonly Temp T = new Temp();
            public readonly Server Server;
            public readonly Release Release;
            public readonly Catalog Catalog;
            public readonly Args Args;

            public Setup()
            {
                Server = new Server(T["server"]);
                T.Set("LANDALIO_RESEARCH_REGISTRY", T["research-models.json"]);
                // Unit arrays alternate a file name with that file's content, and each path is
                // relative to the unit's folder, so "w.bin", "matte weights" becomes
                // nuke/models/matte/w.bin holding "matte weights".
                Release = new Release(T["server"], "2.0").Pack("Matte Pack", "matte");
                Release.Unit("core", "code", "nuke/core", new[] { "a.py", "a" });
                Release.Unit("ai-runtime", "runtime", "nuke/runtime", new[] { "rt.dll", "runtime" }, method: 2);
                // Both of matte-models' files hold the same bytes, so its weights make one blob.
                // Both matte-models and depth-models need ai-runtime, and the removal test depends
                // on that shared need.
                Release.Unit("matte-models", "models", "nuke/models/matte", new[] { "w.bin", "matte weights", "copy.bin", "matte weights" }, needs: new[] { "ai-runtime" });
                Release.Unit("depth-models", "models", "nuke/models/depth", new[] { "w.bin", "depth weights" }, needs: new[] { "ai-runtime" });
                // Marks hidden-models as hidden through the unit's indexer; removing it is
                // expected to throw.
                Release.Unit("hidden-models", "models", "nuke/models/hidden", new[] { "h.bin", "h" })["hidden"] = true;
                Catalog = Release.Save();
                Args = T.Args();
            }

            /// <summary>
            /// Installs only the core unit, then writes the server URL into Updater.ServerFile so
            /// later calls can find the server. When a models folder is given, it is recorded
            /// before any pack is added.
            /// </summary>
            public string Install(string name, string modelsFolder = null)
            {
                string target = T[name];
                Release.InstallInto(target, "core");
                File.WriteAllText(Path.Combine(target, Updater.ServerFile), Server.Url);
                if (modelsFolder != null) Updater.SetModelsFolder(target, modelsFolder);
                return target;
            }

            public void Work(string target, string[] add, string[] remove)
            {
                // Every call gets a fresh Updater.Job and the fixture's shared Args; add and
                // remove hold unit keys.
                Updater.ModelWork(target, Catalog, add, remove, new Updater.Job(), Args);
            }

            public int Blob(string text)
            {
                // Blob path is blobs/, the hash's first two characters, a slash, then the hash
                // with ".0", which is part 0. For a hash starting "ab", that is blobs/ab/ab… .0.
                string sha = Updater.Sha(Bytes.Of(text));
                // The count is the number of times the server was asked for that path, as the
                // tests expecting 1 after repeated work rely on.
                return Server.Count("blobs/" + sha.Substring(0, 2) + "/" + sha + ".0");
            }

            /// <summary>
            /// Stops the server before the temporary folder it serves from is removed.
            /// </summary>
            public void Dispose() { Server.Dispose(); T.Dispose(); }
        }

        /// <summary>
        /// Checks whether a file exists at a path relative to the install folder.
        /// </summary>
        static bool Has(string target, string rel) { return File.Exists(Path.Combine(target, rel)); }

        /// <summary>
        /// Adding matte-models also installs ai-runtime, which it needs, and the log names both. A
        /// second add is logged as already present.
        /// </summary>
        [Fact]
        public void AddingAPackBringsItsEngineAndAddingAgainFetchesNothing()
        {
            using (var s = new Setup())
            {
                string target = s.Install("LANDALIO Tools");
                s.Work(target, new[] { "matte-models" }, new string[0]);
                Assert.Equal("matte weights", Bytes.Text(Path.Combine(target, "nuke/models/matte/copy.bin")));
                Assert.Equal("runtime", Bytes.Text(Path.Combine(target, "nuke/runtime/rt.dll")));
                Assert.Contains("MODELS INSTALLED: matte-models, ai-runtime", s.T.Logged());
                Assert.True(Updater.ModelPlan(target, s.Catalog).IsInstalled("matte-models"));

                s.Work(target, new[] { "matte-models" }, new string[0]);
                Assert.Contains("ALREADY PRESENT: matte-models", s.T.Logged());
                // Exactly one request for "matte weights", although the pack has two files with
                // that content and was added twice.
                Assert.Equal(1, s.Blob("matte weights"));
                Assert.Equal(1, s.Blob("runtime"));
            }
        }

        /// <summary>
        /// Removing matte-models while depth-models still needs ai-runtime must leave rt.dll in
        /// place. Removing depth-models afterwards takes the runtime with it, and the log says so.
        /// </summary>
        [Fact]
        public void RemovingKeepsAnEngineAnotherPackNeeds()
        {
            using (var s = new Setup())
            {
                string target = s.Install("LANDALIO Tools");
                s.Work(target, new[] { "matte-models", "depth-models" }, new string[0]);
                s.Work(target, new string[0], new[] { "matte-models" });
                Assert.False(Has(target, "nuke/models/matte/w.bin"));
                Assert.True(Has(target, "nuke/runtime/rt.dll"));
                s.Work(target, new string[0], new[] { "depth-models" });
                Assert.False(Has(target, "nuke/models/depth/w.bin"));
                Assert.False(Has(target, "nuke/runtime/rt.dll"));
                Assert.Contains("REMOVED: depth-models, ai-runtime", s.T.Logged());
                // A hidden pack, a code unit and the runtime unit are each refused with
                // ArgumentException.
                foreach (var refused in new[] { "hidden-models", "core", "ai-runtime" })
                    Assert.Throws<ArgumentException>(() => s.Work(target, new string[0], new[] { refused }));
            }
        }

        /// <summary>
        /// With a shared folder, pack files go under the folder in a directory named by the unit
        /// key, followed by the path after nuke/models/. For example, nuke/models/matte/w.bin
        /// becomes shared/matte-models/matte/w.bin, and the file never appears in the install.
        /// </summary>
        [Fact]
        public void ASharedModelsFolderIsFilledOnceAndAdoptedByTheNextInstall()
        {
            using (var s = new Setup())
            {
                string shared = s.T["shared"];
                string first = s.Install("first", shared);
                s.Work(first, new[] { "matte-models" }, new string[0]);
                Assert.Equal("matte weights", Bytes.Text(Path.Combine(shared, "matte-models/matte/w.bin")));
                Assert.False(Has(first, "nuke/models/matte/w.bin"));
                // SharedList lines are tab-separated, and the third field is the file's path with
                // any leading slash removed. The expected order puts copy.bin before w.bin.
                var list = File.ReadAllLines(Path.Combine(shared, Updater.SharedList)).Select(l => l.Split('\t')[2].TrimStart('/'));
                Assert.Equal(new[] { "matte-models/matte/copy.bin", "matte-models/matte/w.bin" }, list);

                // The second install adopts the pack already in the shared folder, so the blob
                // count stays at one.
                string second = s.Install("second", shared);
                s.Work(second, new[] { "matte-models" }, new string[0]);
                Assert.Equal(1, s.Blob("matte weights"));
                Assert.True(Updater.ModelPlan(second, s.Catalog).IsInstalled("matte-models"));
            }
        }

        /// <summary>
        /// Moving packs out records the folder, lists both matte files there and takes them out of
        /// the install, while the runtime, which is not a model pack, stays behind.
        /// </summary>
        [Fact]
        public void ModelPacksMoveToAModelsFolderAndBack()
        {
            using (var s = new Setup())
            {
                string target = s.Install("LANDALIO Tools"), shared = s.T["shared"];
                s.Work(target, new[] { "matte-models" }, new string[0]);
                Updater.MoveModels(target, s.Server.Url, s.Catalog, shared, new Updater.Job(), s.Args);
                Assert.Equal(shared, Updater.ModelsFolder(target));
                Assert.Equal("matte weights", Bytes.Text(Path.Combine(shared, "matte-models/matte/copy.bin")));
                Assert.Equal(2, File.ReadAllLines(Path.Combine(shared, Updater.SharedList)).Length);
                Assert.False(Has(target, "nuke/models/matte/w.bin"));
                Assert.True(Has(target, "nuke/runtime/rt.dll"));
                Assert.Contains("MODELS FOLDER: " + shared + " (matte-models)", s.T.Logged());

                // An empty string moves packs back into the install. The shared copies are left in
                // place, and no new download occurs.
                Updater.MoveModels(target, s.Server.Url, s.Catalog, "", new Updater.Job(), s.Args);
                Assert.Null(Updater.ModelsFolder(target));
                Assert.Equal("matte weights", Bytes.Text(Path.Combine(target, "nuke/models/matte/w.bin")));
                Assert.True(File.Exists(Path.Combine(shared, "matte-models/matte/w.bin")));
                Assert.True(Updater.ModelPlan(target, s.Catalog).IsInstalled("matte-models"));
                Assert.Equal(1, s.Blob("matte weights"));

                // A second move back finds nothing to do and says so. Moving into the install
                // itself, or to the relative path "models", throws IOException.
                Updater.MoveModels(target, s.Server.Url, s.Catalog, "", new Updater.Job(), s.Args);
                Assert.Contains("MODELS FOLDER: unchanged, in the install", s.T.Logged());
                Assert.Throws<IOException>(() => Updater.MoveModels(target, s.Server.Url, s.Catalog, target, new Updater.Job(), s.Args));
                Assert.Throws<IOException>(() => Updater.MoveModels(target, s.Server.Url, s.Catalog, "models", new Updater.Job(), s.Args));
            }
        }

        /// <summary>
        /// Scanning a folder that has a list: the list names a depth-models file that is not on
        /// disk, so only matte-models is reported.
        /// </summary>
        [Fact]
        public void ScanningTrustsTheFoldersListOrElseThePacksFolders()
        {
            using (var s = new Setup())
            {
                foreach (var rel in new[] { "listed/matte-models/matte/w.bin", "listed/depth-models/depth/w.bin" })
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(s.T[rel]));
                    File.WriteAllText(s.T[rel], "weights");
                }
                File.WriteAllLines(s.T["listed/" + Updater.SharedList], new[] { "x\t7\tmatte-models/matte/w.bin", "x\t7\tdepth-models/depth/w.bin", "x\t9\tdepth-models/depth/gone.bin" });
                Assert.Equal(new[] { "matte-models" }, Updater.ScanModelsFolder(s.T["listed"], s.Catalog).Keys);
                // The "loose" folder has no list, so packs are found by their folders.
                // depth-models matches, and a folder named core is not reported because core is
                // not a model pack.
                Directory.CreateDirectory(s.T["loose/depth-models/depth"]);
                File.WriteAllText(s.T["loose/depth-models/depth/w.bin"], "depth weights");
                Directory.CreateDirectory(s.T["loose/core"]);
                File.WriteAllText(s.T["loose/core/a.py"], "a");
                Assert.Equal(new[] { "depth-models" }, Updater.ScanModelsFolder(s.T["loose"], s.Catalog).Keys);
            }
        }
    }
}
