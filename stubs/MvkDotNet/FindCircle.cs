// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using MvkDotNet.Common.Params;
using MvkDotNet.Location.FindCircle.Params;
using MvkDotNet.MeasureTool.CaliperTool.Params;

namespace MvkDotNet.MeasureTool.CaliperTool.Params
{
    public enum MvpCpEdgeMode { eSingleEdge, MVP_EDGE_NORMAL = eSingleEdge }
    public enum MvpCpEdgePolarity { eLightOnDark, MVP_CP_EDGE_POLARITY_LIGHT_DARK = eLightOnDark, eDarkOnLight, MVP_CP_EDGE_POLARITY_DARK_LIGHT = eDarkOnLight, eAllEdge }
    public enum MvpCpScoringMethod { eMaximum, MVP_CP_SCORING_METHOD_AMPLITUDE = eMaximum }

    /// <summary>卡尺边缘设置</summary>
    public class MvpCpConfigParam
    {
        public MvpCpEdgeMode edgeMode;
        public MvpCpEdgePolarity edgeSingle;
        public MvpCpEdgePolarity[] edgeDouble = new MvpCpEdgePolarity[2];
        public MvpCpScoringMethod method;
        public int contrastThresh;
    }
}

namespace MvkDotNet.Location.FindCircle.Params
{
    /// <summary>找圆工具设置</summary>
    public class MvpFcConfigParam
    {
        public MvpArc expectedArc;
        public int nCaliper;
        public int ignoreNum;
        public int searchDir;
        public int searchLen;
        public int ProjectedLen;
        public MvpCpConfigParam cpConfig = new MvpCpConfigParam();
    }

    public class MvpFcProcessParamEx { public MvpImage image; }
    public class MvpFcProcessResultEx { public MvpCircle circle; }
}

namespace MvkDotNet.Location.FindCircle
{
    /// <summary>找圆工具：沿期望圆弧放置卡尺找边缘点，再拟合圆</summary>
    public class FindCircleToolEx : IDisposable
    {
        public FindCircleToolEx(int width, int height) { }
        public void Dispose() { }
        public int mvpFcGetConfig(ref MvpFcConfigParam config) => throw new NotImplementedException();
        public int mvpFcSetConfig(ref MvpFcConfigParam config) => throw new NotImplementedException();
        public int mvpFcProcess(ref MvpFcProcessParamEx param, ref MvpFcProcessResultEx result) => throw new NotImplementedException();
    }
}
