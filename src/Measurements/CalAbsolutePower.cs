/*
 * Calibrates the absolute output power of the DUT source against an external power sensor and
 * stores per-frequency results in the DUT's calibration arrays. UserSetup puts both instruments in
 * a known state and temporarily overwrites the RF bandcross cal value. UserRun loads the arrays in
 * GetCalArrays and swaps in a default ALC selection table. It then runs frequency-swept passes in
 * order: nominal mid-vernier power, the 0 dB (RF only) and 5 dB attenuator corrections, and on
 * digital units a digital mid-vernier pass and a digital-minus-analog delta. The attenuator passes
 * compute their corrections from the powers the nominal pass stored, so that pass must come first.
 * UserCleanup restores the saved ALC selection and bandcross value and flushes calibration data.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Gondor.Base;
using System.Drawing;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Registers this class as a calibration-type algorithm with no recovery operation; the
    /// arguments are used as given.
    /// </summary>
    [CalTestAlgorithm(121, "Absolute Power Calibration", OperationTypeEnum.Calibration, OperationRecoverTypeEnum.None)]
    [DesignerCategory("Code")]
    public class CalAbsolutePower : MxgAdjustmentBase
    {
        /// <summary>
        /// Reference attenuation for RF units. SetAtten receives it, and the nominal pass sets the
        /// amplitude to 2 - (-1) = 3 dBm.
        /// </summary>
        private const int REFATTEN = -1;
        /// <summary>
        /// Reference attenuation for microwave (IsuWave) units; with it the nominal pass sets the
        /// amplitude to 2 - 0 = 2 dBm.
        /// </summary>
        private const int MWREFATTEN = 0;

        #region Constants
        private const int MAX_NUM_CAL_ELEMENTS = 500;
        #endregion

        #region Resources
        /// <summary>
        /// Bound to the submodule named "LF". UserAssemble also resolves it explicitly through
        /// SubmoduleService and casts it to IPowerSensor.
        /// </summary>
        [Resource(ResourceKind.Submodule, "LF")]
        protected IPowerSensor mPowerSensor;
        #endregion

        #region Private Members
        /// <summary>
        /// Upper frequency bound, read from the DUT at the start of UserRun. Chain entries above it
        /// are neither counted for progress nor measured.
        /// </summary>
        protected double mMaxFreq_MHz;
        /// <summary>
        /// Number of chain index entries, set in GetCalArrays. It bounds every fill loop and the
        /// digital delta loop, so each per-frequency list must hold at least this many entries.
        /// </summary>
        protected int mFreqIndexCount;
        /// <summary>
        /// Passes per frequency for the progress total: 3 on RF and 2 on MW, plus one added in
        /// UserRun on digital units.
        /// </summary>
        protected int mNumAttenStepsToCal;
        /// <summary>
        /// Built once in UserSetup and shared by every pass; each reading goes through MakeMeas
        /// with the current frequency.
        /// </summary>
        protected PowerMeterMeas mPMMeasObj;
        #endregion

        #region Protected Members for Cal
        /// <summary>
        /// Attenuation for the nominal and digital passes, set in GetCalArrays to REFATTEN or
        /// MWREFATTEN.
        /// </summary>
        protected int mRefAtten;
        /// <summary>
        /// Writes the ALC reference DAC. It is created in IntDacAbus, which must run before any
        /// fill.
        /// </summary>
        protected DacSetting mAlcRefDacSettingObj;
        protected AbusMeas mIntV;
        /// <summary>
        /// Detector voltage reading, sampled at each frequency by the digital pass.
        /// </summary>
        protected AbusMeas mDetV;
        
        /// <summary>
        /// Frequency list read from the DUT. Each entry divided by 1000 gives MHz, so the raw
        /// values are in kHz. Every other per-frequency list is indexed in parallel with it.
        /// </summary>
        protected List<double> mRfChainIndexArray;
        /// <summary>
        /// Analog mid-vernier powers in dBm. The nominal pass overwrites measured entries, and the
        /// attenuator passes and the digital delta then use them as the reference.
        /// </summary>
        protected List<double> mMeasuredMIDVPowerAnalog;
        /// <summary>
        /// Analog ALC reference DAC value per frequency. It is also the row copied into every row
        /// of the default ALC selection table.
        /// </summary>
        protected List<double> mAlcRefDacMIDVAnalogArray;
        protected List<double> mAlcRefDacMIDVDigitalArray;
        protected List<double> mAlcRefDacMIDVAmArray;
        protected List<double> mMeasuredMIDVPowerAm;
        /// <summary>
        /// Created empty and filled with one zero per index in the RF branch of GetCalArrays; the
        /// digital pass overwrites the measured entries.
        /// </summary>
        protected List<double> mMeasuredMIDVPowerDigital = new List<double>();

        /// <summary>
        /// Bandcross value read in UserSetup and written back in UserCleanup.
        /// </summary>
        private double mOpampBand;

        /// <summary>
        /// The 0 dB correction list. The attenuator pass writes into it in place, because the list
        /// is passed as an argument.
        /// </summary>
        protected List<double> mAtten0db;
        /// <summary>
        /// The 5 dB correction list, filled in place the same way as the 0 dB list.
        /// </summary>
        protected List<double> mAtten5db;
        /// <summary>
        /// All zeros after GetCalArrays; written to the DUT as the bypass attenuator array.
        /// </summary>
        protected List<double> mAttenBypass = new List<double>();
        /// <summary>
        /// On digital units GetCalArrays replaces this with the array read from the DUT, and
        /// UserRun writes the per-index deltas into it.
        /// </summary>
        protected List<double> mDigitalDeltaArray = new List<double>();
        /// <summary>
        /// Original ALC selection table read from the DUT. It stays null unless the RF branch of
        /// GetCalArrays loads it, which UserCleanup checks before restoring.
        /// </summary>
        protected List<List<double>> mALCSelection;

        /// <summary>
        /// Entries of the form "frequency,voltage", added by the digital pass and logged in
        /// UserCleanup.
        /// </summary>
        protected List<string> mDetVAtMidV = new List<string>();

        /// <summary>
        /// Pass flag shared by all fill methods. It starts true and is only ever set false, so once
        /// any pass fails, every later pass also returns false.
        /// </summary>
        protected bool mPassStatus = true;
        #endregion

        public CalAbsolutePower(System.ComponentModel.IContainer container) : base(container)
        {
            //
            // Required for Windows.Forms Class Composition Designer support
            //
        }

        /// <summary>
        /// Required by designer
        /// </summary>
        public CalAbsolutePower()
        {
        }

        /// <summary>
        /// Resolves the "LF" power sensor after the base assembly, so UserSetup and UserRun can use
        /// it.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            this.mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        protected override void UserSetup()
        {
            bool isDigital = false;
            base.UserSetup();
            CalibrationBegin();
            // Resets both instruments, then turns off modulation, digital modulation and RF
            // output, so UserRun starts with RF off.
            this.mDut.Reset();
            this.mPowerSensor.Reset();
            this.mDut.WriteDevice("OUTput:MODulation:STATe OFF");
            isDigital = this.mDut.IsDigital;
            // Status starts as Passed; the fill methods only ever set it to Failed.
            this.Status = PrimaryOutcome.Passed;
            // Cannot put Dig ON if source is in Std-By mode or RF is not ON
            if (isDigital == true)
                this.mDut.DigModState = false;
            
            this.mDut.RFState = false;
            this.mDut.ClearErrorQueue();
            mPowerSensor.SetAveragingToAuto();
            mPowerSensor.Resolution = 3;
            mPowerSensor.ReadingsPerSecond = 5;
            mPowerSensor.NumAverages = -1;
            int maxValue = 450;
            bool fastMode = false;
            // A single measurement object serves every pass; its constructor arguments are used as
            // given.
            this.mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, fastMode, maxValue);
            #region Create Additional Setting and Meas Objects
            // Must run before UserRun, because the fills use the DAC setting and detector objects
            // it creates.
            this.IntDacAbus();
            #endregion
            this.mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
            // The stored bandcross value is saved in mOpampBand before being overwritten with 99
            // for the run. UserCleanup writes the saved value back.
            this.mDut.WriteCal("RF: RF BANDCROSS", 2, 99);
            // Reloads the calibration data so the DUT uses the overwritten bandcross value during
            // the run.
            this.mDut.RefreshCals();
        }

        #region Create Additional Setting and Meas Objects
        /// <summary>
        /// Creates the ALC reference DAC setting and two ABUS readings. The DAC starts at 32768,
        /// midway in its 0 to 65535 range, and moves in integer steps of 1. The method is virtual,
        /// so a subclass may supply other objects, but it must still fill mAlcRefDacSettingObj and
        /// mDetV, which the fills use.
        /// </summary>
        public virtual void IntDacAbus()
        {
            double initialSettingVal = 32768;
            int minDacSettingVal = 0;
            int maxDacSettingval = 65535;
            int nearestIntegerMultipleVal = 1;

            this.mAlcRefDacSettingObj = new DacSetting(this.mDut, "RF: ALC_REF_DAC", initialSettingVal, minDacSettingVal, maxDacSettingval, nearestIntegerMultipleVal);
            this.mIntV = new AbusMeas(this.mDut, "RF: ALC_LOOP_INT");
            this.mDetV = new AbusMeas(this.mDut, "RF: ALC_DET");
        }
        # endregion

        public override PrimaryOutcome UserRun(object[] vars)
        {
            bool passStatus = true;
            bool isDigital = false;
            string msg = "";
            double freq_MHz = 0;

            #region Initialization
            // Starting state is RF off at 1000 MHz and 10 dBm; each fill later sets its own
            // frequency and amplitude.
            this.mDut.Amplitude_dBm = 10.00;
            this.mDut.RFState = false;  //force RFOUT off during cal
            this.mDut.Frequency_MHz = 1000;

            this.mDut.AlcOpen = false;

            this.mDut.SetAtten(this.mDut.IsuWave? MWREFATTEN: REFATTEN);
            

            this.mDut.AttenHoldState = true;

            isDigital = this.mDut.IsDigital;

            this.mMaxFreq_MHz = this.mDut.MaxFrequency_MHz;

            // zero out the power meter
            mPowerSensor.ZeroMeter();
            
            // Set RFOUT ON
            this.mDut.RFState = true;
            // The output is enabled only after the sensor was zeroed with RF off.
            this.mDut.WriteDevice(":POW:STAT ON");

            //Get the calibration arrays from the DUT module
            GetCalArrays();
            #endregion

            #region Calculate Total Number of Steps
            // Counts distinct consecutive frequencies at or below mMaxFreq_MHz. Example: entries
            // 1000000, 1000000, 2000000 become 1000, 1000 and 2000 MHz, giving a count of 1 + 0 +
            // 1 = 2. With 3 RF passes the progress total is 6, or 2 * 4 = 8 on a digital unit.
            // Entries below MINRFCALFREQMHZ are still counted, though the fills skip them.
            int freqArrayCount = 1;
            for (int i = 0; i < mRfChainIndexArray.Count; i++)
            {
                freq_MHz = mRfChainIndexArray[i] / 1000;  //turn to MHz

                if (freq_MHz > this.mMaxFreq_MHz)
                { continue; }

                // Only entries that differ from their predecessor add a step, matching the fill
                // loops, which copy repeated frequencies forward instead of measuring them. The
                // first entry is counted by the starting value of 1.
                if (i > 0)
                {
                    if (mRfChainIndexArray[i] != mRfChainIndexArray[i - 1])
                    {
                        freqArrayCount = freqArrayCount + 1;
                    }
                }
            }

            //account for MIDV at Digital step
            if (isDigital)
                this.mNumAttenStepsToCal = this.mNumAttenStepsToCal + 1;

            // The fills call IncrementProgress once per measured frequency in each pass.
            base.SetProgressBarTotalSteps(freqArrayCount * this.mNumAttenStepsToCal);
            #endregion

            // The ALC selection table is overwritten with default rows before any measurement.
            // RestoreALCSelection writes the saved copy back at the end, and UserCleanup again
            // after an early return.
            DefaultALCSelection();
            
            #region Event

            #region Fill NOM Vernier Array
            //** Fill nominal vernier
            passStatus = FillRefPathNomVPowerArray(mRefAtten);
            #endregion

            // Status is tested here, not the returned flag. An early return leaves restoring the
            // ALC selection to UserCleanup.
            if (AbortRequested)
                return Status;
            else if (Status == PrimaryOutcome.Failed)
            {
                msg = "FillRefPathNomVPowerArray  -> Failed";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                return Status;
            }

            // The modified array is committed only after a nominal pass that did not fail. MW
            // units commit the MIDV ANALOG array and RF units the MIDV POWER array.
            if(this.mDut.IsuWave)
                CommitModifiedArrayToDut(true, "MW: ALC REF DAC MIDV ANALOG");
            else
                CommitModifiedArrayToDut(true, "RF: ALC REF DAC MIDV POWER");


            IXYGraphProperties atten0dbgraphobj;
            // One graph holds both attenuator curves; the 5 dB curve is added to it even on MW
            // units, where the 0 dB pass is skipped.
            CreateGraph("Attenuator Correction", "Correction Value (dB)", mDut.MinFrequency_MHz, mDut.MaxFrequency_MHz, out atten0dbgraphobj);
            IXYCurveProperties atten0dbcurveobj = CreateCurve("RF: ATTEN 0DB");

            if (!this.mDut.IsuWave)  //MXG does not support atten0dB on MW
            {
                #region Fill 0dB Attenuator Correction Array
                
                GraphingService.PlotCurveOnGraph(atten0dbgraphobj, atten0dbcurveobj);
                // Needs mMeasuredMIDVPowerAnalog from the nominal pass, because each correction is
                // that reference minus the measured power plus 0 dB.
                passStatus = FillAttenFlatCorrArray(this.mAtten0db, 0, "RF: ATTEN 0DB",false, atten0dbcurveobj, atten0dbgraphobj);
                if (AbortRequested)
                    return Status;
                if (Status == PrimaryOutcome.Failed)
                {
                    msg = "FillAttenFlatCorrArray : 0 dB Attenuation -> Failed";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                    return Status;
                }
                #endregion

            }

            #region Fill 5dB Attenuator Correction Array
            IXYCurveProperties atten5dbcurveobj = CreateCurve("RF: ATTEN 5DB");

            GraphingService.PlotCurveOnGraph(atten0dbgraphobj, atten5dbcurveobj);
            // At 5 dB the measured power sits about 5 dB below the reference, so the pass adds
            // attenValue back before taking the difference.
            passStatus = FillAttenFlatCorrArray(this.mAtten5db, 5, "RF: ATTEN 5DB", false, atten5dbcurveobj, atten0dbgraphobj);
            if (AbortRequested)
                return Status;
            else if (Status == PrimaryOutcome.Failed)
            {
                msg = "FillAttenFlatCorrArray : 5 dB Attenuation -> Failed";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                return Status;
            }
            #endregion

            if (isDigital)
            {
                
                #region Fill Digital MIV Array
                // Runs only after both attenuator passes and uses mRefAtten, like the nominal
                // pass.
                passStatus = FillRefDacMIDVDigitalPowerArray(this.mRefAtten);
                if (AbortRequested)
                    return Status;
                if (Status == PrimaryOutcome.Failed)
                {
                    msg = "FillRefDacMIDVDigitalPowerArray : MIDV Power Digital -> Failed";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                    return Status;
                }
                #endregion

                #region Fill Digital Delta Array
                msg = "\nIdx\tFreq(MHz)\tAnalog Pwr(dBm)\tDig Pwr(dBm)\tDig Delta (dB)";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                // The delta is digital minus analog power per index. Example: analog 3.100 dBm and
                // digital 2.850 dBm give -0.250 dB. Indexes the passes skipped keep the values the
                // lists held before, so their delta is computed from those.
                for (int i = 0; i < mFreqIndexCount; i++)
                {
                    mDigitalDeltaArray[i] = mMeasuredMIDVPowerDigital[i] - mMeasuredMIDVPowerAnalog[i];                    
                    UpdateFrequencyIndexedResult("RF: ALC DIGITAL MIDV DELTA", mRfChainIndexArray[i], mDigitalDeltaArray[i], "DBM");
                    freq_MHz = mRfChainIndexArray[i] / 1000.00;  //MHz
                    msg = i.ToString() + "\t" +
                           freq_MHz.ToString("F2") + " MHz\t" +
                           mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t\t" +
                           mMeasuredMIDVPowerDigital[i].ToString("F3") + " dBm\t\t" +
                           mDigitalDeltaArray[i].ToString("F3") + "dB";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                }
                #endregion
            }
            #endregion

            // Normal completion restores the original ALC selection table, and UserCleanup writes
            // it once more.
            RestoreALCSelection();

            return this.Status;
        }

        /// <summary>
        /// Writes the saved mALCSelection back to the MW or RF selection table. Callers must ensure
        /// it was loaded, as UserCleanup does with its null check.
        /// </summary>
        public virtual void RestoreALCSelection()
        {
            if(this.mDut.IsuWave)
                this.mDut.WriteCalArray("MW: ALC SELECTION", mALCSelection);
            else
                this.mDut.WriteCalArray("RF: ALC SELECTION", mALCSelection);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                  "Writing the calibration array to RAM: RF: ALC SELECTION");
        }            

        #region Get Calibration Arrays
        /// <summary>
        /// Loads the per-frequency arrays for the unit type and sizes the helper lists. ReadWrite
        /// arrays are the ones this run changes. Each read is skipped once an abort is requested,
        /// which leaves that field as it was.
        /// </summary>
        protected void GetCalArrays()
        {
            // RF branch. All other units take the MW branch, which reads no ALC selection, digital
            // or bypass arrays.
            if (Agilent.Apa.MfgTools.MxgUtils.MxgUtilities.isRf(mDut))
            {
                #region Read Calibration Arrays
                if (!AbortRequested)
                    mALCSelection = this.mDut.GetTwoDimCalArray("RF: ALC SELECTION");
                if (!AbortRequested)
                    mRfChainIndexArray = GetCalArrayForRead("RF: RF CHAIN INDEX");
                if (!AbortRequested)
                    this.mMeasuredMIDVPowerAnalog = GetCalArrayForReadWrite("RF: ALC REF DAC MIDV POWER");
                if (!AbortRequested)
                    this.mAlcRefDacMIDVAnalogArray = GetCalArrayForRead("RF: ALC REF DAC MIDV ANALOG");
                if (!AbortRequested)
                    this.mAtten0db = GetCalArrayForReadWrite("RF: ATTEN 0DB");
                if (!AbortRequested)
                    this.mAtten5db = GetCalArrayForReadWrite("RF: ATTEN 5DB");

                // The digital arrays are read only on digital units; the digital pass and the
                // delta loop need them.
                if (this.mDut.IsDigital)
                {
                    if (!AbortRequested)
                        this.mAlcRefDacMIDVDigitalArray = GetCalArrayForRead("RF: ALC REF DAC MIDV DIGITAL");
                    if (!AbortRequested)
                        mDigitalDeltaArray = GetCalArrayForReadWrite("RF: ALC DIGITAL MIDV DELTA");
                }
                #endregion

                #region Create List of T/C DAC
                // Only the RF branch sizes mMeasuredMIDVPowerDigital and mAttenBypass, with one
                // zero per chain index. On digital units mDigitalDeltaArray already holds the
                // array read from the instrument, one entry per chain index.
                mRefAtten = REFATTEN;
                mFreqIndexCount = mRfChainIndexArray.Count;
                for (int i = 0; i < mFreqIndexCount; i++)
                {
                    mMeasuredMIDVPowerDigital.Add(0);
                    mAttenBypass.Add(0);
                }
                #endregion

                #region Calculate number of atten steps

                // Three passes on RF: nominal, 0 dB and 5 dB.
                this.mNumAttenStepsToCal = 3;
                #endregion

                #region Write Cal Arrays
                // Set default bypass attenuator state to false
                this.mDut.WriteCalArray("RF: ATTEN BYPASS", mAttenBypass);
                // The all-zero bypass array was written to the DUT just before this log line.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal,
                    "Writing the calibration array to RAM: RF: ATTEN BYPASS");
                #endregion
            }
            else  // isMW
            {
                #region Read Misc MW Calibration Arrays
                if (!AbortRequested)
                    mRfChainIndexArray = GetCalArrayForRead("MW: RF CHAIN INDEX");
                if (!AbortRequested)
                    this.mMeasuredMIDVPowerAnalog = GetCalArrayForRead("MW: ALC REF DAC MIDV POWER");
                if (!AbortRequested)
                    this.mAlcRefDacMIDVAnalogArray = GetCalArrayForReadWrite("MW: ALC REF DAC MIDV ANALOG");
                if (!AbortRequested)
                    this.mAtten0db = GetCalArrayForReadWrite("MW: ATTEN 0DB");
                if (!AbortRequested)
                    this.mAtten5db = GetCalArrayForReadWrite("MW: ATTEN 5DB");
                if (!AbortRequested)
                    this.mAlcRefDacMIDVAmArray = GetCalArrayForRead("MW: ALC REF DAC MIDV AM");
                if (!AbortRequested)
                    this.mMeasuredMIDVPowerAm = GetCalArrayForRead("MW: ALC AM MIDV DELTA");
                #endregion

                #region Set other settings
                this.mRefAtten = MWREFATTEN;
                // Two passes on MW, nominal and 5 dB, since UserRun skips the 0 dB pass on
                // microwave units.
                this.mNumAttenStepsToCal = 2;
                #endregion

                #region Calculate Cal Indices 
                this.mFreqIndexCount = mRfChainIndexArray.Count;
                #endregion    
            }
        }

        /// <summary>
        /// Builds a table with one row per row of the saved mALCSelection. Every row refers to the
        /// same mAlcRefDacMIDVAnalogArray list instance. The table is written to the DUT and cals
        /// are refreshed, so the passes run with it. mALCSelection must be loaded first, or reading
        /// its Count throws a NullReferenceException.
        /// </summary>
        public virtual void DefaultALCSelection()
        {
            List<List<double>> defaultSelection = new List<List<double>>();

            for (int i = 0; i < mALCSelection.Count; i++)
            {
                defaultSelection.Add(this.mAlcRefDacMIDVAnalogArray);                
            }


            if (this.mDut.IsuWave)
                this.mDut.WriteCalArray("MW: ALC SELECTION", defaultSelection);
            else
                this.mDut.WriteCalArray("RF: ALC SELECTION", defaultSelection);
            this.mDut.RefreshCals();

        }

        #endregion

        protected override void UserCleanup()
        {
            // Runs after UserRun, including its early returns. Both instruments are reset before
            // the saved ALC table and bandcross value are written back, then calibration data is
            // flushed.
            this.mDut.OperationComplete();
            this.mDut.Reset();
            this.mPowerSensor.Reset();
            // The null check covers runs that stopped before GetCalArrays loaded the table.
            if (mALCSelection != null)
                RestoreALCSelection();
            // Restores the value saved in UserSetup, replacing the 99 written there.
            this.mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand);
            this.mDut.FlushCal();
            MiscUtils.sleep(2000);  //allow cal array aren't properly written to eprom, causing DigModState failed the next module.

            #region Report Detector voltages
            // Only digital units collect detector voltages, which the digital pass gathers.
            if (this.mDut.IsDigital)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Detector Voltages at Digital MidV:");
                foreach (string item in mDetVAtMidV)
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, item);
            }
            #endregion
            CalibrationEnd();
            base.UserCleanup();
        }

        public virtual bool FillRefPathNomVPowerArray(int attenValue)
        {
            #region Declar & Init
            double tempFreq_MHz = 0;
            double prevTempFreq_MHz = 0;
            double dacMidVAnalogVal = 0;
            double nepMeas = 0;

            int refDacValue = 0;
            string updateStep = "Bypass";
            string msg = "";
            bool passState = true;
            #endregion

            this.mPowerSensor.TriggerMode = "FreeRun";
            // Amplitude is 2 dBm minus attenValue: 3 dBm with REFATTEN (-1) and 2 dBm with
            // MWREFATTEN (0).
            this.mDut.Amplitude_dBm = 2 - attenValue;
            // Manual attenuator control, with bypass on for non-MW units and digital modulation
            // off, for the whole nominal sweep.
            this.mDut.WriteDevice("POW:ATT:AUTO OFF");

            //Set Bypass On/Off
            if (!this.mDut.IsuWave)
                this.mDut.WriteDevice("POW:ATT:BYPASS ON");

            if (this.mDut.IsDigital)
                this.mDut.WriteDevice("SOUR:DM:STATE OFF");

            msg = "\nIdx\tFreq(MHz)\tRef Dac\tPower At Nom Vernier";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

            #region Setup Graph
            IXYGraphProperties nomVGraphObj;
            CreateGraph("Absolute Amplitude of Mid Vernier", "midVpower (dB)", this.mDut.MinFrequency_MHz, this.mDut.MaxFrequency_MHz, out nomVGraphObj);
            IXYCurveProperties curveObj = CreateCurve("RF: ALC REF DAC MIDV POWER");
            GraphingService.PlotCurveOnGraph(nomVGraphObj, curveObj);
            #endregion
            // A repeated frequency copies the previous power. An entry within MINRFCALFREQMHZ to
            // mMaxFreq_MHz is measured. Other entries keep the value read from the DUT.
            for (int i = 0; i < mFreqIndexCount; i++)
            {
                tempFreq_MHz = this.mRfChainIndexArray[i] / 1000.00;

                // prevTempFreq_MHz advances only after a measured point. A repeat of a frequency
                // that threw is therefore attempted again, and repeats of out-of-range frequencies
                // are skipped again.
                if (tempFreq_MHz == prevTempFreq_MHz)
                {
                    this.mMeasuredMIDVPowerAnalog[i] = this.mMeasuredMIDVPowerAnalog[i - 1];
                    continue;
                }
                if (tempFreq_MHz <= this.mMaxFreq_MHz && tempFreq_MHz >= MINRFCALFREQMHZ)
                {
                    try
                    {
                        this.mDut.Frequency_MHz = tempFreq_MHz;
                        this.mPowerSensor.Frequency_MHz = tempFreq_MHz;
                        // ALC speed-up is turned on above 5 MHz and is not turned back off within
                        // this loop.
                        if (tempFreq_MHz > 5)
                        {
                            this.mDut.SetALCSpeedUp(true);
                        }

                        // The reference DAC gets the same per-index MIDV ANALOG value twice: once
                        // as a latch write and once through the DacSetting object, around the T/C
                        // DAC and attenuator settings for this index.
                        dacMidVAnalogVal = this.mAlcRefDacMIDVAnalogArray[i];
                        refDacValue = Convert.ToInt32(dacMidVAnalogVal);
                        this.mDut.WriteLatch("RF: ALC_REF_DAC", refDacValue);
                        MxgUtilities.SetTCDac(this.mDut, i, attenValue);
                        MxgUtilities.attenControl(this.mDut, attenValue);
                        this.mAlcRefDacSettingObj.ApplySetting(this.mAlcRefDacMIDVAnalogArray[i]);
                        // Short settle before the leveling check and the reading.
                        MiscUtils.sleep(10);

                        // An unleveled ALC throws out of this point; the catch below fails the
                        // run, logs the message and the loop moves on to the next frequency.
                        if (mDut.unleveled)
                        {
                            this.Status = PrimaryOutcome.Failed;
                            throw new Exception("Dut unleveled at NomVernier .....FAIL");
                        }

                        //** Read power meter result                        
                        dacMidVAnalogVal = MiscUtils.pround(this.mPMMeasObj.MakeMeas(tempFreq_MHz), -3);
                        // The rounded reading replaces the value read from the DUT at this index.
                        this.mMeasuredMIDVPowerAnalog[i] = dacMidVAnalogVal;

                        //Get specification limits
                        double maxPassVal, minPassVal;
                        // Limits depend on frequency; see GetLimits. A point outside them fails
                        // the run and is plotted with passState false, but the loop does not stop.
                        GetLimits(tempFreq_MHz, out minPassVal, out maxPassVal);
                        if (this.mMeasuredMIDVPowerAnalog[i] < minPassVal || this.mMeasuredMIDVPowerAnalog[i] > maxPassVal
                              || this.mDut.unleveled)
                        {
                            this.Status = PrimaryOutcome.Failed;
                            this.mPassStatus = false;
                            passState = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, updateStep +
                            "Power at nom Vernier is " + this.mMeasuredMIDVPowerAnalog[i] + " dBm,  Ref Dac: " +
                            this.mAlcRefDacMIDVAnalogArray[i] + "at " + tempFreq_MHz + " MHz is out of bounds --> FAIL\n");
                        }
                        else
                        {
                            dacMidVAnalogVal = this.mRfChainIndexArray[i] / 1000.00;  //Turn RF Chain to MHz
                            msg = i.ToString() + "\t" +
                                  dacMidVAnalogVal.ToString("F2") + " MHz\t" +
                                  this.mAlcRefDacMIDVAnalogArray[i].ToString()+"\t\t" +
                                  this.mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t" +
                                  "LL: " + minPassVal.ToString("F3") + "\t" +
                                  "UL: " + maxPassVal.ToString("F3");
                                  LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                            passState = true;
                        }

                        // Compares with the previous index. A change of more than 3 dB between
                        // entries more than 1 raw chain unit apart is logged and flags only this
                        // graph point, not Status. Example: 2.0 then 5.5 dBm is a 3.5 dB change
                        // and is flagged.
                        if (i > 0)
                        {
                            dacMidVAnalogVal = this.mMeasuredMIDVPowerAnalog[i] - this.mMeasuredMIDVPowerAnalog[i - 1];
                            nepMeas = this.mRfChainIndexArray[i] - this.mRfChainIndexArray[i - 1];
                            if (Math.Abs(dacMidVAnalogVal) > 3.0 && nepMeas > 1.0)
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("Power Delta from last ({0})freq > 3 dB", this.mMeasuredMIDVPowerAnalog[i] - this.mMeasuredMIDVPowerAnalog[i - 1]));
                                passState = false;
                            }
                            #region Sanity Checks on Ref DAC values
                            dacMidVAnalogVal = RefDacSanity(i);
                            nepMeas = this.mMeasuredMIDVPowerAnalog[i];
                            #endregion
                        }
                        base.GraphingService.AddPointToCurve(nomVGraphObj, curveObj, tempFreq_MHz, mMeasuredMIDVPowerAnalog[i], passState);
                        //Update new additional frequency cal array
                        UpdateFrequencyIndexedResult("RF: ALC REF DAC MIDV POWER", this.mRfChainIndexArray[i], this.mMeasuredMIDVPowerAnalog[i], "DBM", maxPassVal, minPassVal);
                        // Progress advances before the abort check, so an aborted point still
                        // counts.
                        IncrementProgress();
                        prevTempFreq_MHz = tempFreq_MHz;

                        // Stops at the first failure only when ReturnImmediatelyUponFailure is
                        // set; otherwise the remaining frequencies are still measured.
                        if (this.Status == PrimaryOutcome.Failed
                            && this.ReturnImmediatelyUponFailure == true)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Return Immediately Upon Failure Flag is set.  Test will now abort!");
                            break;  //exit loop and stop cal
                        }
                        if (this.AbortRequested)
                        {
                            break;  //exit loop and stop cal
                        }
                    }
                    catch (Exception ex)
                    {
                        // For a point that threw, progress and prevTempFreq_MHz are not updated.
                        this.Status = PrimaryOutcome.Failed;
                        this.mPassStatus = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, ex.Message);
                    }
                }
            }
            // Callers in this class test Status rather than this value.
            return this.mPassStatus;
        }

        public virtual void GetLimits(double freq_MHz, out double minPassVal, out double maxPassVal)
        {
            // Limits in dBm fall linearly with frequency. Example at 6000 MHz: min = -1.17 * 6 -
            // 4.0 = -11.02 and max = -6 + 5.0 = -1.00. At exactly 3000 MHz the middle branch
            // applies (min -5.40), so the lower limit drops to about -7.51 just above it.
            if (freq_MHz > 3000)
            {
                minPassVal = -1.17 * (freq_MHz / 1000) - 4.0;  //-7.51 @ 3 GHz 
                maxPassVal = -1.00 * (freq_MHz / 1000) + 5.0;  //+2.00 @ 3 GHz 
            }
            else if (freq_MHz >= 5)
            {
                // Covers 5 MHz through 3000 MHz inclusive.
                minPassVal = -1.3 * (freq_MHz / 1000) - 1.5;  //-2.8 @ 1 GHz
                maxPassVal = -1.00 * (freq_MHz / 1000) + 5.0;   //+4.00 @ 1 GHz
            }
            else   //< 5 MHz
            {
                // Below 5 MHz a fixed window of -5 to +5 dBm applies.
                minPassVal = -5.00;
                maxPassVal = +5.00;
            }
        }
        
        private bool FillRefDacMIDVDigitalPowerArray(int attenValue)
        {
            #region Declar & Init
            double tempFreq_MHz = 0;
            double prevTempFreq_MHz = 0;
            double dacMidVDigitalVal = 0;
            double nepMeas = 0;
            double iqDcBiasVal = 99.99;
            // Fixed window of -15 to +15 dBm at every frequency, unlike the analog pass, which
            // uses GetLimits.
            double maxSpec = 15.0;
            double minSpec = -15.0;

            string updateStep = "Bypass";
            string msg = "";
            bool passState = true;
            #endregion

            this.mPowerSensor.TriggerMode = "FreeRun";
            this.mDut.Amplitude_dBm = (2 - attenValue);
            this.mDut.WriteDevice("POW:ATT:AUTO OFF");
            this.mDut.WriteDevice("POW:ATT:BYPASS ON");
            // IQ DC bias is set up before the loop and cleaned up after it, also after an abort
            // break.
            MxgUtilities.iqDcBiasSetup(this.mDut, true, iqDcBiasVal);

            msg = "\nRef DAC set to ALC REF DAC MIDV DIGITAL";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);            
            msg = "Idx\tFreq(MHz)\tRef Dac\tPower At Nom Vernier";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);

            #region Setup Graph
            IXYGraphProperties nomVDigitalGraphObj;
            CreateGraph("Absolute Amplitude of Digital Mid Vernier", "midVpower (dB)", this.mDut.MinFrequency_MHz, this.mDut.MaxFrequency_MHz, out nomVDigitalGraphObj);
            IXYCurveProperties curveObj = CreateCurve("Digital Mid V Power");
            GraphingService.PlotCurveOnGraph(nomVDigitalGraphObj, curveObj);
            #endregion
            for (int i = 0; i < mFreqIndexCount; i++)
            {
                tempFreq_MHz = this.mRfChainIndexArray[i] / 1000.00;

                if (tempFreq_MHz == prevTempFreq_MHz)
                {
                    this.mMeasuredMIDVPowerDigital[i] = this.mMeasuredMIDVPowerDigital[i - 1];
                    continue;
                }
                if (tempFreq_MHz <= this.mMaxFreq_MHz && tempFreq_MHz >= MINRFCALFREQMHZ)
                {
                    try
                    {
                        this.mDut.Frequency_MHz = tempFreq_MHz;
                        this.mPowerSensor.Frequency_MHz = tempFreq_MHz;
                        if (tempFreq_MHz > 5)
                        {
                            this.mDut.SetALCSpeedUp(true);
                        }

                        // Unlike the analog pass, there is no latch write; only the DacSetting
                        // applies the per-index MIDV DIGITAL value.
                        MxgUtilities.SetTCDac(this.mDut, i, attenValue);
                        MxgUtilities.attenControl(this.mDut, attenValue);  
                        
                        this.mAlcRefDacSettingObj.ApplySetting(this.mAlcRefDacMIDVDigitalArray[i]);
                        MiscUtils.sleep(10);
                       
                        //Read Detector Voltages @ digital_v
                        this.mDetVAtMidV.Add(tempFreq_MHz.ToString() + "," + this.mDetV.MakeMeas().ToString());

                        // The detector voltage is recorded before this leveling check, so an
                        // unleveled point still adds an entry.
                        if (mDut.unleveled)
                        {
                            this.Status = PrimaryOutcome.Failed;
                            throw new Exception("Dut unleveled in Digital Mode at NomVernier --> FAIL");
                        }

                        //** Read power meter result                        
                        dacMidVDigitalVal = MiscUtils.pround(this.mPMMeasObj.MakeMeas(tempFreq_MHz), -3);
                        this.mMeasuredMIDVPowerDigital[i] = dacMidVDigitalVal;

                        // A point outside the window or unleveled fails the run, but the loop
                        // continues; this pass has no ReturnImmediatelyUponFailure check.
                        if (this.mMeasuredMIDVPowerDigital[i] < minSpec || this.mMeasuredMIDVPowerDigital[i] > maxSpec
                                || this.mDut.unleveled)
                        {
                            this.Status = PrimaryOutcome.Failed;
                            this.mPassStatus = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, updateStep +
                            "Power at nom Vernier in Digital Mode is " + this.mMeasuredMIDVPowerDigital[i] + " dBm,  Ref Dac: " +
                            this.mAlcRefDacMIDVDigitalArray[i] + "at " + tempFreq_MHz + " MHz is out of bounds --> FAIL\n");
                            passState = false;
                        }
                        else
                        {
                            dacMidVDigitalVal = this.mRfChainIndexArray[i] / 1000.00;
                            msg = i.ToString() + "\t" +
                                  dacMidVDigitalVal.ToString("F2") + " MHz\t" +
                                  this.mAlcRefDacMIDVDigitalArray[i].ToString()+"\t\t" +
                                  this.mMeasuredMIDVPowerDigital[i].ToString("F3") + " dBm";                                  
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, msg);
                            passState = true;
                        }

                        if (i > 0)
                        {
                            dacMidVDigitalVal = this.mMeasuredMIDVPowerDigital[i] -
                                                this.mMeasuredMIDVPowerDigital[i - 1];
                            nepMeas = this.mRfChainIndexArray[i] -
                                       this.mRfChainIndexArray[i - 1];
                            // A jump of more than 3 dB is only logged here; it does not change
                            // passState.
                            if (Math.Abs(dacMidVDigitalVal) > 3.0 && nepMeas > 1.0)
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("Power Delta from last ({0})freq > 3 dB", this.mMeasuredMIDVPowerDigital[i] - this.mMeasuredMIDVPowerDigital[i - 1]));
                            }
                            #region Sanity Checks on Ref DAC values
                            dacMidVDigitalVal = RefDacSanity(i);
                            nepMeas = this.mMeasuredMIDVPowerDigital[i];
                            #endregion
                        }

                        base.GraphingService.AddPointToCurve(nomVDigitalGraphObj, curveObj, tempFreq_MHz, mMeasuredMIDVPowerDigital[i], passState);
                        // An abort breaks out before progress is counted for this point.
                        if (AbortRequested)
                            break;

                        IncrementProgress();
                        prevTempFreq_MHz = tempFreq_MHz;
                    }
                    catch (Exception ex)
                    {
                        this.Status = PrimaryOutcome.Failed;
                        this.mPassStatus = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, ex.Message);
                    }
                }
            }

            #region Setup Back to NON-Digital State, etc
            // Undoes the IQ DC bias setup made before the loop.
            MxgUtilities.iqDcBiasCleanup(this.mDut, true);
            #endregion
            return this.mPassStatus;
        }

        /// <summary>
        /// Check Ref DAC values against previous to see if there were any big jumps indicating a problem
        /// </summary>
        /// <param name="i"></param>
        /// <returns></returns>
        private double RefDacSanity(int i)
        {
            double estimatedPower;
            // Estimates the power at index i from the previous analog power plus 1 dB per 800 DAC
            // counts of change. Example: previous 3.000 dBm and a DAC rise of 1600 give 3.000 +
            // 2.000 = 5.000 dBm. It needs i of at least 1 and reads the analog arrays even when
            // the digital pass calls it.
            double diffPrevDacVal = this.mAlcRefDacMIDVAnalogArray[i] - this.mAlcRefDacMIDVAnalogArray[i - 1];
            if (diffPrevDacVal == 0)
                estimatedPower = this.mMeasuredMIDVPowerAnalog[i - 1];
            else
                estimatedPower = this.mMeasuredMIDVPowerAnalog[i - 1] + (diffPrevDacVal / 800.00);  //approx outvar as func of refdac

            return estimatedPower;
        }

        public virtual bool FillAttenFlatCorrArray(List<double> attenuatorStep, int attenValue, string arrayName, bool enableDigitalMode, IXYCurveProperties curve, IXYGraphProperties graph)
        {
            #region Declar & Init
            double freqVal = 0;
            double prevFreqval = 0;
            // Correction window in dB: 0 to 12 on RF and -3 to +3 on MW.
            double powerHiValue = this.mDut.IsuWave ? 3 : 12;  //MW specifies +-3dB Flatness                                      
            double powerLoValue = this.mDut.IsuWave ? -3 : 0; ;  //MW specifies +-3dB Flatness
            double measPower = 0;
            double calcTempVal = 0;
            string tempString = "";

            string attenMsg;

            bool passState = true;
            #endregion

            // The first chain index entry, in MHz; the loop sets each frequency before measuring.
            this.mDut.Frequency_MHz = this.mRfChainIndexArray[0] / 1000.00;
            // Sets the attenuator under test. The amplitude below is 2 dBm minus attenValue: 2 dBm
            // for 0 dB and -3 dBm for 5 dB.
            this.mDut.SetAtten(attenValue);

            attenMsg = attenValue + " dB";
            this.mPowerSensor.TriggerMode = "FreeRun";
            this.mDut.Amplitude_dBm = (2 - attenValue);
            this.mDut.WriteDevice("POW:ATT:AUTO OFF");

            //Set Attenuator on
            if (!this.mDut.IsuWave)
                this.mDut.WriteDevice("POW:ATT:BYPASS OFF");
            // Bypass is turned off on RF so the attenuator is in the path; attenControl then
            // applies attenValue at each frequency.
            this.mDut.WriteDevice("POW:ATT 0");

            if (this.mDut.IsDigital)
                this.mDut.WriteDevice("SOUR:DM:STATE OFF");

            tempString = "\nIdx\tFreq(MHz)\tAtten(dB)\tMeas Pwr(dBm)\tRef (dBm)\tAtten Step(dB)\tRef DAC";
            //Report start
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempString);

            // This loop has no try/catch, so an instrument exception leaves the pass and UserRun.
            for (int i = 0; i < this.mFreqIndexCount; i++)
            {
                freqVal = this.mRfChainIndexArray[i] / 1000.00;
                // Repeated frequencies copy the previous correction, as in the other passes.
                if (freqVal == prevFreqval)
                {
                    attenuatorStep[i] = attenuatorStep[i - 1];
                    continue;
                }
                if (freqVal <= this.mMaxFreq_MHz && freqVal >= MINRFCALFREQMHZ)
                {
                    #region Configure Instruments for Measurement
                    this.mDut.Frequency_MHz = freqVal;
                    this.mPowerSensor.Frequency_MHz = freqVal;
                    // Uses the same reference DAC value as the nominal pass at this index.
                    this.mAlcRefDacSettingObj.ApplySetting(this.mAlcRefDacMIDVAnalogArray[i]);
                    MxgUtilities.SetTCDac(this.mDut, i, attenValue);
                    MxgUtilities.attenControl(this.mDut, attenValue);
                    this.mDut.OperationComplete();

                    // Unleveled is logged and fails the run, but unlike the nominal pass no
                    // exception is thrown and the point is still measured.
                    if (mDut.unleveled)
                    {
                        this.Status = PrimaryOutcome.Failed;
                        this.mPassStatus = false;
                        tempString = "Ind #:" + i + "Freq: " + freqVal + " MHz --> ALC Unleveled";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempString);                        
                        passState = false;
                    }
                    #endregion

                    // Extra 100 ms of settling when the step from the last measured frequency is 1
                    // MHz or less.
                    if ((freqVal - prevFreqval) <= 1.00)
                        MiscUtils.sleep(100);

                    #region Execute meas
                    measPower = this.mPMMeasObj.MakeMeas(freqVal);
                    // Correction = reference - (measured + attenValue). Example at 5 dB: a
                    // reference of 3.000 dBm and a measured -2.200 dBm give 3.000 - 2.800 = 0.200
                    // dB.
                    calcTempVal = measPower + attenValue;

                    // read power meter
                    attenuatorStep[i] = MiscUtils.pround(this.mMeasuredMIDVPowerAnalog[i] - calcTempVal, -3);

                    // The window is checked only above MINRFCALFREQMHZ, so a point exactly at that
                    // frequency is stored without a check.
                    if (freqVal > MINRFCALFREQMHZ && (attenuatorStep[i] < powerLoValue || attenuatorStep[i] > powerHiValue))
                    {
                        this.Status = PrimaryOutcome.Failed;
                        this.mPassStatus = false;
                        tempString = attenMsg + " attenuator step correction " + attenuatorStep[i] +
                                        " dB at " + freqVal + " MHz is out of bounds --> FAIL";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, tempString);                        
                        passState = false;
                    }
                    else
                    {
                        calcTempVal = this.mRfChainIndexArray[i] / 1000.00;
                        tempString = i.ToString() + "\t" +
                                     calcTempVal.ToString("F3") + " MHz\t" +
                                     attenValue.ToString()+" dB\t\t"+
                                     measPower.ToString("F3") + " dBm\t" +
                                     this.mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t" +
                                     attenuatorStep[i].ToString("F3") + "dB\t\t" +
                                     this.mAlcRefDacMIDVAnalogArray[i].ToString();
                        // Passing rows are logged at Debug verbosity only.
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Debug, tempString);                        
                        passState = true;
                    }
                    GraphingService.AddPointToCurve(graph, curve, freqVal, attenuatorStep[i], passState);
                    // Stores the correction under the named array as a frequency-indexed result,
                    // with the unit string DB.
                    UpdateFrequencyIndexedResult(arrayName, freqVal, attenuatorStep[i], "DB");
                    #endregion

                    // An abort breaks out before progress is counted for this point.
                    if (this.AbortRequested)
                    {
                        break;
                    }

                    IncrementProgress();
                    prevFreqval = freqVal;

                    if (this.Status == PrimaryOutcome.Failed
                        && this.ReturnImmediatelyUponFailure == true)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Return Immediately Upon Failure Flag is set.  Test will now abort!");
                        break;  //exit loop and stop cal
                    }
                }
            }
            // This returns the shared mPassStatus, which every pass clears on a failure.
            return this.mPassStatus;
        }

        #region Create Graph and Curve
        /// <summary>
        /// Constructor for calibration graphs
        /// </summary>
        /// <param name="title">Graph title</param>
        /// <param name="label">Y label</param>
        /// <param name="calStartFreq_MHz">graph Min Frequency</param>
        /// <param name="calStopFreq_MHz">graph Max Frequency</param>
        /// <param name="graph">XYGraphProperties</param>
        protected void CreateGraph(string title, string label, double calStartFreq_MHz, double calStopFreq_MHz, out IXYGraphProperties graph)
        {
            // Gets a fresh graph from GraphingService with frequency on the X axis between the
            // given bounds and an autoscaled Y axis; callers then add curves with
            // PlotCurveOnGraph.
            graph = GraphingService.GetGraphProperties();
            graph.Name = title;
            graph.Title = title;
            graph.YAxisLabel = label;
            graph.XAxisLabel = "Frequency (MHz)";
            graph.XAxisMin = calStartFreq_MHz;
            graph.XAxisMax = calStopFreq_MHz;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = true;
            graph.SymbolTypeAutoMode = true;
            graph.LedgendPosition = LedgendPosition.BottomRight;
            graph.FirstAutoSymbol = SymbolType.X;
        }


        /// <summary>
        /// Creates curve for graph/s shown
        /// </summary>
        /// <param name="curveName">Curve Label</param>
        /// <returns></returns>
        protected IXYCurveProperties CreateCurve(string curveName)
        {
            // Gets a curve with X symbols and its limit-violation color set to red; callers add
            // points with AddPointToCurve.
            IXYCurveProperties curve = GraphingService.GetCurveProperties();
            curve.YDataLimitViolationColor = Color.Red;
            curve.Label = curveName;
            curve.SymbolType = SymbolType.X;

            return curve;
        }
        #endregion

    }
}
