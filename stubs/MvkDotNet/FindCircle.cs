// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using System.Linq;
using MvkDotNet.Common.Params;
using MvkDotNet.Location.FindCircle.Params;
using MvkDotNet.MeasureTool.CaliperTool.Params;
using MvkDotNet.MeasureTool.mvpFitLine;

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
    /// <summary>找圆工具：沿期望圆弧放置卡尺找边缘点，再拟合圆。圆心 cx 为列、cy 为行，角度为度</summary>
    public class FindCircleToolEx : IDisposable
    {
        private MvpFcConfigParam _config = Copy(new MvpFcConfigParam { nCaliper = 20, searchLen = 30, ProjectedLen = 5, cpConfig = { contrastThresh = 10 } });

        public FindCircleToolEx(int width, int height) { }
        public void Dispose() { }

        private static MvpFcConfigParam Copy(MvpFcConfigParam c) => new MvpFcConfigParam
        {
            expectedArc = c.expectedArc, nCaliper = c.nCaliper, ignoreNum = c.ignoreNum, searchDir = c.searchDir, searchLen = c.searchLen, ProjectedLen = c.ProjectedLen,
            cpConfig = new MvpCpConfigParam { edgeMode = c.cpConfig.edgeMode, edgeSingle = c.cpConfig.edgeSingle, edgeDouble = (MvpCpEdgePolarity[])c.cpConfig.edgeDouble?.Clone(), method = c.cpConfig.method, contrastThresh = c.cpConfig.contrastThresh },
        };

        /// <summary>取出当前设置的副本</summary>
        public int mvpFcGetConfig(ref MvpFcConfigParam config) { config = Copy(_config); return 0; }

        /// <summary>保存设置的副本；卡尺数、搜索长度不合法时返回 -1</summary>
        public int mvpFcSetConfig(ref MvpFcConfigParam config)
        {
            if (config == null || config.nCaliper < 3 || config.searchLen < 2) return -1;
            _config = Copy(config);
            return 0;
        }

        /// <summary>
        /// 在期望圆弧上均布 nCaliper 个卡尺，沿半径方向（searchDir 0 由内向外，否则由外向内）取长 searchLen 的剖面，
        /// 每个剖面点为切向 ProjectedLen 个双线性插值的平均；导数大于 0（沿搜索方向变亮）为 eLightOnDark，小于 0 为 eDarkOnLight，
        /// eAllEdge 两者都取；取幅值最大且不低于 contrastThresh 的边缘（抛物线亚像素），拟合圆后去掉 ignoreNum 个残差最大的点再拟合。
        /// 成功返回 0，边缘点不足 3 个返回 -1
        /// </summary>
        public int mvpFcProcess(ref MvpFcProcessParamEx param, ref MvpFcProcessResultEx result)
        {
            var c = _config;
            var img = param.image;
            img.MvpGetImageSize(out int w, out int h);
            var pix = img.Channels[0];
            double Gray(double r, double col)
            {
                r = Math.Max(0, Math.Min(h - 1.001, r)); col = Math.Max(0, Math.Min(w - 1.001, col));
                int r0 = (int)r, c0 = (int)col;
                double fr = r - r0, fc = col - c0;
                return (pix[r0 * w + c0] * (1 - fc) + pix[r0 * w + c0 + 1] * fc) * (1 - fr) + (pix[(r0 + 1) * w + c0] * (1 - fc) + pix[(r0 + 1) * w + c0 + 1] * fc) * fr;
            }
            var arc = c.expectedArc;
            bool full = Math.Abs(arc.angleSpan) >= 360;
            var points = new List<MvpPoint2D32f>();
            for (int i = 0; i < c.nCaliper; i++)
            {
                double a = (arc.angleStart + arc.angleSpan * i / (full ? c.nCaliper : Math.Max(1, c.nCaliper - 1))) * Math.PI / 180;
                double dx = Math.Cos(a), dy = -Math.Sin(a), sign = c.searchDir == 0 ? 1 : -1;
                int n = c.searchLen + 1;
                var prof = new double[n];
                for (int k = 0; k < n; k++)
                {
                    double t = sign * (k - c.searchLen / 2.0), x = arc.cx + (arc.radius + t) * dx, y = arc.cy + (arc.radius + t) * dy;
                    int m = Math.Max(1, c.ProjectedLen);
                    for (int j = 0; j < m; j++) { double s = j - (m - 1) / 2.0; prof[k] += Gray(y + s * dx, x - s * dy) / m; }
                }
                int best = -1;
                double bestAmp = Math.Max(c.cpConfig.contrastThresh, 1e-9);
                for (int k = 1; k < n - 1; k++)
                {
                    double d = (prof[k + 1] - prof[k - 1]) / 2;
                    var pol = c.cpConfig.edgeSingle;
                    if (pol == MvpCpEdgePolarity.eLightOnDark && d <= 0 || pol == MvpCpEdgePolarity.eDarkOnLight && d >= 0) continue;
                    if (Math.Abs(d) >= bestAmp) { bestAmp = Math.Abs(d); best = k; }
                }
                if (best < 0) continue;
                double D(int k) => Math.Abs(k <= 0 || k >= n - 1 ? 0 : (prof[k + 1] - prof[k - 1]) / 2);
                double den = D(best - 1) - 2 * D(best) + D(best + 1), off = den != 0 ? Math.Max(-0.5, Math.Min(0.5, 0.5 * (D(best - 1) - D(best + 1)) / den)) : 0;
                double tt = sign * (best + off - c.searchLen / 2.0);
                points.Add(new MvpPoint2D32f { x = (float)(arc.cx + (arc.radius + tt) * dx), y = (float)(arc.cy + (arc.radius + tt) * dy) });
            }
            var fit = new MvpFitLineTool();
            var circle = new MvpCircle();
            float rms = 0;
            for (int drop = 0; ; drop++)
            {
                var pts = points.ToArray();
                if (fit.mvpFitCircle(ref pts, 0, ref circle, ref rms) != 0) return -1;
                if (drop >= c.ignoreNum || points.Count <= 3) break;
                var cc = circle;
                points.Remove(points.OrderByDescending(p => Math.Abs(Math.Sqrt((p.x - cc.cx) * (p.x - cc.cx) + (p.y - cc.cy) * (p.y - cc.cy)) - cc.radius)).First());
            }
            result.circle = circle;
            return 0;
        }
    }
}
