// Simulated instruments: the power sensor (one per meter channel) and the spectrum analyzer of
// the simulated bench, measuring the DUT's output as the bench computes it from the DUT's state.
using System;

namespace Stubs.Bench
{
    public partial class SimBench
    {
        /// <summary>Power sensors on meter channels A and B.</summary>
        public readonly SimSensor[] Sensors = new SimSensor[] { new SimSensor(), new SimSensor() };
        public readonly SimAnalyzer Analyzer = new SimAnalyzer();

        /// <summary>Level at the DUT's RF output, in dBm, as seen at the given frequency.</summary>
        public double OutputPower_dBm(double frequency_MHz)
        {
            if (!Dut.RfOn || Math.Abs(frequency_MHz - Dut.Frequency_MHz) > Math.Max(0.5, Dut.Frequency_MHz * 1e-6))
                return -150;
            return Dut.OutputLevel_dBm + LevelOffset_dB;
        }
    }

    /// <summary>
    /// A thermal power sensor: it reads the DUT's level with a zero error (removed by zeroing with
    /// no RF applied) and a gain error (removed by calibrating on the meter's 0 dBm reference).
    /// </summary>
    public class SimSensor
    {
        public double ZeroError_W = 2e-9;
        public double GainError_dB = 0.08;
        public int Zeroings;
        public int Calibrations;

        public double Measure_dBm(double level_dBm)
        {
            double watts = Math.Pow(10, (level_dBm + GainError_dB) / 10) / 1000 + ZeroError_W;
            return 10 * Math.Log10(Math.Max(watts, 1e-18) * 1000);
        }

        /// <summary>Zeroing takes whatever the sensor sees as its new zero.</summary>
        public void Zero(double level_dBm)
        {
            Zeroings++;
            ZeroError_W = -Math.Pow(10, (level_dBm + GainError_dB) / 10) / 1000;
        }

        /// <summary>Calibrating on the 0 dBm reference removes the gain error.</summary>
        public void Calibrate()
        {
            Calibrations++;
            GainError_dB = 0;
        }
    }

    /// <summary>The analyzer's model; its settings are kept by its driver.</summary>
    public class SimAnalyzer
    {
        public string Model = "N9020A";
        public double NoiseFloor_dBm = -110;
        /// <summary>Operation status register: sweeping (0x08) and measuring (0x10).</summary>
        public int OperationStatus = 0x18;
    }
}
