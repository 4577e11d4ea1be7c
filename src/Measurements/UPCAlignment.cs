/*
 * Calibrates an instrument's upconverter output power against a power sensor and stores the
 * results in named calibration arrays. Setup resets the instrument and sensor, picks the
 * upconverter type from a query reply, loads arrays whose names carry a type prefix, and asks the
 * operator to connect the sensor. Run does a hookup check, measures bypass-path flatness over the
 * bypass frequency list, then measures power offsets at one attenuator step. Only when the result
 * is still Pass does it write a packed time stamp, serial and channel. Status and mAbortFlag carry
 * cancel and fail results between these stages, and highFreqRangeSensor, set by the hookup check,
 * changes how the bypass loop fills low-frequency entries.
 */
using System;
using System.Collections.Generic;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common;
using CommonTypes = Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(153, "UPC Alignment", OperationTypeEnum.Adj, OperationRecoverTypeEnum.Repeat)]
    [System.ComponentModel.DesignerCategory("Code")]
    public class UPCAlignment : MxgAdjustmentBase
    {
        /// <summary>
        /// Used only to size the progress bar, not to bound any array.
        /// </summary>
        private const int MAX_NUM_CAL_ELEMENTS = 300;
        protected List<double> mUPCRfChainIndexArray;        
        protected List<double> mBypassRFChainIndexArray;
        protected List<double> mUPCBypassFlatness;
        protected List<double> mUPCAttenStepLatch;
        protected List<double> mUPCMaxFreq_KHz;
        protected List<double> mUPCAttenStepSelection;
        protected List<List<double>> mUPCAttenStepFlatness;
        protected List<double> mQuiecentTemp;
        protected List<double> mUPCRFFlatnessConfig;
        protected List<double> mAbsPowerConfig;
        protected List<double> mUPCAttenStepBase;
        protected List<double> mPowerOffset;
        private List<double> mMaxCorrection;
        private List<double> mMinCorrection;
        private String UPCPrefix;
        private bool mAbortFlag = false;
        private bool highFreqRangeSensor = false;
        /// <summary>
        /// Index into both mUPCAttenStepLatch and the outer list of mUPCAttenStepFlatness, so both
        /// must hold more than 25 entries.
        /// </summary>
        private const int REFATTENSTEP = 25;

        [Resource(ResourceKind.RfPowerSensor, "LF")]
        protected IPowerSensor mPowerSensor;
        protected CommonTypes.PowerMeterMeas mPMMeasObj;
        public UPCAlignment(System.ComponentModel.IContainer container)
			: base(container)
		{
		}

        public UPCAlignment()
            : base()
        {
        }
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Resolves the sensor declared by the "LF" resource attribute above, so it is
            // available before UserSetup uses it.
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        /// <summary>
        /// Configures the instruments for calibration
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            // Paired with CalibrationEnd in UserCleanup.
            CalibrationBegin();
            mDut.Reset();
            mPowerSensor.Reset();
            mDut.WriteDevice("OUTput:MODulation:STATe OFF");
            mDut.WriteDevice("FREQ:EXT:MAX:FREQ:OVER ON");
            mDut.WriteDevice("FREQ:EXT:MAX:FREQ 7.3 GHZ");
            mDut.WriteDevice(":FREQ:EXT:TYPE?");
            String UPCChipType = mDut.ReadDevice();
            // The reply "UC5120" or any reply containing "SM" gives type A, only the exact reply
            // "N5182BX07" gives type B, and every other reply falls back to type C.
            if (UPCChipType == "UC5120" || UPCChipType.Contains("SM"))
                mUPC = UPCType.A;
            else if (UPCChipType == "N5182BX07")
                mUPC = UPCType.B;
            else
                mUPC = UPCType.C;

            // Starts at Pass so that later steps only need to downgrade it to Fail or Cancel.
            Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
            mDut.WriteDevice("OUTPUT:STATE 1");
            mDut.ClearErrorQueue();
            mDut.WriteDevice("sour:pow 0");

            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3;
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages = -1;
            int readings = 150;
            Boolean zeroRequired = false;
            mPMMeasObj = new CommonTypes.PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, zeroRequired, readings);




            // The prefix goes into every array name below, so each upconverter type reads and
            // writes its own set of arrays.
            UPCPrefix = GetUPCType();

            mUPCRfChainIndexArray = GetCalArrayForRead(String.Format("UPC{0}: RF CHAIN INDEX", UPCPrefix));            
            mBypassRFChainIndexArray = GetCalArrayForRead(String.Format("UPC{0}: BYPASS RF CHAIN INDEX", UPCPrefix));
            // Arrays opened read-write include those this routine later overwrites: bypass
            // flatness, absolute power config and power offset.
            mUPCBypassFlatness = GetCalArrayForReadWrite(String.Format("UPC{0}: BYPASS FLATNESS", UPCPrefix));
            mUPCAttenStepLatch = GetCalArrayForRead(String.Format("UPC{0}: ATTEN STEP LATCH", UPCPrefix));
            mUPCMaxFreq_KHz = GetCalArrayForRead(String.Format("UPC{0}: MAX CAL FREQ", UPCPrefix));
            mUPCAttenStepSelection = GetCalArrayForRead(String.Format("UPC{0}: ATTEN STEP SELECTION", UPCPrefix));
            // Indexed as [attenuation step][RF chain entry] in CalibrateAttenStep.
            mUPCAttenStepFlatness = Get2DimCalArray(String.Format("UPC{0}: ATTEN STEP FLATNESS", UPCPrefix), String.Format("UPC{0}: RF CHAIN INDEX", UPCPrefix));
            
            // For other types mQuiecentTemp stays unassigned.
            if (mUPC == UPCType.C || mUPC == UPCType.Cint)
                mQuiecentTemp = GetCalArrayForReadWrite(String.Format("UPC{0}: QUIESCENT TEMP", UPCPrefix));
            mUPCRFFlatnessConfig = GetCalArrayForRead(String.Format("UPC{0}: RF FLATNESS CONFIG", UPCPrefix));                        
            mAbsPowerConfig = GetCalArrayForReadWrite(String.Format("UPC{0}: ABSOLUTE POWER CONFIG", UPCPrefix));
            mUPCAttenStepBase = GetCalArrayForRead(String.Format("UPC{0}: ATTEN STEP BASE", UPCPrefix));
            mPowerOffset = GetCalArrayForReadWrite(String.Format("UPC{0}: POWER OFFSET", UPCPrefix));

            String actionStatement = string.Format("   Connection Instructions:\n" +
                                    "     1. Connect the Power sensor to the RF Output\n"+
                                    "    2. Connect the MXG and Power meter to LAN ... or If using a USB sensor to the MXG USB port.\n");
            int result = 0;
            result = displayMessage(actionStatement);

            // A dialog result of 2 cancels, but UserRun still performs HookupCheck before it tests
            // mAbortFlag.
            if (result == 2)
            {
                Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Cancel;
                mAbortFlag = true;
            }
        }


        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // 300 + 100 = 400 steps. IncrementProgress is called once per measured frequency in
            // both calibration loops.
            SetProgressBarTotalSteps(MAX_NUM_CAL_ELEMENTS + 100);
            HookupCheck();
            if (mAbortFlag)
                return Status;
            // Overrides the loose 1 dB tolerance that HookupCheck sets, so calibration readings
            // settle far more tightly.
            mPMMeasObj.SettlingTolerance_dB = 0.01;
            PauseService.Check(this);            
            // calibrate the internal bypass path for each attenuation step
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT OFF");
            // With the bypass correction forced to 0 dB, each reading in CalibrateBypassPath
            // reflects the path without a stored correction applied.
            mDut.WriteDevice(":FREQ:EXT:BYPASS:CORR:OVER ON");
            mDut.WriteDevice(":FREQ:EXT:BYPASS:CORR 0 DB");                       
            CalibrateBypassPath();                        

            // calibrate the bypass path as well as the upconversion path with the attenuator on.
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT OFF");
            // Frequency is set before band hold is turned on, so the hold takes effect at 7 GHz.
            mDut.WriteDevice("FREQ:CW 7000000000");
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT ON");
            mDut.WriteDevice(":FREQ:EXT:ATT:OVER ON");
            mDut.WriteDevice(":FREQ:EXT:UPC:CORR:OVER ON");
            mDut.WriteDevice(":FREQ:EXT:UPC:CORR 0 DB");
            // A cancel during this wait returns before any attenuator-step measurement.
            Sleep(2000, out mAbortFlag);
            if (mAbortFlag)
            {
                Status = PrimaryOutcome.Cancel;
                return Status;
            }
            CalibrateAttenStep(REFATTENSTEP);

            if (Status == PrimaryOutcome.Pass)
            {
                // Runs only if neither calibration set Fail. Status is Pass here unless a loop
                // changed it.
                updateQuiescent();
            }

  

            return Status;
        }

        private void HookupCheck()
        {        
            // A loose tolerance lets this presence check finish quickly. UserRun tightens it
            // afterwards.
            mPMMeasObj.SettlingTolerance_dB = 1;
            mDut.WriteDevice("FREQ:CW 50000000");
            mDut.WriteDevice("sour:pow 0");
            double measPower;
            try
            {
                // The argument 50 matches the 50,000,000 frequency written above divided by one
                // million, the same scaling the calibration loops use. A reading below -10 is
                // thrown and handled by the same catch as a sensor error.
                measPower =  mPMMeasObj.MakeMeas(50);
                if (measPower < -10)
                    throw new System.Exception("No power Detected on Sensor");
            }
            catch
            {
                string actionStatement = string.Format("No Power read at the power sensor:\n"+
                                                    "    Please make sure the power sensor is connected to the Upconverter RF Out\n"+
                                                    "    The Alignment will now abort\n");
                Status = PrimaryOutcome.Cancel;
                mAbortFlag = true;

                int result = 0;
                result = displayMessage(actionStatement);

                // Every dialog result aborts, as the message says. A result below 4 also ends the
                // check here; any other result ends it after the 9 kHz reading.
                if (result < 4)
                {                    
                    Status = PrimaryOutcome.Cancel;
                    mAbortFlag = true;
                    return;
                }
            }

            // A reading below -3 at 9000, or any error, marks the sensor as unable to read the low
            // end, which makes CalibrateBypassPath skip entries below 5E4.
            mDut.WriteDevice("FREQ:CW 9000");
            try
            {
                measPower = mPMMeasObj.MakeMeas(50);
                if (measPower < -3 )
                {                                                    
                    highFreqRangeSensor = true;
                }
            }
            catch
            {
                highFreqRangeSensor = true;
            }


        }


        private void CalibrateAttenStep(int step)
        {
            double measPower;
            double correction;
            double commanded;
            String resultString = "";
            int lastIndex = 0;
            // Output is fixed at -15 dBm, and the expected level below is derived from this same
            // value.
            mDut.WriteDevice(string.Format("sour:pow {0} dBm", -15));
            SetAttenStep(step);
            for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
            {
                // Only entries above 5.82E+6 and up to the first max-frequency element are
                // measured. Entries at or below 5.82E+6 keep their loaded offset.
                if (mUPCRfChainIndexArray[i] <= mUPCMaxFreq_KHz[0] && mUPCRfChainIndexArray[i] > 5.82E+6)
                {
                    // Array values are multiplied by 1000 for the frequency command and divided by
                    // 1000 for the sensor.
                    mDut.WriteDevice("FREQ:CW " + (mUPCRfChainIndexArray[i] * 1000).ToString());
                    lastIndex = i;
                    measPower = mPMMeasObj.MakeMeas(mUPCRfChainIndexArray[i] / 1000);
                    // Example: flatness 500 for this step gives commanded -15.5. A reading of
                    // -15.2 then gives correction -0.3, stored as -300.
                    commanded = -15 - mUPCAttenStepFlatness[step][i] / 1000;
                    correction = (commanded) - measPower;                     
                    mPowerOffset[i] = correction * 1000;

                    // Fails only above 5.9E6 when the stored offset magnitude exceeds 4000, that
                    // is 4 dB. Entries between 5.82E6 and 5.9E6 are measured and stored but never
                    // fail.
                    if (Math.Abs(mPowerOffset[i]) > 4000 && mUPCRfChainIndexArray[i] > 5.9E6)
                    {
                        resultString = "***FAIL***";
                        Status = PrimaryOutcome.Fail;
                    }
                    else
                        resultString = "";

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("step: {0}\tFreq: {1}\tMeasPower: {2}\tCorr: {3}\t{4}", step, mUPCRfChainIndexArray[i] / 1000, measPower, mPowerOffset[i] / 1000, resultString));
                    IncrementProgress();
                    PauseService.Check(this);
                }

                // Entries past the max frequency copy the last measured offset. If none was
                // measured, lastIndex is still 0, so they copy element 0.
                if (mUPCRfChainIndexArray[i] > mUPCMaxFreq_KHz[0])
                {                    
                    mPowerOffset[i] = mPowerOffset[lastIndex];
                }
            }
        }   


        private void SetAttenStep(int step)
        {
            mDut.WriteDevice(string.Format("FREQ:EXT:ATT:SECT {0}", mUPCAttenStepLatch[step]));
        }

        private void CalibrateBypassPath()
        {
            double measPower;
            // -999 matches no frequency in the list, so the first entry is always measured unless
            // skipped by the sensor check.
            double lastFreq = -999;
            String resultString = "";
            int highFreqStep = 0;

            //Set the MXG power to 0 dBm
            mDut.WriteDevice("FREQ:CW 9000");            
            mDut.WriteDevice("sour:pow 0");
            
            //Reduce setup time in the loop
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT ON");

            
            for (int i = 0; i < mBypassRFChainIndexArray.Count; i++)
            {                
                // A repeated frequency copies the entry just before it instead of being measured
                // again, which gives adjacent repeats the same value.
                if (mBypassRFChainIndexArray[i] == lastFreq)
                {
                    mUPCBypassFlatness[i] = mUPCBypassFlatness[i - 1];
                }
                else
                {
                    // With a low-range-limited sensor, entries below 5E4 are skipped here and
                    // filled after the loop.
                    if (!(highFreqRangeSensor) || mBypassRFChainIndexArray[i] >= 5E4)
                    {
                        // Records the first measured entry at or above 5E4. Because lastFreq
                        // starts at -999, a list that begins above 5E4 gives index 0.
                        if (mBypassRFChainIndexArray[i] >= 5E4 && lastFreq < 5E4)
                            highFreqStep = i;
                        mDut.WriteDevice("FREQ:CW " + (mBypassRFChainIndexArray[i] * 1000).ToString());
                        lastFreq = mBypassRFChainIndexArray[i];
                        measPower = mPMMeasObj.MakeMeas(mBypassRFChainIndexArray[i] / 1000);
                        // Output is 0 dBm, so the correction is the negated reading. A reading of
                        // -0.4 stores 400.
                        mUPCBypassFlatness[i] = (-measPower) * 1000;
                        // The pass window is -1 to 6 dB of correction. Anything outside it sets
                        // Fail but is still stored.
                        if (mUPCBypassFlatness[i] / 1000 > 6 || mUPCBypassFlatness[i] / 1000 < -1)
                        {
                            resultString = "***FAIL***";
                            Status = PrimaryOutcome.Fail;
                        }
                        else
                            resultString = "";
                        IncrementProgress();
                        PauseService.Check(this);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, string.Format("BypassFreq: {0}\tMXGPower: {1}\tMeasPower: {2}\tCorr: {3}\t{4}", mBypassRFChainIndexArray[i] / 1000, 0, measPower, mUPCBypassFlatness[i] / 1000, resultString));

                    }
                }
            }

            // if the sensor cannot measure low frequencies, anything lower than 50E3 has an error,
            // so the first measured bypass flatness value at or above 50E3 is used there too.
            if (highFreqRangeSensor)
            {
                // When highFreqStep is 0, nothing is copied.
                for (int i = 0; i < highFreqStep; i++)
                    mUPCBypassFlatness[i] = mUPCBypassFlatness[highFreqStep];
            }
            
        }


        private void updateQuiescent()
        {                        
            byte min, hour, day, mon;
            UInt32 yr;


            uint retVal;
            min = Convert.ToByte(System.DateTime.Now.Minute);
            hour = Convert.ToByte(System.DateTime.Now.Hour);
            day = Convert.ToByte(System.DateTime.Now.Day);
            mon = Convert.ToByte(System.DateTime.Now.Month);
            yr = Convert.ToUInt32(System.DateTime.Now.Year);

            // Today's date + yyyy-mm-dd-hh-mm
            retVal = (yr << 20)
                    | ((UInt32)mon << 16)
                    | ((UInt32)day << 11)
                    | ((UInt32)hour << 6)
                    | min;
           
            mAbsPowerConfig[0] = Convert.ToDouble(retVal);

            mDut.WriteDevice("FREQ:EXT:SN?");
            mAbsPowerConfig[1] = Convert.ToDouble(mDut.ReadDevice().Remove(0, 2));
            
            mDut.WriteDevice("FREQ:EXT:CHAN?");
            mAbsPowerConfig[2] = Convert.ToDouble( mDut.ReadDevice());
                        
        }


        /// <summary>
        /// Restores the instruments to their states before calibration
        /// </summary>
        protected override void UserCleanup()
        {
            // Turns off each override enabled in UserSetup and UserRun before CalibrationEnd, then
            // lets the base class finish its cleanup.
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT OFF");
            mDut.WriteDevice(":FREQ:EXT:BYPASS:CORR:OVER OFF");
            mDut.WriteDevice(":FREQ:EXT:UPC:CORR:OVER OFF");
            mDut.WriteDevice(":FREQ:EXT:ATT:OVER OFF");
            mDut.WriteDevice("FREQ:EXT:MAX:FREQ:OVER OFF");
            CalibrationEnd();
            base.UserCleanup();
        }
    }
}
