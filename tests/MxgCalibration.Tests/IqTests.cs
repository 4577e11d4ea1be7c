/*
 * Drives the I/Q calibration, operation 203, and the VBLO cal, operation 202, on simulated benches
 * and checks which DUT cal arrays end up stored. IqBench prepares a bench before its run: it
 * writes the cal type into the operation's serial file in the working directory, adds option 657
 * when baseband is wanted and sets the RF hardware id. The skip checks rely on 0.25 being the
 * value an array entry keeps when a run leaves it alone, so an entry equal to 0.25 shows a step
 * that did not write it.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Xunit;

namespace MxgCalibration.Tests
{
    public class IqTests
    {
        private static Bench IqBench(string calType, bool baseband, string rfHwid)
        {
            Bench bench = new Bench();
            // The run reads its cal type from this file, so it has to be written before Run is
            // called.
            File.WriteAllText(Path.Combine(bench.WorkDir, "Op203Serial.csv"), "IQCalType," + calType + "\n");
            if (baseband)
                bench.Sim.Dut.Options.Add("657");
            bench.Sim.Dut.Hwids["RF"] = rfHwid;
            return bench;
        }

        private static bool AllSet(List<double> array)
        {
            // True only when no entry still equals 0.25, meaning the run wrote every entry.
            return array.All(v => v != 0.25);
        }

        [Theory]
        [InlineData("1", "B.01.20")]
        [InlineData("2", "B.01.20")]
        [InlineData("2", "B.01.40")]
        public void FullCalConvergesAndCommitsEveryIqArray(string rfHwid, string fw)
        {
            // The theory covers both RF hardware ids, and two firmware revisions on the second id.
            Bench bench = IqBench("CALIQTYPE_FULL", true, rfHwid);
            bench.Sim.Dut.FwRev = fw;
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(203));
            Assert.Equal(1, bench.Count("Gain DAC Cal:              PASS"));
            Assert.Equal(1, bench.Count("External IQ Output Cal:    PASS"));
            Assert.Equal(1, bench.Count("IQ Impairment Scaling Cal: PASS"));

            // Quadrature at 3 GHz sits near the DUT's own error of 0.02 + 0.01 sin(1.5) rad.
            List<double> quad = bench.Sim.Dut.StoredCalArrays["BB: IQ QUAD"];
            // Worked target: 0.0299 × 327680 is about 9798 counts above 32768, about 42566, with
            // 400 counts allowed either way.
            Assert.InRange(quad[9], 32768 + 0.0299 * 327680 - 400, 32768 + 0.0299 * 327680 + 400);
            foreach (string name in new[] { "BB: IQ QUAD", "BB: IQ GAIN IMB", "BB: IQ I OFFSET", "BB: IQ Q OFFSET",
                "BB: IQ EXT IN I ATTEN GAIN", "BB: IQ EXT IN FINE DAC ZERO", "BB: IQ GAIN IMB EXT OUT" })
                Assert.True(AllSet(bench.Sim.Dut.StoredCalArrays[name]), name);
            Assert.InRange(bench.Array("BB: IQ I GAIN DAC LINEARITY").Max(), 0.96, 1.04);
            // External output CM sensitivity: 2 x 6800 counts per volt, the fine mode ten times finer.
            Assert.Equal(13600, bench.Array("BB: IQ IMPAIRMENT SCALING")[9], 6);
            // Entry 0 is 10, the fine-to-coarse ratio the comment above states.
            Assert.Equal(10, bench.Array("BB: IQ EXT OUT FINE OFFSET GAIN")[0], 6);
            // Only RF hardware id 1 runs the impairment scaling step, so entry 13 becomes 850
            // there and keeps 0.25 otherwise.
            Assert.Equal(rfHwid == "1" ? 850 : 0.25, bench.Array("BB: IQ IMPAIRMENT SCALING")[13], 6);
            Assert.Equal(rfHwid == "1" ? 1 : 0, bench.Count("CalIqImpairmentScaling -> Begin"));
            // Spitfire offset sensitivity: the spit DAC moves the baseband 1/32768 per count, the main
            // offset DAC 1e-4 there and -1.2e-4 at the external output, so 2 x 3.2768 / -1.2e-4.
            Assert.InRange(bench.Array("BB: IQ IMPAIRMENT SCALING")[6], -54613 - 100, -54613 + 100);
            Assert.InRange(bench.Array("BB: IQ Q SPITFIRE EXT OFST SENS")[0], -54613 - 100, -54613 + 100);
            // The coarse Q common-mode null keeps the offset DAC setting of the fine one (after
            // B.01.31 the one that nulls Q against Q bar), so both null one level, fine mode a tenth.
            List<double> qCm = bench.Sim.Dut.StoredCalArrays["BB: IQ Q OFFSET EXT OUT CM"];
            // The fine mode's residual must be ten times the coarse one: if qCm[0] leaves 0.001
            // after the 0.03 offset, qCm[1] must leave 0.01, within 0.005.
            Assert.Equal((qCm[1] - 32768) / 6800 - 0.03, 10 * ((qCm[0] - 32768) / 6800 - 0.03), 0.005);
        }

        [Fact]
        public void UserCalWithoutBasebandSkipsOutputsAndScaling()
        {
            // Without option 657 the external output correction and scaling are skipped, while the
            // offsets are still written and the DUT reports USER as its cal type.
            Bench bench = IqBench("CALIQTYPE_USER", false, "2");
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(203));
            Assert.Equal(1, bench.Count("NO BBG Option -> Skip IQ External Ouput Correction"));
            Assert.True(AllSet(bench.Sim.Dut.StoredCalArrays["BB: IQ I OFFSET"]));
            Assert.NotEqual(0.25, bench.Array("BB: IQ I OFFSET EXT IN")[0]);
            Assert.Equal(0.25, bench.Array("BB: IQ GAIN IMB EXT OUT")[0]);
            Assert.Equal(0.25, bench.Array("BB: IQ IMPAIRMENT SCALING")[9]);
            Assert.Equal("USER", bench.Sim.Dut.IqCalType);
        }

        [Fact]
        public void DcCalAdjustsTheLatchesAtTheCarrier()
        {
            Bench bench = IqBench("CALIQTYPE_DC", false, "1");
            // Modulation on at 3 GHz lets the DC cal run; it adjusts the live QUAD_DAC latch to
            // the same target as the full cal, within 200 counts, but does not write the stored
            // QUAD table.
            bench.Sim.Dut.Write("OUTP:MOD ON;DM:STAT ON;FREQ 3E9");
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(203));
            Assert.Equal(1, bench.Count("DC IQ Cal --> PASSED"));
            Assert.InRange(bench.Sim.Dut.ReadLatch("BB: QUAD_DAC"), 32768 + 0.0299 * 327680 - 200, 32768 + 0.0299 * 327680 + 200);
            Assert.Equal(0.25, bench.Array("BB: IQ QUAD")[9]);
        }

        [Fact]
        public void DcCalIsSkippedWhileModulationIsOff()
        {
            Bench bench = IqBench("CALIQTYPE_DC", false, "1");
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(203));
            Assert.Equal(1, bench.Count("Modulation State is OFF."));
            Assert.Equal(0, bench.Count("DC IQ Cal --> Start"));
        }

        [Fact]
        public void RefusesWithoutTheRfoOptimizedPath()
        {
            Bench bench = IqBench("CALIQTYPE_FULL", true, "1");
            // Any correction path other than the optimized RF one makes the full cal fail at once,
            // with that message as the first error and QUAD untouched.
            bench.Sim.Dut.Write("DM:CORR:OPT EXT");
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(203));
            Assert.Contains("Err_Cal_IQ_Failure','Optimized RF Path MUST be set for RFO", bench.Sim.Dut.ReportedErrors[0]);
            Assert.Equal(0.25, bench.Array("BB: IQ QUAD")[0]);
        }

        [Fact]
        public void Bb62BoardGetsShortTablesEnlarged()
        {
            Bench bench = IqBench("CALIQTYPE_USER", false, "1");
            // With BB hardware id 1 the run lengthens short tables: the 13-entry scaling array
            // gains two entries of 1500 and the 2-entry CM array gains 8192.
            bench.Sim.Dut.Hwids["BB"] = "1";
            bench.Sim.Dut.CalArrays["BB: IQ IMPAIRMENT SCALING"] = Enumerable.Repeat(7.0, 13).ToList();
            bench.Sim.Dut.CalArrays["BB: IQ I OFFSET EXT OUT CM"] = new List<double> { 1, 2 };
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(203));
            Assert.Equal(new List<double> { 1, 2, 8192 }, bench.Sim.Dut.StoredCalArrays["BB: IQ I OFFSET EXT OUT CM"]);
            Assert.Equal(new List<double> { 1500, 1500 }, bench.Sim.Dut.StoredCalArrays["BB: IQ IMPAIRMENT SCALING"].Skip(13));
        }

        [Fact]
        public void VbloCalStopsAtTheRefusedMultitoneKey()
        {
            Bench bench = new Bench();
            // The bandcross value set here must still be stored after the VBLO cal fails.
            bench.Array("RF: RF BANDCROSS")[2] = 4000;
            List<double> before = new List<double>(bench.Array("BB: IQ VBLO"));
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(202));
            Assert.Equal(1, bench.Count("multitone setup key not accepted"));
            Assert.Equal(0, bench.Count("Optimal VBLO DAC Value:"));
            // The refused multitone key stops the cal before an optimal DAC value is found, so the
            // stored VBLO array keeps its old values.
            Assert.Equal(before, bench.Sim.Dut.StoredCalArrays["BB: IQ VBLO"]);
            Assert.Contains("Err_Cal_IQ_Failure','IQ VBLO Calibration Failed", bench.Sim.Dut.ReportedErrors);
            Assert.Equal(4000, bench.Sim.Dut.StoredCalArrays["RF: RF BANDCROSS"][2]);

            Bench bare = new Bench();
            // Without the analyzer the VBLO cal ends as Fail_Unknown rather than Fail, yet the
            // bandcross value is still stored.
            bare.Sim.Instruments.Remove("SA");
            bare.Array("RF: RF BANDCROSS")[2] = 4000;
            Assert.Equal(PrimaryOutcome.Fail_Unknown, bare.Run(202));
            Assert.Equal(4000, bare.Sim.Dut.StoredCalArrays["RF: RF BANDCROSS"][2]);
        }
    }
}
