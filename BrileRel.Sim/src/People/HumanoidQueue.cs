using System.Linq;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Pathfinding;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>A queue of humanoids waiting at a desk or at a room's door.</summary>
public sealed class HumanoidQueue(TilePosition position, TilePosition face, int maxSize)
{
    /// <summary>
    /// This bounds the member count read back by ReadCount when a queue is loaded.
    /// </summary>
    private const int MaxMembers = 65536;

    /// <summary>The most places any queue can grow to.</summary>
    public const int MaxMaxSize = 30;

    /// <summary>The farthest a seated patient's bench can be and still be kept.</summary>
    private const int BenchKeepDistance = 4;

    /// <summary>The farthest a standing patient walks to reach a free bench.</summary>
    private const int BenchMaxDistance = 10;

    /// <summary>
    /// These are entity ids, front first, kept in priority order and then in arrival order.
    /// </summary>
    private readonly List<int> _members = [];

    public TilePosition Position { get; } = position;

    public TilePosition Face { get; } = face;

    public int MaxSize { get; private set; } = maxSize;

    public IReadOnlyList<int> Members => _members;

    public int Count => _members.Count;

    /// <summary>
    /// ChangeMaxSize keeps MaxSize within 0 to MaxMaxSize (28 plus 5 gives 30). Shrinking it never
    /// drops members, so Count can exceed MaxSize and the queue stays full.
    /// </summary>
    public bool IsFull => _members.Count >= MaxSize;

    /// <summary>The entity at the front of the queue, or 0 when it is empty.</summary>
    public int Front => _members.Count > 0 ? _members[0] : 0;

    /// <summary>How many visitors are counted in the queue.</summary>
    public int VisitorCount { get; internal set; }

    public bool Contains(int id) => _members.Contains(id);

    /// <summary>Adds a humanoid behind everyone who goes before or with it, then rearranges the queue.</summary>
    internal void Push(Simulation simulation, Humanoid humanoid)
    {
        // The scan walks forward from the back and stops at the first member whose priority is not
        // greater than the newcomer's, so equals keep arrival order. For example, priorities
        // [3,4,6,6] with a newcomer of 4 insert at index 2.
        int priority = Priority(simulation, humanoid);
        int index = _members.Count;
        // An id that is missing or is not a humanoid ranks as 6, the same as an ordinary member.
        while (index > 0 && Priority(simulation, simulation.FindEntity(_members[index - 1]) as Humanoid) > priority)
        {
            index--;
        }

        _members.Insert(index, humanoid.Id);
        Arrange(simulation);
    }

    /// <summary>
    /// Lower goes first: VIPs and inspectors, then emergencies, then (with the queue-jump cheat) ill patients,
    /// then everyone else.
    /// </summary>
    private static int Priority(Simulation simulation, Humanoid? humanoid)
    {
        switch (humanoid?.Behaviour)
        {
            case VipBehaviour or InspectorBehaviour: return 3;
            case PatientBehaviour patient when patient.EmergencyIndex > 0: return 4;
            // Emergencies are matched by the earlier case, so this arm only sees non-emergency
            // patients.
            case PatientBehaviour patient when patient.Health < 100:
                // With queue jump an ill patient stands ahead of everyone but VIPs, inspectors and emergencies.
                if (humanoid!.HospitalPlayer >= 0 && humanoid.HospitalPlayer < simulation.Hospitals.Count
                    && (simulation.Hospitals[humanoid.HospitalPlayer].ActiveCheats & ToggleCheats.QueueJump) != 0)
                {
                    // A player index outside the hospital list never gets the cheat and falls
                    // through to 6.
                    return 5;
                }

                return 6;
            default: return 6;
        }
    }

    /// <summary>Makes the queue longer (or shorter).</summary>
    internal void ChangeMaxSize(int amount) => MaxSize = amount < 0
            ? Math.Max(0, MaxSize + amount)
            : Math.Min(MaxMaxSize, MaxSize + amount);

    internal int IndexOf(int id) => _members.IndexOf(id);

    /// <summary>Moves a member to another place in the queue; bad indices do nothing.</summary>
    internal void Move(Simulation simulation, int index, int newIndex)
    {
        if (index < 0 || index >= _members.Count
            || newIndex < 0 || newIndex >= _members.Count
            || index == newIndex)
        {
            return;
        }

        int id = _members[index];
        _members.RemoveAt(index);
        _members.Insert(newIndex, id);
        Arrange(simulation);
    }

    /// <summary>Removes the person at the front and gives everyone else a place.</summary>
    internal int Pop(Simulation simulation)
    {
        int id = _members[0];
        _members.RemoveAt(0);
        Arrange(simulation);
        return id;
    }

    /// <summary>Removes a member, if present, and closes the gap.</summary>
    internal bool Remove(Simulation simulation, int id)
    {
        if (!_members.Remove(id))
        {
            return false;
        }

        Arrange(simulation);
        return true;
    }

    /// <summary>Walks each member to their place, front first. Members that can't queue are left alone.</summary>
    internal void Arrange(Simulation simulation)
    {
        int benchThreshold = BenchThreshold(simulation);
        // Place counts standing tiles only. Seated and skipped members take no place, so the
        // standing members close up toward the front.
        int place = 0;
        for (int queueIndex = 0; queueIndex < _members.Count; queueIndex++)
        {
            if (simulation.FindEntity(_members[queueIndex]) is not Humanoid humanoid
                || humanoid.Behaviour is not IQueueMember queueMember)
            {
                continue;
            }

            if (humanoid.Behaviour is PatientBehaviour patient)
            {
                // The bench rule uses the index in the list, not the standing place, so skipped
                // members still count toward the threshold.
                if (TrySit(simulation, humanoid, patient, queueIndex >= benchThreshold))
                {
                    continue;
                }

                // A patient who is not seated is taken off any bench before being given a standing
                // tile.
                patient.LeaveBench(simulation, humanoid);
            }

            if (!simulation.Pathfinder.TryFindIdleTile(simulation.Map, Position, place, out TilePosition tile))
            {
                // A failed lookup still uses up the place, so the next member tries the following
                // tile instead of the same one.
                place++;
                continue;
            }

            // Face the place in front when there is one; otherwise the queue's own facing.
            TilePosition face = Face;
            // The tile ahead is looked up again here instead of being kept from the previous
            // member, which may have sat or been skipped.
            if (place > 0 && simulation.Pathfinder.TryFindIdleTile(simulation.Map, Position, place - 1, out TilePosition ahead))
            {
                face = ahead;
            }

            place++;
            queueMember.TakeQueuePlace(simulation, humanoid, tile, face);
        }
    }

    /// <summary>
    /// Seats a patient who is far enough down the queue. Returns whether they'll wait seated, so falsing means
    /// stand in the queue like the rest.
    /// </summary>
    private bool TrySit(Simulation simulation, Humanoid humanoid, PatientBehaviour patient, bool maySit)
    {
        // Only patients waiting in a reception or door queue may sit.
        if (!maySit || patient.DiseaseId == "alien_dna"
            || patient.Phase is not (PatientPhase.InReceptionQueue or PatientPhase.InDoorQueue)
            || (patient.BenchId == 0 && patient.IsSidetracked))
        {
            return false;
        }

        bool sitting = patient.BenchId != 0;

        // It's seated, and its seat is close enough to the front: nothing to do.
        if (sitting && patient.BenchDistance is >= 0 and <= BenchKeepDistance)
        {
            return true;
        }

        // A seated patient only moves to a bench within about two thirds of its walk back to the queue;
        // a standing one takes any bench within reach.
        int distance;
        if (sitting)
        {
            // The distance is measured from where the patient is stepping to the queue. If the
            // queue cannot be reached, the patient stays on the current bench.
            if (simulation.Pathfinder.FindDistance(simulation.Map, humanoid.StepTarget, Position) is not { } walking)
            {
                return true;
            }

            // This is two thirds of the walk rounded up, never below BenchKeepDistance. A walk of
            // 10 gives 7, and a walk of 3 gives 4.
            distance = Math.Max((2 * walking + 2) / 3, BenchKeepDistance);
        }
        else
        {
            distance = BenchMaxDistance;
        }

        if (FreeBench(simulation, distance) is (var bench, var benchDistance))
        {
            patient.GoToBench(simulation, humanoid, bench, benchDistance);
            return true;
        }

        // When no bench is found, a seated patient keeps their current bench and a standing one
        // stays standing.
        return sitting;
    }

    /// <summary>The free bench outside any room nearest the front of the queue, if one is within reach.</summary>
    private (RoomObject Bench, int Distance)? FreeBench(Simulation simulation, int distance)
    {
        (RoomObject Bench, int Distance)? best = null;
        foreach (RoomObject bench in simulation.Entities.OfType<RoomObject>())
        {
            // A bench claimed by any patient is skipped, including the seated patient's own, so a
            // move always goes to a different bench. The check scans every entity for each bench.
            if (bench.ObjectType != "bench" || bench.RoomId != 0 || bench.IsDestroyed
                || simulation.Entities.Any(occupant => occupant is Humanoid { Behaviour: PatientBehaviour patient } && patient.BenchId == bench.Id))
            {
                continue;
            }

            // Distance is measured from the queue's front tile to the bench's use tile. A bench
            // that cannot be reached is skipped.
            if (simulation.Pathfinder.FindDistance(simulation.Map, Position, RoomVisits.UseTile(simulation, bench)) is not int walking
                || walking > distance)
            {
                continue;
            }

            // The comparison is strict, so on equal distances the first bench in entity order
            // wins.
            if (best is not ({ } _, var bestDistance) || walking < bestDistance)
            {
                best = (bench, walking);
            }
        }

        return best;
    }

    /// <summary>From this far down the queue members may sit: fourth place at toilets and desks, anywhere otherwise.</summary>
    private int BenchThreshold(Simulation simulation)
    {
        // The first room or desk owning this queue decides. Index 3 is the fourth place. A queue
        // that no room or desk owns lets everyone sit.
        foreach (Entity entity in simulation.Entities)
        {
            if (entity is Room room && room.DoorQueue == this)
            {
                return room.RoomType == "toilets" ? 3 : 0;
            }

            if (entity is RoomObject deskObject && deskObject.Desk is { } desk && desk.Queue == this)
            {
                return 3;
            }
        }

        return 0;
    }


    /// <summary>
    /// The field order here must match Read: tiles, sizes, count, then ids.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteTile(Position);
        writer.WriteTile(Face);
        writer.WriteInt32(MaxSize);
        writer.WriteInt32(VisitorCount);

        writer.WriteInt32(_members.Count);
        foreach (int id in _members)
        {
            writer.WriteInt32(id);
        }
    }

    internal static HumanoidQueue Read(SimReader reader)
    {
        // Constructor arguments are evaluated before the initializer, so the read order is
        // position, face, MaxSize, then VisitorCount, which matches Write. Nothing is arranged on
        // load.
        var queue = new HumanoidQueue(reader.ReadTile(), reader.ReadTile(), reader.ReadInt32())
        {
            VisitorCount = reader.ReadInt32(),
        };

        int count = reader.ReadCount(MaxMembers);
        for (int index = 0; index < count; index++)
        {
            // Ids are not checked against entities here. Arrange and Priority skip those that are
            // not queueing humanoids.
            queue._members.Add(reader.ReadInt32());
        }

        return queue;
    }
}
