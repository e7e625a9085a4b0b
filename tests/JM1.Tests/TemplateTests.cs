/*
 * Builds shape templates with JM1Manager.createShapeTemplate into fresh folders, then draws the
 * same shapes with DieImages and checks that match finds them. The folder written by
 * createShapeTemplate is what match and straight_single_die read afterwards. The tests also check
 * the wrong-count and missing-folder errors, the caliper.ini that only appears when caliper output
 * is requested, and the contours reported by showTemplateContour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GALVAVO.JM1Params;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

namespace JM1.Tests
{
    /// <summary>由形状生成 Mark 模板，并匹配单个模板。</summary>
    public class TemplateTests
    {
        private static readonly JM1Manager Jm1 = JM1Manager.Instance;

        /// <summary>在暗底上以 (r, c) 为中心画亮的形状（尺寸为像素，每毫米 200 像素）。</summary>
        private static DieImages Draw(MarkShapeType type, double r, double c)
        {
            // The image is 480 by 400 with background 10 and shapes at grey 200; the default
            // branch overlays two crossing bars to form the cross.
            var img = new DieImages(480, 400, 10);
            return type switch
            {
                MarkShapeType.Circle => img.Disc(r, c, 30, 200),
                MarkShapeType.Rectangle => img.Die(r, c, 60, 80, 0, 200),
                MarkShapeType.Triangle => img.Polygon(new[] { r - 30, r + 30, r + 30 }, new[] { c, c - 40, c + 40 }, 200),
                MarkShapeType.Rhombus => img.Polygon(new[] { r - 30, r, r + 30, r }, new[] { c, c - 40, c, c + 40 }, 200),
                _ => img.Die(r, c, 80, 20, 0, 200).Die(r, c, 20, 80, 0, 200),
            };
        }

        [Fact]
        public void ShapeTemplatesAreMadeWithAndWithoutCaliperAndFindTheirShape()
        {
            // Sizes are in millimetres at 200 pixels per mm: the circle's 0.3 is a 60-pixel
            // diameter, which is radius 30 in Draw, and 0.4 × 0.3 is 80 by 60 pixels, matching the
            // drawn rectangle, triangle and rhombus.
            var shapes = new Dictionary<MarkShapeType, List<double>>
            {
                [MarkShapeType.Circle] = new List<double> { 0.3 },
                [MarkShapeType.Rectangle] = new List<double> { 0.4, 0.3 },
                [MarkShapeType.Triangle] = new List<double> { 0.4, 0.3 },
                [MarkShapeType.Rhombus] = new List<double> { 0.4, 0.3 },
                [MarkShapeType.Cross] = new List<double> { 0.4, 0.4, 0.1, 0.1 },
            };
            foreach (var (type, size) in shapes)
            {
                string plain = DieImages.NewFolder(), withCaliper = DieImages.NewFolder();
                Assert.True(Jm1.createShapeTemplate("Cam1", 0, type, size, true, 0.7, false, plain));
                Assert.False(File.Exists(Path.Combine(plain, "caliper.ini")));
                // Triangles are expected to refuse caliper output with an exception, while every
                // other shape here writes caliper.ini.
                if (type == MarkShapeType.Triangle)
                    Assert.Throws<Exception>(() => Jm1.createShapeTemplate("Cam1", 0, type, size, true, 0.7, true, withCaliper));
                else
                {
                    Assert.True(Jm1.createShapeTemplate("Cam1", 0, type, size, true, 0.7, true, withCaliper));
                    Assert.True(File.Exists(Path.Combine(withCaliper, "caliper.ini")));
                }
                // The shape is drawn off the pixel grid at (200.3, 250.6). found.X must give the
                // row and found.Y the column within 0.8 pixel, and the box must reach past 30
                // pixels on each side of the centre.
                Assert.True(Jm1.match(Draw(type, 200.3, 250.6).Camera(), plain, out Template found, out double score, out Rectangle1 box), type.ToString());
                Assert.True(score > 0.9, type + " score " + score);
                Assert.Equal(200.3, found.X, 0.8);
                Assert.Equal(250.6, found.Y, 0.8);
                Assert.True(box.Start_X < 170 && box.End_X > 230 && box.Start_Y < 220 && box.End_Y > 280, type.ToString());
            }

            Assert.True(Jm1.showTemplateContour("Cam1", 0, MarkShapeType.Circle, new List<double> { 0.3 }, out Circle circle, out List<LineSeg> none));
            Assert.Null(none);
            Assert.Equal((512.0, 640.0, 30.0), (circle.Row, circle.Col, circle.Radius));
            Assert.True(Jm1.showTemplateContour("Cam1", 0, MarkShapeType.Cross, new List<double> { 0.4, 0.4, 0.1, 0.1 }, out circle, out List<LineSeg> lines));
            // The cross outline has 12 edges. The first lies at Y 630, which is 640 minus half of
            // a 0.1 mm (20-pixel) bar. It runs from X 472, which is 512 minus half of 0.4 mm (80
            // pixels), to 502, which is 512 minus 10.
            Assert.Equal(12, lines.Count);
            Assert.Equal((472.0, 630.0, 502.0, 630.0), (lines[0].Start_X, lines[0].Start_Y, lines[0].End_X, lines[0].End_Y));
        }

        [Fact]
        public void ShapeTemplateRefusesWrongParameterCountOrMissingFolder()
        {
            string dir = DieImages.NewFolder();
            // A rectangle needs two sizes, so a single value must throw, and a missing output
            // folder also throws; neither failure may leave a file behind in dir.
            Assert.Throws<Exception>(() => Jm1.createShapeTemplate("Cam1", 0, MarkShapeType.Rectangle, new List<double> { 0.4 }, true, 0.7, false, dir));
            Assert.Throws<Exception>(() => Jm1.createShapeTemplate("Cam1", 0, MarkShapeType.Circle, new List<double> { 0.3 }, true, 0.7, false, Path.Combine(dir, "missing")));
            Assert.Empty(Directory.GetFiles(dir));
        }

        [Fact]
        public void MatchAndSingleDieStraighteningFindATurnedDie()
        {
            // 72 × 44（模板角点不在整像素上）与 60 × 40 像素的芯片，含 0°：位置差 0.1 像素、角度差 0.1° 以内
            // 中心取在 1/4 像素处：0° 芯片的边按 4×4 子像素恰好画准
            foreach (var (w, h) in new[] { (72, 44), (60, 40) })
            {
                string dir = DieImages.NewFolder();
                // The template size is pixels × 0.005 mm, so 72 × 44 pixels becomes 0.36 × 0.22
                // mm.
                Jm1.createShapeTemplate("Cam1", 0, MarkShapeType.Rectangle, new List<double> { w * 0.005, h * 0.005 }, true, 0.7, false, dir);
                foreach (double a in new[] { 0, -1.5, 2, 6.5 })
                {
                    // Each die is drawn at (240.25, 310.75), height before width, turned by a
                    // degrees, at grey 180 on background 30.
                    var camera = new DieImages(640, 480, 30).Die(240.25, 310.75, h, w, a, 180).Camera();

                    Assert.True(Jm1.match(camera, dir, out Template die, out double score, out Rectangle1 box));
                    Assert.True(score > 0.95);
                    Assert.Equal(240.25, die.X, 0.1);
                    Assert.Equal(310.75, die.Y, 0.1);
                    // Phi is in radians, so the degree angle is converted before the 0.1°
                    // comparison; straight_single_die gives the same angle directly in degrees.
                    Assert.Equal(a * Math.PI / 180, die.Phi, 0.1 * Math.PI / 180);
                    Assert.Equal(240.25, (box.Start_X + box.End_X) / 2, 1.0);
                    Assert.Equal(310.75, (box.Start_Y + box.End_Y) / 2, 1.0);

                    Assert.True(Jm1.straight_single_die(camera, dir, out die, out score, out box, out double deg));
                    Assert.Equal(a, deg, 0.1);
                }
            }
        }
    }
}
