namespace BrileRel.Sim.Economy;

using System.IO;
using BrileRel.Sim.Serialization;

/// <summary>
///     One row of the network missions: what a hospital must achieve, and
///     within how many months once it has been given the task.
/// </summary>
/// <param name="Index">This mission's row, which is also its bit in the record of given rows.</param>
/// <param name="Criterion">What is judged.</param>
/// <param name="Value">The figure when the criterion asks for one; 0 when it asks for a state.</param>
/// <param name="TimeToDo">Months to spare from the receipt of the task.</param>
/// <param name="Month">The first month on which the row may be given.</param>
public readonly record struct NetMissionRule(
    int Index,
    NetCriterion Criterion,
    int Value,
    int Month,
    int TimeToDo)
{
    /// <summary>The highest row number, i.e. 20 bits of the record of given rows.</summary>
    public const int MaxIndex = 19;

    /// <summary>
    /// This relies on the enum order: the criteria between Cures and Reputation ask for a figure,
    /// so a criterion added inside that range also counts as one.
    /// </summary>
    public bool HasValue => Criterion is >= NetCriterion.Cures and <= NetCriterion.Reputation;

    /// <summary>
    /// Must write fields in the order Read takes them: Index, Criterion as one byte, then Value,
    /// Month and TimeToDo.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Index);
        writer.WriteByte((byte)Criterion);
        writer.WriteInt32(Value);
        writer.WriteInt32(Month);
        writer.WriteInt32(TimeToDo);
    }

    internal static NetMissionRule Read(SimReader reader)
    {
        var index = reader.ReadInt32();
        var criterion = reader.ReadByte();
        // The index is used as a shift into GivenRows, so a row outside 0..19 would fall outside
        // the 20 bits kept for rows. A negative index would land on bit 31, because C# masks an
        // int shift count to five bits.
        if (index is < 0 or > MaxIndex)
        {
            throw new InvalidDataException($"Network mission row {index} is out of range.");
        }

        // An unknown criterion is a damaged save rather than something to carry on with.
        if (criterion is < (byte)NetCriterion.Emergency or > (byte)NetCriterion.NotLowestMoney)
        {
            throw new InvalidDataException($"Unknown network mission {criterion}.");
        }

        // Arguments are evaluated left to right, so the three reads fill Value, Month and TimeToDo
        // in the order Write put them.
        return new NetMissionRule(index, (NetCriterion)criterion,
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
    }
}

/// <summary>
///     Whether each hospital passed when a mission was judged, in the same
///     order as Simulation.Hospitals.
/// </summary>
public sealed record NetMissionResult(
    int Index,
    NetCriterion Criterion,
    int Month,
    IReadOnlyList<bool?> Passed)
{
    /// <summary>True when no hospital passed.</summary>
    public bool AllFailed => Passed.All(passed => passed != true);

    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Index);
        writer.WriteByte((byte)Criterion);
        writer.WriteInt32(Month);

        // The count comes first so Read can size the array before reading one byte per hospital.
        writer.WriteInt32(Passed.Count);
        foreach (var passed in Passed)
        {
            // 0 is "not judged", 1 failed, 2 passed.
            writer.WriteByte(passed switch
            {
                null => (byte)0,
                false => (byte)1,
                true => (byte)2,
            });
        }
    }

    internal static NetMissionResult Read(SimReader reader, int players)
    {
        var index = reader.ReadInt32();
        var criterion = (NetCriterion)reader.ReadByte();
        var month = reader.ReadInt32();
        // The array length comes from the save, not from the current number of hospitals.
        var passed = new bool?[reader.ReadCount(players)];
        for (var i = 0; i < passed.Length; i++)
        {
            // These codes must match the ones Write uses.
            passed[i] = reader.ReadByte() switch
            {
                0 => null,
                1 => false,
                2 => true,
                var code => throw new InvalidDataException($"Unknown mission result {code}."),
            };
        }

        return new NetMissionResult(index, criterion, month, passed);
    }
}
