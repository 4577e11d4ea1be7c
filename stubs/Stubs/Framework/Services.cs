// Stand-in for the host framework's service interfaces and graph types, as the module calls
// them. The host program supplies the implementations (Host/HostServices.cs).
using System;
using System.Drawing;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;

namespace Agilent.CalTest.ModuleCommon
{
    public interface IDUTInfoService
    {
        string ModelNumber { get; }
        string FWRevision { get; }
    }

    public interface IConfigurationService
    {
        string WorkingDirectory { get; }
        /// <summary>The station flag's value, or null when the station does not set it.</summary>
        string GetFlag(string flagName);
    }

    public interface IEquipmentService
    {
        object GetDevice(string deviceName, Type type);
    }

    public interface ILoggingService
    {
        void WriteRecord(string msg);
    }

    public interface ISequenceService
    {
        /// <summary>Shows the message and returns the number of the button pressed (first is 1).</summary>
        int PopupDialogBox(string message, string button1, string button2, string button3, string button4, string button5);
    }

    public interface IGraphingService
    {
        IXYGraphProperties GetGraphProperties();
        IXYCurveProperties GetCurveProperties();
        void PlotCurveOnGraph(IXYGraphProperties graph, IXYCurveProperties curve);
        void AddPointToCurve(IXYGraphProperties graph, IXYCurveProperties curve, double x, double y);
        void AddPointToCurve(IXYGraphProperties graph, IXYCurveProperties curve, double x, double y, bool passState);
        void CloseGraph(IXYGraphProperties graph);
        void SaveGraphToFile(IXYGraphProperties graph, bool overwrite);
    }

    public interface IPauseService
    {
        void Check(object requestor);
    }

    public interface IResultsService
    {
        void Open(MeasurementModule measurement, string name, string description, object parent);
        void Publish(MeasurementModule sequenceMeasurement);
    }

    public interface IRunInfoService
    {
        object CurrentFieldPath { get; set; }
        object RootFieldPath { get; }
    }
}

namespace Agilent.Gondor.Base
{
    public enum SymbolType
    {
        none, Circle, Star4, Star, X, UserSymbol, Cross, Watson, TriangleUp, Triangle, XCross
    }

    public enum LedgendPosition
    {
        TopLeft, TopRight, BottomLeft, BottomRight
    }

    public interface IXYGraphProperties
    {
        bool CurveColorAutoMode { get; set; }
        string Title { get; set; }
        string Name { get; set; }
        string YAxisLabel { get; set; }
        string XAxisLabel { get; set; }
        double XAxisMin { get; set; }
        double XAxisMax { get; set; }
        double YAxisMin { get; set; }
        double YAxisMax { get; set; }
        bool YAxisMaxAutoScale { get; set; }
        bool YAxisMinAutoScale { get; set; }
        bool SymbolTypeAutoMode { get; set; }
        LedgendPosition LedgendPosition { get; set; }
        SymbolType FirstAutoSymbol { get; set; }
    }

    public interface IXYCurveProperties
    {
        string Label { get; set; }
        SymbolType SymbolType { get; set; }
        Color YDataLimitViolationColor { get; set; }
        Color Color { get; set; }
    }
}
