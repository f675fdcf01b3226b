/*
 * Identifies each humanoid type by a fixed byte value, covering patients in several looks, staff,
 * the Vip, the Inspector and the grim reaper.
 */
namespace BrileRel.Sim.Entities
{
    /// <summary>
    /// The twenty-eight types of humanoid, numbered from one. The numbers are fixed.
    /// </summary>
    public enum HumanoidType : byte
    {
        /// <summary>
        /// Zero is left unused, so a default value names no type.
        /// </summary>
        StandardMalePatient = 1,
        StandardFemalePatient = 2,
        Doctor = 3,
        Nurse = 4,
        Handyman = 5,
        Receptionist = 6,
        StrippedMalePatient = 7,
        StrippedFemalePatient = 8,
        Vip = 9,
        Inspector = 10,
        /// <summary>
        /// The later stripped types take eleven to fourteen, after Vip and Inspector, instead of
        /// sitting beside seven and eight.
        /// </summary>
        StrippedMalePatient2 = 11,
        StrippedMalePatient3 = 12,
        StrippedFemalePatient2 = 13,
        StrippedFemalePatient3 = 14,
        Surgeon = 15,
        GownedMalePatient = 16,
        GownedFemalePatient = 17,
        SlackMalePatient = 18,
        SlackFemalePatient = 19,
        ChewbaccaPatient = 20,
        AlternateMalePatient = 21,
        AlienMalePatient = 22,
        AlienFemalePatient = 23,
        GrimReaper = 24,
        TransparentMalePatient = 25,
        TransparentFemalePatient = 26,
        InvisiblePatient = 27,
        ElvisPatient = 28,
    }
}
