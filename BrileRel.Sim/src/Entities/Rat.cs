using BrileRel.Sim.Maps;

namespace BrileRel.Sim.Entities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrileRel.Sim.Serialization;

/// <summary>A rat: a moving mischief entity that runs between two rat holes on the ward floor.</summary>
public sealed class Rat : Entity
{
    /// <summary>Simulation ticks a rat takes to move from one path tile to the next.</summary>
    public const int TicksPerTile = 4;
    /// <summary>Ticks a rat spends rising out of its hole before it can step onto the floor.</summary>
    internal const int LeaveHoleTicks = 8;
    /// <summary>Ticks a rat spends withdrawing into its target hole before disappearing out of view.</summary>
    internal const int EnterHoleTicks = 8;
    /// <summary>Defensive bound on the length of the path a rat carries in a saved game.</summary>
    private const int MaxPath = 16384;
    /// <summary>The tile path between the two holes, including both ends.</summary>
    private readonly List<TilePosition> _path;

    /// <summary>Creates a rat on its origin hole's tile.</summary>
    public Rat(int id, int player, Rathole origin, Rathole target)
        : this(id, player, origin, target, []) { }

    /// <summary>
    /// The list is kept as given, so a loaded rat keeps its saved path, and BeginRun fills this
    /// same list in place.
    /// </summary>
    private Rat(int id, int player, Rathole origin, Rathole target, List<TilePosition> path)
        : base(id)
    {
        this.Player = player;
        this.Origin = origin;
        this.Target = target;
        this._path = path;
    }

    /// <inheritdoc/>
    public override EntityKind Kind => EntityKind.Rat;
    /// <summary>The visiting player.</summary>
    public int Player { get; }
    /// <summary>The hole the rat arrived through.</summary>
    public Rathole Origin { get; }
    /// <summary>The hole the rat is running to.</summary>
    public Rathole Target { get; }
    /// <summary>Which part of the route the rat is in.</summary>
    public RatPhase Phase { get; private set; } = RatPhase.Emerging;
    /// <summary>Ticks the current hole animation or step has left before the next phase begins.</summary>
    public int Timer { get; private set; }
    /// <summary>Index into <see cref="Path"/> of the tile the rat is currently stepping through.</summary>
    public int PathIndex { get; private set; }
    /// <summary>The route as tiles, inclusive of both ends; never null.</summary>
    public IReadOnlyList<TilePosition> Path => this._path;
    /// <summary>The tile the rat is currently stepping across.</summary>
    public TilePosition From => this._path.Count == 0 ? this.Origin.Tile : this._path[Math.Min(this.PathIndex, this._path.Count - 1)];
    /// <summary>The tile being stepped towards; equals <see cref="From"/> whenever the rat is not running.</summary>
    public TilePosition To => this.Phase == RatPhase.Running && this.PathIndex + 1 < this._path.Count ? this._path[this.PathIndex + 1] : this.From;
    /// <summary>Whether the rat has disappeared: into a hole, for lack of a path, or having been shot.</summary>
    public bool IsGone { get; private set; }

    /// <summary>Spawns a rat on <paramref name="origin"/>, running to an equiprobable other hole on <paramref name="holes"/>.</summary>
    /// <param name="simulation">The simulation that owns the random sequence and ids.</param>
    /// <param name="player">The visiting player.</param>
    /// <param name="origin">The hole the rat arrives through.</param>
    /// <param name="holes">Every recorded hole on the ward floor.</param>
    /// <returns>The new rat, or null when there is no other hole to run to.</returns>
    internal static Rat? Spawn(Simulation simulation, int player, Rathole origin, IReadOnlyList<Rathole> holes)
    {
        // Holes sharing the origin's tile are excluded, so a rat never runs back into the hole it
        // came from.
        var others = holes.Where((hole) => hole.Tile != origin.Tile).ToList();
        if (others.Count == 0) return null;
        // The draw is from 1 to Count inclusive, shifted to a zero-based index. With 3 other
        // holes, a draw of 1 to 3 picks index 0 to 2.
        var target = others[simulation.Random.NextInclusive(1, others.Count) - 1];
        var rat = simulation.AddEntity((id) => new Rat(id, player, origin, target));
        // Only north-wall origins play the emerge delay. Every other rat starts running at once
        // and may vanish immediately if no path is found.
        if (origin.Wall == Direction.North)
        {
            rat.Phase = RatPhase.Emerging;
            rat.Timer = LeaveHoleTicks;
        }
        else rat.BeginRun(simulation);
        return rat;
    }

    /// <inheritdoc/>
    public override void Update(Simulation simulation)
    {
        // The timer is decremented before the test, so a timer of 4 acts on the fourth update. A
        // timer already at 0 or below acts on the next update.
        if (this.IsGone || --this.Timer > 0) return;
        switch (this.Phase)
        {
            case RatPhase.Emerging: this.BeginRun(simulation); break;
            // PathIndex advances first, so WalkToNextTile checks whether a tile remains after the
            // one just reached.
            case RatPhase.Running: this.PathIndex++; this.WalkToNextTile(); break;
            // Entering ends here, with the rat gone after EnterHoleTicks.
            default: this.IsGone = true; break;
        }
    }

    /// <summary>Ends a visit early because the player shot it.</summary>
    internal void Shoot() => this.IsGone = true;

    private void BeginRun(Simulation simulation)
    {
        var map = simulation.Map;
        // The run is refused when no path exists, when the path has fewer than two tiles, or when
        // any tile lies inside a room (RoomId not 0). Clearing the path makes From fall back to
        // the origin tile.
        if (!simulation.Pathfinder.TryFindPath(map, this.Origin.Tile, this.Target.Tile, this._path)
            || this._path.Count < 2 || this._path.Any((tile) => map[tile.X, tile.Y].RoomId != 0))
        {
            this._path.Clear();
            this.IsGone = true;
            return;
        }
        this.Phase = RatPhase.Running;
        this.PathIndex = 0;
        this.WalkToNextTile();
    }
    private void WalkToNextTile()
    {
        // At the last tile, a rat whose target is a north or west hole plays the entering
        // animation; any other rat vanishes at once.
        if (this.PathIndex + 1 < this._path.Count)
            this.Timer = TicksPerTile;
        else if (this.Target.IsVisible)
        {
            this.Phase = RatPhase.Entering;
            this.Timer = EnterHoleTicks;
        }
        else this.IsGone = true;
    }

    internal static void WriteRathole(SimWriter writer, Rathole hole)
    {
        writer.WriteTile(hole.Tile);
        writer.WriteByte((byte)hole.Wall);
        writer.WriteInt32(hole.Parcel);
    }
    internal static Rathole ReadRathole(SimReader reader)
    {
        var tile = reader.ReadTile();
        var wall = reader.ReadByte();
        // Wall bytes above Direction.West are rejected.
        if (wall > (byte)Direction.West) throw new InvalidDataException($"Unknown rat hole wall {wall}.");
        return new(tile, (Direction)wall, reader.ReadInt32());
    }
    /// <inheritdoc/>
    protected override void WriteState(SimWriter writer)
    {
        writer.WriteInt32(this.Player);
        WriteRathole(writer, this.Origin);
        WriteRathole(writer, this.Target);
        writer.WriteByte((byte)this.Phase);
        writer.WriteInt32(this.Timer);
        writer.WriteInt32(this.PathIndex);
        // The count comes before the tiles; ReadState rejects counts above MaxPath.
        writer.WriteInt32(this._path.Count);
        foreach (var tile in this._path) writer.WriteTile(tile);
    }
    internal static Rat ReadState(int id, SimReader reader)
    {
        var player = reader.ReadInt32();
        var origin = ReadRathole(reader);
        var target = ReadRathole(reader);
        var phase = reader.ReadByte();
        if (phase > (byte)RatPhase.Entering) throw new InvalidDataException($"Unknown rat phase {phase}.");
        var timer = reader.ReadInt32(); var pathIndex = reader.ReadInt32(); var path = new List<TilePosition>();
        for (var count = reader.ReadCount(MaxPath); count-- > 0;) path.Add(reader.ReadTile());
        // Phase, timer and index are restored as saved, so the rat resumes mid-step.
        return new(id, player, origin, target, path) { Phase = (RatPhase)phase, Timer = timer, PathIndex = pathIndex };
    }
}
