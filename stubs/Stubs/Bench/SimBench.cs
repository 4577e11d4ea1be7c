// Simulated bench: the one place where the simulated DUT and instruments meet. The host
// program builds it from its command line and hands out a port per instrument name.
using System;
using System.Collections.Generic;
using Agilent.Etms.Drivers.Interfaces;

namespace Stubs.Bench
{
    public partial class SimBench
    {
        public readonly SimDut Dut = new SimDut();
        /// <summary>Instrument names that are on the bench besides the DUT.</summary>
        public readonly HashSet<string> Instruments = new HashSet<string>(new string[] { "LF", "SA" });
        /// <summary>Error of the DUT's output level, as the sensor, the analyzer and the DUT's ALC see it.</summary>
        public double LevelOffset_dB { get { return Dut.LevelError_dB; } set { Dut.LevelError_dB = value; } }

        /// <summary>The I/O port of a named instrument; one off the bench does not answer on it.</summary>
        public IDirectIO Port(string name)
        {
            if (name == "DUT")
                return new RpcDrivers.RpcDirectIO(this);
            return new BenchPort(this, name);
        }
    }

    /// <summary>The I/O port of one simulated instrument.</summary>
    public class BenchPort : IDirectIO
    {
        public BenchPort(SimBench bench, string name)
        {
            Bench = bench;
            Name = name;
        }

        public SimBench Bench { get; private set; }
        public string Name { get; private set; }

        public static SimBench BenchOf(IDirectIO port)
        {
            BenchPort benchPort = port as BenchPort;
            if (benchPort == null)
                throw new ArgumentException("No instrument on this port");
            return benchPort.Bench;
        }

        /// <summary>The bench, when the instrument on the port is on it; else the query times out.</summary>
        public static SimBench Answering(IDirectIO port)
        {
            BenchPort benchPort = (BenchPort)port;
            if (!benchPort.Bench.Instruments.Contains(benchPort.Name))
                throw new TimeoutException(benchPort.Name + " does not answer");
            return benchPort.Bench;
        }
    }
}
