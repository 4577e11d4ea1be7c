/*
 * Calibrates the fractional-N loop gain. It steps the fractional-N synthesizer through each
 * frequency in the "RF: SYNTH FRN FREQ" cal array, reads the tune voltage, and turns the
 * frequency-versus-voltage slope (Kv) into a switch setting per point. UserSetup temporarily
 * writes element 11 of the bandcross array to 3e6 and loads the arrays; UserCleanup restores that
 * element from the instrument defaults before resetting. In UserRun,
 * ComputePossibleParallelResistance builds a resistance-to-code table, the sweep collects
 * voltages, ComputeKvs derives the slopes, and each slope picks the code whose resistance is
 * nearest a target, stored in the gain array. An unlocked point or a Kv outside 30 to 200 MHz/V
 * fails the run.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.CalTest.Common.Resources;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Gondor.Base;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.DataAccess;
    using Agilent.TMFramework.ModuleController;
    using Agilent.TMFramework.Sequencer;

    [CalTestAlgorithmAttribute(116, "Synthesizer FracN Kv Calibration")]
    [DesignerCategory("Code")]
    public class CalSynthFracNKv : MxgAdjustmentBase
    {
        /// <summary>
        /// Fractional-N frequencies in kHz, only read; their count sets the sweep length and the
        /// progress total.
        /// </summary>
        List<double> mCalArrayFracNFreq_kHz = new List<double>();
        /// <summary>
        /// Receives one switch code per frequency in UserRun.
        /// </summary>
        List<double> mCalArrayFracNGain = new List<double>();
        List<double> mCalArrayFracNGainOrig = new List<double>();

        #region Constructors

        public CalSynthFracNKv(System.ComponentModel.IContainer container) : base(container){}

        public CalSynthFracNKv() : base(){}

        #endregion Constructors

        protected override void UserSetup()
        {
            base.UserSetup();

            CalibrationBegin();

            // Override the Bandcross Frequency
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3e6);
            Dut.RefreshCals();

            // Setup Initial Conditions
            mCalArrayFracNFreq_kHz = GetCalArrayForRead("RF: SYNTH FRN FREQ");
            mCalArrayFracNGain = GetCalArrayForReadWrite("RF: SYNTH FRN LOOP GAIN");
            foreach (double val in mCalArrayFracNGain) mCalArrayFracNGainOrig.Add(val);
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

            // Set the Bandcross frequency back to its original value
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.GetCalDefaults_SynthBandcrossFreq(Dut)[11]);
            Dut.RefreshCals();
            Dut.FlushCal();

            Dut.Reset();
            CalibrationEnd();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            Status = PrimaryOutcome.Passed;

            // Set and report progress bar total steps = 2 per frac N freq being measured
            // + 4 to cover 2 operationcomplete calls which take forever for each reading
            // domain report and the 2 steps covered by the framework
            SetProgressBarTotalSteps((mCalArrayFracNFreq_kHz.Count * 2) + 4);
            bool isPassed = true;

            // Set up pass limits;
            double lowlimit = 30e6;  //Hz
            double uplimit = 200e6;  //Hz

            int i = 0;

            IncrementProgress();

            /* Generates bit masks and stores decoding values for all permutations
             * of switching combinations
             */

            Hashtable possibleDecodesByValue = ComputePossibleParallelResistance(new double[] { 26.1e3, 10e3, 21.5e3, 42.2e3, 82.5e3 });
            // The keys are copied into a separate list so entries can be removed from the table
            // while looping over the copy.
            List<double> valList = new List<double>();

            foreach (double key in possibleDecodesByValue.Keys)
            {
                valList.Add(key);
            }

            //Correct Semaphore Bits on samm resistor decodes
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, "");

            foreach (double key in valList)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, key + " " + possibleDecodesByValue[key]);
                // Only combinations that include the first resistor, 26.1 kΩ, are kept: 16 of the
                // 31 entries.
                if (((int)possibleDecodesByValue[key] & 1) == 0)   // Switch 0/Bit 0 has to be set to 1
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, "removing " + key + " " + possibleDecodesByValue[key]);
                    possibleDecodesByValue.Remove(key);
                }
                else
                {
                    // The shift binds tighter than the XOR, so bits 3 (26.1 kΩ with 10 kΩ, about
                    // 7230 Ω) become (3 >> 1) ^ 5 = 4, and bits 1 (26.1 kΩ alone) become 5.
                    possibleDecodesByValue[key] = (int)possibleDecodesByValue[key] >> 1 ^ 5;  // for case they're good, fix the semaphore
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, "corrected " + key + " " + possibleDecodesByValue[key]);
                }
            }

            // Sort table
            valList.Clear();
            foreach (double val in possibleDecodesByValue.Keys)
            {
                valList.Add(val);
            }
            // Sorted ascending so valList[0] is the smallest remaining resistance, used below as
            // the starting candidate.
            valList.Sort();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, "");
            foreach (double val in valList)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, val + " " + possibleDecodesByValue[val]);
            }

            IncrementProgress();

            // Sweep FRAN frequencies and collect voltages
            string pName = "RF: FRACN_VCO_TUNE";
            List<double> actVtuneValuesList = new List<double>();

            Dut.WriteDevice(":DIAG:SYNT:FREQ 3e9");
            Dut.WriteDevice(":DIAG:FMWR:TEST? 3153,0,0,''");
            // Sets the synthesizer to 3 GHz, runs diagnostic test 3153 and scales the returned
            // number by 1000; the invariant culture keeps the decimal point independent of the
            // machine's locale.
            double divByConstVal = Convert.ToDouble(Dut.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture) * 1000;
            // commandOffset is the offset that the 3 GHz command carries beyond the constant read back
            // from the instrument. Subtracting it lets fp below steer the fractional-N loop to
            // frnFreq / 16.
            double commandOffset = 3e9 - divByConstVal;

            if (AbortRequested == false)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, "F: frnFreq,actFreq,fpFreq,vtune");
                foreach (double freqKHz in mCalArrayFracNFreq_kHz)
                {
                    double frnFreq = freqKHz * 1000;
                    
                    // Calculate 3GHz command value
                    double fp = 3e9 + (frnFreq / 16 - commandOffset);
                    // fp works out to the read-back constant plus frnFreq / 16; for an 800,000 kHz
                    // point, frnFreq is 8e8 and fp is that constant plus 5e7.
                    Dut.WriteDevice(":DIAG:SYNT:FREQ " + fp.ToString(System.Globalization.CultureInfo.InvariantCulture));

                    // Get actual fran frequency
                    Dut.WriteDevice(":DIAG:FMWR:TEST? 3101,0,0,''");
                    // Test 3101 returns the frequency actually reached, used only in the
                    // HIGH-verbosity log line.
                    double actualFracFrequency = Convert.ToDouble(Dut.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture) + 0;
                    double fracnVtune = Dut.ReadAbus(pName, 128, 20, 1);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, String.Format("F: {0},{1},{2},{3,8:f4}", frnFreq, actualFracFrequency, fp, fracnVtune));  // debugging
                    // Waits one second after the voltage read before reporting lock state; a zero
                    // fractional-N indicator fails the run, but the sweep continues and the
                    // voltage is still kept.
                    MiscUtils.sleep(1000);
                    MxgUtilities.ReportSynthLockState(Dut);
                    if (MxgUtilities.GetFracnIndicatorValue(Dut) == 0)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "ERROR:  FRACN FAILED TO LOCK");
                        isPassed = false;
                    }

                    // Voltages are appended in sweep order so index i lines up with
                    // mCalArrayFracNFreq_kHz[i]; after an abort the list is shorter and the Kv
                    // steps below are skipped.
                    actVtuneValuesList.Add(fracnVtune);
                    IncrementProgress(); // for vtune reads.
                    if (AbortRequested == true)
                    {
                        break;
                    }
                }
            }

            double[] fracnKvs = new double[] { };
            if (AbortRequested == false)
                fracnKvs = ComputeKvs(mCalArrayFracNFreq_kHz.ToArray(), actVtuneValuesList.ToArray());

            if (AbortRequested == false)
                CreateKvGraph(fracnKvs);

            IncrementProgress();   // for kv determination and storage in cal array
            // Determine ideal switch setting for each fracN Kv, make logging notes
            if (AbortRequested == false)
            {
                i = 0;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, String.Format("\n{0,16} {1,8} {2,8} {3,10} {4,8} {5,8} {6,5} {7,7}", "FracN Freq (Hz)", "Divider", "Vtune", "Kv (Hz/V)", "Target R", "Best R", "CTRL", "Status"));
                foreach (double freqKHz in mCalArrayFracNFreq_kHz)
                {
                    double frnFreq = freqKHz * 1000;
                    double vtune = actVtuneValuesList[i];
                    // Converted from kHz/V to Hz/V to match the 30e6 to 200e6 limits.
                    double kv = fracnKvs[i] * 1000;
                    double divider = frnFreq / 50000000.0;
                    double rp = kv / divider;                        // impedance required to attain given kv
                    // Example: an 800 MHz point gives divider 16; a Kv of 80e6 Hz/V then gives rp
                    // 5e6 and a target of 3.262 × 5e6 / 1000 = 16,310, and the nearest table key
                    // is chosen.
                    double impedance = 3.262 * rp / 1000;
                    // Starting from the smallest key means some key is chosen whenever the table
                    // is not empty, even for a target at or below 0, infinite or NaN.
                    double closestDecodeSelector = valList[0];

                    foreach (double num in possibleDecodesByValue.Keys)
                    {
                        // A key replaces the current choice only when strictly closer, so on an
                        // exact tie the candidate met first in the table's enumeration order wins.
                        if (Math.Abs(closestDecodeSelector - impedance) > Math.Abs(num - impedance))
                        {
                            closestDecodeSelector = num;
                        }
                    }

                    int changeTo = (int)possibleDecodesByValue[closestDecodeSelector];
                    string summary = String.Format("{0,16} {1,8:f2} {2,8:f4} {3,10:f0} {4,8:f0} {5,8:f0} {6,5:d}", frnFreq, divider, vtune, kv, impedance, closestDecodeSelector, changeTo);
                    if (!((kv >= lowlimit) && (kv <= uplimit)))
                    {
                        summary += "    FAIL";
                        isPassed = false;
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, summary);
                    // The gain array receives the switch code, not the Kv; the Kv is only logged
                    // and reported.
                    mCalArrayFracNGain[i] = changeTo;
                    i++;

                    IncrementProgress();   // for every data point collected

                    // CHECK FOR ABORT
                    if (AbortRequested == true)
                    {
                        break;
                    }
                }
            }

            if (AbortRequested == false)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "");
                // Reports only the i points handled above, in MHz and MHz/V, against limits of 200
                // and 30 MHz/V.
                for (int pointIndex = 0; pointIndex < i; pointIndex++)
                {
                    UpdateFrequencyIndexedResult("RF: SYNTH FRN LOOP GAIN", mCalArrayFracNFreq_kHz[pointIndex] / 1e3, fracnKvs[pointIndex] / 1e3, "MHz/V", uplimit / 1e6, lowlimit / 1e6);
                }
            }

            IncrementProgress();

            // Set the status according to the result
            if (AbortRequested == true)
                Status = PrimaryOutcome.Aborted;
            else if (isPassed == false)
                Status = PrimaryOutcome.Failed;
            else
                Status = PrimaryOutcome.Passed;

            return Status;
        }

        // Goes through every permutation of resistor switching arrangement and computes
        // the parrallel resistance value for the decimal representation of it.
        private Hashtable ComputePossibleParallelResistance(double[] resistors)
        {
            Hashtable parrallelValues = new Hashtable();
            int numResistors = resistors.Length;

            // go through every permutation
            for (int permutationBits = 0; permutationBits < (1 << numResistors); permutationBits++)
            {
                // Each set bit n of permutationBits adds 1/resistors[n] to the conductance sum;
                // five resistors give 32 combinations.
                double denom = 0;

                for (int resistor = 0; resistor < numResistors; resistor++)
                {
                    if ((permutationBits & (1 << resistor)) != 0)
                        denom += 1.0 / resistors[resistor];
                }

                // Combination 0 has no conductance; it is logged with 99999999 but never added, so
                // five resistors give 31 entries. Hashtable.Add throws if two combinations give
                // exactly the same resistance.
                double value = (denom != 0.0) ? (1.0 / denom) : 99999999;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.DEBUG, permutationBits + " -> " + value);
                if (denom != 0.0)
                    parrallelValues.Add(value, permutationBits);
            }

            return parrallelValues;
        }

        /* Set up a bi - directional finite difference method to determine slopes
         * for volts and frequency. */
        private double[] ComputeKvs(double[] freqs, double[] volts)
        {
            // Slopes are frequency over voltage: each interior point averages the slopes to its
            // left and right, and the two ends use their one-sided slope. With freqs 100, 200, 300
            // and volts 1, 2, 4, ratio1 is 100 and ratio2 is 50, giving 100, 75, 50.
            double[] kvs = new double[freqs.Length];
            // With fewer than three points the loop never runs, so the result is all zeros or
            // empty. Equal neighbouring voltages divide by zero and give an infinite or NaN slope
            // rather than an exception.
            int length = freqs.Length - 1;
            for (int i = 1; i < length; i++)
            {
                double f0 = freqs[i - 1];
                double f1 = freqs[i];
                double f2 = freqs[i + 1];

                double v0 = volts[i - 1];
                double v1 = volts[i];
                double v2 = volts[i + 1];

                double rise1 = f1 - f0;
                double run1 = v1 - v0;
                double rise2 = f2 - f1;
                double run2 = v2 - v1;

                double ratio1 = rise1 / run1;
                double ratio2 = rise2 / run2;

                double answer = (ratio1 + ratio2) / 2;

                kvs[i] = answer;

                if (i == 1)
                    kvs[0] = ratio1;
                if (i == length - 1)
                    kvs[length] = ratio2;
            }

            return kvs;
        }

        /// <summary>
        /// Indexes fracnKvs by the cal array's count, so it expects one Kv per frequency; both axes
        /// are plotted in MHz.
        /// </summary>
        private void CreateKvGraph(double[] fracnKvs)
        {
            IXYGraphProperties graph = base.GraphingService.GetGraphProperties();
            IXYCurveProperties curve = base.GraphingService.GetCurveProperties();
            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.Cross;
            curve.Label = "FracN Kv (MHz/V)";
            graph.Name = OperationName;
            graph.Title = "FracN Kv (MHz/V) vs. Frequency (MHz)";
            graph.YAxisLabel = "FracN Kv (MHz/V)";
            graph.XAxisLabel = "Frequency (MHz)";
            // The X axis spans the first to last cal frequency, converted from kHz to MHz.
            graph.XAxisMin = mCalArrayFracNFreq_kHz[0] / 1e3;
            graph.XAxisMax = mCalArrayFracNFreq_kHz[mCalArrayFracNFreq_kHz.Count - 1] / 1e3;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);

            for (int i = 0; i < mCalArrayFracNFreq_kHz.Count; i++)
            {
                // Kv divided by 1e3 to plot in MHz/V.
                base.GraphingService.AddPointToCurve(graph, curve, mCalArrayFracNFreq_kHz[i] / 1e3, fracnKvs[i] / 1e3);
            }
        }
    }
}
