/*
 * Chooses the single mood icon drawn above a humanoid's head and the pixel offset from its
 * animation anchor where that icon goes. Icon checks hover first: a hovered humanoid that is too
 * cold or too warm shows only the warmth icon. Otherwise each candidate mood is offered to the
 * local Raise helper with a priority, and the highest-priority active one wins. Patients and staff
 * (humanoids with a profile) have separate mood lists, and any other humanoid gets no icon.
 */
using BrileRel.Sim;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;

namespace BrileRel.Client.Maps;

/// <summary>The mood icon painted above a humanoid's head, at (x − 1, y − 96) from where its
/// animation frame is anchored.</summary>
internal static class HumanoidMoods
{
    public const int OffsetX = -1;
    public const int OffsetY = -96;

    /// <summary>The warmth icon shown while the humanoid is hovered: one when it is too cold,
    /// another when it is too warm, nothing in between.</summary>
    public static int? HoverIcon(Humanoid humanoid) =>
        humanoid.Behaviour is PatientBehaviour ? PatientNeeds.Warmth(humanoid) switch
        {
            < 20 => 3994,
            > 80 => 3988,
            _ => null,
        }
        : humanoid.Profile is not null ? humanoid.Warmth switch
        {
            < 22m / 100 => 3994,
            > 36m / 100 => 3988,
            _ => null,
        }
        : null;

    public static int? Icon(Simulation simulation, Humanoid humanoid, bool hovered = false, int queueRoomId = 0)
    {
        // HoverIcon judges patients by PatientNeeds.Warmth against 20 and 80, and staff by their
        // own Warmth against 0.22 and 0.36; between those bounds it returns null and the normal
        // moods below apply.
        if (hovered && HoverIcon(humanoid) is { } temperature)
            return temperature;

        // Priority starts at -1 so any active mood wins, even the thirst icon at priority 4. If no
        // mood is active it stays -1, and the method returns null.
        int icon = 0, priority = -1;
        // The comparison is strict, so a later mood with the same priority never replaces an
        // earlier one. The order of the Raise calls therefore breaks ties.
        void Raise(bool active, int animation, int moodPriority)
        {
            if (active && moodPriority > priority)
            {
                icon = animation;
                priority = moodPriority;
            }
        }

        if (humanoid.Behaviour is PatientBehaviour patient)
        {
            bool dying = patient.Phase == PatientPhase.Dying, leaving = patient.Phase == PatientPhase.GoingHome;
            Raise(dying, 4046, 60);
            Raise(leaving && patient.IsCured, 4048, 60);
            Raise(leaving && patient.HomeMood == PatientHomeMood.Exit, 4052, 60);
            Raise(leaving && patient.HomeMood == PatientHomeMood.SadMoney, 4018, 55);
            Raise(patient.EmergencyIndex != 0, 3914, 50);
            // Standing in the door queue of the given room.
            Raise(queueRoomId != 0 && simulation.FindEntity(queueRoomId) is Room { DoorQueue: { } queue }
                && queue.Contains(humanoid.Id), 4568, 70);
            // The hospital index is checked before the lookup so that a humanoid whose
            // HospitalPlayer is out of range is simply skipped.
            if (patient.IsInfected && humanoid.HospitalPlayer < simulation.Hospitals.Count
                && simulation.Hospitals[humanoid.HospitalPlayer].Epidemics.Current is { IsCoverUp: true })
            {
                // During a cover-up epidemic the glasses icon shows the vaccination state:
                // vaccinated, a nurse assigned, marked for vaccination, or none of these.
                int glasses = patient.IsVaccinated ? 4566
                    : patient.VaccinatingNurseId != 0 ? 4572
                    : patient.IsMarkedForVaccination ? 4570 : 4574;
                Raise(true, glasses, 55);
            }
            else if (patient.IsInfected && humanoid.HospitalPlayer < simulation.Hospitals.Count
                     && simulation.Hospitals[humanoid.HospitalPlayer].Epidemics.Future
                            .Any(future => future.CheatAlwaysShowMood && future.InfectedIds.Contains(humanoid.Id)))
                Raise(true, 4574, 55);

            // Health bar: one stage more for each 20 below 100; never once cured or while dying.
            if (!patient.IsCured && !dying && patient.Health < 101)
            {
                // For example, Health 35 gives stage 3, so icon 4006 at priority 44. That beats
                // sadness (40) but loses to an emergency (50). Health 100 still gives stage 0,
                // icon 4000 at priority 41.
                int stage = patient.Health < 20 ? 4 : patient.Health < 40 ? 3 : patient.Health < 60 ? 2 : patient.Health < 80 ? 1 : 0;
                Raise(true, 4000 + 2 * stage, 41 + stage);
            }

            Raise(patient.IsSad, 4578, 40);
            Raise(patient.Phase == PatientPhase.Waiting, 5006, 39);
            Raise(patient.IsNeedingToilet, 3996, 5);
            Raise(patient.IsThirsty, 3986, 4);
        }
        else if (humanoid.Profile is not null)
        {
            Raise(humanoid.IsFired, 4052, 60);
            Raise(humanoid.HasRaiseRequest, 4576, 40);
            Raise(humanoid.IsTiredMoodShown, 3990, 30);
            // The patient in the room this doctor or nurse works in.
            int roomId = humanoid.Behaviour switch
            {
                DoctorBehaviour doctor => doctor.RoomId,
                NurseBehaviour nurse => nurse.RoomId,
                _ => 0,
            };
            if (roomId != 0 && simulation.FindEntity(roomId) is Room room)
            {
                int patientId = room.PatientId;
                if (patientId != 0 && simulation.FindEntity(patientId) is Humanoid consulted
                    && consulted.Behaviour is PatientBehaviour treated)
                {
                    // Staff show this icon while the patient in their room is leaving it, except
                    // in toilets.
                    Raise(treated.Phase == PatientPhase.LeavingRoom && room.RoomType != "toilets", 4054, 20);
                    // In a GP room during the consultation, a finished diagnosis (priority 12)
                    // outranks an undiagnosed patient who will seek another room (priority 5).
                    if (room.RoomType == "gp" && treated.Phase == PatientPhase.UsingObject)
                    {
                        Raise(treated.IsDiagnosed, 4044, 12);
                        Raise(!treated.IsDiagnosed && treated.WillSeekRoom, 4020, 5);
                    }
                }
            }
        }

        return priority < 0 ? null : icon;
    }
}
