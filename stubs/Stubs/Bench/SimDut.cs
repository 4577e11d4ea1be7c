// Simulated instrument: the DUT (an MXG signal generator) on the simulated bench. It keeps its
// SCPI settings, latches, cal arrays (seeded from CalArrays.csv beside this file) and error
// queues, and answers queries from that state. Not a model of the real instrument's firmware.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Stubs.Bench
{
    public partial class SimDut
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public string Model = "N5182B";
        public string FwRev = "B.01.20";
        public string SerialNumber = "MY00000001";
        public List<string> Options = new List<string>();
        public Dictionary<string, string> Hwids = new Dictionary<string, string>();
        public Dictionary<string, string> OfRevs = new Dictionary<string, string>();

        /// <summary>SCPI settings by normalised header ("FREQ", "POW", "OUTP" ...).</summary>
        public readonly Dictionary<string, string> Settings = new Dictionary<string, string>();
        public readonly Dictionary<string, long> Latches = new Dictionary<string, long>();
        /// <summary>Cal arrays as the DUT works with them (RAM).</summary>
        public readonly Dictionary<string, List<double>> CalArrays = new Dictionary<string, List<double>>();
        /// <summary>Cal arrays as kept in the DUT's non-volatile store (written by FlushCal).</summary>
        public readonly Dictionary<string, List<double>> StoredCalArrays = new Dictionary<string, List<double>>();
        public readonly Dictionary<string, List<double>> FactoryCalArrays = new Dictionary<string, List<double>>();
        public Dictionary<string, List<double>> BackupCalArrays;
        public int RefreshCount;
        public int FlushCount;
        public readonly List<string> ReportedErrors = new List<string>();

        private readonly Queue<string> mPrimaryErrors = new Queue<string>();
        private readonly Queue<string> mAlternateErrors = new Queue<string>();
        private bool mAlternateQueue;
        private string mReply = "";

        public SimDut()
        {
            LoadCalArrays(Path.Combine(AppContext.BaseDirectory, "Bench", "CalArrays.csv"));
        }

        public bool IsuWave
        {
            get { return Model.Contains("N5183") || Model.Contains("N5173"); }
        }

        public bool OnAlternateQueue
        {
            get { return mAlternateQueue; }
        }

        /// <summary>
        /// Reads "array,name,count,value[,step[,factory]]" lines (values value + i*step; the
        /// factory copy is all 'factory' when given, else the same), "list,name,v0,v1,..." lines
        /// and "latch,name,value" lines.
        /// </summary>
        public void LoadCalArrays(string path)
        {
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                string[] f = line.Split(',');
                if (f[0] == "latch")
                {
                    Latches[f[1]] = long.Parse(f[2], Inv);
                    continue;
                }
                List<double> array = new List<double>();
                if (f[0] == "list")
                    array.AddRange(f.Skip(2).Select(v => double.Parse(v, Inv)));
                double step = f.Length > 4 ? double.Parse(f[4], Inv) : 0;
                for (int i = 0; f[0] == "array" && i < int.Parse(f[2], Inv); i++)
                    array.Add(double.Parse(f[3], Inv) + i * step);
                CalArrays[f[1]] = array;
                StoredCalArrays[f[1]] = new List<double>(array);
                FactoryCalArrays[f[1]] = f[0] == "array" && f.Length > 5 ? Enumerable.Repeat(double.Parse(f[5], Inv), array.Count).ToList() : new List<double>(array);
            }
        }

        public void PushError(string error)
        {
            (mAlternateQueue ? mAlternateErrors : mPrimaryErrors).Enqueue(error);
        }

        public List<double> CalArray(string name)
        {
            List<double> array;
            if (!CalArrays.TryGetValue(name, out array))
                throw new InvalidOperationException("The DUT holds no cal array '" + name + "'");
            return array;
        }

        public long ReadLatch(string name)
        {
            long value;
            Latches.TryGetValue(name, out value);
            return value;
        }

        public void WriteLatch(string name, double value)
        {
            Latches[name] = (long)Math.Round(value);
            if (name == AlcRefDacLatch) mAlcRefDacDriven = true;
        }

        public string Read()
        {
            string reply = mReply;
            mReply = "";
            return reply;
        }

        /// <summary>Upper-case SCPI header in short form, without a leading colon, SOUR or STAT node.</summary>
        public static string Normalise(string header)
        {
            List<string> nodes = new List<string>();
            foreach (string node in header.Trim().TrimStart(':').ToUpperInvariant().Split(':'))
            {
                string n = node;
                string suffix = new string(n.Reverse().TakeWhile(char.IsDigit).Reverse().ToArray());
                n = n.Substring(0, n.Length - suffix.Length);
                if (n.Length > 4)
                    n = "AEIOU".IndexOf(n[3]) >= 0 ? n.Substring(0, 3) : n.Substring(0, 4);
                nodes.Add(n + suffix);
            }
            if (nodes.Count > 1 && nodes[0] == "SOUR")
                nodes.RemoveAt(0);
            if (nodes.Count > 1 && nodes[nodes.Count - 1] == "STAT")
                nodes.RemoveAt(nodes.Count - 1);
            return string.Join(":", nodes);
        }

        private static string NormaliseValue(string value)
        {
            string v = value.Trim();
            switch (v.ToUpperInvariant())
            {
                case "ON": return "1";
                case "OFF": return "0";
                default: return v;
            }
        }

        public string Setting(string header)
        {
            string value;
            return Settings.TryGetValue(Normalise(header), out value) ? value : null;
        }

        public double SettingValue(string header, double defaultValue)
        {
            string value = Setting(header);
            double d;
            return value != null && double.TryParse(value, NumberStyles.Float, Inv, out d) ? d : defaultValue;
        }

        /// <summary>Takes one SCPI command or query (several may be joined with ';').</summary>
        public void Write(string command)
        {
            foreach (string part in command.Split(';'))
            {
                string cmd = part.Trim();
                if (cmd.Length == 0)
                    continue;
                int space = cmd.IndexOf(' ');
                string header = space < 0 ? cmd : cmd.Substring(0, space);
                string argument = space < 0 ? "" : cmd.Substring(space + 1).Trim();
                bool query = header.EndsWith("?");
                string key = Normalise(header.TrimEnd('?'));
                if (query)
                    mReply = Query(key, argument);
                else
                    Command(key, argument);
            }
        }

        private string Query(string key, string argument)
        {
            switch (key)
            {
                case "*IDN":
                    return string.Format("Agilent Technologies, {0}, {1}, {2}", Model, SerialNumber, FwRev);
                case "*OPC":
                    return "1";
                case "SYST:ERR:COUN":
                    return (mAlternateQueue ? mAlternateErrors : mPrimaryErrors).Count.ToString(Inv);
                case "SYST:ERR":
                    Queue<string> queue = mAlternateQueue ? mAlternateErrors : mPrimaryErrors;
                    return queue.Count > 0 ? queue.Dequeue() : "+0,No error";
                case "CORR:PMET:CHAN":
                    return Setting("CORR:PMET:CHAN") ?? "A";
            }
            string answer = ExtraQuery(key, argument);
            if (answer != null)
                return answer;
            string value;
            return Settings.TryGetValue(key, out value) ? value : "0";
        }

        private void Command(string key, string argument)
        {
            switch (key)
            {
                case "*RST":
                    Reset();
                    return;
                case "*CLS":
                    mPrimaryErrors.Clear();
                    mAlternateErrors.Clear();
                    return;
                case "SYST:ERR:QUE":
                    mAlternateQueue = argument.ToUpperInvariant().StartsWith("ALT");
                    return;
                case "SERV:PROD:CAL:DEF":
                    string name = argument.Trim().Trim('\'', '"');
                    if (FactoryCalArrays.ContainsKey(name))
                        StoredCalArrays[name] = new List<double>(FactoryCalArrays[name]);
                    else
                        PushError("-224,\"Illegal parameter value; no cal array " + name + "\"");
                    return;
                case "SERV:PROD:CAL:REL":
                    foreach (KeyValuePair<string, List<double>> array in StoredCalArrays)
                        CalArrays[array.Key] = new List<double>(array.Value);
                    return;
                case "SERV:PROD:CAL:REFR":
                    RefreshCount++;
                    return;
                case "DIAG:ERR:REP":
                    ReportedErrors.Add(argument.Trim('\'', '"'));
                    return;
            }
            if (!ExtraCommand(key, argument))
                Settings[key] = NormaliseValue(argument);
        }

        /// <summary>Back to the preset state: settings go, cal data and latches stay.</summary>
        public void Reset()
        {
            Settings.Clear();
        }

        public void Flush()
        {
            FlushCount++;
            foreach (KeyValuePair<string, List<double>> array in CalArrays)
                StoredCalArrays[array.Key] = new List<double>(array.Value);
        }

        public void Backup()
        {
            BackupCalArrays = StoredCalArrays.ToDictionary(a => a.Key, a => new List<double>(a.Value));
        }

        /// <summary>Queries of the parts of the bench that later files add; null when none.</summary>
        private string ExtraQuery(string key, string argument)
        {
            string a = SynthQuery(key, argument); if (a != null) return a;
            string power = PowerQuery(key, argument); if (power != null) return power;
            string u = UpcQuery(key, argument); if (u != null) return u;
            string flatness = FlatnessQuery(key, argument); if (flatness != null) return flatness;
            return null;
        }

        /// <summary>Commands of the parts of the bench that later files add; false when none.</summary>
        private bool ExtraCommand(string key, string argument)
        {
            if (AlcCommand(key)) return true;
            if (SynthCommand(key, argument)) return true;
            if (PowerCommand(key, argument)) return true;
            if (UpcCommand(key, argument)) return true;
            if (AmCommand(key, argument)) return true;
            if (FlatnessCommand(key, argument)) return true;
            return false;
        }
    }
}
