// Simulated instrument: the DUT's internal I/Q channel as the I/Q channel flatness calibrations
// see it (see SimDut.cs). The ARB plays a waveform written into its memory; with a baseband
// offset the RF output sits at the carrier plus the offset. With the ALC held open, the level
// follows the ALC modulator offset DAC and the I/Q channel's response at the output frequency,
// corrected by the factory flatness table of the band the carrier is in and of the attenuator
// step the level needs; the ALC loop integrator reads how far that level is from the programmed
// one. The multitone table command is refused: the DUT accepts no setup key.
using System;
using System.Collections.Generic;
using System.Globalization;
using Agilent.Apa.MfgTools.MfgUtils;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        private const string AlcModOffsetDac = "RF: ALC_MOD_OFFSET_DAC";
        /// <summary>A fault of the I/Q channel: level it loses with the ALC held open, in dB.</summary>
        public double IqChannelLoss_dB;
        /// <summary>Waveform files in the ARB's memory.</summary>
        public readonly HashSet<string> Waveforms = new HashSet<string>();

        private bool ArbPlaying
        {
            get { return Setting("RAD:ARB") == "1" && Waveforms.Contains((Setting("RAD:ARB:WAV") ?? "").Trim('"', '\'')); }
        }

        private bool AlcHeldOpen
        {
            get { return ArbPlaying && Setting("POW:ALC") == "0"; }
        }

        /// <summary>Baseband offset of the playing waveform, in MHz.</summary>
        public double ArbOffset_MHz()
        {
            return ArbPlaying ? SettingValue("RAD:ARB:BAS:FREQ:OFFS:NLIM", 0) / 1e6 : 0;
        }

        /// <summary>
        /// The I/Q channel's own response (dB) at an output frequency, through the 0 dB or 5 dB
        /// attenuator step.
        /// </summary>
        public static double IqChannelResponse_dB(double frequency_MHz, string attenuatorStep)
        {
            double slope = attenuatorStep == "5DB" ? -0.4 : -0.3;
            return 0.4 * Math.Sin(2 * Math.PI * frequency_MHz / 900) + slope * frequency_MHz / 6000;
        }

        /// <summary>
        /// Level term of the open ALC (dB): 0 unless the ALC is held open on the ARB. The
        /// modulator offset DAC adds 0.01 dB per step from 2048; the 5 dB attenuator step is in use
        /// when the programmed level is more than 2.5 dB under the mid-vernier power.
        /// </summary>
        private double FlatnessLevel_dB()
        {
            if (!AlcHeldOpen)
                return 0;
            double carrier_kHz = SettingValue("FREQ", 1e9) / 1e3;
            double output_MHz = Frequency_MHz;
            string step = MiscUtils.getCalArrayElementUsingIndex(carrier_kHz, CalArray("RF: ALC REF DAC MIDV POWER"), CalArray("RF: RF CHAIN INDEX"), 0, true)
                - SettingValue("POW", -135) > 2.5 ? "5DB" : "0DB";
            double level = (ReadLatch(AlcModOffsetDac) - 2048) * 0.01 + IqChannelResponse_dB(output_MHz, step) - IqChannelLoss_dB;
            if (Setting("DM:INT:CHAN:CORR") != "1")
                return level;

            List<double> bands = CalArray("BB: RF FLATNESS BANDS FREQ KHZ");
            int band = bands.FindIndex(b => carrier_kHz < b);
            band = band < 0 ? bands.Count - 1 : band;
            List<double> index = CalArray("BB: RF FLATNESS INDEX " + band.ToString(Inv));
            List<double> table = CalArray("BB: RF FLATNESS " + step + " MAGNITUDE " + band.ToString(Inv));
            List<double> points = new List<double>();
            for (int i = 0; i < table.Count; i++)
                points.Add(index[0] + i * index[2]);
            return level + 20 * Math.Log10(MiscUtils.getCalArrayElementUsingIndex(output_MHz * 1e3, table, points, 0, true));
        }

        /// <summary>The ALC loop integrator while the ALC is held open on the ARB (1 V per dB); else null.</summary>
        private double? FlatnessAbus(string node)
        {
            if (node != "RF: ALC_LOOP_INT" || !AlcHeldOpen)
                return null;
            return FlatnessLevel_dB();
        }

        /// <summary>The user channel correction range, by default the flatness tables' range.</summary>
        private string FlatnessQuery(string key, string argument)
        {
            switch (key)
            {
                case "CAL:BBG:CHAN:STAR":
                    return Setting(key) ?? (CalArray("BB: RF FLATNESS INDEX 0")[0] * 1e3).ToString("R", Inv);
                case "CAL:BBG:CHAN:STOP":
                    return Setting(key) ?? (MaxFrequency_MHz * 1e6).ToString("R", Inv);
            }
            return null;
        }

        private bool FlatnessCommand(string key, string argument)
        {
            switch (key)
            {
                case "MEM:DATA":
                    // "name",#<digits><length><data>
                    int comma = argument.IndexOf(',');
                    string block = argument.Substring(comma + 1);
                    int digits = block.Length > 1 ? block[1] - '0' : 0;
                    int length;
                    if (comma < 0 || !block.StartsWith("#") || digits < 1 || block.Length < 2 + digits
                        || !int.TryParse(block.Substring(2, digits), NumberStyles.None, Inv, out length) || block.Length - 2 - digits != length)
                        PushError("-161,\"Invalid block data\"");
                    else
                        Waveforms.Add(argument.Substring(0, comma).Trim().Trim('"', '\''));
                    return true;
                case "MEM:DEL":
                    if (!Waveforms.Remove(argument.Trim().Trim('"', '\'')))
                        PushError("-256,\"File name not found\"");
                    return true;
                case "RAD:ARB:GPL:TTAB":
                    PushError("-221,\"Settings conflict; multitone setup key not accepted\"");
                    return true;
            }
            return false;
        }
    }
}
