/*
 * Holds a fixed table of research objects, each with a string id, a numeric object type, an
 * optional category, a fallback number and a default strength. Callers read the whole list through
 * All or look up one entry by id with Find.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileRel.Sim.Research;

/// <summary>
/// Positional record, so two entries with equal field values compare equal and the properties are
/// init-only.
/// </summary>
public sealed record ResearchObject(
    string Id,
    int ObjectType,
    ResearchCategory? Category,
    int Fallback,
    int DefaultStrength)
{
    /// <summary>
    /// Depends only on DefaultStrength, not Category. "analyser" is in the Cure category with
    /// strength 0, so this is false for it, while "cardio" (Diagnosis, 12) gives true.
    /// </summary>
    public bool IsMachine => DefaultStrength > 0;
}

public static class ResearchObjects
{
    /// <summary>
    /// Built once on first use of the class and shared by every caller. Ids are unique, and the
    /// order here is the order All and Find see. Six of the 21 entries have a default strength of 0
    /// and so report IsMachine as false.
    /// </summary>
    public static IReadOnlyList<ResearchObject> All { get; } =
    [
        new("analyser", 41, ResearchCategory.Cure, 45, 0),
        new("autopsy", 55, ResearchCategory.Cure, 0, 0),
        new("bed", 8, ResearchCategory.Diagnosis, 0, 0),
        new("computer", 40, ResearchCategory.Cure, 46, 0),
        new("couch", 18, ResearchCategory.Diagnosis, 0, 0),
        new("crash_trolley", 20, ResearchCategory.Diagnosis, 0, 0),
        new("blood_machine", 42, ResearchCategory.Diagnosis, 37, 12),
        new("cardio", 13, ResearchCategory.Diagnosis, 38, 12),
        new("cast_remover", 24, ResearchCategory.Cure, 9, 10),
        new("dna_fixer", 23, ResearchCategory.Cure, 8, 7),
        new("electrolyser", 46, ResearchCategory.Cure, 3, 10),
        new("hair_restorer", 25, ResearchCategory.Cure, 10, 8),
        new("inflator", 9, ResearchCategory.Cure, 2, 10),
        new("jelly_moulder", 47, ResearchCategory.Cure, 12, 7),
        new("operating_table", 30, ResearchCategory.Cure, 19, 8),
        new("scanner", 14, ResearchCategory.Diagnosis, 36, 12),
        new("shower", 54, ResearchCategory.Cure, 6, 10),
        new("slicer", 26, ResearchCategory.Cure, 7, 8),
        new("ultrascanner", 22, ResearchCategory.Diagnosis, 40, 12),
        new("x_ray", 27, ResearchCategory.Diagnosis, 39, 12),
        new("pharmacy_cabinet", 39, ResearchCategory.Cure, 13, 0),
    ];

    /// <summary>
    /// Linear scan with an ordinal, case-sensitive match, so "Cardio" or an unknown id returns
    /// null. Because every stored Id is non-null, a null id also returns null.
    /// </summary>
    public static ResearchObject? Find(string id)
        => All.FirstOrDefault(o => string.Equals(o.Id, id, StringComparison.Ordinal));
}
