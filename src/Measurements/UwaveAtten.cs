/*
 * Registers the attenuator calibration of AttenCal as a separate microwave algorithm. Only the two
 * constructors that forward to the base are declared, so every step it runs comes from AttenCal.
 */
using System.ComponentModel;
using Agilent.TMFramework;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.Apa.MfgUtils.MxgUtils;
using Agilent.Etms.MeasurementDrivers.Standalone;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
	/// <summary>
	/// Enum value UwaveAtten is 423, which is 300 above CalAttenuator.
	/// </summary>
	[CalTestAlgorithm(MxgCalibrationEnums.MoabAlignmentsEnum.UwaveAtten,
    "uWave Atten Calibration",
    OperationTypeEnum.Calibration,
    OperationRecoverTypeEnum.ReCalibration), 
    DesignerCategory("Code")]
	public class UwaveAtten : AttenCal
	{
        /// <summary>
        /// Constructor 1
        /// </summary>
        /// <param name="container"></param>
		public UwaveAtten(System.ComponentModel.IContainer container) : base(container)
		{
		}

        /// <summary>
        /// Constructor 2
        /// </summary>
        public UwaveAtten() : base()
        {
        }
	}
}
