using BrileRel.Sim;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Audio;

/// <summary>
/// Speaks a malfunctioning machine's call out - once, when it begins to break down rather than
/// for as long as it stands broken (the cue recurring every few seconds would drown everything
/// else).
/// </summary>
internal sealed class RepairAnnouncer
{
    // The handyman's call cues, by the machine's room type.
    private static readonly Dictionary<string, string> CallSounds =
            new(StringComparer.Ordinal)
            {
                ["blood_machine"] = "maint015.wav",
                ["cardiogram"] = "maint010.wav",
                ["decontamination"] = "maint012.wav",
                ["dna_fixer"] = "maint006.wav",
                ["electrolysis"] = "maint008.wav",
                ["fracture_clinic"] = "maint014.wav",
                ["hair_restoration"] = "maint007.wav",
                ["inflation"] = "maint013.wav",
                ["jelly_vat"] = "maint009.wav",
                ["slack_tongue"] = "maint004.wav",
                ["ultrascan"] = "maint016.wav",
                ["x_ray"] = "maint005.wav"
            };

    /// <summary>
    /// Null until the first Update; while null, the breaking machines are only noted and not
    /// announced.
    /// </summary>
    private HashSet<int>? _breaking;

    /// <summary>
    /// Restarts the count, after a save is loaded.
    /// </summary>
    public void Reset() => _breaking = null;

    /// <summary>
    /// Notes the machines on the <paramref name="player" />'s side that have begun to break down
    /// since the count was last looked at, and names their cues - the warning, and the handyman's
    /// call when the player employs one. The first count says nothing, or a load would call out
    /// every machine standing broken.
    /// </summary>
    public List<string> Update(Simulation simulation, int player)
    {
        var cues = new List<string>();
        var breaking = new HashSet<int>();
        foreach (var entity in simulation.Entities)
        {
            if (entity is not RoomObject { Machine: { IsBreaking: true }, IsDestroyed: false } machine)
                continue;

            // Machines in crashed rooms or rooms of another player are left out, so one that comes
            // back into the count while still breaking is announced again.
            if (simulation.FindEntity(machine.RoomId) is not Room { IsCrashed: false } room
                    || RoomVisits.Owner(simulation, room) != player)
                continue;

            breaking.Add(machine.Id);
            // Only machines absent from the last count are announced; one that stops breaking and
            // starts again is announced anew.
            if (_breaking == null || _breaking.Contains(machine.Id))
                continue;

            // The warning goes out even when the hospital has no handyman.
            cues.Add("machwarn.wav");
            // Calls are held back only while a quake is active and its warning timer is at zero.
            if (!simulation.Earthquakes.IsActive || simulation.Earthquakes.WarningTimer != 0)
            {
                // the handyman's cue, where the hospital has one for him
                if (HasHandyman(simulation, player)
                        && CallSounds.TryGetValue(room.RoomType, out var call))
                    cues.Add(call);
            }
        }

        // Replaced whole, so machines that no longer break drop out of the count.
        _breaking = breaking;
        return cues;
    }

    private static bool HasHandyman(Simulation simulation, int player)
        => simulation.Entities.Any(entity => entity is Humanoid
            { Profile.Class: StaffClass.Handyman, IsFired: false } staff
            && staff.Employer == player);
}
