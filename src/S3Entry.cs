using System;

namespace Twinpane.WinUI;

/// <summary>One object listed under an S3 bucket.</summary>
public sealed record S3Entry(string Key, long Size, DateTimeOffset? Modified);
