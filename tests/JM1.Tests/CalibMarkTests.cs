/*
 * Checks that, for marks drawn at known pixel centres, the calibration-mark finders return the
 * real coordinates that DieImages.Real gives for those centres. The tests use Cam1's calibration
 * and a fixed ruler, with a tolerance of 0.002.
 */
using System;
using System.Linq;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    /// <summary>上相机标定 Mark，用随库的 CalibData 与 Cam1 的标定读取。</summary>
    public class CalibMarkTests
    {
        private static readonly JM1Manager Jm1 = JM1Manager.Instance;
        private static readonly Point Ruler = new Point(-3, 7);

        private static (double x, double y) Real(double r, double c) => DieImages.Real(Ruler, r, c);

        [Fact]
        public void UpCalibrationMarksComeBackAtTheirRealCoordinates()
        {
            // 0.3 毫米（60 像素）的暗 Mark：中间三个，重叠带一个
            var inner = new[] { (400.3, 500.6), (420.8, 800.2), (650.5, 640.4) };
            var band = (150.6, 700.3);
            var img = new DieImages(1280, 1024, 200);
            foreach (var (r, c) in inner.Append(band)) img.Disc(r, c, 30, 40);
            Assert.True(Jm1.get_upcalib_pos(img.Camera(), "", "Cam1", Ruler, 0.1, 0.1, 0.3,
                out double[] uRows, out double[] uCols, out double[] oRows, out double[] oCols));
            // Both lists are sorted by x, which comes from the column, so the order in which the
            // marks come back does not matter.
            var want = inner.Select(p => Real(p.Item1, p.Item2)).OrderBy(p => p.x).ToList();
            var got = uCols.Select((x, i) => (x, y: uRows[i])).OrderBy(p => p.x).ToList();
            Assert.Equal(3, got.Count);
            for (int i = 0; i < 3; i++)
            {
                Assert.Equal(want[i].x, got[i].x, 0.002);
                Assert.Equal(want[i].y, got[i].y, 0.002);
            }
            // Assert.Single also requires exactly one mark in each overlap list.
            Assert.Equal(Real(band.Item1, band.Item2).x, Assert.Single(oCols), 0.002);
            Assert.Equal(Real(band.Item1, band.Item2).y, Assert.Single(oRows), 0.002);
        }

        [Fact]
        public void AlignCalibrationFindsTheUpAndDownCircles()
        {
            // 库在 2200 × 1600 图像的固定窗口里找上 Mark（暗）和下 Mark（亮）
            var up = new DieImages(2200, 1600, 190).Disc(1498.2, 2049.3, 30, 35);
            var down = new DieImages(2200, 1600, 25).Disc(1500.4, 2047.7, 60, 220);
            Assert.True(Jm1.get_aligncalib_pos(up.Camera(), down.Camera(), "Cam1", Ruler, out Point inReal, out Point outReal));
            Assert.Equal(Real(1498.2, 2049.3), (inReal.X, inReal.Y), new Near());
            Assert.Equal(Real(1500.4, 2047.7), (outReal.X, outReal.Y), new Near());
        }

        /// <summary>
        /// Near accepts pairs that are within 0.002 on each axis. GetHashCode returns 0 for every
        /// pair, so only Equals decides.
        /// </summary>
        private sealed class Near : System.Collections.Generic.IEqualityComparer<(double, double)>
        {
            public bool Equals((double, double) a, (double, double) b) => Math.Abs(a.Item1 - b.Item1) < 0.002 && Math.Abs(a.Item2 - b.Item2) < 0.002;
            public int GetHashCode((double, double) a) => 0;
        }
    }
}
