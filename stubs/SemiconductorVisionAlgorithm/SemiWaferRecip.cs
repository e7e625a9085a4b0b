// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using MvkDotNet.Common.Params;
using SemiconductorVisionAlgorithm.SemiParams;

namespace SemiconductorVisionAlgorithm.SemiWaferRecip
{
    /// <summary>模板（形状模型）参数</summary>
    public class ModelShape : IDisposable
    {
        public void SetModelParam(string filePath, List<Rectangle1> matchRoi, List<Rectangle1> mask, int numLevels, int angleStart, int angleExtent, string metric) => throw new NotImplementedException();
        public void SetMatchingParam(string filePath, Rectangle1 searchRoi, double minScore, int numMatches) => throw new NotImplementedException();
        public void Dispose() { }
    }

    /// <summary>卡尺配方</summary>
    public class CaliperBase
    {
        public void SetCaliperParam(string filePath, int numMeasures, int length1, int length2, int sigma, double threshold, int numInstances, int length3, string transition, bool flag, Circle circle) => throw new NotImplementedException();
        public void SetCaliperParam(string filePath, int numMeasures, int length1, int length2, int sigma, double threshold, int numInstances, int length3, string transition, bool flag, List<LineSeg> lines) => throw new NotImplementedException();
    }

    /// <summary>圆卡尺配方</summary>
    public class CaliperCirc1 : CaliperBase { }

    /// <summary>四边直线卡尺配方</summary>
    public class CaliperLine4 : CaliperBase { }

    /// <summary>按匹配位姿放置模板区域</summary>
    public class TemplateRake
    {
        public bool FixtureTemplates(MvpImage modelImage, Rectangle1 modelRegion, Template template, double[] rows, double[] cols, double[] angles, out Rectangle1[] regions) => throw new NotImplementedException();
    }

    /// <summary>晶圆配方：建模板、建卡尺、模板匹配</summary>
    public class WaferRecips
    {
        public static WaferRecips Instance { get; } = new WaferRecips();

        public void CreateModel(string filePath, Camera image, ModelShape model) => throw new NotImplementedException();
        public void CreateCaliper(string filePath, CaliperBase caliper) => throw new NotImplementedException();
        public bool load_model_hobj(string fileName, out Template template, out MvpImage modelImage, out List<Rectangle1> modelRegions) => throw new NotImplementedException();
        public int match_image(Camera image, string modelPath, out Template template, out double score, out Rectangle1 rect, out List<Circle> circles, out List<LineSeg> lines, out List<Rectangle2> rects2) => throw new NotImplementedException();
        public bool match_multi_0bject(Camera image, string dir, out double[] rows, out double[] cols, out double[] angles, out double[] score) => throw new NotImplementedException();
        public bool match_multi_0bject(Camera image, string dir, out double[] rows, out double[] cols, out double[] angles, out double[] score, out List<Rectangle1> contours) => throw new NotImplementedException();
    }
}
