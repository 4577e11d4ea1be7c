#region Using directives

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.Math;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
// CalTest Common
using Agilent.CalTest.Common;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
// CalTest Module Specific
using Agilent.CalTest.Modules.MxgCalibration;

#endregion

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>
	/// <b> Op Amp Band Power Calibration </b>
	/// We will use the low freq power sensor.  It's not in the test flow because its running 
	/// some channel so we can't tell what hardware its checking.  So it needs to be 
	/// a mini-module.  Do this after the ALC quick cal.
	/// It modifies RF: ALC AM MOD GAIN
	/// Note #1: The 100.001 MHz ALC Quick Cal entry will automatically be updated to the ALC 20ms Pre Level Mod calibration array
	/// </summary>
	[CalTestAlgorithm(125, "Op Amp Band Power Calibration", OperationTypeEnum.Adjustment, OperationRecoverTypeEnum.Restart)]
	[DesignerCategory("Code")] // We use the code category to ensure that the following meta data is not modifiable (read only)
	public class CalOpAmpBandPower : MxgAdjustmentBase
	{
		[Resource(ResourceKind.PowerSensor, "LF")]
		private IPowerSensor mPowerSensor;
		private double mOpampBand;
		
		#region Constructors
		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="container">container for the component</param>
		public CalOpAmpBandPower(System.ComponentModel.IContainer container)
			: base(container)
		{
		}

		/// <summary>
		/// Default constructor
		/// </summary>
		public CalOpAmpBandPower()
			: base()
		{
		}

		#endregion

		/// <summary>
		/// Called to allow the module writer to add code that needs to run immediately after InnerAssemble()
		/// </summary>
		protected override void UserAssemble()
		{
            base.UserAssemble();

			mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this,"LF",typeof(IPowerSensor),true);
		}

		/// <summary>
		/// Called to allow the module writer to add code that needs to run before UserRun()
		/// </summary>
		protected override void UserSetup()
		{
			base.UserSetup();

            // Must be paired with CalibrationEnd in UserCleanup.
            CalibrationBegin();

            //save old opamp band
			mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2); 
            //set opamp band to 12000 to prevent opamp band switching
			mDut.WriteCal("RF: RF BANDCROSS", 2, 12000); //Writes a value without needing to export to a file.
			mDut.RefreshCals();
			
            // The sensor is reset before its averaging, resolution and rate are configured, so
            // these settings are not overwritten by the reset.
            mPowerSensor.Reset();
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3;
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages = -1; // set averaging results to read once averaging dsp has completed
		}

		/// <summary>
		/// Called to allow the module writer to add code that will clean up resources that were set up when user setup was called 
		/// </summary>
		protected override void UserCleanup()
		{
            //restore opamp band
			mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand); //Writes a value without needing to export to a file.
			mDut.RefreshCals();
			
			// Flushed again after a pass, which flushed the run's band crossing, so the restored
			// value persists; after a failure or abort nothing is flushed.
			if (Status == PrimaryOutcome.Pass)
				mDut.FlushCal();
            Dut.Reset();

			CalibrationEnd();
            base.UserCleanup();
		}

        /// <summary>
        /// This is the function that gets run when the tests are executed.
        /// </summary>
        /// <param name="vars">This is an array of object. One element is passed to the modile for each data variable selected by the author.</param>
		public override PrimaryOutcome UserRun(object[] vars)
		{			
			// assume pass (assume cal will run successfully)
			bool retVal = true;

            //set cursor
            base.SetProgressBarStepsForPercentage(2,10);
					
			// In order to achieve good accuracy for the second OAB at 20 MHz the
			// ALC AM AMOD GAIN must be changed slightly at the 100 MHz ALC chain pnt. QC
			List<double> alcAmModGain = GetCalArrayForRead("RF: ALC AM MOD GAIN");
			// Element 4 is treated as the 100 MHz ALC chain point. The whole array is read,
			// patched at that index, and written back before the offset search runs.
			alcAmModGain[4] = .99996965;
			Dut.WriteCalArray("RF: ALC AM MOD GAIN", alcAmModGain);
			Dut.RefreshCals();

            base.IncrementProgress();

			// this cal made OAB offset worse at 10 Mhz bug 5589.
			retVal &= calOffset();

            base.IncrementProgress();

			// Measure power at OABSCALE DAC = 16384.
			if (retVal && !AbortRequested)
                retVal = calPowerAt16384Dac() ? retVal : false;

            // The abort check runs first, so an aborted run is reported as Aborted even if retVal
            // is false.
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "A user abort occurred during the calibration.");
                Status = PrimaryOutcome.Aborted;
            }
            else if (!retVal)
                Status = PrimaryOutcome.Fail;
            else
            {
                Status = PrimaryOutcome.Pass;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "FLUSHing the calibration array from RAM to NVRAM.");
                // Nonvolatile storage is updated from RAM only when both steps passed.
                mDut.FlushCal();
            }


			return Status;
		}


        /// <summary>
        /// Perform the op-amp offset calibration.  Save the results in the CalData object.
        /// </summary>
        /// <returns>
        /// True if the calibration succeeded in finding a good value
        /// False if otherwise.
        /// </returns>
		private bool calOffset()
		{
			//this routine hacks in the offset averaging write then performs an am cal offset
			//continual readjustment using the mod sensitivity results

            string setting = "RF: AM_CAL_OFFSET";
            string abusName = "RF: OPAMP_BAND";
            double currentValue = 0.0;
            double errorValue = 0.0;
            double tinyStep = 0.00001;                       // Since this is a small cal, use small step size
            int maxIterationsAllowed = 35;
            int minUseResultValue = 0;
            int exitStatus;
            bool ret;

            double upperSoftwareLimit = 250;
            double lowerSoftwareLimit = -250.0;

            // The offset DAC is searched from -32768 to 32768, while results outside ±250 are
            // flagged by the software limits below.
            SignedDacSetting offsetDac = new SignedDacSetting(Dut, setting, 0, -32768, 32768, 1, 16);
            AbusMeas offsetMeas = new AbusMeas(Dut, abusName, 0, 0, 20, 256);
            MinimizeOffsetIteration offsetIteration = new MinimizeOffsetIteration("", offsetDac, offsetMeas, currentValue, errorValue, 0d, tinyStep, 0d, maxIterationsAllowed);

            // Start RF board
            Dut.Frequency_MHz = 1;
            // Both AM latches are zeroed at 1 MHz so the offset search starts from a known state.
            Dut.WriteLatch("RF: AM_CAL_SCALE", 0);
            Dut.WriteLatch("RF: AM_CAL_OFFSET", 0);

            // Search for lowest measurement error on AM Offset DAC
            ret = IterationRoutines.minimizeOffset(offsetIteration, out minUseResultValue, out exitStatus);

            // Handle results
            if (ret)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Op-amp offset cal result is " + offsetDac.SettingValue + " (RF: AM_CAL_OFFSET)");
                // Index 4 of the pre-ALC-gain offset array receives the new offset, matching the
                // chain point patched in UserRun.
                UpdateIndexedResult("RF: ALC AM MOD OFFSET PRE ALC GAIN", 4, offsetDac.SettingValue, "", upperSoftwareLimit, lowerSoftwareLimit);
                List<double> newOffset = GetCalArrayForReadWrite("RF: ALC AM MOD OFFSET PRE ALC GAIN");
                newOffset[4] = offsetDac.SettingValue;
                CommitModifiedArrayToDut(ret, "RF: ALC AM MOD OFFSET PRE ALC GAIN");
                Dut.RefreshCals();
            }
            else
            {
                // The sentinel value -99999 is recorded so the result falls outside the ±250
                // limits while the cal array is left alone.
                UpdateIndexedResult("RF: ALC AM MOD OFFSET PRE ALC GAIN", 4, -99999.0, "", upperSoftwareLimit, lowerSoftwareLimit);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "The op-amp offset calibration has failed.  Cal array will not be updated.");
            }
            return ret;
        }


        /// <summary>
        /// This function calibrates Power at the calibrated OpAmp IF settings.
        /// 
        /// DESCRIPTION:
        /// - Copies "RF: OPAMP CHAIN INDEX" calibration array to "RF: OPAMP 16384DAC VOLTS"
        /// - Reads from power meter and converts to peak voltage
        /// - Checks power rails.  If too low, cal fails to prevent a test failure in software
        /// 
        /// Metrics goals:  
        /// By setting the OAB_SCALE DAC to 16,384 on an MXG, it'll use 2VRMS from the upconverter.  The change corrects for the DAC
        /// values.  The second OAB measurement (which is at 20 MHz) can be +/- 0.5 dB of the first OAB value, which is at 10 MHz.
        /// 
        /// NOTES:
        /// Minimum Modulation Sensitivity Failure is usually due to a bad power meter cal for the chosen frequencies.
        /// </summary>
        /// <returns>
        /// True if the calibration succeeded
        /// False if otherwise
        /// </returns>
		private bool calPowerAt16384Dac()
		{	
			bool retVal = true;
			
			// Copy "RF: OPAMP CHAIN INDEX" calibration array to "RF: OPAMP 16384DAC VOLTS"
			List<double> opampChainIndexMHz = GetCalArrayForRead("RF: OPAMP CHAIN INDEX");
			
			// Convert kHz to MHz
            MiscUtils.Scale(opampChainIndexMHz, 0.001);
			
			// The scratch arrays that we need for this measurement
			List<double> opampChainIndexNewVolts = new List<double>();

			//Read power sensor, save in peak volts
			double measuredPower_dBm;
			
			// For peak voltage calcs 
			double minPower_dBm = 2.0;
			double measuredPower_V = 0;
			
			// For the case where we skip re-measuring a duplicate chain index
			double prevFreq = 0.0;
			
			// Peak voltage corresponding to the minimum power
			double powerFloor = Math.Sqrt(Math.Pow(10d,minPower_dBm/10d)/1000d*50d)*Math.Sqrt(2d);
	

			// enable RF
			Dut.RFState = true;
			
			//Helper class for measurements
            PowerMeterMeas powMeas;
            int averages = 10;
            bool zeroing = false;
	
            // IndexOf returns the first position of the last chain frequency, so any repeated
            // copies of that final value at the end of the array are excluded from the progress
            // count. For example, with [10, 20, 30, 30, 30] MHz this gives 2 + 1 = 3 measured
            // points.
            int numChainPointsToMeasure = opampChainIndexMHz.IndexOf(opampChainIndexMHz[opampChainIndexMHz.Count - 1]) + 1;

            // set progress bar with steps per chain point
            this.SetProgressBarStepsForPercentage(numChainPointsToMeasure + 2, 90);

			// Create the power Meter
           powMeas = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, zeroing, averages);

            // Measure output power for all IF frequencies with the 16384 DAC value.  Returns amplitude value in VOLTS.
            IXYGraphProperties graphProperties;
            IXYCurveProperties curveProperties;
            CreateGraph(opampChainIndexMHz, out graphProperties, out curveProperties);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "\nOutput power with RF: OAB_SCALE set to 16384");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\n{0,15} {1,15} {2,15} {3,7}", "Freq (MHz)", "Power (dBm)", "Vpeak (V)", "Status"));
            foreach (double freqMHz in opampChainIndexMHz)
			{
                // A frequency equal to the previous one reuses the last measured voltage, so the
                // stored array stays the same length as the chain index array without measuring
                // again.
                if (freqMHz == prevFreq)
                    opampChainIndexNewVolts.Add(measuredPower_V);
                else
                {				
				    // Set all frequencies.
				    Dut.Frequency_MHz = freqMHz;

                    Dut.SetAtten(0);
				    // AM scale at full positive range and OAB_SCALE at 16384 set the fixed drive
				    // level that this array characterizes. Both latches are rewritten at every
				    // frequency.
				    Dut.WriteLatch("RF: AM_CAL_SCALE", 32767);
				    Dut.WriteLatch("RF: OAB_SCALE", 16384);
				    // Settling time after the frequency and latch changes, before the sensor is
				    // synchronized and read.
				    MiscUtils.sleep(500);   
                    mPowerSensor.OperationComplete();

                    // Take several power measurements and use the last one.  This stabilizes freq switching errors.
                    for (int r = 0; r < 3; ++r)
                        powMeas.MakeMeas(freqMHz);

                    // Real meas
				    measuredPower_dBm = powMeas.MakeMeas(freqMHz);
				    // Same dBm-to-peak-volts conversion as the floor above, so a reading below 2
				    // dBm always falls below the limit passed to UpdateFrequencyIndexedResult.
				    measuredPower_V = Math.Sqrt(Math.Pow(10d,measuredPower_dBm/10d)/1000d*50d)*Math.Sqrt(2d);

                    string logMsg = String.Format("{0,15} {1,15:f3} {2,15:f6}", freqMHz, measuredPower_dBm, measuredPower_V);

                    base.GraphingService.AddPointToCurve(graphProperties, curveProperties, freqMHz, measuredPower_dBm);

				    // Verify that our band can be calibrated so low in power
				    if (measuredPower_dBm < minPower_dBm)
				    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, string.Format("Power too low!!!  Freq: {0} MHz   Power: {1} dBm   Peak Voltage: {2} V", freqMHz, measuredPower_dBm, measuredPower_V));
					    // Only a flag is set here; the loop keeps measuring so every point is
					    // logged and graphed, and the array write below is skipped.
					    retVal = false;
                        logMsg += "    FAIL";
				    }
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, logMsg);
    
                    opampChainIndexNewVolts.Add(measuredPower_V);
                    prevFreq = freqMHz;

                    // update progress
                    base.IncrementProgress();

                    //check to see if user cancelled
                    if (AbortRequested)
                        break;
                }

			}
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "");

			// Set new voltages to their new values at each freq points in "RF: OPAMP 16384DAC VOLTS".  
			// Keep in mind that the chain points are in the center of bands so there is 
			// continuity from chain point to chain point.
			for (int count = 0; count < opampChainIndexNewVolts.Count; count++)
			{
				UpdateFrequencyIndexedResult("RF: OPAMP 16384DAC VOLTS",
				                             opampChainIndexMHz[count],
				                             opampChainIndexNewVolts[count],
				                             "V",
				                             double.PositiveInfinity,
				                             powerFloor);
			}

            base.IncrementProgress();

            // Check to see if user cancelled
            if (AbortRequested)
                return false;

            //write results or update status
			if (retVal)
			{
				// Written only when every point met the power floor and no abort occurred, so a
				// partial or failing sweep leaves the instrument array unchanged.
				Dut.WriteCalArray ("RF: OPAMP 16384DAC VOLTS", opampChainIndexNewVolts);
				Dut.RefreshCals();
			}
			else
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, "The op-amp power calibration has failed.  Cal array will not be updated.");
			
            base.IncrementProgress();

			//return a result
			return retVal;

		}// end calPowerAt16384Dac
		
        // Cheaper to copy and paste than implement this generally
        private void CreateGraph(List<double> opampChainIndexMhz, out IXYGraphProperties graph, out IXYCurveProperties curve)
        {
            graph = GraphingService.GetGraphProperties();
            curve = GraphingService.GetCurveProperties();

            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.Triangle;
            curve.Label = "Power";

            graph.Name = OperationName;
            graph.Title = "Power with OAB_SCALE DAC at 16384";
            graph.YAxisLabel = "Power (dBm)";
            graph.XAxisLabel = "Frequency (MHz)";
            // Assumes a non-empty chain index array sorted ascending, so the first and last
            // entries bound the X axis.
            graph.XAxisMin = opampChainIndexMhz[0];
            graph.XAxisMax = opampChainIndexMhz[opampChainIndexMhz.Count - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            base.GraphingService.PlotCurveOnGraph(graph, curve);
        }
	}// end calopamp
}
