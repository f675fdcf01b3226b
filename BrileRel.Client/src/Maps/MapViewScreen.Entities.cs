using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    private Rat RatNear(Simulation simulation, int player, Point aim)
    {
        // A rat counts when its drawn tile is within one tile on both axes, diagonals included.
        // The nearest is chosen by X plus Y distance, and ties keep the entity order. The result
        // is null when no rat qualifies.
        return simulation.Entities.OfType<Rat>().Where(rat => !rat.IsGone && rat.Player == player)
            .Select(rat => (Rat: rat, Tile: RatDrawing(rat).Tile))
            .Where(entry => Math.Abs(entry.Tile.X - aim.X) <= 1 && Math.Abs(entry.Tile.Y - aim.Y) <= 1)
            .OrderBy(entry => Math.Abs(entry.Tile.X - aim.X) + Math.Abs(entry.Tile.Y - aim.Y))
            .Select(entry => entry.Rat).FirstOrDefault();
    }

    /// <summary>The room object under the cursor, by the object layer.</summary>
    private RoomObject ObjectUnderCursor(Simulation simulation)
    {
        var id = _hoveredWorld is { } point ? _objects.ObjectAt(point) : null;
        return id is { } objectId ? simulation.FindEntity(objectId) as RoomObject : null;
    }

    /// <summary>The placed machine under the cursor: the object, or one its footprint covers.</summary>
    private RoomObject MachineUnderCursor(Simulation simulation, TilePosition tile)
    {
        var placed = ObjectUnderCursor(simulation);

        // The hit object is only kept when it has a machine. Otherwise the lookup is made by tile.
        return placed?.Machine is not null ? placed : MachineWindow.At(simulation, tile);
    }

    /// <summary>The furnishing under the cursor.</summary>
    private RoomObject DeskUnderCursor(Simulation simulation, TilePosition tile)
    {
        var placed = ObjectUnderCursor(simulation);

        // The fallback needs a desk whose own tile is exactly the hovered one.
        return placed?.Desk is not null ? placed
            : simulation.Entities.OfType<RoomObject>().FirstOrDefault(o => o.Desk is not null && o.Tile == tile);
    }

    /// <summary>The humanoid under the cursor (<c>CMapView::GetHumanoid</c>): the one standing on the bob or its step target.</summary>
    private Humanoid HumanoidUnderCursor(Simulation simulation, TilePosition tile)
    {
        var id = _hoveredWorld is { } point ? _humanoids.HumanoidAt(simulation, point) : null;
        var humanoid = id is { } humanoidId ? simulation.FindEntity(humanoidId) as Humanoid : null;

        // When the hit test finds no one, the first humanoid on the tile or stepping onto it is
        // used, in entity order.
        return humanoid ?? simulation.Entities.OfType<Humanoid>().FirstOrDefault(h => h.Tile == tile || h.StepTarget == tile);
    }

    /// <summary>The id of a room worth a call sound: an active one (<c>WM_MOUSEMOVE</c>).</summary>
    internal static int? QueueRoomOf(Room room)
        => room is { IsActive: true } ? room.Id : null;

    /// <summary>The active queue room whose door covers the tile (<c>QueueRoomAt</c>).</summary>
    internal static Room QueueRoomAt(Simulation simulation, TilePosition tile)
        => simulation.Entities.OfType<RoomDoor>().Where(door => IsDoorTile(door, tile))
            .Select(door => simulation.FindEntity(door.RoomId) as Room).FirstOrDefault(room => room is { IsActive: true });

    /// <summary>A door's own tile, its wall-side tile, and - for a swinging door - the other leaf's tiles.</summary>
    private static bool IsDoorTile(RoomDoor door, TilePosition tile)
        => tile == door.Tile || tile == WallSideTile(door, door.Tile)
           || (door.IsSwing && (tile == door.SlaveTile || tile == WallSideTile(door, door.SlaveTile)));

    /// <summary>The tile across the door's wall from the given one: north of it for a north door,
    /// west of it for a west one.</summary>
    private static TilePosition WallSideTile(RoomDoor door, TilePosition tile)
        => door.Edge == EdgeOrientation.North ? tile with { Y = tile.Y - 1 } : tile with { X = tile.X - 1 };

    /// <summary>Where the cursor is for <c>WM_MOUSEMOVE</c>: the room under it, and the humanoid facing it.</summary>
    private void UpdateHover()
    {
        if (Simulation is not { } simulation || _hoveredTile is not { } point)
        {
            // Resetting to 0 makes the next valid hover count as a change, so its sound can play
            // again.
            _hoveredHumanoid = 0;
            _hoveredRoom = 0;

            return;
        }

        var tile = new TilePosition(point.X, point.Y);
        var roomId = simulation.Map[tile.X, tile.Y].RoomId;

        // A room id of 0 means no room. The door fallback also accepts the tile just west of a
        // west door and just north of a north one.
        if (roomId == 0)
        {
            // No room on this tile: fall back to a door there, then to a door on the room's wall.
            roomId = DoorRoomUnderCursor(simulation)?.Id
                     ?? simulation.Entities.OfType<RoomDoor>()
                         .FirstOrDefault(door => door.Tile == tile
                             || (door.Edge != EdgeOrientation.North ? new TilePosition(door.Tile.X - 1, door.Tile.Y)
                                : new TilePosition(door.Tile.X, door.Tile.Y - 1)) == tile)?.RoomId ?? 0;
        }

        // The id is updated even to 0, so leaving a room and coming back plays the sound again.
        // The sound only plays when the room has a non-empty door queue.
        if (roomId != _hoveredRoom)
        {
            _hoveredRoom = roomId;

            // WM_MOUSEMOVE only calls the room on the first move over a room, not while the
            // cursor stays in it.
            if (simulation.FindEntity(roomId) is Room { DoorQueue.Count: > 0 })
            {
                _sounds.Play("HLIGHTP2.wav");
            }
        }

        var humanoid = HumanoidUnderCursor(simulation, tile);
        var humanoidId = humanoid?.Id ?? 0;

        // The id changes even when no icon shows, so the sound only marks moving onto a person
        // with an icon.
        if (humanoidId != _hoveredHumanoid)
        {
            _hoveredHumanoid = humanoidId;

            // WM_MOUSEMOVE plays HLIGHTP2.wav when the cursor moves onto a person showing a mood icon,
            // not while it stays on them.
            if (humanoid is not null && HumanoidMoods.HoverIcon(humanoid) is not null)
            {
                _sounds.Play("HLIGHTP2.wav");
            }
        }
    }

    /// <summary>
    /// Bins the entities by the tile they are drawn on, with the early-draw, slave-leaf and
    /// split-object lists for the draw pass.
    /// </summary>
    private void CollectEntitiesByTile()
    {
        // The bins are emptied but not removed, so the same list instances are reused each frame.
        // A tile may therefore have an empty bin, which draws the same as having none.
        foreach (var list in _entitiesByTile.Values)
        {
            list.Clear();
        }

        foreach (var list in _earlyByTile.Values)
        {
            list.Clear();
        }

        _earlyObjectTiles.Clear();

        foreach (var list in _slavePartsByTile.Values)
        {
            list.Clear();
        }

        foreach (var list in _splitPartsByTile.Values)
        {
            list.Clear();
        }

        // The bins are cleared before this check, so nothing from an earlier simulation is drawn
        // when there is none.
        if (Simulation is not { } simulation)
        {
            return;
        }

        _hiddenObjects.Clear();

        // This first pass gathers hidden objects and early-object tiles before any binning. The
        // second pass can then test them for entities that come earlier in the list than the
        // humanoid or object they depend on.
        foreach (var entity in simulation.Entities)
        {
            if (entity is Humanoid { HiddenObjectId: not 0 } humanoid)
            {
                _hiddenObjects.Add(humanoid.HiddenObjectId);
            }

            if (entity is RoomObject roomObject && IsEarlyObject(simulation, roomObject))
            {
                _earlyObjectTiles.Add(roomObject.Tile);
            }
        }

        foreach (var entity in simulation.Entities)
        {
            if (entity is RoomObject or RoomDoor && _hiddenObjects.Contains(entity.Id))
            {
                continue; // an object a humanoid is using is drawn with that humanoid
            }

            if (entity is Humanoid { IsHidden: true })
            {
                continue; // a visitor inside a room is not in the map structure
            }

            // A humanoid's tile is its draw position (<c>CHuman::ReturnCoords</c>).
            if (entity is Humanoid { Id: var pickedUp } && pickedUp == _pickedUpStaff)
            {
                continue; // a picked-up staff member is drawn at the cursor (<c>ReturnDrawPosn</c>)
            }

            if (entity is RoomObject { Id: var moving } && moving == _furnishTool.MovingId)
            {
                continue; // a picked-up item (<c>FREEOBJ</c>) is drawn at the cursor
            }

            TilePosition? binTile = entity switch
            {
                Humanoid humanoid => HumanoidDrawing.DrawTile(humanoid),
                EntranceDoor entrance => entrance.Tile,
                RoomDoor roomDoor => roomDoor.Tile,
                RoomObject placed => ObjectDrawing.DrawTile(simulation.Content, placed.ObjectType, placed.Tile, placed.Orientation),
                Litter { IsRemoved: false } litter => litter.Tile,
                Rat { IsGone: false } rat => RatDrawing(rat).Tile,
                _ => null
            };

            // Removed litter, gone rats and any other entity type have no draw tile and are
            // skipped.
            if (binTile is not { } drawTile)
            {
                continue;
            }

            // A one-tile object split over two floor tiles appears in both bins, each part with
            // its own draw key (_split_draw_bin).
            if (SplitParts(simulation, entity) is { } parts)
            {
                foreach (var (partTile, left, right) in parts)
                {
                    if (!_splitPartsByTile.TryGetValue(partTile, out var splits))
                    {
                        splits = [];
                        _splitPartsByTile[partTile] = splits;
                    }

                    splits.Add((entity, left, right));
                }

                continue;
            }

            // A humanoid counts as early only when its action-animation tile holds an early
            // object, as gathered in the first pass.
            if ((entity is RoomObject placedObject && IsEarlyObject(simulation, placedObject))
                || (entity is Humanoid { ActionAnimation: not null } acting
                    && _earlyObjectTiles.Contains(acting.ActionAnimationTile))
                || entity is RoomDoor { Edge: EdgeOrientation.North })
            {
                // Early-draw objects, the humanoids using them and doors on this edge are drawn
                // ahead of the tile's other entities (<c>CSimulator::CreateDrawData</c>).
                AddEarly(drawTile, entity);

                if (entity is RoomDoor { IsSwing: true } swingDoor)
                {
                    // A swinging door's other leaf needs the same early position on its own tile.
                    AddEarly(swingDoor.SlaveTile, entity);
                }

                continue;
            }

            if (!_entitiesByTile.TryGetValue(drawTile, out var entities))
            {
                entities = [];
                _entitiesByTile[drawTile] = entities;
            }

            // A swinging door appears in two tiles' bins (<c>SortHumanoid</c> with _link).
            if (entity is RoomDoor { IsSwing: true } door)
            {
                if (!_entitiesByTile.TryGetValue(door.SlaveTile, out var slaveEntities))
                {
                    slaveEntities = [];
                    _entitiesByTile[door.SlaveTile] = slaveEntities;
                }

                slaveEntities.Add(door);
            }

            // An object's machine-drawn slave leaf is recorded for the tile it is drawn on.
            if (entity is RoomObject roomObject
                && ObjectDrawing.SlaveDrawTile(roomObject.ObjectType, roomObject.Tile, roomObject.Orientation) is { } slaveTile)
            {
                if (!_slavePartsByTile.TryGetValue(slaveTile, out var slaveParts))
                {
                    slaveParts = [];
                    _slavePartsByTile[slaveTile] = slaveParts;
                }

                slaveParts.Add(roomObject);
            }

            // A grim reaper also covers its hole tile (_hidden_draw_bin).
            if (entity is Humanoid { Behaviour: GrimReaperBehaviour reaper })
            {
                if (!_entitiesByTile.TryGetValue(reaper.HoleTile, out var holeEntities))
                {
                    holeEntities = [];
                    _entitiesByTile[reaper.HoleTile] = holeEntities;
                }

                // Behind the tile's own staff: the reaper is in the hole, so it reads as behind.
                holeEntities.Insert(0, entity);
            }

            // A litter object is drawn first in its bin, beneath everything else on the tile.
            if (entity is Litter)
            {
                // Litter is put at the front so that DrawEntities can draw the split parts after
                // the leading litter and ahead of everything else.
                entities.Insert(0, entity);
            }
            else
            {
                entities.Add(entity);
            }
        }

        // A receptionist whose habit ended stands over the desk edge tile next to the desk (its own
        // location) - move the desk behind it, as the reception layout has it (_hidden_objid).
        foreach (var entity in simulation.Entities)
        {
            // The desk is only moved when it is already in the receptionist's own bin, because
            // Remove returns false otherwise and nothing changes. For example, with [litter,
            // receptionist, desk], a north- or west-facing receptionist gets [litter, desk,
            // receptionist], so the desk is drawn first. Other facings get [litter, receptionist,
            // desk].
            if (entity is Humanoid { Behaviour: ReceptionistBehaviour { Phase: ReceptionistPhase.Staffing } reception } receptionist
                && simulation.FindEntity(reception.DeskId) as RoomObject is { } desk
                && _entitiesByTile.TryGetValue(receptionist.Tile, out var onTile) && onTile.Remove(desk))
            {
                var staffAt = onTile.IndexOf(entity);
                onTile.Insert(receptionist.Facing is Direction.North or Direction.West ? staffAt : staffAt + 1, desk);
            }
        }
    }

    /// <summary>The floor tiles (and their keys) a split object is drawn on, or null for a one-tile one.</summary>
    /// <remarks><c>_split_draw_bin</c>/<c>_split1_key</c>/<c>_split2_key</c>, looked up by the drawn tile.</remarks>
    private static IEnumerable<(TilePosition Tile, int Left, int Right)>? SplitParts(Simulation simulation, Entity entity)
    {
        switch (entity)
        {
            // An object in a crashed room is not split. It falls through to default and is binned
            // as one piece at its draw tile. An object whose RoomId finds no Room is still split.
            case RoomObject roomObject when simulation.FindEntity(roomObject.RoomId) is not Room { IsCrashed: true }:
                return ObjectDrawing.Split(roomObject.ObjectType, roomObject.Tile, roomObject.Orientation);

            // A humanoid using a hidden object at that object's own tile is split by the object's
            // footprint, so it is drawn in the object's place.
            case Humanoid { ActionAnimation: not null, HiddenObjectId: not 0 } acting
                when simulation.FindEntity(acting.HiddenObjectId) is RoomObject hidden
                     && acting.ActionAnimationTile == hidden.Tile:
                return ObjectDrawing.Split(hidden.ObjectType, hidden.Tile, hidden.Orientation);

            default:
                return null;
        }
    }

    /// <summary>The first of the player's patients with a question to ask.</summary>
    private static Humanoid FirstQuestion(Simulation simulation, int player)
        => simulation.Entities.OfType<Humanoid>().FirstOrDefault(humanoid =>
            humanoid is { Behaviour: PatientBehaviour { Question: not PatientQuestion.None } } && !humanoid.IsDespawning
            && humanoid.HospitalPlayer == player);

    /// <summary>A rat's drawn tile, graphic and position (<c>ReturnDrawCoords</c>/<c>ReturnTemporaryCoords</c>).</summary>
    private static (TilePosition Tile, int Type, int X, int Y) RatDrawing(Rat rat)
    {
        switch (rat.Phase)
        {
            case RatPhase.Emerging:
                return (rat.Origin.Tile, RatLeaveHole, 0, 0);

            case RatPhase.Entering:
                return (rat.Target.Tile, rat.Target.Wall == Direction.West ? RatEnterWestHole : RatEnterNorthHole, 0, 0);

            default:
                var from = rat.From;
                var to = rat.To;
                // Timer is clamped to 0..4, so distance runs 0..4 and the offset grows in quarter
                // steps toward a full tile of 32 by 16. For example, timer 1 gives distance 3, x
                // 24 and y 12, so an east step is drawn from the new tile at (-8, -4). A timer
                // above 4 counts as 4 and draws no offset yet.
                var distance = 4 - Math.Clamp(rat.Timer, 0, 4);
                var x = 32 * distance / 4;
                var y = 16 * distance / 4;

                // East and south steps are drawn from the tile stepped onto, west and north ones
                // from the tile being left.
                if (to.X > from.X)
                {
                    return (to, RatWalkEast, x - 32, y - 16);
                }

                if (to.X < from.X)
                {
                    return (from, RatWalkWest, -x, -y);
                }

                // A south step starts a full tile back from the new tile, at (32, -16), and ends
                // at (0, 0). A north step moves from the tile being left toward (32, -16) of it.
                return to.Y > from.Y ? (to, RatWalkSouth, 32 - x, -16 + y) : (from, RatWalkNorth, x, -y);
        }
    }

    /// <summary>The helicopter animation overhead, scrolling down while it hovers (<c>helicopter_draw</c>).</summary>
    private void DrawHelicopter(SpriteBatch batch, Simulation simulation, TilePosition tile, int anchorX, int anchorY)
    {
        // When there is no session, or the phase is null or negative, no helicopter is drawn.
        if (_session is not { } session || simulation.Hospitals[session.Player].Emergencies.HelicopterPhase is not { } phase || phase < 0)
        {
            return; // only the player's own helicopter (_helibox[player])
        }

        var heliport = simulation.Map.GetHeliportTile(session.Player);

        // DrawEntities runs for every tile, and this test keeps the helicopter to a single draw
        // per frame.
        if (tile != new TilePosition(heliport.X, heliport.Y + 1))
        {
            return; // the tile just south of the heliport (_helipad[player][0])
        }

        // _heli_scrollcoords: scrolls down during the first 60 phases, hovers until phase 87,
        // then scrolls away.
        var scroll = phase < 60 ? 600 - 10 * phase
            : phase < 87 ? 0 : 10 * (phase - 87);
        var animations = _animations.Animations;
        var first = animations.FirstFrame(HelicopterAnimation);
        // The animation loops on the simulation tick, so it keeps moving while the phase holds
        // still.
        var frame = animations.Advance(first, (int)(simulation.Tick % animations.Length(first)));
        _animations.DrawFrame(batch, frame, anchorX, anchorY - scroll, NoLayers);
    }

    private void DrawEntities(SpriteBatch batch, TilePosition tile, int anchorX, int anchorY)
    {
        if (Simulation is { } helicopterSimulation)
        {
            DrawHelicopter(batch, helicopterSimulation, tile, anchorX, anchorY);
        }

        // The visible ratholes on this tile, mirrored on a west wall.
        if (Simulation is { } simulationForRatholes)
        {
            foreach (var hospital in simulationForRatholes.Hospitals)
            {
                foreach (var rathole in hospital.Ratholes)
                {
                    if (rathole.IsVisible && rathole.Tile == tile)
                    {
                        _animations.DrawFrame(batch, _animations.Animations.FirstFrame(RatholeAnimation),
                            anchorX, anchorY, NoLayers, flipHorizontally: rathole.Wall == Direction.West);
                    }
                }
            }
        }

        if (Simulation is not { } simulation)
        {
            return;
        }

        // A tile with no bin can still carry split parts, slave leaves and floating dollars.
        if (!_entitiesByTile.TryGetValue(tile, out var entities))
        {
            DrawSplitParts(batch, simulation, tile, anchorX, anchorY);
            DrawSlaveParts(batch, tile);
            DrawFloatingDollars(batch, simulation, tile, anchorX, anchorY);

            return;
        }

        var splitDrawn = false;

        // The split parts go after the bin's litter and ahead of its first other entity.
        foreach (var entity in entities)
        {
            // This relies on litter leading the bin. When the bin is empty or holds only litter,
            // the split parts are drawn after it, below.
            if (!splitDrawn && entity is not Litter)
            {
                DrawSplitParts(batch, simulation, tile, anchorX, anchorY);
                splitDrawn = true;
            }

            DrawEntity(batch, simulation, entity, tile, anchorX, anchorY);
        }

        if (!splitDrawn)
        {
            DrawSplitParts(batch, simulation, tile, anchorX, anchorY);
        }

        DrawSlaveParts(batch, tile);
        DrawFloatingDollars(batch, simulation, tile, anchorX, anchorY);
    }

    /// <summary>Records an entity's tile for the draw pass's early list (<c>early_draw</c>).</summary>
    private void AddEarly(TilePosition tile, Entity entity)
    {
        if (!_earlyByTile.TryGetValue(tile, out var list))
        {
            list = [];
            _earlyByTile[tile] = list;
        }

        list.Add(entity);
    }

    /// <summary>Whether a machine is one of its definition's early-draw list orientations (<c>early_draw_list</c>).</summary>
    private static bool IsEarlyObject(Simulation simulation, RoomObject placed)
        => simulation.Content.FindObject(placed.ObjectType)?.Orientations.GetValueOrDefault(placed.Orientation)
            ?.EarlyList == true;
}
