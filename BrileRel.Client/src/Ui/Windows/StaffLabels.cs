/*
 * Static helpers that turn simulation staff data into display strings, each localized through
 * UiText with an English fallback: which humanoids count as the player's staff, a name,
 * percentages, a doctor's role list and a line saying what the person is doing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileRel.Sim;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui.Windows;

internal static class StaffLabels
{
    /// <summary>
    /// Keeps humanoids that have a profile, belong to the given player, and are neither fired nor
    /// despawning; the order is whatever simulation.Entities yields.
    /// </summary>
    public static IEnumerable<Humanoid> Employed(Simulation simulation, int player) =>
        simulation.Entities.OfType<Humanoid>().Where(h => h.Profile is not null &&
            h.Employer == player && !h.IsFired && !h.IsDespawning);

    /// <summary>
    /// When host.Texts is null, the name is built from the staff class and entity id instead.
    /// </summary>
    public static string Name(IWindowHost host, Humanoid staff) =>
        host.Texts?.Staff.FullName(staff.Profile!) ?? UiText.Format(
            "brilerel.staff.unnamed", "%1% %2%", staff.Profile!.Class, staff.Id);

    /// <summary>
    /// Clamps to 0–1 before scaling, so -0.2 shows "0 %" and 0.456 becomes 45.6, rounded to "46 %";
    /// decimal Math.Round rounds halves to even, so 0.125 shows "12 %".
    /// </summary>
    public static string Percent(decimal fraction) => FormattableString.Invariant(
        $"{(int)Math.Round(Math.Clamp(fraction, 0m, 1m) * 100)} %");

    /// <summary>
    /// StaffScreen treats Skill as a 0–1000 scale (it divides by 1000m), so dividing by 10 shows
    /// 1000 as "100 %".
    /// </summary>
    public static string Skill(StaffProfile profile) => FormattableString.Invariant($"{profile.Skill / 10} %");

    public static string Abilities(StaffProfile profile)
    {
        // Only doctors get a role list; every other class gets an empty string.
        if (profile.Class != StaffClass.Doctor) return string.Empty;
        // Exactly one title comes first, and consultant wins over junior if both flags are set.
        var roles = new List<string> { profile.IsConsultant ? UiText.Get("staff_title.consultant", "Consultant") :
            profile.IsJunior ? UiText.Get("staff_title.junior", "Junior") : UiText.Get("staff_title.doctor", "Doctor") };
        if (profile.IsSurgeon) roles.Add(UiText.Get("brilerel.staff.surgeon_lower", "surgeon"));
        if (profile.IsPsychiatrist) roles.Add(UiText.Get("brilerel.staff.psychiatrist_lower", "psychiatrist"));
        if (profile.IsResearcher) roles.Add(UiText.Get("brilerel.staff.researcher_lower", "researcher"));
        return string.Join(", ", roles);
    }

    /// <summary>
    /// Room arms match only when RoomId is positive and resolves to a Room, so a doctor or nurse
    /// without a valid room falls through to "Wandering about", not "Idle"; "Idle" is only for a
    /// null behaviour.
    /// </summary>
    public static string Doing(Simulation simulation, Humanoid staff) => staff.Behaviour switch
    {
        DoctorBehaviour { RoomId: > 0 } doctor when simulation.FindEntity(doctor.RoomId) is Room room =>
            UiText.Format("brilerel.staff.working_in", "Working in the %1%",
                UiText.RoomName(simulation.Content, room.RoomType)),
        NurseBehaviour { RoomId: > 0 } nurse when simulation.FindEntity(nurse.RoomId) is Room room =>
            UiText.Format("brilerel.staff.working_in", "Working in the %1%",
                UiText.RoomName(simulation.Content, room.RoomType)),
        ReceptionistBehaviour => UiText.Get("brilerel.staff.at_reception", "At the reception desk"),
        HandymanBehaviour => UiText.Get("brilerel.staff.looking_for_work", "Looking for work"),
        LeavingBehaviour => UiText.Get("brilerel.staff.leaving", "Leaving"),
        null => UiText.Get("brilerel.staff.idle", "Idle"),
        _ => UiText.Get("dynamic_info.staff.actions.wandering", "Wandering about")
    };
}
