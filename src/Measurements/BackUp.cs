/*
 * Registers operation 147, which calls BackupCals on the inherited mDut and then reports a pass.
 */
using System.ComponentModel;
using Agilent.TMFramework.Primitives;
using Agilent.CalTest.ModuleCommon;

namespace Agilent.CalTest.Modules.MxgCalibration.Measurements
{
    [System.ComponentModel.DesignerCategory("Code")]
    [CalTestAlgorithm(147, "Back up Cal Files")]
    public class Backup : MxgAdjustmentBase
    {
        public Backup(IContainer container) : base(container) { }
        public Backup() { }

        protected override void UserAssemble()
        {
             base.UserAssemble();
        }

        protected override void UserSetup()
        {
             base.UserSetup();
        }

        public override Agilent.TMFramework.ComponentModel.PrimaryOutcome UserRun(object[] vars)
        {
            // Status is set to Pass without checking any result; an exception from BackupCals
            // propagates and leaves Status as it was.
            mDut.BackupCals();
            Status = Agilent.TMFramework.ComponentModel.PrimaryOutcome.Pass;
            return Status;
        }
    }
}
