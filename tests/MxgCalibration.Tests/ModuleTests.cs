using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.CalTest.ModuleCommon;
using Agilent.CalTest.Modules.MxgCalibration;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.TMFramework.ComponentModel;
using Xunit;

namespace MxgCalibration.Tests
{
    public class ModuleTests
    {
        private static List<int> Ids(Bench bench)
        {
            return bench.Start().ListOperations().Select(op => op.Item1).ToList();
        }

        [Fact]
        public void ListsOperationsByModelAndFirmware()
        {
            Bench rf = new Bench("N5182B", "B.01.20");
            List<System.Tuple<int, string, string>> ops = rf.Start().ListOperations();
            Assert.Equal(new List<int> { 111, 120, 121, 147, 902, 901, 206 }, ops.Select(op => op.Item1).ToList());
            Assert.Equal("MOAB Alignments", ops[0].Item2);
            Assert.Equal("Carronade Alignments", ops[6].Item2);
            Assert.Equal("Back up Cal Files", ops[3].Item3);

            Bench mw = new Bench("N5183B", "A.01.05");
            ops = mw.Start().ListOperations();
            Assert.Equal(new List<int> { 111, 420, 421, 147, 902, 901 }, ops.Select(op => op.Item1).ToList());
            Assert.Equal("RF/uW Alignments", ops[0].Item2);

            Assert.DoesNotContain(111, Ids(new Bench("N5172B", "B.01.20")));
        }

        [Fact]
        public void InitialisesAnOperationFromItsSerialFile()
        {
            Bench bench = new Bench();
            bench.Start();
            File.WriteAllText(Path.Combine(bench.WorkDir, "Op206Serial.csv"), "RunName,Evening run\n");
            object op = bench.Module.GetCalTestAlgorithm(206);
            Assert.Equal("Evening run", op.GetType().GetProperty("RunName").GetValue(op));
        }

        [Fact]
        public void LogsOneHeaderAndOneFooterPerOperation()
        {
            Bench bench = new Bench();
            bench.Sim.Dut.Options.Add(new string('X', 60));
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(111));
            Assert.Equal(1, bench.Count("Instrument ID:"));
            Assert.Equal(1, bench.Count("Cal/Test Status:    PASSED"));
            Assert.Equal(1, bench.Count("Module Description: MXG calibration module"));
            Assert.Contains(new string(' ', 20) + "XXXX" + System.Environment.NewLine, bench.Log.ToString());
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void DutInfoServiceAnswersFromTheDut()
        {
            Bench bench = new Bench("N5183B", "A.01.05");
            bench.Sim.Dut.Options.Add("520");
            bench.Start();
            DUTInfoService info = (DUTInfoService)bench.Module.GetService(typeof(IDUTInfoService));
            Assert.Equal("N5183B", info.ModelNumber);
            Assert.Equal("A.01.05", info.FWRevision);
            Assert.True(info.OptionPresent("520"));
            Assert.False(info.OptionPresent("UNT"));
            Assert.Same(info, bench.Module.GetService(typeof(IDUTInfoService)));
        }

        [Fact]
        public void ReadsTheHouseStandardFlag()
        {
            Bench bench = new Bench();
            bench.Flags["Use House Std for SA"] = "True";
            bench.Run(147);
            Assert.True(bench.Measurement.IsHouseStdConnectedToSA);
        }
    }

    public class DutOnlyOperationTests
    {
        [Fact]
        public void BackupCopiesTheStoredCalData()
        {
            Bench bench = new Bench();
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(147));
            Assert.Equal(bench.Sim.Dut.StoredCalArrays["RF: SYNTH OFS ATTEN"], bench.Sim.Dut.BackupCalArrays["RF: SYNTH OFS ATTEN"]);
        }

        [Fact]
        public void SynthOffsetAttenuationZeroesItsArray()
        {
            Bench bench = new Bench();
            double bandcross = bench.Array("RF: SYNTH BANDCROSS FREQ")[11];
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(111));
            Assert.All(bench.Array("RF: SYNTH OFS ATTEN"), v => Assert.Equal(0, v));
            Assert.All(bench.Sim.Dut.StoredCalArrays["RF: SYNTH OFS ATTEN"], v => Assert.Equal(0, v));
            Assert.Equal(bandcross, bench.Array("RF: SYNTH BANDCROSS FREQ")[11]);
        }

        [Fact]
        public void FactoryRestoreDefaultsEachIqArray()
        {
            Bench bench = new Bench();
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(206));
            Assert.All(bench.Array("BB: IQ QUAD"), v => Assert.Equal(0, v));
            Assert.Empty(bench.Sim.Dut.ReportedErrors);
        }

        [Fact]
        public void FactoryRestoreFailsWhenTheDutRefusesAnArray()
        {
            Bench bench = new Bench();
            bench.Sim.Dut.FactoryCalArrays.Remove("BB: IQ QUAD");
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(206));
            Assert.Contains("Err_Cal_IQ_Failure", bench.Sim.Dut.ReportedErrors);
        }
    }
}
