/*
 * Runs solder-paste and pad AOI of the shared JM1Manager on small synthetic images. Each test
 * first stores its parameters through SetAOIParams or SetPadParams, then calls GetSolderCenter or
 * GetPadCenter. It checks the error kind, the pixel centre, the found shapes, and the real point
 * that DieImages.Real gives for that pixel. The two passing tests then load a four-point map with
 * SetPadMap and check that CalSolderAffine or CalPadAffine moves it by the applied offset.
 */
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
    /// <summary>锡膏 AOI 与焊盘 AOI：同一个 JM1Manager 实例，故放在一个类里顺序执行</summary>
    public class AoiTests
    {
        static readonly Point Ruler = new Point(100, 200);
        static readonly List<Point> MapPoints = new List<Point> { new Point(0, 0), new Point(10, 0), new Point(0, 10), new Point(10, 10) };

        /// <summary>
        /// One map under key 0, whose entries, keyed 0 to 3, sit at the four MapPoints.
        /// </summary>
        static Dictionary<int, Dictionary<int, RecheckDiePoint>> PadMap() => new Dictionary<int, Dictionary<int, RecheckDiePoint>>
        {
            [0] = MapPoints.Select((p, i) => (p, i)).ToDictionary(t => t.i, t => new RecheckDiePoint(t.p.X, t.p.Y, true, 0)),
        };

        /// <summary>两块相同的暗焊盘（行 45..75），左块圆心列 45、右块列 115，各带一个相同的亮锡膏圆盘；shift 整体右移。
        /// 面积相同的两块要各取一次，不能两次取到同一块</summary>
        static Camera SolderImage(int shift, bool secondSolder)
        {
            // Pads of value 40 span rows 45–75 and columns 30–60 and 100–130; each solder spot has
            // radius 9 and sits at row 60.
            var img = new DieImages(160, 120, 200).Rect(45, 30 + shift, 75, 60 + shift, 40).Rect(45, 100 + shift, 75, 130 + shift, 40).Spot(60, 45 + shift, 9, 230);
            return (secondSolder ? img.Spot(60, 115 + shift, 9, 230) : img).Camera();
        }

        /// <summary>
        /// Only the second value (maxArea) and the fifth (minCircularity) change between tests; the
        /// search rectangle, rows 5–115 and columns 5–155, covers nearly all of the 160 × 120
        /// image.
        /// </summary>
        static void SetSolderParams(double maxArea, string dir, double minCircularity = 0.5) => Assert.True(JM1Manager.Instance.SetAOIParams(
            new List<double> { 100, maxArea, 5, 20, minCircularity, 3, 3, 2, 5 },
            new List<string> { "model.bmp", Path.Combine(dir, "pro1.bmp"), Path.Combine(dir, "pro2.bmp") },
            new List<Rectangle1> { new Rectangle1(5, 5, 115, 155) }));

        [Fact]
        public void SolderFoundBetweenPadsAndMapFollowsIt()
        {
            var jm1 = JM1Manager.Instance;
            string path = Path.Combine(DieImages.NewFolder(), "solder.bmp");
            SetSolderParams(1000, Path.GetDirectoryName(path));
            Assert.True(jm1.GetSolderCenter(SolderImage(0, true), "Cam1", Ruler, true, path, out Point real, out Point pix, out List<Circle> circles, out Rectangle1 rect, out AOIErrorType error));
            Assert.Equal(AOIErrorType.Normal, error);
            // The solder centre is the midpoint of the two spots: row 60, column (45 + 115) / 2 =
            // 80.
            Assert.Equal(60, pix.X, 0);
            Assert.Equal(80, pix.Y, 0);
            Assert.Equal(2, circles.Count);
            Assert.Equal(45, circles.Min(c => c.Col), 0);
            Assert.Equal(115, circles.Max(c => c.Col), 0);
            Assert.All(circles, c => Assert.Equal(60, c.Row, 0));
            // The box edges follow the outer spot edges, 45 − 9 = 36 and 115 + 9 = 124, within a
            // few pixels.
            Assert.InRange(rect.Start_Y, 33, 38);
            Assert.InRange(rect.End_Y, 122, 127);
            var expected = DieImages.Real(Ruler, pix.X, pix.Y);
            Assert.Equal(expected.x, real.X, 9);
            Assert.Equal(expected.y, real.Y, 9);
            Assert.True(File.Exists(path));
            Directory.Delete(Path.GetDirectoryName(path), true);

            // 圆度下限 0.8：圆度按锡膏本身量，圆锡膏（约 0.95）通过，左焊盘上的三角形锡膏（约 0.6）报圆度错误
            SetSolderParams(1000, Path.GetTempPath(), 0.8);
            Assert.True(jm1.GetSolderCenter(SolderImage(0, true), "Cam1", Ruler, false, "", out _, out _, out _, out _, out error));
            Assert.Equal(AOIErrorType.Normal, error);
            // The pads are the same, but the left spot is replaced by a triangle with corners at
            // (50, 45), (70, 33) and (70, 57).
            var triangle = new DieImages(160, 120, 200).Rect(45, 30, 75, 60, 40).Rect(45, 100, 75, 130, 40).Polygon(new double[] { 50, 70, 70 }, new double[] { 45, 33, 57 }, 230).Spot(60, 115, 9, 230).Camera();
            Assert.True(jm1.GetSolderCenter(triangle, "Cam1", Ruler, false, "", out _, out _, out _, out _, out error));
            Assert.Equal(AOIErrorType.solderCircularityError, error);

            // 锡膏相对焊盘平移 (0.3, -0.2)：锡膏 Map 随之平移
            Assert.True(jm1.SetPadMap(PadMap()));
            Assert.True(jm1.CalSolderAffine(MapPoints, MapPoints.Select(p => new Point(p.X + 0.3, p.Y - 0.2)).ToList()));
            Assert.True(jm1.GetSolderPos(out var map));
            Assert.Equal(MapPoints.Count, map[0].Count);
            for (int i = 0; i < MapPoints.Count; i++)
            {
                Assert.Equal(MapPoints[i].X + 0.3, map[0][i].X, 6);
                Assert.Equal(MapPoints[i].Y - 0.2, map[0][i].Y, 6);
            }
        }

        /// <summary>
        /// With no second spot, only one solder blob exists. With maxArea 150, one spot covers
        /// about π · 9² ≈ 254 pixels, which exceeds the limit and gives solderAreaError.
        /// </summary>
        [Theory]
        [InlineData(0, false, 1000, AOIErrorType.solderNumsError)]
        // 左焊盘移出视野，只剩一块暗区域
        [InlineData(-60, true, 1000, AOIErrorType.solderNumsError)]
        [InlineData(12, true, 1000, AOIErrorType.solderDisError)]
        [InlineData(0, true, 150, AOIErrorType.solderAreaError)]
        public void SolderFaultsAreReported(int shift, bool secondSolder, double maxArea, AOIErrorType expected)
        {
            SetSolderParams(maxArea, Path.GetTempPath());
            Assert.True(JM1Manager.Instance.GetSolderCenter(SolderImage(shift, secondSolder), "Cam1", Ruler, false, "", out _, out _, out _, out _, out AOIErrorType error));
            Assert.Equal(expected, error);
        }

        /// <summary>焊盘：两条相同的亮横条（行 top..top+5 与 bottom-5..bottom，列 left..left+59；面积相同，理由同上）</summary>
        static Camera PadImage(int top, int bottom, int left, bool bothBars = true)
        {
            // Bright bars of value 250 on 60, each 6 rows high and spanning columns left to left +
            // 59.
            var img = new DieImages(160, 120, 60).Rect(top, left, top + 5, left + 59, 250);
            return (bothBars ? img.Rect(bottom - 5, left, bottom, left + 59, 250) : img).Camera();
        }

        /// <summary>
        /// In the passing case, 59 and 39 equal the drawn bar length (left + 59 − left) and the
        /// distance between the bars (79 − 40); 59 × 39 = 2301.
        /// </summary>
        static void SetPadParams() => Assert.True(JM1Manager.Instance.SetPadParams(new List<double> { 59, 39, 59 * 39, 0.1, 5 }, new Rectangle1(10, 10, 110, 150)));

        [Fact]
        public void PadFoundAtItsCentreAndMapFollowsIt()
        {
            var jm1 = JM1Manager.Instance;
            SetPadParams();
            string path = Path.Combine(DieImages.NewFolder(), "pad.bmp");
            // Bars at rows 40 and 79 from column 50 give the expected centre: row (40 + 79) / 2 =
            // 59.5 and column 50 + 59 / 2 = 79.5.
            Assert.True(jm1.GetPadCenter(PadImage(40, 79, 50), "Cam1", true, path, Ruler, out Point real, out Point pix, out List<LineSeg> lines, out AOIErrorType error));
            Assert.Equal(AOIErrorType.Normal, error);
            Assert.Equal(59.5, pix.X, 1);
            Assert.Equal(79.5, pix.Y, 1);
            Assert.Equal(4, lines.Count);
            // The first of the four lines must be the top edge: row 40 at both ends and 59 columns
            // long.
            var top = lines[0];
            Assert.Equal(40, top.Start_X, 1);
            Assert.Equal(40, top.End_X, 1);
            Assert.Equal(59, System.Math.Abs(top.End_Y - top.Start_Y), 1);
            var expected = DieImages.Real(Ruler, pix.X, pix.Y);
            Assert.Equal(expected.x, real.X, 9);
            Assert.Equal(expected.y, real.Y, 9);
            Assert.True(File.Exists(path));
            Directory.Delete(Path.GetDirectoryName(path), true);

            // 焊盘实际位置相对上料图的偏移（用找到的焊盘与视野中心之差）应用到整张 Map
            var centre = DieImages.Real(Ruler, 60, 80);
            // Row 60, column 80 is the centre of the 160 × 120 image, so centre is the point the
            // ruler position shows.
            double dx = real.X - centre.x, dy = real.Y - centre.y;
            Assert.True(jm1.SetPadMap(PadMap()));
            Assert.True(jm1.CalPadAffine(MapPoints, MapPoints.Select(p => new Point(p.X + dx, p.Y + dy)).ToList()));
            Assert.True(jm1.GetPadMap(out var map));
            for (int i = 0; i < MapPoints.Count; i++)
            {
                Assert.Equal(MapPoints[i].X + dx, map[0][i].X, 6);
                Assert.Equal(MapPoints[i].Y + dy, map[0][i].Y, 6);
            }
        }

        /// <summary>
        /// Cases in order: only one bar is drawn; the bars start at column 70, moving the centre to
        /// column 99.5; the bars are 29 rows apart instead of the 39 set in SetPadParams.
        /// </summary>
        [Theory]
        [InlineData(40, 79, 50, false, AOIErrorType.padNumError)]
        [InlineData(40, 79, 70, true, AOIErrorType.padDisError)]
        [InlineData(45, 74, 50, true, AOIErrorType.padHeightError)]
        public void PadFaultsAreReported(int top, int bottom, int left, bool bothBars, AOIErrorType expected)
        {
            SetPadParams();
            Assert.True(JM1Manager.Instance.GetPadCenter(PadImage(top, bottom, left, bothBars), "Cam1", false, "", Ruler, out _, out _, out _, out AOIErrorType error));
            Assert.Equal(expected, error);
        }
    }
}
