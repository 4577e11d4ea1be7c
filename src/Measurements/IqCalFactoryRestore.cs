/*
 * Restores a fixed list of baseband I/Q calibration arrays on the device under test to their
 * factory defaults, then reloads and refreshes them and reports pass or fail. UserSetup begins the
 * calibration before UserRun does the work, and UserCleanup waits for the device, advances
 * progress and ends the calibration. UserRun checks the device error queue after every SCPI write
 * and folds each result into one pass flag, so a single error fails the whole step.
 */
using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon.Measurements;
using Agilent.CalTest.ModuleCommon.Measurements.MeasurementInterfaces;
using Agilent.CalTest.ModuleCommon;

using Agilent.CalTest.Common;
using Agilent.CalTest.Common.MfgHistory;
using Agilent.CalTest.Common.Structs;
using Agilent.CalTest.Common.IO;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgTools.MfgUtils.Enums;

using Agilent.Etms.MeasurementDrivers;
using Agilent.Etms.MeasurementDrivers.Interfaces;

using Agilent.Apa.MfgTools.MxgUtils;

using Agilent.CalTest.MeasurementDrivers.SS.Interfaces;
using Agilent.CalTest.MeasurementDrivers.SS.Common;
using Agilent.CalTest.MeasurementDrivers.SS.Interfaces.TemperatureChamber;

using System.Collections.Generic;
using Agilent.CalTest.Modules.MxgCalibration.Utilities;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	[System.ComponentModel.DesignerCategory("Code")]
	[CalTestAlgorithm(206, "I/Q Calibration Factory Restore", OperationTypeEnum.CalibrationOnTheFly, OperationRecoverTypeEnum.None)]
	class IqCalFactoryRestore : MxgAdjustmentBase
    {
        string mTestName = "IQ Calibration Factory Restore";
        string mRunName = "";

        public IqCalFactoryRestore(System.ComponentModel.IContainer container) : base(container) { }
        public IqCalFactoryRestore() { }

		[Browsable(true), 
			Category("File Name"),
			Description("CalIqFactoryRetore")]
			public string RunName
		{
			get { return mRunName; }
			set { mRunName = value; }
		}

		override protected void UserSetup()
		{
			base.UserSetup();
			CalibrationBegin();
		}


        public override PrimaryOutcome UserRun(object[] vars)
		{
            bool allPass = true;
            int numCalArrays, i = 0;
            string toBeLogged = "";
            string calCmd = "";
			// Each name already carries its own single quotes, so it can be appended directly as
			// the quoted SCPI argument. The list order is the order in which the arrays are reset.
			List<string> calArrayNamesUsingAPIs = new List<string> {
				"'BB: IQ I GAIN DAC LINEARITY'",
				"'BB: IQ Q GAIN DAC LINEARITY'",
				"'BB: IQ QUAD'",
				"'BB: IQ GAIN IMB'",
				"'BB: IQ I OFFSET'",
				"'BB: IQ Q OFFSET'",
				"'BB: IQ EXT IN I ATTEN GAIN'",
				"'BB: IQ EXT IN Q ATTEN GAIN'",
				"'BB: IQ EXT IN FINE DAC SENS'",
				"'BB: IQ EXT IN FINE DAC ZERO'",
				"'BB: IQ EXT IN ATTEN FS CORR'",
				"'BB: IQ EXT IN GAIN IMB'",
				"'BB: IQ I OFFSET EXT IN'",
				"'BB: IQ Q OFFSET EXT IN'",
				"'BB: IQ I OFFSET SUM'",
				"'BB: IQ Q OFFSET SUM'",
				"'BB: IQ GAIN IMB SUM'",
				"'BB: IQ I OFFSET EXT OUT CM'",
				"'BB: IQ Q OFFSET EXT OUT CM'",
				"'BB: IQ GAIN IMB EXT OUT'",
				"'BB: IQ IMPAIRMENT SCALING'",
				"'BB: IQ EXT OUT FINE OFFSET GAIN'",
				"'BB: IQ I SPITFIRE EXT OFST SENS'",
				"'BB: IQ Q SPITFIRE EXT OFST SENS'",
			};
            // Errors left over from earlier steps are read and the queue is cleared first, so the
            // later checks see only errors raised by this step's own commands.
            MxgCalUtils.checkInstErrors(mDut);
            mDut.ClearErrorQueue();
            Status = PrimaryOutcome.Fail;

			numCalArrays = calArrayNamesUsingAPIs.Count;
			for (i = 0; i < numCalArrays; ++i)
			{
				// For example, the first pass sends SERV:PROD:CAL:DEFAULT 'BB: IQ I GAIN DAC
				// LINEARITY'.
				calCmd = "SERV:PROD:CAL:DEFAULT " + calArrayNamesUsingAPIs[i];
				mDut.WriteDevice(calCmd);
				// The error check is placed before allPass so it still runs after an earlier
				// failure. Putting allPass first would short-circuit and skip both the check and
				// the error read.
				allPass = !MxgCalUtils.checkInstErrors(mDut) && allPass;
                toBeLogged = i.ToString() + ": Overwriting cal array -> " + calArrayNamesUsingAPIs[i] +
                    " with factory version stored on Carronade NVRAM";
				LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Medium, toBeLogged);
			}

			// Reload and refresh are sent only after every array has been reset, and each is
			// checked the same way.
			calCmd = "SERV:PROD:CAL:RELOAD";
			mDut.WriteDevice(calCmd);
			allPass = !MxgCalUtils.checkInstErrors(mDut) && allPass;

			calCmd = "SERV:PROD:CAL:REFR";
			mDut.WriteDevice(calCmd);
			allPass = !MxgCalUtils.checkInstErrors(mDut) && allPass;
			toBeLogged = "\nREFRESHing the calibration arrays from RAM to FW.";
			LoggingUtils.WriteTextBasedOnVerbosity(LogVerbosityEnum.Low, toBeLogged);

			MiscUtils.sleep(2000);
            
			if (allPass)
			{
                Status = PrimaryOutcome.Pass;
			}
			else
			{
				Status = PrimaryOutcome.Fail;
				// On failure, a named error is also reported to the device's diagnostic error log.
				mDut.WriteDevice("DIAG:ERR:REP 'Err_Cal_IQ_Failure'");
			}
			
            return Status;
		}

		override protected void UserCleanup()
		{
			// this is always good to have here
			mDut.OperationComplete();

			this.IncrementProgress(); // must call before base.UserCleanup()
			// Pairs with CalibrationBegin in UserSetup.
			CalibrationEnd();
			base.UserCleanup();
		}
	}
}
