/*
 * Drives operations 150, 151 and 153 on a bench whose simulated DUT has a type C upconverter. It
 * checks the UPCC tables they write against a linear model of each step's correction. The flatness
 * table is read as 17 chain points per attenuator step, so step s at point i sits at index s*17+i.
 * One test runs 151 after 150, because 151 works on the table that 150 writes. Other tests check
 * that a cancel at the first prompt, no power at hookup or an out-of-limits step leaves the tables
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>The UPC operations 150, 151 and 153 on a DUT with a type C upconverter.</summary>
    public class UpcTests
    {
        /// <summary>
        /// Chain points per attenuator-step row in the flatness table.
        /// </summary>
        private const int Points = 17;
        private const string Flatness = "UPCC: ATTEN STEP FLATNESS";

        /// <summary>
        /// The input text is passed to the bench's operator prompts, as the cancel tests do with
        /// their replies.
        /// </summary>
        private static Bench UpcBench(string input = "")
        {
            Bench bench = new Bench();
            bench.Sim.Dut.UpcType = "C";
            bench.Input = input;
            return bench;
        }

        /// <summary>Step s's correction at chain point i (thousandths of a dB) as the bench's UPC has it.</summary>
        private static double TrueCorrection(Bench bench, int s, int i)
        {
            // Chain index values divided by 1e6 give GHz. Example: step 10 at 6.8 GHz gives -(22 -
            // 0.588 - 10.2) * 1000 = -11212.
            double f_GHz = bench.Array("UPCC: RF CHAIN INDEX")[i] / 1e6;
            return -(22 - 0.588 * (f_GHz - 5.8) - 1.02 * s) * 1000;
        }

        private static double Cell(Bench bench, int step, int i)
        {
            // Step 2, point 3 reads index 2 * 17 + 3 = 37.
            return bench.Array(Flatness)[step * Points + i];
        }

        private static void AssertBracketed(Bench bench, int id, string outcome)
        {
            // Each run must print exactly one status header and one outcome line, and it must
            // leave the DUT off its alternate queue.
            Assert.Equal(1, bench.Count("Test Status for " + id + " - "));
            Assert.Equal(1, bench.Count("Cal/Test Status:    " + outcome));
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        private static void AssertTimestamp(double packed)
        {
            // Read as a uint, the value holds the year in the bits above 20 and the month in the
            // four bits above 16.
            Assert.Equal(DateTime.Now.Year, (int)((uint)packed >> 20));
            Assert.Equal(DateTime.Now.Month, (int)(((uint)packed >> 16) & 15));
        }

        [Fact]
        public void FlatnessCalMeasuresBypassAndSteps0To15()
        {
            Bench bench = UpcBench();
            List<double> seed = new List<double>(bench.Array(Flatness));

            Assert.Equal(PrimaryOutcome.Pass, bench.Run(150));

            List<double> bypassFreqs = bench.Array("UPCC: BYPASS RF CHAIN INDEX");
            List<double> bypass = bench.Array("UPCC: BYPASS FLATNESS");
            // Only points at or above 50000 are checked. The tolerance is 150 below and 50 above,
            // so at 4000000 the value must lie in 1850..2050.
            for (int i = 0; i < bypass.Count; i++)
                if (bypassFreqs[i] >= 50000)
                    Assert.InRange(bypass[i], 1000 + 0.25 * bypassFreqs[i] / 1000 - 150, 1000 + 0.25 * bypassFreqs[i] / 1000 + 50);
            Assert.Equal(bypass[9], bypass[10]);
            for (int s = 0; s <= 15; s++)
            {
                // Interior points 1..15 are measured, and end points 0 and 16 must repeat their
                // neighbours.
                for (int i = 1; i < Points - 1; i++)
                    Assert.InRange(Cell(bench, s, i), TrueCorrection(bench, s, i) - 150, TrueCorrection(bench, s, i) + 50);
                Assert.Equal(Cell(bench, s, 1), Cell(bench, s, 0));
                Assert.Equal(Cell(bench, s, 15), Cell(bench, s, 16));
            }
            // Rows from step 16 on, starting at index 272, must keep their seeded values because
            // 150 covers only steps 0..15.
            Assert.Equal(seed.Skip(16 * Points), bench.Array(Flatness).Skip(16 * Points));
            List<double> selection = bench.Array("UPCC: ATTEN STEP SELECTION");
            Assert.Equal(new double[] { 0, 0, 1, 2, 3, 4 }, selection.Take(6));
            AssertTimestamp(bench.Array("UPCC: ABSOLUTE POWER CONFIG")[0]);
            Assert.All(bench.Array("UPCC: POWER OFFSET"), v => Assert.Equal(0, v));
            Assert.Equal(bench.Array(Flatness), bench.Sim.Dut.StoredCalArrays[Flatness]);
            Assert.NotNull(bench.Sim.Dut.BackupCalArrays);
            AssertBracketed(bench, 150, "PASSED");
        }

        [Fact]
        public void AttenCalMeasuresSteps16To41AndDerivesTheRest()
        {
            Bench bench = UpcBench();
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(150));
            // Selection is reset to 40 zeros and a power offset is seeded, so the test can see 151
            // rewrite both.
            bench.Array("UPCC: ATTEN STEP SELECTION").Clear();
            bench.Array("UPCC: ATTEN STEP SELECTION").AddRange(new double[40]);
            bench.Array("UPCC: POWER OFFSET")[3] = 250;

            Assert.Equal(PrimaryOutcome.Pass, bench.Run(151));

            // Steps 16..40 get a tolerance of 150 on both sides.
            for (int s = 16; s <= 40; s++)
                for (int i = 1; i < Points - 1; i++)
                    Assert.InRange(Cell(bench, s, i), TrueCorrection(bench, s, i) - 150, TrueCorrection(bench, s, i) + 150);
            // Step 41 is measured with latch 128 (the 41.5 dB section) and carried into step 80.
            double step41 = Cell(bench, 80, 5) + Cell(bench, 0, 5) - Cell(bench, 40, 5);
            Assert.InRange(step41, TrueCorrection(bench, 0, 5) + 41500 - 150, TrueCorrection(bench, 0, 5) + 41500 + 150);
            // Row 60 must equal rows 40 and 20 added together less row 0, to six decimals.
            Assert.Equal(Cell(bench, 40, 5) + Cell(bench, 20, 5) - Cell(bench, 0, 5), Cell(bench, 60, 5), 6);
            // Row 121 must be row 119 plus 2 thousandths of a dB.
            Assert.Equal(Cell(bench, 119, 5) + 2, Cell(bench, 121, 5), 6);
            // Range(-1, 40) clamped at 0 gives 0, 0, 1, ..., 38.
            Assert.Equal(Enumerable.Range(-1, 40).Select(i => (double)Math.Max(i, 0)), bench.Array("UPCC: ATTEN STEP SELECTION"));
            Assert.All(bench.Array("UPCC: POWER OFFSET"), v => Assert.Equal(0, v));
            Assert.Equal(1, bench.Count("Test Status for 151 - UPC Atten Cal:  Pass"));
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void AlignmentMeasuresBypassAndStep25()
        {
            Bench bench = UpcBench();
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(153));

            List<double> offset = bench.Array("UPCC: POWER OFFSET");
            double f_GHz = 6.5;
            // Point 7 is at 6.5 GHz, and the commanded level takes off step 25's correction in dB.
            // The modelled level is -15 + 22 - 0.588*0.7 - 25.5 = -18.9116.
            double commanded = -15 - Cell(bench, 25, 7) / 1000;
            double level = -15 + 22 - 0.588 * (f_GHz - 5.8) - 1.02 * 25;
            Assert.InRange(offset[7], (commanded - level) * 1000 - 150, (commanded - level) * 1000 + 50);
            Assert.Equal(100, offset[0]);
            Assert.Equal(offset[15], offset[16]);
            Assert.InRange(bench.Array("UPCC: BYPASS FLATNESS")[13], 2500 - 150, 2500 + 50);
            List<double> config = bench.Array("UPCC: ABSOLUTE POWER CONFIG");
            AssertTimestamp(config[0]);
            Assert.Equal(51230042, config[1]);
            Assert.Equal(1, config[2]);
            AssertBracketed(bench, 153, "PASSED");
        }

        [Theory]
        [InlineData(150, "Abort\n")]
        [InlineData(151, "Cancel\n")]
        [InlineData(153, "Abort\n")]
        public void StopsWhenTheOperatorCancelsAtTheFirstPrompt(int id, string input)
        {
            Bench bench = UpcBench(input);
            // Deep copy of every cal array, so the loop after the run shows that none was touched.
            Dictionary<string, List<double>> before = bench.Sim.Dut.CalArrays.ToDictionary(a => a.Key, a => new List<double>(a.Value));

            Assert.Equal(PrimaryOutcome.Abort, bench.Run(id));

            Assert.Equal(1, bench.Count("PROMPT:"));
            // Null means the attenuator section was never set, so the run stopped before any
            // setting reached the DUT.
            Assert.Null(bench.Sim.Dut.Setting("FREQ:EXT:ATT:SECT"));
            Assert.Equal(0, bench.Count("BypassFreq: "));
            foreach (KeyValuePair<string, List<double>> array in before)
                Assert.Equal(array.Value, bench.Array(array.Key));
            AssertBracketed(bench, id, "ABORTED");
        }

        [Fact]
        public void AlignmentStopsWhenTheHookupCheckFindsNoPower()
        {
            Bench bench = UpcBench();
            // Lowering the simulated level by 30 dB makes the hookup check read no power.
            bench.Sim.LevelOffset_dB = -30;

            Assert.Equal(PrimaryOutcome.Abort, bench.Run(153));

            Assert.Equal(1, bench.Count("No Power read at the power sensor"));
            Assert.Equal(0, bench.Count("BypassFreq: "));
            Assert.Equal(0, bench.Array("UPCC: ABSOLUTE POWER CONFIG")[0]);
        }

        [Fact]
        public void AttenCalFailsAndKeepsItsTablesWhenAStepIsOutOfLimits()
        {
            Bench bench = UpcBench();
            // A step 15 correction 10 dB off puts every later step 10 dB off through the path loss.
            for (int i = 0; i < Points; i++)
                bench.Array(Flatness)[15 * Points + i] += 10000;
            // The snapshots are taken after the change, so the failing run must leave both tables
            // exactly as given.
            List<double> flatness = new List<double>(bench.Array(Flatness));
            List<double> selection = new List<double>(bench.Array("UPCC: ATTEN STEP SELECTION"));

            Assert.Equal(PrimaryOutcome.Fail, bench.Run(151));

            Assert.Equal(flatness, bench.Array(Flatness));
            Assert.Equal(selection, bench.Array("UPCC: ATTEN STEP SELECTION"));
            AssertBracketed(bench, 151, "FAILED");
        }
    }
}
