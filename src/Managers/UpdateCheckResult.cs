/*
 * Holds the outcome of one update check: its status, the current and latest versions, the full
 * package's link, size, hash and signed flag, and the same details for an optional delta package.
 */
namespace Milevan.Managers
{
    internal sealed class UpdateCheckResult
    {
        public UpdateCheckStatus Status { get; init; }

        public string? LatestVersion { get; init; }

        public string? DownloadUrl { get; init; }

        public long SizeBytes { get; init; }

        public string? Sha256 { get; init; }

        public bool Signed { get; init; }

        public string? DeltaUrl { get; init; }

        public long DeltaSizeBytes { get; init; }

        public string? DeltaSha256 { get; init; }

        public bool DeltaSigned { get; init; }

        public string? DeltaFrom { get; init; }

        /// <summary>
        /// True only when a non-empty delta link is present.
        /// </summary>
        public bool HasDelta => !string.IsNullOrEmpty(DeltaUrl);

        public string? RequiredOs { get; init; }

        public string CurrentVersion { get; init; } = string.Empty;
    }
}
