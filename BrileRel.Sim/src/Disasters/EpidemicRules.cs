/*
 * Holds a campaign's epidemic settings: contagion rates indexed by disease expertise id, together
 * with spreading, cost, fine, compensation and limit values. It answers lookups for one disease's
 * rate and for whether the reduced-contagion period applies. Write and Read store these values in
 * a fixed order. The rate table is stored from index 1 onward, and the last two values are taken
 * only from saves that contain them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Disasters;

/// <summary>
/// Epidemic settings of a campaign: contagion rates per disease, spreading and its
/// reduced period, costs, fines and limits.
/// </summary>
public sealed class EpidemicRules
{
    /// <summary>
    /// Index 0 is neither read by ContagiousRate nor written by Write, so the table holds 46 usable
    /// rates.
    /// </summary>
    private readonly int[] _contagiousRates;

    public const int DefaultHowContagious = 20;
    public const int DefaultReduceContagiousDivisorPercent = 100;

    public EpidemicRules(
        IReadOnlyList<int> contagiousRates,
        int spreadFactor = 25,
        int reduceContagiousMonths = 0,
        int reduceContagiousPeopleCount = 0,
        int vaccinationCost = 50,
        int fine = 2000,
        int compensationLow = 1000,
        int compensationHigh = 15000,
        int reputationLossMinimum = 5,
        int evacuationMinimum = 10,
        int concurrentLimit = 1,
        int howContagious = DefaultHowContagious,
        int reduceContagiousDivisorPercent = DefaultReduceContagiousDivisorPercent)
    {
        // Any other length is rejected, because Read and the lookups assume exactly 47 slots.
        if (contagiousRates.Count != 47)
        {
            throw new ArgumentException(
                "Expected 47 entries.", nameof(contagiousRates));
        }
        // ToArray takes a copy, so later changes to the caller's list do not affect these rules.
        _contagiousRates = contagiousRates.ToArray();
        SpreadFactor = spreadFactor;
        ReduceContagiousMonths = reduceContagiousMonths;
        ReduceContagiousPeopleCount = reduceContagiousPeopleCount;
        VaccinationCost = vaccinationCost;
        Fine = fine;
        CompensationLow = compensationLow;
        CompensationHigh = compensationHigh;
        ReputationLossMinimum = reputationLossMinimum;
        EvacuationMinimum = evacuationMinimum;
        ConcurrentLimit = concurrentLimit;
        HowContagious = howContagious;
        ReduceContagiousDivisorPercent = reduceContagiousDivisorPercent;
    }

    /// <summary>
    /// Every contagion rate is 0; the other values equal the constructor's defaults.
    /// </summary>
    public static EpidemicRules Default { get; } = new(
        new int[47],
        spreadFactor: 25,
        reduceContagiousMonths: 0,
        reduceContagiousPeopleCount: 0,
        vaccinationCost: 50,
        fine: 2000,
        compensationLow: 1000,
        compensationHigh: 15000,
        reputationLossMinimum: 5,
        evacuationMinimum: 10,
        concurrentLimit: 1,
        howContagious: DefaultHowContagious,
        reduceContagiousDivisorPercent: DefaultReduceContagiousDivisorPercent);

    public int SpreadFactor { get; }
    public int ReduceContagiousMonths { get; }
    public int ReduceContagiousPeopleCount { get; }
    public int VaccinationCost { get; }
    public int Fine { get; }
    public int CompensationLow { get; }
    public int CompensationHigh { get; }
    public int ReputationLossMinimum { get; }
    public int EvacuationMinimum { get; }
    public int ConcurrentLimit { get; }
    public int HowContagious { get; }
    public int ReduceContagiousDivisorPercent { get; }

    /// <summary>
    /// The contagion rate of a disease by its expertise id; 0 when out of range.
    /// </summary>
    public int ContagiousRate(int expertiseId) =>
        expertiseId >= 1 && expertiseId < _contagiousRates.Length
            ? _contagiousRates[expertiseId]
            : 0;

    /// <summary>
    /// Whether the month of the game or the visitor count still falls within the
    /// reduced contagion period.
    /// </summary>
    public bool IsReducedPeriod(int monthOfGame, int visitors) =>
        ReduceContagiousMonths > 0 && monthOfGame <= ReduceContagiousMonths
        || ReduceContagiousPeopleCount > 0 && visitors <= ReduceContagiousPeopleCount;

    /// <summary>
    /// Writes rates from index 1, so 46 values precede the scalar settings in this exact order.
    /// </summary>
    internal void Write(SimWriter writer)
    {
        for (int index = 1; index < _contagiousRates.Length; index++)
        {
            writer.WriteInt32(_contagiousRates[index]);
        }
        writer.WriteInt32(SpreadFactor);
        writer.WriteInt32(ReduceContagiousMonths);
        writer.WriteInt32(ReduceContagiousPeopleCount);
        writer.WriteInt32(VaccinationCost);
        writer.WriteInt32(Fine);
        writer.WriteInt32(CompensationLow);
        writer.WriteInt32(CompensationHigh);
        writer.WriteInt32(ReputationLossMinimum);
        writer.WriteInt32(EvacuationMinimum);
        writer.WriteInt32(ConcurrentLimit);
        writer.WriteInt32(HowContagious);
        writer.WriteInt32(ReduceContagiousDivisorPercent);
    }

    internal static EpidemicRules Read(SimReader reader)
    {
        // Slot 0 is never stored, so it stays 0 after loading.
        var rates = new int[47];
        for (int index = 1; index < rates.Length; index++)
        {
            rates[index] = reader.ReadInt32();
        }
        return new EpidemicRules(
            rates,
            spreadFactor: reader.ReadInt32(),
            reduceContagiousMonths: reader.ReadInt32(),
            reduceContagiousPeopleCount: reader.ReadInt32(),
            vaccinationCost: reader.ReadInt32(),
            fine: reader.ReadInt32(),
            compensationLow: reader.ReadInt32(),
            compensationHigh: reader.ReadInt32(),
            reputationLossMinimum: reader.ReadInt32(),
            evacuationMinimum: reader.ReadInt32(),
            concurrentLimit: reader.ReadInt32(),
            howContagious: reader.Version >= 111 || reader.Version == 0
                ? reader.ReadInt32() : DefaultHowContagious,
            reduceContagiousDivisorPercent: reader.Version >= 111 || reader.Version == 0
                ? reader.ReadInt32() : DefaultReduceContagiousDivisorPercent);
    }
}
