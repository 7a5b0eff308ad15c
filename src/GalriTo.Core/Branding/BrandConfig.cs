namespace GalriTo.Core.Branding;

/// <summary>This build's brand choices.</summary>
public static class BrandConfig
{
    /// <summary>Lists show posters in a wrap grid rather than rows.</summary>
    public static bool UsePosterLayout { get; } = true;

    /// <summary>The logo is a tall wordmark rather than a square mark.</summary>
    public static bool LogoWordmarkTall { get; } = false;

    /// <summary>Assets/AppBackground.jpg ships beside the program and is painted behind the pages.</summary>
    public static bool HasBackgroundImage { get; } =
        File.Exists(Path.Combine(AppContext.BaseDirectory, "Assets", "AppBackground.jpg"));
}
