/*
 * Builds the Continue screen in code: a header pill in the top auto-height row, and in the star
 * row below either an empty-state message or one entry per in-progress item from the session's
 * progress store. A brand flag chooses between a wrapping grid of poster tiles and a scrolling
 * list of bordered cards. Both layouts call the shell's play request with resumeVod set, so
 * playback picks up from the saved position. Everything is built once in the constructor, so the
 * entries reflect progress as it stood when the page was created. Pill uses no page state, only
 * the shell, a title and an optional back action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriTo.Core;
using GalriTo.Core.Branding;
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;
using GalriTo.Controls;
using GalriTo.ViewModels;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Views.Continue;

/// <summary>Continue watching — auto-resumes VOD on Play.</summary>
public sealed class ContinuePage : UserControl
{
    /// <summary>
    /// Font, background and flow direction are set on the control itself, so every child built
    /// below inherits them.
    /// </summary>
    public ContinuePage(ShellViewModel shell)
    {
        FontFamily = LocalAssets.Family;
        Background = BrandTheme.PageBackground();
        // Arabic mirrors the whole page, including the card columns and the pill's contents,
        // because children inherit FlowDirection.
        FlowDirection = shell.IsArabic ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        root.Children.Add(Pill(shell, shell.T(L10nKey.Continue)));

        // A null Progress falls back to an empty list, which leads to the empty-state message.
        // ToList takes a snapshot, so the Count check and the loop below see the same items.
        var items = shell.Session.Progress?.ContinueWatching.ToList()
            ?? new List<PlaybackProgress>();
        if (items.Count == 0)
        {
            var emptyTb = new TextBlock
            {
                Text = shell.T(L10nKey.NoContinueItems),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 18,
            };
            // Row 1 is the star row, so the message centers in the space under the header.
            Grid.SetRow(emptyTb, 1);
            root.Children.Add(emptyTb);
        }
        else
        {
            if (BrandConfig.UsePosterLayout)
            {
                // Create returns the outer element that goes into the grid, and PanelOf gives the
                // inner panel that holds the tiles. Each cell is sized from the PosterTile
                // constants.
                var wrap = PosterWrap.Create(PosterTile.CellWidth, PosterTile.CellHeight);
                var panel = PosterWrap.PanelOf(wrap);
                foreach (var item in items)
                {
                    // FractionComplete feeds the tile's progress display, the same value the list
                    // layout passes to its progress bar. The foreach variable is fresh on each
                    // iteration, so each callback captures its own item.
                    panel.Children.Add(new PosterTile(
                        item.Channel.Name,
                        PosterTile.UrlFor(item.Channel, shell.Session.Library),
                        item.FractionComplete,
                        () => shell.RequestPlay(item.Channel, resumeVod: true)));
                }
                Grid.SetRow(wrap, 1);
                root.Children.Add(wrap);
            }
            else
            {
                // The 40-unit side margins match the pill's horizontal margin, so the cards line
                // up under the header.
                var stack = new StackPanel { Spacing = 12, Margin = new Microsoft.UI.Xaml.Thickness(40, 0, 40, 24) };
                foreach (var item in items)
                {
                    var row = new Border
                    {
                        Background = (Brush)Application.Current.Resources["BrushCard"],
                        BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
                        BorderThickness = new Microsoft.UI.Xaml.Thickness(1.5),
                        CornerRadius = new Microsoft.UI.Xaml.CornerRadius(16),
                        Padding = new Microsoft.UI.Xaml.Thickness(16),
                    };
                    var g = new Grid();
                    // The star column gives the name and progress bar all the width left over
                    // after the Auto column, which holds the 120-wide Play button.
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                    g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                    var info = new StackPanel { Spacing = 8 };
                    info.Children.Add(new TextBlock
                    {
                        Text = item.Channel.Name,
                        FontWeight = FontWeights.Bold,
                        FontSize = 18,
                    });
                    info.Children.Add(new Controls.SimpleProgressBar { Height = 8, Value = item.FractionComplete });
                    g.Children.Add(info);
                    var play = new Button
                    {
                        Content = shell.T(L10nKey.PlayNow),
                        Style = (Style)Application.Current.Resources["GoldButtonStyle"],
                        Width = 120,
                        Margin = new Microsoft.UI.Xaml.Thickness(12, 0, 0, 0),
                    };
                    // The handler captures this iteration's item, so each button resumes its own
                    // channel.
                    play.Click += (_, _) => shell.RequestPlay(item.Channel, resumeVod: true);
                    Grid.SetColumn(play, 1);
                    g.Children.Add(play);
                    row.Child = g;
                    stack.Children.Add(row);
                }
                // The scroll viewer lets a long list scroll inside the star row instead of growing
                // the page.
                var listScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = stack };
                Grid.SetRow(listScroll, 1);
                root.Children.Add(listScroll);
            }
        }

        // Content is assigned only after the tree is complete.
        Content = root;
    }

    internal static Border Pill(ShellViewModel shell, string title, Action? onBack = null)
    {
        var outer = new Border
        {
            Margin = new Microsoft.UI.Xaml.Thickness(40, 16, 40, 12),
            Padding = new Microsoft.UI.Xaml.Thickness(16, 10, 16, 10),
            Background = (Brush)Application.Current.Resources["BrushCard"],
            BorderBrush = (Brush)Application.Current.Resources["BrushBorder"],
            BorderThickness = new Microsoft.UI.Xaml.Thickness(1.5),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(40),
        };
        var grid = new Grid();
        var back = new Button
        {
            Style = (Style)Application.Current.Resources["CircleIconButtonStyle"],
            Content = new FontIcon
            {
                Glyph = "\uE76B",
                FontSize = 16,
                Foreground = (Brush)Application.Current.Resources["BrushGold"],
            },
        };
        // When onBack is null, the fallback is built at click time and switches the shell to the
        // Home tab.
        back.Click += (_, _) =>
            (onBack ?? new Action(() => shell.SelectTab(AppTab.Home)))();
        var center = new StackPanel
        {
            Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal,
            Spacing = 10,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        center.Children.Add(LocalAssets.BrandMark(36, showName: true));
        center.Children.Add(new TextBlock
        {
            Text = title,
            FontFamily = LocalAssets.Family,
            FontWeight = FontWeights.Bold,
            FontSize = 28,
            Foreground = (Brush)Application.Current.Resources["BrushGold"],
            VerticalAlignment = VerticalAlignment.Center,
        });
        // Both children share the grid's only cell, so the title stack centers across the full
        // width rather than beside the button.
        grid.Children.Add(back);
        grid.Children.Add(center);
        outer.Child = grid;
        return outer;
    }
}
