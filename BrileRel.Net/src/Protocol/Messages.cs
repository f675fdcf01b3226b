using BrileRel.Sim.Commands;

namespace BrileRel.Net.Protocol;

/// <summary>
/// Common base of every client and server message, abstract so only the sealed subtypes are ever
/// sent. Record equality compares members by value, but byte[] members such as State compare by
/// reference, so two messages carrying equal state bytes are not equal.
/// </summary>
public abstract record Message;

/// <summary>Client → server, first message.</summary>
public sealed record HelloMessage(
    int ProtocolVersion,
    string PlayerName,
    ulong ContentHash) : Message;

/// <summary>Server → client, in reply to Hello.</summary>
public sealed record WelcomeMessage(
    int Player,
    byte[] State,
    long AllowedTick) : Message;

/// <summary>Server → client, instead of Welcome.</summary>
public sealed record RejectMessage(string Reason) : Message;

/// <summary>
/// Client → server: a command the sender wants to have scheduled.
/// </summary>
public sealed record CommandRequestMessage(Command Command) : Message;

/// <summary>Server → client: a command to apply at a synchronized tick.</summary>
public sealed record ScheduledCommandMessage(ScheduledCommand Command) : Message;

/// <summary>
/// Server → client: the tick up to which a client may advance.
/// </summary>
public sealed record AdvanceMessage(long AllowedTick) : Message;

/// <summary>
/// Client → server: state hash at a tick.
/// </summary>
public sealed record StateHashMessage(long Tick, ulong Hash) : Message;

/// <summary>
/// Server → client: at this tick the reported state hashes disagreed.
/// </summary>
public sealed record DesyncMessage(
    long Tick,
    int Player,
    ulong Expected,
    ulong Actual) : Message;

/// <summary>
/// Server → client: the authoritative game state so that a player after
/// a desync resumes instead of watching a frozen replay.
/// </summary>
public sealed record ResyncMessage(byte[] State, long AllowedTick) : Message;
