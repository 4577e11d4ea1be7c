using System.Collections.Generic;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using System;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {
        #region private bool CalIqExternalOutputs_BroadcomMod()
        /// <summary>  
        /// //; This function performs calibration for external I/Q outputs.)
        /// //; First, the offset for external I and Q inputs (I_OFFSET_EXT_OUT_CM[0], Q_OFFSET_EXT_OUT_CM[0])
        /// //; are calibrated: These I and Q register values correspond to external Ibar/Qbar inputs which when
        /// //; minimized result in nulled (SG at reference state) externals.
        /// //; Then, the calibration for to Port14 (Iout/Qout) is done.                                              
        /// </summary>
        /// <returns>true for success</returns>
        private bool CalIqExternalOutputs_BroadcomMod()
        {
            bool ret = false;
            double minAmp = 0;
            double iqRmsAmplitude = 0;

            double iByte = 0;
            double iByteMax = 32768;
            double iByteMin = 0;
            double forceCmVal = 32768;
            double iqGainSetting_ext_particular_E8257D_step = 0.0001;
            int numOuterIterations = 0;
            int numInnerIterations = 0;
            List<double> calArrayIqAttenMaxRange = new List<double>();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "*   IQ External Output Calibration: CalIqExternalOutputs() -> Begin   *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "***********************************************************************");
            calExternIqOutputFlag = false;
            string logMessage;
            if (!MxgCalUtils.checkInstErrors(mDut))
            {
                // ret starts true only when checkInstErrors returns false; the check before
                // committing uses the same sense and treats true as failure.
                ret = true;
            }
            else
            {
                ret = false;
            }
            // Seeds element 0 so the later assignment to calArrayIqAttenMaxRange[0] has a slot;
            // indexing an empty List would throw ArgumentOutOfRangeException.
            calArrayIqAttenMaxRange.Add(0);
            // The external correction option stays selected for the whole calibration and is
            // switched back to RFO at the end or on an abort.
            mDut.WriteDevice("DM:CORR:OPT EXT");
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN? I");
            string response = mDut.ReadDevice();

            // The invariant culture parses the reply with '.' as the decimal separator whatever
            // the host locale is; a non-numeric reply throws FormatException.
            Double iqAttenCalSetting = System.Convert.ToDouble(response, System.Globalization.CultureInfo.InvariantCulture);

            minAmp = 0.75 * iqAttenCalSetting;
            double maxAmp = 1.25 * iqAttenCalSetting;
            double step = 0.000025;
            iqGainFeldsparSettingObj = new ScpiSetting(mDut, "DIAG:BBG:CAL:GAIN Q,", "DIAG:BBG:CAL:GAIN? Q", iqAttenCalSetting, minAmp, maxAmp, step, ScpiSetting.ScpiTerminatorTypeEnum.CommaTerminator);
            iqGainFeldsparSettingObj.ApplySetting(iqAttenCalSetting);
            iqExtIAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I", iByteMin, 100 /*Sweeps*/, 50/*Dsamp*/, 32/*EOR*/);
            iqExtQAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q", iByteMin, 100 /*Sweeps*/, 50/*Dsamp*/, 32/*EOR*/);
            iqExtIBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_I_BAR", iByteMin, 100 /*Sweeps*/, 50/*Dsamp*/, 32/*EOR*/);
            iqExtQBarAbusMeasObj = new AbusMeas(mDut, "BB: ADC_EXT_Q_BAR", iByteMin, 100 /*Sweeps*/, 50/*Dsamp*/, 32/*EOR*/);
            // This iteration adjusts the GAIN Q setting and watches the Q ADC, with a limit of 0
            // and at most 35 iterations; it is run only at the end, against a target taken from
            // the I ADC.
            iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset_Iteration - Ext Out Gain", iqGainFeldsparSettingObj, iqExtQAbusMeasObj, iqAttenCalSetting/*Default*/, iByteMin/*Offset*/, iqRmsAmplitude, iqGainSetting_ext_particular_E8257D_step, 0/*Limit*/, 35/*Maxitr*/);
            forceCmVal = 32768;
            iByteMin = 0.00;
            iByteMax = 65535;
            step = 1.0;
            iqIOffDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_I_CM_DAC", forceCmVal, iByteMin, iByteMax, step);
            iqIOffDacSettingObj.ApplySetting(forceCmVal);
            iqQOffDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_CM_DAC", forceCmVal, iByteMin, iByteMax, step);
            iqQOffDacSettingObj.ApplySetting(forceCmVal);
            forceCmVal = 8192;
            iqIBarOffDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_IN_IQ_CAL_DAC", forceCmVal, iByteMin, iByteMax, step);
            iqIBarOffDacSettingObj.ApplySetting(forceCmVal);
            iqQBarOffDacSettingObj = new DacSetting(mDut, "BB: IQ_EXT_Q_BAR_CM_DAC", forceCmVal, iByteMin, iByteMax, step);
            iqQBarOffDacSettingObj.ApplySetting(forceCmVal);
            iByte = mDut.ReadLatch("BB: IQ_EXT_OUT_ENABLE");      // save external out state
            // iByteMax is reused from here on to hold the saved enable state. The DacSetting
            // objects above were given the value 65535 at construction, and that value was passed
            // as a double, so overwriting the variable does not change them.
            iByteMax = Convert.ToInt32(iByte);
            // Outputs stay disabled during the nulls. The enable state is written back at the end
            // or on an abort.
            mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", 0);               // force external enables off 

            MxgUtilities.IqCirclePoint(mDut, 8, 100, 1);
            // iByteMin is 0 at this point; the reading, doubled, becomes the amplitude passed to
            // all four offset iterations.
            Double measVal = mDut.ReadAbus("BB: ACOM_IQ", 32, iByteMin, 0.1);
            iqRmsAmplitude = 2.0 * measVal;   // Assuming External IQ BSAR is running in differential Mode.

            iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_I_CM_DAC", iqIOffDacSettingObj, iqExtIAbusMeasObj, forceCmVal, iByteMin, iqRmsAmplitude, iqGainSetting_ext_particular_E8257D_step, 3000/*Limit*/, 35/*Maxitr*/);
            iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_Q_CM_DAC", iqQOffDacSettingObj, iqExtQAbusMeasObj, forceCmVal, iByteMin, iqRmsAmplitude, iqGainSetting_ext_particular_E8257D_step, 3000/*Limit*/, 35/*Maxitr*/);
            iqIBarOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_IN_IQ_CAL_DAC", iqIBarOffDacSettingObj, iqExtIBarAbusMeasObj, forceCmVal, iByteMin, iqRmsAmplitude, iqGainSetting_ext_particular_E8257D_step, 3000/*Limit*/, 35/*Maxitr*/);
            iqQBarOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_EXT_Q_BAR_CM_DAC", iqQBarOffDacSettingObj, iqExtQBarAbusMeasObj, forceCmVal, iByteMin, iqRmsAmplitude, iqGainSetting_ext_particular_E8257D_step, 3000/*Limit*/, 35/*Maxitr*/);
            iByte = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", iByte);
            this.mDut.OperationComplete();
            // Offset Calibration - fine mode
            logMessage = "************** IQ Offset Fine Control mode calibration ***************\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMessage);
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 1);  // enable Fine Mode for External Out(s)
            mDut.SetALCSpeedUp(false);
            MiscUtils.sleep(1000);                        // let level settle
            //; minimize BB: ADC_EXT_I
            iqIOffMinimizeOffsetIterationObj.MeasValue = 0;
            // Each iteration's result is combined into ret, so the initial error check and every
            // iteration count.
            ret = IterationRoutines.minimizeOffset(this.iqIOffMinimizeOffsetIterationObj, out numOuterIterations, out numInnerIterations) && ret;

            // Index 1 of each offset array holds the fine-mode result, index 0 the coarse result
            // and index 2 the bar-channel result.
            mCalArrayIOffExtOutCm[1] = iqIOffMinimizeOffsetIterationObj.SettingValue;
            //; minimize BB: ADC_EXT_Q
            iqQOffMinimizeOffsetIterationObj.MeasValue = 0;
            // The call sits on the left of &&, so every iteration still runs after an earlier
            // failure; reversing the operands would short-circuit and skip the remaining nulls.
            ret = IterationRoutines.minimizeOffset(this.iqQOffMinimizeOffsetIterationObj, out numOuterIterations, out numInnerIterations) && ret;

            mCalArrayQOffExtOutCm[1] = iqQOffMinimizeOffsetIterationObj.SettingValue;
            // writing outputs to debug file
            logMessage = "DAC value to Null out the External I offset in Fine Mode: IOffExtOutCm[1]: " + mCalArrayIOffExtOutCm[1].ToString();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, logMessage);
            logMessage = "DAC value to Null out the External Q offset in Fine Mode: QOffExtOutCm[1]: " + mCalArrayQOffExtOutCm[1].ToString() + "\n\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, logMessage);
            mDut.WriteLatch("BB: IQ_CM_DAC_FINE_ENABLE", 0);                   // switch off Fine Control            
            mDut.SetALCSpeedUp(false);
            MiscUtils.sleep(1000);                        // let level settle
            IncrementProgress();

            // An abort here sets DM:CORR:OPT back to RFO and restores the enable latch before
            // returning.
            if (this.AbortRequested)
            {
                mDut.WriteDevice("DM:CORR:OPT RFO");
                mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", iByteMax);
                Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Cancelled;
                ret = false;
                return ret;
            }
            else
            {

                logMessage = "*************** IQ Offset Course Control mode calibration ***************\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMessage);
                iqIOffMinimizeOffsetIterationObj.MeasValue = Convert.ToDouble(0);
                ret = IterationRoutines.minimizeOffset(this.iqIOffMinimizeOffsetIterationObj, out numOuterIterations, out numInnerIterations) && ret;

                //; store result in IOffExtOutCm[0]
                mCalArrayIOffExtOutCm[0] = iqIOffMinimizeOffsetIterationObj.SettingValue;

                //; minimize BB: ADC_EXT_Q
                iqQOffMinimizeOffsetIterationObj.MeasValue = Convert.ToDouble(0);
                ret = IterationRoutines.minimizeOffset(this.iqQOffMinimizeOffsetIterationObj, out numOuterIterations, out numInnerIterations) && ret;

                //; store result in QOffExtOutCm[0]
                mCalArrayQOffExtOutCm[0] = iqQOffMinimizeOffsetIterationObj.SettingValue;

                // Cal Ibar offset                                                     
                iqIBarOffMinimizeOffsetIterationObj.MeasValue = Convert.ToDouble(0);
                ret = IterationRoutines.minimizeOffset(this.iqIBarOffMinimizeOffsetIterationObj, out numOuterIterations, out numInnerIterations) && ret;
                mCalArrayIOffExtOutCm[2] = iqIBarOffMinimizeOffsetIterationObj.SettingValue;
                // Cal Qbar offset
                iqQBarOffMinimizeOffsetIterationObj.MeasValue = Convert.ToDouble(0);
                ret = IterationRoutines.minimizeOffset(this.iqQBarOffMinimizeOffsetIterationObj, out numOuterIterations, out numInnerIterations) && ret;
                mCalArrayQOffExtOutCm[2] = iqQBarOffMinimizeOffsetIterationObj.SettingValue;

                logMessage = "DAC value to Null out the External I offset in Coarse Mode: IOffExtOutCm[0]: " + mCalArrayIOffExtOutCm[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, logMessage);
                logMessage = "DAC value to Null out the External Q offset in Coarse Mode: QOffExtOutCm[0]: " + mCalArrayQOffExtOutCm[0].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, logMessage);
                logMessage = "DAC value to Null out the External I Bar offset in Coarse Mode: IOffExtOutCm[2]: " + mCalArrayIOffExtOutCm[2].ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, logMessage);
                logMessage = "DAC value to Null out the External Q Bar offset in Coarse Mode: QOffExtOutCm[2]: " + mCalArrayQOffExtOutCm[2].ToString() + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, logMessage);
                logMessage = "************** IQ Full Scale Voltage Stimulus mode calibration ***************\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, logMessage);
                // saturate the BSAR                                              
                MxgUtilities.IqCirclePoint(mDut, 1, 100, 1);
                //; Determine target output level by measuring at SG mode of external output                 
                measVal = iqExtIAbusMeasObj.MakeMeas();
                this.iqGainMinimizeOffsetIterationObj.DesiredMeas = measVal;
                this.iqGainMinimizeOffsetIterationObj.MeasValue = Convert.ToDouble(0);
                ret = IterationRoutines.minimizeOffset(this.iqGainMinimizeOffsetIterationObj, out numOuterIterations, out numInnerIterations) && ret;
                measVal = iqGainMinimizeOffsetIterationObj.SettingValue;
                // The stored imbalance is the starting gain minus the gain the search settled on,
                // e.g. 0.8 − 0.7995 = 0.0005.
                mCalArrayGainImbExtOut[0] = iqAttenCalSetting - measVal;
                logMessage = "IQGainImbExtOut: " + mCalArrayGainImbExtOut[0];
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, logMessage);


                mDut.WriteDevice("DIAG:BBG:CAL:GAIN? RMSG");
                response = mDut.ReadDevice();
                // The RMS gain reply is parsed in the same culture-invariant way as the earlier
                // gain reply.
                double rmsGain = System.Convert.ToDouble(response, System.Globalization.CultureInfo.InvariantCulture);

                measVal = iqExtIAbusMeasObj.MakeMeas();
                // 2·√2/2 equals √2 ≈ 1.4142; with measVal 0.5 and rmsGain 1.0 this gives 1.4142 /
                // 0.5 ≈ 2.83. The value is only logged here.
                calArrayIqAttenMaxRange[0] = (2 * Math.Sqrt(2) / 2) / (measVal / rmsGain);
                logMessage = "calArrayIQAttenMaxRange: " + calArrayIqAttenMaxRange[0] + "\n\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ALL, logMessage);
                IncrementProgress();
                // This is the same early return as the first abort check. The correction option
                // and enable latch are put back first.
                if (AbortRequested)
                {
                    mDut.WriteDevice("DM:CORR:OPT RFO");
                    mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", iByteMax);
                    Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Cancelled;
                    ret = false;
                    return ret;
                }
                // On the normal path the same restore happens as on the abort paths: correction
                // option RFO and the saved enable state.
                mDut.WriteDevice("DM:CORR:OPT RFO");
                mDut.WriteLatch("BB: IQ_EXT_OUT_ENABLE", iByteMax);
                // Set Function complete Status
                if (MxgCalUtils.checkInstErrors(mDut))
                {
                    ret = false;
                }
                // AbortRequested is checked again because it can become set after the last abort
                // check; an abort at this point blocks the commit.
                if (ret && !AbortRequested)
                {
                    //Update calibration settings
                    calExternIqOutputFlag = true;
                    // These three calls write the offset and gain-imbalance arrays filled above to
                    // the instrument. calExternIqOutputFlag is set only on this branch, having
                    // been cleared at the start.
                    this.CommitModifiedArrayToDut(true, "BB: IQ I OFFSET EXT OUT CM");
                    this.CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET EXT OUT CM");
                    this.CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB EXT OUT");
                }
                // Outcome trace 
                if (AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "External Output Calibration: calIqExternalOutputs() --> ABORTED");
                    Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Cancelled;
                    ret = false;
                }
                else if (ret)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "External Output Calibration: calIqExternalOutputs() --> PASSED");
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "External Output Calibration: calIqExternalOutputs() --> FAILED");
                }
                IncrementProgress();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "***********************************************************************");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "* IQ External Oupput Calibration: CalIqExternalOutputs() -> Complete  *");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "***********************************************************************");
                // Returns true only when the initial and final error checks passed, every
                // minimizeOffset run succeeded and no abort was seen.
                return ret;
            }
        }
        #endregion
    }
}
