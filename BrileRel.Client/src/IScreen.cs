using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace BrileRel.Client;

/// <summary>
/// A whole-window screen the game switches between, with its own drawing and input.
/// </summary>
internal interface IScreen : IDisposable
{
    /// <summary>
    /// <see langword="true"/> once this screen no longer wants to be shown.
    /// </summary>
    bool ExitRequested { get; }

    /// <summary>
    /// True when the screen draws the mouse cursor itself.
    /// </summary>
    bool DrawsCursor => false;

    /// <summary>
    /// True when the screen wants the mouse kept inside the game window.
    /// </summary>
    bool CapturesMouse => false;

    /// <summary>
    /// Every member except ExitRequested, Update, Draw and Dispose has a default, so a screen can
    /// leave those out.
    /// </summary>
    void Update(GameTime gameTime, bool hasFocus);

    /// <summary>
    /// Draw the screen.
    /// </summary>
    void Draw(SpriteBatch batch);

    /// <summary>
    /// The file path of a screenshot asked for this frame, or null. The game saves the screenshot to
    /// the path and tells the screen with <see cref="ScreenshotSaved"/>.
    /// </summary>
    string? TakeScreenshotRequest() => null;

    /// <summary>
    /// Follows a path returned by TakeScreenshotRequest once the game has saved the file. The
    /// default ignores it.
    /// </summary>
    void ScreenshotSaved() { }

    /// <summary>
    /// A character typed, for the screen's own text fields.
    /// </summary>
    void TextInput(char character) { }

    /// <summary>
    /// True when the screen asked for full screen to be toggled since the last call.
    /// </summary>
    public bool TakeFullscreenToggleRequest() => false;

    /// <summary>
    /// The window's size after a resolution change asked for this frame, or null.
    /// </summary>
    public Point? TakeWindowSizeRequest() => null;
}
