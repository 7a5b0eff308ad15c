/*
 * Builds the home page: the shared header pill, with its first child hidden and tab buttons added,
 * above a wrapping grid with one poster tile per movie. A tile asks the shell to play its movie
 * from the start, and the tile's footer icon queues the download. The library is read once, when
 * the page is built.
 */
using GalriTo.Controls;
using GalriTo.Core;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace GalriTo.Views.Home;

/// <summary>The account's movies: a tile plays one from the start, its footer downloads it.</summary>
public sealed class HomePage : UserControl
{
    public HomePage(ShellViewModel shell)
    {
        FontFamily = LocalAssets.Family;
        Background = BrandTheme.PageBackground();
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // the pages' header, with the tabs where the back button stands
        var header = ContinuePage.Pill(shell, shell.T(L10nKey.Home));
        // Assumes the pill's Child is a Grid with at least one child; a pill with a different
        // layout would make this cast or index throw.
        var headerGrid = (Grid)header.Child;
        headerGrid.Children[0].Visibility = Visibility.Collapsed;
        var tabs = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (var (tab, key) in new[] { (AppTab.Continue, L10nKey.Continue), (AppTab.Downloads, L10nKey.DownloadsTitle) })
        {
            var button = new Button { Content = shell.T(key), Style = (Style)Application.Current.Resources["GhostButtonStyle"] };
            button.Click += (_, _) => shell.SelectTab(tab);
            tabs.Children.Add(button);
        }
        headerGrid.Children.Add(tabs);
        root.Children.Add(header);

        var wrap = PosterWrap.Create(PosterTile.CellWidth, PosterTile.DownloadCellHeight);
        var panel = PosterWrap.PanelOf(wrap);
        // A null library gives an empty list, so the page still builds, with no tiles.
        foreach (var movie in shell.Session.Library?.Movies ?? [])
        {
            // A movie without art passes an empty URL rather than null.
            panel.Children.Add(new PosterTile(
                movie.Name,
                PosterTile.UrlFor(movie, shell.Session.Library) ?? "",
                0,
                () => shell.RequestPlay(movie, resumeVod: false),
                DownloadActionPanel.Icon("\uE896", shell.T(L10nKey.Download),
                    () => shell.Session.Downloads.Enqueue(movie), 40)));
        }
        Grid.SetRow(wrap, 1);
        root.Children.Add(wrap);

        Content = root;
    }
}
