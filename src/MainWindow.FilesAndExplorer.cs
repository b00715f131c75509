/*
 * Handles model opening with Assimp error reporting, window shortcuts, the explorer pane, popups
 * and theme, and the scene tree's selection, visibility and isolation. CreateTreeRow builds one
 * TreeRow per SceneItem into rows. The selection and isolated sets, the Visible flags and the
 * savedVisibility snapshot are changed by clicks, picking and the toolbar handlers.
 * UpdateSelection then pushes that state into the tree rows, the explosion components, the info
 * panel and rendering. syncingTree is raised while code changes the tree, so handlers that check
 * it skip their own updates. RememberVisibility runs before each visibility change so
 * RestoreVisibility_Click can undo one step.
 */
using Assimp;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;

namespace ModelViewer;

public partial class MainWindow : Window
{
    double modelRadius = 1, navigationRadius = 1;
    CameraState current = CameraState.Isometric, goal = CameraState.Isometric;
    readonly OrthographicCamera orthographic = new();
    Rect3D fittedBounds = Rect3D.Empty;
    readonly Stopwatch frameClock = new();
    Rect3D explodedBounds = Rect3D.Empty;
    readonly Dictionary<ExplosionComponent, Line> explosionGuides = new();
    readonly Dictionary<ExplosionComponent, Border> explosionLabels = new();
    readonly List<Rect> labelLocations = new();
    readonly List<PinnedMeasurement> pinnedMeasurements = new();
    readonly List<MeasurementTopology.TopologyEdge> nearbyFeatures = new();
    readonly List<Rect> occupiedMeasurementLabels = new();
    readonly Dictionary<SceneItem, PartDisplay> displays = new();
    /// <summary>
    /// Maps each rendered Model3D back to its SceneItem; FindSurfaceHit ignores any hit whose model
    /// is not a key here.
    /// </summary>
    readonly Dictionary<Model3D, SceneItem> hitParts = new();
    /// <summary>
    /// Separate viewport used for picking when surface opacity is zero; it borrows the main camera
    /// on each pick.
    /// </summary>
    readonly Viewport3D pickViewport = new();
    readonly Line[] axisLines = new Line[3];
    readonly TextBlock[] axisLabels = new TextBlock[3];
    readonly List<TransparentModel> transparentModels = new();
    Color ambientColour = Colors.White, directionalColour = Colors.White;
    /// <summary>
    /// Currently selected items, which may be group nodes; a part counts as selected when it or any
    /// ancestor is in this set.
    /// </summary>
    readonly HashSet<SceneItem> selection = new();
    /// <summary>
    /// When non-empty, only these items and their descendants are shown, regardless of their
    /// Visible flags.
    /// </summary>
    readonly HashSet<SceneItem> isolated = new();
    /// <summary>
    /// One row per SceneItem in the tree, filled by CreateTreeRow; UpdateSelection and the
    /// visibility snapshot walk these keys.
    /// </summary>
    readonly Dictionary<SceneItem, TreeRow> rows = new();

    public MainWindow()
    {
        InitializeComponent();
        uiReady = true;
        InitializeMeasurementOverlay();
        InitializeAxes();
        ApplyRenderingPreset(RenderingPreset.XRay);
        UpdateCamera();
        UpdateSelection();
        UpdateStatus();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Animations, queued hover work and feature lookups are stopped before the window finishes
        // closing.
        StopCameraAnimation();
        StopExplosionAnimation();
        CancelQueuedMeasurementHover();
        CancelMeasurementFeatures();
        base.OnClosed(e);
    }

    void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        OpenFileDialog dialog = new() { CheckFileExists = true };
        // Building the filter asks the scene for supported extensions, which can fail; known
        // failures get a message box and unknown ones are rethrown.
        try
        {
            dialog.Filter = GetModelFileFilter();
        }
        catch (Exception error)
        {
            string? message = GetImportError(error);
            if (message is null) throw;
            MessageBox.Show(this, message, "Could not open model", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }
        // ShowDialog returns a nullable bool, so a cancelled or closed dialog opens nothing.
        if (dialog.ShowDialog(this) == true) OpenModel(dialog.FileName);
    }

    internal void OpenModel(string path)
    {
        try
        {
            // GetFullPath makes relative paths absolute and can itself throw ArgumentException or
            // NotSupportedException, which GetImportError turns into a message.
            LoadModel(System.IO.Path.GetFullPath(path));
        }
        catch (Exception error)
        {
            string? message = GetImportError(error);
            if (message is null) throw;
            MessageBox.Show(this, message, "Could not open model", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    void About_Click(object sender, RoutedEventArgs e) => new AboutWindow { Owner = this }.ShowDialog();

    static string GetModelFileFilter()
    {
        // Example: with supported [.glb, .gltf, .stl, .xyz], the result is "All Supported
        // Models|*.glb;*.gltf;*.stl;*.xyz|glTF|*.glb;*.gltf|STL|*.stl|Other Supported
        // Models|*.xyz|All Files (*.*)|*.*". The first group is built before any removals, so it
        // lists everything.
        List<string> remaining = ViewerScene.GetSupportedExtensions();
        List<string> filters = new();
        AddModelFilter(filters, "All Supported Models", remaining);
        AddFormatFilter(filters, remaining, "glTF", ".glb", ".gltf");
        AddFormatFilter(filters, remaining, "STL", ".stl");
        AddFormatFilter(filters, remaining, "Wavefront OBJ", ".obj");
        AddFormatFilter(filters, remaining, "FBX", ".fbx");
        AddFormatFilter(filters, remaining, "COLLADA", ".dae", ".zae");
        AddFormatFilter(filters, remaining, "PLY", ".ply");
        AddFormatFilter(filters, remaining, "3D Studio", ".3ds");
        AddModelFilter(filters, "Other Supported Models", remaining);
        filters.Add("All Files (*.*)|*.*");
        return string.Join("|", filters);
    }

    static void AddFormatFilter(List<string> filters, List<string> remaining, string label, params string[] formats)
    {
        List<string> found = new();
        // Remove returns true only when the extension is present, so unsupported formats are
        // skipped, and each extension lands in at most one named group, leaving the rest for
        // "Other".
        foreach (string format in formats)
            if (remaining.Remove(format)) found.Add(format);
        AddModelFilter(filters, label, found);
    }

    static void AddModelFilter(List<string> filters, string label, List<string> extensions)
    {
        // Groups with no extensions add no entry, so the dialog never offers an empty choice.
        if (extensions.Count == 0) return;
        filters.Add(label + "|*" + string.Join(";*", extensions));
    }

    static string? GetImportError(Exception error)
    {
        // The whole inner-exception chain is checked, because a native load failure may be wrapped
        // by the import call.
        for (Exception? cause = error; cause is not null; cause = cause.InnerException)
        {
            if (cause is DllNotFoundException or BadImageFormatException or EntryPointNotFoundException)
            {
                // Pointer size picks the folder name, so an 8-byte process points at the x64
                // library path.
                string architecture = IntPtr.Size == 8 ? "x64" : "x86";
                return "The native Assimp library could not be loaded. Check that its dependencies are installed and the " + architecture + " assimp.dll is in runtimes\\win-" + architecture + "\\native next to the viewer.";
            }
        }
        const string importPrefix = "Error importing file:";
        // Assimp import messages start with this prefix; it is cut off and any remaining detail is
        // shown under a general summary.
        if (error is AssimpException && error.Message.StartsWith(importPrefix, StringComparison.Ordinal))
        {
            string detail = error.Message.Substring(importPrefix.Length).Trim();
            const string summary = "Assimp could not read this model. The format may be unsupported, the file may be damaged, or a companion file may be missing.";
            return detail.Length != 0 ? summary + "\n\n" + detail : summary;
        }
        if (error is AssimpException or IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            return error.Message;
        // Null tells both callers to rethrow the exception.
        return null;
    }

    void Window_KeyDown(object sender, KeyEventArgs e)
    {
        bool popupOpen = LightingPopup.IsOpen || SettingsPopup.IsOpen || ExplosionPopup.IsOpen;
        // Escape first closes any open popup, before it can clear a measurement.
        if (e.Key == Key.Escape && popupOpen) { SettingsPanel_KeyDown(sender, e); return; }
        if (e.Key == Key.Escape && measureActive) { MeasureClear_Click(this, e); e.Handled = true; return; }
        ModifierKeys modifiers = Keyboard.Modifiers;
        // Ctrl+O and Ctrl+E work even while a text box has focus, because they are checked before
        // the focus test.
        if (modifiers == ModifierKeys.Control && e.Key == Key.O) OpenFile_Click(this, e);
        else if (modifiers == ModifierKeys.Control && e.Key == Key.E) Explorer_Click(this, e);
        else
        {
            // Plain-key shortcuts are skipped while typing in a text box, on a combo or menu item,
            // or while a popup is open.
            if (Keyboard.FocusedElement is TextBox or ComboBoxItem or MenuItem || popupOpen) return;
            if (modifiers == ModifierKeys.None && e.Key == Key.F) FitToView();
            else if (modifiers == ModifierKeys.Shift && e.Key == Key.F) FitSelected_Click(this, e);
            else if (modifiers == ModifierKeys.None && e.Key == Key.Home) ResetView();
            else if (modifiers == ModifierKeys.None && e.Key == Key.P) Projection_Click(this, e);
            else return;
        }
        // Reached only when a shortcut ran; unmatched keys return earlier and stay unhandled.
        e.Handled = true;
    }

    void Explorer_Click(object sender, RoutedEventArgs e)
    {
        bool show = ExplorerPane.Visibility != Visibility.Visible;
        if (show)
        {
            // 204 is the minimum width while shown; MinWidth must drop to 0 on hide or the column
            // could not collapse.
            ExplorerColumn.MinWidth = 204;
            ExplorerColumn.Width = explorerWidth;
        }
        else
        {
            // The current width is saved before collapsing so the next show restores it.
            explorerWidth = new GridLength(ExplorerColumn.ActualWidth);
            ExplorerColumn.MinWidth = 0;
            ExplorerColumn.Width = new GridLength(0);
        }
        ExplorerPane.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        ExplorerSplitter.Visibility = ExplorerPane.Visibility;
        ShowExplorerButton.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        // Focus moves to whichever control stays visible, so keyboard focus is not left on a
        // collapsed element.
        if (show) SceneTree.Focus();
        else ShowExplorerButton.Focus();
    }

    void LightingSettings_Click(object sender, RoutedEventArgs e)
    {
        // Only one settings popup is open at a time.
        ExplosionPopup.IsOpen = false;
        SettingsPopup.IsOpen = false;
        LightingPopup.IsOpen = true;
    }

    void ViewportSettings_Click(object sender, RoutedEventArgs e)
    {
        ExplosionPopup.IsOpen = false;
        LightingPopup.IsOpen = false;
        SettingsPopup.IsOpen = true;
    }

    void Theme_Click(object sender, RoutedEventArgs e)
    {
        darkTheme = !darkTheme;
        string theme = darkTheme ? "Dark" : "Light";
        // Replaces the first merged dictionary, so the theme dictionary must stay at index 0.
        Resources.MergedDictionaries[0] = new ResourceDictionary { Source = new Uri("/3dModelViewer;component/Themes/" + theme + ".xaml", UriKind.Relative) };
        ThemeButton.Content = darkTheme ? "Light mode" : "Dark mode";
        ThemeButton.ToolTip = darkTheme ? "Switch to light mode" : "Switch to dark mode";
        // The button's Tag receives a different path-geometry string for each mode.
        ThemeButton.Tag = darkTheme
            ? "M12,7 A5,5 0 1 1 11.99,7 Z M12,1 V4 M12,20 V23 M1,12 H4 M20,12 H23 M4,4 L6,6 M18,18 L20,20 M4,20 L6,18 M18,6 L20,4"
            : "M19.5,15.5 A8,8 0 0 1 8.5,4.5 A8,8 0 1 0 19.5,15.5 Z";
        ApplyViewportTheme();
        RefreshRendering();
    }

    void LightingPopup_Opened(object sender, EventArgs e) => LightingPreset.Focus();

    void SettingsPanel_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // The owning button is chosen before the popups are closed; afterwards every IsOpen is
        // false and the choice would always fall to SettingsButton.
        Button owner = ExplosionPopup.IsOpen ? ExplosionButton : LightingPopup.IsOpen ? LightingButton : SettingsButton;
        ExplosionPopup.IsOpen = false;
        LightingPopup.IsOpen = false;
        SettingsPopup.IsOpen = false;
        owner.Focus();
        e.Handled = true;
    }

    TreeViewItem CreateTreeRow(SceneItem item, int depth)
    {
        // Rows at depth 0 and 1 start expanded; deeper rows start collapsed.
        TreeRow row = new() { Item = new TreeViewItem
        {
            Tag = item,
            IsExpanded = depth < 2
        } };
        row.Label = new Border { Background = Brushes.Transparent, CornerRadius = new CornerRadius(3), Padding = new Thickness(4, 3, 7, 3),
            Child = new TextBlock { Text = item.Name, VerticalAlignment = VerticalAlignment.Center },
            ToolTip = item.Name + " · Ctrl-click to add or remove from selection"
        };
        // Ctrl-click toggles the item and marks the event handled, so the TreeView keeps its
        // current selection. A plain click on the already selected row reselects only that item,
        // because SelectedItemChanged would not fire for it.
        row.Label.PreviewMouseLeftButtonDown += (_, e) =>
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) { SetSelection(item, true, revealInTree: true); e.Handled = true; }
            else if (row.Item.IsSelected) { SetSelection(item, false, revealInTree: true); }
        };
        row.Check = new CheckBox { IsChecked = true, Focusable = false, Margin = new Thickness(1,0,2,0), ToolTip="Toggle " + item.Name + " visibility. Parent visibility also applies." };
        row.Check.Click += (_, _) =>
        {
            // Clicks are ignored while code is syncing the tree.
            if (syncingTree) return;
            RememberVisibility();
            isolated.Clear();
            // IsChecked can be null after UpdateSelection sets the indeterminate state; comparing
            // to true treats that as hidden.
            SetLocalVisibility(item, row.Check.IsChecked == true);
            UpdateSelection();
        };
        DockPanel rowContent = new() { LastChildFill = true, Background = Brushes.Transparent };
        rowContent.Children.Add(row.Check);
        rowContent.Children.Add(row.Label);
        row.Item.Header = rowContent;
        // Dictionary.Add throws on a repeated item, so each SceneItem must appear only once in the
        // hierarchy.
        rows.Add(item, row);
        foreach (SceneItem child in item.Children) row.Item.Items.Add(CreateTreeRow(child, depth + 1));
        return row.Item;
    }

    void SceneTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Tree-driven selection always replaces the selection, and revealInTree is false because
        // the tree already shows the row.
        if (!syncingTree && e.NewValue is TreeViewItem tree)
            SetSelection((SceneItem)tree.Tag, false, revealInTree: false);
    }

    void SetSelection(SceneItem? item, bool extend, bool revealInTree)
    {
        // Trace: with extend false the set is cleared and the item added. With extend true, a
        // failed Add means it was already there, so it is removed. A null item with extend false
        // just clears the selection.
        if (!extend) selection.Clear();
        if (item is not null && !selection.Add(item) && extend) selection.Remove(item);
        if (revealInTree)
        {
            syncingTree = true;
            TreeViewItem? selected = SceneTree.SelectedItem as TreeViewItem;
            // Ancestors are expanded so the row exists on screen before it is selected and
            // scrolled to; rows[parent] throws for an unregistered item.
            if (item is not null && selection.Contains(item))
            {
                for (SceneItem? parent = item.Parent; parent is not null; parent = parent.Parent) rows[parent].Item.IsExpanded = true;
                TreeViewItem row = rows[item].Item;
                row.IsSelected = true;
                if (ExplorerPane.Visibility == Visibility.Visible) row.BringIntoView();
            }
            else if (selected is not null && (!extend || selected.Tag == item)) selected.IsSelected = false;
            // The guard drops here, so SelectedItemChanged raised by the row changes above made no
            // nested SetSelection call.
            syncingTree = false;
        }
        UpdateSelection();
    }

    void SelectAt(Point point)
    {
        // With opacity at zero, hit testing uses pickViewport instead of the visible viewport. A
        // miss yields null: a plain click clears the selection and a Ctrl-click changes nothing.
        FindSurfaceHit(point, SurfaceOpacity.Value == 0, out SceneItem? item);
        SetSelection(item, Keyboard.Modifiers.HasFlag(ModifierKeys.Control), revealInTree: true);
    }

    RayMeshGeometry3DHitTestResult? FindSurfaceHit(Point point, bool usePickViewport, out SceneItem? item)
    {
        item = null;
        // Without a laid-out viewport there is nothing to hit test, so no hit and a null item are
        // returned.
        if (Viewport.ActualWidth <= 0 || Viewport.ActualHeight <= 0) return null;
        SceneItem? hit = null; RayMeshGeometry3DHitTestResult? closest = null; double nearest = double.PositiveInfinity;
        Viewport3D target = Viewport;
        if (usePickViewport)
        {
            // The pick viewport is measured and arranged to the visible viewport's size, so the
            // same screen point maps to the same ray.
            Size size = new(Viewport.ActualWidth, Viewport.ActualHeight);
            pickViewport.Camera = Viewport.Camera;
            pickViewport.Measure(size);
            pickViewport.Arrange(new Rect(size));
            target = pickViewport;
        }
        // Continue collects every hit along the ray; the closest one whose model is registered in
        // hitParts wins.
        VisualTreeHelper.HitTest(target, null, result =>
        {
            if (result is RayMeshGeometry3DHitTestResult mesh && hitParts.TryGetValue(mesh.ModelHit, out SceneItem? part) && mesh.DistanceToRayOrigin < nearest)
            {
                hit = part; closest = mesh; nearest = mesh.DistanceToRayOrigin;
            }
            return HitTestResultBehavior.Continue;
        }, new PointHitTestParameters(point));
        item = hit; return closest;
    }

    static bool Includes(HashSet<SceneItem> items, SceneItem item)
    {
        // True when the item itself or any ancestor is in the set.
        for (SceneItem? candidate = item; candidate is not null; candidate = candidate.Parent)
            if (items.Contains(candidate)) return true;
        return false;
    }

    bool IsPartVisible(SceneItem item)
    {
        // Isolation overrides Visible flags entirely. Otherwise a part is shown only if it and
        // every ancestor are Visible.
        if (isolated.Count != 0)
            return Includes(isolated, item);
        for (SceneItem? candidate = item; candidate is not null; candidate = candidate.Parent)
            if (!candidate.Visible) return false;
        return true;
    }

    bool HasIsolatedDescendant(SceneItem item)
    {
        foreach (SceneItem isolatedItem in isolated)
            for (SceneItem? candidate = isolatedItem.Parent; candidate is not null; candidate = candidate.Parent)
                if (ReferenceEquals(candidate, item)) return true;
        return false;
    }

    Rect3D VisibleBounds()
    {
        Rect3D bounds = Rect3D.Empty;
        // Bounds use displayed positions, so explosion offsets are included.
        if (scene != null) foreach (SceneItem part in scene.Parts) if (IsPartVisible(part)) bounds.Union(PartBounds(part, displayed: true));
        return bounds;
    }

    static Rect3D PartBounds(SceneItem part, bool displayed)
    {
        Rect3D bounds = part.Bounds;
        // Rect3D is a struct, so the offset changes only this local copy, not the part's stored
        // bounds.
        if (displayed) bounds.Offset(part.Component.Offset);
        return bounds;
    }

    Rect3D SelectedBounds(bool displayed)
    {
        Rect3D bounds = Rect3D.Empty;
        if (scene != null && selection.Count != 0)
            foreach (SceneItem part in scene.Parts)
                if (Includes(selection, part)) bounds.Union(PartBounds(part, displayed));
        return bounds;
    }

    void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        if (scene is null) return;
        RememberVisibility();
        isolated.Clear();
        // Sets every item Visible after snapshotting, so Restore can undo it.
        foreach (SceneItem item in rows.Keys) item.Visible = true;
        UpdateSelection();
    }

    void HideSelected_Click(object sender, RoutedEventArgs e)
    {
        if (selection.Count == 0) return;
        RememberVisibility();
        isolated.Clear();
        // Only the selected items are flagged hidden; their descendants disappear through the
        // ancestor check in IsPartVisible.
        foreach (SceneItem item in selection) SetLocalVisibility(item, false);
        UpdateSelection();
    }

    void IsolateSelected_Click(object sender, RoutedEventArgs e)
    {
        if (selection.Count == 0) return;
        RememberVisibility();
        isolated.Clear();
        isolated.UnionWith(selection);
        UpdateSelection();
    }

    void RememberVisibility()
    {
        // While isolation is active the existing snapshot is kept, so Restore goes back past the
        // isolation to the earlier flags.
        if (isolated.Count != 0) return;
        savedVisibility = new Dictionary<SceneItem, bool>(rows.Count);
        foreach (SceneItem item in rows.Keys) savedVisibility.Add(item, item.Visible);
    }

    void RestoreVisibility_Click(object sender, RoutedEventArgs e)
    {
        // Restore is one level deep: the snapshot is applied once, then discarded.
        isolated.Clear();
        if (savedVisibility != null)
        {
            foreach (KeyValuePair<SceneItem, bool> visibility in savedVisibility)
                visibility.Key.Visible = visibility.Value;
            savedVisibility = null;
        }

        UpdateSelection();
    }

    static void SetLocalVisibility(SceneItem item, bool visible)
    {
        item.Visible = visible;
        // Showing an item also shows all its ancestors, since any hidden ancestor would keep it
        // hidden. Hiding touches only the item itself.
        if (visible) for (SceneItem? parent = item.Parent; parent is not null; parent = parent.Parent) parent.Visible = true;
    }

    void UpdateSelection()
    {
        // syncingTree is raised while rows are rewritten so tree handlers that check it ignore
        // these changes.
        syncingTree = true;
        foreach (KeyValuePair<SceneItem, TreeRow> row in rows)
        {
            bool visible = IsPartVisible(row.Key);
            // An ancestor of an isolated item is hidden but has shown descendants; its checkbox
            // becomes indeterminate.
            bool hiddenByIsolation = !visible && isolated.Count != 0 && HasIsolatedDescendant(row.Key);
            bool selected = selection.Contains(row.Key);
            // Without isolation the box shows the item's own flag, even when an ancestor hides it;
            // with isolation it shows the effective visibility.
            row.Value.Check.IsChecked = hiddenByIsolation ? null : isolated.Count == 0 ? row.Key.Visible : visible;
            if (selected) row.Value.Label.SetResourceReference(Border.BackgroundProperty, "Selection");
            else row.Value.Label.Background = Brushes.Transparent;
            row.Value.Item.SetResourceReference(Control.ForegroundProperty, selected ? "SelectionText" : visible ? "Text" : "Muted");
            // Rows are dimmed to 0.65 only when hidden, not selected and not an ancestor of an
            // isolated item.
            row.Value.Label.Opacity = visible || selected || hiddenByIsolation ? 1 : .65;
            row.Value.Item.FontWeight = selected ? FontWeights.SemiBold : FontWeights.Normal;
        }
        syncingTree = false;
        UpdateObjectInfo();
        if (scene is not null)
        {
            // Flags are cleared first and then OR-ed, so a component shared by several parts is
            // marked selected if any of them is.
            foreach (ExplosionComponent component in scene.Components) component.Selected = false;
            foreach (SceneItem item in scene.Parts) item.Component.Selected |= Includes(selection, item);
        }
        // The explosion is retargeted when the scope list is at index 1, after the Selected flags
        // are rewritten.
        if (ExplosionScope.SelectedIndex == 1) RetargetExplosion();
        RefreshRendering();
    }

    void UpdateObjectInfo()
    {
        ShowAllButton.IsEnabled = scene is not null;
        RestoreButton.IsEnabled = savedVisibility != null || isolated.Count != 0;
        HideButton.IsEnabled = IsolateButton.IsEnabled = selection.Count != 0;
        // Undisplayed bounds ignore explosion offsets, so the reported size and the fit button
        // reflect the assembled model.
        Rect3D assembledBounds = SelectedBounds(displayed: false);
        FitSelectionButton.IsEnabled = !assembledBounds.IsEmpty;
        if (selection.Count == 0) { ObjectName.Text = ""; ObjectInfo.Text = "Select a node or mesh to inspect it."; return; }
        SceneItem? single = null;
        // Only a one-item set gives a single item, whose name and origin are then shown.
        if (selection.Count == 1) foreach (SceneItem item in selection) single = item;
        ObjectName.Text = single is null ? $"{selection.Count} objects selected" : single.Name;
        int meshCount = 0;
        long vertices = 0, triangles = 0;
        HashSet<string> materials = new(StringComparer.Ordinal);
        // A non-empty selection is taken to mean a scene is loaded, hence the null-forgiving
        // operator.
        foreach (SceneItem item in scene!.Parts)
        {
            if (!Includes(selection, item)) continue;
            meshCount++;
            vertices += item.Mesh.Geometry.Positions.Count;
            // Every three triangle indices make one triangle; for example, 36 indices count as 12
            // triangles.
            triangles += item.Mesh.Geometry.TriangleIndices.Count / 3;
            if (!string.IsNullOrEmpty(item.Mesh.Material)) materials.Add(item.Mesh.Material);
        }
        ObjectInfo.Text = $"{meshCount:N0} meshes · {vertices:N0} vertices · {triangles:N0} triangles";
        if (materials.Count != 0)
        {
            List<string> names = new(materials);
            names.Sort(StringComparer.Ordinal);
            // Up to three sorted material names are listed, with the rest counted; five materials
            // show as "A, B, C +2".
            int shown = Math.Min(3, names.Count);
            ObjectInfo.Text += $"\nMaterial  {string.Join(", ", names.GetRange(0, shown))}";
            if (shown < names.Count) ObjectInfo.Text += " +" + (names.Count - shown);
        }
        if (!assembledBounds.IsEmpty) ObjectInfo.Text += $"\nAssembled XYZ size  {assembledBounds.SizeX:G4} × {assembledBounds.SizeY:G4} × {assembledBounds.SizeZ:G4}";
        if (single is not null)
        {
            // The item's world transform applied to the local origin gives its assembled position.
            Point3D origin = single.World.Transform(new Point3D());
            ObjectInfo.Text += $"\nAssembled XYZ origin  {origin.X:G4}, {origin.Y:G4}, {origin.Z:G4}";
        }
        ObjectInfo.Text += "\n" + scene!.CoordinateDescription;
    }
}
