/*
 * Calibrates the baseband IQ impairment scaling of the device by stepping offset DACs and reading
 * the result back through ADC measurements. One private method of the IqCal partial class builds
 * DAC setting, measurement and iteration objects into instance fields. It then runs three gated
 * stages in a fixed order: external I/Q common-mode coarse and fine sensitivity, main I/Q offset
 * DAC sensitivity, and SPIT offset DAC sensitivity derived from the second stage's readings. Each
 * stage solves for two operating points with IterationRoutines.minimizeOffset and turns them into
 * a slope stored in the mCalArray fields. A shared returnCode chains the stages, and the four
 * arrays are logged and committed to the device only when every check and run succeeds and no
 * abort arrives.
 */
using System;
using Agilent.Etms.MeasurementDrivers.Interfaces;                //Instrument and SourceAdjustments
using Agilent.Etms.MeasurementDrivers.Standalone.CF;             //MeasurementInstrument
using Agilent.Etms.MeasurementDrivers.SS.Standalone.CF;          //MeasurementInstrument
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;       //Measurement
using Agilent.CalTest.MeasurementDrivers;                        //Measurement
using Agilent.TMDeveloper.ComponentModel.Common;                 //MeasurementUtilities
using Agilent.TMFramework.ComponentModel;                        //UserChoiceMessage, PrimaryOutcome;
using System.Threading;                                          //Thread
using Agilent.CalTest.ModuleCommon;                              //CalTestAlgorithm
using Agilent.Apa.MfgTools.MfgUtils;				//LoggingUtils, LogVerbosityEnum
using Agilent.Apa.MfgTools.MxgUtils;				//MxgUtilities
using Agilent.CalTest.Common.CommonTypes;			//SsTraceSetting, AbusMeas
using Agilent.Apa.MfgUtils;
using Agilent.Apa.Math;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        /// <summary>
        /// Returns true when the initial and final instrument error checks pass and every
        /// minimizeOffset run succeeds, and sets Status to Pass or Fail to match. An abort detected
        /// between stages returns false with Status set to Abort and commits nothing. The stages
        /// must keep this order, because the fine gain divides by the coarse sensitivity and the
        /// SPIT stage reuses the main offset readings.
        /// </summary>
        private bool CalIqImpairmentScaling()
        {
            // channel, avgCount and adcBwFilter go to every AbusMeas constructor, and channel also
            // goes to each IqCirclePoint call. iterationTimeout goes only to the
            // MinimizeOffsetIteration constructors.
            int channel = 15;
            int avgCount = 5;
            int adcBwFilter = 32;
            int iterationTimeout = 35;

            int numIterations = 0;
            int numMeasurements = 0;
            int i = 0;

            double setting = 0.0;
            double maxSetting = 32768.0;
            double minSetting = 0.0;
            double maxAcqDac = 65535.0;
            double maxAcqDacDv = 1.0;

            double meas = 0.0;
            double desiredMeas = 0.0;
            // measTolerance and iterationTimeout are the same for every iteration object built
            // below, so tightening either one affects all three stages.
            double measTolerance = 0.0003;

            double maxExtCmOffsetMeas = 1.5;
            double maxIMainOffsetMeas = 0.04;
            double maxQMainOffsetMeas = 0.1;

            // Each stage keeps a DAC setting and a reading at two operating points. The slope
            // between the two points, doubled, becomes a calibration value.
            double extIcmDac1 = 0;
            double extIcmMeas1 = 0;
            double extQcmDac1 = 0;
            double extQcmMeas1 = 0;
            double extIcmDac2 = 0;
            double extIcmMeas2 = 0;
            double extQcmDac2 = 0;
            double extQcmMeas2 = 0;

            double extICmDac2Fine = 0;
            double extICmMeas2Fine = 0;
            double extQCmDac2Fine = 0;
            double extQCmMeas2Fine = 0;

            double iOffsetDac1 = 0;
            double iOffsetMeas1 = 0;
            double iOffsetDac2 = 0;
            double iOffsetMeas2 = 0;
            double qOffsetDac1 = 0;
            double qOffsetMeas1 = 0;
            double qOffsetDac2 = 0;
            double qOffsetMeas2 = 0;
            double iOffsetMeasFS = 0;
            double qOffsetMeasFS = 0;

            double spitIOffsetDac1 = 0;
            double spitQOffsetDac1 = 0;
            double spitIOffsetDac2 = 0;
            double spitQOffsetDac2 = 0;

            bool returnCode = false;
            string message = "";

            //----------------------- Calibrate I and Q DAC Offsets --------------------------------
            //--------------------- EXT I AND Q CM OFFSET CALIBRATION ---------------------
            //--------------------- IQ MAIN SIGNAL DAC OFFSET CALIBRATION ---------------------

            // WRITE TEST HEADER 
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "*************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "* IQ Impairment Scaling Calibration: CalIqImpairmentScaling() -> Begin  *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "*************************************************************************");

            // WAIT FOR PENDING OPERATIONS TO COMPLETE 
            returnCode = (!(MxgCalUtils.checkInstErrors(mDut)));
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");

            //Instantiate ADC ACQ measutements							
            iqExtIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I", setting, channel, avgCount, adcBwFilter);
            iqExtQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q", setting, channel, avgCount, adcBwFilter);
            iqIntIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_I", setting, channel, avgCount, adcBwFilter);
            iqIntQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_INT_Q", setting, channel, avgCount, adcBwFilter);

            // EXT I AND Q CM OFFSET CALIBRATION 
            maxSetting = 32768.0;
            minSetting = 0.0;
            maxAcqDac = 65535.0;
            maxAcqDacDv = 1.0;
            iqExtICmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_I_CM_DAC", maxSetting, minSetting, maxAcqDac, maxAcqDacDv);
            iqExtQCmDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_CM_DAC", maxSetting, minSetting, maxAcqDac, maxAcqDacDv);
            iqExtICmDacSettingObj.ApplySetting(maxSetting);
            iqExtQCmDacSettingObj.ApplySetting(maxSetting);

            // This is only the constructor target. Every run below assigns DesiredMeas just before
            // calling minimizeOffset, so the value actually driven is set there.
            desiredMeas = 6800; // Set desired measurment to return 0 VDC
            iqExtICmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_I_CM_DAC",
                iqExtICmDacSettingObj,
                iqExtIAbusMeasObj,
                maxSetting,
                setting,
                meas,
                measTolerance,
                desiredMeas,
                iterationTimeout);

            iqExtQCmMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC",
                iqExtQCmDacSettingObj,
                iqExtQAbusMeasObj,
                maxSetting,
                setting,
                meas,
                measTolerance,
                desiredMeas,
                iterationTimeout);

            // The main offset DACs pair a magnitude latch with a polarity latch and span -1023 to
            // 0. Because maxSetting is 0 here, ApplySetting starts them at 0.
            maxSetting = 0.0;
            minSetting = -1023.0;
            maxAcqDac = 1023.0;
            maxAcqDacDv = 1.0;
            iqIOffsetDacSettingPolarityObj = new Dac_Setting_Polarity(mDut,
                "BB: IQ_I_OFFSET_DAC",
                "BB: IQ_I_OFFSET_POLARITY",
                maxSetting,
                minSetting,
                maxAcqDac,
                maxAcqDacDv);

            iqIOffsetDacSettingPolarityObj.ApplySetting(maxSetting);

            iqQOffsetDacSettingPolarityObj = new Dac_Setting_Polarity(mDut,
                "BB: IQ_Q_OFFSET_DAC",
                "BB: IQ_Q_OFFSET_POLARITY",
                maxSetting,
                minSetting,
                maxAcqDac,
                maxAcqDacDv);

            iqQOffsetDacSettingPolarityObj.ApplySetting(maxSetting);

            desiredMeas = 6200; // Set desired measurment to return 0 VDC
            iqIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_OFFSET_DAC",
                iqIOffsetDacSettingPolarityObj,
                iqExtIAbusMeasObj,
                maxSetting,
                setting,
                meas,
                measTolerance,
                desiredMeas,
                iterationTimeout);

            iqQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_Q_OFFSET_DAC",
                iqQOffsetDacSettingPolarityObj,
                iqExtQAbusMeasObj,
                maxSetting,
                setting,
                meas,
                measTolerance,
                desiredMeas,
                iterationTimeout);

            // IQ SPITFIRE OFFSET DAC CALIBRATION
            maxSetting = 32768.0;
            // The SPIT offset DACs reuse the common-mode range and are first applied at 32768.
            // Their iterations read the internal ADC objects, not the external ones.
            minSetting = 0.0;
            maxAcqDac = 65535.0;
            maxAcqDacDv = 1.0;

            iqSpitIOffsetDacSettingObj = new DacSetting(mDut,
                "BB: SPIT_I_OFFSET_DAC",
                maxSetting,
                minSetting,
                maxAcqDac,
                maxAcqDacDv);
            iqSpitIOffsetDacSettingObj.ApplySetting(maxSetting);

            iqSpitQOffsetDacSettingObj = new DacSetting(mDut,
                "BB: SPIT_Q_OFFSET_DAC",
                maxSetting,
                minSetting,
                maxAcqDac,
                maxAcqDacDv);
            iqSpitQOffsetDacSettingObj.ApplySetting(maxSetting);

            desiredMeas = 62100; // Set desired measurment to return 0 VDC

            iqSpitIOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimzeOffset Iteration - BB: SPIT_I_OFFSET_DAC",
                iqSpitIOffsetDacSettingObj,
                iqIntIAbusMeasObj,
                maxSetting,
                setting,
                meas,
                measTolerance,
                desiredMeas,
                iterationTimeout);

            iqSpitQOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimzeOffset Iteration - BB: SPIT_Q_OFFSET_DAC",
                iqSpitQOffsetDacSettingObj,
                iqIntQAbusMeasObj,
                maxSetting,
                setting,
                meas,
                measTolerance,
                desiredMeas,
                iterationTimeout);

            // CREATE THE IQ CIRCLE OF INTEREST (FIVE POINTS)
            mDut.WriteDevice(":SOUR:DM:CORR:OPT EXT");
            // IQ circle point 8 is selected here. Stage two switches to point 1 for its full-scale
            // reading and then back to 8, and stage three ends on point 1.
            MxgUtilities.IqCirclePoint(mDut, 8, channel, 1);

            // Disable fine mode update DAC latch
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);

            //Assume gains are equal.
            setting = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", setting);  // Q fullscale should be close to I

            // This synchronizes with the device before the abort check and the first iteration, so
            // the latch writes above are in place when measuring starts.
            mDut.OperationComplete();

            // An abort exit here, or at any later between-stage check, skips the remaining stages,
            // the progress increments and the commit. The calibration arrays then stay unsaved on
            // the device.
            if (AbortRequested)
            {
                base.Status = PrimaryOutcome.Abort;
                returnCode = false;
                return returnCode;
            }

            // WRITE TEST HEADER 
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n\n****** IQ EXT CM Offset DAC Calibration *****\n");

            // Stage one runs only if the initial error check passed. The first minimizeOffset
            // result replaces returnCode outright, which loses nothing because returnCode had to
            // be true to enter this block.
            if (returnCode && !AbortRequested)
            {
                // Set desired measurment to return 0 VDC
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = 0;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0;

                // First operating point: the coarse external I DAC is iterated until the reading
                // reaches 0, and the resulting setting and reading are kept as point one.
                returnCode = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out numIterations, out numMeasurements);
                extIcmDac1 = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extIcmMeas1 = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                message = "BB: IQ_EXT_I_CM_DAC value to adjust the Coarse Mode Ext I output to 0 VDC: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extIcmDac1: " + extIcmDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extIcmMeas1: " + extIcmMeas1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                // Set desired measurment to return 0 VDC
                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = 0;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0;

                // Later runs AND their result into returnCode. One failed iteration therefore
                // fails the whole calibration, while the remaining runs in the block still
                // execute.
                returnCode = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                extQcmDac1 = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQcmMeas1 = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                message = "BB: IQ_EXT_Q_CM_DAC value to adjust the Coarse Mode Ext Q output to 0 VDC: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQcmDac1: " + extQcmDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQcmMeas1: " + extQcmMeas1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                // Second operating point: the same coarse DAC is iterated to a reading of 1.5,
                // giving the span used by the coarse slope.
                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = maxExtCmOffsetMeas;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0;

                returnCode = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                extIcmDac2 = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extIcmMeas2 = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                message = "BB: IQ_EXT_I_CM_DAC value to adjust the Coarse Mode Ext I output to Full Scale: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extIcmDac2: " + extIcmDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extIcmMeas2: " + extIcmMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = maxExtCmOffsetMeas;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0;

                returnCode = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                extQcmDac2 = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQcmMeas2 = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                message = "BB: IQ_EXT_Q_CM_DAC value to adjust the Coarse Mode Ext Q output to Full Scale: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQcmDac2: " + extQcmDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQcmMeas2: " + extQcmMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                // CALCULATE EXTERNAL I CM AND Q CM DAC SENSITIVITIES
                mCalArrayImpairmentScaling[9] = 2.0 * (extIcmDac2 - extIcmDac1) / (extIcmMeas2 - extIcmMeas1);
                mCalArrayImpairmentScaling[10] = 2.0 * (extQcmDac2 - extQcmDac1) / (extQcmMeas2 - extQcmMeas1);

                message = "extICmDacSens: " + mCalArrayImpairmentScaling[9].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQCmDacSens: " + mCalArrayImpairmentScaling[10].ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);


                //------------------------- EXT I AND Q FINE OFFSET CALIBRATION START ---------------

                // enabel fine mode update DAC latch
                mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1);

                // Fine mode is now enabled, and both outputs are returned to their coarse zero
                // settings. The fine runs therefore start from the same point that extIcmMeas1
                // describes.
                iqExtICmMinimizeOffsetIterationObj.ApplySetting(extIcmDac1); // Set to DAC settng that returns 0 VDC
                iqExtQCmMinimizeOffsetIterationObj.ApplySetting(extQcmDac1);


                iqExtICmMinimizeOffsetIterationObj.DesiredMeas = maxIMainOffsetMeas;
                iqExtICmMinimizeOffsetIterationObj.MeasValue = 0;

                returnCode = IterationRoutines.minimizeOffset(iqExtICmMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                extICmDac2Fine = iqExtICmMinimizeOffsetIterationObj.SettingValue;
                extICmMeas2Fine = iqExtICmMinimizeOffsetIterationObj.MeasValue;
                message = "BB: IQ_EXT_I_CM_DAC value to adjust the Fine Mode Ext I output to Full Scale: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extICmDac2Fine: " + extICmDac2Fine.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extICmMeas2Fine: " + extICmMeas2Fine.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                iqExtQCmMinimizeOffsetIterationObj.DesiredMeas = maxIMainOffsetMeas;
                iqExtQCmMinimizeOffsetIterationObj.MeasValue = 0;

                returnCode = IterationRoutines.minimizeOffset(iqExtQCmMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                extQCmDac2Fine = iqExtQCmMinimizeOffsetIterationObj.SettingValue;
                extQCmMeas2Fine = iqExtQCmMinimizeOffsetIterationObj.MeasValue;
                message = "BB: IQ_EXT_Q_CM_DAC value to adjust the Fine Mode Ext Q output to Full Scale: ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQCmDac2Fine: " + extQCmDac2Fine.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQCmMeas2Fine: " + extQCmMeas2Fine.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                //CALCULATION I AND Q FINE OFFSET GAIN
                mCalArrayExtOutFineOffsetGain[0] = 2.0 * (extICmDac2Fine - extIcmDac1) / ((extICmMeas2Fine - extIcmMeas1) * mCalArrayImpairmentScaling[9]);
                mCalArrayExtOutFineOffsetGain[1] = 2.0 * (extQCmDac2Fine - extQcmDac1) / ((extQCmMeas2Fine - extQcmMeas1) * mCalArrayImpairmentScaling[10]);

                message = "extICmDacSensFine: " + mCalArrayExtOutFineOffsetGain[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQCmDacSensFine: " + mCalArrayExtOutFineOffsetGain[1].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                // disabel fine mode update DAC latch
                mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);

                // restore coarse mode
                iqExtICmMinimizeOffsetIterationObj.ApplySetting(extIcmDac1); // Coarse mode restored DAC setting
                // Both outputs go back to their coarse zero settings after fine mode is switched
                // off, so later stages see the external outputs at their zero point.
                iqExtQCmMinimizeOffsetIterationObj.ApplySetting(extQcmDac1);

                //--------------------- IQ MAIN SIGNAL DAC OFFSET CALIBRATION ---------------------
            }
            // Progress advances once per stage even when that stage was skipped. A run that
            // reaches the end advances it four times.
            IncrementProgress();

            if (AbortRequested)
            {
                base.Status = PrimaryOutcome.Abort;
                returnCode = false;
                return returnCode;
            }

            // WRITE TEST HEADER 
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n\n****** IQ Main Signal DAC Offset DAC Calibration *****\n");

            // Stage two runs only if stage one left returnCode true.
            if (returnCode && !AbortRequested)
            {
                // Iterate iOffsetDac(full scale) until measured value matches desired value												
                iqIOffsetMinimizeOffsetIterationObj.DesiredMeas = .02;
                iqIOffsetMinimizeOffsetIterationObj.MeasValue = 0;
                returnCode = IterationRoutines.minimizeOffset(iqIOffsetMinimizeOffsetIterationObj, out numIterations, out numMeasurements);
                iOffsetDac1 = iqIOffsetMinimizeOffsetIterationObj.SettingValue;
                iOffsetMeas1 = iqIOffsetMinimizeOffsetIterationObj.MakeMeas();

                iqIOffsetMinimizeOffsetIterationObj.DesiredMeas = maxQMainOffsetMeas;
                iqIOffsetMinimizeOffsetIterationObj.MeasValue = 0;
                returnCode = IterationRoutines.minimizeOffset(iqIOffsetMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                iOffsetDac2 = iqIOffsetMinimizeOffsetIterationObj.SettingValue;
                iOffsetMeas2 = iqIOffsetMinimizeOffsetIterationObj.MeasValue;

                message = "iOffsetDac1: " + iOffsetDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "iOffsetMeas1: " + iOffsetMeas1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "iOffsetDac2: " + iOffsetDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "iOffsetMeas2: " + iOffsetMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                // Iterate qOffsetDac(full scale) until measured value matches desired value
                iqQOffsetMinimizeOffsetIterationObj.DesiredMeas = .02;
                iqQOffsetMinimizeOffsetIterationObj.MeasValue = 0;
                returnCode = IterationRoutines.minimizeOffset(iqQOffsetMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                qOffsetDac1 = iqQOffsetMinimizeOffsetIterationObj.SettingValue;
                qOffsetMeas1 = iqQOffsetMinimizeOffsetIterationObj.MakeMeas();

                iqQOffsetMinimizeOffsetIterationObj.DesiredMeas = maxQMainOffsetMeas;
                iqQOffsetMinimizeOffsetIterationObj.MeasValue = 0;
                returnCode = IterationRoutines.minimizeOffset(iqQOffsetMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                qOffsetDac2 = iqQOffsetMinimizeOffsetIterationObj.SettingValue;
                qOffsetMeas2 = iqQOffsetMinimizeOffsetIterationObj.MeasValue;

                message = "qOffsetDac1: " + qOffsetDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "qOffsetMeas1: " + qOffsetMeas1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "qOffsetDac2: " + qOffsetDac2.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "qOffsetMeas2: " + qOffsetMeas2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);


                // CALCULATE BB: IQ IMPAIRMENT SCALING SCALARS
                mCalArrayImpairmentScaling[11] = 2.0 * (iOffsetDac2 - iOffsetDac1) / (iOffsetMeas2 - iOffsetMeas1);
                mCalArrayImpairmentScaling[12] = 2.0 * (qOffsetDac2 - qOffsetDac1) / (qOffsetMeas2 - qOffsetMeas1);

                message = "extIOffsetDiffSens: " + mCalArrayImpairmentScaling[11].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "extQOffsetDiffSens: " + mCalArrayImpairmentScaling[12].ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);


                // CREATE THE IQ CIRCLE OF INTEREST (FIVE POINTS)
                MxgUtilities.IqCirclePoint(mDut, 1, channel, 1);


                // Yes!!! using the the full scale low as a surrogate for 0!!!!!
                iOffsetMeasFS = iqIOffsetMinimizeOffsetIterationObj.MakeMeas();
                // Both full-scale readings are taken under circle point 1, before point 8 is
                // restored at the end of this stage.
                qOffsetMeasFS = iqQOffsetMinimizeOffsetIterationObj.MakeMeas();

                // The full-scale scalar is half the offset slope times the reading rise from point
                // one, divided by 100. With the example above and iOffsetMeasFS of 0.3: 0.5 *
                // -10000 * (0.3 - 0.02) / 100 = -14.
                mCalArrayImpairmentScaling[0] = 0.5 * mCalArrayImpairmentScaling[11] * (iOffsetMeasFS - iOffsetMeas1) / 100;
                mCalArrayImpairmentScaling[1] = 0.5 * mCalArrayImpairmentScaling[12] * (qOffsetMeasFS - qOffsetMeas1) / 100;

                message = "iOffsetDacFS: " + iOffsetMeasFS.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "qOffsetDacFS: " + qOffsetMeasFS.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "iOffsetDacFSSens: " + mCalArrayImpairmentScaling[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "qOffsetDacFSSens: " + mCalArrayImpairmentScaling[1].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                MxgUtilities.IqCirclePoint(mDut, 8, channel, 1);

            }
            IncrementProgress();

            if (AbortRequested)
            {
                base.Status = PrimaryOutcome.Abort;
                returnCode = false;
                return returnCode;
            }

            // WRITE TEST HEADER 
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\n\n****** IQ Spitfire Offset DAC Calibration *****\n");

            // Stage three needs iOffsetMeas1, iOffsetMeas2, qOffsetMeas1 and qOffsetMeas2 from
            // stage two. The shared returnCode gate makes it run only after stage two ran and
            // succeeded.
            if (returnCode && !AbortRequested)
            {
                // The internal readings are captured as targets while the main offset DACs are
                // still at the setting left after their second-point runs. The main offset DACs
                // then move back to their first-point settings, and each SPIT DAC is iterated
                // until its internal reading returns to the captured target.
                setting = iqSpitIOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqSpitIOffsetMinimizeOffsetIterationObj.DesiredMeas = setting;

                setting = iqSpitQOffsetMinimizeOffsetIterationObj.MakeMeas();
                iqSpitQOffsetMinimizeOffsetIterationObj.DesiredMeas = setting;

                iqIOffsetMinimizeOffsetIterationObj.ApplySetting(iOffsetDac1);
                iqQOffsetMinimizeOffsetIterationObj.ApplySetting(qOffsetDac1);
                // The SPIT iterations have not run yet, so these values are the SPIT settings
                // before the search. They serve as the first point of the SPIT slope.
                spitIOffsetDac1 = iqSpitIOffsetMinimizeOffsetIterationObj.SettingValue;
                spitQOffsetDac1 = iqSpitQOffsetMinimizeOffsetIterationObj.SettingValue;

                message = "spitIOffsetDac1: " + spitIOffsetDac1.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "spitQOffsetDac1: " + spitQOffsetDac1.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                // Iterate iOffsetDac(full scale) until measured value = 0
                iqSpitIOffsetMinimizeOffsetIterationObj.MeasValue = 0;
                // The target here is the reading captured before the main offset DACs moved back,
                // set through DesiredMeas above.
                returnCode = IterationRoutines.minimizeOffset(iqSpitIOffsetMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                spitIOffsetDac2 = iqSpitIOffsetMinimizeOffsetIterationObj.SettingValue;
                message = "spitIOffsetDac2: " + spitIOffsetDac2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                // Iterate qOffsetDac(full scale) until measured value = 0
                iqSpitQOffsetMinimizeOffsetIterationObj.MeasValue = 0;
                returnCode = IterationRoutines.minimizeOffset(iqSpitQOffsetMinimizeOffsetIterationObj, out numIterations, out numMeasurements) && returnCode;
                spitQOffsetDac2 = iqSpitQOffsetMinimizeOffsetIterationObj.SettingValue;
                message = "spitQOffsetDac2: " + spitQOffsetDac2.ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);


                // CALCULATE BB: IQ SPIT I AND Q EXTERNAL OFST SENS
                mCalArrayISpitfireExtOfstSens[0] = 2.0 * (spitIOffsetDac2 - spitIOffsetDac1) / (iOffsetMeas2 - iOffsetMeas1);
                mCalArrayQSpitfireExtOfstSens[0] = 2.0 * (spitQOffsetDac2 - spitQOffsetDac1) / (qOffsetMeas2 - qOffsetMeas1);

                message = "spitIOffsetDacSens: " + mCalArrayISpitfireExtOfstSens[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                message = "spitQOffsetDacSens: " + mCalArrayQSpitfireExtOfstSens[0].ToString() + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Full, message);

                // The same values are mirrored into the impairment scaling array at indices 6 and
                // 7, so two committed arrays carry them.
                mCalArrayImpairmentScaling[6] = mCalArrayISpitfireExtOfstSens[0];
                mCalArrayImpairmentScaling[7] = mCalArrayQSpitfireExtOfstSens[0];

                // The SPIT DACs go back to their starting settings. The main offset DACs stay at
                // their first-point settings.
                iqSpitIOffsetMinimizeOffsetIterationObj.ApplySetting(spitIOffsetDac1);
                iqSpitQOffsetMinimizeOffsetIterationObj.ApplySetting(spitQOffsetDac1);

                MxgUtilities.IqCirclePoint(mDut, 1, channel, 1);

            }
            IncrementProgress();

            if (AbortRequested)
            {
                base.Status = PrimaryOutcome.Abort;
                returnCode = false;
                return returnCode;
            }

            // The final error check is ANDed in, so device errors raised during the stages fail
            // the run even when every iteration succeeded.
            returnCode = (!(MxgCalUtils.checkInstErrors(mDut))) && returnCode;

            
            // Abort is checked again because it can be requested during the final error check.
            // This path sets Status to Abort and commits no array.
            if (AbortRequested)
            {
                message = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, message);
                base.Status = PrimaryOutcome.Abort;
            }

            else if (returnCode)
            {
                // MODIFY AND SAVE THE BB: IQ IMPAIRMENT SCALING ARRAY
                message = "\n\nBB: IQ IMPAIRMENT SCALING Calibration Array";
                // Indices 0 to 12 are logged. Indices 2 to 5 and 8 are not assigned in this
                // method, so they are logged and committed with whatever values the array already
                // held.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, message);
                for (i = 0; i <= 12; i++)
                {
                    message = i.ToString() + " :  " + mCalArrayImpairmentScaling[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, message);
                }


                // MODIFY AND SAVE THE BB: IQ EXT OUT FINE OFFSET GAIN ARRAY
                message = "\nBB: IQ EXT OUT FINE OFFSET GAIN Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, message);
                for (i = 0; i <= 1; i++)
                {
                    message = i.ToString() + " :  " + mCalArrayExtOutFineOffsetGain[i].ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, message);
                }

                // MODIFY AND SAVE THE BB: IQ I SPITFIRE EXT OFST SENS ARRAY
                message = "\nBB: IQ I SPITFIRE EXT OFST SENS Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, message);
                message = "0 :  " + mCalArrayISpitfireExtOfstSens[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, message);

                // MODIFY AND SAVE THE BB: IQ Q SPITFIRE EXT OFST SENS ARRAY
                message = "\nBB: IQ Q SPITFIRE EXT OFST SENS Calibration Array";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, message);
                message = "0 :  " + mCalArrayQSpitfireExtOfstSens[0].ToString() + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Minimal, message);

                // This is the only place the arrays reach the device, and it runs only after every
                // stage and both error checks passed.
                CommitModifiedArrayToDut(true, "BB: IQ IMPAIRMENT SCALING");
                CommitModifiedArrayToDut(true, "BB: IQ EXT OUT FINE OFFSET GAIN");
                CommitModifiedArrayToDut(true, "BB: IQ I SPITFIRE EXT OFST SENS");
                CommitModifiedArrayToDut(true, "BB: IQ Q SPITFIRE EXT OFST SENS");

                // TEST IS PASSED
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, 
                                                        "\nIQ Impairment Scaling Cal: CalIqImpairmentScaling() --> PASSED");
                base.Status = PrimaryOutcome.Pass;
                // calImpairmentScaleFlag is set true only on this path and false on the failure
                // path. Abort paths leave it unchanged.
                calImpairmentScaleFlag = true;
            }

            else
            {
                // TEST IS FAILED
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                                                        "\nIQ Impairment Scaling Cal: CalIqImpairmentScaling() --> FAILED");
                // The failure path also commits nothing, so the device keeps its previous
                // calibration arrays.
                base.Status = PrimaryOutcome.Fail;
                calImpairmentScaleFlag = false;
            }

            // INCREMENT PROGRESS BAR
            IncrementProgress();

            // WRITE TEST END HEADER
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "***************************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "* IQ Impairment Scaling Calibration: CalIqImpairmentScaling() -> Complete *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "***************************************************************************");


            return returnCode;
        }	

   }
}
