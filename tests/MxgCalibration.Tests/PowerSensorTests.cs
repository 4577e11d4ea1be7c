/*
 * Runs the power sensor operations, 301 to 308, on simulated benches whose level offset and sensor
 * gain errors set what the sensors read. SensorA and SensorB pick the bench's first and second
 * simulated sensors, whose zeroing and calibration counters show which channel an operation acted
 * on. Bench.Input feeds the operator's answers to prompts one line at a time, and the
 * FullAutomation flag lets a run go on without prompting. Most tests also check the log's status
 * lines, the reported errors and that the DUT is left off its alternate queue.
 */
using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using Stubs.Bench;
using Xunit;

namespace MxgCalibration.Tests
{
    public class PowerSensorTests
    {
        /// <summary>
        /// Sensor A is the bench's first sensor and sensor B its second.
        /// </summary>
        private static SimSensor SensorA(Bench bench) { return bench.Sim.Sensors[0]; }
        private static SimSensor SensorB(Bench bench) { return bench.Sim.Sensors[1]; }

        [Fact]
        public void PowerVerifyPassesOnAWellBehavedDutAndFailsWithALevelOffset()
        {
            Bench good = new Bench();
            Assert.Equal(PrimaryOutcome.Pass, good.Run(301));
            // 180 logged points, three of them at 5950 MHz.
            Assert.Equal(3 * 60, good.Count("Freq_MHz:"));
            Assert.Equal(3, good.Count("Freq_MHz: 5950"));
            Assert.Equal(1, good.Count("Cal/Test Status:    PASSED"));
            Assert.False(good.Sim.Dut.OnAlternateQueue);

            Bench off = new Bench();
            // A -0.7 dB level error puts every one of the 180 points out of spec, so 302 fails
            // with one prompt per point.
            off.Sim.LevelOffset_dB = -0.7;
            Assert.Equal(PrimaryOutcome.Fail, off.Run(302));
            Assert.Equal(3 * 60, off.Count("PROMPT: Power out of spec"));
            Assert.Contains(off.Sim.Dut.ReportedErrors, e => e.StartsWith("Err_Cal_Power_Verify_Failure"));
            Assert.Equal(1, off.Count("Cal/Test Status:    FAILED"));
        }

        [Fact]
        public void PowerVerifyStopsOnTheOperatorsAbortOrTooLittlePower()
        {
            Bench aborted = new Bench();
            aborted.Sim.LevelOffset_dB = 0.7;
            // Cont answers the connection prompt and Abort the first out-of-spec prompt, so one
            // out-of-spec prompt is logged and the run ends Unknown with an abort error.
            aborted.Input = "Cont\nAbort\n";
            Assert.Equal(PrimaryOutcome.Unknown, aborted.Run(301));
            Assert.Equal(1, aborted.Count("PROMPT: Power out of spec"));
            Assert.Contains("Err_Cal_Power_Verify_Aborted", aborted.Sim.Dut.ReportedErrors);

            Bench unhooked = new Bench();
            // A -70 dB level reads as insufficient power before any point is measured.
            unhooked.Sim.LevelOffset_dB = -70;
            Assert.Equal(PrimaryOutcome.Unknown, unhooked.Run(301));
            Assert.Equal(1, unhooked.Count("PROMPT: Insufficient power"));
            Assert.Equal(0, unhooked.Count("Freq_MHz:"));
            Assert.False(unhooked.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void ZeroWithRfOffAndCalActOnTheChannelAsked()
        {
            Bench bench = new Bench();
            bench.Sim.Dut.Write("POW 0;OUTP ON");
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(304));
            Assert.Equal(1, SensorB(bench).Zeroings);
            // Zeroing must bring sensor B's zero error under 1e-15 W.
            Assert.True(System.Math.Abs(SensorB(bench).ZeroError_W) < 1e-15);
            Assert.Equal(0, SensorA(bench).Zeroings);
            // RF was on before the zero and must still be on after it.
            Assert.True(bench.Sim.Dut.RfOn);

            Assert.Equal(PrimaryOutcome.Pass, bench.Run(305));
            Assert.Equal(0, SensorA(bench).GainError_dB);
            // Calibrating sensor A leaves sensor B's 0.08 dB gain error as it was.
            Assert.Equal(0.08, SensorB(bench).GainError_dB);
            Assert.Equal(1, bench.Count("Test Status for 304 - Power Sensor B Zero:  Pass"));
            Assert.Equal(1, bench.Count("Test Status for 305 - Power Sensor A Calibration:  Pass"));
            Assert.Equal(2, bench.Count("Cal/Test Status:    PASSED"));
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void UserFlatnessWritesEachPointsCorrection()
        {
            Bench bench = new Bench();
            // A 0.3 dB level error plus B's 0.2 dB gain error gives each point a correction of
            // -(0.3 + 0.2) = -0.5 dB.
            bench.Sim.LevelOffset_dB = 0.3;
            SensorB(bench).GainError_dB = 0.2;
            foreach (double f in new double[] { 100e6, 2e9, 5.5e9 })
                bench.Sim.Dut.UserFlatness.Add(new KeyValuePair<double, double>(f, 0));
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(308));
            Assert.Equal(3, bench.Sim.Dut.UserFlatness.Count);
            Assert.All(bench.Sim.Dut.UserFlatness, p => Assert.Equal(-0.5, p.Value, 2));
            // The DUT is left at the last point, 5500 MHz, with the level at -135 dBm and RF off.
            Assert.Equal(5500, bench.Sim.Dut.Frequency_MHz);
            Assert.Equal(-135, bench.Sim.Dut.OutputLevel_dBm);
            Assert.False(bench.Sim.Dut.RfOn);
            Assert.Equal(1, bench.Count("Test Status for 308 - User Flatness Channel B cal:  Pass"));
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void UserFlatnessAbortsOnTheOperatorOrTooLittlePower()
        {
            Bench aborted = new Bench();
            aborted.Sim.Dut.UserFlatness.Add(new KeyValuePair<double, double>(1e9, 0));
            aborted.Input = "Abort\n";
            Assert.Equal(PrimaryOutcome.Abort, aborted.Run(307));
            // An abort must leave the point's correction at its old value of 0.
            Assert.Equal(0, aborted.Sim.Dut.UserFlatness[0].Value);

            Bench unhooked = new Bench();
            unhooked.Sim.Dut.UserFlatness.Add(new KeyValuePair<double, double>(1e9, 0));
            // A -40 dB level is too little power, so 307 aborts, writes no correction and reports
            // the abort.
            unhooked.Sim.LevelOffset_dB = -40;
            Assert.Equal(PrimaryOutcome.Abort, unhooked.Run(307));
            Assert.Equal(0, unhooked.Sim.Dut.UserFlatness[0].Value);
            Assert.Contains(unhooked.Sim.Dut.ReportedErrors, e => e.StartsWith("Err_Cal_Power_Verify_Aborted"));
            Assert.Equal(1, unhooked.Count("Cal/Test Status:    ABORTED"));
        }

        [Fact]
        public void ChannelFromTheFlagThenTheOperationThenTheDut()
        {
            Bench bench = new Bench();
            // A flag of 2 sends 303 to sensor B and a flag of a sends 304 to sensor A; the
            // counters build up on one bench.
            bench.Flags["LF Channel"] = "2";
            bench.Run(303);
            Assert.Equal(1, SensorB(bench).Zeroings);
            bench.Flags["LF Channel"] = "a";
            bench.Run(304);
            Assert.Equal(1, SensorA(bench).Zeroings);

            bench.Flags.Remove("LF Channel");
            // With the flag removed, 306 acts on B and 305 on A until the DUT's channel is set to
            // B, after which 305 calibrates B.
            bench.Run(306);
            Assert.Equal(1, SensorB(bench).Calibrations);
            bench.Run(305);
            Assert.Equal(1, SensorA(bench).Calibrations);
            bench.Sim.Dut.Write("CORR:PMET:CHAN B");
            bench.Run(305);
            Assert.Equal(2, SensorB(bench).Calibrations);
            Assert.Equal(1, SensorA(bench).Calibrations);
        }

        [Fact]
        public void FullAutomationAnswersPromptsWithoutAsking()
        {
            Bench automated = new Bench();
            // The value has spaces around on, yet the run passes with no prompts even though Abort
            // is queued as input.
            automated.Flags["FullAutomation"] = " on ";
            automated.Input = "Abort\n";
            Assert.Equal(PrimaryOutcome.Pass, automated.Run(301));
            Assert.Equal(0, automated.Session.Services.Sequence.Prompts);

            Bench asked = new Bench();
            asked.Input = "Abort\n";
            // Without the flag the connection prompt takes the queued Abort and the run ends
            // Unknown.
            Assert.Equal(PrimaryOutcome.Unknown, asked.Run(301));
            Assert.Equal(1, asked.Session.Services.Sequence.Prompts);
            Assert.Equal(1, asked.Count("PROMPT:    Connection Instructions:"));
        }
    }
}
