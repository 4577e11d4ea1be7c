/*
 * Runs an IQ calibration on the instrument through text commands written to and read back from
 * mDut. UserRun requires the optimized RF path to be "RFO", derives bbOptionPresent from the
 * option string, and then branches on the instrument's reported IQ cal type: DC, USER or FULL. The
 * DC path goes through IqCalDc, which saves instrument settings, runs CalIqRfOutput at the current
 * frequency, keeps the calibrated baseband values, and restores the rest. Status and mDCBbgState
 * are shared across calls: IqCalDc sets both, and UserCleanup reads both to decide what to stop,
 * reset and report.
 */
using Agilent.TMFramework.ComponentModel;
using System;
using System.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel.Common;
using System.Collections.Generic;
using Agilent.Apa.Math;
using System.Globalization;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// This is the main body of IQ Calibration as defined in the ACE test
    /// </summary>
    public partial class IqCal : MxgAdjustmentBase
    {
        #region private variables
        #endregion

        //***************************************************************************
        /// <summary>
        /// Description:</br>
        /// Process IQ Calibration
        /// </summary>
        /// <returns>
        /// PrimaryOutcome.Pass        All Go
        /// PrimaryOutcome.Fail        Not able to process IQ Cal
        /// </returns>
        //***************************************************************************
        #region override base Run
        override public PrimaryOutcome UserRun(object[] vars)
        {
            // rc carries the success of whichever cal branch runs. It stays true when the DC
            // branch skips calibration, so those skip cases finish as Pass.
            bool rc = true;
            // The USER and FULL branches use this as the output level at 1000 MHz.
            double amplitude = -30;
            double startCalFreq;
            double stopCalFreq;
            CalIqTypeEnum calIqType;

            bool digiMod = false;
            bool pulsed = false;
            bool amMod = false;
            bool fmMod = false;
            bool bbOptionPresent = false;
            string response = "";
            string calTypeResponse = "";
            string optionString = "";

            // Assumption is the starting outcome. Every failure, abort and unknown-type path below
            // overwrites it before returning.
            Status = PrimaryOutcome.Assumption;

            //Start cal only if rfo path is set.
            mDut.WriteDevice(":DM:CORR:OPT?");
            response = mDut.ReadDevice();
            // This check runs before the cal type is read, so a missing "RFO" path stops DC, USER
            // and FULL calibration alike.
            if (!response.Contains("RFO"))
            {
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure','Optimized RF Path MUST be set for RFO'");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "Optimized RF Path MUST be set for RFO for DC IQ cal to work.");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "DC IQ Cal --> Not Completed");
                rc = false;
                Status = PrimaryOutcome.Fail;
                return Status;
            }

            optionString = mDut.GetOptionString();
            // Each option code is a substring test on the whole option string. Any one of the four
            // codes makes bbOptionPresent true.
            digiMod = optionString.Contains("657");
            pulsed = optionString.Contains("656");
            amMod = optionString.Contains("655");
            fmMod = optionString.Contains("653");
            if (amMod || fmMod || pulsed || digiMod)
            {
                bbOptionPresent = true;
            }
            else
            {
                bbOptionPresent = false;
            }

            mDut.WriteDevice("CAL:IQ:TYPE?");
            calTypeResponse = mDut.ReadDevice();
            if (calTypeResponse.Contains("DC"))
            {
                calIqType = CalIqTypeEnum.CALIQTYPE_DC;
                mDut.WriteDevice(":OUTPUT:MOD?");
                response = mDut.ReadDevice();
                // The modulation-output query, the DM state query and the optimized-path query
                // must each report the expected value before IqCalDc runs. Any miss only logs a
                // message and leaves rc true.
                if (response.Contains("1"))
                {
                    mDut.WriteDevice(":DM:STATE?");
                    response = mDut.ReadDevice();
                    if (response.Contains("1"))
                    {
                        mDut.WriteDevice(":DM:CORR:OPT?");
                        response = mDut.ReadDevice();
                        if (response.Contains("RFO"))
                        {
                            startCalFreq = mDut.Frequency_MHz;
                            amplitude = mDut.Amplitude_dBm;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "DC IQ Cal --> Start");
                            rc = IqCalDc(bbOptionPresent);
                            //if IQ Cal failed, REFRESH/Write it into ESG.
                            //The reason for this is that IqCalDc() does not always WriteCal
                            //when it fails. At one point in the process, it calculates true/false for success
                            //but before that point it writes cal before it fails.
                            if (rc == false)
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "REFRESHing the calibration arrays from RAM to FW.");
                                mDut.WriteDevice("SERV:PROD:CAL:REFR");
                                // IqCalDc sets Status to Aborted itself when the IQ source is
                                // external. That is how this check tells an abort apart from a
                                // plain failure.
                                if (Status == PrimaryOutcome.Aborted)
                                {
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "DC IQ Cal --> ABORTED");
                                }
                                else
                                {
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "DC IQ Cal --> FAILED");
                                }
                            }
                            else
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "DC IQ Cal --> PASSED");
                            }

                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "DC IQ Cal --> End");
                        }
                        else
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "Optimized Path not RF Output.");
                            rc = true;
                        }
                    }
                    else
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "\n--> IQ System not active.  No IQ Adjustments will be performed. <<--\n");
                        rc = true;
                    }
                }
                else
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "Modulation State is OFF.");
                    rc = true;
                }
            }
            else if (calTypeResponse.Contains("USER"))
            {
                calIqType = CalIqTypeEnum.CALIQTYPE_USER;
                // The instrument is brought to a known state first: either a power-on preset or a
                // reset, chosen by rebootFlag. It then waits for operation complete, pauses 2 s,
                // logs any instrument errors and clears the queue, so the errors found later come
                // only from the calibration.
                if (rebootFlag)
                    mDut.PowerOnPreset();
                else
                    mDut.Reset();
                mDut.OperationComplete();
                MiscUtils.sleep(2000);
                MxgCalUtils.checkInstErrors(mDut);
                mDut.ClearErrorQueue();

                startCalFreq = 0.1;
                stopCalFreq = mDut.MaxFrequency_MHz;

                // The 1000 MHz carrier uses the -30 dBm set at the top of UserRun, with RF output
                // and digital modulation turned on.
                mDut.Frequency_MHz = 1000.0;
                mDut.Amplitude_dBm = amplitude;
                mDut.RFState = true;
                mDut.DigModState = true;

                // The abort check sits after the preset and setup. An abort requested during that
                // time stops the run before IqCalUser starts.
                if (AbortRequested)
                {
                    Status = PrimaryOutcome.Aborted;
                    rc = false;
                    return Status;
                }

                rc = IqCalUser(bbOptionPresent);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "User IQ Cal");
            }
            else if (calTypeResponse.Contains("FULL"))
            {
                // The FULL branch first sizes the progress bar from the "BB: RF FREQ INDEX" cal
                // array, before any reset is done.
                mCalArrayFreqIndex = GetCalArrayForRead("BB: RF FREQ INDEX");

                mTestFreqs = 0;
                for (int i = 0; i < mCalArrayFreqIndex.Count; i++)
                {
                    // Each index entry is divided by 1000 so it can be compared with
                    // MaxFrequency_MHz. An entry is counted only if it is not the first, is within
                    // that limit, and differs from the entry before it. For example, [100000,
                    // 100000, 500000, 3000000, 3000000] with a 6000 MHz maximum counts only 500
                    // and 3000, giving mTestFreqs = 2.
                    startCalFreq = mCalArrayFreqIndex[i] / 1000;
                    if ((i > 0) && (startCalFreq <= mDut.MaxFrequency_MHz) && (mCalArrayFreqIndex[i] != mCalArrayFreqIndex[i - 1]))
                    {
                        mTestFreqs++;
                    }
                }
                // The progress total is the counted frequencies plus 19. With the example above
                // that is 2 + 19 = 21 steps.
                SetProgressBarTotalSteps(mTestFreqs + 19);

                calIqType = CalIqTypeEnum.CALIQTYPE_FULL;

                if (AbortRequested)
                {
                    Status = PrimaryOutcome.Aborted;
                    rc = false;
                    return Status;
                }
                if (rebootFlag)
                    mDut.PowerOnPreset();
                else
                    mDut.Reset();
                mDut.OperationComplete();
                MiscUtils.sleep(2000);
                MxgCalUtils.checkInstErrors(mDut);
                mDut.ClearErrorQueue();

                startCalFreq = 0.1;
                stopCalFreq = mDut.MaxFrequency_MHz;

                mDut.Frequency_MHz = 1000.0;
                mDut.Amplitude_dBm = amplitude;
                mDut.RFState = true;
                mDut.DigModState = true;

                if (AbortRequested)
                {
                    Status = PrimaryOutcome.Aborted;
                    rc = false;
                }
                else
                {
                    rc = IqCalFull(bbOptionPresent);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "FULL IQ Cal");
                }
            }
            else
            {
                // An unrecognized cal type returns NotTestedYet. UserCleanup's default case still
                // reports that outcome as an IQ calibration failure.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, "IQ Calibration Type not found");
                Status = PrimaryOutcome.NotTestedYet;
                return Status;
            }

            // This abort check runs after every branch. It returns Aborted even when the branch
            // itself succeeded, and the abort is reported to the instrument error log.
            if (AbortRequested)
            {
                Status = PrimaryOutcome.Aborted;
                response = "An ABORT has been requested.  Do not modify any of the Calibration \n";
                response += "Arrays not previously completed. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, response);
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure',' ABORT Requested'");
                return Status;
            }

            if (rc)
            {
                Status = PrimaryOutcome.Pass;
            }
            else
            {
                // A failure that is not an abort becomes Assumption and sends a failure report
                // here. UserCleanup's default case then sends its own failure report as well.
                if (Status != PrimaryOutcome.Aborted)
                {
                    Status = PrimaryOutcome.Assumption;
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure'");
                }
            }

            return (Status);
        }
        #endregion

        //*******************************************************************************************
        /// <summary> 
        /// <para>
        /// Description: </br>
        /// This is a part of Decorator pattern uses in CalTest for various Calibration measurements.
        /// This method resets the settings used in the UserPreRun of IQ Calibration test.
        /// </para>
        /// </summary> 
        //*******************************************************************************************
        override protected void UserCleanup()
        {
            string strval = "";

            // For a DC cal, the base cleanup is skipped. Only USER and FULL runs hand back to
            // base.UserCleanup.
            mDut.WriteDevice("CAL:IQ:TYPE?");
            strval = mDut.ReadDevice();
            if (!strval.Contains("DC"))
            {    // save back the state only on USER or Full, not DC
                base.UserCleanup();
            }

            mDut.OperationComplete();
            // mDCBbgState was set by IqCalDc when a radio type other than "*NONE*" was active. In
            // that case the same firmware test number used to start the generator is sent again,
            // here with the stop arguments.
            if (mDCBbgState)
                mDut.WriteDevice("DIAG:FMWR:TEST 3203, 1, 0, \"\"");  // stop baseband generator

            mDut.WriteDevice("CAL:IQ:TYPE?");
            strval = mDut.ReadDevice();
            if (!strval.Contains("DC"))
                // On USER or FULL cal, reset the latches that were setup
                // somewhat like a Power-On/Preset
            {
                // For USER and FULL, this resets the instrument, writes "RF: RF BANDCROSS", then
                // refreshes and flushes the calibration data. Refresh and flush come after the
                // write, so that value is included.
                mDut.Reset();
                mDut.WriteCal("RF: RF BANDCROSS", 2, 5000);
                mDut.RefreshCals();
                mDut.FlushCal();
            }

            CalibrationEnd();

            // Pass and ConditionalPass report nothing. Aborted reports a cal-aborted error. Every
            // other outcome, including Assumption and NotTestedYet, reports an IQ failure.
            switch (Status)
            {
                case PrimaryOutcome.Pass:
                case PrimaryOutcome.ConditionalPass:
                    break;
                case PrimaryOutcome.Aborted:
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                    break;
                default:
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure','IQ Calibration --> FAILED'");
                    break;

            }
        }//end of UserCleanup()

        /// <summary>
        /// Description:
        /// Perform the actions associated with doing a IQ Calibration 
        /// for DC Coupled instruments
        /// </summary>
        /// <returns>
        /// true --> completed successfully
        /// false --> failed
        /// </returns>
        private bool IqCalDc(bool bbOptionPresent)
        {
            // The flag is cleared at the start so UserCleanup does not act on a value left over
            // from an earlier run.
            mDCBbgState = false;
            CalIqTypeEnum calType;
            bool rfState = false;
            bool cal_ok = false;
            string pulseOption = "UNU";
            string narrowPulseOption = "UNW";
            string pulseState = "";
            string amState = "";
            string fmState = "";
            string pmState = "";
            string iqSource = "";
            string analogModOption = "UNT";
            string radioType = "*NONE*";
            string priorAtten = "";
            string priorAttenAuto = "";
            string priorFreqOffset = "";
            string message = "";
            string ratioString = "";
            // digModState stays 0 throughout, so every "BB: IQ_EXT_IN_ENABLE" write in this method
            // writes 0.
            int digModState = 0;
            int alcOpenLoop = 0;
            int alcModOffset = 0;
            int filSel = 0;
            double origAmplitude = 0.0;
            double latchValue;
            double amplitude = -120;
            double freq = 100000.0;
            double maxFreq = 6.0e9;
            double ratio = 0.0;
            double ratio_factor = 1.0;
            double quadDac_o = 0.0;
            double spit_I_offset_o = 0.0;
            double spit_Q_offset_o = 0.0;
            double iGainDac_o = 0.0;
            double qGainDac_o = 0.0;

            calType = CalIqTypeEnum.CALIQTYPE_DC;

            mDut.WriteDevice(":DM:SOURCE?");
            iqSource = mDut.ReadDevice();
            // External IQ data stops the DC cal before any setting is changed. The error report is
            // sent with the error queue switched to PRIMARY, and the queue is switched back to
            // ALTERNATE afterward.
            if (iqSource.Contains("EXT"))
            {
                message = " IQ Source set to External --> Can NOT run DC IQ Cal using External IQ -->> IQ Cal ABORTED.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, message);
                mDut.WriteDevice("SYST:ERROR:QUEUE PRIMARY");
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure','DCIQ Cal not valid when using External IQ Data -->> IQ Cal ABORTED'");
                Status = PrimaryOutcome.Aborted;
                mDut.WriteDevice("SYST:ERROR:QUEUE ALTERNATE");
                return false;
            }

            // Four steps, matching the four IncrementProgress calls that follow.
            SetProgressBarTotalSteps(4);

            // Pulse, AM, FM and PM are queried only when their option is installed, and switched
            // off only if they are not "0". If an option is missing, its saved state stays "" and
            // the restore block below leaves it alone.
            if (mDut.OptionPresent(pulseOption) || mDut.OptionPresent(narrowPulseOption))
            {
                mDut.WriteDevice(":SOURCE:PULM:STATE?");
                pulseState = mDut.ReadDevice();
                if (pulseState != "0")
                    mDut.WriteDevice(":SOURCE:PULM:STATE 0");
            }

            if (mDut.OptionPresent(analogModOption))
            {
                mDut.WriteDevice(":SOURCE:AM:STATE?");
                amState = mDut.ReadDevice();
                if (amState != "0")
                    mDut.WriteDevice(":SOURCE:AM:STATE 0");

                mDut.WriteDevice(":SOURCE:FM:STATE?");
                fmState = mDut.ReadDevice();
                if (fmState != "0")
                    mDut.WriteDevice(":SOURCE:FM:STATE 0");

                mDut.WriteDevice(":SOURCE:PM:STATE?");
                pmState = mDut.ReadDevice();
                if (pmState != "0")
                    mDut.WriteDevice(":SOURCE:PM:STATE 0");
            }

            mDut.WriteDevice(":RAD:CURR:TYPE?");
            radioType = mDut.ReadDevice();
            // Any radio type other than "*NONE*" counts as an active baseband generator. That
            // choice selects which IQ source handling follows and whether attenuation is saved and
            // restored.
            if (!radioType.Contains("*NONE*"))
            {
                mDCBbgState = true;
            }

            // The IQ source is queried again here, and this second reading drives the latch setup
            // below.
            mDut.WriteDevice(":DM:SOURCE?");
            iqSource = mDut.ReadDevice();

            if (mDCBbgState)
            {
                if (iqSource.Contains("INT"))
                {
                }
                else if (iqSource.Contains("SUM"))
                {
                    mDut.WriteLatch("BB: IQ_EXT_IN_ENABLE", digModState);
                }
                else if (iqSource.Contains("EXT"))
                {
                    mDut.WriteDevice(":DM:SOURCE SUM");
                    mDut.WriteLatch("BB: IQ_EXT_IN_ENABLE", digModState);
                }
            }
            else
            {
                if (iqSource.Contains("INT"))
                {
                    message = "ARB System not active with Internal Modulation Source.";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, message);
                }
                else if (iqSource.Contains("SUM"))
                {
                    message = "ARB System not active with Sum Modulation Source.";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NormalVerbosity, message);
                }
                else if (iqSource.Contains("EXT"))
                {
                    // With no active generator and an external source, the ARB modulation disable
                    // latch is cleared and the external input latch is written.
                    mDut.WriteLatch("BB: IQ_ARB_MOD_DISABLE", 0);
                    mDut.WriteLatch("BB: IQ_EXT_IN_ENABLE", digModState);
                }
            }

            // The alcModOffset value is read but never written back. Only alcOpenLoop and filSel
            // are restored later.
            latchValue = mDut.ReadLatch("RF: ALC_MOD_OFFSET_DAC");
            alcModOffset = System.Convert.ToInt32(latchValue);
            // ALC open loop is saved before being forced to 1 for the cal. It is written back
            // after CalIqRfOutput.
            latchValue = mDut.ReadLatch("RF: ALC_OPEN_LOOP_H");
            alcOpenLoop = System.Convert.ToInt32(latchValue);

            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);

            latchValue = mDut.ReadLatch("BB: FILTER_SELECT");
            filSel = System.Convert.ToInt32(latchValue);

            // RF state and amplitude are saved, then RF is switched off and the level set to -120
            // dBm. Both are restored near the end of the method.
            rfState = mDut.RFState;
            mDut.RFState = false;

            mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);
            mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1); 

            origAmplitude = mDut.Amplitude_dBm;
            mDut.Amplitude_dBm = amplitude;

            if (mDCBbgState)
            {
                // Attenuation auto mode and value are read as raw response strings. They are later
                // written back by appending them to the set commands.
                mDut.WriteDevice(":RADIO:CURR:IQ:MOD:ATTEN:AUTO?");
                priorAttenAuto = mDut.ReadDevice();

                mDut.WriteDevice(":RADIO:CURR:IQ:MOD:ATTEN?");
                priorAtten = mDut.ReadDevice();
                mDut.WriteDevice(":DIAG:FMWR:TEST 3203,0,0");

                mDut.WriteDevice(":RADIO:CURR:BAS:FREQ:OFFS?");
                priorFreqOffset = mDut.ReadDevice();
            }

            //save the I/Q gain
            iGainDac_o = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
            qGainDac_o = mDut.ReadLatch("BB: IQ_Q_GAIN_DAC");

            //the DC is set with the bias to 0
            mDut.WriteDevice("CAL:IQ:BIAS ON");
            mDut.WriteLatch("BB: IQ_I_GAIN_DAC", iGainDac_o);
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", qGainDac_o);

            // Frequency_MHz is converted to Hz, and the same value is used as both start and stop,
            // so CalIqRfOutput covers one frequency. At 1000 MHz, freq and maxFreq are both 1.0e9,
            // replacing the 100000.0 and 6.0e9 defaults.
            double cof = mDut.Frequency_MHz * 1e6;
            freq = cof;
            maxFreq = cof;

            // All modulation descriptors are disabled during the cal and enabled again after the
            // restores.
            mDut.WriteDevice(":RAD:CURR:MDES:ALL:ENAB OFF");

            IncrementProgress();

            // cal_ok holds CalIqRfOutput's result. Only an abort or instrument errors below can
            // turn it to false.
            cal_ok = CalIqRfOutput(calType, freq, maxFreq, ratio_factor);

            IncrementProgress();

            mDut.WriteDevice("DIAG:BBG:CAL:GAIN? RATIO");
            ratioString = mDut.ReadDevice();
            // The gain ratio is parsed with the invariant culture, and the same culture formats it
            // when it is sent back. This keeps the decimal point independent of the machine's
            // locale.
            ratio = System.Convert.ToDouble(ratioString, CultureInfo.InvariantCulture);

            // The quadrature DAC and the two offset DACs are read right after calibration. They
            // are written back after the restores so the calibrated values are what the latches
            // hold at the end.
            quadDac_o = mDut.ReadLatch("BB: QUAD_DAC");
            spit_I_offset_o = mDut.ReadLatch("BB: SPIT_I_OFFSET_DAC");
            spit_Q_offset_o = mDut.ReadLatch("BB: SPIT_Q_OFFSET_DAC");

            //restore the options
            if (pulseState.Contains("1"))
            {
                mDut.WriteDevice(":SOURCE:PULM:STATE 1");
            }
            if (amState.Contains("1"))
            {
                mDut.WriteDevice(":SOURCE:AM:STATE 1");
            }
            if (fmState.Contains("1"))
            {
                mDut.WriteDevice(":SOURCE:FM:STATE 1");
            }
            if (pmState.Contains("1"))
            {
                mDut.WriteDevice(":SOURCE:PM:STATE 1");
            }
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", alcOpenLoop);
            mDut.WriteLatch("BB: FILTER_SELECT", filSel);
            mDut.WriteLatch("BB: IQ_EXT_IN_ENABLE", digModState);

            mDut.WriteDevice("CAL:IQ:BIAS OFF");

            if (mDCBbgState)
            {
                mDut.WriteDevice(":RADIO:CURR:IQ:MOD:ATTEN " + priorAtten);
                mDut.WriteDevice(":RADIO:CURR:IQ:MOD:ATTEN:AUTO " + priorAttenAuto);
            }

            mDut.Amplitude_dBm = origAmplitude;
            mDut.RFState = rfState;

            mDut.WriteLatch("BB: IQ_I_GAIN_DAC", iGainDac_o);
            mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", qGainDac_o);
            ratioString = System.Convert.ToString(ratio, CultureInfo.InvariantCulture);
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, " + ratioString);
            mDut.WriteLatch("BB: QUAD_DAC", quadDac_o);
            mDut.WriteLatch("BB: SPIT_I_OFFSET_DAC", spit_I_offset_o);
            mDut.WriteLatch("BB: SPIT_Q_OFFSET_DAC", spit_Q_offset_o);

            IncrementProgress();

            mDut.WriteDevice(":RAD:CURR:MDES:ALL:ENAB ON");

            IncrementProgress();

            // An abort returns false before the instrument error check.
            if (AbortRequested)
            {
                cal_ok = false;
                return cal_ok;
            }

            // If checkInstErrors returns true, the result becomes false. Otherwise CalIqRfOutput's
            // result is kept.
            cal_ok = MxgCalUtils.checkInstErrors(mDut) ? false : cal_ok;

            return cal_ok;
        }
    }
}
