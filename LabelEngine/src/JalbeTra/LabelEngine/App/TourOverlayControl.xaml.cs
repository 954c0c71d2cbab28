using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace JalbeTra.LabelEngine.App;

// The screen is dimmed, a rounded hole opens around the element the current step is
// about, and a callout card walks through the steps one at a time.
//
// A step's GetTarget can return null or something off-screen - the callout then centers
// over a plain dim instead. Going on and going back work the same either way; the hole
// just isn't there to point at.
public partial class TourOverlayControl : UserControl
{
    private IReadOnlyList<TourStep> _steps = Array.Empty<TourStep>();
    private int _index;
    private bool _suppressOptOutEvents;

    public event Action? Closed;
    public event Action<bool>? OptOutChanged;
    public event Action<bool>? GlobalOptOutChanged;

    public TourOverlayControl()
    {
        InitializeComponent();
    }

    public void Start(IReadOnlyList<TourStep> steps, bool tourOptedOut = false, bool globallyOptedOut = false)
    {
        if (steps.Count == 0) return;

        _steps = steps;
        _index = 0;
        _suppressOptOutEvents = true;
        OptOutCheckBox.IsChecked = tourOptedOut;
        GlobalOptOutCheckBox.IsChecked = globallyOptedOut;
        _suppressOptOutEvents = false;
        Visibility = Visibility.Visible;
        ShowStep();
    }

    private void ShowStep()
    {
        var step = _steps[_index];

        step.OnEnter?.Invoke();

        StepCounterText.Text = $"Step {_index + 1} of {_steps.Count}";
        TitleText.Text = step.Title;
        BodyText.Text = step.Body;
        BackButton.IsEnabled = _index > 0;
        NextButton.Content = _index == _steps.Count - 1 ? "Finish" : "Next";

        OptOutCheckBox.Visibility = step.ShowOptOutCheckbox ? Visibility.Visible : Visibility.Collapsed;
        GlobalOptOutCheckBox.Visibility = step.ShowOptOutCheckbox ? Visibility.Visible : Visibility.Collapsed;

        // The target may be mid-layout (a tab just switched, a panel just appeared). Defer
        // one pass before measuring so its bounds are the real ones, not this frame's
        // guess - PositionForCurrentStep handles target == null by centering over a plain dim.
        Dispatcher.InvokeAsync(PositionForCurrentStep, System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void OptOutCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressOptOutEvents) return;
        OptOutChanged?.Invoke(OptOutCheckBox.IsChecked == true);
    }

    private void GlobalOptOutCheckBox_CheckedChanged(object sender, RoutedEventArgs e)
    {
        if (_suppressOptOutEvents) return;
        GlobalOptOutChanged?.Invoke(GlobalOptOutCheckBox.IsChecked == true);
    }

    private void PositionForCurrentStep()
    {
        var target = _steps[_index].GetTarget?.Invoke();
        Rect? targetBounds = null;
        if (target != null && target.IsVisible && target.ActualWidth > 0 && target.ActualHeight > 0)
        {
            var origin = target.TransformToVisual(RootGrid).Transform(new Point(0, 0));
            targetBounds = new Rect(origin, new Size(target.ActualWidth, target.ActualHeight));
        }

        UpdateSpotlight(targetBounds);
        PositionCallout(targetBounds);
    }

    // One combined geometry (outer rect minus a rounded rect at the current target's own
    // bounds) is the hole, always recomputed from the step's live bounds.
    private void UpdateSpotlight(Rect? targetBounds)
    {
        var outer = new RectangleGeometry(new Rect(0, 0, RootGrid.ActualWidth, RootGrid.ActualHeight));

        if (!targetBounds.HasValue)
        {
            DimPath.Data = outer;
            return;
        }

        var padding = 6d;
        var bounds = targetBounds.Value;
        var hole = new RectangleGeometry(
            new Rect(bounds.X - padding, bounds.Y - padding, bounds.Width + padding * 2, bounds.Height + padding * 2),
            8, 8);

        DimPath.Data = new CombinedGeometry(GeometryCombineMode.Exclude, outer, hole);
    }

    private void PositionCallout(Rect? bounds)
    {
        // CalloutCard is a child of CalloutLayer (a Canvas), which has no size constraint of
        // its own - so the card is still at its natural auto-size here. Measure first so
        // DesiredSize reflects the height the body text needs at the 300px max width, or the
        // card (centered on the viewport when the step has no target) lands above true center
        // by half of its own height.
        CalloutCard.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = CalloutCard.DesiredSize;
        var canvasWidth = RootGrid.ActualWidth;
        var canvasHeight = RootGrid.ActualHeight;

        double left, top;
        if (bounds.HasValue)
        {
            var targetRect = bounds.Value;
            left = targetRect.Left;
            top = targetRect.Bottom + 16;
            if (top + size.Height > canvasHeight - 16)
                top = targetRect.Top - size.Height - 16;
        }
        else
        {
            left = (canvasWidth - size.Width) / 2;
            top = (canvasHeight - size.Height) / 2;
        }

        left = Math.Max(16, Math.Min(left, canvasWidth - size.Width - 16));
        top = Math.Max(16, Math.Min(top, canvasHeight - size.Height - 16));

        Canvas.SetLeft(CalloutCard, left);
        Canvas.SetTop(CalloutCard, top);
    }

    // The target's bounds move when the window is resized, so follow them here rather
    // than requiring every caller to notify the overlay separately.
    private void RootGrid_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (Visibility != Visibility.Visible || _steps.Count == 0) return;
        PositionForCurrentStep();
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_index >= _steps.Count - 1)
        {
            Finish();
            return;
        }
        _index++;
        ShowStep();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (_index <= 0) return;
        _index--;
        ShowStep();
    }

    private void Skip_Click(object sender, RoutedEventArgs e) => Finish();

    private void Finish()
    {
        Visibility = Visibility.Collapsed;
        _steps = Array.Empty<TourStep>();
        Closed?.Invoke();
    }
}
