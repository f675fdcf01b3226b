using Microsoft.Xna.Framework;

namespace BrileRel.Client.Ui;

/// <summary>
/// One element of a dialog laid on the resizable window: an area, a label,
/// a fill colour and bevel state, and an optional click handler, tooltip and
/// label colour.
/// </summary>
internal sealed record DialogPanel(
    Rectangle Area,
    string Label,
    Color Colour,
    bool Lowered = false,
    Action<int>? Click = null,
    string? Tooltip = null,
    bool Enabled = true,
    Color? Highlight = null,
    Color? Shadow = null,
    bool LeftAligned = false,
    Color? Tint = null)
{
    /// <summary>The colour of a caption tile.</summary>
    public static readonly Color CaptionColour = new(134, 126, 178);
    /// <summary>The colour of a typed-in value box.</summary>
    public static readonly Color TextboxColour = Color.Black;

    /// <summary>The lowered title panel across the top of a dialog.</summary>
    public static DialogPanel Title(Rectangle area, string label) => new(
        area, label, ResizableLook.Title, Lowered: true);

    /// <summary>
    /// A lowered caption tile in the caption colour, with panel-coloured
    /// bevel edges.
    /// </summary>
    public static DialogPanel Caption(
        Rectangle area, string label, string? tooltip = null) => new(
        area, label, CaptionColour, Lowered: true, Click: null,
        Tooltip: tooltip, Highlight: ResizableLook.PanelDefault,
        Shadow: ResizableLook.PanelDefault);

    /// <summary>
    /// A pushbutton in the panel colour, sunken while on; an unavailable
    /// button takes the disabled colour and has no click handler.
    /// </summary>
    public static DialogPanel Button(
        Rectangle area, string label, Action<int> click,
        string? tooltip = null, bool on = false, bool enabled = true) => new(
        area, label, enabled ? ResizableLook.PanelDefault : ResizableLook.Disabled,
        Lowered: on, Click: enabled ? click : null, Tooltip: tooltip,
        Enabled: enabled);
}
