using BrileRel.Sim;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;

namespace BrileRel.Client.Audio;

/// <summary>
/// The happenings of the hospital that are sounds: the right-hand entrance door, and the
/// earthquake.
///
/// Both are changes between two simulation ticks, so the play back keeps what the last
/// tick looked like.
/// </summary>
internal sealed class WorldSounds
{
	private readonly Random _random;
	/// <summary>
	/// Door id to open state, as of the last tick.
	/// </summary>
	private Dictionary<int, bool> _doors = new();
	private bool _watching;
	private bool _shaking;
	private long _rumbleUntil;

	public WorldSounds(Random random)
	{
		_random = random;
	}

	/// <summary>Starts over: the next tick only takes note of the doors and the shake.</summary>
	public void Reset()
	{
		// Nothing plays on the first tick after this, since there is no earlier tick to compare
		// with.
		_watching = false;
	}

	public void Update(
		Simulation simulation,
		long now,
		bool paused,
		Action<string, TilePosition> playAt,
		Func<string, TimeSpan> play,
		Action<string> announce = null)
	{
		// Rebuilt every tick, so doors that are gone drop out.
		var doors = new Dictionary<int, bool>();

		foreach (var door in simulation.Entities.OfType<EntranceDoor>().Where(door => door.IsRight))
		{
			doors[door.Id] = door.IsOpen;

			// Only doors also seen last tick make a sound, so a new door is silent.
			if (_watching && _doors.TryGetValue(door.Id, out var before) && before != door.IsOpen)
			{
				playAt("eledoor2.wav", door.Tile);
			}
		}

		// A pause counts as no shake, so resuming mid-quake plays a report again.
		var shaking = !paused && simulation.Earthquakes.Shake != 0;

		// The first shudder also plays one of the quake reports - announced, where there
		// is an announcer. Skipped during a pause, with the shake.
		if (_watching && shaking && !_shaking)
		{
			// Next(1, 5) gives 1 to 4, so quake001.wav to quake004.wav.
			var report = $"quake00{_random.Next(1, 5)}.wav";

			if (announce != null)
			{
				announce(report);
			}
			else
			{
				play(report);
			}
		}

		// While the shake lasts the rumble plays again each time it ends - quake2.wav,
		// or quake.wav where that plays nothing.
		if (shaking && now >= _rumbleUntil)
		{
			var length = play("quake2.wav");

			if (length == TimeSpan.Zero)
			{
				length = play("quake.wav");
			}

			// At least 250 ms passes between tries, even when neither sound plays.
			_rumbleUntil = now + Math.Max(250, (long)length.TotalMilliseconds);
		}

		_watching = true;
		_doors = doors;
		_shaking = shaking;
	}
}
