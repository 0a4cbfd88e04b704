using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalteRen
{
    /// <summary>
    /// The universal installer's window, on ModelWindow's pages: the licence, the folder, the model
    /// packs, the research models when the package offers any, then installing and done.
    /// </summary>
    internal sealed class UniversalWindow : ModelWindow
    {
        /// <summary>
        /// The page showing: 0 licence, 1 folder, 2 model packs, 3 research models. Back shows
        /// current - 1.
        /// </summary>
        private int current;
        private bool accepted, nuke = true;
        /// <summary>
        /// The folder starts at an existing install when Installer.Existing() finds one. An empty
        /// models folder means the install itself.
        /// </summary>
        private string folder = Installer.Existing() ?? Program.DefaultTarget, modelsFolder = "", researchFolder = "";
        // The model packs ticked when the model page was left; null until then.
        private string[] picked;
        // The Nuke, GPU and Python warnings, found once when the folder page first shows.
        private string warnings;
        /// <summary>
        /// An empty list means there is no page 3, and page 2's Next reads "Install".
        /// </summary>
        private readonly List<Dictionary<string, object>> research;
        private readonly HashSet<string> researchPicked = new HashSet<string>();

        public UniversalWindow(Args args) : base(null, UniversalSetup.Catalog, args, true)
        {
            Window.Title = "LANDALIO Tools Setup";
            // Entries of the research list that are not dictionaries are dropped.
            research = J.A(J.D(Embedded.Meta, "research"), "models").OfType<Dictionary<string, object>>().ToList();
            // Back does nothing while installing or once finished, and never goes before the
            // licence.
            Back.Click += delegate { if (!Working && !Finished && current > 0) Show(current - 1); };
            Next.Click += delegate { Forward(); };
            Show(0);
        }

        /// <summary>
        /// A check box whose ticking and unticking are passed to set.
        /// </summary>
        private CheckBox Tick(string text, bool value, Action<bool> set)
        {
            CheckBox box = new CheckBox { Content = text, IsChecked = value, Foreground = (Brush)Window.FindResource("Text"), Margin = new Thickness(0, 8, 0, 8) };
            box.Checked += delegate { set(true); };
            box.Unchecked += delegate { set(false); };
            return box;
        }

        /// <summary>
        /// set gets the text on every keystroke, so the field holds what is typed even when the
        /// page is left by Back.
        /// </summary>
        private TextBox Box(string text, Action<string> set)
        {
            TextBox box = new TextBox { Text = text, Style = (Style)Window.FindResource("Input"), Margin = new Thickness(0, 0, 0, 12) };
            box.TextChanged += delegate { set(box.Text); };
            return box;
        }

        /// <summary>
        /// Builds page n from what was chosen so far; --snapshot poses a page with it.
        /// </summary>
        public void Show(int n)
        {
            // Each call rebuilds the page from the fields, so coming back to a page shows what was
            // chosen before.
            current = n;
            Status.Text = "";
            Back.Visibility = n > 0 ? Visibility.Visible : Visibility.Collapsed;
            Next.Content = "Next";
            // Next is enabled by default; the licence page then holds it to the tick.
            Next.IsEnabled = true;
            if (n == 0)
            {
                StackPanel page = Page("Licence", "Read the licence of LANDALIO Tools, and tick to accept it.");
                page.Children.Add(new TextBox { Text = J.S(Embedded.Meta, "eula"), IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 240,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Style = (Style)Window.FindResource("Input") });
                // Ticking enables Next at once, without rebuilding the page.
                page.Children.Add(Tick("I accept the licence", accepted, delegate(bool v) { accepted = v; Next.IsEnabled = v; }));
                Next.IsEnabled = accepted;
            }
            else if (n == 1)
            {
                StackPanel page = Page("Install folder", "LANDALIO Tools installs into this folder.");
                page.Children.Add(Box(folder, delegate(string v) { folder = v; }));
                page.Children.Add(Tick("Set up Nuke to load LANDALIO Tools", nuke, delegate(bool v) { nuke = v; }));
                page.Children.Add(Text("Models folder, optional: a folder a studio's computers share keeps the AI models once for all of them. Empty means this install.", "Body"));
                page.Children.Add(Box(modelsFolder, delegate(string v) { modelsFolder = v; }));
                // Found only on the first visit; later visits to the folder page reuse the text.
                if (warnings == null)
                    warnings = string.Join("\n\n", new[] { Installer.NukeWarning(), Installer.GpuWarning(), Installer.PythonWarning() }.Where(w => w != null));
                if (warnings.Length > 0) page.Children.Add(Text(warnings, "Body"));
            }
            else if (n == 2)
            {
                StackPanel page = Page("Model packs", "The AI tools need their model packs. Tick the ones to download; LANDALIO Update adds or removes them later.");
                ModelChoices(page, null, modelsFolder);
                // picked is null on the first visit, so ModelChoices' own ticks stand. Afterwards
                // only enabled boxes are set from it; disabled ones keep what ModelChoices gave
                // them.
                if (picked != null)
                    foreach (var check in Checks.Where(c => c.Value.IsEnabled)) check.Value.IsChecked = picked.Contains(check.Key);
                // Without research models, page 2 is the last page before installing.
                if (research.Count == 0) Next.Content = "Install";
            }
            else
            {
                StackPanel page = Page("Research models", "Made by their authors, not part of LANDALIO Tools, for non-commercial research only. Each ticked one downloads from its authors.");
                foreach (Dictionary<string, object> model in research)
                {
                    string key = J.S(model, "key");
                    page.Children.Add(Tick(J.S(model, "short") + " by " + J.S(model, "authors"), researchPicked.Contains(key),
                        delegate(bool v) { if (v) researchPicked.Add(key); else researchPicked.Remove(key); }));
                    // Only the first two items of each licence entry are shown, joined by ": ".
                    page.Children.Add(Text("Licences: " + string.Join("; ", J.A(model, "licences").Select(o => string.Join(": ", ((object[])o).Take(2)))), "Body"));
                }
                page.Children.Add(Text("Folder for the research models:", "Body"));
                page.Children.Add(Box(researchFolder, delegate(string v) { researchFolder = v; }));
                Next.Content = "Install";
            }
        }

        private void Forward()
        {
            // After installing, Next reads "Close".
            if (Finished) { Window.Close(); return; }
            // While installing, Next asks the job to stop instead of moving on.
            if (Working) { Job.Cancel = true; return; }
            // Without the licence accepted, Next does nothing on page 0.
            if (current == 0 && accepted) Show(1);
            else if (current == 1)
            {
                string problem = CheckFolder();
                // A problem keeps the folder page and is shown in the status line.
                if (problem != null) Status.Text = problem; else Show(2);
            }
            else if (current == 2)
            {
                // Taken when page 2 is left, so the ticks come back after going to page 3 and
                // back.
                picked = Checks.Where(c => c.Value.IsChecked == true).Select(c => c.Key).ToArray();
                if (research.Count > 0) Show(3); else Install();
            }
            else if (current == 3)
            {
                // A research folder is needed, and must be a full path, only when a research model
                // is ticked.
                if (researchPicked.Count > 0 && !Path.IsPathRooted(researchFolder.Trim())) Status.Text = "Type a full folder path for the research models.";
                else Install();
            }
        }

        // The reason the folders cannot take the install, or null.
        private string CheckFolder()
        {
            // Any exception from resolving or checking the folders becomes the message shown.
            try
            {
                string note;
                string target = Installer.Resolve(folder, out note);
                string tooLong = Installer.TooLong(target);
                if (tooLong != null) return tooLong;
                Updater.CheckModelsFolder(modelsFolder, target);
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        private void Install()
        {
            // The choices are copied before the work starts, so the work uses them as they are
            // now. A blank models field becomes null, meaning the install itself.
            string target = folder, models = modelsFolder.Trim().Length > 0 ? modelsFolder : null, into = researchFolder.Trim();
            string[] chosen = picked;
            bool setup = nuke;
            // Research models install in the package's order, not the order they were ticked.
            var ticked = research.Where(m => researchPicked.Contains(J.S(m, "key"))).ToList();
            Back.Visibility = Visibility.Collapsed;
            RunWork(delegate
                {
                    UniversalSetup.Install(target, chosen, setup, Args, Job, models);
                    // Research models install only after the main install, all into the one
                    // research folder.
                    foreach (Dictionary<string, object> model in ticked) ResearchInstall.Install(model, into, Job);
                },
                delegate
                {
                    // Finished makes the next press of Next close the window.
                    Finished = true;
                    Page("LANDALIO Tools is installed", "Start Nuke (close it first if it is open): the tools are under Nodes > LANDALIO.");
                    Next.Content = "Close";
                });
        }
    }
}
