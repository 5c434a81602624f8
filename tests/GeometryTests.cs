/*
 * Checks the doll geometry and textures against properties that must hold, not against fixed
 * meshes. Each built part must be centred, with unit normals, triangles wound toward their
 * normals, and only the expected submeshes filled. The head must follow FaceLayout's wood unwrap,
 * and FaceLayout's mappings are pinned by worked values. The generated wood and face textures are
 * checked for size, alpha, seeding and seamless tiling, and the face texture must reproduce the
 * wood under it texel for texel. Tolerance lets xUnit compare System.Numerics vectors within a
 * distance.
 */
using System;
using System.Linq;
using System.Numerics;
using WoodenDollScrap.Geometry;
using Xunit;

namespace WoodenDollScrap.Tests
{
    public class GeometryTests
    {
        // ------------------------------------------------------------ geometry

        [Theory]
        [InlineData(DollPart.Head, new[] { 0, 1, 3 })]
        [InlineData(DollPart.Arm, new[] { 0, 1 })]
        [InlineData(DollPart.Leg, new[] { 0, 1, 2 })]
        [InlineData(DollPart.Torso, new[] { 0, 1 })]
        [InlineData(DollPart.Rod, new[] { 0, 1 })]
        public void Build_CentresThePartWithUnitNormalsAndTrianglesFacingThem(DollPart part, int[] submeshes)
        {
            // Centred means the box's corners cancel, so min + max is near zero. The overload
            // without out gives the same positions. The InlineData lists which of the four
            // submeshes hold triangles: a head, for example, fills 0, 1 and 3 and leaves 2 empty.
            MeshData m = DollGeometry.Build(part, out Vector3 centre);

            m.Bounds(out Vector3 min, out Vector3 max);
            Assert.True((min + max).Length() < 1e-5f);
            Assert.Equal(DollGeometry.Build(part).Positions, m.Positions);
            Assert.Equal(m.Positions.Count, m.Normals.Count);
            Assert.Equal(m.Positions.Count, m.Uvs.Count);
            Assert.All(m.Normals, n => Assert.InRange(n.Length(), 0.999f, 1.001f));
            Assert.Equal(submeshes, Enumerable.Range(0, 4).Where(s => m.Triangles[s].Count > 0));
            foreach (var tris in m.Triangles)
                for (int t = 0; t < tris.Count; t += 3)
                {
                    Vector3 a = m.Positions[tris[t]], b = m.Positions[tris[t + 1]], c = m.Positions[tris[t + 2]];
                    Vector3 normals = m.Normals[tris[t]] + m.Normals[tris[t + 1]] + m.Normals[tris[t + 2]];
                    // By the right-hand rule the cross product of the two edges points out of the
                    // triangle's front. A non-negative dot with the summed vertex normals means
                    // the winding agrees with the normals.
                    Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), normals) >= 0f);
                }
        }

        [Fact]
        public void Build_HeadCarriesTheFacePatchNoseAndWoodUnwrap()
        {
            MeshData m = DollGeometry.Build(DollPart.Head, out Vector3 centre);

            // The head ellipsoid (built first, around the origin) tops out at its Y radius.
            Assert.Equal(FaceLayout.HeadRadii.Y + centre.Y, m.Positions.Max(p => p.Y), 4);
            // Its own UVs are FaceLayout's unwrap, which the nose and the face texture take too.
            for (int i = 0; i < 49 * 25; i += 7)
            {
                // The first 49 × 25 vertices are taken as the ellipsoid's and sampled every
                // seventh. Only those within 0.17 of the centre height and away from where u wraps
                // between 1 and 0 are compared.
                Vector2 expected = FaceLayout.HeadWoodUv(m.Positions[i] - centre);
                if (MathF.Abs(m.Positions[i].Y - centre.Y) < 0.17f && expected.X > 0.01f && expected.X < 0.99f)
                    Assert.True(Vector2.Distance(expected, m.Uvs[i]) < 0.006f, $"vertex {i}: {m.Uvs[i]} vs {expected}");
            }
            // The face patch: on the front, its UVs inside the patch's rectangle.
            Assert.All(m.Triangles[3], i =>
            {
                Assert.True(m.Normals[i].Z > 0f);
                Assert.InRange(m.Uvs[i].X, 0f, 1f);
                Assert.InRange(m.Uvs[i].Y, 0f, 1f);
            });
            // The nose, built last, is wood.
            Assert.Equal(m.Positions.Count - 1, m.Triangles[0].Max());
        }

        [Fact]
        public void Build_RodBulbIsAClosedLatheOnItsAxis()
        {
            MeshData bulb = DollGeometry.BuildRodBulb();
            bulb.Bounds(out Vector3 min, out Vector3 max);
            // The bulb is about 0.088 across in X and Z and 0.124 tall, each corner within 0.004
            // by distance. Its 29 × 29 vertices include a column at u = 1, which closes the
            // lathe's wrap.
            Assert.Equal(new Vector3(-0.044f, -0.062f, -0.044f), min, new Tolerance(0.004f));
            Assert.Equal(new Vector3(0.044f, 0.062f, 0.044f), max, new Tolerance(0.004f));
            Assert.Equal(29 * 29, bulb.Positions.Count);
            Assert.Equal(1f, bulb.Uvs.Max(uv => uv.X));
        }

        [Fact]
        public void LowestPointAfterRotation_TurnsInUnityOrder()
        {
            var m = new MeshData();
            m.AddVertex(new Vector3(1f, 0f, 0f), Vector3.UnitY, Vector2.Zero);
            m.AddVertex(new Vector3(0f, 0f, 1f), Vector3.UnitY, Vector2.Zero);

            // Identity leaves both points at y = 0. A −90° turn about Z takes (1, 0, 0) to (0, −1,
            // 0), so the lowest point is −1.
            Assert.Equal(0f, m.LowestPointAfterRotation(Vector3.Zero), 5);
            Assert.Equal(-1f, m.LowestPointAfterRotation(new Vector3(0f, 0f, -90f)), 5);
            // Z first leaves (0, 0, 1) as it is; X then turns it down. X first would leave it level.
            Assert.Equal(-1f, m.LowestPointAfterRotation(new Vector3(90f, 0f, 90f)), 5);
        }

        [Fact]
        public void FaceLayout_MapsTheWorkedExamples()
        {
            // Each line pins one mapping to a known value. The image point (887, 380) lands on the
            // head's centre line. The corners (−0.18, BottomY) and (0.18, TopY) map to UV (0, 0)
            // and (1, 1). A point straight ahead on the head gets u 0.25. Depth is 1 at the patch
            // centre and negative at x 0.2.
            Assert.Equal(new Vector2(0f, 0.033f), FaceLayout.ImageToHead(887f, 380f), new Tolerance(0.0005f));
            Assert.Equal(-0.154f, FaceLayout.BottomY, 3);
            Assert.Equal(Vector2.Zero, FaceLayout.FaceUv(-0.18f, FaceLayout.BottomY), new Tolerance(1e-5f));
            Assert.Equal(Vector2.One, FaceLayout.FaceUv(0.18f, FaceLayout.TopY), new Tolerance(1e-5f));
            Assert.Equal(0.25f, FaceLayout.HeadWoodUv(new Vector3(0f, 0f, 0.168f)).X, 5);
            Assert.Equal(0.942f, FaceLayout.HeadWoodUv(new Vector3(0f, 0.18f, 0f)).Y, 3);
            Assert.Equal(0.00336f, FaceLayout.Surface(0.3f, 0f, out _).Z, 5);
            Assert.Equal(1f, FaceLayout.Depth(0f, 0f));
            Assert.True(FaceLayout.Depth(0.2f, 0f) < 0f);
        }

        // ------------------------------------------------------------ textures

        [Fact]
        public void WoodTexture_IsOpaqueSeededAndSeamless()
        {
            const int size = 128;
            // One seed must give the same bytes twice, and a neighbouring seed different ones.
            // Every fourth byte, the alpha, must be 255.
            byte[] wood = WoodTexture.GenerateRgba(size, 1337);

            Assert.Equal(size * size * 4, wood.Length);
            Assert.Equal(wood, WoodTexture.GenerateRgba(size, 1337));
            Assert.NotEqual(wood, WoodTexture.GenerateRgba(size, 1338));
            Assert.All(Enumerable.Range(0, size * size), i => Assert.Equal(255, wood[i * 4 + 3]));

            // Across each edge the texels step no more, on average, than they do inside.
            int Step(int x0, int y0, int x1, int y1) => Math.Abs(wood[(y0 * size + x0) * 4] - wood[(y1 * size + x1) * 4]);
            double inside = Enumerable.Range(0, size).Average(i => Step(0, i, 1, i) + Step(i, 0, i, 1));
            double seam = Enumerable.Range(0, size).Average(i => Step(size - 1, i, 0, i) + Step(i, size - 1, i, 0));
            Assert.InRange(seam, 0, inside * 1.5 + 1);
        }

        [Fact]
        public void FaceTexture_CarriesOnTheHeadsWood()
        {
            const int woodSize = 64;
            byte[] wood = WoodTexture.GenerateRgba(woodSize, 7);
            byte[] face = FaceTexture.GenerateRgba(wood, woodSize);

            Assert.Equal(750, FaceTexture.Height);
            Assert.Equal(1024 * 750 * 4, face.Length);
            // Each sampled texel, corners included, is followed from its centre in patch
            // coordinates through Surface and HeadWoodUv to a wood texel. The face bytes there
            // must match that texel exactly.
            foreach ((int i, int j) in new[] { (0, 0), (512, 375), (1023, 749), (100, 600) })
            {
                float x = -FaceLayout.HalfWidth + FaceLayout.PatchWidth * (i + 0.5f) / 1024f;
                float y = FaceLayout.BottomY + (FaceLayout.TopY - FaceLayout.BottomY) * (j + 0.5f) / 750f;
                Vector2 uv = FaceLayout.HeadWoodUv(FaceLayout.Surface(x, y, out _));
                // The double modulo wraps negative indices: uv.X = −0.01 at size 64 gives
                // floor(−0.64) = −1, then −1 % 64 = −1, and −1 + 64 = 63.
                int wx = ((int)MathF.Floor(uv.X * woodSize) % woodSize + woodSize) % woodSize;
                int wy = ((int)MathF.Floor(uv.Y * woodSize) % woodSize + woodSize) % woodSize;
                Assert.Equal(wood.Skip((wy * woodSize + wx) * 4).Take(4), face.Skip((j * 1024 + i) * 4).Take(4));
            }
        }
    }

    /// <summary>Compares System.Numerics vectors component by component.</summary>
    internal sealed class Tolerance : System.Collections.Generic.IEqualityComparer<Vector3>, System.Collections.Generic.IEqualityComparer<Vector2>
    {
        readonly float eps;
        public Tolerance(float eps) { this.eps = eps; }
        public bool Equals(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= eps;
        public bool Equals(Vector2 a, Vector2 b) => Vector2.Distance(a, b) <= eps;
        /// <summary>
        /// A constant hash puts every vector in one bucket, so anything that hashes falls back to
        /// Equals. A distance test is not transitive, so no hash could agree with it.
        /// </summary>
        public int GetHashCode(Vector3 v) => 0;
        public int GetHashCode(Vector2 v) => 0;
    }
}
