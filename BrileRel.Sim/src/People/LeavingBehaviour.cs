using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>Someone who is not going to be treated, walking back out of the hospital and despawning at the end.</summary>
public sealed class LeavingBehaviour(TilePosition homeTile) : HumanoidBehaviour
{
    public override BehaviourKind Kind => BehaviourKind.Leaving;

    public TilePosition HomeTile { get; private set; } = homeTile;

    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        // The humanoid waits until it stops. Stopping short of home starts a new walk.
        if (humanoid.IsMoving)
        {
            return;
        }

        // If home cannot be reached, the humanoid despawns where it stands, so it is never stuck
        // for good.
        if (humanoid.Tile == HomeTile || !humanoid.WalkTo(simulation, HomeTile))
        {
            humanoid.IsDespawning = true;
        }
    }


    /// <summary>
    /// Only the home tile is saved, so the walk restarts after a reload.
    /// </summary>
    protected override void WriteState(SimWriter writer) => writer.WriteTile(HomeTile);

    internal static LeavingBehaviour ReadState(SimReader reader) => new(reader.ReadTile());
}
