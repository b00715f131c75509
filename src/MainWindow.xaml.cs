/*
 * Turns a cursor position into a measurement pick by hit-testing a mesh, interpolating the hit
 * point, and snapping it to vertices, face centres, edge midpoints or edge points of the planar
 * region found through the mesh's measurement topology. Large meshes build that topology on a
 * thread-pool worker tracked by the single featureRequest field; hovering returns no pick until
 * the dispatcher callback installs the result and refreshes the hover. Completed measurements can
 * be pinned as cards or copied, and all readouts are formatted with the selected unit and
 * precision. DrawMeasurements rebuilds the overlay layer on every call: the current measurement
 * first, then the visible pinned ones, then the hover marker.
 */
namespace ModelViewer;

public partial class MainWindow {
	/// <summary>
	/// Returns null when nothing usable lies under the cursor; the positions it works with are in
	/// mesh-local coordinates, and world is only used to compare them in screen pixels.
	/// </summary>
	MeasurementPick FindMeasurePick(System.Windows.Point cursor) {
		var hit = FindSurfaceHit(cursor, true, out SceneItem part);
		if (hit is null) return null;
		var points = part.Mesh.Geometry.Positions;
		var first = points[hit.VertexIndex1];
		var second = points[hit.VertexIndex2];
		var third = points[hit.VertexIndex3];
		// Barycentric interpolation of the hit point inside the triangle: with first (0,0,0),
		// second (4,0,0), third (0,4,0) and weights 0.25 and 0.5, the position is (1,2,0).
		var position = first + (second - first) * hit.VertexWeight2 + (third - first) * hit.VertexWeight3;
		// Edge mode overrides the combo box; otherwise MeasureSnap's selected index is cast
		// straight to the enum, so the combo's item order must match MeasurementSnap.
		var snap = MeasureEdges ? MeasurementSnap.FeatureEdge : (MeasurementSnap)MeasureSnap.SelectedIndex;
		// Free snap outside face mode needs no topology and returns the raw surface point.
		if (snap == MeasurementSnap.Free && !MeasureFaces) return new(part, position, snap);

		// While waiting is true, a background build for this mesh is pending, and no pick is
		// returned until it lands.
		var face = MeasurementFace(part.Mesh, hit, out bool waiting);
		if (waiting) return null;
		// Without a planar region, Automatic and Surface fall back to a plain surface point; every
		// other snap gives no pick.
		if (face is null) {
			return snap switch {
				MeasurementSnap.Automatic or MeasurementSnap.Surface => new(part, position, MeasurementSnap.Surface),
				_ => null
			};
		}
		// Face mode only accepts a pick whose normal has non-zero length; a degenerate region
		// yields null.
		if (MeasureFaces) {
			var pick = new MeasurementPick(part, position, MeasurementSnap.Surface) { Face = face };
			return pick.Normal.LengthSquared > 0 ? pick : null;
		}
		// Surface keeps the hit point and FaceCentre uses the region's centre; both carry the face
		// along.
		if (snap == MeasurementSnap.Surface || snap == MeasurementSnap.FaceCentre)
			return new(part, snap == MeasurementSnap.FaceCentre ? face.Centre : position, snap) { Face = face };

		// Matrix3D is a struct, so Translate changes only this local copy, which maps local points
		// into the frame the projection uses.
		var world = part.World;
		world.Translate(part.Component.Offset);
		var projection = MeasurementProjection;
		double tolerance = MeasureTolerance.Value;
		// Square search window centred on the cursor; tolerance 8 at (100,50) gives a 16×16
		// rectangle starting at (92,42).
		var view = new System.Windows.Rect(cursor.X - tolerance, cursor.Y - tolerance, 2 * tolerance, 2 * tolerance);
		// nearbyFeatures is a reused list, so it is cleared before each collection.
		nearbyFeatures.Clear();
		face.Features?.Collect(projection, world, view, nearbyFeatures);
		// Both candidates start with the squared tolerance as their distance, so only something
		// closer than tolerance pixels replaces them; every distance here is compared squared.
		var point = new SnapCandidate(tolerance * tolerance);
		var feature = new SnapCandidate(tolerance * tolerance);
		bool automatic = snap == MeasurementSnap.Automatic;
		// Vertex snap tests the three corners of the hit triangle as well as the endpoints of the
		// nearby edges.
		if (snap == MeasurementSnap.Vertex) {
			TryPoint(projection, world, cursor, first, MeasurementSnap.Vertex, null, ref point);
			TryPoint(projection, world, cursor, second, MeasurementSnap.Vertex, null, ref point);
			TryPoint(projection, world, cursor, third, MeasurementSnap.Vertex, null, ref point);
		}
		// Automatic also offers the face centre as a point candidate.
		if (automatic) TryPoint(projection, world, cursor, face.Centre, MeasurementSnap.FaceCentre, null, ref point);
		foreach (var edge in nearbyFeatures) {
			var a = face.Topology.Vertex(edge.A);
			var b = face.Topology.Vertex(edge.B);
			// In Vertex mode, only the endpoints of each nearby feature edge count, and edge
			// snapping is skipped.
			if (snap == MeasurementSnap.Vertex) {
				TryPoint(projection, world, cursor, a, MeasurementSnap.Vertex, null, ref point);
				TryPoint(projection, world, cursor, b, MeasurementSnap.Vertex, null, ref point);
				continue;
			}
			// A feature edge is dropped unless its projected segment passes within tolerance of
			// the cursor.
			var segment = projection.NearestOnSegment(cursor, world.Transform(a), world.Transform(b), out double edgeT);
			if (segment > tolerance * tolerance) continue;
			// The straight edge that contains the feature edge is what gets measured; it is
			// skipped if it has zero length after the transform.
			var straightEdge = face.Topology.GetStraightEdge(edge);
			if (world.Transform(straightEdge.B - straightEdge.A).LengthSquared == 0) continue;
			if (automatic) {
				TryPoint(projection, world, cursor, straightEdge.A, MeasurementSnap.Vertex, null, ref point);
				TryPoint(projection, world, cursor, straightEdge.B, MeasurementSnap.Vertex, null, ref point);
			}
			// The midpoint is a point candidate, so it competes with vertices and the face centre
			// rather than with edge points.
			if (automatic || snap == MeasurementSnap.Midpoint)
				TryPoint(projection, world, cursor, straightEdge.A + (straightEdge.B - straightEdge.A) / 2, MeasurementSnap.Midpoint, straightEdge, ref point);
			// Midpoint mode never makes an edge-point candidate. Other modes keep the closest
			// straight edge and map edgeT back onto the local segment. The label stays FeatureEdge
			// in edge mode and becomes NearestEdge otherwise.
			if (snap != MeasurementSnap.Midpoint) {
				segment = projection.NearestOnSegment(cursor, world.Transform(straightEdge.A), world.Transform(straightEdge.B), out edgeT);
				if (segment < feature.Distance)
					feature = new SnapCandidate(segment, straightEdge.A + (straightEdge.B - straightEdge.A) * edgeT, snap == MeasurementSnap.FeatureEdge ? snap : MeasurementSnap.NearestEdge, straightEdge);
			}
		}
		// Any point candidate within tolerance beats every edge candidate, even an edge that lies
		// closer to the cursor.
		var best = point.Found ? point : feature;
		if (best.Found)
			return new(part, best.Position, best.Snap) { Edge = best.Edge, Face = best.Snap == MeasurementSnap.FaceCentre ? face : null };
		// If nothing was in reach, Automatic degrades to the surface point and the other modes
		// return null.
		return automatic ? new MeasurementPick(part, position, MeasurementSnap.Surface) : null;
	}

	/// <summary>
	/// Meshes with at most 36,000 triangle indices (12,000 triangles) build their topology
	/// synchronously on first use and cache it on the mesh; larger ones go through the background
	/// path.
	/// </summary>
	MeasurementTopology.PlanarRegion MeasurementFace(SceneMesh mesh, Media3D.RayMeshGeometry3DHitTestResult hit, out bool waiting) {
		int first = hit.VertexIndex1, second = hit.VertexIndex2, third = hit.VertexIndex3;
		waiting = false;
		if (mesh.Geometry.TriangleIndices.Count <= 36_000) {
			mesh.MeasurementTopology ??= new(mesh, EdgeGeometry.GetWeldedVertices(mesh), null);
			return mesh.MeasurementTopology.FindFace(first, second, third, true, null);
		}
		// Only one request exists at a time; a pending request for this same mesh just means keep
		// waiting.
		if (featureRequest is not null && ReferenceEquals(featureRequest.Mesh, mesh)) {
			waiting = true;
			return null;
		}
		// A cached topology is queried first with the flag false, and only a miss leads to
		// background work.
		var topology = mesh.MeasurementTopology;
		var local = topology?.FindFace(first, second, third, false, null);
		if (local is not null) return local;
		waiting = true;
		// ??= keeps a request that is already in flight for another mesh, so this mesh waits until
		// that one finishes or is cancelled.
		featureRequest ??= PrepareMeasurementFace(mesh, topology, first, second, third);
		return null;
	}

	/// <summary>
	/// WeldedVertices and topology are captured on the UI thread; the worker builds only the
	/// missing pieces and passes Cancelled down so long builds can stop early.
	/// </summary>
	MeasurementFeatureRequest PrepareMeasurementFace(SceneMesh mesh, MeasurementTopology topology, int first, int second, int third) {
		var request = new MeasurementFeatureRequest(mesh);
		var welded = mesh.WeldedVertices;
		MeasureInstruction.Text = "Preparing mesh features…";
		ThreadPool.QueueUserWorkItem(_ => {
			bool Cancelled() => request.Cancelled;
			try {
				welded ??= new(mesh.Geometry, true, Cancelled);
				topology ??= new(mesh, welded, Cancelled);
				topology.FindFace(first, second, third, true, Cancelled);
			} catch (OperationCanceledException) { return; }
			if (request.Cancelled) return;
			// The results are written to the mesh only on the UI thread, at Background priority.
			Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => {
				// A superseded or cancelled request no longer matches featureRequest, so its
				// result is discarded.
				if (!ReferenceEquals(featureRequest, request)) return;
				featureRequest = null;
				// Welded vertices that were set while the worker ran are not overwritten.
				if (mesh.WeldedVertices is null) mesh.WeldedVertices = welded;
				mesh.MeasurementTopology = topology;
				// Re-running the hover lets the pick that was waiting on this topology resolve
				// now.
				UpdateMeasureReadouts();
				RefreshMeasurementHover();
			});
		});
		return request;
	}

	void CancelMeasurementFeatures() {
		if (featureRequest is null) return;
		// Clearing the field as well as setting the flag also makes an already queued dispatcher
		// callback discard its result. The worker may still be extending the mesh's topology until
		// it sees the flag, so the mesh drops it and a later hover starts from a fresh one.
		featureRequest.Cancelled = true;
		featureRequest.Mesh.MeasurementTopology = null;
		featureRequest = null;
	}

	/// <summary>
	/// Points that fail to project are ignored. Only a strictly smaller squared pixel distance
	/// replaces the candidate, so on a tie the earlier candidate wins.
	/// </summary>
	static void TryPoint(ViewportProjection projection, Media3D.Matrix3D world, System.Windows.Point cursor, Media3D.Point3D local, MeasurementSnap snap, MeasurementTopology.StraightEdge edge, ref SnapCandidate candidate) {
		if (!projection.Project(world.Transform(local), out var screen)) return;
		double distance = (screen - cursor).LengthSquared;
		if (distance < candidate.Distance) candidate = new(distance, local, snap, edge);
	}

	/// <summary>
	/// Pins only a complete measurement and builds a bordered card for it. The lambdas capture this
	/// measurement and its pinned entry, so each card's buttons act on their own measurement. The
	/// current measurement is then cleared.
	/// </summary>
	void MeasurePin_Click(object sender, System.Windows.RoutedEventArgs e) {
		if (currentMeasurement is not { Complete: true }) return;
		var measurement = currentMeasurement;
		var pinned = new PinnedMeasurement(measurement);
		var panel = new System.Windows.Controls.StackPanel();
		var box = new System.Windows.Controls.Border { BorderThickness = new(1), CornerRadius = new(4), Padding = new(7), Margin = new(0, 0, 0, 5), Child = panel };
		box.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "Raised");
		box.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "Border");
		// MeasureNames is indexed by the mode's integer value.
		panel.Children.Add(new System.Windows.Controls.TextBlock { Text = MeasureNames[(int)measurement.Mode], FontWeight = System.Windows.FontWeights.SemiBold });
		// pinned.Value is the text block that UpdateMeasureReadouts rewrites, so unit and
		// precision changes reach pinned cards.
		panel.Children.Add(pinned.Value);
		var details = new System.Windows.Controls.TextBlock { Text = measurement.AssociatedComponents, TextWrapping = System.Windows.TextWrapping.Wrap };
		details.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Muted");
		panel.Children.Add(details);
		var actions = new System.Windows.Controls.WrapPanel { Margin = new(0, 4, 0, 0) };
		var visible = new System.Windows.Controls.CheckBox { IsChecked = true, Content = "Show", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new(0, 0, 6, 0) };
		// An unchecked or indeterminate (null) box hides the measurement.
		visible.Click += (_, _) => { measurement.Visible = visible.IsChecked ?? false; DrawMeasurements(); };
		actions.Children.Add(visible);
		var copy = new System.Windows.Controls.Button { Content = "Copy", Style = (System.Windows.Style)FindResource("TextButton"), Margin = new(0, 0, 4, 0) };
		copy.Click += (_, _) => CopyMeasurement(measurement);
		actions.Children.Add(copy);
		var delete = new System.Windows.Controls.Button { Content = "Delete", Style = (System.Windows.Style)FindResource("TextButton") };
		delete.Click += (_, _) => {
			// Delete removes both the model entry and its card, then refreshes the button states
			// and the overlay.
			pinnedMeasurements.Remove(pinned);
			MeasurePinnedList.Children.Remove(box);
			UpdateMeasureReadouts();
			DrawMeasurements();
		};
		actions.Children.Add(delete);
		panel.Children.Add(actions);
		pinnedMeasurements.Add(pinned);
		MeasurePinnedList.Children.Add(box);
		currentMeasurement = null;
		UpdateMeasureReadouts();
		DrawMeasurements();
	}

	void MeasureCopy_Click(object sender, System.Windows.RoutedEventArgs e) {
		if (currentMeasurement?.Complete == true) CopyMeasurement(currentMeasurement);
	}

	/// <summary>
	/// Clipboard.SetText throws ExternalException when the clipboard cannot be opened; that case
	/// only updates the instruction text.
	/// </summary>
	void CopyMeasurement(Measurement measurement) {
		try {
			System.Windows.Clipboard.SetText(MeasureNames[(int)measurement.Mode] + " · " + measurement.Space + "\n" + MeasurementDetails(measurement));
			MeasureInstruction.Text = "Measurement copied.";
		} catch (System.Runtime.InteropServices.ExternalException) {
			MeasureInstruction.Text = "Clipboard is busy. Try copying again.";
		}
	}

	void UpdateMeasureReadouts() {
		// Returns early before the UI is ready or while measuring is inactive.
		if (!uiReady || !measureActive) return;
		bool complete = currentMeasurement?.Complete == true;
		MeasurePinButton.IsEnabled = MeasureCopyButton.IsEnabled = complete;
		MeasureClearButton.IsEnabled = currentMeasurement is not null;
		MeasureClearAllButton.IsEnabled = currentMeasurement is not null || pinnedMeasurements.Count > 0;
		string text = currentMeasurement is null ? "" : MeasurementDetails(currentMeasurement);
		// The text is only assigned when it has changed, and an empty result collapses the block.
		if (MeasureResult.Text != text) MeasureResult.Text = text;
		MeasureResult.Visibility = text.Length == 0 ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
		MeasureInstruction.Text = MeasurementInstruction(complete);
		foreach (var pinned in pinnedMeasurements) pinned.Value.Text = MeasurementValue(pinned.Measurement) + "\n" + pinned.Measurement.Space;
	}

	/// <summary>
	/// Checks run in a fixed order: Bounds first, then completion, edge mode, face mode, and
	/// finally prompts for angle or distance based on how many picks exist.
	/// </summary>
	string MeasurementInstruction(bool complete) {
		if (ActiveMeasureMode == MeasurementMode.Bounds) return complete ? "Mesh bounding box" : "Choose the scope and axes, then measure bounds.";
		if (complete) return "Pin this measurement or click to start another.";
		int count = currentMeasurement?.Picks.Count ?? 0;
		if (MeasureEdges) return count == 0 ? "Hover near a feature edge and click to select it." : "Select the second straight edge.";
		if (MeasureFaces) return count == 0 ? "Select the first planar surface." : "Select the second planar surface.";
		if (ActiveMeasureMode == MeasurementMode.Angle)
			return count switch { 0 => "Select the first point.", 1 => "Select the angle vertex.", _ => "Select the final point." };
		return count == 0 ? "Select the first measurement point." : "Select the second measurement point.";
	}

	/// <summary>
	/// Falls back to Model units when the source scale is not positive (a NaN also fails the &gt; 0
	/// test) or when the first unit item is selected or nothing is.
	/// </summary>
	MeasurementUnit SelectedMeasurementUnit => !(measureSourceScale > 0) || MeasureUnits.SelectedIndex <= 0 ? MeasurementUnit.Model : (MeasurementUnit)MeasureUnits.SelectedIndex;
	/// <summary>
	/// The precision index is the number of decimals, and -1 clamps to 0; index 3 formats 2.5 as
	/// "2.500".
	/// </summary>
	string FormatMeasureNumber(double value) => value.ToString("F" + Math.Max(0, MeasurePrecision.SelectedIndex));
	string FormatLength(double length, bool suffix) {
		var unit = SelectedMeasurementUnit;
		return FormatMeasureNumber(MeasurementMath.ConvertLength(length, measureSourceScale, unit)) + (suffix ? " " + MeasurementMath.UnitSuffix[(int)unit] : "");
	}
	/// <summary>
	/// Each coordinate is converted without a suffix, and the unit suffix appears once after the
	/// tuple.
	/// </summary>
	string FormatCoordinates(Media3D.Point3D p) => "(" + FormatLength(p.X, false) + ", " + FormatLength(p.Y, false) + ", " + FormatLength(p.Z, false) + ") " + MeasurementMath.UnitSuffix[(int)SelectedMeasurementUnit];

	/// <summary>
	/// NaN is the value's marker for an undefined angle and for non-parallel faces; Bounds
	/// recomputes its box from the parts that are currently visible.
	/// </summary>
	string MeasurementValue(Measurement measurement) {
		if (measurement.Mode == MeasurementMode.Bounds) {
			var bounds = measurement.Bounds.GetBounds(measurement.Displayed, IsPartVisible, out _, out _);
			return bounds.IsEmpty
				? "No visible components"
				: (measurement.Bounds.Local ? "Local" : "World") + " AABB · X " + FormatLength(bounds.SizeX, false) + " × Y " + FormatLength(bounds.SizeY, false) + " × Z " + FormatLength(bounds.SizeZ, true);
		}
		double value = measurement.Value;
		if (measurement.Mode == MeasurementMode.Angle) return double.IsNaN(value) ? "Angle undefined for coincident points or degenerate geometry" : FormatMeasureNumber(value) + "°";
		if (measurement.Mode == MeasurementMode.Face && double.IsNaN(value)) return "Non-parallel surfaces · no constant perpendicular separation";
		return FormatLength(value, true);
	}

	/// <summary>
	/// The value line is prepended only when the measurement is complete. Bounds returns before the
	/// per-pick lines, and picks are labelled A, B, C by index.
	/// </summary>
	string MeasurementDetails(Measurement measurement) {
		string details = measurement.Space;
		if (measurement.Complete) details = MeasurementValue(measurement) + "\n" + details;
		if (measurement.Mode == MeasurementMode.Bounds) return details + "\n" + measurement.AssociatedComponents;
		if (measurement.Mode == MeasurementMode.Face && measurement.Complete && !double.IsNaN(measurement.Value)) details += "\nPerpendicular distance between infinite planes";
		if (measurement.Mode == MeasurementMode.Angle && measurement.AngleMode == MeasurementAngle.Planes) details += "\nUnsigned angle between planes (0–90°)";
		if (measurement.Mode == MeasurementMode.Angle && measurement.AngleMode == MeasurementAngle.Normals) details += "\nMesh normal angle (0–180°, follows triangle winding)";
		if (measurement.Mode == MeasurementMode.Angle && measurement.AngleMode == MeasurementAngle.Edges) details += "\nUnsigned angle between straight edges (0–90°)";
		if (measurement.Mode == MeasurementMode.Distance && measurement.Complete) {
			var delta = measurement.AxisDelta;
			details += "\nAxis distances · X " + FormatLength(Math.Abs(delta.X), false) + " · Y " + FormatLength(Math.Abs(delta.Y), false) + " · Z " + FormatLength(Math.Abs(delta.Z), true);
		}
		for (int i = 0; i < measurement.Picks.Count; i++) {
			var pick = measurement.Picks[i];
			details += "\n" + (char)('A' + i) + " · " + pick.ComponentName;
			// Edge picks list both endpoints of their straight edge; distance picks and
			// point-angle picks list one position each.
			if (pick.Edge is not null && measurement.Mode == MeasurementMode.Edge)
				details += "\n" + FormatCoordinates(pick.Transform(pick.Edge.A, measurement.Displayed)) + "\n" + FormatCoordinates(pick.Transform(pick.Edge.B, measurement.Displayed));
			else if (measurement.Mode == MeasurementMode.Distance || (measurement.Mode == MeasurementMode.Angle && measurement.AngleMode == MeasurementAngle.Points))
				details += "\n" + FormatCoordinates(pick.Position(measurement.Displayed));
		}
		return details;
	}

	void InitializeMeasurementOverlay() {
		measurementLayer = new();
		MeasureOverlayHost.Children.Add(measurementLayer);
	}

	/// <summary>
	/// The layer is reopened only when there is something to draw or the last frame drew something.
	/// Opening it and closing it without drawing clears it, and an already empty layer is left
	/// alone.
	/// </summary>
	void DrawMeasurements() {
		if (measurementLayer is null) return;
		bool draw = scene is not null && Viewport.ActualWidth > 0 && Viewport.ActualHeight > 0 && (pinnedMeasurements.Count > 0 || (measureActive && (currentMeasurement is not null || measureHover is not null)));
		if (!draw && !measurementLayerDrawn) return;
		measurementLayerDrawn = draw;
		using var context = measurementLayer.Drawing.RenderOpen();
		if (!draw) return;
		// Pens are rebuilt only when the theme no longer matches the cached set.
		if (measurementPens?.Dark != darkTheme) measurementPens = new(darkTheme);
		var projection = MeasurementProjection;
		context.PushClip(new System.Windows.Media.RectangleGeometry(projection.Screen));
		// The occupied-label list is reset each frame and shared with MeasurementDrawing.
		occupiedMeasurementLabels.Clear();
		var drawing = new MeasurementDrawing(context, projection, measurementPens, occupiedMeasurementLabels);
		if (measureActive && currentMeasurement is not null) DrawMeasurement(drawing, currentMeasurement);
		foreach (var pinned in pinnedMeasurements) if (pinned.Measurement.Visible) DrawMeasurement(drawing, pinned.Measurement);
		// The hover marker is drawn last, so it renders above the measurements, and its snap label
		// sits 20,14 pixels from the point.
		if (measureActive && measureHover is not null && IsPartVisible(measureHover.Part)) {
			drawing.Pick(measureHover, true);
			if (projection.Project(measureHover.Position(true), out var label))
				drawing.Label(label + new System.Windows.Vector(20, 14), SnapLabels[(int)measureHover.Snap], false);
		}
		context.Pop();
	}

	void DrawMeasurement(MeasurementDrawing drawing, Measurement measurement) {
		if (measurement.Mode == MeasurementMode.Bounds) {
			DrawMeasuredBounds(drawing, measurement);
			return;
		}
		// If any pick's part is hidden, nothing of the measurement is drawn; an incomplete
		// measurement shows only its picks.
		foreach (var pick in measurement.Picks) if (!IsPartVisible(pick.Part)) return;
		foreach (var pick in measurement.Picks) drawing.Pick(pick, false);
		if (!measurement.Complete) return;
		var first = measurement.Picks[0];
		bool differentPlacement = false;
		// In assembly space, picks on components with different offsets set differentPlacement,
		// which adds the " · Assembly" suffix and is passed on to the dimension drawing.
		if (measurement.Picks.Count > 1 && !measurement.Displayed)
			foreach (var pick in measurement.Picks) differentPlacement |= pick.Part.Component.Offset != first.Part.Component.Offset;
		string suffix = measurement.Displayed ? " · Displayed" : differentPlacement ? " · Assembly" : "";
		switch (measurement.Mode) {
			case MeasurementMode.Distance:
				drawing.Dimension(first.Position(true), measurement.Picks[1].Position(true), MeasurementValue(measurement) + suffix, 0, differentPlacement);
				break;
			case MeasurementMode.Edge:
				// An edge measurement is drawn from the first pick's straight edge alone.
				drawing.Dimension(first.Transform(first.Edge.A, true), first.Transform(first.Edge.B, true), MeasurementValue(measurement) + suffix, 17, false);
				break;
			case MeasurementMode.Face:
				DrawPlaneDistance(drawing, measurement, suffix, differentPlacement);
				break;
			case MeasurementMode.Angle:
				DrawMeasuredAngle(drawing, measurement, suffix, differentPlacement);
				break;
		}
	}

	/// <summary>
	/// The measurement value is taken along the first pick's normal line. The dimension runs from
	/// the first pick to the foot of the second pick on that line.
	/// </summary>
	void DrawPlaneDistance(MeasurementDrawing drawing, Measurement measurement, string suffix, bool differentPlacement) {
		var first = measurement.Picks[0];
		var second = measurement.Picks[1];
		var center = first.Position(measurement.Displayed);
		var target = second.Position(measurement.Displayed);
		if (double.IsNaN(measurement.Value)) {
			drawing.LabelAtWorld(first.Position(true) + (second.Position(true) - first.Position(true)) / 2, "Non-parallel planes", true);
			return;
		}
		var normal = first.Normal;
		normal.Normalize();
		// Projects target onto the normal line through center: with center (0,0,0), normal (0,0,1)
		// and target (3,4,5), projected is (0,0,5).
		var projected = center + normal * Media3D.Vector3D.DotProduct(target - center, normal);
		// Outside displayed space, the second pick's component offset is added; the other drawn
		// endpoints all come from Position(true).
		if (!measurement.Displayed) projected += second.Part.Component.Offset;
		drawing.Segment(second.Position(true), projected, measurementPens.Guide);
		drawing.Dimension(first.Position(true), projected, MeasurementValue(measurement) + " · Planes" + suffix, 21, differentPlacement);
	}

	void DrawMeasuredAngle(MeasurementDrawing drawing, Measurement measurement, string suffix, bool differentPlacement) {
		var first = measurement.Picks[0];
		var second = measurement.Picks[1];
		var apex = second.Position(true);
		Media3D.Vector3D firstVector;
		Media3D.Vector3D secondVector;
		double radius;
		// Point angles put the apex at the second pick. Their vectors use measurement-space
		// positions while the arms use displayed ones. The radius is 32% of the shorter arm, so
		// arms of 10 and 5 give 1.6.
		if (measurement.AngleMode == MeasurementAngle.Points) {
			var third = measurement.Picks[2];
			var secondVisual = second.Position(measurement.Displayed);
			firstVector = first.Position(measurement.Displayed) - secondVisual;
			secondVector = third.Position(measurement.Displayed) - secondVisual;
			radius = Math.Min((first.Position(true) - apex).Length, (third.Position(true) - apex).Length) * .32;
			var pen = differentPlacement ? measurementPens.Dashed : measurementPens.Strong;
			drawing.Segment(apex, first.Position(true), pen);
			drawing.Segment(apex, third.Position(true), pen);
		} else {
			apex = first.Position(true);
			firstVector = measurement.AngleMode == MeasurementAngle.Edges ? first.EdgeDirection : first.Normal;
			secondVector = measurement.AngleMode == MeasurementAngle.Edges ? second.EdgeDirection : second.Normal;
			// Plane and edge angles flip the second vector when the dot product is negative, so
			// the arc never exceeds 90°; normal angles keep the winding sign.
			if (measurement.AngleMode != MeasurementAngle.Normals && Media3D.Vector3D.DotProduct(firstVector, secondVector) < 0) secondVector = -secondVector;
			// Edge arcs use 22% of the shorter edge vector; plane and normal arcs use 15% of
			// modelRadius.
			radius = measurement.AngleMode == MeasurementAngle.Edges ? Math.Min(firstVector.Length, secondVector.Length) * .22 : modelRadius * .15;
		}
		double angle = measurement.Value;
		// An undefined angle or a non-positive radius shows a label at the apex instead of an arc.
		if (double.IsNaN(angle) || radius <= 0) {
			drawing.LabelAtWorld(apex, "Angle undefined", true);
			return;
		}
		string mode = measurement.AngleMode == MeasurementAngle.Planes ? " · Unsigned planes" : measurement.AngleMode == MeasurementAngle.Normals ? " · Mesh normals" : "";
		drawing.Angle(apex, firstVector, secondVector, radius, angle, MeasurementValue(measurement) + mode + suffix, CameraBack);
	}

	/// <summary>
	/// For each axis, the four box edges parallel to it pair a corner whose axis bit is clear with
	/// corner + bit; for axis 1 those are corners 0, 1, 4 and 5. All twelve edges are drawn as
	/// guides.
	/// </summary>
	void DrawMeasuredBounds(MeasurementDrawing drawing, Measurement measurement) {
		if (measurement.Bounds is null) return;
		var bounds = measurement.Bounds.GetBounds(measurement.Displayed, IsPartVisible, out bool valid, out var offset);
		if (bounds.IsEmpty || !valid) return;
		var frame = measurement.Bounds.Frame;
		var center = frame.Transform(bounds.Location + new Media3D.Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ) / 2) + offset;
		// If the box centre cannot be projected, the screen middle stands in for it.
		if (!drawing.Projection.Project(center, out var screenCenter)) screenCenter = new(drawing.Projection.Screen.Width / 2, drawing.Projection.Screen.Height / 2);
		for (int axis = 0; axis < 3; axis++) {
			int bit = 1 << axis;
			double bestDistance = double.NegativeInfinity;
			Media3D.Point3D bestStart = default, bestEnd = default;
			double bestSide = 18;
			for (int corner = 0; corner < 8; corner++) {
				if ((corner & bit) != 0) continue;
				var start = frame.Transform(MeasurementMath.Corner(bounds, corner)) + offset;
				var end = frame.Transform(MeasurementMath.Corner(bounds, corner + bit)) + offset;
				drawing.Segment(start, end, measurementPens.Guide);
				if (!drawing.Projection.Project(start, out var startScreen) || !drawing.Projection.Project(end, out var endScreen)) continue;
				var edge = endScreen - startScreen;
				var toCenter = startScreen + edge / 2 - screenCenter;
				// The score favours edges far from the projected centre, plus 0.18 times the
				// squared screen length, so longer edges win close calls.
				double distance = toCenter.LengthSquared + .18 * edge.LengthSquared;
				if (distance <= bestDistance) continue;
				bestDistance = distance;
				bestStart = start;
				bestEnd = end;
				// The sign of the 2D cross product puts the dimension on the side of the edge
				// facing away from the centre.
				bestSide = edge.X * toCenter.Y - edge.Y * toCenter.X > 0 ? 18 : -18;
			}
			double length = axis == 0 ? bounds.SizeX : axis == 1 ? bounds.SizeY : bounds.SizeZ;
			// An axis whose edges all failed to project gets no dimension.
			if (!double.IsNegativeInfinity(bestDistance)) drawing.Dimension(bestStart, bestEnd, "XYZ"[axis] + " " + FormatLength(length, true), bestSide, false);
		}
		drawing.LabelAtWorld(center, (measurement.Bounds.Local ? "Local" : "World") + " AABB · " + (measurement.Displayed ? "Displayed" : "Assembly"), true);
	}

	void RenderMode_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) {
		// Selection changes are ignored while a preset is being applied, and only indexes below
		// Custom map directly to a preset.
		if (uiReady && !applyingRenderingPreset && RenderMode.SelectedIndex >= 0 && RenderMode.SelectedIndex < (int)RenderingPreset.Custom)
			ApplyRenderingPreset((RenderingPreset)RenderMode.SelectedIndex);
	}
}
