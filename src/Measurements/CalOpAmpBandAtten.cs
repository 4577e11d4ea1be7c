/*
 * Calibrates the op amp band attenuator of the DUT by measuring its output on a spectrum analyzer,
 * then fills the DUT's attenuator selection table. UserSetup saves element 2 of "RF: RF BANDCROSS"
 * and overrides it with 12000, and UserCleanup writes the saved value back, so UserSetup must run
 * before UserCleanup. UserRun prepares the analyzer in setupSaForAdjustment and picks the RF or
 * microwave list of critical steps in fillAttenArray. calCriticalAttenuations then measures each
 * step's correction at every chain-index frequency and stores it in the DUT cal arrays. The RF or
 * MW derive method reads those arrays back, computes the steps that were not measured, and writes
 * one latch code per power index and frequency into "RF: OPAMP ATTEN SELECTION". Only a passing
 * run that was not aborted flushes the cal data.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Agilent.CalTest.Common;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.SS.Host.Compact.Rpc;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Gondor.Base;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// This module calibrates the op amp band attenuator steps of a unit under test.
    /// </summary>
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithmAttribute(126, "Op Amp Band Attenuator Calibration", OperationTypeEnum.Cal)]
    public class CalOpAmpBandAtten : MxgAdjustmentBase
    {
        /// <summary>
        /// Capacity hint for mFreqIndexArray. The same value, 500, is also passed to
        /// MiscUtils.sleep as a pause length in several places, so changing it changes those delays
        /// too.
        /// </summary>
        private const int MAX_NUM_CAL_ELEMENTS = 500;
        /// <summary>
        /// Length of the RF critical list built by fillAttenArray: setpoints 5 to 95 dB in 5 dB
        /// steps, which are cal arrays 1 to 19.
        /// </summary>
        private const int NUM_CRITICAL_ATTEN_COMBOS = 19;
        /// <summary>
        /// Length of the microwave critical list: setpoints 5, 15, 25, 35, 45 and 85 dB, which are
        /// cal arrays 1, 3, 5, 7, 9 and 17, the ones calculateAndStoreMWAttenCalValues reads.
        /// </summary>
        private const int NUM_MW_CRITICAL_ATTEN_COMBOS = 6;
        private const int NUM_ATTEN_COMBOS = 28;
        /// <summary>
        /// Upper bound of the RF selection search. nearestAtten is capped at this value, and no
        /// upper neighbour is tried once it is reached.
        /// </summary>
        private const int ATTEN_STEP_MAX = 26;
        /// <summary>
        /// The RF selection search reads the lower neighbour only when nearestAtten is above this
        /// value, and the second lower neighbour only when it is above this value plus one.
        /// </summary>
        private const int ATTEN_STEP_MIN = 1;
        private const int ATTEN_SELECTION_POINTS = 180;
        /// <summary>
        /// Attenuator step set while the reference power is measured. In the RF selection search,
        /// steps at or below it use a correction of 0 instead of reading a cal array.
        /// </summary>
        private const int CROSSCAL_ATTEN_STEP = 0;
        /// <summary>
        /// Base of both critical setpoint lists. It is also the headroom added to the analyzer
        /// reference level above the expected power.
        /// </summary>
        private const int REFERENCE_AMPLITUDE = 5;       //5dBm
        /// <summary>
        /// Curve i goes on graph i / 8, and UserRun sizes the graph array as combos / 8 + 1, so 19
        /// combos give 3 graphs and 6 give 1.
        /// </summary>
        private const int CURVES_PER_GRAPH = 8;

        // #Resource Section - This attribute designates this resource as a SA.
        [ResourceAttribute(ResourceKind.SA, "SA")]
        private ISpectrumAnalyzer mSA;

        // #Defined Measurement Module Class Variables
        private List<double> mFreqIndexArray = new List<double>(MAX_NUM_CAL_ELEMENTS);
        /// <summary>
        /// Per-frequency crosscal offset in dB (HighXcal minus LowXcal), filled by
        /// calCriticalAttenuations. UserRun seeds it with one 0 per frequency so it can be indexed
        /// directly.
        /// </summary>
        private List<double> mLowXcalData = new List<double>();

        // #Defined Measurement Module Private Variables
        private double mOpampBand;

        /// <summary>
        /// Number of critical steps for this DUT type: 19 for RF and 6 for microwave. It sizes the
        /// curve array and the graph count.
        /// </summary>
        private int critical_atten_combos;

        /// <summary>
        /// This is the default constructor needed for component model compliance.
        /// </summary>
        public CalOpAmpBandAtten(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// This is the constructor required for designer support.
        /// </summary>
        public CalOpAmpBandAtten()
        {
        }

        /// <summary>
        /// This method performs the set up for the measurement module. Use for things like reading
        /// information from the database.
        /// </summary>
        protected override void UserAssemble()
        {
            base.UserAssemble();
            // Resolves the analyzer resource declared on mSA. Every analyzer call in the run,
            // including those inside SpecAnalyzerMeas, uses this instance.
            mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);
        }

        /// <summary>
        /// This method performs the initial setup before a calibration operation.
        /// Use for things like setup drivers, open ports.
        /// </summary>
        protected override void UserSetup()
        {
            base.UserSetup();

            // BANDCROSS element 2 is saved and then forced to 12000 for the run. UserCleanup
            // writes the saved value back.
            CalibrationBegin();

            // Saved so UserCleanup can restore it. mOpampBand keeps its default of 0 until this
            // line runs.
            mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);

            // UserRun later reads this element back, scaled by 1000, as the upper frequency limit
            // for the loops in the derive methods.
            mDut.WriteCal("RF: RF BANDCROSS", 2, 12000);
            mDut.RefreshCals();
        }

        /// <summary>
        /// This method performs the post test clean up.
        /// </summary>
        protected override void UserCleanup()
        {
            // The restore has no condition, so it happens for pass, failure and abort alike.
            // Whether it is persisted depends on the flush that follows.
            mDut.WriteCal("RF: RF BANDCROSS", 2, mOpampBand);
            mDut.RefreshCals();
            // Cleanup runs after UserRun has flushed on a pass, so this flush also persists the
            // BANDCROSS value written just above; after a failure or abort nothing is flushed.
            if (Status == PrimaryOutcome.Pass)
                mDut.FlushCal();
            // The DUT is reset and the analyzer preset after the run has changed their latches and
            // settings. CalibrationEnd pairs with the CalibrationBegin in UserSetup.
            mDut.Reset();
            mSA.Preset();
            CalibrationEnd();
            base.UserCleanup();
        }

        /// <summary>
        /// This method contains the operation portion of the measurement.
        /// This method can be used for the entire operation of the measurement module or it can be used for the ops' selection.
        /// </summary>
        /// <param name="vars">Not used.</param>
        /// <returns></returns>
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // #Local Variables
            double maxFrequencyHz = 0.0;
            int freqIndexCount = 0;
            int arraySize = 0;
            int numAttenSteps;
            int[] attenuationValue;
            bool calPassed = true;
            List<double> lastXcalDataPMCorr = new List<double>();

            // Setting the default status to inconclusive for the near future
            Status = PrimaryOutcome.Inconclusive;

            // Upper frequency limit in Hz for the derive loops, which stop before processing a
            // frequency above it. If the read returns the 12000 written in UserSetup, the limit is
            // 12,000,000.
            maxFrequencyHz = GetCalArrayForRead("RF: RF BANDCROSS")[2] * 1000;

            // Total element count of the selection table. Here it is only used to size the second
            // progress phase.
            arraySize = mDut.GetCalArraySize("RF: OPAMP ATTEN SELECTION");

            List<double> tempCalPointList = new List<double>(); // Initialize new List for the Temp Array
            for (int i = 0; i < arraySize; i++) // Fill Temp Array with temp data
                tempCalPointList.Add(255);

            // Replaces the preallocated list with the DUT's chain-index frequencies. After the
            // conversion, the code treats every entry as Hz and divides by 1e6 wherever it needs
            // MHz.
            mFreqIndexArray = GetCalArrayForRead("RF: OPAMP CHAIN INDEX");
            freqIndexCount = mFreqIndexArray.Count;
            MiscUtils.convertFreqArrayToHz(mFreqIndexArray, freqIndexCount);

            // One zero per frequency, so calCriticalAttenuations can assign
            // lowXcalData[arrayIndex] without growing the list.
            for (int i = 0; i < freqIndexCount; i++)
            {
                mLowXcalData.Add(0);
            }

            // IndexOf returns the first position holding the last value, so trailing repeats of
            // the final frequency are not counted. Example: [1e6, 2e6, 5e6, 5e6] gives
            // IndexOf(5e6) = 2, so 3 steps. This matches the measurement loop, which stops once
            // the next frequency equals the current one.
            int progressIndicatorStep = mFreqIndexArray.IndexOf(mFreqIndexArray[mFreqIndexArray.Count - 1]) + 1;

            // The two extra steps cover the increment just below and the one after the analyzer
            // setup; the measurement loop adds one per frequency. This phase takes 90 percent of
            // the bar, leaving 10 percent for the derive phase.
            SetProgressBarStepsForPercentage(progressIndicatorStep + 2, 90);
            IncrementProgress();


            int numCrosscals = 10;
            const int numPreamps = 0;
            // Measurement helper wrapped around mSA. setupSaForAdjustment calls its SetupMeas, and
            // every power reading in the run comes from its MakeMeas or MakeSettledMeas.
            SpecAnalyzerMeas SpecAnalyzer_MeasObj = new SpecAnalyzerMeas(mSA, "ATTENUATOR CAL", 0, numCrosscals, numPreamps, false, "Off",
                "Normal");

            // If this fails, the run returns Inconclusive before any DUT attenuator latch is
            // written.
            calPassed = setupSaForAdjustment(SpecAnalyzer_MeasObj);
            if (!calPassed)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorsOnly, "Connection to Spectrum Analyzer failed");
                Status = PrimaryOutcome.Inconclusive;
                return Status;
            }

            // Set after setupSaForAdjustment, so the InstrumentPreset inside it cannot undo these
            // settings.
            mSA.InputCouplingDCState = true;
            mSA.AdcDitherState = true;
            mSA.TraceDetector = "AVER";

            IncrementProgress();

            if (!AbortRequested)
            {
                // RF and microwave DUTs measure different critical lists. The array length and
                // critical_atten_combos must match what fillAttenArray fills, and it uses the same
                // isRf test.
                if (MxgUtilities.isRf(mDut))
                {
                    attenuationValue = new int[NUM_CRITICAL_ATTEN_COMBOS];
                    critical_atten_combos = NUM_CRITICAL_ATTEN_COMBOS;
                }
                else
                {
                    attenuationValue = new int[NUM_MW_CRITICAL_ATTEN_COMBOS];
                    critical_atten_combos = NUM_MW_CRITICAL_ATTEN_COMBOS;
                }

                // The return value equals the array length (19 or 6) and is the loop bound for
                // every critical step.
                numAttenSteps = fillAttenArray(attenuationValue);

                // add graphing
                int graph_count = (critical_atten_combos / CURVES_PER_GRAPH) + 1;
                IXYGraphProperties[] graphs = new IXYGraphProperties[graph_count];
                IXYCurveProperties[] curves = new IXYCurveProperties[critical_atten_combos];

                // Graphs and curves must exist before measuring, because calCriticalAttenuations
                // adds each point to curves[attenStep] on graphs[attenStep / CURVES_PER_GRAPH].
                CreateGraphs(mFreqIndexArray, attenuationValue, graphs, curves);
                // Writes each measured correction into the DUT attenuator arrays and fills
                // mLowXcalData. It returns false on a correction limit, a 55 dB settling check, an
                // adjacent-frequency check, or an abort.
                calPassed = calCriticalAttenuations(attenuationValue, numAttenSteps, mFreqIndexArray, mLowXcalData, mFreqIndexArray.Count, maxFrequencyHz, SpecAnalyzer_MeasObj, graphs, curves);

                if (!AbortRequested)
                {
                    // Writes the per-frequency crosscal offsets, paired with the chain-index
                    // frequencies, to a file.
                    MxgUtilities.writeArrayToFile("RF: OPAMP CHAIN INDEX", "LOW XCAL DATA", mFreqIndexArray, mLowXcalData, true);

                    // Integer division gives the number of rows in the selection table, one per
                    // power index; for example, 900 entries over 30 frequencies gives 30. The
                    // derive methods increment once after their correction loop and once per row,
                    // hence prog + 1 steps.
                    int prog = arraySize / mFreqIndexArray.Count;

                    SetProgressBarStepsForPercentage(prog + 1, 10);

                    // The derive step runs even after a limit failure, so the table is still
                    // filled. The &= keeps an earlier failure.
                    if (MxgUtilities.isRf(mDut))
                        calPassed &=
                                             calculateAndStoreAttenCalValues(mFreqIndexArray, lastXcalDataPMCorr,
                                                                             attenuationValue,
                                                                             freqIndexCount, maxFrequencyHz);
                    else
                        calPassed &=
                                             calculateAndStoreMWAttenCalValues(mFreqIndexArray, lastXcalDataPMCorr,
                                                                             attenuationValue,
                                                                             freqIndexCount, maxFrequencyHz);
                }
            }

            // Abort is checked before calPassed, so an abort during measurement reports Aborted
            // even though calCriticalAttenuations returned false.
            if (AbortRequested)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "A user abort occurred during the calibration.");
                Status = PrimaryOutcome.Aborted;
            }
            else if (calPassed)
            {
                // A failed limit does not reach this branch; it ends as Inconclusive, and neither
                // this code nor UserCleanup flushes the written corrections to NVRAM.
                Status = PrimaryOutcome.Pass;

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "FLUSHing the calibration array from RAM to NVRAM.");
                mDut.FlushCal();
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, "REFRESHing the calibration arrays from RAM to FW.");
                mDut.RefreshCals();
            }
            else
                Status = PrimaryOutcome.Inconclusive;

            return Status;
        }

        /// <summary>
        /// Puts the analyzer into a zero-span, band-marker power measurement at 1 GHz. A 10 MHz
        /// span sweep is configured first so SetupMeas runs on it; then the span drops to 0 and
        /// single sweeps are used.
        /// </summary>
        private bool setupSaForAdjustment(SpecAnalyzerMeas mSAMeas)
        {

            bool bTmpResult = true;
            const bool nPreampOnState = false;
            const bool nInternalReferenceState = true;
            const bool nInternalReferenceOutState = true;
            const double nFrequencyMHz = 1000.0;
            const double nSpanMHz = 10;
            const double nReferenceLevel = 0.0;
            // A 300 Hz resolution bandwidth, expressed in MHz (0.0003).
            const double nResolBW = 300 / 1000000.0;
            // A 10 ms sweep time (0.01 s); the band marker below is placed relative to it.
            const double nSweepTimeS = 300 / 30000.0;
            const int nNumAverages = 0;
            const int nAttenuation = 20;
            const int nSweepNumPoints = 8192;

            if (bTmpResult)
            {
                // Setup the Spectrum Analyzer for the current operation
                int nCurrentTOVal = mSA.TimeOut_ms; // get the current TO val

                // Every analyzer call after this one runs with a 30000 ms timeout.
                mSA.TimeOut_ms = 30000; // Temporarily up the TO val for the spectrum analyzer since it was having issues.

                mSA.InstrumentPreset();

                // OperationComplete waits for the preset and the alignment change to finish before
                // any settings are written.
                mSA.Align("OFF");
                mSA.OperationComplete();

                mSA.Frequency_MHz = nFrequencyMHz;
                mSA.FrequencySpan_MHz = nSpanMHz;
                mSA.ReferenceLevel_dBm = nReferenceLevel;
                mSA.ResolutionBandwidth_MHz = nResolBW;
                mSA.Attenuation_dB = nAttenuation;
                mSA.SweepType = "SWE";
                mSA.SweepTime_s = nSweepTimeS;
                mSA.SweepNumPoints = nSweepNumPoints;
                mSA.NumAverages = nNumAverages;

                mSA.PreampOnState = nPreampOnState;
                mSA.InternalReferenceState = nInternalReferenceState;
                mSA.InternalReferenceOutState = nInternalReferenceOutState;
                mSAMeas.SetupMeas();

                // After SetupMeas, the span is 0 and continuous sweep is off, so each MakeMeas
                // reads power over time at a single frequency.
                mSA.FrequencySpan_MHz = 0;
                mSA.SweepContinuousState = false;
                mSA.MarkerFunction = "Band";
                // The band runs from 0.0005 s to 0.0095 s, which is 5 % to 95 % of the 10 ms
                // sweep, so both sweep edges are excluded from the band power.
                mSA.MarkerSetBand(nSweepTimeS / 20, nSweepTimeS * 0.95);
                // A pause of 500 (MAX_NUM_CAL_ELEMENTS) before measurements begin.
                MiscUtils.sleep(MAX_NUM_CAL_ELEMENTS);

            }
            return bTmpResult;
        }

        /// <summary>
        /// This method fills in the critical attenuator values that are measured directly and
        /// returns the number of them.
        /// </summary>
        private int fillAttenArray(int[] attenuationValue)
        {
            int i = 0;
            int numAttenSteps = 0;

            // Each setpoint divided by 5 is the cal array number used elsewhere. The caller must
            // size the array for at least 19 (RF) or 6 (microwave) entries.
            if (MxgUtilities.isRf(mDut))
            {
                for (i = 0; i < NUM_CRITICAL_ATTEN_COMBOS; ++i)
                {
                    // 5 + 5i for i from 0 to 18 gives 5, 10, …, 95, so the overwrite of the last
                    // entry with 95 leaves it unchanged.
                    attenuationValue[i] = REFERENCE_AMPLITUDE + i * 5;
                    numAttenSteps++;
                }
                attenuationValue[i - 1] = 95;
            }
            else
            {
                for (i = 0; i < NUM_MW_CRITICAL_ATTEN_COMBOS; ++i)
                {
                    // 5 + 10i for i from 0 to 5 gives 5, 15, 25, 35, 45, 55; the last entry is
                    // then replaced by 85.
                    attenuationValue[i] = REFERENCE_AMPLITUDE + i * 10;
                    numAttenSteps++;
                }
                attenuationValue[i - 1] = 85;

            }

            // The count equals the number of entries filled: 19 or 6.
            return numAttenSteps;
        }

        /// <summary>
        /// This method measures the correction of every critical attenuation at each calibration
        /// frequency and writes it to the attenuator cal arrays.  From 55 dB on, a low crosscal
        /// measurement is used to extend the measurement range of the spectrum analyzer.
        /// </summary>
        private bool calCriticalAttenuations(int[] attenuationValue, int numAttenSteps, List<double> freqIndexArray, List<double> lowXcalData,
            int numberOfArrayElements, double dutMaxFrequencyHz, SpecAnalyzerMeas SpecAnalyzer_MeasObj, IXYGraphProperties[] graphs, IXYCurveProperties[] curves)
        {
            //All Power values are in dBm here
            double freq = 0.0;
            double freqSaved = 0.0;
            double freqMHz = 0.0;
            // 15 dBm is the DUT amplitude for the initial setup and, plus 2, the first reference
            // level. Inside the loop the value is recomputed from the DAC voltage.
            double saSetPower = 15.0;
            double saMeasPower = 0.0;
            double refSaMeasPower = 0.0;
            // The 999 start makes the first comparison with lastSaMeasPower show a large
            // difference, so no extra reading is taken on the first step.
            double lastSaMeasPower = 999;
            double correction = 0.0;
            double HighXcal = 0.0;
            double LowXcal = 0.0;
            double tempDiff = 0.0;

            // Correction limits in dB. Any critical correction outside −2 to 17 marks the run as
            // failed.
            const double MAX_ERR = 17.0;
            const double MIN_ERR = -2.0;

            int attenStep = 0;
            int arrayIndex = 0;
            // Setpoints from 55 dB upward are measured after a crosscal that lowers the DUT scale
            // and changes the analyzer path. The crosscal itself is taken at exactly 55.
            const int lowXCalStep = 55;

            int attenSetpoint = 0;
            // Set to 1 when the 55 dB check at the current frequency fails; that frequency is then
            // repeated instead of advancing.
            int skipAttenArrayValues = 0;
            // Consecutive failures of the 55 dB check. It is reset only when a 55 dB check passes.
            int lowXcalFailCount = 0;

            string logEntry = "";

            List<double> voltageArray;

            bool calPassed = true;

            double PreampMinFreq = mSA.PreampMinFreq_MHz;
            double PreampMaxFreq = mSA.PreampMaxFreq_Mhz;

            bool bPreampOn = false;

            mSA.PreampOnState = false;

            mSA.Frequency_MHz = 1;
            mSA.ResolutionBandwidth_MHz = 300e-6;
            mSA.ReferenceLevel_dBm = saSetPower + 2;
            if (mSA.ModelNumber.Contains("N9020A")) //Peak finding fails if the attenuation is too low on the MXA with this sample
                mSA.Attenuation_dB = 20;
            else
                mSA.Attenuation_dB = 10;
            mSA.FrequencySpan_MHz = 0;
            mSA.NumAverages = 0;

            //These values will be used when calculating the desired output
            mDut.Frequency_MHz = 1.0;
            mDut.Amplitude_dBm = saSetPower;
            mDut.RFState = true;

            if (mDut.IsDigital)
                mDut.WriteDevice("SOUR:DM:STATE OFF");   // Turn off Digital Modulation AKA I&Q states

            //Retrieve the 16384DAC Values Array
            voltageArray = GetCalArrayForRead("RF: OPAMP 16384DAC VOLTS");

            MiscUtils.sleep(MAX_NUM_CAL_ELEMENTS);
            // Each pass measures one chain-index frequency. The loop ends at the end of the array
            // or when the next frequency equals the one just saved; for example, [1e6, 5e6, 5e6]
            // stops after 5e6 has been measured once.
            do
            {
                // Turn off the analog DAC scaling
                mDut.WriteLatch("RF: OAB_SCALE", 0);

                // Scale is forced to 0, then a pause of 1000, before the frequency and reference
                // are set up.
                MiscUtils.sleep(1000);

                mSA.PreampOnState = false;
                mSA.ResolutionBandwidth_MHz = 300e-6;
                mSA.NumAverages = 0;
                // arrayIndex does not advance when a frequency is being repeated, so this reloads
                // the same frequency.
                freq = freqIndexArray[arrayIndex];
                saSetPower = REFERENCE_AMPLITUDE;

                //Calculate the measured SA power in the actual instrument by using the ratio of the 16384 DAC
                //current to the full scale current we're shooting for in the final calibration value (not always the same).
                //Shooting for the same power with all the atten steps allows for continual calibration improvement by
                //removing the contribution of cal error across all attentions

                double currRatio = (voltageArray[arrayIndex] / 16384.0) * 32768;//32768: MaxOABScale

                //Convert the analog current code available from the 16384 DAC to a power in dBm in order to estimate
                //the applied ACIndex50Ohm output power during the analog scaling
                saSetPower = 10 * System.Math.Log10((currRatio * currRatio / 2 / 50) * 1000);

                // currRatio is the voltage entry times 2 (÷16384 ×32768), treated as a peak
                // voltage into 50 Ω: V²/2/50 W, times 1000 for mW, then in dBm. Example: entry 0.5
                // gives 1.0, then 10 mW, then 10 dBm. refSetPower keeps this estimate while
                // saSetPower is reused for each step.
                double refSetPower = saSetPower;

                // floor(ref + 4) + 10 dB of analyzer attenuation, so 10 dBm gives 24 dB. Every
                // step below 55 dB restores this value.
                mSA.Attenuation_dB = (int)(System.Math.Floor(refSetPower + 4) + 10);

                mDut.Frequency_MHz = freq / 1e6;
                mSA.Frequency_MHz = freq / 1e6;
                // Reference level 5 dB above the expected power.
                mSA.ReferenceLevel_dBm = saSetPower + REFERENCE_AMPLITUDE;


                // The reference power is taken with the attenuator at step 0, and every correction
                // at this frequency is relative to it.
                MxgUtilities.attenControl(mDut, CROSSCAL_ATTEN_STEP);


                // Scale goes back to full range for the reference. The *OPC? query and read that
                // follow hold off until the DUT has processed the latch writes.
                mDut.WriteLatch("RF: OAB_SCALE", 32768);//32768: MaxOABScale
                MiscUtils.sleep(1);
                mDut.WriteDevice("*OPC?");
                string retStr = mDut.ReadDevice();

                MiscUtils.sleep(MAX_NUM_CAL_ELEMENTS);
                mSA.OperationComplete();

                // Three readings are discarded; only the fourth becomes refSaMeasPower, the step-0
                // power that every correction at this frequency is compared against.
                for (int i = 0; i < 3; i++)
                    SpecAnalyzer_MeasObj.MakeMeas();

                refSaMeasPower = SpecAnalyzer_MeasObj.MakeMeas();

                freqMHz = freq / 1e6;

                logEntry = "\nIndex: " + arrayIndex.ToString();
                logEntry += string.Format("\tFreq: {0:f6} MHz\tOAB_SCALE: {1:g6}\tMeasured Sa Power: {2:f6}", freqMHz, mDut.ReadLatch("RF: OAB_SCALE"), refSaMeasPower);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logEntry);
                MiscUtils.sleep(100);

                // This is the start of valid measurements:
                logEntry = string.Format("numAttenSteps: {0:d}", numAttenSteps);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.High, logEntry);

                logEntry = string.Format("Atten Step #\tAtten\tSA Power\tError", saMeasPower, attenSetpoint, correction);
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logEntry);


                // Setup Low Xcal power and high accuracy routine
                double[] attenCorrection = new double[numAttenSteps];

                for (attenStep = 0; attenStep < numAttenSteps; attenStep++)
                {
                    // At exactly 1 GHz (within 1e-5 Hz) an extra pause of 100 comes before every
                    // step.
                    if (Math.Abs(freq - 1e9) < 1e-5)
                    {
                        MiscUtils.sleep(100);
                    }
                    attenSetpoint = attenuationValue[attenStep];
                    // Setpoint / 5 is both the latch index and the cal array number; for example,
                    // 35 dB gives 7.
                    int attenArrayNum = attenSetpoint / 5;
                    int latch = getAttenLatch(attenArrayNum);
                    // Microwave DUTs take the latch on "MW: ATTEN", others on "RF: ATTEN".
                    // getAttenLatch chooses its code set by isRf, a separate test.
                    if (mDut.IsuWave)
                        mDut.WriteLatch("MW: ATTEN", latch);
                    else
                        mDut.WriteLatch("RF: ATTEN", latch);
                    mDut.WriteDevice("*OPC?");
                    retStr = mDut.ReadDevice();

                    if (attenSetpoint < lowXCalStep)
                    {
                        mSA.Attenuation_dB = (int)(System.Math.Floor(refSetPower + 4) + 10);

                        // Expected power is the reference estimate minus the setpoint, with 2 dB
                        // of reference-level headroom.
                        saSetPower = refSetPower - attenSetpoint;

                        mSA.ReferenceLevel_dBm = saSetPower + 2;


                        mSA.ResolutionBandwidth_MHz = 300e-6;

                        mSA.NumAverages = 0;

                        mSA.OperationComplete();

                        saMeasPower = SpecAnalyzer_MeasObj.MakeMeas();
                        // How far the real attenuation exceeds the setpoint. Example: reference
                        // 10.0, setpoint 20 and reading −10.3 give 10.0 − 20 + 10.3 = 0.3 dB.
                        correction = refSaMeasPower - attenSetpoint - saMeasPower;
                    }
                    else
                    {
                        // The crosscal runs once per frequency, at the 55 dB step. The microwave
                        // list has no 55 entry, so its 85 dB step goes straight to the shared part
                        // below with the offset still at 0 from UserRun.
                        if (attenSetpoint == lowXCalStep)
                        {
                            mSA.ResolutionBandwidth_MHz = 300e-6;
                            mSA.PreampOnState = false;
                            mSA.OperationComplete();

                            // HighXcal is the 55 dB step measured with the settings used so far:
                            // analyzer attenuation from the previous step, 300 Hz and preamp off.
                            HighXcal = SpecAnalyzer_MeasObj.MakeSettledMeas(0.02, 50);

                            // This is to increase the precision of the high xcal measurement since we need a higher accuracy for the low xcal
                            mSA.ResolutionBandwidth_MHz = 10e-6;
                            // The preamp is switched on only at or above the analyzer's preamp
                            // minimum frequency. bPreampOn records this for the averaging choice
                            // below.
                            if (freqMHz >= PreampMinFreq)
                            {
                                mSA.PreampOnState = true;
                                MiscUtils.sleep(100);
                                bPreampOn = true;
                            }
                            else
                                bPreampOn = false;

                            if (freqMHz >= 10)
                            {
                                // At 10 MHz and above the scale is divided by √10 and rounded; for
                                // example, 32768 becomes 10362. Below 10 MHz the scale is
                                // unchanged.
                                mDut.WriteLatch("RF: OAB_SCALE", Math.Round(mDut.ReadLatch("RF: OAB_SCALE")/ Math.Sqrt(10d)));
                            }

                            // Set the SA back to 0 to get a better low measurement (because 55dB isn't enough for the low measurement)
                            mSA.Attenuation_dB = 0;
                            // The low reading is taken with 0 dB analyzer attenuation and, where
                            // allowed, the preamp on.
                            mSA.OperationComplete();

                            // When this frequency is a repeat after a failed 55 dB check, an extra
                            // pause comes before the low reading.
                            if (skipAttenArrayValues > 0)
                                MiscUtils.sleep(MAX_NUM_CAL_ELEMENTS);
                            LowXcal = SpecAnalyzer_MeasObj.MakeSettledMeas(0.02, 50);

                            saMeasPower = LowXcal;

                            // The offset captures the combined change from the scale reduction,
                            // preamp and attenuation setting. Later readings at this frequency add
                            // it back so they compare with refSaMeasPower. Example: High −45.0 and
                            // Low −35.2 give −9.8.
                            lowXcalData[arrayIndex] = HighXcal - LowXcal;

                            logEntry = string.Format("HighMeas: {0:f6}\tLowMeas: {1:f6}\tLowXcal: {2:f6}\tLow OAB_SCALE: {3:g}",
                                HighXcal, LowXcal, lowXcalData[arrayIndex], mDut.ReadLatch("RF: OAB_SCALE"));
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logEntry);
                        }

                        // Expected reading after the crosscal is refSetPower minus the setpoint
                        // minus the offset.
                        saSetPower = refSetPower - attenSetpoint - lowXcalData[arrayIndex];
                        mSA.ReferenceLevel_dBm = saSetPower + REFERENCE_AMPLITUDE;
                        mSA.ResolutionBandwidth_MHz = 10e-6;

                        // Five averages when the expected power is below −65 dBm with the preamp
                        // off; otherwise 0 above −85 dBm and 2 at or below it. Examples: −90 with
                        // preamp on gives 2, −70 with preamp on gives 0, and −60 with preamp off
                        // gives 0.
                        if (saSetPower < -65 && !bPreampOn)
                            mSA.NumAverages = 5;
                        else if (saSetPower > -85)                        
                        {
                            mSA.NumAverages = 0;
                        }
                        else
                        {
                            mSA.NumAverages = 2;
                        }

                        mSA.OperationComplete();

                        saMeasPower = SpecAnalyzer_MeasObj.MakeMeas();
                        // The same formula as below 55 dB, with the reading shifted back by the
                        // offset. Example: reference 10.0, setpoint 60, reading −39.2 and offset
                        // −9.8 give 10 − 60 − (−49.0) = −1.0 dB.
                        correction = refSaMeasPower - attenSetpoint - (saMeasPower + lowXcalData[arrayIndex]);
                    }

                    // Stored with float precision at this frequency's index. The
                    // adjacent-frequency check and the derive methods read it back from the DUT.
                    writeAtten(attenArrayNum, (float)correction, arrayIndex);

                    logEntry = "   {0:d}\t\t{1:d}\t{2:f6}\t{3:f6}";
                    logEntry = string.Format(logEntry, attenStep, attenSetpoint, saMeasPower, correction);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, logEntry);

                    // Add point to graph
                    GraphingService.AddPointToCurve(graphs[attenStep / CURVES_PER_GRAPH], curves[attenStep], freqMHz, correction);

                    // An abort returns at once and leaves this frequency partly written.
                    if (AbortRequested)
                        return false;

                    // When a reading is within 0.15 dB of the previous step's reading, one extra
                    // measurement is taken and its result discarded.
                    tempDiff = Math.Abs(saMeasPower - lastSaMeasPower);
                    if (tempDiff < 0.15)
                    {
                        SpecAnalyzer_MeasObj.MakeMeas();
                    }
                    lastSaMeasPower = saMeasPower;

                    // A limit failure is logged and fails the run, but measuring continues, so
                    // every step and frequency is still written.
                    if (correction > MAX_ERR || correction < MIN_ERR)
                    {
                        logEntry = "Freq: {0:f6}  Atten: {1:d}\tSA Power: {2:f6}\terror: {3:f6}";
                        logEntry = string.Format(logEntry, freq, attenSetpoint, saMeasPower, correction);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, logEntry);
                        logEntry = string.Format("{0}\n{1}\n",
                                                 "********** FAIL: The attenuator correction was over the limit.  This DUT will FAIL",
                                                 "This Atten has too much or too little loss, something is wrong with it!");
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, logEntry);
                        calPassed = false;
                    }

                    // At 55 dB, saMeasPower now holds a second reading at the same settings as
                    // LowXcal. If the two differ by more than 0.1 dB, the frequency is flagged for
                    // a repeat.
                    if (attenSetpoint == lowXCalStep)
                    {
                        if (Math.Abs(LowXcal - saMeasPower) > 0.1)
                        {
                            logEntry = string.Format("{0}\n{1}\n", "Error: The 55 dB atten step and the low xcal differ by more than .1 dB. ",
                                "This indicates that the power is not settling as it should after the Xcal");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, logEntry);
                            skipAttenArrayValues = 1;
                        }
                        else
                        {
                            skipAttenArrayValues = 0;
                            lowXcalFailCount = 0;
                        }
                    }
                    attenCorrection[attenStep] = correction;
                }

                // A flagged frequency is repeated with the same arrayIndex, so its cal entries are
                // rewritten; a passing frequency advances.
                if (skipAttenArrayValues > 0)
                    lowXcalFailCount++;
                else
                    arrayIndex++;

                // On the second consecutive failure the run fails and the loop advances anyway.
                // Because the count resets only on a pass, every later failure fails and advances
                // without a retry.
                if (lowXcalFailCount > 1)
                {
                    logEntry = "The Low XCal failed twice! This Test will FAIL\n";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, logEntry);
                    calPassed = false;

                    arrayIndex++;
                }

                IncrementProgress();

                // Reports each step's correction for this frequency against the same −2 to 17 dB
                // limits; a repeated frequency is reported again.
                for (attenStep = 0; attenStep < numAttenSteps; attenStep++)
                {
                    UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, attenuationValue[attenStep] / 5),
                        freqMHz, attenCorrection[attenStep], "dB", MAX_ERR, MIN_ERR);
                }

                if (AbortRequested)
                    return false;

                // Compares the two most recently stored frequencies of each step, read back from
                // the DUT; a jump above 2 dB fails the run. Example: 0.4 then 2.6 differ by 2.2.
                // At least two stored frequencies are needed.
                if (arrayIndex > 1)
                {
                    double currentAtten, lastAtten;
                    for (attenStep = 0; attenStep < numAttenSteps; attenStep++)
                    {
                        currentAtten = getAtten(attenuationValue[attenStep] / 5, arrayIndex - 1);
                        lastAtten = getAtten(attenuationValue[attenStep] / 5, arrayIndex - 2);
                        tempDiff = Math.Abs(currentAtten - lastAtten);
                        if (tempDiff > 2)
                        {
                            calPassed = false;
                            logEntry = string.Format("{0}{1}{2}\n{3}", "For atten step= ", attenuationValue[attenStep],
                                "dB,  Last Freq's correction differs by > 2 dB This test will now FAIL",
                                "Adjacent cal freq's atten correction should not vary this much, something is wrong with this atten!");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, logEntry);
                            logEntry = "Atten Step: " + attenuationValue[attenStep].ToString() + "Delta correction: " + tempDiff.ToString();
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Always, logEntry);
                        }
                    }
                }

                // freqSaved is updated only when the frequency is not being repeated, so a repeat
                // never meets the end condition.
                if (skipAttenArrayValues == 0)
                    freqSaved = freq;

                if (arrayIndex < numberOfArrayElements)
                    freq = freqIndexArray[arrayIndex];
            } while (Math.Abs(freq - freqSaved) > 1e-3 && arrayIndex < numberOfArrayElements);

            return calPassed;
        }

        /// <summary>
        /// This method writes an attenuator correction value to its cal array.
        /// </summary>
        /// <param name="arrayNum"></param>
        /// <param name="value"></param>
        /// <param name="index"></param>
        private void writeAtten(int arrayNum, double value, int index)
        {
            // The array name is resolved per DUT by MxgUtilities.getOpAmpAttenArrayName, so the
            // same arrayNum addresses the matching array on RF and microwave units.
            mDut.WriteCal(MxgUtilities.getOpAmpAttenArrayName(mDut, arrayNum), index, value);
        }

        /// <summary>
        /// This method reads an attenuator correction value from its cal array.
        /// </summary>
        /// <param name="arrayNum"></param>
        /// <param name="index"></param>
        /// <returns></returns>
        private double getAtten(int arrayNum, int index)
        {
            // Reads back from the DUT what writeAtten stored under the same array number and
            // index.
            return mDut.ReadCal(MxgUtilities.getOpAmpAttenArrayName(mDut, arrayNum), index);
        }

        /// <summary>
        /// This method get attenuator serial number (byte) for this attenStep
        /// </summary>
        /// <param name="attenStep"></param>
        /// <returns></returns>
        private int getAttenLatch(int attenStep)
        {
            // Maps a step number to the latch code: the first value of the chosen case for RF
            // DUTs, mwLatch for others. Any step outside −1 to 26 falls to the default, which
            // returns the same pair as step 0. Steps 23 to 26 share one microwave code.
            int returnValue;
            int mwLatch;
            switch (attenStep)
            {
                case -1:
                    returnValue = 254; mwLatch = 0;
                    break;
                case 0:
                    returnValue = 255; mwLatch = 0;
                    break;
                case 1:
                    returnValue = 253; mwLatch = 1;
                    break;
                case 2:
                    returnValue = 125; mwLatch = 2;
                    break;
                case 3:
                    returnValue = 249; mwLatch = 3;
                    break;
                case 4:
                    returnValue = 121; mwLatch = 8;
                    break;
                case 5:
                    returnValue = 185; mwLatch = 9;
                    break;
                case 6:
                    returnValue = 57; mwLatch = 10;
                    break;
                case 7:
                    returnValue = 233; mwLatch = 11;
                    break;
                case 8:
                    returnValue = 105; mwLatch = 16;
                    break;
                case 9:
                    returnValue = 169; mwLatch = 17;
                    break;
                case 10:
                    returnValue = 41; mwLatch = 18;
                    break;
                case 11:
                    returnValue = 217; mwLatch = 19;
                    break;
                case 12:
                    returnValue = 89; mwLatch = 24;
                    break;
                case 13:
                    returnValue = 153; mwLatch = 25;
                    break;
                case 14:
                    returnValue = 25; mwLatch = 26;
                    break;
                case 15:
                    returnValue = 201; mwLatch = 27;
                    break;
                case 16:
                    returnValue = 73; mwLatch = 20;
                    break;
                case 17:
                    returnValue = 137; mwLatch = 21;
                    break;
                case 18:
                    returnValue = 9; mwLatch = 22;
                    break;
                case 19:
                    returnValue = 209; mwLatch = 23;
                    break;
                case 20:
                    returnValue = 81; mwLatch = 28;
                    break;
                case 21:
                    returnValue = 145; mwLatch = 29;
                    break;
                case 22:
                    returnValue = 17; mwLatch = 30;
                    break;
                case 23:
                    returnValue = 193; mwLatch = 31;
                    break;
                case 24:
                    returnValue = 65; mwLatch = 31;
                    break;
                case 25:
                    returnValue = 129; mwLatch = 31;
                    break;
                case 26:
                    returnValue = 1; mwLatch = 31;
                    break;
                default:
                    returnValue = 255; mwLatch = 0;
                    break;
            }

            return (MxgUtilities.isRf(mDut)) ? returnValue : mwLatch;
        }


        /// <summary>
        /// This method derives the corrections of the attenuations above 95 dB from the critical
        /// attenuator arrays and fills the attenuator selection table.
        /// </summary>
        private bool calculateAndStoreAttenCalValues(List<double> freqIndexArray, List<double> xcalDataPMCorr,
            int[] attenuationValue, int numberOfArrayElements, double dutMaxFrequencyHz)
        {
            // freqNum ends as the number of frequencies processed here, and that count bounds the
            // selection-table loop below.
            int freqNum = 0; //this really starts as index on the while and for loops

            //Critical atten corrections:
            double atten55Corr = 0.0;
            double atten60Corr = 0.0;
            double atten65Corr = 0.0;
            double atten70Corr = 0.0;
            double atten75Corr = 0.0;
            double atten80Corr = 0.0;
            double atten85Corr = 0.0;
            double atten90Corr = 0.0;
            double atten95Corr = 0.0;

            //Corrections relative to the 55 dB atten:
            double delta60 = 0.0;
            double delta65 = 0.0;
            double delta70 = 0.0;
            double delta75 = 0.0;
            double delta80 = 0.0;
            double delta85 = 0.0;
            double delta90 = 0.0;

            double freq = 0.0;
            double lastFreq = 0.0;

            string logEntry = "";

            const double MAX_ERR = 17.0;
            const double MIN_ERR = -2.0;
            bool calPassed = true;

            List<double> opampAcIndexDb;
            List<double> voltageArray;

            freq = freqIndexArray[freqNum];

            do       // this do while loop is considered the limit switch.
            {
                // On the RF list, arrays 11 to 19 hold the measured corrections for 55 to 95 dB.
                atten55Corr = getAtten(11, freqNum);  // 11 = cal array number to read, freqNum is the index of the cal value to read
                atten60Corr = getAtten(12, freqNum);
                atten65Corr = getAtten(13, freqNum);
                atten70Corr = getAtten(14, freqNum);
                atten75Corr = getAtten(15, freqNum);
                atten80Corr = getAtten(16, freqNum);
                atten85Corr = getAtten(17, freqNum);
                atten90Corr = getAtten(18, freqNum);
                atten95Corr = getAtten(19, freqNum);

                // Each delta is the correction of a 60 to 90 dB step beyond that of 55 dB.
                delta60 = atten60Corr - atten55Corr;
                delta65 = atten65Corr - atten55Corr;
                delta70 = atten70Corr - atten55Corr;
                delta75 = atten75Corr - atten55Corr;
                delta80 = atten80Corr - atten55Corr;
                delta85 = atten85Corr - atten55Corr;
                delta90 = atten90Corr - atten55Corr;

                // Array n stands for n × 5 dB, so array 20 (100 dB) is built as 95 dB plus the 60
                // − 55 increment; arrays 21 to 26 follow with delta65 to delta90, up to 130 dB.
                // Example: corr95 3.0, corr55 1.0 and corr60 1.4 give 3.4.
                writeAtten(20, (atten95Corr + delta60), freqNum);               //20: OAB_ATTEN_20 cal, freqNum: Index of Freq to Write, write atten
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 20), freqIndexArray[freqNum] / 1e6, (atten95Corr + delta60), "dB", MAX_ERR, MIN_ERR);

                // Check value to see if if passes test.
                if (((atten95Corr + delta60) > MAX_ERR) || ((atten95Corr + delta60) < MIN_ERR))
                    calPassed = false; // Set for false if test doesn't pass

                writeAtten(21, (atten95Corr + delta65), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 21), freqIndexArray[freqNum] / 1e6, (atten95Corr + delta65), "dB", MAX_ERR, MIN_ERR);
                if (((atten95Corr + delta65) > MAX_ERR) || ((atten95Corr + delta65) < MIN_ERR))
                    calPassed = false;

                writeAtten(22, (atten95Corr + delta70), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 22), freqIndexArray[freqNum] / 1e6, (atten95Corr + delta70), "dB", MAX_ERR, MIN_ERR);
                if (((atten95Corr + delta70) > MAX_ERR) || ((atten95Corr + delta70) < MIN_ERR))
                    calPassed = false;

                writeAtten(23, (atten95Corr + delta75), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 23), freqIndexArray[freqNum] / 1e6, (atten95Corr + delta75), "dB", MAX_ERR, MIN_ERR);
                if (((atten95Corr + delta75) > MAX_ERR) || ((atten95Corr + delta75) < MIN_ERR))
                    calPassed = false;

                writeAtten(24, (atten95Corr + delta80), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 24), freqIndexArray[freqNum] / 1e6, (atten95Corr + delta80), "dB", MAX_ERR, MIN_ERR);
                if (((atten95Corr + delta80) > MAX_ERR) || ((atten95Corr + delta80) < MIN_ERR))
                    calPassed = false;

                writeAtten(25, (atten95Corr + delta85), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 25), freqIndexArray[freqNum] / 1e6, (atten95Corr + delta85), "dB", MAX_ERR, MIN_ERR);
                if (((atten95Corr + delta85) > MAX_ERR) || ((atten95Corr + delta85) < MIN_ERR))
                    calPassed = false;

                writeAtten(26, (atten95Corr + delta90), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 26), freqIndexArray[freqNum] / 1e6, (atten95Corr + delta90), "dB", MAX_ERR, MIN_ERR);
                if (((atten95Corr + delta90) > MAX_ERR) || ((atten95Corr + delta90) < MIN_ERR))
                    calPassed = false;

                freqNum++; //increment index to next freq

                // Returns the limit result so far; UserRun checks AbortRequested before it looks
                // at this value.
                if (AbortRequested)
                    return calPassed;

                // The first frequency is always processed. The loop stops when the next frequency
                // repeats the current one (within 1e-9), the count is reached, or the next
                // frequency is above dutMaxFrequencyHz.
                lastFreq = freq;
                if (freqNum < numberOfArrayElements)
                    freq = freqIndexArray[freqNum];
            }
            while (Math.Abs(freq - lastFreq) > 1e-9 && freqNum < numberOfArrayElements && freq <= dutMaxFrequencyHz);

            IncrementProgress();

            // A cal refresh command is sent before the selection table is computed from the arrays
            // written above.
            mDut.WriteDevice("SERV:CAL:REFRESH");

            int opampFreqIndexCount = mDut.GetCalArraySize("RF: OPAMP CHAIN INDEX");
            int attenSelectCount = mDut.GetCalArraySize("RF: OPAMP ATTEN SELECTION");

            opampAcIndexDb = GetCalArrayForRead("RF: POWER SELECTION INDICES");
            voltageArray = GetCalArrayForRead("RF: OPAMP 16384DAC VOLTS");

            double opampAcIndexStart = opampAcIndexDb[0];
            double opampAcIndexStop;

            // Number of table rows, one per power index (integer division). With fewer than two
            // chain-index entries the error is logged and the method returns without writing the
            // table.
            if (opampFreqIndexCount > 1)
                opampAcIndexStop = attenSelectCount / opampFreqIndexCount;
            else
            {
                logEntry = "Error Unable to get the \"RF: OPAMP CHAIN INDEX\" array from the unit";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorsOnly, logEntry);
                return calPassed;
            }

            // Last power index. Example: start −20 with 30 rows gives −20 through 9.
            opampAcIndexStop = opampAcIndexStart + opampAcIndexStop - 1;

            // This is a simple function that maps an ACIndex power level to an attenuator step value. In this case
            // the ACIndex is moved to a given level after the k-factor has been applied to arrive at the zero reference
            // level power at the RF/uW Out, then digital or analog scaling is applied, then the attenuator is set relative
            // to this new power level.
            int rowNum = 0;
            int nearestAtten = 0;
            int lowerAtten = 0;
            int lowerAtten2 = 0;
            int upperAtten = 0;
            int bestAtten = 0;
            int attenLatch;
            double referencePower;
            double targetAtten;
            double attenCorr;
            double nearestVal, lowerVal, lower2Val, upperVal, bestVal;
            string atten2ArrayString = "";
            string atten3ArrayString = "";
            string atten4ArrayString = "";

            // One table row per power index, counted by rowNum. The inner loop covers only the
            // frequencies the correction loop processed.
            for (opampAcIndexStart = opampAcIndexStart; opampAcIndexStart <= opampAcIndexStop; opampAcIndexStart++)
            {
                for (int freqIdx = 0; freqIdx < freqNum; freqIdx++)
                {
                    double acIndexCurrent = voltageArray[freqIdx] / 16384.0 * 65535 / 1.7782794100389228;
                    double acIndexdBm = 10 * Math.Log10((acIndexCurrent * acIndexCurrent / 2 / 50) * 1000);
                    referencePower = 7;  // calibrating to reference power level of 0 just for the attenuator, this way power ducks are prevented.

                    // Attenuation needed to bring this power index down to the 7 reference; index
                    // −20 needs 27 dB.
                    targetAtten = referencePower - opampAcIndexStart;

                    // A negative target, meaning an index above 7, selects step 0.
                    if (targetAtten < 0)
                    {
                        bestAtten = 0;
                    }
                    else
                    {
                        // Candidate step is target / 5, truncated and capped at 26; a target of 27
                        // gives step 5.
                        nearestAtten = (int)(targetAtten / 5);
                        if (nearestAtten > ATTEN_STEP_MAX)
                        {
                            nearestAtten = ATTEN_STEP_MAX;
                        }
                        atten2ArrayString = MxgUtilities.getOpAmpAttenArrayName(mDut, nearestAtten);
                        // Step 0 uses a correction of 0 instead of reading an array.
                        if (nearestAtten > CROSSCAL_ATTEN_STEP)
                            attenCorr = mDut.ReadCal(atten2ArrayString, freqIdx);            //the atten right below the targetAtten, read from file
                        else
                            attenCorr = 0;
                        // Each candidate's error is |7 − (5 × step + correction + index)|, the
                        // distance of the corrected attenuation from the target.
                        nearestVal = Math.Abs(referencePower - (nearestAtten * 5 + attenCorr + opampAcIndexStart));

                        if (nearestAtten > ATTEN_STEP_MIN)
                        {
                            lowerAtten = nearestAtten - 1;
                            atten3ArrayString = MxgUtilities.getOpAmpAttenArrayName(mDut, lowerAtten);
                            attenCorr = mDut.ReadCal(atten3ArrayString, freqIdx);
                            lowerVal = Math.Abs(referencePower - (lowerAtten * 5 + attenCorr + opampAcIndexStart));
                        }
                        else
                        {
                            // 999 rules out a neighbour that does not exist.
                            lowerVal = 999;
                        }
                        if (nearestAtten > ATTEN_STEP_MIN + 1)
                        {
                            lowerAtten2 = nearestAtten - 2;
                            atten4ArrayString = MxgUtilities.getOpAmpAttenArrayName(mDut, lowerAtten2);
                            attenCorr = mDut.ReadCal(atten4ArrayString, freqIdx);
                            lower2Val = Math.Abs(referencePower - (lowerAtten2 * 5 + attenCorr + opampAcIndexStart));
                        }
                        else
                        {
                            lower2Val = 999;
                        }
                        if (nearestAtten < ATTEN_STEP_MAX)
                        {
                            upperAtten = nearestAtten + 1;
                            atten2ArrayString = MxgUtilities.getOpAmpAttenArrayName(mDut, upperAtten);
                            attenCorr = mDut.ReadCal(atten2ArrayString, freqIdx);
                            upperVal = Math.Abs(referencePower - (upperAtten * 5 + attenCorr + opampAcIndexStart));
                        }
                        else
                        {
                            upperVal = 999;
                        }

                        // Minimum search: a tie between the lower and second lower candidates goes
                        // to the second lower; nearest and upper replace the best only when
                        // strictly smaller. Example at index −20: nearest 5 (corr 0.4) gives 1.6,
                        // upper 6 (corr 0.5) gives 3.5 and lower 4 (corr 0.3) gives 6.7, so step 5
                        // is chosen.
                        if (lowerVal < lower2Val)
                        {
                            bestVal = lowerVal;
                            bestAtten = lowerAtten;
                        }
                        else
                        {
                            bestVal = lower2Val;
                            bestAtten = lowerAtten2;
                        }
                        if (nearestVal < bestVal)
                        {
                            bestVal = nearestVal;
                            bestAtten = nearestAtten;
                        }
                        if (upperVal < bestVal)
                        {
                            bestAtten = upperAtten;
                        }
                    }
                    if (AbortRequested)
                        return calPassed;

                    attenLatch = getAttenLatch(bestAtten);

                    // Row-major layout: row × chain count + frequency, so row 2 at frequency 3 of
                    // 30 is entry 63. Entries at or beyond freqNum in a row are not written.
                    mDut.WriteCal("RF: OPAMP ATTEN SELECTION", rowNum * opampFreqIndexCount + freqIdx, attenLatch);
                }
                rowNum++;

                IncrementProgress();
            }

            return calPassed;
        }

        private bool calculateAndStoreMWAttenCalValues(List<double> freqIndexArray, List<double> xcalDataPMCorr,
            int[] attenuationValue, int numberOfArrayElements, double dutMaxFrequencyHz)
        {

            int freqNum = 0; //this really starts as index on the while and for loops

            //Atten correction values:
            double aAtten = 0.0;
            double bAtten = 0.0;
            double cAtten = 0.0;
            double dAtten = 0.0;
            double eAtten = 0.0;
            double hAtten = 0.0;

            double freq = 0.0;
            double lastFreq = 0.0;
            double dMinusC = 0.0;
            double dMinusB = 0.0;
            double hMinusE = 0.0;

            string logEntry = "";

            const double MAX_ERR = 17.0;
            const double MIN_ERR = -2.0;
            bool calPassed = true;

            List<double> opampAcIndexDb;

            freq = freqIndexArray[freqNum];

            do
            {
                // The microwave critical arrays 1, 3, 5, 7, 9 and 17 (5 to 85 dB) are read as a,
                // b, c, d, e and h.
                aAtten = getAtten(1, freqNum);
                bAtten = getAtten(3, freqNum);
                cAtten = getAtten(5, freqNum);
                dAtten = getAtten(7, freqNum);
                eAtten = getAtten(9, freqNum);
                hAtten = getAtten(17, freqNum);

                // These are measured differences: d - c, d - b, and h - e.
                dMinusC = dAtten - cAtten;
                dMinusB = dAtten - bAtten;
                hMinusE = hAtten - eAtten;

                // Odd arrays above 45 dB are built from measured pieces. Array 11 (55 dB) is 45 +
                // (35 − 25), array 13 is 45 + (35 − 15), and array 15 adds both. Example: e 1.0, d
                // 0.8, c 0.5 and b 0.2 give 1.3, 1.6 and 1.9.
                writeAtten(11, (eAtten + dMinusC), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 11), freqIndexArray[freqNum] / 1e6, (eAtten + dMinusC), "dB", MAX_ERR, MIN_ERR);
                if ((eAtten + dMinusC) > MAX_ERR || (eAtten + dMinusC) < MIN_ERR)
                    calPassed = false;

                writeAtten(13, (eAtten + dMinusB), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 13), freqIndexArray[freqNum] / 1e6, (eAtten + dMinusB), "dB", MAX_ERR, MIN_ERR);
                if ((eAtten + dMinusB) > MAX_ERR || (eAtten + dMinusB) < MIN_ERR)
                    calPassed = false;

                writeAtten(15, (eAtten + dMinusB + dMinusC), freqNum);       //15: OAB_ATTEN_15 cal index 15
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 15), freqIndexArray[freqNum] / 1e6, (eAtten + dMinusB + dMinusC), "dB", MAX_ERR, MIN_ERR);
                // Check value to see if if passes test.
                if ((eAtten + dMinusB + dMinusC) > MAX_ERR || (eAtten + dMinusB + dMinusC) < MIN_ERR)
                    calPassed = false; // Set for false if test doesn't pass

                // The same pattern starts from 85 dB: array 19 (95 dB) is h + (d − c), array 21 is
                // h + (d − b), and array 23 adds both.
                writeAtten(19, hAtten + dMinusC, freqNum);             //19: OAB_ATTEN_19 cal 
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 19), freqIndexArray[freqNum] / 1e6, hAtten + dMinusC, "dB", MAX_ERR, MIN_ERR);
                // Check value to see if if passes test.
                if ((hAtten + dMinusC) > MAX_ERR || (hAtten + dMinusC) < MIN_ERR)
                    calPassed = false; // Set for false if test doesn't pass

                writeAtten(21, (hAtten + dMinusB), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 21), freqIndexArray[freqNum] / 1e6, (hAtten + dMinusB), "dB", MAX_ERR, MIN_ERR);
                // Check value to see if if passes test.
                if ((hAtten + dMinusB) > MAX_ERR || (hAtten + dMinusB) < MIN_ERR)
                    calPassed = false; // Set for false if test doesn't pass

                writeAtten(23, (hAtten + dMinusB + dMinusC), freqNum);
                UpdateFrequencyIndexedResult(MxgUtilities.getOpAmpAttenArrayName(mDut, 23), freqIndexArray[freqNum] / 1e6, (hAtten + dMinusB + dMinusC), "dB", MAX_ERR, MIN_ERR);
                // Check value to see if if passes test.
                if ((hAtten + dMinusB + dMinusC) > MAX_ERR || (hAtten + dMinusB + dMinusC) < MIN_ERR)
                    calPassed = false; // Set for false if test doesn't pass

                freqNum++;

                if (AbortRequested)
                    return calPassed;

                // Same end conditions as the RF loop: a repeated next frequency, the count, or a
                // frequency above dutMaxFrequencyHz.
                lastFreq = freq;
                if (freqNum < numberOfArrayElements)
                    freq = freqIndexArray[freqNum];
            }
            while (Math.Abs(freq - lastFreq) > 1e-9 && freqNum < numberOfArrayElements && freq <= dutMaxFrequencyHz);

            IncrementProgress();

            mDut.WriteDevice("SERV:CAL:REFRESH");

            int opampFreqIndexCount = mDut.GetCalArraySize("RF: OPAMP CHAIN INDEX");
            int attenSelectCount = mDut.GetCalArraySize("RF: OPAMP ATTEN SELECTION");

            opampAcIndexDb = GetCalArrayForRead("RF: POWER SELECTION INDICES");

            double opampAcIndexStart = opampAcIndexDb[0];
            double opampAcIndexStop;

            if (opampFreqIndexCount > 1)
                opampAcIndexStop = attenSelectCount / opampFreqIndexCount;
            else
            {
                logEntry = "Error Unable to get the \"RF: OPAMP CHAIN INDEX\" array from the unit";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.ErrorsOnly, logEntry);
                return calPassed;
            }

            opampAcIndexStop = opampAcIndexStart + opampAcIndexStop - 1;

            int rowNum = 0;
            int attenStep = 0;
            double targetAtten = 0;
            // Top power for attenuation: 4 when option "520" is present, −1 otherwise.
            double maxAttenPower = mDut.OptionPresent("520") ? 4 : -1;
            double attenLatch;
            for (opampAcIndexStart = opampAcIndexStart; opampAcIndexStart <= opampAcIndexStop; opampAcIndexStart++)
            {
                for (int freqIdx = 0; freqIdx < freqNum; freqIdx++)
                {
                    // Example with top power 4: index −30 needs 34 dB.
                    targetAtten = maxAttenPower - opampAcIndexStart;
                    attenStep = Convert.ToInt32(Math.Floor(targetAtten / 5));
                    if (attenStep > 0)
                    {
                        // Forces an odd step: an even n becomes n + 1 and an odd n stays. The cap
                        // of 23 keeps the choice among odd arrays 1 to 23, which are the measured
                        // or derived ones. Example: 34 gives floor 6, then 7; 35 gives 7, which
                        // stays 7.
                        attenStep -= attenStep & 1;
                        attenStep++;
                        attenStep = Math.Min(attenStep, 23);
                    }
                    else
                        attenStep = 0;

                    // This method runs only for non-RF DUTs, so getAttenLatch returns the
                    // microwave code.
                    attenLatch = getAttenLatch(attenStep);

                    if (AbortRequested)
                        return calPassed;

                    // Same row-major layout as the RF table.
                    mDut.WriteCal("RF: OPAMP ATTEN SELECTION", rowNum * opampFreqIndexCount + freqIdx, attenLatch);
                }
                rowNum++;

                IncrementProgress();
            }

            return calPassed;
        }

        private void CreateGraphs(List<double> opampChainIndexHz, int[] attenValues, IXYGraphProperties[] graphs, IXYCurveProperties[] curves)
        {
            // i % CURVES_PER_GRAPH picks only from the first eight colours, so the curves within
            // one graph all differ and each graph repeats the same sequence.
            Color[] colors = new[] { Color.Green, Color.Blue, Color.Red, Color.Purple, Color.Orange, Color.Gray, Color.GreenYellow, Color.LightBlue, Color.Pink, Color.Magenta };

            // Create curve properties for each atten
            for (int i = 0; i < attenValues.Length; i++)
            {
                // One curve per critical step, labelled with its setpoint in dB.
                curves[i] = GraphingService.GetCurveProperties();
                curves[i].Color = colors[i % CURVES_PER_GRAPH];
                curves[i].SymbolType = SymbolType.TriangleUp;
                curves[i].Label = "Atten " + attenValues[i] + " dB";
            }

            // Create graph properties for each plot
            for (int i = 0; i <= attenValues.Length / CURVES_PER_GRAPH; i++)
            {
                // The loop runs through Length / 8 inclusive, creating Length / 8 + 1 graphs,
                // which matches the array size UserRun allocates.
                graphs[i] = GraphingService.GetGraphProperties();
                graphs[i].Name = OperationName + " " + (i + 1).ToString();
                graphs[i].Title = "Critical Attenuation Error " + (i + 1).ToString();
                graphs[i].YAxisLabel = "Error (dB)";
                graphs[i].XAxisLabel = "Frequency (MHz)";
                // The x axis spans the first to the last chain-index frequency, in MHz.
                graphs[i].XAxisMin = opampChainIndexHz[0] / 1000000;
                graphs[i].XAxisMax = opampChainIndexHz[opampChainIndexHz.Count - 1] / 1000000;
                graphs[i].YAxisMaxAutoScale = true;
                graphs[i].YAxisMinAutoScale = true;
                graphs[i].CurveColorAutoMode = false;
                graphs[i].SymbolTypeAutoMode = false;
            }

            // Assign curves onto appropriate graph
            for (int i = 0; i < attenValues.Length; i++)
                GraphingService.PlotCurveOnGraph(graphs[i / CURVES_PER_GRAPH], curves[i]);
        }
    }
}
