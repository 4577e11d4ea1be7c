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
    /// ALC calibration: at each RF chain index frequency the ALC reference DAC is stepped through
    /// a grid of levels around its mid-vernier setting with the loop closed, and the power sensor
    /// measures each level. The grid and the measured powers are stored per frequency.
    /// </summary>
    [
    CalTestAlgorithm(MxgCalibrationEnums.MoabAlignmentsEnum.CalAlc,
    "ALC Calibration",
    OperationTypeEnum.Calibration,
    OperationRecoverTypeEnum.ReCalibration),
    DesignerCategory("Code")
    ]
    public class CalAlc : MxgAdjustmentBase
    {
        [Resource(ResourceKind.Submodule, "LF")]
        protected IPowerSensor mPowerSensor;
        protected PowerMeterMeas mPMMeasObj;
        protected DacSetting mRefDac;

        protected List<double> mRfChainIndexArray;     ///< "RF: RF CHAIN INDEX"
        protected List<double> mMidVPowerArray;        ///< "RF: ALC REF DAC MIDV POWER"
        protected List<double> mMidVRefDac;            ///< "RF: ALC REF DAC MIDV ANALOG"
        /* Level tables, one column per chain index entry and one row per level */
        protected List<double> mLevelDacArray;         ///< "RF: ALC REF DAC LEVELS"
        protected List<double> mLevelPowerArray;       ///< "RF: ALC REF DAC POWER"

        protected List<double> mAlcLevels = new List<double>();
        protected int mFreqIndex;
        protected double mFreq_MHz;

        /// <summary>
        /// Constructor 1
        /// </summary>
        /// <param name="container"></param>
        public CalAlc(IContainer container) : base(container)
        {
        }

        /// <summary>
        /// Constructor 2
        /// </summary>
        public CalAlc() : base()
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
            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "ALC Cal", -99, false, 450);

            mRefDac = new DacSetting(mDut, mDut.IsuWave ? "MW: ALC_LVL_DAC" : "RF: ALC_REF_DAC", 32768, 0, 65535, 1);

            // The mid-vernier power and reference DAC come from the absolute power calibration.
            mRfChainIndexArray = GetCalArrayForRead(Prefix + "RF CHAIN INDEX");
            mMidVPowerArray = GetCalArrayForRead(Prefix + "ALC REF DAC MIDV POWER");
            mMidVRefDac = GetCalArrayForRead(Prefix + "ALC REF DAC MIDV ANALOG");
            mLevelDacArray = GetCalArrayForReadWrite(Prefix + "ALC REF DAC LEVELS");
            mLevelPowerArray = GetCalArrayForReadWrite(Prefix + "ALC REF DAC POWER");
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            int freqCount = mRfChainIndexArray.Count;
            // Each table holds as many rows (levels) as fit its size for the chain index.
            int rows = mLevelPowerArray.Count / freqCount;
            double prevFreq_MHz = 0;
            double power;
            bool rising;

            SetProgressBarTotalSteps(freqCount);

            // Zero with RF off, then measure through the reference path with the loop closed.
            mPowerSensor.ZeroMeter();
            mDut.Amplitude_dBm = 2;
            MxgUtilities.attenControl(mDut, mDut.IsuWave ? 0 : -1);
            mDut.AttenHoldState = true;
            mDut.AlcOpen = false;
            mDut.RFState = true;

            for (mFreqIndex = 0; mFreqIndex < freqCount; mFreqIndex++)
            {
                mFreq_MHz = mRfChainIndexArray[mFreqIndex] / 1000.0;
                // A repeated frequency copies the previous column; points below 3 MHz or above
                // the maximum keep their stored values.
                if (mFreq_MHz == prevFreq_MHz)
                {
                    for (int row = 0; row < rows; row++)
                    {
                        mLevelDacArray[row * freqCount + mFreqIndex] = mLevelDacArray[row * freqCount + mFreqIndex - 1];
                        mLevelPowerArray[row * freqCount + mFreqIndex] = mLevelPowerArray[row * freqCount + mFreqIndex - 1];
                    }
                    continue;
                }
                if (mFreq_MHz > mDut.MaxFrequency_MHz || mFreq_MHz < MINRFCALFREQMHZ)
                    continue;

                mDut.Frequency_MHz = mFreq_MHz;
                mPowerSensor.Frequency_MHz = mFreq_MHz;
                FillLevelArray();
                rising = true;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\nFrequency: {0} MHz\tMidV Ref Dac: {1}\tMidV Power: {2} dBm\nRef Dac\tPower(dBm)", mFreq_MHz, mMidVRefDac[mFreqIndex], mMidVPowerArray[mFreqIndex]));
                for (int row = 0; row < rows; row++)
                {
                    // Rows past the end of the grid repeat its last level.
                    if (row < mAlcLevels.Count)
                    {
                        mRefDac.ApplySetting(mAlcLevels[row]);
                        power = MiscUtils.pround(mPMMeasObj.MakeMeas(mFreq_MHz), -3);

                        if (mDut.unleveled)
                        {
                            Status = PrimaryOutcome.Failed;
                            LoggingUtils.logErrorMessage("CalAlc.UserRun", String.Format("Unit went unleveled at Ref Dac = {0}, {1} MHz", mAlcLevels[row], mFreq_MHz));
                        }
                        // The power must rise with every level step, or the ALC is not tracking
                        // its reference.
                        if (row > 0 && power <= mLevelPowerArray[(row - 1) * freqCount + mFreqIndex])
                            rising = false;
                        mLevelDacArray[row * freqCount + mFreqIndex] = mAlcLevels[row];
                        mLevelPowerArray[row * freqCount + mFreqIndex] = power;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("{0}\t{1:F3}", mAlcLevels[row], power));
                    }
                    else
                    {
                        mLevelDacArray[row * freqCount + mFreqIndex] = mLevelDacArray[(row - 1) * freqCount + mFreqIndex];
                        mLevelPowerArray[row * freqCount + mFreqIndex] = mLevelPowerArray[(row - 1) * freqCount + mFreqIndex];
                    }
                }
                if (!rising)
                {
                    Status = PrimaryOutcome.Failed;
                    LoggingUtils.logErrorMessage("CalAlc.UserRun", String.Format("Power does not rise with every Ref Dac level at {0} MHz --> FAIL", mFreq_MHz));
                }
                prevFreq_MHz = mFreq_MHz;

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

        /// <summary>
        /// Fills mAlcLevels with the reference DAC levels for the current frequency: coarse steps
        /// of 1820 counts from about 6000 up to 64500, placed so that one falls on the
        /// mid-vernier reference DAC.
        /// </summary>
        protected virtual void FillLevelArray()
        {
            double level = mMidVRefDac[mFreqIndex];

            mAlcLevels.Clear();
            while (level > 6000)
                level -= 1820;
            for (; level < 64500; level += 1820)
                mAlcLevels.Add(level);
        }
    }
}
