// Simulated instrument: the DUT's power and frequency commands as the power sensor operations
// send them (see SimDut.cs).
using System.Globalization;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        /// <summary>The programmed level, preset -135 dBm as OutputLevel_dBm has it; null for other queries.</summary>
        private string PowerQuery(string key, string argument)
        {
            return key == "POW" ? SettingValue("POW", -135).ToString("R", CultureInfo.InvariantCulture) : null;
        }

        /// <summary>FREQ:CW is the long form of FREQ; false for other commands.</summary>
        private bool PowerCommand(string key, string argument)
        {
            if (key != "FREQ:CW")
                return false;
            Settings["FREQ"] = argument.Trim();
            return true;
        }
    }
}
