/*
 * Calibrates I/Q channel flatness in User control mode by measuring the DUT output with a power
 * meter and writing per-segment magnitude and phase correction arrays to the instrument.
 * MeasRfFlatnessFinePM plays a DC arb waveform and sweeps ten frequency segments. It reaches each
 * index point by pairing a carrier frequency with a baseband offset of up to ±80 MHz. Each power
 * reading comes from MeasPowerDbm, which retries once after clearing the sensor. Corrections are
 * measured against a reference that is retaken whenever the carrier moves, chained across those
 * moves, and stored under names built by the two name generators.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;

using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Performs the I/Q channel correction calibration in User Control Mode using a power meter.
    /// </summary>
    [CalTestAlgorithm(250, "I/Q User Channel Correction Cal PM")]
    [DesignerCategory("Code")]
    class IQChannelFlatnessCalUserPM : IQChannelFlatnessCalPM2
    {
        #region Public Constructors
        /// <summary>
        /// Creates an instance of this algorithm.
        /// </summary>
        public IQChannelFlatnessCalUserPM (IContainer container) : base(container)
        {
            // User mode makes MeasRfFlatnessFinePM skip reading the stored magnitude arrays and
            // use a coarse correction of 0 dB, so each stored magnitude comes from the fine
            // measurement alone.
            mControlMode = ControlModeType.User;
            mRunName = "CalIqChannelFlatnessUserPM";
        }
        /// <summary>
        /// Creates an instance of this algorithm.
        /// </summary>
        public IQChannelFlatnessCalUserPM ()
        {
            // Sets the same mode and run name as the container constructor, so both creation paths
            // behave alike.
            mControlMode = ControlModeType.User;
            mRunName = "CalIqChannelFlatnessUserPM";
        }
		#endregion

		#region Protected Methods
        /// <summary>
        /// Gets Instruments, Defines Data, Displays User Instructions and  Dialogs and set Instruments
        /// </summary>
        protected override void UserSetup()
        {
            // The base's setup (IQChannelFlatnessCalPM2) holds the User-mode connection
            // instructions and runs the setup every other operation runs, once.
            base.UserSetup();
        }
        /// <summary>
        /// Executes any test specific cleanup.
        /// </summary>
        protected override void UserCleanup()
        {
            base.UserCleanup();	    
        }
        /// <summary>
        /// Measure Power at DUT RF Output
        /// </summary>
        protected override double MeasPowerDbm(double freq)
        {
            // -999 is only a starting value: the method either returns a successful reading or
            // throws, so this value is never returned.
            double calPwr = -999;
            double corFreq = 0;
            double offset_Hz = 0;

            // Calculate frequency offset
            offset_Hz = mCalFreqOffset_MHz * 1e6;

            try
            {
                // The cal offset is added to the frequency and to both sensor limits, so the clip
                // bounds the shifted frequency by equally shifted limits. Example: offset 10 MHz,
                // limits 10 MHz and 18000 MHz, freq 5 MHz: 15 MHz is clipped up to 20 MHz.
                corFreq = MiscUtils.clip(freq + offset_Hz, mMinSensorFreq_Hz + offset_Hz, mMaxSensorFreq_Hz + offset_Hz);
                // MakeMeas takes MHz, hence the division.
                calPwr = mPowerMeterMeas.MakeMeas(corFreq / 1e6);
            }
            catch (Exception ex)
            {
                // A first failure is only logged; the sensor's status and error queue are then
                // cleared and the same measurement is tried once more.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_ZERO, ex.ToString());
                try
                {
                    mPowerSensor.ClearStatus();
                    mPowerSensor.ClearErrorQueue();
                    corFreq = MiscUtils.clip(freq + offset_Hz, mMinSensorFreq_Hz + offset_Hz, mMaxSensorFreq_Hz + offset_Hz);
                    calPwr = mPowerMeterMeas.MakeMeas(corFreq / 1e6);
                }
                catch (Exception ex2)
                {
                    // A second failure marks the run as a product flaw, keeps the message for
                    // reporting and rethrows. MeasRfFlatnessFinePM does not catch it, so the sweep
                    // ends there.
                    base.Status = TMFramework.ComponentModel.PrimaryOutcome.Fail_ProductFlaw;
                    mFwErrorMessage = ex2.Message;
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_ZERO, ex2.ToString());
                    throw (ex2);
                }
            }
            return calPwr;
        }

        /// <summary>
        /// Performs the algorithmic part of the RF flatness fine calibration in power meter mode.
        /// </summary>
        /// 
        /// <param name="attenuatorStep">Designates which attenuator step the flatness arrays belong to.</param>
        /// <param name="iqAlcModMinimizeOffsetIterationObj">Settings object for the power search.</param>
        /// <param name="rfChainIndex">Frequency points of the power level table.</param>
        /// <param name="midVernierPower">Power level setpoints matching the frequency points.</param>
        /// <param name="numRfChainElements">Number of elements used from the power level table.</param>
        /// 
        /// <returns>True if the flatness fine calibration was successful; false otherwise.</returns>
        protected override bool MeasRfFlatnessFinePM (string attenuatorStep, MinimizeOffsetIteration iqAlcModMinimizeOffsetIterationObj, List<double> rfChainIndex, List<double> midVernierPower, int numRfChainElements)
        {
            // RetVal collects failures with the "&& RetVal" pattern, so a later success never
            // clears an earlier failure.
            bool RetVal = true;
            bool bLastPrb = true;
            bool bSegInit = true;
            bool bCompare = false;
            bool bAdj_corFreq = false;
            bool bCrossover = false;

            bool bBackFillPending = false;
            bool bFirstPrb = false;
            bool bChanCorrUsed = false;
            bool bSegSweepDone = false;

            string SectMsg = "MeasRfFlatnessFinePM";
            string MsgStr = "";
            string IndexArrayName = "";
            string MagFineArrayName = "";
            string PhaFineArrayName = "";

            // Each segment index array supplies start, stop and step frequency in that order, used
            // as correctedIndex[0], [1] and [2].
            int indexLength = 3;
            int i, j;
            int lastPrbIndex = 0;
            int firstPrbIndex = 0;

            double pointFreq_Hz;
            double refPwr_dBm = 0;
            double measPwr_dBm = 0;

            // newCorFreq is the current carrier frequency; 1 GHz is only the carrier set before
            // the sweep, and the value carries over from one segment to the next.
            double newCorFreq = 1e9;
            double corFreq_High_Hz = 0;
            double corFreqXover_Hz = 0;
            double corFreqLo_PredHz;
            double corFreq_Low_Hz = 0;

            double sMaxCalFreq_Hz, sMinCalFreq_Hz;
            double calFreqOffset_Hz = 0;
            double logFreq_MHz;
            double alc_dBm = -20;
            double refFreq_Hz;
            double refOffset_Hz;
            double lastCorFreq = 0;
            double maxOffset_Hz;
            double xoverCorr_dB = 0;
            double fineCorr_dB = 0;
            double coarse_dB = 0;
            double minMag = 0;
            double maxMag = 0;

            List<double> correctedIndex = new List<double>();
            List<double> iqMagFineRaw = new List<double>();
            List<double> iqPhaFineRaw = new List<double>();
            List<double> writeArray = new List<double>();
            List<double> IqFreqPoints = new List<double>();

            LogSectionDelimeter(SectMsg, "Begin");

            // The cal limits are moved down by the cal offset so they compare directly with
            // carrier-side frequencies, and MeasPowerDbm adds the offset back. Example: limits 100
            // and 3000 MHz with a 10 MHz offset give 90e6 and 2990e6 Hz.
            sMinCalFreq_Hz = (mMinCalFreq_MHz - mCalFreqOffset_MHz) * 1e6;
            sMaxCalFreq_Hz = (mMaxCalFreq_MHz - mCalFreqOffset_MHz) * 1e6;
            // A point is measured only if it lies within ±80 MHz of the carrier; points farther
            // away are filled in by extrapolation or back-fill instead.
            maxOffset_Hz = 80.0e6;

            MxgUtilities.initArray(correctedIndex, indexLength, 0);
            MxgUtilities.initArray(iqMagFineRaw, NUM_RF_FLATNESS_COLS, 0);
            MxgUtilities.initArray(iqPhaFineRaw, NUM_RF_FLATNESS_COLS, 0);
            MxgUtilities.initArray(writeArray, NUM_RF_FLATNESS_COLS, 0);
            MxgUtilities.initArray(IqFreqPoints, NUM_RF_FLATNESS_COLS, 0);
            // Band edges are read in kHz and converted to Hz; entry i is the upper edge of segment
            // i and entry i-1 is its lower edge.
            List<double> defaultFreqPointsFreqList = GetCalArrayForRead("BB: RF FLATNESS BANDS FREQ KHZ");
            MiscUtils.convertFreqArrayToHz(defaultFreqPointsFreqList, 10);

            // Build the DC I/Q arb waveform file for the flatness fine calibration.
            RetVal = (CreateDcIqArbFile() && RetVal);

            // Set offset frequency of 0 Hz temporarily for generating I/Q waveform.
            mDut.Frequency_MHz = newCorFreq / 1.0e6;
            // Stepping the offset to 100 and then back to 0 leaves the arb baseband offset at zero
            // before the sweep starts.
            MsgStr = String.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 100.0");
            mDut.WriteDevice(MsgStr);
            MsgStr = String.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM 0.0");
            mDut.WriteDevice(MsgStr);

            // Enable Channel Correction.
            MsgStr = "DM:INT:CHAN:CORR:STATE ON";
            mDut.WriteDevice(MsgStr);

            // Initialize for Cal
            mDut.AlcOpen = true;
            mDut.RFState = true;
            // This starting amplitude comes from alc_dBm, which holds -20 here; it is
            // later reused for the interpolated power level.
            mDut.Amplitude_dBm = alc_dBm;

            // Search Mode Control AUTO vs MANUAL
            mDut.PowerSearchMode(true);
            // The search mode is set twice and ends at the false setting; each reference
            // measurement then calls PowerSearch explicitly.
            mDut.PowerSearchMode(false);

            mDut.OperationComplete();

            IXYGraphProperties graphProperties1 = GraphingService.GetGraphProperties();
            IXYGraphProperties graphProperties2 = GraphingService.GetGraphProperties();
            // Each graph has ten curves, one per segment, indexed by the segment counter i.
            IXYCurveProperties[] curveProperties1 = new IXYCurveProperties[10];
            IXYCurveProperties[] curveProperties2 = new IXYCurveProperties[10];

            CreateRfMagnitudeFlatnessGraph(graphProperties1, curveProperties1, "BB RF FINE FLATNESS MAGNITUDE vs Index", "BB RF FINE FLATNESS MAGNITUDE vs Index");
            CreateRfPhaseFlatnessGraph(graphProperties2, curveProperties2, "BB RF FLATNESS PHASE vs Index", "BB RF FLATNESS PHASE vs Index");

            // Sweep the ten (10) flatness segments.
            for (i = 0; i < 10 && RetVal != false && !AbortRequested; i++)
            {
                // bChanCorrUsed records whether a reference was measured in this segment. Only
                // then are the new corrections normalised and plotted; otherwise the stored array
                // size is kept. The loop ends after the first failing segment or on abort, so
                // later segments keep their stored arrays.
                bChanCorrUsed = false;
                MsgStr = "Collecting Flatness data for segment " + i.ToString(CultureInfo.InvariantCulture);
                LogSectionDelimeter(MsgStr, MsgStr);

                // Get the array names for the index and the flatness arrays.
                IndexArrayName = GenerateRfFlatnessIndexArrayName(i);
                MagFineArrayName = GenerateRfFlatnessMagnitudeArrayName(i, attenuatorStep);
                PhaFineArrayName = GenerateRfFlatnessPhaseArrayName(i, attenuatorStep);

                // Read the segment index array.
                correctedIndex = GetCalArrayForRead(IndexArrayName);
                // Only the first three entries (start, stop and step) are converted to Hz.
                MiscUtils.convertFreqArrayToHz(correctedIndex, indexLength);

                // Re-initialize the segment data arrays to their default values.
                iqMagFineRaw.Clear();
                iqPhaFineRaw.Clear();
                IqFreqPoints.Clear();

                // Magnitudes start at linear 1 (0 dB) and phases at 0, so any point that is never
                // overwritten holds a neutral value.
                MxgUtilities.initArray(iqMagFineRaw, NUM_RF_FLATNESS_COLS, 1);
                MxgUtilities.initArray(iqPhaFineRaw, NUM_RF_FLATNESS_COLS, 0);
                MxgUtilities.initArray(IqFreqPoints, NUM_RF_FLATNESS_COLS, 0);

                // Get the flatness magnitude data.
                if (mControlMode == ControlModeType.Full)
                {
                    // In Full mode the stored magnitudes replace the defaults and act as the
                    // coarse correction that the fine result is added to. This replaces the list,
                    // so its length then comes from the stored array.
                    iqMagFineRaw = GetCalArrayForRead(MagFineArrayName);
                }

                // A segment is swept only if the low cal limit lies at least 1 kHz below its upper
                // edge and the top of the cal range has not been passed yet. Segments that are not
                // swept are still written back when RetVal holds.
                if (sMinCalFreq_Hz <= (defaultFreqPointsFreqList[i] - 1000) && !bSegSweepDone)
                {
                    if (sMaxCalFreq_Hz <= (defaultFreqPointsFreqList[i] - 1000))
                    {
                        // The segment that contains the high cal limit is the last one swept;
                        // every later segment is skipped.
                        bSegSweepDone = true;
                    }

                    // Calculates Cal sweep segment corrective frequency parameters.
                    if (i == 0)
                    {
                        // Segment 0 keeps its carrier at least 80 MHz above its start, so its
                        // lowest points are reached with a negative offset. Example: a start of 10
                        // MHz gives a lowest carrier of 90 MHz.
                        corFreqLo_PredHz = correctedIndex[0] + maxOffset_Hz;
                    }
                    else
                    {
                        // Other segments keep the carrier at or above the previous band edge.
                        corFreqLo_PredHz = MiscUtils.maxValue(correctedIndex[0], defaultFreqPointsFreqList[i - 1]);
                    }

                    corFreq_Low_Hz = MiscUtils.maxValue(corFreqLo_PredHz, sMinCalFreq_Hz);

                    if (i == 9)
                    {
                        // Only the last segment may put the carrier on its band edge; the others
                        // stop 1 kHz below it.
                        corFreq_High_Hz = MiscUtils.minValue(correctedIndex[1], defaultFreqPointsFreqList[i]);
                    }
                    else
                    {
                        corFreq_High_Hz = MiscUtils.minValue(correctedIndex[1], defaultFreqPointsFreqList[i] - 1000);
                    }
                    // Example for a middle segment: stop 3000 MHz, edge 2500 MHz and sMax 2000 MHz
                    // give a carrier ceiling of 2000 MHz.
                    corFreq_High_Hz = MiscUtils.minValue(corFreq_High_Hz, sMaxCalFreq_Hz);

                    // Initializes segment cal sweep routine.
                    bLastPrb = false;
                    bCrossover = false;
                    bSegInit = true;
                    bCompare = false;

                    fineCorr_dB = 0;

                    lastPrbIndex = 0;
                    firstPrbIndex = 0;
                    bBackFillPending = false;
                    bFirstPrb = false;
                    pointFreq_Hz = correctedIndex[0];

                    // Sweeps from the bottom to the top of the segment cal arrays.
                    for (pointFreq_Hz = correctedIndex[0]; pointFreq_Hz <= correctedIndex[1] && !AbortRequested; pointFreq_Hz += correctedIndex[2])
                    {
                        // IqFreqPoints and the magnitude arrays are filled by point count, not by
                        // frequency. lastPrbIndex must stay below NUM_RF_FLATNESS_COLS.
                        IqFreqPoints[lastPrbIndex] = pointFreq_Hz;

                        // A point outside the allowed carrier span is measured from the nearest
                        // end of the span through a baseband offset. The cases below pick that end
                        // and set whether the point lies at the bottom (bLastPrb) or the top
                        // (bCrossover) of the reachable range.
                        if (pointFreq_Hz < corFreq_Low_Hz || pointFreq_Hz > corFreq_High_Hz)
                        {
                            newCorFreq = MiscUtils.clip(pointFreq_Hz, corFreq_Low_Hz, corFreq_High_Hz);

                            // When the span collapses to a single frequency equal to sMax, both
                            // flags are set and the crossover mark is that frequency.
                            if (newCorFreq == corFreq_Low_Hz && newCorFreq == corFreq_High_Hz && newCorFreq == sMaxCalFreq_Hz)
                            {
                                corFreqXover_Hz = corFreq_High_Hz;
                                bLastPrb = true;
                                bCrossover = true;
                            }
                            else if (newCorFreq == corFreq_Low_Hz && newCorFreq == corFreq_High_Hz && newCorFreq == sMinCalFreq_Hz)
                            {
                                corFreqXover_Hz = 0;
                                bLastPrb = true;
                                bCrossover = true;
                            }
                            else if (newCorFreq == corFreq_High_Hz)
                            {
                                // Above the span the carrier sits at its top; points more than 80
                                // MHz past it are extrapolated from lower points.
                                corFreqXover_Hz = corFreq_High_Hz;
                                bCrossover = true;
                            }
                            else if (newCorFreq == corFreq_Low_Hz)
                            {
                                // Below the span the carrier sits at its bottom; points more than
                                // 80 MHz below it are back-filled from higher points.
                                corFreqXover_Hz = 0;
                                bLastPrb = true;
                            }
                            // bAdj_corFreq is true when the point is more than 80 MHz from the
                            // carrier. Example: carrier 90 MHz and point 5 MHz give -85 MHz,
                            // clipped to -80, so the values differ and the point is not measured.
                            bAdj_corFreq = !((pointFreq_Hz - newCorFreq) == (MiscUtils.clip((pointFreq_Hz - newCorFreq), -maxOffset_Hz, maxOffset_Hz)));

                            if (bAdj_corFreq)
                            {
                                // firstPrbIndex keeps the index of the most recent unreachable
                                // point; the back-fill treats it as the last index to fill.
                                firstPrbIndex = lastPrbIndex;
                            }
                            calFreqOffset_Hz = MiscUtils.clip((pointFreq_Hz - newCorFreq), -maxOffset_Hz, maxOffset_Hz);
                        }
                        else
                        {
                            bLastPrb = false;
                            bCrossover = false;
                            // Once a point passes 80 MHz above the carrier, the carrier jumps 160
                            // MHz up within the span. It then steps down until the previous point,
                            // the new reference, is within 80 MHz. Example: carrier 1000 MHz, step
                            // 1 MHz, point 1081 MHz: the carrier moves to 1160 MHz, and the
                            // point's offset is -79 MHz.
                            if (pointFreq_Hz > (newCorFreq + maxOffset_Hz))
                            {
                                // The crossover mark records the top of the old carrier's reach.
                                corFreqXover_Hz = newCorFreq + maxOffset_Hz;
                                newCorFreq = MiscUtils.clip(newCorFreq + 2 * maxOffset_Hz, corFreq_Low_Hz, corFreq_High_Hz);
                                while (Math.Abs(newCorFreq - (pointFreq_Hz - correctedIndex[2])) > maxOffset_Hz)
                                {
                                    newCorFreq -= correctedIndex[2];
                                }
                                // Min and max here still describe the points measured with the old
                                // carrier; they are reset when the new reference is taken.
                                MsgStr = string.Format("Segment Fine Correction Min: {0,-7:f4}", minMag);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);

                                MsgStr = string.Format("Segment Fine Correction Max: {0,-7:f4}", maxMag);
                                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);
                            }
                            bAdj_corFreq = !((pointFreq_Hz - newCorFreq) == (MiscUtils.clip((pointFreq_Hz - newCorFreq), -maxOffset_Hz, maxOffset_Hz)));
                            calFreqOffset_Hz = MiscUtils.clip((pointFreq_Hz - newCorFreq), -maxOffset_Hz, maxOffset_Hz);
                        }

                        // A clipped -80 MHz offset under bLastPrb marks a point below reach; its
                        // value is back-filled once two higher points have been measured.
                        if (bLastPrb && bAdj_corFreq && calFreqOffset_Hz == (-maxOffset_Hz))
                        {
                            bBackFillPending = true;
                        }
                        // A clipped +80 MHz offset under bCrossover marks a point above reach; its
                        // value is extrapolated later in this same pass.
                        if (bCrossover && bAdj_corFreq && calFreqOffset_Hz == maxOffset_Hz)
                        {
                            bFirstPrb = true;
                        }

                        // lastCorFreq holds the last carrier frequency set, so the
                        // retune, power setting and reference measurement happen only when the
                        // carrier moves.
                        if (newCorFreq != lastCorFreq)
                        {
                            // The power for the new carrier is interpolated from the RF chain
                            // table of frequencies and mid vernier powers.
                            alc_dBm = MxgUtilities.interpolateArray(newCorFreq, rfChainIndex, midVernierPower, numRfChainElements);
                            mDut.Frequency_MHz = newCorFreq / 1.0e6;
                            mDut.Amplitude_dBm = alc_dBm;
                            lastCorFreq = newCorFreq;
                            // Every carrier change forces a new reference measurement.
                            bSegInit = true;
                            logFreq_MHz = newCorFreq / 1.0e6;
                            MsgStr = "\nSegment CW Frequency: " + logFreq_MHz.ToString(CultureInfo.InvariantCulture) + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);
                        }

                        if (bSegInit)
                        {
                            // Compute a predictable pre-compensated reference for segment sweep.
                            if (bLastPrb)
                            {
                                // In the bottom-of-range case the reference is the highest
                                // reachable frequency, carrier +80 MHz clipped to the span, and no
                                // correction is inherited.
                                refFreq_Hz = MiscUtils.clip(newCorFreq + maxOffset_Hz, corFreq_Low_Hz, corFreq_High_Hz);
                                refOffset_Hz = refFreq_Hz - newCorFreq;
                                MsgStr = ":RAD:ARB:BAS:FREQ:OFFS:NLIM " + refOffset_Hz.ToString(CultureInfo.InvariantCulture);
                                // In the last part of a segment the reference is taken at carrier
                                // +80 MHz. Otherwise it is taken one step below the current point
                                // and carries the previous relative power in xoverCorr_dB,
                                // chaining the corrections across carrier changes.
                                xoverCorr_dB = 0;
                            }
                            else
                            {
                                // Otherwise the reference is the previous point, one step below.
                                // xoverCorr_dB carries that point's correction, so the new
                                // corrections continue on the same scale.
                                refFreq_Hz = MiscUtils.clip(pointFreq_Hz - correctedIndex[2], corFreq_Low_Hz, corFreq_High_Hz);
                                refOffset_Hz = refFreq_Hz - newCorFreq;
                                MsgStr = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + refOffset_Hz.ToString(CultureInfo.InvariantCulture));
                                xoverCorr_dB = fineCorr_dB;

                                if (!bCrossover)
                                {
                                    // A carrier move outside a crossover arms a continuity check
                                    // on the first measured point.
                                    bCompare = true;
                                }
                            }
                            // The offset is set to the reference frequency and allowed to settle,
                            // and the power search runs before the reference is measured.
                            mDut.WriteDevice(MsgStr);
                            mDut.OperationComplete();
                            MiscUtils.sleep(50);

                            RetVal = (PowerSearch(iqAlcModMinimizeOffsetIterationObj) && RetVal);
                            mDut.OperationComplete();
                            MiscUtils.sleep(50);

                            // These start values ensure the first fine correction sets both min
                            // and max.
                            minMag = 100000;
                            maxMag = -100000;

                            // Gets the Predictable Segment Reference Power.
                            refPwr_dBm = MeasPowerDbm(refFreq_Hz);
                            logFreq_MHz = refFreq_Hz / 1.0e6;
                            MsgStr = "Segment Reference Frequency: " + logFreq_MHz.ToString(CultureInfo.InvariantCulture) + " MHz";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);
                            MsgStr = string.Format("Segment Reference Power: {0,-7:f4}", refPwr_dBm) + " dBm";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);
                            MsgStr = "Index\t   Freq\\tMeas Power\t  Coarse  \t   Fine   \tCoarse +\tCrossover";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);
                            MsgStr = "  #  \t   (MHz)\t  (dBm) \tCorrection\tCorrection\t  Fine  \tCorrection";
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);

                            bSegInit = false;
                            bChanCorrUsed = true;
                        }

                        // Unreachable points are not measured; they keep their default, stored,
                        // extrapolated or back-filled value.
                        if (!bAdj_corFreq)
                        {
                            MsgStr = string.Format(":RAD:ARB:BAS:FREQ:OFFS:NLIM " + calFreqOffset_Hz.ToString(CultureInfo.InvariantCulture));
                            mDut.WriteDevice(MsgStr);
                            mDut.OperationComplete();
                            MiscUtils.sleep(50);

                            // The point is measured at its own frequency; MeasPowerDbm adds the
                            // cal offset.
                            measPwr_dBm = MeasPowerDbm(pointFreq_Hz);

                            if (bCompare)
                            {
                                // The first point after a carrier move must give a correction
                                // within 0.4 dB of the last point measured under the old carrier.
                                // Example: previous 0.3 dB, reference -20.0 dBm, measured -20.5
                                // dBm: the new correction is 0.8 dB, a 0.5 dB step, so the run
                                // fails.
                                if (Math.Abs(fineCorr_dB - (refPwr_dBm - measPwr_dBm + xoverCorr_dB)) > 0.4)
                                {
                                    MsgStr = "Segment Crossover Correction magnitude violation.";
                                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);
                                    RetVal = false;
                                }
                                bCompare = false;
                            }
                            // The fine correction is the dB that raises the point to the reference
                            // level, plus any inherited correction; a point 0.2 dB below the
                            // reference with nothing inherited gets +0.2 dB.
                            fineCorr_dB = refPwr_dBm - measPwr_dBm + xoverCorr_dB;

                            if (fineCorr_dB < minMag)
                            {
                                minMag = fineCorr_dB;
                            }
                            if (fineCorr_dB > maxMag)
                            {
                                maxMag = fineCorr_dB;
                            }

                            if (mControlMode == ControlModeType.Full)
                            {
                                // In Full mode the coarse value is the stored linear magnitude in
                                // dB; in other modes, including this class's User mode, the fine
                                // correction stands alone.
                                coarse_dB = MiscUtils.linearToDb(iqMagFineRaw[lastPrbIndex], false);
                            }
                            else
                            {
                                coarse_dB = 0;
                            }
                            // The sum is stored in linear form at the point's position in the
                            // sweep, except at a point whose frequency equals the crossover mark,
                            // which keeps its existing value.
                            if (pointFreq_Hz != corFreqXover_Hz)
                            {
                                iqMagFineRaw[lastPrbIndex] = MiscUtils.dbToLinear(coarse_dB + fineCorr_dB, false);
                            }
                        }

                        if (bFirstPrb)
                        {
                            if (mControlMode == ControlModeType.Full)
                            {
                                // Full mode extrapolates linearly from the two previous points,
                                // and other modes copy the previous point. Full mode therefore
                                // needs two earlier points, and other modes need one. Example:
                                // earlier values 1.01 and then 1.02 give 1.03.
                                iqMagFineRaw[lastPrbIndex] = iqMagFineRaw[lastPrbIndex - 1] - (iqMagFineRaw[lastPrbIndex - 2] - iqMagFineRaw[lastPrbIndex - 1]);
                            }
                            else
                            {
                                iqMagFineRaw[lastPrbIndex] = iqMagFineRaw[lastPrbIndex - 1];
                            }
                            bFirstPrb = false;
                        }

                        // The back-fill runs once two points above the last unreachable one have
                        // been measured. Example: points 0 to 3 are unreachable and firstPrbIndex
                        // is 3; at index 5 it fills 3, 2, 1 and 0 downward from points 4 and 5.
                        if (bBackFillPending && !bAdj_corFreq && firstPrbIndex == (lastPrbIndex - 2))
                        {
                            for (j = (lastPrbIndex - 2); j >= 0; j--)
                            {
                                if (mControlMode == ControlModeType.Full)
                                {
                                    iqMagFineRaw[j] = iqMagFineRaw[j + 1] - (iqMagFineRaw[j + 2] - iqMagFineRaw[j + 1]);
                                }
                                else
                                {
                                    iqMagFineRaw[j] = iqMagFineRaw[j + 1];
                                }
                            }
                            bBackFillPending = false;
                        }

                        MsgStr = string.Format("{0,-4:g4}\t, {1,-7:f4}\t,{2,-7:f4}\t,{3,-7:f4}\t,{4,-7:f4}\t,{5,-7:f4}\t,{6,-7:f4}",
                                                lastPrbIndex, pointFreq_Hz / 1.0e6, measPwr_dBm, coarse_dB, fineCorr_dB, coarse_dB + fineCorr_dB, xoverCorr_dB);
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_ONE, MsgStr);

                        // lastPrbIndex ends as the number of points in the segment, which is the
                        // length written back.
                        lastPrbIndex++;
                    }

                    MsgStr = string.Format("Segment Fine Correction Min: {0,-7:f4}", minMag);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);

                    MsgStr = string.Format("Segment Fine Correction Max: {0,-7:f4}", maxMag);
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_TWO, MsgStr);
                }

                // Verify that there are no SCPI errors.
                RetVal = (MxgCalUtils.checkInstErrors(mDut) == false && RetVal);

                // Verify that there are no Power Meter errors.
                RetVal = (CheckPmErrors(mPowerSensor) == false && RetVal);

                // Arrays are written only for a segment that passed. For a failed segment, the
                // last carrier is logged and the loop then ends.
                if (RetVal)
                {
                    if (bChanCorrUsed)
                    {
                        // Normalizes the magnitude values to the segment center.
                        NormalizeToCenter(iqMagFineRaw, lastPrbIndex);

                        // Derives the phase values from the magnitude data.
                        PhaseApproximation(IqFreqPoints, iqMagFineRaw, lastPrbIndex, iqPhaFineRaw);
                        // Only the first lastPrbIndex entries of each list are processed, written
                        // and plotted.
                        OffsetToCenter(iqPhaFineRaw, lastPrbIndex);

                        double plotIndex = 0;
                        for (int index = 0; index < lastPrbIndex; index++)
                        {
                            plotIndex = index;
                            GraphingService.AddPointToCurve(graphProperties1, curveProperties1[i], plotIndex, iqMagFineRaw[index]);
                            GraphingService.AddPointToCurve(graphProperties2, curveProperties2[i], plotIndex, iqPhaFineRaw[index]);
                        }
                    }
                    else
                    {
                        // Keeps the existing array size when no data was collected for this segment.
                        lastPrbIndex = mDut.GetCalArraySize(MagFineArrayName);
                    }
                    GetCalArrayForReadWriteLocal(MagFineArrayName);

                    // Collects the new magnitude values.
                    MxgUtilities.initList(writeArray, lastPrbIndex, 0);
                    // GetRange copies the first lastPrbIndex entries. For a segment that was not
                    // swept, these are the neutral defaults, or the stored magnitudes in Full
                    // mode, at the stored array size.
                    writeArray = iqMagFineRaw.GetRange(0, lastPrbIndex);

                    // Save the new data array into the instrument.
                    mDut.WriteCalArray(MagFineArrayName, writeArray);

                    GetCalArrayForReadWriteLocal(PhaFineArrayName);

                    // Collects the new phase values.
                    MxgUtilities.initList(writeArray, lastPrbIndex, 0);
                    writeArray = iqPhaFineRaw.GetRange(0, lastPrbIndex);

                    // Save the new data array into the instrument.
                    mDut.WriteCalArray(PhaFineArrayName, writeArray);
                }
                else
                {
                    // newCorFreq is the last carrier set, so the message shows where the failing
                    // segment stopped.
                    logFreq_MHz = newCorFreq / 1.0e6;
                    MsgStr = "Error During Fine RF Flatness Alignment Procedure at CW Freq: " + logFreq_MHz.ToString(CultureInfo.InvariantCulture) + " MHz";
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_MINUS_TWO, MsgStr);
                }
                //increment the progress bar
                IncrementProgress();
            }

            // Return Device to a default state after RF Path calibration.
            mDut.Reset();
            // After the reset, the DC arb waveform file used for the calibration is deleted from
            // memory.
            MsgStr = "MEM:DEL 'WFM1:AUTOGEN_WAVEFORM_CAL1'";
            mDut.WriteDevice(MsgStr);

            // An abort also counts as failure here, so an aborted run does not refresh the arrays.
            RetVal = (MxgCalUtils.checkInstErrors(mDut) == false && AbortRequested == false && RetVal);
            if (RetVal)
            {
                MsgStr = "REFRESHing the calibration arrays from RAM to FW.";
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.VERBOSITY_ZERO, MsgStr);
                // Only a run that passed and was not aborted commits the calibration arrays from
                // RAM.
                mDut.RefreshCals();
            }

            // Perform result and data logging operations.
            LogSectionStatus(SectMsg, RetVal);
            LogSectionDelimeter(SectMsg, "End");

            //increment the progress bar
            IncrementProgress();

            return RetVal;
        }

        /// <summary>
        /// Gets the RF flatness magnitude array name for the IQ Channel calibration.
        /// </summary>
        /// 
        /// <param name="band">The 0-based index of the tuning band for which to retrieve the magnitude array name.</param>
        /// <param name="attenuatorStep">The attenuator step the array belongs to.</param>
        /// 
        /// <returns>The magnitude array name.</returns>
        protected override string GenerateRfFlatnessMagnitudeArrayName (int band, string attenuatorStep)
        {
            // Example: band 3 with attenuatorStep "a" gives "BB: RF FLATNESS USER A MAGNITUDE 3".
            return string.Format ("BB: RF FLATNESS USER " + attenuatorStep.ToUpper () + " MAGNITUDE " + band.ToString (CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// Gets the RF flatness phase array name for the IQ Channel calibration.
        /// </summary>
        /// 
        /// <param name="band">The zero-based index of the tuning band for which to retrieve the phase array name.</param>
        /// <param name="attenuatorStep">The attenuator step the array belongs to.</param>
        /// 
        /// <returns>The phase array name.</returns>
        protected override string GenerateRfFlatnessPhaseArrayName (int band, string attenuatorStep)
        {
            // Example: band 3 with attenuatorStep "a" gives "BB: RF FLATNESS USER A PHASE 3".
            return string.Format ("BB: RF FLATNESS USER " + attenuatorStep.ToUpper () + " PHASE " + band.ToString (CultureInfo.InvariantCulture));
        }
        #endregion
    }
}
