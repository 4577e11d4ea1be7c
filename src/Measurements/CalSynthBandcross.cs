/*
 * Calibrates the synthesizer bandcross point. It sweeps the source from 3600 to 3800 MHz in 10 MHz
 * steps and, at each step, measures the carrier and the signal at 0.75 of the carrier frequency on
 * a spectrum analyzer. UserSetup loads the bandcross and RF chain index cal arrays, configures
 * both instruments and waits for the source to lock to an external 10 MHz reference; UserRun
 * relies on the arrays and measurement object prepared there. Each step's delta in dBc is logged,
 * graphed and reported. The first point whose subharmonic rises above -81 dBc sets element 12 of
 * the bandcross array and two entries of the chain index array. UserCleanup resets both
 * instruments and ends the calibration.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.CalTest.Common.Instruments;
    using Agilent.CalTest.Common.Resources;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Gondor.Base;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.DataAccess;
    using Agilent.TMFramework.ModuleController;
    using Agilent.TMFramework.Sequencer;

    [CalTestAlgorithmAttribute(117, "Synthesizer Bandcross Calibration")]
    [DesignerCategory("Code")]
    public class CalSynthBandcross : MxgAdjustmentBase
    {
        /// <summary>
        /// Zero-span power measurement built in UserSetup and reused for both readings at every
        /// sweep step.
        /// </summary>
        private SpecAnalyzerMeas mSAMeasure;
        /// <summary>
        /// Sweep bounds and step in MHz; with these values the sweep covers 21 points, 3600 to 3800
        /// inclusive, and both progress-bar totals are derived from them.
        /// </summary>
        private double mStartFreq_MHz = 3600.0;
        private double mStopFreq_MHz = 3800.0;
        private double mStepFreq_MHz = 10.0;
        [ResourceAttribute(ResourceKind.Instrument, "SA")]
        private ISpectrumAnalyzer mSpecAnalyzer;
        /// <summary>
        /// Bandcross frequencies in kHz (MHz × 1e3); UserRun changes only element 12.
        /// </summary>
        private List<double> mCalArraySynthBandcrossFreq = new List<double>();
        /// <summary>
        /// Holds the RF or MW chain index array, chosen by MxgUtilities.isRf; UserRun rewrites the
        /// two entries around the new bandcross value.
        /// </summary>
        private List<double> mCalArrayRfChainIndex = new List<double>();

        #region Constructors

        public CalSynthBandcross(System.ComponentModel.IContainer container) : base(container) { }

        public CalSynthBandcross() : base() { }
        #endregion Constructors

        #region ResourceReferences
        private ISpectrumAnalyzer SA
        {
            get 
            {
                return mSpecAnalyzer;
            }
        }
        #endregion ResourceReferences

        protected override void UserAssemble()
        {
            base.UserAssemble();

            // Binds the analyzer resource named "SA" so the SA property returns it in setup, run
            // and cleanup.
            this.mSpecAnalyzer = (ISpectrumAnalyzer)base.SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer), true);
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            base.CalibrationBegin();

            // With the default sweep this is 6 + 20 + 1 = 27; UserRun sets its own total when it
            // starts.
            base.SetProgressBarTotalSteps(6 + (int)((mStopFreq_MHz - mStartFreq_MHz) / mStepFreq_MHz) + 1);

            // Get and report synth bandcross and rf chain index cal array values
            mCalArraySynthBandcrossFreq = GetCalArrayForReadWrite("RF: SYNTH BANDCROSS FREQ");
            // Only the chain index array name depends on the instrument type; the bandcross array
            // name is the same for both.
            if (MxgUtilities.isRf(this.Dut) == true)
                mCalArrayRfChainIndex = GetCalArrayForReadWrite("RF: RF CHAIN INDEX");
            else
                mCalArrayRfChainIndex = GetCalArrayForReadWrite("MW: RF CHAIN INDEX");

            // Initialize the source
            Dut.Reset();
            // The source starts at the sweep start frequency at +10 dBm with RF on; the sweep then
            // moves it.
            Dut.Frequency_MHz = mStartFreq_MHz;
            Dut.Amplitude_dBm = 10.0;
            Dut.RFState = true;
            Dut.OperationComplete();

            // Set up the spectrum analyzer
            SA.Reset();
            SA.SweepContinuousState = false;
            SA.Frequency_MHz = mStartFreq_MHz;
            // Zero span, a 1 kHz resolution bandwidth, 25 averages and the averaging detector make
            // each reading an average at a single frequency.
            SA.FrequencySpan_MHz = 0.0;
            SA.ResolutionBandwidth_MHz = 0.001;
            SA.NumAverages = 25;
            SA.TraceDetector = "AVER";
            mSAMeasure = new SpecAnalyzerMeas(SA, "SA Power Measurement", 0.0, 250, 100, false, "Band", "Normal");
            SA.SweepTime_s = 0.02;
            SA.MarkerSetBand(0.001, 0.019);
            SA.InternalReferenceState = true;
            SA.InternalReferenceOutState = true;

            // make sure the dut is receiving an external 10 MHz reference
            Dut.WriteDevice("ROSC:SOURCE:AUTO ON");
            Dut.OperationComplete();

            // Polls the source for up to 5 seconds until it stops reporting the internal frequency
            // reference, which is how the external 10 MHz reference is detected; the loop reads
            // back to back without sleeping.
            DateTime endTime = DateTime.Now.Add(new TimeSpan(0, 0, 5));
            bool externalReferenceSensed; 
            do
            {
                externalReferenceSensed = !Dut.InternalFrequencyReference;
            } while ((externalReferenceSensed == false) && (DateTime.Now.CompareTo(endTime) < 0));
            // If the deadline passes while the internal reference is still in use, setup throws
            // and no sweep runs.
            if (externalReferenceSensed == false)
            {
                throw new Exception("DUT did not sense the external 10 MHz reference.  Make sure the DUT has a stable 10 MHz reference connected to the Ext Ref In port.");
            }
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

            // Perform final instrument state
            Dut.Reset();
            SA.Reset();

            base.CalibrationEnd();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Analyzer reference levels in dBm: 15 for the carrier reading and -50 for the weaker
            // subharmonic reading.
            double refAmpl = 15.0;
            double subRefAmpl = -50.0;
            // A step fails when its delta falls outside -150 to -50 dBc; separately, the first
            // delta above -81 dBc marks where the bandcross is placed.
            double crossoverLimit = -81.0;
            double lowlimit = -150;
            double upSpecLim = -50.0;
            Dictionary<double, double> spurSummaryTable = new Dictionary<double, double>();
            bool isPassed = true;

            Status = default(PrimaryOutcome);

            // Matches the increments below: one before and one after the cal array write, one per
            // sweep point (21 by default) and three after the sweep, 26 in total.
            SetProgressBarTotalSteps(5 + (int)((mStopFreq_MHz - mStartFreq_MHz) / mStepFreq_MHz) + 1);

            IncrementProgress();

            IXYGraphProperties graph = base.GraphingService.GetGraphProperties();
            IXYCurveProperties curve = base.GraphingService.GetCurveProperties();
            curve.Color = Color.Green;
            curve.SymbolType = SymbolType.Cross;
            curve.Label = "0.75 Subharmonic Power";
            graph.Name = OperationName;
            graph.Title = "0.75 Subharmonic Power vs. Frequency (MHz)";
            graph.YAxisLabel = "Subharmonic Power (dBc)";
            graph.XAxisLabel = "Frequency (MHz)";
            graph.XAxisMin = mStartFreq_MHz;
            graph.XAxisMax = mStopFreq_MHz;
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);

            if (AbortRequested == false)
            {
                // Element 12 is first set one kHz above the stop frequency, 3,800,001 by default,
                // and written to the instrument so the whole sweep lies below the bandcross value
                // while it is measured.
                mCalArraySynthBandcrossFreq[12] = mStopFreq_MHz * 1e3 + 1;
                Dut.WriteCalArray("RF: SYNTH BANDCROSS FREQ", mCalArraySynthBandcrossFreq);
                Dut.RefreshCals();
            }

            IncrementProgress();

            if (AbortRequested == false)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, String.Format("\n{0,15} {1,15} {2,15} {3,15} {4,15}", "Freq (MHz)", "Sub Freq (MHz)","Ref Pwr (dBm)", "Sub Pwr (dBm)", "Delta (dBc)"));
            }

            // freq advances by whole MHz values, so the repeated addition stays exact and the stop
            // frequency is reached as the last point.
            for (double freq = mStartFreq_MHz; freq <= mStopFreq_MHz; freq += mStepFreq_MHz)
            {
                bool stepIsPassed = true;

                if (AbortRequested == true)
                    break;

                Dut.Frequency_MHz = freq;
                Dut.OperationComplete();

                // Measure Reference Spur
                SA.Frequency_MHz = freq;
                SA.ReferenceLevel_dBm = refAmpl;
                SA.OperationComplete();
                double refAmplMeas = mSAMeasure.MakeMeas();

                // The subharmonic is read at 0.75 of the carrier, e.g. 2775 MHz for a 3700 MHz
                // step, with the reference level lowered for the smaller signal.
                SA.Frequency_MHz = freq * 0.75;
                SA.ReferenceLevel_dBm = subRefAmpl;
                SA.OperationComplete();
                double subAmplMeas = mSAMeasure.MakeMeas();

                // Example: a carrier at 8 dBm and a subharmonic at -75 dBm give -83 dBc, which is
                // within the limits and below the -81 dBc crossover.
                double deltaMeas = subAmplMeas - refAmplMeas;

                string summary = String.Format("{0,15} {1,15} {2,15} {3,15} {4,15}", freq, 0.75 * freq, refAmplMeas, subAmplMeas, deltaMeas);
                if ((deltaMeas < lowlimit) || (deltaMeas > upSpecLim))
                {
                    summary += "   FAIL";
                    stepIsPassed = false;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, summary);

                // update the plot
                GraphingService.AddPointToCurve(graph, curve, freq, deltaMeas, stepIsPassed);

                //for later analysis
                spurSummaryTable.Add(freq, deltaMeas);

                // Any failing step makes the whole run fail, but the sweep still continues to the
                // stop frequency.
                isPassed &= stepIsPassed;

                IncrementProgress();
            }

            if (AbortRequested == false)
            {
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "");
                // Each recorded point is reported against the same -150 to -50 dBc limits used
                // during the sweep.
                foreach (double freq in spurSummaryTable.Keys)
                {
                    UpdateFrequencyIndexedResult("0.75 Subharmonic", freq, spurSummaryTable[freq], "dBc", upSpecLim, lowlimit);
                }
            }

            IncrementProgress();

            if (AbortRequested == false)
            {
                // Determine Bandcross value for first failure -81 dBc , set cal array zero based.
                List<double> freqList = new List<double>(spurSummaryTable.Keys);
                // At the first delta above -81 dBc, the bandcross becomes the previous point's
                // frequency in kHz, or the start frequency if it is the first point; if none
                // exceeds the limit, the stop frequency is used. Example: deltas at or below -81
                // through 3700 MHz and -78 dBc at 3710 MHz give 3,700,000.
                for (int freqCount = 0; freqCount < freqList.Count; freqCount++)
                {
                    if (spurSummaryTable[freqList[freqCount]] > crossoverLimit)
                    {
                        if (freqCount == 0)
                            mCalArraySynthBandcrossFreq[12] = mStartFreq_MHz * 1e3;
                        else
                            mCalArraySynthBandcrossFreq[12] = freqList[freqCount - 1] * 1e3;
                        break;
                    }
                    else if (freqCount == (freqList.Count - 1))
                    {
                        mCalArraySynthBandcrossFreq[12] = mStopFreq_MHz * 1e3;
                        break;
                    }
                }

                // Logged in MHz by undoing the ×1e3 scaling.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Cal point set to " + (mCalArraySynthBandcrossFreq[12] / 1e3) + " MHz");
            }

            IncrementProgress();

            if (AbortRequested == false)
            {
                // Determine the .1GHz divider value and set arrays
                int index = 0;
                // Finds the first chain index entry at or above the new bandcross value; that
                // entry takes the value and the entry before it takes one less, so 3,700,000
                // yields 3,699,999 and 3,700,000.
                index = mCalArrayRfChainIndex.FindIndex(delegate(double freq) { return freq >= mCalArraySynthBandcrossFreq[12]; });
                mCalArrayRfChainIndex[index] = mCalArraySynthBandcrossFreq[12];
                mCalArrayRfChainIndex[index - 1] = mCalArraySynthBandcrossFreq[12] - 1;
            }

            IncrementProgress();

            // Set the status according to the result
            if (AbortRequested == true)
                Status = PrimaryOutcome.Aborted;
            else if (isPassed == false)
                Status = PrimaryOutcome.Failed;
            else
                Status = PrimaryOutcome.Passed;

            return Status;
        }
    }
}
