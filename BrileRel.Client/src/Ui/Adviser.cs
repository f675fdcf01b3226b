namespace BrileRel.Client.Ui;

/// <summary>
/// What the adviser has to say: the line he is saying now, the lines waiting their turn, and
/// everything he has said this game. <see cref="AdviserFigure"/> walks on and off as
/// <see cref="Current"/> comes and goes.
/// </summary>
internal sealed class Adviser
{
    /// <summary>How long a line is said before the next one: the talk animation's 45 frames of
    /// <see cref="AdviserFigure.FrameMilliseconds"/>.</summary>
    public const long SpeechMilliseconds = 45 * AdviserFigure.FrameMilliseconds;

    private readonly Queue<string> _queue = new();
    private readonly List<string> _history = new();
    private long _since;
    private bool _stayUp;

    /// <summary>Whether the player lets the adviser speak (the options' switch).</summary>
    public bool IsEnabled { get; set; } = true;

    /// <summary>The line being said, or <see langword="null"/> when he is silent.</summary>
    public string? Current { get; private set; }

    /// <summary>How many lines wait behind <see cref="Current"/>.</summary>
    public int Queued => _queue.Count;

    /// <summary>Every line said since the last <see cref="Clear"/>, oldest first.</summary>
    public IReadOnlyList<string> History => _history;

    /// <summary>
    /// Says a line now, or after the lines already waiting.
    /// </summary>
    /// <param name="featureDisabled">Whether the player's switching the adviser off silences the
    /// line; answers to the player's own click pass <see langword="false"/> and are said anyway.</param>
    public void Say(string text, long now, bool featureDisabled = true)
    {
        if (featureDisabled && !IsEnabled) return;
        _history.Add(text);
        if (Current is null) Show(text, now);
        else _queue.Enqueue(text);
    }

    /// <summary>Says a line at once and keeps it up until <see cref="EndStayUp"/> or the next
    /// such line (the tutorial's steps).</summary>
    public void SayAndStay(string text, long now)
    {
        _history.Add(text);
        Show(text, now);
        _stayUp = true;
    }

    /// <summary>Lets a line kept up by <see cref="SayAndStay"/> go.</summary>
    public void EndStayUp()
    {
        if (!_stayUp) return;
        _stayUp = false;
        Current = null;
    }

    /// <summary>Moves on to the next waiting line, or falls silent when none waits.</summary>
    public void Next(long now)
    {
        _stayUp = false;
        Current = null;
        if (_queue.Count > 0) Show(_queue.Dequeue(), now);
    }

    /// <summary>Drops the line being said and every waiting one.</summary>
    public void DismissAll()
    {
        _queue.Clear();
        _stayUp = false;
        Current = null;
    }

    /// <summary>Forgets everything, the history too: a new game.</summary>
    public void Clear()
    {
        DismissAll();
        _history.Clear();
    }

    /// <summary>Ends a line once it has been said long enough, and starts the next.</summary>
    public void Update(long now)
    {
        if (Current is null ? _queue.Count > 0 : !_stayUp && now - _since >= SpeechMilliseconds) Next(now);
    }

    /// <summary>Deletes one line of the history.</summary>
    public void RemoveFromHistory(int index) => _history.RemoveAt(index);

    /// <summary>Deletes the whole history.</summary>
    public void ClearHistory() => _history.Clear();

    private void Show(string text, long now)
    {
        Current = text;
        _since = now;
    }
}
