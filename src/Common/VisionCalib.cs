/*
 * Keeps two 2D affine transforms, each as six numbers forming the top two rows of a 3x3
 * homogeneous matrix whose third row 0,0,1 is appended at use. cal_affine fits the camera-to-axis
 * transform from point pairs, and cam_to_up, up_to_cam, cal_wafer_distance and CalibVerify apply
 * it. calculate_affine obtains the second transform through CalibManager. The arrays are excluded
 * from XML, so each is mirrored in public fields a0–a5 and b0–b5; save_vision_calib writes these
 * fields and load_vision_calib copies them back into the arrays. Most failures are rethrown as
 * ApplicationException carrying the original exception text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using MathNet.Numerics.Statistics;
using MvkDotNet.Common.Params;
using MvkDotNet.MvpHomMat2d;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiParams;
namespace GALVAVO.VisionModule
{
    public class VisionCalib
    {
        #region 读取名义仿射变换矩阵
        /// <summary>
        /// Both arrays start as identity, rows 1,0,0 and 0,1,0, so x and y map to themselves until
        /// a fit or load replaces them.
        /// </summary>
        private double[] _needle_ccd_affine = new double[6] { 1, 0, 0, 0, 1, 0 };
        private double[] _axis_affine = new double[6] { 1, 0, 0, 0, 1, 0 };
        /// <summary>
        /// The setters replace the arrays without touching a0–a5 or b0–b5, so a value set here is
        /// not what save_vision_calib writes.
        /// </summary>
        [XmlIgnore]
        public double[] Axis_Affine { get { return _axis_affine; } set { _axis_affine = value; } }
        [XmlIgnore]
        public double[] Needle2CCD { get { return _needle_ccd_affine; } set { _needle_ccd_affine = value; } }
        /// <summary>
        /// Serialized copies of the axis transform; cal_affine and load_vision_calib keep them
        /// equal to the array.
        /// </summary>
        public double a0;
        public double a1;
        public double a2;
        public double a3;
        public double a4;
        public double a5;
        /// <summary>
        /// Serialized copies of the second transform, set by calculate_affine and
        /// load_vision_calib.
        /// </summary>
        public double b0;
        public double b1;
        public double b2;
        public double b3;
        public double b4;
        public double b5;
        /// <summary>
        /// Round-tripped through the XML file together with the a and b fields.
        /// </summary>
        public bool	isdistort = false;
        #endregion
        public VisionCalib()
        {

        }
        #region 分片处理
        /// <summary>
        /// 同目录文件的分片查表
        /// </summary>
        public bool get_real_by_pixel(string sensor,string calib_sensor, Point ruler, Point pix, out Point real)
        {
            // Cleared first so the out value is set even when the lookup throws; the method either
            // returns true or throws, never false.
            real = null;
            try
            {
                // The lookup is done by CalibManager, which fills real through ref.
                CalibManager.Instance.get_real_by_ruler(sensor,calib_sensor, ruler, pix, ref real,true);
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }
        #endregion     
        #region 能力指数
        /// <summary>
        /// 标定前的计算
        /// </summary>
        internal bool calculate_affine(List<Point> scr_Pts, List<Point> dst_Pts)
        {
            try
            {
                CalibManager.Instance.calculate_sensor_affine(scr_Pts, dst_Pts, out double[] affine);
                // The array returned by CalibManager is stored as is, not copied, and then
                // mirrored into b0–b5.
                _needle_ccd_affine = affine;
                b0 = affine[0];
                b1 = affine[1];
                b2 = affine[2];
                b3 = affine[3];
                b4 = affine[4];
                b5 = affine[5];
                return true;
            }
            catch (SystemException ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }
        /// <summary>
        /// 计算前清空
        /// </summary>
        internal void clear_affine()
        {
            // Only the array is reset to identity; b0–b5 keep their last values, which is what
            // save_vision_calib would write.
            _needle_ccd_affine = new double[6] { 1, 0, 0, 0, 1, 0 };
        }
        /// <summary>
        /// 能力指数标定
        /// </summary>
        internal bool cal_affine(List<Point> cam_axis_pos, List<Point> up_axis_pos, out double[] affine)
        {
            affine = null;
            // The arrays are sized before the count check. When the lists differ in length, the
            // check below throws and the error surfaces as ApplicationException.
            double[] pointx = new double[cam_axis_pos.Count];
            double[] pointy = new double[cam_axis_pos.Count];
            double[] movex = new double[up_axis_pos.Count];
            double[] movey = new double[up_axis_pos.Count];
            try
            {
                if (cam_axis_pos.Count != up_axis_pos.Count) throw new ArgumentException("传入坐标个数不等");
                for (int i = 0; i < cam_axis_pos.Count; i++)
                {
                    pointx[i] = cam_axis_pos[i].X;
                    pointy[i] = cam_axis_pos[i].Y;
                    movex[i] = up_axis_pos[i].X;
                    movey[i] = up_axis_pos[i].Y;
                }
                MvpHomMat hommat = new MvpHomMat();
                // Fits the homogeneous matrix mapping each camera point (pointx[i], pointy[i]) to
                // its axis position (movex[i], movey[i]), so the pairs must be listed in the same
                // order.
                hommat = hommat.MvpVectorToHomMat2d(pointx, pointy, movex, movey);
                // Only the first six values are kept, dropping the constant 0,0,1 row. Two
                // separate arrays are taken, so the field and the out value are not shared.
                _axis_affine = hommat.mat.Take(6).ToArray();
                affine = hommat.mat.Take(6).ToArray();
                a0 = affine[0];
                a1 = affine[1];
                a2 = affine[2];
                a3 = affine[3];
                a4 = affine[4];
                a5 = affine[5];
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException ("计算仿射关系失败"+ex.ToString());
            }
        }
        #endregion
        #region 坐标变换
        /// <summary>
        /// 相机坐标转上基板坐标
        /// </summary>
        internal bool cam_to_up(Point campt, out Point uppt)
        {
            uppt = new Point();
            try
            {
                MvpHomMat hommat = new MvpHomMat();
                // Rebuilds the 3x3 matrix by appending 0,0,1. For example, with [1,0,2,0,1,3] a
                // camera point (5,5) becomes (7,8).
                hommat.mat = _axis_affine.Concat(new double[] { 0, 0, 1 }).ToArray();
                MvpHomMat2dTool tools = new MvpHomMat2dTool();
                MvpPoint2D64f[] campt64 = new MvpPoint2D64f[1];
                campt64[0] = campt.ToMvpPoint2D64f();
                MvpPoint2D64f[] uppt64 = new MvpPoint2D64f[1];
                tools.mvpAffineTransPoint2d(hommat, campt64, ref uppt64);
                uppt = uppt64[0].ToMwPoint();
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("上基板位置计算失败" + ex.ToString());
            }
        }
        /// <summary>
        /// 最长边计算
        /// </summary>
        internal bool cal_wafer_distance(Point start_pt, Point end_pt, out Point waferdelta)
        {
            waferdelta = new Point(0,0);
            try
            {
                MvpHomMat hommat = new MvpHomMat();
                hommat.mat = _axis_affine.Concat(new double[] { 0, 0, 1 }).ToArray();
                MvpHomMat2dTool tools = new MvpHomMat2dTool();
                MvpPoint2D64f[] start_upPt = new MvpPoint2D64f[1];
                tools.mvpAffineTransPoint2d(hommat, start_pt.ToMvpPoint2D64fArray1(), ref start_upPt);
                MvpPoint2D64f[] end_upPt = new MvpPoint2D64f[1];
                tools.mvpAffineTransPoint2d(hommat, end_pt.ToMvpPoint2D64fArray1(), ref end_upPt);
                // Subtracting the two mapped points cancels the translation terms. With
                // [1,0,2,0,1,3], start (0,0) and end (10,5) map to (2,3) and (12,8), giving
                // (10,5).
                waferdelta.X = end_upPt[0].x - start_upPt[0].x;
                waferdelta.Y = end_upPt[0].y - start_upPt[0].y;
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("距离计算失败" + ex.ToString());
            }
        }
        /// <summary>
        /// 上基板坐标转相机坐标
        /// </summary>
        internal bool up_to_cam(Point uppt, out Point campt)
        {
            campt = null;
            try
            {
                MvpHomMat hommat = new MvpHomMat();
                MvpHomMat2dTool tools = new MvpHomMat2dTool();
                hommat.mat = _axis_affine.Concat(new double[] { 0, 0, 1 }).ToArray();
                // Inverts the camera-to-axis matrix so the mapping runs the other way; with
                // [1,0,2,0,1,3] an axis point (7,8) returns to (5,5).
                hommat = hommat.MvpHomMat2dInvert();
                MvpPoint2D64f[] pt64 = new MvpPoint2D64f[1];
                tools.mvpAffineTransPoint2d(hommat, uppt.ToMvpPoint2D64fArray1(), ref pt64);
                // Reads the first element of the one-point result array.
                campt = pt64.ToMwPoint();
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("转换失败"+ex.ToString());
            }
        }
        #endregion
        #region 标定验证
        /// <summary>
        /// 方差均值计算
        /// </summary>
        private bool CalibAnalyse(List<double> Offset, out double max_offset, out double mean, out double deviation)
        {
            try
            {
                // The average is taken over signed offsets, so positive and negative errors
                // cancel.
                mean = Statistics.Mean(Offset);
                // An empty list makes Max throw, which is rethrown below as ApplicationException.
                max_offset = Offset.Max(o => Math.Abs(o));// 最大偏差取绝对值最大者
                // deviation receives the population variance, not its square root. For example,
                // offsets {1,-3} give mean -1, max 3 and variance 4.
                deviation = Statistics.PopulationVariance(Offset);
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("【方差均值计算失败】"+ex.ToString());
            }
        }
        /// <summary>
        /// 九点标定验证
        /// </summary>
        internal bool CalibVerify(List<Point> realpt, List<Point> ruler, string file_dirctory, out double x_mean_offset, out double x_deviation, out double x_max_offset, out double y_mean_offset, out double y_deviation, out double y_max_offset)
        {
            try
            {
                List<Point> offset = new List<Point>();
                List<double> x_offset = new List<double>();
                List<double> y_offset = new List<double>();
                MvpHomMat hommat = new MvpHomMat();
                // Uses the camera-to-axis transform; each realpt is mapped and compared with the
                // ruler point at the same index.
                hommat.mat = _axis_affine.Concat(new double[] { 0, 0, 1 }).ToArray();
                MvpHomMat2dTool tools = new MvpHomMat2dTool();
                // Lists of different length skip the file and return false with all outputs zero.
                if (ruler.Count == realpt.Count)
                {
                    for (int i = 0; i < ruler.Count; i++)
                    {
                        MvpPoint2D64f[] realudpt = new MvpPoint2D64f[1];
                        tools.mvpAffineTransPoint2d(hommat, realpt[i].ToMvpPoint2D64fArray1(), ref realudpt);
                        // The offset is ruler minus mapped point, so a positive X means the ruler
                        // reading is larger.
                        double offsetx = ruler[i].X - realudpt[0].x;
                        double offsety = ruler[i].Y - realudpt[0].y;
                        offset.Add(new Point(offsetx, offsety));
                        x_offset.Add(offsetx);
                        y_offset.Add(offsety);
                    }
                    string filename = Path.Combine(file_dirctory, "AffineError.txt");
                    // Any earlier AffineError.txt in the directory is replaced.
                    if (File.Exists(filename))
                    {
                        File.Delete(filename);
                    }
                    // Written in the system default encoding: one header row, then one
                    // tab-separated row per point.
                    StreamWriter writer = new StreamWriter(filename, false, System.Text.Encoding.Default);
                    writer.WriteLine("RealX\tRealY\tRulerX\tRulerY\t计算偏差X\t计算偏差Y");
                    writer.Flush();
                    for (int i = 0; i < offset.Count; i++)
                    {
                        writer.WriteLine(realpt[i].X + "\t" + realpt[i].Y + "\t" + ruler[i].X + "\t" + ruler[i].Y + "\t" + offset[i].X + "\t" + offset[i].Y + "\t");
                        writer.Flush();
                    }
                    writer.Flush();
                    writer.Close();
                    // Arguments follow CalibAnalyse's order of max, mean, deviation, not the order
                    // of this method's outputs.
                    CalibAnalyse(x_offset, out x_max_offset, out x_mean_offset, out x_deviation);
                    CalibAnalyse(y_offset, out y_max_offset, out y_mean_offset, out y_deviation);
                    return true;
                }
                else
                {
                    x_mean_offset = 0;
                    x_deviation = 0;
                    x_max_offset = 0;
                    y_mean_offset = 0;
                    y_deviation = 0;
                    y_max_offset = 0;
                    return false;
                }
            }
            catch (Exception ex)
            {
                throw new ApplicationException("【验证九点标定失败】" + ex.ToString());
    
            }
        }
        #endregion
        #region 文件操作
        public bool save_vision_calib(string directory)
        {
            try
            {
                // Only public members without XmlIgnore are written, so the file holds a0–a5,
                // b0–b5 and isdistort, not the arrays. The file name is joined to the directory
                // with a backslash.
                XmlHelper.SerializeXML<VisionCalib>(this,directory+"\\visionCalib.xml");
                return true;
            }
            catch (SystemException ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }
        public bool load_vision_calib(string directory)
        {
            VisionCalib ctrl = null;
            try
            {
                // A missing file returns false and leaves the current transforms unchanged.
                if (!File.Exists(directory + "\\visionCalib.xml"))
                {
                    Debug.WriteLine(DateTime.Now.ToString() +":未找到visionCalib文件");
                    return false;
                }
                ctrl = XmlHelper.DeserializeXML<VisionCalib>(directory + "\\visionCalib.xml");
                if(ctrl == null)
                {
                    Debug.WriteLine(DateTime.Now.ToString() + ":未找到visionCalib相关参数");
                    return false;
                }
                // Values are written into the existing arrays element by element. Any holder of
                // the same array reference, such as one returned earlier by Axis_Affine, sees the
                // loaded values.
                _axis_affine[0] = ctrl.a0;
                _axis_affine[1] = ctrl.a1;
                _axis_affine[2] = ctrl.a2;
                _axis_affine[3] = ctrl.a3;
                _axis_affine[4] = ctrl.a4;
                _axis_affine[5] = ctrl.a5;
                a0 = ctrl.a0;
                a1 = ctrl.a1;
                a2 = ctrl.a2;
                a3 = ctrl.a3;
                a4 = ctrl.a4;
                a5 = ctrl.a5;
                _needle_ccd_affine[0] = ctrl.b0;
                _needle_ccd_affine[1] = ctrl.b1;
                _needle_ccd_affine[2] = ctrl.b2;
                _needle_ccd_affine[3] = ctrl.b3;
                _needle_ccd_affine[4] = ctrl.b4;
                _needle_ccd_affine[5] = ctrl.b5;
                b0 = ctrl.b0;
                b1 = ctrl.b1;
                b2 = ctrl.b2;
                b3 = ctrl.b3;
                b4 = ctrl.b4;
                b5 = ctrl.b5;
                isdistort = ctrl.isdistort;
                // Success is recorded in ErrorLog too, not only failures.
                GALVAVO.ErrorLog.Instance.WriteErrorLog("加载visionCalib成功");
                return true;
            }
            catch (SystemException)
            {

                // Only SystemException is caught. XmlHelper rethrows its failures as
                // ApplicationException, which is not a SystemException, so an unreadable file
                // escapes this method instead of returning false.
                GALVAVO.ErrorLog.Instance.WriteErrorLog("加载visionCalib失败");
                return false;
            }
        }
        #endregion
    }
}
