using BrileRel.Sim.Economy;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.People;

/// <summary>
/// The patient-need thresholds, keyed by difficulty: the waiting patience
/// (<c>leaveCount &gt; LEAVE_MAX</c>, with mood under <c>UNHAPPY</c> counting an
/// extra tick), bowel and nausea marks, drink and toilet moods, the litter drop
/// and random-litter rolls.
/// </summary>
public sealed record PatientNeedsRules(
    int LeaveMax,
    int Unhappy,
    int BowelFull,
    int BowelOverflows,
    int VomitLimit,
    int DrinkHappy,
    int ToiletHappy,
    int LitterDrop,
    int LitterRandom)
{
    public const int DefaultBowelFull = 50;
    public const int DefaultBowelOverflows = 80;
    public const int DefaultVomitLimit = 50;
    public const int DefaultDrinkHappy = 20;
    public const int DefaultToiletHappy = 20;
    public const int DefaultLitterDrop = 5;
    public const int DefaultLitterRandom = 100;

    /// <summary>
    /// Default uses the Medium thresholds.
    /// </summary>
    public static readonly PatientNeedsRules Default = ForDifficulty(Difficulty.Medium);

    /// <summary>The thresholds for a difficulty: patience 250 on easy, 100 on hard, 150 otherwise; easy patients turn unhappy lower.</summary>
    public static PatientNeedsRules ForDifficulty(Difficulty difficulty) => new(
        difficulty switch { Difficulty.Easy => 250, Difficulty.Hard => 100, _ => 150 },
        difficulty == Difficulty.Easy ? 30 : 50,
        DefaultBowelFull,
        DefaultBowelOverflows,
        DefaultVomitLimit,
        DefaultDrinkHappy,
        DefaultToiletHappy,
        DefaultLitterDrop,
        DefaultLitterRandom);

    /// <summary>
    /// The field order is the save format. Write and Read must list the fields in the same order,
    /// or loaded thresholds will shift into the wrong fields.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(LeaveMax);
        writer.WriteInt32(Unhappy);
        writer.WriteInt32(BowelFull);
        writer.WriteInt32(BowelOverflows);
        writer.WriteInt32(VomitLimit);
        writer.WriteInt32(DrinkHappy);
        writer.WriteInt32(ToiletHappy);
        writer.WriteInt32(LitterDrop);
        writer.WriteInt32(LitterRandom);
    }

    /// <summary>
    /// Reads in the order Write writes, which matches the record's positional parameters.
    /// </summary>
    internal static PatientNeedsRules Read(SimReader reader) => new(
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32(),
        reader.ReadInt32());
}
