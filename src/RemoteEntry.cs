namespace Twinpane.WinUI;

/// <summary>One file or folder listed on a WebDAV server; <see cref="Href"/> is its absolute URL.</summary>
public sealed record RemoteEntry(string Name, string Href, bool IsFolder, long Size);
