// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using System.Linq;
using MvkDotNet.MvpContour.Params;
using SemiconductorVisionAlgorithm.SemiParams;

namespace SemiconductorVisionAlgorithm.SemiComAlgorithm
{
    /// <summary>通用几何算法</summary>
    public class ComAlgorithm
    {
        public static ComAlgorithm Instance { get; } = new ComAlgorithm();

        /// <summary>总体最小二乘拟合直线，返回点投影到直线上的两端构成的线段</summary>
        public void FitLine(double[] x, double[] y, out LineSeg line)
        {
            var contour = new MvpContours();
            contour.MvpGenContourPolygonXld(x, y);
            double r1 = 0, c1 = 0, r2 = 0, c2 = 0, nr = 0, nc = 0, dist = 0;
            contour.MvpFitLineContourXld(EFitLineType.NURBS_INTERPOLATION, -1, 0, 0, 0, ref r1, ref c1, ref r2, ref c2, ref nr, ref nc, ref dist);
            line = new LineSeg(r1, c1, r2, c2);
        }

        /// <summary>(行1, 列1)->(行2, 列2) 直线相对水平方向的角度（弧度，逆时针为正），归一到 (-π/2, π/2]</summary>
        public void CalculateLineOrientation(double x1, double y1, double x2, double y2, out double theta)
        {
            theta = Math.Atan2(-(x2 - x1), y2 - y1);
            if (theta > Math.PI / 2) theta -= Math.PI;
            if (theta <= -Math.PI / 2) theta += Math.PI;
        }

        /// <summary>弧度转角度</summary>
        public void CalculateLineDeg(double theta, out double deg) => deg = theta * 180.0 / Math.PI;

        public void CalculatePtToPtDistance(Point p1, Point p2, ref double distance) =>
            distance = Math.Sqrt((p1.X - p2.X) * (p1.X - p2.X) + (p1.Y - p2.Y) * (p1.Y - p2.Y));

        /// <summary>point 绕 centre 逆时针旋转 angle 度</summary>
        public void CalculateCentreRotation(Point point, Point centre, double angle, ref Point result)
        {
            double a = angle * Math.PI / 180.0, c = Math.Cos(a), s = Math.Sin(a);
            double dx = point.X - centre.X, dy = point.Y - centre.Y;
            result = new Point(centre.X + dx * c - dy * s, centre.Y + dx * s + dy * c);
        }

        /// <summary>按仿射矩阵 [a b c d e f] 变换一点：x' = a x + b y + c，y' = d x + e y + f</summary>
        public void AffinePt(Point src, double[] affine, ref Point dst, bool flag) =>
            dst = new Point(affine[0] * src.X + affine[1] * src.Y + affine[2], affine[3] * src.X + affine[4] * src.Y + affine[5]);

        /// <summary>按刚性变换 [DX DY A B C D] 变换点集：x' = A x + B y + DX，y' = C x + D y + DY</summary>
        public void AffineTransPoint2d(double[] affine, List<Point> src, ref List<Point> dst) =>
            dst = src.Select(p => new Point(affine[2] * p.X + affine[3] * p.Y + affine[0], affine[4] * p.X + affine[5] * p.Y + affine[1])).ToList();

        /// <summary>最小二乘求 src->dst 的刚性变换（旋转＋平移），结果为 [DX DY A B C D]</summary>
        public void VectorToRigid(List<Point> src, List<Point> dst, ref double[] rigid)
        {
            if (src.Count < 2 || src.Count != dst.Count) throw new ArgumentException("刚性变换至少需要两对点");
            double sx = src.Average(p => p.X), sy = src.Average(p => p.Y), tx = dst.Average(p => p.X), ty = dst.Average(p => p.Y);
            double num = 0, den = 0;
            for (int i = 0; i < src.Count; i++)
            {
                double ax = src[i].X - sx, ay = src[i].Y - sy, bx = dst[i].X - tx, by = dst[i].Y - ty;
                num += ax * by - ay * bx;
                den += ax * bx + ay * by;
            }
            double t = Math.Atan2(num, den), c = Math.Cos(t), s = Math.Sin(t);
            rigid = new[] { tx - (c * sx - s * sy), ty - (s * sx + c * sy), c, -s, s, c };
        }
    }
}
