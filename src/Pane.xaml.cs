/*
 * Hosts a file-browser pane with a strip of tabs, where each tab shows either a folder BrowserView
 * or a TerminalView, and one tab is active at a time. Navigation, tab switches, sorting, filtering
 * and view changes all act on _active. ShowActive or PaintTabs then updates the content area,
 * breadcrumb, tab labels and CountText to match. Folder tabs report their own navigation back
 * through the view's PathChanged event, and they forward selection only while active. The
 * breadcrumb is rebuilt from the active path, and each crumb calls Load to jump to that ancestor
 * folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Twinpane.WinUI;

public sealed partial class Pane : UserControl
{
    /// <summary>
    /// The tab whose content is shown and that every command acts on; nothing in this class sets it
    /// back to null once the constructor has opened the first tab.
    /// </summary>
    private PaneTab? _active;
    /// <summary>
    /// Tabs in strip order, kept in step with the buttons added to TabStrip.
    /// </summary>
    private readonly List<PaneTab> _tabs = new();

    public event Action<Entry?>? SelectionChanged;
    public bool IsActive { get; private set; } = true;

    public Pane()
    {
        InitializeComponent();
        // Opening one tab here gives CloseTab, which never removes the last tab, something to fall
        // back to.
        AddFolderTab(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    /// <summary>Lets a router veto new-tab requests.</summary>
    private bool _tabsAllowed = true;
    public void SetTabsAllowed(bool allowed) => _tabsAllowed = allowed;

    public string CurrentPath => _active?.Path ?? "";
    public Entry? Selected => _active?.View.Selected;
    public IReadOnlyList<Entry> Selection => _active?.View.Selection ?? Array.Empty<Entry>();
    /// <summary>
    /// Null for a terminal tab, whose View is only a placeholder.
    /// </summary>
    public BrowserView? ActiveView => _active?.IsTerminal == true ? null : _active?.View;

    public void SetActive(bool active)
    {
        IsActive = active;
        PaintTabs();
    }

    public void Load(string path)
    {
        // A terminal tab cannot show a folder, so the path opens in a new folder tab instead of
        // replacing the terminal.
        if (_active is null || _active.IsTerminal)
        {
            AddFolderTab(path);
            return;
        }
        // Otherwise the active folder tab is retargeted in place, and its title, breadcrumb and
        // tab label follow the new path.
        _active.Path = path;
        _active.View.Load(path);
        _active.Title = FolderName(path);
        BuildBreadcrumb(path);
        PaintTabs();
    }

    public void Reload() => _active?.View.Load(_active.Path);

    public void AddTerminalTab()
    {
        var terminal = new TerminalView(CurrentPath);
        // The terminal tab still gets an empty BrowserView, so code that reads _active.View
        // without checking IsTerminal, such as Selected and PaintTabs, has an object to read.
        var tab = new PaneTab { IsTerminal = true, Title = "Terminal", Path = CurrentPath, View = new BrowserView() };
        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SegmentButton"],
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { new FontIcon { Glyph = "\uE756", FontSize = 12 }, new TextBlock { Text = "Terminal", FontSize = 13 } } },
            Tag = tab
        };
        button.Click += (_, _) => { _active = tab; ShowActive(); };
        tab.Button = button;
        tab.Terminal = terminal;
        _tabs.Add(tab);
        TabStrip.Children.Add(button);
        _active = tab;
        ShowActive();
    }

    public void AddTab()
    {
        if (!_tabsAllowed) return;
        // The new tab opens on the active tab's folder, or on the user profile when no path is
        // known.
        AddFolderTab(string.IsNullOrEmpty(CurrentPath) ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) : CurrentPath);
    }

    public void CloseTab()
    {
        // Closing does nothing when only one tab is left. After a removal, the last tab in the
        // list becomes active, not the neighbour of the closed one.
        if (_active is null || _tabs.Count == 1) return;
        ContentHost.Children.Remove(_active.View);
        TabStrip.Children.Remove(_active.Button);
        _tabs.Remove(_active);
        _active = _tabs[_tabs.Count - 1];
        ShowActive();
    }

    private void AddFolderTab(string path)
    {
        var view = new BrowserView();
        var tab = new PaneTab { Path = path, Title = FolderName(path), View = view };
        // The handler compares against _active at event time, so a background tab's selection
        // never reaches the pane's listeners.
        view.SelectionChanged += entry => { if (ReferenceEquals(tab, _active)) SelectionChanged?.Invoke(entry); };
        // Navigation that starts inside the view, such as GoUp or opening a subfolder, reaches the
        // tab's path, title and breadcrumb only through this event.
        view.PathChanged += updated => { tab.Path = updated; tab.Title = FolderName(updated); BuildBreadcrumb(updated); PaintTabs(); };

        var button = new Button
        {
            Style = (Style)Application.Current.Resources["SegmentButton"],
            Content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                Children = { new FontIcon { Glyph = "\uE8B7", FontSize = 12 }, new TextBlock { Text = tab.Title, FontSize = 13 } } },
            Tag = tab
        };
        button.Click += (_, _) => { _active = tab; ShowActive(); };
        tab.Button = button;

        _tabs.Add(tab);
        TabStrip.Children.Add(button);
        _active = tab;
        // Load runs before ShowActive, which renders the view and reads its Summary for CountText.
        _active.View.Load(path);
        ShowActive();
    }

    private void ShowActive()
    {
        // Clearing first leaves exactly one tab's content in the host.
        ContentHost.Children.Clear();
        if (_active is null) return;

        if (_active.IsTerminal)
        {
            TerminalHint.Visibility = Visibility.Collapsed;
            ContentHost.Children.Add(_active.Terminal!);
        }
        else
        {
            TerminalHint.Visibility = Visibility.Collapsed;
            ContentHost.Children.Add(_active.View);
            _active.View.Render();
        }

        BuildBreadcrumb(_active.Path);
        // A terminal has no item count, so the count line is blanked for it.
        CountText.Text = _active.IsTerminal ? "" : _active.View.Summary;
        PaintTabs();
        SelectionChanged?.Invoke(_active.View.Selected);
    }

    private void PaintTabs()
    {
        // The label update casts Children[1] of the button's StackPanel to TextBlock, which holds
        // because both tab builders put the icon first and the label second.
        foreach (var tab in _tabs)
        {
            var active = ReferenceEquals(tab, _active);
            tab.Button.Foreground = (Brush)Application.Current.Resources[active ? "PrimaryText" : "SecondaryText"];
            tab.Button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            tab.Button.BorderThickness = active ? new Thickness(0, 2, 0, 0) : new Thickness(0);
            tab.Button.BorderBrush = (Brush)Application.Current.Resources["OrangeBrush"];
            ((TextBlock)((StackPanel)tab.Button.Content).Children[1]).Text = tab.Title;
        }
        var summary = _active?.View.Summary ?? "";
        // An empty summary leaves the previous CountText in place rather than blanking it.
        if (!string.IsNullOrEmpty(summary)) CountText.Text = summary;
    }

    private static string FolderName(string path)
    {
        // For C:\Work\Docs\ the trailing separator is trimmed and the title is Docs; when
        // GetFileName yields nothing, as for a bare root, the trimmed path itself becomes the
        // title.
        var trimmed = path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var tail = Path.GetFileName(trimmed);
        return string.IsNullOrEmpty(tail) ? trimmed : tail;
    }

    private void BuildBreadcrumb(string path)
    {
        CrumbPanel.Children.Clear();
        if (string.IsNullOrEmpty(path)) return;
        // Splitting drops empty pieces, so \\srv\share\dir gives srv, share, dir, which the next
        // line merges into \\srv\share and dir.
        var parts = path.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // A network path's first crumb is its share, \\server\share.
        if (path.StartsWith(@"\\") && parts.Length > 1) parts = [@"\\" + parts[0] + @"\" + parts[1], .. parts[2..]];
        var accumulated = "";
        for (var i = 0; i < parts.Length; i++)
        {
            // The first crumb gets a trailing backslash so it names the root. For C:\Work\Docs the
            // targets are C:\, then C:\Work, then C:\Work\Docs.
            accumulated = i == 0 ? parts[0] + "\\" : Path.Combine(accumulated, parts[i]);
            if (i > 0)
                CrumbPanel.Children.Add(new FontIcon { Glyph = "\uE76C", FontSize = 8, Opacity = 0.6, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)Application.Current.Resources["SecondaryText"] });
            CrumbPanel.Children.Add(new FontIcon { Glyph = "\uE8B7", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Foreground = (Brush)Application.Current.Resources["SecondaryText"] });
            // accumulated is declared outside the loop and keeps changing, so each button needs
            // its own copy or every crumb would load the deepest path.
            var target = accumulated;
            var crumb = new Button
            {
                Content = new TextBlock { Text = parts[i], FontSize = 14, Foreground = (Brush)Application.Current.Resources["SecondaryText"] },
                Background = new SolidColorBrush(Colors.Transparent),
                BorderThickness = new Thickness(0),
                Padding = new Thickness(4, 0, 4, 0),
                Height = 24,
                CornerRadius = new CornerRadius(5)
            };
            crumb.Click += (_, _) => Load(target);
            CrumbPanel.Children.Add(crumb);
        }
    }

    /// <summary>
    /// Going up is left to the view; its PathChanged event then updates the tab and breadcrumb.
    /// </summary>
    private void OnUp(object sender, RoutedEventArgs e) => _active?.View.GoUp();
    private void OnAddTab(object sender, RoutedEventArgs e) => AddTab();
    private void OnCloseTab(object sender, RoutedEventArgs e) => CloseTab();
    private void OnListView(object sender, RoutedEventArgs e) => SetView(ViewMode.List);
    private void OnTileView(object sender, RoutedEventArgs e) => SetView(ViewMode.Tiles);
    private void OnColumnView(object sender, RoutedEventArgs e) => SetView(ViewMode.Columns);
    private void OnAddTerminal(object sender, RoutedEventArgs e) => AddTerminalTab();

    private void SetView(ViewMode mode)
    {
        if (_active is null || _active.IsTerminal) return;
        _active.View.SetView(mode);
        // Only the button for the chosen mode gets the PaneBrush background and primary text; the
        // other two go transparent with secondary text.
        ColumnButton.Background = mode == ViewMode.Columns ? (Brush)Application.Current.Resources["PaneBrush"] : new SolidColorBrush(Colors.Transparent);
        ColumnButton.Foreground = (Brush)Application.Current.Resources[mode == ViewMode.Columns ? "PrimaryText" : "SecondaryText"];
        ListButton.Background = mode == ViewMode.List ? (Brush)Application.Current.Resources["PaneBrush"] : new SolidColorBrush(Colors.Transparent);
        TileButton.Background = mode == ViewMode.Tiles ? (Brush)Application.Current.Resources["PaneBrush"] : new SolidColorBrush(Colors.Transparent);
        ListButton.Foreground = (Brush)Application.Current.Resources[mode == ViewMode.List ? "PrimaryText" : "SecondaryText"];
        TileButton.Foreground = (Brush)Application.Current.Resources[mode == ViewMode.Tiles ? "PrimaryText" : "SecondaryText"];
        PaintTabs();
    }

    private void OnSortName(object sender, RoutedEventArgs e) => Sort(SortKey.Name);
    private void OnSortSize(object sender, RoutedEventArgs e) => Sort(SortKey.Size);
    private void OnSortDate(object sender, RoutedEventArgs e) => Sort(SortKey.Modified);
    /// <summary>
    /// Re-sorting by the current key means toggling the descending item changes only the direction.
    /// </summary>
    private void OnSortDescending(object sender, RoutedEventArgs e) => Sort(_active?.View.Sort ?? SortKey.Name);

    private void Sort(SortKey key)
    {
        if (_active is null || _active.IsTerminal) return;
        // Missing menu item counts as ascending.
        var descending = DescendingItem?.IsChecked ?? false;
        _active.View.SetSort(key, descending);
        // The sort key name is appended to the count line, for example "12 items · Size" if
        // Summary reads "12 items".
        CountText.Text = $"{_active.View.Summary} · {key}";
    }

    public void SetFilter(string text)
    {
        if (_active is null || _active.IsTerminal) return;
        _active.View.SetFilter(text);
        CountText.Text = _active.View.Summary;
        BuildBreadcrumb(_active.Path);
    }

    public void ToggleHidden()
    {
        if (_active is null || _active.IsTerminal) return;
        // The setting is flipped and then the folder is reloaded from its stored path so the
        // listing reflects it.
        _active.View.SetShowHidden(!_active.View.ShowHidden);
        _active.View.Load(_active.Path);
    }

    public void SelectAll() => _active?.View.SelectAll();
}
