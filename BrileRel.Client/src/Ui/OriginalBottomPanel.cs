using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Formats;
using BrileRel.Sim;

namespace BrileRel.Client.Ui;

/// <summary>The original DATA/PANEL02V control panel: its buttons with their sprite, press frame, lit rule, hit rectangle
/// and tooltip key, the budget, the date, the reputation face, the fax indicator and the dynamic info window.
///
/// When the machine button shows, the panel is 676 px wide and every hover button after it except STAFF moves 38 px
/// right; hover buttons are only drawn while the cursor is inside the panel.</summary>
internal sealed class OriginalBottomPanel : IDisposable
{
    public const int Width = 640;
    public const int WideWidth = 676;
    public const int MachineButtonOffset = 38;
    public const int Height = 48;
    private const int FaxWidth = 30, FaxHeight = 28, FaxRise = 24, MaxFaxes = 5;
    private static readonly Color TooltipColor = new(40, 40, 24, 235);

    private static readonly PanelButton[] Buttons =
    [
        new("bank", "Bank", 1, 0, new Rectangle(6, 6, 35, 36), 2, false, "Bank Manager", null, "ingame_panel_bankManager"),
        new("rooms", "Build", 4, 206, new Rectangle(6, 6, 35, 36), 5, false, "Build rooms", "build", "ingame_panel_buildRoom"),
        new("corridor", "Corridor", 6, 248, new Rectangle(1, 6, 35, 36), 7, false, "Furnish corridor", "corridor", "ingame_panel_furnishCorridor"),
        new("edit", "Edit room", 8, 285, new Rectangle(1, 6, 35, 36), 9, false, "Edit rooms/items", null, "ingame_panel_editRoom"),
        new("hire", "Hire", 10, 322, new Rectangle(1, 6, 35, 36), 11, false, "Hire staff", "hire", "ingame_panel_hireStaff"),
        new("staff", "Staff", 15, 364, new Rectangle(6, 6, 35, 36), 16, true, "Staff management", null, "ingame_panel_staffManage"),
        new("machines", "Machines", 0, 407, new Rectangle(2, 6, 36, 36), 0, true, "Machine menu", null, "ingame_panel_machineMenu"),
        new("town", "Town", 17, 407, new Rectangle(1, 6, 35, 36), 18, true, "Town map", null, "ingame_panel_townMap"),
        new("casebook", "Casebook", 19, 445, new Rectangle(1, 6, 35, 36), 20, true, "Drug casebook", null, "ingame_panel_casebook"),
        new("research", "Research", 21, 483, new Rectangle(1, 6, 35, 36), 22, true, "Research", null, "ingame_panel_research"),
        new("status", "Status", 23, 521, new Rectangle(1, 6, 35, 36), 24, true, "Status", null, "ingame_panel_status"),
        new("charts", "Charts", 25, 559, new Rectangle(1, 6, 35, 36), 26, true, "Charts", null, "ingame_panel_charts"),
        new("policy", "Policy", 27, 597, new Rectangle(1, 6, 35, 36), 28, true, "Policy", null, "ingame_panel_policy")
    ];

    /// <summary>Whether the machine menu button, and with it the wide panel, may be shown.</summary>
    public static bool MachineMenuButton { get; set; } = true;
    private readonly SpriteAtlas _sprites;
    private readonly SpriteAtlas? _auxSprites;
    private readonly TextRenderer _moneyFont;
    private readonly TextRenderer _dateFont;
    private readonly TextRenderer _whiteFont, _pauseFont;
    private readonly FaxDrawer _drawer = new();
    private string? _pressed;          // the button or fax pressed and not yet released
    private readonly Texture2D _pixel;

    public OriginalBottomPanel(GraphicsDevice device, ThemeHospitalInstall install, Palette palette)
    {
        _sprites = new SpriteAtlas(device, install.LoadSpriteSheet("DATA", "PANEL02V", complex: true), palette);
        _moneyFont = Font(device, install, "FONT05V", palette);
        _dateFont = Font(device, install, "FONT16V", palette, new Color(175, 50, 15));
        _whiteFont = Font(device, install, "FONT01V", palette);
        _pauseFont = Font(device, install, "FONT124V", palette, new Color(35, 138, 173));
        SpriteSheet? aux = AuxSprites.Load();
        _auxSprites = aux is null ? null : new SpriteAtlas(device, aux, palette);
        _pixel = new Texture2D(device, 1, 1);
        _pixel.SetData([Color.White]);
    }

    /// <summary>The panel drawn at its live size: a window too narrow for the 676-px state, or the machine menu switched
    /// off, keeps the 640-px panel.</summary>
    public static bool HasMachineButton(Viewport viewport) => MachineMenuButton && viewport.Width > WideWidth;
    public static int PanelWidth(Viewport viewport) => HasMachineButton(viewport) ? WideWidth : Width;

    /// <summary>The panel rectangle, centred at the bottom of the viewport.</summary>
    public static Rectangle Bounds(Viewport viewport)
    {
        int width = PanelWidth(viewport);
        // Example: an 800×600 viewport gives a wide panel at (62, 552).
        return new Rectangle((viewport.Width - width) / 2, viewport.Height - Height, width, Height);
    }

    private static IEnumerable<(PanelButton Button, int X)> PlacedButtons(Viewport viewport)
    {
        bool wide = HasMachineButton(viewport);
        foreach (PanelButton button in Buttons)
        {
            if (button.Key == "machines")
            {
                // The machine button takes x=407, the slot Town has on the narrow panel. Town and
                // every later hover button move 38 px right (Town 407→445). Non-hover buttons and
                // STAFF keep their X.
                if (wide) yield return (button, button.X);
            }
            else yield return (button, button.X + (wide && button.Hover && button.Key != "staff" ? MachineButtonOffset : 0));
        }
    }

    /// <summary>The icon index of a queued fax.</summary>
    public static int FaxIcon(string kind) => kind switch
    {
        "emergency" => 43, "epidemy" => 45, "strike" => 47, "personality" => 49, "disease" => 53, "report" => 55, _ => 51
    };

    /// <summary>The balance's digit positions: right-aligned in seven places, digit i at x=44+i*13.</summary>
    public static IEnumerable<(char Digit, int X)> BalanceDigits(long balance)
    {
        string text = balance.ToString(CultureInfo.InvariantCulture);
        int start = 7 - text.Length;
        foreach (char digit in text)
        {
            // Example: balance 1234 → start 3, digits at x=83, 96, 109, 122. A minus sign takes a
            // slot like a digit. Text longer than seven characters starts left of x=44.
            yield return (digit, 44 + (start * 13));
            start++;
        }
    }

    /// <summary>The reputation face's position along the gauge: reputation 0..1000 maps to 0..65 pixels from x=55.</summary>
    public static int ReputationX(int reputation)
    {
        // Example: 500 → 55 + 32 = 87; 1000 → 120. Values outside 0..1000 are clamped, so the face
        // never leaves x=55..120.
        return 55 + (int)Math.Floor(0.065 * Math.Clamp(reputation, 0, 1000));
    }

    /// <summary>Swaps this panel's bitmap text, the budget digits excepted, for a TrueType face.</summary>
    public void UseTrueType(TrueTypeFace? face = null, int minimumSize = 8, bool chosen = false)
    {
        // The money font is left out, so the budget digits stay bitmap.
        _dateFont.UseTrueType(face, minimumSize, chosen);
        _whiteFont.UseTrueType(face, minimumSize, chosen);
        _pauseFont.UseTrueType(face, minimumSize, chosen);
    }

    /// <summary>The tooltip of the button under the cursor, or null.</summary>
    public static string? TooltipAt(Viewport viewport, Point mouse, Func<string, string?> hotkeyText)
    {
        Rectangle bounds = Bounds(viewport);
        PanelButton? button = ButtonAt(viewport, mouse, bounds.Contains(mouse));
        if (button is null) return null;
        // the string key, with the English text and a "(%s)" hotkey slot as the fallback; without a hotkey the slot goes
        string text = UiText.Get(button.Key switch
        {
            "bank" => "brilerel.toolbar.bank_tooltip",
            "corridor" => "tooltip.toolbar.objects",
            "staff" => "tooltip.toolbar.staff_list",
            "town" => "tooltip.toolbar.town_map",
            "machines" => "tooltip.toolbar.machine_menu",
            _ => $"tooltip.toolbar.{button.Key}"
        }, button.Tooltip + " (%s)");
        string? hotkey = hotkeyText(button.Hotkey);
        // Without a hotkey the "(%s)" slot and the whitespace before it are removed, e.g. "Build
        // rooms (%s)" → "Build rooms".
        return hotkey is null ? Regex.Replace(text, @"\s*\(%s\)", string.Empty) : UiText.Fill(text, hotkey);
    }

    /// <summary>Screen position of a labelled toolbar button's face, for the building controls' glowing frame.</summary>
    public static Point? FindButton(Viewport viewport, string label)
    {
        Rectangle bounds = Bounds(viewport);
        // FirstOrDefault on a value tuple yields a tuple with a null Button, so a label that
        // matches nothing gives null. The machine button on the narrow panel matches nothing too,
        // since it is never placed there. Labels compare case-insensitively.
        var placed = PlacedButtons(viewport).FirstOrDefault(candidate =>
            string.Equals(candidate.Button.Label, label, StringComparison.OrdinalIgnoreCase));
        PanelButton? button = placed.Button;
        return button is null ? null : new Point(bounds.X + placed.X + button.Hit.Center.X, bounds.Y + button.Hit.Center.Y);
    }

    /// <summary>The mouse on the panel: a left press arms the button, fax or money field under it, and the release over
    /// the same one hands <paramref name="click"/> its key (a button's key, "fax:N", or "bankstats" for the money field);
    /// a right click on a fax hands "faxdismiss:N". Gives whether the cursor is over the panel or a fax.</summary>
    public bool Update(Viewport viewport, MouseState mouse, MouseState previous, int faxCount, Action<string> click)
    {
        Point at = new(mouse.X, mouse.Y);
        Rectangle bounds = Bounds(viewport);
        bool inside = bounds.Contains(at);
        string? key = FaxKey(viewport, at, faxCount) ?? ButtonAt(viewport, at, inside)?.Key;
        if (key is null && new Rectangle(bounds.X + 40, bounds.Y, _sprites.WidthOf(3), _sprites.HeightOf(3)).Contains(at))
            key = "bankstats";
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released) _pressed = key;
        else if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            // A press dragged off its button and released elsewhere does nothing.
            if (_pressed is not null && _pressed == key) click(key);
            _pressed = null;
        }
        if (mouse.RightButton == ButtonState.Pressed && previous.RightButton == ButtonState.Released
            && FaxAt(viewport, at, faxCount) is { } fax)
            click("faxdismiss:" + fax.ToString(CultureInfo.InvariantCulture));
        return inside || key is not null;
    }

    public void Draw(SpriteBatch batch, Viewport viewport, BottomPanelState state, Point mouse, MouseState buttons)
    {
        // Every position below is an offset from this rectangle, so the panel moves as a whole
        // when the viewport width changes or the panel switches between 640 and 676 px.
        Rectangle bounds = Bounds(viewport);
        int left = bounds.X, top = bounds.Y;
        bool inside = bounds.Contains(mouse);

        // the panel's fixed pieces, the sprite-13 run and the right cap
        _sprites.Draw(batch, 3, left + 40, top, Color.White);           // the money field's graphic
        _sprites.Draw(batch, 12, left + 364, top, Color.White);         // the reputation field's graphic
        bool wide = HasMachineButton(viewport);
        // The sprite-13 tiles step 10 px from x=377 to 630 on the narrow panel or 660 on the wide
        // one. They are drawn before the buttons so the buttons sit on top.
        for (int x = 377; x <= (wide ? 660 : 630); x += 10) _sprites.Draw(batch, 13, left + x, top, Color.White);
        _sprites.Draw(batch, 14, left + (wide ? 665 : 627), top, Color.White);

        // every button
        PanelButton? hovered = ButtonAt(viewport, mouse, inside);
        // Hover buttons are drawn only while the cursor is inside, and the info window only while
        // it is outside, so the two never share the strip right of x=364.
        foreach ((PanelButton button, int x) placed in PlacedButtons(viewport))
        {
            PanelButton button = placed.button;
            if (button.Hover && !inside) continue;
            // A press shows lit only while the pressed button is still under the cursor with the
            // left button held. Dragging off it unlights it, and so does an IsOn key or the
            // button's Lit rule.
            bool lit = (_pressed == button.Key && hovered?.Key == button.Key && buttons.LeftButton == ButtonState.Pressed)
                       || state.IsOn(button.Key) || (button.Lit is { } lit2 && state.IsLit(lit2));
            if (button.Key == "machines")
            {
                _sprites.Draw(batch, button.Sprite, left + placed.x, top, Color.White);
                // The machine button's face is the panel's sprite 0 with aux sprite 22 or 23 laid
                // over it. Without the aux sheet only sprite 0 shows and the lit state has no
                // look.
                _auxSprites?.Draw(batch, lit ? 23 : 22, left + placed.x, top, Color.White);
            }
            else _sprites.Draw(batch, lit ? button.Pressed : button.Sprite, left + placed.x, top, Color.White);
        }

        // budget, date and reputation face
        foreach ((char digit, int x) in BalanceDigits(state.Balance))
            _moneyFont.Draw(batch, digit.ToString(), new Vector2(left + x, top + 9), scale: 1);
        int dateWidth = _dateFont.Measure(state.Date).Width;
        // The date is centred in a 60-px field at x=140, e.g. a 40-px date starts at x=150.
        _dateFont.Draw(batch, state.Date, new Vector2(left + 140 + ((60 - dateWidth) / 2), top + 20), scale: 1);

        // the dynamic info window shown while the pointer is outside the panel
        if (!inside) DrawDynamicInfo(batch, left + 364, top, PanelWidth(viewport), state);

        // three bars while no fax is queued
        if (state.Faxes.Count == 0)
        {
            _sprites.Draw(batch, 40, left + 177, top + 1, Color.White);
            // Sprite 41 repeats 23 times between the two end caps at 177 and 201.
            for (int x = 0; x <= 22; x++) _sprites.Draw(batch, 41, left + 179 + x, top + 1, Color.White);
            _sprites.Draw(batch, 42, left + 201, top + 1, Color.White);
        }
        _sprites.Draw(batch, 36, left + ReputationX(state.Reputation), top + 35, Color.White);

        int faxes = Math.Min(MaxFaxes, state.Faxes.Count);
        _drawer.Sync(Enumerable.Range(0, faxes)
            .Select(i => state.FaxKeys is { } keys && i < keys.Count ? keys[i] : $"{state.Faxes[i]}:{i}").ToList());
        _drawer.Advance(Environment.TickCount64);
        // The clip strip runs from 24 px above the panel top to 4 px below it. An icon still
        // rising is cut to it, while one resting at -FaxRise is drawn unclipped.
        Rectangle clip = new(0, bounds.Y - FaxRise, viewport.Width, FaxHeight);
        for (int index = 0; index < faxes; index++)
        {
            // the lit or pressed frame; a fax still riding up is clipped to the strip above the panel
            int icon = FaxIcon(state.Faxes[index]);
            (_, int iconX, int iconY) = _drawer.Icons[index];
            Rectangle area = new(bounds.X + iconX, bounds.Y + iconY, FaxWidth, FaxHeight);
            // Strike faxes never light from the "fax" state; they show their +1 frame only while
            // pressed under the cursor.
            int sprite = state.Faxes[index] != "strike" && state.IsOn("fax")
                         || (_pressed == FaxKey(index) && area.Contains(mouse) && buttons.LeftButton == ButtonState.Pressed)
                ? icon + 1 : icon;
            if (iconY == -FaxRise) _sprites.Draw(batch, sprite, area.X, area.Y, Color.White);
            else _sprites.DrawClipped(batch, sprite, area.X, area.Y, clip, Color.White);
            if (icon == 43)     // the emergency fax: a flickering 4-frame lamp
            {
                // The lamp frame (57..60) steps every 55 ms, giving a 220 ms cycle, and is drawn
                // at 10,8 inside the fax.
                int lamp = 57 + (int)((Environment.TickCount64 / 55) % 4);
                if (iconY == -FaxRise) _sprites.Draw(batch, lamp, area.X + 10, area.Y + 8, Color.White);
                else _sprites.DrawClipped(batch, lamp, area.X + 10, area.Y + 8, clip, Color.White);
            }
        }
    }

    /// <summary>The hover tooltip: centred on the cursor, kept on screen, 4 px above it.</summary>
    public static void DrawTooltip(SpriteBatch batch, TextRenderer text, Texture2D pixel, Viewport viewport, Point mouse, string tooltip)
    {
        int width = text.Measure(tooltip).Width + 8;
        int height = text.LineHeight + 6;
        // The Math.Max keeps the clamp range valid when the tooltip is wider than the viewport.
        // Math.Clamp throws when max < min, and the tooltip is pinned at x=0 instead.
        int x = Math.Clamp(mouse.X - (width / 2), 0, Math.Max(0, viewport.Width - width));
        int y = Math.Max(0, mouse.Y - height - 4);
        batch.Draw(pixel, new Rectangle(x, y, width, height), TooltipColor);
        text.Draw(batch, tooltip, new Vector2(x + 4, y + 3), scale: 1);
    }

    public void Dispose()
    {
        _sprites.Dispose();
        _moneyFont.Dispose();
        _dateFont.Dispose();
        _whiteFont.Dispose();
        _pauseFont.Dispose();
        _pixel?.Dispose();
    }

    /// <summary>The info window's text width and its left and right margins.</summary>
    private const int InfoTextWidth = 240;
    private const int InfoTextLeft = 20;
    private const int InfoTextRight = 12;

    /// <summary>The dynamic info window over the reputation area: a hint, else the pause text, else up to three info
    /// lines with an optional progress bar on the last one.</summary>
    private void DrawDynamicInfo(SpriteBatch batch, int x, int y, int width, BottomPanelState state)
    {
        // A hint wins over the pause text, and the pause text wins over the info lines. Only one
        // of the three is drawn.
        if (state.Hint is { } hint)
        {
            IReadOnlyList<string> hintLines = HintLines(hint, HintWidth(width), text => _whiteFont.Measure(text).Width);
            for (int row = 0; row < hintLines.Count; row++)
                _whiteFont.Draw(batch, hintLines[row], new Vector2(x + InfoTextLeft, y + (10 * (row + 1))), scale: 1);
        }
        else if (state.Pause is { } pause)
        {
            int pauseWidth = _pauseFont.Measure(pause).Width;
            _pauseFont.Draw(batch, pause, new Vector2(x + 10 + ((255 - pauseWidth) / 2), y + 14), scale: 1);
        }
        else if (state.Info is { } info)
        {
            // At most three info lines are shown, and each shows only its first wrapped row.
            List<string> lines = info.Lines.Take(3).ToList();
            // With x = left+364 this is the panel's right edge, so the bar starts 111 px left of
            // it, e.g. left+529 on the 640 panel.
            int window = x + (width - 364);
            for (int line = 1; line <= lines.Count; line++)
            {
                foreach (string row in MapViewScreen.WrapToWidth(lines[line - 1], InfoTextWidth, text => _whiteFont.Measure(text).Width).Take(1))
                    _whiteFont.Draw(batch, row, new Vector2(x + InfoTextLeft, y + (10 * line)), scale: 1);
                if (line == lines.Count && info.Progress is { } progress && _pixel is not null)
                {
                    const int width0 = 98;     // the original's progress bar
                    int barX = window - 111;
                    // The white 100×10 frame, then the 98×8 black well, then the orange fill are
                    // drawn in that order, each over the one before.
                    batch.Draw(_pixel, new Rectangle(barX - 1, y + (10 * line), width0 + 2, 10), Color.White);
                    batch.Draw(_pixel, new Rectangle(barX, y + 1 + (10 * line), width0, 8), Color.Black);
                    batch.Draw(_pixel, new Rectangle(barX, y + 1 + (10 * line), ProgressWidth(progress), 8), new Color(221, 83, 0));
                    foreach (decimal divider in info.Dividers ?? [])
                        batch.Draw(_pixel, new Rectangle(barX + (int)Math.Floor(divider * new decimal(100)), y + (10 * line), 1, 10), Color.White);
                }
            }
        }
    }

    /// <summary>The general info window below a modal screen: the segments packed to the frame's text width into
    /// three-line strips, each drawn from the anchor upwards over the window material (sprite 12 at x; sprite 13 from
    /// x+13; sprite 14 at x+13+frame).</summary>
    public void DrawInfoWindow(SpriteBatch batch, int x, int bottom, int width, IEnumerable<string> segments)
    {
        // Example: width 300 → (274/10)*10 = 270 px of sprite-13 run. The run is never below 10,
        // so a very narrow width still draws one tile.
        int frame = Math.Max(10, ((width - 13 - 13) / 10) * 10);      // the run that actually lands on each side
        int textWidth = 13 + frame + 13 - InfoTextLeft - InfoTextRight;
        IReadOnlyList<string> lines = MapViewScreen.PackSegments(segments, textWidth, text => _whiteFont.Measure(text).Width);
        // This is a ceiling of lines/3 with at least one strip, so an empty text still draws one
        // empty strip.
        int strips = Math.Max(1, (lines.Count + InfoLinesPerStrip - 1) / InfoLinesPerStrip);
        for (int strip = 0; strip < strips; strip++)
        {
            // Strips stack upwards from the bottom: with two strips the first starts at bottom-96
            // and the second at bottom-48.
            int y = bottom - ((strips - strip) * Height);
            _sprites.Draw(batch, 12, x, y, Color.White);
            for (int fill = 0; fill < frame; fill += 10) _sprites.Draw(batch, 13, x + 13 + fill, y, Color.White);
            _sprites.Draw(batch, 14, x + 13 + frame, y, Color.White);
            for (int line = 0; line < InfoLinesPerStrip && (strip * InfoLinesPerStrip) + line < lines.Count; line++)
                _whiteFont.Draw(batch, lines[(strip * InfoLinesPerStrip) + line], new Vector2(x + InfoTextLeft, y + (10 * (line + 1))), scale: 1);
        }
    }

    private const int InfoLinesPerStrip = 3;

    /// <summary>The hint's text width: the panel's width past the reputation area, less the text margins.</summary>
    private static int HintWidth(int panelWidth) => panelWidth - 364 - InfoTextLeft - InfoTextRight;

    /// <summary>Packs the hint's parts to at most three lines. While it overflows, the widest part with more than one word
    /// sheds its last word.</summary>
    internal static IReadOnlyList<string> HintLines(string hint, int width, Func<string, int> measure)
    {
        // The hint's parts are separated by runs of three spaces.
        List<HintPart> parts = hint.Split("   ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(HintPart.Of).ToList();
        while (true)
        {
            IReadOnlyList<string> lines = MapViewScreen.PackSegments(parts.Select(part => part.Text), width, measure);
            // The loop always ends: each pass either returns or removes a word from a part with
            // more than one word, and single-word parts are never chosen.
            if (lines.Count <= 3) return lines;
            // when no part can shed a word, the first three lines are kept and the last one ends in an ellipsis
            HintPart? widest = parts.Where(part => part.Words.Count > 1).MaxBy(part => measure(part.Text));
            if (widest is null)
            {
                List<string> truncated = lines.Take(3).ToList();
                truncated[^1] = truncated[^1].TrimEnd() + "…";
                return truncated;
            }
            widest.Shorten();
        }
    }

    /// <summary>The progress bar's fill: a 0..1 fraction of 98 pixels.</summary>
    public static int ProgressWidth(decimal progress) => (int)Math.Floor(new decimal(98) * Math.Clamp(progress, 0, 1));

    /// <summary>The button whose hit rectangle holds the point; hover buttons count only while the cursor is inside the
    /// panel.</summary>
    private static PanelButton? ButtonAt(Viewport viewport, Point at, bool hovering)
    {
        Rectangle bounds = Bounds(viewport);
        foreach ((PanelButton button, int x) placed in PlacedButtons(viewport))
        {
            PanelButton button = placed.button;
            if (button.Hover && !hovering) continue;
            Rectangle hit = new(bounds.X + placed.x + button.Hit.X, bounds.Y + button.Hit.Y, button.Hit.Width, button.Hit.Height);
            // The first hit in panel order wins.
            if (hit.Contains(at)) return button;
        }

        return null;
    }

    private static Rectangle FaxArea(Viewport viewport, int index)
    {
        Rectangle bounds = Bounds(viewport);
        return new Rectangle(bounds.X + 1 + (index * FaxWidth), bounds.Y - FaxRise, FaxWidth, FaxHeight);
    }

    private static string FaxKey(int index) => "fax:" + index.ToString(CultureInfo.InvariantCulture);

    private string? FaxKey(Viewport viewport, Point at, int faxes) => FaxAt(viewport, at, faxes) is { } index ? FaxKey(index) : null;

    private int? FaxAt(Viewport viewport, Point at, int faxes)
    {
        Rectangle bounds = Bounds(viewport);
        for (int index = 0; index < Math.Min(MaxFaxes, faxes); index++)
        {
            // Hit-testing follows the drawer's live icon position. A fax the drawer has not placed
            // yet falls back to its resting slot, 1 + index*30 px right of the panel edge and 24
            // px above its top.
            Rectangle area = index < _drawer.Icons.Count
                ? new Rectangle(bounds.X + _drawer.Icons[index].X, bounds.Y + _drawer.Icons[index].Y, FaxWidth, FaxHeight)
                : FaxArea(viewport, index);
            if (area.Contains(at)) return index;
        }

        return null;
    }

    private static TextRenderer Font(GraphicsDevice device, ThemeHospitalInstall install, string name, Palette palette, Color? trueTypeColor = null) =>
        new(device, new BitmapFont(install.LoadSpriteSheet("QDATA", name, false), 0, 0), palette) { TrueTypeColor = trueTypeColor };

    /// <summary>One part of a hint: its words and any trailing parenthetical, which stays attached while words are shed.</summary>
    private sealed class HintPart(List<string> words, string remark)
    {
        public List<string> Words { get; } = words;
        private string Remark { get; } = remark;
        private bool Shortened { get; set; }
        public string Text => string.Join(' ', Words) + (Shortened ? "…" : string.Empty) + (Remark.Length == 0 ? string.Empty : " " + Remark);

        public static HintPart Of(string text)
        {
            string remark = string.Empty;
            int index = text.LastIndexOf('(');
            // The remark is split off only when the part ends in ')' after a '(' past its first
            // character. A part that is wholly parenthetical stays as plain words.
            if (text.EndsWith(')') && index > 0)
            {
                remark = text[index..];
                text = text[..index];
            }

            return new HintPart(text.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList(), remark);
        }

        // drops the last word, strips trailing punctuation from the word that takes its place and marks the part shortened
        public void Shorten()
        {
            // This needs at least two words; HintLines only shortens parts with more than one.
            // Example: "Build a ward (F1)" → "Build a… (F1)".
            Words.RemoveAt(Words.Count - 1);
            Words[^1] = Words[^1].TrimEnd([',', ';', ':', '.', '-', '—', '–']);
            Shortened = true;
        }
    }

    private sealed record PanelButton(string Key, string Label, int Sprite, int X, Rectangle Hit, int Pressed,
        bool Hover, string Tooltip, string? Lit, string Hotkey);
}
