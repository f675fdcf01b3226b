using System;
using System.Collections.Generic;
using System.Linq;

using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;

namespace BrileRel.Sim.People;

/// <summary>
/// Daily feelings. Comfortable temperature raises a humanoid's happiness; anything else
/// slowly lowers it. Staff also react to the objects, room and litter they can see,
/// and patients record their health and may yawn.
/// </summary>
internal static class Feelings
{
	// Comfortable temperature range, as a fraction of the full temperature scale.
	private static readonly decimal MinComfort = 0.22m;
	private static readonly decimal MaxComfort = 0.36m;

	// How much happiness lowers per unit outside the comfortable range, per game day.
	private static readonly decimal DecreaseFactor = 0.1m;

	// How much happiness rises per game day when the humanoid is comfortable.
	private static readonly decimal ComfortHappiness = 0.005m;

	// Objects that cheer up staff who can see them, with the happiness each one adds per game day.
	private static readonly (string objectType, decimal strength)[] GoodObjects =
	{
		("extinguisher", 0.002m),
		("bin", 0.001m),
		("bookcase", 0.003m),
		("skeleton", 0.002m),
		("tv", 0.0005m)
	};

	// Boundaries e^(n + 0.5), used to round a natural logarithm to the nearest whole number.
	private static readonly decimal[] RoundedLogSteps =
	[
		1.6487212707001281m,
		4.4816890703380645m,
		12.182493960703473m,
		33.115451958692312m,
		90.017131300521814m,
		244.69193226422039m,
		665.14163304436181m,
		1808.0424144560632m,
		4914.7688402991344m,
		13359.726829661872m,
	];

	private static readonly ushort[] WindowTiles = [116, 117, 118, 119, 120, 121, 124, 125, 126, 127];

	private const int SightRange = 2;

	/// <summary>
	/// Only patients reach this step, and it runs before the early return, so a fall is still
	/// handled for patients going home, dying or despawning.
	/// </summary>
	internal static void OnEndDay(Simulation simulation, Humanoid humanoid)
	{
		if (humanoid.Behaviour is PatientBehaviour fallen)
		{
			fallen.OnEndDayFall();
		}

		if (humanoid.IsDespawning || humanoid.IsFired ||
			humanoid.Behaviour is PatientBehaviour { Phase: PatientPhase.GoingHome or PatientPhase.Dying })
		{
			return;
		}

		if (humanoid.Behaviour is PatientBehaviour patient)
		{
			// Only our own patients. A humanoid in someone else's hospital build is not ours.
			if (humanoid.HospitalPlayer >= 0)
			{
				OnEndDayPatient(simulation, humanoid, patient);
			}

			return;
		}

		// Staff always return in this branch, so only humanoids that are neither patients nor
		// employed staff reach the temperature step below.
		if (humanoid.Profile is not null && humanoid.Employer >= 0)
		{
			if (humanoid.Profile.Class != Staff.StaffClass.Receptionist)
			{
				OnEndDayStaff(simulation, humanoid, humanoid.Profile);
			}
			// There's no point in receptionists seeing the furnished floor plan since they don't look at it.
			return;
		}

		decimal ambient = simulation.Temperatures[humanoid.Tile.X, humanoid.Tile.Y] / 65535m;
		// Warmth is a running average, three quarters yesterday and one quarter today, so one hot
		// day only nudges it. For example, warmth 0.2 and ambient 0.4 give 0.25.
		humanoid.Warmth = humanoid.Warmth * 0.75m + ambient * 0.25m;

		// Only humanoids in a player's hospital feel the temperature.
		decimal temperatureDelta;
		// Warmth is still updated for humanoids outside any hospital; only the happiness change is
		// skipped.
		if (humanoid.HospitalPlayer < 0)
		{
			return;
		}

		decimal temperature = humanoid.Warmth;
		if (temperature < MinComfort)
		{
			// For example, warmth 0.12 is 0.10 below the range and costs 0.01 happiness.
			temperatureDelta = -DecreaseFactor * (MinComfort - temperature);
			// Being too hot or cold makes you unhappy very slowly.
			ChangeHappiness(simulation, humanoid, temperatureDelta);
		}
		else if (temperature > MaxComfort)
		{
			temperatureDelta = -DecreaseFactor * (temperature - MaxComfort);
			// Being too hot or cold makes you unhappy very slowly.
			ChangeHappiness(simulation, humanoid, temperatureDelta);
		}
		else
		{
			temperatureDelta = ComfortHappiness;
			ChangeHappiness(simulation, humanoid, temperatureDelta);
		}
	}

	private static void OnEndDayPatient(Simulation simulation, Humanoid humanoid, PatientBehaviour patient)
	{
		// Record today's health.
		patient.RecordHealth();

		// Patients may yawn at the end of the day.
		patient.MaybeYawn(simulation, humanoid);
	}

	private static RoomObject RandomEntry(Simulation simulation, List<RoomObject> objects)
	{
		// The list must not be empty. A single entry is returned without drawing a random number.
		if (objects.Count == 1)
		{
			return objects[0];
		}

		// The draw is in 1..Count, so subtracting one gives a valid index.
		int index = simulation.Random.NextInclusive(1, objects.Count) - 1;
		return objects[index];
	}

	internal static void ChangeHappiness(Simulation simulation, Humanoid humanoid, decimal amount)
	{
		// Receptionists and staff paid at least the maximum salary are always set to full
		// happiness, whatever the amount.
		if (humanoid.Profile is { } profile && (profile.Class == Staff.StaffClass.Receptionist || profile.Wage >= simulation.Rules.MaxSalary))
		{
			humanoid.Happiness = decimal.One;
			return;
		}

		// Happiness is kept within 0 to 1.
		humanoid.Happiness = Math.Clamp(humanoid.Happiness + amount, decimal.Zero, decimal.One);
	}

	private static void OnEndDayStaff(Simulation simulation, Humanoid humanoid, Staff.StaffProfile profile)
	{
		// Notable objects within 2 tiles inside the same room.
		// - Plants cheer up staff depending on how pleasing they are
		var plants = ObjectsInSight(simulation, humanoid, "plant");
		if (plants.Count > 0)
		{
			var plantRO = RandomEntry(simulation, plants);
			// A plant without plant data counts as factor 5. The change is zero at factor 3,
			// +0.002 at 5 and -0.003 at 0.
			int pleasingFactor = plantRO.Plant?.PleasingFactor ?? 5;
			ChangeHappiness(simulation, humanoid, -0.003m + pleasingFactor * 0.001m);
		}
		// - Certain objects cheer up other staff (walk through the room!)
		foreach ((string objectType, decimal strength) in GoodObjects)
		{
			var entries = ObjectsInSight(simulation, humanoid, objectType);
			// Every matching object in sight counts, so two bookcases add 0.006. With none the
			// change is zero.
			ChangeHappiness(simulation, humanoid, entries.Count * strength);
		}

		// Staff in an active room are cheered by its windows and by it being roomier
		// than its minimum size.
		int roomId = simulation.Map[humanoid.Tile.X, humanoid.Tile.Y].RoomId;
		// Room id 0 counts as no room, so staff outside a room get nothing here.
		if(roomId != 0 && simulation.FindEntity(roomId) is Room { IsActive: true } room)
		{
			ChangeHappiness(simulation, humanoid, RoomHappinessFactor(simulation, room));
		}

		// Each piece of litter a humanoid can see takes a little of their happiness away.
		SeeLitter(simulation, humanoid);
	}

	// Litter within sight in the same room lowers happiness; rubbish counts less than other litter.
	private static void SeeLitter(Simulation simulation, Humanoid humanoid)
	{
		LevelMap map = simulation.Map;
		int roomId = map[humanoid.Tile.X, humanoid.Tile.Y].RoomId;

		foreach (Entity entry in simulation.Entities)
		{
			if (entry is not Litter litter || litter.IsRemoved)
			{
				continue;
			}

			// Sight is a 5 by 5 square centred on the humanoid.
			if (Math.Abs(litter.Tile.X - humanoid.Tile.X) > SightRange ||
				Math.Abs(litter.Tile.Y - humanoid.Tile.Y) > SightRange)
			{
				continue;
			}

			// Bounds are checked before the tile is indexed.
			if (!map.Contains(litter.Tile.X, litter.Tile.Y) || map[litter.Tile.X, litter.Tile.Y].RoomId != roomId)
			{
				continue;
			}

			// Each piece of litter counts on its own; rubbish costs half as much.
			ChangeHappiness(simulation, humanoid, litter.IsRubbish ? -0.0002m : -0.0004m);
		}
	}

	internal static decimal RoomHappinessFactor(Simulation simulation, Room room)
	{
		LevelMap map = simulation.Map;

		// Windows
		int numberOfWindows = 0;
		// Right and Bottom are included in the scan.
		for (int x = room.Area.X; x <= room.Area.Right; x++)
		{
			for (int y = room.Area.Y; y <= room.Area.Bottom; y++)
			{
				if (!map.Contains(x, y))
				{
					continue;
				}

				// A tile counts once even if both its walls are windows.
				if (Array.IndexOf(WindowTiles, map[x, y].NorthWall) >= 0 || Array.IndexOf(WindowTiles, map[x, y].WestWall) >= 0)
				{
					numberOfWindows++;
				}
			}
		}

		decimal happiness = 0;
		if (numberOfWindows > 0)
		{
			if (room.RoomType == "staff_room")
			{
				// For example, 3 windows in a staff room count as 6, which rounds to log 2 and
				// adds 0.002.
				numberOfWindows *= 2;
			}
			happiness += RoundedLog(numberOfWindows) / 1000m;
		}

		// Workplace size
		RoomDefinition? definition = simulation.Content.FindRoom(room.RoomType);
		if (definition is not null && definition.MinimumSize > 0)
		{
			// Area over the minimum area. For example, a 6 by 6 room with minimum size 4 gives 36
			// / 16 = 2.25, which rounds to log 1 and adds 0.001.
			decimal size = (decimal)(room.Area.Width * room.Area.Height) / (definition.MinimumSize * definition.MinimumSize);
			if (size > decimal.One)
			{
				happiness += RoundedLog(size) / 1000m;
			}
		}

		return happiness;
	}

	private static int RoundedLog(decimal x)
	{
		int i = 0;
		// Counts the boundaries at or below x, so anything under 1.65 gives 0 and the result never
		// exceeds 10.
		while (i < RoundedLogSteps.Length && x >= RoundedLogSteps[i])
		{
			i++;
		}

		return i;
	}

	private static List<RoomObject> ObjectsInSight(Simulation simulation, Humanoid humanoid, string objectType)
	{
		LevelMap map = simulation.Map;

		int roomId = map[humanoid.Tile.X, humanoid.Tile.Y].RoomId;
		List<RoomObject> sightObjects = new();

		foreach (var entry in simulation.Entities)
		{
			if(entry is not RoomObject placed)
			{
				continue;
			}

			if (placed.ObjectType != objectType)
			{
				continue;
			}

			if (Math.Abs(placed.Tile.X - humanoid.Tile.X) > SightRange || Math.Abs(placed.Tile.Y - humanoid.Tile.Y) > SightRange)
			{
				continue;
			}

			if (!map.Contains(placed.Tile.X, placed.Tile.Y))
			{
				continue;
			}

			if (map[placed.Tile.X, placed.Tile.Y].RoomId != roomId)
			{
				continue;
			}

			sightObjects.Add(placed);
		}

		// Sort by position so that picking among the objects is deterministic.
		return sightObjects.OrderBy(placed => placed.Tile.X).ThenBy(placed => placed.Tile.Y).ToList();
	}
}
