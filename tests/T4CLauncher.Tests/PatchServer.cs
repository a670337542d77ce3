/*
 * Gives tests a real HTTP endpoint: the constructor picks a free loopback port and starts a
 * background loop that answers each request from Routes, while Serve fills Routes and the manifest
 * that describes them. Tests can change Routes between calls, and Dispose stops the listener and
 * deletes the test's client folder.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace T4CLauncher.Tests;

/// <summary>
/// In-process patch server on 127.0.0.1 serving /manifest.json and /files/... from a
/// dictionary, plus a uniquely named top-level folder under ClientRoot that it removes.
/// </summary>
public sealed class PatchServer : IDisposable
{
    private readonly HttpListener _listener = new();
    /// <summary>
    /// Keyed by unescaped absolute path such as /files/&lt;folder&gt;/a.txt; concurrent because
    /// tests edit it while the loop reads it.
    /// </summary>
    public ConcurrentDictionary<string, byte[]> Routes { get; } = new();
    public string BaseUrl { get; }
    public string Folder { get; } = "t" + Guid.NewGuid().ToString("N");

    public PatchServer()
    {
        // Binding port 0 lets the OS pick a free port, which is then released so HttpListener can
        // take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            // GetContextAsync throws once Dispose closes the listener, which ends the loop.
            try { ctx = await _listener.GetContextAsync(); }
            catch { return; }
            // Unescaped so that a request for b%20c.txt finds the key with a space.
            var path = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath);
            if (Routes.TryGetValue(path, out var body))
            {
                ctx.Response.ContentLength64 = body.Length;
                await ctx.Response.OutputStream.WriteAsync(body);
            }
            else ctx.Response.StatusCode = 404;
            ctx.Response.Close();
        }
    }

    public string Local(string rel) => Path.Combine(AppContext.BaseDirectory, Folder, rel);

    public PatchManager Patcher(bool deleteObsolete = true)
        => new(new LauncherSettings { BaseUrl = BaseUrl, MaxParallelDownloads = 4, DeleteObsolete = deleteObsolete });

    /// <summary>Serves the files (paths inside Folder) and a manifest listing them and <paramref name="unserved"/>.</summary>
    public void Serve(Dictionary<string, string> files, params string[] unserved)
    {
        var entries = new List<object>();
        foreach (var (rel, text) in files)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            Routes[$"/files/{Folder}/{rel}"] = bytes;
            entries.Add(new { path = $"{Folder}/{rel}", size = bytes.Length, hash = Convert.ToHexString(MD5.HashData(bytes)).ToLowerInvariant() });
        }
        // Unserved entries get no route, so downloading them returns 404.
        foreach (var rel in unserved) entries.Add(new { path = $"{Folder}/{rel}", size = 3, hash = "" });
        // Replaces the previous manifest; routes from earlier Serve calls stay.
        Routes["/manifest.json"] = JsonSerializer.SerializeToUtf8Bytes(new { version = "7", launcher_version = "2.1", files = entries });
    }

    public void Dispose()
    {
        _listener.Close();
        var dir = Local("");
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
    }
}
