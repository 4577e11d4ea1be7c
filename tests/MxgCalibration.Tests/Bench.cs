/*
 * Runs the calibration module against a simulated bench through a host session, the way the host
 * program runs it, and keeps the log in memory so tests can count text in it. The constructor sets
 * only the DUT model and firmware. The session and module are created on the first Start or Run,
 * so tests must change Sim, Flags or Input before that. Parallel test runs are turned off for the
 * whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.TMFramework.ComponentModel;
using Stubs.Bench;
using Stubs.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MxgCalibration.Tests
{
    /// <summary>A module on a simulated bench, run as the host program runs it, with its log kept.</summary>
    public class Bench
    {
        public readonly SimBench Sim = new SimBench();
        public readonly Dictionary<string, string> Flags = new Dictionary<string, string>();
        public readonly StringWriter Log = new StringWriter();
        public readonly string WorkDir = Directory.CreateTempSubdirectory("mxgcal").FullName;
        public string Input = "";
        public MxgCalibrationModule Module;
        public HostSession Session;
        public TmrMeasurementModule Measurement;

        public Bench(string model = "N5182B", string fw = "B.01.20")
        {
            Sim.Dut.Model = model;
            Sim.Dut.FwRev = fw;
        }

        public HostSession Start()
        {
            // Later runs reuse the same session and module, so one bench carries DUT state from
            // one operation to the next.
            if (Session == null)
            {
                Module = new MxgCalibrationModule();
                Session = new HostSession(Module, Sim, WorkDir, Flags, new StringReader(Input), Log);
            }
            return Session;
        }

        public PrimaryOutcome Run(int id)
        {
            return Start().Run(id, out Measurement);
        }

        public List<double> Array(string name)
        {
            return Sim.Dut.CalArrays[name];
        }

        public int Count(string text)
        {
            string log = Log.ToString();
            int n = 0;
            // Counts matches that do not overlap: each search starts past the last match, so "aa"
            // in "aaaa" counts 2.
            for (int i = log.IndexOf(text); i >= 0; i = log.IndexOf(text, i + text.Length))
                n++;
            return n;
        }
    }
}
