// Simulated instrument: the DUT's level control (ALC), by simple relations (see SimDut.cs).
// The firmware owns the ALC reference DAC: after a POW, FREQ or AM command the output is the
// programmed POW. Once an operation writes the reference DAC latch itself, the output follows
// it at about 800 counts per dB; the detector offset, bulk-R and (microwave) log breakpoint DACs
// bend the low, high and upper-middle parts of that curve, each exactly straight at a
// frequency-dependent setting. The step attenuator (SimDut.Am.cs) then takes its loss. With AM
// on, the AM path's relation (SimDut.Am.cs) owns the reference DAC instead.
using System;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        /// <summary>True while the reference DAC latch is driven by an operation (WriteLatch).</summary>
        private bool mAlcRefDacDriven;

        /// <summary>A new level, frequency or AM setting hands the reference DAC back to the firmware.</summary>
        private bool AlcCommand(string key)
        {
            if (key == "POW" || key == "FREQ" || key == "AM" || key.StartsWith("AM:"))
                mAlcRefDacDriven = false;
            return false;
        }

        /// <summary>
        /// Level (dBm) the ALC holds at reference DAC x: 1 - 0.5 dB/GHz at mid scale, then k dB
        /// per count, the slope scaled by exp(a DAC's distance from its best setting) below b1
        /// (detector offset), between b2 and b3 (log breakpoint) and above b3 (bulk-R).
        /// </summary>
        public double AlcLevel_dBm(double x)
        {
            double f = Frequency_MHz / 1000;
            double k = (1 + 0.005 * f) / 800;
            double b1 = 19000, b2 = 38000, b3 = 38000, low, high, bkpt = 0;
            if (IsuWave)
            {
                b1 = f < 2 ? 20000 : 25000;
                b2 = f < 2 ? 30000 : 36000;
                b3 = f < 2 ? 40000 : 43000;
                low = -0.0008 * (ReadLatch("MW: DET_OFFSET_DAC") - (2600 - 10 * f));
                high = -0.00048 * (ReadLatch("MW: ALC_BULK_R_DAC") - (1800 + 20 * f));
                bkpt = 0.00024 * (ReadLatch("MW: LOG_BREAKPT_DAC") - (2000 + 30 * f));
            }
            else
            {
                low = -0.008 * (ReadLatch("RF: ALC_DETECTOR_OFFSET_DAC") - (1900 + 20 * f));
                high = 0.00024 * (ReadLatch("RF: ALC_BULK_R_DAC") - (2200 - 15 * f));
            }
            return 1 - 0.5 * f + k * (x - AlcRefDacNominal - (Math.Exp(low) - 1) * Math.Max(0, b1 - x)
                + (Math.Exp(bkpt) - 1) * (Math.Min(Math.Max(x, b2), b3) - b2) + (Math.Exp(high) - 1) * Math.Max(0, x - b3));
        }

        /// <summary>The ALC's change of the output from the programmed POW; 0 while the firmware owns it.</summary>
        private double AlcLevel_dB()
        {
            if (!mAlcRefDacDriven || Setting("AM") == "1")
                return 0;
            return AlcLevel_dBm(ReadLatch(AlcRefDacLatch)) - AttenLoss_dB() - SettingValue("POW", -135);
        }

        /// <summary>Error of the output level (dB), as the instruments and the ALC's detector see it.</summary>
        public double LevelError_dB;

        /// <summary>
        /// The ALC's analog bus nodes (volts), from the level at the ALC (before the attenuator,
        /// with the level error): the loop integrator, 1 V + 80 mV/dB, the detector, -10 mV per
        /// mW, and the modulator's drive, 0.5 V + 40 mV/dB, and current, 1 V at 10 dBm in step
        /// with the RF amplitude. Null for others.
        /// </summary>
        private double? AlcAbus(string node)
        {
            double level = OutputLevel_dBm + LevelError_dB + AttenLoss_dB();
            switch (node)
            {
                case "RF: ALC_LOOP_INT":
                case "MW: INT_OUT":
                    return 1.0 + 0.08 * level;
                case "RF: ALC_DET":
                case "MW: DET_LVL":
                    return -0.01 * Math.Pow(10, level / 10);
                case "RF: ALC_MOD_DRIVE":
                    return 0.5 + 0.04 * level;
                case "RF: ALC_MOD_I":
                    return Math.Pow(10, (level - 10) / 20);
            }
            return null;
        }
    }
}
