/*
 * Runs an ALC evaluation with a spectrum analyzer as the meter by filling in the hooks of the
 * ALCEval base class. UserAssemble binds the analyzer submodule, and UserSetup then configures it
 * for a single, zero-span, averaged reading and turns on the DUT's RF output. After that, the base
 * class tunes through MeasFreq, reads through MakeTheMeasurement and plots through GetPlotValue.
 * UserSetup uses mSA, so UserAssemble must run first.
 */
using System;
using Agilent.TMFramework.InstrumentIO.AmbiguousTypes;
using Agilent.TMFramework.InstrumentIO.InstrumentCommands;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.TMFramework.InstrumentIO.InstrumentService;
using Agilent.TMFramework.InstrumentIO.InstrDispatcher;
using Agilent.TMFramework.InstrumentIO.ComponentDescriptions;
using Agilent.TMFramework.MeasStandard;
using Agilent.TMFramework.MeasStandard.CompConfig;
using Agilent.TMFramework.MeasStandard.CompConfig.MeasSetup;
using Agilent.TMFramework.TemplateModules;
using Agilent.TMFramework.TestManager.Interfaces;
using Agilent.TMFramework.EventLogging;
using Agilent.TMFramework.ComponentModel;
using Agilent.TMFramework.DataAccess.TM.SL;
using Agilent.TMFramework.TestEquipDeviceIntegration;
using Agilent.TMFramework.MxgSession.Interfaces;
using Agilent.TMDeveloper.ComponentModel;
using System.ComponentModel;

using Agilent.Etms.MeasurementDrivers.Standalone.CF;
using Agilent.Etms.MeasurementDrivers.SS.Standalone.CF;
using Agilent.Apa.Math.CF;
using Standalone;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgUtils.MxgUtils.CF;
using Agilent.CalTest.Common.Database.DataAccess.Interfaces;
using Agilent.CalTest.Common.Database.DataAccess.Objects;
using Agilent.CalTest.Common.Database.DataAccess.Objects.Abstract;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.FileSystem;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;

namespace Agilent.CalTest.Modules.MxgCalibration
{
    /// <summary>
    /// The attribute registers this class with the framework as algorithm 902, a non-recoverable
    /// measurement.
    /// </summary>
    [Serializable]
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(902, "ALC EVAL using PSA", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.OperationIsNotRecoverable)]
    class ALCEvalUsingPSA : ALCEval
    {

        #region Contructor

        public ALCEvalUsingPSA(IContainer container)
       : base(container)
        {
        }

        public ALCEvalUsingPSA()
            : base()
        {
        }

        #endregion //Contructor

        #region Resources

        /// <summary>
        /// Declares the "SA" resource slot; the field is assigned in UserAssemble.
        /// </summary>
        [Resource(ResourceKind.SAInterface1, "SA")]
        private ISpectrumAnalyzer mSA = null;

        #endregion // Resources

        #region Private Attributes

        /// <summary>
        /// Built in UserSetup, so MakeTheMeasurement before setup would throw a
        /// NullReferenceException.
        /// </summary>
        private SpecAnalyzerMeas mSAMeas = null;

        #endregion //Private Attributes

        #region protected functions

        protected override void UserAssemble()
        {
            base.UserAssemble();

            // The key "SA" matches the Resource attribute on mSA; the cast throws if the submodule
            // is not an ISpectrumAnalyzer.
            this.mSA = (ISpectrumAnalyzer)SubmoduleService.GetSubmodule(this, "SA", typeof(ISpectrumAnalyzer));
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            mSA.SweepTime_s = 0.01;    // 10ms scan time

            // The measurement object wraps the same mSA instance, so the settings below also apply
            // to the readings it takes.
            mSAMeas = new SpecAnalyzerMeas(this.mSA, "Linearity Cal", 0, 0, 0, false, "Band", "Normal");
            mSA.Attenuation_dB = 40;
            // A span of 0 puts the analyzer in zero span, so it reads power at the tuned frequency
            // over time rather than sweeping across frequencies.
            mSA.FrequencySpan_MHz = 0;
            mSA.SweepNumPoints = 8192;
            mSA.SweepContinuousState = false;
            mSA.NumAverages = 0;
            mSA.ResolutionBandwidth_MHz = 0.001;
            mSA.InputCouplingDCState = true;
            mSA.AdcDitherState = true;
            mSA.TraceDetector = "AVER";
            mSA.ReferenceLevel_dBm = 30;
            mSA.Align("OFF");

            // RF is enabled only after the analyzer is fully configured.
            mDut.RFState = true;
        }

        protected override void MeasFreq(double f)
        {
            // Only the analyzer is retuned here, and f is in MHz.
            mSA.Frequency_MHz = f;
        }

        protected override double MakeTheMeasurement()
        {
            return mSAMeas.MakeMeas();
        }

        /// <summary>
        /// Turns two consecutive readings into the reference DAC step divided by their difference.
        /// </summary>
        protected override double GetPlotValue(double measValue, double lastMeasValue)
        {
            double retVal;

            // Equal readings would divide by zero, so the raw reading is returned unchanged
            // instead.
            if (measValue == lastMeasValue)
            {
                retVal = measValue;
            }
            else
            {
                // Example: with RefDacStep 1, measValue 2.5 and lastMeasValue 2.0, the result is 1
                // / 0.5 = 2; a falling reading gives a negative value.
                retVal = RefDacStep / (measValue - lastMeasValue);
            }

            return retVal;
        }
        #endregion // protected functions
    }
}
