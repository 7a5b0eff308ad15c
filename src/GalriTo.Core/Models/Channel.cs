namespace GalriTo.Core.Models;

/// <summary>A movie of the account: what the lists show, play and download.</summary>
public sealed class Channel
{
    public int StreamId { get; init; }
    public string Name { get; init; } = "";
    public string? IconUrl { get; init; }
    public int? SeriesId { get; init; }
    public string StreamUrl { get; init; } = "";
}

/// <summary>A series of the account, kept for its cover art.</summary>
public sealed class Series
{
    public int SeriesId { get; init; }
    public string? CoverUrl { get; init; }
}
