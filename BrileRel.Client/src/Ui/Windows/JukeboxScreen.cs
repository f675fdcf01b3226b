/*
 * Draws the jukebox window from sprite-sheet pieces and turns mouse clicks on it into music
 * actions. The button areas are fixed rectangles in window-local pixels, and each playlist track
 * adds a 30-pixel row whose toggle area comes from its index. Mouse stores in _pressed the control
 * a press started on. Draw reads that field to show a button pressed, and Mouse acts on release
 * only over that same control.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;

namespace BrileRel.Client.Ui.Windows;

/// <summary>The jukebox window. It has a title bar with a close button and the play/pause, rewind,
/// forward, stop and loop buttons. Below them is one row per playlist track, with a toggle that sets
/// whether the track may play. The current track is drawn in italics and is also shown at the top.</summary>
internal sealed class JukeboxScreen
{

    /// <summary>The window's width in pixels.</summary>
    public const int Width = 259;

    /// <summary>
    /// Hit areas in window-local pixels. The sprites drawn for them in Draw sit at slightly
    /// different offsets, such as the play sprite at x 0, y 49.
    /// </summary>
    private static readonly Rectangle CloseButton = new(217, 19, 24, 24);
    private static readonly Rectangle PlayButton = new(19, 51, 50, 24);
    private static readonly Rectangle RewindButton = new(87, 51, 24, 24);
    private static readonly Rectangle ForwardButton = new(115, 51, 24, 24);
    private static readonly Rectangle StopButton = new(157, 51, 24, 24);
    private static readonly Rectangle LoopButton = new(185, 51, 24, 24);
    /// <summary>
    /// Title area at the top, where Draw repeats the current track's name at y 27; it overlaps the
    /// play and close areas.
    /// </summary>
    private static readonly Rectangle CurrentTitle = new(17, 17, 212, 46);

    /// <summary>
    /// Key of the control under the pointer when the left button went down, such as "stop" or
    /// "track2"; null when the press began over no control, and cleared on release.
    /// </summary>
    private string? _pressed;

    /// <summary>
    /// Draw looks up this same sheet and these fonts and uses them without a null check, so it
    /// expects this to have returned true.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        OriginalGraphics? support = host.Graphics;
        return support is not null &&
            support.Sheet("REQ13V", "MPALETTE", "QDATA", complex: true) is not null &&
            support.Font("FONT01V", "MPALETTE") is not null &&
            support.Font("FONT02V", "MPALETTE") is not null;
    }

    /// <summary>
    /// A 74-pixel header, 30 pixels per track, then 18 below the footer's top; three tracks give a
    /// height of 74 + 90 + 18 = 182.
    /// </summary>
    public static Point SizeFor(int tracks) => new(Width, 74 + 30 * tracks + 18);

    /// <summary>
    /// The toggle sits 4 pixels below its row's top, so track 0 covers x 217 to 240 and y 81 to
    /// 104.
    /// </summary>
    private static Rectangle TrackButton(int index) => new(217, 47 + (index + 1) * 30 + 4, 24, 24);

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        BrileRel.Client.Audio.BackgroundMusic? music = host.Music;
        OriginalGraphics? support = host.Graphics;
        if (music is null || support is null) return;
        SpriteAtlas sheet = support.Sheet("REQ13V", "MPALETTE", "QDATA", complex: true)!;
        TextRenderer font = support.Font("FONT01V", "MPALETTE")!;
        TextRenderer italic = support.Font("FONT02V", "MPALETTE")!;
        Point local = new(mouse.X, mouse.Y);
        // Converts the pointer to window-local coordinates so it can be tested against the fixed
        // rectangles.
        local -= origin;
        bool down = mouse.LeftButton == ButtonState.Pressed;

        void Panel(int sprite, int x, int y) =>
            sheet.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);

        // True only while the left button is down, the press began on this control and the pointer
        // is still inside its area; sliding off shows the button released again.
        bool Held(string key, Rectangle area) => down && _pressed == key && area.Contains(local);

        void Row(int left, int middle, int right, int y)
        {
            Panel(left, 0, y);
            // Middle tiles go at x 30, 54 and so on up to 198, eight in all; the right piece is
            // then drawn at 198 on top of the last one.
            for (int tile = 30; tile <= 198; tile += 24) Panel(middle, tile, y);
            Panel(right, 198, y);
        }

        Row(left: 389, middle: 390, right: 391, y: 0);

        Panel(
            sprite: Held("close", CloseButton) ? 410 : 409,
            x: 217,
            y: 19);

        bool playing = music.Current is not null && !music.IsPaused;
        // The XOR makes holding the button show the opposite state: sprite 393 while playing and
        // not held, or while paused and held, and 392 otherwise.
        Panel(
            sprite: playing != Held("play", PlayButton) ? 393 : 392,
            x: 0,
            y: 49);
        Panel(
            sprite: Held("rewind", RewindButton) ? 395 : 394,
            x: 87,
            y: 49);
        Panel(
            sprite: Held("forward", ForwardButton) ? 397 : 396,
            x: 115,
            y: 49);
        Panel(
            sprite: Held("stop", StopButton) ? 399 : 398,
            x: 157,
            y: 49);
        Panel(
            sprite: Held("loop", LoopButton) ? 401 : 400,
            x: 185,
            y: 49);

        for (int index = 0; index < music.Playlist.Count; index++)
        {
            // Track 0 starts at y 77 and track 1 at y 107, the same rows TrackButton uses.
            int y = 47 + (index + 1) * 30;
            Row(left: 402, middle: 403, right: 404, y);
            BrileRel.Client.Audio.PlaylistEntry entry = music.Playlist[index];
            string key = $"track{index}";
            // Sprite 405 shows a disabled track and 404 an enabled one; holding the toggle
            // previews the flipped state.
            Panel(
                sprite: !entry.Enabled != Held(key, TrackButton(index)) ? 405 : 404,
                x: 198,
                y: y);
            // The current track uses the italic face both in its row and in the title area at y
            // 27.
            TextRenderer face = music.Current == index ? italic : font;
            string text = Shorten(entry.Track.Title, value => face.Measure(value).Item1);
            face.Draw(batch, text, new Vector2(origin.X + 24, origin.Y + y + 11), 1);
            if (music.Current == index)
                face.Draw(batch, text, new Vector2(origin.X + 24, origin.Y + 27), 1);
        }

        // Footer row starts at 74 plus 30 per track, and SizeFor leaves 18 pixels below that.
        Row(
            left: 406,
            middle: 407,
            right: 408,
            y: 74 + 30 * music.Playlist.Count);
    }

    /// <summary>Shortens the title until it is no wider than 185 pixels. Each step drops five characters
    /// and ends the text with "...". At worst the result is "...".</summary>
    public static string Shorten(string title, Func<string, int> width)
    {
        string text = title;
        // An empty title never enters the loop, and a title that already fits comes back
        // unchanged.
        while (width(text) > 185 && text.Length > 0)
        {
            // The first step cuts five title characters and adds the dots. Later steps also cut
            // the previous dots, so each removes two more title characters: a 10-character title
            // that stays too wide goes ABCDE..., ABC..., A..., then "...".
            text = text[..Math.Max(0, text.Length - 5)] + "...";
            // Without this stop, "..." that is still wider than 185 would rebuild itself on every
            // pass and never leave the loop.
            if (text == "...") break;
        }
        return text;
    }

    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        BrileRel.Client.Audio.BackgroundMusic? music = host.Music;
        if (music is null) return;
        // A new press only records the control under the pointer; nothing happens until the button
        // is released.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _pressed = KeyAt(music, local);
            return;
        }
        // Only the release edge continues; frames where the button is held or idle end here.
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed) return;
        string? key = _pressed;
        _pressed = null;
        // Releasing over a different control, or after a press on empty space, cancels the click.
        if (key is null || key != KeyAt(music, local)) return;
        host.PlaySound(key == "close" ? "no4.wav" : "selectx.wav");
        switch (key)
        {
            case "close":
                host.Close(window);
                break;
            case "play":
                TogglePlayPause(host);
                break;
            case "rewind":
                music.PlayPrevious();
                break;
            case "forward":
                music.PlayNext();
                break;
            case "stop":
                Stop(host);
                break;
            case "loop":
                music.ToggleLoop();
                host.SavePlaylist();
                break;
            default:
                // Any other key came from KeyAt as "track" plus an index, so the digits after that
                // prefix give the playlist index.
                ToggleTrack(host, int.Parse(key["track".Length..],
                    System.Globalization.CultureInfo.InvariantCulture));
                break;
        }
    }

    /// <summary>Starts a random track and switches music on when nothing has been started. Otherwise it
    /// pauses or resumes.</summary>
    public static void TogglePlayPause(IWindowHost host)
    {
        BrileRel.Client.Audio.BackgroundMusic? music = host.Music;
        if (music is null) return;
        if (music.Current is null)
        {
            host.SetPlayMusic(true);
            music.PlayRandom();
        }
        else
            music.TogglePause();
    }

    /// <summary>Switches music off and stops playback.</summary>
    public static void Stop(IWindowHost host)
    {
        host.SetPlayMusic(false);
        host.Music?.Stop();
    }

    /// <summary>Switches a track on or off and saves the playlist.</summary>
    public static void ToggleTrack(IWindowHost host, int index)
    {
        host.Music?.ToggleTrack(index);
        host.SavePlaylist();
    }

    /// <summary>Returns the tooltip for the button or title area under the pointer, or null when there
    /// is none.</summary>
    public static string? Tooltip(IWindowHost host, Point local)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);
        // Checked in order, so a point inside both a button and CurrentTitle gets the button's
        // tip; track toggles have no tip.
        return CloseButton.Contains(local) ? Tip(204, "Close")
            : PlayButton.Contains(local) ? Tip(205, "Play")
            : RewindButton.Contains(local) ? Tip(206, "Rewind")
            : ForwardButton.Contains(local) ? Tip(207, "Fast forward")
            : StopButton.Contains(local) ? Tip(208, "Stop")
            : LoopButton.Contains(local) ? Tip(209, "Loop")
            : CurrentTitle.Contains(local) ? Tip(203, "Current title")
            : null;
    }

    /// <summary>
    /// Fixed buttons are tested before track toggles. Null outside all of them, which Mouse stores
    /// as a press on nothing.
    /// </summary>
    private static string? KeyAt(BrileRel.Client.Audio.BackgroundMusic music, Point local)
    {
        if (CloseButton.Contains(local)) return "close";
        if (PlayButton.Contains(local)) return "play";
        if (RewindButton.Contains(local)) return "rewind";
        if (ForwardButton.Contains(local)) return "forward";
        if (StopButton.Contains(local)) return "stop";
        if (LoopButton.Contains(local)) return "loop";
        for (int index = 0; index < music.Playlist.Count; index++)
            if (TrackButton(index).Contains(local)) return $"track{index}";
        return null;
    }
}
