using System;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>
/// The Grim Reaper. He climbs out of a hole opened near a dying patient, walks to a spot
/// beside the hole and waits for the patient, swipes, goes back down the hole, and the
/// hole closes over again.
/// </summary>
public sealed class GrimReaperBehaviour : HumanoidBehaviour
{
	/// <summary>
	/// Ticks the reaper stands after climbing out before he walks to his spot.
	/// </summary>
	private const int StandTicks = 40;

	private Direction _spawnFacing;
	private int _timer;

	public static readonly AnimationRef HoleIdle = new(1602, 6);
	public static readonly AnimationRef HoleClosing = new(2552, 7);
	public static readonly AnimationRef FallingIn = new(4560, 12);
	public static readonly AnimationRef Spawn = new(1660, 21);
	public static readonly AnimationRef Swipe = new(1670, 29);
	public static readonly AnimationRef Leave = new(1678, 7);

	public override BehaviourKind Kind => BehaviourKind.GrimReaper;

	public GrimReaperPhase Phase { get; private set; }

	public int PatientId { get; private set; }

	/// <summary>The open tile the grim reaper climbs out of.</summary>
	public TilePosition HoleTile { get; private set; }

	/// <summary>True when the hole runs along the Y axis, false when it runs along the X axis.</summary>
	public bool HoleEast { get; private set; }

	/// <summary>The tile the patient walks to beside the hole.</summary>
	public TilePosition PatientUseTile { get; private set; }

	/// <summary>The walkable spot in front of the hole the grim reaper stands on.</summary>
	public TilePosition UseTile { get; private set; }

	public long PhaseStart { get; private set; }

	private bool Mirror => !HoleEast;

	/// <summary>Opens a hole near the patient and spawns a grim reaper from it, or returns null when there is no room.</summary>
	internal static Humanoid? TrySpawn(Simulation simulation, Humanoid patient)
	{
		LevelMap map = simulation.Map;
		TilePosition use = patient.Tile;

		// Hole candidates, each with where the reaper stands, where he faces on spawning,
		// where the patient goes, and the spots he may spring out towards instead.
		var candidates = (new (bool east, TilePosition hole, (int, int) useOffset, Direction springFacing, (int, int) hardExitOffset, (Direction? facing, int x, int y)[] fallbackExits)[]
		{
			(false, new TilePosition(use.X, use.Y + 4), (1, 0), Direction.West, (-1, 0),
				[(Direction.East, -5, 2), (null, 0, 3)]),
			(true, new TilePosition(use.X + 4, use.Y), (0, 1), Direction.North, (0, -1), [(null, 3, 0)])
		});

		// Candidates are tried in order and the first that passes every check wins, so the hole
		// along Y + 4 is preferred.
		foreach (var row in candidates)
		{
			if (!map.Contains(row.hole.X, row.hole.Y))
			{
				continue;
			}

			// The nearest idle tile to the candidate becomes the hole.
			if (!simulation.Pathfinder.TryFindIdleTile(map, row.hole, 0, out TilePosition spawn))
			{
				continue;
			}

			// The hole and both neighbours along its axis must be in bounds, passable and outside
			// any room.
			if (!IsHoleFree(map, spawn, row.east))
			{
				continue;
			}

			TilePosition stand = new(spawn.X + row.useOffset.Item1, spawn.Y + row.useOffset.Item2);
			TilePosition hardExit = new(spawn.X + row.hardExitOffset.Item1, spawn.Y + row.hardExitOffset.Item2);

			// The patient must be able to reach their spot, and both spots must lie outside rooms.
			if (!map.Contains(stand.X, stand.Y) || !map.Contains(hardExit.X, hardExit.Y) ||
				!simulation.Pathfinder.FindDistance(map, use, hardExit).HasValue || map[hardExit.X, hardExit.Y].RoomId != 0 ||
				map[stand.X, stand.Y].RoomId != 0)
			{
				continue;
			}

			// The walk from the reaper's spot to the patient's spot must go around the hole.
			map[spawn.X, spawn.Y].Set(TileFlags.Passable, false);
			int? adjacent = simulation.Pathfinder.FindDistance(map, stand, hardExit);
			// The hole was confirmed passable above, so setting it passable again restores it.
			map[spawn.X, spawn.Y].Set(TileFlags.Passable, true);
			// With the hole blocked, the reaper's spot must be exactly 4 steps from the patient's.
			// Any other distance, or no path, rejects the candidate.
			if (adjacent != 4)
			{
				continue;
			}

			// Spring out at the reaper's spot, or at the first reachable fallback exit.
			TilePosition springAt = stand;
			Direction facing = row.springFacing;
			// Fallback exits are tried in order. One without a facing keeps the candidate's
			// facing.
			foreach ((Direction? fbOrNull, int fallbackX, int fallbackY) in row.fallbackExits)
			{
				TilePosition fallbackExit = new(spawn.X + fallbackX, spawn.Y + fallbackY);
				if (!map.Contains(fallbackExit.X, fallbackExit.Y) ||
					!simulation.Pathfinder.TryFindIdleTile(map, fallbackExit, 0, out TilePosition fallbackTile) ||
					map[fallbackTile.X, fallbackTile.Y].RoomId != 0 ||
					!simulation.Pathfinder.FindDistance(map, fallbackTile, stand).HasValue)
				{
					continue;
				}

				springAt = fallbackTile;
				facing = fbOrNull is { } fb ? fb : row.springFacing;
				break;
			}

			// Hole flags are set only once a candidate is accepted, so rejected candidates leave
			// the map unchanged.
			SetHoleFlags(map, spawn, row.east, true);
			Humanoid humanoid = simulation.AddEntity(id => new Humanoid(id, springAt, HumanoidType.GrimReaper));
			humanoid.Face(facing);
			humanoid.Behaviour = new GrimReaperBehaviour
			{
				PatientId = patient.Id,
				HoleTile = spawn,
				HoleEast = row.east,
				UseTile = stand,
				PatientUseTile = hardExit,
				_spawnFacing = facing,
				PhaseStart = simulation.Tick,
				_timer = Spawn.Length
			};
			humanoid.SetActionAnimation(simulation, Spawn, false, springAt, springAt);
			return humanoid;
		}

		return null;
	}

	private static bool IsHoleFree(LevelMap map, TilePosition hole, bool east)
	{
		foreach (int offset in new[] { -1, 0, 1 })
		{
			(int x, int y) = east ? (hole.X, hole.Y + offset) : (hole.X + offset, hole.Y);
			if (!map.Contains(x, y) || !map[x, y].Has(TileFlags.Passable) || map[x, y].RoomId != 0)
			{
				return false;
			}
		}

		return true;
	}

	/// <summary>While the hole is open, nothing can be built on it or beside it and nobody can walk on it.</summary>
	private static void SetHoleFlags(LevelMap map, TilePosition hole, bool east, bool present)
	{
		foreach (int offset in new[] { -1, 0, 1 })
		{
			(int x, int y) = east ? (hole.X, hole.Y + offset) : (hole.X + offset, hole.Y);
			map[x, y].Set(TileFlags.Buildable, !present);
			if (offset == 0)
			{
				map[x, y].Set(TileFlags.Passable, !present);
			}
		}
	}

	/// <summary>A patient stepped on the hole: swing, then climb back down.</summary>
	internal void PatientFell(Simulation simulation, Humanoid reaper)
	{
		Enter(simulation, reaper, GrimReaperPhase.Swiping);
	}

	internal override void Update(Simulation simulation, Humanoid humanoid)
	{
		switch (Phase)
		{
			case GrimReaperPhase.Spawning:
				if (--_timer <= 0)
				{
					humanoid.ClearActionAnimation();
					humanoid.Face(_spawnFacing);
					Enter(simulation, humanoid, GrimReaperPhase.Standing);
					_timer = StandTicks;
				}
				break;
			case GrimReaperPhase.Standing:
				if (--_timer <= 0)
				{
					Enter(simulation, humanoid, GrimReaperPhase.Walking);
					// If he already stands on his spot he does not walk, and the next tick finds
					// him not moving.
					if (humanoid.Tile != UseTile)
					{
						humanoid.WalkTo(simulation, UseTile);
					}
				}
				break;
			case GrimReaperPhase.Walking:
				if (!humanoid.IsMoving)
				{
					// He faces the patient's approach and tells the patient he is ready.
					humanoid.Face(Mirror ? Direction.West : Direction.North);
					Enter(simulation, humanoid, GrimReaperPhase.Waiting);
					// If the patient is gone or no longer a patient he swipes at once instead of
					// waiting.
					if (simulation.FindEntity(PatientId) is Humanoid patient && patient.Behaviour is PatientBehaviour behaviour)
					{
						behaviour.ReaperReady(patient);
					}
					else
					{
						Enter(simulation, humanoid, GrimReaperPhase.Swiping);
					}
				}
				break;
			case GrimReaperPhase.Waiting:
				// The patient is gone or being removed.
				if (simulation.FindEntity(PatientId) is not Humanoid { IsDespawning: false })
				{
					Enter(simulation, humanoid, GrimReaperPhase.Swiping);
				}
				break;
			case GrimReaperPhase.Swiping or GrimReaperPhase.Leaving:
				if (--_timer <= 0)
				{
					// This relies on the phase order: Swiping is followed by Leaving, and Leaving
					// by Closing.
					Enter(simulation, humanoid, (GrimReaperPhase)((byte)Phase + 1));
				}
				break;
			// The hole stays blocked and unbuildable until the closing timer runs out; only then
			// does the reaper despawn.
			default:
				if (--_timer <= 0)
				{
					// Hole closed over: the tile is a plain floor tile again.
					SetHoleFlags(simulation.Map, HoleTile, HoleEast, false);
					humanoid.IsDespawning = true;
				}
				break;
		}
	}

	/// <summary>
	/// PhaseStart is reset on every phase change. Only Swiping, Leaving and Closing set the timer
	/// here; Standing's timer is set by the caller after this call.
	/// </summary>
	private void Enter(Simulation simulation, Humanoid humanoid, GrimReaperPhase phase)
	{
		Phase = phase;
		PhaseStart = simulation.Tick;
		switch (phase)
		{
			case GrimReaperPhase.Swiping:
				humanoid.SetActionAnimation(simulation, Swipe, Mirror, humanoid.Tile, humanoid.Tile);
				_timer = Swipe.Length;
				break;
			case GrimReaperPhase.Leaving:
				humanoid.SetActionAnimation(simulation, Leave, Mirror, humanoid.Tile, humanoid.Tile);
				_timer = Leave.Length;
				break;
			case GrimReaperPhase.Closing:
				humanoid.ClearActionAnimation();
				_timer = HoleClosing.Length;
				break;
		}
	}

	/// <summary>
	/// The field order must match ReadState exactly.
	/// </summary>
	protected override void WriteState(SimWriter writer)
	{
		writer.WriteByte((byte)Phase);
		writer.WriteInt32(PatientId);
		writer.WriteTile(HoleTile);
		writer.WriteBool(HoleEast);
		writer.WriteTile(PatientUseTile);
		writer.WriteTile(UseTile);
		writer.WriteInt64(PhaseStart);
		writer.WriteByte((byte)_spawnFacing);
		writer.WriteInt32(_timer);
	}

	internal static GrimReaperBehaviour ReadState(SimReader reader)
	{
		byte rawPhase = reader.ReadByte();
		// Closing is the highest accepted phase; a larger byte fails the load.
		if (rawPhase > (byte)GrimReaperPhase.Closing)
		{
			throw new System.IO.InvalidDataException($"Unknown grim reaper phase {rawPhase}.");
		}

		GrimReaperBehaviour behaviour = new()
		{
			Phase = (GrimReaperPhase)rawPhase,
			PatientId = reader.ReadInt32(),
			HoleTile = reader.ReadTile(),
			HoleEast = reader.ReadBool(),
			PatientUseTile = reader.ReadTile(),
			UseTile = reader.ReadTile(),
			PhaseStart = reader.ReadInt64()
		};
		byte rawSpawnFacing = reader.ReadByte();
		// West is the highest accepted direction.
		if (rawSpawnFacing > (byte)Direction.West)
		{
			throw new System.IO.InvalidDataException($"Unknown direction {rawSpawnFacing}.");
		}

		behaviour._spawnFacing = (Direction)rawSpawnFacing;
		behaviour._timer = reader.ReadInt32();
		return behaviour;
	}
}
