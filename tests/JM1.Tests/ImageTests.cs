/*
 * Checks the caliper circle fit on a drawn dark disc and the 8-bit BMP layout that WriteImage
 * produces.
 */
using System;
using System.IO;
using MibeTec;
using MvkDotNet.Common.Params;
using Xunit;

namespace JM1.Tests
{
    /// <summary>卡尺找圆与保存图像</summary>
    public class ImageTests
    {
        [Fact]
        public void CaliperCircleSnapsToTheDrawnEdge()
        {
            // 亮背景上的暗圆盘；给出的期望圆偏了几个像素
            var cam = new DieImages(160, 120, 200).Spot(62, 78, 25, 50).Camera();
            Assert.True(JM1Manager.Instance.CliperCircle(cam, new MvpCircle { cx = 75, cy = 60, radius = 22 }, out MvpCircle found));
            Assert.Equal(78, found.cx, 0.3);
            Assert.Equal(62, found.cy, 0.3);
            Assert.InRange(found.radius, 24.5, 26);
            // 没有圆的均匀图像：找圆失败，不报成功
            Assert.False(JM1Manager.Instance.CliperCircle(new DieImages(160, 120, 200).Camera(), new MvpCircle { cx = 75, cy = 60, radius = 22 }, out _));
        }

        [Fact]
        public void WriteImageWritesAGreyBmpIntoAMissingFolder()
        {
            // Equal bounds paint one full pixel at row 2, column 3: all 16 samples fall inside, so
            // it is exactly 200.
            var img = new DieImages(13, 7, 10).Rect(2, 3, 2, 3, 200);
            string path = Path.Combine(DieImages.NewFolder(), Path.Combine("sub", "img.bmp"));
            Assert.True(JM1Manager.Instance.WriteImage(img.Camera(), path));
            byte[] bmp = File.ReadAllBytes(path);
            // The folder is removed before any assert, so a failing check leaves nothing behind;
            // the bytes are already in memory.
            Directory.Delete(Path.GetDirectoryName(Path.GetDirectoryName(path)), true);
            Assert.Equal("BM", System.Text.Encoding.ASCII.GetString(bmp, 0, 2));
            Assert.Equal(13, BitConverter.ToInt32(bmp, 18));
            Assert.Equal(7, BitConverter.ToInt32(bmp, 22));
            Assert.Equal(8, BitConverter.ToInt16(bmp, 28));
            // Rows of 13 bytes are padded to a multiple of 4, giving 16. The pixel data offset is
            // read at byte 10.
            int offset = BitConverter.ToInt32(bmp, 10), stride = 16;
            Assert.Equal(bmp.Length, offset + stride * 7);
            // BMP 自下而上存行：图像第 2 行是文件中的第 7-1-2 行
            Assert.Equal(200, bmp[offset + (7 - 1 - 2) * stride + 3]);
            Assert.Equal(10, bmp[offset + (7 - 1 - 2) * stride + 4]);
            Assert.Equal(10, bmp[offset + 3]);
        }
    }
}
