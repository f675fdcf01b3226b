using BrileRel.Content;
using BrileRel.Sim;

namespace BrileRel.Net.Lockstep;

/// <summary>A scenario the host's lobby offers for player 1 to begin the game on.</summary>
/// <param name="Name">The file's name, which player 1 refers to it by.</param>
/// <param name="Start">A fresh simulation of the level, at its beginning.</param>
public sealed record LobbyLevel(string Name, Func<Simulation> Start);
