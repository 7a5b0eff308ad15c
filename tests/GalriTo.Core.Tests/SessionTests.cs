using GalriTo.Core.Models;
using GalriTo.Core.Persistence;
using GalriTo.Core.Player;
using GalriTo.Core.Services;
using GalriTo.ViewModels;

namespace GalriTo.Core.Tests;

public class SessionTests
{
    [Fact]
    public async Task SignIn_LoadsMoviesAndSeries_AndAMovieDownloadsWithIdenticalBytes()
    {
        using var library = new StubLibrary();
        var session = await library.SignInAsync();

        Assert.Equal(["Alpha", "Beta"], session.Library!.Movies.Select(m => m.Name));
        // Only Alpha has a .jpg beside it in the stub folder, so Beta has no icon.
        Assert.Null(session.Library.Movies[1].IconUrl);
        Assert.Equal(library.Bytes("Alpha.jpg"), await new HttpClient().GetByteArrayAsync(session.Library.Movies[0].IconUrl));
        Assert.NotNull(Assert.Single(session.Library.SeriesList).CoverUrl);

        var movie = session.Library.Movies[0];
        session.Downloads.Enqueue(movie);
        await StubLibrary.Until(() => session.Downloads.Items.Single().Status == DownloadStatus.Completed);
        Assert.Equal(1.0, session.Downloads.Items.Single().Progress);
        Assert.Equal(library.Bytes("Alpha.mp4"), File.ReadAllBytes(session.Downloads.CompletedFileOf(movie)!));
    }

    [Fact]
    public async Task SignIn_WrongPasswordOrNoServer_IsRefusedAndLeavesNoLibrary()
    {
        using var library = new StubLibrary();
        var session = new AppSession(library.Root);

        Assert.False(await session.SignInAsync(library.Server.Url, StubLibrary.User, "wrong"));
        Assert.Null(session.Library);

        // With the server disposed the connection fails, and SignInAsync's catch turns that into
        // false.
        library.Server.Dispose();
        Assert.False(await session.SignInAsync(library.Server.Url, StubLibrary.User, StubLibrary.Password));
        Assert.Null(session.Library);
    }

    [Fact]
    public async Task Downloads_PauseResumeDeleteAndCancel()
    {
        using var library = new StubLibrary();
        var session = await library.SignInAsync();
        var downloads = session.Downloads;
        var movie = session.Library!.Movies[0];
        int paused = 0;
        downloads.Changed += () =>
        {
            // The first Changed seen with bytes on disk pauses the download. Interlocked.Exchange
            // lets only one call through, since Changed is raised from more than one thread. This
            // Pause may run on the transfer itself, inside its Changed.
            if (downloads.Items.FirstOrDefault() is { Status: DownloadStatus.Downloading, DownloadedBytes: > 0 } item
                && Interlocked.Exchange(ref paused, 1) == 0)
            {
                downloads.Pause(item.Id);
            }
        };

        downloads.Enqueue(movie);
        await StubLibrary.Until(() => downloads.Items.Single().Status == DownloadStatus.Paused);
        string id = downloads.Items.Single().Id;
        // Resuming continues from the partial file with a Range request, so identical bytes show
        // that the appended part lines up.
        downloads.Resume(id);
        await StubLibrary.Until(() => downloads.Items.Single().Status == DownloadStatus.Completed);
        string file = downloads.CompletedFileOf(movie)!;
        Assert.Equal(library.Bytes("Alpha.mp4"), File.ReadAllBytes(file));

        downloads.Delete(id);
        Assert.Empty(downloads.Items);
        Assert.False(File.Exists(file));

        // Re-arms the handler. The same movie gets the same id, as ids come from StreamId.
        paused = 0;
        downloads.Enqueue(movie);
        await StubLibrary.Until(() => downloads.Items.Single().Status == DownloadStatus.Paused);
        // Cancel keeps the item, as Cancelled, but deletes its partial file.
        downloads.Cancel(id);
        Assert.Equal(DownloadStatus.Cancelled, downloads.Items.Single().Status);
        Assert.False(File.Exists(file));
    }

    [Fact]
    public async Task Download_OfAMissingFileOrWithNoAddress_Fails_AndTheNextStarts()
    {
        using var library = new StubLibrary();
        var session = new AppSession(library.Root);

        // Item 98 has no StreamUrl and item 99 names a file the stub folder lacks. Both ending
        // Failed shows that a failure frees the queue for the next item.
        session.Downloads.Enqueue(new Channel { StreamId = 98, Name = "No address" });
        session.Downloads.Enqueue(new Channel
        {
            StreamId = 99,
            Name = "Gone",
            StreamUrl = $"{library.Server.Url}/movie/{StubLibrary.User}/{StubLibrary.Password}/99.mp4",
        });

        await StubLibrary.Until(() => session.Downloads.Items.All(i => i.Status == DownloadStatus.Failed));
    }

    [Fact]
    public async Task Download_InterruptedByAnExit_ResumesWhenReopened()
    {
        using var library = new StubLibrary();
        var session = await library.SignInAsync();
        using var reached = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // Blocks the transfer thread inside Changed after the first bytes. The list file therefore
        // still says Downloading, and the partial file, flushed before Changed, stays as it was
        // while it is copied.
        session.Downloads.Changed += () =>
        {
            if (session.Downloads.Items[0].DownloadedBytes > 0 && !reached.IsSet)
            {
                reached.Set();
                release.Wait();
            }
        };
        session.Downloads.Enqueue(session.Library!.Movies[0]);
        Assert.True(reached.Wait(TimeSpan.FromSeconds(15)));

        // what an exit in mid-download leaves on disk
        string copy = Directory.CreateTempSubdirectory("galrito-data").FullName;
        File.Copy(Path.Combine(library.Root, "downloads.json"), Path.Combine(copy, "downloads.json"));
        Directory.CreateDirectory(Path.Combine(copy, "Downloads"));
        foreach (string file in Directory.GetFiles(Path.Combine(library.Root, "Downloads")))
        {
            File.Copy(file, Path.Combine(copy, "Downloads", Path.GetFileName(file)));
        }
        release.Set();

        // The reopened manager queues the interrupted item again and finishes it from the copied
        // partial file. The first session goes on writing only to its own folder.
        var reopened = new AppSession(copy);
        await StubLibrary.Until(() => reopened.Downloads.Items.Single().Status == DownloadStatus.Completed);
        Assert.Equal(library.Bytes("Alpha.mp4"), File.ReadAllBytes(reopened.Downloads.CompletedFileOf(session.Library.Movies[0])!));
    }

    [Fact]
    public async Task RequestPlay_PlaysTheCompletedDownloadElseTheStream_FromTheSavedPositionOnResume()
    {
        using var library = new StubLibrary();
        var session = await library.SignInAsync();
        var (downloaded, streamed) = (session.Library!.Movies[0], session.Library.Movies[1]);
        var shell = new ShellViewModel(session);
        PlayRequest? played = null;
        shell.PlayRequested += request => played = request;
        session.Downloads.Enqueue(downloaded);
        await StubLibrary.Until(() => session.Downloads.Items.Single().Status == DownloadStatus.Completed);
        session.Progress.Save(downloaded, TimeSpan.FromSeconds(90), TimeSpan.FromMinutes(10));
        session.Progress.Save(streamed, TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(10));

        // The completed download is played from its file, at the saved 90 seconds.
        shell.RequestPlay(downloaded, resumeVod: true);
        Assert.Equal(session.Downloads.CompletedFileOf(downloaded), played!.Source);
        Assert.True(File.Exists(played.Source));
        Assert.Equal(TimeSpan.FromSeconds(90), played.Start);

        // The second movie has no download, so its URL is used, and resumeVod false starts at zero
        // despite a saved 30 seconds.
        shell.RequestPlay(streamed, resumeVod: false);
        Assert.Equal(streamed.StreamUrl, played.Source);
        Assert.Equal(TimeSpan.Zero, played.Start);
    }

    [Fact]
    public async Task ImageCache_KeepsArtworkOnDisk_AndGivesNullOnFailure()
    {
        using var library = new StubLibrary();
        var session = await library.SignInAsync();
        string cover = session.Library!.SeriesList[0].CoverUrl!;
        // StubLibrary's module initializer has pointed AppPaths at a temporary folder on Linux,
        // and EnsureCreated makes its folders first.
        AppPaths.EnsureCreated();

        string? path = await ImageCache.GetLocalPathAsync(cover);
        Assert.Equal(library.Bytes(Path.Combine("Gamma", "cover.png")), File.ReadAllBytes(path!));

        // With the server gone, an image fetched before still comes from disk, while an address
        // never fetched gives null.
        library.Server.Dispose();
        Assert.Equal(path, await ImageCache.GetLocalPathAsync(cover));
        Assert.Null(await ImageCache.GetLocalPathAsync(cover + "?other"));
    }
}
