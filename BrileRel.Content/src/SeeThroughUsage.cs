/*
 * Extension helpers that fill a humanoid-to-use-animation table for the transparent, invisible and
 * Elvis patient types. Each one overwrites the entry for its types with only an in-use animation
 * and returns the same dictionary so calls can be chained.
 */
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;

namespace BrileRel.Content;

/// <summary>Source-order helpers building the fixed humanoid and appearance animation tables.</summary>
internal static class SeeThroughUsage
{
    /// <summary>
    /// The two transparent types take their own male or female animation, and the invisible type
    /// takes the shared `invisible` reference.
    /// </summary>
    public static Dictionary<HumanoidType, UseAnimations> WithSeeThrough(
        this Dictionary<HumanoidType, UseAnimations> table,
        AnimationRef transparentMale,
        AnimationRef transparentFemale,
        AnimationRef invisible)
    {
        table[HumanoidType.TransparentMalePatient] = new UseAnimations(
            Begin: null, InUse: [transparentMale], Finish: null);
        table[HumanoidType.TransparentFemalePatient] = new UseAnimations(
            Begin: null, InUse: [transparentFemale], Finish: null);
        table[HumanoidType.InvisiblePatient] = new UseAnimations(
            Begin: null, InUse: [invisible], Finish: null);
        return table;
    }

    public static Dictionary<HumanoidType, UseAnimations> WithElvis(
        this Dictionary<HumanoidType, UseAnimations> table, AnimationRef elvis)
    {
        table[HumanoidType.ElvisPatient] = new UseAnimations(
            Begin: null, InUse: [elvis], Finish: null);
        return table;
    }
}
