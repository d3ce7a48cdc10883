using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace DalveLio.UI.IxtelinControls;

/// <summary>
/// Progress ring drawn into two template Paths: a full track circle and an indicator arc of Angle
/// degrees. When determinate, Angle follows Value. When indeterminate, PART_Root spins and Angle
/// swings.
/// </summary>
[TemplatePart(Name = "PART_TrackArcPath", Type = typeof(Path))]
[TemplatePart(Name = "PART_IndicatorArcPath", Type = typeof(Path))]
[TemplatePart(Name = "PART_Root", Type = typeof(UIElement))]
public class IxtelinCircularProgressBar : ProgressBar
{
    #region DependencyProperties

    // Register the StrokeThickness DependencyProperty
    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register("StrokeThickness", // Name of the property
            typeof(double), // Property type
            typeof(IxtelinCircularProgressBar), // Owner type
            new PropertyMetadata(5.0, OnStrokeThicknessChanged) // Default value and callback
        );

    // Property wrapper for StrokeThickness
    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    // Callback when StrokeThickness changes
    private static void OnStrokeThicknessChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var progressBar = (sender as IxtelinCircularProgressBar)!;

        // Thickness changes both the radius and the stroke of each arc, so both are redrawn.
        progressBar.RenderTrackArc();
        progressBar.RenderIndicatorArc();
    }

    // Register the Angle DependencyProperty
    public static readonly DependencyProperty AngleProperty =
        DependencyProperty.Register("Angle", // Name of the property
            typeof(double), // Property type
            typeof(IxtelinCircularProgressBar), // Owner type
            new PropertyMetadata(0.0, OnAngleChanged) // Default value and callback
        );

    // Property wrapper for Angle
    protected double Angle
    {
        // Degrees from 0 to 360, set by RefreshAngle or by the indeterminate animation.
        get => (double)GetValue(AngleProperty);
        set => SetValue(AngleProperty, value);
    }

    private static void OnAngleChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var progressBar = (sender as IxtelinCircularProgressBar)!;

        // Only the indicator depends on Angle; the track is always a full circle.
        progressBar.RenderIndicatorArc();
    }

    #endregion

    #region Static Constructor

    static IxtelinCircularProgressBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(IxtelinCircularProgressBar),
            new FrameworkPropertyMetadata(typeof(IxtelinCircularProgressBar)));
        // IsIndeterminate is hooked through metadata so the control starts and stops its own
        // animations without template triggers.
        IsIndeterminateProperty.OverrideMetadata(typeof(IxtelinCircularProgressBar),
            new FrameworkPropertyMetadata(OnIsIndeterminateChanged));
    }

    /// <summary>
    /// Default constructor.
    /// </summary>
    public IxtelinCircularProgressBar()
    {
        // Hiding stops the animations and showing restarts them, so a hidden ring does not keep
        // animating.
        IsVisibleChanged += (d, e) => { UpdateIndeterminateAnimation(); };
    }

    /// <summary>
    /// Is called when the IsIndeterminateProperty is updated on the owner DependencyObject instance.
    /// </summary>
    /// <param name="d"></param>
    /// <param name="e"></param>
    private static void OnIsIndeterminateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var progressBar = (IxtelinCircularProgressBar)d;

        // Required for the Automation Peer
        if (UIElementAutomationPeer.FromElement(progressBar) is ProgressBarAutomationPeer peer)
        {
            peer.InvalidatePeer();
        }

        progressBar.UpdateIndeterminateAnimation();

        // Removing the animation reverts Angle to its last set value, which went stale while
        // indeterminate, so it is recomputed from Value.
        if (!(bool)e.NewValue)
        {
            progressBar.RefreshAngle();
        }
    }

    #endregion

    #region TemplatePart resources

    /// <summary>
    /// These stay null until the template is applied, or for good if the template lacks the part.
    /// </summary>
    private UIElement? _part_root;

    private Path? _part_trackArcPath;
    private PathFigure? _trackArcFigure;
    private ArcSegment? _trackArcSegment;

    private Path? _part_indicatorArcPath;
    private PathFigure? _indicatorArcFigure;
    private ArcSegment? _indicatorArcSegment;

    /// <summary>
    /// Prevents starting a second set of animations and makes stopping happen once.
    /// </summary>
    private bool _isAnimationPlaying;

    #endregion

    #region Event Handlers

    public override void OnApplyTemplate()
    {
        _part_root = GetTemplateChild("PART_Root") as UIElement;

        _part_trackArcPath = GetTemplateChild("PART_TrackArcPath") as Path;
        _part_indicatorArcPath = GetTemplateChild("PART_IndicatorArcPath") as Path;

        // Before layout, ActualWidth is 0 and this draws nothing; OnRenderSizeChanged draws it
        // later.
        RenderTrackArc();

        if (IsIndeterminate)
        {
            UpdateIndeterminateAnimation();
        }
        else
        {
            RefreshAngle();
        }
    }

    /// <inheritdoc />
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);

        RenderTrackArc();
        RenderIndicatorArc();
    }

    /// <inheritdoc />
    protected override void OnMinimumChanged(double oldMinimum, double newMinimum)
    {
        base.OnMinimumChanged(oldMinimum, newMinimum);

        if (!IsIndeterminate)
        {
            RefreshAngle();
        }
    }

    /// <inheritdoc />
    protected override void OnMaximumChanged(double oldMaximum, double newMaximum)
    {
        base.OnMaximumChanged(oldMaximum, newMaximum);

        if (!IsIndeterminate)
        {
            RefreshAngle();
        }
    }

    /// <inheritdoc />
    protected override void OnValueChanged(double oldValue, double newValue)
    {
        base.OnValueChanged(oldValue, newValue);

        if (!IsIndeterminate)
        {
            RefreshAngle();
        }
    }

    #endregion

    #region Indeterminate animation

    private void UpdateIndeterminateAnimation()
    {
        // With no template there is nothing to rotate; OnApplyTemplate calls this again.
        if (_part_root == null)
        {
            return;
        }

        if (IsIndeterminate && IsVisible)
        {
            if (!_isAnimationPlaying)
            {
                // Rotation goes 0→90 in the first second and 90→360 in the next, so each 2 s cycle
                // turns slowly, then fast.
                var rotationAnimation = new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = TimeSpan.FromSeconds(0),
                    Duration = TimeSpan.FromSeconds(2),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                rotationAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(0, TimeSpan.FromSeconds(0)));
                rotationAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(90, TimeSpan.FromSeconds(1)));
                rotationAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(360, TimeSpan.FromSeconds(2)));

                // Rotate around the centre rather than the top-left corner.
                _part_root.RenderTransformOrigin = new Point(0.5, 0.5);
                _part_root.RenderTransform = new RotateTransform();
                _part_root.RenderTransform.BeginAnimation(RotateTransform.AngleProperty, rotationAnimation);

                var angleAnimation = new DoubleAnimationUsingKeyFrames
                {
                    BeginTime = TimeSpan.FromSeconds(0),
                    Duration = TimeSpan.FromSeconds(2),
                    RepeatBehavior = RepeatBehavior.Forever
                };
                // The arc grows from 20° to 180° while the rotation is slow and shrinks back while
                // it is fast.
                angleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(20, TimeSpan.FromSeconds(0)));
                angleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(180, TimeSpan.FromSeconds(1)));
                angleAnimation.KeyFrames.Add(new EasingDoubleKeyFrame(20, TimeSpan.FromSeconds(2)));

                // Each animated frame raises OnAngleChanged, which redraws the indicator.
                BeginAnimation(AngleProperty, angleAnimation);

                _isAnimationPlaying = true;
            }
        }
        else
        {
            if (_isAnimationPlaying)
            {
                // Passing null removes the animation and returns the property to its base value.
                _part_root.RenderTransform?.BeginAnimation(RotateTransform.AngleProperty, null);
                BeginAnimation(AngleProperty, null);

                _isAnimationPlaying = false;
            }
        }
    }

    #endregion

    #region Angle/Value Converter

    /// <summary>
    /// Maps Value to degrees. Example: Value 30 with Minimum 0 and Maximum 120 gives 0.25, so 90°;
    /// Value 100 with Minimum 50 and Maximum 150 gives 0.5, so 180°.
    /// </summary>
    protected void RefreshAngle()
    {
        var valueNan = double.IsNaN(Value);
        var minimumNan = double.IsNaN(Minimum);
        var maximumNan = double.IsNaN(Maximum);

        var valueRange = Maximum - Minimum;
        // Keeps the last Angle when an input is NaN or Maximum ≤ Minimum. The negated comparison
        // also rejects a NaN range.
        if (valueNan || minimumNan || maximumNan || !(valueRange > 0.0))
        {
            return;
        }

        var valueAbsolute = Math.Abs(Value - Minimum);
        // Capped at 1, so Angle never exceeds 360.
        var percentage = Math.Min(1, valueAbsolute / valueRange);

        Angle = percentage * 360;
    }

    #endregion

    #region ArcSegment rendering

    private void RenderTrackArc()
    {
        var widthNan = double.IsNaN(ActualWidth);
        var heightNan = double.IsNaN(ActualHeight);

        // Size is 0 before layout or while collapsed; drawing then would give a zero or negative
        // radius.
        if (widthNan || heightNan || ActualWidth == 0.0 || ActualHeight == 0.0)
        {
            return;
        }

        // The track asks for 360: it is clamped to 359 and closed below, giving a full ring.
        RenderArc(360, ref _part_trackArcPath, ref _trackArcFigure, ref _trackArcSegment);
    }

    private void RenderIndicatorArc()
    {
        var widthNan = double.IsNaN(ActualWidth);
        var heightNan = double.IsNaN(ActualHeight);

        if (widthNan || heightNan || ActualWidth == 0.0 || ActualHeight == 0.0)
        {
            return;
        }

        RenderArc(Angle, ref _part_indicatorArcPath, ref _indicatorArcFigure, ref _indicatorArcSegment);
    }

    private void RenderArc(double pathAngle, ref Path? path, ref PathFigure? pathFigure, ref ArcSegment? arcSegment)
    {
        // Explaination
        // The purpose of this function is to modify a given arc segment, within a given path and figure, to reflect
        // the data that is being presented to the user. This function required three inputs and is based on the 
        // WPF Path.Data structure.
        //
        // * [IN] Angle - Which angle percentage, with 360 being 100%, should be rendered on screen
        // * [IN/OUT] path - A reference to the direct parent of the the graphical element. In this case it's the Path element
        // * [IN/OUT] pathFigure - A reference to only one of the possible many figures within the path element
        // * [IN/OUT] arcSegment - A reference to any ArcSegment instances within the pathFigure
        //
        // Currently this function constructs a path when the its either possible or required. This limits the amount of
        // memory allocations and scales interms of complexity O(3), O(2) and O(1).
        //
        // Another possible approach is to always build a path. This would scale interms of complexity O(1) but would cost
        // more synchronous time as more memory allocations are needed. 

        // 1. Constants
        var strokeThickness = StrokeThickness;  // Cache the StrokeThickness property value in a local variable
        // A stroke is centred on its geometry, so the circle is inset by half the thickness to
        // keep the stroke inside the bounds.
        var trackRadiusAdjustment = strokeThickness / 2;

        var radiusMiddle = 180;
        // An arc whose end point equals its start point draws nothing, so 360 is kept just short.
        var radiusEnd = 360 - 1;

        // Angle - Clamp input Value between 0 and maxRadiusEnd
        // If an angle greater are equal than 360 should not be allowed (but it crashes without -1)
        var angleClamped = Math.Min(radiusEnd, pathAngle);

        // Size - This is used for the available rendering size as well as the Ellipse radius
        var sizeAvailable = Math.Min(ActualWidth, ActualHeight) - strokeThickness;

        // 2. perform angle calculations
        var angleRadians = angleClamped * Math.PI / radiusMiddle; // Implicit int-to-double
        // Measured clockwise from 12 o'clock, with y pointing down. Example: 100×100 at thickness
        // 10 gives radius 45 and inset 5; at 90° the end point is (95, 50).
        var angleSine = Math.Sin(angleRadians);
        var angleCosine = Math.Cos(angleRadians);

        var sizeRadius = sizeAvailable / 2;
        var sizeSine = sizeRadius * angleSine;
        var sizeCosine = sizeRadius * angleCosine;

        var pointStartX = sizeRadius + sizeSine + trackRadiusAdjustment;
        var pointStartY = sizeRadius - sizeCosine + trackRadiusAdjustment;

        // Ttarting point of the Arc and Path.Data figure
        var pointStart = new Point(pointStartX, pointStartY);

        // 3. arc setup
        if (arcSegment == null)
        {
            arcSegment = new ArcSegment
            {
                // Set the direction of travel for the Arc
                SweepDirection = SweepDirection.Clockwise
            };
        }

        // Past 180° the large-arc flag is needed, or the same two points give the short way round.
        arcSegment.IsLargeArc = angleClamped > radiusMiddle;
        arcSegment.Size = new Size(sizeRadius, sizeRadius);
        arcSegment.Point = pointStart;

        // 4. figure setup
        if (pathFigure == null)
        {
            // The segment is added once; later calls change the same instances, kept in the
            // caller's fields through ref.
            pathFigure = new PathFigure();
            pathFigure.Segments.Add(arcSegment);
        }

        // Every time we update the arc (with above properties), we also need to update the arc
        // parent (Figure). With this we can control the start position, determine if the shape
        // in the Path is closed, and and render a full arc (360 degrees). Then we can use a full
        // circle and clip off parts of it that we don't need.

        // Start position matters, this determines where the arc will start drawing from.
        // The control already starts drawing its arc from '12 o'clock' on the face of a clock. 
        pathFigure.StartPoint = new Point(sizeRadius + trackRadiusAdjustment, trackRadiusAdjustment);
        // Closing only when 360 or more was asked. The closing line covers the last degree the
        // clamp left out.
        pathFigure.IsClosed = pathAngle > radiusEnd;

        // 5. build geometry - only once
        if (path != null)
        {
            // Geometry is attached once; later changes to the figure and segment update it in
            // place. Without the Path part, they are built but never shown.
            if (path.Data == null)
            {
                var pathGeometry = new PathGeometry();
                pathGeometry.Figures.Add(pathFigure);

                path.Data = pathGeometry;
            }

            // The stroke matches the thickness used for the inset above.
            path.StrokeThickness = strokeThickness;
        }
    }

    #endregion
}
