namespace Twinpane.WinUI;

/// <summary>One place in the sidebar, a favourite or a location: its name, icon glyph and folder.</summary>
[Microsoft.UI.Xaml.Data.Bindable]
public sealed record SidebarEntry(string Name, string Glyph, string Path);
