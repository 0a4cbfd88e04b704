/*
 * Builds a wizard-style WPF window from a loaded XAML layout. Unless it is created for the
 * installer, it fills the window with a model-pack page: checkboxes choose packs to add or remove,
 * and a button switches to a models-folder page. Pages replace one another by clearing the shared
 * Host grid, so every Page call throws away the previous content. The Next handler reads what
 * earlier steps left behind: a non-null folderBox means it moves the models, otherwise it compares
 * the Checks boxes with the installed plan. Long steps go through RunWork, where a dispatcher
 * timer polls the shared Updater.Job while Working and Finished decide what Next, Close and window
 * closing do.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalteRen
{
    /// <summary>
    /// Holds the controls found in the XAML and the state shared by the Next handler, the page
    /// builders and RunWork; Result is the exit code set when work ends: 0 done, 1 failed, 2
    /// cancelled.
    /// </summary>
    internal class ModelWindow
    {
        public readonly Window Window;
        protected readonly Button Next, Back;
        protected readonly TextBlock Status;
        protected readonly Grid Host;
        protected readonly Args Args;
        protected readonly Catalog Catalog;
        protected readonly string Target;
        /// <summary>
        /// Replaced by every RunWork call; the worker thread and the timer both read and write it,
        /// and the close handlers set its Cancel flag.
        /// </summary>
        protected Updater.Job Job;
        public int Result;
        /// <summary>
        /// Working is true from the start of RunWork until the timer sees a state other than
        /// "working"; Finished turns the Next button into a plain close.
        /// </summary>
        protected bool Working, Finished;
        /// <summary>
        /// Null until FolderPage runs; once it is set, the Next handler moves the models folder
        /// instead of applying pack choices.
        /// </summary>
        private TextBox folderBox;

        protected T Find<T>(string name) where T : class
        {
            // Returns null when the name is missing or names another element type, so the chained
            // calls in the constructor rely on the XAML defining each name.
            return Window.FindName(name) as T;
        }

        protected TextBlock Text(string value, string style = "Body")
        {
            // FindResource throws if the style key is missing from the window resources; every
            // text gets a 12-unit bottom margin.
            return new TextBlock { Text = value, Style = (Style)Window.FindResource(style), Margin = new Thickness(0, 0, 0, 12) };
        }

        protected Button Button(string value, Action action)
        {
            Button button = new Button { Content = value, Style = (Style)Window.FindResource("Quiet"), Margin = new Thickness(0, 4, 12, 8) };
            // Wraps the plain Action so callers need not write a RoutedEventHandler.
            button.Click += delegate { action(); };
            return button;
        }

        protected StackPanel Page(string heading, string body)
        {
            // Clearing Host drops the previous page and its controls; only references kept in
            // fields, such as folderBox, survive.
            Host.Children.Clear();
            StackPanel panel = new StackPanel();
            panel.Children.Add(Text(heading, "Title"));
            // An empty body adds no second block, so only the heading shows.
            if (body.Length > 0) panel.Children.Add(Text(body, "Body"));
            // The ScrollViewer lets a long pack list scroll inside the fixed window.
            Host.Children.Add(new ScrollViewer { Content = panel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            return panel;
        }

        /// <summary>
        /// Maps each listed model unit key to its checkbox; ModelChoices rebuilds it and the Next
        /// handler reads it to work out additions and removals.
        /// </summary>
        protected readonly System.Collections.Generic.Dictionary<string, CheckBox> Checks = new System.Collections.Generic.Dictionary<string, CheckBox>();

        public ModelWindow(string target, Catalog catalog, Args args, bool installer = false)
        {
            Target = target; Catalog = catalog; Args = args;
            Window = (Window)Program.LoadXaml("setup.xaml");
            // Page0 is used only to reach its parent grid, which is emptied and becomes the host
            // for every generated page.
            Host = (Grid)Find<FrameworkElement>("Page0").Parent;
            Host.Children.Clear();
            Next = Find<Button>("NextButton");
            Back = Find<Button>("BackButton");
            Status = Find<TextBlock>("Status");
            Find<Image>("Mark").Source = Program.Picture("mark.png");
            Window.Icon = Program.Picture("icon.png");
            Find<TextBlock>("VersionText").Text = catalog.Version + (UpdateKeys.Testing ? "  TEST BUILD" : "");
            Find<FrameworkElement>("TitleBar").MouseLeftButtonDown += delegate { Window.DragMove(); };
            Find<Button>("MinButton").Click += delegate { Window.WindowState = WindowState.Minimized; };
            // While work runs, the close button only asks for cancellation; the RunWork timer then
            // shows the cancelled page.
            Find<Button>("CloseButton").Click += delegate { if (Working) { if (Job != null) Job.Cancel = true; } else { Window.Close(); } };
            // Vetoing the close while Working means a system close also becomes a cancel request,
            // and the worker thread is never abandoned mid-step.
            Window.Closing += delegate(object sender, CancelEventArgs e) { if (Working) { if (Job != null) Job.Cancel = true; e.Cancel = true; } };
            // For the installer the constructor stops after wiring the window chrome, leaving Host
            // empty and Next without a handler.
            if (installer) return;
            Window.Title = "LANDALIO Update - Model packs";
            Back.Visibility = Visibility.Collapsed;
            StackPanel page = Page("Model packs",
                "Choose models to add or remove. Shared engines and weights stay while another installed pack needs them.");
            // A null folder means the models live inside the install itself.
            string folder = Updater.ModelsFolder(target);
            page.Children.Add(Text("Models folder: " + (folder == null ? "in this install" : folder), "Body"));
            page.Children.Add(Button("Change models folder", FolderPage));
            ModelChoices(page, target);
            Next.Content = "Apply changes";
            Next.Click += delegate
            {
                if (Finished) { Window.Close(); return; }
                if (Working) { Job.Cancel = true; return; }
                if (folderBox != null)
                {
                    // Ignores case and trailing slashes, so "D:\Models\" and "d:\models" match and
                    // nothing moves; an empty box matches a null current folder.
                    if (string.Equals(folderBox.Text.Trim().TrimEnd('\\', '/'),
                            (Updater.ModelsFolder(target) ?? "").TrimEnd('\\', '/'),
                            StringComparison.OrdinalIgnoreCase))
                    {
                        Finished = true;
                        string current = Updater.ModelsFolder(target);
                        Page("Models folder unchanged", "The AI models stay " + (current == null ? "in this install" : "in " + current) + ". Nothing was moved or downloaded.");
                        Next.Content = "Close";
                        return;
                    }
                    // Copied into a local so the background work never touches the TextBox, which
                    // belongs to the UI thread.
                    string chosen = folderBox.Text;
                    RunWork(delegate { Updater.MoveModels(target, Updater.ModelServer(target, args), catalog, chosen, Job, args); },
                        delegate
                        {
                            Finished = true;
                            Page("Models folder set", "AI models: " + (Updater.ModelsFolder(target) ?? "in this install") +
                                ". Restart Nuke to use them from there.");
                            Next.Content = "Close";
                        });
                    return;
                }
                UpdatePlan plan = Updater.ModelPlan(target, catalog);
                // add holds every ticked key, even ones already installed; remove holds only
                // unticked keys the plan reports installed. Example: A installed and ticked, B
                // ticked, C installed and unticked, D unticked gives add A,B and remove C.
                string[] add = Checks.Where(p => p.Value.IsChecked == true).Select(p => p.Key).ToArray();
                string[] remove = Checks.Where(p => p.Value.IsChecked != true && plan.IsInstalled(p.Key)).Select(p => p.Key).ToArray();
                RunWork(delegate { Updater.ModelWork(target, catalog, add, remove, Job, args); },
                    delegate
                    {
                        Finished = true;
                        Page("Models updated", "Return to Nuke and retry the operation. If an engine was replaced, restart Nuke first.");
                        Next.Content = "Close";
                    });
            };
        }

        /// <summary>
        /// Swaps the pack page for a path box prefilled with the current folder, empty when the
        /// models live in the install, and relabels Next.
        /// </summary>
        internal void FolderPage()
        {
            StackPanel page = Page("Models folder",
                "Where the AI models are kept. A studio can name one folder on its server, the same on every computer: the models are then stored once for all of them. "
                + "The model packs installed here move there. Empty means this install. Close this window to keep the models where they are.");
            folderBox = new TextBox { Text = Updater.ModelsFolder(Target) ?? "", Style = (Style)Window.FindResource("Input") };
            page.Children.Add(folderBox);
            page.Children.Add(Button("Pick a folder...", delegate
            {
                // Opens the Windows Forms folder picker at the typed path; only an OK result
                // overwrites the box.
                using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog { Description = "The folder for the LANDALIO models (on this computer or the studio's server)", SelectedPath = folderBox.Text })
                {
                    if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK) folderBox.Text = dialog.SelectedPath;
                }
            }));
            Next.Content = "Move models";
        }

        protected void ModelChoices(StackPanel page, string target, string folder = null)
        {
            Checks.Clear();
            // With no target there is no install plan, so only what the given folder holds counts
            // as present.
            UpdatePlan plan = target == null ? null : Updater.ModelPlan(target, Catalog);
            // Opened in any install, the engines and weights in the models folder count as installed here.
            var shared = Updater.ScanModelsFolder(target == null ? folder : Updater.ModelsFolder(target), Catalog);
            if (shared.Count > 0)
                page.Children.Add(Text("Already in the models folder, nothing to download: " + string.Join(", ",
                    Catalog.Units.Where(u => shared.ContainsKey(u.Key)).Select(u => u.Name)) + ".", "Body"));
            foreach (Unit unit in Catalog.Units.Where(u => u.Kind == "models" && !u.Hidden))
            {
                bool local = shared.ContainsKey(unit.Key);
                CheckBox box = new CheckBox { Content = unit.Name + "  -  " + (local ? "already in the models folder" : Updater.Size(unit.Packed)), Foreground = (Brush)Window.FindResource("Text"), Margin = new Thickness(0, 8, 0, 8), FontSize = 15 };
                // The initial tick comes from the folder or the plan; then the add and remove
                // arguments override it, remove last, so a key named in both ends unticked.
                // Folder-held boxes ignore both and stay ticked and disabled.
                box.IsChecked = local || (plan != null && plan.IsInstalled(unit.Key));
                if (!local && Updater.Names(Args.Get("add")).Contains(unit.Key)) box.IsChecked = true;
                if (!local && Updater.Names(Args.Get("remove")).Contains(unit.Key)) box.IsChecked = false;
                box.IsEnabled = !local;
                Checks[unit.Key] = box;
                page.Children.Add(box);
            }
            TextBlock total = Text("", "Body");
            page.Children.Add(total);
            // Expands the ticked keys with ModelClosure, drops keys already ready in the install
            // or present in the folder, then sums Packed for the download and RoomBound for the
            // free space. Example: a ticked pack whose runtime is already in the folder counts
            // only the pack's own size.
            Action update = delegate
            {
                List<Unit> selected = Updater.ModelClosure(Catalog, Checks.Where(p => p.Value.IsChecked == true).Select(p => p.Key))
                    .Where(k => (plan == null || !Updater.Ready(target, plan, k)) && !shared.ContainsKey(k)).Select(k => Catalog.ByKey[k]).ToList();
                total.Text = (selected.Count == 0 ? "No download needed." : "Download up to " + Updater.Size(selected.Sum(u => u.Packed)) + "; allow up to " + Updater.Size(Updater.RoomBound(selected)) + " free for installation.") + "\n" +
                    string.Join("\n", selected.Where(u => u.Kind == "runtime" || u.Hidden).Select(u => u.Name + ": " + Updater.Size(u.Packed) + " (shared, downloaded once)"));
            };
            // Both tick and untick refresh the total, and the direct call shows it before any
            // click.
            foreach (CheckBox box in Checks.Values) box.Checked += delegate { update(); };
            foreach (CheckBox box in Checks.Values) box.Unchecked += delegate { update(); };
            update();
        }

        // Runs a blocking install step off the UI thread, keeping the wait visible on the page.
        protected void RunWork(Action work, Action success)
        {
            // A fresh Job per run means the timer never sees an earlier run's state or error.
            Working = true; Job = new Updater.Job();
            Job.Wait = true;
            Next.Content = "Cancel"; Back.IsEnabled = false;
            StackPanel page = Page("Installing", "You can leave this window open while the download completes.");
            ProgressBar bar = new ProgressBar { Maximum = 1000 };
            page.Children.Add(bar);
            TextBlock line = Text("", "Body");
            page.Children.Add(line);
            Brush soft = line.Foreground;
            // Polls on the UI thread every 200 ms; the worker thread only writes Job fields, and
            // this tick is the only place the controls change.
            DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
            timer.Tick += delegate
            {
                string waiting = Job.Waiting;
                // A Waiting message takes priority and shows in the accent colour; otherwise the
                // current step shows in the line's original brush, saved above.
                line.Text = waiting ?? Job.Current;
                line.Foreground = waiting != null ? (Brush)Window.FindResource("Accent") : soft;
                // Scaled to 0..1000: Done 300 of Total 1200 gives 250; Math.Min caps an overshoot
                // and a zero Total shows an empty bar.
                bar.Value = Job.Total > 0 ? Math.Min(1000, (double)1000 * Job.Done / Job.Total) : 0;
                if (Job.State == "working") return;
                timer.Stop();
                Working = false; Back.IsEnabled = true;
                // "done" sets Result 0 and hands the page to success; "cancelled" gives 2 and any
                // other state 1, both showing the job error and setting Finished so Next closes.
                if (Job.State == "done") { Result = 0; success(); }
                else { Finished = true; Result = Job.State == "cancelled" ? 2 : 1; Page(Job.State == "cancelled" ? "Download cancelled" : "Could not finish", Job.Error + "\nCompleted download chunks are kept. Run LANDALIO Update to retry."); Next.Content = "Close"; }
            };
            timer.Start();
            // A background thread does not keep the process alive after the window closes;
            // OperationCanceledException becomes "cancelled", and any other exception is recorded,
            // reported and becomes "failed".
            new System.Threading.Thread(delegate()
            {
                try { work(); Job.State = "done"; }
                catch (OperationCanceledException) { Job.State = "cancelled"; }
                catch (Exception error) { Job.Error = error.Message; Program.Report(Args, "FAIL: " + error.Message); Job.State = "failed"; }
            }) { IsBackground = true }.Start();
        }
    }
}
