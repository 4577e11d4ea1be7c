using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading;

using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Internal I/Q channel correction calibration. The DC I/Q waveform is played with its
    /// baseband offset stepped over each band's index points, per attenuator step, and the level
    /// of the tone is read at each point. Coarse measures every fourth point with the channel
    /// correction off and replaces the tables; Fine measures every point with the correction on
    /// and adds what is left to the tables; RF measures every point with the power sensor and
    /// replaces the tables. The mode is set by the subclasses (211, 213, 214).
    /// </summary>
    public class IQChannelFlatnessCal2 : IQChannelFlatnessBase
    {
        protected enum ControlModeType
        {
            Coarse,
            Fine,
            RF
        }
        protected ControlModeType         mControlMode            = ControlModeType.Coarse;

        protected AbusMeas                mAlcLoopIntAbusMeasObj;
        protected DacSetting              mAlcModOffsetDacSettingObj;
        protected MinimizeOffsetIteration mAlcModOffsetMinimizeOffsetIterationObj;

        protected double                  mMinSensorFreq_Hz = 50e6;
        protected double                  mMaxSensorFreq_Hz = 6e9;

        [ResourceAttribute(ResourceKind.SubModule, "LF")]
        protected IPowerSensor            mPowerSensor;
        protected PowerMeterMeas          mPowerMeterMeas;

        [ResourceAttribute(ResourceKind.Instrument, "SA")]
        protected ISpectrumAnalyzer       mSA;
        protected SpecAnalyzerMeas        mSAMeas;

        protected bool                    mAbortRequested = false;
        protected bool                    mConnectionSuccess = false;

        protected string                  mRunName = "CalIqChannelFlatness2";

        /// <summary>
        ///Constructor
        /// </summary>
        /// <param name="container">IContainer</param>
        public IQChannelFlatnessCal2(System.ComponentModel.IContainer container) : base(container)
        {
        }

        /// <summary>
        ///Constructor
        /// </summary>
        public IQChannelFlatnessCal2()
        {
        }

        [Description("CalIqChannelFlatness2")]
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


        protected override void UserAssemble()
        {
            base.UserAssemble();
            try
            {
                // A missing instrument is looked up again after the operator connects it.
                GetMeasurementInstrument();
                mConnectionSuccess = true;
            }
            catch
            {
                mConnectionSuccess = false;
            }
        }


        protected override void UserSetup()
        {
            string msg = "";
            string instrument = (mControlMode == ControlModeType.RF) ? "Power Sensor" : "Spectrum Analyzer";

            base.UserSetup();

            CalibrationBegin();

            msg = String.Format("Connection Instructions:\n" +
                                "  1.  Connect the {0} RF Input\n" +
                                "      to the MXG RF Output connector.\n" +
                                "  2.  Connect the MXG to the communication bus.\n" +
                                "  3.  Connect the {0} to the communication bus.", instrument);

            if (displayMessage(msg) == 2)    // Cancel
            {
                mAbortRequested = true;
                return;
            }

            try
            {
                if (!mConnectionSuccess)
                {
                    GetMeasurementInstrument();
                }
                // Reading the model number confirms the instrument answers.
                msg = (mControlMode == ControlModeType.RF) ? mPowerSensor.ModelNumber : mSA.ModelNumber;
                mConnectionSuccess = true;
            }
            catch
            {
                mConnectionSuccess = false;
                return;
            }

            mDut.Reset();

            // The RF output is cycled after reset before the error check.
            mDut.RFState = true;
            Thread.Sleep(200);
            mDut.RFState = false;
            mDut.RFState = true;

            MxgCalUtils.checkInstErrors(mDut);

            if (mControlMode == ControlModeType.RF)
            {
                mPowerSensor.Reset();
            }
            else
            {
                mSA.Reset();
                mSA.Preset();
                mSA.OperationComplete();
                mSA.ClearErrorQueue();
            }
        }


        /// <summary>
        /// RF mode reads the levels with the power sensor, Coarse and Fine with the analyzer.
        /// </summary>
        private void GetMeasurementInstrument()
        {
            if (mControlMode == ControlModeType.RF)
            {
                mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
            }
            else
            {
                mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
            }
        }


        /// <summary>
        /// Primary execution method for the internal IQ channel flatness calibration.
        /// </summary>
        /// <returns>PrimaryOutcome</returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool passedFlag = true;
            string logMsg = "";

            if ((base.AbortRequested) || (mAbortRequested))
            {
                base.Status = PrimaryOutcome.Aborted;
                logMsg = "\n" + "IQ Channel Flatness Calibration Aborted by User. \n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, logMsg);
                return (base.Status);
            }

            if (!MiscUtils.FwRevAfter(mDut.FWRev, "B.01.10"))
            {
                base.Status     = PrimaryOutcome.Error;
                mFwErrorMessage = "Invalid FW for this algorithm.  The FW revision must be B.01.10 or later.";
                logMsg = "\n" + "IQ Channel Flatness Calibration Failure." + "\n" + "Invalid FW for this algorithm." + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
                return (base.Status);
            }

            if (!mConnectionSuccess)
            {
                base.Status     = PrimaryOutcome.Error;
                mFwErrorMessage = "Measurement instrument not detected or model not supported.";
                logMsg = "\n" + "IQ Channel Flatness Calibration Failure.  Measurement Instrument Not Detected" +
                         "\n" + "Or The Detected Model Is Not Supported." + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
                return (base.Status);
            }

            LogSectionDelimeter(mRunName, "Begin");

            // Config element 3 is the stage the calibrations reached: Coarse leaves -1 (the skew
            // calibration may follow), Fine and RF leave 1 (the power meter calibration may
            // follow). Fine refines the Coarse tables, so it needs Coarse first.
            List<double> arrayData = GetCalArrayForReadWriteLocal("BB: RF FLATNESS CONFIG");
            if ((mControlMode == ControlModeType.Fine) && (arrayData[3] < -1))
            {
                base.Status     = PrimaryOutcome.Error;
                mFwErrorMessage = "Prerequisite calibration(s) not completed.";
                logMsg = "\n" + "IQ Channel Flatness Calibration Failure." +
                         "\n" + "Prerequisite calibration not completed." + "\n";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
                return (base.Status);
            }

            // One step per band and attenuator step, one per attenuator step and two more.
            SetProgressBarTotalSteps(mAttenuatorSteps.Count * 11 + 2);

            GetPowerSystemArraysForRead();
            InitializeWorkingArrays();

            mMaxIqFreq_MHz = mDut.MaxFrequency_MHz;
            mMaxRfFreq_MHz = mMaxIqFreq_MHz;

            // The ALC modulator offset DAC holds the open-loop level at each new carrier.
            mAlcModOffsetDacSettingObj = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", 0, 0, 4095, 1);
            mAlcLoopIntAbusMeasObj = new AbusMeas(mDut, "RF: ALC_LOOP_INT", 0, 1, 1, 16);
            mAlcModOffsetMinimizeOffsetIterationObj = new MinimizeOffsetIteration("MinimizeOffset Iteration - RF: ALC_MOD_OFFSET_DAC",
                                                                                  mAlcModOffsetDacSettingObj, mAlcLoopIntAbusMeasObj,
                                                                                  0, 0, 0, 0.05, 0, 35);

            if (mControlMode == ControlModeType.RF)
            {
                mPowerSensor.Reset();
                mPowerSensor.SetAveragingToAuto();
                mPowerSensor.Resolution        = 3;
                mPowerSensor.NumAverages       = -1;
                mPowerMeterMeas = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
                mPowerMeterMeas.SettlingTolerance_dB = 0.1;
                mPowerMeterMeas.SettlingDelay_mS     = 10;
            }
            else
            {
                // A narrow span around the tone keeps the carrier leakage and the image out of the
                // reading.
                mSA.FrequencySpan_MHz = 0.1;
                mSA.ResolutionBandwidth_MHz = 0.01;
                mSA.ReferenceLevel_dBm = 0;
                mSAMeas = new SpecAnalyzerMeas(mSA, "Default meas Setup", 0, 0, 0, false, "", "");
                mSAMeas.SetupMeas();
            }

            passedFlag = CreateDcIqArbFile() && passedFlag;

            mDut.WriteDevice("DM:INT:CHAN:CORR:STATE " + ((mControlMode == ControlModeType.Fine) ? "ON" : "OFF"));
            mDut.AlcOpen = true;
            mDut.RFState = true;
            IncrementProgress();

            foreach (string stepLoop in mAttenuatorSteps)
            {
                logMsg = mRunName + " Attenuation Step " + stepLoop;
                LogSectionDelimeter(logMsg, "Begin");

                if (passedFlag && !base.AbortRequested)
                {
                    passedFlag = GetMidVernierPowerTotal(stepLoop) && passedFlag;
                }
                IncrementProgress();

                if (passedFlag && !base.AbortRequested)
                {
                    passedFlag = MeasRfFlatness(stepLoop) && passedFlag;
                }

                LogSectionDelimeter(logMsg, "End");
            }

            mDut.Reset();

            // Deletes the DC I/Q waveform that CreateDcIqArbFile put in instrument memory.
            mDut.WriteDevice("MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'");

            passedFlag = !MxgCalUtils.checkInstErrors(mDut) && passedFlag && !base.AbortRequested;

            if (base.AbortRequested)
            {
                base.Status = PrimaryOutcome.Aborted;
            }
            else if (!passedFlag)
            {
                base.Status = PrimaryOutcome.Fail;
            }
            else
            {
                // Frequencies are stored in kHz.
                arrayData[0] = mMinIqFreq_MHz * 1000;
                arrayData[1] = mMaxIqFreq_MHz * 1000;
                arrayData[2] = GetDateCode();
                arrayData[3] = (mControlMode == ControlModeType.Coarse) ? -1 : 1;
                mDut.WriteCalArray("BB: RF FLATNESS CONFIG", arrayData);

                mDut.RefreshCals();

                CommitPreviouslyWrittenArraysByClearingArrayCache(passedFlag);

                base.Status = PrimaryOutcome.Pass;
            }

            IncrementProgress();

            LogSectionDelimeter(mRunName, "End");

            return (base.Status);
        }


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

            switch (base.Status)
            {
                case PrimaryOutcome.Pass:
                case PrimaryOutcome.NotRun:
                    break;

                case PrimaryOutcome.Aborted:
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Aborted'");
                    break;

                default:
                    mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IntChanCorr_Failure', '" + (mFwErrorMessage ?? "").Replace("'", "''") + "'");
                    break;
            }
        }


        /// <summary>
        /// Measures the magnitude tables of the 10 bands at one attenuator step. The carrier
        /// stays put while the baseband offset reaches the index points up to maxOffset_Hz away;
        /// when a point is out of reach the carrier moves on, and the last point is measured again
        /// from the new carrier as its reference, so the corrections join up. The tables are
        /// normalised to their centre, their phase approximated, and both written to RAM.
        /// </summary>
        protected virtual bool MeasRfFlatness(string attenuatorStep)
        {
            bool passedFlag = true;

            string testName = "MeasRfFlatness " + mControlMode.ToString();
            string logMsg = "";

            const int numBands = 10;
            const double maxOffset_Hz = 80e6;
            int pointStep = (mControlMode == ControlModeType.Coarse) ? 4 : 1;
            double maxIqFreq_Hz = mMaxIqFreq_MHz * 1e6;

            LogSectionDelimeter(testName, "Begin");

            // Bands array is in kHz
            List<double> bandsStartFrequencyArray = GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");
            MiscUtils.convertFreqArrayToHz(bandsStartFrequencyArray, numBands);

            for (int band = 0; (band < numBands) && passedFlag && !base.AbortRequested; ++band)
            {
                string magName = GenerateRfFlatnessMagnitudeArrayName(band, attenuatorStep);
                string phaseName = GenerateRfFlatnessPhaseArrayName(band, attenuatorStep);

                List<double> rfIndex = GetCalArrayForRead(GenerateRfFlatnessIndexArrayName(band));
                MiscUtils.convertFreqArrayToHz(rfIndex, 3);

                int numPoints = (int)MiscUtils.pround((rfIndex[1] - rfIndex[0]) / rfIndex[2], 0) + 1;
                double segmentCenter_Hz = rfIndex[0] + (MiscUtils.pround((numPoints - 1) / 2.0, 0) * rfIndex[2]);

                // A band whose centre is above the instrument's range is left as it is.
                if (segmentCenter_Hz > maxIqFreq_Hz)
                {
                    IncrementProgress();
                    continue;
                }

                // The carrier stays in the band's own range, where the instrument applies this
                // band's tables; band 0 starts maxOffset_Hz inside its index.
                double leftEdge_Hz = (band == 0) ? rfIndex[0] + maxOffset_Hz : Math.Max(rfIndex[0], bandsStartFrequencyArray[band - 1]);
                double rightEdge_Hz = MiscUtils.minValue(MiscUtils.minValue(rfIndex[1], bandsStartFrequencyArray[band] - 1000), maxIqFreq_Hz);

                List<double> rfMag = GetCalArrayForRead(magName);
                List<double> rfPhase = new List<double>();
                List<double> rfFreq = new List<double>();
                List<double> correction = new List<double>();
                MxgUtilities.initArray(rfPhase, numPoints, 0);
                MxgUtilities.initArray(rfFreq, numPoints, 0);
                MxgUtilities.initArray(correction, numPoints, 0);

                double cw_Hz = -1;
                double reference_dBm = 0;
                double carry_dB = 0;
                int lastIdx = -1;

                // Coarse measures every fourth point and the last one.
                List<int> measIdx = new List<int>();
                for (int idx = 0; idx < numPoints; idx += pointStep)
                {
                    measIdx.Add(idx);
                }
                if (measIdx[measIdx.Count - 1] != numPoints - 1)
                {
                    measIdx.Add(numPoints - 1);
                }

                foreach (int idx in measIdx)
                {
                    if (base.AbortRequested)
                    {
                        break;
                    }

                    double freq_Hz = rfIndex[0] + idx * rfIndex[2];

                    // The new carrier keeps the previous point (or this first one) at the bottom
                    // of its reach, inside the band's own carrier range.
                    double refFreq_Hz = (lastIdx < 0) ? freq_Hz : rfIndex[0] + lastIdx * rfIndex[2];
                    double newCw_Hz = MiscUtils.clip(refFreq_Hz + maxOffset_Hz, leftEdge_Hz, rightEdge_Hz);
                    if (((cw_Hz < 0) || (Math.Abs(freq_Hz - cw_Hz) > maxOffset_Hz)) && (newCw_Hz != cw_Hz))
                    {
                        cw_Hz = newCw_Hz;
                        carry_dB = (lastIdx < 0) ? 0 : correction[lastIdx];

                        mDut.Frequency_MHz = cw_Hz / 1e6;
                        mDut.Amplitude_dBm = MxgUtilities.interpolateArray(cw_Hz, mRfChainIndex, mMidVernierPowerTotal, mNumRfChainElements);
                        SetOffset(refFreq_Hz - cw_Hz);

                        passedFlag = PowerSearch(mAlcModOffsetMinimizeOffsetIterationObj) && passedFlag;
                        reference_dBm = MeasPowerDbm(refFreq_Hz);

                        logMsg = string.Format(CultureInfo.InvariantCulture, "Band {0} CW {1} MHz, reference {2:f4} dBm at {3} MHz",
                                               band, cw_Hz / 1e6, reference_dBm, refFreq_Hz / 1e6);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, logMsg);
                    }

                    // The correction is what the point lacks against the reference, in dB. A
                    // point out of the carrier's reach keeps the correction before it.
                    if (Math.Abs(freq_Hz - cw_Hz) <= maxOffset_Hz)
                    {
                        SetOffset(freq_Hz - cw_Hz);
                        double pwr = MeasPowerDbm(freq_Hz);
                        correction[idx] = reference_dBm - pwr + carry_dB;

                        logMsg = string.Format(CultureInfo.InvariantCulture, "{0,-4}\t, {1,-9:f3}\t,{2,-7:f4}\t,{3,-7:f4}", idx, freq_Hz / 1e6, pwr, correction[idx]);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, logMsg);
                    }
                    else
                    {
                        correction[idx] = correction[lastIdx];
                    }

                    // Coarse points in between are interpolated from the measured neighbours.
                    for (int i = lastIdx + 1; (lastIdx >= 0) && (i < idx); i++)
                    {
                        correction[i] = correction[lastIdx] + (correction[idx] - correction[lastIdx]) * (i - lastIdx) / (idx - lastIdx);
                    }
                    lastIdx = idx;
                }

                passedFlag = !MxgCalUtils.checkInstErrors(mDut) && passedFlag && !base.AbortRequested;

                if (passedFlag)
                {
                    for (int i = 0; i < numPoints; i++)
                    {
                        rfFreq[i] = rfIndex[0] + i * rfIndex[2];

                        // Fine adds what is left to the table in place; Coarse and RF replace it.
                        if (mControlMode == ControlModeType.Fine)
                        {
                            rfMag[i] = MiscUtils.dbToLinear(MiscUtils.linearToDb(rfMag[i], false) + correction[i], false);
                        }
                        else
                        {
                            rfMag[i] = MiscUtils.dbToLinear(correction[i], false);
                        }
                    }

                    NormalizeToCenter(rfMag, numPoints);
                    PhaseApproximation(rfFreq, rfMag, numPoints, rfPhase);
                    OffsetToCenter(rfPhase, numPoints);

                    GetCalArrayForReadWriteLocal(magName);
                    mDut.WriteCalArray(magName, rfMag.GetRange(0, numPoints));

                    GetCalArrayForReadWriteLocal(phaseName);
                    mDut.WriteCalArray(phaseName, rfPhase.GetRange(0, numPoints));

                    mDut.OperationComplete();
                }
                else
                {
                    logMsg = "Error During IQ Channel Flatness at band " + band.ToString(CultureInfo.InvariantCulture);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Error, logMsg);
                }

                IncrementProgress();
            }

            LogSectionStatus(testName, passedFlag);
            LogSectionDelimeter(testName, "End");

            return (passedFlag);
        }


        private void SetOffset(double offset_Hz)
        {
            mDut.WriteDevice(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + offset_Hz.ToString(CultureInfo.InvariantCulture));
            mDut.OperationComplete();
            MiscUtils.sleep(50);
        }


        /// <summary>
        /// The tone's level in dBm at the given frequency: the power sensor in RF mode (the
        /// frequency clipped to the sensor's range), else the analyzer tuned to the tone.
        /// </summary>
        protected virtual double MeasPowerDbm(double freq)
        {
            if (mControlMode == ControlModeType.RF)
            {
                return mPowerMeterMeas.MakeMeas(MiscUtils.clip(freq, mMinSensorFreq_Hz, mMaxSensorFreq_Hz) / 1e6);
            }
            mSA.Frequency_MHz = freq / 1e6;
            return mSAMeas.MakeMeas();
        }
    }
}
