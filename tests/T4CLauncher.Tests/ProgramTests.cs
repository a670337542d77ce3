/*
 * Runs Main end to end against a PatchServer by rewriting the shared launcher.json, then restores
 * the original file.
 */
namespace T4CLauncher.Tests;

public class ProgramTests
{
    [Fact]
    public async Task Main_PatchesTheClientFolder_AndExitsOneWhenAFileFails()
    {
        using var server = new PatchServer();
        var settingsPath = Path.Combine(AppContext.BaseDirectory, "launcher.json");
        var original = File.ReadAllText(settingsPath);
        try
        {
            // $$ makes single braces literal JSON and {{ }} the interpolation.
            File.WriteAllText(settingsPath, $$"""{ "BaseUrl": "{{server.BaseUrl}}", "MaxParallelDownloads": 2, "DeleteObsolete": true }""");
            server.Serve(new() { ["a.txt"] = "alpha", ["sub/b c.txt"] = "beta" });
            Assert.Equal(0, await Program.Main([]));
            Assert.Equal("alpha", File.ReadAllText(server.Local("a.txt")));
            Assert.Equal("beta", File.ReadAllText(server.Local("sub/b c.txt")));

            // The new manifest lists only gone.txt, which has no route, so one failure makes Main
            // return 1.
            server.Serve(new(), "gone.txt");
            Assert.Equal(1, await Program.Main([]));
        }
        finally
        {
            File.WriteAllText(settingsPath, original);
        }
    }
}
