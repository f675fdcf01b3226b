/*
 * Lists the adviser's stored messages, each wrapped into rows with a Delete button on its first
 * row, then a Delete all button. Rows are yielded lazily from the history, and every button calls
 * back into the Adviser to remove entries.
 */
using System.Collections.Generic;
using System.Linq;
using BrileRel.Sim;

namespace BrileRel.Client.Ui.Windows;

// The adviser's earlier messages. Each message can be deleted on its own, or
// all of them at once.
internal sealed class AdviserHistoryWindow : UiWindow {
	public override bool UsesResizableLook => true;

	public override string Title => UiText.Get("brilerel.adviser_history.caption", "Adviser's messages");

	public override IEnumerable<WindowRow> Rows(IWindowHost host) {
		Adviser adviser = host.Adviser;
		// With no history, only the highlighted notice appears, with no Delete all button.
		if (adviser.History.Count == 0) {
			yield return WindowCell.Line(UiText.Get("brilerel.adviser_history.none", "The adviser has said nothing yet."), highlight: true);
			yield break;
		}

		for (int i = 0; i < adviser.History.Count; i++) {
			// The loop variable is copied so each Delete lambda keeps its own message's position.
			int index = i;
			IReadOnlyList<string> lines = BottomPanel.Wrap(adviser.History[i], 110);
			yield return WindowRow.Of(
				WindowCell.Button(UiText.Get("brilerel.adviser_history.delete", "Delete"),
					() => adviser.RemoveFromHistory(index), highlight: true).WithTooltip(UiText.Get("tooltip.adviser_history.delete_message", "Click to dismiss this message")),
				WindowCell.Line(lines[0]));
			// Continuation lines get an empty first cell so their text lines up under the first
			// line of the message.
			foreach (string more in lines.Skip(1))
				yield return WindowRow.Of(new WindowCell(string.Empty), WindowCell.Line(more));
		}

		yield return WindowRow.Gap;
		yield return WindowRow.Of(
			WindowCell.Button(UiText.Get("brilerel.adviser_history.delete_all", "Delete all"),
				adviser.ClearHistory, highlight: true).WithTooltip(UiText.Get("tooltip.adviser_history.header.delete_message", "Click to delete all messages")));
	}
}
