// Stand-in for the maker's power sensor, power meter and spectrum analyzer drivers, working on
// the simulated instruments of the bench.
using System;
using Agilent.Etms.Drivers.Interfaces;
using Agilent.Etms.MeasurementDrivers.Interfaces;
using Stubs.Bench;

namespace Agilent.CalTest.MeasurementDrivers
{
    /// <summary>A power sensor on a meter channel.</summary>
    public class PowerSensorWithEPM : IPowerSensor
    {
        private readonly IDirectIO mPort;

        public PowerSensorWithEPM(IDirectIO directIOPort)
        {
            BenchPort.BenchOf(directIOPort);
            mPort = directIOPort;
            NumAverages = 1;
            TimeOut_ms = 5000;
        }

        /// <summary>The bench, while the sensor is on it.</summary>
        private SimBench Bench
        {
            get { return BenchPort.Answering(mPort); }
        }

        public PwrMtrChannel Channel { get; set; }

        private SimSensor Sensor
        {
            get { return Bench.Sensors[(int)Channel]; }
        }

        public int Resolution { get; set; }
        public int ReadingsPerSecond { get; set; }
        public int NumAverages { get; set; }
        public string TriggerMode { get; set; }
        public double Frequency_MHz { get; set; }
        public int TimeOut_ms { get; set; }
        public string ModelNumber { get { return "SIM-PS1"; } }
        public bool IsDualRange { get { return true; } }

        public void Reset()
        {
            NumAverages = 1;
        }

        public void SetAveragingToAuto() { }
        public void OperationComplete() { }
        public void ClearStatus() { }
        public void ClearErrorQueue() { }
        public string GetError() { return "+0,No error"; }

        public bool ZeroMeter()
        {
            Sensor.Zero(Bench.OutputPower_dBm(Bench.Dut.Frequency_MHz));
            return true;
        }

        public bool CalMeter()
        {
            Sensor.Calibrate();
            return true;
        }

        public double MeasPower()
        {
            return Sensor.Measure_dBm(Bench.OutputPower_dBm(Bench.Dut.Frequency_MHz));
        }
    }

    /// <summary>The spectrum analyzer: its settings are kept as set, its marker reads the bench.</summary>
    public class XsaSpectrumAnalyzer : ISpectrumAnalyzer
    {
        private readonly IDirectIO mPort;

        public XsaSpectrumAnalyzer(IDirectIO directIOPort)
        {
            BenchPort.BenchOf(directIOPort);
            mPort = directIOPort;
            Preset();
        }

        /// <summary>The bench, while the analyzer is on it.</summary>
        private SimBench Bench
        {
            get { return BenchPort.Answering(mPort); }
        }

        public double SweepTime_s { get; set; }
        public int Attenuation_dB { get; set; }
        public double FrequencySpan_MHz { get; set; }
        public int SweepNumPoints { get; set; }
        public bool SweepContinuousState { get; set; }
        public int NumAverages { get; set; }
        public double ResolutionBandwidth_MHz { get; set; }
        public bool InputCouplingDCState { get; set; }
        public bool AdcDitherState { get; set; }
        public string TraceDetector { get; set; }
        public double ReferenceLevel_dBm { get; set; }
        public double Frequency_MHz { get; set; }
        public string SweepType { get; set; }
        public bool PreampOnState { get; set; }
        public bool InternalReferenceState { get; set; }
        public bool InternalReferenceOutState { get; set; }
        public int TimeOut_ms { get; set; }
        public string MarkerFunction { get; set; }
        public string MarkerType { get; set; }
        public string Alignment { get; private set; }
        public string ModelNumber { get { return Bench.Analyzer.Model; } }
        public string OperationalStatusByte { get { return Bench.Analyzer.OperationStatus.ToString(); } }
        public double PreampMinFreq_MHz { get { return 0.1; } }
        public double PreampMaxFreq_Mhz { get { return 3600; } }
        public bool ReferenceFrequencyLocked { get { return true; } }
        public double MarkerBandStart { get; private set; }
        public double MarkerBandStop { get; private set; }

        public void Align(string mode) { Alignment = mode; }
        public void OperationComplete() { }
        public void OperationComplete(int timeout_ms) { }
        public void ClearErrorQueue() { }
        public void TakeSweep() { }

        public void Reset()
        {
            Preset();
        }

        public void InstrumentPreset()
        {
            Preset();
        }

        public void Preset()
        {
            SweepTime_s = 0.01;
            Attenuation_dB = 10;
            FrequencySpan_MHz = 1;
            SweepNumPoints = 1001;
            SweepContinuousState = true;
            NumAverages = 1;
            ResolutionBandwidth_MHz = 0.01;
            ReferenceLevel_dBm = 0;
            Frequency_MHz = 1000;
            TimeOut_ms = 10000;
        }

        public void MarkerSetBand(double start, double stop)
        {
            MarkerBandStart = start;
            MarkerBandStop = stop;
        }

        /// <summary>The level at the centre frequency: the DUT's output (or its 0.75x sub-harmonic) when it falls in the span.</summary>
        public double MarkerRead()
        {
            double window = Math.Max(FrequencySpan_MHz / 2, ResolutionBandwidth_MHz);
            if (Math.Abs(Bench.Dut.Frequency_MHz * 0.75 - Frequency_MHz) <= window)
                return Math.Max(Bench.OutputPower_dBm(Bench.Dut.Frequency_MHz) + Bench.Dut.SubHarmonic_dBc, Bench.Analyzer.NoiseFloor_dBm);
            if (Math.Abs(Bench.Dut.Frequency_MHz - Frequency_MHz) > window)
                return Bench.Analyzer.NoiseFloor_dBm;
            double level = Bench.OutputPower_dBm(Bench.Dut.Frequency_MHz);
            return Math.Max(level, Bench.Analyzer.NoiseFloor_dBm);
        }
    }
}

namespace Agilent.Etms.MeasurementDrivers.SS
{
    /// <summary>The power meter itself; the module only asks for one by type.</summary>
    public class PowerMeterDriver : IPowerMeter
    {
        public PowerMeterDriver(IDirectIO directIOPort)
        {
            BenchPort.BenchOf(directIOPort);
        }
    }
}
