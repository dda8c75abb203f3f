using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;

namespace Twinpane.WinUI;

/// <summary>
/// A live command prompt started in one pane's folder. Nothing is re-run per command:
/// the shell keeps its own notion of the current directory.
/// </summary>
public sealed class ShellSession : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _buffer = new();
    private readonly object _gate = new();

    public string Folder { get; private set; } = "";

    public event Action<string>? Output;

    public ShellSession(string folder)
    {
        // The console is switched to UTF-8 (code page 65001) first, as its output is read.
        var info = new ProcessStartInfo("cmd.exe", "/k chcp 65001 >nul")
        {
            WorkingDirectory = folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
        };
        _process = Process.Start(info) ?? throw new InvalidOperationException("Could not start the shell");
        // stdout and stderr feed the same buffer, interleaved in arrival order, on reader threads.
        _process.OutputDataReceived += (_, args) => Append(args.Data);
        _process.ErrorDataReceived += (_, args) => Append(args.Data);
        // Started only after both handlers are attached, so no early line is missed.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
    }

    public bool Running => !_process.HasExited;

    public void Send(string command)
    {
        if (_process.HasExited) return;
        _process.StandardInput.WriteLine(command);
        _process.StandardInput.Flush();
    }

    /// <summary>The folder the shell is in right now, asked for via `cd`.</summary>
    public async Task<string?> CurrentFolderAsync()
    {
        Send("cd");
        // A fixed wait; output arriving later leaves null or an older matching line.
        await Task.Delay(150).ConfigureAwait(true);

        // Of the last four lines, the newest one that names an existing directory
        // is taken.
        lock (_gate)
        {
            // The buffer is not cleared here, so a folder line from earlier output can still
            // match.
            foreach (var line in _buffer.ToString()
                .Split('\n', StringSplitOptions.RemoveEmptyEntries).Reverse().Take(4))
            {
                var trimmed = line.Trim();
                // Only drive-letter paths such as "C:\Work" pass; UNC paths never do.
                if (trimmed.Length > 2 && trimmed[1] == ':' && Exists(trimmed)) return trimmed;
            }
        }
        return null;
    }

    public string TakeOutput()
    {
        lock (_gate)
        {
            // Read and clear under one lock, so no line lands between them and is lost.
            var text = _buffer.ToString();
            _buffer.Clear();
            return text;
        }
    }

    private void Append(string? line)
    {
        // A null line marks the end of the stream.
        if (line is null) return;
        lock (_gate) _buffer.AppendLine(Strip(line));
        // Raised outside the lock, on the reader thread.
        Output?.Invoke(Strip(line));
    }

    private static string Strip(string text) => Regex.Replace(text, "\\x1b\\[[0-9;]*[A-Za-z]", "");

    public void Dispose()
    {
        try
        {
            if (!_process.HasExited)
            {
                _process.StandardInput.WriteLine("exit");
                // Asks the shell to quit, then kills it and its children after 1.5 s; the process
                // may exit between the check and the write, hence the empty catch.
                if (!_process.WaitForExit(1500)) _process.Kill(entireProcessTree: true);
            }
        }
        catch (Exception)
        {
        }
        _process.Dispose();
    }

    internal static bool Exists(string path)
    {
        // Any exception from an invalid path counts as not existing.
        try { return Directory.Exists(path); } catch { return false; }
    }
}
