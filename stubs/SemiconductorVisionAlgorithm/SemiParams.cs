// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Runtime.InteropServices;

namespace SemiconductorVisionAlgorithm.SemiParams
{
    /// <summary>二维点；图像中 X 为行，Y 为列</summary>
    public class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public Point() { }
        public Point(double x, double y) { X = x; Y = y; }
        public static Point operator -(Point a, Point b) => new Point(a.X - b.X, a.Y - b.Y);
    }

    /// <summary>轴平行矩形：Start 为左上（行、列），End 为右下</summary>
    public class Rectangle1
    {
        public double Start_X { get; set; }
        public double Start_Y { get; set; }
        public double End_X { get; set; }
        public double End_Y { get; set; }
        public Rectangle1() { }
        public Rectangle1(double startX, double startY, double endX, double endY) { Start_X = startX; Start_Y = startY; End_X = endX; End_Y = endY; }
    }

    /// <summary>旋转矩形（src/ 只把它作为匹配输出列表的元素类型）</summary>
    public class Rectangle2 { }

    public class Circle
    {
        public double Row { get; }
        public double Col { get; }
        public double Radius { get; }
        public Circle(double row, double col, double radius) { Row = row; Col = col; Radius = radius; }
    }

    /// <summary>线段：起点、终点（行、列）</summary>
    public class LineSeg
    {
        public double Start_X { get; set; }
        public double Start_Y { get; set; }
        public double End_X { get; set; }
        public double End_Y { get; set; }
        public LineSeg(double row1, double col1, double row2, double col2) { Start_X = row1; Start_Y = col1; End_X = row2; End_Y = col2; }
    }

    /// <summary>模板位姿：X 行、Y 列、Phi 角度（弧度）</summary>
    public class Template
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Phi { get; set; }
        public Template() { }
        public Template(double x, double y, double phi) { X = x; Y = y; Phi = phi; }
    }

    /// <summary>8 位灰度图像：构造时复制调用者的缓冲区，Ptr 指向本对象持有的像素</summary>
    public class Camera
    {
        private readonly byte[] _pixels;
        public int Width { get; }
        public int Height { get; }
        public IntPtr Ptr { get; }

        public Camera(int width, int height, string type, IntPtr ptr)
        {
            Width = width;
            Height = height;
            _pixels = GC.AllocateArray<byte>(width * height, pinned: true);
            Marshal.Copy(ptr, _pixels, 0, _pixels.Length);
            Ptr = Marshal.UnsafeAddrOfPinnedArrayElement(_pixels, 0);
        }

        internal byte this[int row, int col] => _pixels[row * Width + col];

        /// <summary>像素数组（行优先，本库内部读取用）</summary>
        internal byte[] Data => _pixels;
    }
}
