/*
 * Immutable records that hold an install's live path, backup path and message, plus a manifest of
 * files with sizes and Sha256 strings.
 */
using System;
using System.Collections.Generic;

namespace DradaLor;

internal sealed record InstallResult(
    string LivePath,
    string BackupPath,
    string Message);

internal sealed record InstalledFile(
    string Path,
    long Size,
    string Sha256);

/// <summary>
/// Record equality compares Files by list reference, not by its contents.
/// </summary>
internal sealed record InstallationManifest(
    string Product,
    string Version,
    DateTimeOffset InstalledAt,
    string ProScoreRoot,
    string BackupPath,
    IReadOnlyList<InstalledFile> Files);
