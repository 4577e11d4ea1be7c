using System.Collections.Generic;
using Agilent.TMFramework.ComponentModel;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>ALC (122, 422) and step attenuator (123, 423) calibrations.</summary>
    public class AlcAttenTests
    {
        private const int Rows = 40;

        /// <summary>One chain index entry's column of a level table (rows as long as the chain index).</summary>
        private static List<double> Column(Bench bench, string name, int index)
        {
            int freqs = bench.Array(name.Substring(0, 4) + "RF CHAIN INDEX").Count;
            List<double> column = new List<double>();
            for (int row = 0; row < Rows; row++)
                column.Add(bench.Array(name)[row * freqs + index]);
            return column;
        }

        /// <summary>The detector offset DAC where the RF ALC's low end is straight at 1 GHz, as the linearity calibration (120) leaves it.</summary>
        private static Bench Linearized(string model)
        {
            Bench bench = new Bench(model);
            bench.Sim.Dut.Latches["RF: ALC_DETECTOR_OFFSET_DAC"] = 1920;
            return bench;
        }

        /// <summary>After the absolute power calibration, the ALC table holds rising levels through the mid-vernier point.</summary>
        [Theory]
        [InlineData("N5182B", "RF", 121, 122, 9)]
        [InlineData("N5183B", "MW", 421, 422, 2)]
        public void AlcStoresALevelTableAtEachChainFrequency(string model, string prefix, int absolute, int alc, int index)
        {
            Bench bench = Linearized(model);
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(absolute));
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(alc));

            List<double> dacs = Column(bench, prefix + ": ALC REF DAC LEVELS", index);
            List<double> powers = Column(bench, prefix + ": ALC REF DAC POWER", index);
            int last = dacs.IndexOf(dacs[Rows - 1]);
            List<double> steps = new List<double>();
            Assert.True(last > 20);
            for (int row = 1; row <= last; row++)
            {
                steps.Add(dacs[row] - dacs[row - 1]);
                Assert.True(powers[row] > powers[row - 1]);
            }
            // Coarse steps of 1820 counts, and on microwave a fine section of 910 around mid-vernier.
            Assert.All(steps, d => Assert.True(d == 1820 || d == 910));
            Assert.Equal(prefix == "MW", steps.Contains(910));
            Assert.True(dacs[0] <= 6000 && dacs[last] < 64500 && dacs[last] >= 64500 - 1820);
            // RF: one level is the mid-vernier reference DAC and gives the mid-vernier power that
            // 121 measured there. MW: the fine section lies around the reference DAC 421 found.
            double midV = bench.Array(prefix + ": ALC REF DAC MIDV ANALOG")[index];
            if (prefix == "RF")
                Assert.Equal(bench.Array("RF: ALC REF DAC MIDV POWER")[index], powers[dacs.IndexOf(midV)], 3);
            else
                Assert.InRange(midV, dacs[steps.IndexOf(910)], dacs[steps.LastIndexOf(910) + 1]);
            // Past the grid, rows repeat its last level.
            Assert.Equal(powers[last], powers[Rows - 1]);
            Assert.Equal(bench.Array(prefix + ": RF CHAIN INDEX").Count, bench.Count("\nRef Dac\tPower(dBm)"));
        }

        [Fact]
        public void AlcFailsWhenTheLevelDoesNotTrackTheReferenceDac()
        {
            Bench bench = new Bench();
            bench.Sim.Dut.Off.Add("tracking");
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(122));
            Assert.Equal(60, bench.Count("Power does not rise with every Ref Dac level"));
            Assert.All(bench.Array("RF: ALC REF DAC POWER"), v => Assert.Equal(0, v));
        }

        /// <summary>Each step's correction is its loss beyond nominal against the reference path (the bench's attenuator loses 5.62 dB a 5 dB step above 200 MHz).</summary>
        [Theory]
        [InlineData("N5182B", "RF", 123, 9)]
        [InlineData("N5183B", "MW", 423, 203)]
        public void AttenStoresEveryStepsCorrection(string model, string prefix, int id, int index)
        {
            Bench bench = new Bench(model);
            double atten5 = bench.Array(prefix + ": ATTEN 5DB")[index];
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(id));
            for (int step = 10; step <= 50; step += 5)
            {
                Assert.Equal(0.124 * step, bench.Array(prefix + ": ATTEN " + step + "DB")[index], 3);
            }
            // The 5 dB step is the absolute power calibration's.
            Assert.Equal(atten5, bench.Array(prefix + ": ATTEN 5DB")[index]);
            Assert.Equal(bench.Array(prefix + ": RF CHAIN INDEX").Count, bench.Count("Correction(dB)"));
        }

        [Fact]
        public void AttenFailsWhenTheAttenuatorDoesNotSwitch()
        {
            Bench bench = new Bench("N5183B");
            bench.Sim.Dut.Off.Add("atten");
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(423));
            Assert.Equal(204 * 9, bench.Count("is out of bounds --> FAIL"));
            Assert.All(bench.Array("MW: ATTEN 10DB"), v => Assert.Equal(0, v));
        }

        /// <summary>A repeated chain index frequency is not measured again: it copies the entry before it.</summary>
        [Fact]
        public void RepeatedChainFrequencyCopiesThePreviousResults()
        {
            Bench bench = Linearized("N5182B");
            bench.Array("RF: RF CHAIN INDEX")[13] = bench.Array("RF: RF CHAIN INDEX")[12];
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(122));
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(123));
            Assert.Equal(1, bench.Count("Frequency: 1300 MHz"));
            Assert.Equal(1, bench.Count("Freq: 1300.000 MHz"));
            Assert.Equal(Column(bench, "RF: ALC REF DAC POWER", 12), Column(bench, "RF: ALC REF DAC POWER", 13));
            Assert.Equal(Column(bench, "RF: ALC REF DAC LEVELS", 12), Column(bench, "RF: ALC REF DAC LEVELS", 13));
            Assert.Equal(bench.Array("RF: ATTEN 50DB")[12], bench.Array("RF: ATTEN 50DB")[13]);
            Assert.NotEqual(0, bench.Array("RF: ATTEN 50DB")[13]);
        }
    }
}
