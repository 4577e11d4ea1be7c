// Simulated instrument: the upconverter (UPC) on the DUT's RF output, its type set by the host
// program (A, B, C or Cint; none by default). Its cal arrays are the "UPCx:" ones in
// CalArrays.csv. Below 6 GHz the signal takes the bypass path (a loss rising with frequency),
// above it the upconversion path (a gain falling with frequency, less the attenuator step sent
// in its section latch: 1.02 dB a count in bits 0-6, 41.5 dB for bit 7). With its correction
// overrides off the UPC corrects itself and passes the programmed level on.
using System;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        public string UpcType;
        public string UpcSerialNumber = "MY51230042";
        public int UpcChannel = 1;
        private double mUpcHeldFrequency_MHz;

        /// <summary>The UPC's change of the output level, in dB.</summary>
        private double UpcLevel_dB()
        {
            if (UpcType == null)
                return 0;
            double f_GHz = Frequency_MHz / 1000;
            double band_MHz = Setting("FREQ:EXT:BAND:HOLD") == "1" ? mUpcHeldFrequency_MHz : Frequency_MHz;
            if (band_MHz > 6000)
            {
                long section = (long)SettingValue("FREQ:EXT:ATT:SECT", 0);
                return Setting("FREQ:EXT:ATT:OVER") != "1" ? 0 : 22 - 0.588 * (f_GHz - 5.8) - 1.02 * (section & 127) - ((section & 128) != 0 ? 41.5 : 0);
            }
            return Setting("FREQ:EXT:BYP:CORR:OVER") != "1" ? 0 : -(1 + 0.25 * f_GHz);
        }

        private string UpcQuery(string key, string argument)
        {
            if (UpcType == null)
                return null;
            switch (key)
            {
                case "FREQ:EXT:TYPE":
                    return UpcType == "A" ? "UC5120" : UpcType == "B" ? "N5182BX07" : "UPC-" + UpcType.ToUpperInvariant();
                case "FREQ:EXT:SN":
                    return UpcSerialNumber;
                case "FREQ:EXT:CHAN":
                    return UpcChannel.ToString(Inv);
            }
            return null;
        }

        private bool UpcCommand(string key, string argument)
        {
            switch (key)
            {
                case "FREQ:CW":
                case "POW":
                    // The CW frequency in Hz, and a level that may carry its unit ("-15 dBm").
                    Settings[key == "POW" ? "POW" : "FREQ"] = argument.Split(' ')[0];
                    return true;
                case "FREQ:EXT:BAND:HOLD":
                    mUpcHeldFrequency_MHz = Frequency_MHz;
                    return false;
                case "FREQ:EXT:SERV:CAL:FLUS":
                    Flush();
                    return true;
                case "FREQ:EXT:SERV:CAL:BACK":
                    Backup();
                    return true;
            }
            return false;
        }
    }
}
