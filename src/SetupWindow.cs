/*
 * Runs a five-page install wizard: welcome, licence acceptance, folder choice, copying, and done.
 * The Next button drives the wizard through Next(), and Show() switches which page is visible. On
 * the folder page, CheckFolder() decides whether installing may start. StartCopy() resolves the
 * folder and proves it can be written to, then starts an Unpack on a background thread. A
 * DispatcherTimer then polls that Unpack through Tick() until it reports done, cancelled or
 * failed. The fields current and copy are shared by every handler, and the handlers use them to
 * ignore clicks that do not belong to the visible page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Markup;
using System.Windows.Threading;

namespace CalteRen {
// The step-by-step installer.
internal sealed class SetupWindow {
    public readonly Window Window;

    /// <summary>
    /// Filled from the elements named Page0 to Page4, and indexed by the same number that current
    /// holds.
    /// </summary>
    private readonly FrameworkElement[] pages = new FrameworkElement[5];
    private readonly Button next;
    private readonly Button back;
    private readonly TextBlock status;
    private readonly TextBlock copyLine;
    private readonly TextBlock copyFile;
    private readonly TextBlock spaceText;
    private readonly TextBlock otherText;
    private readonly TextBlock doneText;
    private readonly TextBox folderBox;
    private readonly ToggleButton acceptChip;
    private readonly ToggleButton nukeChip;
    private readonly ProgressBar bar;
    private readonly string nukeWarning = Installer.NukeWarning();
    private readonly string pythonWarning = Installer.PythonWarning();
    /// <summary>
    /// Written once by the background thread started in the constructor and read on the UI thread,
    /// so readers copy it into a local before testing it for null.
    /// </summary>
    private volatile string gpuWarning;     // checked in the background; null = nothing to say
    /// <summary>
    /// Index of the visible page; the event handlers test it so that a change made on a hidden page
    /// does nothing.
    /// </summary>
    private int current;
    /// <summary>
    /// The running or finished copy, or null before the first install; Tick keeps it only after a
    /// successful copy.
    /// </summary>
    private Unpack copy;
    private DispatcherTimer timer;
    /// <summary>
    /// Folder resolved by StartCopy; Tick uses it for the done text and for Installer.Complete.
    /// </summary>
    private string target;
    private string recoveredNote;
    private string folderNote;

    /// <summary>
    /// Returns null when the name is missing or the element has another type, and callers use the
    /// result without checking, so the XAML must contain every name asked for.
    /// </summary>
    private T Find<T>(string name) where T : class { return Window.FindName(name) as T; }

    public SetupWindow() {
        Window = (Window)Program.LoadXaml("setup.xaml");

        for (int i = 0; i < 5; i++) pages[i] = Find<FrameworkElement>("Page" + i);
        next = Find<Button>("NextButton");
        back = Find<Button>("BackButton");
        status = Find<TextBlock>("Status");
        copyLine = Find<TextBlock>("CopyLine");
        copyFile = Find<TextBlock>("CopyFile");
        spaceText = Find<TextBlock>("SpaceText");
        otherText = Find<TextBlock>("OtherText");
        doneText = Find<TextBlock>("DoneText");
        folderBox = Find<TextBox>("FolderBox");
        acceptChip = Find<ToggleButton>("AcceptChip");
        nukeChip = Find<ToggleButton>("NukeChip");
        bar = Find<ProgressBar>("Bar");

        Find<Image>("Mark").Source = Program.Picture("mark.png");
        Find<Image>("Logo").Source = Program.Picture("logo.png");
        Window.Icon = Program.Picture("icon.png");
        Find<TextBlock>("VersionText").Text = Installer.Version();
        string title = Installer.Title();
        Window.Title = title + " Setup";
        Find<TextBlock>("WelcomeTitle").Text = "Welcome to " + title;
        Find<TextBlock>("DoneTitle").Text = title + " is installed";
        // The welcome text is replaced only when the package carries a non-empty title.
        if (Installer.Package.Title.Length > 0)
            Find<TextBlock>("WelcomeBody").Text =
                "One pack of LANDALIO Tools, Nuke plugins. It installs into the LANDALIO Tools folder and appears in Nuke under Nodes > LANDALIO. Other LANDALIO packs install into the same folder, side by side, and share one LANDALIO menu.";

        // The EULA is read from the file beside the installer.
        string eulaPath = Path.Combine(Program.ExeDir, "EULA.txt");
        Find<TextBox>("EulaBox").Text = File.Exists(eulaPath) ? File.ReadAllText(eulaPath)
            : "EULA.txt is missing beside the installer.";

        // Starts from the folder that Installer.Existing reports, or from the default path when it
        // reports null.
        folderBox.Text = Installer.Existing() ?? @"C:\LANDALIO Tools";
        var folderList = Find<WrapPanel>("Folders");
        foreach (string line in Installer.Folders()) {
            var tag = new Border();
            tag.Style = (Style)Window.FindResource("Tag");
            tag.Child = new TextBlock { Text = line, Foreground = (Brush)Window.FindResource("Text") };
            folderList.Children.Add(tag);
        }
        // The disk-space figure is rounded up to whole gigabytes: an Installed size of 3.2e9 bytes
        // shows as 4 GB.
        Find<TextBlock>("Needs").Text = string.Format(
            "Windows 10 or 11; Nuke, NukeX, Nuke Studio or Nuke Indie {1} (not Nuke Non-commercial, which allows no plug-ins); for the AI and simulation tools, an NVIDIA RTX 20, 30, 40 or 50 series card (or RTX professional) with driver {2} or newer; and {0:N0} GB of disk space.",
            Math.Ceiling(Installer.Package.Installed / 1e9), Program.NukeRange, Program.MinimumDriver);

        // Only page 1 reacts to the checkbox; Show(1) reads its state again when the page is
        // entered.
        acceptChip.Checked += delegate { if (current == 1) next.IsEnabled = true; };
        acceptChip.Unchecked += delegate { if (current == 1) next.IsEnabled = false; };
        folderBox.TextChanged += delegate { if (current == 2) CheckFolder(); };
        Find<Button>("BrowseButton").Click += delegate { Browse(); };
        // Back works only on pages 1 and 2, the same pages where Show makes it visible.
        back.Click += delegate { if (current == 1 || current == 2) Show(current - 1); };
        next.Click += delegate { Next(); };
        Find<Button>("MinButton").Click += delegate { Window.WindowState = WindowState.Minimized; };
        Find<Button>("CloseButton").Click += delegate { Close(); };
        Find<FrameworkElement>("TitleBar").MouseLeftButtonDown += delegate { Window.DragMove(); };
        // While a copy is working, closing only asks the copy to stop and keeps the window open.
        // Tick then returns to the folder page, and closing again succeeds.
        Window.Closing += delegate(object s, System.ComponentModel.CancelEventArgs e) {
            if (copy != null && copy.State == "working") { copy.Cancel = true; e.Cancel = true; }
        };

        // Checked in the background; the folder page is refreshed when a warning arrives.
        new Thread(delegate() {
            gpuWarning = Installer.GpuWarning();
            if (gpuWarning != null)
                Window.Dispatcher.BeginInvoke((Action)delegate() { if (current == 2) CheckFolder(); });
        }) { IsBackground = true }.Start();
        Show(0);
    }

    /// <summary>
    /// Shows a page filled with fixed display values instead of live state; no copy is started.
    /// </summary>
    public void Pose(int page) {
        Show(page);
        if (page == 1) {
            acceptChip.IsChecked = true;
            next.IsEnabled = true;
        }
        if (page == 3) {
            // The bar uses a 0 to 1000 scale, as in Tick, so 420 shows as 42 percent.
            bar.Value = 420;
            long total = Installer.Package.Installed;
            copyLine.Text = string.Format("{0:N1} of {1:N1} GB  (42%)", total * 0.42 / 1e9, total / 1e9);
            copyFile.Text = @"ofx\LANDALIOAiMatte.ofx.bundle\Contents\Win64\python\Lib\site-packages\torch\lib\torch_cuda.dll";
        }
        if (page == 4)
            doneText.Text = @"Installed in C:\LANDALIO Tools. Start Nuke (close it first if it is open): the tools are under Nodes > LANDALIO.";
    }

    private void Show(int n) {
        current = n;
        for (int i = 0; i < pages.Length; i++)
            pages[i].Visibility = i == n ? Visibility.Visible : Visibility.Collapsed;
        back.Visibility = (n == 1 || n == 2) ? Visibility.Visible : Visibility.Collapsed;
        // Every page change re-enables Next and clears the status line, so any status message must
        // be set after Show.
        next.IsEnabled = true;
        status.Text = "";
        switch (n) {
            case 0: next.Content = "Next"; break;
            case 1: next.Content = "Next"; next.IsEnabled = acceptChip.IsChecked == true; break;
            case 2: next.Content = "Install"; CheckFolder(); break;
            case 3: next.Content = "Cancel"; break;
            case 4: next.Content = "Finish"; break;
        }
    }

    /// <summary>
    /// Returns -1 when the drive cannot be read, so the free-space test in CheckFolder fails.
    /// </summary>
    private static double FreeBytes(string folder) {
        try { return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(folder))).AvailableFreeSpace; }
        catch { return -1; }
    }

    // The path is only usable when it is a real absolute path with room for
    // the install on its drive.
    private bool CheckFolder() {
        string folder = folderBox.Text.Trim();
        // Empty and relative paths are rejected before Resolve is called.
        if (folder.Length == 0 || !Path.IsPathRooted(folder)) {
            spaceText.Text = "Type or browse to a full folder path.";
            spaceText.Foreground = (Brush)Window.FindResource("Bad");
            otherText.Visibility = Visibility.Collapsed;
            return false;
        }
        string resolved;
        // Resolve may rewrite the folder and set resolved to a note that is shown below the space
        // line; its exceptions become the message shown on the page.
        try { folder = Installer.Resolve(folder, out resolved); }
        catch (Exception e) {
            spaceText.Text = e.Message;
            spaceText.Foreground = (Brush)Window.FindResource("Bad");
            otherText.Visibility = Visibility.Collapsed;
            return false;
        }
        double free = FreeBytes(folder);
        double needed = Unpack.Needs(Installer.Package, folder);
        // Requires a 2 percent margin: a 10 GB install needs at least 10.2 GB free.
        bool ok = free >= needed * 1.02;
        spaceText.Text = string.Format("{0:N1} GB free there, {1:N1} GB needed.", free / 1e9, needed / 1e9)
            + (resolved != null ? "\n" + resolved : "");
        string tooLong = Installer.TooLong(folder);
        // A too-long path replaces the space text entirely and makes the folder unusable, whatever
        // the free space is.
        if (tooLong != null) { ok = false; spaceText.Text = tooLong; }
        spaceText.Foreground = (Brush)Window.FindResource(ok ? "Good" : "Bad");
        var warnings = new List<string>();
        if (nukeWarning != null) warnings.Add(nukeWarning);
        string gpu = gpuWarning;
        if (gpu != null) warnings.Add(gpu);
        if (pythonWarning != null) warnings.Add(pythonWarning);
        var duplicates = Installer.OtherLandalio(folder);
        if (duplicates.Count > 0)
            warnings.Add("Another copy of LANDALIO plugins is already given to Nuke here:\n  "
                + string.Join("\n  ", duplicates) + "\nTwo copies of the same plugin confuse Nuke. Untick the option above, or remove the other copy first.");
        otherText.Text = string.Join("\n\n", warnings);
        otherText.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        return ok;
    }

    private void Browse() {
        // The chosen folder gets "LANDALIO Tools" appended: picking D:\Apps gives D:\Apps\LANDALIO
        // Tools. Setting the box text fires TextChanged, which re-checks the folder.
        using (var d = new System.Windows.Forms.FolderBrowserDialog()) {
            d.Description = "Install LANDALIO Tools in";
            d.SelectedPath = folderBox.Text;
            if (d.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                folderBox.Text = Path.Combine(d.SelectedPath, "LANDALIO Tools");
        }
    }

    private void Next() {
        switch (current) {
            case 0: Show(1); break;
            case 1: Show(2); break;
            case 2:
                // The folder is checked again at the moment of clicking, because free space can
                // change after the last check.
                if (CheckFolder()) StartCopy();
                else status.Text = "Choose a folder with enough room first.";
                break;
            case 3:
                // Cancelling only raises the flag; Tick notices when the state changes and moves
                // the wizard on.
                if (copy != null) copy.Cancel = true;
                status.Text = "Stopping...";
                break;
            case 4: Window.Close(); break;
        }
    }

    private void Close() {
        // The title-bar cross must never abandon a copy half-way through.
        if (copy != null && copy.State == "working") { copy.Cancel = true; }
        else Window.Close();
    }

    private void StartCopy() {
        // Each failure below leaves the wizard on the folder page with the reason in the status
        // line, before any copying starts.
        try { target = Installer.Resolve(folderBox.Text, out folderNote); }
        catch (Exception e) { status.Text = e.Message; return; }
        try {
            Directory.CreateDirectory(target);
            // Writing and deleting a probe file proves the account can write to the folder before
            // anything else is changed there.
            string probe = Path.Combine(target, ".landalio-write-test");
            File.WriteAllText(probe, "x"); File.Delete(probe);
            Installer.MarkAsLandalio(target);
        } catch (Exception e) { status.Text = "Windows does not let this account write there (" + e.Message + "). Choose another folder."; return; }
        // The recovery note is kept for the done page, where it is added to the text.
        try { string recovery = Updater.BeforeInstall(target); recoveredNote = recovery != null ? "Before installing: " + recovery + "." : null; }
        catch (Exception e) { status.Text = e.Message; return; }
        Show(3);
        copyLine.Text = "Reading the package...";
        // The worker thread is a background thread, so it does not keep the process alive after
        // the window closes.
        copy = new Unpack(Installer.Package, target);
        new Thread(copy.Run) { IsBackground = true }.Start();
        // The bar and text are refreshed five times a second; the copy thread never touches the
        // UI.
        timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(200) };
        timer.Tick += delegate { Tick(); };
        timer.Start();
    }

    private void Tick() {
        // Done is read with Interlocked because the copy thread writes it. An empty package counts
        // as fully done, so it cannot divide by zero.
        double done = Interlocked.Read(ref copy.Done);
        double progress = copy.Total > 0 ? done / copy.Total : 1;
        // With 1.3e9 of 5.2e9 bytes done, progress is 0.25 and the bar shows 250; the clamp keeps
        // the bar at 1000 or below.
        bar.Value = Math.Min(1000, 1000 * progress);
        copyLine.Text = string.Format("{0:N1} of {1:N1} GB  ({2:P0})", done / 1e9, copy.Total / 1e9, progress);
        copyFile.Text = copy.Current;
        // The timer is stopped at the first tick that finds any state other than working, so the
        // outcome is handled once.
        if (copy.State == "working") return;
        timer.Stop();
        if (copy.State == "done") {
            try {
                bool addToNuke = nukeChip.IsChecked == true;
                // Unlock runs even when Complete throws; each of the three outcome branches calls
                // it exactly once.
                try { Installer.Complete(target, addToNuke); } finally { Updater.Unlock(); }
                doneText.Text = addToNuke
                    ? "Installed in " + target + ". Start Nuke (close it first if it is open): the tools are under Nodes > LANDALIO."
                    : "Installed in " + target + ". Nuke was not told about it: add " + target + @"\nuke to NUKE_PATH and " + target + @"\ofx to OFX_PLUGIN_PATH.";
                if (nukeWarning != null) doneText.Text += "\n\n" + nukeWarning;
                string gpu = gpuWarning;
                if (gpu != null) doneText.Text += "\n\n" + gpu;
                if (pythonWarning != null) doneText.Text += "\n\n" + pythonWarning;
                if (recoveredNote != null) doneText.Text += "\n\n" + recoveredNote;
                if (folderNote != null) doneText.Text += "\n\n" + folderNote;
                if (Installer.Notes.Count > 0) doneText.Text += "\n\n" + string.Join("\n", Installer.Notes);
                Show(4);
            } catch (Exception e) {
                // Back on the folder page, so installing again can retry; the files are in place.
                Show(2);
                status.Text = "The files are installed, but Nuke could not be set up: " + e.Message;
            }
        } else if (copy.State == "cancelled") {
            // Cancelling leaves the copied files in place; the message tells the user that
            // installing again replaces them.
            Updater.Unlock();
            Show(2);
            status.Text = "Cancelled. What was installed is still in " + target + ": installing again replaces it.";
        } else {
            Updater.Unlock();
            Show(2);
            status.Text = "Installing failed: " + copy.Error;
        }
        // Only a finished copy is kept, so Close and Closing see a state other than working and
        // let the window close. Otherwise copy is cleared and the next install creates a new
        // Unpack.
        copy = copy.State == "done" ? copy : null;
    }
}

}
