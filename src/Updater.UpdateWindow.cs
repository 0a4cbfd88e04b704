using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalteRen
{
    internal static partial class Updater
    {
        private sealed partial class UpdateWindow
        {
            private readonly StackPanel summary = new StackPanel();

            public UpdateWindow(string target, string server, Args args)
            {
                this.target = target;
                this.server = server;
                this.args = args;
                Window = (Window)Program.LoadXaml("update.xaml");
                Window.Icon = (ImageSource)Program.Picture("icon.png");
                heading = (TextBlock)Window.FindName("Heading");
                body = (TextBlock)Window.FindName("Body");
                status = (TextBlock)Window.FindName("Status");
                version = (TextBlock)Window.FindName("Version");
                list = (StackPanel)Window.FindName("List");
                scroller = (ScrollViewer)list.Parent;
                bar = (ProgressBar)Window.FindName("Bar");
                later = (Button)Window.FindName("LaterButton");
                update = (Button)Window.FindName("UpdateButton");
                if (target != null)
                {
                    models = new Button { Content = "Model packs", Style = (Style)Window.FindResource("Quiet"),
                        Margin = new Thickness(0, 0, 10, 0) };
                    ((StackPanel)later.Parent).Children.Insert(0, models);
                    selectAll = new Button { Content = "Select all", Style = (Style)Window.FindResource("Quiet"),
                        Margin = new Thickness(0, 0, 10, 0), Visibility = Visibility.Collapsed };
                    ((StackPanel)later.Parent).Children.Insert(0, selectAll);
                    selectAll.Click += (s, e) => SelectAll();
                    models.Click += (s, e) =>
                    {
                        // Refused while an install is working, because the window would close
                        // underneath the job; the button is also hidden then.
                        if (job != null && job.State == "working") return;
                        try
                        {
                            // The new process is handed this process's id, so it can wait for this
                            // one to exit before acting.
                            Process.Start(new ProcessStartInfo(Program.ExePath,
                                "--models --after-pid " + Process.GetCurrentProcess().Id) { UseShellExecute = false });
                            Window.Close();
                        }
                        catch (Exception ex) { status.Text = ex.Message; }
                    };
                }
                ((FrameworkElement)Window.FindName("TitleBar")).MouseLeftButtonDown += (s, e) =>
                {
                    // DragMove throws if the mouse button is no longer down by the time it runs;
                    // that case is ignored.
                    try { Window.DragMove(); }
                    catch { }
                };
                later.Click += (s, e) =>
                {
                    // While an install runs, the button is Cancel: it only asks the job to stop
                    // and the window stays open until the job reports back.
                    if (job != null && job.State == "working") { job.Cancel = true; return; }
                    Window.Close();
                };
                update.Click += (s, e) => Start();
                Window.Closing += (s, e) =>
                {
                    // Closing mid-install is refused and turned into a cancel request, so the
                    // background install is never left without its window.
                    if (job != null && job.State == "working")
                    {
                        job.Cancel = true;
                        e.Cancel = true;
                    }
                };
                // The installed version is only a label; failing to read it leaves the label as it
                // was rather than stopping the window.
                try
                {
                    if (target != null)
                        version.Text = Installed(target) + (UpdateKeys.Testing ? "  TEST BUILD" : "");
                }
                catch { }
            }

            // Everything the window can say about itself, for the activity log. Only what
            // changes is written: each progress tick would otherwise fill it.
            private void Tell(string line)
            {
                // Identical consecutive lines are dropped; the same line after a different one is
                // logged again.
                if (line == said) return;
                said = line;
                Program.Report(args, "WINDOW: " + line);
            }

            // The offscreen test takes a last shot of the window and closes it.
            private void Finished()
            {
                // Outside the offscreen test this does nothing, so a real window stays open for
                // the person to read.
                if (!offscreen) return;
                Shot("end");
                // Queued at idle priority so the last shot is taken and pending layout has run
                // before the window closes.
                Window.Dispatcher.BeginInvoke((Action)(() => Window.Close()),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            private void Shot(string name)
            {
            }

            // Writes the status file telling which nodes this machine has, once per distinct state.
            private void Note(string state, IEnumerable<string> installed, IEnumerable<string> pending, string message)
            {
                // The key folds state and both unit lists in order, so an identical report is
                // skipped; a change in order alone counts as a new state. A null list is written
                // as an empty one.
                var key = state + "|" + string.Join(",", installed ?? new string[0]) + "|" + string.Join(",", pending ?? new string[0]);
                // Without a target folder there is nowhere to write, so nothing is noted; the key
                // is not stored in that case either.
                if (key == noted || target == null) return;
                noted = key;
                var report = new Dictionary<string, object>
                {
                    { "pid", Process.GetCurrentProcess().Id },
                    { "exe", Path.GetFileName(Program.ExePath) },
                    { "state", state },
                    { "time", (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds },
                    { "installed", (installed ?? new string[0]).ToArray() },
                    { "pending", (pending ?? new string[0]).ToArray() },
                    { "message", message ?? "" }
                };
                // UTF-8 without a byte order mark, so readers of the JSON do not meet a stray BOM
                // before the opening brace.
                var bytes = new UTF8Encoding(false).GetBytes(new JavaScriptSerializer().Serialize(report));
                // Up to three attempts, 30 ms apart, when the write throws; after the third
                // failure the status file is left as it was and no error reaches the caller.
                for (int tries = 0; tries < 3; tries++)
                {
                    try { Embedded.Atomic(Path.Combine(target, Work, "status.json"), bytes); }
                    catch { Thread.Sleep(30); continue; }
                    break;
                }
            }

            // Background work calls this, never touches the window directly.
            private void Ui(Action a)
            {
                // Queued, not invoked: the caller's thread carries on without waiting for the
                // window.
                Window.Dispatcher.BeginInvoke(a);
            }

            // Replaces the window's contents with a single statement. Used when the update cannot
            // or should not proceed, so the person still sees one dialog and one answer, as before.
            public void Say(string head, string text)
            {
                // A recovery note, when there is one, is put ahead of the message so it is read
                // first.
                var note = RecoveredLine();
                if (note != null) text = note + "\n\n" + text;
                heading.Text = head;
                body.Text = text;
                later.Content = "Close";
                update.Visibility = Visibility.Collapsed;
                Tell(head + ": " + text);
            }

            // Reads the server off the window's own thread, then shows what it found.
            public void Look()
            {
                new Thread(() =>
                {
                    try
                    {
                        var p = Plan(target, server, args);
                        Ui(() =>
                        {
                            Show(p);
                            // Starts only when the Update button is both enabled and visible, i.e.
                            // the plan offered something; otherwise the test run just ends.
                            if (args.Has("start") && update.IsEnabled && update.Visibility == Visibility.Visible)
                                Start();                 // the test's path: no one to press the button
                            else if (args.Has("start")) Finished();
                        });
                    }
                    catch (UpdateRefused r)
                    {
                        // A refusal carries its own heading and wording; any other failure is
                        // treated as the server being unreachable.
                        Ui(() => { Say(r.Heading, r.Message); Finished(); });
                    }
                    catch (Exception ex)
                    {
                        // No server reachable.
                        Ui(() => { Say("No connection to the update server",
                            "LANDALIO Update could not reach " + server + " (" + ex.Message + ")."
                            + " Check the internet connection and try again later."); Finished(); });
                    }
                }) { IsBackground = true }.Start();
            }

            private TextBlock Section(string text)
            {
                var head = new TextBlock { Text = text, Style = (Style)Window.FindResource("SectionHead") };
                list.Children.Add(head);
                return head;
            }

            private Border Tag(string style, string textStyle, string text)
            {
                return new Border { Style = (Style)Window.FindResource(style),
                    Child = new TextBlock { Text = text, Style = (Style)Window.FindResource(textStyle) } };
            }

            private static void Cell(Grid grid, UIElement e, int column)
            {
                Grid.SetColumn(e, column);
                grid.Children.Add(e);
            }

            private Brush Brush(string key) { return (Brush)Window.FindResource(key); }

            // One tickable node. The checkbox states reality: whatever the node required or ran on
            // is ticked and locked, and says why.
            private readonly List<Line> lines = new List<Line>();

            private void AddRow(Panel into, Row r, bool badge)
            {
                var head = new Grid();
                foreach (var w in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto,
                    new GridLength(1, GridUnitType.Star), GridLength.Auto })
                    head.ColumnDefinitions.Add(new ColumnDefinition { Width = w });

                Cell(head, new TextBlock { Text = r.Title, FontWeight = FontWeights.SemiBold,
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 330, VerticalAlignment = VerticalAlignment.Center }, 0);
                if (badge) Cell(head, Tag("Badge", "BadgeText", "NEW"), 1);
                if (r.Pack.Length > 0) Cell(head, Tag("PackChip", "PackChipText", r.Pack), 2);
                // Size sits in its own column so it lines up down the list, not after however long
                // this node's name happens to be.
                Cell(head, new TextBlock { Text = r.Bytes > 0 ? Size(r.Bytes) : "",
                    Foreground = Brush("Faint"), FontSize = 12.5,
                    Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center }, 4);

                var inside = new StackPanel();
                inside.Children.Add(head);
                var detail = new TextBlock { Text = r.Subtitle, Foreground = Brush("Muted"), FontSize = 12.5,
                    TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), LineHeight = 18,
                    Visibility = r.Subtitle.Length > 0 ? Visibility.Visible : Visibility.Collapsed };
                inside.Children.Add(detail);

                var toggle = new ToggleButton { Style = (Style)Window.FindResource("Row"),
                    Content = inside, IsChecked = r.Ticked, IsEnabled = r.Tickable };
                var line = new Line { Row = r, Toggle = toggle, Note = detail, Usual = r.Subtitle, Mine = r.Ticked };
                toggle.Checked += (s, e) => Changed(line);
                toggle.Unchecked += (s, e) => Changed(line);
                lines.Add(line);
                into.Children.Add(toggle);
            }

            // A node in another pack: not tickable, with a link to the plans.
            private void AddOffer(Row r)
            {
                var inside = new StackPanel();
                var head = new StackPanel { Orientation = Orientation.Horizontal };
                head.Children.Add(new TextBlock { Text = r.Title, FontWeight = FontWeights.SemiBold,
                    Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0xCA, 0xD4)),
                    TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 330, VerticalAlignment = VerticalAlignment.Center });
                head.Children.Add(Tag("Badge", "BadgeText", "NEW"));
                inside.Children.Add(head);
                if (r.Subtitle.Length > 0)
                    inside.Children.Add(new TextBlock { Text = r.Subtitle, Foreground = Brush("Muted"), FontSize = 12.5,
                        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0), LineHeight = 18 });

                var foot = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
                foot.Children.Add(new TextBlock { Text = "Available in " + r.Pack, Foreground = Brush("Soft"), FontSize = 12.5 });
                if (r.Url.Length > 0)
                {
                    foot.Children.Add(new TextBlock { Text = "  ·  ", Foreground = Brush("Faint"), FontSize = 12.5 });
                    var link = new Button { Style = (Style)Window.FindResource("Link"), Content = "See plans", FontSize = 12.5 };
                    var url = r.Url;
                    link.Click += (s, e) =>
                    {
                        // Only https links are opened through the shell, so a row's Url cannot
                        // launch a local file or another scheme.
                        try { if (url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
                        catch { }
                    };
                    foot.Children.Add(link);
                }
                inside.Children.Add(foot);

                // Not a ToggleButton: it would look like every other tickable node while ticking
                // nothing. The link is the point, not the checkbox.
                list.Children.Add(new Border { Style = (Style)Window.FindResource("Offer"), Child = inside });
            }

            // Builds the whole window for a plan.
            public void Show(UpdatePlan p)
            {
                plan = p;
                list.Children.Clear();
                lines.Clear();
                version.Text = p.Installed + (UpdateKeys.Testing ? "  TEST BUILD" : "");

                var news = p.Rows.Where(r => r.Kind == RowKind.New).ToList();
                var offers = p.Rows.Where(r => r.Kind == RowKind.Offer).ToList();
                var tickable = p.Rows.Where(r => r.Kind == RowKind.Update || r.Kind == RowKind.Required).ToList();
                // What the person CAN install: the nodes in their packs that this machine does
                // not have, in one fold so the unticked ones stay out of the way.
                var more = p.Rows.Where(r => r.Kind == RowKind.Add).ToList();
                var orphans = p.Rows.Where(r => r.Kind == RowKind.Orphan).ToList();
                var v = p.Catalog.Version;
                var notes = new List<string>();
                // The licence note is skipped for a legacy catalog.
                if (p.Coverage.Source == "unknown" && !p.Catalog.Legacy)
                    notes.Add("Could not read your licence, so new nodes are offered for the packs installed here.");
                foreach (var pack in p.Catalog.Packs)
                    if (p.Coverage.Held.Contains(pack.Code))
                        notes.Add("Your " + pack.Name + " licence does not cover LANDALIO Tools " + v + ".");
                    else { string why; if (!p.Coverage.Pack(pack) && p.Coverage.Problem.TryGetValue(pack.Code, out why)) notes.Add("Your " + pack.Name + " licence: " + why); }

                // An empty plan gets the single up-to-date statement instead of an empty list,
                // with any licence notes kept.
                if (p.Rows.Count == 0)
                {
                    Say("LANDALIO Tools is up to date", "You have " + p.Installed + ", the newest version." + (notes.Count > 0 ? "\n" + string.Join("\n", notes) : ""));
                    return;
                }

                // Version first, then "New in", then what changed in the nodes already installed.
                heading.Text = Newer(v, p.Installed) && (tickable.Count > 0 || news.Count > 0)
                    ? "LANDALIO Tools " + v + " is available"
                    : news.Count > 0 ? "New in LANDALIO Tools"
                    : tickable.Count > 0 ? "Updates for LANDALIO Tools"
                    : "LANDALIO Tools is up to date";
                var intro = tickable.Count + news.Count > 0
                    ? "You have " + p.Installed + ". Only what changed downloads. Untick an update to keep that node as it is (it is offered again next time); tick a new node to add it."
                    : "You have " + p.Installed + ", and every node installed here is up to date.";
                if (more.Count > 0)
                {
                    // Counts nodes, not packs: a pack holds many, and one row stands for one node.
                    int nodes = more.Sum(r => Math.Max(1, r.Nodes.Count));
                    intro += "\n" + nodes + " node" + (nodes == 1 ? "" : "s") + " your licence covers " + (nodes == 1 ? "is" : "are") + " not installed yet: tick " + (nodes == 1 ? "it" : "them") + " below, or press Select all.";
                    if (tickable.Count + news.Count == 0)
                        heading.Text = "Not installed yet: " + nodes + " node" + (nodes == 1 ? "" : "s");
                }
                // Said BEFORE the rows: while the list builds there is nothing to be distracted from,
                // and a note switched on afterwards reads as the window changing its mind.
                var said = RecoveredLine();
                body.Text = string.Join("\n", (said != null ? new[] { said, intro } : new[] { intro }).Concat(notes));
                if (said != null) Tell("said: " + said);

                if (news.Count > 0)
                {
                    Section("NEW IN " + v);
                    foreach (var r in news) AddRow(list, r, true);
                }
                // Nodes in other packs, each with the pack it comes from.
                if (offers.Count > 0)
                {
                    Section("AVAILABLE IN OTHER PACKS");
                    foreach (var r in offers) AddOffer(r);
                }
                if (tickable.Count > 0)
                {
                    Section("UPDATES FOR YOUR NODES");
                    // Rows with Kind Required sort after the Installed ones, since false orders
                    // before true.
                    foreach (var r in tickable.OrderBy(r => r.Kind == RowKind.Required))
                        AddRow(list, r, false);
                }
                if (more.Count > 0)
                {
                    // One collapsed line, open when a row in it is ticked or nothing else is offered,
                    // so the window never opens on emptiness.
                    var fold = new ToggleButton { Style = (Style)Window.FindResource("Fold"),
                        Content = new TextBlock { Text = "NOT INSTALLED YET, YOUR LICENCE COVERS THEM (" + more.Count + ")",
                            FontSize = 11.5, FontWeight = FontWeights.Bold } };
                    var inside = new StackPanel { Visibility = Visibility.Collapsed };
                    fold.Checked += (s, e) => inside.Visibility = Visibility.Visible;
                    fold.Unchecked += (s, e) => inside.Visibility = Visibility.Collapsed;
                    list.Children.Add(fold);
                    list.Children.Add(inside);
                    foreach (var r in more) AddRow(inside, r, false);
                    // Opened when a row inside is already ticked or nothing else is listed, so
                    // ticked rows are never hidden and the window never opens on an empty list.
                    if (more.Any(r => r.Ticked) || news.Count + tickable.Count == 0) fold.IsChecked = true;
                    moreFold = fold;
                }
                if (orphans.Count > 0)
                {
                    Section("NO LONGER PART OF LANDALIO TOOLS");
                    foreach (var r in orphans) AddRow(list, r, false);
                }
                if (p.Catalog.Notes.Trim().Length > 0 && Newer(v, p.Installed))
                {
                    Section("ABOUT " + v);
                    list.Children.Add(new TextBlock { Text = p.Catalog.Notes.Trim(),
                        Foreground = Brush("Soft"), TextWrapping = TextWrapping.Wrap,
                        LineHeight = 20, Margin = new Thickness(2, 0, 0, 8) });
                }

                update.Visibility = (news.Count + tickable.Count + more.Count + orphans.Count) > 0
                    ? Visibility.Visible : Visibility.Collapsed;
                // With nothing new or updated the person has nothing to put off, so the button
                // reads Close.
                if (news.Count + tickable.Count == 0) later.Content = "Close";
                Settle();
                Tell("shown: " + string.Join(", ", p.Rows.Select(r => r.Kind + " " + r.Unit + (r.Ticked ? " (ticked)" : ""))));
                Shot("plan");
            }

            // The unit's own name, for saying why another row was ticked.
            private string Who(string unit)
            {
                var row = plan.RowOf(unit);
                var node = plan.Catalog.Nodes.FirstOrDefault(n => n.Unit == unit);
                if (node == null)
                {
                    Unit legacy;
                    return row != null ? row.Title : plan.Catalog.ByKey.TryGetValue(unit, out legacy) ? legacy.Name : unit;
                }
                return node.Label;
            }

            private void Changed(Line line)
            {
                // Settle sets IsChecked itself; without this guard each of those changes would
                // re-enter Settle and overwrite the person's own tick.
                if (settling) return;
                // Mine keeps only what the person chose; a tick forced on by a dependency is not
                // stored here, so it drops away when its reason is unticked.
                line.Mine = line.Toggle.IsChecked == true;
                Settle();
            }

            // What the ticks mean: every ticked node, plus everything that must come with it.
            // Recomputed, and the locked ones re-ticked, on every change, so the window can never
            // show something the install would not actually do.
            private void Settle()
            {
                settling = true;
                try
                {
                    var requiredBy = new Dictionary<string, string>(StringComparer.Ordinal);
                    var tickedWith = new Dictionary<string, string>(StringComparer.Ordinal);
                    var ticked = new List<string>(lines.Where(l => l.Row.Tickable && l.Mine).Select(l => l.Row.Unit));
                    var shown = Closure(plan, ticked, requiredBy, tickedWith);

                    foreach (var l in lines)
                    {
                        // Rows that cannot be ticked are always shown ticked and locked.
                        if (!l.Row.Tickable) { l.Toggle.IsEnabled = false; l.Toggle.IsChecked = true; continue; }
                        // Held means ticked only because the closure of other ticks pulls it in;
                        // such a row is locked so it cannot appear unticked while it would still
                        // install.
                        bool held = !l.Mine && shown.Contains(l.Row.Unit);
                        l.Toggle.IsEnabled = !held && !applying;
                        l.Toggle.IsChecked = l.Mine || held;
                        string by;
                        if (held && requiredBy.TryGetValue(l.Row.Unit, out by)) l.Note.Text = "Required by " + Who(by);
                        else if (held && tickedWith.TryGetValue(l.Row.Unit, out by)) l.Note.Text = "Updated with " + Who(by) + ", which it runs on";
                        else l.Note.Text = l.Usual;
                        l.Note.Visibility = l.Note.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                    }

                    long bytes = 0;
                    bool installs = false, updates = false;
                    foreach (var unit in shown)
                    {
                        var row = plan.RowOf(unit);
                        // Orphans, installed units and everything in a legacy catalog count as
                        // updates; the rest as installs, which picks the button's verb.
                        if (unit.StartsWith(OrphanPrefix) || plan.IsInstalled(unit) || plan.Catalog.Legacy) updates = true; else installs = true;
                        // Size comes from the row, else from the catalog's packed size, else
                        // counts as 0; the button shows no size when the total is 0.
                        bytes += row != null ? row.Bytes : (plan.Catalog.ByKey.ContainsKey(unit) ? plan.Catalog.ByKey[unit].Packed : 0);
                    }
                    string verb = installs && updates ? "Install and update"
                        : installs ? "Install"
                        : updates ? "Update"
                        : plan.Rows.Any(r => r.Kind == RowKind.Update || r.Kind == RowKind.Required) ? "Update"
                        : "Install";
                    update.Content = bytes > 0 ? verb + " (" + Size(bytes) + ")" : verb;
                    update.IsEnabled = shown.Count > 0 && !applying;
                    if (selectAll != null)
                    {
                        var open = Choosable();
                        selectAll.Visibility = open.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                        // The label says what the button will do, not what it has done.
                        selectAll.Content = open.Count > 0 && open.All(l => l.Mine) ? "Select none" : "Select all";
                        selectAll.IsEnabled = !applying;
                    }
                }
                finally { settling = false; }
            }

            // The lines the person is asked about: new, updated or missing, and not locked by
            // anything else. Shared by Settle and the button behind it.
            private List<Line> Choosable()
            {
                // Rows locked by Held, and orphan or required rows, are left out, so Select all
                // never touches what the person is not asked about.
                return lines.Where(l => l.Row.Tickable && l.Row.Held.Length == 0 &&
                    (l.Row.Kind == RowKind.New || l.Row.Kind == RowKind.Add || l.Row.Kind == RowKind.Update))
                    .ToList();
            }

            public void SelectAll()
            {
                if (applying) return;
                var open = Choosable();
                if (open.Count == 0) return;
                // Ticks what is OFFERED, not only what is installed: the first use is a machine
                // with nothing on it yet, and there "update" is the wrong word for the whole list.
                bool all = open.All(l => l.Mine);
                // If every choosable line is already ticked this unticks them all, otherwise it
                // ticks them all, matching the button's label.
                foreach (var l in open) l.Mine = !all;
                // The missing ones sit in the fold: open it when selecting, so the ticks the person
                // just made are visible.
                if (!all && moreFold != null) moreFold.IsChecked = true;
                Settle();
                Tell("select " + (all ? "none" : "all") + ": " + string.Join(", ", open.Select(l => l.Row.Unit)));
            }

            private void Start()
            {
                if (applying) return;
                // Only the person's own ticks are passed on; the closure adds the rest, and
                // Install receives the same picks.
                var picked = lines.Where(l => l.Row.Tickable && l.Mine).Select(l => l.Row.Unit).ToList();
                var units = Closure(plan, picked, null, null);
                // Nothing to install means no job is started and the window is left unchanged.
                if (units.Count == 0) return;

                // Off the window's thread, and the window stays alive until the install has finished.
                applying = true;
                before = plan;
                chosen = picked;
                foreach (var l in lines) l.Toggle.IsEnabled = false;
                update.IsEnabled = false;
                update.Visibility = Visibility.Collapsed;
                if (selectAll != null) selectAll.Visibility = Visibility.Collapsed;
                // The model packs button is hidden while this runs; its handler refuses it too.
                if (models != null) models.Visibility = Visibility.Collapsed;
                later.Content = "Cancel";
                bar.Value = 0; bar.Visibility = Visibility.Visible;

                status.Foreground = Brush("Soft");
                // Stated up front, where the person is looking, rather than announced midway
                // through while their Tab focus can be on a button that then goes away.
                status.Text = "Starting...";
                shown = null;
                Working(units, null);
                Tell("started: " + string.Join(", ", units));
                Note("installing", null, Listed(units), null);
                job = new Job { Wait = true };
                // The thread captures this job and plan, so a later replacement of the fields
                // cannot change what this install reports into.
                var current = job; var from = plan;
                new Thread(() =>
                {
                    // Cancellation and failure are recorded on the job rather than thrown, since
                    // nothing on the window's thread waits on this thread.
                    try { Updater.Install(target, server, args, from, picked, current); current.State = "done"; }
                    catch (OperationCanceledException) { current.State = "cancelled"; }
                    catch (Exception ex) { current.Error = ex.Message; current.State = "failed"; }
                }) { IsBackground = true }.Start();
                // Tick reads the job's state every 200 ms.
                timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
                timer.Tick += (s, e) => Tick();
                timer.Start();
            }
        }
    }
}
