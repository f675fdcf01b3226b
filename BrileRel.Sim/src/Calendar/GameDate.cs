using System.Globalization;

namespace BrileRel.Sim.Calendar
{
    /// <summary>
    /// The hospital calendar. A year has twelve months with the usual month lengths and no leap years. Each day
    /// has fifty hours, numbered from zero.
    /// </summary>
    public readonly record struct GameDate(int Year, int Month, int Day, int Hour)
    {
        /// <summary>The number of hours in one game day.</summary>
        public const int HoursPerDay = 50;

        /// <summary>The sum of the twelve month lengths.</summary>
        public const int DaysPerYear = 365;

        /// <summary>
        /// Index zero is January, so DaysIn subtracts one from the month. February stays at 28 and
        /// the twelve lengths add up to DaysPerYear.
        /// </summary>
        private static readonly int[] MonthLengths =
        [
            31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31,
        ];

        /// <summary>The first hour of the first day of the first year.</summary>
        public static GameDate Start => new(1, 1, 1, 0);

        /// <summary>How many days this month has.</summary>
        public int DaysInMonth => DaysIn(Month);

        /// <summary>The month of the whole game, one on the first of the first year and twelve more with each year.</summary>
        public int MonthOfGame => (Year - 1) * 12 + Month;

        /// <summary>True on the last day of a month.</summary>
        public bool IsLastDayOfMonth => Day == DaysInMonth;

        /// <summary>True on the last day of the year.</summary>
        public bool IsLastDayOfYear => Month == 12 && IsLastDayOfMonth;

        /// <summary>How many days the month has.</summary>
        public static int DaysIn(int month)
        {
            // Months outside one to twelve throw rather than read past the table.
            System.ArgumentOutOfRangeException.ThrowIfLessThan(month, 1);
            System.ArgumentOutOfRangeException.ThrowIfGreaterThan(month, 12);
            return MonthLengths[month - 1];
        }

        /// <summary>The date a number of hours from the first is on.</summary>
        public static GameDate FromHours(long hours)
        {
            System.ArgumentOutOfRangeException.ThrowIfNegative(hours);
            // For example, 18300 hours is day 366 and hour 0, which gives year 2 and day 1 of that
            // year: 2 January of year 2.
            var days = hours / HoursPerDay;
            var hour = (int)(hours % HoursPerDay);
            var year = (int)(days / DaysPerYear) + 1;
            var dayOfYear = (int)(days % DaysPerYear);
            var month = 1;
            // Whole months are taken off until the remainder falls inside one. The remainder is
            // below 365, so the loop stops at December at the latest.
            while (dayOfYear >= DaysIn(month))
            {
                dayOfYear -= DaysIn(month);
                month++;
            }
            // Days count from one, so the zero-based remainder gets one added.
            return new GameDate(year, month, dayOfYear + 1, hour);
        }

        /// <summary>The number of hours from the first to this one.</summary>
        public long ToHours()
        {
            // Year is widened to long before the multiply, so large years cannot overflow int.
            var days = ((long)Year - 1) * DaysPerYear + Day - 1;
            for (var month = 1; month < Month; month++)
            {
                days += DaysIn(month);
            }
            return days * HoursPerDay + Hour;
        }

        /// <inheritdoc />
        public override string ToString()
        {
            // The invariant culture gives the same text on every machine, for example
            // "2-01-02T07".
            return string.Create(CultureInfo.InvariantCulture, $"{Year}-{Month:00}-{Day:00}T{Hour:00}");
        }
    }
}
