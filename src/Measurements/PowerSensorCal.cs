/*
 * Runs the calibration routine of the LF power sensor as a framework operation and reports pass or
 * fail. UserAssemble binds the sensor submodule, UserSetup calls CalibrationBegin and builds a
 * power-meter measurement object, UserRun calls CalMeter, and UserCleanup calls CalibrationEnd
 * before the base cleanup. PowerSensorCalB reuses all of this under a second algorithm number, so
 * the two differ only in their registration attribute.
 */
using Agilent.Apa.InstrTester.Common;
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
using UnityApplicationBlocks;

using Agilent.TMFramework.MeasStandard.CompConfig.TestItem;

using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.CF;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.Database.DataAccess.Interfaces;
using Agilent.CalTest.Common.Database.DataAccess.Objects;
using Agilent.CalTest.Common.Database.DataAccess.Objects.Abstract;
using Agilent.CalTest.Common.CommonTypes;
using Agilent.CalTest.Common.FileSystem;
using Agilent.CalTest.ModuleCommon;
using Agilent.Etms.MeasurementDrivers.Standalone.CF;
using Agilent.Etms.MeasurementDrivers.SS.Standalone.CF;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [Serializable]
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(305, "Power Sensor A Calibration", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.OperationIsNotRecoverable)]
    public class PowerSensorCal : MxgAdjustmentBase
    {

        #region Contructor

        public PowerSensorCal(IContainer container)
            : base(container)
        {
        }

        public PowerSensorCal()
            : base()
        {
        }

        #endregion //Contructor

        #region Resources

        /// <summary>
        /// Declares the "LF" power sensor slot; the field is assigned in UserAssemble from the same
        /// key.
        /// </summary>
        [Resource(ResourceKind.LFPowerSensor, "LF")]
        private IPowerSensor mPowerSensor = null;

        #endregion //Resouces

        #region Private Attributes

        /// <summary>
        /// Created in UserSetup with the "Default meas Setup" configuration.
        /// </summary>
        private PowerMeterMeas mPMMeasObj = null;
        /// <summary>
        /// Holds the last CalMeter result and starts as true.
        /// </summary>
        private bool mPassStatus = true;
        #endregion //Private Attributes

        #region Protected Functions

        protected override void UserAssemble()
        {
            base.UserAssemble();

            // The cast throws if the "LF" submodule is not an IPowerSensor.
            this.mPowerSensor = (IPowerSensor)SubmoduleService.GetSubmodule(this, "LF", typeof(IPowerSensor));
        }

        protected override void UserSetup()
        {
            base.UserSetup();

            // Paired with CalibrationEnd in UserCleanup.
            CalibrationBegin();


            mPMMeasObj = new PowerMeterMeas(mPowerSensor, "Default meas Setup", -99, false, 10);
        }

        protected override void UserCleanup()
        {
            // Cleanup reverses setup: the calibration session ends before the base class cleans
            // up.
            CalibrationEnd();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // CalMeter returns a bool, which is mapped straight onto Status; Status is also the
            // return value.
            mPassStatus = mPowerSensor.CalMeter();
            if (mPassStatus) Status = PrimaryOutcome.Pass; else Status = PrimaryOutcome.Fail;
            return Status;
        }
        #endregion //Protected Functions
    }

    /// <summary>
    /// Algorithm 306 inherits every step from PowerSensorCal. It declares only the parameterless
    /// constructor, so the container constructor is not available on it.
    /// </summary>
    [Serializable]
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(306, "Power Sensor B Calibration", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.OperationIsNotRecoverable)]
    class PowerSensorCalB : PowerSensorCal
    {

        public PowerSensorCalB()
            : base()
        {
        }
    }
}
