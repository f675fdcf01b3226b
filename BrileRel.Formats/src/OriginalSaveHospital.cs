using System.Buffers.Binary;

namespace BrileRel.Formats;

/// <summary>The fields of an original hospital save, read at their canonical offsets from the raw bytes.</summary>
public sealed record OriginalSaveHospital(
    // --- identity and meters -------------------------------------------------------------
    string Name, byte Kind, int Money, int Loan,
    int Value, int PeopleCured, int Deaths, int Visitors, int Size,
    // --- staff counts ------------------------------------------------------------------------
    int Staff, int Nurses, int Doctors, int Handymen, int Receptionists,
    ReadOnlyMemory<byte> Raw)
{
    /// <summary>Offset of the first disease record.</summary>
    public const int DiseaseOffset = 544;

    /// <summary>Bytes per disease record.</summary>
    public const int DiseaseLength = 38;

    /// <summary>The canonical HOSPITAL1 disease-button count.</summary>
    public const int DiseaseCount = 47;

    /// <summary>Offset of the first object-type record.</summary>
    public const int ObjectTypeOffset = 2330;

    /// <summary>Bytes per object-type record.</summary>
    public const int ObjectTypeLength = 14;

    /// <summary>t_Object row count (Landrover..Towels, PC and Mac builds).</summary>
    public const int ObjectTypeCount = 62;

    /// <summary>Heating level at the canonical original save offset (3220).</summary>
    public int HeatingLevel => Raw.Span[3220];

    /// <summary>Player salary at the canonical original save offset (45, int32).</summary>
    public int PlayerSalary => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(45));

    /// <summary>Visitors at the start of the year at the canonical original save offset (455).</summary>
    public int VisitorsAtYearStart => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(455));

    /// <summary>Management reputation at the canonical original save offset (3198, int32).</summary>
    public int Reputation => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(3198));

    /// <summary>Hospital reputation percentage numerator.</summary>
    public int ReputationPoints => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(3202));

    /// <summary>Hospital reputation percentage denominator.</summary>
    public int ReputationVisits => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(3206));

    /// <summary>Price level at the canonical original save offset (3214).</summary>
    public int PriceLevel => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(3214));

    /// <summary>Littered tiles at the canonical original save offset (3242).</summary>
    public int LitteredTiles => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(3242));

    /// <summary>Valid entries of <see cref="Rathole"/> at the canonical original save offset (3246).</summary>
    public int RatholeCount => Raw.Span[3246];

    /// <summary>Maximum rathole slots.</summary>
    public const int MaxRatholes = 40;

    /// <summary>One rathole slot: tile position (packed 128 per row) and room byte.</summary>
    public (int X, int Y, int Room) Rathole(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // This check uses the fixed slot capacity, not RatholeCount. Slots past RatholeCount are
        // still read, so callers wanting only valid entries compare against RatholeCount.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, MaxRatholes);
        // Slots are 3 bytes each and start right after the RatholeCount byte at 3246. Slot 2
        // starts at 3253, and the 40 slots run through 3366.
        var offset = 3247 + 3 * index;
        var position = BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(offset));
        // The uint16 packs the tile as Y * 128 + X. For example, 389 gives X = 5 and Y = 3. The
        // third byte of the slot is the room.
        return (position % 128, position / 128, Raw.Span[offset + 2]);
    }

    /// <summary>Amount owed by one of the three insurance companies for one month.</summary>
    public int InsuranceOwed(int company, int month)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(company);
        // Only three companies exist, indices 0..2.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(company, 2);
        ArgumentOutOfRangeException.ThrowIfNegative(month);
        // Months are 0-based, 0..11.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(month, 11);
        // Each company holds 12 int32 months, which is 48 bytes. Company 1, month 3 reads at 69 +
        // 48 + 12 = 129, and the table spans 69..212.
        return BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(69 + 48 * company + 4 * month));
    }

    /// <summary>Stop procedure at the canonical original save offset (535).</summary>
    public int StopProcedure => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(535));

    /// <summary>Guess-a-cure percent at the canonical original save offset (537).</summary>
    public int GuessCurePercent => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(537));

    /// <summary>Month at which the original competitor will next run the wages-adjustment tick.</summary>
    public int CompetitorNextTick => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(4600));

    /// <summary>Competitor's wage bill.</summary>
    public int CompetitorWages => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(4660));

    /// <summary>Competitor's count of built receiving rooms.</summary>
    public int CompetitorRooms => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(4664));

    /// <summary>Competitor's patient count.</summary>
    public int CompetitorPatients => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(4668));

    /// <summary>The competitor scenario's position argument.</summary>
    public int CompetitorScenarioPosition => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(4672));

    /// <summary>The competitor's saved name pick.</summary>
    public int CompetitorNameNumber => Raw.Span[4677];

    /// <summary>Whether the competitor's rooms have been opened.</summary>
    public bool IsOpen => Raw.Span[4694] != 0;

    /// <summary>The four-class competitor skill totals (Doctor, Nurse, Handyperson, Receptionist).</summary>
    public int CompetitorSkillSum(int staffClass)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(staffClass);
        // Classes are 0..3 in the order Doctor, Nurse, Handyperson, Receptionist. Class 3 reads
        // the uint16 at 4684.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(staffClass, 3);
        return BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(4678 + 2 * staffClass));
    }

    /// <summary>Pending staff sale counters: nurses, doctors, receptionists, and the end marker.</summary>
    public (int Nurses, int Doctors, int Receptionists, bool End) CompetitorPending =>
        (BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(4604)),
         BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(4606)),
         BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(4608)),
         BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(4610)) != 0);

    /// <summary>The sale pipeline's eight (class, due month, strength) slots.</summary>
    public IReadOnlyList<(int StaffClass, int DueMonth, int Strength)> CompetitorQueue
    {
        get
        {
            // A new array is built on every get, so each caller gets its own snapshot and not a
            // live view.
            var slots = new (int, int, int)[8];
            for (var i = 0; i < slots.Length; i++)
            {
                // Slots are 6 bytes from 4612. The eight slots end at 4660, where CompetitorWages
                // begins.
                var entry = Raw.Span.Slice(4612 + 6 * i);
                // Each slot holds three uint16 values in the order class, due month, strength.
                slots[i] = (BinaryPrimitives.ReadUInt16LittleEndian(entry),
                    BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(2)),
                    BinaryPrimitives.ReadUInt16LittleEndian(entry.Slice(4)));
            }

            return slots;
        }
    }

    /// <summary>Send-home percent at the canonical original save offset (539).</summary>
    public int SendHomePercent => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(539));

    /// <summary>Staff rest level at the canonical original save offset (541).</summary>
    public int StaffRestLevel => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(541));

    /// <summary>Staff leave-rooms flag at the canonical original save offset (543).</summary>
    public bool StaffLeaveRooms => Raw.Span[543] != 0;

    /// <summary>Research distribution (five percentages) at the canonical original save offset (433).</summary>
    public IReadOnlyList<int> ResearchDistribution
    {
        get
        {
            // Unlike most fields here, entries are read as signed int16. The five values span
            // bytes 433..442, and a new list is built on each get.
            return [.. Enumerable.Range(0, 5).Select(i => (int)BinaryPrimitives.ReadInt16LittleEndian(Raw.Span.Slice(433 + 2 * i)))];
        }
    }

    /// <summary>Emergency income-target bonus at the canonical original save offset (477).</summary>
    public int EmergencyBonus => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(477));

    /// <summary>VIP arrival tick at the canonical original save offset (499, int32).</summary>
    public int VipArrivalTick => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(499));

    /// <summary>VIP slot index at the canonical original save offset (503).</summary>
    public int VipSlot => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(503));

    /// <summary>VIP name index at the canonical original save offset (505).</summary>
    public int VipName => Raw.Span[505];

    /// <summary>VIP state at the canonical original save offset (506).</summary>
    public int VipState => Raw.Span[506];

    /// <summary>VIP rooms-remaining at the canonical original save offset (507).</summary>
    public int VipRoomsLeft => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(507));

    /// <summary>Emergency timer at the canonical original save offset (473).</summary>
    public int EmergencyTimer => BinaryPrimitives.ReadUInt16LittleEndian(Raw.Span.Slice(473));

    /// <summary>Emergency state byte at the canonical original save offset (482).</summary>
    public int EmergencyState => Raw.Span[482];

    /// <summary>Emergency helicopter-landed flag at the canonical original save offset (481).</summary>
    public bool EmergencyHelicopterLanded => Raw.Span[481] != 0;

    /// <summary>Emergency patients-to-let-out at the canonical original save offset (483).</summary>
    public int EmergencyToLetOut => Raw.Span[483];

    /// <summary>Emergency disease index at the canonical original save offset (484).</summary>
    public int EmergencyDisease => Raw.Span[484];

    /// <summary>Emergency cured counter at the canonical original save offset (485).</summary>
    public int EmergencyCured => Raw.Span[485];

    /// <summary>Emergency patients counter at the canonical original save offset (486).</summary>
    public int EmergencyPatients => Raw.Span[486];

    /// <summary>Emergency patients-in-the-hospital counter at the canonical original save offset (487).</summary>
    public int EmergencyPatientsInHospital => Raw.Span[487];

    /// <summary>Emergency pass percentage at the canonical original save offset (488).</summary>
    public int EmergencyPassPercent => Raw.Span[488];

    /// <summary>Research points at the canonical original save offset (221).</summary>
    public int ResearchPoints => BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(221));

    /// <summary>Per-disease points toward the next expertise level (int32 entries).</summary>
    public int ExpertiseResearch(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // This shares the disease-count bound, one entry per disease button.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, DiseaseCount);
        // Entries are int32 from 225, so index 46 reads at 409. The 47 entries end before 413.
        return BinaryPrimitives.ReadInt32LittleEndian(Raw.Span.Slice(225 + 4 * index));
    }

    /// <summary>One object-table record.</summary>
    public OriginalSaveObjectType ObjectType(int type)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(type);
        // Valid types are 0..61. A short Raw still fails when sliced, with
        // ArgumentOutOfRangeException.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(type, ObjectTypeCount);
        // Records are 14 bytes from 2330, so type 61 starts at 3184. The 62 records end at 2330 +
        // 62 * 14 = 3198, which is the Reputation offset.
        return new OriginalSaveObjectType(type, Raw.Slice(ObjectTypeOffset + type * ObjectTypeLength, ObjectTypeLength));
    }

    /// <summary>One of the disease records at the canonical original save offset.</summary>
    public OriginalSaveDisease Disease(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        // Valid indices are 0..46, the same bound as ExpertiseResearch.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, DiseaseCount);
        // Disease records are 38 bytes from 544, so index 1 starts at 582. The 47 records end at
        // 544 + 47 * 38 = 2330, exactly where ObjectTypeOffset begins. The returned record wraps a
        // slice of Raw, not a copy.
        return new OriginalSaveDisease(index, Raw.Slice(DiseaseOffset + index * DiseaseLength, DiseaseLength));
    }
}
