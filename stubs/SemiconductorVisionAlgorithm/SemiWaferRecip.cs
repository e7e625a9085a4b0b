// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using MvkDotNet.Common.Params;
using SemiconductorVisionAlgorithm.SemiParams;
using static SemiconductorVisionAlgorithm.SemiWaferRecip.RecipeFile;

namespace SemiconductorVisionAlgorithm.SemiWaferRecip
{
    /// <summary>模板（形状模型）参数：写入模板文件夹的 model.ini</summary>
    public class ModelShape : IDisposable
    {
        internal List<Rectangle1> MatchRoi = new List<Rectangle1>();
        internal List<Rectangle1> Mask = new List<Rectangle1>();

        /// <summary>模板区域、掩膜区域、金字塔层数（0 为自动）、起始角度与角度范围（度）、极性（"use_polarity" 区分亮暗）</summary>
        public void SetModelParam(string filePath, List<Rectangle1> matchRoi, List<Rectangle1> mask, int numLevels, int angleStart, int angleExtent, string metric)
        {
            MatchRoi = matchRoi?.ToList() ?? new List<Rectangle1>();
            Mask = mask?.ToList() ?? new List<Rectangle1>();
            Update(Path.Combine(filePath, Ini), new Dictionary<string, string>
            {
                ["NumLevels"] = numLevels.ToString(),
                ["AngleStart"] = angleStart.ToString(),
                ["AngleExtent"] = angleExtent.ToString(),
                ["Metric"] = metric ?? "use_polarity",
                ["Mask"] = string.Join(";", Mask.Select(Rect)),
            });
        }

        /// <summary>搜索区域（全 0 表示整幅图像）、最小分数、匹配个数</summary>
        public void SetMatchingParam(string filePath, Rectangle1 searchRoi, double minScore, int numMatches)
        {
            Update(Path.Combine(filePath, Ini), new Dictionary<string, string>
            {
                ["SearchRoi"] = Rect(searchRoi ?? new Rectangle1()),
                ["MinScore"] = F(minScore),
                ["NumMatches"] = numMatches.ToString(),
            });
        }

        public void Dispose() { }
    }

    /// <summary>卡尺配方：参数由 CreateCaliper 写入模板文件夹的 caliper.ini</summary>
    public class CaliperBase
    {
        internal Dictionary<string, string> Values = new Dictionary<string, string>();

        private void Set(string kind, int numMeasures, int length1, int length2, int sigma, double threshold, int numInstances, int length3, string transition, bool flag)
        {
            Values = new Dictionary<string, string>
            {
                ["Type"] = kind,
                ["NumMeasures"] = numMeasures.ToString(),
                ["Length1"] = length1.ToString(),
                ["Length2"] = length2.ToString(),
                ["Sigma"] = sigma.ToString(),
                ["Threshold"] = F(threshold),
                ["NumInstances"] = numInstances.ToString(),
                ["Length3"] = length3.ToString(),
                ["Transition"] = transition,
                ["Flag"] = flag.ToString(),
            };
        }

        /// <summary>圆卡尺：圆以模板图像坐标给出（行、列、半径）</summary>
        public void SetCaliperParam(string filePath, int numMeasures, int length1, int length2, int sigma, double threshold, int numInstances, int length3, string transition, bool flag, Circle circle)
        {
            Set("circle", numMeasures, length1, length2, sigma, threshold, numInstances, length3, transition, flag);
            Values["Circle"] = string.Join(",", new[] { circle.Row, circle.Col, circle.Radius }.Select(F));
        }

        /// <summary>直线卡尺：每条线段以模板图像坐标给出（起点行、列，终点行、列）</summary>
        public void SetCaliperParam(string filePath, int numMeasures, int length1, int length2, int sigma, double threshold, int numInstances, int length3, string transition, bool flag, List<LineSeg> lines)
        {
            Set("lines", numMeasures, length1, length2, sigma, threshold, numInstances, length3, transition, flag);
            Values["Lines"] = string.Join(";", lines.Select(l => string.Join(",", new[] { l.Start_X, l.Start_Y, l.End_X, l.End_Y }.Select(F))));
        }
    }

    /// <summary>圆卡尺配方</summary>
    public class CaliperCirc1 : CaliperBase { }

    /// <summary>四边直线卡尺配方</summary>
    public class CaliperLine4 : CaliperBase { }

    /// <summary>按匹配位姿放置模板区域</summary>
    public class TemplateRake
    {
        /// <summary>把模板区域（相对模板参考点 template）按每个位姿（行、列、弧度）旋转平移，输出各自的外接矩形</summary>
        public bool FixtureTemplates(MvpImage modelImage, Rectangle1 modelRegion, Template template, double[] rows, double[] cols, double[] angles, out Rectangle1[] regions)
        {
            regions = null;
            if (modelRegion == null || template == null || rows == null || cols == null || angles == null || rows.Length != cols.Length || rows.Length != angles.Length) return false;
            regions = new Rectangle1[rows.Length];
            for (int i = 0; i < rows.Length; i++)
                regions[i] = NccMatcher.Place(modelRegion.Start_X, modelRegion.Start_Y, modelRegion.End_X, modelRegion.End_Y, template.X, template.Y, rows[i], cols[i], angles[i] - template.Phi);
            return true;
        }
    }

    /// <summary>晶圆配方：建模板、建卡尺、模板匹配</summary>
    public class WaferRecips
    {
        public static WaferRecips Instance { get; } = new WaferRecips();

        /// <summary>从图像中按模板区域裁下模板图像（model.pgm），并记下裁剪位置与参考点（模板区域外接矩形的中心）</summary>
        public void CreateModel(string filePath, Camera image, ModelShape model)
        {
            if (!Directory.Exists(filePath)) throw new DirectoryNotFoundException("模板文件夹不存在：" + filePath);
            var rois = model.MatchRoi.Count > 0 ? model.MatchRoi : new List<Rectangle1> { new Rectangle1(0, 0, image.Height - 1, image.Width - 1) };
            int r1 = Math.Max(0, (int)Math.Round(rois.Min(r => Math.Min(r.Start_X, r.End_X)))), c1 = Math.Max(0, (int)Math.Round(rois.Min(r => Math.Min(r.Start_Y, r.End_Y))));
            int r2 = Math.Min(image.Height - 1, (int)Math.Round(rois.Max(r => Math.Max(r.Start_X, r.End_X)))), c2 = Math.Min(image.Width - 1, (int)Math.Round(rois.Max(r => Math.Max(r.Start_Y, r.End_Y))));
            if (r2 < r1 || c2 < c1) throw new ArgumentException("模板区域在图像之外");
            int w = c2 - c1 + 1, h = r2 - r1 + 1;
            var cut = new byte[w * h];
            for (int r = 0; r < h; r++) Array.Copy(image.Data, (r + r1) * image.Width + c1, cut, r * w, w);
            WritePgm(Path.Combine(filePath, Image), w, h, cut);
            Update(Path.Combine(filePath, Ini), new Dictionary<string, string>
            {
                ["CutRow"] = r1.ToString(),
                ["CutCol"] = c1.ToString(),
                ["RefRow"] = F((rois.Min(r => Math.Min(r.Start_X, r.End_X)) + rois.Max(r => Math.Max(r.Start_X, r.End_X))) / 2),
                ["RefCol"] = F((rois.Min(r => Math.Min(r.Start_Y, r.End_Y)) + rois.Max(r => Math.Max(r.Start_Y, r.End_Y))) / 2),
                ["ModelRoi"] = string.Join(";", rois.Select(q => Rect(new Rectangle1(Math.Max(r1, q.Start_X), Math.Max(c1, q.Start_Y), Math.Min(r2, q.End_X), Math.Min(c2, q.End_Y))))),
            });
        }

        /// <summary>把卡尺配方写入模板文件夹的 caliper.ini</summary>
        public void CreateCaliper(string filePath, CaliperBase caliper)
        {
            if (!Directory.Exists(filePath)) throw new DirectoryNotFoundException("模板文件夹不存在：" + filePath);
            File.WriteAllLines(Path.Combine(filePath, Caliper), caliper.Values.Select(kv => kv.Key + "=" + kv.Value));
        }

        /// <summary>读回模板：参考点位姿、模板图像、模板区域（原图坐标）；读不到时返回 false</summary>
        public bool load_model_hobj(string fileName, out Template template, out MvpImage modelImage, out List<Rectangle1> modelRegions)
        {
            template = null; modelImage = null; modelRegions = null;
            string dir = File.Exists(fileName) ? Path.GetDirectoryName(fileName) : fileName;
            if (!File.Exists(Path.Combine(dir, Ini)) || !File.Exists(Path.Combine(dir, Image))) return false;
            var m = NccModel.Load(dir);
            template = new Template(m.RefRow, m.RefCol, 0);
            modelRegions = m.Regions.Count > 0 ? m.Regions : new List<Rectangle1> { new Rectangle1(m.Row0, m.Col0, m.Row0 + m.Image.H - 1, m.Col0 + m.Image.W - 1) };
            var bytes = m.Image.P.Select(v => (byte)v).ToArray();
            modelImage = new MvpImage();
            modelImage.MvpGenImageConst(MvpImgDataType.Byte, m.Image.W, m.Image.H);
            MvpImgDataType type = MvpImgDataType.Byte;
            IntPtr ptr = modelImage.MvpGetImagePointer1(ref type, out int height, out int width);
            Marshal.Copy(bytes, 0, ptr, width * height);
            return true;
        }

        /// <summary>最佳匹配：位姿（X 行、Y 列、Phi 弧度，图像中逆时针为正）、分数（归一化相关系数）与外接矩形；0 成功，1 没有实例达到最小分数</summary>
        public int match_image(Camera image, string modelPath, out Template template, out double score, out Rectangle1 rect, out List<Circle> circles, out List<LineSeg> lines, out List<Rectangle2> rects2)
        {
            circles = new List<Circle>(); lines = new List<LineSeg>(); rects2 = new List<Rectangle2>();
            var matcher = new NccMatcher(NccModel.Load(modelPath), image);
            var hits = matcher.Find(1);
            if (hits.Count == 0)
            {
                template = new Template(); score = 0; rect = new Rectangle1();
                return 1;
            }
            template = new Template(hits[0].Row, hits[0].Col, hits[0].Angle);
            score = hits[0].Score;
            rect = matcher.Box(hits[0]);
            return 0;
        }

        /// <summary>所有不低于最小分数、且不与更好实例重叠的实例（按分数从高到低）；一个都没有时返回 false</summary>
        public bool match_multi_0bject(Camera image, string dir, out double[] rows, out double[] cols, out double[] angles, out double[] score)
            => match_multi_0bject(image, dir, out rows, out cols, out angles, out score, out _);

        /// <summary>同上，另给出每个实例的外接矩形</summary>
        public bool match_multi_0bject(Camera image, string dir, out double[] rows, out double[] cols, out double[] angles, out double[] score, out List<Rectangle1> contours)
        {
            var model = NccModel.Load(dir);
            var matcher = new NccMatcher(model, image);
            var hits = matcher.Find(model.NumMatches > 1 ? model.NumMatches : 0);
            rows = hits.Select(h => h.Row).ToArray();
            cols = hits.Select(h => h.Col).ToArray();
            angles = hits.Select(h => h.Angle).ToArray();
            score = hits.Select(h => h.Score).ToArray();
            contours = hits.Select(matcher.Box).ToList();
            return hits.Count > 0;
        }
    }
}
