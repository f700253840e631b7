/*
 * Runs UpdateManager.CheckAsync and DownloadAndVerifyAsync against the shared UpdateServer
 * fixture. Each test places a manifest, and for downloads the installer bytes, at the paths those
 * calls fetch. The class's tests share one server, so each test writes its manifest before
 * checking and never relies on what an earlier test left in Files. The constructor runs before
 * every test and wipes the download cache, so no installer from an earlier run is picked up.
 */
using Milevan.Managers;
using Xunit;

namespace Milevan.Tests;

public class UpdateTests : IClassFixture<UpdateServer>
{
    /// <summary>
    /// A plain CheckAsync is fed from the Stable path; a check with preferBeta: true is fed from
    /// the Beta path.
    /// </summary>
    const string Stable = "/assistant/stable/manifest.json";
    const string Beta = "/assistant/beta/manifest.json";

    readonly UpdateServer server;
    /// <summary>
    /// The installer is 200,000 bytes, where byte i is i*7 truncated to a byte; for example, i = 40
    /// gives 280, which becomes 24.
    /// </summary>
    readonly byte[] installer = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();

    public UpdateTests(UpdateServer server)
    {
        this.server = server;
        var cache = Path.Combine(Path.GetTempPath(), "JalvaDexUpdate");
        // With the cache cleared, the single-request count in the beta test reflects only that
        // test's own downloads.
        if (Directory.Exists(cache))
            Directory.Delete(cache, true);
    }

    [Fact]
    public async Task NewerSignedStableReleaseIsAvailable()
    {
        server.Files[Stable] = UpdateServer.Manifest("stable", "2.0.0", installer);

        var result = await UpdateManager.CheckAsync();

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal("2.0.0", result.LatestVersion);
        Assert.Equal($"https://{UpdateServer.Host}/files/Milevan-2.0.0.exe", result.DownloadUrl);
        Assert.Equal(installer.Length, result.SizeBytes);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(installer)), result.Sha256);
    }

    /// <summary>
    /// The expected outcomes are: version 1.0.0 is not newer, giving UpToDate; a different product
    /// gives Failed; an unsigned stable release gives Failed; a rollout of 0 gives Deferred; a
    /// minimum OS of 999.0 gives Unsupported.
    /// </summary>
    [Theory]
    [InlineData("jalvadex", "1.0.0", true, null, null, "UpToDate")]
    [InlineData("other", "2.0.0", true, null, null, "Failed")]
    [InlineData("jalvadex", "2.0.0", false, null, null, "Failed")]
    [InlineData("jalvadex", "2.0.0", true, 0, null, "Deferred")]
    [InlineData("jalvadex", "2.0.0", true, null, "999.0", "Unsupported")]
    public async Task StableManifestIsJudged(string product, string version, bool signed, int? rollout, string? minOs, string expected)
    {
        server.Files[Stable] = UpdateServer.Manifest("stable", version, installer, product, signed, rollout, minOs);

        var result = await UpdateManager.CheckAsync();

        // Comparing by enum name lets the data rows above be plain strings.
        Assert.Equal(expected, result.Status.ToString());
    }

    [Fact]
    public async Task BetaReleaseDownloadsVerifiesAndIsReused()
    {
        // This beta release is unsigned yet still expected to be available, unlike the unsigned
        // row in the stable theory.
        server.Files[Beta] = UpdateServer.Manifest("beta", "2.1.0-beta.1", installer, signed: false);
        server.Files["/files/Milevan-2.1.0-beta.1.exe"] = installer;

        var result = await UpdateManager.CheckAsync(preferBeta: true);
        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        var path = await UpdateManager.DownloadAndVerifyAsync(result, null);
        var again = await UpdateManager.DownloadAndVerifyAsync(result, null);

        Assert.Equal(installer, File.ReadAllBytes(path));
        Assert.Equal(path, again);
        // The server saw one request for the installer, so the second call reused the file already
        // on disk instead of downloading again.
        Assert.Equal(1, server.Requests["/files/Milevan-2.1.0-beta.1.exe"]);
    }

    [Fact]
    public async Task DigestMismatchThrowsAndLeavesNoFile()
    {
        // A digest of 64 'a' characters does not match the installer's real digest.
        server.Files[Beta] = UpdateServer.Manifest("beta", "2.2.0-beta.1", installer, signed: false, sha256: new string('a', 64));
        server.Files["/files/Milevan-2.2.0-beta.1.exe"] = installer;

        var result = await UpdateManager.CheckAsync(preferBeta: true);
        await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateManager.DownloadAndVerifyAsync(result, null));

        // Directory.GetFiles throws if the folder does not exist, so this test also requires the
        // version folder itself to remain.
        Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "JalvaDexUpdate", "2.2.0-beta.1")));
    }
}
