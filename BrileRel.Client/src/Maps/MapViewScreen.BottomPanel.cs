/*
 * Draws the build-room list and per-entity close-up textures, answers window-host callbacks,
 * builds hover info and bottom-panel fax badges, and routes bottom-panel button keys to windows or
 * actions. DrawRoomList records each row rectangle in _roomListRows while drawing, so row
 * hit-tests use the layout of the last drawn frame. Windows request close-ups through CloseUp,
 * which adds ids to _closeUpsWanted. RenderCloseUps then renders those ids, disposes textures that
 * were not requested, and clears the set, so a window must ask again every frame to keep its
 * texture. PanelFaxes lists message kinds first and then one "strike" per raise request, and
 * BottomPanelButton relies on that order to resolve a "fax:n" index.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Content.Interface;
using BrileRel.Formats;
using BrileRel.Net;
using BrileRel.Net.Protocol;
using BrileRel.Sim;
using BrileRel.Sim.Calendar;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Client.Sessions;
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Client.Input;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace BrileRel.Client.Maps;

internal sealed partial class MapViewScreen : IScreen, IDisposable, IWindowHost
{
    private void DrawRoomList(SpriteBatch batch)
    {
        // Rows are cleared before the early return, so a closed list or a missing hospital leaves
        // nothing clickable.
        _roomListRows.Clear();
        if (!_roomList || _session is not { Simulation: { } simulation } session
            || session.Player >= simulation.Hospitals.Count)
        {
            return;
        }
        var hospital = simulation.Hospitals[session.Player];
        // Rooms are sorted by display name using the current culture and ignoring case. Each room
        // carries its formatted build cost and a blocking reason, which is null when the room can
        // be built.
        var entries = simulation.Content.Rooms
            .OrderBy(room => UiText.Room(room), StringComparer.CurrentCultureIgnoreCase).ToList()
            .Select(room => (Room: room, Cost: MoneyText.Format(RoomPurchases.BuildCost(simulation, hospital, room)),
                Blocked: RoomListProblem(simulation, room)))
            .ToList();
        var title = UiText.Get("brilerel.status.build_room_list", "Build a room (click one; B or Esc closes)");
        int lineHeight = _text.LineHeight + 4;
        int nameWidth = entries.Max(row => _text.Measure(UiText.Room(row.Room)).Width);
        int costWidth = entries.Max(row => _text.Measure(row.Cost).Width);
        int reasonWidth = entries.Max(row => row.Blocked is null ? 0 : _text.Measure(row.Blocked).Width);
        // The panel is as wide as the title or the three columns plus 48 px of gaps, whichever is
        // larger, plus 24 px of margin. For example, name 100, cost 40 and no reasons give 188;
        // with a 150 px title that becomes 188 + 24 = 212.
        int width = Math.Max(_text.Measure(title).Width, nameWidth + costWidth + reasonWidth + 48) + 24;
        // The height covers one title line, one line per room and 12 px of padding.
        var panel = new Rectangle(8, StatusHeight + 8, width, (entries.Count + 1) * lineHeight + 12);
        batch.Draw(_pixel, panel, MoneyPanelColor);
        _text.Draw(batch, title, new Vector2(panel.X + 12, panel.Y + 6));
        var mouse = InputScript.Mouse();
        for (int i = 0; i < entries.Count; i++)
        {
            var (room, price, blocked) = entries[i];
            // Row i sits i+1 lines below the panel top, so row 0 falls just under the title. The
            // hit rectangle starts 2 px higher than the text.
            var row = new Rectangle(panel.X + 4, panel.Y + 6 + (i + 1) * lineHeight - 2, panel.Width - 8, lineHeight);
            _roomListRows.Add((row, room));
            if (row.Contains(mouse.X, mouse.Y))
            {
                // Hovering a blocked room uses a separate highlight colour.
                batch.Draw(_pixel, row, blocked is null ? RoomListHover : RoomListHoverBlocked);
            }
            // The tutorial can force the "gp" row to be highlighted even when the mouse is not
            // over it.
            if (room.Id == "gp" && Tutorial.Lit("room:gp"))
            {
                batch.Draw(_pixel, row, RoomListHover);
            }
            var lit = blocked is null ? Color.White : RoomListBlocked;
            int top = row.Y + 2;
            _text.Draw(batch, UiText.Room(room), new Vector2(panel.X + 12, top), tint: lit);
            // Prices are right-aligned to a column that ends at priceEnd. The blocking reason
            // starts 24 px after that column.
            int priceEnd = panel.X + 12 + nameWidth + 24 + costWidth;
            _text.Draw(batch, price, new Vector2(priceEnd - _text.Measure(price).Width, top), tint: lit);
            if (blocked is not null)
            {
                _text.Draw(batch, blocked, new Vector2(priceEnd + 24, top), tint: lit);
            }
        }
    }

    private static string DateText(GameDate date)
    {
        string[] months = ["Jan", "Feb", "Mar", "Apr", "May", "Jun", "Jul", "Aug", "Sep", "Oct", "Nov", "Dec"];
        // The month name comes from the loaded text table when one exists, otherwise from the
        // built-in abbreviations. Month is used as a 1-based index.
        return UiText.Format("brilerel.status.date", "%1% %2% year %3%",
            date.Day, UiText.Current?.String(6, date.Month) ?? months[date.Month - 1], date.Year);
    }

    void IWindowHost.DrawAnimation(SpriteBatch batch, int animation, Point at)
    {
        var set = _animations.Animations;
        int first = set.FirstFrame(animation);
        // Max(1, …) keeps the modulo below from dividing by zero when the animation has no frames.
        int frames = Math.Max(1, set.Length(first));
        // The frame advances 18 times per second based on the tick clock. For example, at 2500 ms
        // the step is 45, which becomes frame 5 for a 10-frame loop.
        _animations.DrawFrame(batch, set.Advance(first, (int)(Environment.TickCount64 * 18 / 1000 % frames)),
            at.X, at.Y, NoAdviserLayers);
    }

    void IWindowHost.DrawIdle(SpriteBatch batch, Humanoid humanoid, Point at)
        => _humanoids.DrawIdle(batch, humanoid, at.X, at.Y);

    TilePosition? IWindowHost.TileAtScreen(Point screen)
    {
        // The map view starts below the status bar, so StatusHeight is removed before converting
        // to world coordinates. Tiles outside the map return null.
        var world = _camera.ScreenToWorld(new Point(screen.X, screen.Y - StatusHeight), ViewSize);
        var tile = Camera.WorldToTile(world);
        return Map is { } map && map.Contains(tile.X, tile.Y) ? new TilePosition(tile.X, tile.Y) : null;
    }

    Texture2D? IWindowHost.CloseUp(int entityId)
    {
        // The id is re-registered on every call, which keeps its texture alive. The result is the
        // texture from the previous render, or null until the first render.
        _closeUpsWanted.Add(entityId);
        return _closeUps.GetValueOrDefault(entityId);
    }

    private void RenderCloseUps(SpriteBatch batch, LevelMap map)
    {
        // The keys are copied with ToList because the dictionary is modified inside the loop.
        foreach (int gone in _closeUps.Keys.Where(id => !_closeUpsWanted.Contains(id)).ToList())
        {
            _closeUps[gone].Dispose();
            _closeUps.Remove(gone);
        }
        if (_closeUpsWanted.Count == 0 || Simulation is not { } simulation)
        {
            return;
        }
        int scale = _blocks.Scale;
        // The renderers' FrameDrawn records are saved and set to null, so close-up drawing does
        // not overwrite what the main frame recorded. The finally block restores them.
        var previousHumanoid = _humanoids.FrameDrawn;
        var previousObject = _objects.FrameDrawn;
        _humanoids.FrameDrawn = null;
        _objects.FrameDrawn = null;
        try
        {
            foreach (int id in _closeUpsWanted)
            {
                if (simulation.FindEntity(id) is not Humanoid target)
                {
                    continue;
                }
                // If the humanoid was not drawn this frame, the head position is projected from
                // its tile. For example, tile (3,1) gives (32·2, 16·4) = (64, 64).
                var head = _humanoids.DrawnAt(id)
                    ?? new Point(32 * (target.Tile.X - target.Tile.Y),
                        16 * (target.Tile.X + target.Tile.Y));
                // The capture window is placed 37 px left of and 61 px above the head point.
                var origin = new Point(head.X - 37, head.Y - 61);
                // A texture is created when none exists or when the UI scale changed its required
                // width. The old texture is disposed first.
                if (!_closeUps.TryGetValue(id, out var target2d) || target2d.Width != CloseUpSize * scale)
                {
                    target2d?.Dispose();
                    target2d = new RenderTarget2D(_device, CloseUpSize * scale, CloseUpSize * scale);
                    _closeUps[id] = target2d;
                }
                _device.SetRenderTarget(target2d);
                _device.Clear(Background);
                // The view matrix translates the origin to zero and then scales, so the unscaled
                // CloseUpSize area fills the scaled target.
                var view = Matrix.CreateTranslation(-origin.X, -origin.Y, 0)
                    * Matrix.CreateScale(scale);
                batch.Begin(transformMatrix: view, samplerState: SamplerState.PointClamp);
                // Only the close-up rectangle is drawn. Entity callbacks run only for tiles whose
                // stack holds a humanoid or rat, or that have early entities.
                _renderer.Draw(batch, map, new Rectangle(origin, new Point(CloseUpSize, CloseUpSize)),
                    (tile, anchorX, anchorY) => DrawEntities(batch, tile, anchorX, anchorY),
                    tile => _entitiesByTile.TryGetValue(tile, out var stack)
                        && stack.Any(entity => entity is Humanoid or Rat),
                    (tile, anchorX, anchorY) => DrawEarlyEntities(batch, tile, anchorX, anchorY),
                    tile => _earlyByTile.TryGetValue(tile, out var early) && early.Count > 0);
                batch.End();
            }
        }
        finally
        {
            _humanoids.FrameDrawn = previousHumanoid;
            _objects.FrameDrawn = previousObject;
            // The request set is cleared even after an exception, so every frame collects its
            // requests afresh.
            _closeUpsWanted.Clear();
        }
    }

    private string? HoverInfo()
    {
        string? text = HoverPanelInfo()?.ToString();
        // Empty text counts as no hover info.
        return text is { Length: > 0 } ? text : null;
    }

    private DynamicInfoLines? HoverPanelInfo()
    {
        if (_cursorOverWindow || Simulation is not { } simulation || _hoveredTile is not { } hover)
        {
            return null;
        }
        var tile = new TilePosition(hover.X, hover.Y);
        // A hovered person wins over a machine. If the person yields no panel, the machine check
        // still runs.
        if (simulation.FindEntity(_hoveredHumanoid) is Humanoid person)
        {
            if (DynamicInfo.Panel(simulation, person, _texts) is { } panel)
            {
                return panel;
            }
        }
        if (MachineUnderCursor(simulation, tile) is { } machine)
        {
            // The machine description is split on triple spaces into separate lines, and empty
            // pieces are dropped.
            return new DynamicInfoLines(DynamicInfo.OfMachine(simulation, machine, _texts)
                .Split("   ", StringSplitOptions.RemoveEmptyEntries), null, null);
        }
        return null;
    }

    private List<string> PanelFaxes()
    {
        if (Simulation is not { } simulation || _session is null || _session.Player >= simulation.Hospitals.Count)
        {
            return [];
        }
        // The text before the first ':' in each pending key picks the badge kind. Unknown prefixes
        // show as "information".
        return FaxWindow.Pending(simulation, _session.Player, ((IWindowHost)this).IsWinLetterPending)
            .Select(key => key[..key.IndexOf(':', StringComparison.Ordinal)] switch
            {
                "vip" => "personality",
                "vipreport" or "winletter" or "emergencyreport" or "epidemicreport" => "report",
                "diseasereport" => "disease",
                "emergency" => "emergency",
                "epidemic" => "epidemy",
                _ => "information",
            })
            .Concat(RaiseRequests().Select(_ => "strike"))
            .ToList();
    }

    private List<Humanoid> RaiseRequests()
    {
        if (Simulation is not { } simulation || _session is null || _session.Player >= simulation.Hospitals.Count)
        {
            return [];
        }
        int player = _session.Player;
        var asking = simulation.Entities.OfType<Humanoid>()
            .Where(h => h is not null && h.Profile is not null && !h.IsFired
                && h.HasRaiseRequest && h.Employer == player)
            .ToList();
        // Answered ids are forgotten once that person no longer asks, so a later request from them
        // appears again.
        _raisesAnswered.RemoveWhere(id => !asking.Any(h => h.Id == id));
        // Requests that were answered, or that already have an open raise window, are skipped. The
        // rest are sorted by QuittingIn, then Id, for a stable order.
        return asking
            .Where(h => !_raisesAnswered.Contains(h.Id)
                && !_windows.Windows.Any(window => window is StaffRiseWindow windowRise && windowRise.StaffId == h.Id))
            .OrderBy(h => h.QuittingIn).ThenBy(h => h.Id).ToList();
    }

    private void PauseForWindows()
    {
        // Automatic pausing applies only to sessions that may change speed and are not shared.
        if (_session is not { CanChangeSpeed: true, IsShared: false } session)
        {
            return;
        }
        // _pausedForWindow marks a pause this code made. On resume, only that pause is lifted, and
        // a pause the player set while no modal window was open is left alone.
        bool modal = _windows.Windows.Any(window => window.MustPause);
        if (modal && !session.IsPaused)
        {
            session.SetSpeed(GameSpeed.Pause);
            _pausedForWindow = true;
        }
        else if (!modal && _pausedForWindow)
        {
            _pausedForWindow = false;
            if (session.IsPaused)
            {
                session.ResumeSpeed();
            }
        }
    }

    private void BottomPanelButton(string key)
    {
        if (key.StartsWith("faxdismiss:", StringComparison.Ordinal))
        {
            // A dismiss works only when the message at that row has exactly one choice and that
            // choice is enabled. Otherwise the error sound plays.
            int row = int.Parse(key["faxdismiss:".Length..], CultureInfo.InvariantCulture);
            var all = new FaxWindow().Messages(this);
            if (row < all.Count && all[row].Choices is { Count: 1 } only && only[0].Enabled)
            {
                only[0].Action();
            }
            else
            {
                _sounds.Play("wrong2.wav");
            }
            return;
        }
        if (key.StartsWith("fax:", StringComparison.Ordinal))
        {
            int n = int.Parse(key["fax:".Length..], CultureInfo.InvariantCulture);
            // Indexes past the message count address raise requests. For example, with 3 messages
            // and 2 requests, "fax:4" opens request 4 − 3 = 1.
            int messages = PanelFaxes().Count - RaiseRequests().Count;
            if (n >= messages)
            {
                if (RaiseRequests().ElementAtOrDefault(n - messages) is { } request)
                {
                    _windows.Open(new StaffRiseWindow(request.Id, request.RaiseRequest));
                }
                return;
            }
            // A plain message index falls through and toggles the fax window.
            key = "fax";
        }
        if (key == "fax")
        {
            ToggleFax();
            return;
        }
        if (key != "edit" && key != "research")
        {
            // Every key except "edit" and "research" plays the click sound.
            _sounds.Play("selectx.wav");
        }
        UiWindow? window = key switch
        {
            "hire" => new HireWindow(),
            "staff" => new StaffManagementWindow(),
            "town" => new TownMapWindow(),
            "casebook" => new CasebookWindow(),
            "research" => new ResearchWindow(),
            "status" => new ProgressReportWindow(),
            "charts" => new GraphWindow(),
            "policy" => new PolicyWindow(),
            "fax" => new FaxWindow(),
            "machines" => new MachineMenuWindow(),
            _ => null,
        };
        // Bank keys are handled on their own, and keys with no window go to BottomPanelAction.
        if (key is "bank" or "bankstats")
        {
            ToggleBank(key == "bankstats");
        }
        else if (window is null)
        {
            BottomPanelAction(key);
        }
        else
        {
            _windows.Toggle(window);
        }
    }

    private void ToggleFax()
    {
        // The incoming-fax sound plays only when the toggle opens the window.
        if (!_windows.Windows.Any(window => window is FaxWindow))
        {
            _sounds.Play("fax_in.wav");
        }
        _windows.Toggle(new FaxWindow());
    }

    /// <summary>
    /// Tells whether the window or tool behind a panel key is open or active. Rooms and corridor
    /// also count their build tools, and unknown keys give false.
    /// </summary>
    private bool PanelDialogOpen(string key) => key switch
    {
        "bank" => _windows.Windows.Any(window => window is BankManagerWindow or BankStatementWindow),
        "hire" => _windows.Windows.Any(window => window is HireWindow),
        "staff" => _windows.Windows.Any(window => window is StaffManagementWindow),
        "town" => _windows.Windows.Any(window => window is TownMapWindow),
        "casebook" => _windows.Windows.Any(window => window is CasebookWindow),
        "research" => _windows.Windows.Any(window => window is ResearchWindow),
        "status" => _windows.Windows.Any(window => window is ProgressReportWindow),
        "charts" => _windows.Windows.Any(window => window is GraphWindow),
        "policy" => _windows.Windows.Any(window => window is PolicyWindow),
        "fax" => _windows.Windows.Any(window => window is FaxWindow),
        "machines" => _windows.Windows.Any(window => window is MachineMenuWindow),
        "rooms" => _roomList || _buildTool.IsActive
            || _windows.Windows.Any(window => window is BuildRoomWindow),
        "corridor" => _furnishTool.IsActive
            || _windows.Windows.Any(window => window is FurnishCorridorWindow),
        "edit" => _pickingRoomToEdit,
        _ => false,
    };
}
