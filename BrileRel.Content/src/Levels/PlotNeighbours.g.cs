namespace BrileRel.Content.Levels;

using Sim = BrileRel.Sim.Economy;

/// <summary>
/// Neighbouring-plot table per campaign level.
/// </summary>
public static class PlotNeighbours
{
    private static readonly (int Level, int Plot, int[] Neighbours)[] Table = {
        (6, 7, [1, 6]),
        (7, 7, [2]),
        (8, 4, [5]),
        (9, 8, [4, 5, 6]),
        (9, 5, [2, 6, 8]),
        (9, 6, [7, 8]),
        (9, 7, [2, 6]),
        (10, 3, [10, 4]),
        (10, 7, [2]),
        (10, 9, [2]),
        (10, 4, [3, 12]),
        (10, 5, [3]),
        (10, 10, [2]),
        (10, 6, [3]),
        (10, 8, [3, 11]),
        (10, 11, [6, 8]),
        (10, 12, [1, 4]),
        (10, 13, [7]),
        (10, 14, [6]),
        (11, 4, [1, 2]),
        (11, 6, [1]),
        (11, 5, [1, 3]),
        (11, 7, [4, 6]),
        (11, 9, [8]),
        (12, 6, [4, 8]),
        (12, 9, [3, 7]),
        (12, 7, [5, 9]),
        (12, 10, [4, 11]),
        (12, 11, [4, 10]),
        (12, 13, [5, 14]),
        (12, 14, [7, 13]),
        (20, 13, [15, 7, 5]),
        (20, 15, [13, 14, 17]),
        (20, 14, [6, 15]),
        (20, 17, [16, 15]),
        (22, 3, [1, 8]),
        (22, 4, [2, 10]),
        (22, 9, [8]),
        (22, 11, [10]),
        (23, 10, [11]),
        (23, 11, [12]),
        (23, 12, [9]),
        (30, 8, [5, 7, 9]),
        (30, 12, [10, 11, 14]),
        (30, 13, [14]),
        (30, 4, [5]),
        (33, 5, [6, 8]),
        (34, 7, [4, 6, 8]),
        (34, 12, [10, 11, 14]),
        (40, 7, [5, 6, 8, 9]),
        (40, 11, [8, 14, 12]),
        (40, 10, [9, 13, 18]),
        (40, 26, [22, 23, 27, 28]),
        (40, 25, [17, 21, 24, 29]),
    };

    /// <summary>Neighbour table for an original campaign level; empty when unknown.</summary>
    public static IReadOnlyList<Sim.ParcelNeighbours> ForLevel(int? levelNumber)
    {
        if (levelNumber is not { } level) return [];
        var rows = new List<Sim.ParcelNeighbours>();
        rows.AddRange(Table.Where(row => row.Level == level)
            .Select(row => new Sim.ParcelNeighbours(row.Plot, row.Neighbours)));
        return rows.AsReadOnly();
    }
}
