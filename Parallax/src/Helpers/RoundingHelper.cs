/*
 * Rounds to the nearest quarter: 1.13 / 25 = 0.0452, rounded to 0.05, times 25 gives 1.25.
 */
using System;

namespace Parallax.Helpers
{
    public class RoundingHelper
    {
        public static double RoundToPoint25(double value)
        {
            value = value / 25;
            value = Math.Round(value, 2);
            value = value * 25;
            value = Math.Round(value, 2);
            return value;
        }
    }
}
