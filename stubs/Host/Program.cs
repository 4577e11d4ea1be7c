// Stand-in for the host test executive: creates the module, lists the operations it offers for
// the simulated DUT, or runs the chosen ones, printing the log.
//   list [bench options]
//   run ID [ID ...] [bench options]
// Bench options: --model M --fw REV --options A,B --hwid BOARD=ID --ofrev BOARD=REV
//   --level-offset DB ... (README.md lists them all)
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.TMFramework.ComponentModel;
using Agilent.CalTest.ModuleCommon;
using Stubs.Bench;
using Stubs.Host;

static class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0 || (args[0] != "list" && args[0] != "run"))
        {
            Console.Error.WriteLine("usage: list|run [ID ...] [bench options: see README.md]");
            return 2;
        }
        SimBench bench = new SimBench();
        Dictionary<string, string> flags = new Dictionary<string, string>();
        string workdir = Directory.GetCurrentDirectory();
        List<int> ids = new List<int>();
        for (int i = 1; i < args.Length; i++)
        {
            string value = i + 1 < args.Length ? args[i + 1] : "";
            switch (args[i])
            {
                case "--model": bench.Dut.Model = value; i++; break;
                case "--fw": bench.Dut.FwRev = value; i++; break;
                case "--options": bench.Dut.Options.AddRange(value.Split(',')); i++; break;
                case "--hwid": bench.Dut.Hwids[value.Split('=')[0]] = value.Split('=')[1]; i++; break;
                case "--ofrev": bench.Dut.OfRevs[value.Split('=')[0]] = value.Split('=')[1]; i++; break;
                // A, B and C also give the UPC board the HWID the master list gives that type, unless
                // --hwid UPC= gives one (before or after).
                case "--upc": bench.Dut.UpcType = value; if ((value == "A" || value == "B" || value == "C") && !bench.Dut.Hwids.ContainsKey("UPC")) bench.Dut.Hwids["UPC"] = value == "A" ? "2" : value == "B" ? "3" : "4"; i++; break;
                case "--level-offset": bench.LevelOffset_dB = double.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--tune-slope": bench.Dut.TuneSlope = double.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--off": bench.Dut.Off.Add(value); i++; break;
                case "--user-flatness": foreach (string f in value.Split(',')) bench.Dut.UserFlatness.Add(new KeyValuePair<double, double>(double.Parse(f, CultureInfo.InvariantCulture) * 1e6, 0)); i++; break;
                case "--scpi": bench.Dut.Write(value); i++; break;
                case "--iq-channel-loss": bench.Dut.IqChannelLoss_dB = double.Parse(value, CultureInfo.InvariantCulture); i++; break;
                case "--without": bench.Instruments.Remove(value); i++; break;
                case "--cal-size": string array = value.Substring(0, value.LastIndexOf('=')); bench.Dut.CalArrays[array] = bench.Dut.CalArray(array).GetRange(0, int.Parse(value.Substring(array.Length + 1), CultureInfo.InvariantCulture)); i++; break;
                case "--flag": flags[value.Substring(0, value.IndexOf('='))] = value.Substring(value.IndexOf('=') + 1); i++; break;
                case "--workdir": workdir = value; i++; break;
                case "--verbosity": LoggingUtils.Threshold = (LogVerbosityEnum)Enum.Parse(typeof(LogVerbosityEnum), value, true); i++; break;
                default: ids.Add(int.Parse(args[i], CultureInfo.InvariantCulture)); break;
            }
        }

        MxgCalibrationModule module = new MxgCalibrationModule();
        HostSession session = new HostSession(module, bench, workdir, flags, Console.In, Console.Out);
        if (args[0] == "list")
        {
            foreach (Tuple<int, string, string> op in session.ListOperations())
                Console.WriteLine(string.Format("{0,4}  {1,-28} {2}", op.Item1, op.Item2, op.Item3));
            return 0;
        }
        bool allPassed = true;
        foreach (int id in ids)
        {
            TmrMeasurementModule measurement;
            allPassed &= session.Run(id, out measurement) == PrimaryOutcome.Pass;
        }
        module.Dispose();
        return allPassed ? 0 : 1;
    }
}
