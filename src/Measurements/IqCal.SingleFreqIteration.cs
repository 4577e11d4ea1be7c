using System;
using System.Collections.Generic;
using System.Drawing;
using System.Resources;
using Agilent.CalTest.ModuleCommon;

using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.Math;
using Agilent.Gondor.Base;
using Agilent.Etms.MeasurementDrivers.Interfaces;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        /// <summary>
        /// Returns false only for frequencies above 6000 MHz, compared in hertz. The ALC reference
        /// setting is the mid-value looked up for this frequency from mCalArrayAlcMidv through
        /// mCalArrayAlcIndex, plus a band offset, then passed through MiscUtils.clip with
        /// alcRefDacMin and alcRefDacMax. Every valid band sets both multipliers to 1.0.
        /// </summary>
        private bool CalIqFreqOptimizations(double frequency, List<double> mCalArrayAlcMidv, List<double> mCalArrayAlcIndex, int alcNumberOfElements, double alcRefDacMin,
            double alcRefDacMax, out double alcRefDacSetting, out double toleranceMultiplier, out double delayMultiplier)
        {

            // Starts true and is cleared only by the out-of-range branch, so any frequency up to
            // 6000e6 counts as valid, including zero and negative values, which land in the first
            // band.
            bool frequencyValid = true;
            double smchAlcMidvDac = 0.0;
            double alcOffsetRfoutSetting = 0.0;
            double alcRefDacOffset = 0.0;
            double iqTolMultiplier = 0.0;
            double iqDlyMultiplier = 0.0;


            // The lookup runs before the band check, so it also runs for frequencies that are then
            // rejected.
            smchAlcMidvDac = MiscUtils.getCalArrayElementUsingIndex(frequency, mCalArrayAlcMidv, mCalArrayAlcIndex, alcNumberOfElements, true);
            // Band edges: below 350 MHz, and from 350 MHz to just under 2200 MHz, use -250; from
            // 2200 MHz through 3000 MHz inclusive, and from there to just under 4500 MHz, use 0;
            // from 4500 MHz through 6000 MHz inclusive use +200.
            if (frequency < 350*1e6)
            {
                alcRefDacOffset = -250.0;
                iqTolMultiplier = 1.0;
                iqDlyMultiplier = 1.0;
            }
            else if (frequency < 2200*1e6)
            {
                alcRefDacOffset = -250.0;
                iqTolMultiplier = 1.0;
                iqDlyMultiplier = 1.0;
            }
            else if (frequency <= 3000*1e6)
            {
                alcRefDacOffset = 0.0;
                iqTolMultiplier = 1.0;
                iqDlyMultiplier = 1.0;
            }
            else if (frequency < 4500*1e6)
            {
                alcRefDacOffset = 0.0;
                iqTolMultiplier = 1.0;
                iqDlyMultiplier = 1.0;
            }
            else if (frequency <= 6000*1e6)
            {
                alcRefDacOffset = 200.0;
                iqTolMultiplier = 1.0;
                iqDlyMultiplier = 1.0;
            }
            else
            {
                // On this path the offset and both multipliers keep their initial 0.0, so the
                // caller gets multipliers of zero and a reference setting equal to the clipped
                // mid-value.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "calIqFreqOptimizations -> Invalid Frequency");
                frequencyValid = false;
            }

            // Example: a mid-value of 1000 at 5000e6 Hz gives 1000 + 200 = 1200 before clipping,
            // and at 1000e6 Hz it gives 1000 - 250 = 750.
            alcOffsetRfoutSetting = smchAlcMidvDac + alcRefDacOffset;
            alcOffsetRfoutSetting = MiscUtils.clip(alcOffsetRfoutSetting, alcRefDacMin,
                          alcRefDacMax);

            delayMultiplier = iqDlyMultiplier;
            toleranceMultiplier = iqTolMultiplier;
            alcRefDacSetting = alcOffsetRfoutSetting;

            return frequencyValid;
        }

        /// <summary>
        /// Works at whatever frequency the device is already tuned to, read from
        /// mDut.Frequency_MHz. The adjust flags choose which minimizations run on the first pass;
        /// after that, each one runs only while its own reading is out of tolerance. Returns true
        /// only when the last pass had all four readings in tolerance and exitStatus is still true.
        /// The count of out-of-tolerance passes for each parameter is added to its ref failure
        /// counter.
        /// </summary>
        private bool CalIqRfOutputSingleFreq(MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj,
            MinimizeOffsetIteration iqQuadMinimizeOffsetIterationObj,
            MinimizeOffsetIteration iqGainMinimizeOffsetIterationObj,
            MinimizeOffsetIteration iqIOffMinimizeOffsetIterationObj,
            MinimizeOffsetIteration iqQOffMinimizeOffsetIterationObj,
            int alcFailureCounter, ref int quadFailureCounter,
            ref int gainFailureCounter, ref int iOffFailureCounter,
            ref int qOffFailureCounter, bool adjustAlc, bool adjustQuad, bool adjustGain, bool adjustIOff, bool adjustQOff, double scaleFactor)
        {
            // Holds the verdict of the latest pass: the quad check sets it, and the other three
            // checks can only clear it.
            bool allWithinTolerance = false;
            bool exitStatus = false;
            double iqRfoutFreq = 0.0;
            // Hard cap on passes. Within 35 passes the averages double 8 times (passes 4 through
            // 32) and the tolerance multiplier doubles twice (passes 12 and 24).
            int exitmaxiterations = 35;

            string message;
            double remainder = 0.0;
            double loopCount = 0.0;
            double tolerance = 0.0;
            // Limit on the magnitude of the ALC modulation reading during the loop; a reading
            // beyond it reruns the ALC setup.
            double exitcriterion = 7.0;	//dB
            // Pass period at which the four non-ALC averaging counts are doubled.
            double averagingInterval = 4.0;
            // Pass period at which exitmultiplier is doubled.
            double toleranceInterval = 12.0;
            // Scales each object's Tolerance when a reading is judged. It starts at 1.5, becomes
            // 3.0 at pass 12 and 6.0 at pass 24.
            double exitmultiplier = 1.5;
            int numAverages = 0;
            int numfuncs = 0;
            int nummeas = 1;

            int numiterations = 0;
            int quadCount = 0;
            int gainCount = 0;
            int iOffCount = 0;
            int qOffCount = 0;

            // iqRfoutFreq holds the tuned frequency in MHz only here; it is then reused as scratch
            // for pass numbers and measured values.
            iqRfoutFreq = mDut.Frequency_MHz;

            // ALC speedup is turned on only above mSpeedupFreqMHz, and it is turned off again
            // before return on every path.
            if (iqRfoutFreq > mSpeedupFreqMHz)
                mDut.SetALCSpeedUp(true);
            else
                mDut.SetALCSpeedUp(false);

            // The ALC object's MeasDelay_ms goes in as the third argument of IqCirclePoint for
            // point 1; the characterization loop at the end passes 0 in that place instead.
            nummeas = iqAlcModMinimizeOffsetIterationObj.MeasDelay_ms;
            MxgUtilities.IqCirclePoint(mDut, 1, nummeas, scaleFactor);

            // If this first ALC setup fails, the loop is skipped and the method goes straight to
            // characterization, error logging and restoring settings.
            exitStatus = CalIqAlcSetup(iqAlcModMinimizeOffsetIterationObj, ref alcFailureCounter, adjustAlc);
            // Clearing the flag means later CalIqAlcSetup calls in the loop adjust only when the
            // reading exceeds their own tolerance, not by force.
            adjustAlc = false;

            // Saved so that the doubling below can be undone; the restore near the end writes
            // these back whether the loop passed, failed or never ran.
            int numquadmeas = iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            int numgainmeas = iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            int numIOffmeas = iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
            int numQOffmeas = iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;

            if (exitStatus)
            {
                // Runs at least once, and repeats while fewer than 35 passes are done, some
                // reading is out of tolerance and no step has failed.
                do
                {
                    numiterations = numiterations + 1;
                    message = "Loop Number: " + numiterations.ToString() + " --> Start";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);

                    //every 4th iteration 2x meas averaging on everything but ALC
                    iqRfoutFreq = Convert.ToDouble(numiterations, System.Globalization.CultureInfo.InvariantCulture);
                    // Example: pass 8 gives 8/4 = 2, floor 2 and remainder 0, so the averages
                    // double; pass 6 gives 1.5 - 1 = 0.5, so they stay as they are.
                    loopCount = Convert.ToInt32(System.Math.Floor(iqRfoutFreq / averagingInterval));
                    remainder = (iqRfoutFreq / averagingInterval) - loopCount;

                    if (remainder == 0)
                    {
                        // The doubling compounds, because each one starts from the already doubled
                        // count: 2x from pass 4, 4x from pass 8, 8x from pass 12.
                        numAverages = ((iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages * 2));
                        iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = numAverages;

                        numAverages = ((iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages * 2));
                        iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = numAverages;

                        numAverages = ((iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages * 2));
                        iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = numAverages;

                        numAverages = ((iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages * 2));
                        iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = numAverages;

                        message = (iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages).ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "# of Quad Avgs: " + message);

                        message = (iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages).ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "# of Gain Avgs: " + message);

                        message = (iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages).ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "# of IOff Avgs: " + message);

                        message = (iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages).ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "# of QOff Avgs: " + message);
                    }

                    //every 12th iteration double tolerance
                    iqRfoutFreq = Convert.ToDouble(numiterations, System.Globalization.CultureInfo.InvariantCulture);
                    loopCount = Convert.ToInt32(System.Math.Floor(iqRfoutFreq / toleranceInterval));
                    remainder = (iqRfoutFreq / toleranceInterval) - loopCount;
                    if (remainder == 0)
                    {
                        // Compounds like the averages: 1.5 becomes 3.0 at pass 12 and 6.0 at pass
                        // 24.
                        exitmultiplier = exitmultiplier * 2.0;
                        message = exitmultiplier.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, "Tolerance Mult: " + message);
                    }

                    // quad loop
                    if (adjustQuad)
                    {
                        // reset sweep settings because the algorithm relies on slope and intercept (not
                        // valid since the minimize diff overrode them in the previous function).
                        iqQuadMinimizeOffsetIterationObj.MeasValue = 0.0;
                        // The call sits before && so the minimization runs even when exitStatus is
                        // already false. Any one failure keeps exitStatus false until an ALC rerun
                        // at the end of a pass assigns it again.
                        exitStatus = IterationRoutines.minimizeOffset(iqQuadMinimizeOffsetIterationObj, out numfuncs, out nummeas) && exitStatus;
                    }
                    // end quad loop

                    // gain loop
                    if (adjustGain)
                    {
                        iqGainMinimizeOffsetIterationObj.MeasValue = 0.0;
                        exitStatus = IterationRoutines.minimizeOffset(iqGainMinimizeOffsetIterationObj, out numfuncs, out nummeas) && exitStatus;
                    }
                    // end gain loop

                    // iOffset loop
                    if (adjustIOff)
                    {
                        // reset sweep settings because the algorithm relies on slope and intercept (not
                        // valid since the minimize diff overrode them in the previous function).
                        iqIOffMinimizeOffsetIterationObj.MeasValue = 0.0;
                        exitStatus = IterationRoutines.minimizeOffset(iqIOffMinimizeOffsetIterationObj, out numfuncs, out nummeas) && exitStatus;
                    }
                    // end iOffset loop

                    // qOffset loop
                    if (adjustQOff)
                    {
                        // reset sweep settings because the algorithm relies on slope and intercept (not
                        // valid since the minimize diff overrode them in the previous function).
                        iqQOffMinimizeOffsetIterationObj.MeasValue = 0.0;
                        exitStatus = IterationRoutines.minimizeOffset(iqQOffMinimizeOffsetIterationObj, out numfuncs, out nummeas) && exitStatus;
                    }
                    // end qOffset loop

                    // check exit criterion for quad.
                    iqRfoutFreq = System.Math.Abs(iqQuadMinimizeOffsetIterationObj.MakeMeas());
                    // Each check takes a fresh reading through MakeMeas, so a parameter that
                    // passed on an earlier pass is measured again and is turned back on if it has
                    // drifted.
                    remainder = iqQuadMinimizeOffsetIterationObj.Tolerance;
                    remainder = remainder * exitmultiplier;

                    // The comparison is strict: a reading exactly equal to Tolerance times
                    // exitmultiplier counts as out of tolerance. Quad is checked first because
                    // only this branch can set allWithinTolerance to true; placing it after the
                    // others would overwrite their failures.
                    if (iqRfoutFreq < remainder)
                    {
                        allWithinTolerance = true;
                        adjustQuad = false;
                    }
                    else
                    {
                        quadCount++;
                        allWithinTolerance = false;
                        adjustQuad = true;
                    }

                    // check exit criterion for gain.
                    iqRfoutFreq = System.Math.Abs(iqGainMinimizeOffsetIterationObj.MakeMeas());
                    remainder = iqGainMinimizeOffsetIterationObj.Tolerance;
                    remainder = remainder * exitmultiplier;

                    if (iqRfoutFreq < remainder)
                    {
                        adjustGain = false;
                    }
                    else
                    {
                        gainCount = gainCount + 1;
                        allWithinTolerance = false;
                        adjustGain = true;
                    }

                    // check exit criterion for iOffset.
                    iqRfoutFreq = System.Math.Abs(iqIOffMinimizeOffsetIterationObj.MakeMeas());
                    remainder = iqIOffMinimizeOffsetIterationObj.Tolerance;
                    remainder = remainder * exitmultiplier;

                    if (iqRfoutFreq < remainder)
                    {
                        adjustIOff = false;
                    }
                    else
                    {
                        iOffCount = iOffCount + 1;
                        allWithinTolerance = false;
                        adjustIOff = true;
                    }

                    // check exit criterion for qOffset.
                    iqRfoutFreq = System.Math.Abs(iqQOffMinimizeOffsetIterationObj.MakeMeas());
                    remainder = iqQOffMinimizeOffsetIterationObj.Tolerance;
                    remainder = remainder * exitmultiplier;

                    if (iqRfoutFreq < remainder)
                    {
                        adjustQOff = false;
                    }
                    else
                    {
                        qOffCount = qOffCount + 1;
                        allWithinTolerance = false;
                        adjustQOff = true;
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Loop Number: " + numiterations.ToString() + " --> Final Results");
                    // The summary applies the same rule of tolerance times exitmultiplier to each
                    // object's MeasValue. It only logs and changes none of the flags.
                    iqRfoutFreq = iqQuadMinimizeOffsetIterationObj.MeasValue;
                    message = "Quad Delta:        " + iqRfoutFreq.ToString("F7");
                    remainder = System.Math.Abs(iqQuadMinimizeOffsetIterationObj.MeasValue);
                    tolerance = iqQuadMinimizeOffsetIterationObj.Tolerance * exitmultiplier;
                    if (remainder < tolerance)
                        message = message + "    --> Passed";
                    else
                        message = message + "    --> Failed";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

                    iqRfoutFreq = iqGainMinimizeOffsetIterationObj.MeasValue;
                    message = "Gain Delta:        " + iqRfoutFreq.ToString("F7");
                    remainder = System.Math.Abs(iqGainMinimizeOffsetIterationObj.MeasValue);
                    tolerance = iqGainMinimizeOffsetIterationObj.Tolerance * exitmultiplier;
                    if (remainder < tolerance)
                        message = message + "    --> Passed";
                    else
                        message = message + "    --> Failed";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

                    iqRfoutFreq = iqIOffMinimizeOffsetIterationObj.MeasValue;
                    message = "I Offset Delta:    " + iqRfoutFreq.ToString("F7");
                    remainder = System.Math.Abs(iqIOffMinimizeOffsetIterationObj.MeasValue);
                    tolerance = iqIOffMinimizeOffsetIterationObj.Tolerance * exitmultiplier;
                    if (remainder < tolerance)
                        message = message + "    --> Passed";
                    else
                        message = message + "   --> Failed";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

                    iqRfoutFreq = iqQOffMinimizeOffsetIterationObj.MeasValue;
                    message = "Q Offset Delta:    " + iqRfoutFreq.ToString("F7");
                    remainder = System.Math.Abs(iqQOffMinimizeOffsetIterationObj.MeasValue);
                    tolerance = iqQOffMinimizeOffsetIterationObj.Tolerance * exitmultiplier;
                    if (remainder < tolerance)
                        message = message + "    --> Passed";
                    else
                        message = message + "    --> Failed";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);

                    remainder = iqQuadMinimizeOffsetIterationObj.SettingValue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Quad Setting:      " + remainder.ToString());
                    remainder = iqGainMinimizeOffsetIterationObj.SettingValue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Gain Setting:      " + remainder.ToString());
                    remainder = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "I Gain Setting:    " + remainder.ToString());
                    remainder = mDut.ReadLatch("BB: IQ_Q_GAIN_DAC");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Q Gain Setting:    " + remainder.ToString());
                    remainder = iqIOffMinimizeOffsetIterationObj.SettingValue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "I Offset Setting:  " + remainder.ToString());
                    remainder = iqQOffMinimizeOffsetIterationObj.SettingValue;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Q Offset Setting:  " + remainder.ToString());
                    if (allWithinTolerance)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Exit Criterion -->  Passed\n");
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Exit Criterion -->  Failed\n");
                    }

                    // check exit criterion for alc and re-run the alc adjustment if it has drifted
                    // beyond the exit criterion.
                    remainder = System.Math.Abs(iqAlcModMinimizeOffsetIterationObj.MakeMeas());
                    // If the ALC reading has drifted past 7, the setup is rerun and its result
                    // replaces exitStatus, so a successful rerun also replaces an earlier
                    // minimization failure.
                    if (remainder > exitcriterion)
                    {
                        exitStatus = CalIqAlcSetup(iqAlcModMinimizeOffsetIterationObj, ref alcFailureCounter, adjustAlc);
                        allWithinTolerance = false;	//execute at least one more loop iteration
                    }
                } while ((numiterations < exitmaxiterations) && !allWithinTolerance && exitStatus);
            }
            // Take 8 measurements of each for characterization.
            message = "\nIQ Circle Point Measured Results";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);
            // Circle points 0 through 7 are each set and read with the ALC measurement for the log
            // only; these readings do not affect the return value.
            for (int ii = 0; ii <= 7; ii++)
            {
                MxgUtilities.IqCirclePoint(mDut, ii, 0, scaleFactor);
                remainder = iqAlcModMinimizeOffsetIterationObj.MakeMeas();
                message = "IQ Circle Point " + ii.ToString() + ": " + remainder.ToString("F7");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, message);
            }


            // Only one error is logged: a failed step takes priority over an unmet tolerance.
            if (!exitStatus)
            {
                message = "CAL ERROR -> The IQ Adjustment failed at the current RF frequency. \n" +
                    "A lower level iteration operation failed.\n" +
                    "Frequency: " + mDut.Frequency_MHz.ToString() + " MHz\n";
                LoggingUtils.logErrorMessage("calIqRfOutputSingleFreq()", message);
            }
            else if (!allWithinTolerance)
            {
                message = "CAL ERROR ->  The IQ Adjustment failed at the current RF frequency.\n" +
                    "All operations completed successfully, but the iteration \n" +
                    "tolerance criterion was not satisfied.\n" +
                    "Frequency: " + mDut.Frequency_MHz.ToString() + " MHz\n";
                LoggingUtils.logErrorMessage("calIqRfOutputSingleFreq()", message);
            }

            // restore ramando speedup setting
            mDut.SetALCSpeedUp(false);

            // restore quad, gain, iOffset, and qOffset measurement averages.
            iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = numquadmeas;
            iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = numgainmeas;
            iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = numIOffmeas;
            iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = numQOffmeas;

            // Counts are per pass. A parameter that is out of tolerance on 3 passes adds 3 to its
            // counter, even if it passes later.
            quadFailureCounter = quadCount + quadFailureCounter;
            gainFailureCounter = gainCount + gainFailureCounter;
            iOffFailureCounter = iOffCount + iOffFailureCounter;
            qOffFailureCounter = qOffCount + qOffFailureCounter;

            return (allWithinTolerance && exitStatus);
        }
        /// <summary>
        /// Returns true without touching the device when the magnitude of the ALC reading is at
        /// most 2 and adjustAlc is false. Otherwise it reapplies the current SettingValue and runs
        /// minimizeOffset. If that fails or leaves the reading above 2, it sweeps the setting
        /// upward from 50 in steps of 50 to find a starting point within 8, then minimizes again.
        /// After the sweep the device keeps the last setting tried.
        /// </summary>
        private bool CalIqAlcSetup(MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj, ref int alcFailureCounter, bool adjustAlc)
        {
            bool exitStatus = false;
            double alctolerance;
            double alcdelta;
            double alccenter;
            double alcreturnValue;
            double alcModDacOffsetDac;
            double alcLoopIntAbus = 0.0;
            int numiterations = 0;
            int nummeas = 0;

            alctolerance = 2;
            alcdelta = 0;
            alccenter = 50;

            // The comparison is strict, so a reading of exactly 2 counts as in tolerance and skips
            // the adjustment.
            alcdelta = System.Math.Abs(iqAlcModMinimizeOffsetIterationObj.MakeMeas());
            if ((alcdelta > alctolerance) || adjustAlc)
            {
                // The object's SettingValue is written back through ApplySetting, so the device
                // matches the object before the minimization starts.
                alcreturnValue = iqAlcModMinimizeOffsetIterationObj.SettingValue;

                alcModDacOffsetDac = iqAlcModMinimizeOffsetIterationObj.ReadSetting();
                iqAlcModMinimizeOffsetIterationObj.ApplySetting(alcreturnValue);

                iqAlcModMinimizeOffsetIterationObj.MeasValue = 0;
                exitStatus = IterationRoutines.minimizeOffset(iqAlcModMinimizeOffsetIterationObj, out numiterations, out nummeas);
                alcreturnValue = iqAlcModMinimizeOffsetIterationObj.MeasValue;

                if (!exitStatus || System.Math.Abs(alcreturnValue) > alctolerance)
                {
                    string message;
                    message = "alcModDacOffsetDac: " + alccenter.ToString() +
                        "    alcLoopIntAbus: " + alcLoopIntAbus.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);

                    // The settings tried are 50, 100, ..., 4050. alccenter advances after each
                    // reading, so it ends one step past the setting that was applied. Example: a
                    // reading within 8 at 300 ends with alccenter 350, and a sweep through 4050
                    // leaves alccenter at 4100.
                    do
                    {
                        iqAlcModMinimizeOffsetIterationObj.ApplySetting(alccenter);
                        MiscUtils.sleep(50);
                        alcLoopIntAbus = iqAlcModMinimizeOffsetIterationObj.MakeMeas();
                        message = iqAlcModMinimizeOffsetIterationObj.MeasValue.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);
                        alccenter = alccenter + 50;
                        // The sweep stops once this magnitude is at most 4.0 times alctolerance,
                        // which is 8.
                        alcreturnValue = System.Math.Abs(iqAlcModMinimizeOffsetIterationObj.MeasValue);
                    } while ((alccenter < 4095) && (alcreturnValue > (4.0 * alctolerance)));

                    // A sweep run to its end leaves alccenter at 4100, so this second minimization
                    // is skipped and the check below takes the failure path.
                    if (alccenter < 4095)
                    {
                        // Slope and MeasValue are zeroed so that the minimization starts from the
                        // setting found by the sweep and not from values left by the first
                        // attempt.
                        iqAlcModMinimizeOffsetIterationObj.Slope = 0;
                        iqAlcModMinimizeOffsetIterationObj.MeasValue = 0;
                        exitStatus = IterationRoutines.minimizeOffset(iqAlcModMinimizeOffsetIterationObj, out numiterations, out nummeas);
                    }

                    alcreturnValue = System.Math.Abs(iqAlcModMinimizeOffsetIterationObj.MeasValue);
                    // Failure is declared when the sweep reached 4100, or when minimization failed
                    // and the reading is still above 2. If minimization failed but the reading is
                    // within 2, the method returns false without incrementing the counter. If
                    // minimization succeeded, it returns true whatever the reading.
                    if ((!exitStatus && (alcreturnValue > alctolerance)) || (alccenter > 4095))
                    {
                        message = "CAL ERROR -> the ALC Adjustment failed at the current RF frequency.\n" +
                            "This is usually caused by low RF power in digital modewith the ALC off.\n" +
                            "    Frequency: " + mDut.Frequency_MHz.ToString() + " MHz";
                        // This message is logged at Debug verbosity only, so it is hidden at
                        // Normal verbosity.
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, message);
                        exitStatus = false;
                        alcFailureCounter++;
                    }
                }
            }
            else
            {
                exitStatus = true;
            }
            return exitStatus;
        }

        /// <summary>
        /// Sets the iteration target to the mean of two analog bus readings, runs minimizeOffset
        /// toward that target, then reads both nodes again, and repeats. It succeeds once their
        /// absolute difference is at most 0.001, and iqDiffDac is then the object's SettingValue.
        /// Each failing pass increments numIterations and sets iqDiffDac to -99.0. After the 11th
        /// failing pass it returns false, with iqDiffDac still at -99.0.
        /// </summary>
        private bool MinimizeDiffOffset(MinimizeOffsetIteration iterationObj, string abusNode1, string abusNode2, int measNumAverages, out int numIterations, out double iqDiffDac)
        {
            bool converged = false;
            bool minimizeOk = false;
            bool finishedFLAG = false;
            double diffTolerance = .001;
            double firstVoltage = 0.00;
            double secondVoltage = 0.00;
            double diffVoltage = 0.00;
            int numMeas = 0;
            int passIterations = 0;
            double averageVoltage = 0.00;

            numIterations = 0;
            iqDiffDac = 0.00;

            while (!finishedFLAG)
            {
                firstVoltage = mDut.ReadAbus(abusNode1, measNumAverages, 0.0, 0.1);
                secondVoltage = mDut.ReadAbus(abusNode2, measNumAverages, 0.0, 0.1);
                // Example: readings of 1.20 and 1.10 give a target of 1.15. After the minimization
                // moves the setting, the two nodes are read again to judge the difference.
                averageVoltage = (firstVoltage + secondVoltage) / 2;
                iterationObj.DesiredMeas = averageVoltage;
                iterationObj.MeasValue = 0.0;
                minimizeOk = IterationRoutines.minimizeOffset(iterationObj, out passIterations, out numMeas);
                iqDiffDac = iterationObj.SettingValue;
                firstVoltage = mDut.ReadAbus(abusNode1, measNumAverages, 0.0, 0.1);
                secondVoltage = mDut.ReadAbus(abusNode2, measNumAverages, 0.0, 0.1);
                diffVoltage = System.Math.Abs(firstVoltage - secondVoltage);

                // Inclusive: a difference of exactly 0.001 counts as converged.
                if (diffVoltage <= diffTolerance)
                {
                    finishedFLAG = true;
                    iqDiffDac = iterationObj.SettingValue;
                    converged = true;
                }
                else
                {
                    // A failing pass leaves the last SettingValue applied on the device but
                    // reports -99.0 here.
                    iqDiffDac = -99.0;
                    numIterations++;
                }

                // This is checked after the increment, so the loop stops on the 11th failing pass.
                // A pass that converges ends the loop without incrementing, so this branch cannot
                // clear converged.
                if (numIterations > 10)
                {
                    finishedFLAG = true;
                    converged = false;
                }
            }
            return converged;
        }


        /// <summary>
        /// Create and populate info on GainCorrection graph
        /// </summary>
        /// <param name="graph">GainCorrection graph</param>
        /// <param name="curves">the collection of two curves: 
        /// 0 - IGainCorrection and 1 - QGainCorrention</param>
        private void CreateGainCorrectionGraph(IXYGraphProperties graph, IXYCurveProperties[] curves)
        {
            // Only Colors[0] (green) and Colors[2] (red) are used below.
            Color[] Colors = new Color[10] { Color.Green, 
                                             Color.Blue, 
                                             Color.Red,
                                             System.Drawing.Color.Purple,
                                             System.Drawing.Color.Orange,
                                             System.Drawing.Color.Gray,
                                             System.Drawing.Color.GreenYellow,
                                             System.Drawing.Color.LightBlue,
                                             System.Drawing.Color.Pink,
                                             System.Drawing.Color.Magenta
                                           };

            // The caller's array must have at least two slots. Both entries are replaced with new
            // curve objects, so the caller holds those objects after the call.
            curves[0] = GraphingService.GetCurveProperties();

            curves[0].Color = Colors[0];
            curves[0].SymbolType = SymbolType.Circle;
            curves[0].Label = "I Gain DAC Correction";

            curves[1] = GraphingService.GetCurveProperties();

            curves[1].Color = Colors[2];
            curves[1].SymbolType = SymbolType.Circle;
            curves[1].Label = "Q Gain DAC Correction";

            graph.Name = "Gain DAC Correction";
            graph.Title = "Gain DAC Correction vs DAC Value";
            graph.YAxisLabel = "Gain DAC Correction";
            graph.XAxisLabel = "Gain DAC Value";
            // The x-axis runs from the first to the last entry of mDacCode, so the list must not
            // be empty; with a single entry the minimum and maximum are equal.
            graph.XAxisMin = mDacCode[0];
            graph.XAxisMax = mDacCode[mDacCode.Count - 1];

            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;

            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
        }

    }
}
