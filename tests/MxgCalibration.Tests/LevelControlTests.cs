/*
 * Each test builds a bench, runs one level control operation and checks the ALC arrays written to
 * the DUT against the simulation's straightest DAC settings, or checks that a failed pass leaves a
 * table unchanged. The bench's LevelOffset_dB shifts the level the sensor sees: it moves the ref
 * DAC that 421 finds, makes 421 fail at 50 dB and raises 901's integrator readings. Operations 901
 * and 902 take their sweep settings from Op901Serial.csv and Op902Serial.csv in the working
 * directory and write CSV tables there, so the last test reads its results from files rather than
 * from cal arrays.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.TMFramework.ComponentModel;
using Xunit;

namespace MxgCalibration.Tests
{
    /// <summary>Level control operations: 120, 420, 121, 421, 901, 902.</summary>
    public class LevelControlTests
    {
        [Fact]
        public void Linearity120SetsDetectorOffsetAndBulkRPerFrequency()
        {
            Bench bench = new Bench();
            // The test adds option 503 before running linearity.
            bench.Sim.Dut.Options.Add("503");
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(120));
            // A 3 GHz unit calibrates at 1000 MHz only, for the band up to 3000 MHz; the bench's
            // DACs are straightest there at 1920 (detector offset) and 2185 (bulk-R).
            List<double> detOffset = bench.Array("RF: ALC DET OFFSET");
            List<double> bulkR = bench.Array("RF: ALC BULK_R");
            Assert.All(detOffset.Take(30), v => Assert.InRange(v, 1915, 1925));
            Assert.All(bulkR.Take(30), v => Assert.InRange(v, 2165, 2205));
            // Entries past the first 30 are not calibrated on this unit and must hold 2048.
            Assert.All(detOffset.Skip(30).Concat(bulkR.Skip(30)), v => Assert.Equal(2048, v));
        }

        [Fact]
        public void Linearity420AlsoSetsTheLogBreakpoint()
        {
            // The bench is built with a model and firmware pair whose arrays use the MW prefix.
            Bench bench = new Bench("N5183B", "A.01.05");
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(420));
            // 20 GHz: detector offset 2600 - 10/GHz, bulk-R 1800 + 20/GHz, breakpoint 2000 + 30/GHz.
            Assert.InRange(bench.Array("MW: ALC DET OFFSET")[203], 2380, 2420);
            Assert.InRange(bench.Array("MW: ALC BULK_R")[203], 2150, 2250);
            Assert.InRange(bench.Array("MW: ALC LOG BREAKPT")[203], 2550, 2650);
            // Entry 13 of the breakpoint must stay close to the 2000 base.
            Assert.InRange(bench.Array("MW: ALC LOG BREAKPT")[13], 2000, 2060);
            // The message is matched with its spelling as it stands; the run must log it zero
            // times.
            Assert.Equal(0, bench.Count("Unalbe to linearize"));
        }

        [Fact]
        public void AbsolutePower121MeasuresMidVernierAndAttenuatorSteps()
        {
            Bench bench = new Bench();
            // Option 651 is added and bandcross entry 2 is changed before the run; afterwards ALC
            // SELECTION must be unchanged and the changed bandcross value stored.
            bench.Sim.Dut.Options.Add("651");
            List<double> selection = new List<double>(bench.Sim.Dut.CalArray("RF: ALC SELECTION"));
            bench.Array("RF: RF BANDCROSS")[2] = 4500;
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(121));

            List<double> midV = bench.Array("RF: ALC REF DAC MIDV POWER");
            Assert.InRange(midV[9], 0.4, 0.8);
            // The last point's mid-vernier power must be lower than entry 9's.
            Assert.True(midV[59] < midV[9]);
            for (int i = 0; i < 60; i++)
            {
                Assert.InRange(bench.Array("RF: ATTEN 0DB")[i], -0.001, 0.001);
                Assert.InRange(bench.Array("RF: ATTEN 5DB")[i], 0.3, 0.63);
                // MIDV DIGITAL sits 768 counts (about 0.96 dB) below MIDV ANALOG.
                Assert.InRange(bench.Array("RF: ALC DIGITAL MIDV DELTA")[i], -0.99, -0.95);
            }
            Assert.Equal(60, bench.Array("RF: ALC DIGITAL MIDV DELTA").Count);
            Assert.Equal(selection, bench.Array("RF: ALC SELECTION"));
            // Every ATTEN BYPASS entry must be zeroed.
            Assert.All(bench.Array("RF: ATTEN BYPASS"), v => Assert.Equal(0, v));
            Assert.Equal(4500, bench.Sim.Dut.StoredCalArrays["RF: RF BANDCROSS"][2]);
        }

        [Fact]
        public void LowBandAbsolutePower421FindsTheMidVernierRefDac()
        {
            Bench bench = new Bench("N5183B", "A.01.05");
            // A 2 dB high bench moves the level the seed gives to about 3.1 dBm, the reference the
            // range below is built around.
            bench.Sim.LevelOffset_dB = 2;
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(421));

            List<double> refDac = bench.Array("MW: ALC REF DAC MIDV ANALOG");
            List<double> target = bench.Array("MW: ALC REF DAC MIDV POWER");
            for (int i = 0; i < 4; i++)
            {
                // The seed gives about 1.1 dBm at the sensor, 3.1 dBm with the bench 2 dB high;
                // 800 to 900 counts a dB.
                Assert.InRange(refDac[i], 32768 + (target[i] - 3.1) * 750, 32768 + (target[i] - 3.1) * 950);
                Assert.InRange(bench.Array("MW: ATTEN 5DB")[i], 0.02, 0.2);
            }
            // Entry 4 is past the points this pass calibrates, so it keeps 32768 and its 5 dB
            // attenuator entry stays 0.
            Assert.Equal(32768, refDac[4]);
            Assert.Equal(0, bench.Array("MW: ATTEN 5DB")[4]);
        }

        /// <summary>
        /// Cases: a 50 dB level offset, then a table cut to a given size; attenPasses is how many
        /// attenuator step lines must be logged before the pass fails.
        /// </summary>
        [Theory]
        [InlineData("N5183B", 421, 50, null, 0, "MW: ALC REF DAC MIDV ANALOG", "FillRefPathNomVPowerArray  -> Failed", 0)]
        // A table shorter than the chain index throws at the points past its end.
        [InlineData("N5183B", 421, 0, "MW: ALC REF DAC MIDV POWER", 2, "MW: ALC REF DAC MIDV ANALOG", "FillRefPathNomVPowerArray  -> Failed", 0)]
        [InlineData("N5182B", 121, 0, "RF: ALC REF DAC MIDV ANALOG", 30, "RF: ALC REF DAC MIDV POWER", "FillRefPathNomVPowerArray  -> Failed", 0)]
        [InlineData("N5182B", 121, 0, "RF: ALC REF DAC MIDV DIGITAL", 30, "RF: ALC DIGITAL MIDV DELTA", "FillRefDacMIDVDigitalPowerArray : MIDV Power Digital -> Failed", 2)]
        public void FailedPassStopsTheRun(string model, int id, double offset, string shortened, int size, string kept, string message, int attenPasses)
        {
            Bench bench = new Bench(model, "A.01.05");
            bench.Sim.Dut.Options.Add("651");
            bench.Sim.LevelOffset_dB = offset;
            if (shortened != null)
                bench.Sim.Dut.CalArrays[shortened] = bench.Array(shortened).GetRange(0, size);
            List<double> before = new List<double>(bench.Array(kept));
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(id));
            Assert.Equal(1, bench.Count(message));
            Assert.Equal(attenPasses, bench.Count("Atten Step(dB)"));
            // The kept array is compared with a copy taken before the run, so the failed pass must
            // not have changed it.
            Assert.Equal(before, bench.Array(kept));
        }

        [Fact]
        public void AlcEvalTablesLandInTheWorkingDirectory()
        {
            Bench bench = new Bench();
            bench.Start();
            // 1000 to 2000 MHz in 1000 MHz steps gives two frequencies, eval DACs 2000 and 2400
            // give two columns, and ref DAC 30000 to 50000 in 2000 steps gives 11 rows.
            string settings = "RunName,Eve\nStartFreqMhz,1000\nStopFreqMhz,2000\nFreqStepMhz,1000\nEvalDacStart,2000\n"
                + "EvalDacStop,2400\nEvalDacStep,400\nRefDacStart,30000\nRefDacStop,50000\nRefDacStep,2000\n";
            File.WriteAllText(Path.Combine(bench.WorkDir, "Op901Serial.csv"), settings);
            File.WriteAllText(Path.Combine(bench.WorkDir, "Op902Serial.csv"), settings);
            bench.Run(901);
            // 901 reads the ALC loop integrator: each power sits on the row of the ref dac it was
            // taken at (its slope file holds the same readings from one step in), up to the last
            // step, rising along the ref dac and by 80 mV a dB of the bench's level error.
            string power = Path.Combine(bench.WorkDir, "EveRawDataBULKR1000MHz.csv");
            string[] powerRows = File.ReadAllLines(power);
            string[] slopeRows = File.ReadAllLines(Path.Combine(bench.WorkDir, "EveSlopeBULKR1000MHz.csv"));
            // 11 data rows plus a header make 12 lines.
            Assert.Equal(12, powerRows.Length);
            Assert.StartsWith("30000,", powerRows[1]);
            // The slope file's data rows equal the power file's from its second data row on, one
            // ref DAC step later.
            Assert.Equal(powerRows.Skip(2), slopeRows.Skip(1));
            Assert.StartsWith("50000,", slopeRows[slopeRows.Length - 1]);
            double[][] cells = powerRows.Skip(1).Select(r => r.Split(',').Skip(1).Select(double.Parse).ToArray()).ToArray();
            // Power must rise by more than 1 along the ref DAC sweep, from the 30000 row to the
            // 50000 row.
            Assert.True(cells[10][0] > cells[0][0] + 1);
            // The offset is set back to 0 right after this run, so 902 sees no level error.
            bench.Sim.LevelOffset_dB = 3;
            bench.Run(901);
            bench.Sim.LevelOffset_dB = 0;
            double[][] offset = File.ReadAllLines(power).Skip(1).Select(r => r.Split(',').Skip(1).Select(double.Parse).ToArray()).ToArray();
            for (int i = 0; i < 11; i++)
                Assert.Equal(cells[i][1] + 0.24, offset[i][1], 6);
            bench.Run(902);

            foreach (string kind in new string[] { "Slope", "RawData" })
                foreach (string freq in new string[] { "1000", "2000" })
                    Assert.True(File.Exists(Path.Combine(bench.WorkDir, "Eve" + kind + "BULKR" + freq + "MHz.csv")));
            // 902 overwrote 901's tables: its slope is counts per dB, about 800 below bulk-R's
            // region and moved by bulk-R above it.
            string[] rows = File.ReadAllLines(Path.Combine(bench.WorkDir, "EveSlopeBULKR1000MHz.csv"));
            // 902 overwrites the slope file, whose header names the ref DAC column and one column
            // per eval DAC.
            Assert.Equal("RefDac,BULKR=2000,BULKR=2400", rows[0]);
            double[] low = rows[2].Split(',').Skip(1).Select(double.Parse).ToArray();
            double[] high = rows[rows.Length - 1].Split(',').Skip(1).Select(double.Parse).ToArray();
            // The second data row is below bulk-R's region, so both columns read the same slope
            // between 780 and 800.
            Assert.InRange(low[0], 780, 800);
            Assert.Equal(low[0], low[1], 6);
            // In the last row the higher eval DAC's slope must be more than 10 lower.
            Assert.True(high[1] < high[0] - 10);
        }
    }
}
