/*
 * Turns real elapsed time into whole game ticks at a speed-dependent fixed rate. GameSpeeds gives
 * each speed a number of ticks per number of 18ms frames, and GameClock counts down the time left
 * until the next batch of ticks. Advance takes one countdown interval for each batch it adds, and
 * SetSpeed rescales the time left so that progress through the current interval carries over.
 * PreviousSpeed remembers the last speed that was neither Pause nor SpeedUp, and Resume returns to
 * it.
 */
namespace BrileRel.Content.Interface;

/// <summary>Tick rates, intervals and display names of the game speeds.</summary>
public static class GameSpeeds
{
    public static readonly TimeSpan Frame = TimeSpan.FromMilliseconds(18);

    /// <summary>
    /// Ticks fire every Frames frames; Normal (1, 3) gives one tick per 54ms, and Insane (7, 1)
    /// gives seven ticks per 18ms.
    /// </summary>
    public static (int Ticks, int Frames) Rate(GameSpeed speed) => speed switch
    {
        GameSpeed.Pause => (0, 1),
        GameSpeed.Slowest => (1, 56),
        GameSpeed.Slower => (1, 12),
        GameSpeed.Normal => (1, 3),
        GameSpeed.MaxSpeed => (1, 2),
        GameSpeed.AndThenSomeMore => (1, 1),
        GameSpeed.Insane => (7, 1),
        GameSpeed.SpeedUp => (8, 1),
        _ => throw new ArgumentOutOfRangeException(nameof(speed), speed, null)
    };

    /// <summary>
    /// Pause has Frames 1, so it still yields an 18ms interval.
    /// </summary>
    public static TimeSpan Interval(GameSpeed speed) => Frame * Rate(speed).Frames;

    public static string Name(GameSpeed speed) => speed switch
    {
        GameSpeed.Pause => "Pause",
        GameSpeed.Slowest => "Slowest",
        GameSpeed.Slower => "Slower",
        GameSpeed.Normal => "Normal",
        GameSpeed.MaxSpeed => "Max speed",
        GameSpeed.AndThenSomeMore => "And then some more",
        GameSpeed.Insane => "Insane",
        GameSpeed.SpeedUp => "Speed up",
        _ => throw new ArgumentOutOfRangeException(nameof(speed), speed, null)
    };
}

/// <summary>Fixed-rate game speed clock.</summary>
public sealed class GameClock
{
    public const int MaxTicksPerUpdate = 80;
    TimeSpan _untilNext;

    public GameClock(GameSpeed speed = GameSpeed.Normal)
    {
        Speed = speed;
        // A clock created paused or at SpeedUp resumes to Normal.
        PreviousSpeed = speed is GameSpeed.Pause or GameSpeed.SpeedUp ? GameSpeed.Normal : speed;
        _untilNext = GameSpeeds.Interval(speed);
    }
    public GameSpeed Speed { get; private set; }
    public GameSpeed PreviousSpeed { get; private set; }
    public bool IsPaused => Speed == GameSpeed.Pause;

    public void SetSpeed(GameSpeed speed)
    {
        // SpeedUp is ignored while paused.
        if (speed == Speed || speed == GameSpeed.SpeedUp && IsPaused) return;
        if (Speed is not (GameSpeed.Pause or GameSpeed.SpeedUp)) PreviousSpeed = Speed;
        var previous = GameSpeeds.Interval(Speed);
        var current = GameSpeeds.Interval(speed);
        // The fraction left is kept, so at Normal with 27ms left, switching to Slower gives 27/54
        // × 216 = 108ms; leaving Pause starts a full interval.
        _untilNext = IsPaused ? current : _untilNext / previous * current;
        Speed = speed;
    }

    public void Resume() => SetSpeed(PreviousSpeed);

    /// <summary>Accumulates until the real-time tick. One update may only run 80 ticks; the interval is restarted.</summary>
    public int Advance(TimeSpan elapsed)
    {
        var ticks = GameSpeeds.Rate(Speed).Ticks;
        // Paused clocks leave the countdown untouched, so no time builds up.
        if (ticks == 0) return 0;
        var interval = GameSpeeds.Interval(Speed);
        var updateTicks = 0;
        _untilNext -= elapsed;
        // With Normal, 10ms left and 100ms elapsed, the countdown goes −90 → −36 → 18 and returns
        // 2 ticks; the cap is checked before each batch, so Insane can reach 84.
        while (_untilNext <= TimeSpan.Zero && updateTicks < MaxTicksPerUpdate)
        {
            updateTicks += ticks;
            _untilNext += interval;
        }
        // Once the cap is reached, the leftover backlog is dropped rather than carried over.
        if (updateTicks >= MaxTicksPerUpdate) _untilNext = interval;
        return updateTicks;
    }
}
