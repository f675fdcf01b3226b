/*
 * Simulates heat per tile on a scale where 65535 is 50 °C; the Start value of 8192 is about 6.25
 * °C. Each Update blends every tile with its four neighbours, then pulls it toward a source: the
 * outside air, its radiator, or slow cooling. Results go into a second buffer that is then swapped
 * in, so every tile reads only the previous step's values. Only the current buffer is saved.
 */
using BrileRel.Sim.Serialization;

namespace BrileRel.Sim.Maps;

public sealed class TileTemperatures
{
    // The 0..50°C range is normalised to 0..65535.
    public const ushort Start = 8192;
    public const ushort Max = ushort.MaxValue;

    private ushort[] _current;
    private ushort[] _next;

    public TileTemperatures(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        Width = width;
        Height = height;
        _current = new ushort[width * height];
        _next = new ushort[width * height];
        Array.Fill(_current, Start);
    }

    public int Width { get; }
    public int Height { get; }
    public ushort this[int x, int y] => _current[(y * Width) + x];
    public decimal Celsius(int x, int y) =>
        this[x, y] * (decimal)50 / ushort.MaxValue;

    /// <summary>
    /// month runs from 1 to 12. June gives 15 / 50 * 65535 = 19660.5, which is truncated to 19660.
    /// </summary>
    public static ushort OutsideTemperature(int month) => (ushort)(
        OutsideCelsius[month - 1] / 50 * ushort.MaxValue);

    /// <summary>
    /// Maps heat tenths to 25% of the range plus 3% per tenth: 5 gives 0.40 * 65535 = 26214. Above
    /// 25 the result passes 65535, and the decimal-to-ushort conversion throws OverflowException.
    /// </summary>
    public static ushort RadiatorTemperature(int heatTenths) => (ushort)(
        ((decimal)25 / 100 + heatTenths * (decimal)3 / 100) * ushort.MaxValue);

    /// <summary>
    /// radiators is indexed like the tiles, y * Width + x. map must have the same size, because its
    /// checked indexer is used for every tile.
    /// </summary>
    internal void Update(LevelMap map, ushort air, ReadOnlySpan<ushort> radiators)
    {
        for (int y = 0; y < Height; y++)
            for (int x = 0; x < Width; x++)
            {
                int index = (y * Width) + x;
                ref MapTile tile = ref map[x, y];
                uint sum = 0, weight = 0;
                weight += Neighbour(map, ref sum, tile, tile.Has(TileFlags.CanTravelNorth), x, y - 1);
                weight += Neighbour(map, ref sum, tile, tile.Has(TileFlags.CanTravelSouth), x, y + 1);
                weight += Neighbour(map, ref sum, tile, tile.Has(TileFlags.CanTravelEast), x + 1, y);
                weight += Neighbour(map, ref sum, tile, tile.Has(TileFlags.CanTravelWest), x - 1, y);

                uint external;
                uint sourceWeight;
                if (tile.Has(TileFlags.Hospital))
                {
                    if (radiators[index] != 0)
                    {
                        // Heated hospital tiles are sustained by their radiator.
                        external = Math.Max(radiators[index], air);
                        // A ratio of 2 moves the tile halfway toward the source on each step.
                        sourceWeight = 2;
                    }
                    else
                    {
                        // Unheated hospital tiles cool down very slowly.
                        external = 0;
                        // Starting from 8192, one step gives 8192 * 999 / 1000 = 8183.
                        sourceWeight = 1000;
                    }
                }
                else
                {
                    // Tiles outside the hospital follow the outside air.
                    external = air;
                    sourceWeight = 100;
                }

                ushort current = _current[index];
                // The neighbour blend is (current * 3 + mean) / 4. A tile with no neighbours on
                // the map skips it.
                if (weight != 0)
                    current = Merge(current, sum / weight, 4);
                _next[index] = Merge(current, external, sourceWeight);
            }

        (_current, _next) = (_next, _current);
    }

    /// <summary>
    /// Weighted average truncated toward zero. A ratio of 1 returns other, and every term fits in
    /// uint for ratios up to 1000.
    /// </summary>
    private static ushort Merge(uint temperature, uint other, uint ratio) =>
        (ushort)((temperature * (ratio - 1) + other) / ratio);

    /// <summary>
    /// Adds a neighbour's previous temperature with weight 4 when travel is open or both tiles
    /// agree on the Hospital and Room flags, and weight 1 otherwise, so heat crosses walls between
    /// unlike areas slowly. A neighbour off the map adds nothing.
    /// </summary>
    private uint Neighbour(LevelMap map, ref uint sum, in MapTile tile, bool canTravel, int x, int y)
    {
        if ((uint)x >= Width || (uint)y >= Height)
            return 0;
        uint temperature = _current[(y * Width) + x];
        ref MapTile other = ref map[x, y];
        uint weight = (uint)(canTravel
            || (other.Has(TileFlags.Hospital) == tile.Has(TileFlags.Hospital)
                && other.Has(TileFlags.Room) == tile.Has(TileFlags.Room))
                ? 4 : 1);
        sum += temperature * weight;
        return weight;
    }

    internal void Write(SimWriter writer)
    {
        foreach (ushort temperature in _current)
            writer.WriteUInt16(temperature);
    }

    /// <summary>
    /// width and height come from the caller and must match the saved map, because only the values
    /// are stored.
    /// </summary>
    internal static TileTemperatures Read(SimReader reader, int width, int height)
    {
        TileTemperatures result = new(width, height);
        for (int i = 0; i < result._current.Length; i++)
            result._current[i] = reader.ReadUInt16();
        return result;
    }

    /// <summary>
    /// Monthly outside temperatures in degrees Celsius.
    /// </summary>
    private static readonly decimal[] OutsideCelsius =
    [
        (decimal)4.1, (decimal)4.4, (decimal)6.3, (decimal)8.65, (decimal)11.95,
        15, (decimal)16.95, (decimal)16.55, (decimal)14.15, (decimal)10.5,
        (decimal)6.8, (decimal)4.75,
    ];
}
