/*
 * One MIDI message and its time in microseconds, as StandardMidiFile.Messages returns them.
 */
using System.Buffers.Binary;

namespace BrileRel.Formats;

public sealed record TimedMidiMessage(long Microseconds, byte[] Message);
