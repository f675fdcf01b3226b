using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileRel.Client.Audio;

// Queues announcements by priority and plays them one at a time. While the game runs, a random
// "rand*.wav" clip is requested after a randomly drawn stretch of silence.
internal sealed class Announcer(Random random)
{
    private const int HoursPerDay = 50;

    private readonly Random _random = random;
    private readonly List<(string Name, AnnouncementPriority Priority, long Hours, long Expiry)> _queue = [];
    private long _playingUntil;
    /// <summary>
    /// -1 means not started. The first unpaused update starts counting silence from that moment.
    /// </summary>
    private long _silentSince = -1;
    private long _randomAfter = RandomTarget(random);

    public int Waiting => _queue.Count;

    // A clip that is already waiting only gets its hour refreshed. A new clip is queued while the
    // desk is staffed, or whenever it is critical.
    public void Request(string name, AnnouncementPriority priority, long hours, bool staffedDesk)
    {
        // Names match case-insensitively. A repeated request keeps its first priority and expiry,
        // so refreshing the hour postpones going stale.
        int index = _queue.FindIndex(entry => string.Equals(entry.Name, name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            _queue[index] = (_queue[index].Name, _queue[index].Priority, hours, _queue[index].Expiry);
        else if (staffedDesk || priority == AnnouncementPriority.Critical)
        {
            long expiry = priority switch
            {
                AnnouncementPriority.Critical => -1,
                AnnouncementPriority.High => 1550,
                AnnouncementPriority.Normal => 350,
                _ => 150,
            };
            _queue.Add((name, priority, hours, expiry));
        }
    }

    // While paused, only critical clips play. Otherwise clips play while the desk is staffed or a
    // critical clip waits. The most urgent clip goes first. `play` returns the clip's length.
    public void Update(
        long now,
        long hours,
        bool paused,
        bool staffedDesk,
        bool enabled,
        Func<string, TimeSpan> play)
    {
        if (!paused)
        {
            if (_silentSince < 0)
                _silentSince = now;
            if (now - _silentSince >= _randomAfter)
            {
                // The timer restarts even when an unstaffed desk drops this low-priority request.
                Request("rand*.wav", AnnouncementPriority.Low, hours, staffedDesk);
                _randomAfter = RandomTarget(_random);
                _silentSince = now;
            }
        }

        if (!((paused && _queue.Any(entry => entry.Priority == AnnouncementPriority.Critical))
              || (!paused && (staffedDesk || _queue.Any(entry => entry.Priority == AnnouncementPriority.Critical)))))
            return;

        // A clip of zero length, a stale clip or a disabled speaker lets the loop move to the next
        // clip in the same call.
        while (now >= _playingUntil && Waiting > 0)
        {
            // OrderBy is stable, so clips of equal priority play in request order.
            var entry = _queue.OrderBy(entry => entry.Priority).First();
            if (paused && entry.Priority != AnnouncementPriority.Critical)
                return;
            _queue.Remove(entry);

            // A stale clip is dropped, and a disabled speaker drops every clip.
            if (entry.Expiry < 0 || hours <= entry.Hours + entry.Expiry)
            {
                if (enabled)
                {
                    _playingUntil = now + (long)play(entry.Name).TotalMilliseconds;
                    _silentSince = now;
                }
            }
        }
    }

    /// <summary>
    /// `now` counts milliseconds, since clip lengths are added to it in milliseconds. 5000 * 18 =
    /// 90,000 up to 6667 * 18 = 120,006, so roughly 90 to 120 seconds.
    /// </summary>
    private static long RandomTarget(Random random) => random.Next(5000, 6668) * 18L;
}
