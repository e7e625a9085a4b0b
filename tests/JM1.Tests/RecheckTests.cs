/*
 * Checks matching of found dies to wafer-map points, the recheck map kept on the shared
 * JM1Manager, and the single-die recheck. Pads builds the map as row → column → point, all marked
 * good.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GALVAVO.JM1Params;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    public class RecheckTests
    {
        static readonly JM1Manager Jm = JM1Manager.Instance;

        /// <summary>
        /// X follows the column and Y the row: Pads(2, 3, 2, 10, 5)[1][2] is (14, 7).
        /// </summary>
        static Dictionary<int, Dictionary<int, RecheckDiePoint>> Pads(int rows, int cols, double pitch, double x0, double y0) =>
            Enumerable.Range(0, rows).ToDictionary(i => i, i => Enumerable.Range(0, cols)
                .ToDictionary(j => j, j => new RecheckDiePoint(x0 + pitch * j, y0 + pitch * i, true, 0)));

        [Fact]
        public void CalDieOffset_MatchesDiesToMapPoints()
        {
            var map = Pads(2, 3, 2, 10, 5);
            map[1][1].State = false;                                  // 此处不应有芯片
            double r = Math.PI / 180;
            // (列, 行, 角度)：芯片偏移 (+0.1, -0.05)；(0,0) 附近第二颗芯片；(0,2) 上一颗 30° 的芯片；空位 (1,1) 上一颗
            var dies = new[] { (10.1, 4.95, 0.0), (10.3, 5.0, 0.0), (12.1, 4.95, 0.2 * r), (14.1, 4.95, 30 * r),
                               (10.1, 6.95, 0.0), (12.1, 6.95, 0.0), (14.1, 6.95, 0.0) };
            // Die Y values go in as rows and X as columns, with angles in radians.
            Assert.True(Jm.CalDieOffset(map, dies.Select(d => d.Item2).ToArray(), dies.Select(d => d.Item1).ToArray(),
                dies.Select(d => d.Item3).ToArray(), 2, 3, 0.5, 0, 1, out List<MapMatchResult> res));
            // Only the first die near (0, 0) matches; the 30° die at (0, 2) and the die on the
            // disabled (1, 1) give no result. Each match shows the drawn offset.
            Assert.Equal(new[] { (0, 0), (0, 1), (1, 0), (1, 2) }, res.Select(m => (m.Row, m.Col)));
            Assert.All(res, m => { Assert.Equal(0.1, m.XOffset, 9); Assert.Equal(-0.05, m.YOffset, 9); });
            Assert.Equal(14.0, res[3].MapPoint.X);
            Assert.Equal(14.1, res[3].CurPoint.X);
            Assert.Equal("计算die补偿值失败", Assert.Throws<Exception>(() =>
                Jm.CalDieOffset(map, new double[0], new double[0], new double[0], 2, 3, 0.5, 0, 1, out _)).Message);

            // 查找区域的下限低于网格下限：只查网格内的格子
            var grid = new Grid(0, 0, 10, 10, 5, 5, new List<RecheckDiePoint> { new(1, 1, true, 0), new(9, 9, true, 0) });
            // Only (1, 1) falls in the region; (9, 9) lies outside it.
            Assert.Equal(1.0, grid.GetPointsInRegion(-5, -5, 2, 2).Single().X);
            Assert.Equal(1.0, grid.GetPointsInRegionFirst(-5, 0, 2, 2).Single().X);
        }

        [Fact]
        public void RecheckPosRGB_AssignsDiesToPads_SavesAndClears()
        {
            // Recheck state lives on the shared instance, so it is cleared first. A second
            // identical call before clearing comes back as an ApplicationException.
            Assert.True(Jm.ClearRecheckdiepos());
            var pads = Pads(2, 2, 3, 0, 0);
            // With pitch 3 the pads sit at X = 3j, Y = 3i. (0.1, 0.1) and (3.2, 0) land on [0][0]
            // and [0][1], while (10, 10) matches no pad and goes to the extra list.
            var inner = new List<RecheckDiePoint> { new(0.1, 0.1, true, 0), new(3.2, 0, true, 0), new(3.01, 3, true, 0), new(10, 10, true, 0) };
            var edge = new List<RecheckDiePoint> { new(0, 3.1, true, 0), new(0.02, 3.1, true, 0) };   // 同一颗芯片在两次拍照中都出现
            var exist = new List<RecheckDiePoint> { new(3, 3, true, 0) };                              // 已贴过
            Assert.True(Jm.recheck_posRGB(edge, inner, 0.05, exist, pads, 3, 2, 2));
            Assert.True(Jm.GetRecheckdiepos(out var map, out var expos));
            Assert.Equal((0.1, 0.1, true), (map[0][0].X, map[0][0].Y, map[0][0].State));
            Assert.Equal((3.2, 0.0, true), (map[0][1].X, map[0][1].Y, map[0][1].State));
            // The two edge points are 0.02 apart, within 0.05, and come back as their mean (0.01,
            // 3.1) on [1][0].
            Assert.Equal(0.01, map[1][0].X, 9);
            Assert.Equal(3.1, map[1][0].Y, 9);
            Assert.False(map[1][1].State);
            Assert.Equal((10.0, 10.0), expos.Select(d => (d.X, d.Y)).Single());
            Assert.IsType<ApplicationException>(Record.Exception(() => Jm.recheck_posRGB(edge, inner, 0.05, exist, pads, 3, 2, 2)));

            string dir = DieImages.NewFolder();
            Assert.True(Jm.SaveRechecktxt(map, 2, 2, dir + "/rc"));
            string[] lines = File.ReadAllLines(dir + "/rc#WaferMap.txt");
            // The last line is the unfilled pad [1][1], written as 0, 0, false. The extra-position
            // file has (10, 10) on its second line.
            Assert.Equal(5, lines.Length);
            Assert.Equal("0\t0\tfalse\t", lines[4]);
            Assert.Equal("10\t10\tTrue\t", File.ReadAllLines(dir + "/rcEXPos#WaferMap.txt")[1]);
            // Passing 3 rows for a 2-row map fails with a message starting with that text.
            Assert.StartsWith("保存复检die txt 文件失败", Assert.Throws<ApplicationException>(() => Jm.SaveRechecktxt(map, 3, 2, dir + "/bad")).Message);

            Assert.True(Jm.ClearRecheckdiepos());
            Jm.GetRecheckdiepos(out map, out expos);
            Assert.Empty(map);
            Assert.Empty(expos);
        }

        [Theory]
        [InlineData(3, true)]    // 芯片相距 1 < 3 / 2.5
        [InlineData(2, false)]   // 芯片相距 1 >= 2 / 2.5
        public void RecheckSingleDie_OkWhenADieIsNearThePad(double padPitch, bool ok)
        {
            Assert.True(Jm.recheck_singledie(new Point(0, 0), new List<Point> { new(5, 5), new(1, 0) }, padPitch, out bool isOk));
            Assert.Equal(ok, isOk);
        }

        [Fact]
        public void RecheckSingleDie_NoDieList_Throws()
        {
            Assert.Equal("单颗复检失败", Assert.Throws<Exception>(() => Jm.recheck_singledie(new Point(0, 0), null, 3, out _)).Message);
        }
    }
}
