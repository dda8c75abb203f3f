/*
 * Speaks FTP over a TcpClient control connection. Each command goes out as a CRLF-terminated UTF-8
 * line, and its reply is checked so that a 4xx or 5xx reply throws IOException. Calls go in order.
 * ConnectAsync reads the greeting and, with TLS, upgrades the control stream after AUTH TLS.
 * LoginAsync logs in and then asks for protected data. ListAsync and DownloadAsync each open a
 * fresh passive data connection through TransferAsync. _protectData, set at login, decides whether
 * those data connections are wrapped in TLS too. Dispose sends QUIT without waiting for a reply
 * and closes everything.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Twinpane.WinUI;

/// <summary>
/// A minimal FTP client with the protocol written out: one control connection, passive data
/// connections, and explicit TLS (AUTH TLS, PROT P) when asked for.
/// </summary>
public sealed class FtpClient(bool useTls) : IDisposable
{
    private TcpClient? _control;
    private Stream? _stream;
    private StreamReader? _reader;
    private string _host = "";
    private bool _protectData;

    public async Task ConnectAsync(string host, int port)
    {
        _host = host;
        _control = new TcpClient();
        await _control.ConnectAsync(host, port).ConfigureAwait(false);
        Use(_control.GetStream());
        // The greeting must be read before any command; otherwise the first command would take the
        // greeting as its own reply.
        Check(await ReadReplyAsync().ConfigureAwait(false));
        if (!useTls) return;

        await CommandAsync("AUTH TLS").ConfigureAwait(false);
        // The open stream is wrapped, and Use swaps the reader so later replies are read through
        // TLS; the host name is what the server certificate is checked against.
        var secure = new SslStream(_stream!);
        await secure.AuthenticateAsClientAsync(host).ConfigureAwait(false);
        Use(secure);
    }

    public async Task LoginAsync(string user, string password)
    {
        var reply = await CommandAsync("USER " + user).ConfigureAwait(false);
        // 331 asks for a password; a server that accepts the user at once replies 230 and no PASS
        // is sent, and a refused login throws from Check.
        if (reply.StartsWith("331")) await CommandAsync("PASS " + password).ConfigureAwait(false);
        if (!useTls) return;

        // PBSZ 0 comes before PROT P; after both, every data connection is wrapped in TLS.
        await CommandAsync("PBSZ 0").ConfigureAwait(false);
        await CommandAsync("PROT P").ConfigureAwait(false);
        _protectData = true;
    }

    /// <summary>The current folder, without "." and "..".</summary>
    public async Task<List<FtpEntry>> ListAsync()
    {
        var text = "";
        await TransferAsync("LIST", async data =>
        {
            using var reader = new StreamReader(data, Encoding.UTF8);
            text = await reader.ReadToEndAsync().ConfigureAwait(false);
        }).ConfigureAwait(false);
        // The text is split on newlines, ParseListLine trims the carriage returns, and blank or
        // unreadable lines come back null and are dropped by OfType.
        return text.Split('\n').Select(ParseListLine).OfType<FtpEntry>().ToList();
    }

    /// <summary>Fetches a file of the current folder into <paramref name="folder"/> under a free name.</summary>
    public async Task<string> DownloadAsync(string name, string folder)
    {
        // Binary mode, so the file's bytes arrive unchanged.
        await CommandAsync("TYPE I").ConfigureAwait(false);
        var target = "";
        await TransferAsync("RETR " + name, async data =>
        {
            // Path.GetFileName keeps only the last part of the name, so the file lands directly in
            // folder.
            target = Operations.Unique(Path.Combine(folder, Path.GetFileName(name)));
            await using var file = File.Create(target);
            await data.CopyToAsync(file).ConfigureAwait(false);
        }).ConfigureAwait(false);
        return target;
    }

    /// <summary>The address and port of a "227 Entering Passive Mode (h1,h2,h3,h4,p1,p2)" reply.</summary>
    public static void ParsePassive(string reply, out string host, out int port)
    {
        var match = Regex.Match(reply, @"(\d+),(\d+),(\d+),(\d+),(\d+),(\d+)");
        if (!match.Success) throw new IOException("Could not read the passive reply: " + reply);
        var numbers = match.Groups.Values.Skip(1).Select(group => int.Parse(group.Value)).ToArray();
        host = string.Join(".", numbers.Take(4));
        port = numbers[4] * 256 + numbers[5];
    }

    /// <summary>One line of a UNIX or Windows (IIS) listing; null for ".", "..", "total N" and what it can't read.</summary>
    public static FtpEntry? ParseListLine(string line)
    {
        line = line.TrimEnd('\r', '\n');
        string name;
        bool folder;
        long size;
        // UNIX form: a type character, nine or more permission characters, the link count, the
        // owner and optional group, the size, month and day, then a time or year and the name.
        // "-rw-r--r-- 1 owner group 1234 Jan 5 12:34 notes.txt" gives a 1234-byte file named
        // notes.txt.
        var unix = Regex.Match(line,
            @"^([-dl])\S{9}\S*\s+\d+\s+(?:\S+\s+){1,2}(\d+)\s+[A-Za-z]{3}\s+\d{1,2}\s+(?:\d{1,2}:\d{2}|\d{4})\s(.+)$");
        // Windows form: "01-05-24  12:34PM  <DIR>  docs" gives a folder named docs with size 0.
        var windows = Regex.Match(line, @"^\d{2}-\d{2}-\d{2,4}\s+\d{1,2}:\d{2}[AaPp][Mm]\s+(<DIR>|\d+)\s+(.+)$");
        if (unix.Success)
        {
            folder = unix.Groups[1].Value == "d";
            size = long.Parse(unix.Groups[2].Value);
            name = unix.Groups[3].Value.TrimStart();
            // A link shown as "name -> target" keeps only the name, and links count as files.
            if (unix.Groups[1].Value == "l" && name.Contains(" -> ")) name = name[..name.IndexOf(" -> ")];
        }
        else if (windows.Success)
        {
            folder = windows.Groups[1].Value == "<DIR>";
            size = folder ? 0 : long.Parse(windows.Groups[1].Value);
            name = windows.Groups[2].Value;
        }
        else
        {
            return null;
        }
        return name is "." or ".." ? null : new FtpEntry(name, folder, size);
    }

    public void Dispose()
    {
        try
        {
            // QUIT is best-effort, so a connection that is already gone does not stop the disposal
            // below.
            _stream?.Write(Encoding.UTF8.GetBytes("QUIT\r\n"));
        }
        catch (Exception)
        {
        }
        _reader?.Dispose();
        _stream?.Dispose();
        _control?.Dispose();
    }

    // A passive data connection for one command, secured like the control connection after PROT P.
    private async Task TransferAsync(string command, Func<Stream, Task> transfer)
    {
        // The data connection is opened before the command is sent, and CommandAsync reads the
        // command's preliminary reply; only then does TLS start on the data connection.
        ParsePassive(await CommandAsync("PASV").ConfigureAwait(false), out var host, out var port);
        using (var connection = new TcpClient())
        {
            await connection.ConnectAsync(host, port).ConfigureAwait(false);
            await CommandAsync(command).ConfigureAwait(false);
            Stream data = connection.GetStream();
            if (_protectData)
            {
                var secure = new SslStream(data);
                await secure.AuthenticateAsClientAsync(_host).ConfigureAwait(false);
                data = secure;
            }
            // The data stream is closed before the final reply is read; that reply reports how the
            // transfer ended.
            await using (data)
            {
                await transfer(data).ConfigureAwait(false);
            }
        }
        Check(await ReadReplyAsync().ConfigureAwait(false));
    }

    private void Use(Stream stream)
    {
        _stream = stream;
        _reader = new StreamReader(stream, Encoding.UTF8);
    }

    private async Task<string> CommandAsync(string command)
    {
        // There is no stream before ConnectAsync.
        if (_stream is null) throw new IOException("Not connected to an FTP server.");
        await _stream.WriteAsync(Encoding.UTF8.GetBytes(command + "\r\n")).ConfigureAwait(false);
        await _stream.FlushAsync().ConfigureAwait(false);
        return Check(await ReadReplyAsync().ConfigureAwait(false));
    }

    // A reply, with the lines of a multi-line one ("230-…" up to "230 …") joined.
    private async Task<string> ReadReplyAsync()
    {
        var first = await _reader!.ReadLineAsync().ConfigureAwait(false)
            ?? throw new IOException("The FTP server closed the connection.");
        var reply = first;
        if (first.Length > 3 && first[3] == '-')
        {
            // Example: a reply opening with "230-Welcome" ends at the first line beginning "230 ",
            // and every line after the first is appended with a single space.
            var end = first[..3] + " ";
            string? line;
            do
            {
                line = await _reader.ReadLineAsync().ConfigureAwait(false)
                    ?? throw new IOException("The FTP server closed the connection.");
                reply += " " + line.Trim();
            }
            while (!line.StartsWith(end));
        }
        return reply;
    }

    // A reply that says no (4xx or 5xx) ends the call with the server's words.
    private static string Check(string reply)
    {
        // Passes 1xx, 2xx and 3xx replies. A 4xx or 5xx reply throws with the reply as the
        // message, and so does one shorter than three characters or one not starting with a digit.
        if (reply.Length < 3 || reply[0] is '4' or '5' || !char.IsDigit(reply[0])) throw new IOException(reply);
        return reply;
    }
}
