using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Core.Models;
using GalriTo.Core.Services;
using Windows.UI;

namespace GalriTo.Controls;

/// <summary>Napflix-style poster tile: artwork fills the cell and the title
/// sits over a dark gradient at the bottom. Shared by channels (logo art) and
/// downloads (cover + progress bar).</summary>
internal sealed class PosterTile : StackPanel
{
    /// <summary>
    /// The 152x228 poster sits in a 168x248 cell, leaving 16 px across and 20 px below for spacing.
    /// Callers pick the cell size for the wrap grid, not this control.
    /// </summary>
    public const double PosterWidth = 152;
    public const double PosterHeight = 228;
    public const double CellWidth = 168;
    public const double CellHeight = 248;
    // same poster, taller cell to make room for the progress bar row
    public const double DownloadCellHeight = 300;

    public SimpleProgressBar Bar { get; }

    public PosterTile(string title, string imageUrl, double progress, Action onClick, UIElement? footer = null)
    {
        // Pinned to CellWidth, so tiles line up when the wrap grid's ItemWidth is also CellWidth.
        Width = CellWidth;
        Spacing = 6;
        HorizontalAlignment = HorizontalAlignment.Center;

        var button = new Button
        {
            Width = PosterWidth,
            Height = PosterHeight,
            Padding = new Thickness(0),
            CornerRadius = new CornerRadius(14),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
            BorderThickness = new Thickness(1.5),
            Background = (Brush)Application.Current.Resources["BrushCard"]
        };

        // A Grid stacks its children in one cell. The overlay is added after the image, so it
        // draws on top of the artwork.
        var stack = new Grid();
        stack.Children.Add(new RemoteImage { Url = imageUrl, Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill, Placeholder = title });

        // The bar is always created and added, even at zero progress. It is public so callers can
        // update Value later, which SimpleProgressBar clamps to 0..1.
        Bar = new SimpleProgressBar { Height = 5, Value = progress };

        var overlay = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        overlay.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(160, 0, 0, 0)),
            Padding = new Thickness(8, 8, 8, 6),
            Child = new TextBlock
            {
                Text = title,
                FontFamily = LocalAssets.Family,
                FontWeight = FontWeights.Bold,
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 2,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                TextAlignment = TextAlignment.Center
            }
        });
        overlay.Children.Add(Bar);
        stack.Children.Add(overlay);

        button.Content = stack;
        button.Click += (_, _) => onClick();
        Children.Add(button);

        // The footer sits below the button, outside the poster height, so it needs room in the
        // cell.
        if (footer is not null)
            Children.Add(footer);
    }

    /// <summary>Best artwork for a channel: its logo, else the matching
    /// series cover if loaded.</summary>
    public static string? UrlFor(Channel channel, LibraryService? library)
    {
        // A whitespace-only IconUrl counts as no logo.
        if (!string.IsNullOrWhiteSpace(channel.IconUrl))
            return channel.IconUrl;
        // The first series with a matching id wins. The result is null when there is no match,
        // when the match has no cover, or when no library is given.
        if (channel.SeriesId is { } id && library is not null)
            return library.SeriesList.FirstOrDefault(s => s.SeriesId == id)?.CoverUrl;
        return null;
    }
}

/// <summary>Variable-width wrap grid used by Shorts and Series so all items
/// of a page stay the same size while the page fills the full width.</summary>
internal static class PosterWrap
{
    /// <summary>Wrapping grid + its scroller, kept in step with resizes.</summary>
    public static ScrollViewer Create(double itemWidth, double itemHeight)
    {
        var wrap = new VariableSizedWrapGrid
        {
            Orientation = Orientation.Horizontal,
            ItemWidth = itemWidth,
            ItemHeight = itemHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(32, 0, 32, 24)
        };
        var scroller = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = wrap
        };
        // Columns are the width divided by itemWidth, rounded down, with a minimum of 1. For
        // example, 700 px / 168 gives 4 columns. The side margins are not subtracted.
        scroller.SizeChanged += (_, e) =>
            wrap.MaximumRowsOrColumns = Math.Max(1, (int)(e.NewSize.Width / itemWidth));
        return scroller;
    }

    /// <summary>
    /// This cast only works on scrollers built by Create. Any other Content throws
    /// InvalidCastException.
    /// </summary>
    public static VariableSizedWrapGrid PanelOf(ScrollViewer scroller) =>
        (VariableSizedWrapGrid)scroller.Content;
}
