namespace GalriTo.Core.Models;

/// <summary>How far a channel was watched, and when.</summary>
public sealed class PlaybackProgress
{
    public required Channel Channel { get; init; }
    public TimeSpan Position { get; set; }
    public TimeSpan Duration { get; set; }
    public DateTime UpdatedUtc { get; set; }

    public double FractionComplete => Duration > TimeSpan.Zero ? Math.Clamp(Position / Duration, 0, 1) : 0;
}
