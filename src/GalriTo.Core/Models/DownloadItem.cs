/*
 * One download's state and byte counts, stored as JSON.
 */
using System.Text.Json.Serialization;

namespace GalriTo.Core.Models;

public enum DownloadStatus
{
    Queued,
    Downloading,
    Paused,
    Completed,
    Failed,
    Cancelled,
}

/// <summary>One channel's download: its state and how many bytes are on disk.</summary>
public sealed class DownloadItem
{
    public required string Id { get; init; }
    public required Channel Channel { get; init; }
    public DownloadStatus Status { get; set; }
    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }

    /// <summary>
    /// Derived, so it is not stored: 250 of 1000 bytes gives 0.25, and a TotalBytes of 0 gives 0
    /// instead of dividing by zero.
    /// </summary>
    [JsonIgnore]
    public double Progress => TotalBytes > 0 ? Math.Clamp((double)DownloadedBytes / TotalBytes, 0, 1) : 0;
}
