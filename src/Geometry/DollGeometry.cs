using System;
using System.Collections.Generic;
using System.Numerics;

namespace WoodenDollScrap.Geometry
{
    /// <summary>
    /// Assembles the doll's parts out of lathed primitives. Each part is returned
    /// recentred on the middle of its bounding box.
    /// </summary>
    public static class DollGeometry
    {
        const int Seg = 28;          // ring resolution on the body's hero forms
        const int SegSmall = 14;     // ring resolution on joints and attachments

        /// <summary>Builds one part, centred at the origin.</summary>
        public static MeshData Build(DollPart part)
        {
            return Build(part, out _);
        }

        /// <summary>Builds one part centred at the origin, reporting how far the mesh was shifted.</summary>
        public static MeshData Build(DollPart part, out Vector3 centreOffset)
        {
            MeshData m = new MeshData();
            switch (part)
            {
                case DollPart.Head: BuildHead(m); break;
                case DollPart.Arm: BuildArm(m); break;
                case DollPart.Leg: BuildLeg(m); break;
                case DollPart.Torso: BuildTorso(m); break;
                case DollPart.Rod: BuildRodShaft(m); break;
            }

            m.Bounds(out Vector3 mn, out Vector3 mx);
            // Example: bounds running from -0.1 to 0.3 on an axis give an offset of -0.1, putting
            // the box centre at 0. Callers can use the offset to map build coordinates onto the
            // recentred mesh.
            centreOffset = -(mn + mx) * 0.5f;
            m.Translate(centreOffset);
            return m;
        }

        // ------------------------------------------------------------ head

        static void BuildHead(MeshData m)
        {
            // The head ellipsoid with a short neck stub below it.
            Ellipsoid(m, new Vector3(0f, 0f, 0f), FaceLayout.HeadRadii, 48);
            // The stub's top at y -0.16 lies inside the head's bottom at -0.18, so the two overlap
            // with no visible gap.
            Segment(m, 0, new Vector3(0f, -0.215f, 0f), new Vector3(0f, -0.16f, 0f),
                    0.062f, 0.062f, 0.006f, 0f, Seg);

            // A short pin on the front of the neck.
            Pin(m, new Vector3(0f, -0.19f, 0.058f), Vector3.UnitZ, 0.013f);

            BuildFacePatch(m);
            BuildNose(m);
        }

        /// <summary>The carved face: a small grid whose z and normal both follow the head
        /// ellipsoid, so the relief meets the wooden edge with no lip or step.</summary>
        static void BuildFacePatch(MeshData m)
        {
            float hw = FaceLayout.HalfWidth, top = FaceLayout.TopY, bot = FaceLayout.BottomY;
            const int cols = 96, rows = 80;

            // Grid indices below are offset by the vertex count before the grid, since the head is
            // already in m.
            int first = m.Positions.Count;

            // Every row is emitted at every column, so the triangle indices below
            // can address the grid directly.
            for (int j = 0; j <= rows; j++)
            {
                float y = bot + (top - bot) * j / rows;
                for (int i = 0; i <= cols; i++)
                {
                    float x = -hw + 2f * hw * i / cols;
                    Vector3 p = FaceLayout.Surface(x, y, out Vector3 n);
                    // Vertices are lifted 0.6 mm along the normal so the patch sits just above the
                    // head surface rather than in it.
                    m.AddVertex(p + n * 0.0006f, n, FaceLayout.FaceUv(x, y));
                }
            }

            for (int j = 0; j < rows; j++)
                for (int i = 0; i < cols; i++)
                {
                    // Cut the cell off by the depth at its own centre, so the
                    // patch stays on the front of the head.
                    float cx = -hw + 2f * hw * (i + 0.5f) / cols;
                    float cy = bot + (top - bot) * (j + 0.5f) / rows;
                    // A depth of 0.3 corresponds to z of about 0.168 * sqrt(0.3) = 0.092 m. Nearer
                    // the outline, Surface flattens toward z = 0, so those cells are dropped.
                    if (FaceLayout.Depth(cx, cy) < 0.3f) continue;

                    // The row stride is cols + 1 = 97. a and b lie on row j, and c and d directly
                    // above them on row j + 1.
                    int a = first + j * (cols + 1) + i, b = a + 1,
                        c = a + cols + 1, d = c + 1;
                    m.AddTriangleFacingNormals(3, a, b, d);
                    m.AddTriangleFacingNormals(3, a, d, c);
                }
        }

        /// <summary>
        /// The nose as flat polygons: four outer corners set slightly into the
        /// head, with raised inner points along its ridge. Every face shares
        /// one normal.
        /// </summary>
        static void BuildNose(MeshData m)
        {
            // UVs come from the head's wood unwrap at the projected surface point, so the nose's
            // texture lines up with the head around it.
            Vector2 Uv(Vector3 q) { return FaceLayout.HeadWoodUv(FaceLayout.Surface(q.X, q.Y, out _)); }

            // Column 887 is half of ImageWidth, so both points lie on x = 0.
            Vector2 tip = FaceLayout.ImageToHead(887f, 380f);
            Vector2 bottomTip = FaceLayout.ImageToHead(887f, 672f);
            // Pixel widths in metres (0.36 / 1774 per pixel). For example, 165 px gives 0.0335 m.
            float halfWide = 165f * FaceLayout.MetresPerPixel, halfNarrow = 50f * FaceLayout.MetresPerPixel;
            float baseHalf = 18f * FaceLayout.MetresPerPixel, dropHalf = 140f * FaceLayout.MetresPerPixel;

            // Corner depths are measured from the head surface on the centreline at the tip row
            // and the bottom row.
            float zTop = FaceLayout.Surface(0f, tip.Y, out _).Z;
            float zBottom = FaceLayout.Surface(0f, bottomTip.Y, out _).Z;

            float sk = FaceLayout.SizeFactor;
            // With SizeFactor applied, pop is about 11 mm, popBase about 9.7 mm and popLow about
            // 36 mm.
            float pop = 0.008f * sk, popBase = 0.007f * sk;
            float popLow = 0.026f * sk, dropB = bottomTip.Y + 0.004f * sk;

            // The outer corners are sunk by pop into the head: the wide pair (halfWide) sits at the
            // bottom row and the narrow pair (halfNarrow) at the tip row.
            Vector3 bL = new Vector3(-halfWide, bottomTip.Y, zBottom - pop);
            Vector3 bR = new Vector3(halfWide, bottomTip.Y, zBottom - pop);
            Vector3 tR = new Vector3(halfNarrow, tip.Y, zTop - pop);
            Vector3 tL = new Vector3(-halfNarrow, tip.Y, zTop - pop);
            // The raised ridge points: dL and dR stand out 36 mm just below the bottom row, and
            // baL and baR stand out just under the tip.
            Vector3 dL = new Vector3(-dropHalf, dropB, zBottom + popLow);
            Vector3 dR = new Vector3(dropHalf, dropB, zBottom + popLow);
            Vector3 baR = new Vector3(baseHalf, tip.Y - 0.001f, zTop + popBase);
            Vector3 baL = new Vector3(-baseHalf, tip.Y - 0.001f, zTop + popBase);
            Vector3 bVL = new Vector3(-dropHalf * 0.96f, dropB - 0.005f * sk, zBottom + popLow - 0.004f * sk);
            Vector3 bVR = new Vector3(dropHalf * 0.96f, dropB - 0.005f * sk, zBottom + popLow - 0.004f * sk);

            Vector3 normal = (bL + bR + tR + tL) * 0.25f + new Vector3(0f, 0f, 0.004f);

            m.AddFlatPolygon(0, new[] { dL, dR, baR, baL }, Uv, normal);
            m.AddFlatPolygon(0, new[] { bL, dL, baL, tL }, Uv, normal);
            m.AddFlatPolygon(0, new[] { bR, tR, baR, dR }, Uv, normal);
            m.AddFlatPolygon(0, new[] { tL, baL, baR, tR }, Uv, normal);
            m.AddFlatPolygon(0, new[] { dL, bVL, bVR, dR }, Uv, normal);
            m.AddFlatPolygon(0, new[] { bVL, bL, bR, bVR }, Uv, normal);
            m.AddFlatPolygon(0, new[] { bL, bVL, dL }, Uv, normal);
            m.AddFlatPolygon(0, new[] { bR, dR, bVR }, Uv, normal);
        }

        // ------------------------------------------------------------- limbs

        static void BuildArm(MeshData m)
        {
            Vector3 side = Vector3.UnitX;
            // The shoulder is at the origin only while building. Build recentres the part on its
            // bounding box afterwards.
            Vector3 shoulder = Vector3.Zero;

            // Shoulder ball.
            BallJoint(m, shoulder, 0.068f, side);

            // Upper arm: a short capsule down to the elbow.
            Vector3 dir0 = -Vector3.UnitY;
            Vector3 sh = shoulder + dir0 * 0.050f, el = shoulder + dir0 * 0.190f;
            // The upper arm stops 2 mm short of the elbow and the forearm starts 2 mm past it,
            // leaving a 4 mm joint gap.
            Segment(m, 0, sh, el - dir0 * 0.002f, 0.060f, 0.059f, 0.012f, 0.002f, Seg);

            // Forearm: continues straight down from the elbow.
            Vector3 wrist = shoulder + dir0 * 0.325f;
            Segment(m, 0, el + dir0 * 0.002f, wrist, 0.059f, 0.054f, 0.012f, 0.002f, Seg);

            // Wrist ball joint.
            Vector3 handC = shoulder + dir0 * 0.365f;
            // The ball's centre is 40 mm below the forearm's end, so its 52 mm radius overlaps
            // that end by 12 mm.
            BallJoint(m, handC, 0.052f, side);

            // Palm: a tapered capsule angled 55 degrees forward from the wrist.
            float theta = Deg(55f);
            // bodyDir is about (0, -0.574, 0.819): down and toward +Z.
            Vector3 bodyDir = Vector3.Normalize(new Vector3(0f, -System.MathF.Cos(theta), System.MathF.Sin(theta)));
            Vector3 palmBase = handC + bodyDir * 0.035f;
            Vector3 palmTip = handC + bodyDir * 0.285f;
            Segment(m, 0, palmBase, palmTip, 0.055f, 0.045f, 0.012f, 0.003f, Seg);

            // A knuckle ball with a pin on each side at the end of the palm.
            Vector3 tipC = handC + bodyDir * 0.315f;
            Sphere(m, tipC, 0.034f, SegSmall);
            Pin(m, tipC + side * 0.033f, side, 0.009f);
            Pin(m, tipC - side * 0.033f, -side, 0.009f);

            // spread works out to (0, -sin55, -cos55), which is already unit length because side
            // is perpendicular to bodyDir.
            Vector3 spread = Vector3.Normalize(Vector3.Cross(side, bodyDir));
            // Fingers travel outward along the palm's own direction, fanned along
            // the spread axis, with the second finger reaching furthest.
            Vector3 fanC = tipC + bodyDir * 0.092f;
            OrientedEllipsoid(m, fanC, side, bodyDir, spread, new Vector3(0.026f, 0.070f, 0.054f), Seg);

            float[] len = { 0.048f, 0.038f, 0.031f };
            // The offsets are symmetric about the palm. The 0.95 factor pulls each root slightly
            // inward, and the 1.10 factor tilts the outer fingers outward.
            float[] sp = { -0.036f, -0.012f, 0.012f, 0.036f };
            float[] weight = { 0.86f, 1.0f, 0.97f, 0.9f };
            for (int f = 0; f < 4; f++)
            {
                Vector3 c = fanC + bodyDir * 0.052f + spread * (sp[f] * 0.95f);
                Vector3 baseDir = Vector3.Normalize(bodyDir + spread * (sp[f] * 1.10f));
                float r = 0.012f;
                // Three segments each get a 13-degree bend afterwards, so the third runs 26
                // degrees off the first.
                for (int k = 0; k < 3; k++)
                {
                    // Example: the first finger's base segment is 0.048 * 0.86 = 41 mm long.
                    float L = len[k] * weight[f];
                    Vector3 end = c + baseDir * L;
                    Segment(m, 0, c, end, r, r * 0.93f, r * 0.60f, 0f, SegSmall);
                    // The next segment starts 4 mm back inside this one, so the joints never open
                    // up.
                    c = end - baseDir * 0.004f;
                    // Radii run 12, 11.2 and 10.4 mm.
                    r *= 0.93f;
                    // Each joint bends the finger a little further.
                    baseDir = Vector3.Normalize(Rotate(baseDir, spread, Deg(13f)));
                }
            }

            // Thumb: two segments from its own root at the edge of the fan.
            Vector3 tC = fanC - spread * 0.036f - bodyDir * 0.010f;
            // The thumb leans along the palm, toward the -spread edge of the fan and slightly
            // inward along -side.
            Vector3 tDir = Vector3.Normalize(bodyDir * 0.9f - spread * 0.75f - side * 0.25f);
            float td = 0.013f;
            for (int k = 0; k < 2; k++)
            {
                Vector3 end = tC + tDir * (k == 0 ? 0.042f : 0.034f);
                Segment(m, 0, tC, end, td, td * 0.93f, td * 0.60f, 0f, SegSmall);
                tC = end - tDir * 0.004f;
                td *= 0.93f;
                tDir = Vector3.Normalize(Rotate(tDir, side, Deg(-15f)));
            }
        }

        static void BuildLeg(MeshData m)
        {
            Vector3 side = Vector3.UnitX;
            Vector3 hip = Vector3.Zero;

            // Hip ball.
            BallJoint(m, hip, 0.082f, side);

            // Thigh and shin: two capsules, slightly thicker than the arm.
            Vector3 dir0 = -Vector3.UnitY;
            Vector3 hp = hip + dir0 * 0.062f, kn = hip + dir0 * 0.235f;
            Vector3 ank = hip + dir0 * 0.410f;
            // As on the arm, the thigh and shin leave a 4 mm gap at the knee.
            Segment(m, 0, hp, kn - dir0 * 0.002f, 0.076f, 0.075f, 0.016f, 0.003f, Seg);
            Segment(m, 0, kn + dir0 * 0.002f, ank, 0.075f, 0.068f, 0.016f, 0.003f, Seg);

            // Ankle ball, then the foot angled 70 degrees forward from it.
            Vector3 ankleC = hip + dir0 * 0.462f;
            BallJoint(m, ankleC, 0.066f, side);

            float omega = Deg(70f);
            // shinDir is about (0, -0.342, -0.940), mostly toward -Z, which is opposite to the
            // palm's lean.
            Vector3 shinDir = Vector3.Normalize(new Vector3(0f, -System.MathF.Cos(omega), -System.MathF.Sin(omega)));
            Vector3 footTop = ankleC + shinDir * 0.050f;
            Vector3 toeD = ankleC + shinDir * 0.410f;
            Segment(m, 0, footTop, toeD, 0.068f, 0.046f, 0.010f, 0.002f, Seg);

            // A short collar at the end of the foot, then a flattened sole block
            // laid across it.
            Vector3 backDir = Vector3.Normalize(new Vector3(0f, -System.MathF.Sin(omega), System.MathF.Cos(omega)));
            Vector3 heel = toeD + shinDir * 0.012f;
            Segment(m, 2, toeD - shinDir * 0.042f, heel, 0.075f, 0.075f, 0.012f, 0f, Seg);
            Vector3 hd = heel + shinDir * 0.062f;
            Vector3 flattop = hd - backDir * 0.085f;
            Vector3 toeTip = hd + backDir * 0.200f;
            // The 0.78 flatten squashes the block along its own down axis to 78% thickness.
            FlatSegment(m, 2, flattop, toeTip, side, 0.086f, 0.078f, 0.066f, 0.78f);
        }

        // ------------------------------------------------------------- torso

        static void BuildTorso(MeshData m)
        {
            // Chest and hips as two ovoids (wider than deep).
            Ellipsoid(m, new Vector3(0f, 0.12f, 0f), new Vector3(0.205f, 0.165f, 0.140f), Seg);
            Ellipsoid(m, new Vector3(0f, -0.11f, 0.005f), new Vector3(0.175f, 0.150f, 0.128f), Seg);

            // Neck: a short collar and a thinner spool above it.
            Segment(m, 0, new Vector3(0f, 0.265f, 0f), new Vector3(0f, 0.305f, 0f), 0.058f, 0.056f, 0.008f, 0f, Seg);
            // The spool starts 5 mm inside the collar's top, so the two overlap.
            Segment(m, 0, new Vector3(0f, 0.300f, 0f), new Vector3(0f, 0.375f, 0f), 0.030f, 0.028f, 0.008f, 0f, Seg);

            // Shoulder sockets: washer rings facing sideways, where the arms hang from.
            foreach (float sgn in new[] { 1f, -1f })
            {
                // x = ±0.205 matches the chest ellipsoid's X radius.
                Vector3 c = new Vector3(sgn * 0.205f, 0.175f, 0f);
                Vector3 sideAxis = new Vector3(sgn, 0f, 0f);
                Torus(m, c, sideAxis, 0.050f, 0.019f);
            }

            // Hip sockets: a short disc with a small cap on its front.
            foreach (float sgn in new[] { 1f, -1f })
            {
                Vector3 c = new Vector3(sgn * 0.085f, -0.245f, 0.035f);
                Segment(m, 0, c - Vector3.UnitZ * 0.028f, c + Vector3.UnitZ * 0.028f,
                        0.050f, 0.050f, 0.010f, 0f, Seg);
                // The cap spans z from +0.020 to +0.034, standing 6 mm proud of the disc's front
                // face at +0.028.
                Segment(m, 1, c + Vector3.UnitZ * 0.020f, c + Vector3.UnitZ * 0.034f,
                        0.021f, 0.021f, 0.004f, 0f, SegSmall);
            }
        }

        // ------------------------------------------------------------ rod

        public static readonly Vector3[] RodBulbs =
        {
            new Vector3(0f, -0.21f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 0.21f, 0f),
        };

        static void BuildRodShaft(MeshData m)
        {
            // A straight shaft with a round knob and pin at each end, and two
            // rings around each bulb position.
            Segment(m, 1, new Vector3(0f, -0.375f, 0f), new Vector3(0f, 0.375f, 0f),
                    0.020f, 0.020f, 0.004f, 0f, Seg);

            foreach (float sgn in new[] { -1f, 1f })
            {
                // The knobs sit 15 mm in from the shaft ends. Their 42 mm Y radius covers those
                // ends, and each pin centre at ±0.40 is just inside the knob top at ±0.402.
                Vector3 c = new Vector3(0f, sgn * 0.36f, 0f);
                Ellipsoid(m, c, new Vector3(0.050f, 0.042f, 0.050f), Seg);
                Pin(m, c + new Vector3(0f, sgn * 0.04f, 0f), new Vector3(0f, sgn, 0f), 0.020f);
            }

            // One ring just under the bulb, one just over it.
            foreach (Vector3 bulb in RodBulbs)
            {
                // A ring with major radius 0.030 and minor radius 0.010 has an inner radius of
                // 0.020, equal to the shaft's radius, so it hugs the shaft.
                Torus(m, bulb + new Vector3(0f, -0.066f, 0f), Vector3.UnitY, 0.030f, 0.010f);
                Torus(m, bulb + new Vector3(0f, 0.066f, 0f), Vector3.UnitY, 0.030f, 0.010f);
            }
        }

        /// <summary>One glass bulb: a slightly rippled ellipsoid lathed around the Y axis.</summary>
        public static MeshData BuildRodBulb()
        {
            MeshData bulb = new MeshData();
            var profile = new List<Vector2>();
            for (int i = 0; i <= Seg; i++)
            {
                float alpha = -MathF.PI / 2f + MathF.PI * i / Seg;
                // The sine makes three ripples along the profile, and cos(alpha) fades them to
                // zero at the poles so the tips stay closed.
                float wobble = 1f + 0.07f * MathF.Sin(i * MathF.PI * 6f / Seg) * MathF.Cos(alpha);
                profile.Add(new Vector2(0.062f * MathF.Sin(alpha),
                                        MathF.Max(0f, 0.044f * MathF.Cos(alpha) * wobble)));
            }
            bulb.Lathe(0, profile, Seg, Matrix4x4.Identity, 0.6f);
            return bulb;
        }

        // ------------------------------------------------------- construction

        /// <summary>A joint ball with a pin on each side, so the limb lines up on it.</summary>
        static void BallJoint(MeshData m, Vector3 c, float r, Vector3 side)
        {
            Sphere(m, c, r, Seg);
            // Placing the pins at 97% of the radius sinks their bases into the ball.
            Pin(m, c + side * (r * 0.97f), side, r * 0.2f);
            Pin(m, c - side * (r * 0.97f), -side, r * 0.2f);
        }

        /// <summary>A pin from the surface centre outward, slightly embedded at the base.</summary>
        static void Pin(MeshData m, Vector3 centre, Vector3 outward, float r)
        {
            outward = Vector3.Normalize(outward);
            // The pin runs 6 mm into the surface and 5 mm out of it, 11 mm in all.
            Segment(m, 1, centre - outward * 0.006f, centre + outward * 0.005f,
                    r, r, r * 0.35f, 0f, SegSmall);
        }

        static void Sphere(MeshData m, Vector3 c, float r, int seg)
        {
            Ellipsoid(m, c, new Vector3(r), seg);
        }

        static void Ellipsoid(MeshData m, Vector3 c, Vector3 radii, int seg)
        {
            Matrix4x4 xf = Matrix4x4.CreateScale(radii) * Matrix4x4.CreateTranslation(c);
            // The ring count is half the segment count: Seg gives 14 latitude bands and SegSmall
            // gives 7.
            m.Lathe(0, SphereProfile(seg / 2), seg, xf, 0.6f / radii.Y);
        }

        /// <summary>An ellipsoid with arbitrary orthonormal local axes.</summary>
        static void OrientedEllipsoid(MeshData m, Vector3 c, Vector3 ax, Vector3 ay, Vector3 az,
                                      Vector3 radii, int seg)
        {
            var basis = new Matrix4x4(
                ax.X, ax.Y, ax.Z, 0f,
                ay.X, ay.Y, ay.Z, 0f,
                az.X, az.Y, az.Z, 0f,
                0f, 0f, 0f, 1f);
            // For a left-handed set, negating ax makes the basis right-handed. Because the
            // ellipsoid is symmetric, its shape is unchanged, but the transform no longer mirrors
            // triangle winding.
            if (basis.GetDeterminant() < 0f)
                basis = new Matrix4x4(
                    -ax.X, -ax.Y, -ax.Z, 0f,
                    ay.X, ay.Y, ay.Z, 0f,
                    az.X, az.Y, az.Z, 0f,
                    0f, 0f, 0f, 1f);
            // System.Numerics applies the left matrix first: scale in the local axes, then rotate
            // into the basis, then move to c.
            Matrix4x4 xf = Matrix4x4.CreateScale(radii) * basis * Matrix4x4.CreateTranslation(c);
            m.Lathe(0, SphereProfile(seg / 2), seg, xf, 0.6f / radii.Y);
        }

        /// <summary>A capsule from end a to end b with its own radii and fillet.</summary>
        static void Segment(MeshData m, int sub, Vector3 a, Vector3 b,
                            float r0, float r1, float fillet, float bulge, int seg)
        {
            float len = Vector3.Distance(a, b);
            // a and b must differ. A zero-length direction normalizes to NaN inside FromY.
            Matrix4x4 xf = Matrix4x4.CreateFromQuaternion(FromY(b - a)) * Matrix4x4.CreateTranslation(a);
            m.Lathe(sub, SegmentProfile(len, r0, r1, fillet, bulge), seg, xf, 0.6f);
        }

        /// <summary>A capsule flattened across its length along one local axis.</summary>
        static void FlatSegment(MeshData m, int sub, Vector3 a, Vector3 b, Vector3 side,
                                float r0, float r1, float fillet, float flatten)
        {
            float len = Vector3.Distance(a, b);
            Vector3 axis = Vector3.Normalize(b - a);
            // The axis component is removed from side so the frame is orthogonal. side must
            // therefore not be parallel to the segment.
            side = Vector3.Normalize(side - axis * Vector3.Dot(side, axis));
            Vector3 down = Vector3.Normalize(Vector3.Cross(side, axis));
            var basis = new Matrix4x4(
                side.X, side.Y, side.Z, 0f,
                axis.X, axis.Y, axis.Z, 0f,
                down.X, down.Y, down.Z, 0f,
                0f, 0f, 0f, 1f);
            Matrix4x4 xf = Matrix4x4.CreateScale(1f, 1f, flatten) * basis * Matrix4x4.CreateTranslation(a);
            m.Lathe(sub, SegmentProfile(len, r0, r1, fillet, 0.004f), Seg, xf, 0.6f);
        }

        /// <summary>A washer ring: tube radius minor around a circle of radius major, laid in a plane.</summary>
        static void Torus(MeshData m, Vector3 c, Vector3 axis, float major, float minor)
        {
            var profile = new List<Vector2>();
            const int segs = 16;
            for (int i = 0; i <= segs; i++)
            {
                float beta = 2f * MathF.PI * i / segs;
                // A circle of radius minor, centred major out from the axis. The rod rings span
                // radii 0.020 to 0.040.
                profile.Add(new Vector2(-minor * MathF.Sin(beta), major - minor * MathF.Cos(beta)));
            }
            Matrix4x4 xf = Matrix4x4.CreateFromQuaternion(FromY(axis)) * Matrix4x4.CreateTranslation(c);
            m.Lathe(0, profile, Seg, xf, 0.6f);
        }

        // ----------------------------------------------------------- profiles

        /// <summary>Pole-to-pole profile of a unit sphere, in latitudinal rings.</summary>
        static List<Vector2> SphereProfile(int rings)
        {
            var p = new List<Vector2>();
            for (int i = 0; i <= rings; i++)
            {
                float alpha = -MathF.PI / 2f + MathF.PI * i / rings;
                // Max clamps the tiny negative cosine that float rounding can give at the top
                // pole.
                p.Add(new Vector2(MathF.Sin(alpha), MathF.Max(MathF.Cos(alpha), 0f)));
            }
            return p;
        }

        /// <summary>End-to-end profile: flat caps, linear taper, fillet rings at both ends.</summary>
        static List<Vector2> SegmentProfile(float len, float r0, float r1, float fillet, float bulge)
        {
            // The fillet is capped so the two end arcs cannot cross. For example, a rod-end pin
            // (radius 0.020, length 0.011) asks for 0.007 but gets 0.00495.
            fillet = MathF.Min(fillet, MathF.Min(MathF.Min(r0, r1) * 0.95f, len * 0.45f));
            var p = new List<Vector2>();
            // The profile starts and ends on the axis at radius 0, which closes both caps.
            p.Add(new Vector2(0f, 0f));
            const int fs = 5;
            for (int f = 0; f <= fs; f++)
            {
                float beta = (MathF.PI / 2f) * f / fs;
                p.Add(new Vector2(fillet - fillet * MathF.Cos(beta), r0 - fillet + fillet * MathF.Sin(beta)));
            }
            const int body = 8;
            // t = 0 and t = 1 are skipped because the fillet arcs already emit those two points.
            for (int k = 1; k < body; k++)
            {
                float t = k / (float)body;
                float a = fillet + (len - 2f * fillet) * t;
                // The bulge is a half-sine: zero at both ends and full at mid-length.
                float r = r0 + (r1 - r0) * t + bulge * MathF.Sin(MathF.PI * t);
                p.Add(new Vector2(a, r));
            }
            for (int f = 0; f <= fs; f++)
            {
                float beta = (MathF.PI / 2f) * f / fs;
                p.Add(new Vector2(len - fillet + fillet * MathF.Sin(beta), r1 - fillet + fillet * MathF.Cos(beta)));
            }
            p.Add(new Vector2(len, 0f));
            return p;
        }

        // ------------------------------------------------------------ helpers

        static float Deg(float d) { return d * MathF.PI / 180f; }

        static Vector3 Rotate(Vector3 v, Vector3 axis, float angle)
        {
            return Vector3.Transform(v, Quaternion.CreateFromAxisAngle(Vector3.Normalize(axis), angle));
        }

        static Quaternion FromY(Vector3 dir)
        {
            dir = Vector3.Normalize(dir);
            float d = Vector3.Dot(Vector3.UnitY, dir);
            // When the direction is nearly parallel to Y the cross product vanishes, so the exact
            // rotations are returned instead.
            if (d > 0.99999f) return Quaternion.Identity;
            if (d < -0.99999f) return Quaternion.CreateFromAxisAngle(Vector3.UnitX, MathF.PI);
            return Quaternion.CreateFromAxisAngle(Vector3.Normalize(Vector3.Cross(Vector3.UnitY, dir)), MathF.Acos(d));
        }
    }
}
