/*
 * Calibrates the synthesizer's out-of-band FM gain and stores one gain value per calibration
 * frequency in the DUT. UserSetup loads the gain arrays and temporarily overrides one bandcross
 * entry. UserRun then zeroes the gain arrays, runs the FracN pass (only on triple-loop units) and
 * the Sum pass. UserCleanup restores that entry, flushes and resets the DUT. Each pass builds a
 * frequency list and hands it to CalMod, which locks the synthesizer at each point and calls Tune.
 * Tune searches for the modulation value whose tune voltage matches the unmodulated one; the gain
 * is that value divided by the deviation.
 */
using Agilent.Etms.AppLib;

using System;
using System.Collections.Generic;
using System.ComponentModel;

using Agilent.Etms.Drivers.DriverFramework;
using Agilent.Etms.Drivers.Utilities;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.Drivers.Standalone;

using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.Math.Miscellaneous;

using Agilent.TMFramework.ComponentModel;

using Agilent.Gondor.Base;

using Agilent.CalTest.Common.TestResults;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.Data;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;

using Agilent.Apa.MfgTools.MfgUtils.Services.Implementations;

using System.Drawing;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithm(131, "Synthesizer FM Calibration", OperationTypeEnum.Characterize, default(OperationRecoverTypeEnum))]
    [DesignerCategory("Code")]
    public class CalFM : MxgAdjustmentBase
    {
        /// <summary>
        /// Loaded in UserSetup, zeroed by DefaultCalArrays, filled by CalMod during CalFracNMod,
        /// and written back to the DUT by CalFracNMod; mSumFmCalArray follows the same path through
        /// CalSumMod.
        /// </summary>
        List<double> mFracNFmCalArray;
        List<double> mSumFmCalArray;

        /// <summary>
        /// Replaced from the DUT in UserSetup; it selects whether the FracN pass runs and how many
        /// progress steps are counted.
        /// </summary>
        bool mTripleLoop = true;

        public CalFM(System.ComponentModel.IContainer container)
            : base(container)
        {

        }


        public CalFM()
        {
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            CalibrationBegin();

            // The arrays must be loaded before UserRun, since DefaultCalArrays and CalMod index
            // into them directly.
            mFracNFmCalArray = GetCalArrayForReadWrite("RF: SYNTH FRN FM OB GAIN");
            mSumFmCalArray = GetCalArrayForReadWrite("RF: SYNTH SUM FM OB GAIN");

            mTripleLoop = Dut.IsTripleLoop;

            // Entry 11 of the bandcross table is forced to 3e6 for the run; UserCleanup writes the
            // default value back, so the two must stay paired.
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3e6);
            Dut.RefreshCals();
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.GetCalDefaults_SynthBandcrossFreq(Dut)[11]);
            Dut.RefreshCals();

            // The cal data is flushed before the reset so the written gains are kept.
            Dut.FlushCal(); 
            Dut.Reset();

            CalibrationEnd();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            Status = PrimaryOutcome.Undetermined;


            if (mTripleLoop)
            {
                // One step for DefaultCalArrays plus one per calibration point, because CalMod
                // calls IncrementProgress once per frequency; e.g. 10 FRN and 20 SUM points give
                // 31 steps.
                SetProgressBarTotalSteps(1 + Dut.GetCalArraySize("RF: SYNTH FRN FREQ") + Dut.GetCalArraySize("RF: SYNTH SUM FREQ"));
            }
            else
            {
                SetProgressBarTotalSteps(1 + Dut.GetCalArraySize("RF: SYNTH SUM FREQ"));
            }

            bool goodFlag = true;
            if (!AbortRequested)
            {
                DefaultCalArrays();
                IncrementProgress();
            }

            if ( !AbortRequested && mTripleLoop )
            {
                // The pass is called before `&& goodFlag`, so it still runs after an earlier
                // failure.
                goodFlag = CalFracNMod() && goodFlag;

                Dut.RefreshCals();               
            }


            if (!AbortRequested)
            {
                goodFlag = CalSumMod() && goodFlag;

                Dut.RefreshCals();
            }

            // An abort outranks a failed pass, and a pass only counts as good when every gain
            // stayed in range.
            if (AbortRequested)
            {
                Status = PrimaryOutcome.FailOther;
            }
            else if (!goodFlag)
            {
                Status = PrimaryOutcome.FailMasked;
            }
            else
            {
                Status = PrimaryOutcome.Pass;
            }

            return Status;
        }

       
        /// <summary>
        /// Loop bounds come from the frequency arrays, so each gain list must be at least as long
        /// as its frequency array.
        /// </summary>
        private void DefaultCalArrays()
        {
            int size = Dut.GetCalArraySize("RF: SYNTH SUM FREQ");
            for (int i = 0; i < size; i++)
                mSumFmCalArray[i] = 0;
            Dut.WriteCalArray("RF: SYNTH SUM FM OB GAIN", mSumFmCalArray);

            // This reads the DUT flag directly instead of mTripleLoop.
            if (Dut.IsTripleLoop)
            {
                size = Dut.GetCalArraySize("RF: SYNTH FRN FREQ");
                for (int i = 0; i < size; i++)
                    mFracNFmCalArray[i] = 0;
                Dut.WriteCalArray("RF: SYNTH FRN FM OB GAIN", mFracNFmCalArray);
            }

            Dut.RefreshCals();
        }
       
        #region Calibration
         bool CalFracNMod()
        {
            bool result = true;

            string vtuneAbus = "RF: FRACN_VCO_TUNE";
            string fmcmd = ":DIAG:FMWR:TEST 3106,0,{0:e},''";
            double dev = 1e6;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                String.Format("Calibrating the FracN OOB FM with a deviation of {0} kHz", dev / 1e3));

            List<double> calFreqs = GetCalArrayForRead("RF: SYNTH FRN FREQ");
            List<double> vcoFreqs = new List<double>();

            // save out center frequency
            Dut.WriteDevice(":DIAG:SYNT:FREQ 3e9");
            // The reply is multiplied by 1000 and compared with the requested 3e9 to find how far
            // the displayed frequency sits from the set one.
            Dut.WriteDevice(":DIAG:FMWR:TEST? 3153,0,0,''");
            double fpFreq = Convert.ToDouble(Dut.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture) * 1000;
            double freqOffset = 3e9 - fpFreq;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "F: frnFreq,actFreq,fpFreq,vtune");
            List<double> frontPanelFreqs = new List<double>();
            foreach (double synthfreq in calFreqs)
            {
                double actualFreq = synthfreq * 1e3;

                // calculate display frequency based on the measured offset
                double frequency = 3e9 + (actualFreq / 16 - freqOffset);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                    String.Format("{0:g},{1:g},{2:g}", frequency, actualFreq, freqOffset));

                frontPanelFreqs.Add(frequency);
                vcoFreqs.Add(actualFreq);
            }

            // set up the deviation
            Dut.WriteDevice("FM:DEV " + dev);

            // turn on FM
            Dut.WriteDevice("FM:STAT 1");


            IXYGraphProperties graph = GraphingService.GetGraphProperties();
            IXYCurveProperties curve = GraphingService.GetCurveProperties();

            curve.Color = System.Drawing.Color.Green;
            curve.SymbolType = SymbolType.UserSymbol;
            curve.Label = "FracN OOB FM Gain";

            graph.Name = "FracN OOB FM Gain";
            graph.Title = "FracN OOB FM Gain";
            graph.YAxisLabel = "Gain";
            graph.XAxisLabel = "Frequency (MHz)";

            // The axis limits read the first and last entries, so the frequency array must not be
            // empty.
            graph.XAxisMin = vcoFreqs[0] / 1e6;
            graph.XAxisMax = vcoFreqs[vcoFreqs.Count - 1] / 1e6;

            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;

            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);


            // The CalMod call below gets dev * 16 (16e6) here, because dev (1e6) is not above
            // 2.5e6; each gain is the tuned value divided by that amount.
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                String.Format("{0,15}   {1,10}   {2,10}   {3,15}", "Frn Freq (MHz)", "Vtune CW", "Vtune FM", "Cal Value"));


            // do it
            result = CalMod(frontPanelFreqs, vcoFreqs, mFracNFmCalArray, vtuneAbus, fmcmd, 
                            dev > 2.5e6 ? dev : dev * 16, 
                            graph, curve);

            // update results
            for (int i = 0; i < mFracNFmCalArray.Count; i++)
            {
                UpdateFrequencyIndexedResult("RF: SYNTH FRN FM OB GAIN", vcoFreqs[i] / 1e6,
                    mFracNFmCalArray[i] * 1e9, "", 100, 0.001);
                // Limits are in units of 1e-9, e.g. a tuned value of 0.1 over 16e6 gives 6.25,
                // which passes, while a zero gain fails.
                if (mFracNFmCalArray[i] * 1e9 > 100 ||
                    mFracNFmCalArray[i] * 1e9 < 0.001)
                {
                    result = false;
                }
            }

            // On abort the graph is closed unsaved and the partly filled array is not written to
            // the DUT.
            if (AbortRequested)
            {
                GraphingService.CloseGraph(graph);
                return false;
            }

            Dut.WriteCalArray("RF: SYNTH FRN FM OB GAIN", mFracNFmCalArray);

            GraphingService.SaveGraphToFile(graph, true);
            GraphingService.CloseGraph(graph);
            return result;
            #endregion
        }

         /// <summary>
         /// Same flow as CalFracNMod but without the offset mapping, using a deviation of 1e7 that
         /// is passed to CalMod unchanged.
         /// </summary>
         bool CalSumMod()
        {
            bool result = true;

            string vtuneAbus = "RF: INT_SUM2";
            string fmcmd = ":DIAG:FMWR:TEST 3107,0,{0:e},''";
            double dev = 1e7;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                String.Format("Calibrating the Sum OOB FM with a deviation of {0} kHz", dev / 1e3));

            List<double> calFreqs = GetCalArrayForRead("RF: SYNTH SUM FREQ");
            List<double> vcoFreqs = new List<double>();
            foreach (double synthfreq in calFreqs)
            {
                // The same list serves as both the frequency to set and the plotted frequency.
                vcoFreqs.Add(synthfreq * 1e3);
            }

            // set up the deviation
            Dut.WriteDevice("FM:DEV " + dev);

            // turn on FM
            Dut.WriteDevice("FM:STAT 1");

            IXYGraphProperties graph = GraphingService.GetGraphProperties();
            IXYCurveProperties curve = GraphingService.GetCurveProperties();

            curve.Color = System.Drawing.Color.Green;
            curve.SymbolType = SymbolType.UserSymbol;
            curve.Label = "Sum OOB FM Gain";

            graph.Name = "Sum OOB FM Gain";
            graph.Title = "Sum OOB FM Gain";
            graph.YAxisLabel = "Gain";
            graph.XAxisLabel = "Frequency (MHz)";

            graph.XAxisMin = vcoFreqs[0] / 1e6;
            graph.XAxisMax = vcoFreqs[vcoFreqs.Count - 1] / 1e6;

            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;

            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                String.Format("{0,15}   {1,10}   {2,10}   {3,15}", "Sum Freq (MHz)", "Vtune CW", "Vtune FM", "Cal Value"));

            // do it
            result = CalMod(vcoFreqs, vcoFreqs, mSumFmCalArray, vtuneAbus, fmcmd, dev, 
                            graph, curve);

            // update result
            for (int i = 0; i < mSumFmCalArray.Count; i++)
            {
                // Gains from CalMod are reported and range-checked here; a tuned value of 0.1
                // gives 0.1 / 1e7 * 1e9 = 10, inside the 0.001 to 100 window.
                UpdateFrequencyIndexedResult("RF: SYNTH SUM FM OB GAIN", vcoFreqs[i] / 1e6,
                    mSumFmCalArray[i] * 1e9, "", 100, 0.001);
                if (mSumFmCalArray[i] * 1e9 > 100 ||
                    mSumFmCalArray[i] * 1e9 < 0.001)
                {
                    result = false;
                }
            }

            if (AbortRequested)
            {
                GraphingService.CloseGraph(graph);
                return false;
            }

            Dut.WriteCalArray("RF: SYNTH SUM FM OB GAIN", mSumFmCalArray);
            GraphingService.SaveGraphToFile(graph, true);
            GraphingService.CloseGraph(graph);
            return result;
        }

        /// <summary>
        /// For each point, sets the frequency, records the unmodulated tune voltage, then lets Tune
        /// find the modulation value that brings the voltage back to it. It writes fmGains[i] in
        /// place, so fmGains needs as many entries as frontPanelFreqs. Each point starts from the
        /// value found at the previous point.
        /// </summary>
        bool CalMod(List<double> frontPanelFreqs, List<double> vcoFreqs, List<double> fmGains,
                    string vtuneAbus, string tuneCommand, double dev,
                    IXYGraphProperties graph, IXYCurveProperties curve)
        {
            bool result = true;

            // guess where this might be - will be updated with previously found value after each iteration
            double currentCal = .1;

            for (int i = 0; i < frontPanelFreqs.Count; i++)
            {
                // attempt to set dut to frequency - very hard to guarentee that locking will happen correctly
                // we could be locked on a value that maps to a result within 16 of this 16 * N freq
                double freq = frontPanelFreqs[i];


                // try to ensure calibration occurs on locked frequency
                int lockCounter = 0;
                // The frequency is written up to four times while the condition latch lacks all of
                // bits 0xf8; the loop then continues whether or not lock was seen.
                do
                {
                    Dut.WriteDevice(":DIAG:SYNT:FREQ " + freq);
                    MiscUtils.sleep(100);
                } while ((Dut.ReadLatch("RF: INT_CONDITION") & 0xf8) != 0xf8 && lockCounter++ < 3);

                
                // baseline the error amp output
                Dut.WriteLatch("RF: FM_CAL_SCALE", 0.0);
                // With scale and offset at zero the voltage read next is the reference that Tune
                // aims for.
                Dut.WriteLatch("RF: FM_CAL_OFFSET", 0.0);
                MiscUtils.sleep(100);
                double vtuneCW = Dut.ReadAbus(vtuneAbus, 65535, 1.0, 0.0);
                // The offset is then set to mid-scale before tuning, so tuning runs with this
                // offset applied.
                Dut.WriteLatch("RF: FM_CAL_OFFSET", 32767.0);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, String.Format(
                    "M: {0:g},{1,8:f4}", freq, vtuneCW));

                // guess
                currentCal = Tune(vtuneAbus, vtuneCW, tuneCommand, currentCal);

                double vtuneFM = Dut.ReadAbus(vtuneAbus, 65535, 1.0, 0.0);
 
                // Example: a tuned value of 0.1 with dev 1e7 gives a gain of 1e-8.
                double fmGain = currentCal / dev;

                // FORMAT - display,vtuneCW,vtuneFM,Cal Value
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format(
                   "{0,15:g}   {1,10:f6}   {2,10:f6}   {3,15:e}", vcoFreqs[i] / 1e6, vtuneCW, vtuneFM, fmGain));

                fmGains[i] = fmGain;

                GraphingService.AddPointToCurve(graph, curve, vcoFreqs[i] / 1e6, fmGain);

                IncrementProgress();
                // On abort the remaining entries keep the values DefaultCalArrays set.
                if (AbortRequested) break;
                
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "");

            // Nothing in the loop clears result, so the return reflects only whether an abort was
            // requested.
            return result && !AbortRequested;
        }

         /// <summary>
         /// Secant search for the value of the tune command that makes the abus reading equal
         /// target, starting with a reading at 0 and a first try at startValue. Returns the tried
         /// value whose reading came closest, not necessarily the last one.
         /// </summary>
         double Tune(string abus, double target, string tune, double startValue)
        {
            // 15 bit de-ramped by 16
            double accuracy = 1.52587890625e-05;
            // Samples per abus read; raised below as the error shrinks, trading speed for
            // resolution.
            int adcCount = 1000;

            double prevGuess = 0;
            Dut.WriteDevice(String.Format(tune, prevGuess));
            MiscUtils.sleep(100);
            string output;
            // The reading at a command value of 0 is the first secant point and the initial best.
            double prevMeas = Dut.ReadAbus(abus, adcCount, 1.0, 0.0);

            double currGuess = startValue;
            double currMeas;

            double slope;
            double tuneGuess;

            int counter = 0;

            // store best so far
            double best = prevGuess;
            // If no later try beats the reading at 0, the method returns 0, which gives a zero
            // gain.
            double bestVal = prevMeas;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, string.Format("{0,10} {1,10} {2,10} {3,10} {4,10} {5,10} {6,5} {7,10} {8,10}",
                    "Target", "Prev", "PrevMeas", "Curr", "CurrMeas", "RelErr", "AVER", "Gain", "Next"));


            // The check allows up to 31 passes, but the break at the end of the loop stops it
            // after 21.
            while (counter++ <= 30)
            {
                // guess
                Dut.WriteDevice(String.Format(tune, currGuess));
                MiscUtils.sleep(100);

                currMeas = Dut.ReadAbus(abus, adcCount, 1.0, 0.0);

                double error = currMeas - target;
                // The best is updated before the exit checks, so the final try is always
                // considered.
                if (Math.Abs(error) < Math.Abs(bestVal - target))
                {
                    best = currGuess;
                    bestVal = currMeas;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose,
                        String.Format("*** New best {0}, {1}, {2}", best, bestVal, error));
                }

                // FORMAT = target,prev,prevMeas,curr,currMeas,relerr
                double relErr = Math.Abs(error / target);
                output = string.Format("{0,10:f6} {1,10:f6} {2,10:f6} {3,10:f6} {4,10:f6} {5,10:f6} {6,5}",
                    target, prevGuess, prevMeas, currGuess, currMeas, relErr, adcCount);

                // Stops on a relative error under 1e-5, or when two successive readings differ by
                // less than 2^-16, where the secant slope would be unreliable; a target of 0 makes
                // relErr infinite or NaN, so only the second test can then end the search.
                if (relErr < 1e-5 || System.Math.Abs(currMeas - prevMeas) < accuracy)
                {
                    output += "\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, output);
                    break;
                }

                // Example: prev 0 → 1.0, curr 0.1 → 1.2, target 1.1 gives slope 0.5 and next guess
                // 0 + 0.1 * 0.5 = 0.05.
                slope = (currGuess - prevGuess) / (currMeas - prevMeas);
                tuneGuess = prevGuess + (target - prevMeas) * slope;
                output += string.Format(" {0,10:f6} {1,10:f6}", slope, tuneGuess);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, output);


                // Values outside the open range 0 to 1 end the search, keeping the best found so
                // far.
                if (tuneGuess >= 1.0)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, "ERROR --- MOD GAIN >= 1");
                    break;
                }
                if (tuneGuess <= 0.0)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, "ERROR --- MOD GAIN <= 0");
                    break;
                }
                // The newest point becomes the previous point so the next slope uses the two
                // latest tries.
                prevGuess = currGuess;
                currGuess = tuneGuess;
                prevMeas = currMeas;

                // Sample counts step from 1000 to 5000, 15000 and 65535 as relErr falls below
                // 1e-2, 1e-3 and 1e-4; each step only raises the count.
                if (relErr < 1e-2 && adcCount < 5000)
                {
                    adcCount = 5000;
                }
                if (relErr < 1e-3 && adcCount < 15000)
                {
                    adcCount = 15000;
                }

                if (relErr < 1e-4 && adcCount < 65535)
                {
                    adcCount = 65535;
                }

                // for now, just accept whatever we've found
                if (counter > 20)
                    break;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Errors, string.Format("\n{0}: tune={1} meas={2} cnt={3}", target, best, bestVal, counter));
            // This value becomes startValue for the next frequency in CalMod.
            return best;
        }


    }
}
