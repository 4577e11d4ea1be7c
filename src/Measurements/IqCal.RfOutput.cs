using System;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>
	/// Has methods for IQ Calibration.
	/// </summary>
	public partial class IqCal : MxgAdjustmentBase 
	{
		#region IQ CALIBRATION RF OUTPUT 
		/// <summary>
		/// This method calibrates the IQ_QUAD, IQ_I_GAIN_DAC, IQ_I_OFFSET_DAC and IQ_Q_OFFSET_DAC latches.
		/// </summary>
		/// <param name="calType">The calType can be CALIQTYPE_DC or CALIQTYPE_AC.</param>
		/// <param name="calStartFreq">The calStartFreq must be FREQ_FREQ_START.</param>
		/// <param name="calStopFreq">The calStopFreq must be FREQ_FREQ_STOP.</param>
		/// <param name="scaleFactor">The scaleFactor is the ratio of I DAC value to max DAC value.</param>
		/// <returns>TRUE if write is successful, FALSE otherwise.</returns>		
		private bool CalIqRfOutput(CalIqTypeEnum calType, double calStartFreq, double calStopFreq, double scaleFactor)
		{

			// Initialize frequency variable
			double refFreq = 0;
			double refFreqMHz = 0;

			// Initialize variables
			double settingInit = 2048;
			double settingMin = 0;
			double settingMax = 4095;
			double abus = 0.0;
			double settingTemp = 0.0;

			double sqrt2 = Math.Sqrt(2);
			double lowerDbmLimit = 0.15;
			double upperDbmLimit = 0.999;
			double adcLowLimit = -12;
			double adcHighLimit = 12;

			double maxDbmError = 0.25;
			double toleranceQuad = 0.008;
			double toleranceGain = 0.008;
			double toleranceOffs = 0.006;
			double toleranceScalingFactor = 1;
			double adcInitValue;

			double deltaDacAlc = 0, newVoltageIS = 0, minAlcMidv = 0;
			double oldAbus = 0;
			
			double iIGainDacLinearityDataValue, qIGainDacLinearityDataValue, gainRatio, gainTemp;

			// All four case values are 1; they are passed to the ABUS measurements and also
			// multiply the measurement delays.
			int caseQ0OffsNegative = 1, caseQ0OffsPositive = 1, caseQ1OffsNegative = 1, caseQ1OffsPositive = 1;
			int alcIntIterationsDC = 10;
			int numMeasAverages = 32;
			int convergenceAttemptDC = 35;
			int newAmplitude = 32767;
			int i;
			int numCalArrayElements = 0;

			int iIndex = 0;
			int loopIndexBegin = 0;
			int loopIndexEnd = 0;
			int quadFailureCounter = 0;
			int gainFailureCounter = 0;
			int iOffFailureCounter = 0;
			int qOffFailureCounter = 0;
			int currentNumAverages = 0;
			int optimizationArrayLength = 0;
			int singleFreqConvergenceAttempts = 0;

			bool singleCalFreq = false;			// Initialize state of singlefreq calibration to false
			bool calOk = true;				// Initialize state of return and loop execution flags.
			bool abortReturn = false;			// Initialize state of return if abort requested to false
			bool firstCalIndex = true;
			bool alcModFirstIteration = true;
			bool iqQuadFirstIteration = true;
			bool iqGainFirstIteration = true;
			bool iqIOffFirstIteration = true;
			bool iqQOffFirstIteration = true;
			string formattedValue = "";

			// Start banner
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "***************************************************************************");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "*           IQ RF Output Calibration:  CalIqRfOutput() -> Begin           *");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "***************************************************************************");

			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "ToleranceQuad: " + toleranceQuad);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "ToleranceGain: " + toleranceGain);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "ToleranceOffs: " + toleranceOffs);
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "MeasNumAverages: " + numMeasAverages);

			// Cleared first and set only on a full AC pass, so every other exit leaves it false.
			calRFOutputFlag = false;
			MeasTypeDeltaEnum measTypeDeltaEnum = MeasTypeDeltaEnum.IQ_OFFSET;

			mDut.ClearErrorQueue();

			// get required calArrays
			for (i=0; i < MAX_NUM_CAL_ELEMENTS; i++)
			{
				mCalArrayAlcIndex.Add(0);
				mCalArrayAlcMidv.Add(0);
			}

			mCalArrayAlcIndex = GetCalArrayForRead("RF: RF CHAIN INDEX");
			mCalArrayAlcMidv = GetCalArrayForRead("RF: ALC REF DAC MIDV DIGITAL");
			numCalArrayElements = mCalArrayAlcIndex.Count;
			// Frequencies are converted to Hz in place because they are compared with calStartFreq
			// and refFreq, which are in Hz.
			MiscUtils.convertFreqArrayToHz(mCalArrayAlcIndex, numCalArrayElements);

			// Construct the AlcModOffsetDacSetting object
			settingInit = 2048;
			settingMin = 0;
			settingMax = 4095;

			alcModOffsetDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", settingInit, settingMin,
				settingMax, toleranceScalingFactor);

			alcModBiasDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_GAIN_DAC", settingInit, settingMin,
				settingMax, toleranceScalingFactor);

			// Construct the AlcRefDacSetting object
			settingInit = 32768;
			settingMin = 0;
			settingMax = 65535;

			// Read the alcRefDac value before calIqRfOutput
			settingInit = mDut.ReadLatch("RF: ALC_REF_DAC");
			alcRefDacSettingObj = new mxgAlcDacSetting(mDut, "RF: ALC_REF_DAC", settingInit, settingMin,
				settingMax, toleranceScalingFactor);

			// Construct the AlcLoopIntMeas object
			abus = 0.0;
			alcLoopIntAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", abus, caseQ1OffsPositive, alcIntIterationsDC,
				numMeasAverages);

			// Construct the IQAlcMinimizeOffsetIteration object
			abus = alcLoopIntAbusMeasObj.MakeMeas();
			alcLoopIntAbusMeasObj.SetupMeas();
			alcLoopIntAbusMeasObj.MeasValue = 0;

			// maxDbmError still holds its initial 0.25 here and becomes this object's tolerance;
			// the later out value does not reach this object.
			iqAlcModMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
				 alcModOffsetDacSettingObj, alcLoopIntAbusMeasObj, settingInit, abus, oldAbus,
				 maxDbmError, deltaDacAlc, convergenceAttemptDC);

			adcInitValue = mDut.ReadLatch("BB: ARB_I_DATA");
			// The I/Q delta measurements below take scaleFactor when they are built, so it must be
			// final before they are constructed. Example: scaleFactor 1 with an ARB_I_DATA reading
			// of 32767 gives 32767 / (32767 × 1.4142) ≈ 0.707, inside the clip range; a reading of
			// 0 gives 0, which the clip raises to 0.15.
			scaleFactor = scaleFactor * adcInitValue  / (newAmplitude * sqrt2);
			scaleFactor = MiscUtils.clip(scaleFactor, lowerDbmLimit, upperDbmLimit);
			
			// Construct the IQQuadDacSetting object
			settingInit = 32768;
			settingMin = 0;
			settingMax = 65535;
			toleranceScalingFactor = 1;

			iqQuadDacSettingObj = new DacSetting(mDut, "BB: QUAD_DAC", settingInit, settingMin,
				settingMax, toleranceScalingFactor);

			// Construct the IQQuadAbusMeas object
			measTypeDeltaEnum = MeasTypeDeltaEnum.IQ_QUAD;

			iqQuadAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", abus, caseQ0OffsNegative, alcIntIterationsDC,
				numMeasAverages);

			// Construct the IQQuadMeas object
			iqQuadDeltaMeasObj = new IQDeltaMeas(mDut, "Quad Delta", iqQuadAbusMeasObj, measTypeDeltaEnum, abus,
				adcLowLimit, adcHighLimit, scaleFactor);
			
			iqQuadMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: QUAD_DAC",
				iqQuadDacSettingObj, iqQuadDeltaMeasObj, settingInit, abus, oldAbus,
				toleranceQuad, deltaDacAlc, convergenceAttemptDC);
						
			// Construct the IqGainFeldsparSetting object
			settingInit = 0;
			settingMin = -0.085;
			settingMax = 0.085;
			toleranceScalingFactor = 2.5e-5;

			iqGainFeldsparSettingObj = new ScpiSetting(mDut, "DIAG:BBG:CAL:GAIN RATIO,", "DIAG:BBG:CAL:GAIN? RATIO",
				settingInit, settingMin, settingMax, toleranceScalingFactor);
			
			// Construct the IQGainAbusMeas object
			measTypeDeltaEnum = MeasTypeDeltaEnum.IQ_GAIN_RATIO;

			iqGainAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", abus, caseQ1OffsNegative,
				alcIntIterationsDC, numMeasAverages);

			iqGainDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", iqGainAbusMeasObj, measTypeDeltaEnum, abus,
				adcLowLimit, adcHighLimit, scaleFactor);

			iqGainMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: IQ_I_GAIN_DAC",
				iqGainFeldsparSettingObj, iqGainDeltaMeasObj, settingInit, abus, oldAbus,
				toleranceGain, deltaDacAlc, convergenceAttemptDC);

			// Construct the IQIOffDacSetting object
			settingInit = 32768;
			settingMin = 0;
			settingMax = 65535;
			toleranceScalingFactor = 1;

			iqIOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_I_OFFSET_DAC", settingInit, settingMin,
				settingMax, toleranceScalingFactor);
			iqQOffDacSettingObj = new DacSetting(mDut, "BB: SPIT_Q_OFFSET_DAC", settingInit, settingMin,
				settingMax, toleranceScalingFactor);

			// Construct the IQ (I & Q) Offset Abus Meas Objects
			measTypeDeltaEnum = MeasTypeDeltaEnum.IQ_OFFSET;

			iqIOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", abus, caseQ0OffsPositive, alcIntIterationsDC,
				numMeasAverages);

			iqIOffDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", iqIOffAbusMeasObj, measTypeDeltaEnum, abus,
				adcLowLimit, adcHighLimit, scaleFactor);

			measTypeDeltaEnum = MeasTypeDeltaEnum.QPHASE_OFFSET;

			iqQOffAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", abus, caseQ0OffsPositive,
				alcIntIterationsDC, numMeasAverages);

			iqQOffDeltaMeasObj = new IQDeltaMeas(mDut, "Gain Delta", iqQOffAbusMeasObj, measTypeDeltaEnum, abus,
				adcLowLimit, adcHighLimit, scaleFactor);

			// IQ I OFFSET calibration
			iqIOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_I_OFFSET_DAC",
				iqIOffDacSettingObj, iqIOffDeltaMeasObj, settingInit, abus, oldAbus,
				toleranceOffs, deltaDacAlc, convergenceAttemptDC);

			// IQ Q OFFSET calibration
			iqQOffMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - BB: SPIT_Q_OFFSET_DAC",
				iqQOffDacSettingObj, iqQOffDeltaMeasObj, settingInit, abus, oldAbus,
				toleranceOffs, deltaDacAlc, convergenceAttemptDC);

			mDut.OperationComplete();

			// Start calibration
			if (calType == CalIqTypeEnum.CALIQTYPE_DC)
			{
				// CalIqTypeEnum.CALIQTYPE_DC
				refFreq = calStartFreq / 1e6;
				formattedValue = "\n\n   Frequency: " + refFreq + " MHz";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);	// log Freq to console
	
				minAlcMidv = alcRefDacSettingObj.SettingLowerLimit;
				newVoltageIS = alcRefDacSettingObj.SettingUpperLimit;

				// Get Data from measured cal arrays
				calOk = calOk && CalIqFreqOptimizations(calStartFreq, mCalArrayAlcMidv, mCalArrayAlcIndex,
					optimizationArrayLength, minAlcMidv, newVoltageIS, out settingTemp, out maxDbmError, out toleranceScalingFactor);

				alcRefDacSettingObj.ApplySetting(settingTemp);

				currentNumAverages = iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
				// Multiplies whatever count each measurement object now holds by 32, and the
				// change stays on these objects. If that count is still the 32 given at
				// construction, each DC measurement averages 1024 readings.
				iqQuadMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = currentNumAverages * 32;
				currentNumAverages = iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
				iqGainMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = currentNumAverages * 32;
				currentNumAverages = iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
				iqIOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = currentNumAverages * 32;
				currentNumAverages = iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages;
				iqQOffMinimizeOffsetIterationObj.MeasObj.MeasNumAverages = currentNumAverages * 32;

				// Convert 1 dBm maxDbmError to volts, i.e. [ V = (1e-3 * power(10, 0.05 * P_dBm))) * 50 ] ohms = 0.2236354656
				// Get values scaled due to towards that 1 dBm convergence point
				iqQuadMinimizeOffsetIterationObj.Tolerance = toleranceQuad * maxDbmError * 0.4;
				iqGainMinimizeOffsetIterationObj.Tolerance = toleranceGain * maxDbmError * 0.4;
				iqIOffMinimizeOffsetIterationObj.Tolerance = toleranceOffs * maxDbmError * 0.4;
				iqQOffMinimizeOffsetIterationObj.Tolerance = toleranceOffs * maxDbmError * 0.4;
				// All case multipliers are 1, so the delay is 3 × toleranceScalingFactor.
				// Convert.ToInt32 rounds half to even, so a factor of 1.5 gives 4.5 and then 4 ms.
				iqQuadMinimizeOffsetIterationObj.MeasDelay_ms = Convert.ToInt32(caseQ0OffsNegative * toleranceScalingFactor * 3);
				iqGainMinimizeOffsetIterationObj.MeasDelay_ms = Convert.ToInt32(caseQ1OffsNegative * toleranceScalingFactor * 3);
				iqIOffMinimizeOffsetIterationObj.MeasDelay_ms = Convert.ToInt32(caseQ0OffsPositive * toleranceScalingFactor * 3);
				iqQOffMinimizeOffsetIterationObj.MeasDelay_ms = Convert.ToInt32(caseQ0OffsPositive * toleranceScalingFactor * 3);

				settingTemp = iqAlcModMinimizeOffsetIterationObj.ReadSetting();
				// Seeds each iteration object's SettingValue from the instrument, so the search
				// starts from what is loaded rather than from the construction defaults.
				iqAlcModMinimizeOffsetIterationObj.SettingValue = settingTemp;
				settingTemp = iqQuadMinimizeOffsetIterationObj.ReadSetting();
				iqQuadMinimizeOffsetIterationObj.SettingValue = settingTemp;
				settingTemp = iqGainMinimizeOffsetIterationObj.ReadSetting();
				iqGainMinimizeOffsetIterationObj.SettingValue = settingTemp;
				settingTemp = iqIOffMinimizeOffsetIterationObj.ReadSetting();
				iqIOffMinimizeOffsetIterationObj.SettingValue = settingTemp;
				settingTemp = iqQOffMinimizeOffsetIterationObj.ReadSetting();
				iqQOffMinimizeOffsetIterationObj.SettingValue = settingTemp;

				MiscUtils.sleep(100);

				mDut.OperationComplete();

				// Do calIqRfOutputSingleFreq
				calOk = CalIqRfOutputSingleFreq(iqAlcModMinimizeOffsetIterationObj,
					iqQuadMinimizeOffsetIterationObj, iqGainMinimizeOffsetIterationObj, iqIOffMinimizeOffsetIterationObj,
					iqQOffMinimizeOffsetIterationObj, singleFreqConvergenceAttempts, ref quadFailureCounter,
					ref gainFailureCounter, ref iOffFailureCounter, ref qOffFailureCounter,
          alcModFirstIteration, iqQuadFirstIteration, iqGainFirstIteration, iqIOffFirstIteration,
          iqQOffFirstIteration, scaleFactor) && calOk;

				refFreq = calStartFreq / 1e6;
				formattedValue = "" + refFreq + " MHz";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "Frequency: " + formattedValue);	// log cal frequency

			}
			else
			{
				// CalIqTypeEnum.CALIQTYPE_AC
								
				// Get calArrays
				mCalArrayIGainDacLinearity= GetCalArrayForRead("BB: IQ I GAIN DAC LINEARITY");
				mCalArrayQGainDacLinearity= GetCalArrayForRead("BB: IQ Q GAIN DAC LINEARITY");
				mCalArrayFreqIndex = GetCalArrayForRead("BB: RF FREQ INDEX");
				numCalArrayElements = mCalArrayFreqIndex.Count;
				MiscUtils.convertFreqArrayToHz(mCalArrayFreqIndex, numCalArrayElements);

				// Set the loop parameters
				iIndex = numCalArrayElements;
				
				// Find the index values in the mCalArrayFreqIndex corresponding to the calStartFreq and StopFreq.
				loopIndexBegin = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, calStartFreq);
				loopIndexEnd = MiscUtils.findIndexLowerBound(mCalArrayFreqIndex, calStopFreq);
				// Exact match on 6 GHz only; any other stop frequency uses the lower-bound index
				// as found.
				if (calStopFreq == 6.0e9) loopIndexEnd++; // This covers the case where the loopIndexEnd value is not the last element in the array.

				// Check if this is single frequency calibration.
				refFreq = MiscUtils.pround(calStopFreq - calStartFreq, -3);
				// A zero span after rounding selects single-frequency mode; the loop then uses
				// calStartFreq itself instead of the table frequency.
				if (refFreq == 0) singleCalFreq = true;

				// Clip the loop index to be within the acceptable range.
				loopIndexBegin = MiscUtils.clip(loopIndexBegin, 0, loopIndexEnd);
				loopIndexEnd = MiscUtils.clip(loopIndexEnd, loopIndexBegin, iIndex);

				// Set time line parameters for I/Q cal
				mDut.OperationComplete();
				
				// Create the two arrays
				IXYGraphProperties graph = base.GraphingService.GetGraphProperties();
				IXYCurveProperties[] CurveArray = new IXYCurveProperties[3];                
				CreateIqRfOutCalGraphs(graph, CurveArray);

				IXYGraphProperties graphGR = base.GraphingService.GetGraphProperties();
				IXYCurveProperties CurveGR = base.GraphingService.GetCurveProperties();
				CreateIqGainRatioGraph(graphGR, CurveGR);

				// Range-check failures below set calOk false, which ends the sweep after the
				// current point has been stored.
				for (i=loopIndexBegin; i <= loopIndexEnd && (calOk != false) && abortReturn != true; i++)
				{
					// Initialize RF parameters
					mDut.OperationComplete();

					if (singleCalFreq)
					{	// User editted E4440's start frequency is used
						refFreq = calStartFreq;
					}
					else
					{
						// Use original index reference frequency
						refFreq = mCalArrayFreqIndex[i];
					}

					// Gate hold and pulse mod mux are driven low around the frequency change; gate
					// hold is raised again only once the starting settings are applied, just
					// before the single-frequency call.
					mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 0);
					mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 0);

					mDut.Frequency_MHz = refFreq / 1e6;

					mDut.WriteLatch("RF: RF_PULSE_MOD_MUX", 1);

					// Start of IQ calibration module					
					refFreqMHz = refFreq / 1e6;
					formattedValue = "\n\n  Cal Index #: " + i + "      Frequency: " + refFreqMHz + " MHz";
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);		// log cal point Freq to console

					formattedValue = "Initial Mod Offset DAC: ";
					settingTemp = alcModOffsetDacSettingObj.ReadSetting();
					formattedValue += settingTemp;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BLATHER, formattedValue);			// log log initial value to file (and console)

					formattedValue = "Initial Mod Bias DAC: ";
					settingTemp = alcModBiasDacSettingObj.ReadSetting();
					formattedValue += settingTemp;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BLATHER, formattedValue);			// log log initial value to file (and console)

					formattedValue = "Initial ALC Integrator ABUS measurement: ";
					abus = alcLoopIntAbusMeasObj.MakeMeas();
					formattedValue += abus;
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.BLATHER, formattedValue);			// log log initial value to file (and console)

					// Initialize BB parameters.
					settingTemp = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");
					mDut.WriteLatch("BB: IQ_Q_GAIN_DAC", settingTemp);

					// Start of AlcRefDac Optimization
					minAlcMidv = alcRefDacSettingObj.SettingLowerLimit;
					newVoltageIS = alcRefDacSettingObj.SettingUpperLimit;

					// Make sure that the algorithm does not fail if frequency is not within the limits of the cal array.
					calOk = CalIqFreqOptimizations(refFreq, mCalArrayAlcMidv, mCalArrayAlcIndex,
						optimizationArrayLength, minAlcMidv, newVoltageIS, out settingTemp, out maxDbmError, out toleranceScalingFactor);

					if (!calOk)
					{
						// Cannot find optimal setting in cal array
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, "calIqRfOutput -> Optimal ALC Ref DAC setting not found");
						// This return skips setting Status, committing the tables and logging the
						// counters, and calRFOutputFlag stays false.
						return calOk;
					}
					else
					{
						alcRefDacSettingObj.ApplySetting(settingTemp);

						// Modify the tolerance for MinimizeOffsetIteration objects
						iqQuadMinimizeOffsetIterationObj.Tolerance = toleranceQuad * maxDbmError;
						iqGainMinimizeOffsetIterationObj.Tolerance = toleranceGain * maxDbmError;
						iqIOffMinimizeOffsetIterationObj.Tolerance = toleranceOffs * maxDbmError;
						iqQOffMinimizeOffsetIterationObj.Tolerance = toleranceOffs * maxDbmError;
						iqQuadMinimizeOffsetIterationObj.MeasDelay_ms = Convert.ToInt32(caseQ0OffsNegative * toleranceScalingFactor);
						iqGainMinimizeOffsetIterationObj.MeasDelay_ms = Convert.ToInt32(caseQ1OffsNegative * toleranceScalingFactor);
						iqIOffMinimizeOffsetIterationObj.MeasDelay_ms = Convert.ToInt32(caseQ0OffsPositive * toleranceScalingFactor);
						iqQOffMinimizeOffsetIterationObj.MeasDelay_ms = Convert.ToInt32(caseQ0OffsPositive * toleranceScalingFactor);

						// First cal point: bring up the settings from their current values.
						if (firstCalIndex)
						{
							settingTemp = iqAlcModMinimizeOffsetIterationObj.ReadSetting();
							iqAlcModMinimizeOffsetIterationObj.SettingValue = settingTemp;
							settingTemp = iqQuadMinimizeOffsetIterationObj.SettingValue;
							iqQuadMinimizeOffsetIterationObj.ApplySetting(settingTemp);
							settingTemp = iqGainMinimizeOffsetIterationObj.SettingValue;
							iqGainMinimizeOffsetIterationObj.ApplySetting(settingTemp);
							settingTemp = iqIOffMinimizeOffsetIterationObj.SettingValue;
							iqIOffMinimizeOffsetIterationObj.ApplySetting(settingTemp);
							settingTemp = iqQOffMinimizeOffsetIterationObj.SettingValue;
							iqQOffMinimizeOffsetIterationObj.ApplySetting(settingTemp);

							MiscUtils.sleep(100);

							firstCalIndex = false;
						}
						else
						{
							settingTemp = iqAlcModMinimizeOffsetIterationObj.SettingValue;
							iqAlcModMinimizeOffsetIterationObj.ApplySetting(settingTemp);
							// The loop ends after any point where calOk goes false, so reaching
							// a later index means all four values at i - 1 passed their range
							// checks and were stored in this run. The gain entry at i - 1 holds
							// the linearity-corrected value, not the raw ratio setting.
							settingTemp = mCalArrayQuad[i - 1];
							iqQuadMinimizeOffsetIterationObj.ApplySetting(settingTemp);
							settingTemp = mCalArrayGain[i - 1];
							iqGainMinimizeOffsetIterationObj.ApplySetting(settingTemp);
							settingTemp = mCalArrayIOff[i - 1];
							iqIOffMinimizeOffsetIterationObj.ApplySetting(settingTemp);
							settingTemp = mCalArrayQOff[i - 1];
							iqQOffMinimizeOffsetIterationObj.ApplySetting(settingTemp);
						}

						mDut.WriteLatch("RF: ALC_INT_GATE_HOLD_L", 1);

						// Do calIqRfOutputSingleFreq
						calOk = calOk && CalIqRfOutputSingleFreq(iqAlcModMinimizeOffsetIterationObj,
							iqQuadMinimizeOffsetIterationObj, iqGainMinimizeOffsetIterationObj, iqIOffMinimizeOffsetIterationObj,
							iqQOffMinimizeOffsetIterationObj, singleFreqConvergenceAttempts, ref quadFailureCounter,
							ref gainFailureCounter, ref iOffFailureCounter, ref qOffFailureCounter,
							alcModFirstIteration, iqQuadFirstIteration, iqGainFirstIteration, iqIOffFirstIteration,
							iqQOffFirstIteration, scaleFactor);

						// Next, results of optimization are prepared to be stored in Quad, Gain, IOff, and QOff Cal arrays.
						if (!calOk)
						{
							// Results are still range-checked and stored below after this error;
							// the loop then stops because calOk is false.
							LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION,
								"calIqRfOutput -> Error from calIqRfOutputSingleFreq");
							mDut.ClearErrorQueue();
						}
					}
					
					refFreqMHz = refFreq / 1e6;
					formattedValue = "" + refFreqMHz + " MHz";
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "Frequency: " + formattedValue);	// log cal frequency

					// Check and store calibration data for Quad Setting
					settingTemp = iqQuadMinimizeOffsetIterationObj.SettingValue;
					settingMin = iqQuadMinimizeOffsetIterationObj.SettingLowerLimit;
					settingMax = iqQuadMinimizeOffsetIterationObj.SettingUpperLimit;
					
					if (MiscUtils.CheckLimits(settingTemp, settingMin, settingMax))
					{
						mCalArrayQuad[i] = iqQuadMinimizeOffsetIterationObj.SettingValue;
					}
					else
					{
						calOk = false;
						formattedValue = "IQ Quad calibration data out of allowable range.";
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);	// log cal error
					}

					// Check and store calibration data for Gain Setting
					settingTemp = iqGainMinimizeOffsetIterationObj.SettingValue;
					settingMin = iqGainMinimizeOffsetIterationObj.SettingLowerLimit;
					settingMax = iqGainMinimizeOffsetIterationObj.SettingUpperLimit;

					if (MiscUtils.CheckLimits(settingTemp, settingMin, settingMax))
					{
						iIGainDacLinearityDataValue = mDut.ReadLatch("BB: IQ_I_GAIN_DAC");

						// The latch reading is rounded to an int and used as an index, here and
						// for the Q latch below, so both gain latches must hold values within the
						// bounds of their linearity arrays.
						currentNumAverages = System.Convert.ToInt32(iIGainDacLinearityDataValue);

						iIGainDacLinearityDataValue = mCalArrayIGainDacLinearity[currentNumAverages];
						
						qIGainDacLinearityDataValue = mDut.ReadLatch("BB: IQ_Q_GAIN_DAC");
						currentNumAverages = System.Convert.ToInt32(qIGainDacLinearityDataValue);
						qIGainDacLinearityDataValue = mCalArrayQGainDacLinearity[currentNumAverages];

						gainRatio = iIGainDacLinearityDataValue / qIGainDacLinearityDataValue;

						settingTemp = iqGainMinimizeOffsetIterationObj.SettingValue;
						// The gain setting s is turned into an I/Q amplitude ratio, divided by the
						// DAC linearity ratio, and turned back into the same (g - 1) / (g + 1)
						// form. Example: s = 0.02 gives 1.0408; with gainRatio 1.01 that becomes
						// 1.0305, stored as 0.0150. With s = 0 and equal linearity values the
						// stored value is 0.
						gainTemp = (1 + settingTemp) / (1 - settingTemp);
						gainTemp /= gainRatio;

						mCalArrayGain[i] = (gainTemp - 1.0) / (1.0 + gainTemp);
					}
					else
					{
						calOk = false;
						formattedValue = "IQ Gain calibration data out of allowable range.";
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);	// log cal error

					}

					// Check and store calibration data for Offset Setting (I)
					settingTemp = iqIOffMinimizeOffsetIterationObj.SettingValue;
					settingMin = iqIOffMinimizeOffsetIterationObj.SettingLowerLimit;
					settingMax = iqIOffMinimizeOffsetIterationObj.SettingUpperLimit;

					if (MiscUtils.CheckLimits(settingTemp, settingMin, settingMax))
					{
						mCalArrayIOff[i] = iqIOffMinimizeOffsetIterationObj.SettingValue;
					}
					else
					{
						calOk = false;
						formattedValue = "IQ I Offset calibration data out of allowable range.";
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);	// log cal error
					}

					// Check and store calibration data for Offset Setting (Q)
					settingTemp = iqQOffMinimizeOffsetIterationObj.SettingValue;
					settingMin = iqQOffMinimizeOffsetIterationObj.SettingLowerLimit;
					settingMax = iqQOffMinimizeOffsetIterationObj.SettingUpperLimit;

					if (MiscUtils.CheckLimits(settingTemp, settingMin, settingMax))
					{
						mCalArrayQOff[i] = iqQOffMinimizeOffsetIterationObj.SettingValue;
					}
					else
					{
						calOk = false;
						formattedValue = "IQ Q Offset calibration data out of allowable range.";
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);	// log cal error
					}

					// Increment progress bar
					base.IncrementProgress();
				   
					// Check for E44x1B MUX error
					calOk = !(MxgCalUtils.checkInstErrors(mDut)) && calOk;
					// Clearing after every point means the check after the loop sees only errors
					// raised since the last point.
					mDut.ClearErrorQueue();

					if (singleCalFreq)
					{
						// In single-frequency mode the one result, stored at loopIndexBegin, is
						// copied to loopIndexEnd, and the loop exits before graphing and the abort
						// check.
						mCalArrayQuad[loopIndexEnd] = mCalArrayQuad[loopIndexBegin];
						mCalArrayGain[loopIndexEnd] = mCalArrayGain[loopIndexBegin];
						mCalArrayIOff[loopIndexEnd] = mCalArrayIOff[loopIndexBegin];
						mCalArrayQOff[loopIndexEnd] = mCalArrayQOff[loopIndexBegin];
						break;
					}

					GraphingService.AddPointToCurve(graph, CurveArray[0],mCalArrayFreqIndex[i], mCalArrayQuad[i]);
					GraphingService.AddPointToCurve(graph,CurveArray[1],mCalArrayFreqIndex[i],mCalArrayIOff[i]);
					GraphingService.AddPointToCurve(graph,CurveArray[2],mCalArrayFreqIndex[i],mCalArrayQOff[i]);

					GraphingService.AddPointToCurve(graphGR, CurveGR, mCalArrayFreqIndex[i], mCalArrayGain[i]);

				// Checked after the point's results are stored, so an abort leaves the current
				// point's values in the arrays but returns below before any commit.
				if (AbortRequested)
					{
						calOk = false;
						break;
					}

				}	// End for loop -- calibration array index

				// Going by how its result is negated, any error left in the queue fails the run
				// even when every point passed.
				calOk = !(MxgCalUtils.checkInstErrors(mDut)) && calOk;

				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "\n");	// skip some space for console

				// An abort returns before the commit, the array dump and the counter log.
				if (AbortRequested)
				{
					formattedValue = "An ABORT has been requested during CalRfOutput().\n";
					formattedValue += "Do not modify any of the Calibration Arrays. ";

					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);	// log abort error
					base.Status = PrimaryOutcome.Aborted;
					calOk = false;

					return calOk;
				}

				// Tables are written to the instrument only when every point passed and no
				// instrument error remained.
				if (calOk)
				{
					calRFOutputFlag = true;
					base.Status = PrimaryOutcome.Passed;	// set status of return pass/pass flag

					CommitModifiedArrayToDut(true, "BB: IQ QUAD");
					CommitModifiedArrayToDut(true, "BB: IQ GAIN IMB");
					CommitModifiedArrayToDut(true, "BB: IQ I OFFSET");
					CommitModifiedArrayToDut(true, "BB: IQ Q OFFSET");

					formattedValue = "\nIQ RF Output Calibration:CalIqRfOutput() --> PASSED";

					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);   // log pass/failure msg to file
				}
				else
				{
					base.Status = PrimaryOutcome.Failed;	// set status of return pass/fail flag

					formattedValue = "\nIQ RF Output Calibration:CalIqRfOutput() --> FAILED";

					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, formattedValue);   // log pass/failure msg to file
				}

				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "\n");

				// The array dump runs on both pass and fail.
				MxgUtilities.writeArrayToFile("      IQ Index", "       Quad", "       Gain", "          IOff", "       QOff",
					mCalArrayFreqIndex, mCalArrayQuad, mCalArrayGain, mCalArrayIOff, mCalArrayQOff, numCalArrayElements 
					," IQ Calibration Array Contents");

				// Print debugging information to text file
				formattedValue = "quadFailureCounter: " + quadFailureCounter;	// need this in calTest log file, always
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, formattedValue);
				formattedValue = "gainFailureCounter: " + gainFailureCounter;	// need this in calTest log file, always
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, formattedValue);
				formattedValue = "iOffFailureCounter: " + iOffFailureCounter;	// need this in calTest log file, always
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, formattedValue);
				formattedValue = "qOffFailureCounter: " + qOffFailureCounter;	// need this in calTest log file, always
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, formattedValue);

				// currentNumAverages is reused here only as a scratch int for logging.
				currentNumAverages = iqQuadMinimizeOffsetIterationObj.NumIterations;
				formattedValue = "quadNumIterations: " + currentNumAverages;		// need this in calTest log file, always
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, formattedValue);
				currentNumAverages = iqGainMinimizeOffsetIterationObj.NumIterations;
				formattedValue = "gainNumIterations: " + currentNumAverages;		// need this in calTest log file, always
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, formattedValue);
				currentNumAverages = iqIOffMinimizeOffsetIterationObj.NumIterations;
				formattedValue = "iOffNumIterations: " + currentNumAverages;		// need this in calTest log file, always
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, formattedValue);
				currentNumAverages = iqQOffMinimizeOffsetIterationObj.NumIterations;
				formattedValue = "qOffNumIterations: " + currentNumAverages;		// need this in calTest log file, always
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NORMAL, formattedValue);

			}	// End of else loop (calType)

			// End of the routine
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "***************************************************************************");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "*           IQ RF Output Calibration:  CalIqRfOutput() -> Complete        *");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.INFORMATION, "***************************************************************************");

			return calOk;
		}
		#endregion
	}
}
