/*
 * Keeps a JSON-backed list of channel downloads and runs at most one HTTP transfer at a time on
 * the thread pool. Public calls change an item's status under _lock, persist with Save and call
 * Next, which starts the first Queued item when none is active. TransferAsync streams into the
 * folder and reports to Finish, which clears _active and calls Next again. Stop cancels the
 * running transfer through _stop before any file is touched.
 */
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;

namespace GalriTo.Core.Services;

/// <summary>Downloads channels to files, one at a time, resuming with HTTP Range;
/// the list is kept in a JSON file and an interrupted download resumes when it is opened again.</summary>
public sealed class DownloadManager
{
    /// <summary>
    /// The infinite timeout keeps long files from being cut off by HttpClient's default timeout.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    private readonly string _file;
    private readonly string _folder;
    private readonly List<DownloadItem> _items;
    private readonly Lock _lock = new();
    private DownloadItem? _active;
    private CancellationTokenSource _stop = new();
    private Task _transfer = Task.CompletedTask;

    public DownloadManager(string file, string folder)
    {
        _file = file;
        _folder = folder;
        Directory.CreateDirectory(folder);
        _items = JsonFile.Load<List<DownloadItem>>(file);
        // Items still marked Downloading were cut off by an exit. Once queued again, Next restarts
        // them and TransferAsync resumes from the partial file's length.
        foreach (var item in _items.Where(i => i.Status == DownloadStatus.Downloading))
        {
            item.Status = DownloadStatus.Queued;
        }
        Next();
    }

    /// <summary>Raised when a download changes state or gains a percent, on any thread.</summary>
    public event Action? Changed;

    public IReadOnlyList<DownloadItem> Items
    {
        get
        {
            lock (_lock)
            {
                return _items.ToList();
            }
        }
    }

    public void Enqueue(Channel channel)
    {
        lock (_lock)
        {
            // Ids come from StreamId, so a channel already listed is ignored, whatever its status.
            if (_items.Any(i => i.Id == IdOf(channel)))
            {
                return;
            }
            _items.Add(new DownloadItem { Id = IdOf(channel), Channel = channel });
        }
        Save();
        Next();
    }

    /// <summary>The file of the channel's completed download, if there is one.</summary>
    public string? CompletedFileOf(Channel channel)
    {
        var item = Find(IdOf(channel));
        return item?.Status == DownloadStatus.Completed ? PathOf(item) : null;
    }

    /// <summary>Stops the download and keeps what is on disk.</summary>
    public void Pause(string id) => Stop(id, DownloadStatus.Paused);

    public void Resume(string id)
    {
        lock (_lock)
        {
            if (Find(id) is not { Status: DownloadStatus.Paused or DownloadStatus.Failed or DownloadStatus.Cancelled } item)
            {
                return;
            }
            item.Status = DownloadStatus.Queued;
        }
        Save();
        Next();
    }

    /// <summary>Stops the download and drops its partial file; Resume starts it again.</summary>
    public void Cancel(string id)
    {
        // Stop has waited for the transfer to end, so the file is no longer being written when it
        // is deleted.
        if (Stop(id, DownloadStatus.Cancelled) is { } item)
        {
            DropFile(item);
        }
    }

    /// <summary>Removes the download and its file.</summary>
    public void Delete(string id)
    {
        if (Stop(id, DownloadStatus.Cancelled) is not { } item)
        {
            return;
        }
        lock (_lock)
        {
            _items.Remove(item);
        }
        DropFile(item);
    }

    private static string IdOf(Channel channel) => channel.StreamId.ToString();

    private string PathOf(DownloadItem item) =>
        Path.Combine(_folder, item.Id + Path.GetExtension(new Uri(item.Channel.StreamUrl).AbsolutePath));

    private DownloadItem? Find(string id)
    {
        lock (_lock)
        {
            return _items.FirstOrDefault(i => i.Id == id);
        }
    }

    /// <summary>Sets the item's status and stops its transfer; returns once that transfer has ended,
    /// except for a pause, which may come from a <see cref="Changed"/> handler on the transfer itself.</summary>
    private DownloadItem? Stop(string id, DownloadStatus status)
    {
        Task running = Task.CompletedTask;
        DownloadItem? item;
        lock (_lock)
        {
            item = _items.FirstOrDefault(i => i.Id == id);
            if (item is null)
            {
                return null;
            }
            item.Status = status;
            if (_active == item)
            {
                _stop.Cancel();
                running = _transfer;
            }
        }
        if (status != DownloadStatus.Paused)
        {
            // The continuation completes however the transfer ended, so Wait returns without
            // rethrowing. After a pause, the transfer's Finish keeps the Paused status.
            running.ContinueWith(_ => { }).Wait();
        }
        Save();
        return item;
    }

    private void DropFile(DownloadItem item)
    {
        File.Delete(PathOf(item));
        item.DownloadedBytes = 0;
        Save();
    }

    /// <summary>Starts the first queued download unless one is running.</summary>
    private void Next()
    {
        lock (_lock)
        {
            if (_active is not null || _items.FirstOrDefault(i => i.Status == DownloadStatus.Queued) is not { } item)
            {
                return;
            }
            _active = item;
            item.Status = DownloadStatus.Downloading;
            _stop = new CancellationTokenSource();
            var token = _stop.Token;
            // TransferAsync's first Save waits for this lock, so the transfer starts only after
            // Next releases it.
            _transfer = Task.Run(() => TransferAsync(item, token));
        }
    }

    private async Task TransferAsync(DownloadItem item, CancellationToken token)
    {
        try
        {
            // Persists Downloading before any network work, so an exit from here on is queued
            // again on reopening.
            Save();
            string path = PathOf(item);
            long existing = File.Exists(path) ? new FileInfo(path).Length : 0;
            using var request = new HttpRequestMessage(HttpMethod.Get, item.Channel.StreamUrl);
            if (existing > 0)
            {
                request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(existing, null);
            }
            using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            // A server that ignores Range sends the whole file, so counting restarts at zero and
            // the file is created anew instead of appended to.
            if (response.StatusCode != System.Net.HttpStatusCode.PartialContent)
            {
                existing = 0;
            }
            item.DownloadedBytes = existing;
            // A 206's Content-Range gives the full size. Otherwise the total is existing plus
            // Content-Length, e.g. 0 + 3000000 for a fresh 200. It is 0 when Content-Length is
            // absent, since + binds tighter than ?? and existing plus null is null.
            item.TotalBytes = response.Content.Headers.ContentRange?.Length
                ?? existing + response.Content.Headers.ContentLength ?? 0;

            // FileShare.Read lets the growing file be read or copied during the transfer.
            await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var target = new FileStream(path, existing > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                var buffer = new byte[81920];
                int read;
                int percent = -1;
                while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                    item.DownloadedBytes += read;
                    // Changed fires once per whole percent of Progress rather than per buffer. The
                    // flush comes first so the file holds the bytes reported to handlers.
                    if ((int)(item.Progress * 100) != percent)
                    {
                        percent = (int)(item.Progress * 100);
                        await target.FlushAsync(token).ConfigureAwait(false);
                        Changed?.Invoke();
                    }
                }
            }
            Finish(item, DownloadStatus.Completed);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            // A stop from Stop: null keeps the Paused or Cancelled status it set. A cancellation
            // exception without a cancelled token falls through to Failed.
            Finish(item, null);
        }
        catch (Exception)
        {
            Finish(item, DownloadStatus.Failed);
        }
    }

    /// <summary>Ends the running transfer with <paramref name="status"/> (null: stopped, keep the status
    /// its caller set) and starts the next one.</summary>
    private void Finish(DownloadItem item, DownloadStatus? status)
    {
        lock (_lock)
        {
            // Only a still-Downloading item takes the outcome, so a transfer that ends just after
            // a pause or cancel keeps that status. Clearing _active lets the next queued item
            // start, even after a failure.
            if (status is { } s && item.Status == DownloadStatus.Downloading)
            {
                item.Status = s;
            }
            _active = null;
        }
        Save();
        Next();
    }

    private void Save()
    {
        lock (_lock)
        {
            // Changed is raised after the lock is released, so a handler that blocks does not hold
            // it.
            JsonFile.Save(_file, _items);
        }
        Changed?.Invoke();
    }
}
