/*
 * Data shapes for an update listing: a manifest with product, channel, latest version and a list
 * of releases. Each release gives a URL, size, SHA-256 hash, signing details, supported models,
 * optional rollout percentage and deltas. The classes are property bags only, with no logic of
 * their own.
 */
namespace Milevan.Models;

internal sealed class UpdateManifest
{
    public string Product { get; set; }
    public string Channel { get; set; }
    public string Latest { get; set; }
    public string GeneratedAt { get; set; }
    public UpdateRelease[] Releases { get; set; }
}

internal sealed class UpdateRelease
{
    public string Version { get; set; }
    public string ReleasedAt { get; set; }
    public string Url { get; set; }
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; }
    public string MinOs { get; set; }
    public string NotesUrl { get; set; }
    public string[] SupportedModels { get; set; }
    public bool Signed { get; set; }
    public string Signer { get; set; }
    /// <summary>
    /// Nullable, so a missing value can be told apart from 0.
    /// </summary>
    public int? RolloutPercent { get; set; }
    public UpdateDelta[] Deltas { get; set; }
}

internal sealed class UpdateDelta
{
    public string From { get; set; }
    public string Url { get; set; }
    public long SizeBytes { get; set; }
    public string Sha256 { get; set; }
    public bool Signed { get; set; }
    public string Signer { get; set; }
}
