#region USING Statements
using System;
using System.Collections.Generic;
using System.Globalization;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
#endregion USING Statements

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        #region Data Members
        #endregion Data Members

        private bool CalIqExternalOutputs()
        {
            bool retVal = false;
            bool errorFound = false;
            const double abusMinimumThresh = 0.0;
            double iqAttenCalSetting = 1.0;
            double iqAttenMaxRange;
            double iqAttenMinRange;
            double iqAttenSettingRes;
            const double initMinimizeOffsetMeas = 0.0;
            const double minimizeOffsetRes = 0.0001;
            double dacSettingCenter;
            double dacSettingMin;
            double dacSettingMax;
            double dacSettingRes;
            double iqIOffsetMinRange = 0.0;
            double iqIOffsetMaxRange = 0.0;
            int numPts = 100;
            int numReads = 50;
            int secondsWaitMultiplier = 32;
            const int initLutIqUpdateStart = 35;
            int abusReadErrorCount = 0;
            int minimizeOffsetAdjustmentStatus = 0;
            string response = "";
            string logMessage = "";
            string FwRevStr = mDut.FWRev;
            double FeldsparIqGainSetting;
            double ALCRoutValue;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, "*   IQ External Output Calibration: CalIqExternalOutputs() -> Begin   *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, "***********************************************************************");
            // The completion flag is cleared first, so any return before the end, including an
            // abort, leaves it false.
            calExternIqOutputFlag = false;

            errorFound = MxgCalUtils.checkInstErrors(mDut);

            // checkInstErrors returns true when errors are queued. The run starts as passing only
            // if the queue is clear.
            if (errorFound != true)
            {
                retVal = true;
            }
            else
            {
                retVal = false;
            }

            // A single slot holds the derived full-scale level computed near the end.
            List<double> calArrayIQAttenMaxRange = new List<double>() {0.0};


            // Force I/Q Equations into Dominance/Firmware defined Ext Output mode (i.e. "External")
            mDut.WriteDevice("DM:CORR:OPT EXT");
            // Force I/Q Equations into Dominance/Firmware defined Full Scale (ramp power) mode (i.e. "RATIO,0")
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");


            // ***********************  IQAtten AND IQAttenCal RANGE SETTINGS  ***********************
            // Read Dominance/Firmware defined Full-Scale external I output (Feldspar Dac Vrms at max power)
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN? I");
            response = mDut.ReadDevice();
            // Parsing uses the invariant culture so a '.' decimal separator is read the same on
            // any locale. A reply that is not a number throws.
            iqAttenCalSetting = System.Convert.ToDouble(response, CultureInfo.InvariantCulture);
            // Bracket the Full-Scale external setting value from Dominance/Firmware, 
            // above and below the point.
            iqAttenMaxRange = 1.25 * iqAttenCalSetting;
            // The gain search is bracketed at ±25% around the firmware full-scale value. For
            // example, 0.8 gives a range of 0.6 to 1.0 in steps of 0.000025.
            iqAttenMinRange = 0.75 * iqAttenCalSetting;
            iqAttenSettingRes = 0.000025;

            // Create the Gain Setting Object (IQ Gain)
            iqGainFeldsparSettingObj = new ScpiSetting(mDut, "DIAG:BBG:CAL:GAIN Q,",
                    "DIAG:BBG:CAL:GAIN? Q", iqAttenCalSetting, iqAttenMinRange,
                    iqAttenMaxRange, iqAttenSettingRes, ScpiSetting.ScpiTerminatorTypeEnum.Semicolon);
            iqGainFeldsparSettingObj.ApplySetting(iqAttenCalSetting);

            // Create IQ IOffset Abus Measurement Object
            iqExtIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I", abusMinimumThresh,
                    numPts, numReads, secondsWaitMultiplier);
            // Create IQ QOffset Abus Measurement Object
            iqExtQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q", abusMinimumThresh,
                    numPts, numReads, secondsWaitMultiplier);
            // Create IQ IBarOffset Abus Measurement Object
            iqExtIBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I_BAR",
                    abusMinimumThresh, numPts, numReads, secondsWaitMultiplier);
            // Create IQ QBarOffset Abus Measurement Object
            iqExtQBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q_BAR",
                    abusMinimumThresh, numPts, numReads, secondsWaitMultiplier);

            // Create Minimize Offset Iteration Object (IQ Gain)
            iqGainMinimizeOffsetIterationObj =
                new MinimizeOffsetIteration("MinimizeOffset_Iteration - Ext Out Gain", iqGainFeldsparSettingObj,
                        iqExtQAbusMeasObj, iqAttenCalSetting, initMinimizeOffsetMeas,
                        iqIOffsetMinRange, minimizeOffsetRes, iqIOffsetMaxRange,
                        initLutIqUpdateStart);

            // *************** IQ EXT I/Q CM DAC SETTINGS ****************
            // Default setting 32768 will be used as center DAC value, define external output IQOffset Range.
            dacSettingCenter = 32768.0;
            dacSettingMin = 0.0;
            dacSettingMax = 65535.0;
            dacSettingRes = 1.0;

            // The common-mode DACs are 16-bit (0 to 65535) and both start from mid-scale 32768
            // before nulling.
            iqIOffDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_I_CM_DAC", dacSettingCenter,
                                                        dacSettingMin, dacSettingMax, dacSettingRes);
            iqIOffDacSettingObj.ApplySetting(dacSettingCenter);
            iqQOffDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_CM_DAC", dacSettingCenter,
                                                        dacSettingMin, dacSettingMax, dacSettingRes);
            iqQOffDacSettingObj.ApplySetting(dacSettingCenter);

            // External Output IQ Offset Setting, 10 bit DAC with Polarity bit
            //  In adjusting the IQ Offset DAC, the Polarity Bit will be toggled.
            dacSettingCenter = 0.0;
            // The offset DACs are 10-bit magnitude plus a polarity bit, which gives a signed range
            // of -1023 to +1023 starting at 0.
            dacSettingMin = -1023.0;
            dacSettingMax = 1023.0;
            dacSettingRes = 1.0;

            iqIOffsetDacSettingPolarityObj = new Dac_Setting_Polarity(mDut, "BB: IQ_I_OFFSET_DAC",
                "BB: IQ_I_OFFSET_POLARITY", dacSettingCenter, dacSettingMin,
                dacSettingMax, dacSettingRes);
            iqIOffsetDacSettingPolarityObj.ApplySetting(dacSettingCenter);

            iqQOffsetDacSettingPolarityObj = new Dac_Setting_Polarity(mDut, "BB: IQ_Q_OFFSET_DAC",
                                                        "BB: IQ_Q_OFFSET_POLARITY", dacSettingCenter, dacSettingMin,
                                                        dacSettingMax, dacSettingRes);
            iqQOffsetDacSettingPolarityObj.ApplySetting(dacSettingCenter);

            // *******  IQ Offset Setup ******************************
            //Gen digitially modulated signal to produce DC output
            MxgUtilities.IqCirclePoint(mDut, 8, numPts, 1.0);
            ALCRoutValue = mDut.ReadAbus("BB: ACOM_IQ", secondsWaitMultiplier, 0.0, 0.1);
            // The lower range of the offset iterations is twice the ALC reading taken with the
            // DC-producing modulation applied. The upper range is fixed at 3000.
            iqIOffsetMinRange = 2 * ALCRoutValue;
            iqIOffsetMaxRange = 3000.0;

            // ******** Create Minimize Offset Iteration Objects for both IOffExtOutCm and QOffExtOutCm Settings *****
            // Create Minimize Offset Iteration Object (I Offset Ext Out CM)
            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
                                                    "MinimizeOffset Iteration - BB: IQ_EXT_I_CM_DAC",
                                                        iqIOffDacSettingObj, iqExtIAbusMeasObj,
                                                        dacSettingCenter, initMinimizeOffsetMeas,
                                                        iqIOffsetMinRange, minimizeOffsetRes,
                                                        iqIOffsetMaxRange, initLutIqUpdateStart);
            // Create Minimize Offset Iteration Object (Q Offset Ext Out CM)
            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
                                                    "MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC",
                                                        iqQOffDacSettingObj, iqExtQAbusMeasObj,
                                                        dacSettingCenter, initMinimizeOffsetMeas,
                                                        iqIOffsetMinRange, minimizeOffsetRes,
                                                        iqIOffsetMaxRange, initLutIqUpdateStart);

            // Firmware after B.01.31 has new offset/polarity controls, used to null out
            //  the difference between the Ext I and Q outputs and their I BAR and Q BAR outputs.
            post1_31_fw = MiscUtils.FwRevAfter(FwRevStr, "B.01.31");
            if (post1_31_fw == true)
            {
                // Create Minimize Offset Iteration Object (I Bar Offset Ext Out CM)
                iqIBarOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
                                                        "MinimizeOffset Iteration - BB: IQ_EXT_IN_I_CM_DAC (IBAR)",
                                                            iqIOffDacSettingObj, iqExtIBarAbusMeasObj,
                                                            dacSettingCenter, initMinimizeOffsetMeas,
                                                            iqIOffsetMinRange, minimizeOffsetRes,
                                                            iqIOffsetMaxRange, initLutIqUpdateStart);
                // Create Minimize Offset Iteration Object (Q Bar Offset Ext Out CM)
                iqQBarOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration(
                                                        "MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC (QBAR)",
                                                            iqQOffDacSettingObj, iqExtQBarAbusMeasObj,
                                                            dacSettingCenter, initMinimizeOffsetMeas,
                                                            iqIOffsetMinRange, minimizeOffsetRes,
                                                            iqIOffsetMaxRange, initLutIqUpdateStart);
                // Create Minimize Offset Iteration Object (I Offset Difference w/ IOffset Polarity)
                iqIIBarMinimizeDiffIterationObj = new MinimizeOffsetIteration(
                                                        "MinimizeOffset Iteration - BB: I_OFFSET_DAC",
                                                            iqIOffsetDacSettingPolarityObj, iqExtIAbusMeasObj,
                                                            dacSettingCenter, initMinimizeOffsetMeas,
                                                            iqIOffsetMinRange, minimizeOffsetRes,
                                                            iqIOffsetMaxRange, initLutIqUpdateStart);
                // Create Minimize Offset Iteration Object (Q Offset Difference w/ QOffset Polarity)
                iqQQBarMinimizeDiffIterationObj = new MinimizeOffsetIteration(
                                                        "MinimizeOffset Iteration - BB: Q_OFFSET_DAC",
                                                            iqQOffsetDacSettingPolarityObj, iqExtQAbusMeasObj,
                                                            dacSettingCenter, initMinimizeOffsetMeas,
                                                            iqIOffsetMinRange, minimizeOffsetRes,
                                                            iqIOffsetMaxRange, initLutIqUpdateStart);
            }


            // *****************************************************
            // ********** IQ Gain Setup *******
            // *****************************************************

            FeldsparIqGainSetting = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            // Q gain starts from the same latch value as I, so the gain-matching step begins from
            // equal gains and only has to find the residual imbalance.
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", FeldsparIqGainSetting);

            // Wait until all pending operations are complete
            mDut.OperationComplete();


            // ***********  Determining I CM and Q CM DAC Offset Settings  ***********
            logMessage = "***** IQ Offset Fine Control mode calibration *****\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, logMessage);
            // Fine tune DAC enable bit = 1 to put EXTIoff and EXTQoff calibration into fine mode
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1.0);

            // These stay 0 on firmware up to B.01.31, where the differential step and its
            // reapplication are skipped.
            double qBarDiffOffsetSetting = 0.0;
            double iBarDiffOffsetSetting = 0.0;

            post1_31_fw = MiscUtils.FwRevAfter(FwRevStr, "B.01.31");
            if (post1_31_fw == true)  
            {
                // ********** IQ OFFSETS - null out the difference between Ext Q and Q Bar ABUS outputs
                retVal = MinimizeDiffOffset(iqQQBarMinimizeDiffIterationObj, "BB: ADC_EXT_Q", "BB: ADC_EXT_Q_BAR", secondsWaitMultiplier, out abusReadErrorCount, out qBarDiffOffsetSetting) && retVal;
                // ********** IQ OFFSETS - null out the difference between Ext I and I Bar ABUS outputs
                retVal = MinimizeDiffOffset(iqIIBarMinimizeDiffIterationObj, "BB: ADC_EXT_I", "BB: ADC_EXT_I_BAR", secondsWaitMultiplier, out abusReadErrorCount, out iBarDiffOffsetSetting) && retVal;
                
                logMessage = "BB: IQ_Q_OFFSET_DAC value to null out the difference between Ext Q and Q Bar ABUS outputs: " + qBarDiffOffsetSetting.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMessage);
                logMessage = "BB: IQ_I_OFFSET_DAC value to null out the difference between Ext I and I Bar ABUS outputs: " + iBarDiffOffsetSetting.ToString() + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMessage);

                // get current polarity value 
                double IBarDacPol = mDut.ReadLatch("BB: IQ_I_OFFSET_POLARITY");
                double QBarDacPol = mDut.ReadLatch("BB: IQ_Q_OFFSET_POLARITY");

                // With the polarity latch at 1 the offset DAC output is inverted, so the stored
                // zero constant takes the opposite sign. For example, a setting of 37 with
                // polarity 1 is stored as -37. Polarity 0 keeps the sign.
                if (IBarDacPol == 1.0)  // polarity enabled 
                {
                    iBarDiffOffsetSetting = iBarDiffOffsetSetting * -1.0;
                }
                if (QBarDacPol == 1.0)  // polarity enabled 
                {
                    qBarDiffOffsetSetting = qBarDiffOffsetSetting * -1.0;
                }

                // store these values as cal constants to force nulling of the differences
                mCalArrayIOffExtOutZero[0] = iBarDiffOffsetSetting;
                mCalArrayQOffExtOutZero[0] = qBarDiffOffsetSetting;
            }   
            // ALC speed-up is disabled and the loop is given one second to settle before the
            // offset DACs are measured.
            mDut.SetALCSpeedUp(false);
            MiscUtils.sleep(1000);

            // ************************************
            // Minimize Offset on I Offset DAC
            // ************************************
            // Forcing a miminize offset corrective adjustment, by setting the previous
            //   measurement value to zero.
            iqIOffMinimizeOffsetIterationObj.MeasValue = initMinimizeOffsetMeas;
            retVal = IterationRoutines.minimizeOffset(iqIOffMinimizeOffsetIterationObj, out abusReadErrorCount,
                    out minimizeOffsetAdjustmentStatus) && retVal;
            mCalArrayIOffExtOutCm[1] = iqIOffMinimizeOffsetIterationObj.SettingValue;

            // ************************************
            // Minimize Offset on Q Offset DAC
            // ************************************
            // Forcing a miminize offset corrective adjustment, by setting the previous
            //   measurement value to zero.
            iqQOffMinimizeOffsetIterationObj.MeasValue = initMinimizeOffsetMeas;
            retVal = IterationRoutines.minimizeOffset(iqQOffMinimizeOffsetIterationObj, out abusReadErrorCount,
                    out minimizeOffsetAdjustmentStatus) && retVal;
            mCalArrayQOffExtOutCm[1] = iqQOffMinimizeOffsetIterationObj.SettingValue;
            logMessage = "DAC value to Null out the External I offset in Fine Mode: IOffExtOutCm[1]: " +
                mCalArrayIOffExtOutCm[1].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMessage);
            logMessage = "DAC value to Null out the External Q offset in Fine Mode: QOffExtOutCm[1]: " +
                mCalArrayQOffExtOutCm[1].ToString() + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMessage);


            IncrementProgress();

            // Determine if cal should be aborted
            if (this.AbortRequested)
            {
                // An abort returns before any calibration array is committed. The hardware latches
                // keep whatever the steps so far wrote; the correction option goes back to RFO.
                mDut.WriteDevice("DM:CORR:OPT RFO");
                this.Status = PrimaryOutcome.Blocked;
                retVal = false;
                return retVal;
            }

            logMessage = "***** IQ Offset Course Control mode calibration *****\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, logMessage);
            // Fine mode is now off. The coarse results go to index 0 of the CM arrays, and the
            // fine results above went to index 1.
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0.0);

            // The same settling is repeated after the fine/coarse mode change, so the coarse
            // measurements do not start during a transient.
            mDut.SetALCSpeedUp(false);
            MiscUtils.sleep(1000);

            post1_31_fw = MiscUtils.FwRevAfter(FwRevStr, "B.01.31");
            if (post1_31_fw == true)
            {
                //Set the Q Offset back to the value determined in the Minimize Difference step
                iqQOffsetDacSettingPolarityObj.ApplySetting(iqQQBarMinimizeDiffIterationObj.SettingValue);
                
                //Set the I Offset back to the value determined in the Minimize Difference step
                iqIOffsetDacSettingPolarityObj.ApplySetting(iqIIBarMinimizeDiffIterationObj.SettingValue);
            }

            // ************************************
            // Minimize Offset on I Offset DAC
            // ************************************
            // Forcing a miminize offset corrective adjustment, by setting the previous
            //   measurement value to zero.
            iqIOffMinimizeOffsetIterationObj.MeasValue = initMinimizeOffsetMeas;
            retVal = IterationRoutines.minimizeOffset(iqIOffMinimizeOffsetIterationObj, out abusReadErrorCount,
                    out minimizeOffsetAdjustmentStatus) && retVal;
            mCalArrayIOffExtOutCm[0] = iqIOffMinimizeOffsetIterationObj.SettingValue;

            // ************************************
            // Minimize Offset on Q Offset DAC
            // ************************************
            // Forcing a miminize offset corrective adjustment, by setting the previous
            //   measurement value to zero.
            iqQOffMinimizeOffsetIterationObj.MeasValue = initMinimizeOffsetMeas;
            retVal = IterationRoutines.minimizeOffset(iqQOffMinimizeOffsetIterationObj, out abusReadErrorCount,
                    out minimizeOffsetAdjustmentStatus) && retVal;
            mCalArrayQOffExtOutCm[0] = iqQOffMinimizeOffsetIterationObj.SettingValue;
            logMessage = "DAC value to Null out the External I offset in Coarse Mode: IOffExtOutCm[0]: " +
                mCalArrayIOffExtOutCm[0].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMessage);
            logMessage = "DAC value to Null out the External Q offset in Coarse Mode: QOffExtOutCm[0]: " +
                mCalArrayQOffExtOutCm[0].ToString() + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMessage);
            
                 
            // *****************************************************
            // ********** Adjust External Full-Scale I/Q Values *******
            // *****************************************************
            logMessage = "************** IQ Full Scale Voltage Stimulus mode calibration ***************\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET, logMessage);
            
            // Setup for Walsh Code of 1 (needed for Full-Scale)
            MxgUtilities.IqCirclePoint(mDut, 1, numPts, 1.0);

            // Read External I Output value and set it as the desired measurement
            double iqExtOutputMinAbusStim = iqExtIAbusMeasObj.MakeMeas();
            iqGainMinimizeOffsetIterationObj.DesiredMeas = iqExtOutputMinAbusStim;
            // Forcing a miminize offset corrective adjustment, by setting the previous
            //   measurement value to zero.
            iqGainMinimizeOffsetIterationObj.MeasValue = initMinimizeOffsetMeas;
            retVal = IterationRoutines.minimizeOffset(iqGainMinimizeOffsetIterationObj, 
                out abusReadErrorCount, out minimizeOffsetAdjustmentStatus) && retVal;
            FeldsparIqGainSetting = iqGainMinimizeOffsetIterationObj.SettingValue;
            mCalArrayGainImbExtOut[0] = iqAttenCalSetting - FeldsparIqGainSetting;
            logMessage = "IQGainImbExtOut: " + mCalArrayGainImbExtOut[0];
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMessage);

            // ******* Determine Ext Output Full Scale for Stimulus ********
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN? RMSG");
            response = mDut.ReadDevice();
            double IqScpiRmsGainSetting = System.Convert.ToDouble(response, CultureInfo.InvariantCulture);
            double lowestIqAbusVolt = iqExtIAbusMeasObj.MakeMeas();

            // Full-scale stimulus level: sqrt(2) (written as 2*sqrt(2)/2) divided by the ratio of
            // the measured I ABUS volts to the firmware RMS gain. For example, 0.5 V measured
            // against an RMS gain of 0.25 gives a ratio of 2, so the result is 1.414/2 ≈ 0.707. A
            // zero ABUS reading divides by zero and gives Infinity, not an exception.
            calArrayIQAttenMaxRange[0] = 2.0 * Math.Sqrt(2.0) / 2.0 / (lowestIqAbusVolt / IqScpiRmsGainSetting);
            logMessage = "calArrayIQAttenMaxRange: " + calArrayIQAttenMaxRange[0] + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSE, logMessage);
            IncrementProgress();

            // Determine if cal should be aborted
            if (this.AbortRequested)
            {
                mDut.WriteDevice("DM:CORR:OPT RFO");
                this.Status = PrimaryOutcome.Blocked;
                retVal = false;
                return retVal;
            }

            // ***************** OFF 'RAMP' POWER *****************************
            // Turn Off Ramping Power
            mDut.WriteDevice("DM:CORR:OPT RFO");

            errorFound = MxgCalUtils.checkInstErrors(mDut);
            // Errors raised during the run turn a passing result into a fail, which also blocks
            // the commit below.
            if (errorFound != false)
            {
                retVal = false;
            }

            // Arrays are committed only on a pass with no abort pending. The CM arrays carry both
            // the coarse [0] and fine [1] entries.
            if ((retVal == true) && (!this.AbortRequested))
            {
                // *****************************************************************
                // Flag: IQ External Output Calibration complete
                calExternIqOutputFlag = true;
                // Commit IQ external output calibration arrays
                CommitModifiedArrayToDut(true, "BB: IQ I OFFSET EXT OUT CM");
                CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET EXT OUT CM");
                CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB EXT OUT");
                post1_31_fw = MiscUtils.FwRevAfter(FwRevStr, "B.01.31");
                if (post1_31_fw == true)
                {
                    // The zero-offset arrays are written only on firmware after B.01.31, matching
                    // where their values were computed.
                    CommitModifiedArrayToDut(true, "BB: IQ I OFFSET ZERO");
                    CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET ZERO");
                }
            }

            // Abort is checked again after the commit block, so a request arriving late still
            // reports Blocked and returns false.
            if (this.AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET,
                    "IQ External Output Calibration: CalIqExternalOutputs() --> ABORTED");
                this.Status = PrimaryOutcome.Blocked;
                retVal = false;
            }
            else if (retVal == true)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET,
                    "IQ External Output Calibration: CalIqExternalOutputs() --> PASSED");
            }
            else if (retVal == false)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET,
                    "IQ External Output Calibration: CalIqExternalOutputs() --> FAILED");
            }

            IncrementProgress();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET,
                "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET,
                "*  IQ External Output Calibration: CalIqExternalOutputs() -> Complete *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.QUIET,
                "***********************************************************************");

            return retVal;
        }
    }
}
