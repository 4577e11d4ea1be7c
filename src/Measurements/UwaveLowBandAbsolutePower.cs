using System;
using System.Collections.Generic;
using System.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.SS.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.SA.Drivers.Interfaces;
using Agilent.PM.Drivers.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.ModuleCommon.Abstract;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Algorithm for performing Absolute Power Calibration
    /// </summary>
    [DesignerCategory("Code")]
    [CalTestAlgorithm(421, "uWave Low Band Absolute Power Calibration")]
    public class UwaveLowBandAbsolutePower : CalAbsolutePower
    {
        /// <summary>
        /// Highest frequency (MHz) calibrated by this low band algorithm
        /// </summary>
        public const double MAXLOWBANDCALFREQMHZ = 50d;

        #region Methods
        #region Construction
        /// <summary>
        /// Constructor called by Test Executive
        /// </summary>
        /// <param name="container"></param>
        public UwaveLowBandAbsolutePower(System.ComponentModel.IContainer container)
            : base(container)
        {
        }

        /// <summary>
        /// Normal constructor
        /// </summary>
        public UwaveLowBandAbsolutePower()
            : base()
        {
        }
        #endregion

        #region ALC hardware access functions for Input Attenuator
        #region ALC access functions
        /// <summary>
        /// Setup source adjustment variables for use in absolute power calibration
        /// </summary>
        public override void IntDacAbus()
        {
            // The ALC level DAC is 16 bits: 0..65535, starting at mid-scale.
            double initialVal = 32768;		//mAlcRefDac Default
            double minVal = 0;				//mAlcRefDac Min
            double maxVal = 65535;			//mAlcRefDac Max
            double Step = 1;				//mAlcRefDac Step
            this.mAlcRefDacSettingObj = new DacSetting(this.mDut, "MW: ALC_LVL_DAC", initialVal, minVal, maxVal,Step);


            this.mIntV = new AbusMeas(mDut, "MW: INT_OUT", 0, 1, 1, 100);
            this.mDetV = new AbusMeas(mDut, "MW: DET_LVL", 0, 1, 1, 100);

        }

        #endregion

        #region ALC Absolute Power functions

        /// <summary>
        /// Populate the mMeasuredMIDVPowerAnalog and mAlcRefDacMIDVAnalogArray arrays
        /// Force the ALC to by-pass the INPUT attenuator and establish the nominal power a
        /// the input to the ALC for each RfChain frequency
        /// </summary>
        public override bool FillRefPathNomVPowerArray(int attenValue)
        {
            double localFrequencyMHz = 0;
            double prevLocalFrequencyMHz = 0;
            double refPathDac = 0;
            double refPwrDacLowerSpecLimit = 0;
            double refPwrDacUpperSpecLimit = 0;
            // About 900 DAC counts per dB. For example, a reading 0.02 dB high lowers the DAC by
            // 18 counts.
            double dacStepPerDb = 900;
            string attenStatus = "Bypass";
            string rowString = "";
            bool pass = true;

            double measPwr;
            double refPwrTolerance = 0.01; // 10 mdB

            this.mPowerSensor.TriggerMode = "FreeRun";
            // The level is offset by the attenuator setting, so the power after the attenuator
            // stays at 2 dBm.
            this.mDut.Amplitude_dBm = 2 - attenValue;
            this.mDut.WriteDevice("POW:ATT:AUTO OFF");
            // Bypass is only requested on non-uWave units.
            if (!mDut.IsuWave)
                this.mDut.WriteDevice("POW:ATT:BYPASS ON");

            rowString = "\nIdx\tFreq(MHz)\tRef Dac\tPower At Nom Vernier";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, rowString);
            double refPathDacRounded;
            int rollOverCountAtThisBand;

            //Add Graph
            IXYGraphProperties graphProps;
            CreateGraph("Absolute Amplitude of Mid Vernier", "midVpower (dB)", this.mDut.MinFrequency_MHz, this.mDut.MaxFrequency_MHz, out graphProps);
            IXYCurveProperties currProps = CreateCurve("RF: ALC REF DAC MIDV POWER");
            GraphingService.PlotCurveOnGraph(graphProps, currProps);


            for (int i = 0; i < mFreqIndexCount; i++)
            {
                // mRfChainIndexArray holds kHz, so dividing by 1000 gives MHz.
                localFrequencyMHz = mRfChainIndexArray[i] / 1000.0;
                rollOverCountAtThisBand = 0;
                // Repeated frequencies reuse the previous result without measuring.
                // mAlcRefDacMIDVAnalogArray is left as it was for that index.
                if (localFrequencyMHz == prevLocalFrequencyMHz)
                {
                    mMeasuredMIDVPowerAnalog[i] = mMeasuredMIDVPowerAnalog[i - 1];
                }
                else if (localFrequencyMHz <= MAXLOWBANDCALFREQMHZ && localFrequencyMHz >= MINRFCALFREQMHZ)
                {
                    try
                    {
                        this.mDut.Frequency_MHz = localFrequencyMHz;
                        this.mPowerSensor.Frequency_MHz = localFrequencyMHz;

                        if (localFrequencyMHz < 5.0)//for low stability
                        {
                            // Below 5 MHz the ALC speed-up is turned off and extra settling time
                            // is added in the loop, because the level there is less stable.
                            mDut.SetALCSpeedUp(false);
                        }
                        else
                            mDut.SetALCSpeedUp(true);

                        refPathDac = mAlcRefDacMIDVAnalogArray[i];
                        // The value is rounded to a whole count before it is written to the latch.
                        refPathDacRounded = Convert.ToInt32(refPathDac);
                        this.mDut.WriteLatch("RF: ALC_REF_DAC", refPathDacRounded);

                        MxgUtilities.attenControl(this.mDut, attenValue);

                        double lastRefDac = this.mAlcRefDacMIDVAnalogArray[i];
                        mAlcRefDacSettingObj.ApplySetting(this.mAlcRefDacMIDVAnalogArray[i]);
                        MiscUtils.sleep(10);


                        if (this.mDut.unleveled == true)
                        {
                            this.Status = PrimaryOutcome.Fail;
                            throw new Exception("Dut unleveled at NomVernier .....FAIL");
                        }

                        //get the measured power
                        do
                        {  //for nominal vernier
                            if (localFrequencyMHz < 5.0)//for low stability
                                MiscUtils.sleep(100);

                            MiscUtils.sleep(10);
                            measPwr = MiscUtils.pround(mPMMeasObj.MakeMeas(localFrequencyMHz), -3);
                            // The loop stops once the power is within 10 mdB, or after 20
                            // corrections. Running out of tries is not flagged by itself, only
                            // through the limit check that follows.
                            if (Math.Abs(measPwr - mMeasuredMIDVPowerAnalog[i]) < refPwrTolerance)
                                break;
                            lastRefDac = MiscUtils.clip(lastRefDac - (measPwr - mMeasuredMIDVPowerAnalog[i]) * dacStepPerDb, 0, mAlcRefDacSettingObj.SettingUpperLimit);
                            mAlcRefDacSettingObj.ApplySetting(lastRefDac);
                            rollOverCountAtThisBand++;//comtrols how many attempts are made to hit target

                        } while (rollOverCountAtThisBand < 20);

                        //Keep track of ref dac to attain nom at this cal point
                        mAlcRefDacMIDVAnalogArray[i] = lastRefDac;


                        //Check limits
                        GetLimits(localFrequencyMHz, out refPwrDacLowerSpecLimit, out refPwrDacUpperSpecLimit);
                        // The default limits are 10000..46000 counts at every frequency.
                        if ((mAlcRefDacMIDVAnalogArray[i] < refPwrDacLowerSpecLimit) ||
                            (mAlcRefDacMIDVAnalogArray[i] > refPwrDacUpperSpecLimit) ||
                            (mDut.unleveled))
                        {
                            this.Status = PrimaryOutcome.Fail;
                            this.mPassStatus = false;
                            pass = false;
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, attenStatus + "Power at nom Vernier is " + mMeasuredMIDVPowerAnalog[i] + " dBm,  Ref Dac: " + mAlcRefDacMIDVAnalogArray[i] + "at " + localFrequencyMHz + " MHz is out of bounds --> FAIL\n");

                        }
                        else
                        {   //build a standard cal formatted row for the UI

                            localFrequencyMHz = mRfChainIndexArray[i] / 1000.0;
                            rowString = i.ToString() + "\t" + localFrequencyMHz.ToString("F2") + " MHz\t" + mAlcRefDacMIDVAnalogArray[i].ToString() + "\t\t" + mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t" + "LL: " + refPwrDacLowerSpecLimit.ToString("F3") + "\t" + "UL: " + refPwrDacUpperSpecLimit.ToString("F3");
                            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, rowString);
                            pass = true;
                        }

                        //Plot the Data Point
                        GraphingService.AddPointToCurve(graphProps, currProps, localFrequencyMHz, mMeasuredMIDVPowerAnalog[i], pass);

                        //For Simulation Controlling
                        UpdateFrequencyIndexedResult("RF: ALC REF DAC MIDV POWER", localFrequencyMHz, mAlcRefDacMIDVAnalogArray[i], "DAC Value", refPwrDacUpperSpecLimit, refPwrDacLowerSpecLimit);


                        this.PauseService.Check(this);
                        IncrementProgress();
                        // prevLocalFrequencyMHz is updated only on success. A repeat of a failed
                        // frequency is measured again instead of copying the previous result.
                        prevLocalFrequencyMHz = localFrequencyMHz;
                    }
                    catch (Exception e)
                    {
                        this.Status = PrimaryOutcome.Fail;
                        this.mPassStatus = false;
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, e.Message);
                    }
                }
            }
            // This returns mPassStatus, not the local pass, which only controls how the point is
            // plotted.
            return (this.mPassStatus);
        }

        /// <summary>
        /// Returns the Size and Low Limit of the Reference Dac Cals
        /// </summary>
        /// <param name="freq_MHz"></param>
        /// <returns></returns>
        public override void GetLimits(double freq_MHz, out double minPassVal, out double maxPassVal)
        {
            minPassVal = 1.0e4;
            maxPassVal = 46.0e3;
        }





        /// <summary>
        /// populates the mhwattenLevelArraysAnalog and the mInputAttenMeasValueslog arrays
        /// measures attenuator steps at 2dB or 0dB values in DC coupled mode
        /// </summary>
        public override bool FillAttenFlatCorrArray(List<double> attenuatorStep, int attenValue, string arrayName, bool enableDigitalMode, IXYCurveProperties curve, IXYGraphProperties graph)
        {

            double localFrequencyMHz = 0;
            double prevLocalFrequencyMHz = 0;
            string attenVal;
            // uWave units allow -3..+3 dB. Other units allow 0..12 dB.
            double upperLimitAttenDb = mDut.IsuWave ? 3 : 12;
            double lowerLimitAttenDb = mDut.IsuWave ? -3 : 0;
            double measPwrDbm = 0;
            double refPwrDbm = 0;
            bool pass = true;
            string rowString = "";//For cal result logging

            // The first chain index entry, in MHz, as the loop divides it.
            this.mDut.Frequency_MHz = mRfChainIndexArray[0] / 1000.0;


            attenVal = attenValue + " dB";
            //set up the instruments
            this.mPowerSensor.TriggerMode = "FreeRun";

            //Ensure that reset state exists      
            this.mDut.AttenHoldState = false;

            this.mDut.Amplitude_dBm = -attenValue;


            //Melt attenuator
            this.mDut.AttenHoldState = true;

            this.mDut.WriteDevice("POW:ATT " + attenValue.ToString());

            rowString = "\nIdx\tFreq(MHz)\tAtten(dB)\tMeas Pwr(dBm)\tRef (dBm)\tAtten Step(dB)\tRef DAC";
            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, rowString);

            for (int i = 0; i < mFreqIndexCount; i++)//Test each Power Cal Point
            {

                localFrequencyMHz = mRfChainIndexArray[i] / 1000.0;
                // Repeated frequencies copy the previous step instead of measuring.
                if (localFrequencyMHz == prevLocalFrequencyMHz)//This is not valid for US12 or MN76 testing where pwr meas might match refs
                {
                    attenuatorStep[i] = attenuatorStep[i - 1];
                }
                else if (localFrequencyMHz <= MAXLOWBANDCALFREQMHZ && localFrequencyMHz >= MINRFCALFREQMHZ)
                {

                    this.mDut.Frequency_MHz = localFrequencyMHz;
                    this.mPowerSensor.Frequency_MHz = localFrequencyMHz;

                    //Ensure ALC is set to this pwr
                    mAlcRefDacSettingObj.ApplySetting(mAlcRefDacMIDVAnalogArray[i]);
                    MxgUtilities.attenControl(this.mDut, attenValue);
                    this.mDut.OperationComplete();

                    if (this.mDut.unleveled == true)//Check for Leveled
                    {
                        this.Status = PrimaryOutcome.Fail;
                        this.mPassStatus = false;
                        rowString = "Ind #:" + i + "Freq: " + localFrequencyMHz + " MHz --> ALC Unleveled";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, rowString);
                        pass = false;
                    }

                    // Extra settling is added when the frequency moved 1 MHz or less. A decrease
                    // also counts as a move of 1 MHz or less.
                    if (localFrequencyMHz - prevLocalFrequencyMHz <= 1)
                        MiscUtils.sleep(100);

                    //Check for atten step
                    measPwrDbm = mPMMeasObj.MakeMeas(localFrequencyMHz);
                    // The attenuation is added back to compare with the mid-vernier reference. For
                    // example, -8.2 dBm at 10 dB gives 1.8 dBm, and a 2.0 dBm reference gives a
                    // step of 0.2 dB.
                    refPwrDbm = measPwrDbm + attenValue;

                    //take the difference
                    attenuatorStep[i] = MiscUtils.pround(mMeasuredMIDVPowerAnalog[i] - refPwrDbm, -3);
                    //check for out of limit
                    // Note this is not typically implemented for points below 3 MHz because of the uWave Roll over feature (only used for US12 and MN76 so no problem)
                    // The lower limit specification will be taken care of by the Gain flatness spec calculation (EvalFlatness)
                    if (((attenuatorStep[i] < lowerLimitAttenDb) || (attenuatorStep[i] > upperLimitAttenDb)) && (localFrequencyMHz > MINRFCALFREQMHZ))
                    {
                        this.Status = PrimaryOutcome.Fail;
                        this.mPassStatus = false;
                        rowString = attenVal + " attenuator step correction " + attenuatorStep[i] + " dB at " +
                        localFrequencyMHz + " MHz is out of bounds --> FAIL";
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, rowString);
                        pass = false;
                    }
                    else
                    {
                        localFrequencyMHz = mRfChainIndexArray[i] / 1000.0;
                        rowString = i.ToString() + "\t" + localFrequencyMHz.ToString("F3") + " MHz\t" + attenValue.ToString() + " dB\t\t" + measPwrDbm.ToString("F3") + " dBm\t" + mMeasuredMIDVPowerAnalog[i].ToString("F3") + " dBm\t" + attenuatorStep[i].ToString("F3") + "dB\t\t" + mAlcRefDacMIDVAnalogArray[i].ToString();
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Verbose, rowString);

                        pass = true;
                    }

                    //Plot the Data Point
                    GraphingService.AddPointToCurve(graph, curve, localFrequencyMHz, attenuatorStep[i], pass);
                    this.UpdateFrequencyIndexedResult(arrayName, localFrequencyMHz, attenuatorStep[i], "DB");

                    if (AbortRequested)
                    {
                        break;
                    }
                    IncrementProgress();
                    prevLocalFrequencyMHz = localFrequencyMHz;
                    // Ending early leaves the remaining attenuatorStep entries unchanged.
                    if (this.Status == PrimaryOutcome.Fail && ReturnImmediatelyUponFailure)
                    {
                        LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Normal, "Return Immediately Upon Failure Flag is set.  Test will now abort!");
                        break;
                    }
                }
            }
            return (this.mPassStatus);
        }


        /// <summary>
        /// Flatness 
        /// Not Needed for TMServer Correction Model 6.00
        /// </summary>
        public override void DefaultALCSelection()
        {
            //Specify that there is no need to#setting an ALC mode since we have established a single testable mode
        }

        /// <summary>
        /// Flatness
        /// Not needed for TMServer Correction Model 6.00
        /// </summary>
        public override void RestoreALCSelection()
        {
            //Specify that there is no need to (re)setting(back to) the ALC mode back to original since we are normal
        }


        #endregion
        #endregion

        #endregion


    }
}
