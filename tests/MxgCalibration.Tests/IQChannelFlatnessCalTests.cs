/*
 * Runs the I/Q channel flatness operations on a simulated bench and judges them by how flat the
 * simulated DUT's channel response becomes once the magnitude tables are applied. Spread_dB
 * rebuilds that response from the bench's index and magnitude arrays, so a test can sample it
 * before a run and after each one. The first test chains operations 211, 213 and 215 on one bench,
 * and the stage held at index 3 of the config array must read -1, 1 and 2 after them in that
 * order. The other tests show that a stage out of order, a missing analyzer, a channel the ALC
 * cannot level, or an operator abort each stop the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Stubs.Bench;
using Xunit;

namespace MxgCalibration.Tests
{
    public class IQChannelFlatnessCalTests
    {
        /// <summary>
        /// Element 3 of this array is read as the stage the flatness runs have reached; the failed
        /// runs below leave it at 1.
        /// </summary>
        private const string Config = "BB: RF FLATNESS CONFIG";

        /// <summary>
        /// Largest spread (dB) over all bands and both attenuator steps of the DUT's I/Q channel
        /// response with the magnitude tables applied: 0 for a perfectly flattening table.
        /// </summary>
        private static double Spread_dB(Bench bench)
        {
            // Starts at 0, so the result is never negative, and tables that flatten every band
            // exactly give 0.
            double worst = 0;
            foreach (string step in new[] { "0DB", "5DB" })
            {
                for (int band = 0; band < 10; band++)
                {
                    // Index entry 0 is the first point and entry 2 the step, so table point i is
                    // evaluated at (index[0] + i * index[2]) / 1e3.
                    List<double> index = bench.Array("BB: RF FLATNESS INDEX " + band);
                    List<double> table = bench.Array("BB: RF FLATNESS " + step + " MAGNITUDE " + band);
                    // 20 log10 turns the linear magnitude into dB, so a point where the response
                    // is +0.5 dB and the table holds about 0.944 comes out near 0 dB.
                    List<double> level = table.Select((m, i) =>
                        SimDut.IqChannelResponse_dB((index[0] + i * index[2]) / 1e3, step) + 20 * Math.Log10(m)).ToList();
                    worst = Math.Max(worst, level.Max() - level.Min());
                }
            }
            return worst;
        }

        [Fact]
        public void CoarseThenFineFlattenTheTablesAndAdvanceTheStageForThePowerMeterCal()
        {
            Bench bench = new Bench();
            double before = Spread_dB(bench);

            // Coarse must cut the spread at least tenfold, set the stage to -1 and write phase
            // values, while entry 32 of band 4 stays at magnitude 1 and phase 0.
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(211));
            double coarse = Spread_dB(bench);
            Assert.Equal(-1, bench.Array(Config)[3]);
            Assert.True(coarse < before / 10, coarse + " dB after Coarse, " + before + " dB before");
            Assert.Equal(1.0, bench.Array("BB: RF FLATNESS 0DB MAGNITUDE 4")[32], 6);
            Assert.NotEqual(0, bench.Array("BB: RF FLATNESS 5DB PHASE 3")[0]);
            Assert.Equal(0, bench.Array("BB: RF FLATNESS 0DB PHASE 4")[32], 6);

            // Fine runs on the same bench after Coarse and must at least halve the spread again
            // and bring it under 0.01 dB.
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(213));
            double fine = Spread_dB(bench);
            Assert.Equal(1, bench.Array(Config)[3]);
            Assert.True(fine < coarse / 2 && fine < 0.01, fine + " dB after Fine, " + coarse + " dB after Coarse");

            Assert.Equal(PrimaryOutcome.Pass, bench.Run(215));
            Assert.Equal(2, bench.Array(Config)[3]);
            Assert.Empty(bench.Sim.Dut.ReportedErrors);
        }

        [Fact]
        public void RfModeMeasuresWithThePowerSensorAlone()
        {
            Bench bench = new Bench();
            // Without the analyzer, operation 214 must still flatten to under 0.01 dB and prompt
            // once for the power sensor connection.
            bench.Sim.Instruments.Remove("SA");
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(214));
            Assert.True(Spread_dB(bench) < 0.01);
            Assert.Equal(1, bench.Array(Config)[3]);
            Assert.Equal(1, bench.Count("Connect the Power Sensor RF Input"));
        }

        [Fact]
        public void FineNeedsCoarseFirstAndAMissingAnalyzerStopsTheRun()
        {
            Bench early = new Bench();
            // A stage of -2 is not the one Coarse leaves, so Fine has to refuse; the copy holds
            // the table as it was before the run.
            early.Sim.Dut.CalArrays[Config][3] = -2;
            List<double> table = new List<double>(early.Array("BB: RF FLATNESS 0DB MAGNITUDE 0"));
            Assert.Equal(PrimaryOutcome.Error, early.Run(213));
            Assert.Equal(table, early.Array("BB: RF FLATNESS 0DB MAGNITUDE 0"));
            Assert.Contains(early.Sim.Dut.ReportedErrors, e => e.StartsWith("Err_Cal_IntChanCorr_Failure"));

            Bench bare = new Bench();
            bare.Sim.Instruments.Remove("SA");
            // With the analyzer gone Coarse errors out and the stage stays at 1.
            Assert.Equal(PrimaryOutcome.Error, bare.Run(211));
            Assert.Equal(1, bare.Array(Config)[3]);
        }

        [Fact]
        public void AChannelTheAlcCannotLevelFailsAndKeepsTheTables()
        {
            Bench bench = new Bench();
            // A 30 dB channel loss is more than the ALC can level, so Coarse fails, reports the
            // failure and leaves the table and stage as they were.
            bench.Sim.Dut.IqChannelLoss_dB = 30;
            List<double> table = new List<double>(bench.Array("BB: RF FLATNESS 0DB MAGNITUDE 0"));
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(211));
            Assert.Equal(table, bench.Array("BB: RF FLATNESS 0DB MAGNITUDE 0"));
            Assert.Equal(1, bench.Array(Config)[3]);
            Assert.Contains(bench.Sim.Dut.ReportedErrors, e => e.StartsWith("Err_Cal_IntChanCorr_Failure"));

            Bench aborted = new Bench();
            // The single input line answers the first prompt with Abort, which must end the run as
            // Aborted and report the abort.
            aborted.Input = "Abort\n";
            Assert.Equal(PrimaryOutcome.Aborted, aborted.Run(214));
            Assert.Contains("Err_Cal_Aborted", aborted.Sim.Dut.ReportedErrors);
        }
    }
}
