/*
 * Runs the FTP and WebDAV clients against real servers launched on loopback. It also checks FTP
 * reply and listing parsing and S3 request signing, which need no server. The constructor fills a
 * served folder with two files, one named with a space, and a subfolder, and downloads land in a
 * second folder. xUnit builds a new instance for each test, so every test gets fresh folders, and
 * Dispose deletes both.
 */
using Twinpane.WinUI;

namespace Twinpane.Tests;

/// <summary>Browse FTP and Browse WebDAV against real servers on 127.0.0.1, and S3's request signing.</summary>
public sealed class RemoteClientTests : IDisposable
{
    private const string User = "twinpane";
    private const string Password = "secret-pass";
    private readonly TempFolder _served = new();
    private readonly TempFolder _downloads = new();

    public RemoteClientTests()
    {
        // This is 23 bytes: ten characters, a newline, eleven characters and a newline, which is
        // the size the FTP listing must report.
        _served.File("notes.txt", "first line\nsecond line\n");
        _served.File("my report.txt", "quarterly");
        _served.Folder("Projects");
    }

    public void Dispose()
    {
        _served.Dispose();
        _downloads.Dispose();
    }

    /// <summary>
    /// LocalServer replaces {port} with the free port it picked, and the same user and password
    /// guard both servers.
    /// </summary>
    private LocalServer Ftp() => new("/usr/bin/python3", "-m", "pyftpdlib", "-i", "127.0.0.1", "-p", "{port}", "-d", _served.Path, "-u", User, "-P", Password);

    private LocalServer WebDav() => new("rclone", "serve", "webdav", _served.Path, "--addr", "127.0.0.1:{port}", "--user", User, "--pass", Password, "--config", "");

    [Fact]
    public async Task FtpListsTheFolderAndDownloadsUnderAFreeName()
    {
        using var server = Ftp();
        using var client = new FtpClient(false);
        await client.ConnectAsync("127.0.0.1", server.Port);
        await client.LoginAsync(User, Password);

        var entries = await client.ListAsync();

        // Ordinal sorting puts uppercase Projects before my report.txt and notes.txt, whatever
        // order the server sends.
        Assert.Equal(new[] { "Projects", "my report.txt", "notes.txt" }, entries.Select(entry => entry.Name).Order(StringComparer.Ordinal));
        Assert.Equal(new FtpEntry("notes.txt", false, 23), entries.Single(entry => entry.Name == "notes.txt"));
        Assert.True(entries.Single(entry => entry.Name == "Projects").IsFolder);
        var first = await client.DownloadAsync("notes.txt", _downloads.Path);
        // The second download of the same name finds the first file present and is saved as notes
        // 2.txt instead of overwriting it.
        var second = await client.DownloadAsync("notes.txt", _downloads.Path);
        Assert.Equal(File.ReadAllBytes(Path.Combine(_served.Path, "notes.txt")), File.ReadAllBytes(first));
        Assert.Equal(Path.Combine(_downloads.Path, "notes 2.txt"), second);
    }

    [Fact]
    public async Task FtpRefusesAWrongPasswordWithTheServersWords()
    {
        using var server = Ftp();
        using var client = new FtpClient(false);
        await client.ConnectAsync("127.0.0.1", server.Port);

        var refused = await Assert.ThrowsAsync<IOException>(() => client.LoginAsync(User, "wrong"));
        // 530 is the FTP reply code for not logged in, and the exception message carries the
        // server's reply.
        Assert.StartsWith("530", refused.Message);
    }

    [Fact]
    public void FtpReadsPassiveRepliesAndBothListingSpellings()
    {
        // The last two numbers give the port as 195 * 256 + 80 = 50000, and the first four join
        // into the host address.
        FtpClient.ParsePassive("227 Entering Passive Mode (192,168,1,50,195,80).", out var host, out var port);
        Assert.Equal(("192.168.1.50", 50000), (host, port));
        Assert.Throws<IOException>(() => FtpClient.ParsePassive("227 Entering Passive Mode.", out _, out _));

        Assert.Equal(new FtpEntry("notes.txt", false, 1234), FtpClient.ParseListLine("-rw-r--r--    1 owner group     1234 Jan 01 12:00 notes.txt"));
        Assert.Equal(new FtpEntry("Projects", true, 4096), FtpClient.ParseListLine("drwxr-xr-x    2 owner group     4096 Jan 01 12:00 Projects"));
        // This covers a Unix line with no group column, a year in place of the time, a name
        // containing a space and a trailing carriage return.
        Assert.Equal(new FtpEntry("my report.txt", false, 9), FtpClient.ParseListLine("-rw-r--r--    1 owner     9 Mar 14  2025 my report.txt\r"));
        // DOS-style lines mark folders with <DIR> and give them size 0.
        Assert.Equal(new FtpEntry("Projects", true, 0), FtpClient.ParseListLine("01-01-26  12:00PM       <DIR>          Projects"));
        Assert.Equal(new FtpEntry("notes.txt", false, 1234), FtpClient.ParseListLine("01-01-26  12:00PM             1234 notes.txt"));
        // The . and .. entries, the total header and unparseable lines all yield null, so they
        // never become entries.
        Assert.Null(FtpClient.ParseListLine("drwxr-xr-x    2 owner group     4096 Jan 01 12:00 ."));
        Assert.Null(FtpClient.ParseListLine("01-01-26  12:00PM       <DIR>          .."));
        Assert.Null(FtpClient.ParseListLine("total 8"));
        Assert.Null(FtpClient.ParseListLine("not a listing line"));
    }

    [Fact]
    public async Task WebDavListsTheFolderWithoutItselfAndDownloads()
    {
        using var server = WebDav();
        var url = $"http://127.0.0.1:{server.Port}/";

        var entries = await new WebDavClient(User, Password).ListAsync(url);

        Assert.Equal(new[] { "Projects", "my report.txt", "notes.txt" }, entries.Select(entry => entry.Name).Order(StringComparer.Ordinal));
        var report = entries.Single(entry => entry.Name == "my report.txt");
        Assert.Equal((false, 9L), (report.IsFolder, report.Size));
        var projects = entries.Single(entry => entry.Name == "Projects");
        Assert.Equal((true, 0L), (projects.IsFolder, projects.Size));
        // The download takes the entry's Href and saves the file under its plain name, space
        // included.
        var file = await new WebDavClient(User, Password).DownloadAsync(report.Href, _downloads.Path);
        Assert.Equal(Path.Combine(_downloads.Path, "my report.txt"), file);
        Assert.Equal("quarterly", File.ReadAllText(file));
    }

    [Fact]
    public async Task WebDavRefusesAWrongPassword()
    {
        using var server = WebDav();

        var refused = await Assert.ThrowsAsync<IOException>(() => new WebDavClient(User, "wrong").ListAsync($"http://127.0.0.1:{server.Port}/"));
        // 401 is the HTTP status for a request without valid credentials.
        Assert.Contains("401", refused.Message);
    }

    [Fact]
    public void S3SignsTheDocumentedExample()
    {
        // Sign receives the request's parts separately: secret key, date, timestamp, region,
        // service, method, path, empty query, canonical headers ending in a newline, signed header
        // names and payload hash. It returns lowercase hex, which is compared with a fixed
        // expected value.
        var signature = S3Client.Sign(
            "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY", "20150830", "20150830T123600Z", "us-east-1", "service",
            "GET", "/", "", "host:example.amazonaws.com\nx-amz-date:20150830T123600Z\n", "host;x-amz-date",
            "e3b0c44298fc1c149afbf4c8996fb92427ae41e4649b934ca495991b7852b855");

        Assert.Equal("5fa00fa31553b73ebf1942676e86291e8372ff2a2260956d9b8aae1d763fbf31", signature);
    }
}
