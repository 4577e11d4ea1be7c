/*
 * Checks how the module lists, orders and initialises its operations and what every run writes to
 * the log, then runs the operations that only touch DUT cal data. Ids and ListOperations return
 * tuples of id, group name and description for a bench's model and firmware. AssertOrdered checks
 * that the ids in FixedOrder come first and keep that list's relative order, with any others after
 * them. The DutOnlyOperationTests compare the DUT's live, stored, backup and factory arrays after
 * a run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Agilent.CalTest.Modules.MxgCalibration.Measurements;
using Agilent.TMFramework.ComponentModel;
using Xunit;

namespace MxgCalibration.Tests
{
    public class ModuleTests
    {
        private static List<int> Ids(Bench bench)
        {
            // Start must come before ListOperations, which yields id, group and description
            // tuples; only the ids are kept here.
            return bench.Start().ListOperations().Select(op => op.Item1).ToList();
        }

        private static readonly int[] FixedOrder = { 100, 400, 101, 102, 103, 110, 111, 112, 113, 114, 115, 116, 117,
            402, 120, 420, 121, 421, 125, 425, 122, 422, 123, 423, 126, 124, 424, 130, 134, 132, 133,
            200, 201, 202, 203, 204, 205, 207, 211, 212, 213, 215, 147 };

        /// <summary>The fixed order first, then the rest in the order found.</summary>
        private static void AssertOrdered(List<int> ids)
        {
            // The fixed ids found, in the order the module listed them.
            List<int> known = ids.Where(id => FixedOrder.Contains(id)).ToList();
            // They must form a prefix: with ids 100, 101, 901 the prefix 100, 101 matches, while
            // 901, 100 fails because the first id is not a fixed one.
            Assert.Equal(known, ids.Take(known.Count).ToList());
            // Sorting the known ids by their FixedOrder position must not change them, so 101 may
            // not appear before 100.
            Assert.Equal(known.OrderBy(id => System.Array.IndexOf(FixedOrder, id)).ToList(), known);
        }

        [Fact]
        public void ListsOperationsByModelAndFirmware()
        {
            List<System.Tuple<int, string, string>> rf = new Bench("N5182B", "B.01.20").Start().ListOperations();
            List<int> rfIds = rf.Select(op => op.Item1).ToList();
            AssertOrdered(rfIds);
            Assert.Contains(206, rfIds);
            Assert.Contains(111, rfIds);
            Assert.All(new[] { 120, 121, 901, 902 }, id => Assert.Contains(id, rfIds));
            // The RF model lists no ids from 400 to 499 and no 131.
            Assert.DoesNotContain(rfIds, id => id >= 400 && id < 500 || id == 131);
            Assert.Equal("MOAB Alignments", rf.Find(op => op.Item1 == 111).Item2);
            Assert.Equal("Carronade Alignments", rf.Find(op => op.Item1 == 206).Item2);
            Assert.Equal("Back up Cal Files", rf.Find(op => op.Item1 == 147).Item3);

            List<System.Tuple<int, string, string>> mw = new Bench("N5183B", "A.01.05").Start().ListOperations();
            List<int> mwIds = mw.Select(op => op.Item1).ToList();
            AssertOrdered(mwIds);
            // The model with MW arrays lists nothing from 200 to 299, nothing from 120 to 124, and
            // no 131.
            Assert.DoesNotContain(mwIds, id => id >= 200 && id < 300 || id >= 120 && id <= 124 || id == 131);
            Assert.Contains(111, mwIds);
            Assert.All(new[] { 420, 421 }, id => Assert.Contains(id, mwIds));
            // On this model every id below 200 or from 400 to 499 belongs to the same group.
            Assert.All(mw.Where(op => op.Item1 < 200 || op.Item1 >= 400 && op.Item1 < 500), op => Assert.Equal("RF/uW Alignments", op.Item2));

            Assert.DoesNotContain(Ids(new Bench("N5172B", "B.01.20")), id => id == 110 || id == 111 || id == 112 || id == 114 || id == 116);
            // The earlier firmware leaves 214 as the only id from 211 to 215.
            Assert.Equal(new[] { 214 }, Ids(new Bench("N5182B", "B.01.05")).Where(id => id >= 211 && id <= 215));
        }

        [Fact]
        public void InitialisesAnOperationFromItsSerialFile()
        {
            Bench bench = new Bench();
            bench.Start();
            File.WriteAllText(Path.Combine(bench.WorkDir, "Op206Serial.csv"), "RunName,Evening run\n");
            // The algorithm for 206 is built after its serial file is written, and its RunName
            // property must be read from that file.
            object op = bench.Module.GetCalTestAlgorithm(206);
            Assert.Equal("Evening run", op.GetType().GetProperty("RunName").GetValue(op));
        }

        [Fact]
        public void LogsOneHeaderAndOneFooterPerOperation()
        {
            Bench bench = new Bench();
            // A 60-character option must end up as a line of 20 spaces and its last four X, so
            // long option text is wrapped onto an indented line.
            bench.Sim.Dut.Options.Add(new string('X', 60));
            Assert.Equal(PrimaryOutcome.Pass, bench.Run(111));
            Assert.Equal(1, bench.Count("Instrument ID:"));
            Assert.Equal(1, bench.Count("Cal/Test Status:    PASSED"));
            Assert.Equal(1, bench.Count("Module Description: MXG calibration module"));
            Assert.Contains(new string(' ', 20) + "XXXX" + System.Environment.NewLine, bench.Log.ToString());
            // Each run must leave the DUT off its alternate queue.
            Assert.False(bench.Sim.Dut.OnAlternateQueue);
        }

        [Fact]
        public void ReadsTheHouseStandardFlag()
        {
            Bench bench = new Bench();
            // The flag's text True must set the measurement's house standard property.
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
            // Backup must copy the stored array into the backup set unchanged.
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
            // Zeroing the offset attenuation must not touch the synth bandcross array.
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
            // Without a factory copy of QUAD the DUT cannot restore it, so 206 fails and reports
            // an IQ failure.
            bench.Sim.Dut.FactoryCalArrays.Remove("BB: IQ QUAD");
            Assert.Equal(PrimaryOutcome.Fail, bench.Run(206));
            Assert.Contains("Err_Cal_IQ_Failure", bench.Sim.Dut.ReportedErrors);
        }
    }
}
