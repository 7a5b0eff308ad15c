using System.Globalization;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Player;
using GalriTo.Core.Services;

namespace GalriTo.ViewModels;

public enum AppTab
{
    Home,
    Continue,
    Downloads,
}

/// <summary>The window's state: the session, the language, the selected tab and play requests.</summary>
public sealed class ShellViewModel(AppSession session)
{
    public AppSession Session { get; } = session;

    public bool IsArabic { get; } = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "ar";

    public AppTab SelectedTab { get; private set; } = AppTab.Home;

    public event Action? SelectedTabChanged;

    public event Action<PlayRequest>? PlayRequested;

    public string T(L10nKey key) => L10n.Text(key, IsArabic);

    public void SelectTab(AppTab tab)
    {
        SelectedTab = tab;
        SelectedTabChanged?.Invoke();
    }

    /// <summary>Plays the completed download's file when there is one, else the stream;
    /// from the saved position when <paramref name="resumeVod"/>.</summary>
    public void RequestPlay(Channel channel, bool resumeVod)
    {
        string source = Session.Downloads.CompletedFileOf(channel) ?? channel.StreamUrl;
        TimeSpan start = resumeVod ? Session.Progress.PositionOf(channel) : TimeSpan.Zero;
        PlayRequested?.Invoke(new PlayRequest(channel, source, start));
    }
}
