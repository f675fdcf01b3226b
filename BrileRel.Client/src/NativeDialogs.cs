using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace BrileRel.Client;

/// <summary>
/// The system's own dialogs, shown outside the game window: message boxes through SDL 2 (the
/// library MonoGame loads), and a folder picker where the system offers one.
/// </summary>
internal static class NativeDialogs
{
    private const uint ErrorBox = 0x10, InformationBox = 0x40;
    private const uint ReturnKeyDefault = 1, EscapeKeyDefault = 2;
    private const int Yes = 1, No = 0;

    /// <summary>The folder pickers looked for, in order, with the arguments after the prompt's.</summary>
    private static readonly (string Program, Func<string, string[]> Arguments)[] FolderPickers =
    [
        ("zenity", prompt => ["--file-selection", "--directory", "--title=" + prompt]),
        ("kdialog", prompt => ["--getexistingdirectory", ".", "--title", prompt]),
    ];

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct MessageBoxButton
    {
        public uint Flags;
        public int Id;
        public byte* Text;
    }

    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct MessageBoxData
    {
        public uint Flags;
        public nint Window;
        public byte* Title;
        public byte* Message;
        public int ButtonCount;
        public MessageBoxButton* Buttons;
        public nint ColorScheme;
    }

    /// <summary>
    /// An error box with an OK button; nothing is shown where SDL cannot be loaded.
    /// </summary>
    public static unsafe void ShowError(string title, string message)
    {
        nint show = MouseCapture.Function("SDL_ShowSimpleMessageBox");
        if (show == 0)
            return;
        fixed (byte* titleText = Utf8(title), messageText = Utf8(message))
            ((delegate* unmanaged<uint, byte*, byte*, nint, int>)show)(ErrorBox, titleText, messageText, 0);
    }

    /// <summary>
    /// A question with Yes and No buttons: true for Yes; false for No, a closed box, or where no
    /// box can be shown.
    /// </summary>
    public static unsafe bool AskYesNo(string title, string message)
    {
        nint show = MouseCapture.Function("SDL_ShowMessageBox");
        if (show == 0)
            return false;
        fixed (byte* titleText = Utf8(title), messageText = Utf8(message), yesText = Utf8("Yes"), noText = Utf8("No"))
        {
            MessageBoxButton* buttons = stackalloc MessageBoxButton[2];
            buttons[0] = new MessageBoxButton { Flags = EscapeKeyDefault, Id = No, Text = noText };
            buttons[1] = new MessageBoxButton { Flags = ReturnKeyDefault, Id = Yes, Text = yesText };
            MessageBoxData data = new()
            {
                Flags = InformationBox, Title = titleText, Message = messageText, ButtonCount = 2, Buttons = buttons,
            };
            int pressed = -1;
            return ((delegate* unmanaged<MessageBoxData*, int*, int>)show)(&data, &pressed) == 0 && pressed == Yes;
        }
    }

    /// <summary>
    /// A folder the player picks with the system's picker (zenity or kdialog), or null when the
    /// player cancels or the system has no picker.
    /// </summary>
    public static string? PickFolder(string prompt)
    {
        foreach ((string program, Func<string, string[]> arguments) in FolderPickers)
        {
            ProcessStartInfo start = new(program, arguments(prompt)) { RedirectStandardOutput = true };
            try
            {
                using Process process = Process.Start(start)!;
                string folder = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return process.ExitCode == 0 && folder.Length > 0 ? folder : null;
            }
            catch (Win32Exception)
            {
                // The picker is not installed; the next one is tried.
            }
        }
        return null;
    }

    /// <summary>The text as SDL takes it: UTF-8, ending in a zero byte.</summary>
    private static byte[] Utf8(string text) => Encoding.UTF8.GetBytes(text + "\0");
}
