// Stand-in for the maker's support library: cal-array fill helpers (ArrayMath).
using System;
using System.Collections.Generic;

namespace Agilent.Apa
{
    public static class ArrayMath
    {
        /// <summary>
        /// Sets entries startIndex..stopIndex (inclusive) to value, growing the list as needed
        /// (new entries in front of startIndex get default(T)).
        /// </summary>
        public static void DefaultArray<T>(ref List<T> array, T value, int startIndex, int stopIndex)
        {
            if (array == null)
                array = new List<T>();
            int start = System.Math.Max(0, System.Math.Min(startIndex, stopIndex));
            int stop = System.Math.Max(startIndex, stopIndex);
            while (array.Count <= stop)
                array.Add(default(T));
            for (int i = start; i <= stop; i++)
                array[i] = value;
        }

        /// <summary>
        /// Writes the ramp startValue, startValue + step, … up to stopValue from entry 0,
        /// growing the list as needed (a zero or wrong-signed step writes startValue only).
        /// </summary>
        public static void DefaultArray(ref List<double> array, double startValue, double step, double stopValue)
        {
            if (array == null)
                array = new List<double>();
            int count = 1;
            if (step != 0 && (stopValue - startValue) / step >= 0)
                count = (int)System.Math.Floor((stopValue - startValue) / step + 1e-9) + 1;
            for (int i = 0; i < count; i++)
            {
                double value = startValue + i * step;
                if (i < array.Count)
                    array[i] = value;
                else
                    array.Add(value);
            }
        }
    }
}
