/*
 * Holds a fixed, case-sensitive table that maps each disease identifier to an ordered list of
 * (room type, score bonus) pairs, and answers two questions from it: which rooms are listed for a
 * disease, and how large a bonus one room adds. Rooms returns only the room names, in table order.
 * DiseaseCatalog calls Rooms while it builds its static All list, to fill each disease's
 * DiagnosisRooms, so editing a row here changes both the catalogued rooms and the bonuses. Bonus
 * scans the same row to pick one value. Table is private and is only read after the static
 * initializer builds it. A disease with no row, such as alien_dna, gets an empty room list and a
 * bonus of 0 for every room.
 */
namespace BrileRel.Sim.Diseases;

/// <summary>
/// Per-disease diagnosis-room score bonuses ported from <c>DIAG.CD2</c> sections.
/// </summary>
public static class DiagnosisBonuses
{
    /// <summary>
    /// Room types that host diagnosis for <paramref name="diseaseId"/>.
    /// </summary>
    public static IReadOnlyList<string> Rooms(string diseaseId)
    {
        // Every room in the disease's row is listed, whatever the sign of its bonus. For example,
        // "invisibility" yields scanner, blood_machine and x_ray in that order, and x_ray stays in
        // the list even though its bonus is -200. An identifier with no row yields an empty list
        // rather than null. Each call builds a new collection, so a caller cannot change the table
        // through the result. Matching is exact and ordinal, so "Invisibility" finds nothing. A
        // null diseaseId makes the dictionary lookup throw ArgumentNullException.
        return Table.TryGetValue(diseaseId, out var entries)
            ? [.. entries.Select(static entry => entry.RoomType)]
            : [];
    }

    /// <summary>
    /// Score bonus applied when a room of <paramref name="roomType"/> contributes to the diagnosis.
    /// </summary>
    public static int Bonus(string diseaseId, string roomType)
    {
        // The dictionary uses StringComparer.Ordinal, so the disease identifier must match
        // exactly, including case. An unknown identifier skips the loop and falls through to the
        // default of 0. A null diseaseId throws ArgumentNullException here, because Dictionary
        // rejects null keys.
        if (Table.TryGetValue(diseaseId, out var entries))
        {
            // Each row holds between two and eight pairs, so a linear scan is enough. Each pair is
            // deconstructed into its room name and bonus. The scan stops at the first entry whose
            // name matches, so if a row ever listed a room twice, only the earlier value would be
            // returned.
            foreach (var (type, bonus) in entries)
            {
                // The comparison is ordinal and case-sensitive, the same as the keys, so "X_Ray"
                // does not match "x_ray". A null roomType never equals a table entry, so it falls
                // through and yields 0 instead of throwing.
                if (string.Equals(type, roomType, StringComparison.Ordinal))
                {
                    // The stored value is returned unchanged, including negative values. Every
                    // bonus in the table is one of -400, -200, 0, 200 or 400. Worked example:
                    // Bonus("serious_radiation", "x_ray") reaches the sixth pair of that row and
                    // returns -400, while Bonus("serious_radiation", "blood_machine") returns 400.
                    return bonus;
                }
            }
        }

        // 0 covers three cases that the caller cannot tell apart: an unknown disease, a room
        // missing from the disease's row, and a listed room whose bonus is 0. For example,
        // Bonus("invisibility", "psych") and Bonus("invisibility", "scanner") both return 0, but
        // only scanner appears in Rooms("invisibility"). Use Rooms when you need to know whether a
        // room is listed at all.
        return 0;
    }

    // Room-type names mirror RoomTypeCatalog IDs.
    private static readonly Dictionary<string, (string RoomType, int Bonus)[]> Table
        = new(StringComparer.Ordinal)
        {
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_DiagGPBonuses
            ["bloaty_head"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Bloaty_Head_GP_Diagnosis
                    ("general_diag", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Bloaty_Head_Cardiogram_Diagnosis
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Bloaty_Head_Scanner_Diagnosis
                    ("scanner", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Bloaty_Head_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Bloaty_Head_Ward_Diagnosis
                    ("ward", 200),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_HairyitisBonuses
            ["hairyitis"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Hairyitis_Scanner_Diagnosis
                    ("scanner", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Hairyitis_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Hairyitis_Ward_Diagnosis
                    ("ward", 400),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_King_ComplexBonuses
            ["king_complex"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_King_Complex_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_King_Complex_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_King_Complex_Psychiatric_Diagnosis
                    ("psych", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_King_Complex_Ward_Diagnosis
                    ("ward", 200),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_InvisibilityBonuses
            ["invisibility"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Invisibility_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Invisibility_Blood_Machine_Diagnosis
                    ("blood_machine", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Invisibility_X_Ray_Diagnosis
                    ("x_ray", -200),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_RadiationBonuses
            ["serious_radiation"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_Radiation_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_Radiation_Cardiogram_Diagnosis
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_Radiation_Scanner_Diagnosis
                    ("scanner", -200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_Radiation_Ultrascan_Diagnosis
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_Radiation_Blood_Machine_Diagnosis
                    ("blood_machine", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_Radiation_X_Ray_Diagnosis
                    ("x_ray", -400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_Radiation_Psychiatric_Diagnosis
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Serious_Radiation_Ward_Diagnosis
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Slack_TongueBonuses
            ["slack_tongue"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Slack_Tongue_Cardiogram_Diagnosis
                    ("cardiogram", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Slack_Tongue_Scanner_Diagnosis
                    ("scanner", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Slack_Tongue_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Slack_Tongue_Psychiatric_Diag
                    ("psych", -200),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fractured_BonesBonuses
            ["fractured_bones"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fractured_Bones_Cardiogram_Diagnosis
                    ("cardiogram", -200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fractured_Bones_Scanner_Diagnosis
                    ("scanner", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fractured_Bones_X_Ray_Diag
                    ("x_ray", 400),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_BaldnessBonuses
            ["baldness"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Baldness_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Baldness_Blood_Machine_Diagnosis
                    ("blood_machine", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Baldness_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Baldness_Psychiatric_Diagnosis
                    ("psych", -200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Baldness_Ward_Diagnosis
                    ("ward", 200),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_ItchingBonuses
            ["discrete_itching"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_Itching_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_Itching_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_Itching_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_Itching_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_Itching_Blood_Machine_Diag
                    ("blood_machine", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_Itching_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_Itching_Psychiatric_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Discrete_Itching_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_JellyitisBonuses
            ["jellyitis"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Jellyitis_General_Diagnosis
                    ("general_diag", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Jellyitis_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Jellyitis_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Jellyitis_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Jellyitis_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Jellyitis_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Jellyitis_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Jellyitis_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_SleepingillnessBonuses
            ["sleeping_illness"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sleepingillness_General_Diag
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sleepingillness_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sleepingillness_Scanner_Diag
                    ("scanner", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sleepingillness_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sleepingillness_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sleepingillness_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sleepingillness_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sleepingillness_Ward_Diag
                    ("ward", 200),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_PregnantBonuses
            ["pregnant"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Pregnant_General_Diag
                    ("general_diag", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Pregnant_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Pregnant_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Pregnant_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Pregnant_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Pregnant_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Pregnant_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Pregnant_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Transparency_bonus
            ["transparency"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Transparency_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Transparency_Ward_Diagnosis
                    ("ward", 400),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_Bonus
            ["uncommon_cold"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_GP_Diagnosis
                    ("general_diag", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Uncommon_Cold_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_WindBonuses
            ["broken_wind"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Wind_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Wind_Cardiogram_Diagnosis
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Wind_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Wind_Ultrascan_Disgnosis
                    ("ultrascan", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Wind_Blood_Machine_Diagnosis
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Wind_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Wind_Psychiatric_Diagnosis
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Wind_Ward_Diagnosis
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Spare_RibsBonuses
            ["spare_ribs"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Spare_Ribs_Cardiogram_Diagnosis
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Spare_Ribs_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Spare_Ribs_Ultrascan_Diagnosis
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Spare_Ribs_Blood_Machine_Diagnosis
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Spare_Ribs_X_Ray_Diagnosis
                    ("x_ray", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Spare_Ribs_Psych_Diagnosis
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Spare_Ribs_Ward_Diagnosis
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_BeansBonuses
            ["kidney_beans"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_Beans_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_Beans_Cardiogram_Diagnosis
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_Beans_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_Beans_Ultrascan_Diagnosis
                    ("ultrascan", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_Beans_Blood_Machine_Diagnosis
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_Beans_X_Ray_Diagnosis
                    ("x_ray", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_Beans_Psych_Diagnosis
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Kidney_Beans_Ward_Diagnosis
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_HeartBonuses
            ["broken_heart"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Heart_GP_Diagnosis
                    ("general_diag", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Heart_Cardiogram_Diagnosis
                    ("cardiogram", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Heart_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Heart_Ultrascan_Diagnosis
                    ("ultrascan", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Heart_Blood_Machine_Diagnosis
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Heart_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Heart_Psychiatric_Diagnosis
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Broken_Heart_Ward_Diagnosis
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_NodulesBonuses
            ["ruptured_nodules"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_Nodules_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_Nodules_Cardiogram_Diagnosis
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_Nodules_Scanner_Diagnosis
                    ("scanner", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_Nodules_Ultrascan_Diagnosis
                    ("ultrascan", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_Nodules_Blood_Machine_Diagnosis
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_Nodules_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_Nodules_Psych_Diagnosis
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Ruptured_Nodules_Ward_Diagnosis
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_PersonalitiesBonuses
            ["tv_personalities"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_Personalities_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_Personalities_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_Personalities_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_Personalities_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_Personalities_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_Personalities_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_Personalities_Psych_Diag
                    ("psych", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_TV_Personalities_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Infectious_LaughterBonuses
            ["infectious_laughter"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Infectious_Laughter_Cardiogram_Diagnosis
                    ("cardiogram", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Infectious_Laughter_Scanner_Diagnosis
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Infectious_Laughter_Ultrascan_Diagnosis
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Infectious_Laughter_Blood_Machine_Diagnosis
                    ("blood_machine", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Infectious_Laughter_X_Ray_Diagnosis
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Infectious_Laughter_Psychiatric_Diagnosis
                    ("psych", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Infectious_Laughter_Ward_Diagnosis
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_AnkleBonuses
            ["corrugated_ankles"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_Ankle_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_Ankle_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_Ankle_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_Ankle_Ultrascan_Diag
                    ("ultrascan", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_Ankle_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_Ankle_X_Ray_Diag
                    ("x_ray", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_Ankle_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Corrugated_Ankle_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_NosehairBonuses
            ["chronic_nosehair"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_Nosehair_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_Nosehair_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_Nosehair_Scanner_Diag
                    ("scanner", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_Nosehair_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_Nosehair_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_Nosehair_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_Nosehair_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Chronic_Nosehair_Ward_Diag
                    ("ward", 200),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_SideburnsBonuses
            ["third_degree_sideburns"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_Sideburns_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_Sideburns_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_Sideburns_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_Sideburns_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_Sideburns_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_Sideburns_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_Sideburns_Psych_Diag
                    ("psych", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Third_Degree_Sideburns_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_BloodBonuses
            ["fake_blood"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_Blood_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_Blood_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_Blood_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_Blood_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_Blood_Blood_Diag
                    ("blood_machine", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_Blood_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_Blood_Psychiatric_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Fake_Blood_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_EjectionsBonuses
            ["gastric_ejections"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_Ejections_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_Ejections_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_Ejections_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_Ejections_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_Ejections_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_Ejections_Xray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_Ejections_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gastric_Ejections_Ward_Diag
                    ("ward", 400),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_SquitsBonuses
            ["the_squits"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_Squits_GP_Diagnosis
                    ("general_diag", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_Squits_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_Squits_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_Squits_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_Squits_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_Squits_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_Squits_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_The_Squits_Ward_Diag
                    ("ward", 200),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Iron_LungsBonuses
            ["iron_lungs"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Iron_Lungs_Cardiogram_Diagnosis
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Iron_Lungs_Scanner_Diagnosis
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Iron_Lungs_X_Ray_Diagnosis
                    ("x_ray", 400),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_PalmsBonuses
            ["sweaty_palms"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_Palms_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_Palms_Cardiogram_Diag
                    ("cardiogram", -400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_Palms_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_Palms_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_Palms_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_Palms_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_Palms_Psych_Diag
                    ("psych", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Sweaty_Palms_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_PilesBonuses
            ["heaped_piles"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_Piles_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_Piles_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_Piles_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_Piles_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_Piles_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_Piles_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_Piles_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Heaped_Piles_Ward_Diag
                    ("ward", 400),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_RotBonuses
            ["gut_rot"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_Rot_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_Rot_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_Rot_Scanner_Diag
                    ("scanner", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_Rot_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_Rot_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_Rot_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_Rot_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Gut_Rot_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_StonesBonuses
            ["golf_stones"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_Stones_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_Stones_Cardiogram_Diag
                    ("cardiogram", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_Stones_Scanner_Diag
                    ("scanner", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_Stones_Ultrascan_Diag
                    ("ultrascan", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_Stones_Blood_Diag
                    ("blood_machine", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_Stones_X_Ray_Diag
                    ("x_ray", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_Stones_Psych_Diag
                    ("psych", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Golf_Stones_Ward_Diag
                    ("ward", 0),
                ],
            // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_SwellingBonuses
            ["unexpected_swelling"] =
                [
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_Swelling_GP_Diagnosis
                    ("general_diag", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_Swelling_Cardiogram_Diag
                    ("cardiogram", -400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_Swelling_Scanner_Diag
                    ("scanner", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_Swelling_Ultrascan_Diag
                    ("ultrascan", 400),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_Swelling_Blood_Diag
                    ("blood_machine", 200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_Swelling_X_Ray_Diag
                    ("x_ray", 0),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_Swelling_Psych_Diag
                    ("psych", -200),
                    // Hospital/OpenHosp/LIFAC/DIAG.CD2Disease_Unexpected_Swelling_Ward_Diag
                    ("ward", 0),
                ],
        };
}
