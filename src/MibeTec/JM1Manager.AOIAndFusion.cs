/*
 * Wraps the machine's vision, calibration and wafer-stage fusion objects behind one process-wide
 * JM1Manager singleton. Most public methods pass their arguments to the shared _galvavo_aoi or
 * _wafer_Stage_Fusion instance and return true when the call completes; any exception reaches the
 * caller, either unchanged or rewrapped after logging. Solder and pad detection report pixel
 * centres, which become real coordinates through get_real_by_pixel only when detection returns
 * AOIErrorType.Normal. CalAlignDeg, CliperCircle and cal_die_mean work on images directly with Mvp
 * region and caliper tools. FillCalibData repairs a square calibration grid from neighbours found
 * by FindNearestTruePoints. Save and Load move the vision, wafer stage and fusion calibrations to
 * and from a directory.
 */
using GALVAVO;
using GALVAVO.JM1Params;
using GALVAVO.Recheck;
using GALVAVO.SemiCalib;
using GALVAVO.VisionModule;
using MvkDotNet.Common;
using MvkDotNet.Common.Params;
using MvkDotNet.Fitting.Params;
using MvkDotNet.Location.FindCircle;
using MvkDotNet.Location.FindCircle.Params;
using MvkDotNet.MeasureTool.CaliperTool.Params;
using MvkDotNet.MeasureTool.mvpFitLine;
using MvkDotNet.MeasureTool.MvpMeasureTool;
using MvkDotNet.Region.Params;
using SemiconductorVisionAlgorithm.SemiCaliper;
using SemiconductorVisionAlgorithm.SemiComAlgorithm;
using SemiconductorVisionAlgorithm.SemiParams;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MibeTec
{
    public partial class JM1Manager
    {
        /// <summary>
        /// Calibration and algorithm objects owned by the manager; Load replaces _vision_calib,
        /// _wafer_stage_calib and _wafer_Stage_Fusion with freshly loaded instances, while
        /// _semi_calib is only copied across.
        /// </summary>
        VisionCalib _vision_calib = new VisionCalib();
        ProductCalib _semi_calib = new ProductCalib();
        WaferStageCalib _wafer_stage_calib = new WaferStageCalib();
        GenCroodMap _gen_crood_map = new GenCroodMap();
        private VisionRecheck _vision_recheck = new VisionRecheck();
        private WaferStageFusion _wafer_Stage_Fusion = new WaferStageFusion();
        /// <summary>
        /// Single AOI engine shared by every solder, pad and wafer mark method below, so parameters
        /// set through one method are held by this object for the later calls.
        /// </summary>
        JM1AOI _galvavo_aoi = new JM1AOI();
        /// <summary>
        /// Marked volatile so the unlocked first read in Instance sees a fully constructed manager
        /// published by another thread.
        /// </summary>
        private volatile static JM1Manager _Jm1Manager;

        MvpFitLineTool mvpFitLineTool = new MvpFitLineTool();
        MvpMeasureTool mvpMeasureTool = new MvpMeasureTool();
        /// <summary>
        /// Lazily creates the singleton with double-checked locking on obj.
        /// </summary>
        public static JM1Manager Instance
        {
            get
            {
                // Fast path: once the instance exists, callers return it without taking the lock.
                if (_Jm1Manager == null)
                {
                    lock (obj)
                    {
                        // Checked again inside the lock because two threads can both pass the
                        // outer test; without it each would build its own manager and one would be
                        // lost.
                        if (_Jm1Manager == null)
                        {
                            _Jm1Manager = new JM1Manager();
                        }
                    }
                }
                return _Jm1Manager;
            }
        }
        /// <summary>
        /// 设置锡膏检测参数
        /// </summary>
        /// <param name="AOIparams"></param>
        /// <param name="modelPic"></param>
        /// <param name="searchRect"></param>
        /// <returns></returns>
        public bool SetAOIParams(List<double> AOIparams, List<string> modelPic, List<Rectangle1> searchRect)
        {
            // True is returned only when the AOI call completes; any exception it raises is
            // rethrown to the caller, so this method never returns false.
            try
            {
                this._galvavo_aoi.SetSolderAOIParams(AOIparams, modelPic, searchRect);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 设置焊盘Map
        /// </summary>
        /// <param name="_oriPadMap"></param>
        /// <returns></returns>
        public bool SetPadMap(Dictionary<int, Dictionary<int, RecheckDiePoint>> _oriPadMap)
        {
            try
            {
                // The outer key and inner key of the map index a die point; the dictionary is
                // handed to the AOI object as the original pad layout.
                this._galvavo_aoi.SetOriPadPos(_oriPadMap);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 获取焊锡中心
        /// </summary>
        /// <param name="camera"></param>
        /// <param name="serial_number"></param>
        /// <param name="curRuler"></param>
        /// <param name="isSave"></param>
        /// <param name="imagePath"></param>
        /// <param name="solderRealPos"></param>
        /// <param name="solderPixPos"></param>
        /// <param name="solderCircle"></param>
        /// <param name="rect"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool GetSolderCenter(Camera camera, string serial_number, Point curRuler, bool isSave, string imagePath, out Point solderRealPos, out Point solderPixPos, out List<Circle> solderCircle, out Rectangle1 rect, out AOIErrorType error)
        {
            // C# requires out parameters to be assigned before any return; the detection call
            // overwrites them, and solderRealPos keeps this default Point when detection is not
            // Normal.
            solderRealPos = new Point();
            solderPixPos = new Point();
            solderCircle = new List<Circle>();
            rect = new Rectangle1();
            try
            {
                // Detection failures arrive through error instead of an exception, and the method
                // still returns true, so callers must check error rather than the return value.
                error = this._galvavo_aoi.GetSolderPosBlob(camera, isSave, imagePath, out solderPixPos, out solderCircle, out rect);
                if (error == AOIErrorType.Normal)
                {
                    // serial_number is passed as both leading arguments of get_real_by_pixel,
                    // together with curRuler and the pixel centre, to produce the real coordinate.
                    this.get_real_by_pixel(serial_number, serial_number, curRuler, solderPixPos, out solderRealPos);
                }
                return true;
            }
            catch (Exception e)
            {
                // The full exception text goes only to the error log; the caller receives a new
                // exception carrying the fixed message.
                ErrorLog.Instance.WriteErrorLog("计算锡膏坐标失败" + e.ToString());
                throw new Exception("计算锡膏坐标失败");
            }
        }
        /// <summary>
        /// 计算锡膏中心Affine
        /// </summary>
        /// <param name="padRealPos"></param>
        /// <param name="solderRealPos"></param>
        /// <returns></returns>
        public bool CalSolderAffine(List<Point> padRealPos, List<Point> solderRealPos)
        {
            try
            {
                // Both point lists go to the AOI object, which builds the solder affine matrix
                // from them, so entries must line up index by index.
                this._galvavo_aoi.SetSolderAffineMatrix(padRealPos, solderRealPos);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 获取锡膏Map
        /// </summary>
        /// <param name="Map"></param>
        /// <returns></returns>
        public bool GetSolderPos(out Dictionary<int, Dictionary<int, RecheckDiePoint>> Map)
        {
            try
            {
                // Map is assigned by the AOI call; if that call throws, the exception propagates
                // and no map is returned.
                this._galvavo_aoi.GetSolderMap(out Map);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 设置焊盘参数
        /// </summary>
        /// <param name="AOIparams"></param>
        /// <param name="searchRoi"></param>
        /// <returns></returns>
        public bool SetPadParams(List<double> AOIparams, Rectangle1 searchRoi)
        {
            try
            {
                // Pad search parameters and ROI are stored in the shared AOI object for later
                // GetPadCenter calls.
                this._galvavo_aoi.SetPadAOIParams(AOIparams, searchRoi);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 获取焊盘位置
        /// </summary>
        /// <param name="image"></param>
        /// <param name="serial_number"></param>
        /// <param name="isSave"></param>
        /// <param name="imagePath"></param>
        /// <param name="curRuler"></param>
        /// <param name="curPadRealPos"></param>
        /// <param name="curPadPix"></param>
        /// <param name="Lines"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool GetPadCenter(Camera image, string serial_number, bool isSave, string imagePath, Point curRuler, out Point curPadRealPos, out Point curPadPix, out List<LineSeg> Lines, out AOIErrorType error)
        {
            // Defaults for the outputs; curPadRealPos stays at this value whenever pad detection
            // does not report Normal.
            curPadRealPos = new Point();
            curPadPix = new Point();
            Lines = new List<LineSeg>();
            try
            {
                // As with solder detection, the outcome is in error and the method returns true
                // either way.
                error = this._galvavo_aoi.GetPadPosBlob(image, isSave, imagePath, out curPadPix, out Lines);
                if (error == AOIErrorType.Normal)
                {
                    // Pixel-to-real conversion runs only for a Normal result, using the same
                    // serial_number for both identifier arguments.
                    get_real_by_pixel(serial_number, serial_number, curRuler, curPadPix, out curPadRealPos);
                }
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("计算焊盘坐标失败" + e.ToString());
                throw new Exception("计算焊盘坐标失败");
            }
        }
        /// <summary>
        /// 计算逃逸仿射矩阵
        /// </summary>
        /// <param name="padRealPos"></param>
        /// <param name="curPadRealPos"></param>
        /// <returns></returns>
        public bool CalPadAffine(List<Point> padRealPos, List<Point> curPadRealPos)
        {
            try
            {
                // Pad affine matrix is built from matching reference and current real positions,
                // index by index.
                this._galvavo_aoi.SetPadAffineMatrix(padRealPos, curPadRealPos);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 获取焊盘逃逸后Map
        /// </summary>
        /// <param name="Map"></param>
        /// <returns></returns>
        public bool GetPadMap(out Dictionary<int, Dictionary<int, RecheckDiePoint>> Map)
        {
            try
            {
                // Returns the pad map held by the AOI object after the affine step.
                this._galvavo_aoi.GetCurPadMap(out Map);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 设置检测Wafermark参数
        /// </summary>
        /// <param name="AOIparams"></param>
        /// <param name="AOIparams1"></param>
        /// <param name="Mat"></param>
        /// <returns></returns>
        public bool SetWaferMarkParams(List<int> AOIparams, List<double> AOIparams1, int[] Mat)
        {
            try
            {
                // Integer parameters, double parameters and the Mat array are stored as given in
                // the AOI object before CheckWaferMark runs.
                this._galvavo_aoi.SetWaferMarkAOIParams(AOIparams, AOIparams1, Mat);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// 检查wafermark位置
        /// </summary>
        /// <param name="modelPath"></param>
        /// <param name="savePath"></param>
        /// <param name="isSave"></param>
        /// <param name="Index"></param>
        /// <param name="rows"></param>
        /// <param name="cols"></param>
        /// <param name="startpt"></param>
        /// <param name="grayMat"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public bool CheckWaferMark(string modelPath, string savePath, bool isSave, int Index, double[] rows, double[] cols, Point startpt, out int[] grayMat, out AOIErrorType error)
        {

            try
            {
                // Both error and grayMat are assigned by this call; no defaults are needed because
                // the catch path always throws.
                error = this._galvavo_aoi.CheckWaferMark(modelPath, savePath, isSave, Index, rows, cols, startpt, out grayMat);
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
        /// <summary>
        /// / 计算当前图像角度
        /// </summary>
        /// <param name="image"></param>
        /// <param name="roi"></param>
        /// <param name="deg"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool CalAlignDeg(Camera image, Rectangle1 roi, out double deg)
        {
            // Set before the try so the out parameter is assigned; the value returned comes from
            // CalculateLineDeg.
            deg = 0;
            try
            {
                // Image pipeline: restrict to ROI, threshold, fill, close, split into blobs, keep
                // round blobs, refine each with a caliper, fit a line through the centres and turn
                // its orientation into degrees.
                var mvpImage = image.ToMvpImage1();
                // ROI is given by its start and end corners.
                MvpRegions region = new MvpRegions(roi.Start_X, roi.Start_Y, roi.End_X, roi.End_Y);
                MvpImage reducdeImage = mvpImage.MvpReduceDomain(region);
                // Otsu picks the threshold automatically and the light side is kept; the computed
                // threshold value is discarded.
                MvpRegions binary = reducdeImage.MvpBinaryThreshold(ESeparatemethodType.SEPARATE_OTSU, ESeparateLighType.SEPARATE_LIGH_LIGHT, out var _);
                // Filling holes turns ring-shaped blobs into solid discs so the circularity test
                // below sees their full shape.
                MvpRegions fillup = binary.MvpFillUp();
                // Closing with a circle of radius 20 joins nearby fragments and smooths edges
                // before the blobs are separated.
                MvpRegions closingCircle = fillup.MvpClosingCircle(20);
                MvpRegions connectRegion = closingCircle.MvpConnection();
                // Keeps only blobs whose circularity lies between 0.9 and 1 and whose area is
                // between 300 and 9999999999, so irregular or tiny regions are dropped.
                MvpRegions selectRegion = connectRegion.MvpSelectShape(
                    new ERegionType[]
                    {
                                ERegionType.Circularity,
                                ERegionType.Area,
                    },
                    0,
                    new double[] { 0.9, 300 },
                    new double[] { 1, 9999999999 });
                //Find Iter Circle
                List<MvpPoint2D32f> boxCenter_1 = new List<MvpPoint2D32f>();
                // Region indices in MvpSelectRegion start at 1, hence the loop from 1 to nRegions
                // inclusive.
                for (int box1Num = 1; box1Num < selectRegion.nRegions + 1; box1Num++)
                {
                    MvpRegions itrSelectRegion = selectRegion.MvpSelectRegion(box1Num);
                    // The smallest enclosing circle of a blob gives the start circle for the
                    // caliper; only the first element of each output array is used.
                    itrSelectRegion.MvpSmallestCircle(out var row, out var col, out var radius);
                    Circle cir11 = new Circle(row[0], col[0], radius[0]);
                    Caliper caperTool = new Caliper();
                    CaliperParams caliperParams = new CaliperParams(100, 50, 1.5, 50, 20, 20, 0.45, "all", "all", "bicubic");
                    // The caliper runs on the full camera image, not the ROI-reduced one, and
                    // refines the circle found from the blob.
                    caperTool.CaliperTool(image, cir11, caliperParams, out var row2, out var col2, out var circleRadius1);
                    // x holds the row and y holds the column, so the fitted line below is
                    // expressed in (row, col) order.
                    boxCenter_1.Add(new MvpPoint2D32f { x = (float)row2[0], y = (float)(col2[0]) });
                    itrSelectRegion.Dispose();
                }
                List<double> pointAxiX = new List<double>();
                List<double> pointAxiY = new List<double>();
                for (int i = 0; i < boxCenter_1.Count(); i++)
                {
                    pointAxiX.Add(boxCenter_1[i].x);
                    pointAxiY.Add(boxCenter_1[i].y);
                }
                // One line is fitted through all refined centres; its orientation is then
                // converted to the angle returned in deg.
                ComAlgorithm.Instance.FitLine(pointAxiX.ToArray(), pointAxiY.ToArray(), out var line1);
                ComAlgorithm.Instance.CalculateLineOrientation(line1.Start_X, line1.Start_Y, line1.End_X, line1.End_Y, out var linedeg1);
                ComAlgorithm.Instance.CalculateLineDeg(linedeg1, out deg);
                // Disposes every image and region made above after the angle is computed.
                mvpImage.Dispose();
                region.Dispose();
                reducdeImage.Dispose();
                binary.Dispose();
                fillup.Dispose();
                closingCircle.Dispose();
                connectRegion.Dispose();
                selectRegion.Dispose();
                return true;
            }
            catch (Exception e )
            {
                ErrorLog.Instance.WriteErrorLog("计算当前图像角度失败" + e.ToString());
                throw e;
            }
        }
        /// <summary>
        /// 卡尺找圆
        /// </summary>
        /// <param name="image"></param>
        /// <param name="mvpCircle"></param>
        /// <param name="cliperCircle"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool CliperCircle(Camera image, MvpCircle mvpCircle, out MvpCircle cliperCircle)
        {
            // The tool and image start as null so the catch block can dispose whichever of them
            // was created before a failure.
            cliperCircle = new MvpCircle();
            MvpImage mvpImage = null;
            FindCircleToolEx mvpFcTool = null;
            try
            {
                mvpImage = image.ToMvpImage1();
                mvpFcTool = new FindCircleToolEx(0, 0);
                var mvpFcCofigParm = new MvpFcConfigParam();
                // Reads the tool's current configuration first, so only the fields assigned below
                // change and the rest keep their values.
                var getRes = mvpFcTool.mvpFcGetConfig(ref mvpFcCofigParm);
                mvpFcCofigParm.ignoreNum = 5; mvpFcCofigParm.nCaliper = 30; mvpFcCofigParm.searchDir = 0;
                mvpFcCofigParm.searchLen = 20; mvpFcCofigParm.ProjectedLen = 10;
                // The expected arc is the input circle with a 360 degree span, so calipers are
                // spread around the whole circumference.
                mvpFcCofigParm.expectedArc = new MvpArc
                {
                    cx = mvpCircle.cx,
                    cy = mvpCircle.cy,
                    radius = mvpCircle.radius,
                    angleStart = 0,
                    angleSpan = 360,
                };
                // Single-edge search looks for light-to-dark transitions, and candidates are
                // scored by edge amplitude.
                mvpFcCofigParm.cpConfig.edgeMode = MvpCpEdgeMode.MVP_EDGE_NORMAL;
                mvpFcCofigParm.cpConfig.edgeSingle = MvpCpEdgePolarity.MVP_CP_EDGE_POLARITY_LIGHT_DARK;
                mvpFcCofigParm.cpConfig.edgeDouble = new MvpCpEdgePolarity[] { MvpCpEdgePolarity.MVP_CP_EDGE_POLARITY_DARK_LIGHT, MvpCpEdgePolarity.MVP_CP_EDGE_POLARITY_LIGHT_DARK };
                mvpFcCofigParm.cpConfig.method = MvpCpScoringMethod.MVP_CP_SCORING_METHOD_AMPLITUDE;
                var setRes = mvpFcTool.mvpFcSetConfig(ref mvpFcCofigParm);
                var processParam = new MvpFcProcessParamEx();
                processParam.image = mvpImage;
                MvpFcProcessResultEx processResult = new MvpFcProcessResultEx();
                // Runs on the whole image; the expected arc from the configuration decides where
                // the calipers search.
                var processRes = mvpFcTool.mvpFcProcess(ref processParam, ref processResult);
                // The result circle is copied out even when a step reported failure, so callers
                // must check the return value before using it.
                cliperCircle = processResult.circle;
                mvpFcTool.Dispose();
                mvpImage.Dispose();
                // True only when reading the configuration, writing it and processing all return
                // status 0.
                return getRes == 0 && setRes == 0 && processRes == 0;
            }
            catch (Exception e)
            {
                mvpFcTool?.Dispose();
                mvpImage?.Dispose();
                ErrorLog.Instance.WriteErrorLog("卡尺找圆失败" + e.ToString());
                throw new Exception("卡尺找圆失败");
            }
        }
        /// <summary>
        /// Scans only the cell's own row and its own column for points whose State is true,
        /// skipping the cell itself; every cell read must be non-null. ColNeighbor is the closest
        /// hit in the same row and RowNeighbor the closest in the same column. The comparison is
        /// strict, so ties go to the lower index: for col 2 with true cells at columns 0 and 4,
        /// both at offset 2, column 0 wins. An offset of -1 means no true point was found in that
        /// direction.
        /// </summary>
        public NeighborResult FindNearestTruePoints(RecheckDiePoint[,] grid, int row, int col)
        {
            int numRows = grid.GetLength(0);
            int numCols = grid.GetLength(1);

            RecheckDiePoint rowNeighbor = null;
            RecheckDiePoint colNeighbor = null;
            int minRowOffset = int.MaxValue;
            int minColOffset = int.MaxValue;

            // 检查同一行中的最近正确点
            for (int j = 0; j < numCols; j++)
            {
                if (j == col) continue;

                RecheckDiePoint point = grid[row, j];
                if (point.State)
                {
                    int offset = Math.Abs(j - col);
                    if (offset < minColOffset)
                    {
                        minColOffset = offset;
                        colNeighbor = point;
                    }
                }
            }

            // 检查同一列中的最近正确点
            for (int i = 0; i < numRows; i++)
            {
                if (i == row) continue;

                RecheckDiePoint point = grid[i, col];
                if (point.State)
                {
                    int offset = Math.Abs(i - row);
                    if (offset < minRowOffset)
                    {
                        minRowOffset = offset;
                        rowNeighbor = point;
                    }
                }
            }
            // 返回结果
            return new NeighborResult
            {
                RowNeighbor = rowNeighbor,
                ColNeighbor = colNeighbor,
                RowOffset = rowNeighbor != null ? minRowOffset : -1,
                ColOffset = colNeighbor != null ? minColOffset : -1,
            };
        }
        /// <summary>
        /// 填充标定数据
        /// </summary>
        /// <param name="Pos"></param>
        /// <param name="_wsCalibDis"></param>
        /// <param name="_wsCalbNums"></param>
        /// <param name="_fillPos"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool FillCalibData(RecheckDiePoint[,] Pos, double _wsCalibDis, int _wsCalbNums, out RecheckDiePoint[,] _fillPos)
        {
            _fillPos = new RecheckDiePoint[_wsCalbNums, _wsCalbNums];
            try
            {
                for (int i = 0; i < _wsCalbNums; i++)
                {
                    for (int j = 0; j < _wsCalbNums; j++)
                    {
                        if (Pos[i, j].State)
                        {
                            _fillPos[i, j] = new RecheckDiePoint(Pos[i, j].X, Pos[i, j].Y, false, 0);
                        }
                        else
                        {
                            // Neighbours are searched across the full dimensions of Pos, so when
                            // Pos is larger than n by n, points outside the output area can be
                            // used.
                            var neighbors = FindNearestTruePoints(Pos, i, j);
                            double calcPos_x = 0;
                            double calcPos_y = 0;
                            // A missing point needs a valid neighbour both in its row and in its
                            // column; otherwise filling stops, the error is logged and false is
                            // returned.
                            if (neighbors.RowOffset == -1 || neighbors.ColOffset == -1)
                            {
                                ErrorLog.Instance.WriteErrorLog("矩形区域标定数据填充失败未找到邻近点");
                                return false;
                            }
                            if (neighbors.RowNeighbor != null && neighbors.ColNeighbor != null)
                            {
                                int rowOffset = neighbors.RowOffset;
                                int colOffset = neighbors.ColOffset;
                                int total = rowOffset + colOffset;
                                // 距离越近权重越大
                                double rowWeight = colOffset / (double)total;
                                double colWeight = rowOffset / (double)total;
                                calcPos_x = neighbors.RowNeighbor.X * rowWeight + neighbors.ColNeighbor.X * colWeight;
                                calcPos_y = neighbors.RowNeighbor.Y * rowWeight + neighbors.ColNeighbor.Y * colWeight;

                            }
                            // The first cell ignores the weighted average and takes X from its
                            // same-row neighbour and Y from its same-column neighbour.
                            if (i == 0 && j == 0)
                            {
                                calcPos_x = neighbors.ColNeighbor.X;
                                calcPos_y = neighbors.RowNeighbor.Y;
                            }
                            _fillPos[i, j] = new RecheckDiePoint(calcPos_x, calcPos_y, false, 0);
                        }
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                // Unexpected errors such as an undersized Pos or a null cell are logged in full
                // and rethrown with only the fixed message.
                ErrorLog.Instance.WriteErrorLog("矩形区域标定数据填充失败" + e.ToString());
                throw new Exception("矩形区域标定数据填充失败");
            }
        }
        /// <summary>
        /// 计算wafer融合关系
        /// </summary>
        /// <param name="_waferTable"></param>
        /// <param name="_x11Pos"></param>
        /// <param name="_initialwsPos"></param>
        /// <param name="_x11CalibDis"></param>
        /// <param name="_wsCalibDis"></param>
        /// <param name="_wsCalbNums"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool cal_wafer_fusion(Dictionary<int, Point[,]> _waferTable, List<double> _x11Pos, Point[,] _initialwsPos, double _x11CalibDis, double _wsCalibDis, int _wsCalbNums)
        {
            try
            {
                // The table, axis positions, initial stage grid, both calibration spacings and the
                // grid count are passed unchanged to the fusion object, which holds the result for
                // later get_ws_pos calls.
                _wafer_Stage_Fusion.CalWaferStageFusionTable(_waferTable, _x11Pos, _initialwsPos, _x11CalibDis, _wsCalibDis, _wsCalbNums);
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("计算wafer融合关系失败" + e.ToString());
                throw new Exception("计算wafer融合关系失败");
            }
        }
        /// <summary>
        /// 计算WS位置
        /// </summary>
        /// <param name="ccd_id"></param>
        /// <param name="ccd_ws"></param>
        /// <param name="pad_real"></param>
        /// <param name="wafer_real"></param>
        /// <param name="ws_ruler_pos"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public bool get_ws_pos(string ccd_id, string ccd_ws, Point pad_real, Point wafer_real, out Point ws_ruler_pos)
        {
            try
            {
                // Combines both camera identifiers with the pad and wafer real points through the
                // fusion object to give the stage ruler position.
                this._wafer_Stage_Fusion.GetWsPos(ccd_id, ccd_ws, pad_real, wafer_real, out ws_ruler_pos);
                return true;
            }
            catch (Exception e)
            {
                ErrorLog.Instance.WriteErrorLog("计算WS位置失败" + e.ToString());
                throw new Exception("计算WS位置失败");
            }
        }
        /// <summary>
        /// 保存Wafer标定参数
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        public bool Save(string directory)
        {
            try
            {
                // Writes through the static singleton instead of this, so Save stores the
                // singleton's calibrations; vision, wafer stage and fusion data all go to the same
                // directory, in that order.
                _Jm1Manager._vision_calib.save_vision_calib(directory);
                _Jm1Manager._wafer_stage_calib.SaveWaferStageCalib(directory);
                _Jm1Manager._wafer_Stage_Fusion.Save(directory);
                return true;
            }
            catch (Exception e)
            {
                // Any failure comes back as an ApplicationException carrying the full text of the
                // original exception.
                throw new ApplicationException(e.ToString());
            }
        }
        /// <summary>
        /// 载入Wafer标定参数
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        /// <exception cref="ApplicationException"></exception>
        public bool Load(string directory)
        {
            try
            {
                // The fixed folder is created whatever directory is passed, before any calibration
                // is read.
                if (!Directory.Exists(@"D:\algorithm"))
                    Directory.CreateDirectory(@"D:\algorithm");
                // Each calibration is loaded into a new object and then also assigned to the
                // singleton, so calling Load on any instance updates what Instance users see.
                this._vision_calib = new VisionCalib();
                this._vision_calib.load_vision_calib(directory);
                _Jm1Manager._vision_calib = this._vision_calib;
                // _semi_calib is not reloaded; the existing object is only shared with the
                // singleton.
                _Jm1Manager._semi_calib = this._semi_calib;
                this._wafer_stage_calib = new WaferStageCalib();
                this._wafer_stage_calib.LoadWaferStageCalib(directory);
                _Jm1Manager._wafer_stage_calib = this._wafer_stage_calib;

                // Fusion is loaded last, after the vision and wafer stage calibrations.
                this._wafer_Stage_Fusion = new WaferStageFusion();
                this._wafer_Stage_Fusion.Load(directory);
                _Jm1Manager._wafer_Stage_Fusion = _wafer_Stage_Fusion;
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.ToString());
            }
        }
        /// <summary>
        /// 计算单个DIE灰度均值
        /// </summary>
        /// <param name="Image"></param>
        /// <param name="dieWidth"></param>
        /// <param name="dieHeight"></param>
        /// <param name="row"></param>
        /// <param name="col"></param>
        /// <param name="angle"></param>
        /// <param name="mean"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        internal bool cal_die_mean(MvpImage Image, double dieWidth, double dieHeight, double row, double col, double angle, out double mean)
        {
            mean = 0;
            try
            {
                MvpRegions roi = new MvpRegions();
                // Rotated rectangle centred on (row, col) at the given angle, with dieWidth/6 and
                // dieHeight/6 as its size arguments, so only a central part of the die is
                // measured; a die 600 wide and 300 high gives 100 and 50.
                roi.MvpGenRectangle2(row, col, angle, dieWidth / 6, dieHeight / 6);
                MvpImage ReduceImage = Image.MvpReduceDomain(roi);
                // Average grey value over the reduced domain; the second output of MvpIntensity is
                // discarded.
                mean = ReduceImage.MvpIntensity(out var _);
                roi.Dispose();
                ReduceImage.Dispose();
                return true;
            }
            catch (Exception e)
            {
                throw e;
            }
        }
    }
}
