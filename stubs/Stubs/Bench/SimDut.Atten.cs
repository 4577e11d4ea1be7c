// Simulated instrument: the DUT's step attenuator and level tracking as the sensor and analyzer
// see them (see SimDut.cs). The attenuator's real loss per step against nominal is in SimDut.Am.cs
// and the ALC's level at its reference DAC in SimDut.Alc.cs; this part can set either off on the
// bench, as an operation that drives the reference DAC sees it: an attenuator that never leaves
// its 0 dB state, and an ALC that holds its nominal level whatever its reference DAC.
using System.Collections.Generic;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        /// <summary>Parts set off on the bench: "atten" (the step attenuator) and "tracking" (the ALC's level tracking).</summary>
        public readonly HashSet<string> Off = new HashSet<string>();

        /// <summary>The change those parts being off make to the level an operation's ALC reference DAC sets; 0 when nothing is off.</summary>
        private double AttenLevel_dB()
        {
            double level = 0;
            if (!mAlcRefDacDriven || Setting("AM") == "1")
                return level;
            if (Off.Contains("atten"))
                level += AttenLoss_dB();
            if (Off.Contains("tracking"))
                level += AlcLevel_dBm(AlcRefDacNominal) - AlcLevel_dBm(ReadLatch(AlcRefDacLatch));
            return level;
        }
    }
}
