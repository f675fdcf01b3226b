using System.Linq;
using BrileRel.Client.Maps;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Ui;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Objects;
using BrileRel.Sim.Rooms;

namespace BrileRel.Client.Maps;

internal sealed class BuildRoomTool
{
    /// <summary>Plays a sound effect, by file name.</summary>
    public Action<string>? PlaySound { get; set; }

    /// <summary>Passes a line to the adviser.</summary>
    public Action<string>? Advise { get; set; }

    private enum Drag { None, New, Move, Resize }

    private enum Phase
    {
        Inactive,
        Blueprint,
        Door,
        Windows,
        Waiting,   // the blueprint went to the server, waiting for the site to begin
        Objects,
        Copy,      // putting down a copy of an existing room
    }

    private Phase _phase;
    private RoomDefinition? _room;
    private TileRect? _area;
    private Drag _drag;
    private TilePosition _dragStart;
    private TileRect _dragArea;
    private DoorPlacement? _door;
    private DoorPlacement? _hoverEdge;
    private RoomPlanProblem _problem;
    private RoomPlan? _sentPlan;
    private long _sentTick;
    private int _roomId;
    private string? _message;

    /// <summary>What the next click does, and the pointer it shows.</summary>
    public GameCursor? Cursor(TilePosition? hovered) => _phase switch
    {
        Phase.Door or Phase.Windows => GameCursor.ResizeRoom,
        Phase.Copy => GameCursor.MoveRoom,
        Phase.Blueprint => _drag switch
        {
            Drag.Move => GameCursor.MoveRoom,
            Drag.Resize => EdgeCursor(_dragArea, _dragStart),
            Drag.New => GameCursor.ResizeRoom,

            // The blueprint's own edge is for resizing it: an arrow says which way.
            _ when _area is { } area && hovered is { } at && area.Contains(at)
                => at.X <= area.X || at.X >= area.Right - 1
                   || at.Y <= area.Y || at.Y >= area.Bottom - 1
                   ? EdgeCursor(area, at)
                   : GameCursor.MoveRoom,

            _ => GameCursor.ResizeRoom,
        },
        _ => null,
    };

    private static GameCursor EdgeCursor(TileRect area, TilePosition at)
    {
        // Right and Bottom are exclusive, so the last row and column are Right - 1 and Bottom - 1.
        bool atTop = at.Y == area.Y, atLeft = at.X == area.X;
        bool atBottom = at.Y == area.Bottom - 1, atRight = at.X == area.Right - 1;

        // Corner tiles resize both ways, so they get the four-way arrow.
        return atLeft && atTop || atLeft && atBottom || atRight && atTop || atRight && atBottom
            ? GameCursor.AllArrows
            : atLeft || atRight ? GameCursor.WestEastArrow : GameCursor.NorthSouthArrow;
    }

    /// <summary>The room's blueprint, so drawing it doesn't depend on where the click was.</summary>
    public RoomBlueprint? Blueprint => _blueprint;

    /// <summary>The object a click would take, if the player is picking that up.</summary>
    public int HighlightedObject => _pickingUp ? _highlightedObject : 0;

    /// <summary>The object being put in the room, as renderers describe it, and where it is.</summary>
    public (string ObjectType, TilePosition Tile, Direction Orientation, Microsoft.Xna.Framework.Color Tint)? Ghost =>
        _placing is null || _ghostTile is not { } tile || _pickingUp
            ? null
            : (_placing.Id, tile, _orientation,
                _placeProblem == ObjectPlacementProblem.None ? Microsoft.Xna.Framework.Color.White : BlockedGhost);

    public void DrawPreview(SpriteBatch batch, Texture2D diamond)
    {
        if (_phase != Phase.Objects || _placing is null || _ghostTile is not { } tile || _pickingUp)
        {
            return;
        }

        // An orientation missing from the definition draws no footprint.
        if (!_placing.Orientations.TryGetValue(_orientation, out var view))
        {
            return;
        }

        foreach (var piece in view.Footprint)
        {
            DrawDiamond(batch, diamond, new TilePosition(tile.X + piece.X, tile.Y + piece.Y), FootprintTint);
        }
    }

    /// <summary>The planning screen's question about the building tool.</summary>
    public (TutorialBuildStage Stage, string? Room, TutorialBlueprint Blueprint, bool? Fits, int MissingObjects) TutorialState(
        global::BrileRel.Sim.Simulation? simulation, int player)
    {
        var stage = _phase switch
        {
            Phase.Blueprint => TutorialBuildStage.Blueprint,
            Phase.Door => TutorialBuildStage.Door,
            Phase.Windows or Phase.Waiting => TutorialBuildStage.Windows,
            Phase.Objects => TutorialBuildStage.Objects,
            _ => TutorialBuildStage.None,
        };

        // Why the dragged shape doesn't fit, so the screen can answer the
        // player and say how to make it fit.
        var blueprint = TutorialBlueprint.NoArea;
        if (_phase == Phase.Blueprint && _area is { } area && _room is not null)
        {
            bool tooSmall = area.Width < _room.MinimumSize || area.Height < _room.MinimumSize;
            bool hasInvalid = false;

            for (int x = area.X; x < area.Right && !hasInvalid; x++)
            for (int y = area.Y; y < area.Bottom && !hasInvalid; y++)
            {
                // Off-map tiles are tested first, so CheckTile only sees tiles on the map. The
                // loops stop at the first bad tile.
                hasInvalid = !simulation!.Map.Contains(x, y)
                             || RoomBuilder.CheckTile(simulation.Map, area, new TilePosition(x, y), player)
                             != RoomPlanProblem.None;
            }

            blueprint = (tooSmall, hasInvalid) switch
            {
                (true, true) => TutorialBlueprint.TooSmallAndInvalid,
                (true, _) => TutorialBlueprint.TooSmall,
                (_, true) => TutorialBlueprint.Invalid,
                _ => _problem == RoomPlanProblem.None
                    ? TutorialBlueprint.Fine
                    : TutorialBlueprint.Invalid,
            };
        }

        // Whether the next click would be accepted, where there is one to judge.
        bool? fits = _phase switch
        {
            Phase.Door => _door is null ? null : _problem == RoomPlanProblem.None,
            Phase.Windows => _hoverEdge is { } edge && edge != _door && !_windows.Contains(edge)
                ? _problem == RoomPlanProblem.None
                : null,
            Phase.Objects => _placing is null || _ghostTile is null
                ? null
                : _placeProblem == ObjectPlacementProblem.None,
            _ => null,
        };

        // Missing already subtracts commands in flight, so the count drops as soon as a click is
        // sent.
        int missingObjects = _phase == Phase.Objects
            ? Missing(simulation!).Sum(m => m.Missing)
            : 0;

        return (stage, IsActive ? _room?.Id : null, blueprint, fits, missingObjects);
    }

    /// <summary>What the in-progress room would be, if there is anything to draw.</summary>
    private RoomBlueprint? CreateBlueprint(global::BrileRel.Sim.Simulation? simulation, int player)
    {
        if (_area is not { } area || _phase is not (Phase.Blueprint or Phase.Door or Phase.Windows or Phase.Waiting or Phase.Copy))
        {
            return null;
        }

        if (_phase == Phase.Copy)
        {
            // Colour the tiles the server would check, so the player can see why
            // the copy doesn't fit.
            var copyMap = simulation!.Map;
            var copyBlueprint = RoomBlueprint.Create(area, tile =>
                copyMap.Contains(tile.X, tile.Y) && RoomBuilder.CheckTile(copyMap, area, tile, player) == RoomPlanProblem.None);

            if (_door is { } copyDoor)
            {
                copyBlueprint.SetDoor(copyDoor, _problem == RoomPlanProblem.None, _room?.SwingDoors ?? false);
            }

            return copyBlueprint;
        }

        // Each tile is coloured by its own check; a blueprint that is wrong as a
        // whole is bad everywhere.
        if (_phase == Phase.Blueprint)
        {
            var map = simulation!.Map;
            // These problems concern the room as a whole, so every tile is drawn as bad.
            bool allBad = _problem is RoomPlanProblem.UnknownRoomType or RoomPlanProblem.TooSmall;

            return RoomBlueprint.Create(area, tile =>
                !allBad && map.Contains(tile.X, tile.Y) &&
                RoomBuilder.CheckTile(map, area, tile, player) == RoomPlanProblem.None);
        }

        // Past the blueprint step the area was accepted, so every tile is drawn as good.
        var blueprint = RoomBlueprint.Create(area, _ => true, placed: true);

        if (_phase == Phase.Door)
        {
            // The door follows the cursor, so colour it on its own.
            if (_door is { } door)
            {
                blueprint.SetDoor(door, _problem == RoomPlanProblem.None, _room?.SwingDoors ?? false);
            }

            return blueprint;
        }

        // The windows and waiting steps only follow a door that was accepted, so the door is set
        // and valid here.
        blueprint.SetDoor(_door!.Value, valid: true, _room?.SwingDoors ?? false);

        foreach (var window in _windows)
        {
            blueprint.SetWindow(window, valid: true);
        }

        // A window the next click would put.
        if (_phase == Phase.Windows && _hoverEdge is { } potential && potential != _door && !_windows.Contains(potential))
        {
            blueprint.SetWindow(potential, _problem == RoomPlanProblem.None);
        }

        return blueprint;
    }

    /// <summary>Carries on with a room that already exists, from its contents.</summary>
    public void StartEditing(RoomDefinition room, int roomId, long tick)
    {
        // Start resets _editing and the phase, so these must be set after it.
        Start(room);
        _roomId = roomId;
        _phase = Phase.Objects;
        _editing = true;
        // Seeds the timeout UpdateObjects uses to give up on an edited room that stays open.
        _sentTick = tick;
    }

    /// <summary>Leaves the screen this tool is running in.</summary>
    public void Stop()
    {
        _phase = Phase.Inactive;
        _editing = false;
        _extras.Clear();
        StopPlacing();
    }

    public bool IsActive => _phase != Phase.Inactive;

    /// <summary>The room being built, while the tool is running.</summary>
    public RoomDefinition? RoomType => IsActive ? _room : null;

    /// <summary>True while deciding what the room has inside it.</summary>
    public bool IsFurnishing => _phase == Phase.Objects;

    /// <summary>True while there is an editing panel to show.</summary>
    public bool HasEditPanel => _phase is Phase.Blueprint or Phase.Door or Phase.Windows or Phase.Objects or Phase.Waiting;

    /// <summary>The checklist entry the next click works on.</summary>
    public EditPanelStep PanelStep => _phase switch
    {
        Phase.Blueprint => EditPanelStep.Walls,
        Phase.Door => EditPanelStep.Door,
        Phase.Windows or Phase.Waiting => EditPanelStep.Windows,
        Phase.Objects => EditPanelStep.Objects,
        _ => EditPanelStep.None,
    };

    /// <summary>
    /// The windows step can always confirm, because windows are optional and the plan is checked in
    /// full on Enter.
    /// </summary>
    public bool CanPressConfirm(global::BrileRel.Sim.Simulation simulation) => _phase switch
    {
        Phase.Blueprint => _area is not null && _problem == RoomPlanProblem.None,
        Phase.Windows => true,
        Phase.Objects => CanConfirm(simulation),
        _ => false,
    };

    public bool IsPlacingObject => _phase == Phase.Objects && _placing is not null;
    public bool IsPickingUp => _pickingUp;

    private readonly List<DoorPlacement> _windows = [];
    private readonly List<Pending> _pending = [];
    private readonly List<ObjectDefinition> _extras = [];

    /// <summary>True while carrying on with a room that already exists.</summary>
    public bool IsEditing => _editing && _phase == Phase.Objects;

    /// <summary>
    /// True while an edit waits for people to leave: the room is open or closing.
    /// </summary>
    public bool IsWaitingForRoom(global::BrileRel.Sim.Simulation simulation) =>
        _editing && _phase == Phase.Objects && simulation.FindEntity(_roomId) is Room { IsActive: true } or Room { IsClosing: true };

    public int RoomId => _roomId;

    /// <summary>What the room still needs, while it is being furnished.</summary>
    public IReadOnlyList<(string ObjectType, int Missing)> Missing(global::BrileRel.Sim.Simulation simulation) =>
        _phase == Phase.Objects && simulation.FindEntity(_roomId) is Room room
            ? Remaining(simulation, room)
            : [];

    /// <summary>True when the room being furnished can be confirmed now.</summary>
    public bool CanConfirm(global::BrileRel.Sim.Simulation simulation) =>
        _phase == Phase.Objects && simulation.FindEntity(_roomId) is Room room && CanConfirm(simulation, room, _player);

    private bool CanConfirm(global::BrileRel.Sim.Simulation simulation, Room room, int player) =>
        _pending.Count == 0 && Remaining(simulation, room).Count == 0 && RoomBuilder.CanConfirm(simulation, room, player);

    /// <summary>Adds an object the room allows to the ones to put in, placing it next unless an extra is already being placed.</summary>
    public void PlaceExtra(ObjectDefinition definition)
    {
        if (_phase != Phase.Objects || _room is null || !_room.Allows(definition.Id) || definition.Orientations.Count == 0)
        {
            return;
        }

        // Inserting right after the last extra of the same type keeps extras of one kind together
        // in the queue.
        int last = _extras.FindLastIndex(e => e.Id == definition.Id);
        _extras.Insert(last < 0 ? _extras.Count : last + 1, definition);

        if (_placingExtra)
        {
            return;
        }

        // Moved to the front because UpdateObjects always takes the next extra from index 0.
        // Remove takes out the first equal entry, so the count of this type is unchanged.
        _extras.Remove(definition);
        _extras.Insert(0, definition);
        _pickingUp = false;
        // Orientations is non-empty (checked above), so First finds the first orientation
        // clockwise from North that the object has.
        StartPlacing(definition, Turns.First(definition.Orientations.ContainsKey));
        _placingExtra = true;
    }

    /// <summary>Whether to set aside spending for the average room's contents.</summary>
    public bool AverageContents { get; set; }

    /// <summary>
    /// The objects the player's open rooms of this kind hold on average, rounded,
    /// and at least what the room needs.
    /// </summary>
    public static Dictionary<string, int> ComputeAverageContents(
        global::BrileRel.Sim.Simulation simulation, RoomDefinition definition, int player)
    {
        var rooms = simulation.Entities.OfType<Room>()
            .Where(r => r.IsActive && !r.IsCrashed && r.RoomType == definition.Id &&
                        RoomBuilder.IsOwnedBy(simulation.Map, r, player))
            .Select(r => r.Id).ToHashSet();

        var totals = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var roomObject in simulation.Entities.OfType<RoomObject>()
                     .Where(o => rooms.Contains(o.RoomId)))
        {
            totals[roomObject.ObjectType] = totals.GetValueOrDefault(roomObject.ObjectType) + 1;
        }

        var needed = definition.NeededObjects ?? new Dictionary<string, int>();
        var result = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (var (type, total) in totals)
        {
            // A type the rooms hold that this kind of room neither needs nor allows is kept with a
            // count of 0, so it produces no extras.
            result[type] = !needed.ContainsKey(type) && definition.AdditionalObjects?.Contains(type) != true
                ? 0
                : (2 * total + rooms.Count) / (2 * rooms.Count);
        }

        foreach (var (type, count) in needed)
        {
            // The needed count is a floor. A needed type no open room holds still gets its full
            // count.
            result[type] = Math.Max(result.GetValueOrDefault(type), count);
        }

        return result;
    }

    private void AddAverageExtras(global::BrileRel.Sim.Simulation simulation, int player)
    {
        var needed = _room!.NeededObjects ?? new Dictionary<string, int>();

        foreach (var (type, count) in ComputeAverageContents(simulation, _room, player)
                     .OrderBy(pair => pair.Key, StringComparer.Ordinal))
        {
            if (simulation.Content.FindObject(type) is not { Orientations.Count: > 0 } definition)
            {
                continue;
            }

            // Only the part above what the room needs becomes extras, because the needed objects
            // are placed anyway. For example, needed 1 and average 3 adds two extras.
            for (int need = needed.GetValueOrDefault(type); need < count; need++)
            {
                _extras.Add(definition);
            }
        }
    }

    /// <summary>Puts back the extra objects the room being rebuilt held.</summary>
    private void AddRebuildExtras(global::BrileRel.Sim.Simulation simulation, int player, Room room)
    {
        // The player index is bounds-checked before Hospitals is read. Only the rebuild of this
        // very room gives back extras.
        if (player < 0 || player >= simulation.Hospitals.Count
                       || simulation.Hospitals[player].Rebuild is not { } rebuild
                       || rebuild.RoomId != room.Id)
        {
            return;
        }

        foreach (var type in rebuild.ExtraObjects)
        {
            if (simulation.Content.FindObject(type) is not { Orientations.Count: > 0 } definition || !_room!.Allows(type))
            {
                continue;
            }

            _extras.Add(definition);
        }
    }

    /// <summary>The object the next click would place, if there is one.</summary>
    public string? PlacingId => _placing?.Id;

    /// <summary>Chooses the object the next click would place, turning on each click.</summary>
    public void Choose(ObjectDefinition definition)
    {
        // Objects with no orientation are refused, because StartPlacing's First would find none.
        if (_phase != Phase.Objects || definition.Orientations.Count == 0)
        {
            return;
        }

        // Choosing the object already held turns it instead.
        if (_placing?.Id == definition.Id)
        {
            Turn();
        }
        else
        {
            _pickingUp = false;
            StartPlacing(definition, Turns.First(definition.Orientations.ContainsKey));
        }
    }

    /// <summary>How many objects of that kind the player has said should be placed here.</summary>
    public int ExtrasToPlace(string objectType) => _extras.Count(e => e.Id == objectType);

    public void StartCopy(global::BrileRel.Sim.Simulation simulation, Room source)
    {
        if (simulation.Content.FindRoom(source.RoomType) is not { } definition ||
            simulation.FindEntity(source.DoorId) is not RoomDoor sourceDoor)
        {
            return;
        }

        // Start clears _copy and _copyObjects, so it must come before they are filled.
        Start(definition);

        var origin = new TilePosition(source.Area.X, source.Area.Y);

        // Door and objects are stored as offsets from the source's top-left tile, so they can be
        // moved with the cursor.
        _copy = (source.Area.Width, source.Area.Height,
            new DoorPlacement(new TilePosition(sourceDoor.Tile.X - origin.X, sourceDoor.Tile.Y - origin.Y), sourceDoor.Edge));

        _copyObjects.Clear();

        // Ordered by id, so the copy places objects in the order the source got them. Destroyed
        // objects are left out.
        foreach (var roomObject in simulation.Entities.OfType<RoomObject>()
                     .Where(o => o.RoomId == source.Id && !o.IsDestroyed)
                     .OrderBy(o => o.Id))
        {
            _copyObjects.Add((roomObject.ObjectType,
                new TilePosition(roomObject.Tile.X - origin.X, roomObject.Tile.Y - origin.Y), roomObject.Orientation));
        }

        _phase = Phase.Copy;
    }

    public bool IsCopying => _phase == Phase.Copy;

    private Command? UpdateCopy(global::BrileRel.Sim.Simulation simulation, int player, BuildInput input)
    {
        // The pattern fails only when _copy is null, so a copy that was never started also ends
        // the tool.
        if (input.Back || input.RightClicked || _copy is not var (width, height, door))
        {
            _phase = Phase.Inactive;
            _copy = null;
            _copyObjects.Clear();
            return null;
        }

        if (input.Hovered is not { } hovered)
        {
            _area = null;
            _door = null;
            return null;
        }

        _area = new TileRect(hovered.X, hovered.Y, width, height);
        // The door keeps its offset from the room's top-left corner. For example, offset (2,0)
        // with the cursor at (10,4) puts the door at (12,4).
        _door = door with { Tile = new TilePosition(hovered.X + door.Tile.X, hovered.Y + door.Tile.Y) };

        _windows.Clear();
        _problem = RoomBuilder.Check(
            simulation.Map, simulation.Content, new RoomPlan(_room!.Id, _area.Value, _door.Value), player);

        if (!input.LeftPressed || _problem != RoomPlanProblem.None)
        {
            return null;
        }

        PlaySound?.Invoke("buildclk.wav");

        // Leave this screen first, so a refusal shows as itself rather than as the
        // copy still being put down.
        _copy = null;

        BuildRoomCommand? command = Submit(simulation, player);
        if (command is null)
        {
            // Submit refused, so the copy is put back and the player can still put it down
            // elsewhere.
            _copy = (width, height, door);
            _phase = Phase.Copy;
        }

        return command;
    } 

    /// <summary>Begins building a room of that kind, from an empty blueprint.</summary>
    public void Start(RoomDefinition room)
    {
        _copy = null;
        _copyObjects.Clear();
        _editing = false;

        _room = room;
        _phase = Phase.Blueprint;
        _area = null;
        _drag = Drag.None;
        _door = null;
        _windows.Clear();
        _pending.Clear();
        _problem = RoomPlanProblem.None;
        _message = null;
        _blueprint = null;
        _markedArea = null;
        _extras.Clear();
        StopPlacing();
    }

    /// <summary>One click the player wanted, as something the server can refuse.</summary>
    public Command? Update(global::BrileRel.Sim.Simulation simulation, int player, BuildInput input)
    {
        if (_room is null)
        {
            return null;
        }

        // Kept for public members called without a player, such as Status and CanConfirm.
        _player = player;

        var command = _phase switch
        {
            Phase.Blueprint => UpdateBlueprint(simulation, player, input),
            Phase.Door => UpdateDoor(simulation, player, input),
            Phase.Windows => UpdateWindows(simulation, player, input),
            Phase.Waiting => UpdateWaiting(simulation, player, input),
            Phase.Objects => UpdateObjects(simulation, player, input),
            Phase.Copy => UpdateCopy(simulation, player, input),
            _ => null,
        };

        // Rebuilt after every update, so Blueprint matches the phase the update just moved to.
        _blueprint = CreateBlueprint(simulation, player);
        return command;
    }

    public string Status(global::BrileRel.Sim.Simulation? simulation)
    {
        if (_room is null)
        {
            return string.Empty;
        }

        string site = simulation is null
            ? UiText.Room(_room)
            : UiText.Room(_room) + " (" + MoneyText.Format(simulation.Rules.BuildCost(_room)) + ")";
        string note = _message is null ? string.Empty : "   (" + _message + ")";

        return _phase switch
        {
            Phase.Blueprint when _area is null =>
                UiText.Format("brilerel.build_tool.drag_out", "%1%: drag out the blueprint, at least %2% by %3%%4%   Esc: cancel",
                    site, _room.MinimumSize, _room.MinimumSize, note),
            Phase.Blueprint when simulation is not null && IsRebuilding(simulation, _player) =>
                UiText.Format("brilerel.build_tool.resize_rebuild", "%1%: drag the blueprint's edges to resize it, its middle to move it%2%%3%   Enter: done   Esc: delete the room (half its cost back)",
                    site, Explain(_problem), note),
            Phase.Blueprint =>
                UiText.Format("brilerel.build_tool.resize", "%1%: drag the blueprint's edges to resize it, its middle to move it%2%%3%   Enter: done   Esc: cancel",
                    site, Explain(_problem), note),
            Phase.Door => UiText.Format("brilerel.build_tool.door", "%1%: place the door%2%%3%   Esc: back to the blueprint",
                site, Explain(_problem), note),
            Phase.Windows => UiText.Format("brilerel.build_tool.windows", "%1%: place windows if you like, click one again to remove it%2%%3%   Enter: done   Esc: back to the blueprint",
                site, Explain(_problem), note),
            Phase.Waiting => simulation is null || ConstructionSite.Of(simulation, _player) is not { IsWaiting: true } waitingSite || waitingSite.Watched is not { Count: > 0 }
                ? UiText.Format("brilerel.build_tool.building", "%1%: building...", site)
                : UiText.Format("brilerel.build_tool.waiting", "%1%: waiting for people to leave the site   Esc: back to the blueprint",
                    site),
            Phase.Objects => ObjectsStatus(simulation),
            Phase.Copy => UiText.Format("brilerel.build_tool.copy", "%1%: copy of a room, the same size, door and objects; click to put it down%2%%3%   Esc or right click: cancel",
                site, Explain(_problem), note),
            _ => string.Empty,
        };
    }

    private RoomBlueprint? _blueprint;
    private TileRect? _markedArea;
    private int _player;

    private ObjectDefinition? _placing;
    private Direction _orientation;
    private TilePosition? _ghostTile;
    private bool _placingExtra;
    private (int Width, int Height, DoorPlacement Door)? _copy;
    private readonly List<(string ObjectType, TilePosition Tile, Direction Orientation)> _copyObjects = [];
    private ObjectPlacementProblem _placeProblem;
    private bool _pickingUp;
    private int _highlightedObject;
    private bool _editing;

    /// <summary>Leaves the screen, asking for the work done so far back.</summary>
    public Action? AbandonRequested { get; set; }

    private Command? UpdateBlueprint(global::BrileRel.Sim.Simulation simulation, int player, BuildInput input)
    {
        if (input.Back)
        {
            if (IsRebuilding(simulation, player))
            {
                AbandonRequested?.Invoke();
                return null;
            }

            _phase = Phase.Inactive;
            return null;
        }

        if (input.LeftPressed && input.Hovered is { } start)
        {
            BeginDrag(start);
        }

        if (input.LeftDown && _drag != Drag.None && input.Hovered is { } at)
        {
            _area = Dragged(at);
        }

        if (input.LeftReleased)
        {
            _drag = Drag.None;
        }

        // Checked every update, so the status and colours follow the drag live.
        _problem = _area is { } area ? RoomBuilder.CheckArea(simulation.Map, _room!, area, player) : RoomPlanProblem.None;

        // A room that would cut parts of the hospital off is refused now, while
        // there is still something to change.
        if (input.Confirm && _area is { } typed && _problem == RoomPlanProblem.None
            && RoomBuilder.CheckReachability(simulation.Map, typed) is var stranded && stranded != RoomPlanProblem.None)
        {
            _problem = stranded;
            PlaySound?.Invoke("wrong2.wav");
            Advise?.Invoke(UiText.Get("adviser.room_forbidden_non_reachable_parts", "Placing the room in this location would result in parts of the hospital not being reachable."));
        }

        if (input.Confirm && _area is { } confirmed && _problem == RoomPlanProblem.None)
        {
            _phase = Phase.Door;
            _door = null;
        }

        return null;
    }

    private void BeginDrag(TilePosition start)
    {
        _dragStart = start;

        if (_area is not { } area || !area.Contains(start))
        {
            // A fresh rectangle between the two corners, shown live as the player
            // drags.
            _drag = Drag.New;
            // A new drag starts as a single tile, at the tile first pressed.
            _area = new TileRect(start.X, start.Y, 1, 1);
            return;
        }

        // Resize and move are worked out from this snapshot, not from the live area, so a drag
        // never builds on itself from one update to the next.
        _dragArea = area;

        // On the blueprint's walls resizes the room; inside it moves it.
        bool onEdge = start.X == area.X || start.X == area.Right - 1 || start.Y == area.Y || start.Y == area.Bottom - 1;
        _drag = onEdge ? Drag.Resize : Drag.Move;
    }

    private TileRect Dragged(TilePosition at)
    {
        var start = _dragStart;
        var area = _dragArea;

        switch (_drag)
        {
            case Drag.Move:
                // Moves by the cursor's offset from the press. For example, area at (5,5), press
                // (6,6) and cursor (8,7) gives (7,6).
                return area with { X = area.X + at.X - start.X, Y = area.Y + at.Y - start.Y };

            case Drag.Resize:
                int left = area.X, top = area.Y, right = area.Right - 1, bottom = area.Bottom - 1;

                // A press on a corner moves both of its edges. A press on one side leaves the
                // other axis alone.
                if (start.X == area.X) { left = at.X; } else if (start.X == area.Right - 1) { right = at.X; }
                if (start.Y == area.Y) { top = at.Y; } else if (start.Y == area.Bottom - 1) { bottom = at.Y; }

                return TileRect.FromCorners(new TilePosition(left, top), new TilePosition(right, bottom));

            default:
                // Drag.New: the rectangle between the first pressed tile and the cursor.
                return TileRect.FromCorners(start, at);
        }
    }

    private Command? UpdateDoor(global::BrileRel.Sim.Simulation simulation, int player, BuildInput input)
    {
        if (input.Back)
        {
            return BackToBlueprint();
        }

        var area = _area!.Value;

        // The blueprint the site shows is the rectangle, so draw that one
        // first, then place the door on it.
        if (_markedArea != area)
        {
            _markedArea = area;
            // _markedArea is set before the command goes out, so the mark is sent once per area.
            // BackToBlueprint and the waiting step clear it.
            return new MarkBlueprintCommand(_room!.Id, area);
        }

        _door = input.Hovered is { } at ? RoomBuilder.WallNear(area, at, input.FractionX, input.FractionY) : null;
        // With nothing hovered there is no door, and DoorNotOnPerimeter keeps the click from being accepted.
        _problem = _door is { } door ? RoomBuilder.CheckDoor(simulation.Map, simulation.Content, area, door, _room!.SwingDoors) : RoomPlanProblem.DoorNotOnPerimeter;

        if (!input.LeftPressed || _door is null || _problem != RoomPlanProblem.None)
        {
            return null;
        }

        PlaySound?.Invoke("buildclk.wav");

        // Windows from an earlier door are cleared, because the door may now stand where one of
        // them was.
        _windows.Clear();

        // Only rooms whose walls take windows get the windows step.
        if (_room!.Walls.HasWindows)
        {
            _phase = Phase.Windows;
            return null;
        }

        return Submit(simulation, player);
    }

    private Command? UpdateWindows(global::BrileRel.Sim.Simulation simulation, int player, BuildInput input)
    {
        if (input.Back)
        {
            _windows.Clear();
            return BackToBlueprint();
        }

        var area = _area!.Value;

        _hoverEdge = input.Hovered is { } at ? RoomBuilder.WallNear(area, at, input.FractionX, input.FractionY) : null;
        _problem = RoomPlanProblem.None;

        // An edge that already holds a window is not checked, so _problem stays None and a click
        // there removes the window.
        if (_hoverEdge is { } potential && !_windows.Contains(potential))
        {
            _problem = RoomBuilder.CheckWindow(simulation.Map, _room!, area, _door!.Value, potential);
        }

        if (input.LeftPressed && _hoverEdge is { } edge)
        {
            if (_windows.Remove(edge))
            {
                PlaySound?.Invoke("de_build.wav");
            }
            else if (_problem == RoomPlanProblem.None)
            {
                _windows.Add(edge);
                PlaySound?.Invoke("buildclk.wav");
            }
        }

        if (input.Confirm)
        {
            // The whole plan is checked again on confirm, since each window was only checked on
            // its own.
            var plan = new RoomPlan(_room!.Id, area, _door!.Value, [.. _windows]);
            _problem = RoomBuilder.Check(simulation.Map, simulation.Content, plan, player);

            if (_problem == RoomPlanProblem.None)
            {
                return Submit(simulation, player);
            }
        }

        return null;
    }

    private BuildRoomCommand? Submit(global::BrileRel.Sim.Simulation simulation, int player)
    {
        // Rebuilding refunds what the room cost, so putting it down again is no
        // more money than the player already paid.
        if (!IsRebuilding(simulation, player) && !RoomPurchases.CanAfford(simulation, _room!, player))
        {
            _message = UiText.Format("brilerel.build_tool.room_costs", "not enough money: the room costs %1%",
                MoneyText.Format(simulation.Rules.BuildCost(_room!)));
            return null;
        }

        _sentPlan = new RoomPlan(_room!.Id, _area!.Value, _door!.Value, [.. _windows]);
        // The waiting timeout counts from here.
        _sentTick = simulation.Tick;
        _phase = Phase.Waiting;
        _message = null;

        return new BuildRoomCommand(_sentPlan);
    }

    /// <summary>True while the player's hospital is rebuilding a room of this kind.</summary>
    private bool IsRebuilding(global::BrileRel.Sim.Simulation simulation, int player) =>
        player >= 0 && player < simulation.Hospitals.Count
        && simulation.Hospitals[player].Rebuild is { RoomId: 0 } rebuild
        && rebuild.RoomType == _room?.Id;

    private UnmarkBlueprintCommand BackToBlueprint()
    {
        _phase = Phase.Blueprint;
        _markedArea = null;

        return new UnmarkBlueprintCommand();
    }

    // ---- Waiting, then furnishing ---------------------------------------

    private Command? UpdateWaiting(global::BrileRel.Sim.Simulation simulation, int player, BuildInput input)
    {
        var site = ConstructionSite.Of(simulation, player);

        if (site is { IsWaiting: true })
        {
            // Still waiting for people to leave the site, so the wait starts
            // over.
            if (input.Back)
            {
                _windows.Clear();
                return BackToBlueprint();
            }

            // The timeout starts again on every update while the site is waiting. It only counts
            // from the update when waiting ends.
            _sentTick = simulation.Tick;
            return null;
        }

        // The site is no longer waiting, so look for the room it became.
        var room = simulation.Entities.OfType<Room>().FirstOrDefault(r => !r.IsActive && r.Area == _sentPlan!.Area &&
                                                                          r.RoomType == _sentPlan.RoomType &&
                                                                          RoomBuilder.IsOwnedBy(simulation.Map, r, player));
        if (room is not null)
        {
            _roomId = room.Id;
            _markedArea = null;
            _phase = Phase.Objects;
            // A room that was already paid for is carried on with, rather than
            // furnished from nothing.
            _editing = room.IsPaid;
            _pending.Clear();
            StopPlacing();

            // A new room can start with the average room's contents; a rebuilt
            // one gets back the extras it held.
            if (AverageContents && !_editing && _copyObjects.Count == 0)
            {
                AddAverageExtras(simulation, player);
            }

            if (_editing)
            {
                AddRebuildExtras(simulation, player, room);
            }

            return null;
        }

        // No room appeared, so once the wait runs out the server is taken to have
        // refused it.
        if (simulation.Tick > _sentTick + CommandTimeoutTicks)
        {
            _phase = Phase.Blueprint;
            _message = IsRebuilding(simulation, player) || RoomPurchases.CanAfford(simulation, _room!, player)
                ? UiText.Get("brilerel.build_tool.cannot_build_there", "the room could not be built there")
                : UiText.Get("brilerel.build_tool.not_enough_money", "not enough money");
        }

        return null;
    }

    private Command? UpdateObjects(global::BrileRel.Sim.Simulation simulation, int player, BuildInput input)
    {
        // Once the room is open, the tool stays only while an edit is under way and the edit has
        // not run past the timeout.
        if (simulation.FindEntity(_roomId) is not Room room ||
            (room.IsActive && (!_editing || simulation.Tick > _sentTick + CommandTimeoutTicks)))
        {
            // The room is gone, or it is open and no edit is waiting on it. Either
            // way there is nothing more to do here.
            _phase = Phase.Inactive;
            _editing = false;
            return null;
        }

        // An open or closing room is left untouched. Furnishing resumes when the room is neither.
        if (room.IsActive || room.IsClosing)
        {
            // People have to leave before more can be put in.
            return null;
        }

        // Settled and timed-out predictions are dropped before anything reads Remaining, or they
        // would be counted twice.
        ForgetSettledCommands(simulation, room);

        // Put down a copy a click at a time, since each one might be refused.
        while (_copyObjects.Count > 0 && !input.Back)
        {
            var (type, offset, orientation) = _copyObjects[0];
            _copyObjects.RemoveAt(0);

            var at = new TilePosition(room.Area.X + offset.X, room.Area.Y + offset.Y);

            if (ObjectPlacer.Check(simulation, type, at, orientation, player) != ObjectPlacementProblem.None)
            {
                continue;
            }

            var command = new PlaceObjectCommand(type, at, orientation);
            // The same next-id prediction as a normal placing, so a copied object settles the same
            // way.
            _pending.Add(new Pending(type, 1, simulation.Tick,
                simulation.Entities.Count == 0 ? 1 : simulation.Entities.Max(e => e.Id) + 1, at, orientation));
            StopPlacing();
            return command;
        }

        if (input.Back)
        {
            // First turn off picking up, then what was being put in.
            if (_pickingUp)
            {
                _pickingUp = false;
                return null;
            }

            if (_placing is not null)
            {
                // Only a planned object that is still missing keeps Back from just putting the
                // held object away. In that case Back goes on to leave furnishing.
                bool stillNeeded = !_placingExtra && Remaining(simulation, room).Any(r => r.ObjectType == _placing.Id);

                // An extra, or an object the room no longer needs, is simply put
                // away.
                if (!stillNeeded)
                {
                    if (_placingExtra)
                    {
                        _extras.Remove(_placing);
                    }

                    StopPlacing();
                    return null;
                }
            }

            // Back to the door step with the room's own area. Clearing _markedArea makes
            // UpdateDoor send the blueprint mark again first.
            _phase = Phase.Door;
            _area = room.Area;
            _door = null;
            _windows.Clear();
            _markedArea = null;
            _editing = false;
            _message = null;
            _extras.Clear();
            StopPlacing();

            // A room already paid for goes back to the blueprint; one not yet
            // paid for is cancelled.
            return room.IsPaid
                ? new ReturnToBlueprintCommand(room.Id)
                : new CancelRoomCommand(room.Id);
        }

        // CanConfirm needs no command in flight, so a confirm cannot overtake an unanswered
        // placing or taking.
        if (input.Confirm && CanConfirm(simulation, room, player))
        {
            _phase = Phase.Inactive;
            _editing = false;
            _pickingUp = false;
            _extras.Clear();
            StopPlacing();
            return new ConfirmRoomCommand(room.Id);
        }

        if (input.PickUp)
        {
            _pickingUp = !_pickingUp;
            StopPlacing();
        }

        if (_pickingUp)
        {
            return UpdatePickingUp(simulation, room, input);
        }

        // What the room was designed for having to be there is not a choice, so
        // stop putting it in once enough of it is in already.
        if (_placing is not null && !_placingExtra && (_room!.NeededObjects?.ContainsKey(_placing.Id) ?? false) &&
            !Remaining(simulation, room).Any(r => r.ObjectType == _placing.Id))
        {
            StopPlacing();
        }

        // What the player asked for comes before the plan, because it is what
        // they said they wanted.
        if (_placing is null && _extras.Count > 0)
        {
            // StartPlacing clears _placingExtra, so it is set again after the call.
            StartPlacing(_extras[0], Turns.First(_extras[0].Orientations.ContainsKey));
            _placingExtra = true;
        }

        // Otherwise the object with the most taken up next, since mistakes about
        // what fits are easiest while there is plenty of room.
        if (_placing is null && NextToPlace(simulation, room) is { } nextType)
        {
            StartPlacing(nextType, Turns.First(nextType.Orientations.ContainsKey));
        }

        if (_placing is null)
        {
            return null;
        }

        // Any object can be turned, but one standing with its head against a wall
        // orients itself, so there is nothing to turn there.
        if ((input.RightClicked || input.Rotate) && !_placing.HeadAgainstWall)
        {
            PlaySound?.Invoke("swoosh.wav");
            Turn();
        }

        FollowCursor(room, input.Hovered);

        // An object that stands with its head against a wall finds the nearest
        // part of one, so the cursor only needs to be near it.
        if (_placing.HeadAgainstWall && _ghostTile is { } tile)
        {
            (_ghostTile, _orientation) = ObjectPlacer.SnapToWall(simulation, _placing, room.Area, tile, player);
        }

        // With no ghost tile the cursor is off the room, and NotAllowedHere gives the player that
        // reason.
        _placeProblem = _ghostTile is { } ghost
            ? ObjectPlacer.Check(simulation, _placing.Id, ghost, _orientation, player)
            : ObjectPlacementProblem.NotAllowedHere;

        if (input.LeftPressed && _ghostTile is { } placeAt && _placeProblem == ObjectPlacementProblem.None)
        {
            var command = new PlaceObjectCommand(_placing.Id, placeAt, _orientation);

            // The next id the server would issue, so only an object at least this
            // new counts as this command's work.
            var id = simulation.Entities.Count == 0 ? 1 : simulation.Entities.Max(e => e.Id) + 1;
            _pending.Add(new Pending(_placing.Id, 1, simulation.Tick, id, placeAt, _orientation));

            if (_placingExtra)
            {
                // An extra leaves the queue only when its placing is sent. Backing out of it also
                // removes it, in the Back handling above.
                _extras.Remove(_placing);
            }

            StopPlacing();
            PlaySound?.Invoke("place_r.wav");

            return command;
        }

        return null;
    }

    /// <summary>While picking up, the object a click would take, and picking it up.</summary>
    private Command? UpdatePickingUp(global::BrileRel.Sim.Simulation simulation, Room room, BuildInput input)
    {
        // Cleared every update, so the highlight only lasts while an object of this room is
        // hovered.
        _highlightedObject = 0;

        if (input.Hovered is not { } at)
        {
            return null;
        }

        int id = simulation.Map[at.X, at.Y].ObjectId;

        if (id == 0 || simulation.FindEntity(id) is not RoomObject obj || obj.RoomId != room.Id)
        {
            return null;
        }

        _highlightedObject = obj.Id;

        if (!input.LeftPressed || simulation.Content.FindObject(obj.ObjectType) is not { } definition)
        {
            return null;
        }

        // Picking up ends after one object, and the taken object is held for placing.
        _pickingUp = false;

        // Taken away a click at a time, so a taking that was refused does not
        // count against the room.
        _pending.Add(new Pending(obj.ObjectType, -1, simulation.Tick, obj.Id, obj.Tile, obj.Orientation));
        // The taken object goes straight back into the player's hand with its old orientation, so
        // picking up is also how objects are moved.
        StartPlacing(definition, obj.Orientation);
        // Set after StartPlacing, which clears the ghost tile.
        _ghostTile = obj.Tile;
        return new PickUpObjectCommand(obj.Id);
    }

    /// <summary>The next thing to put in, biggest first so the painful judging of size comes early.</summary>
    private ObjectDefinition? NextToPlace(global::BrileRel.Sim.Simulation simulation, Room room) =>
        Remaining(simulation, room)
            .Select(m => simulation.Content.FindObject(m.ObjectType))
            .OfType<ObjectDefinition>()
            .OrderByDescending(d => d.Orientations.Values.First().Footprint.Count)
            .ThenBy(d => d.Id, StringComparer.Ordinal)
            .FirstOrDefault();

    private List<(string ObjectType, int Missing)> Remaining(global::BrileRel.Sim.Simulation simulation, Room room)
    {
        var remaining = RoomBuilder.MissingObjects(simulation, room)
            .ToDictionary(m => m.Type, m => m.Count, StringComparer.Ordinal);

        // Don't count what is already on its way, so it is not put in twice.
        foreach (var pending in _pending)
        {
            // Subtracting Change means a pending placing lowers the count and a pending taking
            // raises it. For example, 2 missing with one placing in flight leaves 1, and a type
            // with nothing missing but one taking in flight shows 1.
            remaining[pending.ObjectType] = remaining.GetValueOrDefault(pending.ObjectType) - pending.Change;
        }

        // Types at zero or below are dropped, so an empty list means nothing is left to place. The
        // ordinal sort keeps the status text stable.
        return remaining.Where(pair => pair.Value > 0)
            .Select(pair => (pair.Key, pair.Value))
            .OrderBy(pair => pair.Key, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>Forgets predictions the server is not waiting on any more.</summary>
    private void ForgetSettledCommands(global::BrileRel.Sim.Simulation simulation, Room room)
    {
        // A command the server has already answered, or one that has waited
        // rather a long time, either shows up in the level or never will.
        _pending.RemoveAll(p => p.IsSettled(simulation, room) || simulation.Tick > p.Tick + CommandTimeoutTicks);
    }

    private void StartPlacing(ObjectDefinition definition, Direction orientation)
    {
        _placingExtra = false;
        _placing = definition;
        _orientation = orientation;
        _ghostTile = null;
        _placeProblem = ObjectPlacementProblem.None;
    }

    private void StopPlacing()
    {
        _placingExtra = false;
        _placing = null;
        _ghostTile = null;
        _highlightedObject = 0;
    }

    /// <summary>
    /// One command in flight, remembered until the server has either answered
    /// with its own object or refused.
    /// </summary>
    private readonly record struct Pending(string ObjectType, int Change, long Tick, int ObjectId,
        TilePosition Tile, Direction Orientation)
    {
        /// <summary>True once the level shows this command's result.</summary>
        public bool IsSettled(global::BrileRel.Sim.Simulation simulation, Room room)
        {
            // A taking away is done once its object is gone for good.
            if (Change < 0)
            {
                // A taking is matched by the object's own id, not by its type or tile.
                return simulation.FindEntity(ObjectId) is null;
            }

            // A placing is done once an object like it, no older than this
            // command, stands in the room.
            var minimumId = ObjectId;
            var type = ObjectType;
            var (tile, orientation) = (Tile, Orientation);

            // A placing needs the same type, tile and orientation in this room, and an id no lower
            // than the one predicted when it was sent.
            return simulation.Entities.OfType<RoomObject>().Any(o =>
                o.Id >= minimumId && o.RoomId == room.Id && o.ObjectType == type && o.Tile == tile &&
                o.Orientation == orientation);
        }
    }

    /// <summary>
    /// Used for waiting on a build, an edit and every pending object command.
    /// </summary>
    private const long CommandTimeoutTicks = 200;

    /// <summary>
    /// The ghost shows only over a tile inside the room's area.
    /// </summary>
    private void FollowCursor(Room room, TilePosition? hovered) =>
        _ghostTile = hovered is { } at && room.Area.Contains(at) ? at : null;

    private void Turn()
    {
        // The next orientation, clockwise, that the object has.
        int start = Array.IndexOf(Turns, _orientation);

        // The current orientation is tried last, so an object with one orientation keeps it. For
        // example, from West, step 1 is index (3 + 1) % 4 = 0, North.
        for (int step = 1; step <= Turns.Length; step++)
        {
            var turned = Turns[(start + step) % Turns.Length];

            if (_placing!.Orientations.ContainsKey(turned))
            {
                _orientation = turned;
                return;
            }
        }
    }

    private static readonly Microsoft.Xna.Framework.Color FootprintTint =
        Microsoft.Xna.Framework.Color.White * 0.22f;

    private static readonly Microsoft.Xna.Framework.Color BlockedGhost =
        new Microsoft.Xna.Framework.Color(120, 120, 120) * 0.9f;

    // The clockwise order the renderers use.
    private static readonly Direction[] Turns =
        [Direction.North, Direction.East, Direction.South, Direction.West];

    // ---- Rendering helpers ----------------------------------------------

    private string ObjectsStatus(global::BrileRel.Sim.Simulation? simulation)
    {
        string room = UiText.Room(_room!);

        if (_pickingUp)
        {
            return UiText.Format("brilerel.build_tool.picking_up", "%1%: click an object to pick it up   P or Esc: stop picking up",
                room);
        }

        if (simulation?.FindEntity(_roomId) is not Room live)
        {
            return room + ": ...";
        }

        if (live.IsActive || live.IsClosing)
        {
            return UiText.Format("brilerel.build_tool.waiting_to_edit", "%1%: waiting for everyone to leave the room before it can be edited",
                room);
        }

        // A room being edited lists what it still lacks, or offers to confirm.
        if (_editing)
        {
            var left = Remaining(simulation!, live);

            string missing = left.Count == 0
                ? UiText.Get("brilerel.build_tool.enter_confirm", "Enter: confirm")
                : UiText.Format("brilerel.build_tool.place_list", "place %1%", string.Join(", ",
                    left.Select(r => $"{UiText.ObjectName(simulation!.Content, r.ObjectType)} {r.Missing}")));

            return UiText.Format("brilerel.build_tool.editing", "%1%: editing, move, buy or sell objects   %2%   P: pick up   Esc: back to the blueprint, to resize it or move its door",
                room, missing);
        }

        var missingNow = Remaining(simulation!, live);

        // Everything the site wants is in, and nothing is being put in, so the
        // only thing left to do here is confirm.
        if (missingNow.Count == 0 && _placing is null)
        {
            string cost = MoneyText.Format(simulation!.Rules.RoomCost(_room!.Id));

            return UiText.Format("brilerel.build_tool.can_confirm", "%1%: you can confirm the room (%2%), or move objects   Enter: confirm   P: pick up   Esc: take the room down, selling the objects back",
                room, cost);
        }

        var missing2 = string.Join(", ", missingNow.Select(r => $"{UiText.ObjectName(simulation!.Content, r.ObjectType)} {r.Missing}"));

        string carrying = _placing is null
            ? string.Empty
            : UiText.Format("brilerel.build_tool.placing", "   placing %1%%2%",
                UiText.Object(_placing), ExplainPlacement(_placeProblem));

        return UiText.Format("brilerel.build_tool.place_objects", "%1%: place the objects (%2%)%3%   Right click: turn   P: pick up   Esc: take the room down, selling the objects back",
            room, missing2, carrying);
    }

    private static void DrawDiamond(SpriteBatch batch, Texture2D diamond, TilePosition tile, Microsoft.Xna.Framework.Color tint) =>
        batch.Draw(diamond, new Microsoft.Xna.Framework.Vector2(32 * (tile.X - tile.Y) - 32, 16 * (tile.X + tile.Y)), tint);

    private static string Explain(RoomPlanProblem problem)
    {
        string? reason = problem switch
        {
            RoomPlanProblem.TooSmall => UiText.Get("brilerel.build_tool.too_small", "too small"),
            RoomPlanProblem.OutsideMap => UiText.Get("brilerel.build_tool.outside_map", "outside the map"),
            RoomPlanProblem.NotBuildable => UiText.Get("brilerel.build_tool.not_buildable", "cannot build there"),
            RoomPlanProblem.NotOwned => UiText.Get("brilerel.build_tool.not_owned", "not your land"),
            RoomPlanProblem.OverlapsRoom => UiText.Get("brilerel.build_tool.overlaps_room", "overlaps a room"),
            RoomPlanProblem.WallInside => UiText.Get("brilerel.build_tool.wall_inside", "a wall is in the way"),
            RoomPlanProblem.DoorNotOnPerimeter or RoomPlanProblem.WindowNotOnPerimeter => UiText.Get("brilerel.build_tool.not_on_perimeter", "point at the room's walls"),
            RoomPlanProblem.DoorInCorner or RoomPlanProblem.WindowInCorner => UiText.Get("brilerel.build_tool.in_corner", "not in a corner"),
            RoomPlanProblem.DoorInWall => UiText.Get("brilerel.build_tool.door_in_wall", "cannot put a door in that wall"),
            RoomPlanProblem.WindowInWall => UiText.Get("brilerel.build_tool.window_in_wall", "cannot put a window in that wall"),
            RoomPlanProblem.WindowOnDoor => UiText.Get("brilerel.build_tool.window_on_door", "the door is there"),
            RoomPlanProblem.DoorBlocked => UiText.Get("brilerel.build_tool.door_blocked", "the door would open onto a blocked tile"),
            RoomPlanProblem.NoWindows => UiText.Get("brilerel.build_tool.no_windows", "this room has no windows"),
            RoomPlanProblem.TooManyWindows => UiText.Get("brilerel.build_tool.too_many_windows", "too many windows"),
            RoomPlanProblem.BlocksOffParts => UiText.Get("adviser.room_forbidden_non_reachable_parts", "Placing the room in this location would result in parts of the hospital not being reachable."),
            RoomPlanProblem.UnknownRoomType => UiText.Get("brilerel.build_tool.unknown_room", "unknown room"),
            _ => null,
        };

        return reason is null ? string.Empty : $"   ({reason})";
    }

    internal static string ExplainPlacement(ObjectPlacementProblem problem)
    {
        string? reason = problem switch
        {
            ObjectPlacementProblem.NotAllowedHere => UiText.Get("brilerel.build_tool.point_into_room", "point into the room"),
            ObjectPlacementProblem.OutsideMap => UiText.Get("brilerel.build_tool.must_stand_inside", "must stand inside the room"),
            ObjectPlacementProblem.NotOwned => UiText.Get("brilerel.build_tool.not_owned", "not your land"),
            ObjectPlacementProblem.Blocked => UiText.Get("brilerel.build_tool.blocked", "something is in the way"),
            ObjectPlacementProblem.WouldBlockAccess => UiText.Get("brilerel.build_tool.would_block_access", "would block access"),
            ObjectPlacementProblem.NeedsWall => UiText.Get("brilerel.build_tool.needs_wall", "must stand with its head against a wall"),
            _ => null,
        };

        return reason is null ? string.Empty : $" ({reason})";
    }
}
