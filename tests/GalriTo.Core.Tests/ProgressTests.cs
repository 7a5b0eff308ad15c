/*
 * Checks that ProgressService keeps saved positions across a reopen and orders what is left to
 * continue, and that ShellViewModel.T picks its text by the UI culture.
 */
using System.Globalization;
using GalriTo.Core.Models;
using GalriTo.Core.Services;
using GalriTo.ViewModels;

namespace GalriTo.Core.Tests;

public class ProgressTests
{
    [Fact]
    public void ContinueWatching_ListsStartedUnfinishedNewestFirst_AndSurvivesReopening()
    {
        string file = Path.Combine(Directory.CreateTempSubdirectory("galrito-data").FullName, "progress.json");
        Channel Movie(int id) => new() { StreamId = id, Name = $"Movie {id}", StreamUrl = $"http://127.0.0.1/movie/u/p/{id}.mp4" };
        var progress = new ProgressService(file);
        var minutes = (int m) => TimeSpan.FromMinutes(m);

        progress.Save(Movie(1), minutes(10), minutes(100));
        progress.Save(Movie(2), minutes(96), minutes(100));
        progress.Save(Movie(3), minutes(30), minutes(100));
        progress.Save(Movie(4), TimeSpan.Zero, minutes(100));
        // Movie 1 is saved again last, so the expected [1, 3] puts it first. Movie 2 at 96 of 100
        // minutes and movie 4 at zero are left out.
        progress.Save(Movie(1), minutes(20), minutes(100));

        var reopened = new ProgressService(file);
        Assert.Equal([1, 3], reopened.ContinueWatching.Select(p => p.Channel.StreamId));
        // The newest save of movie 1 counts: 20 of 100 minutes is 0.2.
        Assert.Equal(0.2, reopened.ContinueWatching.First().FractionComplete, 6);
        Assert.Equal(minutes(20), reopened.PositionOf(Movie(1)));
    }

    [Fact]
    public void T_FollowsTheUiLanguage()
    {
        var session = new AppSession(Directory.CreateTempSubdirectory("galrito-data").FullName);
        var culture = CultureInfo.CurrentUICulture;
        try
        {
            // IsArabic is read when ShellViewModel is built, so a new one follows each culture
            // change. The finally block puts the thread's culture back for other tests.
            CultureInfo.CurrentUICulture = new CultureInfo("ar-EG");
            Assert.Equal("التحميلات", new ShellViewModel(session).T(L10nKey.DownloadsTitle));
            CultureInfo.CurrentUICulture = new CultureInfo("en-US");
            Assert.Equal("Downloads", new ShellViewModel(session).T(L10nKey.DownloadsTitle));
        }
        finally
        {
            CultureInfo.CurrentUICulture = culture;
        }
    }
}
