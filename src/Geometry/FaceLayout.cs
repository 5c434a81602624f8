using System.Numerics;

namespace WoodenDollScrap.Geometry
{
    /// <summary>
    /// The carved face's placement over the head, in head-local metres.
    /// </summary>
    public static class FaceLayout
    {
        // The artwork itself: 1774x887 pixels, used at this aspect ratio rather
        // than stretched to a square.
        public const float ImageWidth = 1774f;
        public const float ImageHeight = 887f;
        /// <summary>
        /// Full height of the source grid in pixels, which sets the patch's
        /// vertical extent.
        /// </summary>
        public const float PatchImageHeight = 1300f;

        /// <summary>
        /// The head ellipsoid, Surface, Depth and HeadWoodUv all read these radii, so they stay
        /// consistent.
        /// </summary>
        public static readonly Vector3 HeadRadii = new Vector3(0.170f, 0.180f, 0.168f);

        /// <summary>Width of the face patch, in metres.</summary>
        public const float PatchWidth = 0.360f;

        /// <summary>Half the patch width.</summary>
        public static float HalfWidth { get { return 0.180f; } }
        /// <summary>Top edge of the patch.</summary>
        public static float TopY { get { return 0.110f; } }

        /// <summary>
        /// Metres of patch per image pixel: the 1774-pixel source grid spans the
        /// whole patch width.
        /// </summary>
        public const float MetresPerPixel = PatchWidth / ImageWidth;
        public const float CentreY = 0.02f;
        /// <summary>
        /// 0.110 - 1300 * 0.36 / 1774 ≈ -0.154, so the patch is about 0.264 m tall.
        /// </summary>
        public static float BottomY { get { return TopY - PatchImageHeight * MetresPerPixel; } }

        /// <summary>Scale applied to the nose's depth offsets.</summary>
        public static float SizeFactor { get { return 1.3846155f; } }

        /// <summary>An image pixel, with y measured from the top like the source layout.</summary>
        public static Vector2 ImageToHead(float px, float py)
        {
            // Example: pixel (887, 380) maps to (0, 0.110 - 0.077) = (0, 0.033).
            return new Vector2((px - ImageWidth * 0.5f) * MetresPerPixel,
                               TopY - py * MetresPerPixel);
        }

        /// <summary>
        /// The point on the front of the head ellipsoid at (x, y), with its
        /// outward normal.
        /// </summary>
        public static Vector3 Surface(float x, float y, out Vector3 normal)
        {
            Vector3 r = HeadRadii;
            float depth = 1f - (x * x) / (r.X * r.X) - (y * y) / (r.Y * r.Y);
            // The 0.0004 floor keeps the square root real. Points outside the outline land at z ≈
            // 3.4 mm instead of NaN.
            float z = r.Z * System.MathF.Sqrt(System.Math.Max(depth, 0.0004f));
            Vector3 p = new Vector3(x, y, z);
            // This is the ellipsoid's gradient, normalized to give the outward normal.
            normal = Vector3.Normalize(new Vector3(x / (r.X * r.X), y / (r.Y * r.Y), z / (r.Z * r.Z)));
            return p;
        }

        /// <summary>
        /// Spherical unwrap of the whole head: u runs around the vertical axis,
        /// v climbs from the bottom pole to the top.
        /// </summary>
        public static Vector2 HeadWoodUv(Vector3 p)
        {
            Vector3 r = HeadRadii;
            float x = p.X / r.X, z = p.Z / r.Z;
            // The clamp keeps Asin within its domain for points slightly past the poles.
            float y = System.Math.Clamp(p.Y / r.Y, -1f, 1f);
            // Atan2 ranges over -pi..pi and is wrapped to 0..2pi. The front of the head (x = 0, z
            // > 0) lands at u = 0.25.
            float a = System.MathF.Atan2(z, x);
            if (a < 0f)
                a += 2f * System.MathF.PI;
            float v = System.MathF.Asin(y); // -pi/2 .. pi/2, equator at 0.
            // v runs from 0 at the bottom pole to pi * 0.18 / 0.60 ≈ 0.94 at the top.
            return new Vector2(a / (2f * System.MathF.PI), (v + System.MathF.PI / 2f) * r.Y / 0.60f);
        }

        /// <summary>How far inside the head's outline a point sits: 0 at the outline, 1 at the centre.</summary>
        public static float Depth(float x, float y)
        {
            Vector3 r = HeadRadii;
            // The result is negative outside the outline. It is the same term Surface uses before
            // its clamp.
            return 1f - (x * x) / (r.X * r.X) - (y * y) / (r.Y * r.Y);
        }

        /// <summary>The patch's own 0..1 UV rectangle over this head.</summary>
        public static Vector2 FaceUv(float x, float y)
        {
            // u runs from 0 at x = -0.18 to 1 at +0.18, and v from 0 at BottomY to 1 at TopY.
            return new Vector2((x + HalfWidth) / PatchWidth, (y - BottomY) / (TopY - BottomY));
        }
    }
}
