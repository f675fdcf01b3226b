using BrileRel.Sim.Serialization;
using BrileRel.Sim.Staff;

namespace BrileRel.Sim;

/// <summary>
/// The rules governing staff pay and the monthly staff table.
/// </summary>
public sealed class StaffRules
{
    /// <summary>
    /// The addition in the minimum salary for every level above the first.
    /// </summary>
    public const int FirstSalaryAdd = 3;

    /// <summary>
    /// The addition in the minimum salary for every level the staff is trained.
    /// </summary>
    public const int LastSalaryAdd = 8;

    /// <summary>
    /// The addition for doing the junior doctor job.
    /// </summary>
    public const int JuniorAdd = 3;

    /// <summary>
    /// The addition for learning to be a doctor.
    /// </summary>
    public const int DoctorAdd = 4;

    /// <summary>
    /// The addition for learning to be a surgeon.
    /// </summary>
    public const int SurgeonAdd = 5;

    /// <summary>
    /// The addition for learning to be a psychiatrist.
    /// </summary>
    public const int PsychiatristAdd = 6;

    /// <summary>
    /// The addition for being a consultant.
    /// </summary>
    public const int ConsultantAdd = 7;

    /// <summary>
    /// The addition for being a researcher.
    /// </summary>
    public const int ResearcherAdd = 8;

    /// <summary>
    /// This caps both the level table and the starting staff list, in the constructor and when
    /// reading. It also bounds the array that is allocated from a count stored in a save.
    /// </summary>
    private const int MaxLevels = 1024;

    private readonly int[] _minSalaries;
    private readonly int[] _salaryAdds;
    private readonly StaffLevel[] _levels;
    private readonly StartingStaff[] _startStaff;

    /// <summary>
    /// Gets the rules governing training, referral, and promotion.
    /// </summary>
    public TrainingRules Training { get; init; } = TrainingRules.Default;

    /// <summary>
    /// Gets the rules governing hiring and the money.
    /// </summary>
    public EmploymentRules Employment { get; init; } = EmploymentRules.Default;

    /// <summary>
    /// Initializes a new instance of the <see cref="StaffRules"/> class. The first level in the table
    /// must specify a value for every quantity.
    /// </summary>
    /// <param name="minSalaries">The minimum salary, by staff class. There must be
    /// <see cref="StaffClasses.Count"/> of these.</param>
    /// <param name="salaryAdds">The salary additions. There must be six of these.</param>
    /// <param name="salaryAbilityDivisor">The divisor of the skill advantage appearing in the salary.</param>
    /// <param name="doctorThreshold">The skill above which a trained member can be a doctor.</param>
    /// <param name="consultantThreshold">The skill at or above which a trained member can be a
    /// consultant.</param>
    /// <param name="levels">The monthly table, in chronological order.</param>
    /// <param name="startStaff">The staff at the start of a fresh hospital.</param>
    /// <exception cref="ArgumentException">A setting is invalid.</exception>
    public StaffRules(
        IReadOnlyList<int> minSalaries,
        IReadOnlyList<int> salaryAdds,
        int salaryAbilityDivisor,
        int doctorThreshold,
        int consultantThreshold,
        IReadOnlyList<StaffLevel> levels,
        IReadOnlyList<StartingStaff>? startStaff = null)
    {
        // MinSalary indexes this list by the class's integer value, so its length must equal the
        // class count.
        if (minSalaries.Count != StaffClasses.Count)
        {
            throw new ArgumentException($"There must be {StaffClasses.Count} minimum salaries.", nameof(minSalaries));
        }

        // SalaryAdd maps indexes FirstSalaryAdd to LastSalaryAdd (3 to 8) onto positions 0 to 5,
        // which is why exactly six are required.
        if (salaryAdds.Count != 6)
        {
            throw new ArgumentException("There must be 6 salary additions.", nameof(salaryAdds));
        }

        // This value is used as a divisor, so zero is rejected.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(salaryAbilityDivisor);
        if (levels.Count is 0 or > MaxLevels)
        {
            throw new ArgumentException($"There must be between 1 and {MaxLevels} staff levels.", nameof(levels));
        }

        // A complete first row guarantees that the backward scan in LevelValue always finds a
        // value.
        var first = levels[0];
        if (first is not { Doctors: not null, Nurses: not null, Handymen: not null, Receptionists: not null, ShrkRate: not null, SurgRate: not null, RschRate: not null, JrRate: not null, ConsRate: not null })
        {
            throw new ArgumentException("The first staff level must give every value.", nameof(levels));
        }

        // The inputs are copied into new arrays, so later changes to the caller's lists do not
        // alter these rules.
        _minSalaries = [.. minSalaries];
        _salaryAdds = [.. salaryAdds];
        SalaryAbilityDivisor = salaryAbilityDivisor;
        DoctorThreshold = doctorThreshold;
        ConsultantThreshold = consultantThreshold;
        _levels = [.. levels];
        _startStaff = [.. startStaff ?? []];
        if (_startStaff.Length > MaxLevels || _startStaff.Any(staff => staff.Skill is < 0 or > 1000))
        {
            throw new ArgumentException($"There must be at most {MaxLevels} starting staff, with skills from 0 to 1000.", nameof(startStaff));
        }
    }

    /// <summary>
    /// Gets the divisor of the skill advantage appearing in the salary.
    /// </summary>
    public int SalaryAbilityDivisor { get; }

    /// <summary>
    /// Gets the skill above which a trained member can be a doctor.
    /// </summary>
    public int DoctorThreshold { get; }

    /// <summary>
    /// Gets the skill at or above which a trained member can be a consultant.
    /// </summary>
    public int ConsultantThreshold { get; }

    /// <summary>
    /// Gets the monthly table, in chronological order.
    /// </summary>
    public IReadOnlyList<StaffLevel> Levels => _levels;

    /// <summary>
    /// Gets the staff at the start of a fresh hospital, in the order the staff list is given in.
    /// </summary>
    public IReadOnlyList<StartingStaff> StartStaff => _startStaff;

    /// <summary>
    /// Gets a copy of these rules with the minimum salaries and the salary additions made zero, for
    /// <c>nosalaryneeded</c>.
    /// </summary>
    /// <returns>The copy.</returns>
    public StaffRules WithoutSalaries() =>
        new(new int[StaffClasses.Count], new int[6], 1001, DoctorThreshold, ConsultantThreshold, _levels, _startStaff)
        {
            Training = Training,
            Employment = Employment,
        };

    /// <summary>
    /// Gets the default staff rules.
    /// </summary>
    public static StaffRules Default { get; } = new(
        [60, 75, 25, 20],
        [-30, 30, 40, 30, 100, 20],
        10,
        250,
        750,
        [new StaffLevel(0, 8, 8, 3, 2, 10, 10, 10, 5, 10)]);

    /// <summary>
    /// Gets the default staff rules with no money: the <c>nosalaryneeded</c> ones.
    /// </summary>
    public static StaffRules Free { get; } = Default.WithoutSalaries();

    /// <summary>
    /// Gets the minimum salary of a staff class.
    /// </summary>
    /// <param name="staffClass">The staff class.</param>
    /// <returns>The minimum salary.</returns>
    public int MinSalary(StaffClass staffClass) => _minSalaries[(int)staffClass];

    /// <summary>
    /// Gets a salary addition.
    /// </summary>
    /// <param name="index">The index into the list of additions, starting at <see cref="FirstSalaryAdd"/>.</param>
    /// <returns>The addition.</returns>
    public int SalaryAdd(int index) => _salaryAdds[index - FirstSalaryAdd];

    /// <summary>
    /// Gets the number of staff of a class in a month.
    /// </summary>
    /// <param name="staffClass">The staff class.</param>
    /// <param name="month">The month, counting from zero.</param>
    /// <returns>The number.</returns>
    public int AvailableCount(StaffClass staffClass, int month)
    {
        // Any class other than nurse, doctor or handyman reads the receptionist count.
        return staffClass switch
        {
            StaffClass.Nurse => LevelValue(month, static level => level.Nurses),
            StaffClass.Doctor => LevelValue(month, static level => level.Doctors),
            StaffClass.Handyman => LevelValue(month, static level => level.Handymen),
            _ => LevelValue(month, static level => level.Receptionists),
        };
    }

    /// <summary>
    /// Gets the value of a level quantity in a month, letting the last level that sets it apply.
    /// </summary>
    /// <param name="month">The month, counting from zero.</param>
    /// <param name="value">The getter.</param>
    /// <returns>The value.</returns>
    public int LevelValue(int month, Func<StaffLevel, int?> value)
    {
        // This finds the last row whose Month is at or before the given month, stopping at the
        // first later row. Months before row 0's Month still use row 0. For example, with rows at
        // months 0 and 6, month 4 gives row 0 and month 6 gives row 1.
        var index = 0;
        while (index + 1 < _levels.Length && _levels[index + 1].Month <= month)
        {
            index++;
        }

        // This walks back to the nearest row that sets the quantity. For example, if row 1 sets
        // only Nurses, Doctors at month 7 come from row 0.
        for (var i = index; i >= 0; i--)
        {
            if (value(_levels[i]) is { } found)
            {
                return found;
            }
        }

        throw new InvalidOperationException("Unreachable.");
    }

    /// <summary>
    /// The write order must mirror Read exactly. Minimum salaries and additions carry no count
    /// because Read takes their lengths from fixed sizes.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        foreach (var salary in _minSalaries) { writer.WriteInt32(salary); }

        foreach (var add in _salaryAdds) { writer.WriteInt32(add); }

        writer.WriteInt32(SalaryAbilityDivisor);
        writer.WriteInt32(DoctorThreshold);
        writer.WriteInt32(ConsultantThreshold);
        writer.WriteInt32(_levels.Length);
        foreach (var level in _levels)
        {
            writer.WriteInt32(level.Month);
            // A presence flag comes before each value, so carried-forward nulls survive a round
            // trip.
            WriteOptional(writer, level.Doctors);
            WriteOptional(writer, level.Nurses);
            WriteOptional(writer, level.Handymen);
            WriteOptional(writer, level.Receptionists);
            WriteOptional(writer, level.ShrkRate);
            WriteOptional(writer, level.SurgRate);
            WriteOptional(writer, level.RschRate);
            WriteOptional(writer, level.JrRate);
            WriteOptional(writer, level.ConsRate);
        }

        writer.WriteInt32(_startStaff.Length);
        foreach (var staff in _startStaff) { staff.Write(writer); }

        // These blocks come last because Read skips them for saves whose version lacks them.
        Training.Write(writer);
        Employment.Write(writer);
    }

    internal static StaffRules Read(SimReader reader)
    {
        // The count is not stored, so changing the number of staff classes changes the save
        // format.
        var minSalaries = new int[StaffClasses.Count];
        for (var i = 0; i < minSalaries.Length; i++) { minSalaries[i] = reader.ReadInt32(); }

        var salaryAdds = new int[6];
        for (var i = 0; i < salaryAdds.Length; i++) { salaryAdds[i] = reader.ReadInt32(); }

        var salaryAbilityDivisor = reader.ReadInt32();
        var doctorThreshold = reader.ReadInt32();
        var consultantThreshold = reader.ReadInt32();
        var levels = new StaffLevel[reader.ReadCount(MaxLevels)];
        for (var i = 0; i < levels.Length; i++)
        {
            levels[i] = new StaffLevel(
                reader.ReadInt32(),
                ReadOptional(reader),
                ReadOptional(reader),
                ReadOptional(reader),
                ReadOptional(reader),
                ReadOptional(reader),
                ReadOptional(reader),
                ReadOptional(reader),
                ReadOptional(reader),
                ReadOptional(reader));
        }

        var startStaff = new StartingStaff[reader.ReadCount(MaxLevels)];
        for (var i = 0; i < startStaff.Length; i++)
        {
            startStaff[i] = StartingStaff.Read(reader);
        }

        // Version 0 reads these blocks like current versions do. Versions from 1 to 69 have no
        // training block and get the defaults; likewise, versions below 109 get default employment
        // rules.
        var training = reader.Version is >= 70 or 0 ? TrainingRules.Read(reader) : TrainingRules.Default;
        var employment = reader.Version is >= 109 or 0 ? EmploymentRules.Read(reader) : EmploymentRules.Default;
        // The constructor's checks also validate loaded data. Its ArgumentException becomes
        // InvalidDataException, so callers see one exception type for bad saves.
        try
        {
            return new StaffRules(minSalaries, salaryAdds, salaryAbilityDivisor, doctorThreshold, consultantThreshold, levels, startStaff)
            {
                Training = training,
                Employment = employment,
            };
        }
        catch (ArgumentException ex)
        {
            throw new InvalidDataException("Invalid staff settings.", ex);
        }
    }

    private static void WriteOptional(SimWriter writer, int? value)
    {
        writer.WriteBool(value is not null);
        if (value is { } some)
        {
            writer.WriteInt32(some);
        }
    }

    /// <summary>
    /// This must match WriteOptional: a flag is read first, and a value follows only when the flag
    /// is set.
    /// </summary>
    private static int? ReadOptional(SimReader reader) => reader.ReadBool() ? reader.ReadInt32() : null;
}
