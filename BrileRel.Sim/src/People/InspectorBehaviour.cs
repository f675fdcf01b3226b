/*
 * Drives an epidemic inspector's visit through four phases: seeking a reception desk, walking to
 * it, waiting in its queue, and leaving. Update advances the phase each tick.
 * HumanoidQueue.Arrange places the inspector through TakeQueuePlace, and the desk ends the wait
 * through OnSeenAtReception. Both that call and the no-desk case in SeekReception run the
 * inspection through Epidemics.InspectorArrived, then hand over to GoHome. From then on the
 * inspector only walks to HomeTile and despawns there.
 */
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>An epidemic inspector: visits a reception expecting to be seen, waits in that queue like anyone else, then leaves the hospital.</summary>
public sealed class InspectorBehaviour : HumanoidBehaviour, IQueueMember
{
    public override BehaviourKind Kind => BehaviourKind.Inspector;

    public InspectorPhase Phase { get; private set; }

    public int DeskId { get; private set; }

    /// <summary>
    /// The tile this inspector's queue place is on, set by TakeQueuePlace; Update only turns it to
    /// face QueueFace while it stands here.
    /// </summary>
    private TilePosition QueueTile { get; set; }

    private TilePosition QueueFace { get; set; }

    private TilePosition HomeTile { get; set; }

    public bool IsStandingInQueue(Humanoid humanoid) => !humanoid.IsMoving && humanoid.Tile == QueueTile;

    public void TakeQueuePlace(Simulation simulation, Humanoid humanoid, TilePosition tile, TilePosition face)
    {
        QueueFace = face;
        // Skipping when the place is unchanged and already reached or being walked to avoids
        // restarting the walk each time the queue is rearranged.
        if (QueueTile == tile && (humanoid.Tile == tile || humanoid.Destination == tile))
        {
            return;
        }

        QueueTile = tile;
        if (humanoid.Tile != tile || humanoid.IsMoving)
        {
            humanoid.WalkTo(simulation, tile);
        }
    }

    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        switch (Phase)
        {
            case InspectorPhase.SeekReception:
            // A walk that has stopped means the desk was reached or lost, so the approach is tried
            // again.
            case InspectorPhase.WalkingToReception when !humanoid.IsMoving:
                SeekReception(simulation, humanoid);
                break;
            case InspectorPhase.InReceptionQueue when humanoid.Tile == QueueTile:
                humanoid.FaceTowards(QueueFace);
                break;
            // A failed walk also despawns, so an inspector with no path home leaves where it
            // stands instead of staying stuck.
            case InspectorPhase.GoingHome when humanoid.Tile == HomeTile || !humanoid.WalkTo(simulation, HomeTile):
                humanoid.IsDespawning = true;
                break;
        }
    }

    /// <summary>The desk saw them: the inspection is made and they leave the hospital.</summary>
    internal void OnSeenAtReception(Simulation simulation, Humanoid humanoid)
    {
        // Clearing the desk first keeps GoHome from removing the inspector from a queue the desk
        // has already served.
        DeskId = 0;
        // The GoingHome check stops a second call from running the inspection twice.
        if (Phase == InspectorPhase.GoingHome)
        {
            return;
        }

        if (Hospital(simulation, humanoid) is { } hospital)
        {
            Epidemics.InspectorArrived(simulation, hospital);
        }

        GoHome(simulation, humanoid);
    }

    /// <summary>They will not queue again; they go to a spawn point and leave the map.</summary>
    internal void GoHome(Simulation simulation, Humanoid humanoid)
    {
        if (Phase == InspectorPhase.GoingHome)
        {
            return;
        }

        if (simulation.FindEntity(DeskId) is RoomObject desk && desk.Desk is { } state)
        {
            state.Queue.Remove(simulation, humanoid.Id);
        }

        DeskId = 0;
        Phase = InspectorPhase.GoingHome;

        // With no spawn point, or no way to one, they leave where they stand.
        var spawns = simulation.Arrivals.SpawnPointsOf(simulation.Map);
        // Example: with three spawn points, Random.Next(3) picks index 0, 1 or 2.
        HomeTile = spawns.Count > 0 ? spawns[simulation.Random.Next(spawns.Count)] : humanoid.Tile;
        if (!humanoid.WalkTo(simulation, HomeTile))
        {
            // Setting HomeTile to the current tile makes the next Update despawn the inspector at
            // once.
            HomeTile = humanoid.Tile;
        }
    }

    private void SeekReception(Simulation simulation, Humanoid humanoid)
    {
        DeskApproach approach = ReceptionDesks.Approach(simulation, humanoid, out int deskId);
        // A zero desk id leaves the one remembered from an earlier approach in place.
        if (deskId != 0)
        {
            DeskId = deskId;
        }

        switch (approach)
        {
            case DeskApproach.Joined:
                Phase = InspectorPhase.InReceptionQueue;
                break;
            case DeskApproach.Walking:
                Phase = InspectorPhase.WalkingToReception;
                break;
            // The inspection still counts when the hospital has no reception desk at all, and the
            // inspector then leaves.
            case DeskApproach.NoDesk when !ReceptionDesks.OfHospital(simulation, humanoid.HospitalPlayer, true).Any():
                if (Hospital(simulation, humanoid) is { } hospital)
                {
                    Epidemics.InspectorArrived(simulation, hospital);
                }

                GoHome(simulation, humanoid);
                break;
            default:
                // Any other result leaves the inspector seeking, so the next Update tries again.
                Phase = InspectorPhase.SeekReception;
                break;
        }
    }

    /// <summary>The humanoid's hospital, or null when its player has none.</summary>
    private static Hospital? Hospital(Simulation simulation, Humanoid humanoid)
    {
        // Guards the index into Hospitals, since a humanoid may have a player number without a
        // hospital.
        if (humanoid.HospitalPlayer < 0 || humanoid.HospitalPlayer >= simulation.Hospitals.Count)
        {
            return null;
        }

        return simulation.Hospitals[humanoid.HospitalPlayer];
    }


    protected override void WriteState(SimWriter writer)
    {
        // The field order here must match ReadState exactly.
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(DeskId);
        writer.WriteTile(QueueTile);
        writer.WriteTile(QueueFace);
        writer.WriteTile(HomeTile);
    }

    internal static InspectorBehaviour ReadState(SimReader reader)
    {
        byte phase = reader.ReadByte();
        // Bytes above 3 fall outside the four phases and are rejected.
        if (phase > 3)
        {
            throw new InvalidDataException($"Unknown inspector phase {phase}.");
        }

        return new InspectorBehaviour
        {
            Phase = (InspectorPhase)phase,
            DeskId = reader.ReadInt32(),
            QueueTile = reader.ReadTile(),
            QueueFace = reader.ReadTile(),
            HomeTile = reader.ReadTile(),
        };
    }
}
