/*
 * Calibrates the baseband IQ impairment scaling by driving DACs on the instrument and reading ABUS
 * ADC channels. It works through AbusMeas, DacSetting and MinimizeOffsetIteration objects held in
 * fields of this partial class. Three stages run in a fixed order: external common-mode DACs, main
 * I/Q offset DACs, then spit offset DACs. Each stage uses IterationRoutines.minimizeOffset to find
 * DAC settings at two target readings and turns each pair into a slope. The spit stage reuses the
 * settings and measurement deltas from the main offset stage. The member calibration arrays are
 * committed to the DUT only when every stage passed, no abort is pending and the instrument
 * reports no errors.
 */
using System;

using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>Adjustment encapsulating IQ Calibration from Mfg flow for Mxg.</summary>
    public partial class IqCal : MxgAdjustmentBase 
    {
        /// <summary>
        /// Runs the external CM, main offset and spit offset stages in order. Each later stage
        /// reads values the earlier ones computed. An abort at any checkpoint writes the saved
        /// output-enable latch back, sets Aborted and returns false.
        /// </summary>
        private bool CalIqImpairmentScaling_BroadcomMod()
        {
            #region Initialize Variable  

            // These measurement parameters are passed unchanged to all six AbusMeas objects built
            // below.
            int channel                             = 15;
            int avgCount                            = 5;
            int adcBwFilter                         = 32;
            int iterationTimeout                    = 35;
            int numIterations                       = 0;
            int numOffsetMeasurements               = 0;
            int numCmMeasurements                   = 0;
            double minSetting                       = 0.0;
            double maxSetting                       = 65535.0;
            double settingStep                      = 0.0;

            double startSetting             = 0.0;
            double iOfstIntMeas             = 0.0;
            double qOfstIntMeas             = 0.0;
            double minToler                 = 0.0;
            // The same iteration tolerance and timeout are given to all eight
            // MinimizeOffsetIteration objects.
            double iterationToler           = 0.0003;
            double tolerLim                 = 0.0;
            // minimizeObj and minToler stay 0.0 for the whole method, so every iteration and
            // measurement object receives 0.0 for them.
            double minimizeObj              = 0.0;
            double extICmDac1DacSetting     = 0.0;
            double extICmDac1AbusMeas       = 0.0;
            double extICmDac2DacSetting     = 0.0;
            double extICmDac2AbusMeas       = 0.0;
            double extQCmDac1DacSetting     = 0.0;
            double extQCmDac1AbusMeas       = 0.0;
            double extQCmDac2DacSetting     = 0.0;
            double extQCmDac2AbusMeas       = 0.0;
            
            double extIBarCmDac1DacSetting  = 0.0;
            double extIBarCmDac1AbusMeas    = 0.0;
            double extIBarCmDac2DacSetting  = 0.0;
            double extIBarCmDac2AbusMeas    = 0.0;
            double extQBarCmDac1DacSetting  = 0.0;
            double extQBarCmDac1AbusMeas    = 0.0;
            double extQBarCmDac2DacSetting  = 0.0;
            double extQBarCmDac2AbusMeas    = 0.0;
            
            double extIOfstDac1DacSetting   = 0.0;
            double extIOfstDac1AbusMeas     = 0.0;
            double extIOfstDac2DacSetting   = 0.0;
            double extIOfstDac2AbusMeas     = 0.0;
            double extQOfstDac1DacSetting   = 0.0;
            double extQOfstDac1AbusMeas     = 0.0;
            double extQOfstDac2DacSetting   = 0.0;
            double extQOfstDac2AbusMeas     = 0.0;

            double spitIOfstDac1DacSetting  = 0.0;
            double spitQOfstDac1DacSetting  = 0.0;
            double spitIOfstDac2DacSetting  = 0.0;
            double spitQOfstDac2DacSetting  = 0.0;
            double tempVal                  = 0.0;

            // This single flag carries pass or fail through all stages. Each later minimizeOffset
            // result is combined into it with &&.
            bool cal_iq_impairment_scaling_pass = false;
            string outputString = "";

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "**********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "* IQ Impairment Scaling Calibration: CalIqImpairmentScaling -> Begin *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "**********************************************************************");

            // Initialize the Cal pass and fail flags
            cal_iq_impairment_scaling_pass = !MxgCalUtils.checkInstErrors(mDut);


            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");

            // The output-enable latch is read before it is forced to 0. Every return path, aborts
            // included, writes this saved value back.
            double extOutEnableValue = mDut.ReadLatch("BB: IQ_EXT_OUT_ENABLE");
            // Convert.ToInt32 on a double rounds to the nearest integer and breaks ties to even. A
            // latch reading of 1.0 becomes 1.
            int iqExtOutLatchSaveVal = Convert.ToInt32(extOutEnableValue);

            // Disable EXT_IQ
            mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", 0);

            //Create AbusMeas objects 
            iqExtIAbusMeasObj    = new AbusMeas(mDut, "BB: ADC_EXT_I", minToler, channel, avgCount, adcBwFilter);
            // All six ABUS objects share channel 15, 5 averages and filter value 32. The four
            // external ones feed the common-mode and main offset stages. The two internal ones
            // (INT_I, INT_Q) feed only the spit stage.
            iqExtQAbusMeasObj    = new AbusMeas(mDut, "BB: ADC_EXT_Q", minToler, channel, avgCount, adcBwFilter);
            iqExtIBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I_BAR", minToler, channel, avgCount, adcBwFilter);
            iqExtQBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q_BAR", minToler, channel, avgCount, adcBwFilter);
            iqIntIAbusMeasObj    = new AbusMeas(mDut, "BB: ADC_INT_I", minToler, channel, avgCount, adcBwFilter);
            iqIntQAbusMeasObj    = new AbusMeas(mDut, "BB: ADC_INT_Q", minToler, channel, avgCount, adcBwFilter);

            //Create DacSetting objects
            startSetting  = 32768.0;
            minSetting = 0.0;
            maxSetting   = 65535.0;
            settingStep    = 1.0;
            iqExtICmDacSettingObj  = new DacSetting(mDut, "BB: IQ_EXT_I_CM_DAC",     startSetting, minSetting, maxSetting, settingStep);
            iqExtQCmDacSettingObj  = new DacSetting(mDut, "BB: IQ_EXT_Q_CM_DAC",     startSetting, minSetting, maxSetting, settingStep);

            // Only the start changes for the bar pair. The 0 to 65535 range set above is still in
            // effect.
            startSetting             = 8192.0;
            settingStep              = 1.0;
            iqExtIBarCmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_IQ_CAL_DAC", startSetting, minSetting, maxSetting, settingStep);
            iqExtQBarCmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_BAR_CM_DAC",  startSetting, minSetting, maxSetting, settingStep);

            iqExtICmDacSettingObj.ApplySetting(startSetting);
            iqExtQCmDacSettingObj.ApplySetting(startSetting);
            iqExtIBarCmDacSettingObj.ApplySetting(startSetting);
            iqExtQBarCmDacSettingObj.ApplySetting(startSetting);

            //Create MinOfst Iterations
            tolerLim = 68000.0;
            // startSetting is still 8192 here, so all four CM iterations receive 8192. tolerLim
            // differs between the I/Q pair and the bar pair.
            iqExtICmMinimizeOffsetIterationObj    = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_I_CM_DAC", iqExtICmDacSettingObj, iqExtIAbusMeasObj, startSetting, minimizeObj, minToler, iterationToler, tolerLim, iterationTimeout);
            iqExtQCmMinimizeOffsetIterationObj    = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC", iqExtQCmDacSettingObj, iqExtQAbusMeasObj, startSetting, minimizeObj, minToler, iterationToler, tolerLim, iterationTimeout);
            tolerLim = -850.0;
            iqExtIBarCmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_IQ_CAL_DAC", iqExtIBarCmDacSettingObj, iqExtIBarAbusMeasObj, startSetting, minimizeObj, minToler, iterationToler, tolerLim, iterationTimeout);
            iqExtQBarCmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_QBAR_CM_DAC", iqExtQBarCmDacSettingObj, iqExtQBarAbusMeasObj, startSetting, minimizeObj, minToler, iterationToler, tolerLim, iterationTimeout);

            // The main offset DACs use a signed range of -1023 to 1023 and are written to 0 before
            // any iteration runs.
            startSetting     = 0.0;
            minSetting  = -1023.0;
            maxSetting    = 1023.0;
            settingStep     = 1.0;
            iqIOffsetDacSettingObj = new DacSetting(mDut, "BB: IQ_I_OFFSET_DAC", startSetting, minSetting, maxSetting, settingStep);
            iqIOffsetDacSettingObj.ApplySetting(startSetting);

            iqQOffsetDacSettingObj = new DacSetting(mDut, "BB: IQ_Q_OFFSET_DAC", startSetting, minSetting, maxSetting, settingStep);
            iqQOffsetDacSettingObj.ApplySetting(startSetting);

            tolerLim   = 6200.0;
            iqIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_OFFSET_DAC", iqIOffsetDacSettingObj, iqExtIAbusMeasObj, startSetting, minimizeObj, minToler, iterationToler, tolerLim, iterationTimeout);
            iqQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_Q_OFFSET_DAC", iqQOffsetDacSettingObj, iqExtQAbusMeasObj, startSetting, minimizeObj, minToler, iterationToler, tolerLim, iterationTimeout);

            // The spit offset DACs return to the unsigned 0 to 65535 range and start at mid-scale,
            // 32768.
            startSetting      = 32768.0;
            minSetting   = 0.0;
            maxSetting     = 65535.0;
            settingStep      = 1.0;
            iqSpitIOffsetDacSettingObj = new DacSetting(mDut, "BB: SPIT_I_OFFSET_DAC", startSetting, minSetting, maxSetting, settingStep);
            iqSpitIOffsetDacSettingObj.ApplySetting(startSetting);

            iqSpitQOffsetDacSettingObj = new DacSetting(mDut, "BB: SPIT_Q_OFFSET_DAC", startSetting, minSetting, maxSetting, settingStep);
            iqSpitQOffsetDacSettingObj.ApplySetting(startSetting);

            tolerLim = 62100.0;
            iqSpitIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimzeOffset Iteration - BB: SPIT_I_OFFSET_DAC", iqSpitIOffsetDacSettingObj, iqIntIAbusMeasObj, startSetting, minimizeObj, minToler, iterationToler, tolerLim, iterationTimeout);
            iqSpitQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimzeOffset Iteration - BB: SPIT_Q_OFFSET_DAC", iqSpitQOffsetDacSettingObj, iqIntQAbusMeasObj, startSetting, minimizeObj, minToler, iterationToler, tolerLim, iterationTimeout);

            // Initialize IQ Cm Cal sequence to Guarantee valid Result
            MxgUtilities.IqCirclePoint(mDut, 8, channel, 1.0);
            // The fine common-mode path is held off here, so the coarse sensitivity runs happen
            // with it disabled. It is switched on only for the fine pass and switched off again
            // afterwards.
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);

            tempVal = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", tempVal);

            // This is called after all setup writes and before the first abort check.
            mDut.OperationComplete();

            // An abort here leaves the DAC values written above in place. Only the output-enable
            // latch is restored.
            if (AbortRequested)
            {
                mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", iqExtOutLatchSaveVal);
                Status = PrimaryOutcome.Aborted;
                cal_iq_impairment_scaling_pass = false;
                return cal_iq_impairment_scaling_pass;
            }
            #endregion

            #region IQ EXT CM Offset DAC Calibration
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "\n\n****** IQ EXT CM Offset DAC Calibration *****\n");
            // Each stage runs only while the flag is true. After a failure the later stages are
            // skipped, and the later sensitivity slots keep whatever the arrays already held.
            if (cal_iq_impairment_scaling_pass && !AbortRequested)
            {
                // DesiredMeas 0.0 gives the first point of the two-point slope for each of the
                // four DACs. MeasValue is cleared before each minimizeOffset call.
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = 0.0;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0.0;
                // Assigning without && matches the later calls, because this block is entered only
                // while the flag is true.
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements);
                extICmDac1DacSetting = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extICmDac1AbusMeas = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extIcmDac1: " + extICmDac1DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extIcmMeas1: " + extICmDac1AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = 0.0;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                // The minimizeOffset call sits on the left of &&, so it always runs even after an
                // earlier failure. Every DAC is still iterated and logged.
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                extQCmDac1DacSetting = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQCmDac1AbusMeas = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extQcmDac1: " + extQCmDac1DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extQcmMeas1: " + extQCmDac1AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);


                iqExtIBarCmMinimizeOffsetIterationObj.DesiredMeas = 0.0;
                iqExtIBarCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtIBarCmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                extIBarCmDac1DacSetting = iqExtIBarCmMinimizeOffsetIterationObj.SettingValue;
                extIBarCmDac1AbusMeas = iqExtIBarCmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extIBarcmDac1: " + extIBarCmDac1DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extIBarcmMeas1: " + extIBarCmDac1AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                iqExtQBarCmMinimizeOffsetIterationObj.DesiredMeas = 0.0;
                iqExtQBarCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtQBarCmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                extQBarCmDac1DacSetting = iqExtQBarCmMinimizeOffsetIterationObj.SettingValue;
                extQBarCmDac1AbusMeas = iqExtQBarCmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extQBarcmDac1: " + extQBarCmDac1DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extQBarcmMeas1: " + extQBarCmDac1AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                
                
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = 2.5;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                extICmDac2DacSetting = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extICmDac2AbusMeas = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extIcmDac2: " + extICmDac2DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extIcmMeas2: " + extICmDac2AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = 2.5;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                extQCmDac2DacSetting = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQCmDac2AbusMeas = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extQcmDac2: " + extQCmDac2DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extQcmMeas2: " + extQCmDac2AbusMeas.ToString()+ "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                iqExtIBarCmMinimizeOffsetIterationObj.DesiredMeas = 5.0;
                iqExtIBarCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtIBarCmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                extIBarCmDac2DacSetting = iqExtIBarCmMinimizeOffsetIterationObj.SettingValue;
                extIBarCmDac2AbusMeas = iqExtIBarCmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extIBarcmDac2: " + extIBarCmDac2DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extIBarcmMeas2: " + extIBarCmDac2AbusMeas.ToString()+ "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                iqExtQBarCmMinimizeOffsetIterationObj.DesiredMeas = 5.0;
                iqExtQBarCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtQBarCmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                extQBarCmDac2DacSetting = iqExtQBarCmMinimizeOffsetIterationObj.SettingValue;
                extQBarCmDac2AbusMeas = iqExtQBarCmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extQBarcmDac2: " + extQBarCmDac2DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extQBarcmMeas2: " + extQBarCmDac2AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // This is a two-point slope scaled by 2. For example, settings of 30000 at 0.0 and
                // 40000 at 2.5 give 2*10000/2.5 = 8000. If the two measurements were equal, the
                // double division would give infinity or NaN rather than throw.
                mCalArrayImpairmentScaling[9] = 2.0 * (extICmDac2DacSetting - extICmDac1DacSetting) / (extICmDac2AbusMeas - extICmDac1AbusMeas);

                mCalArrayImpairmentScaling[10] = 2.0 * (extQCmDac2DacSetting - extQCmDac1DacSetting) / (extQCmDac2AbusMeas - extQCmDac1AbusMeas);

                // The bar slots use -2 instead of 2. For example, settings moving from 8192 to
                // 9192 as the reading moves from 0 to 5.0 give -2*1000/5.0 = -400.
                mCalArrayImpairmentScaling[13] = -2.0 * (extIBarCmDac2DacSetting - extIBarCmDac1DacSetting) / (extIBarCmDac2AbusMeas - extIBarCmDac1AbusMeas);

                mCalArrayImpairmentScaling[14] = -2.0 * (extQBarCmDac2DacSetting - extQBarCmDac1DacSetting) / (extQBarCmDac2AbusMeas - extQBarCmDac1AbusMeas);

                outputString = "\n *****External I/Q and IBar/QBar Output Sensitivity values (Bits/Volt) ******";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                outputString = "extICmDacSens: " + mCalArrayImpairmentScaling[9].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                outputString = "extQCmDacSens: " + mCalArrayImpairmentScaling[10].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                outputString = "extIBarCmDacSens: " + mCalArrayImpairmentScaling[13].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                outputString = "extQBarCmDacSens: " + mCalArrayImpairmentScaling[14].ToString() + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1);

                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = 0.05;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                // The second-point variables are overwritten here with the fine-run results. The
                // coarse slope is already stored in slot 9, so nothing is lost.
                extICmDac2DacSetting = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extICmDac2AbusMeas = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extICmDac2Fine: " + extICmDac2DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extICmMeas2Fine: " + extICmDac2AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = 0.05;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out numIterations, out numCmMeasurements) && cal_iq_impairment_scaling_pass;
                extQCmDac2DacSetting = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQCmDac2AbusMeas = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                outputString = "extQCmDac2Fine: " + extQCmDac2DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "extQCmMeas2Fine: " + extQCmDac2AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // BB: IQ EXT OUT FINE OFFSET GAIN
                mCalArrayExtOutFineOffsetGain[0] = 2.0 * (extICmDac2DacSetting - extICmDac1DacSetting) / ((extICmDac2AbusMeas - extICmDac1AbusMeas) * mCalArrayImpairmentScaling[9]);
                // BB: IQ EXT OUT FINE OFFSET GAIN
                mCalArrayExtOutFineOffsetGain[1] = 2.0 * (extQCmDac2DacSetting - extQCmDac1DacSetting) / ((extQCmDac2AbusMeas - extQCmDac1AbusMeas) * mCalArrayImpairmentScaling[10]);

                outputString = "extICmDacSensFine: " + mCalArrayExtOutFineOffsetGain[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                outputString = "extQCmDacSensFine: " + mCalArrayExtOutFineOffsetGain[1].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                //Reset controls
                mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);
                iqExtICmMinimizeOffsetIterationObj.ApplySetting(extICmDac1DacSetting);
                iqExtQCmMinimizeOffsetIterationObj.ApplySetting(extQCmDac1DacSetting);
            }
            #endregion

            // Progress advances once after each stage and once at the end, so a normal run makes
            // four calls.
            base.IncrementProgress();

            #region Calibrate  IQ Main Signal DAC Offset DAC
            // Abort checkpoint between stages. It writes the saved output-enable state back before
            // returning.
            if (AbortRequested)
            {
                mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", iqExtOutLatchSaveVal);
                Status = PrimaryOutcome.Aborted;
                cal_iq_impairment_scaling_pass = false;
                return cal_iq_impairment_scaling_pass;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "\n\n****** IQ Main Signal DAC Offset DAC Calibration *****\n");
            if (cal_iq_impairment_scaling_pass && !AbortRequested)
            {
                // Each main offset DAC gets one fixed target of 0.1. The first point is taken
                // without iterating.
                iqIOffsetMinimizeOffsetIterationObj.DesiredMeas = 0.1;
                iqIOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                // This reads the current setting and a fresh measurement before minimizeOffset
                // moves the DAC. Together they form point 1 of the slope.
                extIOfstDac1DacSetting = iqIOffsetMinimizeOffsetIterationObj.SettingValue;
                extIOfstDac1AbusMeas = iqIOffsetMinimizeOffsetIterationObj.MakeMeas();

                // Assigning without && is equivalent here, because the block only runs while the
                // flag is true.
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqIOffsetMinimizeOffsetIterationObj, out numIterations, out numOffsetMeasurements);
                extIOfstDac2DacSetting = iqIOffsetMinimizeOffsetIterationObj.SettingValue;
                extIOfstDac2AbusMeas = iqIOffsetMinimizeOffsetIterationObj.MeasValue;
                outputString = "iOffsetDac1: " + extIOfstDac1DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "iOffsetMeas1: " + extIOfstDac1AbusMeas.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "iOffsetDac2: " + extIOfstDac2DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "iOffsetMeas2: " + extIOfstDac2AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                iqQOffsetMinimizeOffsetIterationObj.DesiredMeas = 0.1;
                iqQOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                extQOfstDac1DacSetting = iqQOffsetMinimizeOffsetIterationObj.SettingValue;
                extQOfstDac1AbusMeas = iqQOffsetMinimizeOffsetIterationObj.MakeMeas();

                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqQOffsetMinimizeOffsetIterationObj, out numIterations, out numOffsetMeasurements) && cal_iq_impairment_scaling_pass;
                extQOfstDac2DacSetting = iqQOffsetMinimizeOffsetIterationObj.SettingValue;
                extQOfstDac2AbusMeas = iqQOffsetMinimizeOffsetIterationObj.MeasValue;
                outputString = "qOffsetDac1: " + extQOfstDac1DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "qOffsetMeas1: " + extQOfstDac1AbusMeas.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "qOffsetDac2: " + extQOfstDac2DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "qOffsetMeas2: " + extQOfstDac2AbusMeas.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // BB: IQ IMPAIRMENT SCALING
                mCalArrayImpairmentScaling[11] = 2.0 * (extIOfstDac2DacSetting - extIOfstDac1DacSetting) / (extIOfstDac2AbusMeas - extIOfstDac1AbusMeas);
                // BB: IQ IMPAIRMENT SCALING
                mCalArrayImpairmentScaling[12] = 2.0 * (extQOfstDac2DacSetting - extQOfstDac1DacSetting) / (extQOfstDac2AbusMeas - extQOfstDac1AbusMeas);

                tempVal = mCalArrayImpairmentScaling[11];
                outputString = "extIOffsetDiffSens: " + tempVal.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                tempVal = mCalArrayImpairmentScaling[12];
                outputString = "extQOffsetDiffSens: " + tempVal.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // Setup IQ to get best possible SNR
                MxgUtilities.IqCirclePoint(mDut, 1, channel, 1.0);

                iOfstIntMeas = iqIOffsetMinimizeOffsetIterationObj.MakeMeas();
                qOfstIntMeas = iqQOffsetMinimizeOffsetIterationObj.MakeMeas();

                // This scales the rise from the point-1 reading by the offset slope and divides by
                // 100. For example, slot 11 = 400, a reading of 1.2 and point 1 at 0.2 give
                // 0.5*400*1.0/100 = 2.0.
                mCalArrayImpairmentScaling[0] = 0.5 * mCalArrayImpairmentScaling[11] * (iOfstIntMeas - extIOfstDac1AbusMeas) / 100.0; //BB: IQ IMPAIRMENT SCALING
                mCalArrayImpairmentScaling[1] = 0.5 * mCalArrayImpairmentScaling[12] * (qOfstIntMeas - extQOfstDac1AbusMeas) / 100.0; //BB: IQ IMPAIRMENT SCALING
 
                tempVal = iOfstIntMeas;
                outputString = "iOffsetDacFS: " + tempVal.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
   
                tempVal = qOfstIntMeas;
                outputString = "qOffsetDacFS: " + tempVal.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // BB: IQ IMPAIRMENT SCALING
                outputString = "iOffsetDacFSSens: " + mCalArrayImpairmentScaling[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // BB: IQ IMPAIRMENT SCALING
                outputString = "qOffsetDacFSSens: " + mCalArrayImpairmentScaling[1].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                MxgUtilities.IqCirclePoint(mDut, 8, channel, 1.0);

            }
            #endregion

            base.IncrementProgress();

            #region Calibrate  IQ Spitfire Offset DAC
            // This stage reads the main offset variables set above. It runs under the same flag,
            // so it is skipped whenever that stage was skipped.
            if (AbortRequested)
            {
                mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", iqExtOutLatchSaveVal);
                Status = PrimaryOutcome.Aborted;
                cal_iq_impairment_scaling_pass = false;
                return cal_iq_impairment_scaling_pass;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "\n\n****** IQ Spitfire Offset DAC Calibration *****\n");

            if (cal_iq_impairment_scaling_pass && !AbortRequested)
            {
                // The internal readings are captured while the main offset DACs still hold their
                // minimized settings. They become the DesiredMeas targets for the spit iterations.
                tempVal = iqSpitIOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqSpitIOffsetMinimizeOffsetIterationObj.DesiredMeas = tempVal;
                tempVal = iqSpitQOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqSpitQOffsetMinimizeOffsetIterationObj.DesiredMeas = tempVal;

                //Reset applied settings
                iqIOffsetMinimizeOffsetIterationObj.ApplySetting(extIOfstDac1DacSetting);
                iqQOffsetMinimizeOffsetIterationObj.ApplySetting(extQOfstDac1DacSetting);
                // These spit settings are read after the main offsets are reset but before any
                // spit iteration runs. They serve as point 1 and as the restore values.
                spitIOfstDac1DacSetting = iqSpitIOffsetMinimizeOffsetIterationObj.SettingValue;
                spitQOfstDac1DacSetting = iqSpitQOffsetMinimizeOffsetIterationObj.SettingValue;
                outputString = "spitIOffsetDac1: " + spitIOfstDac1DacSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "spitQOffsetDac1: " + spitQOfstDac1DacSetting.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // Only MeasValue is cleared here, because DesiredMeas was set from the captured
                // readings above.
                iqSpitIOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqSpitIOffsetMinimizeOffsetIterationObj, out numIterations, out numOffsetMeasurements) && cal_iq_impairment_scaling_pass;
                spitIOfstDac2DacSetting = iqSpitIOffsetMinimizeOffsetIterationObj.SettingValue;
                outputString = "spitIOffsetDac2: " + spitIOfstDac2DacSetting.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                iqSpitQOffsetMinimizeOffsetIterationObj.MeasValue = 0.0;
                cal_iq_impairment_scaling_pass = IterationRoutines.minimizeOffset(iqSpitQOffsetMinimizeOffsetIterationObj, out numIterations, out numOffsetMeasurements) && cal_iq_impairment_scaling_pass;
                spitQOfstDac2DacSetting = iqSpitQOffsetMinimizeOffsetIterationObj.SettingValue;
                outputString = "spitQOffsetDac2: " + spitQOfstDac2DacSetting.ToString()+ "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // BB: IQ I SPITFIRE IMPAIRMENT SCALING
                mCalArrayISpitfireExtOfstSens[0] = 2.0 * (spitIOfstDac2DacSetting - spitIOfstDac1DacSetting) / (extIOfstDac2AbusMeas - extIOfstDac1AbusMeas);
                // BB: IQ Q SPITFIRE IMPAIRMENT SCALING
                mCalArrayQSpitfireExtOfstSens[0] = 2.0 * (spitQOfstDac2DacSetting - spitQOfstDac1DacSetting) / (extQOfstDac2AbusMeas - extQOfstDac1AbusMeas);
                outputString = "spitIOffsetDacSens: " + mCalArrayISpitfireExtOfstSens[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);
                outputString = "spitQOffsetDacSens: " + mCalArrayQSpitfireExtOfstSens[0].ToString()+ "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, outputString);

                // Copying the spit slopes into slots 6 and 7 means they are also committed with
                // the impairment scaling array, alongside their own arrays.
                mCalArrayImpairmentScaling[6] = mCalArrayISpitfireExtOfstSens[0]; // My ISpit Offset DAC Sens
                mCalArrayImpairmentScaling[7] = mCalArrayQSpitfireExtOfstSens[0]; // My QSpit Offset DAC Sens

                //Reset applied settings
                iqSpitIOffsetMinimizeOffsetIterationObj.ApplySetting(spitIOfstDac1DacSetting);
                iqSpitQOffsetMinimizeOffsetIterationObj.ApplySetting(spitQOfstDac1DacSetting);

                // This stage ends on circle point 1, while the main offset stage returns to point
                // 8.
                MxgUtilities.IqCirclePoint(mDut, 1, channel, 1.0);
            }
            #endregion

            base.IncrementProgress();

            #region Cal Cleanup
            // This is the last abort checkpoint. An abort that arrives after it is handled in the
            // branch below.
            if (AbortRequested)
            {
                mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", iqExtOutLatchSaveVal);
                Status = PrimaryOutcome.Aborted;
                cal_iq_impairment_scaling_pass = false;
                return cal_iq_impairment_scaling_pass;
            }
            
            // Restore data
            mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", iqExtOutLatchSaveVal);

            // On a normal finish the instrument error check made here, after the latch is
            // restored, is combined with the stages' result.
            cal_iq_impairment_scaling_pass = !MxgCalUtils.checkInstErrors(mDut) && cal_iq_impairment_scaling_pass;

            // This branch covers an abort raised during the final restore and error check. The
            // arrays are not committed, but the pass flag is returned as computed.
            if (base.AbortRequested)
            {
                outputString = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, outputString);
                Status = PrimaryOutcome.Aborted;
            }
            else if (cal_iq_impairment_scaling_pass)
            {
                outputString = "\n\nBB: IQ IMPAIRMENT SCALING Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programming, outputString);

                // The loop logs indices 0 to 14 inclusive, which is 15 entries. Slots this method
                // does not set, 2 to 5 and 8, are logged with whatever the array already held.
                for (int i = 0; i <= 14; i++)
                {
                    outputString = i.ToString() + " :  " + mCalArrayImpairmentScaling[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programming, outputString);
                }

                outputString = "\nBB: IQ EXT OUT FINE OFFSET GAIN Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programming, outputString);

                // Only the two fine-gain entries computed in the common-mode stage are logged.
                for (int i = 0; i < 2; i++)
                {
                    outputString = i.ToString()+ " :  " + mCalArrayExtOutFineOffsetGain[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programming, outputString);
                }

                outputString = "\nBB: IQ I SPITFIRE EXT OFST SENS Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programming, outputString);
                // Only element 0 of each spit array is written in this method, so only that
                // element is logged.
                outputString = "0 :  " + mCalArrayISpitfireExtOfstSens[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programming, outputString);


                outputString = "\nBB: IQ Q SPITFIRE EXT OFST SENS Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programming, outputString);
                outputString = "0 :  " + mCalArrayQSpitfireExtOfstSens[0].ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Programming, outputString);

                // Commit IQ impairment cal data to the DUT EEprom
                CommitModifiedArrayToDut(true, "BB: IQ IMPAIRMENT SCALING");

                // Commit BB: IQ EXT OUT FINE OFFSET GAIN cal data to the DUT EEprom
                CommitModifiedArrayToDut(true, "BB: IQ EXT OUT FINE OFFSET GAIN");

                // Commit IQ Spit Sens cal data to the DUT EEprom
                CommitModifiedArrayToDut(true, "BB: IQ I SPITFIRE EXT OFST SENS");
                CommitModifiedArrayToDut(true, "BB: IQ Q SPITFIRE EXT OFST SENS");

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "\nIQ Impairment Scaling Cal: calIqImpairmentScaling() --> PASSED");
                Status = PrimaryOutcome.Passed;
                // The flag is set true only on this committed path. Both the fail branch and the
                // commit path set it explicitly.
                calImpairmentScaleFlag = true;
            }
            else
            {
                // On failure nothing is committed to the DUT, but the values computed in the
                // member arrays stay in memory.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "\nIQ Impairment Scaling Cal: calIqImpairmentScaling() --> FAILED");
                Status = PrimaryOutcome.Failed;
                calImpairmentScaleFlag = false;
            }
            #endregion

            // This final progress step runs on every path that reaches cleanup without an early
            // abort return.
            base.IncrementProgress();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "*************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "* IQ Impairment Scaling Calibration: CalIqImpairmentScaling -> Complete *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, "*************************************************************************");
            
            // The return value matches the Passed or Failed status. In the late-abort branch, the
            // status is Aborted while the flag keeps its computed value.
            return cal_iq_impairment_scaling_pass;
        }
    }
}
