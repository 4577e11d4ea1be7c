namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
   using System;
   using System.ComponentModel;
   using System.Drawing;
   using System.Collections.Generic;
   using System.Globalization;
   using System.IO;

   using Agilent.Apa.Math;
   using Agilent.Apa.MfgTools.MfgUtils;
   using Agilent.Apa.MfgTools.MxgUtils;
   using Agilent.CalTest.Common.CommonTypes;
   using Agilent.CalTest.ModuleCommon;
   using Agilent.Etms.Drivers.Interfaces;
   using Agilent.Etms.MeasurementDrivers;
   using Agilent.Etms.MeasurementDrivers.Interfaces;
   using Agilent.Gondor.Base;
   using Agilent.TMDeveloper.ComponentModel;
   using Agilent.TMDeveloper.ComponentModel.Common;
   using Agilent.TMFramework.ComponentModel;
   using Agilent.CalTest.Modules.MxgCalibration.Utilities;


   /// <summary>
   /// Algorithm for calibration of I/Q Skew (Conditional).
   /// </summary>
   [DesignerCategory("Code")]
   [CalTestAlgorithm(212, "I/Q Skew Calibration SA", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.Manual)]

   public class IQSkewCal2 : IQChannelFlatnessBase
   {
      //***+++>>>>  AUTO-GENERATED CODE (XStart 6/9/2008 2:29:40 PM) >>>>+++***

      // Number of Tones.  Note:  This Algorithm currently only supports 21 tones
      // RF Tone Spacing should be odd multiples of 1.0 MHz
      protected const int NUMBER_OF_TONES = 21;

      // Instruments
      [Resource(ResourceKind.Instrument, "SA")]
      protected ISpectrumAnalyzer mSA = null;
      protected SpecAnalyzerMeas mSAMeas = null;

      // Constructors
      public IQSkewCal2(System.ComponentModel.IContainer container)
         : base(container)
      {
      }

      public IQSkewCal2()
         : base()
      {
      }

      //***---<<<<  AUTO-GENERATED CODE (XEnd) <<<<---***


      protected bool mAbortRequested = false;
      protected bool mConnectionSuccess = false;

      // SA Pre Behaviors
      protected SpecAnalyzerModelType mModelType;
      int mSAOrigTimeout_ms = -1;

      // Reference Input
      protected bool mExternalReference = false;

      
      protected string mRunName = "CalIqSkew2";


      #region NV Ram Accessors

      [Browsable(true),
        DescriptionAttribute("CalIqSkew2"),
        CategoryAttribute("File Name")]

      public override string RunName
      {
         get
         {
            return mRunName;
         }

         set
         {
            mRunName = value;
         }
      }



      #endregion   // NV Ram Accessors



      //***++++++++++++++++++++++++++++++Overrides+++++++++++++++++++++++++++++***

      // User Assemble
      protected override void UserAssemble()
      {
         base.UserAssemble();
         mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));

      }


      // User Setup
      protected override void UserSetup()
      {
         string strDialog = "";
         int iRef = 0;

         base.UserSetup();

         CalibrationBegin();

         strDialog = String.Format(
            "Connection Instructions:\n" +
            "  1.  Connect the Spectrum Analyzer RF Input\n" +
            "      to the MXG RF Output.\n" +
            "  2.  Connect the MXG Reference Input\n" +
            "      to the SA Reference Output.\n" +
            "  3.  Connect the MXG to the communication bus.\n" +
            "  4.  Connect the SA to communication bus.");

         iRef = displayMessage(strDialog);
         
         //***+++>>>>  AUTO-GENERATED CODE (XBegin 6/9/2008 2:29:40 PM) >>>>+++***

         if (iRef == 2)
         {
            mAbortRequested = true;
         }
         else
         {

            // SA Connection!
            string strModel = "";
            try
            {
               strModel = mSA.ModelNumber;
            }
            catch
            {
               // Don't know why this algorithm is called, but prevent problems by returning here
               mConnectionSuccess = false;
               // mConnectionSuccess stays false here, so UserRun returns NotAttempted without
               // touching the instruments.
               return;
            }

            // Store the current SA Timeout 
            mSAOrigTimeout_ms = mSA.TimeOut_ms;

            if (strModel.Contains("E4440A") || strModel.Contains("E4443A") || strModel.Contains("E4445A") || strModel.Contains("E4446A") || strModel.Contains("E4448A"))
            {
               mModelType = SpecAnalyzerModelType.ESA;
               mConnectionSuccess = true;
            }
            else if (strModel.Contains("N9020"))
            {
               mModelType = SpecAnalyzerModelType.MXA;
               mConnectionSuccess = true;
            }

            else if (strModel.Contains("N9030"))
            {
               mModelType = SpecAnalyzerModelType.PXA;
               mConnectionSuccess = true;
            }
            else if (strModel.Contains("N9040"))
            {
               mModelType = SpecAnalyzerModelType.UXA;
               mConnectionSuccess = true;
            }
            else
            {  // Unsupported Model Type
               mModelType = SpecAnalyzerModelType.Unknown;
               mConnectionSuccess = false;
               return;
            }


            // Set the SA for "unlock external reference" in case the spectrum analyzer was previously
            // locked to the external source.
            mSA.InternalReferenceOutState = true;
            // The analyzer needs time to settle on its internal reference before it is reset.
            MiscUtils.sleep(500);  // Give the SA time to switch to internal reference.


            // Reset MXG to begin his sub-module test
            mDut.Reset();

            // Clear the RF source output errors
            // Instrument MUST be on for ESG ALC control word to be set,
            // and for ARB board to have repeatable pedestal leakage levels.
            mDut.RFState = true;
            // The RF output is toggled off and on after reset so the source comes up in a
            // repeatable output state before errors are cleared.
            System.Threading.Thread.Sleep(200);
            mDut.RFState = false;
            mDut.RFState = true;

            mDut.OperationComplete();
            mDut.ClearErrorQueue();


            // Initialize the SA
            mSA.Reset();
            mSA.Preset(); // Newer SA models follow a preset with an alignment
            mSA.Align("OFF"); // This will skip post Align errors (not handle them)
            mSA.OperationComplete();
            mSA.ClearErrorQueue();

            // Reset the SA timeout
            if (mSAOrigTimeout_ms > 0)
               mSA.TimeOut_ms = (mSAOrigTimeout_ms);



         }
      }


      // User Run
      public override PrimaryOutcome UserRun(object[] vars)
      {

         bool bDebug = false;                 // Debug mode on/off true/false
         bool bWriteCals = true;              // Conditional final write cals to fw in case you just want to examine the limit lines and resulst, set to true for production

         bool bPass = true;
         string strMessage = "";
         string strCommand = "";

	   	int iMaxIter = 25;
	   	int iIter = 0;
         int iTotalProgressSteps = 0;

         int iNumPairs = 3;
         double dblIQSkewPsTotal = 0;
         double dblCarrierFreqHz = 2190000000d;
         double dblTargetAmplitudedBm = -10d;

         double dblToneFreqSpacingHz = 8e+6;  // got an error at 3.8 MHz

         // Trunc and floor to integer
         dblToneFreqSpacingHz = System.Math.Floor(dblToneFreqSpacingHz);

         double dblIQSkewPs = 0.0;
         double dblMinIQSkewLimitPs = -1000;
         double dblMaxIQSkewLimitPs = 1000;
         double dblOldIQCalStart = 0.0;
         double dblOldIQCalStop = 0.0;
         double dblOffsetFreq = 0.0;

         double[] frequencyIndexHz = new double[NUMBER_OF_TONES];
         double[] iqPhaseImbalance = new double[NUMBER_OF_TONES];
         double[] iqMagnitudeImbalance = new double[NUMBER_OF_TONES];
         double[] saFlatnessCorrection = new double[NUMBER_OF_TONES];
         double[] qualMagnitude = new double[NUMBER_OF_TONES];
         double[] iMagnitude = new double[NUMBER_OF_TONES];
         double[] qMagnitude = new double[NUMBER_OF_TONES];
         double[] iqMagnitude = new double[NUMBER_OF_TONES];


         uint iSetupKey = 0;

         int iSAInitialAttenuation_dB = 10;
         int iSAFinalAttenuation_dB = 20;
         int iSANumPoints = 8192;
         int iSANumAveraging = 0;
         double dblSATimeoutSec = 10;
         double dblSASweepTime_s = .02;
         double dblSAMin_dbm = 0d;  // This range has to cover the variation of ALC position
         double dblSASpan_MHz = 0;
         // This is derived from the initial -10 dBm target, so it is -5 dBm. It is not recomputed
         // when the target is reassigned later.
         double dblSAReferenceLevel_dBm = dblTargetAmplitudedBm + 5d;  // This covers the tones noise pedestale 
         double dblSARBW_Hz = 100d;
         // These are fixed from the initial target: -30 dBm minimum carrier, and -50 dBm minimum
         // tone below which a tone is taken as lost in the leakage pedestal.
         double dblSAMinPowerLevel = dblTargetAmplitudedBm - 20d;
         double dblSAMinToneLevel = dblSAMinPowerLevel - 20d;

			// Polynomial approximation of asymetric IQ error
			int iPolynomialCurveFitOrder = 6;
			double [] arrayPolynomial = new double[iPolynomialCurveFitOrder+1];


         bool bExitCriterionMet = false;
         bool bWriteIQSkew = true;  // add the skew value to any pre-existing, Trigonometric methods since iqskew is a delta value, false means subtract skew, set skew value 
         bool bSubtractIQFlatness = false;  // for symetric IQ.  Add corrections to exsisting
         bool bSubtractAsymIQ = true;  // Set false for gain method 
         bool bIqSkew = true; // Iterate for asymetric IQ Skew Correction
         int iCount = 1;
         int iNum = 0;
         double dblPolyOut = 0;
         double dblPolyAmp = 0;

         #region Setup

         double dblCarrierLevel_dBm = 0;
         double dblBaseBandGainimbalance = 0;
         double dblMaxIQMagnitudeImbalance = 0;
         double dblMaxIQPhaseImbalance = 0;

         // Spec values for Criterion to see if done
         double dblLimitIQSkew = 3d;
         double dblLimitIQMagnitudeImbalance = 1.005;
         double dblLimitIQPhaseImbalance = 0.0035;
         double dblLimitIQMagnitudeFlatness = 1.010;

         // Widening factor for the extended criterion
         double dblExtendedLimitFactor = 3d;

         if (mAbortRequested || base.AbortRequested)
         {
            Status = PrimaryOutcome.Aborted;
            // No Fail Message for an abort requested
            strMessage = "\nIQ Skew2 Calibration Aborted by User. \n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
            return Status;
         }

         // Only supported on FW B.01.10 and greater
         if (MiscUtils.FwRevAfter(mDut.FWRev, "B.01.10") == false)
         {
            Status = PrimaryOutcome.NotAttempted;
            mFwErrorMessage = "Invalid FW for this algorithm.  The FW revision must be B.01.10 or later.";
            strMessage = "\nIQ Channel Flatness Calibration Failure.\nInvalid FW for this algorithm.\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);

            return Status;
         }

         // Make sure the Spectrum Analyzer was able to connect
         if (!mConnectionSuccess)
         {
            Status = PrimaryOutcome.NotAttempted;
            mFwErrorMessage = "SA not detected or model not supported.";
            strMessage = "\nIQ Skew2 Calibration Failure. Spectrum Analyzer Not Detected\nOr The Detected Model Is Not Supported.\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);
            return Status;
         }


         LogSectionDelimeter(mRunName, "Begin");

         // Read prerequisite cal arrays:
         List<double> cal_Config = GetCalArrayForReadWriteLocal("BB: RF FLATNESS CONFIG");
         // A fourth config entry below -1 is treated as the flatness prerequisite never having
         // run.
         if (cal_Config[3] < -1)
         {
            // No cal array exists for rf flatness, skip this cal and pass
            Status = PrimaryOutcome.NotAttempted;
            mFwErrorMessage = "Prerequisite calibration(s) not completed.";
            strMessage = "\nIQ Skew2 Calibration Failure.\nPrerequisite calibration not completed.\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);

            return Status;
         }

         List<double> cal_AsymIqflatCalIndex = GetCalArrayForRead("BB: ASYMMETRIC IQ FLATNESS INDEX");
         // The index table must have exactly three entries, start, stop and step, which the
         // correction loops read by position.
         if (!(mDut.GetCalArraySize("BB: ASYMMETRIC IQ FLATNESS INDEX") == iNumPairs))
         {
            // NumPairs does not exist or does not match protocol, skip and pass
            Status = PrimaryOutcome.NotAttempted;
            mFwErrorMessage = "Prerequisite calibration(s) not completed.";
            strMessage = "\nIQ Skew2 Calibration Failure.\nPrerequisite calibration not completed.\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);

            return Status;
         }

         // Frequency list from RF Flatness config is in MHz, convert to Hz
         MiscUtils.convertFreqArrayToHz(cal_AsymIqflatCalIndex, iNumPairs);

         // Generate Multitone "set key"  iSetupKey
         iSetupKey = GetMultitoneSecurityKey(dblToneFreqSpacingHz, NUMBER_OF_TONES);

         // Read Assym IQ Correction tables
         List<double> cal_IFlatMag = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC I FLATNESS MAGNITUDE");
         List<double> cal_IFlatPhase = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC I FLATNESS PHASE");
         List<double> cal_QFlatMag = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC Q FLATNESS MAGNITUDE");
         List<double> cal_QFlatPhase = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC Q FLATNESS PHASE");
         List<double> cal_IQSkew = GetCalArrayForReadWriteLocal("BB: ASYMMETRIC IQ SKEW CORRECTION");

         dblIQSkewPsTotal = cal_IQSkew[0];

         // 25 iterations × 5 progress steps + 10 gives 135 steps.
         iTotalProgressSteps = (iMaxIter * 5) + 10;

         SetProgressBarTotalSteps(iTotalProgressSteps);
         IncrementProgress();

         // Read "point" cal arrays used during power search
         GetPowerSystemArraysForRead();

         // Initialize the calsets to a "1", "no change in power" state, hold origin
         InitializeWorkingArrays();

         // Obtain max power-capable freq based on RF Path of subject SG
         mMaxIqFreq_MHz = mDut.MaxFrequency_MHz;
         mMaxRfFreq_MHz = mMaxIqFreq_MHz;

         MxgUtilities.initArray(iMagnitude, NUMBER_OF_TONES, 0);
         MxgUtilities.initArray(qMagnitude, NUMBER_OF_TONES, 0);
         MxgUtilities.initArray(iqMagnitude, NUMBER_OF_TONES, 0);
         MxgUtilities.initArray(frequencyIndexHz, NUMBER_OF_TONES, 0);
         MxgUtilities.initArray(qualMagnitude, NUMBER_OF_TONES, 0);

         IncrementProgress();

         #endregion Setup

         // Sweep-based Front-End Calibration (calsets are params)
         bPass = bPass & GetMidVernierPowerTotal(mAttenuatorSteps[0]);


         if (bDebug)
         {
            // Many of the critical IQ Skew calibrations cannot update/refresh their own cal arrays in the FW, so this osperation must be done externally first (Executed only once)
            // To refresh the FW with what has been written into the RAM even when no changes are pending for refresh on that cal array.
            // Read current value.  

            strCommand = "CAL:IQ:START?";
            mDut.QueryDevice(strCommand, out dblOldIQCalStart);
            strCommand = "CAL:IQ:STOP?";
            mDut.QueryDevice(strCommand, out dblOldIQCalStop);

            // Start and stop are set to the same frequency so the internal calibration runs at the
            // single carrier used here.
            strCommand = "CAL:IQ:START " + dblCarrierFreqHz.ToString(System.Globalization.CultureInfo.InvariantCulture); mDut.WriteDevice(strCommand);
            strCommand = "CAL:IQ:STOP " + dblCarrierFreqHz.ToString(System.Globalization.CultureInfo.InvariantCulture); mDut.WriteDevice(strCommand);
            strCommand = "CAL:IQ:USER"; mDut.WriteDevice(strCommand);

            // wait for Cal to complete
            System.Threading.Thread.Sleep(5000);

            // Restore old values
            strCommand = "CAL:IQ:START " + dblOldIQCalStart.ToString(System.Globalization.CultureInfo.InvariantCulture);
            mDut.WriteDevice(strCommand);

            strCommand = "CAL:IQ:STOP " + dblOldIQCalStop.ToString(System.Globalization.CultureInfo.InvariantCulture);
            mDut.WriteDevice(strCommand);
         }

         IncrementProgress();



         // Create the Equal Amplitued Tone file
         bPass = bPass & CreateDcIqArbFile();

         //Set Offset Frequency Nyquist limit to 100 percent reset after generating the calibration file (dont want to change the user settings)
         strCommand = String.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
         mDut.WriteDevice(strCommand);


         //Turn off Filter and resample correction after generating the file
         strCommand = String.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
         mDut.WriteDevice(strCommand);

         mDut.Frequency_MHz = dblCarrierFreqHz / 1.0e+6d;
         // The target amplitude is taken from the mid-vernier power table at the carrier
         // frequency. The tone limits are checked against this value, so any tone above it fails.
         dblTargetAmplitudedBm = MxgUtilities.interpolateArray(dblCarrierFreqHz, mRfChainIndex, mMidVernierPowerTotal, mNumRfChainElements);
         mDut.Amplitude_dBm = dblTargetAmplitudedBm;

         mDut.RFState = true;

         mDut.OperationComplete();


         // Initialize the SA
         mSAMeas = new SpecAnalyzerMeas(mSA, "SA IQ Skew Measurement", dblSAMin_dbm, iSAInitialAttenuation_dB, iSANumAveraging,
               false, // "Perform Through Cal" = false
               "Off",   //  "Low Noise Path" = Off
               "Normal"); // "SA Band Control Override" -- Let normal band cycling take place.

         mSA.Frequency_MHz = dblCarrierFreqHz / 1.0e+6d;
         mSA.FrequencySpan_MHz = dblSASpan_MHz;
         mSA.ReferenceLevel_dBm = dblSAReferenceLevel_dBm;

         mSA.InternalReferenceState = true;
         mSA.InternalReferenceOutState = true; // Drive external reference if connected

         mSA.ResolutionBandwidth_MHz = dblSARBW_Hz / 1.0e+6d;
         mSA.SweepTime_s = dblSASweepTime_s;
         mSA.SweepNumPoints = iSANumPoints;
         mSA.MarkerType = "Normal";
         mSA.MarkerFunction = "Band";
         mSA.Attenuation_dB = iSAFinalAttenuation_dB;  // This sets the final SA attenuation setting for the test

         mSA.TimeOut_ms = (int)((dblSATimeoutSec * 1000.0d));

         mSA.OperationComplete();

         // Make initial rough correction
         dblCarrierLevel_dBm = mSAMeas.MakeMeas();

         // Reference level not detected -> fail
         if (dblCarrierLevel_dBm < dblSAMinPowerLevel)
         {
            Status = PrimaryOutcome.NotAttempted;
            mFwErrorMessage = String.Format("Measured RF Level too low: {0,-7:f4} dBm.  Check RF and Reference connections.", dblCarrierLevel_dBm);
            strMessage = "Minimum RF Level not detected -> Check MXG RF Ouput to Spectrum Analzyer RF Input Connection.";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
            return Status;
         }

         // Now for SA amplitude flatness
         if (bPass && !AbortRequested)
         {
            bPass = bPass & MeasureSaAmplitudeFlatness(dblCarrierFreqHz, dblToneFreqSpacingHz, mSAMeas,
                                                       frequencyIndexHz, saFlatnessCorrection, NUMBER_OF_TONES);

            // This is only a guess that the "center" tone of 9 tones is then also 19
            // While LO Seeting is at 700
            if (!MiscUtils.isEven(NUMBER_OF_TONES))
            {
               for (int ii = 0; ii < NUMBER_OF_TONES && !AbortRequested; ii++)
               {
                  if (frequencyIndexHz[ii] == dblCarrierFreqHz)
                  {
                     // Half the difference of its neighbors, since the tone is not selectable
                     saFlatnessCorrection[ii] = (saFlatnessCorrection[ii - 1] + saFlatnessCorrection[ii + 1]) / 2.0d;
                  }
               }
            }

         }


         mDut.Frequency_MHz = dblCarrierFreqHz / 1.0e+6d;

         // Establish correct CW baseline and update cal arrays at the center frequency
         mDut.AlcOpen = true;
         mDut.PowerSearchMode(true);
         mDut.PowerSearchMode(false);
         IncrementProgress();


         // Iteratively search for IQ Skew

         do
         {
            mDut.Frequency_MHz = dblCarrierFreqHz / 1.0e+6d;
            mDut.Amplitude_dBm = dblTargetAmplitudedBm;
            mDut.RFState = true;


            // Turn Off Correction on the Front Panel
            // Safe and drop any calibration
            strCommand = "DM:INT:CHAN:CORR:STATE OFF"; mDut.WriteDevice(strCommand);
            // Toggling correction off and on makes the instrument apply the tables written in the
            // previous iteration.
            System.Threading.Thread.Sleep(50);

            // Turn  Correction back On
            strCommand = "DM:INT:CHAN:CORR:STATE ON"; mDut.WriteDevice(strCommand);
            mDut.OperationComplete();
            System.Threading.Thread.Sleep(50);


            strMessage = "\nIteration: " + iCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);


            // 0,0 for standard CW phase
            strCommand = ":RAD:ARB:GPL:TTAB " + iSetupKey.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + dblToneFreqSpacingHz.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
               + NUMBER_OF_TONES.ToString(System.Globalization.CultureInfo.InvariantCulture) + ",0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1";
            mDut.WriteDevice(strCommand);

            if (bIqSkew)
            {
               // The modulator gain is set each iteration before measuring, and is restored to
               // default after the loop.
               strCommand = "DIAG:BBG:CAL:GAIN GAIN, .7"; mDut.WriteDevice(strCommand);
            }

            mDut.OperationComplete();
            System.Threading.Thread.Sleep(50);

            IncrementProgress();

            // Gather 21 Tone Data  Difference between Pedestal and max theorhetically should equal 6 dB
            bPass = bPass & MeasureToneMagnitudes(dblCarrierFreqHz, dblToneFreqSpacingHz, mSAMeas,
                                       frequencyIndexHz, iMagnitude, NUMBER_OF_TONES);

            // Apply Full Amplitude flatness correction
            ApplySaAmplitudeFlatness(iMagnitude, saFlatnessCorrection, NUMBER_OF_TONES);

            // Make sure tones are above leakage pedestal
            if ((MiscUtils.minValue(iMagnitude) < dblSAMinToneLevel ||
                 MiscUtils.maxValue(iMagnitude) > dblTargetAmplitudedBm))
            {
               // Reference level not detected -> fail
               Status = PrimaryOutcome.NotAttempted;
               mFwErrorMessage = String.Format("Measured RF Level too low: {0,-7:f4} dBm.  Check RF and Reference connections.", MiscUtils.minValue(iMagnitude));
               strMessage = "Minimum RF Level not detected -> Check MXG RF Ouput to Spectrum Analzyer RF Input Connection.";
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
               return Status;
            }


            // Set Sign to Positive IQ Skew
            strCommand = ":RAD:ARB:GPL:TTAB " + iSetupKey.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + dblToneFreqSpacingHz.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
               + NUMBER_OF_TONES.ToString() + ",90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1";
            mDut.WriteDevice(strCommand);
            mDut.OperationComplete();
            System.Threading.Thread.Sleep(50);
            IncrementProgress();

            // Gather 21 Tone Data
            bPass = bPass & MeasureToneMagnitudes(dblCarrierFreqHz, dblToneFreqSpacingHz, mSAMeas,
                                                      frequencyIndexHz, qMagnitude, NUMBER_OF_TONES);

            // Apply Full Amplitude flatness correction
             ApplySaAmplitudeFlatness(qMagnitude, saFlatnessCorrection, NUMBER_OF_TONES);

            // Make sure tones are above leakage pedestal
            if ((MiscUtils.minValue(qMagnitude) < dblSAMinToneLevel ||
                  MiscUtils.maxValue(qMagnitude) > dblTargetAmplitudedBm))
            {
               // Reference level not detected -> fail
               Status = PrimaryOutcome.NotAttempted;
               mFwErrorMessage = String.Format("Measured RF Level too low: {0,-7:f4} dBm.  Check RF and Reference connections.", MiscUtils.minValue(qMagnitude));
               strMessage = "Minimum RF Level not detected -> Check MXG RF Ouput to Spectrum Analzyer RF Input Connection.";
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
               return Status;
            }


            // Set Sign to Mixed IQ Skew
            strCommand = ":RAD:ARB:GPL:TTAB " + iSetupKey.ToString(System.Globalization.CultureInfo.InvariantCulture) + "," + dblToneFreqSpacingHz.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
               + NUMBER_OF_TONES.ToString() + ",0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 0, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1, 90, 1";
            mDut.WriteDevice(strCommand);
            mDut.OperationComplete();
            System.Threading.Thread.Sleep(50);
            bPass = bPass & !MxgCalUtils.checkInstErrors(mDut);
            IncrementProgress();

            // Gather 21 Tone Data
            bPass = bPass & MeasureToneMagnitudes(dblCarrierFreqHz, dblToneFreqSpacingHz, mSAMeas,
                                                    frequencyIndexHz, iqMagnitude, NUMBER_OF_TONES);

            // Apply Full Amplitude flatness correction
            ApplySaAmplitudeFlatness(iqMagnitude, saFlatnessCorrection, NUMBER_OF_TONES);

            // Make sure tones are above leakage pedestal
            if ((MiscUtils.minValue(iqMagnitude) < dblSAMinToneLevel ||
                  MiscUtils.maxValue(iqMagnitude) > dblTargetAmplitudedBm))
            {
               // Reference level not detected -> fail
               Status = PrimaryOutcome.NotAttempted;
               mFwErrorMessage = String.Format("Measured RF Level too low: {0,-7:f4} dBm.  Check RF and Reference connections.", MiscUtils.minValue(iqMagnitude));
               strMessage = "Minimum RF Level not detected -> Check MXG RF Ouput to Spectrum Analzyer RF Input Connection.";
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
               // Unlike the two checks above, this one does not return. It clears bPass so the
               // loop ends and the run fails.
               bPass = false;
            }



            // Convert to volts/antivolts value
            ConvertDBmToVrms(iMagnitude, NUMBER_OF_TONES);
            ConvertDBmToVrms(qMagnitude, NUMBER_OF_TONES);
            ConvertDBmToVrms(iqMagnitude, NUMBER_OF_TONES);

            // Normalize IQ Skew Correction values
            NormalizeToCenter(iMagnitude, NUMBER_OF_TONES);
            NormalizeToCenter(qMagnitude, NUMBER_OF_TONES);
            NormalizeToCenter(iqMagnitude, NUMBER_OF_TONES);

            IncrementProgress();

            // Calculate IQ Skew
            bPass = bPass & CalculateIqSkew(frequencyIndexHz, iMagnitude, qMagnitude, iqMagnitude, NUMBER_OF_TONES, out dblIQSkewPs, iqMagnitudeImbalance, iqPhaseImbalance);

            strMessage = "Total IQ Skew (ps): " + cal_IQSkew[0].ToString() + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);


            // Imbalance is judged symmetrically by taking the larger of max and 1/min. For
            // example, a minimum ratio of 0.99 counts as 1.0101 and fails the 1.005 limit just as
            // a ratio of 1.0101 would.
            dblMaxIQMagnitudeImbalance = MiscUtils.maxValue(MiscUtils.maxValue(iqMagnitudeImbalance), 1.0 / MiscUtils.minValue(iqMagnitudeImbalance));

            // The largest absolute phase deviation is used, whichever sign it has.
            dblMaxIQPhaseImbalance = MiscUtils.maxValue(System.Math.Abs(MiscUtils.maxValue(iqPhaseImbalance)), System.Math.Abs(MiscUtils.minValue(iqPhaseImbalance)));

            // Flatness is the peak-to-trough ratio of the normalized IQ tones. 1.010 allows a 1 %
            // spread.
            dblBaseBandGainimbalance = MiscUtils.maxValue(iqMagnitude) / MiscUtils.minValue(iqMagnitude);

            // All four limits must hold at once. Skew is compared in ps and phase in radians.
            bExitCriterionMet = (System.Math.Abs(dblIQSkewPs) < dblLimitIQSkew &&
                                 dblMaxIQMagnitudeImbalance < dblLimitIQMagnitudeImbalance &&
                                 dblMaxIQPhaseImbalance < dblLimitIQPhaseImbalance &&
                                 dblBaseBandGainimbalance < dblLimitIQMagnitudeFlatness);
            bPass = bPass & !MxgCalUtils.checkInstErrors(mDut);

            // This is the loop's while clause as it stands once the count goes up. An iteration
            // that meets the limits, or is the last allowed one, only measures and does not change
            // the tables.
            if (!bExitCriterionMet && iCount < iMaxIter && !AbortRequested && bPass)  // This protects the cal arrays from continuing to increment after it ceases to be needed; persuant to the verbosity of the cal logs
            {
               // Limit Check Before Adjustment: This offsets the absolute value check below
               if (dblIQSkewPs < dblMinIQSkewLimitPs || dblIQSkewPs > dblMaxIQSkewLimitPs)
               {
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);
                  Status = PrimaryOutcome.NotAttempted;
                  mFwErrorMessage = String.Format("Measured IQ Skew too high: {0,-7:f4} ps.", dblIQSkewPs);
                  strMessage = "CalIqSkew.cs:  Calibraiton limit violation.  IQ Skew out of range.";
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
                  return Status;
               }

               // Adjust bASymmetric IQ Skew
               if (bWriteIQSkew)
               {
                  // The measured skew is a residual after the current correction. It is added to
                  // the running total, which started from the stored cal_IQSkew[0].
                  cal_IQSkew[0] = dblIQSkewPs + dblIQSkewPsTotal;

               }
               else
               {
                  cal_IQSkew[0] = dblIQSkewPs;
               }


               // Writeback 
               dblIQSkewPsTotal = dblIQSkewPsTotal + dblIQSkewPs;


               if (bSubtractIQFlatness)
               {
                  // Process the Multiply:  'a' diagnostic showed that we should subtraact when we write back the bAmplitude Flatness Correction
                  strMessage = String.Format("\nRemoving the Symmeteric baseband flatness error.\n");
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);

                  // Go through and average the accuracy of the Amplitude BB  Flatness
                  for (int i = NUMBER_OF_TONES; i < NUMBER_OF_TONES; i++)
                  {
                     qualMagnitude[i] = Math.Sqrt(iMagnitude[i] * qMagnitude[i]);
                  }


                  for (int i = 0; i < (NUMBER_OF_TONES - 1) / 2; i++)
                  {

                     qualMagnitude[i] = (qualMagnitude[i] + qualMagnitude[NUMBER_OF_TONES - i - 1]) / 2.0d;

                  }

                  for (int i = (NUMBER_OF_TONES - 1) / 2; i < NUMBER_OF_TONES; i++)
                  {

                     qualMagnitude[i] = qualMagnitude[NUMBER_OF_TONES - i - 1];

                  }

                  bPass = bPass & MiscUtils.polynomialCurvefit(frequencyIndexHz,
                     qualMagnitude,
                     iPolynomialCurveFitOrder,
                     out arrayPolynomial);

                  // Transfer corrections to the RF (Sum Mags) array cal data:
                  iIter = 0;
                  // cal_AsymIqflatCalIndex holds start, stop and step (converted to Hz above). The
                  // loop writes one table entry per step, so iIter must stay within the table
                  // size.
                  for (dblOffsetFreq = cal_AsymIqflatCalIndex[0]; dblOffsetFreq <= cal_AsymIqflatCalIndex[1]; dblOffsetFreq += cal_AsymIqflatCalIndex[2])
                  {
                     dblPolyOut = MiscUtils.evaluatePolynomial(arrayPolynomial, System.Math.Abs(dblOffsetFreq + dblCarrierFreqHz), iPolynomialCurveFitOrder);

                     dblPolyAmp = 1.0d / dblPolyOut;

                     // Scale by the polynomial correction of the slob
                     cal_IFlatMag[iIter] = cal_IFlatMag[iIter] * dblPolyAmp;   // processing gain
                     cal_QFlatMag[iIter] = cal_QFlatMag[iIter] * dblPolyAmp;
                     iIter++;
                  }
               }

               if (bSubtractAsymIQ)
               {
                  // Process the Multiply:  'a' diagnostic showed that we should subtraact when we write back the bAmplitude Flatness Correction
                  strMessage = String.Format("\nRemoving the Asymmeteric baseband Flatness error.\n");
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);

                  //  Go through and average the accuracy of the Amplitude BB  Flatness
                  for (int i = 0; i < NUMBER_OF_TONES; i++)
                  {
                     qualMagnitude[i] = Math.Sqrt(iMagnitude[i] * qMagnitude[i]);
                  }

                  bPass = bPass & MiscUtils.polynomialCurvefit(frequencyIndexHz,
                     qualMagnitude,
                     iPolynomialCurveFitOrder,
                     out arrayPolynomial);

                  // Transfer corrections to the Input arrays:
                  iIter = 0;
                  for (dblOffsetFreq = cal_AsymIqflatCalIndex[0]; dblOffsetFreq <= cal_AsymIqflatCalIndex[1]; dblOffsetFreq += cal_AsymIqflatCalIndex[2])
                  {

                     // The fit was made against absolute RF frequency, so the baseband offset is
                     // shifted by the carrier before the polynomial is evaluated.
                     dblPolyOut = MiscUtils.evaluatePolynomial(arrayPolynomial, dblOffsetFreq + dblCarrierFreqHz, iPolynomialCurveFitOrder);

                     dblPolyAmp = 1.0d / dblPolyOut;

                     // Scale by the polynomial correction of the slob
                     cal_IFlatMag[iIter] = cal_IFlatMag[iIter] * dblPolyAmp;   // processing gain
                     cal_QFlatMag[iIter] = cal_QFlatMag[iIter] * dblPolyAmp;
                     iIter++;
                  }
               }


               // Adjust qEigenvalue
               strMessage = String.Format("\nRemoving the Asymmeteric baseband Gain imbalance.\n");
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);


               bPass = bPass & MiscUtils.polynomialCurvefit(frequencyIndexHz,
                  iqMagnitudeImbalance,
                  iPolynomialCurveFitOrder,
                  out arrayPolynomial);

               // Transfer corrections to the Input arrays:
               iIter = 0;
               for (dblOffsetFreq = cal_AsymIqflatCalIndex[0]; dblOffsetFreq <= cal_AsymIqflatCalIndex[1]; dblOffsetFreq += cal_AsymIqflatCalIndex[2])
               {

                  dblPolyOut = MiscUtils.evaluatePolynomial(arrayPolynomial, dblOffsetFreq + dblCarrierFreqHz, iPolynomialCurveFitOrder);

                  dblPolyAmp = Math.Sqrt(dblPolyOut);

                  // Scale by the polynomial correction of the slob
                  cal_IFlatMag[iIter] = cal_IFlatMag[iIter] * dblPolyAmp;   // processing gain
                  cal_QFlatMag[iIter] = cal_QFlatMag[iIter] * 1.0d / dblPolyAmp;

                  iIter++;
               }

               // iNum is the number of table entries visited by the frequency loop. It bounds the
               // normalization and the logging below.
               iNum = iIter;

               // Adjust Q to I Difference
               strMessage = String.Format("\nRemoving the Asymmeteric baseband Phase imbalance.\n");
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);

               bPass = bPass & MiscUtils.polynomialCurvefit(frequencyIndexHz,
                  iqPhaseImbalance,
                  iPolynomialCurveFitOrder,
                  out arrayPolynomial);

               // Transfer corrections to the Input arrays:
               iIter = 0;
               for (dblOffsetFreq = cal_AsymIqflatCalIndex[0]; dblOffsetFreq <= cal_AsymIqflatCalIndex[1]; dblOffsetFreq += cal_AsymIqflatCalIndex[2])
               {
                  dblPolyOut = MiscUtils.evaluatePolynomial(arrayPolynomial, dblOffsetFreq + dblCarrierFreqHz, iPolynomialCurveFitOrder) / 2.0d;

                  // Scale by the polynomial correction of the slob
                  cal_IFlatPhase[iIter] = cal_IFlatPhase[iIter] + dblPolyOut;

                  cal_QFlatPhase[iIter] = cal_QFlatPhase[iIter] - dblPolyOut;

                  iIter++;
               }


               // Normalize the gains of the arrays (feed through center tone gai to all others)
               NormalizeToCenter(cal_IFlatMag, iNum);
               NormalizeToCenter(cal_QFlatMag, iNum);

               // Center the Phase and Bias arrays to the Center
               OffsetToCenter(cal_IFlatPhase, iNum);

               OffsetToCenter(cal_QFlatPhase, iNum);

               // LOG ARRAYS
               strMessage = String.Format("\nFreq(MHz)\tiMagCorr\t\tiPhaseCorr\tqMagCorr\t\tqPhaseCorr");
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);
               for (int i = 0; i < iNum; i++)
               {
                  strMessage = String.Format("{0:f6}\t{1:f6}\t\t{2:f6}\t{3:f6}\t\t{4:f6}",
                     i * 1.0e+6,
                     cal_IFlatMag[i], cal_IFlatPhase[i],
                     cal_QFlatMag[i], cal_QFlatPhase[i]);


                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);

               }


               IncrementProgress();
               //////////////////////////////////////////////////////////////////////////////
               if (bPass && !AbortRequested)
               {
                  // output gain held constant
                  cal_IQSkew[1] = cal_IQSkew[0];

                  // Write Cals to MXG
                  strMessage = "Writing new BB: IQ SKEW CORRECTION cal array in RAM. ";
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
                  mDut.WriteCalArray("BB: ASYMMETRIC IQ SKEW CORRECTION", cal_IQSkew);

                  strMessage = "Writing new BB: ASYMMETRIC I FLATNESS MAGNITUDE cal array in RAM. ";
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
                  mDut.WriteCalArray("BB: ASYMMETRIC I FLATNESS MAGNITUDE", cal_IFlatMag);

                  strMessage = "Writing new BB: ASYMMETRIC Q FLATNESS MAGNITUDE cal array in RAM. ";
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
                  mDut.WriteCalArray("BB: ASYMMETRIC Q FLATNESS MAGNITUDE", cal_QFlatMag);

                  strMessage = "Writing new BB: ASYMMETRIC I FLATNESS PHASE cal array in RAM. ";
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
                  mDut.WriteCalArray("BB: ASYMMETRIC I FLATNESS PHASE", cal_IFlatPhase);

                  strMessage = "Writing new BB: ASYMMETRIC Q FLATNESS PHASE cal array in RAM. ";
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
                  mDut.WriteCalArray("BB: ASYMMETRIC Q FLATNESS PHASE", cal_QFlatPhase);

                  mDut.OperationComplete();


                  // Refresh
                  strMessage = "REFRESHing the calibration arrays from RAM to FW. ";
                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);
                  // The tables written above sit in RAM. Refreshing makes the firmware use them,
                  // so the next iteration measures the corrected signal.
                  mDut.RefreshCals();
                  mDut.OperationComplete();
               }
            }

            strMessage = "\nMaxMagnitudeImbalance: " + dblMaxIQMagnitudeImbalance.ToString(System.Globalization.CultureInfo.InvariantCulture);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);

            strMessage = "MaxPhaseImbalance: " + dblMaxIQPhaseImbalance.ToString(System.Globalization.CultureInfo.InvariantCulture);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);

            strMessage = "MaxMagnitudeFlatness: " + dblBaseBandGainimbalance.ToString(System.Globalization.CultureInfo.InvariantCulture);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);

            strMessage = "\nExit criterion met for Iteration " + iCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + ":  " + bExitCriterionMet.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Summary, strMessage);

            iCount++;

         }
         while (!bExitCriterionMet && iCount <= iMaxIter && !AbortRequested && bPass);

         // Extended criterion
         if (!bExitCriterionMet)
         {
            bool bLimitIQSkew = false;
            bool bLimitIQMagnitudeImbalance = false;
            bool bLimitIQPhaseImbalance = false;
            bool bLimitIQMagnitudeFlatness = false;

            // The widened skew limit is 3 × 3 = 9 ps, and the widened phase limit is 3 × 0.0035 =
            // 0.0105 rad.
            bLimitIQSkew = (System.Math.Abs(dblIQSkewPs) < dblExtendedLimitFactor * dblLimitIQSkew);
            // Only the excess over 1 is widened. For example, 3 × (1.005 - 1) + 1 = 1.015.
            bLimitIQMagnitudeImbalance = dblMaxIQMagnitudeImbalance < (dblExtendedLimitFactor * (dblLimitIQMagnitudeImbalance - 1)) + 1.0d;

            bLimitIQPhaseImbalance = dblMaxIQPhaseImbalance < dblExtendedLimitFactor * dblLimitIQPhaseImbalance;

            // Flatness gets an extra 1.5 factor: 1.5 × 3 × 0.010 + 1 = 1.045.
            bLimitIQMagnitudeFlatness = dblBaseBandGainimbalance < (1.5d * dblExtendedLimitFactor * (dblLimitIQMagnitudeFlatness - 1)) + 1.0d;

            bExitCriterionMet = (bLimitIQSkew && bLimitIQMagnitudeImbalance &&
                                 bLimitIQPhaseImbalance && bLimitIQMagnitudeFlatness);

            if (!bExitCriterionMet)
            {
               strMessage = "\nExtended IQ Skew criterion met for Adjustment:  " + bLimitIQSkew.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);

               strMessage = "\nExtended IQ Magnitude Imbalance criterion met for Adjustment:  " + bLimitIQMagnitudeImbalance.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);

               strMessage = "\nExtended IQ Phase Imbalance criterion met for Adjustment:  " + bLimitIQPhaseImbalance.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);

               strMessage = "\nExtended IQ Magnitude Flatness criterion met for Adjustment:  " + bLimitIQMagnitudeFlatness.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
               LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);

            }

            strMessage = "\nExtended criterion met for Adjustment:  " + bExitCriterionMet.ToString(System.Globalization.CultureInfo.InvariantCulture) + "\n";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose2, strMessage);
         }

         // See if loop exited without meeting criterion -- Add flag to restart calset on next writeback (also FAIL later)

         if (!bExitCriterionMet)
         {
            // Meeting neither the normal nor the widened limits fails the run, even if every
            // instrument step succeeded.
            bPass = false;
         }

         // Lastly, reset the IQ correction baseband gen state to "off" so that any user changes will go into effect

         if (bIqSkew)
         {
            // The baseband gain is reset only when it was changed, so later user settings apply.
            strCommand = "DIAG:BBG:CAL:DEF"; mDut.WriteDevice(strCommand);
         }



         IXYGraphProperties graph = GraphingService.GetGraphProperties();
         IXYCurveProperties[] curves = new IXYCurveProperties[3];  // Array of xy curves

         CreateGraph(graph, curves, iMagnitude, qMagnitude, iqMagnitude, frequencyIndexHz);

         // The ARB waveform and channel correction are turned off before the final error check, so
         // that check also covers these commands.
         mDut.WriteDevice("RAD:ARB:STATE OFF");
         mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");
         mDut.WriteDevice("DM:INT:CHAN:CORR:STATE OFF");

         IncrementProgress();

         bPass = bPass & (!MxgCalUtils.checkInstErrors(mDut) && !AbortRequested);

         #region Cleanup/Exit/Finalization
         if (AbortRequested)
         {
            Status = PrimaryOutcome.Aborted;
         }
         else if (!bPass)
         {

            Status = PrimaryOutcome.Fail;

         }
         else
         {
            // Write cals to Flash
            cal_Config[0] = mMinIqFreq_MHz * 1000.0d;
            cal_Config[1] = mMaxIqFreq_MHz * 1000.0d;
            cal_Config[2] = GetDateCode();
            cal_Config[3] = 0.0d;
            mDut.WriteCalArray("BB: RF FLATNESS CONFIG", cal_Config);

            // Establish eligibility to write these calsets to flash
            // Is user writing cals to flash?
            if (bWriteCals)
            {
               // Reconstitute the calset and write to flash
               CommitPreviouslyWrittenArraysByClearingArrayCache(bPass);
            }

            Status = PrimaryOutcome.Pass;

         }

         IncrementProgress();

         LogSectionDelimeter(mRunName, "End");

         return Status;
         #endregion
      }


      // User Cleanup
      protected override void UserCleanup()
      {
         base.UserCleanup();

         mDut.OperationComplete();
         mDut.Reset();

         // Reset the SA and Allow Alignments
         mSA.Reset();
         // A longer operation-complete wait is used because re-enabling alignment can outlast the
         // normal timeout.
         mSA.OperationComplete(3000); // 3 second timeout as some alignments take longer that the current OPC timeout
         mSA.Align("ON");


         //***+++>>>>  AUTO-GENERATED CODE (XEnd) <<<<---***
         CalibrationEnd();

         // Every outcome other than Done, Pass or Aborted is reported to the instrument with
         // mFwErrorMessage.
         switch (Status)
         {
            case PrimaryOutcome.Done:
            case PrimaryOutcome.Pass:
               // No action required
               break;

            case PrimaryOutcome.Aborted:
               mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
               break;

            default:
               mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Mod_Skew_Failure', '" + mFwErrorMessage + "'");
               break;
         }
      }

      //***++++++++++++++++++++++++++++++USER METHODS+++++++++++++++++++++++++++***
      // Measure Tone Magnitudes
      protected virtual bool MeasureToneMagnitudes(
         double frequencyHz,
         double toneFreqSpacingHz,
         SpecAnalyzerMeas SpecAnalyzer_MeasObj,
         double[] frequencyIndexHz,
         double[] magnitude,
         int numElements)
      {

         bool bPass = true;

         for (int i = 0; i < numElements && !AbortRequested; i++)
         {
            // Tone i sits at (i - numElements/2) spacings from the carrier, using integer
            // division. With 21 tones and 8 MHz spacing the offsets run from -10 to +10 steps, so
            // they cover 2.19 GHz ± 80 MHz and index 10 is the carrier itself.
            frequencyIndexHz[i] = frequencyHz + (i - numElements / 2) * toneFreqSpacingHz;

            mSA.Frequency_MHz = frequencyIndexHz[i] / 1.0e+6d;

            // Uses Preset INT state
            magnitude[i] = SpecAnalyzer_MeasObj.MakeMeas();

         }

         // This is only a guess that the "center" tone of 9 tones is then also 19
         // While LO Seeting is at 700
         if (!MiscUtils.isEven(numElements))
         {
            for (int ii = 0; ii < numElements && !AbortRequested; ii++)
            {
               // The center offset is exactly zero, so this exact double comparison matches only
               // the center tone. With an odd count that tone is never at index 0 or at the last
               // index, so ii - 1 and ii + 1 always stay in range.
               if (frequencyIndexHz[ii] == frequencyHz)
               {
                  // Half the difference of its neighbors, since the tone is not selectable
                  magnitude[ii] = (magnitude[ii - 1] + magnitude[ii + 1]) / 2.0d;
               }
            }
         }

         if (AbortRequested)
         {
            bPass = false;
         }



         return bPass;
      }

      // Measure SA Amplitude Flatness
      protected virtual bool MeasureSaAmplitudeFlatness(
         double frequencyHz,
         double toneFreqSpacingHz,
         SpecAnalyzerMeas SpecAnalyzer_MeasObj,
         double[] frequencyIndexHz,
         double[] saFlatnessCorrection,
         int numElements)
      {

         bool bPass = true;
         string strMessage = "";

         for (int i = 0; i < numElements && !AbortRequested; i++)
         {
            frequencyIndexHz[i] = frequencyHz + (i - numElements / 2) * toneFreqSpacingHz;

            mSA.Frequency_MHz = frequencyIndexHz[i] / 1.0e+6d;
            // Source and analyzer are both tuned to each tone, so a single CW tone is measured at
            // every offset.
            mDut.Frequency_MHz = frequencyIndexHz[i] / 1.0e+6d;

            mDut.OperationComplete();
            MiscUtils.sleep(5);
            // The reading is negated so that adding it to a later reading cancels the analyzer's
            // own response. The step below then makes the center tone's correction zero.
            saFlatnessCorrection[i] = -SpecAnalyzer_MeasObj.MakeMeas();
         }


         // Offset to center
         OffsetToCenter(saFlatnessCorrection, numElements);

         strMessage = String.Format("\nFreq(MHz)\tSA Corr (dB)");
         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, strMessage);
         for (int i = 0; i < numElements; i++)
         {
            strMessage = String.Format("{0:f6}\t{1:f6}",
               frequencyIndexHz[i] / 1.0e+6d, saFlatnessCorrection[i]);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Detailed, strMessage);

         }


         if (AbortRequested)
         {
            bPass = false;
         }

         return bPass;
      }


      // Apply SA Flatness Correction
      protected virtual void ApplySaAmplitudeFlatness(
         double[] amplitude,
         double[] saFlatnessCorrection,
         int numElements)
      {
         for (int i = 0; i < numElements; i++)
         {
            amplitude[i] = amplitude[i] + saFlatnessCorrection[i];

         }

      }


      // Convert an array of DBM values into Volts
      protected virtual void ConvertDBmToVrms(double[] arrayPassed, int numElements)
      {
         // The base helpers take a List, so the array is copied in and the first numElements
         // results are copied back. Elements past numElements are left unchanged.
         List<double> passedList = new List<double>(arrayPassed);

         base.ConvertDBmToVrms(passedList, numElements);

         for (int i = 0; i < numElements; i++)
         {
            arrayPassed[i] = passedList[i];
         }
      }


      // Normalize to CF value
      protected virtual void NormalizeToCenter(double[] arrayPassed, int numElements)
      {
         List<double> passedList = new List<double>(arrayPassed);

         base.NormalizeToCenter(passedList, numElements);

         for (int i = 0; i < numElements; i++)
         {
            arrayPassed[i] = passedList[i];
         }
      }

      // Offset array
      protected virtual void OffsetToCenter(double[] arrayPassed, int numElements)
      {
         List<double> passedList = new List<double>(arrayPassed);

         base.OffsetToCenter(passedList, numElements);

         for (int i = 0; i < numElements; i++)
         {
            arrayPassed[i] = passedList[i];
         }
      }

      // Calculate IQ Skew
      protected virtual bool CalculateIqSkew(
         double[] frequencyIndexHz,
         double[] iMagnitude,
         double[] qMagnitude,
         double[] iqMagnitude,
         int numElements,
         out double iqSkewPs,
         double[] iqMagnitudeImbalance,
         double[] iqPhaseImbalance)
      {
         bool bPass = true;
         bool bUseSQRT2Correction = true;  // True -> signals orthogonal to eachother
         bool bUseARBDomainIQOut = false; // True -> signals are super ortogonal
         bool bRemoveCenterOffset = false;


         string strMessage = "";

         int arrayCount = 0;
         int polynomialOrder = 1;
         double d_M_PI = Math.PI;
         double offset = 0.0d;

         double[] polynomialCoefficents = new double[2];
         double betaFactor = Math.Sqrt(2);
         double[] qualPhase = new double[NUMBER_OF_TONES];
         double[] beta = new double[NUMBER_OF_TONES];
         double[] gamma = new double[NUMBER_OF_TONES];

         double[] processFrequencyIndexHz = new double[numElements];
         double[] processPhase = new double[numElements];

         strMessage = String.Format("\nFreq(MHz)\tiMag\t\tqMag\t\tiqMag\t\tbeta\t\tgama\t\ttheta");
         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);

         for (int i = 0; i < numElements; i++)
         {
            if (!bUseARBDomainIQOut)
            {
               beta[i] = qMagnitude[i] / iMagnitude[i];

               if (bUseSQRT2Correction)
               {
                  // The √2 factor scales the IQ (mixed) reading onto the same footing as the
                  // single-channel readings before they are compared.
                  gamma[i] = betaFactor * iqMagnitude[i] / iMagnitude[i];
               }
               else
               {
                  gamma[i] = iqMagnitude[i] / iMagnitude[i];
               }

               qualPhase[i] = Math.Asin((1.0d + beta[i] * beta[i] - gamma[i] * gamma[i]) / (2d * beta[i]));
            }
            else
            {

               if (bUseSQRT2Correction)
               {
                  // Works decently - Not really for the f-2delta frequency
                  qualPhase[i] = -(d_M_PI / 2.0d) + Math.Acos((2.0d * iqMagnitude[i] * iqMagnitude[i] - iMagnitude[i] * iMagnitude[i] - qMagnitude[i] * qMagnitude[i]) / (2.0d * iMagnitude[i]) * qMagnitude[i]);
               }
               else
               {
                  // Matches the table from the E4438C
                  qualPhase[i] = -(d_M_PI / 2.0d) + Math.Acos((iqMagnitude[i] * iqMagnitude[i] - iMagnitude[i] * iMagnitude[i] - qMagnitude[i] * qMagnitude[i]) / (2.0d * iMagnitude[i]) * qMagnitude[i]);
               }
            }


            strMessage = "{0:f6}\t{1:f6}\t{2:f6}\t{3:f6}\t{4:f6}\t{5:f6}\t{6:f6}";
            object[] args = new object[] { frequencyIndexHz[i] / 1.0e+6d, iMagnitude[i], qMagnitude[i], iqMagnitude[i], beta[i], gamma[i], qualPhase[i] };
            strMessage = String.Format(strMessage, args);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);
         }


         // Every tone is copied into the fit input, so arrayCount always ends equal to
         // numElements.
         arrayCount = 0;
         for (int i = 0; i < numElements; i++)
         {
            processFrequencyIndexHz[arrayCount] = frequencyIndexHz[i];
            processPhase[arrayCount] = qualPhase[i];
            arrayCount++;
         }

         if (bRemoveCenterOffset)
         {
            iqSkewPs = 0.0d;
         }
         else
         {
            // Fit
            bPass = bPass & MiscUtils.polynomialCurvefit(processFrequencyIndexHz,
                                                         processPhase,
                                                         polynomialOrder,
                                                         out polynomialCoefficents);

            // A pure delay τ gives a phase of 2π·f·τ, so τ = -slope / (2π). Multiplying by 1e12
            // gives picoseconds, rounded to whole ps. For example, a slope of -6.283e-12 rad/Hz
            // gives 1 ps.
            iqSkewPs = MiscUtils.pround(-polynomialCoefficents[1] / (2.0d * d_M_PI) * 1e+12d, 0);
         }


         strMessage = String.Format("\nFreq(MHz)\tiMag\t\tqMag\t\tiqMag\t\tbeta\t\tgama\t\ttheta\t\tphi");
         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);
         for (int i = 0; i < numElements; i++)
         {
            // This removes the linear (skew) part of the phase. What remains is the per-tone phase
            // imbalance that the flatness phase tables must correct.
            offset = qualPhase[i] - MiscUtils.evaluatePolynomial(polynomialCoefficents, frequencyIndexHz[i], polynomialOrder);

            iqPhaseImbalance[i] = offset;

            iqMagnitudeImbalance[i] = beta[i];
         }
         // The imbalance arrays are referenced to the center tone. The center tone then reads 0
         // rad phase and unity gain ratio, and only the shape across frequency is corrected.
         OffsetToCenter(iqPhaseImbalance, numElements);
         NormalizeToCenter(iqMagnitudeImbalance, numElements);

         for (int i = 0; i < numElements; i++)
         {
            strMessage = "{0:f6}\t{1:f6}\t{2:f6}\t{3:f6}\t{4:f6}\t{5:f6}\t{6:f6}\t{7:f6}";
            object[] args = new object[] { frequencyIndexHz[i] / 1.0e+6d, iMagnitude[i], qMagnitude[i], iqMagnitude[i], iqMagnitudeImbalance[i], gamma[i], qualPhase[i], iqPhaseImbalance[i] };
            strMessage = String.Format(strMessage, args);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);
         }

         strMessage = "\nIQ Skew (ps): " + iqSkewPs.ToString(System.Globalization.CultureInfo.InvariantCulture);
         LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, strMessage);
         return bPass;

      }

      // Create Graph
      private void CreateGraph(
         IXYGraphProperties graph,
         IXYCurveProperties[] curves,
         double[] iMagnitude,
         double[] qMagnitude,
         double[] iqMagnitude,
         double[] frequencyIndexHz)
      {
         Color[] colorInit = {
             	Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange,
             	Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta
             };

         curves[0] = GraphingService.GetCurveProperties();
         curves[0].Color = colorInit[0];
         curves[0].SymbolType = SymbolType.Circle;
         curves[0].Label = "I Magnitude";

         curves[1] = GraphingService.GetCurveProperties();
         curves[1].Color = colorInit[1];
         curves[1].SymbolType = SymbolType.Circle;
         curves[1].Label = "Q Magnitude";

         curves[2] = GraphingService.GetCurveProperties();
         curves[2].Color = colorInit[2];
         curves[2].SymbolType = SymbolType.Circle;
         curves[2].Label = "IQ Magnitude";

         graph.Name = OperationName;
         graph.Title = "Residual Flatness Error";
         graph.YAxisLabel = "Unitless ratio";
         graph.XAxisLabel = "Offset Frequency (GHz)";
         graph.XAxisMin = frequencyIndexHz[0];
         // Index 20 is the last tone only while NUMBER_OF_TONES is 21.
         graph.XAxisMax = frequencyIndexHz[20];
         graph.YAxisMaxAutoScale = true;
         graph.YAxisMinAutoScale = true;
         graph.CurveColorAutoMode = false; // True is the Default
         graph.SymbolTypeAutoMode = false;

         // display
         GraphingService.PlotCurveOnGraph(graph, curves[0]);
         GraphingService.PlotCurveOnGraph(graph, curves[1]);
         GraphingService.PlotCurveOnGraph(graph, curves[2]);

         for (int i = 0; i < NUMBER_OF_TONES; i++)
         {
            GraphingService.AddPointToCurve(graph, curves[0], frequencyIndexHz[i], iMagnitude[i]);
            GraphingService.AddPointToCurve(graph, curves[1], frequencyIndexHz[i], qMagnitude[i]);
            GraphingService.AddPointToCurve(graph, curves[2], frequencyIndexHz[i], iqMagnitude[i]);
         }
      }
   }
}
