/*
 * Calibrates the I/Q external input path of the DUT at one frequency by driving DAC latches and a
 * SCPI gain setting through MinimizeOffsetIteration objects until an ADC or ALC readback meets a
 * target. CalIqExternalInputs first builds the setting, measurement and iteration objects into
 * instance fields. It then runs four stages in a fixed order: Ext In offset nulling with
 * fine-adjust DAC zero and sensitivity, a step-attenuator sweep that yields normalized gain tables
 * and a gain imbalance, Ext In offsets relative to an internal-path baseline from
 * CalIqRfOutputSingleFreq, and offsets in sum mode. Each stage commits its m-prefixed cal arrays
 * by name through CommitModifiedArrayToDut only while the running passed flag is still true. An
 * abort request returns false with Status set to Aborted at checks between stages.
 */
using System;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
  
        // I/Q External Input
        private bool CalIqExternalInputs(double calFreq, double scaleFactor)
        {
            // Running result for the whole method: every step is folded in with &=, so a failure
            // does not stop the next steps of a stage, but it blocks later commits and skips the
            // sum-mode sweep.
            bool passed = true;
            bool errorFound = false;
            bool adjustAlc = true;
            bool adjustQuad = true;
            bool adjustGain = true;
            bool adjustIOff = true;
            bool adjustQOff = true;

            // DAC settings
            double guessSetting = 2048;
            // Defaults only; each object block below overwrites guess, min, max and increment
            // before building its DacSetting, and an object keeps the values it was given.
            double minSetting = 0;
            double maxSetting = 4095;
            double incSetting = 1;
            double desiredMeas = 0;
            double measOffset = 0;

            // Measurement variables
            double calMeas = 0;
            // Per-iteration convergence tolerances passed as the zero-delta argument: 0.15 for the
            // ALC loop, 0.008 for quad, gain and baseband offsets, 3e-6 for the fine DACs and 3e-7
            // for the Ext In offsets.
            double zeroDeltaMeas = 0.15;
            double zeroDeltaMeasQuad = 0.008; // Quad iteration
            double zeroDeltaMeasGain = 0.008; // Gain iteration
            double zeroDeltaMeasBaseband = 0.008; // Baseband only output
            double zeroDeltaMeasExtFine = 0.000003; // ext in fine dac bringup
            double zeroDeltaMeasExtIn = 0.0000003; // External input offset
            double scale = -12;
            double scaleBaseband = 12;
            double iOffBaseSetting = 0;
            double qOffBaseSetting = 0;
            double adcIntICircleMeas = 0;
            double adcIntQCircleMeas = 0;
            double adcIntIVpp = 0;
            double adcIntQVpp = 0;
            int averageValue = 1;
            // Accumulate offset DAC settings across the attenuator sweeps so an average over seven
            // steps can be taken; they are reset to zero before the sum-mode sweep.
            double iOffSettingSum = 0;
            double qOffSettingSum = 0;
            int averageValueOffset = 1;
            int averageValueGain = 1;
            int measInterval = 1;
            int measPts = 16; // Number of measurement points for integration
            int measDelay = 35; // Delay before taking measurements
            int averageValueQuad = 1;
            // Only the ALC counter is passed by value to CalIqRfOutputSingleFreq; the other four
            // are passed by ref, so any changes to them stay in these locals.
            int alcFailureCounter = 0;
            int quadFailureCounter = 0;
            int gainFailureCounter = 0;
            int iOffFailureCounter = 0;
            int qOffFailureCounter = 0;
            // Receive the out values of every minimizeOffset call and are overwritten each time;
            // only the bool result of each call feeds passed.
            int iterCount = 0;
            int iterStatus = 0;
            string logMessage = string.Empty;

            // Measurement Type
            MeasTypeDeltaEnum measType = MeasTypeDeltaEnum.MEASTYPE_I_OFFSET;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "*    IQ External Input Calibration: CalIqExternalInputs() -> Begin    *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "***********************************************************************");

            // Clear the flag...
            calExternIqInputFlag = false;

            //Check for bench errors first....
            errorFound = MxgCalUtils.checkInstErrors(mDut);
            // The DUT error queue is checked before any setting is changed. The external-input
            // flag was cleared just before, so it stays false unless a later commit succeeds.
            passed &= !errorFound;

            // Measure the Cal test signals as specified here: 16A
            // I/Q External Input Calibration
            // Maximize External I In response, Measured "Internal I In"
            // Maximize External Q In response, Measure "Internal Q In"

            // Set Cal Frequency in MHz.
            mDut.Frequency_MHz = (calFreq / 1e6);

            // Set Alc Mod Offset iteration parameters....
            guessSetting = mDut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            // The ALC guess was read back from the DUT's current latch value, so this iteration
            // starts from the instrument's present state rather than a fixed midscale.
            minSetting = 0;
            maxSetting = 4095;
            // The setting, measurement and iteration objects are assigned to instance fields of
            // IqCal, not locals, so the same objects are later handed to CalIqRfOutputSingleFreq.
            alcModOffsetDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", guessSetting, minSetting, maxSetting, incSetting);
            alcLoopIntAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", calMeas, averageValue, measInterval, measPts);
            iqAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC", alcModOffsetDacSettingObj, alcLoopIntAbusMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeas, measOffset, measDelay);

            // Set iqQuad minimizeOffset object...
            guessSetting = 32768;
            // Quad DAC uses the full 16-bit range 0 to 65535 and starts at midscale 32768.
            minSetting = 0;
            maxSetting = 65535;
            incSetting = 1;
            iqQuadDacSettingObj = new DacSetting(mDut, "BB: QUAD_DAC", guessSetting, minSetting, maxSetting, incSetting);
            measType = MeasTypeDeltaEnum.MEASTYPE_QUAD;
            iqQuadAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", calMeas, averageValueQuad, measInterval, measPts);
            // IQDeltaMeas wraps the ALC loop readback with the quad measurement type and the scale
            // and scale-factor values, and the iteration minimizes that derived delta instead of
            // the raw reading.
            iqQuadDeltaMeasObj = new IQDeltaMeas(mDut, "Quad Delta", iqQuadAbusMeasObj, measType, calMeas, scale, scaleBaseband, scaleFactor);
            iqQuadMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: QUAD_DAC", iqQuadDacSettingObj, iqQuadDeltaMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeasQuad, measOffset, measDelay);

            // Set iq gain minimizeOffset object...
            guessSetting = 0;
            // Gain is a fractional ratio, not a DAC code: -0.085 to 0.085 in 0.000025 steps gives
            // 0.17 / 0.000025 = 6800 steps.
            minSetting = -0.085;
            maxSetting = 0.085;
            incSetting = 0.000025;

            // The setting is written and read back through the SCPI command and query strings,
            // with a space-then-CR terminator, rather than through a latch name.
            iqGainFeldsparSettingObj = new ScpiSetting(mDut, "DIAG:BBG:CAL:GAIN RATIO,", "DIAG:BBG:CAL:GAIN? RATIO", guessSetting, minSetting, maxSetting, incSetting, ScpiSetting.ScpiTerminatorTypeEnum.SPACE_THEN_CR);

            measType = MeasTypeDeltaEnum.MEASTYPE_GAIN;
            iqGainAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", calMeas, averageValueGain, measInterval, measPts);
            iqGainDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", iqGainAbusMeasObj, measType, calMeas, scale, scaleBaseband, scaleFactor);
            iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_GAIN_DAC", iqGainFeldsparSettingObj, iqGainDeltaMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeasGain, measOffset, measDelay);

            // Set iqIOff minimizeOffset object...
            guessSetting = 32768;
            minSetting = 0;
            maxSetting = 65535;
            incSetting = 1;
            iqIOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_I_OFFSET_DAC", guessSetting, minSetting, maxSetting, incSetting);
            iqQOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_Q_OFFSET_DAC", guessSetting, minSetting, maxSetting, incSetting);
            measType = MeasTypeDeltaEnum.MEASTYPE_I_OFFSET;
            iqIOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", calMeas, averageValueOffset, measInterval, measPts);
            iqIOffDeltaMeasObj = new IQDeltaMeas(mDut, "IqDelta_Meas - RF: ALC_LOOP_INT", iqIOffAbusMeasObj, measType, calMeas, scale, scaleBaseband, scaleFactor);
            measType = MeasTypeDeltaEnum.MEASTYPE_Q_OFFSET;
            iqQOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", calMeas, averageValueOffset, measInterval, measPts);
            iqQOffDeltaMeasObj = new IQDeltaMeas(mDut, "IqDelta_Meas - RF: ALC_LOOP_INT", iqQOffAbusMeasObj, measType, calMeas, scale, scaleBaseband, scaleFactor);
            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC", iqIOffDacSettingObj, iqIOffDeltaMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeasBaseband, measOffset, measDelay);
            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC", iqQOffDacSettingObj, iqQOffDeltaMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeasBaseband, measOffset, measDelay);

            // Set I and Q Ext In minimizeOffset objects....
            measType = MeasTypeDeltaEnum.MEASTYPE_I_OFFSET_EXT_IN;
            // The Ext In iterations read BB: ADC_INT_I or ADC_INT_Q directly instead of through an
            // IQDeltaMeas, and they converge to the tightest tolerance, 3e-7.
            iqIOffExtInAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", calMeas, averageValueOffset, measInterval, measPts);
            measType = MeasTypeDeltaEnum.MEASTYPE_Q_OFFSET_EXT_IN;
            iqQOffExtInAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", calMeas, averageValueOffset, measInterval, measPts);
            iqIOffExtInMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC", iqIOffDacSettingObj, iqIOffExtInAbusMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeasExtIn, measOffset, measDelay);
            iqQOffExtInMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC", iqQOffDacSettingObj, iqQOffExtInAbusMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeasExtIn, measOffset, measDelay);

            // FF Ext In settings
            guessSetting = 8192;
            // Fine-adjust and IQ cal DACs span 0 to 16383 and start at 8192; the increment is
            // still 1, carried over from the offset block.
            minSetting = 0;
            maxSetting = 16383;
            extIFineAdjDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_I_FINE_ADJ_DAC", guessSetting, minSetting, maxSetting, incSetting);
            extQFineAdjDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", guessSetting, minSetting, maxSetting, incSetting);
            extIQInputCalDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_IQ_CAL_DAC", guessSetting, minSetting, maxSetting, incSetting);
            adcIntIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", calMeas, averageValueOffset, measInterval, measPts);
            adcIntQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", calMeas, averageValueOffset, measInterval, measPts);
            // The readback objects start with MeasValue cleared before their iterations are built
            // on them.
            adcIntIAbusMeasObj.MeasValue = 0; // For readback measurement...
            dacExtIFineAdjMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_I_FINE_ADJ_DAC", extIFineAdjDacSettingObj, adcIntIAbusMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeasExtFine, measOffset, measDelay);
            adcIntQAbusMeasObj.MeasValue = 0; // For readback measurement...
            dacExtQFineAdjMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", extQFineAdjDacSettingObj, adcIntQAbusMeasObj, guessSetting, calMeas, desiredMeas, zeroDeltaMeasExtFine, measOffset, measDelay);

            // Re-read iteration settings from DUT
            iqAlcModMinimizeOffsetIterationObj.ReadSetting();
            // Seven iteration objects are refreshed from the DUT here, so each starts from the
            // latch values present now; the two fine-adjust iterations are not in this list.
            iqQuadMinimizeOffsetIterationObj.ReadSetting();
            iqGainMinimizeOffsetIterationObj.ReadSetting();
            iqIOffMinimizeOffsetIterationObj.ReadSetting();
            iqQOffMinimizeOffsetIterationObj.ReadSetting();
            iqIOffExtInMinimizeOffsetIterationObj.ReadSetting();
            iqQOffExtInMinimizeOffsetIterationObj.ReadSetting();
            mDut.OperationComplete();


            //***********************************
            // Optimize the Ext Input Offsets
            //***********************************
            logMessage = "\n\n***** I/Q External Input Attenuator calibration *****\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
            mDut.WriteDevice(":SOUR:DM:SOUR EXT");
            mDut.WriteLatch("BB: IQ_EXT_IN_I_EXT_ON", 0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_EXT_ON", 0);
            mDut.WriteLatch("BB: IQ_EXT_IN_I_RMS_ON", 1);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_RMS_ON", 1);
            logMessage = "\n\n***** IQ External Input Offset Calibration *****";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
            // Both the external and ARB data paths are disabled, so the first Ext In offset null
            // is taken with no modulation data applied.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);

            // MeasValue is cleared before every minimizeOffset call in this method, so no reading
            // left over from an earlier run is carried into the new iteration.
            iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
            passed &= IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out iterCount,
              out iterStatus);

            // Move to Q I/O Offsets
            iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
            passed &= IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out iterCount,
              out iterStatus);

            // The IQ cal DAC is returned to midscale 8192 and both step attenuators to 0 before
            // the second offset pass.
            mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);

            //***************************************
            // Set the External Fine Adjust DAC Settings
            //***************************************
            // Start ExtIn I fine adjust...
            logMessage = "\n\n***** IQ External Input Offset Calibration *****";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
            // The second offset pass enables the external data path with ARB still off. Both
            // offsets are reset to midscale 32768 so the iteration restarts from the centre of the
            // range instead of from the first pass's result.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);
            iqIOffExtInMinimizeOffsetIterationObj.ApplySetting(32768);
            iqQOffExtInMinimizeOffsetIterationObj.ApplySetting(32768);
            iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
            passed &= IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out iterCount,
              out iterStatus);

            // Move to Q I/O Offsets
            iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
            passed &= IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out iterCount,
              out iterStatus);


            mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 6354);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);
            mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", 4096);

            // The target is the negated reading at fine DAC 4096. For example, a reading of +0.02
            // at 4096 makes the iteration look for the setting that reads -0.02.
            dacExtIFineAdjMinimizeOffsetIterationObj.DesiredMeas = -(dacExtIFineAdjMinimizeOffsetIterationObj.MakeMeas());
            // Start point is 0.75 × (16383 − 0 + 1) + 0 = 12288, three quarters of the fine DAC
            // range.
            dacExtIFineAdjMinimizeOffsetIterationObj.ApplySetting(0.75 * ((16383 - 0) + 1) + 0);
            dacExtIFineAdjMinimizeOffsetIterationObj.MeasValue = 0;
            passed &= IterationRoutines.minimizeOffset(dacExtIFineAdjMinimizeOffsetIterationObj, out iterCount, out iterStatus);
            // Zero is the midpoint between 4096 and the setting that mirrored the reading, which
            // for a linear response is where the reading crosses zero. Example: converged 12000
            // gives round((12000 + 4096) / 2) = 8048.
            mCalArrayExtInFineDacZero[0] = Math.Round((dacExtIFineAdjMinimizeOffsetIterationObj.SettingValue + 4096) / 2);
            logMessage = "IQ External I In Fine DAC Zero: " + mCalArrayExtInFineDacZero[0].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);

            // Apply DAC Zero
            dacExtIFineAdjMinimizeOffsetIterationObj.ApplySetting(mCalArrayExtInFineDacZero[0]);
            // With the zero applied, the step attenuator is set to 7 and the reading taken there
            // is used to build the target.
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 7);
            double attenMeas = dacExtIFineAdjMinimizeOffsetIterationObj.MakeMeas();
            // Target is one seventh of the attenuated reading; with the attenuator back at 0, the
            // fine DAC is iterated until it reproduces that value.
            dacExtIFineAdjMinimizeOffsetIterationObj.DesiredMeas = attenMeas * 1 / 7.0;
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);
            dacExtIFineAdjMinimizeOffsetIterationObj.MeasValue = 0;
            passed &= IterationRoutines.minimizeOffset(dacExtIFineAdjMinimizeOffsetIterationObj, out iterCount, out iterStatus);
            // Sensitivity scales the DAC offset from zero by 7. Example: zero 8048 and converged
            // 8248 give (8248 − 8048) × 7 = 1400 counts per full scale.
            mCalArrayExtInFineDacSens[0] = (dacExtIFineAdjMinimizeOffsetIterationObj.SettingValue - mCalArrayExtInFineDacZero[0]) * 7.0;
            logMessage = "IQ External I In Fine DAC Sensitivity: " + mCalArrayExtInFineDacSens[0].ToString() + " DAC counts/Fs\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);

            // Start ExtIn Q fine adjust...
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", 4096);

            dacExtQFineAdjMinimizeOffsetIterationObj.DesiredMeas = -(dacExtQFineAdjMinimizeOffsetIterationObj.MakeMeas());
            dacExtQFineAdjMinimizeOffsetIterationObj.ApplySetting(0.75 * ((16383 - 0) + 1) + 0);
            dacExtQFineAdjMinimizeOffsetIterationObj.MeasValue = 0;
            passed &= IterationRoutines.minimizeOffset(dacExtQFineAdjMinimizeOffsetIterationObj, out iterCount, out iterStatus);
            // Same midpoint rule as for I, stored at index 1 of the zero array.
            mCalArrayExtInFineDacZero[1] = Math.Round((dacExtQFineAdjMinimizeOffsetIterationObj.SettingValue + 4096) / 2);
            logMessage = "IQ External Q In Fine DAC Zero: " + mCalArrayExtInFineDacZero[1].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);

            // Apply DAC Zero
            dacExtQFineAdjMinimizeOffsetIterationObj.ApplySetting(mCalArrayExtInFineDacZero[1]);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 7);
            dacExtQFineAdjMinimizeOffsetIterationObj.DesiredMeas = dacExtQFineAdjMinimizeOffsetIterationObj.MakeMeas() * 1 / 7.0;
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);
            dacExtQFineAdjMinimizeOffsetIterationObj.MeasValue = 0;
            passed &= IterationRoutines.minimizeOffset(dacExtQFineAdjMinimizeOffsetIterationObj, out iterCount, out iterStatus);
            // Index 1 holds the Q sensitivity, computed with the same ×7 rule as I.
            mCalArrayExtInFineDacSens[1] = (dacExtQFineAdjMinimizeOffsetIterationObj.SettingValue - mCalArrayExtInFineDacZero[1]) * 7.0;
            logMessage = "IQ External Q In Fine DAC Sensitivity: " + mCalArrayExtInFineDacSens[1].ToString() + " DAC counts/Fs\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);

            // Both fine DACs are left at their computed zeros, so the attenuator sweep below runs
            // with the offsets nulled.
            mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[0]);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[1]);

            // Obtain ADC Int voltage transfer data with External Input Step Attenuator cycled
            logMessage = "\n\nADC INT I and Q voltages vs External IQ Input Attenuator Settings";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
            logMessage = "#\tExt Input\tBB: ADC_INT_I\tBB: ADC_INT_Q";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
            logMessage = " \t Atten   \t    (VDC)    \t     (VDC)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);

            for (int i = 0; i <= 7; i++)
            {
                // Cycle the measurement....
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", i);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", i);
                // A pause after changing attenuation before the two readings are taken.
                MiscUtils.sleep(100);
                adcIntIVpp = adcIntIAbusMeasObj.MakeMeas();
                adcIntQVpp = adcIntQAbusMeasObj.MakeMeas();
                mCalArrayExtInIAttenGain[i] = adcIntIVpp;
                mCalArrayExtInQAttenGain[i] = adcIntQVpp;

                // The step index is printed twice, as the row number and as the attenuator
                // setting.
                logMessage = String.Format("{0,-8:g4},{1,-9:g7},{2,-14:g7},{3,-14:g7}", i, i, mCalArrayExtInIAttenGain[i], mCalArrayExtInQAttenGain[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);

                // An abort leaves the loop early with only part of the arrays filled; the check
                // after the loop returns before anything is normalized or committed.
                if (AbortRequested)
                    break;
            }

            // Early return: Status becomes Aborted, the result is false, and no array from this
            // stage is committed.
            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
                passed = false;
                return passed;
            }

            // Index 0 is forced to 0, and index 8 copies the raw step-7 reading so it can serve as
            // the normalizing reference; the arrays must hold at least nine entries.
            mCalArrayExtInIAttenGain[0] = 0;
            mCalArrayExtInQAttenGain[0] = 0;
            mCalArrayExtInIAttenGain[8] = mCalArrayExtInIAttenGain[7];
            mCalArrayExtInQAttenGain[8] = mCalArrayExtInQAttenGain[7];
            // Imbalance is (1 − r) / (1 + r) with r = I7 / Q7. Example: I7 = 0.9 and Q7 = 1.0 give
            // 0.1 / 1.9 ≈ 0.0526. A zero Q7 yields infinity or NaN in double arithmetic rather
            // than an exception.
            mCalArrayExtInGainImb[0] = (1 - mCalArrayExtInIAttenGain[7] / mCalArrayExtInQAttenGain[7]) / (1 + mCalArrayExtInIAttenGain[7] / mCalArrayExtInQAttenGain[7]);
            logMessage = "\nIQ External In Gain Imbalance: " + mCalArrayExtInGainImb[0].ToString() + " Unitless\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);

            // Present Quad-dac optimization results
            logMessage = "\n\nComputed Ext I and Q Gain Cal Terms vs External IQ Input Attenuator Settings";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);
            logMessage = "#\tExt Input\tExt I Gain\t   Ext Q Gain";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);
            logMessage = "\t  Atten   \t Cal Term\t    Cal Term";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);

            // Normalizes every entry by element 8. Element 8 is divided by itself only in the last
            // pass, so earlier entries still use the raw value. Steps 7 and 8 end at 1, and step 0
            // stays 0.
            for (int i = 0; i <= 8; i++)
            {
                mCalArrayExtInIAttenGain[i] = mCalArrayExtInIAttenGain[i] / mCalArrayExtInIAttenGain[8];
                mCalArrayExtInQAttenGain[i] = mCalArrayExtInQAttenGain[i] / mCalArrayExtInQAttenGain[8];

                logMessage = String.Format("{0,-8:g4},{1,-9:g7},{2,-14:g7},{3,-14:g7}", i, i, mCalArrayExtInIAttenGain[i], mCalArrayExtInQAttenGain[i]);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, logMessage);
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MEDIUM, "\n");

            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
                passed = false;
                return passed;
            }
            // Program Ext 1 the Internal Arrays based on the new settings.
            if (passed)
            {
                calExternIqInputFlag = true;
                // A fixed value, not a measured one, is stored in the attenuator full-scale
                // correction array before it is committed.
                mCalArrayExtInAttenFsCorr[0] = 0.167;

                // Each named array is committed in turn; passed at this point already includes the
                // initial error check and every iteration result so far.
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN I ATTEN GAIN");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN Q ATTEN GAIN");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN FINE DAC SENS");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN FINE DAC ZERO");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN ATTEN FS CORR");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN GAIN IMB");
                logMessage = "\n I/Q External Input Attenuator calibration Arrays Stored\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, logMessage);
                logMessage = "\n I/Q External Input Attenuator calibration --> PASSED\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, logMessage);
            }
            else
            {
                // On failure nothing from this stage is committed and the flag is cleared. Later
                // successful commits set it true again.
                calExternIqInputFlag = false;
                logMessage = "\n I/Q External Input Attenuator calibration Arrays NOT Stored\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, logMessage);
                logMessage = "\n I/Q External Input Attenuator calibration --> FAILED\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, logMessage);
            }
            // The DUT error queue is cleared whether or not the arrays were committed.
            mDut.ClearErrorQueue();

            // The first of four progress increments. An early abort return skips the ones that
            // remain.
            IncrementProgress();

            if (AbortRequested)
            {
                passed = false;
                Status = PrimaryOutcome.Aborted;
                return passed;
            }

            //***********************************
            // Optimize the Internal Offsets 
            //   (Convert to Ext In for Higher Resolution)
            //***********************************
            logMessage = "\n\n***** IQ External Input Offset Calibration *****";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);

            if (!AbortRequested)
            {
                //Set Quad Gain and zero step attens
                mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192);
                // Restores the IQ cal DAC to midscale, the fine DACs to their new zeros and both
                // attenuators to 0, then routes only the internal ARB so the internal path can be
                // calibrated as a baseline.
                mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[0]);
                mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[1]);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0);
                mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);//Disable external arb data
                mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);//Enable Internal Arb

                // The gate-hold latch is driven low, the pulse mux is written 0 then 1, and the
                // gate hold is released, in that order, before the internal calibration call.
                mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 0);
                mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);
                mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);
                mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 1);
                // Run the gain iteration on the internal I/Q path.
                passed = CalIqRfOutputSingleFreq(iqAlcModMinimizeOffsetIterationObj,
                                                 iqQuadMinimizeOffsetIterationObj,
                                                 iqGainMinimizeOffsetIterationObj,
                                                 iqIOffMinimizeOffsetIterationObj,
                                                 iqQOffMinimizeOffsetIterationObj, alcFailureCounter,
                        ref quadFailureCounter, ref gainFailureCounter, ref iOffFailureCounter, ref qOffFailureCounter,
                        adjustAlc, adjustQuad, adjustGain, adjustIOff, adjustQOff, scaleFactor) && passed;

                // Re-adjust the I/Q offset for the shifted location...
                MxgUtilities.IqCirclePoint(mDut, 8, 1, 1);
                adcIntICircleMeas = adcIntIAbusMeasObj.MakeMeas();
                adcIntQCircleMeas = adcIntQAbusMeasObj.MakeMeas();
                iqIOffExtInMinimizeOffsetIterationObj.DesiredMeas = adcIntICircleMeas;
                iqQOffExtInMinimizeOffsetIterationObj.DesiredMeas = adcIntQCircleMeas;
                iOffBaseSetting = iqIOffMinimizeOffsetIterationObj.SettingValue;
                qOffBaseSetting = iqQOffMinimizeOffsetIterationObj.SettingValue;
            }

            // Only the external path carries data for this sweep: Ext In modulation is enabled and
            // the ARB is disabled.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1);

            for (int i = 0; i <= 7; i++)
            {
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", i);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", i);
                iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                passed &= IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out iterCount, out iterStatus);
                iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                passed &= IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out iterCount, out iterStatus);
                iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                // Sums the SettingValue of the internal offset iteration objects, which share
                // their DacSetting objects with the Ext In iterations just run.
                iOffSettingSum += iqIOffMinimizeOffsetIterationObj.SettingValue;
                qOffSettingSum += iqQOffMinimizeOffsetIterationObj.SettingValue;
                // After seven steps (0 to 6) the rounded mean minus the baseline is stored.
                // Example: a sum of 229600 gives round(229600 / 7) = 32800, and 32800 − 32768 =
                // 32.
                if (i == 6)
                {
                    mCalArrayIOffExtIn[0] = Math.Round(iOffSettingSum / 7) - iOffBaseSetting;
                    mCalArrayQOffExtIn[0] = Math.Round(qOffSettingSum / 7) - qOffBaseSetting;
                }
                logMessage = "IQ_EXT_IN_STEP_ATTEN: " + i.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
                logMessage = "IqIOffExtIn: " + iqIOffMinimizeOffsetIterationObj.SettingValue.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
                logMessage = "IqQOffExtIn: " + iqQOffMinimizeOffsetIterationObj.SettingValue.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
                // Abort is checked after each step; the check after the loop returns before the
                // Ext In offset arrays are committed.
                if (AbortRequested)
                {
                    break;
                }
            }

            if (AbortRequested)
            {
                passed = false;
                Status = PrimaryOutcome.Aborted;
                return passed;
            }

            // Store the modified values...
            if (passed && !AbortRequested)
            {
                // Commits the relative Ext In offsets stored at index 0 and sets the flag again.
                calExternIqInputFlag = true;
                CommitModifiedArrayToDut(true, "BB: IQ I OFFSET EXT IN");
                CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET EXT IN");
            }

            // The second progress increment, reached only without an abort.
            IncrementProgress();

            if (AbortRequested)
            {
                passed = false;
                Status = PrimaryOutcome.Aborted;
                return passed;
            }
            //***********************************
            // Optimize the Offsets in Sum Mode  
            //***********************************
            logMessage = "\n***** IQ Offset/Gain in Internal/External SUM mode Calibration *****";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);

            // Sum mode runs only if every earlier step passed. Otherwise the sweep is skipped but
            // the latches are still restored below.
            if (passed && !AbortRequested)
            {
                mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0);
                mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);
                // The sums still hold the Ext In sweep totals and must be cleared, or the sum-mode
                // average would include them.
                iOffSettingSum = 0;
                qOffSettingSum = 0;

                // Same averaging as the Ext In sweep, with both data paths enabled. This loop has
                // no abort check; abort is checked after the latches are restored.
                for (int i = 0; i <= 7; i++)
                {
                    mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", i);
                    mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", i);
                    iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                    passed &= IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out iterCount, out iterStatus);
                    iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                    passed &= IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out iterCount, out iterStatus);
                    iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0;
                    iOffSettingSum += iqIOffMinimizeOffsetIterationObj.SettingValue;
                    qOffSettingSum += iqQOffMinimizeOffsetIterationObj.SettingValue;
                    if (i == 6)
                    {
                        mCalArrayIOffSum[0] = Math.Round(iOffSettingSum / 7) - iOffBaseSetting;
                        mCalArrayQOffSum[0] = Math.Round(qOffSettingSum / 7) - qOffBaseSetting;
                    }
                    logMessage = "IQ_EXT_IN_STEP_ATTEN: " + i.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
                    logMessage = "IqIOffSum: " + iqIOffMinimizeOffsetIterationObj.SettingValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
                    logMessage = "IqQOffSum: " + iqQOffMinimizeOffsetIterationObj.SettingValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, logMessage);
                }
            }
            // Switch back to Internal modulation
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1);
            // Restores internal modulation: Ext In modulation is disabled, the Ext In enable latch
            // is set, the RMS paths turned on at the start are turned off, and the ARB is enabled
            // again. This runs even when sum mode was skipped.
            mDut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 1);
            mDut.WriteLatch("BB: IQ_EXT_IN_I_RMS_ON", 0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_RMS_ON", 0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);

            IncrementProgress();

            // The third progress increment comes before this check, so an abort here still counts
            // as progress.
            if (AbortRequested)
            {
                passed = false;
                Status = PrimaryOutcome.Aborted;
                return passed;
            }

            // Store the modified values...
            passed &= !MxgCalUtils.checkInstErrors(mDut);
            // The sum-mode arrays are committed only if the DUT error check just made also passed.
            if (passed && !AbortRequested)
            {
                calExternIqInputFlag = true;
                CommitModifiedArrayToDut(true, "BB: IQ I OFFSET SUM");
                CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET SUM");
                CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB SUM");
            }

            //Check for instrument errors...
            passed &= !MxgCalUtils.checkInstErrors(mDut);

            // The final verdict logged also reflects the error check made after the last commits.
            if (passed && !AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "IQ External Input Calibration: CalIqExternalInputs() --> PASSED");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "IQ External Input Calibration: CalIqExternalInputs() --> FAILED");
            }

            // The fourth and last progress increment, reached only when no abort return was taken.
            IncrementProgress();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "*   IQ External Input Calibration: CalIqExternalInputs() -> Complete  *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "***********************************************************************");

            // Returns true only when every check, iteration and the internal calibration passed
            // with no abort.
            return passed;

        } // End bool IqCal.CalIqExternalInputs(double, double)
    } // End class IqCal : MxgAdjustmentBase
} // End namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
