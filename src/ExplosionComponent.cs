using System;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace ModelViewer
{
    // One visual unit of an exploded model, moved by its own translation.
    sealed class ExplosionComponent
    {
        public readonly SceneItem Node;
        public bool Visible, Selected;
        public Vector3D Direction;
        public Vector3D Start, Target;
        public readonly TranslateTransform3D Translation = new TranslateTransform3D();
        public Rect3D Bounds = Rect3D.Empty;

        public ExplosionComponent(SceneItem node)
        {
            Node = node;
        }

        // The centre of this unit's bounds.
        public Point3D Centre
        {
            // Until Bounds is set it is Rect3D.Empty, whose infinite location and sizes give NaN
            // coordinates.
            get { return Bounds.Location + new Vector3D(Bounds.SizeX, Bounds.SizeY, Bounds.SizeZ) / 2; }
        }

        public Vector3D Offset
        {
            get { return new Vector3D(Translation.OffsetX, Translation.OffsetY, Translation.OffsetZ); }
            set
            {
                // Each axis is written only when it changes, skipping property work for unchanged
                // ones.
                if (Translation.OffsetX != value.X)
                    Translation.OffsetX = value.X;
                if (Translation.OffsetY != value.Y)
                    Translation.OffsetY = value.Y;
                if (Translation.OffsetZ != value.Z)
                    Translation.OffsetZ = value.Z;
            }
        }

        // The model's bounds centre is the origin. Without an axis, each unit points away from it
        // along its centre offset, scaled by that offset per-axis normalised and clamped to 1; with
        // an axis, each unit moves along it by its normalised projection. When no unit's centre
        // differs noticeably from the others, the units are spread evenly from -1 to 1 along the
        // axis (x when none is given).
        public static void SetDirections(List<ExplosionComponent> components, Rect3D bounds, Vector3D axis)
        {
            // With fewer than two units directions are left as they are; this also keeps Count - 1
            // from being 0 below.
            if (components.Count < 2)
                return;
            Vector3D half = new Vector3D(bounds.SizeX, bounds.SizeY, bounds.SizeZ) / 2;
            Point3D origin = bounds.Location + half;
            double extent = Math.Max(half.X, Math.Max(half.Y, half.Z)), resolution = extent * 1e-6;
            // Example: half (10, 10, 0) gives full (10, 10, 2.5); a flat axis counts as a quarter
            // of the largest, so offsets along it are not divided by zero.
            Vector3D full = new Vector3D(Math.Max(half.X, extent / 4), Math.Max(half.Y, extent / 4), Math.Max(half.Z, extent / 4));
            bool automatic = axis.LengthSquared == 0;
            if (!automatic)
                axis.Normalize();
            Point3D first = components[0].Centre;
            bool significant = false;
            foreach (ExplosionComponent component in components)
            {
                Vector3D relative = component.Centre - origin;
                Vector3D gap = component.Centre - first;
                if (automatic)
                {
                    significant |= gap.Length > resolution;
                    double length = relative.Length;
                    Vector3D ratio = new Vector3D(relative.X / full.X, relative.Y / full.Y, relative.Z / full.Z);
                    // Example with full (10, 10, 2.5): relative (5, 0, 0) gives (0.5, 0, 0);
                    // relative (10, 10, 0) clamps to the unit direction (0.707, 0.707, 0).
                    component.Direction = length <= resolution ? new Vector3D() : relative / length * Math.Min(1, ratio.Length);
                    continue;
                }
                significant |= Math.Abs(Vector3D.DotProduct(gap, axis)) > resolution;
                // The divisor is full's half-extent along the axis. Example: axis (1, 0, 0), full.X 10
                // and relative.X 5 give Direction (0.5, 0, 0).
                component.Direction = axis * (Vector3D.DotProduct(relative, axis) / (Math.Abs(full.X * axis.X) + Math.Abs(full.Y * axis.Y) + Math.Abs(full.Z * axis.Z)));
            }
            if (!significant)
            {
                if (automatic)
                    axis = new Vector3D(1, 0, 0);
                for (int i = 0; i < components.Count; i++)
                    components[i].Direction = axis * (2.0 * i / (components.Count - 1) - 1);
            }
        }
    }
}
