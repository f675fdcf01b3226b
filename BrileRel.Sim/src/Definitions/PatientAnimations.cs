/*
 * Records grouping the animation references for a humanoid's idle patient actions and for its
 * death sequence, where unset optional members stay null.
 */
using BrileRel.Sim.Entities;

namespace BrileRel.Sim.Definitions;

public sealed record PatientAnimations(AnimationRef? Vomit, AnimationRef? Pee, AnimationRef? Yawn = null, AnimationRef? TapFoot = null, AnimationRef? CheckWatch = null, AnimationRef? Falling = null, AnimationRef? OnGround = null, AnimationRef? GetUp = null, AnimationRef? ShakeFist = null);
/// <summary>
/// Fall through Fly are required, while Extra and FallLength may be omitted.
/// </summary>
public sealed record DeathAnimations(AnimationRef Fall, AnimationRef Rise, AnimationRef RiseHell, AnimationRef Wings, AnimationRef Hands, AnimationRef Fly, AnimationRef? Extra = null, int? FallLength = null);
