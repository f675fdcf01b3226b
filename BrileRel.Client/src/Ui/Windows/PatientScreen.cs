/*
 * Draws one patient's panel and turns mouse input on it into window changes and simulation
 * commands. Draw assumes the sprite sheet and font that IsAvailable checks for are present. Shown
 * decides which of the casebook, home and guess buttons exist, and both drawing and hit-testing
 * use it, so a hidden button can neither be seen nor clicked. A left press stores the button key
 * in _pressed, and the release acts only if the mouse is still over that same key. Toggling
 * history switches the lower area between the health graph and the treatment list.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using BrileRel.Client.Maps;
using BrileRel.Client.Rendering;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Entities;
using BrileRel.Sim.People;

namespace BrileRel.Client.Ui.Windows;

/// <summary>
/// The patient panel. One instance per patient window; it draws the patient's bars, health graph or treatment history,
/// and the buttons whose visibility depends on the hospital's copy of the case.
/// </summary>
internal sealed class PatientScreen
{
    public static readonly Point Size = new(191, 310);
    private static readonly Color Blanker = new(113, 117, 170);
    /// <summary>
    /// Serves both as the hit area of the history toggle and as the area painted light grey while
    /// the treatment list is shown.
    /// </summary>
    private static readonly Rectangle History = new(36, 22, 99, 88);
    private static readonly Rectangle Close = new(147, 21, 24, 24);
    private static readonly Rectangle Queue = new(146, 80, 25, 31);
    private static readonly Rectangle Casebook = new(131, 168, 38, 38);
    private static readonly Rectangle Home = new(109, 219, 60, 60);
    private static readonly Rectangle Guess = new(131, 119, 38, 38);

    /// <summary>
    /// Used only to fetch the close-up texture for this patient.
    /// </summary>
    private int _patientId;
    /// <summary>
    /// False shows the health graph and true shows the treatment history; the history button flips
    /// it.
    /// </summary>
    private bool _history;
    /// <summary>
    /// Key of the button under the mouse when the left button went down, or null; held and release
    /// handling compare against it.
    /// </summary>
    private string? _pressed;
    /// <param name="patientId">The humanoid's id.</param>
    public PatientScreen(int patientId)
    {
        _patientId = patientId;
    }

    /// <summary>
    /// Draw takes the sheet and font with null-forgiving operators, so this must be true before the
    /// panel is drawn.
    /// </summary>
    public static bool IsAvailable(IWindowHost host)
    {
        OriginalGraphics? graphics = host.Graphics;
        return graphics is not null
            && graphics.Sheet("REQ02V", "MPALETTE", "QDATA", true) is not null
            && graphics.Font("FONT74V", "MPALETTE") is not null;
    }

    /// <summary>
    /// The round viewing part, to a pixel. Following the patient and summoning the next one both act on this.
    /// </summary>
    public static bool InViewCircle(Point local) => (local.X - 55) * (local.X - 55) + (local.Y - 254) * (local.Y - 254) < 1521;

    /// <summary>
    /// The health graph's points: the samples are spread over <paramref name="size"/> slots along 76 pixels from x 58,
    /// right-aligned, with full health at y 27 and none at y 97.
    /// </summary>
    public static List<Vector2> GraphPoints(IReadOnlyList<decimal> history, int size)
    {
        // Returns an empty list for a non-positive size so no step is computed from it.
        List<Vector2> points = new();
        if (size <= 0)
        {
            return points;
        }

        float step = 76f / size;
        for (int i = 0; i < history.Count; i++)
        {
            // Samples are right-aligned. With size 20 the step is 3.8, so with 5 samples the first
            // lands in slot 15 at x 115 and the last in slot 19 at x 130.2. A fraction of 0.5
            // gives y 27 + 35 = 62.
            points.Add(new Vector2(58f + (size - history.Count + i) * step, 27f + (1f - (float)history[i]) * 70f));
        }

        return points;
    }

    public void Draw(SpriteBatch batch, IWindowHost host, Point origin, MouseState mouse, Humanoid humanoid, PatientBehaviour patient)
    {
        OriginalGraphics graphics = host.Graphics!;
        SpriteAtlas sheet = graphics.Sheet("REQ02V", "MPALETTE", "QDATA", true)!;
        Texture2D? closeUp = host.CloseUp(_patientId);
        TextRenderer font = graphics.Font("FONT74V", "MPALETTE")!;

        // Mouse position in panel coordinates, which is how every rectangle in this class is
        // expressed.
        Point local = new Point(mouse.X, mouse.Y) - origin;
        bool held = mouse.LeftButton == ButtonState.Pressed;
        void Blank(Rectangle area, Color colour) => batch.Draw(graphics.Pixel, new Rectangle(origin + area.Location, area.Size), colour);
        // The pressed sprite is the next index, sprite + 1. It shows only while left is held, this
        // key was the one pressed, and the mouse is still inside the area.
        void ShowButton(string key, Rectangle area, int sprite, bool shown, Rectangle blanker)
        {
            // A hidden button is blanked out rather than drawn.
            if (shown)
            {
                Put(held && _pressed == key && area.Contains(local) ? sprite + 1 : sprite, area.X, area.Y);
            }
            else
            {
                Blank(blanker, Blanker);
            }
        }

        void Put(int sprite, int x, int y) => sheet.Draw(batch, sprite, origin.X + x, origin.Y + y, Color.White);
        // The close-up is drawn before the frame sprites so that the frame overlaps its edges.
        // With no texture the frame is drawn alone.
        if (closeUp is not null)
        {
            batch.Draw(closeUp, new Rectangle(origin.X + 17, origin.Y + 216, 75, 76), Color.White);
        }

        Put(320, 15, 0);   // the frame

        Put(321, 15, 61);

        // The grey fill is drawn after piece 321 and before 322, so later sprites can still
        // overlap it.
        if (_history)
        {
            Blank(History, new Color(223, 223, 223));
        }

        Put(322, 15, 126);

        Put(323, 0, 201);

        Put(324, 0, 254);
        // Close and queue are always shown, so they swap between sprites directly instead of using
        // ShowButton.
        if (held && _pressed == "close" && Close.Contains(local))
        {
            Put(326, Close.X, Close.Y);
        }
        else
        {
            Put(325, Close.X, Close.Y);
        }

        if (held && _pressed == "queue" && Queue.Contains(local))
        {
            Put(412, Queue.X, Queue.Y);
        }
        else
        {
            Put(411, Queue.X, Queue.Y);
        }

        (bool casebook, bool home, bool guess) = Shown(host, patient);
        ShowButton("casebook", Casebook, 329, casebook, new Rectangle(129, 166, 45, 45));
        ShowButton("home", Home, 331, home, new Rectangle(107, 217, 67, 67));
        ShowButton("guess", Guess, 413, guess, new Rectangle(129, 117, 45, 45));

        // happiness 126, thirst 154, warmth 183, the three bars
        foreach ((int fill, decimal level, int y) in new[]
        {
            (348, humanoid.Happiness, 126),
            (351, 1m - patient.Thirst, 154),
            (349, humanoid.Warmth, 183),
        })
        {
            // Each bar is built from single-pixel-wide columns starting at x 58, one for each unit
            // StaffScreen.Bar returns. Thirst is inverted first, so a full bar means no thirst.
            for (int i = 0; i < StaffScreen.Bar(level); i++)
            {
                Put(fill, 58 + i, y);
            }
        }

        if (_history)
        {
            // The treatment history: the room that was used or the drug that was given, wrapped to 95 pixels, capitalised.
            int y = 25;
            foreach (TreatmentHistoryEntry entry in patient.TreatmentHistory)
            {
                // Room entries are named from the simulation content. Other entries use the
                // disease text if texts are loaded and fall back to the raw id.
                string name = entry.Kind == TreatmentHistoryKind.Room
                    ? UiText.RoomName(host.Simulation.Content, entry.Id)
                    : (host.Texts?.DiseaseName(entry.Id) ?? entry.Id);
                foreach (string line in MapViewScreen.WrapToWidth(name.ToUpperInvariant(), 95, t => font.Measure(t).Width))
                {
                    font.Draw(batch, line, new Vector2(origin.X + 40, origin.Y + y));
                    y += font.LineHeight;
                }
            }
        }
        else
        {
            // The health graph, coloured 200, 55, 30, twenty slots, health over 1000.
            List<decimal> healthFractions = new();
            // Raw health is out of 1000, so a reading of 750 becomes 0.75 and plots at y 44.5.
            healthFractions.AddRange(patient.HealthHistory.Select(health => (decimal)health / 1000m));
            List<Vector2> points = GraphPoints(healthFractions, PatientBehaviour.HealthHistorySize);
            // Each segment joins a point to the one before it, so one sample draws nothing.
            for (int i = 1; i < points.Count; i++)
            {
                Vector2 @from = origin.ToVector2() + points[i - 1];
                Vector2 delta = origin.ToVector2() + points[i] - @from;
                // The one-pixel texture is stretched to the segment's length and to 2 pixels high,
                // then rotated by the segment's angle. The 0.5 origin centres its thickness on the
                // line.
                batch.Draw(graphics.Pixel, @from, null, new Color(200, 55, 30), MathF.Atan2(delta.Y, delta.X), new Vector2(0, 0.5f), new Vector2(delta.Length(), 2), SpriteEffects.None, 0);
            }
        }
    }

    /// <summary>
    /// The panel's mouse. Left on a button presses it; held left on the viewing part follows the patient; right over the
    /// viewing part summons the next patient.
    /// </summary>
    public void Mouse(IWindowHost host, UiWindow window, Point local, MouseState mouse, MouseState previous, Humanoid humanoid, PatientBehaviour patient)
    {
        // Acts only on the frame the right button goes down, so holding it does not skip through
        // patients.
        if (mouse.RightButton == ButtonState.Pressed && previous.RightButton != ButtonState.Pressed && InViewCircle(local))
        {
            // The next of this hospital's patients in id order after the one looked at, or the first such when there is none.
            List<Humanoid> set = host.Simulation.Entities.OfType<Humanoid>()
                .Where(h => h.Behaviour is PatientBehaviour p && p.Phase != PatientPhase.Dying && h.HospitalPlayer == host.Player && !h.IsDespawning)
                .OrderBy(h => h.Id)
                .ToList();
            // Wraps around. With patient ids 3, 7 and 12 and patient 12 shown, no id is greater,
            // so patient 3 opens. If this patient is the only one, nothing changes.
            Humanoid? next = set.FirstOrDefault(h => h.Id > humanoid.Id) ?? set.FirstOrDefault();
            if (next is not null && next.Id != humanoid.Id)
            {
                host.Close(window);
                host.Open(new PatientWindow(next.Id));
            }

            // Returns even when nothing opened, so a right click never reaches the left-button
            // handling.
            return;
        }

        string? button = ButtonAt(host, local, patient);
        if (mouse.LeftButton == ButtonState.Pressed && previous.LeftButton != ButtonState.Pressed)
        {
            // Recorded even when null, so a press on empty space clears any earlier key.
            _pressed = button;
        }
        else if (mouse.LeftButton == ButtonState.Pressed)
        {
            // held left on the viewing part, and only there, follows the patient
            if (_pressed == "circle" && InViewCircle(local))
            {
                host.CenterOn(humanoid.Tile);
            }
        }
        else if (previous.LeftButton == ButtonState.Pressed)
        {
            string? pressed = _pressed;
            // Cleared before the action runs, so dragging off a button and releasing does nothing
            // and leaves no stale key.
            _pressed = null;
            if (pressed is null || pressed != button)
            {
                return;
            }

            switch (pressed)
            {
                case "close":
                    host.PlaySound("no4.wav");
                    host.Close(window);
                    break;
                case "history":
                    host.PlaySound("selectx.wav");
                    _history = !_history;
                    break;
                case "queue":
                    // Opens only when the patient's target has a queue; otherwise the error sound
                    // plays and no window opens.
                    if (QueueWindow.QueueOf(host.Simulation, patient.TargetId) is not null)
                    {
                        host.PlaySound("selectx.wav");
                        host.Open(new QueueWindow(patient.TargetId));
                    }
                    else
                    {
                        host.PlaySound("wrong2.wav");
                    }

                    break;
                case "casebook":
                    host.PlaySound("selectx.wav");
                    // The disease is stored before the casebook window opens, presumably so that
                    // window can start at its entry.
                    CasebookScreen.Remember(patient.DiseaseId);
                    host.Open(new CasebookWindow());
                    break;
                case "home":
                    // GoHome checks visibility again, so a patient who started dying between press
                    // and release is not sent home.
                    GoHome(host, window, humanoid);
                    break;
                case "guess":
                    host.PlaySound("selectx.wav");
                    host.Submit(new GuessPatientCureCommand(humanoid.Id));
                    break;
            }
        }
    }

    /// <summary>
    /// The tooltip for the button or bar under the mouse.
    /// </summary>
    public string? Tooltip(IWindowHost host, Point local, PatientBehaviour patient)
    {
        string? Tip(int index, string fallback) => OriginalTooltips.Get(host, index, fallback);

        // When no button is under the mouse, the three bar rows are tested from top to bottom.
        // Areas outside them give no tooltip.
        return ButtonAt(host, local, patient) switch
        {
            "close" => Tip(88, "Close this window"),
            "history" => Tip(89, "Click to show the health graph or the treatment history"),
            "queue" => Tip(97, "Show the queue the patient is in"),
            "casebook" => Tip(93, "Show the casebook entry for this disease"),
            "home" => Tip(94, "Send the patient home"),
            "guess" => Tip(96, "Stop diagnosing and guess the cure"),
            "circle" => Tip(95, "Left click to follow the patient, right click to go on to the next"),
            _ => new Rectangle(33, 117, 91, 24).Contains(local) ? Tip(90, "Happiness")
                : new Rectangle(33, 141, 91, 28).Contains(local) ? Tip(91, "Thirst")
                : new Rectangle(33, 169, 91, 34).Contains(local) ? Tip(92, "Warmth")
                : null,
        };
    }

    /// <summary>
    /// Sends the patient home: sack.wav, the command, and this window closed; never for a patient who is dying.
    /// </summary>
    public static void GoHome(IWindowHost host, UiWindow window, Humanoid humanoid)
    {
        // Rechecking Shown here keeps dying patients from being sent home, whoever calls this.
        if (humanoid.Behaviour is PatientBehaviour patient && Shown(host, patient).Home)
        {
            host.PlaySound("sack.wav");
            host.Submit(new SendPatientHomeCommand(humanoid.Id));
            host.Close(window);
        }
    }

    private static (bool Casebook, bool Home, bool Guess) Shown(IWindowHost host, PatientBehaviour patient)
    {
        Hospital hospital = host.Simulation.Hospitals[host.Player];
        // Casebook needs the patient to have a disease and this hospital's case for it to be
        // discovered.
        bool known = patient.Disease is { } disease && hospital.PeekCase(disease, host.Simulation.Rules.Diseases).Discovered;
        // A patient counts as dying in the dying phase or at any non-zero dying stage.
        bool dying = patient.Phase == PatientPhase.Dying || patient.DyingStage != 0;
        // Guess appears only part way through diagnosis, with progress above zero, not yet
        // diagnosed and not dying.
        return (patient.IsDiagnosed && known, !dying, !dying && !patient.IsDiagnosed && patient.DiagnosisProgress > 0);
    }

    /// <summary>
    /// The button under the mouse, counting only the buttons currently shown.
    /// </summary>
    private string? ButtonAt(IWindowHost host, Point local, PatientBehaviour patient)
    {
        (bool casebook, bool home, bool guess) = Shown(host, patient);
        if (Close.Contains(local))
        {
            return "close";
        }

        if (Queue.Contains(local))
        {
            return "queue";
        }

        // Hidden buttons are skipped, so a click where one would be falls through to the later
        // checks.
        if (casebook && Casebook.Contains(local))
        {
            return "casebook";
        }

        if (home && Home.Contains(local))
        {
            return "home";
        }

        if (guess && Guess.Contains(local))
        {
            return "guess";
        }

        if (History.Contains(local))
        {
            return "history";
        }

        // The circle is tested last, so it applies only where no button rectangle matched.
        return InViewCircle(local) ? "circle" : null;
    }
}
