/*
 * Exposes a save record's fields by decoding its raw bytes at fixed offsets on every property
 * access, reading multi-byte values little-endian. Nothing is cached, so each read reflects the
 * current contents of Raw. Several properties decode the same bytes, for example at offsets 55,
 * 81, 116, 130, 134, 138 and 158, so they are alternative readings of one region rather than
 * separate stored values. The highest byte read is 174, so every property succeeds only when Raw
 * holds at least 175 bytes; with shorter data the affected reads throw.
 */
using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>A character or object record from a save, read in place<br/>from its raw bytes.</summary>
public sealed record OriginalSaveEntity(int Slot, ReadOnlyMemory<byte> Raw) {
    public int NextOnTile => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span);
    public int PlantWater => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[100..]);
    public int TimesUsed => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[55..]);
    public int Strength => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[59..]);
    public int RoomIndexPlusOne => Raw.Span[55];
    public int NextOfType => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[75..]);
    public int X => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[4..]);
    public int Y => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[6..]);
    /// <summary>
    /// Positions hold 256 sub-units per tile, so shifting right by 8 drops the fraction: an X of
    /// 2688 gives tile 10.
    /// </summary>
    public int TileX => X >> 8;
    public int TileY => Y >> 8;
    public int Frame => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[8..]);

    /// <summary>
    /// A new list is built on each access, so callers get a read-only snapshot that later changes
    /// to Raw do not affect.
    /// </summary>
    public IReadOnlyList<int> Layers {
        get {
            var layers = new List<int>();
            // Bytes 29 to 42 (end exclusive) give thirteen values, each doubled: a stored 7 yields
            // 14.
            layers.AddRange(Raw.Span[29..42].ToArray().Select(v => v * 2));
            return layers.AsReadOnly();
        }
    }

    public byte Kind => Raw.Span[12];
    public byte Type => Raw.Span[14];
    public byte Direction => Raw.Span[17];
    /// <summary>
    /// Returns a view over bytes 158 to 167 of Raw rather than a copy.
    /// </summary>
    public ReadOnlySpan<byte> HealthHistory => Raw.Span.Slice(158, 10);
    public byte Disease => Raw.Span[168];
    public int DiagnosisProgress => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[146..]);
    public int Health => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[130..]);
    public int Wallet => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[112..]);
    public byte InsurerBit => Raw.Span[173];
    public int DiagnosisDifficulty => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[144..]);
    public int Bowel => BinaryPrimitives.ReadInt16LittleEndian(Raw.Span[136..]);
    public int Nausea => BinaryPrimitives.ReadInt16LittleEndian(Raw.Span[138..]);
    public byte ContagiousStrength => Raw.Span[174];
    public byte DiagnosedDisease => Raw.Span[169];

    public int ProceduresDone {
        get {
            int count = 0;
            // Counts the nonzero bytes at offsets 148 to 157, so the result is always from 0 to
            // 10, whatever the byte values are.
            foreach (byte b in Raw.Span.Slice(148, 10)) if (b != 0) count++;
            return count;
        }
    }

    public int PatientFlags => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[116..]);

    /// <summary>
    /// Only bit 0x20 of byte 142 is tested: a byte of 0x24 gives true, and 0x04 gives false.
    /// </summary>
    public bool AwaitsRaiseAnswer => (Raw.Span[142] & 0x20) != 0;

    public int RaiseDeadlineTick =>
        BinaryPrimitives.ReadInt32LittleEndian(Raw.Span[116..]);

    public byte Happiness => Raw.Span[81];
    public byte Thirst => Raw.Span[134];
    public byte Warmth => Raw.Span[83];
    public int StaffFlags => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[124..]);
    public byte Morale => Raw.Span[81];
    public int Fatigue => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[120..]);

    public (byte Doing, byte Total, byte Days) TrainingProgress =>
        (Raw.Span[151], Raw.Span[152], Raw.Span[153]);

    public byte AttentionToDetail => Raw.Span[141];
    public int Skill => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[126..]);
    public int Salary => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[108..]);
    public int Discontent => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[128..]);
    public int HiredTick16 => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span[130..]);

    public byte RaiseRequests => Raw.Span[143];

    public (byte Doctor, byte Nurse, byte Handyman) HandymanShares =>
        (Raw.Span[158], Raw.Span[159], Raw.Span[160]);

    /// <summary>
    /// The cast maps each byte to the code point with the same number, so only U+0000 to U+00FF can
    /// appear.
    /// </summary>
    public char Initial => (char)Raw.Span[132];
    public byte NameStart => Raw.Span[133];
    public byte NameEnd => Raw.Span[134];
    public (byte Offset, byte Length) Description => (Raw.Span[138], Raw.Span[139]);
}
