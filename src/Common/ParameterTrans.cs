/*
 * Converts between Camera images and rectangles on one side and MvpImage and MvpRegions on the
 * other, through a shared singleton instance. Each method is a single expression that delegates to
 * a conversion call or constructor and writes the result into its out or ref parameter, replacing
 * whatever value that parameter held.
 */
using MvkDotNet.Common.Params;
using MvkDotNet.Region.Params;
using SemiconductorVisionAlgorithm.SemiParams;

namespace GALVAVO.Converter
{
    /// <summary>
    /// Semi（Mw）类型与 Mvp 类型之间的转换
    /// </summary>
    public class ParameterTrans
    {
        public static ParameterTrans Instance { get; } = new ParameterTrans();

        /// <summary>
        /// 将Semi图像转换为Mvp图像
        /// </summary>
        public void MwImage2MvpImage(Camera src, out MvpImage dst) => dst = src.ToMvpImage1();

        /// <summary>
        /// 将Mvp图像转换为Semi图像
        /// </summary>
        public void MvpImage2MwImage(MvpImage src, ref Camera dst) => dst = src.ToCameraImage();

        /// <summary>
        /// 将Semi矩形转换为Mvp区域
        /// </summary>
        public void MwRectangle1ToMvpRegion(Rectangle1 src, ref MvpRegions dst) => dst = new MvpRegions(src.Start_X, src.Start_Y, src.End_X, src.End_Y);
    }
}
