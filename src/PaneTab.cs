using Microsoft.UI.Xaml.Controls;

namespace Twinpane.WinUI;

/// <summary>One tab in a pane: a file view or a terminal, with its own title and path.</summary>
public sealed class PaneTab
{
    /// <summary>
    /// Init-only with View, so a tab never switches between file view and terminal.
    /// </summary>
    public bool IsTerminal { get; init; }
    public BrowserView? View { get; init; }
    public TerminalView? Terminal { get; set; }
    public Button? Button { get; set; }
    public string Title { get; set; } = "Files";
    public string Path { get; set; } = "";
}
