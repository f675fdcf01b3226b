/*
 * Checks the small rule-holding classes behind the fax machine, the adviser's speech queue and the
 * settings dialog layout. Fax numbers are checked as strings, adviser lines through the current
 * line, the queue count and the history, and the layout through the pixel sizes and positions that
 * Build returns.
 */
using BrileRel.Client.Ui;
using BrileRel.Client.Ui.Windows;
using BrileRel.Sim.Economy;

namespace BrileRel.Tests.Client;

/// <summary>The rules of the interface's own classes that the fax, the adviser and the settings dialogs rest on.</summary>
public sealed class UiRulesTests
{
    [Fact]
    public void TheFaxKnowsTheCheatAndGreetingNumbersAndNothingElse()
    {
        // Only these two exact numbers match; a different five-digit number returns None.
        Assert.Equal(FaxCode.Cheats, FaxCodes.Check("24328"));
        Assert.Equal(FaxCode.Hello, FaxCodes.Check("112"));
        Assert.Equal(FaxCode.None, FaxCodes.Check("12345"));
    }

    [Fact]
    public void AFaxNumberThatLandsInTheChallengeRangeTogglesTheSpawnRate()
    {
        // A number that is neither fixed code can still be classed as Toggle, and ToggleCheat then
        // maps it to a cheat kind and the engine-side toggle it switches.
        Assert.Equal(FaxCode.Toggle, FaxCodes.Check("768546"));
        // Value is read without a null check because the number was just classed as Toggle.
        var cheat = FaxCodes.ToggleCheat("768546")!.Value;
        Assert.Equal(CheatKind.ToggleSpawnRate, cheat.Kind);
        Assert.Equal(ToggleCheats.SpawnRate, cheat.Engine);
    }

    [Fact]
    public void TheAdviserQueuesLinesAndASwitchedOffAdviserSaysOnlyAnswersToClicks()
    {
        var adviser = new Adviser();
        // Lines said while another is showing wait in the queue, so after two calls "one" is
        // current and one line is queued.
        adviser.Say("one", 0);
        adviser.Say("two", 0);
        Assert.Equal(("one", 1), (adviser.Current, adviser.Queued));
        // Letting one full speech duration pass moves the queued line to current.
        adviser.Update(Adviser.SpeechMilliseconds);
        Assert.Equal("two", adviser.Current);

        // With the adviser cleared and switched off, an ordinary line is not shown, but a line
        // said with featureDisabled: false is shown anyway.
        adviser.DismissAll();
        adviser.IsEnabled = false;
        adviser.Say("hint", 0);
        Assert.Null(adviser.Current);
        adviser.Say("no money", 0, featureDisabled: false);
        Assert.Equal("no money", adviser.Current);
        // History holds every line that was shown, in order, and leaves out the suppressed hint.
        Assert.Equal(new[] { "one", "two", "no money" }, adviser.History);
    }

    [Fact]
    public void ASettingMarkedNewColumnStartsASecondColumnUnderTheTitle()
    {
        // Builds a setting whose only varying parts are its label and the new-column flag.
        DialogSetting Setting(string label, bool newColumn = false) => new(label, "On", _ => { }, NewColumn: newColumn);
        var (size, panels) = SettingsDialogLayout.Build("Title",
            [Setting("a"), Setting("b"), Setting("c", newColumn: true)], [new DialogNavButton("Back", () => { })]);

        // Expected width: 30 pixels of margin plus two 290-pixel columns, 30 + 580 = 610.
        Assert.Equal(30 + 2 * 290, size.X);
        DialogPanel c = panels.Single(panel => panel.Label == "c");
        // The setting c opens the second column: x = 15 + 290 = 305, and y = 45 puts it back at
        // the top row under the title instead of below b.
        Assert.Equal((15 + 290, 45), (c.Area.X, c.Area.Y));
        // One navigation button spans the dialog between its margins.
        Assert.Equal(size.X - 30, panels[^1].Area.Width);
    }

    [Fact]
    public void TheLastOfAnOddCountOfNavigationButtonsTakesTwoSlots()
    {
        var (_, panels) = SettingsDialogLayout.Build("Title", [],
            [new DialogNavButton("1", () => { }), new DialogNavButton("2", () => { }), new DialogNavButton("3", () => { })]);

        // Skip(1) passes over the first panel and leaves the three buttons; with 135-pixel slots
        // and 10 pixels between them, the third covers two slots, 2 * 135 + 10 = 280.
        Assert.Equal(new[] { 135, 135, 2 * 135 + 10 }, panels.Skip(1).Select(panel => panel.Area.Width));
    }
}
