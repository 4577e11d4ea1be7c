/*
 * Sweeps an ALC reference DAC on the device under test over a range of frequencies. At each
 * frequency it either steps one chosen ALC DAC or runs one of several measurement modes. It reads
 * ABUS monitor points, plots curves and writes the results as CSV files in the working directory.
 * UserSetup builds the DAC and ABUS handles, picking microwave or RF latch names from
 * mDut.IsuWave, and loads the calibration arrays; UserRun depends on all of these. UserRun calls
 * FindEvalDac first, which both picks the DAC and sets mAlcClosed, then opens or closes the ALC
 * loop and either hands off to RunDetVPower or RunModI or runs its own frequency loop. Readings
 * collect in mSlopeCsvTable and mPowerCsvTable as lists of string columns, which the store and Run
 * methods write out row by row, while StoreProperties2File and SetPropertiesFromFile save and
 * reload the sweep settings as key,value lines.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// This will take a number of measurements on ALC Dacs and store them to csv files
    /// </summary>
    [
    CalTestAlgorithmAttribute(901, "ALC Eval using Abus")
    ]
    [DesignerCategory("Code")]
    internal class ALCEval : MxgAdjustmentBase
    {
        #region Enums
        /// <summary>
        /// Selects what UserRun does. BULKR through MOD_LIN each name a DAC that is stepped from
        /// EvalDacStart to EvalDacStop. ALC_LINEARITY and OPENLOOP_LINEARITY sweep only the
        /// reference DAC, with the loop closed or open. DETVOLTS reads the detector at three
        /// reference settings, while DETVPOWER and MODI run their own methods. The member names are
        /// written and read back as text by the properties file methods, so renaming a member
        /// changes that file format.
        /// </summary>
        public enum EvalDACName 
        {
            BULKR, 
            DET_OFFSET, 
            LOG_BKPT,
            MOD_OFFSET,
            MOD_BIAS,
            PREDIST_HIGH,
            PREDIST_LOW1,
            PREDIST_LOW2,
            MOD_LIN,
            ALC_LINEARITY,
            OPENLOOP_LINEARITY,
            DETVOLTS,
            DETVPOWER,
            MODI
        }

        #endregion

        #region "Private Properties"
        /// <summary>
        /// Boundary frequency in MHz. On a microwave unit, FindEvalDac and SetupALCDacs use the MW
        /// modulator DACs at or above it and the RF ones below it, so a frequency of exactly 3200.0
        /// MHz picks the MW DAC.
        /// </summary>
        private const double HIGHBANDMHZ = 3200.0;
        /// <summary>
        /// Fetched lazily by the ConfigurationService property; its WorkingDirectory is the folder
        /// that every CSV result file is written to.
        /// </summary>
        private IConfigurationService mConfigurationService;             //to store the path of the working directory
        /// <summary>
        /// Placed at the front of every output file name, so runs with different names do not
        /// overwrite each other's CSV files.
        /// </summary>
        private string mRunName = "";
        /// <summary>
        /// The frequency bounds are inclusive: with 500, 6000 and step 500, the loops visit 500,
        /// 1000, ..., 6000, which is twelve frequencies.
        /// </summary>
        private double mStartFreqMhz = 500.0;
        private double mStopFreqMhz = 6000;
        private double mFreqStepMhz = 500.0;
        /// <summary>
        /// With 1000 to 3000 in steps of 100 there are 21 eval DAC values. In DETVPOWER mode the
        /// same numbers are negated into detector targets from -1000 to -3000.
        /// </summary>
        private double mEvalDacStart = 1000.0;
        private double mEvalDacStop = 3000.0;
        private double mEvalDacStep = 100.0;
        /// <summary>
        /// With 10000 to 60000 in steps of 200 each curve has 251 ref DAC settings, both ends
        /// included.
        /// </summary>
        private double mRefDacStart = 10000.0;
        private double mRefDacStop = 60000.0;
        private double mRefDacStep = 200.0;
        private EvalDACName mEvalDac = EvalDACName.BULKR;
        /// <summary>
        /// Set by FindEvalDac as a side effect, then read by UserRun to choose closed-loop or
        /// open-loop ALC. PREDIST_HIGH leaves it at its previous value, which is false on a new
        /// instance.
        /// </summary>
        private bool mAlcClosed = false;
        /// <summary>
        /// NaN means leave that DAC as it is: SetupALCDacs writes only values that are not NaN. In
        /// .NET, NaN.CompareTo(NaN) returns 0 and any other value compared with NaN returns 1, so
        /// the CompareTo(Double.NaN) != 0 tests in this class mean "is not NaN".
        /// </summary>
        private double mBulkrValue = double.NaN;
        private double mDetOffsValue = double.NaN;
        private double mLogBkptValue = double.NaN;
        private double mModOffValue = double.NaN;
        private double mModBiasValue = double.NaN;
        private double mPredisHighValue = double.NaN;
        private double mPredisLow1Value = double.NaN;
        private double mPredisLow2Value = double.NaN;
        private double mLinDacValue = double.NaN;
        private double mIntBwCtl = double.NaN;
        private double mModDrvCtl = double.NaN;
        private DacSetting RefDac;         //Ref Dac
        private DacSetting BulkrDac;
        private DacSetting DetOffsetDac;
        private DacSetting PreDistDacLow1;
        private DacSetting PreDistDacLow2;
        private DacSetting PreDistDacHigh;
        private DacSetting LinDac;
        private DacSetting ModOffsetDac;
        private DacSetting ModBiasDac;
        /// <summary>
        /// MWLinDac, MWModOffsetDac and MWModBiasDac are assigned only in the microwave branch of
        /// UserSetup and stay null otherwise. Every use of them is guarded by mDut.IsuWave, and any
        /// new use needs the same guard.
        /// </summary>
        private DacSetting MWLinDac;
        private DacSetting MWModOffsetDac;
        private DacSetting MWModBiasDac;
        private DacSetting PowerLimitDac;
        private DacSetting BandSel;
        private DacSetting IntBwCtl;
        private DacSetting ModDrvCtl;
        private DacSetting LogBkptDac;
        /// <summary>
        /// Fixed path shared by StoreProperties2File and SetPropertiesFromFile; the measurement CSV
        /// files go to the working directory instead.
        /// </summary>
        private String mFilename = @"C:\alcEval.csv";
        /// <summary>
        /// Each inner list is one curve or column: element 0 is its label and the rest are readings
        /// in sweep order. The store methods write element k of every list on line k, so each list
        /// becomes one CSV column.
        /// </summary>
        private List<List<String>> mSlopeCsvTable = new List<List<string>>();
        /// <summary>
        /// The layout depends on the mode. DAC sweeps hold one raw-reading list per curve; DETVOLTS
        /// holds four columns; MODI holds RefDacCsv followed by power, ModI and drive lists;
        /// DETVPOWER holds a header row plus one row per frequency. RunModI and RunDetVPower index
        /// it from zero, so it must be empty when they start.
        /// </summary>
        private List<List<String>> mPowerCsvTable = new List<List<string>>();
        /// <summary>
        /// ABUS monitor points read with MakeMeas: the ALC loop integrator for power readings, the
        /// detector, the modulator current and the modulator drive.
        /// </summary>
        private AbusMeas mALCIntAbus;
        private AbusMeas mDetVAbus;
        private AbusMeas mModIAbus;
        private AbusMeas mModDriveAbus;
        /// <summary>
        /// Calibration arrays loaded in UserSetup. mRFChainIndex is searched for the frequency, and
        /// the index it yields is used directly into mDigMidVRefDac and m0dbAtten, so the arrays
        /// must line up entry by entry.
        /// </summary>
        private List<double> mDigMidVRefDac;
        private List<double> mRFChainIndex;
        private List<double> m0dbAtten;
        #endregion



        #region Constructors
        /// <summary>
        /// Designer constructor; it only passes the container on to the base class.
        /// </summary>
        public ALCEval(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Default constructor
        /// </summary>
        public ALCEval()
        {
           
        }
        #endregion
        #region "User Properties"
        #region Algorithm Properties
        /// <summary>
        /// Resolved with GetService on first use and cached in mConfigurationService, so later
        /// calls skip the lookup; a null result is looked up again on the next call.
        /// </summary>
        public IConfigurationService ConfigurationService
        {
            get
            {
                if (mConfigurationService == null)
                {
                    mConfigurationService = (IConfigurationService)GetService(typeof(IConfigurationService));
                }
                return mConfigurationService;
            }
        }

        /// <summary>
        /// For example, "Run1" with BULKR at 500 MHz gives files named Run1SlopeBULKR500MHz.csv and
        /// Run1RawDataBULKR500MHz.csv.
        /// </summary>
        [Category("File Name"), Browsable(true), Description("Unique file name specifier i.e. KimsFifthALCTweak")]
        public string RunName
        {
            get { return mRunName; }
            set { mRunName = value; }
        }



        /// <summary>
        /// Frequencies are given to mDut.Frequency_MHz as they are; only the calibration table
        /// search multiplies them by 1e3.
        /// </summary>
        [Category("Frequency Settings"), Browsable(true)]
        public double StartFreqMhz
        {
            get { return mStartFreqMhz; }
            set { mStartFreqMhz = value; }
        }

        [Category("Frequency Settings"), Browsable(true)]
        public double StopFreqMhz
        {
            get { return mStopFreqMhz; }
            set { mStopFreqMhz = value; }
        }

        /// <summary>
        /// Must be positive: a zero or negative step never lets a frequency loop get past
        /// StopFreqMhz.
        /// </summary>
        [Category("Frequency Settings"), Browsable(true)]
        public double FreqStepMhz 
        {
            get { return mFreqStepMhz; }
            set { mFreqStepMhz = value; }
        }


        /// <summary>
        /// In the DAC sweep modes these are counts applied to the chosen DAC. In DETVPOWER they are
        /// negated and used as detector targets, which the file headers label as Det uVolts.
        /// </summary>
        [Category("EVAL DAC Settings"), Browsable(true) ]
        public double EvalDacStart
        {
            get { return mEvalDacStart; }
            set { mEvalDacStart = value; }
        }

        [Category("EVAL DAC Settings"), Browsable(true)]
        public double EvalDacStop 
        {
            get { return mEvalDacStop; }
            set { mEvalDacStop = value; }
        }

        /// <summary>
        /// Must be positive for the eval DAC and detector target loops to end.
        /// </summary>
        [Category("EVAL DAC Settings"), Browsable(true)]
        public double EvalDacStep 
        {
            get { return mEvalDacStep; }
            set { mEvalDacStep = value; }
        }


        /// <summary>
        /// Ref DAC range for every sweep. It also sets the X axis range of each graph and is the
        /// basis for the row labels that storeTable computes.
        /// </summary>
        [Category("REF DAC Settings"), Browsable(true)]
        public double RefDacStart 
        {
            get { return mRefDacStart; }
            set { mRefDacStart = value; }
        }

        [Category("REF DAC Settings"), Browsable(true)]
        public double RefDacStop 
        {
            get { return mRefDacStop; }
            set { mRefDacStop = value; }
        }

        /// <summary>
        /// Must be positive for the ref DAC loops to end.
        /// </summary>
        [Category("REF DAC Settings"), Browsable(true)]
        public double RefDacStep 
        {
            get { return mRefDacStep; }
            set { mRefDacStep = value; }
        }

        /// <summary>
        /// Can also be set at run time from the DacName text in the properties file by
        /// SetPropertiesFromFile.
        /// </summary>
        [Category("EVAL DAC Settings"), Browsable(true), Description("Select which DAC to Evaluate")]
        public EvalDACName EvalDac
        {
            get { return mEvalDac; }
            set { mEvalDac = value; }
        }

        /// <summary>
        /// SetupALCDacs applies this value at each frequency unless BULKR itself is the DAC under
        /// evaluation; the same rule holds for the other DAC values below.
        /// </summary>
        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double BulkrValue
        {
            get { return mBulkrValue; }
            set { mBulkrValue = value; }
        }

        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double DetOffsValue
        {
            get { return mDetOffsValue; }
            set { mDetOffsValue = value; }
        }
        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double LogBkptValue
        {
            get { return mLogBkptValue; }
            set { mLogBkptValue = value; }
        }

        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double ModOffValue
        {
            get { return mModOffValue; }
            set { mModOffValue = value; }
        }

        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double ModBiasValue
        {
            get { return mModBiasValue; }
            set { mModBiasValue = value; }
        }


        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double PredisHighValue
        {
            get { return mPredisHighValue; }
            set { mPredisHighValue = value; }
        }

        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double PredisLow1Value
        {
            get { return mPredisLow1Value; }
            set { mPredisLow1Value = value; }
        }

        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double PredisLow2Value
        {
            get { return mPredisLow2Value; }
            set { mPredisLow2Value = value; }
        }

        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double LinDacValue
        {
            get { return mLinDacValue; }
            set { mLinDacValue = value; }
        }

        /// <summary>
        /// The two latch values are applied whatever EvalDac is, and neither is written to or read
        /// from the properties file.
        /// </summary>
        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double IntBWCtlLatchValue
        {
            get { return mIntBwCtl; }
            set { mIntBwCtl = value; }
        }

        [Category("Other DAC Settings"), Browsable(true), Description("Leave as NaN to Let FW set this Dac")]
        public double ModDrvCtlLatchValue
        {
            get { return mModDrvCtl; }
            set { mModDrvCtl = value; }
        }


        #endregion

        #endregion

        #region "User Methods"

        /// <summary>
        /// Builds the handles that UserRun needs. The bulk R, detector offset and ref DAC latch
        /// names start with "MW:" on a microwave unit and with "RF:" otherwise, and the three MW
        /// modulator DACs exist only in the microwave case. The other handles use fixed names.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            if (mDut.IsuWave)
            {
                //define the DACS for uWave mode
                BulkrDac = new DacSetting(mDut, "MW: ALC_BULK_R_DAC", 2048, 0, 4095, 1);
                DetOffsetDac = new DacSetting(mDut, "MW: DET_OFFSET_DAC", 2048, 0, 4095, 1);
                MWLinDac = new DacSetting(mDut, "MW: ALC_MOD_LIN_DAC", 2048, 0, 4095, 1);
                MWModBiasDac = new DacSetting(mDut, "MW: ALC_MODGAIN", 128, 0, 256, 1);
                MWModOffsetDac = new DacSetting(mDut, "MW: ALC_MOD_OFFSET_DAC", 2048, 0, 4095, 1);
                RefDac = new DacSetting(mDut, "MW: ALC_LVL_DAC", 32000, 0, 65535, 1);
            }
            else
            {
                //define the DACS for non-uWave mode
                BulkrDac = new DacSetting(mDut, "RF: ALC_BULK_R_DAC", 2048, 0, 4095, 1);
                DetOffsetDac = new DacSetting(mDut, "RF: ALC_DETECTOR_OFFSET_DAC", 2048, 0, 4095, 1);
                RefDac = new DacSetting(mDut, "RF: ALC_REF_DAC", 32000, 0, 65535, 1);
            }

            LogBkptDac = new DacSetting(mDut, "MW: LOG_BREAKPT_DAC", 2048, 0, 4095, 1);
            PreDistDacLow1 = new DacSetting(mDut, "RF: ALC_PREDISTORT_LOW1_DAC", 2048, 0, 4095, 1);
            PreDistDacLow2 = new DacSetting(mDut, "RF: ALC_PREDISTORT_LOW2_DAC", 2048, 0, 4095, 1);
            PreDistDacHigh = new DacSetting(mDut, "RF: ALC_PREDISTORT_HIGH_DAC", 2048, 0, 4095, 1);
            LinDac = new DacSetting(mDut, "RF: ALC_MOD_LIN_DAC", 2048, 0, 4095, 1);
            ModBiasDac = new DacSetting(mDut, "RF: ALC_MOD_GAIN_DAC", 2048, 0, 4095, 1);
            ModOffsetDac = new DacSetting(mDut, "RF: ALC_MOD_OFFSET_DAC", 2048, 0, 4095, 1);
            PowerLimitDac = new DacSetting(mDut, "RF: ALC_POWER_LIMIT_DAC", 4095, 0, 4095, 1); // Don't restrict the power
            mALCIntAbus = new AbusMeas(mDut, "RF: ALC_LOOP_INT", 0.0, 0, 1, 200);
            mDetVAbus = new AbusMeas(mDut, "RF: ALC_DET", 0.0, 0, 1, 1000);
            mModIAbus = new AbusMeas(mDut, "RF: ALC_MOD_I", 0.0, 0, 1, 200);
            mModDriveAbus = new AbusMeas(mDut, "RF: ALC_MOD_DRIVE", 0.0, 0, 1, 200);
            BandSel = new DacSetting(mDut, "RF: RF_BAND_SEL", 0, 0, 15, 1);
            IntBwCtl = new DacSetting(mDut, "RF: ALC_INT_BW_CTL", 0, 0, 255, 1);
            ModDrvCtl = new DacSetting(mDut, "RF: ALC_MOD_DRV_CTL", 0, 0, 255, 1);
            
            if (mEvalDac == EvalDACName.DETVOLTS)
            {
                m0dbAtten = mDut.GetCalArray("RF: ATTEN 0DB");
            }
            // Loaded in every mode; DETVOLTS and DETVPOWER index both arrays by the chain index
            // found for each frequency.
            mRFChainIndex = mDut.GetCalArray("RF: RF CHAIN INDEX");
            mDigMidVRefDac = mDut.GetCalArray("RF: ALC REF DAC MIDV DIGITAL");
            
            // No method in this class assigns Status after this point, so UserRun returns this
            // value.
            Status = PrimaryOutcome.Fail;
            mDut.RFState = true;
        }

        /// <summary>
        /// Only defers to the base cleanup; the DAC settings left by the sweep are not restored
        /// here.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Writes the sweep settings to mFilename as key,value lines. SetLength(0) after
        /// OpenOrCreate drops any older, longer content. The other-DAC values are written only when
        /// they are not NaN, so reading the file back leaves those properties unchanged. The keys
        /// must match those that SetPropertiesFromFile tests.
        /// </summary>
        public void StoreProperties2File()
        {
            FileStream fs = new FileStream(mFilename, FileMode.OpenOrCreate);
            fs.SetLength(0);
            fs.Position = 0;
            StreamWriter sWriter = new StreamWriter(fs);
            sWriter.WriteLine(@"StepFreqMHz," + FreqStepMhz.ToString());
            sWriter.WriteLine(@"StartFreqMHz," + StartFreqMhz.ToString());
            sWriter.WriteLine(@"StopFreqMHz," + StopFreqMhz.ToString());
            sWriter.WriteLine(@"RefDacStart," + RefDacStart.ToString());
            sWriter.WriteLine(@"RefDacStop," + RefDacStop.ToString());
            sWriter.WriteLine(@"RefDacStep," + RefDacStep.ToString());
            sWriter.WriteLine(@"FileName," + RunName);
            sWriter.WriteLine(@"EvalStart," + EvalDacStart.ToString());
            sWriter.WriteLine(@"EvalStop," + EvalDacStop.ToString());
            sWriter.WriteLine(@"EvalStep," + EvalDacStep.ToString());
            // Writes the enum member name, for example MOD_LIN, which SetPropertiesFromFile maps
            // back to the enum.
            sWriter.WriteLine(@"DacName," + EvalDac.ToString());
            if(BulkrValue.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"BULKR," + BulkrValue.ToString());
            if (DetOffsValue.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"DetOffsValue," + DetOffsValue.ToString());
            if (LogBkptValue.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"LogBkptValue," + LogBkptValue.ToString());
            if (ModOffValue.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"ModOffValue," + ModOffValue.ToString());
            if (ModBiasValue.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"ModBiasValue," + ModBiasValue.ToString());
            if (PredisHighValue.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"PredisHighValue," + PredisHighValue.ToString());
            if (PredisLow1Value.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"PredisLow1Value," + PredisLow1Value.ToString());
            if (PredisLow2Value.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"PredisLow2Value," + PredisLow2Value.ToString());
            if (LinDacValue.CompareTo(Double.NaN) != 0)
                sWriter.WriteLine(@"LinDacValue," + LinDacValue.ToString());
            
            sWriter.Flush();
            sWriter.Close();
        }
        public void SetPropertiesFromFile() 
        {
            string[] fields;
            using StreamReader sr = new StreamReader(mFilename);
            if (sr != null)
            {
	            do
	            {
		            // A line with no comma yields a single field, so a matching key with no value
		            // throws when fields[1] is read.
		            fields = sr.ReadLine().Split(new Char[]{','}) ;
		            if(fields[0] == "StepFreqMHz")
			            FreqStepMhz = Convert.ToDouble(fields[1]);
		            if(fields[0] == "StartFreqMHz")
			            StartFreqMhz = Convert.ToDouble(fields[1]);
		            if(fields[0] == "StopFreqMHz")
			            StopFreqMhz = Convert.ToDouble(fields[1]);
		            if(fields[0] == "RefDacStart")
			            RefDacStart = Convert.ToDouble(fields[1]);
		            if(fields[0] == "RefDacStop")
			            RefDacStop = Convert.ToDouble(fields[1]);
		            if(fields[0] == "RefDacStep")
			            RefDacStep = Convert.ToDouble(fields[1]);
		            if(fields[0] == "FileName")
			            RunName = fields[1];
		            if(fields[0] == "EvalStart")
			            EvalDacStart = Convert.ToDouble(fields[1]);
		            if(fields[0] == "EvalStop")
			            EvalDacStop = Convert.ToDouble(fields[1]);
		            if(fields[0] == "EvalStep")
			            EvalDacStep = Convert.ToDouble(fields[1]);
		            if(fields[0] == "BULKR")
			            BulkrValue = Convert.ToDouble(fields[1]);
		            if(fields[0] == "DetOffsValue")
			            DetOffsValue = Convert.ToDouble(fields[1]);
		            if(fields[0] == "LogBkptValue")
			            LogBkptValue  = Convert.ToDouble(fields[1]);
		            if(fields[0] == "ModOffValue")
			            ModOffValue = Convert.ToDouble(fields[1]);
		            if(fields[0] == "ModBiasValue")
			            ModBiasValue = Convert.ToDouble(fields[1]);
		            if(fields[0] == "PredisHighValue")
			            PredisHighValue = Convert.ToDouble(fields[1]);
		            if(fields[0] == "PredisLow1Value")
			            PredisLow1Value = Convert.ToDouble(fields[1]);
		            if(fields[0] == "PredisLow2Value")
			            PredisLow2Value = Convert.ToDouble(fields[1]);
		            if(fields[0] == "LinDacValue")
			            LinDacValue = Convert.ToDouble(fields[1]);
		            if(fields[0] == "DacName")
		            {
			            // LIN_DAC is also accepted as a name for MOD_LIN. Any unrecognised name
			            // becomes OPENLOOP_LINEARITY.
			            if(fields[1] == "BULKR")
				            EvalDac = EvalDACName.BULKR;
			            else if(fields[1] == "DET_OFFSET")
				            EvalDac = EvalDACName.DET_OFFSET;
			            else if(fields[1] == "LOG_BKPT")
				            EvalDac = EvalDACName.LOG_BKPT;
			            else if(fields[1] == "MOD_OFFSET")
				            EvalDac = EvalDACName.MOD_OFFSET;
			            else if(fields[1] == "MOD_BIAS")
				            EvalDac = EvalDACName.MOD_BIAS;
			            else if(fields[1] == "PREDIST_HIGH")
				            EvalDac = EvalDACName.PREDIST_HIGH;
			            else if(fields[1] == "PREDIST_LOW1")
				            EvalDac = EvalDACName.PREDIST_LOW1;
			            else if(fields[1] == "PREDIST_LOW2")
				            EvalDac = EvalDACName.PREDIST_LOW2;
			            else if(fields[1] == "LIN_DAC" || fields[1] == "MOD_LIN")
				            EvalDac = EvalDACName.MOD_LIN;
						else if (fields[1] == "ALC_LINEARITY")
							EvalDac = EvalDACName.ALC_LINEARITY;	
			            else if(fields[1] == "DETVOLTS")
				            EvalDac = EvalDACName.DETVOLTS;
			            else if(fields[1] == "DETVPOWER")
				            EvalDac = EvalDACName.DETVPOWER;
			            else if(fields[1] == "MODI")
				            EvalDac = EvalDACName.MODI;
			            else
				            EvalDac = EvalDACName.OPENLOOP_LINEARITY;
		            }
	            } while (sr.EndOfStream != true);
	            sr.Close();
            }
        }

        /// <summary>
        /// FindEvalDac must run first because it sets mAlcClosed, which the next block reads.
        /// DETVPOWER and MODI hand off completely. The other modes loop over frequency here, apply
        /// the fixed DACs, and then either take three DETVOLTS readings or sweep the eval and ref
        /// DACs. They write files either per frequency or once at the end.
        /// </summary>
        public override PrimaryOutcome UserRun(Object[] vars)
        {

            DacSetting EvalDacSetting = FindEvalDac(StartFreqMhz);
            double Meas;
            double MeasPrev;
            IXYGraphProperties graph;
            IXYCurveProperties curve;
            List<string> slopeCsvRow, powerCsvRow; 
            List<String> DetVCsvRefDac = new List<string>();
            List<String> DetVCsvLowV = new List<string>();
            List<String> DetVCsvHiV = new List<string>();
            List<String> DetVCsvFreq = new List<string>();
            int i = 0;
            int j = 0;

            // The closed-loop case only clears AlcOpen; the open-loop case first turns power
            // search mode off and then opens the loop.
            if (mAlcClosed)
                mDut.AlcOpen = false;
            else
            {
                mDut.PowerSearchMode(false);
                mDut.AlcOpen = true;
            }

            if (mEvalDac == EvalDACName.DETVPOWER)
                RunDetVPower();
            else if (mEvalDac == EvalDACName.MODI)
                RunModI();
            else 
            {
                // Log header only; the linearity modes have no eval DAC column.
                if (mEvalDac == EvalDACName.ALC_LINEARITY || mEvalDac == EvalDACName.OPENLOOP_LINEARITY)
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, string.Format("Freq (MHz) , Ref Dac, Power", EvalDac.ToString()));
                else if (mEvalDac == EvalDACName.DETVOLTS)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, string.Format("Freq (MHz) , Low DetV, Mid DetV, Hi DetV", EvalDac.ToString()));
                    // Each of these lists starts with its header, so after the loop each holds one
                    // header plus one entry per frequency.
                    DetVCsvRefDac.Add(@"MidV RefDac,MidV DetV,MidV ModI");
                    DetVCsvFreq.Add("Freq (MHz)");
                    DetVCsvLowV.Add("LowVRefDac,LowV DetV, LowV ModI");
                    DetVCsvHiV.Add("HiVRefDac,HiV DetV, HiV ModI");
                } 
                else
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, string.Format("Freq (MHz) , {0} Dac , Ref Dac, Power", EvalDac.ToString()));
        

                // At each frequency the code sets 10 dBm, speeds up the ALC and calls the MeasFreq
                // hook. It then picks the eval DAC again, because on a microwave unit it changes
                // at HIGHBANDMHZ, and applies the fixed DAC values for that band.
                for (double Freq_Mhz = StartFreqMhz; Freq_Mhz <= StopFreqMhz; Freq_Mhz += FreqStepMhz)
                {
                    mDut.Frequency_MHz = Freq_Mhz;
                    mDut.Amplitude_dBm = 10;
                    mDut.SetALCSpeedUp(true);
                   
                    MeasFreq(Freq_Mhz); 
                    
                    EvalDacSetting = FindEvalDac(Freq_Mhz);
                    SetupALCDacs(Freq_Mhz);

                    CreateGraph(Freq_Mhz, out graph);
                    // The linearity modes keep their rows across frequencies, one row per
                    // frequency, and write them once after the loop; the other modes start fresh
                    // tables at each frequency. DETVOLTS adds nothing to these tables inside the
                    // loop, so they are empty when the four DetV lists are added afterwards.
                    if (mEvalDac != EvalDACName.ALC_LINEARITY && mEvalDac != EvalDACName.OPENLOOP_LINEARITY)
                    {
                        mSlopeCsvTable.Clear();
                        mPowerCsvTable.Clear();
                    }

                    i = 0;

                    if (mEvalDac == EvalDACName.DETVOLTS)
                    {
                        // The cal tables are indexed in kHz, hence Freq_Mhz * 1e3. chainIndex picks the
                        // lower-bound entry for this frequency.
                        int chainIndex = MiscUtils.findIndexLowerBound(mRFChainIndex, Freq_Mhz * 1e3);
                        double VRefCenter = mDigMidVRefDac[chainIndex];
                        // m0dbAtten is only loaded in UserSetup when EvalDac is DETVOLTS, and this
                        // branch runs only in that mode. With m0dbAtten[chainIndex] = 2.0 the offset is
                        // 800 * 1.0 = 800 counts each side of VRefCenter.
                        double DetVDelta = 800.0 * (m0dbAtten[chainIndex] / 2.0);
                        DetVCsvFreq.Add(Freq_Mhz.ToString());
	                    //Region in the middle
	                    RefDac.ApplySetting(VRefCenter);
                        MiscUtils.sleep(10);
	                    Meas = mDetVAbus.MakeMeas()/5.0;
                        double ModI_mA =  mModIAbus.MakeMeas() / 50.0;
	                    DetVCsvRefDac.Add(VRefCenter.ToString() + "," + Meas.ToString() + "," + ModI_mA.ToString());
                         
	                    //Region above target
	                    RefDac.ApplySetting(VRefCenter + DetVDelta);
                        MiscUtils.sleep(10);
	                    double HiDetV = mDetVAbus.MakeMeas() / 5.0;
                        double HiModI_mA =  mModIAbus.MakeMeas() / 50.0;
	                    DetVCsvHiV.Add((VRefCenter + DetVDelta).ToString() + "," + HiDetV.ToString() + "," + HiModI_mA.ToString()); 

	                    //Region bellow target
	                    RefDac.ApplySetting(VRefCenter - DetVDelta);
                        MiscUtils.sleep(10);
                        double LowDetV = mDetVAbus.MakeMeas() / 5.0;
                        double LowModI_mA =  mModIAbus.MakeMeas() / 50.0;
                        DetVCsvLowV.Add((VRefCenter - DetVDelta).ToString() + "," + LowDetV.ToString() + "," + LowModI_mA.ToString());     

                        // print it to console
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, string.Format("{0}    {1}     {2}       {3}",
                            Freq_Mhz, LowDetV, Meas, HiDetV));
                    }
                    else
                    {
                        // One curve per eval DAC value. The linearity modes break out after the
                        // first pass, so they get one curve per frequency, labelled with that
                        // frequency.
                        for (double EvalDacValue = EvalDacStart; EvalDacValue <= EvalDacStop; EvalDacValue += EvalDacStep)
                        {
		                    curve = GraphingService.GetCurveProperties();
                            curve.Label = EvalDac.ToString();

                            slopeCsvRow = new List<string>();
                            powerCsvRow = new List<string>();

                            if (mEvalDac != EvalDACName.ALC_LINEARITY && mEvalDac != EvalDACName.OPENLOOP_LINEARITY)
                            {
		                        // Only the DAC sweep modes write the eval DAC. In the linearity
		                        // modes EvalDacSetting is null, and this branch keeps it from
		                        // being used.
		                        EvalDacSetting.ApplySetting(EvalDacValue);
                                curve.Label = EvalDac.ToString() + "=" + EvalDacValue.ToString();
                                slopeCsvRow.Add(EvalDac.ToString() + "=" + EvalDacValue.ToString());
                                powerCsvRow.Add(EvalDac.ToString() + "=" + EvalDacValue.ToString());
                            }
                            else
                            {
                                slopeCsvRow.Add(EvalDac.ToString() + " @ " + Freq_Mhz.ToString() + " MHz");
                                powerCsvRow.Add(EvalDac.ToString() + " @ " + Freq_Mhz.ToString() + " MHz");
                            }   

                            GraphingService.PlotCurveOnGraph(graph, curve);

                            curve.SymbolType = Agilent.Gondor.Base.SymbolType.Watson;

                            MeasPrev = double.NaN;
		                    j = 0;
		                    // Every reading goes into the power row, but the first step has no
		                    // previous reading, so the slope row is one entry shorter. With 251
		                    // ref DAC steps the power row holds 252 entries including its label,
		                    // and the slope row holds 251.
		                    for (double RefDacValue = RefDacStart; RefDacValue <= RefDacStop; RefDacValue += RefDacStep)
		                    {
			                    RefDac.ApplySetting(RefDacValue);

                                Meas = MakeTheMeasurement();
                                powerCsvRow.Add(Meas.ToString());

			                    if (RefDacValue != RefDacStart)
				                    {
					                    // The base GetPlotValue returns the current reading, so
					                    // unless a subclass overrides it, the slope row and the
					                    // graph hold raw readings.
					                    double PlotValue = GetPlotValue(Meas, MeasPrev);

					                    GraphingService.AddPointToCurve(graph, curve, RefDacValue, PlotValue);
				                        slopeCsvRow.Add(PlotValue.ToString());

					                    if (mEvalDac == EvalDACName.ALC_LINEARITY || mEvalDac == EvalDACName.OPENLOOP_LINEARITY)
					                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, 
                                            string.Format("{0} , {1} ,{2}", Freq_Mhz, RefDacValue, Meas));
				                    else
					                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.normal, 
                                            string.Format("{0} , {1} , {2} ,{3}", Freq_Mhz, EvalDacValue, RefDacValue, Meas));
						                    j++;
				                    } 
			                    // MeasPrev is reset to NaN at the start of each curve, so a pair
			                    // of consecutive readings never spans two curves.
			                    MeasPrev = Meas;
		                    }
                            i++;
                            mSlopeCsvTable.Add(slopeCsvRow);
                            mPowerCsvTable.Add(powerCsvRow);
                            if (mEvalDac == EvalDACName.ALC_LINEARITY || mEvalDac == EvalDACName.OPENLOOP_LINEARITY)
		                        break;
                        }
                    }

                    // The DAC sweep modes write one slope file and one raw file per frequency,
                    // with the frequency in each file name.
                    if ( (mEvalDac != EvalDACName.DETVOLTS) 
                        && (mEvalDac != EvalDACName.ALC_LINEARITY) && (mEvalDac != EvalDACName.OPENLOOP_LINEARITY))       
                        storeTable(Freq_Mhz);
                }//end of frequency loop

              
                // Four columns in file order: frequency, low, mid and high, each with its header
                // first.
                if (mEvalDac == EvalDACName.DETVOLTS)
                {
                    mPowerCsvTable.Add(DetVCsvFreq);
                    mPowerCsvTable.Add(DetVCsvLowV);
                    mPowerCsvTable.Add(DetVCsvRefDac);
                    mPowerCsvTable.Add(DetVCsvHiV);
                    storeDetVTable();
                }

                // The linearity modes have gathered one row per frequency and write a single pair
                // of files, with 0 in the frequency part of each name.
                if (mEvalDac == EvalDACName.ALC_LINEARITY || mEvalDac == EvalDACName.OPENLOOP_LINEARITY)
                    storeTable(0.0);
            }   
            return Status;
        }


        /// <summary>
        /// Sweeps the ref DAC at each frequency, reading modulator current, power and modulator
        /// drive. It writes two CSV files: Linearity, with one row per ref DAC setting, and
        /// Flatness, with one row per frequency. mPowerCsvTable ends up as RefDacCsv followed by a
        /// Power, ModI and Mod Drive list for each frequency, and both writers depend on that
        /// order.
        /// </summary>
        private void RunModI()
        {
            List<String> ModICsv = new List<String>();
            List<String> ModDriveCsv = new List<String>();


            List<String> FreqCsv = new List<String>();
            List<String> RefDacCsv = new List<String>();

            List<String> PowerCsv;
            double PlotValue;
            
            int freqIndex = 0;

            mDut.Amplitude_dBm = 10.0;

            FreqCsv.Add("Freq (MHz)");
            RefDacCsv.Add("Ref Dac");

            int refindex, k1, i = 0;
            int chainIndex = 0;
            for (double Freq_Mhz = StartFreqMhz; Freq_Mhz <= StopFreqMhz; Freq_Mhz += FreqStepMhz)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, string.Format("** Freq= {0} MHz ***\n", Freq_Mhz));

                chainIndex = MiscUtils.findIndexLowerBound(mRFChainIndex, Freq_Mhz * 1e3);
                FreqCsv.Add(Freq_Mhz.ToString());
                mDut.Frequency_MHz = Freq_Mhz;
                mDut.Amplitude_dBm = 10.0;
                MeasFreq(Freq_Mhz);


                ModICsv = new List<String>();
                PowerCsv = new List<String>();
                ModDriveCsv = new List<String>();
                PowerCsv.Add("Power at " + Freq_Mhz + " MHz");
                ModICsv.Add("Mod I at " + Freq_Mhz + " MHz");
                ModDriveCsv.Add("Mod Drive at " + Freq_Mhz + " MHz");
                refindex = 0;

                for (double RefDacValue = RefDacStart; RefDacValue <= RefDacStop; RefDacValue += RefDacStep)
                {
                    ///Creating RefDac array only once
                    if (Freq_Mhz == StartFreqMhz)
                        RefDacCsv.Add(RefDacValue.ToString());

                    RefDac.ApplySetting(RefDacValue);
                    MiscUtils.sleep(100);

                    // ModI is the ABUS reading divided by 50, so 2.5 becomes 0.05, then rounded by
                    // MiscUtils.pround; power and drive are rounded the same way with their own
                    // arguments.
                    double ModI = MiscUtils.pround(mModIAbus.MakeMeas() / 50.0, -5);

                    PlotValue = MiscUtils.pround(MakeTheMeasurement(), -3);

                    double modDrive = MiscUtils.pround(mModDriveAbus.MakeMeas(), -4);

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, string.Format(" Freq = {0}\t RefDac= {1}\tModIV = {2:f5}\tMod Drive = {3:f5}\t Power = {4}", Freq_Mhz, RefDacValue, ModI, modDrive, PlotValue));
                    PowerCsv.Add(PlotValue.ToString());
                    ModICsv.Add(ModI.ToString());
                    ModDriveCsv.Add((modDrive).ToString());


                    refindex++;

                }
                // Adding RefDacCsv once, before the first frequency's lists, places it at index 0,
                // which the flatness indices below rely on.
                if (Freq_Mhz == StartFreqMhz)
                    mPowerCsvTable.Add(RefDacCsv);
                mPowerCsvTable.Add(PowerCsv);
                mPowerCsvTable.Add(ModICsv);
                mPowerCsvTable.Add(ModDriveCsv);
                
                freqIndex++;
            }
            string flatnessFile = Path.Combine(ConfigurationService.WorkingDirectory, RunName + mEvalDac.ToString() + "Flatness.csv");
            string linearityFile = Path.Combine(ConfigurationService.WorkingDirectory, RunName + mEvalDac.ToString() + "Linearity.csv");
            StreamWriter linearityWriter = new StreamWriter(linearityFile);
            StreamWriter flatnessWriter = new StreamWriter(flatnessFile);
            string line;

            // One line per RefDacCsv entry, the header and then each setting, taking that entry
            // from every list in turn; each line ends with a trailing comma.
            for (i = 0; i < RefDacCsv.Count; i++)
            {
                line = "";
                for (k1 = 0; k1 < mPowerCsvTable.Count; k1++)
                {
                    line = line + mPowerCsvTable[k1][i] + ",";
                }

                linearityWriter.WriteLine(line);
            }


            linearityWriter.Close();

            // The header is "Freq (MHz)" followed by three column names for each ref DAC setting.
            line = FreqCsv[0];

            for (i = 1; i < RefDacCsv.Count; i++)
            {
                line += String.Format(",RefDac= {0} Power, RefDac = {0} ModI, RefDac = {0} Mod Drive", RefDacCsv[i]);
            }

            flatnessWriter.WriteLine(line);

            // Here refindex counts frequencies: for frequency n the Power, ModI and Mod Drive
            // lists sit at 3n+1, 3n+2 and 3n+3, so the second frequency (n = 1) uses lists 4, 5
            // and 6. Starting i at 1 skips each list's label.
            for (refindex = 0; refindex < FreqCsv.Count - 1; refindex++)
            {
                line = FreqCsv[refindex + 1];
                for (i = 1; i < RefDacCsv.Count; i++)
                {
                    line = line + "," + mPowerCsvTable[(3 * refindex) + 1][i];
                    line = line + "," + mPowerCsvTable[(3 * refindex) + 2][i];
                    line = line + "," + mPowerCsvTable[(3 * refindex) + 3][i];



                }
                flatnessWriter.WriteLine(line);
            }
            
            flatnessWriter.Close();

        }

        /// <summary>
        /// Closed search on the ref DAC. For each frequency and each detector target it adjusts the
        /// ref DAC until the detector reading is within tolerance of the target, then records power
        /// and the final ref DAC. The ref DAC found for a target seeds the search for that same
        /// target at the next frequency. Everything goes into one file with a row per frequency.
        /// </summary>
        private void RunDetVPower()
        {
            //last ref dac used for each detector target, reused as the starting point at the next frequency
            List<double> LastUsedRefDac = new List<double>();
            // Sized for 100 detector targets per frequency. The targets come from
            // EvalDacStart..EvalDacStop in EvalDacStep; the first frequency adds an entry for
            // each target past 100.
            for (int k = 0; k < 100; k++)
            {
                LastUsedRefDac.Add(0);
            }


            List<String> PowerHeaderCsv = new List<String>();
            List<String> RefDacHeaderCsv = new List<String>();
            List<List<String>> RawDataCsv = new List<List<String>>();

            List<String> RefDacCsvString;
            List<String> MeasuredPowerCsv = new List<string>();
            List<String> MeasuredPowerCsvFreq = new List<string>();


            double Meas; double RefDacValue; double DetV;
            double RefDacValue_prev = 0; double DetV_prev = 0;
            // Relative tolerance on the target-to-reading ratio: 0.1 for targets at or above -500
            // and 0.03 below. With the default targets of -1000 to -3000, every target uses 0.03,
            // so a target of -1000 accepts readings from about -971 to -1031.
            double ExpectedTargetChangePerPowerChange = 0.1;
            double ExpectedTargetChangePerPowerChange_lowrange = 0.03;
            
            // Slope0 persists across targets and frequencies, so each search starts from the last
            // measured slope; only the very first search uses -10.
            double Slope0 = -10.0;// initial slope estimate

            int freqIndex = 0;

            mDut.Amplitude_dBm = 10.0;

            MeasuredPowerCsvFreq.Add("Freq(MHz)");

            int RefDacIndex, i = 0;
            int chainIndex = 0;
            for (double Freq_Mhz = StartFreqMhz; Freq_Mhz <= StopFreqMhz; Freq_Mhz += FreqStepMhz)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, string.Format("** Freq= {0} MHz ***\n", Freq_Mhz));

                chainIndex = MiscUtils.findIndexLowerBound(mRFChainIndex, Freq_Mhz * 1e3);
                RefDacCsvString = new List<String>();
                mDut.Frequency_MHz = Freq_Mhz;
                MeasFreq(Freq_Mhz);
                mDut.Amplitude_dBm = 10.0;
                mDut.SetALCSpeedUp(true);

                MeasuredPowerCsvFreq.Add(Freq_Mhz.ToString());
                RefDacIndex = 0;

                // Targets count downward from -EvalDacStart to -EvalDacStop, which with defaults
                // gives -1000, -1100, ..., -3000 (21 targets), and RefDacIndex numbers them from
                // 0.
                for (double DetVValue = -mEvalDacStart; DetVValue >= -mEvalDacStop; DetVValue -= mEvalDacStep)
                {
                    double tol_percentage;
                    if (DetVValue < -500) tol_percentage = ExpectedTargetChangePerPowerChange_lowrange;
                    else                  tol_percentage = ExpectedTargetChangePerPowerChange;


                    ///Creating table with Power Value only once
                    if (freqIndex == 0)
                    {
                        // At the first frequency every target starts from the calibrated
                        // mid-voltage ref DAC for its chain index; later frequencies start from
                        // LastUsedRefDac.
                        RefDacValue = mDigMidVRefDac[chainIndex];

                        PowerHeaderCsv.Add(string.Format("Power at {0} Det uVolts", DetVValue));
                        RefDacHeaderCsv.Add(string.Format("Ref Dac at {0} Det uVolts", DetVValue));
                        if (RefDacIndex == LastUsedRefDac.Count)
                            LastUsedRefDac.Add(0);
                    }
                    else
                    {
                        RefDacValue = LastUsedRefDac[RefDacIndex];
                    }

                    int count = 0;
                    do
                    {
                        RefDac.ApplySetting(RefDacValue);
                        MiscUtils.sleep(10);
                        // The detector reading is scaled by 2e5 into the units of the targets, so
                        // a reading of -0.005 becomes -1000.
                        DetV = mDetVAbus.MakeMeas() * 2e5;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, string.Format(" Target = {0}\t RefDac= {1}\tMeasV = {2}\t Slope = {3}", DetVValue, RefDacValue, DetV, Slope0));

                        // A zero reading makes the ratio infinite, which counts as out of
                        // tolerance.
                        if (DetVValue / DetV > 1 + tol_percentage || DetVValue / DetV < 1 - tol_percentage)
                        {
                            // From the second try on, the slope is the secant between this try and
                            // the previous one, clipped to -5..-0.5. Equal ref DAC values skip the
                            // update, avoiding a division by zero. The step then moves the ref DAC
                            // by error over slope: a target of -1000, a reading of -800 and a
                            // slope of -10 give +20 counts. The result is clipped to 5000..60000
                            // and rounded with pround.
                            if(count > 0) {
                                if (RefDacValue != RefDacValue_prev) 
                                    Slope0 = MiscUtils.clip((DetV - DetV_prev) / (RefDacValue - RefDacValue_prev), -5, -0.5);
                            }
                            RefDacValue_prev = RefDacValue;
                            DetV_prev = DetV;
                            RefDacValue = MiscUtils.pround(MiscUtils.clip(RefDacValue + ((DetVValue - DetV) / Slope0), 5000.0, 60000.0), 0);

                        
                        }
                        count++;
                    } while (count < 15 && (DetVValue / DetV > 1 + tol_percentage || DetVValue / DetV < 1 - tol_percentage));

                    
                    // Saved as the starting point for the same target at the next frequency.
                    LastUsedRefDac[RefDacIndex] = RefDacValue;
                    // A target not reached in 15 tries leaves its last step unapplied until here.
                    RefDac.ApplySetting(RefDacValue);
                    MiscUtils.sleep(10);
                
                    Meas = MakeTheMeasurement();

                    MeasuredPowerCsv.Add(Meas.ToString());
                    RefDacCsvString.Add(RefDacValue.ToString());
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.detail, string.Format("Final Power = {0} dBm, RefDac = {1}, measV = {2}", Meas,RefDacValue,DetV));
                    RefDacIndex++;
                }
                // Always store reference dac first and then power value.
                if (freqIndex == 0)
                {
                    mPowerCsvTable.Add(PowerHeaderCsv);
                    RawDataCsv.Add(RefDacHeaderCsv);
                }
                mPowerCsvTable.Add(MeasuredPowerCsv);
                RawDataCsv.Add(RefDacCsvString);

                MeasuredPowerCsv = new List<string>();
                freqIndex++;
            }

            // For example, Run1 in DETVPOWER mode writes Run1DETVPOWERRawDataMHz.csv in the
            // working directory.
            String filename = Path.Combine(ConfigurationService.WorkingDirectory, RunName + mEvalDac.ToString() + "RawDataMHz.csv");
            StreamWriter swr = new StreamWriter(filename);
            
            // Row i joins MeasuredPowerCsvFreq[i] with mPowerCsvTable[i] and RawDataCsv[i], and
            // each target contributes its power followed by its ref DAC. This depends on
            // mPowerCsvTable being empty when the method starts.
            for (i = 0; i < mPowerCsvTable.Count; i++)
            {
                String line = MeasuredPowerCsvFreq[i];
                for (int j = 0; j < mPowerCsvTable[i].Count; j++)
                {
                    line = line + "," + mPowerCsvTable[i][j];
                    line = line + "," + RawDataCsv[i][j];
                }
                swr.WriteLine(line);
            }

            swr.Close();

        }

        /// <summary>
        /// Writes the four DETVOLTS columns to RunName + "RawDataMHz.csv", replacing any existing
        /// file. The number of rows comes from the frequency column. Every line starts with a
        /// comma, so the first CSV field is empty.
        /// </summary>
        private void storeDetVTable()
        {
            String line = "DetV";

            //Overwrite the start off the content
            FileStream fs = new FileStream(Path.Combine(ConfigurationService.WorkingDirectory, RunName + "RawDataMHz.csv"), FileMode.Create);

            StreamWriter swr = new StreamWriter(fs);

            for (int refindex = 0; refindex < mPowerCsvTable[0].Count; refindex++)
            {
                line = "";
                for (int i = 0; i < mPowerCsvTable.Count; i++)
                {
                    line = line + "," + mPowerCsvTable[i][refindex];
                }

                swr.WriteLine(line);
            }

            swr.Flush();
            swr.Close();
        }
        /// <summary>
        /// Writes the slope and raw tables for one frequency into two files named from RunName,
        /// EvalDac and freq_mhz, replacing any older ones. Row labels are computed from RefDacStart
        /// and RefDacStep, so they match the readings only if those settings are unchanged since
        /// the tables were filled.
        /// </summary>
        private void storeTable(double freq_mhz)
        {
            String line = "";

            //Overwrite the start off the content
            FileStream fsSlopes = new FileStream(Path.Combine(ConfigurationService.WorkingDirectory, RunName + "Slope" + EvalDac.ToString() + freq_mhz.ToString() + "MHz.csv"), FileMode.Create);
            FileStream fsPower = new FileStream(Path.Combine(ConfigurationService.WorkingDirectory, RunName + "RawData" + EvalDac.ToString() + freq_mhz.ToString() + "MHz.csv"), FileMode.Create);

            StreamWriter sWriterSlopes = new StreamWriter(fsSlopes);
            StreamWriter sWriterPower = new StreamWriter(fsPower);

            // Index 0 of each row is its curve name, so power readings sit one index above their
            // ref dac step (slopes start one step in). This needs at least one row in the table.
            for (int refindex = 0; refindex < mSlopeCsvTable[0].Count; refindex++)
            {
                // With RefDacStart 10000 and step 200, slope row 1 is labelled 10200, the first
                // step that has a previous reading.
                if (refindex == 0)
                    line = "RefDac";
                else
                    line = Convert.ToString(RefDacStart + refindex * RefDacStep);
                for (int i = 0; i < mSlopeCsvTable.Count; i++)
                {
                    line = line + "," + mSlopeCsvTable[i][refindex];
                }

                sWriterSlopes.WriteLine(line);
            }

            sWriterSlopes.Close();

            for (int refindex = 0; refindex < mPowerCsvTable[0].Count; refindex++)
            {
                // Here row 1 is labelled 10000, because raw readings start at the first ref DAC
                // step.
                if (refindex == 0)
                    line = "RefDac";
                else
                    line = Convert.ToString(RefDacStart + (refindex - 1) * RefDacStep);
                for (int i = 0; i < mPowerCsvTable.Count; i++)
                {
                    line = line + "," + mPowerCsvTable[i][refindex];
                }

                sWriterPower.WriteLine(line);
            }

            sWriterPower.Close();
        }
        #region internal methods
	
		/// <summary>
		/// Hook that turns a reading and the one from the preceding ref DAC step of the same curve
		/// into the value plotted and stored in the slope table; it is never called for a curve's
		/// first step.
		/// </summary>
		protected virtual double GetPlotValue(double measValue, double lastMeasValue)
		{
			return measValue;
		}

	    /// <summary>
	    /// DETVOLTS reads the detector; every other mode, DETVPOWER and MODI included, takes its
	    /// power reading from the ALC loop integrator ABUS.
	    /// </summary>
	    protected virtual double MakeTheMeasurement()
		{
		    double Meas;

            if (mEvalDac == EvalDACName.DETVOLTS)
                Meas = mDetVAbus.MakeMeas();
            else
                Meas = mALCIntAbus.MakeMeas();

		    return Meas;
		}

		/// <summary>
		/// Hook called once per frequency, after the frequency is set and before that frequency's
		/// sweep; the base version does nothing.
		/// </summary>
		protected virtual void MeasFreq(double f)
		{
		}
	
        /// <summary>
        /// Returns the DAC to step for the selected mode and, as a side effect, sets mAlcClosed.
        /// The loop is open for MOD_LIN, MOD_OFFSET, MOD_BIAS, PREDIST_LOW1, PREDIST_LOW2,
        /// OPENLOOP_LINEARITY and MODI. It is closed for DET_OFFSET, LOG_BKPT, BULKR, ALC_LINEARITY
        /// and the default case, which covers DETVOLTS and DETVPOWER. Modes that step no DAC get
        /// null and must not apply it.
        /// </summary>
        private DacSetting FindEvalDac(double Freq_Mhz)
        {
            
            switch (mEvalDac)
            {
                case EvalDACName.MOD_LIN:
                    mAlcClosed = false;
                    if (mDut.IsuWave && Freq_Mhz >= HIGHBANDMHZ) // set the lin DAC only in the high band
                        return MWLinDac;
                    return LinDac;
                case EvalDACName.PREDIST_LOW2:
                    mAlcClosed = false;
                    return PreDistDacLow2;
                case EvalDACName.PREDIST_LOW1:
                    mAlcClosed = false;
                    return PreDistDacLow1;
                case EvalDACName.PREDIST_HIGH:
                    // PREDIST_HIGH does not set mAlcClosed, so it keeps the value from the last
                    // call or from construction.
                    return PreDistDacHigh;
                case EvalDACName.MOD_OFFSET:
                    mAlcClosed = false;
                    if (mDut.IsuWave && Freq_Mhz >= HIGHBANDMHZ) // set the mod offset mu dac only in the high band
                        return MWModOffsetDac; 
                    return ModOffsetDac;
                case EvalDACName.MOD_BIAS:
                    mAlcClosed = false;
                    if (mDut.IsuWave && Freq_Mhz >= HIGHBANDMHZ)
                        return MWModBiasDac; // set the mod gain mu dac only in the high band
                    return ModBiasDac;
                case EvalDACName.DET_OFFSET:
                    mAlcClosed = true;
                    return DetOffsetDac;
                case EvalDACName.LOG_BKPT:
                    mAlcClosed = true;
                    return LogBkptDac;
                case EvalDACName.BULKR:
                    mAlcClosed = true;
                    return BulkrDac;
                case EvalDACName.ALC_LINEARITY:
                    mAlcClosed = true;
                    return null;
                case EvalDACName.OPENLOOP_LINEARITY:
                    mAlcClosed = false;
                    return null;
                case EvalDACName.MODI:
                    mAlcClosed = false;
                    return null;
                default:
                    mAlcClosed = true;
                    return null;
            }
        }

        /// <summary>
        /// Applies each user-given DAC value except the one under evaluation, since the sweep sets
        /// that DAC, and writes 4095 to the power limit latch. In the linearity and detector modes
        /// EvalDac names no DAC, so every given value is applied. On a microwave unit at or above
        /// HIGHBANDMHZ the modulator values go to the MW DACs. It runs per frequency because that
        /// band choice depends on freq_MHz.
        /// </summary>
        private void SetupALCDacs(double freq_MHz)
        {
            mDut.WriteLatch("RF: ALC_POWER_LIMIT_DAC", 4095);
            if ((EvalDac != EvalDACName.BULKR) && (BulkrValue.CompareTo(Double.NaN) != 0))
            {
                BulkrDac.ApplySetting(BulkrValue);
            }
            if (EvalDac != EvalDACName.DET_OFFSET &&  (DetOffsValue.CompareTo(Double.NaN) != 0))
            {
                DetOffsetDac.ApplySetting(DetOffsValue);
            }

            if (EvalDac != EvalDACName.LOG_BKPT && (LogBkptValue.CompareTo(Double.NaN) != 0))
            {
                LogBkptDac.ApplySetting(LogBkptValue);
            }

            if (EvalDac != EvalDACName.MOD_BIAS && (ModBiasValue.CompareTo((Double.NaN)) != 0))
            {
                if (mDut.IsuWave && freq_MHz >= HIGHBANDMHZ)
                    MWModBiasDac.ApplySetting(ModBiasValue);
                else
                    ModBiasDac.ApplySetting(ModBiasValue);
            }
            if (EvalDac != EvalDACName.MOD_OFFSET && (ModOffValue.CompareTo(Double.NaN) != 0))
            {
                if (mDut.IsuWave && freq_MHz >= HIGHBANDMHZ)
                    MWModOffsetDac.ApplySetting(ModOffValue);
                else
                    ModOffsetDac.ApplySetting(ModOffValue);
            }
            if (EvalDac != EvalDACName.PREDIST_HIGH && (PredisHighValue.CompareTo(Double.NaN) != 0))
            {
                PreDistDacHigh.ApplySetting(PredisHighValue);
            }
            if (EvalDac != EvalDACName.PREDIST_LOW1 && (PredisLow1Value.CompareTo(Double.NaN) != 0))
            {
                PreDistDacLow1.ApplySetting(PredisLow1Value);
            }
            if (EvalDac != EvalDACName.PREDIST_LOW2 && (PredisLow2Value.CompareTo(Double.NaN) != 0))
            {
                PreDistDacLow2.ApplySetting(PredisLow2Value);
            }
            if (EvalDac != EvalDACName.MOD_LIN && (LinDacValue.CompareTo(Double.NaN) != 0))
            {
                if (mDut.IsuWave && freq_MHz >= HIGHBANDMHZ) // only set MWLinDac if in High band, otherwise use normal linDac
                    MWLinDac.ApplySetting(LinDacValue);
                else
                    LinDac.ApplySetting(LinDacValue);
            }
             if (IntBWCtlLatchValue.CompareTo(Double.NaN) != 0)
             {
                IntBwCtl.ApplySetting(IntBWCtlLatchValue);
             }
             if (ModDrvCtlLatchValue.CompareTo(Double.NaN) != 0)
             {
                 ModDrvCtl.ApplySetting(ModDrvCtlLatchValue);
             }
        }

        /// <summary>
        /// A new graph is made for each frequency. Its X axis spans the ref DAC sweep, and its Y
        /// axis is fixed at 400 to 1400 so curves at every frequency share one scale.
        /// </summary>
        private void CreateGraph(double Freq_Mhz, out  IXYGraphProperties graph)
        {
            graph = GraphingService.GetGraphProperties();

            graph.CurveColorAutoMode = true;
            graph.Title = EvalDac.ToString() + "Eval at: " + Freq_Mhz + " MHz";
            graph.Name = graph.Title;
            graph.YAxisLabel = "power slope (dac counts / dB)";
            graph.XAxisLabel = "Ref Dac setting";

            graph.XAxisMin = RefDacStart;
            graph.XAxisMax = RefDacStop;
            graph.YAxisMin = 400.0;
            graph.YAxisMax = 1400.0;
        }
        #endregion

        #endregion
    }
}
