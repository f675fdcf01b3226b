using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The Hire Staff screen, drawn from the original stacked window images with sprite buttons and font text.
/// </summary>
internal sealed class HireScreen
{
    /// <summary>The size of the stacked window images.</summary>
    public static readonly Point Size = new(242, 323);
    private static readonly Color Blue = new(60, 174, 203);
    private static readonly Color PortraitBack = new(211, 255, 255);
    /// <summary>
    /// Holds the id of the button or tab under the mouse at the press, so a release acts only on
    /// that same one. Tab ids are StaffClass names.
    /// </summary>
    private string? _pressed;

    /// <summary>
    /// Null means no category is chosen, which hides the candidate details under a blue cover.
    /// </summary>
    public StaffClass? Category { get; private set; }
    /// <summary>
    /// This can go out of range when the market changes, so Profile clamps it before every use.
    /// </summary>
    public int Index { get; private set; }

    /// <summary>Whether the original sheet and font are loaded.</summary>
    public static bool IsAvailable(IWindowHost host)
    {
        var graphics = host.Graphics;
        return graphics is not null && graphics.Sheet("REQ11V", "MPALETTE", "QDATA") is not null && graphics.Font("FONT01V", "MPALETTE") is not null;
    }

    /// <summary>RLR091A: a skill of 1000 fills the skill bar.</summary>
    public static int SkillWidth(StaffProfile profile) =>
        (int)Math.Floor(profile.Skill * 40 / 1000d + 0.5);

    /// <summary>SKILLIND's x for a junior, a doctor and a consultant.</summary>
    public static int RankX(StaffProfile profile) =>
        profile.IsJunior ? 79 : profile.IsConsultant ? 131 : 101;

    /// <summary>
    /// Sprite is the unlit image and Sprite + 1 is the lit one. Y places the tab image, its hit
    /// area and its count.
    /// </summary>
    private static readonly (StaffClass Staff, int Sprite, int Y)[] Tabs =
    [(StaffClass.Doctor, 264, 8), (StaffClass.Nurse, 266, 87), (StaffClass.Handyman, 268, 166), (StaffClass.Receptionist, 270, 245)];

    /// <summary>
    /// Hit is relative to the button's X and the button row at y 277. Ids must stay apart from
    /// StaffClass names, because Mouse parses any other id as a category.
    /// </summary>
    private static readonly (string Id, int Sprite, int X, Rectangle Hit)[] Buttons =
    [("previous", 272, 56, new Rectangle(8, 10, 43, 27)), ("hire", 274, 106, new Rectangle(0, 10, 58, 27)),
     ("cancel", 276, 163, new Rectangle(0, 10, 28, 27)), ("next", 278, 190, new Rectangle(0, 10, 44, 27))];

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse)
    {
        // These can only be null-forgiven because the window draws this screen only after
        // IsAvailable returned true.
        var graphics = host.Graphics!;
        var sheet = graphics.Sheet("REQ11V", "MPALETTE", "QDATA")!;
        var font = graphics.Font("FONT01V", "MPALETTE")!;
        var simulation = host.Simulation;
        // Mouse position in window space, the same space as the hit rectangles.
        var local = new Point(mouse.X, mouse.Y) - origin;
        var down = mouse.LeftButton == ButtonState.Pressed;
        void S(int sprite, int x, int y) => sheet.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);
        void Box(int x, int y, int w, int h, Color colour) => batch.Draw(graphics.Pixel, new Rectangle(origin.X + x, origin.Y + y, w, h), colour);
        // Integer division puts an odd spare pixel on the right, e.g. width 26 and text 7 gives an
        // offset of 9.
        void Centre(string text, int x, int y, int width) => font.Draw(
            batch, text, new Vector2(origin.X + x + (width - font.Measure(text).Width) / 2, origin.Y + y));

        // REQ11A.PZL: 253 banner; 254 three tab panels plus their 1px separators; 255 buttons panel.
        S(253, 0, 0);
        S(254, 0, 83);
        S(254, 0, 162);
        S(255, 0, 241);

        // The four category tabs, each glowing while it is chosen or Tutorial.Lit directs attention.
        foreach (var tab in Tabs)
        {
            var lit = Category == tab.Staff || Tutorial.Lit($"staff:{tab.Staff}");
            S(lit ? tab.Sprite + 1 : tab.Sprite, 8, tab.Y);
        }

        // Portrait frame at 56,49: REQ11D.PZL four-px top corners, 11px repeated sides, 48px centre and four-px bottom
        // corners.
        S(256, 56, 0);
        // Draws at 49, 60, 71, 82, 93 and 104, and stops because 115 is past 113.
        for (var y = 49; y <= 113; y += 11)
            S(257, 56, y);
        S(260, 55, 114);
        if (Category is not null)
            S(259, 68, 95);
        S(261, 55, 160);
        // This is also true while Category is null, so the rank area is covered for every
        // non-doctor state.
        if (Category != StaffClass.Doctor)
            Box(73, 133, 156, 34, Blue);

        // Divider: 262 repeated every 3px from 54,207.
        for (var y = 207; y <= 262; y += 3)
            S(262, 54, y);

        // Portrait background, 263 at 56,263, and a blue cover over the details while no category is chosen.
        Box(155, 45, 72, 81, PortraitBack);
        S(263, 56, 263);
        // It is drawn after the frame and before the buttons and text, so it hides the frame and
        // leaves the later draws visible.
        if (Category is null)
            Box(68, 15, 161, 257, Blue);

        // The four buttons, each lit while pressed under the mouse; hire also while Tutorial.Lit directs attention.
        foreach (var button in Buttons)
        {
            // This must match the rectangle in ButtonAt, or glow and clicks would disagree.
            var area = new Rectangle(button.X + button.Hit.X, 277 + button.Hit.Y, button.Hit.Width, button.Hit.Height);
            var glow = (down && _pressed == button.Id && area.Contains(local)) ||
                       (button.Id == "hire" && Tutorial.Lit("hire-button"));
            S(glow ? button.Sprite + 1 : button.Sprite, button.X, 277);
        }

        // The count under each head.
        foreach (var tab in Tabs)
        {
            // Counts show for every tab, even with no category chosen.
            var count = simulation.AvailableStaff(tab.Staff).Count;
            Centre(count.ToString(System.Globalization.CultureInfo.InvariantCulture), 16, tab.Y + 50, 26);
        }

        // This also clamps Index. Nothing below draws when no category is chosen or the category
        // is empty.
        var candidate = Profile(host);
        if (candidate is null) return;

        var texts = host.Texts;
        font.Draw(
            batch,
            texts?.Staff.FullName(candidate) ?? UiText.Get("brilerel.hire.candidate_name", "Candidate"),
            new Vector2(origin.X + 79, origin.Y + 21)); // HNAMEL
        StaffFaces.Current?.Draw(batch, candidate, origin + new Point(158, 48), 1); // HFACEL, scale 1

        // DisplayQ: wage at HWAGES, description at HDESCRIPS, then the 40px skill bar at SKILLRND.
        font.Draw(batch, string.Create(System.Globalization.CultureInfo.InvariantCulture, $"${candidate.Wage}"), new Vector2(origin.X + 116, origin.Y + 179));
        var description = texts?.Staff.Description(candidate);
        if (description is { Length: > 0 })
        {
            var lines = MapViewScreen.WrapToWidth(description, 149, text => font.Measure(text).Width);
            for (var i = 0; i < lines.Count; i++)
                font.Draw(batch, lines[i], new Vector2(origin.X + 74, origin.Y + 205 + i * font.LineHeight));
        }
        // SkillWidth rounds half up. Skill 512 gives 20.48 + 0.5, which is 20 px, and 513 gives 21
        // px.
        for (var fill = 0; fill < SkillWidth(candidate); fill++)
            S(3, 90 + fill, 104);

        // Rank and qualifications only show for doctors: RANK, SUR?, PSYCH?, RESEAR?.
        if (Category == StaffClass.Doctor)
        {
            S(258, 71, 49); // the rank plaque behind HEADSKILL
            S(296, RankX(candidate), 80); // SKILLIND
            if (candidate.IsSurgeon) S(292, 120, 136);
            if (candidate.IsPsychiatrist) S(293, 137, 142);
            if (candidate.IsResearcher) S(294, 164, 141);
        }
    }

    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous)
    {
        // The press edge only records the target, and the action waits for the release.
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            _pressed = ButtonAt(local);
            return;
        }
        if (mouse.LeftButton != ButtonState.Released || previous.LeftButton != ButtonState.Pressed)
            return;

        var pressed = _pressed;
        _pressed = null;
        // A release over a different target, or over none, cancels the press.
        if (pressed is null || pressed != ButtonAt(local))
            return;

        switch (pressed)
        {
            case "previous":
                MoveBy(host, -1);
                break;
            case "next":
                MoveBy(host, 1);
                break;
            case "cancel":
                host.PlaySound("no4.wav");
                host.Close(window);
                break;
            case "hire":
                Hire(host);
                break;
            default:
                // Only tab ids reach here, and each is a StaffClass name.
                var staff = Enum.Parse<StaffClass>(pressed);
                if (host.Simulation.AvailableStaff(staff).Count == 0)
                {
                    host.PlaySound("wrong2.wav");
                    break;
                }
                host.PlaySound("selectx.wav");
                // Clicking the chosen tab deselects it. Either way the browsing restarts at the
                // first candidate.
                Category = Category == staff ? null : staff;
                Index = 0;
                break;
        }
    }

    public string? Tooltip(IWindowHost host, Point local)
    {
        string? Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);

        switch (ButtonAt(local))
        {
            case "previous":
                return Tip(27, "Look at the previous person");
            case "next":
                return Tip(28, "Look at the next person");
            case "hire":
                return Tip(29, "Hire this person");
            case "cancel":
                return Tip(30, "Cancel");
            case not null:
                // Tab tooltips are 23 plus the tab's position: Doctor 23 up to Receptionist 26.
                return Tip(23 + Array.FindIndex(Tabs, t => t.Staff.ToString() == ButtonAt(local)),
                    "See who is looking for work");
        }

        // Whatever tooltips DisplayQ owns are for the candidate on display: its name, portrait, wage,
        // description, skill bar and, for doctors, the qualification icons.
        if (Category is null) return null;
        var candidate = Profile(host);
        // The first rectangle that contains the point wins, so order matters where areas overlap.
        if (new Rectangle(68, 173, 159, 21).Contains(local)) return Tip(33, "The salary");
        if (new Rectangle(68, 95, 109, 20).Contains(local)) return Tip(32, "Skill");
        if (Category == StaffClass.Doctor && new Rectangle(68, 44, 83, 51).Contains(local)) return Tip(31, "Seniority");
        if (Category == StaffClass.Doctor && new Rectangle(68, 134, 39, 33).Contains(local)) return Tip(34, "Qualifications");
        if (candidate is { IsSurgeon: true } && new Rectangle(120, 136, 17, 31).Contains(local)) return Tip(35, "Surgeon");
        if (candidate is { IsPsychiatrist: true } && new Rectangle(137, 136, 27, 31).Contains(local)) return Tip(36, "Psychiatrist");
        if (candidate is { IsResearcher: true } && new Rectangle(164, 136, 27, 31).Contains(local)) return Tip(37, "Researcher");
        return null;
    }

    private void MoveBy(IWindowHost host, int by)
    {
        // There is no wrap-around. Stepping past either end only plays the refusal sound.
        if (Category is { } staff && Index + by is var index && index >= 0 && index < host.Simulation.AvailableStaff(staff).Count)
        {
            Index = index;
            host.PlaySound("selectx.wav");
        }
        else host.PlaySound("wrong2.wav");
    }

    /// <summary>Hire, or refuse when nobody is chosen or the money is short.</summary>
    public void Hire(IWindowHost host)
    {
        if (Category is not { } staff || Profile(host) is not { } candidate)
        {
            host.PlaySound("wrong2.wav");
            return;
        }
        // A balance equal to the wage is enough.
        if (host.Simulation.Hospitals[host.Player].Balance < candidate.Wage)
        {
            host.Adviser.Say(host.Texts?.Named("adviser.warnings.cannot_afford") ?? "You don't have enough money in the bank to hire that person!", Environment.TickCount64, false);
            host.PlaySound("wrong2.wav");
            return;
        }
        host.PlaySound("YesX.wav");
        // The hire goes by category and the Index that Profile just clamped, not by the profile
        // object.
        host.StartHiring(staff, Index);
    }

    private StaffProfile? Profile(IWindowHost host)
    {
        if (Category is not { } staff)
            return null;
        var candidates = host.Simulation.AvailableStaff(staff);
        // Math.Max keeps the upper bound at 0 or more, because Math.Clamp throws when min exceeds
        // max on an empty list.
        Index = Math.Clamp(Index, 0, Math.Max(0, candidates.Count - 1));
        return candidates.Count > 0 ? candidates[Index] : null;
    }

    private static string? ButtonAt(Point local)
    {
        foreach (var button in Buttons)
        {
            var rect = button.Hit;
            // Buttons are tested before tabs.
            if (new Rectangle(button.X + rect.X, 277 + rect.Y, rect.Width, rect.Height).Contains(local))
                return button.Id;
        }

        // Each tab hit-tests a 40x69 area at its position.
        foreach (var tab in Tabs)
            if (new Rectangle(8, tab.Y, 40, 69).Contains(local))
                return tab.Staff.ToString();
        return null;
    }
}
