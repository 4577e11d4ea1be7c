// Stand-in for the instrument driver interfaces the module calls (the maker's driver
// libraries are not to be had). Only the members the module uses are declared.
using System.Collections.Generic;

namespace Agilent.Etms.Drivers.Interfaces
{
    /// <summary>Raw I/O port of a device, as the equipment service hands it out.</summary>
    public interface IDirectIO
    {
    }
}

namespace Agilent.Etms.MeasurementDrivers.Interfaces
{
    public interface IInstrument
    {
        void Reset();
        void OperationComplete();
        string FWRev { get; }
        void ClearErrorQueue();
    }

    public interface ISourceAdjustment
    {
        void WriteLatch(string latchName, double value);
        long ReadLatch(string latchName);
        double ReadCal(string calArrayName, int index);
        void WriteCal(string calArrayName, int index, double value);
        void RefreshCals();
        List<double> GetCalArray(string calArrayName);
        void WriteDevice(string command);
        string ReadDevice();
        bool RFState { get; set; }
        void WriteCalArray(string calArrayName, List<double> array);
    }

    public enum MxgBoardNameEnum
    {
        RF, RfBoard = RF,
        BB, BB_BOARD = BB,
        MW,
        UPC, upc = UPC,
        mainboard
    }

    public enum CalIqTypeEnum
    {
        CALIQTYPE_AUTO,
        CALIQTYPE_FULL,
        CALIQTYPE_USER,
        CALIQTYPE_DC
    }

    /// <summary>The DUT (MXG) adjustment driver.</summary>
    public interface IMxgAdjustment : ISourceAdjustment, IInstrument
    {
        string ModelNumber { get; }
        void FlushCal();
        string GetOptionString();
        void BackupCals();
        string ModuleHwid(MxgBoardNameEnum board);
        string ModuleOfRev(MxgBoardNameEnum board);
        List<string> CalArrayNames();
        bool IsuWave { get; }
        bool AlcOpen { get; set; }
        void PowerSearchMode(bool on);
        double Frequency_MHz { get; set; }
        double Amplitude_dBm { get; set; }
        void SetALCSpeedUp(bool on);
        bool IsDigital { get; }
        bool DigModState { get; set; }
        void SetAtten(int attenValue);
        bool AttenHoldState { get; set; }
        double MaxFrequency_MHz { get; }
        double MinFrequency_MHz { get; }
        void WriteCalArray(string calArrayName, List<List<double>> array);
        List<List<double>> GetTwoDimCalArray(string calArrayName);
        bool unleveled { get; }
        bool InternalFrequencyReference { get; }
        bool IsTripleLoop { get; }
        int GetCalArraySize(string calArrayName);
        double ReadAbus(string node, int numAverages, double scale, double offset);
        bool OptionPresent(string option);
        void SetCalArraySize(string calArrayName, int size);
        void PowerOnPreset();
        void QueryDevice(string query, out double value);
        bool AttenBypassState { get; set; }
        int AttenLevel_dB { get; set; }
        int numUserFlatnessPoints { get; }
        double getFlatnessCalFreq(int index);
        void FlatnessCalPair(double freq, double corr);
    }

    public enum PwrMtrChannel
    {
        InputA,
        InputB
    }

    public interface IPowerSensor
    {
        void Reset();
        void SetAveragingToAuto();
        int Resolution { get; set; }
        int ReadingsPerSecond { get; set; }
        int NumAverages { get; set; }
        bool ZeroMeter();
        string TriggerMode { get; set; }
        double Frequency_MHz { get; set; }
        void OperationComplete();
        string ModelNumber { get; }
        bool IsDualRange { get; }
        int TimeOut_ms { get; set; }
        void ClearStatus();
        void ClearErrorQueue();
        string GetError();
        bool CalMeter();
        double MeasPower();
    }

    public interface IPowerMeter
    {
    }

    public enum SpecAnalyzerModelType
    {
        Unknown,
        E4440x, ESA = E4440x, ESASeries = E4440x,
        N9020x, MXA = N9020x, MXASeries = N9020x,
        N9030x, PXA = N9030x, PXASeries = N9030x,
        N9040x, UXA = N9040x
    }

    public interface ISpectrumAnalyzer
    {
        double SweepTime_s { get; set; }
        int Attenuation_dB { get; set; }
        double FrequencySpan_MHz { get; set; }
        int SweepNumPoints { get; set; }
        bool SweepContinuousState { get; set; }
        int NumAverages { get; set; }
        double ResolutionBandwidth_MHz { get; set; }
        bool InputCouplingDCState { get; set; }
        bool AdcDitherState { get; set; }
        string TraceDetector { get; set; }
        double ReferenceLevel_dBm { get; set; }
        void Align(string mode);
        double Frequency_MHz { get; set; }
        void OperationComplete();
        void OperationComplete(int timeout_ms);
        string ModelNumber { get; }
        void Reset();
        string SweepType { get; set; }
        bool PreampOnState { get; set; }
        bool InternalReferenceState { get; set; }
        bool InternalReferenceOutState { get; set; }
        void MarkerSetBand(double centre_MHz, double span_MHz);
        void Preset();
        string OperationalStatusByte { get; }
        int TimeOut_ms { get; set; }
        void InstrumentPreset();
        string MarkerFunction { get; set; }
        double PreampMinFreq_MHz { get; }
        double PreampMaxFreq_Mhz { get; }
        bool ReferenceFrequencyLocked { get; }
        void ClearErrorQueue();
        string MarkerType { get; set; }
        void TakeSweep();
        double MarkerRead();
    }
}
