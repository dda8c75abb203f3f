/*
 * Carries out two-pane file work directly on disk: queued copy and move with a conflict policy,
 * numbered batch renames, one-way sync, folder comparison, and read-only changes by attribute or
 * by ACL. Run works out each item's destination, applies the conflict choice, then hands the item
 * to MoveTo or CopyTo, which recurse through CopyFolder for folders. Unique supplies free numbered
 * paths to both Run and BatchRename. Errors go to the shared Log hook and come back as counts,
 * lists or status strings rather than being thrown.
 */
using System.Diagnostics;

namespace Twinpane.WinUI;

/// <summary>Copy, move, synchronisation and compare over real paths - no UI at all.</summary>
public static class Operations
{
    /// <summary>Copies or moves the queued items. Folders recurse.</summary>
    public static OperationResult Run(IReadOnlyList<OperationQueueItem> items, ConflictChoice choice, Func<bool> cancelled)
    {
        // Each item processed is counted as done or skipped. A failure is counted as skipped and
        // also recorded in failed, so done plus skipped covers every item handled before an early
        // return.
        int done = 0;
        int skipped = 0;
        var failed = new List<OperationQueueItem>();
        foreach (var item in items)
        {
            // Cancellation is checked only between items, so an item already copying finishes; the
            // result keeps the counts so far and is marked cancelled.
            if (cancelled())
            {
                return new OperationResult("Cancelled", done, skipped, true) { Failed = failed };
            }
            try
            {
                // Trimming the trailing separator lets a folder path like "C:\Docs\" yield "Docs"
                // instead of an empty name.
                var name = Path.GetFileName(item.Source.TrimEnd(Path.DirectorySeparatorChar));
                var destination = Path.Combine(item.Target, name);
                // Any existing file or folder of that name in the target is a conflict, whatever
                // kind of item the source is.
                if (File.Exists(destination) || Directory.Exists(destination))
                {
                    switch (choice)
                    {
                        case ConflictChoice.Skip:
                            skipped++;
                            continue;
                        case ConflictChoice.Cancel:
                            return new OperationResult("Cancelled at a conflict", done, skipped, true) { Failed = failed };
                        case ConflictChoice.Replace:
                            // An item pasted into its own folder would replace itself: it stays.
                            if (string.Equals(Path.GetFullPath(destination), Path.GetFullPath(item.Source), StringComparison.OrdinalIgnoreCase))
                            {
                                skipped++;
                                continue;
                            }
                            // The existing entry is deleted first because CopyTo copies without
                            // overwrite and Directory.Move refuses an existing target. A folder is
                            // deleted with all its contents.
                            if (Directory.Exists(destination))
                            {
                                Directory.Delete(destination, true);
                            }
                            else
                            {
                                File.Delete(destination);
                            }
                            break;
                        default:
                            // Any other choice keeps both items: this one lands under a free name,
                            // for example "Report 2.txt" when "Report.txt" is taken.
                            destination = Unique(destination);
                            break;
                    }
                }
                if (item.Move)
                {
                    MoveTo(item.Source, destination);
                }
                else
                {
                    CopyTo(item.Source, destination);
                }
                done++;
            }
            catch (Exception ex)
            {
                // The exception stops only this item; the loop goes on, and the item is returned
                // in Failed so the caller can see which ones failed.
                Log($"Operation failed for {item.Source}: {ex.Message}");
                skipped++;
                failed.Add(item);
            }
        }
        // One moved item is enough for the whole summary to say "Moved", as in "Moved 3 item(s), 1
        // skipped".
        var action = items.Any(i => i.Move) ? "Moved" : "Copied";
        var skippedText = skipped > 0 ? $", {skipped} skipped" : "";
        return new OperationResult($"{action} {done} item(s){skippedText}", done, skipped, false) { Failed = failed };
    }

    public static void CopyTo(string source, string destination)
    {
        if (Directory.Exists(source))
        {
            CopyFolder(source, destination);
            return;
        }
        // With overwrite off, an existing destination file makes File.Copy throw, which Run
        // catches as a failure.
        File.Copy(source, destination, overwrite: false);
    }

    public static void MoveTo(string source, string destination)
    {
        if (Directory.Exists(source))
        {
            // A folder can't be moved to another volume: it is copied, then removed.
            if (!string.Equals(Path.GetPathRoot(source), Path.GetPathRoot(destination), StringComparison.OrdinalIgnoreCase))
            {
                CopyFolder(source, destination);
                Directory.Delete(source, true);
                return;
            }
            Directory.Move(source, destination);
            return;
        }
        File.Move(source, destination);
    }

    /// <summary>A free name next to the target: "Name 2.txt", "Name 3.txt" and so on.</summary>
    public static string Unique(string path)
    {
        // A path that is already free comes back unchanged; only a taken one gets a number.
        if (!File.Exists(path) && !Directory.Exists(path))
        {
            return path;
        }
        var folder = Path.GetDirectoryName(path) ?? "";
        var stem = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // Numbering starts at 2 and stops after 999; for "C:\a\Notes.md" it tries "Notes 2.md",
        // then "Notes 3.md", and so on.
        for (var number = 2; number < 1000; number++)
        {
            var candidate = Path.Combine(folder, $"{stem} {number}{extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate))
            {
                return candidate;
            }
        }
        // Once all 999 names are taken, the IOException reaches the caller; Run and BatchRename
        // each catch it per item.
        throw new IOException("Could not find a free name for " + Path.GetFileName(path));
    }

    private static void CopyFolder(string source, string destination)
    {
        // CreateDirectory does nothing if the folder exists, so copying into an existing folder
        // merges, but any file already there makes File.Copy throw.
        Directory.CreateDirectory(destination);
        foreach (var file in Directory.GetFiles(source))
        {
            File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
        }
        foreach (var folder in Directory.GetDirectories(source))
        {
            CopyFolder(folder, Path.Combine(destination, Path.GetFileName(folder)));
        }
    }

    /// <summary>
    /// Renames the selected items in one go: the pattern carries the new name, {n} is the
    /// running number and {name} is the old name. A free name is found whenever the target
    /// already exists.
    /// </summary>
    public static int BatchRename(IReadOnlyList<string> paths, string pattern, string start)
    {
        // A start value that is not an integer falls back to 1.
        var number = int.TryParse(start, out var parsed) ? parsed : 1;
        var done = 0;
        foreach (var path in paths)
        {
            try
            {
                var folder = Path.GetDirectoryName(path) ?? "";
                var extension = Path.GetExtension(path);
                // {n} is padded to two digits: start "7" gives "07", while 123 stays "123". The
                // old extension is always appended, so pattern "Photo {n}" on "a.jpg" with start 1
                // yields "Photo 01.jpg".
                var name = pattern.Replace("{n}", number.ToString("00"))
                    .Replace("{name}", Path.GetFileNameWithoutExtension(path));
                // Unique checks the folder as it is at that moment, so two items mapped to the
                // same name become "X" and "X 2".
                var target = Unique(Path.Combine(folder, name + extension));
                if (Directory.Exists(path))
                {
                    Directory.Move(path, target);
                }
                else
                {
                    File.Move(path, target);
                }
                done++;
                // The number advances only after a successful rename, so a failed item leaves no
                // gap in the sequence.
                number++;
            }
            catch (Exception ex)
            {
                Log($"Batch rename failed for {path}: {ex.Message}");
            }
        }
        // The count covers successful renames only; failures are just logged.
        return done;
    }

    /// <summary>
    /// Brings the target up to date with the source: new or changed files are copied over,
    /// subfolders follow recursively. Returns how many files were copied.
    /// </summary>
    public static int Sync(string source, string target)
    {
        var changed = 0;
        foreach (var file in Directory.GetFiles(source))
        {
            var destination = Path.Combine(target, Path.GetFileName(file));
            // A file counts as up to date when it exists in the target, is not older than the
            // source and has the same length. For example, the same length with a newer source
            // timestamp forces a copy.
            var same = File.Exists(destination)
                && File.GetLastWriteTimeUtc(file) <= File.GetLastWriteTimeUtc(destination)
                && new FileInfo(file).Length == new FileInfo(destination).Length;
            if (!same)
            {
                File.Copy(file, destination, overwrite: true);
                changed++;
            }
        }
        foreach (var folder in Directory.GetDirectories(source))
        {
            var destination = Path.Combine(target, Path.GetFileName(folder));
            // Every source subfolder is created in the target, even one with nothing to copy;
            // files that exist only in the target are never removed.
            Directory.CreateDirectory(destination);
            changed += Sync(folder, destination);
        }
        return changed;
    }

    /// <summary>
    /// Names that differ between two folders: present on one side only, or files present on
    /// both with another length or date. Identical content is not reported.
    /// </summary>
    public static List<string> Compare(string left, string right)
    {
        var result = new List<string>();
        // A missing folder counts as empty, so every name on the other side is reported as being
        // only there.
        var leftEntries = Directory.Exists(left)
            ? Directory.GetFileSystemEntries(left).Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var rightEntries = Directory.Exists(right)
            ? Directory.GetFileSystemEntries(right).Select(Path.GetFileName).OfType<string>().ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Names from both sides are merged ignoring case and sorted, so each name appears once in
        // order.
        foreach (var name in leftEntries.Union(rightEntries, StringComparer.OrdinalIgnoreCase).OrderBy(n => n))
        {
            var a = Path.Combine(left, name);
            var b = Path.Combine(right, name);
            if (!File.Exists(a) && !Directory.Exists(a))
            {
                result.Add(name + ": only on the right");
                continue;
            }
            if (!File.Exists(b) && !Directory.Exists(b))
            {
                result.Add(name + ": only on the left");
                continue;
            }
            // A file facing a folder of the same name, or two folders, produces no line; folder
            // contents are not compared.
            if (File.Exists(a) && File.Exists(b))
            {
                var leftInfo = new FileInfo(a);
                var rightInfo = new FileInfo(b);
                // Length is checked first, so a file differing in both length and date is reported
                // by length only, as in "a.txt: 10 B against 12 B".
                if (leftInfo.Length != rightInfo.Length)
                {
                    result.Add($"{name}: {leftInfo.Length} B against {rightInfo.Length} B");
                }
                else if (File.GetLastWriteTimeUtc(a) != File.GetLastWriteTimeUtc(b))
                {
                    result.Add(name + ": different dates");
                }
            }
        }
        return result;
    }

    /// <summary>Denies or restores write access for the current user with icacls and sets the read-only attribute to match.</summary>
    public static string SetAcl(string path, bool readOnly)
    {
        try
        {
            var user = Environment.UserName;
            // (W) is write access: a deny entry takes it from the current user, /remove:d
            // takes the deny entry away again.
            var info = new ProcessStartInfo("icacls.exe")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };
            // Each ArgumentList entry is passed as its own argument, so a path with spaces needs
            // no quoting.
            info.ArgumentList.Add(path);
            if (readOnly)
            {
                info.ArgumentList.Add("/deny");
                info.ArgumentList.Add(user + ":(W)");
            }
            else
            {
                info.ArgumentList.Add("/remove:d");
                info.ArgumentList.Add(user);
            }
            using var process = Process.Start(info);
            if (process == null)
            {
                return "Could not change permissions";
            }
            // Both streams are read to the end and joined, so an error message from either one
            // appears in the result.
            var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit returns before the attribute is touched, leaving both ACL and
            // attribute as they were.
            if (process.ExitCode != 0)
            {
                return "Permissions refused: " + output.Trim();
            }
            // The plain attribute follows the ACL: cleared when the deny entry goes away,
            // set when it is added.
            TryAttribute(path, readOnly);
            return readOnly ? "Write access removed for you" : "Write access restored";
        }
        catch (Exception ex)
        {
            // Any exception, such as icacls.exe failing to start, becomes a status string instead
            // of reaching the caller.
            return "Permissions failed: " + ex.Message;
        }
    }

    private static void TryAttribute(string path, bool readOnly)
    {
        try
        {
            var attributes = File.GetAttributes(path);
            File.SetAttributes(path, readOnly
                ? attributes | FileAttributes.ReadOnly
                : attributes & ~FileAttributes.ReadOnly);
        }
        catch (Exception ex)
        {
            // A failure here is only logged; SetAcl still reports success, because the ACL change
            // has already gone through.
            Log("could not set the read-only attribute: " + ex.Message);
        }
    }

    /// <summary>Toggles the read-only file system attribute and reports the result.</summary>
    public static string ToggleReadOnly(string path)
    {
        // Folders are left unchanged; only a message comes back.
        if (Directory.Exists(path))
        {
            return "Folders keep their permissions in this build";
        }
        var attributes = File.GetAttributes(path);
        var readOnly = attributes.HasFlag(FileAttributes.ReadOnly);
        File.SetAttributes(path, readOnly
            ? attributes & ~FileAttributes.ReadOnly
            : attributes | FileAttributes.ReadOnly);
        // The message describes the new state, worked out from the flag read before the change.
        return readOnly ? "Made writable" : "Made read-only";
    }

    /// <summary>Logger hook; the app points this at its own log.</summary>
    public static Action<string> Log = _ => { };
}
