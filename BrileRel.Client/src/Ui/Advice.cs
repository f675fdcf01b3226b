using System.Text;
using BrileRel.Content;

namespace BrileRel.Client.Ui;

/// <summary>
/// One advice message presented by the in-game advisor screen.
/// </summary>
/// <param name="Section">The string section holding the line; 0 when the line has no string section.</param>
/// <param name="Index">The line inside <paramref name="Section"/>.</param>
/// <param name="Fallback">The English line used when the original texts do not carry it.</param>
/// <param name="Name">A named text looked up before the string section.</param>
internal sealed record Advice(int Section, int Index, string Fallback, string? Name = null)
{
    /// <summary>
    /// The advisory text: the named text when one is declared, its string section otherwise, the
    /// <see cref="Fallback"/> line for the rest, with the arguments formatted in place of each
    /// <c>%d</c> and <c>%s</c>, in order.
    /// </summary>
    public string Text(OriginalTexts? texts, params object[] arguments)
    {
        // Null texts or a missing entry falls through to the next source; Section 0 skips the
        // section lookup.
        string template = (Name is null ? null : texts?.Named(Name))
            ?? (Section > 0 ? texts?.String(Section, Index) : null)
            ?? Fallback;
        int next = 0;
        StringBuilder formatted = new(template.Length);
        for (int i = 0; i < template.Length; i++)
        {
            if (template[i] == '%' && i + 1 < template.Length
                && (template[i + 1] == 'd' || template[i + 1] == 's'))
            {
                // A placeholder with no argument left becomes empty, and extra arguments are
                // ignored; the invariant culture keeps numbers free of locale separators.
                formatted.Append(next < arguments.Length
                    ? Convert.ToString(arguments[next++], System.Globalization.CultureInfo.InvariantCulture)
                    : string.Empty);
                // Skips the type letter; a '%' followed by any other character is copied as is.
                i++;
            }
            else
            {
                formatted.Append(template[i]);
            }
        }
        return formatted.ToString();
    }
}
