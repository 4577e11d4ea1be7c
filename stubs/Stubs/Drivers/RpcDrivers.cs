// Stand-in for the DUT's RPC driver library: the direct I/O port with its test-support channel,
// and the MXG adjustment driver, both working on the simulated DUT of the bench.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Stubs.Bench;

namespace RpcDrivers
{
    public interface ITestSupportRpc
    {
        void GetModelNumber(int bufferSize, byte[] buffer, out int count);
        void GetFwRevision(int bufferSize, byte[] buffer, out int count);
        void IsOptionPresent(byte[] optionName, int optionNameLength, out bool isOptionPresent);
    }

    public class RpcDirectIO : BenchPort, ITestSupportRpc
    {
        public RpcDirectIO(SimBench bench) : base(bench, "DUT")
        {
        }

        public ITestSupportRpc TestSupportRpc
        {
            get { return this; }
        }

        public void GetModelNumber(int bufferSize, byte[] buffer, out int count)
        {
            count = Encoding.UTF8.GetBytes(Bench.Dut.Model, 0, Math.Min(bufferSize, Bench.Dut.Model.Length), buffer, 0);
        }

        public void GetFwRevision(int bufferSize, byte[] buffer, out int count)
        {
            count = Encoding.UTF8.GetBytes(Bench.Dut.FwRev, 0, Math.Min(bufferSize, Bench.Dut.FwRev.Length), buffer, 0);
        }

        public void IsOptionPresent(byte[] optionName, int optionNameLength, out bool isOptionPresent)
        {
            isOptionPresent = Bench.Dut.Options.Contains(Encoding.UTF8.GetString(optionName, 0, optionNameLength));
        }
    }

    /// <summary>The MXG adjustment driver, over the simulated DUT.</summary>
    public class RpcMxgAdjustmentDriver : IMxgAdjustment
    {
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private readonly SimDut mDut;

        public RpcMxgAdjustmentDriver(IDirectIO directIOPort)
        {
            mDut = BenchPort.BenchOf(directIOPort).Dut;
        }

        private bool Flag(string header)
        {
            return mDut.Setting(header) == "1";
        }

        private void SetFlag(string header, bool on)
        {
            mDut.Write(header + (on ? " ON" : " OFF"));
        }

        public void WriteDevice(string command) { mDut.Write(command); }
        public string ReadDevice() { return mDut.Read(); }

        public void QueryDevice(string query, out double value)
        {
            mDut.Write(query);
            value = double.Parse(mDut.Read(), NumberStyles.Float, Inv);
        }

        public string ModelNumber { get { return mDut.Model; } }
        public string FWRev { get { return mDut.FwRev; } }
        public string GetOptionString() { return string.Join(",", mDut.Options); }
        public bool OptionPresent(string option) { return mDut.Options.Contains(option); }

        public string ModuleHwid(MxgBoardNameEnum board)
        {
            string id;
            return mDut.Hwids.TryGetValue(board.ToString(), out id) ? id : "1";
        }

        public string ModuleOfRev(MxgBoardNameEnum board)
        {
            string rev;
            return mDut.OfRevs.TryGetValue(board.ToString(), out rev) ? rev : "1";
        }

        public bool IsuWave { get { return mDut.IsuWave; } }
        public bool IsDigital { get { return mDut.Options.Contains("651") || mDut.Options.Contains("652") || mDut.Options.Contains("654"); } }
        public bool IsTripleLoop { get { return mDut.Options.Contains("UNY") || mDut.Options.Contains("UNX"); } }
        public bool InternalFrequencyReference { get { return mDut.Setting("ROSC:SOUR") != "EXT"; } }
        public double MaxFrequency_MHz { get { return mDut.MaxFrequency_MHz; } }
        public double MinFrequency_MHz { get { return mDut.MinFrequency_MHz; } }

        public void Reset() { mDut.Reset(); }
        public void PowerOnPreset() { mDut.Reset(); }
        public void OperationComplete() { mDut.Write("*OPC?"); mDut.Read(); }
        public void ClearErrorQueue() { mDut.Write("*CLS"); }

        public bool RFState { get { return Flag("OUTP"); } set { SetFlag("OUTP", value); } }
        public bool DigModState { get { return Flag("OUTP:MOD"); } set { SetFlag("OUTP:MOD", value); } }
        public bool AlcOpen { get { return mDut.Setting("POW:ALC") == "0"; } set { SetFlag("POW:ALC", !value); } }
        public bool AttenHoldState { get { return mDut.Setting("POW:ATT:AUTO") == "0"; } set { SetFlag("POW:ATT:AUTO", !value); } }
        public bool AttenBypassState { get { return Flag("POW:ATT:BYP"); } set { SetFlag("POW:ATT:BYP", value); } }
        public int AttenLevel_dB { get { return (int)mDut.SettingValue("POW:ATT", 0); } set { mDut.Write("POW:ATT " + value.ToString(Inv)); } }
        public void SetAtten(int attenValue) { AttenLevel_dB = attenValue; }
        public void PowerSearchMode(bool on) { SetFlag("POW:ALC:SEAR", on); }
        public void SetALCSpeedUp(bool on) { SetFlag("POW:ALC:SPE", on); }
        public bool unleveled { get { return mDut.Unleveled; } }

        public double Frequency_MHz
        {
            get { return mDut.SettingValue("FREQ", 1e9) / 1e6; }
            set { mDut.Write("FREQ " + (value * 1e6).ToString("R", Inv)); }
        }

        public double Amplitude_dBm
        {
            get { return mDut.SettingValue("POW", -135); }
            set { mDut.Write("POW " + value.ToString("R", Inv)); }
        }

        public void WriteLatch(string latchName, double value) { mDut.WriteLatch(latchName, value); }
        public long ReadLatch(string latchName) { return mDut.ReadLatch(latchName); }
        public double ReadAbus(string node, int numAverages, double scale, double offset) { return mDut.ReadAbus(node, numAverages, scale, offset); }

        public List<string> CalArrayNames() { return mDut.CalArrays.Keys.ToList(); }
        public List<double> GetCalArray(string calArrayName) { return new List<double>(mDut.CalArray(calArrayName)); }
        public int GetCalArraySize(string calArrayName) { return mDut.CalArray(calArrayName).Count; }
        public double ReadCal(string calArrayName, int index) { return mDut.CalArray(calArrayName)[index]; }
        public void WriteCal(string calArrayName, int index, double value) { mDut.CalArray(calArrayName)[index] = value; }

        public void WriteCalArray(string calArrayName, List<double> array)
        {
            mDut.CalArray(calArrayName);
            mDut.CalArrays[calArrayName] = new List<double>(array);
        }

        public void WriteCalArray(string calArrayName, List<List<double>> array)
        {
            WriteCalArray(calArrayName, array.SelectMany(row => row).ToList());
        }

        /// <summary>The array in rows as long as its frequency index (RowLengths), else one row.</summary>
        public List<List<double>> GetTwoDimCalArray(string calArrayName)
        {
            List<double> flat = mDut.CalArray(calArrayName);
            int row;
            if (!mDut.RowLengths.TryGetValue(calArrayName, out row) || row <= 0)
                row = Math.Max(flat.Count, 1);
            List<List<double>> rows = new List<List<double>>();
            for (int i = 0; i < flat.Count; i += row)
                rows.Add(flat.Skip(i).Take(row).ToList());
            return rows;
        }

        public void SetCalArraySize(string calArrayName, int size)
        {
            List<double> array = mDut.CalArray(calArrayName);
            while (array.Count > size)
                array.RemoveAt(array.Count - 1);
            while (array.Count < size)
                array.Add(0);
        }

        public void RefreshCals() { mDut.RefreshCount++; }
        public void FlushCal() { mDut.Flush(); }
        public void BackupCals() { mDut.Backup(); }

        public int numUserFlatnessPoints { get { return mDut.UserFlatness.Count; } }
        public double getFlatnessCalFreq(int index) { return mDut.UserFlatness[index - 1].Key; }

        public void FlatnessCalPair(double freq, double corr)
        {
            int i = mDut.UserFlatness.FindIndex(p => p.Key == freq);
            if (i < 0)
                mDut.UserFlatness.Add(new KeyValuePair<double, double>(freq, corr));
            else
                mDut.UserFlatness[i] = new KeyValuePair<double, double>(freq, corr);
        }
    }
}
