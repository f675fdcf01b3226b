using System;
using System.Collections.Generic;
using System.Linq;

namespace BrileRel.Net.Protocol;

/// <summary>Shared: the host broadcasts how fast the game runs.</summary>
public sealed record SpeedMessage(Content.Interface.GameSpeed Speed, int Player) : Message;

/// <summary>Client -> server: say something.</summary>
public sealed record ChatRequestMessage(string Text) : Message;

/// <summary>Shared: somebody said something.</summary>
public sealed record ChatMessage(int Player, string Name, string Text) : Message;

/// <summary>One of the players in the room.</summary>
public sealed record PlayerInfo(int Player, string Name);

/// <summary>Shared: who is here, so the lobby can list them.</summary>
public sealed record PlayersMessage(IReadOnlyList<PlayerInfo> Players) : Message
{
    /// <summary>
    /// Records compare list members by reference by default, so two messages with equal player
    /// lists would differ; this compares the entries in order instead.
    /// </summary>
    public bool Equals(PlayersMessage? other) =>
        other is not null && Players.SequenceEqual(other.Players);

    /// <summary>
    /// Equal lists always have equal counts, so hashing on the count keeps equal messages hashing
    /// alike.
    /// </summary>
    public override int GetHashCode() => Players.Count;
}

/// <summary>Shared: which levels the host can play, and which he has picked.</summary>
public sealed record LevelsMessage(IReadOnlyList<string> Levels, string? Current) : Message
{
    /// <summary>
    /// Compares the level names in order rather than the list reference, so a resent identical list
    /// counts as equal.
    /// </summary>
    public bool Equals(LevelsMessage? other) =>
        other is not null && Current == other.Current && Levels.SequenceEqual(other.Levels);

    /// <summary>
    /// Uses only the current level and the list count, both of which match whenever Equals returns
    /// true.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Current, Levels.Count);
}

/// <summary>Client -> server: host asks to change the level (only honoured from the host).</summary>
public sealed record ChooseLevelRequestMessage(string Level) : Message;
