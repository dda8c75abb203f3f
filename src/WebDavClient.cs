/*
 * Talks WebDAV over one HttpClient with a 30-second timeout and, when a user name is given, Basic
 * authentication on every request. ListAsync sends PROPFIND with Depth 1, asking only for resource
 * type and content length. It turns each DAV:response into a RemoteEntry with an absolute URL and
 * drops the entry for the folder itself. DownloadAsync streams a GET straight into a new local
 * file. Names and the self-check both work on unescaped paths with the trailing slash trimmed.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;

namespace Twinpane.WinUI;

/// <summary>A minimal WebDAV client: a folder listed with PROPFIND, a file fetched with GET.</summary>
public sealed class WebDavClient
{
    private const string PropertiesWanted =
        "<?xml version=\"1.0\" encoding=\"utf-8\"?><propfind xmlns=\"DAV:\"><prop><resourcetype/><getcontentlength/></prop></propfind>";
    private static readonly XNamespace Dav = "DAV:";
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public WebDavClient(string user, string password)
    {
        // An empty user name sends no Authorization header at all.
        if (user.Length > 0)
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue(
                "Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password)));
    }

    /// <summary>The folder at <paramref name="url"/>, one level deep, without the folder itself.</summary>
    public async Task<List<RemoteEntry>> ListAsync(string url)
    {
        var folder = new Uri(url);
        using var request = new HttpRequestMessage(new HttpMethod("PROPFIND"), folder)
        {
            Content = new StringContent(PropertiesWanted, Encoding.UTF8, "application/xml"),
        };
        request.Headers.Add("Depth", "1");
        using var response = await _http.SendAsync(request).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"WebDAV said {(int)response.StatusCode} for {url}");

        return XDocument.Parse(text).Descendants(Dav + "response")
            .Select(item =>
            {
                // Each href is resolved against the folder's URL, so path-only hrefs become
                // absolute.
                var href = new Uri(folder, item.Element(Dav + "href")!.Value.Trim());
                // A missing or non-numeric length, as for folders, gives 0.
                var size = long.TryParse(item.Descendants(Dav + "getcontentlength").FirstOrDefault()?.Value, out var parsed) ? parsed : 0;
                return new RemoteEntry(LastSegment(href), href.AbsoluteUri, item.Descendants(Dav + "collection").Any(), size);
            })
            .Where(entry => Unescaped(new Uri(entry.Href)) != Unescaped(folder))
            .ToList();
    }

    /// <summary>Fetches <paramref name="href"/> into <paramref name="folder"/> under a free name.</summary>
    public async Task<string> DownloadAsync(string href, string folder)
    {
        // ResponseHeadersRead lets the body be copied as it arrives instead of being buffered in
        // full first.
        using var response = await _http.GetAsync(href, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new IOException($"WebDAV said {(int)response.StatusCode} for {href}");

        var name = Path.GetFileName(LastSegment(new Uri(href)));
        // A URL with no last segment, such as the server root, is saved as "download".
        var target = Operations.Unique(Path.Combine(folder, string.IsNullOrEmpty(name) ? "download" : name));
        await using var file = File.Create(target);
        await response.Content.CopyToAsync(file).ConfigureAwait(false);
        return target;
    }

    /// <summary>
    /// /files/ and /files compare equal, and /My%20Docs/ becomes /My Docs.
    /// </summary>
    private static string Unescaped(Uri uri) => Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');

    private static string LastSegment(Uri uri)
    {
        var path = Unescaped(uri);
        return path[(path.LastIndexOf('/') + 1)..];
    }
}
