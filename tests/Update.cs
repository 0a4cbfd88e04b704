/*
 * Tests the update flow end to end. Setup installs release 1.0 into a folder and writes release
 * 2.0 for the local server. Each test then builds rows with Updater.Plan and carries out a chosen
 * set with Apply, checking files, the index and the installed version afterwards. A locked file, a
 * damaged blob, a blocked replacement or an interrupted run must leave the folder and its index
 * byte-for-byte as they were. Private reaches non-public static Updater methods by reflection, so
 * renaming one of them fails only at run time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

namespace CalteRen.Tests
{
    // LANDALIO Update's planning and applying, against a release served from 127.0.0.1. The catalog
    // comes from Catalog.FromLatest: the signature check before it cannot pass here.
    public class Update
    {
        // Release 1.0 installed in the folder, release 2.0 on the server.
        static Catalog Setup(Temp t, out string target, out Release next)
        {
            target = t["LANDALIO Tools"];
            // Release 1.0 has an "old" unit that 2.0 lacks, so the plan reports nuke/old as an
            // orphan. Its files stay on disk and in the index after an update.
            var old = new Release(t["1.0"], "1.0").Pack("Matte Pack", "matte").Pack("Sim Pack", "sim");
            old.Unit("core", "code", "nuke/core", new[] { "a.py", "v1" });
            // Unit files come in name and content pairs. Between releases, matte changes m.py,
            // keeps keep.py and swaps drop.py for new.py, so applying must both add and delete
            // files.
            old.Unit("matte", "code", "nuke/matte", new[] { "m.py", "m1", "keep.py", "same", "drop.py", "gone" });
            old.Unit("track", "code", "nuke/track", new[] { "t.py", "t1" });
            old.Unit("old", "code", "nuke/old", new[] { "x.py", "x" });
            old.InstallInto(target, "core", "matte", "track", "old");

            // track gets two node entries, and the plan test expects its row titled Track Pro.
            next = new Release(t["server"], "2.0").Pack("Matte Pack", "matte").Pack("Sim Pack", "sim")
                .Node("matte", "Matte", "1.0").Node("track", "Track", "1.0").Node("track", "Track Pro", "2.0")
                .Node("blur", "Blur", "1.0").Node("sim", "Sim", "2.0");
            // Setting required on core makes its row a Required one, which is always ticked and
            // always chosen.
            next.Unit("core", "code", "nuke/core", new[] { "a.py", "v2" })["required"] = true;
            next.Unit("matte", "code", "nuke/matte", new[] { "m.py", "m2", "keep.py", "same", "new.py", "added" }, method: 2);
            // track's new t.py holds "same", which is the content of matte's installed keep.py.
            // The update can therefore copy it locally, giving a row size of 0 and no request for
            // that blob.
            next.Unit("track", "code", "nuke/track", new[] { "t.py", "same" }, method: 0);
            next.Unit("blur", "code", "nuke/blur", new[] { "b.py", "b" });
            // sim belongs to pack index 1 and is not installed in 1.0, so the plan only offers it.
            next.Unit("sim", "code", "nuke/sim", new[] { "s.py", "s" }, packs: new[] { 1 });
            return next.Save();
        }

        static string Kinds(UpdatePlan plan)
        {
            // Renders each row as Kind:Unit, with "+" when ticked; for example, "Required:core+
            // Update:matte+".
            return string.Join(" ", plan.Rows.Select(r => r.Kind + ":" + r.Unit + (r.Ticked ? "+" : "")));
        }

        // What --quiet chooses without --units: the updates of what is installed.
        static List<string> Chosen(UpdatePlan plan)
        {
            // && binds tighter than ||, so New rows count only for installed units, while Update
            // and Required rows always count. Any row with held entries is left out.
            return plan.Rows.Where(r => (r.Kind == RowKind.Update || r.Kind == RowKind.Required || r.Kind == RowKind.New && plan.IsInstalled(r.Unit)) && r.Held.Length == 0)
                .Select(r => r.Unit).ToList();
        }

        static object Private(string name, params object[] args)
        {
            // Invoke wraps any exception the method throws in a TargetInvocationException.
            return typeof(Updater).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        [Fact]
        public void ThePlanRowsFollowTheReleaseAndTheLicences()
        {
            using (var t = new Temp())
            using (var server = new Server(t["server"]))
            {
                string target;
                Release next;
                var c = Setup(t, out target, out next);
                Directory.CreateDirectory(Path.Combine(target, "tools"));
                // Copies the licence tool next to the install so the plan reads coverage from it.
                File.Copy(Path.Combine(Program.ExeDir, "LANDALIO Licence.exe"), Path.Combine(target, "tools/LANDALIO Licence.exe"));

                var plan = Updater.Plan(target, server.Url, c, Args.Parse(new string[0]));
                // The expected rows: core is required, matte is an update, track is new but
                // installed, sim is only offered, and nuke/old is an orphan. The first three are
                // ticked.
                Assert.Equal("Required:core+ Update:matte+ New:track+ Offer:sim Orphan:orphan:nuke/old", Kinds(plan));
                Assert.Equal("LANDALIO Licence", plan.Coverage.Source);
                Assert.Equal("none", plan.Coverage.State["sim"]);
                Assert.Contains("stand-in", plan.Coverage.Problem["matte"]);
                Assert.False(plan.Coverage.Covered["matte"]);
                Assert.Equal("Track Pro", plan.RowOf("track").Title);
                Assert.Equal(new[] { "nuke/old/x.py" }, plan.Orphans["nuke/old"]);
                Assert.True(plan.RowOf("matte").Bytes > 0);
                Assert.Equal(0, plan.RowOf("track").Bytes);

                // Without the tool, the coverage source is unknown. With --units blur, only core,
                // which is required, and blur stay ticked.
                File.Delete(Path.Combine(target, "tools/LANDALIO Licence.exe"));
                plan = Updater.Plan(target, server.Url, c, Args.Parse(new[] { "--units", "blur" }));
                Assert.Equal("unknown", plan.Coverage.Source);
                Assert.Equal("Required:core+ Update:matte New:track Add:blur+ Offer:sim Orphan:orphan:nuke/old", Kinds(plan));

                // The JSON comes from this second plan. Its "apply" list holds the ticked units,
                // blur and core, in that order.
                Private("WriteJson", t["plan.json"], Private("JsonPlan", plan));
                var json = Embedded.Decode(File.ReadAllBytes(t["plan.json"]));
                Assert.Equal(new object[] { "blur", "core" }, J.A(json, "apply"));
                Assert.True(J.B(J.D(J.D(J.D(json, "coverage"), "packs"), "matte"), "covered"));
            }
        }

        [Fact]
        public void QuietApplyBringsTheFolderToTheRelease()
        {
            using (var t = new Temp())
            using (var server = new Server(t["server"]))
            {
                string target;
                Release next;
                var c = Setup(t, out target, out next);
                // A trailing slash and newline in the server file must be trimmed, so the URL read
                // back equals the server's own.
                File.WriteAllText(Path.Combine(target, Updater.ServerFile), server.Url + "/\n");
                var args = Args.Parse(new string[0]);
                string url = Updater.Server(target, args);
                Assert.Equal(server.Url, url);

                var plan = Updater.Plan(target, url, c, args);
                Updater.Apply(target, url, plan, Chosen(plan), new Updater.Job());
                foreach (var unit in new[] { "core", "matte", "track" })
                    foreach (var f in next.Files[unit]) Assert.Equal(f.Value, File.ReadAllBytes(Path.Combine(target, f.Key)));
                // Applying deletes drop.py, which 2.0's matte no longer lists.
                Assert.False(File.Exists(Path.Combine(target, "nuke/matte/drop.py")));
                var index = Updater.ReadIndex(target);
                // The index afterwards holds every 2.0 file of the applied units plus the orphan's
                // x.py, but nothing from blur or sim, which were not chosen.
                Assert.Equal(next.Files.Where(u => u.Key != "blur" && u.Key != "sim").SelectMany(u => u.Value.Keys).Concat(new[] { "nuke/old/x.py" }).OrderBy(k => k),
                    index.Keys.OrderBy(k => k));
                // An index entry's Key is the file's hash, here the hash of m.py's new content.
                Assert.Equal(Updater.Sha(Bytes.Of("m2")), index["nuke/matte/m.py"].Key);
                Assert.Equal("2.0", Updater.Installed(target));
                Assert.Equal("2.0", Bytes.Text(Path.Combine(target, Updater.Work, "floor.txt")));
                // What an installed file already held was copied here, not downloaded.
                string same = Updater.Sha(Bytes.Of("same"));
                Assert.Equal(0, server.Count("blobs/" + same.Substring(0, 2) + "/" + same + ".0"));

                // A fresh plan after applying leaves nothing in the closure of the quiet choice.
                plan = Updater.Plan(target, url, c, args);
                Assert.Empty(Updater.Closure(plan, Chosen(plan)));
            }
        }

        [Fact]
        public void AFileHeldOpenStopsTheQuietUpdateBeforeAnyChange()
        {
            using (var t = new Temp())
            using (var server = new Server(t["server"]))
            {
                string target;
                Release next;
                var c = Setup(t, out target, out next);
                var plan = Updater.Plan(target, server.Url, c, Args.Parse(new string[0]));
                byte[] index = File.ReadAllBytes(Path.Combine(target, Updater.Index));
                // FileShare.None blocks every other opener of m.py, so Apply must fail before it
                // touches any file. core's a.py stays at v1, and the index bytes stay unchanged.
                using (new FileStream(Path.Combine(target, "nuke/matte/m.py"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    Assert.Contains("Close Nuke first", Assert.Throws<UpdateFailed>(() => Updater.Apply(target, server.Url, plan, Chosen(plan), new Updater.Job())).Message);
                Assert.Equal("v1", Bytes.Text(Path.Combine(target, "nuke/core/a.py")));
                Assert.Equal(index, File.ReadAllBytes(Path.Combine(target, Updater.Index)));
            }
        }

        [Fact]
        public void DamagedDownloadsAndFailedReplacementsChangeNothing()
        {
            // Two failures are run in separate folders. In the first, part 0 of core's v2 blob is
            // replaced by packed "v3", so its hash no longer matches. In the second, a directory
            // with a file inside occupies the path where matte's new.py must go.
            foreach (var damage in new[] { "blob", "replace" })
                using (var t = new Temp())
                using (var server = new Server(t["server"]))
                {
                    string target;
                    Release next;
                    var c = Setup(t, out target, out next);
                    string v2 = Updater.Sha(Bytes.Of("v2"));
                    if (damage == "blob") next.Put("blobs/" + v2.Substring(0, 2) + "/" + v2 + ".0", Bytes.Pack(1, Bytes.Of("v3")));
                    else File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(target, "nuke/matte/new.py")).FullName, "theirs.txt"), "");
                    var plan = Updater.Plan(target, server.Url, c, Args.Parse(new string[0]));
                    byte[] index = File.ReadAllBytes(Path.Combine(target, Updater.Index));

                    var e = Assert.Throws<UpdateFailed>(() => Updater.Apply(target, server.Url, plan, Chosen(plan), new Updater.Job()));
                    // Each message must name the cause and say that nothing was changed. The file,
                    // index and version checks that follow confirm it.
                    Assert.Contains(damage == "blob" ? "does not match the update (SHA-256)" : "Every file was put back", e.Message);
                    Assert.Contains("nothing was changed", e.Message, StringComparison.OrdinalIgnoreCase);
                    Assert.Equal("v1", Bytes.Text(Path.Combine(target, "nuke/core/a.py")));
                    Assert.Equal("m1", Bytes.Text(Path.Combine(target, "nuke/matte/m.py")));
                    Assert.Equal(index, File.ReadAllBytes(Path.Combine(target, Updater.Index)));
                    Assert.Equal("1.0", Updater.Installed(target));
                }
        }

        [Fact]
        public void AListThatIsNotTheReleasesIsRefused()
        {
            using (var t = new Temp())
            using (var server = new Server(t["server"]))
            {
                string target;
                Release next;
                var c = Setup(t, out target, out next);
                // Overwrites core's list on the server with other content, so its hash no longer
                // matches the catalog.
                next.Put(c.ByKey["core"].List, Bytes.Of("{\"files\": []}"));
                Assert.Contains("damaged (SHA-256)", Assert.Throws<InvalidDataException>(() => Updater.GetList(target, server.Url, new UpdatePlan { Catalog = c }, "core")).Message);
                // Points matte at blur's list, which is intact but belongs to another unit, and
                // that must be refused too.
                c.ByKey["matte"].List = c.ByKey["blur"].List;
                Assert.Contains("is not the release's", Assert.Throws<InvalidDataException>(() => Updater.GetList(target, server.Url, new UpdatePlan { Catalog = c }, "matte")).Message);
            }
        }

        [Fact]
        public void AnInterruptedUpdateIsPutBackBeforeInstalling()
        {
            using (var t = new Temp())
            {
                string target;
                Release next;
                Setup(t, out target, out next);
                string work = Path.Combine(target, Updater.Work), a = Path.Combine(target, "nuke/core/a.py");
                // Rebuilds the state of a run cut short. The index is saved as index.before, a.py
                // is moved to old/run/0 with v2 written in its place, and the journal records both
                // steps.
                File.Copy(Path.Combine(target, Updater.Index), Path.Combine(work, "index.before"));
                Directory.CreateDirectory(Path.Combine(work, "old/run"));
                File.Move(a, Path.Combine(work, "old/run/0"));
                File.WriteAllText(a, "v2");
                File.WriteAllText(Path.Combine(work, "journal.txt"), "landalio-update-journal\t2\nindex\nmoved\told/run/0\tnuke/core/a.py\nplaced\t"
                    + Updater.Sha(Bytes.Of("v2")) + "\tnuke/core/a.py\n");

                // BeforeInstall reads the journal and puts a.py back. It removes the journal, and
                // the placed v2 is kept in staging under its hash.
                Assert.Equal("an update that did not finish was put back", Updater.BeforeInstall(target));
                Updater.Unlock();
                Assert.Equal("v1", Bytes.Text(a));
                Assert.False(File.Exists(Path.Combine(work, "journal.txt")));
                Assert.Equal("v2", Bytes.Text(Path.Combine(work, "staging", Updater.Sha(Bytes.Of("v2")))));
            }
        }

        [Fact]
        public void ArrivedPartsAreKeptAndAMissingOneIsNotAskedForAgain()
        {
            using (var t = new Temp())
            using (var server = new Server(t["server"]))
            {
                string target = t["LANDALIO Tools"];
                var old = new Release(t["1.0"], "1.0").Pack("Matte Pack", "matte");
                old.Unit("big", "code", "nuke/big", new[] { "w.bin", "old weights" });
                old.InstallInto(target, "big");
                var next = new Release(t["server"], "2.0").Pack("Matte Pack", "matte");
                // The new w.bin is served as two parts, .0 and .1, and part 1 is then moved off
                // the server.
                next.Unit("big", "code", "nuke/big", new[] { "w.bin", "new weights, in two parts" }, method: 0, parts: 2);
                var c = next.Save();
                string sha = Updater.Sha(next.Files["big"]["nuke/big/w.bin"]), part = "blobs/" + sha.Substring(0, 2) + "/" + sha + ".";
                File.Move(Path.Combine(t["server"], part + "1"), t["part1"]);

                var plan = Updater.Plan(target, server.Url, c, Args.Parse(new string[0]));
                var started = DateTime.Now;
                Assert.Throws<UpdateFailed>(() => Updater.Apply(target, server.Url, plan, Chosen(plan), new Updater.Job()));
                // The failing Apply must return within two seconds and ask for the missing part
                // only once.
                Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(2));
                Assert.Equal(1, server.Count(part + "1"));

                File.Move(t["part1"], Path.Combine(t["server"], part + "1"));
                // Once part 1 is back, Apply succeeds. Part 0 was requested only once across both
                // runs, so the copy that arrived in the failed run was kept.
                Updater.Apply(target, server.Url, plan, Chosen(plan), new Updater.Job());
                Assert.Equal("new weights, in two parts", Bytes.Text(Path.Combine(target, "nuke/big/w.bin")));
                Assert.Equal(1, server.Count(part + "0"));
                Assert.Equal(2, server.Count(part + "1"));
            }
        }
    }
}
