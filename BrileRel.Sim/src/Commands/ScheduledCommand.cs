using BrileRel.Sim.Serialization;
namespace BrileRel.Sim.Commands;
/// <summary>A command stamped with the tick at which it will execute and the sequence at which it
/// will execute within the tick.</summary>
/// <param name="Tick">The simulation tick <paramref name="Command" /> will be executed.</param>
/// <param name="Sequence">The position of <paramref name="Command" /> within <paramref name="Tick" />.</param>
/// <param name="Player">The player who will execute <paramref name="Command" />.</param>
/// <param name="Command">The command.</param>
public sealed record ScheduledCommand(
	long Tick,
	long Sequence,
	int Player,
	Command Command)
{
	/// <summary>Writes this instance to a stream.</summary>
	/// <param name="writer">The writer.</param>
	public void Write(SimWriter writer)
	{
		// Fields are written as Tick, Sequence, Player, then the command. Read consumes them in
		// that order, since C# evaluates arguments left to right, so both sides must change
		// together or every later field is misread.
		writer.WriteInt64(Tick);
		writer.WriteInt64(Sequence);
		writer.WriteInt32(Player);
		Command.Write(writer);
	}
	/// <summary>Reads a command from <paramref name="reader" />.</summary>
	/// <param name="reader">The reader.</param>
	/// <returns>A new command.</returns>
	public static ScheduledCommand Read(SimReader reader) =>
		new(reader.ReadInt64(),
			reader.ReadInt64(),
			reader.ReadInt32(),
			Command.Read(reader));
}
