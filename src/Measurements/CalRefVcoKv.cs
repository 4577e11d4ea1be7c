using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.Gondor.Base;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;

// MXG Calibration Includes
using Agilent.Apa.MfgUtils.MxgUtils;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>
	/// CalRefVcoKv -- MXG module for calibration of Ref Vco Kv
	/// </summary>
	[DesignerCategory("Code")]
	[CalTestAlgorithm(103, "Reference VCO Kv Calibration", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.RecoverData)]
	public class CalRefVcoKv : MxgAdjustmentBase
	{
		#region Constructors

		public CalRefVcoKv(System.ComponentModel.IContainer container) : base(container) { }
		public CalRefVcoKv() { }
	   
		#endregion

		#region Instrument Resources
		
		[Resource(ResourceKind.Unspecified, "SA")]
		private Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer mSpecAnalyzer;

		#endregion
	
		#region Private Data

		private int mIntEnable; 
		private List<double> mCalArrayRefMisc = new List<double>();
     
		#endregion
		
		#region Module Implementation  
		
		protected override void UserAssemble()
		{
			// Call base class method
			base.UserAssemble();

			// Obtain instrument resources
			mSpecAnalyzer = (Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(Agilent.Etms.MeasurementDrivers.Interfaces.ISpectrumAnalyzer), true);
		}
		/// <summary>
		/// Setup -- Sets up instruments to be ready for test
		/// </summary>
		protected override void UserSetup()
		{
			// Call base class method
			base.UserSetup();

			CalibrationBegin();

			// Remember this cal array entry
			mCalArrayRefMisc = GetCalArrayForReadWrite("RF: REF MISC");
			
			// Set up SA for ref frequency measurement
			// Set up with internal reference
			mSpecAnalyzer.InternalReferenceState = true;
			mSpecAnalyzer.Preset();
			mSpecAnalyzer.OperationComplete();

			// SA to output its internal ref
			mSpecAnalyzer.InternalReferenceOutState = true;
			mSpecAnalyzer.OperationComplete();

			// Switch to DUT internal ref
			if (IsHouseStdConnectedToSA) mSpecAnalyzer.InternalReferenceState = false;
			else mSpecAnalyzer.InternalReferenceState = true;
			// The SA follows the house standard only when one is connected. Otherwise it stays on
			// its internal reference, and the lock check below applies in both cases.
			mSpecAnalyzer.OperationComplete();
			
			// Wait for tracking to stabilize after changing the ref source
			MiscUtils.sleep(1000);
			
			// Throw an exception if SA's frequency reference is unlocked
			if (!mSpecAnalyzer.ReferenceFrequencyLocked)
				throw new Exception("SA frequency reference is unlocked.  If SA is set to use a 10MHz house standard, make sure this signal is present on the Ext Ref port.");

			// Setup main DUT switches
			// We want source auto and external reference 

			// Setup source to auto, should use either module generated signal path
			Dut.WriteDevice("ROSC:SOURCE:AUTO ON");
			Dut.OperationComplete();

			// Poll for up to 5 seconds, with no delay between reads, until the DUT reports that it
			// has left its internal reference. Auto source switches to external only when a
			// reference is present.
			DateTime timeout = DateTime.Now.Add(new TimeSpan(0,0,5));
			bool found;
			do
			{
				found = Dut.InternalFrequencyReference == false;
			}
			while ((!found) && (DateTime.Now.CompareTo(timeout) < 0));
			
			if (!found)
			{
				throw new Exception ("DUT did not sense the external 10 MHz reference.  Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.");
			}

			// Must turn off the Ref ALL and N DIVIDER bits since Delta SigMA 
			// and Ref Clk are not switched
			mIntEnable = (int)Dut.ReadLatch("RF: INT_ENABLE");
			Dut.WriteLatch("RF: INT_ENABLE", mIntEnable & 0xfffffb07);

			// Initialize ref divider for known state
			Dut.WriteDevice("DIAG:REF:NF 40");
			
			// Divide by 3 divider
			// In MXG this will give us a 10 MHz reference
			// In MXA this will divide the 30 MHz Vtune reference to 10 MHz
			Dut.WriteLatch("RF: REF_DIVIDER", 3);
			// These reference PLL control and gain/bandwidth words put the loop in a fixed state
			// for the Kv measurement. They are not restored directly here and rely on the Reset in
			// cleanup.
			Dut.WriteLatch("RF: REF_CTL", 2);
			Dut.WriteLatch("RF: REF_PLL_CONTROL", 43);
			Dut.WriteLatch("RF: REF_PLL_GAIN_BW", 155);  
		}

		protected override void UserCleanup()
		{
			// Call base class version
			base.UserCleanup();

			// Reload and flush the calibration data so the Kv written to mCalArrayRefMisc is
			// committed before the DUT is reset.
			Dut.RefreshCals();
			Dut.FlushCal();

			// Restore SA state
			mSpecAnalyzer.InternalReferenceState = true;
			mSpecAnalyzer.InternalReferenceOutState = true;
			mSpecAnalyzer.Reset();
			mSpecAnalyzer.OperationComplete(3000);

			// Restore dut switches
			Dut.WriteLatch("RF: INT_ENABLE", mIntEnable);
			// Return the DUT to a 10 MHz external reference with automatic source selection,
			// undoing the setup forced above.
			mDut.WriteDevice("ROSC:FREQ:EXT 10e6");
			mDut.WriteDevice("ROSC:SOUR:AUTO ON");
			
			// reset adjustment layer
			this.Dut.Reset();

			// Pairs with CalibrationBegin in UserSetup and runs after the DUT has been restored.
			CalibrationEnd();
		}
		public override PrimaryOutcome UserRun(object[] vars)
		{
   			//*********************************************************************
			// Variable Declarations
			//*********************************************************************
			Status = default(PrimaryOutcome);

			// Local Variables
			string MyClass = "CalRefVcoKv.run";
			string cmdString;
			string info = "";
			bool pass = true;
			// This flag is a local constant false, so the tuning plot below runs only if it is
			// edited to true.
			bool PLOTTING_ON = false;
			
			// Reference Divider Values
			// Control Ref Vco Kv on the N Divider
			int refCalIndex = 2;
			int curveDegree = 1;
			int measDelayMsec = 500; // Settling time before taking a measurement.
    		int mxaDelayMsec = 20;
			int nPLCs = 64;
			int i=0;
			
			// Setup arrays for Curve Fitting
			double[] tuneVoltageArray = new double[3];
			// The target reference frequencies sit at 100 MHz ±100 Hz. Their count must match
			// tuneVoltageArray, which is sized 3.
			double[] fitArray = { 99999900, 100000000, 100000100 };
			
			double[] coef = new double[2];
			double targetFreq = 0;
			double tuneVoltage = 0;

			// Used in calculating the reference frequency
			double kv = 0;
			double exactRefNf = 0;
			double refNf = 40;
			const double muxFreq = 2.5e+06;

			// Initial Conditions
			double kvSpecMin = 50;
			double kvSpecMax = 450;

    		// Setup MAXWELL measurements
    		const string MUXout = "RF: MUAT_TUNE_VOLT";  // readback of tune voltage to reference synthesizer
    		AbusMeas meas = new AbusMeas(mDut, MUXout, 0, measDelayMsec, mxaDelayMsec, nPLCs);


			//*********************************************************************
			// Initialize Results
			//*********************************************************************			
			SetProgressBarTotalSteps(5);

			// Progress totals 5 steps: this one, one per fit point (3) and the final step. The
			// plot branch adds further increments beyond that total.
			IncrementProgress();
			info = string.Format("\n{0,20} {1,15} {2,15}", "Reference N.f", "Reference Freq", "Tune Voltage");
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, info);
			
			//*********************************************************************
			// Measure the Fine loop output
			//*********************************************************************
			// Reference Initial State
			for (i = 0; i <= fitArray.GetUpperBound(0) && !AbortRequested; i++)
			{
				IncrementProgress();
				// refNf is related to the Mux Out pin partiuclar Ref divider setting
				// NInteger /2.5e+06 (Mux out pin frequency)
				refNf = fitArray[i]/muxFreq;
				
				// Each NF value is the target frequency over the 2.5 MHz mux frequency: 99999900
				// gives 39.99996, 100000000 gives 40 and 100000100 gives 40.00004. That is a ±100
				// Hz step around the N of 40 set in UserSetup.
				Dut.WriteDevice(string.Format(CultureInfo.InvariantCulture,
					"DIAG:REF:NF {0}",refNf));
				// Let the reference loop settle at the new NF before measuring. AbusMeas adds its
				// own 500 ms delay on top of this.
				MiscUtils.sleep(1000);
                
				tuneVoltageArray[i] = meas.MakeMeas();

				// Log fit
				info = string.Format("{0,20:g11} {1,15:g12} {2,15:g11}", 
					refNf, fitArray[i],
					tuneVoltageArray[i]);
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, info);
			}

			//*********************************************************************
			// Curve fit, verify predicted N.f is what we want
			//*********************************************************************
 
			if (!AbortRequested)
			{
				// X is the measured tune voltages and Y is the target frequencies, so with degree
				// 1 the coef[1] read below is used as the slope in Hz/V. The fit's success flag
				// seeds pass, and the range check below can only clear it further.
				pass = MiscUtils.polynomialCurvefit(tuneVoltageArray, fitArray, curveDegree, out coef);
				kv = coef[1];

				info = (string.Format ("\n{0,-20}{1,13:g11}\n", "Ref VCO Kv Calc: ",kv));
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Brief, info);
               
				// The result is reported with its limits before the range check, so an
				// out-of-range Kv is still logged as a result.
				UpdateIndexedResult("RF: REF MISC", refCalIndex, kv, "Hz/V", kvSpecMax, kvSpecMin);
				
				// The 50 to 450 limits apply to the Kv slope in Hz/V.
				if (kv < kvSpecMin || kv > kvSpecMax)
				{
					info = string.Format("{0}{1,13:g11}", "Ref VCO Kv value out of range: ", coef[1]);
					LoggingUtils.logErrorMessage(MyClass, info);
					pass = false;
				}
				else
				{
					// The cal array entry is written only when Kv is within limits. Otherwise the
					// previous value at index 2 is kept.
					mCalArrayRefMisc[refCalIndex] = coef[1];
					info = string.Format("\n{0,-20}{1,13:g11}", "Ref VCO Kv Cal: ", mCalArrayRefMisc[refCalIndex]);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, info);
				}
            
			}
              
			//********************************************************************* 
			// PLOT Tuning Bandwidth
			//********************************************************************* 
			if ((!AbortRequested) && PLOTTING_ON)
			{
				// Print out msg
				info = string.Format("\n{0,15}{1,15},{2,15}", "Reference N.f", "Reference Freq","Tune Voltage");
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, info);
                                
				IXYGraphProperties graph = GraphingService.GetGraphProperties();
				graph.Name = "Reference MUAT Tuning Graph";
				graph.Title = "Reference MUAT Tune vs Frequency";
				graph.YAxisLabel = "MUAT Tune Voltage (V)";
				graph.YAxisMin = -15;
				graph.YAxisMax = 15.0;
				graph.XAxisLabel = "Ref Frequency (MHz)"; 
				graph.XAxisMin = 99.996;
				graph.XAxisMax = 100.004;
				graph.YAxisMaxAutoScale = false;
				graph.YAxisMinAutoScale = false;
				graph.CurveColorAutoMode = false;
				graph.SymbolTypeAutoMode = false;
				
				IXYCurveProperties curve = GraphingService.GetCurveProperties();
				curve.Color = Color.Green;
				curve.SymbolType = SymbolType.XCross;
				curve.Label = "MUAT Tuning Voltage";

				// Load up our graphing service with the graph and curve values
				GraphingService.PlotCurveOnGraph(graph, curve);
				
				IncrementProgress();
				// Ref divider control word measured sweep
				for (i = -40; i <=40 && !AbortRequested; i++)
				{
					IncrementProgress();
					targetFreq = 1e8 + i*100; // Target frequency for the search algorithm
					// Scale the target frequency to an NF value around 40. For example, i = -40
					// gives 99996000 Hz and an NF of 39.9984. The 81 points span 99.996 to 100.004
					// MHz, which matches the graph's X axis.
					exactRefNf = 40.0*targetFreq/1e8;
					cmdString = string.Format ("{0}{1,-12:f10}", "DIAG:REF:NF ", exactRefNf);
					mDut.WriteDevice(cmdString);
					tuneVoltage = meas.MakeMeas();
   					info = string.Format ("{0,15:g11}{1,15:g11}{2,15:g11}",
   						exactRefNf, targetFreq, tuneVoltage);
					LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, info);
						
					GraphingService.AddPointToCurve(graph, curve, targetFreq/1e6, tuneVoltage);
				}
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "");
			}


			// Final Calculation and message
			IncrementProgress();

			// Pass Fail Logic
			if (AbortRequested) Status = PrimaryOutcome.Aborted;
			else if (!pass) Status = PrimaryOutcome.Failed;
            else Status = PrimaryOutcome.Passed;
			
			return Status;
		}
		#endregion
	}
}
