/*
 * Four pop-up windows are defined here: an information dialog, an OK/Cancel confirmation, a
 * tip-of-the-day browser and a jukebox. Each window works in one of two ways. IsFullscreen checks
 * whether the host has the graphics and fonts needed to draw the window itself. If it does, the
 * host uses FullscreenSize, DrawFullscreen, FullscreenMouse and the tooltip and key overrides. If
 * not, Rows supplies text rows and buttons for a generic renderer. The information and confirm
 * windows size their screen object inside IsFullscreen, so FullscreenSize reflects the text
 * measured there.
 */
using System;
using System.Collections.Generic;
using BrileRel.Client.Audio;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// A one-button information dialog: one or more paragraphs and an OK button.
/// </summary>
internal sealed class InformationWindow : UiWindow
{
    /// <summary>
    /// Wrap width for each paragraph in the fallback rows, passed to BottomPanel.Wrap.
    /// </summary>
    private const int Width = 60;
    private readonly IReadOnlyList<string> _paragraphs;
    private readonly string? _title;
    private readonly InformationScreen _screen;

    public InformationWindow(IReadOnlyList<string> paragraphs, string? title = null)
    {
        _paragraphs = paragraphs;
        _title = title;
        _screen = new InformationScreen();
    }

    /// <summary>
    /// A caller-supplied title wins; otherwise the localised caption, with "Information" if the key
    /// is missing.
    /// </summary>
    public override string Title => _title ?? UiText.Get("brilerel.information.caption", "Information");

    /// <summary>Sits centred rather than at the standard popup's top-left.</summary>
    public override Vector2? DefaultPosition => new(0.5f, 0.5f);

    /// <summary>
    /// Only this exact instance counts as the same window, so two dialogs with identical text are
    /// still treated as distinct.
    /// </summary>
    public override bool IsSameAs(UiWindow other) => ReferenceEquals(other, this);

    /// <summary>
    /// Returning true both selects the drawn path and measures the paragraphs, which gives
    /// FullscreenSize its value; returning false leaves the screen unmeasured and the host uses
    /// Rows instead.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host)
    {
        if (!InformationScreen.IsAvailable(host)) return false;
        _screen.Measure(host, _paragraphs);
        return true;
    }

    public override Point FullscreenSize => _screen.Size;

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse, _paragraphs);

    /// <summary>
    /// A click that the screen reports as hitting its button plays a sound and closes the dialog;
    /// any other mouse activity is ignored.
    /// </summary>
    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        if (!_screen.Clicked(local, mouse, previous)) return;
        host.PlaySound("no4.wav");
        host.Close(this);
    }

    /// <summary>
    /// Only the global confirm action is claimed, and pressing it closes the dialog silently, the
    /// same as OK but without the click sound.
    /// </summary>
    public override bool TakesKey(string action) => action == "global_confirm";
    public override void FullscreenKey(IWindowHost host, string action) => host.Close(this);

    /// <summary>
    /// Paragraphs are wrapped separately and joined by a single gap row, then one more gap and the
    /// OK button follow; with no paragraphs the window holds just the gap and OK.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        bool first = true;
        foreach (string paragraph in _paragraphs)
        {
            // The gap goes before every paragraph except the first, so there is never a leading
            // blank row.
            if (!first) yield return WindowRow.Gap;
            first = false;
            foreach (string line in BottomPanel.Wrap(paragraph, Width)) yield return line;
        }

        yield return WindowRow.Gap;
        yield return WindowRow.Of(WindowCell.Button(UiText.Get("install.ok", "OK"),
                () => host.Close(this)).WithTooltip(UiText.Get("tooltip.information.close", "Close the information dialog")));
    }
}

/// <summary>OK/Cancel confirmation.</summary>
internal sealed class ConfirmWindow : UiWindow
{
    private readonly string _question;
    private readonly Action _ok;
    private readonly ConfirmScreen _screen;

    public ConfirmWindow(string question, Action ok)
    {
        _question = question;
        _ok = ok;
        _screen = new ConfirmScreen();
    }

    public override string Title => UiText.Get("brilerel.confirm.caption", "Confirm");

    /// <summary>
    /// Same contract as the information window: the question is measured only when the drawn path
    /// is available.
    /// </summary>
    public override bool IsFullscreen(IWindowHost host)
    {
        if (!ConfirmScreen.IsAvailable(host)) return false;
        _screen.Measure(host, _question);
        return true;
    }

    public override Point FullscreenSize => _screen.Size;

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse, _question);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        // Clicked names the button hit, if any; anything other than "ok" or "cancel", including
        // null, leaves the dialog open.
        switch (_screen.Clicked(local, mouse, previous))
        {
            case "ok":
                host.PlaySound("YesX.wav");
                host.Close(this);
                // The window is closed before the callback runs, so it is already gone even if the
                // callback throws or opens another window.
                _ok();
                break;
            case "cancel":
                host.PlaySound("No4.wav");
                host.Close(this);
                break;
        }
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local) => _screen.Tooltip(host, local);
    public override bool TakesKey(string action) => action == "global_confirm";
    /// <summary>
    /// The keyboard confirm acts exactly like clicking OK, with the same sound, close and callback;
    /// no key is taken for Cancel.
    /// </summary>
    public override void FullscreenKey(IWindowHost host, string action) { host.PlaySound("YesX.wav"); host.Close(this); _ok(); }

    public override Vector2? DefaultPosition => new(0.5f, 0.5f);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // The question is wrapped at 60 characters, the same width the information dialog uses.
        foreach (string line in BottomPanel.Wrap(_question, 60)) yield return line;
        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("install.ok", "OK"), () => { host.Close(this); _ok(); }).WithTooltip(OriginalTooltips.Get(host, 87, "Confirm")),
            WindowCell.Button(UiText.Get("graphics_window.cancel", "Cancel"), () => host.Close(this)).WithTooltip(OriginalTooltips.Get(host, 86, "Cancel")));
    }
}


// ============================ Tip of the day ============================

/// <summary>The "Tip of the day" window — tips and Previous/Next.</summary>
internal sealed class TipOfTheDayWindow : UiWindow
{
    /// <summary>The shipped tips, under their locale keys.</summary>
    public static readonly IReadOnlyList<string> Tips =
    [
        "Every hospital needs a reception desk and a GP's office to get going. After that, it depends on what kind of patients are visiting your hospital. A pharmacy is always a good choice, though.",
        "Machines such as the Inflator need maintenance. Employ a handyman or two to repair your machines, or you'll risk your staff and patients getting hurt.",
        "After a while, your staff will get tired. Be sure to build a staff room, so they can relax.",
        "Place enough radiators to keep your staff and patients warm, or they will become unhappy. Use the town map to locate any spots in your hospital that need more heating.",
        "A doctor's skill level greatly influences the quality and speed of their diagnoses. Place a skilled doctor in your GP's office, and you won't need as many additional diagnosis rooms.",
        "Juniors and doctors can improve their skills by learning from a consultant in the training room. If the consultant has a special qualification (surgeon, psychiatrist, or researcher), they will also pass on this knowledge to their pupils.",
        "You can adjust some settings such as the sounds, scrolling and autosaving in the options window, found in the menu (Esc).",
        "Each level has certain requirements to fulfill before you can move on to the next one. Check the status window to see your progression towards the level goals.",
        "Click on the door of a room to see its queue. You can do useful fine tuning here, such as reordering the queue or sending a patient to another room.",
        "Unhappy staff will ask for salary rises frequently. Make sure your staff is working in a comfortable environment to keep that from happening.",
        "Patients will get thirsty while waiting in your hospital, even more so if you turn up the heating! Place vending machines in strategic positions for some extra income.",
        "You can abort the diagnosis progress for a patient prematurely and guess the cure, if you already encountered the disease. Beware that this may increase the risk of a wrong cure, resulting in death for the patient.",
        "Emergencies can be a good source for some extra cash, provided that you have enough capacities to handle the emergency patients in time.",
    ];

    /// <summary>
    /// Locale keys matching Tips by index: TipNames[i] is looked up and Tips[i] is its fallback
    /// text. Both lists hold 13 entries, so _tip indexes either.
    /// </summary>
    private static readonly string[] TipNames =
    [
        "totd_window.tips.1", "totd_window.tips.2", "totd_window.tips.3", "totd_window.tips.4", "totd_window.tips.5", "totd_window.tips.6",
        "brilerel.tips.options",
        "totd_window.tips.12", "totd_window.tips.15", "totd_window.tips.16", "totd_window.tips.17", "totd_window.tips.18", "totd_window.tips.19",
    ];

    // Each channel drawn from 20-200 inclusive.
    private static readonly Color Colour = new(Random.Shared.Next(20, 201), Random.Shared.Next(20, 201), Random.Shared.Next(20, 201));

    /// <summary>
    /// Fixed drawn size of the window in pixels; the button rectangles below are laid out from it
    /// in window-local coordinates.
    /// </summary>
    public static readonly Point LookSize = new(380, 110);
    /// <summary>
    /// Works out to x 10, y 80, 170 wide and 20 high. The next button starts at x 200, leaving a
    /// 20-pixel gap between the two.
    /// </summary>
    private static readonly Rectangle PreviousButton = new(10, LookSize.Y - 30, LookSize.X / 2 - 20, 20);
    private static readonly Rectangle NextButton = new(LookSize.X / 2 + 10, LookSize.Y - 30, LookSize.X / 2 - 20, 20);
    /// <summary>
    /// Index of the tip shown, kept within 0 to Tips.Count - 1 by every update.
    /// </summary>
    private int _tip;
    /// <summary>
    /// Name of the button the left press began on, or null; the drawn path uses it to track a click
    /// from press to release.
    /// </summary>
    private string? _pressed;

    public TipOfTheDayWindow(int first)
    {
        // Maps any int, negative included, into range. For first = -1: -1 % 13 = -1, plus 13 is
        // 12, and 12 % 13 = 12. For first = 27 the result is 1.
        _tip = ((first % Tips.Count) + Tips.Count) % Tips.Count;
    }

    public override Vector2? DefaultPosition => new(-20, -20);

    public override string Title => UiText.Get("brilerel.tips.caption", "Tip of the day");
    public int Tip => _tip;

    public override bool IsFullscreen(IWindowHost host)
    {
        // The drawn path is offered only when the resizable look and the FONT01V font are both
        // present, which DrawFullscreen relies on for its null-forgiving reads.
        OriginalGraphics? graphics = host.Graphics;
        return graphics is not null && graphics.Resizable is not null && graphics.Font("FONT01V", "MPALETTE") is not null;
    }

    public override Point FullscreenSize => LookSize;

    public override Vector2? FullscreenPosition => new(-20, -20);

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        OriginalGraphics graphics = host.Graphics!;
        ResizableLook look = graphics.Resizable!;
        TextRenderer font = graphics.Font("FONT01V", "MPALETTE")!;

        look.DrawWindow(batch, new Rectangle(origin, LookSize), Colour);

        int y = origin.Y + 10;
        // Text wraps to 360 pixels (the width less 10 on each side), measured with the font's own
        // widths. Each line is drawn 10 pixels in and one font line height below the previous one.
        foreach (string line in MapViewScreen.WrapToWidth(UiText.Get(TipNames[_tip], Tips[_tip]), LookSize.X - 20, text => font.Measure(text).Item1))
        {
            font.Draw(batch, line, new Vector2(origin.X + 10, y), 1);
            y += font.LineHeight;
        }

        // Mouse position in window-local coordinates, so it can be tested against the local button
        // rectangles.
        Point local = new Point(mouse.X, mouse.Y) - origin;
        bool pressed = mouse.LeftButton == ButtonState.Pressed;
        // A bevel is drawn pressed only while the left button is held, the press began on that
        // same button, and the cursor is still over it.
        look.DrawBevel(batch, new Rectangle(origin + PreviousButton.Location, PreviousButton.Size), Colour,
            pressed && _pressed == "previous" && PreviousButton.Contains(local), UiText.Get("totd_window.previous", "Previous tip"), font);
        look.DrawBevel(batch, new Rectangle(origin + NextButton.Location, NextButton.Size), Colour,
            pressed && _pressed == "next" && NextButton.Contains(local), UiText.Get("totd_window.next", "Next tip"), font);
    }

    /// <summary>
    /// Acts only on left-button edges: a press records which button is under the cursor, and a
    /// release clears that record.
    /// </summary>
    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        // the bevels act on release over the button that was pressed
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released) _pressed = ButtonAt(local);
        else if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            string? released = _pressed;
            _pressed = null;
            // A tip changes only if the release lands on the button that was pressed, so dragging
            // off cancels the click. Previous adds Count - 1 rather than subtracting 1, avoiding a
            // negative remainder: from tip 0 it goes to 12.
            if (released is not null && released == ButtonAt(local)) _tip = released == "previous" ? (_tip + Tips.Count - 1) % Tips.Count : (_tip + 1) % Tips.Count;
        }
    }

    /// <summary>
    /// Tooltips hit-test the same rectangles as clicks, so the hover text always matches the button
    /// under the cursor.
    /// </summary>
    public override string? FullscreenTooltip(IWindowHost host, Point local)
        => PreviousButton.Contains(local) ? UiText.Get("tooltip.totd_window.previous", "Display the previous tip")
            : NextButton.Contains(local) ? UiText.Get("tooltip.totd_window.next", "Display the next tip") : null;

    // ---- fallback ----

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        // Same tip lookup as the drawn path but wrapped by character count. The Previous and Next
        // buttons below apply the same wrap-around arithmetic.
        foreach (string line in BottomPanel.Wrap(UiText.Get(TipNames[_tip], Tips[_tip]), 60))
            yield return line;

        yield return WindowRow.Gap;
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("totd_window.previous", "Previous tip"), () => _tip = (_tip + Tips.Count - 1) % Tips.Count)
                .WithTooltip(UiText.Get("tooltip.totd_window.previous", "Display the previous tip")),
            WindowCell.Button(UiText.Get("totd_window.next", "Next tip"), () => _tip = (_tip + 1) % Tips.Count)
                .WithTooltip(UiText.Get("tooltip.totd_window.next", "Display the next tip")));
    }

    /// <summary>
    /// Returns "previous", "next" or null for a local point. These strings are the values stored in
    /// _pressed and compared on release.
    /// </summary>
    internal static string? ButtonAt(Point at)
        => PreviousButton.Contains(at) ? "previous" : NextButton.Contains(at) ? "next" : null;
}

/// <summary>The jukebox: playback controls and the playlist.</summary>
internal sealed class JukeboxWindow : UiWindow
{
    /// <summary>
    /// Track count used only to size the drawn window; the fallback rows read the live playlist
    /// length instead.
    /// </summary>
    private readonly int _tracks;
    private readonly JukeboxScreen _screen;

    public JukeboxWindow(int tracks)
    {
        _tracks = tracks;
        _screen = new JukeboxScreen();
    }

    public override Vector2? DefaultPosition => new(26, 26);

    // The "(%1%)" marker is dropped from the caption.
    public override string Title => UiText.Get("menu_options.jukebox", "Jukebox").Replace("(%1%)", string.Empty, StringComparison.Ordinal).Trim();

    public override bool IsFullscreen(IWindowHost host) => JukeboxScreen.IsAvailable(host);

    /// <summary>
    /// The drawn size depends on the track count given at construction, not on the current
    /// playlist.
    /// </summary>
    public override Point FullscreenSize => JukeboxScreen.SizeFor(_tracks);

    public override Vector2? FullscreenPosition => new(26, 26);

    // The jukebox closes once there is no music.
    public override bool IsDone(IWindowHost host)
        => host.Music is not { HasMusic: true };

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
        => _screen.Draw(batch, host, origin, mouse);

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
        => _screen.Mouse(host, this, local, mouse, previous);

    public override string? FullscreenTooltip(IWindowHost host, Point local)
        => JukeboxScreen.Tooltip(host, local);

    // Every two jukebox windows have the same identity, so re-showing one replaces it.
    public override bool IsSameAs(UiWindow other) => other is JukeboxWindow;

    /// <summary>
    /// With no music object there are no rows at all, and IsDone already reports the window
    /// finished in that case.
    /// </summary>
    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        BackgroundMusic? music = host.Music;
        if (music is null) yield break;

        // Counts as playing only when a track is selected and not paused; this picks the "||" or
        // ">" label and highlights the play button.
        bool playing = music.Current is not null && !music.IsPaused;
        static string Tip(IWindowHost h, int index, string fallback) => OriginalTooltips.Get(h, index, fallback);

        // the current track's title when one is selected, empty otherwise.
        yield return WindowCell.Line(music.Current is { } current ? music.Playlist[current].Track.Title : string.Empty, false, true);
        // Controls in order: play/pause, previous, next, stop and loop. The loop button is
        // highlighted only when the current track's entry has Loop set, and is unhighlighted when
        // nothing is selected.
        yield return WindowRow.Of(
            WindowCell.Button(playing ? "||" : ">", () => JukeboxScreen.TogglePlayPause(host), true, playing).WithTooltip(Tip(host, 205, "Play")),
            WindowCell.Button("<<", music.PlayPrevious).WithTooltip(Tip(host, 206, "Rewind")),
            WindowCell.Button(">>", music.PlayNext).WithTooltip(Tip(host, 207, "Fast forward")),
            WindowCell.Button("[]", () => JukeboxScreen.Stop(host)).WithTooltip(Tip(host, 208, "Stop")),
            WindowCell.Button("@", music.ToggleLoop, true, music.Current is { } c && music.Playlist[c].Loop).WithTooltip(Tip(host, 209, "Loop")));

        // the playlist: each track's title and its on/off toggle.
        for (int index = 0; index < music.Playlist.Count; index++)
        {
            // Each row shows the title, highlighted when this index is the current track, and an
            // On/Off toggle reflecting the entry's Enabled flag.
            PlaylistEntry entry = music.Playlist[index];
            // The for-loop variable is a single variable shared by every iteration, so this copy
            // makes each toggle lambda capture its own row's index rather than the final value.
            int track = index;
            yield return WindowRow.Of(
                new WindowCell(entry.Track.Title, null, false, music.Current == index, CellAlign.Left, false),
                WindowCell.Button(entry.Enabled ? UiText.Get("options_window.option_on", "On") : UiText.Get("options_window.option_off", "Off"), () => JukeboxScreen.ToggleTrack(host, track),
                    true, entry.Enabled));
        }
    }
}
