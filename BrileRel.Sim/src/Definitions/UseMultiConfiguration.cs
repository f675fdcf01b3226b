using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileRel.Sim.Definitions;

/// <summary>
/// A phase of animations in the use of MultiUse objects.
/// </summary>
/// <param name="Primary">The animation for the first user.</param>
/// <param name="Secondary">The animation for the second user.</param>
/// <param name="SecondaryMorph">The second animation for the second user. During the Secondary stance only.</param>
public readonly record struct MultiUsePhase(AnimationRef Primary, AnimationRef? Secondary = null,
    AnimationRef? SecondaryMorph = null)
{
    /// <summary>
    /// The playtime of this MultiUse phase.
    /// </summary>
    public int Length => Secondary is not null
        ? Math.Max(Primary.Length, SecondaryMorph is not null
            ? Math.Max(Secondary.Value.Length, SecondaryMorph.Value.Length) : Secondary.Value.Length)
        : Primary.Length;
}

/// <summary>
/// Animations used in MultiUse of an object.
/// </summary>
/// <param name="Begin">Phases for beginning MultiUse (a.k.a. First).</param>
/// <param name="InUse">Phase for while in Use (a.k.a. Loop).</param>
/// <param name="Finish">Phases for exiting MultiUse (a.k.a. Last).</param>
public sealed record MultiUseAnimations(IReadOnlyList<MultiUsePhase> Begin,
    MultiUsePhase InUse, IReadOnlyList<MultiUsePhase> Finish)
{
    /// <summary>
    /// Gets the animations in order of playback.
    /// </summary>
    public IEnumerable<MultiUsePhase> Phases => Begin.Append(InUse).Concat(Finish);
}
