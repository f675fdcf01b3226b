using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Formats;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim;
using BrileRel.Sim.Economy;
using BrileRel.Sim.People;
using BrileRel.Sim.Staff;
using BrileRel.Sim.Rooms;
using BrileRel.Content.Settings;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    /// <summary>DrawEntity for one tile's split parts, clipped to their column.</summary>
    private void DrawSplitParts(SpriteBatch batch, Simulation simulation, TilePosition tile,
        int anchorX, int anchorY)
    {
        if (!_splitPartsByTile.TryGetValue(tile, out var parts)) return;
        foreach (var (part, left, right) in parts)
        {
            // The clip stays set until it is cleared. ClearColumnClip must follow every draw, or
            // later entities would be clipped to this column.
            _animations!.SetColumnClip(left, right);
            DrawEntity(batch, simulation, part, tile, anchorX, anchorY);
            _animations.ClearColumnClip();
        }
    }

    /// <summary>
    /// The entities listed to draw early on this tile, at the tile's anchor.
    /// </summary>
    private void DrawEarlyEntities(SpriteBatch batch, TilePosition tile, int anchorX, int anchorY)
    {
        Simulation? simulation = Simulation;
        if (simulation is null || !_earlyByTile.TryGetValue(tile, out var entities)) return;
        foreach (var entity in entities)
            DrawEntity(batch, simulation, entity, tile, anchorX, anchorY);
    }

    /// <summary>
    /// One entity, at its foot anchor. Doors and people take their own drawing;
    /// rats draw at their offset; litter draws its per-instance frame.
    /// </summary>
    private void DrawEntity(SpriteBatch batch, Simulation simulation, Entity entity,
        TilePosition tile, int anchorX, int anchorY)
    {
        switch (entity)
        {
            case EntranceDoor door:
                _doors!.Draw(batch, door, anchorX, anchorY, simulation.Tick); return;
            // This case must stay ahead of the two Humanoid cases below. It draws the reaper's
            // hole only on the hole tile, and the first matching case wins.
            case Humanoid { Behaviour: GrimReaperBehaviour { HoleTile: var holeTile } reaper } humanoid
                when tile == holeTile:
            {
                // The hole itself: the idle loop, or the closing loop while it closes.
                AnimationRef hole = reaper.Phase == GrimReaperPhase.Closing
                    ? GrimReaperBehaviour.HoleClosing : GrimReaperBehaviour.HoleIdle;
                int holeFrame = _animations!.Animations.FirstFrame(hole.Id);
                // When idle, the loop keys off the global tick. When closing, it counts from
                // PhaseStart so the closing loop starts at its first frame. For example, with
                // length 8 and tick 100 while idle, frame 4 is drawn.
                long past = simulation.Tick - (reaper.Phase == GrimReaperPhase.Closing ? reaper.PhaseStart : 0);
                _animations.DrawFrame(batch, _animations.Animations.Advance(
                    holeFrame, (int)(past % hole.Length)), anchorX, anchorY, NoLayers);
                return;
            }
            // Checked before the general Humanoid case, so a closing reaper draws nothing on any
            // other tile.
            case Humanoid { Behaviour: GrimReaperBehaviour { Phase: GrimReaperPhase.Closing } }:
                // While the hole closes, only the hole is drawn.
                return;
            case Humanoid humanoid:
                _humanoids!.Draw(batch, humanoid, anchorX, anchorY, simulation.Tick,
                    HumanoidMoods.Icon(simulation, humanoid, humanoid.Id == _hoveredHumanoid, _hoveredRoom));
                return;
            case RoomObject:
                DrawRoomObject(batch, simulation, entity, tile, anchorX, anchorY);
                return;
            case Rat rat:
                var (_, ratAnimation, ratOffsetX, ratOffsetY) = RatDrawing(rat);
                int ratIdle = _animations!.Animations.FirstFrame(ratAnimation);
                _animations.DrawFrame(batch, _animations.Animations.Advance(
                    ratIdle, (int)(simulation.Tick % _animations.Animations.Length(ratIdle))),
                    anchorX + ratOffsetX, anchorY + ratOffsetY, NoLayers);
                return;
            case Litter litter:
                _animations!.DrawFrame(batch, _animations.Animations.FirstFrame(litter.Animation),
                    anchorX, anchorY, NoLayers, litter.IsMirrored);
                return;
            case RoomDoor { IsSwing: true } door:
                DrawSwingDoor(batch, simulation, door, tile, anchorX, anchorY); return;
            case RoomDoor roomDoor:
                DrawDoorFrame(batch, roomDoor, _animations!.Animations.FirstFrame(
                    roomDoor.Edge == EdgeOrientation.North ? RoomDoorNorth : RoomDoorWest), anchorX, anchorY, false);
                return;
        }
    }

    /// <summary>
    /// One room object. A machine whose room has crashed draws its crashed
    /// animation instead; everything else draws normally, machines add their
    /// smoke and, while a repair is called, a looping gear icon above them.
    /// X-ray viewers light up while their room has a patient.
    /// </summary>
    private void DrawRoomObject(SpriteBatch batch, Simulation simulation, Entity entity,
        TilePosition tile, int anchorX, int anchorY)
    {
        var roomObject = (RoomObject)entity;
        Color tint = roomObject.Id == _buildTool.HighlightedObject ? PickUpTint : Color.White;
        // The machine definition is only looked up for objects carrying machine state. It is null
        // when the content has no such object or it has no machine.
        var machine = roomObject.Machine != null
            ? simulation.Content.FindObject(roomObject.ObjectType)?.Machine : null;
        // A crashed machine returns here, so it draws neither smoke nor the repair gear.
        if (machine is not null && simulation.FindEntity(roomObject.RoomId) is Room room && room.IsCrashed)
        {
            _objects!.DrawCrashed(batch, machine.Crashed.Id, roomObject.Tile, tint);
            return;
        }

        if (roomObject.ObjectType == "surgeon_screen")
        {
            // This counts operating humanoids across the whole simulation, not only in this
            // object's room. Zero gives SurgeonScreenGreens, one gives SurgeonScreenBoth, and two
            // or more give SurgeonScreenWhites.
            int operating = simulation.Entities.Count(e =>
                e is Humanoid { Behaviour: DoctorBehaviour doctor }
                && simulation.FindEntity(doctor.RoomId) is Room { RoomType: "operating_theatre" });
            int screen = operating < 2
                ? (operating > 0 ? SurgeonScreenBoth : SurgeonScreenGreens)
                : SurgeonScreenWhites;
            // Isometric anchor: tile (3,1) maps to (64, 64).
            _animations!.DrawFrame(batch, _animations.Animations.FirstFrame(screen),
                32 * (roomObject.Tile.X - roomObject.Tile.Y), 16 * (roomObject.Tile.X + roomObject.Tile.Y), NoLayers, false, tint);
            return;
        }
        // Viewers light only while their room holds a patient, meaning PatientId is not 0.
        bool lit = roomObject.ObjectType == "x_ray_viewer"
            && simulation.FindEntity(roomObject.RoomId) is Room viewerRoom && viewerRoom.PatientId != 0;
        _objects!.Draw(batch, roomObject.ObjectType, roomObject.Tile,
            roomObject.Orientation, simulation.Tick, tint, roomObject.HangingClothes,
            roomObject.Plant?.State, lit ? XRayViewerLit : null, roomObject.Id);
        if (machine is not null)
        {
            _objects.DrawSmoke(batch, machine.Smoke.Id, roomObject.Tile, roomObject.Orientation,
                roomObject.Machine!, simulation.Tick);
            if (roomObject.Machine!.IsRepairCalled)
            {
                // The looping repair gear icon above the machine.
                int gearIcon = _animations!.Animations.FirstFrame(RepairGearIcon);
                int gearFrame = _animations.Animations.Advance(gearIcon,
                    (int)(simulation.Tick % _animations.Animations.Length(gearIcon)));
                // Offsets -1 and -96 from the tile anchor lift the gear above the machine.
                _animations.DrawFrame(batch, gearFrame, 32 * (roomObject.Tile.X - roomObject.Tile.Y) - 1,
                    16 * (roomObject.Tile.X + roomObject.Tile.Y) - 96, NoLayers);
            }
        }
    }

    /// <summary>
    /// The slave parts of room objects, drawn in the tile that carries them.
    /// </summary>
    private void DrawSlaveParts(SpriteBatch batch, TilePosition tile)
    {
        if (!_slavePartsByTile.TryGetValue(tile, out var parts)) return;
        foreach (var part in parts)
        {
            Color tint = part.Id == _buildTool.HighlightedObject ? PickUpTint : Color.White;
            _objects!.DrawSlave(batch, part.ObjectType, part.Tile, part.Orientation, tint);
        }
    }

    /// <summary>The swing door: an idle frame per leaf, or, while it swings, the bundled
    /// master or slave animation for the direction it swings in.</summary>
    private void DrawSwingDoor(SpriteBatch batch, Simulation simulation, RoomDoor door, TilePosition tile,
        int anchorX, int anchorY)
    {
        bool west = door.Edge == EdgeOrientation.West;
        bool slave = tile == door.SlaveTile;
        // The master's idle frame is always the north one; west doors get it mirrored below.
        int idle = slave ? (west ? SwingDoorLeftWest : SwingDoorLeftNorth) : SwingDoorRightNorth;
        // Idle, only the master leaf of a west door is drawn mirrored; the
        // slave leaf has its own west frame.
        bool flip = west && !slave;
        if (simulation.Content.SwingDoor is { } swing && door.SwingStart >= 0)
        {
            var sequence = slave
                ? (door.SwingIn ? swing.SlaveIn : swing.SlaveOut)
                : (door.SwingIn ? swing.MasterIn : swing.MasterOut);
            // The slave swings first at the door's own pace; the master follows
            // once the crossing is done, two ticks a frame.
            int frameTicks = slave ? door.SwingFrameTicks : 2;
            // The master's clock starts SwingCrossTicks later than the slave's. For example, with
            // SwingStart 100, cross 10 and tick 115, the master's elapsed is 5, which gives frame
            // 5/2 = 2.
            long elapsed = simulation.Tick - door.SwingStart - (slave ? 0 : door.SwingCrossTicks);
            // Before the master's start (negative elapsed) or after the sequence ends, the leaf
            // falls back to its idle frame.
            if (elapsed >= 0 && elapsed < (long)sequence.Length * frameTicks)
            {
                int first = _animations!.Animations.FirstFrame(sequence.Id);
                DrawDoorFrame(batch, door, _animations.Animations.Advance(
                    first, (int)(elapsed / frameTicks)), anchorX, anchorY, west);
                return;
            }
        }
        DrawDoorFrame(batch, door, _animations!.Animations.FirstFrame(idle), anchorX, anchorY, flip);
    }

    /// <summary>Draws a door frame and remembers it, so the cursor can tell that a room is under the animation.</summary>
    private void DrawDoorFrame(SpriteBatch batch, RoomDoor door, int frame,
        int anchorX, int anchorY, bool flip)
    {
        _animations!.DrawFrame(batch, frame, anchorX, anchorY, NoLayers, flip);
        // DoorRoomUnderCursor hit-tests these entries with the same frame, anchor and flip that
        // were drawn.
        _drawnDoors.Add((door.RoomId, frame, anchorX, anchorY, flip));
    }

    /// <summary>
    /// The room whose door animation the cursor is over right now, by hit
    /// testing the door frames drawn this frame.
    /// Later doors draw on top, so the topmost claim wins.
    /// </summary>
    private Room? DoorRoomUnderCursor(Simulation simulation)
    {
        if (_hoveredWorld is not { } world) return null;
        // This goes back to front because later doors were drawn over earlier ones.
        for (int claim = _drawnDoors.Count - 1; claim >= 0; claim--)
        {
            var (roomId, frame, anchorX, anchorY, flip) = _drawnDoors[claim];
            if (_animations!.HitTest(frame, anchorX, anchorY, NoLayers, flip,
                    world.X, world.Y))
                return simulation.FindEntity(roomId) as Room;
        }
        return null;
    }

    /// <summary>
    /// The floating dollar signs on this tile, for the watching player only.
    /// </summary>
    private void DrawFloatingDollars(SpriteBatch batch, Simulation simulation,
        TilePosition tile, int anchorX, int anchorY)
    {
        var session = _session;
        if (session is null) return;
        // Signs belonging to other players are never drawn.
        foreach (FloatingDollarSign sign in simulation.FloatingDollarSigns)
            if (sign.Tile == tile && sign.Player == session.Player)
                _floatingDollars!.Draw(batch, sign, anchorX, anchorY, simulation.Tick,
                    _config!.EnableInsuranceBlueBanknote);
    }

    /// <summary>
    /// The adviser's anchor: on a 640-wide strip centred in the viewport,
    /// 64px above its bottom.
    /// </summary>
    private static Point AdviserOrigin(Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        // For an 800×600 viewport the anchor is (458, 536).
        return new Point((viewport.Width - 640) / 2 + 378, viewport.Height - 48 - 16);
    }

    private void DrawSubtitles(SpriteBatch batch)
    {
        var shown = _subtitles.Shown;
        for (int line = 0; line < shown.Count; line++)
            _text.Draw(batch, shown[line], new Vector2(5, StatusHeight + 5 + line * 16));
    }

    /// <summary>
    /// The adviser's figure and, while it speaks, its speech balloon with the
    /// wrapped text.
    /// </summary>
    private void DrawAdviser(SpriteBatch batch, Microsoft.Xna.Framework.Graphics.Viewport viewport)
    {
        // Without an animation nothing is drawn, not even the balloon.
        if (_adviserFigure.Animation is not { } animation) return;
        var origin = AdviserOrigin(viewport);
        var set = _animations!.Animations;
        _animations.DrawFrame(batch, set.Advance(set.FirstFrame(animation), _adviserFigure.Frame),
            origin.X + 200, origin.Y, NoAdviserLayers);
        // Without panel sprites or black text, only the figure is drawn.
        if (_adviserFigure.Speech is not { } speech || _panelSprites is null || _blackText is null) return;
        int width = AdviserFigure.BalloonWidth(speech);
        int left = BalloonLeft(origin, width);
        // Body pieces tile leftward every 16px with width included. Width 40 draws pieces at 0, 16
        // and 32.
        for (int segment = 0; segment <= width; segment += 16)
            _panelSprites.Draw(batch, 38, origin.X + 139 - segment, origin.Y - 25, Color.White);
        _panelSprites.Draw(batch, 37, left - 16, origin.Y - 25, Color.White);
        _panelSprites.Draw(batch, 39, origin.X + 155, origin.Y - 40, Color.White);
        int lineY = origin.Y - 20;
        // Trailing slashes are stripped before wrapping. Wrapping allows 60px beyond the balloon
        // width.
        foreach (string textLine in WrapToWidth(speech.TrimEnd('/'), width + 60,
                     text => _blackText.Measure(text).Width))
        {
            _blackText.Draw(batch, textLine, new Vector2(left - 8, lineY), 1,
                _blackText.IsTrueTypeFor(textLine) ? Color.Black : null);
            lineY += _blackText.LineHeight;
        }
    }

    /// <summary>The balloon's left edge, on a 16px grid for the given width.</summary>
    private static int BalloonLeft(Point origin, int width) =>
        origin.X + 139 - width / 16 * 16;

    /// <summary>
    /// The adviser figure and its balloon are click targets: a left click
    /// shows the next queued line, or falls silent when none is queued; a
    /// right click dismisses everything.
    /// </summary>
    private bool ClickAdviser(MouseState mouse)
    {
        // Edge-triggered, so a held button acts only on the frame it goes down.
        bool left = mouse.LeftButton == ButtonState.Pressed && _previousMouse.LeftButton == ButtonState.Released;
        bool right = mouse.RightButton == ButtonState.Pressed && _previousMouse.RightButton == ButtonState.Released;
        // Clicks pass through unless the figure is up and animated.
        if (!(left || right) || !_adviserFigure.IsUp || _adviserFigure.Animation is not { } animation)
            return false;
        var origin = AdviserOrigin(_device.Viewport);
        var set = _animations!.Animations;
        bool hit = _animations.HitTest(set.Advance(set.FirstFrame(animation), _adviserFigure.Frame),
            origin.X + 200, origin.Y, NoAdviserLayers, false, mouse.X, mouse.Y);
        if (!hit && _adviserFigure.Speech is { } speech && _panelSprites is not null)
        {
            int capLeft = BalloonLeft(origin, AdviserFigure.BalloonWidth(speech)) - 16;
            // The rectangle runs from the left cap to the right edge of sprite 39. Its top is
            // sprite 39's row, and it reaches 15px further down to cover the body row at Y-25.
            hit = new Rectangle(capLeft, origin.Y - 40, origin.X + 155 + _panelSprites.WidthOf(39) - capLeft,
                15 + _panelSprites.HeightOf(38)).Contains(mouse.X, mouse.Y);
        }
        if (!hit) return false;
        // Adviser timing uses wall-clock milliseconds, not simulation ticks.
        long now = Environment.TickCount64;
        if (right) { _adviser.DismissAll(); _adviserFigure.Hide(now); }
        else if (_adviser.Queued > 0) _adviser.Next(now);
        else { _adviser.Next(now); _adviserFigure.Hide(now); }
        return true;
    }

    /// <summary>Packs whole segments into lines no wider than the width, three spaces apart; a
    /// segment wider than the width has a line of its own.</summary>
    internal static IReadOnlyList<string> PackSegments(IEnumerable<string> segments, int width, Func<string, int> measure)
    {
        var lines = new List<string>();
        foreach (string segment in segments)
        {
            if (lines.Count > 0 && measure(lines[^1] + "   " + segment) <= width)
                lines[^1] += "   " + segment;
            else
                lines.Add(segment);
        }
        return lines;
    }

    /// <summary>Greedy word wrap bounded by pixel width: words join a line
    /// until one would stick out, then it starts the next.</summary>
    internal static IReadOnlyList<string> WrapToWidth(string text, int width, Func<string, int> measure)
    {
        var lines = new List<string>();
        string line = string.Empty;
        // Runs of spaces collapse, and empty or all-space text yields no lines.
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string candidate = line.Length == 0 ? word : line + " " + word;
            // Only a non-empty line can be broken. A single word wider than the limit still gets a
            // line of its own rather than an empty one.
            if (line.Length > 0 && measure(candidate) > width)
            {
                lines.Add(line);
                line = word;
            }
            else line = candidate;
        }
        if (line.Length > 0) lines.Add(line);
        return lines;
    }

    /// <summary>
    /// The ghost of the staff member being placed - one being hired or one
    /// picked up - tinted while the tile under the cursor would not take him.
    /// </summary>
    private void DrawPlacingStaff(SpriteBatch batch)
    {
        var simulation = Simulation;
        // Nothing is drawn until a staff tile is known.
        if (simulation is null || _session is null || _staffTile is not { } tile) return;
        var point = new TilePosition(tile.X, tile.Y);
        Humanoid person;
        bool free;
        if (_hiring is { } hiring)
        {
            // The hire is checked by the profile's index in the current list. A profile no longer
            // listed draws no ghost.
            int index = simulation.AvailableStaff(hiring.Class).ToList().IndexOf(hiring.Profile);
            if (index < 0) return;
            // A throwaway person with id 0, built only to draw the ghost.
            person = Humanoid.CreateStaff(0, point, hiring.Profile, _session.Player);
            free = StaffHiring.Check(simulation, hiring.Class, index, point, _session.Player)
                == StaffHireProblem.None;
        }
        else if (_pickedUpStaff is int id && simulation.FindEntity(id) is Humanoid moved)
        {
            person = moved;
            // Staying on his own tile always fits.
            free = moved.Tile == point || StaffMoving.Check(simulation, id, point, _session.Player)
                == StaffHireProblem.None;
        }
        else return;
        _humanoids!.DrawPlacing(batch, person, 32 * (point.X - point.Y), 16 * (point.X + point.Y),
            free ? Color.White : StaffBlockedTint);
    }

    private void DrawOverlay(SpriteBatch batch, LevelMap map, Rectangle view)
    {
        // The hover highlight is suppressed while any placing tool is active.
        Point? highlighted = _buildTool.IsActive || _furnishTool.IsActive || _hiring.HasValue || _pickedUpStaff.HasValue ? null : _hoveredTile;
        var (firstScanline, lastScanline) = MapRenderer.VisibleScanlines(map, view);
        for (int scanline = firstScanline; scanline <= lastScanline; scanline++)
        {
            var (firstX, lastX) = MapRenderer.VisibleColumns(map, view, scanline);
            for (int x = firstX; x <= lastX; x++)
            {
                // The scanline is x + y. For example, scanline 5 at x 2 gives y 3.
                int y = scanline - x;
                Color tint = highlighted == new Point(x, y)
                    ? HoverTint
                    : OverlayTint(map[x, y], x, y);
                if (tint != Color.Transparent)
                    batch.Draw(_diamond, new Vector2(32 * (x - y) - 32, 16 * (x + y)), tint);
                if (_overlay == MapOverlay.Positions)
                {
                    // Invariant culture keeps the label format the same under every locale.
                    string label = string.Create(
                        System.Globalization.CultureInfo.InvariantCulture, $"{x},{y}");
                    _text.Draw(batch, label,
                        new Vector2(32 * (x - y) - _text.Measure(label).Width / 2f, 16 * (x + y) + 8));
                }
            }
        }
    }

    /// <summary>
    /// Temperature only tints tiles carrying the hospital flag. In the hospital overlay, a room
    /// wins over the rest of the hospital.
    /// </summary>
    private Color OverlayTint(MapTile tile, int x, int y) => _overlay switch
    {
        MapOverlay.Temperature when tile.Has(TileFlags.Hospital) && Simulation is { } simulation
            => TemperatureColor(simulation.Temperatures[x, y], _temperatureTheme) * 0.6f,
        MapOverlay.Passable
            => tile.Has(TileFlags.Passable)
                ? new Color(0, 200, 0) * 0.4f
                : new Color(200, 0, 0) * 0.4f,
        MapOverlay.Hospital
            => tile.Has(TileFlags.Room) ? new Color(0, 120, 255) * 0.45f
                : tile.Has(TileFlags.Hospital) ? new Color(255, 200, 0) * 0.45f
                : Color.Transparent,
        MapOverlay.Parcels
            => tile.Parcel == 0 ? Color.Transparent : ParcelColor(tile.Parcel) * 0.45f,
        _ => Color.Transparent
    };

    /// <summary>
    /// The temperature overlay's colour for one tile: the temperature maps to
    /// an intensity from 0 to 255, which each theme turns into its own ramp.
    /// </summary>
    internal static Color TemperatureColor(ushort temperature, int theme = 2)
    {
        // Linear ramp from start to end over [low, high], clamped outside it, with integer
        // division truncating toward zero. For example, Channel(0, 139, 100, 200, 60) is 200 -
        // 14000/139 = 100.
        int Channel(int low, int high, int value, int start, int end) =>
            value <= low ? start : value >= high ? end : start + (end - start) * (value - low) / (high - low);

        // Below 5200 the intensity is 0, above 32767 it is 255, and in between it rises by one per
        // 108. For example, 16000 gives 10800/108 = 100, and 32767 gives 255.
        int intensity = temperature < 5200 ? 0
            : temperature > 32767 ? 255
            : (temperature - 5200) / 108;
        switch (theme)
        {
            case 1:
                return new Color(intensity, 0, 70);
            case 3:
                return intensity < 140
                    ? new Color(Channel(0, 139, intensity, 100, 213),
                        Channel(0, 139, intensity, 80, 180), 0)
                    : new Color(Channel(140, 255, intensity, 223, 235),
                        Channel(140, 255, intensity, 184, 104),
                        Channel(140, 255, intensity, 0, 53));
            default:
                return intensity < 140 ? new Color(0, 0, Channel(0, 139, intensity, 200, 60))
                    : intensity < 180 ? new Color(0, Channel(140, 179, intensity, 140, 224), 70)
                    : new Color(Channel(180, 255, intensity, 224, 255), 0, 70);
        }
    }

    private static Color ParcelColor(int parcel)
    {
        // Consecutive ids land far apart on the hue wheel, so they stay
        // distinguishable.
        float hue = parcel * 0.618034f % 1f;
        // Parcel 1 gives hue 0.618, parcel 2 gives 0.236 and parcel 3 gives 0.854.
        return HueToColor(hue);
    }

    private static Color HueToColor(float hue)
    {
        float chroma = 1f;
        float segment = hue * 6f;
        // Full saturation and value. For hue 0.618, the segment is 3.708 and secondary is 0.292,
        // so case 3 gives (0, 0.292, 1).
        float secondary = chroma * (1f - MathF.Abs(segment % 2f - 1f));
        var (red, green, blue) = (int)segment switch
        {
            0 => (chroma, secondary, 0f),
            1 => (secondary, chroma, 0f),
            2 => (0f, chroma, secondary),
            3 => (0f, secondary, chroma),
            4 => (secondary, 0f, chroma),
            _ => (chroma, 0f, secondary)
        };
        // The float constructor takes channels from 0 to 1.
        return new Color(red, green, blue);
    }
}
