using System.ComponentModel;

using Agilent.TMFramework.ComponentModel;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMDeveloper.ComponentModel;

using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.CommonTypes;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [DesignerCategory("Code")] //This tells the designer to treat this class as code. The way it worked before a designer file was required if anything was to be changed in the main cs file of the class.
    [CalTestAlgorithm(308, "User Flatness Channel B cal", OperationTypeEnum.AllForm, OperationRecoverTypeEnum.None)]
    class UserFlatnessB : UserFlatness
    {
        public UserFlatnessB()
            : base()
        {
        }
    }
}
