using BrileRel.Content.Interface;

namespace BrileRel.Net.Protocol;

/// <summary>
/// Client → server: request for a new game speed.
///
/// <para>
/// <paramref name="Speed"/> may be null.
/// </para>
/// </summary>
public sealed record SpeedRequestMessage(GameSpeed? Speed) : Message;
