/*
 * Prepares the device for I/Q calibration: it runs the base setup, clears the instrument's error
 * queue, reads the ALC speedup minimum frequency, and sets the I/Q cal type on the instrument,
 * then reads that type back. Unless the instrument reports a DC type, it turns off modulation and
 * RF, forces the RF bandcross entry, and reads the baseband cal arrays into instance fields
 * through GetCalArrayForReadWrite. It checks AbortRequested after each read and stops early when
 * it is set. It then pads some arrays to fixed lengths, depending on the baseband board hardware
 * ID and the firmware revision. Every non-aborted path ends by resetting mTestFreqs.
 */
using System;
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;



namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [
    CalTestAlgorithmAttribute(
        203,
        "I/Q Calibration",
        OperationTypeEnum.Calibration,
        OperationRecoverTypeEnum.NormalPrep_Warmup_PreCal
        ),
    System.ComponentModel.DesignerCategory("Code")
    ]

    public partial class IqCal : MxgAdjustmentBase
    {


        /// <summary>
        /// Override of the adjustment setup step. Every early exit sets Status to
        /// PrimaryOutcome.Aborted and returns, leaving the fields that had not been reached yet
        /// unassigned by this call and mTestFreqs not reset.
        /// </summary>
        protected override void UserSetup()
        {
            ////////////////////////////////////////////////////////////////////////////////////////////////
            // LOCAL DECLARATION
            ////////////////////////////////////////////////////////////////////////////////////////////////

            string response = "";
            // modVal holds the baseband board hardware ID as an integer, and listSize holds the
            // current count of whichever array is being padded.
            int modVal;
            int listSize;
            string hwid;
            // writeArrayFlag records whether any array in a padding block was resized, so the
            // block can refresh and flush only once at its end.
            bool writeArrayFlag;
            // The firmware revision is read once here and reused for both "after B.01.31" checks
            // further down.
            string fwRev = mDut.FWRev;

            // The base setup runs first and CalibrationBegin comes next, both before any
            // instrument traffic in this method.
            base.UserSetup();
            this.CalibrationBegin();

            // Pending instrument errors are checked before the queue is cleared, so any error read
            // later comes from commands sent after this point.
            MxgCalUtils.checkInstErrors(mDut);
            mDut.ClearErrorQueue();

            if (this.AbortRequested)
            {
                // First abort check, made before any cal type is written. On abort, none of the
                // cal-array fields or speedup values are set by this call.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                //Set flag for aborting
                Status = PrimaryOutcome.Aborted;
                return;
            }


            // The speedup frequency is read on every path, including DC, before the cal type is
            // chosen.
            mMinSpeedupFreq = mDut.GetCalArray("RF: ALC SPEEDUP MIN FREQ");
            // Divides the first element by 1000; the element type decides whether the division
            // truncates. An empty array fails here, before any instrument setting is changed.
            mSpeedupFreqMHz = (mMinSpeedupFreq[0] / 1000);


            ////////////////////////////////////////////////////////////////////////////////////////////////
            // I/Q Cal(s)
            ////////////////////////////////////////////////////////////////////////////////////////////////

            switch (IQCalType)
            {
                // Each supported type except AUTO sends one CAL:IQ:TYPE command. The query that
                // follows, not IQCalType, decides which path runs.
                case CalIqTypeEnum.CALIQTYPE_FULL:
                    mDut.WriteDevice("CAL:IQ:TYPE FULL");
                    break;
                case CalIqTypeEnum.CALIQTYPE_USER:
                    mDut.WriteDevice("CAL:IQ:TYPE USER");
                    break;
                case CalIqTypeEnum.CALIQTYPE_DC:
                    mDut.WriteDevice("CAL:IQ:TYPE DC");
                    break;
                // No command is sent, so the instrument keeps whatever type it already had, and
                // the query below reports that type.
                case CalIqTypeEnum.CALIQTYPE_AUTO:
                    // Do nothing; use the automatic method -- not fully supported
                    break;
                // An enum value outside these four cases throws before any cal array is read or
                // written.
                default:
                    throw new Exception("The IQ Cal Type is not supported: " + IQCalType);

            }                

            // The reply is matched as a substring: any response containing "DC" skips all of the
            // array work below, and only mTestFreqs is reset.
            mDut.WriteDevice("CAL:IQ:TYPE?");
            response = mDut.ReadDevice();
            // The existing comment marks this block as baseband-only. In the instrument's reply,
            // anything other than DC counts as baseband.
            if (!response.Contains("DC"))  // only valid for baseband IQ Cal
            {
                //////////////////////////////////////////////////////////////////////
                // Setup I/Q Path and opamp band for baseband IQ Cal
                //////////////////////////////////////////////////////////////////////
                mDut.DigModState = false;
                // Modulation and RF output are both turned off before the cal entries are
                // modified.
                mDut.RFState = false;

                // Set Opamp up from 1.2 setting.
                // Cal goes over frequency range up to 1.5 GHz at least so leave 
                // Opamp in ON condition
                mOpampBand = mDut.ReadCal("RF: RF BANDCROSS", 2);
                // Writes 99 into index 2 of "RF: RF BANDCROSS". The previous value was saved into
                // mOpampBand on the line above. RefreshCals follows without FlushCal, while the
                // padding blocks below call both.
                mDut.WriteCal("RF: RF BANDCROSS", 2, 99);
                mDut.RefreshCals();
                // do NOT FlushCal();

                if (this.AbortRequested)
                {
                    // An abort here leaves bandcross at 99 and RF off, because this method does
                    // nothing to restore them.
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }


                
                //////////////////////////////////////////////////////////////////////
                /// Save I and Q Array Values As They Are Prior to IQCal
                //////////////////////////////////////////////////////////////////////
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Reading IQ Cal Arrays for modification --> Begin");
                // From here on, each named cal array is read into its own field, and
                // AbortRequested is checked after every read. An abort partway through leaves the
                // fields from later reads unassigned by this call.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ I GAIN DAC LINEARITY");
                mCalArrayIGainDacLinearity = GetCalArrayForReadWrite("BB: IQ I GAIN DAC LINEARITY");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ Q GAIN DAC LINEARITY");
                mCalArrayQGainDacLinearity = GetCalArrayForReadWrite("BB: IQ Q GAIN DAC LINEARITY");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ QUAD");
                // The quadrature and gain-imbalance arrays are read next, followed by the I/Q
                // offset pair.
                mCalArrayQuad = GetCalArrayForReadWrite("BB: IQ QUAD");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ GAIN IMB");
                mCalArrayGain = GetCalArrayForReadWrite("BB: IQ GAIN IMB");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ I OFFSET");
                mCalArrayIOff = GetCalArrayForReadWrite("BB: IQ I OFFSET");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ Q OFFSET");
                mCalArrayQOff = GetCalArrayForReadWrite("BB: IQ Q OFFSET");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ EXT IN I ATTEN GAIN");
                // The external-input arrays (atten gain, fine DAC sensitivity and zero, atten FS
                // correction, gain imbalance, and offsets) follow in a fixed sequence, each with
                // its own abort check.
                mCalArrayExtInIAttenGain = GetCalArrayForReadWrite("BB: IQ EXT IN I ATTEN GAIN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ EXT IN Q ATTEN GAIN");
                mCalArrayExtInQAttenGain = GetCalArrayForReadWrite("BB: IQ EXT IN Q ATTEN GAIN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ EXT IN FINE DAC SENS");
                mCalArrayExtInFineDacSens = GetCalArrayForReadWrite("BB: IQ EXT IN FINE DAC SENS");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ EXT IN FINE DAC ZERO");
                mCalArrayExtInFineDacZero = GetCalArrayForReadWrite("BB: IQ EXT IN FINE DAC ZERO");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ EXT IN ATTEN FS CORR");
                mCalArrayExtInAttenFsCorr = GetCalArrayForReadWrite("BB: IQ EXT IN ATTEN FS CORR");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ EXT IN GAIN IMB");
                mCalArrayExtInGainImb = GetCalArrayForReadWrite("BB: IQ EXT IN GAIN IMB");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ I OFFSET EXT IN");
                mCalArrayIOffExtIn = GetCalArrayForReadWrite("BB: IQ I OFFSET EXT IN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ Q OFFSET EXT IN");
                mCalArrayQOffExtIn = GetCalArrayForReadWrite("BB: IQ Q OFFSET EXT IN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ I OFFSET SUM");
                // The offset-sum and gain-imbalance-sum arrays come next. The log text for the
                // gain-imbalance sum differs from the array name that is actually requested.
                mCalArrayIOffSum = GetCalArrayForReadWrite("BB: IQ I OFFSET SUM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ Q OFFSET SUM");
                mCalArrayQOffSum = GetCalArrayForReadWrite("BB: IQ Q OFFSET SUM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: BB: IQ GAIN IMB SUM");
                mCalArrayGainImbSum = GetCalArrayForReadWrite("BB: IQ GAIN IMB SUM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ I OFFSET EXT OUT CM");
                // The external-output common-mode offset arrays are read here, and they are padded
                // below when the board is hwid 1.
                mCalArrayIOffExtOutCm = GetCalArrayForReadWrite("BB: IQ I OFFSET EXT OUT CM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ Q OFFSET EXT OUT CM");
                mCalArrayQOffExtOutCm = GetCalArrayForReadWrite("BB: IQ Q OFFSET EXT OUT CM");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }


                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ GAIN IMB EXT OUT");
                mCalArrayGainImbExtOut = GetCalArrayForReadWrite("BB: IQ GAIN IMB EXT OUT");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                // post1_31_fw is true only when fwRev is after "B.01.31". It gates both the
                // reading of the two offset-zero arrays and their padding below.
                post1_31_fw = MiscUtils.FwRevAfter(fwRev, "B.01.31");

                if (post1_31_fw)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ I OFFSET ZERO");
                    // mCalArrayIOffExtOutZero and mCalArrayQOffExtOutZero are assigned only in
                    // this branch, so this call does not set them on older firmware.
                    mCalArrayIOffExtOutZero = GetCalArrayForReadWrite("BB: IQ I OFFSET ZERO");
                    if (this.AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                        //Set flag for aborting
                        Status = PrimaryOutcome.Aborted;
                        return;
                    }

                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ Q OFFSET ZERO");
                    mCalArrayQOffExtOutZero = GetCalArrayForReadWrite("BB: IQ Q OFFSET ZERO");
                    if (this.AbortRequested)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                        //Set flag for aborting
                        Status = PrimaryOutcome.Aborted;
                        return;
                    }
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ IMPAIRMENT SCALING");
                // The impairment scaling array is read on every firmware revision, and it is one
                // of the arrays padded for hwid 1.
                mCalArrayImpairmentScaling = GetCalArrayForReadWrite("BB: IQ IMPAIRMENT SCALING");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ EXT OUT FINE OFFSET GAIN");
                mCalArrayExtOutFineOffsetGain = GetCalArrayForReadWrite("BB: IQ EXT OUT FINE OFFSET GAIN");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ I SPITFIRE EXT OFST SENS");
                // The Spitfire external offset sensitivity pair is the last read in the sequence,
                // and it is followed by the final abort check.
                mCalArrayISpitfireExtOfstSens = GetCalArrayForReadWrite("BB: IQ I SPITFIRE EXT OFST SENS");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }

                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, "Reading Cal Array -> BB: IQ Q SPITFIRE EXT OFST SENS");
                mCalArrayQSpitfireExtOfstSens = GetCalArrayForReadWrite("BB: IQ Q SPITFIRE EXT OFST SENS");
                if (this.AbortRequested)
                {
                    LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Abort Requested -> Exit");

                    //Set flag for aborting
                    Status = PrimaryOutcome.Aborted;
                    return;
                }


                // All snapshot reads are done at this point. Nothing below checks AbortRequested
                // again.
                LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Reading IQ Cal Arrays for modification --> End");


                // Reads the hardware ID string of the baseband board. The existing comment below
                // lists which boards report 1 and which report 2.
                hwid = mDut.ModuleHwid(MxgBoardNameEnum.BB_BOARD);
                // Convert.ToInt32 throws a FormatException for a non-numeric string and returns 0
                // for null. Only the value 1 enters the padding block below.
                modVal = Convert.ToInt32(hwid);

                // hwid: 1 for BB62 (2009 production vintage and prior)
                // hwid: 2 for BB62R and BB63 (2014 production vintage and later)
                if (modVal == 1) // BB62 
                {
                    // writeArrayFlag is reset for this block, so the refresh and flush at its end
                    // depend only on resizes made here.
                    writeArrayFlag = false;

                    listSize = mCalArrayIOffExtOutCm.Count;
                    if (listSize < 3)
                    {
                        mCalArrayIOffExtOutCm.Add(8192);
                        // The size is set before the write, so the array on the device can hold
                        // the longer list.
                        mDut.SetCalArraySize("BB: IQ I OFFSET EXT OUT CM", 3);                        
                        mDut.WriteCalArray("BB: IQ I OFFSET EXT OUT CM", mCalArrayIOffExtOutCm);
                        writeArrayFlag = true;
                    }

                    listSize = mCalArrayQOffExtOutCm.Count;
                    if (listSize < 3)
                    {
                        mCalArrayQOffExtOutCm.Add(8192);
                        mDut.SetCalArraySize("BB: IQ Q OFFSET EXT OUT CM", 3);
                        mDut.WriteCalArray("BB: IQ Q OFFSET EXT OUT CM", mCalArrayQOffExtOutCm);
                        writeArrayFlag = true;
                    }

                    // If impairment scaling has fewer than 15 entries, two entries of 1500 are
                    // appended and the array is resized to 15. For example, 13 entries become 15,
                    // the last two being 1500.
                    listSize = mCalArrayImpairmentScaling.Count;
                    if (listSize < 15)
                    {
                        mCalArrayImpairmentScaling.Add(1500);
                        mCalArrayImpairmentScaling.Add(1500);
                        mDut.SetCalArraySize("BB: IQ IMPAIRMENT SCALING", 15);
                        mDut.WriteCalArray("BB: IQ IMPAIRMENT SCALING", mCalArrayImpairmentScaling);
                        writeArrayFlag = true;
                    }

                    // The refresh and flush run once after all three checks, and only when at
                    // least one array was resized.
                    if (writeArrayFlag == true)
                    {
                        mDut.RefreshCals();
                        mDut.FlushCal();
                    }
                }

                // Repeats the check from the snapshot section with the same fwRev and the same
                // threshold, so the zero-offset fields used below are the ones assigned in that
                // branch.
                post1_31_fw = MiscUtils.FwRevAfter(fwRev, "B.01.31");

                if (post1_31_fw)
                {
                    writeArrayFlag = false;

                    listSize = mCalArrayIOffExtOutZero.Count;
                    if (listSize < 1)
                    {
                        mCalArrayIOffExtOutZero.Add(0);
                        mDut.SetCalArraySize("BB: IQ I OFFSET ZERO", 1);
                        mDut.WriteCalArray("BB: IQ I OFFSET ZERO", mCalArrayIOffExtOutZero);
                        writeArrayFlag = true;
                    }

                    listSize = mCalArrayQOffExtOutZero.Count;
                    if (listSize < 1)
                    {
                        mCalArrayQOffExtOutZero.Add(0);
                        mDut.SetCalArraySize("BB: IQ Q OFFSET ZERO", 1);
                        mDut.WriteCalArray("BB: IQ Q OFFSET ZERO", mCalArrayQOffExtOutZero);
                        writeArrayFlag = true;
                    }
                }

            }  // end if: DC mode or not... --> only execute parameterization for baseband mode

            // Reached on both the DC path and the baseband path, but not on any abort return.
            mTestFreqs = 0;

        }  // end UserSetup

    }  // end IqCal

}  // end namespace
