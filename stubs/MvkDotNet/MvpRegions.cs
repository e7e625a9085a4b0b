// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using System.Linq;
using MvkDotNet.Common.Params;
using MvkDotNet.MvpContour.Params;

namespace MvkDotNet.Region.Params
{
    public enum ERegionFillType { Fill, FILL = Fill, Margin }
    public enum ERegionType { Area, AREA = Area, MVP_REGION_AREA = Area, Circularity, CIRCULARITY = Circularity, RADIUS }
    public enum ERegionShapeType { MVP_REGION_SHAPE_RECTANGLE1, Rectangle2, RIST_CONVEX }
    public enum ERegionSelectShapeType { MVP_REGION_SELECTSHAPESTD_MAX_AREA, SELECT_SHAPE_STD_MAX_AREA = MVP_REGION_SELECTSHAPESTD_MAX_AREA, ESST_MAX_CIRCULARITY, OUTER_CIRCLE }
    public enum ESeparateLighType { Dark, DARK = Dark, ESL_DARK = Dark, Light, LIGHT = Light, ESL_LIGHT = Light, SEPARATE_LIGH_LIGHT = Light }
    public enum ESeparatemethodType { Isodata, ISODATA = Isodata, EM_OTSU, SEPARATE_OTSU = EM_OTSU }

    /// <summary>一行中的一段连续像素 [ColBegin, ColEnd]</summary>
    internal struct Run
    {
        public int Row;
        public int ColBegin;
        public int ColEnd;
        public Run(int row, int colBegin, int colEnd) { Row = row; ColBegin = colBegin; ColEnd = colEnd; }
    }

    /// <summary>区域元组：每个区域是按行、列排序的游程表。坐标：行 = y，列 = x；几何量按像素中心计算</summary>
    public class MvpRegions : IDisposable
    {
        public int nRegions;
        internal List<List<Run>> Items = new List<List<Run>>();

        public MvpRegions() { }

        /// <summary>轴平行矩形（含端点）</summary>
        public MvpRegions(double row1, double col1, double row2, double col2)
        {
            var runs = new List<Run>();
            int c1 = (int)Math.Round(Math.Min(col1, col2)), c2 = (int)Math.Round(Math.Max(col1, col2));
            for (int r = (int)Math.Round(Math.Min(row1, row2)); r <= (int)Math.Round(Math.Max(row1, row2)); r++) runs.Add(new Run(r, c1, c2));
            Add(runs);
        }

        /// <summary>旋转矩形：中心、长轴与列轴的夹角 phi（弧度，逆时针）、两个半边长</summary>
        public MvpRegions(double row, double col, double phi, double length1, double length2) => MvpGenRectangle2(row, col, phi, length1, length2);

        /// <summary>圆：像素中心到圆心距离 ≤ 半径</summary>
        public MvpRegions(double row, double col, double radius)
        {
            var runs = new List<Run>();
            for (int r = (int)Math.Ceiling(row - radius); r <= (int)Math.Floor(row + radius); r++)
            {
                double hw = Math.Sqrt(Math.Max(0, radius * radius - (r - row) * (r - row)));
                int c1 = (int)Math.Ceiling(col - hw - 1e-9), c2 = (int)Math.Floor(col + hw + 1e-9);
                if (c1 <= c2) runs.Add(new Run(r, c1, c2));
            }
            Add(runs);
        }

        internal void Add(List<Run> runs)
        {
            Items.Add(runs);
            nRegions = Items.Count;
        }

        private static MvpRegions Of(IEnumerable<List<Run>> items)
        {
            var res = new MvpRegions();
            foreach (var i in items) res.Add(i);
            return res;
        }

        public void Dispose() { }

        // ---------- 游程运算 ----------

        /// <summary>排序并合并重叠或相邻的游程</summary>
        internal static List<Run> Norm(IEnumerable<Run> runs)
        {
            var res = new List<Run>();
            foreach (var r in runs.OrderBy(r => r.Row).ThenBy(r => r.ColBegin))
            {
                if (res.Count > 0 && res[^1].Row == r.Row && r.ColBegin <= res[^1].ColEnd + 1)
                    res[^1] = new Run(r.Row, res[^1].ColBegin, Math.Max(res[^1].ColEnd, r.ColEnd));
                else res.Add(r);
            }
            return res;
        }

        /// <summary>全部区域的并</summary>
        internal List<Run> Union() => Norm(Items.SelectMany(i => i));

        /// <summary>游程表光栅化到外接框（四周各扩 pad 像素）的掩膜</summary>
        private static (bool[] Mask, int R0, int C0, int H, int W) ToMask(List<Run> runs, int pad)
        {
            int r0 = runs.Min(r => r.Row) - pad, c0 = runs.Min(r => r.ColBegin) - pad;
            int h = runs.Max(r => r.Row) + pad - r0 + 1, w = runs.Max(r => r.ColEnd) + pad - c0 + 1;
            var m = new bool[h * w];
            foreach (var r in runs) for (int c = r.ColBegin; c <= r.ColEnd; c++) m[(r.Row - r0) * w + c - c0] = true;
            return (m, r0, c0, h, w);
        }

        private static List<Run> FromMask(bool[] m, int r0, int c0, int h, int w, bool value = true)
        {
            var runs = new List<Run>();
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                    if (m[r * w + c] == value)
                    {
                        int s = c;
                        while (c + 1 < w && m[r * w + c + 1] == value) c++;
                        runs.Add(new Run(r + r0, s + c0, c + c0));
                    }
            return runs;
        }

        /// <summary>a 中属于（keepIn）或不属于 b 的像素</summary>
        private static List<Run> Combine(List<Run> a, List<Run> b, bool keepIn)
        {
            if (a.Count == 0) return a;
            var (m, r0, c0, h, w) = ToMask(a, 0);
            var mb = new bool[h * w];
            foreach (var r in b)
                if (r.Row >= r0 && r.Row < r0 + h)
                    for (int c = Math.Max(r.ColBegin, c0); c <= Math.Min(r.ColEnd, c0 + w - 1); c++) mb[(r.Row - r0) * w + c - c0] = true;
            for (int i = 0; i < m.Length; i++) m[i] &= mb[i] == keepIn;
            return FromMask(m, r0, c0, h, w);
        }

        /// <summary>连通分量（eight：8 邻接，否则 4 邻接），按首像素的行、列顺序</summary>
        private static List<List<Run>> Components(List<Run> runs, bool eight)
        {
            var parent = Enumerable.Range(0, runs.Count).ToArray();
            int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
            int k = eight ? 1 : 0, prevStart = 0, rowStart = 0;
            for (int i = 0; i < runs.Count; i++)
            {
                if (i > 0 && runs[i].Row != runs[i - 1].Row) { prevStart = runs[i - 1].Row == runs[i].Row - 1 ? rowStart : i; rowStart = i; }
                for (int j = prevStart; j < rowStart; j++)
                    if (runs[j].ColBegin <= runs[i].ColEnd + k && runs[i].ColBegin <= runs[j].ColEnd + k) parent[Find(i)] = Find(j);
            }
            return Enumerable.Range(0, runs.Count).GroupBy(Find).Select(g => g.Select(i => runs[i]).ToList()).ToList();
        }

        /// <summary>用半径 radius 的圆盘膨胀</summary>
        private static List<Run> Dilate(List<Run> runs, double radius)
        {
            int n = (int)Math.Floor(radius);
            var res = new List<Run>();
            for (int dr = -n; dr <= n; dr++)
            {
                int hw = (int)Math.Floor(Math.Sqrt(radius * radius - dr * dr) + 1e-9);
                res.AddRange(runs.Select(r => new Run(r.Row + dr, r.ColBegin - hw, r.ColEnd + hw)));
            }
            return Norm(res);
        }

        /// <summary>用半径 radius 的圆盘腐蚀：去掉与补集膨胀结果相交的像素</summary>
        private static List<Run> Erode(List<Run> runs, double radius)
        {
            if (runs.Count == 0) return runs;
            var (m, r0, c0, h, w) = ToMask(runs, (int)radius + 1);
            return Combine(runs, Dilate(FromMask(m, r0, c0, h, w, false), radius), false);
        }

        /// <summary>洞（不与外界 4 邻接连通的背景分量）</summary>
        private static IEnumerable<List<Run>> Holes(List<Run> runs)
        {
            if (runs.Count == 0) return Enumerable.Empty<List<Run>>();
            var (m, r0, c0, h, w) = ToMask(runs, 1);
            return Components(FromMask(m, r0, c0, h, w, false), false).Where(g => !g.Any(r => r.Row == r0 || r.Row == r0 + h - 1 || r.ColBegin == c0 || r.ColEnd == c0 + w - 1));
        }

        /// <summary>区域边界：有 4 邻接背景的像素</summary>
        internal static List<Run> Border(List<Run> runs) => runs.Count == 0 ? runs : Combine(runs, Erode(runs, 1), false);

        /// <summary>凸包顶点（逆时针，点为像素中心 (行, 列)）</summary>
        internal static List<(double R, double C)> Hull(List<Run> runs)
        {
            var pts = runs.SelectMany(r => new[] { (R: (double)r.Row, C: (double)r.ColBegin), (R: (double)r.Row, C: (double)r.ColEnd) }).Distinct().OrderBy(p => p.R).ThenBy(p => p.C).ToList();
            if (pts.Count < 3) return pts;
            double Cross((double R, double C) o, (double R, double C) a, (double R, double C) b) => (a.R - o.R) * (b.C - o.C) - (a.C - o.C) * (b.R - o.R);
            var hull = new List<(double R, double C)>();
            for (int pass = 0; pass < 2; pass++)
            {
                int start = hull.Count;
                foreach (var p in pass == 0 ? pts : Enumerable.Reverse(pts))
                {
                    while (hull.Count >= start + 2 && Cross(hull[^2], hull[^1], p) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                hull.RemoveAt(hull.Count - 1);
            }
            return hull;
        }

        /// <summary>多边形区域：扫描线（奇偶规则）取像素中心在内的像素，再并上多边形各边经过的像素；fill 时首尾相连（闭合）</summary>
        internal static List<Run> Polygon(double[] rows, double[] cols, bool fill)
        {
            var runs = new List<Run>();
            int n = rows.Length;
            for (int i = 0; i + 1 < n || (fill && i < n); i++)
            {
                int j = (i + 1) % n;
                int steps = (int)Math.Ceiling(Math.Max(Math.Abs(rows[j] - rows[i]), Math.Abs(cols[j] - cols[i])));
                for (int s = 0; s <= steps; s++)
                {
                    double t = steps == 0 ? 0 : (double)s / steps;
                    int c = (int)Math.Round(cols[i] + t * (cols[j] - cols[i]));
                    runs.Add(new Run((int)Math.Round(rows[i] + t * (rows[j] - rows[i])), c, c));
                }
            }
            if (n == 1) runs.Add(new Run((int)Math.Round(rows[0]), (int)Math.Round(cols[0]), (int)Math.Round(cols[0])));
            if (fill && n >= 3)
                for (int r = (int)Math.Ceiling(rows.Min()); r <= (int)Math.Floor(rows.Max()); r++)
                {
                    var xs = new List<double>();
                    for (int i = 0; i < n; i++)
                    {
                        int j = (i + 1) % n;
                        if ((rows[i] <= r && r < rows[j]) || (rows[j] <= r && r < rows[i]))
                            xs.Add(cols[i] + (r - rows[i]) / (rows[j] - rows[i]) * (cols[j] - cols[i]));
                    }
                    xs.Sort();
                    for (int k = 0; k + 1 < xs.Count; k += 2)
                    {
                        int c1 = (int)Math.Ceiling(xs[k] - 1e-9), c2 = (int)Math.Floor(xs[k + 1] + 1e-9);
                        if (c1 <= c2) runs.Add(new Run(r, c1, c2));
                    }
                }
            return Norm(runs);
        }

        /// <summary>旋转矩形的 5 个角点（左上、右上、右下、左下、左上；phi = 0 时）</summary>
        internal static (double[] Rows, double[] Cols) Corners(double row, double col, double phi, double l1, double l2)
        {
            double lr = -Math.Sin(phi), lc = Math.Cos(phi), wr = -Math.Cos(phi), wc = -Math.Sin(phi);
            int[] a = { -1, 1, 1, -1, -1 }, b = { 1, 1, -1, -1, 1 };
            return (a.Select((_, i) => row + a[i] * l1 * lr + b[i] * l2 * wr).ToArray(), a.Select((_, i) => col + a[i] * l1 * lc + b[i] * l2 * wc).ToArray());
        }

        private static (double Row, double Col, double Radius) Circle(List<Run> runs)
        {
            var pts = Hull(runs);
            if (pts.Count == 0) return (0, 0, 0);
            (double R, double C, double Rad) c = (pts[0].R, pts[0].C, 0);
            bool In((double R, double C) p) => Math.Sqrt((p.R - c.R) * (p.R - c.R) + (p.C - c.C) * (p.C - c.C)) <= c.Rad + 1e-9;
            (double, double, double) Two((double R, double C) p, (double R, double C) q) => ((p.R + q.R) / 2, (p.C + q.C) / 2, Math.Sqrt((p.R - q.R) * (p.R - q.R) + (p.C - q.C) * (p.C - q.C)) / 2);
            (double, double, double) Three((double R, double C) p, (double R, double C) q, (double R, double C) s)
            {
                double d = 2 * (p.R * (q.C - s.C) + q.R * (s.C - p.C) + s.R * (p.C - q.C));
                if (Math.Abs(d) < 1e-12) return new[] { Two(p, q), Two(p, s), Two(q, s) }.OrderByDescending(t => t.Item3).First();
                double p2 = p.R * p.R + p.C * p.C, q2 = q.R * q.R + q.C * q.C, s2 = s.R * s.R + s.C * s.C;
                double cr = (p2 * (q.C - s.C) + q2 * (s.C - p.C) + s2 * (p.C - q.C)) / d, cc = (p2 * (s.R - q.R) + q2 * (p.R - s.R) + s2 * (q.R - p.R)) / d;
                return (cr, cc, Math.Sqrt((p.R - cr) * (p.R - cr) + (p.C - cc) * (p.C - cc)));
            }
            for (int i = 1; i < pts.Count; i++)
                if (!In(pts[i]))
                {
                    c = (pts[i].R, pts[i].C, 0);
                    for (int j = 0; j < i; j++)
                        if (!In(pts[j]))
                        {
                            c = Two(pts[i], pts[j]);
                            for (int k = 0; k < j; k++) if (!In(pts[k])) c = Three(pts[i], pts[j], pts[k]);
                        }
                }
            return c;
        }

        /// <summary>最小外接旋转矩形：依次以凸包各边为方向，取面积最小者；length1 ≥ length2，phi ∈ (-π/2, π/2]</summary>
        private static (double Row, double Col, double Phi, double L1, double L2) Rect2(List<Run> runs)
        {
            var h = Hull(runs);
            if (h.Count == 0) return (0, 0, 0, 0, 0);
            var best = (Row: h[0].R, Col: h[0].C, Phi: 0.0, L1: 0.0, L2: 0.0);
            double bestArea = double.MaxValue;
            for (int i = 0; i < Math.Max(1, h.Count); i++)
            {
                var q = h[(i + 1) % h.Count];
                double dr = q.R - h[i].R, dc = q.C - h[i].C, len = Math.Sqrt(dr * dr + dc * dc);
                if (len == 0) { dr = 0; dc = 1; len = 1; }
                dr /= len; dc /= len;
                double a0 = h.Min(p => p.R * dr + p.C * dc), a1 = h.Max(p => p.R * dr + p.C * dc), b0 = h.Min(p => -p.R * dc + p.C * dr), b1 = h.Max(p => -p.R * dc + p.C * dr);
                if ((a1 - a0) * (b1 - b0) >= bestArea - 1e-9) continue;
                bestArea = (a1 - a0) * (b1 - b0);
                double ma = (a0 + a1) / 2, mb = (b0 + b1) / 2;
                double phi = Math.Atan2(-dr, dc), l1 = (a1 - a0) / 2, l2 = (b1 - b0) / 2;
                if (l2 > l1) { (l1, l2) = (l2, l1); phi += Math.PI / 2; }
                while (phi > Math.PI / 2 + 1e-9) phi -= Math.PI;
                while (phi <= -Math.PI / 2 + 1e-9) phi += Math.PI;
                best = (ma * dr - mb * dc, ma * dc + mb * dr, phi, l1, l2);
            }
            return best;
        }

        private static double Feature(List<Run> runs, ERegionType type)
        {
            double area = runs.Sum(r => r.ColEnd - r.ColBegin + 1.0);
            if (type == ERegionType.Area || area == 0) return area;
            if (type == ERegionType.RADIUS) return Circle(runs).Radius;
            // 圆度 = 面积 / (π · 中心到最远像素距离²)，不超过 1
            double cr = runs.Sum(r => r.Row * (r.ColEnd - r.ColBegin + 1.0)) / area, cc = runs.Sum(r => (r.ColBegin + r.ColEnd) / 2.0 * (r.ColEnd - r.ColBegin + 1)) / area;
            double max = runs.Max(r => Math.Max(Math.Pow(r.Row - cr, 2) + Math.Pow(r.ColBegin - cc, 2), Math.Pow(r.Row - cr, 2) + Math.Pow(r.ColEnd - cc, 2)));
            return max == 0 ? 1 : Math.Min(1, area / (Math.PI * max));
        }

        // ---------- 公开成员 ----------

        /// <summary>点是否在第一个区域内：1 在内，0 不在</summary>
        public int MvpTestRegionPoint(int row, int col)
        {
            if (Items.Count == 0) return 0;
            foreach (var run in Items[0])
                if (run.Row == row && run.ColBegin <= col && col <= run.ColEnd) return 1;
            return 0;
        }

        public MvpRegions Clone() => Of(Items.Select(i => i.ToList()));

        /// <summary>各区域面积；row、col 返回各区域重心</summary>
        public double[] MvpAreaCenter(ref double[] row, ref double[] col)
        {
            var area = Items.Select(i => Feature(i, ERegionType.Area)).ToArray();
            row = Items.Select((i, k) => area[k] == 0 ? 0 : i.Sum(r => r.Row * (r.ColEnd - r.ColBegin + 1.0)) / area[k]).ToArray();
            col = Items.Select((i, k) => area[k] == 0 ? 0 : i.Sum(r => (r.ColBegin + r.ColEnd) / 2.0 * (r.ColEnd - r.ColBegin + 1)) / area[k]).ToArray();
            return area;
        }

        /// <summary>圆盘闭运算（先膨胀后腐蚀），逐区域</summary>
        public MvpRegions MvpClosingCircle(double radius) => Of(Items.Select(i => Erode(Dilate(i, radius), radius)));

        /// <summary>圆盘开运算（先腐蚀后膨胀），逐区域</summary>
        public MvpRegions MvpOpeningCircle(double radius) => Of(Items.Select(i => Dilate(Erode(i, radius), radius)));

        /// <summary>用 width × height 矩形膨胀，逐区域</summary>
        public MvpRegions MvpDilationRectangle1(int width, int height) => Of(Items.Select(i =>
            Norm(Enumerable.Range(-(height - 1) / 2, Math.Max(1, height)).SelectMany(dr => i.Select(r => new Run(r.Row + dr, r.ColBegin - (width - 1) / 2, r.ColEnd + width / 2))))));

        public MvpRegions MvpConcatRegion(MvpRegions other) => Of(Items.Concat(other.Items));

        /// <summary>各区域的 8 邻接连通分量</summary>
        public MvpRegions MvpConnection() => Of(Items.SelectMany(i => Components(i, true)));

        public int MvpCountRegion() => Items.Count;

        /// <summary>每个区域减去 other 中全部区域的并</summary>
        public MvpRegions MvpDifference(MvpRegions other) { var b = other.Union(); return Of(Items.Select(i => Combine(i, b, false))); }

        /// <summary>每个区域与 other 中全部区域的并求交</summary>
        public MvpRegions MvpIntersection(MvpRegions other) { var b = other.Union(); return Of(Items.Select(i => Combine(i, b, true))); }

        /// <summary>全部区域合并成一个</summary>
        public MvpRegions MvpUnion1() => Of(new[] { Union() });

        /// <summary>每个区域并上 other 中全部区域</summary>
        public MvpRegions MvpUnion2(MvpRegions other)
        {
            var b = other.Union();
            return Items.Count == 0 ? Of(new[] { b }) : Of(Items.Select(i => Norm(i.Concat(b))));
        }

        /// <summary>填满所有洞</summary>
        public MvpRegions MvpFillUp() => Of(Items.Select(i => Norm(i.Concat(Holes(i).SelectMany(h => h)))));

        /// <summary>只填特征值在 [min, max] 内的洞</summary>
        public MvpRegions MvpFillUpShape(ERegionType type, double min, double max) =>
            Of(Items.Select(i => Norm(i.Concat(Holes(i).Where(h => Feature(h, type) >= min && Feature(h, type) <= max).SelectMany(h => h)))));

        /// <summary>
        /// 每个区域每个连通分量的外边界，首尾相同：BORDER 沿像素边界（点为像素角，即中心 ±0.5），
        /// 其他（Filled）经过边界像素中心（Moore 邻域跟踪）
        /// </summary>
        public MvpContours MvpGenContourRegionXld(EContoursModelType mode)
        {
            var res = new MvpContours();
            foreach (var comp in Items.SelectMany(i => Components(i, true)))
            {
                var (m, r0, c0, h, w) = ToMask(comp, 1);
                int start = Array.IndexOf(m, true);
                var path = new List<(double R, double C)>();
                if (mode == EContoursModelType.BORDER)
                {
                    // 沿像素边走，区域始终在右手边；前方左侧像素属于区域则左转（8 邻接），前方右侧属于区域则直行，否则右转
                    int[] dr = { 0, 1, 0, -1 }, dc = { 1, 0, -1, 0 }, pr = { -1, 0, 0, -1 }, pc = { 0, 0, -1, -1 };
                    int vr = start / w, vc = start % w, k = 0;
                    bool In(int q, int r, int c) => m[(r + pr[q]) * w + c + pc[q]];
                    do
                    {
                        path.Add((vr + r0 - 0.5, vc + c0 - 0.5));
                        vr += dr[k]; vc += dc[k];
                        k = In(k, vr, vc) ? (k + 3) % 4 : In((k + 1) % 4, vr, vc) ? k : (k + 1) % 4;
                    } while (vr != start / w || vc != start % w || k != 0);
                }
                else
                {
                    int[] dr = { 0, -1, -1, -1, 0, 1, 1, 1 }, dc = { 1, 1, 0, -1, -1, -1, 0, 1 };
                    int cur = start, dir = 7;
                    var idx = new List<int> { start };
                    for (int guard = 0; guard < 4 * m.Length; guard++)
                    {
                        int k = (dir % 2 == 0 ? dir + 7 : dir + 6) % 8, step = 0;
                        while (step < 8 && !m[cur + dr[k] * w + dc[k]]) { k = (k + 1) % 8; step++; }
                        if (step == 8) break;
                        dir = k; cur += dr[k] * w + dc[k];
                        if (idx.Count >= 2 && idx[^1] == start && cur == idx[1]) break;
                        idx.Add(cur);
                    }
                    path.AddRange(idx.Select(p => ((double)(p / w + r0), (double)(p % w + c0))));
                }
                if (path.Count > 1 && path[^1] != path[0]) path.Add(path[0]);
                res.Add(path.Select(p => p.R).ToArray(), path.Select(p => p.C).ToArray());
            }
            return res;
        }

        /// <summary>生成一个旋转矩形区域（替换原有区域）</summary>
        public void MvpGenRectangle2(double row, double col, double phi, double length1, double length2) => MvpGenRectangle2(new[] { row }, new[] { col }, new[] { phi }, new[] { length1 }, new[] { length2 });

        /// <summary>生成多个旋转矩形区域（替换原有区域）</summary>
        public void MvpGenRectangle2(double[] row, double[] col, double[] phi, double[] length1, double[] length2)
        {
            Items.Clear();
            for (int i = 0; i < row.Length; i++)
            {
                var (r, c) = Corners(row[i], col[i], phi[i], length1[i], length2[i]);
                Add(Polygon(r, c, true));
            }
            nRegions = Items.Count;
        }

        public MvpImage MvpPaintRegion(MvpImage image, int[] gray, ERegionFillType fill) => image.MvpPaintRegion(this, gray, fill);

        /// <summary>各区域的特征：面积、圆度或外接圆半径</summary>
        public double[] MvpRegionFeatures(ERegionType type) => Items.Select(i => Feature(i, type)).ToArray();

        /// <summary>第 index 个区域（从 1 起）</summary>
        public MvpRegions MvpSelectRegion(int index) => Of(new[] { Items[index - 1] });

        /// <summary>选出特征在 [min, max] 内的区域</summary>
        public MvpRegions MvpSelectShape(ERegionType feature, int operation, double min, double max) => MvpSelectShape(new[] { feature }, operation, new[] { min }, new[] { max });

        /// <summary>多特征筛选：operation 0 为“且”（全部满足），其他为“或”</summary>
        public MvpRegions MvpSelectShape(ERegionType[] features, int operation, double[] min, double[] max) => Of(Items.Where(i =>
        {
            var ok = features.Select((f, k) => Feature(i, f) is var v && v >= min[k] && v <= max[k]);
            return operation == 0 ? ok.All(b => b) : ok.Any(b => b);
        }));

        /// <summary>面积最大 / 圆度最大的区域；OUTER_CIRCLE：面积不少于外接圆面积 percent% 的区域</summary>
        public MvpRegions MvpSelectShapeStd(ERegionSelectShapeType type, double percent)
        {
            if (Items.Count == 0) return new MvpRegions();
            if (type == ERegionSelectShapeType.OUTER_CIRCLE)
                return Of(Items.Where(i => Feature(i, ERegionType.Area) >= percent / 100 * Math.PI * Math.Pow(Circle(i).Radius + 0.5, 2)));
            var f = type == ERegionSelectShapeType.ESST_MAX_CIRCULARITY ? ERegionType.Circularity : ERegionType.Area;
            return Of(new[] { Items.OrderByDescending(i => Feature(i, f)).First() });
        }

        /// <summary>变换为外接矩形、最小外接旋转矩形或凸包</summary>
        public MvpRegions MvpShapeTrans(ERegionShapeType type) => Of(Items.Select(i =>
        {
            if (i.Count == 0) return i;
            if (type == ERegionShapeType.MVP_REGION_SHAPE_RECTANGLE1)
                return Enumerable.Range(i.Min(r => r.Row), i.Max(r => r.Row) - i.Min(r => r.Row) + 1).Select(r => new Run(r, i.Min(x => x.ColBegin), i.Max(x => x.ColEnd))).ToList();
            if (type == ERegionShapeType.Rectangle2)
            {
                var (row, col, phi, l1, l2) = Rect2(i);
                var (rs, cs) = Corners(row, col, phi, l1, l2);
                return Polygon(rs, cs, true);
            }
            var h = Hull(i);
            return Polygon(h.Select(p => p.R).Append(h[0].R).ToArray(), h.Select(p => p.C).Append(h[0].C).ToArray(), true);
        }));

        /// <summary>各区域的最小外接圆</summary>
        public void MvpSmallestCircle(out double[] row, out double[] col, out double[] radius)
        {
            var c = Items.Select(Circle).ToArray();
            row = c.Select(x => x.Row).ToArray(); col = c.Select(x => x.Col).ToArray(); radius = c.Select(x => x.Radius).ToArray();
        }

        /// <summary>各区域的轴平行外接矩形（含端点）</summary>
        public void MvpSmallestRectangle1(out int[] row1, out int[] col1, out int[] row2, out int[] col2)
        {
            var items = Items.Where(i => i.Count > 0).ToList();
            row1 = items.Select(i => i.Min(r => r.Row)).ToArray(); col1 = items.Select(i => i.Min(r => r.ColBegin)).ToArray();
            row2 = items.Select(i => i.Max(r => r.Row)).ToArray(); col2 = items.Select(i => i.Max(r => r.ColEnd)).ToArray();
        }

        /// <summary>各区域的最小外接旋转矩形</summary>
        public void MvpSmallestRectangle2(out double[] row, out double[] col, out double[] phi, out double[] length1, out double[] length2)
        {
            var r = Items.Select(Rect2).ToArray();
            row = r.Select(x => x.Row).ToArray(); col = r.Select(x => x.Col).ToArray(); phi = r.Select(x => x.Phi).ToArray();
            length1 = r.Select(x => x.L1).ToArray(); length2 = r.Select(x => x.L2).ToArray();
        }

        /// <summary>把全部区域画成白色（255）写成 8 位 BMP，图像大小取区域右下角；目录不存在时创建</summary>
        public void MvpWriteRegion(string path)
        {
            var all = Union().Where(r => r.Row >= 0 && r.ColEnd >= 0).ToList();
            var img = new MvpImage();
            img.MvpGenImageConst(MvpImgDataType.Byte, all.Count == 0 ? 1 : all.Max(r => r.ColEnd) + 1, all.Count == 0 ? 1 : all.Max(r => r.Row) + 1);
            img.MvpPaintRegion(this, new[] { 255 }).MvpWriteImage(path);
        }
    }
}
