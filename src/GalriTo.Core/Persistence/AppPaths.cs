namespace GalriTo.Core.Persistence;

/// <summary>Where the program keeps its files: LocalApplicationData/ElreVex, beside the crash log.</summary>
public static class AppPaths
{
    public static string Root { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ElreVex");

    public static string ImageCacheFolder => Path.Combine(Root, "ImageCache");

    public static void EnsureCreated()
    {
        Directory.CreateDirectory(Root);
        Directory.CreateDirectory(ImageCacheFolder);
    }
}
