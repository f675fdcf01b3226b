namespace BrileRel.Client.Ui;

/// <summary>The state of the adviser's little automatic-animation machine. The figure is not controlled
/// by the interface: it walks in on its own when the hints window has something to say, talks for a while,
/// and walks off again. It never takes a click away from the world.</summary>
/// <remarks>
/// The pacing is from the documentation “animate the figure through the sequence of animations and wait
/// for a player response” before idling: <c>ADVBOXAPI.TXT</c>, line 4652.
/// </remarks>
internal sealed class AdviserFigure
{
    /// <summary><c>ADVISERFIG.H</c> <c>getupanimation</c>.</summary>
    public const int GetUpAnimation = 438;
    /// <summary><c>ADVISERFIG.H</c> <c>talkinganimation</c>.</summary>
    public const int TalkAnimation = 460;
    /// <summary><c>ADVISERFIG.H</c> <c>getdownanimation</c>.</summary>
    public const int GetDownAnimation = 440;

    /// <summary>One animation frame, 5 per second.</summary>
    public const long FrameMilliseconds = 200;

    /// <summary>How long the figure stands on his feet with nothing to say before he walks off —
    /// <c>ADVBOXAPI.TXT</c>, line 4673: “animate the adviser sitting down after a certain amount of time”.</summary>
    public const long IdleMilliseconds = 7500;

    private const int TalkFrames = 45;
    private const int UpDownFrames = 4;

    private long _phaseStart;
    private string? _said;
    private bool _upAgain;

    /// <summary>The phase the machine is in.</summary>
    public AdviserPhase Phase { get; private set; }

    /// <summary>The engine animation the figure is playing, or <see langword="null"/> when it is hidden.</summary>
    public int? Animation => Phase switch
    {
        AdviserPhase.GettingUp => GetUpAnimation,
        AdviserPhase.Talking or AdviserPhase.Idle => TalkAnimation,
        AdviserPhase.GettingDown => GetDownAnimation,
        _ => null
    };

    /// <summary>The frame to draw of that animation.</summary>
    public int Frame { get; private set; }

    /// <summary>What the figure is saying, or <see langword="null"/> when he is not. The balloon is drawn
    /// only while he is talking.</summary>
    public string? Speech => Phase == AdviserPhase.Talking ? _said : null;

    /// <summary>Advances the machine to <paramref name="now"/> given what (if anything) there is to say.</summary>
    public void Update(long now, string? current)
    {
        switch (Phase)
        {
            case AdviserPhase.Hidden:
                // He only gets up when there is something to say. A null while hidden leaves him
                // hidden.
                if (current is not null) Start(AdviserPhase.GettingUp, now);
                break;
            // The walk-on ends only once three whole frames have passed, 600 ms at 200 ms a frame.
            // Before that no case matches, so nothing changes and new speech waits until he is
            // standing.
            case AdviserPhase.GettingUp when Elapsed(now) >= UpDownFrames - 1:
                if (current is null) Start(AdviserPhase.GettingDown, now);
                else Talk(current, now);
                break;
            case AdviserPhase.Talking:
                // Idle holds the last talk frame, 44, because the frame update below never touches
                // Idle. The 7.5 s idle timer starts counting here.
                if (current is null) { Start(AdviserPhase.Idle, now); Frame = TalkFrames - 1; }
                else if (current != _said) Talk(current, now);
                break;
            case AdviserPhase.Idle:
                if (current is not null) Talk(current, now);
                else if (now - _phaseStart >= IdleMilliseconds) Start(AdviserPhase.GettingDown, now);
                break;
            case AdviserPhase.GettingDown:
                // Speech that arrives during the walk-off does not interrupt it. It is remembered,
                // and he turns round once the walk-off has finished.
                _upAgain |= current is not null;
                if (Elapsed(now) >= UpDownFrames - 1)
                {
                    if (_upAgain) { _upAgain = false; Start(AdviserPhase.GettingUp, now); }
                    else Phase = AdviserPhase.Hidden;
                }
                break;
        }

        // Frames count up from the phase start and stop at the last frame. For example, 1300 ms
        // into talking gives frame 6, and anything past 8.8 s stays on frame 44.
        if (Phase is AdviserPhase.GettingUp or AdviserPhase.GettingDown) Frame = (int)Math.Min(UpDownFrames - 1, Elapsed(now));
        else if (Phase == AdviserPhase.Talking) Frame = (int)Math.Min(TalkFrames - 1, Elapsed(now));
    }

    /// <summary>Puts him away, whatever he is doing.</summary>
    public void Hide(long now)
    {
        // A walk-off already under way is not restarted, so repeated hides do not make him
        // stutter.
        if (Phase is not (AdviserPhase.Hidden or AdviserPhase.GettingDown))
        {
            Start(AdviserPhase.GettingDown, now);
            Frame = 0;
        }
    }

    /// <summary>Whether the figure should be drawn at all.</summary>
    public bool IsUp => Phase is AdviserPhase.GettingUp or AdviserPhase.Talking or AdviserPhase.Idle;

    /// <summary>Forgets everything; used by the sandbox.</summary>
    public void Reset()
    {
        Phase = AdviserPhase.Hidden;
        _said = null;
        _upAgain = false;
        Frame = 0;
    }

    /// <summary>
    /// How wide the balloon is drawn, in contents pixels: about seven pixels a character, divided by
    /// three less the number of trailing slash characters (at least one), never wider than 420 and never
    /// narrower than 40.
    /// </summary>
    public static int BalloonWidth(string speech)
    {
        var text = speech.TrimEnd('/');
        // For example, 60 characters with no slash give 60 / 3 * 7 = 140. With one trailing slash
        // they give 60 / 2 * 7 = 210. "Hi//" gives 2 / 1 * 7 = 14, which is raised to 40. The
        // division is whole-number division and is done before multiplying.
        var characters = Math.Max(1, 3 - (speech.Length - text.Length));
        return Math.Clamp(text.Length / characters * 7, 40, 420);
    }

    private void Talk(string speech, long now)
    {
        _said = speech;
        Start(AdviserPhase.Talking, now);
    }

    private void Start(AdviserPhase phase, long now)
    {
        Phase = phase;
        _phaseStart = now;
        Frame = 0;
    }

    /// <summary>
    /// Whole frames only: 599 ms counts as 2 frames.
    /// </summary>
    private long Elapsed(long now) => (now - _phaseStart) / FrameMilliseconds;
}
