/*
 * Holds research configuration: a map from integer object type to its research rules, a 47-slot
 * table of expertise requirements, and six tuning values. Write and Read serialize these in one
 * fixed order, so the field order in each must stay in step. Read also skips extra integers that
 * older saves carry.
 */
using System;
using System.Collections.Generic;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Research;

/// <summary>
/// In a save, a null ResearchRequired is written as -1.
/// </summary>
public readonly record struct ResearchObjectRules(int StartCost, bool StartAvail, int WhenAvail, int StartStrength, bool ForLevel, int? ResearchRequired)
{
}

/// <summary>
/// Object research configuration: per-object costs and availability, expertise
/// requirements, and improvement tuning.
/// </summary>
public sealed class ResearchRules
{
    public const int DefaultImproveCostPercent = 10;
    public const int DefaultImproveIncrementPercent = 10;
    public const int DefaultDrugImproveRate = 5;
    public const int DefaultMaxObjectStrength = 20;
    public const int DefaultResearchIncrement = 2;
    public const int DefaultAutopsyPercent = 33;
    /// <summary>
    /// Has no object rules and an all-zero expertise table, so Object returns null for every type
    /// and ExpertiseRequired returns 0.
    /// </summary>
    public static ResearchRules Default { get; } = new();

    /// <summary>
    /// Upper bound passed to ReadCount for both the object count and the expertise count.
    /// </summary>
    private const int MaxObjects = 256;
    /// <summary>
    /// Sorted so that Write emits entries in ascending object type whatever order the constructor
    /// received them in.
    /// </summary>
    private readonly SortedDictionary<int, ResearchObjectRules> _objects;
    private readonly int[] _expertiseRequired;

    public ResearchRules(
        IEnumerable<KeyValuePair<int, ResearchObjectRules>>? objects = null,
        IReadOnlyList<int>? expertiseRequired = null,
        int improveCostPercent = DefaultImproveCostPercent,
        int improveIncrementPercent = DefaultImproveIncrementPercent,
        int drugImproveRate = DefaultDrugImproveRate,
        int maxObjectStrength = DefaultMaxObjectStrength,
        int researchIncrement = DefaultResearchIncrement,
        int autopsyPercent = DefaultAutopsyPercent)
    {
        _objects = new SortedDictionary<int, ResearchObjectRules>();
        // A null sequence gives an empty map; for a duplicate key the later pair overwrites the
        // earlier one.
        foreach (KeyValuePair<int, ResearchObjectRules> pair in objects ?? Array.Empty<KeyValuePair<int, ResearchObjectRules>>())
        {
            _objects[pair.Key] = pair.Value;
        }

        // Always 47 slots. A 3-item list fills slots 0 to 2 and leaves 3 to 46 at zero, while a
        // 50-item list keeps only its first 47 values.
        _expertiseRequired = new int[47];
        for (int i = 0; i < Math.Min(_expertiseRequired.Length, expertiseRequired?.Count ?? 0); i++)
        {
            _expertiseRequired[i] = expertiseRequired![i];
        }
        ImproveCostPercent = improveCostPercent;
        ImproveIncrementPercent = improveIncrementPercent;
        DrugImproveRate = drugImproveRate;
        MaxObjectStrength = maxObjectStrength;
        ResearchIncrement = researchIncrement;
        AutopsyPercent = autopsyPercent;
    }

    public int ImproveCostPercent { get; }
    public int ImproveIncrementPercent { get; }
    public int DrugImproveRate { get; }
    public int MaxObjectStrength { get; }
    public int ResearchIncrement { get; }
    public int AutopsyPercent { get; }

    public ResearchObjectRules? Object(int objectType)
        => _objects.TryGetValue(objectType, out ResearchObjectRules value) ? value : null;

    /// <summary>
    /// Negative ids and ids of 47 or more return 0, the same as an unset slot.
    /// </summary>
    public int ExpertiseRequired(int expertiseId)
        => expertiseId >= 0 && expertiseId < _expertiseRequired.Length ? _expertiseRequired[expertiseId] : 0;

    internal void Write(SimWriter writer)
    {
        writer.WriteInt32(_objects.Count);
        foreach ((int objectType, ResearchObjectRules rule) in _objects)
        {
            writer.WriteInt32(objectType);
            writer.WriteInt32(rule.StartCost);
            writer.WriteBool(rule.StartAvail);
            writer.WriteInt32(rule.WhenAvail);
            writer.WriteInt32(rule.StartStrength);
            writer.WriteBool(rule.ForLevel);
            // Read turns any negative value back into null, so a stored negative requirement does
            // not round-trip.
            writer.WriteInt32(rule.ResearchRequired ?? -1);
        }

        // Writes the full length of 47 every time. Read accepts up to 256 values, but the
        // constructor keeps only the first 47.
        writer.WriteInt32(_expertiseRequired.Length);
        foreach (int value in _expertiseRequired)
        {
            writer.WriteInt32(value);
        }
        writer.WriteInt32(ImproveCostPercent); writer.WriteInt32(ImproveIncrementPercent);
        writer.WriteInt32(DrugImproveRate); writer.WriteInt32(MaxObjectStrength);
        writer.WriteInt32(ResearchIncrement); writer.WriteInt32(AutopsyPercent);
    }

    internal static ResearchRules Read(SimReader reader)
    {
        var objects = new List<KeyValuePair<int, ResearchObjectRules>>();
        int objectCount = reader.ReadCount(MaxObjects);
        for (int i = 0; i < objectCount; i++)
        {
            int objectType = reader.ReadInt32();
            int startCost = reader.ReadInt32();
            bool startAvail = reader.ReadBool();
            int whenAvail = reader.ReadInt32();
            int strength = reader.ReadInt32();
            bool forLevel = reader.ReadBool();
            int r = reader.ReadInt32();
            int? required = r < 0 ? null : r;
            var rule = new ResearchObjectRules(startCost, startAvail, whenAvail, strength, forLevel, required);
            objects.Add(KeyValuePair.Create(objectType, rule));
        }

        int[] expertise = new int[reader.ReadCount(MaxObjects)];
        for (int i = 0; i < expertise.Length; i++)
        {
            expertise[i] = reader.ReadInt32();
        }
        // A nonzero Version below 112 has an extra integer before the cost percent, and the value
        // is discarded. Version 0 is read like 112 and later, with no skipping.
        if (reader.Version != 0 && reader.Version < 112) reader.ReadInt32();
        int costPercent = reader.ReadInt32();
        int incrementPercent = reader.ReadInt32();
        int drugRate = reader.ReadInt32();
        // In the same older versions a second discarded integer sits before the max strength.
        if (reader.Version != 0 && reader.Version < 112) reader.ReadInt32();
        int maxStrength = reader.ReadInt32();
        int researchIncrement = reader.ReadInt32();
        int autopsy = reader.ReadInt32();
        // A third discarded integer follows the autopsy value only for versions 71 to 111. So
        // version 100 skips three integers, version 50 skips two, and version 0 or 112 skips none.
        if (reader.Version != 0 && reader.Version < 112 && reader.Version >= 71) reader.ReadInt32();
        return new ResearchRules(objects, expertise,
            costPercent, incrementPercent, drugRate, maxStrength, researchIncrement, autopsy);
    }
}
