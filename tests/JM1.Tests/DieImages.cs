/*
 * Paints 8-bit grey test images into a row-major byte array and hands the buffer to the library as
 * a Camera. Shapes blend over what is already there, so a later shape sits on top of an earlier
 * one, and drawing methods return this so calls chain. The static side maps pixels to Cam1 real
 * coordinates and gives out folders under one temp root per run, deleted at process exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SemiconductorVisionAlgorithm.SemiParams;

namespace JM1.Tests
{
    /// <summary>测试画的灰度图：纯色背景上的芯片（旋转矩形）和 Mark（圆盘），再像机台那样包成 Camera。</summary>
    internal sealed class DieImages
    {
        public readonly int W, H;
        public readonly byte[] Pixels;

        public DieImages(int width, int height, byte background)
        {
            W = width; H = height;
            // Pixel (r, c) lives at index r * W + c.
            Pixels = new byte[width * height];
            Array.Fill(Pixels, background);
        }

        /// <summary>填充形状内的像素（按 4×4 子像素判断，边缘抗锯齿）。</summary>
        private DieImages Paint(double row, double col, double reach, Func<double, double, bool> inside, byte grey)
        {
            // Scans a square of half-size reach plus one pixel around the centre, clipped to the
            // image. Each pixel is sampled at 16 points offset −0.375 to 0.375 from its centre,
            // and inside gets offsets from the shape centre.
            for (int r = Math.Max(0, (int)(row - reach) - 1); r <= Math.Min(H - 1, (int)(row + reach) + 1); r++)
                for (int c = Math.Max(0, (int)(col - reach) - 1); c <= Math.Min(W - 1, (int)(col + reach) + 1); c++)
                {
                    int n = 0;
                    for (int i = 0; i < 4; i++)
                        for (int j = 0; j < 4; j++)
                            if (inside(r - 0.375 + i * 0.25 - row, c - 0.375 + j * 0.25 - col)) n++;
                    // n of 16 samples inside blends grey in by n / 16: over 20, grey 200 with n =
                    // 8 gives (160 + 1600) / 16 = 110. n = 0 leaves the pixel untouched.
                    if (n > 0) Pixels[r * W + c] = (byte)Math.Round((Pixels[r * W + c] * (16 - n) + grey * n) / 16.0);
                }
            return this;
        }

        /// <summary>以 (row, col) 为中心、高 × 宽像素的矩形，图中逆时针转 deg 度。</summary>
        public DieImages Die(double row, double col, double height, double width, double deg, byte grey)
        {
            // The test turns each offset into the die's own axes and checks it against half the
            // height and width. Reach is half the diagonal, 50 for 60 × 80, so the rotated die
            // fits the scan square.
            double a = deg * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            return Paint(row, col, Math.Sqrt(height * height + width * width) / 2, (dr, dc) =>
                Math.Abs(dr * cos + dc * sin) <= height / 2 && Math.Abs(-dr * sin + dc * cos) <= width / 2, grey);
        }

        /// <summary>行 r1..r2、列 c1..c2（含端点）的正矩形。</summary>
        public DieImages Rect(int r1, int c1, int r2, int c2, byte grey) => Die((r1 + r2) / 2.0, (c1 + c2) / 2.0, r2 - r1 + 1, c2 - c1 + 1, 0, grey);

        /// <summary>以 (row, col) 为圆心的圆盘。</summary>
        public DieImages Disc(double row, double col, double radius, byte grey)
            => Paint(row, col, radius, (dr, dc) => dr * dr + dc * dc <= radius * radius, grey);

        /// <summary>不抗锯齿的圆盘：像素中心到 (row, col) 不超过半径的像素。</summary>
        public DieImages Spot(double row, double col, double radius, byte grey)
        {
            // Scans the whole image and sets grey outright, with no blending, on each pixel whose
            // centre lies within the radius.
            for (int r = 0; r < H; r++)
                for (int c = 0; c < W; c++)
                    if ((r - row) * (r - row) + (c - col) * (c - col) <= radius * radius) Pixels[r * W + c] = grey;
            return this;
        }

        /// <summary>按顺序给出顶点（行、列）的凸多边形。</summary>
        public DieImages Polygon(double[] rows, double[] cols, byte grey)
        {
            // The vertex average as centre and the farthest vertex as reach keep the polygon
            // inside the scan square.
            double r0 = rows.Average(), c0 = cols.Average(), reach = rows.Select((r, i) => Math.Sqrt((r - r0) * (r - r0) + (cols[i] - c0) * (cols[i] - c0))).Max();
            return Paint(r0, c0, reach, (dr, dc) =>
            {
                int sign = 0;
                for (int i = 0; i < rows.Length; i++)
                {
                    int j = (i + 1) % rows.Length;
                    // Offsets are turned back into absolute positions. A point is inside when no
                    // two nonzero edge cross products differ in sign, so either winding works and
                    // points on an edge line count.
                    double cross = (rows[j] - rows[i]) * (dc + c0 - cols[i]) - (cols[j] - cols[i]) * (dr + r0 - rows[i]);
                    int s = Math.Sign(cross);
                    if (s != 0 && sign != 0 && s != sign) return false;
                    if (s != 0) sign = s;
                }
                return true;
            }, grey);
        }

        /// <summary>像机台那样把图包成 Camera（固定的缓冲区）。</summary>
        public Camera Camera()
        {
            // Pinned so the array address stays fixed while the Camera constructor receives it;
            // the handle is freed as soon as the constructor returns.
            var h = GCHandle.Alloc(Pixels, GCHandleType.Pinned);
            try { return new Camera(W, H, "byte", h.AddrOfPinnedObject()); }
            finally { h.Free(); }
        }

        /// <summary>样例标定 Cam1 下在标尺位置 ruler 看到的像素的真实坐标：X 来自列，Y 来自行，围绕 1280×1024 的中心每像素 0.005 毫米。</summary>
        public static (double x, double y) Real(Point ruler, double row, double col) => (ruler.X + (col - 640) * 0.005, ruler.Y + (row - 512) * 0.005);

        // 本次运行的根目录：测试文件夹都建在里面，库写在文件夹旁的 "<文件夹>\template.bmp" 等文件也就在里面，测试结束时一并删除
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "jm1_" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Runs once, on first use of the type, and hooks deletion of the whole root to process
        /// exit; an IOException there is ignored.
        /// </summary>
        static DieImages() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); }
            catch (IOException) { }
        };

        /// <summary>临时目录下新的空模板文件夹，测试结束时删除。</summary>
        public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, Guid.NewGuid().ToString("N"))).FullName;
    }
}
