/*
 * Sample standard deviation: take the mean, sum the squared deviations and divide by count minus
 * one; the plain float overload computes the mean and calls the overload that takes it.
 */
namespace garviRa
{
    using System;
    using System.Linq;
    using System.Collections.Generic;

    /// <summary>
    /// Sample standard deviation (n - 1), as GmdMath's correlations need.
    /// </summary>
    public static class StdDevExtensions
    {
        public static double StdDev(this IEnumerable<double> values)
        {
            var average = values.Average();
            // A single value gives 0/0, so NaN, and an empty sequence makes Average throw.
            return Math.Sqrt(values.Sum(x => Math.Pow(x - average, 2)) / (values.Count() - 1));
        }

        public static double StdDev(this IEnumerable<float> values)
        {
            return values.StdDev(values.Average());
        }

        public static double StdDev(this IEnumerable<float> values, double average)
        {
            return Math.Sqrt(values.Sum(x => Math.Pow(x - average, 2)) / (values.Count() - 1));
        }
    }
}
