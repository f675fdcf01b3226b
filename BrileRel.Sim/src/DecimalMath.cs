namespace BrileRel.Sim;

/// <summary>
/// Square root and natural logarithm in decimal arithmetic only, so every machine gets the same
/// digits (floating point may differ between them).
/// </summary>
public static class DecimalMath
{
    /// <summary>ln 2 to the 28 digits a decimal holds.</summary>
    private const decimal Ln2 = 0.6931471805599453094172321215m;

    /// <summary>The square root by Newton's method, until a step changes nothing.</summary>
    public static decimal Sqrt(decimal value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value);
        if (value == 0m)
            return 0m;
        decimal root = value > 1m ? value / 2m : 1m;
        // Each step about doubles the correct digits; the cap ends a step that swings between the
        // two decimals either side of the root.
        for (var step = 0; step < 200; step++)
        {
            decimal next = (root + value / root) / 2m;
            if (next == root)
                break;
            root = next;
        }
        return root;
    }

    /// <summary>
    /// The natural logarithm: <paramref name="value"/> is halved or doubled into 1..2, and the rest is
    /// 2 atanh((x - 1) / (x + 1)), summed until a term adds nothing.
    /// </summary>
    public static decimal Ln(decimal value)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value);
        var halvings = 0;
        while (value >= 2m)
        {
            value /= 2m;
            halvings++;
        }
        while (value < 1m)
        {
            value *= 2m;
            halvings--;
        }
        decimal y = (value - 1m) / (value + 1m);
        decimal ySquared = y * y;
        decimal power = y;
        decimal sum = 0m;
        for (var n = 1; power != 0m; n += 2)
        {
            decimal term = power / n;
            if (term == 0m)
                break;
            sum += term;
            power *= ySquared;
        }
        return halvings * Ln2 + 2m * sum;
    }
}
