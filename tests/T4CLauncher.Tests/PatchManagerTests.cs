/*
 * Exercises PatchManager against an in-process PatchServer: manifest parsing, choosing which files
 * need downloading, downloading with failures and cancellation, URL building, pruning and MD5
 * hashing. Each test gets its own server and uniquely named client folder, which the server
 * deletes on dispose.
 */
namespace T4CLauncher.Tests;

public class PatchManagerTests
{
    /// <summary>
    /// MD5 of the three bytes "abc" in lowercase hex, the content most tests write.
    /// </summary>
    private const string AbcMd5 = "900150983cd24fb0d6963f7d28e17f72";

    /// <summary>Collects reports at once; Progress&lt;T&gt; would post them later.</summary>
    private sealed class SyncProgress(List<PatchProgress> into) : IProgress<PatchProgress>
    {
        /// <summary>
        /// Locked because reports can arrive from parallel downloads and List is not thread-safe.
        /// </summary>
        public void Report(PatchProgress value) { lock (into) into.Add(value); }
    }

    [Fact]
    public async Task FetchManifest_ReadsFields_AndRejectsMissingOrNullManifest()
    {
        using var server = new PatchServer();
        using var patcher = server.Patcher();
        server.Serve(new() { ["a.txt"] = "abc" });
        var manifest = await patcher.FetchManifestAsync();
        Assert.Equal("7", manifest.Version);
        Assert.Equal("2.1", manifest.LauncherVersion);
        var file = Assert.Single(manifest.Files);
        Assert.Equal($"{server.Folder}/a.txt", file.Path);
        Assert.Equal(3, file.Size);
        Assert.Equal(AbcMd5, file.Hash);

        // A JSON literal null deserializes to a null manifest, which must be rejected rather than
        // returned.
        server.Routes["/manifest.json"] = "null"u8.ToArray();
        await Assert.ThrowsAsync<InvalidDataException>(() => patcher.FetchManifestAsync());
        // With no routes the server answers 404, which surfaces as HttpRequestException.
        server.Routes.Clear();
        await Assert.ThrowsAsync<HttpRequestException>(() => patcher.FetchManifestAsync());
    }

    [Fact]
    public void ComputeWorkList_TakesMissingWrongSizeAndWrongHash_ForceTakesAllButSkippedEntries_RejectsPathsOutside()
    {
        using var server = new PatchServer();
        using var patcher = server.Patcher();
        Directory.CreateDirectory(server.Local(""));
        // Right content, but the manifest will claim 4 bytes, so only the size check catches it.
        File.WriteAllText(server.Local("resized.txt"), "abc");
        // Same 3-byte size as "abc" but a different hash.
        File.WriteAllText(server.Local("changed.txt"), "abd");
        File.WriteAllText(server.Local("current.txt"), "abc");
        ManifestFile Entry(string rel, long size = 3) => new() { Path = $"{server.Folder}/{rel}", Size = size, Hash = AbcMd5 };
        // The blank path and the entry named after the running executable are never scheduled,
        // even when forced.
        var manifest = new Manifest
        {
            Files =
            [
                Entry("missing.txt"), Entry("resized.txt", size: 4), Entry("changed.txt"), Entry("current.txt"),
                new() { Path = " " }, Entry(Path.GetFileName(Environment.ProcessPath)!),
            ],
        };

        // Missing, resized and changed, in manifest order; current.txt passes both checks.
        Assert.Equal(manifest.Files.Take(3), patcher.ComputeWorkList(manifest, forceAll: false));
        Assert.Equal(manifest.Files.Take(4), patcher.ComputeWorkList(manifest, forceAll: true));
        // A path climbing out of the client folder is rejected outright, not skipped.
        Assert.Throws<InvalidDataException>(() => patcher.ComputeWorkList(new Manifest { Files = [new() { Path = "../outside.txt" }] }, forceAll: false));
    }

    [Fact]
    public async Task Download_ReplacesFiles_ReportsMissingOne_AndLeavesNoPartFile()
    {
        using var server = new PatchServer();
        using var patcher = server.Patcher();
        // gone.txt is listed but has no route, so its download gets a 404.
        server.Serve(new() { ["new.txt"] = "fresh", ["sub/old.txt"] = "newer" }, "gone.txt");
        Directory.CreateDirectory(server.Local("sub"));
        // An outdated file in a subfolder must be overwritten with the served bytes.
        File.WriteAllText(server.Local("sub/old.txt"), "older bytes");
        var work = patcher.ComputeWorkList(await patcher.FetchManifestAsync(), forceAll: false);
        var reports = new List<PatchProgress>();

        var report = await patcher.DownloadAsync(work, new SyncProgress(reports));

        Assert.Equal(2, report.Succeeded);
        var failure = Assert.Single(report.Failures);
        Assert.Equal($"{server.Folder}/gone.txt", failure.Path);
        Assert.Contains("HTTP 404", failure.Reason);
        Assert.Equal("fresh", File.ReadAllText(server.Local("new.txt")));
        Assert.Equal("newer", File.ReadAllText(server.Local("sub/old.txt")));
        // No temporary .part file survives, neither from the replaced files nor from the failed
        // one.
        Assert.Empty(Directory.GetFiles(server.Local(""), "*.part", SearchOption.AllDirectories));
        // Three work items, and progress reports an index reaching the count.
        Assert.Contains(reports, r => r.FileIndex == 3 && r.FileCount == 3);
    }

    [Fact]
    public async Task Download_WithCancelledToken_Throws_AndWritesNoFile()
    {
        using var server = new PatchServer();
        using var patcher = server.Patcher();
        server.Serve(new() { ["a.txt"] = "abc" });
        var work = patcher.ComputeWorkList(await patcher.FetchManifestAsync(), forceAll: false);

        // The token is already cancelled; ThrowsAnyAsync also accepts derived types such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => patcher.DownloadAsync(work, null, new CancellationToken(true)));
        Assert.False(File.Exists(server.Local("a.txt")));
    }

    [Fact]
    public void BuildFileUrl_DropsTrailingSlash_AndEscapesEachPart()
    {
        using var patcher = new PatchManager(new LauncherSettings { BaseUrl = "http://127.0.0.1:1/patch/" });
        // The trailing slash is dropped before /files/, backslashes split the path and each part
        // is escaped, so a space becomes %20; port 1 is never contacted.
        Assert.Equal("http://127.0.0.1:1/patch/files/my%20maps/a%20b.txt", patcher.BuildFileUrl(@"my maps\a b.txt"));
    }

    [Fact]
    public void DeleteObsolete_PrunesUnlistedFilesInManagedFolders_OnlyWhenOn()
    {
        using var server = new PatchServer();
        // A folder that no manifest entry names, beside the server's folder; it must survive
        // pruning.
        var unmanagedDir = Path.Combine(AppContext.BaseDirectory, "u" + Guid.NewGuid().ToString("N"));
        try
        {
            var manifest = new Manifest { Files = [new() { Path = $"{server.Folder}/listed.txt" }] };
            string[] kept = [server.Local("listed.txt"), Path.Combine(unmanagedDir, "keep.txt")];
            // Unlisted files in the managed folder are pruned however deep they sit.
            string[] pruned = [server.Local("old.txt"), server.Local("deep/er/old.txt")];
            foreach (var f in kept.Concat(pruned))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(f)!);
                File.WriteAllText(f, "x");
            }

            // With DeleteObsolete off, nothing is touched.
            using (var off = server.Patcher(deleteObsolete: false)) off.DeleteObsolete(manifest, null);
            Assert.All(kept.Concat(pruned), f => Assert.True(File.Exists(f)));

            using (var on = server.Patcher()) on.DeleteObsolete(manifest, null);
            Assert.All(kept, f => Assert.True(File.Exists(f)));
            Assert.All(pruned, f => Assert.False(File.Exists(f)));
        }
        finally
        {
            // PatchServer only removes its own folder, so this one is deleted here.
            Directory.Delete(unmanagedDir, recursive: true);
        }
    }

    [Fact]
    public void CalculateMD5_HashesTheFile_AndGivesEmptyForMissing()
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        File.WriteAllText(path, "abc");
        try { Assert.Equal(AbcMd5, PatchManager.CalculateMD5(path)); }
        finally { File.Delete(path); }
        // A missing file yields an empty string instead of throwing.
        Assert.Equal("", PatchManager.CalculateMD5(path));
    }
}
