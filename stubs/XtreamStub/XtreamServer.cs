// Stand-in for an Xtream Codes IPTV panel: a small HttpListener server on loopback that answers
// player_api.php (auth, get_vod_streams, get_series) from a folder, and serves its videos (with Range)
// and images. Each video file at the folder's top is a movie, its icon an image of the same name beside
// it; each subfolder is a series, its cover the image inside.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace XtreamStub;

public sealed class XtreamServer(string folder, string username, string password) : IDisposable
{
    private static readonly string[] VideoExtensions = [".mp4", ".mkv", ".avi", ".ts", ".m4v", ".mov", ".webm"];
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".webp"];

    private readonly string _folder = Path.GetFullPath(folder);
    private readonly HttpListener _listener = new();

    public string Url { get; private set; } = "";

    /// <summary>Listens on 127.0.0.1:<paramref name="port"/>, or on a free port when it is 0.</summary>
    public void Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(Url + "/");
        _listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public void Dispose() => _listener.Close();

    private async Task AcceptAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception) when (!_listener.IsListening)
            {
                return;
            }
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            string[] parts = context.Request.Url!.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            if (parts[0] == "player_api.php")
            {
                var query = context.Request.QueryString;
                bool auth = query["username"] == username && query["password"] == password;
                // Stream and series ids here are 1-based positions in the sorted folder listing.
                // Adding or renaming a file can therefore renumber movies, and progress saved by
                // StreamId can then point at another title. A real Xtream panel gives each stream
                // its own lasting id.
                object answer = !auth ? new { user_info = new { auth = 0 } } : query["action"] switch
                {
                    "get_vod_streams" => Movies().Select((file, i) => new
                    {
                        stream_id = i + 1,
                        name = Path.GetFileNameWithoutExtension(file),
                        stream_icon = ImageUrl(ImageExtensions.Select(e => Path.ChangeExtension(file, e)).FirstOrDefault(File.Exists)),
                        container_extension = Path.GetExtension(file).TrimStart('.'),
                    }).ToArray(),
                    "get_series" => Directory.GetDirectories(_folder).Order().Select((dir, i) => new
                    {
                        series_id = i + 1,
                        name = Path.GetFileName(dir),
                        cover = ImageUrl(Directory.GetFiles(dir).Order().FirstOrDefault(IsImage)),
                    }).ToArray(),
                    _ => new { user_info = new { auth = 1, username } },
                };
                response.ContentType = "application/json";
                await response.OutputStream.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(answer));
            }
            else if (parts is ["movie", var user, var pass, var file] && user == username && pass == password
                && int.TryParse(Path.GetFileNameWithoutExtension(file), out int id) && id >= 1 && id <= Movies().Length)
            {
                await ServeFileAsync(context, Movies()[id - 1]);
            }
            else if (parts[0] == "images" && Path.GetFullPath(Path.Combine([_folder, .. parts[1..]])) is var image
                && image.StartsWith(_folder + Path.DirectorySeparatorChar) && File.Exists(image))
            {
                await ServeFileAsync(context, image);
            }
            else
            {
                response.StatusCode = 404;
            }
        }
        catch (Exception ex) when (ex is HttpListenerException or IOException)
        {
            // the client went away mid-answer
        }
        finally
        {
            try { response.Close(); } catch { }
        }
    }

    private string[] Movies() =>
        Directory.GetFiles(_folder).Where(f => VideoExtensions.Contains(Path.GetExtension(f).ToLowerInvariant())).Order().ToArray();

    private static bool IsImage(string file) => ImageExtensions.Contains(Path.GetExtension(file).ToLowerInvariant());

    private string? ImageUrl(string? file) =>
        file is null ? null : $"{Url}/images/{string.Join('/', Path.GetRelativePath(_folder, file).Split(Path.DirectorySeparatorChar).Select(Uri.EscapeDataString))}";

    /// <summary>The whole file (200), or from a <c>Range: bytes=N-[M]</c> (206; 416 past its end).</summary>
    private static async Task ServeFileAsync(HttpListenerContext context, string path)
    {
        var response = context.Response;
        await using var file = File.OpenRead(path);
        long start = 0, end = file.Length - 1;
        string? range = context.Request.Headers["Range"];
        if (range is not null && range.StartsWith("bytes="))
        {
            string[] bounds = range["bytes=".Length..].Split('-');
            start = long.Parse(bounds[0]);
            if (bounds[1].Length > 0)
            {
                end = Math.Min(end, long.Parse(bounds[1]));
            }
            if (start >= file.Length)
            {
                response.StatusCode = 416;
                response.AddHeader("Content-Range", $"bytes */{file.Length}");
                return;
            }
            response.StatusCode = 206;
            response.AddHeader("Content-Range", $"bytes {start}-{end}/{file.Length}");
        }
        response.AddHeader("Accept-Ranges", "bytes");
        response.ContentLength64 = end - start + 1;
        file.Position = start;
        var buffer = new byte[81920];
        for (long left = end - start + 1; left > 0;)
        {
            int read = await file.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)));
            await response.OutputStream.WriteAsync(buffer.AsMemory(0, read));
            left -= read;
        }
    }
}
