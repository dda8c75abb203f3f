/*
 * Stores one of each kind of data through a FeatureStore, then reads it all back through fresh
 * FeatureStore instances, so it passes only if every setter persists. The expectations also fix
 * the store's rules. Favourites and connections drop case-insensitive duplicates and keep the
 * first spelling. Tags are de-duplicated in order with blanks removed. An empty tag list removes
 * the file's entry, and saving a workspace makes it the last one.
 */
using Twinpane.WinUI;

namespace Twinpane.Tests;

/// <summary>What the features keep, read back as a new start would.</summary>
public sealed class FeatureStoreTests
{
    [Fact]
    public void EverythingStoredIsReadBackByANewStore()
    {
        var store = new FeatureStore();
        store.AddFavourite(@"C:\Projects");
        store.AddFavourite(@"c:\projects");
        store.SaveWorkspace("Editing", @"C:\Edit");
        store.SetTags(@"C:\a.txt", new[] { "review", "client", "review", " " });
        store.SetTags(@"C:\b.txt", new[] { "old" });
        store.SetTags(@"C:\b.txt", Array.Empty<string>());
        store.SaveSync("Backup", @"C:\From", @"D:\To");
        store.AddConnection(@"\\server\share");
        store.AddConnection(@"\\SERVER\share");
        store.SaveS3("bucket", "eu-west-1", "key", "secret");
        store.SaveFtp("ftp.example", "2121", "user", "password");
        store.SetAppearance("dark");

        var data = new FeatureStore().Current;

        Assert.Equal(new[] { @"C:\Projects" }, data.Favourites);
        Assert.Equal(@"C:\Edit", data.Workspaces["Editing"]);
        Assert.Equal("Editing", data.LastWorkspace);
        Assert.Equal(new[] { "review", "client" }, new FeatureStore().TagsFor(@"C:\a.txt"));
        Assert.False(data.Tags.ContainsKey(@"C:\b.txt"));
        Assert.Equal(new[] { @"C:\From", @"D:\To" }, data.SyncPairs["Backup"]);
        Assert.Equal(new[] { @"\\server\share" }, data.Connections);
        Assert.Equal(("bucket", "eu-west-1", "key", "secret"), (data.S3Bucket, data.S3Region, data.S3AccessKey, data.S3SecretKey));
        Assert.Equal(("ftp.example", "2121", "user", "password"), (data.FtpHost, data.FtpPort, data.FtpUser, data.FtpPassword));
        Assert.Equal("dark", data.Appearance);
    }
}
