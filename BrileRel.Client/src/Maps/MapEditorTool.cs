using BrileRel.Content.Levels;
using BrileRel.Sim.Maps;

namespace BrileRel.Client.Maps;

/// <summary>Turns editor clicks into patterns and tools like the original's <c>MapEditorControl</c>.</summary>
internal sealed class MapEditorTool(MapEditor editor)
{
    public MapEditor Editor { get; } = editor;
    public EditorMode Mode { get; private set; }
    public EditorButton? Sprite { get; private set; }
    public int Number { get; private set; }
    public MapClip? Clip { get; private set; }
    public TilePosition Cursor { get; private set; }

    public Action? Changed { get; set; }

    /// <summary>A button went down on the map and has not come up yet.</summary>
    public bool IsDragging => _left is not null || _right is not null;

    // Drag state.
    private TilePosition? _left;
    private TilePosition? _right;
    private bool _both;
    private bool _isDrag;

    /// <summary>Picks a mode; paste needs a clip, and every other mode drops it.</summary>
    public void Choose(EditorMode mode, EditorButton? sprite = null, int number = 0)
    {
        if (mode == EditorMode.Paste && Clip is null)
            mode = EditorMode.None;
        if (mode != EditorMode.Paste)
            Clip = null;

        Mode = mode;
        // The sprite is kept only in sprite mode, so the outlines and the apply step see none in
        // other modes.
        Sprite = mode == EditorMode.Sprite ? sprite : null;
        Number = number;
        // Any half-finished drag is dropped, so it cannot apply in the new mode.
        _left = _right = null;
        _both = _isDrag = false;
    }

    /// <summary>Hover, then the presses and releases of the two buttons.</summary>
    public void Update(TilePosition? tile, bool leftDown,
        bool leftPressed, bool leftReleased, bool rightPressed, bool rightReleased)
    {
        // Clamping to one tile keeps the cursor on the map; a null tile leaves the cursor where it
        // was.
        if (tile is { } t)
            Move(Clamp(t, 1, 1));

        // A left press starts a drag only when no drag is under way; camera and heliport act on
        // the release instead.
        if (leftPressed && _left is null && _right is null &&
            Mode is not (EditorMode.None or EditorMode.Camera or EditorMode.Heliport))
        {
            _left = Cursor;
            _isDrag = false;
        }
        else if (rightPressed && _left is not null && Mode == EditorMode.Sprite && !_both)
        {
            _both = true;
            _right = Cursor;
        }
        else if (rightPressed && _left is null && _right is null)
        {
            _right = Cursor;
            _isDrag = false;
        }

        if (leftReleased)
        {
            // Camera and heliport take the tile on a left release, but not while a copy drag is
            // held.
            if (Mode is EditorMode.Camera or EditorMode.Heliport && _right is null)
                SetPlayerTile();
            else if (_left is not null)
                Apply();
        }

        // The right release of a two-marker drag is not a copy.
        if (rightReleased && _right is { } right && !_both)
            Copy(right);

        // Both markers are cleared once the left button is up, whether or not the release applied
        // anything.
        if (!leftDown && _both)
        {
            _left = _right = null;
            _both = false;
        }
    }

    /// <summary>Tiles outlined in the map under the cursor, with their footprint.</summary>
    public IEnumerable<(TilePosition Tile, int SizeX, int SizeY)> Outlines()
    {
        // The sprite footprint shows only while not copying, and the clip footprint only before
        // any drag starts.
        var (sizeX, sizeY) = Mode switch
        {
            EditorMode.Sprite when Sprite is not null && _right is null => (Sprite.SizeX, Sprite.SizeY),
            EditorMode.Paste when Clip is not null && _left is null && _right is null => (Clip.Width, Clip.Height),
            _ => (1, 1),
        };
        foreach (var point in DrawPoints())
            yield return (point, sizeX, sizeY);
    }

    /// <summary>Line and rectangle of the drag markers, or the single cursor tile.</summary>
    private IEnumerable<TilePosition> DrawPoints()
    {
        if (_both && _left is { } left && _right is { } right)
        {
            var leftX = Math.Min(left.X, Cursor.X);
            var rightX = Math.Max(left.X, Cursor.X);
            var leftY = Math.Min(left.Y, Cursor.Y);
            var rightY = Math.Max(left.Y, Cursor.Y);
            // The marker distance plus one is the step: left (2,2), right (3,2) and cursor (8,2)
            // give sizeX 2 and tiles at x 2, 4, 6 and 8.
            var sizeX = Math.Abs(left.X - right.X) + 1;
            var sizeY = Math.Abs(left.Y - right.Y) + 1;
            // Only when the drag spans more than one tile and holds the other marker.
            if ((leftX != rightX || leftY != rightY) &&
                right.X >= leftX && right.X <= rightX && right.Y >= leftY && right.Y <= rightY &&
                (sizeX > 1 || sizeY > 1))
            {
                return Points(leftX, leftY, rightX, rightY, sizeX, sizeY);
            }
            return [];
        }

        // With no drag, only the cursor tile is outlined, and nothing at all in no mode.
        if ((_left ?? _right) is not { } anchor)
            return Mode != EditorMode.None ? [Cursor] : [];

        var minX = Math.Min(anchor.X, Cursor.X);
        var maxX = Math.Max(anchor.X, Cursor.X);
        var minY = Math.Min(anchor.Y, Cursor.Y);
        var maxY = Math.Max(anchor.Y, Cursor.Y);
        // A drag that came back to its start covers nothing, unlike a plain click.
        if (minX == maxX && minY == maxY && _isDrag)
            return [];

        // A sprite drag steps by the sprite size so the repeats sit side by side: a 2 by 2 sprite
        // from (0,0) to (5,3) lands at x 0, 2, 4 and y 0, 2.
        var (stepX, stepY) = _left is not null && Mode == EditorMode.Sprite && Sprite is not null
            ? (Sprite.SizeX, Sprite.SizeY) : (1, 1);
        return Points(minX, minY, maxX, maxY, stepX, stepY);
    }

    private static IEnumerable<TilePosition> Points(int minX, int minY, int maxX, int maxY, int stepX, int stepY)
    {
        // A step below one never passes max, so both steps must be at least one.
        for (var x = minX; x <= maxX; x += stepX)
            for (var y = minY; y <= maxY; y += stepY)
                yield return new TilePosition(x, y);
    }

    /// <summary>Moves the cursor; a sprite drag may keep an axis fixed at its start.</summary>
    private void Move(TilePosition tile)
    {
        // An unchanged tile returns early, so a hover that stays put never marks a drag.
        if (tile == Cursor)
            return;
        if (_left is { } left && !_both)
        {
            _isDrag = true;
            // The sprite decides which axes follow the pointer.
            var (dragX, dragY) = Mode == EditorMode.Sprite && Sprite is not null ? Sprite.Drag : (true, true);
            // A locked axis stays at the drag start, so the drag runs along one row or column.
            tile = new TilePosition(dragX ? tile.X : left.X, dragY ? tile.Y : left.Y);
        }
        else if (_right is not null || _left is not null)
        {
            _isDrag = true;
        }
        Cursor = tile;
    }

    /// <summary>Left mouse button released: applies the mode to the dragged tiles.</summary>
    private void Apply()
    {
        // The points are taken before _left is cleared below, because DrawPoints reads it.
        var points = DrawPoints().ToList();
        switch (Mode)
        {
            case EditorMode.Sprite when Sprite is not null:
                foreach (var point in points)
                    Paint(Sprite, point);
                break;
            case EditorMode.DeleteWall:
                Editor.DeleteWalls(points);
                break;
            case EditorMode.Parcel:
                Editor.SetParcel(points, Number);
                break;
            case EditorMode.Paste when Clip is not null:
                // One tile pastes at the cursor; a drag pastes over the dragged rectangle.
                Paste();
                break;
        }

        // Only the left marker is reset here; a two-marker drag is cleared in Update once the
        // button is up.
        _left = null;
        _isDrag = false;
        // Changed fires after every left release that applies, even when the mode matched no case.
        Changed?.Invoke();
    }

    /// <summary>Draws one sprite's parts and doors at its tile, clamped to the map.</summary>
    private void Paint(EditorButton button, TilePosition point)
    {
        // The sprite must fit on the map, because Math.Clamp throws when its maximum is below its
        // minimum.
        var origin = Clamp(point, button.SizeX, button.SizeY);
        foreach (var part in button.Parts)
        {
            // Part offsets count from one: origin (10,4) and part (2,1) target (11,4).
            var target = new TilePosition(origin.X + part.X - 1, origin.Y + part.Y - 1);
            switch (part.Kind)
            {
                case EditorSpriteKind.North: Editor.PaintNorthWall([target], part.Sprite); break;
                case EditorSpriteKind.West: Editor.PaintWestWall([target], part.Sprite); break;
                default:
                    var kind = part.Kind switch
                    {
                        EditorSpriteKind.Road => EditorFloorKind.Road,
                        EditorSpriteKind.Hospital => EditorFloorKind.Hospital,
                        _ => EditorFloorKind.Outside,
                    };
                    Editor.PaintFloor([target], part.Sprite, kind);
                    break;
            }
        }
        foreach (var door in button.Doors)
            Editor.PlaceEntranceDoor(new TilePosition(origin.X + door.X - 1, origin.Y + door.Y - 1), door.West);
    }

    private void Paste()
    {
        if (_left is not { } from || Clip is null)
            return;
        if (from == Cursor)
        {
            // A drag that returned to its start pastes nothing.
            if (_isDrag)
                return;
            // One tile: paste downward and to the right of the cursor.
            var to = Clamp(new TilePosition(Cursor.X + Clip.Width - 1, Cursor.Y + Clip.Height - 1), 1, 1);
            // A 3 by 2 clip at (5,5) fills (5,5) to (7,6), cut short at the map edge.
            Editor.Paste(Clip, Cursor, to);
            return;
        }
        Editor.Paste(Clip, from, Cursor);
    }

    /// <summary>Right mouse button released: copies the dragged rectangle and switches to paste.</summary>
    private void Copy(TilePosition corner)
    {
        // The right marker is dropped first, so even a skipped copy ends the right drag.
        _right = null;
        // Coming back to the start after moving copies nothing and keeps the mode; a click without
        // moving copies one tile.
        if (corner == Cursor && _isDrag)
            return;
        Clip = Editor.Copy(corner, Cursor);
        Mode = EditorMode.Paste;
        Sprite = null;
        _isDrag = false;
    }

    private void SetPlayerTile()
    {
        // Numbers at or past the player count are ignored, and Changed does not fire.
        if (Number < Editor.Map.PlayerCount)
        {
            if (Mode == EditorMode.Camera) Editor.SetCamera(Number, Cursor);
            else Editor.SetHeliport(Number, Cursor);
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// The footprint of sizeX by sizeY tiles stays inside the map: X runs from 0 to Width - sizeX.
    /// </summary>
    private TilePosition Clamp(TilePosition tile, int sizeX, int sizeY) => new(
        Math.Clamp(tile.X, 0, Editor.Map.Width - sizeX),
        Math.Clamp(tile.Y, 0, Editor.Map.Height - sizeY));
}
