/*
 * Builds, for one triangle mesh, the connectivity that measuring tools use. It links triangles
 * through undirected welded-vertex edges and marks feature edges, meaning open, non-manifold or
 * creased edges. Flat regions, their boundaries and a spatial tree of their feature edges are
 * grown lazily on request, and collinear feature edges are merged into straight edges.
 * ViewportProjection maps world points to pixels for perspective or orthographic cameras and clips
 * segments at the near plane so that tree pruning and cursor picking can run in screen space.
 * SceneItem and SceneMesh hold the scene hierarchy and per-mesh caches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;

namespace ModelViewer;

sealed class MeasurementTopology
{
    /// <summary>
    /// Cosine of 12 degrees: when the absolute dot product of two adjacent triangles' normals falls
    /// below it, their shared edge is a crease; flipped normals count as parallel.
    /// </summary>
    static readonly double FeatureCosine = Math.Cos(12 * Math.PI / 180.0);
    readonly MeshGeometry3D mesh;
    readonly EdgeGeometry.WeldedVertices vertices;
    /// <summary>
    /// Three entries per triangle in corner order AB, BC, CA; an entry is null when both corners
    /// weld to the same vertex.
    /// </summary>
    readonly TopologyEdge[] triangleEdges;
    readonly Vector3D[] normals;
    /// <summary>
    /// Region containing each triangle, null until FindFace builds one that reaches it.
    /// </summary>
    readonly PlanarRegion[] regions;
    /// <summary>
    /// Indexed by welded vertex id: the feature edges meeting each vertex, null where there are
    /// none; Extend walks these lists.
    /// </summary>
    readonly List<TopologyEdge>[] featureJunctions;
    /// <summary>
    /// Keyed by raw corner indices in any order; a repeated triangle keeps the index of its first
    /// occurrence.
    /// </summary>
    readonly Dictionary<TriangleKey, int> triangles = new();

    public MeasurementTopology(SceneMesh source, EdgeGeometry.WeldedVertices welded, Func<bool> cancelled)
    {
        mesh = source.Geometry;
        vertices = welded;
        // Indices beyond a multiple of three are dropped by the integer division.
        int triangleCount = mesh.TriangleIndices.Count / 3;
        triangleEdges = new TopologyEdge[triangleCount * 3];
        normals = new Vector3D[triangleCount];
        regions = new PlanarRegion[triangleCount];
        featureJunctions = new List<TopologyEdge>[vertices.Positions.Count];
        Dictionary<long, TopologyEdge> edges = new();

        for (int triangle = 0; triangle < triangleCount; triangle++)
        {
            CheckCancellation(triangle, cancelled);
            int item = triangle * 3;
            int rawA = mesh.TriangleIndices[item], rawB = mesh.TriangleIndices[item + 1], rawC = mesh.TriangleIndices[item + 2];
            TriangleKey key = new(rawA, rawB, rawC);
            if (!triangles.ContainsKey(key)) triangles.Add(key, triangle);
            Vector3D normal = Vector3D.CrossProduct(mesh.Positions[rawB] - mesh.Positions[rawA], mesh.Positions[rawC] - mesh.Positions[rawA]);
            normal.Normalize();
            normals[triangle] = normal;
            // Edges use welded ids so triangles that share a position through different raw
            // indices still connect.
            int a = vertices.Ids[rawA], b = vertices.Ids[rawB], c = vertices.Ids[rawC];
            triangleEdges[item] = AddEdge(edges, a, b, triangle);
            triangleEdges[item + 1] = AddEdge(edges, b, c, triangle);
            triangleEdges[item + 2] = AddEdge(edges, c, a, triangle);
        }

        // This counter only paces the cancellation checks.
        int markedEdges = 0;
        foreach (var edge in edges.Values)
        {
            CheckCancellation(markedEdges++, cancelled);
            // An edge is a feature when it lacks exactly two distinct triangles (open or
            // non-manifold) or when its two triangles meet at more than about 12 degrees.
            edge.Feature = edge.Count != 2 || Math.Abs(Vector3D.DotProduct(normals[edge.First], normals[edge.Second])) < FeatureCosine;
            if (edge.Feature) { AddJunction(edge.A, edge); AddJunction(edge.B, edge); }
        }
    }

    /// <summary>
    /// Polls the callback only when the low 12 bits of index are zero, i.e. once per 4096 items; a
    /// null callback never cancels.
    /// </summary>
    static void CheckCancellation(int index, Func<bool> cancelled)
    {
        if ((index & 4095) == 0 && cancelled != null && cancelled()) throw new OperationCanceledException();
    }

    /// <summary>
    /// Finds or creates the shared record for an undirected edge; returns null for a collapsed
    /// edge.
    /// </summary>
    static TopologyEdge AddEdge(Dictionary<long, TopologyEdge> edges, int a, int b, int triangle)
    {
        if (a == b) return null;                                                                  // ignore degenerate mesh data
        int lo = Math.Min(a, b), hi = Math.Max(a, b);
        // Packs the sorted pair into one key, lower id in the high 32 bits, so 5,3 and 3,5 both
        // give (3 << 32) | 5.
        long key = ((long)lo << 32) | (uint)hi;
        // A triangle equal to First is not counted again; only the second distinct triangle is
        // stored, and any further ones just raise Count, which makes the edge non-manifold.
        if (!edges.TryGetValue(key, out TopologyEdge edge)) { edge = new TopologyEdge(lo, hi, triangle); edges.Add(key, edge); }
        else if (edge.First != triangle) { if (edge.Count == 1) edge.Second = triangle; edge.Count++; }
        return edge;
    }

    void AddJunction(int vertex, TopologyEdge edge)
    {
        (featureJunctions[vertex] ??= new List<TopologyEdge>()).Add(edge);
    }

    /// <summary>
    /// Returns the cached region, builds it when build is true, and returns null for an unknown
    /// triangle or an unbuilt region when build is false.
    /// </summary>
    public PlanarRegion FindFace(int a, int b, int c, bool build, Func<bool> cancelled)
    {
        if (!triangles.TryGetValue(new TriangleKey(a, b, c), out int triangle)) return null;
        PlanarRegion region = regions[triangle];
        return region != null ? region : build ? BuildRegion(triangle, cancelled) : null;
    }

    /// <summary>
    /// Breadth-first flood from the seed: component grows while it is iterated, and each triangle
    /// is assigned before it is queued, so no triangle is visited twice or placed in two regions.
    /// </summary>
    PlanarRegion BuildRegion(int seed, Func<bool> cancelled)
    {
        PlanarRegion region = new(this, seed);
        List<int> component = region.Triangles;
        component.Add(seed);
        regions[seed] = region;
        Vector3D normal = normals[seed];
        Point3D origin = TrianglePoint(seed, 0);
        double area = 0;
        // Positions are taken relative to origin to keep the sums small; triangleArea is twice the
        // real area, but that factor cancels in the ratio used for Centre.
        Vector3D weighted = default;
        for (int item = 0; item < component.Count; item++)
        {
            CheckCancellation(item, cancelled);
            int triangle = component[item];
            Vector3D x = TrianglePoint(triangle, 0) - origin, y = TrianglePoint(triangle, 1) - origin, z = TrianglePoint(triangle, 2) - origin;
            double triangleArea = Vector3D.CrossProduct(y - x, z - x).Length;
            area += triangleArea;
            weighted += (x + y + z) * (triangleArea / 3);
            for (int edge = 0; edge < 3; edge++)
            {
                TopologyEdge boundary = triangleEdges[triangle * 3 + edge];
                if (boundary == null || boundary.Count != 2) continue;
                int other = boundary.First == triangle ? boundary.Second : boundary.First;
                // A neighbour joins only if it is still unassigned, its normal is almost exactly
                // parallel (either orientation) and all three corners lie within weld tolerance of
                // the seed's plane.
                if (regions[other] != null || Math.Abs(Vector3D.DotProduct(normal, normals[other])) < 0.9999999999 || !OnPlane(other, origin, normal)) continue;
                regions[other] = region;
                component.Add(other);
            }
        }

        // Area-weighted centroid; when every triangle is degenerate and area is zero it falls back
        // to the seed's first corner.
        region.Centre = area > 0 ? origin + weighted / area : origin;
        List<TopologyEdge> features = new();
        HashSet<TopologyEdge> boundaryEdges = new();
        for (int item = 0; item < component.Count; item++)
        {
            CheckCancellation(item, cancelled);
            int triangle = component[item];
            for (int edge = 0; edge < 3; edge++)
            {
                TopologyEdge topologyEdge = triangleEdges[triangle * 3 + edge];
                // Boundary edges are open or non-manifold edges or ones whose other triangle lies
                // outside this region; the set keeps each edge once even when several region
                // triangles share it.
                if (topologyEdge != null && (topologyEdge.Count != 2 || regions[topologyEdge.First] != region || regions[topologyEdge.Second] != region) && boundaryEdges.Add(topologyEdge))
                {
                    region.Boundary.Add(topologyEdge);
                    if (topologyEdge.Feature) features.Add(topologyEdge);
                }
            }
        }
        // Features stays null when the boundary has no feature edge.
        if (features.Count > 0) region.Features = new FeatureTree(this, features, 0, features.Count);
        return region;
    }

    /// <summary>
    /// True when every corner lies within the weld tolerance of the plane, measured along normal.
    /// </summary>
    bool OnPlane(int triangle, Point3D origin, Vector3D normal)
    {
        for (int corner = 0; corner < 3; corner++)
            if (Math.Abs(Vector3D.DotProduct(TrianglePoint(triangle, corner) - origin, normal)) > vertices.Tolerance) return false;
        return true;
    }

    public Point3D TrianglePoint(int triangle, int corner) => mesh.Positions[mesh.TriangleIndices[3 * triangle + corner]];
    public Point3D Vertex(int index) => vertices.Positions[index];

    /// <summary>
    /// Memoised: the first call walks the collinear chain both ways and stores one StraightEdge on
    /// every edge in it, so later calls on any of those edges return at once.
    /// </summary>
    public StraightEdge GetStraightEdge(TopologyEdge edge)
    {
        if (edge.Straight != null) return edge.Straight;
        Point3D start = Vertex(edge.A);
        Vector3D direction = Vertex(edge.B) - start;
        direction.Normalize();
        List<TopologyEdge> chain = new() { edge };
        // The walk starts at A going against direction and at B going along it; the endpoints are
        // the last vertices reached.
        int left = Extend(edge, edge.A, start, -direction, chain), right = Extend(edge, edge.B, start, direction, chain);
        StraightEdge result = new(Vertex(left), Vertex(right));
        foreach (TopologyEdge item in chain) item.Straight = result;
        return result;
    }

    /// <summary>
    /// Each step looks at the feature edges at the current vertex other than the one just used. It
    /// takes an edge only if it points along direction to within the 0.9999999999 cosine and its
    /// far end lies within tolerance of the line through origin; since direction is unit length,
    /// the cross product's length is that distance. The walk stops at the current vertex when no
    /// edge qualifies or when two do, which marks a branch.
    /// </summary>
    int Extend(TopologyEdge previous, int vertex, Point3D origin, Vector3D direction, List<TopologyEdge> chain)
    {
        while (true)
        {
            TopologyEdge next = null;
            int nextVertex = vertex;
            foreach (TopologyEdge edge in featureJunctions[vertex])
            {
                if (edge == previous) continue;
                int other = edge.A == vertex ? edge.B : edge.A;
                Vector3D offset = Vertex(other) - Vertex(vertex);
                double length = offset.Length;
                if (Vector3D.DotProduct(offset, direction) < length * 0.9999999999) continue;
                Vector3D crossedOffset = Vector3D.CrossProduct(Vertex(other) - origin, direction);
                if (crossedOffset.Length > vertices.Tolerance) continue;
                if (next != null) return vertex;
                next = edge;
                nextVertex = other;
            }
            if (next == null) return vertex;
            chain.Add(next);
            previous = next;
            vertex = nextVertex;
        }
    }

    /// <summary>
    /// A is always the lower welded id and B the higher; Second is meaningful only once Count
    /// reaches 2.
    /// </summary>
    internal sealed class TopologyEdge
    {
        public readonly int A, B, First;
        public int Second, Count = 1;
        public bool Feature;
        public StraightEdge Straight;
        public TopologyEdge(int a, int b, int first) { A = a; B = b; First = first; }
    }

    internal sealed class StraightEdge
    {
        public readonly Point3D A, B;
        public StraightEdge(Point3D a, Point3D b) { A = a; B = b; }
    }

    internal sealed class PlanarRegion
    {
        public readonly MeasurementTopology Topology;
        public readonly int Seed;
        public readonly List<int> Triangles = new();
        public readonly List<TopologyEdge> Boundary = new();
        public Point3D Centre;
        public FeatureTree Features;
        public PlanarRegion(MeasurementTopology topology, int seed) { Topology = topology; Seed = seed; }
    }

    /// <summary>
    /// Bounding-volume tree over one shared list. Inner nodes sort their slice in place along the
    /// longest axis of their bounds, keyed on each edge's A vertex, then split it at count / 2.
    /// Leaves keep a slice of at most 12 edges, so 30 edges split into 15 and 15 and then into
    /// leaves of 7 and 8.
    /// </summary>
    internal sealed class FeatureTree
    {
        readonly FeatureTree left, right;
        readonly List<TopologyEdge> edges;
        readonly int start, count;
        Rect3D bounds = Rect3D.Empty;

        public FeatureTree(MeasurementTopology topology, List<TopologyEdge> items, int start, int count)
        {
            for (int item = start; item < start + count; item++) { bounds.Union(topology.Vertex(items[item].A)); bounds.Union(topology.Vertex(items[item].B)); }
            if (count <= 12) { edges = items; this.start = start; this.count = count; return; }
            // Ties prefer X, then Y.
            int axis = bounds.SizeX >= Math.Max(bounds.SizeY, bounds.SizeZ) ? 0 : bounds.SizeY >= bounds.SizeZ ? 1 : 2;
            items.Sort(start, count, Comparer<TopologyEdge>.Create((a, b) => Coordinate(topology.Vertex(a.A), axis).CompareTo(Coordinate(topology.Vertex(b.A), axis))));
            int middle = count / 2;
            left = new FeatureTree(topology, items, start, middle);
            right = new FeatureTree(topology, items, start + middle, count - middle);
        }

        static double Coordinate(Point3D point, int axis) => axis == 0 ? point.X : axis == 1 ? point.Y : point.Z;

        /// <summary>
        /// Skips subtrees whose projected box misses target and adds every edge of a surviving
        /// leaf, so the results are candidates to test exactly.
        /// </summary>
        public void Collect(ViewportProjection projection, Matrix3D world, Rect target, List<TopologyEdge> result)
        {
            if (!projection.MayIntersect(bounds, world, target)) return;
            if (edges != null) { for (int edge = start; edge < start + count; edge++) result.Add(edges[edge]); return; }
            left.Collect(projection, world, target, result); right.Collect(projection, world, target, result);
        }
    }

    readonly struct TriangleKey : IEquatable<TriangleKey>
    {
        private readonly int a, b, c;
        /// <summary>
        /// Sorts the three indices so every ordering of the same corners compares equal; the middle
        /// value is the sum less the minimum and maximum, e.g. 7, 2, 5 gives 2, 5, 7.
        /// </summary>
        public TriangleKey(int x, int y, int z) { a = Math.Min(x, Math.Min(y, z)); c = Math.Max(x, Math.Max(y, z)); b = x + y + z - a - c; }
        public bool Equals(TriangleKey other) => a == other.a && b == other.b && c == other.c;
        public override bool Equals(object obj) => obj is TriangleKey key && Equals(key);
        public override int GetHashCode() => unchecked((a * 73856093) ^ (b * 19349663) ^ (c * 83492791));
    }
}

readonly struct ViewportProjection
{
    private readonly Point3D eye;
    private readonly Vector3D forward, right, up;
    private readonly bool perspective;
    private readonly double scale, near;
    public readonly Rect Screen;

    /// <summary>
    /// Builds an orthonormal camera basis, with up recomputed perpendicular to forward. scale is
    /// pixels per world unit at depth 1: with a 90 degree field of view and width 800 it is 800 /
    /// (2 * tan 45°) = 400, so a point at depth 2 and 1 unit right lands 200 pixels right of
    /// centre.
    /// </summary>
    public ViewportProjection(ProjectionCamera camera, double width, double height)
    {
        eye = camera.Position;
        forward = camera.LookDirection;
        forward.Normalize();
        right = Vector3D.CrossProduct(forward, camera.UpDirection);
        right.Normalize();
        up = Vector3D.CrossProduct(right, forward);
        near = camera.NearPlaneDistance;
        PerspectiveCamera perspectiveCamera = camera as PerspectiveCamera;
        perspective = perspectiveCamera != null;
        scale = perspective
            ? width / (2 * Math.Tan(perspectiveCamera.FieldOfView * Math.PI / 360))
            : width / ((OrthographicCamera)camera).Width;
        Screen = new Rect(0, 0, width, height);
    }

    public bool Project(Point3D position, out Point point, out double depth)
    {
        Vector3D offset = position - eye;
        depth = Vector3D.DotProduct(offset, forward);
        point = default;
        // The negated comparison also rejects a NaN depth; under perspective the depth must also
        // be positive before dividing by it.
        if (!(depth >= near) || perspective && depth <= 0) return false;
        double horizontal = perspective ? scale / depth : scale;
        // Both axes use the same scale; screen y grows downward, so the up component is
        // subtracted.
        point = new Point(Screen.Width * 0.5 + horizontal * Vector3D.DotProduct(offset, right),
            Screen.Height * 0.5 - horizontal * Vector3D.DotProduct(offset, up));
        return !double.IsInfinity(point.X) && !double.IsInfinity(point.Y) && !double.IsNaN(point.X) && !double.IsNaN(point.Y);
    }

    public bool Project(Point3D position, out Point point) => Project(position, out point, out _);

    /// <summary>
    /// Clips the segment to a plane just past the near plane. The margin of 1e-7 relative, with a
    /// floor of 1e-30, keeps perspective depths positive when near is zero. from and to bound the
    /// visible piece on a→b: forward distances 0 and 4 with a minimum of 1 give from = 0.25.
    /// </summary>
    public bool ProjectSegment(Point3D a, Point3D b, out Point first, out Point second, out double from, out double to,
        out double firstDepth, out double secondDepth)
    {
        double firstForward = Vector3D.DotProduct(a - eye, forward), secondForward = Vector3D.DotProduct(b - eye, forward);
        from = 0; to = 1; first = second = default; firstDepth = secondDepth = 0;
        double minimum = Math.Max(near * (1 + 1e-7), 1e-30);
        if (firstForward < minimum && secondForward < minimum) return false;
        if (firstForward < minimum) from = (minimum - firstForward) / (secondForward - firstForward);
        if (secondForward < minimum) to = (minimum - firstForward) / (secondForward - firstForward);
        Vector3D direction = b - a;
        return Project(a + direction * from, out first, out firstDepth) && Project(a + direction * to, out second, out secondDepth);
    }

    /// <summary>
    /// Returns the squared pixel distance from cursor to the nearest point of the visible projected
    /// piece, or infinity when nothing is visible; parameter gives that point's position on a→b, 0
    /// at a and 1 at b.
    /// </summary>
    public double NearestOnSegment(Point cursor, Point3D a, Point3D b, out double parameter)
    {
        parameter = 0;
        if (!ProjectSegment(a, b, out Point first, out Point second, out double from, out double to, out double firstDepth, out double secondDepth)) return double.PositiveInfinity;
        // The fraction is clamped to [0, 1], and a segment that projects to one pixel uses its
        // first end.
        Vector pixel = second - first; double fraction = pixel.LengthSquared == 0 ? 0 : Math.Max(0, Math.Min(1, Vector.Multiply(cursor - first, pixel) / pixel.LengthSquared));
        // Under perspective, screen position is not linear along the segment, so this turns the
        // screen fraction into the 3D fraction of the visible piece. Example: depths 1 and 3 with
        // a screen fraction of 0.5 give 0.5*1/(1.5+0.5) = 0.25.
        double visible = perspective ? fraction * firstDepth / (secondDepth * (1 - fraction) + firstDepth * fraction) : fraction;
        parameter = from + (to - from) * visible;
        return (cursor - (first + pixel * fraction)).LengthSquared;
    }

    /// <summary>
    /// Conservative test: each of the eight box corners is transformed and projected, and a single
    /// corner that cannot be projected makes the answer true; otherwise the screen rectangle around
    /// the corners is tested against target.
    /// </summary>
    public bool MayIntersect(Rect3D bounds, Matrix3D world, Rect target)
    {
        Rect projected = Rect.Empty;
        for (int index = 0; index < 8; index++)
        {
            if (!Project(world.Transform(MeasurementMath.Corner(bounds, index)), out Point point)) return true;
            projected.Union(point);
        }
        return projected.IntersectsWith(target);
    }
}

/// <summary>
/// Node of the scene hierarchy; Bounds is the world-space box of the mesh positions after World,
/// and stays empty when there is no mesh.
/// </summary>
sealed class SceneItem
{
    public readonly string Name;
    public readonly bool HasAuthoredName;
    public readonly SceneItem Parent;
    public readonly Matrix3D World;
    public readonly SceneMesh Mesh;
    public readonly List<SceneItem> Children = new();
    public ExplosionComponent Component;
    public readonly Rect3D Bounds;
    public bool Visible = true;

    public SceneItem(string name, SceneItem parent, Matrix3D world, SceneMesh mesh, bool hasAuthoredName)
    {
        Name = name; HasAuthoredName = hasAuthoredName; Parent = parent; World = world; Mesh = mesh;
        Bounds = Rect3D.Empty;
        if (mesh != null) foreach (var point in mesh.Geometry.Positions)

        {
            Point3D converted = world.Transform(point);
            // A non-finite transformed coordinate raises Assimp.AssimpException.
            if (!IsFinite(converted.X) || !IsFinite(converted.Y) || !IsFinite(converted.Z)) throw new Assimp.AssimpException("The model contains an invalid node transformation.");
            Bounds.Union(converted);
        }
    }

    private static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
}

/// <summary>
/// Mesh with its lazily filled caches; the public cache fields start null until something assigns
/// them.
/// </summary>
sealed class SceneMesh
{
    public readonly string Name;
    public readonly string Material;
    public readonly MeshGeometry3D Geometry;
    public EdgeGeometry.Cache AllEdges;
    public EdgeGeometry.Cache FeatureEdges;
    public EdgeGeometry.WeldedVertices WeldedVertices;
    public MeasurementTopology MeasurementTopology;

    public SceneMesh(string name, string material, MeshGeometry3D geometry)
    {
        Name = name; Material = material; Geometry = geometry;
    }
}
