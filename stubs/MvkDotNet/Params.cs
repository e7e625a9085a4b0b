// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;

namespace MvkDotNet
{
    /// <summary>3×3 线性方程组（克莱姆法则）与直线拟合</summary>
    internal static class Linear3
    {
        public static double[] Solve(double[,] a, double[] b)
        {
            double det = Det(a);
            if (Math.Abs(det) < 1e-12) throw new InvalidOperationException("奇异矩阵，点共线或不足");
            var x = new double[3];
            for (int k = 0; k < 3; k++)
            {
                var m = (double[,])a.Clone();
                for (int r = 0; r < 3; r++) m[r, k] = b[r];
                x[k] = Det(m) / det;
            }
            return x;
        }

        /// <summary>总体最小二乘直线：点集 (a, b) 的重心与主方向角（a 轴起算，弧度）</summary>
        public static (double MeanA, double MeanB, double Angle) FitLine(double[] a, double[] b)
        {
            if (a.Length < 2 || a.Length != b.Length) throw new ArgumentException("拟合直线至少需要两个点");
            double ma = 0, mb = 0, saa = 0, sbb = 0, sab = 0;
            for (int i = 0; i < a.Length; i++) { ma += a[i]; mb += b[i]; }
            ma /= a.Length;
            mb /= a.Length;
            for (int i = 0; i < a.Length; i++)
            {
                saa += (a[i] - ma) * (a[i] - ma);
                sbb += (b[i] - mb) * (b[i] - mb);
                sab += (a[i] - ma) * (b[i] - mb);
            }
            return (ma, mb, 0.5 * Math.Atan2(2 * sab, saa - sbb));
        }

        private static double Det(double[,] m) =>
            m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
    }
}
namespace MvkDotNet.Common { internal static class NamespaceMarker { } }
namespace MvkDotNet.Coordinate { internal static class NamespaceMarker { } }
namespace MvkDotNet.Fitting.Params { internal static class NamespaceMarker { } }
namespace MvkDotNet.ImageROI { internal static class NamespaceMarker { } }
namespace MvkDotNet.Light { internal static class NamespaceMarker { } }
namespace MvkDotNet.MeasureTool { internal static class NamespaceMarker { } }
namespace MvkDotNet.MvpArithmetic.Params { internal static class NamespaceMarker { } }

namespace MvkDotNet.Common.Params
{
    public enum EMvpInterType { Bilinear }
    public enum EMvpMaskShape { CIRCLE }
    public enum MvpEdgeType { Min }
    public enum MvpImgDataType { Byte, MVPE_U8 = Byte }

    public struct MvpPoint2D32f { public float x; public float y; }
    public struct MvpPoint2D64f { public double x; public double y; }
    /// <summary>直线：线上一点与方向角（弧度）</summary>
    public struct MvpLinePA { public MvpPoint2D32f point; public double angle; }
    public struct MvpLinePA64f { public MvpPoint2D64f point; public double angle; }
    public struct MvpCircle { public float cx; public float cy; public float radius; }
    public struct MvpArc { public float cx; public float cy; public float radius; public float angleStart; public float angleSpan; }

    /// <summary>二维仿射矩阵 [a b c; d e f]：x' = a x + b y + c，y' = d x + e y + f</summary>
    public class MvpHomMat
    {
        public double[] mat = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };

        public MvpHomMat MvpHomMat2dInvert()
        {
            double[] m = mat;
            double det = m[0] * m[4] - m[1] * m[3];
            if (Math.Abs(det) < 1e-15) throw new InvalidOperationException("矩阵不可逆");
            double a = m[4] / det, b = -m[1] / det, d = -m[3] / det, e = m[0] / det;
            return new MvpHomMat { mat = new[] { a, b, -(a * m[2] + b * m[5]), d, e, -(d * m[2] + e * m[5]), 0, 0, 1 } };
        }

        /// <summary>最小二乘求 (px,py)->(qx,qy) 的仿射矩阵</summary>
        public MvpHomMat MvpVectorToHomMat2d(double[] px, double[] py, double[] qx, double[] qy)
        {
            int n = px.Length;
            if (n < 3 || py.Length != n || qx.Length != n || qy.Length != n) throw new ArgumentException("点数不足或不一致");
            var a = new double[3, 3];
            var bx = new double[3];
            var by = new double[3];
            for (int i = 0; i < n; i++)
            {
                double[] v = { px[i], py[i], 1 };
                for (int r = 0; r < 3; r++)
                {
                    for (int c = 0; c < 3; c++) a[r, c] += v[r] * v[c];
                    bx[r] += v[r] * qx[i];
                    by[r] += v[r] * qy[i];
                }
            }
            double[] sx = Linear3.Solve(a, bx), sy = Linear3.Solve(a, by);
            mat = new[] { sx[0], sx[1], sx[2], sy[0], sy[1], sy[2], 0, 0, 1 };
            return this;
        }
    }
}
