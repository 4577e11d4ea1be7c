using System;
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [DesignerCategory("Code")] //This tells the designer to treat this class as code. The way it worked before a designer file was required if anything was to be changed in the main cs file of the class.
    [CalTestAlgorithm(307, "User Flatness Channel A cal", OperationTypeEnum.AllForm, OperationRecoverTypeEnum.None)]
    public class UserFlatness : MxgAdjustmentBase
    {
        [Resource(ResourceKind.Submodule, "LF")]
        private IPowerSensor mPowerSensor;

        PowerMeterMeas mPMMeasObj;
        private bool mPassStatus = true;
        private bool mAbortFlag = false;

        public UserFlatness(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        public UserFlatness()
        {
        }

        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor)); //GEN-LINE:MainSubmodule
        }
        
        protected override void UserSetup()
        {
            base.UserSetup();

            CalibrationBegin();
            
            // These constructor values (-99, false, 10) are passed through to PowerMeterMeas as
            // given.
            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
            string instruction = String.Format("   Connection Instructions:\n     1. Connect the Power sensor to the output of the RF network which is connected to the MXG RF Output\n    2. Connect the MXG and Power meter to LAN ... or If using a USB sensor to the MXG USB port.\n    3. Set the MXG amplitude for the desired RF output power based on the loss (or gain) of the RF network and the power capability of the power sensor.\n");

            int result = 0;
            result = displayMessage(instruction);
            // A result of 2 from the connection dialog is treated as a user abort. UserRun then
            // skips all measurements and returns this Abort status.
            if(result == 2)
            {
                Status = PrimaryOutcome.Abort;
                mAbortFlag = true;
            }
        }

        protected override void UserCleanup()
        {
            CalibrationEnd();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Save off the current RF State and Amplitude
            mDut.WriteDevice("OUTPUT:STATE?");
            bool rf_state_on = (mDut.ReadDevice() == "1");
            
            mDut.WriteDevice(String.Format("sour:pow?"));
            // This power level is the reference for every correction, so it must be read before
            // any point is measured. Unless setup was aborted, levels below -20 dBm are raised to
            // -20 on the instrument and for the calculation.
            Double curr_amp = Convert.ToDouble(mDut.ReadDevice(), System.Globalization.CultureInfo.InvariantCulture);
            Double saved_amp = curr_amp;
            // Due to Range bugs on X-Series Minimum limit for the first couple steps is -20dBm
            // Bug0000158464
            if (curr_amp < -20 && !mAbortFlag)
            {
                curr_amp = -20.00;
                mDut.Amplitude_dBm = -20.00;
            }

            if (!mAbortFlag)
            {
                // The output is forced on while measuring. The earlier state and amplitude are
                // restored on the normal path and when the hookup check aborts.
                mDut.WriteDevice("OUTPUT:STATE 1");
                int flatness_points = mDut.numUserFlatnessPoints;
                SetProgressBarTotalSteps(flatness_points);
                
                HookupCheck();
                if (Status == PrimaryOutcome.Abort)
                {
                    mDut.WriteDevice(String.Format("OUTPUT:STATE {0}", rf_state_on ? 1 : 0));
                    mDut.Amplitude_dBm = saved_amp;
                    return Status;
                }
                
                // The user flatness points are 1-based, from 1 to numUserFlatnessPoints.
                for (int index = 1; index <= flatness_points; index++)
                {
                    bool timeout;
                    double freq = mDut.getFlatnessCalFreq(index);
                    mDut.WriteDevice("FREQ:CW " + freq.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    // A 100 ms settle after each frequency change, before the sensor reading.
                    Sleep(100, out timeout);
                    double meas = mPMMeasObj.MakeMeas(freq / 1E6);
                    // The correction is the set power minus the measured power. If the set level
                    // is -10 dBm and the meter reads -10.4, the stored correction is +0.4 dB.
                    double corr = curr_amp - meas;
                    mDut.FlatnessCalPair(freq, corr);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.quiet, string.Format("Freq_MHz: {0}\tSet Power: {1}\tMeasPower: {2}\tCorrection(dB): {3}", freq / 1E6, curr_amp, meas, corr));

                    IncrementProgress();
                    
                    // Check for external signals...
                    PauseService.Check(this);
                }
                if (mPassStatus)
                    Status = PrimaryOutcome.Pass;
                else
                    Status = PrimaryOutcome.Fail;

                // Return to old RF State and Amplitude
                mDut.WriteDevice(String.Format("OUTPUT:STATE {0}", rf_state_on ? 1 : 0));
                mDut.Amplitude_dBm = saved_amp;

                return Status;
            }
            return Status;
        }

        private void HookupCheck()
        {
            // A dual-range sensor accepts down to -50 dBm; any other sensor needs at least -30 dBm
            // for a valid hookup.
            double min_power = (mPowerSensor.IsDualRange) ? -50 : -30;
            double meas = mPowerSensor.MeasPower(); 
            if (meas < min_power)
            {
                mPassStatus = false;
                string err_string = string.Format("Insufficient power ({0} dBm) for the sensor to make an accurate measurement Test will abort", meas);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.prod, err_string);
                displayMessage(err_string);
                // The abort reason is also reported to the instrument through its diagnostic error
                // command.
                mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_Power_Verify_Aborted', '" + err_string + "'");
                Status = PrimaryOutcome.Abort;
            }
        }
    }
}
