/*
 * Turns template-match results and calibration data into alignment quantities for die images.
 * straight_angle_dir, straight_single_die and straight_angle_byalldie each derive a rotation angle
 * from matched dies, and straight_angle_dir also derives a line centre. The other methods fit
 * lines, measure perpendicular and parallel offsets, map ruler positions to pixels, and compute,
 * apply or invert affine matrices. Matching runs through WaferRecips.Instance and calibration
 * through CalibManager, plus the _semi_calib and _vision_calib members shared with the rest of the
 * partial class. Most methods catch any exception and rethrow an ApplicationException or
 * Exception, so callers see one exception type.
 */
using GALVAVO;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearRegression;
using MvkDotNet.Common;
using MvkDotNet.Common.Params;
using MvkDotNet.MvpContour.Params;
using MvkDotNet.MvpHomMat2d;
using MvkDotNet.Region.Params;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiComAlgorithm;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiconductorVisionAlgorithm.SemiWaferRecip;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MibeTec
{
    public partial class JM1Manager
    {
        // 方向拉直 flag_category  1拉得里物理边界较远 2拉得里较近但是边界非直边 flag_direct 1水平 2竖直
        public bool straight_angle_dir(Camera image, string file_dirctory, string serial_number,int flag_category, int flag_direct,double die_width,double die_height,out Template cur_template,out double cur_score, out List<Rectangle1> cur_rect1_contours)
        {
            // Derives a straightening line from several matched dies. It matches all dies, keeps
            // those selected inside a central ROI, builds a mask region from die-sized rectangles
            // and keeps the dies selected by the mask. It then fits a line through their centres,
            // ordered along flag_direct. The result is the line's orientation and midpoint as a
            // Template, plus the mean match score. The fit values are ref arguments, so they must
            // be initialised here before the fit call.
            double X1 = 0.0, Y1 = 0.0, X2 = 0.0, Y2 = 0.0, Nr = 0.0, Nc = 0.0, Dist = 0.0;
            cur_template = null;
            cur_score = 0.0;
            cur_rect1_contours = null;
            try
            {
                // The sensor-pixel calibration supplies the scale factors that turn physical die
                // sizes into pixels.
                SensorPix calib_object = (SemiconductorVisionAlgorithm.SemiCalib.CalibManager.Get_Calib_Object(serial_number, (int)SemiconductorVisionAlgorithm.SemiCalib.ECalibType.eSensorPixel) as SensorPix);               
                // Converts die size to pixels; for example, die_width 0.5 with Xdet 0.002 gives
                // pixw 250. Abs keeps the size positive when a calibration axis is flipped.
                double pixw = die_width / Math.Abs(calib_object.Xdet);
                double pixh = die_height / Math.Abs(calib_object.Ydet);
                //step1 芯片识别
                if (!WaferRecips.Instance.match_multi_0bject(image, file_dirctory, out double[] x, out double[] y, out double[] angle, out double[] score, out cur_rect1_contours))
                {
                    throw new ApplicationException("【模板识别失败！】");
                }
                // At least three matches are needed, both here and after mask selection, before a
                // line fit is attempted.
                int m = x.Length;
                if (m < 3)
                {                    
                    return false;
                }
                //step2 找到最靠近方向的芯片
                double sx = cur_rect1_contours[0].Start_X;
                double sy = cur_rect1_contours[0].Start_Y;
                double ex = cur_rect1_contours[0].End_X;
                double ey = cur_rect1_contours[0].End_Y;
                double wid = ex - sx;
                double len = ey - sy;
                bool dirx;
                if(wid > len)
                    dirx=true;
                else
                    dirx=false;
                MvpRegions centreRoi = new MvpRegions();
                // The central ROI is centred on the image with half-lengths of Width/2.5 and
                // Height/2.5. On a 2500×2000 image that gives 1000 by 800, so dies near the border
                // are excluded before any line is built.
                centreRoi.MvpGenRectangle2(image.Height / 2, image.Width / 2, 0, image.Width / 2.5, image.Height / 2.5);
                select_target_points(centreRoi, x, y, angle, out double[] xres, out double[] yres, out double[] deg);
                centreRoi.Dispose();

                double theta = 0.0;
                double cx = 0.0;
                double cy = 0.0;
                int n = deg.Length;
                // Each die gets the same nominal pixel size, repeated so the rectangle generators
                // receive one size per point.
                double[] height = Enumerable.ToArray(Enumerable.Repeat<double>(pixh, n));
                double[] width = Enumerable.ToArray(Enumerable.Repeat<double>(pixw, n));

                // rect starts empty so it can be disposed unconditionally. It stays empty if
                // flag_category is neither 1 nor 2, and the later selection then yields no points,
                // so the method returns false.
                var rect = new MvpRegions();
               

                //step3 选择目标像素点

                if (flag_category == 1)
                {
                    MvpRegions minior = new MvpRegions();
                    double[] height1 = Enumerable.ToArray(Enumerable.Select(height, v => v * 2.0));
                    double[] width1 = Enumerable.ToArray(Enumerable.Select(width, v => v *0.6));
                    if (flag_direct == 1)
                        minior.MvpGenRectangle2(xres, yres, deg, width1, height1);
                    if (flag_direct == 2)
                        minior.MvpGenRectangle2(xres, yres, deg, height1, width1);
                    MvpRegions union = minior.MvpUnion1();
                    MvpRegions fill1 = union.MvpFillUp();
                    MvpRegions connection = fill1.MvpConnection();
                    int numbers = connection.MvpCountRegion();
                    rect.Dispose();
                    // The previous rect is disposed first, because the returned region replaces
                    // it.
                    rect = connection.MvpSelectShapeStd(ERegionSelectShapeType.SELECT_SHAPE_STD_MAX_AREA, 70.0);
                    minior.Dispose();
                    union.Dispose();
                    fill1.Dispose();
                    connection.Dispose();
                }
                if (flag_category == 2)
                {
                    MvpRegions minior = new MvpRegions();
                    MvpRegions dilation1 = new MvpRegions();
                    MvpRegions dilation2= new MvpRegions();
                    
                    double[] height1 = Enumerable.ToArray(Enumerable.Select(height, v => v * 0.5));
                    double[] width1 = Enumerable.ToArray(Enumerable.Select(width, v => v * 0.5));
                    switch (flag_direct)
                    {
                        case 1:
                            // Disposing the empty placeholders before reassignment releases their
                            // native handles, since the dilation calls return new regions.
                            dilation1.Dispose(); dilation2.Dispose();
                            if (dirx)
                            {
                            minior.MvpGenRectangle2(xres, yres, deg, width1, height1);
                            MvpRegions union= minior.MvpUnion1();
                            // The cast applies before the multiplication: pixh 40.7 truncates to
                            // 40, giving a 200-pixel dilation.
                            dilation1 = union.MvpDilationRectangle1(1, (int)pixh * 5);
                            dilation2 = union.MvpDilationRectangle1((int)pixh * 5, 1);
                            union.Dispose();
                            }                                
                            else
                            {
                            minior.MvpGenRectangle2(xres, yres, deg, height1, width1);
                            MvpRegions union = minior.MvpUnion1();
                            dilation1 = union.MvpDilationRectangle1(1, (int)pixh * 5);
                            dilation2 = union.MvpDilationRectangle1((int)pixh * 5, 1);
                            union.Dispose();
                            }                               
                            break;
                        case 2:
                            dilation1.Dispose(); dilation2.Dispose();
                            if (!dirx)
                            {
                            minior.MvpGenRectangle2(xres, yres, deg, height1, width1);
                            MvpRegions union = minior.MvpUnion1();
                            // With flag_direct 2, the dilation arguments are swapped relative to
                            // case 1, so dilation1 stretches along the other axis.
                            dilation1 = union.MvpDilationRectangle1((int)pixh * 5, 1);
                            dilation2 = union.MvpDilationRectangle1(1, (int)pixh * 5);
                            union.Dispose();
                            }                              
                            else
                            {
                            minior.MvpGenRectangle2(xres, yres, deg, width1, height1);
                            MvpRegions union = minior.MvpUnion1();
                            dilation1 = union.MvpDilationRectangle1((int)pixh * 5, 1);
                            dilation2 = union.MvpDilationRectangle1(1, (int)pixh * 5);
                            union.Dispose();
                            }                               
                            break;
                    }
                    MvpRegions intersection = dilation1.MvpIntersection(dilation2);
                    // Only the first entry of the bounding-box arrays is used, so the crop box
                    // comes from the first region of the intersection.
                    intersection.MvpSmallestRectangle1(out int[] row1, out int[] col1, out int[] row2, out int[] col2);
                    double r1 = row1[0];
                    double c1 = col1[0];
                    double r2 = row2[0];
                    double c2 = col2[0];
                    MvpRegions rectangle1 = new MvpRegions(r1, c1, r2, c2);
                    // Cropping dilation1 to that box and keeping its largest connected part yields
                    // one band of dies along the chosen direction.
                    MvpRegions intersection1 = rectangle1.MvpIntersection(dilation1);
                    MvpRegions connection = intersection1.MvpConnection();
                    rect.Dispose();
                    rect = connection.MvpSelectShapeStd(ERegionSelectShapeType.SELECT_SHAPE_STD_MAX_AREA, 70.0);
                    minior.Dispose();
                    dilation1.Dispose();
                    dilation2.Dispose();
                    intersection.Dispose();
                    rectangle1.Dispose();
                    intersection1.Dispose();
                    connection.Dispose();
                }
                //平行边方式
                select_target_points(rect, xres, yres, deg, out double[] pixX, out double[] pixY, out double[] angle1);
                rect.Dispose();
                
                List<double> selectY = new List<double>();
                List<double> selectX = new List<double>();
                int k = 0;
                int m1= pixX.Length;
                if (m1 < 3)
                {
                    return false;
                }
                    
                // With flag_direct 1, points are ordered by their first coordinate, which the
                // centreRoi call treats as a row. Their spread must reach at least Height/3.5*2,
                // about 57% of the image height; for a 2048-pixel image, that is about 1170
                // pixels.
                if (flag_direct == 1)
                {
                    selectY = pixX.ToList();
                    selectY.Sort();
                    if(selectY[m1 - 1]- selectY[0] < image.Height /3.5* 2)
                    {
                        ErrorLog.Instance.WriteErrorLog("Y方向拉直失败，Y方向个数不满足拉直条件");
                        return false;
                    }
                    for(int i=0;i <= m1-1;i++)
                    {
                        // Each sorted value is mapped back to its original index with IndexOf, so
                        // the paired second coordinate follows the same order.
                        k = pixX.ToList().IndexOf(selectY[i]);
                        if (k == -1)
                        {
                            ErrorLog.Instance.WriteErrorLog("索引错误");
                            return false;
                        }
                        selectX.Add(pixY[k]);
                    }  
                }  

                else
                {
                    // With flag_direct 2, the same procedure runs on the second coordinate,
                    // checked against the image width instead.
                    selectX = pixY.ToList();
                    selectX.Sort();
                    if (selectX[m1 - 1] - selectX[0] < image.Width / 3.5 * 2)
                    {
                        ErrorLog.Instance.WriteErrorLog("X方向拉直失败，X方向个数不满足拉直条件");
                        return false;
                    }
                    for (int i = 0; i <= m1 - 1; i++)
                    {
                        k = pixY.ToList().IndexOf(selectX[i]);
                        if (k == -1)
                        { 
                            ErrorLog.Instance.WriteErrorLog("索引错误");
                            return false;
                        }
                        selectY.Add(pixX[k]);                      
                    }
                }
                
                // 计算角度
                MvpContours pixxfitcontours = new MvpContours();
                // The contour takes the first coordinates as rows and the second as columns, so
                // the fitted endpoints X1/Y1 and X2/Y2 use the same ordering.
                pixxfitcontours.MvpGenContourPolygonXld(selectY.ToArray(), selectX.ToArray());
                pixxfitcontours.MvpFitLineContourXld(EFitLineType.NURBS_INTERPOLATION, -1, 0, 5, 2.0, ref X1, ref Y1, ref X2, ref Y2, ref Nr, ref Nc, ref Dist);
                pixxfitcontours.Dispose();
                // theta is the fitted segment's orientation from CalculateLineOrientation, and the
                // template centre is the midpoint of the fitted segment's two endpoints.
                ComAlgorithm.Instance.CalculateLineOrientation(X1, Y1, X2, Y2, out theta);
                //偏移量计算                
                 cx = (X1 + X2) / 2;
                 cy = (Y1 + Y2) / 2;
                // The score averages every match from the first step, not just the dies used in
                // the fit.
                cur_score = MathNet.Numerics.Statistics.Statistics.Mean(score);
                cur_template = new Template(cx, cy, theta);
                return true;
            }
            catch (Exception ex)
            {
                // Wrapping the exception in ex.ToString() keeps the full original message and
                // stack trace, but every caller sees ApplicationException.
                throw new ApplicationException(ex.ToString());
            }
        }
        //单点拉直传出模板与芯片（图像坐标系） 芯片的起始点，终点与相应角度
        public bool straight_single_die(Camera image, string dirctory, out Template template, out double cur_score, out  Rectangle1 cur_rect1_contour, out double deg)
        {
            // Matches a single die. The template, score and contour come straight from
            // match_image, and the angle is the template's Phi converted to degrees. Any non-zero
            // return code from match_image yields false.
            template = null;
            cur_score = 0.0;
            cur_rect1_contour = null;
            deg = 0.0;
            try
            {

                if (WaferRecips.Instance.match_image(image, dirctory, out template, out cur_score, out cur_rect1_contour, out var irtual_cir_contour, out var Line_seg_contours, out var Rectangle_contours) != 0) return false;
                // 57.29577951308232 is 180/π, converting radians to degrees.
                deg = template.Phi * 57.29577951308232;        
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }

        /// <summary>
        /// Estimates the straightening angle as the mean of all matched die angles after discarding
        /// outliers more than two standard deviations from the mean. At least five angles are
        /// required both before and after filtering.
        /// </summary>
        public bool straight_angle_byalldie(Camera image, string dirctory, out double deg)
        {
            deg = 0.0;
            try
            {
                // A failed match throws and reaches the catch below, so it surfaces as the generic
                // straightening exception, not as false.
                if (!WaferRecips.Instance.match_multi_0bject(image, dirctory, out double[] x, out double[] y, out double[] angle, out double[] score))
                {
                    throw new ApplicationException("【模板识别失败！】");
                }

                if (angle.Count() < 5)
                {
                    ErrorLog.Instance.WriteErrorLog("视野内芯片过少，小于20颗");
                    return false;
                }
                double mean = angle.Average();
                // 计算标准差
                double stdDev = Math.Sqrt(angle.Sum(d => Math.Pow(d - mean, 2)) / angle.Length);

                // 设置阈值（例如，几倍的标准差）
                double threshold = stdDev * 2;

                // 过滤掉异常值
                IEnumerable<double> filteredAngles = angle.Where(d => Math.Abs(d - mean) <= threshold);
                // filteredAngles is a deferred query, so Count and Average each re-run the filter
                // over the same array.
                if (filteredAngles.Count() < 5)
                {
                    ErrorLog.Instance.WriteErrorLog("视野内角度正常芯片过少，芯片均匀分布小于20颗");
                    return false;
                }
                deg = filteredAngles.Average() * 57.29577951308232;
                
                return true;
            }
            catch ( Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("晶粒角度拉直失败"+ex.ToString());
                throw new ApplicationException("晶粒角度拉直失败");
            }
        }
        //重点：XY坐标系
        public bool SortPoints(List<SemiconductorVisionAlgorithm.SemiParams.Point> AllPoints, out List<SemiconductorVisionAlgorithm.SemiParams.Point> ResPoint)
        {
            // Plans a visiting order for the points through RoutePlan. Before planning, it tries
            // to write the input points to a timestamped text file, and that logging step cannot
            // block planning. ResPoint is set to an empty list before anything can throw.
            ResPoint = new List<SemiconductorVisionAlgorithm.SemiParams.Point>();
            try
            {        
                // 点位记录写不成（如无 D 盘）不影响路径规划
                try
                {
                    // 指定文件夹路径  
                    string algorithmFolder = "D:\\algorithm";
                    // 检查文件夹是否存在如果不存在则创建  
                    if (!Directory.Exists(algorithmFolder))
                    {
                        Directory.CreateDirectory(algorithmFolder);
                    }
          
                    // 指定文件名和路径  
                    string filePath = Path.Combine(algorithmFolder, DateTime.Now.ToString("yyyyMMddHHmmssfff")+".txt");

                    // 创建一个StreamWriter对象并将其与文本文件关联  
                    using (StreamWriter writer = new StreamWriter(filePath))
                    {
                        // 循环写入所有点
                        foreach (var p in AllPoints)
                        {
                            writer.WriteLine(p.X.ToString()+"\t" + p.Y.ToString());
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure to write the point log is only logged, so planning still runs.
                    ErrorLog.Instance.WriteErrorLog("路径规划点位记录失败" + ex.ToString());
                }
                RoutePlan routePlan = new RoutePlan();
                
                routePlan.DoRoutePlan(AllPoints, out ResPoint);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("路径规划失败"+ex.ToString());
                // Any planning error is logged and reported as false instead of propagating.
                return false;
            }
        }
        /// <summary>
        /// Fits y = slope·x + intercept by ordinary least squares through MathNet's
        /// SimpleRegression. For each point, it returns the perpendicular distance to that line,
        /// positive when the point lies above the line and negative otherwise.
        /// </summary>
        public void FitLine(double[] x, double[] y, out double[] distances,out double Slope,out double Intercept)
        {
          
            try
            {

                // 拟合直线
                var (intercept, slope) = SimpleRegression.Fit(x, y);
                Slope = slope;
                Intercept = intercept;

                // 计算拟合直线的起点和终点坐标
                double startX = x.Min();
                double endX = x.Max();
                double[] linePoint1 = { startX, slope * startX + intercept };
                double[] linePoint2 = { endX, slope * endX + intercept };
                // 计算每个点到直线的距离，并用点在直线的左侧和右侧来区分正负
                distances = x.Select((xi, i) =>
                {
                    double yi = y[i];
                    // The signed distance formula is |a·x − y + b| / √(a²+1). Example: for slope 0
                    // and intercept 1, point (2,3) gives −2 here, and since 3 > 1, the returned
                    // distance is +2.
                    double distanceE = (slope * xi - yi + intercept) / Math.Sqrt(slope * slope + 1);
                    return yi > slope * xi + intercept ? Math.Abs(distanceE) : -Math.Abs(distanceE);
                }).ToArray();
            }
            catch(Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("拟合直线计算失败"+ex.ToString());
                // Empty arrays, or fewer points than the regression needs, end up here. The
                // original exception is logged, and a plain Exception with a fixed message is
                // thrown.
                throw new Exception("拟合直线计算失败");
            }
        }
        /// <summary>
        /// Measures perpendicularity. It fits a line to the first point set, builds the line
        /// perpendicular to it through the set's first point, and returns the signed distance of
        /// every point in the second set from that perpendicular. y2 must have at least as many
        /// entries as x2.
        /// </summary>
        public void CalStaight(double[] x1,double[] y1,double[] x2,double[] y2,out double[] distances)
        {
            try
            {
                double[] distancesLine1;
                FitLine(x1, y1, out distancesLine1,out double Slope1, out double Intercept1);
                // The perpendicular slope is the negative reciprocal. Example: fitted slope 1
                // through (0,0) gives slope −1 and intercept 0. Point (1,0) then measures −0.707,
                // and since 0 > −1, the returned value is +0.707.
                double slope = -1/ Slope1;
                double intercept = y1[0] - slope * x1[0];
                distances = x2.Select((xi, i) =>
                {
                    double yi = y2[i];
                    double distanceE = (slope * xi - yi + intercept) / Math.Sqrt(slope * slope + 1);
                    return yi > slope * xi + intercept ? Math.Abs(distanceE) : -Math.Abs(distanceE);
                }).ToArray();
            }
            catch(Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("垂直度投影计算失败" + ex.ToString());
                throw new Exception("垂直度投影计算失败");
            }
        }
        /// <summary>
        /// Expresses parallelism as each value's offset from the first: [5, 7, 4] becomes [0, 2,
        /// −1].
        /// </summary>
        public void CalParallel(double[] Y21,out double[] distance)
        {
            try
            {
                // Null or single-element input returns an empty array with a log entry instead of
                // throwing, so callers must check the length.
                if (Y21 == null || Y21.Length <= 1)
                {
                    distance = new double[0];
                    ErrorLog.Instance.WriteErrorLog("非法的数组输入，平行度计算失败");
                    return;
                }

                distance = new double[Y21.Length];
                for (int i = 0; i < Y21.Length; i++)
                {
                    distance[i] = Y21[i]-Y21[0];
                }
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("平行度计算失败" + ex.ToString());
                throw new Exception("平行度计算失败");
            }
        }
        // 函数用于从两个点生成向量  
        private static Vector<double> CreateVectorFromPoints(Point start, Point end)
        {
            // 结束点 - 起始点  
            return Vector<double>.Build.DenseOfArray(new[] { end.X - start.X, end.Y - start.Y });
        }
        /// <summary>
        /// Returns the unsigned angle between two segments, each given by start and end points, in
        /// degrees from 0 to 180. Example: direction vectors (1,0) and (1,1) give a cosine of 1/√2,
        /// which is 45°.
        /// </summary>
        public static double CalculateAngle(Point startPoint1, Point endPoint1, Point startPoint2, Point endPoint2)
        {
            // 创建两个向量  
            Vector<double> vector1 = CreateVectorFromPoints(startPoint1, endPoint1);
            Vector<double> vector2 = CreateVectorFromPoints(startPoint2, endPoint2);

            // 计算点积  
            double dotProduct = vector1.DotProduct(vector2);

            // 计算夹角的余弦值  
            double cosTheta = dotProduct / (vector1.L2Norm() * vector2.L2Norm());
            // 从余弦值计算夹角（以弧度为单位）  
            double theta = Math.Acos(Math.Max(-1.0, Math.Min(1.0, cosTheta)));
            // 将弧度转换为角度  
            return theta * (180.0 / Math.PI);
        }

        /// <summary>
        /// Converts a ruler (stage) position into a pixel position in the current field of view.
        /// The point is rotated about the FOV centre by the negative calibration angle, and its
        /// offset is scaled by Xdet/Ydet around the image centre. Points outside the image throw,
        /// and the catch rethrows, so the method never returns false.
        /// </summary>
        public bool calPixPos(string camera_id, Point fovCentRuler, Point curPointRulerl,out Point dstPix)
        {          
            dstPix = null;
            try
            {

                SensorPix calib_object = (CalibManager.Get_Calib_Object(camera_id, (int)ECalibType.eSensorPixel) as SensorPix);
                double deg = calib_object.Deg;

                Point rotatedRuler = new Point();
                ComAlgorithm.Instance.CalculateCentreRotation(curPointRulerl, fovCentRuler, -deg, ref rotatedRuler);
                Point offsetRuler = rotatedRuler - fovCentRuler;
                // The FOV centre pixel is (Height/2, Width/2), so X here is a row coordinate and Y
                // a column coordinate.
                Point fovCentPix = new Point((double)(calib_object.Height / 2), (double)(calib_object.Width / 2));
                // X-y光学转换为x-y坐标系
                double algX = offsetRuler.X / calib_object.Xdet;
                double algY = offsetRuler.Y / calib_object.Ydet;
                // The axes swap here: the ruler Y offset moves the row and the ruler X offset
                // moves the column. Example: centre (1000, 1500), offset (0.1, 0.2), Xdet 0.001
                // and Ydet 0.002 give algX 100 and algY 100, so the pixel is (1100, 1600).
                dstPix =new Point(fovCentPix.X + algY, fovCentPix.Y + algX);
                if (dstPix.X < 0 || dstPix.Y < 0 || dstPix.X > calib_object.Height || dstPix.Y > calib_object.Width)
                {
                    throw new Exception("像素超出边界范围");
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算目标点像素位置失败" + ex.ToString());
                throw new Exception("计算目标点像素位置失败");
            }
        }
       
        /// <summary>
        /// Computes the product (lower substrate) affine transform from matched point pairs. It
        /// stores the result in _semi_calib, which get_product_real later reads through
        /// LowSemi2Block. A false result from calculate_affine passes through, while any exception
        /// becomes a fixed-message ApplicationException.
        /// </summary>
        public bool cal_product_affine(List<Point> scr_Pts, List<Point> dst_Pts)
        {
            try
            {
                if (!_semi_calib.calculate_affine(scr_Pts, dst_Pts))
                     return false;
                return true;
            }
            catch (Exception)
            {
                throw new ApplicationException("【下基板仿射矩阵计算失败！】");
            }
        }

        /// <summary>
        /// Maps a product-coordinate point to machine coordinates using _semi_calib.LowSemi2Block.
        /// That matrix must already have been computed by cal_product_affine.
        /// </summary>
        public bool get_product_real(Point product, out Point real)
        {
            real = new Point(0.0,0.0);
            try
            {
                //仿射变换获取机台坐标
                SemiconductorVisionAlgorithm.SemiComAlgorithm.ComAlgorithm.Instance.AffinePt(product,  _semi_calib.LowSemi2Block, ref real, true);
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }

        /// <summary>
        /// Same pattern as cal_product_affine, but it stores the needle-head affine transform in
        /// _vision_calib.
        /// </summary>
        public bool cal_needle_affine(List<Point> scr_Pts, List<Point> dst_Pts)
        {
            try
            {
                if (!_vision_calib.calculate_affine(scr_Pts, dst_Pts))
                    return false;
                return true;
            }
            catch (Exception)
            {
                throw new ApplicationException("【刺晶头仿射矩阵计算失败！】");
            }
        }

        /// <summary>
        /// Saves a camera frame to file_name. A null image returns false. The temporary image is
        /// disposed on success, and on failure before the exception is rethrown.
        /// </summary>
        public bool WriteImage(Camera image, string file_name)
        {
            MvpImage m_image = null;
            try
            {
                if (image == null) return false;
                m_image = image.ToMvpImage1();
                m_image.MvpWriteImage(file_name);
                m_image.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                m_image?.Dispose();
                throw new ApplicationException(ex.ToString());
            }
        }

        /// <summary>
        /// Returns the orientation of the line through pt1 and pt2 in degrees. deg stays −1 only if
        /// CalculateLineOrientation throws, and that exception is rethrown.
        /// </summary>
        public bool calculate_line_angle(Point pt1, Point pt2, out double deg)
        {
            deg = -1;
            try
            {

                SemiconductorVisionAlgorithm.SemiComAlgorithm.ComAlgorithm.Instance.CalculateLineOrientation(pt1.X, pt1.Y, pt2.X, pt2.Y, out double theta);
                deg = theta * 57.29577951308232;
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }
        /// <summary>
        /// 计算半导体产品坐标系(第二基板)到成型机坐标系(第三基板)之间的仿射矩阵
        /// </summary>
        /// <param name="semi_block_affine"> 下晶粒基板坐标系转化为成型机坐标系 </param>
        /// <param name="block_semi_affine"> 成型机坐标系转化为下晶粒基板坐标系 </param>
        public bool hom_mat_invert(double[] semi_block_affine, out double[] block_semi_affine)
        {
            // The six affine coefficients become a 3×3 homogeneous matrix once the bottom row [0,
            // 0, 1] is appended, which allows a general matrix inversion. The first six entries of
            // the inverse are returned. Example: translation [1, 0, 5, 0, 1, 3] inverts to [1, 0,
            // −5, 0, 1, −3]. A null input makes Concat throw, and the catch rethrows it as an
            // ApplicationException.
            block_semi_affine = null;
            try
            {
                MvpHomMat semi_block_affine_homat = new MvpHomMat();
                semi_block_affine_homat.mat = semi_block_affine.Concat(new double[] { 0, 0, 1 }).ToArray();//仿射矩阵
               
                //求逆矩阵 获得成型机到半导体产品坐标系的映射
                MvpHomMat2dTool gHomMat2dController = new MvpHomMat2dTool();
                MvpHomMat block_semi_affine_homat = new MvpHomMat();
                block_semi_affine_homat = semi_block_affine_homat.MvpHomMat2dInvert();//求仿射矩阵逆矩阵
                block_semi_affine = block_semi_affine_homat.mat.Take(6).ToArray();
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException(ex.ToString());
            }
        }
    }
}
