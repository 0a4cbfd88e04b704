/*
 * Runs Fixture.Install's quiet install and the uninstaller against the fixture package. It checks
 * the files, index, record, helper files and environment entries an install leaves behind. It also
 * covers an occupied target folder, a reinstall, broken packages, cancelling, how many bytes a
 * reinstall needs, uninstalling, merging a second pack's record, and finding other installed
 * copies. Every test works inside a Temp, so its environment changes are undone.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalteRen.Tests
{
    // Setup's quiet install and the uninstaller, on the fixture package beside the program.
    public class Install
    {
        [Fact]
        public void QuietInstallPutsEveryFileInPlaceAndTellsNuke()
        {
            using (var t = new Temp())
            {
                string note;
                string target = Fixture.Install(t["LANDALIO Tools"], true, out note);
                // An empty, new target gives no note and is used as given.
                Assert.Null(note);
                Assert.Equal(t["LANDALIO Tools"], target);
                var index = Updater.ReadIndex(target);
                // Every path of every blob must hold that blob's bytes and have an index entry
                // with its hash and length.
                foreach (var item in Fixture.Writer.Items)
                    foreach (var p in item.Paths)
                    {
                        Assert.Equal(item.Data, File.ReadAllBytes(Path.Combine(target, p)));
                        Assert.Equal(new System.Collections.Generic.KeyValuePair<string, long>(item.Sha, item.Data.Length), index[p]);
                    }
                // The index has exactly one entry per installed path. The two weight paths count
                // separately.
                Assert.Equal(Fixture.Writer.Items.Sum(i => i.Paths.Length), index.Count);
                string record = Bytes.Text(Path.Combine(target, Program.Record));
                // The folder appears with its backslashes doubled, as JSON escapes them.
                foreach (var field in new[] { "\"product\": \"LANDALIO Tools\"", "\"packs\": [\"Matte Pack\"]", "\"version\": \"2.0\"", "\"nuke\": true", "\"folder\": \"" + target.Replace("\\", "\\\\") + "\"" })
                    Assert.Contains(field, record);
                Assert.True(Directory.Exists(Path.Combine(target, Updater.Work)));
                Assert.True(File.Exists(Path.Combine(target, Program.Uninstaller)));
                Assert.True(File.Exists(Path.Combine(target, Program.UpdaterName)));
                Assert.Contains(@"python\python.exe", Bytes.Text(Path.Combine(target, "ofx/LANDALIOMatteCreator.ofx.bundle/Contents/Win64/python-backend.txt")));
                // The {BASE} placeholder from pyvenv.cfg.in is replaced by the install's
                // matcher\python-base path.
                Assert.Equal("home = " + Path.Combine(target, @"matcher\python-base") + "\n", Bytes.Text(Path.Combine(target, "matcher/runtime/pyvenv.cfg")));
                Assert.Equal(Path.Combine(target, "nuke"), Env.User("NUKE_PATH"));
                Assert.Equal(Path.Combine(target, "ofx"), Env.User("OFX_PLUGIN_PATH"));

                // With nuke false, the second install adds nothing that names its folder to the
                // fake environment file.
                string other = Fixture.Install(t["no-nuke"], false, out note);
                Assert.Contains("\"nuke\": false", Bytes.Text(Path.Combine(other, Program.Record)));
                Assert.DoesNotContain(other, t.Env());
            }
        }

        [Fact]
        public void AnOccupiedFolderGetsAFolderOfItsOwnAndAReinstallReplacesTheFiles()
        {
            using (var t = new Temp())
            {
                Directory.CreateDirectory(t["studio"]);
                File.WriteAllText(t["studio/other.txt"], "theirs");
                string note;
                string target = Fixture.Install(t["studio"], false, out note);
                // The folder already holds someone else's file, so the install goes into a
                // "LANDALIO Tools" subfolder.
                Assert.Equal(Path.Combine(t["studio"], "LANDALIO Tools"), target);
                Assert.Contains("already holds other files", note);
                File.WriteAllText(Path.Combine(target, "nuke/init.py"), "changed");
                // A second install into the same parent resolves to the same subfolder and
                // overwrites the changed file.
                Assert.Equal(target, Fixture.Install(t["studio"], false, out note));
                Assert.Equal("import landalio\n", Bytes.Text(Path.Combine(target, "nuke/init.py")));
                // Reinstalling the same pack leaves a single entry in the record.
                Assert.Equal(new[] { "Matte Pack" }, Installer.PacksIn(Path.Combine(target, Program.Record)));
                Assert.Equal("theirs", Bytes.Text(t["studio/other.txt"]));
            }
        }

        [Fact]
        public void BadPackagesAndCancelsStopTheCopy()
        {
            using (var t = new Temp())
            {
                Directory.CreateDirectory(t["none"]);
                Assert.Throws<FileNotFoundException>(() => Pack.Find(t["none"]));
                Directory.CreateDirectory(t["two"]);
                // Two empty .anrpack files are enough to make Find refuse.
                File.WriteAllText(t["two/a.anrpack"], "");
                File.WriteAllText(t["two/b.anrpack"], "");
                Assert.Throws<InvalidOperationException>(() => Pack.Find(t["two"]));
                File.WriteAllText(t["text.anrpack"], "this is no package, only words that fill its head");
                Assert.Contains("is not an LANDALIO Tools package", Assert.Throws<InvalidDataException>(() => Pack.Open(t["text.anrpack"])).Message);
                Fixture.Writer.Save(t["cut.anrpack"]);
                // Cutting the last 10 bytes removes part of the index named in the head.
                using (var f = new FileStream(t["cut.anrpack"], FileMode.Open)) f.SetLength(f.Length - 10);
                Assert.Contains("is incomplete", Assert.Throws<InvalidDataException>(() => Pack.Open(t["cut.anrpack"])).Message);

                var lying = new PackageWriter().Solid(1, "nuke/a.py", "a", "nuke/b.py", "b");
                // The second item's recorded hash belongs to "c", not "b", so checking that file
                // has to fail.
                lying.Items[1].Sha = Updater.Sha(Bytes.Of("c"));
                lying.Save(t["lying.anrpack"]);
                var copy = new Unpack(Pack.Open(t["lying.anrpack"]), t["lying"]);
                copy.Run();
                Assert.Equal("failed", copy.State);
                Assert.Contains("nuke/b.py", copy.Error);
                Assert.Contains("SHA-256", copy.Error);

                // Cancel is set before Run, so nothing is copied.
                copy = new Unpack(Fixture.Package, t["cancelled"]) { Cancel = true };
                copy.Run();
                Assert.Equal("cancelled", copy.State);
                Assert.Equal(0, copy.Count);
            }
        }

        [Fact]
        public void NeedsCountsWhatAReinstallReplaces()
        {
            using (var t = new Temp())
            {
                // For an empty folder, the bytes needed equal the package's full size. Once
                // installed, nothing is needed.
                Assert.Equal(Fixture.Package.Bytes, Unpack.Needs(Fixture.Package, t["fresh"]));
                string note;
                Assert.Equal(0, Unpack.Needs(Fixture.Package, Fixture.Install(t["fresh"], false, out note)));
            }
        }

        [Fact]
        public void UninstallRemovesWhatWasInstalledAndKeepsTheRest()
        {
            using (var t = new Temp())
            {
                // The person's own entry, which the uninstall must leave in place.
                t.Env("User\tNUKE_PATH\tC:\\mine");
                string note;
                string target = Fixture.Install(t["LANDALIO Tools"], true, out note);
                File.WriteAllText(Path.Combine(target, "nuke/mine.py"), "mine");

                var plan = Remover.Plan(target);
                Func<string, string> rel = p => p.Substring(target.Length + 1).Replace('\\', '/');
                // The work folder and the OFX bundle are listed as whole trees to delete. Other
                // installed files are listed one by one, the uninstaller itself included.
                Assert.Equal(new[] { Updater.Work, "ofx/LANDALIOMatteCreator.ofx.bundle" }, plan.Trees.Select(rel));
                Assert.Contains("nuke/init.py", plan.Files.Select(rel));
                Assert.Contains(Program.Uninstaller, plan.Files.Select(rel));
                // (Windows lists only the person's file; Mono's separators make it list more.)
                Assert.Contains("nuke/mine.py", plan.Kept.Select(k => k.Replace('\\', '/').TrimStart('/')));
                // Plan only lists; nothing is deleted until Work runs.
                Assert.True(File.Exists(Path.Combine(target, "nuke/init.py")));

                var done = Remover.Work(target, null);
                Assert.Null(done.Busy);
                Assert.Empty(done.Failed);
                Assert.Equal("mine", Bytes.Text(Path.Combine(target, "nuke/mine.py")));
                // After Work, the person's file is the only file left anywhere under the target.
                Assert.Equal(new[] { "nuke/mine.py" }, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Select(rel));
                // The uninstall removes only its own entries: NUKE_PATH goes back to the earlier
                // value, and OFX_PLUGIN_PATH, which held only the install's entry, is removed.
                Assert.Equal(@"C:\mine", Env.User("NUKE_PATH"));
                Assert.Null(Env.User("OFX_PLUGIN_PATH"));
            }
        }

        // A pack joining a folder another pack was installed into keeps the later version.
        [Fact]
        public void AJoiningPackKeepsTheLaterVersion()
        {
            using (var t = new Temp())
            {
                Assert.Equal("2.0", Fixture.Package.Version);
                // Each pair is the version already in the folder's record and the version expected
                // after the join. The package is 2.0, so a 3.0 record stays 3.0 and a 1.0 record
                // becomes 2.0.
                foreach (var pair in new[] { Tuple.Create("3.0", "3.0"), Tuple.Create("1.0", "2.0") })
                {
                    string target = t["at " + pair.Item1];
                    Directory.CreateDirectory(target);
                    File.WriteAllText(Path.Combine(target, Program.Record), "{\n  \"product\": \"LANDALIO Tools\",\n  \"packs\": [\"Track Pack\"],\n  \"version\": \"" + pair.Item1 + "\"\n}\n");
                    // Complete appends the package's pack after the ones already recorded.
                    Installer.Complete(target, false);
                    Assert.Equal(pair.Item2, Updater.Installed(target));
                    Assert.Equal(new[] { "Track Pack", "Matte Pack" }, Installer.PacksIn(Path.Combine(target, Program.Record)));
                }
            }
        }

        [Fact]
        public void ASiblingInstallIsAnotherCopyButTheTargetIsNot()
        {
            using (var t = new Temp())
            {
                string target = t["LANDALIO Tools"], sibling = t["LANDALIO Tools 2"];
                foreach (var root in new[] { target, sibling })
                {
                    // Both folders get the marker file that makes a folder count as an installed
                    // copy.
                    Directory.CreateDirectory(Path.Combine(root, "nuke"));
                    File.WriteAllText(Path.Combine(root, "nuke/landalio_menu.py"), "");
                }
                // NUKE_PATH lists the target's nuke folder, the target itself and the sibling's
                // nuke folder.
                t.Env("User\tNUKE_PATH\t" + target + "\\nuke;" + target + ";" + sibling + "\\nuke");
                // Only the sibling's entry comes back. Both of the target's entries are excluded,
                // even though the target is passed with a trailing backslash.
                Assert.Equal(new[] { sibling + "\\nuke" }, Installer.OtherLandalio(target + "\\"));
            }
        }
    }
}
