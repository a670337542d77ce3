/*
 * Plain data shapes for the launcher: settings read from launcher.json, the server's manifest of
 * files, progress snapshots passed to an IProgress, and the final download report.
 */
using System.Text.Json.Serialization;

namespace T4CLauncher;

public sealed class LauncherSettings
{
    public string BaseUrl { get; set; } = string.Empty;
    public int MaxParallelDownloads { get; set; }
    public bool DeleteObsolete { get; set; }
}

public sealed class Manifest
{
    public string Version { get; set; } = string.Empty;

    /// <summary>
    /// The explicit name is needed because case-insensitive matching alone would not map
    /// launcher_version onto LauncherVersion.
    /// </summary>
    [JsonPropertyName("launcher_version")]
    public string LauncherVersion { get; set; } = string.Empty;

    public List<ManifestFile> Files { get; set; } = new();
}

public sealed class ManifestFile
{
    public string Path { get; set; } = string.Empty;
    public long Size { get; set; }
    /// <summary>
    /// Lowercase hex MD5 of the file bytes, as the test server writes it.
    /// </summary>
    public string Hash { get; set; } = string.Empty;
}

public sealed class PatchProgress
{
    public string CurrentFile { get; init; } = string.Empty;
    public int FileIndex { get; init; }
    public int FileCount { get; init; }
    public long BytesDoneOnFile { get; init; }
    public long BytesTotalOnFile { get; init; }
    public long BytesDoneOverall { get; init; }
    public long BytesTotalOverall { get; init; }
    public string Status { get; init; } = string.Empty;
}

public sealed class DownloadReport
{
    public int Succeeded { get; init; }
    public List<DownloadFailure> Failures { get; init; } = new();
}

public sealed class DownloadFailure
{
    public string Path { get; init; } = string.Empty;
    public string Url { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}
