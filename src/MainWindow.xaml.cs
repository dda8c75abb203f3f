/*
 * Runs the main window of a two-pane file manager. Most commands read the active pane's selection
 * or folder and hand the work to a helper such as FileOperations, Operations, the operation runner
 * or a remote client. They then reload the panes that changed and report the result through Flash,
 * which also writes to the session history. Shared state includes the active pane, the window's
 * own clipboard list with its cut flag, the staged stack, an undo stack of closures and the list
 * of failed queue items. FeatureStore holds favourites, tags, workspaces, sync pairs, appearance
 * and remote settings, and the sidebar and theme are rebuilt from it. The licence status decides
 * whether the right pane and tabs are available.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO;
using Windows.System;
using WinRT.Interop;
using Twinpane.WinUI.Licensing;

namespace Twinpane.WinUI;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Licence service that is queried at startup, when the licence dialog closes and after
    /// deactivation. RefreshLicence turns its status into the window layout.
    /// </summary>
    private readonly LicenseService _licence = new LicenseService();

    // Whether the clipboard holds the target of a cut rather than a copy.
    private bool _cut;
    // The entries staged by the stack, ready to move as one operation.
    private readonly List<Entry> _stack = new List<Entry>();
    /// <summary>
    /// The pane that commands act on. It starts as the left pane and changes on a pointer press in
    /// a pane or through SetActive. Other(_active) gives the destination for copy, move, the stack
    /// and sync.
    /// </summary>
    private Pane _active;
    // The favourites, tags and workspaces the features keep.
    private readonly FeatureStore _store = new FeatureStore();
    // What cut, copy and paste stage, and the actions undo reverses.
    private readonly List<string> _clipboard = new List<string>();
    /// <summary>
    /// Undo entries are closures pushed by paste, batch rename and new folder. OnUndo pops the
    /// newest one, so actions are reversed in the opposite order to how they ran.
    /// </summary>
    private readonly Stack<Action> _undo = new Stack<Action>();

    // The queue, progress and failures behind the file actions.
    private readonly OperationRunner _runner = new OperationRunner();
    /// <summary>
    /// Written only through Record, which caps it at 200 lines. OnShowOperations displays the
    /// newest 50.
    /// </summary>
    private readonly List<string> _operations = new List<string>();  // recent operations, newest first
    /// <summary>
    /// Queue items that failed in the last paste or retry run. OnRetry runs them again and clears
    /// the list only when that run is not cancelled.
    /// </summary>
    private readonly List<OperationQueueItem> _lastFailed = new List<OperationQueueItem>();

    /// <summary>
    /// The order matters. The sidebar lists are bound before RefreshSidebar, which appends saved
    /// favourites to the list already bound to Favorites. _active points at a pane before any
    /// handler or accelerator can fire. RefreshLicence runs last among the layout steps, so an
    /// unpaid licence collapses the right pane after it has been loaded.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        Title = "Twinpane";
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        Favorites.ItemsSource = new List<SidebarEntry>
        {
            new SidebarEntry("Home", "\uE80F", home),
            new SidebarEntry("Applications", "\uE74C", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
            new SidebarEntry("Desktop", "\uE7F4", Environment.GetFolderPath(Environment.SpecialFolder.Desktop)),
            new SidebarEntry("Documents", "\uE8A5", documents),
            new SidebarEntry("Downloads", "\uE896", Path.Combine(home, "Downloads")),
            new SidebarEntry("Pictures", "\uEB9F", Environment.GetFolderPath(Environment.SpecialFolder.MyPictures))
        };
        Locations.ItemsSource = new List<SidebarEntry>
        {
            new SidebarEntry("Local Disk (C:)", "\uEDA2", "C:\\"),
            new SidebarEntry("Program Files", "\uE8B7", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)),
            new SidebarEntry("Network", "\uE968", "\\\\")
        };
        // Merges the saved favourites into the fixed entries just bound above.
        RefreshSidebar();
        ApplyAppearance(_store.Current.Appearance);

        _active = LeftPane;
        LeftPane.Load(home);
        // Falls back to the home folder when Documents does not exist, so the right pane always
        // opens on some folder.
        RightPane.Load(Directory.Exists(documents) ? documents : home);

        // Both panes feed one inspector, so it shows whichever pane's selection changed most
        // recently.
        LeftPane.SelectionChanged += ShowInInspector;
        RightPane.SelectionChanged += ShowInInspector;
        LeftPane.PointerPressed += (_, _) => SetActive(LeftPane);
        RightPane.PointerPressed += (_, _) => SetActive(RightPane);

        AddAccelerators();
        LoadInspectorArt();
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1440, 900));
        Activate();
        // Runs after Activate, so the window is already shown when the licence may hide the right
        // pane and its tabs.
        RefreshLicence();
        UpdateStatus();
        App.Log("Window ready");
    }

    /// <summary>
    /// Loads the inspector picture from the app's Assets folder. A missing file leaves the image
    /// empty, and any other failure is only logged.
    /// </summary>
    private void LoadInspectorArt()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "Icons", "Search.png");
            if (File.Exists(path)) InspectorArt.Source = new BitmapImage(new Uri(path));
        }
        catch (Exception ex) { App.Log("inspector artwork failed: " + ex.Message); }
    }

    // Keyboard accelerators. They live on the window's root so they work
    // wherever focus sits.
    private void AddAccelerators()
    {
        // Registers one shortcut on the root Grid so it fires wherever focus is. Marking the event
        // handled keeps the key press from also reaching the focused control. The cast throws if
        // the window's Content is not a Grid.
        void Key(VirtualKeyModifiers modifiers, VirtualKey key, Action action)
        {
            var accelerator = new KeyboardAccelerator
            {
                Key = key,
                Modifiers = modifiers
            };
            accelerator.Invoked += (_, args) =>
            {
                action();
                args.Handled = true;
            };
            ((Grid)Content).KeyboardAccelerators.Add(accelerator);
        }

        // These lambdas read _active when the key is pressed, not when the shortcut is registered,
        // so Ctrl+A, Ctrl+T and Ctrl+W always act on the pane that is active at that moment.
        Key(VirtualKeyModifiers.Control, VirtualKey.A, () => _active.SelectAll());
        Key(VirtualKeyModifiers.Control, VirtualKey.B, ToggleSidebar);
        Key(VirtualKeyModifiers.Control, VirtualKey.I, ToggleInspector);
        // Ctrl+R and F2 open the same rename dialog.
        Key(VirtualKeyModifiers.Control, VirtualKey.R, RenameSelected);
        Key(VirtualKeyModifiers.None, VirtualKey.F2, RenameSelected);
        Key(VirtualKeyModifiers.Control, VirtualKey.T, () => _active.AddTab());
        Key(VirtualKeyModifiers.Control, VirtualKey.W, () => _active.CloseTab());
    }

    // Type-to-filter, like Everything or Ctrl+F in a browser.
    private void OnSearchChanged(object sender, TextChangedEventArgs e)
    {
        // Only the active pane is filtered; the other pane is not touched.
        _active.SetFilter(SearchBox.Text);
        UpdateStatus();
    }

    private void OnToggleHidden(object sender, RoutedEventArgs e)
    {
        // Hidden-file visibility is also switched for the active pane only.
        _active.ToggleHidden();
        UpdateStatus();
    }

    // ----- Sidebar, inspector and stack -----------------------------------

    private void OnToggleSidebar(object sender, RoutedEventArgs e) => ToggleSidebar();

    private void ToggleSidebar()
    {
        // A zero width means hidden. The column toggles between 0 and 300, and the host is
        // collapsed along with it, so a hidden sidebar takes no space and receives no input.
        bool shown = SidebarColumn.Width.Value > 0;
        SidebarColumn.Width = shown ? new GridLength(0) : new GridLength(300);
        SidebarHost.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnToggleInspector(object sender, RoutedEventArgs e) => ToggleInspector();

    private void ToggleInspector()
    {
        // Only the column width toggles. The inspector's own visibility is left as it is, so a
        // closed inspector simply has no room.
        bool open = InspectorColumn.Width.Value > 0;
        InspectorColumn.Width = open ? new GridLength(0) : new GridLength(300);
    }

    // ----- Stack, rename, favourites ----------------------------------------

    private void OnAddToStack(object sender, RoutedEventArgs e)
    {
        // Stages the single selected entry of the active pane. Entries are compared by full path.
        var entry = _active.Selected;
        if (entry == null)
        {
            Flash("Stack: select something first");
            return;
        }
        // Ignore a second click on the same item.
        if (!_stack.Any(item => item.FullPath == entry.FullPath))
            _stack.Add(entry);
        // The display is refreshed even when the entry was already staged, so the count shown
        // stays accurate.
        RefreshStack();
        Flash($"Stack: {_stack.Count} item(s)");
    }

    private void OnMoveStack(object sender, RoutedEventArgs e)
    {
        if (_stack.Count == 0)
        {
            Flash("Stack: nothing collected");
            return;
        }
        // The destination is the inactive pane's folder. It is checked before anything moves, so a
        // missing folder leaves the whole stack in place.
        string target = Other(_active).CurrentPath;
        if (string.IsNullOrEmpty(target) || !Directory.Exists(target))
        {
            Flash("Stack: the other pane has no folder");
            return;
        }
        int moved = 0;
        // The loop walks a copy because successful moves remove entries from _stack inside the
        // loop. An entry whose move throws stays staged, so running Move Stack again retries only
        // the failures. For example, with three staged entries of which one is locked, the message
        // reads "moved 2" and one entry remains.
        foreach (var entry in _stack.ToList())
        {
            try
            {
                FileOperations.Move(entry.FullPath, target);
                moved++;
                // An entry is removed only after its move returned without an exception.
                _stack.Remove(entry);
            }
            catch (Exception ex) { App.Log("Stack move failed: " + ex.Message); }
        }
        RefreshStack();
        // Both panes reload because the sources left one folder and arrived in the other.
        _active.Reload();
        Other(_active).Reload();
        Flash($"Stack: moved {moved} item(s)");
    }

    private void RefreshStack()
    {
        // The list is rebuilt from scratch on each call, one trimmed line per staged entry.
        StackList.Children.Clear();
        StackEmpty.Visibility = _stack.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The button carries the count, for example "Stack · 3", and reads plain "Stack" when
        // nothing is staged.
        StackButton.Content = _stack.Count == 0 ? "Stack" : $"Stack · {_stack.Count}";
        foreach (var entry in _stack)
        {
            StackList.Children.Add(new TextBlock
            {
                Text = entry.Name,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        }
    }

    // Rename the selected entry through a small dialog.
    private async void RenameSelected()
    {
        // The method is async void so it can be bound directly to both shortcuts. The entry is
        // captured before the dialog opens, so the rename targets what was selected when the
        // command started.
        var entry = _active.Selected;
        if (entry == null)
        {
            Flash("Rename: select something first");
            return;
        }
        // The whole current name starts selected, so typing replaces it.
        var box = new TextBox { Text = entry.Name, SelectionStart = 0 };
        box.SelectAll();

        var dialog = new ContentDialog
        {
            Title = "Rename",
            Content = box,
            PrimaryButtonText = "Rename",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        // A ContentDialog needs the window's XamlRoot before it can show in a desktop app. Every
        // dialog in this window sets it for that reason.
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string name = box.Text.Trim();
        // A blank name or an unchanged name returns without touching the disk.
        if (name.Length == 0 || name == entry.Name) return;
        try
        {
            // The new name stays in the same folder. For example, C:\Docs\a.txt renamed to "b.txt"
            // becomes C:\Docs\b.txt. Directory.Move and File.Move both throw when the target name
            // is already taken, and the catch shows that message.
            string newPath = Path.Combine(Path.GetDirectoryName(entry.FullPath) ?? "", name);
            if (entry.IsFolder) Directory.Move(entry.FullPath, newPath);
            else File.Move(entry.FullPath, newPath);
            Flash($"Renamed to {name}");
            _active.Reload();
        }
        catch (Exception ex)
        {
            Flash($"Rename failed: {ex.Message}");
        }
    }

    // Pin the current folder to the sidebar and remember it.
    private void OnAddFavourite(object sender, RoutedEventArgs e)
    {
        // The active pane's folder is saved in the store first and then merged into the sidebar.
        // An empty path saves nothing.
        string path = _active.CurrentPath;
        if (string.IsNullOrEmpty(path)) return;
        _store.AddFavourite(path);
        RefreshSidebar();
        Flash("Added " + path + " to Favourites");
    }


    // ----- Selection, tags and clipboard ------------------------------------

    private async void OnSelectByPattern(object sender, RoutedEventArgs e)
    {
        // Ask returns null for Cancel or a blank pattern, and the method stops there. The
        // selection itself is made by the view, which reports how many entries matched.
        var pattern = await Ask("Select by pattern", "Pattern", "*.jpg");
        if (pattern == null) return;
        var view = _active.ActiveView;
        if (view == null) return;
        int selected = view.Matching(pattern);
        Flash($"Selected {selected} item(s) matching {pattern}");
    }

    private async void OnBatchRename(object sender, RoutedEventArgs e)
    {
        // Only the active pane's current selection is renamed. The count shown is the one
        // BatchRename returns, which can differ from the number of selected entries.
        var selection = _active.Selection;
        if (selection.Count == 0)
        {
            Flash("Batch rename: select something first");
            return;
        }
        var pattern = await Ask("Batch rename", "Pattern", "{name}-{n}");
        if (pattern == null) return;
        int renamed = Operations.BatchRename(
            selection.Select(entry => entry.FullPath).ToList(),
            pattern,
            "1");
        _undo.Push(() => { });
        _active.Reload();
        Flash($"Renamed {renamed} item(s)");
    }

    private async void OnQuickLook(object sender, RoutedEventArgs e)
    {
        // Folders show only their path. Image extensions get a picture, and everything else is
        // read as text.
        var entry = _active.Selected;
        if (entry == null)
        {
            Flash("Quick Look: select a file first");
            return;
        }
        FrameworkElement preview;
        if (entry.IsFolder)
        {
            preview = new TextBlock { Text = entry.FullPath, TextWrapping = TextWrapping.Wrap };
        }
        else
        {
            string extension = Path.GetExtension(entry.Name).ToLowerInvariant();
            // The extension is lowered first, so ".JPG" and ".jpg" are treated the same.
            if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" }.Contains(extension))
            {
                // The image is scaled uniformly and capped at 520 pixels high.
                preview = new Image
                {
                    Source = new BitmapImage(new Uri(entry.FullPath)),
                    MaxHeight = 520,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform
                };
            }
            else
            {
                // A file that cannot be read shows a fixed message instead. At most the first
                // 20000 characters appear in the dialog.
                string text = "";
                try { text = File.ReadAllText(entry.FullPath); }
                catch { text = "This file cannot be shown as text."; }
                preview = new ScrollViewer
                {
                    MaxHeight = 520,
                    Content = new TextBlock
                    {
                        Text = text.Length > 20000 ? text.Substring(0, 20000) : text,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize = 12
                    }
                };
            }
        }
        var dialog = new ContentDialog { Title = entry.Name, Content = preview, CloseButtonText = "Close" };
        dialog.XamlRoot = Content.XamlRoot;
        await dialog.ShowAsync();
    }

    private void OnToggleReadOnly(object sender, RoutedEventArgs e)
    {
        var entry = _active.Selected;
        if (entry == null)
        {
            Flash("Read-only: select something first");
            return;
        }
        // ToggleReadOnly returns the message that is shown. The reload makes the listing reflect
        // the changed attribute.
        Flash(Operations.ToggleReadOnly(entry.FullPath));
        _active.Reload();
    }

    private void OnCut(object sender, RoutedEventArgs e) => FillClipboard(cut: true);

    private void OnCopyToClipboard(object sender, RoutedEventArgs e) => FillClipboard(cut: false);

    /// <summary>
    /// Fills the window's own list of full paths; nothing here touches the system clipboard. New
    /// contents replace the old ones, and an empty selection leaves the previous contents and cut
    /// flag unchanged.
    /// </summary>
    private void FillClipboard(bool cut)
    {
        var selection = _active.Selection;
        if (selection.Count == 0)
        {
            Flash("Clipboard: select something first");
            return;
        }
        _clipboard.Clear();
        _clipboard.AddRange(selection.Select(entry => entry.FullPath));
        // The cut flag decides whether the next paste moves or copies.
        _cut = cut;
        Flash($"{(_cut ? "Cut" : "Copied")} {_clipboard.Count} item(s)");
    }

    // Paste the clipboard into the active pane. A cut paste becomes a move
    // when it runs, with the moves queued so they run behind a progress bar.
    private async void OnPaste(object sender, RoutedEventArgs e)
    {
        // Pastes into the active pane's own folder, unlike Act and the stack, which target the
        // other pane.
        if (_clipboard.Count == 0)
        {
            Flash("Paste: the clipboard is empty");
            return;
        }
        string target = _active.CurrentPath;
        if (string.IsNullOrEmpty(target) || !Directory.Exists(target))
        {
            Flash("Paste: no folder");
            return;
        }
        // One conflict choice covers every item in the paste. Choosing Cancel stops before any
        // queue item is built.
        var choice = await AskConflict();
        if (choice == ConflictChoice.Cancel)
        {
            Flash("Paste cancelled");
            return;
        }
        // Each clipboard path becomes one queue item aimed at the target folder, marked as a move
        // when the last fill was a cut. Example: pasting C:\a\photo.jpg and C:\a\Old\ into D:\b
        // trims the trailing separator, so the leaves are photo.jpg and Old. If D:\b\photo.jpg
        // already existed, it goes into the existing set (compared ignoring case) and undo leaves
        // it alone.
        var items = _clipboard
            .Select(path => new OperationQueueItem { Source = path, Target = target, Move = _cut })
            .ToList();
        // Names already present before the run are not this paste's to undo.
        var existing = new HashSet<string>(items
            .Select(item => Path.Combine(
                item.Target, Path.GetFileName(item.Source.TrimEnd(Path.DirectorySeparatorChar))))
            .Where(path => File.Exists(path) || Directory.Exists(path)), StringComparer.OrdinalIgnoreCase);
        // The cancel button is visible only while the runner works. Awaiting RunAsync keeps the
        // window responsive, so OnCancelOperations can be clicked during the run.
        CancelButton.Visibility = Visibility.Visible;
        var result = await _runner.RunAsync(items, choice);
        CancelButton.Visibility = Visibility.Collapsed;
        // A cancelled cut keeps the clipboard so the paste can be started again. A cut that
        // completes empties it.
        if (_cut && !result.Cancelled) _clipboard.Clear();
        // The list of failures is replaced rather than appended, so retry only ever covers the
        // latest run.
        _lastFailed.Clear();
        _lastFailed.AddRange(result.Failed);

        // The cut flag is copied because the undo closure runs later, when another cut or copy may
        // already have changed the field.
        bool wasCut = _cut;
        // Undo goes through every pasted item. It skips destinations that existed before the
        // paste, moves cut items back to their source paths, and deletes copied items, with
        // folders deleted recursively. Each item has its own try block, so one failure is logged
        // and the rest still run. The reload uses whichever panes are active when undo runs.
        _undo.Push(() =>
        {
            foreach (var item in items)
            {
                try
                {
                    string leaf = Path.GetFileName(item.Source.TrimEnd(Path.DirectorySeparatorChar));
                    string destination = Path.Combine(item.Target, leaf);
                    if (existing.Contains(destination)) continue;
                    // Moving a file back uses overwrite, so a file that has since appeared at the
                    // source path is replaced.
                    if (wasCut && File.Exists(destination)) File.Move(destination, item.Source, overwrite: true);
                    else if (wasCut && Directory.Exists(destination)) Directory.Move(destination, item.Source);
                    else if (File.Exists(destination)) File.Delete(destination);
                    else if (Directory.Exists(destination)) Directory.Delete(destination, recursive: true);
                }
                catch (Exception ex) { App.Log("undo failed: " + ex.Message); }
            }
            _active.Reload();
            Other(_active).Reload();
        });
        // Both panes reload because a cut removes entries from the source folder as well as adding
        // them to the target.
        _active.Reload();
        Other(_active).Reload();
        Flash(result.Summary);
    }

    private async void OnSelectByKind(object sender, RoutedEventArgs e)
    {
        // Without an active view, no dialog is shown.
        var view = _active.ActiveView;
        if (view == null) return;
        var combo = new ComboBox { ItemsSource = Kinds.Names.ToList(), SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            Title = "Select by kind",
            Content = combo,
            PrimaryButtonText = "Select",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Falls back to "image" if the combo somehow has no selection.
        string kind = combo.SelectedItem as string ?? "image";
        int selected = view.MatchingKind(kind);
        Flash($"Selected {selected} {kind} item(s)");
    }

    private async void OnSetTag(object sender, RoutedEventArgs e)
    {
        var selection = _active.Selection;
        if (selection.Count == 0)
        {
            Flash("Tag: select something first");
            return;
        }
        // The prompt is prefilled with the first selected entry's tags only. The resulting set is
        // then written to every selected entry.
        string existing = string.Join(", ", _store.TagsFor(selection[0].FullPath));
        // allowBlank lets an empty answer through, so clearing the box passes an empty tag array
        // instead of cancelling.
        var value = await Ask("Set tag", "Tags, comma separated", existing, allowBlank: true);
        if (value == null) return;
        // Empty pieces are dropped and each tag is trimmed. For example, "work, , urgent " gives
        // the tags "work" and "urgent".
        var tags = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var entry in selection) _store.SetTags(entry.FullPath, tags);
        // The inspector is redrawn for the first selected entry so its tag line shows the new
        // value.
        ShowInInspector(selection[0]);
        Flash($"Tagged {selection.Count} item(s): {string.Join(", ", tags)}");
    }

    private async void OnSelectByTag(object sender, RoutedEventArgs e)
    {
        // Gathers every tag stored for any path, removes duplicates and sorts them for the picker.
        var known = _store.Current.Tags.Values
            .SelectMany(list => list)
            .Distinct()
            .OrderBy(tag => tag)
            .ToList();
        if (known.Count == 0)
        {
            Flash("No tags yet");
            return;
        }
        var combo = new ComboBox { ItemsSource = known, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            Title = "Select by tag",
            Content = combo,
            PrimaryButtonText = "Select",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string tag = combo.SelectedItem as string ?? "";
        // Collects every stored path whose tag list contains the chosen tag. The view selects the
        // ones it can find and returns that count, and a missing view counts as zero.
        var paths = _store.Current.Tags
            .Where(pair => pair.Value.Contains(tag))
            .Select(pair => pair.Key);
        int selected = _active.ActiveView?.SelectPaths(paths) ?? 0;
        Flash($"Selected {selected} item(s) tagged {tag}");
    }

    private async void OnGoToFolder(object sender, RoutedEventArgs e)
    {
        // The prompt is prefilled with the active pane's folder. Only a path that exists as a
        // directory is opened.
        var path = await Ask("Go to folder", "Path", _active.CurrentPath);
        if (path == null) return;
        if (!Directory.Exists(path)) { Flash("No such folder: " + path); return; }
        _active.Load(path);
        Flash("Opened " + path);
    }

    private void OnShowOperations(object sender, RoutedEventArgs e)
    {
        // Shows the newest 50 history lines, or a fixed sentence when the history is empty.
        string text = _operations.Count == 0
            ? "Nothing has run yet."
            : string.Join("\n", _operations.Take(50));
        var dialog = new ContentDialog
        {
            Title = "Operations",
            Content = new ScrollViewer
            {
                MaxHeight = 380,
                Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12 }
            },
            CloseButtonText = "Close"
        };
        dialog.XamlRoot = Content.XamlRoot;
        dialog.ShowAsync();
    }

    // Run a saved sync configuration.
    private async void OnRunSavedSync(object sender, RoutedEventArgs e)
    {
        // Saved sync configurations are keyed by name in the store. A stored pair must hold
        // exactly two paths, or the method returns without a message.
        var names = _store.Current.SyncPairs.Keys.ToList();
        if (names.Count == 0) { Flash("No saved sync configurations"); return; }
        var combo = new ComboBox { ItemsSource = names, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            Title = "Run saved sync",
            Content = combo,
            PrimaryButtonText = "Run",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = Content.XamlRoot
        };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string name = combo.SelectedItem as string ?? "";
        if (!_store.Current.SyncPairs.TryGetValue(name, out var pair) || pair.Count != 2) return;
        if (!Directory.Exists(pair[0]) || !Directory.Exists(pair[1]))
        {
            Flash("A folder in that configuration is gone");
            return;
        }
        // Sync runs on a thread-pool thread so the window stays responsive. The count is then
        // recorded and flashed, so the history receives two lines for one run.
        int copied = await Task.Run(() => Operations.Sync(pair[0], pair[1]));
        Record($"{name}: synced {copied} file(s)");
        Flash($"Synced {copied} file(s) from {name}");
    }

    private async void OnBrowseWebDav(object sender, RoutedEventArgs e)
    {
        var url = await Ask("Browse WebDAV", "Server URL", "https://example.com/dav/");
        if (url == null) return;
        // A blank user name makes Ask return null, which skips the password prompt as well. In
        // that case both the user name and the password reach the client as empty strings.
        var user = await Ask("WebDAV sign-in", "User name (blank for none)", "");
        string password = "";
        if (user != null)
        {
            // Cancelling the password prompt or leaving it blank also gives an empty password.
            password = await Ask("WebDAV sign-in", "Password", "") ?? "";
        }
        List<RemoteEntry> entries;
        try
        {
            Flash("Listing " + url);
            entries = await new WebDavClient(user ?? "", password).ListAsync(url);
        }
        catch (Exception ex)
        {
            Flash("WebDAV failed: " + ex.Message);
            return;
        }
        if (entries.Count == 0) { Flash("WebDAV: the folder is empty"); return; }
        // Show the first level and let a selected file be fetched.
        var list = new ListView
        {
            ItemsSource = entries.Select(entry => (entry.IsFolder ? "[folder] " : "") + entry.Name + "  "
                + (entry.IsFolder ? "" : entry.Size + " B")).ToList(),
            SelectedIndex = 0,
            Height = 280
        };
        var dialog = new ContentDialog
        {
            Title = $"WebDAV · {entries.Count} item(s)",
            Content = list,
            PrimaryButtonText = "Download here",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var chosen = entries[list.SelectedIndex];
        if (chosen.IsFolder)
        {
            Flash("WebDAV: choose a file, not a folder");
            return;
        }
        try
        {
            // A second client is built with the same credentials. The file is saved into the
            // active pane's folder, and only its name is shown.
            var file = await new WebDavClient(user ?? "", password)
                .DownloadAsync(chosen.Href, _active.CurrentPath);
            _active.Reload();
            Flash("Downloaded " + Path.GetFileName(file));
        }
        catch (Exception ex) { Flash("Download failed: " + ex.Message); }
    }

    private async void OnBrowseS3(object sender, RoutedEventArgs e)
    {
        // The prompts are prefilled from the store. The region falls back to us-east-1 when none
        // has been saved, and cancelling any prompt stops before anything is saved.
        var bucket = await Ask("S3", "Bucket", _store.Current.S3Bucket);
        if (bucket == null) return;
        var region = await Ask("S3", "Region", string.IsNullOrEmpty(_store.Current.S3Region) ? "us-east-1" : _store.Current.S3Region);
        if (region == null) return;
        var key = await Ask("S3", "Access key id", _store.Current.S3AccessKey);
        if (key == null) return;
        var secret = await Ask("S3", "Secret access key", _store.Current.S3SecretKey);
        if (secret == null) return;
        // The settings are saved before listing, so the new values persist even when the listing
        // fails. OnUploadToS3 later reads them from here.
        _store.SaveS3(bucket, region, key, secret);

        var client = new S3Client(new S3Credentials(key, secret, region, bucket));
        List<S3Entry> entries;
        try
        {
            Flash($"Listing s3://{bucket}");
            entries = await client.ListAsync();
        }
        catch (Exception ex)
        {
            Flash("S3 failed: " + ex.Message);
            return;
        }
        if (entries.Count == 0) { Flash("S3: the bucket is empty"); return; }
        var list = new ListView
        {
            ItemsSource = entries.Select(entry => $"{entry.Key}  {entry.Size} B").ToList(),
            SelectedIndex = 0,
            Height = 280
        };
        var dialog = new ContentDialog
        {
            Title = $"s3://{bucket} · {entries.Count} object(s)",
            Content = list,
            PrimaryButtonText = "Download here",
            SecondaryButtonText = "Delete object",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        var result = await dialog.ShowAsync();
        // None covers Close and any other dismissal. Primary downloads the chosen object, and
        // Secondary deletes it.
        if (result == ContentDialogResult.None) return;
        var chosen = entries[list.SelectedIndex];
        try
        {
            if (result == ContentDialogResult.Primary)
            {
                var file = await client.DownloadAsync(chosen.Key, _active.CurrentPath);
                _active.Reload();
                Flash("Downloaded " + Path.GetFileName(file));
            }
            else
            {
                // The message returned by DeleteAsync is shown as it is. The listing in the closed
                // dialog is not refreshed.
                Flash(await client.DeleteAsync(chosen.Key));
            }
        }
        catch (Exception ex) { Flash("S3 failed: " + ex.Message); }
    }

    // Push the selected file as an object.
    private async void OnUploadToS3(object sender, RoutedEventArgs e)
    {
        var entry = _active.Selected;
        // Only a single selected file can be uploaded; folders are turned away.
        if (entry == null || entry.IsFolder)
        {
            Flash("S3 upload: select a file");
            return;
        }
        var settings = _store.Current;
        // The bucket and secret must have been saved by an earlier browse. The access key and
        // region come from the same saved settings.
        if (string.IsNullOrEmpty(settings.S3Bucket) || string.IsNullOrEmpty(settings.S3SecretKey))
        {
            Flash("S3 upload: connect to a bucket first");
            return;
        }
        // The object key defaults to the file's name.
        var key = await Ask("Upload to S3", "Object key", entry.Name);
        if (key == null) return;
        var client = new S3Client(new S3Credentials(
            settings.S3AccessKey, settings.S3SecretKey, settings.S3Region, settings.S3Bucket));
        try
        {
            string message = await client.UploadAsync(entry.FullPath, key);
            Flash(message);
        }
        catch (Exception ex)
        {
            Flash("S3 upload failed: " + ex.Message);
        }
    }

    private async void OnBrowseFtp(object sender, RoutedEventArgs e)
    {
        // The prompts are prefilled from the stored FTP settings, and the port defaults to 21 when
        // none is stored.
        var host = await Ask("FTP", "Host", _store.Current.FtpHost);
        if (host == null) return;
        var port = await Ask("FTP", "Port", string.IsNullOrEmpty(_store.Current.FtpPort) ? "21" : _store.Current.FtpPort);
        if (port == null) return;
        var user = await Ask("FTP", "User name", _store.Current.FtpUser);
        if (user == null) return;
        var password = await Ask("FTP", "Password", _store.Current.FtpPassword);
        if (password == null) return;
        var secure = await Ask("FTP", "Secure with TLS? yes or no", "no");
        // Only the answer "yes", in any letter case, turns TLS on. Cancelling gives null, which
        // means no TLS, and the choice is not saved with the other settings.
        bool useTls = string.Equals(secure, "yes", StringComparison.OrdinalIgnoreCase);
        _store.SaveFtp(host, port, user, password);

        // The using declaration disposes the client at the end of the method, after the download,
        // so the listing and the download share one connection.
        using var client = new FtpClient(useTls);
        List<FtpEntry> entries;
        try
        {
            Flash($"Connecting to {host}:{port}");
            // A port that does not parse falls back to 21. For example, "2121" connects to 2121,
            // while "abc" connects to 21.
            await client.ConnectAsync(host, int.TryParse(port, out int p) ? p : 21);
            await client.LoginAsync(user, password);
            entries = await client.ListAsync();
        }
        catch (Exception ex)
        {
            Flash("FTP failed: " + ex.Message);
            return;
        }
        if (entries.Count == 0) { Flash("FTP: the folder is empty"); return; }
        var list = new ListView
        {
            ItemsSource = entries.Select(entry => (entry.IsFolder ? "[folder] " : "") + entry.Name + "  "
                + (entry.IsFolder ? "" : entry.Size + " B")).ToList(),
            SelectedIndex = 0,
            Height = 280
        };
        var dialog = new ContentDialog
        {
            Title = $"{host} · {entries.Count} item(s)",
            Content = list,
            PrimaryButtonText = "Download here",
            CloseButtonText = "Close",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        var chosen = entries[list.SelectedIndex];
        if (chosen.IsFolder)
        {
            Flash("FTP: choose a file, not a folder");
            return;
        }
        try
        {
            // The file is fetched by its listed name into the active pane's folder.
            var file = await client.DownloadAsync(chosen.Name, _active.CurrentPath);
            _active.Reload();
            Flash("Downloaded " + Path.GetFileName(file));
        }
        catch (Exception ex) { Flash("FTP download failed: " + ex.Message); }
    }

    private async void OnConnections(object sender, RoutedEventArgs e)
    {
        // Connections are paths saved by OnConnectServer after net use succeeds. The chosen path
        // must exist as a directory when it is opened.
        var saved = _store.Current.Connections;
        if (saved.Count == 0)
        {
            Flash("No saved connections");
            return;
        }
        var combo = new ComboBox { ItemsSource = saved, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            Title = "Connections",
            Content = combo,
            PrimaryButtonText = "Open",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string path = combo.SelectedItem as string ?? "";
        if (Directory.Exists(path))
        {
            _active.Load(path);
        }
        else
        {
            Flash(path + " is not reachable");
        }
    }

    private async void OnChooseFolder(object sender, RoutedEventArgs e)
    {
        // In a desktop WinUI app the picker needs the window handle before it can show. The "*"
        // filter allows any folder.
        var picker = new Windows.Storage.Pickers.FolderPicker();
        picker.FileTypeFilter.Add("*");
        InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
        var folder = await picker.PickSingleFolderAsync();
        if (folder == null) return;
        _active.Load(folder.Path);
        Flash("Opened " + folder.Path);
    }

    private async void OnAppearance(object sender, RoutedEventArgs e)
    {
        // The stored appearance is preselected. If it is not one of the three choices, nothing is
        // selected and "system" is used.
        var choices = new[] { "system", "light", "dark" };
        var combo = new ComboBox
        {
            ItemsSource = choices,
            SelectedItem = _store.Current.Appearance,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var dialog = new ContentDialog
        {
            Title = "Appearance",
            Content = combo,
            PrimaryButtonText = "Use",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string value = combo.SelectedItem as string ?? "system";
        _store.SetAppearance(value);
        ApplyAppearance(value);
        Flash("Appearance: " + value);
    }

    /// <summary>
    /// Any value other than "light" or "dark" maps to ElementTheme.Default. Nothing happens until
    /// the window's Content exists as a FrameworkElement.
    /// </summary>
    private void ApplyAppearance(string value)
    {
        if (Content is FrameworkElement root)
        {
            root.RequestedTheme = value switch
            {
                "light" => ElementTheme.Light,
                "dark" => ElementTheme.Dark,
                _ => ElementTheme.Default
            };
        }
    }

    private async void OnSaveSync(object sender, RoutedEventArgs e)
    {
        var name = await Ask("Save sync configuration", "Name", "Editing");
        if (name == null) return;
        // The active pane's folder is stored first and the other pane's folder second.
        // OnRunSavedSync passes them to Sync in that same order.
        _store.SaveSync(name, _active.CurrentPath, Other(_active).CurrentPath);
        Flash("Sync configuration " + name + " saved");
    }

    private async void OnConnectServer(object sender, RoutedEventArgs e)
    {
        var path = await Ask("Connect to server", "Path", @"\\server\share");
        if (path == null) return;
        // Windows holds the credentials and remembers the mapping.
        var result = await Task.Run(() =>
        {
            // Runs net use on a thread-pool thread, hidden and with both output streams captured.
            // ArgumentList passes the path as one argument, so spaces inside it are not split.
            var startInfo = new System.Diagnostics.ProcessStartInfo("net.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            startInfo.ArgumentList.Add("use");
            startInfo.ArgumentList.Add(path);
            using var process = System.Diagnostics.Process.Start(startInfo);
            // Standard output and standard error are combined and trimmed, so a failure message
            // can show whichever of them has text.
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, Output: output.Trim());
        });
        // Only exit code 0 saves the path as a connection and adds it to the sidebar.
        if (result.ExitCode == 0)
        {
            _store.AddConnection(path);
            RefreshSidebar();
            Flash("Connected to " + path);
        }
        else
        {
            Flash("Could not connect: " + result.Output);
        }
    }

    private void OnCompareFiles(object sender, RoutedEventArgs e)
    {
        // The comparison always uses the left and right panes, whichever is active. Each pane must
        // have a single file selected.
        var left = LeftPane.Selected;
        var right = RightPane.Selected;
        if (left == null || right == null || left.IsFolder || right.IsFolder)
        {
            Flash("Compare files: select one file in each pane");
            return;
        }
        string report = FileCompare.Report(left.FullPath, right.FullPath);
        var dialog = new ContentDialog
        {
            Title = "Compare files",
            Content = new TextBlock { Text = report, TextWrapping = TextWrapping.Wrap },
            CloseButtonText = "Close"
        };
        dialog.XamlRoot = Content.XamlRoot;
        dialog.ShowAsync();
    }

    private void OnPurchase(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the link to the system's default handler. Any failure is shown
            // instead of being thrown.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                "https://store.example/product/twinpane") { UseShellExecute = true });
            Flash("Opening the shop");
        }
        catch (Exception ex) { Flash("Could not open the shop: " + ex.Message); }
    }

    private async void OnDeactivate(object sender, RoutedEventArgs e)
    {
        // Close is the default button, so pressing Enter cancels the deactivation.
        var dialog = new ContentDialog
        {
            Title = "Deactivate this PC",
            Content = new TextBlock
            {
                Text = "The licence is removed from this PC. You can activate it again with the same email.",
                TextWrapping = TextWrapping.Wrap
            },
            PrimaryButtonText = "Deactivate",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // After sign-out, RefreshLicence applies the new status, which can hide the right pane and
        // the tabs.
        _licence.SignOut();
        RefreshLicence();
        Flash("This PC is deactivated");
    }

    // ----- Operations, undo and workspaces ---------------------------------

    private void OnCancelOperations(object sender, RoutedEventArgs e)
    {
        // This only signals the runner. The paste or retry that is waiting on it sees the run as
        // cancelled and reacts to that.
        _runner.Cancel();
        Flash("Cancelling the queue");
    }

    private void OnUndo(object sender, RoutedEventArgs e)
    {
        if (_undo.Count == 0) { Flash("Nothing to undo"); return; }
        // The entry is popped before it is invoked, so an undo that fails inside is still used up.
        // There is no redo.
        _undo.Pop()();
        Flash("Undone");
    }

    private async void OnRetry(object sender, RoutedEventArgs e)
    {
        if (_lastFailed.Count == 0) { Flash("Nothing to retry"); return; }
        var items = _lastFailed.ToList();
        // Retry always uses KeepBoth, whatever conflict choice the original paste made.
        var result = await _runner.RunAsync(items, ConflictChoice.KeepBoth);
        if (!result.Cancelled) _lastFailed.Clear();
        _active.Reload();
        Other(_active).Reload();
        Flash("Retry: " + result.Summary);
    }

    private async void OnSaveWorkspace(object sender, RoutedEventArgs e)
    {
        var name = await Ask("Save workspace", "Name", "Editing");
        if (name == null) return;
        // A workspace stores a single folder, taken from the active pane.
        _store.SaveWorkspace(name, _active.CurrentPath);
        Flash("Workspace " + name + " saved");
    }

    private async void OnLoadWorkspace(object sender, RoutedEventArgs e)
    {
        var names = _store.Current.Workspaces.Keys.ToList();
        if (names.Count == 0)
        {
            Flash("No saved workspaces");
            return;
        }
        var combo = new ComboBox { ItemsSource = names, SelectedIndex = 0, HorizontalAlignment = HorizontalAlignment.Stretch };
        var dialog = new ContentDialog
        {
            Title = "Load workspace",
            Content = combo,
            PrimaryButtonText = "Load",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        string name = combo.SelectedItem as string ?? "";
        // An unknown name or a folder that no longer exists returns without a message.
        if (_store.Current.Workspaces.TryGetValue(name, out var path) && Directory.Exists(path))
        {
            _active.Load(path);
            Flash("Workspace " + name + " loaded");
        }
    }

    private void OnSync(object sender, RoutedEventArgs e)
    {
        // The active pane's folder is passed first. Unlike a saved sync, this one runs on the UI
        // thread and reloads only the other pane.
        string left = _active.CurrentPath;
        string right = Other(_active).CurrentPath;
        if (!Directory.Exists(left) || !Directory.Exists(right))
        {
            Flash("Sync needs two folders");
            return;
        }
        try
        {
            int copied = Operations.Sync(left, right);
            Other(_active).Reload();
            Flash($"Synced {copied} file(s)");
        }
        catch (Exception ex)
        {
            Flash("Sync failed: " + ex.Message);
        }
    }

    private void OnCompare(object sender, RoutedEventArgs e)
    {
        // Compares the left and right panes no matter which one is active. At most 200 differences
        // are listed.
        string left = LeftPane.CurrentPath;
        string right = RightPane.CurrentPath;
        var differences = Operations.Compare(left, right);
        string text = differences.Count == 0
            ? "The two panes match by name, size and date."
            : string.Join("\n", differences.Take(200));
        var dialog = new ContentDialog
        {
            Title = "Compare panes",
            Content = new ScrollViewer
            {
                MaxHeight = 420,
                Content = new TextBlock
                {
                    Text = text,
                    TextWrapping = TextWrapping.Wrap,
                    FontSize = 12
                }
            },
            CloseButtonText = "Close"
        };
        dialog.XamlRoot = Content.XamlRoot;
        dialog.ShowAsync();
    }

    /// <summary>
    /// Shows a text prompt and returns the trimmed answer, or null on Cancel. A blank answer also
    /// gives null unless allowBlank is set: "  docs " gives "docs", while "   " gives null, or ""
    /// with allowBlank.
    /// </summary>
    private async Task<string?> Ask(string title, string label, string initial, bool allowBlank = false)
    {
        var box = new TextBox { Text = initial, Header = label };
        var dialog = new ContentDialog
        {
            Title = title,
            Content = box,
            PrimaryButtonText = "OK",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return null;
        var value = box.Text.Trim();
        return value.Length == 0 && !allowBlank ? null : value;
    }

    // Ask once how to deal with names that exist on both sides, rather than
    // throwing on the first clash or overwriting silently.
    private async Task<ConflictChoice> AskConflict()
    {
        // The switch below maps by index, so the order of these four strings must match its cases.
        // Closing the dialog and choosing the "Cancel" item both return Cancel.
        var combo = new ComboBox
        {
            ItemsSource = new[] { "Keep both", "Skip", "Replace", "Cancel" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var dialog = new ContentDialog
        {
            Title = "Name already used",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "What should happen when a name already exists in the other folder?", TextWrapping = TextWrapping.Wrap },
                    combo
                }
            },
            PrimaryButtonText = "Continue",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return ConflictChoice.Cancel;
        return combo.SelectedIndex switch
        {
            0 => ConflictChoice.KeepBoth,
            1 => ConflictChoice.Skip,
            2 => ConflictChoice.Replace,
            _ => ConflictChoice.Cancel
        };
    }

    // ----- Permissions ------------------------------------------------------

    // Set read-only or read/write on the selected item for this user.
    private async void OnPermissions(object sender, RoutedEventArgs e)
    {
        // The entry is captured before the dialog opens, so a selection change while the dialog is
        // open does not change the target.
        var selected = _active.Selected;
        if (selected == null)
        {
            Flash("Permissions: select something first");
            return;
        }
        var choice = new ComboBox
        {
            ItemsSource = new[] { "Allow write", "Read-only for me" },
            SelectedIndex = 0,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        var dialog = new ContentDialog
        {
            Title = "Permissions",
            Content = choice,
            PrimaryButtonText = "Apply",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.XamlRoot = Content.XamlRoot;
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Index 1 is the read-only item. SetAcl runs on a thread-pool thread and returns the
        // message that is shown.
        bool readOnly = choice.SelectedIndex == 1;
        var message = await Task.Run(() =>
            Operations.SetAcl(selected.FullPath, readOnly));
        Flash(message);
        _active.Reload();
    }

    // ----- Drag and drop to the sidebar -----------------------------------

    private void OnSidebarDragOver(object sender, DragEventArgs e)
    {
        // Offers a link operation with a caption, so a drag over the sidebar reads as adding a
        // favourite.
        e.AcceptedOperation = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Link;
        e.DragUIOverride.Caption = "Add to Favourites";
    }

    private async void OnSidebarDrop(object sender, DragEventArgs e)
    {
        // Only text data is read. A drop whose text is not an existing directory is ignored
        // without a message.
        if (!e.DataView.Contains(Windows.ApplicationModel.DataTransfer.StandardDataFormats.Text)) return;
        string path = await e.DataView.GetTextAsync();
        if (!Directory.Exists(path)) return;
        _store.AddFavourite(path);
        RefreshSidebar();
        Flash("Added " + Path.GetFileName(path) + " to Favourites");
    }

    private void RefreshSidebar()
    {
        // Starts from the list already bound to Favorites, which holds the fixed entries plus
        // earlier additions. Only saved paths that are not already present are appended.
        var list = Favorites.ItemsSource as List<SidebarEntry> ?? new List<SidebarEntry>();
        foreach (var path in _store.Current.Favourites)
        {
            if (!list.Any(item => item.Path == path))
            {
                // The label is the last folder name, so "D:\Work\Photos\" becomes "Photos" once
                // the trailing separator is trimmed.
                list.Add(new SidebarEntry(Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar)), "\uE734", path));
            }
        }
        // List<T> raises no change notifications, so a new list instance is assigned to make the
        // control show the additions.
        Favorites.ItemsSource = new List<SidebarEntry>(list);
    }

    private void SetActive(Pane pane)
    {
        // Only two panes exist, so exactly one of them is flagged active.
        _active = pane;
        LeftPane.SetActive(pane == LeftPane);
        RightPane.SetActive(pane == RightPane);
    }

    // ----- Licence ----------------------------------------------------------

    // Trial, free, or paid, for this build.
    private void RefreshLicence()
    {
        // If the stored record cannot be read, a not-started status with an explanatory message is
        // used instead.
        LicenseStatus status;
        try
        {
            // One bad read of the stored record must not leave the window
            // with no licence state at all.
            status = _licence.Status();
        }
        catch (Exception ex)
        {
            App.Log("Licence read failed: " + ex.Message);
            status = new LicenseStatus(LicenseState.NotStarted, null,
                "Twinpane could not read the licence on this PC.");
        }
        LicenceButton.Content = status.Label;
        // A paid status shows the right pane and gives its column a star width. Otherwise the
        // column is set to 0 so the left pane fills the window, and tabs are disabled in both
        // panes.
        RightPane.Visibility = status.PermitsPaid ? Visibility.Visible : Visibility.Collapsed;
        RightColumn.Width = status.PermitsPaid
            ? new GridLength(1, GridUnitType.Star)
            : new GridLength(0);
        LeftPane.SetTabsAllowed(status.PermitsPaid);
        RightPane.SetTabsAllowed(status.PermitsPaid);
        App.Log($"Licence {status.State} · permits paid {(status.PermitsPaid ? "yes" : "no")} · {status.Message}");
    }

    private async void OnLicence(object sender, RoutedEventArgs e)
    {
        // The dialog receives the current status. The licence and status bar are refreshed after
        // it closes, whatever the user did in it.
        var dialog = new LicenseDialog(_licence, _licence.Status());
        dialog.XamlRoot = Content.XamlRoot;
        await dialog.ShowAsync();
        RefreshLicence();
        UpdateStatus();
    }

    private void OnSidebarClick(object sender, RoutedEventArgs e)
    {
        // Sidebar buttons carry their folder path in Tag. Paths that no longer exist are ignored,
        // and SetActive re-applies the active highlight.
        if (sender is Button button && button.Tag is string path && Directory.Exists(path))
        {
            _active.Load(path);
            SetActive(_active);
        }
    }

    /// <summary>
    /// Any pane that is not the left one maps to the left pane.
    /// </summary>
    private Pane Other(Pane pane) => pane == LeftPane ? RightPane : LeftPane;

    private void OnCopy(object sender, RoutedEventArgs e)
        => Act("Copy", FileOperations.Copy);

    private void OnMove(object sender, RoutedEventArgs e)
        => Act("Move", FileOperations.Move);

    /// <summary>
    /// Shared by Copy and Move. The selection comes from the active pane and the destination is the
    /// other pane's folder. The operation returns the message to show, and failures log the full
    /// exception, not just its message.
    /// </summary>
    private void Act(string verb, Func<string, string, string> operation)
    {
        var selected = _active.Selected;
        if (selected == null)
        {
            Flash(verb + ": select something first");
            return;
        }
        var destination = Other(_active).CurrentPath;
        if (string.IsNullOrEmpty(destination) || !Directory.Exists(destination))
        {
            Flash(verb + ": the other pane has no folder");
            return;
        }
        try
        {
            Flash(operation(selected.FullPath, destination));
            _active.Reload();
            Other(_active).Reload();
            App.Log(verb + ": " + selected.FullPath + " -> " + destination);
        }
        catch (Exception ex)
        {
            Flash(verb + " failed: " + ex.Message);
            App.Log(verb + " failed: " + ex);
        }
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        // Deletes the single selected item and reloads only the active pane.
        var selected = _active.Selected;
        if (selected == null)
        {
            Flash("Delete: select something first");
            return;
        }
        try
        {
            Flash(FileOperations.Delete(selected.FullPath));
            _active.Reload();
            App.Log("Delete: " + selected.FullPath);
        }
        catch (Exception ex)
        {
            Flash("Delete failed: " + ex.Message);
            App.Log("Delete failed: " + ex);
        }
    }

    private void OnNewFolder(object sender, RoutedEventArgs e)
    {
        try
        {
            // The undo target is worked out through Operations.Unique before the folder is
            // created. Directory.Delete without recursion fails on a folder that has since gained
            // content; that failure is logged and the folder stays.
            string folder = Operations.Unique(Path.Combine(_active.CurrentPath, "New Folder"));
            var message = FileOperations.NewFolder(_active.CurrentPath);
            _undo.Push(() =>
            {
                try { if (Directory.Exists(folder)) Directory.Delete(folder); }
                catch (Exception ex) { App.Log("undo failed: " + ex.Message); }
                _active.Reload();
            });
            Flash(message);
            _active.Reload();
        }
        catch (Exception ex)
        {
            Flash("New folder failed: " + ex.Message);
        }
    }

    // Newest first, kept for the whole session.
    private void Record(string message)
    {
        // Lines are stamped with hours and minutes and inserted at the front. Once the list passes
        // 200, the last entry, which is the oldest, is dropped: the 201st line pushes out the
        // first one recorded.
        _operations.Insert(0, $"{DateTime.Now:HH:mm} {message}");
        if (_operations.Count > 200) _operations.RemoveAt(_operations.Count - 1);
    }

    /// <summary>
    /// Every user-facing message is recorded in the history, shown in the status bar and logged. A
    /// later UpdateStatus call replaces the status text.
    /// </summary>
    private void Flash(string message)
    {
        Record(message);
        StatusText.Text = message;
        App.Log(message);
    }

    private void OnRefreshAll(object sender, RoutedEventArgs e)
    {
        // Reloads each pane by loading its current folder again.
        LeftPane.Load(LeftPane.CurrentPath);
        RightPane.Load(RightPane.CurrentPath);
    }

    // ----- Inspector --------------------------------------------------------

    private void ShowInInspector(Entry entry)
    {
        // Every conditional part is reset on each call, so a preview or tag line from the previous
        // entry never lingers.
        bool hasEntry = entry != null;
        InspectorEmpty.Visibility = hasEntry ? Visibility.Collapsed : Visibility.Visible;
        InspectorKind.Visibility = hasEntry ? Visibility.Visible : Visibility.Collapsed;
        InspectorSize.Visibility = hasEntry ? Visibility.Visible : Visibility.Collapsed;
        InspectorModified.Visibility = hasEntry ? Visibility.Visible : Visibility.Collapsed;
        InspectorPath.Visibility = hasEntry ? Visibility.Visible : Visibility.Collapsed;
        PreviewFrame.Visibility = Visibility.Collapsed;
        TextFrame.Visibility = Visibility.Collapsed;
        InspectorTags.Visibility = Visibility.Collapsed;

        // With no entry, the inspector shows the active pane's folder and clears the preview.
        if (entry == null)
        {
            InspectorKind.Text = "";
            InspectorSize.Text = "";
            InspectorModified.Text = "";
            InspectorPath.Text = _active.CurrentPath;
            InspectorPreview.Source = null;
            UpdateStatus();
            return;
        }
        InspectorKind.Text = entry.IsFolder ? "Folder · " + entry.Name : "File · " + entry.Name;
        // Folders show a dash because they have no size.
        InspectorSize.Text = entry.IsFolder ? "—" : entry.Size;
        InspectorModified.Text = entry.Modified;
        InspectorPath.Text = entry.FullPath;
        // Tags first, then a preview for images and text files.
        var tags = _store.TagsFor(entry.FullPath);
        if (tags.Count > 0)
        {
            InspectorTags.Text = "Tags · " + string.Join(", ", tags);
            InspectorTags.Visibility = Visibility.Visible;
        }
        if (!entry.IsFolder)
        {
            string extension = Path.GetExtension(entry.Name).ToLowerInvariant();
            // Image files get a bitmap preview. A failure only logs and leaves the frame hidden.
            if (new[] { ".jpg", ".jpeg", ".png", ".gif", ".bmp", ".webp" }.Contains(extension))
            {
                try
                {
                    InspectorPreview.Source = new BitmapImage(new Uri(entry.FullPath));
                    PreviewFrame.Visibility = Visibility.Visible;
                }
                catch (Exception ex) { App.Log("preview failed: " + ex.Message); }
            }
            else if (new[] { ".txt", ".md", ".csv", ".json", ".xml", ".yml", ".yaml", ".log", ".cs", ".ps1", ".js" }.Contains(extension))
            {
                try
                {
                    string text = File.ReadAllText(entry.FullPath);
                    InspectorText.Text = text.Length > 1200 ? text.Substring(0, 1200) : text;
                    TextFrame.Visibility = Visibility.Visible;
                }
                catch (Exception ex) { App.Log("text preview failed: " + ex.Message); }
            }
        }
        UpdateStatus();
    }

    private void UpdateStatus()
    {
        // Shows the active pane's folder with the single selected name, or "0 selected", and
        // replaces any message that Flash left there.
        var entry = _active.Selected;
        StatusText.Text = entry == null
            ? _active.CurrentPath + "  ·  0 selected"
            : _active.CurrentPath + "  ·  " + entry.Name;
    }
}
