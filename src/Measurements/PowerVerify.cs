/*
 * Checks the DUT's output power against the LF power sensor at three amplitudes, stepping the
 * frequency from 50 MHz up to the DUT's maximum in 100 MHz steps. Any point off by more than 0.5
 * dB is logged, shown to the user and reported to the DUT, and it sets Status to Fail. A shared
 * abort flag can be set in UserSetup (a sensor with no channel B, or button 2 on the connection
 * prompt), in HookupCheck (too little power) or at a failing point. UserRun checks the flag at the
 * top of each point, so an abort stops the run there with Status Unknown and the RF state
 * restored. PowerVerifyB runs the same code as algorithm 302, which is the number the channel-B
 * check tests for.
 */
using Agilent.Apa.InstrTester.Common;
using System;
using System.Collections.Generic;
using Agilent.TMFramework.InstrumentIO.AmbiguousTypes;
using Agilent.TMFramework.InstrumentIO.InstrumentCommands;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.InstrumentIO.InstrumentService;
using Agilent.TMFramework.InstrumentIO.InstrDispatcher;
using Agilent.TMFramework.InstrumentIO.ComponentDescriptions;
using Agilent.TMFramework.MeasStandard;
using Agilent.TMFramework.MeasStandard.CompConfig;
using Agilent.TMFramework.MeasStandard.CompConfig.MeasSetup;
using Agilent.TMFramework.TemplateModules;
using Agilent.TMFramework.TestManager.Interfaces;
using Agilent.TMFramework.EventLogging;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataAccess.TM.SL;
using Agilent.TMFramework.TestEquipDeviceIntegration;
using Agilent.TMFramework.MxgSession.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using System.ComponentModel;
using UnityApplicationBlocks;

using Agilent.TMFramework.MeasStandard.CompConfig.TestItem;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Etms.MeasurementDrivers.Standalone.CF;
using Agilent.CalTest.Common.Database.DataAccess.Interfaces;
using Agilent.CalTest.Common.Database.DataAccess.Objects;
using Agilent.CalTest.Common.Database.DataAccess.Objects.Abstract;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.FileSystem;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.Etms.MeasurementDrivers.SS.Standalone.CF;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [Serializable]
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(301, "User Power Verify", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.OperationIsNotRecoverable)]
    public class PowerVerify : MxgAdjustmentBase
    {

        #region Contructor

        public PowerVerify(IContainer container)
            : base(container)
        {
        }

        public PowerVerify()
            : base()
        {
        }

        #endregion //Contructor

        #region Resources

        /// <summary>
        /// Declares the "LF" power sensor slot; the field is assigned in UserAssemble.
        /// </summary>
        [Resource(ResourceKind.LFPowerSensor, "LF")]
        private IPowerSensor mPowerSensor = null;

        #endregion //Resources

        #region Private Attributes

        /// <summary>
        /// Created only in the non-abort branch of UserSetup. If setup aborts, it stays null, but
        /// UserRun checks the abort flag before the first MakeMeas.
        /// </summary>
        private PowerMeterMeas mPMMeasObj = null;
        private bool mPassStatus = true;
        /// <summary>
        /// Set by UserSetup, by HookupCheck or by button 2 on a failure dialog; read at the start
        /// of each measurement point in UserRun.
        /// </summary>
        private bool mAbortCalFlag = false;

        #endregion //Private Attributes

        #region Protected Functions

        protected override void UserAssemble()
        {
            base.UserAssemble();

            this.mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        protected override void UserSetup()
        {
            string msg;
            int iBut = 0;

            base.UserSetup();

            // Status starts at Pass, so only an abort or a failing point changes it.
            this.Status = PrimaryOutcome.Pass;
            // A model number starting with "U", combined with operation 302 (PowerVerifyB), aborts
            // before any calibration session starts.
            if (this.mPowerSensor.ModelNumber.StartsWith("U") && OperationNumber.Equals(302))
            {
                msg = "This sensor does not have a channel B, please try again with channel set to A.    This test will abort";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

                // The button pressed is ignored here, because this branch always aborts.
                displayMessage(msg);

                mAbortCalFlag = true;
                Status = PrimaryOutcome.Unknown;
            }
            else
            {
                CalibrationBegin();
                Status = PrimaryOutcome.Pass;
                // Create  the measurement configuration object
                mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);

                //Display connection information
                msg = String.Format("   Connection Instructions:\n     1.  Connect the Power Sensor to the MXG RF Out\n     2.  Connect the MXG and Power Meter to LAN ... or\n         If using a USB sensor, connect to MXG USB port\n");
                // Button value 2 aborts the run, and any other value continues.
                iBut = displayMessage(msg);
                if (iBut == 2)
                {
                    Status = PrimaryOutcome.Unknown;
                    mAbortCalFlag = true;
                }
            }
        }

        protected override void UserCleanup()
        {
            CalibrationEnd();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Saved so that both the abort return and the normal return can restore the RF output.
            bool instRFState = mDut.RFState;

            // Amplitudes in dBm; the outer loop applies each one across the whole frequency sweep.
            List<double> verifyScenarios = new List<double>();
            verifyScenarios.Add(10);
            verifyScenarios.Add(-11);
            verifyScenarios.Add(-20);

            int iCount = 0;
            int nResult = 0;
            bool bUserAbort;
            double freq;
            double pwr;
            // dStepSize (in Hz) and start and stop values are used for a loop that has an issue with creeping roundoff error.
            double dStartFreq = 50e6;
            // MaxFrequency_MHz is converted to Hz to match dStartFreq and dStepSize.
            double dStopFreq = (mDut.MaxFrequency_MHz * 1e6); // setting to experiabe max frequency instead of 6.0 GHz, due to 67xxx
            double dStepSize = 100e6;
            // The limit in dB on the absolute difference between set and measured power.
            double tolerance = 0.5;

            // determines total # of steps to be performed
            for (freq = dStartFreq; freq <= dStopFreq; freq += dStepSize)
                iCount++;

            // set progress bar step count
            this.SetProgressBarTotalSteps((iCount) * verifyScenarios.Count);

            // RF is switched on at the start frequency and the first amplitude so that HookupCheck
            // has a signal to measure.
            mDut.RFState = true;
            mDut.Frequency_MHz = (dStartFreq / 1e6);
            mDut.Amplitude_dBm = verifyScenarios[0];
            // Can only set the abort flag. The loop still begins, and its first point returns.
            HookupCheck();
            for (int i = 0; i < verifyScenarios.Count; i++)
            {
                // Amplitude is set once per level, and only the frequency changes inside the inner
                // loop.
                mDut.Amplitude_dBm = verifyScenarios[i];
                // Uses the same start, stop and step as the counting loop, so the progress steps
                // match. Example: a 6000 MHz maximum gives 50, 150, …, 5950 MHz, which is 60
                // points and 180 steps over the three levels.
                for (freq = dStartFreq; freq <= dStopFreq; freq += dStepSize)
                {
                    // Checked before each point, so an abort requested at a failing point takes
                    // effect at the next point; on the last point the run simply ends.
                    if (mAbortCalFlag)
                    {
                        Status = PrimaryOutcome.Unknown;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Power Verify Aborted by user\n");
                        // Reports the abort to the DUT through its diagnostic error command before
                        // restoring RF.
                        mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted'");
                        mDut.RFState = instRFState;
                        return Status;
                    }

                    mDut.Frequency_MHz = (freq / 1e6);
                    // Waits after each retune before reading the sensor.
                    Sleep(10, out bUserAbort);

                    // The sensor is given the frequency in MHz to read at.
                    pwr = mPMMeasObj.MakeMeas(freq / 1e6);

                    // Example: set -11 dBm and measured -11.7 dBm gives 0.7 dB, which fails;
                    // measured -10.6 dBm gives -0.4 dB, which passes.
                    double deltapwr = verifyScenarios[i] - pwr;
                    if (Math.Abs(deltapwr) > tolerance)
                    {
                        string errormsg = String.Format("Power out of spec-> Freq_MHz: {0}    Set Power: {1}    MeasPower: {2}    error(dB): {3}  Limit: +-{4} FAIL", freq / 1e6, verifyScenarios[i], pwr, deltapwr, tolerance);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal | LogVerbosityEnum.ToFile, errormsg);

                        nResult = displayMessage(errormsg);

                        mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Failure', '" + errormsg + "'");
                        // Once set to Fail, Status stays Fail, because no later passing point sets
                        // it back to Pass.
                        Status = PrimaryOutcome.Fail;

                        // Button 2 on the failure dialog requests an abort at the next point.
                        if (nResult == 2)
                        {
                            mAbortCalFlag = true;
                        }
                    }
                    // Every point is logged, whether it passed or failed.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                            String.Format("Freq_MHz: {0,-10:g7}\tSet Power: {1,-6:g4}\tMeasPower: {2,-10:g5}\tError (dB): {3,-6:g4}",
                            freq / 1e6, verifyScenarios[i], pwr, deltapwr));

                    // Gives the framework a chance to pause between points.
                    PauseService.Check(this);

                    IncrementProgress();
                }
            }
            // Normal completion restores the RF state and returns Pass, or Fail if any point was
            // out of tolerance.
            mDut.RFState = instRFState;
            return Status;
        }

        /// <summary>
        /// Takes one sensor reading at the current DUT setting and flags an abort if it is below
        /// the sensor's usable floor.
        /// </summary>
        private void HookupCheck()
        {
            int nResult = 0;
            string errormsg;
            // The floor is -50 dBm for a dual-range sensor and -30 dBm otherwise; for example, a
            // single-range reading of -35 dBm aborts.
            double sensorMin = mPowerSensor.IsDualRange ? -50 : -30;	// single or dual range sensor
            double power = mPowerSensor.MeasPower();
            if (power < sensorMin)
            {
                mAbortCalFlag = true;
                errormsg = String.Format("Insufficient power ({0} dBm) for the sensor to make an accurate measurement Test will abort", power);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal | LogVerbosityEnum.ToFile, errormsg);
                nResult = displayMessage(errormsg);
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted', '" + errormsg + "'");
                // Status Unknown marks an aborted run rather than a failed one.
                Status = PrimaryOutcome.Unknown;
                mAbortCalFlag = true;
            }
        }
        #endregion //Protected Functions
    }
    /// <summary>
    /// Algorithm 302 runs PowerVerify unchanged; UserSetup checks for this number to reject sensors
    /// with no channel B.
    /// </summary>
    [Serializable]
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(302, "User Power Verify Channel B", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.OperationIsNotRecoverable)]
    class PowerVerifyB : PowerVerify
    {

        public PowerVerifyB()
            : base()
        {
        }
    }
}
