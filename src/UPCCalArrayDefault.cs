namespace Agilent.CalTest.Modules.MxgCalibration
{
    using Agilent.CalTest.ModuleCommon;
    using Agilent.TMFramework.ComponentModel;

    /// <summary>
    /// Algorithm 145 writes the UPC arrays that CalArrayMasterList selects for this instrument
    /// with their shipped defaults.
    /// </summary>
    [CalTestAlgorithmAttribute(145, "UPC Cal Array Defaults")]
    public class UPCCalArrayDefault : CalArrayDefault {

        public UPCCalArrayDefault(System.ComponentModel.IContainer container) : 
                base(container) {
            this.mUPCCalDefault = true;
        }

        public override PrimaryOutcome UserRun(object[] vars)
        {
            this.DefaultUPCArrays();
            return this.Status;
        }
    }
}
