// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MvkDotNet.Region.Params;

namespace MvkDotNet.Common.Params
{
    /// <summary>8 位灰度图像（MvpCompose3 生成三通道），带定义域；滤波在整幅图像上计算，结果保留原定义域</summary>
    public class MvpImage : IDisposable
    {
        internal int Width;
        internal int Height;
        /// <summary>各通道像素，行优先；缓冲区固定（pinned），MvpGetImagePointer1 可直接返回其地址</summary>
        internal byte[][] Channels = Array.Empty<byte[]>();
        /// <summary>定义域；null 表示整幅图像</summary>
        internal MvpRegions Domain;

        private static byte[] Buffer(int n) => GC.AllocateArray<byte>(n, pinned: true);
        private static byte Clip(double v) => (byte)Math.Max(0, Math.Min(255, Math.Round(v)));

        /// <summary>同尺寸、同定义域的新图像，逐像素由 f(通道, 下标) 计算</summary>
        private MvpImage Map(Func<int, int, double> f, int channels = 0)
        {
            var img = new MvpImage { Width = Width, Height = Height, Domain = Domain, Channels = new byte[channels > 0 ? channels : Channels.Length][] };
            for (int c = 0; c < img.Channels.Length; c++)
            {
                img.Channels[c] = Buffer(Width * Height);
                for (int i = 0; i < Width * Height; i++) img.Channels[c][i] = Clip(f(c, i));
            }
            return img;
        }

        private byte At(int c, int r, int col) => Channels[c][Math.Max(0, Math.Min(Height - 1, r)) * Width + Math.Max(0, Math.Min(Width - 1, col))];

        /// <summary>定义域（裁到图像内）的游程</summary>
        internal List<Run> DomainRuns() => (Domain ?? new MvpRegions(0, 0, Height - 1, Width - 1)).Union().Where(r => r.Row >= 0 && r.Row < Height && r.ColEnd >= 0 && r.ColBegin < Width)
            .Select(r => new Run(r.Row, Math.Max(0, r.ColBegin), Math.Min(Width - 1, r.ColEnd))).ToList();

        private IEnumerable<byte> DomainValues() => DomainRuns().SelectMany(r => Enumerable.Range(r.ColBegin, r.ColEnd - r.ColBegin + 1).Select(c => Channels[0][r.Row * Width + c]));

        public void Dispose() { }

        public MvpImage Clone() => Map((c, i) => Channels[c][i]);
        public MvpImage MvpCopyImage() => Clone();

        /// <summary>从调用者的缓冲区复制 8 位灰度像素</summary>
        public void MvpGenImage1(MvpImgDataType type, int width, int height, IntPtr ptr)
        {
            Width = width; Height = height; Domain = null;
            Channels = new[] { Buffer(width * height) };
            Marshal.Copy(ptr, Channels[0], 0, width * height);
        }

        /// <summary>全 0 图像</summary>
        public void MvpGenImageConst(MvpImgDataType type, int width, int height)
        {
            Width = width; Height = height; Domain = null;
            Channels = new[] { Buffer(width * height) };
        }

        /// <summary>第一通道像素的地址（本对象持有的固定缓冲区）</summary>
        public IntPtr MvpGetImagePointer1(ref MvpImgDataType type, out int height, out int width)
        {
            type = MvpImgDataType.Byte; height = Height; width = Width;
            return Marshal.UnsafeAddrOfPinnedArrayElement(Channels[0], 0);
        }

        public void MvpGetImageSize(out int width, out int height) { width = Width; height = Height; }

        /// <summary>(row, col) 处各通道灰度</summary>
        public int[] MvpGetGrayVal(int row, int col) => Channels.Select(ch => (int)ch[row * Width + col]).ToArray();

        /// <summary>定义域内灰度均值与标准差</summary>
        public double MvpIntensity(out double deviation)
        {
            var v = DomainValues().Select(b => (double)b).ToArray();
            double mean = v.Length > 0 ? v.Average() : 0;
            deviation = v.Length > 0 ? Math.Sqrt(v.Sum(x => (x - mean) * (x - mean)) / v.Length) : 0;
            return mean;
        }

        /// <summary>共享像素，定义域换为给定区域（多个区域取并）</summary>
        public MvpImage MvpReduceDomain(MvpRegions region)
        {
            var d = new MvpRegions();
            d.Add(region.Union());
            return new MvpImage { Width = Width, Height = Height, Channels = Channels, Domain = d };
        }

        /// <summary>裁成定义域的外接矩形</summary>
        public MvpImage MvpCropDomain()
        {
            var runs = DomainRuns();
            if (runs.Count == 0) throw new InvalidOperationException("定义域为空");
            int r0 = runs.Min(r => r.Row), r1 = runs.Max(r => r.Row), c0 = runs.Min(r => r.ColBegin), c1 = runs.Max(r => r.ColEnd);
            var img = new MvpImage { Width = c1 - c0 + 1, Height = r1 - r0 + 1, Channels = new byte[Channels.Length][] };
            for (int c = 0; c < Channels.Length; c++)
            {
                img.Channels[c] = Buffer(img.Width * img.Height);
                for (int r = 0; r < img.Height; r++) Array.Copy(Channels[c], (r + r0) * Width + c0, img.Channels[c], r * img.Width, img.Width);
            }
            return img;
        }

        /// <summary>边界复制用的下标表：t[i + pad] = clamp(i, 0, n - 1)</summary>
        private static int[] Clamped(int n, int pad) => Enumerable.Range(-pad, n + 2 * pad).Select(i => Math.Max(0, Math.Min(n - 1, i))).ToArray();

        /// <summary>可分离高斯滤波，边界复制</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
        public MvpImage MvpGaussImage(int kernelWidth, int kernelHeight, double sigmaX, double sigmaY)
        {
            double[] Kernel(int n, double s)
            {
                var k = Enumerable.Range(-(n / 2), n).Select(i => Math.Exp(-i * i / (2 * s * s))).ToArray();
                double sum = k.Sum();
                return k.Select(x => x / sum).ToArray();
            }
            double[] kx = Kernel(kernelWidth, sigmaX), ky = Kernel(kernelHeight, sigmaY);
            int w = Width, h = Height;
            int[] cx = Clamped(w, kx.Length), cy = Clamped(h, ky.Length);
            var img = Clone();
            var tmp = new double[w * h];
            for (int c = 0; c < Channels.Length; c++)
            {
                byte[] src = Channels[c], dst = img.Channels[c];
                for (int r = 0; r < h; r++)
                    for (int x = 0; x < w; x++)
                    {
                        double v = 0;
                        for (int k = 0; k < kx.Length; k++) v += kx[k] * src[r * w + cx[x + k - kx.Length / 2 + kx.Length]];
                        tmp[r * w + x] = v;
                    }
                for (int r = 0; r < h; r++)
                    for (int x = 0; x < w; x++)
                    {
                        double v = 0;
                        for (int k = 0; k < ky.Length; k++) v += ky[k] * tmp[cy[r + k - ky.Length / 2 + ky.Length] * w + x];
                        dst[r * w + x] = (byte)Math.Min(255, (int)(v + 0.5));
                    }
            }
            return img;
        }

        /// <summary>圆形邻域中值滤波（逐行滑动直方图），边界复制</summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
        public MvpImage MvpMedianImage(EMvpMaskShape shape, int radius, int margin)
        {
            var hw = Enumerable.Range(-radius, 2 * radius + 1).Select(d => (int)Math.Sqrt(radius * radius - d * d)).ToArray();
            int half = hw.Sum(x => 2 * x + 1) / 2, w = Width, h = Height, p = radius + 1;
            int[] cx = Clamped(w, p), cy = Clamped(h, p);
            var img = Clone();
            var hist = new int[256];
            for (int c = 0; c < Channels.Length; c++)
            {
                byte[] src = Channels[c], dst = img.Channels[c];
                for (int r = 0; r < h; r++)
                {
                    Array.Clear(hist);
                    for (int d = -radius; d <= radius; d++)
                        for (int x = -hw[d + radius]; x <= hw[d + radius]; x++) hist[src[cy[r + d + p] * w + cx[x + p]]]++;
                    int med = 0, below = 0;
                    for (int x = 0; x < w; x++)
                    {
                        if (x > 0)
                            for (int d = -radius; d <= radius; d++)
                            {
                                int row = cy[r + d + p] * w, vOut = src[row + cx[x - 1 - hw[d + radius] + p]], vIn = src[row + cx[x + hw[d + radius] + p]];
                                hist[vOut]--; hist[vIn]++;
                                below += (vIn < med ? 1 : 0) - (vOut < med ? 1 : 0);
                            }
                        while (below > half) below -= hist[--med];
                        while (below + hist[med] <= half) below += hist[med++];
                        dst[r * w + x] = (byte)med;
                    }
                }
            }
            return img;
        }

        /// <summary>Roberts 边缘：两条对角差分绝对值中的较小者（Min）</summary>
        public MvpImage MvpRoberts(MvpEdgeType type) => Map((c, i) =>
        {
            int r = i / Width, col = i % Width;
            return Math.Min(Math.Abs(At(c, r, col) - At(c, r + 1, col + 1)), Math.Abs(At(c, r, col + 1) - At(c, r + 1, col)));
        });

        /// <summary>(g1 + g2) * mult + add，裁到 0..255</summary>
        public MvpImage MvpAddImage(MvpImage other, double mult, double add) => Map((c, i) => (Channels[c][i] + other.Channels[c][i]) * mult + add);

        /// <summary>(g1 - g2) * mult + add，裁到 0..255</summary>
        public MvpImage MvpSubImage(MvpImage other, double mult, double add) => Map((c, i) => (Channels[c][i] - other.Channels[c][i]) * mult + add);

        /// <summary>双线性缩放到 width × height，定义域为整幅图像</summary>
        public MvpImage MvpZoomImageSize(int width, int height, EMvpInterType interpolation)
        {
            var img = new MvpImage { Width = width, Height = height, Channels = Channels };
            double sx = (double)Width / width, sy = (double)Height / height;
            return img.Map((c, i) =>
            {
                double y = Math.Max(0, (i / width + 0.5) * sy - 0.5), x = Math.Max(0, (i % width + 0.5) * sx - 0.5);
                int y0 = (int)y, x0 = (int)x;
                double fy = y - y0, fx = x - x0;
                return (At(c, y0, x0) * (1 - fx) + At(c, y0, x0 + 1) * fx) * (1 - fy) + (At(c, y0 + 1, x0) * (1 - fx) + At(c, y0 + 1, x0 + 1) * fx) * fy;
            });
        }

        /// <summary>三幅单通道图像合成三通道图像（R、G、B）</summary>
        public MvpImage MvpCompose3(MvpImage channel2, MvpImage channel3)
        {
            var src = new[] { this, channel2, channel3 };
            return Map((c, i) => src[c].Channels[0][i], 3);
        }

        /// <summary>把区域（Fill 整个区域，Margin 只画边界）涂成 gray（每通道一个值，不足时用最后一个）</summary>
        public MvpImage MvpPaintRegion(MvpRegions region, int[] gray, ERegionFillType fill = ERegionFillType.Fill)
        {
            var img = Clone();
            foreach (var item in region.Items)
                foreach (var run in fill == ERegionFillType.Margin ? MvpRegions.Border(item) : item)
                    if (run.Row >= 0 && run.Row < Height)
                        for (int col = Math.Max(0, run.ColBegin); col <= Math.Min(Width - 1, run.ColEnd); col++)
                            for (int c = 0; c < img.Channels.Length; c++) img.Channels[c][run.Row * Width + col] = Clip(gray[Math.Min(c, gray.Length - 1)]);
            return img;
        }

        /// <summary>定义域内灰度在 [min, max] 的像素组成一个区域</summary>
        public MvpRegions MvpThreshold(double minGray, double maxGray) => Select(g => g >= minGray && g <= maxGray);

        private MvpRegions Select(Func<byte, bool> keep)
        {
            var runs = new List<Run>();
            foreach (var run in DomainRuns())
                for (int c = run.ColBegin; c <= run.ColEnd; c++)
                    if (keep(Channels[0][run.Row * Width + c]))
                    {
                        if (runs.Count > 0 && runs[^1].Row == run.Row && runs[^1].ColEnd == c - 1) runs[^1] = new Run(run.Row, runs[^1].ColBegin, c);
                        else runs.Add(new Run(run.Row, c, c));
                    }
            var res = new MvpRegions();
            res.Add(runs);
            return res;
        }

        /// <summary>自动阈值（Otsu：类间方差最大；Isodata：迭代取两类均值的中点）；Light 取灰度 &gt; 阈值，Dark 取 ≤ 阈值</summary>
        public MvpRegions MvpBinaryThreshold(ESeparatemethodType method, ESeparateLighType light, out int threshold)
        {
            var hist = new double[256];
            foreach (var g in DomainValues()) hist[g]++;
            double Mean(int a, int b) { double n = 0, s = 0; for (int g = a; g <= b; g++) { n += hist[g]; s += g * hist[g]; } return n > 0 ? s / n : a; }
            double total = hist.Sum();
            int t = 0;
            if (method == ESeparatemethodType.EM_OTSU)
            {
                double best = -1, n0 = 0, s0 = 0, sAll = Enumerable.Range(0, 256).Sum(g => g * hist[g]);
                for (int g = 0; g < 255; g++)
                {
                    n0 += hist[g]; s0 += g * hist[g];
                    if (n0 == 0 || n0 == total) continue;
                    double m0 = s0 / n0, m1 = (sAll - s0) / (total - n0), v = n0 * (total - n0) * (m0 - m1) * (m0 - m1);
                    if (v > best) { best = v; t = g; }
                }
            }
            else
            {
                t = (int)Mean(0, 255);
                for (int k = 0; k < 256; k++)
                {
                    int next = (int)((Mean(0, t) + Mean(t + 1, 255)) / 2);
                    if (next == t) break;
                    t = next;
                }
            }
            threshold = t;
            return light == ESeparateLighType.Light ? Select(g => g > t) : Select(g => g <= t);
        }

        /// <summary>写 BMP：单通道为带灰度调色板的 8 位图，三通道为 24 位图；目录不存在时创建</summary>
        public void MvpWriteImage(string path)
        {
            string dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            bool color = Channels.Length >= 3;
            int bpp = color ? 24 : 8, stride = (Width * bpp / 8 + 3) & ~3, palette = color ? 0 : 1024, offset = 54 + palette;
            using var w = new BinaryWriter(File.Create(path));
            w.Write((byte)'B'); w.Write((byte)'M'); w.Write(offset + stride * Height); w.Write(0); w.Write(offset);
            w.Write(40); w.Write(Width); w.Write(Height); w.Write((short)1); w.Write((short)bpp); w.Write(0); w.Write(stride * Height);
            w.Write(2835); w.Write(2835); w.Write(color ? 0 : 256); w.Write(0);
            if (!color) for (int g = 0; g < 256; g++) w.Write(g * 0x010101);
            var line = new byte[stride];
            for (int r = Height - 1; r >= 0; r--)
            {
                for (int c = 0; c < Width; c++)
                    if (color) { line[3 * c] = Channels[2][r * Width + c]; line[3 * c + 1] = Channels[1][r * Width + c]; line[3 * c + 2] = Channels[0][r * Width + c]; }
                    else line[c] = Channels[0][r * Width + c];
                w.Write(line);
            }
        }
    }
}
