using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Common;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgUtils.MxgUtils;
using Agilent.CalTest.ModuleCommon;

using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.SS.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;

using Agilent.Etms.Drivers.Interfaces.Scpi;

using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Measurement Algorithm to perform ALC linearity on the vector signal source
    /// </summary>
    [
    CalTestAlgorithm(MxgCalibration.MxgCalibrationEnums.MoabAlignmentsEnum.CalAlcLinearity,
    "ALC Linearity",
    OperationTypeEnum.Calibration,
    OperationRecoverTypeEnum.ReCalibration), 
    DesignerCategory("Code")
    ]
    public class Linearity : MxgAdjustmentBase
    {
        protected double mFrequency_Mhz;
        protected List<double> mCalFreqs;

        [Resource(ResourceKind.Instrument, "SA")]
        protected ISpectrumAnalyzer mSA;
        protected SpecAnalyzerMeas mSAMeas;
        
        protected DacSetting mRefDac;
        protected DacSetting mBulkRDAC;

        protected DacSetting mLogOffsetDAC;
        protected DacSetting mDetOffsetDAC;
        protected DacSetting mPowerLimitDac;
        protected AbusMeas mGroundAbus;
        protected AbusMeas mDetAbus;
        protected AbusMeas mIntAbus;


        /* Array Names for required arrays for this measurement */
        protected List<double> mRfChainIndexArray = new List<double>();    ///< "RF: RF CHAIN INDEX"
        protected List<double> mDetectorOffsetArray = new List<double>();	///< "RF: ALC DET OFFSET"
        protected List<double> mBulkRArray = new List<double>();		    ///< "RF: ALC BULK_R"


        /*Array Names for mangled up copies of mDetectorOffsetArray and mBulkRArray for low-level band fill  */
        protected List<double> mDetectorOffsetArrayTemp = new List<double>();
        protected List<double> mBulkRArrayTemp = new List<double>();

        /* Array Names for Cal arrays used to write interpolated "final" cal arrays*/
        protected List<double> mAlcRefDacMIDVArray = new List<double>();	///< "RF: ALC REF DAC MIDV"

        protected List<double> mDetOfsCalValue = new List<double>();
        protected List<double> mBulkRCalValue = new List<double>();

        protected bool mBadOpAmpBandSwitch = false;


        /// <summary>
        /// Constructor 1
        /// </summary>
        /// <param name="container"></param>
        public Linearity(IContainer container) : base(container)
		{
		}

        /// <summary>
        /// Constructor 2
        /// </summary>
        public Linearity() : base()
        {
        }

        /// <summary>
        /// Pass through for the arraystore name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string RfChainIndexName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: RF CHAIN INDEX";
                else
                    return "RF: RF CHAIN INDEX";
            }
        }
        /// <summary>
        /// Pass through for the arraystore name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string BulkRArrayName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: ALC BULK_R";
                else
                    return "RF: ALC BULK_R";
            }
        }
        /// <summary>
        /// Pass through for the arraystore name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string DetectorOffsetArrayName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: ALC DET OFFSET";
                else
                    return "RF: ALC DET OFFSET";
            }
        }
        /// <summary>
        /// Pass through for the arraystore name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string midVPowerArrayName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: ALC REF DAC MIDV ANALOG";
                else
                    return "RF: ALC REF DAC MIDV ANALOG";
            }
        }
        /// <summary>
        /// Pass through for the DAC name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string BulkRDacName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: ALC_BULK_R_DAC";
                else
                    return "RF: ALC_BULK_R_DAC";
            }
        }
        /// <summary>
        /// Pass through for the DAC name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string DetOffsetDacName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: DET_OFFSET_DAC";
                else
                    return "RF: ALC_DETECTOR_OFFSET_DAC";
            }
        }
        /// <summary>
        /// Pass through for the DAC name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string RefDacName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: ALC_LVL_DAC";
                else
                    return "RF: ALC_REF_DAC";
            }
        }
        /// <summary>
        /// Pass through for the DAC name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string powerLimitDACName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: POWER_LIMIT_DAC";
                else
                    return "RF: ALC_POWER_LIMIT_DAC";
            }
        }

        /// <summary>
        /// Pass through for the DAC name.  U-wave and Carronade have different names so based on IsuWave we return 1 of 2.
        /// </summary>
        public string IntAbusName
        {
            get {
                if (mDut.IsuWave)
                    return "MW: INT_OUT";
                else
                    return "RF: ALC_LOOP_INT";
            }
        }
        /// <summary>
        /// User Assembly, required for subcomponents
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

        /// <summary>
        /// Use this method to place initialization code that does not rely
        /// on instruments being online or in a certain state.  Called after
        /// RequestOptionalService() and before InstrumentSetup().
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();
            CalibrationBegin();
            mCalFreqs = GetCalFreqs();

            bool verDig = false;

            // Instrument Setup
            // ======================
            mDut.Reset();
            mDut.WriteDevice("OUTput:MODulation:STATe OFF");
            verDig = mDut.IsDigital;
            if (verDig)
            {
                mDut.DigModState = false;
            }

            mDut.RFState = false;


            mSA.FrequencySpan_MHz = 0;
            mSA.SweepTime_s = .02;

            //--------------------------------
            // create A-bus measurement
            // we want a faster measurement time
            // at 96 dB attenuation setting, 
            // default #avg=sqrt(2^32)=65536
            //--------------------------------
            mSAMeas = new SpecAnalyzerMeas(
                mSA,
                "Linearity Cal",
                0,       // single meas
                0,       // SA attenuation dB
                0,       // SA #averages
                false,   //avoid EXT ref
                "Band",
                "Normal"
                );

            // SA common setup
            // ----------------
            mSA.Attenuation_dB = 36;
            mSA.SweepNumPoints = 8192;
            mSA.NumAverages = 0;
            mSA.ResolutionBandwidth_MHz = .01;
            mSA.SweepContinuousState = false;
            mSA.ReferenceLevel_dBm = 20;
            mSA.Align("OFF");
            mSA.InternalReferenceOutState = true;
            mSA.InternalReferenceState = true;

            //****Fill Entire RFChainIndex Array******
            mRfChainIndexArray = GetCalArrayForRead(RfChainIndexName);
            // Scaled by 0.001 and rounded to 4 places so the chain index matches the cal
            // frequencies in StoreArrays; for example 3000001 becomes 3000.001.
            MiscUtils.Scale(mRfChainIndexArray, .001);
            for (int idx = 0; idx < mRfChainIndexArray.Count; idx++)
                mRfChainIndexArray[idx] = Math.Round(mRfChainIndexArray[idx], 4);

            //****Fill Entire Copy Of Detector Offset Array******
            mDetectorOffsetArray = GetCalArrayForReadWrite(DetectorOffsetArrayName);

            //****Fill Entire Copy Of Bulkr Array******
            mBulkRArray = GetCalArrayForReadWrite(BulkRArrayName);

            mAlcRefDacMIDVArray = GetCalArrayForRead(midVPowerArrayName);
            // The arguments are the start, lower, upper and step values; the reference DAC spans
            // 16 bits and the other DACs span 12 bits (0 to 4095).
            mRefDac = new DacSetting(mDut, RefDacName, 32000, 0, 65535, 1);
            mBulkRDAC = new DacSetting(mDut, BulkRDacName, 2048, 0, 4095, 1);
            mDetOffsetDAC = new DacSetting(mDut, DetOffsetDacName, 2048, 0, 4095, 1);
            mPowerLimitDac = new DacSetting(mDut, powerLimitDACName, 4095, 0, 4095, 1);
            mIntAbus = new AbusMeas(mDut, IntAbusName, 0, 1, 0, 20);

            Status = PrimaryOutcome.Success;
        }

        /// <summary>
        /// The user run function that is called by the service functions Run,
        /// RunRange, and RunSelect.
        /// </summary>
        /// <param name="vars"></param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // One progress step is taken before the frequency loop and one per frequency, hence
            // the count plus one.
            SetProgressBarTotalSteps(mCalFreqs.Count + 1);

            // The loop must be closed before adjusting, because the slopes are measured with the
            // ALC regulating the output.
            mDut.AlcOpen = false;
            IncrementProgress();
            PerformLinearityAdjust();

            return Status;
        }

        /// <summary>
        /// Use this method to perform tasks that must be done at the end of the run method.
        /// </summary>
        protected override void UserCleanup()
        {
            mDut.OperationComplete();
            //----------
            // puzzled: even with this reset we still don't end up in a known 
            // state: Excitation on while Output off is still a possible state.
            //----------
            mDut.Reset();

            mSA.Preset();

            CalibrationEnd();
            base.UserCleanup();
        }

        //****************************************************************
        //        Actual Adjustment Algorithm
        //****************************************************************

        protected virtual void PerformLinearityAdjust()
        {

            List<double> refDacVals;
            List<double> alcSlopeResults = new List<double>();
            List<double> alcSlopeResults_last = new List<double>();

            double tolerance;
            const double toleranceStrict = .004;
            const double toleranceRelaxed = .008;

            double bulkRConfigVal;
            double bulkROld = 0;
            double detOfsConfigVal;
            double detOfsOld = 0;

            //****Initial Values for Slopes Used for First Calculations******
            double slopeUp;
            double slopeDown;

            slopeUp = 3E-7;
            slopeDown = -5E-6;

            //****Slope Limit Minimum And Maximum***********
            const double slopeLimitMin = .001;
            const double slopeLimitMax = .0015;

            //****variable to store loop count
            int retryCount;


            detOfsOld = bulkROld = 0;
            bulkRConfigVal = detOfsConfigVal = 0;


            //****Need to feed first pass with values that are close to what we want in case of failure**
            mDut.Frequency_MHz = 1000;
            mDut.Amplitude_dBm = 10.0;

            mDut.RFState = true;

            mDut.AlcOpen = false;


            for (int yy = 0; yy < mCalFreqs.Count; yy++)
            {
                // The cal frequencies are ascending, so once one is above the unit's maximum, the
                // rest are too. Stopping here leaves the cal value lists shorter than mCalFreqs.
                if (mCalFreqs[yy] > mDut.MaxFrequency_MHz)
                {
                    // Now we cannot modfy the Calfeqs. We simply break out as we know the subsequent Calfreqs can not be used.
                    break;
                }
                mSA.Frequency_MHz = mCalFreqs[yy];
                mDut.Frequency_MHz = mCalFreqs[yy];

                mFrequency_Mhz = mCalFreqs[yy];

                mDut.AttenLevel_dB = -1;
                mDut.SetALCSpeedUp(true);

                refDacVals = GetRefDacValues();
                // The power limit is set to its maximum so it cannot clamp the output while the
                // reference DAC is stepped.
                mPowerLimitDac.ApplySetting(mPowerLimitDac.SettingUpperLimit);




                // Each frequency starts from the DAC values the instrument already holds. Without
                // a good starting point, the first correction is taken from the default slopes
                // alone.
                bulkROld = mBulkRDAC.ReadSetting();
                detOfsOld = mDetOffsetDAC.ReadSetting();


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, String.Format("\nFrequency: {0}", mFrequency_Mhz));


                // this is the main LOOP for the function
                retryCount = 0;
                // Each pass measures the four slopes and moves both DACs once. The detector offset
                // makes slope 0 match slope 1 at the low end, and bulk R makes slope 3 match slope
                // 2 at the high end.
                do
                {
                    retryCount++;
                    // After 6 passes the tolerance is relaxed from 0.4% to 0.8%, so a unit that
                    // oscillates near the target can still converge.
                    if (retryCount > 6)
                        tolerance = toleranceRelaxed;
                    else
                        tolerance = toleranceStrict;

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, String.Format("BulkR: {0}\tDet Offset: {1}", bulkROld, detOfsOld));

                    alcSlopeResults = MeasurePowerAtDACSettings(refDacVals, mCalFreqs[yy]);

                    if (!InTolerance(alcSlopeResults, tolerance))
                    {
                        // The slope estimates are updated from the measured change only from the
                        // second pass on, because the first pass has no previous result.
                        if (retryCount > 1)
                        {
                            // Skipped when the DAC did not move between passes, so there is no
                            // division by zero. The estimate is clipped to 50e-9..600e-9 so that
                            // one noisy measurement cannot cause a huge step.
                            if (bulkROld != bulkRConfigVal)
                            {
                                //****limit the slopes a bit so that adjeustment is not too crazy****
                                slopeUp = MiscUtils.clip((alcSlopeResults[3] - alcSlopeResults_last[3]) / (bulkROld - bulkRConfigVal), 50E-9, 600E-9);
                            }
                            if (detOfsOld != detOfsConfigVal)
                                slopeDown = MiscUtils.clip((alcSlopeResults[0] - alcSlopeResults_last[0]) / (detOfsOld - detOfsConfigVal), -20E-6, -8E-6); // for band crossing
                        }

                        bulkRConfigVal = bulkROld;
                        detOfsConfigVal = detOfsOld;

                        // The new settings are rounded to whole counts and held inside 500..4095
                        // for detector offset and 100..4000 for bulk R.
                        detOfsOld = MiscUtils.pround(MiscUtils.clip(detOfsOld + (alcSlopeResults[1] - alcSlopeResults[0]) / slopeDown, 500, 4095), 0);
                        bulkROld = MiscUtils.pround(MiscUtils.clip(bulkROld + (alcSlopeResults[2] - alcSlopeResults[3]) / slopeUp, 100, 4000), 0);

                        mBulkRDAC.ApplySetting(bulkROld);
                        mDetOffsetDAC.ApplySetting(detOfsOld);

                        alcSlopeResults_last = new List<double>(alcSlopeResults.ToArray());

                        if (AbortRequested) break;

                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, String.Format("BlkR: {0}   DetOFF: {1}    Bulkr Slope: {2}     Det Offset Slope: {3}", bulkROld, detOfsOld, slopeUp, slopeDown));
                    }
                } while (!InTolerance(alcSlopeResults, tolerance) && retryCount < 15);

                if (AbortRequested) break;

                // A count of 15 with the slopes still out of tolerance means non-convergence.
                // Failure is logged, but the last DAC values are still recorded.
                if (retryCount == 15 && !InTolerance(alcSlopeResults, tolerance))
                {
                    Status = PrimaryOutcome.Failure;
                    LoggingUtils.logErrorMessage(String.Format("Linearity.PerformLinearityAdjust"), String.Format("Unalbe to linearize alc after {0} adjustments!!", retryCount));
                }


                // The mid-range slope must lie between 0.001 and 0.0015 power units per DAC count,
                // or the unit fails.
                if ((alcSlopeResults[1] < slopeLimitMin) || (alcSlopeResults[1] > slopeLimitMax))
                {
                    Status = PrimaryOutcome.Failure;
                    LoggingUtils.logErrorMessage(String.Format("Linearity.PerformLinearityAdjust"), String.Format("The ALC Slope ({0}/Dac Count) is out of tolerance  ***** FAIL", alcSlopeResults[1]));
                }
                // One entry is added per completed frequency, in the same order as mCalFreqs.
                // StoreArrays depends on this pairing.
                mDetOfsCalValue.Add(detOfsOld);

                //****added this table 5/15/06 to get the DC level for most linear performance
                mBulkRCalValue.Add(bulkROld);

                IncrementProgress();
            }
            // Nothing is written to the instrument after an abort, so earlier cal arrays stay in
            // place.
            if (!AbortRequested)
            {
                StoreArrays();
                mDut.RefreshCals();
            }

        }

        /// <summary>
        /// Store cal arrays to arraystore.
        /// </summary>
        public virtual void StoreArrays()
        {
            // The fill is done in two passes, 0.1..3000 MHz and then 3000.001..6000 MHz. The
            // second pass starts from the result of the first, so the two bands are interpolated
            // separately and do not blend across the 3000 MHz boundary.
            MiscUtils.FillArrayWithNewIndex(ref mDetectorOffsetArrayTemp, mDetectorOffsetArray, mRfChainIndexArray, mDetOfsCalValue, mCalFreqs, .1, 3000, true);
            MiscUtils.FillArrayWithNewIndex(ref mDetectorOffsetArrayTemp, mDetectorOffsetArrayTemp, mRfChainIndexArray, mDetOfsCalValue, mCalFreqs, 3000.001, 6000, true);

            MiscUtils.FillArrayWithNewIndex(ref mBulkRArrayTemp, mBulkRArray, mRfChainIndexArray, mBulkRCalValue, mCalFreqs, .1, 3000, true);
            MiscUtils.FillArrayWithNewIndex(ref mBulkRArrayTemp, mBulkRArrayTemp, mRfChainIndexArray, mBulkRCalValue, mCalFreqs, 3000.001, 6000, true);

            // The results are copied element by element into the lists returned by
            // GetCalArrayForReadWrite, rather than replacing those lists.
            for (int i = 0; i < mDetectorOffsetArray.Count; i++)
            {
                mDetectorOffsetArray[i] = mDetectorOffsetArrayTemp[i];
                mBulkRArray[i] = mBulkRArrayTemp[i];
            }
        }

        private void DefaultDacs()
        {
            //**** Very Basic DAC PreSets***
            //**** These Might Change depending on how sensitive the DAC Loop Is***
            mBulkRDAC.ApplySetting(2200);
            mDetOffsetDAC.ApplySetting(1960);
        }

        /// <summary>
        /// Determine if we are in tolerance on the alc slopes.  
        /// Tolerance is a double which is percent above first slope.
        /// Second slope tolerance is double the first.
        /// There is no way our slopes should be allowed to be more than $tolerance off
        /// </summary>
        /// <param name="alcSlopes"></param>
        /// <param name="tolerance"></param>
        /// <returns></returns>
        protected virtual bool InTolerance(List<double> alcSlopes, double tolerance)
        {
            // Element 1 is the reference for the low-end slope and is allowed twice the tolerance.
            // Element 2 is the reference for the high-end slope. For example, slopes 0.00120 and
            // 0.00125 give 4%, which fails a tolerance of 0.004.
            bool InTol = true;
            double twiceTolerance = tolerance * 2;
            if (alcSlopes[1] != 0 && alcSlopes[2] != 0)
            {
                if (Math.Abs((alcSlopes[1] - alcSlopes[0]) / (alcSlopes[1])) > twiceTolerance)
                    InTol = false;

                if (Math.Abs((alcSlopes[3] - alcSlopes[2]) / (alcSlopes[2])) > tolerance)
                    InTol = false;
            }
            else
            {
                // A zero reference slope cannot be used as a divisor. Slopes from
                // MeasurePowerAtDACSettings are clipped to at least 0.0005, so they never trigger
                // this.
                throw new Exception("Error: slope of 0 encountered in Linearity.InTolerance");
            }

            return InTol;
        }   

        /// <summary>
        /// Measure and report power at certain ref dac settings.
        /// </summary>
        /// <param name="refDacValues"></param>
        /// <param name="freq_Mhz"></param>
        /// <returns></returns>
        protected List<double> MeasurePowerAtDACSettings(List<double> refDacValues, double freq_Mhz)
        {
            // Preallocated with zeros so each level can be assigned by index.
            List<double> pwrLevels = new List<double>(new double[refDacValues.Count]);
            List<double> Slopes = new List<double>();

            double intAbusLevel;

            for (int i = 0; i < refDacValues.Count; i++)
            {
                // ref dac setting
                mRefDac.ApplySetting(refDacValues[i]);
                
                // delay after ref_dac change
                // --------------
                Thread.Sleep(500);

                // Make power meas (about 1 sec)
                // ------------
                pwrLevels[i] = MiscUtils.pround(mSAMeas.MakeMeas(), -3);


                

                //*****Add Check that unit did not go unleveled*****
                if (mDut.unleveled && i > 0)
                {
                    if (freq_Mhz < 500 && (i == refDacValues.Count - 1) && mDut.IsuWave)
                    {
                    mBadOpAmpBandSwitch = true;
                    }
                    else
                    {
                        Status = PrimaryOutcome.Failure;
                        LoggingUtils.logErrorMessage(String.Format("Linearity.MeasurePowerAtDACSetiings"), String.Format("Error: Unit Went unleveled at Ref Dac = {0}, this unit has insufficent power", refDacValues[i]));
                    }
                }

                intAbusLevel = mIntAbus.MakeMeas();

                // report
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, String.Format("Ref Dac: {0}      Power: {1}    INT ABUS: {2}", refDacValues[i], pwrLevels[i], intAbusLevel));

            }
            //Calc Slope
            for (int i = 0; i < (refDacValues.Count - 1); i++)
            {
                // calculate slope
                Slopes.Add(MiscUtils.clip((pwrLevels[i + 1] - pwrLevels[i]) / (refDacValues[i + 1] - refDacValues[i]), 0.0005, 0.0025));

                // report
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Default, String.Format(" Slope {0}-{1} = {2}", i, i + 1, Slopes[i]));
            }

            return Slopes;
        }

        /// <summary>
        /// Calibration frequencies for the algorithm.
        /// </summary>
        /// <returns>List of calibration frequencies</returns>
        public virtual List<double> GetCalFreqs()
        {
            // The values must be ascending because PerformLinearityAdjust stops at the first one
            // above the maximum. 3000.001 places that point in the upper band of StoreArrays.
            return new List<double>(new double[] { 1000, 3000.001, 3500, 4000, 4500, 5000, 5500, 6000 });
        }

        /// <summary>
        /// Ref dac settings used for the power measurements at the current frequency.
        /// </summary>
        /// <returns>List of ref dac values</returns>
        public virtual List<double> GetRefDacValues()
        {
            List<double> refDacValues = new List<double>(new double[] { 11500, 19000, 27000, 38000, 49000 });
            // Above 3000 MHz the top setting drops to 47000, and to 45000 below 3900 MHz.
            if (mFrequency_Mhz > 3000)
            {
                refDacValues[4] = 47000;
                if (mFrequency_Mhz < 3900)
                    refDacValues[4] = 45000;

            }
            return refDacValues;
        }
    }
}
