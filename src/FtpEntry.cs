namespace Twinpane.WinUI;

/// <summary>One file or folder listed on an FTP server.</summary>
public sealed record FtpEntry(string Name, bool IsFolder, long Size);
