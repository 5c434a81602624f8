using System;
using System.Collections.Generic;
using System.Numerics;

namespace WoodenDollScrap.Geometry
{
    /// <summary>
    /// A mesh being built: one position, normal and UV per vertex, and one triangle list per
    /// submesh in material order (0 wood, 1 steel, 2 boot, 3 face).
    /// </summary>
    public sealed class MeshData
    {
        public readonly List<Vector3> Positions = new List<Vector3>();
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<int>[] Triangles = { new List<int>(), new List<int>(), new List<int>(), new List<int>() };

        /// <summary>Adds one vertex and returns its index.</summary>
        public int AddVertex(Vector3 position, Vector3 normal, Vector2 uv)
        {
            Positions.Add(position);
            Normals.Add(normal);
            Uvs.Add(uv);
            return Positions.Count - 1;
        }

        /// <summary>
        /// Adds a triangle wound so that its front looks the way its vertex normals point.
        /// </summary>
        public void AddTriangleFacingNormals(int sub, int a, int b, int c)
        {
            // Unity draws the clockwise side as the front, so this cross product points out of
            // the front. Where it and the normals point apart, b and c are swapped.
            Vector3 front = Vector3.Cross(Positions[b] - Positions[a], Positions[c] - Positions[a]);
            if (Vector3.Dot(front, Normals[a] + Normals[b] + Normals[c]) < 0f)
            {
                int t = b;
                b = c;
                c = t;
            }
            Triangles[sub].Add(a);
            Triangles[sub].Add(b);
            Triangles[sub].Add(c);
        }

        /// <summary>A flat polygon fanned from its first corner, every vertex sharing one normal.</summary>
        public void AddFlatPolygon(int sub, Vector3[] corners, Func<Vector3, Vector2> uv, Vector3 normal)
        {
            Vector3 n = Vector3.Normalize(normal);
            int first = Positions.Count;
            foreach (Vector3 corner in corners)
                AddVertex(corner, n, uv(corner));
            for (int i = 1; i + 1 < corners.Length; i++)
                AddTriangleFacingNormals(sub, first, first + i, first + i + 1);
        }

        /// <summary>
        /// Revolves a profile of (distance along the axis, radius) points around the local Y
        /// axis, then moves it by xf. u runs once around (the seam's vertices are repeated) and
        /// v is the arc length along the profile over tile, the length of one texture repeat.
        /// </summary>
        public void Lathe(int sub, List<Vector2> profile, int seg, Matrix4x4 xf, float tile)
        {
            // Normals move by the inverse transpose, so they stay square to a scaled surface.
            Matrix4x4.Invert(xf, out Matrix4x4 inverse);
            Matrix4x4 normalXf = Matrix4x4.Transpose(inverse);
            int count = profile.Count;

            var arc = new float[count];
            for (int k = 1; k < count; k++)
                arc[k] = arc[k - 1] + Vector2.Distance(profile[k - 1], profile[k]);

            int first = Positions.Count;
            for (int i = 0; i <= seg; i++)
            {
                float theta = 2f * MathF.PI * i / seg;
                float cos = MathF.Cos(theta), sin = MathF.Sin(theta);
                for (int k = 0; k < count; k++)
                {
                    Vector2 p = profile[k];
                    // The tangent (da, dr) comes from the neighbouring points, one-sided at the
                    // ends. Turned a quarter, it gives a normal that points out of spheres, caps
                    // and torus tubes alike.
                    Vector2 t = profile[Math.Min(k + 1, count - 1)] - profile[Math.Max(k - 1, 0)];
                    Vector3 local = new Vector3(p.Y * cos, p.X, p.Y * sin);
                    Vector3 normal = new Vector3(t.X * cos, -t.Y, t.X * sin);
                    AddVertex(Vector3.Transform(local, xf),
                              Vector3.Normalize(Vector3.TransformNormal(normal, normalXf)),
                              new Vector2(i / (float)seg, arc[k] / tile));
                }
            }

            // Neighbouring rings are joined by quads: a and b on ring i, c and d beside them on
            // ring i + 1.
            for (int i = 0; i < seg; i++)
                for (int k = 0; k + 1 < count; k++)
                {
                    int a = first + i * count + k, b = a + 1, c = a + count, d = c + 1;
                    AddTriangleFacingNormals(sub, a, b, d);
                    AddTriangleFacingNormals(sub, a, d, c);
                }
        }

        public void Bounds(out Vector3 min, out Vector3 max)
        {
            min = new Vector3(float.MaxValue);
            max = new Vector3(float.MinValue);
            foreach (Vector3 p in Positions)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
            }
        }

        public void Translate(Vector3 offset)
        {
            for (int i = 0; i < Positions.Count; i++)
                Positions[i] += offset;
        }

        public void Scale(float factor)
        {
            for (int i = 0; i < Positions.Count; i++)
                Positions[i] *= factor;
        }

        /// <summary>
        /// The lowest Y once the mesh is turned by Euler degrees in Unity's order: Z, then X,
        /// then Y.
        /// </summary>
        public float LowestPointAfterRotation(Vector3 eulerDegrees)
        {
            Vector3 r = eulerDegrees * (MathF.PI / 180f);
            Quaternion q = Quaternion.CreateFromYawPitchRoll(r.Y, r.X, r.Z);
            float lowest = float.MaxValue;
            foreach (Vector3 p in Positions)
                lowest = MathF.Min(lowest, Vector3.Transform(p, q).Y);
            return lowest;
        }
    }
}
