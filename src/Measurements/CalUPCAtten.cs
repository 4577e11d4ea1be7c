/*
 * Calibrates the attenuator steps of an external upconverter that the signal generator under test
 * drives, by reading its output power on a spectrum analyzer. Setup resets both instruments and
 * identifies the upconverter variant from its type query. It then loads the calibration arrays
 * named with that variant's prefix and shows cabling instructions, and a reply of 2 aborts. Run
 * measures path loss at step 15 and then measures every listed step at each RF chain frequency. At
 * step 60 it records an analyzer correction that later steps use. It then derives the remaining
 * flatness rows and picks a step for each attenuation setting, and cleanup writes the flatness
 * table back only on a pass.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.FactoryTestsDelegates;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.ModuleCommon.CalibrationModuleAssemblerTypes;
using Agilent.Etms.DeviceDrivers.MXGDeviceDriverLib;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.FactoryMeasTypes;
using Agilent.Etms.MxD.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.Instrument.DigitalIO;
using Agilent.TMFramework.Measurement;
using Agilent.TMFramework.Measurement.RF;
using Agilent.TMFramework.PackageWsl;
using Agilent.TMFramework.ReportModel;
using Agilent.TMFramework.RF;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgUtils.MxgUtils;
using Agilent.Apa.Math.Conversions;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	[CalTestAlgorithmAttribute(151, "UPC Atten Cal")]
    [DesignerCategory("Code")]
	public class CalUPCAtten : Agilent.CalTest.Modules.MxgCalibration.Measurements.MxgAdjustmentBase
	{
		/// <summary>
		/// Step at which the analyzer is switched to its narrow-band, preamp-on setup; every step
		/// above it is corrected by the difference measured here.
		/// </summary>
		protected const int SAXCALATTENSTEP = 60;

		public CalUPCAtten(System.ComponentModel.IContainer container) : base(container)
		{
		}

        public CalUPCAtten()
        {
        }

		protected override void UserAssemble()
		{
			base.UserAssemble();
			// The analyzer submodule must be resolved here, because setup and run use mSA without
			// further checks.
			mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
		}

		protected override void UserSetup()
		{
			base.UserSetup();
			CalibrationBegin();
			mDut.Reset();

			mDut.WriteDevice(":FREQ:EXT:STAT OFF");
			mDut.WriteDevice(":FREQ:EXT:STAT ON");

			mDut.Reset();

			//Turn the modulation off.
			mDut.WriteDevice("OUTput:MODulation:STATe OFF");

			//Set max frequency and allow max above spec.
			mDut.WriteDevice("FREQ:EXT:MAX:FREQ:OVER ON");
			mDut.WriteDevice("FREQ:EXT:MAX:FREQ 7.3 GHZ");

			mDut.WriteDevice(":FREQ:EXT:TYPE?");
			string type = mDut.ReadDevice();

			// Only the exact strings shown, or any reply containing "SM", select A or B; any other
			// reply, including an empty one, falls through to C.
			if ((type == "UC5120") || (type.Contains("SM")))
				mUPC = UPCType.A;
			else if (type == "N5182BX07")
				mUPC = UPCType.B;
			else 
				mUPC = UPCType.C;
			
			//turn on RF out
			mDut.WriteDevice("OUTPUT:STATE 1");

			mDut.ClearErrorQueue();
			// The output is held at 0 dBm while the analyzer is preset; run later lowers it to the
			// -15 dBm level that the correction formulas assume.
			mDut.WriteDevice(string.Format("sour:pow {0} dBm", 0));
			mSA.Preset();
			MiscUtils.sleep(500);

			mSA.FrequencySpan_MHz = 0.0;
			mSA.SweepTime_s = 0.02;

			// The measurement object wraps mSA, so the analyzer settings made after it still apply
			// to every later MakeMeas call.
			mSAMeas = new Agilent.CalTest.Common.CommonTypes.SpecAnalyzerMeas(mSA, "Atten Cal", 0.0, 0, 0, false, "Band", "Normal");
			mSA.InternalReferenceOutState = true;

			mSA.Attenuation_dB = 10;
			mSA.FrequencySpan_MHz = 0.0;
			mSA.SweepNumPoints = 8192;
			mSA.SweepContinuousState = false;
			mSA.NumAverages = 0;
			mSA.ResolutionBandwidth_MHz = 0.001;
			mSA.InputCouplingDCState = true;
			mSA.AdcDitherState = true;
			mSA.TraceDetector = "AVER";
			mSA.ReferenceLevel_dBm = 30;
			mSA.Align("OFF");
			mSA.MarkerSetBand(0.001, 0.019);
			mSA.InternalReferenceState = true;
			// These lists start empty and are filled with one Add per RF chain index, so position
			// i always matches mUPCRfChainIndexArray[i].
			mSAHighMeas = new System.Collections.Generic.List<double>();
			mSAXcal = new System.Collections.Generic.List<double>();
			mPathLoss = new System.Collections.Generic.List<double>();

			UPCPrefix = GetUPCType();
            
			// Only variant B reads a revision from hardware; all others use 1, which selects the
			// 122-row layout in fillFlatnessArray.
			if (mUPC == UPCType.B )
				UPCRev = Convert.ToInt16(mDut.ModuleHwid(MxgBoardNameEnum.upc));
 
			else
				UPCRev = 1;
            
			mUPCRfChainIndexArray = GetCalArrayForRead(string.Format("UPC{0}: RF CHAIN INDEX", UPCPrefix));
			mUPCAttenStepLatch = GetCalArrayForRead(string.Format("UPC{0}: ATTEN STEP LATCH", UPCPrefix));
			mUPCMaxFreq_KHz = GetCalArrayForRead(string.Format("UPC{0}: MAX CAL FREQ", UPCPrefix));
			mUPCAttenStepSelection = GetCalArrayForReadWrite(string.Format("UPC{0}: ATTEN STEP SELECTION", UPCPrefix));
			// Rows are attenuator steps and columns are RF chain frequencies; values are stored in
			// dB multiplied by 1000.
			mUPCAttenStepFlatness = Get2DimCalArray(string.Format("UPC{0}: ATTEN STEP FLATNESS", UPCPrefix), string.Format("UPC{0}: RF CHAIN INDEX", UPCPrefix));

			if (mUPC == UPCType.C || mUPC == UPCType.Cint)
				mQuiecentTemp = GetCalArrayForReadWrite(string.Format("UPC{0}: QUIESCENT TEMP", UPCPrefix));

			mUPCRFFlatnessConfig = GetCalArrayForReadWrite(string.Format("UPC{0}: RF FLATNESS CONFIG", UPCPrefix));
			mUPCAttenFlatnessConfig = GetCalArrayForReadWrite(string.Format("UPC{0}: ATTEN FLATNESS CONFIG", UPCPrefix));
			mUPCAttenStepBase = GetCalArrayForRead(string.Format("UPC{0}: ATTEN STEP BASE", UPCPrefix));
			mQuiecentTemp = GetCalArrayForReadWrite(string.Format("UPC{0}: QUIESCENT TEMP", UPCPrefix));
			// The order of this list matters: any step above 60 reads mSAXcal, so step 60 must
			// come earlier in the list.
			mAttenSteps2Cal = GetUPCAttenSteps2Cal(true, UPCRev, mUPCAttenStepLatch.Count);

			mPowerOffset = GetCalArrayForReadWrite(string.Format("UPC{0}: POWER OFFSET", UPCPrefix));
			// Every power offset is cleared before calibration.
			for (int i = 0; i < mPowerOffset.Count; i++)
			{
				mPowerOffset[i] = 0.0;
			}

			string instruction = string.Format("   Connection Instructions:\n" +
									"     1. Connect the {0} RF Output to the Spectrum Analyzer RF in\n" +
									"     2. Connect the MXG RF Out the the {0} RF In\n" +
									"     3. Connect the MXG and Spectrum Analyzer to LAN.\n" +
									"     4. Connect the Spectrum Analyzer 10 MHz out to the MXG Ref In\n" +
									"     5. Connect the MXG 10 MHz out to the {0} 10 MHz in", type);

			int userSelection = 0;
			userSelection = displayMessage(instruction);

			// Choice 2 marks the run aborted, and UserRun then returns at once without touching
			// the hardware.
			if (userSelection == 2)
			{
				Status = PrimaryOutcome.Abort;
				mAbortFlag = true;
			}
		}

		public override PrimaryOutcome UserRun(object[] vars)
		{
			// After an abort the status set in setup is returned unchanged.
			if (mAbortFlag)
				return Status;
			SetProgressBarTotalSteps(8601);
			// Band hold is released, the generator is tuned to 7 GHz, and hold is set again before
			// the per-frequency CW changes that follow.
			mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT OFF");
			mDut.WriteDevice(string.Format("FREQ:CW {0}", 7e9));
			mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT ON");

			//set atten corr to 0
			mDut.WriteDevice(":FREQ:EXT:UPC:CORR:OVER ON");
			// With the correction overridden to 0 dB, each reading shows the raw attenuator step.
			mDut.WriteDevice(":FREQ:EXT:UPC:CORR 0 DB");

			//set atten override on
			mDut.WriteDevice(":FREQ:EXT:ATT:OVER ON");

			// Every path loss and flatness formula is written against this nominal -15 dBm output.
			mDut.WriteDevice(string.Format("sour:pow {0} dBm", -15.0));

			//Find the path loss values
			MeasurePathLoss();

			//calibrate each step in the list of steps to calibrate
			foreach(int step in mAttenSteps2Cal)
			{
				CalibrateAttenStep(step);

				if (step == SAXCALATTENSTEP)
				        doSAXCal();
			}

			fillFlatnessArray();
			// Select the attenuator step for each setting
			updateSelection();

			// mPassStatus is cleared by any failing point in any step and is never set back during
			// the run.
			UpdateStatus(mPassStatus);
			return Status;
		}

		/// <summary>
		/// Derive the flatness values of steps 41 and above from the measured steps.
		/// </summary>
		private void fillFlatnessArray()
        {
			// On revision 1, row 41 was measured with latch value 128 and is copied here before
			// the loop below overwrites it.
			List<double> stepFortyOne = new List<double> { };
			Agilent.Apa.MfgTools.MfgUtils.LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, "************* Calculated values *************");

			if (UPCRev == 1)
			{
				for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
				{
					stepFortyOne.Add(mUPCAttenStepFlatness[41][i]);
				}
			}

			for (int j = 41; j <= 79; j++)
			for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
					{
						// Each row from 41 to 79 is row 40 plus the offset of row j-40 from row 0.
						// For example, if row 0 is 100, row 1 is 1100 and row 40 is 40500, then
						// row 41 becomes 41500.
						mUPCAttenStepFlatness[j][i] = mUPCAttenStepFlatness[40][i] + (mUPCAttenStepFlatness[j - 40][i] - mUPCAttenStepFlatness[0][i]);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, string.Format("step: {0}\tFreq: {1}\tCorr: {2}", j, mUPCRfChainIndexArray[i] / 1000, mUPCAttenStepFlatness[j][i]));
					}

			if (UPCRev == 1)
			{
				for (int j = 80; j <= 119; j++)
				for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
					{
						// This reduces to stepFortyOne minus row 0 plus row j-40, where row j-40
						// is one of the rows 40 to 79 derived above.
						mUPCAttenStepFlatness[j][i] = stepFortyOne[i] - mUPCAttenStepFlatness[0][i] + mUPCAttenStepFlatness[40][i] + (mUPCAttenStepFlatness[j - 40][i] - mUPCAttenStepFlatness[40][i]);
						LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, string.Format("step: {0}\tFreq: {1}\tCorr: {2}", j, mUPCRfChainIndexArray[i] / 1000, mUPCAttenStepFlatness[j][i]));
					}

				for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
				{
					// The two top rows extend row 119 by 1 and 2 stored units, which is 0.001 and
					// 0.002 dB at the ×1000 scale.
					mUPCAttenStepFlatness[120][i] = mUPCAttenStepFlatness[119][i] + 1;
					mUPCAttenStepFlatness[121][i] = mUPCAttenStepFlatness[119][i] + 2;
				}
			}
			else
			{
				for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
				{
					// Layouts other than revision 1 end at row 81 and are built from row 79 in the
					// same way.
					mUPCAttenStepFlatness[80][i] = mUPCAttenStepFlatness[79][i] + 1;
					mUPCAttenStepFlatness[81][i] = mUPCAttenStepFlatness[79][i] + 2;
				}
			}
        }

		private void doSAXCal()
		{
			// These analyzer settings (narrow RBW, 0 dB input attenuation, preamp on) stay in
			// force for every later step of the run.
			SetAttenStep(SAXCALATTENSTEP);
			mSA.ResolutionBandwidth_MHz = 0.00001;
			mSA.Attenuation_dB = 0;
			mSA.PreampOnState = true;
			
			// Only frequencies above 5.82 GHz (5.82e6 kHz) and no higher than the maximum cal
			// frequency are measured. Every other point gets 0, which keeps the indexes aligned.
			for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
				if (mUPCRfChainIndexArray[i] <= mUPCMaxFreq_KHz[0] && mUPCRfChainIndexArray[i] > 5.82e6)
				{
					double freq_MHz = mUPCRfChainIndexArray[i] / 1000;
					mDut.WriteDevice(string.Format("FREQ:CW {0}", freq_MHz * 1e6));
					mSA.Frequency_MHz = freq_MHz;
					double lowMeas = mSAMeas.MakeMeas();

					// The correction is the step 60 reading taken with the normal setup minus the
					// reading taken with the narrow-band setup.
					mSAXcal.Add(mSAHighMeas[i] - lowMeas);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, string.Format("SAXcal Freq: {0}\tSAHigh: {1}\tSALow: {2}\tXCal: {3}", freq_MHz, mSAHighMeas[i], lowMeas, mSAXcal[i]));
				}
				else
					mSAXcal.Add(0);
		}

		private void MeasurePathLoss()
		{
			SetAttenStep(15);
		
			for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
				if (mUPCRfChainIndexArray[i] <= mUPCMaxFreq_KHz[0] && mUPCRfChainIndexArray[i] > 5.82e6)
				{
					double freq_MHz = mUPCRfChainIndexArray[i] / 1000;
					mDut.WriteDevice(string.Format("FREQ:CW {0}", freq_MHz * 1e6));
					mSA.Frequency_MHz = freq_MHz;
					double refMeas = mSAMeas.MakeMeas();

					// The path loss is the expected level (-15 dBm minus the stored step 15
					// correction) minus the reading. For example, -15 - 0.2 - (-32.5) = 17.3 dB.
					mPathLoss.Add(-15 - (mUPCAttenStepFlatness[15][i] / 1000.0) - refMeas);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, string.Format("Path Loss Freq: {0}\tmeasPower: {1}\tRef Corr: {2}\tPathLoss: {3}", 
						freq_MHz, refMeas, mUPCAttenStepFlatness[15][i] / 1000.0, mPathLoss[i]));
					this.PauseService.Check(this);
				}
				else mPathLoss.Add(0);
		}

		private void updateQuiescent()
		{
			//set config value from the current date and time
			uint configVal;
			uint minute = Convert.ToUInt32(DateTime.Now.Minute);
			uint hour = Convert.ToUInt32(DateTime.Now.Hour);
			uint day = Convert.ToUInt32(DateTime.Now.Day);
			uint month = Convert.ToUInt32(DateTime.Now.Month);
			uint year = Convert.ToUInt32(DateTime.Now.Year);

			// The date is packed into bit fields: minute in bits 0-5, hour in 6-10, day in 11-15,
			// month in 16-19 and year from bit 20.
			configVal = (year << 20) + (month << 16) + (day << 11) + (hour << 6) + minute;
			mUPCAttenFlatnessConfig[0] = Convert.ToDouble(configVal);
		}

		private void CalibrateAttenStep(int step)
		{
			// The output level is restored to -15 dBm before every step.
			mDut.WriteDevice(string.Format("sour:pow {0} dBm", -15.0));
			double measVal, xCal;
			string strFlag = "";

			SetAttenStep(step);

			int goodDataIndx = 0;
			for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
				if (mUPCRfChainIndexArray[i] <= mUPCMaxFreq_KHz[0] && mUPCRfChainIndexArray[i] > 5.82e6)
				{
					if (step > SAXCALATTENSTEP)
						xCal = mSAXcal[i];
					else
						xCal = 0;

					mDut.WriteDevice("FREQ:CW " + (mUPCRfChainIndexArray[i] * 1000.0).ToString());
					mSA.Frequency_MHz = (mUPCRfChainIndexArray[i] / 1000.0);
					measVal = mSAMeas.MakeMeas();

					if (step == SAXCALATTENSTEP)
						mSAHighMeas.Add(measVal);

					// The result is stored ×1000. For example, a reading of -55 dBm with 17.3 dB
					// path loss and no xCal gives (-15+55-17.3)×1000 = 22700.
					mUPCAttenStepFlatness[step][i] = (-15 - measVal - mPathLoss[i] - xCal) * 1000;

					//Fail if the measured attenuation is above 28 dB or below 15 dB.
					if (((step - mUPCAttenStepFlatness[step][i] / 1000) > 28 || (step - mUPCAttenStepFlatness[step][i] / 1000) < 15) && mUPCRfChainIndexArray[i] > 5.9e6)
					{
						strFlag = "***FAIL***";
						Status = PrimaryOutcome.Fail;
						mPassStatus = false;
					}
					else strFlag = "";

					IncrementProgress();
					this.PauseService.Check(this);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Diagnostic, string.Format("step: {0}\tFreq: {1}\tMeasPower: {2}\tPathLoss: {3}\tSAXcal: {4}\tCorr: {5}\t{6}", step, mUPCRfChainIndexArray[i] / 1000, measVal, mPathLoss[i], xCal, mUPCAttenStepFlatness[step][i] / 1000, strFlag));
					// This remembers the last measured column so that points above the maximum
					// frequency can copy it.
					goodDataIndx = i;
				}
				else
				{
					// A 0 placeholder keeps mSAHighMeas aligned with the frequency index.
					if (step == SAXCALATTENSTEP)
						mSAHighMeas.Add(0);

					// Points above the maximum take the last measured value; points at or below
					// 5.82 GHz keep the value loaded from the file.
					if (mUPCRfChainIndexArray[i] > mUPCMaxFreq_KHz[0])
						mUPCAttenStepFlatness[step][i] = mUPCAttenStepFlatness[step][goodDataIndx];
				}
		}

		
		/// <summary>
		/// if step =41 set it to 128, otherwise set the step to the value in the GetCalArray
		/// </summary>
		private void SetAttenStep(int step)
		{
			double sendVal;

			// Every other step is used directly as an index into the latch list.
			if (step == 41)
				sendVal = 128;
			else
				sendVal = mUPCAttenStepLatch[step];
			
			mDut.WriteDevice(string.Format("FREQ:EXT:ATT:SECT {0}",sendVal));
		}

		protected void updateSelection()
		{
			mMaxCorrection = new System.Collections.Generic.List<double>();
			mMinCorrection = new System.Collections.Generic.List<double>();

			// If no frequency of a row falls strictly between 6 GHz and the maximum, that row
			// keeps the sentinel max of -999999.
			for (int i = 0; i < mUPCAttenStepFlatness.Count; i++)
			{
				double tempMax = -999999;
				double tempMin = 9.999999E6;

				for (int j = 0; j < mUPCAttenStepFlatness[i].Count; j++)
					if (mUPCRfChainIndexArray[j] > 6E6 && mUPCRfChainIndexArray[j] < mUPCMaxFreq_KHz[0])
					{
						tempMax = Math.Max(tempMax, mUPCAttenStepFlatness[i][j]);
						tempMin = Math.Min(tempMin, mUPCAttenStepFlatness[i][j]);
					}

				mMaxCorrection.Add(tempMax);
				mMinCorrection.Add(tempMin);
			}

			//Select for each setting the step whose correction comes closest to -15 dB
			double lowestStep = mUPCAttenStepBase[0];
			for (int i = 0; i < mUPCAttenStepSelection.Count; i++)
			{
				double settingAtten;
				double corr_max, delta;
				int indx = 0;
				// Setting i stands for the base step value minus i, so it falls by 1 per index.
				settingAtten = lowestStep - (i);

				for (int j = 0; j < mUPCAttenStepFlatness.Count; j++)
				{
					corr_max = mMaxCorrection[j] / 1000;
					double corr_best = mMaxCorrection[indx] / 1000;
					delta = settingAtten + corr_best;
					double delta_new = settingAtten + corr_max;

					// A later row replaces the current choice only when it is strictly closer, so
					// ties keep the lower row. For example, with settingAtten 10, a row whose max
					// is -24800 gives -14.8, which is 0.2 from -15.
					if (Math.Abs(delta_new - (-15)) < Math.Abs(delta - (-15)))
					{
						indx = j;
					}
				}

				mUPCAttenStepSelection[i] = indx;
			}
		}

		protected override void UserCleanup()
        {
			// All overrides set in run are released and the external state is cycled, whatever the
			// outcome.
			mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT OFF");
			mDut.WriteDevice(":FREQ:EXT:BYPASS:CORR:OVER OFF");
			mDut.WriteDevice(":FREQ:EXT:UPC:CORR:OVER OFF");
			mDut.WriteDevice(":FREQ:EXT:ATT:OVER OFF");
			mDut.WriteDevice(":FREQ:EXT:STAT OFF");
			mDut.WriteDevice(":FREQ:EXT:STAT ON");

			// The flatness table is written back only on a pass, so a failed or aborted run leaves
			// the stored table unchanged.
			if (Status == PrimaryOutcome.Pass)
				Write2DimCalArray(string.Format("UPC{0}: ATTEN STEP FLATNESS", UPCPrefix), mUPCAttenStepFlatness);
			CalibrationEnd();
			base.UserCleanup();
			mDut.WriteDevice(":FREQ:EXT:SERV:CAL:FLUSH");

			// On a pass the data is flushed again, and the back command is sent only after the
			// operation-complete wait returns.
			if (Status == PrimaryOutcome.Pass)
			{
				mDut.WriteDevice(":FREQ:EXT:SERV:CAL:FLUSH");
				mDut.OperationComplete();
				mDut.WriteDevice("FREQ:EXT:SERV:CAL:BACK");
			}
		}

#region declareParameters
		[Resource(ResourceKind.Submodule, "SA")]Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer mSA;

		private Agilent.CalTest.Common.CommonTypes.SpecAnalyzerMeas mSAMeas;

		#region Cal File/UPC Correction Values
		protected System.Collections.Generic.List<double> mUPCRfChainIndexArray;
		protected System.Collections.Generic.List<double> mUPCAttenStepLatch;
		protected System.Collections.Generic.List<double> mUPCMaxFreq_KHz;
		protected System.Collections.Generic.List<double> mUPCAttenStepSelection;
		protected System.Collections.Generic.List<System.Collections.Generic.List<double>> mUPCAttenStepFlatness;
		protected System.Collections.Generic.List<double> mQuiecentTemp;
		protected System.Collections.Generic.List<double> mUPCRFFlatnessConfig;
		protected System.Collections.Generic.List<int> mAttenSteps2Cal;
		protected System.Collections.Generic.List<double> mPathLoss;
		protected System.Collections.Generic.List<double> mUPCAttenStepBase;
		protected System.Collections.Generic.List<double> mUPCAttenFlatnessConfig;
		#endregion

		/// <summary>
		/// Set only by the abort choice in setup.
		/// </summary>
		private bool mAbortFlag = false;
		private bool mPassStatus = true;
		
		private System.Collections.Generic.List<double> mMaxCorrection;
		private System.Collections.Generic.List<double> mMinCorrection;
		/// <summary>
		/// Indexed by RF chain position and filled only while step 60 is being handled.
		/// </summary>
		protected System.Collections.Generic.List<double> mSAXcal;
		protected System.Collections.Generic.List<double> mSAHighMeas;
		protected System.Collections.Generic.List<double> mPowerOffset;

		private int UPCRev;
		/// <summary>
		/// This is built into every calibration array name, so it must be set before any array is
		/// read.
		/// </summary>
		private string UPCPrefix;
#endregion
	}
}
