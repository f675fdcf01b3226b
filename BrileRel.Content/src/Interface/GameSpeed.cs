namespace BrileRel.Content.Interface;
// order of speed dial buttons
public enum GameSpeed {
    /// <summary>
    /// Ordinal values are the button positions, so inserting a member shifts every later one.
    /// </summary>
    Pause,
    Slowest,
    Slower,
    Normal,
    MaxSpeed,
    AndThenSomeMore,
    Insane,
    SpeedUp,
}
