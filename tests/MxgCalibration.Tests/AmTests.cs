/*
 * Tests the AM calibration (130) and the op-amp band operations (125, 126) on a simulated bench.
 * Each test builds a fresh Bench and may change the simulated instruments, DUT options or signal
 * level. It then runs an operation by number and checks the tuned gain and offset arrays the DUT
 * stored, the log line counts, and what stays unchanged on failure. One test reaches an internal
 * setting type by reflection and drives it against a bare simulated DUT port, with no host
 * session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.TMFramework.ComponentModel;
using Stubs.Bench;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>AM calibration (130) and the op-amp band operations (125, 126).</summary>
    public class AmTests
    {
        /// <summary>
        /// Gain, Post and Pre hold the four AM frequency points in slots 0 to 3, and the op-amp
        /// band power operation writes slot 4.
        /// </summary>
        private const string Gain = "RF: ALC AM MOD GAIN";
        private const string Post = "RF: ALC AM MOD OFFSET POST ALC GAIN";
        private const string Pre = "RF: ALC AM MOD OFFSET PRE ALC GAIN";
        private const string Volts = "RF: OPAMP 16384DAC VOLTS";
        private const string Selection = "RF: OPAMP ATTEN SELECTION";

        /// <summary>
        /// Reads StoredCalArrays rather than the working CalArrays that Bench.Array returns, so it
        /// shows what the operation stored into the DUT.
        /// </summary>
        private static List<double> Stored(Bench bench, string name)
        {
            return bench.Sim.Dut.StoredCalArrays[name];
        }

        /// <summary>
        /// tuned is how many of the four frequency slots must move off their defaults: all four
        /// normally, and only the first two with option 503.
        /// </summary>
        [Theory]
        [InlineData("N5182B", "", 4)]
        [InlineData("N5183B", "", 4)]
        [InlineData("N5182B", "503", 2)]
        public void AmCalTunesOffsetsAndGainAtEachFrequency(string model, string options, int tuned)
        {
            Bench bench = new Bench(model);
            if (options != "")
                bench.Sim.Dut.Options.Add(options);

            Assert.Equal(PrimaryOutcome.Pass, bench.Run(130));

            List<double> gain = Stored(bench, Gain);
            for (int i = 0; i < 4; i++)
            {
                // Odd slots use the other limit and default: an upper limit of 0.75 instead of
                // 0.625, and a default of 0.07 instead of 0.2.
                bool exp = i % 2 == 1;
                if (i < tuned)
                {
                    // Tuned away from the defaults, within the limits, and offsets found.
                    Assert.InRange(gain[i], 0.3, exp ? 0.75 : 0.625);
                    Assert.InRange(Stored(bench, Post)[i], -500, -1);
                    Assert.InRange(Stored(bench, Pre)[i], -500, -1);
                }
                else
                {
                    // Above a 3 GHz unit's range 3500 MHz keeps the defaults.
                    Assert.Equal(exp ? 0.07 : 0.2, gain[i]);
                    Assert.Equal(0, Stored(bench, Post)[i]);
                }
            }
            // Slot 4 lies outside the AM frequency loop and keeps its 0.2 default.
            Assert.Equal(0.2, gain[4]);
            // There is one "Lin Gain value" line per pair of tuned slots, so 4 tuned slots give 2
            // lines and 2 give 1.
            Assert.Equal(tuned / 2, bench.Count("Lin Gain value"));
            Assert.Equal(0, bench.Count("EXCEPTION"));
        }

        /// <summary>
        /// The first case removes the instrument keyed "SA". The second keeps it but gives it a
        /// different model name. Both must abort before the offset adjustment begins.
        /// </summary>
        [Theory]
        [InlineData("SA", null, "Can not communicate w/ SA - ABORTING")]
        [InlineData(null, "SIM-SA1", "AM Calibration using SA: SIM-SA1")]
        public void AmCalWithoutAUsableAnalyzerAbortsAndWritesNothing(string removed, string analyzer, string message)
        {
            Bench bench = new Bench();
            if (removed != null)
                bench.Sim.Instruments.Remove(removed);
            if (analyzer != null)
                bench.Sim.Analyzer.Model = analyzer;
            // Copies the list so the later comparison sees the values from before the run, not the
            // same live list.
            List<double> before = new List<double>(bench.Array(Gain));

            Assert.Equal(PrimaryOutcome.Abort, bench.Run(130));

            Assert.Equal(1, bench.Count(message));
            Assert.Equal(0, bench.Count("EXCEPTION"));
            Assert.Equal(before, bench.Array(Gain));
            Assert.Equal(0, bench.Count("AM Offset Adjustment Cal -> BEGIN"));
        }

        /// <summary>
        /// Uses only a SimBench and a driver on its DUT port, with no Bench or session, and finds
        /// AmGainSetting by its full name.
        /// </summary>
        [Fact]
        public void AmGainSettingWritesTheClippedSetting()
        {
            SimBench sim = new SimBench();
            RpcDrivers.RpcMxgAdjustmentDriver dut = new RpcDrivers.RpcMxgAdjustmentDriver(sim.Port("DUT"));
            Type type = typeof(CalAM).Assembly.GetType("Agilent.CalTest.Modules.MxgCalibration.Measurements.AmGainSetting");
            object setting = Activator.CreateInstance(type, dut);
            // A requested 1.5 is clipped to the DAC's full scale of 4095, and reading it back
            // gives 4095 / 4096 = 0.999755859375.
            type.GetMethod("ApplySetting").Invoke(setting, new object[] { 1.5 });
            Assert.Equal(4095, sim.Dut.ReadLatch("RF: ALC_AM_INPUT_GAIN_DAC"));
            Assert.Equal(0.999755859375, (double)type.GetMethod("ReadSetting").Invoke(setting, null), 6);
        }

        [Fact]
        public void OpAmpBandPowerTrimsTheOffsetAndStoresThePeakVolts()
        {
            Bench bench = new Bench();
            // Sets bandcross slot 2 to 4000 so the test can check that the operation stores it
            // unchanged; without this, slot 2 reads 5000 as in the failure test.
            bench.Array("RF: RF BANDCROSS")[2] = 4000;
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(125));

            Assert.Equal(0.99996965, Stored(bench, Gain)[4]);
            // The search nulls the op-amp band's DC offset on the analog bus.
            SimDut dut = bench.Sim.Dut;
            // Tunes to 1 MHz and applies the stored pre-gain offset with 65536 added, which turns
            // the negative offset (-250 to -1) into its 16-bit unsigned form.
            dut.Write("FREQ 1e6");
            dut.WriteLatch("RF: AM_CAL_OFFSET", 65536 + Stored(bench, Pre)[4]);
            Assert.InRange(dut.ReadAbus("RF: OPAMP_BAND", 1, 1.0, 0.0), -1e-4, 1e-4);
            Assert.InRange(Stored(bench, Pre)[4], -250, -1);
            // 16384 is half scale: about 1 V peak (10 dBm) at each chain point.
            List<double> volts = Stored(bench, Volts);
            Assert.Equal(8, volts.Count);
            Assert.All(volts, v => Assert.InRange(v, 0.9, 1.1));
            Assert.True(volts[0] > volts[5]);
            Assert.Equal(4000, Stored(bench, "RF: RF BANDCROSS")[2]);
        }

        [Fact]
        public void OpAmpBandPowerBelowTheFloorFailsAndKeepsTheVolts()
        {
            Bench bench = new Bench();
            // Drops every simulated level by 10 dB so the measured power falls below the
            // operation's floor.
            bench.Sim.LevelOffset_dB = -10;
            List<double> before = new List<double>(bench.Array(Volts));

            Assert.Equal(PrimaryOutcome.Fail, bench.Run(125));

            Assert.Equal(before, bench.Array(Volts));
            // Counts only "    FAIL" at the end of a line, so other text that contains FAIL is not
            // counted.
            Assert.Equal(6, bench.Count("    FAIL" + Environment.NewLine));
            Assert.Equal(5000, bench.Array("RF: RF BANDCROSS")[2]);
            // A flush count of zero means the failing run stored nothing into the DUT.
            Assert.Equal(0, bench.Sim.Dut.FlushCount);
        }

        /// <summary>
        /// arrays is the number of stored step arrays for the band. firstSelection and lastOabScale
        /// are the expected selection entry 0 and OAB_SCALE latch after the run.
        /// </summary>
        [Theory]
        [InlineData("N5182B", "RF", 26, 185, 10362)]
        [InlineData("N5183B", "MW", 12, 3, 32768)]
        public void OpAmpBandAttenMeasuresEachStepAndFillsTheSelection(string model, string band, int arrays, int firstSelection, int lastOabScale)
        {
            Bench bench = new Bench(model);
            bench.Array("RF: RF BANDCROSS")[2] = 4000;
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(126));

            // Step correction arrays are found by name, for example "RF: OPAMP ATTEN 5DB", among
            // what the DUT stored.
            List<string> names = bench.Sim.Dut.StoredCalArrays.Keys.Where(k => k.StartsWith(band + ": OPAMP ATTEN ") && k.EndsWith("DB")).ToList();
            Assert.Equal(arrays, names.Count);
            foreach (string name in names)
            {
                List<double> corr = Stored(bench, name);
                // Every distinct chain point (6) corrected; the repeated last points untouched.
                Assert.All(corr.Take(6), c => Assert.InRange(c, 0.001, 2));
                Assert.Equal(new double[] { 0, 0 }, corr.Skip(6));
            }
            // RF units measure above 55 dB at 10 dB less drive from 10 MHz on (cross-cal), and
            // those steps still continue the lower steps' corrections.
            double step = Stored(bench, band + ": OPAMP ATTEN 5DB")[4];
            Assert.Equal(17 * step, Stored(bench, band + ": OPAMP ATTEN 85DB")[4], 3);
            Assert.Equal(lastOabScale, bench.Sim.Dut.ReadLatch("RF: OAB_SCALE"));

            List<double> selection = Stored(bench, Selection);
            Assert.Equal(firstSelection, selection[0]);
            // Selection slot 6, past the six distinct chain points, holds 255.
            Assert.Equal(255, selection[6]);
            Assert.Equal(4000, Stored(bench, "RF: RF BANDCROSS")[2]);
        }

        [Fact]
        public void OpAmpBandAttenOutOfLimitsFlushesNothing()
        {
            Bench bench = new Bench();
            // 30 dB low, the top steps fall to the analyzer's noise floor.
            bench.Sim.LevelOffset_dB = -30;
            // Inconclusive rather than Fail, and with nothing flushed.
            Assert.Equal(PrimaryOutcome.Inconclusive, bench.Run(126));
            Assert.Equal(0, bench.Sim.Dut.FlushCount);
        }
    }
}
