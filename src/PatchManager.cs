using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace T4CLauncher;

public sealed class PatchManager : IDisposable
{
    private readonly HttpClient _http;
    private readonly LauncherSettings _settings;
    private readonly string _clientRoot;

    public PatchManager(LauncherSettings settings)
    {
        _settings = settings;
        _clientRoot = AppContext.BaseDirectory; // EXE dir
        _http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("T4CLauncher/1.0");
    }

    public string ClientRoot => _clientRoot;

    private string BaseUrl => _settings.BaseUrl.TrimEnd('/');

    public async Task<Manifest> FetchManifestAsync(CancellationToken ct = default)
    {
        var url = $"{BaseUrl}/manifest.json";
        Log.Info("GET " + url);
        using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
        Log.Info($"  -> {(int)resp.StatusCode} {resp.ReasonPhrase}");
        resp.EnsureSuccessStatusCode();
        var json = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        var manifest = JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
        });
        if (manifest is null) throw new InvalidDataException("Manifest was empty or invalid.");
        Log.Info($"Manifest OK: version={manifest.Version} launcher_version={manifest.LauncherVersion} files={manifest.Files.Count}");
        return manifest;
    }

    public static string CalculateMD5(string path)
    {
        if (!File.Exists(path)) return string.Empty;
        using var md5 = MD5.Create();
        using var stream = File.OpenRead(path);
        var hash = md5.ComputeHash(stream);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary>
    /// Builds the list of files that need to be (re)downloaded.
    /// Decides per-file using BOTH size and MD5.
    /// </summary>
    public List<ManifestFile> ComputeWorkList(Manifest manifest, bool forceAll)
    {
        // The launcher never patches itself: skip any entry pointing at the launcher
        // exe by filename so we can never overwrite our own running process.
        var launcherFileName = Path.GetFileName(Environment.ProcessPath ?? "");

        var work = new List<ManifestFile>();
        foreach (var f in manifest.Files)
        {
            if (string.IsNullOrWhiteSpace(f.Path)) continue;
            if (!string.IsNullOrEmpty(launcherFileName) &&
                string.Equals(Path.GetFileName(f.Path), launcherFileName, StringComparison.OrdinalIgnoreCase))
                continue;

            var localPath = LocalPath(f.Path);
            if (forceAll || !File.Exists(localPath))
            {
                work.Add(f);
                continue;
            }

            var fi = new FileInfo(localPath);
            // Size check is authoritative when provided.
            if (f.Size > 0 && fi.Length != f.Size) { work.Add(f); continue; }
            // MD5 check confirms content even when sizes match.
            if (!string.Equals(CalculateMD5(localPath), f.Hash, StringComparison.OrdinalIgnoreCase)) { work.Add(f); continue; }
        }
        return work;
    }

    /// <summary>
    /// Downloads all files in <paramref name="work"/> with bounded parallel transfers.
    /// Each file is downloaded to "&lt;final&gt;.part" and moved into place only on
    /// a successful HTTP status and a complete stream read, so the final path is
    /// never left partially written. One file's failure does not abort the rest
    /// of the batch.
    /// </summary>
    public async Task<DownloadReport> DownloadAsync(
        List<ManifestFile> work,
        IProgress<PatchProgress>? progress,
        CancellationToken ct = default)
    {
        long totalBytes = 0;
        foreach (var f in work)
            totalBytes += Math.Max(0L, f.Size);

        // Throttle overall-progress events so many parallel transfers don't flood
        // the UI thread with updates (a step is only reported if enough wall time
        // has passed since the last one, except on file-boundary events which
        // always report so the status text stays in sync with the bar).
        const long reportIntervalMs = 100;
        var reportGate = new object();
        long lastReportTick = 0;
        int filesCompleted = 0;
        long bytesDoneOverall = 0;

        void Report(string currentFile, long fileDone, long fileTotal, string status, bool force)
        {
            if (progress is null) return;
            if (!force)
            {
                var now = Environment.TickCount64;
                lock (reportGate)
                {
                    if (now - lastReportTick < reportIntervalMs) return;
                    lastReportTick = now;
                }
            }
            progress.Report(new PatchProgress
            {
                CurrentFile = currentFile,
                FileIndex = Volatile.Read(ref filesCompleted),
                FileCount = work.Count,
                BytesDoneOnFile = fileDone,
                BytesTotalOnFile = fileTotal,
                BytesDoneOverall = Interlocked.Read(ref bytesDoneOverall),
                BytesTotalOverall = totalBytes,
                Status = status,
            });
        }

        var failures = new List<DownloadFailure>();
        int succeeded = 0;
        int maxParallel = Math.Clamp(_settings.MaxParallelDownloads, 1, 6);
        using var gate = new SemaphoreSlim(maxParallel);

        Log.Info($"Downloading {work.Count} file(s) with up to {maxParallel} parallel transfer(s).");

        async Task DownloadOneAsync(ManifestFile file)
        {
            await gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                ct.ThrowIfCancellationRequested();

                var url = BuildFileUrl(file.Path);
                var localPath = LocalPath(file.Path);
                var dir = Path.GetDirectoryName(localPath);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

                // Download to "<final>.part" and rename on success so a
                // cancelled/failed run can never leave a truncated file at the final
                // path — the next launch's check will then see a missing file and
                // re-download cleanly.
                var partPath = localPath + ".part";
                long fileBytesRead = 0; // bytes for the current file so far

                Log.Info($"GET {url}");
                try
                {
                    using var resp = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
                    if (!resp.IsSuccessStatusCode)
                    {
                        var reason = $"HTTP {(int)resp.StatusCode} {resp.ReasonPhrase}";
                        lock (failures) failures.Add(new DownloadFailure { Path = file.Path, Url = url, Reason = reason });
                        Log.Err($"  FAIL: {reason}  path='{file.Path}'");
                        Interlocked.Increment(ref filesCompleted);
                        Report(file.Path, 0, file.Size, $"Skipped (HTTP {(int)resp.StatusCode}): {file.Path}", force: true);
                        return;
                    }

                    var total = resp.Content.Headers.ContentLength ?? file.Size;
                    await using var src = await resp.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                    await using var dst = new FileStream(
                        partPath,
                        FileMode.Create,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 81920,
                        useAsync: true);

                    var buffer = new byte[81920];
                    while (true)
                    {
                        var read = await src.ReadAsync(buffer.AsMemory(0, buffer.Length), ct).ConfigureAwait(false);
                        if (read <= 0) break;
                        await dst.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                        fileBytesRead += read;
                        Interlocked.Add(ref bytesDoneOverall, read);
                        Report(file.Path, fileBytesRead, total, $"Downloading {file.Path}", force: false);
                    }
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    lock (failures) failures.Add(new DownloadFailure
                    {
                        Path = file.Path,
                        Url = url,
                        Reason = ex.GetType().Name + ": " + ex.Message,
                    });
                    Log.Err($"  FAIL during transfer: {ex.GetType().Name}: {ex.Message}  path='{file.Path}'");
                    try
                    {
                        if (File.Exists(partPath)) File.Delete(partPath);
                    }
                    catch { /* best-effort cleanup */ }
                    Interlocked.Add(ref bytesDoneOverall, -fileBytesRead);
                    Interlocked.Increment(ref filesCompleted);
                    return;
                }

                // Stream fully drained and closed at this point — safe to swap.
                try
                {
                    if (File.Exists(localPath)) File.Delete(localPath);
                    File.Move(partPath, localPath);
                    Interlocked.Increment(ref succeeded);
                    Interlocked.Increment(ref filesCompleted);
                    Log.Info($"  OK {file.Path} ({fileBytesRead:N0} bytes)");
                    Report(file.Path, fileBytesRead, fileBytesRead, $"Downloaded {file.Path}", force: true);
                }
                catch (Exception ex)
                {
                    lock (failures) failures.Add(new DownloadFailure { Path = file.Path, Url = url, Reason = "Could not replace local file: " + ex.Message });
                    Log.Err($"  FAIL at swap: {ex.GetType().Name}: {ex.Message}");
                    try { if (File.Exists(partPath)) File.Delete(partPath); } catch { /* best effort */ }
                    // The bytes already counted for this file are rolled back so the global
                    // percentage doesn't keep crediting a file that ultimately failed.
                    Interlocked.Add(ref bytesDoneOverall, -fileBytesRead);
                    Interlocked.Increment(ref filesCompleted);
                }
            }
            finally
            {
                gate.Release();
            }
        }

        var tasks = new List<Task>(work.Count);
        foreach (var f in work)
            tasks.Add(DownloadOneAsync(f));

        await Task.WhenAll(tasks).ConfigureAwait(false);

        Log.Info($"Download batch complete. ok={succeeded} fail={failures.Count}");
        return new DownloadReport { Succeeded = succeeded, Failures = failures };
    }

    public string BuildFileUrl(string relativePath)
    {
        // Each path component gets URI-escaped so spaces and non-ASCII file names work.
        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        for (var i = 0; i < parts.Length; i++) parts[i] = Uri.EscapeDataString(parts[i]);
        return $"{BaseUrl}/files/{string.Join('/', parts)}";
    }

    /// <summary>Removes files under managed roots that are NOT in the manifest.</summary>
    public void DeleteObsolete(Manifest manifest, IProgress<PatchProgress>? progress)
    {
        if (!_settings.DeleteObsolete) return;

        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in manifest.Files) expected.Add(NormalizeRel(f.Path));

        // Only prune inside top-level folders that this manifest actually manages,
        // so we never delete random files unrelated to the client.
        var managedRoots = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in manifest.Files)
        {
            var rel = NormalizeRel(f.Path);
            var slash = rel.IndexOf('/');
            if (slash > 0) managedRoots.Add(rel[..slash]);
        }

        foreach (var root in managedRoots)
        {
            var dir = LocalPath(root);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                var rel = NormalizeRel(Path.GetRelativePath(_clientRoot, file));
                if (!expected.Contains(rel))
                {
                    try { File.Delete(file); } catch { /* in-use file, try next run */ }
                }
            }
        }
    }

    private string LocalPath(string relative)
    {
        var full = Path.GetFullPath(Path.Combine(_clientRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!full.StartsWith(_clientRoot, StringComparison.Ordinal))
            throw new InvalidDataException($"Manifest path '{relative}' leaves the client folder.");
        return full;
    }

    private static string NormalizeRel(string p) => p.Replace('\\', '/').TrimStart('/');

    public void Dispose() => _http.Dispose();
}
