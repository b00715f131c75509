/*
 * Defines the option sets used to measure the viewed model: measurement modes, snap targets, angle
 * kinds and display units.
 */
namespace ModelViewer;

internal enum MeasurementMode
{
    Distance,
    Edge,
    Face,
    Angle,
    Bounds
}

internal enum MeasurementSnap
{
    Automatic,
    Vertex,
    FeatureEdge,
    Midpoint,
    NearestEdge,
    FaceCentre,
    Surface,
    Free
}

internal enum MeasurementAngle
{
    Points,
    Edges,
    Planes,
    Normals
}

internal enum MeasurementUnit
{
    Model,
    Millimetres,
    Centimetres,
    Metres,
    Inches,
    Feet
}
