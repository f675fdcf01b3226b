/*
 * Sends MIDI bytes to a Windows output device through the winmm API, and does nothing on platforms
 * where that API is absent. Open matches an optional port name against the names from Ports and
 * uses its list index as the device ID, falling back to the mapper, then wraps the handle it gets.
 * Send splits the traffic: SysEx goes through a prepared header in unmanaged memory, and anything
 * else is packed into one short message. Dispose resets and closes the handle and then zeroes it,
 * after which Send returns without calling the driver.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace BrileRel.Client.Audio;

/// <summary>
/// Windows built-in MIDI output over winmm.
/// </summary>
internal sealed partial class WinMmMidiOutput : IMidiOutput, IDisposable
{
    public const string ApiName = "Windows MM";

    /// <summary>
    /// Device ID given to midiOutOpen when no port is named or the name isn't found, which selects
    /// the system mapper.
    /// </summary>
    private const uint MidiMapper = 0xFFFFFFFFu;
    private const uint MhdrDone = 0x01;                      // MHDR_DONE

    /// <summary>
    /// Zero means closed, and both Send and Dispose check for it.
    /// </summary>
    private nint _handle;

    private WinMmMidiOutput(nint handle) => _handle = handle;

    /// <summary>Opens the named output port, or the default (mapper) port when null.</summary>
    public static WinMmMidiOutput? Open(string? port = null)
    {
        // Returns null instead of throwing, so callers treat an unsupported platform like a device
        // that failed to open.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }
        try
        {
            uint device = MidiMapper;
            if (port is { Length: > 0 })
            {
                // Exact, case-sensitive match, and the position in the list becomes the device ID.
                int index = Ports().ToList().FindIndex(name =>
                    string.Equals(name, port, StringComparison.Ordinal));
                if (index >= 0)
                {
                    device = (uint)index;
                }
                else
                {
                    Console.Error.WriteLine($"MIDI device not found: {port}");
                }
            }
            // midiOutOpen returns zero on success, and any error code gives null with no handle
            // kept. The trailing zeroes ask for no callback.
            return midiOutOpen(out nint handle, device, 0, 0, 0) == 0
                ? new WinMmMidiOutput(handle) : null;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            // A missing winmm library or entry point is reported the same way as a device that
            // couldn't be opened.
            return null;
        }
    }

    public static unsafe IReadOnlyList<string> Ports()
    {
        if (!OperatingSystem.IsWindows())
        {
            return Array.Empty<string>();
        }
        try
        {
            var ports = new List<string>();
            uint count = midiOutGetNumDevs();
            for (uint i = 0; i < count; i++)
            {
                var caps = new MidiOutCaps();
                // Devices whose capability query fails are left out of the list.
                if (midiOutGetDevCapsW(i, ref caps, (uint)sizeof(MidiOutCaps)) == 0)
                {
                    // The name is a fixed 32-character buffer padded with NULs, so the trailing
                    // ones are trimmed.
                    ports.Add(new string(caps.Name, 0, 32).TrimEnd('\0'));
                }
            }
            return ports;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return Array.Empty<string>();
        }
    }

    public void Send(ReadOnlySpan<byte> message)
    {
        if (_handle == 0 || message.IsEmpty)
        {
            return;
        }
        // SysEx start (0xF0) or continuation (0xF7) bytes can't fit in a packed short message.
        if (message[0] is 0xF0 or 0xF7)                      // SysEx — a long message
        {
            SendLong(message);
            return;
        }
        // The status byte goes in the low byte, then up to two data bytes. Note-on 0x90, 60, 100
        // packs to 0x00643C90, and any bytes past the third are dropped.
        uint packed = message[0];                            // Channel messages pack little-endian
        if (message.Length > 1)
        {
            packed |= (uint)message[1] << 8;
        }
        if (message.Length > 2)
        {
            packed |= (uint)message[2] << 16;
        }
        midiOutShortMsg(_handle, packed);
    }

    /// <summary>Sends a SysEx message and waits up to about a second for the driver to finish
    /// reading it.</summary>
    private unsafe void SendLong(ReadOnlySpan<byte> message)
    {
        // The driver reads from unmanaged memory, so the span is copied into a buffer that the
        // finally block frees.
        nint buffer = Marshal.AllocHGlobal(message.Length);
        try
        {
            message.CopyTo(new Span<byte>((void*)buffer, message.Length));
            var header = new MidiHeader
            {
                Data = buffer,
                BufferLength = (uint)message.Length,
                BytesRecorded = (uint)message.Length,
            };
            uint size = (uint)sizeof(MidiHeader);
            // A header that can't be prepared isn't sent, and the buffer is still freed.
            if (midiOutPrepareHeader(_handle, ref header, size) != 0)
            {
                return;
            }
            if (midiOutLongMsg(_handle, ref header, size) == 0)
            {
                // The driver sets MHDR_DONE in Flags once it has finished with the buffer, so the
                // flag is read volatile. 100 polls of 10 ms cap the wait at about one second.
                for (int i = 0; i < 100 && (Volatile.Read(ref header.Flags) & MhdrDone) == 0; i++)
                {
                    Thread.Sleep(10);
                }
            }
            if (midiOutUnprepareHeader(_handle, ref header, size) != 0)
            {
                // Still queued after the wait: reset returns the buffer to the application so it
                // can be unprepared before it is freed.
                midiOutReset(_handle);
                midiOutUnprepareHeader(_handle, ref header, size);
            }
        }
        finally
        {
            // Runs on every path, including the early return when preparing fails.
            Marshal.FreeHGlobal(buffer);
        }
    }

    public void Dispose()
    {
        if (_handle != 0)
        {
            // Reset turns off sounding notes and returns any pending buffers before the handle is
            // closed. Zeroing the handle makes a second Dispose a no-op.
            midiOutReset(_handle);
            midiOutClose(_handle);
            _handle = 0;
        }
    }

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutGetNumDevs();

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutShortMsg(nint handle, uint message);

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutReset(nint handle);

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutClose(nint handle);

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutOpen(out nint handle, uint deviceId,
        nint callback, nint instance, uint flags);

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutGetDevCapsW(uint deviceId, ref MidiOutCaps caps, uint size);

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutPrepareHeader(nint handle,
        ref MidiHeader header, uint size);

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutLongMsg(nint handle, ref MidiHeader header, uint size);

    [LibraryImport("winmm.dll")]
    private static partial uint midiOutUnprepareHeader(nint handle,
        ref MidiHeader header, uint size);

    /// <summary>MIDIHDR for a long (SysEx) message.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct MidiHeader
    {
        public nint Data;
        public uint BufferLength;
        public uint BytesRecorded;
        public nint User;
        public uint Flags;
        public nint Next;
        public nint Reserved;
        public uint Offset;
        /// <summary>
        /// Eight reserved pointer-sized fields complete the native MIDIHDR layout. Its size is
        /// passed to each header call, so the field order must match.
        /// </summary>
        public nint Reserved0, Reserved1, Reserved2, Reserved3,
            Reserved4, Reserved5, Reserved6, Reserved7;
    }

    /// <summary>MIDIOUTCAPSW — only the fixed-length name matters here.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private unsafe struct MidiOutCaps
    {
        public ushort Manufacturer;
        public ushort Product;
        public uint DriverVersion;
        /// <summary>
        /// Ports reads all 32 characters of this fixed-length name.
        /// </summary>
        public fixed char Name[32];
        public ushort Technology;
        public ushort Voices;
        public ushort Notes;
        public ushort ChannelMask;
        public uint Support;
    }
}
