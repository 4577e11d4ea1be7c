// Stand-in for the maker's support library: MXG-specific helpers and the I/Q delta measurement.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.Apa.MfgTools.MxgUtils
{
    /// <summary>
    /// The I/Q error an IQDeltaMeas forms. Names of the three schemes that mean the same error
    /// share one value.
    /// </summary>
    public enum MeasTypeDeltaEnum
    {
        /// <summary>I offset: reading at +I minus reading at -I.</summary>
        I = 0, IQ_OFFSET = 0, MEASTYPE_I_OFFSET = 0,
        /// <summary>Q offset: reading at +Q minus reading at -Q.</summary>
        Q = 1, QPHASE_OFFSET = 1, MEASTYPE_Q_OFFSET = 1,
        /// <summary>Gain imbalance: readings on the I axis minus readings on the Q axis.</summary>
        X = 2, IQ_GAIN_RATIO = 2, MEASTYPE_GAIN = 2,
        /// <summary>Quadrature: readings at 45° and 225° minus readings at 135° and 315°.</summary>
        XiPlusJxqSubRM4 = 3, IQ_QUAD = 3, MEASTYPE_QUAD = 3,
        /// <summary>Plain reading of the node minus the target (external-input I path).</summary>
        AdcIntI = 4, MEASTYPE_I_OFFSET_EXT_IN = 4,
        /// <summary>Plain reading of the node minus the target (external-input Q path).</summary>
        AdcIntQ = 5, MEASTYPE_Q_OFFSET_EXT_IN = 5
    }

    /// <summary>
    /// An I/Q error signal for the minimiser. The wrapped AbusMeas is read with the baseband set
    /// to I/Q circle points of radius scaleFactor (see MxgUtilities.IqCirclePoint); each reading
    /// is held to [minSetting, maxSetting] and the difference is divided by scaleFactor. The
    /// baseband I/Q data are restored afterwards.
    /// </summary>
    public class IQDeltaMeas : Meas
    {
        private readonly IMxgAdjustment mDut;
        private readonly AbusMeas mAbusMeas;
        private readonly MeasTypeDeltaEnum mMeasType;
        private readonly double mTargetMeas;
        private readonly double mMinSetting;
        private readonly double mMaxSetting;
        private readonly double mScaleFactor;

        public IQDeltaMeas(IMxgAdjustment dut, string name, AbusMeas abusMeas, MeasTypeDeltaEnum measType, double targetMeas,
            double minSetting, double maxSetting, double scaleFactor)
            : base(name)
        {
            mDut = dut;
            mAbusMeas = abusMeas;
            mMeasType = measType;
            mTargetMeas = targetMeas;
            mMinSetting = System.Math.Min(minSetting, maxSetting);
            mMaxSetting = System.Math.Max(minSetting, maxSetting);
            mScaleFactor = (scaleFactor > 0) ? scaleFactor : 1.0;
            MeasNumAverages = abusMeas.MeasNumAverages;
        }

        public override double MakeMeas()
        {
            mAbusMeas.MeasNumAverages = MeasNumAverages;
            double result;
            switch (mMeasType)
            {
                case MeasTypeDeltaEnum.I:
                    result = ReadWithCircle(1, 5, -1, -1);
                    break;
                case MeasTypeDeltaEnum.Q:
                    result = ReadWithCircle(3, 7, -1, -1);
                    break;
                case MeasTypeDeltaEnum.X:
                    result = ReadWithCircle(1, 3, 5, 7);
                    break;
                case MeasTypeDeltaEnum.XiPlusJxqSubRM4:
                    result = ReadWithCircle(2, 4, 6, 0);
                    break;
                default:
                    result = Held(mAbusMeas.MakeMeas()) - mTargetMeas;
                    break;
            }
            MeasValue = result;
            return MeasValue;
        }

        // Two points: r(a) - r(b). Four points: r(a) + r(c) - r(b) - r(d). Scaled by 1/radius.
        private double ReadWithCircle(int a, int b, int c, int d)
        {
            double savedI = mDut.ReadLatch(MxgUtilities.IDataLatch);
            double savedQ = mDut.ReadLatch(MxgUtilities.QDataLatch);
            try
            {
                double sum = ReadAt(a) - ReadAt(b);
                if (c >= 0)
                    sum += ReadAt(c) - ReadAt(d);
                return sum / mScaleFactor;
            }
            finally
            {
                mDut.WriteLatch(MxgUtilities.IDataLatch, savedI);
                mDut.WriteLatch(MxgUtilities.QDataLatch, savedQ);
            }
        }

        private double ReadAt(int point)
        {
            MxgUtilities.IqCirclePoint(mDut, point, 0, mScaleFactor);
            return Held(mAbusMeas.MakeMeas());
        }

        private double Held(double reading)
        {
            return MiscUtils.clip(reading, mMinSetting, mMaxSetting);
        }
    }

    /// <summary>MXG-specific helpers acting on the DUT or on tables.</summary>
    public static class MxgUtilities
    {
        internal const string IDataLatch = "BB: ARB_I_DATA";
        internal const string QDataLatch = "BB: ARB_Q_DATA";
        internal const string FracnLockLatch = "RF: FRACN_LOCK_DETECT";
        private const double FullScaleCode = 32767.0;

        // Default "RF: SYNTH BANDCROSS FREQ" table of this library, in kHz (the unit
        // CalSynthBandcross writes into it), rising; entry 11 is the one CalFM, CalSynthFracNKv
        // and CalSynthOfsAtten restore, entry 12 the subharmonic crossover.
        private static readonly double[] SynthBandcrossFreqDefaults_kHz =
        {
            250.0, 23437.5, 46875.0, 93750.0, 187500.0, 250000.0, 375000.0, 500000.0,
            750000.0, 1000000.0, 1500000.0, 3200000.0, 3700000.0, 4000000.0, 5000000.0, 6000000.0
        };

        /// <summary>True for an RF (not microwave) instrument.</summary>
        public static bool isRf(IMxgAdjustment dut)
        {
            return !dut.IsuWave;
        }

        /// <summary>Highest frequency of the instrument, in Hz.</summary>
        public static double getMaxFreq(IMxgAdjustment dut)
        {
            return dut.MaxFrequency_MHz * 1e6;
        }

        /// <summary>Sets the step attenuator to attenValue dB.</summary>
        public static void attenControl(IMxgAdjustment dut, int attenValue)
        {
            dut.SetAtten(attenValue);
        }

        /// <summary>
        /// Attenuator compensation for cal index i at attenValue dB. This stand-in has no
        /// compensation latch to drive; it only logs the request.
        /// </summary>
        public static void SetTCDac(IMxgAdjustment dut, int i, int attenValue)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug,
                string.Format("SetTCDac: index {0}, attenuation {1} dB (no compensation latch)", i, attenValue));
        }

        /// <summary>
        /// Sets the baseband to a DC point of the I/Q circle: points 0..7 lie at (point - 1)·45°
        /// (1 = +I, 3 = +Q, 5 = -I, 7 = -Q, even points on the diagonals), point 8 is the origin.
        /// The radius is relPwrLinear of full scale; the I and Q data latches take
        /// radius·32767·cos/sin. iqFlag is a settling time in ms after the change.
        /// </summary>
        public static void IqCirclePoint(IMxgAdjustment dut, int StepAttn, int iqFlag, double relPwrLinear)
        {
            double i = 0.0;
            double q = 0.0;
            if (StepAttn >= 0 && StepAttn < 8)
            {
                double angle = (StepAttn - 1) * System.Math.PI / 4.0;
                double radius = MiscUtils.clip(relPwrLinear, 0.0, 1.0) * FullScaleCode;
                i = System.Math.Round(radius * System.Math.Cos(angle));
                q = System.Math.Round(radius * System.Math.Sin(angle));
            }
            dut.WriteLatch(IDataLatch, i);
            dut.WriteLatch(QDataLatch, q);
            if (iqFlag > 0)
                MiscUtils.sleep(iqFlag);
        }

        /// <summary>
        /// Sets the baseband to a DC level of percentOfFullScale % on I (Q at 0), so the I/Q path
        /// puts out a carrier; when enableModulation is true, I/Q modulation is switched on too.
        /// </summary>
        public static void iqDcBiasSetup(IMxgAdjustment dut, bool enableModulation, double percentOfFullScale)
        {
            double level = System.Math.Round(MiscUtils.clip(percentOfFullScale, -100.0, 100.0) / 100.0 * FullScaleCode);
            dut.WriteLatch(IDataLatch, level);
            dut.WriteLatch(QDataLatch, 0.0);
            if (enableModulation)
                dut.WriteDevice(":SOUR:DM:STATE ON");
        }

        /// <summary>Undoes iqDcBiasSetup: I and Q data back to 0, modulation off if it was switched on.</summary>
        public static void iqDcBiasCleanup(IMxgAdjustment dut, bool disableModulation)
        {
            dut.WriteLatch(IDataLatch, 0.0);
            dut.WriteLatch(QDataLatch, 0.0);
            if (disableModulation)
                dut.WriteDevice(":SOUR:DM:STATE OFF");
        }

        /// <summary>Lock indicator of the fractional-N loop: non-zero when locked.</summary>
        public static int GetFracnIndicatorValue(IMxgAdjustment dut)
        {
            return (int)dut.ReadLatch(FracnLockLatch);
        }

        /// <summary>Logs the fractional-N lock state.</summary>
        public static void ReportSynthLockState(IMxgAdjustment dut)
        {
            int indicator = GetFracnIndicatorValue(dut);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format(
                "Synth lock state: FracN {0} (indicator {1}) at {2} MHz", (indicator != 0) ? "locked" : "UNLOCKED",
                indicator, dut.Frequency_MHz.ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>Default "RF: SYNTH BANDCROSS FREQ" table, in kHz.</summary>
        public static List<double> GetCalDefaults_SynthBandcrossFreq(IMxgAdjustment dut)
        {
            return new List<double>(SynthBandcrossFreqDefaults_kHz);
        }

        /// <summary>Name of the op-amp band attenuator correction array for step arrayNum (5 dB per step), e.g. "RF: OPAMP ATTEN 55DB".</summary>
        public static string getOpAmpAttenArrayName(IMxgAdjustment dut, int arrayNum)
        {
            return (isRf(dut) ? "RF" : "MW") + ": OPAMP ATTEN " + (arrayNum * 5).ToString(CultureInfo.InvariantCulture) + "DB";
        }

        /// <summary>
        /// Linear interpolation of values over a rising index at x (first count points), held at
        /// the end values outside the index.
        /// </summary>
        public static double interpolateArray(double x, List<double> index, List<double> values, int count)
        {
            return MiscUtils.getCalArrayElementUsingIndex(x, values, index, count, true);
        }

        /// <summary>Sets the first size entries to value, adding entries when the list is shorter.</summary>
        public static void initArray(List<double> array, int size, double value)
        {
            if (array == null)
                return;
            for (int i = 0; i < size; i++)
            {
                if (i < array.Count)
                    array[i] = value;
                else
                    array.Add(value);
            }
        }

        /// <summary>Sets the first size entries (at most the array length) to value.</summary>
        public static void initArray(double[] array, int size, double value)
        {
            if (array == null)
                return;
            int n = System.Math.Min(size, array.Length);
            for (int i = 0; i < n; i++)
                array[i] = value;
        }

        /// <summary>Makes the list exactly size entries of value.</summary>
        public static void initList(List<double> list, int size, int value)
        {
            if (list == null)
                return;
            list.Clear();
            for (int i = 0; i < size; i++)
                list.Add(value);
        }

        /// <summary>Writes two columns as CSV rows to the log; a header row first when withHeader is true.</summary>
        public static void writeArrayToFile(string header1, string header2, List<double> column1, List<double> column2, bool withHeader)
        {
            int rows = System.Math.Max(Count(column1), Count(column2));
            WriteTable(null, withHeader ? new string[] { header1, header2 } : null,
                new List<double>[] { column1, column2 }, rows);
        }

        /// <summary>Writes a title, a header row and count rows of five columns as CSV to the log.</summary>
        public static void writeArrayToFile(string header1, string header2, string header3, string header4, string header5,
            List<double> column1, List<double> column2, List<double> column3, List<double> column4, List<double> column5,
            int count, string title)
        {
            WriteTable(title, new string[] { header1, header2, header3, header4, header5 },
                new List<double>[] { column1, column2, column3, column4, column5 }, count);
        }

        private static int Count(List<double> list)
        {
            return (list == null) ? 0 : list.Count;
        }

        private static void WriteTable(string title, string[] headers, List<double>[] columns, int rows)
        {
            if (!string.IsNullOrEmpty(title))
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalData, title);
            if (headers != null)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalData, string.Join(",", headers));
            for (int r = 0; r < rows; r++)
            {
                StringBuilder line = new StringBuilder();
                for (int c = 0; c < columns.Length; c++)
                {
                    if (c > 0)
                        line.Append(',');
                    if (columns[c] != null && r < columns[c].Count)
                        line.Append(columns[c][r].ToString("G10", CultureInfo.InvariantCulture));
                }
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalData, line.ToString());
            }
        }
    }
}
