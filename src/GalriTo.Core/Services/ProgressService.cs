/*
 * Keeps one watch-progress record per channel, loaded from a JSON file on construction and
 * rewritten whole on each save, with every access under one lock.
 */
using GalriTo.Core.Models;
using GalriTo.Core.Persistence;

namespace GalriTo.Core.Services;

/// <summary>Watch progress of each channel, kept in a JSON file.</summary>
public sealed class ProgressService
{
    /// <summary>
    /// A title counts as finished at 95 percent: 57 of 60 minutes is 0.95, so it leaves
    /// ContinueWatching.
    /// </summary>
    private const double FinishedFraction = 0.95;

    private readonly string _file;
    private readonly List<PlaybackProgress> _items;
    private readonly Lock _lock = new();

    public ProgressService(string file)
    {
        _file = file;
        _items = JsonFile.Load<List<PlaybackProgress>>(file);
    }

    /// <summary>Started and not finished, newest first.</summary>
    public IEnumerable<PlaybackProgress> ContinueWatching
    {
        get
        {
            lock (_lock)
            {
                // ToList runs inside the lock, so callers get a snapshot rather than a query over
                // the live list.
                return _items
                    .Where(p => p.Position > TimeSpan.Zero && p.FractionComplete < FinishedFraction)
                    .OrderByDescending(p => p.UpdatedUtc)
                    .ToList();
            }
        }
    }

    public TimeSpan PositionOf(Channel channel)
    {
        lock (_lock)
        {
            return _items.FirstOrDefault(p => p.Channel.StreamId == channel.StreamId)?.Position ?? TimeSpan.Zero;
        }
    }

    public void Save(Channel channel, TimeSpan position, TimeSpan duration)
    {
        lock (_lock)
        {
            // Records match by StreamId, so a save replaces the earlier record and the list never
            // holds two for one channel.
            _items.RemoveAll(p => p.Channel.StreamId == channel.StreamId);
            _items.Add(new PlaybackProgress
            {
                Channel = channel,
                Position = position,
                Duration = duration,
                UpdatedUtc = DateTime.UtcNow,
            });
            JsonFile.Save(_file, _items);
        }
    }
}
