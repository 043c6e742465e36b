/*
 * Hosts open PDFs as reorderable tabs and runs the menu commands for printing, password changes,
 * splitting, merging, compression, rotation, OCR conversion and update checks against the selected
 * tab's file or files picked in dialogs. Most tool commands gather every input on the UI thread
 * (passwords, ranges, output paths) and only then hand a closure to RunToolAsync, which runs it on
 * a worker thread behind a cancellable ProgressWindow and shows one result or error message. The
 * last folder used, recent files, window bounds and cached update details are kept in App.Settings
 * and saved right after each change. A 1.5 second timer plus tab selection and close events keep
 * the status bar in step with the selected tab.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using GreenPDF.Services;
using GreenPDF.Views;
using GreenPDF.Windows;

namespace GreenPDF;

public partial class MainWindow : Window
{
    /// <summary>
    /// Routed command with the name and text "Quit", owned by MainWindow.
    /// </summary>
    public static readonly RoutedUICommand QuitCommand = new("Quit", "Quit", typeof(MainWindow));

    /// <summary>
    /// Starting folder for the open, save and folder dialogs; it is persisted under "last_dir" each
    /// time it changes.
    /// </summary>
    private string   _lastDir;
    /// <summary>
    /// Pointer position in Tabs coordinates at the left press, used to measure how far the pointer
    /// has moved before a drag reorders anything.
    /// </summary>
    private Point    _dragStart;
    /// <summary>
    /// Set while the print dialog is showing, so a second print request returns at once instead of
    /// stacking another modal dialog.
    /// </summary>
    private bool     _printDialogOpen;
    /// <summary>
    /// Index of the tab being dragged, or -1 when no drag is in progress.
    /// </summary>
    private int      _dragIndex = -1;
    /// <summary>
    /// Newest version known to be available, either loaded from cached settings at startup or set
    /// by a check; the update dialog opens only when this is not null.
    /// </summary>
    private UpdateInfo _pendingUpdate;
    /// <summary>
    /// Seconds in one day (86,400), the minimum gap between automatic update checks.
    /// </summary>
    private const int UpdateCheckIntervalSec = 24 * 60 * 60;
    /// <summary>
    /// Polls the selected tab so page and zoom in the status bar follow the viewer even without tab
    /// events.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new();

    public MainWindow()
    {
        // The XAML must be loaded first, because each line below uses named elements such as Tabs,
        // EmptyLabel and AutoUpdateItem.
        InitializeComponent();

        // One settings object is captured here and used again by the Closed handler below, which
        // saves the window bounds.
        var settings = App.Settings;
        // Without a saved folder, dialogs start in the user's profile folder.
        _lastDir = settings.GetString("last_dir",
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));

        // Fill the recent-files menu and show the empty-state label before any tab can exist.
        UpdateRecentFilesMenu();
        UpdateEmptyState();
        // Switching tabs changes what the status bar describes, so it is refreshed at once rather
        // than waiting for the next timer tick.
        Tabs.SelectionChanged += (_, _) => { UpdateEmptyState(); _ = RefreshStatusAsync(); };
        // The menu check mark only mirrors the stored setting; AutoUpdate_Click writes it back.
        AutoUpdateItem.IsChecked = settings.GetBool("auto_update_check", false);
        Loaded += (_, _) =>
        {
            // Update checking waits for Loaded, since it may show the badge or message boxes owned
            // by this window.
            InitUpdateBadge();
            // Starts App.GetWebView2EnvironmentAsync without awaiting it, so the window does not
            // block while it runs.
            _ = App.GetWebView2EnvironmentAsync();
        };

        // custom title bar icon
        try
        {
            // The icon file sits beside the executable; if it is missing or cannot be decoded the
            // window keeps its default icon.
            string icon = Path.Combine(AppContext.BaseDirectory, "icon_app.ico");
            if (File.Exists(icon))
                Icon = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(icon));
        }
        catch { /* icon is optional */ }

        // tab dragging + middle-click close
        Tabs.PreviewMouseLeftButtonDown += Tabs_MouseDown;
        // Left press records the drag start and move performs the reorder; both are Preview events
        // so they run before the tab header handles the click.
        Tabs.PreviewMouseMove += Tabs_MouseMove;
        // A middle click anywhere inside a tab header closes that tab; Handled stops the click
        // from also selecting it.
        Tabs.PreviewMouseDown += (s, e) =>
        {
            if (e.MiddleButton == MouseButtonState.Pressed)
            {
                // OriginalSource is usually a text or border element inside the header, so the
                // visual tree is walked upward to reach the TabItem.
                TabItem tab = FindTabItem(e.OriginalSource as DependencyObject);
                if (tab != null) { CloseTab(tab); e.Handled = true; }
            }
        };

        // A refresh every 1.5 seconds keeps page and zoom current without an event from the
        // viewer.
        _statusTimer.Interval = TimeSpan.FromMilliseconds(1500);
        // The handler awaits the refresh so errors stay inside RefreshStatusAsync, which catches
        // them itself.
        _statusTimer.Tick += async (_, _) => await RefreshStatusAsync();
        _statusTimer.Start();
        // The renderer label is set once from the "disable_gpu" setting; ResetPreferences_Click
        // asks for a restart and does not update it.
        UpdateStatusMode();

        // NaN is the default so that a missing value can be told apart from a real coordinate of
        // 0.
        double wx = settings.Get<double>("win_x", double.NaN);
        double wy = settings.Get<double>("win_y", double.NaN);
        double ww = settings.Get<double>("win_w", double.NaN);
        double wh = settings.Get<double>("win_h", double.NaN);
        // Saved bounds are used only if all four exist, the size is at least 201 by 151, and the
        // window lies within the virtual screen with 40 pixels of slack on each side; e.g. a
        // window saved on a monitor that has since been unplugged fails this test and opens at the
        // default position instead.
        if (!double.IsNaN(wx) && !double.IsNaN(wy) && ww > 200 && wh > 150
            && wx >= SystemParameters.VirtualScreenLeft - 40
            && wy >= SystemParameters.VirtualScreenTop - 40
            && wx + ww <= SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth + 40
            && wy + wh <= SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight + 40)
        {
            // Manual startup location is needed, otherwise WPF would ignore Left and Top.
            WindowStartupLocation = WindowStartupLocation.Manual;
            Left = wx; Top = wy; Width = ww; Height = wh;
        }
        // Maximized is applied after the bounds so that restoring the window returns it to the
        // saved normal-size rectangle.
        if (settings.GetBool("win_max", false))
            WindowState = WindowState.Maximized;

        // Bounds are saved only in the Normal state, so closing while maximized or minimized keeps
        // the last normal-size rectangle instead of overwriting it with screen-filling or
        // minimized values.
        Closed += (_, _) =>
        {
            if (WindowState == WindowState.Normal)
            {
                // In the Normal state Left, Top, Width and Height hold the window's actual
                // rectangle.
                settings.Set("win_x", Left); settings.Set("win_y", Top);
                settings.Set("win_w", Width); settings.Set("win_h", Height);
            }
            settings.Set("win_max", WindowState == WindowState.Maximized);
            // One Save writes the bounds and the maximized flag together.
            settings.Save();
        };
    }

    // ---------------------------------------------------------------- tabs

    private PdfViewerTab CurrentTab => Tabs.SelectedContent as PdfViewerTab;

    /// <summary>
    /// Opens the file in a new tab even if it is already open elsewhere, selects it, then records
    /// it as recent. A missing file shows a warning and changes no state.
    /// </summary>
    public void OpenPdfTab(string path)
    {
        // Recent-file entries and dropped paths may point at files that no longer exist, so the
        // check comes before any tab is made.
        if (!File.Exists(path))
        {
            MessageBox.Show($"File not found:\n{path}", "Open PDF", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The folder is remembered before the tab is built, so it is updated even if loading in
        // the viewer later fails.
        UpdateLastDir(path);

        var viewer = new PdfViewerTab();
        // The viewer's own print request goes through the same guarded dialog as the File menu.
        viewer.PrintRequested += (_, _) => ShowPrintDialog(viewer);

        // The full path is stored in ToolTip, and the tab context menu later uses it to find this
        // tab again.
        var tab = new TabItem
        {
            Header      = Path.GetFileName(path),
            Content     = viewer,
            ToolTip     = path,
            ContextMenu = BuildTabContextMenu(path),
        };
        // The tab is added and selected before loading starts, so the user sees the viewer while
        // the document loads.
        Tabs.Items.Add(tab);
        Tabs.SelectedItem = tab;

        // Called after the tab is in the tree, so the viewer is loaded into the window before it
        // opens the file.
        viewer.OpenPdfPath(path);
        AddRecentFile(path);
        UpdateEmptyState();
    }

    /// <summary>
    /// Removes one tab and brings the empty-state label and the status bar up to date.
    /// </summary>
    private void CloseTab(TabItem tab)
    {
        // Cleanup is started without waiting, so the tab disappears at once while the viewer
        // releases its resources.
        if (tab.Content is PdfViewerTab viewer) viewer.CleanupAsync();
        Tabs.Items.Remove(tab);
        UpdateEmptyState();
        _ = RefreshStatusAsync();
    }

    /// <summary>
    /// Builds a per-tab menu whose items capture the tab's path; Close and Close Other Tabs find
    /// their tab by matching that path against each tab's ToolTip, so with one file open in two
    /// tabs the first matching tab is the one affected.
    /// </summary>
    private ContextMenu BuildTabContextMenu(string path)
    {
        var menu = new ContextMenu();

        // Local helper that adds a menu item whose Click runs the given action.
        void Item(string header, Action act)
        {
            var m = new MenuItem { Header = header };
            m.Click += (_, _) => act();
            menu.Items.Add(m);
        }

        Item("Close", () =>
        {
            // If no tab matches any more, nothing is closed.
            TabItem tab = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.ToolTip as string == path);
            if (tab != null) CloseTab(tab);
        });
        Item("Close Other Tabs", () =>
        {
            // If no tab matches, keep is null and every tab is closed.
            TabItem keep = Tabs.Items.OfType<TabItem>().FirstOrDefault(t => t.ToolTip as string == path);
            // ToList takes a snapshot, because CloseTab removes items from the collection being
            // looped over.
            foreach (var tab in Tabs.Items.OfType<TabItem>().ToList())
                if (tab != keep) CloseTab(tab);
        });
        Item("Close All Tabs", () =>
        {
            // Snapshot taken for the same reason as in Close Other Tabs.
            foreach (var tab in Tabs.Items.OfType<TabItem>().ToList()) CloseTab(tab);
        });
        menu.Items.Add(new Separator());
        Item("Copy Path", () => Clipboard.SetText(path));
        // Explorer opens the containing folder with this file selected; the quotes keep paths with
        // spaces intact.
        Item("Open Containing Folder", () =>
            Process.Start("explorer.exe", $"/select,\"{path}\""));

        return menu;
    }

    /// <summary>
    /// The tab strip and the "no document" label swap visibility, so exactly one of them shows.
    /// </summary>
    private void UpdateEmptyState()
    {
        bool hasTabs = Tabs.Items.Count > 0;
        Tabs.Visibility       = hasTabs ? Visibility.Visible : Visibility.Collapsed;
        EmptyLabel.Visibility = hasTabs ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Runs on every left press in the tab area: a press on a tab's close button closes it, a press
    /// elsewhere on a tab arms a possible drag.
    /// </summary>
    private void Tabs_MouseDown(object sender, MouseButtonEventArgs e)
    {
        TabItem tab = FindTabItem(e.OriginalSource as DependencyObject);
        // Reset first, so a press outside any tab or on a close button never leaves an old drag
        // armed.
        _dragIndex = -1;
        if (tab == null) return;
        // Checked here because this Preview handler runs before the close button would get the
        // click.
        if (FindCloseButton(e.OriginalSource as DependencyObject) != null)
        {
            CloseTab(tab);
            return;
        }
        // Remembers which tab was pressed and where; Tabs_MouseMove does nothing until the pointer
        // moves far enough.
        _dragIndex = Tabs.Items.IndexOf(tab);
        _dragStart = e.GetPosition(Tabs);
    }

    /// <summary>
    /// While the left button is held after pressing a tab, moving over another tab moves the
    /// dragged tab to that tab's index.
    /// </summary>
    private void Tabs_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed || _dragIndex < 0) return;
        Point p = e.GetPosition(Tabs);
        // An 8-pixel dead zone on both axes keeps a plain click with slight hand movement from
        // reordering tabs.
        if (Math.Abs(p.X - _dragStart.X) < 8 && Math.Abs(p.Y - _dragStart.Y) < 8) return;

        // The tab under the pointer decides the new index, so the dragged tab jumps into place as
        // it passes over each neighbour.
        TabItem tab = FindTabItem(e.OriginalSource as DependencyObject);
        if (tab == null) return;
        int newIndex = Tabs.Items.IndexOf(tab);
        // Moving within the dragged tab itself, or over anything that is not in the list, changes
        // nothing.
        if (newIndex < 0 || newIndex == _dragIndex) return;

        // The item is taken out and put back in at the new index; e.g. dragging index 0 over index
        // 2 in three tabs yields order 1, 2, 0.
        object item = Tabs.Items[_dragIndex];
        Tabs.Items.RemoveAt(_dragIndex);
        Tabs.Items.Insert(newIndex, item);
        // Tracking the new index lets one continued drag pass over several tabs in a row.
        _dragIndex = newIndex;
        // Removing the item can move the selection, so the dragged tab is selected again.
        Tabs.SelectedItem = item;
    }

    /// <summary>
    /// Walks from the hit element up through visual parents; returns null if no TabItem is found
    /// before the root.
    /// </summary>
    private static TabItem FindTabItem(DependencyObject d)
    {
        while (d != null)
        {
            if (d is TabItem t) return t;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    /// <summary>
    /// Same upward walk, but it looks for a Button named "CloseBtn" inside the tab header template.
    /// </summary>
    private static Button FindCloseButton(DependencyObject d)
    {
        while (d != null)
        {
            if (d is Button b && b.Name == "CloseBtn") return b;
            d = VisualTreeHelper.GetParent(d);
        }
        return null;
    }

    // ---------------------------------------------------------------- drag & drop

    protected override void OnDragOver(DragEventArgs e)
    {
        // Accepts the drag as a copy if at least one dropped path ends in ".pdf", in any letter
        // case.
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        e.Effects = files != null && files.Any(f => f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    protected override void OnDrop(DragEventArgs e)
    {
        // Only the ".pdf" paths in a mixed drop are opened, each in its own tab, in drop order;
        // other files are skipped.
        var files = e.Data.GetData(DataFormats.FileDrop) as string[];
        if (files != null)
            foreach (var f in files)
                if (f.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                    OpenPdfTab(f);
        e.Handled = true;
    }

    // ---------------------------------------------------------------- state

    private void UpdateLastDir(string path)
    {
        // GetDirectoryName returns null for a root path, in which case the previous folder is
        // kept.
        string dir = Path.GetDirectoryName(path) ?? _lastDir;
        _lastDir = dir;
        App.Settings.Set("last_dir", dir);
        App.Settings.Save();
    }

    /// <summary>
    /// Stores a folder chosen directly, whereas UpdateLastDir takes a file path.
    /// </summary>
    private void SetLastDir(string dir)
    {
        _lastDir = dir;
        App.Settings.Set("last_dir", dir);
        App.Settings.Save();
    }

    /// <summary>
    /// Moves the path to the front of the list and keeps at most 10 entries; e.g. a path already at
    /// position 5 moves to position 1, and an 11th distinct file pushes out the oldest.
    /// </summary>
    private void AddRecentFile(string path)
    {
        var s  = App.Settings;
        // The ?? covers a stored value of null, so a missing or empty list both start fresh.
        var list = s.Get<List<string>>("recent_files", new()) ?? new();
        list.Remove(path);
        list.Insert(0, path);
        list = list.Take(10).ToList();
        s.Set("recent_files", list);
        s.Save();
        UpdateRecentFilesMenu();
    }

    /// <summary>
    /// Rebuilds the menu from settings each time, so it always matches the stored list.
    /// </summary>
    private void UpdateRecentFilesMenu()
    {
        RecentFilesMenu.Items.Clear();
        var files = App.Settings.Get<List<string>>("recent_files", new()) ?? new();

        // An empty list shows one disabled placeholder and no Clear item.
        if (files.Count == 0)
        {
            RecentFilesMenu.Items.Add(new MenuItem { Header = "(No Recent Files)", IsEnabled = false });
            return;
        }
        foreach (var path in files)
        {
            var item = new MenuItem { Header = path };
            string p = path;
            item.Click += (_, _) => OpenPdfTab(p);
            RecentFilesMenu.Items.Add(item);
        }
        RecentFilesMenu.Items.Add(new Separator());
        var clear = new MenuItem { Header = "Clear Recent Files" };
        // Clearing stores an empty list and rebuilds the menu, which then shows the placeholder.
        clear.Click += (_, _) =>
        {
            App.Settings.Set("recent_files", new List<string>());
            App.Settings.Save();
            UpdateRecentFilesMenu();
        };
        RecentFilesMenu.Items.Add(clear);
    }

    // ---------------------------------------------------------------- helpers

    private string CurrentPdfPath()
    {
        // Returns null when no tab is selected, its viewer has no path, or the file has been
        // removed since it was opened; tool commands treat null as "no PDF loaded".
        var tab = CurrentTab;
        return tab?.PdfPath != null && File.Exists(tab.PdfPath) ? tab.PdfPath : null;
    }

    /// <summary>
    /// Paths of every tab, in tab order, that have a loaded path and still exist on disk.
    /// </summary>
    public List<string> GetOpenPdfPaths() =>
        Tabs.Items.OfType<TabItem>()
            .Select(t => (t.Content as PdfViewerTab)?.PdfPath)
            .Where(p => p != null && File.Exists(p))
            .Cast<string>().ToList();

    /// <summary>
    /// Returns null for an unencrypted file; for an encrypted one, returns whatever the prompt
    /// returns (null on cancel). The password is not checked here; a wrong one surfaces later as
    /// PdfPasswordException.
    /// </summary>
    private string AskPasswordIfEncrypted(string path, string title)
    {
        if (!PdfToolsService.IsEncrypted(path)) return null;
        return SimpleInputWindow.AskPassword(this, "Password Required", "Enter PDF password:");
    }

    // ---------------------------------------------------------------- status bar

    private void UpdateStatusMode()
    {
        StatusMode.Text = App.Settings.GetBool("disable_gpu", false)
            ? "Renderer: Software" : "Renderer: GPU";
    }

    /// <summary>
    /// Shows name, size, page and zoom for the selected tab, or clears every field when there is no
    /// existing file.
    /// </summary>
    private async Task RefreshStatusAsync()
    {
        var tab = CurrentTab;
        if (tab?.PdfPath == null || !File.Exists(tab.PdfPath))
        {
            StatusFile.Text = "No document";
            StatusFile.ToolTip = null;
            StatusPage.Text = StatusZoom.Text = StatusSize.Text = "";
            return;
        }
        StatusFile.Text = Path.GetFileName(tab.PdfPath);
        StatusFile.ToolTip = tab.PdfPath;
        // Size is read fresh each refresh; if the file cannot be read the size is left blank and
        // the other fields still update.
        try { StatusSize.Text = FormatSize(new FileInfo(tab.PdfPath).Length); } catch { StatusSize.Text = ""; }
        try
        {
            // A tab switch during these awaits starts a newer refresh, so the values are written
            // only if this tab is still the current one.
            int cur   = await tab.GetCurrentPageAsync();
            // The three values are read one after another from the viewer.
            int total = await tab.GetTotalPagesAsync();
            string zoom = await tab.GetZoomTextAsync();
            if (tab != CurrentTab) return;
            // A total of 0 means the page count is not yet known, so the page text stays blank
            // rather than showing "Page 0 / 0".
            StatusPage.Text = total > 0 ? $"Page {cur} / {total}" : "";
            StatusZoom.Text = zoom;
        }
        catch { }
    }

    /// <summary>
    /// Picks the largest binary unit the value reaches, with one decimal place; e.g. 1,572,864
    /// bytes is 1.5 MB and 900 bytes is "900 B".
    /// </summary>
    private static string FormatSize(long b)
        => b >= 1 << 30 ? $"{b / (double)(1 << 30):F1} GB"
         : b >= 1 << 20 ? $"{b / (double)(1 << 20):F1} MB"
         : b >= 1 << 10 ? $"{b / (double)(1 << 10):F1} KB"
         : $"{b} B";

    // ---------------------------------------------------------------- tab management

    private void CloseCurrentTab_Click(object sender, RoutedEventArgs e)
    {
        if (Tabs.SelectedItem is TabItem tab) CloseTab(tab);
    }

    private void CloseAllTabs_Click(object sender, RoutedEventArgs e)
    {
        // Snapshot taken because CloseTab removes items during the loop.
        foreach (var tab in Tabs.Items.OfType<TabItem>().ToList()) CloseTab(tab);
    }

    private void NextTab_Click(object sender, RoutedEventArgs e) => CycleTab(1);
    private void PrevTab_Click(object sender, RoutedEventArgs e) => CycleTab(-1);
    /// <summary>
    /// Moves the selection by delta and wraps at both ends; with fewer than two tabs it does
    /// nothing.
    /// </summary>
    private void CycleTab(int delta)
    {
        int count = Tabs.Items.Count;
        if (count < 2) return;
        // Adding count before the second modulo keeps the result non-negative; e.g. 3 tabs, index
        // 0, delta -1 gives ((-1 % 3) + 3) % 3 = 2.
        Tabs.SelectedIndex = ((Tabs.SelectedIndex + delta) % count + count) % count;
    }

    // ---------------------------------------------------------------- file menu

    private void AutoUpdate_Click(object sender, RoutedEventArgs e)
    {
        // IsChecked has already toggled when Click fires, so the stored value is the new state.
        App.Settings.Set("auto_update_check", AutoUpdateItem.IsChecked);
        App.Settings.Save();
    }

    private void OpenPdf_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open PDF Files", Filter = "PDF Files (*.pdf)|*.pdf",
            InitialDirectory = _lastDir, Multiselect = true,
        };
        // Each chosen file opens in its own tab, in the order the dialog returns them.
        if (dlg.ShowDialog() == true)
            foreach (var f in dlg.FileNames) OpenPdfTab(f);
    }

    private void PrintMenu_Click(object sender, RoutedEventArgs e)
    {
        // Only needs a selected tab; ShowPrintDialog itself checks that the file exists.
        var tab = CurrentTab;
        if (tab == null) { MessageBox.Show("No PDF open.", "Print", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        ShowPrintDialog(tab);
    }

    private void SaveCopy_Click(object sender, RoutedEventArgs e)
    {
        // Copies the file on disk as it is; no in-viewer state is written.
        string path = CurrentPdfPath();
        if (path == null) { MessageBox.Show("No PDF loaded.", "Save a Copy", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var save = new SaveFileDialog
        {
            Title = "Save a Copy", Filter = "PDF Files (*.pdf)|*.pdf",
            FileName = path, InitialDirectory = _lastDir,
        };
        if (save.ShowDialog() != true) return;
        // Full paths are compared so relative forms of the same path still count as equal; copying
        // a file onto itself is refused.
        if (Path.GetFullPath(save.FileName) == Path.GetFullPath(path))
        { MessageBox.Show("Choose a different name — cannot overwrite the open file.", "Save a Copy", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        try
        {
            // Overwrite is allowed, since the save dialog has already had the user pick this name.
            File.Copy(path, save.FileName, true);
            UpdateLastDir(save.FileName);
            MessageBox.Show($"Copy saved to:\n{save.FileName}", "Save a Copy");
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Save failed:\n{ex.Message}", "Save a Copy", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        string path = CurrentPdfPath();
        if (path == null) { MessageBox.Show("No PDF open.", "Open Containing Folder", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        Process.Start("explorer.exe", $"/select,\"{path}\"");
    }

    /// <summary>
    /// Collects the new passwords and permissions, asks for the current password if the file is
    /// already encrypted, then writes an encrypted copy to a new file on a worker thread.
    /// </summary>
    private void SetPassword_Click(object sender, RoutedEventArgs e)
    {
        string path = CurrentPdfPath();
        if (path == null) { MessageBox.Show("No PDF loaded.", "Set Password", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var pwdWin = new PasswordProtectWindow { Owner = this };
        if (pwdWin.ShowDialog() != true) return;

        string newPw = pwdWin.UserPassword, ownerPw = pwdWin.OwnerPassword;
        var perms = pwdWin.Permissions;
        string oldPw = null;
        // Without the current password an already encrypted file cannot be re-encrypted, so
        // cancelling this prompt cancels the whole command.
        if (PdfToolsService.IsEncrypted(path))
        {
            oldPw = SimpleInputWindow.AskPassword(this, "Password Required", "Enter current PDF password:");
            if (oldPw == null) return;
        }

        var save = new SaveFileDialog { Title = "Save PDF with Password", Filter = "PDF Files (*.pdf)|*.pdf", FileName = path };
        if (save.ShowDialog() != true) return;
        // The output must differ from the source file.
        if (Path.GetFullPath(save.FileName) == Path.GetFullPath(path))
        { MessageBox.Show("Output file cannot overwrite the original file.", "Set Password", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // SetPassword returns nothing, so the lambda returns 0 to fit RunToolAsync's result type,
        // and the success text ignores it.
        RunToolAsync("Set Password",
            p => { PdfToolsService.SetPassword(path, save.FileName, newPw, oldPw, p, ownerPw, perms); return 0; },
            _ => $"Password set. PDF saved as:\n{save.FileName}");
    }

    private void RemovePassword_Click(object sender, RoutedEventArgs e)
    {
        string path = CurrentPdfPath();
        if (path == null) { MessageBox.Show("No PDF loaded.", "Remove Password", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // An unencrypted file is rejected before any password is asked for.
        if (!PdfToolsService.IsEncrypted(path))
        { MessageBox.Show("This PDF is not encrypted.", "Remove Password"); return; }

        string pw = SimpleInputWindow.AskPassword(this, "Remove Password", "Enter current PDF password:");
        // Both cancel (null) and an empty entry end the command.
        if (string.IsNullOrEmpty(pw))
        { MessageBox.Show("No password entered. Operation canceled.", "Remove Password"); return; }

        var save = new SaveFileDialog { Title = "Save PDF without Password", Filter = "PDF Files (*.pdf)|*.pdf", FileName = path };
        if (save.ShowDialog() != true) return;
        if (Path.GetFullPath(save.FileName) == Path.GetFullPath(path))
        { MessageBox.Show("Output file cannot overwrite the original file.", "Remove Password", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // A wrong password is reported by RunToolAsync when PdfPasswordException is thrown on the
        // worker thread.
        RunToolAsync("Remove Password",
            p => { PdfToolsService.RemovePassword(path, save.FileName, pw, p); return 0; },
            _ => $"Password removed. PDF saved as:\n{save.FileName}");
    }

    private void ResetPreferences_Click(object sender, RoutedEventArgs e)
    {
        // Shows the current rendering mode so the user sees what the reset will clear.
        string mode = App.Settings.GetBool("disable_gpu", false) ? "Software (no GPU)" : "GPU (hardware rendering)";
        if (MessageBox.Show($"Current mode: {mode}\n\nReset preferences will remove all settings (including rendering mode).\n\nContinue reset?",
                "Reset Preferences", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            return;
        // Reset reports false when there was nothing to remove; this window keeps its current
        // values until the restart.
        if (SettingsService.Reset())
            MessageBox.Show("Preferences have been reset. Restart the application for changes to take effect.", "Reset Preferences");
        else
            MessageBox.Show("No preferences to reset.", "Reset Preferences");
    }

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Guards against opening the print dialog twice, fetches the viewer's current page, and shows
    /// the modal CustomPrintWindow.
    /// </summary>
    private async void ShowPrintDialog(PdfViewerTab viewer)
    {
        string path = viewer.PdfPath;
        if (path == null || !File.Exists(path))
        { MessageBox.Show("No PDF file is currently open.", "Print", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        // Returns quietly so a repeated request does not show a second dialog.
        if (_printDialogOpen) return;

        // The current page is passed to the dialog, which receives the file path and this page
        // number.
        int currentPage = await viewer.GetCurrentPageAsync();
        var dialog = new CustomPrintWindow(path, currentPage) { Owner = this };
        _printDialogOpen = true;
        // finally clears the flag even if the dialog throws, so printing is not blocked for the
        // rest of the session.
        try { dialog.ShowDialog(); }
        finally { _printDialogOpen = false; }
    }

    // ---------------------------------------------------------------- PDF tools

    private async void RunToolAsync<T>(string title, Func<Action<int, int>, T> work, Func<T, string> onSuccess)
    {
        var progress = new ProgressWindow(title) { Owner = this };
        progress.Show();
        try
        {
            // The token passed to Task.Run only stops a task that has not yet started; once
            // running, cancellation is noticed at the next progress report.
            T result = await Task.Run(() =>
                work((done, total) =>
                {
                    // Every progress report first checks the token, so a cancel in the progress
                    // window throws OperationCanceledException out of work at its next callback.
                    progress.Token.ThrowIfCancellationRequested();
                    progress.SetProgress(done, total, $"{title} {done}/{total}...");
                }), progress.Token);
            // The window is closed before the message box, so it does not stay open behind the
            // result.
            progress.Close();
            MessageBox.Show(this, onSuccess(result), title);
        }
        catch (OperationCanceledException)
        {
            progress.Close();
            MessageBox.Show(this, "Operation canceled.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (PdfToolsService.PdfPasswordException)
        {
            progress.Close();
            MessageBox.Show(this, "Incorrect password.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            progress.Close();
            MessageBox.Show(this, $"{title} failed:\n{ex.Message}", title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Reads the page count first to bound the prompt, then splits into files of n pages each in a
    /// chosen folder.
    /// </summary>
    private void SplitEvery_Click(object sender, RoutedEventArgs e)
    {
        string path = CurrentPdfPath();
        if (path == null)
        { MessageBox.Show("No PDF loaded to split.", "Split PDFs", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        string pw = AskPasswordIfEncrypted(path, "Split PDFs");

        int total;
        // The count is read on the UI thread; a wrong password stops the command before any
        // further prompt.
        try { total = PdfToolsService.GetPageCount(path, pw); }
        catch (PdfToolsService.PdfPasswordException)
        { MessageBox.Show("Incorrect password.", "Split PDFs", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        catch (Exception ex)
        { MessageBox.Show($"Failed to open PDF:\n{ex.Message}", "Split PDFs", MessageBoxButton.OK, MessageBoxImage.Error); return; }

        // Prompt for a whole number from 1 to total, defaulting to 1; null means cancel.
        int? n = SimpleInputWindow.AskInt(this, "Split PDFs",
            $"Split every how many pages per file? (1-{total})", 1, 1, total);
        if (n == null) return;

        string dir = PickFolder("Select Output Folder");
        if (dir == null) return;
        // Stored before the work runs, so the folder is remembered even if splitting fails.
        SetLastDir(dir);

        // SplitEvery returns the number of files written, which the success message shows.
        RunToolAsync("Split PDFs",
            p => PdfToolsService.SplitEvery(path, n.Value, dir, pw, p),
            count => $"Successfully split into {count} file(s) in:\n{dir}");
    }

    private void CustomSplit_Click(object sender, RoutedEventArgs e)
    {
        string path = CurrentPdfPath();
        if (path == null)
        { MessageBox.Show("No PDF loaded to split.", "Custom Split", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // The range text is passed on unparsed; SplitRanges interprets it and returns the file
        // count.
        string ranges = SimpleInputWindow.Ask(this, "Custom Split", "Enter page ranges (e.g. 1-3,5,7-9):");
        if (string.IsNullOrWhiteSpace(ranges))
        { MessageBox.Show("No ranges provided. Split canceled.", "Custom Split"); return; }

        // The password is not checked here; a wrong one is reported by RunToolAsync.
        string pw = AskPasswordIfEncrypted(path, "Custom Split");
        string dir = PickFolder("Select Destination Folder");
        if (dir == null) { MessageBox.Show("No destination folder selected. Split canceled.", "Custom Split"); return; }
        SetLastDir(dir);

        RunToolAsync("Custom Split",
            p => PdfToolsService.SplitRanges(path, ranges, dir, pw, p),
            count => $"Successfully split into {count} file(s) in:\n{dir}");
    }

    /// <summary>
    /// Asks for passwords and page counts of every selected file up front, confirms the list, then
    /// merges the files in dialog order into one output.
    /// </summary>
    private void Merge_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select PDFs to Merge", Filter = "PDF Files (*.pdf)|*.pdf",
            InitialDirectory = _lastDir, Multiselect = true,
        };
        // ShowDialog returns true only when at least one file was picked; the length check is a
        // second guard.
        if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;
        UpdateLastDir(dlg.FileNames[0]);

        // Only encrypted files get an entry, keyed by their full path.
        var passwords = new Dictionary<string, string>();
        var summary = new List<string>();
        foreach (var f in dlg.FileNames)
        {
            try
            {
                string pw = null;
                if (PdfToolsService.IsEncrypted(f))
                {
                    pw = SimpleInputWindow.AskPassword(this, "Password Required", $"Enter password for {Path.GetFileName(f)}:");
                    // Any file without a password, or with a wrong or unreadable one, ends the
                    // whole merge; nothing is written.
                    if (pw == null) { MessageBox.Show($"Password is required to merge {Path.GetFileName(f)}.", "Merge PDFs", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                    passwords[f] = pw;
                }
                // Reading the page count here also checks the password before the long-running
                // step.
                int pages = PdfToolsService.GetPageCount(f, pw);
                summary.Add($"{Path.GetFileName(f)}: {pages} pages");
            }
            catch (PdfToolsService.PdfPasswordException)
            { MessageBox.Show($"Incorrect password for {Path.GetFileName(f)}.", "Merge PDFs", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            catch (Exception ex)
            { MessageBox.Show($"Failed to read {Path.GetFileName(f)}:\n{ex.Message}", "Merge PDFs", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        }

        if (MessageBox.Show("Merge the following files?\n\n" + string.Join("\n", summary),
                "Merge PDFs Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        string defaultName = Path.GetFileNameWithoutExtension(dlg.FileNames[0]) + "_merged.pdf";
        var save = new SaveFileDialog { Title = "Save Merged PDF", Filter = "PDF Files (*.pdf)|*.pdf", FileName = Path.Combine(_lastDir, defaultName) };
        if (save.ShowDialog() != true) return;
        // ".pdf" is appended if the chosen name lacks it, and the result is used as the output
        // path.
        string outPath = save.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? save.FileName : save.FileName + ".pdf";
        UpdateLastDir(outPath);

        RunToolAsync("Merge PDFs",
            p => { PdfToolsService.Merge(dlg.FileNames, passwords, outPath, p); return 0; },
            _ => $"Merged {dlg.FileNames.Length} files into:\n{outPath}");
    }

    /// <summary>
    /// Like Merge_Click, but each file is asked for its own page ranges after all passwords are
    /// checked, and warnings from the merge are added to the success message.
    /// </summary>
    private void CustomMerge_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Select PDFs to Custom Merge", Filter = "PDF Files (*.pdf)|*.pdf",
            InitialDirectory = _lastDir, Multiselect = true,
        };
        if (dlg.ShowDialog() != true || dlg.FileNames.Length == 0) return;
        UpdateLastDir(dlg.FileNames[0]);

        // Entries keep dialog order; Pages starts empty and is filled in the second loop.
        var entries = new List<(string Path, string Pages, string Password)>();
        var summary = new List<string>();
        for (int i = 0; i < dlg.FileNames.Length; i++)
        {
            var f = dlg.FileNames[i];
            try
            {
                string pw = null;
                if (PdfToolsService.IsEncrypted(f))
                {
                    pw = SimpleInputWindow.AskPassword(this, "Password Required", $"Enter password for {Path.GetFileName(f)}:");
                    if (pw == null) { MessageBox.Show($"Password is required to merge {Path.GetFileName(f)}.", "Custom Merge", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                }
                int pages = PdfToolsService.GetPageCount(f, pw);
                summary.Add($"{i + 1}: {Path.GetFileName(f)} ({pages} pages)");
                // Pages is a placeholder here; ranges are asked for only after every file has
                // opened, so a bad password fails before any range prompt.
                entries.Add((f, "", pw));
            }
            catch (PdfToolsService.PdfPasswordException)
            { MessageBox.Show($"Incorrect password for {Path.GetFileName(f)}.", "Custom Merge", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            catch (Exception ex)
            { MessageBox.Show($"Failed to read {Path.GetFileName(f)}:\n{ex.Message}", "Custom Merge", MessageBoxButton.OK, MessageBoxImage.Error); return; }
        }

        // Per the prompt, an empty answer means all pages; only cancel (null) ends the command.
        for (int i = 0; i < entries.Count; i++)
        {
            string ranges = SimpleInputWindow.Ask(this, "Custom Merge",
                $"File {i + 1} of {entries.Count}: {Path.GetFileName(entries[i].Path)}\n\nPages to include (e.g. 1-3,5 — leave empty for ALL pages):");
            if (ranges == null) { MessageBox.Show("Custom merge canceled.", "Custom Merge"); return; }
            // Ranges are trimmed so an answer of only spaces becomes empty, the all-pages case.
            entries[i] = (entries[i].Path, ranges.Trim(), entries[i].Password);
        }

        string defaultName = Path.GetFileNameWithoutExtension(dlg.FileNames[0]) + "_merged.pdf";
        var save = new SaveFileDialog { Title = "Save Custom Merged PDF", Filter = "PDF Files (*.pdf)|*.pdf", FileName = Path.Combine(_lastDir, defaultName) };
        if (save.ShowDialog() != true) return;
        string outPath = save.FileName.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? save.FileName : save.FileName + ".pdf";
        UpdateLastDir(outPath);

        // Warnings are collected through a callback during the merge, then added under the success
        // text.
        var warnings = new List<string>();
        RunToolAsync("Custom Merge",
            p => { PdfToolsService.MergeRanges(entries, outPath, w => warnings.Add(w), p); return 0; },
            _ => "Successfully merged custom pages into:\n" + outPath +
                 (warnings.Count > 0 ? "\n\n" + string.Join("\n", warnings) : ""));
    }

    /// <summary>
    /// Writes a compressed copy of the selected PDF to a different file.
    /// </summary>
    private void Compress_Click(object sender, RoutedEventArgs e)
    {
        string path = CurrentPdfPath();
        if (path == null)
        { MessageBox.Show("No PDF loaded to compress.", "Compress PDF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        string pw = AskPasswordIfEncrypted(path, "Compress PDF");
        // The dialog starts with the source path filled in, and choosing that same path is refused
        // below.
        var dlg = new SaveFileDialog { Title = "Save Compressed PDF", Filter = "PDF Files (*.pdf)|*.pdf", FileName = path };
        if (dlg.ShowDialog() != true) return;
        if (Path.GetFullPath(dlg.FileName) == Path.GetFullPath(path))
        { MessageBox.Show("Output file cannot overwrite the original file.", "Compress PDF", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        RunToolAsync("Compress PDF",
            p => { PdfToolsService.Compress(path, dlg.FileName, pw, p); return 0; },
            _ => $"Compressed PDF saved as:\n{dlg.FileName}");
    }

    private void Rotate_Click(object sender, RoutedEventArgs e) => DoRotate(custom: false);
    private void CustomRotate_Click(object sender, RoutedEventArgs e) => DoRotate(custom: true);

    /// <summary>
    /// Shared by plain and custom rotate; custom mode also needs page ranges, parsed against the
    /// document's page count before the output dialog opens.
    /// </summary>
    private void DoRotate(bool custom)
    {
        string path = CurrentPdfPath();
        string title = custom ? "Custom Rotate PDF" : "Rotate PDF";
        if (path == null)
        { MessageBox.Show("No PDF loaded to rotate.", title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        var dlg = new RotateWindow(custom) { Owner = this, Title = title };
        if (dlg.ShowDialog() != true) return;
        // Angle and range text are read once the dialog returns; the angle is also used in the
        // default file name.
        int angle = dlg.SelectedAngle;
        string rangesText = dlg.RangesText;

        string pw = AskPasswordIfEncrypted(path, title);
        // Stays null in plain mode, and null is passed to Rotate as the page list.
        IEnumerable<int> pages = null;
        if (custom)
        {
            if (string.IsNullOrWhiteSpace(rangesText))
            { MessageBox.Show("No page ranges provided. Operation canceled.", title); return; }
            try
            {
                // The page count bounds range parsing; this call also checks the password before
                // any output is chosen.
                int total = PdfToolsService.GetPageCount(path, pw);
                pages = PdfToolsService.ParsePageRanges(rangesText, total);
                // Ranges that contain no valid page end the command here instead of writing an
                // unchanged file.
                if (!pages.Any())
                { MessageBox.Show("No valid pages in the given ranges.", title); return; }
            }
            catch (PdfToolsService.PdfPasswordException)
            { MessageBox.Show("Incorrect password.", title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }
        }

        string baseName = Path.GetFileNameWithoutExtension(path);
        string ext = Path.GetExtension(path);
        // Default name sits beside the source; e.g. "report.pdf" rotated 90 degrees becomes
        // "report_rotate90.pdf", or "report_custom_rotate90.pdf" in custom mode.
        string defaultName = Path.Combine(Path.GetDirectoryName(path),
            custom ? $"{baseName}_custom_rotate{angle}{ext}" : $"{baseName}_rotate{angle}{ext}");

        var save = new SaveFileDialog { Title = "Save Rotated PDF", Filter = "PDF Files (*.pdf)|*.pdf", FileName = defaultName };
        if (save.ShowDialog() != true) return;

        RunToolAsync(title,
            p => { PdfToolsService.Rotate(path, save.FileName, angle, pw, pages, p); return 0; },
            _ => $"Rotated PDF saved as:\n{Path.GetFileName(save.FileName)}");
    }

    /// <summary>
    /// Returns the chosen folder, or null if the dialog is cancelled; it starts in the last folder
    /// used.
    /// </summary>
    private string PickFolder(string title)
    {
        var dlg = new OpenFolderDialog { Title = title, InitialDirectory = _lastDir };
        return dlg.ShowDialog() != true ? null : dlg.FolderName;
    }

    // ---------------------------------------------------------------- OCR

    private void PdfToPdfOcr_Click(object sender, RoutedEventArgs e)   => RunOcrConvert(ConvertService.Kind.PdfOcr);
    /// <summary>
    /// All three map to RunOcrConvert and differ only in the output kind.
    /// </summary>
    private void PdfToDocOcr_Click(object sender, RoutedEventArgs e)   => RunOcrConvert(ConvertService.Kind.Docx);
    private void PdfToExcelOcr_Click(object sender, RoutedEventArgs e) => RunOcrConvert(ConvertService.Kind.Excel);

    /// <summary>
    /// Asks for source and output files, checks that Tesseract can be found, gets a working
    /// password by retrying, then runs ConvertService.ConvertAsync behind a cancellable progress
    /// window.
    /// </summary>
    private async void RunOcrConvert(ConvertService.Kind kind)
    {
        // Title, save filter and name suffix follow the kind; any kind that is not PdfOcr or Docx
        // gets the Excel settings.
        var (title, filter, ext) = kind switch
        {
            ConvertService.Kind.PdfOcr => ("OCR PDF", "PDF Files (*.pdf)|*.pdf", "_ocr.pdf"),
            ConvertService.Kind.Docx   => ("OCR PDF to DOC", "Word Files (*.docx)|*.docx", "_ocr.docx"),
            _                          => ("OCR PDF to Excel", "Excel Files (*.xlsx)|*.xlsx", "_ocr.xlsx"),
        };

        var ofd = new OpenFileDialog { Title = "Choose PDF for " + title, Filter = "PDF Files (*.pdf)|*.pdf", InitialDirectory = _lastDir };
        if (ofd.ShowDialog() != true) return;

        // Default output sits beside the source with the suffix; e.g. "scan.pdf" to Word becomes
        // "scan_ocr.docx".
        string outFile = Path.Combine(Path.GetDirectoryName(ofd.FileName), Path.GetFileNameWithoutExtension(ofd.FileName) + ext);
        var sfd = new SaveFileDialog { Title = "Save " + title + " Result", Filter = filter, FileName = outFile };
        if (sfd.ShowDialog() != true) return;
        UpdateLastDir(ofd.FileName);

        // If Tesseract is not found, the service's message text is shown and no work starts.
        if (!OcrService.TryFindTesseract(out string tesseractExe, out string missing))
        { MessageBox.Show(missing, title, MessageBoxButton.OK, MessageBoxImage.Warning); return; }

        // ask password for encrypted PDFs
        string password = null;
        // First tries with no password; each wrong or missing password prompts again until the
        // count can be read or the user cancels.
        while (true)
        {
            try { PdfRenderService.GetPageCount(ofd.FileName, password); break; }
            catch (PdfRenderService.PdfPasswordException)
            {
                password = SimpleInputWindow.AskPassword(this, "Password Required", "Enter PDF password:");
                if (password == null) return;
            }
            catch (Exception ex)
            { MessageBox.Show($"Failed to open PDF:\n{ex.Message}", title, MessageBoxButton.OK, MessageBoxImage.Error); return; }
        }

        var progress = new ProgressWindow(title) { Owner = this };
        progress.Show();
        // Unlike RunToolAsync, the conversion is awaited directly and gets the cancel token as a
        // parameter.
        try
        {
            await ConvertService.ConvertAsync(
                kind, ofd.FileName, sfd.FileName, tesseractExe,
                (done, total) => progress.SetProgress(done, total, $"Processing page {done}/{total}..."),
                progress.Token, password);
            progress.Close();
            MessageBox.Show($"{title} result successfully saved to:\n{sfd.FileName}", title);
        }
        catch (OperationCanceledException)
        {
            progress.Close();
            MessageBox.Show("Process canceled.", title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex)
        {
            progress.Close();
            MessageBox.Show($"Failed to perform {title}:\n{ex.Message}", title, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ---------------------------------------------------------------- help / updates

    private void About_Click(object sender, RoutedEventArgs e)
        => new AboutWindow { Owner = this }.ShowDialog();

    private void License_Click(object sender, RoutedEventArgs e)
        => new LicenseWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// Shows the badge from cached update details at startup, then starts an automatic check if
    /// enabled and more than a day has passed.
    /// </summary>
    private void InitUpdateBadge()
    {
        string latest = App.Settings.GetString("update_latest", "");
        // The cached version is compared with the running one, so a cache left from before an
        // upgrade shows no badge.
        if (UpdateService.IsNewer(latest, App.AppVersion))
        {
            _pendingUpdate = new UpdateInfo(latest,
                App.Settings.GetString("update_url", ""),
                App.Settings.GetString("update_sha", ""),
                App.Settings.GetString("update_notes", ""));
            ShowUpdateBadge();
        }
        // auto-check, at most once a day
        if (App.Settings.GetBool("auto_update_check", false))
        {
            // The last check time is stored in Unix seconds; 0 means never, which always passes
            // the one-day test.
            long lastCheck = App.Settings.Get<long>("update_last_check", 0L);
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() - lastCheck > UpdateCheckIntervalSec)
                _ = CheckForUpdatesAsync(false);
        }
    }

    private void ShowUpdateBadge()
    {
        // ?. avoids a null error if the badge is shown before any update info is set.
        UpdateBadge.Text = $"↑ Update {_pendingUpdate?.Version} available";
        UpdateBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Fetches the manifest, records the check time, and caches and shows a newer version. With
    /// manual set it also reports failure or "latest" and opens the update dialog.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        UpdateInfo info = await UpdateService.FetchLatestAsync(App.Settings.GetString("update_manifest_url", ""));
        // The time is stored even when the fetch fails, so a failed automatic check is not retried
        // until a day has passed.
        App.Settings.Set("update_last_check", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
        App.Settings.Save();

        // A null result means the check failed; automatic checks stay silent.
        if (info == null)
        {
            if (manual) MessageBox.Show(this, "Could not check for updates.", "Check for Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (UpdateService.IsNewer(info.Version, App.AppVersion))
        {
            _pendingUpdate = info;
            // The details are cached so InitUpdateBadge can show the badge on the next start
            // without checking again.
            App.Settings.Set("update_latest", info.Version);
            App.Settings.Set("update_url", info.DownloadUrl ?? "");
            App.Settings.Set("update_sha", info.Sha256 ?? "");
            App.Settings.Set("update_notes", info.Notes ?? "");
            App.Settings.Save();
            ShowUpdateBadge();
            if (manual) OpenUpdateDialog();
        }
        else if (manual)
        {
            MessageBox.Show(this, "You are running the latest version.", "Check for Updates");
        }
    }

    private void UpdateBadge_Click(object sender, MouseButtonEventArgs e) => OpenUpdateDialog();

    /// <summary>
    /// Shows the pending update, downloads the installer if the user picks install, and on
    /// confirmation starts it and shuts the app down.
    /// </summary>
    private async void OpenUpdateDialog()
    {
        UpdateInfo info = _pendingUpdate;
        if (info == null) return;
        var win = new UpdateWindow(info) { Owner = this };
        // Both a confirmed dialog and the Install choice are needed to continue.
        if (win.ShowDialog() != true || !win.Install) return;

        string installer = await UpdateService.DownloadInstallerAsync(this, info);
        // A null path means the download did not complete; nothing further happens.
        if (installer == null) return;
        if (MessageBox.Show(this, "Download complete. The installer will now update GreenPDF — the app will close.\n\nContinue?",
                "Install Update", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        try
        {
            // cmd waits two seconds before starting the installer silently, so the Shutdown call
            // below can run before the installer begins.
            Process.Start(new ProcessStartInfo
            {
                FileName  = "cmd.exe",
                Arguments = $"/c timeout /t 2 /nobreak >nul & start \"\" \"{installer}\" /VERYSILENT /NORESTART",
                CreateNoWindow = true, UseShellExecute = false,
            });
        }
        catch (Exception ex)
        {
            // If launching fails the app stays open and the message gives the path of the
            // downloaded file.
            MessageBox.Show(this, $"Could not launch the installer:\n{ex.Message}\n\nThe file is saved at:\n{installer}", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // Runs only after the launch succeeded, so a failed launch never closes the app.
        Application.Current.Shutdown();
    }

    private void CheckUpdates_Click(object sender, RoutedEventArgs e)
        => _ = CheckForUpdatesAsync(true);
}
