/*
 * Checks the wafer-stage fusion table and calibration save/load through the shared JM1Manager,
 * with MotionFusion area fitting in its own class. Each FusionTests test first rebuilds the table
 * with CalFusion and then queries get_ws_pos. The persistence test saves to a temp folder,
 * replaces the live table, loads it back and saves again to compare files. MotionFusionTests sets
 * five areas, round-trips them under a comma-decimal culture and checks the fitted rigid
 * transforms.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GALVAVO.JM1Params;
using GALVAVO.VisionModule;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    /// <summary>晶圆台融合表与标定的保存、载入（都改 JM1Manager 的同一份状态，放在一个类里顺序执行）</summary>
    public class FusionTests
    {
        private readonly JM1Manager jm1 = JM1Manager.Instance;

        /// <summary>2×2 的晶圆台标定网格（步距 10），两个 X11 位置（0、100）各有一张常量偏差表</summary>
        private void CalFusion(double offset)
        {
            // Grid points are (0,0), (0,10), (10,0), (10,10). Table i shifts them by (offset + 2i,
            // 2·offset + 2i), so offset 1 gives deviation (1, 2) for table 0 and (3, 4) for table
            // 1.
            var initial = new Point[2, 2];
            for (int j = 0; j < 2; j++)
                for (int k = 0; k < 2; k++)
                    initial[j, k] = new Point(j * 10, k * 10);
            var table = new Dictionary<int, Point[,]>();
            for (int i = 0; i < 2; i++)
            {
                table[i] = new Point[2, 2];
                for (int j = 0; j < 2; j++)
                    for (int k = 0; k < 2; k++)
                        table[i][j, k] = new Point(initial[j, k].X + offset + 2 * i, initial[j, k].Y + 2 * offset + 2 * i);
            }
            Directory.CreateDirectory("D:/algorithm/"); // 机台上的算法目录
            // Table keys 0 and 1 go with X11 positions 0 and 100; the last three numbers are
            // passed as they stand.
            Assert.True(jm1.cal_wafer_fusion(table, new List<double> { 0, 100 }, initial, 100, 10, 2));
        }

        [Fact]
        public void WaferStageFusionInterpolatesAndSurvivesSaveLoad()
        {
            CalFusion(1);
            // 焊盘在夹具区内（X=50，两表之间）：偏差 (1,2) 与 (3,4) 的中点
            Assert.True(jm1.get_ws_pos("Cam1", "Cam1", new Point(50, 0), new Point(5, 5), out Point ws));
            // Halfway between 0 and 100 the deviation is the mean (2, 3), added to the pad (5, 5).
            Assert.Equal(7, ws.X, 9);
            Assert.Equal(8, ws.Y, 9);
            // 夹具区外（X=-10）：用第一张表并补上越界的 X
            Assert.True(jm1.get_ws_pos("Cam1", "Cam1", new Point(-10, 0), new Point(5, 5), out ws));
            // Table 0 gives (6, 7), and the 10 by which X lies left of the zone is subtracted: 6 −
            // 10 = −4.
            Assert.Equal(-4, ws.X, 9);
            Assert.Equal(7, ws.Y, 9);
        }

        /// <summary>保存、载入到新状态、再保存，标定与融合表都不丢</summary>
        [Fact]
        public void CalibrationSurvivesSaveLoadSave()
        {
            CalFusion(1);
            string dir = DieImages.NewFolder(), dir2 = DieImages.NewFolder();
            var src = new List<Point> { new Point(0, 0), new Point(1, 0), new Point(0, 1) };
            // Destination X is source X plus 0.25, which the saved XML carries as b2.
            Assert.True(jm1.cal_needle_affine(src, src.Select(p => new Point(p.X + 0.25, p.Y)).ToList()));
            Assert.True(jm1.Save(dir));
            string xml = File.ReadAllText(dir + "\\visionCalib.xml");
            Assert.Contains("<b2>0.25</b2>", xml);

            // 只有一行（1×2）的晶圆台标定网格
            string motion = "1\t2\t\n0\t0\t0\t0\t\n10\t0\t10\t0\t\n";
            // Hand-written wafer-stage files, so Load must read them and the later Save must write
            // the motion text back unchanged.
            File.WriteAllText(Path.Combine(dir, "WaferStageCalibParams.txt"), "真值到Wafer龙门仿射矩阵:\t1\t0\t0\t0\t1\t0\nWafer龙门到真值仿射矩阵:\t1\t0\t0\t0\t1\t0\n标定RowDistance:\t10\n标定ColDistance:\t10\n");
            File.WriteAllText(Path.Combine(dir, "WaferStageCalib#Motion .txt"), motion);

            // Replaces the live table with deviations (5, 10) and (7, 12); getting (7, 8) after
            // Load shows the saved offset-1 table came back.
            CalFusion(5);
            Assert.True(jm1.Load(dir));
            Assert.True(jm1.get_ws_pos("Cam1", "Cam1", new Point(50, 0), new Point(5, 5), out Point ws));
            Assert.Equal(7, ws.X, 9);
            Assert.Equal(8, ws.Y, 9);
            Assert.True(jm1.Save(dir2));
            Assert.Equal(xml, File.ReadAllText(dir2 + "\\visionCalib.xml"));
            Assert.Equal(motion, File.ReadAllText(Path.Combine(dir2, "WaferStageCalib#Motion .txt")));

            // 同一个融合对象载入两次：X11 位置不重复，夹具区右端（X=100）取第二张表
            var fusion = new WaferStageFusion();
            // A second Load on the same object must not add X11 positions twice; at X = 100, table
            // 1's (3, 4) applies, giving (8, 9).
            Assert.True(fusion.Load(dir));
            Assert.True(fusion.Load(dir));
            Assert.True(fusion.GetWsPos("Cam1", "Cam1", new Point(100, 0), new Point(5, 5), out ws));
            Assert.Equal(8, ws.X, 9);
            Assert.Equal(9, ws.Y, 9);
        }

        [Fact]
        public void FillCalibDataFromNearestNeighbours()
        {
            // Point [i, j] sits at X = 10i, Y = 10j; State false marks the points to be filled.
            var pos = new RecheckDiePoint[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    pos[i, j] = new RecheckDiePoint(i * 10, j * 10, true, 0);
            pos[0, 0].State = false;
            pos[1, 1].State = false;
            Assert.True(jm1.FillCalibData(pos, 10, 3, out RecheckDiePoint[,] filled));
            // A good point is passed through unchanged.
            Assert.Equal(20, filled[2, 2].X);
            Assert.Equal(20, filled[2, 2].Y);
            // 角点：X 取同行、Y 取同列最近的好点
            Assert.Equal(0, filled[0, 0].X);
            Assert.Equal(0, filled[0, 0].Y);
            // 内点：同列与同行最近好点按距离加权
            Assert.Equal(5, filled[1, 1].X);
            Assert.Equal(5, filled[1, 1].Y);

            // 同列好点 (1,2) 距 1、同行好点 (2,0) 距 2：近的权重 2/3
            foreach (var p in pos) p.State = true;
            pos[2, 1].State = false;
            pos[2, 2].State = false;
            Assert.True(jm1.FillCalibData(pos, 10, 3, out filled));
            Assert.Equal(40 / 3.0, filled[2, 2].X, 9);
            Assert.Equal(40 / 3.0, filled[2, 2].Y, 9);
            // 整列都是坏点：同列找不到好点，填充失败
            foreach (var p in pos) p.State = p.Y != 20;
            Assert.False(jm1.FillCalibData(pos, 10, 3, out filled));
        }
    }

    public class MotionFusionTests
    {
        [Fact]
        public void AutoSelectPtMovesEachAreaByTheRigidFitOfItsCentrePoints()
        {
            // 四个子区域的刻度范围，各含两个主系点；主系真值 = 刻度绕原点转 1° 再平移 (0.5, -0.3)
            double a = Math.PI / 180, c = Math.Cos(a), s = Math.Sin(a);
            // Rotates by 1° about the origin, then shifts by (0.5, −0.3): the ruler-to-real
            // transform given to area 5.
            Func<Point, Point> move = p => new Point(c * p.X - s * p.Y + 0.5, s * p.X + c * p.Y - 0.3);
            var fusion = new MotionFusion();
            var centreRuler = new List<Point>();
            // Areas 1 to 4 each get two ruler points with real points shifted by (1, 1), plus two
            // centre ruler points collected for area 5.
            for (int k = 1; k <= 4; k++)
            {
                var ruler = new List<Point> { new Point(k * 100, 0), new Point(k * 100 + 50, 50) };
                fusion.Set(k, ruler.Select(p => new Point(p.X + 1, p.Y + 1)).ToList(), ruler);
                centreRuler.Add(new Point(k * 100 + 10, 10));
                centreRuler.Add(new Point(k * 100 + 40, 45));
            }
            fusion.Set(5, centreRuler.Select(move).ToList(), centreRuler);

            string dir = DieImages.NewFolder();
            var loaded = new MotionFusion();
            var culture = CultureInfo.CurrentCulture;
            // Checks that Save and Load agree whatever the decimal separator. The old culture is
            // restored in finally so later tests run under it.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // 小数点为逗号的机台
            try
            {
                fusion.Save(dir);
                loaded.Load(dir);
            }
            finally { CultureInfo.CurrentCulture = culture; }
            Assert.Equal(fusion.Area3Ruler.Select(p => p.Y), loaded.Area3Ruler.Select(p => p.Y));
            Assert.Equal(fusion.CenterReal.Select(p => p.X), loaded.CenterReal.Select(p => p.X));

            Assert.True(loaded.AutoSelectPt("Cam1", "Cam1", "Cam1", "Cam1", out var resRuler, out var resReal));
            Assert.Equal(16, resReal.Count);
            Assert.Equal(loaded.CenterRuler.Last().X, resRuler.Last().X);
            // resReal[4] is area 3's first point, after two points each from areas 1 and 2. Its
            // real point (301, 1), moved by the rigid fit of the centre points, must equal move
            // applied to it.
            var expected = move(new Point(301, 1)); // 区域 3 的第一个点
            Assert.Equal(expected.X, resReal[4].X, 6);
            Assert.Equal(expected.Y, resReal[4].Y, 6);

            Assert.True(loaded.CalMotionRigidAffine(centreRuler, centreRuler.Select(move).ToList(), out double[] rigid));
            // The fit array is translation X, Y, then the 2 × 2 rotation row by row, compared
            // after rounding to 9 decimals.
            Assert.Equal(new[] { 0.5, -0.3, c, -s, s, c }.Select(v => Math.Round(v, 9)), rigid.Select(v => Math.Round(v, 9)));
            Assert.True(loaded.ReFreshMotionRealPt(new List<Point> { new Point(2, 3) }, rigid, out var moved));
            Assert.Equal(move(new Point(2, 3)).Y, moved[0].Y, 9);

            // Area 6 is out of range, and a single point pair is too few for a rigid fit.
            Assert.Throws<ArgumentOutOfRangeException>(() => fusion.Set(6, new List<Point>(), new List<Point>()));
            Assert.Throws<Exception>(() => fusion.CalMotionRigidAffine(new List<Point> { new Point(0, 0) }, new List<Point> { new Point(0, 0) }, out _));
        }
    }
}
