using BrileRel.Sim.Entities;

namespace BrileRel.Client.Ui.Windows;

/// <summary>One row of the machine list. It holds the machine, its display name and whether it is
/// smoking. It also holds the id of the handyman it is assigned to, or zero when none is assigned, and
/// its strength, remaining condition and repair percentage.</summary>
internal sealed record MachineListEntry(
    RoomObject Machine,
    string Name,
    bool Smoking,
    int AssignedHandymanId,
    int Strength,
    int Remaining,
    int Percentage);
