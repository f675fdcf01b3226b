/*
 * Runs a scripted hospital set-up on the map view and keeps the map camera placed and bounded.
 * When a new map appears, PrepareMapIfReady caches its hospital tiles, recentres the camera and,
 * if a demo was requested, starts it: commands go to the session to open the hospital, build a
 * first room, spawn people and hire staff. Each later step is guarded by a pending flag and by
 * simulation state, so the steps run one after another as earlier rooms become active. A furniture
 * queue shared by the room builders is drained one object at a time. The camera methods read zoom
 * and stored-position hotkeys and clamp the view centre to the map.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Sessions;
using BrileRel.Content.Interface;
using BrileRel.Content.Settings;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Rooms;
using BrileRel.Sim.Staff;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen
{
    /// <summary>
    /// Per-map state is rebuilt only when Map returns a different instance from the one last
    /// prepared, so this can be called every frame; _demoPending is cleared before StartDemo so the
    /// demo starts at most once per request.
    /// </summary>
    void PrepareMapIfReady()
    {
        var loaded = Map;
        if (loaded is null || ReferenceEquals(loaded, _preparedMap)) return;
        _preparedMap = loaded;
        _selected = null;
        _humanoids.Reset();
        _doors.Reset();
        _hospitalTiles.Clear();
        // Caches each tile for which Has reports the combined Passable and Hospital flags; the
        // demo methods draw their spawn and placement tiles from this list.
        for (var y = 0; y < loaded.Height; y++)
        for (var x = 0; x < loaded.Width; x++)
            if (loaded[x, y].Has(TileFlags.Passable | TileFlags.Hospital)) _hospitalTiles.Add(new TilePosition(x, y));
        ResetCamera();
        if (_demoPending)
        {
            _demoPending = false;
            StartDemo(loaded);
        }
    }

    void StartDemo(LevelMap map)
    {
        // Without a session or any hospital tile there is nowhere to spawn, so nothing is
        // submitted.
        if (_session is null || _hospitalTiles.Count == 0) return;
        _session.Submit(new OpenHospitalCommand());
        // The player index is capped at the map's last player slot, so a player number past the
        // map's count uses the highest camera tile.
        var start = map.GetCameraTile(Math.Min(_session.Player, map.PlayerCount - 1));
        var publicTiles = new List<TilePosition>();
        // Scans a square of up to 25 by 25 tiles centred on start, clipped to the map; for example
        // start (5,40) on a large map scans x 0..17 and y 28..52.
        for (var y = Math.Max(0, start.Y - 12); y <= Math.Min(map.Height - 1, start.Y + 12); y++)
        for (var x = Math.Max(0, start.X - 12); x <= Math.Min(map.Width - 1, start.X + 12); x++)
        {
            var tile = map[x, y];
            if (tile.Has(TileFlags.Passable) && !tile.Has(TileFlags.Hospital)) publicTiles.Add(new TilePosition(x, y));
        }
        var roomDefinition = Simulation?.Content.FindRoom("gp");
        var roomPlan = roomDefinition is null ? null : FindRoomSpot(map, roomDefinition, start);
        if (roomPlan is not null) _session.Submit(new BuildRoomCommand(roomPlan));
        for (var j = 0; j < 20; j++)
        {
            // Even iterations spawn inside the hospital and odd ones outside, ten of each; with no
            // public tiles all twenty use hospital tiles.
            var tiles = j % 2 == 0 || publicTiles.Count == 0 ? _hospitalTiles : publicTiles;
            _session.Submit(new SpawnHumanoidCommand(tiles[_random.Next(tiles.Count)]));
        }
        // Inside the band start.Y-8..start.Y+8, only tiles more than 36 columns right of start
        // qualify; outside the band every hospital tile does. The nearest 40 are kept, with ties
        // broken by Y then X. A hospital lying wholly in the band leaves none, and then any
        // hospital tile does.
        var spawnTiles = _hospitalTiles
            .Where(tile => (tile.X < start.X - 8 || tile.X > start.X + 16 || tile.Y < start.Y - 8 || tile.Y > start.Y + 8) &&
                (tile.X > start.X + 36 || tile.Y < start.Y - 8 || tile.Y > start.Y + 8))
            .OrderBy(tile => Math.Abs(tile.X - start.X) + Math.Abs(tile.Y - start.Y))
            .ThenBy(tile => tile.Y).ThenBy(tile => tile.X)
            .Take(40)
            .ToList();
        // _hospitalTiles is non-empty here because of the guard at the top, so _random.Next below
        // always has a range.
        if (spawnTiles.Count == 0) spawnTiles = _hospitalTiles;
        foreach (var staffClass in StaffClasses.HireOrder)
        {
            var choices = Simulation?.AvailableStaff(staffClass) ?? [];
            // Taking Max over (Skill, index) tuples picks the highest skill and, among equal
            // skills, the highest index; with no candidates index 0 is submitted.
            var index = choices.Count == 0 ? 0 : choices.Select((profile, index) => (profile.Skill, index)).Max().index;
            _session.Submit(new HireStaffCommand(staffClass, index, spawnTiles[_random.Next(spawnTiles.Count)]));
        }
        _wander = true;
    }

    /// <summary>
    /// At most one queued object is placed per call. The RoomObject count must reach
    /// _demoFurnitureExpected first, so each PlaceObjectCommand has to appear in the simulation
    /// before the next one is submitted.
    /// </summary>
    void FurnishDemoRoom()
    {
        if (_session is null || Simulation is not { } simulation || _demoFurniture.Count == 0) return;
        var objectId = _demoFurniture.Peek();
        // The target is the first inactive room whose definition allows the queued object; with no
        // such room the object stays queued for a later call.
        var room = simulation.Entities.OfType<Room>().FirstOrDefault(r =>
            !r.IsActive && (simulation.Content.FindRoom(r.RoomType)?.Allows(objectId) ?? false));
        if (room is null || simulation.Entities.OfType<RoomObject>().Count() < _demoFurnitureExpected) return;
        _demoFurniture.Dequeue();
        // The room is confirmed after this placement when the queue is then empty, when the room's
        // definition is not found, or when the next object is not allowed in this room.
        var final = !_demoFurniture.TryPeek(out var next) ||
            simulation.Content.FindRoom(room.RoomType) is not { } active || !active.Allows(next);
        // Tiles are tried in DemoFurnitureTiles order and each tile in every orientation; the
        // first combination ObjectPlacer accepts is submitted. If none passes, the object has
        // already been dequeued and nothing is placed or confirmed.
        foreach (var tile in DemoFurnitureTiles(room.Area, objectId))
        foreach (var direction in DemoOrientations(objectId))
        {
            if (BrileRel.Sim.Objects.ObjectPlacer.Check(simulation, objectId, tile, direction, _session.Player) !=
                BrileRel.Sim.Objects.ObjectPlacementProblem.None) continue;
            _session.Submit(new PlaceObjectCommand(objectId, tile, direction));
            _demoFurnitureExpected++;
            if (final) _session.Submit(new ConfirmRoomCommand(room.Id));
            return;
        }
    }

    /// <summary>The radiators each demo room is given after its own furniture.</summary>
    static readonly string[] DemoRadiators = ["radiator", "radiator"];

    void EnqueueDemoRadiators()
    {
        foreach (var objectId in DemoRadiators) _demoFurniture.Enqueue(objectId);
    }

    /// <summary>
    /// Radiators are tried facing North then East only; any other object tries all four directions,
    /// North first.
    /// </summary>
    static Direction[] DemoOrientations(string objectId) => string.Equals(objectId, "radiator", StringComparison.Ordinal)
        ? [Direction.North, Direction.East]
        : [Direction.North, Direction.East, Direction.South, Direction.West];

    /// <summary>
    /// Lists the area's tiles row by row; for chairs a stable sort moves tiles on the last row or
    /// last column later and the far corner last. For a 3 by 3 area at (0,0):
    /// (0,0),(1,0),(0,1),(1,1), then (2,0),(2,1),(0,2),(1,2), then (2,2).
    /// </summary>
    static IEnumerable<TilePosition> DemoFurnitureTiles(TileRect area, string objectId)
    {
        var tiles = new List<TilePosition>();
        for (var y = area.Y; y < area.Bottom; y++)
        for (var x = area.X; x < area.Right; x++) tiles.Add(new TilePosition(x, y));
        if (!string.Equals(objectId, "chair", StringComparison.Ordinal)) return tiles;
        return tiles.OrderBy(tile => (tile.Y == area.Bottom - 1 ? 1 : 0) + (tile.X == area.Right - 1 ? 1 : 0));
    }

    /// <summary>
    /// Runs once, after any room is active; the flag is cleared before searching, so a pharmacy or
    /// desk that finds no spot is not retried.
    /// </summary>
    void PlaceDemoReceptionDesk()
    {
        if (!_demoDeskPending || _session is null || Simulation is not { } simulation ||
            !simulation.Entities.OfType<Room>().Any(room => room.IsActive)) return;
        _demoDeskPending = false;
        var start = simulation.Map.GetCameraTile(Math.Min(_session.Player, simulation.Map.PlayerCount - 1));
        var keepClear = new TileRect(0, 0, 0, 0);
        var pharmacy = simulation.Content.FindRoom("pharmacy");
        if (pharmacy is not null && FindRoomSpot(simulation.Map, pharmacy, start) is { } pharmacyRoom)
        {
            _session.Submit(new BuildRoomCommand(pharmacyRoom));
            _demoFurniture.Enqueue("pharmacy_cabinet");
            EnqueueDemoRadiators();
            var area = pharmacyRoom.Area;
            // Grows the pharmacy by two tiles on every side so the desk is not placed against it;
            // with no pharmacy built keepClear stays the zero-sized rectangle at the origin.
            keepClear = new TileRect(area.X - 2, area.Y - 2, area.Width + 4, area.Height + 4);
        }
        // The desk goes on the hospital tile nearest start by Manhattan distance, ties broken by Y
        // then X, in the first accepted direction.
        foreach (var tile in _hospitalTiles.Where(t => !keepClear.Contains(t)).OrderBy(t => Math.Abs(t.X - start.X) + Math.Abs(t.Y - start.Y))
            .ThenBy(t => t.Y).ThenBy(t => t.X))
        foreach (var direction in new[] { Direction.North, Direction.East, Direction.South, Direction.West })
        {
            if (BrileRel.Sim.Objects.ObjectPlacer.Check(simulation, "reception_desk", tile, direction, _session.Player) ==
                BrileRel.Sim.Objects.ObjectPlacementProblem.None)
            {
                _session.Submit(new PlaceObjectCommand("reception_desk", tile, direction));
                return;
            }
        }
    }

    /// <summary>
    /// Once a general_diag room is active, builds toilets near start and queues two loos, a sink
    /// and the radiators for FurnishDemoRoom; the flag is cleared first, so a missing definition or
    /// spot ends this step.
    /// </summary>
    void BuildDemoToilets()
    {
        if (!_demoToiletsPending || _session is null || Simulation is not { } simulation ||
            !simulation.Entities.OfType<Room>().Any(room => room is { IsActive: true, RoomType: "general_diag" })) return;
        _demoToiletsPending = false;
        var start = simulation.Map.GetCameraTile(Math.Min(_session.Player, simulation.Map.PlayerCount - 1));
        var toilets = simulation.Content.FindRoom("toilets");
        if (toilets is null || FindRoomSpot(simulation.Map, toilets, start) is not { } room) return;
        _session.Submit(new BuildRoomCommand(room));
        foreach (var objectId in (string[])["loo", "loo", "sink"]) _demoFurniture.Enqueue(objectId);
        EnqueueDemoRadiators();
    }

    /// <summary>
    /// Waits for any RoomObject with a non-null Desk, then places the drinks machine at least three
    /// tiles (Manhattan) from that object, nearest qualifying tile first, trying South before the
    /// other facings.
    /// </summary>
    void PlaceDemoDrinksMachine()
    {
        if (!_demoMachinePending || _session is null || Simulation is not { } simulation ||
            simulation.Entities.OfType<RoomObject>().FirstOrDefault(object_ => object_.Desk is not null) is not { } desk) return;
        _demoMachinePending = false;
        foreach (var tile in _hospitalTiles
            .Where(t => Math.Abs(t.X - desk.Tile.X) + Math.Abs(t.Y - desk.Tile.Y) >= 3)
            .OrderBy(t => Math.Abs(t.X - desk.Tile.X) + Math.Abs(t.Y - desk.Tile.Y))
            .ThenBy(t => t.Y).ThenBy(t => t.X))
        foreach (var direction in (Direction[])[Direction.South, Direction.East, Direction.North, Direction.West])
        {
            if (BrileRel.Sim.Objects.ObjectPlacer.Check(simulation, "drinks_machine", tile, direction, _session.Player) ==
                BrileRel.Sim.Objects.ObjectPlacementProblem.None)
            {
                _session.Submit(new PlaceObjectCommand("drinks_machine", tile, direction));
                return;
            }
        }
    }

    /// <summary>
    /// Once a pharmacy is active, builds a general_diag room near start, queues its screen, crash
    /// trolley and radiators, and hires the most skilled nurse.
    /// </summary>
    void BuildDemoGeneralDiagnosis()
    {
        if (!_demoDiagnosisPending || _session is null || Simulation is not { } simulation ||
            !simulation.Entities.OfType<Room>().Any(room => room is { IsActive: true, RoomType: "pharmacy" })) return;
        _demoDiagnosisPending = false;
        var start = simulation.Map.GetCameraTile(Math.Min(_session.Player, simulation.Map.PlayerCount - 1));
        var diagnosis = simulation.Content.FindRoom("general_diag");
        if (diagnosis is null || FindRoomSpot(simulation.Map, diagnosis, start) is not { } room) return;
        _session.Submit(new BuildRoomCommand(room));
        _demoFurniture.Enqueue("screen");
        _demoFurniture.Enqueue("crash_trolley");
        EnqueueDemoRadiators();
        // The room rectangle is widened by one tile on each side so the nurse's start tile is
        // neither inside nor directly beside the new room.
        var area = new TileRect(room.Area.X - 1, room.Area.Y - 1, room.Area.Width + 2, room.Area.Height + 2);
        // Picks the hospital tile nearest start outside that ring, passable and with RoomId 0; if
        // none qualifies FirstOrDefault yields the default TilePosition.
        var entrance = _hospitalTiles
            .Where(tile => !area.Contains(tile) && simulation.Map[tile.X, tile.Y].Has(TileFlags.Passable) &&
                simulation.Map[tile.X, tile.Y].RoomId == 0)
            .OrderBy(tile => Math.Abs(tile.X - start.X) + Math.Abs(tile.Y - start.Y))
            .ThenBy(tile => tile.Y).ThenBy(tile => tile.X).FirstOrDefault();
        var nurses = simulation.AvailableStaff(StaffClass.Nurse);
        var staffIndex = nurses.Count == 0 ? 0 : nurses.Select((profile, index) => (profile.Skill, index)).Max().index;
        _session.Submit(new HireStaffCommand(StaffClass.Nurse, staffIndex, entrance));
    }

    /// <summary>
    /// Searches square areas around near in growing rings and returns the first plan that both the
    /// area check and the full check accept, or null after 20 rings.
    /// </summary>
    RoomPlan? FindRoomSpot(LevelMap map, BrileRel.Sim.Definitions.RoomDefinition room, TilePosition near)
    {
        // The square's side is one more than the definition's MinimumSize.
        var size = room.MinimumSize + 1;
        for (var ring = 0; ring < 20; ring++)
        for (var dy = -ring; dy <= ring; dy++)
        for (var dx = -ring; dx <= ring; dx++)
        {
            // Only positions on the ring's border are kept: ring r gives 8r top-left corners (one
            // for r = 0), so at most 1521 areas are tried.
            if (Math.Max(Math.Abs(dx), Math.Abs(dy)) != ring) continue;
            var area = new TileRect(near.X + dx, near.Y + dy, size, size);
            // The null-forgiving _session relies on every caller having checked the session first.
            if (RoomBuilder.CheckArea(map, room, area, _session!.Player) != RoomPlanProblem.None) continue;
            // For each offset along a side, doors are tried on the bottom wall, right wall, top
            // wall, then left wall; for a 4 by 4 area at (10,10) the first candidate is (10,14)
            // facing North.
            for (var step = 0; step < size; step++)
            foreach (var door in new[]
            {
                new DoorPlacement(new(area.X + step, area.Bottom), EdgeOrientation.North),
                new DoorPlacement(new(area.Right, area.Y + step), EdgeOrientation.West),
                new DoorPlacement(new(area.X + step, area.Y), EdgeOrientation.North),
                new DoorPlacement(new(area.X, area.Y + step), EdgeOrientation.West)
            })
            {
                var plan = new RoomPlan(room.Id, area, door);
                if (RoomBuilder.Check(map, Simulation!.Content, plan, _session.Player) == RoomPlanProblem.None) return plan;
            }
        }
        return null;
    }

    void UpdateCameraKeys(KeyboardState keys, MouseState mouse, Point viewSize, Func<Keys, bool> pressed)
    {
        bool hotkey(string action) => BrileRel.Client.Input.HotkeyInput.Pressed(_hotkeys[action], keys, pressed);
        // Steps add up: holding both zoom-in hotkeys gives 6, while zoom-in and zoom-out together
        // cancel to 0.
        var steps = (hotkey("ingame_zoom_in") ? 1 : 0) + (hotkey("ingame_zoom_in_more") ? 5 : 0)
            - (hotkey("ingame_zoom_out") ? 1 : 0) - (hotkey("ingame_zoom_out_more") ? 5 : 0);
        // Zoomed may decline with null; the zoom is anchored at the mouse, moved up by
        // StatusHeight into view coordinates.
        if (steps != 0 && _scrolling.Zoomed(_camera.Zoom, steps, _device.Viewport.Width) is { } zoom)
            _camera.ZoomAt((float)zoom, new Point(mouse.X, mouse.Y - StatusHeight), viewSize);
        if (hotkey("ingame_reset_zoom"))
            _camera.ZoomAt(1, new Point(viewSize.X / 2, viewSize.Y / 2), viewSize);
        for (var i = 0; i <= 9; i++)
        {
            var number = i.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Storing wins: continue skips the recall check for the same slot in the same frame.
            if (hotkey("ingame_storePosition_" + number))
            {
                _recallPositions[i] = (_camera.Center, _camera.Zoom);
                continue;
            }
            // A recall hotkey matching IsDebugHireKey is ignored here.
            if (!hotkey("ingame_recallPosition_" + number) || IsDebugHireKey(_hotkeys["ingame_recallPosition_" + number]))
                continue;
            var position = _recallPositions[i];
            if (position is { } stored)
            {
                // ZoomAt runs first and Center is set after it, so the stored centre is what
                // remains whatever shift the zoom causes.
                _camera.ZoomAt(stored.Zoom, new Point(viewSize.X / 2, viewSize.Y / 2), viewSize);
                _camera.Center = stored.Center;
            }
        }
    }

    /// <summary>
    /// True only for a bound key of 1 to 4 held with Ctrl and neither Shift nor Alt; a null key
    /// gives false.
    /// </summary>
    static bool IsDebugHireKey(Hotkey? key) => key is { Ctrl: true, Shift: false, Alt: false } &&
        key.Key is "1" or "2" or "3" or "4";

    /// <summary>
    /// Yields only actions whose hotkey is bound and converts to a key; global_confirm is always
    /// Enter.
    /// </summary>
    IEnumerable<(string Action, Keys Key)> WindowKeys()
    {
        foreach (var action in new[]
        {
            "ingame_scroll_up", "ingame_scroll_down", "ingame_scroll_left", "ingame_scroll_right", "ingame_patient_gohome"
        })
            if (_hotkeys[action] is { } key && HotkeyInput.ToKeys(key.Key) is { } value) yield return (action, value);
        yield return ("global_confirm", Keys.Enter);
    }

    /// <summary>
    /// False when the action is unbound or its key does not convert.
    /// </summary>
    bool ScrollKeyHeld(string action, KeyboardState keys) => _hotkeys[action] is { } key &&
        HotkeyInput.ToKeys(key.Key) is { } value && keys.IsKeyDown(value);

    void ResetCamera()
    {
        var loaded = Map;
        if (loaded is null || _session is null) return;
        var center = loaded.GetCameraTile(Math.Min(_session.Player, loaded.PlayerCount - 1));
        _camera.Center = Camera.TileCenter(center.X, center.Y);
    }

    float MinimumZoom(Point viewSize)
    {
        // Returning 0 imposes no minimum when limiting is off, an editor tool is active or no map
        // is loaded.
        if (!_limitCamera || _editorTool is not null || Map is not { } map) return 0;
        return (float)VisibleDiamond.MinimumZoom(Math.Max(map.Width, map.Height), viewSize.X, viewSize.Y);
    }

    void ClampCamera()
    {
        if (Map is not { } map) return;
        // Without the limit only the centre is clamped, to the bounding box of the map's diamond:
        // X in -32·Height..32·Width and Y in 0..16·(Width+Height).
        if (_limitCamera)
        {
            var viewSize = ViewSize;
            var minimum = MinimumZoom(viewSize);
            // The minimum zoom is enforced first because the visible extents below depend on the
            // zoom.
            if (_camera.Zoom < minimum) _camera.ZoomAt(minimum, new Point(viewSize.X / 2, viewSize.Y / 2), viewSize);
            var visibleWidth = viewSize.X / (double)_camera.Zoom;
            var visibleHeight = viewSize.Y / (double)_camera.Zoom;
            // Square maps limit the view's top-left corner with a VisibleDiamond; an empty diamond
            // falls through to the tile-space clamp.
            if (map.Width == map.Height)
            {
                var diamond = VisibleDiamond.For(map.Width, visibleWidth, visibleHeight, _editorTool is not null);
                if (!diamond.IsEmpty)
                {
                    var (left, top) = diamond.Limit(
                        _camera.Center.X - visibleWidth / 2, _camera.Center.Y - visibleHeight / 2);
                    _camera.Center = new((float)(left + visibleWidth / 2), (float)(top + visibleHeight / 2));
                    return;
                }
            }
            // Span is the view's extent in tiles; a 1280 by 720 view at zoom 1 gives 20 + 22.5 =
            // 42.5, so on a 128-wide map x is held in 42.5..85.5.
            var span = (float)(visibleWidth / 64 + visibleHeight / 32);
            // Inverts the projection X = 32(x−y), Y = 16(x+y) to get tile coordinates of the
            // centre.
            var x = (_camera.Center.X / 32 + _camera.Center.Y / 16) / 2;
            var y = (_camera.Center.Y / 16 - _camera.Center.X / 32) / 2;
            // When the view spans more tiles than the map, that axis is centred instead of
            // clamped.
            x = 2 * span > map.Width ? map.Width / 2f : Math.Clamp(x, span, map.Width - span);
            y = 2 * span > map.Height ? map.Height / 2f : Math.Clamp(y, span, map.Height - span);
            _camera.Center = new(32 * (x - y), 16 * (x + y));
        }
        else _camera.Center = new(
            Math.Clamp(_camera.Center.X, -32f * map.Height, 32f * map.Width),
            Math.Clamp(_camera.Center.Y, 0f, 16f * (map.Width + map.Height)));
    }
}
