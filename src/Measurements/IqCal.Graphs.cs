/*
 * Sets up the plots of internal IQ calibration results against calibration frequency: one graph
 * with three DAC-value curves and one graph with a single gain-ratio curve. Both methods style
 * each curve explicitly and turn off the graphing service's automatic color and symbol choice.
 * Both take the X-axis range from the first and last entries of mCalArrayFreqIndex, so that list
 * must be filled before either method is called. No data points are added in these methods; they
 * only configure and attach curves.
 */
namespace Agilent.CalTest.Modules.MxgCalibration.Measurements {
    using Agilent.CalTest.ModuleCommon;
    using Agilent.CalTest.Common;
    using Agilent.Gondor.Base;
    using System.Drawing;

    public partial class IqCal : MxgAdjustmentBase {

        //*************************************************
        //Create graphs of IQ cal data
        //*************************************************
        private void CreateIqRfOutCalGraphs(IXYGraphProperties graph, IXYCurveProperties[] curves) {

            // Only the first three colors are used below, and their order ties each DAC curve to a
            // fixed color.
            Color[] CurveColors = new Color[] {	Color.Green,
													Color.Blue,
													Color.Red,
													Color.Purple,
													Color.Orange,
													Color.Gray,
													Color.GreenYellow,
													Color.LightBlue,
													Color.Pink,
													Color.Magenta 
												 };

            // Fills the caller's array in place, so it needs room for at least three entries;
            // slots 0 to 2 are replaced by fresh curve properties from the graphing service.
            curves[0] = GraphingService.GetCurveProperties();
            curves[0].Color = CurveColors[0];
            curves[0].SymbolType = SymbolType.Star4;
            curves[0].Label = "IQ Quad DAC (Bits)";

            curves[1] = GraphingService.GetCurveProperties();
            curves[1].Color = CurveColors[1];
            curves[1].SymbolType = SymbolType.Star4;
            curves[1].Label = "I Spitfire Offset DAC (Bits)";

            curves[2] = GraphingService.GetCurveProperties();
            curves[2].Color = CurveColors[2];
            curves[2].SymbolType = SymbolType.Star4;
            curves[2].Label = "Q Spitfire Offset DAC (Bits)";

            graph.Name = "Internal IQ Calibration";
            graph.Title = "IQ DAC Values vs Freq";
            graph.YAxisLabel = "DAC Value (Bits)";
            graph.XAxisLabel = "Cal Freq (GHz)";
            // The first entry becomes the axis minimum and the last the maximum, so a list holding
            // a single frequency gives a zero-width axis.
            graph.XAxisMin = mCalArrayFreqIndex[0];
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            // With both auto modes off, the service keeps the colors and Star4 symbols set above
            // instead of assigning its own.
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curves[0]);
            GraphingService.PlotCurveOnGraph(graph, curves[1]);
            GraphingService.PlotCurveOnGraph(graph, curves[2]);
        }

        //*************************************************
        //Create graphs of IQ Gain Ratio
        //*************************************************
        private void CreateIqGainRatioGraph(IXYGraphProperties graph, IXYCurveProperties curve) {

            Color[] CurveColors = new Color[] {	Color.Green,
													Color.Blue,
													Color.Red,
													Color.Purple,
													Color.Orange,
													Color.Gray,
													Color.GreenYellow,
													Color.LightBlue,
													Color.Pink,
													Color.Magenta 
												 };

            // Unlike the DAC graph, this curve object comes from the caller and is only restyled
            // here. Index 3 gives purple, distinct from the green, blue and red DAC curves.
            curve.Color = CurveColors[3];
            curve.SymbolType = SymbolType.Star4;
            curve.Label = "IQ Gain Ratio";

            graph.Name = "IQ Gain Ratio";
            graph.Title = "IQ Gain Ratio vs Freq";
            graph.YAxisLabel = "Mathamatical Multiplier";
            graph.XAxisLabel = "Cal Freq (GHz)";
            graph.XAxisMin = mCalArrayFreqIndex[0];
            graph.XAxisMax = mCalArrayFreqIndex[mCalArrayFreqIndex.Count - 1];
            graph.YAxisMaxAutoScale = true;
            graph.YAxisMinAutoScale = true;
            graph.CurveColorAutoMode = false;
            graph.SymbolTypeAutoMode = false;
            GraphingService.PlotCurveOnGraph(graph, curve);
        }

    }

}
