/*
 * Tests the cal-array default operations 146 and 145. 146 fills the baseband arrays from files
 * chosen by board IDs. 145 fills UPC arrays from a master list whose lines are filtered by UPC
 * HWID, firmware and options. Tests seed the simulated DUT's hardware IDs, board revisions and
 * options, run an operation, and then compare working, stored and backup arrays. They also check
 * the reported errors and that the DUT is back on its primary error queue. A nested subclass feeds
 * 145 a master list from a string and calls its life-cycle steps directly.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.TMFramework.ComponentModel;
using Xunit;

// The log header reads the description of the assembly of the measurement it runs.
[assembly: System.Reflection.AssemblyDescription("MXG calibration module tests")]

namespace MxgCalibration.Tests
{
    public class CalArrayDefaultTests
    {
        private const string Boost = "BB: IQ GAIN POWER BOOST POWER";
        private const string RmsTarget = "BB: IQ RF RMS TARGET";

        /// <summary>145 with its master list given here, run through its life cycle.</summary>
        private class ListedUpcDefaults : UPCCalArrayDefault
        {
            /// <summary>
            /// This text is what GetMasterListReader returns, so it must be set before Run.
            /// </summary>
            public string MasterList;

            public ListedUpcDefaults(IContainer container) : base(container)
            {
            }

            protected override System.IO.StringReader GetMasterListReader()
            {
                return new System.IO.StringReader(MasterList);
            }

            /// <summary>
            /// There is no try/finally here, so an exception from an earlier step propagates and
            /// UserCleanup is not called.
            /// </summary>
            public PrimaryOutcome Run()
            {
                UserAssemble();
                UserSetup();
                PrimaryOutcome outcome = UserRun(new object[0]);
                UserCleanup();
                return outcome;
            }
        }

        /// <summary>
        /// The model is always N5182B. Only the UPC HWID, firmware and options vary, since these
        /// are what 145's list lines are chosen by.
        /// </summary>
        private static Bench UpcBench(string hwid, string fw = "B.01.20", params string[] options)
        {
            Bench bench = new Bench("N5182B", fw);
            bench.Sim.Dut.Hwids["UPC"] = hwid;
            bench.Sim.Dut.Options.AddRange(options);
            return bench;
        }

        /// <summary>
        /// Each id is "NAME=value". BBREV sets the BB board revision, and any other name sets that
        /// board's hardware ID. An empty set keeps the bench's own IDs.
        /// </summary>
        [Theory]
        [InlineData(new string[0], new[] { 1.0, 1.5, 2.0, 2.5, 3.0 }, new[] { 0.30, 0.29, 0.28, 0.27, 0.26 })]
        [InlineData(new[] { "RF=5", "BB=0", "BBREV=0" }, new[] { 1.8, 2.2, 2.6, 3.0, 3.4 }, new[] { 0.35, 0.34, 0.33, 0.32, 0.31 })]
        public void DefaultsTheBbArraysFromTheFilesTheBoardsPick(string[] ids, double[] boost, double[] rmsTarget)
        {
            Bench bench = new Bench();
            foreach (string id in ids)
            {
                // For example, "RF=5" splits into "RF" and "5", which sets Hwids["RF"] to "5".
                string[] p = id.Split('=');
                if (p[0] == "BBREV")
                    bench.Sim.Dut.OfRevs["BB"] = p[1];
                else
                    bench.Sim.Dut.Hwids[p[0]] = p[1];
            }

            Assert.Equal(PrimaryOutcome.Pass, bench.Run(146));
            Assert.Equal(boost, bench.Array(Boost));
            Assert.Equal(rmsTarget, bench.Array(RmsTarget));
            Assert.Equal(boost, bench.Sim.Dut.StoredCalArrays[Boost]);
            Assert.Equal(rmsTarget, bench.Sim.Dut.StoredCalArrays[RmsTarget]);
            // The run must have asked the DUT to refresh at least once and reported no errors.
            Assert.True(bench.Sim.Dut.RefreshCount > 0);
            Assert.Empty(bench.Sim.Dut.ReportedErrors);
            // One header and one footer, and the error queue set back to primary.
            Assert.Equal(1, bench.Count("Instrument ID:"));
            Assert.Equal(1, bench.Count("Cal/Test Status:    PASSED"));
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void ADutArrayShorterThanItsFileFailsAndWritesNothing()
        {
            Bench bench = new Bench();
            // RmsTarget is three entries long while its file gives five, so the operation errors
            // before writing any array, and Boost keeps its zeros.
            bench.Sim.Dut.CalArrays[RmsTarget] = new List<double> { 9, 9, 9 };

            Assert.Equal(PrimaryOutcome.Error, bench.Run(146));
            Assert.Equal(new double[] { 0, 0, 0, 0, 0 }, bench.Array(Boost));
            Assert.Equal(new double[] { 9, 9, 9 }, bench.Array(RmsTarget));
            Assert.Equal(0, bench.Sim.Dut.FlushCount);
            Assert.Equal(new[] { "Err_CalArrayDefault_Failure" }, bench.Sim.Dut.ReportedErrors);
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void DefaultsTheArraysTheMasterListSelectsForTheUpc()
        {
            Bench bench = UpcBench("1");
            // Only the dictionary is new; each value is the same list object the DUT holds.
            Dictionary<string, List<double>> seed = bench.Sim.Dut.CalArrays.ToDictionary(a => a.Key, a => a.Value);

            Assert.Equal(PrimaryOutcome.Pass, bench.Run(145));
            // The expected chain has 17 points from 5800000 in steps of 100000, ending at 7400000.
            List<double> rfChain = Enumerable.Range(0, 17).Select(i => 5800000 + i * 100000.0).ToList();
            Assert.Equal(rfChain, bench.Array("UPC: RF CHAIN INDEX"));
            Assert.Equal(Enumerable.Repeat(0.0, 14), bench.Array("UPC: BYPASS FLATNESS"));
            Assert.Equal(new[] { 6600000.0 }, bench.Array("UPC: LO FREQ"));
            Assert.Equal(new[] { 7.0 }, bench.Array("UPC: ATTEN STEP BASE"));
            Assert.Equal(rfChain, bench.Sim.Dut.StoredCalArrays["UPC: RF CHAIN INDEX"]);
            // The chain index must appear in the working, stored and backup copies alike.
            Assert.Equal(rfChain, bench.Sim.Dut.BackupCalArrays["UPC: RF CHAIN INDEX"]);
            // Every array of the other UPC types is left alone.
            foreach (string name in seed.Keys.Where(n => n.StartsWith("UPCA") || n.StartsWith("UPCB") || n.StartsWith("UPCC")))
                Assert.Equal(seed[name], bench.Array(name));
            Assert.Equal(1, bench.Count("Cal/Test Status:    PASSED"));
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void TheUpcListLinesFollowFirmwareOptionsAndBoardId()
        {
            // A type B UPC: the 1.10 attenuator tables claim their arrays on later firmware,
            // and MXG MAX POWER is defaulted only with option 1EA.
            Bench newFw = UpcBench("3", "B.01.20", "1EA");
            // B.01.05 is the older firmware, so lines for later firmware do not apply, and no 1EA
            // option is given.
            Bench oldFw = UpcBench("3", "B.01.05");

            Assert.Equal(PrimaryOutcome.Pass, newFw.Run(145));
            Assert.Equal(Enumerable.Repeat(1.0, 40), newFw.Array("UPCB: ATTEN STEP SELECTION"));
            Assert.Equal(Enumerable.Repeat(-500.0, 2074), newFw.Array("UPCB: ATTEN STEP FLATNESS"));
            Assert.Equal(new[] { 18000.0 }, newFw.Array("UPCB: MXG MAX POWER"));

            Assert.Equal(PrimaryOutcome.Pass, oldFw.Run(145));
            // On the older firmware, attenuator flatness stays at zeros instead of -500 and max
            // power stays -1; LO FREQ is still defaulted.
            Assert.Equal(Enumerable.Repeat(0.0, 2074), oldFw.Array("UPCB: ATTEN STEP FLATNESS"));
            Assert.Equal(new[] { -1.0 }, oldFw.Array("UPCB: MXG MAX POWER"));
            Assert.Equal(new[] { 6600000.0 }, oldFw.Array("UPCB: LO FREQ"));
            // The internal UPC's lines (HWID below 2) and type A's leave their arrays alone.
            Assert.Equal(new[] { -1.0 }, oldFw.Array("UPC: LO FREQ"));
            Assert.Equal(new[] { 5750000.0 }, oldFw.Array("UPCA: LO FREQ"));
        }

        [Fact]
        public void ReadsEveryMasterListLineTrimmedAndUnquoted()
        {
            // HWID 0 is below 2, so the internal UPC's line applies.
            Bench bench = UpcBench("0");
            // Start creates the module, which the subclass needs as its container.
            bench.Start();
            ListedUpcDefaults op = new ListedUpcDefaults(bench.Module);
            // The list holds a comment line, an indented comment line, a blank line and one
            // quoted, space-padded entry. Only that entry's array changes, so UPC: MAX FREQUENCY
            // keeps -1.
            op.MasterList = "' UPC defaults\n   ' an indented comment\n \n\"UPC__LO_FREQ\", \"UPC\",,,UPC,LessThan,,2\n";

            Assert.Equal(PrimaryOutcome.Pass, op.Run());
            Assert.Equal(new[] { 6600000.0 }, bench.Array("UPC: LO FREQ"));
            Assert.Equal(new[] { -1.0 }, bench.Array("UPC: MAX FREQUENCY"));
        }
    }
}
