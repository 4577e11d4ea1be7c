/*
 * Configures the inherited I/Q channel flatness calibration for fine control mode and its own run
 * name, registered as calibration algorithm 213.
 */
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements {
   /// <summary>
	/// Summary description for MXG Baseband Flatness.
	/// </summary>
   [System.ComponentModel.DesignerCategory("Code"),
   CalTestAlgorithm(213, "I/Q Int Channel Correction Cal Fine", OperationTypeEnum.Cal, OperationRecoverTypeEnum.None)]
   public class IQChannelFlatnessCalFine : IQChannelFlatnessCal2 {
      
      /// <summary>
      /// Mode and run name are assigned after the base constructor finishes, so these values
      /// replace any it set.
      /// </summary>
      public IQChannelFlatnessCalFine(System.ComponentModel.IContainer container)
      :base(container) {
         this.mControlMode=ControlModeType.Fine;
         this.mRunName="CalIqChannelFlatnessFine";
      }

      public IQChannelFlatnessCalFine()
      {
         this.mControlMode=ControlModeType.Fine;
         this.mRunName="CalIqChannelFlatnessFine";
      }
   }
}
