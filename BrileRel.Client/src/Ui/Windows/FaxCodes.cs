using BrileRel.Client.Rendering;
using BrileRel.Client.Ui.Windows;
using BrileRel.Content;
using BrileRel.Sim.Economy;
using System;

namespace BrileRel.Client.Ui.Windows;
/// <summary>The codes the player can type on a fax: the fixed cheat and greeting numbers, and the on-off cheats found by a formula worked on the typed number.</summary>
internal static class FaxCodes {
	/// <summary>The on-off cheats: the range the formula must land in, what they switch and what they say on and off.</summary>
	private static readonly (double Low, double High, CheatKind Kind, ToggleCheats Engine, string OnText, string OffText)[] Toggles = [
		(27868.3, 27868.4, CheatKind.ToggleSpawnRate, ToggleCheats.SpawnRate, "Marlowe's challenge activated! Good luck in the coming months...", "Marlowe's challenge deactivated. Everything will be back to normal soon."),
		(185.5, 185.6, CheatKind.ToggleNoRest, ToggleCheats.NoRest, "Oh no! It appears your staff have consumed too much caffeine and no longer feel a need to rest.", "Phew! Looks like that buzz finally wore off. Your staff will now rest properly."),
		(200.5, 200.6, CheatKind.ToggleQueueJump, ToggleCheats.QueueJump, "Your patients know how to queue. They let nearly dead patients go to the front of the line.", "People have turned selfish and are no longer letting nearly dead patients jump the queues."),
		(301.5, 301.6, CheatKind.ToggleSuperDoctor, ToggleCheats.SuperDoctor, "A superb medical school has recommended you to their graduates! Check the staff for hire.", "The medical school chief no longer recommends you to their graduates.")];

	/// <summary>What the code typed on a fax stands for: the cheat list, a greeting, an on-off cheat, or nothing known.</summary>
	public static FaxCode Check(string code) => code switch
	{
		"24328" => FaxCode.Cheats,
		"112" => FaxCode.Hello,
		_ when ToggleCheat(code) is not null => FaxCode.Toggle,
		_ => FaxCode.None
	};

	/// <summary>The on-off cheat the typed number selects, with what it switches and what it says as it goes on or off, or null when it selects none.</summary>
	public static (CheatKind Kind, ToggleCheats Engine, string OnText, string OffText)? ToggleCheat(string code)
	{
		// NumberStyles.None accepts only digits, so a sign, space or decimal point fails the parse
		// and leaves money at 0. The formula turns 0 into 0, which lies in no range. Typed "12345"
		// scales to 0.12345.
		double money = double.TryParse(code, System.Globalization.NumberStyles.None,
			System.Globalization.CultureInfo.InvariantCulture, out var typed) ? typed / 1E5 : 0;
		// The typed number, scaled down, is run through the formula whose result picks the cheat.
		var copy = Math.Abs(((Math.Pow(money, 5.00001) - Math.Pow(money, 5)) * 1E5) - Math.Pow(money, 5));
		// Each range is open at both ends and none overlap, so the first hit is the only one.
		foreach (var toggle in Toggles)
			if (toggle.Low < copy && toggle.High > copy)
				return (toggle.Kind, toggle.Engine, toggle.OnText, toggle.OffText);
		// Also reached for any code that is not all digits.
		return null;
	}
}
