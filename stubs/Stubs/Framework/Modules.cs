// Stand-in for the host framework's module and measurement base classes: a plain version that
// lets the module run on the host program in stubs/Host. Operations are found by their
// CalTestAlgorithm attribute, services come from the container or the host, and the cal arrays
// a measurement takes for read-write are kept until the run passes.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Common.Services;
using Agilent.TMFramework.ComponentModel;

namespace Agilent.TMDeveloper.ComponentModel
{
    public class MeasurementModule : Component
    {
        public MeasurementModule()
        {
        }
    }
}

namespace Agilent.CalTest.ModuleCommon
{
    using Agilent.TMDeveloper.ComponentModel;

    /// <summary>Base of the services a module adds to its container.</summary>
    public class CalTestService : Component
    {
        public CalTestService()
        {
        }
    }

    /// <summary>
    /// A container of components (measurements and services) that answers service requests from
    /// its components first and then from the host.
    /// </summary>
    public class CalTestModule : IContainer, IServiceProvider, IDisposable
    {
        private readonly List<IComponent> mComponents = new List<IComponent>();

        /// <summary>The host's own services, handed in by the host program.</summary>
        public IServiceProvider HostServices { get; set; }

        public List<IComponent> ComponentList
        {
            get { return mComponents; }
        }

        public ComponentCollection Components
        {
            get { return new ComponentCollection(mComponents.ToArray()); }
        }

        public void Add(IComponent component)
        {
            Add(component, null);
        }

        public void Add(IComponent component, string name)
        {
            if (mComponents.Contains(component))
                return;
            mComponents.Add(component);
            component.Site = new ModuleSite(this, component, name);
        }

        public void Remove(IComponent component)
        {
            mComponents.Remove(component);
        }

        public virtual object GetService(Type serviceType)
        {
            foreach (IComponent component in mComponents)
            {
                if (serviceType.IsAssignableFrom(component.GetType()))
                    return component;
            }
            return HostServices == null ? null : HostServices.GetService(serviceType);
        }

        public virtual void Dispose()
        {
            foreach (IComponent component in mComponents.ToArray())
                component.Dispose();
            mComponents.Clear();
        }

        private class ModuleSite : ISite
        {
            private readonly CalTestModule mModule;

            public ModuleSite(CalTestModule module, IComponent component, string name)
            {
                mModule = module;
                Component = component;
                Name = name;
            }

            public IComponent Component { get; private set; }
            public IContainer Container { get { return mModule; } }
            public bool DesignMode { get { return false; } }
            public string Name { get; set; }
            public object GetService(Type serviceType) { return mModule.GetService(serviceType); }
        }
    }

    public class TmrCalTestModule : CalTestModule
    {
        protected Dictionary<int, TmrMeasurementModule> mAlgorithms = new Dictionary<int, TmrMeasurementModule>();
        private SubModuleService mBaseSubModuleService;

        public TmrCalTestModule()
        {
        }

        public IConfigurationService ConfigurationService
        {
            get { return (IConfigurationService)GetService(typeof(IConfigurationService)); }
        }

        public IRunInfoService RunInfoService
        {
            get { return (IRunInfoService)GetService(typeof(IRunInfoService)); }
        }

        public IResultsService ResultsService
        {
            get { return (IResultsService)GetService(typeof(IResultsService)); }
        }

        /// <summary>Brings the host's run info and results services into this container.</summary>
        public void AddTmrServicesToContainer()
        {
            foreach (Type t in new Type[] { typeof(IRunInfoService), typeof(IResultsService) })
            {
                IComponent service = HostServices == null ? null : HostServices.GetService(t) as IComponent;
                if (service != null)
                    Add(service);
            }
        }

        public virtual Dictionary<string, List<string>> ExpectedFlagsAndValues
        {
            get { return new Dictionary<string, List<string>>(); }
        }

        /// <summary>Every operation class of the module's assembly, with its attribute.</summary>
        public IEnumerable<KeyValuePair<CalTestAlgorithmAttribute, Type>> OperationTypes()
        {
            foreach (Type t in GetType().Assembly.GetTypes().OrderBy(x => x.FullName))
            {
                if (t.IsAbstract || !typeof(TmrMeasurementModule).IsAssignableFrom(t))
                    continue;
                object[] attributes = t.GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
                if (attributes.Length > 0)
                    yield return new KeyValuePair<CalTestAlgorithmAttribute, Type>((CalTestAlgorithmAttribute)attributes[0], t);
            }
        }

        /// <summary>
        /// Creates the operation's measurement in this container (a measurement with no container
        /// constructor is made bare and added).
        /// </summary>
        public virtual object GetCalTestAlgorithm(int operationID)
        {
            foreach (KeyValuePair<CalTestAlgorithmAttribute, Type> op in OperationTypes())
            {
                if (op.Key.OperationNumber != operationID)
                    continue;
                if (op.Value.GetConstructor(new Type[] { typeof(IContainer) }) != null)
                    return Activator.CreateInstance(op.Value, new object[] { this });
                IComponent measurement = (IComponent)Activator.CreateInstance(op.Value);
                Add(measurement);
                return measurement;
            }
            throw new ArgumentException("No operation " + operationID + " in this module");
        }

        public virtual string GetOperationGroupName(int operationID)
        {
            return "";
        }

        /// <summary>The operations not filtered out, in a new list the caller owns.</summary>
        public virtual List<int> GetOperationsIDs()
        {
            List<int> ids = new List<int>();
            foreach (KeyValuePair<CalTestAlgorithmAttribute, Type> op in OperationTypes())
            {
                if (!FilterOperations(op.Key, op.Value) && !ids.Contains(op.Key.OperationNumber))
                    ids.Add(op.Key.OperationNumber);
            }
            return ids;
        }

        protected virtual bool FilterOperations(CalTestAlgorithmAttribute info, Type t)
        {
            return false;
        }

        protected internal virtual SubModuleService SubModuleService
        {
            get
            {
                if (mBaseSubModuleService == null)
                    mBaseSubModuleService = new SubModuleService((IEquipmentService)GetService(typeof(IEquipmentService)));
                return mBaseSubModuleService;
            }
        }

        public virtual void StartSequence()
        {
        }

        public virtual void EndSequence()
        {
        }

        public virtual void WriteLogfileHeader(TmrMeasurementModule measurement)
        {
        }

        public virtual void WriteLogfileFooter(TmrMeasurementModule measurement, CalTestStatusEnum outcome)
        {
        }
    }

    /// <summary>
    /// Base of every measurement. Its life cycle is UserAssemble, UserSetup, UserRun, UserCleanup;
    /// cal arrays taken for read-write are written back by CommitCalArrays when the run passed.
    /// </summary>
    public class TmrMeasurementModule : MeasurementModule
    {
        private readonly Dictionary<string, List<double>> mReadWriteArrays = new Dictionary<string, List<double>>();

        public TmrMeasurementModule()
        {
            object[] attributes = GetType().GetCustomAttributes(typeof(CalTestAlgorithmAttribute), true);
            if (attributes.Length > 0)
                OperationName = ((CalTestAlgorithmAttribute)attributes[0]).OperationName;
            State = TmComponentState.Active;
        }

        public TmrMeasurementModule(IContainer container) : this()
        {
            container.Add(this);
        }

        public PrimaryOutcome Status { get; set; }
        public bool AbortRequested { get; set; }
        public bool ReturnImmediatelyUponFailure { get; set; }
        public bool IsHouseStdConnectedToSA { get; set; }
        public string OperationName { get; set; }
        public TmComponentState State { get; set; }

        /// <summary>Progress as the host shows it: steps done of the total.</summary>
        public int ProgressTotalSteps { get; private set; }
        public int ProgressSteps { get; private set; }

        public virtual int OperationNumber
        {
            get { return 0; }
        }

        public SubModuleService SubmoduleService
        {
            get { return ((TmrCalTestModule)Container).SubModuleService; }
        }

        public IPauseService PauseService
        {
            get { return (IPauseService)GetService(typeof(IPauseService)); }
        }

        public IGraphingService GraphingService
        {
            get { return (IGraphingService)GetService(typeof(IGraphingService)); }
        }

        protected internal virtual void UserAssemble()
        {
        }

        protected internal virtual void UserSetup()
        {
        }

        public virtual PrimaryOutcome UserRun(object[] vars)
        {
            return Status;
        }

        protected internal virtual void UserCleanup()
        {
        }

        public void SetProgressBarTotalSteps(int steps)
        {
            ProgressTotalSteps = steps;
            ProgressSteps = 0;
        }

        public void SetProgressBarStepsForPercentage(int steps, int percentage)
        {
            ProgressTotalSteps += steps;
        }

        public void IncrementProgress()
        {
            ProgressSteps++;
        }

        /// <summary>Waits, and tells whether an abort was asked for meanwhile.</summary>
        public void Sleep(int milliseconds, out bool abortFlag)
        {
            MiscUtils.sleep(milliseconds);
            abortFlag = AbortRequested;
        }

        /// <summary>Records the outcome of the run so far: a failure stays a failure.</summary>
        public void UpdateStatus(bool passed)
        {
            if (!passed)
                Status = PrimaryOutcome.Fail;
            else if (Status != PrimaryOutcome.Fail)
                Status = PrimaryOutcome.Pass;
        }

        /// <summary>The array, kept so that changes to it are written back when the run passes.</summary>
        public List<double> GetCalArrayForReadWrite(string name)
        {
            List<double> array;
            if (!mReadWriteArrays.TryGetValue(name, out array))
            {
                array = new List<double>(GetCalArray(name));
                mReadWriteArrays.Add(name, array);
            }
            return array;
        }

        public List<double> GetCalArrayForRead(string name)
        {
            List<double> array;
            if (mReadWriteArrays.TryGetValue(name, out array))
                return new List<double>(array);
            return GetCalArray(name);
        }

        /// <summary>Writes one read-write array to the DUT now and applies it.</summary>
        public void WriteModifiedArrayToDut(string name)
        {
            WriteCalArray(name, mReadWriteArrays[name]);
            ApplyCalArrays();
        }

        /// <summary>Writes one read-write array to the DUT now, when the result passed.</summary>
        public void CommitModifiedArrayToDut(bool passed, string name)
        {
            if (passed && mReadWriteArrays.ContainsKey(name))
                WriteModifiedArrayToDut(name);
        }

        /// <summary>Writes every read-write array back to the DUT, applies and keeps them.</summary>
        internal void CommitCalArrays()
        {
            if (mReadWriteArrays.Count == 0)
                return;
            foreach (KeyValuePair<string, List<double>> array in mReadWriteArrays)
                WriteCalArray(array.Key, array.Value);
            ApplyCalArrays();
            PersistCalArrays();
        }

        protected virtual void UpdateIndexedResult(string arrayName, int calArrayIndex, double value, string valueUnits, double uL, double lL)
        {
        }

        protected virtual void UpdateFrequencyIndexedResult(string arrayName, double frequency_MHz, double value, string valueUnits, double uL, double lL)
        {
        }

        protected void UpdateFrequencyIndexedResult(string arrayName, double frequency_MHz, double value, string valueUnits)
        {
            UpdateFrequencyIndexedResult(arrayName, frequency_MHz, value, valueUnits, double.NaN, double.NaN);
        }

        protected virtual void WriteCalArray(string calArrayName, List<double> array)
        {
        }

        protected virtual List<double> GetCalArray(string calArrayName)
        {
            return new List<double>();
        }

        protected virtual void SetCalArraySize(string calArrayName, int size)
        {
        }

        protected virtual int GetCalArraySize(string calArrayName)
        {
            return 0;
        }

        protected virtual void PersistCalArrays()
        {
        }

        protected virtual void ApplyCalArrays()
        {
        }

        protected override void Dispose(bool disposing)
        {
            State = TmComponentState.Released;
            base.Dispose(disposing);
        }
    }
}
