using BrileRel.Content;
using BrileRel.Sim;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Staff;

namespace BrileRel.Client.Ui;
/// <summary>The tutorial's chapters 1-4, as a machine watching the same things
/// the player does.
///
/// A step advances on facts, not on "Next": a window opening, a desk placed,
/// a room built, a member of staff hired. Reaching chapter 5 ends the
/// tutorial.</summary>
internal sealed class Tutorial {
    /// <summary>
    /// The adviser speaks each step's text and stays up until the next step or the end.
    /// </summary>
    private readonly Adviser _adviser;
    private readonly Func<OriginalTexts?> _texts;
    private readonly Action _finished;
    /// <summary>How many updates a step waits with nothing in hand before it
    /// falls back to an earlier step.</summary>
    private const int GraceFrames = 90;
    /// <summary>
    /// Counts updates with nothing in hand; every transition, and anything in hand, sets it back to
    /// zero.
    /// </summary>
    private int _grace;
    /// <summary>
    /// The previous update's view; a count above it means a desk was just placed, staff hired or an
    /// office opened.
    /// </summary>
    private TutorialView _last = new();

    public Tutorial(Adviser adviser, Func<OriginalTexts?> texts, Action finished)
    {
        _adviser = adviser;
        _texts = texts;
        _finished = finished;
    }

    /// <summary>The tutorial now running, if any.</summary>
    public static Tutorial? Current { get; set; }

    /// <summary>Whether the running step wants `key` lit, blinking on and off
    /// every 300 ms.</summary>
    public static bool Lit(string key)
        => (Current?.Blinks(key) ?? false) && (Environment.TickCount64 / 300) % 2 == 0;

    /// <summary>The text of each step: the id of its localised string
    /// (section 11) and the English text used when none is loaded.</summary>
    internal static (int Start, string Text)? Entry(int chapter, int phase)
    {
        return (chapter, phase) switch {
            (1, 1) => (30, "First, your hospital needs a Reception Desk. Select one from the Corridor Equipment menu."),
            (1, 2) => (41, "Click Buy on the Reception Desk's line to get one."),
            (1, 4) => (42, "Click the right mouse-button to rotate the Desk and place it down in your hospital with the left mouse button."),
            (1, 5) => (47, "The Reception Desk is greyed out because it's in an invalid position. Try moving or rotating it."),
            (2, 1) => (31, "You will also need a Receptionist to deal with your Patients."),
            (2, 2) => (34, "Click on Receptionists to see those currently available for work."),
            (2, 5) => (35, "Decide which Receptionist has a good ability and fair wage and then click Hire to employ her."),
            (2, 6) => (37, "Move the Receptionist and place her anywhere. Cleverly, she'll make her way to the desk."),
            (2, 7) => (61, "You can't place your Receptionist there."),
            (3, 1) => (33, "To start diagnosing your patient's diseases you must build a GP's Office."),
            (3, 3) => (45, "Click on the GP's Office to select it."),
            (3, 4) => (48, "Click and hold the left mouse button while you drag out your room to size."),
            (3, 5) => (52, "This blueprint is invalid - the red areas indicate where you have overlapped another room or the hospital walls."),
            (3, 6) => (53, "This room blueprint is red because it's too small. Drag it out further to make it bigger."),
            (3, 7) => (62, "The Blueprint is too small and in an invalid place."),
            (3, 8) => (57, "The blueprint is now big enough. You can still move it or change its size if you want."),
            (3, 9) => (49, "Move the mouse around the blueprint walls to put the door where you want it."),
            (3, 10) => (54, "You've tried to place the door in an invalid position. Try somewhere else on the blueprint walls."),
            (3, 11) => (50, "Place windows in the same way as the door. Your staff are happier when they've got something to look out of."),
            (3, 12) => (55, "This window is in an invalid position. Try placing it somewhere else on the walls."),
            (3, 13) => (51, "Right-click to rotate room items, and left-click to place them."),
            (3, 14) => (56, "This item is in an invalid position. Please either place it somewhere else, or rotate it to make it fit."),
            (3, 15) => (59, "Click Confirm to open your room for business, or Esc to go back a step."),
            (3, 16) => (64, "The Help box tells you all about that nice GP's Office you've just built."),
            (4, 1) => (32, "You need a Doctor to diagnose and treat the sickly folk."),
            (4, 2) => (36, "Click on Doctors to have a look at the Doctors available to hire."),
            (4, 3) => (46, "Have a good look at the abilities of each Doctor before choosing one."),
            (4, 4) => (40, "Place the Doctor anywhere in the hospital. He'll head off to the GP's Office once there's someone to diagnose."),
            (4, 5) => (60, "You can't put the Doctor there."),
            _ => null,
        };
    }

    public void Start(TutorialView view)
    {
        _last = view;
        Chapter = 1;
        Phase = 0;
        // Phase 0 exists only so this Step matches and speaks chapter 1's first text.
        Step(1, [0], 1);
    }

    /// <summary>Repeats the running step's advice.</summary>
    public void SayAgain()
    {
        if (!IsActive) return;
        var text = Text(Chapter, Phase);
        if (text is not null) _adviser.SayAndStay(text, Environment.TickCount64);
    }

    /// <summary>Whether the running step wants `key` lit, in the words the
    /// screen uses for it (tooltip keys, staff classes).</summary>
    public bool Blinks(string key) => (Chapter, Phase, key) switch {
        (1, 1, "corridor") or (1, 2, "buy:reception_desk")
            or (2, 1, "hire") or (2, 2, "staff:Receptionist") or (2, 5, "hire-button")
            or (4, 1, "hire") or (4, 2, "staff:Doctor") or (4, 3, "hire-button")
            or (3, 1, "build") or (3, 3, "room:gp") or (3, 15, "confirm")
            or (3, 16, "information") => true,
        _ => false,
    };

    /// <summary>Chapter 1: open the corridor equipment, buy a reception desk
    /// and place it.</summary>
    private void ReceptionDesk(TutorialView view)
    {
        switch (Phase) {
        case 1:
            if (view.CorridorWindowOpen) Step(1, [1], 2);
            break;
        case 2:
            if (view.ReceptionDeskValid is not null) Step(1, [2], 4);
            else if (!view.CorridorWindowOpen) Step(1, [2], 1);
            break;
        case 4 or 5:
            // A desk count above last update's means one was just placed, which ends the chapter.
            if (view.ReceptionDesks > _last.ReceptionDesks) Step(1, [4, 5], 0, next: true);
            else if (view.ReceptionDeskValid is null) { if (GivenUp()) Step(1, [4, 5], 1); }
            else Step(1, [view.ReceptionDeskValid.Value ? 5 : 4],
                      view.ReceptionDeskValid.Value ? 4 : 5);
            break;
        }
    }

    /// <summary>Chapters 2 and 4: open the hire window, pick the class, hire
    /// one and place them.</summary>
    private void HireStaff(TutorialView view, StaffClass staffClass, bool hired)
    {
        int chapter = Chapter;
        // The hire-button phase is 5 in chapter 2 and 3 in chapter 4; the two after it place the
        // hire and warn of an invalid spot, e.g. chapter 2: 5, 6, 7.
        int hireButton = chapter == 2 ? 5 : 3;
        int placing = hireButton + 1;
        // Order matters: the placing phases are checked before the earlier ones, so a closed hire
        // window can't pull a hire in hand back to phase 1.
        if (Phase == 1 && view.HireWindowOpen) Step(chapter, [1], 2);
        else if (Phase >= placing && hired) Step(chapter, [placing, placing + 1], 0, next: true);
        else if (Phase >= placing)
        {
            // Nothing in hand: back to the chapter's start, but only once the grace is up.
            if (view.HiringClass is null) { if (GivenUp()) Step(chapter, [placing, placing + 1], 1); }
            else Step(chapter, view.HiringValid ? [placing + 1] : [placing],
                      view.HiringValid ? placing : placing + 1);
        }
        else if (Phase >= 2 && view.HiringClass == staffClass) Step(chapter, [hireButton], placing);
        else if (Phase >= 2 && !view.HireWindowOpen) Step(chapter, [2, hireButton], 1);
        else if (Phase == 2 && view.HireCategory == staffClass) Step(chapter, [2], hireButton);
        else if (Phase == hireButton && view.HireCategory != staffClass) Step(chapter, [hireButton], 2);
    }

    private void GpOffice(TutorialView view)
    {
        switch (Phase) {
        case 1:
            if (view.RoomListOpen) Step(3, [1], 3);
            break;
        case 3:
            if (view.BuildStage == TutorialBuildStage.Blueprint && view.BuildRoomType == "gp") Step(3, [3], 4);
            else if (!view.RoomListOpen) Step(3, [3], 1);
            break;
        case 16: // closing the help box ends chapter 3
            if (!view.InformationWindowOpen) Step(3, [16], 0, next: true);
            break;
        }
        // Case 3 may have just moved to phase 4, so the build checks below run in the same update.
        if (Phase is < 4 or > 15) return;
        if (view.ActiveGpOffices > _last.ActiveGpOffices)
        {
            // The office is built: with the help box open the chapter's last
            // step waits for it to close, otherwise the chapter is done.
            if (view.InformationWindowOpen) Step(3, [Phase], 16);
            else Step(3, [Phase], 0, next: true);
            return;
        }
        if (view.BuildStage == TutorialBuildStage.None || view.BuildRoomType != "gp")
        {
            // Another room being built goes straight back to the start of the
            // chapter; nothing being built does so only once the grace is up.
            if (view.BuildStage == TutorialBuildStage.None && !GivenUp()) return;
            Step(3, [Phase], 1);
            return;
        }
        var stage = view.BuildStage;
        // Each build state maps to one phase; a mismatch moves there from any phase between 4 and
        // 15.
        int phase = stage switch {
            TutorialBuildStage.Blueprint => view.Blueprint switch {
                TutorialBlueprint.Invalid => 5,
                TutorialBlueprint.TooSmall => 6,
                TutorialBlueprint.TooSmallAndInvalid => 7,
                TutorialBlueprint.Fine => 8,
                _ => 4,
            },
            TutorialBuildStage.Door => view.PlacementValid == false ? 10 : 9,
            TutorialBuildStage.Windows => view.PlacementValid == false ? 12 : 11,
            _ => view.MissingObjects != 0 ? (view.PlacementValid == false ? 14 : 13) : 15,
        };
        if (phase != Phase) Step(3, [Phase], phase);
    }

    /// <summary>
    /// Counts each call; true from the 91st call on, and stays true until something resets the
    /// count.
    /// </summary>
    private bool GivenUp() => ++_grace > GraceFrames;

    public int Chapter { get; private set; }
    public int Phase { get; private set; }
    public bool IsActive => Chapter != 0;

    public void Update(TutorialView view)
    {
        // Inactive, the view is still recorded, so counts later compare against the latest state.
        if (!IsActive) { _last = view; return; }
        // A desk, a hire or a build in hand keeps the grace from running out.
        if (view.ReceptionDeskValid is not null || view.HiringClass is not null
            || view.BuildStage != TutorialBuildStage.None)
            _grace = 0;
        switch (Chapter) {
        case 1: ReceptionDesk(view); break;
        case 2: HireStaff(view, StaffClass.Receptionist, view.Receptionists > _last.Receptionists); break;
        case 3: GpOffice(view); break;
        case 4: HireStaff(view, StaffClass.Doctor, view.Doctors > _last.Doctors); break;
        }
        _last = view;
    }

    private void Step(int chapter, int[] from, int to, bool next = false)
    {
        // Fires only from the listed phases of the running chapter, so rules run every update do
        // nothing when the target is already current.
        if (Chapter != chapter || !from.Contains(Phase)) return;
        _grace = 0;
        // With next the following chapter starts at phase 1 and to is ignored.
        if (next) { Chapter++; Phase = 1; } else Phase = to;
        if (Chapter == 5) {
            // The lesson is over: the adviser steps back.
            _adviser.EndStayUp();
            Chapter = 0;
            Phase = 0;
            _finished();
            return;
        }
        // A step with no entry in Entry silences the adviser instead of speaking.
        var text = Text(Chapter, Phase);
        if (text is not null) _adviser.SayAndStay(text, Environment.TickCount64);
        else _adviser.EndStayUp();
    }

    /// <summary>The localised text of a step when the scenario ships one,
    /// otherwise the English text.</summary>
    private string? Text(int chapter, int phase)
        => Entry(chapter, phase) is { } entry
            ? _texts()?.String(11, entry.Start) ?? entry.Text
            : null;
}
