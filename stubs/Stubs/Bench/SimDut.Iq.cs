// Simulated instrument: the DUT's I/Q modulator (see SimDut.cs). Its analog bus nodes follow the
// I/Q latches by simple relations: the baseband ADCs see the ARB data through the gain DACs plus
// the offset DACs and the external input; the ALC loop integrator sees the RF envelope power of the
// modulator, whose offsets, quadrature and gain imbalance vary with frequency, against the level
// the ALC held when it was opened or the RF switched, while RF: ALC_OPEN_LOOP_H holds it for that
// work; the external outputs carry the baseband with their common-mode and offset DACs.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        /// <summary>Cal type kept by the DUT across presets (CAL:IQ:TYPE).</summary>
        public string IqCalType = "FULL";
        /// <summary>DIAG:BBG:CAL:GAIN values by name (RATIO, I, Q, RMSG).</summary>
        public readonly Dictionary<string, double> BbgGain = new Dictionary<string, double>
        {
            { "RATIO", 0.0 }, { "I", 0.85 }, { "Q", 0.85 }, { "RMSG", 0.5 }
        };

        private double IqLatch(string name)
        {
            return ReadLatch("BB: " + name);
        }

        // Gain of a 10-bit gain DAC at a code, with a small nonlinearity of its own per channel.
        private static double GainDac(double code, bool q)
        {
            return (code + 384.0) / 1407.0 * (1 + (q ? 0.006 * Math.Cos(code / 131.0) : 0.008 * Math.Sin(code / 97.0)));
        }

        // Normalised baseband I or Q: ARB data through the gain DAC, plus the offset DACs.
        private double Baseband(bool q)
        {
            string c = q ? "Q" : "I";
            double data = IqLatch("IQ_ARB_MOD_DISABLE") == 0 ? IqLatch("ARB_" + c + "_DATA") / 32767.0 : 0.0;
            double main = IqLatch("IQ_" + c + "_OFFSET_DAC") * (IqLatch("IQ_" + c + "_OFFSET_POLARITY") != 0 ? -1 : 1);
            return data * GainDac(IqLatch("IQ_" + c + "_GAIN_DAC"), q) + (IqLatch("SPIT_" + c + "_OFFSET_DAC") - 32768) / 32768.0
                + main * 1e-4 + (q ? -0.004 : 0.003);
        }

        // Voltage the external I/Q input puts on the baseband ADC: its cal DAC stimulus and offset
        // through the step attenuator, plus the fine adjust DAC.
        private double ExternalInput(bool q)
        {
            string c = q ? "Q" : "I";
            if (IqLatch("IQ_EXT_IN_MOD_DISABLE") != 0)
                return 0.0;
            double stimulus = (IqLatch("IQ_EXT_IN_IQ_CAL_DAC") - 8192) * 1e-4 + (q ? -0.002 : 0.0015);
            return stimulus * (IqLatch("IQ_EXT_IN_STEP_ATTEN_" + c) + 1) / 8.0 + (IqLatch("IQ_EXT_IN_" + c + "_FINE_ADJ_DAC") - 8192) * 2e-5;
        }

        private double AdcInt(bool q)
        {
            return 0.7 * Baseband(q) + ExternalInput(q);
        }

        // RF envelope power of the modulator at the DUT's frequency: offsets, quadrature error and
        // gain imbalance (less the DIAG:BBG:CAL:GAIN RATIO correction) depend on frequency.
        private double ModulatorPower()
        {
            double f = Frequency_MHz;
            double i = AdcInt(false) / 0.7 + 0.012 + 0.006 * Math.Sin(f / 900.0);
            double q = AdcInt(true) / 0.7 - 0.009 + 0.005 * Math.Cos(f / 1300.0);
            double phi = (IqLatch("QUAD_DAC") - 32768) * (0.1 / 32768) - (0.02 + 0.01 * Math.Sin(f / 2000.0));
            double imbalance = BbgGain["RATIO"] + 0.015 + 0.01 * Math.Sin(f / 1500.0);
            double iOut = (1 + imbalance) * i;
            double qOut = (1 - imbalance) * (q + phi * i);
            return iOut * iOut + qOut * qOut;
        }

        // External output (BB: ADC_EXT_x): the baseband, or in the EXT correction mode its full-scale
        // magnitude on both channels, at the channel's gain; the offset DAC in opposite senses on
        // the two lines of a pair; the common-mode level a tenth as large in fine mode.
        private double ExternalOutput(bool q, bool bar)
        {
            string c = q ? "Q" : "I";
            double signal = Setting("DM:CORR:OPT") == "EXT"
                ? Math.Sqrt(Math.Pow(IqLatch("ARB_I_DATA") / 32767.0, 2) + Math.Pow(IqLatch("ARB_Q_DATA") / 32767.0, 2))
                : IqLatch("ARB_" + c + "_DATA") / 32767.0 * GainDac(IqLatch("IQ_" + c + "_GAIN_DAC"), q);
            signal *= q ? BbgGain["Q"] * 1.03 : BbgGain["I"];
            double offset = -1.2e-4 * IqLatch("IQ_" + c + "_OFFSET_DAC") * (IqLatch("IQ_" + c + "_OFFSET_POLARITY") != 0 ? -1 : 1);
            double cm = ((IqLatch("IQ_EXT_" + c + "_CM_DAC") - 32768) / 6800.0 + (q ? -0.03 : 0.04)) / (IqLatch("IQ_CM_DAC_FINE_ENABLE") != 0 ? 10 : 1);
            if (!bar)
                return signal + offset + cm;
            double barDac = q ? IqLatch("IQ_EXT_Q_BAR_CM_DAC") : IqLatch("IQ_EXT_IN_IQ_CAL_DAC");
            return -signal - offset + cm - (barDac - 8192) / 850.0 + (q ? 0.05 : -0.02);
        }

        /// <summary>
        /// Voltage of an I/Q analog bus node, as it is (the I/Q callers pass 0 and 0.1 as the last
        /// two ReadAbus arguments, which as a scale and offset would make every reading 0.1 V);
        /// null for a node of another area, and for the loop integrator unless the ALC is held.
        /// </summary>
        private double? IqAbus(string node)
        {
            switch (node)
            {
                case "BB: ADC_INT_I": return AdcInt(false);
                case "BB: ADC_INT_Q": return AdcInt(true);
                case "BB: ADC_EXT_I": return ExternalOutput(false, false);
                case "BB: ADC_EXT_Q": return ExternalOutput(true, false);
                case "BB: ADC_EXT_I_BAR": return ExternalOutput(false, true);
                case "BB: ADC_EXT_Q_BAR": return ExternalOutput(true, true);
                case "BB: ACOM_IQ": return 0.5 + 0.1 * Math.Sqrt(ModulatorPower());
                case "RF: ALC_LOOP_INT": return ReadLatch("RF: ALC_OPEN_LOOP_H") != 0 ? AlcDetector() - mAlcHeld : (double?)null;
            }
            return null;
        }

        private double mAlcHeld;

        // ALC detector against the mod offset DAC, whose best setting varies with frequency.
        private double AlcDetector()
        {
            double alcOptimum = 2048 + 150 * Math.Sin(Frequency_MHz / 1700.0);
            return 0.004 * (ReadLatch("RF: ALC_MOD_OFFSET_DAC") - alcOptimum) + 4 * ModulatorPower();
        }

        /// <summary>
        /// The ALC loop holds the level it has when it is opened or the RF is switched; the loop
        /// integrator then reads the detector's departure from it.
        /// </summary>
        private void IqLatchWritten(string name)
        {
            if (name == "RF: ALC_OPEN_LOOP_H")
                mAlcHeld = AlcDetector();
        }

        /// <summary>I/Q cal queries: the cal type, range and path, and the baseband gains.</summary>
        private string IqQuery(string key, string argument)
        {
            switch (key)
            {
                case "CAL:IQ:TYPE": return IqCalType;
                case "CAL:IQ:STAR": return Setting("CAL:IQ:STAR") ?? (MinFrequency_MHz * 1e6).ToString("R", Inv);
                case "CAL:IQ:STOP": return Setting("CAL:IQ:STOP") ?? (MaxFrequency_MHz * 1e6).ToString("R", Inv);
                case "DM:CORR:OPT": return Setting("DM:CORR:OPT") ?? "RFO";
                case "DM:SOUR": return Setting("DM:SOUR") ?? "INT";
                case "RAD:CURR:TYPE": return Setting("RAD:CURR:TYPE") ?? "*NONE*";
                case "DIAG:BBG:CAL:GAIN":
                    double value;
                    return BbgGain.TryGetValue(argument.Trim().ToUpperInvariant(), out value) ? value.ToString("R", Inv) : "0";
            }
            return null;
        }

        /// <summary>I/Q cal commands: the cal type, DIAG:BBG:CAL:GAIN &lt;name&gt;,&lt;value&gt;, the RF switch (the ALC holds).</summary>
        private bool IqCommand(string key, string argument)
        {
            switch (key)
            {
                case "CAL:IQ:TYPE":
                    IqCalType = argument.Trim().ToUpperInvariant();
                    return true;
                case "OUTP":
                    Settings[key] = NormaliseValue(argument);
                    mAlcHeld = AlcDetector();
                    return true;
                case "DIAG:BBG:CAL:GAIN":
                    string[] f = argument.Split(',');
                    BbgGain[f[0].Trim().ToUpperInvariant()] = double.Parse(f[1].Trim(' ', '\r', '\n'), NumberStyles.Float, Inv);
                    return true;
            }
            return false;
        }
    }
}
