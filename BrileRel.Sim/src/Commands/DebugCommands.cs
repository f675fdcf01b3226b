using BrileRel.Sim.Disasters;
using BrileRel.Sim.Economy;
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Commands
{
    /// <summary>
    /// A debug command that makes a rat come out of a rathole inside a view rectangle. Left, top, right and bottom are written as four
    /// signed thirty-two-bit integers.
    /// </summary>
    public sealed record MakeDebugRatCommand(int Left, int Top, int Right, int Bottom) : Command
    {
        /// <inheritdoc />
        public override CommandKind Kind => CommandKind.MakeDebugRat;

        /// <inheritdoc />
        public override void Execute(Simulation simulation, int player)
        {
            // A player number outside the hospital list is ignored, so a command naming a hospital
            // that does not exist changes nothing.
            if (player < 0 || player >= simulation.Hospitals.Count)
            {
                return;
            }
            Rats.MakeDebugRat(simulation, simulation.Hospitals[player], Left, Top, Right, Bottom);
        }

        /// <inheritdoc />
        protected override void WriteArguments(SimWriter writer)
        {
            // The rectangle is written left, top, right, bottom; reading it back must take the
            // four values in this same order.
            writer.WriteInt32(Left);
            writer.WriteInt32(Top);
            writer.WriteInt32(Right);
            writer.WriteInt32(Bottom);
        }
    }

    /// <summary>
    /// One cheat asked for, written as a single byte. It is carried out by <see cref="Cheats.Perform" />.
    /// </summary>
    public sealed record CheatCommand(CheatKind Cheat) : Command
    {
        /// <inheritdoc />
        public override CommandKind Kind => CommandKind.Cheat;

        /// <inheritdoc />
        public override void Execute(Simulation simulation, int player)
        {
            Cheats.Perform(simulation, player, Cheat);
        }

        /// <inheritdoc />
        protected override void WriteArguments(SimWriter writer)
        {
            // Every cheat number fits here, since the cheat kinds are bytes.
            writer.WriteByte((byte)Cheat);
        }
    }
}
