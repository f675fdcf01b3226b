namespace BrileRel.Sim.Entities;

/// <summary>
/// The layers of a humanoid's look that <see cref="Humanoid.SetLayer"/> dresses: which trousers,
/// top and shoes the sprite shows.
/// </summary>
public static class HumanoidLayers
{
    public const int Trousers = 0;
    public const int Top = 1;
    public const int Shoes = 2;
}
