/*
 * Builds and restyles the 3D viewport, and manages its lighting from UI controls. A rendering
 * preset writes many controls at once and snapshots them. Later edits are compared with that
 * snapshot to decide whether the mode list shows the preset or Custom. RefreshRendering rebuilds
 * the opaque, edge, transparent and pick groups for each visible part, sharing one edge-instance
 * budget across parts, then sorts transparent models along the camera's back vector. The
 * applyingRenderingPreset and applyingPreset flags keep change handlers from reacting while code
 * sets control values. LoadModel resets per-model state before the grid and view are rebuilt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace ModelViewer;

public partial class MainWindow
{
    /// <summary>
    /// The flag is raised first so that value-changed handlers fired by the control writes below
    /// skip their refreshes. SelectedIndex is cast straight from the enum, so the mode list order
    /// must match RenderingPreset. For example, XRay gives 15% surface, edges on, backfaces off and
    /// lighting preset 6. Mesh gives 0% surface with edges but no feature lines.
    /// </summary>
    private void ApplyRenderingPreset(RenderingPreset preset)
    {
        applyingRenderingPreset = true;
        basePreset = preset;
        RenderMode.SelectedIndex = (int)preset;
        bool xray = preset == RenderingPreset.XRay;
        bool wire = preset is RenderingPreset.Features or RenderingPreset.Mesh;
        SurfaceOpacity.Value = xray ? 15 : wire ? 0 : 100;
        UniformToggle.IsChecked = preset == RenderingPreset.Solid;
        EdgesToggle.IsChecked = xray || wire || preset == RenderingPreset.Cad;
        FeaturesToggle.IsChecked = preset != RenderingPreset.Mesh;
        BackfacesToggle.IsChecked = !xray;
        GridToggle.IsChecked = true;
        ModelColour.Text = xray ? "#D9D2C5" : "#B6C2D0";
        EdgeColour.Text = "#526270";
        EdgeOpacity.Value = 100;
        EdgeThickness.Value = 1;
        FeatureAngle.Value = 12;
        ReadHex(ModelColour, out modelColour);
        ReadHex(EdgeColour, out edgeColour);
        // Only the current theme's custom background is cleared, so ApplyViewportTheme falls back
        // to the theme resource; the other theme keeps its custom colour.
        if (darkTheme)
            darkBackground = null;
        else
            lightBackground = null;
        ApplyViewportTheme();
        // While the flag is still set, ApplyLightingPreset skips its status update, and its label
        // update returns early.
        ApplyLightingPreset(xray ? 6 : 0);
        // The snapshot is taken after the lighting preset so that light values are part of the
        // baseline that later edits are compared against.
        presetSettings = RenderingSettings();
        applyingRenderingPreset = false;
        // The refresh runs after the flag is cleared; its label check finds no difference and so
        // keeps basePreset selected.
        RefreshRendering();
    }

    /// <summary>
    /// UpdateRenderingPresetLabel compares entries by position, so any reordering must leave both
    /// snapshots built by this method. Values are boxed, and Equals compares them by value,
    /// including the nullable background colour.
    /// </summary>
    private object[] RenderingSettings() =>
    [
        SurfaceOpacity.Value, UniformToggle.IsChecked,
        EdgesToggle.IsChecked, FeaturesToggle.IsChecked, BackfacesToggle.IsChecked, GridToggle.IsChecked,
        modelColour, edgeColour, EdgeOpacity.Value, EdgeThickness.Value, FeatureAngle.Value,
        darkTheme ? darkBackground : lightBackground, ambientColour, directionalColour,
        AmbientLevel.Value, DirectionalLevel.Value, LightAzimuth.Value, LightElevation.Value, FollowCamera.IsChecked
    ];

    private void UpdateRenderingPresetLabel()
    {
        // Before the first preset is applied there is no baseline, and mid-apply the values are
        // incomplete, so there is nothing to compare.
        if (applyingRenderingPreset || presetSettings is null)
            return;
        object[] current = RenderingSettings();
        bool changed = false;
        // Any single differing entry marks the settings as Custom; for example, changing edge
        // thickness from 1 to 2 after a preset is enough.
        for (int i = 0; i < current.Length; i++)
            changed |= !Equals(current[i], presetSettings[i]);
        // The flag is raised around this programmatic selection so that handlers checking it
        // ignore the change.
        applyingRenderingPreset = true;
        RenderMode.SelectedIndex = (int)(changed ? RenderingPreset.Custom : basePreset);
        applyingRenderingPreset = false;
    }

    private void ResetRendering_Click(object sender, RoutedEventArgs e) =>
        ApplyRenderingPreset(RenderingPreset.XRay);

    private void RenderingValue_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // uiReady blocks refreshes fired while controls are still being initialised.
        if (uiReady && !applyingRenderingPreset)
            RefreshRendering();
    }

    private void RefreshRendering()
    {
        UpdateRenderingPresetLabel();
        double surfaceOpacity = SurfaceOpacity.Value / 100;
        double edgeOpacity = EdgeOpacity.Value / 100;
        bool outlines = EdgesToggle.IsChecked == true && edgeOpacity > 0;
        bool features = FeaturesToggle.IsChecked == true;
        bool showBack = BackfacesToggle.IsChecked == true;
        bool uniform = UniformToggle.IsChecked == true;
        // The budget is spent in part order. A part whose edge count exceeds what remains gets no
        // edges, but a later, smaller part can still fit. With a budget of 1000 and parts needing
        // 600, 500 and 300, the second part is omitted and 100 remain.
        int remainingEdges = EdgeGeometry.InstanceBudget;
        omittedEdges = 0;
        visibleParts = 0;
        hitParts.Clear();
        transparentModels.Clear();
        sortedCameraBack = null;
        var surfaces = new Model3DGroup();
        var edges = new Model3DGroup();
        var picks = new Model3DGroup();
        transparentGroup = new Model3DGroup();
        if (scene is not null)
        {
            // Every component is hidden first, and only those owning at least one visible part are
            // turned back on below.
            foreach (ExplosionComponent component in scene.Components)
                component.Visible = false;
            Material surfaceMaterial = SurfaceMaterial(modelColour, surfaceOpacity, uniform);
            Material selectedMaterial = SurfaceMaterial(Highlight, surfaceOpacity, uniform);
            Material flatSurface = Shaded(modelColour, 1);
            Material flatSelected = Shaded(Highlight, 1);
            Material edgeMaterial = Uniform(edgeColour, edgeOpacity);
            Material selectedEdgeMaterial = Uniform(Highlight, edgeOpacity);
            foreach (SceneItem part in scene.Parts)
            {
                if (!IsPartVisible(part))
                    continue;
                visibleParts++;
                part.Component.Visible = true;
                // Displays are cached per part across refreshes and dropped only when a model
                // loads.
                if (!displays.TryGetValue(part, out PartDisplay? display))
                {
                    display = new PartDisplay(part);
                    displays.Add(part, display);
                }
                MeshGeometry3D? wire = null;
                if (outlines)
                {
                    // Once the budget reaches zero no geometry is requested, so wire stays null
                    // and the part is counted as omitted.
                    if (remainingEdges > 0)
                        wire = EdgeGeometry.Get(part.Mesh, features, FeatureAngle.Value, EdgeThickness.Value);
                    if (wire is null || EdgeGeometry.Count(wire) > remainingEdges)
                    {
                        omittedEdges++;
                        wire = null;
                    }
                    else
                        remainingEdges -= EdgeGeometry.Count(wire);
                }
                bool selected = Includes(selection, part);
                // When surfaces are fully transparent but this part lost its outlines, it is drawn
                // opaque and fully shaded so it does not vanish.
                bool flat = surfaceOpacity == 0 && outlines && wire is null;
                Material normalMaterial = flat ? selected ? flatSelected : flatSurface : selected ? selectedMaterial : surfaceMaterial;
                display.Surface.Material = normalMaterial;
                display.Surface.BackMaterial = showBack ? normalMaterial : null;
                // Opaque or flat surfaces go to the opaque group, partly transparent ones to the
                // sorted list, and surfaces at zero opacity are not added at all.
                if (surfaceOpacity == 1 || flat)
                    surfaces.Children.Add(display.Surface);
                else if (surfaceOpacity > 0)
                    AddTransparent(display.Surface, display);
                if (wire is not null && wire.TriangleIndices.Count != 0)
                {
                    display.Edges.Geometry = wire;
                    display.Edges.Material = selected ? selectedEdgeMaterial : edgeMaterial;
                    if (edgeOpacity == 1)
                        edges.Children.Add(display.Edges);
                    else
                        AddTransparent(display.Edges, display);
                    // Edges are hit targets only while surfaces are shown; otherwise the pick
                    // geometry below takes over.
                    if (surfaceOpacity > 0)
                        hitParts.Add(display.Edges, part);
                }
                if (surfaceOpacity > 0)
                    hitParts.Add(display.Surface, part);
                // The separate pick meshes are used when surfaces are invisible or while
                // measuring, and they are placed in their own pickViewport.
                if (surfaceOpacity == 0 || measureActive)
                {
                    hitParts.Add(display.Pick, part);
                    picks.Children.Add(display.Pick);
                }
            }
        }
        CurrentModel.Content = surfaces;
        EdgeVisual.Content = edges;
        TransparentVisual.Content = transparentGroup;
        // sortedCameraBack was nulled above, so this sort always runs after a rebuild, even if the
        // camera has not moved.
        SortTransparency(CameraBack);
        pickViewport.Children.Clear();
        if (surfaceOpacity == 0 || measureActive)
            pickViewport.Children.Add(new ModelVisual3D { Content = picks });
        FitButton.IsEnabled = visibleParts != 0;
        UpdateExplosionOverlay();
        RefreshMeasurementHover();
        UpdateMeasureReadouts();
        DrawMeasurements();
        UpdateStatus();
    }

    /// <summary>
    /// Index records insertion order, which CompareDepth uses to break ties between equal depths.
    /// </summary>
    private void AddTransparent(GeometryModel3D model, PartDisplay display) =>
        transparentModels.Add(new TransparentModel { Model = model, Display = display, Index = transparentModels.Count });

    private void SortTransparency(Vector3D back)
    {
        // Re-sorting is skipped when nothing is transparent or when the camera direction matches
        // the last sort.
        if (transparentModels.Count == 0 || sortedCameraBack == back)
            return;
        sortedCameraBack = back;
        foreach (TransparentModel item in transparentModels)
            item.Depth = Vector3D.DotProduct(item.Display.Centre - modelCentre + item.Display.Component.Offset, back);
        transparentModels.Sort(CompareDepth);
        var ordered = transparentGroup.Children;
        for (int i = 0; i < transparentModels.Count; i++)
        {
            // The child collection is rebuilt only when its order differs from the sorted list, so
            // an unchanged order causes no collection changes.
            if (i >= ordered.Count || !ReferenceEquals(ordered[i], transparentModels[i].Model))
            {
                ordered.Clear();
                foreach (TransparentModel item in transparentModels)
                    ordered.Add(item.Model);
                break;
            }
        }
    }

    /// <summary>
    /// List.Sort is not stable, so ties fall back to insertion order to keep drawing order
    /// deterministic between sorts.
    /// </summary>
    private static int CompareDepth(TransparentModel first, TransparentModel second)
    {
        int depth = first.Depth.CompareTo(second.Depth);
        return depth == 0 ? first.Index.CompareTo(second.Index) : depth;
    }

    /// <summary>
    /// The background's luminance is weighted from its ScRGB channels. Above 0.35 it counts as
    /// light and gets the dark wire colour; otherwise it gets the light one.
    /// </summary>
    private Color WireColour() => backgroundColour.ScR * 0.21 + backgroundColour.ScG * 0.72 + backgroundColour.ScB * 0.07 > .35
        ? Color.FromRgb(38, 56, 74)
        : Color.FromRgb(169, 199, 226);

    /// <summary>
    /// Freezing makes the brush immutable, which lets frozen materials hold it.
    /// </summary>
    private static SolidColorBrush FrozenBrush(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }

    private static Material Shaded(Color colour, double opacity)
    {
        // Opacity maps onto alpha; for example, 0.15 gives Math.Round(38.25), which is 38.
        colour.A = (byte)Math.Round(opacity * 255);
        var material = new DiffuseMaterial(FrozenBrush(colour));
        material.Freeze();
        return material;
    }

    private static Material SurfaceMaterial(Color colour, double opacity, bool flat) =>
        flat ? Uniform(colour, opacity) : Shaded(colour, opacity);

    /// <summary>
    /// The diffuse layer is black and carries only the alpha, so lights add nothing to it. The
    /// visible colour comes from the emissive layer, which gives the same look whatever the
    /// lighting.
    /// </summary>
    private static Material Uniform(Color colour, double opacity = 1)
    {
        colour.A = (byte)Math.Round(opacity * 255);
        var material = new MaterialGroup
        {
            Children = { new DiffuseMaterial(FrozenBrush(Color.FromArgb(colour.A, 0, 0, 0))), new EmissiveMaterial(FrozenBrush(colour)) }
        };
        material.Freeze();
        return material;
    }

    /// <summary>
    /// Spacing is the larger of width, depth and half the height, divided by 8. For bounds of
    /// 40×10×20 that gives spacing 5. The loop then lays 17 tubes each way, reaching ±40 around the
    /// model centre.
    /// </summary>
    private void BuildGrid()
    {
        // With no scene the grid stays null, and UpdateGrid just clears the visual.
        groundGrid = null;
        if (scene is not null)
        {
            Rect3D bounds = scene.Bounds;
            double spacing = Math.Max(Math.Max(bounds.SizeX, bounds.SizeZ), bounds.SizeY * 0.5) / 8;
            double extent = spacing * 8;
            double centreX = modelCentre.X;
            double centreZ = modelCentre.Z;
            // The grid sits 2% of a spacing below the model's lowest Y, just under its base.
            double y = bounds.Y - spacing * .02;
            var geometry = new MeshGeometry3D();
            for (int i = -8; i <= 8; i++)
            {
                double offset = spacing * i;
                EdgeGeometry.AddTube(geometry, new Point3D(centreX + offset, y, centreZ - extent), new Point3D(centreX + offset, y, centreZ + extent), spacing * .008);
                EdgeGeometry.AddTube(geometry, new Point3D(centreX - extent, y, centreZ + offset), new Point3D(centreX + extent, y, centreZ + offset), spacing * .008);
            }
            geometry.Freeze();
            groundGrid = geometry;
        }
        UpdateGrid();
    }

    private void UpdateGrid()
    {
        GroundVisual.Content = null;
        // The grid colour is a 4:1 integer blend of background and wire colour. A white background
        // with wire (38,56,74) gives red (4·255+38)/5 = 211. BackMaterial keeps the grid visible
        // from below.
        if (GridToggle.IsChecked == true && groundGrid is not null)
        {
            Color wire = WireColour();
            Material material = Uniform(Color.FromRgb(
                (byte)((4 * backgroundColour.R + wire.R) / 5),
                (byte)((4 * backgroundColour.G + wire.G) / 5),
                (byte)((4 * backgroundColour.B + wire.B) / 5)));
            var model = new GeometryModel3D(groundGrid, material) { BackMaterial = material };
            model.Freeze();
            GroundVisual.Content = model;
        }
    }

    private void InitializeAxes()
    {
        for (int i = 0; i < 3; i++)
        {
            string axis = "XYZ"[i].ToString();
            // Lines start at the canvas point (41,41); their colours come from the AxisX, AxisY
            // and AxisZ resources by reference, so they follow resource changes.
            axisLines[i] = new Line { X1 = 41, Y1 = 41, StrokeThickness = 1.6, StrokeEndLineCap = PenLineCap.Round };
            axisLabels[i] = new TextBlock { Text = axis, FontSize = 11, FontWeight = FontWeights.Bold };
            axisLines[i].SetResourceReference(Shape.StrokeProperty, "Axis" + axis);
            axisLabels[i].SetResourceReference(TextBlock.ForegroundProperty, "Axis" + axis);
            Axes.Children.Add(axisLines[i]);
            Axes.Children.Add(axisLabels[i]);
        }
    }

    /// <summary>
    /// Each world axis is projected onto the camera's right and up vectors. Y is negated because
    /// canvas Y grows downward. Lines extend 25 units and labels 32 units.
    /// </summary>
    private void UpdateAxes(Vector3D back, Vector3D up)
    {
        Vector3D right = CameraRight;
        int overlaps = 0;
        for (int i = 0; i < 3; i++)
        {
            double x = Vector3D.DotProduct(WorldAxes[i], right);
            double y = -Vector3D.DotProduct(WorldAxes[i], up);
            axisLines[i].X2 = 41 + 25 * x;
            axisLines[i].Y2 = 41 + 25 * y;
            // Axes pointing away from the viewer (a negative dot product with back) are dimmed to
            // 65% opacity.
            axisLines[i].Opacity = Vector3D.DotProduct(WorldAxes[i], back) < -.01 ? .65 : 1;
            // Axes seen nearly end-on (projected length under about 0.28) get label offsets of 8,
            // 16 and so on, so their labels do not stack on the centre.
            double offset = x * x + y * y < .08 ? ++overlaps * 8 : 0;
            Canvas.SetLeft(axisLabels[i], 37 + 32 * x + offset);
            Canvas.SetTop(axisLabels[i], 34 + 32 * y + offset);
        }
    }

    private void ViewportOption_Changed(object sender, RoutedEventArgs e)
    {
        if (!uiReady || applyingRenderingPreset)
            return;
        // Toggling the grid needs no full rebuild, and the axes toggle only changes visibility;
        // every other option rebuilds the scene.
        if (ReferenceEquals(sender, GridToggle))
        {
            UpdateGrid();
            UpdateRenderingPresetLabel();
            UpdateStatus();
        }
        else if (ReferenceEquals(sender, AxesToggle))
            Axes.Visibility = AxesToggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        else
            RefreshRendering();
    }

    private void ViewportColour_Changed(object sender, TextChangedEventArgs e)
    {
        // updatingBackground suppresses the echo from ApplyViewportTheme writing the text box.
        // Invalid hex returns early and leaves the stored colours unchanged.
        if (!uiReady || updatingBackground || applyingRenderingPreset)
            return;
        if (!ReadHex((TextBox)sender, out Color colour))
            return;
        if (ReferenceEquals(sender, BackgroundColour))
        {
            Color systemBackground = ((SolidColorBrush)FindResource("ViewportBackground")).Color;
            // A colour equal to the theme default is stored as null, so the theme's own background
            // is used again after a theme switch.
            if (darkTheme)
                darkBackground = colour == systemBackground ? null : colour;
            else
                lightBackground = colour == systemBackground ? null : colour;
            backgroundColour = colour;
            ViewportSurface.Background = FrozenBrush(colour);
            UpdateGrid();
        }
        else if (ReferenceEquals(sender, EdgeColour))
            edgeColour = colour;
        else
            modelColour = colour;
        RefreshRendering();
    }

    private void ApplyViewportTheme()
    {
        // The current theme's custom colour wins; without one, the ViewportBackground resource is
        // used.
        Color? custom = darkTheme ? darkBackground : lightBackground;
        var background = custom is { } value
            ? FrozenBrush(value)
            : (SolidColorBrush)FindResource("ViewportBackground");
        backgroundColour = background.Color;
        ViewportSurface.Background = background;
        updatingBackground = true;
        // The text is written as #RRGGBB, the only form ReadHex accepts, and the flag keeps the
        // colour handler from treating it as a user edit.
        BackgroundColour.Text = $"#{backgroundColour.R:X2}{backgroundColour.G:X2}{backgroundColour.B:X2}";
        BackgroundColour.SetResourceReference(Control.BorderBrushProperty, "Border");
        updatingBackground = false;
        UpdateGrid();
    }

    private static bool ReadHex(TextBox text, out Color colour)
    {
        string value = text.Text.Trim();
        // Only '#' followed by exactly six hex digits passes; for example, "#B6C2D0" parses to R
        // 182, G 194, B 208 by shifting and truncating to bytes.
        if (value.Length == 7 && value[0] == '#' &&
            uint.TryParse(value[1..], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint argb))
        {
            text.SetResourceReference(Control.BorderBrushProperty, "Border");
            colour = Color.FromRgb((byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            return true;
        }
        // On failure the box gets a warning border, and Black is returned with false; callers that
        // ignore the result only pass fixed valid strings.
        text.BorderBrush = FrozenBrush(Color.FromRgb(185, 109, 103));
        colour = Colors.Black;
        return false;
    }

    /// <summary>
    /// The initial values are preset 0, and each case overrides only what differs. Index 5, Custom,
    /// has no case, and index 6 is the one XRay uses.
    /// </summary>
    private void ApplyLightingPreset(int index)
    {
        applyingPreset = true;
        LightingPreset.SelectedIndex = index;
        string ambient = "#FFFFFF";
        string directional = "#FFFFFF";
        int ambientLevel = 20;
        int directionalLevel = 68;
        int azimuth = 26;
        int elevation = 36;
        bool follow = false;
        switch (index)
        {
            case 1:
                ambient = "#CCDFFF";
                directional = "#FFF0D9";
                ambientLevel = 25;
                directionalLevel = 78;
                azimuth = -32;
                elevation = 38;
                follow = true;
                break;
            case 2:
                ambientLevel = 55;
                directionalLevel = 80;
                azimuth = 15;
                elevation = 48;
                break;
            case 3:
                ambientLevel = 7;
                directionalLevel = 95;
                azimuth = -58;
                elevation = 21;
                follow = true;
                break;
            case 4:
                ambientLevel = 100;
                directionalLevel = 0;
                break;
            case 6:
                ambientLevel = 70;
                directionalLevel = 30;
                break;
        }
        AmbientColour.Text = ambient;
        DirectionalColour.Text = directional;
        AmbientLevel.Value = ambientLevel;
        DirectionalLevel.Value = directionalLevel;
        LightAzimuth.Value = azimuth;
        LightElevation.Value = elevation;
        FollowCamera.IsChecked = follow;
        ReadHex(AmbientColour, out ambientColour);
        ReadHex(DirectionalColour, out directionalColour);
        // The flag is cleared before UpdateLights, and the lights are then set once from the final
        // values.
        applyingPreset = false;
        UpdateLights();
        UpdateRenderingPresetLabel();
        // During a rendering preset the status is left to the RefreshRendering that follows.
        if (!applyingRenderingPreset)
            UpdateStatus();
    }

    private void LightingPreset_Changed(object sender, SelectionChangedEventArgs e)
    {
        // -1 (no selection) and 5 (Custom) are ignored, so selecting Custom never overwrites the
        // current values.
        if (uiReady && !applyingPreset && LightingPreset.SelectedIndex is >= 0 and not 5)
            ApplyLightingPreset(LightingPreset.SelectedIndex);
    }

    private void ResetLighting_Click(object sender, RoutedEventArgs e) => ApplyLightingPreset(0);

    private void LightValue_Changed(object sender, RoutedPropertyChangedEventArgs<double> e) => LightingEdited();

    private void FollowCamera_Changed(object sender, RoutedEventArgs e) => LightingEdited();

    private void LightColour_Changed(object sender, TextChangedEventArgs e)
    {
        if (!uiReady || applyingPreset || !ReadHex((TextBox)sender, out Color colour))
            return;
        if (ReferenceEquals(sender, AmbientColour))
            ambientColour = colour;
        else
            directionalColour = colour;
        LightingEdited();
    }

    private void LightingEdited()
    {
        if (!uiReady || applyingPreset)
            return;
        // Any manual light edit selects Custom; the selection handler ignores index 5, so this
        // cannot loop.
        LightingPreset.SelectedIndex = 5;
        UpdateLights();
        UpdateRenderingPresetLabel();
        UpdateStatus();
    }

    private void UpdateLights()
    {
        Ambient.Color = Scale(ambientColour, AmbientLevel.Value / 100);
        Primary.Color = Scale(directionalColour, DirectionalLevel.Value / 100);
        // The fill light is white at the directional level over 420; a level of 68 gives about
        // 0.16.
        Fill.Color = Scale(Colors.White, DirectionalLevel.Value / 420);
        UpdateLightDirection();
    }

    private void UpdateLightDirection()
    {
        double azimuth = LightAzimuth.Value * Math.PI / 180;
        double elevation = LightElevation.Value * Math.PI / 180;
        // Azimuth turns from +Z toward +X, and elevation lifts toward +Y. Azimuth 0 with elevation
        // 90 gives (0,1,0).
        var local = new Vector3D(Math.Sin(azimuth) * Math.Cos(elevation), Math.Sin(elevation), Math.Cos(azimuth) * Math.Cos(elevation));
        if (FollowCamera.IsChecked == true)
        {
            Vector3D back = CameraBack;
            Vector3D right = CameraRight;
            Vector3D up = Vector3D.CrossProduct(back, right);
            local = right * local.X + up * local.Y + back * local.Z;
        }
        // Direction is the way light travels, hence the negation. The fill keeps the un-negated
        // vector with its height cut to 35%, lighting from the opposite side.
        Primary.Direction = -local;
        Fill.Direction = new Vector3D(local.X, local.Y * .35, local.Z);
    }

    private static Color Scale(Color colour, double intensity) =>
        Color.FromScRgb(1f, (float)(colour.ScR * intensity), (float)(colour.ScG * intensity), (float)(colour.ScB * intensity));

    private void LoadModel(string path)
    {
        // If Import throws, nothing below runs, so the previous model's state is left untouched.
        scene = ViewerScene.Import(path);
        modelFile = System.IO.Path.GetFileName(path);
        // The radius is half the bounding-box diagonal; sizes 6, 8 and 0 give 5.
        modelRadius = new Vector3D(scene.Bounds.SizeX, scene.Bounds.SizeY, scene.Bounds.SizeZ).Length / 2;
        modelCentre = scene.Bounds.Location + new Vector3D(scene.Bounds.SizeX, scene.Bounds.SizeY, scene.Bounds.SizeZ) / 2;
        selection.Clear();
        isolated.Clear();
        savedVisibility = null;
        rows.Clear();
        displays.Clear();
        ResetExplosionForModel();
        ResetMeasureForModel();
        // syncingTree is raised while the tree is repopulated.
        syncingTree = true;
        SceneTree.Items.Clear();
        SceneTree.Items.Add(CreateTreeRow(scene.Root, 0));
        syncingTree = false;
        TreeEmpty.Visibility = Visibility.Collapsed;
        EmptyView.Visibility = Visibility.Collapsed;
        // The grid is built after modelCentre is set because it centres on it, and the view is
        // reset last, once state is rebuilt.
        BuildGrid();
        UpdateSelection();
        ResetView();
    }
}
