using GalriTo.Core.Models;

namespace GalriTo.Core.Player;

/// <summary>What the player opens: a file or stream URL, and where to start in it.</summary>
public sealed record PlayRequest(Channel Channel, string Source, TimeSpan Start);
