// Stand-in for Syncfusion.SfChart.XForms (SfChart, its axes, series, behaviours, legend and event args): the chart
// keeps what it is given and the text platform shows one summary line counting each series' points.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Syncfusion.SfDataGrid.XForms;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.SfChart.XForms
{
    public enum EdgeLabelsDrawingMode
    {
        Center,
        Shift,
        Hide
    }

    public enum AxisElementPosition
    {
        Inside,
        Outside
    }

    public enum ChartPolarAngle
    {
        Rotate0,
        Rotate180
    }

    public enum ChartLegendIcon
    {
        None,
        SeriesType,
        Circle
    }

    public enum SplineType
    {
        Natural,
        Cardinal
    }

    public class ChartTitle
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
    }

    public class ChartAxisTitle : ChartTitle
    {
        public Thickness Margin { get; set; }
        public double FontSize { get; set; }
    }

    public class ChartAxisLabelStyle
    {
        public string LabelFormat { get; set; }
        public Color TextColor { get; set; }
        public AxisElementPosition LabelsPosition { get; set; }
    }

    public class ChartLineStyle
    {
        public Color StrokeColor { get; set; }
    }

    public class ChartTrackballAxisLabelStyle
    {
        public Color BackgroundColor { get; set; }
        public Color BorderColor { get; set; }
    }

    public abstract class ChartAxis
    {
        public ChartAxisTitle Title { get; set; } = new ChartAxisTitle();
        public ChartAxisLabelStyle LabelStyle { get; set; } = new ChartAxisLabelStyle();
        public ChartLineStyle AxisLineStyle { get; set; } = new ChartLineStyle();
        public ChartTrackballAxisLabelStyle TrackballLabelStyle { get; set; } = new ChartTrackballAxisLabelStyle();
        public DataTemplate TrackballLabelTemplate { get; set; }
        public double LabelRotationAngle { get; set; }
        public EdgeLabelsDrawingMode EdgeLabelsDrawingMode { get; set; }
        public bool ShowMajorGridLines { get; set; } = true;
        public bool ShowTrackballInfo { get; set; }
        public bool OpposedPosition { get; set; }
        public AxisElementPosition TickPosition { get; set; } = AxisElementPosition.Outside;
        public ChartPolarAngle PolarAngle { get; set; }
    }

    public class CategoryAxis : ChartAxis
    {
    }

    public abstract class RangeAxisBase : ChartAxis
    {
    }

    public class NumericalAxis : RangeAxisBase
    {
        public double? Minimum { get; set; }
        public double? Maximum { get; set; }
        public double? Interval { get; set; }
    }

    public abstract class ChartSeries
    {
        public IEnumerable ItemsSource { get; set; }
        public string XBindingPath { get; set; }
        public string Label { get; set; }
        public Color Color { get; set; }
        public double Opacity { get; set; } = 1;
        public bool IsVisible { get; set; } = true;
        public bool EnableTooltip { get; set; }
        public bool EnableDataPointSelection { get; set; }
        public ChartLegendIcon LegendIcon { get; set; } = ChartLegendIcon.SeriesType;
        public DataTemplate TooltipTemplate { get; set; }
    }

    public abstract class CartesianSeries : ChartSeries
    {
        public RangeAxisBase YAxis { get; set; }
    }

    public abstract class XyDataSeries : CartesianSeries
    {
        public string YBindingPath { get; set; }
    }

    public class SplineSeries : XyDataSeries
    {
        public SplineType SplineType { get; set; }
    }

    public class AreaSeries : XyDataSeries
    {
        public Color StrokeColor { get; set; }
    }

    public class SplineAreaSeries : AreaSeries
    {
        public SplineType SplineType { get; set; }
    }

    public class ChartSeriesCollection : ObservableCollection<ChartSeries>
    {
    }

    public abstract class ChartBehavior
    {
    }

    public class ChartTooltipBehavior : ChartBehavior
    {
        public double BorderWidth { get; set; }
        public Color TextColor { get; set; }
    }

    public class ChartZoomPanBehavior : ChartBehavior
    {
        public bool EnableSelectionZooming { get; set; }
        public bool EnableDoubleTap { get; set; } = true;
    }

    public class ChartBehaviorCollection : ObservableCollection<ChartBehavior>
    {
    }

    public class ChartLegend
    {
    }

    public class LegendItem
    {
        public ChartSeries Series { get; set; }
    }

    public class ChartPointInfo
    {
        public object DataPoint { get; set; }
    }

    public class ChartLegendItemClickedEventArgs : EventArgs
    {
        public LegendItem LegendItem { get; set; }
    }

    public class ChartSelectionEventArgs : EventArgs
    {
        public int SelectedDataPointIndex { get; set; } = -1;
    }

    public class ChartTrackballCreatedEventArgs : EventArgs
    {
        public ObservableCollection<ChartPointInfo> ChartPointsInfo { get; } = new ObservableCollection<ChartPointInfo>();
    }

    public class SfChart : Xamarin.Forms.View, ITextControl
    {
        public ChartTitle Title { get; set; } = new ChartTitle();
        public ChartAxis PrimaryAxis { get; set; }
        public ChartSeriesCollection Series { get; set; } = new ChartSeriesCollection();
        public ChartBehaviorCollection ChartBehaviors { get; set; } = new ChartBehaviorCollection();
        public ChartLegend Legend { get; set; }

        // Raised by touching the drawn chart, which the text screen does not draw.
#pragma warning disable CS0067
        public event EventHandler<ChartLegendItemClickedEventArgs> LegendItemClicked;
        public event EventHandler<ChartSelectionEventArgs> SelectionChanged;
        public event EventHandler<ChartTrackballCreatedEventArgs> TrackballCreated;
        public event EventHandler SeriesRendered;
#pragma warning restore CS0067

        public IEnumerable<string> Render()
        {
            var parts = Series.Select(s => (s.Label ?? (s as XyDataSeries)?.YBindingPath ?? s.GetType().Name)
                + (s.IsVisible ? " " + StandIn.Snapshot(s.ItemsSource).Count + " points" : " hidden"));
            var title = string.IsNullOrEmpty(Title?.Text) ? "" : " " + Title.Text;
            yield return $"chart{title}: " + (Series.Count == 0 ? "no series" : string.Join(", ", parts));
        }
    }
}
