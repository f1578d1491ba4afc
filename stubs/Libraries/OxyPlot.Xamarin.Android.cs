// Stand-in for OxyPlot.Xamarin.Android and the OxyPlot 1.x members it shipped with (not the program): the PlotView holds its PlotModel (served OxyPlot.Core 2.2.0) and draws nothing; the dump shows a one-line summary of the model.
using System.Linq;
using Android.Content;
using Android.Util;
using Android.Views;
using OxyPlot.Legends;
using OxyPlot.Series;

namespace OxyPlot.Xamarin.Android
{
    public class PlotView : View
    {
        public PlotView(Context context) : base(context) { }
        public PlotView(Context context, IAttributeSet attrs) : base(context, attrs) { }
        public PlotModel Model { get; set; }
        public int InvalidateCount { get; private set; }
        public void InvalidatePlot(bool updateData = true)
        {
            InvalidateCount++;
            if (Model is IPlotModel m) { try { m.Update(updateData); } catch (System.Exception) { } }
        }

        internal override string DumpText
        {
            get
            {
                if (Model == null) return "plot: none";
                var points = Model.Series.OfType<OxyPlot.Series.DataPointSeries>().Sum(s => s.Points.Count + (s.ItemsSource == null ? 0 : s.ItemsSource.Cast<object>().Count()));
                return $"plot: {Model.Title} series={Model.Series.Count} points={points} axes={Model.Axes.Count}".Replace("  ", " ");
            }
        }
    }
}

namespace OxyPlot
{
    // The app was written against OxyPlot 1.x; OxyPlot 2.2.0 moved these members, so they map onto their new places.
    public static class OxyPlot1Members
    {
        extension(PlotModel model)
        {
            public OxyColor LegendTextColor
            {
                get => model.Legends.Count > 0 ? model.Legends[0].LegendTextColor : OxyColors.Automatic;
                set { if (model.Legends.Count == 0) model.Legends.Add(new Legend()); model.Legends[0].LegendTextColor = value; }
            }
        }

        extension(LineSeries series)
        {
            public bool Smooth
            {
                get => series.InterpolationAlgorithm != null;
                set => series.InterpolationAlgorithm = value ? InterpolationAlgorithms.CanonicalSpline : null;
            }
        }
    }
}
