using GalriTo.Core.Models;

namespace GalriTo.Core.Services;

/// <summary>What the signed-in account offers: its movies, and its series for their covers.</summary>
public sealed class LibraryService(IReadOnlyList<Channel> movies, IReadOnlyList<Series> seriesList)
{
    public IReadOnlyList<Channel> Movies { get; } = movies;

    public IReadOnlyList<Series> SeriesList { get; } = seriesList;
}
