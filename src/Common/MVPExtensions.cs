/*
 * Converts points, lines and images between the Semi types and the Mvp library types so that code
 * on one side can call the other. Point converters copy X and Y. The array forms wrap one point in
 * a one-element array or read back element 0, which throws on an empty array. The 64-to-32-bit
 * line conversion casts the point to float and loses precision. The image converters log a fixed
 * message to ErrorLog and rethrow when the library call fails.
 */
using System;
using MvkDotNet.Common.Params;
using SemiconductorVisionAlgorithm.SemiParams;
namespace GALVAVO
{
    public static class MVPExtensions
    {
        /// <summary>
        /// 将Semi的Point类型点转为MVP的Point2D64f格式类型点
        /// </summary>
        /// <param name="p">semi点</param>
        /// <returns>MVPpoint2D64f格式点</returns>
        public static MvpPoint2D64f ToMvpPoint2D64f(this Point p) => new MvpPoint2D64f { x = p.X, y = p.Y };
        /// <summary>
        /// 将MVP的点转换为semi的点
        /// </summary>
        /// <param name="p">MvpPoint2D64f类点</param>
        /// <returns>Semi点</returns>
        public static Point ToMwPoint(this MvpPoint2D64f p) => new Point { X = p.x, Y = p.y };
        /// <summary>
        /// 将semi的点转换为MVP的点的数组
        /// </summary>
        /// <param name="p">semi点</param>
        /// <returns>数组</returns>
        public static MvpPoint2D64f[] ToMvpPoint2D64fArray1(this Point p) => new MvpPoint2D64f[] { p.ToMvpPoint2D64f() };
        /// <summary>
        /// 将MVP的点的数组转换为semi的点
        /// </summary>
        /// <param name="p">数组</param>
        /// <returns>semi点</returns>
        public static Point ToMwPoint(this MvpPoint2D64f[] p) => p[0].ToMwPoint();

        /// <summary>
        /// 将32bit直线转换为64bit直线
        /// </summary>
        /// <param name="src">直线</param>
        /// <returns>直线</returns>
        public static MvpLinePA64f To64fLine(this MvpLinePA src) => new MvpLinePA64f // 将32bits直线转换为64bits
        {
            point = new MvpPoint2D64f { x = src.point.x, y = src.point.y },
            angle = src.angle
        };
        /// <summary>
        /// 将64bit直线转换为32bit直线
        /// </summary>
        /// <param name="src">直线</param>
        /// <returns>直线</returns>
        public static MvpLinePA To32fLine(this MvpLinePA64f src) => new MvpLinePA // 将64bits直线转换为32bits
        {
            point = new MvpPoint2D32f { x = (float)src.point.x, y = (float)src.point.y },
            angle = src.angle
        };
        /// <summary>
        /// 将Semi图像转换为Mvp图像
        /// 失败时写入错误日志
        /// </summary>
        /// <param name="img">Semi图像</param>
        /// <returns>Mvp图像</returns>
        /// <exception cref="Exception">转换失败抛出异常</exception>
        public static MvpImage ToMvpImage1(this Camera img)
        {
            // Null is rejected before the try, so it reaches the caller as ArgumentNullException
            // without a log entry.
            if (img == null) throw new ArgumentNullException(nameof(img));
            MvpImage mvpimg = new MvpImage();
            try
            {
                // Builds the Mvp image from the Camera's width, height and buffer pointer, treated
                // as byte data.
                mvpimg.MvpGenImage1(MvpImgDataType.Byte, img.Width, img.Height, img.Ptr);
                return mvpimg;
            }
            catch (Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("图像转换失败");
                throw e;
            }
        }
        /// <summary>
        /// 将Mvp图像转换为Semi图像
        /// 失败时会写入错误日志
        /// </summary>
        /// <param name="mvpImage">mvp图像</param>
        /// <returns>semi图像</returns>
        /// <exception cref="Exception">转换失败抛出异常</exception>
        public static Camera ToCameraImage(this MvpImage mvpImage)
        {
            if (mvpImage == null) throw new ArgumentNullException(nameof(mvpImage));
            IntPtr ptrImg;
            // Filled by the call below; the Camera built from the result is labelled byte whatever
            // type comes back.
            MvpImgDataType datatype = default(MvpImgDataType);
            int width = 0, height = 0;
            try
            {
                // The library hands back height before width, while the Camera constructor below
                // takes width first, so the two must not be swapped.
                ptrImg = mvpImage.MvpGetImagePointer1(ref datatype, out height, out width);
                return new Camera(width, height, "byte", ptrImg);
            }
            catch (Exception e)
            {
                // Only a fixed message is logged; the exception itself is rethrown to the caller.
                ErrorLog.Instance.WriteErrorLog("图像转换失败");
                throw e;
            }
        }
    }
}
