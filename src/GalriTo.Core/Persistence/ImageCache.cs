/*
 * Turns an image URL into a local file path. A file already cached under the URL's hash is reused;
 * otherwise the image is downloaded, with at most four downloads at a time. Any failure gives
 * null.
 */
using System.Security.Cryptography;
using System.Text;

namespace GalriTo.Core.Persistence;

/// <summary>Disk cache of remote artwork, a few downloads at a time.</summary>
public static class ImageCache
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly SemaphoreSlim Downloads = new(4);

    /// <summary>Local file of <paramref name="url"/>, downloaded on a miss; null on any failure.</summary>
    public static async Task<string?> GetLocalPathAsync(string url)
    {
        try
        {
            // The file name is the hex SHA-256 of the URL, so every URL maps to the same path-safe
            // name of 64 characters.
            string path = Path.Combine(AppPaths.ImageCacheFolder, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url))));
            if (File.Exists(path))
            {
                return path;
            }

            await Downloads.WaitAsync().ConfigureAwait(false);
            try
            {
                byte[] bytes = await Http.GetByteArrayAsync(url).ConfigureAwait(false);
                // The unique temporary name and the move keep a half-written file from ever
                // appearing at path, even when two calls fetch one URL at once.
                string temp = $"{path}.{Guid.NewGuid():N}.tmp";
                await File.WriteAllBytesAsync(temp, bytes).ConfigureAwait(false);
                File.Move(temp, path, overwrite: true);
                return path;
            }
            finally
            {
                Downloads.Release();
            }
        }
        catch
        {
            return null;
        }
    }
}
