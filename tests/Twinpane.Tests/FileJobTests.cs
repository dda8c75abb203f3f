/*
 * Exercises the file operations against two temporary folders, _left and _right, which xUnit
 * creates anew for each test and Dispose releases. The tests fix the naming rule for clashes: a
 * space and the next free number go before the extension, as in note 2.txt or album 2. They check
 * outcomes by reading the files back, not only by trusting the returned messages.
 */
using Twinpane.WinUI;

namespace Twinpane.Tests;

/// <summary>The main window's file jobs, through the classes it calls.</summary>
public sealed class FileJobTests : IDisposable
{
    private readonly TempFolder _left = new();
    private readonly TempFolder _right = new();

    public void Dispose()
    {
        _left.Dispose();
        _right.Dispose();
    }

    [Fact]
    public void CopyAndMoveToTheOtherPaneKeepNamesFreeAndFollowSubfolders()
    {
        var note = _left.File("note.txt", "hello");
        _left.File("album/2026/photo.jpg", "jpg");

        Assert.Equal("Copied note.txt", FileOperations.Copy(note, _right.Path));
        // The second copy finds note.txt taken and becomes note 2.txt.
        FileOperations.Copy(note, _right.Path);
        Assert.Equal("Copied folder album", FileOperations.Copy(Path.Combine(_left.Path, "album"), _right.Path));
        Assert.Equal("hello", File.ReadAllText(Path.Combine(_right.Path, "note 2.txt")));
        Assert.True(File.Exists(Path.Combine(_right.Path, "album", "2026", "photo.jpg")));

        // Moving into a folder that already holds note.txt and note 2.txt gives note 3.txt; album
        // likewise becomes album 2.
        Assert.Equal("Moved note.txt", FileOperations.Move(note, _right.Path));
        Assert.Equal("Moved folder album", FileOperations.Move(Path.Combine(_left.Path, "album"), _right.Path));
        Assert.Empty(Directory.GetFileSystemEntries(_left.Path));
        Assert.True(File.Exists(Path.Combine(_right.Path, "note 3.txt")));
        Assert.True(File.Exists(Path.Combine(_right.Path, "album 2", "2026", "photo.jpg")));
    }

    [Fact]
    public void NewFolderTakesTheNextFreeName()
    {
        Assert.Equal("Created New Folder", FileOperations.NewFolder(_left.Path));
        Assert.Equal("Created New Folder 2", FileOperations.NewFolder(_left.Path));
        Assert.True(Directory.Exists(Path.Combine(_left.Path, "New Folder 2")));
    }

    /// <summary>
    /// KeepBoth writes a 2.txt beside the old file. Skip and Cancel leave the old file, and Replace
    /// overwrites it. Only Cancel reports Cancelled, and none of the four counts as a failure.
    /// </summary>
    [Theory]
    [InlineData(ConflictChoice.KeepBoth, "old", "new", false)]
    [InlineData(ConflictChoice.Skip, "old", null, false)]
    [InlineData(ConflictChoice.Replace, "new", null, false)]
    [InlineData(ConflictChoice.Cancel, "old", null, true)]
    public async Task PasteFollowsTheChoiceAtANameClash(ConflictChoice choice, string kept, string? copy, bool cancelled)
    {
        var item = new OperationQueueItem { Source = _left.File("a.txt", "new"), Target = _right.Path };
        _right.File("a.txt", "old");

        var result = await new OperationRunner().RunAsync(new[] { item }, choice);

        Assert.Equal(cancelled, result.Cancelled);
        Assert.Equal(kept, File.ReadAllText(Path.Combine(_right.Path, "a.txt")));
        var second = Path.Combine(_right.Path, "a 2.txt");
        Assert.Equal(copy, File.Exists(second) ? File.ReadAllText(second) : null);
        Assert.Empty(result.Failed);
    }

    [Fact]
    public async Task PasteWithReplaceIntoTheItemsOwnFolderKeepsIt()
    {
        // Source and target folder are the same, so Replace must not delete the file it would copy
        // onto itself.
        var item = new OperationQueueItem { Source = _left.File("a.txt", "kept"), Target = _left.Path };

        var result = await new OperationRunner().RunAsync(new[] { item }, ConflictChoice.Replace);

        Assert.Equal("kept", File.ReadAllText(item.Source));
        Assert.Empty(result.Failed);
    }

    [Fact]
    public async Task PasteMovesAndHandsBackTheItemsThatFailed()
    {
        var moved = new OperationQueueItem { Source = _left.File("b.txt", "b"), Target = _right.Path, Move = true };
        // A source that doesn't exist is skipped, counted in the summary and handed back in
        // Failed, while the other move still happens.
        var missing = new OperationQueueItem { Source = Path.Combine(_left.Path, "gone.txt"), Target = _right.Path, Move = true };

        var result = await new OperationRunner().RunAsync(new[] { moved, missing }, ConflictChoice.KeepBoth);

        Assert.Equal("Moved 1 item(s), 1 skipped", result.Summary);
        Assert.False(File.Exists(moved.Source));
        Assert.True(File.Exists(Path.Combine(_right.Path, "b.txt")));
        Assert.Same(missing, Assert.Single(result.Failed));
    }

    [Fact]
    public void BatchRenameNumbersFromTheStartAndFindsAFreeName()
    {
        var a = _left.File("a.txt");
        var b = _left.File("b.txt");
        _left.File("b-05.txt");

        // Numbering starts at 4 and is padded to two digits, giving a-04 and b-05. Since b-05.txt
        // exists, the second file becomes b-05 2.txt, and the 2 returned is the number of files
        // renamed.
        Assert.Equal(2, Operations.BatchRename(new[] { a, b }, "{name}-{n}", "4"));

        Assert.True(File.Exists(Path.Combine(_left.Path, "a-04.txt")));
        Assert.True(File.Exists(Path.Combine(_left.Path, "b-05 2.txt")));
    }

    [Fact]
    public void SyncCopiesNewAndChangedFilesIntoSubfoldersAndLeavesUnchangedOnes()
    {
        _left.File("new.txt", "new");
        _left.File("changed.txt", "longer now");
        _left.File("sub/inner.txt", "inner");
        var unchanged = _left.File("same.txt", "one");
        _right.File("changed.txt", "short");
        var target = _right.File("same.txt", "two");
        // The target same.txt is a minute newer, so Sync leaves it. new.txt, changed.txt
        // (different size) and sub/inner.txt are copied, giving 3.
        File.SetLastWriteTimeUtc(target, File.GetLastWriteTimeUtc(unchanged).AddMinutes(1));

        Assert.Equal(3, Operations.Sync(_left.Path, _right.Path));

        Assert.Equal("longer now", File.ReadAllText(Path.Combine(_right.Path, "changed.txt")));
        Assert.Equal("inner", File.ReadAllText(Path.Combine(_right.Path, "sub", "inner.txt")));
        Assert.Equal("two", File.ReadAllText(target));
    }

    [Fact]
    public void ComparePanesNamesEachDifferenceAndNothingForIdenticalFolders()
    {
        Assert.Empty(Operations.Compare(_left.Path, _right.Path));
        _left.File("only-left.txt");
        _right.File("only-right.txt");
        _left.File("size.txt", "1");
        _right.File("size.txt", "22");
        var date = _left.File("date.txt", "x");
        File.SetLastWriteTimeUtc(_right.File("date.txt", "y"), File.GetLastWriteTimeUtc(date).AddHours(1));

        // Differences come sorted by file name, one per file, and the size message uses readable
        // sizes: 1 B against 2 B.
        Assert.Equal(
            new[] { "date.txt: different dates", "only-left.txt: only on the left", "only-right.txt: only on the right", "size.txt: 1 B against 2 B" },
            Operations.Compare(_left.Path, _right.Path));
    }

    [Fact]
    public void CompareFilesReportsIdenticalAndDifferent()
    {
        var a = _left.File("a.txt", "same");
        var b = _right.File("b.txt", "same");
        var c = _right.File("c.txt", "other!");

        Assert.StartsWith("Identical: ", FileCompare.Report(a, b));
        // "same" is 4 bytes and "other!" is 6.
        Assert.StartsWith("Different. 4 B against 6 B.", FileCompare.Report(a, c));
    }

    [Fact]
    public void ToggleReadOnlySetsAndClearsAFileAndLeavesAFolder()
    {
        var file = _left.File("guard.txt", "x");

        Assert.Equal("Made read-only", Operations.ToggleReadOnly(file));
        Assert.True(File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly));
        Assert.Equal("Made writable", Operations.ToggleReadOnly(file));
        Assert.False(File.GetAttributes(file).HasFlag(FileAttributes.ReadOnly));
        // A folder is left unchanged and only a message is returned.
        Assert.Equal("Folders keep their permissions in this build", Operations.ToggleReadOnly(_left.Folder("kept")));
    }

    [Fact]
    public void FilterMatchesPlainTextAndGlobs()
    {
        var entries = new[] { new Entry { Name = "Report.TXT" }, new Entry { Name = "photo-1.jpg" }, new Entry { Name = "photo-22.jpg" } };

        // Plain text matches as a case-insensitive substring after trimming, and an empty pattern
        // matches everything. * and ? are case-insensitive globs, with ? matching exactly one
        // character.
        Assert.True(FileQuery.Matches("Report.TXT", " report "));
        Assert.True(FileQuery.Matches("anything", ""));
        Assert.False(FileQuery.Matches("Report.TXT", "*.jpg"));
        Assert.Equal(new[] { "photo-1.jpg", "photo-22.jpg" }, FileQuery.Filter(entries, "*.JPG").Select(entry => entry.Name));
        Assert.Equal(new[] { "photo-1.jpg" }, FileQuery.Filter(entries, "photo-?.jpg").Select(entry => entry.Name));
    }

    [Theory]
    [InlineData(SortKey.Name, false, "a.txt,B.txt,c.txt")]
    [InlineData(SortKey.Size, false, "c.txt,a.txt,B.txt")]
    [InlineData(SortKey.Modified, false, "B.txt,c.txt,a.txt")]
    [InlineData(SortKey.Name, true, "c.txt,B.txt,a.txt")]
    public void SortOrdersByEachKeyAndDescending(SortKey key, bool descending, string expected)
    {
        // Each key gives a different order: by name ignoring case a, B, c; by size c (1), a (2), B
        // (3); by date B, c, a.
        var entries = new[]
        {
            new Entry { Name = "c.txt", Bytes = 1, ModifiedAt = new DateTime(2026, 1, 2) },
            new Entry { Name = "a.txt", Bytes = 2, ModifiedAt = new DateTime(2026, 1, 3) },
            new Entry { Name = "B.txt", Bytes = 3, ModifiedAt = new DateTime(2026, 1, 1) },
        };

        Assert.Equal(expected, string.Join(",", FileQuery.Order(entries, key, descending).Select(entry => entry.Name)));
    }

    [Fact]
    public void KindsNameEachExtensionAndOtherForTheRest()
    {
        // Extensions match ignoring case, and so do kind names ("Document"); a name without an
        // extension counts as other.
        Assert.Equal("video", Kinds.Of("clip.MP4"));
        Assert.Equal("other", Kinds.Of("data.bin"));
        Assert.True(Kinds.Is("notes.md", "Document"));
        Assert.False(Kinds.Is("notes.md", "image"));
        Assert.True(Kinds.Is("README", "other"));
    }
}
