using System.Text;

namespace GameFolder;

/// <summary>
/// The language strings <c>LANG-n.DAT</c>: a u16 section count, a u16 string count a section, then every
/// string NUL-terminated. Sections hold 250 strings; those the program reads as data (staff names and
/// descriptions, disease names and texts, visitors, the level briefings, the room descriptions) get
/// placeholder texts, and the rest are empty, which the program reads as missing and answers with its
/// own English text.
/// </summary>
internal static class Texts
{
    private const int Sections = 70, Strings = 250;

    public static byte[] LanguageFile()
    {
        var sections = new string[Sections][];
        for (int section = 0; section < Sections; section++)
            sections[section] = Enumerable.Repeat(string.Empty, Strings).ToArray();

        string[] classes = ["Nurse", "Doctor", "Handyman", "Receptionist"];
        classes.CopyTo(sections[0], 0);
        for (int i = 1; i <= 44; i++)
            sections[3][i] = $"Condition {i + 1}";
        string[] starts = ["Ab", "Bar", "Cor", "Dal", "Eb", "Fen", "Gar", "Hol", "Ing", "Jar", "Kel", "Lam", "Mor",
            "Nor", "Ost", "Pel", "Quin", "Ros", "Sal", "Tor", "Ul", "Ver", "Wil", "Yar", "Zel"];
        string[] ends = ["by", "den", "ford", "ham", "ley", "more", "ner", "son", "ton", "well", "worth"];
        starts.CopyTo(sections[8], 0);
        ends.CopyTo(sections[9], 0);
        sections[8] = [.. sections[8].Take(starts.Length)];
        sections[9] = [.. sections[9].Take(ends.Length)];
        for (int vip = 0; vip <= 10; vip++)
            sections[41][vip] = $"Visitor {vip}";
        // The disease texts: cause, symptoms and cure of each, from entry 61 on.
        for (int i = 61; i < 61 + 35 * 3; i++)
            sections[43][i] = ((i - 61) % 3) switch { 0 => "Cause: a placeholder.", 1 => "Symptoms: a placeholder.", _ => "Cure: a placeholder." };
        sections[45] = [.. Enumerable.Range(1, 37).Select(i => $" Trait {i}.")];
        sections[46] = [.. Enumerable.Range(1, 15).Select(i => $"Good worker {i}.")];
        sections[47] = [.. Enumerable.Range(1, 15).Select(i => $"Poor worker {i}.")];
        // The level briefings: from entry 1 on, a "." opens each level's lines, ".." ends them.
        var briefings = new List<string> { "Briefings" };
        for (int level = 1; level <= 12; level++)
            briefings.AddRange([".", $"Level {level}: build a working hospital and cure the patients who come."]);
        briefings.Add("..");
        briefings.CopyTo(sections[53], 0);
        // The room descriptions: from entry 13 on, a "." opens each of the 25 rooms, ".." ends them.
        var rooms = new List<string>();
        for (int room = 1; room <= 25; room++)
            rooms.AddRange([".", $"Room {room}: a room of the hospital.//"]);
        rooms.Add("..");
        rooms.CopyTo(sections[56], 13);

        var file = new MemoryStream();
        var writer = new BinaryWriter(file);
        writer.Write((ushort)Sections);
        foreach (string[] section in sections)
            writer.Write((ushort)section.Length);
        foreach (string text in sections.SelectMany(section => section))
        {
            writer.Write(Encoding.ASCII.GetBytes(text));
            writer.Write((byte)0);
        }
        return file.ToArray();
    }
}
