/*
 * Builds the map editor's button pages, each packed once at type initialization into a ten-column
 * grid. A button's sprite cells set its width in columns, its draw offset and which axes it can be
 * dragged along. Page visits buttons from height five down to one, in input order within a height,
 * asks HighestRowColumn for the leftmost span with the lowest free row, then stores that column
 * and row on a copy of the button and raises those columns' free rows.
 */
namespace BrileRel.Client.Maps;

/// <summary>A sprite cell in one editor button.</summary>
internal readonly record struct EditorSpritePart(ushort Sprite, int X, int Y, EditorSpriteKind Kind);

/// <summary>A wall segment created by a two-cell wall button.</summary>
internal readonly record struct EditorDoor(int X, int Y, bool West);

/// <summary>A page button.</summary>
internal sealed record EditorButton(IReadOnlyList<EditorSpritePart> Parts, IReadOnlyList<EditorDoor> Doors, int Height)
{
    /// <summary>
    /// These are the largest cell coordinates; Parts must not be empty, or Max and Parts[0] throw.
    /// </summary>
    public int SizeX => Parts.Max(part => part.X);
    public int SizeY => Parts.Max(part => part.Y);
    public EditorSpriteKind Kind => Parts[0].Kind;
    /// <summary>
    /// One cell takes two columns; otherwise the cells' spread sets the width, e.g. the north wall
    /// pair gives 0 + 2 + 2 = 4 and the 5×5 helipad gives 4 + 4 + 2 = 10.
    /// </summary>
    public int Width => Parts.Count == 1 ? 2 : Math.Max((SizeY - 1) + (SizeX - 1) + 2, SizeY);
    /// <summary>
    /// Shifts multi-cell drawing right by 32 per row beyond the first, e.g. 64 for the west wall
    /// pairs and 128 for the helipad.
    /// </summary>
    public int OriginX => Parts.Count == 1 ? 0 : (SizeY - 1) * 32;
    public int Column { get; init; }
    public int Row { get; init; }

    /// <summary>
    /// Only a single-cell button drags: north walls horizontally, west walls vertically, other
    /// kinds both ways.
    /// </summary>
    public (bool HorizontalDrag, bool VerticalDrag) Drag => SizeX == 1 && SizeY == 1
        ? Kind switch
        {
            EditorSpriteKind.North => (true, false),
            EditorSpriteKind.West => (false, true),
            _ => (true, true)
        }
        : (false, false);
}

/// <summary>A page of ordered editor buttons.</summary>
internal sealed record EditorPage(string Name, IReadOnlyList<EditorButton> Buttons);

/// <summary>
/// Deterministic button grid pages. Buttons are packed tallest-first onto the lowest free columns.
/// </summary>
internal static class MapEditorPages
{
    public const int MaxHeight = 5;
    public const int Columns = 10;
    public const int ColumnSize = 35;
    public const int RowSize = 36;

    private const EditorSpriteKind F = EditorSpriteKind.Floor;
    private const EditorSpriteKind R = EditorSpriteKind.Road;
    private const EditorSpriteKind H = EditorSpriteKind.Hospital;
    private const EditorSpriteKind N = EditorSpriteKind.North;
    private const EditorSpriteKind W = EditorSpriteKind.West;

    /// <summary>
    /// Page and list order decide where each button lands.
    /// </summary>
    public static IReadOnlyList<EditorPage> All { get; } =
    [
        Page("Inside",
            Singles(H, 1, 17, 70, 18, 19, 23, 16, 21, 22, 66, 76, 20)),
        Page("Outside",
            [..Singles(F, 1, 1, 2, 3), ..Singles(R, 1, 4, 15, 5),
             ..Singles(F, 1, 6, 8, 10, 12, 7, 9, 11, 13, 14,
                 61, 62, 63, 64, 205, 206, 207, 208)]),
        Page("Foliage", [
            Single(192, 3, F), Single(193, 2, F), Single(194, 2, F), Single(195, 3, F),
            Single(196, 3, F), Single(197, 4, F), Single(198, 2, F), Single(199, 3, F),
            Single(200, 2, F), ..Singles(F, 1, 201, 202, 203, 204)
        ]),
        Page("Hedgerow", Singles(F, 2, 176, 177, 178, 179, 180, 181, 182, 183, 184, 185,
            186, 187, 188, 189, 190, 191)),
        Page("Pond", [..Singles(F, 1, 60, 65, 68, 78, 59, 77, 79, 80, 69, 71),
            ..Singles(F, 2, 72, 73)]),
        Page("Road", Singles(R, 1, 41, 45, 42, 43, 44, 47, 49, 48, 53, 52, 51,
            57, 55, 56, 50, 58)),
        Page("North wall", [
            new EditorButton([new(159, 1, 1, N), new(157, 3, 1, N)], [new(2, 1, false)], 3),
            new EditorButton([new(163, 1, 1, N), new(161, 3, 1, N)], [new(2, 1, false)], 3),
            ..Singles(N, 3, 114, 116, 120, 118, 122, 124, 126)
        ]),
        Page("West wall", [
            new EditorButton([new(158, 1, 3, W), new(160, 1, 1, W)], [new(1, 2, true)], 3),
            new EditorButton([new(162, 1, 3, W), new(164, 1, 1, W)], [new(1, 2, true)], 3),
            ..Singles(W, 3, 115, 119, 117, 123, 127, 125, 210, 209)
        ]),
        Page("Helipad", [Helipad()])
    ];

    private static EditorPage Page(string name, IReadOnlyList<EditorButton> buttons)
    {
        // Each column's next free row, 1-based.
        var columns = Enumerable.Repeat(1, Columns).ToArray();
        var placed = new List<EditorButton>();
        // Heights outside 1 to MaxHeight are never visited, so such buttons are left off the page.
        for (var height = MaxHeight; height >= 1; height--)
        {
            foreach (var button in buttons.Where(button => button.Height == height))
            {
                var (column, row) = HighestRowColumn(columns, button.Width);
                placed.Add(button with { Column = column, Row = row });
                // Example: the Inside page's width-2, height-1 buttons fill columns 1, 3, 5, 7 and
                // 9 of row 1, then the sixth starts row 2 at column 1.
                for (var occupied = column; occupied < column + button.Width; occupied++)
                    columns[occupied - 1] = row + height;
            }
        }
        return new EditorPage(name, placed);
    }

    private static (int Column, int Row) HighestRowColumn(int[] columns, int width)
    {
        // Starts far above any real row so the first span checked always wins.
        var highest = columns[0] + 100_000;
        var bestColumn = 0;
        for (var start = 1; start <= columns.Length - width + 1; start++)
        {
            // A span's row is the largest free row among its columns; a start already at or above
            // the best can't improve it, and the strict comparison keeps the leftmost of equal
            // spans.
            if (columns[start - 1] >= highest) continue;
            var rowEnd = columns[start - 1];
            for (var offset = 1; offset < width; offset++)
                rowEnd = Math.Max(rowEnd, columns[start - 1 + offset]);
            if (rowEnd >= highest) continue;
            highest = rowEnd;
            bestColumn = start;
        }
        return (bestColumn, highest);
    }

    private static EditorButton Single(ushort sprite, int height, EditorSpriteKind kind) =>
        new([new(sprite, 1, 1, kind)], [], height);

    private static EditorButton[] Singles(EditorSpriteKind kind, int height, params ushort[] sprites) =>
        [.. sprites.Select(sprite => Single(sprite, height, kind))];

    private static EditorButton Helipad()
    {
        var parts = new List<EditorSpritePart>();
        for (var row = 1; row <= 5; row++)
        for (var column = 1; column <= 5; column++)
        {
            // Columns 2 and 4 of rows 2 to 4, plus the centre, take sprite 4, tracing an H on
            // sprite 5.
            var marks = column is 2 or 4 && row is >= 2 and <= 4 || column == 3 && row == 3;
            parts.Add(new(marks ? (ushort)4 : (ushort)5, column, row, R));
        }
        // At width 10 and height 5 it fills its page alone.
        return new(parts, [], 5);
    }
}
