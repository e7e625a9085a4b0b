/*
 * Builds shape-matching templates from physical dimensions, computes overlay outlines for the same
 * shapes, forwards coordinate conversions to the calibration manager, runs template matching and
 * writes a position-check report. createShapeTemplate and showTemplateContour both turn physical
 * sizes into pixels by dividing by the sensor calibration's mean absolute pixel size.
 * createShapeTemplate then paints a two-level image of the shape, stores a shape model (and
 * optionally a caliper) under the template folder through WaferRecips, and saves template.bmp
 * there. The coordinate and match methods either succeed or rethrow any failure as
 * ApplicationException; match alone can also return false.
 */
using GALVAVO;
using GALVAVO.Converter;
using MathNet.Numerics.LinearAlgebra.Double;
using MvkDotNet.Common.Params;
using MvkDotNet.Coordinate;
using MvkDotNet.Light;
using MvkDotNet.MvpContour.Params;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SemiconductorVisionAlgorithm.SemiCalib;
using SemiconductorVisionAlgorithm.SemiComAlgorithm;
using SemiconductorVisionAlgorithm.SemiParams;
using SemiconductorVisionAlgorithm.SemiWaferRecip;
using MvkDotNet.Region.Params;

namespace MibeTec
{
    public partial class JM1Manager
    {
        private static readonly object obj = new object();

        //创建关键区域模版（圆形、方形、三角形、菱形、十字），isBright模版中关键区域亮则为true，isCaliper是否创建带卡尺的模版，filePath模板文件夹所在的文件路径
        //圆形shapeParams=[直径],方形shapeParams=[宽，高]，三角形shapeParams=[底边，高]，菱形shapeParams=[左右顶点距离，上下顶点距离]
        public bool createShapeTemplate(string sensor_id, int calib_id, MarkShapeType type, List<double> shapeParams, bool isBright, double score, bool isCaliper, string filePath)
        {
            // Every image, region and contour is declared before the try so the catch block can
            // dispose whatever was created before a failure.
            MvpImage image1 = new MvpImage();
            MvpImage template = null;
            MvpImage shapeImage = null;
            MvpRegions shapeRegions = null;
            MvpRegions innerRegions = null;
            MvpRegions contourRegions = null;
            MvpContours contours = new MvpContours();
            try
            {
                // The template folder must already exist; the model, the caliper and template.bmp
                // are all written into it.
                if (!Directory.Exists(filePath)) throw new Exception("文件夹路径不存在，请先创建文件夹");
                // The calibration object must be a SensorPix. Its Xdet and Ydet are averaged by
                // absolute value, so a negative axis sign does not flip sizes.
                SensorPix calib_object = CalibManager.Get_Calib_Object(sensor_id, calib_id) as SensorPix;
                // Example: Xdet 0.005 and Ydet -0.005 give pixDet 0.005, so a physical diameter of
                // 1.0 becomes 200 pixels.
                double pixDet = (Math.Abs(calib_object.Xdet) + Math.Abs(calib_object.Ydet)) / 2.0;
                List<double> shapePixelParams = shapeParams.Select(x => x / pixDet).ToList();
                double rows = 0, cols = 0;

                // The background gets graylevel2 and the shape gets graylevel: a bright mark is
                // 128 on 0, a dark mark is 0 on 128.
                int graylevel = 128, graylevel2 = 0;
                if (!isBright)
                {
                    graylevel = 0;
                    graylevel2 = 128;
                }

                //创建二值图
                if (type == MarkShapeType.Circle)
                {
                    if (shapeParams.Count != 1) throw new Exception("圆形形状参数数量错误");
                    // The canvas adds a 20% margin around the shape. A 200-pixel diameter gives
                    // offset 40 and a 240 by 240 image with the circle of radius 100 centred at
                    // (120, 120).
                    double offset = shapePixelParams[0] * 0.2;
                    rows = shapePixelParams[0] + offset;
                    cols = shapePixelParams[0] + offset;
                    // MvpGenImageConst takes columns then rows, while the MvpRegions rectangle
                    // below takes rows then columns; both must describe the same canvas.
                    image1.MvpGenImageConst(MvpImgDataType.MVPE_U8, (int)cols, (int)rows);
                    // A region covering the whole canvas is painted with the background gray
                    // first, and the shape is painted over it.
                    shapeRegions = new MvpRegions(0, 0, (int)rows, (int)cols);
                    shapeImage = image1.MvpPaintRegion(shapeRegions, new int[1] { graylevel2 });
                    // Only the circle branch sets innerRegions, built from centre row, centre
                    // column and radius; the polygon branches use contourRegions instead.
                    innerRegions = new MvpRegions(rows / 2, cols / 2, shapePixelParams[0] / 2);
                    template = shapeImage.MvpPaintRegion(innerRegions, new int[1] { graylevel });
                }


                else if (type == MarkShapeType.Rectangle)
                {
                    if (shapeParams.Count != 2) throw new Exception("正矩形形状参数数量错误");
                    // The margin comes from the larger side. Width 300 px and height 100 px give
                    // offset 60, so cols 360 and rows 160.
                    double offset = shapePixelParams.Max() * 0.2;
                    rows = shapePixelParams[1] + offset;
                    cols = shapePixelParams[0] + offset;
                    image1.MvpGenImageConst(MvpImgDataType.MVPE_U8, (int)cols, (int)rows);
                    shapeRegions = new MvpRegions(0, 0, (int)rows, (int)cols);
                    shapeImage = image1.MvpPaintRegion(shapeRegions, new int[1] { graylevel2 });



                    // x holds row coordinates and y holds column coordinates of the four corners,
                    // centred on the canvas. With the numbers above the rows are 30 and 130 and
                    // the columns 30 and 330.
                    double[] x = new double[] { (rows - shapePixelParams[1]) / 2.0, (rows + shapePixelParams[1]) / 2.0, (rows + shapePixelParams[1]) / 2.0, (rows - shapePixelParams[1]) / 2.0 };
                    double[] y = new double[] { (cols - shapePixelParams[0]) / 2.0, (cols - shapePixelParams[0]) / 2.0, (cols + shapePixelParams[0]) / 2.0, (cols + shapePixelParams[0]) / 2.0 };
                    contours.MvpGenContourPolygonXld(x, y);
                    contourRegions = contours.MvpGenRegionContourXld(ERegionFillType.FILL);
                    template = shapeImage.MvpPaintRegion(contourRegions, new int[1] { graylevel });
                }

                else if (type == MarkShapeType.Triangle)
                {
                    if (shapeParams.Count != 2) throw new Exception("三角形形状参数数量错误");
                    double offset = shapePixelParams.Max() * 0.2;
                    rows = shapePixelParams[1] + offset;
                    cols = shapePixelParams[0] + offset;
                    image1.MvpGenImageConst(MvpImgDataType.MVPE_U8, (int)cols, (int)rows);
                    shapeRegions = new MvpRegions(0, 0, (int)rows, (int)cols);
                    shapeImage = image1.MvpPaintRegion(shapeRegions, new int[1] { graylevel2 });
                    // Apex at the top centre column, base along the lower row spanning the full
                    // base width.
                    double[] x = new double[] { (rows - shapePixelParams[1]) / 2.0, (rows + shapePixelParams[1]) / 2.0, (rows + shapePixelParams[1]) / 2.0 };
                    double[] y = new double[] { cols / 2.0, (cols - shapePixelParams[0]) / 2.0, (cols + shapePixelParams[0]) / 2.0 };
                    contours.MvpGenContourPolygonXld(x, y);
                    contourRegions = contours.MvpGenRegionContourXld(ERegionFillType.FILL);
                    template = shapeImage.MvpPaintRegion(contourRegions, new int[1] { graylevel });
                }

                else if (type == MarkShapeType.Rhombus)
                {
                    if (shapeParams.Count != 2) throw new Exception("菱形形状参数数量错误");
                    double offset = shapePixelParams.Max() * 0.2;
                    rows = shapePixelParams[1] + offset;
                    cols = shapePixelParams[0] + offset;
                    image1.MvpGenImageConst(MvpImgDataType.MVPE_U8, (int)cols, (int)rows);
                    shapeRegions = new MvpRegions(0, 0, (int)rows, (int)cols);
                    shapeImage = image1.MvpPaintRegion(shapeRegions, new int[1] { graylevel2 });

                    // Vertices in order top, left, bottom, right, each at half the diagonal from
                    // the canvas centre.
                    double[] x = new double[] { (rows - shapePixelParams[1]) / 2.0, rows / 2.0, (rows + shapePixelParams[1]) / 2.0, rows / 2.0 };
                    double[] y = new double[] { cols / 2.0, (cols - shapePixelParams[0]) / 2.0, cols / 2.0, (cols + shapePixelParams[0]) / 2.0 };
                    contours.MvpGenContourPolygonXld(x, y);
                    contourRegions = contours.MvpGenRegionContourXld(ERegionFillType.FILL);
                    template = shapeImage.MvpPaintRegion(contourRegions, new int[1] { graylevel });
                }

                else if (type == MarkShapeType.Cross)
                {
                    if (shapeParams.Count != 4) throw new Exception("十字形状参数数量错误");
                    // Parameters are [overall width, overall height, vertical bar width,
                    // horizontal bar height]. Each overall size must exceed the matching bar size
                    // so the arms reach past the centre; comparing before pixel conversion gives
                    // the same result.
                    if (shapeParams[0] <= shapeParams[2] || shapeParams[1] <= shapeParams[3]) throw new Exception("十字参数大小错误");

                    // After the size check the maximum is always the overall width or height.
                    // Example: 400 by 300 px with 60 px bars gives offset 80, cols 480 and rows
                    // 380.
                    double offset = shapePixelParams.Max() * 0.2;
                    rows = shapePixelParams[1] + offset;
                    cols = shapePixelParams[0] + offset;
                    image1.MvpGenImageConst(MvpImgDataType.MVPE_U8, (int)cols, (int)rows);
                    shapeRegions = new MvpRegions(0, 0, (int)rows, (int)cols);
                    shapeImage = image1.MvpPaintRegion(shapeRegions, new int[1] { graylevel2 });

                    // CX and CY are the centre row and column; WW and HH are half the overall
                    // width and height, w and h half the bar sizes.
                    double CX = rows / 2, CY = cols / 2, WW = shapePixelParams[0] / 2, HH = shapePixelParams[1] / 2, w = shapePixelParams[2] / 2, h = shapePixelParams[3] / 2;
                    // Twelve vertices walk the outline. Index 0 is the top-left corner of the
                    // vertical bar, 2 and 3 the left arm's end, 5 and 6 the bottom of the vertical
                    // bar, 8 and 9 the right arm's end, 11 the top-right corner. The cross caliper
                    // below indexes these positions.
                    double[] x = new double[] { CX - HH, CX - h, CX - h, CX + h, CX + h, CX + HH, CX + HH, CX + h, CX + h, CX - h, CX - h, CX - HH };
                    double[] y = new double[] { CY - w, CY - w, CY - WW, CY - WW, CY - w, CY - w, CY + w, CY + w, CY + WW, CY + WW, CY + w, CY + w };
                    contours.MvpGenContourPolygonXld(x, y);
                    contourRegions = contours.MvpGenRegionContourXld(ERegionFillType.FILL);
                    template = shapeImage.MvpPaintRegion(contourRegions, new int[1] { graylevel });
                }

                // The match region is the whole template canvas, from (0, 0) to (rows, cols).
                Rectangle1 rect1 = new Rectangle1(0, 0, (int)rows, (int)cols);
                List<Rectangle1> MatchROI = new List<Rectangle1>();
                MatchROI.Add(rect1);//---回形规则匹配区域

                Camera image2 = null;
                // The painted MvpImage is converted into the Camera image type that model creation
                // takes, returned through the ref argument.
                ParameterTrans.Instance.MvpImage2MwImage(template, ref image2);

                ModelShape Model = new ModelShape();
                // Model parameters are set for filePath before CreateModel builds the model from
                // the image. Matching parameters, including the caller's minimum score, are
                // written after it.
                Model.SetModelParam(filePath, MatchROI, new List<Rectangle1>(), 0, -10, 20, "use_polarity");
                WaferRecips.Instance.CreateModel(filePath, image2, Model);
                Model.SetMatchingParam(filePath, new Rectangle1(), score, 1);
                // The ModelShape is disposed here, once its parameters and model have been handed
                // over for filePath.
                Model.Dispose();

                if (isCaliper)
                {
                    CaliperBase cali = null;
                    // Caliper sizes, instance count and threshold are fixed for every shape; only
                    // the measure count and the polarity depend on the inputs.
                    int num_ins = 1, lenght1 = 15, lenght2 = 10, lenght3 = 30;
                    double threshold = 0.85;
                    // A bright mark uses "negative" gradient polarity and a dark mark "positive".
                    string grad_pol = isBright ? "negative" : "positive";

                    if (type == MarkShapeType.Circle)
                    {
                        cali = new CaliperCirc1();
                        // Measures are spaced about every 17 pixels of circumference. A 200-pixel
                        // diameter gives 628.3 / 17 = 36.96, truncated to 36.
                        int num_mea = (int)(shapePixelParams[0] * Math.PI / 17.0);
                        Circle circle = new Circle(rows / 2, cols / 2, shapePixelParams[0] / 2);
                        cali.SetCaliperParam(filePath, num_mea, lenght1, lenght2, 0, threshold, num_ins, lenght3, grad_pol, true, circle);
                    }

                    else if (type == MarkShapeType.Rectangle || type == MarkShapeType.Rhombus)
                    {
                        cali = new CaliperLine4();
                        // The polygon vertices are read back from the contour generated above, in
                        // the order they were given, four for a rectangle or rhombus.
                        contours.MvpGetContourXld(out double[] rows_double, out double[] cols_double);
                        double difference1 = 0, difference2 = 0, difference3 = 0, difference4 = 0;
                        // Point is built as (column, row), while LineSeg below takes (row, column,
                        // row, column).
                        ComAlgorithm.Instance.CalculatePtToPtDistance(new Point(cols_double[0], rows_double[0]), new Point(cols_double[1], rows_double[1]), ref difference1);
                        ComAlgorithm.Instance.CalculatePtToPtDistance(new Point(cols_double[1], rows_double[1]), new Point(cols_double[2], rows_double[2]), ref difference2);
                        ComAlgorithm.Instance.CalculatePtToPtDistance(new Point(cols_double[2], rows_double[2]), new Point(cols_double[3], rows_double[3]), ref difference3);
                        ComAlgorithm.Instance.CalculatePtToPtDistance(new Point(cols_double[3], rows_double[3]), new Point(cols_double[0], rows_double[0]), ref difference4);
                        int num_mea1 = (int)(difference1 / 17.0);
                        int num_mea2 = (int)(difference2 / 17.0);
                        int num_mea3 = (int)(difference3 / 17.0);
                        int num_mea4 = (int)(difference4 / 17.0);
                        // One measure count serves all four sides, so the longest side decides it.
                        // For 300 by 100 px, 300 / 17 truncates to 17 and 100 / 17 to 5, so 17 is
                        // used.
                        int num_mea = new int[] { num_mea1, num_mea2, num_mea3, num_mea4 }.Max();
                        LineSeg line1 = new LineSeg(rows_double[0], cols_double[0], rows_double[1], cols_double[1]);
                        LineSeg line2 = new LineSeg(rows_double[1], cols_double[1], rows_double[2], cols_double[2]);
                        LineSeg line3 = new LineSeg(rows_double[2], cols_double[2], rows_double[3], cols_double[3]);
                        LineSeg line4 = new LineSeg(rows_double[3], cols_double[3], rows_double[0], cols_double[0]);
                        List<LineSeg> Lines = new List<LineSeg>() { line1, line2, line3, line4 };
                        cali.SetCaliperParam(filePath, num_mea, lenght1, lenght2, 0, threshold, num_ins, lenght3, grad_pol, true, Lines);
                    }

                    else if (type == MarkShapeType.Triangle)
                    {
                        // This throw lands in the catch below, which disposes and rethrows. The
                        // shape model has already been created in the folder by then, but
                        // template.bmp is not written.
                        throw new Exception("暂不支持添加三角形模板卡尺");
                    }

                    else if (type == MarkShapeType.Cross)
                    {
                        cali = new CaliperLine4();
                        contours.MvpGetContourXld(out double[] rows_double, out double[] cols_double);
                        double difference1 = 0, difference2 = 0, difference3 = 0, difference4 = 0;
                        // The four lines span the cross's full length: 0 to 5 and 6 to 11 are the
                        // left and right edges of the vertical bar, 9 to 2 and 3 to 8 the top and
                        // bottom edges of the horizontal bar.
                        ComAlgorithm.Instance.CalculatePtToPtDistance(new Point(cols_double[0], rows_double[0]), new Point(cols_double[5], rows_double[5]), ref difference1);
                        ComAlgorithm.Instance.CalculatePtToPtDistance(new Point(cols_double[6], rows_double[6]), new Point(cols_double[11], rows_double[11]), ref difference2);
                        ComAlgorithm.Instance.CalculatePtToPtDistance(new Point(cols_double[9], rows_double[9]), new Point(cols_double[2], rows_double[2]), ref difference3);
                        ComAlgorithm.Instance.CalculatePtToPtDistance(new Point(cols_double[3], rows_double[3]), new Point(cols_double[8], rows_double[8]), ref difference4);
                        int num_mea1 = (int)(difference1 / 17.0);
                        int num_mea2 = (int)(difference2 / 17.0);
                        int num_mea3 = (int)(difference3 / 17.0);
                        int num_mea4 = (int)(difference4 / 17.0);
                        int num_mea = new int[] { num_mea1, num_mea2, num_mea3, num_mea4 }.Max();
                        LineSeg line1 = new LineSeg(rows_double[0], cols_double[0], rows_double[5], cols_double[5]);
                        LineSeg line2 = new LineSeg(rows_double[6], cols_double[6], rows_double[11], cols_double[11]);
                        LineSeg line3 = new LineSeg(rows_double[9], cols_double[9], rows_double[2], cols_double[2]);
                        LineSeg line4 = new LineSeg(rows_double[3], cols_double[3], rows_double[8], cols_double[8]);
                        List<LineSeg> Lines = new List<LineSeg>() { line1, line2, line3, line4 };
                        cali.SetCaliperParam(filePath, num_mea, lenght1, lenght2, 0, threshold, num_ins, lenght3, grad_pol, true, Lines);
                    }
                    // The caliper is saved into the same folder as the model, only when isCaliper
                    // is set.
                    WaferRecips.Instance.CreateCaliper(filePath, cali);
                }

                // The template image is saved as template.bmp inside the folder, joined with a
                // Windows backslash.
                template.MvpWriteImage(filePath + @"\template.bmp");
                image1.Dispose();
                template.Dispose();
                shapeImage.Dispose();
                shapeRegions.Dispose();
                // innerRegions is set only for a circle and contourRegions only for polygons,
                // hence the null-conditional disposal.
                innerRegions?.Dispose();
                contourRegions?.Dispose();
                contours.Dispose();
                return true;
            }
            catch (Exception e)
            {
                // On any failure every object created so far is disposed, then a new exception
                // carries a failure prefix plus the full text of the original.
                image1?.Dispose();
                template?.Dispose();
                shapeImage?.Dispose();
                shapeRegions?.Dispose();
                innerRegions?.Dispose();
                contourRegions?.Dispose();
                contours?.Dispose();
                throw new Exception("模板生成失败。" + e.ToString());
            }
        }

        //获取关键区域模版（圆形、方形、三角形、菱形、十字）的轮廓,当为圆形时，线默认为null，当为方形时圆形默认为null
        //圆形shapeParams=[直径],方形shapeParams=[宽，高]，三角形shapeParams=[底边，高]，菱形shapeParams=[左右顶点距离，上下顶点距离]
        public bool showTemplateContour(string sensor_id, int calib_id, MarkShapeType type, List<double> shapeParams, out Circle circle, out List<LineSeg> Lines)
        {
            // Only one output is filled, circle for a circle and Lines for every other shape; the
            // other stays null.
            circle = null;
            Lines = null;
            try
            {
                SensorPix calib_object = CalibManager.Get_Calib_Object(sensor_id, calib_id) as SensorPix;
                // The pixel conversion matches createShapeTemplate, so overlays have the same
                // pixel size as the generated template.
                double pixDet = (Math.Abs(calib_object.Xdet) + Math.Abs(calib_object.Ydet)) / 2.0;
                List<double> shapePixelParams = shapeParams.Select(x => x / pixDet).ToList();
                // The outline is centred on the calibration image's centre, not on a template
                // canvas; coordinates are (row, column) = (Y, X).
                double centerY = calib_object.Height / 2;
                double centerX = calib_object.Width / 2;

                if (type == MarkShapeType.Circle)
                {
                    if (shapeParams.Count != 1) throw new Exception("圆形形状参数数量错误");
                    circle = new Circle(centerY, centerX, shapePixelParams[0] / 2);
                }

                else if (type == MarkShapeType.Triangle)
                {
                    if (shapeParams.Count != 2) throw new Exception("三角形形状参数数量错误");
                    double width = shapePixelParams[0] / 2;
                    double height = shapePixelParams[1] / 2;
                    Lines = new List<LineSeg>();
                    // Apex at the top centre, then the base, then back to the apex, following the
                    // same layout as the template polygon.
                    Lines.Add(new LineSeg(centerY - height, centerX, centerY + height, centerX - width));
                    Lines.Add(new LineSeg(centerY + height, centerX - width, centerY + height, centerX + width));
                    Lines.Add(new LineSeg(centerY + height, centerX + width, centerY - height, centerX));
                }

                else if (type == MarkShapeType.Rhombus)
                {
                    if (shapeParams.Count != 2) throw new Exception("菱形形状参数数量错误");
                    double width = shapePixelParams[0] / 2;
                    double height = shapePixelParams[1] / 2;
                    Lines = new List<LineSeg>();
                    // Four sides run top to left, left to bottom, bottom to right and right to
                    // top.
                    Lines.Add(new LineSeg(centerY - height, centerX, centerY, centerX - width));
                    Lines.Add(new LineSeg(centerY, centerX - width, centerY + height, centerX));
                    Lines.Add(new LineSeg(centerY + height, centerX, centerY, centerX + width));
                    Lines.Add(new LineSeg(centerY, centerX + width, centerY - height, centerX));
                }

                else if (type == MarkShapeType.Rectangle)
                {
                    if (shapeParams.Count != 2) throw new Exception("正矩形形状参数数量错误");
                    double width = shapePixelParams[0] / 2;
                    double height = shapePixelParams[1] / 2;
                    Lines = new List<LineSeg>();
                    // Sides run left edge downward, bottom edge rightward, right edge upward and
                    // top edge leftward.
                    Lines.Add(new LineSeg(centerY - height, centerX - width, centerY + height, centerX - width));
                    Lines.Add(new LineSeg(centerY + height, centerX - width, centerY + height, centerX + width));
                    Lines.Add(new LineSeg(centerY + height, centerX + width, centerY - height, centerX + width));
                    Lines.Add(new LineSeg(centerY - height, centerX + width, centerY - height, centerX - width));
                }

                else if (type == MarkShapeType.Cross)
                {
                    if (shapeParams.Count != 4) throw new Exception("十字形状参数数量错误");
                    // Same parameter layout and size check as in createShapeTemplate.
                    if (shapeParams[0] <= shapeParams[2] || shapeParams[1] <= shapeParams[3]) throw new Exception("十字参数大小错误");
                    double WW = shapePixelParams[0] / 2, HH = shapePixelParams[1] / 2, w = shapePixelParams[2] / 2, h = shapePixelParams[3] / 2;
                    Lines = new List<LineSeg>();
                    // Twelve segments trace the cross edge by edge, starting down the left side of
                    // the top arm and going round the left, bottom and right arms back to the top
                    // edge.
                    Lines.Add(new LineSeg(centerY - HH, centerX - w, centerY - h, centerX - w));
                    Lines.Add(new LineSeg(centerY - h, centerX - w, centerY - h, centerX - WW));
                    Lines.Add(new LineSeg(centerY - h, centerX - WW, centerY + h, centerX - WW));
                    Lines.Add(new LineSeg(centerY + h, centerX - WW, centerY + h, centerX - w));
                    Lines.Add(new LineSeg(centerY + h, centerX - w, centerY + HH, centerX - w));
                    Lines.Add(new LineSeg(centerY + HH, centerX - w, centerY + HH, centerX + w));
                    Lines.Add(new LineSeg(centerY + HH, centerX + w, centerY + h, centerX + w));
                    Lines.Add(new LineSeg(centerY + h, centerX + w, centerY + h, centerX + WW));
                    Lines.Add(new LineSeg(centerY + h, centerX + WW, centerY - h, centerX + WW));
                    Lines.Add(new LineSeg(centerY - h, centerX + WW, centerY - h, centerX + w));
                    Lines.Add(new LineSeg(centerY - h, centerX + w, centerY - HH, centerX + w));
                    Lines.Add(new LineSeg(centerY - HH, centerX + w, centerY - HH, centerX - w));
                }
                return true;
            }
            catch (Exception e)
            {
                // Failures are wrapped with a prefix and the original exception text.
                throw new Exception("模板轮廓生成失败。" + e.ToString());
            }
        }

        //计算真实物理坐标(标尺坐标->物理坐标)
        public bool get_real_by_pixel(string sensor, string calib_sensor, Point ruler, Point pix, out Point real)
        {
            // This call also passes the pixel point and a true flag, unlike get_real_by_ruler.
            // These wrappers return true or throw, never false.
            real = null;
            try
            {
                CalibManager.Instance.get_real_by_ruler(sensor, calib_sensor, ruler, pix, ref real, true);
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.ToString());
            }
        }

        //计算标尺坐标(物理坐标->标尺坐标)
        public bool get_ruler_by_real(string sensor, string calib_sensor, Point real, out Point ruler)
        {
            ruler = null;
            try
            {
                // ruler is filled directly by CalibManager; the null set above only covers the
                // case where that call throws.
                CalibManager.Instance.get_ruler_by_real(sensor, calib_sensor, real, out ruler);
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.ToString());
            }
        }

        //计算物理坐标(标尺坐标->物理坐标)
        public bool get_real_by_ruler(string sensor, string calib_sensor, Point ruler, out Point real)
        {
            real = null;
            try
            {
                // Same conversion as get_real_by_pixel but without a pixel point or the extra
                // flag.
                CalibManager.Instance.get_real_by_ruler(sensor, calib_sensor, ruler, ref real);
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.ToString());
            }
        }
        //模版相关,匹配到的关键区域模版
        /*
         * 输入，image关键区域图像，dirctory模板文件的路径
         * 输出，template最匹配模版的模版
         * cur_score最匹配的模版的分数
         * cur_rect1_contour最近匹配的模版的轮廓
         */
        public bool match(Camera image, string dirctory, out Template template, out double cur_score, out Rectangle1 cur_rect1_contour)
        {
            // Outputs start at null and zero so a caller sees these defaults when matching fails.
            template = null;
            cur_score = 0;
            cur_rect1_contour = null;
            try
            {
                // The circle, line and rotated-rectangle contours from matching are discarded;
                // only the template, score and axis-aligned box are returned.
                int errorCode = WaferRecips.Instance.match_image(image, dirctory, out template, out cur_score, out cur_rect1_contour, out List<Circle> circle, out List<LineSeg> line, out List<Rectangle2> match_rect2_contour);//模式匹配
                // A nonzero error code is logged and reported as false rather than thrown; only
                // exceptions become ApplicationException.
                if (errorCode != 0)
                {
                    ErrorLog.Instance.WriteErrorLog("模版匹配失败异常码:" + errorCode.ToString());
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                throw new ApplicationException(e.ToString());
            }
        }

        //位置验证
        public void pos_verify(string directory, List<Point> wsrulerther, List<Point> wsrulernow)
        {

            // Creating and closing the file empties it, or creates it, so each call writes a fresh
            // report; both writers below open it in append mode.
            string filePath = Path.Combine(directory, "WsPos_Verify.txt");
            File.Create(filePath).Close();


            // Lists of unequal length write one failure line and stop, leaving no deviation rows.
            if (wsrulerther.Count != wsrulernow.Count)
            {
                using (StreamWriter sw = new StreamWriter(filePath, true))
                {
                    sw.WriteLine("坐标长度不等，验证失败");
                }
                return;
            }
            List<Point> deviation = new List<Point>();
            for (int i = 0; i < wsrulerther.Count; i++)
            {
                // Deviation is the current point minus the stored one: now (10.5, 3.0) and stored
                // (10.0, 2.5) give (0.5, 0.5).
                Point deviation_pre = new Point(wsrulernow[i].X - wsrulerther[i].X, wsrulernow[i].Y - wsrulerther[i].Y);
                deviation.Add(deviation_pre);
            }


            using (StreamWriter sw = new StreamWriter(filePath, true))
            {
                for (int i = 0; i < wsrulerther.Count; i++)
                {
                    // Each row is tab-separated: current X and Y, stored X and Y, then the
                    // deviation X and Y, formatted with the current culture.
                    sw.WriteLine(wsrulernow[i].X.ToString() + "\t" + wsrulernow[i].Y.ToString() + "\t" + wsrulerther[i].X.ToString() + "\t" + wsrulerther[i].Y.ToString() + "\t" + deviation[i].X.ToString() + "\t" + deviation[i].Y.ToString());
                }
            }

        }
    }
}
