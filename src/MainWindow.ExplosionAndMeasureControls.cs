/*
 * Drives the exploded-view and measurement panels of the main window. An explosion change computes
 * a target offset for each component from the enabled flag, distance, amount and scope. It then
 * either jumps straight to those targets or animates from the current offsets with a cubic
 * ease-out. Each applied frame recomputes the exploded bounds and refreshes the measure readouts.
 * An overlay projects component centres to pixels to draw dashed guides and non-overlapping name
 * labels. Measurement handlers switch modes, resolve the metres-per-model-unit scale, build bounds
 * measurements and collect picks, with hover picking deferred to one coalesced background
 * dispatcher call.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace ModelViewer;

public partial class MainWindow : Window
{
    private void UpdateExplosionReadouts()
    {
        // The amount is shown as a whole percentage and the distance as a multiplier with two
        // decimals.
        ExplosionAmountText.Text = $"{ExplosionAmount.Value:0}%";
        ExplosionDistanceText.Text = $"{ExplosionDistance.Value:0.00}×";
    }

    private void ExplosionOption_Changed(object sender, RoutedEventArgs e)
    {
        // Skips events raised before the UI is ready or while the explosion controls are being
        // reset.
        if (!uiReady || resettingExplosion) return;
        // Readouts update even when no scene is loaded; only the retargeting needs a scene.
        UpdateExplosionReadouts();
        if (scene is null) return;
        // Directions are recomputed before retargeting so the new targets use them, and only when
        // the direction option is the sender.
        if (sender == ExplosionDirection) UpdateExplosionDirections();
        RetargetExplosion();
        // Overlay visibility depends on the enabled flag, so only the enable toggle refreshes it
        // here.
        if (sender == ExplosionEnabled) UpdateExplosionOverlay();
    }

    private void ExplosionOverlay_Changed(object sender, RoutedEventArgs e)
    {
        if (uiReady && !resettingExplosion) UpdateExplosionOverlay();
    }

    private void ResetExplosion_Click(object sender, RoutedEventArgs e)
    {
        // Only the amount is zeroed; the distance multiplier, scope and direction keep their
        // values.
        ExplosionAmount.Value = 0;
    }

    private void RetargetExplosion()
    {
        // With fewer than two components there is nothing to separate, so existing targets are
        // left untouched.
        if (scene is null || scene.Components.Count < 2) return;
        // Example: fullExplosionDistance 10, multiplier 1.5 and amount 40 give 10 × 1.5 × 40 / 100
        // = 6 model units along each direction. When disabled, every target collapses to zero.
        double distance = ExplosionEnabled.IsChecked == true ? fullExplosionDistance * ExplosionDistance.Value * ExplosionAmount.Value / 100 : 0;
        // Scope index 1 limits the explosion to selected components; unselected ones get a zero
        // target.
        bool scope = ExplosionScope.SelectedIndex == 1, changed = false;
        foreach (var component in scene.Components)
        {
            var target = distance > 0 && (!scope || component.Selected) ? component.Direction * distance : new Vector3D();
            // changed records whether any target moved, so an unchanged retarget does not restart
            // an animation.
            changed |= component.Target != target;
            component.Target = target;
        }
        if (ExplosionAnimation.IsChecked != true)
        {
            // Without animation, nothing happens if targets are unchanged and nothing is running.
            // Otherwise any running animation stops and the final frame is applied at once.
            if (!changed && !explosionAnimating) return;
            StopExplosionAnimation();
            ApplyExplosionFrame(1);
            // Only this immediate path updates the camera here.
            UpdateCamera();
            return;
        }
        // With animation on and unchanged targets, an animation already running keeps its course.
        if (!changed) return;
        // Each animation starts from the current offsets, so a retarget mid-flight continues from
        // where components are instead of jumping back to rest.
        foreach (var component in scene.Components) component.Start = component.Offset;
        explosionElapsed = 0;
        explosionAnimating = true;
        // Called after the flag is set so per-frame updates see that an animation is running.
        UpdateFrameSubscription();
    }

    private void AdvanceExplosion(double seconds)
    {
        if (!explosionAnimating) return;
        explosionElapsed += seconds;
        // Progress is clamped to 1 and eased as 1 − (1 − p)³. Example: halfway, p = 0.5 gives 1 −
        // 0.125 = 0.875 of the travel.
        double progress = Math.Min(1, explosionElapsed / ExplosionDuration), inverse = 1 - progress;
        ApplyExplosionFrame(1 - inverse * inverse * inverse);
        // Stops only once the clamped progress reaches 1, after that final frame has already been
        // applied.
        if (progress == 1) StopExplosionAnimation();
    }

    private void StopExplosionAnimation()
    {
        explosionAnimating = false;
        UpdateFrameSubscription();
    }

    /// <summary>
    /// Requires a loaded scene. Progress 0 gives the start offsets and 1 gives the targets.
    /// </summary>
    private void ApplyExplosionFrame(double progress)
    {
        Rect3D bounds = Rect3D.Empty;
        bool exploded = false;
        foreach (var component in scene!.Components)
        {
            // At progress 1 the target is assigned exactly rather than interpolated, so the end
            // position carries no rounding error.
            var offset = progress == 1 ? component.Target : component.Start + (component.Target - component.Start) * progress;
            component.Offset = offset;
            exploded |= offset.LengthSquared > 0;
            var translated = component.Bounds;
            translated.Offset(offset);
            // Unions each component's bounds shifted by its offset; the union with Rect3D.Empty is
            // just the first rectangle.
            bounds.Union(translated);
        }
        // If every offset is zero, explodedBounds stays empty, marking the model as not exploded.
        explodedBounds = exploded ? bounds : Rect3D.Empty;
        // The cached camera-back sort value and fitted bounds are reset because component
        // positions changed.
        sortedCameraBack = null;
        fittedBounds = Rect3D.Empty;
        UpdateMeasureReadouts();
    }

    private void UpdateExplosionOverlay()
    {
        // The overlay stays up while an animation runs even when the explosion is disabled, so a
        // collapse still shows guides.
        bool overlayVisible = scene is not null && (ExplosionEnabled.IsChecked == true || explosionAnimating);
        bool guides = overlayVisible && ExplosionGuides.IsChecked == true, labels = overlayVisible && ExplosionLabels.IsChecked == true;
        ExplosionGuideOverlay.Visibility = guides ? Visibility.Visible : Visibility.Collapsed;
        ExplosionLabelOverlay.Visibility = labels ? Visibility.Visible : Visibility.Collapsed;
        // There is nothing to project when both layers are off or the viewport has no size yet.
        if ((!guides && !labels) || Viewport.ActualWidth <= 0 || Viewport.ActualHeight <= 0) return;
        var projectionCamera = (ProjectionCamera)Viewport.Camera;
        var right = CameraRight;
        var back = CameraBack;
        // back × right gives the camera's up vector, completing the basis used for projection.
        var up = Vector3D.CrossProduct(back, right);
        double width = Viewport.ActualWidth, height = Viewport.ActualHeight;
        // Label rectangles are collected again on each update, and OverlapsLabel checks new labels
        // against them.
        labelLocations.Clear();
        if (guides)
        {
            foreach (var component in scene!.Components) UpdateExplosionGuide(component, projectionCamera, right, up, back, width, height);
        }
        if (!labels) return;
        // Selected components are placed first, so their labels claim space before unselected
        // labels that would overlap them.
        foreach (var component in scene!.Components)
            if (component.Selected) UpdateExplosionLabel(component, projectionCamera, right, up, back, width, height);
        foreach (var component in scene!.Components)
            if (!component.Selected) UpdateExplosionLabel(component, projectionCamera, right, up, back, width, height);
    }

    private Point ProjectExplosionPoint(Point3D point, ProjectionCamera camera, Vector3D right, Vector3D up, Vector3D back, double width, double height)
    {
        var relative = point - camera.Position;
        // Depth is the distance along the view direction, the opposite of back. Points nearer than
        // the near plane, or behind the camera, project to NaN.
        double depth = -Vector3D.DotProduct(relative, back);
        if (depth < camera.NearPlaneDistance) return new Point(double.NaN, double.NaN);
        // Pixels per model unit. Orthographic uses the fixed view width; perspective shrinks with
        // depth. Example: width 800, depth 10 and tangent 0.5 give 800 / (2 × 10 × 0.5) = 80.
        double scale = useOrthographic ? width / orthographic.Width : width / (2 * depth * HorizontalHalfFovTangent);
        // Screen y grows downward, so the up component is subtracted from the centre.
        return new Point(width / 2 + Vector3D.DotProduct(relative, right) * scale, height / 2 - Vector3D.DotProduct(relative, up) * scale);
    }

    private void UpdateExplosionGuide(ExplosionComponent component, ProjectionCamera camera, Vector3D right, Vector3D up, Vector3D back, double width, double height)
    {
        // Guide lines are created lazily, cached per component and reused on later updates.
        explosionGuides.TryGetValue(component, out var guide);
        var offset = component.Offset;
        if (component.Visible && offset.LengthSquared > 0)
        {
            var centre = ProjectExplosionPoint(component.Centre, camera, right, up, back, width, height);
            var displaced = ProjectExplosionPoint(component.Centre + offset, camera, right, up, back, width, height);
            // If either end falls behind the near plane, the guide is hidden instead of drawn.
            if (!double.IsNaN(centre.X) && !double.IsNaN(displaced.X))
            {
                if (guide is null)
                {
                    guide = new Line
                    {
                        StrokeThickness = 1,
                        StrokeDashArray = [4, 4],
                        Opacity = .65
                    };
                    // A resource reference rather than a fixed brush lets the stroke follow theme
                    // changes.
                    guide.SetResourceReference(Shape.StrokeProperty, "Muted");
                    explosionGuides.Add(component, guide);
                    ExplosionGuideOverlay.Children.Add(guide);
                }
                guide.X1 = centre.X;
                guide.Y1 = centre.Y;
                guide.X2 = displaced.X;
                guide.Y2 = displaced.Y;
                guide.Visibility = Visibility.Visible;
                return;
            }
        }
        // The guide is collapsed rather than removed, so it stays cached for reuse.
        if (guide is not null) guide.Visibility = Visibility.Collapsed;
    }

    private void UpdateExplosionLabel(ExplosionComponent component, ProjectionCamera camera, Vector3D right, Vector3D up, Vector3D back, double width, double height)
    {
        explosionLabels.TryGetValue(component, out var label);
        // Only visible components whose node has an authored name get labels, and at most 80
        // labels are placed per update.
        if (component.Visible && component.Node.HasAuthoredName && labelLocations.Count < 80)
        {
            var point = ProjectExplosionPoint(component.Centre + component.Offset, camera, right, up, back, width, height);
            // The anchor must lie inside the viewport; NaN points fail Contains.
            if (new Rect(0, 0, width, height).Contains(point))
            {
                if (label is null)
                {
                    var text = new TextBlock
                    {
                        Text = component.Node.Name, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis
                    };
                    text.SetResourceReference(TextBlock.ForegroundProperty, "Text");
                    label = new Border
                    {
                        Child = text, Padding = new Thickness(5, 2, 5, 2),
                        CornerRadius = new CornerRadius(3), MaxWidth = 210, BorderThickness = new Thickness(1)
                    };
                    label.SetResourceReference(Border.BackgroundProperty, "ViewportHint");
                    label.SetResourceReference(Border.BorderBrushProperty, "Border");
                    explosionLabels.Add(component, label);
                    ExplosionLabelOverlay.Children.Add(label);
                }
                // Measuring with unlimited space gives the natural size; MaxWidth 210 and ellipsis
                // trimming bound it.
                label.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                var size = label.DesiredSize;
                if (size.Width <= width)
                {
                    // Centres the label on the point, clamped inside the viewport. Example: width
                    // 800, label 100, X 20 gives 20 − 50 = −30, clamped to 0.
                    double left = Math.Max(0, Math.Min(width - size.Width, point.X - size.Width / 2));
                    // Three slots are tried in order: above with a 5 px gap, below, then one label
                    // height higher. The first slot that fits vertically and does not overlap is
                    // used.
                    foreach (double top in new[] { point.Y - size.Height - 5, point.Y + 5, point.Y - 2 * size.Height - 8 })
                    {
                        var location = new Rect(new Point(left, top), size);
                        if (top < 0 || location.Bottom > height || OverlapsLabel(location)) continue;
                        Canvas.SetLeft(label, left);
                        Canvas.SetTop(label, top);
                        label.Visibility = Visibility.Visible;
                        labelLocations.Add(location);
                        return;
                    }
                }
            }
        }
        // When no slot or condition succeeds, the label is hidden but kept for reuse.
        if (label is not null) label.Visibility = Visibility.Hidden;
    }

    private bool OverlapsLabel(Rect location)
    {
        // Adds a 2 px margin on each side. Rect is a struct, so only the local copy grows.
        location.Inflate(2, 2);
        foreach (var existing in labelLocations)
            if (existing.IntersectsWith(location)) return true;
        return false;
    }

    /// <summary>
    /// Combo indexes are cast directly to the enums, so item order must match enum order.
    /// </summary>
    private MeasurementMode ActiveMeasureMode => (MeasurementMode)MeasureMode.SelectedIndex;
    private MeasurementAngle ActiveMeasureAngle => (MeasurementAngle)MeasureAngle.SelectedIndex;
    /// <summary>
    /// Edge picks are needed for edge mode and for the edge-to-edge angle.
    /// </summary>
    private bool MeasureEdges => ActiveMeasureMode == MeasurementMode.Edge
        || ActiveMeasureMode == MeasurementMode.Angle && ActiveMeasureAngle == MeasurementAngle.Edges;
    private bool MeasureFaces => ActiveMeasureMode == MeasurementMode.Face
        || ActiveMeasureMode == MeasurementMode.Angle && (ActiveMeasureAngle == MeasurementAngle.Planes || ActiveMeasureAngle == MeasurementAngle.Normals);
    /// <summary>
    /// A new projection is built on each access from the current camera and viewport size.
    /// </summary>
    private ViewportProjection MeasurementProjection => new((ProjectionCamera)Viewport.Camera, Viewport.ActualWidth, Viewport.ActualHeight);

    private void ResetMeasureForModel()
    {
        CancelQueuedMeasurementHover();
        CancelMeasurementFeatures();
        measureHover = null;
        currentMeasurement = null;
        pinnedMeasurements.Clear();
        MeasurePinnedList.Children.Clear();
        MeasureButton.IsEnabled = true;
        // Setting the flag makes the display and source change handlers ignore events raised by
        // these programmatic assignments.
        updatingMeasureControls = true;
        MeasureSourceUnits.SelectedIndex = MeasureSpace.SelectedIndex = 0;
        MeasureCustomScale.Text = "";
        // Defaults to millimetres when the model declares a physical scale, otherwise to model
        // units.
        MeasureUnits.SelectedIndex = (int)(scene!.MetresPerModelUnit > 0 ? MeasurementUnit.Millimetres : MeasurementUnit.Model);
        updatingMeasureControls = false;
        // Runs once after the flag is cleared, recomputing the scale and source text.
        UpdateMeasureSource();
    }

    private void Measure_Click(object sender, RoutedEventArgs e)
    {
        if (scene is null) return;
        measureActive = !measureActive;
        MeasurePane.Visibility = measureActive ? Visibility.Visible : Visibility.Collapsed;
        MeasureButton.ToolTip = measureActive ? "Exit measurement mode" : "Open mesh measurement tools";
        currentMeasurement = null;
        measureHover = null;
        CancelQueuedMeasurementHover();
        // Opening or closing the measure pane closes the other popups.
        SettingsPopup.IsOpen = ExplosionPopup.IsOpen = LightingPopup.IsOpen = false;
        RefreshRendering();
        if (measureActive) MeasureMode.Focus();
        else MeasureButton.Focus();
    }

    private void MeasureMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady) return;
        MeasureAngle.Visibility = ActiveMeasureMode == MeasurementMode.Angle ? Visibility.Visible : Visibility.Collapsed;
        MeasureBoundsOptions.Visibility = ActiveMeasureMode == MeasurementMode.Bounds ? Visibility.Visible : Visibility.Collapsed;
        // Tolerance is off for face-based modes and bounds. Snap is also off for edge modes, and
        // its row collapses to zero height.
        MeasureTolerance.IsEnabled = !MeasureFaces && ActiveMeasureMode != MeasurementMode.Bounds;
        MeasureSnap.IsEnabled = MeasureTolerance.IsEnabled && !MeasureEdges;
        MeasureSnapSettings.Visibility = MeasureTolerance.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
        MeasureSnapSettingRow.Height = MeasureSnap.IsEnabled ? new GridLength(30) : new GridLength(0);
        // A mode change discards the in-progress measurement; pinned measurements stay.
        MeasureClear_Click(sender, e);
    }

    private void MeasureDisplay_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || updatingMeasureControls) return;
        // Only the current measurement takes the new space flag; pinned ones keep theirs.
        if (currentMeasurement is not null) currentMeasurement.Displayed = MeasureSpace.SelectedIndex == 1;
        UpdateMeasureReadouts();
        RefreshMeasurementHover();
        DrawMeasurements();
    }

    private void MeasureSource_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || updatingMeasureControls || scene is null) return;
        // configured records whether a physical scale existed before this change.
        bool configured = measureSourceScale > 0;
        UpdateMeasureSource();
        // The unit resets to millimetres only when a scale appears, and to model units when it is
        // lost. Moving between two physical scales keeps the chosen unit.
        if (measureSourceScale <= 0 || !configured)
            MeasureUnits.SelectedIndex = (int)(measureSourceScale > 0 ? MeasurementUnit.Millimetres : MeasurementUnit.Model);
        UpdateMeasureReadouts();
        DrawMeasurements();
    }

    private void UpdateMeasureSource()
    {
        int selected = MeasureSourceUnits.SelectedIndex;
        MeasureCalibration.Visibility = selected == 6 ? Visibility.Visible : Visibility.Collapsed;
        measureSourceScale = 0;
        string source;
        if (selected == 6)
        {
            // Parsed in the current culture. Unparsable, zero, negative, NaN or infinite input
            // leaves the scale at 0.
            if (double.TryParse(MeasureCustomScale.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double scale)
                && scale > 0 && !double.IsInfinity(scale)) measureSourceScale = scale;
            source = measureSourceScale > 0 ? "Custom calibration" : "Enter a positive scale in metres per model unit.";
        }
        else if (selected > 0)
        {
            // Other nonzero indexes look up metres per unit in MeasurementMath.Metres at the same
            // index.
            measureSourceScale = MeasurementMath.Metres[selected];
            source = "Configured source units";
        }
        else
        {
            // Index 0 uses the model's own scale, which may be 0 when unknown.
            measureSourceScale = scene!.MetresPerModelUnit;
            source = scene.MeasurementUnitSource ?? "Source units unknown. Set a source unit or custom scale for physical units.";
        }
        if (measureSourceScale > 0) source += $" · 1 model unit = {measureSourceScale:G6} m";
        MeasureUnitAssumption.Text = source;
        // Physical units can only be chosen when a positive scale exists.
        MeasureUnits.IsEnabled = measureSourceScale > 0;
    }

    private void MeasureClear_Click(object sender, RoutedEventArgs e)
    {
        currentMeasurement = null;
        measureHover = null;
        CancelQueuedMeasurementHover();
        UpdateMeasureReadouts();
        DrawMeasurements();
    }

    private void MeasureClearAll_Click(object sender, RoutedEventArgs e)
    {
        pinnedMeasurements.Clear();
        MeasurePinnedList.Children.Clear();
        MeasureClear_Click(sender, e);
    }

    private void MeasureBounds_Click(object sender, RoutedEventArgs e)
    {
        if (scene is null) return;
        currentMeasurement = null;
        var parts = new List<SceneItem>();
        int scopeIndex = MeasureBoundsScope.SelectedIndex;
        var includedComponents = new HashSet<ExplosionComponent>();
        // For selection scope, the components of selected meshes are collected so every part
        // sharing those components is included.
        if (scopeIndex == 1)
            foreach (var item in selection)
                if (item.Mesh is not null) includedComponents.Add(item.Component);
        foreach (var item in scene.Parts)
            if (scopeIndex != 1 || Includes(selection, item) || includedComponents.Contains(item.Component)) parts.Add(item);
        // The visible scope keeps all parts but requires at least one visible part; visibility
        // filtering is left to MeasurementBounds through its flag.
        if (parts.Count == 0 || scopeIndex == 2 && !parts.Exists(IsPartVisible))
        {
            UpdateMeasureReadouts();
            DrawMeasurements();
            MeasureInstruction.Text = scopeIndex == 1 ? "Select a part or group in the scene explorer." : "Show a component to measure visible bounds.";
            return;
        }
        bool localAxes = MeasureBoundsAxes.SelectedIndex == 1;
        var localFrame = Matrix3D.Identity;
        // Only the selection scope provides a frame; other scopes pass null to TryLocalFrame.
        var frame = scopeIndex == 1 ? SelectionFrame(parts) : null;
        if (localAxes && !MeasurementMath.TryLocalFrame(frame, out localFrame))
        {
            UpdateMeasureReadouts();
            DrawMeasurements();
            MeasureInstruction.Text = "Local axes require a selected component or group with orthogonal axes.";
            return;
        }
        string scope = scopeIndex switch
        {
            2 => "Visible components",
            0 => "Entire model",
            _ => selection.Count == 1 ? frame!.Name : "Selected group"
        };
        currentMeasurement = new Measurement(MeasurementMode.Bounds, ActiveMeasureAngle, MeasureSpace.SelectedIndex == 1)
        {
            Bounds = new MeasurementBounds(parts, localFrame, localAxes, scopeIndex == 2, scope)
        };
        UpdateMeasureReadouts();
        DrawMeasurements();
    }

    private SceneItem SelectionFrame(List<SceneItem> parts)
    {
        var itemSelection = selection.Count == 1 ? selection.First() : null;
        // A single selected mesh is measured in its parent's frame; a single selected group uses
        // itself.
        if (itemSelection is not null) return itemSelection.Mesh is not null ? itemSelection.Parent : itemSelection;
        // Climbs from the first part's parent until it is an ancestor of every part, giving their
        // lowest common ancestor.
        var owner = parts[0].Parent;
        for (int i = 1; i < parts.Count; i++)
            while (!IsAncestor(owner, parts[i])) owner = owner.Parent;
        return owner;
    }

    private static bool IsAncestor(SceneItem ancestor, SceneItem item)
    {
        // An item counts as its own ancestor, because the walk starts at the item itself.
        for (var current = item; current is not null; current = current.Parent)
            if (current == ancestor) return true;
        return false;
    }

    private void Measurement_MouseLeave(object sender, MouseEventArgs e)
    {
        CancelQueuedMeasurementHover();
        if (measureHover is null) return;
        measureHover = null;
        DrawMeasurements();
    }

    private void CancelQueuedMeasurementHover()
    {
        if (pendingMeasureHover is null) return;
        // Aborts the queued background operation so a stale hover pick never runs.
        pendingMeasureHover.Abort();
        pendingMeasureHover = null;
    }

    private void RefreshMeasurementHover()
    {
        if (!measureActive) return;
        measureHover = null;
        if (ViewportSurface.IsMouseOver)
            QueueMeasurementHover(Mouse.GetPosition(Viewport));
    }

    private void QueueMeasurementHover(Point point)
    {
        // Hover picking is skipped in bounds mode, during a drag, and while the camera or
        // explosion animates.
        if (ActiveMeasureMode == MeasurementMode.Bounds || dragButton is not null || cameraAnimating || explosionAnimating) return;
        // The latest point is always stored. An operation already queued reads it when it runs, so
        // a burst of mouse moves produces one pick.
        pendingMeasurePoint = point;
        if (pendingMeasureHover is not null) return;
        pendingMeasureHover = Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            pendingMeasureHover = null;
            // Conditions are checked again because they may change before the background callback
            // runs.
            if (measureActive && ActiveMeasureMode != MeasurementMode.Bounds && dragButton is null
                && !cameraAnimating && !explosionAnimating) UpdateMeasureHover(pendingMeasurePoint);
        });
    }

    private void UpdateMeasureHover(Point point)
    {
        measureHover = FindMeasurePick(point);
        DrawMeasurements();
    }

    private void MeasureAt(Point point)
    {
        var hit = FindMeasurePick(point);
        if (hit is null)
        {
            // Without a hit, the message depends on whether mesh features are still being prepared
            // or a snap mode needs a nearby feature; other cases stay silent.
            if (featureRequest is not null) MeasureInstruction.Text = "Preparing mesh features. Select again when the snap indicator appears.";
            else if (MeasureEdges || (MeasurementSnap)MeasureSnap.SelectedIndex is MeasurementSnap.Vertex or MeasurementSnap.Midpoint or MeasurementSnap.NearestEdge)
                MeasureInstruction.Text = "Move closer to a matching feature and look for the snap indicator.";
            return;
        }
        // A new measurement begins when none exists or the last one is complete.
        if (currentMeasurement is null || currentMeasurement.Complete)
            currentMeasurement = new Measurement(ActiveMeasureMode, ActiveMeasureAngle, MeasureSpace.SelectedIndex == 1);
        // Face-based modes reject a second pick on the same face of the same part.
        if (MeasureFaces && currentMeasurement.Picks.Count == 1
            && currentMeasurement.Picks[0].Part == hit.Part && currentMeasurement.Picks[0].Face == hit.Face)
        {
            MeasureInstruction.Text = "Select a different planar region.";
            return;
        }
        currentMeasurement.Picks.Add(hit);
        UpdateMeasureReadouts();
        DrawMeasurements();
    }
}
