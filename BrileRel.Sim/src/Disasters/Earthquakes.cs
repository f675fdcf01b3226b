using System;
using System.Collections.Generic;
using System.IO;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Disasters;

/// <summary>
/// The level's earthquakes. The planned ones are drawn one at a time: each strikes on a random day
/// of its window of months, at the end of that day. A quake first warns (a light rumble for
/// <see cref="WarningHours"/> hours), then shakes in <see cref="Rounds"/> tremors
/// <see cref="RoundHours"/> hours apart; patients may fall at every tremor, and the last one wears
/// the machines by the quake's <see cref="Size"/>.
/// </summary>
public sealed class Earthquakes
{
    public const int WarningHours = 10;
    public const int RoundHours = 5;
    public const int Rounds = 4;

    /// <summary>From this size on a quake shakes the screen hard.</summary>
    public const int LargeSize = 5;

    /// <summary>The greatest size the cheat draws.</summary>
    public const int MaxCreatedSize = 10;

    private bool _disabled;

    /// <summary>How many of the planned quakes have been drawn.</summary>
    private int _nextNumber;

    /// <summary>The first hour of the day the next quake strikes, or -1 when none is drawn.</summary>
    private long _nextAt = -1;

    private int _nextSize;
    private int _roundsLeft;

    /// <summary>The hour of the next tremor.</summary>
    private long _roundAt;

    /// <summary>Whether a quake is under way, warning or shaking.</summary>
    public bool IsActive { get; private set; }

    /// <summary>The size of the quake under way, or of the last one.</summary>
    public int Size { get; private set; }

    /// <summary>Hours of warning left; 0 once the quake shakes.</summary>
    public int WarningTimer { get; private set; }

    /// <summary>How hard the ground shakes now.</summary>
    public EarthquakeShake Shake { get; private set; }

    /// <summary>Draws the first planned quake from the start of the game.</summary>
    internal static Earthquakes Start(IReadOnlyList<PlannedEarthquake> planned, SimRandom random)
    {
        var earthquakes = new Earthquakes();
        if (planned.Count > 0)
            earthquakes.DrawNext(planned, random, GameDate.Start);
        return earthquakes;
    }

    /// <summary>
    /// One hour of the quake under way. Returns the tremor this hour brings: <see cref="EarthquakeRound.Last"/>
    /// for the quake's last, or the default when there is none. With no quake under way or drawn,
    /// the next planned one is drawn.
    /// </summary>
    internal EarthquakeRound Tick(IReadOnlyList<PlannedEarthquake> planned, SimRandom random, GameDate date)
    {
        if (!IsActive)
        {
            if (_nextAt < 0 && _nextNumber < planned.Count)
                DrawNext(planned, random, date);
            return default;
        }
        if (WarningTimer > 0)
        {
            // The rumble turns into the quake when the warning runs out.
            if (--WarningTimer == 0)
                Shake = ShakeOf(Size);
            return default;
        }
        if (date.ToHours() < _roundAt)
            return default;
        if (--_roundsLeft > 0)
        {
            _roundAt += RoundHours;
            return EarthquakeRound.Shaking;
        }
        IsActive = false;
        Shake = EarthquakeShake.None;
        return EarthquakeRound.Last;
    }

    /// <summary>At the end of the day a quake is due, it starts; while disabled it is passed over.</summary>
    internal void OnEndDay(GameDate day)
    {
        var hours = day.ToHours();
        if (IsActive || _nextAt < 0 || hours < _nextAt)
            return;
        _nextAt = -1;
        if (!_disabled)
            Begin(_nextSize, hours);
    }

    /// <summary>The cheat: a quake of random size starts now, unless one is under way.</summary>
    internal bool Create(GameDate date, SimRandom random)
    {
        if (IsActive)
            return false;
        Begin(random.NextInclusive(1, MaxCreatedSize), date.ToHours());
        return true;
    }

    /// <summary>The cheat that switches the planned quakes off and on again.</summary>
    internal void ToggleDisabled() => _disabled = !_disabled;

    /// <summary>
    /// Takes over a quake under way in an original save: <paramref name="nextNumber"/> planned quakes
    /// drawn, <paramref name="strengthTicks"/> tremors left (1 to 4), the next of them
    /// <paramref name="underWayFor"/> hours from <paramref name="now"/>, and <paramref name="size"/>
    /// its size.
    /// </summary>
    internal void ImportUnderWay(int plannedCount, int nextNumber, GameDate now, int strengthTicks,
        long underWayFor, int size)
    {
        _nextNumber = Math.Min(nextNumber, plannedCount);
        _nextAt = -1;
        IsActive = true;
        Size = size;
        WarningTimer = 0;
        Shake = ShakeOf(Size);
        _roundsLeft = strengthTicks;
        _roundAt = now.ToHours() + underWayFor;
    }

    /// <summary>
    /// Takes over an original save's next quake: <paramref name="number"/> planned quakes drawn, and
    /// the next striking on <paramref name="at"/>'s day with size <paramref name="strength"/>.
    /// </summary>
    internal void Import(int plannedCount, int number, GameDate at, int strength)
    {
        _nextNumber = Math.Min(number, plannedCount);
        _nextAt = (at with { Hour = 0 }).ToHours();
        _nextSize = strength;
        IsActive = false;
        WarningTimer = 0;
        Shake = EarthquakeShake.None;
    }

    /// <summary>Field order must match Read exactly.</summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteBool(_disabled);
        writer.WriteInt32(_nextNumber);
        writer.WriteInt64(_nextAt);
        writer.WriteInt32(_nextSize);
        writer.WriteBool(IsActive);
        writer.WriteInt32(Size);
        writer.WriteInt32(WarningTimer);
        writer.WriteInt32(_roundsLeft);
        writer.WriteInt64(_roundAt);
        writer.WriteByte((byte)Shake);
    }

    internal static Earthquakes Read(SimReader reader)
    {
        var earthquakes = new Earthquakes
        {
            _disabled = reader.ReadBool(),
            _nextNumber = reader.ReadInt32(),
            _nextAt = reader.ReadInt64(),
            _nextSize = reader.ReadInt32(),
            IsActive = reader.ReadBool(),
            Size = reader.ReadInt32(),
            WarningTimer = reader.ReadInt32(),
            _roundsLeft = reader.ReadInt32(),
            _roundAt = reader.ReadInt64(),
        };
        byte shake = reader.ReadByte();
        // Shake values above Large are refused.
        if (shake > (byte)EarthquakeShake.Large)
            throw new InvalidDataException($"Unknown earthquake shake {shake}.");
        earthquakes.Shake = (EarthquakeShake)shake;
        return earthquakes;
    }

    private void Begin(int size, long hours)
    {
        IsActive = true;
        Size = size;
        WarningTimer = WarningHours;
        Shake = EarthquakeShake.Warning;
        _roundsLeft = Rounds;
        _roundAt = hours + WarningHours + RoundHours;
    }

    /// <summary>
    /// Draws the day of the next planned quake within its window, never before today. A quake whose
    /// window has passed is dropped, and the following one is drawn on the next hour.
    /// </summary>
    private void DrawNext(IReadOnlyList<PlannedEarthquake> planned, SimRandom random, GameDate date)
    {
        PlannedEarthquake quake = planned[_nextNumber++];
        int startMonth = Math.Max(quake.StartMonth, date.MonthOfGame);
        if (quake.EndMonth < startMonth)
            return;
        int month = random.NextInclusive(startMonth, quake.EndMonth);
        int monthOfYear = 1 + (month - 1) % 12;
        int firstDay = month == date.MonthOfGame ? date.Day : 1;
        int day = random.NextInclusive(firstDay, GameDate.DaysIn(monthOfYear));
        _nextAt = new GameDate(1 + (month - 1) / 12, monthOfYear, day, 0).ToHours();
        _nextSize = quake.Severity;
    }

    private static EarthquakeShake ShakeOf(int size) =>
        size >= LargeSize ? EarthquakeShake.Large : EarthquakeShake.Small;
}
