using BrileRel.Sim.Definitions;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Rooms;

/// <summary>A marked room that hasn't been built yet. Its tiles carry
/// <c>AvoidTile</c> while it stands. People already inside when it is marked
/// are sent out and watched; the room is built once the last of them has left.</summary>
public sealed class ConstructionSite : Entity
{
    /// <summary>
    /// Cap on the watched count read from a save: 2^20 ids, at most 4 MiB of id data.
    /// </summary>
    const int MaxWatched = 1048576;

    // The boundary walk runs over every entity, so it is not repeated every tick:
    // once a check finds someone still inside, the next check runs CheckInterval
    // ticks later.
    //
    // A patient who leaves between checks is therefore released up to
    // CheckInterval - 1 ticks after departing, rather than the same tick.
    const int CheckInterval = 10;

    /// <summary>
    /// Entity ids, not references. Each check resolves them again, so a removed entity simply drops
    /// out.
    /// </summary>
    readonly List<int> _watched = [];

    internal ConstructionSite(int id, int player, TileRect area) : base(id)
    {
        Player = player;
        Area = area;
    }

    public override EntityKind Kind => EntityKind.ConstructionSite;

    public int Player { get; }
    public TileRect Area { get; }

    /// <summary>The plan to build. Null while the site is still being drawn.</summary>
    public RoomPlan? Plan { get; private set; }

    /// <summary>True once the site has a plan and is waiting to be built.</summary>
    public bool IsWaiting => Plan is not null;

    public IReadOnlyList<int> Watched => _watched;

    int Timer { get; set; }

    /// <summary>True once the site has finished or been unmarked.</summary>
    internal bool IsDone { get; private set; }

    /// <summary>The player's unfinished site, if there is one. A player has
    /// at most one at a time (see <see cref="Mark"/>).</summary>
    public static ConstructionSite? Of(Simulation simulation, int player)
    {
        foreach (Entity entity in simulation.Entities)
            if (entity is ConstructionSite { IsDone: false } site && site.Player == player)
                return site;
        return null;
    }

    /// <summary>Starts a site over <paramref name="area"/>, replacing anything the
    /// player had begun before.</summary>
    internal static ConstructionSite Mark(Simulation simulation, int player, TileRect area)
    {
        // The old site is unmarked before the new one sets its flags, so tiles both areas share
        // end up flagged rather than cleared.
        Of(simulation, player)?.Unmark(simulation);
        ConstructionSite site = simulation.AddEntity(
            id => new ConstructionSite(id, player, area));
        site.SetAvoid(simulation.Map, true);
        // Watch the boundary first, then expel.
        site.WatchAndExpel(simulation);
        return site;
    }

    internal void Unmark(Simulation simulation)
    {
        // Makes Unmark idempotent; Finish calls it as well.
        if (IsDone)
            return;
        SetAvoid(simulation.Map, false);
        IsDone = true;
        _watched.Clear();
        Timer = 0;
    }

    /// <summary>Called by <see cref="RoomBuilder.DrawRoom"/> once the marked area
    /// satisfies its definition and has been consumed.</summary>
    internal void Complete(Simulation simulation, RoomPlan plan)
    {
        Plan = plan;
        if (_watched.Count == 0)
        {
            // Nobody was inside the marked area when the room went up, so
            // nothing is waiting and the room can be built at once.
            if (HumanoidsInArea(simulation).Count == 0)
            {
                Finish(simulation);
                return;
            }
            WatchAndExpel(simulation);
        }
        // Update decrements before checking, so 1 means the first check runs on the next tick.
        Timer = 1;
    }

    public override void Update(Simulation simulation)
    {
        if (IsDone || Plan is null || Timer == 0)
            return;
        // With Timer at 10, the check runs on the tenth Update after it was set.
        if (--Timer > 0)
            return;

        // Drop everyone who is gone, despawning, or no longer inside the perimeter.
        (int left, int right, int top, int bottom) = Perimeter;
        // Same filter as HumanoidsInArea: a missing or despawning entity counts as gone.
        _watched.RemoveAll(id =>
        {
            if (simulation.FindEntity(id) is not Humanoid { IsDespawning: false } humanoid)
                return true;
            return !humanoid.IsObscuringArea(left, right, top, bottom);
        });
        if (_watched.Count > 0)
        {
            Timer = CheckInterval;
            return;
        }
        Finish(simulation);
    }

    /// <summary>The boundary a site watches and blocks: one tile outside its
    /// own footprint, so a straggler in the adjacent corridor counts too.</summary>
    (int Left, int Right, int Top, int Bottom) Perimeter
        => (Area.X - 1, Area.Right, Area.Y - 1, Area.Bottom);

    /// <summary>Removes the avoid flag first so the room's tiles see themselves
    /// as walkable, then runs the shared validation and construction path. A site
    /// that no longer passes the check builds nothing.</summary>
    void Finish(Simulation simulation)
    {
        // Plan is non-null here: both callers reach Finish only after Complete has set it.
        var plan = Plan!;
        // Unmark sets IsDone before the checks, so a site that fails them is finished anyway and
        // never retried.
        Unmark(simulation);
        if (RoomBuilder.Check(simulation.Map, simulation.Content, plan, Player) != RoomPlanProblem.None)
            return;
        if (simulation.Content.FindRoom(plan.RoomType) is not { } definition)
            return;
        Room room = RoomBuilder.Build(simulation, plan, definition);
        RoomRebuild.OnBuilt(simulation, room, Player);
        RoomPurchases.BuyNeededObjects(simulation, definition, Player);
    }

    /// <summary>Marks every occupant standing inside the marked area as
    /// watched-and-leaving. Their departure animates over several ticks, so the
    /// room rebuilds once the last of them has stepped out.</summary>
    void WatchAndExpel(Simulation simulation)
    {
        // Cleared first so a second call replaces the list instead of duplicating ids.
        _watched.Clear();
        foreach (Humanoid humanoid in HumanoidsInArea(simulation))
        {
            _watched.Add(humanoid.Id);
            humanoid.LeaveArea(simulation);
        }
    }

    /// <summary>Every live humanoid inside the perimeter.</summary>
    List<Humanoid> HumanoidsInArea(Simulation simulation)
    {
        (int left, int right, int top, int bottom) = Perimeter;
        var humanoids = new List<Humanoid>();
        foreach (Entity entity in simulation.Entities)
            if (entity is Humanoid { IsDespawning: false } humanoid
                && humanoid.IsObscuringArea(left, right, top, bottom))
                humanoids.Add(humanoid);
        return humanoids;
    }

    void SetAvoid(LevelMap map, bool avoid)
    {
        // Right and Bottom are exclusive, so this covers exactly Width by Height tiles. Tiles past
        // the map edge are skipped.
        for (int y = Area.Y; y < Area.Bottom; y++)
            for (int x = Area.X; x < Area.Right; x++)
                if (map.Contains(x, y))
                    map[x, y].Set(TileFlags.AvoidTile, avoid);
    }

    internal static ConstructionSite ReadState(int id, SimReader reader)
    {
        int player = reader.ReadInt32();
        var area = new TileRect(
            reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        // Fields are read in the order WriteState writes them; the initializer assigns Plan before
        // Timer to match.
        var site = new ConstructionSite(id, player, area)
        {
            Plan = reader.ReadBool() ? RoomPlanSerializer.Read(reader) : null,
            Timer = reader.ReadInt32()
        };
        int watched = reader.ReadCount(MaxWatched);
        for (int i = 0; i < watched; i++)
            site._watched.Add(reader.ReadInt32());
        return site;
    }

    protected override void WriteState(SimWriter writer)
    {
        writer.WriteInt32(Player);
        writer.WriteInt32(Area.X);
        writer.WriteInt32(Area.Y);
        // Width and Height are stored, not Right and Bottom, matching the TileRect constructor in
        // ReadState.
        writer.WriteInt32(Area.Width);
        writer.WriteInt32(Area.Height);
        writer.WriteBool(Plan is not null);
        if (Plan is not null)
            RoomPlanSerializer.Write(writer, Plan);
        writer.WriteInt32(Timer);
        writer.WriteInt32(_watched.Count);
        foreach (int id in _watched)
            writer.WriteInt32(id);
    }
}

/// <summary>A rectangle of whole tiles.</summary>
public readonly record struct TileRect(int X, int Y, int Width, int Height)
{
    /// <summary>
    /// Right and Bottom are exclusive: a rect at X 2 with Width 3 covers x 2, 3 and 4, and Right is
    /// 5.
    /// </summary>
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>
    /// Half-open like Right and Bottom. FromCorners adds 1 to each span because both corners are
    /// inclusive: (2,5) and (4,3) give X 2, Y 3, 3 by 3.
    /// </summary>
    public bool Contains(TilePosition tile)
        => tile.X >= X && tile.X < Right && tile.Y >= Y && tile.Y < Bottom;

    /// <summary>The rectangle spanned by two opposite corner tiles, either order.</summary>
    public static TileRect FromCorners(TilePosition a, TilePosition b) =>
        new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
            Math.Abs(a.X - b.X) + 1, Math.Abs(a.Y - b.Y) + 1);
}

/// <summary>Where a door or window will be installed, and on which tile
/// edge.</summary>
public readonly record struct DoorPlacement(
    TilePosition Tile,
    EdgeOrientation Edge);
