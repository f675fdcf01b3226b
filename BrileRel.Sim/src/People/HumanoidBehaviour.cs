using BrileRel.Sim.Entities;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>
/// A humanoid's behaviour: the state machine that decides, tick by tick, what that humanoid does next. Patients
/// queue and get diagnosed; staff work.
/// </summary>
/// <remarks>
/// Serialisation is a pattern rather than an interface: each concrete behaviour writes and reads its own state
/// (<c>WriteState</c> and <c>ReadState</c>), exactly as rooms, objects and virus infections do. The simulation
/// does not enumerate them: it asks a <see cref="Humanoid"/> to write itself, and the humanoid writes its
/// behaviour.
/// </remarks>
public abstract class HumanoidBehaviour
{
    /// <summary>
    /// This byte is written ahead of every behaviour's state, and Read dispatches on it. Each
    /// kind's value must keep its meaning for existing saves to load.
    /// </summary>
    public abstract BehaviourKind Kind { get; }

    /// <summary>Decides what the humanoid does this tick.</summary>
    internal abstract void Update(Simulation simulation, Humanoid humanoid);

    /// <summary>
    /// The fields written here must be read back in the same order by the concrete type's static
    /// ReadState.
    /// </summary>
    protected abstract void WriteState(SimWriter writer);

    /// <summary>Appends a humanoid's behaviour to <paramref name="writer"/>; null behaviours are a single byte.</summary>
    internal static void Write(SimWriter writer, HumanoidBehaviour? behaviour)
    {
        // No behaviour is written as the None byte with nothing after it, so Read returns null
        // without reading further.
        writer.WriteByte((byte)(behaviour?.Kind ?? BehaviourKind.None));
        behaviour?.WriteState(writer);
    }

    /// <summary>Rebuilds the next humanoid's behaviour, dispatching on the byte written by <see cref="Write"/>.</summary>
    internal static HumanoidBehaviour? Read(SimReader reader)
    {
        // Any byte that is not a listed kind falls through to the default arm and throws
        // InvalidDataException.
        BehaviourKind kind = (BehaviourKind)reader.ReadByte();
        return kind switch
        {
            BehaviourKind.None => null,
            BehaviourKind.Patient => PatientBehaviour.ReadState(reader),
            BehaviourKind.Receptionist => ReceptionistBehaviour.ReadState(reader),
            BehaviourKind.Doctor => DoctorBehaviour.ReadState(reader),
            BehaviourKind.Nurse => NurseBehaviour.ReadState(reader),
            BehaviourKind.Leaving => LeavingBehaviour.ReadState(reader),
            BehaviourKind.Vip => VipBehaviour.ReadState(reader),
            BehaviourKind.Inspector => InspectorBehaviour.ReadState(reader),
            BehaviourKind.Handyman => HandymanBehaviour.ReadState(reader),
            BehaviourKind.Resting => RestingBehaviour.ReadState(reader),
            BehaviourKind.GrimReaper => GrimReaperBehaviour.ReadState(reader),
            _ => throw new InvalidDataException($"Unknown behaviour kind {(byte)kind}."),
        };
    }
}
