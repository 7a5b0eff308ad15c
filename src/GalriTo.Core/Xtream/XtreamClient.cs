/*
 * Calls an Xtream Codes server's player_api.php. One request checks the account, and two fetch the
 * movie and series lists, which are mapped from the server's snake_case records into Channel and
 * Series. The escaped username and password go in every URL, including each movie's playback URL.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GalriTo.Core.Models;

namespace GalriTo.Core.Xtream;

/// <summary>The Xtream Codes player API of one account.</summary>
public sealed class XtreamClient(string server, string username, string password)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    private readonly string _server = server.Trim().TrimEnd('/');

    private string ApiUrl(string? action) =>
        $"{_server}/player_api.php?username={Uri.EscapeDataString(username)}&password={Uri.EscapeDataString(password)}" +
        (action is null ? "" : $"&action={action}");

    /// <summary>True when the server accepts the account (<c>user_info.auth</c> is 1).</summary>
    public async Task<bool> AuthenticateAsync()
    {
        var answer = JsonNode.Parse(await Http.GetStringAsync(ApiUrl(null)).ConfigureAwait(false));
        // If user_info or auth is missing, the value is null, which is not 1, so the result is
        // false. An auth value that is not a JSON number makes GetValue throw, and
        // AppSession.SignInAsync catches that.
        return answer?["user_info"]?["auth"]?.GetValue<int>() == 1;
    }

    public async Task<List<Channel>> GetMoviesAsync()
    {
        var streams = await GetAsync<VodStream>("get_vod_streams").ConfigureAwait(false);
        // Blank icons become null. The playback URL has the form /movie/user/pass/id.ext, so
        // stream 42 with extension mkv ends in /42.mkv.
        return streams.Select(s => new Channel
        {
            StreamId = s.StreamId,
            Name = s.Name,
            IconUrl = string.IsNullOrWhiteSpace(s.StreamIcon) ? null : s.StreamIcon,
            SeriesId = s.SeriesId,
            StreamUrl = $"{_server}/movie/{Uri.EscapeDataString(username)}/{Uri.EscapeDataString(password)}/{s.StreamId}.{s.ContainerExtension}",
        }).ToList();
    }

    public async Task<List<Series>> GetSeriesAsync()
    {
        var series = await GetAsync<SeriesEntry>("get_series").ConfigureAwait(false);
        return series.Select(s => new Series { SeriesId = s.SeriesId, CoverUrl = s.Cover }).ToList();
    }

    /// <summary>
    /// A JSON null body gives an empty list; a body of any other shape makes Deserialize throw.
    /// </summary>
    private async Task<List<T>> GetAsync<T>(string action) =>
        JsonSerializer.Deserialize<List<T>>(await Http.GetStringAsync(ApiUrl(action)).ConfigureAwait(false)) ?? [];

    private sealed record VodStream(
        [property: JsonPropertyName("stream_id")] int StreamId,
        [property: JsonPropertyName("name")] string Name,
        [property: JsonPropertyName("stream_icon")] string? StreamIcon,
        [property: JsonPropertyName("container_extension")] string ContainerExtension,
        [property: JsonPropertyName("series_id")] int? SeriesId);

    private sealed record SeriesEntry(
        [property: JsonPropertyName("series_id")] int SeriesId,
        [property: JsonPropertyName("cover")] string? Cover);
}
