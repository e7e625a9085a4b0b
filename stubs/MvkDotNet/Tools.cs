// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Linq;
using MvkDotNet.Common.Params;

namespace MvkDotNet.MvpHomMat2d
{
    public class MvpHomMat2dTool
    {
        public void mvpAffineTransPoint2d(MvpHomMat homMat, MvpPoint2D64f[] src, ref MvpPoint2D64f[] dst)
        {
            double[] m = homMat.mat;
            dst = src.Select(p => new MvpPoint2D64f { x = m[0] * p.x + m[1] * p.y + m[2], y = m[3] * p.x + m[4] * p.y + m[5] }).ToArray();
        }

        public void mvpVectorToHomMat2d(MvpPoint2D64f[] src, MvpPoint2D64f[] dst, ref MvpHomMat homMat)
        {
            homMat = new MvpHomMat().MvpVectorToHomMat2d(src.Select(p => p.x).ToArray(), src.Select(p => p.y).ToArray(),
                dst.Select(p => p.x).ToArray(), dst.Select(p => p.y).ToArray());
        }
    }
}

namespace MvkDotNet.MeasureTool.mvpFitLine
{
    public class MvpFitLineTool
    {
        /// <summary>总体最小二乘拟合直线，返回 0 表示成功</summary>
        public int mvpFitLine(ref MvpPoint2D32f[] points, int method, ref MvpLinePA line, ref float rms)
        {
            int n = points.Length;
            if (n < 2) return -1;
            var (mx, my, angle) = Linear3.FitLine(points.Select(p => (double)p.x).ToArray(), points.Select(p => (double)p.y).ToArray());
            double nx = -Math.Sin(angle), ny = Math.Cos(angle);
            line = new MvpLinePA { point = new MvpPoint2D32f { x = (float)mx, y = (float)my }, angle = angle };
            rms = (float)Math.Sqrt(points.Sum(p => Math.Pow((p.x - mx) * nx + (p.y - my) * ny, 2)) / n);
            return 0;
        }

        /// <summary>代数最小二乘拟合圆，返回 0 表示成功</summary>
        public int mvpFitCircle(ref MvpPoint2D32f[] points, int method, ref MvpCircle circle, ref float rms)
        {
            int n = points.Length;
            if (n < 3) return -1;
            // x²+y² + D x + E y + F = 0
            double[,] a = new double[3, 3];
            double[] b = new double[3];
            foreach (var p in points)
            {
                double[] v = { p.x, p.y, 1 };
                double r = -((double)p.x * p.x + (double)p.y * p.y);
                for (int i = 0; i < 3; i++)
                {
                    for (int j = 0; j < 3; j++) a[i, j] += v[i] * v[j];
                    b[i] += v[i] * r;
                }
            }
            double[] s;
            try { s = Linear3.Solve(a, b); } catch (InvalidOperationException) { return -1; }
            double cx = -s[0] / 2, cy = -s[1] / 2, rad = Math.Sqrt(Math.Max(cx * cx + cy * cy - s[2], 0));
            circle = new MvpCircle { cx = (float)cx, cy = (float)cy, radius = (float)rad };
            rms = (float)Math.Sqrt(points.Sum(p => Math.Pow(Math.Sqrt((p.x - cx) * (p.x - cx) + (p.y - cy) * (p.y - cy)) - rad, 2)) / n);
            return 0;
        }
    }
}

namespace MvkDotNet.MeasureTool.MvpMeasureTool
{
    public class MvpMeasureTool
    {
        /// <summary>两直线交点；平行时 isParallel=1</summary>
        public int mvpIntersectLineLine(MvpLinePA64f line1, MvpLinePA64f line2, ref float angle, ref int isParallel, ref MvpPoint2D64f point)
        {
            double d1x = Math.Cos(line1.angle), d1y = Math.Sin(line1.angle);
            double d2x = Math.Cos(line2.angle), d2y = Math.Sin(line2.angle);
            double cross = d1x * d2y - d1y * d2x;
            angle = (float)Math.Asin(Math.Max(-1, Math.Min(1, cross)));
            if (Math.Abs(cross) < 1e-12) { isParallel = 1; return -1; }
            isParallel = 0;
            double t = ((line2.point.x - line1.point.x) * d2y - (line2.point.y - line1.point.y) * d2x) / cross;
            point = new MvpPoint2D64f { x = line1.point.x + t * d1x, y = line1.point.y + t * d1y };
            return 0;
        }
    }
}
