/*
 * Exercises wafer-map building on the JM1Manager singleton and on GenCroodMap. Die positions go
 * into gen_wafer_map_x, gen_wafer_map_x_byIndex, RemoveDuplicates or GenWaferMap. GetMap then
 * returns the resulting row-to-column map of RecheckDiePoint, together with the patch and except
 * lists. The singleton keeps these lists between calls, so tests clear them first. TemplateDir
 * writes the rotate-centre ini into a fresh folder and sets the direction and work area there, and
 * the map calls read that folder. savetxt, saveMapAndReMap and SaveMapFile write tab-separated
 * text files, which the tests read back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GALVAVO;
using GALVAVO.JM1Params;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    public class WaferMapTests
    {
        static readonly JM1Manager Jm = JM1Manager.Instance;
        /// <summary>
        /// P is the die pitch, Deg the straightening angle in degrees, (Cx, Cy) the rotation centre
        /// written to the ini, and Tilt a 10° die angle in radians given to dies that must be
        /// rejected as skewed.
        /// </summary>
        const double P = 5, Deg = 2, Cx = 30, Cy = 30, Tilt = 10 * Math.PI / 180;

        // 模板文件夹：RotateCentre.ini（按 dir + "\\RotateCentre.ini" 读取）、排序方向与工作区域
        static string TemplateDir(int xdir = 1, int ydir = 1, bool ini = true)
        {
            string dir = DieImages.NewFolder();
            if (ini) File.WriteAllText(dir + "\\RotateCentre.ini", $"[RotateCentre]\nCamera=Up\nAngle=0\nX={Cx}\nY={Cy}\n");
            Assert.True(Jm.set_direction(dir, xdir, ydir));
            Assert.True(Jm.set_workarea(dir, 30, 40));
            return dir;
        }

        // 拉直 +Deg 后网格的理想芯片 (行 i, 列 j) 在相机中的位置（绕中心转 -Deg）
        static Point Die(int i, int j, double deg = Deg)
        {
            // The ideal grid spot is (10 + P·j, 20 + P·i), shifted to the centre and rotated by
            // -deg; with deg 0, Die(1, 2) is (20, 25).
            double x = 10 + P * j - Cx, y = 20 + P * i - Cy, a = -deg * Math.PI / 180;
            return new Point(Cx + x * Math.Cos(a) - y * Math.Sin(a), Cy + y * Math.Cos(a) + x * Math.Sin(a));
        }

        /// <summary>
        /// Flags 1, 2 and 3 clear the map, the except list and the patch list respectively, as the
        /// ClearMap theory asserts.
        /// </summary>
        static void Clear() { Jm.ClearMap(1); Jm.ClearMap(2); Jm.ClearMap(3); }

        static void Near(Point p, RecheckDiePoint d, bool state)
        {
            Assert.Equal(state, d.State);
            Assert.Equal(p.X, d.X, 6);
            Assert.Equal(p.Y, d.Y, 6);
        }

        // 4 × 6 芯片：(1,2) 缺失，(2,4) 歪斜，第 5 列在重叠的边缘拍照中出现两次，Map 外多一颗
        static string BuildMap(out Dictionary<int, Dictionary<int, RecheckDiePoint>> map, out List<RecheckDiePoint> patch, out List<RecheckDiePoint> except)
        {
            Clear();
            string dir = TemplateDir();
            var inn = new List<(Point p, double a)>();
            var edge = new List<Point>();
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 6; j++)
                {
                    if (i == 1 && j == 2) continue;
                    // Column 5 is fed twice, 0.02 apart in X, so each pair must be merged; the map
                    // test expects their average, +0.01.
                    if (j == 5) { edge.Add(Die(i, j)); edge.Add(new Point(Die(i, j).X + 0.02, Die(i, j).Y)); }
                    else inn.Add((Die(i, j), i == 2 && j == 4 ? Tilt : 0));
                }
            // Column 6 lies outside the 6-column map, so this die has to end up in the patch list.
            inn.Add((Die(0, 6), 0));
            Point first = Die(0, 0);
            // Rows come before columns: Y arrays, then X, then angles; later come the pitch P
            // twice, the 4 × 6 grid size, the first die's Y and X, and finally Deg.
            Assert.True(Jm.gen_wafer_map_x(dir, edge.Select(p => p.Y).ToArray(), edge.Select(p => p.X).ToArray(), new double[edge.Count],
                inn.Select(d => d.p.Y).ToArray(), inn.Select(d => d.p.X).ToArray(), inn.Select(d => d.a).ToArray(),
                0, P, P, 4, 6, first.Y, first.X, 0.05, 1, Deg));
            Assert.True(Jm.GetMap(out map, out patch, out except));
            return dir;
        }

        [Fact]
        public void GenWaferMapX_FillsMapFromRotatedDies_AndSavesIt()
        {
            string dir = BuildMap(out var map, out var patch, out var except);
            Assert.Equal(4, map.Count);
            Assert.All(map.Values, r => Assert.Equal(6, r.Count));
            Near(Die(0, 0), map[0][0], true);
            Near(Die(3, 3), map[3][3], true);
            Near(Die(1, 2), map[1][2], false);   // 缺失的芯片：预测位置
            Near(Die(2, 4), map[2][4], false);   // 歪斜的芯片不放入
            Near(new Point(Die(2, 5).X + 0.01, Die(2, 5).Y), map[2][5], true); // 重复的一对合并
            // Twenty-four spots minus the missing (1, 2) and the skewed (2, 4) leave 22 placed
            // dies.
            Assert.Equal(22, map.Values.Sum(r => r.Values.Count(d => d.State)));
            Assert.Single(except);
            Assert.Equal(Die(2, 4).X, except[0].X, 6);
            Assert.Single(patch);                // 4 × 6 Map 外的芯片留作补片
            Near(Die(0, 6), patch[0], true);

            Jm.savetxt(4, 6, dir + "/out");
            string[] lines = File.ReadAllLines(dir + "/out#WaferMap.txt");
            // The file has one leading line plus the 24 cells. Cells are stored column by column,
            // so (1, 2) is at 1 + 2·4 + 1 = 10. Placed cells end in True and predicted ones in
            // false, each followed by a tab.
            Assert.Equal(25, lines.Length);
            Assert.Equal($"{map[0][0].Y}\t{map[0][0].X}\tTrue\t", lines[1]);
            Assert.Equal($"{map[1][2].Y}\t{map[1][2].X}\tfalse\t", lines[1 + 2 * 4 + 1]); // 按列存储
            Assert.Equal(2, File.ReadAllLines(dir + "/outPATCH#WaferMap.txt").Length);

            // 11 × 7：第 0、1 列只有第 0 行，满列区间为第 2–6 列；第 9 行右移 1/4 间距、第 10 行右移 1/2 间距，
            // 第 3 列缺第 9 行的芯片。应从区间中点第 4 列排：第 10 行也进 Map
            Clear();
            dir = TemplateDir();
            Assert.True(Jm.set_workarea(dir, 60, 40));
            var dies = new List<Point>();
            for (int i = 0; i < 11; i++)
                for (int j = 0; j < 7; j++)
                    if ((i == 0 || j >= 2) && !(i == 9 && j == 3)) dies.Add(new Point(10 + P * j + (i == 9 ? P / 4 : i == 10 ? P / 2 : 0), 20 + P * i));
            Assert.True(Jm.gen_wafer_map_x(dir, new double[0], new double[0], new double[0], dies.Select(p => p.Y).ToArray(),
                dies.Select(p => p.X).ToArray(), new double[dies.Count], 0, P, P, 11, 7, 20, 10, 0.05, 1, 0));
            Jm.GetMap(out map, out patch, out _);
            Assert.Equal(56, map.Values.Sum(r => r.Values.Count(d => d.State)));
            // Row 10 is shifted half a pitch, so cell (10, 3) holds x = 10 + 15 + 2.5 = 27.5 at y
            // = 70.
            Near(new Point(10 + P * 3 + P / 2, 70), map[10][3], true);
            Assert.Empty(patch);
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        [InlineData(3)]
        [InlineData(0)]
        public void ClearMap_ClearsOnlyTheFlaggedPart(int flag)
        {
            BuildMap(out _, out _, out _);
            Assert.True(Jm.ClearMap(flag));
            Jm.GetMap(out var map, out var patch, out var except);
            Assert.Equal(flag == 1 ? 0 : 4, map.Count);
            Assert.Equal(flag == 2 ? 0 : 1, except.Count);
            Assert.Equal(flag == 3 ? 0 : 1, patch.Count);
        }

        [Fact]
        public void GenWaferMapXByIndex_ThenRemoveChipOfInterference_FlagsTooClosePair_AndSavesReMap()
        {
            Clear();
            string dir = TemplateDir();
            var dies = new List<Point>();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 5; j++)
                    dies.Add(i == 1 && j == 3 ? new Point(Die(i, j, 0).X + 1.5, Die(i, j, 0).Y) : Die(i, j, 0));
            Point first = Die(0, 0, 0);
            Assert.True(Jm.gen_wafer_map_x_byIndex(dir, new double[0], new double[0], new double[0], dies.Select(p => p.Y).ToArray(),
                dies.Select(p => p.X).ToArray(), new double[dies.Count], 0, P, P, 3, 5, first.Y, first.X, 0.05, 1, 0, 1));
            Jm.GetMap(out var map, out _, out _);
            Assert.Equal(15, map.Values.Sum(r => r.Values.Count(d => d.State)));
            Near(dies[8], map[1][3], true);

            // With 4 passed, the 3.5-apart pair comes back in err and both dies are unset. The map
            // fetched before the call shows the change, so GetMap hands out the live dictionary
            // and not a copy.
            Assert.True(Jm.RemoveChipOfInterference(4, 0, out var err));
            Assert.Equal(new[] { dies[8].X, dies[9].X }, err.Select(d => d.X));
            Assert.False(map[1][3].State);
            Assert.False(map[1][4].State);
            Assert.True(map[1][2].State);
            Jm.GetMap(out _, out _, out var except);
            Assert.Equal(2, except.Count);

            var reMap = new List<List<RecheckDiePoint>> { new List<RecheckDiePoint> { new RecheckDiePoint(1, 2, true, 0) } };
            Jm.saveMapAndReMap(dir, 7, reMap);
            // saveMapAndReMap writes into a subfolder whose name ends in __7, from the number
            // passed. Its map file holds the 15 cells plus one line, and the ReMap entry is
            // written Y before X, as 2 then 1.
            string sub = Directory.GetDirectories(dir).Single(d => d.EndsWith("__7"));
            Assert.Equal(16, File.ReadAllLines(Path.Combine(sub, "Map#WaferMap.txt")).Length);
            Assert.Single(File.ReadAllLines(Path.Combine(sub, "PATCH#WaferMap.txt")));
            Assert.Equal("0\t0\t2\t1\tTrue\t", File.ReadAllLines(Path.Combine(sub, "ReMap#WaferMap.txt"))[1]);
        }

        [Fact]
        public void RemoveDuplicates_ThenGenWaferMap_BuildsMapAroundCentre()
        {
            Clear();
            string dir = TemplateDir();
            var inn = new List<(double x, double y, double a)>();
            var edge = new List<(double x, double y)>();
            for (int y = -10; y <= 10; y += 5)
                for (int x = -10; x <= 10; x += 5)
                {
                    // A 5 × 5 grid at pitch 5 without its corners. The y = 10 row goes to the edge
                    // arrays twice, 0.02 apart, and the die at (5, −5) gets Tilt.
                    if (Math.Abs(x) == 10 && Math.Abs(y) == 10) continue;   // 圆晶圆：没有四角
                    if (y == 10) { edge.Add((x, y)); edge.Add((x + 0.02, y)); }
                    else inn.Add((x, y, x == 5 && y == -5 ? Tilt : 0));
                }
            Assert.True(Jm.RemoveDuplicates(dir, edge.Select(p => p.y).ToArray(), edge.Select(p => p.x).ToArray(), new double[edge.Count],
                inn.Select(p => p.y).ToArray(), inn.Select(p => p.x).ToArray(), inn.Select(p => p.a).ToArray(), 0, 0.05, 1, -10, -10, out var pts));
            // Of 21 spots the tilted die is dropped into except, leaving 20. The three merged y =
            // 10 pairs sit at x + 0.01.
            Assert.Equal(20, pts.Count);
            Assert.Equal(new[] { -4.99, 0.01, 5.01 }, pts.Where(p => p.Y == 10).Select(p => Math.Round(p.X, 6)).OrderBy(x => x));
            Jm.GetMap(out _, out var patch, out var except);
            Assert.Single(except);
            Assert.Empty(patch);

            // Cells are indexed from the given centre, so the die at (10, 5) lands in row 1,
            // column 2, and the row keys span −4 to 3.
            Assert.True(Jm.GenWaferMap(pts, P, P, 20, 20, new Point(0.3, 0.2)));
            Jm.GetMap(out var map, out patch, out _);
            Assert.Equal(Enumerable.Range(-4, 8), map.Keys.OrderBy(k => k));
            Near(new Point(0, 0), map[0][0], true);
            Near(new Point(10, 5), map[1][2], true);
            Near(new Point(-5, -10), map[-2][-1], true);
            // Row 2, column −2 has no die; its predicted x of −9.99 follows the neighbours that
            // were merged at +0.01.
            Near(new Point(-9.99, 10), map[2][-2], false);  // 由合并后的邻点预测
            Near(new Point(5, -5), map[-1][1], false);
            Assert.Equal(20, map.Values.Sum(r => r.Values.Count(d => d.State)));
            Assert.Empty(patch);

            // 200 毫米晶圆上 31 行、每行 200 颗的芯片带：向上、向下两个任务共用一个网格，每次都要放入全部芯片
            var band = new List<RecheckDiePoint>();
            // 31 rows × 200 columns gives 6200 dies at 0.25 pitch. Each of five rebuilds after
            // ClearMap(1) must place every one of them.
            for (int i = -15; i <= 15; i++)
                for (int j = -100; j < 100; j++) band.Add(new RecheckDiePoint(j * 0.25, i * 0.25, true, 0));
            for (int k = 0; k < 5; k++)
            {
                Jm.ClearMap(1);
                Assert.True(Jm.GenWaferMap(band, 0.25, 0.25, 200, 200, new Point(0, 0)));
                Jm.GetMap(out map, out patch, out _);
                Assert.Equal(band.Count, map.Values.Sum(r => r.Values.Count(d => d.State)));
            }
        }

        [Fact]
        public void GenCroodMap_GenWaferMapByX_WalksNegativeDirections_AndSaveMapFile()
        {
            string dir = TemplateDir(-1, -1);
            var dies = new List<RecheckDiePoint>();
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 4; j++)
                    if (!(i == 1 && j == 0)) dies.Add(new RecheckDiePoint(40 - P * j, 50 - P * i, true, 0));
            var gen = new GenCroodMap();
            // Directions −1, −1 walk from (40, 50) towards smaller values, with column j at x = 40
            // − 5j and row i at y = 50 − 5i. The omitted (1, 0) at (40, 45) is predicted, so 12 −
            // 1 = 11 cells are set.
            Assert.True(gen.GenWaferMapByX(dir, dies, 0, P, P, 3, 4, 50, 40));
            Assert.Equal(11, gen.UpMap.Values.Sum(r => r.Values.Count(d => d.State)));
            Near(new Point(25, 40), gen.UpMap[2][3], true);
            Near(new Point(40, 45), gen.UpMap[1][0], false);
            Assert.Empty(gen.PatchPos);
            Assert.True(gen.SaveMapFile(gen.UpMap, 3, 4, dir + "/byx"));
            // With one leading line and column-major order, index 2 is cell (1, 0), the predicted
            // (40, 45), written Y before X.
            Assert.Equal("45\t40\tfalse\t", File.ReadAllLines(dir + "/byx#WaferMap.txt")[2]);

            // 从第 0 列开始排得到同一 Map；列号等于列数则超范围
            var byIndex = new GenCroodMap();
            // Starting at column 0 reproduces the same map; with 4 columns only indices 0–3 are
            // valid, so 4 throws.
            Assert.True(byIndex.GenWaferMapByXInPut(dir, dies, 0, P, P, 3, 4, 50, 40, 0));
            Assert.Equal(11, byIndex.UpMap.Values.Sum(r => r.Values.Count(d => d.State)));
            Near(new Point(25, 40), byIndex.UpMap[2][3], true);
            Assert.Contains("坐标搜索Index超范围", Assert.Throws<ApplicationException>(() => byIndex.GenWaferMapByXInPut(dir, dies, 0, P, P, 3, 4, 50, 40, 4)).Message);

            // 3 列的 Map：首行只找到 3 颗，第 0 行照样写入，第 4 列的芯片留作补片
            var mid = new GenCroodMap();
            // With 3 columns, the three dies at x = 25 in rows 0–2 don't fit, and all of them go
            // to PatchPos.
            Assert.True(mid.GenWaferMapByXMid(dir, dies, 0, P, P, 3, 3, 50, 40));
            Near(new Point(40, 50), mid.UpMap[0][0], true);
            Near(new Point(40, 45), mid.UpMap[1][0], false);
            Near(new Point(30, 40), mid.UpMap[2][2], true);
            Assert.Equal(3, mid.PatchPos.Count);
        }

        [Fact]
        public void WaferMap_ErrorPaths_Throw()
        {
            Clear();
            double[] one = { 20 }, zero = { 0 };
            string noIni = TemplateDir(ini: false);
            // Without RotateCentre.ini in the folder, gen_wafer_map_x fails with this message.
            Assert.Equal("保存飞拍坐标，按X排序失败", Assert.Throws<Exception>(() =>
                Jm.gen_wafer_map_x(noIni, zero, zero, zero, one, one, zero, 0, P, P, 2, 2, 20, 20, 0.05, 1, 0)).Message);
            string dir = TemplateDir();
            Assert.Throws<Exception>(() => Jm.gen_wafer_map_x_byIndex(dir, zero, zero, zero, one, one, zero, 0, P, P, 2, 2, 20, 20, 0.05, 1, 0, 3));
            string empty = DieImages.NewFolder();
            Assert.Equal("去重失败", Assert.Throws<Exception>(() =>
                Jm.RemoveDuplicates(empty, zero, zero, zero, one, one, zero, 0, 0.05, 1, 20, 20, out _)).Message);
            var pts = new List<RecheckDiePoint> { new RecheckDiePoint(0, 0, true, 0) };
            // A second call must rebuild the map rather than add to it, leaving exactly one set
            // cell.
            Assert.True(Jm.GenWaferMap(pts, P, P, 10, 10, new Point(0, 0)));
            Assert.True(Jm.GenWaferMap(pts, P, P, 10, 10, new Point(0, 0)));   // 再次生成：Map 重新建立
            Jm.GetMap(out var map, out _, out _);
            Assert.Equal(1, map.Values.Sum(r => r.Values.Count(d => d.State)));
            Assert.Equal("map图生成失败", Assert.Throws<Exception>(() => Jm.GenWaferMap(null, P, P, 10, 10, new Point(0, 0))).Message);
        }
    }
}
