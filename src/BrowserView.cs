/*
 * Holds one folder's entries as read from disk and derives two things from them: the shown list
 * (filtered, then sorted by FileQuery) and a selection of Entry objects taken from that list. Load
 * fills _entries. Arrange then recomputes _shown and drops selected entries that are no longer
 * shown, and Render rebuilds the whole control for the current mode and reapplies the selection; a
 * new path, sort or filter passes through this chain. The selection lives in _selection rather
 * than in the list control, so it survives re-renders and view switches. Double-tapping a folder
 * loads it and raises PathChanged, and in column mode the selected folder's contents are read into
 * a second column.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace Twinpane.WinUI;

/// <summary>
/// The file view inside a pane tab: one folder read from disk, filtered and sorted by the
/// project's own rules, shown as a list, as tiles or as columns, with a selection of its own.
/// </summary>
public sealed class BrowserView : UserControl
{
    /// <summary>
    /// Every entry from the last Load, before filtering; Summary compares its count with _shown to
    /// report how many the filter hides.
    /// </summary>
    private readonly List<Entry> _entries = new();
    private List<Entry> _shown = new();
    /// <summary>
    /// Selected is the first element here: after a click it is the earliest pick still selected,
    /// and after Select it is the first in shown order.
    /// </summary>
    private List<Entry> _selection = new();
    /// <summary>
    /// Built by the last Render and replaced on every render, like _childColumn, so references to
    /// it go stale after any view, sort or filter change.
    /// </summary>
    private ListViewBase? _list;
    private ListView? _childColumn;
    private ViewMode _mode = ViewMode.List;
    private string _path = "";
    private string _filter = "";
    private string _error = "";
    private bool _descending;
    /// <summary>
    /// Set while ShowSelection writes into the control, so OnListSelectionChanged ignores the
    /// events that writing raises.
    /// </summary>
    private bool _updating;

    public event Action<Entry?>? SelectionChanged;
    public event Action<string>? PathChanged;

    public SortKey Sort { get; private set; } = SortKey.Name;
    public bool ShowHidden { get; private set; }
    public Entry? Selected => _selection.FirstOrDefault();
    public IReadOnlyList<Entry> Selection => _selection;

    /// <summary>
    /// Example: 40 entries read and a filter leaving 12 gives "12 of 40 item(s)"; after a failed
    /// read the exception's message replaces the count.
    /// </summary>
    public string Summary => _error.Length > 0
        ? "Could not read this folder: " + _error
        : _shown.Count == _entries.Count
            ? $"{_shown.Count} item(s)"
            : $"{_shown.Count} of {_entries.Count} item(s)";

    /// <summary>Reads the folder from disk and shows it; the entries still there stay selected.</summary>
    public void Load(string path)
    {
        // The path is stored even if reading fails, so GoUp still works from it.
        _path = path;
        _error = "";
        _entries.Clear();
        try
        {
            _entries.AddRange(Read(path));
        }
        catch (Exception ex)
        {
            // Read is lazy, so AddRange may already have added some entries when the exception
            // arrives; clearing again keeps a half-read listing from being shown.
            _entries.Clear();
            _error = ex.Message;
        }
        // Matching is by full path, ignoring case, because this read produced new Entry objects
        // rather than the ones selected before.
        var kept = _selection.Select(entry => entry.FullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        _selection = _entries.Where(entry => kept.Contains(entry.FullPath)).ToList();
        Arrange();
    }

    public void Render()
    {
        // Both are reset first, so in modes without a child column ShowChildColumn finds none and
        // does nothing.
        _list = null;
        _childColumn = null;
        switch (_mode)
        {
            case ViewMode.Tiles:
                _list = NewList(new GridView(), _shown, ViewMode.Tiles);
                Content = _list;
                break;
            case ViewMode.Columns:
                _list = NewList(new ListView(), _shown, ViewMode.Columns);
                // The child column only displays; its items can't be selected, so the selection
                // stays with the folder's own column.
                _childColumn = new ListView { SelectionMode = ListViewSelectionMode.None };
                var columns = new Grid { ColumnSpacing = 4 };
                columns.ColumnDefinitions.Add(new ColumnDefinition());
                columns.ColumnDefinitions.Add(new ColumnDefinition());
                Grid.SetColumn(_childColumn, 1);
                columns.Children.Add(_list);
                columns.Children.Add(_childColumn);
                Content = columns;
                break;
            default:
                _list = NewList(new ListView(), _shown, ViewMode.List);
                Content = _list;
                break;
        }
        // The new control starts with nothing selected, so the stored selection is written back
        // into it.
        ShowSelection();
    }

    public void GoUp()
    {
        // Trimming the trailing separator first makes C:\a\ go up to C:\ rather than to C:\a; at a
        // root such as C:\ the parent is null and nothing happens.
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(_path));
        if (string.IsNullOrEmpty(parent)) return;
        Open(parent);
    }

    public void SetView(ViewMode mode)
    {
        // Only the controls are rebuilt; the folder is not read again.
        _mode = mode;
        Render();
    }

    public void SetSort(SortKey key, bool descending)
    {
        Sort = key;
        _descending = descending;
        Arrange();
    }

    public void SetFilter(string filter)
    {
        _filter = filter ?? "";
        Arrange();
    }

    /// <summary>
    /// Only the flag changes; it takes effect in Read at the next Load.
    /// </summary>
    public void SetShowHidden(bool show) => ShowHidden = show;

    public void SelectAll() => Select(_shown);

    /// <summary>
    /// These replace the selection with the shown entries that pass the test and return how many
    /// were picked; entries hidden by the current filter are never picked.
    /// </summary>
    public int Matching(string pattern) => Select(FileQuery.Filter(_shown, pattern));

    public int MatchingKind(string kind) => Select(_shown.Where(entry => Kinds.Is(entry.Name, kind)));

    public int SelectPaths(IEnumerable<string> paths)
    {
        // Paths compare ignoring case, the same way Load keeps a selection across reads.
        var wanted = paths.ToHashSet(StringComparer.OrdinalIgnoreCase);
        return Select(_shown.Where(entry => wanted.Contains(entry.FullPath)));
    }

    private IEnumerable<Entry> Read(string path)
    {
        foreach (var info in new DirectoryInfo(path).EnumerateFileSystemInfos())
        {
            // Hidden entries are dropped here, at read time, so _entries never holds them while
            // ShowHidden is off.
            if (!ShowHidden && info.Attributes.HasFlag(FileAttributes.Hidden)) continue;
            // Folders get 0 bytes and an empty Size text.
            var bytes = info is FileInfo file ? file.Length : 0;
            var folder = info is DirectoryInfo;
            yield return new Entry
            {
                Name = info.Name,
                FullPath = info.FullName,
                IsFolder = folder,
                Bytes = bytes,
                Size = folder ? "" : Readable(bytes),
                ModifiedAt = info.LastWriteTime,
                Modified = info.LastWriteTime.ToString("g", CultureInfo.CurrentCulture),
            };
        }
    }

    private static string Readable(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB", "TB" };
        double size = bytes;
        var unit = 0;
        // Divides by 1024 until the value is below 1024 or the unit is TB: 1536 bytes gives 1.5
        // KB, 1048576 gives 1 MB, and anything larger than TB stays in TB.
        while (size >= 1024 && unit < units.Length - 1)
        {
            size /= 1024;
            unit++;
        }
        // Below 1024 the exact byte count is shown; above it at most one decimal is shown, so 1024
        // reads as 1 KB, not 1.0 KB.
        return unit == 0 ? $"{bytes} B" : $"{size:0.#} {units[unit]}";
    }

    // What is shown: the project's filter, then its sort, with the selection kept to what is shown.
    private IEnumerable<Entry> Arranged(IEnumerable<Entry> entries)
        => FileQuery.Order(FileQuery.Filter(entries, _filter), Sort, _descending);

    private void Arrange()
    {
        _shown = Arranged(_entries).ToList();
        // Uses Entry's own equality; anything selected but now filtered out leaves the selection,
        // so it never holds an entry the user can't see.
        var shown = _shown.ToHashSet();
        _selection.RemoveAll(entry => !shown.Contains(entry));
        Render();
        // Raised after every load, sort or filter change, whether or not the selection actually
        // changed.
        SelectionChanged?.Invoke(Selected);
    }

    private void Open(string folder)
    {
        Load(folder);
        // Raised after Load, so listeners see the new folder already read, even when reading it
        // failed.
        PathChanged?.Invoke(folder);
    }

    private int Select(IEnumerable<Entry> entries)
    {
        // Replaces the selection rather than adding to it.
        _selection = entries.ToList();
        ShowSelection();
        SelectionChanged?.Invoke(Selected);
        return _selection.Count;
    }

    private ListViewBase NewList(ListViewBase list, IEnumerable<Entry> entries, ViewMode mode)
    {
        // Extended allows Ctrl and Shift multi-selection.
        list.SelectionMode = ListViewSelectionMode.Extended;
        if (list is ListView)
        {
            // Stretching the item content lets each row's grid take the full width, so the size
            // and date columns line up at the right edge; GridView tiles keep their fixed width.
            list.ItemContainerStyle = new Style(typeof(ListViewItem));
            list.ItemContainerStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
        }
        list.CanDragItems = true;
        // Builds one element per entry up front, each with its Entry in Tag; ShowSelection and
        // both event handlers map items back through that Tag.
        list.ItemsSource = entries.Select(entry => Item(entry, mode)).ToList();
        list.SelectionChanged += OnListSelectionChanged;
        list.DragItemsStarting += OnDragItemsStarting;
        return list;
    }

    // One item through its EntryRow: the shell icon, or the entry's glyph where there is none.
    private FrameworkElement Item(Entry entry, ViewMode mode)
    {
        var row = new EntryRow { Entry = entry, Icon = ShellIcons.Load(entry.FullPath, entry.IsFolder) };
        // Tiles use a 48-pixel icon and the other modes 20, with the fallback glyph at 80 percent
        // of that: 38.4 or 16.
        var iconSize = mode == ViewMode.Tiles ? 48 : 20;
        var icon = new Grid
        {
            Width = iconSize,
            Height = iconSize,
            Children =
            {
                new Image { Source = row.Icon, Visibility = row.IconVisibility },
                new FontIcon
                {
                    Glyph = entry.Glyph,
                    FontSize = iconSize * 0.8,
                    Visibility = row.Icon is null ? Visibility.Visible : Visibility.Collapsed,
                },
            },
        };
        var name = new TextBlock { Text = row.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        Panel item;
        if (mode == ViewMode.Tiles)
        {
            name.TextAlignment = TextAlignment.Center;
            name.TextWrapping = TextWrapping.Wrap;
            name.MaxLines = 2;
            // Tiles are 96 wide, with the name centred and wrapped to at most two lines before it
            // is trimmed.
            item = new StackPanel { Width = 96, Spacing = 4, Padding = new Thickness(4), Children = { icon, name } };
        }
        else
        {
            var grid = new Grid { ColumnSpacing = 10 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.Children.Add(icon);
            Grid.SetColumn(name, 1);
            grid.Children.Add(name);
            if (mode == ViewMode.List)
            {
                // List rows add a 90-wide size column and a 150-wide date column after the
                // auto-sized icon and the name, which takes the remaining width.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                var secondary = (Brush)Application.Current.Resources["SecondaryText"];
                var size = new TextBlock { Text = row.Size, Foreground = secondary, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
                var modified = new TextBlock { Text = row.Modified, Foreground = secondary, VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(size, 2);
                Grid.SetColumn(modified, 3);
                grid.Children.Add(size);
                grid.Children.Add(modified);
            }
            item = grid;
        }
        item.Tag = entry;
        // A transparent brush, unlike no background, makes the empty parts of the item
        // hit-testable, so a double tap anywhere on it registers.
        item.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        item.DoubleTapped += (_, _) =>
        {
            // Double-tapping a file does nothing here.
            if (entry.IsFolder) Open(entry.FullPath);
        };
        return item;
    }

    // The items of the selected subfolder, beside the folder's own column.
    private void ShowChildColumn()
    {
        if (_childColumn is null) return;
        // Only a folder at the head of the selection fills the column; a file or an empty
        // selection clears it.
        var folder = Selected is { IsFolder: true } selected ? selected.FullPath : null;
        List<Entry> children;
        try
        {
            // The children get the same filter and sort as the main column and are read from disk
            // on every call, with hidden entries handled as in Read.
            children = folder is null ? new List<Entry>() : Arranged(Read(folder)).ToList();
        }
        catch (Exception ex)
        {
            // An unreadable folder is logged and shown as an empty column, so the selection change
            // itself does not fail.
            App.Log("could not read " + folder + ": " + ex.Message);
            children = new List<Entry>();
        }
        _childColumn.ItemsSource = children.Select(entry => Item(entry, ViewMode.Columns)).ToList();
    }

    private void ShowSelection()
    {
        // The pattern checks that a control exists and recovers the element list that NewList
        // assigned.
        if (_list?.ItemsSource is not List<FrameworkElement> items) return;
        _updating = true;
        // Clearing raises SelectionChanged with the removed items; without _updating the handler
        // would empty _selection before it could be reapplied.
        _list.SelectedItems.Clear();
        var selected = _selection.ToHashSet();
        foreach (var item in items.Where(item => selected.Contains((Entry)item.Tag)))
        {
            _list.SelectedItems.Add(item);
        }
        _updating = false;
        ShowChildColumn();
    }

    private void OnListSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_updating || _list is null) return;
        // Each item's Tag is the Entry it was built for, so _selection keeps holding the same
        // objects as _shown.
        foreach (var removed in e.RemovedItems.OfType<FrameworkElement>()) _selection.Remove((Entry)removed.Tag);
        foreach (var added in e.AddedItems.OfType<FrameworkElement>()) _selection.Add((Entry)added.Tag);
        ShowChildColumn();
        SelectionChanged?.Invoke(Selected);
    }

    // The drag carries the entry's full path as text, which the sidebar takes as a favourite.
    private void OnDragItemsStarting(object sender, DragItemsStartingEventArgs e)
    {
        // Only the first dragged item is carried, even when several are selected.
        if (e.Items.FirstOrDefault() is not FrameworkElement { Tag: Entry entry }) return;
        e.Data.SetText(entry.FullPath);
        e.Data.RequestedOperation = DataPackageOperation.Copy | DataPackageOperation.Link;
    }
}
