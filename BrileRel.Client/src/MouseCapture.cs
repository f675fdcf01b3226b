using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace BrileRel.Client;

/// <summary>
/// Keeps the mouse inside the game window through SDL 2, where the library can be loaded.
/// </summary>
internal static class MouseCapture
{
    /// <summary>
    /// The names SDL 2 goes by on the platforms the game runs on.
    /// </summary>
    private static readonly string[] LibraryNames =
        ["SDL2", "SDL2.dll", "libSDL2-2.0.so.0", "libSDL2-2.0.0.dylib", "libSDL2.so"];

    private static bool _looked, _grabbed;

    /// <summary>
    /// The SDL 2 library once found (the one MonoGame has loaded), or zero.
    /// </summary>
    private static nint _library;

    /// <summary>
    /// The SDL 2 function of that name, or zero where the library cannot be loaded.
    /// </summary>
    public static nint Function(string name)
    {
        // The library is looked for once; the first of its names that loads is kept.
        if (!_looked)
        {
            _looked = true;
            foreach (string library in LibraryNames)
            {
                if (NativeLibrary.TryLoad(library, typeof(MouseCapture).Assembly, null, out _library))
                    break;
            }
        }
        return _library != 0 && NativeLibrary.TryGetExport(_library, name, out nint function) ? function : 0;
    }

    /// <summary>
    /// Keeps the mouse inside <paramref name="window"/> or lets it go; SDL is told only when that changes.
    /// </summary>
    public static unsafe void Grab(GameWindow window, bool grab)
    {
        if (grab == _grabbed)
            return;
        _grabbed = grab;
        nint setWindowGrab = Function("SDL_SetWindowGrab");
        if (setWindowGrab != 0)
            ((delegate* unmanaged<nint, int, void>)setWindowGrab)(window.Handle, grab ? 1 : 0);
    }
}

/// <summary>
/// Decides when the game window grabs the mouse: only while the window is active, once a click
/// inside it has armed the grab, and while the screen wants it.
/// </summary>
internal sealed class MouseGrabPolicy
{
    /// <summary>
    /// Set by a click inside the window. It stays set until the window becomes inactive.
    /// </summary>
    private bool _armed;

    /// <param name="clickedInside">The left mouse button is down this frame with the mouse inside the
    /// game window.</param>
    /// <param name="wanted">The screen's request to keep the mouse inside.</param>
    public bool Update(bool active, bool clickedInside, bool wanted)
    {
        // Losing activity disarms the grab, so after switching away a fresh click inside the
        // window is needed before the mouse is held again.
        if (!active)
        {
            _armed = false;
            return false;
        }

        // Once armed, the grab follows the wanted flag frame by frame without needing another
        // click.
        _armed |= clickedInside;
        return _armed && wanted;
    }

    /// <summary>
    /// The window is at least the size of the game's 640 by 480 picture.
    /// </summary>
    public static bool CoversGame(Microsoft.Xna.Framework.Point size)
        => size.X >= 640 && size.Y >= 480;
}
