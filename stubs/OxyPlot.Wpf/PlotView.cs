// Stand-in for the plot renderer OxyPlot.Wpf, which the NuGet registry here does not serve.
// It holds the PlotModel that the program hands it and updates it, so that its axes exist, but draws nothing;
// on Windows the real OxyPlot.Wpf package takes its place and draws the histogram.
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf
{
    public class PlotView : Control
    {
        private PlotModel model;

        public PlotModel Model
        {
            get { return model; }
            set
            {
                model = value;
                InvalidatePlot(true);
            }
        }

        public PlotModel ActualModel
        {
            get { return model; }
        }

        public void InvalidatePlot(bool updateData)
        {
            ((IPlotModel)model)?.Update(updateData);
        }
    }
}
