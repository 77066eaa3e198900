/*
 * Returns a uniform double from min up to, but not including, max, using the supplied Random.
 */
using System;

namespace Miravik.Common
{
    public class MiravikMath
    {

        public static double RandomDouble(double min, double max, Random random)
        {
            double result = random.NextDouble();
            return min + result * (max - min);
        }
    }
}
