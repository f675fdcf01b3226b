using BrileRel.Content;
using BrileRel.Sim.Definitions;

namespace BrileRel.Client.Ui;

/// <summary>A named string from the host's texts, or the fallback when none
/// is loaded or the name is unknown.</summary>
internal static class CorsixText
{
    /// <summary>
    /// A missing table and an unknown name both give the fallback.
    /// </summary>
    public static string Get(IWindowHost host, string name, string fallback)
        => host.Texts?.Named(name) ?? fallback;
}

/// <summary>The read accessor for the loaded strings table, so every window
/// names rooms, equipment and the rest the same way. Fallbacks stay where the
/// scenario ships untranslated data.</summary>
internal static class UiText
{
    /// <summary>
    /// Null until a table is loaded; every lookup then yields its fallback or the id.
    /// </summary>
    public static OriginalTexts? Current { get; set; }

    /// <summary>The named string, or the fallback when no table is loaded or
    /// it does not hold the name.</summary>
    public static string Get(string name, string fallback)
        => Current?.Named(name) ?? fallback;

    /// <summary>The named string with its numbered placeholders (and any
    /// brackets around them) removed, for use as a plain label.</summary>
    public static string Label(string name, string fallback)
        => System.Text.RegularExpressions.Regex.Replace(Get(name, fallback), "\\(?%\\d+%\\)?", string.Empty).Trim();

    /// <summary>A room's short name, or the scenario's name for it.</summary>
    public static string Room(RoomDefinition room) => Get("rooms_short." + RoomKey(room.Id), room.Name);

    /// <summary>A room's short name by id alone, the scenario's name when the
    /// content knows the room.</summary>
    public static string RoomName(GameContent content, string roomId)
    {
        var room = content.FindRoom(roomId);
        // Without a definition the table is still asked, then the id itself is shown.
        return room is null ? Get("rooms_short." + RoomKey(roomId), roomId) : Room(room);
    }

    /// <summary>A room's long name; without it the sim's definition name, and
    /// failing that the id.</summary>
    public static string RoomLongName(IWindowHost host, string roomId)
        => host.Texts?.Named("rooms_long." + RoomKey(roomId))
           ?? host.Simulation.Content.FindRoom(roomId)?.Name ?? roomId;

    /// <summary>A piece of equipment's name, or the scenario's name for it.</summary>
    public static string Object(ObjectDefinition definition) => Get("object." + ObjectKey(definition.Id), definition.Name);

    /// <summary>Equipment by id alone, the scenario's name when the content
    /// knows the object.</summary>
    public static string ObjectName(GameContent content, string objectId)
    {
        var definition = content.FindObject(objectId);
        // Same order as RoomName: the table by mapped key, then the id.
        return definition is null ? Get("object." + ObjectKey(objectId), objectId) : Object(definition);
    }

    /// <summary>A room's short name by id alone, the id when the table has
    /// none.</summary>
    public static string RoomName(string roomId) => Get("rooms_short." + RoomKey(roomId), roomId);

    /// <summary>A piece of equipment's name by id alone, the id when the table
    /// has none.</summary>
    public static string ObjectName(string objectId) => Get("object." + ObjectKey(objectId), objectId);

    /// <summary>One name for an id that may be a room or an object; rooms win
    /// where one id is both.</summary>
    public static string ObjectOrRoomName(string id)
        => Current?.Named("rooms_short." + RoomKey(id)) ?? ObjectName(id);

    /// <summary>The table's keys for room ids.</summary>
    private static string RoomKey(string id) => id switch {
        "gp" => "gps_office",
        "psych" => "psychiatric",
        "research" => "research_room",
        "slack_tongue" => "tongue_clinic",
        "staff_room" => "staffroom",
        "training" => "training_room",
        _ => id,
    };

    /// <summary>The table's keys for object ids.</summary>
    private static string ObjectKey(string id) => id switch {
        "analyser" => "atom_analyser",
        "autopsy" => "auto_autopsy",
        "entrance_left_door" => "entrance_left",
        "entrance_right_door" => "entrance_right",
        "swing_door_left" => "swing_door1",
        "swing_door_right" => "swing_door2",
        "extinguisher" => "fire_extinguisher",
        "gates_to_hell" => "gates_of_hell",
        "loo" => "toilet",
        "operating_table_b" => "operating_table",
        "radiation_shield_b" => "radiation_shield",
        "sink" => "toilet_sink",
        _ => id,
    };

    /// <summary>The named string with its placeholders filled in (see
    /// <see cref="Fill"/>).</summary>
    public static string Format(string name, string fallback, params object[] args)
        => Fill(Get(name, fallback), args);

    /// <summary>Fills a template's placeholders: "%d" and "%s" take the next
    /// argument, "%3%" the third, "%%" is a literal percent sign. Missing
    /// arguments become empty.</summary>
    public static string Fill(string template, params object[] args)
    {
        // Numbered placeholders are 1-based, so %0% and any index past the end give empty text;
        // values use the invariant culture.
        string Argument(int index) => index >= 0 && index < args.Length
            ? Convert.ToString(args[index],
System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty : string.Empty;
        // No percent sign means nothing to fill, so the template comes back as is.
        if (!template.Contains('%', StringComparison.Ordinal)) return template;
        var output = new System.Text.StringBuilder(template.Length + 16);
        // Counter for %d and %s only; numbered placeholders do not move it, e.g. "%2% %s" with
        // ("a", "b") gives "b a".
        var next = 0;
        for (var i = 0; i < template.Length; i++) {
            var ch = template[i];
            // A percent sign as the last character is kept.
            if (ch != '%' || i + 1 >= template.Length) { output.Append(ch); continue; }
            var after = template[i + 1];
            if (after == '%') { output.Append('%'); i++; continue; }
            // Example: "%s costs %d%%" with ("Desk", 5) gives "Desk costs 5%".
            if (after is 'd' or 's') { output.Append(Argument(next++)); i++; continue; }
            if (char.IsAsciiDigit(after)) {
                var end = i + 1;
                while (end < template.Length && char.IsAsciiDigit(template[end])) end++;
                // Digits not closed by a percent sign, as in "%5x", leave the percent sign in
                // place and the digits are copied as plain text.
                if (end < template.Length && template[end] == '%') {
                    output.Append(Argument(int.Parse(template.AsSpan(i + 1, end - i - 1),
                        System.Globalization.CultureInfo.InvariantCulture) - 1));
                    // i lands on the closing percent sign; the loop's increment steps past it.
                    i = end;
                    continue;
                }
            }
            output.Append(ch);
        }
        return output.ToString();
    }
}
