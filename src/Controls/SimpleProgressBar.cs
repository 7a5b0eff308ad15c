using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace GalriTo.Controls;

/// <summary>Plain horizontal progress strip, RTL-free: a Border sized by layout,
/// driven by Value. No templates, so it can never throw at startup.</summary>
internal sealed class SimpleProgressBar : Grid
{
    private readonly Border _fill;
    private double _value;

    public SimpleProgressBar()
    {
        // Default height only. PosterTile sets 5.
        Height = 8;
        // Track colour is alpha 102 of 255, which is 40% black.
        Background = new SolidColorBrush(Windows.UI.Color.FromArgb(102, 0, 0, 0));
        _fill = new Border
        {
            Background = TryGold() ?? new SolidColorBrush(BrandTheme.Gold),
            HorizontalAlignment = HorizontalAlignment.Left
        };
        Children.Add(_fill);
        // The fill width is in absolute pixels, so it must be recomputed on every resize.
        SizeChanged += (_, _) => Sync();
    }

    public double Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, 0, 1);
            Sync();
        }
    }

    public Brush Fill
    {
        get => _fill.Background;
        set => _fill.Background = value;
    }

    private void Sync()
    {
        // Left-aligned fill: Width in pixels directly.
        _fill.Height = ActualHeight > 0 ? ActualHeight : Height;
        // For example, 168 px wide at 0.25 gives a 42 px fill. The fill stays 0 until layout gives
        // a width.
        _fill.Width = Math.Max(0, ActualWidth * _value);
    }

    private static Brush? TryGold()
    {
        try { return Application.Current?.Resources["BrushGold"] as Brush; }
        catch { return null; }
    }
}
