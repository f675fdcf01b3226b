namespace BrileRel.Client.Maps;

/// What one frame of the free-placement loop does, decided as one value.
/// A press places only when the game is running.
internal static class StaffPlacing
{
    public static StaffPlacingClick Click(bool candidateGone, bool left, bool right, bool paused)
    {
        // A vanished candidate cancels even while paused or with no click.
        if (candidateGone) return StaffPlacingClick.Cancel;
        if (!left && !right) return StaffPlacingClick.None;
        if (paused) return StaffPlacingClick.Paused;
        // Right wins when both buttons are pressed.
        return right ? StaffPlacingClick.Cancel : StaffPlacingClick.Place;
    }
}
