using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;

namespace BrileRel.Content;

/// <summary>Source-order helpers building the fixed humanoid and appearance animation tables.</summary>
internal static class SeeThroughUsage
{
    /// <summary>
    /// Assigns through the indexer, so any existing entries for these types are replaced. Each type
    /// gets only a walking animation and no standing one. The same table is returned for chaining.
    /// </summary>
    public static Dictionary<HumanoidType, UseAnimations> WithSeeThrough(
        this Dictionary<HumanoidType, UseAnimations> table,
        AnimationRef transparentMale,
        AnimationRef transparentFemale,
        AnimationRef invisible)
    {
        table[HumanoidType.BoSeeThroughMale] = new UseAnimations(
            Standing: null, Walking: [transparentMale]);
        table[HumanoidType.BoSeeThroughFemale] = new UseAnimations(
            Standing: null, Walking: [transparentFemale]);
        table[HumanoidType.BoInvisible] = new UseAnimations(
            Standing: null, Walking: [invisible]);
        return table;
    }

    /// <summary>
    /// Follows the same replacement rule, with a single walking animation.
    /// </summary>
    public static Dictionary<HumanoidType, UseAnimations> WithElvis(
        this Dictionary<HumanoidType, UseAnimations> table, AnimationRef elvis)
    {
        table[HumanoidType.BoElvis] = new UseAnimations(
            Standing: null, Walking: [elvis]);
        return table;
    }
}
