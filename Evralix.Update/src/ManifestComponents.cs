/*
 * Immutable records describing a manifest's downloadable package, expected files, versioned
 * component and minimum requirements.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Evralix.Update;

/// <summary>Downloadable payload shipped inside a product manifest.</summary>
public sealed record PackageRef(string Path, string Sha256, long Size, long InstallSize);

/// <summary>
/// Integrity.Check compares Size to file length and, in deep mode, Sha256 to a lower-case hex hash;
/// Path uses '/' separators.
/// </summary>
public sealed record FileEntry(string Path, string Sha256, long Size);

public sealed record Component(SemVer Version, PackageRef Package, IReadOnlyList<FileEntry> Files, double RolloutCeilingPercent);

public sealed record Requires(SemVer? MinVersion, long? MinOsBuild, SemVer? MinUpdaterVersion);
