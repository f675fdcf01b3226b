/*
 * Declares enums naming save areas and chart series; members take default values counting up from
 * zero.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace BrileRel.Formats;

public enum OriginalSaveArea
{
    File,
    Tile,
    Entity,
    Room,
    Hospital,
}

public enum OriginalSaveChart
{
    Wages,
    MoneyIn,
    MoneyOut,
    Balance,
    Visitors,
    Deaths,
    Cures,
    Reputation,
}
