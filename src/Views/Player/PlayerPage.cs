/*
 * Plays the request's source, seeks to its start once the media opens, and writes the position to
 * ProgressService every five seconds and on leaving. Leaving stops the timer, saves once more,
 * disposes the player and calls back to the shell.
 */
using GalriTo.Core.Player;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Media.Core;
using Windows.Media.Playback;

namespace GalriTo.Views.Player;

/// <summary>Plays a request's source from its start and saves the watch progress every few
/// seconds and when its back button leaves it.</summary>
public sealed class PlayerPage : UserControl
{
    public PlayerPage(ShellViewModel shell, PlayRequest request, Action onBack)
    {
        FontFamily = LocalAssets.Family;
        Background = BrandTheme.PageBackground();
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var player = new MediaPlayer { AutoPlay = true, Source = MediaSource.CreateFromUri(new Uri(request.Source)) };
        // The start is applied in MediaOpened, once the source has loaded; a start of zero just
        // plays from the beginning.
        player.MediaOpened += (sender, _) => sender.PlaybackSession.Position = request.Start;
        // Kept left-to-right even in Arabic, so the transport controls are not mirrored.
        var element = new MediaPlayerElement { AreTransportControlsEnabled = true, FlowDirection = FlowDirection.LeftToRight };
        element.SetMediaPlayer(player);

        void SaveProgress()
        {
            var session = player.PlaybackSession;
            // Nothing is saved until a duration is known, so a tick before the media opens stores
            // no zero-length record.
            if (session.NaturalDuration > TimeSpan.Zero)
            {
                shell.Session.Progress.Save(request.Channel, session.Position, session.NaturalDuration);
            }
        }

        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        timer.Tick += (_, _) => SaveProgress();
        timer.Start();
        // The timer stops before the final save and the disposal, so no later tick reads a
        // disposed player.
        void Leave()
        {
            timer.Stop();
            SaveProgress();
            player.Dispose();
            onBack();
        }

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.Children.Add(ContinuePage.Pill(shell, request.Channel.Name, Leave));
        Grid.SetRow(element, 1);
        root.Children.Add(element);
        Content = root;
    }
}
