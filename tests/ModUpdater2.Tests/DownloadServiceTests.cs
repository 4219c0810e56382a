/*
 * Downloads from a TestServer route into a fresh temporary game folder and checks where the new
 * file, the backup and any leftovers end up. A theory covers both backup locations, and a fact
 * covers a hash mismatch.
 */
using System.Security.Cryptography;
using System.Text;
using ModUpdater2.Services;
using Xunit;

namespace ModUpdater2.Tests;

[Collection("settings")]
public class DownloadServiceTests
{
    /// <summary>
    /// A Progress with no handler, so the reports go nowhere.
    /// </summary>
    private static readonly IProgress<(int pct, string text)> NoProgress = new Progress<(int pct, string text)>();

    /// <summary>
    /// Each call gets a unique folder, so runs never see each other's files.
    /// </summary>
    private static string NewGameRoot() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "mu2-game-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// Mods back up inside their own folder; tacz packs back up to mods_backup beside the tacz
    /// folder, here at the game root.
    /// </summary>
    [Theory]
    [InlineData("new_mod", "mods", "mods/mods_backup")]
    [InlineData("tacz", "tacz", "mods_backup")]
    public async Task DownloadPutsFileInPlaceAndBacksUpTheOldOne(string group, string folder, string backupFolder)
    {
        using var server = new TestServer();
        server.Routes["/files/pack.zip"] = (200, "new content");
        var root = NewGameRoot();
        var dir = Directory.CreateDirectory(Path.Combine(root, folder)).FullName;
        File.WriteAllText(Path.Combine(dir, "pack.zip"), "old content");
        var expected = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("new content")));

        // The expected hash is passed uppercased, which shows that the comparison ignores case.
        var actual = await DownloadService.DownloadOneAsync(
            new DownloadService.DownloadRequest("pack.zip", "/files/pack.zip", expected.ToUpperInvariant(), group), dir, NoProgress, CancellationToken.None);

        Assert.Equal(expected, actual);
        Assert.Equal("new content", File.ReadAllText(Path.Combine(dir, "pack.zip")));
        Assert.Equal("old content", File.ReadAllText(Path.Combine(root, backupFolder, "pack.zip")));
        Assert.Equal(expected, await DownloadService.ComputeSha256Async(Path.Combine(dir, "pack.zip"), CancellationToken.None));
    }

    [Fact]
    public async Task Sha256MismatchThrowsAndLeavesOldFileAndNoTemporaryFile()
    {
        using var server = new TestServer();
        server.Routes["/files/a.jar"] = (200, "tampered");
        var dir = Directory.CreateDirectory(Path.Combine(NewGameRoot(), "mods")).FullName;
        File.WriteAllText(Path.Combine(dir, "a.jar"), "old content");

        // The expected hash differs from the hash of the downloaded body, so the check throws
        // before any file is moved.
        await Assert.ThrowsAsync<InvalidDataException>(() => DownloadService.DownloadOneAsync(
            new DownloadService.DownloadRequest("a.jar", "/files/a.jar", new string('0', 64), "new_mod"), dir, NoProgress, CancellationToken.None));

        // Only the old file remains: the .tmp file was deleted and no backup folder was created.
        Assert.Equal(["a.jar"], Directory.GetFileSystemEntries(dir).Select(Path.GetFileName));
        Assert.Equal("old content", File.ReadAllText(Path.Combine(dir, "a.jar")));
    }
}
