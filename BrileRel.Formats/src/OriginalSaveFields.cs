// Every field of the original game's .SAV file, where its bytes live, and what
// they mean.
//
// These tables are the field reference, for writers, debuggers and reverse
// engineers.
namespace BrileRel.Formats;

/// <summary>
/// Holds only static data and lookups, so nothing is ever instantiated. Each entry pairs an
/// OriginalSaveArea with a start offset, a byte length and a label. Some entries pass a fifth
/// argument of false, and what that does is up to OriginalSaveField.
/// </summary>
public static class OriginalSaveFields
{
    /// <summary>
    /// The list is built once, on first use of the class, in the order written, and Find returns
    /// the first entry covering an offset, so where ranges overlap the earlier line wins. Entity
    /// offset 138 gives "description", not "patient nausea". Hospital 507 falls inside "vip slot,
    /// name, state" (503 to 507) before either later entry starting at 507. Hospital 3244, between
    /// "littered tiles" and "rat holes", resolves to the later "litter/rats?" (3242 to 3370). For
    /// tiles, x = 1, y = 2 puts the record at 13 + 8 * 257 = 2069, so its floor byte is file offset
    /// 2071.
    /// </summary>
    public static IReadOnlyList<OriginalSaveField> All { get; } =
    [
        new(OriginalSaveArea.File, 2, 1, "level"),
        new(OriginalSaveArea.File, 3, 10, "difficulty"),
        new(OriginalSaveArea.File, 419568, 4, "game clock (ticks)"),
        new(OriginalSaveArea.File, 420266, 5, "vip score sum and visits this year"),
        new(OriginalSaveArea.File, 420285, 8, "rats killed and shots this year"),
        new(OriginalSaveArea.File, 420277, 4, "research points earned this year (never read)"),
        new(OriginalSaveArea.File, 420281, 4, "research points distributed this year"),
        new(OriginalSaveArea.File, 420293, 2, "plant count (the map's plants are counted instead)"),
        new(OriginalSaveArea.File, 420304, 4, "plant care score"),
        new(OriginalSaveArea.File, 419861, 10, "next emergency"),
        new(OriginalSaveArea.File, 419871, 6, "next earthquake"),
        new(OriginalSaveArea.File, 419811, 5, "earthquake under way: next step tick, phase"),
        new(OriginalSaveArea.File, 419923, 20, "used planned emergencies"),
        new(OriginalSaveArea.File, 419907, 16, "used planned earthquakes"),
        new(OriginalSaveArea.File, 419356, 32, "plot owners"),
        new(OriginalSaveArea.File, 397447, 1152, "chart history"),
        new(OriginalSaveArea.File, 398623, 400, "bank statement"),
        new(OriginalSaveArea.File, 399032, 128, "first object of each type"),
        new(OriginalSaveArea.File, 399030, 1, "day"),
        new(OriginalSaveArea.File, 399031, 1, "month"),

        // One reconstructed tile: offsets within its 8-byte record, which sits at file offset 13 + 8 * (128y + x).
        new(OriginalSaveArea.Tile, 0, 2, "entity"),
        new(OriginalSaveArea.Tile, 2, 1, "floor"),
        new(OriginalSaveArea.Tile, 3, 1, "north wall"),
        new(OriginalSaveArea.Tile, 4, 1, "west wall"),
        new(OriginalSaveArea.Tile, 5, 1, "flags"),
        new(OriginalSaveArea.Tile, 6, 1, "shadow/litter", false),
        new(OriginalSaveArea.Tile, 7, 1, "owner"),

        // One staff, room or visitor record.
        new(OriginalSaveArea.Entity, 0, 2, "next on tile"),
        new(OriginalSaveArea.Entity, 4, 2, "x"),
        new(OriginalSaveArea.Entity, 6, 2, "y"),
        new(OriginalSaveArea.Entity, 8, 2, "frame"),
        new(OriginalSaveArea.Entity, 12, 1, "kind"),
        new(OriginalSaveArea.Entity, 29, 13, "animation layers"),
        new(OriginalSaveArea.Entity, 14, 1, "type"),
        new(OriginalSaveArea.Entity, 17, 1, "direction"),
        new(OriginalSaveArea.Entity, 100, 2, "plant water (plants)"),
        new(OriginalSaveArea.Entity, 108, 2, "salary"),
        new(OriginalSaveArea.Entity, 124, 2, "staff flags"),
        new(OriginalSaveArea.Entity, 126, 2, "skill"),
        new(OriginalSaveArea.Entity, 132, 1, "initial"),
        new(OriginalSaveArea.Entity, 133, 1, "name start"),
        new(OriginalSaveArea.Entity, 138, 2, "description"),
        new(OriginalSaveArea.Entity, 141, 1, "attention to detail"),
        new(OriginalSaveArea.Entity, 151, 3, "doctor training progress"),
        new(OriginalSaveArea.Entity, 158, 10, "patient health history"),
        new(OriginalSaveArea.Entity, 146, 2, "patient diagnosis progress (thousandths)"),
        new(OriginalSaveArea.Entity, 148, 10, "patient procedures done (expertise)"),
        new(OriginalSaveArea.Entity, 168, 1, "patient disease"),
        new(OriginalSaveArea.Entity, 112, 4, "patient wallet"),
        new(OriginalSaveArea.Entity, 130, 2, "patient health (0..1000)"),
        new(OriginalSaveArea.Entity, 136, 2, "patient bowel", false),
        new(OriginalSaveArea.Entity, 138, 2, "patient nausea", false),
        new(OriginalSaveArea.Entity, 144, 2, "patient diagnosis difficulty"),
        new(OriginalSaveArea.Entity, 173, 1, "patient insurer bit"),
        new(OriginalSaveArea.Entity, 174, 1, "patient contagious strength", false),
        new(OriginalSaveArea.Entity, 169, 1, "patient diagnosed disease (1 = none)"),
        new(OriginalSaveArea.Entity, 116, 4, "patient flags / staff raise answer deadline tick"),
        new(OriginalSaveArea.Entity, 171, 1, "patient next room purpose?", false),
        new(OriginalSaveArea.Entity, 55, 4, "times used (objects) / room + 1 (people)"),
        new(OriginalSaveArea.Entity, 59, 4, "object strength"),
        new(OriginalSaveArea.Entity, 75, 2, "next object of the same type"),
        new(OriginalSaveArea.Entity, 81, 1, "morale / happiness"),
        new(OriginalSaveArea.Entity, 120, 2, "staff tiredness"),
        new(OriginalSaveArea.Entity, 128, 2, "staff discontent"),
        new(OriginalSaveArea.Entity, 130, 2, "staff hire tick (low 16 bits)"),
        new(OriginalSaveArea.Entity, 142, 1, "staff flags (0x20 awaits an answer to a raise request)"),
        new(OriginalSaveArea.Entity, 143, 1, "staff raise requests"),
        new(OriginalSaveArea.Entity, 158, 3, "handyman shares (cleaning, watering, repairs?)", false),
        new(OriginalSaveArea.Entity, 83, 1, "patient warmth"),
        new(OriginalSaveArea.Entity, 134, 1, "name end / patient thirst"),

        // One room.
        new(OriginalSaveArea.Room, 0, 1, "type"),
        new(OriginalSaveArea.Room, 1, 1, "width"),
        new(OriginalSaveArea.Room, 2, 1, "height"),
        new(OriginalSaveArea.Room, 4, 2, "outside tile"),
        new(OriginalSaveArea.Room, 6, 2, "door tile"),
        new(OriginalSaveArea.Room, 8, 2, "origin tile"),
        new(OriginalSaveArea.Room, 14, 2, "someone in the room? (patient or staff)", false),
        new(OriginalSaveArea.Room, 16, 4, "staff slots"),
        new(OriginalSaveArea.Room, 20, 2, "visitor count"),
        new(OriginalSaveArea.Room, 30, 1, "max queue size"),
        new(OriginalSaveArea.Room, 31, 1, "queue size"),
        new(OriginalSaveArea.Room, 32, 1, "expected patients"),

        // The hospital, at header offset 0.
        new(OriginalSaveArea.Hospital, 0, 42, "name"),
        new(OriginalSaveArea.Hospital, 42, 1, "kind"),
        new(OriginalSaveArea.Hospital, 45, 4, "player salary (score)"),
        new(OriginalSaveArea.Hospital, 53, 4, "money"),
        new(OriginalSaveArea.Hospital, 61, 4, "loan"),
        new(OriginalSaveArea.Hospital, 65, 4, "max loan?", false),
        new(OriginalSaveArea.Hospital, 69, 144, "insurance owed: 3 insurers × 12 calendar months of payment"),
        new(OriginalSaveArea.Hospital, 221, 4, "research points"),
        new(OriginalSaveArea.Hospital, 225, 188, "expertise research"),
        new(OriginalSaveArea.Hospital, 433, 10, "research distribution"),
        new(OriginalSaveArea.Hospital, 443, 4, "value"),
        new(OriginalSaveArea.Hospital, 455, 2, "visitors at the last 1 January"),
        new(OriginalSaveArea.Hospital, 459, 2, "population share?", false),
        new(OriginalSaveArea.Hospital, 477, 2, "emergency bonus per cure"),
        new(OriginalSaveArea.Hospital, 479, 2, "emergency helicopter slot"),
        new(OriginalSaveArea.Hospital, 481, 3, "emergency helicopter landed, state, patients to let out"),
        new(OriginalSaveArea.Hospital, 484, 3, "emergency disease, cured, patients"),
        new(OriginalSaveArea.Hospital, 487, 1, "emergency patients in the hospital"),
        new(OriginalSaveArea.Hospital, 488, 1, "emergency pass percent"),
        new(OriginalSaveArea.Hospital, 499, 4, "vip arrival tick"),
        new(OriginalSaveArea.Hospital, 503, 5, "vip slot, name, state"),
        new(OriginalSaveArea.Hospital, 507, 2, "vip rooms left"),
        new(OriginalSaveArea.Hospital, 473, 2, "emergency watch (half-days)"),
        new(OriginalSaveArea.Hospital, 3242, 2, "littered tiles"),
        new(OriginalSaveArea.Hospital, 3246, 1, "rat holes"),
        new(OriginalSaveArea.Hospital, 3247, 120, "rat hole tiles and walls"),
        new(OriginalSaveArea.Hospital, 489, 2, "cured"),
        new(OriginalSaveArea.Hospital, 491, 2, "deaths"),
        new(OriginalSaveArea.Hospital, 493, 2, "visitors"),
        new(OriginalSaveArea.Hospital, 497, 2, "size"),
        new(OriginalSaveArea.Hospital, 507, 1, "vip score?", false),
        new(OriginalSaveArea.Hospital, 515, 18, "epidemic/disaster?", false),
        new(OriginalSaveArea.Hospital, 535, 9, "policy"),
        ..ObjectTypeFields(),
        new(OriginalSaveArea.Hospital, 3198, 4, "reputation"),
        new(OriginalSaveArea.Hospital, 3202, 4, "reputation points"),
        new(OriginalSaveArea.Hospital, 3206, 4, "reputation visits"),
        new(OriginalSaveArea.Hospital, 3214, 2, "price level"),
        new(OriginalSaveArea.Hospital, 3220, 1, "heating level"),
        new(OriginalSaveArea.Hospital, 3228, 10, "staff counts"),
        ..DiseaseFields(),
        new(OriginalSaveArea.Hospital, 3242, 129, "litter/rats?", false),
        new(OriginalSaveArea.Hospital, 4600, 4, "ai next action tick"),
        new(OriginalSaveArea.Hospital, 4604, 8, "ai pending action"),
        new(OriginalSaveArea.Hospital, 4612, 48, "ai queue"),
        new(OriginalSaveArea.Hospital, 4660, 12, "ai wages, rooms, patients"),
        new(OriginalSaveArea.Hospital, 4672, 2, "ai scenario position"),
        new(OriginalSaveArea.Hospital, 4677, 1, "ai name number"),
        new(OriginalSaveArea.Hospital, 4678, 8, "ai skill sums"),
        new(OriginalSaveArea.Hospital, 4694, 1, "open"),
    ];

    /// <summary>
    /// Describes one 14-byte record per object type, starting at hospital offset 2330, and labels
    /// each field inside it. The five fields leave bytes 4 to 7 of every record unlisted, so Find
    /// matches nothing there. This block is spread into All between "policy" and "reputation",
    /// which puts its entries ahead of every later hospital entry in the search order.
    /// </summary>
    static IEnumerable<OriginalSaveField> ObjectTypeFields()
    {
        (int Offset, int Length, string Name)[] fields =
        [
            (0, 4, "cost"),
            (8, 2, "start strength"),
            (10, 2, "bought"),
            (12, 1, "available"),
            (13, 1, "improvements x2"),
        ];
        // 62 types times 5 fields yield 310 entries. Type 5's cost sits at 2330 + 5 * 14 + 0 =
        // 2400 to 2403. The last type's final byte is 2330 + 61 * 14 + 13 = 3197, so the block
        // ends just before "reputation" at 3198. The iterator is lazy, but the collection
        // expression in All runs it to the end once.
        for (int type = 0; type < 62; type++)
        foreach ((int offset, int length, string name) in fields)
            yield return new(
                OriginalSaveArea.Hospital,
                2330 + type * 14 + offset,
                length,
                $"object type {type} {name}");
    }

    /// <summary>
    /// Describes one 38-byte record per disease, starting at hospital offset 544, right after
    /// "policy" (535, length 9) ends. Bytes 26, 34 and 35 of each record have no field, so Find
    /// returns nothing for them. In All the block sits between "staff counts" and "litter/rats?".
    /// </summary>
    static IEnumerable<OriginalSaveField> DiseaseFields()
    {
        (int Offset, int Length, string Name)[] fields =
        [
            (0, 4, "reputation"),
            (4, 4, "reputation points"),
            (8, 4, "reputation visits"),
            (12, 4, "charge"),
            (16, 4, "charge percent"),
            (20, 4, "money earned"),
            (24, 2, "drug cost"),
            (27, 1, "drug effectiveness"),
            (28, 1, "can treat now"),
            (29, 1, "discovered"),
            (30, 2, "recoveries"),
            (32, 2, "fatalities"),
            (36, 2, "turned away"),
        ];
        // 47 diseases times 13 fields give 611 entries. Disease 2's charge is at 544 + 2 * 38 + 12
        // = 632 to 635. Disease 46's "turned away" starts at 544 + 46 * 38 + 36 = 2328 and ends
        // before 2330, exactly where the object type block begins, so the two generated blocks
        // meet without overlapping.
        for (int disease = 0; disease < 47; disease++)
        foreach ((int offset, int length, string name) in fields)
            yield return new(
                OriginalSaveArea.Hospital,
                544 + disease * 38 + offset,
                length,
                $"disease {disease} {name}");
    }

    /// <summary>
    /// Ranges are half-open. "money" at 53 with length 4 covers 53 to 56, and 57 to 60 match no entry ("loan" starts at 61).
    /// Every call scans the whole list, about a thousand entries once both generated blocks are
    /// counted, and stops at the first hit. When no entry covers the offset, the result is
    /// FirstOrDefault's default.
    /// </summary>
    public static OriginalSaveField? Find(OriginalSaveArea area, int offset) =>
        All.FirstOrDefault(field => field.Area == area &&
            offset >= field.Offset && offset < field.Offset + field.Length);

    // The same, for an absolute .SAV offset.
    public static OriginalSaveField? FindInFile(int offset)
    {
        (OriginalSaveArea area, int at) = OriginalSaveGame.Locate(offset);
        // Locate splits the absolute offset into an area and an offset within it. Find then
        // searches only that area's entries, so an offset that Locate places in, for example, the
        // Hospital area is never matched against File entries, even one with the same number.
        return Find(area, at);
    }
}

// One reconstructed tile.
public readonly record struct OriginalSaveTile(
    ushort Entity,
    byte Floor,
    byte NorthWall,
    byte WestWall,
    byte Flags,
    byte Extra,
    byte Owner);
