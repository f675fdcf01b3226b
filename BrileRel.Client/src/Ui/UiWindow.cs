using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Audio;
using BrileRel.Client.Rendering;
using BrileRel.Content;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Maps;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui;

/// <summary>
/// What a dialog reads and changes in the running game. The dialogs hold a
/// host — not <see cref="Game1"/> — so the same code can drive any game view.
/// </summary>
internal interface IWindowHost
{
    /// <summary>
    /// The simulation every dialog reads its rows from. Like every member here without a body, each
    /// host must supply it; members with a default (Graphics, Music, LevelTitle and the rest) may
    /// be left out, and they then answer null, false or nothing.
    /// </summary>
    Simulation Simulation { get; }

    /// <summary>
    /// The player this view belongs to, as a player number of the same kind NetworkPlayerName takes
    /// for the others. Dialogs that show "own" figures go by this number.
    /// </summary>
    int Player { get; }

    /// <summary>
    /// The game's texts have no fallback: unlike Graphics, which is null without the original
    /// content, every host must provide them, so a dialog can always look up its strings.
    /// </summary>
    OriginalTexts Texts { get; }

    /// <summary>The original portraits and discs, or null without the content.</summary>
    OriginalGraphics? Graphics => null;

    /// <summary>
    /// The temperature theme for the status window's background —
    /// <c>Autumn</c> 0, <c>Winter</c> 1, or <c>Summer</c> 2 (the default).
    /// </summary>
    int TemperatureTheme => 2;

    /// <summary>
    /// Hands a change to the game as a command rather than editing the simulation in place. It has
    /// no default body, so a host that only displays dialogs must still accept the commands they
    /// send.
    /// </summary>
    void Submit(Command command);

    /// <summary>Opens a window.</summary>
    void Open(UiWindow window);

    /// <summary>Closes a window this one opened — e.g. the menu when the status window is picked.</summary>
    void Close(UiWindow window);

    /// <summary>The corner adviser — start hints and, in dialogs, the window portrait.</summary>
    Adviser Adviser { get; }

    /// <summary>A notice near the adviser — a message that never pauses the game.</summary>
    void Notice(string text);

    /// <summary>The background music, or null without it.</summary>
    BackgroundMusic? Music => null;

    /// <summary>Turns the background music on or off.</summary>
    void SetPlayMusic(bool on) { }

    /// <summary>Saves the playlist.</summary>
    void SavePlaylist() { }

    /// <summary>The player's name — the one chosen at <c>IDC_NEWGMPLAYERNAME</c> — or the default.</summary>
    string PlayerName => "Player";

    /// <summary>
    /// Another player's name for the network rank lines — <c>CPouchoirWnd::OnPaint</c>
    /// reads their record's name — or null without one.
    /// </summary>
    string? NetworkPlayerName(int player) => null;

    /// <summary>The current level's title, or null without the level pack.</summary>
    string? LevelTitle => null;

    /// <summary>The level the winning letter went to, or null without it.</summary>
    string? NextLevelTitle => null;

    /// <summary>
    /// A discussing character's 120-pixel close-up, or <c>null</c> until its
    /// asset arrives — <c>CPouchoirWnd::ShowNextItem</c> draws it into the
    /// expert status window.
    /// </summary>
    Texture2D? CloseUp(int entityId) => null;

    /// <summary>Whether there is a next level.</summary>
    bool HasNextLevel { get; }

    /// <summary>Vaccination mode — reached through the expert window's icon.</summary>
    bool IsVaccinationMode => false;

    /// <summary>Begins or ends vaccination mode.</summary>
    void ToggleVaccinationMode() { }

    /// <summary>Unlocks the cheats menu — <c>CBrileRelApp::ShowWardsCheatsMenu</c>.</summary>
    void UnlockCheatsMenu() { }

    /// <summary>Starts a level.</summary>
    void StartLevel(bool next);

    /// <summary>The action's bound key for a interface tooltip.</summary>
    string HotkeyText(string action);

    /// <summary>Starts hiring a staff member of a class.</summary>
    void StartHiring(StaffClass staffClass, int index);

    /// <summary>Picks up a staff member.</summary>
    void PickUpStaff(int staffId);

    /// <summary>The map tile under a screen point, or null.</summary>
    TilePosition? TileAtScreen(Point screen) => null;

    /// <summary>Scrolls the map onto a tile — the message line's place jumps.</summary>
    void CenterOn(TilePosition tile);

    /// <summary>Plays one of the interface sounds by name.</summary>
    void PlaySound(string name);

    /// <summary>
    /// Whether <c>AwaitingWinLetter</c> is asking — the game over window then
    /// offers the second button.
    /// </summary>
    bool IsWinLetterPending => false;

    /// <summary>Declines the winning letter — <c>O_Epidemic_ProcessBtn2</c>.</summary>
    public virtual void DeclineWinLetter() { }

    /// <summary>Draws a humanoid's idle pose at a point.</summary>
    void DrawIdle(SpriteBatch batch, Humanoid humanoid, Point at) { }

    /// <summary>Draws an animation at a point.</summary>
    void DrawAnimation(SpriteBatch batch, int animation, Point at) { }
}

/// <summary>
/// An original dialog: a cream box with a serif caption — port of CSimpleWindow.
/// </summary>
/// <remarks>
/// A window <b>is</b> its body — the rows that <see cref="Rows"/> yields.
/// </remarks>
internal abstract class UiWindow
{
    /// <summary>The caption at the top — <c>CSimpleWnd::GetTitle</c>'s string, for the rare body that has one.</summary>
    public abstract string Title { get; }

    /// <summary>The rows of this window's body.</summary>
    public abstract IEnumerable<WindowRow> Rows(IWindowHost host);

    /// <summary>The caption's bound key — <c>CSimpleWindow::ReplaceHotKey</c>.</summary>
    public virtual string? Hotkey => null;

    /// <summary>
    /// Whether this window is the <i>same</i> kind as <paramref name="other"/> — so one
    /// type appears once however many times it is opened. The default compares the
    /// window types.
    /// </summary>
    public virtual bool IsSameAs(UiWindow other) => other.GetType() == GetType();

    /// <summary>Whether a window is pinned against moving and closing.</summary>
    public virtual bool IsPinned => false;

    /// <summary>Whether Esc shuts this window.</summary>
    public virtual bool ClosesWithEsc => true;

    /// <summary>Whether this window's presence pauses the game.</summary>
    public virtual bool MustPause => false;

    /// <summary>Where a window first opens — <c>DefaultPosition()</c>.</summary>
    public virtual Vector2? DefaultPosition => null;

    /// <summary>Whether this window has finished (the speech bubble once it has been read).</summary>
    public virtual bool IsDone(IWindowHost host) => false;

    /// <summary>Called once a window is closed — e.g. to stop speech still being spoken.</summary>
    public virtual void Closed() { }

    /// <summary>The size of this window's drawing canvas, or null — <c>CDrawingArea</c>.</summary>
    public virtual Point? CanvasSize => null;

    /// <summary>A click inside the canvas, in canvas-local pixels.</summary>
    public virtual void CanvasClicked(IWindowHost host, Point local) { }

    /// <summary>
    /// Paints the canvas into its rectangle. <see cref="TextRenderer"/> is the
    /// scalable UI face a RIP dialog's text rows draw with.
    /// </summary>
    public virtual void DrawCanvas(SpriteBatch batch, Rectangle area, Texture2D pixel, TextRenderer text) { }

    /// <summary>
    /// Whether this dialog is presented fullscreen — the original's
    /// <c>CWardsFullscreenWnd</c> subclasses, a 640×480 page in the middle of the
    /// screen under a life bar.
    /// </summary>
    public virtual bool IsFullscreen(IWindowHost host) => false;

    /// <summary>The size of this window's fullscreen page, at a 640×480 screen.</summary>
    public virtual Point FullscreenSize => new(640, 480);

    /// <summary>
    /// The fullscreen page's size on a given screen — a 640×480 screen's page,
    /// or the character dialogs' smaller ones below it.
    /// </summary>
    public virtual Point FullscreenSizeOn(Rectangle screen) => FullscreenSize;

    /// <summary>
    /// The page's position, or null for the default, the middle of the screen —
    /// one of <c>CWardsFullscreenWnd::STAY_*_CORNER</c>.
    /// </summary>
    public virtual Vector2? FullscreenPosition => null;

    /// <summary>
    /// The page's position <i>on the screen</i> when it has one, for a smaller
    /// screen's recomputed layout; null when it does not.
    /// </summary>
    public virtual Point? FullscreenScreenPosition => null;

    /// <summary>
    /// Whether this page has the fullscreen border — true for a full 640×480
    /// page at the default position.
    /// </summary>
    public virtual bool HasFullscreenBorder => FullscreenSize == new Point(640, 480)
                                               && FullscreenPosition == null
                                               && FullscreenScreenPosition == null;

    /// <summary>
    /// Whether this page is the resizable centred window of the 2001 patch —
    /// the Character List, which shrinks with the screen
    /// weighted 55/45 (<c>CWardsResizableFullscreenWnd::ResizeWnds</c>) or
    /// panned to the mouse's side (<c>CWardsResizableFullscreenWnd::PositionAtMousePos</c>).
    /// </summary>
    public virtual bool UsesResizableLook => false;

    /// <summary>
    /// Whether this page runs on the mouse — the 2001 <c>m_bMouseControlled</c>
    /// list (Preference Meters, Sign Dialog) that captures the cursor for the
    /// time it lasts and stands the menu bar's title in for its own
    /// (<c>CResizableMouseControlledFullscreenWnd::Open</c>).
    /// </summary>
    public virtual bool CapturesMouse => false;

    /// <summary>
    /// Draws this window's <c>CFullscreenDrawingArea</c> — the 16-byte `RIP(`
    /// commands of its interface <c>.RES</c>. The page's contents (texts,
    /// buttons, scrollers, hint areas) go through the batch at
    /// <paramref name="origin"/> — the page's top-left.
    /// </summary>
    public virtual void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse) { }

    /// <summary>A click or a hold on the page, in page-local pixels.</summary>
    /// <remarks>
    /// The two <c>WM_LBUTTON*</c> states the original routes — 0 up (one per
    /// press), -1 held. <c>ON_LBUTTON*</c> fires up on a hit button's image and
    /// down elsewhere; <c>ON_LBUTTON*_ANYWHERE</c> fires wherever the press
    /// lands (<c>CFullscreenDrawingArea::OnMouseMove</c>, 4198D0-419A69).
    /// </remarks>
    public virtual void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous) { }

    /// <summary>The page position of the <paramref name="nth"/> button with a text, for <c>FindButtonPositionFromText</c>.</summary>
    public virtual Point? FindFullscreenButton(IWindowHost host, string text, int nth) => null;

    /// <summary>
    /// The tool line string under a page point — from a whole, enabled button's
    /// tooltip, a tooltip-marked text's message, or a preference slider's bound
    /// setting (<c>CFullscreenDrawingArea::FindMouseToolPromptString</c>).
    /// </summary>
    public virtual string? FullscreenTooltip(IWindowHost host, Point local) => null;

    /// <summary>
    /// The pointing-hand plate over a page point, or null for the hand
    /// (<c>CFullscreenDrawingArea::OnSetCursor</c>).
    /// </summary>
    public virtual GameCursor? FullscreenCursor(IWindowHost host, Point local) => null;

    /// <summary>Whether the page takes a hotkey of <paramref name="action"/>.</summary>
    /// <remarks>Windows nested while a page waits on its reply keep their own keys.</remarks>
    public virtual bool TakesKey(string action) => false;

    /// <summary>A hotkey the page takes — <c>CFullscreenDrawingArea::KeyDown</c> / <c>OnChar</c>.</summary>
    public virtual void FullscreenKey(IWindowHost host, string action) { }
}
