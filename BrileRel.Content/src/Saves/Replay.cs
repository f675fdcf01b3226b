using System.Buffers.Binary;
using System.IO;
using BrileRel.Sim;
using BrileRel.Sim.Commands;
using BrileRel.Sim.Definitions;
using BrileRel.Sim.Serialization;

namespace BrileRel.Content.Saves;

/// <summary>
/// One tick-stamped order: the unit of input recording.
/// </summary>
/// <remarks>
/// The tick is the simulation frame the order was applied at.
/// </remarks>
public sealed record ReplayCommand(long Tick, int Player, Command Command);

/// <summary>
/// A replay: everything needed to replay a match, as a starting state, the orders issued in the
/// course of it, and a checksum of its end.
/// </summary>
public sealed class Replay
{
    /// <summary>
    /// The extension replay files are written with.
    /// </summary>
    public const string Extension = ".cnreplay";

    /// <summary>
    /// The folder replays are kept in.
    /// </summary>
    public const string Folder = "Replays";

    private static readonly byte[] Magic = "CNETRPLY"u8.ToArray();
    private const int MaxCommands = 10000000;

    private const int Version = 1;

    private readonly byte[] _start;
    private readonly List<ReplayCommand> _commands = new List<ReplayCommand>();

    private Replay(string levelName, byte[] start)
    {
        LevelName = levelName;
        _start = start;
    }

    /// <summary>
    /// The level the match was played on, re-read on playback.
    /// </summary>
    public string LevelName { get; }

    /// <summary>
    /// The recorded orders, in the order they were recorded.
    /// </summary>
    public IReadOnlyList<ReplayCommand> Commands => _commands;

    /// <summary>
    /// The frame the match ended at, and its state checksum (zero until recording stops).
    /// </summary>
    public (long Frame, ulong Hash) End { get; private set; }

    /// <summary>
    /// Starts recording from a simulation's current state.
    /// </summary>
    /// <param name="levelName">The level, recorded so a replay can load it.</param>
    /// <param name="simulation">
    /// The simulation this replay is recorded against (and will replay against). It is saved as
    /// the replay's starting point, so recording does not disturb it.
    /// </param>
    /// <returns>A recorder, ready to collect the orders issued from here on.</returns>
    public static Replay Start(string levelName, Simulation simulation)
    {
        using MemoryStream state = new MemoryStream();
        // The starting state is copied out as bytes, so later frames of the live simulation cannot
        // change what the replay begins from.
        simulation.Save(state);
        return new Replay(levelName, state.ToArray());
    }

    /// <summary>
    /// Records one order as having been applied at the simulation's current frame.
    /// </summary>
    public void Record(Simulation simulation, int player, Command command) =>
        _commands.Add(new ReplayCommand(simulation.Frame, player, command));

    /// <summary>
    /// Records one order explicitly, with its tick.
    /// </summary>
    public void Record(long tick, int player, Command command) =>
        _commands.Add(new ReplayCommand(tick, player, command));

    /// <summary>
    /// Seals the replay: its end frame and a hash of the simulation at it.
    /// </summary>
    public void Finish(Simulation simulation) => End = (simulation.Frame, simulation.ComputeStateHash());

    /// <summary>
    /// The simulation this replay began on, as it was when recording began.
    /// </summary>
    /// <remarks>
    /// Rebuilt from the saved state every time it is asked for.
    /// </remarks>
    public Simulation StartingState(GameContent content)
    {
        using MemoryStream state = new MemoryStream(_start, writable: false);
        return Simulation.Load(state, content);
    }

    /// <summary>
    /// Writes the replay to a file, atomically.
    /// </summary>
    public void Save(string path)
    {
        // GetFullPath keeps a bare file name from giving an empty folder name, which
        // CreateDirectory would reject; a root path gives null and is skipped.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory is not null)
        {
            Directory.CreateDirectory(directory);
        }

        // The whole replay goes to a side file first and is then moved over the target, so an
        // interrupted write leaves any earlier replay at the path as it was.
        string staging = path + ".tmp";
        using (FileStream stream = File.Create(staging))
        {
            Write(stream);
        }
        File.Move(staging, path, overwrite: true);
    }

    /// <summary>
    /// Writes the replay to a stream.
    /// </summary>
    public void Write(Stream stream)
    {
        // This layout must match Read field for field and in the same order; changing it needs a
        // new Version, since Read accepts only the exact one.
        SimWriter writer = new SimWriter(stream);
        writer.WriteBytes(Magic);
        writer.WriteInt32(Version);
        writer.WriteString(LevelName);
        // The length prefix tells Read how many bytes of starting state to take before the order
        // count.
        writer.WriteInt32(_start.Length);
        writer.WriteBytes(_start);
        writer.WriteInt32(_commands.Count);
        foreach (ReplayCommand ordered in _commands)
        {
            writer.WriteInt64(ordered.Tick);
            writer.WriteInt32(ordered.Player);
            ordered.Command.Write(writer);
        }
        // Written even if Finish was never called, in which case the end is (0, 0).
        writer.WriteInt64(End.Frame);
        writer.WriteUInt64(End.Hash);
    }

    /// <summary>
    /// Reads a replay file.
    /// </summary>
    public static Replay Load(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Read(stream);
    }

    /// <summary>
    /// Reads a replay from a stream.
    /// </summary>
    public static Replay Read(Stream stream)
    {
        SimReader reader = new SimReader(stream);
        try
        {
            byte[] magic = reader.ReadBytes(Magic.Length);
            // A short file gives a short magic here, which fails this check.
            if (!magic.AsSpan().SequenceEqual(Magic))
            {
                throw new InvalidDataException("This is not a replay.");
            }
            int version = reader.ReadInt32();
            // Only the current version is read; files of any other version are refused rather than
            // guessed at.
            if (version != Version)
            {
                throw new InvalidDataException($"Replay version {version} is not supported (expected {Version}).");
            }

            string levelName = reader.ReadString(256);
            byte[] start = reader.ReadBytes(reader.ReadCount(int.MaxValue));
            Replay replay = new Replay(levelName, start);
            int count = reader.ReadCount(MaxCommands);
            // Orders are appended in file order, which is the order they were recorded in.
            for (int i = 0; i < count; i++)
            {
                long tick = reader.ReadInt64();
                int player = reader.ReadInt32();
                replay._commands.Add(new ReplayCommand(tick, player, Command.Read(reader)));
            }
            replay.End = (reader.ReadInt64(), reader.ReadUInt64());
            return replay;
        }
        catch (EndOfStreamException ex)
        {
            // Running out of bytes anywhere is reported as the same InvalidDataException as a bad
            // header, so callers need catch only one type for a bad file.
            throw new InvalidDataException("The replay is cut short.", ex);
        }
    }
}
