namespace BrileRel.Client.Ui;

/// <summary>
/// Where on the screen the adviser is, and what they are doing there.
/// </summary>
internal enum AdviserPhase
{
	/// <summary>Not on the screen at all.</summary>
	Hidden,

	/// <summary>Coming onto the screen.</summary>
	GettingUp,

	/// <summary>There is patter to play.</summary>
	Talking,

	/// <summary>Silent, but not leaving.</summary>
	Idle,

	/// <summary>Leaving the screen.</summary>
	GettingDown
}
