using System;
using System.Runtime.InteropServices;
using SemiconductorVisionAlgorithm.SemiParams;

namespace JM1.Tests
{
    /// <summary>测试用 8 位灰度图：画矩形、圆盘，再像机器软件那样包成 Camera</summary>
    internal class AoiImages
    {
        public readonly int Width, Height;
        public readonly byte[] Pixels;

        public AoiImages(int width, int height, byte background)
        {
            Width = width; Height = height;
            Pixels = new byte[width * height];
            Array.Fill(Pixels, background);
        }

        /// <summary>行 r1..r2、列 c1..c2（含端点）</summary>
        public AoiImages Rect(int r1, int c1, int r2, int c2, byte gray)
        {
            for (int r = r1; r <= r2; r++) for (int c = c1; c <= c2; c++) Pixels[r * Width + c] = gray;
            return this;
        }

        public AoiImages Disc(double row, double col, double radius, byte gray)
        {
            for (int r = 0; r < Height; r++)
                for (int c = 0; c < Width; c++)
                    if ((r - row) * (r - row) + (c - col) * (c - col) <= radius * radius) Pixels[r * Width + c] = gray;
            return this;
        }

        public Camera ToCamera()
        {
            var handle = GCHandle.Alloc(Pixels, GCHandleType.Pinned);
            try { return new Camera(Width, Height, "byte", handle.AddrOfPinnedObject()); }
            finally { handle.Free(); }
        }

        /// <summary>标定 Cam1（0.005 mm/像素，1280×1024，0°）下像素 (行, 列) 的真实坐标</summary>
        public static Point Real(Point ruler, double row, double col) => new Point(ruler.X + (col - 640) * 0.005, ruler.Y + (row - 512) * 0.005);

        public static string TempPath(string name) => System.IO.Path.Combine(System.IO.Path.GetTempPath(), "jm1-aoi-" + Guid.NewGuid().ToString("N"), name);
    }
}
