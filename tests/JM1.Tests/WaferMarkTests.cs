using System.Collections.Generic;
using System.Linq;
using GALVAVO;
using GALVAVO.JM1Params;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    /// <summary>Job 17: the wafer mark (a block of missing dies in a 20 × 20 die map) checked against a dark-square template.</summary>
    public class WaferMarkTests
    {
        private static readonly JM1Manager Jm1 = JM1Manager.Instance;

        /// <summary>Die positions (real, 0.5 mm pitch from the start point) with the rows × cols block at (6, 6) missing.</summary>
        private static (double[] rows, double[] cols) Dies(Point start, int missingRows, int missingCols)
        {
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
            // the mark: a dark square of 0.8 mm (160 px), as large as 8 × 8 missing dies in the 400 × 400 feature picture
            Jm1.createShapeTemplate("Cam1", 0, MarkShapeType.Rectangle, new List<double> { 0.8, 0.8 }, false, 0.5, false, dir);
            var start = new Point(3, 4);
            // the 5 × 5 grey samples over the found box: bright on its border, dark inside
            int[] pattern = Enumerable.Range(0, 25).Select(k => k / 5 % 4 == 0 || k % 5 % 4 == 0 ? 255 : 0).ToArray();
            Assert.True(Jm1.SetWaferMarkParams(new List<int> { 20, 20, 0 }, new List<double> { 0.5, 0.5, 0.9 }, pattern));

            var (rows, cols) = Dies(start, 8, 8);
            Assert.True(Jm1.CheckWaferMark(dir, "", false, 1, rows, cols, start, out int[] grey, out AOIErrorType error));
            Assert.Equal(AOIErrorType.Normal, error);
            Assert.Equal(pattern, grey);

            (rows, cols) = Dies(start, 8, 5);
            Jm1.CheckWaferMark(dir, "", false, 1, rows, cols, start, out _, out error);
            Assert.Equal(AOIErrorType.WaferMarkScoreError, error);

            Jm1.SetWaferMarkParams(new List<int> { 20, 20, 3 }, new List<double> { 0.5, 0.5, 0.9 }, new int[25]);
            (rows, cols) = Dies(start, 8, 8);
            Jm1.CheckWaferMark(dir, "", false, 1, rows, cols, start, out _, out error);
            Assert.Equal(AOIErrorType.WaferMarkGrayMatError, error);
        }
    }
}
