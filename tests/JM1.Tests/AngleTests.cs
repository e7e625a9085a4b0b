/*
 * Checks that the straightening-angle methods of the shared JM1Manager give back angles drawn into
 * synthetic images. One shape template, built lazily on the first read of Template.Value and kept
 * in its folder, serves every test. Dies lays out a rotated grid of dies, and each test compares
 * straight_angle_byalldie, straight_angle_dir or CalAlignDeg with the drawn angle within a fixed
 * tolerance.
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
    /// <summary>由按已知角度（图中逆时针为正）画出的芯片或 Mark 求拉直角度。</summary>
    public class AngleTests
    {
        private static readonly JM1Manager Jm1 = JM1Manager.Instance;
        private static readonly Lazy<string> Template = new Lazy<string>(() =>
        {
            string dir = DieImages.NewFolder();
            Jm1.createShapeTemplate("Cam1", 0, MarkShapeType.Rectangle, new List<double> { 0.4, 0.3 }, true, 0.5, false, dir);
            return dir;
        });

        /// <summary>80 × 60 像素的芯片转 deg 度，排在 180 × 150 像素的网格上，网格随之绕图像中心转动。</summary>
        private static Camera Dies(int count, double deg)
        {
            var img = new DieImages(1280, 1024, 20);
            double a = deg * Math.PI / 180;
            for (int k = 0; k < count; k++)
            {
                // Integer division k / 4 gives the grid row and k % 4 the grid column. For 12
                // dies, dr is -150, 0 or 150 and dc is -270, -90, 90 or 270, a 3 × 4 grid centred
                // on the image; k = 5, for example, gives dr = 0 and dc = -90.
                double dr = 150 * (k / 4 - 1), dc = 180 * (k % 4 - 1.5);
                // The offset (dr, dc) is rotated by the die angle about row 512, column 640, so
                // the whole grid turns with the dies and not only each die in place.
                img.Die(512 + dr * Math.Cos(a) - dc * Math.Sin(a), 640 + dr * Math.Sin(a) + dc * Math.Cos(a), 60, 80, deg, 200);
            }
            return img.Camera();
        }

        [Fact]
        public void AllDieAngleIsTheDrawnAngleAndNeedsFiveDies()
        {
            Assert.True(Jm1.straight_angle_byalldie(Dies(12, 2.5), Template.Value, out double deg));
            Assert.Equal(2.5, deg, 0.1);
            // 不转的网格：0° 的芯片不应被推离 0°
            Assert.True(Jm1.straight_angle_byalldie(Dies(12, 0), Template.Value, out deg));
            Assert.Equal(0, deg, 0.1);
            Assert.False(Jm1.straight_angle_byalldie(Dies(3, 2.5), Template.Value, out _));
        }

        [Fact]
        public void DirectionAngleFollowsAColumnOfDies()
        {
            // 一列八颗芯片向右倾 3°（网格转 3°），每颗芯片随之转动
            var img = new DieImages(1280, 1024, 20);
            double a = 3 * Math.PI / 180;
            // Rows run from 140 to 910 in steps of 110, and each die sits 110 · tan 3° ≈ 5.8
            // columns right of the one above it, so the column leans 3° from vertical.
            for (int k = 0; k < 8; k++) img.Die(140 + 110 * k, 620 + 110 * k * Math.Tan(a), 60, 80, 3, 200);
            Assert.True(Jm1.straight_angle_dir(img.Camera(), Template.Value, "Cam1", 1, 1, 0.4, 0.3, out Template line, out double score, out List<Rectangle1> boxes));
            Assert.Equal(8, boxes.Count);
            Assert.True(score > 0.9);
            // For this leaning column the expected Phi is -(π/2 − 3°) ≈ -1.518 rad; the row of
            // dies below expects +a instead.
            Assert.Equal(-(Math.PI / 2 - a), line.Phi, 0.005);
            Assert.Equal(620 + (line.X - 140) * Math.Tan(a), line.Y, 1.0);

            // 一行八颗芯片转 1.5°，中间一颗有缺陷、分数最低（最后一个匹配结果），也要参与拉直
            img = new DieImages(1280, 1024, 20);
            a = 1.5 * Math.PI / 180;
            for (int k = 0; k < 8; k++) img.Die(512 - 130 * (k - 3.5) * Math.Sin(a), 640 + 130 * (k - 3.5) * Math.Cos(a), 60, 80, 1.5, 200);
            // The offset -0.5 along the row puts this disc on die k = 3 (k − 3.5 = −0.5), so
            // exactly one of the eight dies is marked.
            img.Disc(512 + 0.5 * 130 * Math.Sin(a), 640 - 0.5 * 130 * Math.Cos(a), 12, 20);
            Assert.True(Jm1.straight_angle_dir(img.Camera(), Template.Value, "Cam1", 1, 2, 0.4, 0.3, out line, out _, out boxes));
            Assert.Equal(8, boxes.Count);
            Assert.Equal(a, line.Phi, 0.005);
        }

        [Fact]
        public void AlignAngleFollowsARowOfMarks()
        {
            var img = new DieImages(1280, 1024, 30);
            double a = 2 * Math.PI / 180;
            for (int k = -2; k <= 2; k++) img.Disc(512.4 - 220 * k * Math.Sin(a), 640.7 + 220 * k * Math.Cos(a), 25, 210);
            Assert.True(Jm1.CalAlignDeg(img.Camera(), new Rectangle1(0, 0, 1023, 1279), out double deg));
            Assert.Equal(2, deg, 0.05);
        }
    }
}
