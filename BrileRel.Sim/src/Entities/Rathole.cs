namespace BrileRel.Sim.Entities;
/// <summary>A rat entry or exit hole on a wall, connecting a floor tile to an adjoining parcel.</summary>
/// <param name="Tile">The floor tile behind the wall.</param>
/// <param name="Wall">The wall side the hole opens through.</param>
/// <param name="Parcel">The adjoining parcel the other end of the tunnel leads to.</param>
public readonly record struct Rathole(Maps.TilePosition Tile, Direction Wall, int Parcel)
{
    /// <summary>Whether the hole opens through a visible north or west wall.</summary>
    public bool IsVisible => this.Wall is Direction.North or Direction.West;
}
