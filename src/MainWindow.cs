/*
 * Builds the window's tree once, then swaps only the content of one Border. That content is the
 * sign-in page while the session has no library, the selected tab's page after that, or the player
 * while something plays. Each swap builds a fresh page.
 */
using GalriTo.Core.Branding;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;
using GalriTo.Views.Downloads;
using GalriTo.Views.Home;
using GalriTo.Views.Player;
using GalriTo.Views.SignIn;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace GalriTo;

/// <summary>The one window: sign-in until the session has a library, then the selected tab's
/// page, or the player while something plays.</summary>
public sealed class MainWindow : Window
{
    private readonly ShellViewModel _shell = new(App.Session);
    private readonly Border _page = new();

    public MainWindow()
    {
        // WinUI's control templates, first so that the theme's styles win
        Application.Current.Resources.MergedDictionaries.Insert(0, new XamlControlsResources());
        Title = "Vellerel TV 4K";
        var root = new Grid { Background = BrandTheme.PageBackground() };
        if (BrandConfig.HasBackgroundImage)
        {
            root.Children.Add(new Image
            {
                Source = new BitmapImage(new Uri(LocalAssets.BackgroundPath)),
                Stretch = Stretch.UniformToFill,
            });
        }
        root.Children.Add(_page);
        Content = root;

        _shell.SelectedTabChanged += ShowSelectedTab;
        // The player takes the same Border and gets ShowSelectedTab as its way back, so leaving it
        // rebuilds whichever tab was selected.
        _shell.PlayRequested += request => _page.Child = new PlayerPage(_shell, request, ShowSelectedTab);
        ShowSelectedTab();
    }

    private void ShowSelectedTab()
    {
        // This method is also SignInPage's callback. After a successful sign-in the library is no
        // longer null, so the selected tab's page replaces the form.
        _page.Child = _shell.Session.Library is null
            ? new SignInPage(_shell, ShowSelectedTab)
            : _shell.SelectedTab switch
            {
                AppTab.Continue => new ContinuePage(_shell),
                AppTab.Downloads => new DownloadsPage(_shell),
                _ => new HomePage(_shell),
            };
    }
}
