/*
 * Finds pad centres on a reference image and sorts them into pads near the image centre and pads
 * in the overlap margin, turning each into real coordinates. It also forwards wafer-map work
 * (removing duplicates, choosing a start column, sorting, setting direction and work area) to
 * `_gen_crood_map`. That object holds the shared `UpMap`, `ExceptPos` and `PatchPos` collections,
 * which `RemoveChipOfInterference`, `ClearMap`, `GetMap` and the save methods read and change in
 * place. Two private routines fit circles to alignment marks: one finds the outer and inner circle
 * of a ring, the other finds several separate circles, each refined with a caliper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using MvkDotNet.MeasureTool.mvpFitLine;
using MvkDotNet.Common.Params;
using MvkDotNet.MvpArithmetic.Params;
using MvkDotNet.MvpContour.Params;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiRoi;
using SemiconductorVisionAlgorithm.SemiCaliper;
using SemiconductorVisionAlgorithm.SemiedgeFind;
using GALVAVO;
using GALVAVO.JM1Params;
using SemiconductorVisionAlgorithm.SemiWaferGlass;
using SemiconductorVisionAlgorithm.SemiWaferRecip;
using MvkDotNet.Region.Params;
using SemiconductorVisionAlgorithm.ConstCollect;
using System.IO;
using GALVAVO.Converter;
using System.Collections.Concurrent;
namespace MibeTec
{
    /// <summary>
    /// MibeTec管理类
    /// </summary>
    public partial class JM1Manager
    {
        #region ########################################## 接口实现函数 ##########################################

        #region --------------------------------------- Pad2PadOceanX模 板 生 成 ---------------------------------------


        #region --------------------------------------- 模板生成函数 ---------------------------------------
        /// <summary>
        /// 识别上标准片pad位置
        /// </summary>
        /// <param name="image">图像</param>
        /// <param name="serial_number">模板ID</param>
        /// <param name="filename">模板文件</param>
        /// <param name="cur_ruler">写xml的相机原点</param>
        /// <param name="overlapX">列方向重叠率(经验取值0.49)</param>
        /// <param name="overlapY">行方向重叠率(经验取值0.49)</param>
        /// <param name="curRows">实际行坐标</param>
        /// <param name="curCols">实际列坐标</param>
        /// <param name="curAngles">实际角度</param>
        /// <param name="padLen1">pad长边尺寸</param>
        /// <param name="padLen2">pad短边尺寸</param>
        /// <param name="unique_rows">输出坐行标数组</param>
        /// <param name="unique_cols">输出列坐标数组</param>
        /// <param name="overlap_rows">输出重叠区域行坐标</param>
        /// <param name="overlap_cols">输出重叠区域列坐标</param>
        /// <param name="factor">检测区域放大系数</param>
        /// <returns></returns>
        private bool dect_pad_pos(Camera image, string serial_number, string filename,
                                    Point cur_ruler, double overlapX, double overlapY, double[] curRows,
                                    double[] curCols, double[] curAngles, double padLen1, double padLen2,
                                    out double[] unique_rows, out double[] unique_cols,
                                    out double[] overlap_rows, out double[] overlap_cols, double factor = 1.5)
        {
            // All outputs start as null, so on a false return (template load or pad detection
            // failed) the caller gets null arrays, not empty ones.
            unique_rows = null; unique_cols = null; overlap_rows = null; overlap_cols = null;
            try
            {
                //读取模板数据
                Template oriTemplate;
                MvpImage modelImage;
                List<Rectangle1> modelRegions;
                // Only the first entry of `modelRegions` is used below, so the loaded template
                // must hold at least one region; an empty list makes the indexing throw, and the
                // catch rethrows it.
                if (!WaferRecips.Instance.load_model_hobj(filename, out oriTemplate, out modelImage, out modelRegions)) return false;

                List<double> padRows, padCols;
                // `pad_detect` adds exactly one centre for each entry of `curRows`, falling back
                // to the search-rectangle centre when no blob is found, so `padRows.Count` equals
                // `curRows.Length` here.
                if (!pad_detect(image, modelImage, modelRegions[0], oriTemplate, curRows, curCols, curAngles, padLen1, padLen2, out padRows, out padCols, factor))
                {
                    return false;
                }

                List<double> unique_rowList = new List<double>(), unique_colList = new List<double>(), overlap_rowList = new List<double>(), overlap_colList = new List<double>();
                int dataNum = padRows.Count;
                // 图像的长宽
                double width = image.Width;
                double height = image.Height;
                // 叠加后的重叠率有可能达到0.5，重新设置为0.49
                double hp_ol_ratio_width = 2;//宽度叠加必须*2
                // The overlap ratio is doubled and then capped at 0.49 on each axis. For example,
                // overlapX 0.2 becomes 0.4, and 0.3 becomes 0.6, which is capped to 0.49. The cap
                // keeps the inner rectangle below from shrinking to nothing or turning inside out.
                double ratioX = overlapX * hp_ol_ratio_width;
                double ratioY = overlapY * hp_ol_ratio_width;
                if (ratioX >= 0.5)
                    ratioX = 0.49;
                if (ratioY >= 0.5)
                    ratioY = 0.49;

                // 计算重叠区域的范围
                double rowBegin = image.Height * ratioY;
                double colBegin = image.Width * ratioX;
                double rowEnd = image.Height * (1 - ratioY);
                double colEnd = image.Width * (1 - ratioX);

                // 判断加入去重与重叠区域
                MvpRegions overlapRegions = new MvpRegions(rowBegin, colBegin, rowEnd, colEnd);

                for (int i = 0; i < dataNum; ++i)
                {
                    // Pad coordinates are truncated to int for the test. A result of 1 means the
                    // pad lies inside the inner rectangle and is written once, as a unique
                    // position.
                    int value = overlapRegions.MvpTestRegionPoint((int)padRows[i], (int)padCols[i]);
                    Point resultPoint;
                    // The pixel position is converted to real coordinates before either list is
                    // filled. The result's Y goes into the row lists and its X into the column
                    // lists, so the outputs follow (row = Y, col = X).
                    get_real_by_pixel(serial_number, serial_number, cur_ruler, new Point(padRows[i], padCols[i]), out resultPoint);

                    if (value == 1)
                    {
                        unique_rowList.Add(resultPoint.Y);
                        unique_colList.Add(resultPoint.X);
                    }
                    else
                    {
                        // `ltPadLen` is the longer of the two pad lengths. An overlap-zone pad
                        // closer than this to any image border is dropped, because the pad may be
                        // cut off there. For example, with height 1000 and ltPadLen 30, a pad at
                        // row 975 is 25 px from the bottom and is skipped.
                        var ltPadLen = padLen2 - padLen1 > 0 ? padLen2 : padLen1;
                        if (padRows[i] < ltPadLen || (height - padRows[i]) < ltPadLen || (padCols[i] < ltPadLen || width - padCols[i] < ltPadLen))
                        {
                            continue;
                        }
                        overlap_rowList.Add(resultPoint.Y);
                        overlap_colList.Add(resultPoint.X);
                    }
                }

                // The lists become arrays only after every pad is classified, so a successful call
                // may return empty arrays but never null ones.
                unique_rows = unique_rowList.ToArray();
                unique_cols = unique_colList.ToArray();
                overlap_rows = overlap_rowList.ToArray();
                overlap_cols = overlap_colList.ToArray();

                overlapRegions.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                // The original exception is turned into its full text, stack trace included, and
                // rethrown as a plain `Exception`, so callers cannot catch it by its original
                // type.
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Searches the band around each fixtured model region for the brightest blob and returns
        /// its centroid as the pad centre. Output row and column lists stay index-aligned with
        /// `curRows`, `curCols` and `curAngles`.
        /// </summary>
        private bool pad_detect(Camera image, MvpImage modelImage, Rectangle1 modelRegion,
                                Template oriTemplate, double[] curRows,
                                double[] curCols, double[] curAngles,
                                double padLen1, double padLen2,
                                out List<double> padRows, out List<double> padCols, double factor = 1.5)
        {
            padRows = new List<double>(); padCols = new List<double>();
            try
            {
                MvpImage img = null;
                // The camera image becomes an `MvpImage`. Both it and the median-filtered copy
                // live through the whole loop and are disposed after it.
                ParameterTrans.Instance.MwImage2MvpImage(image, out img);
                // 中值滤波
                MvpImage medianImage = img.MvpMedianImage(EMvpMaskShape.CIRCLE, 3, 1);

                // 仿射变换
                Rectangle1[] regions;
                // `FixtureTemplates` moves the model region to each current pose (row, column,
                // angle). `regions` is then indexed by the same `i` as `curRows`, so it must have
                // at least that many entries. A false return aborts the whole detection with an
                // exception rather than a false result.
                bool hasAffined = new TemplateRake().FixtureTemplates(modelImage, modelRegion, oriTemplate, curRows, curCols, curAngles, out regions);
                if (!hasAffined)
                {
                    throw new ApplicationException("【仿射变换失败！】");
                }

                // All working regions are created before the loop so that each pass can dispose
                // the previous pass's objects at its start. The first pass disposes these freshly
                // built empty instances, and the last pass's objects are released after the loop.
                MvpRegions activeregion = new MvpRegions(), searchRegion = new MvpRegions(), diffRegion = new MvpRegions(),
                    grayRegion = new MvpRegions(), fillUpRegion = new MvpRegions(), openRegion = new MvpRegions(), connectionRegion = new MvpRegions(),
                    padShapeRegion = new MvpRegions(), closingRegion = new MvpRegions(), union1Region = new MvpRegions();
                MvpImage reduceImage = new MvpImage();

                for (int i = 0; i < curRows.Length; ++i)
                {
                    // 释放上一轮的区域与图像，最后一轮的在循环后释放
                    activeregion.Dispose(); searchRegion.Dispose(); diffRegion.Dispose(); grayRegion.Dispose(); fillUpRegion.Dispose(); openRegion.Dispose(); connectionRegion.Dispose();
                    padShapeRegion.Dispose(); closingRegion.Dispose(); union1Region.Dispose(); reduceImage.Dispose();
                    ParameterTrans.Instance.MwRectangle1ToMvpRegion(regions[i], ref activeregion);
                    double[] s_row = null, s_col = null, s_phi = null, s_len1 = null, s_len2 = null;
                    //中心行  中心列  角度  半长轴  半短轴
                    activeregion.MvpSmallestRectangle2(out s_row, out s_col, out s_phi, out s_len1, out s_len2);
                    // A rotated search rectangle is centred on the fixtured region's smallest
                    // enclosing rectangle, with the same angle, and sized by the pad lengths times
                    // `factor`. With the default 1.5 and padLen1 40, its first length is 60.
                    searchRegion = new MvpRegions(s_row[0], s_col[0], s_phi[0], padLen1 * factor, padLen2 * factor);

                    // Taking away the fixtured region leaves only the band around it, so the
                    // threshold below looks for the pad outside the template area.
                    diffRegion = searchRegion.MvpDifference(activeregion);
                    reduceImage = medianImage.MvpReduceDomain(diffRegion);

                    int usedThreshold;
                    // ISODATA picks the threshold automatically from the band's histogram, and
                    // LIGHT keeps pixels above it, so the pad is expected to be brighter than its
                    // surroundings.
                    grayRegion = reduceImage.MvpBinaryThreshold(ESeparatemethodType.ISODATA, ESeparateLighType.LIGHT, out usedThreshold);

                    fillUpRegion = grayRegion.MvpFillUp();
                    openRegion = fillUpRegion.MvpOpeningCircle(3);
                    connectionRegion = openRegion.MvpConnection();
                    // Only connected parts with an area from 150 up to 9999999 px are kept, which
                    // drops small noise left after the opening.
                    padShapeRegion = connectionRegion.MvpSelectShape(ERegionType.AREA, 0, 150, 9999999);

                    // A closing with radius 10.5 joins nearby fragments of one pad. The union then
                    // merges all remaining parts into one region, so the area centre below gives a
                    // single centroid.
                    closingRegion = padShapeRegion.MvpClosingCircle(10.5);
                    union1Region = closingRegion.MvpUnion1();
                    double[] km_row = null, km_col = null;
                    // `MvpAreaCenter` returns the area and fills the centroid. An area of 0 means
                    // no bright blob survived, and the search-rectangle centre is used instead, so
                    // every pose still gets exactly one output.
                    if (union1Region.MvpAreaCenter(ref km_row, ref km_col)[0] == 0)
                    {
                        padRows.Add(s_row[0]);
                        padCols.Add(s_col[0]);
                        continue;
                    }

                    padRows.Add(km_row[0]);
                    padCols.Add(km_col[0]);
                }

                activeregion.Dispose(); searchRegion.Dispose(); diffRegion.Dispose(); grayRegion.Dispose(); fillUpRegion.Dispose(); openRegion.Dispose(); connectionRegion.Dispose();
                padShapeRegion.Dispose(); closingRegion.Dispose(); union1Region.Dispose(); reduceImage.Dispose(); img.Dispose(); medianImage.Dispose();

                return true;

            }
            catch (Exception e)
            {
                // The exception goes on to the caller. In `dect_pad_pos` it is caught again and
                // rewrapped.
                throw e;
            }
        }

        /// <summary>
        /// gen_wafer_map_x生成飞拍坐标文件及Map文件，按X排序
        /// </summary>
        /// <param name="file_dirctory">模板路径</param>
        /// <param name="EdgeptRow">识别出的芯片行坐标</param>
        /// <param name="EdgeptCol">识别出的芯片列坐标</param>
        /// <param name="EdgeptAngle">识别出的芯片角度</param>
        /// <param name="InptRow">通道芯片坐标行坐标</param>
        /// <param name="InptCol">通道芯片坐标列坐标</param>
        /// <param name="InptAngle">通道芯片坐标角度</param>
        /// <param name="UpthreAngle">角度阈值</param>
        /// <param name="UpRowDistance">物距P</param>
        /// <param name="UpColDistance">列方向像素距离</param>
        /// <param name="UpRowNumber">行数量</param>
        /// <param name="UpColNumber">列数量</param>
        /// <param name="firstposRow">对位标识行坐标</param>
        /// <param name="firstposCol">对位标识列坐标</param>
        /// <param name="disthre">距离阈值</param>
        /// <param name="anglethre">角度阈值</param>
        /// <param name="rotateangle">旋转角</param>
        /// <returns></returns>
        public bool gen_wafer_map_x(string file_dirctory, double[] EdgeptRow, double[] EdgeptCol, double[] EdgeptAngle, double[] InptRow, double[] InptCol, double[] InptAngle,
                               double UpthreAngle, double UpRowDistance, double UpColDistance, int UpRowNumber, int UpColNumber, double firstposRow, double firstposCol,
                               double disthre, double anglethre, double rotateangle)
        {
            // The method runs in two timed stages: removing duplicate dies, then searching for a
            // start column and sorting. Each stage appends one line to `algorithmtime.txt` in the
            // application base directory.
            try
            {
                string algPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "algorithmtime.txt");

                System.Diagnostics.Stopwatch stopWatch = new System.Diagnostics.Stopwatch();
                stopWatch.Start();

                List<RecheckDiePoint> EXP;
                // 0.016 is added to the distance threshold before removing duplicates. The same
                // offset is used in `gen_wafer_map_x_byIndex` and `RemoveDuplicates`, so all three
                // accept the same `disthre` input. `EXP` receives the remaining dies.
                _gen_crood_map.ExtractUniqueCoordinates(file_dirctory, EdgeptRow, EdgeptCol, EdgeptAngle, InptRow, InptCol,
                          InptAngle, UpthreAngle, disthre + 0.016, anglethre, firstposRow, firstposCol, out EXP);

                stopWatch.Stop();
                // The writer is opened in append mode, so the timing log grows on every call and
                // is never cleared by this code.
                using (StreamWriter sw = new StreamWriter(algPath, true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + ": elimination execution time: " + stopWatch.Elapsed.TotalMilliseconds.ToString() + "ms");
                    sw.Close();
                }
                // `Restart` sets the elapsed time back to zero, so the second log line counts only
                // the column search and the map generation.
                stopWatch.Restart();

                int sortStartIndex;

                // `sortStartIndex` comes from the removed-duplicates list and decides which
                // generation routine is used next.
                _gen_crood_map.SearchMaxDieColIndex(file_dirctory, EXP, rotateangle, UpRowDistance, UpColDistance, UpRowNumber, UpColNumber, firstposRow, firstposCol, out sortStartIndex);

                // A start index of -1 or 0 selects `GenWaferMapByXMid`. Any other value is passed
                // to `GenWaferMapByXInPut` as the starting column.
                if (sortStartIndex == -1 || sortStartIndex == 0)
                    _gen_crood_map.GenWaferMapByXMid(file_dirctory, EXP, rotateangle, UpRowDistance, UpColDistance, UpRowNumber, UpColNumber, firstposRow, firstposCol);
                else
                    _gen_crood_map.GenWaferMapByXInPut(file_dirctory, EXP, rotateangle, UpRowDistance, UpColDistance, UpRowNumber, UpColNumber, firstposRow, firstposCol, sortStartIndex);

                stopWatch.Stop();
                using (StreamWriter sw = new StreamWriter(algPath, true))
                {
                    sw.WriteLine(DateTime.Now.ToString() + ": Sort execution time: " + stopWatch.Elapsed.TotalMilliseconds.ToString() + "ms");
                    sw.Close();
                }

                return true;
            }
            catch (Exception ex)
            {
                // The full exception goes only to the error log. The caller receives a new
                // exception carrying just the short message.
                ErrorLog.Instance.WriteErrorLog("保存飞拍坐标，按X排序失败" + ex.ToString());
                throw new Exception("保存飞拍坐标，按X排序失败");
            }
        }

        /// <summary>
        /// 按照从上到下的顺序生成Mapping的坐标文本文件
        /// </summary>
        /// <param name="file_dirctory">模板路径</param>
        /// <param name="EdgeptRow">识别出的芯片行坐标</param>
        /// <param name="EdgeptCol">识别出的芯片列坐标</param>
        /// <param name="EdgeptAngle">识别出的芯片角度</param>
        /// <param name="InptRow">通道芯片坐标行坐标</param>
        /// <param name="InptCol">通道芯片坐标列坐标</param>
        /// <param name="InptAngle">通道芯片坐标角度</param>
        /// <param name="UpthreAngle">角度阈值</param>
        /// <param name="UpRowDistance">物距P</param>
        /// <param name="UpColDistance">列方向像素距离</param>
        /// <param name="UpRowNumber">行数量</param>
        /// <param name="UpColNumber">列数量</param>
        /// <param name="firstposRow">对位标识行坐标</param>
        /// <param name="firstposCol">对位标识列坐标</param>
        /// <param name="disthre">距离阈值</param>
        /// <param name="anglethre">角度阈值</param>
        /// <param name="rotateangle">旋转角</param>
        /// <param name="startColIndex"></param>
        /// <returns></returns>
        public bool gen_wafer_map_x_byIndex(string file_dirctory, double[] EdgeptRow, double[] EdgeptCol, double[] EdgeptAngle, double[] InptRow, double[] InptCol, double[] InptAngle,
                               double UpthreAngle, double UpRowDistance, double UpColDistance, int UpRowNumber, int UpColNumber, double firstposRow, double firstposCol,
                               double disthre, double anglethre, double rotateangle, int startColIndex)
        {
            // Same removal of duplicates as `gen_wafer_map_x`, but the column search is skipped
            // and the caller's `startColIndex` goes straight to `GenWaferMapByXInPut`. It writes
            // no timing log.
            try
            {
                List<RecheckDiePoint> EXP;
                _gen_crood_map.ExtractUniqueCoordinates(file_dirctory, EdgeptRow, EdgeptCol, EdgeptAngle, InptRow, InptCol,
                          InptAngle, UpthreAngle, disthre + 0.016, anglethre, firstposRow, firstposCol, out EXP);

                _gen_crood_map.GenWaferMapByXInPut(file_dirctory, EXP, rotateangle, UpRowDistance, UpColDistance, UpRowNumber, UpColNumber, firstposRow, firstposCol, startColIndex);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("保存飞拍坐标，按X排序失败" + ex.ToString());
                throw new Exception("保存飞拍坐标，按X排序失败");
            }
        }

        #region -------------------------------- 去除重复点 ------------------------------------
        /// <summary>
        /// 去除重复点
        /// </summary>
        /// <param name="file_dirctory">模板路径</param>
        /// <param name="EdgeptRow">识别出的芯片行坐标</param>
        /// <param name="EdgeptCol">识别出的芯片列坐标</param>
        /// <param name="EdgeptAngle">识别出的芯片角度</param>
        /// <param name="InptRow">通道芯片坐标行坐标</param>
        /// <param name="InptCol">通道芯片坐标列坐标</param>
        /// <param name="InptAngle">通道芯片坐标角度</param>
        /// <param name="UpthreAngle">角度阈值</param>
        /// <param name="disthre">距离阈值</param>
        /// <param name="anglethre">角度阈值</param>
        /// <param name="firstposRow">对位标识行坐标</param>
        /// <param name="firstposCol">对位标识列坐标</param>
        /// <param name="points">返回去重点</param>
        /// <returns></returns>
        public bool RemoveDuplicates(string file_dirctory, double[] EdgeptRow, double[] EdgeptCol, double[] EdgeptAngle, double[] InptRow, double[] InptCol, double[] InptAngle,
                            double UpthreAngle, double disthre, double anglethre, double firstposRow, double firstposCol, out List<RecheckDiePoint> points)
        {
            // The output starts as an empty list; the call below then sets `points` to the list it
            // returns.
            points = new List<RecheckDiePoint>();
            try
            {
                // Only removes duplicates, with the same +0.016 distance offset as the
                // map-generation methods. No map is generated and no shared map state is touched
                // here.
                _gen_crood_map.ExtractUniqueCoordinates(file_dirctory, EdgeptRow, EdgeptCol, EdgeptAngle, InptRow, InptCol,
                          InptAngle, UpthreAngle, disthre + 0.016, anglethre, firstposRow, firstposCol, out points);
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("去重失败" + ex.ToString());
                throw new Exception("去重失败");
            }
        }
        #endregion

        #region -------------------------------- 生成Map图 ------------------------------------
        /// <summary>
        /// 生成Map图
        /// </summary>
        /// <param name="EXP">去重后芯片坐标</param>
        /// <param name="UpRowDistance">行距离</param>
        /// <param name="UpColDistance">列距离</param>
        /// <param name="wafersizeX">宽度尺寸</param>
        /// <param name="wafersizeY">高度尺寸</param>
        /// <param name="Center">中心点坐标</param>
        /// <returns></returns>
        public bool GenWaferMap(List<RecheckDiePoint> EXP, double UpRowDistance, double UpColDistance, double wafersizeX, double wafersizeY, Point Center)
        {
            try
            {
                // Builds the complete map from the given dies, pitches, wafer size and centre. Any
                // failure is logged and rethrown with a short message.
                _gen_crood_map.GenWaferTotal(EXP, UpRowDistance, UpColDistance, wafersizeX, wafersizeY, Center);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("map图生成失败" + ex.ToString());
                throw new Exception("map图生成失败");
            }
            
        }
        #endregion

        #region -------------------------------- 移除干涉芯片 ------------------------------------
        /// <summary>
        /// 移除干涉芯片
        /// </summary>
        /// <param name="maxDis">干涉距离上限</param>
        /// <param name="minDis">干涉距离下限</param>
        /// <param name="errorDieList">干涉芯片坐标</param>
        /// <returns></returns>
        public bool RemoveChipOfInterference(double maxDis, double minDis, out List<RecheckDiePoint> errorDieList)
        {
            try
            {
                // Every row of the shared `UpMap` is scanned in place. Entries are read with
                // `keyValues[i]`, so each row's inner keys must run from 0 to Count-1; a gap
                // throws `KeyNotFoundException`, which the catch turns into the generic failure.
                errorDieList = new List<RecheckDiePoint>();
                foreach (KeyValuePair<int, Dictionary<int, RecheckDiePoint>> rowitem in _gen_crood_map.UpMap)
                {
                    //计算同行内干涉/重影芯片坐标
                    Dictionary<int, RecheckDiePoint> keyValues = rowitem.Value;

                    //无拍照点行
                    if (keyValues.Count < 2)
                        continue;

                    //若相邻芯片关系在此坐标区间，检测为干涉/错拍芯片,生成初始点对
                    for (int i = 0; i < keyValues.Count-1; i++)
                    {
                        //跳过无效片
                        if (!keyValues[i].State || !keyValues[i + 1].State)
                            continue;
                        // Two neighbours whose X distance lies strictly between `minDis` and
                        // `maxDis` count as interfering. For example, with minDis 1 and maxDis 5,
                        // a distance of 3 is flagged, but 1 or 5 is not.
                        double curDis = Math.Abs(keyValues[i].X - keyValues[i+1].X);

                        if (curDis > minDis && curDis < maxDis)
                        {

                            //生成有干涉的芯片对坐标
                            keyValues[i].State = false;

                            // The right-hand die stays valid only if it also interferes with the
                            // next valid die, so the next pass can pair them. Example with X
                            // values 0, 3 and 6: first 0 is turned off and 3 stays on; on the next
                            // pass 3 and 6 are both turned off. Die 3 is then recorded twice.
                            if (i + 2 < keyValues.Count && keyValues[i + 2].State == true && (Math.Abs(keyValues[i + 1].X - keyValues[i + 2].X) > minDis && Math.Abs(keyValues[i + 1].X - keyValues[i + 2].X) < maxDis))
                                keyValues[i + 1].State = true;
                            else
                                keyValues[i + 1].State = false;

                            // New copies with `State` true are appended to the shared `ExceptPos`.
                            // That list builds up across calls until `ClearMap(2)` replaces it.
                            _gen_crood_map.ExceptPos.Add(new RecheckDiePoint(keyValues[i].X, keyValues[i].Y, true, keyValues[i].Angle));
                            _gen_crood_map.ExceptPos.Add(new RecheckDiePoint(keyValues[i + 1].X, keyValues[i + 1].Y, true, keyValues[i + 1].Angle));

                            //待重新识别
                            errorDieList.Add(new RecheckDiePoint(keyValues[i].X, keyValues[i].Y, true, keyValues[i].Angle));
                            // The same pair, also as copies with `State` true, goes into the list
                            // returned for checking again. A die that belongs to two overlapping
                            // pairs appears twice.
                            errorDieList.Add(new RecheckDiePoint(keyValues[i + 1].X, keyValues[i + 1].Y, true, keyValues[i + 1].Angle));

                        }
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("移除干涉芯片失败" + ex.ToString());
                throw new Exception("移除干涉芯片失败");
            }
        }

        #endregion

        #region -------------------------------- 设置排序方向 ------------------------------------

        /// <summary>
        /// 设置排序方向
        /// </summary>
        /// <param name="file_dirctory">模板路径</param>
        /// <param name="Xdir">X正方向</param>
        /// <param name="Ydir">Y正方向</param>
        /// <returns></returns>
        public bool set_direction(string file_dirctory, int Xdir, int Ydir)
        {
            try
            {
                // Passes the chosen X/Y positive directions to the map generator, which stores
                // them under `file_dirctory`. Success is reported as true; failure is logged and
                // rethrown.
                _gen_crood_map.SetDirection(file_dirctory, Xdir, Ydir);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("设置排序方向失败" + ex.ToString());
                throw new Exception("设置排序方向失败");
            }
        }

        #endregion

        #region -------------------------------- 设置工作区域 ------------------------------------

        /// <summary>
        /// 设置工作区域
        /// </summary>
        /// <param name="file_dirctory">模板路径</param>
        /// <param name="heightY">Y方向高度</param>
        /// <param name="widthX">X方向宽度</param>
        /// <returns></returns>
        public bool set_workarea(string file_dirctory, double heightY, double widthX)
        {
            try
            {
                // Passes the work-area height and width to the map generator, which stores them
                // under `file_dirctory`. Success is reported as true; failure is logged and
                // rethrown.
                _gen_crood_map.SetWorkArea(file_dirctory, heightY, widthX);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("设置工作区域失败" + ex.ToString());
                throw new Exception("设置工作区域失败");
            }
        }
        #endregion


        #region -------------------------------- 清空Map图 ------------------------------------

        /// <summary>
        /// 清空Map图
        /// </summary>
        /// <returns></returns>
        public bool ClearMap(int Flag)
        {
            try
            {
                // Flag 1 resets `UpMap`, 2 resets `ExceptPos` and 3 resets `PatchPos`. Any other
                // value changes nothing but still returns true.
                switch (Flag)
                {
                    case 1:
                        // A new instance replaces the old one, so references handed out earlier by
                        // `GetMap` keep the old contents and no longer follow the generator.
                        _gen_crood_map.UpMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                        break;
                    case 2:
                        _gen_crood_map.ExceptPos = new List<RecheckDiePoint>();
                        break;
                    case 3:
                        _gen_crood_map.PatchPos = new List<RecheckDiePoint>();
                        break;
                }

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("清空飞拍Map失败" + ex.ToString());
                throw new Exception("清空飞拍Map失败");
            }
        }

        #endregion

        #region -------------------------------- 获取Map图 ------------------------------------
        /// <summary>
        /// 获取Map图
        /// </summary>
        /// <returns></returns>
        public bool GetMap(out Dictionary<int, Dictionary<int, RecheckDiePoint>> _upmap, out List<RecheckDiePoint> _patchpos, out List<RecheckDiePoint> _exceptpos)
        {
            _upmap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
            _patchpos = new List<RecheckDiePoint>();
            _exceptpos = new List<RecheckDiePoint>();
            try
            {
                // The generator's own collections are returned, not copies. Changes the caller
                // makes to them change the shared map state, and the empty placeholders created
                // above are thrown away.
                _upmap = _gen_crood_map.UpMap;
                _patchpos = _gen_crood_map.PatchPos;
                _exceptpos = _gen_crood_map.ExceptPos;

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("获取飞拍Map失败" + ex.ToString());
                throw new Exception("获取飞拍Map失败");
            }
        }
        #endregion

        #region -------------------------------- 存储MAP图坐标 ------------------------------------
        /// <summary>
        /// 存储MAP图坐标
        /// </summary>
        /// <param name="RowNumber">行数量</param>
        /// <param name="ColINumber">列数量</param>
        /// <param name="file_dirctory">模板存储路径</param>
        public void savetxt(double RowNumber, double ColINumber, string file_dirctory)
        {
            // The main map is saved with the row and column counts given by the caller, not counts
            // taken from `UpMap`.
            _gen_crood_map.SaveMapFile(_gen_crood_map.UpMap, RowNumber, ColINumber, file_dirctory);

            Dictionary<int, Dictionary<int, RecheckDiePoint>> patchMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
            int patchAmount = _gen_crood_map.PatchPos.Count;
            // The loop runs only once. It packs every patch position into a single row 0 with
            // column keys 0..n-1, so `SaveMapFile` can write it in the same shape as the main map.
            for (int row = 0; row < 1; ++row)
            {
                Dictionary<int, RecheckDiePoint> rowCoordinates = new Dictionary<int, RecheckDiePoint>();
                for (int col = 0; col < patchAmount; ++col)
                {
                    rowCoordinates.Add(col, _gen_crood_map.PatchPos[col]);
                }
                patchMap.Add(row, rowCoordinates);
            }

            // "PATCH" is added straight onto the directory string with no separator, so the target
            // depends on whether `file_dirctory` ends with a path separator.
            _gen_crood_map.SaveMapFile(patchMap, 1, patchAmount, file_dirctory + "PATCH");
        }
        /// <summary>
        /// 保存Mapping皮片下降到SingeJog页面后的ReMap图,用于皮片返片，并保存Mapping时拍照完成的图片信息
        /// </summary>
        /// <param name="file_dirctory">模板存储路径</param>
        /// <param name="sortStartIndex"></param>
        /// <param name="reMap"></param>
        public void saveMapAndReMap(string file_dirctory,int sortStartIndex, List<List<RecheckDiePoint>> reMap)
        {
            //保存所有识别框的基础文件夹(含Map图)
            string base_dirctory = file_dirctory + string.Format("/{0}__{1}", DateTime.Now.ToString("dd_HH-mm-ss-f"),sortStartIndex);
            // The folder name is built from day-of-month and time to tenths of a second, plus `__`
            // and `sortStartIndex`. Two saves in the same tenth of a second with the same index
            // reuse one folder.
            if (!Directory.Exists(base_dirctory))
                Directory.CreateDirectory(base_dirctory);
            // The column count is taken from `UpMap[0]`, so the map must contain row key 0. An
            // empty map throws here, before anything is written.
            _gen_crood_map.SaveMapFile(_gen_crood_map.UpMap, _gen_crood_map.UpMap.Count, _gen_crood_map.UpMap[0].Count, base_dirctory + "/Map");

            //保存PatchPatch图
            Dictionary<int, Dictionary<int, RecheckDiePoint>> patchMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
            int patchAmount = _gen_crood_map.PatchPos.Count;
            for (int row = 0; row < 1; ++row)
            {
                Dictionary<int, RecheckDiePoint> rowCoordinates = new Dictionary<int, RecheckDiePoint>();
                for (int col = 0; col < patchAmount; ++col)
                {
                    rowCoordinates.Add(col, _gen_crood_map.PatchPos[col]);
                }
                patchMap.Add(row, rowCoordinates);
            }
            // The patch positions are saved as a single row, built the same way as in `savetxt`,
            // but this time into the time-stamped folder.
            _gen_crood_map.SaveMapFile(patchMap, 1, patchAmount, base_dirctory + "/PATCH");


            // 第二份map
            #region 保存Map和ReMap图(WaferMapper用)
            // 第二份map保存路径
            string filePath = base_dirctory + "/ReMap#WaferMap.txt";
            // 删除同名文件
            if (File.Exists(filePath))
            {
                // Deleting first means a file left from an earlier save into the same folder is
                // replaced, not added to.
                File.Delete(filePath);
            }
            // Written as UTF-8 so the Chinese header below stays readable.
            FileStream fileStream = new FileStream(filePath, FileMode.Create);
            StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.UTF8);
            // 第一行头文件
            streamWriter.WriteLine("行索引\t列索引\t行坐标\t列坐标\t前状态");
            // Each line is flushed as soon as it is written, so a file cut short by an exception
            // still holds every line written so far.
            streamWriter.Flush();
            // 写入reMap图信息(Map图一致则可以省略此步)
            for (int i = 0; i < reMap.Count; i++)
            {
                for (int j = 0; j < reMap[i].Count; j++)
                {
                    streamWriter.WriteLine(i + "\t"
                         + j + "\t"
                         + reMap[i][j].Y + "\t"
                         + reMap[i][j].X + "\t"
                         + reMap[i][j].State + "\t");
                    streamWriter.Flush();
                }
            }
            // 关闭文件
            streamWriter.Close();
            // The writer is closed and disposed here. Closing the stream afterwards is harmless,
            // because it was already closed through the writer.
            streamWriter.Dispose();
            fileStream.Close();
            streamWriter.Dispose();
            #endregion
        }
        #endregion

        #region 标准片对齐Mark标识生成

        /// <summary>
        /// 获取对齐坐标
        /// </summary>
        /// <param name="image">图像</param>
        /// <param name="roi">感兴趣区域</param>
        /// <param name="edge">边缘检测类</param>
        /// <param name="caliper">卡尺边缘检测</param>
        /// <param name="out_circle">out圆坐标</param>
        /// <param name="in_circle">in圆坐标</param>
        /// <returns>是否识别成功</returns>
        private bool get_circularRing_centPt(Camera image, Rectangle1 roi, EdgeCircleParams edge, CaliperParams caliper, out Point out_circle, out Point in_circle)
        {
            // Finds the outer circle and then the inner circle of a ring mark inside `roi`. Each
            // circle is fitted to a contour and then refined with `CaliperFindCircle`. Centres are
            // returned as (row = cy, column = cx).
            out_circle = new Point();
            in_circle = new Point();
            try
            {
                //建立rectangle
                MvpRegions rectangle = new MvpRegions(roi.Start_X, roi.Start_Y, roi.End_X, roi.End_Y);
                //获得灰度图
                MvpImage gray_imgRedice = MVPExtensions.ToMvpImage1(image);
                //获得筛选区域
                MvpImage filterImg = gray_imgRedice.MvpReduceDomain(rectangle);
                //获得灰度图
                var Lightchannel = edge.LtDk == "light" ? ESeparateLighType.LIGHT : ESeparateLighType.DARK;
                // Any `LtDk` value other than exactly "light" selects DARK for this threshold and
                // the one inside the ring further down.
                int region1Threshold;
                var regionThreshold = filterImg.MvpBinaryThreshold(ESeparatemethodType.ISODATA, Lightchannel, out region1Threshold);
                //填平
                var fillUp = regionThreshold.MvpFillUp();
                //连通
                var connection = fillUp.MvpConnection();
                //开运算
                var opening = connection.MvpOpeningCircle(1.5);
                //形状选择
                var region2 = opening.MvpSelectShape(ERegionType.CIRCULARITY, 0, edge.Circularity, 1);

                //获得轮廓信息
                var contour = region2.MvpGenContourRegionXld(EContoursModelType.BORDER);
                double[] arow, acol;
                contour.MvpGetContourXld(out arow, out acol);
                MvpPoint2D32f[] arrayPointsF = new MvpPoint2D32f[arow.Length];
                MvpCircle circle = default(MvpCircle);
                float circleerr = 0.0F;
                for (int j = 0; j < arow.Length; j++)
                {
                    // The fitting tool takes x as column and y as row, so the contour's (row, col)
                    // arrays are swapped into it.
                    arrayPointsF[j] = new MvpPoint2D32f { x = (float)acol[j], y = (float)arow[j] };
                }
                // A fit result other than 0 means no usable circle, and the method returns false
                // with the outputs still at their defaults.
                var resultCode = mvpFitLineTool.mvpFitCircle(ref arrayPointsF, 0, ref circle, ref circleerr);
                if (resultCode != 0) return false;
                // The caliper works on the ROI-reduced image converted back to a `Camera`, using
                // the fitted circle as its starting guess.
                Camera image1 = MVPExtensions.ToCameraImage(filterImg);
                MvpCircle c;
                if (!CaliperFindCircle(image1, caliper, circle, out c)) return false;//检测out圆坐标

                out_circle = new Point(c.cy, c.cx);
                //使用region方式内圆检
                var region3Circle = new MvpRegions(c.cy, c.cx, c.radius);

                // The second search is limited to the disc of the caliper-refined outer circle, so
                // the inner circle is looked for only inside the ring.
                var moveImg = filterImg.MvpReduceDomain(region3Circle);

                int region12Threshold;
                // This threshold always uses DARK, whatever `LtDk` says, to pick the darker part
                // inside the outer circle.
                var region3 = moveImg.MvpBinaryThreshold(ESeparatemethodType.ISODATA, ESeparateLighType.DARK, out region12Threshold);
                var fillUp2 = region3.MvpFillUp();
                var connection2 = fillUp2.MvpConnection();
                var opening2 = connection2.MvpOpeningCircle(3.5);
                // Regions are kept if they score at least 70 on the outer-circle shape rule.
                // Taking away the dark region then leaves the mask measured next.
                var seletShape = opening2.MvpSelectShapeStd(ERegionSelectShapeType.OUTER_CIRCLE, 70);
                var diffBlobMask = seletShape.MvpDifference(region3);

                double[] diffBlobRegionsArea = diffBlobMask.MvpRegionFeatures(ERegionType.AREA);
                // If the difference mask is missing, or its first region is smaller than 100 px,
                // the ring's inner structure is treated as not found.
                if (diffBlobRegionsArea.Length == 0 || diffBlobRegionsArea[0] < 100) return false;
                //如果还是有问题那就进行detection操作
                var seletShapeMask = filterImg.MvpReduceDomain(seletShape);

                // The selected shape is thresholded again, this time with the configured
                // light/dark setting, to isolate the inner circle's blob.
                var region12 = seletShapeMask.MvpBinaryThreshold(ESeparatemethodType.ISODATA, Lightchannel, out region12Threshold);
                var region22 = region12.MvpFillUp();
                var connection4 = region22.MvpConnection();
                var seletShape2 = connection4.MvpSelectShapeStd(ERegionSelectShapeType.OUTER_CIRCLE, 70);
                var opening3 = seletShape2.MvpOpeningCircle(1.5);
                double[] circularities = opening3.MvpRegionFeatures(ERegionType.CIRCULARITY);

                // Only the first region's circularity is checked; below 0.3 the inner blob is too
                // irregular and the method returns false.
                if (circularities.Length == 0 || circularities[0] < 0.3) return false;
                contour = opening3.MvpGenContourRegionXld(EContoursModelType.BORDER);
                contour.MvpGetContourXld(out arow, out acol);
                arrayPointsF = new MvpPoint2D32f[arow.Length];
                circle = new MvpCircle();
                circleerr = 0.0F;
                for (int j = 0; j < arow.Length; j++)
                {
                    arrayPointsF[j] = new MvpPoint2D32f { x = (float)acol[j], y = (float)arow[j] };
                }
                resultCode = mvpFitLineTool.mvpFitCircle(ref arrayPointsF, 0, ref circle, ref circleerr);
                if (resultCode != 0) return false;
                // The caliper refines the second fit on the same image as the outer circle. Its
                // result becomes `in_circle`.
                if (!CaliperFindCircle(image1, caliper, circle, out c)) return false;

                in_circle = new Point(c.cy, c.cx);

                // Working objects are released only on this success path, after both circles have
                // been found.
                rectangle.Dispose();
                gray_imgRedice.Dispose();
                filterImg.Dispose();
                regionThreshold.Dispose();
                fillUp.Dispose();
                connection.Dispose();
                opening.Dispose();
                region2.Dispose();
                contour.Dispose();
                region3Circle.Dispose();
                moveImg.Dispose();
                region3.Dispose();
                fillUp2.Dispose();
                connection2.Dispose();
                opening2.Dispose();
                seletShape.Dispose();
                diffBlobMask.Dispose();
                seletShapeMask.Dispose();
                region12.Dispose();
                region22.Dispose();
                connection4.Dispose();
                seletShape2.Dispose();
                opening3.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                // The original text is kept and tagged as an alignment-mark failure, so the caller
                // gets an `ApplicationException` with both.
                throw new ApplicationException(ex.ToString() + "标准板对齐坐标识别失败！");
            }
        }

        /// <summary>
        /// 获取上标准板圆心坐标
        /// </summary>
        /// <param name="image">图像</param>
        /// <param name="edge">边缘检测</param>
        /// <param name="caliper">卡尺测量</param>
        /// <param name="mark_radius">最大标记长度</param>
        /// <param name="circlePts">输出圆中心坐标</param>
        /// <returns>识别成功标识</returns>
        private bool get_circle_centPts(Camera image, EdgeCircleParams edge, CaliperParams caliper, double mark_radius, out List<Point> circlePts)
        {
            // Finds every separate circular mark in the image by fitting a circle to each
            // candidate contour and refining it with a caliper. Returns true even if some circles
            // fail to refine.
            circlePts = new List<Point>();

            try
            {
                //获得灰度图
                MvpImage gray_imgRedice = MVPExtensions.ToMvpImage1(image);
                int width, height;
                gray_imgRedice.MvpGetImageSize(out width, out height);

                // The search area leaves out a border `mark_radius` wide on every side. For a
                // 2000×1500 image and mark_radius 50, rows run 50–1450 and columns 50–1950.
                MvpRegions region1 = new MvpRegions(mark_radius, mark_radius, image.Height - mark_radius, image.Width - mark_radius);
                MvpImage filterImg = gray_imgRedice.MvpReduceDomain(region1);

                int usedThreshold;
                var Lightchannel = edge.LtDk == "light" ? ESeparateLighType.LIGHT : ESeparateLighType.DARK;
                var regionThreshold = filterImg.MvpBinaryThreshold(ESeparatemethodType.ISODATA, Lightchannel, out usedThreshold);
                //填平
                var fillUp = regionThreshold.MvpFillUp();
                //连通
                var connection = fillUp.MvpConnection();
                //开运算
                var opening = connection.MvpOpeningCircle(1.5);

                // Candidates need a radius of at least 0.6 × mark_radius (30 px for a mark radius
                // of 50) and a circularity of at least `edge.Circularity`; the upper limits, 99999
                // and 1, in effect allow any larger value.
                var region2 = opening.MvpSelectShape(new[] { ERegionType.RADIUS, ERegionType.CIRCULARITY }, 0, new double[] { mark_radius * 0.6, edge.Circularity }, new double[] { 99999, 1 });

                // Fewer than two candidate regions counts as failure. The objects made so far are
                // disposed before returning false.
                if (region2.nRegions < 2)
                {
                    gray_imgRedice.Dispose(); region1.Dispose(); filterImg.Dispose(); regionThreshold.Dispose();
                    fillUp.Dispose(); connection.Dispose(); opening.Dispose(); region2.Dispose();
                    return false;
                }
                var contour = region2.MvpGenContourRegionXld(EContoursModelType.BORDER);
                List<MvpCircle> circles = new List<MvpCircle>();
                for (int j = 0; j < contour.nContours; j++)
                {
                    // Contours are selected by 1-based index, hence `j + 1`. Each selected contour
                    // is disposed after its fit.
                    MvpContours contour1 = contour.MvpSelectContourXld(j + 1);
                    double[] arow, acol;
                    contour1.MvpGetContourXld(out arow, out acol);
                    MvpPoint2D32f[] arrayPointsF = new MvpPoint2D32f[arow.Length];
                    MvpCircle circle = new MvpCircle();
                    float circleerr = 0.0F;
                    for (int i = 0; i < arow.Length; i++)
                    {
                        arrayPointsF[i] = new MvpPoint2D32f { x = (float)acol[i], y = (float)arow[i] };
                    }
                    var resultCode = mvpFitLineTool.mvpFitCircle(ref arrayPointsF, 0, ref circle, ref circleerr);
                    // A contour whose circle fit fails is dropped without notice, so `circles` can
                    // be shorter than the number of contours.
                    if (resultCode == 0) circles.Add(circle);
                    contour1.Dispose();
                }
                // The caliper runs on a Gaussian-smoothed (3×3, sigma 0.6) copy of the whole gray
                // image, not the border-reduced one, so edges near the excluded border can still
                // be measured.
                var grayImage = gray_imgRedice.MvpGaussImage(3, 3, 0.6, 0.6);
                Camera image1 = MVPExtensions.ToCameraImage(grayImage);
                MvpCircle c;

                for (int j = 0; j < circles.Count; j++)
                {
                    // A circle the caliper cannot refine is skipped. The method still returns
                    // true, so `circlePts` may hold fewer than two points, or none.
                    if (!CaliperFindCircle(image1, caliper, circles[j], out c)) continue;
                    Point centPt = new Point(c.cy, c.cx);
                    circlePts.Add(centPt);

                }

                gray_imgRedice.Dispose();
                region1.Dispose();
                filterImg.Dispose();
                regionThreshold.Dispose();
                fillUp.Dispose();
                connection.Dispose();
                opening.Dispose();
                region2.Dispose();
                contour.Dispose();
                grayImage.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                // The original text is kept and tagged as a failure to find the circles, so the
                // caller gets an `ApplicationException` with both.
                throw new ApplicationException(ex.ToString() + "上标准板圆识别失败！");
            }
        }
        #endregion
        #endregion
        #endregion
        #endregion
    }

}
