namespace BrileRel.Sim.Economy;

/// <summary>
///     How patients are allocated between hospitals: for how long they are
///     handed out in turn, and the weights used afterwards. The game defaults
///     are <see cref="Default"/>.
/// </summary>
public sealed record PatientAllocationRules(
    int Delay,
    int TotalReputation,
    int DiseaseReputation,
    int RandomChance)
{
    /// <summary>The game defaults.</summary>
    public const int DefaultDelay = 3;
    public const int DefaultTotalReputation = 1;
    public const int DefaultDiseaseReputation = 2;
    public const int DefaultRandomChance = 4;

    /// <summary>
    /// Delay is inclusive: with 3, months up to and including 3 are handed out in turn. InTurn uses
    /// int.MaxValue so every month qualifies.
    /// </summary>
    public static readonly PatientAllocationRules Default = new(
        DefaultDelay, DefaultTotalReputation, DefaultDiseaseReputation, DefaultRandomChance);

    /// <summary>Patients are handed out in turn for the whole game.</summary>
    public static readonly PatientAllocationRules InTurn = new(
        int.MaxValue, DefaultTotalReputation, DefaultDiseaseReputation, DefaultRandomChance);

    /// <summary>Whether patients are still handed out in turn in the given month of the game.</summary>
    public bool InTurnIn(int monthOfGame) => monthOfGame <= Delay;

    /// <summary>
    /// Must write fields in the order Read's constructor arguments take them.
    /// </summary>
    internal void Write(Serialization.SimWriter writer)
    {
        writer.WriteInt32(Delay);
        writer.WriteInt32(TotalReputation);
        writer.WriteInt32(DiseaseReputation);
        writer.WriteInt32(RandomChance);
    }

    internal static PatientAllocationRules Read(Serialization.SimReader reader)
        => new(reader.ReadInt32(), reader.ReadInt32(),
            reader.ReadInt32(), reader.ReadInt32());
}
