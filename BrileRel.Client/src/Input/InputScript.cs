/*
 * Replays a text script of input commands as a virtual mouse and keyboard. Load strips '#'
 * comments and blank lines and parses each remaining line into one or more Step records, queued in
 * file order, and reports parse failures with the file name and line number. Once a frame, Advance
 * counts down the wait timer and runs queued steps until a Wait leaves time outstanding, a shot is
 * pending or the queue is empty. Run changes the cursor, buttons, held keys and wheel, and Mouse()
 * and Keyboard() report that state while Current is set, otherwise the real devices. A shot step
 * stops the queue until ShotTaken is called.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Rendering;

namespace BrileRel.Client.Input;

/// <summary>A scripted stand-in for the mouse and keyboard. The game reads input
/// through Mouse() and Keyboard(), so a play-test becomes file-driven commands.</summary>
internal sealed class InputScript
{
    /// <summary>
    /// Parse inserts these pauses after key and button changes so that each pressed or released
    /// state lasts several frames; at 16 ms a frame, 80 ms covers five frames.
    /// </summary>
    private const double KeyMilliseconds = 80;
    private const double ClickMilliseconds = 100;
    /// <summary>
    /// One notch counts as 120 wheel units, so "wheel -2" subtracts 240.
    /// </summary>
    private const int WheelNotch = 120;

    /// <summary>
    /// While this is null, Mouse() and Keyboard() read the real devices.
    /// </summary>
    public static InputScript? Current { get; set; }

    /// <summary>Positions a script "button TEXT [N]" by its visible text: find(text, nth).
    /// Wired to the running widget tree, since widgets know their labels; this layer
    /// names only low-level input commands and stays blind to what widgets exist now.</summary>
    public static Func<string, int, Point?>? ButtonFinder { get; set; }

    /// <summary>Keyboard text into the focused field: "type TEXT".</summary>
    public static Action<char>? TextTyped { get; set; }

    public static MouseState Mouse() => Current?.MouseState
        ?? ScreenCanvas.ToCanvas(Microsoft.Xna.Framework.Input.Mouse.GetState());

    public static KeyboardState Keyboard() => Current?.KeyboardState
        ?? Microsoft.Xna.Framework.Input.Keyboard.GetState();

    /// <summary>
    /// The constructor's button arguments are left, middle, right and the two extra buttons, so the
    /// middle and extra buttons always read as released.
    /// </summary>
    public MouseState MouseState => new(
        _x, _y, _wheel,
        _left ? ButtonState.Pressed : ButtonState.Released,
        ButtonState.Released, _right ? ButtonState.Pressed : ButtonState.Released,
        ButtonState.Released, ButtonState.Released);

    /// <summary>
    /// Each read builds a new KeyboardState from the keys currently held.
    /// </summary>
    public KeyboardState KeyboardState => new(_down.ToArray());

    private readonly Queue<Step> _steps;
    private readonly string _folder;
    private readonly HashSet<Keys> _down = [];
    private double _wait;
    /// <summary>
    /// The cursor starts at (-1, -1) and returns there when a button lookup fails.
    /// </summary>
    private int _x = -1, _y = -1;
    private int _wheel;
    private bool _left, _right;

    /// <summary>
    /// Holds the full path once a shot step runs; until ShotTaken clears it, Advance neither runs
    /// steps nor counts down time.
    /// </summary>
    public string? PendingShot { get; private set; }

    /// <summary>
    /// A quit step sets this flag but does not stop the queue, so any steps after it still run.
    /// </summary>
    public bool QuitRequested { get; private set; }

    private InputScript(IEnumerable<Step> steps, string folder)
    {
        _steps = new Queue<Step>(steps);
        _folder = folder;
    }

    public static InputScript Load(string path)
    {
        var steps = new List<Step>();
        var lines = File.ReadAllLines(path);
        for (var number = 0; number < lines.Length; number++)
        {
            var line = lines[number];
            // Everything from the first '#' onward is dropped, even inside text for type or log:
            // "click 10 20 # ok" becomes "click 10 20".
            var comment = line.IndexOf('#', StringComparison.Ordinal);
            var text = (comment < 0 ? line : line[..comment]).Trim();
            if (text.Length == 0)
            {
                continue;
            }
            try
            {
                // Parse is an iterator and runs only when AddRange enumerates it, so its
                // exceptions are raised here, inside the try.
                steps.AddRange(Parse(text));
            }
            catch (Exception error) when (error is FormatException or ArgumentException or IndexOutOfRangeException)
            {
                // The reported line number is 1-based and counts blank and comment lines.
                throw new InvalidDataException($"{path}, line {number + 1}: {error.Message}", error);
            }
        }
        // Shot file names are resolved against the script's own folder.
        return new InputScript(steps, Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".");
    }

    /// <summary>Moves the virtual mouse and runs commands; called once a frame.</summary>
    public void Advance(double milliseconds)
    {
        // Overshoot carries over. At 16 ms a frame, an 80 ms wait ends after five frames, and any
        // negative remainder shortens the next wait. Time spent waiting for a shot is not carried,
        // or the press and release after it could fall in one frame.
        if (PendingShot == null)
            _wait -= milliseconds;
        // A zero timer counts as expired, so steps run in the same frame until a Wait leaves time
        // outstanding.
        while (_wait <= 0 && PendingShot == null && _steps.TryDequeue(out var step))
        {
            Run(step);
        }
    }

    /// <summary>The session has captured the frame a shot command waited for.</summary>
    public void ShotTaken() => PendingShot = null;

    private void Run(Step step)
    {
        switch (step)
        {
            case Wait wait:
                _wait += wait.Milliseconds;
                break;
            case MoveTo move:
                _x = move.X;
                _y = move.Y;
                break;
            case MoveToButton named:
                // With no ButtonFinder set, found is null and the else branch runs.
                var found = ButtonFinder?.Invoke(named.Text, named.Nth);
                if (found is { } at)
                {
                    _x = at.X;
                    _y = at.Y;
                }
                else
                {
                    // Parking the cursor at (-1, -1) means the press that follows does not land at
                    // the previous position.
                    _x = _y = -1;
                    Console.WriteLine($"script: no button '{named.Text}' ({named.Nth})");
                }
                break;
            case Button button:
                if (button.Right)
                {
                    _right = button.Down;
                }
                else
                {
                    _left = button.Down;
                }
                break;
            case KeyChange key:
                if (key.Down)
                {
                    _down.Add(key.Key);
                }
                else
                {
                    _down.Remove(key.Key);
                }
                break;
            case Wheel wheel:
                // The wheel value only accumulates and is never reset, which matches the running
                // total MonoGame reports.
                _wheel += wheel.Notches * WheelNotch;
                break;
            case Shot shot:
                // If shot.File is an absolute path, Path.Combine returns it unchanged.
                PendingShot = Path.Combine(_folder, shot.File);
                break;
            case Log log:
                Console.WriteLine("script: " + log.Text);
                break;
            case TypeText typed:
                // Every character is delivered in this one frame, and the held-key set does not
                // change.
                foreach (var character in typed.Text)
                {
                    TextTyped?.Invoke(character);
                }
                break;
            case Quit:
                QuitRequested = true;
                break;
        }
    }

    private static IEnumerable<Step> Parse(string text)
    {
        var space = text.IndexOf(' ', StringComparison.Ordinal);
        // Only the command word is lowercased; the arguments keep their case.
        var command = (space < 0 ? text : text[..space]).ToLowerInvariant();
        var rest = space < 0 ? "" : text[(space + 1)..].Trim();
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);

        // A missing argument throws IndexOutOfRangeException and a non-integer throws
        // FormatException; Load turns both into InvalidDataException.
        int Number(int index) => int.Parse(
            words[index], System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture);

        switch (command)
        {
            case "wait":
                yield return new Wait(Number(0));
                break;
            case "key":
                // Keys are pressed in order and released in reverse: "ctrl+p" gives ctrl down, p
                // down, wait, p up, ctrl up, wait.
                var keys = rest.Split('+').Select(ParseKey).ToList(); // "ctrl+p" is a chord
                foreach (var key in keys)
                {
                    yield return new KeyChange(key, true);
                }
                yield return new Wait(KeyMilliseconds);
                foreach (var key in keys.AsEnumerable().Reverse())
                {
                    yield return new KeyChange(key, false);
                }
                yield return new Wait(KeyMilliseconds);
                break;
            // The key stays in the held set until a matching "release" line.
            case "hold":
                yield return new KeyChange(ParseKey(rest), true);
                yield return new Wait(KeyMilliseconds);
                break;
            case "release":
                yield return new KeyChange(ParseKey(rest), false);
                yield return new Wait(KeyMilliseconds);
                break;
            case "move":
                yield return new MoveTo(Number(0), Number(1));
                yield return new Wait(ClickMilliseconds);
                break;
            case "click":
                // A third word of "right" selects the right button; any other third word means the
                // left button.
                var right = words.Length > 2 && words[2].Equals("right", StringComparison.OrdinalIgnoreCase);
                yield return new MoveTo(Number(0), Number(1));
                yield return new Wait(ClickMilliseconds);
                yield return new Button(right, true);
                yield return new Wait(ClickMilliseconds);
                yield return new Button(right, false);
                yield return new Wait(ClickMilliseconds);
                break;
            case "button":
                // A trailing integer picks the nth match: "button Save 2" searches for "Save" with
                // nth 2. "button Save" falls back to the whole text with nth 1, and "button Save
                // 0" searches for "Save 0" with nth 1.
                var nth = words.Length > 1 && int.TryParse(words[^1],
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var ordinal)
                    ? ordinal : 0;
                var title = nth > 0 ? string.Join(' ', words[..^1]) : rest;
                yield return new MoveToButton(title, Math.Max(1, nth));
                yield return new Wait(ClickMilliseconds);
                yield return new Button(false, true);
                yield return new Wait(ClickMilliseconds);
                yield return new Button(false, false);
                yield return new Wait(ClickMilliseconds);
                break;
            case "drag":
                // "drag FROM_X FROM_Y TO_X TO_Y [right]": press, halfway, arrive, release.
                var fromX = Number(0); var fromY = Number(1);
                var toX = Number(2); var toY = Number(3);
                var rightButton = words.Length > 4 && words[4].Equals("right", StringComparison.OrdinalIgnoreCase);
                yield return new MoveTo(fromX, fromY);
                yield return new Wait(ClickMilliseconds);
                yield return new Button(rightButton, true);
                yield return new Wait(ClickMilliseconds);
                // The midpoint uses integer division, so dragging from x 10 to x 15 passes through
                // x 12.
                yield return new MoveTo((fromX + toX) / 2, (fromY + toY) / 2);
                yield return new Wait(ClickMilliseconds);
                yield return new MoveTo(toX, toY);
                yield return new Wait(ClickMilliseconds);
                yield return new Button(rightButton, false);
                yield return new Wait(ClickMilliseconds);
                break;
            case "wheel":
                yield return new Wheel(Number(0));
                yield return new Wait(ClickMilliseconds);
                break;
            case "shot":
                // No Wait follows a shot, because the pending shot itself stops the queue.
                yield return new Shot(rest);
                break;
            case "log":
                yield return new Log(rest);
                break;
            case "type":
                yield return new TypeText(rest);
                yield return new Wait(KeyMilliseconds);
                break;
            case "quit":
                yield return new Quit();
                break;
            default:
                // An unknown command word fails the whole load rather than being skipped.
                throw new FormatException($"unknown command '{command}'");
        }
    }

    /// <summary>
    /// A key by the names shortcuts use ("ctrl", "shift", "alt", "p", "5", "f3", "escape" ...), else by
    /// its name in <see cref="Keys"/> ("PageDown").
    /// </summary>
    private static Keys ParseKey(string name) => name.Trim().ToLowerInvariant() switch
    {
        "ctrl" => Keys.LeftControl,
        "shift" => Keys.LeftShift,
        "alt" => Keys.LeftAlt,
        var key => HotkeyInput.ToKeys(key) ?? Enum.Parse<Keys>(key, ignoreCase: true),
    };

    /// <summary>
    /// Each record is one step of the queue, and Run selects its effect by type.
    /// </summary>
    private abstract record Step;

    private sealed record Wait(double Milliseconds) : Step;

    private sealed record MoveTo(int X, int Y) : Step;

    /// <summary>
    /// Nth is 1-based because Parse raises zero to one.
    /// </summary>
    private sealed record MoveToButton(string Text, int Nth) : Step;

    private sealed record Button(bool Right, bool Down) : Step;

    private sealed record KeyChange(Keys Key, bool Down) : Step;

    private sealed record TypeText(string Text) : Step;

    private sealed record Wheel(int Notches) : Step;

    private sealed record Shot(string File) : Step;

    private sealed record Log(string Text) : Step;

    private sealed record Quit : Step;
}
