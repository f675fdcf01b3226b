/*
 * Looks up tooltip text by index in section 32 of the host's texts, or returns the fallback when
 * none is found.
 */
using BrileRel.Sim.Definitions;

namespace BrileRel.Client.Ui;

internal static class OriginalTooltips
{
    public static string Get(IWindowHost host, int index, string fallback)
        => host.Texts?.String(32, index) ?? fallback;
}
