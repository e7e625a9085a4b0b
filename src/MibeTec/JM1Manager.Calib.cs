/*
 * Turns camera frames into calibration and verification numbers by way of image measurement.
 * Circle marks in a flying-shot frame are found and split into inner and edge sets in real
 * coordinates. Circles seen by the up and down cameras are measured for simulated placement, and
 * paired offsets are written to a tab-separated file. Die pitch comes from four template matches.
 * Every result passes through `_vision_calib.get_real_by_pixel` or the `SensorPix` scale that
 * `CalibManager` keeps per serial number. Native vision objects are disposed by hand on the
 * success path and again in the catch blocks.
 */
using GALVAVO;
using GALVAVO.VisionModule;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.CalibMoudels;
using SemiconductorVisionAlgorithm.FlyFilm;
using SemiconductorVisionAlgorithm.Locator;
using SemiconductorVisionAlgorithm.Recipe;
using SemiconductorVisionAlgorithm.SemiCaliper;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiEdgeFind;
using SemiconductorVisionAlgorithm.SemiFindCircle;
using SemiconductorVisionAlgorithm.SemiFlyFilm;
using SemiconductorVisionAlgorithm.SemiFrameChips;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiconductorVisionAlgorithm.SemiWaferRecip;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace MibeTec
{
    public partial class JM1Manager
    {
        /// <summary>
        /// 飞拍 UP 匹配建设
        /// </summary>
        public bool get_upcalib_pos(Camera image, string filename, string serial_number, Point cur_ruler, double overlapX, double overlapY, double mark_size, out double[] unique_rows, out double[] unique_cols, out double[] overlap_rows, out double[] overlap_cols)
        {
            unique_rows = null;
            unique_cols = null;
            overlap_rows = null;
            overlap_cols = null;
            MvkDotNet.Region.Params.MvpRegions OverlapXInRoi = null;
            MvkDotNet.Common.Params.MvpImage Image = null;

            try
            {
                string fullPath = AppDomain.CurrentDomain.BaseDirectory + "CalibData";
                string[] keys;
                string[] Values;
                // Reads every key/value of section `<serial_number>#Up` in
                // `CalibEdgeCircleCaliper.ini`. The values are taken by position: two ints, then
                // five doubles, then three strings. A section with fewer than ten values throws,
                // and the catch below wraps that in an ApplicationException.
                IniFileHelper.IniHelper.GetAllKeyValues(serial_number + "#" + Enum.GetName(typeof(CaliEnum), CaliEnum.Up), out keys, out Values, fullPath + "//CalibEdgeCircleCaliper.ini");
                CaliperParams Caliper_param = new CaliperParams(Int32.Parse(Values[0]), Int32.Parse(Values[1]), Double.Parse(Values[2]), Double.Parse(Values[3]), Double.Parse(Values[4]), Double.Parse(Values[5]), Double.Parse(Values[6]), Values[7], Values[8], Values[9]);
                // The same section name is read from the second INI file, overwriting keys and
                // Values. Five values are expected, in the order Alpha, Low, High, LtDk,
                // Circularity.
                IniFileHelper.IniHelper.GetAllKeyValues(serial_number + "#" + Enum.GetName(typeof(CaliEnum), CaliEnum.Up), out keys, out Values, fullPath + "//CalibEdgeCircleParams.ini");
                EdgeCircleParams EdgeCircle_Param = new EdgeCircleParams();
                EdgeCircle_Param.Alpha = Double.Parse(Values[0]);
                EdgeCircle_Param.Low = Double.Parse(Values[1]);
                EdgeCircle_Param.High = Double.Parse(Values[2]);
                EdgeCircle_Param.LtDk = Values[3];
                EdgeCircle_Param.Circularity = Double.Parse(Values[4]);

                // `as` yields null if the stored calibration is not a SensorPix, so `pix.Xdet`
                // would then throw into the catch.
                SensorPix pix = CalibManager.Get_Calib_Object(serial_number, (int)CaliEnum.Up) as SensorPix;
                // Converts the mark size from real units to pixels using the magnitude of Xdet
                // only. For example, mark_size 0.5 with Xdet -0.005 gives 100 pixels.
                double markSizePix = mark_size / Math.Abs(pix.Xdet);
                List<Point> Points;
                // Half the pixel mark size is passed, so it acts as a radius for the circle
                // search.
                if (!get_circle_centPts(image, EdgeCircle_Param, Caliper_param, markSizePix * 0.5, out Points))
                {
                    // On detection failure the frame is dumped as a timestamped bmp and the error
                    // is logged. The method then returns false with all four out arrays still
                    // null.
                    Image = image.ToMvpImage1();
                    Image.MvpWriteImage(@"D:/algorithm/" + DateTime.Now.ToString("dd_HH-mm-ss-f") + "_模拟打件飞拍异常图片.bmp");
                    ErrorLog.Instance.WriteErrorLog("模拟打件飞拍识别异常！");
                    Image.Dispose();
                    return false;
                }
                else
                {
                    // Point.X holds the image row and Point.Y the column, which matches the
                    // row/column order of the region test below.
                    double[] PosRows = Points.Select(pt => pt.X).ToArray();
                    double[] PosCols = Points.Select(pt => pt.Y).ToArray();
                    int Point_Num = Points.Count;
                    List<double> PosCol_NoOverlap = new List<double>();
                    List<double> PosRow_NoOverlap = new List<double>();
                    List<double> PosCol_Overlap = new List<double>();
                    List<double> PosRow_Overlap = new List<double>();
                    double ImageWidth = image.Width;
                    double ImageHeight = image.Height;

                    // Setup RoiRgn To Filter PosCol/PosRow For Each Direction
                    double a = 2;
                    // Builds an inner rectangle whose margins are twice the overlap fraction.
                    // Height and overlapY bound rows, while width and overlapX bound columns. For
                    // example, height 3000 with overlapY 0.1 gives rows 600 to 2400, and width
                    // 4000 with overlapX 0.05 gives columns 400 to 3600.
                    double R_MinX = image.Height * overlapY * a;
                    double R_MinY = image.Width * overlapX * a;
                    double R_MaxX = image.Height * (1 - overlapY * a);
                    double R_MaxY = image.Width * (1 - overlapX * a);
                    OverlapXInRoi = new MvkDotNet.Region.Params.MvpRegions(R_MinX, R_MinY, R_MaxX, R_MaxY);
                    // Setup End
                    for (int n = 0; n < Point_Num; n++)
                    {
                        // A flag of 1 means the centre lies inside the inner rectangle. Any other
                        // value sends the point to the edge-band branch.
                        int flag = OverlapXInRoi.MvpTestRegionPoint((int)(Points[n].X), (int)(Points[n].Y));
                        Point Cur_Target;
                        /// 计算飞拍相对于第一次对位的视野偏移量
                        _vision_calib.get_real_by_pixel(serial_number, serial_number, cur_ruler, new Point(Points[n].X, Points[n].Y), out Cur_Target);
                        // Real X is stored as a column and real Y as a row, so the out arrays keep
                        // the row/column naming.
                        if (flag == 1)
                        {
                            PosRow_NoOverlap.Add(Cur_Target.Y);
                            PosCol_NoOverlap.Add(Cur_Target.X);
                        }
                        else
                        {
                            // Edge-band points are kept only if they lie at least 1.5 mark sizes
                            // from all four image borders. With markSizePix 100, a centre must be
                            // 150 pixels or more from each edge, which drops marks cut by the
                            // frame.
                            if (Points[n].X >= markSizePix * 1.5 && (ImageHeight - Points[n].X) >= markSizePix * 1.5 && Points[n].Y >= markSizePix * 1.5 && (ImageWidth - Points[n].Y) >= markSizePix * 1.5)
                            {
                                PosRow_Overlap.Add(Cur_Target.Y);
                                PosCol_Overlap.Add(Cur_Target.X);
                            }
                        }
                    }
                    // Any of the four arrays may be empty if no centre falls in its set; the
                    // method still returns true.
                    unique_rows = PosRow_NoOverlap.ToArray();
                    unique_cols = PosCol_NoOverlap.ToArray();
                    overlap_rows = PosRow_Overlap.ToArray();
                    overlap_cols = PosCol_Overlap.ToArray();
                    OverlapXInRoi.Dispose();
                    return true;
                }

            }
            catch (Exception ex)
            {
                // Disposes whatever was created and rethrows as ApplicationException carrying the
                // full text of the original exception.
                OverlapXInRoi?.Dispose();
                Image?.Dispose();
                throw new ApplicationException(ex.ToString());
            }
        }
        /// <summary>
        /// 模拟打件 up/down对象偏移
        /// </summary>
        /// <param name="imageUp"></param>
        /// <param name="imageDown"></param>
        /// <param name="serial_number"></param>
        /// <param name="cur_ruler"></param>
        /// <param name="in_circle_real"></param>
        /// <param name="out_circle_real"></param>
        /// <returns></returns>
        public bool get_aligncalib_pos(Camera imageUp, Camera imageDown, string serial_number, Point cur_ruler, out Point in_circle_real, out Point out_circle_real)
        {
            in_circle_real = null;
            out_circle_real = null;
            MvkDotNet.Common.Params.MvpImage ImageUp = null;
            MvkDotNet.Common.Params.MvpImage RoiUp = null;
            MvkDotNet.Common.Params.MvpImage ImageDown = null;
            MvkDotNet.Common.Params.MvpImage RoiDown = null;
            MvkDotNet.MvpContour.Params.MvpContours PreContours = null;
            MvkDotNet.MvpContour.Params.MvpContours OverlapXInContours = null;
            MvkDotNet.Region.Params.MvpRegions RoiUpRegion = null;
            MvkDotNet.Region.Params.MvpRegions RoiDownRegion = null;
            MvkDotNet.Region.Params.MvpRegions PreRegions = null;
            MvkDotNet.Region.Params.MvpRegions ConnectedRegions = null;
            MvkDotNet.Region.Params.MvpRegions SelectedRegions = null;
            MvkDotNet.Region.Params.MvpRegions TransedRegions = null;
            MvkDotNet.Region.Params.MvpRegions PreRegionsDown = null;
            MvkDotNet.Region.Params.MvpRegions SelectedRegionsDown = null;
            MvkDotNet.Region.Params.MvpRegions ConnectedRegionsDown = null;
            MvkDotNet.Region.Params.MvpRegions TransedRegionsDown = null;
            try
            {

                // The ROI pair is chosen by frame width. A width of 5328 uses the first fixed
                // rectangles, and every other width uses the second pair.
                if (imageUp.Width == 5328)
                {
                    RoiUpRegion = new MvkDotNet.Region.Params.MvpRegions(2211.02, 2569.86, 2398.32, 2761.96);
                    RoiDownRegion = new MvkDotNet.Region.Params.MvpRegions(2114.99, 2462.84, 2497.17, 2859.17);
                }
                else
                {
                    RoiUpRegion = new MvkDotNet.Region.Params.MvpRegions(1449.5, 1991.6, 1546.9, 2107);
                    RoiDownRegion = new MvkDotNet.Region.Params.MvpRegions(1406, 1951, 1595, 2145);
                }
                ImageUp = imageUp.ToMvpImage1();
                // Restricting the domain to the ROI confines the threshold and blob steps to the
                // expected mark area.
                RoiUp = ImageUp.MvpReduceDomain(RoiUpRegion);
                int MvpThresh;
                // Otsu thresholding keeps the dark part of the up frame; the down frame below
                // keeps the light part instead.
                PreRegions = RoiUp.MvpBinaryThreshold(MvkDotNet.Region.Params.ESeparatemethodType.EM_OTSU, MvkDotNet.Region.Params.ESeparateLighType.ESL_DARK, out MvpThresh);
                ConnectedRegions = PreRegions.MvpConnection();
                // Connected blobs are filtered by circularity with parameter 70, then replaced by
                // their convex hulls. The smallest enclosing circle of the hull gives the seed
                // circle.
                SelectedRegions = ConnectedRegions.MvpSelectShapeStd(MvkDotNet.Region.Params.ERegionSelectShapeType.ESST_MAX_CIRCULARITY, 70);
                TransedRegions = SelectedRegions.MvpShapeTrans(MvkDotNet.Region.Params.ERegionShapeType.RIST_CONVEX);
                TransedRegions.MvpSmallestCircle(out double[] Row, out double[] Col, out double[] Radius);
                // Only the first region's circle is used. If no region survives, indexing element
                // 0 throws into the catch.
                Circle circle = new Circle(Row[0], Col[0], Radius[0]);
                // 拟合
                Caliper Caliper = new Caliper();
                // Caliper settings here are fixed in code, unlike get_upcalib_pos, which reads
                // them from INI files.
                CaliperParams caliperParam = new CaliperParams(100, 50, 2, 50, 20, 20, 0.45, "all", "all", "bicubic");

                // The first caliper result is taken as the centre, given as row then column.
                Caliper.CaliperTool(imageUp, circle, caliperParam, out double[] Selected_Row_list, out double[] result_Col_list, out double[] result_angel_list);
                ///模拟打件相对于第一次对位的视野偏移量；
                _vision_calib.get_real_by_pixel(serial_number, serial_number, cur_ruler, new Point(Selected_Row_list[0], result_Col_list[0]), out in_circle_real);
                ImageDown = imageDown.ToMvpImage1();
                RoiDown = ImageDown.MvpReduceDomain(RoiDownRegion);
                PreRegionsDown = RoiDown.MvpBinaryThreshold(MvkDotNet.Region.Params.ESeparatemethodType.EM_OTSU, MvkDotNet.Region.Params.ESeparateLighType.ESL_LIGHT, out MvpThresh);
                ConnectedRegionsDown = PreRegionsDown.MvpConnection();
                SelectedRegionsDown = ConnectedRegionsDown.MvpSelectShapeStd(MvkDotNet.Region.Params.ERegionSelectShapeType.ESST_MAX_CIRCULARITY, 70);
                TransedRegionsDown = SelectedRegionsDown.MvpShapeTrans(MvkDotNet.Region.Params.ERegionShapeType.RIST_CONVEX);
                TransedRegionsDown.MvpSmallestCircle(out Row, out Col, out Radius);
                // The down-camera pass repeats the up pipeline on its own ROI with light polarity,
                // reusing the Row/Col/Radius and circle variables.
                circle = new Circle(Row[0], Col[0], Radius[0]);
                Caliper = new Caliper();
                caliperParam = new CaliperParams(100, 50, 2, 50, 20, 20, 0.45, "all", "all", "bicubic");
                Caliper.CaliperTool(imageDown, circle, caliperParam, out double[] selected_Row_list1, out double[] result_Col_list1, out double[] result_angel_list1);
                _vision_calib.get_real_by_pixel(serial_number, serial_number, cur_ruler, new Point(selected_Row_list1[0], result_Col_list1[0]), out out_circle_real);
                ImageUp.Dispose();
                RoiUp.Dispose();
                ImageDown.Dispose();
                RoiDown.Dispose();
                RoiUpRegion.Dispose();
                RoiDownRegion.Dispose();
                PreRegions.Dispose();
                ConnectedRegions.Dispose();
                SelectedRegions.Dispose();
                TransedRegions.Dispose();
                PreRegionsDown.Dispose();
                ConnectedRegionsDown.Dispose();
                SelectedRegionsDown.Dispose();
                TransedRegionsDown.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                ImageUp?.Dispose();
                RoiUp?.Dispose();
                ImageDown?.Dispose();
                RoiDown?.Dispose();
                PreContours?.Dispose();
                OverlapXInContours?.Dispose();
                RoiUpRegion?.Dispose();
                RoiDownRegion?.Dispose();
                PreRegions?.Dispose();
                ConnectedRegions?.Dispose();
                SelectedRegions?.Dispose();
                TransedRegions?.Dispose();
                PreRegionsDown?.Dispose();
                ConnectedRegionsDown?.Dispose();
                SelectedRegionsDown?.Dispose();
                TransedRegionsDown?.Dispose();
                // Rethrows the caught exception object itself, so callers see the original type
                // rather than a wrapped one.
                throw ex;
            }
        }
        /// <summary>
        /// 拟合圆
        /// </summary>
        /// <param name="image"></param>
        /// <param name="caliper"></param>
        /// <param name="mvpCircle"></param>
        /// <returns></returns>
        private bool CaliperFindCircle(Camera image, CaliperParams caliper, MvkDotNet.Common.Params.MvpCircle mvpCircle, out MvkDotNet.Common.Params.MvpCircle cliperCircle)
        {
            // A default circle is returned whenever the tool reports an error, since the result is
            // assigned regardless of the error codes.
            cliperCircle = new MvkDotNet.Common.Params.MvpCircle();
            try
            {
                {
                    var mvpImage = image.ToMvpImage1();

                    //1.设置拟合圆的配置参数
                    var findCircleTool = new MvkDotNet.Location.FindCircle.FindCircleToolEx(0, 0);
                    var findCircleCongif = new MvkDotNet.Location.FindCircle.Params.MvpFcConfigParam(); //拟合终端运行配置参数
                    // Reads the tool's current configuration first, so fields not set below keep
                    // their existing values.
                    var errorInfoGetCongif = findCircleTool.mvpFcGetConfig(ref findCircleCongif);

                    findCircleCongif.ignoreNum = 0;
                    findCircleCongif.nCaliper = caliper.NumMeasures;
                    findCircleCongif.searchDir = 0;
                    // Search and projection lengths are truncated to int from the caliper's first
                    // and second measure lengths.
                    findCircleCongif.searchLen = (int)caliper.MeasureLength1;
                    findCircleCongif.ProjectedLen = (int)caliper.MeasureLength2;

                    // The expected arc is the full 360 degrees around the seed circle, so calipers
                    // are spread over the whole circumference.
                    findCircleCongif.expectedArc = new MvkDotNet.Common.Params.MvpArc() { cx = mvpCircle.cx, cy = mvpCircle.cy, radius = mvpCircle.radius, angleStart = 0.0f, angleSpan = 360.0f };

                    findCircleCongif.cpConfig.edgeMode = MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpEdgeMode.eSingleEdge;
                    MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpEdgePolarity edgeSingle;
                    // "positive" maps to light-on-dark and "negative" to dark-on-light. Any other
                    // string, such as "all", searches all edges.
                    if (caliper.MeasureTransition == "positive") edgeSingle = MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpEdgePolarity.eLightOnDark;
                    else if (caliper.MeasureTransition == "negative") edgeSingle = MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpEdgePolarity.eDarkOnLight;
                    else edgeSingle = MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpEdgePolarity.eAllEdge;
                    findCircleCongif.cpConfig.edgeSingle = edgeSingle;
                    // The double-edge polarity pair is set even though edgeMode selects
                    // single-edge search.
                    findCircleCongif.cpConfig.edgeDouble = new MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpEdgePolarity[] { MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpEdgePolarity.eLightOnDark, MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpEdgePolarity.eAllEdge };
                    findCircleCongif.cpConfig.method = MvkDotNet.MeasureTool.CaliperTool.Params.MvpCpScoringMethod.eMaximum;
                    // The contrast threshold is truncated to int from the caliper's measure
                    // threshold.
                    findCircleCongif.cpConfig.contrastThresh = (int)caliper.MeasureThreshold;
                    var errorInfo = findCircleTool.mvpFcSetConfig(ref findCircleCongif);

                    //2.执行拟合操作
                    var findCircleParam = new MvkDotNet.Location.FindCircle.Params.MvpFcProcessParamEx();
                    findCircleParam.image = mvpImage;
                    var findCircleRslt = new MvkDotNet.Location.FindCircle.Params.MvpFcProcessResultEx();
                    var errorInfoProcess = findCircleTool.mvpFcProcess(ref findCircleParam, ref findCircleRslt);
                    cliperCircle = findCircleRslt.circle;
                    findCircleTool.Dispose();
                    mvpImage.Dispose();
                    // Returns true only when reading the config, writing it and running the
                    // process all return error code 0.
                    return errorInfoGetCongif == 0 && errorInfo == 0 && errorInfoProcess == 0;
                }
            }
            catch (Exception ex)
            {
                // Any thrown exception is wrapped with a circle-fit failure prefix.
                throw new ApplicationException("【拟合圆失败】" + ex.ToString());
            }
        }
        /// <summary>
        /// 模拟打件偏移量
        /// </summary>
        /// <param name="path"></param>
        /// <param name="in_reals"></param>
        /// <param name="out_reals"></param>
        /// <returns></returns>
        public bool save_pos_offsets(string path, List<Point> in_reals, List<Point> out_reals)
        {
            try
            {
                // An empty in_reals returns false without touching the file. out_reals must hold
                // at least as many entries as in_reals, or indexing throws and is wrapped below.
                if (in_reals.Count() == 0) return false;
                string path_file = Path.Combine(path, "CalibPosOffsets.txt");
                // Creating and closing the file first empties it, so the appending writer starts
                // from an empty file on every call.
                File.Create(path_file).Close();
                using (StreamWriter sw = new StreamWriter(path_file, true))
                {
                    for (int i = 0; i < in_reals.Count(); i++)
                    {
                        // Each line holds in X, in Y, out X, out Y, then in minus out for X and Y,
                        // with a trailing tab. For example, in (1.2, 3.4) and out (1.0, 3.5) give
                        // differences of about 0.2 and -0.1.
                        sw.WriteLine(in_reals[i].X.ToString() + "\t" + in_reals[i].Y.ToString() + "\t" +
                            out_reals[i].X.ToString() + "\t" + out_reals[i].Y.ToString() + "\t" +
                            ((in_reals[i].X - out_reals[i].X).ToString()) + "\t" + ((in_reals[i].Y - out_reals[i].Y).ToString()) + "\t");

                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                throw new ApplicationException("保存模拟打件验证数据失败！" + ex.ToString());
            }
        }
        /// <summary>
        /// diepitch 计算
        /// </summary>
        /// <param name="image"></param>
        /// <param name="file_dirctory"></param>
        /// <param name="serial_number"></param>
        /// <param name="roi"></param>
        /// <param name="DieXPitch"></param>
        /// <param name="DieYPitch"></param>
        /// <param name="ModelRect">芯片方框</param>
        /// <returns></returns>
        public bool CalDiePitch(Camera image, string file_dirctory, string serial_number, Rectangle1 roi, out double DieXPitch, out double DieYPitch, out List<Rectangle1> ModelRect)
        {
            // Both pitches stay -1 and ModelRect stays null unless the calculation completes.
            DieXPitch = -1; DieYPitch = -1;
            ModelRect = null;
            MvkDotNet.Region.Params.MvpRegions RoiRgn = null;
            MvkDotNet.Common.Params.MvpImage MvpImg = null;
            try
            {
                SensorPix Up_Calib = CalibManager.Get_Calib_Object(serial_number, (int)CaliEnum.Up) as SensorPix;
                double h = image.Height;
                double w = image.Width;

                // Template matching over the whole image fills parallel row, column, angle and
                // score arrays, plus the matched rectangles.
                if (!WaferRecips.Instance.match_multi_0bject(image, file_dirctory, out double[] rows, out double[] cols, out double[] angles, out double[] scors, out ModelRect))
                {
                    ErrorLog.Instance.WriteErrorLog("模板识别失败!");
                    return false;
                }

                // The ROI is built from the start and end fields in the same argument order as the
                // row/column point test below.
                RoiRgn = new MvkDotNet.Region.Params.MvpRegions(roi.Start_X, roi.Start_Y, roi.End_X, roi.End_Y);
                MvpImg = image.ToMvpImage1();
                List<Point> Model_Matched = new List<Point>();

                for (int i = 0; i < cols.Length; i++)
                {
                    int flag = RoiRgn.MvpTestRegionPoint((int)rows[i], (int)cols[i]);
                    if (flag == 1)
                    {
                        // Points are stored as (column, row), so X here is a column. This is the
                        // reverse of get_upcalib_pos.
                        Model_Matched.Add(new Point(cols[i], rows[i]));
                    }
                }
                // Exactly four matches inside the ROI are required. Otherwise the exception is
                // caught below, the original message goes only to the log, and callers receive a
                // generic failure exception.
                if (Model_Matched.Count != 4)
                {
                    MvpImg.Dispose();
                    RoiRgn.Dispose();
                    throw new Exception("请框选四个芯片");
                }

                // Each match is classed by comparing it with the mean of the four. A point on the
                // mean X counts as not left, and a larger Y counts as bottom. If two points fall
                // in one class, the later one overwrites the first and another corner keeps its
                // default Point.
                double avg_x = Model_Matched.Average(p => p.X);
                double avg_y = Model_Matched.Average(p => p.Y);
                Point LT_DIE_POINT = new Point(), RT_DIE_POINT = new Point(), LB_DIE_POINT = new Point(), RB_DIE_POINT = new Point();
                foreach (Point p in Model_Matched)
                {
                    bool left = p.X < avg_x, bottom = p.Y > avg_y;
                    if (left && bottom) LT_DIE_POINT = p;
                    else if (!left && bottom) RT_DIE_POINT = p;
                    else if (left && !bottom) LB_DIE_POINT = p;
                    else RB_DIE_POINT = p;
                }

                // Horizontal pairs are averaged and scaled by Xdet. For example, X spans 100 to
                // 600 and 102 to 598 average 498 pixels, which times Xdet 0.01 gives 4.98. The Y
                // pitch uses vertical pairs and Ydet in the same way.
                DieXPitch = Math.Abs((Math.Abs(RT_DIE_POINT.X - LT_DIE_POINT.X) + Math.Abs(RB_DIE_POINT.X - LB_DIE_POINT.X)) / 2 * Up_Calib.Xdet);
                DieYPitch = Math.Abs((Math.Abs(LB_DIE_POINT.Y - LT_DIE_POINT.Y) + Math.Abs(RB_DIE_POINT.Y - RT_DIE_POINT.Y)) / 2 * Up_Calib.Ydet);

                MvpImg.Dispose();
                RoiRgn.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                MvpImg?.Dispose();
                RoiRgn?.Dispose();
                ErrorLog.Instance.WriteErrorLog("diepitch计算失败" + ex.ToString()); throw new Exception("diepitch计算失败");
            }

        }
        /// <summary>
        /// Keeps matches whose rounded row/column test is nonzero against Roi, keeping angles
        /// aligned with their points. It returns true whenever it completes. org_cols and
        /// org_angles must be at least as long as org_rows.
        /// </summary>
        private bool select_target_points(MvkDotNet.Region.Params.MvpRegions Roi, double[] org_rows, double[] org_cols, double[] org_angles, out double[] mid_rows, out double[] mid_cols, out double[] mid_angles)
        {
            try
            {
                List<double> org_row = new List<double>();
                List<double> org_col = new List<double>();
                List<double> org_angle = new List<double>();
                for (int i = 0; i < org_rows.Length; i++)
                {
                    int flag = Roi.MvpTestRegionPoint((int)org_rows[i], (int)org_cols[i]);
                    if (flag != 0)
                    {
                        org_row.Add(org_rows[i]); org_col.Add(org_cols[i]); org_angle.Add(org_angles[i]);
                    }
                }
                mid_rows = org_row.ToArray(); mid_cols = org_col.ToArray(); mid_angles = org_angle.ToArray();
                return true;
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
