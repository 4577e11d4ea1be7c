/*
 * Calibrates the instrument's internal IQ channel correction against an external power sensor. It
 * runs in one of two modes: Full covers the instrument's whole IQ frequency range, and User reads
 * its start, stop and offset frequencies from the instrument. UserAssemble and UserSetup get the
 * sensor, show connection instructions and reset both instruments, and they record a cancel or a
 * connection failure in fields that UserRun checks before any measurement. UserRun then checks
 * firmware and the prerequisite level in the flatness config array, builds the ALC offset
 * minimization objects, and checks sensor power at both ends of the range. While the run still
 * passes, it calls MeasRfFlatnessFinePM for each attenuator step; that method steps a CW carrier
 * plus a baseband offset of at most 80 MHz through ten segments and writes corrected magnitude and
 * phase arrays. On success UserRun records the calibrated range, and UserCleanup resets the
 * hardware and reports an abort or failure to the instrument.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.IO;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;
using Agilent.Gondor.Base;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Registers the class with the test framework as a measurement operation with no recovery
    /// type, under the label shown.
    /// </summary>
    [CalTestAlgorithmAttribute(215, "I/Q Int Channel Correction Cal PM", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    public class IQChannelFlatnessCalPM2 : IQChannelFlatnessBase
    {
        /// <summary>
        /// Chooses what is calibrated. User takes its range and offset from instrument queries and
        /// writes the user config array; Full spans the base IQ frequency limits and writes the
        /// main config array.
        /// </summary>
        protected enum ControlModeType
        { 
			User,
			Full
        }
        /// <summary>
        /// Defaults to Full; no code in this class assigns another value.
        /// </summary>
        protected ControlModeType         mControlMode            = ControlModeType.Full;
        /// <summary>
        /// Calibration range in MHz. UserRun fills it from instrument queries in User mode or from
        /// the base IQ limits in Full mode, and on success it is written into the config arrays
        /// multiplied by 1000.
        /// </summary>
        protected double                  mMinCalFreq_MHz         = 0;
        protected double                  mMaxCalFreq_MHz         = 0;
        /// <summary>
        /// Subtracted from the range before measuring; only User mode assigns it, from the channel
        /// offset query converted from Hz to MHz.
        /// </summary>
        protected double                  mCalFreqOffset_MHz      = 0;

        /// <summary>
        /// These three objects work together in the minimize-offset iteration built in UserRun. The
        /// ALC loop integrator reading is the measurement and the ALC modulation offset DAC is the
        /// setting, and the iteration object is handed to MeasRfFlatnessFinePM for every
        /// PowerSearch call.
        /// </summary>
        protected AbusMeas                mAlcLoopIntAbusMeasObj;
        protected DacSetting              mAlcModOffsetDacSettingObj;
        protected MinimizeOffsetIteration mAlcModOffsetMinimizeOffsetIterationObj;

        /// <summary>
        /// Sensor frequency limits in Hz. MeasPowerDbm clips every requested frequency into 50 MHz
        /// to 6 GHz, so offset points outside that band are measured with the nearest limit as the
        /// sensor frequency.
        /// </summary>
        protected double                  mMinSensorFreq_Hz = 50e6;
        protected double                  mMaxSensorFreq_Hz = 6e9;

        /// <summary>
        /// Resolved as the "LF" submodule in UserAssemble, or again in UserSetup if that first
        /// attempt threw. It stays null if both attempts fail, which UserCleanup checks before
        /// resetting it.
        /// </summary>
        [ResourceAttribute(ResourceKind.SubModule, "LF")]
        protected IPowerSensor            mPowerSensor;
        /// <summary>
        /// Built in UserRun around mPowerSensor; every reading in MeasPowerDbm goes through it, so
        /// it must exist before any power is measured.
        /// </summary>
        protected PowerMeterMeas          mPowerMeterMeas;

        /// <summary>
        /// Set when the operator cancels the connection prompt; UserRun then returns Aborted before
        /// touching the instrument.
        /// </summary>
        protected bool                    mAbortRequested = false;
        /// <summary>
        /// True only after the sensor was obtained and answered a model number read. UserRun
        /// returns Error while it is false.
        /// </summary>
        protected bool                    mConnectionSuccess = false;

        /// <summary>
        /// Used as the log section name and inside exception messages; RunName reads and writes it.
        /// </summary>
        protected string                  mRunName = "CalIqChannelFlatnessPM2";

        /// <summary>
        ///Constructor
        /// </summary>
        /// <param name="container">IContainer</param>
        public IQChannelFlatnessCalPM2(System.ComponentModel.IContainer container) : base(container)
        {
        }


        /// <summary>
        ///Constructor
        /// </summary>
        public IQChannelFlatnessCalPM2()
        {
        }

		/// <summary>
		/// Exposes mRunName as a browsable property under the File Name category.
		/// </summary>
		[Description("CalIqChannelFlatnessPM2")]
		[Browsable(true)]
		[Category("File Name")]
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



        /// <summary>
        /// Tries to get the power sensor early. Any exception is swallowed and recorded as a failed
        /// connection, so UserSetup can retry after the operator has connected the hardware.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            try
            {
                mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
                mConnectionSuccess = true;
            }
            catch
            {
                mConnectionSuccess = false;
            }
        }



 
        /// <summary>
        /// Prepares the run: it begins calibration, shows mode-specific connection instructions,
        /// and then either records a cancel or makes sure the sensor responds and resets both
        /// instruments. The early returns leave mConnectionSuccess false, and UserRun turns that
        /// into an Error outcome.
        /// </summary>
        protected override void UserSetup()
        {
            string msg = "";
            int pauseAnswer = 0;

            base.UserSetup();

			CalibrationBegin();

			// Both modes list the same bus connections; they differ only in where the sensor meets
			// the RF output.
			switch (mControlMode)
			{
				case ControlModeType.User:
		            msg = String.Format("Connection Instructions:\n" +
                                        "  1.  Connect the Power Sensor RF Input\n" +
                                        "      to the MXG RF Output at the desired\n" +
                                        "      User calibration reference plane.\n" +
                                        "  2.  Connect the MXG to the communication bus.\n" +
                                        "  3.  Connect the Power Meter to the communication bus.\n" +
                                        "      If using a USB sensor, connect to an MXG USB port.");
					break;
				case ControlModeType.Full:
					msg = String.Format("Connection Instructions:\n" +
                                        "  1.  Connect the Power Sensor RF Input\n" +
                                        "      to the MXG RF Output connector.\n" +
                                        "  2.  Connect the MXG to the communication bus.\n" +
                                        "  3.  Connect the Power Meter to the communication bus.\n" +
                                        "      If using a USB sensor, connect to an MXG USB port.");
                    break;

				default:
					throw new Exception("Invalid ControlModeType case in " + mRunName);
			}


            // displayMessage waits for the operator's answer, and its numeric result decides
            // whether the run continues.
            pauseAnswer = displayMessage(msg);
            if (pauseAnswer == 2)    // Cancel
            {
                mAbortRequested = true;
            }
            else
            {
                // Retries the lookup that UserAssemble may have failed, now that the hardware
                // should be connected.
                if (!mConnectionSuccess)
                {
                    try
                    {
                        mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
                        mConnectionSuccess = true;
                    }
                    catch
                    {
                        mConnectionSuccess = false;
                        return;
                    }
                }

                // Reading the model number serves as a check that the sensor actually answers. A
                // failure here also ends setup with the connection marked as failed.
                string modelNumber = "";
                try
                {
                    modelNumber = mPowerSensor.ModelNumber;
                    mConnectionSuccess = true;
                }
                catch
                {
                    mConnectionSuccess = false;
                    return;
                }


                // Resets the instrument, then switches the RF output on, off and on again with a
                // 200 ms pause, leaving the output on before instrument errors are checked.
                mDut.Reset();

                mDut.RFState = true;
                Thread.Sleep(200);
                mDut.RFState = false;
                mDut.RFState = true;

                MxgCalUtils.checkInstErrors(mDut);

                // Resets the sensor and logs whatever its error queue holds.
                mPowerSensor.Reset();
                CheckPmErrors(mPowerSensor);
            }
            return;
        }



		/// <summary>
		/// Primary execution method for the IQ channel flatness power meter calibration. 
		/// </summary>
		/// <returns>PrimaryOutcome</returns>
		public override PrimaryOutcome UserRun(object[] vars)
		{
			bool testPassed = true;

            string logMsg = "";
            string queryStr = "";

            // ALC integrator measurement settings. 35 goes into the iteration object's iterations
            // slot, 16 into the AbusMeas maximum-averages slot, and both constants are 1.
            int alcLoopIntResolution       = 35;
            int alcLoopIntAverages         = 16;
            const int alcMeasAutoAvgEnable = 1;
            const int alcMeasNrSampleMode  = 1;

            double freq_Hz               = 1e9;
            double minIqFreq_Hz          = 0;
            double maxIqFreq_Hz          = 0;
            double alcOpen_dBm           = -15;
            double sensorPower_dBm       = 0;
            double avgAbusVal            = 0;

            // Offset DAC search parameters: a measurement goal of 0, a DAC range of 0 to 4095 in
            // steps of 1 starting at 0, and 0.05 passed in the accelerator slot.
            double alcModOffsetMeasGoal  = 0;
            double alcModOffsetMeasRes   = 0;
            double alcModOffsetOrder     = 0;
            double alcModOffsetDacMin    = 0;
            double alcModOffsetDacMax    = 4095;
            double alcModOffsetDacStep   = 1;
            double alcModOffsetMinR2Goal = 0.05;
            // Starts as alcOpen_dBm - 15, which is -30 dBm. Full mode keeps this value; User mode
            // replaces it with -50 dBm for dual-range sensors and -30 dBm otherwise.
            double minSensorPowerLimit   = alcOpen_dBm - 15;


            // Leaves before any instrument work if the framework or the setup prompt asked for an
            // abort.
            if( (base.AbortRequested) || (mAbortRequested) )
			{
				base.Status   = PrimaryOutcome.Aborted;

                logMsg = "\n" + "IQ Channel Flatness PM2 Calibration Aborted by User. \n";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, logMsg);
				return (base.Status);
			}


			// Firmware that FwRevAfter does not accept against B.01.10 ends the run with Error.
			// The text is stored in mFwErrorMessage so UserCleanup can report it to the
			// instrument.
			if (!MiscUtils.FwRevAfter(mDut.FWRev, "B.01.10"))
			{
				base.Status     = PrimaryOutcome.Error;
				mFwErrorMessage = "Invalid FW for this algorithm.  The FW revision must be B.01.10 or later.";

                logMsg = "\n" + "IQ Channel Flatness Calibration Failure." + "\n" + "Invalid FW for this algorithm." + "\n";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
				return (base.Status);
			}

			// Covers every early return in UserSetup after the prompt, because each of them leaves
			// this flag false.
			if (!mConnectionSuccess)
			{
				base.Status     = PrimaryOutcome.Error;
				mFwErrorMessage = "Power Meter/Sensor not detected or model not supported.";

                logMsg = "\n" + "IQ Channel Flatness PM2 Calibration Failure.  Power Meter Not Detected" +
                                    "\n" + "Or The Detected Model Is Not Supported." + "\n";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
				return (base.Status);
			}


            LogSectionDelimeter(mRunName, "Begin");

            // Element 3 of the config array acts as a completion level: User mode needs at least
            // 2, Full mode at least 1. A successful Full run writes 2 there further down, which is
            // what lets a later User run pass this check.
            List<double> arrayData = GetCalArrayForReadWriteLocal("BB: RF FLATNESS CONFIG");
 
            if( ( (arrayData[3] < 2) && (mControlMode == ControlModeType.User) )
                  ||
                ( (arrayData[3] < 1) && (mControlMode == ControlModeType.Full) ) )
            {
                base.Status     = PrimaryOutcome.Error;
                mFwErrorMessage = "Prerequisite calibration(s) not completed.";

                logMsg = "\n" + "IQ Channel Flatness Calibration PM2 Failure." +
                                "\n" + "Prerequisite calibration not completed." + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
                return (base.Status);
            }

 
            // 40 is the total that the later IncrementProgress calls here and in
            // MeasRfFlatnessFinePM count against.
            SetProgressBarTotalSteps( 40 );


            // Initialize arrays and vars
            GetPowerSystemArraysForRead();

            InitializeWorkingArrays();
           

            // Full mode calibrates from mMinIqFreq_MHz up to this maximum; User mode uses the
            // instrument's channel start and stop instead.
            mMaxIqFreq_MHz = mDut.MaxFrequency_MHz;

            // freqs are in MHz
            if (mControlMode == ControlModeType.User)
            {
                double offsetFreq_Hz = 0;
                double minIqFreq_Hz_Local = 0;
                double maxIqFreq_Hz_Local = 0;

                // Each query answers in Hz and the result is stored in MHz; for example, a reply
                // of 2.5e9 becomes 2500.
                queryStr = ":CALibration:BBG:CHANnel:OFFSet?";
                mDut.QueryDevice(queryStr, out offsetFreq_Hz);

                mCalFreqOffset_MHz = offsetFreq_Hz / 1e6;

                queryStr = ":CALibration:BBG:CHANnel:STARt?";
                mDut.QueryDevice(queryStr, out minIqFreq_Hz_Local);

                mMinCalFreq_MHz = minIqFreq_Hz_Local / 1e6;

                queryStr = ":CALibration:BBG:CHANnel:STOP?";
                mDut.QueryDevice(queryStr, out maxIqFreq_Hz_Local);

                mMaxCalFreq_MHz = maxIqFreq_Hz_Local / 1e6;

                // Dual-range sensors get the lower floor of -50 dBm for the endpoint power checks
                // below.
                if (mPowerSensor.IsDualRange)
                {
                    minSensorPowerLimit = -50;
                }
                else
                {
                    minSensorPowerLimit = -30;
                }
            }
            else if (mControlMode == ControlModeType.Full)
            {
                // mCalFreqOffset_MHz is not assigned on this branch.
                mMinCalFreq_MHz = mMinIqFreq_MHz;
                mMaxCalFreq_MHz = mMaxIqFreq_MHz;
            }
            else
            {
                throw new Exception("Invalid ControlModeType case in " + mRunName);
            }




            // The offset moves the measured range; for example, a User start of 100 MHz with a 20
            // MHz offset gives minIqFreq_Hz of 80e6. In Full mode the offset field keeps its
            // current value, 0 unless something assigned it earlier.
            minIqFreq_Hz = (mMinCalFreq_MHz - mCalFreqOffset_MHz) * 1e6;
            maxIqFreq_Hz = (mMaxCalFreq_MHz - mCalFreqOffset_MHz) * 1e6;

            // RF frequencies - no freq offset
            mMaxRfFreq_MHz = mMaxIqFreq_MHz;


            // Initialize setting objects

            //     DacSetting  (mLab, rangeMode, initialValue, minAdjustment, maxAdjustment, measurementStep)
            mAlcModOffsetDacSettingObj = new DacSetting(mDut,
                                                        "RF: ALC_MOD_OFFSET_DAC",
                                                        alcModOffsetDacMin,
                                                        alcModOffsetDacMin,
                                                        alcModOffsetDacMax,
                                                        alcModOffsetDacStep
                                                        );


            // Initialize abusMeas objects

            //     AbusMeas    (mLab, rangeMode, initialValue, resolution, autoAverageEnable, maxAverages)
            mAlcLoopIntAbusMeasObj = new AbusMeas(mDut,
                                                  "RF: ALC_LOOP_INT",
                                                  avgAbusVal,
                                                  alcMeasNrSampleMode,
                                                  alcMeasAutoAvgEnable,
                                                  alcLoopIntAverages
                                                 );

            // MinimizeOffsetIteration mAlcModOffsetMinimizeOffsetIterationObj
            mAlcModOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",                         // name
                                                                                  mAlcModOffsetDacSettingObj,                  // setting
                                                                                  mAlcLoopIntAbusMeasObj,                      // measurement
                                                                                  alcModOffsetDacMin,                          // start_setting
                                                                                  alcModOffsetMeasGoal,                        // goal_measurement
                                                                                  alcModOffsetOrder,                           // order
                                                                                  alcModOffsetMinR2Goal,                       // accelerator
                                                                                  alcModOffsetMeasRes,                         // error_Goal_min_percent
                                                                                  alcLoopIntResolution                         // iterations
                                                                                  );


          
            // Intialize power meter
            mPowerSensor.Reset();
            // Sets up the sensor with auto averaging, a resolution of 3, 5 readings per second, -1
            // as the average count and a 40 s timeout. PowerMeterMeas is then built on it and
            // given a 0.1 dB settling tolerance and a 10 ms settling delay.
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution        = 3;
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages       = -1;
            mPowerSensor.TimeOut_ms        = 40000;

           // PowerMeterMeas(PowerMeter,  setupDescription, freqOffset_MHz, zeroReqd, instrumentId)
            mPowerMeterMeas                   = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
            mPowerMeterMeas.SettlingTolerance_dB = 0.1;
            mPowerMeterMeas.SettlingDelay_mS     = 10;

            // testPassed stays true while the run is still passing.
            // Any detected error sets it to false.
            testPassed = (CheckPmErrors(mPowerSensor) == true ) ? false : testPassed;

            // Called for the first attenuator step before mMidVernierPowerTotal is interpolated
            // below. A false result marks the run failed but does not stop the endpoint checks.
            testPassed = (GetMidVernierPowerTotal(mAttenuatorSteps[0]) == false) ? false : testPassed;



            // Endpoint check at the low edge: tune, set the amplitude interpolated from
            // mMidVernierPowerTotal at that frequency, and measure. A reading below
            // minSensorPowerLimit ends the run with Error and puts the reading in the message.
            freq_Hz = minIqFreq_Hz;
            mDut.Frequency_MHz = freq_Hz / 1e6;
            alcOpen_dBm = MxgUtilities.interpolateArray(freq_Hz, mRfChainIndex, mMidVernierPowerTotal, mNumRfChainElements);
            mDut.Amplitude_dBm = alcOpen_dBm;
            sensorPower_dBm = MeasPowerDbm(freq_Hz);
            
            if (sensorPower_dBm < minSensorPowerLimit)
            {
                base.Status     = PrimaryOutcome.Error;
                mFwErrorMessage = string.Format("Insufficient power ({0,-7:f4} dBm) for the sensor to make an accurate measurement.", sensorPower_dBm);
                logMsg          = string.Format("Insufficient power ({0,-7:f4} dBm) for the sensor to make \nan accurate measurement.", sensorPower_dBm);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
                return (base.Status);
            }


            // The same check at the upper edge of the range.
            freq_Hz = maxIqFreq_Hz;
             mDut.Frequency_MHz = freq_Hz / 1e6;
            alcOpen_dBm = MxgUtilities.interpolateArray(freq_Hz, mRfChainIndex, mMidVernierPowerTotal, mNumRfChainElements);
            mDut.Amplitude_dBm = alcOpen_dBm;
            sensorPower_dBm = MeasPowerDbm(freq_Hz);

            if (sensorPower_dBm < minSensorPowerLimit)
            {
                base.Status     = PrimaryOutcome.Error;
                mFwErrorMessage = string.Format("Insufficient power ({0,-7:f4} dBm) for the sensor to make an accurate measurement.", sensorPower_dBm);
                logMsg = string.Format("Insufficient power ({0,-7:f4} dBm) for the sensor to make \nan accurate measurement.", sensorPower_dBm);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
                return (base.Status);
            }

            // Leaves the ALC loop open for the measurements of every attenuator step.
            mDut.AlcOpen = true;


           
            IncrementProgress();
            // Each attenuator step first refreshes its power table, then runs the fine flatness
            // measurement with that table. Once testPassed is false or an abort is requested, the
            // remaining steps are only logged and counted in progress.
            foreach (string stepLoop in mAttenuatorSteps)
            {
                logMsg = mRunName + " Attenuation Step " + stepLoop;
                LogSectionDelimeter(logMsg, "Begin");

                if (testPassed && !base.AbortRequested)
                {
                    testPassed = (GetMidVernierPowerTotal(stepLoop) == false) ? false : testPassed;
                }
                IncrementProgress();

                if (testPassed && !base.AbortRequested)
                {
                    testPassed = (MeasRfFlatnessFinePM(stepLoop, mAlcModOffsetMinimizeOffsetIterationObj, 
					                                   mRfChainIndex, mMidVernierPowerTotal, mNumRfChainElements) == false) ? false : testPassed;
                }

                LogSectionDelimeter(logMsg, "End");
            } //foreach

            IncrementProgress();

            mDut.Reset();

            // The final verdict combines instrument errors, sensor errors, the running result and
            // the abort flag. Because && short-circuits, the sensor queue is not read here when
            // the instrument reports errors.
            testPassed = ( MxgCalUtils.checkInstErrors(mDut) == false && 
                           CheckPmErrors(mPowerSensor) == false && 
                           testPassed == true && 
                           true    != base.AbortRequested );


			// An abort takes precedence over a failure, and only a passing run writes a config
			// array.
			if (base.AbortRequested)
			{
				base.Status = PrimaryOutcome.Aborted;
			}
			else if (!testPassed)
			{
				base.Status = PrimaryOutcome.Fail;
			}
			else
			{
				// Record the calibrated frequency range and completion state.
				if (mControlMode == ControlModeType.Full)
				{
					// Frequencies are stored in kHz (MHz times 1000), followed by a date code and
					// then 2 as the completion level that UserRun checks at its start.
					arrayData[0] = mMinCalFreq_MHz * 1000;
					arrayData[1] = mMaxCalFreq_MHz * 1000;
					arrayData[2] = GetDateCode();
					arrayData[3] = 2;

					mDut.WriteCalArray("BB: RF FLATNESS CONFIG", arrayData);
				}
				else
				{
					// User mode writes its own config array with the same first four elements,
					// plus the offset in kHz at element 4.
					List<double> userArrayData = GetCalArrayForReadWriteLocal("BB: RF FLATNESS USER CONFIG");

					userArrayData[0] = mMinCalFreq_MHz * 1000;
					userArrayData[1] = mMaxCalFreq_MHz * 1000;
                    userArrayData[2] = GetDateCode();
                    userArrayData[3] = 2;
                    userArrayData[4] = mCalFreqOffset_MHz * 1000;

					mDut.WriteCalArray("BB: RF FLATNESS USER CONFIG", userArrayData);
				}

				// testPassed is always true on this branch.
				CommitPreviouslyWrittenArraysByClearingArrayCache(testPassed);

				base.Status = PrimaryOutcome.Pass;
			}

			IncrementProgress();

			LogSectionDelimeter(mRunName, "End");

			return (base.Status);
        }



        /// <summary>
        /// Runs after the measurement whatever its outcome. It waits for the instrument, resets
        /// both instruments, ends the calibration, and then reports any non-passing status to the
        /// instrument's error log.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();

            mDut.OperationComplete();
            mDut.Reset();

            if (mPowerSensor != null)
            {
                mPowerSensor.Reset();
            }

            CalibrationEnd();

			// Pass and NotRun report nothing, and Aborted reports the abort code. Every other
			// status reports a mode-specific failure code with mFwErrorMessage as its text.
			switch (base.Status)
			{
				case PrimaryOutcome.Pass:
				case PrimaryOutcome.NotRun:
                    break;

                case PrimaryOutcome.Aborted:
					mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
					break;

				default:
					// Single quotes are doubled so the message fits inside the quoted SCPI string;
					// for example, can't becomes can''t. A null message becomes empty.
					string errorText = (mFwErrorMessage ?? "").Replace("'", "''");
					switch (mControlMode)
					{
						case ControlModeType.User:
							mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_UserChanCorr_Failure', '" + errorText + "'");
							break;
						case ControlModeType.Full:
							mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IntChanCorr_Failure', '" + errorText + "'");
							break;
					}
					break;
			}
		}


        /// <summary>
        /// Measures fine magnitude corrections for one attenuator step over ten segments. Each
        /// point is reached by holding a CW carrier inside the segment's fine edges and adding a
        /// baseband offset of at most 80 MHz. When the carrier moves, a reference reading at a
        /// nearby point links the new span to the previous one. Corrections are added in dB to the
        /// stored coarse magnitudes, and points out of reach at an edge are linearly extrapolated.
        /// Magnitude and phase are written back for each passing segment. Returns false on any
        /// error or abort.
        /// </summary>
        protected virtual bool MeasRfFlatnessFinePM(string attenuatorStep, MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj,
                                                    List<double> rfChainIndex, List<double> midVernierPower, int numRfChainElements)
        {
            bool passedFlag     = true;
            // The edge flags are true while the current point lies beyond the left or right fine
            // edge, where the carrier is pinned to that edge.
            bool segmentLeftInterpEdge = true;
            bool segmentRightInterpEdge = true;
            // xoverDetected is true when a point lies more than maxOffset_Hz from the carrier.
            // xoverSpan marks the first point after a reset away from both edges; that point's
            // correction is checked for continuity.
            bool xoverDetected  = false;
            bool xoverSpan      = false;
            bool segmentEnd     = false;
            bool resetFlags     = false;

            string testName = "MeasRfFlatnessFinePM";

            string logMsg    = "";
            string queryStr  = "";
            string arrayName = "";
            string magName = "";
            string phaseName = "";

            // Ten segments; the two graph helpers each create exactly ten curves to match.
            const int numBands = 10;
            int formatLength = 3;
            // rrSegIdx counts the points of the current segment and indexes rfMag, rfPhase and
            // rfFreq. writIdx holds the last out-of-reach point found beyond a fine edge.
            int rrSegIdx = 0;
            int writIdx = 0;

            double freqLoop = 0;
            double previousFineCorrectReference = 0;
            double segmentStop_Hz = 0;
            double maxIqFreq_Hz = (mMaxIqFreq_MHz) * 1e6;
            double fineLeftEdge = 0;
            double fineRightEdge = 0;
            double pwr = 0;
            double cw_Hz = 1e9;
            double offsetFreq_Hz = 0;
            double xoverFreq_Hz = 0;
            double xoverCorrection = 0;
            double lastCW_Hz = 0;
            // The baseband offset is clipped to plus or minus this value, and a point further than
            // this above the carrier makes the carrier move.
            double maxOffset_Hz = 80e6;                                       // Max distance between cw locations
            double fineCorrection = 0;
            double coarseSetting = 0;
            double minFullCorrection = 0;
            double maxFullCorrection = 0;
            double refFreq_Hz = 0;
            double tmpFreq = 0;
            // Starting amplitude for the setup sequence; later replaced by the level interpolated
            // at each carrier frequency.
            double alc_dBm = -20;

            List<double> rfIndex = new List<double>();
            List<double> rfMag = new List<double>();
            List<double> rfPhase = new List<double>();
            List<double> writeArray = new List<double>();
            List<double> rfFreq = new List<double>();

            LogSectionDelimeter(testName, "Begin");

            // Initialize variables and arrays
            MxgUtilities.initArray(rfIndex, formatLength, 0);
            // These lists are NUM_RF_FLATNESS_COLS long, and rfFreq is written by point index, so
            // no segment may have more points than that.
            MxgUtilities.initArray(rfMag, NUM_RF_FLATNESS_COLS, 0);
            MxgUtilities.initArray(rfPhase, NUM_RF_FLATNESS_COLS, 0);
            MxgUtilities.initArray(writeArray, NUM_RF_FLATNESS_COLS, 0);
            MxgUtilities.initArray(rfFreq, NUM_RF_FLATNESS_COLS, 0);

            // Bands array is in kHz
            List<double> bandsStartFrequencyArray = GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");
            // Converted in place to Hz. Entry n bounds segment n from above and segment n+1 from
            // below.
            MiscUtils.convertFreqArrayToHz(bandsStartFrequencyArray, numBands);


            // Create the waveform
            passedFlag = (CreateDcIqArbFile() == false) ? false : passedFlag;


            // Prepares the instrument: a 1 GHz carrier, the baseband offset written to 100 and
            // then back to 0, internal channel correction on, ALC open, RF on at -20 dBm, and
            // power search mode switched on then off, followed by a wait for completion.
            mDut.Frequency_MHz = cw_Hz / 1e6;
            queryStr = ":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0";
            mDut.WriteDevice(queryStr);

            queryStr = ":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0";
            mDut.WriteDevice(queryStr);

            queryStr = "DM:INT:CHAN:CORR:STATE ON";
            mDut.WriteDevice(queryStr);

            mDut.AlcOpen = true;
            mDut.RFState = true;

            mDut.Amplitude_dBm = alc_dBm;
            mDut.PowerSearchMode(true);
            mDut.PowerSearchMode(false);

            mDut.OperationComplete();


            // Two graphs with one curve per segment; points are added only after a segment passes.
            IXYGraphProperties graphPropertiesMagnitude = base.GraphingService.GetGraphProperties();
            IXYGraphProperties graphPropertiesPhase = base.GraphingService.GetGraphProperties();
            IXYCurveProperties[] curveMagnitude = new IXYCurveProperties[numBands];
            IXYCurveProperties[] curvePhase = new IXYCurveProperties[numBands];
            string graphPlotName = "BB RF FINE FLATNESS MAGNITUDE vs Index";

            CreateRfMagnitudeFlatnessGraph(graphPropertiesMagnitude, curveMagnitude, graphPlotName, graphPlotName);

            graphPlotName = "BB RF FLATNESS PHASE vs Index";
            CreateRfPhaseFlatnessGraph(graphPropertiesPhase, curvePhase, graphPlotName, graphPlotName);


            // Once passedFlag is false or an abort is requested, the remaining segments are
            // skipped entirely.
            for (int flatnessLoop = 0; (flatnessLoop < numBands) && (passedFlag == true) && (false == base.AbortRequested); ++flatnessLoop)
            {
                logMsg = "Collecting Flatness data for segment " + flatnessLoop.ToString(CultureInfo.InvariantCulture);
                LogSectionDelimeter( logMsg, logMsg );

                // The index array is named per segment; the magnitude and phase arrays are named
                // per segment and attenuator step.
                arrayName = GenerateRfFlatnessIndexArrayName(flatnessLoop);
                magName = GenerateRfFlatnessMagnitudeArrayName(flatnessLoop, attenuatorStep);
                phaseName = GenerateRfFlatnessPhaseArrayName(flatnessLoop, attenuatorStep);

                // After conversion, rfIndex holds start, stop and step in Hz, and it replaces the
                // list initialised above.
                rfIndex = GetCalArrayForRead(arrayName);
                MiscUtils.convertFreqArrayToHz(rfIndex, formatLength);
               
                rfMag.Clear();
                rfPhase.Clear();
                rfFreq.Clear();

                MxgUtilities.initArray(rfMag, NUM_RF_FLATNESS_COLS, 0);
                MxgUtilities.initArray(rfPhase, NUM_RF_FLATNESS_COLS, 0);
                MxgUtilities.initArray(rfFreq, NUM_RF_FLATNESS_COLS, 0);

                // Replaced by the stored coarse magnitudes for this segment and step. The loop
                // below reads each entry as the coarse value and overwrites it with the corrected
                // one.
                rfMag = GetCalArrayForRead(magName);

                // Measure segment flatness

                segmentStop_Hz = rfIndex[0] + (MiscUtils.pround((rfIndex[1] - rfIndex[0]) / 2 / rfIndex[2], 0) * rfIndex[2]);

                // segmentStop_Hz is the segment start plus half its span rounded to whole steps;
                // for example, a start of 100 MHz, stop of 300 MHz and step of 10 MHz give 200
                // MHz. The segment is measured only if that point is within the maximum IQ
                // frequency.
                if (segmentStop_Hz <= maxIqFreq_Hz)                                                                 // If segment is out of freq range, skip
                {
                    // The fine edges bound where the carrier may sit. The first segment's left
                    // edge is 80 MHz above its start; each later segment's left edge is the larger
                    // of its start and the previous band boundary.
                    if (flatnessLoop == 0)
                    {
                        fineLeftEdge = rfIndex[0] + maxOffset_Hz;
                    }
                    else
                    {
                        fineLeftEdge = MiscUtils.maxValue(rfIndex[0], bandsStartFrequencyArray[flatnessLoop - 1]);
                    }

                    // The last segment ends at the smaller of its stop and its band boundary;
                    // every other segment ends 1000 Hz below its boundary.
                    if (flatnessLoop == (numBands - 1))
                    {
                        fineRightEdge = MiscUtils.minValue(rfIndex[1], bandsStartFrequencyArray[flatnessLoop]);
                    }
                    else
                    {
                        fineRightEdge = MiscUtils.minValue(rfIndex[1], bandsStartFrequencyArray[flatnessLoop] - 1000);
                    }

                    // Resets the state for each segment. resetFlags forces a reference reading at
                    // the first point even if the carrier frequency does not change.
                    segmentLeftInterpEdge = false;
                    segmentRightInterpEdge = false;
                    resetFlags = true;
                    xoverSpan = false;
                    fineCorrection = 0;
                    rrSegIdx = 0;
                    writIdx = 0;
                    segmentEnd = false;

                    // Walks every grid point from start to stop inclusive; an abort ends the walk
                    // early.
                    for (freqLoop = rfIndex[0]; (freqLoop <= rfIndex[1]) && !base.AbortRequested; freqLoop += rfIndex[2])
                    {
                        rfFreq[rrSegIdx] = freqLoop;

                        // Outside the fine edges the carrier is pinned to the nearer edge, and the
                        // point is reached by the offset alone.
                        if ((freqLoop < fineLeftEdge) || (freqLoop > fineRightEdge))
                        {
                            cw_Hz = MiscUtils.clip(freqLoop, fineLeftEdge, fineRightEdge);
                            // At the right edge xoverFreq_Hz marks the edge point, so that point
                            // keeps its stored magnitude below. At the left edge xoverFreq_Hz is
                            // set to 0.
                            if (cw_Hz == fineRightEdge)
                            {
                                xoverFreq_Hz = fineRightEdge;
                                segmentRightInterpEdge = true;
                            }
                            else if (cw_Hz == fineLeftEdge)
                            {
                                xoverFreq_Hz = 0;
                                segmentLeftInterpEdge = true;
                            }

                            // A point more than 80 MHz from the pinned carrier is out of reach.
                            // xoverDetected flags it and writIdx records its index so the
                            // magnitude can be rebuilt by extrapolation.
                            xoverDetected = (freqLoop - cw_Hz) != MiscUtils.clip(freqLoop - cw_Hz, -maxOffset_Hz, maxOffset_Hz);
                            if (xoverDetected)
                            {
                                writIdx = rrSegIdx;
                            }
                            // For example, a point 95 MHz below a carrier pinned at the left edge
                            // gets an offset of -80 MHz.
                            offsetFreq_Hz = MiscUtils.clip(freqLoop - cw_Hz, -maxOffset_Hz, maxOffset_Hz);
                        }
                        else
                        {
                            segmentLeftInterpEdge = false;
                            segmentRightInterpEdge = false;

                            // When a point lies more than 80 MHz above the carrier, the carrier
                            // jumps ahead. With a 10 MHz step, carrier 1000 MHz and point 1090
                            // MHz: xoverFreq_Hz becomes 1080 MHz and the candidate is 1160 MHz if
                            // that is inside the fine edges. |1160 - 1080| is 80 MHz, not more, so
                            // the carrier stays at 1160 MHz and the point is read at a -70 MHz
                            // offset. The while loop pulls the carrier back by whole steps until
                            // the previous point is within reach, because that point becomes the
                            // new reference.
                            if (freqLoop > cw_Hz + maxOffset_Hz)
                            {
                                xoverFreq_Hz = cw_Hz + maxOffset_Hz;
                                cw_Hz = MiscUtils.clip(cw_Hz + 2 * maxOffset_Hz, fineLeftEdge, fineRightEdge);

                                while (Math.Abs(cw_Hz - (freqLoop - rfIndex[2])) > maxOffset_Hz)
                                {
                                    cw_Hz -= rfIndex[2];
                                }

                                // These logs report the min and max of the span that just ended,
                                // before the reset block sets them again.
                                logMsg = string.Format("Segment Fine Correction Min: {0,-7:f4}", minFullCorrection);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);
                                logMsg = string.Format("Segment Fine Correction Max: {0,-7:f4}", maxFullCorrection);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);
                            }

                            xoverDetected = (freqLoop - cw_Hz) != MiscUtils.clip(freqLoop - cw_Hz, -maxOffset_Hz, maxOffset_Hz);
                            offsetFreq_Hz = MiscUtils.clip(freqLoop - cw_Hz, -maxOffset_Hz, maxOffset_Hz);
                        }

                        // segmentEnd records that points beyond the left edge were out of reach.
                        // Their magnitudes are rebuilt by backward extrapolation once two
                        // reachable points follow.
                        if (segmentLeftInterpEdge && xoverDetected)
                        {
                            segmentEnd = true;
                        }

                        // A new carrier frequency retunes, sets the amplitude interpolated from
                        // this step's power table, and forces a new reference reading.
                        if (cw_Hz != lastCW_Hz)
                        {
                            alc_dBm = MxgUtilities.interpolateArray(cw_Hz, rfChainIndex, midVernierPower, numRfChainElements);
                            mDut.Frequency_MHz = cw_Hz / 1e6;
                            mDut.Amplitude_dBm = alc_dBm;
                            lastCW_Hz = cw_Hz;

                            resetFlags = true;

                            tmpFreq = cw_Hz / 1e6;
                            logMsg = "\nSegment CW Frequency: " + tmpFreq.ToString(CultureInfo.InvariantCulture) + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);
                        }

                        if (resetFlags)
                        {
                            // At the left edge the reference is 80 MHz above the carrier, clipped
                            // to the fine edges, and the span starts with no carried correction.
                            // Elsewhere the reference is the previous grid point, and its last
                            // fine correction is carried into the new span so the two spans join.
                            if (segmentLeftInterpEdge)
                            {
                                refFreq_Hz = MiscUtils.clip(cw_Hz + maxOffset_Hz, fineLeftEdge, fineRightEdge);
                                tmpFreq = refFreq_Hz - cw_Hz;
                                queryStr = ":RAD:ARB:BAS:FREQ:OFFS:NLIM " + tmpFreq.ToString(CultureInfo.InvariantCulture);
                                xoverCorrection = 0;
                            }
                            else
                            {
                                refFreq_Hz = MiscUtils.clip(freqLoop - rfIndex[2], fineLeftEdge, fineRightEdge);
                                tmpFreq = refFreq_Hz - cw_Hz;

                                queryStr = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + tmpFreq.ToString(CultureInfo.InvariantCulture));

                                xoverCorrection = fineCorrection;

                                if (!segmentRightInterpEdge)
                                {
                                    xoverSpan = true;
                                }
                            }

                            // Applies the reference offset and waits, runs the ALC offset
                            // minimization through PowerSearch and waits again, then measures the
                            // reference power that every point in this span is compared with.
                            mDut.WriteDevice(queryStr);
                            mDut.OperationComplete();
                            MiscUtils.sleep(50);

                            passedFlag = (PowerSearch(iqAlcModMinimizeOffsetIterationObj) == false) ? false : passedFlag;
                            mDut.OperationComplete();
                            MiscUtils.sleep(50);

                            // Extreme start values that the first real correction replaces.
                            minFullCorrection = 100000;
                            maxFullCorrection = -100000;

                            previousFineCorrectReference = MeasPowerDbm(refFreq_Hz);
                            tmpFreq = refFreq_Hz / 1e6;
                            logMsg = "Segment Reference Frequency: " + tmpFreq.ToString(CultureInfo.InvariantCulture) + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);

                            logMsg = string.Format("Segment Reference Power: {0,-7:f4}", previousFineCorrectReference) + " dBm";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);

                            logMsg = "Index\t   Freq\\tMeas Power\t  Coarse  \t   Fine   \tCoarse +\tCrossover";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);
                            logMsg            = "  #  \t   (MHz)\t  (dBm) \tCorrection\tCorrection\t  Fine  \tCorrection";

                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);

                            resetFlags = false;
                        }

                        // Each point is measured at its own clipped offset after a 50 ms wait.
                        queryStr = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + offsetFreq_Hz.ToString(CultureInfo.InvariantCulture));

                        mDut.WriteDevice(queryStr);
                        mDut.OperationComplete();
                        MiscUtils.sleep(50);


                        pwr = MeasPowerDbm(freqLoop);
                        // Continuity check on the first point after a carrier move away from both
                        // edges. Since xoverCorrection was just set equal to fineCorrection, the
                        // test reduces to the reference and measured powers differing by more than
                        // 0.4 dB, which fails the segment.
                        if (xoverSpan)
                        {
                            if (Math.Abs(fineCorrection - ((previousFineCorrectReference - pwr) + xoverCorrection)) > 0.4)
                            {
                                logMsg = "Segment Crossover Correction magnitude violation.";
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);
                                passedFlag = false;
                            }

                            xoverSpan = false;
                        }

                        // Correction in dB relative to the span's reference, plus any carried
                        // correction; for example, a reference of -10.0 dBm, a reading of -10.3
                        // dBm and a carried 0.2 dB give 0.5 dB.
                        fineCorrection = previousFineCorrectReference - pwr + xoverCorrection;

                        if (fineCorrection < minFullCorrection)
                        {
                            minFullCorrection = fineCorrection;
                        }

                        if (fineCorrection > maxFullCorrection)
                        {
                            maxFullCorrection = fineCorrection;
                        }

                        // The stored value is linear, so it is converted to dB, the correction is
                        // added, and the sum is converted back. The point at xoverFreq_Hz keeps
                        // its stored value.
                        coarseSetting = MiscUtils.linearToDb(rfMag[rrSegIdx], false);

                        if (freqLoop != xoverFreq_Hz)
                        {
                            rfMag[rrSegIdx] = MiscUtils.dbToLinear(coarseSetting + fineCorrection, false);
                        }
                        // An out-of-reach point at the right edge is extrapolated from the two
                        // points before it as 2*m[i-1] - m[i-2]; for example, 1.0 and 1.1 give
                        // 1.2. This needs at least two earlier points in the segment.
                        if (segmentRightInterpEdge && xoverDetected)
                        {
                            rfMag[rrSegIdx] = rfMag[rrSegIdx - 1] - (rfMag[rrSegIdx - 2] - rfMag[rrSegIdx - 1]);
                        }

                        // Two reachable points after the last out-of-reach point at the left edge,
                        // the entries from writIdx down to 0 are rebuilt backward, each as
                        // 2*m[i+1] - m[i+2].
                        if (segmentEnd && !xoverDetected && (writIdx == rrSegIdx - 2))
                        {
                            for (int i = rrSegIdx - 2; i >= 0; --i)
                            {
                                rfMag[i] = rfMag[i+1] - (rfMag[i+2] - rfMag[i+1]);
                            }
                            segmentEnd = false;
                        }
                        logMsg = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}\t,{4,-7:f4}\t,{5,-7:f4}\t,{6,-7:f4}",
                                               rrSegIdx, freqLoop / 1e6, pwr, coarseSetting, fineCorrection, (coarseSetting + fineCorrection), xoverCorrection);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, logMsg);


                        rrSegIdx++;
                    }

                    logMsg = string.Format("Segment Fine Correction Min: {0,-7:f4}", minFullCorrection);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);
                    logMsg = string.Format("Segment Fine Correction Max: {0,-7:f4}", maxFullCorrection);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);

                } // if (segmentStop_Hz <= maxIqFreq_Hz)

                // Instrument and sensor errors are checked after every segment, whether it was
                // measured or skipped.
                passedFlag = (MxgCalUtils.checkInstErrors(mDut) == true) ? false : passedFlag;
                passedFlag = (CheckPmErrors(mPowerSensor) == true) ? false : passedFlag;

                // Clean up and write measured data to fast dac after each measured segment
                if ((passedFlag == true) && (segmentStop_Hz <= maxIqFreq_Hz))
                {
                    // Code normalizes to center frequency of segment
                    NormalizeToCenter(rfMag, rrSegIdx);

                    // Break apart the phase correction into a smooth part and discrete crossover part.
                    PhaseApproximation(rfFreq, rfMag, rrSegIdx, rfPhase);

                    // Offset to the center frequency.
                    OffsetToCenter(rfPhase, rrSegIdx);

                    // Plot for debug purposes.  Plots the segment.
					double rrCountMagPlot = 0;
                    // rrSegIdx now equals the number of points measured in the segment, and
                    // exactly that many are plotted.
                    for (int writLoop = 0; writLoop < rrSegIdx; ++writLoop)
                    {
						rrCountMagPlot = writLoop;
						base.GraphingService.AddPointToCurve(graphPropertiesMagnitude, curveMagnitude[flatnessLoop], rrCountMagPlot, rfMag[writLoop]);
						base.GraphingService.AddPointToCurve(graphPropertiesPhase, curvePhase[flatnessLoop], rrCountMagPlot, rfPhase[writLoop]);
                    }

                    // Each write sends exactly rrSegIdx entries: first the leading part of rfMag,
                    // then of rfPhase.
                    GetCalArrayForReadWriteLocal(magName);
                    MxgUtilities.initList(writeArray, rrSegIdx, 0);
                    writeArray = rfMag.GetRange(0, rrSegIdx);
                    mDut.WriteCalArray(magName, writeArray);

                    GetCalArrayForReadWriteLocal(phaseName);
                    MxgUtilities.initList(writeArray, rrSegIdx, 0);
                    writeArray = rfPhase.GetRange(0, rrSegIdx);
                    mDut.WriteCalArray(phaseName, writeArray);

                    mDut.OperationComplete();
                }
                else if (passedFlag == false)
                {
                    // The log reports the last carrier frequency used when the failure was seen.
                    tmpFreq = cw_Hz / 1e6;
                    logMsg = "Error During IQ Channel Flatness PM2 Fine at CW Freq: " + tmpFreq.ToString(CultureInfo.InvariantCulture) + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
                }

                IncrementProgress();

            } //for (flatnessLoop...


            // After all segments the instrument is reset and the generated waveform is deleted.
            // Only if there are no instrument errors and no abort are the calibration arrays
            // refreshed into firmware.
            mDut.Reset();

            queryStr = "MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'";
            mDut.WriteDevice(queryStr);

            passedFlag = (MxgCalUtils.checkInstErrors(mDut) || base.AbortRequested) ? false : passedFlag;
            if (passedFlag)
            {
                logMsg = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, logMsg);

                mDut.RefreshCals();

                mDut.OperationComplete();
            }

            LogSectionStatus(testName, passedFlag);
            LogSectionDelimeter(testName, "End");

            IncrementProgress();

            return (passedFlag);
        }


		/// <summary>
		/// Measures power using the power meter at the specified frequency.
		/// </summary>
		/// <returns>Power in dBm.</returns> 
		/// <param name="freq">Frequency in Hz</param>
		protected virtual double MeasPowerDbm(double freq)
		{
			// Every path below either assigns a reading or throws, so this start value is never
			// returned.
			double powerLevel_dBm = -999;
			double freqForSensor_Hz = 0;

			// A request at 20 MHz is measured at 50 MHz, and one at 7 GHz is measured at 6 GHz.
			try
			{
				// Clip the frequency to be within the sensor range.  
				freqForSensor_Hz = MiscUtils.clip(freq, mMinSensorFreq_Hz, mMaxSensorFreq_Hz);
				powerLevel_dBm = mPowerMeterMeas.MakeMeas(freqForSensor_Hz / 1e6);
			}
			catch(Exception ex)
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, ex.ToString());

				// One retry after clearing the sensor status and error queue. A second failure
				// sets Error, stores the message for UserCleanup, logs it and rethrows.
				try
				{
					mPowerSensor.ClearStatus();
					mPowerSensor.ClearErrorQueue();

					// Clip the frequency to be within the sensor range.  
					freqForSensor_Hz = MiscUtils.clip(freq, mMinSensorFreq_Hz, mMaxSensorFreq_Hz);
					powerLevel_dBm = mPowerMeterMeas.MakeMeas(freqForSensor_Hz / 1e6);
				}
				catch (Exception ex2)
				{
					base.Status      = PrimaryOutcome.Error;
					mFwErrorMessage  = ex2.Message;
					LoggingUtils.WriteTextBasedOnVerbosity( LogVerbosityEnum.Default, ex2.ToString() );
                    throw (ex2);
				}
			}

			return (powerLevel_dBm);
		}


		/// <summary>
		/// This method checks power sensor for errors and writes results, if any.
		/// </summary>
		/// <returns>true if errors were found</returns>
		/// <param name="pm">Power sensor</param>
		protected virtual bool CheckPmErrors(IPowerSensor pm)
		{
			// Compares each reply with the exact string "+0,No error". Returns true if the first
			// read was anything else, after logging entries until that string comes back; for
			// example, one error followed by the no-error reply logs that error and returns true.
			bool status = false;
			string error = pm.GetError();

			if (error != "+0,No error")
			{
				status = true;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, "Power Meter Errors Found:");
				while (error != "+0,No error")
				{
				    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, error);
					error = pm.GetError();
				}
			}
			else
			{
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, "No Power Meter Errors Found.");
			}
			return (status);
		}


		/// <summary>
		/// Creates ten magnitude curves, one per segment, with fixed colours and no symbols, and
		/// adds them to the graph with an x axis from index 0 to 350. The curves array must have at
		/// least ten slots.
		/// </summary>
		protected virtual void CreateRfMagnitudeFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Title, string Name)
		{
			Color[] color = new Color[] {Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, 
				                            Color.Gray,  Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta};
			curves[0] = base.GraphingService.GetCurveProperties();
			curves[0].Color = color[0];
            curves[0].SymbolType = SymbolType.none;
			curves[0].Label = "BB: RF FLATNESS MAGNITUDE 0";

			curves[1] = base.GraphingService.GetCurveProperties();
			curves[1].Color = color[1];
			curves[1].SymbolType = SymbolType.none;
			curves[1].Label = "BB: RF FLATNESS MAGNITUDE 1";

			curves[2] = base.GraphingService.GetCurveProperties();
			curves[2].Color = color[2];
			curves[2].SymbolType = SymbolType.none;
			curves[2].Label = "BB: RF FLATNESS MAGNITUDE 2";

			curves[3] = base.GraphingService.GetCurveProperties();
			curves[3].Color = color[3];
			curves[3].SymbolType = SymbolType.none;
			curves[3].Label = "BB: RF FLATNESS MAGNITUDE 3";

			curves[4] = base.GraphingService.GetCurveProperties();
			curves[4].Color = color[4];
			curves[4].SymbolType = SymbolType.none;
			curves[4].Label = "BB: RF FLATNESS MAGNITUDE 4";

			curves[5] = base.GraphingService.GetCurveProperties();
			curves[5].Color = color[5];
			curves[5].SymbolType = SymbolType.none;
			curves[5].Label = "BB: RF FLATNESS MAGNITUDE 5";

			curves[6] = base.GraphingService.GetCurveProperties();
			curves[6].Color = color[6];
			curves[6].SymbolType = SymbolType.none;
			curves[6].Label = "BB: RF FLATNESS MAGNITUDE 6";

			curves[7] = base.GraphingService.GetCurveProperties();
			curves[7].Color = color[7];
			curves[7].SymbolType = SymbolType.none;
			curves[7].Label = "BB: RF FLATNESS MAGNITUDE 7";

			curves[8] = base.GraphingService.GetCurveProperties();
			curves[8].Color = color[8];
			curves[8].SymbolType = SymbolType.none;
			curves[8].Label = "BB: RF FLATNESS MAGNITUDE 8";

			curves[9] = base.GraphingService.GetCurveProperties();
			curves[9].Color = color[9];
			curves[9].SymbolType = SymbolType.none;
			curves[9].Label = "BB: RF FLATNESS MAGNITUDE 9";


			graph.Name = Name;
			graph.Title = Title;
			graph.YAxisLabel = "Magnitude";
			graph.XAxisLabel = "Cal Point Index";
			graph.XAxisMin = 0;
			graph.XAxisMax = 350;
			graph.YAxisMaxAutoScale = true;
			graph.YAxisMinAutoScale = true;
			graph.CurveColorAutoMode = false;
			graph.SymbolTypeAutoMode = false;

			base.GraphingService.PlotCurveOnGraph(graph, curves[0]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[1]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[2]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[3]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[4]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[5]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[6]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[7]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[8]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[9]);


		}
		/// <summary>
		/// Same layout for phase in radians. The parameters come as Name then Title, the reverse of
		/// the magnitude helper, and the caller passes the same string for both.
		/// </summary>
		protected virtual void CreateRfPhaseFlatnessGraph(IXYGraphProperties graph, IXYCurveProperties[] curves, string Name, string Title)
		{
			Color[] color = new Color[] {Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, 
				                            Color.Gray,  Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta};
			curves[0] = base.GraphingService.GetCurveProperties();
			curves[0].Color = color[0];
			curves[0].SymbolType = SymbolType.none;
			curves[0].Label = "BB: RF FLATNESS PHASE 0";

			curves[1] = base.GraphingService.GetCurveProperties();
			curves[1].Color = color[1];
			curves[1].SymbolType = SymbolType.none;
			curves[1].Label = "BB: RF FLATNESS PHASE 1";

			curves[2] = base.GraphingService.GetCurveProperties();
			curves[2].Color = color[2];
			curves[2].SymbolType = SymbolType.none;
			curves[2].Label = "BB: RF FLATNESS PHASE 2";

			curves[3] = base.GraphingService.GetCurveProperties();
			curves[3].Color = color[3];
			curves[3].SymbolType = SymbolType.none;
			curves[3].Label = "BB: RF FLATNESS PHASE 3";

			curves[4] = base.GraphingService.GetCurveProperties();
			curves[4].Color = color[4];
			curves[4].SymbolType = SymbolType.none;
			curves[4].Label = "BB: RF FLATNESS PHASE 4";

			curves[5] = base.GraphingService.GetCurveProperties();
			curves[5].Color = color[5];
			curves[5].SymbolType = SymbolType.none;
			curves[5].Label = "BB: RF FLATNESS PHASE 5";

			curves[6] = base.GraphingService.GetCurveProperties();
			curves[6].Color = color[6];
			curves[6].SymbolType = SymbolType.none;
			curves[6].Label = "BB: RF FLATNESS PHASE 6";

			curves[7] = base.GraphingService.GetCurveProperties();
			curves[7].Color = color[7];
			curves[7].SymbolType = SymbolType.none;
			curves[7].Label = "BB: RF FLATNESS PHASE 7";

			curves[8] = base.GraphingService.GetCurveProperties();
			curves[8].Color = color[8];
			curves[8].SymbolType = SymbolType.none;
			curves[8].Label = "BB: RF FLATNESS PHASE 8";

			curves[9] = base.GraphingService.GetCurveProperties();
			curves[9].Color = color[9];
			curves[9].SymbolType = SymbolType.none;
			curves[9].Label = "BB: RF FLATNESS PHASE 9";


			graph.Name = Name;
			graph.Title = Title;
			graph.YAxisLabel = "Phase (rad)";
			graph.XAxisLabel = "Cal Point Index";
			graph.XAxisMin = 0;
			graph.XAxisMax = 350;
			graph.YAxisMaxAutoScale = true;
			graph.YAxisMinAutoScale = true;
			graph.CurveColorAutoMode = false;
			graph.SymbolTypeAutoMode = false;

			base.GraphingService.PlotCurveOnGraph(graph, curves[0]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[1]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[2]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[3]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[4]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[5]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[6]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[7]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[8]);
			base.GraphingService.PlotCurveOnGraph(graph, curves[9]);
		}

    }
}
