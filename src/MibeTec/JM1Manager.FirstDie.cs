/*
 * Locates the starting die on a wafer image and checks it against the rows and columns of the
 * surrounding dies. get_first_die_start and get_first_die_start_confirm run template matching,
 * keep matches whose cal_die_mean value is close to that of the best match, and grow the kept
 * centres into a morphological region. They then return the die centre nearest the chosen corner
 * of that region's bounding box. The confirm variant also returns the kept centres, which
 * firstdie_start_confirm takes in. That method fits the two border lines of the chosen corner with
 * CalculateIntersection and moves the planned point only when the intersection lies more than half
 * a pitch away.
 */
using GALVAVO;
using MathNet.Numerics.Statistics;
using MvkDotNet;
using MvkDotNet.Common.Params;
using MvkDotNet.MeasureTool;
using MvkDotNet.MeasureTool.mvpFitLine;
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
        /// <summary>
        /// 获取首点
        /// </summary>
        public bool get_first_die_start(
                                            SemiconductorVisionAlgorithm.SemiParams.Camera image,
                                             string serial_number,
                                             string file_dirctory,
                                             double die_width,
                                             double die_height,
                                             double wafer_angle,
                                             int start,
                                            double disthre,
                                             out Point pix,
                                             out List<Rectangle1> cur_rect1_contours
                                             )
        {
            // On any false return pix stays null, but cur_rect1_contours is replaced by whatever
            // the matcher returned.
            pix = null;
            cur_rect1_contours = new List<Rectangle1>();
            try
            {
                double dieWidthPix, dieHeightPix;
                // If the calibration object for this serial number is not a SensorPix, the as-cast
                // yields null and the next line throws, which ends in the catch block below.
                SensorPix p_sensor = CalibManager.Get_Calib_Object(serial_number) as SensorPix;
                // Die size is turned into pixels with the absolute calibration step, so a negative
                // Xdet or Ydet does not give a negative size.
                dieWidthPix = die_width / Math.Abs(p_sensor.Xdet);
                dieHeightPix = die_height / Math.Abs(p_sensor.Ydet);

                MvpImage img = image.ToMvpImage1();
                img.MvpGetImageSize(out int width, out int height);

                // The matcher fills parallel arrays of centre row, column, angle and score for
                // each match, plus the contours, and signals a failed search by returning false.
                if (!WaferRecips.Instance.match_multi_0bject(image, file_dirctory, out double[] rows, out double[] cols, out double[] angle, out double[] score, out cur_rect1_contours))
                {
                    ErrorLog.Instance.WriteErrorLog("首点die未匹配到，首点定位失败");
                    img.Dispose();
                    return false;
                }

                // At least three matches are needed; fewer counts as a failed search.
                if (rows.Count() < 3)
                {
                    ErrorLog.Instance.WriteErrorLog("首点die匹配数量较小，请检查模板");
                    img.Dispose();
                    return false;
                }

                // Tolerance on the value cal_die_mean returns: a match is kept only if its value
                // differs from the best-scoring match's value by less than 50.
                double thrRow = 50;//行方向Die灰度阈值

                #region 选取与最大分数相差小于阈值的Die

                //找到最大得分
                double maxScore = score.Max();
                //找到最大得分的数组下标
                int maxScoreIndex = Array.IndexOf(score, maxScore);

                //判别最大得分是否有效
                if (maxScoreIndex < 0)
                {
                    ErrorLog.Instance.WriteErrorLog("搜寻最大得分异常");
                    img.Dispose();
                    return false;
                }

                //计算最大得分的平均灰度
                double rowMaxScore;
                // The best-scoring match is the reference every other match is compared against,
                // including itself, so it always passes the filter.
                cal_die_mean(img, dieWidthPix, dieHeightPix, rows[maxScoreIndex], cols[maxScoreIndex], angle[maxScoreIndex], out rowMaxScore);

                List<double> r = new List<double>();
                List<double> c = new List<double>();
                List<double> a = new List<double>();
                // Filters every match against the reference; only the kept positions go into r, c
                // and a, and each rejected one writes a log entry.
                for (int i = 0; i < rows.Length; i++)
                {
                    cal_die_mean(img, dieWidthPix, dieHeightPix, rows[i], cols[i], angle[i], out double rowtemp);
                    if (Math.Abs(rowtemp - rowMaxScore) < thrRow)
                    {
                        r.Add(rows[i]);
                        c.Add(cols[i]);
                        a.Add(angle[i]);
                    }
                    else
                    {
                        ErrorLog.Instance.WriteErrorLog("get_target_pos：灰度阈值剔除了一个匹配到异常die！");
                    }
                }

                // Below a best score of 0.9 both branches replace the arrays with empty ones, so
                // the check after this block always returns false. The filtered lists are used
                // only when the best score is at least 0.9, e.g. 0.93 keeps the filtered dies and
                // 0.85 fails.
                if (maxScore < 0.9)
                {
                    // With duplicate scores IndexOf gives the first match, just as for the
                    // maximum.
                    double minScore = score.Min();
                    int minScoreIndex = Array.IndexOf(score, minScore);

                    double rowMinScore;
                    cal_die_mean(img, dieWidthPix, dieHeightPix, rows[minScoreIndex], cols[minScoreIndex], angle[minScoreIndex], out rowMinScore);

                    if (Math.Abs(rowMaxScore - rowMinScore) < thrRow)
                    {
                        rows = new double[0];
                        cols = new double[0];
                        angle = new double[0];
                        ErrorLog.Instance.WriteErrorLog("此区域芯片得分过低，灰度接近，已剔除");
                    }
                    else
                    {
                        // Before failing, the image is saved under a name built from the current
                        // day and time down to tenths of a second.
                        img.MvpWriteImage("D:/algorithm/" + DateTime.Now.ToString("dd_HH-mm-ss-f") + "_飞拍异常图片.bmp");
                        ErrorLog.Instance.WriteErrorLog("模板异常");
                        rows = new double[0];
                        cols = new double[0];
                        angle = new double[0];
                    }
                }
                else
                {
                    rows = r.ToArray();
                    cols = c.ToArray();
                    angle = a.ToArray();
                }

                // r.Count is checked as well so that a best score of 0.9 or more still fails when
                // the gray filter removed every die.
                if (r.Count == 0 || rows.Length == 0)
                {
                    ErrorLog.Instance.WriteErrorLog("无芯片，首点定位失败");
                    img.Dispose();
                    return false;
                }
                #endregion
                var row = rows;
                var col = cols;
                var an = angle;

                double mean_row = row.Mean();
                double mean_col = col.Mean();

                double size = row.Length;

                // Distance threshold in pixels, rounded up: disthre 0.05 with Xdet 0.004 gives
                // 12.5, so 13 pixels.
                int pisx_x_distance = (int)Math.Ceiling(Math.Abs(disthre / p_sensor.Xdet));
                int pisx_y_distance = (int)Math.Ceiling(Math.Abs(disthre / p_sensor.Ydet));

                #region 取最左方或者最右方得结点

                var region = new MvpRegions();

                // Each kept die centre becomes a rotated rectangle with its match angle and the
                // pixel distances as extents. The concatenated result replaces region, and the old
                // objects are disposed each time round.
                for (int i = 0; i < row.Length; i++)
                {
                    MvpRegions temp = new MvpRegions();
                    temp.MvpGenRectangle2(row[i], col[i], an[i], pisx_x_distance, pisx_y_distance);
                    var t = region.MvpConcatRegion(temp);
                    region.Dispose();
                    // A clone is kept so the intermediate t can be disposed at once.
                    region = t.Clone();
                    t.Dispose();
                    temp.Dispose();
                }

                MvpRegions rgn, rgn1;

                // The rectangles are merged into one region, which is also written to disk.
                rgn = region.MvpUnion1();
                rgn.MvpWriteRegion("D:/algorithm/reg.hobj");
                // Closing with four times the pixel distance (50 pixels for 0.05 over 0.004)
                // bridges the gaps between neighbouring dies. The opening on the next line uses
                // twice the distance (25) and removes thin spurs.
                rgn1 = rgn.MvpClosingCircle(Math.Abs(disthre / p_sensor.Xdet) * 4);

                var rgn2 = rgn1.MvpOpeningCircle(Math.Abs(disthre / p_sensor.Xdet) * 2);
                var features = rgn2.MvpRegionFeatures(ERegionType.MVP_REGION_AREA);

                double area = features[0];

                MvpRegions rgn3 = null;

                // If the opening left almost nothing (area 5 or less), the largest part is taken
                // from the closed region instead, so a sparse die layout does not end with an
                // empty region.
                if (area > 5)
                {
                    rgn3 = rgn2.MvpSelectShapeStd(ERegionSelectShapeType.MVP_REGION_SELECTSHAPESTD_MAX_AREA, 100);
                }
                else
                {
                    rgn3 = rgn1.MvpSelectShapeStd(ERegionSelectShapeType.MVP_REGION_SELECTSHAPESTD_MAX_AREA, 100);
                }

                // The kept shape is turned into its axis-parallel bounding rectangle. Row1 and
                // Col1 are its first corner and Row2 and Col2 the opposite one.
                var rgn4 = rgn3.MvpShapeTrans(ERegionShapeType.MVP_REGION_SHAPE_RECTANGLE1);

                rgn4.MvpSmallestRectangle1(out int[] row1, out int[] col1, out int[] row2, out int[] col2);

                double Row1 = row1[0];
                double Col1 = col1[0];
                double Row2 = row2[0];
                double Col2 = col2[0];

                List<double> list = new List<double>();

                MvpRegions rgn5 = null;

                // start chooses the corner to search from: 1 uses (Row1, Col1), 2 uses (Row2,
                // Col1), 3 uses (Row1, Col2) and 4 uses (Row2, Col2). The result is the die centre
                // with the smallest JM1Tool.DistancePp to that corner.
                if (start == 1)//左上
                {
                    double newCol = Col1;
                    double newRow = Row1;
                    list = new List<double>();
                    for (int i = 0; i < size; i++)
                    {
                        list.Add(JM1Tool.DistancePp(row[i], col[i], newRow, newCol));
                    }
                    double minist = list.Min();

                    // If two dies are equally close, IndexOf returns the first one in match order.
                    int min_location = list.IndexOf(minist);
                    // pix holds the row in its first coordinate and the column in its second;
                    // firstdie_start_confirm reads it in that order.
                    pix = new Point(row[min_location], col[min_location]);
                    // A 20-pixel square around the chosen centre; it is only built and disposed
                    // here.
                    rgn5 = new MvpRegions(row[min_location] - 10, col[min_location] - 10, row[min_location] + 10, col[min_location] + 10);
                }
                else if (start == 2)//右上
                {
                    double newCol = Col1;
                    double newRow = Row2;

                    for (int i = 0; i < size; i++)
                    {
                        list.Add(JM1Tool.DistancePp(row[i], col[i], newRow, newCol));
                    }
                    double minist = list.Min();

                    int min_location = list.IndexOf(minist);
                    pix = new Point(row[min_location], col[min_location]);

                    rgn5 = new MvpRegions(row[min_location] - 10, col[min_location] - 10, row[min_location] + 10, col[min_location] + 10);
                }
                else if (start == 3)//左下
                {
                    double newCol = Col2;
                    double newRow = Row1;

                    for (int i = 0; i < size; i++)
                    {
                        list.Add(JM1Tool.DistancePp(row[i], col[i], newRow, newCol));
                    }
                    double minist = list.Min();

                    int min_location = list.IndexOf(minist);
                    pix = new Point(row[min_location], col[min_location]);
                    rgn5 = new MvpRegions(row[min_location] - 10, col[min_location] - 10, row[min_location] + 10, col[min_location] + 10);
                }
                else if (start == 4)//右下
                {
                    double newCol = Col2;
                    double newRow = Row2;

                    for (int i = 0; i < size; i++)
                    {
                        list.Add(JM1Tool.DistancePp(row[i], col[i], newRow, newCol));
                    }
                    double minist = list.Min();

                    int min_location = list.IndexOf(minist);
                    pix = new Point(row[min_location], col[min_location]);
                    rgn5 = new MvpRegions(row[min_location] - 10, col[min_location] - 10, row[min_location] + 10, col[min_location] + 10);
                }
                else
                {
                    // For a start value other than 1 to 4 the image and regions are released
                    // before throwing. The catch block below replaces this message with its own.
                    img.Dispose();
                    region.Dispose();
                    rgn.Dispose();
                    rgn1.Dispose();
                    rgn2.Dispose();
                    rgn3.Dispose();
                    rgn4.Dispose();
                    rgn5?.Dispose();

                    throw new Exception("首点位置参数错误");
                }

                // The success path releases the image and every region before returning true.
                img.Dispose();
                region.Dispose();
                rgn.Dispose();
                rgn1.Dispose();
                rgn2.Dispose();
                rgn3.Dispose();
                rgn4.Dispose();
                rgn5.Dispose();
                return true;
                #endregion
            }
            catch (Exception ex)
            {
                // Any exception, including the invalid-start one above, is logged in full and
                // rethrown as a plain exception with a fixed message, so the caller sees only that
                // message.
                ErrorLog.Instance.WriteErrorLog("首点die识别失败" + ex.ToString());
                throw new Exception("首点die识别失败");
            }
        }
        /// <summary>
        /// 获取首点
        /// 增量补扫专用
        /// </summary>
        public bool get_first_die_start_confirm(
                                            SemiconductorVisionAlgorithm.SemiParams.Camera image,
                                             string serial_number,
                                             string file_dirctory,
                                             double die_width,
                                             double die_height,
                                             double wafer_angle,
                                             int start,
                                            double disthre,
                                             out Point pix,
                                             out double[] rows,
                                             out double[] cols,
                                             out List<Rectangle1> cur_rect1_contours
                                             )
        {
            // rows and cols start empty so every false return hands back empty position arrays.
            pix = null;
            cur_rect1_contours = new List<Rectangle1>();
            rows = new double[0];
            cols = new double[0];
            try
            {
                double dieWidthPix, dieHeightPix;
                SensorPix p_sensor = CalibManager.Get_Calib_Object(serial_number) as SensorPix;
                dieWidthPix = die_width / Math.Abs(p_sensor.Xdet);
                dieHeightPix = die_height / Math.Abs(p_sensor.Ydet);

                MvpImage img = image.ToMvpImage1();
                img.MvpGetImageSize(out int width, out int height);

                // The match results go into local arrays; the outputs rows and cols are assigned
                // only after the gray filter and score check.
                if (!WaferRecips.Instance.match_multi_0bject(image, file_dirctory, out double[] drows, out double[] dcols, out double[] angle, out double[] score, out cur_rect1_contours))
                {
                    ErrorLog.Instance.WriteErrorLog("首点die未匹配到，首点定位失败");
                    img.Dispose();
                    return false;
                }

                // Same rule as get_first_die_start: fewer than three matches counts as a failure.
                if (drows.Count() < 3)
                {
                    ErrorLog.Instance.WriteErrorLog("首点die匹配数量较小，请检查模板");
                    img.Dispose();
                    return false;
                }

                double thrRow = 50;//行方向Die灰度阈值

                #region 选取与最大分数相差小于阈值的Die

                //找到最大得分
                double maxScore = score.Max();
                //找到最大得分的数组下标
                int maxScoreIndex = Array.IndexOf(score, maxScore);

                //判别最大得分是否有效
                if (maxScoreIndex < 0)
                {
                    ErrorLog.Instance.WriteErrorLog("搜寻最大得分异常");
                    img.Dispose();
                    return false;
                }

                //计算最大得分的平均灰度
                double rowMaxScore;
                // Reference value from the best-scoring match, compared with each match below
                // using the 50 tolerance.
                cal_die_mean(img, dieWidthPix, dieHeightPix, drows[maxScoreIndex], dcols[maxScoreIndex], angle[maxScoreIndex], out rowMaxScore);

                List<double> r = new List<double>();
                List<double> c = new List<double>();
                List<double> a = new List<double>();
                for (int i = 0; i < drows.Length; i++)
                {
                    cal_die_mean(img, dieWidthPix, dieHeightPix, drows[i], dcols[i], angle[i], out double rowtemp);
                    if (Math.Abs(rowtemp - rowMaxScore) < thrRow)
                    {
                        r.Add(drows[i]);
                        c.Add(dcols[i]);
                        a.Add(angle[i]);
                    }
                    else
                    {
                        ErrorLog.Instance.WriteErrorLog("get_target_pos：灰度阈值剔除了一个匹配到异常die！");
                    }
                }

                // As in get_first_die_start, a best score under 0.9 empties drows and makes the
                // check below return false, so rows and cols stay empty.
                if (maxScore < 0.9)
                {
                    double minScore = score.Min();
                    int minScoreIndex = Array.IndexOf(score, minScore);

                    double rowMinScore;
                    cal_die_mean(img, dieWidthPix, dieHeightPix, drows[minScoreIndex], dcols[minScoreIndex], angle[minScoreIndex], out rowMinScore);

                    if (Math.Abs(rowMaxScore - rowMinScore) < thrRow)
                    {
                        drows = new double[0];
                        dcols = new double[0];
                        angle = new double[0];
                        ErrorLog.Instance.WriteErrorLog("此区域芯片得分过低，灰度接近，已剔除");
                    }
                    else
                    {
                        // The image is saved under a timestamped name before the arrays are
                        // cleared.
                        img.MvpWriteImage("D:/algorithm/" + DateTime.Now.ToString("dd_HH-mm-ss-f") + "_飞拍异常图片.bmp");
                        ErrorLog.Instance.WriteErrorLog("模板异常");
                        drows = new double[0];
                        dcols = new double[0];
                        angle = new double[0];
                    }
                }
                else
                {
                    drows = r.ToArray();
                    dcols = c.ToArray();
                    angle = a.ToArray();
                }

                if (r.Count == 0 || drows.Length == 0)
                {
                    ErrorLog.Instance.WriteErrorLog("无芯片，首点定位失败");
                    img.Dispose();
                    return false;
                }
                #endregion
                // The filtered centres are cloned into the outputs so the caller gets arrays
                // independent of drows. row and col below refer to those same output arrays.
                rows = (double[])drows.Clone();
                cols = (double[])dcols.Clone();
                var row = rows;
                var col = cols;
                var an = angle;

                double mean_row = row.Mean();
                double mean_col = col.Mean();

                double size = row.Length;

                // Pixel distance threshold, rounded up exactly as in get_first_die_start.
                int pisx_x_distance = (int)Math.Ceiling(Math.Abs(disthre / p_sensor.Xdet));
                int pisx_y_distance = (int)Math.Ceiling(Math.Abs(disthre / p_sensor.Ydet));

                #region 取最左方或者最右方得结点

                var region = new MvpRegions();

                // Unlike get_first_die_start, the concatenated result t becomes region directly
                // without a clone, so only the previous region and temp are disposed.
                for (int i = 0; i < row.Length; i++)
                {
                    MvpRegions temp = new MvpRegions();
                    temp.MvpGenRectangle2(row[i], col[i], an[i], pisx_x_distance, pisx_y_distance);
                    var t = region.MvpConcatRegion(temp);
                    region.Dispose();
                    region = t;
                    temp.Dispose();
                }

                // The same union, closing and opening as in get_first_die_start, but the united
                // region is not written to disk here.
                var rgn = region.MvpUnion1();
                var rgn1 = rgn.MvpClosingCircle(Math.Abs(disthre / p_sensor.Xdet) * 4);

                var rgn2 = rgn1.MvpOpeningCircle(Math.Abs(disthre / p_sensor.Xdet) * 2);
                var features = rgn2.MvpRegionFeatures(ERegionType.MVP_REGION_AREA);

                double area = features[0];

                MvpRegions rgn3 = null;

                // The closed region is the fallback when the opened region's area is 5 or less.
                if (area > 5)
                {
                    rgn3 = rgn2.MvpSelectShapeStd(ERegionSelectShapeType.MVP_REGION_SELECTSHAPESTD_MAX_AREA, 100);
                }
                else
                {
                    rgn3 = rgn1.MvpSelectShapeStd(ERegionSelectShapeType.MVP_REGION_SELECTSHAPESTD_MAX_AREA, 100);
                }

                var rgn4 = rgn3.MvpShapeTrans(ERegionShapeType.MVP_REGION_SHAPE_RECTANGLE1);

                // Bounding-box corners used for the corner search; row1[0] and the others take the
                // first rectangle only.
                rgn4.MvpSmallestRectangle1(out int[] row1, out int[] col1, out int[] row2, out int[] col2);

                double Row1 = row1[0];
                double Col1 = col1[0];
                double Row2 = row2[0];
                double Col2 = col2[0];

                List<double> list = new List<double>();

                MvpRegions rgn5 = null;

                // Corner choice and nearest-die search match get_first_die_start, so both methods
                // pick the same die from the same filtered set.
                if (start == 1)//左上
                {
                    double newCol = Col1;
                    double newRow = Row1;
                    list = new List<double>();
                    for (int i = 0; i < size; i++)
                    {
                        list.Add(JM1Tool.DistancePp(row[i], col[i], newRow, newCol));
                    }
                    double minist = list.Min();

                    int min_location = list.IndexOf(minist);
                    // The returned point is (row, column); it is the fstpix that
                    // firstdie_start_confirm later compares against.
                    pix = new Point(row[min_location], col[min_location]);
                    rgn5 = new MvpRegions(row[min_location] - 10, col[min_location] - 10, row[min_location] + 10, col[min_location] + 10);
                }
                else if (start == 2)//右上
                {
                    double newCol = Col1;
                    double newRow = Row2;

                    for (int i = 0; i < size; i++)
                    {
                        list.Add(JM1Tool.DistancePp(row[i], col[i], newRow, newCol));
                    }
                    double minist = list.Min();

                    int min_location = list.IndexOf(minist);
                    pix = new Point(row[min_location], col[min_location]);

                    rgn5 = new MvpRegions(row[min_location] - 10, col[min_location] - 10, row[min_location] + 10, col[min_location] + 10);
                }
                else if (start == 3)//左下
                {
                    double newCol = Col2;
                    double newRow = Row1;

                    for (int i = 0; i < size; i++)
                    {
                        list.Add(JM1Tool.DistancePp(row[i], col[i], newRow, newCol));
                    }
                    double minist = list.Min();

                    int min_location = list.IndexOf(minist);
                    pix = new Point(row[min_location], col[min_location]);
                    rgn5 = new MvpRegions(row[min_location] - 10, col[min_location] - 10, row[min_location] + 10, col[min_location] + 10);
                }
                else if (start == 4)//右下
                {
                    double newCol = Col2;
                    double newRow = Row2;

                    for (int i = 0; i < size; i++)
                    {
                        list.Add(JM1Tool.DistancePp(row[i], col[i], newRow, newCol));
                    }
                    double minist = list.Min();

                    int min_location = list.IndexOf(minist);
                    pix = new Point(row[min_location], col[min_location]);
                    rgn5 = new MvpRegions(row[min_location] - 10, col[min_location] - 10, row[min_location] + 10, col[min_location] + 10);
                }
                else
                {
                    // Invalid start: resources are released, then the catch block rethrows with
                    // its own message.
                    img.Dispose();
                    region.Dispose();
                    rgn.Dispose();
                    rgn1.Dispose();
                    rgn2.Dispose();
                    rgn3.Dispose();
                    rgn4.Dispose();
                    rgn5?.Dispose();

                    throw new Exception("首点位置参数错误");
                }

                // On success the outputs rows, cols, pix and cur_rect1_contours are all set.
                img.Dispose();
                region.Dispose();
                rgn.Dispose();
                rgn1.Dispose();
                rgn2.Dispose();
                rgn3.Dispose();
                rgn4.Dispose();
                rgn5.Dispose();
                return true;
                #endregion
            }
            catch (Exception ex)
            {
                // All failures end here and reach the caller as one generic exception.
                ErrorLog.Instance.WriteErrorLog("首点die识别失败" + ex.ToString());
                throw new Exception("首点die识别失败");
            }
        }

        /// <summary>
        /// 首点确认
        /// </summary>
        /// <param name="fstpix">计划首点图像坐标</param>
        /// <param name="start">取点依据</param>
        public bool firstdie_start_confirm(string serial_number, Point fstpix, int start, double dphX, double dphY, double[] rows, double[] cols, out bool ischange, out Point pix)
        {
            // Defaults: ischange starts true and becomes false only where the planned point is
            // kept.
            pix = new Point();
            ischange = true;

            try
            {
                List<Point> points = new List<Point>();

                // Points pair rows and cols only up to the shorter array. Each point stores the
                // column as X and the row as Y, the reverse of fstpix.
                int minLength = Math.Min(cols.Length, rows.Length);

                // 合并数组中的点，并明确数组元素对应的X, Y坐标
                for (int i = 0; i < minLength; i++)
                {
                    points.Add(new Point(cols[i], rows[i]));
                }

                SensorPix p_sensor = CalibManager.Get_Calib_Object(serial_number) as SensorPix;
                // Pitches are converted to pixels, e.g. 2.0 over an Xdet of -0.005 gives 400
                // pixels in the column direction.
                dphX = dphX / Math.Abs(p_sensor.Xdet);
                dphY = dphY / Math.Abs(p_sensor.Ydet);

                // minX and maxX are row extremes and minY and maxY column extremes; empty arrays
                // make Min throw, which ends in the catch block.
                double minX = rows.Min();
                double minY = cols.Min();
                double maxX = rows.Max();
                double maxY = cols.Max();

                int minXIndex = 0;
                int minYIndex = 0;

                var intersection = new Point();

                // start 1 uses the top edge (row = minimum row, across all columns) and the left
                // edge (column = minimum column, down all rows); these match the corner
                // get_first_die_start uses for the same start value.
                if (start == 1)
                {
                    //位置发生偏移
                    minXIndex = rows.ToList().IndexOf(minX);
                    minYIndex = cols.ToList().IndexOf(minY);
                    // Segments are given in (column, row) order like the points; the horizontal
                    // edge gets the row pitch dphY as its tolerance and the vertical edge the
                    // column pitch dphX.
                    var PointsTop = FindPointsNearLine(new Point(minY, minX), new Point(maxY, minX), points, dphY);
                    var PointsLeft = FindPointsNearLine(new Point(minY, minX), new Point(minY, maxX), points, dphX);

                    // A line needs at least two points to be fitted, so with fewer on either edge
                    // the planned point is kept unchanged.
                    if (PointsTop.Count < 2 || PointsLeft.Count < 2)
                    {
                        pix = fstpix;
                        ischange = false;
                    }
                    else
                    {
                        // The intersection comes back in the points' frame: X is a column, Y is a
                        // row.
                        intersection = CalculateIntersection(PointsTop, PointsLeft);
                        // Columns are compared with fstpix.Y and rows with fstpix.X. With a
                        // 400-pixel column pitch, the intersection must lie within 200 pixels in
                        // column, and within half the row pitch in row, for the plan to stand.
                        if (Math.Abs(intersection.X - fstpix.Y) < dphX / 2 && Math.Abs(intersection.Y - fstpix.X) < dphY / 2)
                        {
                            pix = fstpix;
                            ischange = false;
                        }
                        else
                        {
                            // The intersection is swapped back to (row, column) for pix, and
                            // ischange stays true.
                            pix = new Point(intersection.Y, intersection.X);
                        }
                    }
                }
                else if (start == 2)
                {
                    // start 2 uses the bottom edge (maximum row) and the left edge (minimum
                    // column).
                    minXIndex = rows.ToList().IndexOf(maxX);
                    minYIndex = cols.ToList().IndexOf(minY);

                    var PointsBottom = FindPointsNearLine(new Point(minY, maxX), new Point(maxY, maxX), points, dphY);
                    var PointsLeft = FindPointsNearLine(new Point(minY, maxX), new Point(minY, minX), points, dphX);
                    if (PointsBottom.Count < 2 || PointsLeft.Count < 2)
                    {
                        pix = fstpix;
                        ischange = false;
                    }
                    else
                    {
                        intersection = CalculateIntersection(PointsBottom, PointsLeft);
                        if (Math.Abs(intersection.X - fstpix.Y) < dphX / 2 && Math.Abs(intersection.Y - fstpix.X) < dphY / 2)
                        {
                            pix = fstpix;
                            ischange = false;
                        }
                        else
                        {
                            pix = new Point(intersection.Y, intersection.X);
                        }
                    }
                }
                else if (start == 3)
                {
                    // start 3 uses the top edge (minimum row) and the right edge (maximum column).
                    minXIndex = rows.ToList().IndexOf(minX);
                    minYIndex = cols.ToList().IndexOf(maxY);

                    var PointsTop = FindPointsNearLine(new Point(minY, minX), new Point(maxY, minX), points, dphY);
                    var PointsRight = FindPointsNearLine(new Point(maxY, minX), new Point(maxY, maxX), points, dphX);

                    if (PointsTop.Count < 2 || PointsRight.Count < 2)
                    {
                        pix = fstpix;
                        ischange = false;
                    }
                    else
                    {
                        intersection = CalculateIntersection(PointsTop, PointsRight);
                        if (Math.Abs(intersection.X - fstpix.Y) < dphX / 2 && Math.Abs(intersection.Y - fstpix.X) < dphY / 2)
                        {
                            pix = fstpix;
                            ischange = false;
                        }
                        else
                        {
                            pix = new Point(intersection.Y, intersection.X);
                        }
                    }
                }
                else if (start == 4)
                {
                    // start 4 uses the bottom edge (maximum row) and the right edge (maximum
                    // column).
                    minXIndex = rows.ToList().IndexOf(maxX);
                    minYIndex = cols.ToList().IndexOf(maxY);

                    var PointsBottom = FindPointsNearLine(new Point(minY, maxX), new Point(maxY, maxX), points, dphY);
                    var PointsRight = FindPointsNearLine(new Point(maxY, maxX), new Point(maxY, minX), points, dphX);

                    if (PointsBottom.Count < 2 || PointsRight.Count < 2)
                    {
                        pix = fstpix;
                        ischange = false;
                    }
                    else
                    {
                        intersection = CalculateIntersection(PointsBottom, PointsRight);
                        if (Math.Abs(intersection.X - fstpix.Y) < dphX / 2 && Math.Abs(intersection.Y - fstpix.X) < dphY / 2)
                        {
                            pix = fstpix;
                            ischange = false;
                        }
                        else
                        {
                            pix = new Point(intersection.Y, intersection.X);
                        }
                    }
                }
                else
                {
                    // A start value outside 1 to 4 throws; the catch block rethrows it with its
                    // own message.
                    throw new Exception("首点位置参数错误");
                }

                // true on every path that does not throw; whether the point moved is reported only
                // through ischange.
                return true;
            }
            catch (Exception ex)
            {
                // Failures, such as empty position arrays or a bad start value, are logged with
                // the full exception and rethrown with a fixed message.
                ErrorLog.Instance.WriteErrorLog("首点确认失败" + ex.ToString());
                throw new Exception("首点确认失败");
            }
        }

        /// <summary>
        /// 求出直线交汇点
        /// </summary>
        public Point CalculateIntersection(List<Point> line1Points, List<Point> line2Points)
        {
            // 准备数据点
            double[] x1 = new double[line1Points.Count];
            double[] y1 = new double[line1Points.Count];

            // Coordinates are copied into parallel arrays in the order the points arrive; each
            // list must hold at least two points for a line fit, which firstdie_start_confirm
            // checks before calling.
            for (int i = 0; i < line1Points.Count; i++)
            {
                x1[i] = line1Points[i].X;
                y1[i] = line1Points[i].Y;
            }

            double[] x2 = new double[line2Points.Count];
            double[] y2 = new double[line2Points.Count];

            for (int i = 0; i < line2Points.Count; i++)
            {
                x2[i] = line2Points[i].X;
                y2[i] = line2Points[i].Y;
            }

            // 构建点集
            var point2D_32Fs1 = x1.Zip(y1, (x, y) => new MvpPoint2D32f { x = (float)x, y = (float)y }).ToArray();
            // Both point sets are narrowed to float for the fitting tool, so very large pixel
            // coordinates lose some precision here.
            var point2D_32Fs2 = x2.Zip(y2, (x, y) => new MvpPoint2D32f { x = (float)x, y = (float)y }).ToArray();

            // 分别拟合两条直线
            MvpLinePA line64Fs1 = new MvpLinePA();
            MvpLinePA line64Fs2 = new MvpLinePA();
            float rms1 = 0;
            float rms2 = 0;

            // Each point set is fitted separately with the same settings; line64Fs1 and line64Fs2
            // receive the fitted lines.
            mvpFitLineTool.mvpFitLine(ref point2D_32Fs1, 3, ref line64Fs1, ref rms1);
            mvpFitLineTool.mvpFitLine(ref point2D_32Fs2, 3, ref line64Fs2, ref rms2);

            // The fitted lines are converted to the double-precision form that the intersection
            // call takes.
            var line641 = line64Fs1.To64fLine();
            var line642 = line64Fs2.To64fLine();

            // 计算两条直线的交点
            float t1 = 0.0f; int a = 0; MvpPoint2D64f ploint64F = new MvpPoint2D64f();
            // ploint64F receives the crossing point of the two fitted lines as infinite lines, so
            // it may lie outside the range of the input points.
            mvpMeasureTool.mvpIntersectLineLine(line641, line642, ref t1, ref  a, ref ploint64F);

            // The result uses the same frame as the input points; for firstdie_start_confirm that
            // means X is the column and Y the row.
            return new Point(ploint64F.x, ploint64F.y); // 返回交点坐标
        }
    }
}
