/*
 * Prepares the application at startup and builds its look. The constructor makes sure the app
 * folders exist, logs that it was built, and hooks a handler that logs unhandled UI exceptions and
 * marks them handled. Launch then registers the bundled font files and merges a theme dictionary
 * of colors, brushes and control styles into the application resources. Only after that does it
 * create and activate the main window. BrandTheme parses the hex color strings and chooses the
 * page background, CairoFonts loads and copies the font files once per process, and InstallLock
 * checks that the running executable sits in the directory recorded in the machine registry.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using GalriTo.Core.Persistence;
using GalriTo.Core.Services;
using Windows.UI;

namespace GalriTo;

public partial class App : Application
{
    /// <summary>
    /// One session object is shared by the whole app and created when the App type initializes,
    /// before any window exists.
    /// </summary>
    public static GalriTo.Core.Services.AppSession Session { get; } = new();

    /// <summary>
    /// Null until OnLaunched assigns the window it creates.
    /// </summary>
    public static Window? MainAppWindow { get; private set; }

    public App()
    {
        AppPaths.EnsureCreated();
        CrashLog.Write("App constructed");
        // Setting Handled keeps the app running after any unhandled UI exception. Logging is
        // wrapped in its own try so a failure to log cannot escape the handler.
        UnhandledException += (_, e) =>
        {
            try { CrashLog.Write("UI UnhandledException", e.Exception); } catch { }
            e.Handled = true;
        };
    }

    /// <summary>
    /// The order matters: fonts and theme resources are applied before MainWindow is constructed,
    /// so the keys its XAML looks up already exist. Any failure is logged and then rethrown.
    /// </summary>
    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        try
        {
            CrashLog.Write("OnLaunched: applying theme");
            GalriTo.CairoFonts.Register();
            ApplyThemeResources();
            CrashLog.Write("OnLaunched: creating window");
            var window = new MainWindow();
            MainAppWindow = window;
            window.Activate();
            CrashLog.Write("OnLaunched: window activated");
        }
        catch (Exception ex)
        {
            CrashLog.Write("OnLaunched failed", ex);
            throw;
        }
    }

    private void ApplyThemeResources()
    {
        var theme = new ResourceDictionary();
        // Each call stores two entries: the Color under the key with "Brush" replaced by "Color",
        // and a SolidColorBrush under the original key. For example, "BrushCard" yields
        // "ColorCard" and "BrushCard". A malformed hex literal makes Parse throw, which aborts
        // launch.
        void brush(string key, string brandColor)
        {
            var c = BrandTheme.Parse(brandColor);
            theme[key.Replace("Brush", "Color")] = c;
            theme[key] = new SolidColorBrush(c);
        }

        brush("BrushBackground", "#080707");
        brush("BrushCard", "#151213");
        brush("BrushBorder", "#4A1520");
        brush("BrushGold", "#D0103A");
        brush("BrushGoldDark", "#7A0A22");
        brush("BrushGoldLight", "#FF4D6D");
        brush("BrushField", "#1C1819");
        // These two entries get brushes only and no matching Color keys. BrushMuted is white at
        // alpha 153 of 255, about 60% opaque.
        theme["BrushWhite"] = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
        theme["BrushMuted"] = new SolidColorBrush(Color.FromArgb(153, 255, 255, 255));

        // Cairo into every label / button.
        theme["CairoRegular"] = LocalAssets.Regular;
        theme["CairoSemiBold"] = LocalAssets.SemiBold;
        theme["CairoBold"] = LocalAssets.Bold;
        // Overriding these default font keys carries the family into built-in control templates
        // that never read the TextBlock style.
        theme["ContentControlThemeFontFamily"] = LocalAssets.Family;
        theme["XamlAutoFontFamily"] = LocalAssets.Family;

        // A style keyed by type is implicit, so it applies to every TextBlock in scope that does
        // not set its own Style.
        var textStyle = new Style(typeof(TextBlock));
        textStyle.Setters.Add(new Setter(TextBlock.FontFamilyProperty, LocalAssets.Family));
        textStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, theme["BrushWhite"]));
        theme[typeof(TextBlock)] = textStyle;

        // The casts rely on entries that brush just wrote. The gold style passes no border, so its
        // thickness is 0. The ghost style uses a transparent fill with a border and text in the
        // gold brush.
        theme["GoldButtonStyle"] = MakeButtonStyle(
            (Brush)theme["BrushGoldLight"], (Brush)theme["BrushBackground"], border: null, bold: true);
        theme["GhostButtonStyle"] = MakeButtonStyle(
            new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)), (Brush)theme["BrushGold"], (Brush)theme["BrushGold"], bold: true);
        theme["FieldTextBoxStyle"] = MakeTextBoxStyle((Brush)theme["BrushField"]);
        theme["FieldPasswordStyle"] = MakePasswordStyle((Brush)theme["BrushField"]);
        theme["CircleIconButtonStyle"] = MakeCircleStyle(
            (Brush)theme["BrushCard"], (Brush)theme["BrushBorder"], (Brush)theme["BrushGold"]);

        // Merging adds the theme next to any resources declared for App rather than replacing
        // them.
        Resources.MergedDictionaries.Add(theme);
    }

    /// <summary>
    /// A null border gives a thickness of 0 and no BorderBrush setter, so the template default
    /// brush stays. Otherwise the thickness is 1.2 with the given brush.
    /// </summary>
    private static Style MakeButtonStyle(Brush background, Brush foreground, Brush? border, bool bold)
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, LocalAssets.Family));
        style.Setters.Add(new Setter(Control.FontWeightProperty, bold ? Microsoft.UI.Text.FontWeights.Bold : Microsoft.UI.Text.FontWeights.Normal));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 16.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 10, 16, 10)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(10)));
        style.Setters.Add(new Setter(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, border is null ? new Thickness(0) : new Thickness(1.2)));
        if (border is not null)
        {
            style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        }
        return style;
    }

    /// <summary>
    /// MakePasswordStyle repeats these setters for PasswordBox because a Style targets a single
    /// type.
    /// </summary>
    private static Style MakeTextBoxStyle(Brush background)
    {
        var style = new Style(typeof(TextBox));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromArgb(255, 255, 255, 255))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, LocalAssets.Family));
        style.Setters.Add(new Setter(Control.FontWeightProperty, Microsoft.UI.Text.FontWeights.Normal));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 10, 12, 10)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(8)));
        return style;
    }

    private static Style MakePasswordStyle(Brush background)
    {
        var style = new Style(typeof(PasswordBox));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, new SolidColorBrush(Color.FromArgb(255, 255, 255, 255))));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.FontFamilyProperty, LocalAssets.Family));
        style.Setters.Add(new Setter(Control.FontWeightProperty, Microsoft.UI.Text.FontWeights.Normal));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(12, 10, 12, 10)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(8)));
        return style;
    }

    /// <summary>
    /// The corner radius of 28 is half the 56 width and height, which makes the button a circle.
    /// Changing the size needs the radius changed to match.
    /// </summary>
    private static Style MakeCircleStyle(Brush background, Brush border, Brush foreground)
    {
        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(FrameworkElement.WidthProperty, 56.0));
        style.Setters.Add(new Setter(FrameworkElement.HeightProperty, 56.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(0)));
        style.Setters.Add(new Setter(Control.CornerRadiusProperty, new CornerRadius(28)));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        style.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(1.5)));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        return style;
    }
}

/// <summary>
/// Each property re-parses its literal on every get. The literals repeat the ones in
/// ApplyThemeResources and must be kept in step with them by hand.
/// </summary>
internal static class BrandTheme
{
    public static Windows.UI.Color Background => Parse("#080707");
    public static Windows.UI.Color Card => Parse("#151213");
    public static Windows.UI.Color Border => Parse("#4A1520");
    public static Windows.UI.Color Gold => Parse("#D0103A");
    public static Windows.UI.Color GoldDark => Parse("#7A0A22");
    public static Windows.UI.Color GoldLight => Parse("#FF4D6D");
    public static Windows.UI.Color Field => Parse("#1C1819");

    /// <summary>
    /// Page/window canvas: solid theme brush by default; transparent when a custom background image is configured.
    /// </summary>
    public static Microsoft.UI.Xaml.Media.Brush PageBackground()
    {
        // A transparent brush lets the configured background image show through pages.
        if (GalriTo.Core.Branding.BrandConfig.HasBackgroundImage)
        {
            return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }

        // This reads the brush merged by ApplyThemeResources, so it is only meaningful after
        // launch has applied the theme.
        return (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["BrushBackground"];
    }

    /// <summary>
    /// Accepts RRGGBB or AARRGGBB, with an optional leading '#' and surrounding whitespace. Six
    /// digits get an opaque "FF" alpha prefixed: "#D0103A" becomes "FFD0103A", that is 0xFFD0103A,
    /// and shifting and truncating gives A=0xFF, R=0xD0, G=0x10, B=0x3A. Any other length, or a
    /// non-hex digit, throws FormatException.
    /// </summary>
    public static Windows.UI.Color Parse(string hex)
    {
        string value = hex.Trim().TrimStart('#');
        if (value.Length == 6)
        {
            value = "FF" + value;
        }
        if (value.Length != 8 || !uint.TryParse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out uint argb))
        {
            throw new FormatException($"Invalid brand color '{hex}'. Use #RRGGBB or #AARRGGBB.");
        }

        return Windows.UI.Color.FromArgb(
            (byte)(argb >> 24),
            (byte)(argb >> 16),
            (byte)(argb >> 8),
            (byte)argb);
    }

    /// <summary>
    /// Normalizes a color string by round-tripping it through Parse. Opaque colors lose their
    /// alpha, so "ff4d6d" gives "#FF4D6D", while "#80FF4D6D" keeps all eight uppercase digits.
    /// </summary>
    public static string Hex(string brandColor)
    {
        var color = Parse(brandColor);
        return color.A == 255
            ? $"#{color.R:X2}{color.G:X2}{color.B:X2}"
            : $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";
    }
}

internal static class CairoFonts
{
    private const uint FrPrivate = 0x10;
    private const uint WmFontChange = 0x001D;
    /// <summary>
    /// This handle addresses the broadcast to every top-level window.
    /// </summary>
    private static readonly IntPtr HwndBroadcast = 0xffff;
    private const uint SmtoAbortIfHung = 0x0002;

    private static readonly string[] Files =
    [
        "Cairo-Regular.ttf",
        "Cairo-SemiBold.ttf",
        "Cairo-Bold.ttf",
    ];

    /// <summary>
    /// Set only after the loop finishes without an exception. If an attempt throws, the flag stays
    /// false and a later call retries.
    /// </summary>
    private static bool _registered;

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int AddFontResourceExW(string lpszFilename, uint fl, IntPtr pdv);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeoutW(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    public static void Register()
    {
        if (_registered)
        {
            return;
        }
        try
        {
            // Looks first in Assets\Fonts under the app base directory, then in the base directory
            // itself. Files found in neither place are skipped without logging.
            string fontsDir = Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");
            int added = 0;
            foreach (string file in Files)
            {
                string path = Path.Combine(fontsDir, file);
                if (!File.Exists(path))
                {
                    path = Path.Combine(AppContext.BaseDirectory, file);
                }

                if (!File.Exists(path))
                {
                    continue;
                }

                // Tries shared registration first, and only those successes are counted. When it
                // returns 0, the file is registered privately to this process instead, so "files="
                // in the log can be lower than the number of fonts actually loaded.
                int sharedResult = AddFontResourceExW(path, 0u, IntPtr.Zero);
                if (sharedResult > 0)
                {
                    added++;
                }
                else
                {
                    AddFontResourceExW(path, FrPrivate, IntPtr.Zero);
                }

                // Every file that was found is also copied into the per-user fonts, whichever
                // registration succeeded.
                TryInstallUserFont(path, file);
            }

            // Broadcasts the font-change message so other windows refresh their font lists.
            // Abort-if-hung and the 50 ms timeout keep a hung window from stalling launch.
            SendMessageTimeoutW(HwndBroadcast, WmFontChange, IntPtr.Zero, IntPtr.Zero, SmtoAbortIfHung, 50, out _);
            _registered = true;
            CrashLog.Write($"Cairo fonts registered (files={added}) from {fontsDir}");
        }
        catch (Exception ex)
        {
            CrashLog.Write("Cairo font registration failed", ex);
        }
    }

    /// <summary>
    /// Copies the font into the per-user fonts folder with a prefixed name, and writes the current
    /// user's Fonts registry value mapping a display name to the copied path. The copy is refreshed
    /// only when the file is missing or its size differs, so same-size content changes are not
    /// recopied. Unknown file names get "name (TrueType)", and any exception is swallowed.
    /// </summary>
    private static void TryInstallUserFont(string sourcePath, string fileName)
    {
        try
        {
            string userFonts = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft",
                "Windows",
                "Fonts");
            Directory.CreateDirectory(userFonts);

            string dest = Path.Combine(userFonts, "ElreVex-" + fileName);
            var src = new FileInfo(sourcePath);
            var dst = new FileInfo(dest);
            if (!dst.Exists || dst.Length != src.Length)
            {
                File.Copy(sourcePath, dest, overwrite: true);
            }

            using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
            string valueName = fileName switch
            {
                "Cairo-Regular.ttf" => "Cairo Regular (TrueType)",
                "Cairo-SemiBold.ttf" => "Cairo SemiBold (TrueType)",
                "Cairo-Bold.ttf" => "Cairo Bold (TrueType)",
                _ => Path.GetFileNameWithoutExtension(fileName) + " (TrueType)",
            };
            key?.SetValue(valueName, dest);
        }
        catch
        {
            // Non-fatal.
        }
    }
}

internal static class InstallLock
{
    public const string RegistryPath = @"SOFTWARE\Tera TV 4K";

    public static bool IsSatisfied()
    {
        // With a debugger attached the check always passes.
        if (System.Diagnostics.Debugger.IsAttached)
        {
            return true;
        }

        // Setting this environment variable to "1" also skips the check.
        if (string.Equals(Environment.GetEnvironmentVariable("GALRITO_SKIP_INSTALL_LOCK"), "1", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The registry key must exist and hold non-blank string values for InstallId and
        // InstallDir. A value of another type reads as null through "as string" and fails the
        // check.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(RegistryPath);
        if (key is null)
        {
            return false;
        }

        string? installId = key.GetValue("InstallId") as string;
        if (string.IsNullOrWhiteSpace(installId))
        {
            return false;
        }

        string? installDir = key.GetValue("InstallDir") as string;
        if (string.IsNullOrWhiteSpace(installDir))
        {
            return false;
        }

        try
        {
            // Both paths are made full and stripped of trailing backslashes, then compared
            // case-insensitively, so "C:\App\" matches "c:\app". A malformed InstallDir that makes
            // GetFullPath throw yields false.
            string exeDir = Path.GetFullPath(AppContext.BaseDirectory).TrimEnd('\\');
            string expectedDir = Path.GetFullPath(installDir).TrimEnd('\\');
            return string.Equals(exeDir, expectedDir, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
