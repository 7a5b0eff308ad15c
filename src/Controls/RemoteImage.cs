/*
 * Loads an image by URL through ImageCache, reads the cached file's bytes off the UI thread, and
 * decodes them into a SoftwareBitmapSource on the UI thread. A generation counter is bumped when
 * each load starts, and also on Url changes while unloaded, so every async step can drop its
 * result once a newer load has begun. Loads start only while the control is loaded: Url changes
 * before that just reset the view, and the Loaded handler starts the load. In PosterMode, empty or
 * failed states show the app icon in _fallback; otherwise a text placeholder is shown.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using GalriTo.Core.Persistence;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace GalriTo.Controls;

/// <summary>
/// Image loader that goes through ImageCache (disk cached + concurrency
/// capped) and removes the one-at-a-time race where an empty Image would
/// briefly show a Windows "not available" placeholder between
/// Uri-assignment and download.
/// </summary>
public sealed class RemoteImage : UserControl
{
    /// <summary>
    /// Static, so it is read once per process; it picks the tree built in the constructor and the
    /// branch taken in every empty-state path.
    /// </summary>
    private static readonly bool PosterMode = Core.Branding.BrandConfig.UsePosterLayout;

    private readonly Image _image;
    private readonly TextBlock _placeholder;
    // channels with no/dead logos → show the app icon instead of a
    // blank box so a list never looks like it hasn't loaded
    private readonly Image _fallback;

    public RemoteImage()
    {
        _image = new Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.UniformToFill
        };

        _placeholder = new TextBlock
        {
            FontSize = 12,
            Opacity = 0.7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(8)
        };

        _fallback = new Image
        {
            Stretch = Microsoft.UI.Xaml.Media.Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(18)
        };

        Grid root;
        // In PosterMode the text placeholder is never added to the tree, so its visibility changes
        // have no visible effect; in both modes _image is added last so it draws above the
        // fallback or placeholder.
        if (PosterMode)
        {
            _image.Visibility = Visibility.Collapsed;
            root = new Grid { Background = new SolidColorBrush(BrandTheme.Card) };
            root.Children.Add(_fallback);
        }
        else
        {
            // Only the initial text; ShowEmpty replaces it with the Placeholder property value.
            _placeholder.Text = "بدون صورة";
            root = new Grid();
            root.Children.Add(_placeholder);
        }
        root.Children.Add(_image);
        Content = root;

        // In PosterMode a load runs even with no Url so the fallback icon still gets fetched;
        // otherwise it runs only if nothing is shown yet and a Url is set.
        Loaded += (_, _) =>
        {
            _ready = true;
            // poster fallback can be shown without ever assigning Url
            if (PosterMode || (_image.Source is null && !string.IsNullOrWhiteSpace(Url)))
                _ = LoadAsync();
        };
        Unloaded += (_, _) => _ready = false;
    }

    public static readonly DependencyProperty UrlProperty =
        DependencyProperty.Register(nameof(Url), typeof(string), typeof(RemoteImage),
            new PropertyMetadata(null, OnUrlChanged));

    public static readonly DependencyProperty StretchProperty =
        DependencyProperty.Register(nameof(Stretch), typeof(Microsoft.UI.Xaml.Media.Stretch), typeof(RemoteImage),
            new PropertyMetadata(Microsoft.UI.Xaml.Media.Stretch.UniformToFill));

    public static readonly DependencyProperty PlaceholderProperty =
        DependencyProperty.Register(nameof(Placeholder), typeof(string), typeof(RemoteImage),
            new PropertyMetadata("بدون صورة"));

    public string Url
    {
        get => (string)GetValue(UrlProperty);
        set => SetValue(UrlProperty, value);
    }

    public Microsoft.UI.Xaml.Media.Stretch Stretch
    {
        get => (Microsoft.UI.Xaml.Media.Stretch)GetValue(StretchProperty);
        set => SetValue(StretchProperty, value);
    }

    public string Placeholder
    {
        get => (string)GetValue(PlaceholderProperty);
        set => SetValue(PlaceholderProperty, value);
    }

    private static void OnUrlChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // A loaded control reloads at once; an unloaded one only invalidates in-flight work and
        // resets the view, leaving the actual load to the Loaded handler.
        if (d is RemoteImage r && r._ready)
            _ = r.LoadAsync();
        else if (d is RemoteImage unloaded)
        {
            // drop the old Url's image and any load of it, so Loaded loads the new one
            Interlocked.Increment(ref unloaded._loadGeneration);
            unloaded.ShowEmpty();
        }
    }

    private bool _ready;
    /// <summary>
    /// Each LoadAsync captures the incremented value, then compares it after every await; a
    /// mismatch means a newer load or Url change happened, and the stale result is dropped.
    /// </summary>
    private int _loadGeneration;

    private async Task LoadAsync()
    {
        // Interlocked because continuations after ConfigureAwait(false) may run on pool threads
        // while the UI thread bumps the counter.
        var gen = Interlocked.Increment(ref _loadGeneration);
        _image.Stretch = Stretch;
        ShowEmpty();
        if (PosterMode)
            _ = EnsureFallbackAsync(gen);

        // let navigation frames through first
        await Task.Yield();

        // Read after the yield so a Url set in the meantime is the one fetched.
        var url = Url;
        if (string.IsNullOrWhiteSpace(url))
            return;

        string? path;
        try
        {
            // ConfigureAwait(false) lets the rest of the method run off the UI thread, which is
            // why each UI change below goes through RunOnUi; any cache exception is treated as a
            // missing file.
            path = await ImageCache.GetLocalPathAsync(url).ConfigureAwait(false);
        }
        catch
        {
            path = null;
        }
        // Example: this call captured gen 3, then Url changed and a new LoadAsync made it 4; 3 !=
        // 4, so this call stops here.
        if (gen != _loadGeneration) return;

        if (path is null || !File.Exists(path))
        {
            // PosterMode needs no step here, because ShowEmpty at the start already made the
            // fallback visible.
            if (!PosterMode)
                RunOnUi(ShowEmpty);
            return;
        }

        byte[] bytes;
        try { bytes = await File.ReadAllBytesAsync(path).ConfigureAwait(false); }
        catch
        {
            if (!PosterMode && gen == _loadGeneration) RunOnUi(ShowEmpty);
            return;
        }
        if (gen != _loadGeneration) return;

        // Decoding and the SoftwareBitmapSource assignment must happen on the UI thread, so only
        // the raw bytes cross over.
        RunOnUi(() => _ = DecodeOnUiAsync(bytes, gen));
    }

    // app icon as fallback behind any network logo
    private async Task EnsureFallbackAsync(int gen)
    {
        // The icon is loaded at most once per control; later loads reuse it.
        if (_fallback.Source is not null) return;
        try
        {
            // ConfigureAwait(true) keeps the continuation on the UI thread, where _fallback.Source
            // may be set.
            var bitmap = await LocalAssets.LoadLocalBitmapAsync(LocalAssets.AppIconPath).ConfigureAwait(true);
            if (gen != _loadGeneration) return;
            if (bitmap is not null && _fallback.Source is null)
                _fallback.Source = bitmap;
        }
        catch (Exception ex)
        {
            CrashLog.Write("App icon fallback failed", ex);
        }
    }

    private async Task DecodeOnUiAsync(byte[] bytes, int generation)
    {
        // Checked before decoding to skip wasted work, and again at 324 because the decode awaits
        // several times, during which a newer load can start.
        if (generation != _loadGeneration) return;
        try
        {
            using var ms = new InMemoryRandomAccessStream();
            await ms.WriteAsync(bytes.AsBuffer());
            ms.Seek(0);
            // explicit BGRA8 premultiplied: SoftwareBitmapSource only accepts
            // those pixel formats and everything else throws
            var decoder = await BitmapDecoder.CreateAsync(ms);
            var swBitmap = await decoder.GetSoftwareBitmapAsync(
                Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
                Windows.Graphics.Imaging.BitmapAlphaMode.Premultiplied);
            var source = new SoftwareBitmapSource();
            await source.SetBitmapAsync(swBitmap);

            if (generation != _loadGeneration) return;
            _image.Source = source;
            _image.Visibility = Visibility.Visible;
            _placeholder.Visibility = Visibility.Collapsed;
            _fallback.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            CrashLog.Write($"RemoteImage decode failed ({Url})", ex);
            if (generation == _loadGeneration)
                ShowEmpty();
        }
    }

    /// <summary>
    /// Touches UI elements, so callers off the UI thread reach it through RunOnUi.
    /// </summary>
    private void ShowEmpty()
    {
        _image.Source = null;
        _image.Visibility = Visibility.Collapsed;

        if (PosterMode)
        {
            _fallback.Visibility = Visibility.Visible;
            return;
        }

        var placeholder = Placeholder;
        // A blank Placeholder leaves the cell empty rather than showing text.
        if (string.IsNullOrWhiteSpace(placeholder))
        {
            _placeholder.Visibility = Visibility.Collapsed;
            return;
        }
        _placeholder.Text = placeholder;
        // Falls back to white at alpha 153 when the resource is not available.
        _placeholder.Foreground = TryBrush("BrushMuted")
            ?? new SolidColorBrush(Windows.UI.Color.FromArgb(153, 255, 255, 255));
        _placeholder.Visibility = Visibility.Visible;
    }

    /// <summary>Resolves a resource If the app resources are already built;
    /// safe at startup.</summary>
    private static Brush? TryBrush(string key)
    {
        try
        {
            // Any exception from the lookup, such as a missing key, turns into null so callers can
            // use their own default.
            return Application.Current?.Resources[key] as Brush;
        }
        catch
        {
            return null;
        }
    }

    private void RunOnUi(Action action)
    {
        // SoftwareBitmap off the UI thread is unsafe (COM free-threading), so
        // everything assigned to the SoftwareBitmapSource runs on the UI thread
        if (DispatcherQueue.HasThreadAccess)
        {
            action();
            return;
        }
        DispatcherQueue.TryEnqueue(() => action());
    }
}
