/*
 * Browses a theme's sprite sheets and full-screen bitmaps. The catalog supplies the items and
 * palettes, and Reload decodes the current item with the chosen palette and encoding into
 * textures. EnsureLayout places the sheet's tiles in wrapping rows sized by the zoom and the
 * window width. Update turns edge-triggered keys and the mouse wheel into changes of item,
 * palette, encoding, zoom and scroll, then clamps the scroll and finds the tile under the pointer.
 * Draw paints the content shifted by the header and the scroll, then a fixed header on top.
 * Setting _layoutWidth to -1 forces the next EnsureLayout to rebuild.
 */
using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Input;
using BrileRel.Client.Rendering;
using BrileRel.Formats;

namespace BrileRel.Client.SpriteViewer;

/// <summary>
/// Shows what a theme's view assets look like, decoded with the engine's own loaders.
/// </summary>
internal sealed class SpriteViewerScreen : IScreen
{
    /// <summary>
    /// Height of the fixed band at the top; content is drawn below it, and the mouse Y is offset by
    /// it.
    /// </summary>
    private const int HeaderHeight = 54;
    private const int Margin = 8;
    private const int CellGap = 6;
    private const int MaxZoom = 4;

    private static readonly Color Background = new(36, 40, 48);
    private static readonly Color CellBackground = new(52, 58, 70);
    private static readonly Color HoverBackground = new(80, 92, 120);

    private readonly ThemeHospitalInstall _install;
    private readonly GraphicsDevice _device;
    private readonly IReadOnlyList<ViewerItem> _items;
    private readonly IReadOnlyList<(string Folder, string File)> _palettes;
    private readonly TextRenderer _text;
    private readonly Texture2D _pixel;

    private int _itemIndex;
    private int _paletteIndex;
    private bool _complex;
    private int _zoom = 1;
    /// <summary>
    /// Scroll offset in content pixels, with 0 at the top; Update clamps it so the last row can
    /// just come into view.
    /// </summary>
    private int _scroll;
    private int _contentHeight;
    /// <summary>
    /// Viewport width the layout was built for; -1 marks the layout stale, so it is rebuilt even
    /// when the width has not changed.
    /// </summary>
    private int _layoutWidth;
    /// <summary>
    /// One cell per sprite index in content coordinates, before the header and scroll offsets; left
    /// empty for bitmaps.
    /// </summary>
    private readonly List<(int Index, Rectangle Bounds)> _layout = [];

    private SheetTextures? _sheet;
    private Texture2D? _bitmap;
    private string? _error;

    private KeyboardState _previousKeys;
    private int _previousWheel;
    private int? _hovered;

    public SpriteViewerScreen(ThemeHospitalInstall install, GraphicsDevice device, string? initialItem = null)
    {
        _install = install;
        _device = device;
        _items = ViewerCatalog.Build(install);
        _palettes = ViewerCatalog.FindPalettes(install);
        _text = new(device, new(install.LoadSpriteSheet("QDATA", "FONT01V"), 0, 0), install.LoadPalette("DATA", "MPALETTE.DAT"));
        // A 1x1 white texture, stretched and tinted to fill rectangles.
        _pixel = new(device, 1, 1);
        _pixel.SetData([Color.White]);

        // Titles are matched ignoring case; a missing name or no match gives -1, which Math.Max
        // turns into the first item.
        var initial = initialItem is null ? -1 : _items.ToList().FindIndex(i => string.Equals(i.Title, initialItem, StringComparison.OrdinalIgnoreCase));
        SelectItem(Math.Max(initial, 0));
    }

    public bool ExitRequested { get; private set; }

    private ViewerItem? Current => _items.Count > 0 ? _items[_itemIndex] : null;

    public void Update(GameTime gameTime, bool hasFocus)
    {
        if (!hasFocus)
        {
            return;
        }

        var keys = InputScript.Keyboard();
        var mouse = InputScript.Mouse();
        var shift = keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift);
        // One page is the visible content height less 40 pixels of overlap, and at least 40; a
        // 600-pixel window gives 600 - 54 - 40 = 506.
        var pageSize = Math.Max(_device.Viewport.Height - HeaderHeight - 40, 40);

        if (Pressed(keys, Keys.Escape))
        {
            ExitRequested = true;
        }
        if (_items.Count > 0)
        {
            if (Pressed(keys, Keys.Right))
            {
                SelectItem((_itemIndex + 1) % _items.Count);
            }
            if (Pressed(keys, Keys.Left))
            {
                // Adding Count before the modulo keeps the index non-negative: from item 0 of 5,
                // (0 - 1 + 5) % 5 = 4.
                SelectItem((_itemIndex - 1 + _items.Count) % _items.Count);
            }
            if (Pressed(keys, Keys.P))
            {
                // Shift adds Count - 1, which modulo Count steps back by one; with 3 palettes,
                // index 0 goes to 2.
                _paletteIndex = (_paletteIndex + (shift ? _palettes.Count - 1 : 1)) % _palettes.Count;
                Reload();
            }
            // Only sheets have an encoding to toggle, so C does nothing on a bitmap.
            if (Pressed(keys, Keys.C) && Current is { IsBitmap: false })
            {
                _complex = !_complex;
                Reload();
            }
        }
        if (Pressed(keys, Keys.OemPlus) || Pressed(keys, Keys.Add))
        {
            SetZoom(_zoom + 1);
        }
        if (Pressed(keys, Keys.OemMinus) || Pressed(keys, Keys.Subtract))
        {
            SetZoom(_zoom - 1);
        }

        var scroll = _scroll;
        // The wheel change is halved and its sign flipped, so a positive wheel change lowers the
        // scroll.
        scroll -= (mouse.ScrollWheelValue - _previousWheel) / 2;
        // Holding Up or Down scrolls 12 pixels every frame, while the paging keys act once per
        // press.
        if (keys.IsKeyDown(Keys.Down))
        {
            scroll += 12;
        }
        if (keys.IsKeyDown(Keys.Up))
        {
            scroll -= 12;
        }
        if (Pressed(keys, Keys.PageDown))
        {
            scroll += pageSize;
        }
        if (Pressed(keys, Keys.PageUp))
        {
            scroll -= pageSize;
        }
        if (Pressed(keys, Keys.Home))
        {
            scroll = 0;
        }

        // The layout has to be current before clamping, because the limit comes from
        // _contentHeight; content 1000 pixels high in a 600-pixel window allows up to 1000 - 546 =
        // 454.
        EnsureLayout();
        _scroll = Math.Clamp(scroll, 0, Math.Max(0, _contentHeight - (_device.Viewport.Height - HeaderHeight)));

        // Converts the mouse position into content coordinates by removing the header and adding
        // the scroll.
        var pointer = new Point(mouse.X, mouse.Y - HeaderHeight + _scroll);
        _hovered = mouse.Y < HeaderHeight
            ? null
            : _layout.Where(l => l.Bounds.Contains(pointer)).Select(l => (int?)l.Index).FirstOrDefault();

        // Stored last, so that on the next frame Pressed compares against this frame's keys.
        _previousKeys = keys;
        _previousWheel = mouse.ScrollWheelValue;

        // True only on the frame a key goes down, not while it is held.
        bool Pressed(KeyboardState state, Keys key) => state.IsKeyDown(key) && _previousKeys.IsKeyDown(key) == false;
    }

    public void Draw(SpriteBatch batch)
    {
        EnsureLayout();
        _device.Clear(Background);
        var viewport = _device.Viewport;

        // The translation moves content down by the header and up by the scroll, so the layout
        // rectangles can stay in content coordinates.
        batch.Begin(samplerState: SamplerState.PointClamp, transformMatrix: Matrix.CreateTranslation(0, HeaderHeight - _scroll, 0));
        if (_bitmap is not null)
        {
            batch.Draw(_bitmap, new Rectangle(Margin, Margin, _bitmap.Width * _zoom, _bitmap.Height * _zoom), Color.White);
        }
        else if (_sheet is not null)
        {
            var firstVisible = _scroll;
            var lastVisible = _scroll + viewport.Height - HeaderHeight;
            foreach (var (index, bounds) in _layout)
            {
                // Cells that lie wholly above or below the visible band are skipped.
                if (bounds.Bottom < firstVisible || bounds.Top > lastVisible)
                {
                    continue;
                }
                batch.Draw(_pixel, bounds, index == _hovered ? HoverBackground : CellBackground);
                _text.Draw(batch, index.ToString(CultureInfo.InvariantCulture), new Vector2(bounds.X + 2, bounds.Y + 2));
                // When the indexer yields no texture, the cell still gets its background and
                // number.
                if (_sheet[index] is { } image)
                {
                    // The sprite sits just below its index label.
                    var origin = new Vector2(bounds.X + 2, bounds.Y + 4 + _text.LineHeight);
                    batch.Draw(image, origin, null, Color.White, 0f, Vector2.Zero, _zoom, SpriteEffects.None, 0f);
                }
            }
        }
        batch.End();

        // A second batch without the translation keeps the header fixed, and drawing it after the
        // content covers any tiles scrolled beneath it.
        batch.Begin(samplerState: SamplerState.PointClamp);
        batch.Draw(_pixel, new Rectangle(0, 0, viewport.Width, HeaderHeight), Color.Black);
        var lineHeight = _text.LineHeight + 2;
        _text.Draw(batch, StatusLine(), new Vector2(Margin, 4));
        // A load error takes the place of the hover details.
        _text.Draw(batch, _error ?? HoverLine(), new Vector2(Margin, 4 + lineHeight));
        _text.Draw(batch, "Left Right: item   Wheel Up Down PgUp PgDn: scroll   + -: zoom   P: palette   C: encoding   Esc: quit", new Vector2(Margin, 4 + 2 * lineHeight));
        batch.End();
    }

    public void Dispose()
    {
        UnloadTextures();
        _text.Dispose();
        _pixel.Dispose();
    }

    private string StatusLine()
    {
        if (Current is not { } item)
        {
            return "No sprite sheets found.";
        }
        var (folder, file) = _palettes[_paletteIndex];
        var contents = item.IsBitmap ? "bitmap 640x480" : $"{_sheet?.Count ?? 0} sprites, {(_complex ? "complex" : "simple")} encoding";
        return $"{item.Folder} {item.Name}   ({_itemIndex + 1} of {_items.Count})   {contents}   palette {folder} {file}   zoom x{_zoom}";
    }

    private string HoverLine()
    {
        if (_hovered is { } index && _sheet is not null)
        {
            // Sizes come from the decoded sheet data, which also tells when a sprite is empty.
            var sprite = _sheet.Sheet[index];
            return sprite.IsEmpty ? $"#{index}: empty" : $"#{index}: {sprite.Width}x{sprite.Height}";
        }
        return string.Empty;
    }

    private void SelectItem(int index)
    {
        if (_items.Count == 0)
        {
            return;
        }
        _itemIndex = index;
        var item = _items[index];
        // Choosing an item resets the encoding and palette to the catalog's guess; an unknown
        // palette falls back to index 0, which is the default.
        _complex = item.Complex;
        _paletteIndex = Math.Max(0, IndexOfPalette(item.PaletteFolder, item.PaletteFile));
        _scroll = 0;
        Reload();
    }

    private int IndexOfPalette(string folder, string file)
    {
        for (var index = 0; index < _palettes.Count; index++)
        {
            if (string.Equals(_palettes[index].Folder, folder, StringComparison.OrdinalIgnoreCase)
                && string.Equals(_palettes[index].File, file, StringComparison.OrdinalIgnoreCase))
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>Re-decodes the current item however the viewer is set up right now.</summary>
    private void Reload()
    {
        // The old textures are freed before decoding, so a failed load leaves nothing drawn but
        // the error.
        UnloadTextures();
        _error = null;
        if (Current is not { } item)
        {
            return;
        }

        try
        {
            var (folder, file) = _palettes[_paletteIndex];
            var palette = _install.LoadPalette(folder, file);
            if (item.IsBitmap)
            {
                _bitmap = TextureFactory.Create(_device, _install.LoadRawBitmap(item.Folder, item.Name, 640, 480), palette);
            }
            else
            {
                _sheet = new(_device, _install.LoadSpriteSheet(item.Folder, item.Name, _complex), palette);
            }
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            _error = $"Cannot load {item.Title}: {ex.Message}";
        }
        // A relayout is forced whether or not the load succeeded.
        _layoutWidth = -1;
    }

    private void UnloadTextures()
    {
        _sheet?.Dispose();
        _sheet = null;
        _bitmap?.Dispose();
        _bitmap = null;
    }

    private void SetZoom(int zoom)
    {
        // Zoom is kept within 1 to MaxZoom; a change invalidates the layout because cell sizes
        // scale with it.
        _zoom = Math.Clamp(zoom, 1, MaxZoom);
        _layoutWidth = -1;
    }

    /// <summary>Works out where every tile of a sheet goes, for the current zoom and window width.</summary>
    private void EnsureLayout()
    {
        var width = _device.Viewport.Width;
        if (width == _layoutWidth)
        {
            return;
        }
        _layoutWidth = width;
        _layout.Clear();

        if (_bitmap is not null)
        {
            // A bitmap is a single image, so the content height is just its scaled height plus a
            // margin above and below.
            _contentHeight = _bitmap.Height * _zoom + 2 * Margin;
            return;
        }
        if (_sheet is null)
        {
            _contentHeight = 0;
            return;
        }

        int x = Margin, y = Margin, rowHeight = 0;
        for (var index = 0; index < _sheet.Count; index++)
        {
            var image = _sheet.Sheet[index];
            var label = _text.Measure(index.ToString(CultureInfo.InvariantCulture));
            // A cell is as wide as the larger of the scaled sprite and its label, plus 4 pixels of
            // padding; a 20-pixel sprite at zoom 2 with a 12-pixel label gives 44.
            var cellWidth = Math.Max(image.Width * _zoom, label.Width) + 4;
            var cellHeight = image.Height * _zoom + _text.LineHeight + CellGap;
            // Wraps when the cell would cross the right margin, unless it is first in its row, so
            // an over-wide cell still gets a row to itself.
            if (x + cellWidth > width - Margin && x > Margin)
            {
                x = Margin;
                y += rowHeight + CellGap;
                rowHeight = 0;
            }
            _layout.Add((index, new Rectangle(x, y, cellWidth, cellHeight)));
            x += cellWidth + CellGap;
            rowHeight = Math.Max(rowHeight, cellHeight);
        }
        // Total height: the last row's top, plus its tallest cell, plus the bottom margin.
        _contentHeight = y + rowHeight + Margin;
    }
}
