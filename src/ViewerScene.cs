/*
 * Imports a mesh file through Assimp into a WPF-ready hierarchy for viewing and measuring. Import
 * loads the native library and takes unit notes from the file extension. It converts each mesh
 * once into frozen geometry, then walks the node tree, composing each node's transform with its
 * parent's. AddNode makes a part for each mesh reference with nonzero extent, groups a node's
 * parts under one ExplosionComponent, and adds to the scene's bounds and counts. CreateGeometry
 * emits each used vertex once and gives it a normal. GetSupportedExtensions lists the formats
 * Assimp reports, minus CAD formats.
 */
using Assimp;
using Assimp.Unmanaged;
using System.Windows.Media.Media3D;

namespace ModelViewer;

/// <summary>
/// The imported hierarchy plus lightweight bookkeeping for the measurement/explosion
/// UI.
/// </summary>
internal sealed class ViewerScene
{
    /// <summary>
    /// Any scene that Import returns has this set, because a file without a root node leaves Bounds
    /// empty and is rejected.
    /// </summary>
    public SceneItem Root;
    /// <summary>
    /// Parts are added depth first: a node's own parts come before those of its child nodes.
    /// </summary>
    public readonly List<SceneItem> Parts = [];
    /// <summary>
    /// Holds one entry per node that kept at least one part, in the same visiting order.
    /// </summary>
    public readonly List<ExplosionComponent> Components = [];
    public long VertexCount;
    public long TriangleCount;
    /// <summary>
    /// Rect3D is a struct, so the Union calls in AddNode update this field in place.
    /// </summary>
    public Rect3D Bounds = Rect3D.Empty;
    public readonly string CoordinateDescription;
    /// <summary>
    /// Only glTF, COLLADA and FBX with usable metadata set this value; other formats leave it at 0
    /// and leave MeasurementUnitSource null.
    /// </summary>
    public double MetresPerModelUnit;
    public string? MeasurementUnitSource;

    /// <summary>
    /// Expects the lowercase, dot-prefixed extension that Import passes in.
    /// </summary>
    private ViewerScene(string extension)
    {
        switch (extension)
        {
            case ".glb":
            case ".gltf":
                CoordinateDescription = "Metres · Y up";
                MetresPerModelUnit = 1d;
                MeasurementUnitSource = "glTF uses metres";
                break;
            case ".dae":
            case ".zae":
                CoordinateDescription = "Metres · Y up (Assimp COLLADA import)";
                MetresPerModelUnit = 1d;
                MeasurementUnitSource = "Assimp normalizes COLLADA to metres";
                break;
            case ".stl":
            case ".obj":
            case ".ply":
                CoordinateDescription = "Units and up axis unspecified";
                break;
            default:
                CoordinateDescription = "Imported units and axes";
                break;
        }
    }

    /// <summary>
    /// Formats compiled into the Assimp native library used by this project.
    /// STEP/IGES is intentionally excluded: it is B-rep CAD, not a triangle mesh.
    /// </summary>
    public static List<string> GetSupportedExtensions()
    {
        // The ordinal set merges duplicates that differ only in the prefix, such as "*.stl" and
        // "stl".
        HashSet<string> formats = new(StringComparer.Ordinal);
        foreach (string extension in LoadAssimp().GetExtensionList())
        {
            // Trace: "*.OBJ " becomes ".obj"; a bare "*" becomes ".", and the length check drops
            // it.
            string normalized = "." +
                extension.Trim().TrimStart('*', '.').ToLowerInvariant();
            if (normalized.Length > 1 && !IsExcludedCadExtension(normalized)) formats.Add(normalized);
        }

        List<string> result = [.. formats];
        result.Sort(StringComparer.Ordinal);
        return result;
    }

    private static bool IsExcludedCadExtension(string extension)
    {
        return extension is ".step" or ".stp" or ".iges" or ".igs" or ".stpz";
    }

    private static AssimpLibrary LoadAssimp()
    {
        AssimpLibrary library = AssimpLibrary.Instance;
        // The library instance is shared, so the native load runs only on first use.
        if (!library.IsLibraryLoaded)
        {
            try
            {
                if (!library.LoadLibrary())
                    throw new DllNotFoundException("Assimp could not locate its native library.");
            }
            catch (AssimpException exception)
            {
                // Load failures surface as DllNotFoundException either way, so callers can handle
                // a missing native library in one place.
                throw new DllNotFoundException(exception.Message, exception);
            }
        }
        return library;
    }

    public static ViewerScene Import(string path)
    {
        path = Path.GetFullPath(path);
        string extension = Path.GetExtension(path).ToLowerInvariant();
        // CAD files are rejected before the native library is touched.
        if (IsExcludedCadExtension(extension))
        {
            throw new AssimpException(
                "STEP and IGES files are unsupported. Use a mesh export such as STL or OBJ.");
        }

        LoadAssimp();
        // The constructor sets the unit defaults first, so FBX metadata can override them below.
        ViewerScene scene = new(extension);
        using AssimpContext importer = new();
        // Triangulation turns polygons into triangles; CreateGeometry still skips any face that is
        // not a triangle.
        Scene? imported = importer.ImportFile(
            path,
            PostProcessSteps.Triangulate);

        if (imported?.RootNode is not null)
        {
            if (extension == ".fbx" &&
                imported.Metadata.TryGetValue("UnitScaleFactor", out Metadata.Entry unitScale) &&
                unitScale.Data is float factor)
            {
                // FBX gives this factor in centimetres per unit; trace: 2.54 gives 0.0254 metres
                // per unit.
                double metresPerUnit = factor / 100.0;
                // Zero, negative, NaN and infinite results fail this test and keep the defaults.
                if (metresPerUnit > 0 && !double.IsInfinity(metresPerUnit))
                {
                    scene.MetresPerModelUnit = metresPerUnit;
                    scene.MeasurementUnitSource = "FBX unit scale metadata";
                }
            }

            // The array is indexed by Assimp mesh index; a slot stays null when its mesh has no
            // valid triangles, and AddNode skips null slots.
            SceneMesh?[] meshes = new SceneMesh[imported.MeshCount];
            for (int meshIndex = 0; meshIndex < meshes.Length; meshIndex++)
            {
                Mesh source = imported.Meshes[meshIndex];
                MeshGeometry3D geometry = CreateGeometry(source);
                if (geometry.TriangleIndices.Count == 0) continue;
                string? material = null;
                // The unsigned comparison rejects negative and too-large material indices in one
                // test.
                if ((uint)source.MaterialIndex < (uint)imported.MaterialCount)
                {
                    Assimp.Material? sourceMaterial = imported.Materials[source.MaterialIndex];
                    if (sourceMaterial.HasName) material = sourceMaterial.Name;
                }
                // Several nodes can reference one mesh, so the frozen geometry is shared by every
                // part made from it.
                geometry.Freeze();
                meshes[meshIndex] = new SceneMesh(NameOrDefault(source.Name, "Unnamed mesh"), material, geometry);
            }

            scene.Root = scene.AddNode(imported.RootNode, null, meshes);
        }

        // Empty bounds mean no part kept any extent, whether the root node was missing or every
        // triangle was invalid.
        if (scene.Bounds.IsEmpty)
            throw new AssimpException("The file contains no valid triangles to display.");
        return scene;
    }

    private SceneItem AddNode(Node node, SceneItem? parent, SceneMesh?[] meshes)
    {
        System.Numerics.Matrix4x4 local = node.Transform;
        // Assimp keeps translation in M14, M24 and M34, while WPF uses row vectors with OffsetX,
        // OffsetY and OffsetZ, so the matrix is passed in transposed.
        Matrix3D world = new(
            local.M11, local.M21, local.M31, local.M41,
            local.M12, local.M22, local.M32, local.M42,
            local.M13, local.M23, local.M33, local.M43,
            local.M14, local.M24, local.M34, local.M44);
        // Appending the parent's world matrix after the local one applies the child's transform
        // first, as WPF row vectors require.
        if (parent is not null) world.Append(parent.World);

        SceneItem sceneNode = new(NameOrDefault(node.Name, "Unnamed node"), parent, world, null,
            hasAuthoredName: !string.IsNullOrEmpty(node.Name) && node.Name.Trim().Length != 0);
        foreach (int meshIndex in node.MeshIndices)
        {
            // Mesh indices outside the array, or meshes that produced no triangles, are skipped.
            if ((uint)meshIndex >= (uint)meshes.Length || meshes[meshIndex] is not { } source) continue;
            SceneItem part = new(source.Name, sceneNode, world, source, hasAuthoredName: false);
            // A part whose bounds have no size along any axis holds no measurable geometry.
            if (part.Bounds.SizeX == 0 && part.Bounds.SizeY == 0 && part.Bounds.SizeZ == 0) continue;
            sceneNode.Children.Add(part);
            Parts.Add(part);
            // The component is created lazily, so nodes with no kept parts get none.
            if (sceneNode.Component is null)
            {
                sceneNode.Component = new ExplosionComponent(sceneNode);
                Components.Add(sceneNode.Component);
            }

            part.Component = sceneNode.Component;
            sceneNode.Component.Bounds.Union(part.Bounds);
            Bounds.Union(part.Bounds);
            // Counts are per instance: a mesh referenced by two nodes is counted twice.
            VertexCount += source.Geometry.Positions.Count;
            TriangleCount += source.Geometry.TriangleIndices.Count / 3;
        }

        // Recursion depth equals the depth of the node tree.
        foreach (Node child in node.Children)
            sceneNode.Children.Add(AddNode(child, sceneNode, meshes));
        return sceneNode;
    }

    private static string NameOrDefault(string? name, string fallback)
    {
        return string.IsNullOrEmpty(name) || name!.Trim().Length == 0 ? fallback : name;
    }

    /// <summary>
    /// Converts one Assimp mesh to a WPF triangle list, keeping only valid triangles.
    /// Imported normals are used where present; otherwise the area-weighted face
    /// normals accumulated on each source vertex are used.
    /// </summary>
    private static MeshGeometry3D CreateGeometry(Mesh mesh)
    {
        MeshGeometry3D geometry = new();
        int sourceCount = mesh.VertexCount;
        // Each entry stores the output position index plus one, so 0 means the source vertex is
        // not used yet.
        int[] positionIndices = new int[sourceCount];
        // The cross product's length is twice the triangle's area, so summing raw cross products
        // weights each face by its area.
        Vector3D[] polygonAreas = new Vector3D[sourceCount];
        foreach (Face face in mesh.Faces)
        {
            if (face.IndexCount != 3) continue;
            int i0 = face.Indices[0], i1 = face.Indices[1], i2 = face.Indices[2];
            // Indices are checked with unsigned comparisons, which also catch negative values.
            if ((uint)i0 >= (uint)sourceCount || (uint)i1 >= (uint)sourceCount ||
                (uint)i2 >= (uint)sourceCount) continue;

            Point3D p0 = ToPoint(mesh.Vertices[i0]);
            Point3D p1 = ToPoint(mesh.Vertices[i1]);
            Point3D p2 = ToPoint(mesh.Vertices[i2]);
            Vector3D area = Vector3D.CrossProduct(p1 - p0, p2 - p0);
            // Collinear, repeated or non-finite points are skipped; their vertices are emitted
            // only if some valid triangle uses them.
            if (!IsFinite(area) || area.LengthSquared <= 0) continue;

            AddTriangleVertex(geometry, positionIndices, i0, p0);
            AddTriangleVertex(geometry, positionIndices, i1, p1);
            AddTriangleVertex(geometry, positionIndices, i2, p2);
            polygonAreas[i0] += area;
            polygonAreas[i1] += area;
            polygonAreas[i2] += area;
        }

        Vector3D[] normals = new Vector3D[geometry.Positions.Count];
        for (int sourceIndex = 0; sourceIndex < sourceCount; sourceIndex++)
        {
            int index = positionIndices[sourceIndex];
            // Source vertices used by no kept triangle have no output slot.
            if (index == 0) continue;
            Vector3D normal = default;
            if (sourceIndex < mesh.Normals.Count)
            {
                System.Numerics.Vector3 imported = mesh.Normals[sourceIndex];
                normal = new Vector3D(imported.X, imported.Y, imported.Z);
            }
            // A missing, zero or non-finite imported normal is replaced by the accumulated face
            // vector.
            if (!IsFinite(normal) || normal.LengthSquared == 0)
                normal = polygonAreas[sourceIndex];
            // Faces can cancel out, for example two opposite windings on one vertex; an up vector
            // then stands in.
            if (normal.LengthSquared == 0)
                normal = new Vector3D(0, 1, 0);
            else normal.Normalize();
            normals[index - 1] = normal;
        }

        geometry.Normals = new Vector3DCollection(normals);
        return geometry;
    }

    private static Point3D ToPoint(System.Numerics.Vector3 vector) =>
        new(vector.X, vector.Y, vector.Z);

    private static bool IsFinite(Vector3D vector)
    {
        double lengthSquared = vector.LengthSquared;
        // Huge but finite components can overflow LengthSquared to infinity; those vectors also
        // count as non-finite.
        return !double.IsNaN(lengthSquared) && !double.IsInfinity(lengthSquared);
    }

    private static void AddTriangleVertex(
        MeshGeometry3D geometry,
        int[] positionIndices,
        int sourceIndex,
        Point3D position)
    {
        // Trace: the first vertex added makes Count 1, which is stored, and the triangle gets
        // index 0.
        if (positionIndices[sourceIndex] == 0)
        {
            geometry.Positions.Add(position);
            positionIndices[sourceIndex] = geometry.Positions.Count;
        }

        geometry.TriangleIndices.Add(positionIndices[sourceIndex] - 1);
    }
}
