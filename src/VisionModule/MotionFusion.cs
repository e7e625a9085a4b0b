/*
 * Keeps five paired point sets, a center set and four area sets, each holding "real" points and
 * their matching "ruler" points. The sets are filled by Set or Load and written out by Save.
 * AutoSelectPt needs all ten lists filled first. It sorts the center points into areas using the
 * bounding box of each area's ruler points. It then fits one rigid transform per area from
 * calibrated values to center real values, moves each area's real points by that transform, and
 * appends the center set unchanged.
 */
using MvkDotNet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiComAlgorithm;
using static SemiconductorVisionAlgorithm.SemiDebug.ErrorLog;

namespace GALVAVO.VisionModule
{
    public class MotionFusion
    {
        public MotionFusion() { }

        /// <summary>
        /// Axis-aligned bounds where Left/Right are the smallest and largest X and Top/Bottom the
        /// smallest and largest Y, as filled by GetBoundingRect.
        /// </summary>
        public struct RectD
        {
            public double Left, Top, Right, Bottom;
        }

        /// <summary>
        /// Finds the extreme X and Y over all points in one pass. For (1,5), (3,2) the result is
        /// Left 1, Top 2, Right 3, Bottom 5.
        /// </summary>
        public static RectD GetBoundingRect(List<SemiconductorVisionAlgorithm.SemiParams.Point> points)
        {
            // The start values make the first point set every edge. An empty list keeps them,
            // giving an inverted rect (Left greater than Right) that IsPointInRect rejects for
            // every finite point.
            double l = double.MaxValue, t = double.MaxValue;
            double r = double.MinValue, b = double.MinValue;
            foreach (var p in points) {
                if (p.X < l) l = p.X;
                if (p.Y < t) t = p.Y;
                if (p.X > r) r = p.X;
                if (p.Y > b) b = p.Y;
            }
            return new RectD { Left = l, Top = t, Right = r, Bottom = b };
        }

        /// <summary>返回点是否在矩形内（含边界容差）</summary>
        public static bool IsPointInRect(SemiconductorVisionAlgorithm.SemiParams.Point p, RectD r, double eps = 1e-6)
        {
            // The eps margin widens the box on all four sides. With Right = 10, X = 10.0000005
            // still counts as inside, while 10.00001 does not.
            return p.X >= r.Left - eps && p.X <= r.Right + eps &&
                   p.Y >= r.Top - eps && p.Y <= r.Bottom + eps;
        }

        /// <summary>把 5 个 List&lt;Point&gt; 拼成一个大结果列表，顺序 1→2→3→4→5</summary>
        public static List<SemiconductorVisionAlgorithm.SemiParams.Point> MergeLists(
            List<SemiconductorVisionAlgorithm.SemiParams.Point> l1,
            List<SemiconductorVisionAlgorithm.SemiParams.Point> l2,
            List<SemiconductorVisionAlgorithm.SemiParams.Point> l3,
            List<SemiconductorVisionAlgorithm.SemiParams.Point> l4,
            List<SemiconductorVisionAlgorithm.SemiParams.Point> l5)
        {
            // The capacity is preallocated to the total count, so the five appends do not regrow
            // the list. Any null argument throws at this Count access.
            var result = new List<SemiconductorVisionAlgorithm.SemiParams.Point>(
                             l1.Count + l2.Count + l3.Count + l4.Count + l5.Count);
            result.AddRange(l1);
            result.AddRange(l2);
            result.AddRange(l3);
            result.AddRange(l4);
            result.AddRange(l5);
            return result;
        }


        /// <summary>
        /// Index 1 to 4 selects Area1 to Area4 and index 5 selects the center set. Anything else
        /// throws before any list is touched.
        /// </summary>
        public void Set(int index,
                List<SemiconductorVisionAlgorithm.SemiParams.Point> real,
                List<SemiconductorVisionAlgorithm.SemiParams.Point> ruler)
        {
            if (real == null || ruler == null) throw new ArgumentNullException("real / ruler 不能为空");

            switch (index)
            {
                case 1: Copy(real, ruler, Area1Real, Area1Ruler); break;
                case 2: Copy(real, ruler, Area2Real, Area2Ruler); break;
                case 3: Copy(real, ruler, Area3Real, Area3Ruler); break;
                case 4: Copy(real, ruler, Area4Real, Area4Ruler); break;
                case 5: Copy(real, ruler, CenterReal, CenterRuler); break;
                default: throw new ArgumentOutOfRangeException("index", "index 只能是 1~5");
            }
        }

        /// <summary>
        /// 先清空目标 List，再把源内容 AddRange 进去
        /// </summary>
        private static void Copy(List<SemiconductorVisionAlgorithm.SemiParams.Point> srcReal,
                                 List<SemiconductorVisionAlgorithm.SemiParams.Point> srcRuler,
                                 List<SemiconductorVisionAlgorithm.SemiParams.Point> dstReal,
                                 List<SemiconductorVisionAlgorithm.SemiParams.Point> dstRuler)
        {
            // Clearing before appending replaces the stored pair instead of extending it. Because
            // of this, passing one of this object's own lists as the source leaves that list
            // empty.
            dstReal.Clear();
            dstRuler.Clear();
            dstReal.AddRange(srcReal);
            dstRuler.AddRange(srcRuler);
        }

        /// <summary>
        /// 五个原始数据
        /// </summary>
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> CenterReal = new();
        /// <summary>
        /// These fields are public and start empty. Set, Load and Copy change them in place, so any
        /// outside reference to a list sees later updates.
        /// </summary>
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> CenterRuler = new();
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> Area1Real = new();
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> Area1Ruler = new();
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> Area2Real = new();
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> Area2Ruler = new();
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> Area3Real = new();
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> Area3Ruler = new();
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> Area4Real = new();
        public List<SemiconductorVisionAlgorithm.SemiParams.Point> Area4Ruler = new();

        /// <summary>
        /// Writes one file per set and overwrites existing files. Center.txt is written first,
        /// while Set uses index 5 for the center set.
        /// </summary>
        public void Save(string folder)
        {
            // This does nothing if the folder already exists. Without it, StreamWriter would fail
            // on a new folder path.
            Directory.CreateDirectory(folder);

            SaveOne(Path.Combine(folder, "Center.txt"), CenterReal, CenterRuler);
            SaveOne(Path.Combine(folder, "Area1.txt"), Area1Real, Area1Ruler);
            SaveOne(Path.Combine(folder, "Area2.txt"), Area2Real, Area2Ruler);
            SaveOne(Path.Combine(folder, "Area3.txt"), Area3Real, Area3Ruler);
            SaveOne(Path.Combine(folder, "Area4.txt"), Area4Real, Area4Ruler);
        }

        /// <summary>
        /// Replaces all ten lists from the files named in Save. A missing file leaves its pair
        /// empty rather than failing.
        /// </summary>
        public void Load(string folder)
        {
            LoadOne(Path.Combine(folder, "Center.txt"), CenterReal, CenterRuler);
            LoadOne(Path.Combine(folder, "Area1.txt"), Area1Real, Area1Ruler);
            LoadOne(Path.Combine(folder, "Area2.txt"), Area2Real, Area2Ruler);
            LoadOne(Path.Combine(folder, "Area3.txt"), Area3Real, Area3Ruler);
            LoadOne(Path.Combine(folder, "Area4.txt"), Area4Real, Area4Ruler);
        }


        // --------- 私有工具 ---------
        private void SaveOne(string path,
                             List<SemiconductorVisionAlgorithm.SemiParams.Point> real,
                             List<SemiconductorVisionAlgorithm.SemiParams.Point> ruler)
        {
            // The using declaration flushes and closes the file when the method returns, including
            // after an exception part way through.
            using var sw = new StreamWriter(path);
            sw.WriteLine("# REAL");
            // Invariant formatting always writes '.' as the decimal mark, so the ',' separator
            // stays unambiguous for LoadOne. Point (1.5, -2) becomes "1.5,-2".
            foreach (var p in real) sw.WriteLine(FormattableString.Invariant($"{p.X},{p.Y}"));
            sw.WriteLine("---");
            sw.WriteLine("# RULER");
            foreach (var p in ruler) sw.WriteLine(FormattableString.Invariant($"{p.X},{p.Y}"));
        }

        private void LoadOne(string path,
                             List<SemiconductorVisionAlgorithm.SemiParams.Point> real,
                             List<SemiconductorVisionAlgorithm.SemiParams.Point> ruler)
        {
            // The lists are cleared even when the file is missing, so stale points never survive a
            // Load.
            real.Clear();
            ruler.Clear();
            if (!File.Exists(path)) return;

            // Points go to the real list until the "---" separator line, then to the ruler list.
            // The "#" header lines are skipped.
            var target = real;
            foreach (var line in File.ReadLines(path))
            {
                var l = line.Trim();
                if (string.IsNullOrEmpty(l)) continue;
                if (l.StartsWith("#")) continue;
                if (l.StartsWith("---")) { target = ruler; continue; }

                var p = l.Split(',');
                // Only the first two comma fields are read. A line with no comma throws
                // IndexOutOfRangeException, and a non-number throws FormatException, leaving the
                // lists partly filled.
                target.Add(new SemiconductorVisionAlgorithm.SemiParams.Point(double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture)));
            }
        }

        /// <summary>
        /// Applies the six-value array to every point through ComAlgorithm.AffineTransPoint2d into
        /// a new list, so the input list is left as it is. It returns true on success; failures are
        /// logged and rethrown.
        /// </summary>
        public bool ReFreshMotionRealPt(List<SemiconductorVisionAlgorithm.SemiParams.Point> realPoints, double[] RigidArray, out List<SemiconductorVisionAlgorithm.SemiParams.Point> newRealPoint)
        {
            newRealPoint = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
            try
            {
                ComAlgorithm.Instance.AffineTransPoint2d(RigidArray, realPoints, ref newRealPoint);
            }
            catch (Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("刷新当前运动系真值失败" + e);
                throw;
            }
   
            return true;
        }

        // 子系真值-> 主系5 个真值 -> 其余4个子系真值 -> 标定玻璃刻度
        //    |                |            同比例缩放   同比例缩放    
        // 子系真值 ->运动系-> 其余4个子系真值 ->标定玻璃刻度
        //                   同比例缩放 同比例缩放 
        // realPoints 运动系记录的真值
        // cenlibRealPt 主系当前的真值
        // 将子系的真值区域与 主系的区域一致
        public  bool CalMotionRigidAffine(
                       List<SemiconductorVisionAlgorithm.SemiParams.Point> curMotionRealPoints,     
                       List<SemiconductorVisionAlgorithm.SemiParams.Point> centerMotionRealPoints,  
                       out double[] rigidAffine)      
        {
            // The array is allocated here so that the out parameter is always assigned, even when
            // the call below throws.
            rigidAffine = new double[6];   // DX DY A B C D
            try
            {
                ComAlgorithm.Instance.VectorToRigid(curMotionRealPoints, centerMotionRealPoints, ref rigidAffine);
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("计算运动系刚性变换失败" + e);
                // The new exception carries the original only as message text, not as
                // InnerException.
                throw new Exception("计算运动系刚性变换失败" + e);
            }
           
        }


        /// <summary>
        /// Both outputs are built in the same block order: Area1 to Area4, then the center set.
        /// Index i in resReal therefore pairs with index i in resRuler as long as each area's real
        /// and ruler lists have equal length. CenterReal must hold at least as many points as
        /// CenterRuler, because both are indexed by k.
        /// </summary>
        public bool AutoSelectPt(string Area1ID, string Area2ID, string Area3ID, string Area4ID, out List<SemiconductorVisionAlgorithm.SemiParams.Point> resRuler, out List<SemiconductorVisionAlgorithm.SemiParams.Point> resReal)
        {
            resRuler = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
            resReal = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
            try
            {
                /***********  暂存容器 ***********/
                var cArea1LibRealPt = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
                var cArea2LibRealPt = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
                var cArea3LibRealPt = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
                var cArea4LibRealPt = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();

                var curCenLibRealPt = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
                var curArea1LibRealPt = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
                var curArea2LibRealPt = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
                var curArea3LibRealPt = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();

                /*************  刻度边界  *************/
                var b1 = GetBoundingRect(Area1Ruler);
                // These boxes decide which area each center ruler point is assigned to.
                var b2 = GetBoundingRect(Area2Ruler);
                var b3 = GetBoundingRect(Area3Ruler);
                var b4 = GetBoundingRect(Area4Ruler);

                /************* 逐点分拣 *************/
                for (int k = 0; k < CenterRuler.Count; ++k)
                {
                    // Each center ruler point goes to the first box that contains it, checked in
                    // order 1 to 4. A point in the overlap of b1 and b2 goes only to area 1, and a
                    // point inside no box is left out of every fit.
                    var rl = CenterRuler[k];
                    if (IsPointInRect(rl, b1)){ // 如果主系刻度点 rl 是否在区域1 内

                        curCenLibRealPt.Add(CenterReal[k]);//因为标定可以沿用

                        SemiconductorVisionAlgorithm.SemiParams.Point center_cur = default;

                        // 计算主系当前真值 center_cur 中的标定使用时子系统研磨后的真值 Area1ID  得到 center_cur
                        CalibManager.Instance.get_real_by_ruler(Area1ID, Area1ID, rl, ref center_cur);                                         
                        cArea1LibRealPt.Add(center_cur);
                    }
                    else if (IsPointInRect(rl, b2)){
                        // Each matched point goes into two lists: the center real value here, and
                        // the calibrated value below. Both lists grow together, so they stay
                        // paired by index for the fit.
                        curArea1LibRealPt.Add(CenterReal[k]);

                        SemiconductorVisionAlgorithm.SemiParams.Point center_cur = default;
                        CalibManager.Instance.get_real_by_ruler(Area2ID, Area2ID, rl, ref center_cur);
                        cArea2LibRealPt.Add(center_cur);
                    }
                    else if (IsPointInRect(rl, b3)){
                        curArea2LibRealPt.Add(CenterReal[k]);
 
                        SemiconductorVisionAlgorithm.SemiParams.Point center_cur = default;
                        CalibManager.Instance.get_real_by_ruler(Area3ID, Area3ID, rl, ref center_cur);
                        cArea3LibRealPt.Add(center_cur);
                    }
                    else  if (IsPointInRect(rl, b4)){
                        curArea3LibRealPt.Add(CenterReal[k]);

                        SemiconductorVisionAlgorithm.SemiParams.Point center_cur = default;
                        CalibManager.Instance.get_real_by_ruler(Area4ID , Area4ID, rl, ref center_cur);
                        cArea4LibRealPt.Add(center_cur);
                    }
                }

                /* ---------- 一次性产出 4 组刚性变换 ---------- */
                CalMotionRigidAffine(cArea1LibRealPt, curCenLibRealPt, out var rigidA1);
                // Each call fits one area from its calibrated values and the center real values
                // collected for the same ruler points. Any failure throws out of the method here.
                CalMotionRigidAffine(cArea2LibRealPt, curArea1LibRealPt, out var rigidA2);
                CalMotionRigidAffine(cArea3LibRealPt, curArea2LibRealPt, out var rigidA3);
                CalMotionRigidAffine(cArea4LibRealPt, curArea3LibRealPt, out var rigidA4);

               
                // 运动系渲染点位
                ReFreshMotionRealPt(Area1Real, rigidA1 ,out var curArea1Real );
                // Each area's stored real points are moved by that area's transform, while
                // CenterReal is passed on unchanged.
                ReFreshMotionRealPt(Area2Real, rigidA2, out var curArea2Real);
                ReFreshMotionRealPt(Area3Real, rigidA3, out var curArea3Real);
                ReFreshMotionRealPt(Area4Real, rigidA4, out var curArea4Real);

                // The ruler merge below uses the same order, so the two results line up block by
                // block.
                resReal =MergeLists(curArea1Real, curArea2Real, curArea3Real, curArea4Real, CenterReal);

                resRuler = MergeLists(Area1Ruler, Area2Ruler, Area3Ruler, Area4Ruler, CenterRuler);

                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("计算运动系融合点位失败" + e);
                // The rethrown message leaves out the original exception, which is kept only in
                // the log written above.
                throw new Exception("计算运动系融合点位失败" );
            }
            
        }

    }
}
