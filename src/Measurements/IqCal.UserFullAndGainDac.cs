using System;

using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone.CF;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    public partial class IqCal : MxgAdjustmentBase
    {

		/// <summary>
		/// Performs the IQ Calibration procedure.
		/// </summary>
        private bool IqCalUser(bool bbOptionPresent)
        {
            bool passed = true;
            bool flagFullCalPerformed = false;
            bool bypassFlatnessCal = false;
            double scaleFactor = 1.0;
            double testAmpl = -120.0;
            double indexFreq = 0.0;
            double minFreq = 5.0e6;
            double maxFreq = 6.0e9;
            double testFreq = 500.0e6;
            double set_dc_bias = 99.99;
            int hwID = 0;
            string str_freq = "";
            string outcome = "";
            string summaryLine = "";
            string hwIdStr = "";

            //Determine if this unit can cal all test points [MINimum, MAXimum] or only a subset
            mDut.WriteDevice("CAL:IQ:STAR?");
            str_freq = mDut.ReadDevice();
            // The reply is parsed with the invariant culture so a decimal point is read the same
            // whatever the controller's regional settings are.
            minFreq = Convert.ToDouble(str_freq, System.Globalization.CultureInfo.InvariantCulture);

            mDut.WriteDevice("CAL:IQ:STOP?");
            str_freq = mDut.ReadDevice();
            maxFreq = Convert.ToDouble(str_freq, System.Globalization.CultureInfo.InvariantCulture);

            //This unit can cal all test points
            if (minFreq == maxFreq)
            {
                bypassFlatnessCal = true;
            }

            mCalArrayFreqIndex = GetCalArrayForRead("BB: RF FREQ INDEX");

            // Each index entry is scaled by 1000 so it can be compared with minFreq and maxFreq;
            // both ends of the range are inclusive.
            for (int i = 0; i < mCalArrayFreqIndex.Count; i++)
            {
                indexFreq = mCalArrayFreqIndex[i] * 1.0e3;

                if (indexFreq >= minFreq && indexFreq <= maxFreq)
                {
                    ++mTestFreqs;
                }
            }

            // The progress bar gets one step per in-range test frequency plus seven more. For
            // example, 40 in-range frequencies give 47 total steps.
            SetProgressBarTotalSteps(mTestFreqs + 7);

            CalIqTypeEnum calType = CalIqTypeEnum.CALIQTYPE_USER;
            mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS 0");

            // Setup I and Q DC Bias to proper settings
            MxgUtilities.iqDcBiasSetup(mDut, true, set_dc_bias);

            //Turn off ALC - prior to setting any RF parameters
            mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);     //Keeps the RF output switch in the 'off' or 'load terminated' state
            // The ALC stays off and pulse modulation is switched to internal leveling before any
            // RF parameter is set. Amplitude and open-loop are written only after that.
            mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1); //Chooses internal leveling instead of pulse modulation (Pulse modulator still depends on the), which also puts the pulse modulator in standby

            mDut.Amplitude_dBm = testAmpl;
            // Open loop lets the measured power and the DAC setting used to compute corrections
            // reflect the path without leveling feedback. It is switched back at the end of each
            // method.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);  //open loop for the SA to read the correct power and the proper DAC setting for calculating the corrections

            // An abort re-enables the ALC and cleans up the DC bias before returning, as the end of
            // the method does.
            if (AbortRequested)
            {
                mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);  //re-enable auto leveling
                MxgUtilities.iqDcBiasCleanup(mDut, true);
                passed = false;
                return passed;
            }
            else
            {
                // Perform only these calibrations when pulse modulaion and RF Path are not on (untested)
                if (!(AbortRequested))
                {
                    DateTime beforeBlockCalTime = DateTime.Now;
                    calRFOutputFlag = CalIqRfOutput(calType, minFreq, maxFreq, scaleFactor);
                    DateTime afterBlockCalTime = DateTime.Now;
                    TimeSpan elapsedSpan = afterBlockCalTime - beforeBlockCalTime;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, string.Format("calIqRfOutput(...) took {0} Sec\n\n", elapsedSpan.TotalSeconds));
                }

                // Code added for DO-142591 (scribe) remove the apply IQ corrections flatness
                // Cal if S22xA or S24xA conneted. Flatness block caused issues in production with ESG4000B and
                // ESG4400B - vector modulation production had 100% failure when S22xA/S24xA connected.
                if (!bypassFlatnessCal)
                {
                    //Do not use the flatness correction code if we cannot apply it to all test frequencies
                    if (AbortRequested)
                    {
                        mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);  //re-enable auto leveling
                        MxgUtilities.iqDcBiasCleanup(mDut, true);
                        passed = false;
                        return passed;
                    }
                    // flagFullCalPerformed is never set in this method, so this test depends only
                    // on passed.
                    if (passed && !flagFullCalPerformed)
                    {
                        DateTime beforeBlockCalTime = DateTime.Now;
                        hwIdStr = mDut.ModuleHwid(MxgBoardNameEnum.RfBoard);
                        // The RF board hardware ID selects the calibration variant. ID 1 uses the
                        // _BroadcomMod routines and any other ID uses the standard ones. A
                        // non-numeric reply throws here.
                        hwID = Convert.ToInt32(hwIdStr);

                        if (hwID != 1)
                        {
                            calExternIqInputFlag = CalIqExternalInputs(testFreq, scaleFactor);
                        }
                        else //ICS4000B
                        {
                            calExternIqInputFlag = CalIqExternalInputs_BroadcomMod(testFreq, scaleFactor);
                        }
                        DateTime afterBlockCalTime = DateTime.Now;
                        TimeSpan elapsedSpan = afterBlockCalTime - beforeBlockCalTime;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                                    string.Format("calExternalInputs(...) took {0} Sec\n\n",
                                                                    elapsedSpan.TotalSeconds));
                    }
                    if (AbortRequested)
                    {
                        mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);  //re-enable auto leveling
                        MxgUtilities.iqDcBiasCleanup(mDut, true);
                        passed = false;
                        return passed;
                    }
                    // Perform Short-Circuit i/q output baseband filtering and 
                    // IF/RF flatness calibration and Impairment Scaling on options with vector modulation only. 
                    // BBG accessory adds vector modulation output, but option 403 alone supports vector modulation
                    // from a baseband generator calibrated in a previous step.
                    if ((passed && !flagFullCalPerformed) && bbOptionPresent)
                    {
                        DateTime beforeBlockCalTime = DateTime.Now;
                        hwIdStr = mDut.ModuleHwid(MxgBoardNameEnum.RfBoard);
                        hwID = Convert.ToInt32(hwIdStr);

                        if (hwID != 1)
                        {
                            calExternIqOutputFlag = CalIqExternalOutputs();
                        }
                        else // ICS4000B
                        {
                            calExternIqOutputFlag = CalIqExternalOutputs_BroadcomMod();
                        }
                        DateTime afterBlockCalTime = DateTime.Now;
                        TimeSpan elapsedSpan = afterBlockCalTime - beforeBlockCalTime;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                                    string.Format("calExternalOutputs() took {0} Sec\n\n",
                                                                    elapsedSpan.TotalSeconds));
                    }
                    else
                    {
                        calExternIqOutputFlag = true;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                    string.Format("\n NO BBG Option -> Skip IQ External Ouput Correction \n"));
                    }

                    // Summary Results
                    if (calRFOutputFlag && calExternIqInputFlag && calExternIqOutputFlag)
                    {
                        // The overall result needs every step flag true and must not override an
                        // earlier failure held in passed.
                        passed = true && passed;    // For this case, passed depends upon flag
                    }
                    else
                    {
                        passed = false;
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "\n--------------------------------");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "    User IQ Cal Summary Results");
                    if (calRFOutputFlag) outcome = "PASS"; else outcome = "FAIL";
                    summaryLine = "IQ RF Output Cal:          " + outcome;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                    if (calExternIqInputFlag) outcome = "PASS"; else outcome = "FAIL";
                    summaryLine = "External IQ Input Cal:     " + outcome;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                    if (calExternIqOutputFlag) outcome = "PASS"; else outcome = "FAIL";
                    if (bbOptionPresent)
                    {
                        summaryLine = "External IQ Output Cal:    " + outcome;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "--------------------------------");
                }
                // Summary Results: If only calibrating RF Path
                else
                {
                    if (calRFOutputFlag)
                    {
                        passed = true && passed;    // For this case, passed depends upon flag
                    }
                    else
                    {
                        passed = false;
                    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "\n--------------------------------");
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "    User IQ Cal Summary Results");
                    if (calRFOutputFlag) outcome = "PASS"; else outcome = "FAIL";
                    summaryLine = "IQ RF Output Cal:          " + outcome;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                }
                // This runs on both branches so the unit is returned to auto leveling with its DC
                // bias cleaned up before the result is returned.
                mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);  //re-enable auto leveling
                MxgUtilities.iqDcBiasCleanup(mDut, true);
                // End of else if not (AbortRequested)
                return passed;
            }
        }

		/// <summary>
		/// Performs the IQ Calibration procedure.
		/// </summary>
		private bool IqCalFull(bool bbOptionPresent)
		{
			// The full cal runs its steps in this order: gain DAC linearity, RF output, external
			// inputs, external outputs, then impairment scaling. Each step is skipped once an
			// abort is seen.
			CalIqTypeEnum calType = CalIqTypeEnum.CALIQTYPE_FULL;
			bool flag = true;
			double scaleFactor = 1.0;
            // Used as a percentage in CalIqGainDacCorr. 99.99 / 100 gives a factor of 0.9999 on
            // the expected full-scale level.
            double runtimeScaling = 99.99;
            double set_dc_bias;
			double minFreq = 5.0e6;
			double maxFreq = 6.0e9;
			double testFreq = 500.0e6;
			double testAmpl = -120.0;
            int hwID = 0;
            string summaryLine = "";
            string outcome = "";
            string hwIdStr = "";

            //Disable digital output, LF output has difference source, ALWAYS keep LF enabled during IQ cal
            mDut.DigModState = false;

            //Ensure proper DC bias settings prior to the GainDac Cal
            mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS 0"); //Per new spec in CA set the attribute "offs" to 0.  "off" is not recognized by PMF - its our DT
            set_dc_bias = 99.99;
            // DC bias is set before the gain DAC cal so its full-scale measurement includes the IQ
            // offsets.
            MxgUtilities.iqDcBiasSetup(mDut, true, set_dc_bias);

			//Turn off ALC - prior to setting any RF parameters
            mDut.RFState = false;
			mDut.WriteLatch("RF: ALC_RF_OFF_L", 1);        //Keeps the RF output switch in the 'off' or 'load terminated' state
            mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);    //Chooses internal leveling instead of pulse modulation (Pulse modulator still depends on the), which also puts the pulse modulator in standby

            mDut.Amplitude_dBm = testAmpl;
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 1);     //open loop for the SA to read the correct power and the proper DAC setting for calculating the corrections

            // No need to Cal if BBG OPT 403 not installed. BBG accessory requires OPT 403, so if BBG accessory
            // installed, this opt 403 or equivaelent will also be present
            if (!(AbortRequested) && (bbOptionPresent))
            {
                DateTime beforeBlockCalTime = DateTime.Now;
                calGainDacFlag = CalIqGainDacCorr(scaleFactor, runtimeScaling);
                DateTime afterBlockCalTime = DateTime.Now;
                TimeSpan elapsedSpan = afterBlockCalTime - beforeBlockCalTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                            string.Format("calIqGainDacCorr(....) took {0} Sec\n\n",
                                                                                        elapsedSpan.TotalSeconds));
            }
            else //No BB Gen -> Skip DAC Correction
            {
                calGainDacFlag = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                        string.Format("\n NO BBG Option -> Skip IQ Gain DAC Correction \n"));
            }

            // Perform only these calibrations when pulse modulaion and RF Path are not on (untested)
            if (!(AbortRequested))
            {
                // RF is turned on only after the gain DAC cal, which measures at baseband with RF
                // off. The upper limit comes from the unit's maximum frequency in Hz, not the 6
                // GHz default.
                mDut.RFState = true;
                maxFreq = mDut.MaxFrequency_MHz * 1.0e6;

                DateTime beforeBlockCalTime = DateTime.Now;
                calRFOutputFlag = CalIqRfOutput(calType, minFreq, maxFreq, scaleFactor);
                DateTime afterBlockCalTime = DateTime.Now;
                TimeSpan elapsedSpan = afterBlockCalTime - beforeBlockCalTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                            string.Format("calIqRfOutput(...) took {0} Sec\n\n",
                                                                                        elapsedSpan.TotalSeconds));
            }
			if (!(AbortRequested))
			{
                DateTime beforeBlockCalTime = DateTime.Now;
                hwIdStr = mDut.ModuleHwid(MxgBoardNameEnum.RfBoard);
                hwID = Convert.ToInt32(hwIdStr);

                if (hwID != 1)
                {
                    calExternIqInputFlag = CalIqExternalInputs(testFreq, scaleFactor);
                }
                else //ICS4000B
                {
                    calExternIqInputFlag = CalIqExternalInputs_BroadcomMod(testFreq, scaleFactor);
                }
                DateTime afterBlockCalTime = DateTime.Now;
                TimeSpan elapsedSpan = afterBlockCalTime - beforeBlockCalTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                            string.Format("calExternalInputs(...) took {0} Sec\n\n",
                                                            elapsedSpan.TotalSeconds));
            }

            // Perform Short-Circuit i/q output baseband filtering and 
            //IF/RF flatness calibration andImpairment Scaling on options with vector modulation only. 
            // BBG accessory adds vector modulation output, but option 403 alone supports vector modulations from a baseband generator calibrated in a previous step.
            if (!(AbortRequested) && bbOptionPresent)
            {
                DateTime beforeBlockCalTime = DateTime.Now;
                hwIdStr = mDut.ModuleHwid(MxgBoardNameEnum.RfBoard);
                hwID = Convert.ToInt32(hwIdStr);

                if (hwID != 1)
                {
                    calExternIqOutputFlag = CalIqExternalOutputs();
                }
                else //ICS4000B
                {
                    calExternIqOutputFlag = CalIqExternalOutputs_BroadcomMod();
                }
                DateTime afterBlockCalTime = DateTime.Now;
                TimeSpan elapsedSpan = afterBlockCalTime - beforeBlockCalTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                            string.Format("calExternalOutputs() took {0} Sec\n\n",
                                                            elapsedSpan.TotalSeconds));
            }
            else
            {
                calExternIqOutputFlag = true;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                            string.Format("\n NO BBG Option -> Skip IQ External Ouput Correction \n"));
            }

            if (!(AbortRequested))
            {
                DateTime beforeBlockCalTime = DateTime.Now;
                hwIdStr = mDut.ModuleHwid(MxgBoardNameEnum.RfBoard);
                hwID = Convert.ToInt32(hwIdStr);

                if (hwID != 1)
                {
                    calImpairmentScaleFlag = CalIqImpairmentScaling();
                }
                else //ICS4000B
                {
                    calImpairmentScaleFlag = CalIqImpairmentScaling_BroadcomMod();
                }

                DateTime afterBlockCalTime = DateTime.Now;
                TimeSpan elapsedSpan = afterBlockCalTime - beforeBlockCalTime;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD,
                                                            string.Format("calIqImpairmentScaling() took {0} Sec\n\n",
                                                            elapsedSpan.TotalSeconds));
            }

            // Leveling and DC bias are restored before the abort check, so an aborted full cal
            // still leaves the unit in its normal state.
            mDut.WriteLatch("RF: ALC_OPEN_LOOP_H", 0);  //re-enable auto leveling

            MxgUtilities.iqDcBiasCleanup(mDut, true);

			// An abort reports Aborted and skips the summary, whatever the individual step flags
			// hold.
			if (AbortRequested)
			{
				Status = PrimaryOutcome.Aborted;
				flag = false;
				return flag;
			}
			else
			{
                if (calGainDacFlag && calRFOutputFlag && calExternIqInputFlag &&
                            calExternIqOutputFlag && calImpairmentScaleFlag)
				{
					flag = true;
				}
				else
				{
					flag = false;
				}
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "\n--------------------------------");
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "    IQ Cal Summary Results");
                if (calGainDacFlag) outcome = "PASS"; else outcome = "FAIL";
                summaryLine = "Gain DAC Cal:              " + outcome;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                if (calRFOutputFlag) outcome = "PASS"; else outcome = "FAIL";
                summaryLine = "IQ RF Output Cal:          " + outcome;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                if (calExternIqInputFlag) outcome = "PASS"; else outcome = "FAIL";
                summaryLine = "External IQ Input Cal:     " + outcome;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                if (calExternIqOutputFlag) outcome = "PASS"; else outcome = "FAIL";
                if (bbOptionPresent)
                {
                    summaryLine = "External IQ Output Cal:    " + outcome;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                }
                if (calImpairmentScaleFlag) outcome = "PASS"; else outcome = "FAIL";
                summaryLine = "IQ Impairment Scaling Cal: " + outcome;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, summaryLine);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "--------------------------------");
                // End of else if not AbortRequested
                return flag;
			}
		} // end of IqCalFull()


        private bool CalIqGainDacCorr(double scaleFactor, double runtimeScaling)
        {
            // defining variables
            bool rtnFlag = false;
            bool errorFound;

            // constants (converted to more intuitive units where necessary)
            double testFreq = 1.0e9;
            double dacInitValue = 0.0;
            double dacMin = 0.0;         // minimum code value used for linearity cal
            double dacMax = 1023.0;      // maximum code value used for linearity cal
            double dacOffset = 384.0;
            // At code 1023 the ideal gain is (1023 + 384) / 1407 = 1.0 exactly. At code 0 it is
            // 384 / 1407, about 0.273.
            double dacDivisor = 1407.0;  // DAC gain = (code + dacOffset) / dacDivisor

            double iqDeltaVernierMin = -10.0; // vernier params for ABUS
            double iqDeltaVernierMax = 10.0;  // vernier params for ABUS
            double iqDeltaVernierMasterGain = 1.0;
            // Each stored linearity ratio must lie in 0.96 to 1.04, where 1.0 means the DAC
            // exactly follows the ideal gain line.
            double measTol = 0.04;          // maximum allowable deviation of datapoints for GainDac corrections
            double tempAmplDiff = 1.4;      // calculated ampl difference between measurements
            double scaleDiff = 0.3; // acceptable range for amplitude difference between measurements

            double overallScaleFactor = 0;


            double measIntI = 0; // measured i value
            double measIntQ = 0; // measured q value
            double measAtCode = 0;

            // variables used internally for calculations

            int numMeasCycles = 1;
            int maxMeasCycles = 1;
            int numSamples = 1;
            int dataPoints = 1024;

            string message = "";

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "*         IQ Gain DAC Correction: CalIqGaainDacCorr() -> Begin        *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "***********************************************************************");

            calGainDacFlag = false;
            MeasTypeDeltaEnum measType = MeasTypeDeltaEnum.I;


            // This result is only a starting value; rtnFlag is set again from the second error
            // check after the sweep.
            errorFound = MxgCalUtils.checkInstErrors(mDut);

            if (!(errorFound))
                rtnFlag = true;     //No SCPI errors occured -> true
            else
                rtnFlag = false;

            // mDacCode supplies the x values for the graph, one entry per code, matched by index
            // to the linearity arrays.
            for (int i = 0; i < dataPoints; i++)
            {
                mDacCode.Add(i);
            }

            mDut.Frequency_MHz = testFreq / 1.0e6;  // CALs only at this frequency
            // Both gain DACs start at the maximum code, so the first measurement is the largest
            // output the unit can produce.
            mDut.WriteDevice("DIAG:BBG:CAL:GAIN RATIO, 0");

            // Initialize ABUS IQ Offset DACS and RF MEAS Objects
            iqIGainDacSettingObj = new Agilent.CalTest.Common.CommonTypes.DacSetting(mDut, "BB: IQ_I_GAIN_DAC", dacInitValue, dacMin, dacMax, iqDeltaVernierMasterGain);
            iqQGainDacSettingObj = new Agilent.CalTest.Common.CommonTypes.DacSetting(mDut, "BB: IQ_Q_GAIN_DAC", dacInitValue, dacMin, dacMax, iqDeltaVernierMasterGain);

            // Initialize to max code
            iqIGainDacSettingObj.ApplySetting(dacMax);
            iqQGainDacSettingObj.ApplySetting(dacMax);

            iqIntIAbusMeasObj = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "BB: ADC_INT_I", overallScaleFactor, numMeasCycles, maxMeasCycles, numSamples);
            iqIntQAbusMeasObj = new Agilent.CalTest.Common.CommonTypes.AbusMeas(mDut, "BB: ADC_INT_Q", overallScaleFactor, numMeasCycles, maxMeasCycles, numSamples);

            measType = MeasTypeDeltaEnum.I;
            //Initial I and Q Baseband full scale measurements
            iqIGainMeasObj = new IQDeltaMeas(mDut, "I Gain Meas BB", iqIntIAbusMeasObj, measType, overallScaleFactor, iqDeltaVernierMin, iqDeltaVernierMax, iqDeltaVernierMasterGain);
            measType = MeasTypeDeltaEnum.Q;
            //Initial I and Q Baseband full scale measurements
            iqQGainMeasObj = new IQDeltaMeas(mDut, "Q Gain Meas BB", iqIntQAbusMeasObj, measType, overallScaleFactor, iqDeltaVernierMin, iqDeltaVernierMax, iqDeltaVernierMasterGain);

            mDut.OperationComplete();

            // Dividing by the full-scale ideal gain (1.0 here) normalises the full-scale readings
            // to a gain of 1.
            double idealGain = (dacMax + dacOffset) / dacDivisor;
            // Determine scale factors
            // measIntI, measIntQ has IQ offsets applied, but no IQ gain corrections so 
            // DAC is full-scale and produces the max output possible from the instrument  
 
            measIntI = iqIGainMeasObj.MakeMeas() / idealGain;
            measIntQ = iqQGainMeasObj.MakeMeas() / idealGain;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LIGHT_VERBOSE, "\niFullScale:   " + measIntI.ToString());
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LIGHT_VERBOSE, "qFullScale:   " + measIntQ.ToString());

            // If the measTol % scale range of I or Q exceeds the val 
            // check bit ampl or rf frequency
            if (Math.Abs(measIntI - tempAmplDiff * scaleFactor * runtimeScaling / 100) > scaleDiff ||
                           Math.Abs(measIntQ - tempAmplDiff * scaleFactor * runtimeScaling / 100) > scaleDiff)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "IQ Signal Level out of expected range.");
                rtnFlag = false;
                return rtnFlag;
            }//if fullscale badly wrong

            
            IXYGraphProperties graphProps = this.GraphingService.GetGraphProperties();
            IXYCurveProperties[] curveProps;
            curveProps = new IXYCurveProperties[2];

            CreateGainCorrectionGraph(graphProps, curveProps);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LIGHT_VERBOSE, "\nDAC Code,  DAC Gain,      I Gain Corr,    Q Gain Corr");

            // Characterize IQ DAC codes
            for (int j = 0; j < dataPoints; j++)
            {
                // Ideal gain for this code. For example, code 511 gives (511 + 384) / 1407 ≈
                // 0.636.
                idealGain = (j + dacOffset) / dacDivisor;

                iqIGainDacSettingObj.ApplySetting(j);
                iqQGainDacSettingObj.ApplySetting(j);

                measAtCode = iqIGainMeasObj.MakeMeas();

                //Store linearity in array          
                mCalArrayIGainDacLinearity[j] = (measIntI * idealGain) / measAtCode;

                measAtCode = iqQGainMeasObj.MakeMeas();

                //Store linearity in array          
                mCalArrayQGainDacLinearity[j] = (measIntQ * idealGain) / measAtCode;

                message = string.Format("   {0,-8:g4}, {1,-14:g7}, {2,-14:g7}, {3,-14:g7}", j, idealGain, mCalArrayIGainDacLinearity[j], mCalArrayQGainDacLinearity[j]);

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LIGHT_VERBOSE, message);

                // Update the graph with latest points
                GraphingService.AddPointToCurve(graphProps, curveProps[0], mDacCode[j], mCalArrayIGainDacLinearity[j]);
                GraphingService.AddPointToCurve(graphProps, curveProps[1], mDacCode[j], mCalArrayQGainDacLinearity[j]);

                // increment the status bar every 100 points
                if (j == 100 || j == 200 || j == 300 || j == 400 || j == 500 || j == 600 || j == 700 || j == 800 || j == 900 || j == 1000 || j == 1100 || j == 1200)
                {
                    IncrementProgress();
                }

                // The first out-of-tolerance code returns at once. Nothing is committed, but the
                // arrays keep the values filled so far.
                if (Math.Abs(mCalArrayIGainDacLinearity[j] - 1.0) > measTol ||
                        Math.Abs(mCalArrayQGainDacLinearity[j] - 1.0) > measTol)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "IQ Gain DAC Calibration Data out of expected range.");
                    rtnFlag = false;
                    return rtnFlag;
                }//if cal data is badly wrong

                if (AbortRequested)
                {
                    rtnFlag = false;

                    break;
                }
            }

            // The corrections are committed only if there was no abort and the final SCPI error
            // check is clean.
            mDut.WriteDevice("DM:CORR:OPT RFO");
            
            errorFound = MxgCalUtils.checkInstErrors(mDut);

            if (!(errorFound))
                rtnFlag = true;     //No SCPI errors occured -> true
            else
                rtnFlag = false;

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "\n");
            if (AbortRequested)
            {
                message = "An ABORT has been requested during CalIqGainDacCorrecton.\n";
                message += "Do not modify any of the Calibration Arrays. ";

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, message);
                Status = PrimaryOutcome.Aborted;
            }
            else if (rtnFlag)
            {
                calGainDacFlag = true;
                Status = PrimaryOutcome.Pass;
                CommitModifiedArrayToDut(true, "BB: IQ I GAIN DAC LINEARITY");
                CommitModifiedArrayToDut(true, "BB: IQ Q GAIN DAC LINEARITY");

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "IQ Gain DAC Corrections Calibration --> PASSED ");
            }
            else
            {
                Status = PrimaryOutcome.Fail;
                message = "IQ Gain DAC Corrections Calibration --> FAILED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, message);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "\n");

            IncrementProgress();

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "***********************************************************************");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "*       IQ Gain DAC Correction: CalIqGaainDacCorr() -> Complete       *");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.STANDARD, "***********************************************************************");
            return rtnFlag;
        }// end of Cal IqGainDacCorr()
    }
}
