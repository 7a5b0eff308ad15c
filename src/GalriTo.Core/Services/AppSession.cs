using GalriTo.Core.Persistence;
using GalriTo.Core.Xtream;

namespace GalriTo.Core.Services;

/// <summary>The program's state: progress and downloads from their files under
/// <paramref name="root"/>, and the library once signed in.</summary>
public sealed class AppSession(string root)
{
    public AppSession() : this(AppPaths.Root)
    {
    }

    public ProgressService Progress { get; } = new(Path.Combine(root, "progress.json"));

    public DownloadManager Downloads { get; } = new(Path.Combine(root, "downloads.json"), Path.Combine(root, "Downloads"));

    /// <summary>Null until signed in.</summary>
    public LibraryService? Library { get; private set; }

    /// <summary>Signs in to an Xtream account and loads its library; false when the server
    /// refuses the account or can't be reached.</summary>
    public async Task<bool> SignInAsync(string server, string username, string password)
    {
        try
        {
            var client = new XtreamClient(server, username, password);
            if (!await client.AuthenticateAsync().ConfigureAwait(false))
            {
                return false;
            }

            Library = new LibraryService(
                await client.GetMoviesAsync().ConfigureAwait(false),
                await client.GetSeriesAsync().ConfigureAwait(false));
            return true;
        }
        catch
        {
            return false;
        }
    }
}
