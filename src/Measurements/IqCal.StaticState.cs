/*
 * Holds static fields of the IqCal class, so every instance reads and writes the same values, and
 * a value set by one run stays in place for later instances.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	using Agilent.CalTest.Common;
	using Agilent.CalTest.ModuleCommon;
	using Agilent.Apa.MfgUtils.MxgUtils;
	using Agilent.Etms.Drivers.Interfaces;
	using Agilent.Etms.MeasurementDrivers.Interfaces;
	using Agilent.Etms.MeasurementDrivers.Standalone;
	using Agilent.Apa.Math;
	using Agilent.Etms.MeasurementDrivers.SS;
	
	public partial class IqCal : MxgAdjustmentBase
	{
		#region Instance Data
		/// <summary>
		/// Starts at zero and is not reset per instance.
		/// </summary>
		static private int mTestFreqs = 0;
		/// <summary>
		/// All six flags start false and stay as last set.
		/// </summary>
		static private bool calGainDacFlag = false;
		static private bool calRFOutputFlag = false;
		static private bool calExternIqInputFlag = false;
		static private bool calExternIqOutputFlag = false;
		static private bool calImpairmentScaleFlag = false;
		static private bool post1_31_fw = false;
		#endregion
	}
}
