using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Step attenuator calibration: at each RF chain index frequency the ALC is held at its
    /// mid-vernier reference DAC, the power sensor measures the reference path, then every step
    /// from 10 dB up; each step's correction (loss beyond nominal) is stored per frequency.
    /// The 0 dB and 5 dB steps belong to the absolute power calibration.
    /// </summary>
    [
    CalTestAlgorithm(MxgCalibrationEnums.MoabAlignmentsEnum.CalAttenuator,
    "Attenuator Calibration",
    OperationTypeEnum.Calibration,
    OperationRecoverTypeEnum.ReCalibration),
    DesignerCategory("Code")
    ]
    public class AttenCal : MxgAdjustmentBase
    {
        /// <summary>
        /// Steps below 55 dB are measured directly with the power sensor.
        /// </summary>
        private const int FIRST_ATTEN_STEP = 10;
        private const int LAST_ATTEN_STEP = 50;
        private const int ATTEN_STEP_SIZE = 5;
        /// <summary>
        /// Any correction above 17 dB or below -2 dB fails the unit, as in the op amp band
        /// attenuator calibration.
        /// </summary>
        private const double MAX_ERR = 17.0;
        private const double MIN_ERR = -2.0;
        private const int REFATTEN = -1;
        private const int MWREFATTEN = 0;

        [Resource(ResourceKind.Submodule, "LF")]
        protected IPowerSensor mPowerSensor;
        protected PowerMeterMeas mPMMeasObj;
        protected DacSetting mRefDac;

        protected List<double> mRfChainIndexArray;     ///< "RF: RF CHAIN INDEX"
        protected List<double> mMidVRefDac;            ///< "RF: ALC REF DAC MIDV ANALOG"
        /* One correction array per step, "RF: ATTEN <step>DB" */
        protected List<List<double>> mAttenCorrArrays = new List<List<double>>();

        /// <summary>
        /// Constructor 1
        /// </summary>
        /// <param name="container"></param>
        public AttenCal(IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Constructor 2
        /// </summary>
        public AttenCal() : base()
        {
        }

        /// <summary>
        /// Array and DAC names: U-wave and Carronade have different prefixes, so based on IsuWave we return 1 of 2.
        /// </summary>
        protected string Prefix
        {
            get { return mDut.IsuWave ? "MW: " : "RF: "; }
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        protected override void UserSetup()
        {
            base.UserSetup();
            CalibrationBegin();
            mDut.Reset();
            mPowerSensor.Reset();
            mDut.WriteDevice("OUTput:MODulation:STATe OFF");
            if (mDut.IsDigital)
                mDut.DigModState = false;
            mDut.RFState = false;

            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3;
            mPowerSensor.TriggerMode = "FreeRun";
            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Attenuator Cal", -99, false, 450);

            mRefDac = new DacSetting(mDut, mDut.IsuWave ? "MW: ALC_LVL_DAC" : "RF: ALC_REF_DAC", 32768, 0, 65535, 1);

            mRfChainIndexArray = GetCalArrayForRead(Prefix + "RF CHAIN INDEX");
            mMidVRefDac = GetCalArrayForRead(Prefix + "ALC REF DAC MIDV ANALOG");
            for (int step = FIRST_ATTEN_STEP; step <= LAST_ATTEN_STEP; step += ATTEN_STEP_SIZE)
                mAttenCorrArrays.Add(GetCalArrayForReadWrite(Prefix + "ATTEN " + step + "DB"));
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            int refAtten = mDut.IsuWave ? MWREFATTEN : REFATTEN;
            double freq_MHz;
            double prevFreq_MHz = 0;
            double refPower;
            double measPower;
            double correction;
            int step;

            SetProgressBarTotalSteps(mRfChainIndexArray.Count);

            // Zero with RF off, then hold the attenuator where it is set.
            mPowerSensor.ZeroMeter();
            mDut.Amplitude_dBm = 2;
            mDut.AttenHoldState = true;
            if (!mDut.IsuWave)
                mDut.WriteDevice("POW:ATT:BYPASS OFF");
            mDut.AlcOpen = false;
            mDut.RFState = true;

            for (int i = 0; i < mRfChainIndexArray.Count; i++)
            {
                freq_MHz = mRfChainIndexArray[i] / 1000.0;
                // A repeated frequency copies the previous corrections; points below 3 MHz or
                // above the maximum keep their stored values.
                if (freq_MHz == prevFreq_MHz)
                {
                    foreach (List<double> corr in mAttenCorrArrays)
                        corr[i] = corr[i - 1];
                    continue;
                }
                if (freq_MHz > mDut.MaxFrequency_MHz || freq_MHz < MINRFCALFREQMHZ)
                    continue;

                mDut.Frequency_MHz = freq_MHz;
                mPowerSensor.Frequency_MHz = freq_MHz;
                mRefDac.ApplySetting(mMidVRefDac[i]);

                // Reference reading; every step at this frequency is relative to it.
                MxgUtilities.attenControl(mDut, refAtten);
                mDut.OperationComplete();
                refPower = mPMMeasObj.MakeMeas(freq_MHz);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\nIdx: {0}\tFreq: {1:F3} MHz\tRef Dac: {2}\tRef Power: {3:F3} dBm\nAtten(dB)\tMeas Pwr(dBm)\tCorrection(dB)", i, freq_MHz, mMidVRefDac[i], refPower));

                for (int k = 0; k < mAttenCorrArrays.Count; k++)
                {
                    step = FIRST_ATTEN_STEP + k * ATTEN_STEP_SIZE;
                    MxgUtilities.SetTCDac(mDut, i, step);
                    MxgUtilities.attenControl(mDut, step);
                    mDut.OperationComplete();

                    if (mDut.unleveled)
                    {
                        Status = PrimaryOutcome.Failed;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Ind #:" + i + " Freq: " + freq_MHz + " MHz --> ALC Unleveled");
                    }

                    // The correction is the loss beyond nominal. For example, a 2.000 dBm
                    // reference and -18.300 dBm at 20 dB give 2.000 - (-18.300 + 20) = 0.300 dB.
                    measPower = mPMMeasObj.MakeMeas(freq_MHz);
                    correction = MiscUtils.pround(refPower - (measPower + step), -3);
                    mAttenCorrArrays[k][i] = correction;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("{0}\t\t{1:F3}\t\t{2:F3}", step, measPower, correction));

                    if (correction < MIN_ERR || correction > MAX_ERR)
                    {
                        Status = PrimaryOutcome.Failed;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, step + " dB attenuator step correction " + correction + " dB at " + freq_MHz + " MHz is out of bounds --> FAIL");
                    }
                }
                prevFreq_MHz = freq_MHz;

                if (AbortRequested)
                    break;
                IncrementProgress();
            }
            return Status;
        }

        protected override void UserCleanup()
        {
            mDut.OperationComplete();
            mDut.Reset();
            mPowerSensor.Reset();
            CalibrationEnd();
            base.UserCleanup();
        }
    }
}
