/*
 * Tests the baseband channel-correction calibrations 215, 250, 212 and 251 on the simulated bench.
 * Helpers rebuild a band's frequency grid from its index array and add the simulated I/Q channel
 * response to a table's magnitudes, so a good correction shows up as a near-zero spread. Entry 3
 * of the config array is a stage. 215 refuses stage 0, leaves stage 1 when it fails and moves to 2
 * when it passes. 250 needs stage 2. Failure tests check that nothing is flushed and that the
 * matching error was reported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Stubs.Bench;
using Xunit;

namespace MxgCalibration.Tests
{
    public class FlatnessTests
    {
        /// <summary>
        /// Entries 0, 1 and 3 are checked as start, stop and stage, for example 50000, 6000000 and
        /// 2 after 215 passes.
        /// </summary>
        private const string Config = "BB: RF FLATNESS CONFIG";

        // The I/Q channel's response through a band's table: each point's table value (dB) plus
        // the channel's own response there; spread (max - min) in dB.
        private static double CorrectedSpread(Bench bench, string table, int band, string step)
        {
            // Index entries 0 and 2 are start and step in kHz, and point i sits at start + i *
            // step. For example, a start of 50000 and a step of 10000 put point 3 at 80 MHz after
            // the division by 1000.
            List<double> index = bench.Array("BB: RF FLATNESS INDEX " + band);
            List<double> magnitude = bench.Array(table);
            // 20 * log10 turns each linear table magnitude into dB before the channel response in
            // dB is added.
            List<double> corrected = magnitude.Select((m, i) =>
                20 * Math.Log10(m) + SimDut.IqChannelResponse_dB((index[0] + i * index[2]) / 1000, step)).ToList();
            return corrected.Max() - corrected.Min();
        }

        private static int Points(Bench bench, int band)
        {
            List<double> index = bench.Array("BB: RF FLATNESS INDEX " + band);
            // For example, 50000 to 320000 kHz in steps of 10000 gives 27 + 1 = 28 points.
            return (int)((index[1] - index[0]) / index[2]) + 1;
        }

        // Option 503 (3 GHz): bands 0-6 lie inside the I/Q range and are measured; bands 7-9
        // lie above it and keep their tables.
        [Theory]
        [InlineData("", 10, 6000000)]
        [InlineData("503", 7, 3000000)]
        public void Cal215FlattensEveryBandAndStepAndMovesToStageTwo(string options, int measuredBands, double stop_kHz)
        {
            Bench bench = new Bench();
            if (options != "")
                bench.Sim.Dut.Options.Add(options);
            // Each list is copied, so the run cannot change the snapshot that untouched bands are
            // compared against.
            Dictionary<string, List<double>> seed = bench.Sim.Dut.CalArrays.ToDictionary(a => a.Key, a => new List<double>(a.Value));
            // Before the run, band 6 leaves more than 0.3 dB of spread, so the later check for
            // under 0.002 dB shows the run flattened it.
            Assert.True(CorrectedSpread(bench, "BB: RF FLATNESS 0DB MAGNITUDE 6", 6, "0DB") > 0.3);

            Assert.Equal(PrimaryOutcome.Pass, bench.Run(215));
            foreach (string step in new[] { "0DB", "5DB" })
            {
                for (int band = 0; band < 10; band++)
                {
                    string magnitude = "BB: RF FLATNESS " + step + " MAGNITUDE " + band;
                    string phase = "BB: RF FLATNESS " + step + " PHASE " + band;
                    Assert.Equal(Points(bench, band), bench.Array(magnitude).Count);
                    if (band >= measuredBands)
                    {
                        Assert.Equal(seed[magnitude], bench.Array(magnitude));
                        Assert.Equal(seed[phase], bench.Array(phase));
                        continue;
                    }
                    Assert.True(CorrectedSpread(bench, magnitude, band, step) < 0.002, magnitude);
                    // At least one phase point must be away from zero, so an all-zero phase table
                    // fails.
                    Assert.Contains(bench.Array(phase), p => Math.Abs(p) > 1e-4);
                    Assert.Equal(bench.Array(magnitude), bench.Sim.Dut.StoredCalArrays[magnitude]);
                    Assert.Equal(bench.Array(phase), bench.Sim.Dut.StoredCalArrays[phase]);
                }
            }
            List<double> middle = bench.Array("BB: RF FLATNESS 5DB MAGNITUDE 6");
            // Band 6's 5 dB table is normalized at its middle point, magnitude 1 and phase 0; for
            // an even count, Count / 2 picks the upper of the two middle points.
            Assert.Equal(1.0, middle[middle.Count / 2], 9);
            Assert.Equal(0.0, bench.Array("BB: RF FLATNESS 5DB PHASE 6")[middle.Count / 2], 9);

            Assert.Equal(new double[] { 50000, stop_kHz, 2 }, new[] { bench.Array(Config)[0], bench.Array(Config)[1], bench.Array(Config)[3] });
            Assert.Equal(bench.Array(Config), bench.Sim.Dut.StoredCalArrays[Config]);
            Assert.Equal(1, bench.Count("Instrument ID:"));
            // No waveform may be left loaded on the DUT after the run.
            Assert.Empty(bench.Sim.Dut.Waveforms);
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void Cal215WritesNothingWhenItsPowerSearchFails()
        {
            Bench bench = new Bench();
            // A 25 dB loss on the I/Q channel makes the power search fail, and the stage stays at
            // 1.
            bench.Sim.Dut.IqChannelLoss_dB = 25;
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(215));
            Assert.True(bench.Count("Power search failed") > 0);
            Assert.Equal(1, bench.Array(Config)[3]);
            Assert.All(bench.Sim.Dut.StoredCalArrays["BB: RF FLATNESS 0DB MAGNITUDE 0"], m => Assert.Equal(1, m));
            Assert.Equal(0, bench.Sim.Dut.FlushCount);
            Assert.Contains(bench.Sim.Dut.ReportedErrors, e => e.StartsWith("Err_Cal_IntChanCorr_Failure"));
        }

        // A 0.5 dB step in band 4's table where the carrier moves from 1000 to 1090 MHz fails the
        // crossover check, and nothing is written.
        [Theory]
        [InlineData(215, 1, "Err_Cal_IntChanCorr_Failure")]
        [InlineData(250, 2, "Err_Cal_UserChanCorr_Failure")]
        public void ChannelCorrectionFailsOnAStepAcrossACarrierChange(int operation, int stage, string error)
        {
            Bench bench = new Bench();
            // Setting the stage each operation needs lets it get past its prerequisite check to
            // the crossover check.
            bench.Array(Config)[3] = stage;
            List<double> table = bench.Array("BB: RF FLATNESS 0DB MAGNITUDE 4");
            // From point 16 onward, each point is 10^(0.5 / 20), about 1.0593, which is a 0.5 dB
            // rise.
            for (int i = 16; i < table.Count; i++)
                table[i] = Math.Pow(10, 0.5 / 20);
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(operation));
            Assert.Equal(0, bench.Sim.Dut.FlushCount);
            Assert.Contains(bench.Sim.Dut.ReportedErrors, e => e.StartsWith(error));
        }

        [Fact]
        public void ChannelCorrectionRunsNeedTheirFirmwareAndStage()
        {
            // B.01.05 is older than the B.01.10 that the reported error asks for.
            Bench oldFirmware = new Bench(fw: "B.01.05");
            Assert.Equal(PrimaryOutcome.Error, oldFirmware.Run(215));
            Assert.Contains("Err_Cal_IntChanCorr_Failure', 'Invalid FW for this algorithm.  The FW revision must be B.01.10 or later.", oldFirmware.Sim.Dut.ReportedErrors);

            Bench coarseOnly = new Bench();
            // At stage 0, 215 refuses to run and leaves the stage unchanged.
            coarseOnly.Array(Config)[3] = 0;
            Assert.Equal(PrimaryOutcome.Error, coarseOnly.Run(215));
            Assert.Equal(1, coarseOnly.Count("Prerequisite calibration not completed."));
            Assert.Equal(0, coarseOnly.Array(Config)[3]);

            // At the default stage of 1, 250's prerequisite is not met.
            Bench fineOnly = new Bench();
            Assert.Equal(PrimaryOutcome.Error, fineOnly.Run(250));
            Assert.Contains("Err_Cal_UserChanCorr_Failure', 'Prerequisite calibration(s) not completed.", fineOnly.Sim.Dut.ReportedErrors);
            Assert.Equal(0, fineOnly.Sim.Dut.FlushCount);
        }

        [Fact]
        public void Cal250WritesOnlyTheUserTablesAfterOneSetup()
        {
            Bench bench = new Bench();
            bench.Array(Config)[3] = 2;
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(250));

            Assert.Equal(1, bench.Count("Instrument ID:"));
            Assert.Equal(1, bench.Count("User calibration reference plane."));
            for (int band = 0; band < 10; band++)
            {
                string user = "BB: RF FLATNESS USER 5DB MAGNITUDE " + band;
                Assert.Equal(Points(bench, band), bench.Array(user).Count);
                Assert.True(CorrectedSpread(bench, user, band, "5DB") < 0.002, user);
                Assert.Equal(bench.Array(user), bench.Sim.Dut.StoredCalArrays[user]);
                // 250 leaves the non-user tables at their unity values.
                Assert.All(bench.Array("BB: RF FLATNESS 5DB MAGNITUDE " + band), m => Assert.Equal(1, m));
            }
            List<double> userConfig = bench.Array("BB: RF FLATNESS USER CONFIG");
            // Entries 0, 1, 3 and 4 of the user config are checked; entry 2 is not.
            Assert.Equal(new double[] { 50000, 6000000, 2, 0 }, new[] { userConfig[0], userConfig[1], userConfig[3], userConfig[4] });
            Assert.Equal(2, bench.Array(Config)[3]);
        }

        [Fact]
        public void Cal250StopsAtTheOperatorsAbort()
        {
            Bench bench = new Bench();
            bench.Array(Config)[3] = 2;
            // The operator's reply to the connection prompt is read from Input.
            bench.Input = "Abort\n";
            Assert.Equal(PrimaryOutcome.Aborted, bench.Run(250));
            Assert.Equal(1, bench.Count("PROMPT: Connection Instructions"));
            Assert.Contains("Err_Cal_Aborted", bench.Sim.Dut.ReportedErrors);
            Assert.All(bench.Array("BB: RF FLATNESS USER 0DB MAGNITUDE 0"), m => Assert.Equal(1, m));
            // The user config stage stays 0 when the operator aborts.
            Assert.Equal(0, bench.Array("BB: RF FLATNESS USER CONFIG")[3]);
        }

        [Fact]
        public void Cal212IsRefusedAtTheMultitoneTable()
        {
            Bench bench = new Bench();
            List<double> skew = new List<double>(bench.Array("BB: ASYMMETRIC IQ SKEW CORRECTION"));
            Assert.Equal(PrimaryOutcome.NotAttempted, bench.Run(212));
            // One iteration ran before the DUT refused the multitone setup key, and the operation
            // reports NotAttempted.
            Assert.Equal(1, bench.Count("Iteration: 1"));
            Assert.Equal(1, bench.Count("-221,\"Settings conflict; multitone setup key not accepted\""));
            Assert.Contains(bench.Sim.Dut.ReportedErrors, e => e.StartsWith("Err_Cal_IQ_Mod_Skew_Failure"));
            Assert.Equal(skew, bench.Array("BB: ASYMMETRIC IQ SKEW CORRECTION"));
            Assert.Equal(1, bench.Array(Config)[3]);
            Assert.Equal(0, bench.Sim.Dut.FlushCount);
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void Cal251ApproximatesTheChannelPhaseFromTheUpcMagnitudes()
        {
            // The bypass flatness (millidB) falls 0.15 dB from 50 to 1000 MHz.
            Bench bench = new Bench();
            // Replaces the bypass grid with three points whose flatness is in millidB, so the band
            // 0 magnitudes follow one straight line.
            bench.Array("UPCC: BYPASS RF CHAIN INDEX").Clear();
            bench.Array("UPCC: BYPASS RF CHAIN INDEX").AddRange(new double[] { 50000, 1000000, 6000000 });
            bench.Array("UPCC: BYPASS FLATNESS").Clear();
            bench.Array("UPCC: BYPASS FLATNESS").AddRange(new double[] { 0, -150, -900 });
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(251));

            // Band 0 runs from 50 to 320 MHz in 10 MHz steps; magnitudes are linear, over the
            // mean of the middle two.
            Func<double, double> linear = f_MHz => Math.Pow(10, -0.15 * (f_MHz - 50) / 950 / 20);
            List<double> magnitude = bench.Array("UPCC: BYPASS FLATNESS MAGNITUDE 0");
            List<double> phase = bench.Array("UPCC: BYPASS FLATNESS PHASE 0");
            Assert.Equal(28, magnitude.Count);
            Assert.Equal(28, phase.Count);
            // The last of the 28 points (320 MHz) is divided by the mean of points 13 and 14 (180
            // and 190 MHz).
            Assert.Equal(linear(320) / ((linear(180) + linear(190)) / 2), magnitude[27], 9);
            // Phase is zero at the band's centre, so the two middle points cancel.
            Assert.Equal(0.0, phase[13] + phase[14], 9);
            Assert.Contains(phase, p => Math.Abs(p) > 1e-6);
            // The table holds 21 attenuators of 65 points each, matching the stored maximum of 21.
            Assert.Equal(21 * 65, bench.Array("UPCC: ATTEN STEP FLATNESS MAGNITUDE 4").Count);
            Assert.Equal(65, bench.Array("UPCC: POWER OFFSET PHASE 5").Count);
            Assert.Equal(new List<double> { 21 }, bench.Array("UPCC: MAX ATTENUATORS WITH FLATNESS CORR"));
            Assert.Equal(magnitude, bench.Sim.Dut.StoredCalArrays["UPCC: BYPASS FLATNESS MAGNITUDE 0"]);
        }
    }
}
