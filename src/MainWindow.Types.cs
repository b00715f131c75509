/*
 * Holds the window's camera orbit state and the helper types for picking, computing and drawing
 * measurements, plus shared measurement math. MeasurementPick stores a point in part-local
 * coordinates and maps it to world space, adding the part's explosion offset only when displayed
 * geometry is asked for. Measurement collects picks and derives its value by mode, while
 * MeasurementBounds precomputes per-part boxes once and unions them on demand. MeasurementDrawing
 * renders overlays into a DrawingContext through a ViewportProjection, clipping line segments to
 * the screen rectangle and placing each label where it avoids labels already recorded in a list
 * the caller shares. MeasurementPens supplies frozen brushes and pens for the light or dark theme.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ModelViewer;

public partial class MainWindow : Window
{
    private static readonly string[] MeasureNames = { "Point-to-point", "Edge length", "Face-to-face", "Angle", "Bounding dimensions" };
    private static readonly string[] SnapLabels = { "Automatic", "Vertex", "Feature edge", "Midpoint", "Nearest on edge", "Face centre", "Surface", "Free point" };
    private static readonly Color Highlight = Color.FromRgb(105, 166, 232);
    private static readonly Vector3D[] WorldAxes = { new Vector3D(1, 0, 0), new Vector3D(0, 1, 0), new Vector3D(0, 0, 1) };
    /// <summary>
    /// Assigned as both Material and BackMaterial of every PartDisplay.Pick model, so that model is
    /// rendered from either side.
    /// </summary>
    private static readonly Material DiffusePickMaterial = Shaded(Colors.White, 1);

    /// <summary>
    /// Orbit camera: Yaw and Pitch are radians, Y is the up axis, and Distance is measured from
    /// Pivot along Back.
    /// </summary>
    private struct CameraState
    {
        public Point3D Pivot;
        public double Distance;
        public double Yaw;
        public double Pitch;

        // Classic isometric: back = (1, 1, 1)/√3, i.e. Yaw = 45°, Pitch = atan(1/√2) ≈ 35.3°.
        public static CameraState Isometric => new()
        {
            Distance = 3,
            Yaw = Math.PI / 4,
            Pitch = Math.Atan(1 / Math.Sqrt(2))
        };

        /// <summary>
        /// Unit length, because cos²Pitch·(sin²Yaw + cos²Yaw) + sin²Pitch = 1; Yaw 0 and Pitch 0
        /// give (0, 0, 1).
        /// </summary>
        public Vector3D Back
        {
            get
            {
                double cos = Math.Cos(Pitch);
                return new Vector3D(Math.Sin(Yaw) * cos, Math.Sin(Pitch), Math.Cos(Yaw) * cos);
            }
        }

        /// <summary>
        /// Horizontal and independent of Pitch; its dot product with Back is sinYaw·cosYaw·cosPitch
        /// − cosYaw·sinYaw·cosPitch = 0, so it is always perpendicular to Back.
        /// </summary>
        public Vector3D Right => new(Math.Cos(Yaw), 0, -Math.Sin(Yaw));
    }

    /// <summary>
    /// Pairs a mesh with a cancellation flag; volatile makes a write from one thread visible to
    /// reads on another without cached values.
    /// </summary>
    private sealed class MeasurementFeatureRequest
    {
        public readonly SceneMesh Mesh;
        public volatile bool Cancelled;

        public MeasurementFeatureRequest(SceneMesh mesh)
        {
            Mesh = mesh;
        }
    }

    /// <summary>
    /// A default instance and the limit-only constructor both leave Found false; only the full
    /// constructor marks a real hit, and the limit constructor keeps the limit in Distance.
    /// </summary>
    private struct SnapCandidate
    {
        public readonly bool Found;
        public readonly double Distance;
        public readonly Point3D Position;
        public readonly MeasurementSnap Snap;
        public readonly MeasurementTopology.StraightEdge Edge;

        public SnapCandidate(double limit)
        {
            Distance = limit;
        }

        public SnapCandidate(double distance, Point3D position, MeasurementSnap snap, MeasurementTopology.StraightEdge edge)
        {
            Found = true;
            Distance = distance;
            Position = position;
            Snap = snap;
            Edge = edge;
        }
    }

    private sealed class PinnedMeasurement
    {
        public readonly Measurement Measurement;
        public readonly TextBlock Value = new() { TextWrapping = TextWrapping.Wrap };

        public PinnedMeasurement(Measurement measurement)
        {
            Measurement = measurement;
        }
    }

    /// <summary>
    /// WPF renders and hit-tests a visual child only when it is added with AddVisualChild and
    /// reported through VisualChildrenCount and GetVisualChild. GetVisualChild ignores index
    /// because the count is fixed at 1.
    /// </summary>
    private sealed class MeasurementLayer : FrameworkElement
    {
        public readonly DrawingVisual Drawing = new();

        public MeasurementLayer()
        {
            AddVisualChild(Drawing);
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => Drawing;
    }

    private sealed class MeasurementPens
    {
        public readonly bool Dark;
        public readonly Brush Accent;
        public readonly Brush Background;
        public readonly Brush FaceFill;
        public readonly Pen Strong;
        public readonly Pen Guide;
        public readonly Pen Hover;
        public readonly Pen Dashed;
        public readonly Pen Badge;

        /// <summary>
        /// Color is a struct, so changing accent.A below never alters brushes already made from it.
        /// Accent is opaque, FaceFill uses alpha 40/255 (about 16%), and Guide and Badge use
        /// 115/255 (about 45%).
        /// </summary>
        public MeasurementPens(bool dark)
        {
            Dark = dark;
            Color accent = dark ? Color.FromRgb(135, 198, 255) : Color.FromRgb(23, 91, 150);
            Accent = FrozenBrush(accent);
            Background = FrozenBrush(dark ? Color.FromArgb(245, 29, 41, 56) : Color.FromArgb(247, 248, 252, 255));
            accent.A = 40;
            FaceFill = FrozenBrush(accent);
            accent.A = 115;
            Guide = MakePen(FrozenBrush(accent), 1, DashStyles.Dash);
            Badge = MakePen(FrozenBrush(accent), 1, null);
            Strong = MakePen(Accent, 1.5, null);
            Hover = MakePen(Accent, 2.7, null);
            Dashed = MakePen(Accent, 1.5, DashStyles.Dash);
        }

        private static Pen MakePen(Brush colour, double width, DashStyle dash)
        {
            Pen pen = new(colour, width);
            if (dash != null)
            {
                pen.DashStyle = dash;
            }
            // A frozen pen is immutable, so it needs no change tracking and can be shared across
            // renders.
            pen.Freeze();

            return pen;
        }
    }

    /// <summary>
    /// Draws one frame's overlay. occupiedLabels belongs to the caller, so labels from several
    /// MeasurementDrawing passes that share the list avoid one another.
    /// </summary>
    private sealed class MeasurementDrawing
    {
        private readonly DrawingContext context;
        private readonly MeasurementPens pens;
        private readonly List<Rect> occupiedLabels;
        public readonly ViewportProjection Projection;
        private static readonly Typeface LabelTypeface = new("Segoe UI");

        public MeasurementDrawing(DrawingContext context, ViewportProjection projection, MeasurementPens pens, List<Rect> occupied)
        {
            this.context = context;
            Projection = projection;
            this.pens = pens;
            occupiedLabels = occupied;
        }

        /// <summary>
        /// Draws the face first, then the edge, then the point marker on top. Hover markers show
        /// the snap type: a square for vertex, a triangle for midpoint, otherwise a circle with a
        /// cross added for free and face-centre snaps. A non-hover marker is a filled accent dot.
        /// </summary>
        public void Pick(MeasurementPick pick, bool hover)
        {
            if (pick.Face != null)
            {
                Face(pick, hover);
            }

            if (pick.Edge != null)
            {
                Segment(pick.Transform(pick.Edge.A, true), pick.Transform(pick.Edge.B, true), hover ? pens.Hover : pens.Strong);
            }

            // The marker is skipped when projection fails or lands off screen, but any face and
            // edge drawn above stay.
            if (!Projection.Project(pick.Position(true), out Point screen) || !Projection.Screen.Contains(screen))
            {
                return;
            }

            Pen pen = pens.Strong;
            if (hover && pick.Snap == MeasurementSnap.Vertex)
            {
                context.DrawRectangle(pens.Background, pen, new Rect(screen.X - 4, screen.Y - 4, 8, 8));
            }
            else if (hover && pick.Snap == MeasurementSnap.Midpoint)
            {
                Triangle(screen + new Vector(0, -5), screen + new Vector(-5, 4), screen + new Vector(5, 4), pens.Background, pen);
            }
            else
            {
                context.DrawEllipse(hover ? pens.Background : pens.Accent, hover ? pen : pens.Badge, screen, 3.5, 3.5);
                if (hover && (pick.Snap == MeasurementSnap.Free || pick.Snap == MeasurementSnap.FaceCentre))
                {
                    context.DrawLine(pen, screen - new Vector(6, 0), screen + new Vector(6, 0));
                    context.DrawLine(pen, screen - new Vector(0, 6), screen + new Vector(0, 6));
                }
            }
        }

        /// <summary>
        /// The face fill is built only for regions of at most 256 triangles, and the boundary is
        /// drawn either way. A triangle is left out of the fill if any of its three corners fails
        /// to project.
        /// </summary>
        private void Face(MeasurementPick pick, bool hover)
        {
            MeasurementTopology.PlanarRegion region = pick.Face;
            MeasurementTopology topology = region.Topology;
            if (region.Triangles.Count <= 256)
            {
                StreamGeometry fill = new() { FillRule = FillRule.Nonzero };
                using (StreamGeometryContext geometry = fill.Open())
                {
                    foreach (int triangle in region.Triangles)
                    {
                        if (Projection.Project(pick.Transform(topology.TrianglePoint(triangle, 0), true), out Point a)
                            && Projection.Project(pick.Transform(topology.TrianglePoint(triangle, 1), true), out Point b)
                            && Projection.Project(pick.Transform(topology.TrianglePoint(triangle, 2), true), out Point c))
                        {
                            // Each triangle is a filled, closed figure with unstroked sides, so
                            // outlines come only from the boundary edges drawn below.
                            geometry.BeginFigure(a, true, true);
                            geometry.LineTo(b, false, false);
                            geometry.LineTo(c, false, false);
                        }
                    }
                }
                context.DrawGeometry(pens.FaceFill, null, fill);
            }

            foreach (MeasurementTopology.TopologyEdge edge in region.Boundary)
            {
                Segment(pick.Transform(topology.Vertex(edge.A), true), pick.Transform(topology.Vertex(edge.B), true), hover ? pens.Guide : pens.Strong);
            }
        }

        public void Segment(Point3D a, Point3D b, Pen pen)
        {
            // Drawn only when ProjectSegment succeeds and some part of the projected segment lies
            // inside the screen rectangle.
            if (Projection.ProjectSegment(a, b, out Point pa, out Point pb, out _, out _, out _, out _) && Clip(ref pa, ref pb, Projection.Screen))
            {
                context.DrawLine(pen, pa, pb);
            }
        }

        /// <summary>
        /// Offsets the projected line sideways by extension pixels and adds guide lines from the
        /// original ends. The start and end outputs of ProjectSegment control the arrowheads: one
        /// is drawn at first only when start is 0 and at second only when end is 1. length is taken
        /// before clipping. When it is 0, axis stays zero and no offset is applied.
        /// </summary>
        public void Dimension(Point3D a, Point3D b, string label, double extension, bool dashed)
        {
            if (!Projection.ProjectSegment(a, b, out Point first, out Point second, out double start, out double end, out _, out _))
            {
                return;
            }

            Vector axis = second - first;
            double length = axis.Length;
            if (axis.Length > 0)
            {
                axis.Normalize();
                Vector outward = new(-axis.Y, axis.X);
                outward *= extension;
                if (extension != 0)
                {
                    DrawClipped(first, first + outward, pens.Guide);
                    DrawClipped(second, second + outward, pens.Guide);
                    first += outward;
                    second += outward;
                }
            }

            if (!Clip(ref first, ref second, Projection.Screen))
            {
                return;
            }

            context.DrawLine(dashed ? pens.Dashed : pens.Strong, first, second);
            // Lines over 18 px get inward arrows at the ends. Shorter lines, for example 12 px,
            // are extended 10 px past each end and get outward arrows, but only if both ends are
            // intact.
            if (length > 18)
            {
                if (start == 0) Arrow(first, axis);
                if (end == 1) Arrow(second, -axis);
            }
            else if (length > 0.5 && start == 0 && end == 1)
            {
                DrawClipped(first - axis * 10, second + axis * 10, pens.Strong);
                Arrow(first, -axis);
                Arrow(second, axis);
            }
            Label(first + (second - first) * 0.5, label, true);
        }

        public void Angle(Point3D vertex, Vector3D first, Vector3D second, double radius, double degrees, string label, Vector3D cameraBack)
        {
            first.Normalize();
            second.Normalize();
            // Gram–Schmidt step: this keeps the part of second perpendicular to first, so the arc
            // from first turns toward second in their shared plane.
            Vector3D normal = second - first * Vector3D.DotProduct(first, second);
            if (normal.LengthSquared < 1e-20)
            {
                // For parallel arms, a normal perpendicular to the camera's back vector is used
                // instead. If first is also parallel to that vector, the world X axis is used, or
                // Y when first is mostly along X.
                normal = Vector3D.CrossProduct(first, cameraBack);
                if (normal.LengthSquared < 1e-20)
                {
                    normal = Vector3D.CrossProduct(first, Math.Abs(first.X) < 0.9 ? WorldAxes[0] : WorldAxes[1]);
                }
            }
            normal.Normalize();

            double total = degrees * Math.PI / 180;
            Point3D previous = vertex + first * radius;
            Segment(vertex, vertex + first * radius * 1.3, pens.Guide);
            Segment(vertex, vertex + second * radius * 1.3, pens.Guide);
            // The arc has 24 chords, for example 3.75° each for a 90° angle. The guides reach 1.3
            // × radius and the label sits at the half angle, 1.15 × radius out.
            for (int i = 1; i <= 24; i++)
            {
                double t = total * i / 24;
                Point3D current = vertex + (first * Math.Cos(t) + normal * Math.Sin(t)) * radius;
                Segment(previous, current, pens.Strong);
                previous = current;
            }

            LabelAtWorld(vertex + (first * Math.Cos(total / 2) + normal * Math.Sin(total / 2)) * radius * 1.15, label, true);
        }

        /// <summary>
        /// The arrowhead is 7 px long and 5.6 px wide, with its point at tip and its body extending
        /// along inward.
        /// </summary>
        private void Arrow(Point tip, Vector inward)
        {
            if (!Projection.Screen.Contains(tip))
            {
                return;
            }

            Vector normal = new(-inward.Y, inward.X);
            Triangle(tip, tip + inward * 7 + normal * 2.8, tip + inward * 7 - normal * 2.8, pens.Accent, null);
        }

        private void Triangle(Point a, Point b, Point c, Brush fill, Pen outline)
        {
            StreamGeometry geometry = new();
            using (StreamGeometryContext open = geometry.Open())
            {
                open.BeginFigure(a, true, true);
                open.LineTo(b, true, false);
                open.LineTo(c, true, false);
            }
            context.DrawGeometry(fill, outline, geometry);
        }

        private void DrawClipped(Point a, Point b, Pen pen)
        {
            if (Clip(ref a, ref b, Projection.Screen))
            {
                context.DrawLine(pen, a, b);
            }
        }

        /// <summary>
        /// Parametric clipping: min and max bound the kept part of a + t·delta. For a = (−10, 50),
        /// b = (90, 50) and a screen spanning 0–100, t runs from 0.1 to 1 and a becomes (0, 50).
        /// </summary>
        private static bool Clip(ref Point a, ref Point b, Rect screen)
        {
            Vector delta = b - a;
            double min = 0;
            double max = 1;
            if (!ClipAxis(a.X, delta.X, screen.Left, screen.Right, ref min, ref max) || !ClipAxis(a.Y, delta.Y, screen.Top, screen.Bottom, ref min, ref max))
            {
                return false;
            }

            // b is moved before a because both use the original a.
            b = a + delta * max;
            a = a + delta * min;
            return true;
        }

        /// <summary>
        /// A zero delta means the segment runs parallel to this axis, so it is kept only if it
        /// already lies between low and high. Min and Max order t0 and t1, so a negative delta also
        /// works.
        /// </summary>
        private static bool ClipAxis(double start, double delta, double low, double high, ref double min, ref double max)
        {
            if (delta == 0)
            {
                return start >= low && start <= high;
            }

            double t0 = (low - start) / delta;
            double t1 = (high - start) / delta;
            min = Math.Max(min, Math.Min(t0, t1));
            max = Math.Min(max, Math.Max(t0, t1));
            return min <= max;
        }

        public void LabelAtWorld(Point3D anchor, string label, bool strong)
        {
            if (Projection.Project(anchor, out Point screen))
            {
                Label(screen, label, strong);
            }
        }

        public void Label(Point anchor, string label, bool strong)
        {
            Rect viewport = Projection.Screen;
            // Labels are skipped when the anchor is off screen or the viewport is smaller than 30
            // × 25.
            if (!viewport.Contains(anchor) || viewport.Width < 30 || viewport.Height < 25)
            {
                return;
            }

            FormattedText text = new(label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, LabelTypeface, strong ? 12 : 11, pens.Accent)
            {
                MaxTextWidth = viewport.Width - 20,
                Trimming = TextTrimming.CharacterEllipsis
            };
            double width = text.Width + 12;
            double height = text.Height + 6;
            // Centres the box on the anchor and clamps it 3 px from the sides. Math.Max is applied
            // last, so a box wider than the viewport pins to the left.
            double left = Math.Max(3, Math.Min(viewport.Width - width - 3, anchor.X - width / 2));

            // Tries up to five spots, alternating above and below. With anchor.Y 100 and height
            // 20, the tops are 75, 105, 53, 125 and 33. A spot is rejected if it crosses the top
            // or bottom 2 px margin or overlaps another label. If all five are rejected, nothing
            // is drawn.
            for (int attempt = 0; attempt < 5; attempt++)
            {
                double top = attempt == 0 ? anchor.Y - height - 5
                    : attempt % 2 == 0 ? anchor.Y - height * (1 + attempt / 2) - 7
                    : anchor.Y + 5 + height * (attempt / 2);
                Rect box = new(left, top, width, height);
                if (top < 2 || box.Bottom > viewport.Height - 2 || Occupied(box))
                {
                    continue;
                }
                occupiedLabels.Add(box);
                context.DrawRoundedRectangle(pens.Background, pens.Badge, box, 4, 4);
                context.DrawText(text, box.TopLeft + new Vector(6, 3));
                return;
            }
        }

        private bool Occupied(Rect rect)
        {
            // rect is a copy, so inflating it here leaves the caller's box unchanged; boxes closer
            // than 2 px to an existing label count as overlapping.
            rect.Inflate(2, 2);
            foreach (Rect existing in occupiedLabels)
            {
                if (rect.IntersectsWith(existing))
                {
                    return true;
                }
            }
            return false;
        }
    }

    private sealed class TransparentModel
    {
        public GeometryModel3D Model;
        public PartDisplay Display;
        public int Index;
        public double Depth;
    }

    private sealed class PartDisplay
    {
        public readonly GeometryModel3D Surface;
        public readonly GeometryModel3D Edges;
        public readonly GeometryModel3D Pick;
        public readonly Point3D Centre;
        public readonly ExplosionComponent Component;

        /// <summary>
        /// All three models share one transform group. Its children apply in order, so the
        /// component's translation acts in world space after the part's world matrix. The group is
        /// not frozen, so it keeps following later changes to Translation. Surface and Pick reuse
        /// the mesh geometry, and Edges starts with none. Centre is the middle of part.Bounds.
        /// </summary>
        public PartDisplay(SceneItem part)
        {
            Component = part.Component;
            MatrixTransform3D world = new(part.World);
            world.Freeze();
            Transform3DGroup transform = new();
            transform.Children.Add(world);
            transform.Children.Add(Component.Translation);
            Surface = new GeometryModel3D { Geometry = part.Mesh.Geometry, Transform = transform };
            Edges = new GeometryModel3D { Transform = transform };
            Pick = new GeometryModel3D(part.Mesh.Geometry, DiffusePickMaterial)
            {
                Transform = transform,
                BackMaterial = DiffusePickMaterial
            };
            Rect3D bounds = part.Bounds;
            Centre = bounds.Location + new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ) * 0.5;
        }
    }

    private sealed class TreeRow
    {
        public TreeViewItem Item;
        public CheckBox Check;
        public Border Label;
    }

    private enum RenderingPreset
    {
        XRay,
        Cad,
        Smooth,
        Solid,
        Features,
        Mesh,
        Custom
    }
}

internal static class MeasurementMath
{
    public static readonly double[] Metres = { 0, 1e-3, 1e-2, 1, .0254, .3048 };
    public static readonly string[] UnitSuffix = { "model units", "mm", "cm", "m", "in", "ft" };

    /// <summary>
    /// (int)unit indexes Metres, and the formula treats sourceScale as metres per model unit. For
    /// example, 2.5 with sourceScale 0.001 shown in cm gives 2.5 × (0.001 / 0.01) = 0.25. Model
    /// units, and sourceScale ≤ 0, return the value unchanged, so the 0 entry is never used as a
    /// divisor.
    /// </summary>
    public static double ConvertLength(double value, double sourceScale, MeasurementUnit unit)
        => unit == MeasurementUnit.Model || sourceScale <= 0 ? value : value * (sourceScale / Metres[(int)unit]);

    /// <summary>
    /// Returns NaN for a zero-length vector. With unsigned set, the absolute cosine folds the
    /// result into 0–90°, so (1, 0, 0) and (−1, 0, 0) give 0 rather than 180. Clamping stops
    /// rounding past ±1 from sending Acos to NaN.
    /// </summary>
    public static double Angle(Vector3D first, Vector3D second, bool unsigned)
    {
        if (first.LengthSquared <= 0 || second.LengthSquared <= 0) return double.NaN;
        first.Normalize();
        second.Normalize();
        double cosine = Vector3D.DotProduct(first, second);
        if (unsigned) cosine = Math.Abs(cosine);
        cosine = Math.Max(-1, Math.Min(1, cosine));
        return Math.Acos(cosine) * 180 / Math.PI;
    }

    public static double PlaneSeparation(Point3D a, Vector3D normalA, Point3D b, Vector3D normalB)
    {
        // Planes count as parallel, in either orientation, only within 0.001°; otherwise the
        // result is NaN. The result is the distance from b to the plane through a, measured along
        // normalA.
        if (Angle(normalA, normalB, true) is double angle && (double.IsNaN(angle) || angle > .001)) return double.NaN;
        normalA.Normalize();
        return Math.Abs(Vector3D.DotProduct(b - a, normalA));
    }

    /// <summary>
    /// Bits 0, 1 and 2 of index choose the maximum X, Y and Z; 0 is the minimum corner, 7 the
    /// maximum, and 5 (binary 101) is max X, min Y, max Z.
    /// </summary>
    public static Point3D Corner(Rect3D bounds, int index) => new(
        bounds.X + ((index & 1) != 0 ? bounds.SizeX : 0),
        bounds.Y + ((index & 2) != 0 ? bounds.SizeY : 0),
        bounds.Z + ((index & 4) != 0 ? bounds.SizeZ : 0));

    /// <summary>
    /// Builds a frame with normalised world axes and the node's translation, which removes scale.
    /// It fails on null, a collapsed axis, or axes out of square by more than 1e-6. Axes fill the
    /// first three rows because WPF uses row vectors.
    /// </summary>
    public static bool TryLocalFrame(SceneItem node, out Matrix3D frame)
    {
        frame = Matrix3D.Identity;
        if (node == null) return false;
        Vector3D x = node.World.Transform(new Vector3D(1, 0, 0));
        Vector3D y = node.World.Transform(new Vector3D(0, 1, 0));
        Vector3D z = node.World.Transform(new Vector3D(0, 0, 1));
        if (x.LengthSquared <= 0 || y.LengthSquared <= 0 || z.LengthSquared <= 0) return false;
        x.Normalize();
        y.Normalize();
        z.Normalize();
        const double tolerance = 1e-6;
        if (Math.Abs(Vector3D.DotProduct(x, y)) > tolerance || Math.Abs(Vector3D.DotProduct(x, z)) > tolerance || Math.Abs(Vector3D.DotProduct(y, z)) > tolerance)
            return false;
        frame = new Matrix3D(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, node.World.OffsetX, node.World.OffsetY, node.World.OffsetZ, 1);
        return true;
    }
}

internal sealed class MeasurementPick
{
    public readonly SceneItem Part;
    public readonly Point3D Local;
    public readonly MeasurementSnap Snap;
    public MeasurementTopology.StraightEdge Edge;
    public MeasurementTopology.PlanarRegion Face;

    public MeasurementPick(SceneItem part, Point3D local, MeasurementSnap snap)
    {
        Part = part;
        Local = local;
        Snap = snap;
    }

    /// <summary>
    /// With displayed false this is the original assembly position; with true, the component's
    /// explosion offset is added after the world transform.
    /// </summary>
    public Point3D Position(bool displayed) => Transform(Local, displayed);

    public Point3D Transform(Point3D point, bool displayed)
    {
        Point3D world = Part.World.Transform(point);
        return displayed ? world + Part.Component.Offset : world;
    }

    /// <summary>
    /// Matrix3D applies no translation to a Vector3D, and the explosion offset is a pure shift, so
    /// this is the edge's world vector in either space. Edge must be set.
    /// </summary>
    public Vector3D EdgeDirection => Part.World.Transform(Edge.B - Edge.A);

    /// <summary>
    /// Unnormalised cross product of the seed triangle's world-space sides. Its direction follows
    /// the triangle's winding, and Face must be set.
    /// </summary>
    public Vector3D Normal
    {
        get
        {
            MeasurementTopology topology = Face.Topology;
            Point3D a = topology.TrianglePoint(Face.Seed, 0);
            Vector3D u = Part.World.Transform(topology.TrianglePoint(Face.Seed, 1) - a);
            Vector3D v = Part.World.Transform(topology.TrianglePoint(Face.Seed, 2) - a);
            return Vector3D.CrossProduct(u, v);
        }
    }

    public string ComponentName
    {
        get
        {
            SceneItem node = Part.Component.Node;
            // Falls back to the mesh name when the component node has no authored name.
            return node.HasAuthoredName ? node.Name : Part.Mesh.Name;
        }
    }
}

internal sealed class Measurement
{
    public readonly List<MeasurementPick> Picks = new(3);
    public readonly MeasurementMode Mode;
    public readonly MeasurementAngle AngleMode;
    public bool Displayed;
    public bool Visible = true;
    public MeasurementBounds Bounds;

    public Measurement(MeasurementMode mode, MeasurementAngle angleMode, bool displayed)
    {
        Mode = mode;
        AngleMode = angleMode;
        Displayed = displayed;
    }

    /// <summary>
    /// Bounds needs 0 picks, Edge 1, a point-based Angle 3 (arm, vertex, arm), and every other mode
    /// 2.
    /// </summary>
    public int RequiredPicks => Mode == MeasurementMode.Bounds ? 0 : Mode == MeasurementMode.Edge ? 1 : Mode == MeasurementMode.Angle && AngleMode == MeasurementAngle.Points ? 3 : 2;
    public bool Complete => Mode == MeasurementMode.Bounds ? Bounds != null : Picks.Count == RequiredPicks;

    /// <summary>
    /// Indexes Picks directly, so it needs the picks that RequiredPicks counts; Bounds mode falls
    /// through to NaN. Angle by edges and by planes is unsigned (0–90°), while by normals and by
    /// points it is signed (0–180°), with pick 1 as the vertex.
    /// </summary>
    public double Value
    {
        get
        {
            switch (Mode)
            {
                case MeasurementMode.Distance: return AxisDelta.Length;
                case MeasurementMode.Edge: return Picks[0].EdgeDirection.Length;
                case MeasurementMode.Face: return MeasurementMath.PlaneSeparation(Picks[0].Position(Displayed), Picks[0].Normal, Picks[1].Position(Displayed), Picks[1].Normal);
                case MeasurementMode.Angle:
                    if (AngleMode == MeasurementAngle.Edges) return MeasurementMath.Angle(Picks[0].EdgeDirection, Picks[1].EdgeDirection, true);
                    if (AngleMode == MeasurementAngle.Planes || AngleMode == MeasurementAngle.Normals) return MeasurementMath.Angle(Picks[0].Normal, Picks[1].Normal, AngleMode == MeasurementAngle.Planes);
                    Point3D vertex = Picks[1].Position(Displayed);
                    return MeasurementMath.Angle(Picks[0].Position(Displayed) - vertex, Picks[2].Position(Displayed) - vertex, false);
                default: return double.NaN;
            }
        }
    }
    public Vector3D AxisDelta => Picks[1].Position(Displayed) - Picks[0].Position(Displayed);

    public string AssociatedComponents
    {
        get
        {
            if (Mode == MeasurementMode.Bounds) return Bounds?.Description ?? "";
            var names = new List<string>();
            foreach (MeasurementPick pick in Picks)
            {
                // Keeps first-seen order and drops repeated names, so two picks on one component
                // list it once.
                if (!names.Contains(pick.ComponentName)) names.Add(pick.ComponentName);
            }
            return string.Join(" / ", names);
        }
    }

    public string Space => Displayed ? "Displayed geometry" : "Original assembly";
}

internal sealed class MeasurementBounds
{
    private readonly List<PartBounds> parts = new();
    public readonly bool Local;
    public readonly bool VisibleOnly;
    public readonly string Description;
    public readonly Matrix3D Frame;
    private readonly Matrix3D inverse;

    /// <summary>
    /// Matrix3D is a struct, so inverse starts as a copy of frame; Invert throws if frame is
    /// singular. In local mode, each box is rebuilt from every mesh vertex mapped by the part's
    /// world matrix and then the inverse frame. This gives tighter frame-aligned bounds than
    /// transforming part.Bounds. Otherwise part.Bounds is used as it is.
    /// </summary>
    public MeasurementBounds(IEnumerable<SceneItem> selected, Matrix3D frame, bool local, bool visibleOnly, string description)
    {
        Frame = frame;
        inverse = frame;
        inverse.Invert();
        Local = local;
        VisibleOnly = visibleOnly;
        Description = description;
        foreach (SceneItem part in selected)
        {
            Rect3D bounds = part.Bounds;
            if (local)
            {
                Matrix3D transform = part.World;
                transform.Append(inverse);
                bounds = Rect3D.Empty;
                foreach (Point3D point in part.Mesh.Geometry.Positions) bounds.Union(transform.Transform(point));
            }
            parts.Add(new PartBounds { Part = part, Bounds = bounds });
        }
    }

    /// <summary>
    /// anyVisible reports any visible part even when VisibleOnly excludes hidden ones. With no
    /// contributing part, the result stays Rect3D.Empty.
    /// </summary>
    public Rect3D GetBounds(bool displayed, Predicate<SceneItem> isVisible, out bool anyVisible, out Vector3D anchor)
    {
        anyVisible = false;
        anchor = default(Vector3D);
        ExplosionComponent firstComponent = null;
        bool multiple = false;
        Rect3D result = Rect3D.Empty;
        foreach (PartBounds entry in parts)
        {
            bool visible = isVisible(entry.Part);
            anyVisible |= visible;
            if (VisibleOnly && !visible) continue;
            ExplosionComponent component = entry.Part.Component;
            if (firstComponent == null) firstComponent = component;
            else if (!ReferenceEquals(firstComponent, component)) multiple = true;
            Rect3D bounds = entry.Bounds;
            // Each component offset is mapped into frame coordinates; Transform on a Vector3D
            // ignores the frame's translation.
            if (displayed) bounds.Offset(inverse.Transform(component.Offset));
            result.Union(bounds);
        }
        // In original space, when every contributing part shares one component, anchor carries
        // that component's offset; otherwise it stays zero.
        if (!displayed && !multiple && firstComponent != null) anchor = firstComponent.Offset;
        return result;
    }

    private struct PartBounds
    {
        public SceneItem Part;
        public Rect3D Bounds;
    }
}
