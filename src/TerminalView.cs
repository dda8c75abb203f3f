/*
 * Lays out a scrolling fixed-width output area above a one-line command box, then starts a
 * ShellSession in the given folder. Each line the session raises through Output is queued on the
 * control's DispatcherQueue before Append touches the text. Enter sends the box's text to the
 * session and clears the box. If the session can't start, the reason is printed and _session stays
 * null, so Enter then does nothing.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Twinpane.WinUI;

/// <summary>A terminal tab: a live command prompt started in the pane's folder, over <see cref="ShellSession"/>.</summary>
public sealed class TerminalView : UserControl
{
    private readonly ShellSession? _session;
    private readonly TextBlock _output;
    private readonly ScrollViewer _scroller;
    private readonly TextBox _input;

    public TerminalView(string folder)
    {
        var font = new FontFamily("Consolas");
        _output = new TextBlock { FontFamily = font, FontSize = 12, IsTextSelectionEnabled = true };
        _scroller = new ScrollViewer { Content = _output, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto };
        _input = new TextBox { FontFamily = font, FontSize = 12, PlaceholderText = "Command", Margin = new Thickness(0, 4, 0, 0) };
        _input.KeyDown += OnInputKeyDown;

        var grid = new Grid { Padding = new Thickness(8) };
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(_input, 1);
        grid.Children.Add(_scroller);
        grid.Children.Add(_input);
        Content = grid;

        try
        {
            _session = new ShellSession(folder);
            _session.Output += line => DispatcherQueue.TryEnqueue(() => Append(line));
        }
        catch (Exception ex)
        {
            Append("The shell could not be started: " + ex.Message);
        }
    }

    private void Append(string line)
    {
        _output.Text += line + "\n";
        // Layout is updated first so that ScrollableHeight includes the new line; the view then
        // scrolls to the bottom.
        _scroller.UpdateLayout();
        _scroller.ChangeView(null, _scroller.ScrollableHeight, null);
    }

    private void OnInputKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != VirtualKey.Enter || _session is null) return;
        _session.Send(_input.Text);
        _input.Text = "";
        // Marks Enter as handled so it is not processed further.
        e.Handled = true;
    }
}
