// 本文件是本项目对 SemiconductorVisionAlgorithm 库的替代实现（原库无法获得）：只含 src/ 调用的类型与成员。
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using MvkDotNet.Common.Params;
using SemiconductorVisionAlgorithm.SemiComAlgorithm;
using SemiconductorVisionAlgorithm.SemiParams;

namespace SemiconductorVisionAlgorithm.SemiCalib
{
    public enum CaliEnum { Up }
    public enum ECalibType { eSensorPixel }

    /// <summary>标定对象的基类</summary>
    public class CalibObject { }

    /// <summary>相机像素标定：像素尺寸 Xdet（列方向）、Ydet（行方向），相机相对标尺的转角 Deg（度），图像宽高</summary>
    public class SensorPix : CalibObject
    {
        public double Xdet { get; set; }
        public double Ydet { get; set; }
        public double Deg { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>真值表的一项：标尺坐标与对应的真实坐标</summary>
    public class TruthTableItem
    {
        public double RulerX { get; set; }
        public double RulerY { get; set; }
        public double RealX { get; set; }
        public double RealY { get; set; }
        public TruthTableItem(double rulerX, double rulerY, double realX, double realY) { RulerX = rulerX; RulerY = rulerY; RealX = realX; RealY = realY; }
    }

    /// <summary>
    /// 相机标定管理：每台相机的标定按（相机名，标定号）保存在程序目录的 SensorPix.txt 中，由机台填写；
    /// 每行为：相机名 标定号 Xdet Ydet Deg Width Height，# 开头的行为注释。
    /// 像素（行 row，列 col）在标尺位置 r 处看到的真实坐标：real = r + R(Deg)·((col − Width/2)·Xdet, (row − Height/2)·Ydet)。
    /// </summary>
    public class CalibManager
    {
        public const string DataFile = "SensorPix.txt";
        public static CalibManager Instance { get; } = new CalibManager();

        public static CalibObject Get_Calib_Object(string sensor, int calibId = 0)
        {
            string path = Path.Combine(AppContext.BaseDirectory, DataFile);
            foreach (string line in File.ReadAllLines(path))
            {
                string[] f = line.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 7 || f[0].StartsWith("#") || f[0] != sensor || int.Parse(f[1]) != calibId) continue;
                double D(int i) => double.Parse(f[i], CultureInfo.InvariantCulture);
                return new SensorPix { Xdet = D(2), Ydet = D(3), Deg = D(4), Width = int.Parse(f[5]), Height = int.Parse(f[6]) };
            }
            throw new KeyNotFoundException("没有相机 " + sensor + " 标定号 " + calibId + " 的标定数据：" + path);
        }

        /// <summary>像素 pix（X 行，Y 列）在标尺位置 ruler 处的真实坐标</summary>
        public void get_real_by_ruler(string sensor, string calibSensor, Point ruler, Point pix, ref Point real, bool flag)
        {
            var calib = (SensorPix)Get_Calib_Object(calibSensor);
            var offset = new Point((pix.Y - calib.Width / 2.0) * calib.Xdet, (pix.X - calib.Height / 2.0) * calib.Ydet);
            var rotated = new Point();
            ComAlgorithm.Instance.CalculateCentreRotation(offset, new Point(0, 0), calib.Deg, ref rotated);
            real = new Point(ruler.X + rotated.X, ruler.Y + rotated.Y);
        }

        /// <summary>标尺位置 ruler 处图像中心的真实坐标</summary>
        public void get_real_by_ruler(string sensor, string calibSensor, Point ruler, ref Point real)
        {
            var calib = (SensorPix)Get_Calib_Object(calibSensor);
            get_real_by_ruler(sensor, calibSensor, ruler, new Point(calib.Height / 2.0, calib.Width / 2.0), ref real, true);
        }

        /// <summary>让图像中心看到真实坐标 real 的标尺位置</summary>
        public void get_ruler_by_real(string sensor, string calibSensor, Point real, out Point ruler)
        {
            var calib = (SensorPix)Get_Calib_Object(calibSensor);
            Point centreReal = null;
            get_real_by_ruler(sensor, calibSensor, new Point(0, 0), new Point(calib.Height / 2.0, calib.Width / 2.0), ref centreReal, true);
            ruler = real - centreReal;
        }

        /// <summary>最小二乘求 src->dst 的仿射矩阵 [a b c d e f]：x' = a x + b y + c，y' = d x + e y + f</summary>
        public void calculate_sensor_affine(List<Point> src, List<Point> dst, out double[] affine)
        {
            var homMat = new MvpHomMat().MvpVectorToHomMat2d(src.Select(p => p.X).ToArray(), src.Select(p => p.Y).ToArray(),
                dst.Select(p => p.X).ToArray(), dst.Select(p => p.Y).ToArray());
            affine = homMat.mat.Take(6).ToArray();
        }
    }
}
