// Stand-in for the maker's support library: general numeric helpers (MiscUtils).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Agilent.Apa.MfgTools.MfgUtils
{
    /// <summary>
    /// Numeric helpers: clamping, rounding, dB conversion, polynomial fitting, table lookup and
    /// re-gridding, firmware revision comparison and a scalable sleep.
    /// </summary>
    public static class MiscUtils
    {
        /// <summary>
        /// Factor applied to every sleep; the host sets 0 for the simulated bench.
        /// </summary>
        public static double TimeScale = 1.0;

        /// <summary>Blocks for the given time, scaled by TimeScale.</summary>
        public static void sleep(int ms)
        {
            int scaled = (int)(ms * TimeScale);
            if (scaled > 0)
                System.Threading.Thread.Sleep(scaled);
        }

        public static double clip(double value, double lowerLimit, double upperLimit)
        {
            if (value < lowerLimit)
                value = lowerLimit;
            if (value > upperLimit)
                value = upperLimit;
            return value;
        }

        public static int clip(int value, int lowerLimit, int upperLimit)
        {
            if (value < lowerLimit)
                value = lowerLimit;
            if (value > upperLimit)
                value = upperLimit;
            return value;
        }

        /// <summary>
        /// Rounds to a power of ten: pround(x, -3) rounds to 0.001, pround(x, 0) to an integer,
        /// pround(x, 2) to hundreds. Halves round away from zero.
        /// </summary>
        public static double pround(double value, int powerOfTen)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                return value;
            if (powerOfTen <= 0 && powerOfTen >= -15)
                return System.Math.Round(value, -powerOfTen, MidpointRounding.AwayFromZero);
            double unit = System.Math.Pow(10.0, powerOfTen);
            return System.Math.Round(value / unit, MidpointRounding.AwayFromZero) * unit;
        }

        /// <summary>Snaps a value to the nearest multiple of the resolution (none if 0 or less).</summary>
        public static double applyResolution(double value, double resolution)
        {
            if (resolution <= 0 || double.IsNaN(resolution) || double.IsInfinity(resolution))
                return value;
            return System.Math.Round(value / resolution, MidpointRounding.AwayFromZero) * resolution;
        }

        /// <summary>True when min &lt;= value &lt;= max.</summary>
        public static bool CheckLimits(double value, double min, double max)
        {
            return value >= min && value <= max;
        }

        public static bool isEven(int number)
        {
            return number % 2 == 0;
        }

        /// <summary>
        /// Linear value to dB: 10·log10 when isPower is true (a power ratio), 20·log10 when false
        /// (a voltage or magnitude ratio).
        /// </summary>
        public static double linearToDb(double value, bool isPower)
        {
            return (isPower ? 10.0 : 20.0) * System.Math.Log10(value);
        }

        /// <summary>Inverse of linearToDb with the same meaning of isPower.</summary>
        public static double dbToLinear(double value, bool isPower)
        {
            return System.Math.Pow(10.0, value / (isPower ? 10.0 : 20.0));
        }

        public static double maxValue(double[] values)
        {
            if (values == null || values.Length == 0)
                return double.NaN;
            double result = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] > result)
                    result = values[i];
            }
            return result;
        }

        public static double maxValue(double a, double b)
        {
            return (a > b) ? a : b;
        }

        public static double minValue(double[] values)
        {
            if (values == null || values.Length == 0)
                return double.NaN;
            double result = values[0];
            for (int i = 1; i < values.Length; i++)
            {
                if (values[i] < result)
                    result = values[i];
            }
            return result;
        }

        public static double minValue(double a, double b)
        {
            return (a < b) ? a : b;
        }

        /// <summary>Multiplies every element in place.</summary>
        public static void Scale(List<double> values, double factor)
        {
            if (values == null)
                return;
            for (int i = 0; i < values.Count; i++)
                values[i] *= factor;
        }

        /// <summary>Converts the first count entries of a frequency index from kHz to Hz in place.</summary>
        public static void convertFreqArrayToHz(List<double> freqArray, int count)
        {
            if (freqArray == null)
                return;
            int n = System.Math.Min(count, freqArray.Count);
            for (int i = 0; i < n; i++)
                freqArray[i] *= 1e3;
        }

        /// <summary>
        /// Index i of the interval [index[i], index[i+1]) that holds the value, in 0..n-2 for a
        /// rising index (0 below the first entry, n-2 at or above the last).
        /// </summary>
        public static int findIndexLowerBound(List<double> index, double value)
        {
            if (index == null || index.Count == 0)
                return 0;
            int n = RisingLength(index, index.Count);
            if (n < 2)
                return 0;
            int result = 0;
            for (int i = 0; i < n - 1; i++)
            {
                if (index[i] <= value)
                    result = i;
                else
                    break;
            }
            return result;
        }

        /// <summary>
        /// Looks a value up in a table by its index array: linear interpolation between the
        /// neighbouring entries when interpolate is true, else the entry at or below; held at the
        /// end values outside the index. count limits the table length (0 or too large = all).
        /// </summary>
        public static double getCalArrayElementUsingIndex(double indexValue, List<double> values, List<double> index, int count, bool interpolate)
        {
            if (values == null || index == null || values.Count == 0 || index.Count == 0)
                return 0.0;
            int n = System.Math.Min(values.Count, index.Count);
            if (count > 0 && count < n)
                n = count;
            n = RisingLength(index, n);
            return Lookup(indexValue, index, values, n, interpolate);
        }

        /// <summary>
        /// Re-grids cal values measured at calFreqs onto a new frequency index over one band.
        /// The result starts as a copy of source; each entry whose newIndex frequency lies in
        /// [bandStart, bandStop] is replaced by the cal values of that band only (interpolated
        /// when interpolate is true, else the point at or below), held at the band's outermost
        /// cal points. Entries outside the band keep their source values, so calling it once per
        /// band keeps the bands from blending. Frequencies are in the units of newIndex.
        /// </summary>
        public static void FillArrayWithNewIndex(ref List<double> destination, List<double> source, List<double> newIndex,
            List<double> calValues, List<double> calFreqs, double bandStart, double bandStop, bool interpolate)
        {
            List<double> result = (source != null) ? new List<double>(source) : new List<double>();
            if (newIndex != null && calValues != null && calFreqs != null)
            {
                List<double> bandFreqs = new List<double>();
                List<double> bandValues = new List<double>();
                int numCal = System.Math.Min(calValues.Count, calFreqs.Count);
                for (int i = 0; i < numCal; i++)
                {
                    if (calFreqs[i] >= bandStart && calFreqs[i] <= bandStop)
                    {
                        int pos = 0;
                        while (pos < bandFreqs.Count && bandFreqs[pos] <= calFreqs[i])
                            pos++;
                        bandFreqs.Insert(pos, calFreqs[i]);
                        bandValues.Insert(pos, calValues[i]);
                    }
                }

                if (bandFreqs.Count > 0)
                {
                    int n = System.Math.Min(result.Count, newIndex.Count);
                    for (int j = 0; j < n; j++)
                    {
                        if (newIndex[j] >= bandStart && newIndex[j] <= bandStop)
                            result[j] = Lookup(newIndex[j], bandFreqs, bandValues, bandFreqs.Count, interpolate);
                    }
                }
            }
            destination = result;
        }

        /// <summary>
        /// Least-squares polynomial fit y = c[0] + c[1]·x + … + c[degree]·x^degree over all points.
        /// Returns false when there are too few points or they do not determine the fit.
        /// </summary>
        public static bool polynomialCurvefit(double[] x, double[] y, int degree, out double[] coefficients)
        {
            int count = (x == null || y == null) ? 0 : System.Math.Min(x.Length, y.Length);
            return FitPolynomial(x, y, count, degree, out coefficients);
        }

        /// <summary>Evaluates c[0] + c[1]·x + … + c[degree]·x^degree.</summary>
        public static double evaluatePolynomial(double[] coefficients, double x, int degree)
        {
            if (coefficients == null || coefficients.Length == 0)
                return 0.0;
            int top = System.Math.Min(degree, coefficients.Length - 1);
            double result = 0.0;
            for (int k = top; k >= 0; k--)
                result = result * x + coefficients[k];
            return result;
        }

        /// <summary>
        /// True when the firmware revision is the given one or later, e.g. "B.01.60" against
        /// "B.01.56". Fields separated by '.' compare numerically when both are numbers.
        /// </summary>
        public static bool FwRevAfter(string fwRev, string reference)
        {
            if (string.IsNullOrWhiteSpace(fwRev) || string.IsNullOrWhiteSpace(reference))
                return false;
            string[] a = LastField(fwRev).Split('.');
            string[] b = LastField(reference).Split('.');
            int n = System.Math.Max(a.Length, b.Length);
            for (int i = 0; i < n; i++)
            {
                string fa = (i < a.Length) ? a[i].Trim() : "0";
                string fb = (i < b.Length) ? b[i].Trim() : "0";
                long na, nb;
                int cmp;
                if (long.TryParse(fa, NumberStyles.Integer, CultureInfo.InvariantCulture, out na)
                    && long.TryParse(fb, NumberStyles.Integer, CultureInfo.InvariantCulture, out nb))
                    cmp = na.CompareTo(nb);
                else
                    cmp = string.Compare(fa, fb, StringComparison.OrdinalIgnoreCase);
                if (cmp != 0)
                    return cmp > 0;
            }
            return true;
        }

        // Length of the leading strictly rising part of an index (unused trailing entries of a
        // fixed-size cal array, such as zeros, are left out).
        private static int RisingLength(List<double> index, int count)
        {
            int n = System.Math.Min(count, index.Count);
            for (int i = 1; i < n; i++)
            {
                if (!(index[i] > index[i - 1]))
                    return i;
            }
            return n;
        }

        // Table lookup over the first n points of a rising index, held at the ends.
        private static double Lookup(double x, List<double> xs, List<double> ys, int n, bool interpolate)
        {
            if (n <= 0)
                return 0.0;
            if (n == 1 || x <= xs[0])
                return ys[0];
            if (x >= xs[n - 1])
                return ys[n - 1];
            int i = 0;
            while (i < n - 2 && xs[i + 1] <= x)
                i++;
            if (!interpolate)
                return ys[i];
            double span = xs[i + 1] - xs[i];
            if (span == 0)
                return ys[i];
            return ys[i] + (ys[i + 1] - ys[i]) * (x - xs[i]) / span;
        }

        // Least squares by Householder QR on x scaled to [-1, 1], which keeps the fit well
        // conditioned for x in Hz; the coefficients are scaled back to the caller's x.
        private static bool FitPolynomial(double[] x, double[] y, int count, int degree, out double[] coefficients)
        {
            coefficients = new double[System.Math.Max(degree, 0) + 1];
            if (x == null || y == null || degree < 0)
                return false;
            int n = System.Math.Min(count, System.Math.Min(x.Length, y.Length));
            int m = degree + 1;
            if (n < m)
                return false;

            double scale = 0.0;
            for (int i = 0; i < n; i++)
                scale = System.Math.Max(scale, System.Math.Abs(x[i]));
            if (scale == 0.0)
                scale = 1.0;

            double[,] a = new double[n, m];
            double[] b = new double[n];
            for (int i = 0; i < n; i++)
            {
                double u = x[i] / scale;
                double p = 1.0;
                for (int j = 0; j < m; j++)
                {
                    a[i, j] = p;
                    p *= u;
                }
                b[i] = y[i];
            }

            double[] v = new double[n];
            for (int k = 0; k < m; k++)
            {
                double norm = 0.0;
                for (int i = k; i < n; i++)
                    norm += a[i, k] * a[i, k];
                norm = System.Math.Sqrt(norm);
                if (norm == 0.0)
                    return false;
                double alpha = (a[k, k] > 0) ? -norm : norm;
                double vv = 0.0;
                for (int i = k; i < n; i++)
                {
                    v[i] = a[i, k] - ((i == k) ? alpha : 0.0);
                    vv += v[i] * v[i];
                }
                if (vv == 0.0)
                    continue;
                for (int j = k; j < m; j++)
                {
                    double s = 0.0;
                    for (int i = k; i < n; i++)
                        s += v[i] * a[i, j];
                    double f = 2.0 * s / vv;
                    for (int i = k; i < n; i++)
                        a[i, j] -= f * v[i];
                }
                double sb = 0.0;
                for (int i = k; i < n; i++)
                    sb += v[i] * b[i];
                double fb = 2.0 * sb / vv;
                for (int i = k; i < n; i++)
                    b[i] -= fb * v[i];
            }

            double maxDiag = 0.0;
            for (int k = 0; k < m; k++)
                maxDiag = System.Math.Max(maxDiag, System.Math.Abs(a[k, k]));
            double[] c = new double[m];
            for (int j = m - 1; j >= 0; j--)
            {
                if (System.Math.Abs(a[j, j]) <= 1e-12 * maxDiag)
                    return false;
                double s = b[j];
                for (int k = j + 1; k < m; k++)
                    s -= a[j, k] * c[k];
                c[j] = s / a[j, j];
            }

            double factor = 1.0;
            for (int j = 0; j < m; j++)
            {
                coefficients[j] = c[j] / factor;
                factor *= scale;
            }
            return true;
        }

        // "N5182A,...,B.01.60" -> "B.01.60"; strips quotes and blanks.
        private static string LastField(string text)
        {
            string[] parts = text.Split(',');
            return parts[parts.Length - 1].Trim().Trim('"').Trim();
        }
    }
}
