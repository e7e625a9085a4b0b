// 本文件是本项目对 MvkDotNet 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using MvkDotNet.Region.Params;

namespace MvkDotNet.Common.Params
{
    /// <summary>8 位灰度图像（MvpCompose3 生成三通道），带定义域</summary>
    public class MvpImage : IDisposable
    {
        internal int Width;
        internal int Height;
        /// <summary>各通道像素，行优先</summary>
        internal byte[][] Channels = Array.Empty<byte[]>();
        /// <summary>定义域；null 表示整幅图像</summary>
        internal MvpRegions Domain;

        public void Dispose() { }

        public MvpImage Clone() => throw new NotImplementedException();
        public MvpImage MvpCopyImage() => throw new NotImplementedException();
        public void MvpGenImage1(MvpImgDataType type, int width, int height, IntPtr ptr) => throw new NotImplementedException();
        public void MvpGenImageConst(MvpImgDataType type, int width, int height) => throw new NotImplementedException();
        public IntPtr MvpGetImagePointer1(ref MvpImgDataType type, out int height, out int width) => throw new NotImplementedException();
        public void MvpGetImageSize(out int width, out int height) => throw new NotImplementedException();
        public int[] MvpGetGrayVal(int row, int col) => throw new NotImplementedException();
        public double MvpIntensity(out double deviation) => throw new NotImplementedException();
        public MvpImage MvpReduceDomain(MvpRegions region) => throw new NotImplementedException();
        public MvpImage MvpCropDomain() => throw new NotImplementedException();
        public MvpImage MvpGaussImage(int kernelWidth, int kernelHeight, double sigmaX, double sigmaY) => throw new NotImplementedException();
        public MvpImage MvpMedianImage(EMvpMaskShape shape, int radius, int margin) => throw new NotImplementedException();
        public MvpImage MvpRoberts(MvpEdgeType type) => throw new NotImplementedException();
        public MvpImage MvpAddImage(MvpImage other, double mult, double add) => throw new NotImplementedException();
        public MvpImage MvpSubImage(MvpImage other, double mult, double add) => throw new NotImplementedException();
        public MvpImage MvpZoomImageSize(int width, int height, EMvpInterType interpolation) => throw new NotImplementedException();
        public MvpImage MvpCompose3(MvpImage channel2, MvpImage channel3) => throw new NotImplementedException();
        public MvpImage MvpPaintRegion(MvpRegions region, int[] gray, ERegionFillType fill = ERegionFillType.Fill) => throw new NotImplementedException();
        public MvpRegions MvpThreshold(double minGray, double maxGray) => throw new NotImplementedException();
        public MvpRegions MvpBinaryThreshold(ESeparatemethodType method, ESeparateLighType light, out int threshold) => throw new NotImplementedException();
        public void MvpWriteImage(string path) => throw new NotImplementedException();
    }
}
