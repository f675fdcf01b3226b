/*
 * Holds a small command console where typed characters build one input line of at most 80
 * characters. Running the line matches its first word against a fixed table, submits any resulting
 * cheat commands through the host, and appends echoes and results to a scrolling history. Return
 * only sets a pending flag, and the line runs at the next DrawFullscreen, FullscreenMouse or Rows
 * call, where a host is at hand. The same state feeds two layouts: a fullscreen one with a
 * bevelled text box and two buttons, and a row-based one showing the last eight lines.
 */
namespace BrileRel.Client.Ui.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Content.Settings;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The debug console: lines of text above a one-line input line, Execute and Close
/// underneath. Unknown words report and do nothing, each command submits through the
/// host like every other command, and the Return key runs the typed line.
/// </summary>
internal sealed class DebugConsoleWindow : UiWindow, ITextInputWindow, IKeyCaptureWindow
{
    /// <summary>
    /// History cap: Write drops the oldest line once a 41st is added.
    /// </summary>
    public const int KeptLines = 40;
    public static readonly Point Size = new(320, 240);

    private static readonly Color Background = new(46, 186, 60);
    private static readonly Color Highlight = new(174, 166, 218);
    private static readonly Color Shadow = new(134, 126, 178);
    private static readonly Rectangle TextBox = new(20, 20, 280, 140);

    // Summary grammar; <n> is optional and capped at CheatLimit.
    private static readonly (string Name, CheatKind? Kind, int CheatLimit)[] Commands =
    [
        ("money", CheatKind.Money, 100),
        ("patient", CheatKind.CreatePatient, 50),
        ("vip", CheatKind.Vip, 1),
        ("emergency", CheatKind.Emergency, 1),
        ("epidemic", CheatKind.Epidemic, 1),
        ("earthquake", CheatKind.Earthquake, 1),
        ("reputation", CheatKind.MaxReputation, 1),
        ("research", CheatKind.AllResearch, 1),
        ("repair", CheatKind.RepairAllMachines, 1),
        ("endmonth", CheatKind.EndMonth, 12),
        ("endyear", CheatKind.EndYear, 10),
        ("win", CheatKind.WinLevel, 1),
        ("lose", CheatKind.LoseLevel, 1),
        ("rat", null, 1),
        ("help", null, 1),
        ("clear", null, 1),
    ];

    /// <summary>
    /// Optional callback for a word that is not a cheat; only rat uses it, passing "debugrat".
    /// </summary>
    private readonly Action<string>? _debugAction;

    public DebugConsoleWindow(Action<string>? debugAction = null)
    {
        _debugAction = debugAction;
        _lines = new List<string>();
        _panels = new ResizablePanels();
        _text = string.Empty;
        IsCapturing = true;
    }

    public string TypedText => _text;
    public IReadOnlyList<string> Lines => _lines;

    /// <summary>True means typed characters go to the input line, false leaves every
    /// key to game input.</summary>
    public bool IsCapturing { get; private set; }

    public override string Title => UiText.Get("brilerel.console.caption", "Debug console");
    public override bool UsesResizableLook => true;
    public override bool IsSameAs(UiWindow other) => other is DebugConsoleWindow;
    public override Vector2? DefaultPosition => new Vector2(0.1f, 0.1f);
    public override Vector2? FullscreenPosition => new Vector2(0.1f, 0.1f);
    public override bool IsFullscreen(IWindowHost host) => ResizablePanels.IsAvailable(host);
    public override Point FullscreenSize => Size;

    /// <summary>Hotkey keys arrive pre-normalised (Settings.Hotkey): escape, backspace and
    /// return are how input delivers the physical keys.</summary>
    public void Capture(Hotkey key)
    {
        switch (key.Key)
        {
            case "escape":
                IsCapturing = false;
                break;
            case "backspace":
                // Backspace and return act whatever IsCapturing is, and backspace on an empty line
                // leaves it empty.
                _text = _text.Length > 0 ? _text[..^1] : _text;
                break;
            case "return":
                // Only flags the run, because Capture has no host; RunPending performs it later.
                _pendingRun = true;
                break;
        }
    }

    public void Type(char character)
    {
        // Control characters are dropped here because backspace and return arrive through Capture,
        // and the line stops growing at 80 characters.
        if (IsCapturing && !char.IsControl(character) && _text.Length < 80)
            _text += character;
    }

    /// <summary>The first word together with its commands, and a message when the line
    /// is not understood.</summary>
    public static (string Word, IReadOnlyList<Command> Commands, string? Unknown) Parse(string line)
    {
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return (string.Empty, [], null);
        string name = words[0].ToLowerInvariant();
        // Lookup ignores case because the word is lowercased; a miss yields the default tuple,
        // whose Name is null.
        var command = Commands.FirstOrDefault(command => command.Name == name);
        if (command.Name == null)
            return (name, [], UiText.Format("brilerel.console.unknown", "Unknown command: %1%. Type help for the list.", words[0]));
        int count = 1;
        if (words.Length > 1)
        {
            // NumberStyles.None accepts digits only, so a sign, a decimal point, a zero count or a
            // value too large for int reports the whole line as unknown; any words after the
            // second are ignored.
            if (!int.TryParse(words[1], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out count) || count < 1)
                return (name, [], UiText.Format("brilerel.console.unknown", "Unknown command: %1%. Type help for the list.", line.Trim()));
        }
        // For example, "money 250" becomes 100 copies and "vip 5" becomes 1.
        count = Math.Min(count, command.CheatLimit);   // <n> is 1 to CheatLimit
        // The list repeats one CheatCommand instance; words with no Kind return no commands and
        // are handled by name in Execute.
        return (name, command.Kind is { } kind
            ? Enumerable.Repeat<Command>(new CheatCommand(kind), count).ToList()
            : [], null);
    }

    public void Execute(IWindowHost host)
    {
        string line = _text.Trim();
        // The input is cleared and capturing resumed before parsing, so even an unknown or blank
        // line leaves an empty prompt.
        _text = string.Empty;
        IsCapturing = true;
        if (line.Length == 0)
            return;
        // The echo is written first, so clear also removes the line that asked for it.
        Write("- " + line);
        var (name, commands, unknown) = Parse(line);
        if (unknown != null)
        {
            Write(unknown);
            return;
        }
        switch (name)
        {
            case "help":
                Write(UiText.Get("brilerel.console.commands", "Commands:")
                    + " " + string.Join(' ', Commands.Select(command => command.Name)));
                return;
            case "clear":
                _lines.Clear();
                return;
            case "rat":
                _debugAction?.Invoke("debugrat");
                // Unlike help and clear, rat falls through; its command list is empty, so it only
                // reports Done.
                break;
        }
        foreach (Command command in commands)
            host.Submit(command);
        Write(UiText.Get("brilerel.console.done", "Done."));
    }

    private void Write(string line)
    {
        _lines.Add(line);
        if (_lines.Count > KeptLines)
            _lines.RemoveAt(0);
    }

    /// <summary>
    /// Rebuilt on every call so the button actions capture the current host; both buttons sit at y
    /// 180 in the 320 by 240 layout.
    /// </summary>
    private List<DialogPanel> Panels(IWindowHost host) =>
    [
        DialogPanel.Button(new Rectangle(20, Size.Y - 60, 130, 40),
            UiText.Get("lua_console.execute_code", "Execute"), _ => Execute(host),
            UiText.Get("brilerel.console.execute_tooltip", "Run the command typed")),
        DialogPanel.Button(new Rectangle(170, Size.Y - 60, 130, 40),
            UiText.Get("lua_console.close", "Close"), _ => host.Close(this),
            UiText.Get("tooltip.lua_console.close", "Close the console")),
    ];

    public override void DrawFullscreen(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        // Runs a line flagged by Return before drawing, so its output appears in this frame.
        RunPending(host);
        _panels.Draw(batch, host, origin, Size, Panels(host), mouse, Background);
        Rectangle box = new(origin.X + TextBox.X, origin.Y + TextBox.Y, TextBox.Width, TextBox.Height);
        host.Graphics.Resizable.DrawBevel(batch, box, Color.Black, false, null, null, null, Highlight, Shadow);
        var font = ResizablePanels.Font(host);
        // Every kept line is wrapped to 272 pixels, then the input line is clipped rather than
        // wrapped, with an underscore cursor while capturing.
        List<string> visible = _lines.SelectMany(line => MapViewScreen.WrapToWidth(line, TextBox.Width - 8, text => font.Measure(text).Width))
            .Append(ResizableLook.ClipLine("- " + _text + (IsCapturing ? "_" : string.Empty), TextBox.Width - 8, text => font.Measure(text).Width))
            .ToList();
        // Number of lines that fit in the box: for a line height of 10, (140 - 4) / 10 gives 13,
        // and only the last 13 wrapped lines are shown, so the input line stays at the bottom.
        int capacity = (TextBox.Height - 4) / font.LineHeight;
        int y = box.Y + 2;
        foreach (string line in visible.Skip(Math.Max(0, visible.Count - capacity)))
        {
            font.Draw(batch, line, new Vector2(box.X + 4, y), 1);
            y += font.LineHeight;
        }
    }

    public override void FullscreenMouse(IWindowHost host, Point local, MouseState mouse, MouseState previous)
    {
        RunPending(host);
        _panels.Mouse(host, Panels(host), local, mouse, previous);
        // A fresh press inside the text box gives typing back to the input line after escape.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released && TextBox.Contains(local))
            IsCapturing = true;
    }

    public override string? FullscreenTooltip(IWindowHost host, Point local) => ResizablePanels.Tooltip(Panels(host), local);
    public override Point? FindFullscreenButton(IWindowHost host, string text, int nth) => ResizablePanels.FindButton(Panels(host), text, nth);

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        RunPending(host);
        // The row layout shows only the last eight history lines, followed by the input line as a
        // button that resumes capturing.
        foreach (string line in _lines.Skip(Math.Max(0, _lines.Count - 8)))
            yield return line;
        yield return WindowRow.Of(WindowCell.Button("- " + _text + (IsCapturing ? "_" : string.Empty), () => IsCapturing = true, true, IsCapturing));
        yield return WindowRow.Of(
            WindowCell.Button(UiText.Get("lua_console.execute_code", "Execute"), () => Execute(host)),
            WindowCell.Button(UiText.Get("lua_console.close", "Close"), () => host.Close(this)));
    }

    private void RunPending(IWindowHost host)
    {
        if (_pendingRun)
        {
            // The flag is cleared before Execute, so the line runs once.
            _pendingRun = false;
            Execute(host);
        }
    }

    private readonly List<string> _lines;
    private readonly ResizablePanels _panels;
    /// <summary>
    /// Current input line, which holds at most 80 typed characters.
    /// </summary>
    private string _text;
    private bool _pendingRun;
}
