/*
 * Shows the session's downloads either as stacked cards or as a poster grid, with the layout
 * chosen once per process by a static brand flag. The constructor builds a header and a body,
 * fills it with Rebuild and then subscribes to the download manager's Changed event, which it
 * drops again on Unload. Each change is moved onto the UI thread. Sync then either patches
 * progress, status text and action icons in place, or rebuilds the whole view when the set of
 * download ids differs. _items maps each download id to its controls and is cleared and refilled
 * on every rebuild.
 */
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Text;
using System;
using System.Collections.Generic;
using System.Linq;
using WinRT.Interop;
using GalriTo.Core;
using GalriTo.Core.Models;
using GalriTo.Core.Player;
using GalriTo.Core.Services;
using GalriTo.Core.Branding;
using GalriTo.Core.Xtream;
using GalriTo.Controls;
using GalriTo.ViewModels;
using GalriTo.Views.Continue;

namespace GalriTo.Views.Downloads;

public sealed class DownloadsPage : UserControl
{
    private readonly ShellViewModel _shell;
    /// <summary>
    /// Keyed by download id; Sync compares these keys with the manager's ids to decide between
    /// patching and rebuilding.
    /// </summary>
    private readonly Dictionary<string, ItemUi> _items = new();
    /// <summary>
    /// Holds the cards in list mode only.
    /// </summary>
    private readonly StackPanel _list = new() { Spacing = 12, Margin = new Thickness(40, 0, 40, 24) };
    /// <summary>
    /// This field, _grid and _empty are assigned only in poster mode and stay null otherwise, so
    /// only the poster path may touch them.
    /// </summary>
    private readonly ScrollViewer _posterScroller;
    private readonly VariableSizedWrapGrid _grid;
    private readonly TextBlock _empty;

    public DownloadsPage(ShellViewModel shell)
    {
        _shell = shell;
        FontFamily = LocalAssets.Family;
        Background = BrandTheme.PageBackground();
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        root.Children.Add(ContinuePage.Pill(shell, shell.T(L10nKey.DownloadsTitle)));

        if (PosterMode)
        {
            _empty = new TextBlock
            {
                Text = shell.T(L10nKey.DownloadsEmpty),
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            Grid.SetRow(_empty, 1);
            root.Children.Add(_empty);

            _posterScroller = PosterWrap.Create(PosterTile.CellWidth, PosterTile.DownloadCellHeight);
            _grid = PosterWrap.PanelOf(_posterScroller);
            Grid.SetRow(_posterScroller, 1);
            root.Children.Add(_posterScroller);
        }
        else
        {
            var scroller = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _list };
            Grid.SetRow(scroller, 1);
            root.Children.Add(scroller);
        }

        Content = root;
        // Filling the view before subscribing means the first Changed event finds _items already
        // populated and can patch it.
        Rebuild();

        if (shell.Session.Downloads is { } dm)
            dm.Changed += OnChanged;
        // Removing the handler on Unload stops the manager from calling back into a page that has
        // left the tree.
        Unloaded += (_, _) =>
        {
            if (_shell.Session.Downloads is { } d)
                d.Changed -= OnChanged;
        };
    }

    /// <summary>
    /// The code allows Changed to arrive on any thread, but controls may only be touched on the UI
    /// thread. Sync therefore runs directly only when already there and is queued otherwise.
    /// </summary>
    private void OnChanged()
    {
        if (DispatcherQueue.HasThreadAccess) Sync();
        else DispatcherQueue.TryEnqueue(Sync);
    }

    private static readonly bool PosterMode = BrandConfig.UsePosterLayout;
    /// <summary>
    /// Action icons are drawn smaller in poster mode to fit under the tiles.
    /// </summary>
    private static readonly double IconSize = PosterMode ? 40 : 44;

    /// <summary>
    /// Patches existing controls when the ids match exactly; otherwise it rebuilds. For example, if
    /// the manager holds a and b while the page shows a and c, the counts are equal but c is
    /// missing from ids, so the page rebuilds.
    /// </summary>
    private void Sync()
    {
        var items = _shell.Session.Downloads?.Items ?? new List<DownloadItem>();
        var ids = items.Select(i => i.Id).ToHashSet();
        if (items.Count != _items.Count || _items.Keys.Any(id => !ids.Contains(id)) ||
            items.Any(i => !_items.ContainsKey(i.Id)))
        {
            Rebuild();
            return;
        }

        foreach (var item in items)
        {
            if (!_items.TryGetValue(item.Id, out var ui)) continue;
            // Only progress, status text and icons are refreshed here; names and posters change
            // only on a rebuild.
            ui.Bar.Value = item.Progress;
            // Poster tiles have no status text, so Status is null in that mode.
            if (ui.Status is not null) ui.Status.Text = StatusText(item);
            BindIcons(ui, item);
        }
    }

    private void Rebuild()
    {
        // Clearing first drops entries for deleted downloads before the active layout re-registers
        // the current ones.
        _items.Clear();
        if (PosterMode)
            RebuildPosters();
        else
            RebuildList();
    }

    private void RebuildList()
    {
        _list.Children.Clear();
        var items = _shell.Session.Downloads?.Items ?? new List<DownloadItem>();
        if (items.Count == 0)
        {
            _list.Children.Add(new TextBlock
            {
                Text = _shell.T(L10nKey.DownloadsEmpty),
                FontSize = 18,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 40, 0, 0)
            });
            return;
        }

        // Iterates a copy, so the manager's list can change during the loop without breaking the
        // enumeration.
        foreach (var item in items.ToList())
        {
            var card = new Border
            {
                Background = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrushCard"],
                BorderBrush = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrushBorder"],
                BorderThickness = new Thickness(1.5),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(16)
            };
            var sp = new StackPanel { Spacing = 10 };
            sp.Children.Add(new TextBlock { Text = item.Channel.Name, FontWeight = FontWeights.Bold, FontSize = 18 });
            var status = new TextBlock { Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["BrushGold"], FontSize = 13 };
            sp.Children.Add(status);
            var bar = new SimpleProgressBar { Height = 8, Value = item.Progress };
            sp.Children.Add(bar);
            var icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            sp.Children.Add(icons);
            card.Child = sp;
            _list.Children.Add(card);

            // Registers the controls and fills them through the same helpers Sync uses, so fresh
            // and patched cards look alike.
            var ui = new ItemUi(bar, status, icons);
            _items[item.Id] = ui;
            status.Text = StatusText(item);
            BindIcons(ui, item);
        }
    }

    private void RebuildPosters()
    {
        _grid.Children.Clear();
        var items = _shell.Session.Downloads?.Items ?? new List<DownloadItem>();
        if (items.Count == 0)
        {
            _empty.Visibility = Visibility.Visible;
            _posterScroller.Visibility = Visibility.Collapsed;
            return;
        }

        _empty.Visibility = Visibility.Collapsed;
        _posterScroller.Visibility = Visibility.Visible;

        foreach (var item in items.ToList())
        {
            var icons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, HorizontalAlignment = HorizontalAlignment.Center };
            // The click handler reads the item's status at click time, so a tile plays only once
            // its download has completed and does nothing before that.
            var tile = new PosterTile(
                item.Channel.Name,
                PosterTile.UrlFor(item.Channel, _shell.Session.Library),
                item.Progress,
                () =>
                {
                    if (item.Status == DownloadStatus.Completed)
                        _shell.RequestPlay(item.Channel, true);
                },
                icons);
            _grid.Children.Add(tile);

            // Passes no status block because tiles show only the bar and icons.
            var ui = new ItemUi(tile.Bar, null, icons);
            _items[item.Id] = ui;
            BindIcons(ui, item);
        }
    }

    private void BindIcons(ItemUi ui, DownloadItem item)
    {
        // Icons are rebuilt only when the status changes. The LastStatus sentinel forces the first
        // build, and the empty-panel check makes the method retry when an earlier call left
        // nothing.
        if (ui.LastStatus == item.Status && ui.Icons.Children.Count > 0) return;
        ui.LastStatus = item.Status;
        ui.Icons.Children.Clear();

        // With no manager the panel stays empty, so the empty-panel check lets a later call try
        // again.
        var dm = _shell.Session.Downloads;
        if (dm is null) return;

        // A completed item gets Watch and Delete. Queued or downloading gets Pause, Cancel and
        // Delete. Paused, failed or cancelled gets Resume, Cancel and Delete. Any other status
        // gets Cancel and Delete, and Delete always comes last.
        if (item.Status == DownloadStatus.Completed)
            ui.Icons.Children.Add(DownloadActionPanel.Icon("\uE768", _shell.T(L10nKey.DownloadWatchNow),
                () => _shell.RequestPlay(item.Channel, true), IconSize));

        if (item.Status is DownloadStatus.Queued or DownloadStatus.Downloading)
            ui.Icons.Children.Add(DownloadActionPanel.Icon("\uE769", _shell.T(L10nKey.DownloadPause),
                () => dm.Pause(item.Id), IconSize));

        if (item.Status is DownloadStatus.Paused or DownloadStatus.Failed or DownloadStatus.Cancelled)
            ui.Icons.Children.Add(DownloadActionPanel.Icon("\uE768", _shell.T(L10nKey.DownloadResume),
                () => dm.Resume(item.Id), IconSize));

        if (item.Status != DownloadStatus.Completed)
            ui.Icons.Children.Add(DownloadActionPanel.Icon("\uE711", _shell.T(L10nKey.DownloadCancel),
                () => dm.Cancel(item.Id), IconSize));

        ui.Icons.Children.Add(DownloadActionPanel.Icon("\uE74D", _shell.T(L10nKey.DownloadDelete),
            () => dm.Delete(item.Id), IconSize));
    }

    private string StatusText(DownloadItem item)
    {
        // Queued and any status not listed fall to the queued text, and Cancelled reuses the
        // cancel label.
        var s = item.Status switch
        {
            DownloadStatus.Downloading => _shell.T(L10nKey.DownloadStatusDownloading),
            DownloadStatus.Paused => _shell.T(L10nKey.DownloadStatusPaused),
            DownloadStatus.Completed => _shell.T(L10nKey.DownloadStatusCompleted),
            DownloadStatus.Failed => _shell.T(L10nKey.DownloadStatusFailed),
            DownloadStatus.Cancelled => _shell.T(L10nKey.DownloadCancel),
            _ => _shell.T(L10nKey.DownloadStatusQueued)
        };
        // A percentage is added only when the total size is known. P0 multiplies by 100 and
        // rounds, so a Progress of 0.473 reads as the status followed by 47 %.
        return item.TotalBytes > 0 ? $"{s} · {item.Progress:P0}" : s;
    }

    /// <summary>
    /// Holds the controls of one download so that Sync can update them without rebuilding.
    /// </summary>
    private sealed class ItemUi(SimpleProgressBar bar, TextBlock? status, StackPanel icons)
    {
        public SimpleProgressBar Bar { get; } = bar;
        public TextBlock? Status { get; } = status;
        public StackPanel Icons { get; } = icons;
        /// <summary>
        /// Minus one matches no real status, so the first BindIcons call always builds the icons.
        /// </summary>
        public DownloadStatus LastStatus { get; set; } = (DownloadStatus)(-1);
    }
}
