// Stand-in for Syncfusion.XForms.ProgressBar: SfCircularProgressBar (its Content is shown; nothing is drawn or
// animated), SfStepProgressBar holding StepViews, and StepView, which the text platform shows as its status and its
// PrimaryFormattedText on one line, e.g. `(Completed) File Name:x.ENC Size:12 bytes`.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Text.RegularExpressions;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.XForms.ProgressBar
{
    public enum EasingEffects
    {
        Linear,
        SinIn,
        SinOut,
        BackOut
    }

    public enum StepOrientation
    {
        Horizontal,
        Vertical
    }

    public enum StepStatus
    {
        NotStarted,
        InProgress,
        Completed
    }

    public class SfCircularProgressBar : Xamarin.Forms.View
    {
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create(nameof(Progress), typeof(double), typeof(SfCircularProgressBar), 0d);

        private double progress;
        private Xamarin.Forms.View content;

        public double Progress
        {
            get => progress;
            // The new Progress is stored at once, whereas SfCircularProgressBar animates its track
            // to the new value.
            set
            {
                progress = value;
                OnPropertyChanged();
            }
        }

        public Xamarin.Forms.View Content
        {
            get => content;
            set
            {
                if (content != null)
                {
                    content.Parent = null;
                }
                content = value;
                if (value != null)
                {
                    value.Parent = this;
                }
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// These settings are only stored here, whereas SfCircularProgressBar runs a looping
        /// animation while IsIndeterminate is true.
        /// </summary>
        public bool IsIndeterminate { get; set; }
        public double IndeterminateAnimationDuration { get; set; }
        public EasingEffects EasingEffect { get; set; }
        public Color TrackColor { get; set; }
        public Color ProgressColor { get; set; }

        public override IEnumerable<Element> LogicalChildren => content == null ? new Element[0] : new Element[] { content };
    }

    public class StepView : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty StatusProperty = BindableProperty.Create(nameof(Status), typeof(StepStatus), typeof(StepView), StepStatus.NotStarted);

        private StepStatus status;
        private FormattedString primaryFormattedText;

        public StepStatus Status
        {
            get => status;
            set
            {
                status = value;
                OnPropertyChanged();
            }
        }

        public FormattedString PrimaryFormattedText
        {
            get => primaryFormattedText;
            set
            {
                if (primaryFormattedText != null)
                {
                    primaryFormattedText.Parent = null;
                }
                primaryFormattedText = value;
                if (value != null)
                {
                    value.Parent = this;
                }
                OnPropertyChanged();
            }
        }

        public override IEnumerable<Element> LogicalChildren => primaryFormattedText == null ? new Element[0] : new Element[] { primaryFormattedText };

        public bool HidesChildren => true;

        public IEnumerable<string> Render()
        {
            var text = string.Concat(primaryFormattedText?.Spans.Select(s => s.Text) ?? new string[0]);
            yield return ($"({Status}) " + Regex.Replace(text, @"\s+", " ").Trim()).Trim();
        }
    }

    public class SfStepProgressBar : Xamarin.Forms.View
    {
        public SfStepProgressBar()
        {
            Children.CollectionChanged += OnChildrenChanged;
        }

        public StepOrientation Orientation { get; set; }

        public ObservableCollection<StepView> Children { get; } = new ObservableCollection<StepView>();

        public override IEnumerable<Element> LogicalChildren => Children.ToList();

        private void OnChildrenChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (StepView step in e.OldItems ?? new StepView[0])
            {
                step.Parent = null;
            }
            foreach (StepView step in e.NewItems ?? new StepView[0])
            {
                step.Parent = this;
            }
        }
    }
}
