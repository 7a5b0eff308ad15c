/*
 * Supplies the app's asset paths under its install folder, shared font settings and image loading
 * for the brand logo. BrandMark builds a logo block whose layout depends on size thresholds and
 * places a LocalBrandImage inside it. That control shows a fallback glyph until its Loaded handler
 * decodes BrandLogo.png. If decoding fails, the control writes to CrashLog and keeps the glyph.
 */
using System.IO;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Text;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;
using GalriTo.Core.Branding;
using System.Runtime.InteropServices.WindowsRuntime;

namespace GalriTo;

internal static class LocalAssets
{
    /// <summary>
    /// Recomputed on each access from AppContext.BaseDirectory; LocalBrandImage.LoadAsync reads it.
    /// </summary>
    public static string LogoPath => Path.Combine(AppContext.BaseDirectory, "Assets", "BrandLogo.png");

    public static string AppIconPath => Path.Combine(AppContext.BaseDirectory, "Assets", "AppIcon.png");
    public static string BackgroundPath => Path.Combine(AppContext.BaseDirectory, "Assets", "AppBackground.jpg");

    public static FontFamily Family { get; } = new FontFamily("Cairo");
    /// <summary>
    /// All three aliases are the same Cairo family object, so boldness comes only from the separate
    /// weight properties.
    /// </summary>
    public static FontFamily Regular { get; } = Family;
    public static FontFamily SemiBold { get; } = Family;
    public static FontFamily Bold { get; } = Family;

    public static Windows.UI.Text.FontWeight RegularWeight { get; } = FontWeights.Normal;
    public static Windows.UI.Text.FontWeight SemiBoldWeight { get; } = FontWeights.SemiBold;
    public static Windows.UI.Text.FontWeight BoldWeight { get; } = FontWeights.Bold;

    /// <summary>
    /// Returns null only for a missing file; decode errors are not caught here and reach the
    /// caller.
    /// </summary>
    public static async Task<SoftwareBitmapSource?> LoadLocalBitmapAsync(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }

        var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
        using var stream = new InMemoryRandomAccessStream();
        await stream.WriteAsync(bytes.AsBuffer());
        // Rewinds after the write, because the decoder reads from the current position, which
        // would otherwise be the end of the stream.
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Requested directly as Bgra8 premultiplied, the format SoftwareBitmapSource accepts.
        var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        var source = new SoftwareBitmapSource();
        await source.SetBitmapAsync(bitmap);
        return source;
    }

    public static UIElement BrandMark(double size, bool? showName = null)
    {
        // Without an explicit choice, the caption shows only for sizes below 80; size 60 shows it
        // and size 150 does not.
        bool showText = showName ?? (size < 80);
        // Width is clamped to 220 from 120 up and raised to 40 below 120; for example 300→220,
        // 150→150, 100→100, 30→40.
        double imageWidth = size >= 120 ? Math.Min(size, 220) : Math.Max(size, 40);
        // A tall wordmark at size 80 or more is 1.35 times its width, so a width of 150 gives a
        // height of 202.5.
        double imageHeight = BrandConfig.LogoWordmarkTall && size >= 80
            ? imageWidth * 1.35
            : imageWidth;
        var host = new StackPanel
        {
            Orientation = size >= 80 ? Orientation.Vertical : Orientation.Horizontal,
            Spacing = size >= 80 ? 10 : 8,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        host.Children.Add(new LocalBrandImage
        {
            Width = imageWidth,
            Height = imageHeight,
        });
        if (showText)
        {
            // The font steps follow the same thresholds: 28 from 120 up, 18 from 80 up, otherwise
            // 16.
            host.Children.Add(new TextBlock
            {
                Text = "Vellerel TV 4K",
                FontSize = size >= 120 ? 28 : (size >= 80 ? 18 : 16),
                FontFamily = Family,
                FontWeight = BoldWeight,
                Foreground = new SolidColorBrush(BrandTheme.GoldLight),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.NoWrap,
            });
        }
        return host;
    }
}

/// <summary>
/// Fallback and image share one grid cell, and the image is added last so it draws over the
/// fallback once visible.
/// </summary>
internal sealed class LocalBrandImage : Grid
{
    private readonly Image _image = new() { Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform };
    private readonly Border _fallback;

    public LocalBrandImage()
    {
        // The image starts collapsed so only the glyph shows until decoding succeeds.
        _image.Visibility = Visibility.Collapsed;
        _fallback = new Border
        {
            CornerRadius = new CornerRadius(12),
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
            BorderThickness = new Thickness(0),
            Child = new FontIcon
            {
                Glyph = "\uE93E",
                FontSize = 18,
                Foreground = new SolidColorBrush(BrandTheme.GoldLight),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
        Children.Add(_fallback);
        Children.Add(_image);
        // Loading restarts each time the control is loaded; the task is discarded because
        // LoadAsync handles its own errors.
        Loaded += (_, _) => _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var path = LocalAssets.LogoPath;
            // A missing logo leaves the glyph showing and writes no log entry.
            if (!File.Exists(path))
            {
                return;
            }

            var bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(true);
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(bytes.AsBuffer());
            stream.Seek(0);
            var decoder = await BitmapDecoder.CreateAsync(stream);
            // Decodes in the file's native format, then converts only when it isn't already Bgra8
            // premultiplied.
            var bitmap = await decoder.GetSoftwareBitmapAsync();
            if (bitmap.BitmapPixelFormat != Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8 ||
                bitmap.BitmapAlphaMode != Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied)
            {
                bitmap = Windows.Graphics.Imaging.SoftwareBitmap.Convert(
                    bitmap,
                    Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                    Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            }

            var source = new SoftwareBitmapSource();
            await source.SetBitmapAsync(bitmap);
            // Visibility is swapped only after the source is set, so the control never shows a
            // blank image.
            _image.Source = source;
            _image.Visibility = Visibility.Visible;
            _fallback.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            // Any failure keeps the fallback visible.
            CrashLog.Write("Brand logo load failed", ex);
        }
    }
}
