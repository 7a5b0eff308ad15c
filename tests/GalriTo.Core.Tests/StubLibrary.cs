using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using GalriTo.Core.Services;
using XtreamStub;

namespace GalriTo.Core.Tests;

/// <summary>A folder of two movies (one with an icon) and a series with a cover, served by the
/// Xtream stand-in on a free loopback port, and an empty data folder for the program.</summary>
internal sealed class StubLibrary : IDisposable
{
    public const string User = "viewer";
    public const string Password = "s3cret";

    public StubLibrary()
    {
        // Random bytes make any corruption or misplaced resume show as a mismatch. The sizes span
        // many 81,920-byte reads and percent steps.
        Add("Alpha.mp4", 3_000_000);
        Add("Alpha.jpg", 2_000);
        Add("Beta.mkv", 2_000_000);
        Directory.CreateDirectory(Path.Combine(Folder, "Gamma"));
        Add(Path.Combine("Gamma", "cover.png"), 3_000);
        Server = new XtreamServer(Folder, User, Password);
        Server.Start();
    }

    /// <summary>
    /// Each instance has its own temporary folders, so tests share no files.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("galrito-library").FullName;

    public string Root { get; } = Directory.CreateTempSubdirectory("galrito-data").FullName;

    public XtreamServer Server { get; }

    public async Task<AppSession> SignInAsync(string? root = null)
    {
        var session = new AppSession(root ?? Root);
        Assert.True(await session.SignInAsync(Server.Url + "/", User, Password));
        return session;
    }

    public byte[] Bytes(string name) => File.ReadAllBytes(Path.Combine(Folder, name));

    public void Dispose()
    {
        Server.Dispose();
        try
        {
            Directory.Delete(Folder, recursive: true);
            Directory.Delete(Root, recursive: true);
        }
        catch (IOException)
        {
            // a download of another session may still be writing there
        }
    }

    private void Add(string name, int size) => File.WriteAllBytes(Path.Combine(Folder, name), RandomNumberGenerator.GetBytes(size));

    /// <summary>Polls until <paramref name="condition"/> holds, for at most 15 seconds.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // The test polls every 20 ms, about 750 times before failing at 15 seconds.
        for (var waited = TimeSpan.Zero; !condition(); waited += TimeSpan.FromMilliseconds(20))
        {
            Assert.True(waited < TimeSpan.FromSeconds(15), "timed out");
            await Task.Delay(20);
        }
    }

    /// <summary>Keeps AppPaths (LocalApplicationData on Linux) in a temporary folder.</summary>
    [ModuleInitializer]
    internal static void KeepAppDataInTemp() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("galrito-xdg").FullName);
}
