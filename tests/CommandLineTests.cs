/*
 * Drives the installer's command line end to end through StandIn.Run against a fresh copy from
 * StandIn.Copy, checking exit codes, output and the files left on disk. The cases fix the exit
 * codes: 0 for success, 2 for bad arguments, 3 for an invalid ProScore folder and 4 for an
 * unusable existing server identity.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Xunit;

namespace DradaLor.Tests;

public class CommandLineTests
{
    [Fact]
    public void ValidateVerifiesTheStandInInstallation()
    {
        Assert.Equal((0, "✓ Existing ProScore server installation verified."), StandIn.Run("--target", StandIn.Copy(), "--validate"));
    }

    [Fact]
    public void BadArgumentsGiveTwoAndInvalidFoldersGiveThree()
    {
        var root = StandIn.Copy();
        // A missing --target is an argument error, and so is --install without --accept-license,
        // even when the folder is valid.
        Assert.Equal(2, StandIn.Run("--validate").Code);
        Assert.Equal(2, StandIn.Run("--target", root, "--install").Code);
        // With the server executable gone, the folder check fails, and once --accept-license is
        // supplied that check decides the result as 3 rather than 2.
        File.Delete(Path.Combine(root, "Server", "nxServer.exe"));
        Assert.Equal(3, StandIn.Run("--target", root, "--validate").Code);
        Assert.Equal(3, StandIn.Run("--target", root, "--install", "--accept-license").Code);
    }

    [Fact]
    public void InstallPlacesThePackageBacksUpLiveAndKeepsTheIdentity()
    {
        var root = StandIn.Copy();
        var (code, output) = StandIn.Run("--target", root, "--install", "--accept-license");
        Assert.Equal(0, code);
        Assert.StartsWith("Live installed.", output);

        var live = Path.Combine(root, "Server", "AdminRoot", "Live");
        var manifest = JsonDocument.Parse(File.ReadAllText(Path.Combine(live, ".pelneno-package.json"))).RootElement;
        var files = manifest.GetProperty("Files").EnumerateArray().ToList();
        Assert.Equal(211, files.Count);
        // The manifest sits inside Live, so 212 files means nothing is present beyond the 211
        // listed files and the manifest, and the earlier file must have left.
        Assert.Equal(212, Directory.GetFiles(live, "*", SearchOption.AllDirectories).Length);
        using var sha256 = SHA256.Create();
        foreach (var file in files)
        {
            var bytes = File.ReadAllBytes(Path.Combine(live, file.GetProperty("Path").GetString()!));
            Assert.Equal(bytes.Length, file.GetProperty("Size").GetInt64());
            // BitConverter gives upper-case pairs joined by dashes, such as "AB-0F", so removing
            // the dashes and lowering the case yields "ab0f", the form the manifest stores.
            Assert.Equal(BitConverter.ToString(sha256.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(), file.GetProperty("Sha256").GetString());
        }

        // The installed script must name the real data folder under this copy, so the path is
        // written into it at install time.
        Assert.Contains("Data folder: " + Path.Combine(root, "Server", "PelneNoData"), File.ReadAllText(Path.Combine(live, "womens", "allboard_v1.nxscript")));
        var backup = Assert.Single(Directory.GetDirectories(Path.Combine(root, "Server", "PelneNoBackups")));
        Assert.Equal(backup, manifest.GetProperty("BackupPath").GetString());
        Assert.True(File.Exists(Path.Combine(backup, "earlier-live.txt")));

        var identityPath = Path.Combine(root, "Server", "PelneNoData", "server-identity.id");
        var identity = File.ReadAllText(identityPath);
        // A second install must reuse the identity file written by the first rather than replace
        // it.
        Assert.Equal(0, StandIn.Run("--target", root, "--install", "--accept-license").Code);
        Assert.Equal(identity, File.ReadAllText(identityPath));
    }

    [Fact]
    public void InstallStopsWithFourOnAnInvalidIdentityAndLeavesLive()
    {
        var root = StandIn.Copy();
        var data = Directory.CreateDirectory(Path.Combine(root, "Server", "PelneNoData")).FullName;
        File.WriteAllText(Path.Combine(data, "server-identity.id"), "not a guid");

        var (code, output) = StandIn.Run("--target", root, "--install", "--accept-license");
        Assert.Equal(4, code);
        Assert.StartsWith("Existing server identity is invalid.", output);
        var live = Path.Combine(root, "Server", "AdminRoot", "Live");
        // Live must still hold only its earlier file, with nothing installed and nothing moved to
        // a backup.
        Assert.Equal(new[] { Path.Combine(live, "earlier-live.txt") }, Directory.GetFiles(live, "*", SearchOption.AllDirectories));
    }
}
