// Simulated instrument: the DUT's reference and synthesizer loops (tune voltages on the analog
// bus, the reference source, the FracN lock and the 0.75x sub-harmonic), computed from its state
// by simple relations (see SimDut.cs).
using System;
using System.Globalization;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        /// <summary>Reference VCO tuning sensitivity, Hz per volt of tune.</summary>
        public double RefVcoKv_HzPerV = 200;
        /// <summary>FracN VCO tuning sensitivity, Hz per volt of tune.</summary>
        public double FracnKv_HzPerV = 80e6;
        /// <summary>Factor on the slope of every tune voltage (1 = a normal bench); the Kv seen is Kv / factor.</summary>
        public double TuneSlope = 1;
        /// <summary>An external 10 MHz reference is connected to the DUT.</summary>
        public bool ExternalReference = true;
        /// <summary>The FracN VCO runs at 16 times the synth frequency (DIAG:SYNT:FREQ) above this, in Hz.</summary>
        public double FracnBase_Hz = 2.95e9;
        public double FracnMin_Hz = 500e6;
        public double FracnMax_Hz = 1100e6;
        /// <summary>The FracN tune voltage reaches the analog bus divided by this.</summary>
        public double FracnAbusDivider = 20;
        /// <summary>0.75x sub-harmonic of the lower synth band: level at 3600 MHz and rise per MHz.</summary>
        public double SubHarmonicAt3600_dBc = -100;
        public double SubHarmonicSlope_dBPerMHz = 0.2;

        /// <summary>Frequency of the FracN VCO, in Hz.</summary>
        public double FracnFrequency_Hz
        {
            get { return 16 * (SettingValue("DIAG:SYNT:FREQ", FracnBase_Hz) - FracnBase_Hz); }
        }

        /// <summary>
        /// Sub-harmonic at 0.75 of the carrier, in dBc: below the crossover (RF: SYNTH BANDCROSS
        /// FREQ[12], kHz) the lower band makes it, rising with frequency; the upper band makes none.
        /// </summary>
        public double SubHarmonic_dBc
        {
            get
            {
                if (Frequency_MHz * 1e3 >= CalArray("RF: SYNTH BANDCROSS FREQ")[12])
                    return -200;
                return SubHarmonicAt3600_dBc + SubHarmonicSlope_dBPerMHz * (Frequency_MHz - 3600);
            }
        }

        /// <summary>
        /// Tune voltages of the reference VCO (locked to N.f times 2.5 MHz, 2 V at 100 MHz) and of
        /// the FracN VCO (1 V at 600 MHz); null for other nodes.
        /// </summary>
        private double? SynthAbus_V(string node)
        {
            switch (node)
            {
                case "RF: MUAT_TUNE_VOLT":
                    return 2 + (SettingValue("DIAG:REF:NF", 40) * 2.5e6 - 100e6) * TuneSlope / RefVcoKv_HzPerV;
                case "RF: FRACN_VCO_TUNE":
                    return (1 + (FracnFrequency_Hz - 600e6) * TuneSlope / FracnKv_HzPerV) / FracnAbusDivider;
            }
            return null;
        }

        /// <summary>Diagnostic queries: 3153 the FracN base frequency (kHz), 3101 the FracN frequency (Hz).</summary>
        private string SynthQuery(string key, string argument)
        {
            if (key != "DIAG:FMWR:TEST")
                return null;
            switch (argument.Split(',')[0].Trim())
            {
                case "3153":
                    return (FracnBase_Hz / 1e3).ToString("R", Inv);
                case "3101":
                    return FracnFrequency_Hz.ToString("R", Inv);
            }
            return null;
        }

        /// <summary>Auto reference source takes the external reference when one is connected; the FracN locks in its range.</summary>
        private bool SynthCommand(string key, string argument)
        {
            switch (key)
            {
                case "ROSC:SOUR:AUTO":
                    Settings[key] = NormaliseValue(argument);
                    Settings["ROSC:SOUR"] = Settings[key] == "1" && ExternalReference ? "EXT" : "INT";
                    return true;
                case "DIAG:SYNT:FREQ":
                    Settings[key] = NormaliseValue(argument);
                    Latches["RF: FRACN_LOCK_DETECT"] = FracnFrequency_Hz >= FracnMin_Hz && FracnFrequency_Hz <= FracnMax_Hz ? 1 : 0;
                    return true;
            }
            return false;
        }
    }
}
