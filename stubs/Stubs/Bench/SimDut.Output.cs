// Simulated instrument: the DUT's output and analog bus, computed from its state by simple
// relations (see SimDut.cs).
using System;
using System.Collections.Generic;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        /// <summary>Array name to row length, for the arrays the DUT holds as two dimensions.</summary>
        public readonly Dictionary<string, int> RowLengths = new Dictionary<string, int>();
        /// <summary>User flatness table: frequency (Hz) and correction (dB).</summary>
        public readonly List<KeyValuePair<double, double>> UserFlatness = new List<KeyValuePair<double, double>>();

        public double MaxFrequency_MHz
        {
            get { return IsuWave ? 20000 : Options.Contains("503") ? 3000 : 6000; }
        }

        public double MinFrequency_MHz
        {
            get { return 0.1; }
        }

        public bool RfOn
        {
            get { return Setting("OUTP") == "1"; }
        }

        public double Frequency_MHz
        {
            get { return SettingValue("FREQ", 1e9) / 1e6 + ArbOffset_MHz(); }
        }

        /// <summary>The level at the RF output, in dBm.</summary>
        public double OutputLevel_dBm
        {
            get { return SettingValue("POW", -135) + UpcLevel_dB() + AmLevel_dB() + FlatnessLevel_dB() + AlcLevel_dB() + AttenLevel_dB(); }
        }

        public bool Unleveled
        {
            get { return false; }
        }

        /// <summary>Voltage of an analog bus node (one case a node; others read 0 V), averaged, scaled and offset.</summary>
        public double ReadAbus(string node, int numAverages, double scale, double offset)
        {
            double? synth = SynthAbus_V(node); if (synth.HasValue) return synth.Value * scale + offset;
            double? a = FlatnessAbus(node); if (a.HasValue) return a.Value * scale + offset;
            double? iq = IqAbus(node); if (iq.HasValue) return iq.Value;
            double? alc = AlcAbus(node); if (alc.HasValue) return alc.Value * scale + offset;
            switch (node)
            {
                case "RF: OPAMP_BAND": return OpAmpBandAbus_V() * scale + offset;
            }
            return offset;
        }
    }
}
