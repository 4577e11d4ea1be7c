/*
 * Zeroes the LF power sensor as a framework operation and reports pass or fail. UserAssemble binds
 * the sensor, UserSetup starts a calibration session and builds a measurement object, and
 * UserCleanup ends the session before the base cleanup. UserRun turns the DUT's RF output off
 * around the zeroing call and then restores the RF state it found. PowerSensorZeroB registers the
 * same behaviour as algorithm 304.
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
    [CalTestAlgorithm(303, "Power Sensor A Zero", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.OperationIsNotRecoverable)]
    public class PowerSensorZero : MxgAdjustmentBase
    {

        #region Contructor

        public PowerSensorZero(IContainer container)
            : base(container)
        {
        }

        public PowerSensorZero()
            : base()
        {
        }

        #endregion //Contructor

        #region Resources

        /// <summary>
        /// Declares the "LF" power sensor slot; the field is assigned in UserAssemble.
        /// </summary>
        [Resource(ResourceKind.LFPowerSensor, "LF")]
        private IPowerSensor mPowerSensor = null;

        #endregion //Resources

        #region Private Attributes

        /// <summary>
        /// Created in UserSetup with the "Default meas Setup" configuration.
        /// </summary>
        private PowerMeterMeas mPMMeasObj = null;
        /// <summary>
        /// Holds the last ZeroMeter result and starts as true.
        /// </summary>
        private bool mPassStatus = true;
        #endregion //Private Attributes

        #region Protected Functions

        protected override void UserAssemble()
        {
            base.UserAssemble();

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
            // CalibrationEnd runs before base cleanup, the reverse of the setup order.
            CalibrationEnd();
            base.UserCleanup();
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            // Saves the RF state so that it can be put back after zeroing, whatever it was before.
            bool instRFState = mDut.RFState;
            // RF is switched off so that the sensor is zeroed with no signal from the DUT.
            mDut.RFState = false;

            // ZeroMeter's bool result is mapped onto Status below.
            mPassStatus = mPowerSensor.ZeroMeter();

            if (mPassStatus) Status = PrimaryOutcome.Pass; else Status = PrimaryOutcome.Fail;
            // Restores the saved RF state after Status is set and before returning.
            mDut.RFState = instRFState;
            return Status;
        }
        #endregion //Protected Functions

    }

    /// <summary>
    /// Algorithm 304 inherits every step from PowerSensorZero and declares only the parameterless
    /// constructor.
    /// </summary>
    [Serializable]
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(304, "Power Sensor B Zero", OperationTypeEnum.Measurement, OperationRecoverTypeEnum.OperationIsNotRecoverable)]
    class PowerSensorZeroB : PowerSensorZero
    {

        public PowerSensorZeroB()
            : base()
        {
        }
    }
}
