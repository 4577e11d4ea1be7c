using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.SA.Drivers.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.Common.CommonTypes;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// UWAVE Linearity Algorithm
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(420, "uWave Linearity Calibration")]
    public class UwaveLinearity : Linearity
    {
        #region Variables
        //FOR UWAVE LINEARITY CALIBRATION Mxg
        protected List<double> mLogBkptArray;
        protected List<double> mLogBkptArrayTemp;
        protected List<double> mLogBkptCalValue = new List<double>();
        private DacSetting mLogBkptDAC;
        protected int mBlankFreqIndexes = 0;
        #endregion
        #region Construction
        //default constructor
        public UwaveLinearity(System.ComponentModel.IContainer container)
            : base(container)
        {
        }
        /// <summary>
        /// Constructor
        /// </summary>
        public UwaveLinearity()
            : base()
        {
        }
        #endregion
        #region Method Overrides
        #region Default Operation Overrides
        /// <summary>
        /// Perform setup tasks for the Linearity Algorithm
        /// For Uwave, add BandSwitch Breakpoint arrays and variables
        /// </summary>
        protected override void UserSetup()
        {
            // The base setup runs first, so the shared arrays and DACs exist before the log
            // breakpoint array and DAC are added.
            base.UserSetup();
            //uWave Linearity Variables
            mLogBkptArray = GetCalArrayForReadWrite("MW: ALC LOG BREAKPT");
            // The log breakpoint DAC starts at 0 and is held to 0..4095 in steps of 1. The adjust
            // loop clips its own values to 100..4000, which keeps them inside that range.
            mLogBkptDAC = new DacSetting(this.mDut, "MW: LOG_BREAKPT_DAC", 0, 0, 4095,1);
            this.mIntAbus.MeasName = "MW: INT_OUT";
        }

        /// <summary>
        /// Get default calibration freqs for uwave Linearity Adjust
        /// </summary>
        /// <returns></returns>
        public override List<double> GetCalFreqs()
        {
            // This is an exact floating-point match, so only a maximum of exactly 40000.0 or
            // 31800.0 picks an extended list. Any other maximum gets the list that ends at 20000.
            // Each list pairs points just below and at a band edge (1999.999 and 2000) so both
            // sides of the switch are calibrated.
            if (this.mDut.MaxFrequency_MHz == 40000.0)
                return new List<double>(new double[] { 10, 100, 250, 500, 750, 1000, 1500, 1999.999, 2000, 3199.999, MWLOWHIGHBANDCROSSMHZ, 9999.999, 10000, 19999.999, 20000.001, 40000.0 });
            else if (this.mDut.MaxFrequency_MHz == 31800.0)
                return new List<double>(new double[] { 10, 100, 250, 500, 750, 1000, 1500, 1999.999, 2000, 3199.999, MWLOWHIGHBANDCROSSMHZ, 9999.999, 10000, 19999.999, 20000.001, 31800.0 });
            else
                return new List<double>(new double[] { 10, 100, 250, 500, 750, 1000, 1500, 1999.999, 2000, 3199.999, MWLOWHIGHBANDCROSSMHZ, 9999.999, 10000, 20000 });
        }


        /// <summary>
        /// Get base reference Dac values to use at each band switch point or for each frequency band
        /// Freq dependent Ref Dac Values
        /// </summary>
        /// <returns></returns>
        public override List<double> GetRefDacValues()
        {
            // The choice depends on mFrequency_Mhz, which the adjust loop sets before calling
            // this. The 20-30 GHz and above-30 GHz branches currently return the same five values.
            if (mFrequency_Mhz < 2000.0)
                return new List<double>(new double[] { 12000, 20000, 30000, 40000, 48000 });
            else if (mFrequency_Mhz < 20000.0)
                return new List<double>(new double[] { 10000, 25000, 37000, 44000, 52000 });
            else if (mFrequency_Mhz < 30000.0)
                return new List<double>(new double[] { 13000, 25000, 35000, 42000, 50000 });
            else
                return new List<double>(new double[] { 13000, 25000, 35000, 42000, 50000 });
        }

        /// <summary>
        /// DetOffset Arrays
        /// BulkR Arrays
        /// LogBpt Arrays
        /// </summary>
        public override void StoreArrays()
        {
            //copy current values into new cal arrays at certain points
            MiscUtils.FillArrayWithNewIndex(ref mDetectorOffsetArrayTemp, mDetectorOffsetArray, mRfChainIndexArray, mDetOfsCalValue, this.mCalFreqs, 0.1, 1999.999, true);//0.1 MHz to 1999.999 MHz
            // Each band pass reads the output of the pass before it (mDetectorOffsetArrayTemp), so
            // the three calls build on one another. Only the first pass reads the stored array.
            MiscUtils.FillArrayWithNewIndex(ref mDetectorOffsetArrayTemp, mDetectorOffsetArrayTemp, mRfChainIndexArray, mDetOfsCalValue, this.mCalFreqs, 2000.0, 3199.999, true);//2000 MHz to 3199.999 MHz
            MiscUtils.FillArrayWithNewIndex(ref mDetectorOffsetArrayTemp, mDetectorOffsetArrayTemp, mRfChainIndexArray, mDetOfsCalValue, this.mCalFreqs, MWLOWHIGHBANDCROSSMHZ, 40000.0, true);//MWLOWHIGHBANDCROSSMHZ to 40000.0 MHz
            MiscUtils.FillArrayWithNewIndex(ref mBulkRArrayTemp, mBulkRArray, mRfChainIndexArray, mBulkRCalValue, this.mCalFreqs, 0.1, 1999.999, true);//0.1 MHz to 1999.999 MHz
            MiscUtils.FillArrayWithNewIndex(ref mBulkRArrayTemp, mBulkRArrayTemp, mRfChainIndexArray, mBulkRCalValue, this.mCalFreqs, 2000.0, 3199.999, true);//2000 MHz to 3199.999 MHz
            MiscUtils.FillArrayWithNewIndex(ref mBulkRArrayTemp, mBulkRArrayTemp, mRfChainIndexArray, mBulkRCalValue, this.mCalFreqs, MWLOWHIGHBANDCROSSMHZ, 40000.0, true);//MWLOWHIGHBANDCROSSMHZ to 40000.0 MHz
            MiscUtils.FillArrayWithNewIndex(ref mLogBkptArrayTemp, mLogBkptArray, mRfChainIndexArray, mLogBkptCalValue, this.mCalFreqs, 0.1, 1999.999, true);//0.1 MHz to 1999.999 MHz
            MiscUtils.FillArrayWithNewIndex(ref mLogBkptArrayTemp, mLogBkptArrayTemp, mRfChainIndexArray, mLogBkptCalValue, this.mCalFreqs, 2000.0, 3199.999, true);//2000 MHz to 3199.999 MHz
            MiscUtils.FillArrayWithNewIndex(ref mLogBkptArrayTemp, mLogBkptArrayTemp, mRfChainIndexArray, mLogBkptCalValue, this.mCalFreqs, MWLOWHIGHBANDCROSSMHZ, 40000.0, true);//MWLOWHIGHBANDCROSSMHZ to 40000.0 MHz
            // The loop bound is mDetectorOffsetArray.Count, so the bulk R, log breakpoint and temp
            // arrays must each be at least that long.
            for (int i = 0; i < mDetectorOffsetArray.Count; i++)
            {
                mDetectorOffsetArray[i] = mDetectorOffsetArrayTemp[i];  //Store Results in mDetectorOffsetArray
                mBulkRArray[i] = mBulkRArrayTemp[i];                    //Store Results in mBulkRArray
                mLogBkptArray[i] = mLogBkptArrayTemp[i];                //Store Results in LogBkptArray
            }
        }

        /// <summary>
        /// This differs slightly from the baseclass, but uses most of the same processes
        /// Works best when we override the Linearity Baseclass, and try to change the implementation as little as possible
        /// </summary>
        protected override void PerformLinearityAdjust()
        {
            List<double> dacVals;//for ALC Bulk DAC, DetOffsetDAC and LogBrkPt  values

            List<double> alcSlopes = new List<double>();//alc slopes
            List<double> prevAlcSlopes = new List<double>();//prev alc slopes
            double dacTolerance;
            // Tolerance is a relative slope mismatch: 0.004 is 0.4%. It loosens to 0.8% after 10
            // tries so a slow-converging frequency can still pass.
            double minDacTolerance = 0.004;
            double maxDacTolerance = 0.008;

            double alcBulkDac;
            double alcDetOffset;
            double alcLogBreakpoint;

            double prevAlcBulkDac;
            double prevAlcDetOffset;
            double prevAlcLogBreakpoint;

            // These are only starting guesses. From the second iteration on they are replaced by
            // measured slope changes, clipped to keep their sign and size.
            double bulkRDacSlope = -5e-7;      //The slope of the (Alc Slope)/(BulkRDAC) curve
            double detOffsetDacSlope = -8e-7;  //The slope of the (Alc Slope)/(DetOffsetDAC) curve
            double bpDacSlope = 4e-7;          //The slope of the (Alc Slope)/(BpDAC) curve

            const double minAcceptableBandFlatness = 0.001;// db
            const double maxAcceptableBandFlatness = 0.0015;//db

            //Zero Previous Step Variables
            prevAlcBulkDac = 0;
            prevAlcDetOffset = 0;
            alcBulkDac = 0;
            alcDetOffset = 0;
            prevAlcLogBreakpoint = 0;

            //set up the instruments    
            this.mDut.Frequency_MHz = 1000.0;
            this.mDut.Amplitude_dBm = 10.0d;
            this.mDut.RFState = true;

            //Resetting Alc Adjustment Loop
            this.mDut.AlcOpen = false;
            #region Linearity Loop
            // The DAC values carry over from one frequency to the next, because each frequency
            // starts by reading back what the DACs hold.
            for (int freqIndex = 0; freqIndex < this.mCalFreqs.Count; freqIndex++)//Run through each cal Frequency
            {
                // The cal frequency lists are ascending, so every later frequency would also be
                // out of range. Stopping here keeps the per-frequency result lists aligned with
                // mCalFreqs.
                if (this.mCalFreqs[freqIndex] > this.mDut.MaxFrequency_MHz)
                    break;

                this.mSA.Frequency_MHz = this.mCalFreqs[freqIndex];
                this.mDut.Frequency_MHz = this.mCalFreqs[freqIndex];
                mFrequency_Mhz = this.mCalFreqs[freqIndex];

                this.mDut.AttenLevel_dB = 0;

                //Perform per frequency configuration
                if (mFrequency_Mhz > 30000.0)
                {
                    //To speed up for SA tunings which occur after N551x migration
                    this.mSA.ResolutionBandwidth_MHz = .0003;
                    this.mSA.SweepTime_s = 0.200;
                    this.mSA.MarkerSetBand(0.010, 0.199);//10kHz to 199kHz
                }

                this.mDut.SetALCSpeedUp(true);//misalign for linearity

                dacVals = GetRefDacValues();//Get the base ref Dacs

                // The power limit DAC is set to its upper limit before measuring, so the power
                // limit does not cap the levels being swept.
                mPowerLimitDac.ApplySetting(mPowerLimitDac.SettingUpperLimit);//Speeds up Optlodm

                //Read the starting DAC values for this frequency
                alcBulkDac = this.mBulkRDAC.ReadSetting();
                alcDetOffset = this.mDetOffsetDAC.ReadSetting();
                alcLogBreakpoint = this.mLogBkptDAC.ReadSetting();

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("\nFrequency: {0}", this.mFrequency_Mhz));

                int count = 0;
                do
                {//This loop will continue until flatness specs are achieved in each band

                    count++;

                    // The tolerance is chosen before measuring, and the loop condition at the
                    // bottom uses the same value. Iterations 11 to 15 are judged against the
                    // looser limit.
                    if (count > 10)
                        dacTolerance = maxDacTolerance;
                    else
                        dacTolerance = minDacTolerance;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("BulkR: {0}\tDet Offset: {1}\tLog Bkpt: {2}", alcBulkDac, alcDetOffset, alcLogBreakpoint));

                    //Measure each band
                    alcSlopes = MeasurePowerAtDACSettings(dacVals, this.mCalFreqs[freqIndex]);

                    // On a bad band switch no result is added for this frequency, and
                    // mBlankFreqIndexes marks how many leading points to drop. The code assumes
                    // this only happens at low frequencies, because the trimming later removes
                    // from index 0.
                    if (mBadOpAmpBandSwitch)//breakpoints are too close together (bump in level vs. dac curve)
                    {
                        mBlankFreqIndexes = freqIndex + 1;//carefully remove cal points to account for this bad resonse
                        break;
                    }
                    if (!InTolerance(alcSlopes, dacTolerance))			//Determine if adjustment is needed
                    {
                        // On the first pass prevAlcSlopes is empty, so indexing it would throw.
                        if (count > 1)//cant do on first step --> already have a delta Alc Slope
                        {
                            //We need to scale adjustment by the slope change per Apply Setting step
                            #region Adjust by Slope Predictions - happens in all cases except first iteration
                                if (alcBulkDac != prevAlcBulkDac)//Can't divide by Zero
                                    bulkRDacSlope = MiscUtils.clip(((alcSlopes[3] - prevAlcSlopes[3]) / (alcBulkDac - prevAlcBulkDac)), -9e-6, -4e-7);
                                if (alcDetOffset != prevAlcDetOffset)//Can't divide by Zero
                                    detOffsetDacSlope = MiscUtils.clip(((alcSlopes[0] - prevAlcSlopes[0]) / (alcDetOffset - prevAlcDetOffset)), -2e-5, -4e-7);
                                if (alcLogBreakpoint != prevAlcLogBreakpoint)//Can't divide by Zero
                                    bpDacSlope = MiscUtils.clip(((alcSlopes[2] - prevAlcSlopes[2]) / (alcLogBreakpoint - prevAlcLogBreakpoint)), 7e-8, 5e-7);
                            #endregion
                        }

                        //Store previous correction values
                        prevAlcBulkDac = alcBulkDac;
                        prevAlcDetOffset = alcDetOffset;
                        prevAlcLogBreakpoint = alcLogBreakpoint;

                        //keep within DAC limit specs
                        alcDetOffset = MiscUtils.pround(
                            MiscUtils.clip(alcDetOffset + (alcSlopes[1] - alcSlopes[0]) / detOffsetDacSlope,
                            1500, 4000), 0);

                        alcBulkDac = MiscUtils.pround(
                            MiscUtils.clip(alcBulkDac + (alcSlopes[1] - alcSlopes[3]) / bulkRDacSlope,
                            100, 4000), 0);

                        alcLogBreakpoint = MiscUtils.pround(
                            MiscUtils.clip(alcLogBreakpoint + (alcSlopes[1] - alcSlopes[2]) / bpDacSlope,
                            100, 4000), 0);

                        mBulkRDAC.ApplySetting(alcBulkDac);
                        mDetOffsetDAC.ApplySetting(alcDetOffset);
                        mLogBkptDAC.ApplySetting(alcLogBreakpoint);

                        //Store previous slope values
                        prevAlcSlopes = new List<double>(alcSlopes.ToArray());
                        //-------------------Done setting Slopes and adjusting the DAC values for the next round of measurements-------------------
                        if (AbortRequested)
                            break;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, String.Format("BlkR: {0}  DetOFF: {1}   Bkpt: {2}    BR-Slope: {3:0.00E0}     D-Slope: {4:0.00E0}    Bk-Slope: {5:0.00E0}",
                                                                                                                           alcBulkDac,
                                                                                                                           alcDetOffset,
                                                                                                                           alcLogBreakpoint, 
                                                                                                                           bulkRDacSlope, 
                                                                                                                           detOffsetDacSlope, 
                                                                                                                           bpDacSlope));


                    }//end if(!inTolerance)
                }while(!InTolerance(alcSlopes, dacTolerance) && count < 15);//a max of 15 iterations will be attempted to achieve convergence in each band
                
                
                if (AbortRequested)
                {
                    break;
                }
                // A count of 15 with the last pass still out of tolerance is reported as a
                // failure.
                if (count >= 15 && !InTolerance(alcSlopes, dacTolerance))
                {
                    this.Status = PrimaryOutcome.Fail;
                    LoggingUtils.logErrorMessage("Linearity.PerformLinearityAdjust", "Unalbe to linearize alc after " + count + " adjustments!!");
                }

                // Slope index 1 is the reference band and must stay within 0.001..0.0015 dB per
                // count. A frequency that hit a bad band switch is exempt.
                if ((alcSlopes[1] < minAcceptableBandFlatness || alcSlopes[1] > maxAcceptableBandFlatness) && (!mBadOpAmpBandSwitch))
                {
                    this.Status = PrimaryOutcome.Fail;
                    LoggingUtils.logErrorMessage("Linearity.PerformLinearityAdjust", "The ALC Slope (" + alcSlopes[1] + "/Dac Count) is out of tolerance  ***** FAIL");
                }

                // The flag is cleared here so the next frequency starts fresh. The break above
                // skipped this clear but not the Add calls below, so that frequency's values are
                // still recorded.
                mBadOpAmpBandSwitch = false;
                this.mDetOfsCalValue.Add(alcDetOffset);
                this.mBulkRCalValue.Add(alcBulkDac);
                this.mLogBkptCalValue.Add(alcLogBreakpoint);//keep track of the final Dac Settings for this driver

                IncrementProgress();
            }//End cal frequency loop
            #endregion ... end Linearity Convergence Loop

            //Deal with messed UP Low Freqs
            if (mBlankFreqIndexes > 0)
            {
                // Each of the three result lists and mCalFreqs loses the same leading entries, so
                // index i still matches frequency i in StoreArrays.
                mDetOfsCalValue.RemoveRange(0, mBlankFreqIndexes);
                mBulkRCalValue.RemoveRange(0, mBlankFreqIndexes);
                mLogBkptCalValue.RemoveRange(0, mBlankFreqIndexes);

                mCalFreqs.RemoveRange(0, mBlankFreqIndexes);
            }

            //Store Results
            if (!AbortRequested)
            {
                // Nothing is written back after an abort, so a partial calibration never reaches
                // the device arrays.
                StoreArrays();
                this.mDut.RefreshCals();
            }
        }
        #endregion
        #region Support Methods
        /// <summary>
        /// boolean - Linearity is met if the slopes of each adjusted dac are within a certain tolerance
        /// </summary>
        /// <param name="alcSlopes">Array of slopes for BulkR, Detector Offset and LogBkpt optimization</param>
        /// <param name="tolerance">Desired tolerance in the ALC slopes</param>
        /// <returns></returns>
        protected override bool InTolerance(List<double> alcSlopes, double tolerance)
        {
            bool ret = true;
            // The detector offset check uses twice the tolerance. For example, 0.004 becomes
            // 0.008.
            double altTol = tolerance * 2;//For detector offset adjustment - less sensitive 

            //Wall against dividing by zero
            if ((alcSlopes[1] != 0) && (alcSlopes[2] != 0))
            {
                if (Math.Abs((alcSlopes[1] - alcSlopes[0]) / alcSlopes[1]) > altTol)
                    ret = false;
                if (Math.Abs((alcSlopes[3] - alcSlopes[1]) / alcSlopes[1]) > tolerance)
                    ret = false;
                if (Math.Abs((alcSlopes[2] - alcSlopes[1]) / alcSlopes[1]) > tolerance)
                    ret = false;
            }
            else
            {
                throw (new Exception("Error: slope of 0 encountered in Linearity.InTolerance"));
            }
            return (ret);
            
        }
        #endregion
        #endregion
    }
}
