/*
 * Sets every element of the synthesizer offset attenuation cal array to 0, with no measurement.
 * UserSetup temporarily writes element 11 of the bandcross array to 3e6 and loads the array for
 * read-write. UserCleanup restores element 11 from the instrument defaults, refreshes and flushes
 * cals, and resets the instrument.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using Agilent.Apa.MfgTools.MfgUtils;
    using Agilent.Apa.MfgTools.MxgUtils;
    using Agilent.CalTest.Common;
    using Agilent.CalTest.Common.CommonTypes;
    using Agilent.CalTest.Common.Resources;
    using Agilent.CalTest.ModuleCommon;
    using Agilent.Etms.MeasurementDrivers.Interfaces;
    using Agilent.Gondor.Base;
    using Agilent.TMDeveloper.ComponentModel;
    using Agilent.TMFramework.ComponentModel;
    using Agilent.TMFramework.DataAccess;
    using Agilent.TMFramework.ModuleController;
    using Agilent.TMFramework.Sequencer;

    [CalTestAlgorithmAttribute(111, "Synthesizer Offset Attenuation Calibration")]
    [DesignerCategory("Code")]
    public class CalSynthOfsAtten : MxgAdjustmentBase
    {
        List<double> mCalArrayOffsetAtten = new List<double>();

        #region Constructors

        public CalSynthOfsAtten(System.ComponentModel.IContainer container) : base(container){}

        public CalSynthOfsAtten() : base(){}

        #endregion Constructors

        protected override void UserSetup()
        {
            base.UserSetup();

            CalibrationBegin();

            // Override the Bandcross Frequency
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, 3e6);
            Dut.RefreshCals();

            // Loaded for read-write so UserRun can change its elements in place.
            mCalArrayOffsetAtten = GetCalArrayForReadWrite("RF: SYNTH OFS ATTEN");
        }

        protected override void UserCleanup()
        {
            base.UserCleanup();

            // Set the Bandcross frequency back to its original value
            Dut.WriteCal("RF: SYNTH BANDCROSS FREQ", 11, MxgUtilities.GetCalDefaults_SynthBandcrossFreq(Dut)[11]);
            Dut.RefreshCals();
            Dut.FlushCal();

            Dut.Reset();
            CalibrationEnd();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // A single step, counted once the array has been cleared.
            SetProgressBarTotalSteps(1);

            LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.LOW, "Defaulting all elements in the \"RF: SYNTH OFS ATTEN\" cal array to 0.");
            // An empty array leaves nothing to change, and the run still passes unless an abort
            // was requested.
            for (int i = 0; i < mCalArrayOffsetAtten.Count; i++) mCalArrayOffsetAtten[i] = 0; 
            IncrementProgress();

            if (AbortRequested == true)
                Status = PrimaryOutcome.Aborted;
            else
                Status = PrimaryOutcome.Passed;

            return Status;
        }
    }
}
