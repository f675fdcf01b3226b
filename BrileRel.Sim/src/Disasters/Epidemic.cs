/*
 * Holds the state of one epidemic of a single disease and saves it. Write emits every field in a
 * fixed order, and Read rebuilds an instance by consuming that same order. Read throws on an
 * unknown disease id, an oversized infected list or an out-of-range outcome byte.
 */
using BrileRel.Sim.Diseases;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Disasters;

public sealed class Epidemic
{
    /// <summary>
    /// Saved as a count followed by each id; Read accepts at most 65,536 entries.
    /// </summary>
    public List<int> InfectedIds { get; } = new();

    /// <summary>-2 = not looking, -1 = still scanning, >=0 = just contracted ticks.</summary>
    public int WatchTimer { get; internal set; } = -2;

    public Epidemic(string diseaseId) => DiseaseId = diseaseId;

    // ---- State ---------------------------------------------------------
    public string DiseaseId { get; }
    public bool IsReadyToReveal { get; internal set; }
    public bool IsRevealed { get; internal set; }
    public long FaxExpires { get; internal set; }
    public int DeclareFine { get; internal set; }
    public bool IsCoverUp { get; internal set; }
    public int WatchTickTimer { get; internal set; }
    public int InspectorId { get; internal set; }
    public int TotalInfections { get; internal set; }
    public int AttemptedInfections { get; internal set; }
    public int CoverUpFine { get; internal set; }
    public int Compensation { get; internal set; }
    public int ReputationHit { get; internal set; }
    public EpidemicOutcome Outcome { get; internal set; }

    /// <summary>
    /// True for both -1 and any non-negative value, so -2 is the only idle state.
    /// </summary>
    public bool IsWatchRunning => WatchTimer >= -1;
    /// <summary>
    /// A cover-up counts as active only while InspectorId is 0; any non-zero inspector id makes
    /// this false even when IsCoverUp is set.
    /// </summary>
    public bool IsCoverUpActive => IsCoverUp && InspectorId == 0;

    /// <summary>
    /// Cheat-menu: show every infected card's mood glyph even with no
    /// detector. Round-trips in the save only.
    /// </summary>
    public bool CheatAlwaysShowMood { get; internal set; }

    // ---- Persistence ---------------------------------------------------

    internal void Write(SimWriter writer)
    {
        // Field order here must match Read exactly; inserting or reordering a field shifts every
        // later value when a save is loaded.
        writer.WriteString(DiseaseId);
        writer.WriteInt32(InfectedIds.Count);
        foreach (var id in InfectedIds)
            writer.WriteInt32(id);
        writer.WriteBool(IsReadyToReveal);
        writer.WriteBool(IsRevealed);
        writer.WriteInt64(FaxExpires);
        writer.WriteInt32(DeclareFine);
        writer.WriteBool(IsCoverUp);
        writer.WriteInt32(WatchTimer);
        writer.WriteInt32(WatchTickTimer);
        writer.WriteInt32(InspectorId);
        writer.WriteInt32(TotalInfections);
        writer.WriteInt32(AttemptedInfections);
        writer.WriteInt32(CoverUpFine);
        writer.WriteInt32(Compensation);
        writer.WriteInt32(ReputationHit);
        writer.WriteByte((byte)Outcome);
        writer.WriteBool(CheatAlwaysShowMood);
    }

    internal static Epidemic Read(SimReader reader)
    {
        var epi = new Epidemic(reader.ReadString(256));
        // Checked right after the id is read, so a save naming a disease absent from
        // DiseaseCatalog fails before any other field is consumed.
        if (DiseaseCatalog.Find(epi.DiseaseId) == null)
        {
            throw new InvalidDataException(
                $"Unknown disease '{epi.DiseaseId}'.");
        }
        int infected = reader.ReadCount(65_536);
        for (int i = 0; i < infected; i++)
            epi.InfectedIds.Add(reader.ReadInt32());
        epi.IsReadyToReveal = reader.ReadBool();
        epi.IsRevealed = reader.ReadBool();
        epi.FaxExpires = reader.ReadInt64();
        epi.DeclareFine = reader.ReadInt32();
        epi.IsCoverUp = reader.ReadBool();
        epi.WatchTimer = reader.ReadInt32();
        epi.WatchTickTimer = reader.ReadInt32();
        epi.InspectorId = reader.ReadInt32();
        epi.TotalInfections = reader.ReadInt32();
        epi.AttemptedInfections = reader.ReadInt32();
        epi.CoverUpFine = reader.ReadInt32();
        epi.Compensation = reader.ReadInt32();
        epi.ReputationHit = reader.ReadInt32();
        byte outcome = reader.ReadByte();
        // Any byte above the value of Suppressed throws here, so a corrupt byte is never cast into
        // Outcome.
        if (outcome > (byte)EpidemicOutcome.Suppressed)
        {
            throw new InvalidDataException(
                $"Unknown epidemic outcome {outcome}.");
        }
        epi.Outcome = (EpidemicOutcome)outcome;
        // The && short-circuits: for any version below 94 other than 0 no byte is read and the
        // flag stays false, while version 94 and up, and version 0, consume one bool.
        epi.CheatAlwaysShowMood =
            (reader.Version >= 94 || reader.Version == 0) && reader.ReadBool();
        return epi;
    }
}
