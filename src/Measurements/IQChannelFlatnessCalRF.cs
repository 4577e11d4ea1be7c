using System.ComponentModel;

using Agilent.TMDeveloper.ComponentModel.Common;
using Agilent.TMFramework.ComponentModel;
using Agilent.Apa.MfgTools.MxgUtils;

using Agilent.CalTest.ModuleCommon;


namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    /// <summary>
    /// Performs the internal I/Q channel correction calibration in RF Control Mode.
    /// </summary>
    [CalTestAlgorithm(214, "I/Q Int Channel Correction Cal RF")]
    [DesignerCategory("Code")]
    class IQChannelFlatnessCalRF : IQChannelFlatnessCal2
    {
        #region Public Constructors
        /// <summary>
        /// Creates an instance of this algorithm.
        /// </summary>
        public IQChannelFlatnessCalRF (IContainer container) : base(container)
        {
            // The control mode and run name are the only things this variant changes; the base
            // class does the calibration.
            mControlMode = ControlModeType.RF;
            mRunName = "CalIqChannelFlatnessRF";
        }
        /// <summary>
        /// Creates an instance of this algorithm.
        /// </summary>
        public IQChannelFlatnessCalRF ()
        {
            // The parameterless constructor must set the same fields, or a designer-created
            // instance would run in the base class's mode.
            mControlMode = ControlModeType.RF;
            mRunName = "CalIqChannelFlatnessRF";
        }
        #endregion
    }
}
