/*
 * Draws mouse cursors from sprite sheets, shifted so each cursor's hot spot lands on the given
 * position. Cursor values up to DialogCursorBase are sprites of the main pointer sheet. Higher
 * values are sprites of a separate dialog sheet, loaded on first use for each palette and cached.
 * Dispose frees the main sheet and every cached dialog sheet.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using BrileRel.Client.Rendering;
using BrileRel.Formats;

namespace BrileRel.Client.Ui;

internal sealed class CursorDrawing : IDisposable
{
    /// <summary>Cursors above this one are drawn from the dialogs' own sheet, counted from it.</summary>
    private const int DialogCursorBase = 20;

    private readonly SpriteAtlas _sheet;
    private readonly GraphicsDevice _device;
    private readonly ThemeHospitalInstall _install;
    /// <summary>
    /// Maps a palette name to its loaded sheet, or to null when loading failed, so a missing file
    /// is tried only once.
    /// </summary>
    private readonly Dictionary<string, SpriteAtlas?> _dialogSheets = new(StringComparer.Ordinal);

    public CursorDrawing(GraphicsDevice device, ThemeHospitalInstall install, Palette palette)
    {
        _device = device;
        _install = install;
        _sheet = new SpriteAtlas(device, install.LoadSpriteSheet("DATA", "MPOINTER"), palette);
    }

    private static string DialogPalette(GameCursor cursor) => cursor == GameCursor.Bank ? "BANK01V" : "STAT01V";

    private SpriteAtlas? DialogSheet(string palette)
    {
        if (!_dialogSheets.TryGetValue(palette, out var sheet))
        {
            // Only IO and data errors give null; any other exception reaches the caller and
            // nothing is cached.
            try { sheet = new SpriteAtlas(_device, _install.LoadSpriteSheet("QDATA", "SPOINTER"), _install.LoadPalette("QDATA", palette + ".PAL")); }
            catch (Exception exc) when (exc is IOException or InvalidDataException) { sheet = null; }
            _dialogSheets[palette] = sheet;
        }

        return sheet;
    }

    /// <summary>
    /// The hot spot of each cursor, measured from the top left of its sprite.
    /// </summary>
    public static Point HotSpot(GameCursor cursor) => cursor switch
    {
        GameCursor.EditRoom => new Point(8, 9),
        GameCursor.NorthSouthArrow or GameCursor.WestEastArrow or GameCursor.AllArrows => new Point(16, 7),
        GameCursor.MoveRoom => new Point(5, 3),
        GameCursor.KillRat or GameCursor.KillRatHover => new Point(8, 8),
        GameCursor.Grab => new Point(8, 14),
        GameCursor.Bank => new Point(5, 8),
        GameCursor.BankSummary => new Point(8, 7),
        _ => Point.Zero,
    };

    public void Draw(SpriteBatch batch, GameCursor cursor, Point position)
    {
        // The test is strict: a cursor value of 20 still uses the main sheet, while 23 draws
        // sprite 3 of the dialog sheet.
        if ((int)cursor > DialogCursorBase)
        {
            // A dialog cursor reads its own little sheet, in the dialog's colours.
            var dialog = DialogSheet(DialogPalette(cursor));
            if (dialog is not null)
            {
                var spot = HotSpot(cursor);
                // Subtracting the hot spot puts that pixel of the sprite at the pointer position.
                dialog.Draw(batch, (int)cursor - DialogCursorBase, position.X - spot.X, position.Y - spot.Y, Color.White);
                return;
            }

            // Without the sheet the big cursor stands in for it.
            cursor = GameCursor.Default;
        }

        // After the fallback, this is the Default cursor's hot spot, not the dialog cursor's.
        var hot = HotSpot(cursor);
        _sheet.Draw(batch, (int)cursor, position.X - hot.X, position.Y - hot.Y, Color.White);
    }

    public void Dispose()
    {
        _sheet.Dispose();
        // Null entries are palettes whose sheet failed to load, so there is nothing to free.
        foreach (var sheet in _dialogSheets.Values) sheet?.Dispose();
    }
}
