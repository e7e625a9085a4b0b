/*
 * Draws a 3×3 block of rotated dies, plus extra shapes in some tests, on a grey image, wraps it as
 * a camera buffer and checks the JM1Manager die-finding calls against the drawn centres. One
 * rectangle template is built on the first read of Template.Value and reused by every test here.
 * Expected results are the drawn pixel centres turned into real coordinates with the fixed Ruler.
 * Since X comes from the column and Y from the row, the calls hand columns to AssertSame as xs and
 * rows as ys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GALVAVO.JM1Params;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    /// <summary>在相机 Cam1 的 1280 × 1024 视野中找芯片（0.4 × 0.3 毫米 = 80 × 60 像素，转 1.5°）。</summary>
    public class DieFieldTests
    {
        private static readonly JM1Manager Jm1 = JM1Manager.Instance;
        /// <summary>
        /// Lazy, so the template folder is created only once, on the first read of Template.Value,
        /// however many tests run.
        /// </summary>
        private static readonly Lazy<string> Template = new Lazy<string>(() =>
        {
            string dir = DieImages.NewFolder();
            // 0.5 is the template score that the holed dies in the score test still pass; the
            // other arguments are passed as they stand.
            Jm1.createShapeTemplate("Cam1", 0, MarkShapeType.Rectangle, new List<double> { 0.4, 0.3 }, true, 0.5, false, dir);
            return dir;
        });
        /// <summary>
        /// Stage position added to every real coordinate: the centre pixel (512, 640) maps to
        /// exactly (10, 20).
        /// </summary>
        private static readonly Point Ruler = new Point(10, 20);

        /// <summary>3 × 3 的芯片块，间距 180 列 × 150 行，左上角在 (362.3, 460.6)。</summary>
        private static readonly (double r, double c)[] Block = Enumerable.Range(0, 9).Select(k => (362.3 + 150 * (k / 3), 460.6 + 180 * (k % 3))).ToArray();

        /// <summary>
        /// Each die is an 80-wide, 60-high rectangle at grey 200 on a background of 20. When extra
        /// is given, it paints right after each die, so its shape lands on top of that die.
        /// </summary>
        private static DieImages Field(IEnumerable<(double r, double c)> dies, Func<DieImages, double, double, DieImages> extra = null)
        {
            var img = new DieImages(1280, 1024, 20);
            foreach (var (r, c) in dies)
            {
                img.Die(r, c, 60, 80, 1.5, 200);
                extra?.Invoke(img, r, c);
            }
            return img;
        }

        /// <summary>标定给出的像素真实坐标：X 来自列，Y 来自行，围绕中心每像素 0.005 毫米。</summary>
        private static (double x, double y) Real(double r, double c) => DieImages.Real(Ruler, r, c);

        private static void AssertSame(IEnumerable<(double r, double c)> drawn, double[] xs, double[] ys)
        {
            // Sorting both sides by y then x pairs them whatever order the library returns. Dies
            // in one block row share a drawn row, so y ties and x decides. The 0.002 tolerance is
            // 0.4 pixel.
            var want = drawn.Select(d => Real(d.r, d.c)).OrderBy(p => p.y).ThenBy(p => p.x).ToList();
            var got = xs.Select((x, i) => (x, y: ys[i])).OrderBy(p => p.y).ThenBy(p => p.x).ToList();
            Assert.Equal(want.Count, got.Count);
            for (int i = 0; i < want.Count; i++)
            {
                Assert.Equal(want[i].x, got[i].x, 0.002);
                Assert.Equal(want[i].y, got[i].y, 0.002);
            }
        }

        [Fact]
        public void TargetPositionsComeBackAtTheirRealCoordinates()
        {
            var overlap = (r: 150.2, c: 640.4);   // 在重叠带内，离边界足够远
            var border = (r: 60.0, c: 300.0);     // 离边界太近：被剔除
            var camera = Field(Block.Append(overlap).Append(border)).Camera();
            // The nine block dies must come back in the u outputs and only the overlap die in the
            // o outputs; the border die is in neither.
            Assert.True(Jm1.get_target_pos_nodisp(camera, Template.Value, "Cam1", Ruler, 0.1, 0.1, 0.4, 0.3, 0.7,
                out double[] uRows, out double[] uCols, out double[] uAngles, out double[] oRows, out double[] oCols, out double[] oAngles));
            AssertSame(Block, uCols, uRows);
            AssertSame(new[] { overlap }, oCols, oRows);
            // Angles come back in radians: 1.5° is about 0.0262, checked to within 0.01.
            Assert.All(uAngles.Concat(oAngles), a => Assert.Equal(1.5 * Math.PI / 180, a, 0.01));

            // 另两个入口：带像素坐标输出的 get_target_pos_nodisp 与 get_target_pos_old
            Assert.True(Jm1.get_target_pos_nodisp(camera, Template.Value, "Cam1", Ruler, 0.1, 0.1, 0.4, 0.3, 0.7,
                out _, out _, out _, out _, out _, out _, out double[] pixRows, out double[] pixCols, out _));
            // Found rows are rounded before sorting so fractional differences within one block row
            // cannot reorder its dies; pairs are then compared within 0.3 pixel.
            var pix = pixRows.Zip(pixCols).OrderBy(p => Math.Round(p.First)).ThenBy(p => p.Second).ToList();
            var drawn = Block.Append(overlap).OrderBy(d => d.r).ThenBy(d => d.c).ToList();
            Assert.Equal(drawn.Count, pix.Count);
            Assert.All(drawn.Zip(pix), p => { Assert.Equal(p.First.r, p.Second.First, 0.3); Assert.Equal(p.First.c, p.Second.Second, 0.3); });
            Assert.True(Jm1.get_target_pos_old(camera, Template.Value, "Cam1", Ruler, 0.1, 0.1, 0.4, 0.3,
                out uRows, out uCols, out _, out oRows, out oCols, out _, out List<Rectangle1> boxes));
            AssertSame(Block, uCols, uRows);
            AssertSame(new[] { overlap }, oCols, oRows);
            // Eleven boxes are the nine block dies plus the overlap and border dies: the box list
            // keeps the border die that the coordinate outputs drop.
            Assert.Equal(11, boxes.Count);
        }

        [Fact]
        public void TargetPositionsAreDroppedWhenTheBestScoreIsUnderPointEight()
        {
            // 中间有暗洞的芯片仍过模板的 0.5 分，但低于 0.8
            var camera = Field(Block, (img, r, c) => img.Die(r, c, 30, 50, 1.5, 20)).Camera();
            // Although 0.3 is passed here, the call still succeeds with every list, boxes
            // included, empty.
            Assert.True(Jm1.get_target_pos(camera, Template.Value, "Cam1", Ruler, 0.1, 0.1, 0.4, 0.3, 0.3,
                out double[] uRows, out double[] uCols, out _, out double[] oRows, out _, out _, out List<Rectangle1> boxes));
            Assert.Empty(uRows);
            Assert.Empty(oRows);
            Assert.Empty(boxes);
        }

        [Fact]
        public void DiesAndTheirPadsComeBackAtTheirRealCoordinates()
        {
            // 每颗芯片中心右侧 70 像素处一个 16 × 16 的亮焊盘
            var camera = Field(Block, (img, r, c) => img.Die(r, c + 70, 16, 16, 0, 230)).Camera();
            // Each pad is drawn 70 columns right of its die, so it should come back 0.35 further
            // along X with the same Y.
            Assert.True(Jm1.get_diepad_pos(camera, Template.Value, "Cam1", Ruler, 0.1, 0.1, 0.4, 0.3, 0.7, 60, 30,
                out double[] dRows, out double[] dCols, out _, out _, out _, out _,
                out double[] pRows, out double[] pCols, out double[] opRows, out _));
            AssertSame(Block, dCols, dRows);
            AssertSame(Block.Select(d => (d.r, d.c + 70)), pCols, pRows);
            Assert.Empty(opRows);

            // 视野里没有芯片：模板匹配失败，返回 false，不拿空坐标去找焊盘
            Assert.False(Jm1.get_diepad_pos(Field(new (double r, double c)[0]).Camera(), Template.Value, "Cam1", Ruler, 0.1, 0.1, 0.4, 0.3, 0.7, 60, 30,
                out _, out _, out _, out _, out _, out _, out _, out _, out _, out _));
        }

        [Fact]
        public void DiePitchNeedsExactlyFourDiesInTheRegion()
        {
            var camera = Field(Block).Camera();
            // The region holds the four dies at rows 362.3/512.3 and columns 460.6/640.6. Pitch is
            // 180 × 0.005 = 0.9 in X and 150 × 0.005 = 0.75 in Y, while boxes still list all nine
            // dies.
            Assert.True(Jm1.CalDiePitch(camera, Template.Value, "Cam1", new Rectangle1(300, 400, 560, 720), out double xPitch, out double yPitch, out List<Rectangle1> boxes));
            Assert.Equal(0.9, xPitch, 0.002);
            Assert.Equal(0.75, yPitch, 0.002);
            Assert.Equal(9, boxes.Count);
            // Widening the last bound from 720 to 900 takes in the third column at 820.6, six dies
            // in all, and the call throws.
            Assert.Throws<Exception>(() => Jm1.CalDiePitch(camera, Template.Value, "Cam1", new Rectangle1(300, 400, 560, 900), out _, out _, out _));
        }

        [Fact]
        public void FirstDieIsTheOneAtTheChosenCorner()
        {
            var camera = Field(Block).Camera();
            // Corner 1 gives the top-left die Block[0]; first.X holds its row and first.Y its
            // column. Corner 4 below gives Block[8].
            Assert.True(Jm1.get_first_die_start(camera, "Cam1", Template.Value, 0.4, 0.3, 0, 1, 0.1, out Point first, out List<Rectangle1> boxes));
            Assert.Equal(Block[0].r, first.X, 0.3);
            Assert.Equal(Block[0].c, first.Y, 0.3);
            Assert.Equal(9, boxes.Count);
            Assert.True(Jm1.get_first_die_start_confirm(camera, "Cam1", Template.Value, 0.4, 0.3, 0, 4, 0.1, out first, out double[] rows, out double[] cols, out _));
            Assert.Equal(Block[8].r, first.X, 0.3);
            Assert.Equal(Block[8].c, first.Y, 0.3);
            Assert.Equal(9, rows.Length);
            // Both sides are sorted, so the check holds in any order; the columns are three copies
            // each of 460.6, 640.6 and 820.6.
            Assert.Equal(Block.Select(d => d.c).OrderBy(c => c), cols.OrderBy(c => c), new Tol(0.3));
        }

        /// <summary>
        /// GetHashCode is the constant 0, so any hash-based use leaves the decision to the
        /// tolerance check in Equals.
        /// </summary>
        private sealed class Tol : IEqualityComparer<double>
        {
            private readonly double _t;
            public Tol(double t) { _t = t; }
            public bool Equals(double a, double b) => Math.Abs(a - b) <= _t;
            public int GetHashCode(double a) => 0;
        }
    }
}
