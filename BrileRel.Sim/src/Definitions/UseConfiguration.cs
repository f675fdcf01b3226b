using System.Collections.Generic;
using System.Linq;

namespace BrileRel.Sim.Definitions;

/// <summary>
/// Configuration of animations for Use.
/// </summary>
/// <param name="Begin">Animation for beginning Use (a.k.a. First).</param>
/// <param name="InUse">Looped animations for while in Use (a.k.a. Loop).</param>
/// <param name="Finish">Animation for exiting Use (a.k.a. Last).</param>
/// <param name="Begin2">Secondary animation used for Get Down (a.k.a. Nested) (transition between animation Begin and Finish).</param>
/// <param name="Finish2">Secondary animation used for Get Down (a.k.a. Nested2).</param>
public sealed record UseAnimations(AnimationRef? Begin,
    IReadOnlyList<AnimationRef> InUse,
    AnimationRef? Finish,
    AnimationRef? Begin2 = null,
    AnimationRef? Finish2 = null)
{
    /// <summary>
    /// Optional additional animations for the Use.
    /// </summary>
    public MoreUseAnimations? More { get; init; }

    /// <summary>
    /// Gets the animation to morph into during Use, triggered through Use Item Extra.
    /// Can also morph into another animation if the creature has the Animation Control skill.
    /// </summary>
    public UseMorph? Morph { get; init; }

    /// <summary>
    /// Whether the Finish animation is played backwards if the object is in the Off State.
    /// Animations can also play backwards if entered from a Script.
    /// </summary>
    public bool FlipFinish { get; init; }

    /// <summary>
    /// Gets all animations in order of playback.
    /// </summary>
    public IEnumerable<AnimationRef> All => new AnimationRef?[]
    {
        Begin, Begin2, More?.Begin3, More?.Begin4, More?.Begin5,
        Finish, Finish2, More?.Finish3, More?.Finish4, More?.Finish5,
        Morph?.Into
    }.OfType<AnimationRef>().Concat(InUse);
}

/// <summary>
/// The animation and some options for morphing into during Use, triggered through Use Item Extra.
/// </summary>
/// <param name="Into">The animation to morph into.</param>
/// <param name="Rounds">How many rounds of the morphed animation to play.
/// It is looped lest it has no other animation to morph into.</param>
/// <param name="FlipInto">Whether to morph into it with the animation playing in reverse.</param>
/// <param name="ObjectVisible">Whether the morphed animation has nothing hidden.</param>
public sealed record UseMorph(AnimationRef Into, int Rounds,
    bool FlipInto = false, bool ObjectVisible = false);

/// <summary>
/// Additional animations for Use.
/// </summary>
/// <param name="Begin3">Additional animation played after <see cref="UseAnimations.Begin2"/>.</param>
/// <param name="Begin4">Additional animation played after <see cref="Begin3"/>.</param>
/// <param name="Begin5">Additional animation played after <see cref="Begin4"/>.</param>
/// <param name="Finish3">Additional animation played after <see cref="UseAnimations.Finish2"/>.</param>
/// <param name="Finish4">Additional animation played after <see cref="Finish3"/>.</param>
/// <param name="Finish5">Additional animation played after <see cref="Finish4"/>.</param>
public sealed record MoreUseAnimations(AnimationRef? Begin3 = null,
    AnimationRef? Begin4 = null,
    AnimationRef? Begin5 = null,
    AnimationRef? Finish3 = null,
    AnimationRef? Finish4 = null,
    AnimationRef? Finish5 = null);
