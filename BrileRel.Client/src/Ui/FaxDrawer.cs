namespace BrileRel.Client.Ui;

/// <summary>The drawer that holds the icons of the faxes received. Each icon drops in from above, then slides along
/// the plate to its slot; the slot an icon ends in is its place in the list.</summary>
internal sealed class FaxDrawer
{
    /// <summary>The length of one animation tick, in milliseconds.</summary>
    public const long TickMilliseconds = 55;

    /// <summary>Where a fax's icon starts from.</summary>
    public const int StartX = 175;
    public const int StartY = 4;

    /// <summary>The height at which an icon stops falling.</summary>
    public const int StopY = -24;

    private readonly List<(string Key, int X, int Y)> _icons = new();

    /// <summary>Where a slot comes to rest along the plate.</summary>
    public static int StopX(int index) => 1 + index * 30;

    /// <summary>The icons currently in the drawer and where each has got to — in list order.</summary>
    public IReadOnlyList<(string Key, int X, int Y)> Icons => _icons;

    /// <summary>Replaces the icons with the given keys: those already in the drawer keep their position, new ones start from the top.</summary>
    public void Sync(IReadOnlyList<string> keys)
    {
        var have = _icons.ToDictionary(icon => icon.Key, StringComparer.Ordinal);
        _icons.Clear();
        // Icons are matched by key, so one that survives keeps its position even when its index
        // changes. Keys must be distinct, because a repeated key makes ToDictionary throw on the
        // next call.
        foreach (var key in keys) _icons.Add(have.TryGetValue(key, out var old) ? old : (key, StartX, StartY));
    }

    /// <summary>Runs the drawer forward to a given moment, catching up at most a hundred ticks at once.</summary>
    public void Advance(long now)
    {
        // The first call only starts the clock, so no ticks run on it.
        if (_last == 0) _last = now;
        // For example, 200 ms after the last tick gives 3 ticks and carries 35 ms over. A longer
        // gap runs 100 ticks (5.5 s) per call, and the rest is caught up on later calls.
        var ticks = Math.Min(100, (now - _last) / TickMilliseconds);
        _last += ticks * TickMilliseconds;
        for (var tick = 0; tick < ticks; tick++) Tick();
    }

    /// <summary>Moves each icon one step: down until it reaches <see cref="StopY"/>, then left until it reaches its slot.</summary>
    public void Tick()
    {
        for (var i = 0; i < _icons.Count; i++)
        {
            var (key, x, y) = _icons[i];
            // An icon falls 8 per tick, so it takes 4 ticks to go from 4 to -24. It slides only
            // once it is fully down.
            if (y > StopY) y = Math.Max(StopY, y - 8);
            else if (x > StopX(i)) x = Math.Max(StopX(i), x - 3);
            _icons[i] = (key, x, y);
        }
    }

    private long _last;
}
