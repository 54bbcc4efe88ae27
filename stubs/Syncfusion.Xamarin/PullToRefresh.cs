// Stand-in for Syncfusion.SfPullToRefresh.XForms (SfPullToRefresh): holds PullableContent; the text platform's
// `pull` sets IsRefreshing and raises Refreshing.
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Text;

namespace Syncfusion.SfPullToRefresh.XForms
{
    public enum TransitionType
    {
        Push,
        SlideOnTop
    }

    public class SfPullToRefresh : Xamarin.Forms.View, ITextControl
    {
        public static readonly BindableProperty IsRefreshingProperty = BindableProperty.Create(nameof(IsRefreshing), typeof(bool), typeof(SfPullToRefresh), false);
        public static readonly BindableProperty PullableContentProperty = BindableProperty.Create(nameof(PullableContent), typeof(Xamarin.Forms.View), typeof(SfPullToRefresh));

        private bool isRefreshing;
        private Xamarin.Forms.View pullableContent;

        public event EventHandler Refreshing;

        public bool IsRefreshing
        {
            get => isRefreshing;
            set
            {
                if (isRefreshing != value)
                {
                    isRefreshing = value;
                    OnPropertyChanged();
                }
            }
        }

        public Xamarin.Forms.View PullableContent
        {
            get => pullableContent;
            set
            {
                if (pullableContent != null)
                {
                    pullableContent.Parent = null;
                }
                pullableContent = value;
                if (value != null)
                {
                    value.Parent = this;
                }
                OnPropertyChanged();
            }
        }

        public Color ProgressBackgroundColor { get; set; }
        public double RefreshContentHeight { get; set; } = 48;
        public double RefreshContentWidth { get; set; } = 48;
        public double PullingThreshold { get; set; } = 200;
        public TransitionType TransitionMode { get; set; }

        public override IEnumerable<Element> LogicalChildren => pullableContent == null ? new Element[0] : new Element[] { pullableContent };

        public IEnumerable<string> Render() => IsRefreshing ? new[] { "(refreshing)" } : new string[0];

        /// <summary>
        /// Refreshing is raised at once, with no drag or threshold, whereas SfPullToRefresh raises
        /// it only after the content is pulled past PullingThreshold.
        /// </summary>
        public bool Pull()
        {
            if (!IsEnabled || IsRefreshing)
            {
                return false;
            }
            IsRefreshing = true;
            Refreshing?.Invoke(this, EventArgs.Empty);
            return true;
        }
    }
}
