// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using SemiconductorVisionAlgorithm.SemiParams;

namespace SemiconductorVisionAlgorithm.SemiCaliper
{
    /// <summary>卡尺参数</summary>
    public class CaliperParams
    {
        public int NumMeasures { get; set; }
        public int NumInstances { get; set; }
        public double MeasureSigma { get; set; }
        public double MeasureLength1 { get; set; }
        public double MeasureLength2 { get; set; }
        public double MeasureThreshold { get; set; }
        public double MinScore { get; set; }
        public string MeasureTransition { get; set; }
        public string MeasureSelect { get; set; }
        public string MeasureInterpolation { get; set; }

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
        public void CaliperTool(Camera image, Circle circle, CaliperParams param, out double[] rows, out double[] cols, out double[] radius) => throw new NotImplementedException();
    }
}
