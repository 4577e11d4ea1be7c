/*
 * Runs operations 103, 116 and 117 on a simulated bench and checks each outcome and the cal arrays
 * left in the bench and in the DUT's stored copy. Each test builds a fresh Bench and changes
 * simulated DUT properties such as TuneSlope or the subharmonic level before calling Run, so no
 * state passes between tests. Failure cases check the log text and that the arrays keep their
 * earlier values.
 */
using System.Collections.Generic;
using Agilent.CalTest.ModuleCommon;
using Agilent.TMFramework.ComponentModel;
using Xunit;

namespace MxgCalibration.Tests
{
    public class SynthTests
    {
        [Fact]
        public void RefVcoKvIsFittedAndWrittenToRefMisc()
        {
            Bench bench = new Bench();
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(103));
            // Element 2 of REF MISC holds the fitted Kv; the third argument compares to six
            // decimal places.
            Assert.Equal(200, bench.Array("RF: REF MISC")[2], 6);
            Assert.Equal(200, bench.Sim.Dut.StoredCalArrays["RF: REF MISC"][2], 6);
        }

        [Fact]
        public void RefVcoKvOutOfLimitsFailsAndKeepsTheOldValue()
        {
            Bench bench = new Bench();
            // A slope of 0.3 pushes the fitted Kv outside its limits, so the run fails and element
            // 2 keeps its initial 0.
            bench.Sim.Dut.TuneSlope = 0.3;
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(103));
            Assert.Equal(1, bench.Count("Ref VCO Kv value out of range"));
            Assert.Equal(0, bench.Array("RF: REF MISC")[2]);
        }

        [Fact]
        public void FracNKvChoosesTheLoopGainPerFrequency()
        {
            Bench bench = new Bench();
            // Read before the run so the last assertion proves operation 116 leaves bandcross
            // element 11 unchanged.
            double bandcross = bench.Array("RF: SYNTH BANDCROSS FREQ")[11];
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(116));
            // Nine frequencies in three groups of three, with one loop gain per group.
            List<double> gains = new List<double> { 13, 13, 13, 1, 1, 1, 9, 9, 9 };
            Assert.Equal(gains, bench.Array("RF: SYNTH FRN LOOP GAIN"));
            Assert.Equal(gains, bench.Sim.Dut.StoredCalArrays["RF: SYNTH FRN LOOP GAIN"]);
            Assert.Equal(bandcross, bench.Array("RF: SYNTH BANDCROSS FREQ")[11]);
        }

        [Fact]
        public void FracNKvFailsOnAnOutOfLimitsSlopeOrAnUnlockedLoop()
        {
            Bench slope = new Bench();
            slope.Sim.Dut.TuneSlope = 0.3;
            Assert.Equal(PrimaryOutcome.Fail, slope.Run(116));
            // Each of the nine frequencies logs its own FAIL line, and including the newline keeps
            // other text containing FAIL out of the count.
            Assert.Equal(9, slope.Count("    FAIL" + System.Environment.NewLine));
            Assert.All(slope.Array("RF: SYNTH FRN LOOP GAIN"), v => Assert.Equal(0, v));

            Bench low = new Bench();
            low.Sim.Dut.TuneSlope = 10;
            Assert.Equal(PrimaryOutcome.Fail, low.Run(116));
            Assert.Equal(9, low.Count("    FAIL" + System.Environment.NewLine));
            Assert.All(low.Array("RF: SYNTH FRN LOOP GAIN"), v => Assert.Equal(0, v));

            // A tune voltage that does not move gives an infinite Kv.
            Bench flat = new Bench();
            flat.Sim.Dut.TuneSlope = 0;
            Assert.Equal(PrimaryOutcome.Fail, flat.Run(116));
            Assert.Equal(9, flat.Count("    FAIL" + System.Environment.NewLine));

            Bench unlocked = new Bench();
            // Capping the simulated FracN at 900 MHz stops it from locking, and two lock failures
            // are expected.
            unlocked.Sim.Dut.FracnMax_Hz = 900e6;
            Assert.Equal(PrimaryOutcome.Fail, unlocked.Run(116));
            Assert.Equal(2, unlocked.Count("FRACN FAILED TO LOCK"));
        }

        /// <summary>
        /// Each row gives the subharmonic level at 3600 MHz, its rise in dB per MHz and the
        /// expected crossover in kHz. With -80 dBc and 0.1 dB/MHz, the crossover falls on 3600000
        /// kHz itself.
        /// </summary>
        [Theory]
        [InlineData(-100, 0.2, 3690000)]
        [InlineData(-80, 0.1, 3600000)]
        [InlineData(-130, 0.2, 3800000)]
        public void BandcrossIsSetBeforeTheFirstSubharmonicAboveLimit(double subharmonicAt3600, double slope, double crossover_kHz)
        {
            Bench bench = new Bench();
            bench.Sim.Dut.SubHarmonicAt3600_dBc = subharmonicAt3600;
            bench.Sim.Dut.SubHarmonicSlope_dBPerMHz = slope;
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(117));
            Assert.Equal(crossover_kHz, bench.Array("RF: SYNTH BANDCROSS FREQ")[12]);
            Assert.Equal(crossover_kHz, bench.Sim.Dut.StoredCalArrays["RF: SYNTH BANDCROSS FREQ"][12]);
            List<double> chain = bench.Array("RF: RF CHAIN INDEX");
            int index = chain.IndexOf(crossover_kHz);
            // The chain index must hold the crossover with the point 1 kHz below it just ahead,
            // e.g. 3689999 before 3690000.
            Assert.Equal(crossover_kHz - 1, chain[index - 1]);
        }

        [Fact]
        public void BandcrossFailsOnASubharmonicAboveSpec()
        {
            Bench bench = new Bench();
            bench.Sim.Dut.SubHarmonicAt3600_dBc = -60;
            // Copied so that the comparison after the failing run shows the stored bandcross table
            // was not overwritten.
            List<double> stored = new List<double>(bench.Sim.Dut.StoredCalArrays["RF: SYNTH BANDCROSS FREQ"]);
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(117));
            Assert.Equal(stored, bench.Sim.Dut.StoredCalArrays["RF: SYNTH BANDCROSS FREQ"]);
        }

        [Fact]
        public void FmCalibrationIsNeverListed()
        {
            Bench rf = new Bench();
            rf.Sim.Dut.Options.Add("UNY");
            // Item1 is the operation number. Operation 131 must be absent both with the UNY option
            // added and on a bench built from another model and firmware string.
            Assert.DoesNotContain(rf.Start().ListOperations(), op => op.Item1 == 131);
            Assert.DoesNotContain(new Bench("N5183B", "A.01.05").Start().ListOperations(), op => op.Item1 == 131);
        }
    }
}
