/*
 * Tests conversions among pixel, real and ruler coordinates, affine fitting and inversion, and the
 * XML round trip of ProductCalib. A module initializer registers the rotated camera CamRot in
 * SensorPix.txt before any test runs. Parallel runs are off because all tests share
 * JM1Manager.Instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using GALVAVO.SemiCalib;
using GALVAVO.VisionModule;
using MibeTec;
using SemiconductorVisionAlgorithm.SemiParams;
using Xunit;

// 多个测试类都改同一个 JM1Manager.Instance 的标定与 Map：本程序集的测试逐个运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JM1.Tests
{
    public static class TestCalibration
    {
        /// <summary>机台在程序目录的 SensorPix.txt 里登记一台转了 30° 的相机，供换算测试用</summary>
        [ModuleInitializer]
        public static void AddRotatedCamera()
        {
            string path = Path.Combine(AppContext.BaseDirectory, "SensorPix.txt");
            // The Contains check adds the line only once, however often the tests run; the file
            // must already exist because it is read first. The numbers reappear below: 0.004 per
            // column, 0.006 per row, 30° rotation, and a 1280 × 1024 image centred at row 512,
            // column 640.
            if (!File.ReadAllText(path).Contains("CamRot"))
                File.AppendAllText(path, Environment.NewLine + "CamRot 0 0.004 0.006 30 1280 1024" + Environment.NewLine);
        }

    }

    public class CalibTests
    {
        private readonly JM1Manager jm1 = JM1Manager.Instance;

        [Fact]
        public void PixelRealAndRulerConversionsAgreeWithCalPixPos()
        {
            var ruler = new Point(10, 20);
            // 图像中心看到的就是标尺位置
            Assert.True(jm1.get_real_by_ruler("CamRot", "CamRot", ruler, out Point centre));
            Assert.Equal(10, centre.X, 9);
            Assert.Equal(20, centre.Y, 9);

            // 像素 (行 612, 列 690)：偏离中心 100 行、50 列，转 30°
            Assert.True(jm1.get_real_by_pixel("CamRot", "CamRot", ruler, new Point(612, 690), out Point real));
            // Worked example: dx = 0.2, dy = 0.6, cos 30° ≈ 0.866 and sin 30° = 0.5, so real ≈ (10
            // + 0.173 − 0.3, 20 + 0.1 + 0.520) = (9.873, 20.620).
            double dx = 50 * 0.004, dy = 100 * 0.006, c = Math.Cos(Math.PI / 6), s = Math.Sin(Math.PI / 6);
            Assert.Equal(10 + dx * c - dy * s, real.X, 9);
            Assert.Equal(20 + dx * s + dy * c, real.Y, 9);
            Assert.True(new VisionCalib().get_real_by_pixel("CamRot", "CamRot", ruler, new Point(612, 690), out Point real2));
            Assert.Equal(real.X, real2.X, 9);

            // calPixPos 是反方向：由标尺位置和真实坐标求像素
            Assert.True(jm1.calPixPos("CamRot", ruler, real, out Point pix));
            Assert.Equal(612, pix.X, 6);
            Assert.Equal(690, pix.Y, 6);

            // get_ruler_by_real：让图像中心对准真实坐标的标尺位置
            Assert.True(jm1.get_ruler_by_real("CamRot", "CamRot", real, out Point back));
            // Since the image centre shows the ruler position, the ruler that centres on real is
            // real itself.
            Assert.Equal(real.X, back.X, 9);
            Assert.Equal(real.Y, back.Y, 9);
        }

        /// <summary>
        /// Assert.Throws requires the exact exception type: plain Exception for the point outside
        /// the view, and ApplicationException for the uncalibrated camera.
        /// </summary>
        [Fact]
        public void ConversionErrors()
        {
            // 视野外的点
            Assert.Throws<Exception>(() => jm1.calPixPos("Cam1", new Point(0, 0), new Point(10, 0), out _));
            // 没有标定的相机
            Assert.Throws<ApplicationException>(() => jm1.get_real_by_pixel("NoSuchCam", "NoSuchCam", new Point(0, 0), new Point(1, 1), out _));
        }

        [Fact]
        public void ProductAndNeedleAffines()
        {
            // 真实仿射：x' = 2x - y + 3，y' = x + y - 1
            var src = new List<Point> { new Point(0, 0), new Point(1, 0), new Point(0, 1), new Point(2, 3) };
            var dst = src.Select(p => new Point(2 * p.X - p.Y + 3, p.X + p.Y - 1)).ToList();
            Assert.True(jm1.cal_product_affine(src, dst));
            Assert.True(jm1.get_product_real(new Point(5, 7), out Point real));
            // (5, 7) maps to 2·5 − 7 + 3 = 6 and 5 + 7 − 1 = 11.
            Assert.Equal(6, real.X, 9);
            Assert.Equal(11, real.Y, 9);
            Assert.True(jm1.cal_needle_affine(src, dst));

            // 下基板仿射存成 XML 再读回，矩阵不丢
            var serializer = new XmlSerializer(typeof(ProductCalib));
            var xml = new StringWriter();
            // The six values are the same affine, row by row: 2, −1, 3 for x' and 1, 1, −1 for y'.
            serializer.Serialize(xml, new ProductCalib(new double[] { 2, -1, 3, 1, 1, -1 }));
            var back = (ProductCalib)serializer.Deserialize(new StringReader(xml.ToString()));
            Assert.Equal(new double[] { 2, -1, 3, 1, 1, -1 }, back.LowSemi2Block);

            Assert.True(jm1.hom_mat_invert(new double[] { 2, -1, 3, 1, 1, -1 }, out double[] inv));
            // The inverse must send (6, 11) back to (5, 7).
            Assert.Equal(5, inv[0] * 6 + inv[1] * 11 + inv[2], 9);
            Assert.Equal(7, inv[3] * 6 + inv[4] * 11 + inv[5], 9);

            // 共线的点求不出仿射
            var line = new List<Point> { new Point(0, 0), new Point(1, 1), new Point(2, 2) };
            Assert.Throws<ApplicationException>(() => jm1.cal_product_affine(line, line));
        }
    }
}
