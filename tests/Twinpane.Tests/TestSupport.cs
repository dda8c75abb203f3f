/*
 * Supports the tests in three ways. A module initializer points the per-user data folder at a
 * throwaway directory, and TempFolder gives each test its own folder. LocalServer starts a server
 * process on a free loopback port and blocks until that port accepts connections.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Twinpane.Tests;

/// <summary>Keeps FeatureStore and LicenseStore (LocalApplicationData on Linux) out of the real profile.</summary>
internal static class TestProfile
{
    /// <summary>
    /// This runs once, as the assembly loads and before any test, so every store lands in this
    /// folder, which is deleted with its contents at process exit.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryProfile()
    {
        var profile = Directory.CreateTempSubdirectory("twinpane-profile-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", profile);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(profile, true);
    }
}

/// <summary>A temporary folder, removed with everything in it.</summary>
internal sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("twinpane-").FullName;

    public string File(string name, string text = "")
    {
        var path = System.IO.Path.Combine(Path, name);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        System.IO.File.WriteAllText(path, text);
        return path;
    }

    public string Folder(string name) => Directory.CreateDirectory(System.IO.Path.Combine(Path, name)).FullName;

    public void Dispose() => Directory.Delete(Path, true);
}

/// <summary>A real server from Debian's packages, started on a free port on 127.0.0.1 and stopped after.</summary>
internal sealed class LocalServer : IDisposable
{
    private readonly Process _process;

    public int Port { get; }

    public LocalServer(string program, params string[] arguments)
    {
        // Binding port 0 makes the system choose a free port, which is read back from the
        // endpoint. The listener then stops so the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();

        var start = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each argument as its own item, so paths with spaces need no quoting.
        foreach (var argument in arguments) start.ArgumentList.Add(argument.Replace("{port}", Port.ToString()));
        _process = Process.Start(start)!;
        // Reading both redirected streams in the background keeps the child from blocking on a
        // full pipe.
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();

        // This makes up to 150 connection attempts 100 ms apart, about 15 seconds in all. A
        // successful connect means the server is listening, and an exited process ends the wait
        // early.
        for (var waited = 0; waited < 150; waited++)
        {
            try
            {
                using var probe = new TcpClient("127.0.0.1", Port);
                return;
            }
            catch (SocketException)
            {
                if (_process.HasExited) break;
                Thread.Sleep(100);
            }
        }
        // The process is stopped before throwing, so a failed start leaves nothing running.
        Dispose();
        throw new InvalidOperationException(program + " did not start listening on port " + Port);
    }

    public void Dispose()
    {
        // Killing the whole tree also stops any processes the server started, and WaitForExit lets
        // the exit finish before the handle is released.
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}
