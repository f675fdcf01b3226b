using System.Globalization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Entities;
using BrileRel.Sim.Staff;
using StaffPerson = BrileRel.Sim.Entities.Humanoid;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The dialog a member of staff uses to ask for more money, drawn from the original's own
/// <c>REQ12V</c> sheet and fonts. It shows the member's face, picture, name, wage, ability and
/// traits beside their complaint, with a button to grant and one to refuse.
/// </summary>
internal sealed class StaffRiseScreen
{
    /// <summary>The panel's footprint.</summary>
    public static readonly Point Size = new(362, 288);

    /// <summary>
    /// Whether the original's own dialog can be drawn here: the sheet must be there and the two
    /// original fonts beside it.
    /// </summary>
    /// <param name="host">The host whose graphics are consulted.</param>
    public static bool IsAvailable(IWindowHost host) =>
        host.Graphics is { } graphics &&
        graphics.Sheet("REQ12V", "MPALETTE", "QDATA") is not null &&
        graphics.Font("FONT01V", "MPALETTE") is not null &&
        graphics.Font("FONT00V", "MPALETTE") is not null;

    /// <summary>
    /// The length of the ability bar: the member's skill share of a thousand across forty
    /// pixels, rounded.
    /// </summary>
    public static int AbilityBar(StaffProfile profile) =>
        (int)Math.Floor(Math.Clamp((decimal)profile.Skill / 1000, 0, 1) * 40 + 0.5m);

    /// <summary>
    /// Paints the dialog: the sheet's panels, the two buttons with their pressed artwork, the
    /// member's face, picture, name, wage, ability and traits, and the complaint.
    /// </summary>
    /// <param name="batch">The screen's open batch.</param>
    /// <param name="host">Sprites, fonts, the cards and the staffing composites.</param>
    /// <param name="origin">Where the panel's top left lies in the drawing.</param>
    /// <param name="mouse">The pointer, for the two buttons' pressing artwork.</param>
    /// <param name="staff">The hired member the dialog answers to.</param>
    /// <param name="complaint">The line the member says before making their case.</param>
    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse, StaffPerson staff, string complaint)
    {
        // Draw relies on what IsAvailable checks: the sheet and both fonts are used without null
        // checks.
        OriginalGraphics graphics = host.Graphics;

        SpriteAtlas? sheet = graphics.Sheet("REQ12V", "MPALETTE", "QDATA");

        void Sprite(int sprite, int x, int y) => sheet.Draw(batch, sprite, origin.X + x, origin.Y + y);

        void Rect(int x, int y, int width, int height, Color colour) =>
            batch.Draw(graphics.Pixel, new Rectangle(origin.X + x, origin.Y + y, width, height), colour);

        TextRenderer? text = graphics.Font("FONT01V", "MPALETTE");

        TextRenderer? wrap = graphics.Font("FONT00V", "MPALETTE");

        StaffProfile profile = staff.Profile;

        Point local = new Point(mouse.X, mouse.Y) - origin;

        bool held = mouse.LeftButton == ButtonState.Pressed;

        // The left column is stacked from the top: 280, six copies of 281 ten pixels apart, then
        // 282, 283 and 284.
        Sprite(280, 0, 0);

        foreach (int row in new[] { 54, 64, 74, 84, 94, 104 })
        {
            Sprite(281, 0, row);
        }

        Sprite(282, 0, 114);

        Sprite(283, 0, 171);

        Sprite(284, 0, 214);

        // The frame under the face.
        Rect(96, 44, 72, 81, new Color(211, 255, 255));

        // The right column: 285, six copies of 286 every 28 pixels, then 287.
        Sprite(285, 180, 0);

        foreach (int row in new[] { 20, 48, 76, 104, 132, 160 })
        {
            Sprite(286, 180, row);
        }

        Sprite(287, 180, 188);

        // The two buttons, pressed while the press that began over them is held there.
        bool accepting = held && _pressed == "accept" && Accept.Contains(local);

        // A button looks pressed only while the press that began on it is still held and the
        // pointer is over it. Dragging off shows it raised again.
        Sprite(accepting ? 289 : 288, Accept.X, Accept.Y);

        bool declining = held && _pressed == "decline" && Decline.Contains(local);

        Sprite(declining ? 291 : 290, Decline.X, Decline.Y);

        // Only a doctor shows the trait and seniority rows; everyone else has them covered.
        if (profile.Class != StaffClass.Doctor)
        {
            // These blocks cover the trait and seniority areas for every class but Doctor, and
            // Tooltip gives no text there for them.
            Rect(10, 130, 160, 40, new Color(60, 174, 203));

            Rect(89, 198, 81, 45, new Color(60, 174, 203));
        }

        StaffFaces.Current?.Draw(batch, profile, origin + new Point(99, 47));

        Texture2D? card = host.CloseUp(staff.Id);

        if (card is not null)
        {
            // The picture over the left panel, cropped to its 71 by 75 rect.
            Rectangle source = new(0, 0, card.Width * 71 / 75, card.Height);

            // The source keeps the left card.Width × 71 / 75 columns, truncated, so a square
            // picture fills the 71 by 75 slot without stretching. A 150 by 150 card gives a 142 by
            // 150 source, which is halved both ways.
            batch.Draw(card, new Rectangle(origin.X + 16, origin.Y + 44, 71, 75), source, Color.White);
        }

        // The name.
        text!.Draw(batch, host.Texts?.Staff.FullName(profile) ?? "Staff", new Vector2(origin.X + 20, origin.Y + 20));

        // The wage.
        text.Draw(batch, string.Create(CultureInfo.InvariantCulture, $"${profile.Wage}"), new Vector2(origin.X + 60, origin.Y + 178));

        // The ability bar.
        for (int step = 0; step < AbilityBar(profile); step++)
        {
            // Skill 512 gives 0.512 × 40 + 0.5 = 20.98, so 20 steps. Skill 13 gives 1 step and
            // skill 12 gives none. Anything at or over 1000 gives the full 40. Each step is a
            // one-pixel sprite, placed from x 42 rightwards.
            Sprite(295, 42 + step, 230);
        }

        // A doctor's seniority marker and trait pictures.
        if (profile.Class == StaffClass.Doctor)
        {
            // The marker sits at x 98 for a junior, 120 for a regular doctor and 150 for a
            // consultant. Consultant is tested first, so it wins if both flags are set.
            Sprite(296, 98 + (profile.IsConsultant ? 52 : profile.IsJunior ? 0 : 22), 230);

            if (profile.IsSurgeon)
            {
                Sprite(292, 74, 133);
            }

            if (profile.IsPsychiatrist)
            {
                Sprite(293, 90, 139);
            }

            if (profile.IsResearcher)
            {
                Sprite(294, 120, 138);
            }
        }

        // The member's own words, above the buttons.
        int y = origin.Y + 20;

        // The complaint is wrapped to 140 pixels from x 200, one line height apart, in FONT00V.
        // The name and wage use FONT01V.
        foreach (string line in MapViewScreen.WrapToWidth(complaint, 140, t => wrap!.Measure(t).Item1))
        {
            wrap.Draw(batch, line, new Vector2(origin.X + 200, y));

            y += wrap.LineHeight;
        }
    }

    /// <summary>
    /// The handling of the press both buttons rest on: the mouse-down over the button is noted,
    /// and the answer is the button the press was let go on. Releasing somewhere else still
    /// forgets it, so nothing happens behind the player's back.
    /// </summary>
    public string? Clicked(Point local, MouseState mouse, MouseState previous)
    {
        // The two button rects meet at x 270 without overlapping, so at most one is hit.
        string? hit = Accept.Contains(local) ? "accept" : Decline.Contains(local) ? "decline" : null;

        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton == ButtonState.Released)
        {
            // A fresh press records the button under it, or null when it lands on neither, and so
            // replaces any earlier one.
            _pressed = hit;

            return null;
        }

        if (mouse.LeftButton == ButtonState.Released && previous.LeftButton == ButtonState.Pressed)
        {
            string? pressed = _pressed;

            _pressed = null;

            // Releasing on the other button or anywhere else returns null. So does a release with
            // no press noted here.
            return pressed is not null && pressed == hit ? pressed : null;
        }

        return null;
    }

    /// <summary>
    /// The tooltips of the buttons and of the parts of the dialog, by their hover zones.
    /// </summary>
    /// <param name="host">Tooltip texts.</param>
    /// <param name="local">The pointer, measured from the panel's top left.</param>
    /// <param name="profile">The member whose details the pointer is over.</param>
    /// <returns>The hovered part's tooltip, if any.</returns>
    public static string? Tooltip(IWindowHost host, Point local, StaffProfile profile)
    {
        string Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);

        bool doctor = profile.Class == StaffClass.Doctor;

        // Zones are tested in this order and the first hit wins, with the buttons first.
        if (Accept.Contains(local))
        {
            return Tip(236, "Pay the staff member the money they are asking for");
        }

        if (Decline.Contains(local))
        {
            return Tip(237, "Refuse to pay and sack them instead");
        }

        // The parts of the dialog, the doctor-only ones over the rows only a doctor shows.
        if (new Rectangle(14, 15, 155, 23).Contains(local))
        {
            return Tip(98, "Name of the staff member");
        }

        if (new Rectangle(96, 44, 72, 81).Contains(local))
        {
            return Tip(100, "Face of the staff member");
        }

        if (new Rectangle(14, 171, 154, 22).Contains(local))
        {
            return Tip(109, "Salary");
        }

        if (new Rectangle(12, 213, 77, 30).Contains(local))
        {
            return Tip(103, "Ability");
        }

        // Each doctor-only zone answers only where its row or trait is actually drawn.
        if (doctor && new Rectangle(89, 197, 79, 46).Contains(local))
        {
            return Tip(104, "Seniority");
        }

        if (doctor && profile.IsSurgeon && new Rectangle(72, 133, 15, 31).Contains(local))
        {
            return Tip(106, "Surgeon");
        }

        if (doctor && profile.IsPsychiatrist && new Rectangle(87, 133, 29, 31).Contains(local))
        {
            return Tip(107, "Psychiatrist");
        }

        if (doctor && profile.IsResearcher && new Rectangle(116, 133, 30, 31).Contains(local))
        {
            return Tip(108, "Researcher");
        }

        return doctor && new Rectangle(14, 132, 33, 34).Contains(local) ? Tip(105, "Skills") : null;
    }

    /// <summary>The grant button.</summary>
    private static readonly Rectangle Accept = new(180, 233, 90, 45);

    /// <summary>The refuse button.</summary>
    private static readonly Rectangle Decline = new(270, 233, 90, 45);

    /// <summary>The button the mouse began a press over, until it is let go.</summary>
    private string? _pressed;
}
