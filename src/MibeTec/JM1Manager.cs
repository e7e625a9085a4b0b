/*
 * Finds dies in a camera image by multi-object template matching, then drops matches whose score
 * is too low or whose mean gray level is too far from that of the best match. Each kept die is
 * sorted into one of two groups. Dies whose pixel centre lies inside a central rectangle are
 * "unique". Dies in the border band are "overlap", unless they sit closer to an image edge than
 * one die size, in which case they are dropped. Positions are converted from pixels to ruler
 * coordinates through _vision_calib. The remaining methods match measured dies to map pads to get
 * offsets, check one pad against die positions, and store, read, clear or write the recheck data
 * held by _vision_recheck and _gen_crood_map. get_diepad_pos feeds the pixel positions from
 * get_target_pos_nodisp into dect_pad_pos.
 */
using GALVAVO;
using GALVAVO.JM1Params;
using GALVAVO.Recheck;
using GALVAVO.VisionModule;
using MvkDotNet;
using MvkDotNet.Common.Params;
using MvkDotNet.Region.Params;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiconductorVisionAlgorithm.SemiWaferRecip;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MibeTec
{
    public partial class JM1Manager
    {
        #region functional method

        /// <summary>
        /// Returns the points whose perpendicular distance to the infinite line through p1 and p2
        /// is at most maxDistance/2.5. For example, with p1 (0,0), p2 (10,0), maxDistance 10 and
        /// point (5,3), the distance is 3 and the limit is 4, so the point is kept. If p1 equals
        /// p2, then A, B and C are all zero and the distance is 0/0 = NaN. The comparison is then
        /// false for every point, so an empty list comes back.
        /// </summary>
        public List<Point> FindPointsNearLine(Point p1, Point p2, List<Point> points, double maxDistance)
        {
            List<Point> nearbyPoints = new List<Point>();

            // 线段方程参数
            double A = p2.Y - p1.Y;
            // A, B and C are the coefficients of the line in the form A*x + B*y + C = 0. This lets
            // the distance below be taken as |A*x + B*y + C| / sqrt(A*A + B*B).
            double B = p1.X - p2.X;
            double C = p2.X * p1.Y - p1.X * p2.Y;

            // 遍历所有点
            foreach (var point in points)
            {
                // 点到线段的距离
                double distance = Math.Abs(A * point.X + B * point.Y + C) / Math.Sqrt(A * A + B * B);

                // 如果距离小于最大距离，将点加入结果列表
                if (distance <= maxDistance/2.5)
                {
                    nearbyPoints.Add(point);
                }
            }

            return nearbyPoints;
        }

        /// <summary>
        /// This overload also returns pixel rows, columns and angles for every die it keeps,
        /// whether unique or overlap. Those pixel values are what get_diepad_pos passes on to pad
        /// detection. The ruler-coordinate outputs have the same meaning as in the six-output
        /// overload.
        /// </summary>
        public bool get_target_pos_nodisp(Camera image, string file_dirctory, string serial_number, Point cur_ruler,
           double overlapX, double overlapY, double die_width, double die_height, double Scorethre,
         out double[] unique_rows, out double[] unique_cols, out double[] unique_angles,
         out double[] overlap_rows, out double[] overlap_cols, out double[] overlap_angles,
          out double[] pix_rows, out double[] pix_cols, out double[] pix_angles)
        {
            // The outputs stay null when matching fails and false is returned. On success every
            // output is an array, possibly empty.
            unique_rows = null;
            unique_cols = null;
            unique_angles = null;
            overlap_rows = null;
            overlap_cols = null;
            overlap_angles = null;
            pix_rows = null; pix_cols = null; pix_angles = null;

            MvpImage amap = null;
            MvpRegions rect1 = null;
            try
            {
                double sx, sy;
                // sx and sy are the die size in pixels: die size divided by the absolute per-pixel
                // size. For example, die_width 2.0 with Xdet 0.005 gives sx = 400. If the
                // calibration object is not a SensorPix, the as-cast yields null, the next line
                // throws, and the catch turns that into an ApplicationException.
                SensorPix pix = CalibManager.Get_Calib_Object(serial_number, 0) as SensorPix;
                sx = die_width / Math.Abs(pix.Xdet);  //毫米单位 完整单位
                sy = die_height / Math.Abs(pix.Ydet);

                double[] rows, cols, angles, score;
                // A false result from the matcher ends the method at once. No image or region has
                // been created yet at this point.
                if (!WaferRecips.Instance.match_multi_0bject(image, file_dirctory, out rows, out cols, out angles, out score))
                {
                    return false;
                }

                amap = image.ToMvpImage1();
                double Grayvalthre = 60;
                // The best match is the reference for the gray check. Max throws on an empty score
                // array, and that exception is wrapped by the catch below.
                var maxscore = score.Max();
                var maxscoreidx = Array.IndexOf(score, maxscore);

                double sgray;
                // sgray is the value cal_die_mean gives for a die-sized area at the best match.
                // Every other match is compared against it.
                cal_die_mean(amap, sx, sy, rows[maxscoreidx], cols[maxscoreidx], angles[maxscoreidx], out sgray);
                List<double> rows_list = new List<double>();
                List<double> cols_list = new List<double>();
                List<double> angle_list = new List<double>();

                for (int ii = 0; ii < score.Length; ii++)
                {
                    double lgray;
                    cal_die_mean(amap, sx, sy, rows[ii], cols[ii], angles[ii], out lgray);

                    // A match is kept only if its score is above Scorethre and its gray value is
                    // within 60 of the reference. For example, with sgray 120, an lgray of 170
                    // (difference 50) is kept, while 185 (difference 65) is rejected and logged.
                    // The best match always passes the gray test because its difference is 0.
                    if (score[ii] > Scorethre && Math.Abs(lgray - sgray) < Grayvalthre)
                    {
                        rows_list.Add(rows[ii]);
                        cols_list.Add(cols[ii]);
                        angle_list.Add(angles[ii]);
                    }
                    else
                    {
                        ErrorLog.Instance.WriteErrorLog("get_target_pos：灰度阈值剔除了一个匹配到异常die！");
                    }
                }


                // If even the best score is below 0.8, every match is discarded. The method still
                // returns true, but with all output arrays empty.
                if (maxscore < 0.8)
                {
                    rows = new double[0];
                    cols = new double[0];
                    angles = new double[0];
                    ErrorLog.Instance.WriteErrorLog("模板异常，最高匹配分数小于0.8！");
                }
                else
                {
                    rows = rows_list.ToArray();
                    cols = cols_list.ToArray();
                    angles = angle_list.ToArray();
                }

                int die_num = rows.Length;
                List<double> unique_rows_list = new List<double>();
                List<double> unique_cols_list = new List<double>();
                List<double> unique_angles_list = new List<double>();
                List<double> overlap_rows_list = new List<double>();
                List<double> overlap_cols_list = new List<double>();
                List<double> overlap_angles_list = new List<double>();

                List<double> pix_rows_list = new List<double>();
                List<double> pix_cols_list = new List<double>();
                List<double> pix_angles_list = new List<double>();

                double width = image.Width;
                double height = image.Height;
                // The overlap fractions are doubled and capped at 0.49, so the central rectangle
                // never collapses to zero or negative size. For example, overlapX 0.1 on a
                // 2000-pixel-wide image gives noverx 0.2 and columns 400 to 1600. overlapX 0.3
                // would give 0.6, which is capped to 0.49, leaving columns 980 to 1020.
                double Doubleorver = 2.0;
                double noverx = overlapX * Doubleorver;
                double noverlap = overlapY * Doubleorver;
                if (noverx >= 0.5)
                {
                    noverx = 0.49;
                }
                if (noverlap >= 0.5)
                {
                    noverlap = 0.49;
                }
                double rect1Row1 = image.Height * noverlap;
                double rect1Column1 = image.Width * noverx;
                double rect1Row2 = image.Height * (1 - noverlap);
                double rect1Column2 = image.Width * (1 - noverx);

                rect1 = new MvpRegions(rect1Row1, rect1Column1, rect1Row2, rect1Column2);
                for (int ii = 0; ii < die_num; ii++)
                {
                    // Row and column are truncated to integers for the region test. A return value
                    // of 1 is treated as inside the central rectangle.
                    int retIn = rect1.MvpTestRegionPoint((int)rows[ii], (int)cols[ii]);
                    Point ruler_pos;
                    // The pixel point is built as (row, col), and the ruler point returned is then
                    // split with Y going to the row lists and X to the column lists. Every die is
                    // converted here, including ones that are later skipped at the edge.
                    _vision_calib.get_real_by_pixel(serial_number, serial_number, cur_ruler, new Point(rows[ii], cols[ii]), out ruler_pos);
                    if (retIn == 1)
                    {
                        unique_rows_list.Add(ruler_pos.Y);
                        unique_cols_list.Add(ruler_pos.X);
                        unique_angles_list.Add(angles[ii]);


                        // The pixel lists receive both unique and overlap dies in loop order.
                        // Their length is therefore the unique count plus the overlap count, not
                        // the match count.
                        pix_rows_list.Add(rows[ii]);
                        pix_cols_list.Add(cols[ii]);
                        pix_angles_list.Add(angles[ii]);
                    }
                    else
                    {
                        // The edge margin is the larger of the two die sizes in pixels. For
                        // example, with sx 400 and sy 300 the margin is 400, so a border-band die
                        // centred at row 350 is dropped, since part of it would fall outside the
                        // image.
                        double over_threshold = sx - sy > 0 ? sx : sy;
                        if (rows[ii] < over_threshold || height - rows[ii] < over_threshold || cols[ii] < over_threshold || width - cols[ii] < over_threshold)
                        {
                            continue;
                        }
                        else
                        {
                            overlap_rows_list.Add(ruler_pos.Y);
                            overlap_cols_list.Add(ruler_pos.X);
                            overlap_angles_list.Add(angles[ii]);

                            pix_rows_list.Add(rows[ii]);
                            pix_cols_list.Add(cols[ii]);
                            pix_angles_list.Add(angles[ii]);
                        }
                    }
                }
                unique_rows = unique_rows_list.ToArray();
                unique_cols = unique_cols_list.ToArray();
                unique_angles = unique_angles_list.ToArray();
                overlap_rows = overlap_rows_list.ToArray();
                overlap_cols = overlap_cols_list.ToArray();
                overlap_angles = overlap_angles_list.ToArray();

                pix_rows = pix_rows_list.ToArray();
                pix_cols = pix_cols_list.ToArray();
                pix_angles = pix_angles_list.ToArray();
                // The image and region are released on the success path here and on the failure
                // path in the catch. Null checks are needed there because either may not exist yet
                // when an exception occurs.
                amap.Dispose();
                rect1.Dispose();

                return true;
            }
            catch (Exception e)
            {
                amap?.Dispose();
                rect1?.Dispose();
                // Every failure reaches the caller as an ApplicationException whose message holds
                // the full text of the original exception.
                throw new ApplicationException(e.ToString());
            }
        }
        /// <summary>
        /// Same pipeline as the overload above: score and gray filtering, the 0.8 best-score check,
        /// and the central-rectangle and edge-margin split. It returns only ruler coordinates and
        /// angles, without the pixel lists.
        /// </summary>
        public bool get_target_pos_nodisp(Camera image, string file_dirctory, string serial_number, Point cur_ruler,
           double overlapX, double overlapY, double die_width, double die_height, double Scorethre,
       out double[] unique_rows, out double[] unique_cols, out double[] unique_angles,
       out double[] overlap_rows, out double[] overlap_cols, out double[] overlap_angles)
        {
            unique_rows = null;
            unique_cols = null;
            unique_angles = null;
            overlap_rows = null;
            overlap_cols = null;
            overlap_angles = null;
            MvpImage amap = null;
            MvpRegions rect1 = null;
            try
            {
                double sx, sy;
                SensorPix pix = CalibManager.Get_Calib_Object(serial_number, 0) as SensorPix;
                sx = die_width / Math.Abs(pix.Xdet);  //毫米单位 完整单位
                sy = die_height / Math.Abs(pix.Ydet);

                double[] rows, cols, angles, score;
                if (!WaferRecips.Instance.match_multi_0bject(image, file_dirctory, out rows, out cols, out angles, out score))
                {
                    return false;
                }

                amap = image.ToMvpImage1();
                double Grayvalthre = 60;
                var maxscore = score.Max();
                var maxscoreidx = Array.IndexOf(score, maxscore);

                double sgray;
                cal_die_mean(amap, sx, sy, rows[maxscoreidx], cols[maxscoreidx], angles[maxscoreidx], out sgray);
                List<double> rows_list = new List<double>();
                List<double> cols_list = new List<double>();
                List<double> angle_list = new List<double>();

                for (int id = 0; id < score.Length; id++)
                {
                    double lgray;
                    cal_die_mean(amap, sx, sy, rows[id], cols[id], angles[id], out lgray);

                    if (score[id] > Scorethre && Math.Abs(lgray - sgray) < Grayvalthre)
                    {
                        rows_list.Add(rows[id]);
                        cols_list.Add(cols[id]);
                        angle_list.Add(angles[id]);
                    }
                    else
                    {
                        ErrorLog.Instance.WriteErrorLog("get_target_pos：灰度阈值剔除了一个匹配到异常die！");
                    }
                }


                if (maxscore < 0.8)
                {
                    rows = new double[0];
                    cols = new double[0];
                    angles = new double[0];
                    ErrorLog.Instance.WriteErrorLog("模板异常，最高匹配分数小于0.8！");
                }
                else
                {
                    rows = rows_list.ToArray();
                    cols = cols_list.ToArray();
                    angles = angle_list.ToArray();
                }

                int die_num = rows.Length;
                List<double> unique_rows_list = new List<double>();
                List<double> unique_cols_list = new List<double>();
                List<double> unique_angles_list = new List<double>();
                List<double> overlap_rows_list = new List<double>();
                List<double> overlap_cols_list = new List<double>();
                List<double> overlap_angles_list = new List<double>();

                double width = image.Width;
                double height = image.Height;
                double Doubleorver = 2.0;
                double noverx = overlapX * Doubleorver;
                double noverlap = overlapY * Doubleorver;
                if (noverx >= 0.5)
                {
                    noverx = 0.49;
                }
                if (noverlap >= 0.5)
                {
                    noverlap = 0.49;
                }
                double rect1Row1 = image.Height * noverlap;
                double rect1Column1 = image.Width * noverx;
                double rect1Row2 = image.Height * (1 - noverlap);
                double rect1Column2 = image.Width * (1 - noverx);

                rect1 = new MvpRegions(rect1Row1, rect1Column1, rect1Row2, rect1Column2);
                for (int i = 0; i < die_num; i++)
                {
                    int retIn = rect1.MvpTestRegionPoint((int)rows[i], (int)cols[i]);
                    Point ruler_pos;
                    _vision_calib.get_real_by_pixel(serial_number, serial_number, cur_ruler, new Point(rows[i], cols[i]), out ruler_pos);
                    if (retIn == 1)
                    {
                        unique_rows_list.Add(ruler_pos.Y);
                        unique_cols_list.Add(ruler_pos.X);
                        unique_angles_list.Add(angles[i]);
                    }
                    else
                    {
                        double over_threshold = sx - sy > 0 ? sx : sy;
                        if (rows[i] < over_threshold || height - rows[i] < over_threshold || cols[i] < over_threshold || width - cols[i] < over_threshold)
                        {
                            continue;
                        }
                        else
                        {
                            overlap_rows_list.Add(ruler_pos.Y);
                            overlap_cols_list.Add(ruler_pos.X);
                            overlap_angles_list.Add(angles[i]);
                        }
                    }
                }
                unique_rows = unique_rows_list.ToArray();
                unique_cols = unique_cols_list.ToArray();
                unique_angles = unique_angles_list.ToArray();
                overlap_rows = overlap_rows_list.ToArray();
                overlap_cols = overlap_cols_list.ToArray();
                overlap_angles = overlap_angles_list.ToArray();
                amap.Dispose();
                rect1.Dispose();

                return true;
            }
            catch (Exception e)
            {
                amap?.Dispose();
                rect1?.Dispose();
                throw new ApplicationException(e.ToString());
            }
        }

        /// <summary>
        /// Same pipeline as get_target_pos_nodisp, but the matcher also returns one contour per
        /// match. The contours of matches that pass the score and gray filter are collected in
        /// cur_rect1_contours. That list is not split by the rectangle test, so it can hold more
        /// entries than unique plus overlap, for example when edge dies are skipped.
        /// </summary>
        public bool get_target_pos(Camera image, string file_dirctory, string serial_number, Point cur_ruler,
            double overlapX, double overlapY, double die_width, double die_height, double Scorethre,
          out double[] unique_rows, out double[] unique_cols, out double[] unique_angles,
          out double[] overlap_rows, out double[] overlap_cols, out double[] overlap_angles, out List<Rectangle1> cur_rect1_contours)
        {
            unique_rows = null;
            unique_cols = null;
            unique_angles = null;
            overlap_rows = null;
            overlap_cols = null;
            overlap_angles = null;
            cur_rect1_contours = new List<Rectangle1>();
            MvpImage amap = null;
            MvpRegions rect1 = null;
            try
            {
                double sx, sy;
                SensorPix pix = CalibManager.Get_Calib_Object(serial_number, 0) as SensorPix;
                sx = die_width / Math.Abs(pix.Xdet);  //毫米单位 完整单位
                sy = die_height / Math.Abs(pix.Ydet);

                double[] rows, cols, angles, score;
                List<Rectangle1> contours;
                if (!WaferRecips.Instance.match_multi_0bject(image, file_dirctory, out rows, out cols, out angles, out score, out contours))
                {
                    return false;
                }

                amap = image.ToMvpImage1();
                double Grayvalthre = 60;
                var maxscore = score.Max();
                var maxscoreidx = Array.IndexOf(score, maxscore);

                double sgray;
                cal_die_mean(amap, sx, sy, rows[maxscoreidx], cols[maxscoreidx], angles[maxscoreidx], out sgray);
                List<double> rows_list = new List<double>();
                List<double> cols_list = new List<double>();
                List<double> angle_list = new List<double>();

                for (int ii = 0; ii < score.Length; ii++)
                {
                    double lgray;
                    cal_die_mean(amap, sx, sy, rows[ii], cols[ii], angles[ii], out lgray);

                    if (score[ii] > Scorethre && Math.Abs(lgray - sgray) < Grayvalthre)
                    {
                        rows_list.Add(rows[ii]);
                        cols_list.Add(cols[ii]);
                        angle_list.Add(angles[ii]);
                        // contours is indexed in step with score, rows and cols, so each kept
                        // contour belongs to the match kept on the same pass.
                        cur_rect1_contours.Add(contours[ii]);
                    }
                    else
                    {
                        ErrorLog.Instance.WriteErrorLog("get_target_pos：灰度阈值剔除了一个匹配到异常die！");
                    }
                }


                if (maxscore < 0.8)
                {
                    rows = new double[0];
                    cols = new double[0];
                    angles = new double[0];
                    // The contour list is emptied together with the position arrays, so a low best
                    // score yields no contours either.
                    cur_rect1_contours = new List<Rectangle1>();
                    ErrorLog.Instance.WriteErrorLog("模板异常，最高匹配分数小于0.8！");
                }
                else
                {
                    rows = rows_list.ToArray();
                    cols = cols_list.ToArray();
                    angles = angle_list.ToArray();
                }

                int die_num = rows.Length;
                List<double> unique_rows_list = new List<double>();
                List<double> unique_cols_list = new List<double>();
                List<double> unique_angles_list = new List<double>();
                List<double> overlap_rows_list = new List<double>();
                List<double> overlap_cols_list = new List<double>();
                List<double> overlap_angles_list = new List<double>();

                double width = image.Width;
                double height = image.Height;
                double Doubleorver = 2.0;
                double noverx = overlapX * Doubleorver;
                double noverlap = overlapY * Doubleorver;
                if(noverx>=0.5)
                {
                    noverx = 0.49;
                }
                if(noverlap>=0.5)
                {
                    noverlap = 0.49;
                }
                double rect1Row1 = image.Height * noverlap;
                double rect1Column1 = image.Width * noverx;
                double rect1Row2 = image.Height * (1 - noverlap);
                double rect1Column2 = image.Width * ( 1 - noverx);
               
                rect1 = new MvpRegions(rect1Row1, rect1Column1, rect1Row2, rect1Column2);
                for (int ii = 0; ii < die_num; ii++)
                {
                    int retIn = rect1.MvpTestRegionPoint((int)rows[ii], (int)cols[ii]);
                    Point ruler_pos;
                    _vision_calib.get_real_by_pixel(serial_number, serial_number, cur_ruler, new Point(rows[ii], cols[ii]), out ruler_pos);
                    if (retIn == 1)
                    {
                        unique_rows_list.Add(ruler_pos.Y);
                        unique_cols_list.Add(ruler_pos.X);
                        unique_angles_list.Add(angles[ii]);
                    }
                    else
                    {
                        double over_threshold =  sx-sy > 0 ? sx:sy;
                        if (rows[ii] < over_threshold || height - rows[ii] < over_threshold || cols[ii] < over_threshold || width - cols[ii] < over_threshold)
                        {
                            continue;
                        }
                        else {
                            overlap_rows_list.Add(ruler_pos.Y);
                            overlap_cols_list.Add(ruler_pos.X);
                            overlap_angles_list.Add(angles[ii]);
                        }
                    }
                }
                unique_rows = unique_rows_list.ToArray();
                unique_cols = unique_cols_list.ToArray();
                unique_angles = unique_angles_list.ToArray();
                overlap_rows = overlap_rows_list.ToArray();
                overlap_cols = overlap_cols_list.ToArray();
                overlap_angles = overlap_angles_list.ToArray();
                amap.Dispose();
                rect1.Dispose();

                return true;
            }
            catch (Exception e)
            {
                amap?.Dispose();
                rect1?.Dispose();
                throw new ApplicationException(e.ToString());
            }
        }

        /// <summary>
        /// Unlike get_target_pos, this version applies no score, gray or 0.8 checks. Every match
        /// goes straight into the rectangle and edge split, and the matcher's contours are returned
        /// unchanged in cur_rect1_contours.
        /// </summary>
        public bool get_target_pos_old(Camera image, string file_dirctory, string serial_number, Point cur_ruler,
           double overlapX, double overlapY, double die_width, double die_height,
          out double[] unique_rows, out double[] unique_cols, out double[] unique_angles,
          out double[] overlap_rows, out double[] overlap_cols, out double[] overlap_angles, out List<Rectangle1> cur_rect1_contours)
        {
            unique_rows = null;
            unique_cols = null;
            unique_angles = null;
            overlap_rows = null;
            overlap_cols = null;
            overlap_angles = null;
            cur_rect1_contours = new List<Rectangle1>();
            MvpRegions rect1 = null;
            try
            {
                double sx, sy;
                SensorPix pix = CalibManager.Get_Calib_Object(serial_number, 0) as SensorPix;
                sx = die_width / Math.Abs(pix.Xdet);  //毫米单位 完整单位
                sy = die_height / Math.Abs(pix.Ydet);

                double[] rows, cols, angles, score;
                List<Rectangle1> contours;
                if (!WaferRecips.Instance.match_multi_0bject(image, file_dirctory, out rows, out cols, out angles, out score, out cur_rect1_contours))
                {
                    return false;
                }
                int die_num = rows.Length;
                List<double> unique_rows_list = new List<double>();
                List<double> unique_cols_list = new List<double>();
                List<double> unique_angles_list = new List<double>();
                List<double> overlap_rows_list = new List<double>();
                List<double> overlap_cols_list = new List<double>();
                List<double> overlap_angles_list = new List<double>();

                double width = image.Width;
                double height = image.Height;
                double Doubleorver = 2.0;
                double noverx = overlapX * Doubleorver;
                double noverlap = overlapY * Doubleorver;
                if (noverx >= 0.5)
                {
                    noverx = 0.49;
                }
                if (noverlap >= 0.5)
                {
                    noverlap = 0.49;
                }
                double rect1Row1 = image.Height * noverlap;
                double rect1Column1 = image.Width * noverx;
                double rect1Row2 = image.Height * (1 - noverlap);
                double rect1Column2 = image.Width * (1 - noverx);

                rect1 = new MvpRegions(rect1Row1, rect1Column1, rect1Row2, rect1Column2);
                for (int i = 0; i < die_num; i++)
                {
                    int retIn = rect1.MvpTestRegionPoint((int)rows[i], (int)cols[i]);
                    Point ruler_pos;
                    _vision_calib.get_real_by_pixel(serial_number, serial_number, cur_ruler, new Point(rows[i], cols[i]), out ruler_pos);
                    if (retIn == 1)
                    {
                        unique_rows_list.Add(ruler_pos.Y);
                        unique_cols_list.Add(ruler_pos.X);
                        unique_angles_list.Add(angles[i]);
                    }
                    else
                    {                        
                        double over_threshold = sx - sy > 0 ? sx : sy;
                        if (rows[i] < over_threshold || height - rows[i] < over_threshold || cols[i] < over_threshold || width - cols[i] < over_threshold)
                        {
                            continue;
                        }
                        else {
                            overlap_rows_list.Add(ruler_pos.Y);
                            overlap_cols_list.Add(ruler_pos.X);
                            overlap_angles_list.Add(angles[i]);
                        }
                    }
                }
                unique_rows = unique_rows_list.ToArray();
                unique_cols = unique_cols_list.ToArray();
                unique_angles = unique_angles_list.ToArray();
                overlap_rows = overlap_rows_list.ToArray();
                overlap_cols = overlap_cols_list.ToArray();
                overlap_angles = overlap_angles_list.ToArray();
                rect1.Dispose();

                return true;
            }
            catch (Exception e)
            {
                rect1?.Dispose();
                throw new ApplicationException(e.ToString());
            }
        }

        /// <summary>
        /// Matches measured die positions to map positions and reports each pair's offset. Measured
        /// dies are first split by angle: only those whose angle, in degrees rounded to 4 places,
        /// is within angleThre of padAngle take part in matching. Map entries with State true
        /// become the candidates, each tagged with its row and column index.
        /// </summary>
        public bool CalDieOffset(Dictionary<int, Dictionary<int, RecheckDiePoint>> Map,
            double[] rows, double[] cols, double[] angles, int rowNumber, int colNumber,
            double offsetThre, double padAngle, double angleThre, out List<MapMatchResult> res)
        {

            try
            {
                // res is null until matching completes. Any exception is logged and replaced by a
                // plain Exception carrying a fixed message.
                res = null;
                List<RecheckDiePoint> chipPoints_padAngle = new List<RecheckDiePoint>();
                List<RecheckDiePoint> chipPoints_diepadAngle = new List<RecheckDiePoint>();
                double rad2deg = 180 / Math.PI;
                for (int ii = 0; ii < rows.Length; ii++)
                {
                    // angles are taken as radians and converted to degrees before the comparison.
                    // For example, 0.0174533 rad becomes 1.0000 degrees; with padAngle 0 and
                    // angleThre 2 that die falls in the padAngle group.
                    if (Math.Abs(Math.Round(angles[ii] * rad2deg, 4) - padAngle) < angleThre)
                    {
                        // RecheckDiePoint receives the column as X and the row as Y. This matches
                        // the X/Y of the map points that the offsets are taken against.
                        chipPoints_padAngle.Add(new RecheckDiePoint(cols[ii], rows[ii], true, angles[ii]));
                    }
                    else {
                        chipPoints_diepadAngle.Add(new RecheckDiePoint(cols[ii], rows[ii], true, angles[ii]));
                    }
                }

                List<RecheckDiePoint> padPoints = new List<RecheckDiePoint>();
                for (int i = 0; i < rowNumber; i++)
                {
                    for (int j = 0; j < colNumber; j++)
                    {
                        // Every row index below rowNumber and every column index below colNumber
                        // must exist in Map. A missing key throws and ends in the catch below.
                        if (Map[i][j].State)
                        {
                            RecheckDiePoint padPoint = new RecheckDiePoint(Map[i][j].X, Map[i][j].Y, true, 0.0);
                            padPoint.rowIndex = i;
                            padPoint.colIndex = j;
                            padPoints.Add(padPoint);
                        }
                    }
                }

                // 通过已经确定的芯片坐标构建网格
                double MaximumY = rows.Max() + 3.0;
                // The grid spans the measured positions padded by 3.0 on each side. rows and cols
                // must be non-empty, or Max and Min throw.
                double MaximumX = cols.Max() + 3.0;
                double MinimumY = rows.Min() - 3.0;
                double MinimumX = cols.Min() - 3.0;
                Grid padGrid =new Grid(MinimumX, MinimumY, MaximumX, MaximumY, 10, 10, padPoints);
            
                List<MapMatchResult> outs = new List<MapMatchResult>();

                for (int chipindex = 0; chipindex < chipPoints_padAngle.Count(); chipindex++)  //挨个chip数据创建网格，去找二者的对应关系
                {
                    // Each measured die searches a square of half-width offsetThre around itself.
                    // The returned point's State tells whether a map point was found there.
                    RecheckDiePoint InpointSearch = padGrid.GetPointsInRegionFirstAndDeleteForOffset(
                        chipPoints_padAngle[chipindex].X - offsetThre,
                        chipPoints_padAngle[chipindex].Y - offsetThre,
                        chipPoints_padAngle[chipindex].X + offsetThre,
                        chipPoints_padAngle[chipindex].Y + offsetThre);
                    if (InpointSearch.State)  // 如果找到点
                    {
                        MapMatchResult match = new MapMatchResult();
                        match.CurPoint = chipPoints_padAngle[chipindex];
                        match.MapPoint = InpointSearch;
                        match.Row = InpointSearch.rowIndex;
                        match.Col = InpointSearch.colIndex;
                        // Offsets are measured minus map. For example, a die at (10.05, 5.02)
                        // matched to map point (10.00, 5.00) gives XOffset 0.05 and YOffset 0.02.
                        match.XOffset = chipPoints_padAngle[chipindex].X - InpointSearch.X;
                        match.YOffset = chipPoints_padAngle[chipindex].Y - InpointSearch.Y;
                        outs.Add(match);
                    }
                }

                res = outs;
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("计算die补偿值失败" + e.ToString());
                throw new Exception("计算die补偿值失败");
            }

        }
        

        /// <summary>
        /// Passes everything to _vision_recheck.SaveRecheckPosRGB. It returns true when that call
        /// completes and rethrows anything it throws.
        /// </summary>
        public bool recheck_posRGB(List<RecheckDiePoint> edgediepoints, List<RecheckDiePoint> indiepoints, double threshold, List<RecheckDiePoint> existpt,
            Dictionary<int, Dictionary<int, RecheckDiePoint>> PadPos,
            double diepitch, int RowNumber, int ColNumber)

        {
            try
            {

                _vision_recheck.SaveRecheckPosRGB(edgediepoints, indiepoints, threshold, existpt, PadPos, diepitch, RowNumber, ColNumber);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Writes two files. The first is the full map under file_dirctory. The second is the
        /// recheck object's ExceptDie list, laid out as a one-row map, under file_dirctory with
        /// "EXPos" appended.
        /// </summary>
        public bool SaveRechecktxt(
            Dictionary<int, Dictionary<int, RecheckDiePoint>> Map,
            double RowNumber, double ColNumber,
            string file_dirctory)
        {
            try
            {
                _gen_crood_map.SaveMapFile(Map, RowNumber, ColNumber, file_dirctory);
                Dictionary<int, Dictionary<int, RecheckDiePoint>> exceptDicPos = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                int exceptDieCount = _vision_recheck.ExceptDie.Count;
                // The outer loop runs once, building row 0 with one column per excepted die. For
                // example, three excepted dies become {0: {0: d0, 1: d1, 2: d2}}, saved with a row
                // count of 1 and a column count of 3.
                for (int i = 0; i < 1; i++)
                {
                    Dictionary<int, RecheckDiePoint> dicChild = new Dictionary<int, RecheckDiePoint>();
                    for (int j = 0; j < exceptDieCount; j++)
                    {
                        dicChild.Add(j, _vision_recheck.ExceptDie[j]);
                    }
                    exceptDicPos.Add(i, dicChild);
                }
                _gen_crood_map.SaveMapFile(exceptDicPos, 1, exceptDieCount, file_dirctory+"EXPos");
                return true;
            }catch(Exception e)
            {
                throw new ApplicationException("保存复检die txt 文件失败"+e.ToString());
            }
        }

        /// <summary>
        /// Hands back whatever CurDownDiePos and ExceptDie hold on the recheck object at the moment
        /// of the call. It returns true unless reading them throws.
        /// </summary>
        public bool GetRecheckdiepos(
           out Dictionary<int, Dictionary<int, RecheckDiePoint>> Map,
           out List<RecheckDiePoint> expos)
        {
            try
            {
                Map = _vision_recheck.CurDownDiePos;
                expos = _vision_recheck.ExceptDie;
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("读取复检die pos失败" + e.ToString());
            }
        }

        /// <summary>
        /// Replaces both recheck collections with new empty ones, so a later GetRecheckdiepos
        /// returns empty data.
        /// </summary>
        public bool ClearRecheckdiepos()
        {
            try
            {
                _vision_recheck.CurDownDiePos = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                _vision_recheck.ExceptDie = new List<RecheckDiePoint>();
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException("清除die pos失败" + e.ToString());
            }
        }

        /// <summary>
        /// isOk is set to true when any die lies within padpitch/2.5 of the pad. For example,
        /// padpitch 0.5 gives a radius of 0.2. The return value is true whenever no exception
        /// occurs, so the check result is carried only by isOk; an empty diePos leaves it false.
        /// </summary>
        public bool recheck_singledie(Point  padPos, List<Point> diePos,double padpitch,out bool isOk)
        {
            try
            {
                isOk = false;
                // Each die becomes a RecheckDiePoint with State true and angle 0. This lets
                // DistanceTo compare it with the pad point built the same way.
                List<RecheckDiePoint> diePos_list = diePos.Select(p=>new RecheckDiePoint(p.X,p.Y,true,0)).ToList();
                RecheckDiePoint padPos_data = new RecheckDiePoint(padPos.X, padPos.Y, true, 0);            
                var findsinglediepoint =   diePos_list.FirstOrDefault(p=>p.DistanceTo(padPos_data)< padpitch/2.5);
                if (findsinglediepoint!=null)
                {
                    isOk = true;
                }
                return true;
            }catch(Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("单颗复检失败" + e.ToString());
                throw new Exception("单颗复检失败");
            }
     
        }

        /// <summary>
        /// Runs die detection first, then pad detection using the dies' pixel positions. The die
        /// outputs are in ruler coordinates. If die detection returns false, the pad outputs stay
        /// null.
        /// </summary>
        public bool get_diepad_pos(Camera image, string file_dirctory, string serial_number, Point cur_ruler,
             double overlapX, double overlapY, double die_width, double die_height,
             double Scorethre, double pad_len1, double pad_len2,
           out double[] unique_die_rows, out double[] unique_die_cols, out double[] unique_die_angles,
           out double[] overlap_die_rows, out double[] overlap_die_cols, out double[] overlap_die_angles,
            out double[] unique_pad_rows,out double[] unique_pad_cols,
            out double[] overlap_pad_rows, out double[] overlap_pad_cols)
        {
            unique_die_rows = null;
            unique_die_cols = null;
            unique_die_angles = null;
            overlap_die_rows = null;
            overlap_die_cols = null;
            overlap_die_angles = null;
            unique_pad_rows = null;
            unique_pad_cols = null;
            overlap_pad_rows = null;
            overlap_pad_cols = null;
            try
            {
                double[] die_cols_fullimg, die_rows_fullimg, die_angles_fullimg;
                // This call must use the nine-output overload, because dect_pad_pos needs the kept
                // dies in pixel coordinates rather than ruler coordinates.
                if (!get_target_pos_nodisp(image, file_dirctory, serial_number, cur_ruler, overlapX, overlapY, 
                    die_width, die_height, Scorethre,
                    out unique_die_rows, out unique_die_cols, out unique_die_angles,
                    out overlap_die_rows, out overlap_die_cols, out overlap_die_angles,
                    out die_rows_fullimg, out die_cols_fullimg, out die_angles_fullimg
                    ))
                {
                    return false;
                }
                // pad_len1 and pad_len2 are passed through unchanged, along with the fixed value
                // 1.5. The pad arrays are filled only by this call.
                if (!dect_pad_pos(image, serial_number, file_dirctory, cur_ruler, overlapX, overlapY, die_rows_fullimg, die_cols_fullimg, die_angles_fullimg,
                    pad_len1,pad_len2,
                    out unique_pad_rows, out unique_pad_cols,out overlap_pad_rows, out overlap_pad_cols, 1.5))
                {
                    return false;
                }
                return true;

            }
            catch(Exception e)
            {
                // Any failure in either step is logged with its full text and rethrown as a plain
                // Exception with a fixed message.
                ErrorLog.Instance.WriteErrorLog("复检芯片与焊盘位置失败"+e.ToString());
                throw new Exception("复检芯片与焊盘位置失败");
            }
        }
        #endregion
    }
}
