/*
 * Configures the inherited I/Q channel flatness calibration for coarse control mode and its own
 * run name, registered as calibration algorithm 211.
 */
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements {
   /// <summary>
	/// Summary description for MXG Baseband Flatness.
	/// </summary>
	[CalTestAlgorithm(211, "I/Q Int Channel Correct Cal Coarse", OperationTypeEnum.Cal, OperationRecoverTypeEnum.None), 
      System.ComponentModel.DesignerCategory("Code")]
	 
   public class IQChannelFlatnessCalCoarse : IQChannelFlatnessCal2 {
      
      public IQChannelFlatnessCalCoarse(System.ComponentModel.IContainer container)
      :base(container) {
         this.mControlMode=ControlModeType.Coarse;
         this.mRunName="CalIqChannelFlatnessCoarse";
      }

      /// <summary>
      /// Relies on the implicit base parameterless constructor; both constructors set identical
      /// mode and run name.
      /// </summary>
      public IQChannelFlatnessCalCoarse()
      {
         this.mControlMode=ControlModeType.Coarse;
         this.mRunName="CalIqChannelFlatnessCoarse";
      }
   }
}
