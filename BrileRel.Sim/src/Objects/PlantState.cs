using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Objects;

/// <summary>
/// Numeric care state of one watered plant.
/// </summary>
/// <remarks>
/// Water is stored as a deterministic integer value: full is 400 and each
/// of the four visible wilted frames spans 80.
/// </remarks>
public sealed class PlantState
{
    public const int FullWater = 400;
    public const int WaterPerState = 80;
    public const int LowestWater = -40;
    public const int DroopInterval = 16;
    public const int WrappedPriority = 10;
    public const int Healthy = 0;
    public const int Wilted = 4;
    public const int Phases = 5;

    public int Water { get; private set; } = FullWater;
    public bool HasRunDry { get; private set; }

    /// <summary>
    /// 0 healthy, 1..4 slowly wilted.
    /// </summary>
    public int State
    {
        get
        {
            // Any water above 320 counts as healthy.
            if (Water > 320)
                return Healthy;

            // Each 80 of water lost is one stage. Water 300 gives 1, and anything at or below 80
            // is capped at 4, including negative water.
            return Math.Min(Wilted, (FullWater - Water) / WaterPerState);
        }
    }

    public bool NeedsWatering => State != Healthy;

    /// <summary>
    /// A plant that has run dry ranks 10, above any wilt stage (at most 4).
    /// </summary>
    public int WateringPriority => HasRunDry ? WrappedPriority : State;

    /// <summary>
    /// Water from -39 to -1 is withered. Reaching -40 resets water to 0.
    /// </summary>
    public bool IsWithered => Water < 0;

    /// <summary>
    /// From 5 when healthy down to 1 when fully wilted.
    /// </summary>
    public int PleasingFactor => Phases - State;

    /// <summary>
    /// Advances one nurse interval. Returns <see langword="true"/> only when an
    /// ordinary wilted stage just became visible; running dry crosses no extra
    /// sprite frame.
    /// </summary>
    internal bool Droop(SimRandom random)
    {
        // Half of the intervals leave the water unchanged.
        if (random.Next(2) != 0)
            return false;

        int before = Water--;
        // At -40 the plant is marked as run dry and its water restarts at 0. No frame change is
        // reported.
        if (Water <= LowestWater)
        {
            Water = 0;
            HasRunDry = true;
            return false;
        }

        before = Water;
        // True when the new water is a positive multiple of 80 below full, e.g. 321 to 320, where
        // State becomes 1.
        return before > 0 && before < FullWater && Water % WaterPerState == 0;
    }

    internal void ImportOriginalWater(int water)
    {
        // At or below -40 becomes 0, and above 400 becomes 400.
        Water = water <= LowestWater ? 0 : Math.Min(water, FullWater);
        HasRunDry = false;
    }

    internal void Restore()
    {
        Water = FullWater;
        HasRunDry = false;
    }

    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(Water);
        writer.WriteBool(HasRunDry);
    }

    internal static PlantState Read(SimReader reader)
    {
        // Version 0 and versions from 119 on store the raw water value and the dry flag.
        if (reader.Version == 0 || reader.Version >= 119)
        {
            int stored = reader.ReadInt32();
            // Accepts -39..400, the range Droop and Restore can produce.
            if (stored <= LowestWater || stored > FullWater)
                throw new InvalidDataException($"Plant water {stored} is out of range.");
            return new PlantState { Water = stored, HasRunDry = reader.ReadBool() };
        }

        // Older saves store a stage plus a 0..64 level within it.
        int state = reader.ReadInt32();
        if (state is < Healthy or > Wilted)
            throw new InvalidDataException($"Plant state {state} is out of range.");

        decimal originalWater = reader.ReadDecimal();
        int fractional = (int)Math.Round(
            WaterPerState * (decimal.One - Math.Clamp(originalWater, 0, 64) / 64));
        // The Min keeps water inside the stage's 80-wide band. Stage 2 with level 32 gives 400 -
        // 160 - 40 = 200; with level 0 it gives 161. Both still read as stage 2.
        return new PlantState { Water = FullWater - state * WaterPerState - Math.Min(fractional, WaterPerState - 1) };
    }
}
