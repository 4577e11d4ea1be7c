// Stand-in for the host test executive's services: configuration (working directory and station
// flags), equipment (the simulated bench), logging, operator prompts on standard input and
// output, results, run info, graphs (recorded, not drawn) and pause.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using Agilent.Apa.MfgTools.MfgUtils;
using Agilent.CalTest.ModuleCommon;
using Agilent.Gondor.Base;
using Agilent.TMDeveloper.ComponentModel;
using Stubs.Bench;

namespace Stubs.Host
{
    public class HostServices : IServiceProvider
    {
        public readonly ConfigurationService Configuration;
        public readonly EquipmentService Equipment;
        public readonly SequenceService Sequence;
        public readonly GraphingService Graphing = new GraphingService();
        public readonly ResultsService Results = new ResultsService();
        private readonly List<object> mServices;

        public HostServices(SimBench bench, string workingDirectory, Dictionary<string, string> flags, TextReader input, TextWriter output)
        {
            Configuration = new ConfigurationService(workingDirectory, flags);
            Equipment = new EquipmentService(bench, Configuration);
            Sequence = new SequenceService(input, output);
            mServices = new List<object> { Configuration, Equipment, Sequence, Graphing, Results,
                new RunInfoService(), new LoggingService(), new PauseService() };
        }

        public object GetService(Type serviceType)
        {
            return mServices.Find(s => serviceType.IsInstanceOfType(s));
        }
    }

    public class ConfigurationService : Component, IConfigurationService
    {
        private readonly Dictionary<string, string> mFlags;

        public ConfigurationService(string workingDirectory, Dictionary<string, string> flags)
        {
            WorkingDirectory = workingDirectory;
            mFlags = flags;
        }

        public string WorkingDirectory { get; private set; }

        public string GetFlag(string flagName)
        {
            string value;
            return mFlags.TryGetValue(flagName, out value) ? value : null;
        }
    }

    public class EquipmentService : Component, IEquipmentService, IServiceProvider
    {
        private readonly SimBench mBench;
        private readonly ConfigurationService mConfiguration;

        public EquipmentService(SimBench bench, ConfigurationService configuration)
        {
            mBench = bench;
            mConfiguration = configuration;
        }

        public object GetDevice(string deviceName, Type type)
        {
            return mBench.Port(deviceName);
        }

        object IServiceProvider.GetService(Type serviceType)
        {
            return serviceType == typeof(IConfigurationService) ? mConfiguration : null;
        }
    }

    public class LoggingService : Component, ILoggingService
    {
        public void WriteRecord(string msg)
        {
            LoggingUtils.Output.WriteLine(msg);
        }
    }

    /// <summary>Prints each prompt with its buttons and reads the answer from the input.</summary>
    public class SequenceService : Component, ISequenceService
    {
        private readonly TextReader mInput;
        private readonly TextWriter mOutput;

        public SequenceService(TextReader input, TextWriter output)
        {
            mInput = input;
            mOutput = output;
        }

        public int Prompts { get; private set; }

        /// <summary>
        /// The answer is a button's caption or number; at the end of the input, or on an answer
        /// that names no button, the first button is taken.
        /// </summary>
        public int PopupDialogBox(string message, string button1, string button2, string button3, string button4, string button5)
        {
            Prompts++;
            string[] buttons = new string[] { button1, button2, button3, button4, button5 };
            mOutput.WriteLine("PROMPT: " + message);
            mOutput.WriteLine("  [" + string.Join("] [", Array.FindAll(buttons, b => !string.IsNullOrEmpty(b))) + "]");
            string answer = mInput.ReadLine();
            if (answer == null)
                return 1;
            answer = answer.Trim();
            for (int i = 0; i < buttons.Length; i++)
            {
                if (!string.IsNullOrEmpty(buttons[i]) && (string.Equals(buttons[i], answer, StringComparison.OrdinalIgnoreCase)
                    || (answer.Length > 0 && buttons[i].StartsWith(answer, StringComparison.OrdinalIgnoreCase)) || answer == (i + 1).ToString()))
                    return i + 1;
            }
            if (answer.Equals("Cancel", StringComparison.OrdinalIgnoreCase))
                return Array.FindIndex(buttons, b => b == "Abort") + 1;
            return 1;
        }
    }

    public class ResultsService : Component, IResultsService
    {
        public readonly List<string> Opened = new List<string>();
        public int Published;

        public void Open(MeasurementModule measurement, string name, string description, object parent)
        {
            Opened.Add(name);
        }

        public void Publish(MeasurementModule sequenceMeasurement)
        {
            Published++;
        }
    }

    public class RunInfoService : Component, IRunInfoService
    {
        public object CurrentFieldPath { get; set; }

        public object RootFieldPath
        {
            get { return "/"; }
        }
    }

    public class PauseService : Component, IPauseService
    {
        public void Check(object requestor)
        {
        }
    }

    public class Graph : IXYGraphProperties
    {
        public readonly List<Curve> Curves = new List<Curve>();
        public bool Closed;
        public bool Saved;
        public bool CurveColorAutoMode { get; set; }
        public string Title { get; set; }
        public string Name { get; set; }
        public string YAxisLabel { get; set; }
        public string XAxisLabel { get; set; }
        public double XAxisMin { get; set; }
        public double XAxisMax { get; set; }
        public double YAxisMin { get; set; }
        public double YAxisMax { get; set; }
        public bool YAxisMaxAutoScale { get; set; }
        public bool YAxisMinAutoScale { get; set; }
        public bool SymbolTypeAutoMode { get; set; }
        public LedgendPosition LedgendPosition { get; set; }
        public SymbolType FirstAutoSymbol { get; set; }
    }

    public class Curve : IXYCurveProperties
    {
        public readonly List<PointF> Points = new List<PointF>();
        public int Violations;
        public string Label { get; set; }
        public SymbolType SymbolType { get; set; }
        public Color YDataLimitViolationColor { get; set; }
        public Color Color { get; set; }
    }

    /// <summary>Records graphs and their points.</summary>
    public class GraphingService : Component, IGraphingService
    {
        public readonly List<Graph> Graphs = new List<Graph>();

        public IXYGraphProperties GetGraphProperties()
        {
            Graph graph = new Graph();
            Graphs.Add(graph);
            return graph;
        }

        public IXYCurveProperties GetCurveProperties()
        {
            return new Curve();
        }

        public void PlotCurveOnGraph(IXYGraphProperties graph, IXYCurveProperties curve)
        {
            if (!((Graph)graph).Curves.Contains((Curve)curve))
                ((Graph)graph).Curves.Add((Curve)curve);
        }

        public void AddPointToCurve(IXYGraphProperties graph, IXYCurveProperties curve, double x, double y)
        {
            AddPointToCurve(graph, curve, x, y, true);
        }

        public void AddPointToCurve(IXYGraphProperties graph, IXYCurveProperties curve, double x, double y, bool passState)
        {
            PlotCurveOnGraph(graph, curve);
            ((Curve)curve).Points.Add(new PointF((float)x, (float)y));
            if (!passState)
                ((Curve)curve).Violations++;
        }

        public void CloseGraph(IXYGraphProperties graph)
        {
            ((Graph)graph).Closed = true;
        }

        public void SaveGraphToFile(IXYGraphProperties graph, bool overwrite)
        {
            ((Graph)graph).Saved = true;
        }
    }
}
