/*
 * Builds a mesh of thin three-sided tubes that trace a scene mesh's edges: either every edge, or
 * only the edges that border fewer or more than two faces or where two faces bend by more than a
 * given angle. Get keeps one Cache per mode on the SceneMesh. BuildAdjacency welds the vertices
 * and gathers each edge's face count and normals once. BuildTubes then filters those edges and
 * calls AddTube for each, but only when the angle or thickness changes. Every size budget gives up
 * with a null geometry, so no overlay is drawn.
 */
using System;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ModelViewer
{
    internal static class EdgeGeometry
    {
        public const int InstanceBudget = 90000; // real mesh edges in one explosion batch
        const int MeshBudget = 30000;             // real mesh edges in one mesh; above it: no tubes
        const int EdgesToInspect = 180000;        // raw edges before the gate (tiny edges may weld away)
        /// <summary>
        /// An edge is drawn as 3 sides × 2 triangles × 3 indices = 18 indices, which is how Count
        /// turns index totals into edge counts.
        /// </summary>
        const int IndicesPerEdge = 18;            // triangle indices of an edged tube's sides
        
        public static MeshGeometry3D Get(SceneMesh mesh, bool featuresOnly, double angle, double thickness)
        {
            // The all-edges path always passes angle 0, so changing the feature angle never forces
            // the all-edges overlay to be rebuilt.
            return featuresOnly
                ? Get(mesh, true, angle, thickness, ref mesh.FeatureEdges)
                : Get(mesh, false, 0, thickness, ref mesh.AllEdges);
        }

        static MeshGeometry3D Get(SceneMesh mesh, bool featuresOnly, double angle, double thickness, ref Cache? cache)
        {
            if (cache is null)
                cache = BuildAdjacency(mesh, featuresOnly);
            // A fresh Cache holds angle and thickness 0, so a first call with both at 0 builds
            // nothing and returns null. When the adjacency pass was abandoned, Edges stays null
            // and every call returns null.
            if (cache.Edges is not null && (angle != cache.Angle || thickness != cache.Thickness))
            {
                cache.Angle = angle;
                cache.Thickness = thickness;
                cache.Geometry = BuildTubes(cache, featuresOnly);
            }
            return cache.Geometry;
        }

        static Cache BuildAdjacency(SceneMesh mesh, bool featuresOnly)
        {
            MeshGeometry3D geometry = mesh.Geometry;
            Cache cache = new Cache();
            // Above 360000 triangles the returned cache has no edges, so this mesh never gets an
            // overlay.
            if (geometry.TriangleIndices.Count / 3 > 360000)
                return cache; // too big to analyse at all
            // Feature edges share the spatially welded vertices stored on the mesh. All edges use
            // a fresh weld that merges only exactly equal positions.
            WeldedVertices welded = featuresOnly ? GetWeldedVertices(mesh) : new WeldedVertices(geometry, false);
            cache.Scale = welded.Scale;
            // Written as !(Scale > 0) so that NaN is rejected along with a zero-size bounds.
            if (!(cache.Scale > 0) || double.IsInfinity(cache.Scale))
                return cache;
            int[] vertexIds = welded.Ids;
            Dictionary<EdgeKey, Edge> edges = new Dictionary<EdgeKey, Edge>();
            Int32Collection indices = geometry.TriangleIndices;
            // Feature edges may gather up to 180000 raw edges, since the angle filter drops many
            // of them later. In all-edges mode every edge becomes a tube, so that mode is held to
            // the tube budget from the start.
            int limit = featuresOnly ? EdgesToInspect : MeshBudget;
            for (int i = 0; i + 2 < indices.Count; i += 3)
            {
                int u = vertexIds[indices[i]], v = vertexIds[indices[i + 1]], w = vertexIds[indices[i + 2]];
                // Triangles that collapse once their vertices are welded add no edges.
                if (u == v || v == w || w == u)
                    continue;
                Point3D a = geometry.Positions[indices[i]];
                // The normal uses the triangle's own unwelded positions, so its winding sets the
                // normal's direction.
                Vector3D normal = Vector3D.CrossProduct(geometry.Positions[indices[i + 1]] - a, geometry.Positions[indices[i + 2]] - a);
                if (normal.LengthSquared <= 0 || double.IsInfinity(normal.LengthSquared))
                    continue;
                normal.Normalize();
                AddEdge(edges, u, v, normal);
                AddEdge(edges, v, w, normal);
                AddEdge(edges, w, u, normal);
                // The check runs after whole triangles, so the count can overshoot the limit by up
                // to two before the cache is returned without edges.
                if (edges.Count > limit)
                    return cache; // too complex: an empty overlay beats a crawling UI
            }
            // Positions and Edges are set together, and only after a full pass.
            cache.Positions = welded.Positions;
            cache.Edges = edges.Values;
            return cache;
        }

        // Spatially welded vertices, built once per mesh and kept on it.
        public static WeldedVertices GetWeldedVertices(SceneMesh mesh)
        {
            if (mesh.WeldedVertices is null)
                mesh.WeldedVertices = new WeldedVertices(mesh.Geometry, true);
            return mesh.WeldedVertices;
        }

        // Maps every source vertex onto its welded one. The tolerance is a millionth of the mesh
        // bounds' corner distance.
        internal sealed class WeldedVertices
        {
            public readonly List<Point3D> Positions = new List<Point3D>();
            public readonly double Scale;
            public readonly double Tolerance;
            public readonly int[] Ids;

            public WeldedVertices(MeshGeometry3D source, bool spatial) : this(source, spatial, null) { }

            public WeldedVertices(MeshGeometry3D source, bool spatial, Func<bool>? cancelled)
            {
                Rect3D bounds = source.Bounds;
                Scale = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ).Length;
                // Example: a bounds diagonal of 1000 gives a weld tolerance of 0.001.
                Tolerance = Scale * 1e-6;
                Ids = new int[source.Positions.Count];
                Dictionary<Point3D, int> exact = new Dictionary<Point3D, int>();
                Dictionary<Cell, List<int>> cells = new Dictionary<Cell, List<int>>();
                for (int i = 0; i < Ids.Length; i++)
                {
                    // (i & 0xFFF) == 0 polls for cancellation once every 4096 vertices.
                    if ((i & 0xFFF) == 0 && cancelled is not null && cancelled())
                        throw new OperationCanceledException();
                    Point3D p = source.Positions[i];
                    // Exactly repeated positions reuse the id given to their first occurrence,
                    // without a spatial search.
                    if (!exact.TryGetValue(p, out int id))
                    {
                        id = spatial && Tolerance > 0 && !double.IsInfinity(Tolerance)
                            ? Weld(p, bounds.Location, Tolerance, Positions, cells)
                            : Positions.Count;
                        // Weld returns Positions.Count when no neighbour is close enough, meaning
                        // a new welded vertex at this position.
                        if (id == Positions.Count)
                            Positions.Add(p);
                        exact.Add(p, id);
                    }
                    Ids[i] = id;
                }
            }
        }

        // Merges a vertex into its nearest welded neighbour within the tolerance. Searching the
        // 27 surrounding cells keeps a point sitting on a cell border: any point within the
        // tolerance of it lies in the same or an adjacent cell. Ties go to the lowest id.
        static int Weld(Point3D point, Point3D origin, double tolerance,
                        List<Point3D> positions, Dictionary<Cell, List<int>> cells)
        {
            // Cells are one tolerance wide and measured from the bounds corner. Example: with
            // tolerance 0.001, a point 0.0025 from the corner along x lands in cell x = 2.
            Vector3D local = (point - origin) / tolerance;
            Cell cell = new Cell((int)Math.Floor(local.X), (int)Math.Floor(local.Y), (int)Math.Floor(local.Z));
            // Starting at tolerance² with best set to the next new id accepts neighbours up to and
            // including exactly the tolerance distance.
            double bestSquared = tolerance * tolerance;
            int best = positions.Count;
            for (int x = -1; x <= 1; x++)
                for (int y = -1; y <= 1; y++)
                    for (int z = -1; z <= 1; z++)
                        if (cells.TryGetValue(new Cell(cell.X + x, cell.Y + y, cell.Z + z), out List<int>? cached))
                            foreach (int id in cached)
                            {
                                double squared = (positions[id] - point).LengthSquared;
                                if (squared < bestSquared || (squared == bestSquared && id < best))
                                {
                                    best = id;
                                    bestSquared = squared;
                                }
                            }
            if (best == positions.Count)
            {
                // Only newly created welded vertices enter the grid, so merged points never become
                // search targets.
                if (!cells.TryGetValue(cell, out List<int>? occupants))
                    cells.Add(cell, occupants = new List<int>());
                occupants.Add(best);
            }
            return best;
        }

        static MeshGeometry3D? BuildTubes(Cache cache, bool featuresOnly)
        {
            MeshGeometry3D geometry = new MeshGeometry3D();
            // Example: a bounds diagonal of 100 at thickness 1 gives a tube radius of 0.105.
            double radius = cache.Scale * 0.00105 * cache.Thickness;
            // Example: an angle of 30 gives a threshold of about 0.866, the cosine that face
            // normals must reach for their shared edge to be hidden.
            double threshold = Math.Cos(cache.Angle * Math.PI / 180);
            int count = 0;
            foreach (Edge edge in cache.Edges)
            {
                // Only edges with exactly two faces can be skipped, so boundary and non-manifold
                // edges are always drawn. The 1e-12 slack lets angle 0 still hide edges between
                // faces that are flat apart from rounding.
                if (featuresOnly && edge.Faces == 2 && edge.Alignment >= threshold - 1e-12)
                    continue;
                // Past 30000 tubes the overlay is dropped. The cache has already recorded this
                // angle and thickness, so the same settings are not retried.
                if (++count > MeshBudget)
                    return null;
                AddTube(geometry, cache.Positions[edge.Start], cache.Positions[edge.End], radius);
            }
            // Freezing makes the tube mesh unmodifiable, which lets WPF share it without change
            // tracking.
            geometry.Freeze();
            return geometry;
        }

        static void AddEdge(Dictionary<EdgeKey, Edge> edges, int start, int end, Vector3D normal)
        {
            int lo = Math.Min(start, end), hi = Math.Max(start, end);
            // Consistently wound neighbours cross a shared edge in opposite directions, so exactly
            // one of their two normals gets negated here.
            if (start != lo)
                normal = -normal; // one triangle's consistent outward direction, whatever its winding
            EdgeKey key = new EdgeKey(lo, hi);
            if (edges.TryGetValue(key, out Edge? edge))
            {
                edge.Faces += 1;
                // The negation undoes that flip. Example: two coplanar triangles with normal n
                // store n and -n, and -(n·-n) = 1 marks the edge as flat. With three or more faces
                // only the latest triangle is compared with the first.
                edge.Alignment = -Vector3D.DotProduct(edge.Normal, normal); // freshest neighbour wins
            }
            else
                edges.Add(key, new Edge { Start = lo, End = hi, Faces = 1, Normal = normal, Alignment = 0 });
        }

        public static int Count(MeshGeometry3D geometry)
        {
            return geometry.TriangleIndices.Count / IndicesPerEdge;
        }

        public static void AddTube(MeshGeometry3D mesh, Point3D start, Point3D end, double radius)
        {
            Vector3D axis = end - start;
            axis.Normalize();
            // The reference axis is picked so it is never close to parallel with the edge, which
            // keeps the cross product away from zero.
            Vector3D reference = Math.Abs(axis.Y) < 0.9 ? new Vector3D(0, 1, 0) : new Vector3D(1, 0, 0);
            Vector3D u = Vector3D.CrossProduct(axis, reference);
            u.Normalize();
            // u, v and the axis now form an orthonormal frame around the edge.
            Vector3D v = Vector3D.CrossProduct(axis, u);
            int offset = mesh.Positions.Count;
            // Corners sit 120° apart, with each corner's start point and end point stored next to
            // each other: offset + 2i is the start and offset + 2i + 1 the end.
            for (int i = 0; i < 3; i++)
            {
                double angle = i * 2 * Math.PI / 3;
                Vector3D side = (u * Math.Cos(angle) + v * Math.Sin(angle)) * radius;
                mesh.Positions.Add(start + side);
                mesh.Positions.Add(end + side);
            }
            for (int i = 0; i < 3; i++)
            {
                // Each side joins corner i to the next one, wrapping from 2 back to 0, as two
                // triangles. The tube has no end caps.
                int first = offset + i * 2, second = offset + ((i + 1) % 3) * 2;
                mesh.TriangleIndices.Add(first); mesh.TriangleIndices.Add(second); mesh.TriangleIndices.Add(first + 1);
                mesh.TriangleIndices.Add(first + 1); mesh.TriangleIndices.Add(second); mesh.TriangleIndices.Add(second + 1);
            }
        }

        struct EdgeKey : IEquatable<EdgeKey>
        {
            readonly int start, end;
            public EdgeKey(int start, int end) { this.start = start; this.end = end; }
            public bool Equals(EdgeKey other) { return start == other.start && end == other.end; }
            public override bool Equals(object? other) { return other is EdgeKey key && Equals(key); }
            /// <summary>
            /// The key is stored with the lower welded id first, so an edge matches whichever
            /// direction a triangle walks it.
            /// </summary>
            public override int GetHashCode() { return start * 73856093 ^ end * 19349663; }
        }

        internal sealed class Cache
        {
            /// <summary>
            /// Angle and Thickness record the settings the current Geometry was built with.
            /// </summary>
            public double Scale, Angle, Thickness;
            public List<Point3D>? Positions;
            public ICollection<Edge>? Edges;
            public MeshGeometry3D? Geometry;
        }

        internal sealed class Edge
        {
            /// <summary>
            /// Start is always the lower welded id. Faces counts the triangles sharing the edge,
            /// and Normal belongs to the first of them.
            /// </summary>
            public int Start, End, Faces;
            public Vector3D Normal;
            public double Alignment;
        }

        // Equality on integer cell coordinates; the real tolerance test happens on the points.
        readonly struct Cell : IEquatable<Cell>
        {
            public readonly int X, Y, Z;
            public Cell(int x, int y, int z) { X = x; Y = y; Z = z; }
            public bool Equals(Cell other) { return X == other.X && Y == other.Y && Z == other.Z; }
            public override bool Equals(object? other) { return other is Cell cell && Equals(cell); }
            public override int GetHashCode() { return X * 73856093 ^ Y * 19349663 ^ Z * 83492791; }
        }
    }
}
