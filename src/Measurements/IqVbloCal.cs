/*
 * Calibrates the I/Q VBLO DAC of the device under test, using a spectrum analyzer to measure
 * distortion tones around the output. UserAssemble binds the analyzer. UserSetup asks the operator
 * to connect the instruments, identifies the analyzer family, prepares both instruments and
 * overrides one band-cross cal entry for the run. UserRun sweeps the DAC at each of 14 calibration
 * frequencies, keeps the setting with the lowest summed distortion, then interpolates those
 * results onto the device's frequency index table. UserCleanup restores the band-cross entry,
 * flushes the calibration and turns analyzer alignment back on, so the three phases must run in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Resources;
using System.Drawing;
using System.Threading;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Gondor.Base;

using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Standalone;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.Math;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(202, "I/Q VBLO Calibration", OperationTypeEnum.IqVBLO, OperationRecoverTypeEnum.Attempt)]
    [DesignerCategory("Code")]
    public class IqVbloCal : MxgAdjustmentBase
    {
        /* Constants */
        private const Int32 MAX_SETTING = 32768;
        /// <summary>
        /// Used only as the initial capacity of the two cal lists below; the lists are later
        /// replaced by arrays read from the device, whose lengths do not depend on this value.
        /// </summary>
        private const Int32 MAX_NUM_CAL_ELEMENTS = 700;
        /// <summary>
        /// The DAC sweep runs from this value up toward MAX_VBLO_DAC_VALUE in 1000-bit steps, and
        /// both limits also set the Y axis of the DAC graphs.
        /// </summary>
        private const Int32 MIN_VBLO_DAC_VALUE =35000;
        private const Int32 MAX_VBLO_DAC_VALUE = 60000;
        /// <summary>
        /// Distortion levels in dB relative to the carrier; MAX_DISTORTION_PWR is the pass limit at
        /// or below 3 GHz, MAX_DISTORTION_PWR_YAxis the limit above 3 GHz and the top of the
        /// distortion graph.
        /// </summary>
        private const Int32 MIN_DISTORTION_PWR = -90;
        private const Int32 MAX_DISTORTION_PWR = -70;
        private const Int32 MAX_DISTORTION_PWR_YAxis = -65;
        [Resource(ResourceKind.SpectrumAnalyzer, "SA")]
        private ISpectrumAnalyzer mSA;      // Spec An

        private SpecAnalyzerMeas mSAMeas = null;
        private SpecAnalyzerModelType mModelType;
        /* Variables */
        private Boolean mAbortRequested = false;
        /// <summary>
        /// Set only in UserSetup when the analyzer model string matches a supported family; UserRun
        /// fails at once when it is false.
        /// </summary>
        private Boolean mConnectionSuccess = false;
        private Boolean mExternalReference = false;

        //Define ALL variables
        private List<Double> mCalArrayFreqIndex = new List<Double>(MAX_NUM_CAL_ELEMENTS);
        private List<Double> mCalArrayVbloDac = new List<Double>(MAX_NUM_CAL_ELEMENTS);

        //User Input Variables
        [Category("File Name")]
        [Description("CalIqVblo")]
        [Browsable(true)]
        public string RunName
        {
            set
            {
                mRunName = value;
            }
            get
            {
                return mRunName;
            }
        }

        
        

        private string mRunName = "";

        public IqVbloCal(System.ComponentModel.IContainer container) : base(container)
        {
        }

        public IqVbloCal()
        {

        }

        /// <summary>
        /// Threshold in MHz above which UserRun enables ALC speed-up; it is the first entry of the
        /// speed-up cal array divided by 1000.
        /// </summary>
        private Double mSpeedupFreqMHz;
        /// <summary>
        /// NaN until UserSetup reads the band-cross entry, so UserCleanup can tell whether there is
        /// a saved value to write back.
        /// </summary>
        private Double mOpampBand = Double.NaN;
        private List<Double> minSpeedupFreq;

        protected override void UserAssemble()
        {
            base.UserAssemble();

            // Resolves the "SA" resource declared on mSA; every later analyzer call depends on
            // this assignment.
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));


        }
        protected override void UserSetup()
        {
            base.UserSetup();
        	// Paired with CalibrationEnd in UserCleanup.
        	CalibrationBegin();  //Inform mSystemTest this Cal is starting

            #region Tell the User To Connect

            String message = String.Format("Connection Instructions:\n" +
                "  1.  Connect the MXG RF Output \n" +
                "      to the Spectrum Analyzer (SA) RF Input.\n" +
                "  2.  Connect the MXG Reference Input \n" +
                "      to the SA Reference Output.\n" +
                "  3.  Connect the MXG to LAN.\n" +
                "  4.  Connect the SA to LAN.");
            int result = 0;
            // A result of 2 from the connection dialog is treated as the operator cancelling; the
            // flag makes UserRun return Fail_Abort without measuring.
            result = displayMessage(message);
            if (result == 2)
            {
                mAbortRequested = true;
                return;
            }
            #endregion

            #region Setup for Connection Check
           
            String modelString = "";
            try
            {
                // Reading the model number is the connection check: any exception means no
                // analyzer answered, and the run is then failed through mConnectionSuccess.
                modelString = mSA.ModelNumber;
            }
            catch
            {
                mConnectionSuccess = false;
                return;
            }
            #region Determine Instrument Model
            // Matching is by substring, so any model string containing one of these numbers
            // selects that family; anything else leaves mConnectionSuccess false and skips the
            // rest of setup.
            if (modelString.Contains("E4440A") ||
                    modelString.Contains("E4443A") ||
                    modelString.Contains("E4445A") ||
                    modelString.Contains("E4446A") ||
                    modelString.Contains("E4448A"))
            {
                mModelType = SpecAnalyzerModelType.ESASeries;
                mConnectionSuccess = true;
            }
            else if (modelString.Contains("N9020A"))
            {
                mModelType = SpecAnalyzerModelType.MXASeries;
                mConnectionSuccess = true;
            }
            else if (modelString.Contains("N9030"))
            {
                mModelType = SpecAnalyzerModelType.PXASeries;
                mConnectionSuccess = true;
            }
            else
            {
                //Model is not supported 
                mModelType = SpecAnalyzerModelType.Unknown;
                mConnectionSuccess = false;
                return;
            }
            #endregion
            // The analyzer uses and outputs its internal reference, matching the connection
            // instructions where the device takes its reference from the analyzer; the one-second
            // sleep gives the device time to lock.
            mSA.InternalReferenceState = true;
            mSA.InternalReferenceOutState = true;
            MiscUtils.sleep(1000);
            mSAMeas = new SpecAnalyzerMeas(mSA, "IQ VBLO Cal", 0, 0, 0, false, "Band", "Normal");

            mSA.Reset();
            mSA.Preset();
            // Alignment stays off during the run so automatic alignment cannot interrupt sweeps;
            // UserCleanup turns it back on.
            mSA.Align("OFF");
            mSA.OperationComplete();
            mSA.ClearErrorQueue();

            mDut.DigModState = false;
            mDut.RFState = false;
            mDut.OperationComplete();
            mDut.ClearErrorQueue();

            // Only the first element of the speed-up array is used.
            minSpeedupFreq = mDut.GetCalArray("RF: ALC SPEEDUP MIN FREQ");
            mSpeedupFreqMHz = minSpeedupFreq[0]/1e3;
            mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
            // Band-cross entry 2 is read into mOpampBand and then set to 99 for the run.
            // UserCleanup writes the saved value back afterwards.
            mDut.WriteCal("RF: RF BANDCROSS", 2, 99);
            mDut.RefreshCals();


            // The VBLO array is fetched for writing here; UserRun fills it in place and the values
            // reach the device when UserCleanup flushes the calibration.
            mCalArrayVbloDac = GetCalArrayForReadWrite("BB: IQ VBLO");

            #endregion
        }
        public override PrimaryOutcome UserRun(Object[] vars)
        {
            Boolean pass = true;
            Boolean stableTrace = false;
            String cmdString="";
            String msgString = "";
            // Must equal the length of iqVbloCalFreqs and iqVbloDacs, because it sizes the
            // progress bar and is the table length passed to the interpolation.
            int numCalFreqs = 14;
            int vbloDacIncr = 1000;
            int numElements = 0;
            int optVbloDac = 40000;
            int maxOptVbloDac = 55000;

            UInt32 idForChecksum = 2;
            UInt32 checkSum = 0x0;
            double sampleRateHz = 2.0e6;
            double vbloDacMax = MAX_VBLO_DAC_VALUE;
            double vbloDacMin = MIN_VBLO_DAC_VALUE;
            // (60000 - 35000) / 1000 = 25 steps, so the sweep visits 35000, 36000, ... 59000.
            double vbloNumDacSteps = (vbloDacMax - vbloDacMin) / vbloDacIncr;
            // Ten dB below this value (-80 dB) is the level that lets a low-DAC optimum be
            // replaced during the search.
            double maxTotalPowerDb = -70.0;
            double totalPowerDb = 0.0;
            double tonePowerDb = 0.0;
            double distortionPowerDb = 0.0;
            double vbloDacSetting = 0.0;
            double vbloFreqOffset = 1.0e9;
            double vbloFilterCrossFreq = 2.5e8;
            double iqVbloFreq = 2.14e9;
            double freqSpan = 0.0;
            double outputLevel_dBm = -9;
            double toneOffset = 1.0e6;
            double maxFreqValue = 6.0e9;
            int saAtten_dB = -1;
            int sweepNumPoints = 601;
            // Reference level is 1 dB above the -9 dBm output level, so the carrier sits just
            // below the top of the screen.
            double refLevel = outputLevel_dBm + 1;
            double rbwHz = 5000;
            double sweepTime = 0.05;

            // Distortion is sampled at 2 and 3 tone offsets on each side of the output frequency,
            // i.e. at -3, -2, +2 and +3 MHz.
            List<Int32> vbloTonesOffsetsMultiplier = new List<Int32>(new Int32[] { -3, -2, 2, 3 });
            List<double> iqVbloCalFreqs = new List<double>(new double[] { 250e6, 500e6, 750e6, 1.0e9, 1.5e9, 2.0e9, 2.5e9, 3.0e9, 3.5e9, 4.0e9, 4.5e9, 5.0e9, 5.5e9, 6.0e9 });
            // One optimum DAC value per calibration frequency; entries for frequencies skipped by
            // the maximum-frequency break stay 0.
            List<double> iqVbloDacs = new List<double>(new double[14]);


            #region Begin Cal
            // A dialog cancel (mAbortRequested) and a framework abort (AbortRequested) both end
            // the run here, before any instrument setting changes.
            if( mAbortRequested || AbortRequested)
            {        	    
                Status = PrimaryOutcome.Fail_Abort;
                string msgStr = "\nIQ VBLO Cal Aborted by User. \n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgStr);				        	
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                return Status;
                
            }
               
            // Test to see if user clicked 'Ok' but failed to connect a Spectrum Analyzer 
            else if(!mConnectionSuccess)
            {
                Status = PrimaryOutcome.Fail_Unknown;
                string msgStr = "\nIQ VBLO Cal Failure. Spectrum Analyzer Not Detected\n" +
                                "Or The Detected Model Is Not Supported.\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgStr);				        	
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure'");
                return Status;
            }
            #endregion
            #region Prepare to Run

            // Budget of 14 * 2 + 5 = 33 steps: two increments per calibration frequency plus the
            // fixed steps before and after the loop.
            SetProgressBarTotalSteps(numCalFreqs*2 + 5);
            mCalArrayFreqIndex = mDut.GetCalArray("BB: RF FREQ INDEX");
            Int32 numElem = mCalArrayFreqIndex.Count;
            // Clears one VBLO entry per frequency index entry, so the VBLO array must be at least
            // as long as the index array.
            for (int elem = 0; elem < numElem; elem++)
            {
                mCalArrayVbloDac[elem] = 0.0;
            }
            IncrementProgress();
            MiscUtils.convertFreqArrayToHz(mCalArrayFreqIndex, numElem);

            #endregion
            #region Setup MXG

            mDut.Frequency_MHz = iqVbloFreq / 1e6;
            mDut.Amplitude_dBm = outputLevel_dBm;
            mDut.RFState = true;

            #endregion
            #region Begin Data Acquisition

            #region Setup SA
            mSA.Preset();
            IncrementProgress();

            // Zero span with a band-power marker turns each sweep into a single power reading at
            // the tuned frequency.
            mSA.Frequency_MHz = iqVbloFreq / 1e6;
            mSA.FrequencySpan_MHz = freqSpan;
            mSA.ReferenceLevel_dBm = refLevel;
            mSA.ResolutionBandwidth_MHz = rbwHz / 1.0e6;

            mSA.SweepTime_s = sweepTime;
            mSA.SweepNumPoints = sweepNumPoints;
            mSA.MarkerType = "Normal";
            mSA.MarkerFunction = "Band";
            mSA.Attenuation_dB = saAtten_dB;
            mSA.OperationComplete();
            Thread.Sleep(100);
            mSA.TakeSweep();
            Thread.Sleep(100);
            mSA.OperationComplete();
            tonePowerDb = mSA.MarkerRead();
            // With the -9 dBm output, a reading below -29 dBm is taken as a missing RF connection,
            // and the run fails before any DAC setting is written.
            if (tonePowerDb < (outputLevel_dBm - 20))
            {
                msgString = "Minimum RF Level not detected -> Check RF Connection from DUT to SA ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure'");
                Status = PrimaryOutcome.Fail_Unknown;
                return Status;
            }
            #endregion

            // Initialize the arbitrary waveform fields

            checkSum = ((uint)(sampleRateHz + 0.5) * idForChecksum ^ 3119473663u) * 1257u ^ 3735925647u;

            cmdString = ":RAD:ARB:GPL:TTAB " + checkSum.ToString() + "," + sampleRateHz.ToString() + "," + idForChecksum.ToString()
 + ",0, 1, 0, 0";

            mDut.WriteDevice(cmdString);
            IncrementProgress();

            // read and log SCPI error queue
            pass = MxgCalUtils.checkInstErrors(mDut) ? false : pass;
            //*Go Thru IQ VBLO Frequencies*//
            Double distTonePowerDb = 0;
            // Calibration frequencies above the device's maximum frequency are not measured; the
            // loop below breaks at the first one.
            maxFreqValue = mDut.MaxFrequency_MHz * 1.0e6;
            #region Create Graph
            IXYGraphProperties graphProperties = GraphingService.GetGraphProperties();
            IXYCurveProperties curve = GraphingService.GetCurveProperties();
            CreateIqVbloGraph(graphProperties, curve);
            #endregion
            #region Create Distortion Power Graph
            IXYGraphProperties graphDistPowerProperties = GraphingService.GetGraphProperties();
            IXYCurveProperties curveDistPower = GraphingService.GetCurveProperties();
            CreateIqVbloDistortionPowerGraph(graphDistPowerProperties, curveDistPower);
            #endregion

            #region Go thru Cal Freqs
            // The loop also stops as soon as pass turns false, so a failure at one frequency
            // leaves all later frequencies unmeasured.
            for (int totFreq = 0; (totFreq < iqVbloCalFreqs.Count) && (pass != false) && (!AbortRequested); totFreq++)
            {

                iqVbloFreq = iqVbloCalFreqs[totFreq];
                if (iqVbloFreq > maxFreqValue)
                {
                    break;
                }
                msgString = "\nFrequency: " + (iqVbloFreq / 1e6).ToString() + " MHz";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);
                mDut.Frequency_MHz = iqVbloFreq / 1.0e6;
                #region ATTENUATION TRICK
                // The level is first set to 10 dBm with the attenuator bypassed and hold released.
                // Hold is then engaged with 0 dB attenuation before returning to -9 dBm, so the
                // final level is reached with the attenuator held at 0 dB.
                mDut.AttenBypassState = true;
                mDut.AttenHoldState = false;
                mDut.Amplitude_dBm = 10;
                mDut.AttenHoldState = true;
                mDut.AttenBypassState = false;
                mDut.AttenLevel_dB = 0;
                mDut.Amplitude_dBm = outputLevel_dBm;
                #endregion

                // Speed-up is on only above the threshold read in UserSetup; at or below it, it is
                // turned off explicitly so the state from the previous frequency does not carry
                // over.
                if (iqVbloFreq / 1.0e6 > mSpeedupFreqMHz)
                {
                    mDut.SetALCSpeedUp(true);
                }
                else
                    mDut.SetALCSpeedUp(false);

                mSA.OperationComplete(100);
                IncrementProgress();

                // read and log SCPI error queue
                pass = MxgCalUtils.checkInstErrors(mDut) ? false : pass;
            	
                #region Setup SA
                // The carrier reference is measured 1 MHz below the output frequency, and each
                // distortion reading is later taken relative to this value.
                mSA.Frequency_MHz = (iqVbloFreq - toneOffset) / 1.0e6;
                Thread.Sleep(100);
                mSA.TakeSweep();
                Thread.Sleep(100);
                mSA.OperationComplete();

                stableTrace = false;

                // A marker reading of exactly 1.0 is treated as no valid trace yet; the loop polls
                // every 100 ms until another value arrives and has no retry limit.
                while (!stableTrace)
                {
                    tonePowerDb = mSA.MarkerRead();

                    if (tonePowerDb != 1.0)
                        stableTrace = true;

                    Thread.Sleep(100);
                }

                msgString = "\nCarrier Power: " + tonePowerDb.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);		
				#endregion
                totalPowerDb = 9.0e9;                        // Initialize to an exorbitant power value.
                // Stays 0 if the sweep ends before its second setting, and 0 is then logged,
                // stored and plotted for this frequency.
                optVbloDac = 0;
                #region Move thru Linear DAC Settings
                // Besides the 25-step count, the sweep ends early on a failure, on an abort, or
                // through the stop test further down.
                for (int vbloSettingCount = 0; (vbloSettingCount < vbloNumDacSteps) && (pass != false) && (!AbortRequested); vbloSettingCount++)
                {
                    // For example, count 3 gives 35000 + 3 * 1000 = 38000.
                    vbloDacSetting = vbloDacMin + vbloSettingCount * vbloDacIncr;

                    mDut.WriteLatch("BB: VBLO_DAC", vbloDacSetting);

                    msgString = "\nVBLO DAC Value: " + vbloDacSetting.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);
		
                    distortionPowerDb = 0.0;
                    #region Measure Distortion Power
                    foreach (int i in vbloTonesOffsetsMultiplier)
                    {
                        mSA.Frequency_MHz = (iqVbloFreq + i * toneOffset) / 1.0e6;
                        Thread.Sleep(100);
                        mSA.TakeSweep();
                        Thread.Sleep(100);
                        mSA.OperationComplete();

                        stableTrace = false;

                        while (!stableTrace)
                        {
                            distTonePowerDb = mSA.MarkerRead();

                            if (distTonePowerDb != 1.0)
                                stableTrace = true;

                            Thread.Sleep(100);
                        }
                        // Converts each tone to dB relative to the carrier before the linear sum.
                        distTonePowerDb = distTonePowerDb - tonePowerDb;
                        msgString = "Tone " + i.ToString() + "x Value: " + distTonePowerDb.ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);						
                        // Tones are summed in linear power; for example, -80, -83, -86 and -90 dBc
                        // add to about 1.85e-8, which gives -77.3 dB after the log below.
                        distortionPowerDb += Math.Pow(10,distTonePowerDb/10);

                        if (AbortRequested)
                        {
                            break;
                        }
                    }
                    // If an abort breaks out before any tone is added, the sum is 0 and Log10
                    // gives negative infinity.
                    distortionPowerDb = 10 * Math.Log10(distortionPowerDb); // Convert from Power to dB.
                    msgString = "Total Power: " + distortionPowerDb.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);		

                    #endregion
                    #region Search thru new Total Power measurements
                    // The first setting (35000) is measured and logged but never considered as the
                    // optimum.
                    if (vbloSettingCount > 0)	
                    {
                        if (distortionPowerDb < totalPowerDb)   // Ensures a value for optVbloDac is always found.
                        {
                            optVbloDac = (Int32)vbloDacSetting;			// Ensures a value for optVbloDac is always found.
                            totalPowerDb = distortionPowerDb;
                            pass = true;
                        }
                        // While the best setting is below 40000, any later setting under -80 dB
                        // replaces it even if its distortion is higher; for example, best 38000 at
                        // -85 can give way to 39000 at -82.
                        if (optVbloDac < 4e4)
                        {
                            if (distortionPowerDb < maxTotalPowerDb - 10)  // EMPIRICAL: This heuristic is just another 
                            {										// precaution against invalid SA measurements.
                                optVbloDac = (Int32)vbloDacSetting;
                                totalPowerDb = distortionPowerDb;
                                pass = true;
                            }
                        }
                        #region stop measurements based on DAC value
                        // Stops the sweep once it is 5000 bits past the current optimum; with an
                        // optimum of 42000 the last setting measured is 47000.
                        if (vbloDacSetting >= optVbloDac + 5.0E3 || vbloDacSetting >= vbloDacMax)
                        {
                            break;  // Stop looking for new Optimum DAC values at this freq
                        }
                        #endregion	
                    }
                    #endregion
                }
                #endregion                              // End: One sweep

                #region display Optimum VBLO DAC measurements
                msgString = "\nResults for Frequency: " + (iqVbloFreq / 1.0e6).ToString() + " MHz";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);				        	
                msgString = "Optimal VBLO DAC Value: " + optVbloDac.ToString();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);				        	
                msgString = "Optimal VBLO DAC Total Power: " + totalPowerDb.ToString("F2") + "dBm";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);				        	
    
                // Only the stored value is clipped to 55000; totalPowerDb still holds the
                // distortion measured at the unclipped setting.
                if (optVbloDac > maxOptVbloDac)
                {
                    optVbloDac = maxOptVbloDac;
                    msgString = "Optimal VBLO DAC Value clipped to maximum desired value of: " + maxOptVbloDac.ToString();
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);
                }
                #endregion

                #region Determine upper Distortion power limit
                double maxTotalPower_limit = MAX_DISTORTION_PWR_YAxis;

                // Frequencies at or below 3 GHz must reach -70 dB; higher ones pass at -65 dB.
                if (iqVbloFreq <= 3e9)
                {
                    maxTotalPower_limit = MAX_DISTORTION_PWR;
                }
                #endregion

                #region check pass/fail for total power
                if (totalPowerDb > maxTotalPower_limit)
                {
                    msgString = "Upper limit is "+ maxTotalPower_limit +". Optimal VBLO DAC Total Power out of range. ---->  FAILED";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);
                    pass = false;
                }
                #endregion

                // Indexed by totFreq so each entry lines up with the same position in
                // iqVbloCalFreqs for the interpolation.
                iqVbloDacs[totFreq] = optVbloDac;
                GraphingService.AddPointToCurve(graphProperties, curve, iqVbloFreq / 1000, optVbloDac);
                GraphingService.AddPointToCurve(graphDistPowerProperties, curveDistPower, iqVbloFreq / 1000, totalPowerDb);

                // read and log SCPI error queue
                pass = MxgCalUtils.checkInstErrors(mDut) ? false : pass;

                IncrementProgress();
            }
            #endregion
            #region Generate IQ VBLO DAC Curve
            // On an abort the VBLO array keeps the zeros written earlier in this run.
            if (!AbortRequested)
            {
                //Update Cal Arrays (with interpolation)
                IXYGraphProperties completeVbloGraphProperties = GraphingService.GetGraphProperties();
                IXYCurveProperties completeVbloCurve = GraphingService.GetCurveProperties();
                CreateCompleteIqVbloGraph(completeVbloGraphProperties, completeVbloCurve);

                msgString = "\n\n#\tIQ Cal Freq\t\tVBLO Cal Value";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalData, msgString);		
                numElements = mCalArrayFreqIndex.Count;
                for (int i = 0; i < numElements; i++)
                {
                    // Index entries below 250 MHz take the value interpolated at their frequency
                    // plus 1 GHz; a 100 MHz entry uses 1.1 GHz, between the 1.0 and 1.5 GHz
                    // results.
                    if (mCalArrayFreqIndex[i] < vbloFilterCrossFreq)
                    {
                        
                        // numCalFreqs (14) is the number of entries in iqVbloCalFreqs and iqVbloDacs,
                        // and the interpolation uses it as the table length.
                        vbloDacMax = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i] + vbloFreqOffset,
                            iqVbloDacs, iqVbloCalFreqs, numCalFreqs, true);
                        mCalArrayVbloDac[i] = Math.Round(vbloDacMax);
                    }
                    else
                    {
                       vbloDacMax = MiscUtils.getCalArrayElementUsingIndex(mCalArrayFreqIndex[i],
                           iqVbloDacs, iqVbloCalFreqs, numCalFreqs, true);
                       mCalArrayVbloDac[i] = Math.Round(vbloDacMax);
                    }
                    // Each row holds the index, the frequency and the rounded DAC value.
                    msgString = String.Format("{0,-8:g4}, {1,-14:g7}, {2,-14:g7}", i,
                                                                                  mCalArrayFreqIndex[i],
                                                                                  mCalArrayVbloDac[i]);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.CalData, msgString);	

                    GraphingService.AddPointToCurve(completeVbloGraphProperties, completeVbloCurve, mCalArrayFreqIndex[i] / 1000, mCalArrayVbloDac[i]);
                }
            }
            #endregion
            // A final error-queue check can still fail a run whose measurements all passed.
            pass = MxgCalUtils.checkInstErrors(mDut) ? false : pass;
            #endregion
            #region Cleanup
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, "\n");

            // An abort takes precedence over pass and fail, and its message says the cal arrays
            // are not to be modified.
            if (AbortRequested)
            {
                msgString = "An ABORT has been requested.  Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);
                Status = PrimaryOutcome.Fail_Abort;

            }
            else if (pass)
            {
                Status = PrimaryOutcome.Pass;
                msgString = "IQ VBLO Cal --> PASSED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);	
            }
            else
            {
                Status = PrimaryOutcome.Fail;
                msgString = "IQ VBLO Cal --> FAILED";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, msgString);	
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, "\n");

            // Turns off the arbitrary waveform player and deletes a waveform file from device
            // memory.
            mDut.WriteDevice("RAD:ARB:STATE OFF");
            mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");
            IncrementProgress();
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.NonContinuationMessage, "calIqVblo -> End");
            #endregion

            // UserCleanup reads this Status to pick the error report it writes to the device.
            return Status;
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();
            // The device reset comes before the band-cross entry is restored and the calibration
            // is flushed.
            mDut.OperationComplete();
            mDut.Reset();
            mDut.ClearErrorQueue();
            
            // The saved band-cross entry is written back before the refresh and flush, so the
            // flushed calibration holds it rather than the 99 used during the run. A setup that
            // ended before saving it left the entry as it was.
            if (!Double.IsNaN(mOpampBand))
                mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand);
            mDut.RefreshCals();
            
            mDut.FlushCal();

            // We should do the align after the mDut.Reset() and mDut.FlushCal()
            mSA.Preset();
            // Waits up to 3000 after the preset before alignment is switched on.
            mSA.OperationComplete(3000);
            mSA.Align("ON");        // Turn align on. Since this the SA default state.
            mSA.ClearErrorQueue();

            CalibrationEnd();

            // Pass and marginal pass write nothing; an abort reports the aborted error, and every
            // other outcome reports the IQ failure with a message.
            switch (Status)
            {
                case PrimaryOutcome.Pass_Marginal:
                case PrimaryOutcome.Pass:
                    break;
                case PrimaryOutcome.Fail_Abort:
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                    break;
                default:
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure','IQ VBLO Calibration Failed'");
                    break;
            }
        }


        /// <summary>
        /// Sets up the optimum-DAC-per-frequency graph; its X axis spans the first to the last
        /// entry of mCalArrayFreqIndex, so that array must already be loaded and non-empty.
        /// </summary>
        private void CreateIqVbloGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {

            curve.Color = Color.Green;
            curve.SymbolType = Agilent.Gondor.Base.SymbolType.Star;
            curve.Label = "VBLO DAC (Bits)";

            graph.Name = "Optimum VBLO DAC Graph";
            graph.Title = "VBLO DAC (Bits) vs. Frequency (MHz)";
            graph.YAxisLabel = "VBLO DAC Values";
            graph.XAxisLabel = "Frequency (GHz)";
            graph.XAxisMin = mCalArrayFreqIndex[0]/1e3;
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count -1]/1e3;
            graph.YAxisMin = MIN_VBLO_DAC_VALUE;
            graph.YAxisMax = MAX_VBLO_DAC_VALUE;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;            
            GraphingService.PlotCurveOnGraph(graph, curve);
        }

        /// <summary>
        /// Same X axis as the DAC graph; the Y axis runs from -90 to -65 dB, so the -70 dB
        /// lower-band limit falls inside the plot.
        /// </summary>
        private void CreateIqVbloDistortionPowerGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            curve.Color = Color.Red;
            curve.SymbolType = Agilent.Gondor.Base.SymbolType.Star;
            curve.Label = "Distortion Power (dBm) as a function to VBLO DAC setting";

            graph.Name = "Distortion Graph";
            graph.Title = "Distortion Power (dBm) vs. Frequency (MHz)";
            graph.YAxisLabel = "Distortion power (dBm)";
            graph.XAxisLabel = "Frequency (GHz)";
            graph.XAxisMin = mCalArrayFreqIndex[0]/1e3;
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count -1]/1e3;
            graph.YAxisMin = MIN_DISTORTION_PWR;
            graph.YAxisMax = MAX_DISTORTION_PWR_YAxis;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);
        }

        /// <summary>
        /// Receives one point per frequency index entry after interpolation, unlike the
        /// per-calibration-frequency graph built by CreateIqVbloGraph.
        /// </summary>
        private void CreateCompleteIqVbloGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {

            curve.Color = Color.Green;
            curve.SymbolType = Agilent.Gondor.Base.SymbolType.Star;
            curve.Label = "VBLO DAC (Bits)";

            graph.Name = "Complete VBLO DAC Graph";
            graph.Title = "VBLO DAC (Bits) vs. Frequency (MHz)";
            graph.YAxisLabel = "VBLO DAC Values";
            graph.XAxisLabel = "Frequency (GHz)";
            graph.XAxisMin = mCalArrayFreqIndex[0] / 1e3;
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1] / 1e3;
            graph.YAxisMin = MIN_VBLO_DAC_VALUE;
            graph.YAxisMax = MAX_VBLO_DAC_VALUE;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;

            GraphingService.PlotCurveOnGraph(graph, curve);
        }


    }
}
