/*
 * Sets the wafer-mark parameters, builds a 20 × 20 grid of die positions with a block removed, and
 * runs CheckWaferMark against a dark 0.8 mm square template. A full 8 × 8 gap is Normal and
 * returns the sampled grey pattern. An 8 × 5 gap gives a score error, and a pattern that no longer
 * matches gives a grey error.
 */
using System.Collections.Generic;
using System.Linq;
using GALVAVO;
using GALVAVO.JM1Params;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    /// <summary>晶圆 Mark（20 × 20 芯片 Map 中一块缺失的芯片）与暗方块模板比对。</summary>
    public class WaferMarkTests
    {
        private static readonly JM1Manager Jm1 = JM1Manager.Instance;

        /// <summary>芯片位置（真实坐标，自起点 0.5 毫米间距），(6, 6) 处 rows × cols 的一块缺失。</summary>
        private static (double[] rows, double[] cols) Dies(Point start, int missingRows, int missingCols)
        {
            // Positions are 0.5 mm apart from start, with rows along Y and columns along X; the
            // gap begins at row and column 6.
            var dies = from i in Enumerable.Range(0, 20)
                       from j in Enumerable.Range(0, 20)
                       where !(i >= 6 && i < 6 + missingRows && j >= 6 && j < 6 + missingCols)
                       select (r: start.Y + 0.5 * i, c: start.X + 0.5 * j);
            return (dies.Select(d => d.r).ToArray(), dies.Select(d => d.c).ToArray());
        }

        [Fact]
        public void WaferMarkIsFoundAndItsScoreAndGreyPatternAreChecked()
        {
            string dir = DieImages.NewFolder();
            // Mark：0.8 毫米（160 像素）的暗方块，与 400 × 400 特征图中 8 × 8 颗缺失芯片一样大
            Jm1.createShapeTemplate("Cam1", 0, MarkShapeType.Rectangle, new List<double> { 0.8, 0.8 }, false, 0.5, false, dir);
            var start = new Point(3, 4);
            // 找到的框上 5 × 5 个灰度采样：边上亮，里面暗
            int[] pattern = Enumerable.Range(0, 25).Select(k => k / 5 % 4 == 0 || k % 5 % 4 == 0 ? 255 : 0).ToArray();
            Assert.True(Jm1.SetWaferMarkParams(new List<int> { 20, 20, 0 }, new List<double> { 0.5, 0.5, 0.9 }, pattern));

            var (rows, cols) = Dies(start, 8, 8);
            Assert.True(Jm1.CheckWaferMark(dir, "", false, 1, rows, cols, start, out int[] grey, out AOIErrorType error));
            Assert.Equal(AOIErrorType.Normal, error);
            Assert.Equal(pattern, grey);

            (rows, cols) = Dies(start, 8, 5);
            Jm1.CheckWaferMark(dir, "", false, 1, rows, cols, start, out _, out error);
            Assert.Equal(AOIErrorType.WaferMarkScoreError, error);

            // The third integer goes from 0 to 3 and the expected pattern becomes all zeros, so
            // the same 8 × 8 gap is now expected to fail the grey check.
            Jm1.SetWaferMarkParams(new List<int> { 20, 20, 3 }, new List<double> { 0.5, 0.5, 0.9 }, new int[25]);
            (rows, cols) = Dies(start, 8, 8);
            Jm1.CheckWaferMark(dir, "", false, 1, rows, cols, start, out _, out error);
            Assert.Equal(AOIErrorType.WaferMarkGrayMatError, error);
        }
    }
}
