using System.Security.Cryptography;

namespace GameTrainer.Core.Tests;

public class AppUpdateTests
{
    [Fact]
    public async Task ManifestFetchedByUrlAndFileAndInstallerVerifies()
    {
        await using var server = await StandInServer.StartAsync();
        var dir = Directory.CreateDirectory(Path.Combine(server.DataDir, "updates")).FullName;
        var installer = Enumerable.Range(0, 4096).Select(i => (byte)i).ToArray();
        File.WriteAllBytes(Path.Combine(dir, "setup.exe"), installer);
        var manifest = Path.Combine(dir, "latest.json");
        File.WriteAllText(manifest, $$"""
            {"version":"1.10.0","notesEn":"Faster scans","url":"{{server.Url}}/updates/setup.exe",
             "sha256":"{{Convert.ToHexString(SHA256.HashData(installer))}}","size":4096,"releasedUtc":"2025-03-01T00:00:00Z"}
            """);

        using var http = new HttpClient();
        foreach (var source in new[] { server.Url + "/updates/latest.json", manifest })
        {
            var r = await AppUpdate.FetchLatestAsync(http, source);
            Assert.NotNull(r);
            Assert.Equal("1.10.0", r.Version);
            Assert.Equal("Faster scans", r.NotesEn);
            Assert.Equal(4096, r.Size);
            Assert.True(AppUpdate.IsNewer(r.Version, "1.9.2"));
        }

        var release = (await AppUpdate.FetchLatestAsync(http, manifest))!;
        var downloaded = Path.Combine(dir, "downloaded.exe");
        File.WriteAllBytes(downloaded, await http.GetByteArrayAsync(release.Url));
        Assert.True(AppUpdate.VerifySha256(downloaded, release.Sha256.ToLowerInvariant()));
        installer[100] ^= 1;
        File.WriteAllBytes(downloaded, installer);
        Assert.False(AppUpdate.VerifySha256(downloaded, release.Sha256));
        Assert.False(AuthenticodeGuard.VerifyFile(downloaded, "LanlaTia France"));
    }

    [Fact]
    public async Task UnreadableManifestGivesNull()
    {
        using var http = new HttpClient();
        Assert.Null(await AppUpdate.FetchLatestAsync(http, Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".json")));
        var bad = Path.GetTempFileName();
        File.WriteAllText(bad, "{\"notesEn\":\"no version\"}");
        Assert.Null(await AppUpdate.FetchLatestAsync(http, bad));
        File.Delete(bad);
    }

    [Theory]
    [InlineData("1.10.0", "1.9.2", true)]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("1.2", "1.2.0", false)]
    [InlineData("1.0.0", "1.0.1", false)]
    [InlineData("beta", "1.0.0", false)]
    public void VersionsCompareNumerically(string candidate, string current, bool newer) =>
        Assert.Equal(newer, AppUpdate.IsNewer(candidate, current));

    [Theory]
    [InlineData("2025-06-01", "2025-06-01", UpdateCoverage.Covered)]
    [InlineData("2025-06-02", "2025-06-01", UpdateCoverage.NeedsRenewal)]
    [InlineData("2025-06-01", null, UpdateCoverage.Free)]
    public void CoverageFromReleaseDateAgainstUpdatesUntil(string released, string? until, UpdateCoverage expected)
    {
        var release = new ReleaseInfo { Version = "2.0.0", ReleasedUtc = DateTimeOffset.Parse(released + "T00:00:00Z") };
        Assert.Equal(expected, AppUpdate.Coverage(release, until is null ? null : DateTimeOffset.Parse(until + "T00:00:00Z")));
    }
}
