/*
 * Finds an existing server installation and installs the embedded script payload into its
 * Server\AdminRoot\Live folder. ValidateProScore is the single check: detection, the command line,
 * the setup window and Install all call it and get back a root and a message for the user. Install
 * unpacks every manifest resource under the payload prefix into a uniquely named staging folder,
 * rewrites data paths in scripts, and hashes each file. It then checks the required set, renames
 * any current Live folder to a backup, and moves staging into its place. A per-server identity
 * file in the data folder is created once and must hold a valid GUID if it already exists.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DradaLor;

/// <summary>
/// Result of checking a folder. ProScoreRoot is null when the input was blank or not a valid path;
/// otherwise it is the normalized full path, even when the check failed. Message is shown to the
/// user as is.
/// </summary>
internal sealed record ProScoreValidation(bool IsValid, string? ProScoreRoot, string Message);

internal static class InstallerEngine
{
    /// <summary>
    /// Forward-slash relative paths that must exist in staging after unpacking. They are resolved
    /// through SafeDestination, and any one that is absent stops the install before Live is
    /// touched.
    /// </summary>
    private static readonly string[] RequiredPayloadFiles =
    [
        "controlpanel_v1.nxscript",
        "womens/allboard_v1.nxscript",
        "womens/vaultboard_v1.nxscript",
        "mens/6x1board.nxscript",
        "api/serveridentity_v1.nxscript"
    ];

    /// <summary>
    /// Only manifest resources whose names start with this exact, case-sensitive prefix are
    /// payload; the rest of each name becomes its relative path under Live.
    /// </summary>
    private const string PayloadPrefix = "PelneNoPayload/";

    /// <summary>
    /// Returns the first candidate folder that passes ValidateProScore, or null if none does.
    /// Candidates are tried in this order: the fixed default path, Program Files, Program Files
    /// (x86), the App Paths registration in LocalMachine and then CurrentUser, and finally the same
    /// folder name at the root of each fixed drive.
    /// </summary>
    public static string? DetectProScoreRoot()
    {
        var candidates = new List<string>
        {
            "C:\\ProScore5",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ProScore5"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "ProScore5")
        };

        foreach (var root in new[] { Microsoft.Win32.Registry.LocalMachine, Microsoft.Win32.Registry.CurrentUser })
        {
            try
            {
                using var key = root.OpenSubKey("SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\App Paths\\ProScore.exe");
                // Reads the key's default value and trims its quotes, so a value of "D:\PS\x.exe"
                // adds D:\PS as a candidate.
                if (key?.GetValue(null) is string registryPath && !string.IsNullOrWhiteSpace(registryPath))
                {
                    var directory = Path.GetDirectoryName(registryPath.Trim('"'));
                    if (!string.IsNullOrWhiteSpace(directory))
                    {
                        candidates.Add(directory);
                    }
                }
            }
            catch
            {
                // App Paths registration is optional and must not interfere with normal validation.
            }
        }

        // Only fixed drives are probed, so removable and network drives are skipped.
        foreach (var drive in DriveInfo.GetDrives().Where(value => value.DriveType == DriveType.Fixed))
        {
            candidates.Add(Path.Combine(drive.RootDirectory.FullName, "ProScore5"));
        }

        // Duplicates are dropped case-insensitively and the earliest one is kept. Validation runs
        // lazily, so checking stops at the first valid folder.
        return candidates.Distinct(StringComparer.OrdinalIgnoreCase).FirstOrDefault(path => ValidateProScore(path).IsValid);
    }

    /// <summary>
    /// Checks, in order, that the main executable, Server\nxServer.exe and the Server\AdminRoot
    /// folder exist, and returns the message of the first failure. Blank input gives a null root. A
    /// path that GetFullPath rejects is caught and reported as invalid rather than thrown.
    /// </summary>
    public static ProScoreValidation ValidateProScore(string? proposedRoot)
    {
        if (string.IsNullOrWhiteSpace(proposedRoot))
        {
            return new ProScoreValidation(false, null, "Select the folder containing ProScore.exe.");
        }

        string root;
        try
        {
            // Trims spaces and then surrounding quotes, so a pasted "C:\x" is accepted, and makes
            // the path absolute.
            root = Path.GetFullPath(proposedRoot.Trim().Trim('"'));
        }
        catch
        {
            return new ProScoreValidation(false, null, "The selected path is not valid.");
        }

        var proScore = Path.Combine(root, "ProScore.exe");
        var server = Path.Combine(root, "Server", "nxServer.exe");
        var adminRoot = Path.Combine(root, "Server", "AdminRoot");
        if (!File.Exists(proScore))
        {
            return new ProScoreValidation(false, root, "ProScore.exe was not found in the selected folder.");
        }

        if (!File.Exists(server))
        {
            return new ProScoreValidation(false, root, "Server\\nxServer.exe was not found. Select the ProScore server installation.");
        }

        if (!Directory.Exists(adminRoot))
        {
            return new ProScoreValidation(false, root, "Server\\AdminRoot was not found in the selected installation.");
        }

        return new ProScoreValidation(true, root, "✓ Existing ProScore server installation verified.");
    }

    /// <summary>
    /// Throws with the validation message unless the root passes validation. Throws
    /// InvalidOperationException for a wrong payload count, an unsafe or missing payload file, or
    /// an invalid identity; IO errors propagate unchanged.
    /// </summary>
    public static InstallResult Install(string proScoreRoot)
    {
        var validation = ValidateProScore(proScoreRoot);
        if (!validation.IsValid || validation.ProScoreRoot is null)
        {
            throw new InvalidOperationException(validation.Message);
        }

        var adminRoot = Path.Combine(validation.ProScoreRoot, "Server", "AdminRoot");
        // Runs before any payload work, so a malformed identity stops the install while Live is
        // still untouched.
        EnsureServerIdentity(Path.Combine(validation.ProScoreRoot, "Server", "PelneNoData"));
        var live = Path.Combine(adminRoot, "Live");
        // Staging sits inside AdminRoot, so the final Directory.Move stays on one volume. The GUID
        // keeps concurrent runs or leftover staging folders from colliding.
        var staging = Path.Combine(adminRoot, ".pelneno-install-" + Guid.NewGuid().ToString("N"));
        string? backup = null;
        var assembly = typeof(InstallerEngine).Assembly;
        var entries = assembly.GetManifestResourceNames()
            .Where(name => name.StartsWith(PayloadPrefix, StringComparison.Ordinal))
            .OrderBy(name => name)
            .ToArray();
        // Any other count aborts before the staging folder is created.
        if (entries.Length != 211)
        {
            throw new InvalidOperationException("Expected the approved 211-file Live package.");
        }

        var installed = new List<InstalledFile>();
        try
        {
            Directory.CreateDirectory(staging);
            foreach (var resource in entries)
            {
                var relative = resource[PayloadPrefix.Length..].Replace('\\', '/');
                // Rejects any name that would resolve outside staging.
                var destination = SafeDestination(staging, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                using var input = assembly.GetManifestResourceStream(resource)
                    ?? throw new InvalidOperationException("Missing payload resource.");
                // CreateNew throws if the file already exists, so two resource names that map to
                // one path fail the install instead of overwriting each other. Flush(true) forces
                // the bytes to disk before they are read back or hashed.
                using (var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    input.CopyTo(output);
                    output.Flush(true);
                }

                if (relative.EndsWith(".nxscript", StringComparison.OrdinalIgnoreCase))
                {
                    var text = File.ReadAllText(destination);
                    var expectedData = Path.Combine(validation.ProScoreRoot, "Server", "PelneNoData");
                    // Points scripts at this installation's data folder; a root of D:\PS gives
                    // D:\PS\Server\PelneNoData. The file is written without a BOM, and size and
                    // hash are recorded after the rewrite, so they describe the installed bytes.
                    File.WriteAllText(destination, text.Replace("C:\\ProScore5\\Server\\PelneNoData", expectedData), new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
                }

                installed.Add(new InstalledFile(relative, new FileInfo(destination).Length, ComputeHash(destination)));
            }

            foreach (var required in RequiredPayloadFiles)
            {
                if (!File.Exists(SafeDestination(staging, required)))
                {
                    throw new InvalidOperationException("Missing required file: " + required);
                }
            }

            // An existing Live folder is renamed into the backups folder. The timestamp plus a
            // GUID keeps names unique even for two runs in the same second; a first install leaves
            // backup null.
            if (Directory.Exists(live))
            {
                var backupRoot = Path.Combine(validation.ProScoreRoot, "Server", "PelneNoBackups");
                Directory.CreateDirectory(backupRoot);
                backup = Path.Combine(backupRoot, "Live-before-v2-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
                Directory.Move(live, backup);
            }

            // Records every staged file with its size and hash. It is written into staging so that
            // it reaches Live in the same move.
            var manifest = new InstallationManifest("PelneNo Companion Server Files", "2.0.18", DateTimeOffset.Now, validation.ProScoreRoot, backup, installed);
            try
            {
                File.WriteAllText(Path.Combine(staging, ".pelneno-package.json"), JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
                Directory.Move(staging, live);
            }
            catch
            {
                // If the swap failed after Live had been moved away, the backup is moved back so a
                // Live folder still exists. The original exception is rethrown either way.
                if (backup is not null && !Directory.Exists(live))
                {
                    Directory.Move(backup, live);
                }

                throw;
            }

            return new InstallResult(live, backup, "Live installed. Testing and customer data retained." + (backup is null ? "" : Environment.NewLine + "Previous Live: " + backup));
        }
        finally
        {
            // After a successful move staging no longer exists, so this only removes partial
            // staging left by a failure.
            if (Directory.Exists(staging))
            {
                Directory.Delete(staging, recursive: true);
            }
        }
    }

    /// <summary>
    /// Resolves the relative path under root and throws unless the result stays inside root. The
    /// trailing separator matters: with root C:\s, the path C:\s2\x would pass a bare prefix check
    /// but fails against C:\s\. A path of ..\x, which resolves to C:\x, is also rejected.
    /// </summary>
    private static string SafeDestination(string root, string relative)
    {
        var fullRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(Path.Combine(fullRoot, relative));
        if (!candidate.StartsWith(fullRoot, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Unsafe payload path rejected: " + relative);
        }

        return candidate;
    }

    /// <summary>
    /// If no identity file exists, writes a new GUID to a temporary file and moves it into place,
    /// so the identity file never appears half-written. Then requires the file to hold a non-empty
    /// GUID in D format, or throws; an existing file is never replaced.
    /// </summary>
    private static void EnsureServerIdentity(string directory)
    {
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "server-identity.id");
        if (!File.Exists(path))
        {
            var temporary = Path.Combine(directory, Guid.NewGuid().ToString("D") + ".identity.tmp");
            try
            {
                File.WriteAllText(temporary, Guid.NewGuid().ToString("D"));
                try
                {
                    File.Move(temporary, path);
                }
                catch (IOException) when (File.Exists(path))
                {
                    // Another setup process won the race; its identity remains canonical.
                }
            }
            finally
            {
                // Removes the temporary file when the move did not consume it, including after a
                // lost race.
                if (File.Exists(temporary))
                {
                    File.Delete(temporary);
                }
            }
        }

        if (!Guid.TryParseExact(File.ReadAllText(path).Trim(), "D", out var identity) || identity == Guid.Empty)
        {
            throw new InvalidOperationException("Existing server identity is invalid. Restore its backup; setup will not replace it.");
        }
    }

    /// <summary>
    /// SHA-256 of the file's bytes, as 64 lowercase hex characters.
    /// </summary>
    private static string ComputeHash(string file)
    {
        using var stream = File.OpenRead(file);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
