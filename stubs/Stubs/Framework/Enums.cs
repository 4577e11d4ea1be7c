// Stand-in for the host framework's enums and attributes. Names that several files spell
// differently for one meaning share one value, so a status set under one name is seen when
// tested under another.
using System;

namespace Agilent.TMFramework.ComponentModel
{
    public enum PrimaryOutcome
    {
        NotRun = 0, NotAttempted = 0, NotTestedYet = 0,
        Pass = 1, Passed = 1, Success = 1,
        // Their own value: the module tests them beside Pass in one switch (CalArrayDefault, IQSkewCal2).
        Completed = 14, Done = 14,
        Fail = 2, Failed = 2, Failure = 2,
        Abort = 3, Aborted = 3, UserAbort = 3, Cancel = 3, Cancelled = 3,
        Error = 4,
        Inconclusive = 5, Undetermined = 5, Unknown = 5,
        Blocked = 6,
        Assumption = 7,
        ConditionalPass = 8, Pass_Marginal = 8,
        FailOther = 9, FailMasked = 10, Fail_Unknown = 11, Fail_ProductFlaw = 12, Fail_Abort = 13,
    }

    public enum TmComponentState
    {
        Active,
        Released
    }
}

namespace Agilent.TMDeveloper.ComponentModel
{
    public enum ResourceKind
    {
        Unspecified,
        Driver,
        Instrument,
        Submodule, SubModule = Submodule,
        SA, SAInterface1 = SA, SpectrumAnalyzer = SA,
        PowerSensor, LFPowerSensor = PowerSensor, RfPowerSensor = PowerSensor,
        DaqmxPower
    }

    /// <summary>Names the instrument a driver field is resolved from.</summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class ResourceAttribute : Attribute
    {
        public ResourceAttribute(ResourceKind kind, string name)
        {
            Kind = kind;
            Name = name;
        }

        public ResourceKind Kind { get; private set; }
        public string Name { get; private set; }
    }
}

namespace Agilent.CalTest.ModuleCommon
{
    public enum OperationTypeEnum
    {
        Measurement,
        Calibration, Cal = Calibration, OP_CALIBRATION = Calibration,
        Adjustment, Adj = Adjustment,
        Characterize,
        Production,
        CalibrationOnTheFly,
        IqVBLO,
        AllForm
    }

    public enum OperationRecoverTypeEnum
    {
        None,
        OperationIsNotRecoverable,
        ReCalibration,
        Restart,
        RecoverData,
        NormalPrep_Warmup_PreCal,
        Manual,
        Attempt,
        Repeat
    }

    /// <summary>Outcome as the log footer reports it; values match PrimaryOutcome's groups.</summary>
    public enum CalTestStatusEnum
    {
        NotRun = 0,
        Passed = 1,
        Failed = 2,
        Aborted = 3,
        Error = 4,
        Inconclusive = 5
    }

    public enum DiagnosticFlagsEnum
    {
        None,
        Interactive
    }

    /// <summary>
    /// Marks a class as one operation of the module. The operation is an int or an enum value of
    /// the module's.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class CalTestAlgorithmAttribute : Attribute
    {
        public CalTestAlgorithmAttribute(int operationNumber, string operationName)
            : this(operationNumber, operationName, OperationTypeEnum.Calibration, OperationRecoverTypeEnum.None) { }

        public CalTestAlgorithmAttribute(int operationNumber, string operationName, OperationTypeEnum operationType)
            : this(operationNumber, operationName, operationType, OperationRecoverTypeEnum.None) { }

        public CalTestAlgorithmAttribute(int operationNumber, string operationName, OperationTypeEnum operationType, OperationRecoverTypeEnum recoverType)
            : this((object)operationNumber, operationName, operationType, recoverType) { }

        public CalTestAlgorithmAttribute(object operationId, string operationName, OperationTypeEnum operationType, OperationRecoverTypeEnum recoverType)
        {
            OperationNumber = Convert.ToInt32(operationId);
            OperationName = operationName;
            OperationType = operationType;
            RecoverType = recoverType;
        }

        public int OperationNumber { get; set; }
        public string OperationName { get; set; }
        public OperationTypeEnum OperationType { get; set; }
        public OperationRecoverTypeEnum RecoverType { get; set; }
    }
}
