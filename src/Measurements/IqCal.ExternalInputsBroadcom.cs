using System;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : Agilent.CalTest.Modules.MxgCalibration.Measurements.MxgAdjustmentBase
    {
        #region "Methods"

        // ----------------------------------------------------------------------
        private bool CalIqExternalInputs_BroadcomMod(double calFreq, double scaleFactor)
        {
            // Overall outcome. Each failed minimizeOffset, a failed RF-output stage, an instrument
            // error or an abort clears it, and nothing sets it back to true.
            bool resultOK = true;
            bool instErrorsFound = false;
            // All five adjust flags stay true and are only passed to CalIqRfOutputSingleFreq, so
            // that stage adjusts ALC, quadrature, gain and both offsets.
            bool adjustAlc = true;
            bool adjustQuad = true;
            bool adjustGain = true;
            bool adjustIOff = true;
            bool adjustQOff = true;
            // Reused as the start value for each block of setting objects below, so each block
            // assigns it before its constructors run.
            double dacSetting = 2048.0;
            double dacMinSetting = 0.0;
            double dacMaxSetting = 4095.0;
            // Stays at 1.0 for the DAC blocks; the gain-ratio block sets 0.000025 and the offset
            // block sets 1.0 again, and the fine-adjust DACs inherit that 1.0.
            double dacStepSize = 1.0;
            double iterationOffset = 0.0;
            double errDacSetting = 0.0;
            double targetMeas = 0.0;
            // Convergence tolerances handed to the iteration objects: deltaGain for the ALC
            // offset, deltaQuad for quadrature, deltaGainRatio for gain ratio, deltaGainFlat for
            // the offset DACs against the ALC integrator, deltaGainFlatGain for the offset DACs
            // against the ADCs and deltaGainFlatQuad for the fine-adjust DACs.
            double deltaGain = 0.15;
            double deltaQuad = 0.008;
            double deltaGainRatio = 0.008;
            double deltaGainFlat = 0.008;
            double deltaGainFlatQuad = 3.0e-6;
            double deltaGainFlatGain = 3.0e-7;
            // Passed as minSetting and maxSetting to every IQDeltaMeas built here, the offset ones
            // included.
            double minGainSetting = -12;
            double maxGainSetting = 12;
            double iOffBaseSetting = 0.0;
            double qOffBaseSetting = 0.0;
            double iqOffAdcIntI = 0.0;
            double iqOffAdcIntQ = 0.0;
            double adcIntIValue = 0.0;
            double adcIntQValue = 0.0;
            double extOutEnableValue = 0.0;
            // Passed as the mode argument of the ALC loop integrator measurement, in the same
            // position where the other AbusMeas objects get their own mode values.
            int useIf = 1;
            double iOffSettingSum = 0.0;
            double qOffSettingSum = 0.0;
            int offsetAbusMode = 1;
            int gainAbusMode = 1;
            int abusScale = 1;
            int abusAverages = 16;
            // Upper bound on iterations given to every MinimizeOffsetIteration built here.
            int maxIterations = 35;
            int quadAbusMode = 1;
            // Failure counters passed to CalIqRfOutputSingleFreq; four go by ref,
            // alcFailureCounter by value.
            int alcFailureCounter = 0;
            int quadFailureCounter = 0;
            int gainFailureCounter = 0;
            int iOffFailureCounter = 0;
            int qOffFailureCounter = 0;
            int iterationCount = 0;
            // Receives the second out value of each minimizeOffset call, which is never read.
            int junkInt = 0;
            // Overwritten by the saved IQ_EXT_OUT_ENABLE state before use.
            int extOutEnable = 1;
            int attenStep;
            string logMessage = "";
            MeasTypeDeltaEnum measType = MeasTypeDeltaEnum.I;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, "*    IQ External Input Calibration: CalIqExternalInputs() -> Begin    *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, "***********************************************************************");

            // Cleared on entry and set true only where a group of arrays is stored. Failure of the
            // attenuator stage sets it false, and the later stores, which need resultOK, leave it so.
            calExternIqInputFlag = false;

            // An instrument error found here fails the run but does not stop it; every stage still
            // runs, and only the array commits that require resultOK are skipped.
            instErrorsFound = MxgCalUtils.checkInstErrors(mDut);
            if (instErrorsFound) resultOK = false;

            // --------------------------------------------------------------------------------
            // ALC2MOD_OFFSET DAC against the ALC loop integrator
            // --------------------------------------------------------------------------------
            mDut.Frequency_MHz = calFreq / 1.0e6;
            // Starts the ALC offset iteration from the value already in the latch rather than from
            // a fixed mid-scale.
            dacSetting = mDut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            dacMinSetting = 0.0;
            dacMaxSetting = 4095.0;

            // Couples the ALC_MOD_OFFSET_DAC setting with the ALC_LOOP_INT reading; the iteration
            // object is handed to the RF-output stage later and is not iterated directly in this
            // method.
            alcModOffsetDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", dacSetting, dacMinSetting, dacMaxSetting, dacStepSize);
            alcLoopIntAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", targetMeas, useIf, abusScale, abusAverages);
            iqAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
                                   alcModOffsetDacSettingObj, alcLoopIntAbusMeasObj, dacSetting, targetMeas,
                                   iterationOffset, deltaGain, errDacSetting, maxIterations);

            // --------------------------------------------------------------------------------
            // QUAD DAC
            // --------------------------------------------------------------------------------
            dacSetting = 32768.0;
            dacMinSetting = 0.0;
            dacMaxSetting = 65535.0;
            dacStepSize = 1.0;
            iqQuadDacSettingObj = new DacSetting(mDut, "BB: QUAD_DAC", dacSetting, dacMinSetting, dacMaxSetting, dacStepSize);
            measType = MeasTypeDeltaEnum.XiPlusJxqSubRM4;
            iqQuadAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", targetMeas, quadAbusMode, abusScale, abusAverages);

            // Wraps the ALC integrator reading into a quadrature delta measurement scaled by
            // scaleFactor; the iteration uses this delta, not the raw reading.
            iqQuadDeltaMeasObj = new IQDeltaMeas(mDut, "Quad Delta", iqQuadAbusMeasObj, measType, targetMeas,
                                             minSetting: minGainSetting, maxSetting: maxGainSetting, scaleFactor: scaleFactor);

            iqQuadMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: QUAD_DAC",
                                        iqQuadDacSettingObj, iqQuadDeltaMeasObj, dacSetting, targetMeas,
                                        iterationOffset, deltaQuad, errDacSetting, maxIterations);

            // --------------------------------------------------------------------------------
            // Gain ratio
            // --------------------------------------------------------------------------------
            dacSetting = 0.0;
            dacMinSetting = -0.085;
            dacMaxSetting = 0.085;
            dacStepSize = 0.000025;

            // Writes with the set command, reads back with the query and terminates with CR LF.
            iqGainFeldsparSettingObj = new ScpiSetting(mDut, "DIAG:BBG:CAL:GAIN RATIO,", "DIAG:BBG:CAL:GAIN? RATIO", dacSetting,
                                                       dacMinSetting, dacMaxSetting, dacStepSize, ScpiSetting.ScpiTerminatorTypeEnum.CrLf);

            measType = MeasTypeDeltaEnum.X;
            iqGainAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", targetMeas, gainAbusMode, abusScale, abusAverages);
            iqGainDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", iqGainAbusMeasObj, measType, targetMeas,
                                             minSetting: minGainSetting, maxSetting: maxGainSetting, scaleFactor: scaleFactor);

            iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_GAIN_DAC",
                                        iqGainFeldsparSettingObj, iqGainDeltaMeasObj, dacSetting, targetMeas,
                                        iterationOffset, deltaGainRatio, errDacSetting, maxIterations);

            // --------------------------------------------------------------------------------
            // I and Q offset DACs
            // --------------------------------------------------------------------------------
            dacSetting = 32768.0;
            dacMinSetting = 0.0;
            dacMaxSetting = 65535.0;
            dacStepSize = 1.0;

            // Each DacSetting built here is shared by two iteration objects, one against the ALC
            // integrator and one against an internal ADC. Moving either one changes the latch the
            // other one reads.
            iqIOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_I_OFFSET_DAC", dacSetting, dacMinSetting, dacMaxSetting, dacStepSize);
            iqQOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_Q_OFFSET_DAC", dacSetting, dacMinSetting, dacMaxSetting, dacStepSize);

            measType = MeasTypeDeltaEnum.I;
            iqIOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", targetMeas, offsetAbusMode, abusScale, abusAverages);
            iqIOffDeltaMeasObj = new IQDeltaMeas(mDut, "IqDelta_Meas - RF: ALC_LOOP_INT", iqIOffAbusMeasObj, measType, targetMeas,
                                 minSetting: minGainSetting, maxSetting: maxGainSetting, scaleFactor: scaleFactor);

            measType = MeasTypeDeltaEnum.Q;
            iqQOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", targetMeas, offsetAbusMode, abusScale, abusAverages);
            iqQOffDeltaMeasObj = new IQDeltaMeas(mDut, "IqDelta_Meas - RF: ALC_LOOP_INT", iqQOffAbusMeasObj, measType, targetMeas,
                                 minSetting: minGainSetting, maxSetting: maxGainSetting, scaleFactor: scaleFactor);

            // These two iteration objects drive the offsets during the RF-output stage; their
            // SettingValue is later used as the base and as the per-step value in the sweeps.
            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC",
                                                            iqIOffDacSettingObj, iqIOffDeltaMeasObj, dacSetting, targetMeas,
                                                            iterationOffset, deltaGainFlat, errDacSetting, maxIterations);

            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC",
                                                            iqQOffDacSettingObj, iqQOffDeltaMeasObj, dacSetting, targetMeas,
                                                            iterationOffset, deltaGainFlat, errDacSetting, maxIterations);

            // --------------------------------------------------------------------------------
            // I and Q offset DACs against the internal ADCs
            // --------------------------------------------------------------------------------
            measType = MeasTypeDeltaEnum.AdcIntI;
            iqIOffExtInAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", targetMeas, offsetAbusMode, abusScale, abusAverages);

            measType = MeasTypeDeltaEnum.AdcIntQ;
            iqQOffExtInAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", targetMeas, offsetAbusMode, abusScale, abusAverages);

            iqIOffExtInMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC",
                                                            iqIOffDacSettingObj, iqIOffExtInAbusMeasObj, dacSetting, targetMeas,
                                                            iterationOffset, deltaGainFlatGain, errDacSetting, maxIterations);

            iqQOffExtInMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC",
                                                            iqQOffDacSettingObj, iqQOffExtInAbusMeasObj, dacSetting, targetMeas,
                                                            iterationOffset, deltaGainFlatGain, errDacSetting, maxIterations);

            // --------------------------------------------------------------------------------
            // External input fine adjustment DAC setup
            // --------------------------------------------------------------------------------
            dacMinSetting = 0.0;
            dacMaxSetting = 16383.0;
            dacSetting = 8192.0;

            extIFineAdjDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_I_FINE_ADJ_DAC", dacSetting, dacMinSetting, dacMaxSetting, dacStepSize);
            extQFineAdjDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", dacSetting, dacMinSetting, dacMaxSetting, dacStepSize);
            // extIQInputCalDacSettingObj is created here but the cal DAC is written directly
            // through WriteLatch further down.
            extIQInputCalDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_IQ_CAL_DAC", dacSetting, dacMinSetting, dacMaxSetting, dacStepSize);

            adcIntIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", targetMeas, offsetAbusMode, abusScale, abusAverages);
            adcIntQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", targetMeas, offsetAbusMode, abusScale, abusAverages);

            // Clearing MeasValue before use is the pattern kept before every minimizeOffset call
            // in this method.
            adcIntIAbusMeasObj.MeasValue = 0.0;
            dacExtIFineAdjMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_I_FINE_ADJ_DAC",
                                                                extIFineAdjDacSettingObj, adcIntIAbusMeasObj, dacSetting, targetMeas,
                                                                iterationOffset, deltaGainFlatQuad, errDacSetting, maxIterations);

            adcIntQAbusMeasObj.MeasValue = 0.0;
            dacExtQFineAdjMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_Q_FINE_ADJ_DAC",
                                                                extQFineAdjDacSettingObj, adcIntQAbusMeasObj, dacSetting, targetMeas,
                                                                iterationOffset, deltaGainFlatQuad, errDacSetting, maxIterations);

            // read back some data first
            iqAlcModMinimizeOffsetIterationObj.ReadSetting();
            iqQuadMinimizeOffsetIterationObj.ReadSetting();
            iqGainMinimizeOffsetIterationObj.ReadSetting();
            iqIOffMinimizeOffsetIterationObj.ReadSetting();
            iqQOffMinimizeOffsetIterationObj.ReadSetting();
            iqIOffExtInMinimizeOffsetIterationObj.ReadSetting();
            iqQOffExtInMinimizeOffsetIterationObj.ReadSetting();

            // Waits for the instrument to finish pending operations before the external output
            // state is captured.
            mDut.OperationComplete();

            // Save I/Q External Output Status, and turn off to prevent RF Output contamination
            extOutEnableValue = mDut.ReadLatch("BB: IQ_EXT_OUT_ENABLE");
            // Convert.ToInt32 rounds the double latch value to the nearest integer, with halves
            // going to the even integer.
            extOutEnable = Convert.ToInt32(extOutEnableValue);
            mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", 0.0);

            // SCPI command selecting the external source; the external-input latch settings below
            // are made on top of it.
            mDut.WriteDevice(":SOUR:DM:SOUR EXT");

            mDut.WriteLatch("BB: IQ_EXT_IN_I_EXT_ON", 0.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_EXT_ON", 0.0);
            // RMS_ON is set for both channels for the whole calibration and cleared again in the
            // restore block after the sum-mode stage.
            mDut.WriteLatch("BB: IQ_EXT_IN_I_RMS_ON", 1.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_RMS_ON", 1.0);

            // ----------------------------------------------------------
            // External input DC offset calibration
            // ----------------------------------------------------------
            logMessage = "\n\n************** IQ External Input Offset Calibration ****************";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);
            // First offset pass with both the external input and the ARB modulation disabled; each
            // offset DAC is iterated until its internal ADC reads the target of 0.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1.0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1.0);

            iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
            if (!IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                resultOK = false;
            iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
            if (!IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                resultOK = false;

            // Cal DAC goes to mid-scale and both attenuators go to step 0 before the second pass.
            mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0.0);

            logMessage = "\n\n*************** IQ External Input Offset Calibration ****************";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);
            // Second pass has the external input modulation enabled and the ARB still disabled.
            // Both offset DACs restart from mid-scale 32768, so the first pass's result is not the
            // starting point.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0.0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1.0);

            iqIOffExtInMinimizeOffsetIterationObj.ApplySetting(32768.0);
            iqQOffExtInMinimizeOffsetIterationObj.ApplySetting(32768.0);

            iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
            if (!IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                resultOK = false;
            iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
            if (!IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                resultOK = false;

            // ----------------------------------------------------------
            // DAC Null: 14-bit DAC (IQ_EXT_IN_?_FINE_ADJ_DAC), mCalArrayExtInFineDacZero[], mCalArrayExtInFineDacSens[]
            // ----------------------------------------------------------
            mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 6354.0);

            // I-path
            // -----------------------
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0.0);
            // Measures with the fine DAC at 4096, a quarter of full scale, and sets the target to
            // the negative of that reading.
            mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", 4096.0);

            dacExtIFineAdjMinimizeOffsetIterationObj.DesiredMeas = -dacExtIFineAdjMinimizeOffsetIterationObj.MakeMeas();

            // Restarts the iteration from 12288, which is as far above mid-scale 8192 as 4096 is
            // below it. The iteration then looks for the setting whose reading mirrors the reading
            // taken at 4096.
            dacExtIFineAdjMinimizeOffsetIterationObj.ApplySetting(12288.0);

            dacExtIFineAdjMinimizeOffsetIterationObj.MeasValue = 0.0;
            if (!IterationRoutines.minimizeOffset(dacExtIFineAdjMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                resultOK = false;

            // Assuming a linear response, the midpoint of the two mirrored settings reads 0, so it
            // is taken as the zero. Example: converged at 12200 gives round((12200 + 4096) / 2) =
            // 8148. Math.Round rounds halves to even.
            mCalArrayExtInFineDacZero[0] = Math.Round((dacExtIFineAdjMinimizeOffsetIterationObj.SettingValue + 4096.0) / 2.0);

            logMessage = "IQ External I In Fine DAC Zero: " + mCalArrayExtInFineDacZero[0].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);

            dacExtIFineAdjMinimizeOffsetIterationObj.ApplySetting(mCalArrayExtInFineDacZero[0]);

            // With the DAC at its zero, attenuator step 7 is applied and the ADC reading is taken;
            // one seventh of that reading becomes the new target.
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 7.0);

            iqOffAdcIntI = dacExtIFineAdjMinimizeOffsetIterationObj.MakeMeas();
            dacExtIFineAdjMinimizeOffsetIterationObj.DesiredMeas = iqOffAdcIntI * 1.0 / 7.0;

            // Back at attenuator step 0, the DAC is iterated until it produces that one-seventh
            // reading.
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0.0);

            dacExtIFineAdjMinimizeOffsetIterationObj.MeasValue = 0.0;
            if (!IterationRoutines.minimizeOffset(dacExtIFineAdjMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                resultOK = false;

            // The offset from zero needed for one seventh of the step-7 reading is multiplied by
            // 7. Example: zero 8148 and converged setting 8300 give (8300 - 8148) * 7 = 1064
            // counts.
            mCalArrayExtInFineDacSens[0] = (dacExtIFineAdjMinimizeOffsetIterationObj.SettingValue - mCalArrayExtInFineDacZero[0]) * 7.0;

            logMessage = "IQ External I In Fine DAC Sensitivity: " + mCalArrayExtInFineDacSens[0].ToString() + " DAC counts/Fs\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);

            // Q-path
            // -----------------------
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", 4096.0);

            dacExtQFineAdjMinimizeOffsetIterationObj.DesiredMeas = -dacExtQFineAdjMinimizeOffsetIterationObj.MakeMeas();

            dacExtQFineAdjMinimizeOffsetIterationObj.ApplySetting(12288.0);

            dacExtQFineAdjMinimizeOffsetIterationObj.MeasValue = 0.0;
            if (!IterationRoutines.minimizeOffset(dacExtQFineAdjMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                resultOK = false;

            // Same midpoint rule as for I, stored in element 1.
            mCalArrayExtInFineDacZero[1] = Math.Round((dacExtQFineAdjMinimizeOffsetIterationObj.SettingValue + 4096.0) / 2.0);

            logMessage = "IQ External Q In Fine DAC Zero: " + mCalArrayExtInFineDacZero[1].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);

            dacExtQFineAdjMinimizeOffsetIterationObj.ApplySetting(mCalArrayExtInFineDacZero[1]);

            // Q path sensitivity @7 atten
            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 7.0);
            dacExtQFineAdjMinimizeOffsetIterationObj.DesiredMeas = dacExtQFineAdjMinimizeOffsetIterationObj.MakeMeas() * 1.0 / 7.0;

            mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0.0);

            dacExtQFineAdjMinimizeOffsetIterationObj.MeasValue = 0.0;
            if (!IterationRoutines.minimizeOffset(dacExtQFineAdjMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                resultOK = false;

            // Same scaling by 7 as for I, stored in element 1.
            mCalArrayExtInFineDacSens[1] = (dacExtQFineAdjMinimizeOffsetIterationObj.SettingValue - mCalArrayExtInFineDacZero[1]) * 7.0;

            logMessage = "IQ External Q In Fine DAC Sensitivity: " + mCalArrayExtInFineDacSens[1].ToString() + " DAC counts/Fs\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);

            // Both fine DACs are left at their zeros, so the attenuator sweep that follows reads
            // the inputs without a fine-DAC offset.
            mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[0]);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[1]);

            // ----------------------------------------------------------
            // ADC voltages vs external input attenuator settings
            // ----------------------------------------------------------
            logMessage = "\n\nADC INT I and Q voltages vs External IQ Input Attenuator Settings";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);

            logMessage = "#\tExt Input\tBB: ADC_INT_I\tBB: ADC_INT_Q";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);
            logMessage = " \t Atten   \t    (VDC)    \t     (VDC)";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);

            // Sweeps both attenuators together over steps 0 to 7 and stores the raw ADC voltages
            // in elements 0 to 7 of the gain arrays. An abort ends the sweep early and the method
            // then returns.
            for (attenStep = 0; attenStep <= 7; attenStep++)
            {
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", attenStep);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", attenStep);
                // Gives the attenuator latch time to settle before the ADCs are read.
                Agilent.Apa.MfgTools.MfgUtils.MiscUtils.sleep(100);
                adcIntIValue = adcIntIAbusMeasObj.MakeMeas();
                adcIntQValue = adcIntQAbusMeasObj.MakeMeas();

                mCalArrayExtInIAttenGain[attenStep] = adcIntIValue;
                mCalArrayExtInQAttenGain[attenStep] = adcIntQValue;

                // The step number fills both the index and the attenuator columns of the logged
                // row.
                logMessage = "{0,-8:g4},{1,-9:g7},{2,-14:g7},{3,-14:g7}";
                logMessage = string.Format(logMessage, attenStep, attenStep, mCalArrayExtInIAttenGain[attenStep], mCalArrayExtInQAttenGain[attenStep]);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);

                if (AbortRequested) break;
            }

            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
                resultOK = false;
                return resultOK;
            }

            // ----------------------------------------------------------
            // External input attenuator calibration
            // ----------------------------------------------------------
            mCalArrayExtInIAttenGain[0] = 0.0;
            mCalArrayExtInQAttenGain[0] = 0.0;

            mCalArrayExtInIAttenGain[8] = mCalArrayExtInIAttenGain[7];
            mCalArrayExtInQAttenGain[8] = mCalArrayExtInQAttenGain[7];

            mCalArrayExtInGainImb[0] = (1.0 - mCalArrayExtInIAttenGain[7] / mCalArrayExtInQAttenGain[7]) /
                (1.0 + mCalArrayExtInIAttenGain[7] / mCalArrayExtInQAttenGain[7]);

            logMessage = "\nIQ External In Gain Imbalance: " + mCalArrayExtInGainImb[0].ToString() + " Unitless\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);

            logMessage = "\n\nComputed Ext I and Q Gain Cal Terms vs External IQ Input Attenuator Settings";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);
            logMessage = "#\tExt Input\tExt I Gain\t   Ext Q Gain";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);
            logMessage = "\t  Atten   \t Cal Term\t    Cal Term";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);

            // Normalises every element to the step-7 reading. Element 8 is divided last, so
            // elements 0 to 7 are still divided by the raw value. Example: 0.45 at step 3 with 0.9
            // at step 7 gives 0.5. Elements 7 and 8 end as 1 and element 0 stays 0.
            for (attenStep = 0; attenStep <= 8; attenStep++)
            {
                mCalArrayExtInIAttenGain[attenStep] = mCalArrayExtInIAttenGain[attenStep] / mCalArrayExtInIAttenGain[8];
                mCalArrayExtInQAttenGain[attenStep] = mCalArrayExtInQAttenGain[attenStep] / mCalArrayExtInQAttenGain[8];

                logMessage = "{0,-8:g4},{1,-9:g7},{2,-14:g7},{3,-14:g7}";
                logMessage = string.Format(logMessage, attenStep, attenStep, mCalArrayExtInIAttenGain[attenStep], mCalArrayExtInQAttenGain[attenStep]);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, logMessage);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMinor, "\n");

            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
                resultOK = false;
                return resultOK;
            }

            if (resultOK)
            {
                calExternIqInputFlag = true;
                // The attenuator full-scale correction gets a fixed value, not a measured one.
                mCalArrayExtInAttenFsCorr[0] = 0.167;
                // Six arrays are committed by name in this block; none are committed when resultOK
                // is false.
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN I ATTEN GAIN");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN Q ATTEN GAIN");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN FINE DAC SENS");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN FINE DAC ZERO");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN ATTEN FS CORR");
                CommitModifiedArrayToDut(true, "BB: IQ EXT IN GAIN IMB");

                logMessage = "\n I/Q External Input Attenuator calibration Arrays Stored\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, logMessage);

                logMessage = "\n I/Q External Input Attenuator calibration --> PASSED\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, logMessage);
            }
            else
            {
                calExternIqInputFlag = false;

                logMessage = "\n I/Q External Input Attenuator calibration Arrays NOT Stored\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, logMessage);

                logMessage = "\n I/Q External Input Attenuator calibration --> FAILED\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, logMessage);
            }

            // Empties the instrument's error queue before the offset stages.
            mDut.ClearErrorQueue();
            // IncrementProgress is called four times on a run that is not aborted, once after each
            // major stage.
            IncrementProgress();
            if (AbortRequested)
            {
                resultOK = false;
                Status = PrimaryOutcome.Aborted;
                return resultOK;
            }

            // ----------------------------------------------------------
            // External input DC offset calibration
            // ----------------------------------------------------------
            logMessage = "\n\n************** IQ External Input Offset Calibration ****************";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);

            if (!AbortRequested)
            {
                // Puts the baseband back into an internal-only state for the RF-output stage: cal
                // DAC at mid-scale, fine DACs at their zeros, attenuators at 0, external
                // modulation disabled and ARB enabled.
                mDut.WriteLatch("BB: IQ_EXT_IN_IQ_CAL_DAC", 8192.0);
                mDut.WriteLatch("BB: IQ_EXT_IN_I_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[0]);
                mDut.WriteLatch("BB: IQ_EXT_IN_Q_FINE_ADJ_DAC", mCalArrayExtInFineDacZero[1]);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", 0.0);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", 0.0);
                mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1.0);
                mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0.0);

                // Sets both the ALC gate hold and the pulse-modulation mux low and then high
                // again, in nested order, before the RF-output calibration.
                mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 0.0);
                mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0.0);
                mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1.0);
                mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 1.0);

                // The return value is combined with resultOK, so a failure in the attenuator stage
                // above still fails the outcome. The attenuator arrays were already stored or
                // skipped above.
                resultOK = CalIqRfOutputSingleFreq(iqAlcModMinimizeOffsetIterationObj, iqQuadMinimizeOffsetIterationObj,
                                             iqGainMinimizeOffsetIterationObj, iqIOffMinimizeOffsetIterationObj,
                                             iqQOffMinimizeOffsetIterationObj, alcFailureCounter, ref quadFailureCounter, ref gainFailureCounter,
                                             ref iOffFailureCounter, ref qOffFailureCounter, adjustAlc, adjustQuad, adjustGain,
                                             adjustIOff, adjustQOff, scaleFactor) && resultOK;

                // After this call the internal ADCs are read, and the readings become the targets
                // the external-input offset iterations must reproduce.
                MxgUtilities.IqCirclePoint(mDut, StepAttn: 8, iqFlag: 1, relPwrLinear: 1.0);

                // use I path as reference
                iqOffAdcIntI = adcIntIAbusMeasObj.MakeMeas();
                iqOffAdcIntQ = adcIntQAbusMeasObj.MakeMeas();

                iqIOffExtInMinimizeOffsetIterationObj.DesiredMeas = iqOffAdcIntI;
                iqQOffExtInMinimizeOffsetIterationObj.DesiredMeas = iqOffAdcIntQ;
                // Base offsets from the RF-output calibration; each stored correction is the
                // change from these values.
                iOffBaseSetting = iqIOffMinimizeOffsetIterationObj.SettingValue;
                qOffBaseSetting = iqQOffMinimizeOffsetIterationObj.SettingValue;
            }

            // External-only mode: the external input modulation is enabled and the ARB disabled.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0.0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 1.0);

            // The baseband processing applies no compensation for the gain change of the attenuator,
            // so the external attenuator is swept on the I and Q channels.
            for (attenStep = 0; attenStep <= 7; attenStep++)
            {
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", attenStep);
                mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", attenStep);
                iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
                if (!IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                    resultOK = false;
                iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
                if (!IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                    resultOK = false;
                iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;

                // The sums gather the RF-output iteration objects' SettingValue, which share their
                // DacSetting with the external-input iterations just run.
                iOffSettingSum += iqIOffMinimizeOffsetIterationObj.SettingValue;
                qOffSettingSum += iqQOffMinimizeOffsetIterationObj.SettingValue;
                if (attenStep == 6)
                {
                    // At step 6 the sum holds the seven steps 0 to 6, so this is their rounded
                    // mean minus the base. Example: a sum of 229600 gives 32800, and with base
                    // 32750 the correction is 50. Step 7 is still iterated and logged.
                    mCalArrayIOffExtIn[0] = Math.Round(iOffSettingSum / 7.0) - iOffBaseSetting;
                    mCalArrayQOffExtIn[0] = Math.Round(qOffSettingSum / 7.0) - qOffBaseSetting;
                }

                logMessage = "IQ_EXT_IN_STEP_ATTEN: " + attenStep.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);
                logMessage = "IqIOffExtIn: " + iqIOffMinimizeOffsetIterationObj.SettingValue.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);
                logMessage = "IqQOffExtIn: " + iqQOffMinimizeOffsetIterationObj.SettingValue.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);

                if (AbortRequested) break;
            }

            if (AbortRequested)
            {
                resultOK = false;
                Status = PrimaryOutcome.Aborted;
                return resultOK;
            }

            // External-input offset arrays are committed only when every earlier stage succeeded.
            if (resultOK && !AbortRequested)
            {
                calExternIqInputFlag = true;
                CommitModifiedArrayToDut(true, "BB: IQ I OFFSET EXT IN");
                CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET EXT IN");
            }

            IncrementProgress();
            if (AbortRequested)
            {
                resultOK = false;
                Status = PrimaryOutcome.Aborted;
                return resultOK;
            }

            // --------------------------------------------------------------------------------
            // Offsets in the sum of internal and external I/Q
            // --------------------------------------------------------------------------------
            logMessage = "\n***** IQ Offset/Gain in Internal/External SUM mode Calibration *****";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);

            // Skipped entirely when an earlier step failed; the latch restore after this block
            // still runs.
            if (resultOK && !AbortRequested)
            {
                // Sum mode: both the external input and the ARB modulation are enabled together.
                mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 0.0);
                mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0.0);

                // Cleared because the external-only sweep left its totals in these sums.
                iOffSettingSum = 0.0;
                qOffSettingSum = 0.0;

                // Runs all eight steps without an abort check; abort is checked after the latches
                // are restored.
                for (attenStep = 0; attenStep <= 7; attenStep++)
                {
                    mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_I", attenStep);
                    mDut.WriteLatch("BB: IQ_EXT_IN_STEP_ATTEN_Q", attenStep);

                    iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
                    if (!IterationRoutines.minimizeOffset(iqIOffExtInMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                        resultOK = false;
                    iqQOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;
                    if (!IterationRoutines.minimizeOffset(iqQOffExtInMinimizeOffsetIterationObj, out iterationCount, out junkInt))
                        resultOK = false;
                    iqIOffExtInMinimizeOffsetIterationObj.MeasValue = 0.0;

                    iOffSettingSum += iqIOffMinimizeOffsetIterationObj.SettingValue;
                    qOffSettingSum += iqQOffMinimizeOffsetIterationObj.SettingValue;
                    if (attenStep == 6)
                    {
                        // Same rounded mean of steps 0 to 6 minus the base as in external mode,
                        // stored in the sum-mode arrays.
                        mCalArrayIOffSum[0] = Math.Round(iOffSettingSum / 7.0) - iOffBaseSetting;
                        mCalArrayQOffSum[0] = Math.Round(qOffSettingSum / 7.0) - qOffBaseSetting;
                    }

                    logMessage = "IQ_EXT_IN_STEP_ATTEN: " + attenStep.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);

                    logMessage = "IqIOffSum: " + iqIOffMinimizeOffsetIterationObj.SettingValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);

                    logMessage = "IqQOffSum: " + iqQOffMinimizeOffsetIterationObj.SettingValue.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogNormal, logMessage);
                }
            }

            // Puts the input latches back after sum mode, or after the external-mode sweep when sum
            // mode was skipped: external modulation disabled again and both RMS_ON latches cleared.
            mDut.WriteLatch("BB: IQ_EXT_IN_MOD_DISABLE", 1.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_ENABLE", 1.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_I_RMS_ON", 0.0);
            mDut.WriteLatch("BB: IQ_EXT_IN_Q_RMS_ON", 0.0);
            mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0.0);

            IncrementProgress();
            if (AbortRequested)
            {
                resultOK = false;
                Status = PrimaryOutcome.Aborted;
                return resultOK;
            }

            // ----------------------------------------------------------
            // Return to the original setting: I/Q external output status
            // ----------------------------------------------------------
            mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", extOutEnable);

            // Errors found here prevent the sum-mode commit.
            if (MxgCalUtils.checkInstErrors(mDut)) resultOK = false;

            if (resultOK && !AbortRequested)
            {
                calExternIqInputFlag = true;
                CommitModifiedArrayToDut(true, "BB: IQ I OFFSET SUM");
                CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET SUM");
                CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB SUM");
            }

            // Checked again after the commit, so an error here fails the result even though the
            // sum arrays were already stored.
            if (MxgCalUtils.checkInstErrors(mDut)) resultOK = false;

            if (resultOK && !AbortRequested)
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, "External Input Calibration: CalIqExternalInputs() --> PASSED");
            else
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, "External Input Calibration: CalIqExternalInputs() --> FAILED");

            IncrementProgress();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, "*   IQ External Input Calibration: CalIqExternalInputs() -> Complete  *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LogMajor, "***********************************************************************");

            // True only when no instrument error was found, every minimizeOffset call and the
            // RF-output stage succeeded, and no abort was seen.
            return resultOK;
        }

        #endregion "Methods"
    }
}
