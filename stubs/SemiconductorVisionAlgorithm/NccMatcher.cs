// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：模板匹配的内部实现（归一化灰度相关 + 图像金字塔）。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SemiconductorVisionAlgorithm.SemiParams;

namespace SemiconductorVisionAlgorithm.SemiWaferRecip
{
    /// <summary>浮点灰度图（行优先）</summary>
    internal sealed class GrayF
    {
        public int W, H;
        public float[] P;
        public GrayF(int w, int h) { W = w; H = h; P = new float[w * h]; }

        /// <summary>2×2 均值缩小一半</summary>
        public GrayF Half()
        {
            var g = new GrayF(Math.Max(1, W / 2), Math.Max(1, H / 2));
            for (int r = 0; r < g.H; r++)
                for (int c = 0; c < g.W; c++)
                {
                    int r0 = Math.Min(2 * r, H - 1), r1 = Math.Min(2 * r + 1, H - 1), c0 = Math.Min(2 * c, W - 1), c1 = Math.Min(2 * c + 1, W - 1);
                    g.P[r * g.W + c] = (P[r0 * W + c0] + P[r0 * W + c1] + P[r1 * W + c0] + P[r1 * W + c1]) * 0.25f;
                }
            return g;
        }

        /// <summary>双线性取值；越界返回 NaN</summary>
        public float At(double r, double c)
        {
            if (r < -0.5 || c < -0.5 || r > H - 0.5 || c > W - 0.5) return float.NaN;
            r = Math.Clamp(r, 0, H - 1); c = Math.Clamp(c, 0, W - 1);
            int r0 = Math.Min((int)r, H - 2 < 0 ? 0 : H - 2), c0 = Math.Min((int)c, W - 2 < 0 ? 0 : W - 2);
            int r1 = Math.Min(r0 + 1, H - 1), c1 = Math.Min(c0 + 1, W - 1);
            double fr = r - r0, fc = c - c0;
            return (float)((P[r0 * W + c0] * (1 - fc) + P[r0 * W + c1] * fc) * (1 - fr) + (P[r1 * W + c0] * (1 - fc) + P[r1 * W + c1] * fc) * fr);
        }
    }

    /// <summary>模板文件夹中的配方：model.ini（文本键值）+ model.pgm（模板图像，P5 格式）</summary>
    internal static class RecipeFile
    {
        public const string Ini = "model.ini", Image = "model.pgm", Caliper = "caliper.ini";

        public static Dictionary<string, string> Read(string path)
        {
            var d = new Dictionary<string, string>();
            if (!File.Exists(path)) return d;
            foreach (var line in File.ReadAllLines(path))
            {
                int i = line.IndexOf('=');
                if (i > 0 && !line.StartsWith(";")) d[line.Substring(0, i).Trim()] = line.Substring(i + 1).Trim();
            }
            return d;
        }

        /// <summary>更新（或新建）键值文件中的若干键</summary>
        public static void Update(string path, IEnumerable<KeyValuePair<string, string>> values)
        {
            var d = Read(path);
            foreach (var kv in values) d[kv.Key] = kv.Value;
            File.WriteAllLines(path, d.Select(kv => kv.Key + "=" + kv.Value));
        }

        public static string F(double v) => v.ToString("R", CultureInfo.InvariantCulture);
        public static double D(Dictionary<string, string> d, string key, double def) => d.TryGetValue(key, out var s) ? double.Parse(s, CultureInfo.InvariantCulture) : def;
        public static string Rect(Rectangle1 r) => string.Join(",", new[] { r.Start_X, r.Start_Y, r.End_X, r.End_Y }.Select(F));

        public static List<Rectangle1> Rects(Dictionary<string, string> d, string key)
        {
            var list = new List<Rectangle1>();
            if (!d.TryGetValue(key, out var s) || s.Length == 0) return list;
            foreach (var part in s.Split(';'))
            {
                var v = part.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                list.Add(new Rectangle1(v[0], v[1], v[2], v[3]));
            }
            return list;
        }

        public static void WritePgm(string path, int w, int h, byte[] data)
        {
            using var fs = File.Create(path);
            var head = System.Text.Encoding.ASCII.GetBytes($"P5\n{w} {h}\n255\n");
            fs.Write(head, 0, head.Length);
            fs.Write(data, 0, w * h);
        }

        public static byte[] ReadPgm(string path, out int w, out int h)
        {
            var all = File.ReadAllBytes(path);
            int pos = 0;
            string Token()
            {
                while (char.IsWhiteSpace((char)all[pos])) pos++;
                int s = pos;
                while (!char.IsWhiteSpace((char)all[pos])) pos++;
                return System.Text.Encoding.ASCII.GetString(all, s, pos - s);
            }
            if (Token() != "P5") throw new InvalidDataException("模板图像不是 P5 格式：" + path);
            w = int.Parse(Token()); h = int.Parse(Token()); Token();
            pos++;
            var data = new byte[w * h];
            Array.Copy(all, pos, data, 0, data.Length);
            return data;
        }
    }

    /// <summary>一个匹配结果：参考点所在的行、列，角度（弧度），分数</summary>
    internal struct MatchHit
    {
        public double Row, Col, Angle, Score;
    }

    /// <summary>载入的模板：模板图像、有效像素、参考点、角度范围与匹配参数</summary>
    internal sealed class NccModel
    {
        public GrayF Image;        // 从模板区域外接矩形裁下的图像
        public bool[] Valid;       // 参与相关的像素（在模板区域内、且不在掩膜内）
        public double Row0, Col0;  // 裁剪图左上角在原图中的位置
        public double RefRow, RefCol; // 参考点（原图坐标）
        public double AngleStart, AngleExtent; // 弧度
        public bool IgnorePolarity;
        public int NumLevels;
        public double MinScore = 0.5;
        public int NumMatches = 1;
        public Rectangle1 SearchRoi;
        public List<Rectangle1> Regions;

        public static NccModel Load(string dir)
        {
            string ini = Path.Combine(dir, RecipeFile.Ini), img = Path.Combine(dir, RecipeFile.Image);
            if (!File.Exists(ini) || !File.Exists(img)) throw new FileNotFoundException("模板文件夹中没有模板：" + dir);
            var d = RecipeFile.Read(ini);
            var data = RecipeFile.ReadPgm(img, out int w, out int h);
            var m = new NccModel
            {
                Image = new GrayF(w, h),
                Row0 = RecipeFile.D(d, "CutRow", 0),
                Col0 = RecipeFile.D(d, "CutCol", 0),
                RefRow = RecipeFile.D(d, "RefRow", (h - 1) / 2.0),
                RefCol = RecipeFile.D(d, "RefCol", (w - 1) / 2.0),
                AngleStart = RecipeFile.D(d, "AngleStart", 0) * Math.PI / 180,
                AngleExtent = Math.Max(0, RecipeFile.D(d, "AngleExtent", 0)) * Math.PI / 180,
                IgnorePolarity = d.TryGetValue("Metric", out var metric) && metric != "use_polarity",
                NumLevels = (int)RecipeFile.D(d, "NumLevels", 0),
                MinScore = RecipeFile.D(d, "MinScore", 0.5),
                NumMatches = (int)RecipeFile.D(d, "NumMatches", 1),
                Regions = RecipeFile.Rects(d, "ModelRoi"),
            };
            var roi = RecipeFile.Rects(d, "SearchRoi");
            m.SearchRoi = roi.Count > 0 ? roi[0] : new Rectangle1();
            for (int i = 0; i < data.Length; i++) m.Image.P[i] = data[i];
            var masks = RecipeFile.Rects(d, "Mask");
            m.Valid = new bool[w * h];
            for (int r = 0; r < h; r++)
                for (int c = 0; c < w; c++)
                {
                    double R = r + m.Row0, C = c + m.Col0;
                    bool Inside(Rectangle1 q) => R >= q.Start_X && R <= q.End_X && C >= q.Start_Y && C <= q.End_Y;
                    m.Valid[r * w + c] = (m.Regions.Count == 0 || m.Regions.Any(Inside)) && !masks.Any(Inside);
                }
            return m;
        }
    }

    /// <summary>归一化灰度相关匹配：先在金字塔顶层全图、全角度搜索，再逐层在邻域内细化位置和角度</summary>
    internal sealed class NccMatcher
    {
        /// <summary>某层某角度下旋转后的模板：相对参考点的像素偏移与去均值后的模板灰度</summary>
        private sealed class Rotated
        {
            public int[] Dr, Dc, Off;
            public float[] T;
            public double Norm;
            public int MinR, MaxR, MinC, MaxC;
        }

        private readonly NccModel _model;
        private readonly List<GrayF> _img = new List<GrayF>();
        private readonly List<GrayF> _tpl = new List<GrayF>();
        private readonly List<float[]> _valid = new List<float[]>();
        private readonly System.Collections.Concurrent.ConcurrentDictionary<(int, int), Lazy<Rotated>> _cache = new System.Collections.Concurrent.ConcurrentDictionary<(int, int), Lazy<Rotated>>();
        private readonly int _levels;
        private readonly double _step0;
        private readonly int _n0;
        private readonly int _r1, _c1, _r2, _c2; // 搜索范围（参考点）

        public NccMatcher(NccModel model, Camera image)
        {
            _model = model;
            var g = new GrayF(image.Width, image.Height);
            var px = image.Data;
            for (int i = 0; i < g.P.Length; i++) g.P[i] = px[i];
            var t = model.Image;
            var v = new GrayF(t.W, t.H);
            for (int i = 0; i < v.P.Length; i++) v.P[i] = model.Valid[i] ? 1f : 0f;
            int small = Math.Min(t.W, t.H);
            int levels = model.NumLevels > 0 ? model.NumLevels : 1;
            if (model.NumLevels <= 0)
                while (levels < 6 && small >> levels >= 6 && Math.Min(image.Width, image.Height) >> levels >= 32) levels++;
            _levels = levels;
            _img.Add(g); _tpl.Add(t); _valid.Add(v.P);
            for (int l = 1; l < levels; l++)
            {
                _img.Add(_img[l - 1].Half());
                _tpl.Add(_tpl[l - 1].Half());
                var vl = new GrayF(_tpl[l - 1].W, _tpl[l - 1].H) { P = _valid[l - 1] }.Half();
                _valid.Add(vl.P);
            }
            // 角度步长：模板最远点移动约 1 像素；各层步长按 2 倍嵌套
            double radius = Math.Max(2, Math.Sqrt(t.W * t.W + t.H * t.H) / 2);
            int top = 1 << (levels - 1);
            int n = (int)Math.Ceiling(model.AngleExtent / Math.Atan(1.0 / radius) / top) * top;
            _n0 = n + 1;
            _step0 = n > 0 ? model.AngleExtent / n : 0;
            var s = model.SearchRoi;
            bool any = s != null && (s.End_X > s.Start_X || s.End_Y > s.Start_Y);
            _r1 = any ? (int)s.Start_X : 0; _c1 = any ? (int)s.Start_Y : 0;
            _r2 = any ? (int)s.End_X : image.Height - 1; _c2 = any ? (int)s.End_Y : image.Width - 1;
        }

        private int Count(int level) => (_n0 - 1) / (1 << level) + 1;
        private double Angle(int level, int k) => _model.AngleStart + k * _step0 * (1 << level);

        private static double ToLevel(double x0, int l) => (x0 - ((1 << l) - 1) / 2.0) / (1 << l);

        private Rotated Get(int level, int k) => _cache.GetOrAdd((level, k), key => new Lazy<Rotated>(() => Build(key.Item1, key.Item2))).Value;

        private Rotated Build(int level, int k)
        {
            var t = _tpl[level];
            var valid = _valid[level];
            double rr = ToLevel(_model.RefRow - _model.Row0, level), rc = ToLevel(_model.RefCol - _model.Col0, level);
            double a = Angle(level, k), cos = Math.Cos(a), sin = Math.Sin(a);
            int ext = (int)Math.Ceiling(Math.Sqrt(t.W * t.W + t.H * t.H) / 2 + Math.Max(Math.Abs(rr - (t.H - 1) / 2.0), Math.Abs(rc - (t.W - 1) / 2.0))) + 1;
            var dr = new List<int>(); var dc = new List<int>(); var tv = new List<float>();
            var vg = new GrayF(t.W, t.H) { P = valid };
            for (int y = -ext; y <= ext; y++)
                for (int x = -ext; x <= ext; x++)
                {
                    // 图像偏移 (y, x) 对应模板中的点：逆时针转 a 的逆变换
                    double sr = rr + y * cos + x * sin, sc = rc - y * sin + x * cos;
                    float vv = vg.At(sr, sc);
                    if (float.IsNaN(vv) || vv < 0.99f) continue;
                    // 原图层取该像素内 2×2 个点（±1/4 像素）的双线性均值，使各角度（含 0°）的模板同样经过插值平滑，
                    // 细化出的角度不再偏离 0°；金字塔上层的模板很小，再平滑会压低粗搜索的分数，仍只取一点
                    float tt = level > 0 ? t.At(sr, sc) : 0;
                    for (int i = 0; level == 0 && i < 4; i++) tt += t.At(sr + ((i / 2 - 0.5) * cos + (i % 2 - 0.5) * sin) / 2, sc + ((i % 2 - 0.5) * cos - (i / 2 - 0.5) * sin) / 2) / 4;
                    if (float.IsNaN(tt)) continue;
                    dr.Add(y); dc.Add(x); tv.Add(tt);
                }
            var rot = new Rotated { Dr = dr.ToArray(), Dc = dc.ToArray(), T = tv.ToArray() };
            if (rot.T.Length > 0)
            {
                double mean = rot.T.Average(), ss = 0;
                for (int i = 0; i < rot.T.Length; i++) { rot.T[i] -= (float)mean; ss += rot.T[i] * rot.T[i]; }
                rot.Norm = Math.Sqrt(ss);
                rot.MinR = rot.Dr.Min(); rot.MaxR = rot.Dr.Max(); rot.MinC = rot.Dc.Min(); rot.MaxC = rot.Dc.Max();
                int w = _img[level].W;
                rot.Off = rot.Dr.Select((d, i) => d * w + rot.Dc[i]).ToArray();
            }
            return rot;
        }

        /// <summary>参考点放在第 level 层 (r, c) 处、第 k 个角度时的相关分数；模板超出图像时为 -1</summary>
        private double Score(int level, int k, int r, int c) => Score(Get(level, k), _img[level], r, c);

        private double Score(Rotated rot, GrayF img, int r, int c)
        {
            if (rot.T.Length < 4 || rot.Norm < 1e-6) return -1;
            if (r + rot.MinR < 0 || r + rot.MaxR >= img.H || c + rot.MinC < 0 || c + rot.MaxC >= img.W) return -1;
            var p = img.P;
            int b = r * img.W + c, n = rot.Off.Length;
            double si = 0, sii = 0, sit = 0;
            var off = rot.Off; var tt = rot.T;
            for (int i = 0; i < n; i++)
            {
                float v = p[b + off[i]];
                si += v; sii += v * v; sit += v * tt[i];
            }
            double var = sii - si * si / n;
            if (var < 1e-3 * n) return 0;
            double ncc = sit / (Math.Sqrt(var) * rot.Norm);
            return _model.IgnorePolarity ? Math.Abs(ncc) : ncc;
        }

        /// <summary>找出所有分数不低于最小分数、且与更好结果不重叠的实例，按分数从高到低</summary>
        public List<MatchHit> Find(int maxCount)
        {
            int top = _levels - 1;
            var img = _img[top];
            int nA = Count(top);
            int r1 = Math.Max(0, (int)Math.Floor(ToLevel(_r1, top))), r2 = Math.Min(img.H - 1, (int)Math.Ceiling(ToLevel(_r2, top)));
            int c1 = Math.Max(0, (int)Math.Floor(ToLevel(_c1, top))), c2 = Math.Min(img.W - 1, (int)Math.Ceiling(ToLevel(_c2, top)));
            var best = new float[img.W * img.H];
            var bestK = new int[img.W * img.H];
            var rots = Enumerable.Range(0, nA).Select(k => Get(top, k)).ToArray();
            Parallel.For(r1, r2 + 1, r =>
            {
                for (int c = c1; c <= c2; c++)
                {
                    float bs = -1; int bk = 0;
                    for (int k = 0; k < nA; k++)
                    {
                        float s = (float)Score(rots[k], img, r, c);
                        if (s > bs) { bs = s; bk = k; }
                    }
                    best[r * img.W + c] = bs; bestK[r * img.W + c] = bk;
                }
            });
            // 顶层候选：局部极大值，阈值比最小分数放宽（粗层分数偏低）
            double thr = Math.Max(0.3, _model.MinScore - 0.2);
            var cands = new List<(int r, int c, int k, float s)>();
            for (int r = r1; r <= r2; r++)
                for (int c = c1; c <= c2; c++)
                {
                    float s = best[r * img.W + c];
                    if (s < thr) continue;
                    bool peak = true;
                    for (int y = -1; y <= 1 && peak; y++)
                        for (int x = -1; x <= 1; x++)
                        {
                            int rr = r + y, cc = c + x;
                            if ((y | x) == 0 || rr < 0 || cc < 0 || rr >= img.H || cc >= img.W) continue;
                            float o = best[rr * img.W + cc];
                            if (o > s || (o == s && (y < 0 || (y == 0 && x < 0)))) { peak = false; break; }
                        }
                    if (peak) cands.Add((r, c, bestK[r * img.W + c], s));
                }
            // 顶层非极大值抑制：与更高分候选相距不到模板半尺寸的舍去
            double near = Math.Max(1, Math.Min(_tpl[top].W, _tpl[top].H) / 2.0);
            var picked = new List<(int r, int c, int k, float s)>();
            foreach (var q in cands.OrderByDescending(q => q.s))
                if (!picked.Any(p => (p.r - q.r) * (p.r - q.r) + (p.c - q.c) * (p.c - q.c) < near * near)) picked.Add(q);
            cands = maxCount > 0 ? picked.Take(Math.Max(50, maxCount * 4)).ToList() : picked;
            var hits = new MatchHit[cands.Count];
            Parallel.For(0, cands.Count, i => hits[i] = Refine(cands[i].r, cands[i].c, cands[i].k, top));
            var ordered = hits.Where(h => h.Score >= _model.MinScore && h.Row >= _r1 && h.Row <= _r2 && h.Col >= _c1 && h.Col <= _c2)
                              .OrderByDescending(h => h.Score).ToList();
            var kept = new List<MatchHit>();
            foreach (var h in ordered)
            {
                if (kept.Any(o => Overlap(o, h) > 0.5)) continue;
                kept.Add(h);
                if (maxCount > 0 && kept.Count >= maxCount) break;
            }
            return kept;
        }

        /// <summary>由顶层候选逐层细化到原图，最后用抛物线插值得到亚像素位置与角度</summary>
        private MatchHit Refine(int r, int c, int k, int top)
        {
            double s = Score(top, k, r, c);
            for (int l = top; l >= 0; l--)
            {
                int nA = Count(l);
                if (l < top) { r = 2 * r; c = 2 * c; k = 2 * k; }
                // 爬山：在 ±1 像素、±1 角度步的邻域内找最大值，直到最大值不在邻域边上
                for (int iter = 0; iter < 6; iter++)
                {
                    int br = r, bc = c, bk = k; s = -2;
                    for (int kk = Math.Max(0, k - 1); kk <= Math.Min(nA - 1, k + 1); kk++)
                        for (int y = -1; y <= 1; y++)
                            for (int x = -1; x <= 1; x++)
                            {
                                double v = Score(l, kk, r + y, c + x);
                                if (v > s) { s = v; br = r + y; bc = c + x; bk = kk; }
                            }
                    bool same = br == r && bc == c && bk == k;
                    r = br; c = bc; k = bk;
                    if (same) break;
                }
                // 分数明显低于最小分数的候选不再细化
                if (s < _model.MinScore - 0.1 * l) return new MatchHit { Score = -1 };
            }
            double Peak(double m, double z, double p) { double d = m - 2 * z + p; return d < 0 ? Math.Clamp(0.5 * (m - p) / d, -0.5, 0.5) : 0; }
            double dr = Peak(Score(0, k, r - 1, c), s, Score(0, k, r + 1, c));
            double dc = Peak(Score(0, k, r, c - 1), s, Score(0, k, r, c + 1));
            double dk = k > 0 && k < Count(0) - 1 ? Peak(Score(0, k - 1, r, c), s, Score(0, k + 1, r, c)) : 0;
            return new MatchHit { Row = r + dr, Col = c + dc, Angle = Angle(0, k) + dk * _step0, Score = Math.Max(0, Math.Min(1, s)) };
        }

        /// <summary>匹配实例在图像中的外接矩形（模板区域外接矩形按位姿旋转平移后的外接矩形）</summary>
        public Rectangle1 Box(MatchHit h)
        {
            double r1 = _model.Row0, c1 = _model.Col0, r2 = _model.Row0 + _model.Image.H - 1, c2 = _model.Col0 + _model.Image.W - 1;
            return Place(r1, c1, r2, c2, _model.RefRow, _model.RefCol, h.Row, h.Col, h.Angle);
        }

        /// <summary>把矩形 (r1,c1)-(r2,c2) 以参考点为原点逆时针旋转 a、移到 (row, col)，返回外接矩形</summary>
        public static Rectangle1 Place(double r1, double c1, double r2, double c2, double refR, double refC, double row, double col, double a)
        {
            double cos = Math.Cos(a), sin = Math.Sin(a);
            var rs = new List<double>(); var cs = new List<double>();
            foreach (var (y, x) in new[] { (r1, c1), (r1, c2), (r2, c1), (r2, c2) })
            {
                double dy = y - refR, dx = x - refC;
                rs.Add(row + dy * cos - dx * sin);
                cs.Add(col + dy * sin + dx * cos);
            }
            return new Rectangle1(rs.Min(), cs.Min(), rs.Max(), cs.Max());
        }

        private double Overlap(MatchHit a, MatchHit b)
        {
            var p = Box(a); var q = Box(b);
            double h = Math.Min(p.End_X, q.End_X) - Math.Max(p.Start_X, q.Start_X), w = Math.Min(p.End_Y, q.End_Y) - Math.Max(p.Start_Y, q.Start_Y);
            if (h <= 0 || w <= 0) return 0;
            double area = Math.Min((p.End_X - p.Start_X) * (p.End_Y - p.Start_Y), (q.End_X - q.Start_X) * (q.End_Y - q.Start_Y));
            return area > 0 ? h * w / area : 1;
        }
    }
}
