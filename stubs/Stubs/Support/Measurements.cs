// Stand-in for the maker's support library: measurement objects (ABUS, spectrum analyzer, power meter).
using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Common.CommonTypes
{
    /// <summary>Common base of the measurement objects; MinimizeOffsetIteration calls MakeMeas.</summary>
    public class Meas
    {
        public Meas(string measName)
        {
            MeasName = measName;
            MeasNumAverages = 1;
        }

        public string MeasName { get; set; }

        public int MeasNumAverages { get; set; }

        /// <summary>Last value measured.</summary>
        public double MeasValue { get; set; }

        /// <summary>Prepares the instrument for the measurement; the base needs nothing.</summary>
        public virtual void SetupMeas()
        {
        }

        /// <summary>Measures and returns the value, also kept in MeasValue; the base returns MeasValue.</summary>
        public virtual double MakeMeas()
        {
            return MeasValue;
        }
    }

    /// <summary>
    /// Averaged read of one analog-bus node of the DUT. MeasName is the node, MeasNumAverages the
    /// number of ADC readings averaged.
    /// </summary>
    public class AbusMeas : Meas
    {
        private const int DefaultAverages = 16;
        private readonly ISourceAdjustment mInstrument;

        public AbusMeas(ISourceAdjustment instrument, string abusNode)
            : this(instrument, abusNode, 0.0, 1, 1, DefaultAverages)
        {
        }

        /// <summary>
        /// initialValue is the starting MeasValue; maxAverages the number of readings averaged.
        /// resolution and autoAverageEnable are accepted for compatibility and not used.
        /// </summary>
        public AbusMeas(ISourceAdjustment instrument, string abusNode, double initialValue, int resolution, int autoAverageEnable, int maxAverages)
            : base(abusNode)
        {
            mInstrument = instrument;
            MeasValue = initialValue;
            MeasNumAverages = (maxAverages > 0) ? maxAverages : 1;
        }

        public override double MakeMeas()
        {
            IMxgAdjustment dut = mInstrument as IMxgAdjustment;
            if (dut == null)
                throw new InvalidOperationException("AbusMeas '" + MeasName + "': the instrument cannot read the analog bus.");
            MeasValue = dut.ReadAbus(MeasName, System.Math.Max(1, MeasNumAverages), 1.0, 0.0);
            return MeasValue;
        }
    }

    /// <summary>
    /// Power in dBm read from a spectrum analyzer: one sweep, then the marker. SetupMeas puts the
    /// analyzer in single sweep and applies the constructor's points, averages, frequency offset
    /// and marker function/type strings; MakeMeas changes nothing else.
    /// </summary>
    public class SpecAnalyzerMeas : Meas
    {
        private readonly ISpectrumAnalyzer mSA;
        private readonly double mFreqOffset_MHz;
        private readonly int mSweepNumPoints;
        private readonly bool mContinuousSweep;
        private readonly string mMarkerFunction;
        private readonly string mMarkerType;

        public SpecAnalyzerMeas(ISpectrumAnalyzer sa, string setupDescription, double freqOffset_MHz, int sweepNumPoints, int numAverages,
            bool flag, string resBwMode, string sweepTimeMode)
            : base(setupDescription)
        {
            mSA = sa;
            mFreqOffset_MHz = freqOffset_MHz;
            mSweepNumPoints = sweepNumPoints;
            mContinuousSweep = flag;
            mMarkerFunction = resBwMode;
            mMarkerType = sweepTimeMode;
            MeasNumAverages = numAverages;
        }

        public override void SetupMeas()
        {
            mSA.SweepContinuousState = mContinuousSweep;
            if (mSweepNumPoints > 0)
                mSA.SweepNumPoints = mSweepNumPoints;
            if (MeasNumAverages > 0)
                mSA.NumAverages = MeasNumAverages;
            if (mFreqOffset_MHz != 0)
                mSA.Frequency_MHz = mSA.Frequency_MHz + mFreqOffset_MHz;
            if (!string.IsNullOrEmpty(mMarkerFunction))
                mSA.MarkerFunction = mMarkerFunction;
            if (!string.IsNullOrEmpty(mMarkerType))
                mSA.MarkerType = mMarkerType;
            mSA.OperationComplete();
        }

        public override double MakeMeas()
        {
            mSA.TakeSweep();
            mSA.OperationComplete();
            MeasValue = mSA.MarkerRead();
            return MeasValue;
        }

        /// <summary>Measures until two successive readings agree within tolerance_dB, at most maxTries readings.</summary>
        public double MakeSettledMeas(double tolerance_dB, int maxTries)
        {
            double previous = MakeMeas();
            for (int i = 1; i < maxTries; i++)
            {
                double current = MakeMeas();
                if (System.Math.Abs(current - previous) <= tolerance_dB)
                    return current;
                previous = current;
            }
            return previous;
        }
    }

    /// <summary>
    /// Power in dBm from a power sensor at a frequency, read until two successive readings differ
    /// by less than SettlingTolerance_dB (SettlingDelay_mS between readings).
    /// </summary>
    public class PowerMeterMeas : Meas
    {
        private readonly IPowerSensor mSensor;
        private readonly double mFreqOffset_MHz;
        private readonly int mMaxReadings;
        private bool mZeroPending;
        private double mFrequency_MHz = double.NaN;

        /// <summary>
        /// freqOffset_MHz is added to the frequency the sensor corrects for; -99 (or less) means no
        /// offset. zeroReqd zeroes the sensor before the first reading. The last argument is the
        /// most readings one measurement may take (at least 2).
        /// </summary>
        public PowerMeterMeas(IPowerSensor powerMeter, string setupDescription, double freqOffset_MHz, bool zeroReqd, int instrumentId)
            : base(setupDescription)
        {
            mSensor = powerMeter;
            mFreqOffset_MHz = (freqOffset_MHz <= -99) ? 0.0 : freqOffset_MHz;
            mZeroPending = zeroReqd;
            mMaxReadings = System.Math.Max(2, instrumentId);
            SettlingTolerance_dB = 0.05;
            SettlingDelay_mS = 0;
        }

        public double SettlingTolerance_dB { get; set; }

        public int SettlingDelay_mS { get; set; }

        /// <summary>Measures at the frequency of the last MakeMeas(freq).</summary>
        public override double MakeMeas()
        {
            return MakeMeas(mFrequency_MHz);
        }

        public double MakeMeas(double freq_MHz)
        {
            if (mZeroPending)
            {
                mSensor.ZeroMeter();
                mZeroPending = false;
            }
            if (!double.IsNaN(freq_MHz))
            {
                mFrequency_MHz = freq_MHz;
                mSensor.Frequency_MHz = freq_MHz + mFreqOffset_MHz;
            }

            double previous = mSensor.MeasPower();
            double current = previous;
            for (int i = 1; i < mMaxReadings; i++)
            {
                MiscUtils.sleep(SettlingDelay_mS);
                current = mSensor.MeasPower();
                if (System.Math.Abs(current - previous) < SettlingTolerance_dB)
                    break;
                previous = current;
            }
            MeasValue = current;
            return MeasValue;
        }
    }
}
