/*
 * Runs a chat panel that shows the latest messages from a supplied list and collects one line of
 * typing to pass to a say callback. While IsCapturing is set, Type appends characters and Capture
 * handles Escape, Backspace and Return. The bottom button shows the line being typed and also
 * turns capture on or off.
 */
namespace BrileRel.Client.Ui.Windows;

using BrileRel.Content.Settings;
using BrileRel.Net.Protocol;

/// <summary>The chat window: the last messages said aloud and a line to speak into. A line with nothing
/// but blanks in it is not said.</summary>
internal sealed class ChatWindow : UiWindow, ITextInputWindow, IKeyCaptureWindow
{
    /// <summary>How many lines show at once.</summary>
    public const int ShownLines = 8;

    /// <summary>
    /// Called on every Rows pass, so new messages show up without being pushed to the window.
    /// </summary>
    private readonly Func<IReadOnlyList<ChatMessage>> lines;

    private readonly Action<string> say;

    private string _text;

    public ChatWindow(Func<IReadOnlyList<ChatMessage>> lines, Action<string> say)
    {
        this.lines = lines;
        this.say = say;
        this._text = string.Empty;
    }

    /// <inheritdoc/>
    public bool IsCapturing { get; private set; }

    /// <inheritdoc/>
    public string TypedText => this._text;

    public override string Title => UiText.Get("brilerel.chat.caption", "Chat");

    /// <inheritdoc/>
    public void StartTyping() => this.IsCapturing = true;

    /// <inheritdoc/>
    public void Capture(Hotkey key)
    {
        switch (key.Key)
        {
            case "escape":
                this.IsCapturing = false;
                return;
            case "backspace" when this._text.Length > 0:
                // When the last char is a low surrogate, two chars are removed, so a surrogate
                // pair such as an emoji goes as one unit. The guard above makes Backspace on empty
                // text do nothing.
                this._text = this._text[..^(char.IsLowSurrogate(this._text[^1]) && this._text.Length > 1 ? 2 : 1)];
                return;
            case "return":
                // A line of only blanks is not sent, but it is still cleared and typing still
                // ends.
                if (this._text.Trim().Length > 0)
                {
                    this.say(this._text);
                }
                this._text = string.Empty;
                this.IsCapturing = false;
                return;
        }
    }

    /// <inheritdoc/>
    public void Type(char character)
    {
        // Control characters are dropped and the line stops at 200 chars; typing more is ignored.
        if (this.IsCapturing && !char.IsControl(character) && this._text.Length < 200)
        {
            this._text += character;
        }
    }

    public override IEnumerable<WindowRow> Rows(IWindowHost host)
    {
        IReadOnlyList<ChatMessage> said = this.lines();
        if (said.Count == 0)
        {
            // Shown when there is nothing to read.
            yield return WindowCell.Line(UiText.Get("brilerel.chat.none", "Nobody has said anything yet."), true, false);
        }

        // Only the last screenful of lines.
        foreach (ChatMessage message in said.Skip(Math.Max(0, said.Count - ShownLines)))
        {
            // The last argument is true only for lines sent by the viewing player.
            yield return WindowRow.Of(WindowCell.Line(message.Name + ": " + message.Text, false, message.Player == host.Player));
        }

        yield return WindowRow.Gap;
        // The trailing underscore stands for the cursor after the typed text.
        yield return WindowRow.Of(WindowCell.Button(
            this.IsCapturing ? "> " + this._text + "_" : UiText.Get("brilerel.chat.start", "Press Return to talk"),
            () => this.IsCapturing = !this.IsCapturing,
            true,
            this.IsCapturing));
    }
}
