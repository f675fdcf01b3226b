using BrileRel.Content.Interface;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Serialization;

namespace BrileRel.Net.Protocol;

/// <summary>
/// Writes and reads the messages on one ordered stream: a tag byte naming the record, then its
/// fields in declaration order. No length prefix is needed, because every field reads back exactly
/// what was written.
/// </summary>
public static class MessageCodec
{
    /// <summary>The longest string a message may carry, in UTF-8 bytes.</summary>
    private const int MaxStringBytes = 4096;

    /// <summary>The largest saved state a Welcome or Resync may carry.</summary>
    private const int MaxStateBytes = 256 << 20;

    /// <summary>The most players or levels a list may carry.</summary>
    private const int MaxListCount = 4096;

    /// <summary>
    /// Each case must write its fields in the order Read passes them to the constructor. C#
    /// evaluates arguments left to right, so that order is the read order.
    /// </summary>
    public static void Write(SimWriter writer, Message message)
    {
        // The tags are the wire format: renumbering one breaks every other version.
        switch (message)
        {
            case HelloMessage hello:
                writer.WriteByte(1);
                writer.WriteInt32(hello.ProtocolVersion);
                writer.WriteString(hello.PlayerName);
                writer.WriteUInt64(hello.ContentHash);
                break;
            case WelcomeMessage welcome:
                writer.WriteByte(2);
                writer.WriteInt32(welcome.Player);
                // The reader refuses a state longer than MaxStateBytes, which is 256 << 20 =
                // 268,435,456 bytes.
                WriteState(writer, welcome.State);
                writer.WriteInt64(welcome.AllowedTick);
                break;
            case RejectMessage reject:
                writer.WriteByte(3);
                writer.WriteString(reject.Reason);
                break;
            case CommandRequestMessage request:
                writer.WriteByte(4);
                // There is no length prefix, so Command.Read must consume exactly the bytes
                // Command.Write produces or every later message is misread.
                request.Command.Write(writer);
                break;
            case ScheduledCommandMessage scheduled:
                writer.WriteByte(5);
                scheduled.Command.Write(writer);
                break;
            case AdvanceMessage advance:
                writer.WriteByte(6);
                writer.WriteInt64(advance.AllowedTick);
                break;
            case StateHashMessage hash:
                writer.WriteByte(7);
                writer.WriteInt64(hash.Tick);
                writer.WriteUInt64(hash.Hash);
                break;
            case DesyncMessage desync:
                writer.WriteByte(8);
                writer.WriteInt64(desync.Tick);
                writer.WriteInt32(desync.Player);
                writer.WriteUInt64(desync.Expected);
                writer.WriteUInt64(desync.Actual);
                break;
            case ResyncMessage resync:
                writer.WriteByte(9);
                WriteState(writer, resync.State);
                writer.WriteInt64(resync.AllowedTick);
                break;
            case SpeedMessage speed:
                writer.WriteByte(10);
                // This is read back through ReadSpeed, which refuses a byte that names no
                // GameSpeed.
                writer.WriteByte((byte)speed.Speed);
                writer.WriteInt32(speed.Player);
                break;
            case ChatRequestMessage chat:
                writer.WriteByte(11);
                writer.WriteString(chat.Text);
                break;
            case ChatMessage chat:
                writer.WriteByte(12);
                writer.WriteInt32(chat.Player);
                writer.WriteString(chat.Name);
                writer.WriteString(chat.Text);
                break;
            case PlayersMessage players:
                writer.WriteByte(13);
                // The count goes first so the reader knows how many entries follow. The reader
                // allows at most MaxListCount, which is 4096.
                writer.WriteInt32(players.Players.Count);
                foreach (var player in players.Players)
                {
                    writer.WriteInt32(player.Player);
                    writer.WriteString(player.Name);
                }
                break;
            case LevelsMessage levels:
                writer.WriteByte(14);
                writer.WriteInt32(levels.Levels.Count);
                // Each level name is read back with the MaxStringBytes limit of 4096 UTF-8 bytes.
                foreach (var level in levels.Levels) writer.WriteString(level);
                // A null Current is written as a false flag with no string after it, which keeps
                // it apart from an empty name.
                writer.WriteBool(levels.Current is not null);
                if (levels.Current is not null) writer.WriteString(levels.Current);
                break;
            case ChooseLevelRequestMessage choose:
                writer.WriteByte(15);
                writer.WriteString(choose.Level);
                break;
            case SpeedRequestMessage speed:
                writer.WriteByte(16);
                // A null speed, "resume", is written as its absence.
                writer.WriteBool(speed.Speed is not null);
                if (speed.Speed is { } chosen) writer.WriteByte((byte)chosen);
                break;
            default:
                // This throws before any byte is written, so the stream is left at a message
                // boundary.
                throw new ArgumentException($"{message.GetType().Name} has no encoding.", nameof(message));
        }
    }

    /// <summary>Reads the message whose tag is <paramref name="tag"/>, already taken from the stream.</summary>
    /// <exception cref="InvalidDataException">The tag or a field is not valid.</exception>
    public static Message Read(byte tag, SimReader reader) => tag switch
    {
        1 => new HelloMessage(reader.ReadInt32(), reader.ReadString(MaxStringBytes), reader.ReadUInt64()),
        2 => new WelcomeMessage(reader.ReadInt32(), reader.ReadBytes(reader.ReadCount(MaxStateBytes)), reader.ReadInt64()),
        3 => new RejectMessage(reader.ReadString(MaxStringBytes)),
        4 => new CommandRequestMessage(Command.Read(reader)),
        5 => new ScheduledCommandMessage(ScheduledCommand.Read(reader)),
        6 => new AdvanceMessage(reader.ReadInt64()),
        7 => new StateHashMessage(reader.ReadInt64(), reader.ReadUInt64()),
        8 => new DesyncMessage(reader.ReadInt64(), reader.ReadInt32(), reader.ReadUInt64(), reader.ReadUInt64()),
        9 => new ResyncMessage(reader.ReadBytes(reader.ReadCount(MaxStateBytes)), reader.ReadInt64()),
        10 => new SpeedMessage(ReadSpeed(reader), reader.ReadInt32()),
        11 => new ChatRequestMessage(reader.ReadString(MaxStringBytes)),
        12 => new ChatMessage(reader.ReadInt32(), reader.ReadString(MaxStringBytes), reader.ReadString(MaxStringBytes)),
        13 => new PlayersMessage([.. Enumerable.Range(0, reader.ReadCount(MaxListCount))
            .Select(_ => new PlayerInfo(reader.ReadInt32(), reader.ReadString(MaxStringBytes)))]),
        14 => new LevelsMessage([.. Enumerable.Range(0, reader.ReadCount(MaxListCount)).Select(_ => reader.ReadString(MaxStringBytes))],
            reader.ReadBool() ? reader.ReadString(MaxStringBytes) : null),
        15 => new ChooseLevelRequestMessage(reader.ReadString(MaxStringBytes)),
        16 => new SpeedRequestMessage(reader.ReadBool() ? ReadSpeed(reader) : null),
        _ => throw new InvalidDataException($"Unknown message tag {tag}."),
    };

    private static void WriteState(SimWriter writer, byte[] state)
    {
        // The length lets the reader take the state in one piece, since the bytes carry no
        // terminator of their own.
        writer.WriteInt32(state.Length);
        writer.WriteBytes(state);
    }

    private static GameSpeed ReadSpeed(SimReader reader)
    {
        // Casting a byte to an enum never fails on its own, so IsDefined is what rejects a value
        // no GameSpeed member has.
        var speed = (GameSpeed)reader.ReadByte();
        return Enum.IsDefined(speed) ? speed : throw new InvalidDataException($"Unknown game speed {(int)speed}.");
    }
}
