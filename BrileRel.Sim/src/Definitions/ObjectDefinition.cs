using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;

namespace BrileRel.Sim.Definitions;

/// <summary>
/// Immutable definition. A null UsageX table means that side borrows its rotated partner side's
/// table instead of being unusable.
/// </summary>
public sealed record ObjectDefinition(
    string Id,
    string Name,
    byte ObjectType,
    IReadOnlyDictionary<Direction, ObjectOrientation> Orientations,
    bool CorridorObject = false,
    IReadOnlyDictionary<HumanoidType, UseAnimations>? UsageNorth = null,
    IReadOnlyDictionary<HumanoidType, UseAnimations>? UsageEast = null,
    bool WalkInToUse = false,
    IReadOnlyDictionary<Direction, IReadOnlyDictionary<(HumanoidType Primary, HumanoidType Secondary), IReadOnlyList<MultiUseAnimations>>>? MultiUsage = null,
    IReadOnlyDictionary<HumanoidType, UseAnimations>? UsageSouth = null,
    IReadOnlyDictionary<HumanoidType, UseAnimations>? UsageWest = null,
    bool VisibleWhileUsed = false,
    MachineDefinition? Machine = null,
    bool HeadAgainstWall = false)
{
    /// <summary>The type a <see cref="HumanoidType.SlackFemalePatient"/>,
    /// <see cref="HumanoidType.AlienFemalePatient"/> or <see cref="HumanoidType.AlienMalePatient"/>
    /// reuses for object animations, or null when it has no such look.</summary>
    public static HumanoidType? LooksLike(HumanoidType type) => type switch
    {
        HumanoidType.SlackFemalePatient or HumanoidType.AlienFemalePatient
            => HumanoidType.StandardFemalePatient,
        HumanoidType.AlienMalePatient => HumanoidType.StandardMalePatient,
        _ => null,
    };

    /// <summary>The multi-use animation rows for this object seen from <paramref name="orientation"/> with the
    /// performers given in the key's own order (primary first), falling back to their lookalike types, or
    /// <c>null</c> when no multi-use table holds a non-empty row list for that pair.</summary>
    /// <param name="FlippedFromOpposite">True when the table comes from the 90° counter-rotation fallback
    /// (<paramref name="orientation"/>'s rotated table, drawn flipped).</param>
    public (IReadOnlyList<MultiUseAnimations> Animations, bool FlippedFromOpposite)? MultiUse(
        Direction orientation, HumanoidType primary, HumanoidType secondary)
    {
        if (MultiUsage is null)
        {
            return null;
        }

        // Stays false when this facing has a table. The rotated table is then never consulted,
        // even if that table lacks the requested pair.
        bool counterRotated = false;
        if (!MultiUsage.TryGetValue(orientation, out IReadOnlyDictionary<(HumanoidType, HumanoidType), IReadOnlyList<MultiUseAnimations>>? table))
        {
            // No table for this exact facing, but the same multi-use pair may be authored under the
            // 90° counter-rotation, served with the row flipped.
            orientation = orientation switch
            {
                Direction.North => Direction.West,
                Direction.West => Direction.North,
                Direction.East => Direction.South,
                _ => Direction.East,
            };
            // Only one fallback step is tried. If the partner side also has no table, the object
            // offers no multi-use from here.
            if (!MultiUsage.TryGetValue(orientation, out table))
            {
                return null;
            }

            counterRotated = true;
        }

        // An empty row list does not offer the pair.
        if ((table.TryGetValue((primary, secondary), out IReadOnlyList<MultiUseAnimations>? rows) && rows.Count > 0)
            || (table.TryGetValue((LooksLike(primary) ?? primary, LooksLike(secondary) ?? secondary), out rows) && rows.Count > 0))
        {
            return (rows, counterRotated);
        }

        return null;
    }

    /// <summary>Picks the animation rows for this object used from the facing side
    /// <paramref name="orientation"/> by a humanoid of <paramref name="type"/>, falling back to its lookalike
    /// type. When this side has no table, the 90° rotated side's table is served with the row flipped.</summary>
    public (UseAnimations Animations, bool FlippedFromOpposite)? Usage(Direction orientation, HumanoidType type)
    {
        IReadOnlyDictionary<HumanoidType, UseAnimations>? table = UsageTable(orientation);
        bool flipped = false;
        if (table is null)
        {
            // Sides pair as North with West and East with South, so a South query with no South
            // table reads UsageEast.
            Direction opposite = orientation switch
            {
                Direction.North => Direction.West,
                Direction.West => Direction.North,
                Direction.East => Direction.South,
                _ => Direction.East,
            };
            table = UsageTable(opposite);
            flipped = true;
        }

        if (table is null)
        {
            return null;
        }

        // An existing table for this side is final: a type missing from it gets null, not the
        // rotated side. Only the three patient types in LooksLike get a second lookup.
        return table.TryGetValue(type, out UseAnimations animations)
            || (LooksLike(type) is HumanoidType lookingLike && table.TryGetValue(lookingLike, out animations))
            ? (animations, flipped)
            : null;
    }

    /// <summary>Every single-use usage table this definition authors, across all four facings. Multi-use tables
    /// (<see cref="MultiUsage"/>) need a second performer and aren't included.</summary>
    public IEnumerable<IReadOnlyDictionary<HumanoidType, UseAnimations>> UsageTables =>
        new[] { UsageNorth, UsageEast, UsageSouth, UsageWest }.Where(table => table is not null)!;

    /// <summary>
    /// Any value other than North, East or South reads UsageWest.
    /// </summary>
    private IReadOnlyDictionary<HumanoidType, UseAnimations>? UsageTable(Direction orientation) => orientation switch
    {
        Direction.North => UsageNorth,
        Direction.East => UsageEast,
        Direction.South => UsageSouth,
        _ => UsageWest,
    };
}
