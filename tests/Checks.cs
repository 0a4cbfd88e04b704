/*
 * Tests the warnings the check reports, the catalog's rules for pack codes, file list names and
 * unit paths, how a requested set of units grows by what it needs, and how entries are added to
 * and removed from path-list environment variables. Each test runs inside a Temp. Temp points the
 * fake variables and the fake environment file at its own folder and restores them afterwards, so
 * the static Installer, Updater and Env calls see only what that test set up.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace CalteRen.Tests
{
    // What --check reports, the catalog rules the updater rests on, and the PATH edits.
    public class Checks
    {
        /// <summary>
        /// Each row gives fake installs, fake cards as semicolon-separated "name,driver,..."
        /// entries and a fake PYTHONPATH. It then gives a text that each of the three warnings must
        /// contain, or null where that warning must be absent. For example, the fourth row's card
        /// reports driver 572.16, so the card warning must quote it. The last row has one GTX card
        /// and one RTX card and expects no card warning.
        /// </summary>
        [Theory]
        [InlineData("", "", "none", "No Nuke was found", "No NVIDIA graphics card was found", null)]
        [InlineData("Nuke14.0v5", "NVIDIA GeForce RTX 4090,590.2,8.9", "none", "This computer has Nuke 14.0v5", null, null)]
        [InlineData("Nuke15.1v3", "NVIDIA GeForce GTX 1660,590.1,", "none", null, "it is a GTX card", null)]
        [InlineData("Nuke15.1v3", "NVIDIA GeForce RTX 3080,572.16,8.6", "none", null, "its driver is 572.16", null)]
        [InlineData("Nuke16.0v1", "NVIDIA GeForce GTX 1080,590.1,6.1;NVIDIA GeForce RTX 4090,590.2,8.9", @"C:\Anaconda3\Lib", null, null, @"HKEY_CURRENT_USER\Software\Python\PythonCore\3.11\PythonPath")]
        public void CheckReportsTheNukeGpuAndPythonWarnings(string nukes, string gpus, string python, string nuke, string gpu, string py)
        {
            using (var t = new Temp())
            {
                // Set records the value before the test's first change, so Dispose puts back
                // whatever the machine had.
                t.Set("CALTEREN_FAKE_NUKES", nukes);
                t.Set("CALTEREN_FAKE_GPUS", gpus);
                t.Set("CALTEREN_FAKE_PYTHONPATH", python);
                // Each expected text is paired with the warning actually produced, so one loop
                // covers all three cases.
                foreach (var pair in new[] { Tuple.Create(nuke, Installer.NukeWarning()), Tuple.Create(gpu, Installer.GpuWarning()), Tuple.Create(py, Installer.PythonWarning()) })
                    if (pair.Item1 == null) Assert.Null(pair.Item2);
                    else Assert.Contains(pair.Item1, pair.Item2);
            }
        }

        /// <summary>
        /// Builds the smallest parsed latest.json the catalog accepts: one pack at index 0 and one
        /// unit "matte" whose "packs" entry [0] points at that pack.
        /// </summary>
        static Dictionary<string, object> Latest(string code, string list, string path)
        {
            return new Dictionary<string, object>
            {
                { "version", "2.0" },
                { "packs", new object[] { new Dictionary<string, object> { { "name", "Matte Pack" }, { "code", code } } } },
                { "units", new Dictionary<string, object> { { "matte", new Dictionary<string, object> { { "list", list }, { "paths", new object[] { path } }, { "packs", new object[] { 0 } } } } } }
            };
        }

        [Fact]
        public void CatalogRefusesBadCodesListsAndPaths()
        {
            // A file list name must be "units/" followed by 64 characters and ".json", the same
            // shape Release.Unit gives with a SHA-256 hex name.
            string list = "units/" + new string('a', 64) + ".json";
            // "Matte" is accepted, and the code comes back lowercased as "matte".
            Assert.Equal("matte", Catalog.FromLatest(Latest("Matte", list, "nuke/matte")).Packs[0].Code);
            Assert.Contains("no usable code", Assert.Throws<InvalidDataException>(() => Catalog.FromLatest(Latest("matte pack!", list, "nuke/matte"))).Message);
            Assert.Contains("no file list", Assert.Throws<InvalidDataException>(() => Catalog.FromLatest(Latest("matte", "units/x.json", "nuke/matte"))).Message);
            // The rejected paths are a parent step, a trailing slash, a leading slash, a
            // backslash, a drive prefix and a "." segment.
            foreach (var bad in new[] { "../x", "nuke/", "/nuke", @"nuke\matte", "C:/x", "nuke/./x" })
                Assert.Contains("bad path", Assert.Throws<InvalidDataException>(() => Catalog.FromLatest(Latest("matte", list, bad))).Message);
        }

        [Fact]
        public void UnitsAndClosuresFollowTheCatalog()
        {
            using (var t = new Temp())
            {
                var r = new Release(t.Dir, "2.0").Pack("Matte Pack", "matte");
                r.Unit("nuke", "code", "nuke", new[] { "a.py", "a" });
                r.Unit("matte-models", "models", "nuke/models", new[] { "w.bin", "w" }, needs: new[] { "ai-runtime" });
                r.Unit("ai-runtime", "runtime", "runtime", new[] { "r.dll", "r" });
                // Unit returns the live dictionary kept by the release, so "required" set here
                // ends up in latest.json.
                r.Unit("core", "code", "core", new[] { "c.py", "c" })["required"] = true;
                var c = r.Save();
                // Both "nuke" and "nuke/models" cover this file, and the deeper unit wins.
                Assert.Equal("matte-models", c.UnitOf("nuke/models/w.bin"));
                // "nuke/modelsx" is not under "nuke/models", because matching goes by whole path
                // segments.
                Assert.Equal("nuke", c.UnitOf("nuke/modelsx/w.bin"));
                Assert.Null(c.UnitOf("other/x"));

                var plan = new UpdatePlan { Catalog = c };
                plan.Outdated.Add("core");
                var why = new Dictionary<string, string>();
                // Only "core" is marked outdated and required, and it is added at the end.
                // "ai-runtime" is pulled in ahead of the unit that needs it. "unknown" is dropped
                // without an error.
                Assert.Equal(new[] { "ai-runtime", "matte-models", "core" }, Updater.Closure(plan, new[] { "matte-models", "unknown" }, why));
                Assert.Equal("matte-models", why["ai-runtime"]);
                // In the model closure the requested unit comes first and its needs follow.
                Assert.Equal(new[] { "matte-models", "ai-runtime" }, Updater.ModelClosure(c, new[] { "matte-models" }));
                // "nuke" is a code unit, so asking for it as a model is refused.
                Assert.Throws<ArgumentException>(() => Updater.ModelClosure(c, new[] { "nuke" }));
            }
        }

        [Fact]
        public void PathEntriesAreAddedAndTakenOut()
        {
            using (var t = new Temp())
            {
                // Both scopes start with a value. The machine scope has OFX_PLUGIN_PATH and the
                // user scope has none, which is why the machine entry shows up in front in the
                // user value below.
                t.Env("User\tNUKE_PATH\tC:\\mine", "Machine\tOFX_PLUGIN_PATH\tC:\\ofx");
                Installer.AddToPath("NUKE_PATH", @"C:\L\nuke");
                Installer.AddToPath("OFX_PLUGIN_PATH", @"C:\L\ofx");
                Assert.Equal(@"C:\mine;C:\L\nuke", Env.User("NUKE_PATH"));
                Assert.Equal(@"C:\ofx;C:\L\ofx", Env.User("OFX_PLUGIN_PATH"));
                // Notes holds exactly one message, about the machine-wide OFX_PLUGIN_PATH.
                Assert.Contains("OFX_PLUGIN_PATH is also set for the whole computer", Installer.Notes.Single());

                // The removal matches regardless of case and of a trailing backslash.
                Remover.RemoveFromPath("NUKE_PATH", @"c:\L\nuke\");
                Remover.RemoveFromPath("OFX_PLUGIN_PATH", @"C:\L\ofx");
                Assert.Equal(@"C:\mine", Env.User("NUKE_PATH"));
                // The user value is deleted outright, even though the copied machine entry was
                // still in it, and the machine value is left as it was.
                Assert.Null(Env.User("OFX_PLUGIN_PATH"));
                Assert.Equal(@"C:\ofx", Env.Machine("OFX_PLUGIN_PATH"));
            }
        }
    }
}
