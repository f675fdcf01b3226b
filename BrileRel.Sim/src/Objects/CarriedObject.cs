using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.People;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Objects;

/// <summary>An object that has been picked up and is being moved around by the player.</summary>
public sealed record CarriedObject(
    string ObjectType,
    TilePosition Tile,
    Direction Orientation,
    PlantState? Plant);
