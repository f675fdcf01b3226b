/*
 * Moves a receptionist from meandering idly to staffing a desk. ReceptionDesks reserves the
 * receptionist and calls GoToDesk, and then Update walks them to the desk's secondary use tile,
 * steps them onto the desk tile and, one tick later, records them as the desk's receptionist while
 * clearing the reservation. Between those steps either the reservation or the receptionist id is
 * set, so the desk stays staffed throughout.
 */
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>
/// A receptionist staffing a reception desk.
/// </summary>
public sealed class ReceptionistBehaviour : HumanoidBehaviour
{
    private Meandering Meander { get; init; } = new();

    /// <inheritdoc/>
    public override BehaviourKind Kind => BehaviourKind.Receptionist;

    /// <summary>The phase the receptionist is in.</summary>
    public ReceptionistPhase Phase { get; private set; }

    /// <summary>The id of the reception desk being staffed, or 0.</summary>
    public int DeskId { get; private set; }

    internal void GoToDesk(Simulation simulation, Humanoid humanoid, RoomObject desk)
    {
        // Setting DeskId takes this receptionist out of the idle pool that CheckForNearbyStaff
        // searches, which only accepts DeskId 0.
        DeskId = desk.Id;
        Phase = ReceptionistPhase.WalkingToDesk;
        humanoid.WalkTo(simulation, ReceptionDesks.SecondaryUseTile(simulation, desk));
    }

    internal override void Update(Simulation simulation, Humanoid humanoid)
    {
        if (Phase == ReceptionistPhase.Idle)
        {
            Meander.Update(simulation, humanoid, 0, null);
            return;
        }

        Meander.Reset();

        // If the desk has gone, or no longer has desk state, the receptionist becomes idle and can
        // be reserved again.
        if (simulation.FindEntity(DeskId) is not RoomObject desk || desk.Desk == null)
        {
            DeskId = 0;
            Phase = ReceptionistPhase.Idle;
            return;
        }

        switch (Phase)
        {
            case ReceptionistPhase.WalkingToDesk:
                TilePosition position = ReceptionDesks.SecondaryUseTile(simulation, desk);
                // WalkTo is reissued each tick until the secondary use tile is reached.
                if (humanoid.Tile != position)
                {
                    if (!humanoid.WalkTo(simulation, position))
                    {
                        // Clearing the reservation makes the desk unstaffed again, so its next
                        // Update can reserve somebody else.
                        desk.Desk.ReservedForId = 0;
                        DeskId = 0;
                        Phase = ReceptionistPhase.Idle;
                    }

                    return;
                }

                Phase = ReceptionistPhase.SteppingIn;
                // Steps straight onto the desk tile without pathfinding.
                humanoid.RawStepTo(desk.Tile);
                break;
            case ReceptionistPhase.SteppingIn:
                // There is no case for Staffing, so a staffed receptionist stays at the desk until
                // the desk disappears.
                Phase = ReceptionistPhase.Staffing;
                desk.Desk.ReceptionistId = humanoid.Id;
                desk.Desk.ReservedForId = 0;
                break;
        }
    }

    /// <inheritdoc/>
    protected override void WriteState(SimWriter writer)
    {
        // The order here must match ReadState: phase byte, desk id, meander state.
        writer.WriteByte((byte)Phase);
        writer.WriteInt32(DeskId);
        Meander.Write(writer);
    }

    internal static ReceptionistBehaviour ReadState(SimReader reader)
    {
        return new ReceptionistBehaviour
        {
            Phase = (ReceptionistPhase)reader.ReadByte(),
            DeskId = reader.ReadInt32(),
            Meander = Meandering.Read(reader),
        };
    }
}
