/*
 * Holds one employee's class, skill, specialism flags, wage, looks and name data, plus training
 * points toward specialisms not yet held. CreateRandom, Create and Import set Skill and then let
 * ParseSkillLevel derive the junior and consultant flags. Read restores the stored flags exactly
 * as written. CreateRandom and Create compute the wage with FairWage, while Import and Read keep
 * the given wage. Training methods change Skill and the points array in place, and Write emits the
 * field order Read expects for current saves.
 */
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Staff;

/// <summary>
/// A hirable employee, plus derived skill flags.
/// </summary>
public sealed class StaffProfile
{
    public const int MaxSkill = 1000;
    public const int MinProcedureSkill = 30;

    /// <summary>
    /// Starts at 2. RandomiseLooks sets it to 4 for doctors drawn from the second look range, and
    /// Import can override it for doctors.
    /// </summary>
    public byte Layer5 { get; private set; } = 2;

    /// <summary>
    /// One point counter per Specialism, indexed by its integer value. A counter is reset to zero
    /// when its specialism is gained.
    /// </summary>
    private readonly int[] _specialismPoints = new int[3];

    public StaffProfile(StaffClass staffClass)
    {
        Class = staffClass;
    }

    public StaffClass Class { get; }
    public int NameSeed { get; private set; }
    public int AttentionToDetail { get; private set; }
    public int Skill { get; private set; }
    public bool IsPsychiatrist { get; private set; }
    public bool IsSurgeon { get; private set; }
    public bool IsResearcher { get; private set; }
    public bool IsJunior { get; private set; }
    public bool IsConsultant { get; private set; }

    /// <summary>
    /// A predefined name layout, if one has been assigned.
    /// </summary>
    public ImportedStaffName? ImportedName { get; private set; }

    public int Wage { get; internal set; }
    public int HairIndex { get; private set; }
    public int FaceIndex { get; private set; }
    public int ChinIndex { get; private set; }

    /// <summary>
    /// Uses the default training rules.
    /// </summary>
    public decimal SpecialismProgress(Specialism specialism)
        => SpecialismProgress(specialism, TrainingRules.Default);

    public decimal SpecialismProgress(Specialism specialism, TrainingRules rules)
    {
        ArgumentNullException.ThrowIfNull(rules);

        // A held specialism reports 1. Otherwise the result is points divided by threshold, capped
        // at 1, with the threshold floored at 1 so a zero threshold cannot divide by zero.
        // Example: 150 points against 600 gives 0.25.
        return Has(specialism) ? 1m : Math.Min(1m, _specialismPoints[(int)specialism] / (decimal)Math.Max(1, rules.Threshold(specialism)));
    }

    /// <summary>
    /// Clamps the fraction to 0..1, scales it and floors it; 0.3335 with threshold 600 gives 200.1,
    /// stored as 200.
    /// </summary>
    private static int ProgressToPoints(decimal progress, int threshold)
        => (int)decimal.Floor(decimal.Clamp(progress, 0m, 1m) * threshold);

    public int SpecialismPoints(Specialism specialism) => _specialismPoints[(int)specialism];

    /// <summary>
    /// Any value other than Surgeon or Psychiatrist maps to the researcher flag, matching the
    /// default branch in TrainSpecialism.
    /// </summary>
    public bool Has(Specialism specialism) => specialism switch
    {
        Specialism.Surgeon => IsSurgeon,
        Specialism.Psychiatrist => IsPsychiatrist,
        _ => IsResearcher,
    };

    /// <summary>
    /// Both training paths clamp into MinProcedureSkill..MaxSkill, so a Skill of 10 trained by 5
    /// becomes 30, and 1000 stays 1000.
    /// </summary>
    internal void TrainSkill(int amount) => Skill = Math.Clamp(Skill + amount, MinProcedureSkill, MaxSkill);

    internal void GainProcedureSkill() => Skill = Math.Clamp(Skill + 1, MinProcedureSkill, MaxSkill);

    /// <summary>
    /// Promotion moves a junior to regular, and a regular or consultant to consultant. Skill and
    /// Wage are left unchanged.
    /// </summary>
    internal void Promote()
    {
        if (IsJunior)
        {
            IsJunior = false;
        }
        else
        {
            IsConsultant = true;
        }
    }

    internal bool TrainSpecialism(Specialism specialism, int points, int threshold)
    {
        if (Has(specialism))
        {
            return false;
        }

        int index = (int)specialism;
        _specialismPoints[index] += points;
        // Completion needs points strictly above the threshold. With threshold 100, reaching
        // exactly 100 returns false, and 101 grants the specialism.
        if (_specialismPoints[index] <= threshold)
        {
            return false;
        }

        // Because points reset on completion, SpecialismPoints reads zero for a held specialism
        // while SpecialismProgress reports 1 through Has.
        _specialismPoints[index] = 0;
        switch (specialism)
        {
            case Specialism.Surgeon:
                IsSurgeon = true;
                break;
            case Specialism.Psychiatrist:
                IsPsychiatrist = true;
                break;
            default:
                IsResearcher = true;
                break;
        }

        return true;
    }

    /// <summary>
    /// Creates a randomly generated employee.
    /// </summary>
    public static StaffProfile CreateRandom(StaffClass staffClass, int month, StaffRules rules, SimRandom random, bool superDoctor = false)
    {
        StaffProfile profile = new(staffClass)
        {
            NameSeed = random.NextInclusive(1, 1009),
            AttentionToDetail = random.Next(MaxSkill)
        };
        profile.Randomise(month, rules, random, superDoctor);
        return profile;
    }

    /// <summary>
    /// Creates a specific employee.
    /// </summary>
    public static StaffProfile Create(StaffClass staffClass, int skill, StaffRules rules, SimRandom random, bool psychiatrist = false, bool surgeon = false, bool researcher = false)
    {
        // Create throws for a skill outside 0..MaxSkill instead of clamping it as Import does.
        ArgumentOutOfRangeException.ThrowIfNegative(skill);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(skill, MaxSkill);

        StaffProfile profile = new(staffClass)
        {
            NameSeed = random.NextInclusive(1, 1009),
            AttentionToDetail = random.Next(MaxSkill),
            IsPsychiatrist = psychiatrist,
            IsSurgeon = surgeon,
            IsResearcher = researcher,
            Skill = skill
        };
        profile.ParseSkillLevel(rules);
        profile.Wage = profile.FairWage(rules);
        profile.RandomiseLooks(random);
        return profile;
    }

    /// <summary>
    /// Restores a hireable candidate from imported save data.
    /// </summary>
    public static StaffProfile Import(
        StaffClass staffClass,
        int skill,
        int attentionToDetail,
        bool psychiatrist,
        bool surgeon,
        bool researcher,
        int wage,
        byte layer5,
        IReadOnlyList<int> specialismPoints,
        ImportedStaffName name,
        StaffRules rules,
        SimRandom random)
    {
        ArgumentNullException.ThrowIfNull(specialismPoints);

        StaffProfile profile = new(staffClass)
        {
            NameSeed = random.NextInclusive(1, 1009),
            AttentionToDetail = Math.Clamp(attentionToDetail, 0, 999),
            IsPsychiatrist = psychiatrist,
            IsSurgeon = surgeon,
            IsResearcher = researcher,
            Skill = Math.Clamp(skill, 0, MaxSkill),
            ImportedName = name
        };
        profile.ParseSkillLevel(rules);
        // The imported wage is kept rather than recomputed with FairWage, and a negative wage
        // becomes zero.
        profile.Wage = Math.Max(0, wage);
        profile.RandomiseLooks(random);

        // Layer5 is taken only for doctors and only when nonzero; otherwise the value set by
        // RandomiseLooks stays.
        if (staffClass == StaffClass.Doctor && layer5 != 0)
        {
            profile.Layer5 = layer5;
        }

        // Copies as many points as both arrays hold. Extra imported entries are ignored, missing
        // ones stay zero, and negative ones become zero.
        for (int index = 0; index < profile._specialismPoints.Length && index < specialismPoints.Count; index++)
        {
            profile._specialismPoints[index] = Math.Max(0, specialismPoints[index]);
        }

        return profile;
    }

    /// <summary>
    /// Calculates the fair wage for the employee.
    /// </summary>
    public int FairWage(StaffRules rules)
    {
        int minimum = rules.MinSalary(Class);
        // Uses integer division: minimum 60, Skill 505 and divisor 10 give 110.
        int fair = minimum + Skill / rules.SalaryAbilityDivisor;
        if (Class == StaffClass.Doctor)
        {
            // Each doctor flag adds its own SalaryAdd entry, and a doctor who is neither junior
            // nor consultant also gets SalaryAdd(4). Example: a surgeon consultant gets
            // SalaryAdd(5) plus SalaryAdd(7).
            fair += (IsJunior ? rules.SalaryAdd(3) : 0)
                + (IsSurgeon ? rules.SalaryAdd(5) : 0)
                + (IsPsychiatrist ? rules.SalaryAdd(6) : 0)
                + (IsConsultant ? rules.SalaryAdd(7) : 0)
                + (IsResearcher ? rules.SalaryAdd(8) : 0);
            if (!IsJunior && !IsConsultant)
            {
                fair += rules.SalaryAdd(4);
            }
        }

        // The result is floored at the class minimum, even if the additions sum below zero.
        return Math.Max(fair, minimum);
    }

    internal static StaffProfile Read(SimReader reader)
    {
        byte classId = reader.ReadByte();
        // Class bytes at or above StaffClasses.Count are rejected before the cast, so no undefined
        // class value is created.
        if (classId >= StaffClasses.Count)
        {
            throw new System.IO.InvalidDataException($"Unknown staff class {classId}.");
        }

        StaffProfile profile = new((StaffClass)classId)
        {
            NameSeed = reader.ReadInt32(),
            AttentionToDetail = reader.ReadInt32(),
            Skill = reader.ReadInt32(),
            IsPsychiatrist = reader.ReadBool(),
            IsSurgeon = reader.ReadBool(),
            IsResearcher = reader.ReadBool(),
            IsJunior = reader.ReadBool(),
            IsConsultant = reader.ReadBool(),
            Wage = reader.ReadInt32(),
            HairIndex = reader.ReadInt32(),
            FaceIndex = reader.ReadInt32(),
            ChinIndex = reader.ReadInt32(),
            Layer5 = reader.ReadByte()
        };
        // Version 0 uses the current layout, like versions 111 and above. Versions 70 to 110 hold
        // one discarded value followed by millionths, which are converted to points against the
        // default thresholds. Earlier versions store no points, leaving all counters at zero.
        if (reader.Version >= 111 || reader.Version == 0)
        {
            for (int index = 0; index < profile._specialismPoints.Length; index++)
            {
                profile._specialismPoints[index] = reader.ReadInt32();
            }
        }
        else if (reader.Version >= 70)
        {
            // Before version 111 training progress was stored as fractions in millionths.
            _ = reader.ReadInt32();
            for (int index = 0; index < profile._specialismPoints.Length; index++)
            {
                // Example: 500000 millionths is 0.5, which against a threshold of 600 becomes 300
                // points.
                profile._specialismPoints[index] = ProgressToPoints(reader.ReadInt32() / 1_000_000m, TrainingRules.Default.Threshold((Specialism)index));
            }
        }

        // Versions from 1 to 99 carry no name block, so ImportedName stays null.
        if (reader.Version >= 100 || reader.Version == 0)
        {
            // Version 100 added the predefined name layout.
            bool imported = reader.ReadBool();
            if (imported)
            {
                // The initial is stored as an Int32 and narrowed to char.
                char initial = (char)reader.ReadInt32();
                int nameStart = reader.ReadInt32();
                int nameEnd = reader.ReadInt32();
                int miscellaneousDescription = reader.ReadInt32();
                int characterDescription = reader.ReadInt32();
                profile.ImportedName = new ImportedStaffName(
                    initial,
                    nameStart,
                    nameEnd,
                    miscellaneousDescription,
                    characterDescription);
            }
        }

        return profile;
    }

    /// <summary>
    /// Always writes the layout that Read takes for version 0 or 111 and above. Any field change
    /// must be made in both methods in the same order.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteByte((byte)Class);
        writer.WriteInt32(NameSeed);
        writer.WriteInt32(AttentionToDetail);
        writer.WriteInt32(Skill);
        writer.WriteBool(IsPsychiatrist);
        writer.WriteBool(IsSurgeon);
        writer.WriteBool(IsResearcher);
        writer.WriteBool(IsJunior);
        writer.WriteBool(IsConsultant);
        writer.WriteInt32(Wage);
        writer.WriteInt32(HairIndex);
        writer.WriteInt32(FaceIndex);
        writer.WriteInt32(ChinIndex);
        writer.WriteByte(Layer5);
        foreach (int points in _specialismPoints)
        {
            writer.WriteInt32(points);
        }

        writer.WriteBool(ImportedName is not null);
        if (ImportedName is { } name)
        {
            writer.WriteInt32(name.Initial);
            writer.WriteInt32(name.NameStart);
            writer.WriteInt32(name.NameEnd);
            writer.WriteInt32(name.MiscDescription);
            writer.WriteInt32(name.CharacterDescription);
        }
    }

    private void Randomise(int month, StaffRules rules, SimRandom random, bool superDoctor)
    {
        // This first roll is the final skill for non-doctors and the position within the rank's
        // band for regular doctors.
        Skill = random.Next(MaxSkill);
        // Super doctors hold all three specialisms and draw Skill from ConsultantThreshold to
        // MaxSkill inclusive. The shared steps at the end then run again, so the final wage and
        // looks come from that second pass.
        if (Class == StaffClass.Doctor && superDoctor)
        {
            IsPsychiatrist = true;
            IsSurgeon = true;
            IsResearcher = true;
            Skill = random.NextInclusive(rules.ConsultantThreshold, MaxSkill);
            ParseSkillLevel(rules);
            Wage = FairWage(rules);
            RandomiseLooks(random);
        }
        else if (Class == StaffClass.Doctor)
        {
            IsPsychiatrist = OneIn(rules.LevelValue(month, level => level.ShrkRate), random);
            IsSurgeon = OneIn(rules.LevelValue(month, level => level.SurgRate), random);
            IsResearcher = OneIn(rules.LevelValue(month, level => level.RschRate), random);
            IsJunior = OneIn(rules.LevelValue(month, level => level.JrRate), random);
            // Consultant is only rolled for doctors who are not juniors.
            IsConsultant = !IsJunior && OneIn(rules.LevelValue(month, level => level.ConsRate), random);
            int doctorThreshold = rules.DoctorThreshold;
            int consultantThreshold = rules.ConsultantThreshold;
            if (IsJunior)
            {
                // Skill is rescaled into the band for the rolled rank. Example with thresholds 300
                // and 700 and a roll of 500: a junior gets 150, a consultant 850 and a regular
                // doctor 500.
                Skill = doctorThreshold * Skill / MaxSkill;
            }
            else if (IsConsultant)
            {
                Skill = consultantThreshold + (MaxSkill - consultantThreshold) * Skill / MaxSkill;
            }
            else
            {
                Skill = doctorThreshold + (consultantThreshold - doctorThreshold) * Skill / MaxSkill;
            }
        }

        // The wage is computed from the rolled flags before ParseSkillLevel re-derives them from
        // Skill.
        Wage = FairWage(rules);
        ParseSkillLevel(rules);
        RandomiseLooks(random);
    }

    private void ParseSkillLevel(StaffRules rules)
    {
        // Both bounds are inclusive: a Skill equal to DoctorThreshold is junior, and one equal to
        // ConsultantThreshold is consultant. This applies to every class, not just doctors.
        IsJunior = Skill <= rules.DoctorThreshold;
        IsConsultant = Skill >= rules.ConsultantThreshold;
    }

    private void RandomiseLooks(SimRandom random)
    {
        (int low, int high) = Class switch
        {
            StaffClass.Doctor => (0, 4),
            StaffClass.Nurse => (10, 12),
            StaffClass.Receptionist => (13, 14),
            _ => (15, 17),
        };
        // Doctors have an even chance of using the second range instead, which also sets Layer5 to
        // 4.
        if (Class == StaffClass.Doctor && random.Next(2) == 0)
        {
            low = 5;
            high = 9;
            Layer5 = 4;
        }

        // Hair, face and chin are drawn independently from the same inclusive range; Handyman and
        // any class not listed use the default range.
        HairIndex = random.NextInclusive(low, high);
        FaceIndex = random.NextInclusive(low, high);
        ChinIndex = random.NextInclusive(low, high);
    }

    /// <summary>
    /// Returns true when the roll is zero for a positive rate. A rate of zero or less gives false
    /// without drawing a number.
    /// </summary>
    static bool OneIn(int rate, SimRandom random) => rate > 0 && random.Next(rate) == 0;
}

/// <summary>
/// A predefined name layout.
/// </summary>
/// <param name="Initial">The displayed initial.</param>
/// <param name="NameStart">The first-name start index.</param>
/// <param name="NameEnd">The first-name end index.</param>
/// <param name="MiscDescription">The miscellaneous description index.</param>
/// <param name="CharacterDescription">The character description index.</param>
public readonly record struct ImportedStaffName(
    char Initial,
    int NameStart,
    int NameEnd,
    int MiscDescription,
    int CharacterDescription);
