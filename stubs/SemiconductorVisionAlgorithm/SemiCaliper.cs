// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using System.Linq;
using MvkDotNet.Common.Params;
using MvkDotNet.MeasureTool.mvpFitLine;
using SemiconductorVisionAlgorithm.SemiParams;

namespace SemiconductorVisionAlgorithm.SemiCaliper
{
    /// <summary>卡尺参数</summary>
    public class CaliperParams
    {
        public int NumMeasures { get; set; }
        internal int NumInstances { get; }
        internal double MeasureSigma { get; }
        public double MeasureLength1 { get; set; }
        public double MeasureLength2 { get; set; }
        public double MeasureThreshold { get; set; }
        internal double MinScore { get; }
        public string MeasureTransition { get; set; }
        internal string MeasureSelect { get; }
        internal string MeasureInterpolation { get; }

        public CaliperParams(int numMeasures, int numInstances, double sigma, double length1, double length2, double threshold, double minScore, string transition, string select, string interpolation)
        {
            NumMeasures = numMeasures;
            NumInstances = numInstances;
            MeasureSigma = sigma;
            MeasureLength1 = length1;
            MeasureLength2 = length2;
            MeasureThreshold = threshold;
            MinScore = minScore;
            MeasureTransition = transition;
            MeasureSelect = select;
            MeasureInterpolation = interpolation;
        }
    }

    /// <summary>边缘圆参数</summary>
    public class EdgeCircleParams
    {
        public double Alpha { get; set; }
        public double Low { get; set; }
        public double High { get; set; }
        public string LtDk { get; set; }
        public double Circularity { get; set; }
    }

    /// <summary>圆卡尺：沿给定圆的径向测量边缘并拟合圆</summary>
    public class Caliper
    {
        /// <summary>
        /// 在给定圆周上均匀布置 NumMeasures 条径向测量（由内向外，半长 MeasureLength1、不越过圆心，沿圆弧半宽 MeasureLength2），
        /// 高斯平滑（MeasureSigma）后取幅值不低于 MeasureThreshold、极性符合 MeasureTransition（positive 暗到亮，negative 亮到暗，其他为两者）的边缘，
        /// 每条测量取一个边缘（MeasureSelect 为 first/last 时取第一个/最后一个，否则取最强），拟合圆。
        /// 输出拟合圆的圆心行 rows[0]、圆心列 cols[0]、半径 radius[0]；找到边缘的测量少于 MinScore 比例或少于 3 条时输出空数组。
        /// </summary>
        public void CaliperTool(Camera image, Circle circle, CaliperParams param, out double[] rows, out double[] cols, out double[] radius)
        {
            rows = new double[0]; cols = new double[0]; radius = new double[0];
            int n = Math.Max(3, param.NumMeasures);
            double l1 = Math.Max(2, param.MeasureLength1), l2 = Math.Max(0, param.MeasureLength2), sigma = param.MeasureSigma;
            // 剖面从半径 circle.Radius - l1（不小于 0）到 circle.Radius + l1
            double start = Math.Max(0, circle.Radius - l1);
            int len = (int)Math.Round(circle.Radius + l1 - start) + 1;
            var px = new List<double>(); var py = new List<double>();
            var profile = new double[len];
            for (int i = 0; i < n; i++)
            {
                double phi = 2 * Math.PI * i / n;
                // 径向灰度剖面：半径 start + j，沿圆弧方向在 ±l2 像素内取平均
                for (int j = 0; j < len; j++)
                {
                    double rad = start + j, sum = 0; int cnt = 0;
                    int m = rad > 1 ? (int)Math.Round(l2) : 0;
                    for (int t = -m; t <= m; t++)
                    {
                        double a = phi + (rad > 1 ? t / rad : 0);
                        double v = Bilinear(image, circle.Row - rad * Math.Sin(a), circle.Col + rad * Math.Cos(a));
                        if (!double.IsNaN(v)) { sum += v; cnt++; }
                    }
                    profile[j] = cnt > 0 ? sum / cnt : double.NaN;
                }
                double? e = Edge(profile, sigma, param.MeasureThreshold, param.MeasureTransition, param.MeasureSelect);
                if (e == null) continue;
                double rr = start + e.Value;
                px.Add(circle.Row - rr * Math.Sin(phi)); py.Add(circle.Col + rr * Math.Cos(phi));
            }
            if (px.Count < 3 || px.Count < param.MinScore * n) return;
            var idx = Enumerable.Range(0, px.Count).ToList();
            double cr = 0, cc = 0, r = 0;
            for (int iter = 0; iter < 3; iter++)
            {
                if (!FitCircle(idx.Select(k => px[k]).ToArray(), idx.Select(k => py[k]).ToArray(), out cr, out cc, out r)) return;
                var res = Enumerable.Range(0, px.Count).Select(k => Math.Abs(Math.Sqrt((px[k] - cr) * (px[k] - cr) + (py[k] - cc) * (py[k] - cc)) - r)).ToArray();
                double med = res.OrderBy(x => x).ElementAt(res.Length / 2);
                var keep = Enumerable.Range(0, px.Count).Where(k => res[k] <= Math.Max(1.0, 3 * med)).ToList();
                if (keep.Count < 3 || keep.Count == idx.Count) break;
                idx = keep;
            }
            rows = new[] { cr }; cols = new[] { cc }; radius = new[] { r };
        }

        private static double Bilinear(Camera img, double r, double c)
        {
            if (r < 0 || c < 0 || r > img.Height - 1 || c > img.Width - 1) return double.NaN;
            int r0 = Math.Min((int)r, img.Height - 2), c0 = Math.Min((int)c, img.Width - 2);
            if (r0 < 0 || c0 < 0) return img[(int)r, (int)c];
            double fr = r - r0, fc = c - c0;
            return (img[r0, c0] * (1 - fc) + img[r0, c0 + 1] * fc) * (1 - fr) + (img[r0 + 1, c0] * (1 - fc) + img[r0 + 1, c0 + 1] * fc) * fr;
        }

        /// <summary>剖面上的边缘位置（亚像素，剖面下标）；没有合格边缘时为 null</summary>
        private static double? Edge(double[] p, double sigma, double threshold, string transition, string select)
        {
            int n = p.Length;
            var s = new double[n];
            int k = sigma >= 0.5 ? (int)Math.Ceiling(3 * sigma) : 0;
            for (int i = 0; i < n; i++)
            {
                double sum = 0, wsum = 0;
                for (int j = -k; j <= k; j++)
                {
                    int q = i + j;
                    if (q < 0 || q >= n || double.IsNaN(p[q])) continue;
                    double w = k == 0 ? 1 : Math.Exp(-j * j / (2 * sigma * sigma));
                    sum += w * p[q]; wsum += w;
                }
                s[i] = wsum > 0 ? sum / wsum : double.NaN;
            }
            // 幅值按理想阶跃高度归一化
            double scale = sigma >= 0.5 ? sigma * Math.Sqrt(2 * Math.PI) / 2 : 0.5;
            var d = new double[n];
            for (int i = 1; i < n - 1; i++) d[i] = double.IsNaN(s[i + 1]) || double.IsNaN(s[i - 1]) ? 0 : (s[i + 1] - s[i - 1]) * scale;
            var found = new List<(double pos, double amp)>();
            for (int i = 1; i < n - 1; i++)
            {
                double a = Math.Abs(d[i]);
                if (a < threshold || a < Math.Abs(d[i - 1]) || a < Math.Abs(d[i + 1]) || (a == Math.Abs(d[i - 1]) && Math.Sign(d[i]) == Math.Sign(d[i - 1]))) continue;
                if (transition == "positive" && d[i] <= 0 || transition == "negative" && d[i] >= 0) continue;
                double m = Math.Abs(d[i - 1]), z = a, pl = Math.Abs(d[i + 1]), den = m - 2 * z + pl;
                found.Add((i + (den < 0 ? Math.Clamp(0.5 * (m - pl) / den, -0.5, 0.5) : 0), a));
            }
            if (found.Count == 0) return null;
            if (select == "first") return found[0].pos;
            if (select == "last") return found[found.Count - 1].pos;
            return found.OrderByDescending(f => f.amp).First().pos;
        }

        /// <summary>最小二乘拟合圆（MvpFitLineTool.mvpFitCircle）</summary>
        private static bool FitCircle(double[] x, double[] y, out double cx, out double cy, out double r)
        {
            var pts = x.Select((v, i) => new MvpPoint2D32f { x = (float)v, y = (float)y[i] }).ToArray();
            var circle = new MvpCircle();
            float rms = 0;
            bool ok = new MvpFitLineTool().mvpFitCircle(ref pts, 0, ref circle, ref rms) == 0;
            cx = circle.cx; cy = circle.cy; r = circle.radius;
            return ok;
        }
    }
}
