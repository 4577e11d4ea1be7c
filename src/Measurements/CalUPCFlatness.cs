using System;
using System.Collections.Generic;
using System.IO;
using System.ComponentModel;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.Apa.MfgTools.MfgUtils;
using RpcDrivers;
using Agilent.CalTest.Common.Extensions;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [CalTestAlgorithmAttribute(150, "UPC Flatness Cal")]
    [DesignerCategory("Code")]
    public class CalUPCFlatness : MxgAdjustmentBase
    {       
        private const int MAX_NUM_CAL_ELEMENTS = 300;

        [Resource(ResourceKind.DaqmxPower, "LF")]
        protected IPowerSensor mPowerSensor;
        protected Agilent.CalTest.Common.CommonTypes.PowerMeterMeas mPMMeasObj;

        protected List<double> mUPCRfChainIndexArray;
        protected List<double> mBypassRFChainIndexArray;
        protected List<double> mUPCBypassFlatness;
        protected List<double> mUPCAttenStepLatch;
        protected List<double> mUPCMaxFreq_KHz;
        protected List<double> mUPCAttenStepSelection;
        protected List<List<double>> mUPCAttenStepFlatness;
        protected List<double> mQuiecentTemp;
        protected List<double> mUPCRFFlatnessConfig;
        protected List<int> mAttenSteps2Cal;
        protected List<double> mAbsPowerConfig;
        protected List<double> mUPCAttenStepBase;
        private List<double> mMaxCorrection;
        private List<double> mMinCorrection;
        private string UPCPrefix;
        protected List<double> mPowerOffset;
        private int UPCRev;
        private bool mAbortFlag = false;
        private bool highFreqRangeSensor = false;


        /// <summary>
        /// Constructor used when component is used within a container.  (The container will call this.)
        /// </summary>
        public CalUPCFlatness(System.ComponentModel.IContainer container)
            : base(container)
        {
        } 

        /// <summary>
        /// Don't call this.  This is here so the designer can create an instance of this class.
        /// </summary>
        public CalUPCFlatness()
        {    
        }

        ///<summary>
        /// This method is called by the TMF Framework. Type specific submodules and drivers are retrieved from the factories and stored in member variables. 
        /// Shared submodules and drivers are retrieved from the submodule and driver services. 
        /// Access is only allowed within this method.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor)); 
         }
        

        /// <summary>
        /// Executes after user has clicked Start button to initialize module. 
        /// This method performs user-level setup tasks if needed and is called after all submodules and drivers are setup.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            //This must be called at the beginning of each algorithm
            CalibrationBegin();
            
            //Initialize Source Hardware
            mDut.WriteDevice(":FREQ:EXT:STAT OFF");
            // Turning external mode off and back on, before the reset, restarts the upconverter
            // interface.
            mDut.WriteDevice(":FREQ:EXT:STAT ON");
            mDut.Reset();
            mPowerSensor.Reset();
            mDut.WriteDevice("OUTput:MODulation:STATe OFF");
            mDut.WriteDevice("FREQ:EXT:MAX:FREQ:OVER ON");
            mDut.WriteDevice("FREQ:EXT:MAX:FREQ 7.3 GHZ");

            mDut.WriteDevice(":FREQ:EXT:TYPE?");
            string UPCChipType = mDut.ReadDevice();
            // Type A is chosen by an exact id or an "SM" substring, type B by an exact id, and
            // anything else is treated as type C.
            if (UPCChipType == "UC5120" || UPCChipType.Contains("SM"))
                mUPC = UPCType.A;
            else if (UPCChipType == "N5182BX07")
                mUPC = UPCType.B;
            else
                mUPC = UPCType.C;
            
            // The outcome starts as Pass. Any point outside its window later sets it to Fail,
            // which stops the cal data from being written in cleanup.
            Status = PrimaryOutcome.Pass;

            mDut.WriteDevice("OUTPUT:STATE 1");
            mDut.ClearErrorQueue();
            

            mDut.WriteDevice(string.Format("sour:pow {0} dBm", 0));            

            //Initialize Meas Driver
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3; // digit;
            mPowerSensor.ReadingsPerSecond = 5;
            // -1 together with auto averaging lets the sensor choose the average count.
            mPowerSensor.NumAverages = -1;
            int readings = 150;
            bool zeroRequired = false;
            // -99 and a limit of 150 readings go to the measurement object. The sensor is not
            // zeroed first.
            mPMMeasObj = new Agilent.CalTest.Common.CommonTypes.PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, zeroRequired, readings);

            UPCPrefix = GetUPCType();
            // Only type B reads a hardware revision from the mainboard. Other types always use
            // revision 1, which selects the attenuator steps to calibrate.
            if (mUPC == UPCType.B)
                UPCRev = Convert.ToInt16(mDut.ModuleHwid(MxgBoardNameEnum.mainboard));
            else
                UPCRev = 1;

          
            //Retrieve calibration data from unit
            mUPCRfChainIndexArray = GetCalArrayForRead(string.Format("UPC{0}: RF CHAIN INDEX", UPCPrefix));
            mBypassRFChainIndexArray = GetCalArrayForRead(string.Format("UPC{0}: BYPASS RF CHAIN INDEX", UPCPrefix));

            mUPCBypassFlatness = GetCalArrayForReadWrite(string.Format("UPC{0}: BYPASS FLATNESS", UPCPrefix));
            mUPCAttenStepLatch = GetCalArrayForRead(string.Format("UPC{0}: ATTEN STEP LATCH", UPCPrefix));
            mUPCMaxFreq_KHz = GetCalArrayForRead(string.Format("UPC{0}: MAX CAL FREQ", UPCPrefix));
            mUPCAttenStepSelection = GetCalArrayForReadWrite(string.Format("UPC{0}: ATTEN STEP SELECTION", UPCPrefix));
            mUPCAttenStepFlatness = Get2DimCalArray(string.Format("UPC{0}: ATTEN STEP FLATNESS", UPCPrefix), string.Format("UPC{0}: RF CHAIN INDEX", UPCPrefix));
            if (mUPC == UPCType.C || mUPC == UPCType.Cint)
                mQuiecentTemp = GetCalArrayForReadWrite(string.Format("UPC{0}: QUIESCENT TEMP", UPCPrefix));
            mAttenSteps2Cal = GetUPCAttenSteps2Cal(false, UPCRev, mUPCAttenStepLatch.Count);

            mUPCRFFlatnessConfig = GetCalArrayForReadWrite(string.Format("UPC{0}: RF FLATNESS CONFIG", UPCPrefix));
            mAbsPowerConfig = GetCalArrayForReadWrite(string.Format("UPC{0}: ABSOLUTE POWER CONFIG", UPCPrefix));
            mUPCAttenStepBase = GetCalArrayForRead(string.Format("UPC{0}: ATTEN STEP BASE", UPCPrefix));

            mPowerOffset = GetCalArrayForReadWrite(string.Format("UPC{0}: POWER OFFSET", UPCPrefix));
            // Power offsets are cleared before the run so earlier offsets cannot bias the
            // measurements.
            for (int i = 0; i < mPowerOffset.Count; i++)
            {
                mPowerOffset[i] = 0;
            }
            
            //Get sensor configuration from user
            string instruction;  // like: "Please Connect the Power sensor to the MXG RF Output"
            instruction = string.Format(
                "   Connection Instructions:\n"
              + "     1. Connect the Power sensor to the {0} RF Output\n"
              + "     2. Connect the MXG RF Out the the {0} RF In\n"
              + "     3. Connect the MXG and Power meter to LAN ... or If using a USB sensor to the MXG USB port.\n", UPCChipType);
            int displayRetVal = 0;
            displayRetVal = displayMessage(instruction);
            // A return of 2 from the connection dialog is treated as a user abort.
            if (displayRetVal == 2)
            {
                Status = PrimaryOutcome.UserAbort;
                mAbortFlag = true;
            }
        }

        /// <summary>
        /// Sanity Check to make sure power is detected at 50MHz and won't overdrive the power sensor if connected to the UPC Output
        /// </summary>
        private void HookupCheck()
        {
            mPMMeasObj.SettlingTolerance_dB = 1d;
            mDut.WriteDevice("FREQ:CW 50000000");
                        
            mDut.WriteDevice("sour:pow 0");
            double power;
                        
            try
            {
                power = mPMMeasObj.MakeMeas(50);
                // A reading under -10 dBm at 50 MHz and 0 dBm output counts as no connection. This
                // throw is caught just below.
                if (power < -10)
                    throw new Exception("No power Detected on Sensor");
            }
            catch
            {
                string hookupMsg = string.Format("No Power read at the power sensor:\n"
                                                + "    Please make sure the power sensor is connected to the Upconverter RF Out\n"
                                                + "    The Alignment will now abort\n");
                Status = PrimaryOutcome.UserAbort;
                mAbortFlag = true;
                int ret = 0;
                ret = displayMessage(hookupMsg);
                // Every dialog return aborts, as the message says. A return below 4 also ends the
                // check here; any other return ends it after the 9 kHz reading.
                if (ret < 4)
                {
                    Status = PrimaryOutcome.UserAbort;
                    mAbortFlag = true;
                    return;
                }
            }

            mDut.WriteDevice("FREQ:CW 9000");
            try
            {
                // A reading below -3 dBm at 9 kHz, or a failed measurement, marks the sensor as
                // unable to cover the low bypass frequencies.
                power = mPMMeasObj.MakeMeas(50);
                if (power < -3)
                    highFreqRangeSensor = true;
            }
            catch
            {
                highFreqRangeSensor = true;
            }



        }

        /// <summary>
        /// This is the main method for your module.  This is called by the ModuleRunner and all the work occurs here.
        /// </summary>
        public override PrimaryOutcome UserRun(object[] vars)
        {

            HookupCheck();
            if (mAbortFlag)
            {
                 Status = PrimaryOutcome.UserAbort;
                 return Status;
            }
            // After the coarse 1 dB tolerance used in the hookup check, the settling tolerance is
            // tightened to 0.01 dB for the real measurements.
            mPMMeasObj.SettlingTolerance_dB = .01d;

            SetProgressBarTotalSteps(3060);
            
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT OFF");
            mDut.WriteDevice(":FREQ:EXT:BYPASS:CORR:OVER ON");
            // Bypass correction is forced to 0 dB so the measurement sees the raw path and not the
            // correction already stored.
            mDut.WriteDevice(":FREQ:EXT:BYPASS:CORR 0 DB");
            CalibrateBypassPath();
            
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT OFF");
            mDut.Frequency_MHz = 7000;
            // Tunes to 7 GHz with band hold off first, then holds the band, so the attenuator
            // steps are measured in the same band.
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT ON");
            mDut.WriteDevice(":FREQ:EXT:UPC:CORR:OVER ON");
            // UPC correction is forced to 0 dB so the measured flatness does not include the old
            // tables.
            mDut.WriteDevice(":FREQ:EXT:UPC:CORR 0 DB");
            mDut.WriteDevice(":FREQ:EXT:ATT:OVER ON");
            // Two-second wait for the hardware to settle after the overrides change.
            Sleep(2000, out mAbortFlag);
            if (mAbortFlag)
            {
                Status = PrimaryOutcome.UserAbort;
                return Status;
            }
            foreach (int step in mAttenSteps2Cal)
            {
                CalibrateAttenStep(step);
            }
            updateSelection();
            updateQuiescent();
            return Status;
        }
        protected  void updateSelection()
        {
            mMaxCorrection = new List<double>();
            mMinCorrection = new List<double>();
            for (int i = 0; i < mUPCAttenStepFlatness.Count; i++)
            {
                // Start values that any real milli-dB reading replaces. If no point falls in the
                // band, the sentinels end up in the max and min lists.
                double max = -999999;
                double min = 9999999;
                for (int j = 0; j < mUPCAttenStepFlatness[i].Count; j++)
                {
                    // Only chain points strictly between 6 GHz and the max cal frequency count
                    // toward a step's max and min. Steps that were never calibrated keep whatever
                    // flatness values were read from the unit.
                    if (mUPCRfChainIndexArray[j] > 6000000 && mUPCRfChainIndexArray[j] < mUPCMaxFreq_KHz[0])
                    {
                        max = Math.Max(max, mUPCAttenStepFlatness[i][j]);
                        min = Math.Min(min, mUPCAttenStepFlatness[i][j]);
                    }
                }
                mMaxCorrection.Add(max);
                mMinCorrection.Add(min);
            }

            double Base = mUPCAttenStepBase[0];
            for (int i = 0; i < mUPCAttenStepSelection.Count; i++)
            {
                double delta, delta_new, delta_best, correction, correction_best;
                int step = 0;
                // Target offset for selection slot i: base value minus i dB. The inner loop picks
                // the calibrated step whose maximum correction brings delta closest to -15. Ties
                // keep the earlier step, and step 0 is the starting candidate.
                delta = Base - i;
                for (int j = 0; j < mUPCAttenStepFlatness.Count; j++)
                {
                    // Max and min corrections are in milli-dB, so they are divided by 1000 to get
                    // dB. Only the max is used in the selection.
                    correction = mMaxCorrection[j] / 1000;
                    correction_best = mMaxCorrection[step] / 1000;
                    delta_best = delta + correction_best;
                    delta_new = delta + correction;
                    if (Math.Abs(delta_new - (-15)) < Math.Abs(delta_best - (-15)))
                    {
                        step = j;

                    }

           
                }
                mUPCAttenStepSelection[i] = step;
            }
            
        }

        private void updateQuiescent()
        {
            uint configVal;
            uint Minutes = (uint)DateTime.Now.Minute; 
            uint Hours = (uint)DateTime.Now.Hour;
            uint Day = (uint)DateTime.Now.Day;
            uint Month = (uint)DateTime.Now.Month;
            uint Year = (uint)DateTime.Now.Year;

            // Packs the local time into one integer: year in bits 20 and up, month in bits 16-19,
            // day in bits 11-15, hour in bits 6-10, minutes in bits 0-5. For example, 14:30 on 7
            // March 2024 gives (2024<<20)+(3<<16)+(7<<11)+(14<<6)+30 = 2122514334, which a double
            // holds exactly.
            configVal = (Year << 20) + (Month << 16) + (Day << 11) + (Hours << 6) + Minutes;
            // The packed timestamp goes into element 0 of ABSOLUTE POWER CONFIG. That array is
            // read-write and is the only place this module stores the time.
            mAbsPowerConfig[0] = Convert.ToDouble(configVal);
        }

        /// <summary>
        /// Attenuator Calibration for the specified atten step.
        /// </summary>
        /// <param name="step">Atten setting to calibrate</param>
        private void CalibrateAttenStep(int step)
        {
            mDut.WriteDevice(string.Format("sour:pow {0} dBm", -15));
            double meas_pow_dBm;
            string extraMessage="";
            SetAttenStep(step);
            int EndChainIndex = 0; 
            int SkipChainIndex = 0;
               for (int i = 0; i < mUPCRfChainIndexArray.Count; i++)
            {

                if (mUPCRfChainIndexArray[i] <= mUPCMaxFreq_KHz[0] &&  mUPCRfChainIndexArray[i] > 5820000)
                {
                    mDut.WriteDevice("FREQ:CW " + (mUPCRfChainIndexArray[i]*1000).ToString());
                    meas_pow_dBm = mPMMeasObj.MakeMeas(mUPCRfChainIndexArray[i] / 1000);
                    // Flatness is stored in milli-dB as (requested -15 dBm minus measured). For
                    // example, a reading of -37.5 dBm is stored as 22500, which is a 22.5 dB
                    // correction.
                    mUPCAttenStepFlatness[step][i] = (-15 - meas_pow_dBm)*1000;
                    // Step minus correction in dB must stay within 15..28. This check applies only
                    // above 5.9 GHz; points from 5.82 to 5.9 GHz are measured and logged but can
                    // never fail.
                    if ((step - (mUPCAttenStepFlatness[step][i] / 1000) > 28 || step - (mUPCAttenStepFlatness[step][i] / 1000) < 15) && mUPCRfChainIndexArray[i] > 5900000)
                    {
                        extraMessage = "***FAIL***";
                        Status = PrimaryOutcome.Fail;
                    }
                    else
                        extraMessage = "";
                    LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Default,
                                                      string.Format("step: {0}\tFreq: {1}\tMeasPower: {2}\tCorr: {3}\t{4}", step,mUPCRfChainIndexArray[i]/1000, meas_pow_dBm, mUPCAttenStepFlatness[step][i]/1000, extraMessage));
                    EndChainIndex = i;
                    IncrementProgress();
                    PauseService.Check(this);
                }
                else
                {
                    //Copy the highest measured point to all frequencies above MaxCalFreq
                    if (mUPCRfChainIndexArray[i] <= 5820000)
                        SkipChainIndex = i;
                    else
                        mUPCAttenStepFlatness[step][i] = mUPCAttenStepFlatness[step][EndChainIndex];
                }
            
            
	        }
            // Back-fills every index up to and including the last one at or below 5.82 GHz with
            // the first measured point. This assumes index SkipChainIndex+1 was measured. If index
            // 0 is itself above 5.82 GHz, SkipChainIndex stays 0 and index 0 is overwritten with
            // index 1.
            for (int i = 0; i <= SkipChainIndex; i++)
            {
                //Copy the lowest measured point to all frequencies at or below 5.82GHz
                mUPCAttenStepFlatness[step][i] = mUPCAttenStepFlatness[step][SkipChainIndex + 1];
            }
        }
        /// <summary>
        /// Sets the atten step on the MXG UPC
        /// </summary>
        /// <param name="step">Atten step setting</param>
        private void SetAttenStep(int step)
        {
            mDut.WriteDevice(string.Format("FREQ:EXT:ATT:SECT {0}", mUPCAttenStepLatch[step]));
        }
        /// <summary>
        /// Bypass Path Calibration, no CAL correction just UPC Bypassed
        /// </summary>
        private void CalibrateBypassPath()
        {
            double meas_pow_dBm;
            double lastChainIndex = -999;
            string extraMessage = "";
            mDut.Frequency_MHz = .009;
            int firstHighFreqIndex = 0;
            mDut.WriteDevice(string.Format("sour:pow {0} dBm", 0));
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT ON");
            for (int i = 0; i < mBypassRFChainIndexArray.Count; i++)
            {
                // Repeated bypass frequencies reuse the previous value instead of measuring again.
                // This keeps the progress count and the measurement time down.
                if (mBypassRFChainIndexArray[i] == lastChainIndex)
                {
                    mUPCBypassFlatness[i] = mUPCBypassFlatness[i - 1];
                }
                else
                {
                    // A high-range sensor cannot read below 50 MHz, so those points are skipped
                    // here and filled afterwards.
                    if (!highFreqRangeSensor || mBypassRFChainIndexArray[i] >= 50000)
                    {
                        // Remembers the first index at or above 50 MHz. The loop at the end copies
                        // its value into all lower indices.
                        if (mBypassRFChainIndexArray[i] >= 50000 && lastChainIndex < 50000)
                            firstHighFreqIndex = i;
                        mDut.WriteDevice("FREQ:CW " + (mBypassRFChainIndexArray[i] * 1000).ToString());
                        lastChainIndex = mBypassRFChainIndexArray[i];
                        meas_pow_dBm = mPMMeasObj.MakeMeas(mBypassRFChainIndexArray[i] / 1000);
                        // Bypass correction in milli-dB relative to the 0 dBm source setting. The
                        // pass window is -1 to +6 dB.
                        mUPCBypassFlatness[i] = (0 - meas_pow_dBm) * 1000;
                        if ((mUPCBypassFlatness[i] / 1000) > 6 || (mUPCBypassFlatness[i] / 1000) < -1)
                        {
        
                            extraMessage = "***FAIL***";
                            Status = PrimaryOutcome.Fail;
                        }
                        else
                            extraMessage = "";
                        IncrementProgress();
                        PauseService.Check(this);
                        LoggingUtils.WriteTextBasedOnVerbosity(Agilent.Apa.MfgTools.MfgUtils.LogVerbosityEnum.Default,
                                                                string.Format("BypassFreq: {0}\tMXGPower: {1}\tMeasPower: {2}\tCorr: {3}\t{4}", mBypassRFChainIndexArray[i]/1000, 0, meas_pow_dBm, mUPCBypassFlatness[i]/1000, extraMessage));
                    }
                }

                
               
            }
           
            if (highFreqRangeSensor)
            {
                for (int i = 0; i < firstHighFreqIndex ; i++)
                    mUPCBypassFlatness[i] = mUPCBypassFlatness[firstHighFreqIndex];
            }
            }


        /// <summary>
        /// This method is optional.  It is called by the framework after the module finishes running and its results have been sent to the reporting module.
        /// This method will always be called even if an exception is thrown or somebody clicks the Stop button
        /// This is the last action in the framework execution sequence, and thus could include such actions as switching off power to the DUT, closing files, etc
        /// </summary>
        protected override void UserCleanup()
        {
            mDut.WriteDevice(":FREQ:EXT:BAND:HOLD:STAT OFF");
            mDut.WriteDevice(":FREQ:EXT:BYPASS:CORR:OVER OFF");
            mDut.WriteDevice(":FREQ:EXT:UPC:CORR:OVER OFF");
            mDut.WriteDevice(":FREQ:EXT:ATT:OVER OFF");
            mDut.WriteDevice(":FREQ:EXT:STAT OFF");
            mDut.WriteDevice(":FREQ:EXT:STAT ON");
            // The 2-D flatness table is written only on Pass and only before the base cleanup. The
            // flush and backup afterwards also run only on Pass.
            if (Status == PrimaryOutcome.Pass)
                Write2DimCalArray(string.Format("UPC{0}: ATTEN STEP FLATNESS", UPCPrefix), mUPCAttenStepFlatness);
            
            CalibrationEnd();
            base.UserCleanup();
            if (Status == PrimaryOutcome.Pass)
            {
                mDut.WriteDevice(":FREQ:EXT:SERV:CAL:FLUSH");
                // Waits for the flush to complete before the backup is requested.
                mDut.OperationComplete();
                mDut.WriteDevice("FREQ:EXT:SERV:CAL:BACK");
            }

        }
    }
}
