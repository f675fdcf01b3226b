/*
 * Draws the town map window and handles its clicks. The window shows a background picture, a
 * 3-pixel-per-tile plan of the level, counts of the player's patients and objects, the heating
 * level and bill, the balance, and details of the parcel under the mouse. Draw reads the
 * simulation afresh each frame and paints everything relative to origin. Mouse records which
 * control a left press landed on in _pressed and acts only if the release happens over the same
 * control, then submits commands or opens and closes windows. The static Shown flags are shared by
 * Draw, DrawEntities and Mouse, so toggles persist across instances.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.People;
using BrileRel.Sim.Research;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The town map (windows.c:609, TOWNMAP02.BMP).</summary>
internal sealed class TownMapScreen
{
    const string Palette = "TOWN01V";
    /// <summary>
    /// Control rectangles are in window-local coordinates, the same space as the local points that
    /// Draw, Mouse and Tooltip test against them.
    /// </summary>
    static readonly Rectangle Close = new(594, 437, 26, 26);
    static readonly Rectangle Balance = new(30, 420, 200, 50);
    static readonly Rectangle Warmer = new(171, 315, 20, 20);
    static readonly Rectangle Colder = new(70, 314, 20, 20);
    /// <summary>
    /// Top edges of the five 46x46 switch boxes at x 140; the index order matches Shown.
    /// </summary>
    static readonly int[] SwitchY = [37, 89, 141, 193, 246];
    /// <summary>
    /// Index 0 is people, 1 plants, 2 extinguishers, 3 machines and 4 radiators plus the heat
    /// overlay; a false entry makes Draw cover switch i with sprite i+1.
    /// </summary>
    static readonly bool[] Shown = [true, true, true, true, true];
    /// <summary>
    /// Window-local top-left of the map; each tile takes 3x3 pixels.
    /// </summary>
    const int MapX = 227, MapY = 25;
    /// <summary>
    /// Key of the control the left button went down on ("close", "warmer", "colder", "balance",
    /// "switchN" or "map"), or null when the press hit nothing.
    /// </summary>
    string? _pressed;

    /// <summary>
    /// The town map needs its picture, its sprite sheet and three fonts
    /// (windows.c:614-618).
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        // Without a graphics service the map is unavailable.
        var graphics = host.Graphics;
        return graphics is not null && graphics.Picture(Palette) is not null &&
            graphics.Sheet("TOWN02V", Palette, "QDATA", true) is not null &&
            graphics.Font("FONT34V", Palette) is not null &&
            graphics.Font("FONT31V", Palette) is not null &&
            graphics.Font("FONT05V", "MPALETTE") is not null;
    }

    /// <summary>
    /// TownMapClickTile (windows.c:16228): the map tile under a point, or null
    /// off the map.
    /// </summary>
    public static TilePosition? TileAt(LevelMap map, Point local)
    {
        // Floor rather than integer division, which truncates toward zero: at local.X 225, (225 -
        // 227) / 3.0 is -0.67, which floors to -1 and falls off the map, where truncation would
        // give 0 and wrongly hit column 0.
        int x = (int)Math.Floor((local.X - MapX) / 3.0);
        int y = (int)Math.Floor((local.Y - MapY) / 3.0);
        return map.Contains(x, y) ? new TilePosition(x, y) : null;
    }

    /// <summary>
    /// WindowingTownMapDrawHeatingCost's pounds and 0.75p units (windows.c:26171).
    /// </summary>
    public static long HeatingBill(int heatTenths, int radiators, bool freeBuild) =>
        freeBuild ? 0 : (long)Math.Floor(heatTenths * radiators * 7.5);

    /// <summary>
    /// Paints the background, held-button sprites, hidden-switch marks, title, counts, bill,
    /// balance, heat bar, map, dots and parcel details, in that order, so later items sit on top.
    /// </summary>
    public void Draw(SpriteBatch batch, IWindowHost host, Point origin,
        MouseState mouse)
    {
        var g = host.Graphics!;
        var sim = host.Simulation!;
        var h = sim.Hospitals[host.Player];
        var map = sim.Map;
        batch.Draw(g.Picture(Palette)!, origin.ToVector2(), Color.White);
        var sheet = g.Sheet("TOWN02V", Palette, "QDATA", true)!;
        var dateFont = g.Font("FONT34V", Palette)!;
        var reportFont = g.Font("FONT31V", Palette)!;
        var balanceFont = g.Font("FONT05V", "MPALETTE")!;
        // Converts the mouse to window-local coordinates so it can be tested against the static
        // rectangles.
        var local = new Point(mouse.X, mouse.Y) - origin;
        bool held = mouse.LeftButton == ButtonState.Pressed;
        // The pressed sprite shows only while the button is held, the press began on this control
        // and the pointer is still inside it, so dragging off removes the highlight.
        void Pressed(string key, Rectangle area, int sprite)
        {
            if (held && _pressed == key && area.Contains(local))
                sheet.Draw(batch, sprite, origin.X + area.X, origin.Y + area.Y, Color.White);
        }
        void Text(TextRenderer font, string text, int x, int y) =>
            font.Draw(batch, text, new Vector2(origin.X + x, origin.Y + y), 1);
        Pressed("close", Close, 8);
        Pressed("warmer", Warmer, 6);
        Pressed("colder", Colder, 7);
        for (int i = 0; i < SwitchY.Length; i++)
            if (!Shown[i])
                sheet.Draw(batch, i + 1, origin.X + 140, origin.Y + SwitchY[i], Color.White);
        if (host.LevelTitle is { } title)
        {
            var (width, height) = reportFont.Measure(title);
            // Centres the title in a 260x15 box at (300, 43); a title 100 pixels wide starts at x
            // 300 + 80 = 380.
            Text(reportFont, title, 300 + (260 - width) / 2, 43 + (15 - height) / 2);
        }
        // Parcel owners are stored one-based with 0 meaning unowned, so objects count only on
        // parcels whose owner is player + 1.
        var objects = sim.Entities.OfType<RoomObject>().Where(o =>
            !o.IsDestroyed && Ours(map, host.Player, o.Tile)).ToList();
        // Patients also need to stand on a Hospital-flagged tile of an owned parcel and must not
        // be despawning.
        int patients = sim.Entities.OfType<Humanoid>().Count(h2 =>
            h2.Behaviour is PatientBehaviour && h2.HospitalPlayer == host.Player &&
            !h2.IsDespawning && InHospital(map, host.Player, h2.Tile));
        int radiators = objects.Count(o => o.ObjectType == "radiator");
        Text(dateFont, patients.ToString(System.Globalization.CultureInfo.InvariantCulture), 95, 57);
        Text(dateFont, objects.Count(o => o.ObjectType == "plant")
            .ToString(System.Globalization.CultureInfo.InvariantCulture), 95, 110);
        Text(dateFont, objects.Count(o => o.ObjectType == "extinguisher")
            .ToString(System.Globalization.CultureInfo.InvariantCulture), 95, 157);
        // This count takes every remaining object type, whereas the machine dots in DrawEntities
        // also require a researchable machine.
        Text(dateFont, objects.Count(o =>
                o.ObjectType is not ("plant" or "extinguisher" or "radiator"))
            .ToString(System.Globalization.CultureInfo.InvariantCulture), 95, 211);
        Text(dateFont, radiators.ToString(System.Globalization.CultureInfo.InvariantCulture),
            95, 265);
        // For example, heat 5 with 4 radiators gives 5 * 4 * 7.5 = 150; heat 3 with 1 radiator
        // gives 22.5, which floors to 22; FreeBuild makes it 0.
        long bill = HeatingBill(h.RadiatorHeat, radiators, sim.Rules.FreeBuild);
        string billText = bill.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Right-aligned so the text ends at x 172.
        Text(dateFont, billText, 172 - dateFont.Measure(billText).Item1, 355);
        foreach (var (digit, x) in OriginalBottomPanel.BalanceDigits(h.Balance))
            balanceFont.Draw(batch, digit.ToString(), new Vector2(origin.X + x + 5, origin.Y + 431), 1);
        // Draws sprite 9 once per pixel for 6 * heat + 1 pixels; heat 3 gives 19 draws from x 101
        // to 119, so the bar grows 6 pixels per step.
        for (int heat = 0; heat <= 6 * h.RadiatorHeat; heat++)
            sheet.Draw(batch, 9, origin.X + 101 + heat, origin.Y + 319, Color.White);
        // The temperature overlay follows the radiator switch, Shown[4].
        DrawTown(batch, host, g.Pixel, origin + new Point(MapX, MapY), Shown[4]);
        DrawEntities(batch, sim, host.Player, g.Pixel, origin + new Point(MapX, MapY));
        // Dashes remain when the pointer is off the map.
        string number = "-", owner = "-", area = "-", price = "-";
        if (TileAt(map, local) is { } selected)
        {
            ushort parcel = map[selected.X, selected.Y].Parcel;
            // No parcel: not for sale (windows.c:26149).
            if (parcel == 0) price = host.Texts?.String(13, 4) ?? "Not for sale";
            else
            {
                number = parcel.ToString(System.Globalization.CultureInfo.InvariantCulture);
                area = map.ParcelTileCount(parcel).ToString(
                    System.Globalization.CultureInfo.InvariantCulture);
                // Owner 0 means for sale; any other owner is passed on as owner - 1, a zero-based
                // hospital index.
                int parcelOwner = map.GetParcelOwner(parcel);
                if (parcelOwner == 0)
                {
                    owner = host.Texts?.String(13, 3) ?? "For sale";
                    price = "$" + sim.ParcelPrice(parcel).ToString(
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                else owner = ProgressReportScreen.HospitalName(host, parcelOwner - 1);
            }
        }
        foreach (var (label, value, x, y) in
            new (string Label, string Value, int X, int Y)[]
            {
                (host.Texts?.String(13, 5) ?? "Number", number, MapX, 435),
                (host.Texts?.String(13, 6) ?? "Owner", owner, MapX, 450),
                (host.Texts?.String(13, 7) ?? "Area", area, 432, 435),
                (host.Texts?.String(13, 8) ?? "Price", price, 432, 450),
            })
        {
            Text(reportFont, label, x, y);
            // The left column at MapX and the right column at 432 use different colon and value
            // offsets.
            Text(reportFont, ":", x + (x == MapX ? 73 : 63), y);
            Text(reportFont, value, x + (x == MapX ? 88 : 83), y);
        }
    }

    /// <summary>
    /// Right clicks act at once on the press. Left clicks act in two phases: the press records the
    /// control and the release triggers it.
    /// </summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse,
        MouseState previous)
    {
        var sim = host.Simulation!;
        var h = sim.Hospitals[host.Player];
        if (mouse.RightButton == ButtonState.Pressed && previous.RightButton == ButtonState.Released)
        {
            // Right-clicking the balance opens the bank statement; right-clicking a tile inside a
            // parcel centres the main view there and closes this window; other right clicks do
            // nothing.
            if (Balance.Contains(local)) host.Open(new BankStatementWindow());
            else if (TileAt(sim.Map, local) is { } tile && sim.Map[tile.X, tile.Y].Parcel != 0)
            {
                host.CenterOn(tile);
                host.Close(window);
            }
            return;
        }
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            // The first matching area wins, so the balance is tested before map tiles wherever the
            // two overlap.
            _pressed = Close.Contains(local) ? "close" :
                Warmer.Contains(local) ? "warmer" :
                Colder.Contains(local) ? "colder" :
                Balance.Contains(local) ? "balance" :
                SwitchAt(local) is int index ? "switch" + index :
                TileAt(sim.Map, local) is not null ? "map" : null;
            return;
        }
        // Past this point only a left-button release is handled.
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed)
            return;
        // _pressed is cleared before the switch so every release ends the press, whether or not it
        // acts.
        string? pressed = _pressed;
        _pressed = null;
        switch (pressed)
        {
            case "close":
                // Releasing outside the control cancels the click without a sound.
                if (!Close.Contains(local)) break;
                host.PlaySound("no4.wav");
                host.Close(window);
                return;
            case "warmer" or "colder":
                if ((pressed == "warmer" ? Warmer : Colder).Contains(local))
                {
                    host.PlaySound("selectx.wav");
                    // The click sound plays even when the heating is broken, but no command is
                    // sent.
                    if (h.IsHeatingBroken) break;
                    // Clamped to 1..10, so warmer at 10 or colder at 1 resubmits the same level;
                    // the change goes through a command rather than writing h directly.
                    host.Submit(new SetRadiatorHeatCommand(Math.Clamp(
                        h.RadiatorHeat + (pressed == "warmer" ? 1 : -1), 1, 10)));
                    return;
                }
                break;
            case "balance":
                if (!Balance.Contains(local)) break;
                host.PlaySound("selectx.wav");
                host.Open(new BankManagerWindow());
                return;
            case "map":
                if (TileAt(sim.Map, local) is { } tile)
                {
                    ushort parcel = sim.Map[tile.X, tile.Y].Parcel;
                    if (parcel == 0) break;
                    // The sound tells the player the outcome; the purchase is submitted only if
                    // the parcel is both purchasable and affordable.
                    bool affordable = sim.IsParcelPurchasable(parcel, host.Player) &&
                        sim.CanAffordParcel(parcel, host.Player);
                    host.PlaySound(affordable ? "cashreg.wav" : "wrong2.wav");
                    if (!affordable) break;
                    host.Submit(new PurchaseParcelCommand(parcel));
                    return;
                }
                break;
        }
        // A switch toggles only when the release lands on the same switch index as the press.
        if (pressed?.StartsWith("switch", StringComparison.Ordinal) == true &&
            SwitchAt(local) is { } switched && pressed == "switch" + switched)
        {
            host.PlaySound("selectx.wav");
            Shown[switched] = !Shown[switched];
        }
    }

    /// <summary>WindowingTownMapTooltipCheck (windows.c:25964).</summary>
    public static string? Tooltip(IWindowHost host, Point local)
    {
        // Areas are checked in order and the first hit wins; each tooltip index has an English
        // fallback.
        string? Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        if (Close.Contains(local)) return Tip(201, "Close the town map");
        if (Balance.Contains(local)) return Tip(200, "Your balance");
        if (Warmer.Contains(local)) return Tip(197, "Turn the heating up");
        if (Colder.Contains(local)) return Tip(198, "Turn the heating down");
        // The five switches use tooltip indices 191 to 195.
        if (SwitchAt(local) is { } index) return Tip(191 + index, "Show or hide them on the map");
        // Areas over the heat bar and the heating bill.
        if (new Rectangle(94, 318, 73, 13).Contains(local))
            return Tip(196, "The radiators' heat");
        return new Rectangle(72, 351, 95, 23).Contains(local) ? Tip(199, "The heating bill") : null;
    }

    /// <summary>WindowingTownMapDrawParcels' owner colours (windows.c:26117).</summary>
    internal static Color OwnerColour(int owner) => owner switch
    {
        2 => new Color(215, 125, 255),
        3 => new Color(255, 194, 93),
        4 => new Color(0, 255, 0),
        _ => new Color(0, 0, 70),
    };

    /// <summary>
    /// Fills each tile's 3x3 cell only when its OriginalTile is Hospital-flagged. Tiles that lost
    /// the flag turn red if the player can buy them, and hospital tiles take their owner's colour,
    /// or the temperature colour on the player's own parcels when the overlay is on.
    /// </summary>
    static void DrawTown(SpriteBatch batch, IWindowHost host, Texture2D pixel, Point at,
        bool heat)
    {
        var sim = host.Simulation!;
        var map = sim.Map;
        // Tiles of right-hand entrance doors, collected once so each wall can look them up.
        var entrances = sim.Entities.OfType<EntranceDoor>().Where(door => door.IsRight)
            .Select(door => door.Tile).ToHashSet();
        var entranceColour = new Color(200, 200, 200);
        for (int y = 0; y < map.Height; y++)
            for (int x = 0; x < map.Width; x++)
            {
                var tile = map[x, y];
                // The original tile decides which tiles are filled.
                var original = map.HasOriginalTiles ? map.OriginalTile(x, y) : tile;
                int px = at.X + x * 3;
                // The map is drawn 3 pixels lower than TileAt assumes.
                int py = at.Y + 3 + y * 3;
                if (original.Has(TileFlags.Hospital))
                {
                    Color? colour = null;
                    if (!tile.Has(TileFlags.Hospital))
                    {
                        if (sim.IsParcelPurchasable(tile.Parcel, host.Player))
                            colour = new Color(255, 0, 0);
                    }
                    else
                    {
                        int owner = map.GetParcelOwner(tile.Parcel);
                        colour = heat && owner == host.Player + 1
                            ? MapViewScreen.TemperatureColor(sim.Temperatures[x, y],
                                host.TemperatureTheme)
                            : OwnerColour(owner);
                    }
                    if (colour is { } shown)
                        batch.Draw(pixel, new Rectangle(px, py, 3, 3), shown);
                }
                // Walls are 1-pixel white lines along the north or west edge of the cell.
                var (north, west) = WallsDrawn(map, x, y);
                bool hospital = tile.Has(TileFlags.Hospital);
                if (north)
                {
                    batch.Draw(pixel, new Rectangle(px, py, 3, 1), Color.White);
                    // A 9x3 entrance mark is drawn when the tile to the west holds a right door,
                    // raised 2 pixels on hospital tiles.
                    if (entrances.Contains(new TilePosition(x - 1, y)))
                        batch.Draw(pixel, new Rectangle(px - 6, hospital ? py - 2 : py, 9, 3), entranceColour);
                }
                if (west)
                {
                    batch.Draw(pixel, new Rectangle(px, py, 1, 3), Color.White);
                    if (entrances.Contains(new TilePosition(x, y - 1)))
                        batch.Draw(pixel, new Rectangle(hospital ? px - 2 : px, py - 6, 3, 9), entranceColour);
                }
            }
    }

    /// <summary>
    /// WindowingTownMapDrawWalls' original tile when the parcel is unsold
    /// (windows.c:29636).
    /// </summary>
    internal static (bool North, bool West) WallsDrawn(LevelMap map, int x, int y)
    {
        var tile = map[x, y];
        // Owned parcels, and maps without original tiles, use the current tile; otherwise the
        // walls come from the original tile.
        var original = map.GetParcelOwner(tile.Parcel) != 0 || !map.HasOriginalTiles
            ? tile : map.OriginalTile(x, y);
        return (IsWall(original.NorthWall), IsWall(original.WestWall));
    }

    /// <summary>
    /// Only the low byte of the sprite is tested; values 0x52 to 0xa4 inclusive count as walls.
    /// </summary>
    static bool IsWall(ushort sprite) => (sprite & 0xff) is >= 0x52 and <= 0xa4;

    static void DrawEntities(SpriteBatch batch, Sim.Simulation simulation, int player,
        Texture2D pixel, Point at)
    {
        var map = simulation.Map;
        // Dots sit 2 pixels left of and 1 pixel below the tile's cell, with sizes from 1 to 3.
        void Dot(TilePosition tile, Color colour, int size) =>
            batch.Draw(pixel, new Rectangle(at.X + tile.X * 3 - 2, at.Y + tile.Y * 3 + 1, size, size),
                colour);
        if (Shown[0])
            foreach (var humanoid in simulation.Entities.OfType<Humanoid>().Where(h =>
                InHospital(map, player, h.Tile)))
            {
                // Staff are employees of this player who have a profile and are not fired; they
                // get blue dots, this hospital's patients white, and anyone else none.
                if (humanoid.Profile is not null && humanoid.Employer == player && !humanoid.IsFired)
                    Dot(humanoid.Tile, new Color(97, 109, 235), 2);
                else if (humanoid.Behaviour is PatientBehaviour && humanoid.HospitalPlayer == player)
                    Dot(humanoid.Tile, Color.White, 2);
            }
        foreach (var o in simulation.Entities.OfType<RoomObject>().Where(o => !o.IsDestroyed))
        {
            // Radiators, extinguishers and plants have their own switches;
            // machines are what is left (windows.c:26224).
            switch (o.ObjectType)
            {
                case "radiator":
                    // continue skips the machine check; with the switch off, the object falls
                    // through to it.
                    if (Shown[4]) { Dot(o.Tile, new Color(255, 0, 70), 1); continue; }
                    break;
                case "extinguisher":
                    if (Shown[2]) { Dot(o.Tile, new Color(216, 0, 0), 2); continue; }
                    break;
                case "plant":
                    if (Shown[1]) { Dot(o.Tile, new Color(127, 180, 73), 2); continue; }
                    break;
            }
            // Machine dots need both the switch and a researchable machine.
            if (Shown[3] && ResearchObjects.Find(o.ObjectType) is { IsMachine: true })
                Dot(o.Tile, new Color(142, 182, 182), 3);
        }
    }

    static int? SwitchAt(Point local)
    {
        // The first box containing the point gives the index.
        for (int i = 0; i < SwitchY.Length; i++)
            if (new Rectangle(140, SwitchY[i], 46, 46).Contains(local)) return i;
        return null;
    }

    /// <summary>
    /// The bounds check comes before indexing the map.
    /// </summary>
    static bool Ours(LevelMap map, int player, TilePosition tile) =>
        map.Contains(tile.X, tile.Y) && map.GetParcelOwner(map[tile.X, tile.Y].Parcel) == player + 1;

    static bool InHospital(LevelMap map, int player, TilePosition tile) =>
        Ours(map, player, tile) && map[tile.X, tile.Y].Has(TileFlags.Hospital);
}
