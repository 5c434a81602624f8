using System;
using System.Numerics;

namespace WoodenDollScrap.Geometry
{
    /// <summary>
    /// The face patch's texture: the head's own wood grain, carried on under the patch so it
    /// meets the head with no seam. The carved artwork that FaceLayout measures (1774x887 px) is
    /// missing art; its place is a blank placeholder, so nothing is drawn over the wood.
    /// </summary>
    public static class FaceTexture
    {
        public const int Width = 1024;

        /// <summary>The patch's height in texels at 1024 columns: 1024 * 1300 / 1774 ≈ 750.</summary>
        public const int Height = (int)(Width * FaceLayout.PatchImageHeight / FaceLayout.ImageWidth + 0.5f);

        /// <summary>Width x Height RGBA bytes over FaceUv's rectangle, first row at the bottom.</summary>
        public static byte[] GenerateRgba(byte[] wood, int woodSize)
        {
            var rgba = new byte[Width * Height * 4];
            for (int j = 0; j < Height; j++)
            {
                // Texel centres: v runs from BottomY to TopY, u from -HalfWidth to HalfWidth.
                float y = FaceLayout.BottomY + (FaceLayout.TopY - FaceLayout.BottomY) * (j + 0.5f) / Height;
                for (int i = 0; i < Width; i++)
                {
                    float x = -FaceLayout.HalfWidth + 2f * FaceLayout.HalfWidth * (i + 0.5f) / Width;
                    // The wood texel that the head's own UVs show at this point, wrapped as the
                    // repeating wood texture is.
                    Vector2 uv = FaceLayout.HeadWoodUv(FaceLayout.Surface(x, y, out _));
                    int wx = Wrap((int)MathF.Floor(uv.X * woodSize), woodSize);
                    int wy = Wrap((int)MathF.Floor(uv.Y * woodSize), woodSize);
                    Array.Copy(wood, (wy * woodSize + wx) * 4, rgba, (j * Width + i) * 4, 4);
                }
            }
            return rgba;
        }

        static int Wrap(int i, int n) { return ((i % n) + n) % n; }
    }
}
