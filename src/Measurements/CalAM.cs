/*
 * Calibrates the AM path of the generator under test against a spectrum analyzer and keeps the
 * results in three four-entry cal arrays on the generator: AM gain, offset post ALC gain and
 * offset pre ALC gain. UserSetup checks that the analyzer answers and is a supported model, reads
 * the arrays, sets the analyzer up for a zero-span power reading, and requires the generator to
 * leave its internal frequency reference. If the analyzer check fails, mConnectionSuccess stays
 * false and UserRun aborts at once. Otherwise UserRun writes default arrays, runs the offset
 * adjustment and, only if that passes, the gain adjustment, writing each array back after its own
 * step passes. Both adjustments store each result at slot 2 × frequency index + AM-type index and
 * take target power from GetPowerSetting, which caches its cal tables.
 */
using System;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.SS;
using Agilent.SS.Measurement;
using Agilent.Etms.Drivers.Interfaces;
using RpcDrivers;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using System.Threading;
using Array = System.Array;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>
	/// Holds state across the framework's setup, run and cleanup calls. UserSetup fills
	/// mConnectionSuccess, mIsMw, the array names and the three cal lists, and UserRun and the
	/// adjustment methods read them.
	/// </summary>
	[CalTestAlgorithmAttribute(130, "AM Calibration", OperationTypeEnum.OP_CALIBRATION)]
	[DesignerCategory("Code")]
    public class CalAM : MxgAdjustmentBase
	{
		public CalAM(IContainer container) : base(container)
		{
			
		}
		public CalAM() {
			
		}

        /// <summary>
        /// Analyzer submodule used for every power reading; UserAssemble fetches it by the same SA
        /// name.
        /// </summary>
        [Resource(ResourceKind.Submodule, "SA")]
        private ISpectrumAnalyzer mSpecAnalyzer = null;
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Fetched by the same SA name the Resource attribute on the field declares.
            mSpecAnalyzer = (ISpectrumAnalyzer)base.SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);
        }

        #region User Functions (Init, Cleanup, Run)

        /// <summary>
        /// Prepares both instruments before UserRun. Each early return leaves mConnectionSuccess
        /// false, which UserRun turns into an Aborted outcome. A generator that stays on its
        /// internal reference ends setup with an exception instead.
        /// </summary>
        protected override void UserSetup()
		{
            base.UserSetup();
            CalibrationBegin();

            // For these models mIsMw switches GetPowerSetting to the MW cal tables and
            // PerformOffsetAdjustment to the MW level DAC. It must be set before GetPowerSetting
            // first runs, because that call caches the tables for the band chosen then.
            if (Dut.ModelNumber == "N5183B" || Dut.ModelNumber == "N5173B" || Dut.ModelNumber == "N5183N")
            {
                mIsMw = true;
            }

            for (int i = 0; i < mGainCalArray.Count; i++)
            {
                mGainCalArray.Add(0.0);
                mOffsetPostCalArray.Add(0);
                mOffsetPreCalArray.Add(0);
            }

            mAmGainArrayName = "RF: ALC AM MOD GAIN";
            mAmOffsetPostArrayName = "RF: ALC AM MOD OFFSET POST ALC GAIN";
            mAmOffsetPreArrayName = "RF: ALC AM MOD OFFSET PRE ALC GAIN";

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Reading AM Cal Arrays for modification --> Begin");
            // These reads replace the empty lists the fields start with. DefaultCalArrays and both
            // adjustments index entries 0 to 3, so each array read here needs at least four
            // entries.
            mGainCalArray = GetCalArrayForReadWrite(mAmGainArrayName);
            mOffsetPostCalArray = GetCalArrayForReadWrite(mAmOffsetPostArrayName);
            mOffsetPreCalArray = GetCalArrayForReadWrite(mAmOffsetPreArrayName);
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Reading AM Cal Arrays for modification --> End");

            // Analyzer settings for the measurement. A span of 0 gives a time-domain reading at
            // mFrequency_MHz[0], and the 0.001 s sweep time matches the sweepTime_s both
            // adjustments pass to their iterations.
            bool bPreampOnState = false;
            double referenceLevel_dBm = 10.0;
            double resBW_MHz = 3.0;
            double freqSpan_Hz = 0;
            int att_dB = -1;
            int sweepNumPoints = 300;
            int numSweepPoints = 601;
            int numAverages = 25;
            double sweepTime_s = 0.001;
            string SweepTimeMode = "Normal";
            string resBwMode = "Band";
            bool useInternalRef = true;
            bool useExternalRefOut = true;

            string dispStr = "";
            bool bPxaOk = false;
            string modelNumber = "";

            try
            {
                // Waits 5 s before polling. CheckPxaReady can then poll for about 150 s more, and
                // a status string it cannot parse throws into the catch below.
                MiscUtils.sleep(5000);
                bPxaOk = CheckPxaReady();

                if (!bPxaOk)
                {
                    dispStr = "PXA is not ready to communicate.  Either locked up or busy";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);
                    mConnectionSuccess = false;
                    return;
                }

                mSpecAnalyzer.OperationComplete();
                modelNumber = mSpecAnalyzer.ModelNumber;

                dispStr = "AM Calibration using SA: " + modelNumber;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);

            }
            catch
            {
                dispStr = "Can not communicate w/ SA - ABORTING";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);
                mConnectionSuccess = false;
                return;
            }

            // Supported analyzers are matched by substring, so any model string containing one of
            // these codes counts. Any other model returns with mConnectionSuccess false and leaves
            // the analyzer unconfigured.
            if (modelNumber.Contains("E4440A") || modelNumber.Contains("E4443A") ||
                modelNumber.Contains("E4445A") || modelNumber.Contains("E4446A") || modelNumber.Contains("E4448A"))
            {
                mModelType = SpecAnalyzerModelType.E4440x;
                mConnectionSuccess = true;
            }
            else if (modelNumber.Contains("N9020A"))
            {
                mModelType = SpecAnalyzerModelType.N9020x;
                mConnectionSuccess = true;
            }
            else if (modelNumber.Contains("N9030"))
            {
                mModelType = SpecAnalyzerModelType.N9030x;
                mConnectionSuccess = true;
            }
            else if (modelNumber.Contains("N9040"))
            {
                mModelType = SpecAnalyzerModelType.N9040x;
                mConnectionSuccess = true;
            }
            else
            {
                mModelType = SpecAnalyzerModelType.Unknown;
                mConnectionSuccess = false;
                return;
            }

            MiscUtils.sleep(1000);

            // Configuration is skipped on abort, which also leaves mSpecAnalyzerMeasObj null. Each
            // step in UserRun that uses it runs only while AbortRequested is false.
            if (!AbortRequested)
            {
                /* SA settings to be used during initial 'Frequency Response' portion of this cal*/
                mSpecAnalyzer.Reset();
                mSpecAnalyzer.Align("OFF");
                mSpecAnalyzer.Frequency_MHz = mFrequency_MHz[0];
                mSpecAnalyzer.FrequencySpan_MHz = freqSpan_Hz / 1000000;
                mSpecAnalyzer.ReferenceLevel_dBm = referenceLevel_dBm;
                mSpecAnalyzer.ResolutionBandwidth_MHz = resBW_MHz;
                mSpecAnalyzer.Attenuation_dB = att_dB;
                mSpecAnalyzer.SweepType = "SWE";
                mSpecAnalyzer.SweepTime_s = sweepTime_s;
                mSpecAnalyzer.SweepNumPoints = numSweepPoints;
                mSpecAnalyzer.NumAverages = numAverages;
                mSpecAnalyzer.PreampOnState = bPreampOnState;
                mSpecAnalyzer.InternalReferenceState = useInternalRef;
                mSpecAnalyzer.InternalReferenceOutState = useExternalRefOut;

                // Every MakeMeas call in the adjustments goes through this one object. The
                // settings made here therefore hold for all readings, except attenuation,
                // reference level and frequency, which each adjustment loop rewrites.
                mSpecAnalyzerMeasObj = new SpecAnalyzerMeas(mSpecAnalyzer, "SA Delta Power Measurement", 0.0, sweepNumPoints, numAverages, false, resBwMode, SweepTimeMode);

                // The marker band covers 5 % to 95 % of the sweep time. With 0.001 s that is
                // 0.00005 s to 0.00095 s, so the sweep edges stay out of the reading.
                mSpecAnalyzer.MarkerSetBand(sweepTime_s * 0.05, sweepTime_s * .95);
            }
            // Lets the generator choose its reference source, then polls for up to 5 s until it
            // reports it is off its internal reference. Timing out throws, so setup fails rather
            // than calibrating on the internal reference.
            Dut.WriteDevice("ROSC:SOURCE:AUTO ON");
            Dut.OperationComplete();

            DateTime target = DateTime.Now.Add(new TimeSpan(0, 0, 5));
            bool GetSenseState;

            do
            {
                GetSenseState = !Dut.InternalFrequencyReference;
            } while (!GetSenseState && DateTime.Now.CompareTo(target) < 0);

            if (!GetSenseState)
            {
                dispStr = "DUT did not sense the external 10 MHz reference.  Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.";
                throw new Exception(dispStr);
            }

        }



		/// <summary>
		/// RefreshCals and FlushCal run before the generator and analyzer are reset. CalibrationEnd
		/// pairs with the CalibrationBegin call in UserSetup.
		/// </summary>
		protected override void UserCleanup()
		{
            base.UserCleanup();
            Dut.RefreshCals();
            Dut.FlushCal();
            mDut.Reset();
            mSpecAnalyzer.Preset();
            
            CalibrationEnd();

        }

		/// <summary>
		/// Runs the steps in a fixed order, each gated by AbortRequested: default arrays, generator
		/// setup, offset adjustment, then gain adjustment only if the offsets passed. Each array is
		/// written back only after its own step passes, so a failed gain step leaves the adjusted
		/// offsets and the default gains on the generator.
		/// </summary>
		public override PrimaryOutcome UserRun(object[] vars)
		{
            bool bPassed = true;

            // UserSetup returned early: the SA did not answer or is not a model this cal takes.
            if (!mConnectionSuccess)
            {
                Status = PrimaryOutcome.Aborted;
                return Status;
            }

            // The totals match the IncrementProgress calls: 1 + 1 + offset passes + 1 + 1 + gain
            // passes + 1, with one pass per frequency and AM type. One frequency gives 2 + 2
            // passes, so 9 steps; two frequencies give 4 + 4, so 13.
            if (Dut.MaxFrequency_MHz <= 3000)
            {
                SetProgressBarTotalSteps(9);
            }
            else
            {
                SetProgressBarTotalSteps(13);
            }

            // Defaults go to the generator first, so every slot holds a usable value, including
            // slots for a frequency this run skips.
            if (!AbortRequested)
            {
                DefaultCalArrays();                
                IncrementProgress();
            }

            if (!AbortRequested)
            {
                // The REF_CTL value depends on IsTripleLoop. The same write is repeated before the
                // gain step.
                if (Dut.IsTripleLoop)
                    Dut.WriteLatch("RF: REF_CTL", 0x11);
                else
                    Dut.WriteLatch("RF: REF_CTL", 0x2);

                // Returns true in every case. It leaves the generator at mFrequency_MHz[0] with AM
                // on.
                bool setupOk = SetupDutForAdjustment(mFrequency_MHz[0]);
                IncrementProgress();
            }
            DateTime tminus, tplus;
            TimeSpan elapsedTime;

            if (!AbortRequested)
            {
                tminus = DateTime.Now;
                // bPassed is still true here, so PerformOffsetAdjustment always runs once this
                // branch is reached. It fills both offset lists in place and also sets Status on
                // abort or failure.
                bPassed = bPassed && PerformOffsetAdjustment(mSpecAnalyzerMeasObj, mFrequency_MHz, mOffsetPostCalArray, mOffsetPreCalArray);
                tplus = DateTime.Now;
                elapsedTime = tplus - tminus;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, $"PerformOffsetAdjustment(...) took {elapsedTime.TotalSeconds} Sec\n\n");

                if (bPassed && !AbortRequested)
                {
                    // Offsets are written and refreshed before the gain step, so the gain
                    // iterations measure with the new offsets in effect.
                    Dut.WriteCalArray(mAmOffsetPostArrayName, mOffsetPostCalArray);
                    Dut.WriteCalArray(mAmOffsetPreArrayName, mOffsetPreCalArray);
                    Dut.RefreshCals();
                    IncrementProgress();
                }
            }
            if (bPassed && !AbortRequested)
            {
                if (Dut.IsTripleLoop)
                    Dut.WriteLatch("RF: REF_CTL", 0x11);
                else
                    Dut.WriteLatch("RF: REF_CTL", 0x2);

                // Waits 2 s after the REF_CTL write before the gain step starts measuring.
                MiscUtils.sleep(2000);
                IncrementProgress();
            }

            if (bPassed && !AbortRequested)
            {
                tminus = DateTime.Now;
                bPassed = bPassed && PerformGainAdjustment(mSpecAnalyzerMeasObj, mFrequency_MHz, mGainCalArray);
                tplus = DateTime.Now;
                elapsedTime = tplus - tminus;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, $"PerformGainAdjustment(...) took {elapsedTime.TotalSeconds} Sec\n\n");

                if (bPassed && !AbortRequested)
                {
                    Dut.WriteCalArray(mAmGainArrayName, mGainCalArray);
                    Dut.RefreshCals();
                    IncrementProgress();
                }
            }

            // This final status replaces whatever the adjustment methods set. Abort takes priority
            // over failure, and a run that skipped the gain step because the offsets failed ends
            // as Failed.
            if (AbortRequested == true)
            {
                Status = PrimaryOutcome.Aborted;
            }
            else if (bPassed == false)
            {
                Status = PrimaryOutcome.Failed;
            }
            else
            {
                Status = PrimaryOutcome.Passed;
            }

            return Status;
		}
        /// <summary>
        /// Resets the generator, checks its error queue, and sets the frequency and its cal-table
        /// power. It then turns RF output and AM on at 100 % linear depth with DC coupling. AM:SOUR
        /// INT is sent before AM:SOUR EXT, so the source ends as EXT until PerformOffsetAdjustment
        /// sends INT again.
        /// </summary>
        private bool SetupDutForAdjustment(double frequency_MHz)
        {
            Dut.Reset();
            MxgCalUtils.checkInstErrors(Dut);

            Dut.Frequency_MHz = frequency_MHz;
            Dut.Amplitude_dBm = GetPowerSetting(frequency_MHz);

            Dut.WriteDevice("OUTP:STAT ON");
            Dut.WriteDevice("OUTP:MOD ON");
            Dut.WriteDevice("AM:SOUR INT");
            Dut.WriteDevice("AM:SOUR EXT");
            Dut.WriteDevice("AM:EXT:COUP DC");
            Dut.WriteDevice("AM:TYPE LIN");
            Dut.WriteDevice("AM:DEPT 100");
            Dut.WriteDevice("AM:STAT ON");

            return true;
        }
        /// <summary>
        /// Fills entries 0 to 3 of all three lists in memory and writes them to the generator,
        /// checking its error queue between writes. Entries 0 and 2 are the linear slots for the
        /// first and second frequency and get 0.2. Entries 1 and 3 are the exponential slots and
        /// get 0.07. All offsets become 0.
        /// </summary>
        private void DefaultCalArrays()
        {
            // Because of the way the AM Gain adjustment is performed
            // we must always have a default value.  
            // Therefore, I chose min ratings to build a typical array.

            double gainInDesignEq = 0.2;  // 80 % AM w/ lin AM at these freqs.
            double gainInBypass = 0.07;  // 40 % AM

            int offsetPost = 0;
            int offsetPre = 0;

            // Unlike Offset adjustment, this cal routine never 
            // interpolates.  So, the whole array should be written 
            // to a acceptable value before executing the test.


            for (int i = 0; i < 4; i++)
            {
                // USING gainIn... correctly assumes that the mGainCalArray has 4 element s
                mGainCalArray[i] = gainInDesignEq;
                mOffsetPostCalArray[i] = offsetPost;
                mOffsetPreCalArray[i] = offsetPre;
            }
            // Overwrites the exponential slots after the loop set all four entries to the linear
            // value.
            mGainCalArray[1] = gainInBypass;
            mGainCalArray[3] = gainInBypass;

            MxgCalUtils.checkInstErrors(Dut);
            Dut.WriteCalArray(mAmGainArrayName, mGainCalArray);
            MxgCalUtils.checkInstErrors(Dut);
            Dut.WriteCalArray(mAmOffsetPostArrayName, mOffsetPostCalArray);
            MxgCalUtils.checkInstErrors(Dut);
            Dut.WriteCalArray(mAmOffsetPreArrayName, mOffsetPreCalArray);
            MxgCalUtils.checkInstErrors(Dut);
            // RefreshCals follows the writes, as it does after every WriteCalArray in this class.
            Dut.RefreshCals();
        }

		/// <summary>
		/// For each frequency up to the generator maximum and each AM type, it first reads the CW
		/// power with AM off as the target. It then runs two minimize-offset iterations against
		/// that target: one on the reference (or MW level) DAC with the AM input gain DAC at 0, one
		/// on the signed AM_CAL_OFFSET latch with that gain DAC at 4095. The post result is the DAC
		/// change from its start value; the pre result is the absolute offset setting. A magnitude
		/// over 500 or a failed iteration (stored as -9999) fails the step.
		/// </summary>
		private bool PerformOffsetAdjustment(SpecAnalyzerMeas saMeasObj, List<double> frequency_MHz, List<double> offsetPostArray, List<double> offsetPreArray)
        {
            bool performOffsetAdjustment_Passed = true;

            string dispStr;
            string funcName = "CalAM.PerformOffsetAdjustment";
            string postIterationName;
            string preIterationName;
            string AlcGainDacBb_Addr = "RF: ALC_AM_INPUT_GAIN_DAC";
            string AmCalScale_Addr = "RF: AM_CAL_SCALE";
            string AmCalOffset_Addr = "RF: AM_CAL_OFFSET";
            string esgRefDac_Addr = "RF: ALC_REF_DAC";
            double initialRefDac = 0;
            double newRefDac = 0;
            double initialOffsetVal = 0;
            double newOffsetVal = 0;
            double offsetAdjPost = 0;
            double offsetAdjPre = 0;
            // getMaxFreq is divided by 1e6, so it is taken in Hz and compared below against values
            // in MHz.
            double maxFreq_MHz = MxgUtilities.getMaxFreq(Dut) / 1000000.0;
            double cwPower_dBm = 0;
            double measPower_dBm = 0;
            double tolerance = 0;
            double initialMeas_dBm = 0.0;
            // Indexed [frequency, type]. Linear depth is 50 % at the first frequency and 70 % at
            // the second. The exponential entry -10 is sent negated, as AM:EXP 10 dB.
            double[,] amCalDepth = new double[,] { { 50, -10 }, { 70, -10 } };

            // 1000 / 1e6 = 0.001 s, the same sweep time UserSetup gives the analyzer.
            double sweepTime_s = 1000 / 1000000.0;
            int RH_MaxReferenceAttenuation_dB = 35;

            int numFrequencies = 2;
            int numAmTypes = 2;
            int resultLCOR = 0;
            int iterationCount = 0;

            // Min bbloop voltage change we should expect 
            int maxPostOffset = 500;
            // Both limits are also passed to UpdateIndexedResult as symmetric ±500 bounds.
            int maxPreOffset = 500;


            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n\n\n AM Offset Adjustment Cal -> BEGIN");
            // MW models drive their level DAC instead of the RF ALC reference DAC. The same
            // address is read back with ReadLatch below.
            if (mIsMw)
            {
                esgRefDac_Addr = "MW: ALC_LVL_DAC";
            }
            // Unsigned range 0 to 65535 for the post iteration. The offset setting below is
            // signed, -32768 to 32768 in 16 bits, so the pre iteration can move either way from 0.
            DacSetting refDac = new DacSetting(Dut, esgRefDac_Addr, 1.0, 0.0, 65535.0, 1.0);

            SignedDacSetting offsetSetting = new SignedDacSetting(Dut, AmCalOffset_Addr, 0.0, -32768.0, 32768.0, 1.0, 16);
            // Both iterations share saMeasObj and start with a desired measurement of 0.
            // DesiredMeas and the iteration name are set in each pass before minimizeOffset runs.
            MinimizeOffsetIteration offsetIterPost = new MinimizeOffsetIteration("", refDac, saMeasObj, 0, measPower_dBm, initialMeas_dBm, sweepTime_s, tolerance, RH_MaxReferenceAttenuation_dB);
            MinimizeOffsetIteration offsetIterPre = new MinimizeOffsetIteration("", offsetSetting, saMeasObj, 0, measPower_dBm, initialMeas_dBm, sweepTime_s, tolerance, RH_MaxReferenceAttenuation_dB);

            // A generator reaching 3000 MHz or less runs only mFrequency_MHz[0], 900 MHz. Above
            // that the 3500 MHz point is added, and the check inside the loop still skips any
            // point over the maximum.
            if (maxFreq_MHz <= 3000)
            {
                numFrequencies = 1;
            }

            for (int freqIndex = 0; freqIndex < numFrequencies && !AbortRequested; freqIndex++)
            {
                if (frequency_MHz[freqIndex] <= maxFreq_MHz)
                {
                    Dut.Frequency_MHz = frequency_MHz[freqIndex];
                    cwPower_dBm = GetPowerSetting(frequency_MHz[freqIndex]);
                    // Attenuation and reference level follow the expected power. For cwPower_dBm =
                    // -5, Math.Floor(2) + 10 gives 12 dB, and the reference level is 0 dBm.
                    mSpecAnalyzer.Attenuation_dB = (int)(Math.Floor(cwPower_dBm + 7) + 10);
                    mSpecAnalyzer.ReferenceLevel_dBm = cwPower_dBm + 5;
                    Dut.Amplitude_dBm = GetPowerSetting(frequency_MHz[freqIndex]);
                    mSpecAnalyzer.Frequency_MHz = frequency_MHz[freqIndex];

                    // With AM off the reading is the carrier level. It is taken once per
                    // frequency, after 2 s of settling, and is the target for both AM types.
                    Dut.WriteDevice("AM:STAT OFF");
                    MiscUtils.sleep(2000);
                    initialMeas_dBm = saMeasObj.MakeMeas();

                    for (int ampType_i = 0; ampType_i < numAmTypes && !AbortRequested; ampType_i++)
                    {

                        if (ampType_i == 0)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MED, string.Format("\nCalibrating Linear AM Offsets at {0} MHz\n", frequency_MHz[freqIndex]));
                            Dut.WriteDevice("AM:TYPE LIN");
                            Dut.WriteDevice($"AM:DEPT {amCalDepth[freqIndex, ampType_i]}");
                            postIterationName = $"MinimizeOffset Iteraton - AM Offset Post ({frequency_MHz[freqIndex],4:g4} MHz,Lin,";
                            preIterationName = $"MinimizeOffset Iteraton - AM Offset Pre ({frequency_MHz[freqIndex],4:g4} MHz,Lin,";
                        }
                        else
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MED, string.Format("\nCalibrating Exponential AM Offsets at {0} MHz\n", frequency_MHz[freqIndex]));
                            Dut.WriteDevice("AM:TYPE EXP");
                            Dut.WriteDevice($"AM:EXP {-amCalDepth[freqIndex, ampType_i]} dB");
                            postIterationName = $"MinimizeOffset Iteraton - AM Offset Post ({frequency_MHz[freqIndex],4:g4} MHz,Exp,";
                            preIterationName = $"MinimizeOffset Iteraton - AM Offset Pre ({frequency_MHz[freqIndex],4:g4} MHz,Exp,";
                        }

                        // Read before AM is turned on in this pass. It is the start point of the
                        // post iteration, so the post result is measured relative to it.
                        initialRefDac = Dut.ReadLatch(esgRefDac_Addr);
                        dispStr = "Init RefDac/LevDac setting (CW mode): " + initialRefDac;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);
                        Dut.WriteDevice("AM:STAT ON");
                        Dut.WriteDevice("AM:SOUR INT");
                        postIterationName = postIterationName + "Int)";
                        preIterationName = preIterationName + "Int)";

                        // Zeroes path select, input gain DAC, cal offset and cal scale, so the
                        // post iteration runs with those latches at 0.
                        Dut.WriteLatch("RF: AM1_PATH_SEL", 0);
                        Dut.WriteLatch(AlcGainDacBb_Addr, 0);
                        Dut.WriteLatch(AmCalOffset_Addr, 0);
                        Dut.WriteLatch(AmCalScale_Addr, 0);

                        MiscUtils.sleep(100);
                        // This reading is only logged; the iteration makes its own measurements.
                        measPower_dBm = saMeasObj.MakeMeas();
                        dispStr = "CW power. Target power before AM is applied: " + initialMeas_dBm + "dBm";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);
                        dispStr = "Power after AM is applied w/ max Attenuation (Post): " + measPower_dBm + "dBm\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);


                        // set iteration for Post
                        offsetIterPost.IterationName = postIterationName;
                        offsetIterPost.DesiredMeas = initialMeas_dBm;
                        // Seeding SettingValue with the current DAC value lets the result be
                        // computed as SettingValue minus initialRefDac. For example, a start of
                        // 30000 ending at 30120 stores +120.
                        offsetIterPost.SettingValue = initialRefDac;

                        /*First, we are trying to get the proper pre gain value from the ALC assuming FWLB or 0 Offset Correction */
                        if (!IterationRoutines.minimizeOffset(offsetIterPost, out resultLCOR, out iterationCount))
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "Iteration failed during offset adjustment.  Cal will be logged as FAIL.");
                            performOffsetAdjustment_Passed = false;
                            // -9999 is outside ±500, so the range check below also flags it, and
                            // the stored value marks the failed slot.
                            offsetAdjPost = -9999;
                        }
                        else
                        {
                            offsetAdjPost = offsetIterPost.SettingValue - initialRefDac;
                        }

                        // For the pre stage the input gain DAC is set to 4095 and the reference
                        // DAC to its post result, so AM_CAL_OFFSET is tuned with that level in
                        // place.
                        Dut.WriteLatch(AlcGainDacBb_Addr, 4095);

                        refDac.ApplySetting(offsetAdjPost + initialRefDac);

                        offsetIterPre.IterationName = preIterationName;
                        offsetIterPre.DesiredMeas = initialMeas_dBm;
                        // Starts the signed offset at 0. The stored pre result is the final
                        // absolute setting, not a change from a start value.
                        offsetIterPre.ApplySetting(0);

                        MiscUtils.sleep(100);
                        measPower_dBm = saMeasObj.MakeMeas();

                        newRefDac = Dut.ReadLatch(esgRefDac_Addr);
                        dispStr = "New RefDac/LevDac setting (AM mode): " + newRefDac;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);
                        dispStr = "CW power. Target power before AM is applied: " + initialMeas_dBm + "dBm";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);
                        dispStr = "Power after AM is applied w/ max Attenuation (Pre): " + measPower_dBm + "dBm\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);

                        initialOffsetVal = Dut.ReadLatch(AmCalOffset_Addr);
                        dispStr = "Initial RF: AM_CAL_OFFSET : " + initialOffsetVal;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);

                        /*Second, we are setting the pre gain Offset as the SA is now providing us with a better referenced power level to work with.  The maximum pre gain can never 
                        * exceed the value we came up with in adjustment #1 as this is the maximum voltage amplitude that the ALC loop will look for.*/

                        if (!IterationRoutines.minimizeOffset(offsetIterPre, out resultLCOR, out iterationCount))
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "Iteration failed during offset adjustment.  Cal will be logged as FAIL.");
                            performOffsetAdjustment_Passed = false;
                            offsetAdjPre = -9999;
                        }
                        else
                        {
                            offsetAdjPre = offsetIterPre.SettingValue;
                        }

                        newOffsetVal = Dut.ReadLatch(AmCalOffset_Addr);
                        dispStr = "New RF: AM_CAL_OFFSET : " + newOffsetVal;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);
                        dispStr = $"AM {frequency_MHz[freqIndex]} MHz {((ampType_i == 0) ? "Lin" : "Exp")} Post Offset value (Ref DAC):  {(int)offsetAdjPost:d}";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);
                        dispStr = $"AM {frequency_MHz[freqIndex]} MHz {((ampType_i == 0) ? "Lin" : "Exp")} Pre Offset value (Cal Offset):  {(int)offsetAdjPre:d}\n";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);

                        // Out-of-range values do not stop the loop. They are still stored and
                        // reported, and later frequencies and types still run.
                        if ((Math.Abs(offsetAdjPost) > maxPostOffset))
                        {
                            performOffsetAdjustment_Passed = false;
                            dispStr = $"AM Offset failed because resulting post value ({(int)offsetAdjPost:d}) indicates\na problem in the AM baseband path.\n";
                            LoggingUtils.logErrorMessage(funcName, dispStr);
                        }

                        if ((Math.Abs(offsetAdjPre) > maxPreOffset))
                        {
                            performOffsetAdjustment_Passed = false;
                            dispStr = $"AM Offset failed because resulting pre value ({(int)offsetAdjPre:d}) indicates\na problem in the AM baseband path.\n";
                            LoggingUtils.logErrorMessage(funcName, dispStr);
                        }

                        // M1 am typ lin neg, M2 am typ lin pos,  M3 typ exp neg,   M4 typ exp pos
                        int gainCalScaleIndexPost = (int)(2 * (Math.Pow(2, freqIndex) - 1) + (Math.Pow(2, ampType_i) - 1));
                        // 2 × (2^freqIndex − 1) + (2^ampType_i − 1) equals 2 × freqIndex +
                        // ampType_i for indices 0 and 1: (0,0)→0, (0,1)→1, (1,0)→2, (1,1)→3.
                        int gainCalScaleIndexPre = (int)(2 * (Math.Pow(2, freqIndex) - 1) + (Math.Pow(2, ampType_i) - 1));

                        offsetPostArray[(int)(2 * (Math.Pow(2, freqIndex) - 1) + (Math.Pow(2, ampType_i) - 1))] = offsetAdjPost;
                        // Writes into the caller's lists in place. UserRun writes these same lists
                        // to the generator only after the whole step passes.
                        offsetPreArray[(int)(2 * (Math.Pow(2, freqIndex) - 1) + (Math.Pow(2, ampType_i) - 1))] = offsetAdjPre;

                        // store results
                        UpdateIndexedResult(mAmOffsetPostArrayName, (int)(2 * (Math.Pow(2, freqIndex) - 1) + (Math.Pow(2, ampType_i) - 1)), offsetAdjPost, "", maxPostOffset, -maxPostOffset);
                        // Each slot is reported against limits -500 to 500.
                        UpdateIndexedResult(mAmOffsetPreArrayName, (int)(2 * (Math.Pow(2, freqIndex) - 1) + (Math.Pow(2, ampType_i) - 1)), offsetAdjPre, "", maxPreOffset, -maxPreOffset);

                        IncrementProgress();
                    }
                }
            }

            // AM is turned off once after all passes, including when an abort ended the loops
            // early.
            Dut.WriteDevice("AM:STAT OFF");

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n   --->> Resulting AM Offset Cal Arrays  <<---");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\nIndex,  RF:ALC AM MOD OFFSET,  RF:ALC AM MOD OFFSET ");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "  #  ,     Pre ALC GAIN     ,      POST ALC GAIN");
            // Prints every slot of both lists. Slots for a frequency not measured show the 0 that
            // DefaultCalArrays put there.
            for (int i = 0; i < offsetPostArray.Count; i++)
            {
                dispStr = $"   {i,-8:g4},   {offsetPreArray[i],-14:g7},       {offsetPostArray[i],-14:g7}";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n");

            // Status is set here too, but UserRun replaces it. The return value is what decides
            // whether the offset arrays are written.
            if (AbortRequested)
            {
                dispStr = "An ABORT has been requested during PerformOffsetAdjustment(..).\n";
                dispStr = dispStr + "Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);
                Status = PrimaryOutcome.Aborted;
            }
            else if (performOffsetAdjustment_Passed)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "AM Offset Adjustment Calibration -> PASSED ");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "AM Offset Adjustment Calibration -> FAILED ");
                Status = PrimaryOutcome.Failed;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n");

            return performOffsetAdjustment_Passed && !AbortRequested;
        }

        /// <summary>
        /// For each frequency and AM type, it applies the stored gain for that slot and measures a
        /// reference power. With the modulation held at DC by SetAmState, it then drives
        /// AmGainSetting through a minimize-offset iteration until power falls below the reference
        /// by the AM depth. Linear slots also run an upper-side iteration and combine the two
        /// results. Linear results above 0.625 or exponential results above 0.75 fail the step.
        /// </summary>
        private bool PerformGainAdjustment(SpecAnalyzerMeas saMeasObj, List<double> frequency_MHz, List<double> gainArray)
        {
            bool performGainAdjustment_Passed = true;
            // Same depths as amCalDepth in the offset adjustment: 50 % and 70 % linear, and 10 dB
            // exponential.
            double[,] AmPkCalDepth = new double[,] { { 50, -10 }, { 70, -10 } };

            string dispStr = "";
            string funcName = "CalAM.performGainAdjustment";
            string iterationName = "";
            double maxFreq_MHz = MxgUtilities.getMaxFreq(Dut) / 1000000.0;
            double measPower_dBm = 0;
            double cwPower_dBm = 0;
            double gainAdjExp = 0;
            double gainAdjLin = 0;
            double tolerance = 0;
            double newGainCorrection = 1;
            double sweepTime_s = 1000 / 1000000.0;
            double initialMeas_dBm = 0.0;
            double referenceMeas_dBm = 0;


            int numFrequencies = 2;
            int numAmTypes = 2;
            int resultLCOR = 0;
            int i, j;
            int k = 0;
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n\n\n AM Gain Adjustment Cal -> BEGIN");

            AmGainSetting setting = new AmGainSetting(Dut);

            int RH_MaxReferenceAttenuation_dB = 35;

            // One iteration object serves every pass. Its first start value comes from
            // gainArray[0], and DesiredMeas is reset before each minimizeOffset call.
            MinimizeOffsetIteration offsetIter = new MinimizeOffsetIteration("", setting, saMeasObj, gainArray[0], measPower_dBm, initialMeas_dBm, sweepTime_s, tolerance, RH_MaxReferenceAttenuation_dB);
            if (maxFreq_MHz <= 3000)
            {
                numFrequencies = 1;
            }

            // Unlike the offset step, frequency, power and analyzer settings are written before
            // the maximum-frequency check, so a skipped frequency still leaves them applied.
            for (i = 0; i < numFrequencies && !AbortRequested; i++)
            {
                Dut.Frequency_MHz = frequency_MHz[i];

                cwPower_dBm = GetPowerSetting(frequency_MHz[i]);
                mSpecAnalyzer.Attenuation_dB = (int)(Math.Floor(cwPower_dBm + 7) + 10);
                mSpecAnalyzer.ReferenceLevel_dBm = cwPower_dBm + 5;
                Dut.Amplitude_dBm = cwPower_dBm;
                mSpecAnalyzer.Frequency_MHz = frequency_MHz[i];

                if (frequency_MHz[i] <= maxFreq_MHz)
                {
                    for (j = 0; j < numAmTypes && !AbortRequested; j++)
                    {
                        // Reset on each pass, so in the exponential pass the correction below
                        // multiplies by 1 and leaves the gain found unchanged.
                        newGainCorrection = 1;

                        if (j == 0)
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MED, string.Format("\nCalibrating Linear AM Gain at {0} MHz\n", frequency_MHz[i]));
                            Dut.WriteDevice("AM:TYPE LIN");
                            Dut.WriteDevice($"AM:DEPT {AmPkCalDepth[i, j]}");
                            iterationName = $"MinimizeOffset Iteraton - AM Gain({frequency_MHz[i],4:g4} MHz,Lin,";
                        }
                        else
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.MED, string.Format("\nCalibrating Exponential AM Gain at {0} MHz\n", frequency_MHz[i]));
                            Dut.WriteDevice("AM:TYPE EXP");
                            Dut.WriteDevice($"AM:EXP {-AmPkCalDepth[i, j]} dB");
                            iterationName = $"MinimizeOffset Iteraton - AM Gain({frequency_MHz[i],4:g4} MHz,Exp,";
                        }

                        Dut.WriteDevice("AM:STAT ON");
                        Dut.WriteLatch("RF: AM_CAL_SCALE", 32768);
                        iterationName = iterationName + "Int)";

                        Dut.WriteLatch("RF: AM1_PATH_SEL", 0);
                        Dut.WriteLatch("RF: AM1_PATH_SCALE", 32768);
                        Dut.WriteLatch("RF: AM1_PATH_OFFSET", 0);

                        // Re-Initialize iteration variables 

                        setting.ApplySetting(gainArray[(int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1))]);
                        // Taken with the stored gain for this slot applied; both targets below are
                        // offsets from this reading.
                        referenceMeas_dBm = saMeasObj.MakeMeas();

                        if (j == 0)
                        {
                            // The linear lower target is 20·log10(1 − depth/100) below the
                            // reference. For 50 % that is 20·log10(0.5) ≈ −6.02 dB; for 70 % it is
                            // 20·log10(0.3) ≈ −10.46 dB.
                            initialMeas_dBm = referenceMeas_dBm + (20 * Math.Log10(1 - (AmPkCalDepth[i, j] / 100)));
                        }
                        else
                        {
                            // Adds the stored exponential depth of -10, so the target is 10 dB
                            // under the reference.
                            initialMeas_dBm = referenceMeas_dBm + AmPkCalDepth[i, j];
                        }


                        // SetAmState(-1) sets the DDS phase so the DC level pulls power below the
                        // reference, which matches the lower target. The reading taken after it is
                        // not used.
                        SetAmState(-1, saMeasObj);
                        saMeasObj.MakeMeas();
                        offsetIter.IterationName = iterationName;
                        offsetIter.DesiredMeas = initialMeas_dBm;

                        if (!IterationRoutines.minimizeOffset(offsetIter, out resultLCOR, out k))
                        {
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "Iteration failed during gain adjustment.  Cal will be logged as FAIL.");
                            performGainAdjustment_Passed = false;
                            gainAdjLin = -9999;
                        }
                        else
                        {
                            // gainAdjLin holds the lower-side result for both AM types.
                            gainAdjLin = offsetIter.SettingValue;
                        }

                        if (j == 0)
                        {
                            // The linear upper target is 20·log10(1 + depth/100): ≈ +3.52 dB for
                            // 50 % and ≈ +4.61 dB for 70 %. SetAmState(1) sets the phase so power
                            // rises toward it.
                            initialMeas_dBm = referenceMeas_dBm + (20 * Math.Log10(1 + (AmPkCalDepth[i, 0] / 100)));

                            SetAmState(1, saMeasObj);
                            saMeasObj.MakeMeas();
                            offsetIter.IterationName = iterationName;
                            offsetIter.DesiredMeas = initialMeas_dBm;
                            if (!IterationRoutines.minimizeOffset(offsetIter, out resultLCOR, out k))
                            {
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ERROR, "Iteration failed during gain adjustment.  Cal will be logged as FAIL.");
                                performGainAdjustment_Passed = false;
                                gainAdjExp = -9999;
                            }
                            else
                            {
                                // In this branch gainAdjExp holds the upper-side linear result.
                                gainAdjExp = offsetIter.SettingValue;
                            }

                            // Makes gainAdjLin the mean of the two sides, scaled by 50/depth. For
                            // example, 0.40 and 0.44 at 50 % give 0.84 / 2 / 0.40 = 1.05, so the
                            // result is 0.42. At 70 % the same pair gives 1.05 × 50/70 = 0.75, so
                            // the result is 0.30.
                            newGainCorrection = (gainAdjLin + gainAdjExp) / 2 / gainAdjLin * 50.0 / AmPkCalDepth[i, 0];
                            gainAdjLin = gainAdjLin * newGainCorrection;
                        }
                        else
                        {
                            gainAdjLin *= newGainCorrection;
                        }


                        dispStr = $"AM {frequency_MHz[i]} MHz {((j == 0) ? "Lin" : "Exp")} Gain value:  {gainAdjLin}";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);

                        // A linear result must be at most 0.625 and an exponential one at most
                        // 0.75. A failed iteration's -9999 passes these checks, but the pass flag
                        // was already set false when that iteration failed.
                        if (j == 1 || gainAdjLin <= 0.625)
                        {
                            if (j == 0 || gainAdjLin <= 0.75)
                            {
                                performGainAdjustment_Passed = performGainAdjustment_Passed;
                            }
                            else
                            {
                                performGainAdjustment_Passed = false;
                                dispStr = $"Exp. AM Gain failed because resulting value ({gainAdjLin:g4}) (>3000)\nwas much higher than expected";
                                LoggingUtils.logErrorMessage(funcName, dispStr);
                            }
                        }
                        else
                        {
                            performGainAdjustment_Passed = false;
                            dispStr = $"Lin. AM Gain failed because resulting value ({gainAdjLin:g4}) does not\nleave enough overhead to perform 80 percent AM.";
                            LoggingUtils.logErrorMessage(funcName, dispStr);
                        }

                        // store results
                        gainArray[(int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1))] = gainAdjLin;
                        // Reported with the same upper limits and 0 as the lower bound.
                        UpdateIndexedResult(mAmGainArrayName, (int)(2 * (Math.Pow(2, i) - 1) + (Math.Pow(2, j) - 1)), gainAdjLin, "", j == 0 ? 0.625 : 0.75, 0.0);

                        IncrementProgress();
                    }
                }
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n   --->> Resulting AM GAIN Cal Array  <<---");
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\nIndex,  RF:ALC AM MOD GAIN ");

            // Prints all slots. Slots not measured keep the defaults from DefaultCalArrays: 0.2
            // linear and 0.07 exponential.
            for (i = 0; i < gainArray.Count; i++)
            {
                dispStr = $"   {i,-8:g4},   {gainArray[i],-14:g7}";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);
            }
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n");

            if (AbortRequested)
            {
                dispStr = "An ABORT has been requested during PerformGainAdjustment(..).\n";
                dispStr = dispStr + "Do not modify any of the Calibration Arrays. ";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, dispStr);
                Status = PrimaryOutcome.Aborted;
            }
            else if (performGainAdjustment_Passed)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "AM Gain Adjustment Calibration -> PASSED ");
            }
            else
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "AM Gain Adjustment Calibration -> FAILED ");
                Status = PrimaryOutcome.Failed;
            }

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "\n");
            // As in the offset step, only this return value decides whether UserRun writes the
            // gain array.
            return performGainAdjustment_Passed && !AbortRequested;
        }

        /// <summary>
        /// Returns the target power for a frequency from the generator's own cal tables. On the
        /// first call it reads the mid-voltage power, AM mid-voltage delta and attenuator tables
        /// for the RF or MW band, caches midV[i] + amDelta[i] − atten[i], and reads the chain index
        /// table. Later calls reuse these, so the band mIsMw selected at that first call stays in
        /// use. The lookup key is frequency × 100: 900 MHz gives 90000 and 3500 MHz gives 350000.
        /// </summary>
        private double GetPowerSetting(double frequency_MHz)
        {
            string cmdString;
            string ChainIndex_Addr = "RF: RF CHAIN INDEX";
            string esgMidvPowerAddr;
            string amMidvDeltaAddr;
            string attenAddr;
            string band = "RF";
            string MWband = "MW";
            string actualBand = band;
            if (mIsMw)
            {
                actualBand = MWband;
            }

            cmdString = actualBand;
            ChainIndex_Addr = cmdString + ": RF CHAIN INDEX";


            if (mHaveArrays == false)
            {
                cmdString = actualBand;
                esgMidvPowerAddr = cmdString + ": ALC REF DAC MIDV POWER";
                cmdString = actualBand;
                amMidvDeltaAddr = cmdString + ": ALC AM MIDV DELTA";
                cmdString = actualBand;


                if (mIsMw)
                {
                    attenAddr = cmdString + ": ATTEN 0DB";
                }
                else
                {
                    attenAddr = cmdString + ": ATTEN BYPASS";
                }


                mMidVArray = GetCalArrayForRead(esgMidvPowerAddr);

                List<double> amTable = GetCalArrayForRead(amMidvDeltaAddr);
                List<double> attenTable = GetCalArrayForRead(attenAddr);
                // The AM delta and attenuator tables must be at least as long as the mid-voltage
                // table, since entries are combined index by index.
                for (int i = 0; i < mMidVArray.Count; i++)
                {
                    mMidVArray[i] = mMidVArray[i] + amTable[i] - attenTable[i];
                }

                mFreqChainIndex = GetCalArrayForRead(ChainIndex_Addr);
                mHaveArrays = true;
            }
                return MiscUtils.getCalArrayElementUsingIndex((int)(frequency_MHz * 100), mMidVArray, mFreqChainIndex, MAX_NUM_CAL_ELEMENTS, true);
        }

        /// <summary>
        /// Sets the DDS0 phase so that, with the modulation forced to DC, power moves the requested
        /// way. State -1 wants the reading below the AM-off reference and state 1 above it; the
        /// phase latch gets 32768 when the first reading lands on the wrong side. Any other state
        /// leaves the phase at 0. Five latches are restored from values saved on entry.
        /// AM1_PATH_SEL stays 4, the AM2 latches stay 0, the DDS0 latches stay as set, and AM is
        /// left on.
        /// </summary>
        private void SetAmState(int state, SpecAnalyzerMeas sa)
		{
			// Initial state - save current state of modulation
			int am1PathScale = (int) Dut.ReadLatch("RF: AM1_PATH_SCALE");
			int am1PathOffset = (int) Dut.ReadLatch("RF: AM1_PATH_OFFSET");
			int amCalScale = (int) Dut.ReadLatch("RF: AM_CAL_SCALE");
			int amCalOffset = (int) Dut.ReadLatch("RF: AM_CAL_OFFSET");
			int alcAmInputGainDac = (int) Dut.ReadLatch("RF: ALC_AM_INPUT_GAIN_DAC");
            // The firmware revision decides which DDS0 frequency latches are written below.
            string currentFw = mDut.FWRev;

            // First, turn modulation off and measure our reference power
            Dut.WriteDevice("AM:STAT 0");
            // Each reading here follows 250 ms of settling.
            MiscUtils.sleep(250);

            double powerReference_dBm = sa.MakeMeas();
            
            // Now, turn modulation back on. We want carrier suppression, not DC.
            Dut.WriteDevice("AM:STAT 1");

            // Set the shift of DDS0 to be DC on the output.  This is independent of modulation
            Dut.WriteLatch("RF: DDS0_OUT_SEL", 1);
            // Newer firmware, as FwRevAfter decides, has two DDS0 frequency latches; older
            // firmware has the single DDS0_FREQ. Either way the frequency is zeroed.
            if (MiscUtils.FwRevAfter(currentFw, "B.01.56"))
            {
                Dut.WriteLatch("RF: DDS0_FREQ_CF", 0);
                Dut.WriteLatch("RF: DDS0_FREQ_FF", 0);
            }
            else
            {
                Dut.WriteLatch("RF: DDS0_FREQ", 0);
            }
            Dut.WriteLatch("RF: DDS0_PHASE", 0);

            // Mute out path 1.  This is our modulation signal.
            Dut.WriteLatch("RF: AM1_PATH_SCALE", 32768);
            Dut.WriteLatch("RF: AM1_PATH_OFFSET", 0);

            // Set the DDS0 signal on path 2 for the modulation.
            Dut.WriteLatch("RF: AM1_PATH_SEL", 4);
            Dut.WriteLatch("RF: AM2_PATH_SCALE", 0);
            Dut.WriteLatch("RF: AM2_PATH_OFFSET", 0);
            Dut.WriteLatch("RF: AM2_PATH_SEL", 0);
            Dut.WriteLatch("RF: AM_CAL_SCALE", 32768);
            Dut.WriteLatch("RF: AM_CAL_OFFSET", 0);

            MiscUtils.sleep(250);
            // Compared with the AM-off reference to tell which side of it the current phase puts
            // the power.
            double powerActual_dBm = sa.MakeMeas();

            if ((state == -1) && (powerActual_dBm > powerReference_dBm))
            {
                Dut.WriteLatch("RF: DDS0_PHASE", 32768);
                MiscUtils.sleep(250);
            }
            else if ((state == 1) && (powerActual_dBm < powerReference_dBm))
            {
                Dut.WriteLatch("RF: DDS0_PHASE", 32768);
                MiscUtils.sleep(250);
            }
            

            // Restore the path to be the proper mod
            Dut.WriteLatch("RF: AM1_PATH_SCALE", am1PathScale);
            Dut.WriteLatch("RF: AM1_PATH_OFFSET", am1PathOffset);
            
            // Restore the cal scale and application gain as well as it's path
            Dut.WriteLatch("RF: AM_CAL_SCALE", amCalScale);
            Dut.WriteLatch("RF: AM_CAL_OFFSET", amCalOffset);
            Dut.WriteLatch("RF: ALC_AM_INPUT_GAIN_DAC", alcAmInputGainDac);

        }









        /// <summary>
        /// Reads the analyzer's operational status byte as a number and treats it as ready when any
        /// bit in 0x20 or 0x18 is set. Otherwise it waits 1.5 s and reads again, giving up after
        /// 101 unready reads, about 151.5 s of waiting. A status string that Convert.ToUInt16
        /// cannot parse throws, and UserSetup's catch treats that as a failed connection.
        /// </summary>
        private bool CheckPxaReady()
        {
            string statusReg;

            int result = 0;
            int result2 = 0;
            int i = 0;
            bool bDone = false;
            bool bPxaOk = false;

            string dispStr = "";

            // CHECK THAT SA IS READY FOR COMMANDS
            while (!bDone)
            {

                statusReg = mSpecAnalyzer.OperationalStatusByte;
                result = Convert.ToUInt16(statusReg);
                result &= 0x20;
                result2 = Convert.ToUInt16(statusReg);
                result2 &= 0x18;

                dispStr = i + ".  Status Register: " + statusReg;
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.HIGH, dispStr);

                if (result > 0 || result2 > 0)
                {
                    bDone = true;
                    bPxaOk = true;
                }
                else
                {
                    i = i + 1;
                    Thread.Sleep(1500);
                    if (i > 100)
                    {
                        bDone = true;
                        bPxaOk = false;
                    }
                }
            }
            return bPxaOk;
        }
        #endregion

        #region Member Variables

        /// <summary>
        /// Passed with the cached tables to the chain-index lookup in GetPowerSetting.
        /// </summary>
        private int MAX_NUM_CAL_ELEMENTS = 500;
        /// <summary>
        /// Cache flag for GetPowerSetting. It is never cleared in this class, so the tables are
        /// read once per object.
        /// </summary>
        private bool mHaveArrays = false; 

		private SpecAnalyzerModelType mModelType;	
		/// <summary>
		/// Only UserSetup sets this true, after finding a supported analyzer; UserRun aborts while
		/// it is false.
		/// </summary>
		private bool mConnectionSuccess = false;
		/// <summary>
		/// Mid-voltage power table with the AM delta and attenuator corrections already combined by
		/// GetPowerSetting.
		/// </summary>
		private List<double> mMidVArray;
		private bool mExternalReference = false;
		private List<double> mFreqChainIndex;
		/// <summary>
		/// Cal frequencies in MHz. Index 0 is used on every generator and index 1 only above 3000
		/// MHz maximum. The position is the frequency index in the slot rule.
		/// </summary>
		private List<double> mFrequency_MHz = new List<double>(new double[] {900.0, 3500});
		private SpecAnalyzerMeas mSpecAnalyzerMeasObj = null;
		private bool mIsMw = false;

		// define my calibration array names for this test
		private string mAmGainArrayName;
		private string mAmOffsetPostArrayName;
		private string mAmOffsetPreArrayName;

		/// <summary>
		/// Start empty with capacity 4. UserSetup replaces them with the arrays read from the
		/// generator; the adjustments fill those lists and UserRun writes them back.
		/// </summary>
		private List<double> mGainCalArray = new List<double>(4);
		private List<double> mOffsetPostCalArray = new List<double>(4);
		private List<double> mOffsetPreCalArray = new List<double>(4);
		#endregion

    }

}
