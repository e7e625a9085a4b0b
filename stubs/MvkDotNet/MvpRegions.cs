// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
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

    /// <summary>区域元组：每个区域是按行、列排序的游程表</summary>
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

        public MvpRegions(double row, double col, double phi, double length1, double length2) => throw new NotImplementedException();
        public MvpRegions(double row, double col, double radius) => throw new NotImplementedException();

        internal void Add(List<Run> runs)
        {
            Items.Add(runs);
            nRegions = Items.Count;
        }

        public void Dispose() { }

        /// <summary>点是否在第一个区域内：1 在内，0 不在</summary>
        public int MvpTestRegionPoint(int row, int col)
        {
            if (Items.Count == 0) return 0;
            foreach (var run in Items[0])
                if (run.Row == row && run.ColBegin <= col && col <= run.ColEnd) return 1;
            return 0;
        }

        public MvpRegions Clone() => throw new NotImplementedException();
        public double[] MvpAreaCenter(ref double[] row, ref double[] col) => throw new NotImplementedException();
        public MvpRegions MvpClosingCircle(double radius) => throw new NotImplementedException();
        public MvpRegions MvpOpeningCircle(double radius) => throw new NotImplementedException();
        public MvpRegions MvpDilationRectangle1(int width, int height) => throw new NotImplementedException();
        public MvpRegions MvpConcatRegion(MvpRegions other) => throw new NotImplementedException();
        public MvpRegions MvpConnection() => throw new NotImplementedException();
        public int MvpCountRegion() => throw new NotImplementedException();
        public MvpRegions MvpDifference(MvpRegions other) => throw new NotImplementedException();
        public MvpRegions MvpIntersection(MvpRegions other) => throw new NotImplementedException();
        public MvpRegions MvpUnion1() => throw new NotImplementedException();
        public MvpRegions MvpUnion2(MvpRegions other) => throw new NotImplementedException();
        public MvpRegions MvpFillUp() => throw new NotImplementedException();
        public MvpRegions MvpFillUpShape(ERegionType type, double min, double max) => throw new NotImplementedException();
        public MvpContours MvpGenContourRegionXld(EContoursModelType mode) => throw new NotImplementedException();
        public void MvpGenRectangle2(double row, double col, double phi, double length1, double length2) => throw new NotImplementedException();
        public void MvpGenRectangle2(double[] row, double[] col, double[] phi, double[] length1, double[] length2) => throw new NotImplementedException();
        public MvpImage MvpPaintRegion(MvpImage image, int[] gray, ERegionFillType fill) => throw new NotImplementedException();
        public double[] MvpRegionFeatures(ERegionType type) => throw new NotImplementedException();
        public MvpRegions MvpSelectRegion(int index) => throw new NotImplementedException();
        public MvpRegions MvpSelectShape(ERegionType feature, int operation, double min, double max) => throw new NotImplementedException();
        public MvpRegions MvpSelectShape(ERegionType[] features, int operation, double[] min, double[] max) => throw new NotImplementedException();
        public MvpRegions MvpSelectShapeStd(ERegionSelectShapeType type, double percent) => throw new NotImplementedException();
        public MvpRegions MvpShapeTrans(ERegionShapeType type) => throw new NotImplementedException();
        public void MvpSmallestCircle(out double[] row, out double[] col, out double[] radius) => throw new NotImplementedException();
        public void MvpSmallestRectangle1(out int[] row1, out int[] col1, out int[] row2, out int[] col2) => throw new NotImplementedException();
        public void MvpSmallestRectangle2(out double[] row, out double[] col, out double[] phi, out double[] length1, out double[] length2) => throw new NotImplementedException();
        public void MvpWriteRegion(string path) => throw new NotImplementedException();
    }
}
