// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using System.Linq;
using MvkDotNet.Region.Params;

namespace MvkDotNet.MvpContour.Params
{
    public enum EContoursModelType { BORDER, Filled }
    public enum EFitLineType { NURBS_INTERPOLATION }

    /// <summary>XLD 轮廓元组：每条轮廓是一串亚像素点（行、列）</summary>
    public class MvpContours : IDisposable
    {
        public int nContours;
        internal List<(double[] Rows, double[] Cols)> Items = new List<(double[] Rows, double[] Cols)>();

        internal void Add(double[] rows, double[] cols)
        {
            Items.Add((rows, cols));
            nContours = Items.Count;
        }

        public void Dispose() { }

        public void MvpGenContourPolygonXld(double[] row, double[] col)
        {
            Items.Clear();
            Add((double[])row.Clone(), (double[])col.Clone());
        }

        /// <summary>第一条轮廓的点</summary>
        public void MvpGetContourXld(out double[] row, out double[] col)
        {
            row = Items.Count > 0 ? (double[])Items[0].Rows.Clone() : new double[0];
            col = Items.Count > 0 ? (double[])Items[0].Cols.Clone() : new double[0];
        }

        /// <summary>对第一条轮廓的点做总体最小二乘直线拟合，端点为点在直线上投影的两端；(nr, nc) 为法向，dist 为原点到直线的距离</summary>
        public void MvpFitLineContourXld(EFitLineType algorithm, int maxNumPoints, int clippingEndPoints, int iterations, double clippingFactor,
            ref double rowBegin, ref double colBegin, ref double rowEnd, ref double colEnd, ref double nr, ref double nc, ref double dist)
        {
            double[] r = Items[0].Rows, c = Items[0].Cols;
            if (r.Length < 2) throw new InvalidOperationException("轮廓点数不足");
            double mr = r.Average(), mc = c.Average(), srr = 0, scc = 0, src = 0;
            for (int i = 0; i < r.Length; i++)
            {
                srr += (r[i] - mr) * (r[i] - mr);
                scc += (c[i] - mc) * (c[i] - mc);
                src += (r[i] - mr) * (c[i] - mc);
            }
            double angle = 0.5 * Math.Atan2(2 * src, srr - scc);
            double dr = Math.Cos(angle), dc = Math.Sin(angle);
            double[] t = r.Select((_, i) => (r[i] - mr) * dr + (c[i] - mc) * dc).ToArray();
            double tMin = t.Min(), tMax = t.Max();
            rowBegin = mr + tMin * dr; colBegin = mc + tMin * dc;
            rowEnd = mr + tMax * dr; colEnd = mc + tMax * dc;
            nr = -dc; nc = dr;
            dist = mr * nr + mc * nc;
        }

        /// <summary>第 index 条轮廓（从 1 起）</summary>
        public MvpContours MvpSelectContourXld(int index)
        {
            var res = new MvpContours();
            res.Add(Items[index - 1].Rows, Items[index - 1].Cols);
            return res;
        }

        /// <summary>十字：两条长 size、绕中心转 angle（弧度）的线段，各为一条轮廓</summary>
        public void MvpGenCrossContourXld(double row, double col, double size, double angle)
        {
            Items.Clear();
            double h = size / 2, s = Math.Sin(angle), c = Math.Cos(angle);
            Add(new[] { row + h * s, row - h * s }, new[] { col - h * c, col + h * c });
            Add(new[] { row - h * c, row + h * c }, new[] { col - h * s, col + h * s });
        }

        /// <summary>每个旋转矩形一条闭合轮廓：5 个点，phi = 0 时依次为左上、右上、右下、左下、左上</summary>
        public void MvpGenRectangle2ContourXld(double[] row, double[] col, double[] phi, double[] length1, double[] length2)
        {
            Items.Clear();
            for (int i = 0; i < row.Length; i++)
            {
                var (r, c) = MvpRegions.Corners(row[i], col[i], phi[i], length1[i], length2[i]);
                Add(r, c);
            }
            nContours = Items.Count;
        }

        /// <summary>每条轮廓一个区域：Fill 为多边形内部（含边），Margin 为折线经过的像素</summary>
        public MvpRegions MvpGenRegionContourXld(ERegionFillType fill)
        {
            var res = new MvpRegions();
            foreach (var (rows, cols) in Items) res.Add(MvpRegions.Polygon(rows, cols, fill == ERegionFillType.Fill));
            return res;
        }
    }
}
