/*
 * Exercises InstallerEngine's folder validation and its registry-based detection of the ProScore
 * folder, using copies made by StandIn.Copy.
 */
using Microsoft.Win32;
using Xunit;

namespace DradaLor.Tests;

public class InstallerEngineTests
{
    [Fact]
    public void ValidateNamesTheFirstMissingPieceInOrder()
    {
        var root = StandIn.Copy();
        // Pieces are removed in the reverse of the checking order, so each assertion exposes the
        // next earlier check: ProScore.exe first, then Server\nxServer.exe, then Server\AdminRoot.
        Directory.Delete(Path.Combine(root, "Server", "AdminRoot"), recursive: true);
        Assert.Equal("Server\\AdminRoot was not found in the selected installation.", InstallerEngine.ValidateProScore(root).Message);
        File.Delete(Path.Combine(root, "Server", "nxServer.exe"));
        Assert.Equal("Server\\nxServer.exe was not found. Select the ProScore server installation.", InstallerEngine.ValidateProScore(root).Message);
        File.Delete(Path.Combine(root, "ProScore.exe"));
        // A failed check still returns the folder it examined; only a blank path gives a null
        // root.
        Assert.Equal(new ProScoreValidation(false, root, "ProScore.exe was not found in the selected folder."), InstallerEngine.ValidateProScore(root));
        Assert.Equal(new ProScoreValidation(false, null, "Select the folder containing ProScore.exe."), InstallerEngine.ValidateProScore("  "));
    }

    [Fact]
    public void ValidateTrimsSurroundingSpacesAndQuotes()
    {
        var root = StandIn.Copy();
        var result = InstallerEngine.ValidateProScore("  \"" + root + "\" ");
        Assert.True(result.IsValid);
        Assert.Equal(root, result.ProScoreRoot);
    }

    [Fact]
    public void DetectFindsAQuotedAppPathsEntry()
    {
        var root = StandIn.Copy();
        const string appPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\ProScore.exe";
        using (var key = Registry.CurrentUser.CreateSubKey(appPath))
        {
            // The default value of the per-user App Paths key holds the executable's path in
            // quotes, and detection must strip them and return the containing folder.
            key.SetValue(null, "\"" + Path.Combine(root, "ProScore.exe") + "\"");
        }

        try
        {
            Assert.Equal(root, InstallerEngine.DetectProScoreRoot());
        }
        finally
        {
            // Deleted in finally so the key never outlives the test.
            Registry.CurrentUser.DeleteSubKeyTree(appPath);
        }
    }
}
