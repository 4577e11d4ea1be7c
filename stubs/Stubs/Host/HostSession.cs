// Stand-in for the host test executive's part: lists the operations a module offers for the
// bench's DUT and runs chosen ones through their life cycle. The host program and the tests
// both use it.
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Stubs.Bench;

namespace Stubs.Host
{
    public class HostSession
    {
        public readonly TmrCalTestModule Module;
        public readonly SimBench Bench;
        public readonly HostServices Services;

        public HostSession(TmrCalTestModule module, SimBench bench, string workingDirectory,
            Dictionary<string, string> flags, TextReader input, TextWriter log)
        {
            Module = module;
            Bench = bench;
            LoggingUtils.Output = log;
            MiscUtils.TimeScale = 0;
            Services = new HostServices(bench, workingDirectory, flags, input, log);
            module.HostServices = Services;
        }

        /// <summary>The operations offered for the DUT, in the module's order: id, group, name.</summary>
        public List<Tuple<int, string, string>> ListOperations()
        {
            Dictionary<int, string> names = new Dictionary<int, string>();
            foreach (KeyValuePair<CalTestAlgorithmAttribute, Type> op in Module.OperationTypes())
                names[op.Key.OperationNumber] = op.Key.OperationName;
            List<Tuple<int, string, string>> list = new List<Tuple<int, string, string>>();
            foreach (int id in Module.GetOperationsIDs())
                list.Add(Tuple.Create(id, Module.GetOperationGroupName(id), names[id]));
            return list;
        }

        /// <summary>
        /// Runs one operation: assemble, setup, run, cleanup. The cal arrays it took for
        /// read-write are written back when the run passed. An exception ends the run with Error,
        /// which the measurement's status shows to its cleanup.
        /// </summary>
        public PrimaryOutcome Run(int operationId, out TmrMeasurementModule measurement)
        {
            PrimaryOutcome outcome = PrimaryOutcome.Error;
            Module.StartSequence();
            measurement = (TmrMeasurementModule)Module.GetCalTestAlgorithm(operationId);
            try
            {
                measurement.UserAssemble();
                measurement.UserSetup();
                outcome = measurement.UserRun(new object[0]);
                if (outcome == PrimaryOutcome.Pass)
                    measurement.CommitCalArrays();
            }
            catch (Exception ex)
            {
                LoggingUtils.Output.WriteLine("EXCEPTION in operation " + operationId + ": " + ex);
                outcome = PrimaryOutcome.Error;
                measurement.Status = outcome;
            }
            try
            {
                measurement.UserCleanup();
            }
            catch (Exception ex)
            {
                LoggingUtils.Output.WriteLine("EXCEPTION in cleanup of operation " + operationId + ": " + ex);
                outcome = PrimaryOutcome.Error;
            }
            Module.EndSequence();
            LoggingUtils.Output.WriteLine(string.Format("Operation {0} outcome: {1}", operationId, outcome));
            return outcome;
        }
    }
}
