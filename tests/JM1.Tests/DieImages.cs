using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SemiconductorVisionAlgorithm.SemiParams;

namespace JM1.Tests
{
    /// <summary>Grey pictures drawn by the tests: dies (rotated rectangles) and marks (discs) on a plain background.</summary>
    internal sealed class DieImages
    {
        public readonly int W, H;
        public readonly byte[] Pixels;

        public DieImages(int width, int height, byte background)
        {
            W = width; H = height;
            Pixels = new byte[width * height];
            Array.Fill(Pixels, background);
        }

        /// <summary>Paints the pixels inside a shape (tested on a 4×4 sub-pixel grid, so edges are anti-aliased).</summary>
        private DieImages Paint(double row, double col, double reach, Func<double, double, bool> inside, byte grey)
        {
            for (int r = Math.Max(0, (int)(row - reach) - 1); r <= Math.Min(H - 1, (int)(row + reach) + 1); r++)
                for (int c = Math.Max(0, (int)(col - reach) - 1); c <= Math.Min(W - 1, (int)(col + reach) + 1); c++)
                {
                    int n = 0;
                    for (int i = 0; i < 4; i++)
                        for (int j = 0; j < 4; j++)
                            if (inside(r - 0.375 + i * 0.25 - row, c - 0.375 + j * 0.25 - col)) n++;
                    if (n > 0) Pixels[r * W + c] = (byte)Math.Round((Pixels[r * W + c] * (16 - n) + grey * n) / 16.0);
                }
            return this;
        }

        /// <summary>A rectangle of height × width pixels centred at (row, col), turned counter-clockwise (as seen) by deg degrees.</summary>
        public DieImages Die(double row, double col, double height, double width, double deg, byte grey)
        {
            double a = deg * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            return Paint(row, col, Math.Sqrt(height * height + width * width) / 2, (dr, dc) =>
                Math.Abs(dr * cos + dc * sin) <= height / 2 && Math.Abs(-dr * sin + dc * cos) <= width / 2, grey);
        }

        /// <summary>An upright rectangle over rows r1..r2 and columns c1..c2 (ends included).</summary>
        public DieImages Rect(int r1, int c1, int r2, int c2, byte grey) => Die((r1 + r2) / 2.0, (c1 + c2) / 2.0, r2 - r1 + 1, c2 - c1 + 1, 0, grey);

        /// <summary>A disc of the given radius centred at (row, col).</summary>
        public DieImages Disc(double row, double col, double radius, byte grey)
            => Paint(row, col, radius, (dr, dc) => dr * dr + dc * dc <= radius * radius, grey);

        /// <summary>A disc without anti-aliasing: every pixel whose centre lies within radius of (row, col).</summary>
        public DieImages Spot(double row, double col, double radius, byte grey)
        {
            for (int r = 0; r < H; r++)
                for (int c = 0; c < W; c++)
                    if ((r - row) * (r - row) + (c - col) * (c - col) <= radius * radius) Pixels[r * W + c] = grey;
            return this;
        }

        /// <summary>A convex polygon given by its corners (rows, cols), in order.</summary>
        public DieImages Polygon(double[] rows, double[] cols, byte grey)
        {
            double r0 = rows.Average(), c0 = cols.Average(), reach = rows.Select((r, i) => Math.Sqrt((r - r0) * (r - r0) + (cols[i] - c0) * (cols[i] - c0))).Max();
            return Paint(r0, c0, reach, (dr, dc) =>
            {
                int sign = 0;
                for (int i = 0; i < rows.Length; i++)
                {
                    int j = (i + 1) % rows.Length;
                    double cross = (rows[j] - rows[i]) * (dc + c0 - cols[i]) - (cols[j] - cols[i]) * (dr + r0 - rows[i]);
                    int s = Math.Sign(cross);
                    if (s != 0 && sign != 0 && s != sign) return false;
                    if (s != 0) sign = s;
                }
                return true;
            }, grey);
        }

        /// <summary>The picture wrapped as the machine does: a Camera over a pinned buffer.</summary>
        public Camera Camera()
        {
            var h = GCHandle.Alloc(Pixels, GCHandleType.Pinned);
            try { return new Camera(W, H, "byte", h.AddrOfPinnedObject()); }
            finally { h.Free(); }
        }

        /// <summary>Real coordinates the sample calibration Cam1 gives for a pixel seen at ruler: X from the column, Y from the row, 0.005 mm per pixel about the centre of 1280×1024.</summary>
        public static (double x, double y) Real(Point ruler, double row, double col) => (ruler.X + (col - 640) * 0.005, ruler.Y + (row - 512) * 0.005);

        private static readonly System.Collections.Concurrent.ConcurrentBag<string> Folders = new System.Collections.Concurrent.ConcurrentBag<string>();

        static DieImages() => AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            // the library also writes "<folder>\template.bmp", a file beside the folder on Linux
            foreach (var dir in Folders)
                try
                {
                    Directory.Delete(dir, true);
                    foreach (var f in Directory.GetFiles(Path.GetTempPath(), Path.GetFileName(dir) + "*")) File.Delete(f);
                }
                catch (IOException) { }
        };

        /// <summary>A new empty template folder under the temp path, removed when the test run ends.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "jm1_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Folders.Add(dir);
            return dir;
        }
    }
}
