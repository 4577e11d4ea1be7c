// Simulated instrument: the DUT's AM path, op-amp band and step attenuator, by simple relations
// (see SimDut.cs). With AM on, the level follows the ALC reference DAC (post ALC gain offset) and
// the AM latches (input gain DAC, cal scale, pre ALC gain offset trimmed by the cal offset); in
// the op-amp band it follows RF: OAB_SCALE and the attenuator latch.
using System;
using System.Collections.Generic;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        /// <summary>ALC reference DAC value the firmware sets for the programmed level.</summary>
        public const long AlcRefDacNominal = 32768;

        // Attenuator latch codes of 0, 5, 10 ... dB: RF models, then microwave models.
        private static readonly int[] RfAttenCodes = { 255, 253, 125, 249, 121, 185, 57, 233, 105, 169, 41, 217, 89, 153, 25, 201, 73, 137, 9, 209, 81, 145, 17, 193, 65, 129, 1 };
        private static readonly int[] MwAttenCodes = { 0, 1, 2, 3, 8, 9, 10, 11, 16, 17, 18, 19, 24, 25, 26, 27, 20, 21, 22, 23, 28, 29, 30, 31 };

        private string AlcRefDacLatch
        {
            get { return IsuWave ? "MW: ALC_LVL_DAC" : "RF: ALC_REF_DAC"; }
        }

        private string AttenLatch
        {
            get { return IsuWave ? "MW: ATTEN" : "RF: ATTEN"; }
        }

        /// <summary>
        /// The firmware's part: an AM command sets the ALC reference DAC back to its nominal value,
        /// POW:ATT sets the attenuator latch. The setting itself is kept as usual (false).
        /// </summary>
        private bool AmCommand(string key, string argument)
        {
            if (key == "AM" || key.StartsWith("AM:"))
                Latches[AlcRefDacLatch] = AlcRefDacNominal;
            else if (key == "POW:ATT")
            {
                int[] codes = IsuWave ? MwAttenCodes : RfAttenCodes;
                int step = (int)Math.Round(double.Parse(argument, Inv) / 5);
                Latches[AttenLatch] = codes[Math.Max(0, Math.Min(step, codes.Length - 1))];
            }
            return false;
        }

        /// <summary>
        /// Level change in dB: in the op-amp band while RF: OAB_SCALE drives it, the op-amp level
        /// less the attenuator instead of POW; with AM on, the AM path's offsets and drive; else 0.
        /// </summary>
        private double AmLevel_dB()
        {
            double f = Frequency_MHz;
            long oab = ReadLatch("RF: OAB_SCALE");
            List<double> bandcross;
            if (oab != 0 && CalArrays.TryGetValue("RF: RF BANDCROSS", out bandcross) && f * 1000 <= bandcross[2])
            {
                // Peak volts into 50 ohm: 2 V at full scale (32768), falling slowly with frequency.
                double volts = 2.0 * oab / 32768 * (1 - 0.004 * f);
                return 10 * Math.Log10(volts * volts / 100 * 1000) - AttenLoss_dB() - SettingValue("POW", -135);
            }
            if (Setting("AM") != "1")
                return 0;
            bool exp = (Setting("AM:TYPE") ?? "").StartsWith("EXP");
            // Post ALC gain offset (in reference DAC counts), taken out by the reference DAC.
            double post_dB = 0.001 * (ReadLatch(AlcRefDacLatch) - AlcRefDacNominal + (exp ? 95 : 120) + 0.004 * f);
            // Path 1 select 4 is the DDS0 DC level; the AM sources (internal tone, open external
            // input) average to 0. Cal scale and cal offset are 16-bit signed, full scale 32768.
            double dc = ReadLatch("RF: AM1_PATH_SEL") == 4 ? Math.Cos(2 * Math.PI * ReadLatch("RF: DDS0_PHASE") / 65536) : 0;
            double drive = ReadLatch("RF: ALC_AM_INPUT_GAIN_DAC") / 4096.0
                * (dc * Signed16("RF: AM_CAL_SCALE") + PreAlcOffset(exp, f) + Signed16("RF: AM_CAL_OFFSET")) / 32768;
            if (exp)
                return post_dB + (20 - 0.6 * f / 1000) * drive;
            return post_dB + 20 * Math.Log10(Math.Max(1 + (1.25 - 0.04 * f / 1000) * drive, 1e-4));
        }

        /// <summary>Pre ALC gain offset of the AM path, in cal offset counts.</summary>
        private static double PreAlcOffset(bool exp, double frequency_MHz)
        {
            return (exp ? 190 : 150) + 0.01 * frequency_MHz;
        }

        /// <summary>Loss of the attenuator state in the latch: 5 dB a step plus its error (flat above 200 MHz).</summary>
        private double AttenLoss_dB()
        {
            int step = Array.IndexOf(IsuWave ? MwAttenCodes : RfAttenCodes, (int)ReadLatch(AttenLatch));
            return step <= 0 ? 0 : step * (5.02 + 0.003 * Math.Min(Frequency_MHz, 200));
        }

        /// <summary>ABUS "RF: OPAMP_BAND": DC offset of the op-amp band, trimmed by the cal offset.</summary>
        private double OpAmpBandAbus_V()
        {
            return 1e-4 * (PreAlcOffset(false, Frequency_MHz) + Signed16("RF: AM_CAL_OFFSET"));
        }

        private double Signed16(string latch)
        {
            long value = ReadLatch(latch) & 0xFFFF;
            return value >= 32768 ? value - 65536 : value;
        }
    }
}
