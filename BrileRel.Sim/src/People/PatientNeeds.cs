using System.Linq;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Pathfinding;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim.People;

/// <summary>
/// Patients' needs, run every <see cref="ModifyFreq"/> hours: mood, warmth,
/// thirst, bowel pressure, nausea, and the room around them — radiator heat,
/// plants, benches, and litter on the floor.
/// </summary>
/// <remarks>
/// Each need is compared on a 0–100 point scale. <see cref="Mood"/> and
/// <see cref="Warmth"/> read the humanoid's stored ratios as points; bowel,
/// nausea and drink stock are counted in points directly.
/// </remarks>
public static class PatientNeeds
{
    /// <summary>
    /// The original's <c>modifyFreq</c>: the needs run on every hour count
    /// that divides by it.
    /// </summary>
    public const int ModifyFreq = 16;

    /// <summary>The original's <c>MAX_HEALTH</c>.</summary>
    public const int MaxHealth = 1_000;

    /// <summary>The original's 0–100 need scale.</summary>
    public const int MaxPoints = 100;

    /// <summary>The original's <c>THIRSTY</c>: under this much drink stock a waiting patient looks for a drinks machine.</summary>
    public const int Thirsty = 30;

    /// <summary>The original's <c>COLD</c>: under this and the room starts costing mood.</summary>
    public const int Cold = 20;

    /// <summary>
    /// The original's <c>HOT</c>: over it the room costs mood and adds nausea.
    /// </summary>
    public const int Hot = 80;

    /// <summary>The original's <c>WARM</c>: over it the patient's drink stock drains two points more.</summary>
    public const int Warm = 60;

    /// <summary>The original's <c>SHOWS_HEALTH</c>.</summary>
    public const int ShowsHealth = 101;

    /// <summary>The original's <c>FAILED_WALK</c>: a walk that found no destination still ages the patient's patience this much.</summary>
    public const int FailedWalk = 15;

    /// <summary>The health a spot action (vomiting, peeing) costs; littering is also one in this many passes.</summary>
    private const int SpotActionHealth = 10;

    /// <summary>The original's <c>afterVomit</c> reset of <c>patient.nausea</c>.</summary>
    private const int NauseaAfterVomit = 5;

    /// <summary>The original's <c>reach</c>: a radiator this close (in tiles) heats a patient's spot.</summary>
    private const int RadiatorReach = 8;

    /// <summary>The original's <c>RADIATOR_HEAT</c>: a room's radiators spread 1250 each, divided by the room's own area.</summary>
    private const int RoomRadiatorHeat = 1_250;

    /// <summary>
    /// How far (in tiles) a patient sees a plant.
    /// </summary>
    private const int PlantSight = 5;

    /// <summary>The original's <c>DIST_MACHINE</c>: how close a drinks machine must be to the waiting patient's own tile.</summary>
    private const int MachineDistance = 8;

    private const string RadiatorType = "radiator";

    private const string PlantType = "plant";

    private const string BenchType = "bench";

    private const string DrinksMachineType = "drinks_machine";

    /// <summary>
    /// The humanoid's happiness on the 0–100 point scale.
    /// </summary>
    public static int Mood(Humanoid humanoid) => (int)(humanoid.Happiness * MaxPoints);

    /// <summary>The humanoid's warmth on the 0–100 point scale.</summary>
    public static int Warmth(Humanoid humanoid) => (int)(humanoid.Warmth * MaxPoints);

    internal static void ChangeMood(Humanoid humanoid, int points)
    {
        // Mood is truncated to whole points before the change, so the stored ratio always snaps to
        // hundredths: a Happiness of 0.555 plus 1 point becomes 0.56.
        int mood = Math.Clamp(Mood(humanoid) + points, 0, MaxPoints);
        humanoid.Happiness = (decimal)mood / MaxPoints;
    }

    /// <summary>
    /// Takes an absolute point value, unlike ChangeMood, and clamps it to 0–100.
    /// </summary>
    private static void SetWarmth(Humanoid humanoid, int points)
    {
        int warmth = Math.Clamp(points, 0, MaxPoints);
        humanoid.Warmth = (decimal)warmth / MaxPoints;
    }

    /// <summary>
    /// The needs run every <see cref="ModifyFreq"/> hours, so the check is
    /// whether the hour count divides by it.
    /// </summary>
    internal static bool IsDue(long hours) => hours % ModifyFreq == 0;

    /// <summary>
    /// Runs only on due passes (see IsDue). The world snapshot is built once, so litter dropped or
    /// benches taken during this pass are not seen by later humanoids until the next pass.
    /// </summary>
    internal static void Modify(Simulation simulation)
    {
        World world = World.Of(simulation);
        // The entity list is copied first, so entities added or removed during the pass don't
        // disturb the loop.
        foreach (Humanoid humanoid in simulation.Entities.OfType<Humanoid>().ToList())
        {
            if (humanoid.Behaviour is PatientBehaviour patient && Takes(humanoid, patient))
            {
                Modify(simulation, world, humanoid, patient);
            }
            else if (humanoid is { Profile.Class: not StaffClass.Receptionist }
                and { IsFired: false, IsDespawning: false, IsLeavingForPoacher: false }
                && humanoid.Employer >= 0
                && humanoid.Employer < simulation.Hospitals.Count)
            {
                Tiredness.Modify(simulation, humanoid);
                ModifyStaff(simulation, world, humanoid);
                StaffEmployment.Modify(simulation, humanoid);
            }
        }
    }

    /// <summary>
    /// The staff half of the needs pass: a staff member moves one point
    /// toward their spot's warmth target every pass, exactly as patients do,
    /// and an uncomfortable temperature costs a little happiness.
    /// </summary>
    private static void ModifyStaff(Simulation simulation, World world, Humanoid humanoid)
    {
        LevelMap map = simulation.Map;
        int roomId = map[humanoid.Tile.X, humanoid.Tile.Y].RoomId;
        int warmth = Warmth(humanoid);
        int target = WarmthTarget(simulation, world, humanoid, roomId);
        // Math.Sign moves warmth by at most one point a pass: warmth 40 with a target of 55
        // becomes 41.
        SetWarmth(humanoid, warmth + Math.Sign(target - warmth));
        warmth = Warmth(humanoid);
        if (warmth > Hot || warmth < Cold)
            Feelings.ChangeHappiness(simulation, humanoid, -0.01m);
    }

    /// <summary>
    /// Which patients the needs pass visits: those belonging to a hospital,
    /// not despawning, and neither going home nor dying.
    /// </summary>
    private static bool Takes(Humanoid humanoid, PatientBehaviour patient) =>
        humanoid.HospitalPlayer >= 0
        && !humanoid.IsDespawning
        && patient.Phase is not (PatientPhase.GoingHome or PatientPhase.Dying);

    private static void Modify(Simulation simulation, World world, Humanoid humanoid, PatientBehaviour patient)
    {
        PatientNeedsRules rules = simulation.Rules.Needs;
        SimRandom random = simulation.Random;
        LevelMap map = simulation.Map;
        // RoomId 0 is the corridor. Litter, the spot actions and the corridor radiator formula
        // apply only there.
        int roomId = map[humanoid.Tile.X, humanoid.Tile.Y].RoomId;
        int warmth = Warmth(humanoid);
        int target = WarmthTarget(simulation, world, humanoid, roomId);
        SetWarmth(humanoid, warmth + Math.Sign(target - warmth));
        // Re-read after the step so the Warm and Hot checks use this pass's warmth.
        warmth = Warmth(humanoid);
        if (warmth > Warm)
            patient.DrinkStock = Math.Max(0, patient.DrinkStock - 2);

        int plants = world.PlantBalance(humanoid.Tile);
        if (plants != 0)
        {
            // Plants move mood by one point at most, whatever their count. A net of withered
            // plants raises nausea by one, because the sign is subtracted.
            ChangeMood(humanoid, Math.Sign(plants));
            patient.Nausea = Math.Max(0, patient.Nausea - Math.Sign(plants));
        }

        if (roomId == 0)
            SeeLitter(simulation, world, humanoid, patient);

        Epidemics.Spread(simulation, humanoid, patient);

        // The count from before this pass's increments is what ShowImpatience receives.
        int leaveCount = patient.LeaveCount;
        // Patience ages 1 a pass, plus 1 each for being unhappy, bowel full or thirsty, so up to
        // 4. At LeaveMax 150 that is past the limit after 38 passes.
        patient.LeaveCount++;
        patient.DrinkStock = Math.Max(0, patient.DrinkStock - 1);
        if (random.Next(3) == 0)
            patient.Bowel++;

        if (warmth > Hot)
        {
            ChangeMood(humanoid, -1);
            patient.Nausea++;
        }
        else if (warmth < Cold)
        {
            ChangeMood(humanoid, -1);
        }
        else
        {
            ChangeMood(humanoid, 1);
        }

        // Uses mood after this pass's heat, plant and litter changes.
        if (Mood(humanoid) < rules.Unhappy)
            patient.LeaveCount++;
        if (patient.Bowel > rules.BowelFull)
            patient.LeaveCount++;
        if (patient.DrinkStock < Thirsty)
            patient.LeaveCount++;
        // Only non-emergency, uncured patients lose health here, and health never goes below zero.
        if (patient.EmergencyIndex == 0 && !patient.IsCured)
            patient.Health = Math.Max(0, patient.Health - 1);

        // Costs mood only when the patient stands in a queue while its hospital has a free
        // corridor bench somewhere.
        if ((patient.Phase is PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue)
            && patient.BenchId == 0
            && world.HasFreeBench(humanoid.HospitalPlayer))
        {
            ChangeMood(humanoid, -1);
        }

        // The flags are set before the death check, so they hold even on the pass a patient is set
        // to die.
        patient.IsThirsty = patient.DrinkStock < Thirsty;
        patient.IsNeedingToilet = patient.Bowel > rules.BowelFull;
        patient.IsSad = Mood(humanoid) < rules.Unhappy;

        // The return means a dying patient neither takes corridor actions nor waits.
        if (patient.Health < 1 && !patient.IsCured)
        {
            patient.SetToDie();
            return;
        }

        if (roomId == 0 && !patient.IsSidetracked)
            InCorridor(simulation, world, humanoid, patient, rules);

        if (patient.IsWaitingForTurn)
        {
            WhileWaiting(simulation, world, humanoid, patient, rules);
            patient.ShowImpatience(humanoid, leaveCount, rules.LeaveMax);
        }
    }

    /// <summary>
    /// A corridor patient's spot actions: a nauseous patient may vomit, an
    /// overflowing bowel may pee, and a patient who has seen enough litter
    /// (or on a random roll) drops litter where it stands.
    /// </summary>
    private static void InCorridor(Simulation simulation, World world, Humanoid humanoid, PatientBehaviour patient, PatientNeedsRules rules)
    {
        SimRandom random = simulation.Random;
        PatientAnimations? animations = simulation.Content.FindPatientAnimations(humanoid.Type);
        // Only one spot action happens a pass, tried in the order vomit, pee, litter. Random draws
        // are taken only when the earlier conditions hold, so reordering them changes the random
        // sequence.
        if (patient.Nausea >= rules.VomitLimit
            && random.Next(5) == 0
            && animations?.Vomit is not null
            && patient.Vomit(simulation, humanoid))
        {
            patient.Health = Math.Max(0, patient.Health - SpotActionHealth);
            // Nausea drops to 5 rather than zero after vomiting.
            patient.Nausea = NauseaAfterVomit;
        }
        else if (patient.Bowel >= rules.BowelOverflows
            && random.Next(5) == 0
            && animations?.Pee is not null
            && patient.Pee(simulation, humanoid))
        {
            patient.Health = Math.Max(0, patient.Health - SpotActionHealth);
            patient.Bowel = 0;
        }
        else if ((patient.LitterCount > rules.LitterDrop
            || (rules.LitterRandom > 0 && random.Next(rules.LitterRandom) == 0))
            && random.Next(SpotActionHealth) == 0
            && Littering.Drop(simulation, humanoid))
        {
            patient.LitterCount = 0;
        }
    }

    /// <summary>
    /// A waiting patient's attentions: leave once past the patience limit,
    /// stock up from a drinks machine close by once thirsty, and head for
    /// the toilets once the bowel is past the full mark.
    /// </summary>
    private static void WhileWaiting(Simulation simulation, World world, Humanoid humanoid, PatientBehaviour patient, PatientNeedsRules rules)
    {
        // The patience check comes first and ends the pass for this patient.
        if (patient.LeaveCount > rules.LeaveMax)
        {
            patient.LeaveFedUpWaiting(simulation, humanoid);
            return;
        }

        // A patient already heading to a machine or busy with a spot action gets no new errand.
        if (patient.DrinksMachineId != 0 || patient.SpotAction != PatientSpotAction.None)
            return;

        // Drinks take priority over the toilet. Once a machine is found, the toilet is not tried
        // this pass, even if the walk failed.
        if (patient.DrinkStock < Thirsty && world.HasDrinksMachine)
        {
            RoomObject? machine = FindMachineNear(simulation, world, humanoid);
            if (machine is not null)
            {
                if (!patient.GoForDrink(simulation, humanoid, machine))
                    patient.LeaveCount += FailedWalk;
                return;
            }
        }

        if (patient.Bowel > rules.BowelFull && patient.GoingToToilet == ToiletVisit.No && patient.BenchId == 0)
        {
            if (!RoomVisits.HasRoom(simulation, humanoid.HospitalPlayer, "toilets"))
            {
                // Nowhere to go — stop asking.
                patient.GoingToToilet = ToiletVisit.NoToilets;
            }
            else if (!patient.GoToToilets(simulation, humanoid))
            {
                patient.LeaveCount += FailedWalk;
            }
        }
    }

    /// <summary>
    /// The drinks machine within <see cref="MachineDistance"/> tiles of the
    /// waiting patient, looked up in the level's set of drinks machines by
    /// the tiles the walker visits.
    /// </summary>
    private static RoomObject? FindMachineNear(Simulation simulation, World world, Humanoid humanoid)
    {
        RoomObject? found = null;
        ObjectVisitor.Visit(
            simulation.Map,
            humanoid.Tile,
            MachineDistance,
            tile => world.DrinksMachines.TryGetValue(tile, out found));
        return found;
    }

    /// <summary>
    /// The heat at <paramref name="humanoid"/>'s own tile: in the corridor,
    /// each corridor radiator within <see cref="RadiatorReach"/> tiles adds
    /// the hospital's radiator heat over its distance; in a room, the room's
    /// radiators spread 1250 each over its area. Capped at <see cref="MaxPoints"/>.
    /// </summary>
    internal static int WarmthTarget(Simulation simulation, World world, Humanoid humanoid, int roomId)
    {
        int hospital = humanoid.HospitalPlayer;
        // An index past the hospital list, or no radiator heat, gives a target of zero even with
        // radiators present.
        if (hospital >= simulation.Hospitals.Count)
            return 0;
        int heat = simulation.Hospitals[hospital].RadiatorHeat;
        if (heat <= 0)
            return 0;
        int target = 0;
        if (roomId != 0)
        {
            if (simulation.FindEntity(roomId) is Room room)
            {
                // Room example: 2 radiators in a 4×5 room give 2 * 1250 / 20 = 125, which is
                // capped to 100. A room entity that is missing, or has zero area, gives 0.
                int area = room.Area.Width * room.Area.Height;
                if (area > 0)
                    target = world.Radiators.Count(radiator => radiator.RoomId == roomId) * RoomRadiatorHeat / area;
            }
        }
        else
        {
            // The distance > 0 guard skips a radiator standing on the
            // patient's own tile.
            foreach ((TilePosition position, int radiatorRoomId) in world.Radiators)
            {
                int dx = Math.Abs(position.X - humanoid.Tile.X);
                int dy = Math.Abs(position.Y - humanoid.Tile.Y);
                // Reach is a square of ±8 tiles, but heat falls off with the Manhattan distance.
                // Only corridor radiators count. With heat 3, a radiator 2 tiles away adds 3 * 10
                // / 2 = 15.
                if (radiatorRoomId == 0 && dx + dy > 0 && dx <= RadiatorReach && dy <= RadiatorReach)
                    target += heat * 10 / (dx + dy);
            }
        }
        return Math.Min(target, MaxPoints);
    }

    /// <summary>
    /// The corridor "see floor" scan: every cardinal corridor tile and the
    /// tile itself holding litter lowers the patient's mood and raises nausea
    /// and the litter count by the litter's weight.
    /// </summary>
    private static void SeeLitter(Simulation simulation, World world, Humanoid humanoid, PatientBehaviour patient)
    {
        ReadOnlySpan<(int DX, int DY)> offsets = [(0, 0), (1, 0), (-1, 0), (0, 1), (0, -1)];
        foreach ((int dx, int dy) in offsets)
        {
            TilePosition position = new(humanoid.Tile.X + dx, humanoid.Tile.Y + dy);
            // Neighbours off the map or inside a room are not seen.
            if (!simulation.Map.Contains(position.X, position.Y) || simulation.Map[position.X, position.Y].RoomId != 0)
                continue;
            int weight = world.LitterAt(position);
            if (weight <= 0)
                continue;
            // Each litter tile costs its full weight in mood and adds the same to nausea and the
            // litter count.
            ChangeMood(humanoid, -weight);
            patient.Nausea += weight;
            patient.LitterCount += weight;
        }
    }

    /// <summary>
    /// Every level radiator, plant, bench, drinks machine, and litter tile
    /// the pass weighs, gathered afresh from the level's entities.
    /// </summary>
    internal sealed class World
    {
        public List<(TilePosition Tile, int RoomId)> Radiators { get; } = [];

        /// <summary>Every corridor plant tile and whether it is healthy.</summary>
        private readonly List<(TilePosition Tile, bool Healthy)> _plants = [];

        /// <summary>How strong the floor's litter there is (a vomit-inducing litter weighs 2).</summary>
        private readonly Dictionary<TilePosition, int> _litter = [];

        /// <summary>The level's drinks machines, keyed by their tile — the waiting check's eight-tile sweep reads them straight off this set rather than walking the ward's every object.</summary>
        public Dictionary<TilePosition, RoomObject> DrinksMachines { get; } = [];

        /// <summary>The hospital players owning a parcel with a free corridor bench.</summary>
        private readonly HashSet<int> _freeBenches = [];

        private World()
        {
        }

        public bool HasDrinksMachine => DrinksMachines.Count > 0;

        /// <summary>Walks the level's entities and derives the hospitals' free benches.</summary>
        public static World Of(Simulation simulation)
        {
            World world = new();
            LevelMap map = simulation.Map;

            HashSet<int> occupied = [];
            List<RoomObject> benches = [];
            foreach (Entity entity in simulation.Entities)
            {
                if (entity is RoomObject { IsDestroyed: false } obj)
                {
                    switch (obj.ObjectType)
                    {
                        case RadiatorType:
                            // An off-map radiator is filed as a corridor one.
                            world.Radiators.Add((obj.Tile, map.Contains(obj.Tile.X, obj.Tile.Y) ? map[obj.Tile.X, obj.Tile.Y].RoomId : 0));
                            break;
                        case PlantType when obj.RoomId == 0:
                            // A plant with no Plant state counts as healthy.
                            world._plants.Add((obj.Tile, obj.Plant is not { IsWithered: true }));
                            break;
                        case BenchType when obj.RoomId == 0:
                            benches.Add(obj);
                            break;
                        case DrinksMachineType:
                            // TryAdd keeps the first machine found on a tile.
                            world.DrinksMachines.TryAdd(obj.Tile, obj);
                            break;
                    }
                }
                else if (entity is Litter { IsRemoved: false } litter)
                {
                    int weight = litter.IsVomitInducing ? 2 : 1;
                    // Several litter entities on one tile keep the largest weight, not the sum.
                    world._litter[litter.Tile] = Math.Max(world._litter.GetValueOrDefault(litter.Tile), weight);
                }
                else if (entity is Humanoid { Behaviour: PatientBehaviour { BenchId: not 0 } seated })
                {
                    // A patient with a bench recorded holds that bench.
                    occupied.Add(seated.BenchId);
                }
            }

            foreach (RoomObject bench in benches)
            {
                if (occupied.Contains(bench.Id) || !map.Contains(bench.Tile.X, bench.Tile.Y))
                    continue;
                // Parcel owner 0 means unowned, and such benches are ignored. Owner n maps to
                // hospital player n - 1. Bench freedom is tracked per hospital, not per location.
                int owner = map.GetParcelOwner(map[bench.Tile.X, bench.Tile.Y].Parcel);
                if (owner > 0)
                    world._freeBenches.Add(owner - 1);
            }

            return world;
        }

        public int LitterAt(TilePosition tile) => _litter.GetValueOrDefault(tile);

        public bool HasFreeBench(int player) => _freeBenches.Contains(player);

        /// <summary>Healthy plants in sight minus withered ones in sight — positive mood, negative nausea.</summary>
        public int PlantBalance(TilePosition tile)
        {
            int balance = 0;
            foreach ((TilePosition position, bool healthy) in _plants)
            {
                // Sight is a square of ±5 tiles, 11 by 11, centred on the tile.
                if (Math.Abs(position.X - tile.X) <= PlantSight && Math.Abs(position.Y - tile.Y) <= PlantSight)
                    balance += healthy ? 1 : -1;
            }

            return balance;
        }
    }
}
