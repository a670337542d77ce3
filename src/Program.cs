/*
 * Runs one update from the console: reads settings from launcher.json in the app's base folder,
 * fetches the manifest, downloads the outdated files, prunes obsolete ones and returns 0 only when
 * no download failed. Ctrl+C cancels the shared token instead of killing the process.
 */
using System.Text.Json;

namespace T4CLauncher;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        using var cts = new CancellationTokenSource();
        // Setting e.Cancel keeps the process alive, so the cancel surfaces as an
        // OperationCanceledException and the handler below runs.
        ConsoleCancelEventHandler onCancel = (_, e) => { e.Cancel = true; cts.Cancel(); };
        Console.CancelKeyPress += onCancel;
        try
        {
            var json = await File.ReadAllTextAsync(Path.Combine(AppContext.BaseDirectory, "launcher.json"), cts.Token);
            var settings = JsonSerializer.Deserialize<LauncherSettings>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new InvalidDataException("launcher.json was empty or invalid.");

            using var patcher = new PatchManager(settings);
            var manifest = await patcher.FetchManifestAsync(cts.Token);
            var work = patcher.ComputeWorkList(manifest, forceAll: args.Contains("--force"));
            var progress = new ConsoleProgress();
            var report = await patcher.DownloadAsync(work, progress, cts.Token);
            // Runs after the downloads even when some of them failed.
            patcher.DeleteObsolete(manifest, progress);

            foreach (var failure in report.Failures)
                Log.Err($"Failed: {failure.Path}: {failure.Reason}");
            Log.Info($"Update finished: {report.Succeeded} downloaded, {report.Failures.Count} failed.");
            return report.Failures.Count == 0 ? 0 : 1;
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            // Only cancellations from this token land here; any other OperationCanceledException
            // is reported as a failure below.
            Log.Err("Update cancelled.");
            return 1;
        }
        catch (Exception ex)
        {
            Log.Err("Update failed: " + ex.Message);
            return 1;
        }
        finally
        {
            // Unhooked so that repeated Main calls, as in the tests, leave no handler pointing at
            // a disposed token source.
            Console.CancelKeyPress -= onCancel;
        }
    }

    /// <summary>Prints each report at once, in order (Progress&lt;T&gt; would post it later).</summary>
    private sealed class ConsoleProgress : IProgress<PatchProgress>
    {
        public void Report(PatchProgress p)
            => Log.Info($"[{p.FileIndex}/{p.FileCount}] {p.Status} ({p.BytesDoneOverall:N0}/{p.BytesTotalOverall:N0} bytes)");
    }
}
