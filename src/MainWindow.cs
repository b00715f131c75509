/*
 * Drives the 3D camera of the model viewer window. Mouse drags, the wheel, standard-view buttons
 * and bounds fitting only edit the target state `goal`. `CommitCameraInput` then either copies it
 * straight into `current` or starts one shared per-frame timer on `CompositionTarget.Rendering`.
 * On each frame `AnimationFrame` advances the explosion first and then eases `current` toward
 * `goal`, including any inertial coast. `UpdateCamera` turns `current` into the WPF perspective or
 * orthographic camera and then refreshes the lighting, axes, transparency order, explosion overlay
 * and measurements that depend on the view.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace ModelViewer;

public partial class MainWindow : Window
{
    /// <summary>
    /// Yaw or pitch that turns the camera to a side, top or bottom standard view.
    /// </summary>
    private const double QuarterTurn = Math.PI / 2.0;
    // CAD tumbling must stop at the poles rather than orbiting over them.
    private const double OrbitPitchLimit = Math.PI / 2.0 - Math.PI / 180.0;
    private const double ExplosionDuration = 0.28;

    /// <summary>
    /// These are read from `current`, the eased state on screen, not from the `goal` that input
    /// edits.
    /// </summary>
    private Vector3D CameraBack => current.Back;
    private Vector3D CameraRight => current.Right;
    /// <summary>
    /// The field of view is in degrees, so dividing by 360 halves it and converts to radians; a 60
    /// degree field gives tan(30°) ≈ 0.577.
    /// </summary>
    private double HorizontalHalfFovTangent => Math.Tan(Camera.FieldOfView * Math.PI / 360.0);
    private Point3D modelCentre;
    private bool useOrthographic;
    // Drag state and history. dragVelocity is fixed by gesture speed rather than frame duration.
    private MouseButton? dragButton;
    private Point pressPosition, dragPosition;
    private bool dragged;
    private long lastFrame;
    private bool cameraAnimating;
    private long lastDrag;
    /// <summary>
    /// Measured in pixels per second and capped at 1000; it seeds `coastVelocity` when the button
    /// is released.
    /// </summary>
    private Vector dragVelocity;
    /// <summary>
    /// Decays on every animated frame and is zeroed once it falls below 2 pixels per second.
    /// </summary>
    private Vector coastVelocity;
    private MouseButton coastButton;
    /// <summary>
    /// True only while `ResetExplosionForModel` writes the explosion controls.
    /// </summary>
    private bool resettingExplosion;
    private bool explosionAnimating;
    private double explosionElapsed;
    /// <summary>
    /// Set to 0.55 times the largest scene bounds dimension, or to 0 when the scene has fewer than
    /// two components.
    /// </summary>
    private double fullExplosionDistance;

    // Measurement session and discrete interaction state.
    private bool measureActive, updatingMeasureControls;
    private Measurement? currentMeasurement;
    private MeasurementPick? measureHover;
    private DispatcherOperation? pendingMeasureHover;
    private Point pendingMeasurePoint;
    private double measureSourceScale = 1.0;
    private MeasurementFeatureRequest? featureRequest;
    private MeasurementLayer? measurementLayer;
    private bool measurementLayerDrawn;
    private MeasurementPens? measurementPens;

    private MeshGeometry3D? groundGrid;
    private bool applyingPreset, applyingRenderingPreset;
    private RenderingPreset basePreset;
    private object[]? presetSettings;
    private Model3DGroup? transparentGroup;
    private Vector3D? sortedCameraBack;
    private int omittedEdges, visibleParts;
    private Color modelColour, edgeColour, backgroundColour;
    private Color? lightBackground, darkBackground;
    private bool updatingBackground;
    private ViewerScene? scene;
    private string? modelFile;
    private Dictionary<SceneItem, bool>? savedVisibility;
    private bool syncingTree, uiReady, darkTheme;
    private GridLength explorerWidth;

    /// <summary>
    /// Applies `current` to the viewport camera. It is called after every snap or animation step,
    /// so everything drawn relative to the view is refreshed here.
    /// </summary>
    private void UpdateCamera()
    {
        var back = CameraBack;
        // Up is back × right, which gives a right-handed frame without storing a separate up
        // vector.
        var up = Vector3D.CrossProduct(back, CameraRight);
        ProjectionCamera viewportCamera = Camera;
        var distance = current.Distance;
        var center = modelCentre;
        var radius = modelRadius;
        // While parts are separated, the near-plane test below uses the exploded box instead of
        // the assembled model.
        if (!explodedBounds.IsEmpty)
        {
            // Keep the isometric framing on the progressively separating model.
            var exploded = new Vector3D(explodedBounds.SizeX, explodedBounds.SizeY, explodedBounds.SizeZ);
            center = explodedBounds.Location + exploded / 2;
            radius = exploded.Length / 2;
        }
        if (useOrthographic)
        {
            // The width equals the perspective view's visible width at the same distance, so
            // toggling projection keeps the on-screen scale.
            viewportCamera = orthographic;
            orthographic.Width = 2 * current.Distance * HorizontalHalfFovTangent;
            // Orthographic scale does not depend on distance. The camera is therefore pushed back
            // far enough to keep a fully exploded model in front of it.
            var explodedExtent = 2 * modelRadius + fullExplosionDistance * ExplosionDistance.Maximum;
            distance = Math.Max(current.Distance,
                Vector3D.DotProduct(modelCentre - current.Pivot, back) + explodedExtent);
        }
        var position = current.Pivot + back * distance;
        viewportCamera.Position = position;
        // The look direction points from the camera position back to the pivot.
        viewportCamera.LookDirection = -back * distance;
        viewportCamera.UpDirection = up;
        // Preserve the current visible depth, while never moving the near plane behind the
        // displaced model or below the navigation sphere used for zoom limits.
        var forward = Vector3D.DotProduct(position - center, back);
        // Example: Distance 10, navigationRadius 5, forward 10 and radius 2 give max(0.005, 7.9) =
        // 7.9. This tightens the depth range when the model is far off.
        viewportCamera.NearPlaneDistance = Math.Max(
            Math.Min(current.Distance, navigationRadius) * 0.001, forward - radius * 1.05);
        // The camera is assigned only when it changes, such as after a projection toggle.
        if (!ReferenceEquals(Viewport.Camera, viewportCamera))
            Viewport.Camera = viewportCamera;
        // These follow the camera, so they must run after its position and direction are set.
        UpdateLightDirection();
        UpdateAxes(back, up);
        SortTransparency(back);
        UpdateExplosionOverlay();
        RefreshMeasurementHover();
        if (measureActive || pinnedMeasurements.Count > 0)
            DrawMeasurements();
    }

    private void FitBounds(Rect3D bounds) => FitBounds(bounds, current, false);

    /// <summary>
    /// Edits `view` in place to centre and frame `bounds`, then hands it to `SetCameraView`.
    /// `bounds` is remembered so a resize can refit it.
    /// </summary>
    private void FitBounds(Rect3D bounds, CameraState view, bool animate)
    {
        if (bounds.IsEmpty) return;
        fittedBounds = bounds;
        var size = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ);
        view.Pivot = bounds.Location + size * 0.5;
        // Half the box diagonal. It is the navigation sphere used by the zoom limits and the
        // near-plane floor.
        navigationRadius = size.Length * 0.5;

        // Select a perspective distance that fits the eight projected corners.
        var aspect = Viewport.ActualWidth > 0 && Viewport.ActualHeight > 0
            ? Viewport.ActualWidth / Viewport.ActualHeight : 1.0;
        var horizontalTangent = HorizontalHalfFovTangent;
        // The field of view is horizontal, so the vertical half-angle tangent shrinks as the
        // viewport gets wider.
        var verticalTangent = horizontalTangent / aspect;
        var back = view.Back;
        var right = view.Right;
        var up = Vector3D.CrossProduct(back, right);
        // Zeroed so that the loop below takes the largest distance needed by any corner.
        view.Distance = 0;
        for (var corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of `corner` choose the minimum or maximum side on X, Y and Z, so the
            // loop visits all eight corners.
            var delta = new Vector3D(
                bounds.SizeX * ((corner & 1) == 0 ? -0.5 : 0.5),
                bounds.SizeY * ((corner & 2) == 0 ? -0.5 : 0.5),
                bounds.SizeZ * ((corner & 4) == 0 ? -0.5 : 0.5));
            // In perspective, a corner nearer the camera needs extra distance. The orthographic
            // view ignores depth.
            var along = useOrthographic ? 0 : Vector3D.DotProduct(delta, back);
            var across = Math.Max(Math.Abs(Vector3D.DotProduct(delta, right)) / horizontalTangent,
                Math.Abs(Vector3D.DotProduct(delta, up)) / verticalTangent);
            // Example: a corner 1 unit right of the pivot with tangent 0.577 needs 1.73 units, or
            // 1.91 with the 10% margin, plus its depth offset.
            view.Distance = Math.Max(view.Distance, along + across * 1.1);
        }
        // Adds a small margin of 1% of the radius so that a degenerate box still gets a nonzero
        // distance.
        view.Distance += navigationRadius * 0.01;
        SetCameraView(view, animate);
    }

    private void FitToView() => FitBounds(VisibleBounds());
    private void ResetView() => ShowStandardView(CameraState.Isometric, false);

    private void ShowStandardView(CameraState view, bool animate)
    {
        // When nothing is visible, the whole scene is framed instead. With no scene at all, only
        // the view angles are applied.
        var visible = VisibleBounds();
        if (visible.IsEmpty && scene != null) visible = scene.Bounds;
        if (visible.IsEmpty) SetCameraView(view, animate);
        else FitBounds(visible, view, animate);
    }

    private void SetCameraView(CameraState view, bool animate)
    {
        // Cleared so that an ongoing coast does not keep moving the new view.
        coastVelocity = default;
        dragVelocity = default;
        goal = view;
        CommitCameraInput(animate);
    }

    private void FitToView_Click(object sender, RoutedEventArgs e) => FitToView();
    private void FitSelected_Click(object sender, RoutedEventArgs e) => FitBounds(SelectedBounds(true));
    private void ResetView_Click(object sender, RoutedEventArgs e) => ResetView();
    private void StandardView_Click(object sender, RoutedEventArgs e)
    {
        if (scene == null) return;
        var view = CameraState.Isometric;
        // The view name comes from a menu item's Tag or from a button's text.
        var tag = sender is MenuItem item ? (string)item.Tag : (string)((Button)sender).Content;
        if (tag != "Iso")
        {
            // Front is yaw 0 and pitch 0, and the other named views change only one angle from
            // there. "Iso" keeps the angles of `CameraState.Isometric`.
            view.Yaw = view.Pitch = 0;
            switch (tag)
            {
                case "Back": view.Yaw = Math.PI; break;
                case "Left": view.Yaw = -QuarterTurn; break;
                case "Right": view.Yaw = QuarterTurn; break;
                case "Top": view.Pitch = QuarterTurn; break;
                case "Bottom": view.Pitch = -QuarterTurn; break;
            }
        }

        ShowStandardView(view, SmoothPresetViews.IsChecked == true);
    }

    private void Projection_Click(object sender, RoutedEventArgs e)
    {
        useOrthographic = !useOrthographic;
        UpdateCamera();
        UpdateStatus();
    }

    /// <summary>
    /// A fitted view is refitted to `goal` for the new aspect ratio, keeping any animation that is
    /// running. Otherwise only the screen-space overlays need redrawing.
    /// </summary>
    private void Viewport_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keep the fitted framing stable while resizing the viewport;
        // manual rotate/zoom state is intentionally left untouched.
        if (!fittedBounds.IsEmpty) FitBounds(fittedBounds, goal, cameraAnimating);
        else if (uiReady)
        {
            UpdateExplosionOverlay();
            RefreshMeasurementHover();
            DrawMeasurements();
        }
    }

    private void Viewport_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // A second button pressed during a drag is ignored. Left drags orbit; right and middle
        // drags pan.
        if (scene == null || dragButton != null || e.ChangedButton is not (MouseButton.Left or MouseButton.Right or MouseButton.Middle)) return;
        // A left double-click fits the model instead of starting a drag.
        if (e.ChangedButton == MouseButton.Left && e.ClickCount == 2)
        {
            // Framing the visible bounds snaps instantly because the single-argument `FitBounds`
            // passes no animation.
            FitToView();
            e.Handled = true;
            return;
        }
        // If capture fails, no drag is started.
        if (!ViewportSurface.CaptureMouse()) return;
        ViewportSurface.Focus();
        dragButton = e.ChangedButton;
        // `pressPosition` is used for the click threshold and `dragPosition` for the per-move
        // deltas.
        pressPosition = dragPosition = e.GetPosition(ViewportSurface);
        dragged = false;
        dragVelocity = coastVelocity = default;
        lastDrag = Stopwatch.GetTimestamp();
        e.Handled = true;
    }

    private void Viewport_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (dragButton != e.ChangedButton) return;
        // Decided before capture is released, because releasing it clears `dragButton`.
        var isClick = !dragged && dragButton == MouseButton.Left && IsClick(e.GetPosition(ViewportSurface));
        // Inertia starts only when the last move was under 75 ms before release, so a pause before
        // letting go means no coast.
        if (dragged && SmoothNavigation.IsChecked == true && NavigationInertia.IsChecked == true &&
            (double)(Stopwatch.GetTimestamp() - lastDrag) / Stopwatch.Frequency < 0.075)
        {
            // Coasting replays the drag mode of the button that was released, orbit for left and
            // pan for right or middle.
            coastButton = dragButton!.Value;
            coastVelocity = dragVelocity;
            CommitCameraInput(true);
        }
        // Releasing capture raises `LostMouseCapture`, which clears `dragButton`.
        ViewportSurface.ReleaseMouseCapture();
        if (isClick)
        {
            var position = e.GetPosition(Viewport);
            // In a pick-based measure mode, a click measures. Ctrl+click or Bounds mode selects
            // instead.
            if (measureActive && ActiveMeasureMode != MeasurementMode.Bounds && (Keyboard.Modifiers & ModifierKeys.Control) == 0)
                MeasureAt(position);
            else SelectAt(position);
        }
        RefreshMeasurementHover();
        e.Handled = true;
    }

    private void Viewport_LostMouseCapture(object sender, MouseEventArgs e) => dragButton = null;

    /// <summary>
    /// A press counts as a click only while movement stays under the system drag distances on both
    /// axes.
    /// </summary>
    private bool IsClick(Point position)
    {
        var movement = position - pressPosition;
        return Math.Abs(movement.X) < SystemParameters.MinimumHorizontalDragDistance &&
               Math.Abs(movement.Y) < SystemParameters.MinimumVerticalDragDistance;
    }

    private void Viewport_MouseMove(object sender, MouseEventArgs e)
    {
        // Hover picking runs only while no drag is in progress.
        if (dragButton == null && measureActive)
            QueueMeasurementHover(e.GetPosition(Viewport));
        if (dragButton == null || Viewport.ActualWidth <= 0) return;

        var position = e.GetPosition(ViewportSurface);
        // Until the drag threshold is crossed, moves are ignored. After that `dragged` stays true
        // for the rest of the gesture.
        if (!dragged && IsClick(position)) return;
        dragged = true;

        var delta = position - dragPosition;
        dragPosition = position;
        if (delta.LengthSquared == 0) return;
        var timestamp = Stopwatch.GetTimestamp();
        // The 12 ms floor keeps closely spaced events from inflating velocity: 6 px in 2 ms counts
        // as 500 px/s, not 3000.
        var seconds = Math.Max(.012, (double)(timestamp - lastDrag) / Stopwatch.Frequency);
        lastDrag = timestamp;
        dragVelocity = delta / seconds;
        if (dragVelocity.Length > 1000) dragVelocity *= 1000 / dragVelocity.Length;

        // Clearing this stops a later resize from refitting over the user's framing.
        fittedBounds = Rect3D.Empty;  // the user has taken manual control of the camera
        ApplyDrag(dragButton!.Value, delta);
        CommitCameraInput(true);
    }

    /// <summary>
    /// Applies a screen delta in pixels to `goal` only. Both live drags and coasting impulses come
    /// through here.
    /// </summary>
    private void ApplyDrag(MouseButton button, Vector delta)
    {
        if (button == MouseButton.Left)
        {
            // Roughly half a degree per pixel before the user's orbit sensitivity.
            var radians = Math.PI / 180 * .5 * OrbitSensitivity.Value;
            // Dragging right lowers yaw. `IEEERemainder` keeps yaw within [-π, π].
            goal.Yaw = Math.IEEERemainder(goal.Yaw - delta.X * radians, 2 * Math.PI);
            // Pitch is clamped one degree short of straight up or down.
            goal.Pitch = Math.Max(-OrbitPitchLimit, Math.Min(OrbitPitchLimit,
                goal.Pitch + delta.Y * radians));
        }
        else if (Viewport.ActualWidth > 0)
        {
            // Match the selected point as closely as possible, independent of viewport width
            var scale = 2 * goal.Distance * HorizontalHalfFovTangent / Viewport.ActualWidth * PanSensitivity.Value;
            var right = goal.Right;
            var up = Vector3D.CrossProduct(goal.Back, right);
            // The pivot moves opposite the horizontal drag. Screen Y grows downward, so the model
            // follows the cursor.
            goal.Pivot += (up * delta.Y - right * delta.X) * scale;
        }
    }

    private void Viewport_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (scene == null || e.Delta == 0) return;
        fittedBounds = Rect3D.Empty;  // the user has taken manual control of the camera
        // Keep a minimum separation so the chosen point does not pass exactly
        // through the camera, but let this scale with the whole model rather
        // than with the small selected point distance.
        var minimum = Math.Min(navigationRadius * 0.02, goal.Distance);
        var maximum = Math.Max(navigationRadius * 1000, goal.Distance);
        // Each 120-unit notch at sensitivity 1 multiplies the distance by 0.85. A notch the other
        // way divides it by 0.85.
        goal.Distance = Math.Max(minimum, Math.Min(maximum,
            goal.Distance * Math.Pow(0.85, (e.Delta / 120.0) * ZoomSensitivity.Value)));
        CommitCameraInput(true);
        e.Handled = true;
    }

    /// <summary>
    /// With animation off, this snaps `current` to `goal` at once. Otherwise it only starts the
    /// frame timer, and later input just updates `goal`.
    /// </summary>
    private void CommitCameraInput(bool animate)
    {
        if (!animate || SmoothNavigation.IsChecked != true)
        {
            StopCameraAnimation();
            current = goal;
            UpdateCamera();
        }
        else if (!cameraAnimating)
        {
            // The flag must be set before `UpdateFrameSubscription`, which reads it.
            cameraAnimating = true;
            UpdateFrameSubscription();
        }
    }

    /// <summary>
    /// Subscribes `AnimationFrame` only while camera or explosion motion is pending. The
    /// stopwatch's running state records whether it is attached.
    /// </summary>
    private void UpdateFrameSubscription()
    {
        // Idle rendering does no work; camera motion and explosion motion share one timer.
        var wanted = cameraAnimating || explosionAnimating;
        if (wanted == frameClock.IsRunning) return;
        if (wanted)
        {
            // The stopwatch restarts at zero, so `lastFrame` must restart with it.
            lastFrame = 0;
            frameClock.Reset();
            frameClock.Start();
            CompositionTarget.Rendering += AnimationFrame;
        }
        else
        {
            CompositionTarget.Rendering -= AnimationFrame;
            frameClock.Stop();
        }
    }

    /// <summary>
    /// Frame time comes from the stopwatch, not from the event arguments.
    /// </summary>
    private void AnimationFrame(object? sender, EventArgs e)
    {
        var timestamp = frameClock.ElapsedTicks;
        var seconds = (double)(timestamp - lastFrame) / Stopwatch.Frequency;
        lastFrame = timestamp;
        // A repeated timestamp gives no step.
        if (seconds <= 0) return;

        // Update and regenerate displacement exactly once per rendered frame, including frames
        // where the camera reaches its goal but the displacement finishes on the same tick.
        var explosionChanged = explosionAnimating;
        AdvanceExplosion(seconds);
        if (cameraAnimating)
            AdvanceCamera(seconds);
        else if (explosionChanged)
            UpdateCamera();
    }

    /// <summary>
    /// Moves `current` a fraction of the way toward `goal`. The fraction depends on elapsed time,
    /// so the easing speed does not change with frame rate.
    /// </summary>
    private void AdvanceCamera(double seconds)
    {
        if (seconds <= 0) return;
        // Capped at 0.1 s so that a stalled frame cannot make a large jump.
        seconds = Math.Min(seconds, 0.1);

        // Coast after release by finite freewheel impulses rather than continuously
        // adding fixed rotation; stopping input cannot induce oscillation.
        const double freewheelSeconds = 0.06;
        if (coastVelocity.LengthSquared > 0)
        {
            // Each step applies the velocity integrated over the step. With τ 0.06 and 16 ms,
            // 0.766 is retained, so 1000 px/s moves about 14 px and leaves 766 px/s.
            var retained = Math.Exp(-seconds / freewheelSeconds);
            ApplyDrag(coastButton, coastVelocity * (freewheelSeconds * (1 - retained)));
            coastVelocity *= retained;
            if (coastVelocity.LengthSquared < 4) coastVelocity = default;
        }

        // Always move by the shortest angular path; the goal is not required
        // to have the same numerical yaw representation as the current state.
        var yawRemaining = Math.IEEERemainder(goal.Yaw - current.Yaw, 2 * Math.PI);
        var pitchRemaining = goal.Pitch - current.Pitch;
        var pivotRemaining = goal.Pivot - current.Pivot;
        // A log ratio, so halving and doubling the distance take equal easing time.
        var zoomRemaining = Math.Log(goal.Distance / current.Distance); // logarithmic zoom feels uniform
        // Once every remaining difference is negligible and coasting has stopped, the camera snaps
        // to `goal` and the timer may detach.
        if (Math.Abs(yawRemaining) < 0.0001 && Math.Abs(pitchRemaining) < 0.0001 &&
            pivotRemaining.Length < current.Distance * 0.0001 && Math.Abs(zoomRemaining) < 0.0001 &&
            coastVelocity.LengthSquared == 0)
        {
            current = goal;
            StopCameraAnimation();
        }
        else
        {
            // With strength 50 and a 16.7 ms frame, the amount is 1 − e^(−0.333) ≈ 0.28 of the
            // remaining gap.
            var amount = 1 - Math.Exp(-seconds * 1000 / SmoothingStrength.Value);
            current.Yaw += yawRemaining * amount;
            current.Pitch += pitchRemaining * amount;
            current.Pivot += pivotRemaining * amount;
            // Distance is scaled, not offset, to match the logarithmic remaining value.
            current.Distance *= Math.Exp(zoomRemaining * amount);
        }

        // Still called on the finishing frame, so the exact goal is drawn.
        UpdateCamera();
    }

    private void StopCameraAnimation()
    {
        // Coasting is cleared even when no animation is running.
        coastVelocity = default;
        if (!cameraAnimating) return;
        cameraAnimating = false;
        UpdateFrameSubscription();
    }

    private void NavigationOption_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady) return;
        // Turning smoothing off snaps straight to the pending goal. Turning inertia off drops any
        // coast.
        if (sender == SmoothNavigation && SmoothNavigation.IsChecked != true) CommitCameraInput(false);
        if (sender == NavigationInertia && NavigationInertia.IsChecked != true) coastVelocity = default;
    }
    private void ResetNavigation_Click(object sender, RoutedEventArgs e)
    {
        // Restores the default navigation settings.
        SmoothNavigation.IsChecked = true;
        SmoothingStrength.Value = 50;
        OrbitSensitivity.Value = PanSensitivity.Value = ZoomSensitivity.Value = 1;
        NavigationInertia.IsChecked = SmoothPresetViews.IsChecked = false;
    }

    private void ExplosionSettings_Click(object sender, RoutedEventArgs e)
    {
        // Only one of the three popups stays open at a time.
        LightingPopup.IsOpen = SettingsPopup.IsOpen = false;
        ExplosionPopup.IsOpen = !ExplosionPopup.IsOpen;
    }

    private void ExplosionPopup_Opened(object sender, EventArgs e)
    {
        // Focus goes to the first control the user can use, or to the explanation text when
        // explosion is unavailable.
        if (ExplosionOptions.IsEnabled) ExplosionEnabled.Focus();
        else ExplosionAvailability.Focus();
    }

    private void ExplosionPopup_Closed(object sender, EventArgs e)
    {
        // Avoid returning focus to a hidden popup item after closing the popup.
        if (ExplosionEnabled.IsKeyboardFocusWithin || ExplosionOptions.IsKeyboardFocusWithin || ExplosionAvailability.IsKeyboardFocused)
            ExplosionButton.Focus();
    }

    /// <summary>
    /// Called for a newly loaded model. It stops motion, clears the guide and label overlays and
    /// restores the default explosion controls.
    /// </summary>
    private void ResetExplosionForModel()
    {
        StopExplosionAnimation();
        explodedBounds = Rect3D.Empty;
        ExplosionGuideOverlay.Children.Clear();
        ExplosionLabelOverlay.Children.Clear();
        explosionGuides.Clear();
        explosionLabels.Clear();
        // Raised around the control writes below and lowered before the readouts are rebuilt.
        resettingExplosion = true;
        ExplosionEnabled.IsChecked = false;
        ExplosionAmount.Value = 50;
        ExplosionDistance.Value = 1;
        ExplosionDirection.SelectedIndex = ExplosionScope.SelectedIndex = 0;
        ExplosionGuides.IsChecked = ExplosionLabels.IsChecked = false;
        ExplosionAnimation.IsChecked = true;
        resettingExplosion = false;
        // Explosion needs at least two components. Example: bounds of 4 × 2 × 1 give a full
        // distance of 0.55 × 4 = 2.2.
        ExplosionOptions.IsEnabled = scene.Components.Count > 1;
        fullExplosionDistance = ExplosionOptions.IsEnabled
            ? .55 * Math.Max(scene.Bounds.SizeX, Math.Max(scene.Bounds.SizeY, scene.Bounds.SizeZ)) : 0;
        ExplosionAvailability.Text = "This model has no separable components.";
        ExplosionAvailability.Visibility = ExplosionOptions.IsEnabled ? Visibility.Collapsed : Visibility.Visible;
        UpdateExplosionReadouts();
        UpdateExplosionDirections();
    }

    private void UpdateExplosionDirections()
    {
        // Index 0 passes the default vector. Index n uses `WorldAxes[n - 1]`.
        var index = ExplosionDirection.SelectedIndex;
        ExplosionComponent.SetDirections(scene.Components, scene.Bounds,
            index <= 0 ? default : WorldAxes[index - 1]);
    }
}
