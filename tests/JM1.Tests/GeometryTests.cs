/*
 * Checks JM1Manager's geometry helpers on small point sets whose results can be worked by hand. It
 * then covers firstdie_start_confirm's corner choice and the text written by save_pos_offsets and
 * pos_verify.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    public class GeometryTests
    {
        private readonly JM1Manager jm1 = JM1Manager.Instance;

        [Fact]
        public void LineFitsDistancesAndIntersections()
        {
            // y = 2x + 1 上的点到拟合线的距离为 0；偏离的点按在线上方、下方分正负
            jm1.FitLine(new double[] { 0, 1, 2, 3, 4 }, new double[] { 1, 3, 5, 7, 9 }, out double[] d0, out double slope, out double intercept);
            Assert.Equal(2, slope, 9);
            Assert.Equal(1, intercept, 9);
            Assert.All(d0, d => Assert.Equal(0, d, 9));
            jm1.FitLine(new double[] { 0, 1, 2, 3 }, new double[] { 0, 0, 1, 0 }, out double[] d1, out _, out _);
            Assert.True(d1[2] > 0 && d1[3] < 0);

            // 垂直度：过第一条线首点的垂线，第二组点到它的有向距离
            jm1.CalStaight(new double[] { 0, 1, 2 }, new double[] { 0, 1, 2 }, new double[] { 1, -1 }, new double[] { 1, 1 }, out double[] perp);
            Assert.Equal(Math.Sqrt(2), Math.Abs(perp[0]), 9);
            Assert.Equal(0, perp[1], 9);

            // Each value minus the first: 3 → 0, 4 → 1, 2.5 → −0.5; with one value nothing is
            // returned.
            jm1.CalParallel(new double[] { 3, 4, 2.5 }, out double[] par);
            Assert.Equal(new[] { 0, 1, -0.5 }, par);
            jm1.CalParallel(new double[] { 3 }, out par);
            Assert.Empty(par);

            // Directions (1, 0) and (0, 4) are at right angles, and the result is in degrees.
            Assert.Equal(90, JM1Manager.CalculateAngle(new Point(0, 0), new Point(1, 0), new Point(5, 5), new Point(5, 9)), 9);

            var pts = new List<Point> { new Point(0, 0.5), new Point(3, 1.9), new Point(6, -0.3) };
            Assert.Equal(2, jm1.FindPointsNearLine(new Point(0, 0), new Point(10, 0), pts, 2.5).Count);

            // 一条水平线与一条竖直线
            var p = jm1.CalculateIntersection(new List<Point> { new Point(0, 2), new Point(5, 2), new Point(9, 2) },
                                              new List<Point> { new Point(4, -1), new Point(4, 7), new Point(4, 3) });
            Assert.Equal(4, p.X, 4);
            Assert.Equal(2, p.Y, 4);

            // 行向上、列向右各 1：45°
            Assert.True(jm1.calculate_line_angle(new Point(0, 0), new Point(-1, 1), out double deg));
            Assert.Equal(45, deg, 9);
        }

        [Fact]
        public void FirstDieStartConfirm()
        {
            // 3×3 芯片：行 100/150/200，列 200/260/320（像素）；芯片间距换成真实尺寸
            double[] rows = { 100, 100, 100, 150, 150, 150, 200, 200, 200 };
            double[] cols = { 200, 260, 320, 200, 260, 320, 200, 260, 320 };
            // Pitch in real units: 60 columns × 0.005 = 0.3 in X, 50 rows × 0.005 = 0.25 in Y.
            double dphX = 60 * 0.005, dphY = 50 * 0.005;
            // (102, 203) lies by die (100, 200), which is corner 1, so the given position is kept.
            Assert.True(jm1.firstdie_start_confirm("Cam1", new Point(102, 203), 1, dphX, dphY, rows, cols, out bool changed, out Point pix));
            Assert.False(changed);
            Assert.Equal(102, pix.X);
            // The middle die is not corner 1, so the position moves to the top-left die (100,
            // 200). Corner 4 gives the bottom-right die (200, 320), and corner 5 throws.
            Assert.True(jm1.firstdie_start_confirm("Cam1", new Point(150, 260), 1, dphX, dphY, rows, cols, out changed, out pix));
            Assert.True(changed);
            Assert.Equal(100, pix.X, 4);
            Assert.Equal(200, pix.Y, 4);
            Assert.True(jm1.firstdie_start_confirm("Cam1", new Point(150, 260), 4, dphX, dphY, rows, cols, out changed, out pix));
            Assert.Equal(200, pix.X, 4);
            Assert.Equal(320, pix.Y, 4);
            Assert.Throws<Exception>(() => jm1.firstdie_start_confirm("Cam1", new Point(0, 0), 5, dphX, dphY, rows, cols, out _, out _));
        }

        [Fact]
        public void OffsetAndVerifyFiles()
        {
            string dir = DieImages.NewFolder();
            Assert.True(jm1.save_pos_offsets(dir, new List<Point> { new Point(1, 2) }, new List<Point> { new Point(0.5, 2.25) }));
            // One line: first point, second point, then first minus second: 1 − 0.5 = 0.5, 2 −
            // 2.25 = −0.25. Empty lists return false.
            Assert.Equal("1\t2\t0.5\t2.25\t0.5\t-0.25", File.ReadAllText(Path.Combine(dir, "CalibPosOffsets.txt")).Trim());
            Assert.False(jm1.save_pos_offsets(dir, new List<Point>(), new List<Point>()));

            jm1.pos_verify(dir, new List<Point> { new Point(1, 1) }, new List<Point> { new Point(1.5, 0.75) });
            // The second list's point comes first here, then the first's, then second minus first.
            // Lists of unequal length write the failure text instead.
            Assert.Equal("1.5\t0.75\t1\t1\t0.5\t-0.25", File.ReadAllText(Path.Combine(dir, "WsPos_Verify.txt")).Trim());
            jm1.pos_verify(dir, new List<Point> { new Point(1, 1) }, new List<Point>());
            Assert.Equal("坐标长度不等，验证失败", File.ReadAllText(Path.Combine(dir, "WsPos_Verify.txt")).Trim());
        }
    }
}
