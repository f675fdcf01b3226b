/*
 * Represents litter left on one map tile and decides which litter survives when more is dropped
 * there. Drop looks up the first live litter on the tile, gives up unless the new type strictly
 * outranks it, flags the old one removed, and adds the new entity through the simulation.
 * Cleanable drops also notify Rats. Removal only sets a flag, and At skips flagged litter.
 * WriteState and ReadState share one field order: player, type byte, tile, mirror flag.
 */
using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileRel.Sim.Disasters;
using BrileRel.Sim.Serialization;

public sealed class Litter : Entity
{
    public Litter(int id, int player, LitterType type, TilePosition tile, bool isMirrored)
        : base(id)
    {
        this.Player = player;
        this.Type = type;
        this.Tile = tile;
        this.IsMirrored = isMirrored;
    }

    public override EntityKind Kind => EntityKind.Litter;
    public int Player { get; }
    public LitterType Type { get; }
    public TilePosition Tile { get; }
    public bool IsMirrored { get; }
    public bool IsRemoved { get; private set; }

    /// <summary>The static animation for the litter's type.</summary>
    public int Animation => Type switch
    {
        LitterType.SodaCan => 1894,
        LitterType.Banana => 1896,
        LitterType.Paper => 1898,
        LitterType.Bottle => 1900,
        LitterType.Pee => 2248,
        LitterType.DeadRat => 2242,
        LitterType.Puke => 2060,
        LitterType.SootFloor => 3416,
        LitterType.SootWall => 3408,
        _ => 3412,
    };

    /// <summary>A new litter only replaces an old one of a strictly lower rank.</summary>
    public int Rank => RankOf(Type);
    public bool IsVomitInducing => Type is LitterType.Pee or LitterType.DeadRat or LitterType.Puke;
    public bool IsRubbish => Type is LitterType.SodaCan or LitterType.Banana or LitterType.Paper or LitterType.Bottle;
    /// <summary>
    /// Soot types are neither rubbish nor vomit-inducing, so they are never cleanable.
    /// </summary>
    public bool IsCleanable => this.IsVomitInducing || this.IsRubbish;

    public override void Update(Simulation simulation)
    {
    }

    internal static Litter? Drop(Simulation simulation, int player, LitterType type, TilePosition tile, bool isMirrored)
    {
        var wasEmpty = true;
        // Only the first live litter found on the tile is compared.
        var previous = At(simulation, tile).FirstOrDefault();
        if (previous is not null)
        {
            // Equal ranks also refuse. For example, Pee (2) replaces Banana (1), but Banana on Pee
            // returns null. Soot's 0x63 outranks every other rank listed.
            if (previous.Rank >= RankOf(type)) return null;
            // Stays true when the replaced litter was not cleanable, so Rats treat the tile as
            // previously empty.
            wasEmpty = !previous.IsCleanable;
            previous.IsRemoved = true;
        }

        var created = simulation.AddEntity((id) => new Litter(id, player, type, tile, isMirrored));
        if (created.IsCleanable) Rats.OnLittered(simulation, tile, wasEmpty);
        return created;
    }

    internal void Remove() => this.IsRemoved = true;
    internal static void RemoveAllAt(Simulation simulation, TilePosition tile)
    {
        // Non-cleanable litter such as soot is left in place.
        foreach (var litter in At(simulation, tile))
            if (litter.IsCleanable) litter.IsRemoved = true;
    }
    /// <summary>
    /// Removed litter stays in the entity list but is filtered out here.
    /// </summary>
    internal static IEnumerable<Litter> At(Simulation simulation, TilePosition tile) =>
        simulation.Entities.OfType<Litter>().Where((litter) => !litter.IsRemoved && litter.Tile == tile);

    private static int RankOf(LitterType type) => type switch
    {
        LitterType.Puke => 4,
        LitterType.DeadRat => 3,
        LitterType.Pee => 2,
        LitterType.SootFloor or LitterType.SootWall or LitterType.SootWindow => 0x63,
        _ => 1,
    };

    /// <inheritdoc/>
    protected override void WriteState(SimWriter writer)
    {
        writer.WriteInt32(this.Player);
        writer.WriteByte((byte)this.Type);
        writer.WriteTile(this.Tile);
        writer.WriteBool(this.IsMirrored);
    }

    internal static Litter ReadState(int id, SimReader reader)
    {
        var player = reader.ReadInt32();
        var type = reader.ReadByte();
        // Bytes outside 1..10 are rejected before the cast. Arguments are read left to right, so
        // the tile comes before the bool, matching WriteState.
        if (type is < 1 or > 10) throw new InvalidDataException($"Unknown litter type {type}.");
        return new(id, player, (LitterType)type, reader.ReadTile(), reader.ReadBool());
    }
}
