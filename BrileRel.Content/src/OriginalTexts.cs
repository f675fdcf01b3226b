/*
 * Resolves the game's display text for diseases, rooms, level introductions, VIP names and staff
 * from an optional language file, falling back to the original string table when that file gives
 * nothing usable. Each text is looked up by key in `LanguageStrings` first, and only an empty or
 * missing value sends the lookup to fixed sections and indices of the `StringTable`.
 * `OriginalTexts` owns a `StaffTexts` built from the same two sources, and it parses the room
 * descriptions lazily on first use and then caches them. `StaffTexts` builds its word lists once
 * in its constructor and derives each staff member's name and description from a generator seeded
 * by profile fields.
 */
using System.Collections.Frozen;
using System.Globalization;
using System.Text;
using BrileRel.Content.Languages;
using BrileRel.Formats;
using BrileRel.Sim.Staff;

namespace BrileRel.Content;

/// <summary>
/// Cause, Symptoms and Cure are null for entries that have only a name, such as the diagnosis rooms
/// and autopsy.
/// </summary>
public sealed record DiseaseText(string Name, string? Cause, string? Symptoms, string? Cure);

public sealed class OriginalTexts
{
    private const int DiseaseNamesSection = 3;
    private const int VipNamesSection = 41;
    private const int FaxesAndDiseasesSection = 43;
    /// <summary>
    /// Both numbers are one-based: Name points into the disease-name section, and Description
    /// points at the cause entry, with symptoms and cure in the two entries after it. A Description
    /// of 0 marks a name-only entry.
    /// </summary>
    private static readonly FrozenDictionary<string, (int Name, int Description)> Diseases = new Dictionary<string, (int Name, int Description)>(StringComparer.Ordinal)
    {
        ["diag_gp"] = (2, 0), ["bloaty_head"] = (3, 62), ["hairyitis"] = (4, 65), ["king_complex"] = (5, 68),
        ["invisibility"] = (6, 71), ["serious_radiation"] = (7, 74), ["slack_tongue"] = (8, 77), ["alien_dna"] =
            (9, 80),
        ["fractured_bones"] = (10, 83), ["baldness"] = (11, 86), ["discrete_itching"] = (12, 89), ["jellyitis"] =
            (13, 92),
        ["sleeping_illness"] = (14, 95), ["pregnant"] = (15, 98), ["transparency"] = (16, 101), ["uncommon_cold"] =
            (17, 104),
        ["broken_wind"] = (18, 107), ["spare_ribs"] = (19, 110), ["kidney_beans"] = (20, 113), ["broken_heart"] =
            (21, 116),
        ["ruptured_nodules"] = (22, 119), ["tv_personalities"] = (23, 122), ["infectious_laughter"] = (24, 125),
        ["corrugated_ankles"] = (25, 128),
        ["chronic_nosehair"] = (26, 131), ["third_degree_sideburns"] = (27, 134), ["fake_blood"] = (28, 137),
        ["gastric_ejections"] = (29, 140),
        ["the_squits"] = (30, 143), ["iron_lungs"] = (31, 146), ["sweaty_palms"] = (32, 149), ["heaped_piles"] =
            (33, 152),
        ["gut_rot"] = (34, 155), ["golf_stones"] = (35, 158), ["unexpected_swelling"] = (36, 161), ["diag_scanner"] =
            (37, 0),
        ["diag_blood_machine"] = (38, 0), ["diag_cardiogram"] = (39, 0), ["diag_x_ray"] = (40, 0), ["diag_ultrascan"] =
            (41, 0),
        ["diag_general_diag"] = (42, 0), ["diag_ward"] = (43, 0), ["diag_psych"] = (44, 0), ["autopsy"] = (45, 0)
    }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// The order must match the order of the "."-separated blocks in the description section,
    /// because the parser gives the n-th block to the n-th id.
    /// </summary>
    private static readonly string[] DescribedRooms =
    [
        "gp", "psych", "ward", "operating_theatre", "pharmacy", "cardiogram", "scanner", "ultrascan", "blood_machine",
        "x_ray", "inflation", "dna_fixer", "hair_restoration", "slack_tongue", "fracture_clinic", "training",
        "electrolysis", "jelly_vat", "staff_room", "tv_room", "general_diag", "research", "toilets", "decontamination",
        "no_room"
    ];

    private const int HealthMinisterVip = 0;
    private const int LastVip = 10;
    private readonly StringTable _strings;
    /// <summary>
    /// Null until the first table fallback in RoomDescription, then parsed once and reused.
    /// </summary>
    private Dictionary<string, IReadOnlyList<string>>? _roomDescriptions;

    public OriginalTexts(StringTable strings, LanguageStrings? language = null)
    {
        _strings = strings;
        Language = language;
        Staff = new StaffTexts(strings, language);
    }

    public LanguageStrings? Language { get; }

    /// <summary>
    /// Yields null both when no language is loaded and when the key maps to an empty string, so
    /// callers can chain `??` fallbacks.
    /// </summary>
    public string? Named(string name)
    {
        var text = Language?.Get(name);
        return text is { Length: > 0 } ? text : null;
    }

    public StaffTexts Staff { get; }

    /// <summary>
    /// Section and index are one-based; the table fallback subtracts one from each, so String(54,
    /// 2) reads table section 53, entry 1.
    /// </summary>
    public string? String(int section, int index)
    {
        var text = Language?.Original(section, index);
        return text is { Length: > 0 } ? text : _strings.Get(section - 1, index - 1) is { Length: > 0 } old ? old : null;
    }

    /// <summary>
    /// Language paragraphs have "//" markers removed and are trimmed, and empty ones are dropped.
    /// If none survive, the parsed table text is used, which gives null for an id without a block.
    /// </summary>
    public IReadOnlyList<string>? RoomDescription(string roomId)
    {
        var configured = Language?.List("room_descriptions." + roomId);
        if (configured is { Count: > 0 })
        {
            var paragraphs = configured.Select(text => text.Replace("//", string.Empty, StringComparison.Ordinal).Trim())
                .Where(text => text.Length > 0).ToList();
            if (paragraphs.Count > 0) return paragraphs;
        }

        _roomDescriptions ??= ParseRoomDescriptions(_strings);
        return _roomDescriptions.GetValueOrDefault(roomId);
    }

    public DiseaseText? Disease(string diseaseId)
    {
        if (!Diseases.TryGetValue(diseaseId, out var entry)) return null;
        // The language keys differ from the ids for two entries, so "diag_gp" reads
        // "diseases.general_practice.*" and "pregnant" reads "diseases.pregnancy.*".
        var key = "diseases." + diseaseId switch
        {
            "diag_gp" => "general_practice", "pregnant" => "pregnancy", _ => diseaseId
        };
        // Unlike String, this reads the table directly with the section constant unchanged, and
        // only the one-based index is shifted.
        var name = Named(key + ".name") ?? _strings.Get(DiseaseNamesSection, entry.Name - 1);
        if (name is null) return null;
        // For bloaty_head (3, 62), the cause comes from entry 61 of the faxes section, the
        // symptoms from 62 and the cure from 63, unless the language file supplies each part.
        return entry.Description == 0 ? new(name, null, null, null) : new(name,
            Named(key + ".cause") ?? _strings.Get(FaxesAndDiseasesSection, entry.Description - 1),
            Named(key + ".symptoms") ?? _strings.Get(FaxesAndDiseasesSection, entry.Description),
            Named(key + ".cure") ?? _strings.Get(FaxesAndDiseasesSection, entry.Description + 1));
    }

    /// <summary>
    /// Falls back to the raw id when neither source has a name, so the result is never null.
    /// </summary>
    public string DiseaseName(string diseaseId) => Disease(diseaseId)?.Name ?? diseaseId;

    /// <summary>
    /// A language entry wins and is trimmed. Otherwise the original lines are grouped into blocks
    /// separated by "." lines, and level n picks the block after the n-th separator.
    /// </summary>
    public string? IntroductionText(int level)
    {
        var configured = Named("introduction_texts.level" + level.ToString(CultureInfo.InvariantCulture));
        if (configured is not null) return configured.Trim();
        var currentLevel = 0;
        var builder = new StringBuilder();
        // Starts at one-based index 2 and stops at a missing line or "..", with 0x1000 as an upper
        // bound. For the lines "A", "B", ".", "C", "..", level 0 gives "A B", level 1 gives "C"
        // and level 2 gives null.
        for (var index = 2; index < 0x1000; index++)
        {
            var line = String(54, index);
            if (line is null or "..") break;
            if (line == ".")
            {
                // Stops at the separator that ends the wanted block, so later blocks are never
                // read.
                if (currentLevel == level) break;
                currentLevel ++;
            }
            else if (currentLevel == level) builder.Append(builder.Length > 0 ? " " : string.Empty).Append(line);
        }

        return builder.Length > 0 ? builder.ToString() : null;
    }

    /// <summary>
    /// Valid numbers run from 0 to 10. Number 0 uses its own language key but the same table index
    /// 0, and any other number n reads key "vip_names.n" and table index n.
    /// </summary>
    public string? VipName(int number)
    {
        return number switch
        {
            < 0 or > LastVip => null,
            HealthMinisterVip => NonEmpty(Named("vip_names.health_minister") ?? _strings.Get(VipNamesSection, 0)),
            _ => NonEmpty(Named("vip_names." + number.ToString(CultureInfo.InvariantCulture)) ??
                          _strings.Get(VipNamesSection, number))
        };
    }

    private static string? NonEmpty(string? text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>
    /// Reads section 56 from entry 13 on. Each "." opens the next room in DescribedRooms order, and
    /// lines before the first "." are ignored because current is still null.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<string>> ParseRoomDescriptions(StringTable strings)
    {
        var result = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
        List<string>? current = null;
        var currentIndex = -1;
        const int canonicalDescriptionSection = 56;
        const int originalDataIndex = 12;
        for (var index = originalDataIndex + 1; ; index++)
        {
            var line = strings.Get(canonicalDescriptionSection, index);
            if (line is null or "..") break;
            if (line == ".")
            {
                currentIndex++;
                // After the 25 known ids are filled, any extra blocks are left unread.
                if (currentIndex >= DescribedRooms.Length) break;
                result[DescribedRooms[currentIndex]] = current = [string.Empty];
            }
            else if (current is not null)
            {
                // A line containing "//" ends a paragraph after its own text, so the next line
                // starts a new paragraph entry.
                var paragraph = line.Contains("//", StringComparison.Ordinal);
                line = line.Replace("//", string.Empty, StringComparison.Ordinal);
                // A trailing space is added after a line that ends with a period, so that a
                // sentence split over several lines joins with a gap.
                current[^1] += line.EndsWith('.') ? line + ' ' : line;
                if (paragraph) current.Add(string.Empty);
            }
        }

        // The cast holds because every value stored above is a List. This pass drops the empty
        // paragraph that a trailing "//" leaves and trims the spaces added after periods.
        foreach (var paragraphs in result.Values.Cast<List<string>>())
        {
            paragraphs.RemoveAll(string.IsNullOrWhiteSpace);
            for (var index = 0; index < paragraphs.Count; index++) paragraphs[index] = paragraphs[index].Trim();
        }

        return result;
    }
}

/// <summary>Original staff initials, names, broad professions, and description text.</summary>
public sealed class StaffTexts
{
    private const int GoodDescriptionsSection = 46;
    private const int StaffClassSection = 0;
    private const int NameStartsSection = 8;
    private const int NameEndsSection = 9;
    private const int MiscDescriptionsSection = 45;
    private const int BadDescriptionsSection = 47;
    private const int MiscDescriptionCount = 37;
    private const int GoodOrBadDescriptionCount = 15;
    /// <summary>
    /// Measured in UTF-8 bytes, not characters.
    /// </summary>
    private const int MaxDescriptionLength = 96;
    /// <summary>
    /// Skill below this value draws from the bad descriptions, and anything at or above it draws
    /// from the good ones.
    /// </summary>
    private const int GoodSkill = 550;
    private readonly IReadOnlyList<string> _nameStarts;
    private readonly IReadOnlyList<string> _nameEnds;
    private readonly IReadOnlyList<string> _misc;
    private readonly IReadOnlyList<string> _good;
    private readonly IReadOnlyList<string> _bad;
    private readonly IReadOnlyList<string> _classes;
    private readonly string[] _initials;

    public StaffTexts(StringTable strings, LanguageStrings? language = null)
    {
        // int.MaxValue leaves the name lists uncapped, while the description lists are cut to
        // fixed counts.
        _nameStarts = Choose(language, "humanoid_name_starts", strings, NameStartsSection, int.MaxValue);
        _nameEnds = Choose(language, "humanoid_name_ends", strings, NameEndsSection, int.MaxValue);
        _misc = Choose(language, "staff_descriptions.misc", strings, MiscDescriptionsSection, MiscDescriptionCount);
        _good = Choose(language, "staff_descriptions.good", strings, GoodDescriptionsSection,
            GoodOrBadDescriptionCount);
        _bad = Choose(language, "staff_descriptions.bad", strings, BadDescriptionsSection, GoodOrBadDescriptionCount);
        var classes = new List<string>();
        // The four keys map to table indices 0 to 3 in this order, and a class with neither source
        // becomes an empty string, which Profession later replaces with the enum name.
        classes.AddRange(new[] { "nurse", "doctor", "handyman", "receptionist" }.Select((key, index) =>
            language?.Get("staff_class." + key) is { Length: > 0 } text
                ? text
                : strings.Get(StaffClassSection, index) ?? string.Empty));
        _classes = classes.ToArray();
        // Computed from the final lists, so language-supplied names change the available initials.
        _initials = Initials(_nameStarts.Concat(_nameEnds));
    }

    public string Initial(StaffProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.ImportedName is { } imported) return imported.Initial.ToString();
        if (_initials.Length == 0) return "?";
        // A remainder of 0 maps to the last initial and any other remainder r maps to entry r-1:
        // with 10 initials, seed 23 gives entry 2 and seed 20 gives entry 9.
        var index = profile.NameSeed % _initials.Length;
        return index == 0 ? _initials[^1] : _initials[index - 1];
    }

    public string Name(StaffProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Imported indices that fall outside a list contribute an empty string rather than
        // throwing.
        if (profile.ImportedName is { } imported)
            return At(_nameStarts, imported.NameStart) + At(_nameEnds, imported.NameEnd);
        var random = RandomFor(profile);
        return Pick(_nameStarts, random) + Pick(_nameEnds, random);
    }

    public string FullName(StaffProfile profile) => Initial(profile) + ". " + Name(profile);

    public string Description(StaffProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        if (profile.ImportedName is { } imported)
        {
            var role = profile.Skill < GoodSkill ? _bad : _good;
            return At(role, imported.CharacterDescription) + At(_misc, imported.MiscDescription);
        }

        var random = RandomFor(profile);
        // These two discarded draws replay Name's picks so that the character and misc draws come
        // from the same point in the sequence every time.
        _ = Pick(_nameStarts, random);
        _ = Pick(_nameEnds, random);
        var character = Pick(profile.Skill < GoodSkill ? _bad : _good, random);
        var misc = Pick(_misc, random);
        // If the two parts together exceed 96 bytes, only the character text is kept. Otherwise a
        // final draw decides their order.
        if (Encoding.UTF8.GetByteCount(character) + Encoding.UTF8.GetByteCount(misc) > MaxDescriptionLength)
            return character;
        return random.Next(2) != 0 ? character + misc : misc + character;
    }

    private static string At(IReadOnlyList<string> list, int index) =>
        index >= 0 && index < list.Count ? list[index] : string.Empty;

    public string Profession(StaffClass staffClass) =>
        (int)staffClass < _classes.Count && _classes[(int)staffClass] is { Length: > 0 } name
            ? name
            : staffClass.ToString();

    private static string[] Initials(IEnumerable<string> names)
    {
        var bytes = Encoding.UTF8.GetBytes(string.Concat(names));
        var result = new List<string>();
        // The first 32 bytes of the joined names are skipped. Each remaining lead byte, together
        // with the continuation bytes after it, becomes one initial.
        for (var i = Math.Min(32, bytes.Length); i < bytes.Length;)
        {
            var start = i++;
            // Continuation bytes, the lead bytes 0xC0 and 0xC1, and bytes above 0xF4 never start
            // an initial and are passed over.
            if (bytes[start] is (>= 0x80 and < 0xC2) or > 0xF4) continue;
            while (i < bytes.Length && bytes[i] is >= 0x80 and <= 0xBF) i++;
            result.Add(Encoding.UTF8.GetString(bytes, start, i - start));
        }

        return result.ToArray();
    }

    /// <summary>
    /// An empty list returns an empty string without drawing, so it does not advance the generator.
    /// </summary>
    private static string Pick(IReadOnlyList<string> strings, Sim.SimRandom random) =>
        strings.Count == 0 ? string.Empty : strings[random.Next(strings.Count)];

    /// <summary>
    /// A non-empty language list wins and is cut to the first `limit` entries. Otherwise the table
    /// section is read from index 0, up to its size or the limit, whichever is smaller.
    /// </summary>
    private static IReadOnlyList<string> Choose(LanguageStrings? language, string name, StringTable strings,
        int section, int limit)
    {
        var configured = language?.List(name);
        if (configured is { Count: > 0 })
        {
            if (configured.Count <= limit) return configured;
            var limited = new List<string>();
            limited.AddRange(configured.Take(limit));
            return limited;
        }

        var values = new List<string>();
        values.AddRange(Enumerable.Range(0, Math.Min(strings.SectionSize(section), limit))
            .Select(index => strings[section, index]));
        return values;
    }

    /// <summary>
    /// Packs NameSeed into the upper 32 bits of the first seed and ORs attention to detail, hair,
    /// face and class in at bit offsets 12, 7, 2 and 0; ChinIndex is the second seed. Both seeds
    /// depend only on these profile fields.
    /// </summary>
    private static BrileRel.Sim.SimRandom RandomFor(StaffProfile profile) => new(
        (ulong)(uint)profile.NameSeed << 32 |
        (ulong)(uint)profile.AttentionToDetail << 12 |
        (ulong)(uint)profile.HairIndex << 7 |
        (ulong)(uint)profile.FaceIndex << 2 |
        (uint)profile.Class,
        (ulong)(uint)profile.ChinIndex);
}
