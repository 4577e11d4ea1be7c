/*
 * Builds magnitude and phase correction tables for the upconverter channel from flatness data held
 * in calibration arrays, and writes them back as new calibration arrays. UserSetup resets the
 * instrument, queries the external upconverter type, and sets the upcType prefix that every array
 * name in UserRun is built from, so setup must run first. UserRun makes three passes: bypass
 * flatness for baseband indices 0 to 9, attenuator-step flatness for indices 4 to 6 split into at
 * most maxAttens blocks, and power offset for indices 4 to 6. Each pass builds a frequency grid.
 * CalculateMagnitude then turns interpolated dB values into linear gain normalized to the grid
 * center, and CalculatePhase derives a phase array shifted to zero at the center.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.Apa.MfgTools.MxgUtils;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// This is the class responsible for the calibration: "Channel Phase approximation"
    /// It is responsible for writing to the driver the calculated RF calibration required by the Flatness Calibration Table ECAL classes. 
    /// Flatness cal values are read from the EP and transformed into magnitude and phase values
    /// </summary>
    [DesignerCategory("Code")] //This tells the designer to treat this class as code. The way it worked before a designer file was required if anything was to be changed in the main cs file of the class.
    [CalTestAlgorithm(251, "Channel Phase approximation", OperationTypeEnum.AllForm, OperationRecoverTypeEnum.None)]
    internal class UpcChannelCorr : IQChannelFlatnessBase
    {
        /// <summary>
        /// Prefix such as "UPC" followed by GetUPCType(), set in UserSetup; every upconverter array
        /// name in UserRun starts with it.
        /// </summary>
        private string upcType;
        /// <summary>
        /// Upper limit on how many attenuator blocks are turned into tables per index. It is also
        /// written out as a calibration value and sizes the progress bar.
        /// </summary>
        private int maxAttens;

        public UpcChannelCorr(System.ComponentModel.IContainer container)
            : base(container)
        {
            Init();
        }
        public UpcChannelCorr()
        {
            Init();
        }

        /// <summary>
        /// Both constructors call this, so the default of 21 holds whichever one is used;
        /// setMaxAttens can override it afterwards, before UserRun.
        /// </summary>
        public void Init()
        {
            maxAttens = 21;
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            // The reset and the RF on/off/on sequence that follows leave the output on before the
            // error check and the type query.
            mDut.Reset();

            mDut.RFState = true;
            System.Threading.Thread.Sleep(200);
            mDut.RFState = false;
            mDut.RFState = true;

            MxgCalUtils.checkInstErrors(mDut);

            
            mDut.WriteDevice(":FREQ:EXT:TYPE?");
            string upcTypeStr = mDut.ReadDevice();

            // Exact "UC5120" or any reply containing "SM" selects A, exact "N5182BX07" selects B,
            // and every other reply falls through to C.
            if (upcTypeStr == "UC5120" || upcTypeStr.Contains("SM")) // now will compare to what kind of UC5120 SM stands for single ABU/internal combiner
                mUPC = MxgAdjustmentBase.UPCType.A;
            else if (upcTypeStr == "N5182BX07")
                mUPC = MxgAdjustmentBase.UPCType.B;
            else
                mUPC = MxgAdjustmentBase.UPCType.C;

            Status = PrimaryOutcome.Pass;
            upcType = "UPC" + GetUPCType();
            Status = PrimaryOutcome.Pass;

        }
        protected override void UserCleanup()
        {
            base.UserCleanup();
        }

        /// <summary>
        /// Takes effect only if called before UserRun, which reads maxAttens for the progress
        /// total, the block cap and the written value.
        /// </summary>
        public void setMaxAttens(int maxAttenuators)
        {
            maxAttens = maxAttenuators;
        }
       
        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Matches the IncrementProgress calls below when each attenuator index has at least
            // maxAttens blocks: 10 bypass tables, 3 indices × maxAttens blocks, and 3 power-offset
            // tables. With the default 21 this gives 10 + 63 + 3 = 76.
            SetProgressBarTotalSteps(10 + (3 * maxAttens) + 3);

            //This function will generate the gain and leveling correction values, convert them to magnitude and phase arrays and store them in the cal arrays.

            //Read in the LO frequency
            string strReadEP = upcType + ": LO FREQ";
            List<double> freqLO = base.GetCalArrayForRead(strReadEP);
            // Only the first element is used as the LO frequency.
            double dLOFreq = freqLO[0];

            strReadEP = upcType + ": MAX ATTENUATORS WITH FLATNESS CORR";
            List<double> maxAttenFlatnessEP = base.GetCalArrayForReadWrite(strReadEP);
            // Clearing before Add replaces the stored array with a single element holding
            // maxAttens.
            maxAttenFlatnessEP.Clear();
            maxAttenFlatnessEP.Add(maxAttens);

            
            //Read in all of the base band corrections
            string bypass_RFChain_ID = upcType + ": BYPASS RF CHAIN INDEX";
            string bypass_Flatness_ID = upcType + ": BYPASS FLATNESS";
            List<Double> bypass_RFChain_EP = base.GetCalArrayForRead(bypass_RFChain_ID);
            List<Double> bypass_Flatness_EP = base.GetCalArrayForRead(bypass_Flatness_ID);
            // Stored flatness values are divided by 1000 before use, so 1500 becomes 1.5 dB when
            // passed to CalculateMagnitude.
            for (int i = 0; i < bypass_Flatness_EP.Count; i++)
                bypass_Flatness_EP[i] = bypass_Flatness_EP[i] / 1000;

            for (int i = 0; i < 10; i++)
            {
                string bbFlatness_id = "BB: RF FLATNESS INDEX " + i;
                string enhOut_Magnitude = upcType + ": BYPASS FLATNESS MAGNITUDE " + i;
                string enhOut_Phase = upcType + ": BYPASS FLATNESS PHASE " + i;

                List<Double> flatnessIndex = base.GetCalArrayForRead(bbFlatness_id);
                List<Double> newFreqArray = new List<Double>();
                // Element 0 is the start, element 1 the stop and element 2 the step. For example,
                // 0, 100, 25 gives 0, 25, 50, 75, 100. The stop point is included only if the
                // accumulated sum does not pass it.
                for (double currentFreq = flatnessIndex[0]; currentFreq <= flatnessIndex[1]; currentFreq += flatnessIndex[2])
                {
                    newFreqArray.Add(currentFreq);
                }
                // The bypass tables interpolate against the bypass chain index as read; the LO
                // offset applied further down affects only the later passes.
                List<Double> magnitude = CalculateMagnitude(newFreqArray, bypass_RFChain_EP, bypass_Flatness_EP);
                List<Double> phase = CalculatePhase(newFreqArray, magnitude);
                
                List<Double> storeMagWrite = base.GetCalArrayForReadWrite(enhOut_Magnitude);
                List<Double> storePhaseWrite = base.GetCalArrayForReadWrite(enhOut_Phase);
                // Clearing and then appending replaces the whole stored table, so rerunning never
                // accumulates old values.
                storeMagWrite.Clear();
                storePhaseWrite.Clear();
                storeMagWrite.AddRange(magnitude);
                storePhaseWrite.AddRange(phase);

                IncrementProgress();
            }

            //Make the RF chain index relative to the LO frequency
            string rfChain_ID = upcType + ": RF CHAIN INDEX";
            List<Double> rfChain_EP = base.GetCalArrayForRead(rfChain_ID);
            // Turns each chain frequency into an offset from the LO. For example, 5.1e9 with an LO
            // of 5e9 becomes 1e8, for the attenuator and power-offset passes.
            for (int i = 0; i < rfChain_EP.Count; i++)
                rfChain_EP[i] = rfChain_EP[i] - dLOFreq;

            // Only baseband indices 4 to 6 get attenuator-step and power-offset tables.
            int attenuatorStart = 4;
            int attenuatorStop = 6;
            strReadEP = upcType + ": ATTEN STEP FLATNESS";
            List<double> attenRFChain_EP = base.GetCalArrayForRead(strReadEP);

            // Same divide-by-1000 scaling as the bypass flatness values.
            for (int i = 0; i < attenRFChain_EP.Count; i++)
                attenRFChain_EP[i] = attenRFChain_EP[i] / 1000;

            //Write the gain and leveling correction values to the driver
            for (int i = attenuatorStart; i <= attenuatorStop; i++)
            {
                string bbFlatness_id = "BB: RF FLATNESS INDEX " + i;
                string enhOut_Magnitude = upcType + ": ATTEN STEP FLATNESS MAGNITUDE " + i;
                string enhOut_Phase = upcType + ": ATTEN STEP FLATNESS PHASE " + i;
                
                List<Double> attenStoreMagWrite = base.GetCalArrayForReadWrite(enhOut_Magnitude);
                List<Double> attenStorePhaseWrite = base.GetCalArrayForReadWrite(enhOut_Phase);
                attenStoreMagWrite.Clear();
                attenStorePhaseWrite.Clear();
                
                List<Double> flatnessIndex = base.GetCalArrayForRead(bbFlatness_id);
                List<Double> newFreqArray = new List<Double>();
                for (double currentFreq = flatnessIndex[0]; currentFreq <= flatnessIndex[1]; currentFreq += flatnessIndex[2])
                {
                    newFreqArray.Add(currentFreq);
                }
                // The attenuator data is a flat list of blocks, each as long as the chain index.
                // For example, 500 values over 20 chain points gives 25 blocks, capped at min(25,
                // 21) = 21. Any leftover values below a full block are ignored by the integer
                // division.
                for (int attenCounter = 0; attenCounter < System.Math.Min(attenRFChain_EP.Count / rfChain_EP.Count, maxAttens); attenCounter++)
                {
                    // Block k spans elements k×count through k×count+count−1. Its tables are
                    // appended, so the stored array holds one grid-length run per block.
                    List<Double> attenRFChain_subset = attenRFChain_EP.GetRange(attenCounter * rfChain_EP.Count, rfChain_EP.Count);
                    List<Double> magnitude = CalculateMagnitude(newFreqArray, rfChain_EP, attenRFChain_subset);
                    List<Double> phase = CalculatePhase(newFreqArray, magnitude);

                    attenStoreMagWrite.AddRange(magnitude);
                    attenStorePhaseWrite.AddRange(phase);

                    IncrementProgress();
                }

                
            }

            //Read in the power offsets
            strReadEP = upcType + ": POWER OFFSET";
            List<Double> powerOffset_EP = base.GetCalArrayForRead(strReadEP);
            // Power offsets get the same divide-by-1000 scaling.
            for (int i = 0; i < powerOffset_EP.Count; i++)
                powerOffset_EP[i] = powerOffset_EP[i] / 1000;

            //Write the power offset correction values to the driver
            for (int i = attenuatorStart; i <= attenuatorStop; i++)
            {
                string bbFlatness_id = "BB: RF FLATNESS INDEX " + i;
                string enhOut_Magnitude = upcType + ": POWER OFFSET MAGNITUDE " + i;
                string enhOut_Phase = upcType + ": POWER OFFSET PHASE " + i;

                List<Double> storeMagWrite = base.GetCalArrayForReadWrite(enhOut_Magnitude);
                List<Double> storePhaseWrite = base.GetCalArrayForReadWrite(enhOut_Phase);
                storeMagWrite.Clear();
                storePhaseWrite.Clear();

                List<Double> flatnessIndex = base.GetCalArrayForRead(bbFlatness_id);
                List<Double> newFreqArray = new List<Double>();
                for (double currentFreq = flatnessIndex[0]; currentFreq <= flatnessIndex[1]; currentFreq += flatnessIndex[2])
                {
                    newFreqArray.Add(currentFreq);
                }
                // The same power-offset data is interpolated onto each index's own grid, so the
                // three tables differ only where the grids differ.
                List<Double> magnitude = CalculateMagnitude(newFreqArray, rfChain_EP, powerOffset_EP);
                List<Double> phase = CalculatePhase(newFreqArray, magnitude);

                storeMagWrite.AddRange(magnitude);
                storePhaseWrite.AddRange(phase);

                IncrementProgress();
            }

            Status = PrimaryOutcome.Pass;

            return Status;
        }

        /// <summary>
        /// Convert set of dB values to RF Output Level Gain adjustment
        /// </summary>
        public List<Double> CalculateMagnitude(List<Double> desiredFreq, List<Double> measuredFreq, List<Double> measuredMagnitude)
        {
            List<Double> returnArray = new List<Double>();
            for (int i = 0; i < desiredFreq.Count; i++)
            {
                // Interpolates the measured dB curve at each grid frequency before converting it
                // to linear gain.
                double val = MxgUtilities.interpolateArray(desiredFreq[i], measuredFreq, measuredMagnitude, measuredFreq.Count);
                val = Agilent.Apa.MfgTools.MfgUtils.MiscUtils.dbToLinear(val, false);
                returnArray.Add(val);
            }
            // Scales so the center value becomes 1. For example, 0.9, 1.0, 1.1 stays unchanged,
            // and 1.8, 2.0, 2.2 becomes 0.9, 1.0, 1.1.
            NormalizeToCenter2(returnArray, returnArray.Count);
            return returnArray;
        }

        /// <summary>
        /// Convert set of dB values to Phase adjustment in degrees
        /// </summary>
        public List<Double> CalculatePhase(List<Double> knownFreq, List<Double> knownMagnitude)
        {
            List<Double> returnArray = new List<Double>();
            // The result list is zero-filled to the grid length before PhaseApproximation receives
            // it along with the already normalized linear magnitudes.
            MxgUtilities.initArray(returnArray, knownFreq.Count, 0.0);
            PhaseApproximation(knownFreq, knownMagnitude, knownFreq.Count, returnArray);

            // Shifts the phases so the center reference is 0.
            OffsetToCenter2(returnArray, returnArray.Count);
            return returnArray;
        }

        /// <summary>
        /// For an odd count this returns the middle element, so 5 elements give index 2. For an
        /// even count it returns the mean of the two middle elements, so 4 elements average indices
        /// 1 and 2. An empty list indexes −1 and throws.
        /// </summary>
        private double GetArrayCenterValue2(List<Double> arrayPassed, int numElements)
        {
            double ret = 0.0;

            if (Agilent.Apa.MfgTools.MfgUtils.MiscUtils.isEven(numElements))
            {
                ret = (arrayPassed[(numElements / 2) - 1] + arrayPassed[numElements / 2]) / 2.0;
            }
            else
            {
                ret = arrayPassed[numElements / 2];
            }
            return ret;
        }

        private void OffsetToCenter2(List<Double> arrayPassed, Int32 numElements)
        {
            double cent = 0.0;

            // get the center value
            cent = GetArrayCenterValue2(arrayPassed, numElements);

            // subtract the center value from all the elements
            for (int i = 0; i < numElements; i++)
            {
                // With an even count the two middle values end up symmetric around zero rather
                // than each being zero.
                arrayPassed[i] = arrayPassed[i] - cent;
            }

        }

        private void NormalizeToCenter2(List<Double> arrayPassed, Int32 numElements)
        {
            double cent = 0.0;

            // get the center value
            cent = GetArrayCenterValue2(arrayPassed, numElements);

            // divide all the elements by the center value
            for (int i = 0; i < numElements; i++)
            {
                // A center value of zero makes every result infinite or NaN under double division.
                arrayPassed[i] = arrayPassed[i] / cent;
            }
        }        
    }
}
