/*
 * Groups the epidemic being run now with a queue of pending ones, plus the last outcome and
 * amount, and saves them as one block. The block holds a presence flag with the current epidemic,
 * a count with each queued epidemic, then the summary fields. Read consumes the same order and
 * rejects an outcome byte above Suppressed.
 */
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Disasters;

/// <summary>
/// All epidemic state: active/queued epidemics and the
/// <see cref="EpidemicReport"/>.
/// </summary>
public sealed class HospitalEpidemics
{
    /// <summary>Canonical report stay, days.</summary>
    public const int ReportDays = 20;

    public Epidemic? Current { get; internal set; }
    public List<Epidemic> Future { get; } = new();
    public bool IsDisabled { get; internal set; }
    public EpidemicOutcome LastOutcome { get; internal set; }
    public int LastAmount { get; internal set; }
    public EpidemicReport? Report { get; internal set; }

    /// <summary>
    /// True only while a current epidemic exists with a positive FaxExpires; a null Current or a
    /// zero expiry gives false.
    /// </summary>
    public bool IsFaxPending => Current is { FaxExpires: > 0 };
    /// <summary>
    /// For example, one current and two queued epidemics give 3.
    /// </summary>
    public int Count => (Current != null ? 1 : 0) + Future.Count;

    // ---- Persistence ---------------------------------------------------

    internal void Write(SimWriter writer)
    {
        // The flag lets Read skip the current epidemic when none is set.
        writer.WriteBool(Current != null);
        Current?.Write(writer);
        writer.WriteInt32(Future.Count);
        foreach (var epi in Future)
            epi.Write(writer);
        writer.WriteBool(IsDisabled);
        writer.WriteByte((byte)LastOutcome);
        writer.WriteInt32(LastAmount);
    }

    internal static HospitalEpidemics Read(SimReader reader)
    {
        var epi = new HospitalEpidemics();
        if (reader.ReadBool()) epi.Current = Epidemic.Read(reader);
        // Bounded by the disease count.
        int future = reader.ReadCount(
            Diseases.DiseaseCatalog.All.Count);
        for (int i = 0; i < future; i++)
            epi.Future.Add(Epidemic.Read(reader));
        epi.IsDisabled = reader.ReadBool();
        byte outcome = reader.ReadByte();
        if (outcome > (byte)EpidemicOutcome.Suppressed)
        {
            throw new InvalidDataException(
                $"Unknown epidemic outcome {outcome}.");
        }
        epi.LastOutcome = (EpidemicOutcome)outcome;
        epi.LastAmount = reader.ReadInt32();
        return epi;
    }
}
