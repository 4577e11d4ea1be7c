using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Base of the I/Q channel flatness calibrations: the power system tables (RF chain index and
    /// mid-vernier power per attenuator step) that set the level, the DC I/Q waveform that is
    /// played with a baseband offset, the power search, the array names per band and attenuator
    /// step, the helpers that shape the measured tables and the cache of the arrays a run writes
    /// straight into the instrument's RAM.
    /// </summary>
    public class IQChannelFlatnessBase : MxgAdjustmentBase
    {
        // Most points one band's magnitude and phase tables hold (indices 0 to 350).
        protected const int NUM_RF_FLATNESS_COLS = 351;

        protected string       mFwErrorMessage = "";

        protected double       mMinIqFreq_MHz = 0;
        protected double       mMaxIqFreq_MHz = 0;
        protected double       mMaxRfFreq_MHz = 0;

        // The attenuator steps the flatness tables are kept for, 5 dB apart.
        protected List<string> mAttenuatorSteps = new List<string>(new string[] { "0dB", "5dB" });

        // RF chain index in Hz, and the level (dBm) at mid vernier through the attenuator step
        // GetMidVernierPowerTotal last loaded, one per index entry.
        protected List<double> mRfChainIndex = new List<double>();
        protected List<double> mMidVernierPowerTotal = new List<double>();
        protected int          mNumRfChainElements = 0;

        private List<double>   mMidVernierPower = new List<double>();

        // Arrays the run writes straight into the instrument's RAM, by name.
        private Dictionary<string, List<double>> mArrayCache = new Dictionary<string, List<double>>();

        private const string DC_IQ_WAVEFORM = "WFM1:AUTOGEN_WAVEFORM_CAL1";
        private const int    DC_IQ_SAMPLES  = 60;

        public IQChannelFlatnessBase(IContainer container) : base(container)
        {
        }

        public IQChannelFlatnessBase()
        {
        }

        public virtual string RunName { get; set; }

        /// <summary>Reads the RF chain index (kHz, kept in Hz) and the mid-vernier power.</summary>
        protected void GetPowerSystemArraysForRead()
        {
            mRfChainIndex = GetCalArrayForRead("RF: RF CHAIN INDEX");
            mNumRfChainElements = mRfChainIndex.Count;
            MiscUtils.convertFreqArrayToHz(mRfChainIndex, mNumRfChainElements);

            mMidVernierPower = GetCalArrayForRead("RF: ALC REF DAC MIDV POWER");
        }

        /// <summary>
        /// Sets the level table to one zero per RF chain index entry and takes the lowest I/Q
        /// frequency from the start of the first band's flatness index (kHz).
        /// </summary>
        protected void InitializeWorkingArrays()
        {
            mMidVernierPowerTotal = new List<double>();
            MxgUtilities.initArray(mMidVernierPowerTotal, mNumRfChainElements, 0);

            mMinIqFreq_MHz = GetCalArrayForRead(GenerateRfFlatnessIndexArrayName(0))[0] / 1000.0;
        }

        /// <summary>
        /// Loads the level at mid vernier through one attenuator step: the mid-vernier power less
        /// the step's attenuation and its flatness (the ATTEN nDB array). False when the step's
        /// array does not cover the RF chain index.
        /// </summary>
        protected bool GetMidVernierPowerTotal(string attenuatorStep)
        {
            double atten_dB = double.Parse(attenuatorStep.Substring(0, attenuatorStep.Length - 2), CultureInfo.InvariantCulture);
            List<double> attenFlatness = GetCalArrayForRead("RF: ATTEN " + attenuatorStep.ToUpper());

            if (attenFlatness.Count < mNumRfChainElements || mMidVernierPower.Count < mNumRfChainElements)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, "The power tables do not cover the RF chain index for attenuator step " + attenuatorStep);
                return false;
            }

            MxgUtilities.initList(mMidVernierPowerTotal, mNumRfChainElements, 0);
            for (int i = 0; i < mNumRfChainElements; i++)
            {
                mMidVernierPowerTotal[i] = mMidVernierPower[i] - atten_dB - attenFlatness[i];
            }
            return true;
        }

        /// <summary>
        /// Writes a DC I/Q waveform (I at half scale, Q at zero) into the instrument's memory and
        /// plays it, so the RF output is one tone at the carrier plus the baseband offset. False
        /// when the instrument reports errors.
        /// </summary>
        protected bool CreateDcIqArbFile()
        {
            // 16-bit big-endian samples, I then Q, in a definite-length block.
            StringBuilder samples = new StringBuilder();
            for (int i = 0; i < DC_IQ_SAMPLES; i++)
            {
                samples.Append((char)0x40).Append((char)0x00).Append((char)0x00).Append((char)0x00);
            }
            string length = samples.Length.ToString(CultureInfo.InvariantCulture);

            mDut.WriteDevice("MEM:DATA \"" + DC_IQ_WAVEFORM + "\",#" + length.Length.ToString(CultureInfo.InvariantCulture) + length + samples.ToString());
            mDut.WriteDevice("RAD:ARB:WAV \"" + DC_IQ_WAVEFORM + "\"");
            mDut.WriteDevice("RAD:ARB:STATE ON");
            mDut.WriteDevice("OUTP:MOD:STATE ON");
            mDut.OperationComplete();

            return !MxgCalUtils.checkInstErrors(mDut);
        }

        /// <summary>
        /// Drives the setting of the iteration (the ALC modulator offset DAC) until its
        /// measurement (the ALC loop integrator) reaches the goal, so the open loop holds the
        /// level of the current offset.
        /// </summary>
        protected bool PowerSearch(MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj)
        {
            int numIterations = 0;
            int numMeasurements = 0;

            bool found = IterationRoutines.minimizeOffset(iqAlcModMinimizeOffsetIterationObj, out numIterations, out numMeasurements);
            if (!found)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, string.Format(
                    "Power search failed at {0} MHz: {1} = {2}", mDut.Frequency_MHz.ToString(CultureInfo.InvariantCulture),
                    iqAlcModMinimizeOffsetIterationObj.IterationName, iqAlcModMinimizeOffsetIterationObj.MeasValue.ToString(CultureInfo.InvariantCulture)));
            }
            return found;
        }

        private double GetArrayCenterValue(List<double> arrayPassed, int numElements)
        {
            // The two middle values are averaged for an even count.
            if (MiscUtils.isEven(numElements))
            {
                return (arrayPassed[(numElements / 2) - 1] + arrayPassed[numElements / 2]) / 2.0;
            }
            return arrayPassed[numElements / 2];
        }

        /// <summary>Divides the first numElements values by their center value.</summary>
        protected void NormalizeToCenter(List<double> arrayPassed, int numElements)
        {
            double cent = GetArrayCenterValue(arrayPassed, numElements);
            for (int i = 0; i < numElements; i++)
            {
                arrayPassed[i] = arrayPassed[i] / cent;
            }
        }

        /// <summary>Subtracts the center value from the first numElements values.</summary>
        protected void OffsetToCenter(List<double> arrayPassed, int numElements)
        {
            double cent = GetArrayCenterValue(arrayPassed, numElements);
            for (int i = 0; i < numElements; i++)
            {
                arrayPassed[i] = arrayPassed[i] - cent;
            }
        }

        /// <summary>
        /// The minimum phase (radians) that goes with a magnitude response (linear), from the
        /// discrete Hilbert transform of its natural log over the first numElements points:
        /// phase(f) = -1/pi * sum over the other points of ln|H(f')| * df / (f - f').
        /// </summary>
        protected void PhaseApproximation(List<double> freqs, List<double> magnitudes, int numElements, List<double> phase)
        {
            double step = (numElements > 1) ? (freqs[numElements - 1] - freqs[0]) / (numElements - 1) : 0;

            for (int k = 0; k < numElements; k++)
            {
                double sum = 0;
                for (int j = 0; j < numElements; j++)
                {
                    if (j != k)
                    {
                        sum += Math.Log(magnitudes[j]) * step / (freqs[k] - freqs[j]);
                    }
                }
                phase[k] = -sum / Math.PI;
            }
        }

        /// <summary>Converts the first numElements levels from dBm to volts rms in 50 ohms.</summary>
        protected void ConvertDBmToVrms(List<double> passedList, int numElements)
        {
            for (int i = 0; i < numElements; i++)
            {
                passedList[i] = Math.Sqrt(Math.Pow(10, (passedList[i] - 30) / 10) * 50);
            }
        }

        /// <summary>
        /// The multitone table command takes a setup key that the instrument's protection
        /// demands. That key belongs to the instrument and is not made here: no key is returned,
        /// and the instrument refuses the table.
        /// </summary>
        protected uint GetMultitoneSecurityKey(double toneFreqSpacingHz, int numTones)
        {
            return 0;
        }

        /// <summary>Date code as yyyymmdd.</summary>
        protected double GetDateCode()
        {
            DateTime now = DateTime.Now;
            return (now.Year * 10000) + (now.Month * 100) + now.Day;
        }

        protected string GenerateRfFlatnessIndexArrayName(int band)
        {
            return "BB: RF FLATNESS INDEX " + band.ToString(CultureInfo.InvariantCulture);
        }

        protected virtual string GenerateRfFlatnessMagnitudeArrayName(int band, string attenuatorStep)
        {
            return "BB: RF FLATNESS " + attenuatorStep.ToUpper() + " MAGNITUDE " + band.ToString(CultureInfo.InvariantCulture);
        }

        protected virtual string GenerateRfFlatnessPhaseArrayName(int band, string attenuatorStep)
        {
            return "BB: RF FLATNESS " + attenuatorStep.ToUpper() + " PHASE " + band.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a cal array the run will write straight into the instrument's RAM and keeps it
        /// in the local cache; the framework's read-write copy is only taken at the commit, so
        /// reads in between see what the run wrote.
        /// </summary>
        protected List<double> GetCalArrayForReadWriteLocal(string arrayName)
        {
            List<double> array;
            if (!mArrayCache.TryGetValue(arrayName, out array))
            {
                array = mDut.GetCalArray(arrayName);
                mArrayCache.Add(arrayName, array);
            }
            return array;
        }

        /// <summary>
        /// When the run passed, hands every cached array, as the instrument's RAM now holds it,
        /// to the framework, which writes and keeps them when the run returns Pass. The cache is
        /// cleared either way.
        /// </summary>
        protected void CommitPreviouslyWrittenArraysByClearingArrayCache(bool passed)
        {
            if (passed)
            {
                foreach (string arrayName in mArrayCache.Keys)
                {
                    List<double> array = GetCalArrayForReadWrite(arrayName);
                    array.Clear();
                    array.AddRange(mDut.GetCalArray(arrayName));
                }
            }
            mArrayCache.Clear();
        }

        protected void LogSectionDelimeter(string sectionName, string delimiter)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "*****  " + sectionName + " -> " + delimiter + "  *****");
        }

        protected void LogSectionStatus(string sectionName, bool passedFlag)
        {
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, sectionName + ": " + (passedFlag ? "PASSED" : "FAILED"));
        }
    }
}
