/*
 * Maps loading-map pad positions into solder and current-pad coordinates through fitted 2D affine
 * matrices, and runs three image checks: pad location, solder location and a wafer mark pattern.
 * Pad coordinates enter through SetOriPadPos and the matrices through SetSolderAffineMatrix and
 * SetPadAffineMatrix; GetSolderMap and GetCurPadMap then apply a matrix to every die of every
 * wafer. GetPadPosBlob and GetSolderPosBlob need their Set...AOIParams call first, and each
 * returns an AOIErrorType for the first measurement that fails. CheckWaferMark rasterizes detected
 * die points into a small grid image, template-matches it and compares a 5x5 gray sample with
 * stored values. Most unexpected failures are written to ErrorLog and rethrown as a new Exception
 * that holds only a short message.
 */
using GALVAVO.JM1Params;
using MibeTec;
using MvkDotNet;
using MvkDotNet.Common.Params;
using MvkDotNet.ImageROI;
using MvkDotNet.MvpContour.Params;
using MvkDotNet.MvpHomMat2d;
using MvkDotNet.Region.Params;
using SemiconductorVisionAlgorithm;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiconductorVisionAlgorithm.SemiWaferRecip;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GALVAVO
{
    internal class JM1AOI
    {
        //生成相对于锡膏、焊盘，仿射矩阵
        double[] _PCBToSolder = new double[]{1, 0, 0,
                       0, 1, 0,
                       };
        /// <summary>
        /// Same layout as _PCBToSolder, mapping loading-map pads onto the currently measured pad
        /// positions. SetPadAffineMatrix fills it and GetCurPadMap reads it.
        /// </summary>
        double[] _PCBToPad = new double[]{1, 0, 0,
                     0, 1, 0,
                       };

        //初始焊盘值
        Dictionary<int, Dictionary<int, RecheckDiePoint>> _padMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
        /// <summary>
        /// Last result of GetSolderMap, with the same wafer and die keys as _padMap.
        /// </summary>
        Dictionary<int, Dictionary<int, RecheckDiePoint>> _solderMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
        /// <summary>
        /// Last result of GetCurPadMap, with the same wafer and die keys as _padMap.
        /// </summary>
        Dictionary<int, Dictionary<int, RecheckDiePoint>> _curPadMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();

        /// <summary>
        /// Solder detection settings from SetSolderAOIParams. The field stays null until then, so
        /// running GetSolderPosBlob earlier fails inside its try block and ends in the logged,
        /// rethrown error.
        /// </summary>
        JM1SolderAOIParams _jm1SolderAOIParams;
        /// <summary>
        /// Pad detection settings from SetPadAOIParams. The field stays null until then, so running
        /// GetPadPosBlob earlier fails inside its try block.
        /// </summary>
        JM1PadAOIParams _jm1PadAOIParams;
        JM1StampAOIParams _jm1StampAOIParams;
        /// <summary>
        /// Wafer mark settings read by GenFeatureImage (pitches, grid counts) and CheckWaferMark
        /// (minimum score, reference gray pattern, allowed mismatches).
        /// </summary>
        JM1WaferMarkAOIParams _jm1WaferMarkAOIParams;

        //上料图坐标导入
        internal bool SetOriPadPos(Dictionary<int, Dictionary<int, RecheckDiePoint>> _oriPadMap)
        {
            try
            {
                // Assigning shares the caller's dictionary instead of copying it.
                _padMap = _oriPadMap;

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("导入焊盘坐标失败" + ex.ToString());
                throw new Exception("导入焊盘坐标失败");
            }
        }

        //计算上料图与锡膏的相对关系
        internal bool SetSolderAffineMatrix(List<Point> PadRealPos, List<Point> solderRealPos)
        {
            try
            {
                // The fit pairs points by index, so both lists must be the same length. This
                // ArgumentException is thrown inside the try block, so the caller receives the
                // generic matrix-failure exception and the mismatch text appears only in the log.
                if (PadRealPos.Count != solderRealPos.Count)
                {
                    throw new ArgumentException("计算锡膏焊盘关系失败，点数不匹配");
                }
                // Coordinates are split into X and Y arrays and zipped back into MvpPoint2D64f
                // pairs in list order, so PadRealPos[k] is matched with solderRealPos[k].
                var PCBX = PadRealPos.Select(p => p.X).ToArray();
                var PCBY = PadRealPos.Select(p => p.Y).ToArray();
                var SolderX = solderRealPos.Select(p => p.X).ToArray();
                var SolderY = solderRealPos.Select(p => p.Y).ToArray();

                var tool = new MvpHomMat2dTool();
                var mvpHomMat = new MvkDotNet.Common.Params.MvpHomMat();
                var imagePoints = PCBX.Zip(PCBY, (x, y) => new Point(x, y).ToMvpPoint2D64f()).ToArray();
                var objectPoints = SolderX.Zip(SolderY, (x, y) => new Point(x, y).ToMvpPoint2D64f()).ToArray();

                // Fits the matrix that sends the pad points (first argument) onto the solder
                // points. If every pair differs by the same shift, for example pad (10,20) paired
                // with solder (12,25), the kept values are 1,0,2,0,1,5.
                tool.mvpVectorToHomMat2d(imagePoints, objectPoints, ref mvpHomMat);

                // Only the first six entries are kept. The constant bottom row 0,0,1 is appended
                // again each time the matrix is applied.
                _PCBToSolder = mvpHomMat.mat.Take(6).ToArray();

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("计算仿射矩阵失败" + ex.ToString());
                throw new Exception("计算仿射矩阵失败");
            }

        }

        //导入锡膏检测参数
        internal bool SetSolderAOIParams(List<double> AOIparams, List<string> modelPic, List<Rectangle1> searchRect)
        {
            try
            {
                // All parsing of the three lists happens in the JM1SolderAOIParams constructor.
                // The field is assigned only after construction succeeds, so a failure leaves the
                // previous settings in place.
                _jm1SolderAOIParams = new JM1SolderAOIParams(AOIparams, modelPic, searchRect);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("加载锡膏检测参数失败" + ex.ToString());
                throw new Exception("加载锡膏检测参数失败");
            }
        }

        //获取锡膏坐标位置
        internal bool GetSolderMap(out Dictionary<int, Dictionary<int, RecheckDiePoint>> Map)
        {
            // Map is built fresh on every call, and the source coordinates in _padMap are not
            // modified.
            Map = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
            try
            {
                var Mat = new MvpHomMat();
                // Rebuilds the full 3x3 homogeneous matrix from the six stored values so the
                // library transform can use it.
                Mat.mat = _PCBToSolder.Concat(new double[] { 0, 0, 1 }).ToArray();
                var tool = new MvpHomMat2dTool();

                //_padMap[Wafer序号][die序号]  遍历所有Wafer  遍历所有Die
                foreach (var item in _padMap)
                {
                    //num为每个wafer的key，mappoint为匹配的每个wafer的对应的die
                    var num = item.Key;
                    var Mappoints = new Dictionary<int, RecheckDiePoint>();

                    //遍历wafer每个die
                    foreach (var i in item.Value)
                    {
                        var j = i.Key;
                        var map = i.Value;

                        var MapMat = new MvpPoint2D64f[1];
                        // Each die is transformed on its own through a one-element point array.
                        // With the values 1,0,2,0,1,5, a pad at (10,20) lands at (12,25).
                        tool.mvpAffineTransPoint2d(Mat, new Point(map.X, map.Y).ToMvpPoint2D64fArray1(), ref MapMat);
                        // Only X and Y are mapped. State and Angle are copied from the pad entry,
                        // so a rotation in the matrix does not change Angle.
                        RecheckDiePoint recheckDiePoint = new RecheckDiePoint(MapMat[0].x, MapMat[0].y, map.State, map.Angle); ;

                        // Die keys come from a single dictionary, so Add cannot meet a duplicate
                        // here.
                        Mappoints.Add(j, recheckDiePoint);
                    }

                    Map.Add(num, Mappoints);
                }
                // The new map replaces the cached _solderMap and is also returned through Map.
                _solderMap = Map;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("获取锡膏坐标失败" + ex.ToString());
                throw new Exception("获取锡膏坐标失败");
            }
        }

        // 获取焊盘坐标数据
        internal AOIErrorType GetPadPosBlob(Camera image, bool isSave, string imagePath, out Point curPadPix, out List<LineSeg> Lines)
        {
            // Outputs get defaults first, so the padNumError return leaves a zero point and no
            // lines.
            curPadPix = new Point();
            Lines = new List<LineSeg>();

            // Every handle starts null so the catch block can dispose whichever ones were created
            // before a failure; ?. skips the rest.
            MvpRegions searchRoiPad = null;    //检测区域
            MvpRegions regionThreshold = null; //二值化后的区域
            MvpRegions regionConnection = null; //连通区域
            MvpRegions selectRegion1 = null;   //靠上的矩形
            MvpRegions selectRegion2 = null;   //靠下的矩形
            MvpRegions shapeRegion1 = null;    //修形后的区域1
            MvpRegions shapeRegion2 = null;    //修形后的区域2
            MvpRegions unionRegion3 = null;    //两个区域融合后的区域
            MvpRegions fillRegion4 = null;     //填充后的区域
            MvpRegions openRegion5 = null;     //开运算后的区域
            MvpImage image1 = null;            //pc中的图像
            MvpImage image2 = null;            //去除水印后的图像
            MvpContours Contour1 = null;

            try
            {
                //查找区域
                searchRoiPad = new MvpRegions(_jm1PadAOIParams.searchROI.Start_X, _jm1PadAOIParams.searchROI.Start_Y, _jm1PadAOIParams.searchROI.End_X, _jm1PadAOIParams.searchROI.End_Y);
                // The camera frame is converted to a library image. The search ROI from
                // _jm1PadAOIParams then limits all later processing through MvpReduceDomain.
                image1 = image.ToMvpImage1();
                //在指定区域内截取焊盘图像
                image2 = image1.MvpReduceDomain(searchRoiPad);
                //二值化,提取最亮区域
                regionThreshold = image2.MvpThreshold(240, 255);
                //标记连通区域
                regionConnection = regionThreshold.MvpConnection();
                // The pad is expected to appear as two bright blobs (gray 240 to 255). With fewer
                // than two connected regions there is nothing to pair, so the partial objects are
                // released and padNumError is returned.
                if (regionConnection.nRegions < 2)
                {
                    searchRoiPad.Dispose();
                    image1.Dispose();
                    image2.Dispose();
                    regionThreshold.Dispose();
                    regionConnection.Dispose();
                    return AOIErrorType.padNumError;
                }
                else
                {
                    // Picks the two largest regions by area. When the two top areas are equal, the
                    // second IndexOf search starts after the first hit, so a different region is
                    // chosen. Areas [50,80,80] give indexes 1 and 2; areas [80,30,60] give 0 and
                    // 2.
                    double[] area_tmp = regionConnection.MvpRegionFeatures(ERegionType.Area);
                    double maxValue = area_tmp.OrderByDescending(o => o).First();
                    double maxValue1 = area_tmp.OrderByDescending(o => o).Skip(1).First();
                    int maxIndex = Array.IndexOf(area_tmp, maxValue);
                    int maxIndex1 = Array.IndexOf(area_tmp, maxValue1, maxValue1 == maxValue ? maxIndex + 1 : 0);

                    //获取顶部和底部矩形
                    selectRegion1 = regionConnection.MvpSelectRegion(maxIndex + 1);
                    // The +1 turns the zero-based position in the area array into the one-based
                    // region number that MvpSelectRegion is called with here.
                    selectRegion2 = regionConnection.MvpSelectRegion(maxIndex1 + 1);

                    //转换为封闭矩阵
                    shapeRegion1 = selectRegion1.MvpShapeTrans(ERegionShapeType.Rectangle2);
                    // Each blob is replaced by its rotated-rectangle shape and the two are merged.
                    // Holes with area 1 to 100 are filled, and a radius-2 opening trims parts
                    // narrower than the circle before the enclosing rectangle is measured.
                    shapeRegion2 = selectRegion2.MvpShapeTrans(ERegionShapeType.Rectangle2);

                    //将两条线融合
                    unionRegion3 = shapeRegion1.MvpUnion2(shapeRegion2);

                    //将矩形区域填充完整
                    fillRegion4 = unionRegion3.MvpFillUpShape(ERegionType.Area, 1, 100);

                    //去掉噪点
                    openRegion5 = fillRegion4.MvpOpeningCircle(2);

                    //获取最小外接矩形
                    double[] row0, col0, phi, length1, length2;
                    // Smallest rotated rectangle of the merged region: row0/col0 give its center,
                    // phi its angle, and length1/length2 its half side lengths. Only element 0 is
                    // used, so the opened region is treated as a single one.
                    openRegion5.MvpSmallestRectangle2(out row0, out col0, out phi, out length1, out length2);
                    Contour1 = new MvpContours();
                    Contour1.MvpGenRectangle2ContourXld(row0, col0, phi, length1, length2);
                    // The rectangle contour is read back as point lists. The four edges use points
                    // 0 to 4, so the contour must hold at least five points.
                    Contour1.MvpGetContourXld(out double[] row1, out double[] col1);

                    //直线点集     上、右、下、左
                    Lines.Add(new LineSeg(row1[0], col1[0], row1[1], col1[1]));
                    Lines.Add(new LineSeg(row1[1], col1[1], row1[2], col1[2]));
                    Lines.Add(new LineSeg(row1[2], col1[2], row1[3], col1[3]));
                    Lines.Add(new LineSeg(row1[3], col1[3], row1[4], col1[4]));

                    // X holds the row and Y the column of the center, the reverse of the usual x/y
                    // naming. The position check below depends on this, since it compares X with
                    // half the image height.
                    curPadPix.X = row0[0];
                    curPadPix.Y = col0[0];


                    // With isSave, the gray frame is copied into three channels and the rectangle
                    // is painted in color 0,0,255 before the result is written to imagePath.
                    if (isSave)
                    {
                        var mvpImage3 = image1.MvpCopyImage();
                        var mvpImage4 = image1.MvpCopyImage();
                        //将图像复制三份并叠加成为一个三通道的图像
                        var mvpImage5 = image1.MvpCompose3(mvpImage3, mvpImage4);
                        var regionContour = Contour1.MvpGenRegionContourXld(ERegionFillType.Fill);
                        var mvpImage6 = regionContour.MvpPaintRegion(mvpImage5, new int[] { 0, 0, 255 }, ERegionFillType.Margin);
                        mvpImage6.MvpWriteImage(imagePath);
                        mvpImage3.Dispose();
                        mvpImage4.Dispose();
                        regionContour.Dispose();
                        mvpImage5.Dispose();
                        mvpImage6.Dispose();
                    }

                    // Library objects are released before the checks. row0, length1 and length2
                    // are ordinary arrays and remain usable.
                    searchRoiPad?.Dispose();
                    regionThreshold?.Dispose();
                    regionConnection?.Dispose();
                    selectRegion1?.Dispose();
                    selectRegion2?.Dispose();
                    shapeRegion1?.Dispose();
                    shapeRegion2?.Dispose();
                    unionRegion3?.Dispose();
                    fillRegion4?.Dispose();
                    openRegion5?.Dispose();
                    image1?.Dispose();
                    image2?.Dispose();
                    Contour1?.Dispose();
                    //判断位置合理性
                    if (Math.Abs(curPadPix.X - image.Height / 2) > _jm1PadAOIParams.padDisThre || Math.Abs(curPadPix.Y - image.Width / 2) > _jm1PadAOIParams.padDisThre)
                    {
                        return AOIErrorType.padDisError;
                    }
                    else if (Math.Abs(length2[0] * 2 - _jm1PadAOIParams.padThreHeight) > _jm1PadAOIParams.padThreHeight * _jm1PadAOIParams.padThreErrorRange)
                    {
                        return AOIErrorType.padHeightError;
                    }
                    else if (Math.Abs(length1[0] * 2 - _jm1PadAOIParams.padThreWidth) > _jm1PadAOIParams.padThreWidth * _jm1PadAOIParams.padThreErrorRange)
                    {
                        return AOIErrorType.padWidthError;
                    }
                    else if (Math.Abs(length1[0] * length2[0] * 4 - _jm1PadAOIParams.padThreArea) > _jm1PadAOIParams.padThreArea * _jm1PadAOIParams.padThreErrorRange)
                    {
                        return AOIErrorType.padAreaError;
                    }
                    else
                    {
                        return AOIErrorType.Normal;
                    }
                }
            }
            catch (Exception ex)
            {
                searchRoiPad?.Dispose();
                regionThreshold?.Dispose();
                regionConnection?.Dispose();
                selectRegion1?.Dispose();
                selectRegion2?.Dispose();
                shapeRegion1?.Dispose();
                shapeRegion2?.Dispose();
                unionRegion3?.Dispose();
                fillRegion4?.Dispose();
                openRegion5?.Dispose();
                image1?.Dispose();
                image2?.Dispose();
                Contour1?.Dispose();
                ErrorLog.Instance.WriteErrorLog("提取焊盘坐标失败" + ex.ToString());
                throw new Exception("提取焊盘坐标失败");
            }
        }

        // 获取锡膏坐标数据
        internal AOIErrorType GetSolderPosBlob(Camera camera, bool isSave, string imagePath, out Point solderPixPos, out List<Circle> solderCircle, out Rectangle1 searchRect)
        {
            // Defaults for all outputs, so early error returns give a zero point, no circles and
            // an empty rectangle.
            solderPixPos = new Point();
            solderCircle = new List<Circle>();
            searchRect = new Rectangle1();

            MvpImage image1 = null;         //pc中图像
            MvpImage image2 = null;         //去除水印
            MvpImage image3 = null;         //去除噪声后的图像
            MvpImage imageRoad = null;      //边缘图像
            MvpImage imageRoad2 = null;     //边缘增强后的图像
            MvpImage sub_image = null;      //精细检测图像
            MvpImage gaussImage = null;     //高斯处理后的图像

            MvpRegions searchRoiSolder = null;
            MvpRegions threRegion = null;
            MvpRegions connectRegion = null;

            MvpRegions selectRegion01 = null;
            MvpRegions selectRegion02 = null;
            MvpRegions shapeRegion01 = null;
            MvpRegions shapeRegion02 = null;
            MvpRegions unionRegion3 = null;
            MvpRegions disRegion = null;
            MvpRegions imageFillRegion1 = null;
            MvpRegions imageOpenRegion1 = null;
            MvpRegions subImageConnectRegion = null;

            MvpRegions selectRegion001 = null;
            MvpRegions selectRegion002 = null;
            MvpRegions shapeRegion001 = null;
            MvpRegions shapeRegion002 = null;
            MvpRegions unionRegion02 = null;
            MvpRegions rectRegion = null;

            MvpContours Contour = null;
            MvpContours Contour1 = null;
            MvpContours Contour2 = null;


            try
            {
                // Processing runs in two passes. A coarse dark threshold inside searchBackground
                // finds two blobs, then a refined threshold inside their union measures them.
                image1 = camera.ToMvpImage1();
                //设置锡膏查找区域
                searchRoiSolder = new MvpRegions(_jm1SolderAOIParams.searchBackground.Start_X, _jm1SolderAOIParams.searchBackground.Start_Y, _jm1SolderAOIParams.searchBackground.End_X, _jm1SolderAOIParams.searchBackground.End_Y);
                //在指定区域内截取锡膏图像
                image2 = image1.MvpReduceDomain(searchRoiSolder);
                //阈值化得到分割值
                threRegion = image2.MvpBinaryThreshold(ESeparatemethodType.Isodata, ESeparateLighType.Dark, out int nThreshold);
                //标记连通区域
                connectRegion = threRegion.MvpConnection();
                // Isodata chooses the threshold automatically, and Dark keeps the darker side.
                // Fewer than two regions gives solderNumsError after releasing what exists.
                if (connectRegion.nRegions < 2)
                {
                    image1?.Dispose();
                    image2?.Dispose();
                    searchRoiSolder?.Dispose();
                    threRegion?.Dispose();
                    connectRegion?.Dispose();
                    return AOIErrorType.solderNumsError;
                }
                //筛选面积最大连通区域
                double[] area_tmp = connectRegion.MvpRegionFeatures(ERegionType.Area);
                // Same two-largest-regions choice as in GetPadPosBlob, including the tie handling
                // where the second search starts after the first hit.
                double maxValue = area_tmp.OrderByDescending(o => o).First();
                double maxValue1 = area_tmp.OrderByDescending(o => o).Skip(1).First();
                int maxIndex = Array.IndexOf(area_tmp, maxValue);
                int maxIndex1 = Array.IndexOf(area_tmp, maxValue1, maxValue1 == maxValue ? maxIndex + 1 : 0);
                selectRegion01 = connectRegion.MvpSelectRegion(maxIndex + 1);
                selectRegion02 = connectRegion.MvpSelectRegion(maxIndex1 + 1);
                //转换为封闭矩阵
                shapeRegion01 = selectRegion01.MvpShapeTrans(ERegionShapeType.Rectangle2);
                shapeRegion02 = selectRegion02.MvpShapeTrans(ERegionShapeType.Rectangle2);
                // The union of the two rectangles becomes the domain of sub_image, so the second
                // pass looks only inside the coarse blobs.
                unionRegion3 = shapeRegion01.MvpUnion2(shapeRegion02);

                //根据选出的范围裁剪出一张精细检测图像
                sub_image = image2.MvpReduceDomain(unionRegion3);
                //
                //  根据面积锁定备选导线
                //
                imageRoad = sub_image.MvpRoberts(MvpEdgeType.Min);
                // The Roberts edge image is combined with itself using factor 1.5 and offset 0.
                // The result is subtracted from sub_image to damp edge pixels, and a 7x7 Gaussian
                // with sigma 1.55 then smooths the image.
                imageRoad2 = imageRoad.MvpAddImage(imageRoad, 1.5, 0);
                image3 = sub_image.MvpSubImage(imageRoad2, 1.0, 0);//去除噪声
                gaussImage = image3.MvpGaussImage(7, 7, 1.55, 1.55);

                //再次提取最高区域
                disRegion = gaussImage.MvpBinaryThreshold(ESeparatemethodType.Isodata, ESeparateLighType.Light, out int nThreshold2);
                // A second Isodata threshold, this time keeping the lighter side. Holes with area
                // 1 to 200 are filled, and an opening with radius grayOpeningSize removes parts
                // narrower than that circle.
                imageFillRegion1 = disRegion.MvpFillUpShape(ERegionType.Area, 1, 200);
                imageOpenRegion1 = imageFillRegion1.MvpOpeningCircle(_jm1SolderAOIParams.grayOpeningSize);

                //再次标记连通区域
                subImageConnectRegion = imageOpenRegion1.MvpConnection();
                // The refined pass must also leave at least two regions; otherwise solderNumsError
                // is returned.
                if (subImageConnectRegion.nRegions < 2)
                {
                    image1?.Dispose();
                    image2?.Dispose();
                    image3?.Dispose();
                    imageRoad?.Dispose();
                    imageRoad2?.Dispose();
                    sub_image?.Dispose();
                    gaussImage?.Dispose();

                    searchRoiSolder?.Dispose();
                    threRegion?.Dispose();
                    connectRegion?.Dispose();

                    selectRegion01?.Dispose();
                    selectRegion02?.Dispose();
                    shapeRegion01?.Dispose();
                    shapeRegion02?.Dispose();
                    unionRegion3?.Dispose();
                    disRegion?.Dispose();
                    imageFillRegion1?.Dispose();
                    imageOpenRegion1?.Dispose();
                    subImageConnectRegion?.Dispose();
                    return AOIErrorType.solderNumsError;
                }
                //筛选面积最大连通区域
                area_tmp = subImageConnectRegion.MvpRegionFeatures(ERegionType.Area);
                // The two largest refined regions are the solder blobs. selectRegion001 is the
                // larger one, so it supplies area1 and the first circle.
                maxValue = area_tmp.OrderByDescending(o => o).First();
                maxValue1 = area_tmp.OrderByDescending(o => o).Skip(1).First();
                maxIndex = Array.IndexOf(area_tmp, maxValue);
                maxIndex1 = Array.IndexOf(area_tmp, maxValue1, maxValue1 == maxValue ? maxIndex + 1 : 0);
                selectRegion001 = subImageConnectRegion.MvpSelectRegion(maxIndex + 1);
                selectRegion002 = subImageConnectRegion.MvpSelectRegion(maxIndex1 + 1);
                //转换为封闭矩阵
                shapeRegion001 = selectRegion001.MvpShapeTrans(ERegionShapeType.Rectangle2);
                shapeRegion002 = selectRegion002.MvpShapeTrans(ERegionShapeType.Rectangle2);
                unionRegion02 = shapeRegion001.MvpUnion2(shapeRegion002);
                // Contour1, and later Contour2 and the cross in Contour, are used only for the
                // saved overlay image.
                Contour1 = unionRegion02.MvpGenContourRegionXld(EContoursModelType.Filled);

                //外接矩形
                unionRegion02.MvpSmallestRectangle1(out int[] Row1, out int[] Column1, out int[] Row2, out int[] Column2);
                // searchRect is the axis-aligned box around both refined blobs, given as row1,
                // column1, row2, column2.
                searchRect = new Rectangle1(Row1[0], Column1[0], Row2[0], Column2[0]);

                rectRegion = new MvpRegions(Row1[0], Column1[0], Row2[0], Column2[0]);
                Contour2 = rectRegion.MvpGenContourRegionXld(EContoursModelType.Filled);

                // 中心点
                solderPixPos = new Point((Row1[0] + Row2[0]) / 2, (Column1[0] + Column2[0]) / 2);

                // The center is the integer midpoint of that box (rows 101 and 204 give 152), with
                // X as row and Y as column as in GetPadPosBlob. It must lie within solderDisThre
                // of the image center; otherwise solderDisError is returned before any shape
                // check.
                if (Math.Abs(solderPixPos.X - camera.Height / 2) > _jm1SolderAOIParams.solderDisThre || Math.Abs(solderPixPos.Y - camera.Width / 2) > _jm1SolderAOIParams.solderDisThre)
                {
                    Contour1?.Dispose();
                    Contour?.Dispose();
                    Contour2?.Dispose();
                    image1?.Dispose();
                    image2?.Dispose();
                    image3?.Dispose();
                    imageRoad?.Dispose();
                    imageRoad2?.Dispose();
                    sub_image?.Dispose();
                    gaussImage?.Dispose();

                    searchRoiSolder?.Dispose();
                    threRegion?.Dispose();
                    connectRegion?.Dispose();

                    selectRegion01?.Dispose();
                    selectRegion02?.Dispose();
                    shapeRegion01?.Dispose();
                    shapeRegion02?.Dispose();
                    unionRegion3?.Dispose();
                    disRegion?.Dispose();
                    imageFillRegion1?.Dispose();
                    imageOpenRegion1?.Dispose();
                    subImageConnectRegion?.Dispose();

                    selectRegion001?.Dispose();
                    selectRegion002?.Dispose();
                    shapeRegion001?.Dispose();
                    shapeRegion002?.Dispose();
                    unionRegion02?.Dispose();
                    rectRegion?.Dispose();

                    return AOIErrorType.solderDisError;
                }
                else
                {
                    Contour = new MvpContours();
                    // A cross of size 20 at the center, drawn only in the saved overlay.
                    Contour.MvpGenCrossContourXld(solderPixPos.X, solderPixPos.Y, 20, 0);

                    //求取面积及半径
                    double[] row_tmp = null, col_tmp = null;
                    double[] row_tmp1 = null, col_tmp1 = null;
                    // Areas come from MvpAreaCenter and radii from each blob's smallest enclosing
                    // circle. The circles are listed with the larger blob first.
                    var area1 = selectRegion001.MvpAreaCenter(ref row_tmp, ref col_tmp);
                    var area2 = selectRegion002.MvpAreaCenter(ref row_tmp1, ref col_tmp1);

                    selectRegion001.MvpSmallestCircle(out double[] row1, out double[] column1, out double[] radius1);
                    selectRegion002.MvpSmallestCircle(out double[] row2, out double[] column2, out double[] radius2);

                    solderCircle.Add(new Circle(row1[0], column1[0], radius1[0]));
                    solderCircle.Add(new Circle(row2[0], column2[0], radius2[0]));


                    // With isSave, three files are written: the cropped search domain to
                    // proImage1Path, the same crop with both blobs painted gray 140 to
                    // proImage2Path, and a three-channel overlay with blob outlines, box and cross
                    // in three colors to imagePath.
                    if (isSave)
                    {
                        var ImageCrop = image2.MvpCropDomain();
                        ImageCrop.MvpWriteImage(_jm1SolderAOIParams.proImage1Path);

                        // The painted copy replaces image2 after the old image is released, so the
                        // second crop shows the blobs filled.
                        var paintImage2 = image2.MvpPaintRegion(unionRegion02, new int[] { 140 }, ERegionFillType.Fill);
                        image2.Dispose();
                        image2 = paintImage2;
                        var ImageCrop2 = image2.MvpCropDomain();
                        ImageCrop2.MvpWriteImage(_jm1SolderAOIParams.proImage2Path);
                        var mvpImage3 = image1.MvpCopyImage();
                        var mvpImage4 = image1.MvpCopyImage();
                        //将图像复制三份并叠加成为一个三通道的图像
                        var mvpImage5 = image1.MvpCompose3(mvpImage3, mvpImage4);
                        var regionContour = Contour1.MvpGenRegionContourXld(ERegionFillType.Margin);
                        var regionContour0 = Contour2.MvpGenRegionContourXld(ERegionFillType.Margin);
                        var regionContour1 = Contour.MvpGenRegionContourXld(ERegionFillType.Margin);
                        var mvpImage6 = regionContour.MvpPaintRegion(mvpImage5, new int[] { 255, 0, 0 }, ERegionFillType.Fill);
                        var mvpImage7 = regionContour0.MvpPaintRegion(mvpImage6, new int[] { 0, 255, 0 }, ERegionFillType.Fill);
                        var mvpImage8 = regionContour1.MvpPaintRegion(mvpImage7, new int[] { 0, 0, 255 }, ERegionFillType.Fill);
                        mvpImage8.MvpWriteImage(imagePath);

                        ImageCrop.Dispose();
                        image2.Dispose();
                        ImageCrop2.Dispose();
                        mvpImage3.Dispose();
                        mvpImage4.Dispose();
                        mvpImage6.Dispose();
                        mvpImage7.Dispose();
                        mvpImage8.Dispose();
                        mvpImage5.Dispose();
                        regionContour.Dispose();
                        regionContour0.Dispose();
                        regionContour1.Dispose();

                    }

                    //求取圆度
                    var circularity1 = selectRegion001.MvpRegionFeatures(ERegionType.Circularity);
                    var circularity2 = selectRegion002.MvpRegionFeatures(ERegionType.Circularity);

                    image1?.Dispose();
                    image2?.Dispose();
                    image3?.Dispose();
                    imageRoad?.Dispose();
                    imageRoad2?.Dispose();
                    sub_image?.Dispose();
                    gaussImage?.Dispose();

                    searchRoiSolder?.Dispose();
                    threRegion?.Dispose();
                    connectRegion?.Dispose();

                    selectRegion01?.Dispose();
                    selectRegion02?.Dispose();
                    shapeRegion01?.Dispose();
                    shapeRegion02?.Dispose();
                    unionRegion3?.Dispose();
                    disRegion?.Dispose();
                    imageFillRegion1?.Dispose();
                    imageOpenRegion1?.Dispose();
                    subImageConnectRegion?.Dispose();

                    selectRegion001?.Dispose();
                    selectRegion002?.Dispose();
                    shapeRegion001?.Dispose();
                    shapeRegion002?.Dispose();
                    unionRegion02?.Dispose();
                    rectRegion?.Dispose();

                    Contour1?.Dispose();
                    Contour?.Dispose();
                    Contour2?.Dispose();

                    // Checks run in the order area, radius, circularity, and each is applied to
                    // both blobs. With solderMinArea 500 and solderMaxArea 3000, areas 450 and
                    // 1200 fail on the first blob. Radius needs both blobs inside the min..max
                    // range; circularity has only a lower bound.
                    if ((area1[0] < _jm1SolderAOIParams.solderMinArea || area2[0] < _jm1SolderAOIParams.solderMinArea) || (area1[0] > _jm1SolderAOIParams.solderMaxArea || area2[0] > _jm1SolderAOIParams.solderMaxArea))
                    {
                        return AOIErrorType.solderAreaError;
                    }
                    else if ((radius1[0] < _jm1SolderAOIParams.solderMinRadius || radius2[0] < _jm1SolderAOIParams.solderMinRadius) || (radius1[0] > _jm1SolderAOIParams.solderMaxRadius || radius2[0] > _jm1SolderAOIParams.solderMaxRadius))
                    {
                        return AOIErrorType.solderRadiusError;
                    }
                    else if (circularity1[0] < _jm1SolderAOIParams.solderMinCircularity || circularity2[0] < _jm1SolderAOIParams.solderMinCircularity)
                    {
                        return AOIErrorType.solderCircularityError;
                    }
                    else
                    {
                        return AOIErrorType.Normal;
                    }
                }
            }
            catch (Exception ex)
            {
                image1?.Dispose();
                image2?.Dispose();
                image3?.Dispose();
                imageRoad?.Dispose();
                imageRoad2?.Dispose();
                sub_image?.Dispose();
                gaussImage?.Dispose();

                searchRoiSolder?.Dispose();
                threRegion?.Dispose();
                connectRegion?.Dispose();

                selectRegion01?.Dispose();
                selectRegion02?.Dispose();
                shapeRegion01?.Dispose();
                shapeRegion02?.Dispose();
                unionRegion3?.Dispose();
                disRegion?.Dispose();
                imageFillRegion1?.Dispose();
                imageOpenRegion1?.Dispose();
                subImageConnectRegion?.Dispose();

                selectRegion001?.Dispose();
                selectRegion002?.Dispose();
                shapeRegion001?.Dispose();
                shapeRegion002?.Dispose();
                unionRegion02?.Dispose();
                rectRegion?.Dispose();

                Contour1?.Dispose();
                Contour?.Dispose();
                Contour2?.Dispose();
                ErrorLog.Instance.WriteErrorLog("提取锡膏坐标失败" + ex.ToString());
                throw new Exception("提取锡膏坐标失败");
            }
        }

        //计算光斑与焊盘的相对关系
        internal bool SetPadAffineMatrix(List<Point> PadRealPos, List<Point> curPadRealPos)
        {
            try
            {
                // Same index-wise pairing as SetSolderAffineMatrix, here fitting loading-map pads
                // onto the currently measured pad positions.
                if (PadRealPos.Count != curPadRealPos.Count)
                {
                    throw new ArgumentException("计算锡膏焊盘关系失败，点数不匹配");
                }
                var PCBX = PadRealPos.Select(p => p.X).ToArray();
                var PCBY = PadRealPos.Select(p => p.Y).ToArray();
                var PadX = curPadRealPos.Select(p => p.X).ToArray();
                var PadY = curPadRealPos.Select(p => p.Y).ToArray();

                var tool = new MvpHomMat2dTool();
                var mvpHomMat = new MvkDotNet.Common.Params.MvpHomMat();
                var imagePoints = PCBX.Zip(PCBY, (x, y) => new Point(x, y).ToMvpPoint2D64f()).ToArray();
                var objectPoints = PadX.Zip(PadY, (x, y) => new Point(x, y).ToMvpPoint2D64f()).ToArray();

                tool.mvpVectorToHomMat2d(imagePoints, objectPoints, ref mvpHomMat);

                // Stores the top two rows in _PCBToPad for GetCurPadMap.
                _PCBToPad = mvpHomMat.mat.Take(6).ToArray();
                return true;
            }
            catch (Exception ex)
            {
                // Unlike the other methods, failures here are passed on unchanged and not logged,
                // so a count mismatch reaches the caller as the ArgumentException itself.
                throw ex;
            }

        }

        /// <summary>
        /// Builds the pad thresholds and search ROI. GetPadPosBlob reads searchROI, padDisThre,
        /// padThreHeight, padThreWidth, padThreArea and padThreErrorRange from the result.
        /// </summary>
        internal bool SetPadAOIParams(List<double> AOIparams, Rectangle1 searchRoi)
        {
            try
            {
                _jm1PadAOIParams = new JM1PadAOIParams(AOIparams, searchRoi);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("加载焊盘检测参数失败" + ex.ToString());
                throw new Exception("加载焊盘检测参数失败");
            }
        }

        //获取光斑坐标位置
        internal bool GetCurPadMap(out Dictionary<int, Dictionary<int, RecheckDiePoint>> Map)
        {
            // Mirrors GetSolderMap but uses _PCBToPad. State and Angle are copied unchanged, and
            // the result replaces _curPadMap.
            try
            {
                Map = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                var Mat = new MvpHomMat();
                Mat.mat = _PCBToPad.Concat(new double[] { 0, 0, 1 }).ToArray();
                var tool = new MvpHomMat2dTool();

                //_padMap[Wafer序号][die序号]  遍历所有Wafer  遍历所有Die
                foreach (var item in _padMap)
                {
                    //num为每个wafer的key，mappoint为匹配的每个wafer的对应的die
                    var num = item.Key;
                    var Mappoints = new Dictionary<int, RecheckDiePoint>();

                    //遍历wafer每个die
                    foreach (var i in item.Value)
                    {
                        var j = i.Key;
                        var map = i.Value;

                        var MapMat = new MvpPoint2D64f[1];
                        tool.mvpAffineTransPoint2d(Mat, new Point(map.X, map.Y).ToMvpPoint2D64fArray1(), ref MapMat);
                        RecheckDiePoint recheckDiePoint = new RecheckDiePoint(MapMat[0].x, MapMat[0].y, map.State, map.Angle);
                        Mappoints.Add(j, recheckDiePoint);
                    }

                    Map.Add(num, Mappoints);
                }
                _curPadMap = Map;
                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("获取实际焊盘坐标失败" + ex.ToString());
                throw new Exception("获取实际焊盘坐标失败");
            }


        }

        //导入WaferMark防呆参数
        internal bool SetWaferMarkAOIParams(List<int> AOIparams, List<double> AOIparams1, int[] Mat)
        {
            try
            {
                // The object built here supplies every wafer mark setting; a failed construction
                // leaves the previous settings assigned.
                _jm1WaferMarkAOIParams = new JM1WaferMarkAOIParams(AOIparams, AOIparams1, Mat);

                return true;
            }
            catch (Exception ex)
            {
                ErrorLog.Instance.WriteErrorLog("加载WaferMark防呆参数失败" + ex.ToString());
                throw new Exception("加载WaferMark防呆参数失败");
            }
        }

        //生成Wafer缺口图像与缺口的灰度特征
        bool GenFeatureImage(double[] rows, double[] cols, int Index, Point startpt, ref MvpImage dieImage, ref MvpImage featureImage)
        {
            // Any images the caller passed in are disposed and replaced, so the caller's old
            // references must not be used afterwards.
            featureImage?.Dispose();
            featureImage = new MvpImage();
            dieImage?.Dispose();
            dieImage = new MvpImage();
            var trainImage = new MvpImage();
            var smallFeaureImage = new MvpImage();
            try
            {
                // The search half-window is the pitch divided by 3.5, so a pitch of 350 gives ±100
                // around each expected die position.
                var xDistance = _jm1WaferMarkAOIParams.waferXDistance / 3.5;
                var yDistance = _jm1WaferMarkAOIParams.waferYDistance / 3.5;
                // Rows run along Y and use waferYNum; columns run along X and use waferXNum.
                var RowNum = _jm1WaferMarkAOIParams.waferYNum;
                var ColNum = _jm1WaferMarkAOIParams.waferXNum;
                // The defaults equal case 2, so any Index outside 1 to 4 walks with +X and -Y
                // steps.
                var px = 1;
                var py = -1;
                var points = new List<RecheckDiePoint>();
                // Input arrays become points with X taken from cols and Y from rows, so cols must
                // be at least as long as rows.
                for (var i = 0; i < rows.Length; i++)
                {
                    points.Add(new RecheckDiePoint(cols[i], rows[i], true, 0));
                }
                // Index picks the walk direction: px is the X step sign across columns and py the
                // Y step sign down rows. The Grid box reaches 16 units past startpt in the walk
                // direction and 2 units behind it.
                var allPointClear = new Grid(startpt.X - 2, startpt.Y - 16, startpt.X + 16, startpt.Y + 2, 50, 50, points);
                switch (Index)
                {
                    case 1:
                        px = 1;
                        py = 1;
                        allPointClear = new Grid(startpt.X - 2, startpt.Y - 2, startpt.X + 16, startpt.Y + 16, 50, 50, points);
                        break;
                    case 2:
                        px = 1;
                        py = -1;
                        allPointClear = new Grid(startpt.X - 2, startpt.Y - 16, startpt.X + 16, startpt.Y + 2, 50, 50, points);
                        break;
                    case 3:
                        px = -1;
                        py = 1;
                        allPointClear = new Grid(startpt.X - 16, startpt.Y - 2, startpt.X + 2, startpt.Y + 16, 50, 50, points);
                        break;
                    case 4:
                        px = -1;
                        py = -1;
                        allPointClear = new Grid(startpt.X - 16, startpt.Y - 16, startpt.X + 2, startpt.Y + 2, 50, 50, points);
                        break;

                }
                // waferMap[i][j] holds one entry per grid cell, whether or not a die is found
                // there, preset to default points.
                var waferMap = new Dictionary<int, Dictionary<int, RecheckDiePoint>>();
                Enumerable.Range(0, RowNum).ToList().ForEach(i =>
                {
                    waferMap.Add(i, new Dictionary<int, RecheckDiePoint>());
                    Enumerable.Range(0, ColNum).ToList().ForEach(j =>
                    {
                        waferMap[i].Add(j, new RecheckDiePoint()); ;
                    });
                });
                var nextRowRealPoint = new RecheckDiePoint();

                trainImage.Dispose();
                // The training image has one byte pixel per die, ColNum wide and RowNum high.
                trainImage.MvpGenImageConst(MvpImgDataType.Byte, ColNum, RowNum);
                for (var i = 0; i < RowNum; i++)
                {
                    if (i == 0)
                    {
                        // The first row starts at startpt. Later rows start at nextRowRealPoint,
                        // which is set at the end of the previous row.
                        nextRowRealPoint = new RecheckDiePoint(startpt.X, startpt.Y, true, 0);
                    }
                    var rowRealPoint = new RecheckDiePoint(nextRowRealPoint.X, nextRowRealPoint.Y, true, 0);
                    for (var j = 0; j < ColNum; j++)
                    {
                        // Looks for a detected point within the half-window around the expected
                        // position. The State of the returned point tells whether one was found.
                        var findPoint = allPointClear.GetPointsInRegionFirstAndDelete(rowRealPoint.X - xDistance, rowRealPoint.Y - yDistance, rowRealPoint.X + xDistance, rowRealPoint.Y + yDistance);
                        if (findPoint.State)
                        {
                            waferMap[i][j] = new RecheckDiePoint(findPoint.X, findPoint.Y, findPoint.State, findPoint.Angle);

                            // Found dies are painted 255 at image row RowNum-i-1, so walk row 0
                            // becomes the bottom image row; with RowNum 10, i=0 paints row 9.
                            var cell = new MvpRegions(RowNum - i - 1, j, RowNum - i - 1, j);
                            var paintImage = trainImage.MvpPaintRegion(cell, new int[] { 255 }, ERegionFillType.Fill);
                            trainImage.Dispose();
                            trainImage = paintImage;
                            cell.Dispose();
                        }
                        else
                        {
                            // A missing die keeps its expected position with State false so the
                            // walk can continue from it.
                            waferMap[i][j] = new RecheckDiePoint(rowRealPoint.X, rowRealPoint.Y, false, rowRealPoint.Angle);
                        }
                        // The next expected cell is one pitch along X from this cell, using the
                        // detected position when there is one, so small drift is followed. With X
                        // 1000, pitch 350 and px -1, the next die is expected at 650.
                        rowRealPoint = new RecheckDiePoint(waferMap[i][j].X + px * _jm1WaferMarkAOIParams.waferXDistance, waferMap[i][j].Y, false, 0);
                    }
                    // By default the next row starts one Y pitch from column 0 of this row, even
                    // when that cell was not found.
                    nextRowRealPoint = new RecheckDiePoint(waferMap[i][0].X, waferMap[i][0].Y + py * _jm1WaferMarkAOIParams.waferYDistance, false, 0);
                    // If a die is found in the first third of the columns, its position is
                    // projected back to column 0 instead. ColNum 10 gives 3 columns to try, and a
                    // hit at k=2 with X 1700, px 1 and pitch 350 starts the next row at X 1000.
                    var searchCols = (int)Math.Floor(ColNum / 3.0);
                    for (var k = 0; k < searchCols; k++)
                    {
                        if (waferMap[i][k].State)
                        {
                            nextRowRealPoint = new RecheckDiePoint(waferMap[i][k].X - k * px * _jm1WaferMarkAOIParams.waferXDistance, waferMap[i][k].Y + py * _jm1WaferMarkAOIParams.waferYDistance, false, 0);
                            break;
                        }
                    }
                }

                dieImage.Dispose();
                // dieImage gets the full-size grid, and featureImage gets a 400x400 bilinear
                // enlargement, which is the image used for matching.
                dieImage = trainImage.Clone();
                smallFeaureImage.Dispose();
                smallFeaureImage = trainImage.MvpZoomImageSize(400, 400, EMvpInterType.Bilinear);
                featureImage.Dispose();
                featureImage = smallFeaureImage.Clone();
                trainImage.Dispose();
                smallFeaureImage.Dispose();
                return true;
            }
            catch (Exception ex)
            {
                // Only trainImage is released here; dieImage and featureImage stay with the caller
                // through the ref parameters.
                trainImage.Dispose();
                ErrorLog.Instance.WriteErrorLog("生成防呆Mark特征图失败" + ex.ToString());
                throw new Exception("生成防呆Mark特征图失败");
            }
        }

        //Wafer防呆Mark检测，通过GetImagePointer1获取Mvp的data指针，模板匹配后获取灰度特征
        internal AOIErrorType CheckWaferMark(string modelPath, string savePath, bool isSave, int Index, double[] rows, double[] cols, Point startpt, out int[] grayMat)
        {
            // grayMat starts as 25 zeros, so every early error return still hands back 25 values.
            grayMat = new int[25];
            int width, height;
            var dieImage = new MvpImage();//sdk data
            var featureImage = new MvpImage();
            try
            {
                ///dieImage 用于绘制
                GenFeatureImage(rows, cols, Index, startpt, ref dieImage, ref featureImage);

                MvpImgDataType data = new MvpImgDataType();
                // Returns a raw pointer plus the height and width of the 400x400 feature image.
                // The Camera below is built from that pointer, and featureImage is disposed only
                // after matching and sampling are done.
                IntPtr pointer = featureImage.MvpGetImagePointer1(ref data, out height, out width);

                if (isSave)
                {
                    featureImage.MvpWriteImage(savePath);
                }
                Camera reExaminImg = new Camera(width, height, "byte", pointer);
                Template tmpl = new Template();
                double score;
                Rectangle1 rect;
                double len, wid;
                List<Circle> h_circle;
                List<LineSeg> h_line;
                List<Rectangle2> h_rectangle2;

                // A nonzero result from match_image means the template at modelPath was not
                // matched. The feature image is saved under a timestamped name in a fixed folder,
                // and WaferMarkMatchError is returned.
                if (WaferRecips.Instance.match_image(reExaminImg, modelPath, out tmpl, out score, out rect, out h_circle, out h_line, out h_rectangle2) != 0)
                {
                    featureImage.MvpWriteImage("D:/algorithm/" + DateTime.Now.ToString("dd_HH-mm-ss-f") + "_模板匹配失败error.bmp");
                    ErrorLog.Instance.WriteErrorLog("图片异常，WaferMark识别失败");
                    dieImage.Dispose();
                    featureImage.Dispose();
                    return AOIErrorType.WaferMarkMatchError;
                }
                //分数不通过
                if (score < _jm1WaferMarkAOIParams.waferMarkMinScore)
                {
                    // A match below waferMarkMinScore also saves the image, without a log entry,
                    // and returns WaferMarkScoreError.
                    featureImage.MvpWriteImage("D:/algorithm/" + DateTime.Now.ToString("dd_HH-mm-ss-f") + "_模板匹配失败error.bmp");
                    dieImage.Dispose();
                    featureImage.Dispose();
                    return AOIErrorType.WaferMarkScoreError;
                }

                // Dividing the matched rectangle's span by 4 gives five sample positions per axis,
                // including both edges. Start_X 100 and End_X 300 give 100, 150, 200, 250, 300.
                len = (rect.End_X - rect.Start_X) / 4;
                wid = (rect.End_Y - rect.Start_Y) / 4;
                List<int> image_hui = new List<int>();
                //5*5
                for (int k = 0; k < 5; k++)
                {
                    // k walks X and j walks Y, so grayMat[k*5+j] is the gray value at X step k and
                    // Y step j. The (int) cast truncates fractional positions, and only the first
                    // channel of each value is kept.
                    for (int j = 0; j < 5; j++)
                    {
                        int[] grayVal = featureImage.MvpGetGrayVal((int)(rect.Start_X + len * k), (int)(rect.Start_Y + wid * j));
                        image_hui.Add(grayVal[0]);
                    }
                }
                grayMat = image_hui.ToArray();
                // The 25 sampled values must match the stored pattern exactly in all but at most
                // waferMarkGrayNumThre positions.
                if (!CompareArrays(grayMat, _jm1WaferMarkAOIParams.waferMarkGrayMat, _jm1WaferMarkAOIParams.waferMarkGrayNumThre))
                {
                    dieImage.Dispose();
                    featureImage.Dispose();
                    return AOIErrorType.WaferMarkGrayMatError;
                }
                dieImage.Dispose();
                featureImage.Dispose();
                return AOIErrorType.Normal;
            }
            catch (Exception ex)
            {
                dieImage.Dispose();
                featureImage.Dispose();
                ErrorLog.Instance.WriteErrorLog("识别Wafer防呆Mark失败" + ex.ToString());
                throw new Exception("识别Wafer防呆Mark失败");
            }
        }

        /// <summary>
        /// Counts exact mismatches position by position and returns false as soon as the count
        /// exceeds n; with n 2, three differing positions fail at the third. Arrays of different
        /// length never pass, and identical arrays pass for any n.
        /// </summary>
        private static bool CompareArrays(int[] arr1, int[] arr2, int n)
        {
            if (arr1.Length != arr2.Length)
                return false;
            int diffCount = 0;
            for (int i = 0; i < arr1.Length; i++)
            {
                if (arr1[i] != arr2[i])
                {
                    diffCount++;
                    if (diffCount > n)
                        return false;
                }
            }
            return true;
        }
    }
}
